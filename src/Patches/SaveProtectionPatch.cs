/*
 * Replaces PreInitSceneScript's corrupted-file restart with SaveProtection.Restart and runs
 * SaveProtection.OnScreen after the corrupted-file screen is shown.
 */
using System.Collections;
using HarmonyLib;

namespace LethalRPG.Patches;

[HarmonyPatch(typeof(PreInitSceneScript))]
internal static class SaveProtectionPatch
{
    /// <summary>
    /// Priority.Last runs this prefix after the others, so __runOriginal shows whether one of them
    /// already skipped the original; returning false skips the game's restart either way, and when
    /// another prefix claimed it SaveProtection.LeftToOthers runs instead.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch("restartGameDueToCorruptedFile")]
    [HarmonyPriority(Priority.Last)]
    internal static bool KeepSaves(PreInitSceneScript __instance, ref IEnumerator __result, bool __runOriginal)
    {
        if (__runOriginal) __result = SaveProtection.Restart(__instance);
        else Guard.Run(Guard.SaveProtection, SaveProtection.LeftToOthers);
        return false;
    }

    [HarmonyPostfix, HarmonyPatch("EnableFileCorruptedScreen")]
    internal static void ShowWhatHappens(PreInitSceneScript __instance, bool __runOriginal)
    {
        if (__runOriginal) Guard.Run(Guard.SaveProtection, SaveProtection.OnScreen, __instance);
    }
}
