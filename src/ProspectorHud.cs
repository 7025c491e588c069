using GameNetcodeStuff;
using UnityEngine;

namespace LethalRPG
{
    /// <summary>
    /// Prospector: on a moon, how many scrap items are still inside the facility and outside, and
    /// what they are worth. Scrap already in the ship does not count.
    /// </summary>
    internal static class ProspectorHud
    {
        private const float CountInterval = 1f;
        private static readonly HudLine Line = new HudLine("LethalRPG Prospector");

        private static float nextCount;
        private static int inside, insideValue, outside, outsideValue;

        // What the line last said, so its text is only rebuilt when a number changes.
        private static int lastInside = -1, lastInsideValue, lastOutside, lastOutsideValue;
        private static string lastText;

        public static void Hide()
        {
            Line.Clear();
        }

        public static int Tick(PlayerControllerB player, int line)
        {
            if (player.isPlayerDead || !SkillBoxHud.OnMoon() || !RpgState.Has(player, UpgradeType.Prospector))
            {
                Line.Clear();
                // The scrap is counted again on the very first tick the skill shows again.
                nextCount = 0f;
                return line;
            }

            // Finding every item is dear, so the scrap is counted once a second; the line and
            // the box still get the last count every tick.
            if (Time.time >= nextCount)
            {
                nextCount = Time.time + CountInterval;
                Count();
            }

            // While the skill box is in use, it shows the count in place of this line.
            if (SkillBoxHud.InUse)
            {
                Line.Clear();
                SkillBoxHud.Live.Scrap = true;
                SkillBoxHud.Live.ScrapInside = inside;
                SkillBoxHud.Live.ScrapInsideValue = insideValue;
                SkillBoxHud.Live.ScrapOutside = outside;
                SkillBoxHud.Live.ScrapOutsideValue = outsideValue;
                return line;
            }

            if (lastText == null || inside != lastInside || insideValue != lastInsideValue
                || outside != lastOutside || outsideValue != lastOutsideValue)
            {
                lastInside = inside;
                lastInsideValue = insideValue;
                lastOutside = outside;
                lastOutsideValue = outsideValue;
                lastText = "SCRAP " + SkillBoxRows.ScrapText(inside, insideValue, outside, outsideValue);
            }
            return Line.Show(lastText, line);
        }

        /// <summary>A scrap item that still exists: not deactivated, with item properties that mark it as scrap.</summary>
        internal static bool IsScrap(GrabbableObject item)
            => item != null && !item.deactivated && item.itemProperties != null && item.itemProperties.isScrap;

        private static void Count()
        {
            inside = insideValue = outside = outsideValue = 0;
            foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                // Scrap in the ship room or anywhere aboard the ship is brought in already. Carried
                // scrap counts where its carrier is.
                if (!IsScrap(item) || item.isInShipRoom || item.isInElevator) continue;
                if (item.isInFactory)
                {
                    inside++;
                    insideValue += item.scrapValue;
                }
                else
                {
                    outside++;
                    outsideValue += item.scrapValue;
                }
            }
        }
    }
}
