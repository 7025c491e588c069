/*
 * Defines the fixed table that ties each terminal command of the mod to the place where the same
 * action sits in the in-game interface. Each Feature in All names its main commands, accepted
 * alternative spellings, the tabs it appears on and its buttons. It also names its view method and
 * report sources, and carries a short German note on how command and screen correspond. Small
 * string arrays and note texts are declared once and assigned by reference to several entries, so
 * entries on one tab share one array object. Entries tagged FeatureGroup.Debug sit together at the
 * end and are the only ones that set Group.
 */
using System;

namespace LethalRPG
{
    /// <summary>
    /// Holds only static readonly data, built once by the type's static initialization; nothing
    /// here runs after that.
    /// </summary>
    internal static class Features
    {
        /// <summary>
        /// The default for every unset array field of Feature, so code reading an entry gets a
        /// zero-length array rather than null and can loop over Terminal, Variants, Tabs, Controls
        /// or Mapping without a null check.
        /// </summary>
        internal static readonly string[] None = Array.Empty<string>();
        /// <summary>
        /// Internal, unlike the tab arrays below, so other classes can reach these button labels
        /// directly; LIST and TREE are the toggle named in the tree entry's note.
        /// </summary>
        internal static readonly string[] Navigation = { "CANCEL", "LIST", "TREE" };
        /// <summary>
        /// The four upgrade tabs in order, assigned by reference to details, buy and buy.list, so
        /// an in-place edit of one element changes all three entries; the page entries each build
        /// their own one-tab array instead.
        /// </summary>
        private static readonly string[] UpgradeTabs = { "BODY", "TOOLS", "UNIQUE", "ULTIMATE" };
        /// <summary>
        /// One-tab arrays, each shared by every entry on that tab: Stats by stats, refund and both
        /// profile entries, CrewAndBuild by the crew, build and rebuy entries, Rules by info,
        /// report, selftest and every Debug-group entry.
        /// </summary>
        private static readonly string[] Stats = { "STATS" };
        private static readonly string[] CrewAndBuild = { "CREW & BUILD" };
        private static readonly string[] Rules = { "RULES" };
        /// <summary>
        /// Mapping notes are constants because several entries carry the identical text; Pages is
        /// shared by the four page entries, the ones below by the entries of their tab.
        /// </summary>
        private const string Pages = "Seiten ↔ Reiter BODY/TOOLS/UNIQUE/ULTIMATE";
        /// <summary>
        /// One note lists every terminal command served by the STATS tab, so stats, refund, profile
        /// and profile.restore all carry the whole list rather than only their own command.
        /// </summary>
        private const string StatsTab = "`rpg stats` + `rpg refund` + `rpg profile [restore n]` ↔ STATS (PROFILE-Kasten mit RESTORE)";
        /// <summary>
        /// Used by the crew, build and rebuy entries; crew.slot, build.save and rebuy.auto carry
        /// their own notes instead.
        /// </summary>
        private const string CrewTab = "`rpg crew/build/rebuy` ↔ CREW & BUILD";
        /// <summary>
        /// The first Mapping note of every entry on the Rules tab; selftest and most debug entries
        /// add a second, entry-specific note after it.
        /// </summary>
        private const string RulesTab = "`rpg info` + `rpg report` + `rpg debug …`/`rpg buy all` ↔ RULES";
        /// <summary>
        /// Shared second note of debug.budget, debug.xp and debug.as, the three entries whose
        /// commands take a player target: a slot, all, or me in their variants.
        /// </summary>
        private const string PlayerChoice = "Spielerauswahl für `budget|xp … [all|<Slot>]` und `as <Slot|all> …`";

