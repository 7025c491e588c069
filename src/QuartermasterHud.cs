using GameNetcodeStuff;
using UnityEngine;

namespace LethalRPG
{
    /// <summary>
    /// Quartermaster: in the ship and in orbit, the scrap on board and what it is worth at full
    /// value, against what is left of the quota.
    /// </summary>
    internal static class QuartermasterHud
    {
        private const float CountInterval = 1f;
        private static readonly HudLine Line = new HudLine("LethalRPG Quartermaster");

        private static float nextCount;
        private static int items, value;

        // What the line last said, so its text is only rebuilt when a number changes.
        private static int lastItems = -1, lastValue, lastLeft;
        private static bool lastQuota;
        private static string lastText;

        public static void Hide()
        {
            Line.Clear();
        }

        public static int Tick(PlayerControllerB player, int line)
        {
            if (player.isPlayerDead || !SkillBoxHud.OnShip(player) || !RpgState.Has(player, UpgradeType.Quartermaster))
            {
                Line.Clear();
                // The scrap is counted again on the very first tick the skill shows again.
                nextCount = 0f;
                return line;
            }

            // Finding every item is dear, so the ship's scrap is counted once a second.
            if (Time.time >= nextCount)
            {
                nextCount = Time.time + CountInterval;
                Count();
            }

            // The quota is read every tick: a sale at the counter changes it at once. Without a
            // clock there is no quota to show.
            TimeOfDay time = TimeOfDay.Instance;
            bool quota = time != null;
            int left = quota ? time.profitQuota - time.quotaFulfilled : 0;

            // While the skill box is in use, it shows the ship and quota rows in place of this line.
            if (SkillBoxHud.InUse)
            {
                Line.Clear();
                SkillBoxHud.Live.Ship = true;
                SkillBoxHud.Live.ShipItems = items;
                SkillBoxHud.Live.ShipValue = value;
                SkillBoxHud.Live.Quota = quota;
                SkillBoxHud.Live.QuotaLeft = left;
                return line;
            }

            if (lastText == null || items != lastItems || value != lastValue || quota != lastQuota || left != lastLeft)
            {
                lastItems = items;
                lastValue = value;
                lastQuota = quota;
                lastLeft = left;
                lastText = "SHIP " + SkillBoxRows.ShipText(items, value)
                    + (quota ? "  QUOTA " + SkillBoxRows.QuotaText(left, value) : "");
            }
            return Line.Show(lastText, line);
        }

        private static void Count()
        {
            items = value = 0;
            foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                // Scrap carried in the ship room counts as on board.
                if (!ProspectorHud.IsScrap(item) || !item.isInShipRoom) continue;
                items++;
                value += item.scrapValue;
            }
        }
    }
}
