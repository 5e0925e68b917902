using HarmonyLib;
using UnityEngine;

/// Makes the local climber's torso follow the moving rope: the grip point and its
/// velocity are tracked, and the game's climb force is replaced by a damped spring
/// towards that point.
[HarmonyPatch(typeof(CharacterRopeHandling), "ClimbForce")]
static class FollowMovingRope
{
    static void Postfix(CharacterRopeHandling __instance, Character ___character, ref Vector3 __result)
    {
        Character character = ___character;
        if (!character || !character.IsLocal || !character.data.isRopeClimbing) return;
        Rope rope = character.data.heldRope;
        if (!rope || !rope.climbingAPI || rope.SegmentCount < 2 ||
            !character.TryGetComponent<RopeSwingInput>(out RopeSwingInput input)) return;

        // Grip point on the rope, offset along the climb normal.
        float gripPercent = Mathf.Clamp01(character.data.ropePercent);
        // Target sits 0.5 out from the rope along the climb normal.
        Vector3 gripPosition = rope.climbingAPI.GetPosition(gripPercent) +
            character.data.ropeClimbNormal * 0.5f;
        // Called first for its tracking, then its result may be replaced below.
        Vector3 targetVelocity = input.TrackVelocity(rope, gripPosition);
        // On the rope's owner, use the held segment's own point velocity; otherwise
        // use the velocity the input component resolves for the grip.
        Transform gripSegment = rope.climbingAPI.GetSegmentFromPercent(gripPercent);
        // Only the owner simulates the segments, so their point velocity is meaningful only there.
        if (rope.photonView.IsMine && gripSegment && gripSegment.TryGetComponent<Rigidbody>(
                out Rigidbody gripBody))
            targetVelocity = gripBody.GetPointVelocity(gripPosition);
        else targetVelocity = input.GripVelocity(rope, targetVelocity);
        // Non-finite velocities are zeroed, then speed is capped at 60, before the follower uses
        // them.
        if (!RopeSwingInput.IsFiniteVelocity(targetVelocity)) targetVelocity = Vector3.zero;
        targetVelocity = Vector3.ClampMagnitude(targetVelocity, 60f);
        input.Follow(rope, targetVelocity);

        // Replace the climb force with an implicit spring-damper that pulls the torso
        // to the grip point and matches its velocity, compensating for gravity.
        foreach (Bodypart part in character.refs.ragdoll.partList)
        {
            // Only the first torso with a rigidbody sets the result; with none the game's force
            // stays.
            if (part.partType.ToString() != "Torso" || !part.Rig) continue;
            // Stiffness 100 to 256 gives damping 14 to 22.4, 0.7 of critical damping.
            float stiffness = Mathf.Clamp(__instance.climbForce, 100f, 256f);
            float damping = 1.4f * Mathf.Sqrt(stiffness);
            float delta = Time.fixedDeltaTime;
            // Dividing by 1 + c·dt + k·dt² is the implicit form, stable at high stiffness; e.g. k
            // 100, c 14, dt 0.02 gives 1.32.
            float denominator = 1f + damping * delta + stiffness * delta * delta;
            Vector3 accelerationDemand = ((gripPosition - part.Rig.position) * stiffness +
                (targetVelocity - part.Rig.linearVelocity) * damping -
                Physics.gravity) / denominator;
            // Capped at 120 so a sudden grip jump cannot fling the torso.
            __result = Vector3.ClampMagnitude(accelerationDemand, 120f);
            return;
        }
    }
}

/// Lets the input component prepare for the climber leaving the rope, passing
/// whether the release was a jump.
[HarmonyPatch(typeof(CharacterRopeHandling), "StopRopeClimbingRpc")]
static class ReleaseSwingGrip
{
    /// <summary>
    /// Runs before the game's release so the input component still sees the climbing state.
    /// </summary>
    static void Prefix(Character ___character, bool jumped)
    {
        if (___character && ___character.TryGetComponent<RopeSwingInput>(out RopeSwingInput input))
            input.PrepareRelease(jumped);
    }
}

/// After a local body part's drag is applied, gives back velocity so that motion
/// carried from the rope is retained while the input component reports it.
[HarmonyPatch(typeof(Bodypart), "Drag")]
static class RopeRelativeBodyDrag
{
    static void Prefix(Bodypart __instance, Character ___character, float drag,
        bool ignoreRagdoll, out Vector3 __state)
    {
        // Zero state means the postfix adds nothing.
        __state = Vector3.zero;
        // Drag of 0 or 1 and above, or ignoring the ragdoll, is left to the game.
        if (ignoreRagdoll || drag <= 0f || drag >= 1f || !___character ||
            !___character.IsLocal ||
            !___character.TryGetComponent<RopeSwingInput>(out RopeSwingInput input)) return;
        // Blend the drag towards 1 as ragdoll control drops.
        float effectiveDrag = Mathf.Lerp(1f, drag,
            ___character.data.currentRagdollControll);
        // Retention drag higher than the effective drag gives back the gap times the current
        // velocity.
        if (input.TryLaunchRetention(effectiveDrag, out float retentionDrag))
        {
            // Restore the part of the velocity removed beyond the retention drag.
            if (__instance.Rig && !__instance.Rig.isKinematic)
                __state = __instance.Rig.linearVelocity *
                    Mathf.Max(0f, retentionDrag - effectiveDrag);
        }
        else if (input.TryCarrierVelocity(out Vector3 carrierVelocity))
        {
            // Otherwise carry along the reported rope motion.
            __state = carrierVelocity * (1f - effectiveDrag);
        }
    }
    /// <summary>
    /// Added after the game's drag so the returned velocity is not itself dragged.
    /// </summary>
    static void Postfix(Bodypart __instance, Vector3 __state)
    {
        if (__state.sqrMagnitude > 0f && __instance.Rig && !__instance.Rig.isKinematic)
            __instance.Rig.AddForce(__state, ForceMode.VelocityChange);
    }
}
