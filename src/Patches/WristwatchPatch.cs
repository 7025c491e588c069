/*
 * Turns a request to hide the clock into a request to show it when the local player is alive,
 * inside the factory and has Wristwatch. Requests to show the clock pass through untouched.
 */
namespace LethalRPG.Patches;

using GameNetcodeStuff;
using HarmonyLib;

[PatchSkills(UpgradeType.Wristwatch)]
[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SetClockVisible))]
internal static class WristwatchPatch {
    private static void Prefix(ref bool visible) {
        PlayerControllerB local = RpgState.LocalPlayer;
        if (!visible && local != null && !local.isPlayerDead && local.isInsideFactory && RpgState.Has(local, UpgradeType.Wristwatch)) {
            visible = true;
        }
    }
}