        /// <summary>
        /// Terminal holds the main command forms and Variants the alternative spellings; in these
        /// patterns angle brackets mark a value to fill in, square brackets an optional part and a
        /// bar a choice, as in `rpg buy &lt;name&gt; [&lt;n&gt;|max]`. Omitted fields keep the
        /// Feature defaults: an empty string for View, Shows and Heading, the shared empty array
        /// otherwise. Heading is set only on buy.list. Shows lists report sources by name,
        /// comma-separated. Tree lists two tabs, the UpgradeTabs entries four, every other entry
        /// one.
        /// </summary>
        internal static readonly Feature[] All = new[]
        {
            new Feature { Key = "page.body", Terminal = new[] { "rpg" }, Variants = new[] { "rpg list", "rpg body", "skills" }, Tabs = new[] { "BODY" }, View = "DrawUpgrades", Shows = "Reports.PageUpgrades, Reports.PriceText", Mapping = new[] { Pages } },
            new Feature { Key = "page.tools", Terminal = new[] { "rpg tools" }, Variants = new[] { "rpg tool" }, Tabs = new[] { "TOOLS" }, View = "DrawUpgrades", Shows = "Reports.PageUpgrades, Reports.PriceText", Mapping = new[] { Pages } },
            new Feature { Key = "page.unique", Terminal = new[] { "rpg unique" }, Variants = new[] { "rpg uniques" }, Tabs = new[] { "UNIQUE" }, View = "DrawUpgrades", Shows = "Reports.PageUpgrades, Reports.PriceText", Mapping = new[] { Pages } },
            new Feature { Key = "page.ultimate", Terminal = new[] { "rpg ultimate" }, Variants = new[] { "rpg ult", "rpg ultimates" }, Tabs = new[] { "ULTIMATE" }, View = "DrawUpgrades", Shows = "Reports.PageUpgrades, Reports.PriceText", Mapping = new[] { Pages } },
            new Feature { Key = "tree", Terminal = new[] { "rpg tree" }, Tabs = new[] { "UNIQUE", "ULTIMATE" }, Controls = new[] { "<tree node>" }, View = "DrawTree", Shows = "Reports.SkillTree", Mapping = new[] { "`rpg tree` ↔ TREE auf UNIQUE/ULTIMATE (Umschalter LIST/TREE; ein Klick auf einen Knoten füllt den Infokasten mit LEARN)" } },
            new Feature { Key = "details", Terminal = new[] { "rpg <name>" }, Variants = new[] { "rpg info <name>", "rpg help <name>" }, Tabs = UpgradeTabs, View = "DrawDetails", Shows = "Reports.PriceDetail, Reports.ShortfallText, Reports.LimitedSkillNote, Reports.OffNote, Reports.CappedLevelNote, Upgrades.Prerequisites", Mapping = new[] { "`rpg <name>` ↔ Infokasten" } },
            new Feature { Key = "buy", Terminal = new[] { "rpg buy <name> [<n>|max]" }, Variants = new[] { "rpg upgrade <name> [<n>|max]" }, Tabs = UpgradeTabs, Controls = new[] { "BUY", "LEARN", "MAX" }, View = "DrawBuyButtons", Mapping = new[] { "`rpg buy … [n|max]` ↔ BUY/MAX" } },
            new Feature { Key = "buy.list", Terminal = new[] { "rpg buy" }, Variants = new[] { "rpg upgrade" }, Tabs = UpgradeTabs, View = "DrawDetails", Heading = "CAN BUY NOW", Shows = "Reports.CanBuyNow", Mapping = new[] { "`rpg buy` ohne Namen ↔ CAN BUY NOW im Infokasten (wenn die Maus auf keiner Zeile liegt)" } },
            new Feature { Key = "stats", Terminal = new[] { "rpg stats" }, Variants = new[] { "rpg stat", "rpg me" }, Tabs = Stats, View = "DrawStats", Shows = "Reports.StatsSummary", Mapping = new[] { StatsTab } },
            new Feature { Key = "refund", Terminal = new[] { "rpg refund" }, Variants = new[] { "rpg refund confirm", "rpg respec", "rpg respec confirm" }, Tabs = Stats, Controls = new[] { "RESPEC", "CONFIRM RESPEC" }, View = "DrawStats", Mapping = new[] { StatsTab } },
            new Feature { Key = "profile", Terminal = new[] { "rpg profile" }, Tabs = Stats, View = "DrawProfile", Shows = "Reports.ProfileState", Mapping = new[] { StatsTab } },
            new Feature { Key = "profile.restore", Terminal = new[] { "rpg profile restore <n>" }, Tabs = Stats, Controls = new[] { "RESTORE", "CONFIRM" }, View = "DrawProfile", Mapping = new[] { StatsTab } },
            new Feature { Key = "crew", Terminal = new[] { "rpg crew" }, Variants = new[] { "rpg team" }, Tabs = CrewAndBuild, View = "DrawCrewAndBuild", Shows = "Reports.CrewMember, Reports.CrewList", Mapping = new[] { CrewTab } },
            new Feature { Key = "crew.slot", Terminal = new[] { "rpg crew <slot>" }, Variants = new[] { "rpg team <slot>" }, Tabs = CrewAndBuild, Controls = new[] { "<crew line>" }, View = "DrawCrewLines", Shows = "Reports.CrewSlot", Mapping = new[] { "rpg crew <Slot> ↔ Knopf je Crew-Zeile ab 5 Spielern" } },
            new Feature { Key = "build", Terminal = new[] { "rpg build" }, Tabs = CrewAndBuild, View = "DrawCrewAndBuild", Shows = "Reports.Build", Mapping = new[] { CrewTab } },
            new Feature { Key = "build.save", Terminal = new[] { "rpg build save" }, Tabs = CrewAndBuild, Controls = new[] { "SAVE CURRENT BUILD" }, View = "DrawCrewAndBuild", Mapping = new[] { "SAVE CURRENT BUILD ↔ `rpg build save`" } },
            new Feature { Key = "rebuy", Terminal = new[] { "rpg rebuy" }, Tabs = CrewAndBuild, Controls = new[] { "REBUY NOW" }, View = "DrawCrewAndBuild", Mapping = new[] { CrewTab } },
            new Feature { Key = "rebuy.auto", Terminal = new[] { "rpg rebuy auto" }, Tabs = CrewAndBuild, Controls = new[] { "AUTO REBUY: ON", "AUTO REBUY: OFF" }, View = "DrawCrewAndBuild", Mapping = new[] { "AUTO REBUY ↔ `rpg rebuy auto`" } },
            new Feature { Key = "info", Terminal = new[] { "rpg info" }, Tabs = Rules, View = "DrawRules", Shows = "TerminalCommands.Info", Mapping = new[] { RulesTab } },
            new Feature { Key = "report", Terminal = new[] { "rpg report" }, Tabs = Rules, Controls = new[] { "WRITE BUG REPORT" }, View = "DrawRules", Mapping = new[] { RulesTab } },
            new Feature { Key = "selftest", Terminal = new[] { "rpg selftest" }, Tabs = Rules, Controls = new[] { "SELF-TEST" }, View = "DrawRules", Mapping = new[] { RulesTab, "SELF-TEST ↔ `rpg selftest`" } },
            new Feature { Key = "guide", Terminal = new[] { "rpg guide" }, Variants = new[] { "rpg start", "rpg tutorial", "rpg help" }, Tabs = new[] { "GUIDE" }, View = "DrawGuide", Shows = "Reports.Guide", Mapping = new[] { "`rpg guide` ↔ GUIDE" } },
            new Feature { Key = "buy.all", Terminal = new[] { "rpg buy all" }, Variants = new[] { "rpg upgrade all" }, Tabs = Rules, Controls = new[] { "MAX ALL" }, View = "DrawRules", Mapping = new[] { RulesTab }, Group = FeatureGroup.Debug },
            new Feature { Key = "debug", Terminal = new[] { "rpg debug" }, Tabs = Rules, View = "DrawRules", Shows = "TerminalCommands.SaveBackupLine", Mapping = new[] { RulesTab }, Group = FeatureGroup.Debug },
            new Feature { Key = "debug.payout", Terminal = new[] { "rpg debug payout <n>" }, Tabs = Rules, Controls = new[] { "PAYOUT $300" }, View = "DrawRules", Mapping = new[] { RulesTab, "PAYOUT ↔ `payout`" }, Group = FeatureGroup.Debug },
            new Feature { Key = "debug.budget", Terminal = new[] { "rpg debug budget <n> [all|<slot>]" }, Variants = new[] { "rpg debug budget <n> me" }, Tabs = Rules, Controls = new[] { "+$500 BUDGET" }, View = "DrawRules", Mapping = new[] { RulesTab, PlayerChoice }, Group = FeatureGroup.Debug },
            new Feature { Key = "debug.xp", Terminal = new[] { "rpg debug xp <n> [all|<slot>]" }, Variants = new[] { "rpg debug xp <n> me" }, Tabs = Rules, Controls = new[] { "+100 XP" }, View = "DrawRules", Mapping = new[] { RulesTab, PlayerChoice }, Group = FeatureGroup.Debug },
            new Feature { Key = "debug.as", Terminal = new[] { "rpg debug as <slot>|all <command>" }, Variants = new[] { "rpg debug as <slot>|all buy <name> [<n>|max]", "rpg debug as <slot>|all upgrade <name> [<n>|max]", "rpg debug as <slot>|all buy all", "rpg debug as <slot>|all refund", "rpg debug as <slot>|all respec", "rpg debug as <slot>|all rebuy [auto]", "rpg debug as <slot>|all build save" }, Tabs = Rules, Controls = new[] { "YOU", "P<slot>", "ALL" }, View = "DrawDebugTargets", Mapping = new[] { RulesTab, PlayerChoice }, Group = FeatureGroup.Debug },
            new Feature { Key = "debug.endday", Terminal = new[] { "rpg debug endday" }, Tabs = Rules, Controls = new[] { "END DAY" }, View = "DrawRules", Mapping = new[] { RulesTab, "END DAY ↔ `endday`" }, Group = FeatureGroup.Debug },
            new Feature { Key = "debug.crew", Terminal = new[] { "rpg debug crew" }, Tabs = Rules, Controls = new[] { "CREW STATE", "HIDE CREW" }, View = "DrawRules", Mapping = new[] { RulesTab, "CREW STATE ↔ `crew`" }, Group = FeatureGroup.Debug },
            new Feature { Key = "debug.gameover", Terminal = new[] { "rpg debug gameover" }, Tabs = Rules, Controls = new[] { "GAME OVER", "CONFIRM GAME OVER" }, View = "DrawRules", Mapping = new[] { RulesTab, "GAME OVER/RESET RUN/WIPE ALL ↔ `gameover`/`reset`/`wipe`" }, Group = FeatureGroup.Debug },
            new Feature { Key = "debug.reset", Terminal = new[] { "rpg debug reset" }, Tabs = Rules, Controls = new[] { "RESET RUN", "CONFIRM RESET" }, View = "DrawRules", Mapping = new[] { RulesTab, "GAME OVER/RESET RUN/WIPE ALL ↔ `gameover`/`reset`/`wipe`" }, Group = FeatureGroup.Debug },
            new Feature { Key = "debug.wipe", Terminal = new[] { "rpg debug wipe" }, Tabs = Rules, Controls = new[] { "WIPE ALL", "CONFIRM WIPE" }, View = "DrawRules", Mapping = new[] { RulesTab, "GAME OVER/RESET RUN/WIPE ALL ↔ `gameover`/`reset`/`wipe`" }, Group = FeatureGroup.Debug },
            new Feature { Key = "debug.restore", Terminal = new[] { "rpg debug restore" }, Tabs = Rules, Controls = new[] { "RESTORE SAVE", "CONFIRM RESTORE" }, View = "DrawRules", Mapping = new[] { RulesTab, "RESTORE SAVE ↔ `restore`" }, Group = FeatureGroup.Debug },
        };
    }
}
