/*
 * Finds the game's infection-tracking object, looks up this player's infection entry by client id,
 * and reports it for players who are alive and own the bio monitor upgrade. Tick either copies the
 * scan into the skill box snapshot through Fill or draws one HUD line with a percentage and a
 * ten-step bar, and returns the next free line index. The found object is cached until
 * ResetSession clears it, so the next lookup searches the scene again.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LethalRPG
{
    /// <summary>
    /// Reports the player's infection when they own the bio monitor upgrade.
    /// </summary>
    internal static class InfectionHud
    {
        private const float SearchInterval = 1f;
        private const int BarLength = 10;
        private static readonly HudLine Line = new HudLine("LethalRPG Infection");
        private static readonly Color Critical = new Color(1f, 0.15f, 0.1f);

        /// <summary>
        /// Cached tracking object, null until a search finds one.
        /// </summary>
        private static CadaverGrowthAI growth;
        private static float nextSearch;
        /// <summary>
        /// Starting at -1 with a null text forces the first infected Tick to build its text.
        /// </summary>
        private static int lastPercent = -1;
        private static bool lastBursting;
        private static bool lastHealing;
        private static string lastText;

        public static void ResetSession()
        {
            growth = null;
            nextSearch = 0f;
        }

        public static void Hide()
        {
            Line.Clear();
        }

        public static int Tick(PlayerControllerB player, int line)
        {
            PlayerInfection infection = player.isPlayerDead || !RpgState.Has(player, UpgradeType.BioMonitor)
                ? null
                : InfectionOf(player);
            if (infection == null)
            {
                Line.Clear();
                return line;
            }

            // While the skill box is in use, the line is cleared and the line index is returned
            // unchanged.
            if (SkillBoxHud.InUse)
            {
                Line.Clear();
                Fill(infection, ref SkillBoxHud.Live);
                return line;
            }

            if (!infection.infected)
            {
                return Line.Show("BIO-SCAN: CLEAN", line);
            }

            // Once the infection meter is full, the percent and bar follow the burst meter
            // instead: infectionMeter 1.0 with burstMeter 0.37 gives "BURSTING 37% [####------]".
            bool bursting = infection.infectionMeter >= 1f;
            int percent = Percent(bursting ? infection.burstMeter : infection.infectionMeter);
            bool healing = !bursting && infection.healing > 0;
            // The text is only rebuilt when what it says changes.
            if (percent != lastPercent || bursting != lastBursting || healing != lastHealing || lastText == null)
            {
                lastPercent = percent;
                lastBursting = bursting;
                lastHealing = healing;
                lastText = bursting
                    ? "BURSTING " + percent + "% " + Bar(infection.burstMeter) + " USE WEED KILLER"
                    : "INFECTED " + percent + "% " + Bar(infection.infectionMeter) + (healing ? " HEALING" : "");
            }
            // Red while bursting or at 0.8 infection or more; otherwise the HUD line keeps its
            // default colour.
            return Line.Show(lastText, line, bursting || infection.infectionMeter >= 0.8f ? Critical : (Color?)null);
        }

        /// <summary>
        /// Copies the scan into a skill box snapshot.
        /// </summary>
        internal static void Fill(PlayerInfection infection, ref SkillSnapshot snapshot)
        {
            snapshot.BioScan = true;
            if (!infection.infected)
            {
                return;
            }
            snapshot.Infected = true;
            snapshot.InfectionPercent = Percent(infection.infectionMeter);
            snapshot.BurstPercent = Percent(infection.burstMeter);
            // Healing only counts below full infection, the same rule Tick uses.
            snapshot.Healing = infection.infectionMeter < 1f && infection.healing > 0;
        }

        private static PlayerInfection InfectionOf(PlayerControllerB player)
        {
            // Searches only while nothing is cached, and at most once per SearchInterval.
            if (growth == null && Time.time >= nextSearch)
            {
                nextSearch = Time.time + SearchInterval;
                growth = UnityEngine.Object.FindObjectOfType<CadaverGrowthAI>();
            }

            // A client id past the end of the array gives no entry, so nothing is shown.
            if (growth == null || growth.playerInfections == null ||
                player.playerClientId >= (ulong)growth.playerInfections.Length)
            {
                return null;
            }

            return growth.playerInfections[player.playerClientId];
        }

        /// <summary>
        /// Floors, then clamps: 0.999 gives 99, 1.2 gives 100, and a negative value gives 0.
        /// </summary>
        private static int Percent(float value) => Mathf.Clamp(Mathf.FloorToInt(value * 100f), 0, 100);

        private static string Bar(float value)
        {
            // Rounds to the nearest step: 0.37 gives 3.7, which rounds to 4 filled of 10.
            int filled = Mathf.Clamp(Mathf.RoundToInt(value * BarLength), 0, BarLength);
            return "[" + new string('#', filled) + new string('-', BarLength - filled) + "]";
        }
    }
}
