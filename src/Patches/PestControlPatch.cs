/*
 * Rewrites two SprayPaintItem methods. In LateUpdate, the two kill rates passed to ResizeMatrix go
 * through PestControl.KillRate, and the weed killer tank's seconds constant goes through
 * PestControl.TankSeconds. In HealPlayerInfection, the amount passed to HealInfection goes through
 * PestControl.HealAmount. Each spliced call takes the value and the spray item, and its result
 * replaces the value. Both methods count their matches and report to IlTools when the counts are
 * off.
 */
namespace LethalRPG.Patches;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

[PatchSkills(UpgradeType.PestControl)]
[HarmonyPatch]
internal static class PestControlPatch {
    private static readonly FieldInfo Tank = AccessTools.Field(typeof(SprayPaintItem), "sprayCanTank");
    private static readonly MethodInfo DeltaTime = AccessTools.PropertyGetter(typeof(UnityEngine.Time), nameof(UnityEngine.Time.deltaTime));
    private static readonly MethodInfo ResizeMatrix = AccessTools.Method(typeof(SprayPaintItem), "ResizeMatrix");
    private static readonly MethodInfo HealInfection = AccessTools.Method(typeof(CadaverGrowthAI), nameof(CadaverGrowthAI.HealInfection));
    private static readonly MethodInfo KillRate = AccessTools.Method(typeof(PestControl), nameof(PestControl.KillRate));
    private static readonly MethodInfo TankSeconds = AccessTools.Method(typeof(PestControl), nameof(PestControl.TankSeconds));
    private static readonly MethodInfo HealAmount = AccessTools.Method(typeof(PestControl), nameof(PestControl.HealAmount));

    // The first instruction after i that is not a float-to-float call.
    private static int Behind(List<CodeInstruction> code, int i) {
        // Returns i + 1 when the next instruction is not such a call, and may return code.Count,
        // so callers check the bound.
        int j = i + 1;
        while (j < code.Count && code[j].IsFloatToFloatCall()) { j++; }
        return j;
    }

    // The kill rates handed to ResizeMatrix and the 15s weed killer tank drain.
    [HarmonyPatch(typeof(SprayPaintItem), nameof(SprayPaintItem.LateUpdate))]
    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.PestControl)]
    internal static IEnumerable<CodeInstruction> WeedKiller(IEnumerable<CodeInstruction> instructions, MethodBase original) {
        List<CodeInstruction> code = instructions.ToList();
        int scaled = 0;      // kill rates before ResizeMatrix
        int drained = 0;     // weed killer tank drain

        // Walking backwards keeps insertions at i + 1 from shifting unvisited instructions; i
        // stops at 1 so i - 1 is valid.
        for (int i = code.Count - 1; i >= 1; i--) {
            if (code[i].opcode != OpCodes.Ldc_R4) { continue; }
            if (code[i].operand is not float value) { continue; }
            int after = Behind(code, i);
            // A float whose next real instruction loads the constant 1 and then calls ResizeMatrix
            // is taken as a kill rate; two such sites are expected.
            if (after + 1 < code.Count && code[after].LoadsConstant(1L) && code[after + 1].Calls(ResizeMatrix)) {
                code.InsertRange(i + 1, [new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, KillRate)]);
                scaled++;
            } else if (value == PestControl.GameTankSeconds && code[i - 1].Calls(DeltaTime) && after + 1 < code.Count
                && code[after].opcode == OpCodes.Div && code[after + 1].opcode == OpCodes.Sub
                && code.Skip(after + 2).Take(4).Any(c => c.StoresField(Tank))) {
                code.InsertRange(i + 1, [new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, TankSeconds)]);
                drained++;
            }
        }
        // On a mismatch, the list is still returned with whatever splices were made.
        if (scaled != 2 || drained != 1) {
            IlTools.Missing(UpgradeType.PestControl, original, $"{scaled} kill rates instead of 2 and {drained} weed killer tanks instead of 1",
                $"Pest Control: found {scaled} kill rates instead of 2 and {drained} weed killer tanks instead of 1; the game or another mod may have changed this code.");
        } else {
            IlTools.Found(UpgradeType.PestControl, original);
        }
        return code;
    }

    // The amount handed to HealInfection.
    [HarmonyPatch(typeof(SprayPaintItem), nameof(SprayPaintItem.HealPlayerInfection))]
    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.PestControl)]
    internal static IEnumerable<CodeInstruction> InfectionHeal(IEnumerable<CodeInstruction> instructions, MethodBase original) {
        List<CodeInstruction> code = instructions.ToList();
        int healed = 0;

        // Any float constant counts here, as long as the HealInfection call is its next
        // instruction after skipping float-to-float calls.
        for (int i = code.Count - 1; i >= 0; i--) {
            if (code[i].opcode != OpCodes.Ldc_R4) { continue; }
            int after = Behind(code, i);
            // An amount that is computed rather than loaded directly as a constant before the call
            // is not matched.
            if (after < code.Count && code[after].Calls(HealInfection)) {
                code.InsertRange(i + 1, [new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, HealAmount)]);
                healed++;
            }
        }
        if (healed != 1) {
            IlTools.Missing(UpgradeType.PestControl, original, $"{healed} infection heals instead of 1",
                $"Pest Control: found {healed} infection heals instead of 1; the game or another mod may have changed this code.");
        } else {
            IlTools.Found(UpgradeType.PestControl, original);
        }
        return code;
    }
}
