/*
 * Lets the Mechanic skill scale crash damage and oil refills on a vehicle by splicing static calls
 * into two VehicleController methods. Each transpiler finds its edit with a strict IL pattern. It
 * patches only when exactly one match exists, and otherwise returns the code unchanged with an
 * IlTools notice. The FieldInfo and MethodInfo handles both use are shared statics at the end of
 * the class.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace LethalRPG.Patches;

// Mechanic: the crash damage DealPermanentDamage takes off carHP goes through
// Mechanic.CrashDamage first, and the 4 that AddEngineOil pours into carHP goes
// through Mechanic.OilStep.
[PatchSkills(UpgradeType.Mechanic)]
[HarmonyPatch]
internal static class MechanicPatch
{
    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.Mechanic),
     HarmonyPatch(typeof(VehicleController), nameof(VehicleController.DealPermanentDamage))]
    internal static IEnumerable<CodeInstruction> SofterCrash(
        IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
    {
        var code = instructions.ToList();
        var hits = Hits(code);
        if (hits.Count != 1)
        {
            IlTools.Missing(UpgradeType.Mechanic, original,
                $"{hits.Count} subtractions of the damage instead of 1",
                $"Mechanic: found {hits.Count} subtractions of the damage from carHP instead of 1; the game " +
                "or another mod may have changed this code.");
            return code;
        }

        // The four inserted instructions leave the stack as they found it, above the carHP value
        // already loaded. Damage and the vehicle go into CrashDamage, and the result overwrites
        // argument 1, which the matched Ldarg_1 then reads. Any later use of the damage argument
        // in the method also sees the adjusted value.
        code.InsertRange(hits[0], new[]
        {
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, CrashDamage),
            new CodeInstruction(OpCodes.Starg_S, (byte)1)
        });
        IlTools.Found(UpgradeType.Mechanic, original);
        return code;
    }

    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.Mechanic),
     HarmonyPatch(typeof(VehicleController), nameof(VehicleController.AddEngineOil))]
    internal static IEnumerable<CodeInstruction> MoreOil(
        IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
    {
        var code = instructions.ToList();
        var pours = Pours(code);
        if (pours.Count != 1)
        {
            IlTools.Missing(UpgradeType.Mechanic, original,
                $"{pours.Count} pours instead of 1",
                $"Mechanic: found {pours.Count} pours of oil into carHP instead of 1; the game " +
                "or another mod may have changed this code.");
            return code;
        }

        // Placed between the oil constant and the Add, so the stack holds carHP, the constant and
        // the vehicle; OilStep's return replaces the constant as the amount added.
        code.InsertRange(pours[0] + 1, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, OilStep)
        });
        IlTools.Found(UpgradeType.Mechanic, original);
        return code;
    }

    /// <summary>
    /// Range(1, Count - 3) keeps i + 2 in bounds: for 10 instructions i runs 1 to 7, so the store
    /// check reaches index 9. The returned index is the Ldarg_1 of carHP minus damage.
    /// </summary>
    internal static List<int> Hits(List<CodeInstruction> code) =>
        Enumerable.Range(1, System.Math.Max(0, code.Count - 3))
            .Where(i => code[i].opcode == OpCodes.Ldarg_1 &&
                        code[i - 1].LoadsField(CarHp) &&
                        code[i + 1].opcode == OpCodes.Sub &&
                        code[i + 2].StoresField(CarHp))
            .ToList();

    /// <summary>
    /// Range(1, Count - 2) keeps the Add check at i + 1 inside the list; the returned index is the
    /// constant's.
    /// </summary>
    internal static List<int> Pours(List<CodeInstruction> code) =>
        Enumerable.Range(1, System.Math.Max(0, code.Count - 2))
            .Where(i => code[i].LoadsConstant(Mechanic.GameOil) &&
                        code[i - 1].LoadsField(CarHp) &&
                        code[i + 1].opcode == OpCodes.Add)
            .ToList();

    private static readonly System.Reflection.FieldInfo CarHp =
        AccessTools.Field(typeof(VehicleController), nameof(VehicleController.carHP));
    private static readonly System.Reflection.MethodInfo CrashDamage =
        AccessTools.Method(typeof(Mechanic), nameof(Mechanic.CrashDamage));
    private static readonly System.Reflection.MethodInfo OilStep =
        AccessTools.Method(typeof(Mechanic), nameof(Mechanic.OilStep));
}
