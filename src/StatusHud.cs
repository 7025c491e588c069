using GameNetcodeStuff;
using UnityEngine;

namespace LethalRPG
{
    /// <summary>
    /// A short status line on the HUD: health above the base, active skills, notices and flash messages.
    /// </summary>
    internal static class StatusHud
    {
        /// <summary>
        /// The same line object is kept for the whole session. Hide only clears its contents.
        /// </summary>
        private static readonly HudLine Line = new HudLine("LethalRPG Status");
        private static string flash;               // the latest flash message, shown until flashUntil
        private static float flashUntil;
        private static string notice;
        private static float noticeUntil;
        internal static string currentText = "";
        private static float nextUpdate;
        /// <summary>
        /// The line is rebuilt at most ten times a second. Flash and Notice reset nextUpdate, so
        /// their text shows on the very next tick.
        /// </summary>
        private const float Interval = 0.1f;
        private static readonly System.Collections.Generic.List<string> parts = new();
        private static SkillSnapshot skills;

        /// <summary>Shows a flash message for a number of seconds.</summary>
        public static void Flash(string text, float seconds = 4f)
        {
            flash = text;
            flashUntil = Time.time + seconds;
            // Setting nextUpdate to zero makes the next tick rebuild the line at once.
            nextUpdate = 0f;
        }

        /// <summary>Shows a notice for a number of seconds.</summary>
        public static void Notice(string text, float seconds)
        {
            notice = text;
            noticeUntil = Time.time + seconds;
            nextUpdate = 0f;
        }

        /// <summary>Clears transient state when a new run begins.</summary>
        public static void ResetSession()
        {
            flash = null;
            flashUntil = 0f;
            notice = null;
            noticeUntil = 0f;
        }

        /// <summary>Drops the line when the hud goes away.</summary>
        public static void Hide() => Line.Clear();

        /// <summary>
        /// Draws the line below <paramref name="line"/>, returning the line below it, so they stack.
        /// While the skill box is in use, the gathered skill state goes to it as well.
        /// </summary>
        public static int Tick(PlayerControllerB player, int line)
        {
            // The skill box can be in use while the status line is off. In that case skill state
            // is still gathered, but no text is drawn.
            bool box = SkillBoxHud.InUse;

            if (Time.time < nextUpdate)
            {
                // Between updates the box still gets the cached skill state.
                if (box) SkillBoxHud.Live.TakeStatus(in skills);
                // A cached line is only redrawn if it is showing. Otherwise the slot passes
                // through, so lines below move up.
                return Line.Visible ? Line.Show(currentText, line, null) : line;
            }
            nextUpdate = Time.time + Interval;

            // Cleared each update, so that state from a dead player, or from a case with neither
            // consumer, does not linger.
            skills = default;
            bool showLine = Plugin.Cfg.ShowStatusHud.Value;
            // player is dereferenced with no null check, so callers must pass a player.
            if (!player.isPlayerDead && (box || showLine))
            {
                if (RpgState.Has(player, UpgradeType.SecondWind))
                {
                    skills.SecondWind = true;
                    skills.SecondWindLeft = LocalSkills.SecondWindLeft;
                    skills.SecondWindCharges = LocalSkills.SecondWindChargesPerDay;
                }

                skills.Adrenaline = RpgState.AdrenalineActive(player);
                skills.LightningRod = LightningRodActive(player);
                skills.Rallied = RpgState.RallyNearby(player);

                // The teammates in rally range are only gathered for the box.
                if (box && RpgState.Has(player, UpgradeType.RallyingPresence))
                    skills.RallyOwner = RpgState.RallyTeammates(player, out skills.RallyInRange);
            }

            if (box) SkillBoxHud.Live.TakeStatus(in skills);

            // Checked after the box has received its state, so the box keeps working with the line
            // turned off.
            if (!showLine)
            {
                currentText = "";
                Line.Clear();
                return line;
            }

            parts.Clear();
            if (!player.isPlayerDead)
            {
                var max = RpgState.MaxHealth(player);
                // Health only shows when the maximum is above 100.
                if (max > Upgrades.BaseHealth) parts.Add($"HP {player.health}/{max}");
                if (!box)
                {
                    // The box shows these when it is in use.
                    if (skills.SecondWind) parts.Add($"2ND WIND {skills.SecondWindLeft}/{skills.SecondWindCharges}");
                    if (skills.Adrenaline) parts.Add("ADRENALINE");
                    if (skills.LightningRod) parts.Add("ROD ACTIVE");
                    if (skills.Rallied) parts.Add("RALLIED");
                }
            }
            // A timed-out notice or flash is not cleared, only skipped. Both stay set until
            // replaced or until ResetSession.
            if (notice != null && Time.time < noticeUntil) parts.Add(notice);
            if (flash != null && Time.time < flashUntil) parts.Add(flash);

            // An empty parts list gives an empty string, which still goes to Line.Show.
            currentText = string.Join("  ", parts);
            return Line.Show(currentText, line, null);
        }

        /// <summary>True outside the factory in stormy weather, with the Lightning Rod upgrade and a metal item carried.</summary>
        internal static bool LightningRodActive(PlayerControllerB player)
        {
            // These checks are ordered from cheapest to dearest, and inside the factory ends them
            // first.
            if (player.isInsideFactory) return false;
            var time = TimeOfDay.Instance;
            if (!Stormy(time)) return false;
            if (!RpgState.Has(player, UpgradeType.LightningRod)) return false;

            // The utility slot, then every item slot.
            if (IsMetal(player.ItemOnlySlot)) return true;
            if (player.ItemSlots != null)
                foreach (var item in player.ItemSlots)
                    if (IsMetal(item)) return true;
            return false;
        }

        private static bool IsMetal(GrabbableObject item)
            => item != null && item.itemProperties != null && item.itemProperties.isConductiveMetal;

        /// <summary>Stormy weather, or the stormy weather effect enabled.</summary>
        internal static bool Stormy(TimeOfDay time)
        {
            if (time == null) return false;
            if (time.currentLevelWeather == LevelWeatherType.Stormy) return true;

            var weathers = time.effects;
            // The index matches the position of the Stormy entry in the effects array. A shorter
            // array counts as not stormy.
            const int stormy = 2;   // the effect entry for the stormy weather type
            return weathers != null && stormy < weathers.Length && weathers[stormy] != null && weathers[stormy].effectEnabled;
        }
    }
}
