/*
 * Forwards three game events to the progression code: on the server, the round stats reset goes to
 * RpgServer.OnRoundStatsReset and the SetPlayerLevel call to RpgServer.OnDayEnded, while any
 * positive XP gain passed to SetPlayerLevelSmoothly is reported through RpgNetwork.ReportXp.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace LethalRPG.Patches;

[HarmonyPatch]
internal static class ProgressionPatches
{
    [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), "ResetStats")]
    internal static void ResetStats()
    {
        if (RpgState.IsServer) RpgServer.OnRoundStatsReset();
    }

    [HarmonyPrefix, HarmonyPatch(typeof(HUDManager), "SetPlayerLevel")]
    internal static void SetPlayerLevel()
    {
        if (RpgState.IsServer) RpgServer.OnDayEnded();
    }

    [HarmonyPrefix, HarmonyPatch(typeof(HUDManager), "SetPlayerLevelSmoothly")]
    internal static void SetPlayerLevelSmoothly(int XPGain)
    {
        if (XPGain > 0) RpgNetwork.ReportXp(XPGain);
    }
}
