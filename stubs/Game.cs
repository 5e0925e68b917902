// Stand-in for the game's own classes that the mod patches and reads. Patched methods, their
// parameters and the private fields that the patches read keep the names that the patches use.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviourPun
{
    public CharacterData data;
    public CharacterRefs refs;
    public bool IsLocal => photonView.IsMine;

    void Awake()
    {
        data = new CharacterData();
        refs = new CharacterRefs();
    }
}

public class CharacterData
{
    public bool isRopeClimbing, isGrounded;
    public Rope heldRope;
    public float ropePercent;
    public float currentRagdollControll = 1f;
    public Vector3 ropeClimbNormal, lookDirection_Flat;
}

public class CharacterRefs
{
    public CharacterRagdoll ragdoll;
}

public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new List<Bodypart>();
}

public enum BodypartType { Torso }

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Rigidbody Rig;
    private Character character;

    void Awake()
    {
        character = GetComponentInParent<Character>();
        Rig = GetComponent<Rigidbody>();
    }

    /// <summary>
    /// Multiplies the part's velocity by drag, blended towards 1 as ragdoll control drops unless
    /// ignoreRagdoll.
    /// </summary>
    public void Drag(float drag, bool ignoreRagdoll)
    {
        if (!ignoreRagdoll) drag = Mathf.Lerp(1f, drag, character.data.currentRagdollControll);
        if (Rig && !Rig.isKinematic) Rig.linearVelocity *= drag;
    }
}

public class CharacterRopeHandling : MonoBehaviour
{
    public float climbForce = 100f;
    public float maxRopeAngle = 90f;
    private Character character;

    void Awake() => character = GetComponent<Character>();

    /// <summary>
    /// The game's climbing update; the stand-in has nothing to do in it.
    /// </summary>
    void Update() { }

    /// <summary>
    /// The acceleration that holds the climbing torso: a plain pull towards the grip point.
    /// </summary>
    public Vector3 ClimbForce()
    {
        Rigidbody torso = character.refs.ragdoll.partList.First(part => part.partType == BodypartType.Torso).Rig;
        return (character.data.heldRope.climbingAPI.GetPosition(character.data.ropePercent) - torso.position) * climbForce;
    }

    [PunRPC]
    public void StopRopeClimbingRpc(bool jumped)
    {
        if (character.data.heldRope) character.data.heldRope.charactersClimbing.Remove(character);
        character.data.isRopeClimbing = false;
        character.data.heldRope = null;
    }
}

/// <summary>
/// Its segments are its children, segment 0 the anchor.
/// </summary>
public class Rope : MonoBehaviourPun
{
    public RopeClimbingAPI climbingAPI;
    public bool creatorLeft, antigrav, isClimbable = true;
    public List<Character> charactersClimbing = new List<Character>();
    readonly Dictionary<Transform, float> lengths = new Dictionary<Transform, float>();

    public int SegmentCount => transform.children.Count;
    public List<Transform> GetRopeSegments() => new List<Transform>(transform.children);

    void Awake() => climbingAPI = GetComponent<RopeClimbingAPI>();

    /// <summary>
    /// Stands in for the game's rope joints: each free segment keeps its first distance from the
    /// anchor and loses the velocity along that line.
    /// </summary>
    void FixedUpdate()
    {
        List<Transform> segments = GetRopeSegments();
        for (int i = 1; i < segments.Count; i++)
        {
            if (!segments[i].TryGetComponent(out Rigidbody body) || body.isKinematic) continue;
            Vector3 radial = body.position - segments[0].position;
            if (!lengths.TryGetValue(segments[i], out float length)) lengths[segments[i]] = length = radial.magnitude;
            body.position = segments[0].position + radial.normalized * length;
            body.linearVelocity = Vector3.ProjectOnPlane(body.linearVelocity, radial);
        }
    }
}

public class RopeClimbingAPI : MonoBehaviour
{
    /// <summary>
    /// The point at percent of the way from the anchor to the last segment.
    /// </summary>
    public Vector3 GetPosition(float percent)
    {
        List<Transform> segments = GetComponent<Rope>().GetRopeSegments();
        float at = Mathf.Clamp01(percent) * (segments.Count - 1);
        int index = Mathf.Min((int)at, segments.Count - 2);
        return Vector3.Lerp(segments[index].position, segments[index + 1].position, at - index);
    }

    public Transform GetSegmentFromPercent(float percent)
    {
        List<Transform> segments = GetComponent<Rope>().GetRopeSegments();
        return segments[(int)System.Math.Round(Mathf.Clamp01(percent) * (segments.Count - 1))];
    }
}

public class RopeSyncer : MonoBehaviour
{
    public Rope rope;
    /// <summary>
    /// Read by the game's rope visualiser; the stand-in has none.
    /// </summary>
#pragma warning disable CS0169
    private bool updateVisualizerManually;
#pragma warning restore CS0169
    float nextSend;

    /// <summary>
    /// The game's own schedule: true at most every 0.1 s.
    /// </summary>
    public bool ShouldSendData()
    {
        if (Time.unscaledTime < nextSend) return false;
        nextSend = Time.unscaledTime + 0.1f;
        return true;
    }
}
