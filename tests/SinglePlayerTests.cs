/*
 * These tests check a rope-swing plugin with one local client that owns both the rope and the
 * climber. World's constructor first resets the scene and loads the plugin, and then the
 * constructor here builds the rope and climber. The tests drive the engine through Host.Step or
 * through direct Update and FixedUpdate messages. They then assert on config values, patched
 * method names, rigidbody velocities, climb forces, collision-ignore pairs and sync checks.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

/// <summary>
/// One client owning the rope; the climber holds it half way, at segment 4 of 0 to 8, 4 m below the
/// anchor.
/// </summary>
public class SinglePlayerTests : World
{
    readonly Rope rope;
    readonly Character climber;
    /// <summary>
    /// torso is the climber's body from Host.Torso; grip is the rope segment the climber holds.
    /// </summary>
    readonly Rigidbody torso, grip;
    readonly RopeSwingInput input;

    public SinglePlayerTests()
    {
        rope = Host.BuildRope(1, PhotonNetwork.LocalPlayer);
        climber = Host.BuildClimber(2, PhotonNetwork.LocalPlayer, rope);
        torso = Host.Torso(climber);
        grip = Segment(rope, 4);
        input = climber.GetComponent<RopeSwingInput>();
    }

    CharacterRopeHandling Handling => climber.GetComponent<CharacterRopeHandling>();

    [Fact]
    public void PluginReadsItsSettingsFromTheConfigFileAndAppliesEveryPatch()
    {
        var harmony = new Harmony(RopeSwing.Guid);
        // The base constructor has already loaded the plugin once, so removing its patches first
        // means that only the load below is counted.
        harmony.UnpatchAll(RopeSwing.Guid);
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        string path = Path.Combine("BepInEx", "config", RopeSwing.Guid + ".cfg");
        // Acceleration is left out of the file, so its default of 12 is what gets checked.
        File.WriteAllText(path, "[Keys]\nForward = LeftArrow\n[Swing]\nMaxSpeed = 9.5\n");
        // The finally block deletes the config file even when loading throws, so the file never
        // remains for later loads.
        try { Host.LoadPlugin(); }
        finally { File.Delete(path); }

        Assert.Equal(KeyCode.LeftArrow, RopeSwing.Forward.Value);
        Assert.Equal(9.5f, RopeSwing.MaxSpeed.Value);
        Assert.Equal(12f, RopeSwing.Acceleration.Value);
        // Seven patched method names, in sorted order.
        Assert.Equal(new[] { "Awake", "ClimbForce", "Drag", "FixedUpdate", "ShouldSendData", "StopRopeClimbingRpc", "Update" },
            harmony.GetPatchedMethods().Select(method => method.Name).OrderBy(name => name));
    }

    [Fact]
    public void EveryCharacterThatWakesGetsOneInput()
    {
        // Attaching again to a character that already has an input must not add a second one.
        RopeSwing.Attach(climber);
        Assert.Single(climber.GetComponents<RopeSwingInput>());
    }

    [Fact]
    public void HeldKeySwingsTheRopeTowardsTheLookDirectionMoreBelowTheGrip()
    {
        climber.data.lookDirection_Flat = new Vector3(1f, 0f, 0f);
        Input.HeldKeys.Add(RopeSwing.Forward.Value);
        // Only x is set in the look direction, so after these steps all motion should be along x.
        for (int step = 0; step < 25; step++) Host.Step();

        // Velocity rises towards the tip: segment 8, then the grip, then segment 2.
        Assert.True(Segment(rope, 8).linearVelocity.x > grip.linearVelocity.x);
        Assert.True(grip.linearVelocity.x > Segment(rope, 2).linearVelocity.x);
        Assert.True(Segment(rope, 2).linearVelocity.x > 0.1f);
        Assert.Equal(0f, grip.linearVelocity.z, 3);
    }

    [Fact]
    public void DriveRampsOverSixSecondsOfHeldInputAndFallsBackWhenReleased()
    {
        var held = new Vector3(0f, 0f, 1f);
        float strength = 0f;
        // The asserts fit a linear ramp from 0.5 to 1 over 300 calls: 150 calls give 0.75. Then
        // 300 calls with no input bring it back to 0.5.
        for (int step = 0; step < 150; step++) strength = input.DriveStrength(rope, held);
        Assert.Equal(0.75f, strength, 3);
        for (int step = 0; step < 150; step++) strength = input.DriveStrength(rope, held);
        Assert.Equal(1f, strength, 3);
        for (int step = 0; step < 300; step++) strength = input.DriveStrength(rope, Vector3.zero);
        Assert.Equal(0.5f, strength, 3);
    }

    [Fact]
    public void DriveGrowsWithSpeedAlongItAndFadesOutAtMaxSpeed()
    {
        Input.HeldKeys.Add(RopeSwing.Forward.Value);
        // Update reads the held key, and FixedUpdate then applies the drive.
        climber.gameObject.SendMessage("Update");
        // At the grip the reach scale is 1: drive 12 m/s² times strength 0.5, less coasting damping.
        foreach ((float speed, float driveGain) in new[] { (0f, 0.12f), (3f, 0.18f), (6f, 0f) })
        {
            // Segment 0 is the anchor and keeps no velocity.
            for (int i = 1; i < 9; i++) Segment(rope, i).linearVelocity = new Vector3(0f, 0f, speed);
            rope.gameObject.SendMessage("FixedUpdate");
            // At speed 3: 3 + 0.18 − 0.5 · 3 · 0.02 = 3.15. At speed 0 the gain is 12 · 0.5 · 0.02
            // = 0.12, and speed 6 gets no gain.
            Assert.Equal(speed + driveGain - 0.5f * speed * 0.02f, grip.linearVelocity.z, 3);
        }
    }

    [Fact]
    public void ClimbersLoadTheirSegmentsAndSidewaysDriftIsDamped()
    {
        Host.BuildClimber(3, PhotonNetwork.LocalPlayer, rope);
        // Segment 2 is given a sideways drift of 1 m/s so that its damping can be measured.
        Segment(rope, 2).linearVelocity = new Vector3(1f, 0f, 0f);
        rope.gameObject.SendMessage("FixedUpdate");

        // Two climbers at the same grip load it once: 6 m/s² there and half on its neighbours.
        Assert.Equal(-0.12f, grip.linearVelocity.y, 4);
        // Each neighbour gets −3 m/s² · 0.02 = −0.06.
        Assert.Equal(-0.06f, Segment(rope, 3).linearVelocity.y, 4);
        Assert.Equal(-0.06f, Segment(rope, 5).linearVelocity.y, 4);
        // Segment 6, two away from the grip, gets no load.
        Assert.Equal(0f, Segment(rope, 6).linearVelocity.y);
        // One percent of the drift is lost in one step.
        Assert.Equal(0.99f, Segment(rope, 2).linearVelocity.x, 4);
    }

    [Fact]
    public void ClimbForceBecomesASpringToTheMovingGrip()
    {
        grip.linearVelocity = new Vector3(1f, 0f, 0f);
        // Stiffness 100, damping 14, step 0.02: (velocity · 14 − gravity) / 1.32.
        AssertNear(new Vector3(14f, 9.81f, 0f) / 1.32f, Handling.ClimbForce());

        // A NaN grip velocity counts as zero, which leaves only the gravity term.
        grip.linearVelocity = new Vector3(float.NaN, 0f, 0f);
        AssertNear(new Vector3(0f, 9.81f, 0f) / 1.32f, Handling.ClimbForce());

        // With the torso 5 m off the grip, the force is capped at a magnitude of 120.
        torso.position += new Vector3(0f, 0f, 5f);
        Assert.Equal(120f, Handling.ClimbForce().magnitude, 3);
    }

    [Fact]
    public void JumpingOffGivesTheBodyAThirdOfTheRopeSpeedAndKeepsItAgainstDrag()
    {
        grip.linearVelocity = new Vector3(9f, 0f, 0f);
        Handling.ClimbForce();
        Handling.StopRopeClimbingRpc(true);
        // A third of the grip's 9 m/s is 3.
        AssertNear(new Vector3(3f, 0f, 0f), torso.linearVelocity);

        // Strength 0.74 moves the part drag 0.95 most of the way to e^(−0.3 · 0.02).
        Host.Step();
        // One step keeps 0.98254 of the launch speed instead of the plain part drag.
        Assert.Equal(3f * 0.98254f, torso.linearVelocity.x, 3);
    }

    [Fact]
    public void LaunchEndsOnTheGroundAfterItsGraceOrAfterItsTime()
    {
        // Kept gives the fraction of the torso's x speed that survives one step.
        float Kept()
        {
            float before = torso.linearVelocity.x;
            Host.Step();
            return torso.linearVelocity.x / before;
        }
        void Jump()
        {
            Segment(rope, 4).linearVelocity = new Vector3(9f, 0f, 0f);
            Host.Grab(climber, rope, 0.5f);
            Handling.ClimbForce();
            Handling.StopRopeClimbingRpc(true);
        }

        Jump();
        // On the ground the first step still keeps more than 0.98, and plain drag returns 11 steps
        // later.
        climber.data.isGrounded = true;
        Assert.True(Kept() > 0.98f);
        for (int step = 0; step < 10; step++) Kept();
        Assert.Equal(Host.PartDrag, Kept(), 4);

        climber.data.isGrounded = false;
        Jump();
        // In the air, 90 steps keep more than part drag and the 91st does not.
        for (int step = 0; step < 89; step++) Kept();
        Assert.True(Kept() > Host.PartDrag);
        Assert.Equal(Host.PartDrag, Kept(), 4);

        // Letting go without a jump gives no launch.
        Host.Grab(climber, rope, 0.5f);
        // The torso starts still, so any velocity after the release would come from a launch.
        torso.linearVelocity = Vector3.zero;
        Handling.ClimbForce();
        Handling.StopRopeClimbingRpc(false);
        Assert.Equal(Vector3.zero, torso.linearVelocity);
    }

    [Fact]
    public void BodyDragCarriesTheRopeMotionWhileClimbing()
    {
        grip.linearVelocity = new Vector3(2f, 0f, 0f);
        Handling.ClimbForce();
        Bodypart part = climber.refs.ragdoll.partList[0];
        torso.linearVelocity = Vector3.zero;
        // Half strength carries half the grip's 2 m/s into the torso.
        part.Drag(0.5f, false);
        AssertNear(new Vector3(1f, 0f, 0f), torso.linearVelocity);

        torso.linearVelocity = Vector3.zero;
        // After a call with true, even a full-strength call leaves the torso still.
        part.Drag(0.5f, true);
        part.Drag(1f, false);
        Assert.Equal(Vector3.zero, torso.linearVelocity);
    }

    [Fact]
    public void ClimberIgnoresTheRopeAndCoClimbersWhileClimbingOnly()
    {
        Collider body = torso.GetComponent<Collider>();
        Collider segment = grip.GetComponent<Collider>(), anchor = Segment(rope, 0).GetComponent<Collider>();
        Collider other = Host.Torso(Host.BuildClimber(3, PhotonNetwork.LocalPlayer, rope)).GetComponent<Collider>();
        // This anchor pair is ignored before the climb starts.
        Physics.IgnoreCollision(body, anchor, true);

        // Update while climbing ignores the grip segment and the other climber.
        climber.gameObject.SendMessage("Update");
        Assert.True(Physics.GetIgnoreCollision(body, segment));
        Assert.True(Physics.GetIgnoreCollision(body, other));

        // After letting go, the next Update restores both pairs.
        Handling.StopRopeClimbingRpc(false);
        climber.gameObject.SendMessage("Update");
        Assert.False(Physics.GetIgnoreCollision(body, segment));
        Assert.False(Physics.GetIgnoreCollision(body, other));
        // A pair ignored before the climb stays ignored.
        Assert.True(Physics.GetIgnoreCollision(body, anchor));
    }

    [Fact]
    public void ClimbAngleLimitIs150OnEveryUpdate()
    {
        // A value other than 150 shows that Update overrides the limit.
        Handling.maxRopeAngle = 40f;
        climber.gameObject.SendMessage("Update");
        Assert.Equal(150f, Handling.maxRopeAngle);
    }

    [Fact]
    public void OwnedRopeSyncsOnEveryCheckWhileClimbed()
    {
        RopeSyncer syncer = rope.GetComponent<RopeSyncer>();
        // Two checks in a row both return true, so sends are not spaced out while climbed.
        Assert.True(syncer.ShouldSendData());
        Assert.True(syncer.ShouldSendData());
        Handling.StopRopeClimbingRpc(false);
        // Once no one climbs the rope, the check returns false.
        Assert.False(syncer.ShouldSendData());
    }
}
