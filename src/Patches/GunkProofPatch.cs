/*
 * Two transpilers with one shape each. In HUDManager.SetScreenFilters, the constant multiplied by
 * deltaTime and added into spitOnCameraAlpha is passed through GunkProof.VisorRate. In
 * StingrayAI.MakePlayerSlipOnSlime, every value about to be stored into slipperyFloor is passed
 * through GunkProof.Slip. Both count their splices and report to IlTools, expecting exactly one.
 */
namespace LethalRPG.Patches;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;

// Gunk Proof: the visor spit rate and the slime slip.
[PatchSkills(UpgradeType.GunkProof)]
[HarmonyPatch]
internal static class GunkProofPatch {
    private static readonly FieldInfo SpitAlpha = AccessTools.Field(typeof(HUDManager), "spitOnCameraAlpha");
    private static readonly FieldInfo SlipperyFloor = AccessTools.Field(typeof(PlayerControllerB), "slipperyFloor");
    private static readonly MethodInfo DeltaTime = AccessTools.PropertyGetter(typeof(UnityEngine.Time), nameof(UnityEngine.Time.deltaTime));
    private static readonly MethodInfo VisorRate = AccessTools.Method(typeof(GunkProof), nameof(GunkProof.VisorRate));
    private static readonly MethodInfo Slip = AccessTools.Method(typeof(GunkProof), nameof(GunkProof.Slip));

    // `spitOnCameraAlpha += deltaTime * 0.05f` — the rate passes through VisorRate.
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SetScreenFilters))]
    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.GunkProof)]
    internal static IEnumerable<CodeInstruction> VisorClearRate(IEnumerable<CodeInstruction> instructions, MethodBase original) {
        List<CodeInstruction> code = instructions.ToList();
        int patched = 0;

        // The scan walks backwards so that inserting at i + 1 leaves unvisited indexes unchanged;
        // stopping at 1 keeps i - 1 valid.
        for (int i = code.Count - 1; i >= 1; i--) {
            if (code[i].opcode != OpCodes.Ldc_R4) { continue; }
            // The constant must equal GunkProof.GameVisorRate and come straight after the
            // deltaTime getter.
            if (code[i].operand is not float factor || factor != GunkProof.GameVisorRate || !code[i - 1].Calls(DeltaTime)) { continue; }
            int after = i + 1;
            // Float-to-float calls after the constant are stepped over, so the pattern still
            // matches when the constant already passes through such a call.
            while (after < code.Count && code[after].IsFloatToFloatCall()) { after++; }
            // The following instructions must be mul, add and a store to spitOnCameraAlpha, which
            // ties the constant to the visor alpha update.
            if (after + 2 < code.Count && code[after].opcode == OpCodes.Mul && code[after + 1].opcode == OpCodes.Add
                && code[after + 2].StoresField(SpitAlpha)) {
                // VisorRate is placed directly after the constant, so it receives the raw game
                // rate before any other calls that follow it.
                code.Insert(i + 1, new CodeInstruction(OpCodes.Call, VisorRate));
                patched++;
            }
        }
        if (patched != 1) {
            IlTools.Missing(UpgradeType.GunkProof, original, $"{patched} visor spit rates instead of 1",
                $"Gunk Proof: found {patched} visor spit rates instead of 1; the game or another mod may have changed this code.");
        } else {
            IlTools.Found(UpgradeType.GunkProof, original);
        }
        return code;
    }

    // Every value stored to slipperyFloor passes through Slip first; exactly one store is expected.
    [HarmonyPatch(typeof(StingrayAI), "MakePlayerSlipOnSlime")]
    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.GunkProof)]
    internal static IEnumerable<CodeInstruction> SlimeSlip(IEnumerable<CodeInstruction> instructions, MethodBase original) {
        List<CodeInstruction> code = instructions.ToList();
        int patched = 0;

        // Inserting at i pushes the store to i + 1, which the backwards walk has already passed,
        // so no store is matched twice.
        for (int i = code.Count - 1; i >= 0; i--) {
            if (code[i].StoresField(SlipperyFloor)) {
                // Moving the labels makes jumps that targeted the store land on Slip instead, so
                // the value is passed through Slip on every path.
                code.Insert(i, new CodeInstruction(OpCodes.Call, Slip).MoveLabelsFrom(code[i]));
                patched++;
            }
        }
        if (patched != 1) {
            IlTools.Missing(UpgradeType.GunkProof, original, $"{patched} slime slip stores instead of 1",
                $"Gunk Proof: found {patched} slime slip stores instead of 1; the game or another mod may have changed this code.");
        } else {
            IlTools.Found(UpgradeType.GunkProof, original);
        }
        return code;
    }
}
