using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalRPG.Patches;

// Concussive Blows: a shovel or knife strike stuns the monster.
// EnemyAI.HitEnemy may be called many times in quick succession, so a
// per-monster-instance cooldown keeps it rare.
[PatchSkills(UpgradeType.ConcussiveBlows)]
[HarmonyPatch(typeof(EnemyAI), "HitEnemy")]
internal static class ConcussiveBlowsPatch
{
    private const int ShovelHitId = 1;
    private const int KnifeHitId = 5;
    internal const float KnifeCooldownFactor = 2f;

    /// <summary>
    /// Keyed by Unity instance ID, so each monster has its own cooldown; entries last until
    /// ResetSession.
    /// </summary>
    private static readonly Dictionary<int, float> nextStun = new();

    public static void ResetSession() => nextStun.Clear();

    internal static void Postfix(EnemyAI __instance, PlayerControllerB playerWhoHit, int hitID)
    {
        // Only shovel and knife hits stun; other hit IDs pass through untouched.
        if (hitID != ShovelHitId && hitID != KnifeHitId)
            return;
        if (playerWhoHit == null || __instance.isEnemyDead || __instance.enemyType == null ||
            !__instance.enemyType.canBeStunned)
            return;
        if (!RpgState.Has(playerWhoHit, UpgradeType.ConcussiveBlows))
            return;

        var id = __instance.GetInstanceID();
        // A hit inside the cooldown neither stuns nor extends the window.
        if (nextStun.TryGetValue(id, out var nextAllowed) && Time.time < nextAllowed)
            return;

        var cooldown = RpgState.Param(UpgradeType.ConcussiveBlows, "CooldownSeconds");
        // The knife waits twice as long; a 4 second cooldown becomes 8 seconds for a knife hit.
        nextStun[id] = Time.time + (hitID == KnifeHitId ? cooldown * KnifeCooldownFactor : cooldown);

        __instance.SetEnemyStunned(true, RpgState.Param(UpgradeType.ConcussiveBlows, "StunTime"), playerWhoHit);
    }
}

// Coil Breaker: when a coil-head is put on cooldown, the host applies the
// skill's duration.
[PatchSkills(UpgradeType.CoilBreaker)]
[HarmonyPatch(typeof(SpringManAI), "SetCoilheadOnCooldownClientRpc")]
internal static class CoilBreakerPatch
{
    internal static void Postfix(SpringManAI __instance, bool setTrue)
    {
        // The RPC postfix runs on every client, but only the host applies the duration.
        if (setTrue && RpgState.IsServer)
            Guard.Run(Guard.CoilBreakerHost, CoilBreaker.ApplyDuration, __instance);
    }
}

// Brawler, shovel half: while a swing runs, the whole points of the holder's
// bonus are added to the shovel's hit force; the thousandths are kept for the
// carry in BrawlerFractionPatch.
[PatchSkills(UpgradeType.Brawler)]
[HarmonyPatch(typeof(Shovel), nameof(Shovel.HitShovel))]
internal static class BrawlerPatch
{
    private static readonly AccessTools.FieldRef<Shovel, PlayerControllerB> PreviousHolder =
        AccessTools.FieldRefAccess<Shovel, PlayerControllerB>("previousPlayerHeldBy");

    /// <summary>
    /// Shared with the knife patch and read by PlayerHitPatch and BrawlerFractionPatch while a
    /// swing is running; both finalizers zero them.
    /// </summary>
    internal static int ActiveBonus, ActiveFraction;

    internal static void Prefix(Shovel __instance, out int __state)
    {
        // The unboosted force is kept so the finalizer can restore it even if the swing throws.
        __state = __instance.shovelHitForce;
        var holder = PreviousHolder(__instance);
        // Without a previous holder no bonus applies and the active values stay as the finalizer
        // last left them.
        if (holder != null)
        {
            (ActiveBonus, ActiveFraction) = Split(RpgState.BrawlerBonus(holder));
            __instance.shovelHitForce += ActiveBonus;
        }
    }

