using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG.Patches;

/// <summary>
/// Applies the fast grab after the vanilla BeginGrabObject has run.
/// </summary>
[PatchSkills(UpgradeType.FastHands)]
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class FastHandsPatch
{
    /// <summary>
    /// Unlike the other player patches, there is no local-player check here.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch("BeginGrabObject")]
    private static void BeginGrabObjectPostfix(PlayerControllerB __instance)
        => LocalSkills.ApplyFastGrab(__instance);
}
