/*
 * Adds rope swinging for climbing characters and keeps it in step across a Photon room. Each
 * frame, Update reads the local climber's keys, stores them for GetInput and sends them to the
 * other clients. The rope owner's client samples the velocity at the climber's point on a rope
 * segment and sends it to the climber's owner, and GripVelocity prefers that sample over a local
 * estimate. While a character climbs, its ragdoll colliders ignore the rope and other climbers,
 * and ResetTracking undoes this. On a jump release, PrepareRelease passes part of the rope's speed
 * to the ragdoll and opens a window in which TryLaunchRetention blends toward a configured air
 * drag.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using UnityEngine;

public class RopeSwingInput : MonoBehaviourPun
{
    /// <summary>
    /// Lets other types check velocities for NaN and infinity with the same test.
    /// </summary>
    internal static bool IsFiniteVelocity(Vector3 value) => Finite(value);

    private static bool Finite(Vector3 value) =>
        !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
        !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
        !float.IsNaN(value.z) && !float.IsInfinity(value.z);

    [PunRPC]
    public void RopeSwingVelocityRpc(int ropeId, Vector3 velocity, double sampleTime, PhotonMessageInfo info)
    {
        if (!character || !character.IsLocal || !character.data.isRopeClimbing ||
            !Finite(velocity) || double.IsNaN(sampleTime) || double.IsInfinity(sampleTime)) return;
        var rope = character.data.heldRope;
        // The sample must name the rope this climber holds right now; samples for any other rope
        // are dropped.
        if (!rope || !rope.photonView || rope.photonView.ViewID != ropeId) return;
        // A rope with no owner is treated as owned by the master client, and the same rule is used
        // in GripVelocity and SendRopeVelocity.
        var owner = rope.photonView.Owner ?? PhotonNetwork.MasterClient;
        if (info.Sender == null || info.Sender != owner) return;
        // Age is measured on the shared Photon clock. Samples more than 0.1 s ahead or more than
        // 0.5 s old are dropped, so one sent at 100.0 and read at 100.6 is ignored.
        double age = PhotonNetwork.Time - sampleTime;
        if (age < -0.1 || age > 0.5) return;
        // Repeated or out-of-order packets from the same sender for the same rope never overwrite
        // a newer sample.
        if (velocityRopeId == ropeId && velocitySender == info.Sender && sampleTime <= ownerSampleTime) return;
        velocityRopeId = ropeId;
        velocitySender = info.Sender;
        ownerVelocity = velocity;
        ownerSampleTime = sampleTime;
        // The local receive time is stored too, so GripVelocity can check freshness on both
        // clocks.
        ownerSampleReceived = Time.unscaledTime;
    }

    internal Vector3 GripVelocity(Rope rope, Vector3 fallback)
    {
        var owner = rope.photonView.Owner ?? PhotonNetwork.MasterClient;
        // The owner's sample is used only when it is for this rope, came from its current owner,
        // arrived within 0.25 s of unscaled local time and was taken within 0.35 s of Photon time.
        // In every other case the caller's fallback is returned.
        bool valid = velocityRopeId == rope.photonView.ViewID && velocitySender == owner &&
                     Time.unscaledTime - ownerSampleReceived <= 0.25f &&
                     PhotonNetwork.Time - ownerSampleTime <= 0.35;
        return valid ? ownerVelocity : fallback;
    }

    internal void SendRopeVelocity(Rope rope, float percent)
    {
        // Runs only on the rope owner's client, and only for a character that client does not own,
        // so samples flow from the rope owner to the climber. Sends are limited to one every 0.05
        // s.
        if (!rope.photonView.IsMine || !PhotonNetwork.InRoom || !photonView ||
            photonView.IsMine || photonView.Owner == null || Time.unscaledTime < nextVelocitySend) return;
        var segment = rope.climbingAPI.GetSegmentFromPercent(percent);
        Rigidbody body;
        if (!segment || !segment.TryGetComponent(out body)) return;
        // The point sits 0.5 units along the climb normal from the rope at this percent, so
        // GetPointVelocity adds the segment's spin to its linear motion.
        Vector3 point = rope.climbingAPI.GetPosition(percent) + character.data.ropeClimbNormal * 0.5f;
        Vector3 velocity = body.GetPointVelocity(point);
        if (!Finite(velocity)) return;
        photonView.RPC(nameof(RopeSwingVelocityRpc), photonView.Owner,
            rope.photonView.ViewID, velocity, PhotonNetwork.Time);
        nextVelocitySend = Time.unscaledTime + 0.05f;
    }

    internal Vector3 TrackVelocity(Rope rope, Vector3 target)
    {
        // On a new rope the estimate starts at zero, with the current target as its baseline, so
        // the jump between ropes makes no spike.
        if (trackingRope != rope) { trackingRope = rope; previousTarget = target; targetVelocity = Vector3.zero; return targetVelocity; }
        Vector3 delta = target - previousTarget;
        // A move longer than 3 units in one step (squared 9) counts as zero speed. Any other move
        // is divided by the step and capped at 60, so 0.1 units over 0.02 s gives 5.
        Vector3 instant = delta.sqrMagnitude > 9f ? Vector3.zero : Vector3.ClampMagnitude(delta / Time.fixedDeltaTime, 60f);
        previousTarget = target;
        // Smoothing uses a 0.06 s time constant. At a 0.02 s step, lag is 1 - e^(-1/3), about
        // 0.28, so each step moves about 28% toward the new value.
        float lag = 1f - Mathf.Exp(-Time.fixedDeltaTime / 0.06f);
        targetVelocity = Vector3.Lerp(targetVelocity, instant, lag);
        return targetVelocity;
    }

    internal void ResetTracking(bool clearFlight = true)
    {
        RestoreClimbCollisions();
        // When clearFlight is false, an active launch window is kept. Update relies on this to
        // reset every frame while not climbing.
        if (clearFlight) { launchAirActive = false; launchStrength = 0f; }
        rampRope = null;
        rampSeconds = 0f;
        trackingRope = null;
        targetVelocity = Vector3.zero;
        // Makes any stored owner sample fail GripVelocity's freshness test.
        ownerSampleReceived = float.NegativeInfinity;
        followedRope = null;
        followedVelocity = Vector3.zero;
    }

    private void RestoreClimbCollisions()
    {
        // Only pairs that this component disabled are enabled again. Colliders destroyed in the
        // meantime are skipped.
        foreach (var pair in climbCollisionPairs)
            if (pair.Body && pair.Other) UnityEngine.Physics.IgnoreCollision(pair.Body, pair.Other, false);
        climbCollisionPairs.Clear();
        collisionRope = null;
        nextCollisionRefresh = 0f;
    }

    private void IgnoreClimbPair(Collider body, Collider other)
    {
        // Pairs that are already ignored are skipped and never recorded, so restoring later cannot
        // enable a pair this code did not disable.
        if (!body || !other || body == other || body.isTrigger || other.isTrigger ||
            UnityEngine.Physics.GetIgnoreCollision(body, other)) return;
        UnityEngine.Physics.IgnoreCollision(body, other, true);
        climbCollisionPairs.Add(new ClimbCollisionPair(body, other));
    }

    private void UpdateClimbCollisions(Rope rope)
    {
        // Changing or losing the rope restores all pairs at once. With the same rope, the list is
        // rebuilt at most every 0.25 s, which picks up new climbers and segments.
        if (collisionRope != rope) RestoreClimbCollisions();
        if (!rope || !character || !character.refs.ragdoll) return;
        collisionRope = rope;
        if (Time.unscaledTime < nextCollisionRefresh) return;
        nextCollisionRefresh = Time.unscaledTime + 0.25f;
        RestoreClimbCollisions();
        collisionRope = rope;
        nextCollisionRefresh = Time.unscaledTime + 0.25f;
        // Each ragdoll collider ignores every rope collider and every collider of the other
        // characters climbing the same rope. The work grows with the product of these counts.
        Collider[] localColliders = character.refs.ragdoll.GetComponentsInChildren<Collider>();
        Collider[] ropeColliders = rope.GetComponentsInChildren<Collider>();
        foreach (var localCollider in localColliders)
        {
            foreach (var ropeCollider in ropeColliders) IgnoreClimbPair(localCollider, ropeCollider);
            foreach (var climber in rope.charactersClimbing)
            {
                if (!climber || climber == character || !climber.data.isRopeClimbing ||
                    climber.data.heldRope != rope || !climber.refs.ragdoll) continue;
                foreach (var climberCollider in climber.refs.ragdoll.GetComponentsInChildren<Collider>())
                    IgnoreClimbPair(localCollider, climberCollider);
            }
        }
    }

    /// <summary>
    /// Disabling or destroying the component enables again every collision it turned off.
    /// </summary>
    private void OnDisable() => ResetTracking();
    private void OnDestroy() => ResetTracking();

    /// <summary>
    /// Stores a rope and the caller's velocity estimate for TryCarrierVelocity and PrepareRelease.
    /// Holding a rope ends any launch window.
    /// </summary>
    internal void Follow(Rope rope, Vector3 velocity)
    {
        launchAirActive = false;
        followedRope = rope;
        followedVelocity = velocity;
    }

    internal bool TryCarrierVelocity(out Vector3 velocity)
    {
        velocity = Vector3.zero;
        // Gives a velocity only for the local climber who is still on the followed rope. A fresh
        // owner sample wins over the followed estimate, and the result is capped at 60.
        if (!character || !character.IsLocal || !character.data.isRopeClimbing ||
            followedRope == null || character.data.heldRope != followedRope) return false;
        velocity = GripVelocity(followedRope, followedVelocity);
        if (!Finite(velocity)) return false;
        velocity = Vector3.ClampMagnitude(velocity, 60f);
        return true;
    }

    internal float DriveStrength(Rope rope, Vector3 input)
    {
        if (rampRope != rope) { rampRope = rope; rampSeconds = 0f; }
        // Input builds ramp time up to 6 s, and release drains it at the same rate. SmoothStep
        // maps the fraction onto strength 0.5 to 1, so 3 s of input gives 0.75.
        if (input.sqrMagnitude > 0.0001f)
            rampSeconds = Mathf.Min(6f, rampSeconds + Time.fixedDeltaTime);
        else
            rampSeconds = Mathf.Max(0f, rampSeconds - Time.fixedDeltaTime);
        return Mathf.Lerp(0.5f, 1f, Mathf.SmoothStep(0f, 1f, rampSeconds / 6f));
    }

    internal bool TryLaunchRetention(float nativeRetention, out float retention)
    {
        retention = 1f;
        // False means the native retention stands: no launch, not the local character, or climbing
        // again.
        if (!launchAirActive || !character || !character.IsLocal || character.data.isRopeClimbing) return false;
        // Landing ends the window only after the first 0.2 s, so being grounded at the moment of
        // the jump does not cancel it. Losing ragdoll control below 0.3 ends it at once.
        if ((Time.time > launchTime + 0.2f && character.data.isGrounded) || character.data.currentRagdollControll < 0.3f)
        {
            launchAirActive = false; return false;
        }
        float age = Mathf.Max(0f, Time.time - launchTime);
        if (age >= 1.8f) { launchAirActive = false; return false; }
        // The blend fades linearly from launchStrength to zero over 1.8 s. Strength 0.8 at 0.9 s
        // gives 0.4, halfway from native retention to the per-step retention of the configured
        // drag.
        float blend = launchStrength * (1f - Mathf.Clamp01(age / 1.8f));
        float target = Mathf.Exp(-RopeSwing.JumpAirDrag.Value * Time.fixedDeltaTime);
        retention = Mathf.Lerp(nativeRetention, target, blend);
        return true;
    }

    internal void PrepareRelease(bool jumped)
    {
        if (!character || !character.IsLocal || !character.data.isRopeClimbing) return;
        var velocity = Vector3.zero;
        // Velocity is captured only on a jump release while holding the followed rope.
        bool capture = jumped && character && character.IsLocal && followedRope != null &&
                       character.data.heldRope == followedRope;
        if (capture)
        {
            var rope = followedRope; velocity = GripVelocity(rope, followedVelocity);
            // On the rope owner's client, the segment's own point velocity replaces the networked
            // or followed value, sampled the same way as in SendRopeVelocity.
            if (rope.photonView.IsMine && rope.climbingAPI && rope.SegmentCount > 1)
            {
                float ropePercent = Mathf.Clamp01(character.data.ropePercent);
                var segment = rope.climbingAPI.GetSegmentFromPercent(ropePercent);
                Vector3 climbPoint = rope.climbingAPI.GetPosition(ropePercent) +
                                     character.data.ropeClimbNormal * 0.5f;
                Rigidbody body;
                if (segment && segment.TryGetComponent(out body)) velocity = body.GetPointVelocity(climbPoint);
            }
            capture = Finite(velocity);
        }
        float speed = capture ? velocity.magnitude : 0f;
        // Strength is 0 at speeds of 0.5 or less and 1 at 12 or more, so 6.25 gives 0.5. Zero
        // strength drops the capture, and a kept velocity is cut to a third.
        float strength = Mathf.InverseLerp(0.5f, 12f, speed);
        capture = capture && strength > 0f;
        if (capture) velocity *= 1f / 3f;

        // Every non-kinematic part gets the same offset, so the mass-weighted mean reaches the
        // target while limbs keep their relative motion. For example, a mean of (0,2,0) with
        // target (3,1,0) adds (3,-1,0) to each part.
        if (capture && velocity.sqrMagnitude > 0.01f)
        {
            Vector3 ragdollMomentum = Vector3.zero;
            float ragdollMass = 0f;
            foreach (var part in character.refs.ragdoll.partList)
            {
                if (!part.Rig || part.Rig.isKinematic) continue;
                ragdollMomentum += part.Rig.linearVelocity * part.Rig.mass;
                ragdollMass += part.Rig.mass;
            }
            if (ragdollMass > 0f)
            {
                ragdollMomentum /= ragdollMass;
                Vector3 adjust = velocity - ragdollMomentum;
                foreach (var part in character.refs.ragdoll.partList)
                    if (part.Rig && !part.Rig.isKinematic) part.Rig.linearVelocity += adjust;
            }
        }
        // Must come before the window is set, because a full ResetTracking clears launch state.
        ResetTracking();
        if (capture)
        {
            launchAirActive = true;
            launchTime = Time.time;
            launchStrength = strength;
        }
    }

    void Awake()
    {
        character = GetComponent<Character>();
    }

    [PunRPC]
    public void RopeSwingInputRpc(Vector3 direction, int ropeId, float percent, PhotonMessageInfo info)
    {
        // Accepted only from the owner of this character's view. The direction is flattened to the
        // horizontal and capped at length 1, and percent is clamped to 0..1.
        if (!photonView || info.Sender == null || info.Sender != photonView.Owner) return;
        if (!Finite(direction) || float.IsNaN(percent) || float.IsInfinity(percent)) return;
        direction.y = 0f;
        remoteInput = Vector3.ClampMagnitude(direction, 1f);
        remoteRopeId = ropeId;
        remotePercent = Mathf.Clamp01(percent);
        lastReceived = Time.unscaledTime;
    }

    void Update()
    {
        if (!character || character.data == null || !photonView) return;

        bool climbing = character.data.isRopeClimbing && character.data.heldRope;
        // While not climbing, tracking resets every frame but a launch window survives.
        if (!climbing) ResetTracking(false);
        UpdateClimbCollisions(climbing ? character.data.heldRope : null);

        Vector3 local = Vector3.zero;
        if (character.IsLocal)
        {
            if (climbing)
            {
                float f = (Input.GetKey(RopeSwing.Forward.Value) ? 1f : 0f) - (Input.GetKey(RopeSwing.Back.Value) ? 1f : 0f);
                float r = (Input.GetKey(RopeSwing.Right.Value) ? 1f : 0f) - (Input.GetKey(RopeSwing.Left.Value) ? 1f : 0f);
                Vector3 forward = Vector3.ProjectOnPlane(character.data.lookDirection_Flat, Vector3.up).normalized;
                // Keys map onto the flat look direction, with right taken as up × forward.
                // Diagonal input is capped at length 1.
                Vector3 right = Vector3.Cross(Vector3.up, forward);
                local = Vector3.ClampMagnitude(forward * f + right * r, 1f);
            }

            int ropeId = climbing ? character.data.heldRope.photonView.ViewID : 0;
            // Sends when the 0.05 s heartbeat is due, the rope changes, or the input moves more
            // than 0.2 (squared 0.04). When climbing stops, one final message goes out with zero
            // input and rope 0.
            bool climbUpdate = climbing && (Time.unscaledTime >= nextSend ||
                                           ropeId != lastSentRopeId ||
                                           (local - lastSentInput).sqrMagnitude > 0.04f);
            bool endClimb = !climbing && sentClimbing;
            if (PhotonNetwork.InRoom && (climbUpdate || endClimb))
            {
                photonView.RPC(nameof(RopeSwingInputRpc), RpcTarget.Others, local, ropeId, climbing ? character.data.ropePercent : 0f);
                nextSend = Time.unscaledTime + 0.05f;
                sentClimbing = climbing;
                lastSentRopeId = ropeId;
                lastSentInput = local;
            }
            localInput = local;
        }
    }

    internal Vector3 GetInput(Rope rope, out float percent)
    {
        percent = 0f;
        // Gives zero input and percent 0 unless this character is climbing exactly this rope.
        if (!isActiveAndEnabled || !character || !character.data.isRopeClimbing ||
            character.data.heldRope != rope) return Vector3.zero;
        if (character.IsLocal)
        {
            percent = Mathf.Clamp01(character.data.ropePercent);
            return localInput;
        }

        // Remote input counts only for the same rope and within 0.35 s of the last message.
        // Otherwise input is zero and percent falls back to the replicated climb value.
        bool fresh = remoteRopeId == rope.photonView.ViewID && Time.unscaledTime - lastReceived <= 0.35f;
        percent = fresh ? remotePercent : Mathf.Clamp01(character.data.ropePercent);
        return fresh ? remoteInput : Vector3.zero;
    }

    private int velocityRopeId;
    private Vector3 ownerVelocity;
    /// <summary>
    /// Starts below any real sample time.
    /// </summary>
    private double ownerSampleTime = double.NegativeInfinity;
    private float ownerSampleReceived = float.NegativeInfinity;
    private float nextVelocitySend;
    private Player velocitySender;
    private Rope trackingRope;
    private Vector3 previousTarget;
    private Vector3 targetVelocity;
    private Rope collisionRope;
    /// <summary>
    /// Pairs this component disabled, so each one can be enabled again exactly.
    /// </summary>
    private readonly List<ClimbCollisionPair> climbCollisionPairs = new List<ClimbCollisionPair>();
    private float nextCollisionRefresh;
    private bool launchAirActive;
    private float launchTime;
    private float launchStrength;
    private Rope rampRope;
    private float rampSeconds;
    private Rope followedRope;
    private Vector3 followedVelocity;
    private Character character;

    private struct ClimbCollisionPair
    {
        internal Collider Body, Other;
        internal ClimbCollisionPair(Collider body, Collider other) { Body = body; Other = other; }
    }
    private Vector3 remoteInput, localInput, lastSentInput;
    private int remoteRopeId;
    private float remotePercent;
    /// <summary>
    /// No remote input counts as fresh before the first message arrives.
    /// </summary>
    private float lastReceived = float.NegativeInfinity;
    private float nextSend;
    private bool sentClimbing;
    private int lastSentRopeId;
}
