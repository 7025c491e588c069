/*
 * Turns the words typed at the game terminal into text pages for the "rpg" and "skills" commands.
 * ReadCommand picks the newly typed words out of the screen, and Handle dispatches on the second
 * word: either to page builders that read RpgState and Reports, or to requests sent through
 * RpgClient.Submit. Requests show a pending page first; ShowPurchaseResult then places an answer
 * in the skill menu, on the terminal or in a HUD tip. Three static fields link these steps:
 * lastPage is the page drawn under a result, activeTerminal is the terminal of the latest command
 * (set in Handle), and selfTestNode is a self-test page still waiting for its run to end.
 * Host-only debug commands act in players' names through RpgServer and are written to RunJournal.
 */
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Unity.Netcode;
using UnityEngine;

namespace LethalRPG
{
    // "rpg ..." terminal commands.
    internal static class TerminalCommands
    {
        /// <summary>
        /// Compared with the lowercased first typed word, so entries must be lowercase.
        /// </summary>
        internal static readonly string[] CommandWords = { "rpg", "skills" };

        /// <summary>
        /// Words that may follow a command word. Some only occur later in a command, such as save,
        /// auto, max and restore. Handle's switch, not this list, decides what each word does.
        /// </summary>
        public static readonly string[] SubCommands = { "", "list", "body", "tools", "tool", "unique", "uniques", "ultimate", "ultimates", "ult", "tree", "info", "help", "buy", "upgrade", "debug", "refund", "respec", "all", "stats", "stat", "me", "crew", "team", "build", "rebuy", "save", "auto", "max", "profile", "restore", "report", "guide", "start", "tutorial", "selftest" };

        /// <summary>
        /// A delegate rather than a string, so the page under a result is rebuilt from the state at
        /// the moment the answer is shown, not when the command was typed. Commands that send
        /// requests set it first; it starts as the body overview.
        /// </summary>
        private static Func<string> lastPage = () => Overview(UpgradeCategory.Body);
        /// <summary>
        /// Replaced on every handled command. Later result and self-test callbacks show a page here
        /// only if this terminal is still in use.
        /// </summary>
        private static Terminal activeTerminal;
        /// <summary>
        /// Holds a node only while a self-test it started is still running. ShowSelfTestEnd reloads
        /// the screen only if the terminal still shows this exact node.
        /// </summary>
        private static TerminalNode selfTestNode;

        // The overview pages; the header shows the position ("X/4").
        internal static readonly (UpgradeCategory Category, string Title, string Command)[] Pages =
        {
            (UpgradeCategory.Body,     "BODY",          "rpg"),
            (UpgradeCategory.Tools,    "TOOLS",         "rpg tools"),
            (UpgradeCategory.Unique,   "UNIQUE SKILLS", "rpg unique"),
            (UpgradeCategory.Ultimate, "ULTIMATE SKILLS", "rpg ult"),
        };

        // The words of the typed command when it is one of ours; null otherwise.
        public static string[] ReadCommand(Terminal terminal)
        {
            // While the current node overrides options (a prompt with its own choices), the typed
            // text belongs to that prompt, so the command is not claimed.
            if (terminal.currentNode != null && terminal.currentNode.overrideOptions) return null;
            // textAdded counts the characters typed since the last page, so the tail of the screen
            // text is just the player's input. It is lowercased and split with empty entries
            // dropped, so "  RPG  Buy Stamina" becomes ["rpg", "buy", "stamina"].
            string[] words = terminal.screenText.text.Substring(terminal.screenText.text.Length - terminal.textAdded)
                .ToLowerInvariant()
                .Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Empty input or a first word that is not a command word returns null, which leaves
            // the input to the game.
            if (words.Length == 0 || !CommandWords.Contains(words[0])) return null;
            return words;
        }

        public static TerminalNode Handle(Terminal terminal, string[] words)
        {
            // Stored so that answers arriving after this call can still find the terminal.
            activeTerminal = terminal;
            // Runs for every recognised command, before the dispatch below.
            Onboarding.FoundMenu();
            // Missing words become "", so a bare "rpg" matches the "" case and "rpg info" without
            // a name shows the rules.
            string sub = words.Length > 1 ? words[1] : "";
            string arg = words.Length > 2 ? words[2] : "";

            switch (sub)
            {
                case "list":
                case "body":
                case "":
                    // "list", "body" and a bare "rpg" all show the first page.
                    return MakeNode(Overview(UpgradeCategory.Body));
                case "tool":
                case "tools":
                    return MakeNode(Overview(UpgradeCategory.Tools));
                case "unique":
                case "uniques":
                    return MakeNode(Overview(UpgradeCategory.Unique));
                case "ultimate":
                case "ultimates":
                case "ult":
                    return MakeNode(Overview(UpgradeCategory.Ultimate));
                case "tree":
                    return MakeNode(Reports.TreePage(RpgState.LocalPlayer));
                case "info":
                    // Only the third word is used as the name, so "rpg info night vision" looks up
                    // "night".
                    return MakeNode(arg != "" ? Details(arg, "rpg info") : Info());
                case "help":
                    return MakeNode(arg != "" ? Details(arg, "rpg help") : Guide());
                case "guide":
                case "start":
                case "tutorial":
                    return MakeNode(Guide());
                case "upgrade":
                case "buy":
                    // All words after "buy" go on, so names with spaces and a trailing count can
                    // be parsed.
                    return Buy(words.Skip(2).ToArray());
                case "stat":
                case "stats":
                case "me":
                    return MakeNode(Reports.Stats(RpgState.LocalPlayer));
                case "crew":
                case "team":
                    // "rpg crew 2" or "rpg crew p2" shows one player; without a slot the whole
                    // crew is shown.
                    return MakeNode(arg != "" ? CrewMemberInSlot(arg) : Reports.Crew());
                case "profile":
                    // The number is the fourth word; when it is missing, "" fails to parse and the
                    // usage text is shown.
                    return arg == "restore" ? RestoreProfile(words.Length > 3 ? words[3] : "") : MakeNode(Reports.Profile());
                case "build":
                    // Set before either branch, so the answer to "build save" is shown above the
                    // build page.
                    lastPage = () => Reports.Build(RpgState.LocalPlayer, true);
                    return arg == "save" ? Request("*savebuild", "Saving your build...") : MakeNode(Reports.Build(RpgState.LocalPlayer, true));
                case "rebuy":
                    lastPage = () => Reports.Build(RpgState.LocalPlayer, true);
                    // Exactly "rpg rebuy" buys the saved build. Exactly "rpg rebuy auto" sends the
                    // opposite of the current AutoRebuy flag ("*autorebuy:0" while it is on). Any
                    // other option shows the usage text with the option echoed back, above the
                    // build page.
                    return words.Length == 2 ? Request("*rebuy", "Buying your saved build...")
                        : words.Length == 3 && arg == "auto"
                            ? Request(RpgState.Settings.Wallet(RpgState.ProgressOf(RpgState.LocalPlayer)).AutoRebuy ? "*autorebuy:0" : "*autorebuy:1", "Switching auto rebuy...")
                            : MakeNode(RebuyUsage(string.Join(" ", words.Skip(2))) + "\n" + Reports.Build(RpgState.LocalPlayer, false));
                case "debug":
                    return MakeNode(DebugCommand(words.Skip(2).ToArray()));
                case "report":
                    // BugReport.Write returns one value and hands out the details; both go into
                    // the same page.
                    return MakeNode(Reports.BugReportPage(BugReport.Write(out string reportDetails), reportDetails));
                case "refund":
                case "respec":
                    // Only the exact third word "confirm" performs the refund; anything else shows
                    // the explanation.
                    return Refund(arg == "confirm");
                case "selftest":
                    return SelfTestNode();
                default:
                    // Any other second word is taken as an upgrade name, as in "rpg sneak". The
                    // remaining words and commands=true are passed so the suggestions can take the
                    // whole input into account.
                    return MakeNode(Details(sub, "rpg", true, string.Join(" ", words.Skip(2))));
            }
        }

