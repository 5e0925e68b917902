using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

// The engine stand-in is static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts each test as a new game: the previous one's objects and patches are gone, then the
/// loader creates the plugin.
/// </summary>
public abstract class World
{
    protected World()
    {
        new Harmony(RopeSwing.Guid).UnpatchAll(RopeSwing.Guid);
        foreach (GameObject gameObject in Object.FindObjectsOfType<GameObject>()) Object.Destroy(gameObject);
        Time.time = Time.unscaledTime = 0f;
        Input.HeldKeys.Clear();
        PhotonNetwork.InRoom = false;
        PhotonNetwork.MasterClient = PhotonNetwork.LocalPlayer = new Player();
        Host.LoadPlugin();
    }

    protected static Rigidbody Segment(Rope rope, int index) => rope.GetRopeSegments()[index].GetComponent<Rigidbody>();

    protected static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 0.001f) =>
        Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, got {actual}");
}
