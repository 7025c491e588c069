/*
 * Lets the Ghost Step skill take over footstep noise and see crouch changes. One shared transpiler
 * serves both footstep methods. It finds the PlayAudibleNoise calls, and only when there are
 * exactly two does it turn each into a call to GhostStep.FootstepNoise with the player pushed as
 * an extra argument. It reports the outcome through IlTools either way. The crouch postfix is
 * separate and runs through Guard.Run under the GhostStep key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace LethalRPG.Patches;

// Ghost Step: the PlayAudibleNoise calls of PlayFootstepLocal and
// PlayFootstepServer go to GhostStep.FootstepNoise instead, which is handed the
// player as well. Crouch changes are passed on to GhostStep.CrouchSent.
[PatchSkills(UpgradeType.GhostStep)]
[HarmonyPatch]
internal static class GhostStepPatch
{
    /// <summary>
    /// Both PlayFootstepLocal and PlayFootstepServer must hold exactly this many noise calls; with
    /// any other count the method is left as the game wrote it.
    /// </summary>
    internal const int NoisesPerMethod = 2;

    private static readonly System.Reflection.MethodInfo PlayAudibleNoise =
        AccessTools.Method(typeof(RoundManager), nameof(RoundManager.PlayAudibleNoise));
    private static readonly System.Reflection.MethodInfo FootstepNoise =
        AccessTools.Method(typeof(GhostStep), nameof(GhostStep.FootstepNoise));

    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.GhostStep),
     HarmonyPatch(typeof(PlayerControllerB), "PlayFootstepLocal")]
    internal static IEnumerable<CodeInstruction> QuietLocalStep(
        IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original) =>
        QuietSteps(instructions, original);

    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.GhostStep),
     HarmonyPatch(typeof(PlayerControllerB), "PlayFootstepServer")]
    internal static IEnumerable<CodeInstruction> QuietServerStep(
        IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original) =>
        QuietSteps(instructions, original);

    [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SyncCrouchingClientRpc))]
    internal static void CrouchSentPostfix(PlayerControllerB __instance, bool setCrouch) =>
        Guard.Run(Guard.GhostStep, GhostStep.CrouchSent, __instance, setCrouch);

    internal static IEnumerable<CodeInstruction> QuietSteps(
        IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
    {
        var code = instructions.ToList();
        var noises = Enumerable.Range(0, code.Count)
            .Where(i => code[i].Calls(PlayAudibleNoise)).ToList();
        if (noises.Count != NoisesPerMethod)
        {
            IlTools.Missing(UpgradeType.GhostStep, original,
                $"{noises.Count} footstep noises instead of {NoisesPerMethod}",
                $"Ghost Step: found {noises.Count} footstep noises instead of {NoisesPerMethod}; the game " +
                "or another mod may have changed this code.");
            return code;
        }

        // The player is loaded as a last argument right before the call, and a
        // branch to the call lands on that load.
        for (var n = noises.Count - 1; n >= 0; n--)
        {
            // Indices are taken from last to first because each Insert shifts every later
            // instruction by one; walking forward would leave the second stored index pointing at
            // the wrong instruction.
            var index = noises[n];
            var load = new CodeInstruction(OpCodes.Ldarg_0);
            load.MoveLabelsFrom(code[index]);
            // The call instruction is edited in place, so it keeps its exception blocks, and
            // FootstepNoise consumes the stack arguments PlayAudibleNoise did, plus the player.
            code[index].opcode = OpCodes.Call;
            code[index].operand = FootstepNoise;
            code.Insert(index, load);
        }
        IlTools.Found(UpgradeType.GhostStep, original);
        return code;
    }
}
