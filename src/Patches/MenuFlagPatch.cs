namespace LethalRPG.Patches;

using HarmonyLib;

// After every other postfix, the skill menu gets to hold the quick menu's flag.
[HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.Update))]
internal static class MenuFlagPatch {
    /// <summary>
    /// Running last means no later postfix overwrites the flag that HoldMenuFlag sets.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(QuickMenuManager __instance) {
        SkillMenu.HoldMenuFlag(__instance);
    }
}