        // Sends a request to the host; shows the refusal at once, or the pending text until the answer arrives.
        private static TerminalNode Request(string request, string pending)
        {
            // When Submit returns false the request went nowhere, so its ok flag and message are
            // shown at once above lastPage.
            if (!RpgClient.Submit(RpgState.LocalPlayer, request, true, out bool ok, out string message))
                return ResultNode(ok, message);
            // The pending page does not include lastPage; that page appears with the answer.
            return MakeNode(pending + "\n\n");
        }

        private static TerminalNode Buy(string[] words)
        {
            // Only the exact "rpg buy all" takes this path. "rpg buy all 3" is parsed as an
            // upgrade named "all" with count 3.
            if (words.Length == 1 && words[0] == "all") return BuyAll();
            if (words.Length == 0)
            {
                // A bare "rpg buy" lists what can be bought now. Whether the player is on the ship
                // is passed in for that page.
                PlayerControllerB player = RpgState.LocalPlayer;
                return MakeNode(Reports.CanBuyNowPage(player, SkillMenu.OnShip(player)));
            }
            // A name that is not found shows the error above the body page, and lastPage is left
            // unchanged.
            if (!ParseBuy(words, "rpg buy", out UpgradeDef def, out int count, out string error))
                return MakeNode($"{error}\n\n{Overview(UpgradeCategory.Body)}");
            // Set before sending, so the answer is shown above the page of the bought upgrade's
            // category.
            lastPage = () => Overview(def.Category);
            return Request(RpgNetwork.BuyRequest(def.Type, count), $"Sending purchase request for {def.DisplayName}...");
        }

        // "(name) [n|max]": the name may have spaces; a missing or bad count is 1.
        private static bool ParseBuy(string[] words, string command, out UpgradeDef def, out int count, out string error)
        {
            string amount = "";
            // The last word counts as an amount only if there are at least two words, so a lone
            // "3" is still treated as a name. ["night", "vision", "max"] gives the amount "max"
            // and the words ["night", "vision"].
            if (words.Length > 1 && (words[words.Length - 1] == "max" || int.TryParse(words[words.Length - 1], out _)))
            {
                amount = words[words.Length - 1];
                words = words.Take(words.Length - 1).ToArray();
            }
            // The words are joined with no separator, so "night vision" is looked up as
            // "nightvision".
            string name = string.Concat(words);
            def = Upgrades.Find(name);
            // "max" becomes int.MaxValue. A number is raised to at least 1, so "0" and "-2" (a
            // sign is accepted) give 1. No amount leaves "", which fails to parse and gives 1.
            count = amount == "max" ? int.MaxValue : int.TryParse(amount, out int parsed) ? Mathf.Max(1, parsed) : 1;
            // The amount is passed along so the suggestion text can repeat it.
            error = def == null ? UnknownName(name, command, amount) : null;
            return def != null;
        }

        // The unknown option is shortened so the line fits the terminal width.
        private static string RebuyUsage(string option)
        {
            // 51 is the line width, also used for the overview table. room = 51 - 16 - 2 = 33, so
            // a longer option is cut to 30 characters plus "...", which is again 33.
            int room = 51 - "Unknown option '".Length - "'.".Length;
            return $"Unknown option '{(option.Length > room ? option.Substring(0, room - 3) + "..." : option)}'.\n\n" +
                "Usage: rpg rebuy        buy your saved build\n" +
                "       rpg rebuy auto   switch auto rebuy on or off\n";
        }

        private static TerminalNode RestoreProfile(string number)
        {
            // Any integer passes here, 0 and negatives included. LocalProfile.Restore gives the
            // success flag and message for whatever index it gets.
            if (!int.TryParse(number, out int index))
                return MakeNode($"Usage: rpg profile restore (n), e.g. rpg profile restore 1\n\n{Reports.Profile()}");
            // The method group becomes the delegate, so the profile page is rebuilt after the
            // restore.
            lastPage = Reports.Profile;
            // Handled locally, with no host request, so the result is shown at once.
            return ResultNode(LocalProfile.Restore(index, out string message), message);
        }

        // Without 'confirm' only explains what a refund gives back.
        private static TerminalNode Refund(bool confirmed)
        {
            (int money, int xp) = RpgServer.RefundValue(RpgState.ProgressOf(RpgState.LocalPlayer));
            // saveScope and profileNote only choose wording; the amounts come from
            // RpgServer.RefundValue for the local player's progress.
            bool saveScope = Reports.SaveScope(RpgState.Data);
            string profileNote = Reports.MixedScope(RpgState.Data) ? "Skills from your profile stay.\n" : "";
            // In team mode only XP is quoted, because the crew's shared upgrades are not refunded.
            // The money value is worked out but not shown.
            if (!confirmed && RpgState.Settings.TeamMode)
            {
                return MakeNode("REFUND / RESPEC\n\n" +
                    (saveScope
                        ? $"Resets your skills of this save and gives back {RpgState.Settings.RefundPercent}% of the XP you paid: {xp} XP.\n"
                        : $"Resets your unique and ultimate skills and gives back {RpgState.Settings.RefundPercent}% of the XP you paid: {xp} XP.\n") +
                    profileNote +
                    "The crew's upgrades stay; they cannot be refunded.\n\nType 'rpg refund confirm' to do it.\n");
            }
            // In individual mode both the money and the XP to be returned are listed.
            if (!confirmed)
            {
                return MakeNode("REFUND / RESPEC\n\n" +
                    (saveScope
                        ? $"Resets ALL your upgrades and the skills of this save and gives back {RpgState.Settings.RefundPercent}% of what you paid:\n"
                        : $"Resets ALL your upgrades and skills and gives back {RpgState.Settings.RefundPercent}% of what you paid:\n") +
                    $"${money} and {xp} XP.\n" +
                    profileNote +
                    "\nType 'rpg refund confirm' to do it.\n");
            }
            // The answer to a confirmed refund is shown above the body page.
            lastPage = () => Overview(UpgradeCategory.Body);
            return Request("*refund", "Sending refund request...");
        }

