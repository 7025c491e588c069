/*
 * Rewrites HUDManager.MeetsScanNodeRequirements so that the first read of a scan node's maxRange
 * is passed through RpgState.AdjustScanRange. The adjusted value takes the place of the original
 * range in the game's check. After the rewrite, IlTools is told whether the splice point was
 * found.
 */
namespace LethalRPG.Patches;

using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

// Analyst: the first maxRange read of a scan node is adjusted for the scanning player.
[PatchSkills(UpgradeType.Analyst)]
[HarmonyPatch(typeof(HUDManager))]
internal static class AnalystPatch {
    private static readonly FieldInfo MaxRange = AccessTools.Field(typeof(ScanNodeProperties), "maxRange");
    private static readonly MethodInfo AdjustScanRange = AccessTools.Method(typeof(RpgState), "AdjustScanRange");

    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.Analyst)]
    [HarmonyPatch("MeetsScanNodeRequirements")]
    private static IEnumerable<CodeInstruction> ScanNodeRange(IEnumerable<CodeInstruction> instructions, MethodBase original) {
        // Only the first maxRange load is spliced; any later reads in the method keep the node's
        // own range.
        bool patched = false;
        foreach (CodeInstruction instruction in instructions) {
            // The original load is yielded first, so the range value is already on the stack when
            // the adjusting call runs.
            yield return instruction;
            if (!patched && instruction.LoadsField(MaxRange)) {
                // Ldarg_2 pushes IL argument 2. AdjustScanRange receives the loaded range and that
                // argument, and its return value stays on the stack where the range was.
                yield return new CodeInstruction(OpCodes.Ldarg_2);
                yield return new CodeInstruction(OpCodes.Call, AdjustScanRange);
                patched = true;
            }
        }
        // This report runs only once the caller has enumerated every instruction, because the
        // method is an iterator.
        if (!patched) {
            IlTools.Missing(UpgradeType.Analyst, original, "scan range check (maxRange) not found",
                "Analyst: scan range check not found; the game may have changed.");
        } else {
            IlTools.Found(UpgradeType.Analyst, original);
        }
    }
}
