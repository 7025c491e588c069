using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalRPG.Patches;

/// <summary>
/// Second Wind and Vitality. The owner records its health before DamagePlayer, lets
/// Second Wind adjust the damage, and afterwards raises health by the Vitality bonus up to
/// the expected value. Other clients receive the owner's health.
/// </summary>
[PatchSkills(UpgradeType.SecondWind, UpgradeType.Vitality)]
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class VitalityPatch
{
    [HarmonyPrefix, HarmonyPatch("DamagePlayer")]
    [HarmonyPriority(Priority.Low)]
    internal static void DamagePlayerPrefix(PlayerControllerB __instance, ref int damageNumber,
        CauseOfDeath causeOfDeath, bool __runOriginal, out int __state)
    {
        __state = -1;
        // If another prefix skipped the original, __state stays -1 and the postfix does nothing.
        if (!__runOriginal || Guard.Damage.Disabled) return;
        var livingOwner = __instance.IsOwner && !__instance.isPlayerDead;
        // Health is recorded only for a living owner; -1 means no raise afterwards.
        __state = livingOwner ? __instance.health : -1;
        // Second Wind may change damageNumber before the game applies it.
        damageNumber = Guard.Run(Guard.Damage, LocalSkills.SecondWindDamage,
            __instance, damageNumber, causeOfDeath, damageNumber);
    }

    [HarmonyPostfix, HarmonyPatch("DamagePlayer")]
    internal static void DamagePlayerPostfix(PlayerControllerB __instance, int damageNumber, int __state)
    {
        // The postfix sees the adjusted damage, so expected health is, for example, 100 - 30 = 70.
        if (__state >= 0) Guard.Run(Guard.Damage, RaiseHealthCap, __instance, __state - damageNumber);
    }

    internal static void RaiseHealthCap(PlayerControllerB player, int expected)
    {
        if (player.isPlayerDead) return;
        var bonus = RpgState.VitalityBonus(player);
        // Only raises: health at or above expected, or at zero, is left as it is.
        if (bonus <= 0 || player.health >= expected || player.health <= 0) return;
        // Worked example: expected 70, health 40 after the hit, bonus 20 gives 60.
        player.health = Mathf.Min(expected, player.health + bonus);
        if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(player.health, false);
    }

    /// <summary>The owner always sends its own health to the other clients.</summary>
    [HarmonyPrefix, HarmonyPatch("DamageOnOtherClients")]
    private static void DamageOnOtherClients(PlayerControllerB __instance, ref int newHealthAmount)
    {
        // Overwrites the sent amount so others see the health after the Vitality raise.
        if (__instance.IsOwner && !__instance.isPlayerDead) newHealthAmount = __instance.health;
    }
}