        private static TerminalNode BuyAll()
        {
            // Checked against the settings known here before any request is sent. The refusal is
            // shown at once above lastPage.
            if (!RpgState.Settings.DebugCommands)
                return ResultNode(false, "'rpg buy all' needs DebugCommands enabled in the host's config.");
            lastPage = () => Overview(UpgradeCategory.Body);
            return Request("*all", "Sending request to max all upgrades...");
        }

        // Every overview row (body, tools, uniques and ultimates).
        // { name, level "x/max", price, effect }.
        internal static List<string[]> OverviewRows(PlayerProgress progress, UpgradeCategory category)
        {
            RpgSettings settings = RpgState.Settings;
            var defs = Reports.PageUpgrades(category);
            // Width of the longest MaxLevel on the page, so the level column lines up. With max
            // levels 5 and 10 the width is 2, giving "Lv  3/5" and "Lv 10/10". DefaultIfEmpty
            // keeps Max from throwing on an empty page.
            int levelWidth = Mathf.Max((from def in defs select settings.For(def.Type).MaxLevel.ToString().Length).DefaultIfEmpty(1).Max(), 1);
            var rows = new List<string[]>();

            foreach (UpgradeDef def in defs)
            {
                UpgradeSettings cfg = settings.For(def.Type);
                // Clamped so that a stored level above a now lower MaxLevel, or below 0, is shown
                // inside 0..MaxLevel.
                int lvl = Mathf.Clamp(settings.LevelOf(progress, def.Type), 0, cfg.MaxLevel);
                // An upgrade is shown as off whenever RpgState.LeftTo returns something for it;
                // its reason then fills the effect column.
                bool off = RpgState.LeftTo(def.Type) != null;
                bool fromProfile = ProgressScopes.FromProfile(RpgState.Data, def);

                // Checked in this order: off, then maxed (a unique shows PROFILE or OWNED, others
                // show MAX), then profile-sourced "-", else the price of the next level from the
                // current level.
                string price = off ? "off"
                    : lvl >= cfg.MaxLevel
                        ? def.Unique ? (fromProfile ? "PROFILE" : "OWNED") : "MAX"
                        : fromProfile ? "-" : Reports.PriceText(def.Type, lvl);
                // A unique shows "profile only" or its missing need while not owned at level 0,
                // else its one-level effect, even before it is bought. Other upgrades show their
                // total at the current level, or "-" at level 0.
                string effect = off ? RpgState.DisabledReason(def.Type)
                    : def.Unique ? $"{(lvl == 0 && ProgressScopes.FromProfile(RpgState.Data, def) ? "profile only" : lvl == 0 && Reports.NeedsText(settings, progress, def.Type) is { } need ? need : def.FormatTotal(1f, 1))}"
                    : lvl > 0 ? def.FormatTotal(settings.EffectPerLevel(def.Type), lvl) : "-";

                // Uniques leave the level column empty; the table still gets four cells per row.
                string lv = def.Unique ? "" : $"Lv {lvl.ToString().PadLeft(levelWidth)}/{cfg.MaxLevel}";
                rows.Add(new[] { def.DisplayName, lv, price, effect });
            }
            return rows;
        }

        // The overview of one page.
        private static string Overview(UpgradeCategory category)
        {
            var settings = RpgState.Settings;
            PlayerProgress progress = RpgState.ProgressOf(RpgState.LocalPlayer);
            // category must be one of the categories in Pages, since its index is used directly
            // below.
            int index = Array.FindIndex(Pages, p => p.Category == category);
            var sb = new System.Text.StringBuilder();

            // The unique page, third in Pages, shows "UNIQUE SKILLS (3/4)".
            sb.AppendLine($"UPGRADES - {Pages[index].Title} ({index + 1}/{Pages.Length})");
            Reports.MoneyLines(progress).ForEach(line => sb.AppendLine(line));
            if (Reports.IsNewcomer(progress)) sb.AppendLine(NewHere);
            // Relies on the enum's numeric order. Categories up to Tools get the team-mode line,
            // and categories from Unique up get the tree hint.
            if (settings.TeamMode && category <= UpgradeCategory.Tools) sb.AppendLine($"Team mode: the whole crew shares these upgrades.");
            sb.AppendLine();
            // Rows are laid out by Reports.Table with the "* " prefix at the 51-character width.
            foreach (string line in Reports.Table("* ", OverviewRows(progress, category), 51)) sb.AppendLine(line);
            sb.AppendLine();
            sb.AppendLine($"Pages: {string.Join(", ", Pages.Select(page => page.Command))}");
            if (category >= UpgradeCategory.Unique && Reports.HasTree(settings))
                sb.AppendLine("Skill tree: rpg tree");

            sb.AppendLine("Buy: rpg buy (name) [n|max]   Details: rpg (name)");
            sb.AppendLine("More: rpg stats, rpg crew, rpg build, rpg info");
            string skillMenuKey = Reports.MenuKeyName();
            // When no menu key name is available, only the respec hint is shown.
            sb.AppendLine(skillMenuKey != null
                ? $"Skill menu: [{skillMenuKey}]   Respec: rpg refund"
                : "Respec: rpg refund");
            if (settings.DebugCommands) sb.AppendLine("Debug: rpg debug, rpg buy all");
            return sb.ToString();
        }

