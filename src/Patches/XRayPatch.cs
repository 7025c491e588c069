/*
 * Overrides a failed scan check for nodes that require line of sight. It reruns the check on
 * distance alone, using the player's scan range multiplier and skipping line of sight.
 */
namespace LethalRPG.Patches;

using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

// X-Ray lets scrap nodes that need line of sight pass on range alone; Hunter Sense does the
// same for enemy nodes.
[PatchSkills(UpgradeType.XRayScan, UpgradeType.HunterSense)]
[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.MeetsScanNodeRequirements))]
internal static class XRayPatch {
    /// <summary>
    /// These values are compared with node.nodeType.
    /// </summary>
    private const int EnemyNode = 1;
    private const int ScrapNode = 2;

    private static void Postfix(ScanNodeProperties node, PlayerControllerB playerScript, ref bool __result) {
        // Results that already pass, and nodes that never needed line of sight, are left as the
        // game decided.
        if (__result || node == null || playerScript == null || !node.requiresLineOfSight) { return; }
        bool xRayScrap = node.nodeType == ScrapNode && RpgState.Has(playerScript, UpgradeType.XRayScan);
        bool sensedEnemy = node.nodeType == EnemyNode && RpgState.Has(playerScript, UpgradeType.HunterSense);
        if (!xRayScrap && !sensedEnemy) { return; }

        float distance = Vector3.Distance(playerScript.transform.position, node.transform.position);
        // Example: with maxRange 20, a multiplier of 1.5 and minRange 5, the node passes at any
        // distance between 5 and 30, both ends excluded.
        __result = distance < RpgState.ScanRangeMultiplier(playerScript) * (float)node.maxRange && distance > (float)node.minRange;
    }
}