    /// <summary>
    /// A finalizer, not a postfix, so the force and shared bonus are reset even when HitShovel
    /// throws.
    /// </summary>
    internal static void Finalizer(Shovel __instance, int __state)
    {
        __instance.shovelHitForce = __state;
        ActiveBonus = ActiveFraction = 0;
    }

    internal static (int Whole, int Thousandths) Split(float bonus)
    {
        // Rounded to thousandths and floored at 0; a bonus of 2.3456 gives 2346, split as 2 whole
        // and 346 thousandths.
        var t = System.Math.Max(0, (int)System.Math.Round(bonus * 1000d));
        return (t / 1000, t % 1000);
    }
}

// Brawler, knife half: the knife gets half the holder's bonus.
[PatchSkills(UpgradeType.Brawler)]
[HarmonyPatch(typeof(KnifeItem), nameof(KnifeItem.HitKnife))]
internal static class KnifeBrawlerPatch
{
    private static readonly AccessTools.FieldRef<KnifeItem, PlayerControllerB> PreviousHolder =
        AccessTools.FieldRefAccess<KnifeItem, PlayerControllerB>("previousPlayerHeldBy");

    internal const float BonusFactor = 0.5f;

    internal static void Prefix(KnifeItem __instance, out int __state)
    {
        __state = __instance.knifeHitForce;
        var holder = PreviousHolder(__instance);
        if (holder != null)
        {
            (BrawlerPatch.ActiveBonus, BrawlerPatch.ActiveFraction) =
                BrawlerPatch.Split(BonusFactor * RpgState.BrawlerBonus(holder));
            __instance.knifeHitForce += BrawlerPatch.ActiveBonus;
        }
    }

    internal static void Finalizer(KnifeItem __instance, int __state)
    {
        __instance.knifeHitForce = __state;
        BrawlerPatch.ActiveBonus = BrawlerPatch.ActiveFraction = 0;
    }
}

// Brawler, player half: a player hit during a boosted swing has the bonus
// taken off the force again, never below 1.
[PatchSkills(UpgradeType.Brawler)]
[HarmonyPatch]
internal static class PlayerHitPatch
{
    /// <summary>
    /// Targets the explicit interface implementation, which has no plain public name.
    /// </summary>
    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(PlayerControllerB), "IHittable.Hit");

    private static void Prefix(ref int force)
    {
        var bonus = BrawlerPatch.ActiveBonus;
        if (bonus > 0)
            force = Mathf.Max(1, force - bonus);
    }
}

// Brawler's fraction: the thousandths of each boosted shovel or knife hit add
// up per monster and land as whole points of force once they reach one.
[PatchSkills(UpgradeType.Brawler)]
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemyOnLocalClient))]
internal static class BrawlerFractionPatch
{
    private const int ShovelHitId = 1;
    private const int KnifeHitId = 5;

    /// <summary>
    /// Per-monster remainder in thousandths, always kept below 1000; cleared by ResetSession.
    /// </summary>
    private static readonly Dictionary<int, int> carried = new();

    public static void ResetSession() => carried.Clear();

    internal static void Prefix(EnemyAI __instance, ref int force,
        PlayerControllerB playerWhoHit, int hitID)
    {
        // Only applies during a boosted swing with a fraction left over.
        if (BrawlerPatch.ActiveFraction <= 0 ||
            (hitID != ShovelHitId && hitID != KnifeHitId) ||
            playerWhoHit == null || __instance == null)
            return;
        force += Carry(__instance.GetInstanceID(), BrawlerPatch.ActiveFraction);
    }

    internal static int Carry(int monster, int thousandths)
    {
        carried.TryGetValue(monster, out var t);
        // Clamped so one hit never adds more than 999; 600 carried plus 500 gives 1 point back and
        // 100 kept.
        t += Mathf.Clamp(thousandths, 0, 999);
        var whole = t / 1000;
        carried[monster] = t - whole * 1000;
        return whole;
    }
}