        // Full description of a single upgrade.
        private static string Details(string name, string command, bool commands = false, string rest = "")
        {
            UpgradeDef def = Upgrades.Find(name);
            // An unknown name shows the suggestions above the body page instead of details.
            if (def == null) return $"{UnknownName(name, command, "", commands, rest)}\n\n{Overview(UpgradeCategory.Body)}";

            var settings = RpgState.Settings;
            UpgradeSettings cfg = settings.For(def.Type);
            float perLevel = settings.EffectPerLevel(def.Type);
            // Clamped as in OverviewRows, so details and the overview agree on the level.
            int lvl = Mathf.Clamp(settings.LevelOf(RpgState.ProgressOf(RpgState.LocalPlayer), def.Type), 0, cfg.MaxLevel);
            var sb = new StringBuilder();

            // Ultimate is checked first, so an upgrade flagged both ways is labelled an ultimate
            // skill.
            sb.AppendLine($"{def.DisplayName.ToUpperInvariant()}{(def.IsUltimate ? " (ultimate skill)" : def.Unique ? " (unique skill)" : "")}");
            sb.AppendLine();
            sb.AppendLine(def.Description);
            if (def.Params.Length > 0) sb.AppendLine(Reports.ParamText(def));
            sb.AppendLine();
            string skillNote = Reports.LimitedSkillNote(def.Type);
            if (skillNote != null) sb.AppendLine(skillNote);

            string blocked = RpgState.DisabledReason(def.Type);
            string off = Reports.OffNote(def.Type);
            // Only the first matching case adds its lines: the off note, then the disabled reason,
            // then a unique from the profile, then a unique, then a levelled upgrade.
            if (off != null)
            {
                sb.AppendLine(off);
                sb.AppendLine($"Level {lvl}/{cfg.MaxLevel}, now: -");
            }
            else if (blocked != null)
            {
                sb.AppendLine($"Not available: {blocked}.");
            }
            else if (def.Unique && ProgressScopes.FromProfile(RpgState.Data, def))
            {
                sb.AppendLine(lvl > 0 ? "You own this skill in your profile." : "Your profile does not have this skill.");
                // Profile-sourced skills are only described here; the buy hint below is also held
                // back for them.
                sb.AppendLine("Comes from your profile on this ship: it works here, but cannot be learned or reset here.");
                PlayerProgress progress = RpgState.ProgressOf(RpgState.LocalPlayer);
                // Each prerequisite is shown with the level it needs and whether the local player
                // meets it.
                foreach ((UpgradeType prereq, int need, bool owned) in Upgrades.Prerequisites(def.Type, settings, progress))
                    sb.AppendLine($"Requires {Upgrades.Describe(prereq, need)} {(owned ? "(ok)" : "(missing)")}.");
            }
            else if (def.Unique)
            {
                // A unique has a single price, so PriceText is called without a level.
                sb.AppendLine(lvl > 0 ? "You own this skill." : $"Price: {Reports.PriceText(def.Type)}");
                AppendShortfall(sb, def.Type);
                PlayerProgress progress = RpgState.ProgressOf(RpgState.LocalPlayer);
                foreach ((UpgradeType prereq, int need, bool owned) in Upgrades.Prerequisites(def.Type, settings, progress))
                    sb.AppendLine($"Requires {Upgrades.Describe(prereq, need)} {(owned ? "(ok)" : "(missing)")}.");
            }
            else
            {
                // When a capped-level note exists, it replaces the "Level x/max" line, but the
                // current effect is still shown.
                string capped = Reports.CappedLevelNote(RpgState.ProgressOf(RpgState.LocalPlayer), def.Type);
                if (capped != null)
                {
                    sb.AppendLine(capped);
                    sb.AppendLine($"Now: {def.FormatTotal(perLevel, lvl)}");
                }
                else
                {
                    sb.AppendLine($"Level {lvl}/{cfg.MaxLevel}, now: {(lvl > 0 ? def.FormatTotal(perLevel, lvl) : "-")}");
                }
                // The next-level line appears only below max. At level 2 of 5 it shows the total
                // for level 3 and the price detail worked out from level 2.
                if (lvl < cfg.MaxLevel)
                {
                    sb.AppendLine($"Next level: {def.FormatTotal(perLevel, lvl + 1)} for {Reports.PriceDetail(def.Type, lvl)}");
                    AppendShortfall(sb, def.Type);
                }
            }
            // The buy hint appears only when the upgrade is enabled, not maxed and not from the
            // profile. Uniques get no count example since they have a single level.
            if (RpgState.IsEnabled(def.Type) && lvl < cfg.MaxLevel && !ProgressScopes.FromProfile(RpgState.Data, def))
            {
                sb.AppendLine();
                sb.AppendLine(def.Unique
                    ? $"Buy: rpg buy {def.Id}"
                    : $"Buy: rpg buy {def.Id}   (several: rpg buy {def.Id} 3 / max)");
            }
            return sb.ToString();
        }

        // Adds what is still missing for the next level, if anything.
        private static void AppendShortfall(StringBuilder sb, UpgradeType type)
        {
            // The property pattern binds need only when ShortfallText returns non-null, so nothing
            // is added when nothing is missing.
            if (Reports.ShortfallText(RpgState.LocalPlayer, type) is { } need)
                sb.AppendLine($"You need {need} more.");
        }

        private static string Guide() => Reports.Guide(RpgState.LocalPlayer).Text();

