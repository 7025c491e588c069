/*
 * A prefix on HUDManager.HoldInteractionFill multiplies the speed argument by the local player's
 * hold-interaction multiplier before the game uses it. With no local player, the argument is left
 * unchanged.
 */
namespace LethalRPG.Patches;

using GameNetcodeStuff;
using HarmonyLib;

// Handyman: hold-to-interact fills faster for the local player.
[PatchSkills(UpgradeType.Handyman)]
[HarmonyPatch(typeof(HUDManager))]
internal static class HandymanPatch {
    [HarmonyPrefix]
    [HarmonyPatch("HoldInteractionFill")]
    private static void HoldInteractionFill(ref float speedMultiplier) {
        PlayerControllerB local = RpgState.LocalPlayer;
        if (local != null) {
            speedMultiplier *= RpgState.HoldInteractionMultiplier(local);
        }
    }
}
