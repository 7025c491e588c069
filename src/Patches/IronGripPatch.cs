using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace LethalRPG.Patches;

/// <summary>
/// While a snare flea clings to a player with Iron Grip, DropAllHeldItems is skipped so the
/// player keeps their items. Other callers of DropAllHeldItems are unchanged.
/// </summary>
[PatchSkills(UpgradeType.IronGrip)]
[HarmonyPatch]
internal static class IronGripPatch
{
    /// <summary>
    /// This is set only while ClingToPlayer runs; the finalizer clears it even if that method
    /// throws.
    /// </summary>
    internal static PlayerControllerB grabbedByFlea;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(CentipedeAI), "ClingToPlayer")]
    private static void ClingPrefix(PlayerControllerB playerScript) => grabbedByFlea = playerScript;

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(CentipedeAI), "ClingToPlayer")]
    private static void ClingFinalizer() => grabbedByFlea = null;

    [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), "DropAllHeldItems")]
    internal static bool DropAllHeldItems(PlayerControllerB __instance)
    {
        // Any other caller, or a player without Iron Grip, gets the normal drop.
        if (grabbedByFlea != __instance || !RpgState.Has(__instance, UpgradeType.IronGrip)) return true;
        Plugin.Log.LogInfo($"Iron Grip: {RpgState.LogName(__instance)} keeps their items");
        return false;
    }
}