        // The rules and how to play.
        internal static string Info()
        {
            RpgSettings settings = RpgState.Settings;
            var sb = new StringBuilder();

            sb.AppendLine("HOW UPGRADES WORK");
            sb.AppendLine();
            sb.AppendLine(Reports.RulesPresetLine(settings));
            // The pending-change lines and the scope note are shown only when RequestRefusal
            // returns null.
            bool ready = RpgNetwork.RequestRefusal() == null;
            // These lines appear only when the TeamMode in force differs from the configured
            // Ownership.
            if (ready && !settings.TeamMode && settings.Ownership == UpgradeOwnership.Team)
                sb.AppendLine("Upgrades become shared by the crew when the ship is back in orbit.");
            else if (ready && settings.TeamMode && settings.Ownership == UpgradeOwnership.Individual)
                sb.AppendLine("Upgrades become personal when the ship next lands.");
            string scopeNote = ready ? Reports.PendingScopeLine(settings, RpgState.Data) : null;
            if (scopeNote != null) sb.AppendLine(scopeNote);
            if (settings.TeamMode)
                sb.AppendLine(settings.Currency == CurrencyMode.GroupCredits
                    ? "Team mode: money upgrades are shared by the whole crew. Skills and XP stay personal."
                    : "Team mode: money upgrades are shared by the whole crew and paid from the team budget. Skills and XP stay personal.");
            // Group-credit and budget modes explain payment differently; the lines after this
            // block apply to both.
            if (settings.Currency == CurrencyMode.GroupCredits)
            {
                sb.AppendLine("Upgrades are paid with the group credits, the same money used in the store.");
                sb.AppendLine("While someone else is at the terminal, buy upgrades there, so store orders and upgrades never spend the same credits.");
                if (Reports.PriceRule(settings) is { } priceRule) sb.AppendLine(priceRule);
                if (Reports.SplitPrices(settings))
                {
                    int shareCap = settings.PriceShareCap;
                    // The worked example uses a $75 upgrade split by PriceShareCount. The second,
                    // 8-employee figure is added only when PriceShareCap is from 1 to 7.
                    sb.AppendLine($"Example: with 3 employees a $75 upgrade costs each of them ${RpgSettings.SplitCost(75, settings.PriceShareCount(3))}" +
                        (shareCap > 0 && shareCap < 8 ? $", with 8 employees ${RpgSettings.SplitCost(75, settings.PriceShareCount(8))}" : "") +
                        $".{(settings.UniqueCurrency == UniqueSkillCurrency.Money ? " Skills cost the full price." : "")}");
                }
            }
            else
            {
                int share = settings.SurplusSharePercent;
                sb.AppendLine(Reports.QuotaShareRule(settings));
                if (share > 0)
                {
                    // Integer arithmetic: a share of 25% gives 400 * 25 / 100 = 100, and 33% gives
                    // 132.
                    int payout = 400 * share / 100;
                    sb.AppendLine(settings.TeamMode
                        ? $"Example: a $400 surplus adds ${payout} to the team budget; every upgrade bought with it counts for everyone."
                        : Reports.FullShares(settings)
                            ? $"Example: a $400 surplus gives every employee ${payout}."
                            : $"Example: a $400 surplus gives the crew ${payout} to split.");
                }
                sb.AppendLine(Reports.ShareSourceRule(settings));
                // Outside team mode the page also states who receives quota shares.
                if (!settings.TeamMode)
                    sb.AppendLine("Only employees in the lobby with LethalRPG get a share when the quota is met.");
            }
            sb.AppendLine(settings.UniqueCurrency == UniqueSkillCurrency.Xp ? "Unique skills cost XP." : "Unique skills cost money.");
            sb.AppendLine(XpSources(settings));
            if (settings.RequirePrerequisites)
                sb.AppendLine("Unique skills need a level in a related upgrade first.");
            // Any of these helpers that returns null adds no line.
            if (Reports.TotalsLine(settings, RpgState.PriceShareCount()) is { } totals)
                sb.AppendLine(totals);
            sb.AppendLine(Reports.RefundRule(settings, RpgState.Data));
            sb.AppendLine(Reports.FiredRule(settings, RpgState.Data));
            sb.AppendLine(Reports.ScopeRule(RpgState.Data, Reports.OnChallengeMoon()));
            if (settings.Difficulty != Difficulty.Normal)
                sb.AppendLine($"Difficulty: {settings.Difficulty} ({Reports.DifficultyFactors(settings)}).");
            if (BalancingPresets.Describe(settings.Balancing) is { } preset)
                sb.AppendLine(preset);
            if (Compat.OverlapLine(settings) is { } overlap)
                sb.AppendLine(overlap);
            if (RunJournal.InfoLine() is { } journalNote)
                sb.AppendLine(journalNote);

            // The known-issue lines below sit under a blank line, so the reader sees what they are about.
            var guardLines = Guard.Report();
            string versionNote = RpgNetwork.VersionNote();
            string gameVersionNote = SessionLog.GameVersionNote();
            var incompatTips = Compat.Report();
            // A blank line goes above the notes only when at least one of the four exists.
            if (incompatTips.Count > 0 || guardLines.Count > 0 || versionNote != null || gameVersionNote != null) sb.AppendLine();
            // A game version below 80 adds a "WARNING: " prefix to the game-version note.
            if (gameVersionNote != null) sb.AppendLine((SessionLog.GameVersion() < 80 ? "WARNING: " : "") + gameVersionNote); // before any other inserted line
            if (versionNote != null) sb.AppendLine(versionNote);
            foreach (string line in incompatTips) sb.AppendLine(line);
            foreach (string line in guardLines) sb.AppendLine(line);

            sb.AppendLine();
            sb.AppendLine("Details of a skill: rpg (name), e.g. rpg sneak");
            sb.AppendLine("Found a bug? rpg report writes a bug report.");
            return sb.ToString();
        }

        // The line about the XP sources this config turns on.
        private static string XpSources(RpgSettings settings)
        {
            // One phrase per XP source Reports.XpSourcesOn returns for these settings. The discard
            // arm covers any other source and describes it as per-quota XP. Invariant formatting
            // always uses a decimal point: a multiplier of 1.5 shows "x1.5", 2 shows "x2", and
            // exactly 1 gives the plain rank wording.
            var parts = Reports.XpSourcesOn(settings).Select(source => source switch
            {
                XpSource.Rank => settings.XpRankMultiplier == 1f ? "your rank XP each day" : FormattableString.Invariant($"your rank XP x{settings.XpRankMultiplier:0.##}"),
                XpSource.Scrap => FormattableString.Invariant($"{settings.XpPer100Scrap:0.#} per $100 of scrap you bring in"),
                XpSource.Kill => FormattableString.Invariant($"{settings.XpPerKill:0.#} x power level per kill"),
                XpSource.Survival => $"{settings.XpPerSurvivedDay} per survived day",
                _ => $"{settings.XpPerQuota} per completed quota",
            }).ToList();
            // With no sources at all, a single sentence says so instead of an empty list.
            return parts.Count > 0 ? $"XP: {string.Join(", ", parts)}." : "There is no way to earn XP on this ship.";
        }

        /// <summary>
        /// For callers that only need the text; the ok flag is dropped.
        /// </summary>
        internal static string DebugCommand(string[] args) => DebugCommand(args, out _);

