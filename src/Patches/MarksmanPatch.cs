/*
 * Rewrites the MoveNext of the ShotgunItem.reloadGunAnimation enumerator. Each float constant
 * found in ReloadWaits is multiplied by RpgState.ReloadTimeFactor for the shotgun that owns the
 * enumerator. IlTools gets a miss report if fewer than four constants were scaled.
 */
namespace LethalRPG.Patches;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

// Marksman: the shotgun's reload waits are scaled by its holder's reload factor.
[PatchSkills(UpgradeType.Marksman)]
[HarmonyPatch]
internal static class MarksmanPatch {
    /// <summary>
    /// Constants are matched by exact value, and every occurrence of any of these values is scaled
    /// and counted.
    /// </summary>
    private static readonly float[] ReloadWaits = [0.3f, 0.95f, 0.45f];
    private static readonly MethodInfo Factor = AccessTools.Method(typeof(RpgState), nameof(RpgState.ReloadTimeFactor));

    private static MethodBase TargetMethod() {
        return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(ShotgunItem), "reloadGunAnimation"));
    }

    // Each wait constant is followed by `* ReloadTimeFactor(this shotgun)`.
    [HarmonyPriority(TranspilerPriority.Marksman)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original) {
        // This is the enumerator field that holds the shotgun. If it is not found, nothing is
        // spliced, the count stays 0 and the miss is reported.
        FieldInfo shotgun = AccessTools.Field(original.DeclaringType, "<>4__this");
        int scaled = 0;
        foreach (CodeInstruction instruction in instructions) {
            yield return instruction;
            if (shotgun != null && instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float wait && ReloadWaits.Contains(wait)) {
                // The stack then holds the wait, the shotgun and, after the call, the factor. Mul
                // leaves wait × factor; for example, 0.95 with a factor of 0.5 gives 0.475.
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldfld, shotgun);
                yield return new CodeInstruction(OpCodes.Call, Factor);
                yield return new CodeInstruction(OpCodes.Mul);
                scaled++;
            }
        }
        // More than four matches still counts as found.
        if (scaled < 4) {
            IlTools.Missing(UpgradeType.Marksman, original, $"only {scaled} of 4 reload waits",
                $"Marksman: only {scaled} of 4 reload waits found; the game may have changed.");
        } else {
            IlTools.Found(UpgradeType.Marksman, original);
        }
    }
}
