/*
 * Routes values through skill methods inside two game methods by rewriting their IL. For fall
 * damage, PlayerHitGroundEffects is scanned for a damage constant that reaches DamagePlayer, and a
 * call to SoftLanding.FallDamage is inserted after it, with the edit count checked against the
 * number of DamagePlayer calls. For Pest Control, every matching
 * GetComponentsInChildren<Transform> lookup in CadaverGrowthAI.RemoveWeedFromTile is swapped for
 * PestControl.ContainerChildren, and exactly two are expected. Both report through IlTools and
 * return the code whether or not the count matches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalRPG.Patches;

// Soft Landing: each fall damage PlayerHitGroundEffects hands to DamagePlayer
// passes through SoftLanding.FallDamage first.
[PatchSkills(UpgradeType.SoftLanding)]
[HarmonyPatch]
internal static class SoftLandingPatch
{
    private static readonly System.Reflection.MethodInfo DamagePlayer =
        AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer));
    private static readonly System.Reflection.MethodInfo FallDamage =
        AccessTools.Method(typeof(SoftLanding), nameof(SoftLanding.FallDamage));

    /// <summary>
    /// Matches a static method that takes a single int and returns an int, the shape of a call that
    /// can sit between the damage constant and DamagePlayer without changing the stack depth.
    /// </summary>
    internal static bool IsIntToIntCall(CodeInstruction instruction)
    {
        if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt)
            return false;
        var method = instruction.operand as System.Reflection.MethodInfo;
        if (method == null || !method.IsStatic || method.ReturnType != typeof(int))
            return false;
        var parameters = method.GetParameters();
        return parameters != null && parameters.Length == 1 && parameters[0].ParameterType == typeof(int);
    }

    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.SoftLanding),
     HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.PlayerHitGroundEffects))]
    internal static IEnumerable<CodeInstruction> SofterLanding(
        IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
    {
        var code = instructions.ToList();
        var total = code.Count(i => i.Calls(DamagePlayer));

        // Ldarg_0; the damage constant; any int-to-int calls on it; a constant 2
        // two instructions on; DamagePlayer as the next call within eight.
        var done = 0;
        for (var i = 1; i < code.Count; i++)
        {
            if (code[i - 1].opcode != OpCodes.Ldarg_0) continue;
            if (code[i].opcode != OpCodes.Ldc_I4 && code[i].opcode != OpCodes.Ldc_I4_S) continue;
            var j = i + 1;
            while (j < code.Count && IsIntToIntCall(code[j])) j++;
            // j is the first instruction past the constant and any int-to-int calls. For example,
            // with the constant at 5 and one such call at 6, j is 7, index 9 must load 2, and the
            // first call from 7 on must be DamagePlayer at index 15 or earlier.
            var call = code.FindIndex(j, c => c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt);
            if (j + 2 >= code.Count || !code[j + 2].LoadsConstant(2) ||
                call < 0 || !code[call].Calls(DamagePlayer) || call - j > 8) continue;
            // Inserting at j puts the player and FallDamage after the other int-to-int calls, so
            // FallDamage works on the value they produced and returns the damage that DamagePlayer
            // then receives.
            code.InsertRange(j, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, FallDamage)
            });
            done++;
            // Setting i to j + 2 makes the loop resume past the two inserted instructions.
            i = j + 2;
        }

        // Zero matches counts as missing even when there are no DamagePlayer calls; edits already
        // made are kept when the counts differ.
        if (done == 0 || done != total)
            IlTools.Missing(UpgradeType.SoftLanding, original,
                $"{done} fall damages for {total} DamagePlayer calls",
                $"Soft Landing: found {done} fall damages for {total} DamagePlayer calls; the game " +
                "or another mod may have changed this code.");
        else
            IlTools.Found(UpgradeType.SoftLanding, original);
        return code;
    }
}

// Pest Control: the two lookups of child Transforms in
// CadaverGrowthAI.RemoveWeedFromTile go to PestControl.ContainerChildren instead.
[PatchSkills(UpgradeType.PestControl)]
[HarmonyPatch]
internal static class CadaverPlantKillGuardPatch
{
    private static readonly System.Reflection.MethodInfo ContainerChildren =
        AccessTools.Method(typeof(PestControl), nameof(PestControl.ContainerChildren));

    /// <summary>
    /// Matches the GameObject.GetComponentsInChildren&lt;Transform&gt; overload whose two
    /// parameters start with a bool.
    /// </summary>
    internal static bool IsContainerLookup(CodeInstruction instruction)
    {
        if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt)
            return false;
        var method = instruction.operand as System.Reflection.MethodInfo;
        return method != null && method.DeclaringType == typeof(GameObject) &&
               method.Name == "GetComponentsInChildren" && method.IsGenericMethod &&
               method.GetGenericArguments()[0] == typeof(Transform) &&
               method.GetParameters().Length == 2 && method.GetParameters()[0].ParameterType == typeof(bool);
    }

    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.CadaverPlantKillGuard),
     HarmonyPatch(typeof(CadaverGrowthAI), nameof(CadaverGrowthAI.RemoveWeedFromTile))]
    internal static IEnumerable<CodeInstruction> PlantContainers(
        IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
    {
        var code = instructions.ToList();
        // The replacement call takes the lookup's arguments and keeps its labels
        // and exception blocks.
        var count = 0;
        for (var i = 0; i < code.Count; i++)
        {
            if (!IsContainerLookup(code[i])) continue;
            // Swapping an instance call for a static one makes the GameObject the lookup was made
            // on ContainerChildren's first argument, followed by the original two.
            var call = new CodeInstruction(OpCodes.Call, ContainerChildren);
            call.labels.AddRange(code[i].labels);
            call.blocks.AddRange(code[i].blocks);
            code[i] = call;
            count++;
        }
        // Replacements already made stay in place even when the count is not two; only the notice
        // changes.
        if (count != 2)
            IlTools.Missing(UpgradeType.PestControl, original,
                $"{count} container lookups instead of 2",
                $"Pest Control: found {count} container lookups instead of 2; the game or another mod " +
                "may have changed this code, and a sprayed cadaver plant may again not die at once.");
        else
            IlTools.Found(UpgradeType.PestControl, original);
        return code;
    }
}