        // Sets 'ok' when the command did something.
        internal static string DebugCommand(string[] args, out bool ok)
        {
            // ok stays false unless a branch sets it, so refused or usage answers are never
            // written to the journal in finally.
            ok = false;
            // 'as' journals each player's command itself; 'crew' only reads.
            bool journalAfter = true;
            string sub = args.Length > 0 ? args[0] : "";
            // The checks sit inside try so that every return passes through the journaling in
            // finally.
            try
            {
                if (!RpgState.Settings.DebugCommands)
                    return $"Debug commands are disabled. Enable 'DebugCommands' in the LethalRPG config.\n";
                if (!RpgState.IsServer)
                    return $"Debug commands only work for the host. Clients can use 'rpg buy all'.\n";

                // A missing or non-numeric second word gives 0, which each command that needs a
                // number rejects. Negative numbers are kept.
                int number = args.Length > 1 && int.TryParse(args[1], out int parsed) ? parsed : 0;
                string target = args.Length > 2 ? args[2] : "";

            switch (sub)
                {
                    case "payout":
                        // Adds the amount to group credits first, then pays it out as surplus, and
                        // shows the payout text above the body page.
                        if (number <= 0) return $"Usage: rpg debug payout (surplus), e.g. rpg debug payout 300\n";
                        RpgServer.AddGroupCredits(number);
                        RpgServer.PaySurplus(number, out string text);
                        ok = true;
                        return $"DEBUG: sold ${number} extra scrap. {text}\n\n{Overview(UpgradeCategory.Body)}";
                    case "budget":
                        // Only 0 is refused, so a negative amount takes money away.
                        if (number == 0) return $"Usage: rpg debug budget (amount) [all|(slot)]\ne.g. rpg debug budget 500 or rpg debug budget 500 2\n";
                        return DebugBudget(number, target, out ok);
                    case "xp":
                        // XP must be positive; the target word is the third argument.
                        if (number <= 0) return $"Usage: rpg debug xp (amount) [all|(slot)]\ne.g. rpg debug xp 100 or rpg debug xp 100 all\n";
                        return DebugXp(number, target, out ok);
                    case "as":
                        journalAfter = false;
                        // Slot words start at args[1] once "as" is dropped. RunAs journals each
                        // request it ran, so the journaling below is turned off.
                        return DebugAs(args.Skip(1).ToArray(), out ok);
                    case "endday":
                        // The day-end routine gives both the result and the text.
                        ok = RpgServer.DebugEndDay(out string dayText);
                        return $"{dayText}\n";
                    case "crew":
                        journalAfter = false;
                        ok = true;
                        return Reports.CrewState();
                    case "gameover":
                        ok = true;
                        // ok is true even when nothing is reset, but journaling is turned off for
                        // that answer.
                        if (!RpgState.Settings.ResetOnGameOver)
                        {
                            journalAfter = false;
                            return $"DEBUG: ResetOnGameOver is off, a game over would keep all upgrades.\n";
                        }
                        RpgServer.OnGameOver();
                        return $"{(ProgressScopes.UsesProfiles(RpgState.Data) ? "DEBUG: simulated game over, all upgrades were reset." : "DEBUG: simulated game over, all upgrades, XP and skills of this save were reset.")}\n\n{Overview(UpgradeCategory.Body)}";
                    case "reset":
                        RpgServer.ResetAll("Debug reset", ResetKind.Run);
                        ok = true;
                        return $"DEBUG: run upgrades and budgets of all players were reset {(ProgressScopes.UsesProfiles(RpgState.Data) ? "(XP and unique skills kept)" : "(XP and skills of this save kept)")}.\n\n{Overview(UpgradeCategory.Body)}";
                    case "wipe":
                        RpgServer.ResetAll("Debug wipe", ResetKind.Everything);
                        ok = true;
                        return $"{(ProgressScopes.UsesProfiles(RpgState.Data) ? "DEBUG: everything wiped, including XP and unique skills of all players." : "DEBUG: everything of this save wiped, including XP and skills (profiles are not changed).")}\n\n{Overview(UpgradeCategory.Body)}";
                    case "restore":
                        ok = RpgServer.RestoreBackup(out string restoreText);
                        // The overview is added only after a successful restore.
                        return $"{restoreText}\n{(ok ? $"\n{Overview(UpgradeCategory.Body)}" : "")}";
                    default:
                        // An empty or unknown subcommand shows this help, and ok stays false.
                        return $"DEBUG COMMANDS (host)\nPlayers by slot: P1 is the host (rpg debug crew)\n\n" +
                            $"rpg debug payout 300\n  simulate a quota surplus of $300\n" +
                            $"rpg debug budget 500 [all|2]\n  add $500: your budget, everyone's or P2's\n" +
                            $"rpg debug xp 100 [all|2]\n  add 100 XP: you, everyone or P2\n" +
                            $"rpg debug as 2 buy stamina 3\n  a command for P2 (or all): buy (name) [n|max],\n  buy all, refund, rebuy, rebuy auto, build save\n" +
                            $"rpg debug endday\n  LethalRPG's end of a day: scrap, kill and\n  survival XP (the game's day goes on)\n" +
                            $"rpg debug crew\n  slot, client, key hash, version, profile, money\n" +
                            $"rpg debug gameover\n  simulate getting fired\n" +
                            $"rpg debug reset\n  reset the run (ignores settings)\n" +
                            $"rpg debug wipe\n  also wipe XP + unique skills\n" +
                            $"rpg debug restore\n  swap the upgrades with the save's backup (orbit)\n" +
                            $"  {SaveBackupLine()}\n" +
                            $"rpg buy all\n  max all upgrades for free (any player)\n";
                }
            }
            finally
            {
                // Only the words that define the action are journaled: three for budget and xp
                // ("xp 100 all"), two for payout ("payout 300") and one otherwise.
                if (ok && journalAfter) RunJournal.Debug(string.Join(" ", args.Take(sub == "budget" || sub == "xp" ? 3 : sub == "payout" ? 2 : 1)));
            }
        }

        // The players a budget/xp debug command targets; null on bad input, with the reason in 'error'.
        internal static List<PlayerControllerB> DebugTargets(string target, out string error)
        {
            error = null;
            // No target or "me" means the local player, the host itself.
            if (target == "" || target == "me") return new List<PlayerControllerB> { RpgState.LocalPlayer };
            if (target == "all")
            {
                var modded = RpgState.ModdedCrew();
                // "all" means every modded crew member; an empty list is an error rather than a
                // command that does nothing.
                if (modded.Count == 0) { error = "Nobody's LethalRPG profile is loaded yet."; return null; }
                return modded;
            }
            var player = PlayerInSlot(target, out error);
            return player != null ? new List<PlayerControllerB> { player } : null;
        }

        // null with 'error' set when the word is not a connected, loaded player slot.
        internal static PlayerControllerB PlayerInSlot(string word, out string error)
        {
            // Anything that is not a slot number stops here before players are looked up.
            int slot = SlotNumber(word);
            if (slot == 0) { error = $"'{word}' is not a player slot. Use all, or a slot like 2 (rpg debug crew lists them)."; return null; }
            var player = ConnectedInSlot(slot);
            error = player == null ? $"Nobody is in slot P{slot}. 'rpg debug crew' lists the players."
                : RpgState.KeyOf(player) == null ? $"P{slot} is still joining." : null;
            return error == null ? player : null;
        }

        // Slot number from "2" or "p2"; 0 when the word is not one.
        private static int SlotNumber(string word)
        {
            // A leading "p" is dropped. NumberStyles.None refuses signs and spaces, so "+2" and
            // "p-1" give 0, and "0" also gives 0. Input from ReadCommand is already lowercase, so
            // "P2" arrives as "p2".
            if (!int.TryParse(word.StartsWith("p", StringComparison.Ordinal) ? word.Substring(1) : word, NumberStyles.None, CultureInfo.InvariantCulture, out int slot) || slot < 1)
                return 0;
            return slot;
        }

        /// <summary>
        /// Slots are 1-based and playerClientId is 0-based, so slot 2 matches the player whose id
        /// is 1.
        /// </summary>
        private static PlayerControllerB ConnectedInSlot(int slot)
            => RpgState.ConnectedPlayers().FirstOrDefault(p => (int)p.playerClientId == slot - 1);

        // "rpg crew 2": one player.
        private static string CrewMemberInSlot(string word)
        {
            // Only the first failing check gives the error. In a 4-slot lobby, "7" reports "this
            // lobby has 4 (P1 to P4)" before any player is looked up.
            int slot = SlotNumber(word);
            int slots = RpgState.SlotCount();
            var player = slot > 0 ? ConnectedInSlot(slot) : null;
            string error = slot == 0
                ? $"'{word}' is not a player slot. Use a slot like 2 or p2 (rpg crew lists them)."
                : slot > slots ? $"P{slot} is not a player slot: this lobby has {slots} (P1 to P{slots})."
                : player == null ? $"Nobody is in slot P{slot}. 'rpg crew' lists the players."
                : RpgState.KeyOf(player) == null ? $"P{slot} is still joining."
                : !Reports.CrewPlayers().Contains(player) ? $"P{slot} ({player.playerUsername}) is not in the crew: without LethalRPG, with another version or still joining."
                : null;
            if (error == null) return $"CREW\n\n{Reports.CrewSlot(player)}\nAll players: rpg crew\n";
            // On any error the full crew page is shown below the message.
            return $"{error}\n\n{Reports.Crew()}";
        }

