/*
 * Routes terminal input to the mod's commands and lowers store prices for BargainHunter. The
 * ParsePlayerSentence prefix lets the game parse any input that ReadCommand does not claim. For
 * claimed input, it returns the mod's node and hands it to a last-priority postfix, which puts
 * that node back over whatever later patches wrote. A postfix on Terminal.Start adds the mod's
 * entries through AddToOtherPage.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG.Patches
{
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    static class TerminalPatch
    {
        internal static bool Prefix(Terminal __instance, ref TerminalNode __result, out TerminalNode __state)
        {
            __state = null;
            string[] words = null;
            try
            {
                words = TerminalCommands.ReadCommand(__instance);
                if (words == null) return true;
                __result = __state = TerminalCommands.Handle(__instance, words);
                return false;
            }
            catch (Exception error)
            {
                Guard.Commands.Fail(error);
                // The words were read, so the input belongs to the mod: the original still runs,
                // but the postfix swaps its result for the error node. If ReadCommand itself
                // threw, words is still null and the game's result stands.
                if (words != null) __state = Guard.Run<TerminalNode>(Guard.Commands, TerminalCommands.ErrorNode, null);
                return true;
            }
        }

        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        internal static void Postfix(ref TerminalNode __result, TerminalNode __state)
        {
            if (__state != null) __result = __state;
        }
    }

    [HarmonyPatch(typeof(Terminal), "Start")]
    static class TerminalOtherPagePatch
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Postfix(Terminal __instance)
        {
            Guard.Run(Guard.Commands, TerminalCommands.AddToOtherPage, __instance);
        }
    }

    [PatchSkills(UpgradeType.BargainHunter)]
    [HarmonyPatch(typeof(Terminal), "LoadNewNodeIfAffordable")]
    static class BargainHunterPatch
    {
        static readonly System.Reflection.FieldInfo TotalCost = AccessTools.Field(typeof(Terminal), "totalCostOfItems");
        static readonly System.Reflection.MethodInfo Price = AccessTools.Method(typeof(RpgState), nameof(RpgState.BargainPrice));

        [HarmonyPriority(TranspilerPriority.BargainHunter)]
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
        {
            int patched = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                // After each store to totalCostOfItems, emits this.totalCostOfItems =
                // RpgState.BargainPrice(this.totalCostOfItems, first argument). The first Ldarg_0
                // is the target of the final Stfld, and the second one feeds the Ldfld.
                if (instruction.StoresField(TotalCost))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, TotalCost);
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Call, Price);
                    yield return new CodeInstruction(OpCodes.Stfld, TotalCost);
                    patched++;
                }
            }
            // This line runs only once Harmony has enumerated every instruction, so the found or
            // missing report reflects the whole rewrite.
            if (patched == 0) IlTools.Missing(UpgradeType.BargainHunter, original, "store price calculation (totalCostOfItems) not found", "Bargain Hunter: store price calculation not found; the game may have changed.");
            else IlTools.Found(UpgradeType.BargainHunter, original);
        }
    }
}
