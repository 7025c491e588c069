/*
 * Changes the sprint meter in two places: a transpiler on Update hands the sprintMeter reads to
 * IlTools.WrapFieldReads with RpgState.AdjustSprintMeter, and a LateUpdate prefix and postfix
 * measure one frame's meter change. The prefix saves sprintMeter in __state; the postfix, for the
 * local player only, passes it to AdjustStamina under Guard.Stamina.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalRPG.Patches;

/// <summary>
/// The sprint meter reads in Update are wrapped for the exhaustion thresholds. LateUpdate's
/// meter change is captured and scaled afterwards: regeneration is boosted by the regen
/// multiplier, and Adrenaline scales the cost while sprinting.
/// </summary>
[PatchSkills(UpgradeType.Recovery, UpgradeType.Stamina, UpgradeType.Adrenaline)]
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class StaminaPatch
{
    private static readonly FieldInfo SprintMeter =
        AccessTools.Field(typeof(PlayerControllerB), "sprintMeter");
    /// <summary>
    /// A FieldRef reads isWalking directly; it feeds the floor refill factor below.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerControllerB, bool> IsWalking =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("isWalking");

    private static readonly MethodInfo AdjustSprintMeter =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.AdjustSprintMeter));

    [HarmonyTranspiler, HarmonyPriority(TranspilerPriority.Stamina)]
    [HarmonyPatch("Update")]
    private static IEnumerable<CodeInstruction> UpdateSprintThresholds(
        IEnumerable<CodeInstruction> instructions, MethodBase original)
        => IlTools.WrapFieldReads(instructions, SprintMeter, AdjustSprintMeter, null,
            UpgradeType.Stamina, original, "Stamina (exhaustion)");

    [HarmonyPrefix, HarmonyPatch("LateUpdate")]
    private static void LateUpdatePrefix(PlayerControllerB __instance, out float __state)
        => __state = __instance.sprintMeter;

    [HarmonyPostfix, HarmonyPatch("LateUpdate")]
    internal static void LateUpdatePostfix(PlayerControllerB __instance, float __state)
    {
        if (!LocalPlayer.Is(__instance)) return;
        Guard.Run(Guard.Stamina, AdjustStamina, __instance, __state);
    }

    /// <summary>Regen refund and Adrenaline cost for one LateUpdate's meter change.</summary>
    internal static void AdjustStamina(PlayerControllerB player, float meterBefore)
    {
        var delta = player.sprintMeter - meterBefore;
        // Only gains between 0 and 0.1 in one call count as regeneration and are boosted; larger
        // jumps are left as they are.
        if (player.isPlayerControlled && delta > 0f && delta < 0.1f)
        {
            var factor = RpgState.StaminaRegenMultiplier(player);
            // Below RpgState.SprintFloor the regen factor is further multiplied by
            // FloorRefillFactor, computed from sprintTime, the sprint time multiplier and whether
            // the player is walking.
            if (meterBefore < RpgState.SprintFloor)
                factor *= RpgState.FloorRefillFactor(player.sprintTime,
                    RpgState.SprintTimeMultiplier(player), IsWalking(player));
            // Example: delta 0.01 and factor 1.5 add another 0.01 × 0.5 = 0.005, clamped to 0..1;
            // a factor of 1 or less leaves the game's regeneration unchanged.
            if (factor > 1f) player.sprintMeter = Mathf.Clamp01(player.sprintMeter + delta * (factor - 1f));
        }
        // The exhaustion release is measured on the meter as RpgState.AdjustSprintMeter returns
        // it, the same method the Update transpiler is given, while the raw meter must also be
        // above 0.18.
        if (player.isPlayerControlled && player.isExhausted && !player.isSprinting
            && player.isMovementHindered <= 0
            && RpgState.AdjustSprintMeter(player.sprintMeter, player) > 0.2f
            && player.sprintMeter > 0.18f) player.isExhausted = false;
        // Needs a negative delta, so it never combines with the regen branch; the drain is
        // recomputed from meterBefore, e.g. 0.5 before, delta −0.02 and StaminaCostFactor 0.5 give
        // 0.49.
        if (delta < 0f && player.isSprinting && RpgState.AdrenalineActive(player))
            player.sprintMeter = meterBefore + delta
                * RpgState.Param(UpgradeType.Adrenaline, "StaminaCostFactor");
    }
}
