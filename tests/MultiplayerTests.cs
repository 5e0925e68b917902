/*
 * Drives the mod across two simulated clients, checking that the rope owner's copy takes swing
 * input only from the climber's owner, and that the climber's copy follows grip velocities only
 * from the rope's owner; both kinds of message count only while fresh, and grip samples only in
 * order.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

/// <summary>
/// Two clients in a room: A, the master, owns the rope; B's character climbs it. Each client has
/// its own copy of both, built as the game builds them.
/// </summary>
public class MultiplayerTests : World
{
    readonly Player a, b = new Player();
    readonly Rope ropeOnA, ropeOnB;
    readonly Character climberOnA, climberOnB;
    readonly RopeSwingInput inputOnA, inputOnB;

    public MultiplayerTests()
    {
        a = PhotonNetwork.LocalPlayer;
        ropeOnA = Host.BuildRope(1, a);
        climberOnA = Host.BuildClimber(2, b, ropeOnA);
        // PhotonView.Client reads LocalPlayer when each view is created, so switching here gives
        // B's copies client b while A's keep a; MasterClient was set once from the first
        // LocalPlayer and stays a.
        PhotonNetwork.LocalPlayer = b;
        ropeOnB = Host.BuildRope(1, a);
        climberOnB = Host.BuildClimber(2, b, ropeOnB);
        // Set only after both sets of copies exist, since Send drops every RPC while not in a
        // room.
        PhotonNetwork.InRoom = true;
        inputOnA = climberOnA.GetComponent<RopeSwingInput>();
        inputOnB = climberOnB.GetComponent<RopeSwingInput>();
    }

    Vector3 InputOnA() => inputOnA.GetInput(ropeOnA, out _);

    [Fact]
    public void RemoteClimberKeysDriveTheOwnersRopeUntilTheClimbEnds()
    {
        Input.HeldKeys.Add(RopeSwing.Forward.Value);
        for (int step = 0; step < 10; step++) Host.Step();

        AssertNear(new Vector3(0f, 0f, 1f), inputOnA.GetInput(ropeOnA, out float percent));
        Assert.Equal(0.5f, percent);
        Assert.True(Segment(ropeOnA, 4).linearVelocity.z > 0.5f);

        climberOnB.GetComponent<CharacterRopeHandling>().StopRopeClimbingRpc(false);
        Host.Step();
        Assert.Equal(Vector3.zero, InputOnA());
    }

    [Fact]
    public void RemoteInputCountsOnlyFromTheCharactersOwnerFreshAndForThisRope()
    {
        var forward = new Vector3(0f, 0f, 1f);
        // Sent from A's own copy to A, so the sender is a, not the climber's owner b, and the
        // input is ignored.
        climberOnA.photonView.RPC(nameof(RopeSwingInput.RopeSwingInputRpc), a, forward, 1, 0.5f);
        Assert.Equal(Vector3.zero, InputOnA());

        // The int names the rope by ViewID: the rope's is 1, so 2 is not this rope.
        climberOnB.photonView.RPC(nameof(RopeSwingInput.RopeSwingInputRpc), RpcTarget.Others, forward, 2, 0.5f);
        Assert.Equal(Vector3.zero, InputOnA());

        climberOnB.photonView.RPC(nameof(RopeSwingInput.RopeSwingInputRpc), RpcTarget.Others, forward, 1, 0.5f);
        AssertNear(forward, InputOnA());
        // 0.36 s later the same input no longer counts.
        Time.unscaledTime += 0.36f;
        Assert.Equal(Vector3.zero, InputOnA());
    }

    [Fact]
    public void ClimberFollowsTheGripVelocitySentByTheRopeOwner()
    {
        Segment(ropeOnA, 4).linearVelocity = new Vector3(2f, 0f, 0f);
        Host.Step();

        Host.Torso(climberOnB).linearVelocity = Vector3.zero;
        Host.Grab(climberOnB, ropeOnB, 0.5f);
        // The climber's own copy of the rope is still, so only the owner's sample moves the target.
        AssertNear(new Vector3(28f, 9.81f, 0f) / 1.32f, climberOnB.GetComponent<CharacterRopeHandling>().ClimbForce());
    }

    [Fact]
    public void GripSamplesCountOnlyFromTheRopeOwnerFreshAndInOrder()
    {
        void Sample(Character from, float speed, double time) => from.photonView.RPC(
            nameof(RopeSwingInput.RopeSwingVelocityRpc), b, 1, new Vector3(speed, 0f, 0f), time);
        float Grip() => inputOnB.GripVelocity(ropeOnB, Vector3.zero).x;

        Time.unscaledTime = 10f;
        Sample(climberOnB, 1f, 10.0);
        Sample(climberOnA, 2f, 10.2);
        Assert.Equal(0f, Grip());

        Sample(climberOnA, 3f, 10.0);
        // 9.9 is older than the kept 10.0 sample and the second 10.0 is not newer, so the grip
        // stays at 3.
        Sample(climberOnA, 4f, 9.9);
        Sample(climberOnA, 5f, 10.0);
        Assert.Equal(3f, Grip());
        Time.unscaledTime += 0.3f;
        Assert.Equal(0f, Grip());

        // A rope with no owner takes the master's samples.
        ropeOnB.photonView.Owner = null;
        Sample(climberOnA, 6f, 10.3);
        Assert.Equal(6f, Grip());
    }
}
