/*
 * Rewrites AnimatedItem.EquipItem so both halves of the grab condition go through GentleCollector.
 * The chance compared against the random roll is passed through GrabChance, and the wasInPocket
 * flag is passed through PocketSkipsRoll; each call also receives the item. The scan walks
 * backwards, inserts the call right after each matched field load and counts the splices. IlTools
 * gets a miss report unless exactly one of each was made.
 */
namespace LethalRPG.Patches;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

// Gentle Collector: the chance that an animated item goes off when it is grabbed.
[PatchSkills(UpgradeType.GentleCollector)]
[HarmonyPatch]
internal static class GentleCollectorPatch {
    private static readonly FieldInfo Chance = AccessTools.Field(typeof(AnimatedItem), "chanceToTriggerAnimation");
    private static readonly FieldInfo WasInPocket = AccessTools.Field(typeof(AnimatedItem), "wasInPocket");
    /// <summary>
    /// The two-int overload is taken so that it matches the Next(0, 100) call in the roll.
    /// </summary>
    private static readonly MethodInfo Next = AccessTools.Method(typeof(System.Random), nameof(System.Random.Next), [typeof(int), typeof(int)]);
    private static readonly MethodInfo GrabChance = AccessTools.Method(typeof(GentleCollector), nameof(GentleCollector.GrabChance));
    private static readonly MethodInfo PocketSkipsRoll = AccessTools.Method(typeof(GentleCollector), nameof(GentleCollector.PocketSkipsRoll));

    // `if (random.Next(0, 100) <= chanceToTriggerAnimation || wasInPocket)` on grab — two splices.
    [HarmonyPatch(typeof(AnimatedItem), "EquipItem")]
    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.GentleCollector)]
    internal static IEnumerable<CodeInstruction> QuietPickup(IEnumerable<CodeInstruction> instructions, MethodBase original) {
        List<CodeInstruction> code = instructions.ToList();
        int rolls = 0;
        int pockets = 0;
        // Walking backwards means an insertion at i + 1 never shifts instructions still to be
        // visited. The bounds keep i + 1 and i - 2 inside the list.
        for (int i = code.Count - 2; i >= 2; i--) {
            // The pattern is: a call to Next, then ldarg.0, then a load of the chance field.
            if (code[i].LoadsField(Chance) && code[i - 1].opcode == OpCodes.Ldarg_0 && code[i - 2].Calls(Next)) {
                // The chance must feed a ble directly, so the spliced value is exactly what the
                // roll is compared to.
                if (code[i + 1].opcode == OpCodes.Ble || code[i + 1].opcode == OpCodes.Ble_S) {
                    // GrabChance receives the loaded chance and the item, and its result replaces
                    // the chance on the stack.
                    code.InsertRange(i + 1, [new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, GrabChance)]);
                    rolls++;
                }
            } else if (code[i].LoadsField(WasInPocket)) {
                // Only a wasInPocket load that feeds a brtrue directly is taken.
                if (code[i + 1].opcode == OpCodes.Brtrue || code[i + 1].opcode == OpCodes.Brtrue_S) {
                    code.InsertRange(i + 1, [new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, PocketSkipsRoll)]);
                    pockets++;
                }
            }
        }
        // On a mismatch, the list is still returned with whatever splices were made.
        if (rolls != 1 || pockets != 1) {
            IlTools.Missing(UpgradeType.GentleCollector, original, $"{rolls} pickup chances instead of 1 and {pockets} pocket checks instead of 1",
                $"Gentle Collector: found {rolls} pickup chances instead of 1 and {pockets} pocket checks instead of 1; the game or another mod may have changed this code.");
        } else {
            IlTools.Found(UpgradeType.GentleCollector, original);
        }
        return code;
    }
}
