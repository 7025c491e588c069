/*
 * Rewrites PlayerControllerB.Update by hand: it scans for this.sinkingSpeedMultiplier loads,
 * follows any chain of float-to-float calls after each load, and where that chain ends in a mul,
 * inserts ldarg.0 and a call to RpgState.AdjustSinkingSpeed right after the load. The number of
 * wraps then decides between a found and a missing report.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG.Patches;

/// <summary>
/// Surefooted adjusts the sinking speed multiplier in Update. Only a read of the field that
/// feeds a multiplication is wrapped; exactly one such read is expected.
/// </summary>
[PatchSkills(UpgradeType.Surefooted)]
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class SurefootedSinkingPatch
{
    private static readonly FieldInfo SinkingSpeed =
        AccessTools.Field(typeof(PlayerControllerB), "sinkingSpeedMultiplier");

    private static readonly MethodInfo AdjustSinkingSpeed =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.AdjustSinkingSpeed));

    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.SurefootedSinking)]
    [HarmonyPatch("Update")]
    internal static IEnumerable<CodeInstruction> UpdateSinkingSpeed(
        IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        var codes = instructions.ToList();
        var wrapped = 0;
        // Walks backwards so that inserting after index i never shifts indices still to be
        // visited; starting at Count − 2 and stopping at 1 keeps i − 1 valid and leaves room for a
        // consumer after the load.
        for (var i = codes.Count - 2; i >= 1; i--)
        {
            // The ldarg.0 just before the load limits the match to the field read on this player
            // instance.
            if (!codes[i].LoadsField(SinkingSpeed) || codes[i - 1].opcode != OpCodes.Ldarg_0) continue;
            var consumer = i + 1;
            while (consumer < codes.Count && IlTools.IsFloatToFloatCall(codes[consumer])) consumer++;
            // Wrap only reads that feed a multiplication.
            if (consumer >= codes.Count || codes[consumer].opcode != OpCodes.Mul) continue;
            // Both inserts go to the same index, so the result is load, ldarg.0, call; the call
            // receives the loaded value and the player, and its result is what the float calls and
            // the mul then consume.
            codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, AdjustSinkingSpeed));
            codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
            wrapped++;
        }
        // Zero wraps and several wraps both count as a mismatch and are reported; the rewritten
        // list is returned either way.
        if (wrapped != 1)
            IlTools.Missing(UpgradeType.Surefooted, original,
                $"{wrapped} sinking speed reads instead of 1",
                $"Surefooted: found {wrapped} sinking speed reads instead of 1; the game or "
                + $"another mod may have changed this code.");
        else IlTools.Found(UpgradeType.Surefooted, original);
        return codes;
    }
}
