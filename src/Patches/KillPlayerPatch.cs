/*
 * Replaces a player's death with damage or a second-wind rescue, on the owning client only. A
 * low-priority prefix on KillPlayer turns a blast death into BlastShield damage. Otherwise it
 * offers the kill to LocalSkills for a second wind, and it falls back to the normal death if
 * anything throws.
 */
using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalRPG.Patches
{
    [PatchSkills(UpgradeType.BlastShield, UpgradeType.SecondWind)]
    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
    static class KillPlayerPatch
    {
        /// <summary>
        /// Set while the prefix is working, so a KillPlayer call reached again through DamagePlayer
        /// inside it runs unchanged instead of being redirected a second time.
        /// </summary>
        static bool redirecting;

        [HarmonyPriority(Priority.Low)]
        internal static bool Prefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath, bool spawnBody, bool __runOriginal)
        {
            // If an earlier prefix already skipped the original, keep it skipped.
            if (!__runOriginal) return false;
            if (redirecting || Guard.InstantKills.Disabled || !__instance.IsOwner || __instance.isPlayerDead)
                return true;

            redirecting = true;
            try
            {
                if (causeOfDeath == CauseOfDeath.Blast && __instance.health > 0 && RpgState.Has(__instance, UpgradeType.BlastShield))
                {
                    // The parameter is rounded to whole damage. With 50 health and a parameter of
                    // 39.6, the player takes 40 damage, and fatalInGrace is false because 10
                    // health remains.
                    int damage = Mathf.RoundToInt(RpgState.Param(UpgradeType.BlastShield, SkillParamKeys.Damage));
                    int secondWindsBefore = LocalSkills.secondWindUsed;
                    bool fatalInGrace = __instance.health - damage <= 0 && Time.time < LocalSkills.graceUntil;
                    __instance.DamagePlayer(damage, true, true, CauseOfDeath.Blast, 0, false, default(Vector3));
                    Plugin.Log.LogInfo("Blast Shield: " + RpgState.LogName(__instance) + " took " + damage + " damage instead of dying");
                    LocalSkills.ReportBlastShieldSave(__instance, secondWindsBefore, fatalInGrace);
                    return false;
                }
                return !LocalSkills.TrySecondWindOnKill(__instance, causeOfDeath, spawnBody);
            }
            catch (Exception error)
            {
                Guard.InstantKills.Fail(error);
                return true;
            }
            finally
            {
                redirecting = false;
            }
        }
    }
}
