using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG.Patches;

// Attribution source for the kill XP, recorded on the game's own hit path.
// HitEnemy runs for every hit, and the server records who dealt it.
[HarmonyPatch(typeof(EnemyAI))]
internal static class KillXpPatch
{
    /// <summary>
    /// Runs before the hit is applied, so the hitter is recorded even for the hit that kills.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(nameof(EnemyAI.HitEnemy))]
    private static void HitEnemy(EnemyAI __instance, PlayerControllerB playerWhoHit)
    {
        if (playerWhoHit != null && RpgState.IsServer)
            RpgServer.RecordHit(__instance, playerWhoHit);
    }

    // Whether the enemy was still alive is read before the method; the kill is
    // credited after it.
    [HarmonyPrefix, HarmonyPatch(nameof(EnemyAI.KillEnemy))]
    private static void KillEnemyPrefix(EnemyAI __instance, out bool __state) =>
        __state = !__instance.isEnemyDead;

    /// <summary>
    /// Only a call that found the enemy alive credits a kill, so a repeated KillEnemy on a dead
    /// enemy gives no second XP.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(nameof(EnemyAI.KillEnemy))]
    private static void KillEnemyPostfix(EnemyAI __instance, bool destroy, bool __state)
    {
        // A destroying kill counts even if isEnemyDead stays false, but only for enemy types that
        // can be destroyed.
        var destroyed = destroy && __instance.enemyType != null && __instance.enemyType.canBeDestroyed;
        if (__state && RpgState.IsServer && (__instance.isEnemyDead || destroyed))
            RpgServer.OnEnemyKilled(__instance);
    }
}