        /// <summary>
        /// Slot names in list order, joined with commas.
        /// </summary>
        private static string SlotNames(IEnumerable<PlayerControllerB> players)
            => string.Join(", ", players.Select(RpgState.SlotName));

        /// <summary>
        /// Matches the empty and "me" targets that DebugTargets maps to the local player.
        /// </summary>
        private static bool ForSelf(string target) => target == "" || target == "me";

        // 'ok' is true when the targets were valid and the budget was given.
        private static string DebugBudget(int amount, string target, out bool ok)
        {
            List<PlayerControllerB> players = DebugTargets(target, out string error);
            // ok is true as soon as the targets are valid; the amount itself was checked by the
            // caller.
            ok = players != null;
            if (!ok) return $"{error}\n";
            RpgSettings settings = RpgState.Settings;
            string scope;
            if (settings.TeamMode)
            {
                // In team mode the budget is given once, through the first target, so "all" does
                // not multiply the amount.
                RpgServer.GiveBudget(players[0], amount); // the shared account, whoever it names
                scope = "the team budget";
            }
            else
            {
                players.ForEach(player => RpgServer.GiveBudget(player, amount));
                // Wording follows the target: "your budget" for self, one slot name, or a list of
                // slot names.
                scope = ForSelf(target) ? "your budget" : players.Count == 1 ? $"the budget of {SlotNames(players)}" : $"the budgets of {SlotNames(players)}";
            }
            Plugin.Log.LogInfo($"DEBUG: budget {(amount > 0 ? "+" : "")}{amount} for {(settings.TeamMode ? "the team" : SlotNames(players))}");
            // The budget is still changed in group-credit mode; the note only says it is not used
            // there.
            string unusedNote = settings.Currency == CurrencyMode.GroupCredits ? " (unused: upgrades are paid with group credits)" : "";
            // A negative amount is reported as taken away: -200 gives "took $200 from".
            string done = amount > 0 ? $"added ${amount} to" : $"took ${-amount} from";
            return $"DEBUG: {done} {scope}{unusedNote}.\n\n{Overview(UpgradeCategory.Body)}";
        }

        private static string DebugXp(int amount, string target, out bool ok)
        {
            List<PlayerControllerB> players = DebugTargets(target, out string error);
            ok = players != null;
            if (!ok) return $"{error}\n";
            // Each target gets the full amount, tagged with the Debug XP source.
            players.ForEach(player => RpgServer.AddXp(player, amount, XpSource.Debug));
            string recipient = ForSelf(target) ? "" : $"{(players.Count == 1 ? " for " : " each for ")}{SlotNames(players)}";
            // XP is spent on skills, so the unique page is shown after it.
            return $"DEBUG: added {amount} XP{recipient}.\n\n{Overview(UpgradeCategory.Unique)}";
        }

        // "as" runs a command in the name of one player or of all players.
        private static string DebugAs(string[] args, out bool ok)
        {
            ok = false;
            // The first word must be a slot or "all"; an empty word or "me" is refused here.
            if (args.Length < 2 || ForSelf(args[0]))
                return $"Usage: rpg debug as (slot|all) (command)\ne.g. rpg debug as 2 buy stamina 3\nCommands: buy (name) [n|max], buy all, refund,\nrebuy, rebuy auto, build save\n";

            List<PlayerControllerB> players = DebugTargets(args[0], out string error);
            if (players == null) return $"{error}\n";

            var sb = new StringBuilder();
            foreach (PlayerControllerB player in players)
            {
                // Parsed once per player because "rebuy auto" depends on each player's own
                // AutoRebuy flag. A parse error returns at once, dropping the text of players
                // already handled.
                string request = DebugRequest(args.Skip(1).ToArray(), player, args[0], out string parseError);
                if (request == null) return $"{parseError}\n\n{Usage()}\n";
                sb.AppendLine(RunAs(player, request, out bool did));
                // ok becomes true if at least one player's request was done.
                ok |= did;
            }
            return sb.ToString();

            static string Usage() => "Usage: rpg debug as (slot|all) (command)\ne.g. rpg debug as 2 buy stamina 3\nCommands: buy (name) [n|max], buy all, refund,\nrebuy, rebuy auto, build save";
        }

        // Request for a player's own commands; null when the words are not one.
        internal static string DebugRequest(string[] words, PlayerControllerB player, string target, out string error)
        {
            error = null;
            // Case order matters. "buy all" comes before the general buy so "all" is not looked up
            // as an upgrade, and "rebuy" matches only as a single word.
            switch (words.Length > 0 ? words[0] : "")
            {
                case "buy" or "upgrade" when words.Length == 2 && words[1] == "all":
                    return "*all";
                case "refund" or "respec":
                    return "*refund";
                case "rebuy" when words.Length == 1:
                    return "*rebuy";
                case "build" when words.Length > 1 && words[1] == "save":
                    return "*savebuild";
                case "buy" or "upgrade":
                    if (words.Length == 1) { error = "Buy what? e.g. buy stamina 3"; return null; }
                    // The player's own wording, "max" count included.
                    if (!ParseBuy(words.Skip(1).ToArray(), $"rpg debug as {target} buy", out UpgradeDef buyDef, out int count, out error))
                        return null;
                    return RpgNetwork.BuyRequest(buyDef.Type, count);
            }
            // "rebuy auto" falls out of the switch because the rebuy case needs exactly one word.
            // It is handled here from this player's current flag.
            if (words.Length == 2 && words[0] == "rebuy" && words[1] == "auto")
                return RpgState.Settings.Wallet(RpgState.ProgressOf(player)).AutoRebuy ? "*autorebuy:0" : "*autorebuy:1";
            // A single word goes to the host as it is.
            if (words.Length == 1 && words[0].Length > 0) return words[0];
            error = $"Unknown command '{string.Join(" ", words)}'.";
            return null;
        }

        // The host runs a request in a player's name.
        internal static string RunAs(PlayerControllerB player, string request, out bool ok)
        {
            string reply;
            // The request is handled inside the "debug" scope of RunJournal.Via.
            using (RunJournal.Via("debug"))
            {
                ok = RpgServer.HandleRequest(player, request, out reply);
            }
            if (ok)
            {
                // Only a request that was done marks the network state dirty and is journaled,
                // under "as" and the player.
                RpgNetwork.MarkDirty();
                RunJournal.Debug("as " + request, player);
            }
            Plugin.Log.LogInfo($"DEBUG: the host ran '{request}' for {RpgState.LogName(player)}: {(ok ? "done" : "refused")}");
            // A reply that starts with "DEBUG: " loses that prefix, so the line does not read
            // "DEBUG as P2: DEBUG: ...".
            return $"DEBUG as {RpgState.SlotName(player)}: {(ok ? "" : "refused, ")}{(reply.StartsWith("DEBUG: ", StringComparison.Ordinal) ? reply.Substring("DEBUG: ".Length) : reply)}";
        }

