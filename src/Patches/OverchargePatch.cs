using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;

namespace LethalRPG.Patches;

// Overcharge: in PatcherTool.LateUpdate, the amount added at each of the three
// rises of gunOverheat passes through Overcharge.HeatStep, and the amount added
// at the one rise of timeSpentShocking through Overcharge.PullStep.
[PatchSkills(UpgradeType.Overcharge)]
[HarmonyPatch]
internal static class OverchargePatch
{
    internal const int HeatRises = 3;

    private static readonly System.Reflection.FieldInfo GunOverheat =
        AccessTools.Field(typeof(PatcherTool), nameof(PatcherTool.gunOverheat));
    private static readonly System.Reflection.FieldInfo TimeSpentShocking =
        AccessTools.Field(typeof(PatcherTool), nameof(PatcherTool.timeSpentShocking));
    private static readonly System.Reflection.MethodInfo HeatStep =
        AccessTools.Method(typeof(Overcharge), nameof(Overcharge.HeatStep));
    private static readonly System.Reflection.MethodInfo PullStep =
        AccessTools.Method(typeof(Overcharge), nameof(Overcharge.PullStep));

    // The count check degrades with an IlTools.Missing notice, never a crash.
    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.Overcharge),
     HarmonyPatch(typeof(PatcherTool), nameof(PatcherTool.LateUpdate))]
    internal static IEnumerable<CodeInstruction> StrongerZap(
        IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
    {
        var code = instructions.ToList();
        var heatRises = Rises(code, GunOverheat);
        var pullRises = Rises(code, TimeSpentShocking);
        // All four rises must be found or none is patched, so the tool never ends up half changed.
        if (heatRises.Count != HeatRises || pullRises.Count != 1)
        {
            IlTools.Missing(UpgradeType.Overcharge, original,
                $"{heatRises.Count} heat rises instead of {HeatRises} and {pullRises.Count} pull growths instead of 1",
                $"Overcharge: found {heatRises.Count} heat rises instead of {HeatRises} and " +
                $"{pullRises.Count} pull growths instead of 1; the game or another mod may have " +
                "changed this code.");
            return code;
        }
        // Inserting from the highest index down keeps the lower indices valid.
        foreach (var (index, step) in heatRises.Select(a => (a, HeatStep))
                     .Concat(pullRises.Select(a => (a, PullStep))).OrderByDescending(a => a.Item1))
        {
            // The inserted load takes over the labels of the add it now precedes.
            var load = new CodeInstruction(OpCodes.Ldarg_0);
            // A branch that targeted the add must now land on the load so the step call is not
            // skipped.
            load.MoveLabelsFrom(code[index]);
            code.InsertRange(index, new[]
            {
                load,
                new CodeInstruction(OpCodes.Call, step)
            });
        }
        IlTools.Found(UpgradeType.Overcharge, original);
        return code;
    }

    // A rise is a store of the field right after an add, with a load of the same
    // field among the seven instructions starting eight before the store; the
    // index returned is the add's.
    internal static List<int> Rises(List<CodeInstruction> code, System.Reflection.FieldInfo field) =>
        Enumerable.Range(1, code.Count - 1)
            .Where(i => code[i].StoresField(field) && code[i - 1].opcode == OpCodes.Add &&
                        code.Skip(i - 8).Take(7).Any(c => c.LoadsField(field)))
            .Select(i => i - 1)
            .ToList();
}
