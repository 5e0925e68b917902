/*
 * Runs after each rope's physics step, but only on the client whose photonView owns the rope, and
 * turns climbers' directional input into forces on the rope's segment rigidbodies. It first
 * records arc distance from the anchor segment along the chain. Then each distinct climber adds a
 * weight load near their grip and a per-body drive sum. A second pass applies the loads, damps
 * tangential motion relative to the anchor, and adds drive that fades as tangential speed nears a
 * cap. The static collections are scratch state shared by every rope and cleared on each call.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

/// After the game's rope update, each climber's input drive pushes the rope's
/// segments tangentially around the anchor, scaled by each segment's distance
/// along the rope relative to the climber's grip. The climbers' weight is added
/// to the segments they hang from, and sideways drift is damped.
[HarmonyPatch(typeof(Rope), "FixedUpdate")]
static class SwingPhysics
{
    // Accumulated per rigidbody across all climbers, then applied once.
    static readonly Dictionary<Rigidbody, Vector3> Drive = new Dictionary<Rigidbody, Vector3>();
    /// <summary>
    /// Holds the largest segment scale any climber gave a body, which later bounds that body's
    /// drive sum and speed capacity.
    /// </summary>
    static readonly Dictionary<Rigidbody, float> ReachScale = new Dictionary<Rigidbody, float>();
    /// <summary>
    /// Holds the largest load per body, so overlapping climbers do not stack their weight.
    /// </summary>
    static readonly Dictionary<Rigidbody, float> Loads = new Dictionary<Rigidbody, float>();
    static readonly List<float> ArcDistance = new List<float>();
    /// <summary>
    /// Ensures a climber listed twice contributes only once.
    /// </summary>
    static readonly HashSet<Character> Occupants = new HashSet<Character>();

    static void Postfix(Rope __instance)
    {
        Rope rope = __instance;
        if (!rope.photonView.IsMine || rope.creatorLeft || rope.isClimbable == false ||
            rope.antigrav || rope.climbingAPI == null || rope.charactersClimbing.Count == 0) return;
        List<Transform> segments = rope.GetRopeSegments();
        if (segments.Count < 2) return;

        ArcDistance.Clear();
        // ArcDistance[i] is the summed chain length from segment 0 to segment i; three segments
        // spaced 0.5 apart give 0, 0.5 and 1.0.
        ArcDistance.Add(0f);
        for (int i = 1; i < segments.Count; i++)
            ArcDistance.Add(ArcDistance[i - 1] + Vector3.Distance(segments[i - 1].position, segments[i].position));

        Drive.Clear();
        ReachScale.Clear();
        Loads.Clear();
        Occupants.Clear();

        foreach (Character climber in rope.charactersClimbing)
        {
            if (!climber || !Occupants.Add(climber)) continue;
            if (!climber.TryGetComponent<RopeSwingInput>(out RopeSwingInput input)) continue;
            float gripPercent;
            Vector3 direction = input.GetInput(rope, out gripPercent);
            // Skip climbers that are no longer holding this rope.
            if (!climber.data.isRopeClimbing || climber.data.heldRope != rope)
                continue;

            input.SendRopeVelocity(rope, gripPercent);
            // Spread the climber's weight over the held segment and its neighbours.
            Transform holdSegment = rope.climbingAPI.GetSegmentFromPercent(gripPercent);
            int holdIndex = segments.IndexOf(holdSegment);
            if (holdIndex < 0) continue;
            // Covers the held segment and one neighbour on each side, but starts at 1 so the
            // anchor segment never gets load; neighbours get half of ClimberLoad.
            for (int segment = Mathf.Max(1, holdIndex - 1);
                 segment <= Mathf.Min(segments.Count - 1, holdIndex + 1); segment++)
            {
                if (!segments[segment].TryGetComponent<Rigidbody>(out Rigidbody adjacent) ||
                    adjacent.isKinematic) continue;
                Loads.TryGetValue(adjacent, out float adjacentLoad);
                Loads[adjacent] = Mathf.Max(adjacentLoad, RopeSwing.ClimberLoad.Value *
                    (segment == holdIndex ? 1f : 0.5f));
            }
            float drive = input.DriveStrength(rope, direction);
            if (direction.sqrMagnitude < 0.0001f) continue;

            // The rope length is the arc distance from the anchor to the grip, floored at 0.5.
            float ropeLength = Mathf.Max(0.5f, ArcDistance[holdIndex]);
            // A grip 20 down gives sqrt(20/5) = 2. Any grip within 5 of the anchor gives 1, and
            // the result is capped at 2.5.
            float reach = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(1f, ropeLength / 5f)), 1f, 2.5f);
            for (int segment = 1; segment < segments.Count; segment++)
            {
                if (!segments[segment].TryGetComponent<Rigidbody>(out Rigidbody body) ||
                    body.isKinematic) continue;
                Vector3 radial = body.worldCenterOfMass - segments[0].position;
                // Within 0.25 of the anchor the radial direction is unreliable, so the segment's
                // up axis is used instead.
                if (radial.sqrMagnitude < 0.0625f) radial = segments[segment].up;

                // Removes the radial part, so drive only pushes the segment around the anchor and
                // never along the rope.
                Vector3 driveDirection = Vector3.ProjectOnPlane(direction, radial.normalized);
                // Segments above the grip get less than 1, the grip segment gets 1, and segments
                // below it get up to 1.5; with reach 2, a segment halfway to the grip gets scale
                // 1.
                float drivePercent = Mathf.Clamp(ArcDistance[segment] / ropeLength, 0f, 1.5f);
                float segmentScale = reach * drivePercent;
                Drive.TryGetValue(body, out Vector3 sum);
                Drive[body] = sum + driveDirection * (segmentScale * drive);
                ReachScale.TryGetValue(body, out float currentScale);
                ReachScale[body] = Mathf.Max(currentScale, segmentScale);
            }
        }

        Vector3 anchorVelocity = segments[0].TryGetComponent<Rigidbody>(out Rigidbody anchorBody)
            ? anchorBody.linearVelocity : Vector3.zero;
        for (int segment = 1; segment < segments.Count; segment++)
        {
            if (!segments[segment].TryGetComponent<Rigidbody>(out Rigidbody body) || body.isKinematic)
                continue;

            Loads.TryGetValue(body, out float load);
            // Add the climbers' weight to the segments they hang from.
            if (load > 0f) body.AddForce(Vector3.down * load, ForceMode.Acceleration);

            Drive.TryGetValue(body, out Vector3 driveSum);
            ReachScale.TryGetValue(body, out float reachScale);
            // The floor keeps the clamp bound positive for bodies that received no drive.
            reachScale = Mathf.Max(0.01f, reachScale);
            driveSum = Vector3.ClampMagnitude(driveSum, 1.5f * reachScale);
            Vector3 radial = body.worldCenterOfMass - segments[0].position;
            if (radial.sqrMagnitude < 0.0625f) radial = segments[segment].up;
            Vector3 radialDirection = radial.normalized;
            Vector3 relativeVelocity = body.linearVelocity - anchorVelocity;
            Vector3 tangentVelocity = Vector3.ProjectOnPlane(relativeVelocity, radialDirection);

            // Coast damping opposes all tangential motion, while steering damping removes only the
            // part across the drive direction.
            Vector3 control = -tangentVelocity * RopeSwing.CoastDamping.Value;
            if (driveSum.sqrMagnitude >= 0.0001f)
            {
                Vector3 crossVelocity = Vector3.ProjectOnPlane(tangentVelocity, driveSum.normalized);
                control -= crossVelocity * RopeSwing.SteeringDamping.Value;
            }
            control = Vector3.ClampMagnitude(control, 4f);
            if (control.sqrMagnitude > 0.0001f)
                body.AddForce(control, ForceMode.Acceleration);

            if (driveSum.sqrMagnitude < 0.0001f) continue;

            Vector3 tangent = driveSum.normalized;
            float alongTangent = Vector3.Dot(tangentVelocity, tangent);
            float capacity = RopeSwing.MaxSpeed.Value * reachScale;
            // With capacity 10, drive stays full below a forward speed of 6.5 and fades smoothly
            // to zero at 10.
            float reached = Mathf.InverseLerp(capacity * 0.65f, capacity,
                Mathf.Max(0f, alongTangent));
            float driveFactor = 1f - Mathf.SmoothStep(0f, 1f, reached);
            // Forward speed at half of capacity or more adds the full PumpBoost; backward motion
            // adds nothing.
            float growth = 1f + RopeSwing.PumpBoost.Value *
                Mathf.Clamp01(alongTangent / (capacity * 0.5f));
            // Wakes the body so that a sleeping segment still responds to the drive.
            body.WakeUp();
            body.AddForce(driveSum * (RopeSwing.Acceleration.Value * driveFactor * growth),
                ForceMode.Acceleration);
        }
    }
}
