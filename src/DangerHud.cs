using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace LethalRPG
{
    internal static class DangerHud
    {
        private const float Interval = 0.25f;
        private const float MaxDistance = 40f;

        private static readonly HudLine Line = new HudLine("LethalRPG Danger");
        private static readonly Color Alarm = new Color(1f, 0.15f, 0.1f);

        internal static string current = "";
        private static float nextUpdate;
        private static string hunterName = "";

        // The name of the hunting enemy as last reported by the host, shown for a short while.
        private static string reported = "";
        private static float reportedUntil;

        public static void ReportFromHost(string enemyName)
        {
            reported = enemyName ?? "";
            // Forces a fresh check on the next tick, so a host report shows without waiting up to
            // a quarter second.
            reportedUntil = Time.time + ReportedFor;
            nextUpdate = 0f;
        }

        public static void ResetSession()
        {
            reported = "";
            reportedUntil = 0f;
        }

        public static void Hide()
        {
            Line.Clear();
        }

        private const float ReportedFor = 1.2f;

        public static int Tick(PlayerControllerB player, int line)
        {
            if (Time.time >= nextUpdate)
            {
                // The hunt check runs at most four times a second; the HUD line is still written
                // every tick.
                nextUpdate = Time.time + Interval;
                if (player.isPlayerDead || !RpgState.Has(player, UpgradeType.DangerSense))
                {
                    hunterName = "";
                }
                else
                {
                    // Only enemies owned here are checked; otherwise the host's report is used.
                    EnemyAI hunter = Hunter(player, true);
                    // A hunter owned here wins over the host's report. The report is used only
                    // while it is younger than 1.2 s.
                    hunterName = hunter != null ? Reports.EnemyName(hunter) : Time.time < reportedUntil ? reported : "";
                }
                current = hunterName.Length > 0 ? "!! HUNTED BY " + hunterName.ToUpperInvariant() + " !!" : "";
            }

            // While the skill box is in use the HUD line is always cleared and the next line index
            // is returned unchanged.
            if (SkillBoxHud.InUse)
            {
                Line.Clear();
                if (!player.isPlayerDead && RpgState.Has(player, UpgradeType.DangerSense))
                {
                    // Shown in the skill box whenever there is a name, and always while on a moon.
                    if (hunterName.Length > 0 || SkillBoxHud.OnMoon())
                    {
                        SkillBoxHud.Live.DangerSense = true;
                        SkillBoxHud.Live.HuntedBy = hunterName;
                    }
                }
                return line;
            }

            if (current.Length == 0)
            {
                Line.Clear();
                return line;
            }
            return Line.Show(current, line, Alarm);
        }

        /// <summary>Whether an enemy is after this player right now: walking towards them or already attacking.</summary>
        public static bool IsHunting(EnemyAI enemy, PlayerControllerB player)
        {
            // Any behaviour state other than the first counts as hunting even when the enemy is
            // not walking towards the player, and only within 40 m.
            return enemy != null && !enemy.isEnemyDead && enemy.targetPlayer == player && player != null &&
                   (enemy.movingTowardsTargetPlayer || enemy.currentBehaviourStateIndex != 0) &&
                   Vector3.Distance(enemy.transform.position, player.transform.position) < MaxDistance;
        }

        /// <summary>
        /// The enemy chasing this player. An enemy's owning client is the one simulating it, so filtering by
        /// ownership means the client showing the warning is the same one the enemy listens to.
        /// </summary>
        public static EnemyAI Hunter(PlayerControllerB player, bool ownedOnly)
        {
            RoundManager round = RoundManager.Instance;
            if (round == null || round.SpawnedEnemies == null)
            {
                return null;
            }

            EnemyAI closest = null;
            float nearest = float.MaxValue;
            foreach (EnemyAI enemy in round.SpawnedEnemies)
            {
                // A null enemy is skipped when filtering by owner; otherwise IsHunting turns it
                // away.
                if (ownedOnly && (enemy == null || !enemy.IsOwner) || !IsHunting(enemy, player))
                {
                    continue;
                }
                float distance = Vector3.Distance(enemy.transform.position, player.transform.position);
                if (distance < nearest)
                {
                    nearest = distance;
                    closest = enemy;
                }
            }
            return closest;
        }
    }
}
