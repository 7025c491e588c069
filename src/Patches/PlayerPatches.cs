using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalRPG.Patches;

[HarmonyPatch(typeof(PlayerControllerB))]
internal static class PlayerPatches
{
    private static readonly FieldInfo CarryWeight =
        AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.carryWeight));
    private static readonly MethodInfo AdjustCarryWeight =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.AdjustCarryWeight));
    private static readonly MethodInfo EffectiveCarryWeight =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.EffectiveCarryWeight));
    private static readonly MethodInfo NoiseRange =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.NoiseRangeMultiplier));
    private static readonly MethodInfo Oxygen =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.OxygenMultiplier));
    private static readonly FieldInfo SinkingSpeed =
        AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.sinkingSpeedMultiplier));
    private static readonly MethodInfo AdjustSinkingSpeed =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.AdjustSinkingSpeed));
    private static readonly FieldInfo CriticallyInjured =
        AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.criticallyInjured));
    private static readonly MethodInfo AdjustCriticallyInjured =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.AdjustCriticallyInjured));
    private static readonly FieldInfo SprintMeter =
        AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.sprintMeter));
    private static readonly AccessTools.FieldRef<PlayerControllerB, bool> IsWalking =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("isWalking");
    private static readonly MethodInfo AdjustSprintMeter =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.AdjustSprintMeter));

    [HarmonyTranspiler]
    [HarmonyPatch(nameof(PlayerControllerB.Update))]
    private static IEnumerable<CodeInstruction> UpdateCarryWeight(IEnumerable<CodeInstruction> instructions) =>
        IlTools.WrapFieldReads(instructions, CarryWeight, AdjustCarryWeight, EffectiveCarryWeight, "Strength (Update)");

    [HarmonyTranspiler]
    [HarmonyPatch(nameof(PlayerControllerB.LateUpdate))]
    private static IEnumerable<CodeInstruction> LateUpdateCarryWeight(IEnumerable<CodeInstruction> instructions) =>
        IlTools.WrapFieldReads(instructions, CarryWeight, AdjustCarryWeight, EffectiveCarryWeight, "Strength (LateUpdate)");

    // Records the meter before LateUpdate so the postfix can measure this frame's change
    [HarmonyPrefix]
    [HarmonyPatch(nameof(PlayerControllerB.LateUpdate))]
    private static void LateUpdatePrefix(PlayerControllerB __instance, out float __state) =>
        __state = __instance.sprintMeter;

    // Only the local player: everything it sets (sprintMeter, isExhausted) is synced by
    // network variables, so patching it remotely fights the game over the same state and
    // corrupts stamina. Remote players get their stamina from their own machine's sync.
    [HarmonyPostfix]
    [HarmonyPatch(nameof(PlayerControllerB.LateUpdate))]
    private static void LateUpdatePostfix(PlayerControllerB __instance, float __state)
    {
        if (!IsLocalPlayer(__instance))
        {
            return;
        }
        Guard.Run(Guard.Stamina, AdjustStamina, __instance, __state);
        Guard.Run(Guard.PlayerSkills, LocalSkills.Tick, __instance);
    }

    private static void AdjustStamina(PlayerControllerB player, float meterBefore)
    {
        float gain = player.sprintMeter - meterBefore;
        // Only small per-frame regeneration is scaled; larger jumps come from other effects
        if (player.isPlayerControlled && gain > 0f && gain < 0.1f)
        {
            float multiplier = RpgState.StaminaRegenMultiplier(player);
            // The floor refill can otherwise last seconds and makes the sprint time swing wildly
            if (meterBefore < 0.1f)
            {
                multiplier *= RpgState.FloorRefillFactor(player.sprintTime,
                    RpgState.SprintTimeMultiplier(player), IsWalking(player));
            }
            if (multiplier > 1f)
            {
                // The game already added gain once, so only the extra (multiplier - 1) share is
                // added; multipliers at or below 1 never slow regeneration here.
                player.sprintMeter = Mathf.Clamp01(player.sprintMeter + gain * (multiplier - 1f));
            }
        }
        // Expert lowers the recovery point, which the game never re-checks once exhausted
        if (player.isPlayerControlled && player.isExhausted && !player.isSprinting &&
            player.isMovementHindered <= 0 &&
            RpgState.AdjustSprintMeter(player.sprintMeter, player) > 0.2f && player.sprintMeter > 0.18f)
        {
            player.isExhausted = false;
        }
        if (gain < 0f && player.isSprinting && RpgState.AdrenalineActive(player))
        {
            // Rebuilt from meterBefore so the drain this frame becomes gain times the factor
            // instead of the full gain.
            player.sprintMeter = meterBefore + gain * RpgState.Param(UpgradeType.Adrenaline, "StaminaCostFactor");
        }
    }

    // Terrain drag is applied before Update and undone after it, so it never accumulates
    private struct TerrainState
    {
        public bool Active;
        public float Hindered;
    }

    private static bool IsLocalPlayer(PlayerControllerB player) =>
        player.IsOwner && GameNetworkManager.Instance != null &&
        GameNetworkManager.Instance.localPlayerController == player;

    [HarmonyPrefix]
    [HarmonyPatch(nameof(PlayerControllerB.Update))]
    private static void UpdatePrefix(PlayerControllerB __instance, out TerrainState __state)
    {
        if (!IsLocalPlayer(__instance))
        {
            __state = default;
            return;
        }
        // On a Guard failure the default state has Active false, so the finalizer restores
        // nothing.
        __state = Guard.Run(Guard.Movement, BeforeUpdate, __instance, default);
    }

    private static TerrainState BeforeUpdate(PlayerControllerB player)
    {
        StatApplier.RefreshMovementSpeed(player);
        float terrain = RpgState.TerrainResistance(player);
        if (terrain <= 0f)
        {
            return default;
        }
        // The value from before the change is kept so the finalizer can put it back after Update.
        TerrainState state = new() { Active = true, Hindered = player.hinderedMultiplier };
        // The compression halves each pass, so apply their formula in the opposite direction
        float accumulated = 2f * player.hinderedMultiplier;
        // Terrain resistance of 1 leaves 0.5; of 0 leaves the value unchanged, since (1 + (2h -
        // 1)) / 2 = h.
        player.hinderedMultiplier = (1f + (accumulated - 1f) * (1f - terrain)) / 2f;
        return state;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(nameof(PlayerControllerB.Update))]
    private static void UpdateFinalizer(PlayerControllerB __instance, TerrainState __state)
    {
        if (__state.Active)
        {
            // Hinders are evaluated after this frame's movement, so don't let terrain drag carry over
            __instance.hinderedMultiplier = __state.Hindered;
        }
    }

    // Wraps only the sinking speed read that is loaded from this and directly multiplied
    [HarmonyTranspiler]
    [HarmonyPatch(nameof(PlayerControllerB.Update))]
    private static IEnumerable<CodeInstruction> UpdateSinkingSpeed(IEnumerable<CodeInstruction> instructions)
    {
        var codes = new List<CodeInstruction>(instructions);
        int count = 0;
        // Walks backwards so the two instructions inserted after a match never shift an index
        // still to be checked; the range keeps i-1 and i+1 in bounds.
        for (int i = codes.Count - 2; i >= 1; i--)
        {
            // Requiring ldarg.0 before and mul after limits the match to this player's own field
            // feeding a multiplication.
            if (!codes[i].LoadsField(SinkingSpeed) || codes[i - 1].opcode != OpCodes.Ldarg_0 ||
                codes[i + 1].opcode != OpCodes.Mul)
            {
                continue;
            }
            codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, AdjustSinkingSpeed));
            // Inserting at i+1 twice leaves Ldarg_0 before Call, so the stack goes value, player,
            // then AdjustSinkingSpeed returns the replacement before the Mul.
            codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
            count++;
        }
        // Zero or several matches means the game's IL no longer has the expected shape, so the
        // skill may be inactive or applied twice.
        if (count != 1)
        {
            Plugin.Log.LogWarning($"Surefooted: found {count} sinking speed reads instead of 1; the game or another mod may have changed this code.");
        }
        return codes;
    }

    [HarmonyTranspiler]
    [HarmonyPatch(nameof(PlayerControllerB.Update))]
    private static IEnumerable<CodeInstruction> UpdateCriticallyInjured(IEnumerable<CodeInstruction> instructions) =>
        IlTools.WrapFieldReads(instructions, CriticallyInjured, AdjustCriticallyInjured, name: "Adrenaline");

    [HarmonyTranspiler]
    [HarmonyPatch(nameof(PlayerControllerB.Update))]
    private static IEnumerable<CodeInstruction> UpdateSprintThresholds(IEnumerable<CodeInstruction> instructions) =>
        IlTools.WrapFieldReads(instructions, SprintMeter, AdjustSprintMeter, name: "Stamina (exhaustion)");

    // Low priority (200), so __runOriginal reflects whether other mods' prefixes skipped the hit
    [HarmonyPrefix]
    [HarmonyPriority(200)]
    [HarmonyPatch(nameof(PlayerControllerB.DamagePlayer))]
    private static void DamagePlayerPrefix(PlayerControllerB __instance, ref int damageNumber,
        bool __runOriginal, out int __state)
    {
        __state = -1;
        // A hit already skipped by another prefix or a disabled damage guard leaves __state at -1,
        // which tells the postfix to do nothing.
        if (!__runOriginal || Guard.Damage.Disabled)
        {
            return;
        }
        // Only the owner's living player records health; -1 marks every other case.
        __state = __instance.IsOwner && !__instance.isPlayerDead ? __instance.health : -1;
        damageNumber = Guard.Run(Guard.Damage, LocalSkills.SecondWindDamage, __instance, damageNumber, damageNumber);
    }

    // The game clamps health after a hit; restore what the vitality bonus allows above that clamp
    [HarmonyPostfix]
    [HarmonyPatch(nameof(PlayerControllerB.DamagePlayer))]
    private static void DamagePlayerPostfix(PlayerControllerB __instance, int damageNumber, int __state)
    {
        if (__state >= 0)
        {
            // Expected health is the pre-hit health minus the possibly reduced damage.
            Guard.Run(Guard.Damage, RaiseHealthCap, __instance, __state - damageNumber);
        }
    }

    private static void RaiseHealthCap(PlayerControllerB player, int expected)
    {
        if (player.isPlayerDead)
        {
            return;
        }
        int bonus = RpgState.VitalityBonus(player);
        // Nothing is restored once health is at or above the expected value, or the hit was
        // lethal.
        if (bonus <= 0 || player.health >= expected || player.health <= 0)
        {
            return;
        }
        // Health never rises above the value expected from the damage alone, and at most by the
        // bonus.
        player.health = Mathf.Min(expected, player.health + bonus);
        if (HUDManager.Instance != null)
        {
            HUDManager.Instance.UpdateHealthUI(player.health, false);
        }
    }

    // Other clients apply the owner's health report, so send the owner's actual health
    // instead of the clamped value
    [HarmonyPrefix]
    [HarmonyPatch(nameof(PlayerControllerB.DamageOnOtherClients))]
    private static void DamageOnOtherClients(PlayerControllerB __instance, ref int newHealthAmount)
    {
        // Remote copies keep the reported value; only the owner knows the health above the clamp.
        if (__instance.IsOwner && !__instance.isPlayerDead)
        {
            newHealthAmount = __instance.health;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(PlayerControllerB.BeginGrabObject))]
    private static void BeginGrabObjectPostfix(PlayerControllerB __instance) =>
        LocalSkills.ApplyFastGrab(__instance);

    // Footstep noise: noiseRange is the listening radius the AI hears, so scaling it is
    // what makes enemies notice the player later
    [HarmonyTranspiler]
    [HarmonyPatch(nameof(PlayerControllerB.PlayFootstepServer))]
    private static IEnumerable<CodeInstruction> FootstepServerNoise(IEnumerable<CodeInstruction> instructions) =>
        ScaleConstants(instructions, NoiseRange, "Sneak", 22f, 17f);

    [HarmonyTranspiler]
    [HarmonyPatch(nameof(PlayerControllerB.PlayFootstepLocal))]
    private static IEnumerable<CodeInstruction> FootstepLocalNoise(IEnumerable<CodeInstruction> instructions) =>
        ScaleConstants(instructions, NoiseRange, "Sneak", 22f, 17f);

    // Stretches the game's underwater oxygen timing constant by the lungs multiplier
    [HarmonyTranspiler]
    [HarmonyPatch(nameof(PlayerControllerB.SetFaceUnderwaterFilters))]
    private static IEnumerable<CodeInstruction> UnderwaterOxygen(IEnumerable<CodeInstruction> instructions) =>
        ScaleConstants(instructions, Oxygen, "Lungs", 12f);

    // Comparing against the pre-call value isolates a fear gain and leaves drains and recovery alone
    [HarmonyPrefix]
    [HarmonyPatch(nameof(PlayerControllerB.SetPlayerSanityLevel))]
    private static void SanityPrefix(PlayerControllerB __instance, out float __state) =>
        __state = __instance.insanityLevel;

    [HarmonyPostfix]
    [HarmonyPatch(nameof(PlayerControllerB.SetPlayerSanityLevel))]
    private static void SanityPostfix(PlayerControllerB __instance, float __state)
    {
        if (__instance.insanityLevel > __state)
        {
            Guard.Run(Guard.Nerves, ScaleFearGain, __instance, __state);
        }
    }

    private static void ScaleFearGain(PlayerControllerB player, float before)
    {
        float gain = player.insanityLevel - before;
        player.insanityLevel = before + gain * RpgState.FearMultiplier(player);
    }

    // Multiplies each of the given constants by the factor wherever it appears as
    // an immediate load
    private static IEnumerable<CodeInstruction> ScaleConstants(
        IEnumerable<CodeInstruction> instructions, MethodInfo factor, string skill, params float[] constants)
    {
        var found = new HashSet<float>();
        foreach (var instruction in instructions)
        {
            yield return instruction;
            // Matching is exact float equality against the immediate operand, so a changed
            // constant is simply not scaled.
            if (instruction.opcode != OpCodes.Ldc_R4 || instruction.operand is not float value ||
                !Array.Exists(constants, c => c == value))
            {
                continue;
            }
            found.Add(value);
            // Each match leaves constant * factor(this) on the stack, so the target must be an
            // instance method of the player.
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Call, factor);
            yield return new CodeInstruction(OpCodes.Mul);
        }
        // The loop runs lazily, so this warning is only logged after Harmony has consumed every
        // instruction.
        if (found.Count < constants.Length)
        {
            Plugin.Log.LogWarning($"{skill}: expected constants not found; the game may have changed.");
        }
    }

    // Widen the slot arrays before the switch runs, so slots past the base ones exist (50 is skipped)
    [HarmonyPrefix]
    [HarmonyPatch(nameof(PlayerControllerB.SwitchToItemSlot))]
    private static void SwitchToItemSlot(PlayerControllerB __instance, int slot)
    {
        // Negative slots and slot 50 are left alone, and nothing is widened when the inventory
        // upgrade is not allowed.
        if (slot == 50 || slot < 0 || !Compat.InventoryUpgradeAllowed)
        {
            return;
        }
        // Capacity is slot + 1 so the requested index itself is valid.
        StatApplier.EnsureSlotCapacity(__instance, slot + 1);
        InventoryHud.EnsureCapacity(slot + 1);
    }
}
