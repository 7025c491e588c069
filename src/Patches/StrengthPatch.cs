/*
 * Two transpilers, on Update and LateUpdate, hand PlayerControllerB's IL to IlTools.WrapFieldReads
 * with the carryWeight field and RpgState.AdjustCarryWeight; unlike the other field-wrapping
 * patches here, which pass null, they also pass RpgState.EffectiveCarryWeight as the fourth
 * argument.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG.Patches;

/// <summary>
/// Wraps the player.carryWeight reads in Update and LateUpdate with the Strength adjustment.
/// </summary>
[PatchSkills(UpgradeType.Strength)]
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class StrengthPatch
{
    /// <summary>
    /// Resolved by name once at class load; this is the field whose reads the transpilers look for
    /// in the IL.
    /// </summary>
    private static readonly FieldInfo CarryWeight = AccessTools.Field(typeof(PlayerControllerB), "carryWeight");

    private static readonly MethodInfo AdjustCarryWeight =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.AdjustCarryWeight));

    private static readonly MethodInfo EffectiveCarryWeight =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.EffectiveCarryWeight));

    /// <summary>
    /// Each method gets its own label, Update or LateUpdate, so a carryWeight site missing in one
    /// is reported apart from the other.
    /// </summary>
    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.Strength)]
    [HarmonyPatch("Update")]
    private static IEnumerable<CodeInstruction> UpdateCarryWeight(
        IEnumerable<CodeInstruction> instructions, MethodBase original)
        => IlTools.WrapFieldReads(instructions, CarryWeight, AdjustCarryWeight, EffectiveCarryWeight,
            UpgradeType.Strength, original, "Strength (Update)");

    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.Strength)]
    [HarmonyPatch("LateUpdate")]
    private static IEnumerable<CodeInstruction> LateUpdateCarryWeight(
        IEnumerable<CodeInstruction> instructions, MethodBase original)
        => IlTools.WrapFieldReads(instructions, CarryWeight, AdjustCarryWeight, EffectiveCarryWeight,
            UpgradeType.Strength, original, "Strength (LateUpdate)");
}
