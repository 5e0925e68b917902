// The host's part: loads the mod as the loader does, builds what the game would build and runs
// its fixed steps.
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static class Host
{
    /// <summary>
    /// The drag that the game gives each body part every fixed step.
    /// </summary>
    public const float PartDrag = 0.95f;

    public static RopeSwing LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<RopeSwing>();

    /// <summary>
    /// This client's copy of a rope of segments 1 m apart hanging from a fixed anchor at (0, 10, 0).
    /// </summary>
    public static Rope BuildRope(int viewId, Player owner, int segmentCount = 9)
    {
        GameObject gameObject = Networked("Rope", viewId, owner);
        gameObject.AddComponent<RopeClimbingAPI>();
        Rope rope = gameObject.AddComponent<Rope>();
        gameObject.AddComponent<RopeSyncer>().rope = rope;
        for (int i = 0; i < segmentCount; i++)
        {
            GameObject segment = Child("Segment" + i, gameObject.transform, new Vector3(0f, 10f - i, 0f));
            segment.AddComponent<Rigidbody>().isKinematic = i == 0;
            segment.AddComponent<Collider>();
        }
        return rope;
    }

    /// <summary>
    /// This client's copy of a climber looking along +z and holding the rope at percent, its torso
    /// at the grip point.
    /// </summary>
    public static Character BuildClimber(int viewId, Player owner, Rope rope, float percent = 0.5f)
    {
        GameObject gameObject = Networked("Climber", viewId, owner);
        Character character = gameObject.AddComponent<Character>();
        gameObject.AddComponent<CharacterRopeHandling>();
        character.refs.ragdoll = Child("Ragdoll", gameObject.transform, Vector3.zero).AddComponent<CharacterRagdoll>();
        GameObject torso = Child("Torso", character.refs.ragdoll.transform, Vector3.zero);
        torso.AddComponent<Rigidbody>().mass = 30f;
        torso.AddComponent<Collider>();
        Bodypart part = torso.AddComponent<Bodypart>();
        part.partType = BodypartType.Torso;
        character.refs.ragdoll.partList.Add(part);

        character.data.lookDirection_Flat = new Vector3(0f, 0f, 1f);
        character.data.ropeClimbNormal = new Vector3(0f, 0f, -1f);
        Grab(character, rope, percent);
        return character;
    }

    /// <summary>
    /// The climber takes hold of the rope at percent, its torso at the grip point.
    /// </summary>
    public static void Grab(Character character, Rope rope, float percent)
    {
        character.data.isRopeClimbing = true;
        character.data.heldRope = rope;
        character.data.ropePercent = percent;
        rope.charactersClimbing.Add(character);
        Torso(character).position = rope.climbingAPI.GetPosition(percent) + character.data.ropeClimbNormal * 0.5f;
    }

    public static Rigidbody Torso(Character character) => character.refs.ragdoll.partList[0].Rig;

    /// <summary>
    /// One fixed step as the game runs it: the behaviours' Update and FixedUpdate, the climb force on
    /// each climbing torso, the parts' drag, then the physics step.
    /// </summary>
    public static void Step()
    {
        foreach (GameObject gameObject in Object.FindObjectsOfType<GameObject>()) gameObject.SendMessage("Update");
        foreach (GameObject gameObject in Object.FindObjectsOfType<GameObject>()) gameObject.SendMessage("FixedUpdate");
        foreach (CharacterRopeHandling handling in Object.FindObjectsOfType<CharacterRopeHandling>())
        {
            Character character = handling.GetComponent<Character>();
            if (character.data.isRopeClimbing) Torso(character).AddForce(handling.ClimbForce(), ForceMode.Acceleration);
        }
        foreach (Bodypart part in Object.FindObjectsOfType<Bodypart>()) part.Drag(PartDrag, false);
        Physics.Simulate(Time.fixedDeltaTime);
        Time.time += Time.fixedDeltaTime;
        Time.unscaledTime += Time.fixedDeltaTime;
    }

    static GameObject Networked(string name, int viewId, Player owner)
    {
        var gameObject = new GameObject(name);
        PhotonView view = gameObject.AddComponent<PhotonView>();
        view.ViewID = viewId;
        view.Owner = owner;
        return gameObject;
    }

    static GameObject Child(string name, Transform parent, Vector3 position)
    {
        var child = new GameObject(name);
        child.transform.parent = parent;
        child.transform.position = position;
        return child;
    }
}
