/*
 * Swallows a set of PlayerControllerB input handlers, plus HUDManager.PingScan_performed, while
 * SkillMenu.IsOpen is true. TargetMethods collects whichever handlers exist by name. The shared
 * prefix returns false to skip the original handler while the menu is open.
 */
namespace LethalRPG.Patches;

using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;

// While the skill menu is open, item, emote, interact and ping inputs are swallowed.
[HarmonyPatch]
internal static class MenuInputPatch {
    private static IEnumerable<MethodBase> TargetMethods() {
        string[] actions = ["Discard_performed", "ItemSecondaryUse_performed", "ItemTertiaryUse_performed",
            "QEItemInteract_performed", "InspectItem_performed", "Emote1_performed", "Emote2_performed", "Interact_performed"];
        foreach (string actionName in actions) {
            // A handler that is not found by name is skipped without error, so the remaining ones
            // are still patched.
            if (AccessTools.Method(typeof(PlayerControllerB), actionName) is MethodInfo handler) {
                yield return handler;
            }
        }
        if (AccessTools.Method(typeof(HUDManager), nameof(HUDManager.PingScan_performed)) is MethodInfo ping) {
            yield return ping;
        }
    }

    private static bool Prefix() {
        // Returning false from a Harmony prefix skips the original handler; returning true lets it
        // run as usual.
        return !SkillMenu.IsOpen;
    }
}
