// Runs the mod as its host would, with one player: a climber holds Forward on a rope for a second,
// then jumps off.
using System;
using Photon.Pun;
using UnityEngine;

Host.LoadPlugin();
Rope rope = Host.BuildRope(1, PhotonNetwork.LocalPlayer);
Character climber = Host.BuildClimber(2, PhotonNetwork.LocalPlayer, rope);
Rigidbody torso = Host.Torso(climber);
Rigidbody grip = rope.climbingAPI.GetSegmentFromPercent(climber.data.ropePercent).GetComponent<Rigidbody>();

Console.WriteLine($"Holding {RopeSwing.Forward.Value} (forward is +z)");
Input.HeldKeys.Add(RopeSwing.Forward.Value);
for (int step = 1; step <= 50; step++)
{
    Host.Step();
    if (step % 10 == 0)
        Console.WriteLine($"t {Time.time:F2} s  rope at grip {grip.linearVelocity}  torso {torso.linearVelocity}");
}
Input.HeldKeys.Clear();

Console.WriteLine($"Jumping off with the rope at {grip.linearVelocity}");
climber.GetComponent<CharacterRopeHandling>().StopRopeClimbingRpc(true);
Console.WriteLine($"launch velocity {torso.linearVelocity}");
for (int step = 1; step <= 100; step++)
{
    Host.Step();
    if (step % 25 == 0) Console.WriteLine($"t {Time.time:F2} s in the air  torso {torso.linearVelocity}");
}
