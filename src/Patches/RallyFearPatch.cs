using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG.Patches;

/// <summary>
/// Reduces the local player's target fear level while a rallying crewmate is nearby.
/// </summary>
[PatchSkills(UpgradeType.RallyingPresence)]
[HarmonyPatch(typeof(PlayerControllerB), "JumpToFearLevel")]
internal static class RallyFearPatch
{
    private static void Prefix(PlayerControllerB __instance, ref float targetFearLevel)
    {
        // Zero or negative targets are left alone.
        if (targetFearLevel > 0f && GameNetworkManager.Instance != null
            && GameNetworkManager.Instance.localPlayerController == __instance
            && RpgState.RallyNearby(__instance))
            targetFearLevel *= 1f - RpgState.Param(UpgradeType.RallyingPresence, "FearReduction");
    }
}
