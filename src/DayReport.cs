/*
 * Collects one day's gains into static state and turns them into a single HUD note when the ship
 * is ready. Add, AddSave and Reset fill and clear that state. OnShipReady hands TakeText over as a
 * delegate, so the text is built, and the day cleared, only when that delegate is called. TakeText
 * copies the state into a Draft. Draft.Fit then applies shortening steps in a fixed order until
 * Wrap reports at most three rows of 31 columns, and cuts the text as a last resort.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;

namespace LethalRPG
{
    /// The day's XP by source, budget gains, notes and life saves, shown as
    /// one HUD note once the ship is ready.
    internal static class DayReport
    {
        /// <summary>
        /// Fixed display order of the per-source parts in the XP line. A source outside this list
        /// still counts in the total but gets no part of its own.
        /// </summary>
        static readonly XpSource[] Order =
        {
            XpSource.Rank, XpSource.Scrap, XpSource.Kill, XpSource.Survival, XpSource.Quota
        };

        static readonly Dictionary<XpSource, int> xp = new Dictionary<XpSource, int>();
        static readonly List<string> notes = new List<string>();
        static readonly List<(UpgradeType skill, CauseOfDeath cause)> saves = new List<(UpgradeType, CauseOfDeath)>();
        /// <summary>
        /// Plain sums of the day's GainKind.Budget and GainKind.TeamBudget amounts.
        /// </summary>
        static int budget, teamBudget;

        internal const int TipColumns = 31;
        internal const int TipRows = 3;

        /// The day's text in parts, shortened step by step until it fits the
        /// HUD tip: a line holds 31 characters, a tip shows 3 lines.
        internal sealed class Draft
        {
            public string Xp;
            public string XpSources;
            public int Budget;
            public int TeamBudget;
            public string Saves;
            public string SavesShort;
            public string CanBuy;
            public string Hint;
            public string HintShort;
            public bool Newcomer;
            public readonly List<string> Notes = new List<string>();

            public string Fit()
            {
                // All flags start at the fullest text; each step in the array below changes one of
                // them toward a shorter text.
                bool merged = false, savesShort = false, notesShort = false;
                bool canBuy = true, hintShort = false, hint = true;
                Action[] steps =
                {
                    // XP and budget on one line
                    () => merged = true,
                    // a newcomer already has the purchase hint
                    () => canBuy = !Newcomer,
                    () => hintShort = true,
                    () => savesShort = true,
                    () => notesShort = true,
                    () => canBuy = false,
                    () => hint = false
                };
                var text = Compose(merged, savesShort, notesShort, canBuy, hintShort, hint);
                foreach (var step in steps)
                {
                    // The check runs before each step, so a text that already fits comes back
                    // unchanged and no later step is applied.
                    if (Rows(text) <= TipRows) return text;
                    step();
                    text = Compose(merged, savesShort, notesShort, canBuy, hintShort, hint);
                }
                // Even with every step taken, notes or saves can still exceed three rows; Cut then
                // keeps three rows and ends the last one with "...".
                return Cut(text);
            }

            string Compose(bool merged, bool savesShort, bool notesShort, bool canBuy, bool hintShort, bool hint)
            {
                var lines = new List<string>();
                // Example: Xp "+120 XP" and Budget 50 give "+120 XP, +$50 upgrade budget", which
                // is 28 characters and fits one row. Adding TeamBudget 30 makes it 46 characters,
                // so the "budget" label is tried. That gives 38 characters, still two rows, and is
                // kept anyway.
                if (merged)
                {
                    // The shorter label when the merged line would wrap.
                    var line = string.Join(", ", (Xp == null ? new string[0] : new[] {Xp})
                        .Concat(Money("upgrade budget")));
                    if (Rows(line) > 1)
                        line = string.Join(", ", (Xp == null ? new string[0] : new[] {Xp})
                            .Concat(Money("budget")));
                    // With no XP and no money the joined line is empty and is left out rather than
                    // adding a blank row.
                    if (line.Length > 0) lines.Add(line);
                }
                else
                {
                    // Unmerged, the XP shows with its per-source breakdown and each money gain
                    // takes a row of its own.
                    if (XpSources != null) lines.Add(XpSources);
                    lines.AddRange(Money("upgrade budget"));
                }
                // Short notes are de-duplicated, so several rebuild notes collapse into one row.
                lines.AddRange(notesShort ? Notes.Select(ShortNote).Distinct() : (IEnumerable<string>)Notes);
                if (Saves != null) lines.Add(savesShort ? SavesShort : Saves);
                if (canBuy && CanBuy != null) lines.Add(CanBuy);
                if (hint && Hint != null) lines.Add(hintShort ? HintShort : Hint);
                return string.Join("\n", lines);

                List<string> Money(string label)
                {
                    var m = new List<string>();
                    if (Budget > 0) m.Add($"+${Budget} {label}");
                    if (TeamBudget > 0) m.Add($"+${TeamBudget} team budget");
                    return m;
                }
            }

            internal static string ShortNote(string note)
            {
                if (note.StartsWith("Team Rebuilt:", StringComparison.Ordinal)) return "Team build rebuilt";
                if (note.StartsWith("Rebuilt:", StringComparison.Ordinal)) return "Saved build rebuilt";
                // Any other note is cut to a single row with the same "..." ending that Cut gives
                // the whole text.
                return Cut(note, 1);
            }

            internal static string Cut(string text, int rows = TipRows)
            {
                var lines = Wrap(text);
                // A text that already fits comes back as it was, including its original line
                // breaks.
                if (lines.Count <= rows) return text;
                var kept = lines.Take(rows).ToList();
                var last = kept[rows - 1];
                // TipColumns - 3 leaves room for the three dots. Trimming trailing separators
                // first avoids endings such as ",...".
                kept[rows - 1] = (last.Length > TipColumns - 3 ? last.Substring(0, TipColumns - 3) : last)
                    .TrimEnd(' ', ',', ';', ':') + "...";
                return string.Join("\n", kept);
            }
        }

        public static void Reset()
        {
            xp.Clear();
            notes.Clear();
            budget = 0;
            teamBudget = 0;
            saves.Clear();
        }

        /// A death a skill prevented, listed in the day report.
        public static void AddSave(UpgradeType skill, CauseOfDeath cause) => saves.Add((skill, cause));

        public static void Add(GainKind kind, int amount, XpSource source, string text)
        {
            switch (kind)
            {
                case GainKind.Xp:
                    // Debug XP is left out of the report entirely, and it does not flash.
                    if (source == XpSource.Debug) break;
                    // TryGetValue leaves has at 0 for a source not yet seen, so the first gain
                    // starts the sum.
                    xp.TryGetValue(source, out var has);
                    xp[source] = has + amount;
                    if (source == XpSource.Kill)
                        // kills flash on the HUD right away
                        StatusHud.Flash($"+{amount} XP" + (text != null ? " (" + text + ")" : ""), 4f);
                    break;
                case GainKind.Budget:
                    budget += amount;
                    break;
                case GainKind.TeamBudget:
                    teamBudget += amount;
                    break;
                case GainKind.Note:
                    if (!string.IsNullOrEmpty(text)) notes.Add(text);
                    break;
            }
        }

        static string CanBuyLine(PlayerControllerB local)
        {
            // Each candidate is kept only if it fits one row: the priced list first, then the
            // plain list, then the first priced entry alone. The first plain entry is the
            // fallback, even if it wraps.
            var priced = Reports.Affordable(local, 2, true, true);
            if (priced.Count == 0) return null;
            var plain = Reports.Affordable(local, 2, true, false);
            foreach (var candidate in new[]
            {
                "Can buy: " + string.Join(", ", priced),
                "Can buy: " + string.Join(", ", plain),
                "Can buy: " + priced[0]
            })
                if (Rows(candidate) == 1) return candidate;
            return "Can buy: " + plain[0];
        }

        /// For a newcomer who gained a budget: the command for the first
        /// affordable upgrade paid with money, with the menu key when one is bound.
        static string FirstPurchaseCommand(PlayerControllerB local)
        {
            var p = RpgState.ProgressOf(local);
            // && binds tighter than ||, so this returns null when there is no budget of either
            // kind, or when the player is not a newcomer.
            if (budget <= 0 && teamBudget <= 0 || !Reports.IsNewcomer(p)) return null;
            var settings = RpgState.Settings;
            var wallet = settings.Wallet(p);
            // With group credits there is no personal budget to point a purchase at.
            if (settings.Currency == CurrencyMode.GroupCredits) return null;
            // A saved build with steps still missing comes first.
            if (Builds.MissingSteps(wallet, wallet.LastBuild, settings).Count > 0) return null;
            // Upgrades paid with XP are skipped, since the hint is about spending the money just
            // gained.
            var pick = Reports.AffordableDefs(local)
                .FirstOrDefault(def => !settings.PaysWithXp(def.Type));
            if (pick == null) return null;
            var key = Reports.MenuKeyName();
            var command = "rpg buy " + pick.Id;
            return key != null ? $"[{key}] or {command}" : command;
        }

        public static void OnShipReady()
        {
            // A day with nothing recorded shows no report; there is nothing to reset either.
            if (xp.Count == 0 && budget == 0 && teamBudget == 0 && notes.Count == 0 && saves.Count == 0) return;
            // A disabled report still clears the day, so its gains do not carry into the next
            // report.
            if (!Plugin.Cfg.ShowDayReport.Value || StatApplier.Instance == null) { Reset(); return; }
            StatApplier.Instance.ShowDelayed("Day report", TakeText, 5f);
        }

        /// The report as one HUD note, fitted to the tip. Resets the day.
        internal static string TakeText()
        {
            var draft = new Draft();
            var total = xp.Values.Sum();
            if (total > 0)
            {
                // Each part reads like "scrap 40". The total also counts sources that Order does
                // not list.
                var parts = Order.Where(xp.ContainsKey)
                    .Select(s => $"{Label(s)} {xp[s]}");
                draft.Xp = $"+{total} XP";
                draft.XpSources = $"+{total} XP ({string.Join(", ", parts)})";
            }
            draft.Budget = budget;
            draft.TeamBudget = teamBudget;
            draft.Notes.AddRange(notes);
            if (saves.Count > 0) { draft.Saves = SavesText(true); draft.SavesShort = SavesText(false); }
            var local = RpgState.LocalPlayer;
            draft.CanBuy = CanBuyLine(local);
            // A spending hint appears only when there is something to buy or money was gained.
            // Newcomer marks that the hint carries a concrete buy command.
            if (draft.CanBuy != null || budget > 0 || teamBudget > 0)
            {
                var command = FirstPurchaseCommand(local);
                // The long prefix depends on whose money it is: any personal budget gives "Spend
                // it on the ship", while team budget alone gives "The crew can spend it".
                if (command != null) { draft.Newcomer = true; draft.Hint = (budget > 0 ? "Spend it on the ship: " : "The crew can spend it: ") + command; draft.HintShort = "Spend it: " + command; }
                else draft.Hint = draft.HintShort = Reports.SpendHint();
            }
            // The static day is cleared before fitting; Fit works only on the Draft.
            Reset();
            return draft.Fit();
        }

        /// Lines the text takes on a HUD tip, wrapped at word boundaries.
        internal static int Rows(string text, int columns = TipColumns) => Wrap(text, columns).Count;

        internal static List<string> Wrap(string text, int columns = TipColumns)
        {
            var lines = new List<string>();
            // An empty or null text has zero rows, which the merged line in Compose relies on.
            if (string.IsNullOrEmpty(text)) return lines;
            foreach (var paragraph in text.Split('\n'))
            {
                var line = "";
                foreach (var word in paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Words join the current line while the line plus a space plus the word stays
                    // within the column limit.
                    if (line.Length > 0 && line.Length + 1 + word.Length <= columns) { line += " " + word; continue; }
                    if (line.Length > 0) lines.Add(line);
                    var piece = word;
                    // A word longer than a row is split into full-width pieces. For example, a
                    // 70-character word gives two rows of 31 and leaves 8 characters to start the
                    // next line.
                    while (piece.Length > columns) { lines.Add(piece.Substring(0, columns)); piece = piece.Substring(columns); }
                    line = piece;
                }
                // Every paragraph adds its last line, so an empty paragraph still takes a blank
                // row.
                lines.Add(line);
            }
            return lines;
        }

        static string SavesText(bool withCauses) =>
            "Saved today: " + string.Join(", ", saves.Select(s => s.skill).Distinct().Select(skill =>
            {
                var causes = saves.Where(s => s.skill == skill).Select(s => Reports.CauseText(s.cause)).ToList();
                // A skill that saved the player several times shows a count, such as "2x". The
                // long form lists each distinct cause only once.
                var repeat = causes.Count > 1 ? $" {causes.Count}x" : "";
                return Upgrades.Get(skill).DisplayName + repeat + (withCauses ? " (" + string.Join(", ",
                    causes.Distinct()) + ")" : "");
            }));

        static string Label(XpSource source)
        {
            switch (source)
            {
                case XpSource.Rank: return "rank";
                case XpSource.Scrap: return "scrap";
                case XpSource.Kill: return "kills";
                case XpSource.Survival: return "survived";
                case XpSource.Quota: return "quota";
                default: return source.ToString().ToLowerInvariant();
            }
        }
    }
}
