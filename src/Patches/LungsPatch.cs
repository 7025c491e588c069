/*
 * Hands the IL of SetFaceUnderwaterFilters to IlTools.ScaleConstants with
 * RpgState.OxygenMultiplier and the single constant 12f, tagged with the Lungs upgrade for its
 * found or missing reports.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG.Patches;

/// <summary>
/// Scales the 12f underwater constant in SetFaceUnderwaterFilters by the oxygen multiplier.
/// </summary>
[PatchSkills(UpgradeType.Lungs)]
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class LungsPatch
{
    private static readonly MethodInfo Oxygen =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.OxygenMultiplier));

    /// <summary>
    /// The 12f passed here is the literal ScaleConstants is given to look for in the game's method,
    /// so it has to match that literal exactly.
    /// </summary>
    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.Lungs)]
    [HarmonyPatch("SetFaceUnderwaterFilters")]
    private static IEnumerable<CodeInstruction> UnderwaterOxygen(
        IEnumerable<CodeInstruction> instructions, MethodBase original)
        => IlTools.ScaleConstants(instructions, Oxygen, UpgradeType.Lungs, original,
            12f);
}
