/*
 * Harmony patches that set the allowed rope angle to 150 before each rope-handling update and
 * attach the swing component to each character on Awake. They also force rope sync data to be sent
 * while the local client owns a climbable rope that someone is climbing.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(CharacterRopeHandling), "Update")]
internal static class SwingClimbAngle
{
    private static void Prefix(CharacterRopeHandling __instance) => __instance.maxRopeAngle = 150f;
}

[HarmonyPatch(typeof(Character), "Awake")]
internal static class AttachSwingInput
{
    private static void Postfix(Character __instance) => RopeSwing.Attach(__instance);
}

[HarmonyPatch(typeof(RopeSyncer), "ShouldSendData")]
internal static class SyncOccupiedRope
{
    private static void Postfix(
        RopeSyncer __instance,
        ref bool __result,
        ref bool ___updateVisualizerManually)
    {
        var rope = __instance.rope;
        if (!rope || !rope.photonView.IsMine || rope.creatorLeft || !rope.isClimbable ||
            rope.charactersClimbing.Count <= 0 || rope.SegmentCount <= 0) return;
        ___updateVisualizerManually = false;
        __result = true;
    }
}
