using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG.Patches;

/// <summary>
/// Scales the 22 and 17 footstep noise ranges. The local and server variants are both
/// patched so both sides agree on the noise.
/// </summary>
[PatchSkills(UpgradeType.Sneak)]
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class SneakPatch
{
    private static readonly MethodInfo NoiseRange =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.NoiseRangeMultiplier));

    /// <summary>
    /// Only the literal 22 and 17 are scaled; other constants in the method keep their values.
    /// </summary>
    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.Sneak)]
    [HarmonyPatch("PlayFootstepServer")]
    private static IEnumerable<CodeInstruction> FootstepServerNoise(
        IEnumerable<CodeInstruction> instructions, MethodBase original)
        => IlTools.ScaleConstants(instructions, NoiseRange, UpgradeType.Sneak, original,
            22f, 17f);

    /// <summary>
    /// The same priority is used as for the server variant, since each patches a different method.
    /// </summary>
    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.Sneak)]
    [HarmonyPatch("PlayFootstepLocal")]
    private static IEnumerable<CodeInstruction> FootstepLocalNoise(
        IEnumerable<CodeInstruction> instructions, MethodBase original)
        => IlTools.ScaleConstants(instructions, NoiseRange, UpgradeType.Sneak, original,
            22f, 17f);
}