        internal static string SaveBackupLine()
        {
            string description = RpgServer.DataBackupInfo();
            // With no backup description, "none yet" is shown in the debug help.
            return description != null ? $"Backup: {description}" : "Backup: none yet";
        }

        // Where a result belongs: the open skill menu's status line, a terminal page, or the HUD.
        public static void ShowPurchaseResult(bool ok, string message)
        {
            Terminal terminal = activeTerminal;
            // An open skill menu takes the result first.
            if (SkillMenu.IsOpen) { SkillMenu.ShowResult(ok, message); return; }
            // The terminal page is used only if the remembered terminal is still in use and the
            // local player is in the terminal menu; otherwise a HUD tip is shown, as a warning
            // when ok is false.
            if (terminal != null && terminal.terminalInUse && RpgState.LocalPlayer != null && RpgState.LocalPlayer.inTerminalMenu)
                terminal.LoadNewNode(ResultNode(ok, message));
            else if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("LethalRPG", message, !ok, false, "LC_Tip1");
        }

        // Starts the self-test on the host; its page is replaced once the run ends.
        private static TerminalNode SelfTestNode()
        {
            // Only the host starts a run. On a client the page is built from a null run and
            // nothing is stored.
            SelfTestRun run = RpgState.IsServer ? SelfTest.Start(SelfTestOrigin.Terminal) : null;
            var node = MakeNode(Reports.SelfTestPage(run));
            // The node is kept only while its run is still running.
            selfTestNode = run != null && run.Running ? node : null; // a run that already ended has nothing to reload
            return node;
        }

        // Shows the finished self-test on its page if still open, else in the skill menu or as a tip.
        internal static void ShowSelfTestEnd(SelfTestRun run)
        {
            Terminal terminal = activeTerminal;
            TerminalNode waiting = selfTestNode;
            // Cleared before the checks, so an ending run reloads a page at most once.
            selfTestNode = null;
            // The page is replaced only if the terminal still shows the very node the self-test
            // put up; any other page the player opened is left alone.
            if (waiting != null && terminal != null && terminal.terminalInUse
                && terminal.currentNode == waiting && RpgState.LocalPlayer != null && RpgState.LocalPlayer.inTerminalMenu)
            {
                terminal.LoadNewNode(MakeNode(Reports.SelfTestPage(run)));
                return;
            }
            // A run started automatically is not reported in the menu or as a tip.
            if (run.Origin == SelfTestOrigin.Auto) return; // a startup run nobody waits for
            bool ok = Reports.SelfTestAllOk(run);
            string summary = Reports.SelfTestSummary(run);
            if (SkillMenu.IsOpen)
            {
                SkillMenu.ShowResult(ok, $"Self-test: {summary}.");
                return;
            }
            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("LethalRPG self-test", $"{summary}. Details: rpg selftest", !ok, false, "LC_Tip1");
        }

        private static TerminalNode ResultNode(bool ok, string message)
            => MakeNode($"{(ok ? ">> " : "!! ")}{message}\n\n{lastPage()}");

        // Several matching upgrades are listed; otherwise suggestions are shown.
        private static string UnknownName(string name, string command, string after = "", bool commands = false, string rest = "")
        {
            // Several candidate names give a list to narrow down; otherwise Suggestions.For
            // supplies optional hints under the message.
            var matches = Upgrades.Candidates(name);
            if (matches.Count > 1) return $"'{name}' could be: {string.Join(", ", matches.Select(c => c.DisplayName))}. Type a bit more of the name.";
            string suggestions = Suggestions.For(name, command, after, commands, RpgState.Settings.DebugCommands, rest);
            return $"Unknown upgrade or command '{name}'." + (suggestions != null ? $"\n{suggestions}" : "");
        }

        // A page that clears the screen.
        private static TerminalNode MakeNode(string text)
        {
            // Every page is built fresh with clearPreviousText set, so it replaces the screen
            // instead of adding to it.
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            // A newline is always added after the text.
            node.displayText = text + "\n";
            node.clearPreviousText = true;
            node.maxCharactersToType = 50;
            node.terminalEvent = "";
            return node;
        }

        /// <summary>
        /// The line checked for in WithOtherPageEntry must stay "&gt;RPG" exactly for that check to
        /// find it.
        /// </summary>
        internal const string OtherPageEntry = ">RPG\nTo see and buy LethalRPG upgrades and skills.";
        /// <summary>
        /// Shown on the overview pages to newcomers.
        /// </summary>
        internal const string NewHere = "New here? rpg guide explains this ship.";

        // Adds ">RPG" to the terminal's built-in OTHER page.
        internal static void AddToOtherPage(Terminal terminal)
        {
            // Each step is null-checked, so a terminal without nodes or keywords only leads to the
            // log line below.
            var nodes = terminal != null ? terminal.terminalNodes : null;
            TerminalKeyword other = nodes != null && nodes.allKeywords != null
                ? nodes.allKeywords.FirstOrDefault(keyword => keyword != null && keyword.word == "other")
                : null;
            // The page is the specialKeywordResult of the keyword whose word is "other".
            TerminalNode otherPage = other != null ? other.specialKeywordResult : null;
            if (otherPage == null) { Plugin.Log.LogInfo("The terminal has no OTHER page; '>RPG' is not listed there."); return; }
            otherPage.displayText = WithOtherPageEntry(otherPage.displayText);
        }

        internal static string WithOtherPageEntry(string text)
        {
            // Leaves the text as it is when any line, trimmed, is already ">RPG", so repeated
            // calls add nothing; null becomes "".
            if ((text ?? "").Split('\n').Any(line => line.Trim() == ">RPG")) return text ?? "";
            // The entry goes after the trimmed text and the original trailing whitespace is put
            // back. "OTHER\n\n>FOO\n\n\n" becomes "OTHER\n\n>FOO\n\n" + entry + "\n\n\n". Trailing
            // whitespace with no newline is replaced by "\n\n", and empty text gives just the
            // entry and "\n\n".
            string trimmed = (text ?? "").TrimEnd();
            string trailing = (text ?? "").Substring(trimmed.Length);
            return trimmed + (trimmed.Length > 0 ? "\n\n" : "") + OtherPageEntry + (trailing.Contains("\n") ? trailing : "\n\n");
        }

        /// <summary>
        /// A fixed error page pointing to the log file.
        /// </summary>
        internal static TerminalNode ErrorNode() => MakeNode("!! LethalRPG error, see log (BepInEx/LogOutput.log).\n");
    }
}
