/*
 * A LateUpdate postfix on PlayerControllerB that hands the local player to LocalSkills.Tick once
 * per frame, inside the Guard.PlayerSkills wrapper.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG.Patches;

/// <summary>
/// Runs the local player's per-frame skill tick after LateUpdate.
/// </summary>
[PatchSkills(UpgradeType.Medic, UpgradeType.FastHands, UpgradeType.Lockpicker, UpgradeType.FieldHacker,
    UpgradeType.CoilBreaker, UpgradeType.Wristwatch, UpgradeType.DangerSense, UpgradeType.BioMonitor,
    UpgradeType.Compass, UpgradeType.Prospector, UpgradeType.Quartermaster, UpgradeType.TrainedEyes,
    UpgradeType.GhostStep)]
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class LocalSkillsTickPatch
{
    [HarmonyPostfix, HarmonyPatch("LateUpdate")]
    internal static void LateUpdatePostfix(PlayerControllerB __instance)
    {
        // LateUpdate runs for every PlayerControllerB instance, so remote players are filtered out
        // here and the tick runs for the local player only.
        if (!LocalPlayer.Is(__instance)) return;
        Guard.Run(Guard.PlayerSkills, LocalSkills.Tick, __instance);
    }
}
