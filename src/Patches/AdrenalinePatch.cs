/*
 * Hands the IL of PlayerControllerB.Update to IlTools.WrapFieldReads, pairing the
 * criticallyInjured field with RpgState.AdjustCriticallyInjured and tagging the site with the
 * Adrenaline upgrade and label for its found or missing report.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG.Patches;

/// <summary>
/// Adrenaline adjusts the criticallyInjured reads in Update.
/// </summary>
[PatchSkills(UpgradeType.Adrenaline)]
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class AdrenalinePatch
{
    private static readonly FieldInfo CriticallyInjured =
        AccessTools.Field(typeof(PlayerControllerB), "criticallyInjured");

    private static readonly MethodInfo AdjustCriticallyInjured =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.AdjustCriticallyInjured));

    /// <summary>
    /// The Adrenaline transpiler priority fixes where this rewrite runs among the other Update
    /// transpilers; null is passed as the fourth argument.
    /// </summary>
    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.Adrenaline)]
    [HarmonyPatch("Update")]
    private static IEnumerable<CodeInstruction> UpdateCriticallyInjured(
        IEnumerable<CodeInstruction> instructions, MethodBase original)
        => IlTools.WrapFieldReads(instructions, CriticallyInjured, AdjustCriticallyInjured, null,
            UpgradeType.Adrenaline, original, "Adrenaline");
}
