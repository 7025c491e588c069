/*
 * Builds every piece of text the mod shows: the bug report, stats, crew and profile pages, buy
 * lists, the step-by-step guide, the ship facts and chat line, the progress-scope sentences, the
 * self-test pages and the skill tree. Values are read from RpgState and RpgSettings on each call,
 * and the text is shaped to the 51-column terminal by Wrap, AppendWrapped and Table. BlockedReason
 * decides what a player may buy. AffordableDefs, CanBuyNow, NextStep and the tree's nodes all
 * build on it, so a change to its checks changes every one of those pages. Two pieces of state
 * live across calls: the cached terminal and the set of seen player names. NoteNames must run
 * while players are connected so that a later report can still strip their names, and ResetSession
 * clears both for the next session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalRPG;

internal static class Reports
{
    /// <summary>The terminal's line width in columns.</summary>
    public const int TerminalWidth = 51;

    /// <summary>
    /// Cached by GroupCredits on its first lookup; ResetSession sets it back to null so a new
    /// session searches the scene again instead of reading an object from the last one.
    /// </summary>
    internal static Terminal terminal;
    /// <summary>What BlockedReason says when the money does not reach the price.</summary>
    public const string NotEnoughMoney = "not enough money";
    /// <summary>What BlockedReason says when the XP does not reach the price.</summary>
    public const string NotEnoughXp = "not enough XP";
    /// <summary>A skill this ship takes out of the players' own profiles: it works, it cannot be learned here.</summary>
    public const string ProfileOnly = "profile only";

    /// <summary>The first section of `rpg buy` and of the menu's BUY tab: what this player can learn or buy right now.</summary>
    public const string CanBuyNowTitle = "CAN BUY NOW";
    /// <summary>How many cheapest upgrades the terminal and the menu show before 'and n more'.</summary>
    public const int CanBuyNowMost = 6;
    /// <summary>The page's one sentence when nothing is affordable.</summary>
    public const string NothingToBuy = "Nothing you can buy right now.";
    /// <summary>
    /// The whole BUY answer when the player is off the ship: CanBuyNow stores it as the note and
    /// fills no entries, and CanBuyNowPage then prints it without a next step.
    /// </summary>
    public const string BuyOnShip = "Buying works on the ship.";

    /// <summary>Above the three lines 'rpg profile' gives of the profile's own backups.</summary>
    public const string BackupsTitle = "BACKUPS (made before your profile shrinks)";

    /// <summary>What every way of restoring a backup says: the profile you replace becomes backup 1.</summary>
    public const string RestoreNote = "The profile you replace becomes backup 1. A restored backup is used from the next lobby you join; until then this session is not saved to your profile.";

    /// <summary>From this many players 'rpg crew' shows one table row per player instead of a block each.</summary>
    public const int CompactCrewFrom = 5;

    /// <summary>Marks a name too long for its column.</summary>
    private const char Shortened = '~';

    /// <summary>Keeps two words together on one wrapped terminal line.</summary>
    internal const char KeptSpace = '\u00A0';

    /// <summary>Where the continuation lines of a numbered guide line start.</summary>
    internal const int GuideIndent = 3;

    internal const int ShipLabelWidth = 10;

    /// <summary>The longest ship line; notes that do not fit are dropped.</summary>
    internal const int ShipLineMax = 140;

    /// <summary>The client's answer while its host's data is still in flight: the menu says this instead of staying empty.</summary>
    internal const string WaitingForHost = "Waiting for the host's LethalRPG data. Try again in a moment.";

    /// <summary>Title of the text that says where progress is kept on this ship.</summary>
    internal const string ScopeNoticeHeader = "Progress on this ship";

    /// <summary>Under skills that the ownership scope left with their players' own profiles.</summary>
    internal const string FromProfileNote = "Comes from your profile on this ship: it works here, but cannot be learned or reset here.";

    /// <summary>Everything before a check message, aligned in one column (the same on the client and the host).</summary>
    internal const int SelfTestColumn = 22;
    /// <summary>
    /// Width the self-test lines wrap to, narrower than TerminalWidth so the same lines fit both
    /// the menu page and the terminal.
    /// </summary>
    internal const int SelfTestWidth = 50;
    /// <summary>
    /// Per player, SelfTestDiffLines lists this many differences and then adds one 'and n more'
    /// line; with 9 differences that is 6 lines plus 'and 3 more'.
    /// </summary>
    internal const int SelfTestMostDiffs = 6;
    internal const string SelfTestNote =
        "Compares every player's LethalRPG with the host's ('rpg selftest').";
    internal const string SelfTestClientNote =
        "Checks this PC; only the host can compare every player ('rpg selftest').";

    /// <summary>
    /// Holds a line break, so once the page lines are joined with '\n' it shows as two lines; it is
    /// printed only under a finished run with more than one player where every player answered OK.
    /// </summary>
    private const string SelfTestCompared =
        "Compared: version, state, settings, data,\nlevels, slots, HP, speeds and patches.";

    /// <summary>Shown instead of the tree when the host uses no prerequisites.</summary>
    internal const string TreeOffText =
        "No skill tree on this ship: the host has RequirePrerequisites off, so every skill can be learned without other upgrades.";

    /// <summary>
    /// TreePage prints these legends; the marks match TreeBlock, which appends '*' to an Owned
    /// node, '!' to a Learnable node and ' (+Name)' to a node that also needs a skill from another
    /// column.
    /// </summary>
    internal const string TreeLegend = "* owned  ! can learn now  (+X) also needs skill X";
    internal const string TreeLevelLegend = "2/4 = your level; 3 Skill = Skill needs level 3";
    internal const string TreeNoLevelLegend = "- = no level needed (that upgrade is off)";
    internal const string TreePageHint = "Skill tree: rpg tree";

    // ---- Settings summary (RULES page, bug report) -----------------------

    public static string RulesSummary(RpgSettings settings)
    {
        // The money part of the summary. Under SurplusShare it reads, for example, 'SurplusShare
        // 25% ByContribution'. Under GroupCredits a positive PriceShareCap of 3 gives
        // 'GroupCredits SplitUpgradePrices (PriceShareCap 3)', a cap of 0 or below drops the cap,
        // and with SplitUpgradePrices off only 'GroupCredits' is left.
        var team = (settings.Currency == CurrencyMode.SurplusShare
            ? $"SurplusShare {settings.SurplusSharePercent}% {settings.Split}"
            : "GroupCredits" + (!settings.SplitUpgradePrices ? ""
                : settings.PriceShareCap > 0 ? $" SplitUpgradePrices (PriceShareCap {settings.PriceShareCap})"
                : " SplitUpgradePrices"));
        // Enum values print by name. The progress part is added only when ProgressScope is not
        // Profile, and its SaveScopedSkills value in parentheses only when that value is not Both;
        // the overlap and debug flags are added only when they are set.
        return $"{team}, {settings.Ownership}, skills {settings.UniqueCurrency}, {settings.Difficulty}/{settings.Balancing}"
            + (settings.ProgressScope == ProgressScope.Profile ? ""
                : ", progress per save" + (settings.SaveScopedSkills == SaveScopedSkills.Both ? ""
                    : $" ({settings.SaveScopedSkills})"))
            + (settings.OverlapPolicy == OverlapPolicy.PreferOtherMod ? ", PreferOtherMod" : "")
            + (settings.DebugCommands ? ", DebugCommands" : "");
    }

    /// <summary>
    /// '&gt;&gt; ' opens the message when writing the report worked and '!! ' when it failed; the
    /// note about the file's contents always follows.
    /// </summary>
    public static string BugReportPage(bool ok, string message) =>
        "BUG REPORT\n\n"
        + (ok ? ">> " : "!! ") + message
        + "\n\n"
        + BugReportNote + "\n";

    /// <summary>What the bug report page says about the report file.</summary>
    public const string BugReportNote =
        "It holds versions, settings, other mods, errors and LethalRPG's last log lines. Players appear only as P1, P2, ... without names or Steam IDs. Attach the file, or paste the text, when you report a bug.";

    /// <summary>
    /// Writes the sections in a fixed order: versions, session, settings, problems, players,
    /// self-test, plugins and the log. The session and the four following sections run inside
    /// AppendPart; the headings, the version lines and the log are written directly.
    /// </summary>
    public static string Diagnostics()
    {
        var settings = RpgState.Settings;
        var host = RpgState.IsServer;
        var report = new StringBuilder();
        report.AppendLine("LETHALRPG BUG REPORT");
        // A fixed pattern and the invariant culture, so the time stamp reads the same whatever
        // locale the PC uses.
        report.AppendLine("Written " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            + ". Players appear as P1, P2, ... (their slot, P1 is the host) with a short hash of their identity, never by name or Steam ID.");
        report.AppendLine();
        report.AppendLine("VERSIONS");
        report.AppendLine($"LethalRPG {Plugin.Version}, protocol {RpgNetwork.Protocol}");
        report.AppendLine($"Lethal Company {SessionLog.GameVersionText()} (LethalRPG needs v{SessionLog.MinGameVersion}+, tested on v{SessionLog.TestedGameVersion})");
        report.AppendLine("BepInEx " + SessionLog.BepInExVersion());
        // Only a client adds this line; on the host its own version above already is the host's.
        if (!host) report.AppendLine("Host: " + RpgNetwork.HostVersionText());
        report.AppendLine();
        report.AppendLine("SESSION");
        AppendPart(report, () =>
        {
            report.AppendLine(SessionLog.Situation());
            report.AppendLine("Rules: " + RulesSummary(settings)
                + (settings.TeamMode != (settings.Ownership == UpgradeOwnership.Team) // a host request in flight
                    ? " (upgrades are still " + (settings.TeamMode ? "Team" : "Individual") + " until the ship is started)"
                    : ""));
            report.AppendLine($"Rules preset: {RulesPresets.Matching(settings)} (from the values)");
            report.AppendLine(ProgressSessionLine(settings, RpgState.Data));
            // ProfileState can return two lines (a test profile adds one), so its line breaks
            // become '; ' to keep the profile on one report line.
            report.AppendLine("Profile: " + ProfileState().Replace("\n", "; "));
            // The save's backup line is written only when this PC is the server and the game's
            // network manager says it is hosting.
            if (host && GameNetworkManager.Instance != null && GameNetworkManager.Instance.isHostingGame)
                report.AppendLine("Save: " + TerminalCommands.SaveBackupLine());
        });
        report.AppendLine();
        AppendPart(report, () => AppendSettings(report, settings, host));
        report.AppendLine();
        AppendPart(report, () => AppendProblems(report, settings, host));
        report.AppendLine();
        AppendPart(report, () => AppendPlayers(report, host));
        report.AppendLine();
        // The self-test section is built as a list by SelfTestReport and copied line by line.
        AppendPart(report, () => { SelfTestReport(host).ForEach(line => report.AppendLine(line)); });
        report.AppendLine();
        AppendPart(report, () =>
        {
            var plugins = Compat.Plugins();
            report.AppendLine($"PLUGINS ({plugins.Count})");
            foreach (var plugin in plugins) report.AppendLine(plugin);
        });
        report.AppendLine();
        // The last log lines are added after every other part, outside AppendPart, so they are
        // written even when one of the parts above failed.
        var lines = SessionLog.Lines();
        report.AppendLine($"LOG (LethalRPG's last {lines.Count} lines)");
        foreach (var line in lines) report.AppendLine(line);

        // Anonymizing the finished text rather than each part means names in any section, the log
        // lines included, are replaced by one pass.
        return Anonymize(report.ToString());
    }

    /// <summary>A part that throws must not take the whole report with it.</summary>
    private static void AppendPart(StringBuilder report, Action part)
    {
        // Any exception is caught and written as one line naming its type and message; lines the
        // part appended before throwing stay in the report.
        try { part(); }
        catch (Exception e) { report.AppendLine($"(this part failed: {e.GetType().Name}: {e.Message})"); }
    }

    /// <summary>The settings in effect, this PC's changed config entries and, on a client, where its own rules differ from the host's.</summary>
    private static void AppendSettings(StringBuilder report, RpgSettings settings, bool host)
    {
        report.AppendLine(host ? "SETTINGS IN EFFECT (this host's)" : "SETTINGS IN EFFECT (the host's)");
        // SettingValues renames per-upgrade values to 'Id.Property', so the keys with a dot are
        // the per-upgrade entries; only the top-level settings are listed here.
        foreach (var value in SettingValues(settings).Where(v => !v.Key.Contains(".")))
            report.AppendLine(value.Key + " = " + value.Value);
        var overlap = Compat.OverlapLine(settings);
        if (overlap != null) report.AppendLine(overlap);

        report.AppendLine();
        report.AppendLine("CONFIG OF THIS PC (entries that differ from their defaults)");
        // Every entry of the config file that holds the Currency entry is compared with its
        // default using Equals on the boxed values; sorting by section, then key, ordinally keeps
        // the list in the same order on every PC.
        var file = Plugin.Cfg.Currency.ConfigFile;
        var changes = file.Keys.Select(key => file[key])
            .Where(entry => !Equals(entry.BoxedValue, entry.DefaultValue))
            .OrderBy(entry => entry.Definition.Section, StringComparer.Ordinal)
            .ThenBy(entry => entry.Definition.Key, StringComparer.Ordinal).ToList();
        foreach (var entry in changes)
            report.AppendLine($"[{entry.Definition.Section}] {entry.Definition.Key} = {ConfigText(entry.BoxedValue)} (default {ConfigText(entry.DefaultValue)})"
                + (Plugin.Cfg.DecidedByPreset(entry) ? " (RulesPreset decides)" : ""));
        if (changes.Count == 0) report.AppendLine("none");

        // The host stops here: its own rules are the settings in effect, so there is nothing to
        // compare them with.
        if (host)
            return;

        report.AppendLine();
        report.AppendLine("THIS PC'S OWN RULES WHERE THEY DIFFER FROM THE HOST'S (the host's apply)");
        // Before the first sync a client has nothing to compare its rules with, and says so.
        if (RpgState.SyncedSettings == null) { report.AppendLine("no sync from the host yet"); return; }
        var theirs = SettingValues(RpgState.SyncedSettings).ToDictionary(v => v.Key, v => v.Value);
        var differ = 0;
        // The local config converted to settings is compared key by key with the host's synced
        // values; InventoryBlockedBy and every per-upgrade DisabledBy key are left out of the
        // comparison.
        foreach (var mine in SettingValues(Plugin.Cfg.ToSettings())
            .Where(v => v.Key != "InventoryBlockedBy" && !v.Key.EndsWith(".DisabledBy", StringComparison.Ordinal)))
        {
            // An equal value under the same key is skipped; a key the host did not send leaves
            // value null, and the line shows '-' for the host.
            if (theirs.TryGetValue(mine.Key, out var value) && value == mine.Value) continue;
            report.AppendLine(mine.Key + ": host " + (value ?? "-") + ", this PC " + mine.Value);
            differ++;
        }
        if (differ == 0) report.AppendLine("none");
    }

    /// <summary>Invariant, or the report file gets the PC's locale.</summary>
    private static string ConfigText(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

    /// <summary>Every setting under its wire name so the host and this PC compare line by line.
    /// Upgrades[n] is the definition's Id.</summary>
    internal static List<KeyValuePair<string, string>> SettingValues(RpgSettings settings)
    {
        // Serializes with the wire contract resolver and string enum values, so each value is
        // named and printed the way it is sent; every leaf JValue becomes one pair keyed by its
        // JSON path.
        var serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = RpgJson.Wire.ContractResolver,
            Converters = { new StringEnumConverter() },
        });
        var values = new List<KeyValuePair<string, string>>();
        foreach (var value in JObject.FromObject(settings, serializer)
            .Descendants().OfType<JValue>())
        {
            var name = value.Path;
            // Turns an array path into a readable key: 'Upgrades[3].MaxLevel' becomes
            // Upgrades.All[3].Id followed by '.MaxLevel', and an index past the end of
            // Upgrades.All gives 'upgrade3.MaxLevel'. JSON nulls print as 'none'.
            var upgrade = UpgradePath.Match(name);
            if (upgrade.Success)
            {
                var number = int.Parse(upgrade.Groups[1].Value, CultureInfo.InvariantCulture);
                name = (number < Upgrades.All.Length ? Upgrades.All[number].Id : $"upgrade{number}")
                    + "." + upgrade.Groups[2].Value;
            }
            values.Add(new KeyValuePair<string, string>(name,
                value.Type == JTokenType.Null ? "none" : ConfigText(value.Value)));
        }
        return values;
    }

    /// <summary>One line per skill whose patches or fallbacks degraded.</summary>
    internal static List<string> DegradedSkillLines()
    {
        // DegradedSkills is keyed by a (skill, method) pair; the notes are grouped per skill,
        // skills are ordered by their key, and each skill's notes are ordered by method name
        // ordinally and joined with '; '.
        return Plugin.DegradedSkills.GroupBy(entry => entry.Key.Item1).OrderBy(skill => skill.Key)
            .Select(skill => Upgrades.Get(skill.Key).DisplayName + " may not work fully: "
                + string.Join("; ", skill.OrderBy(entry => entry.Key.Item2, StringComparer.Ordinal)
                    .Select(entry => entry.Value)))
            .ToList();
    }

    /// <summary>Other mods patching the methods behind the problems.</summary>
    internal static List<string> OtherModLines()
    {
        // A SortedSet removes duplicates and keeps the methods in ordinal order. It takes the
        // degraded skills' methods that are not in FailedPatches, plus every method of each failed
        // patch group.
        var methods = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var entry in Plugin.DegradedSkills.Keys)
            if (!Plugin.FailedPatches.Contains(entry.Item2)) methods.Add(entry.Item2);
        foreach (var group in Plugin.FailedPatchMethods.Values) methods.UnionWith(group);
        return methods.Select(method =>
        {
            var owners = Compat.OtherOwners(method);
            return owners != null && owners.Count > 0
                ? "Other mods patching " + method + ": " + string.Join(", ", owners)
                : "No other mod patches " + method;
        }).ToList();
    }

    /// <summary>
    /// Gathers every problem from the patches, guards, versions, inventory, profile, save and
    /// network into one list, and prints 'none found' when the list is empty.
    /// </summary>
    private static void AppendProblems(StringBuilder report, RpgSettings settings, bool host)
    {
        report.AppendLine("PROBLEMS");
        var lines = new List<string>();
        if (Plugin.FailedPatches.Count > 0)
            lines.Add("Patch groups that failed to load: " + string.Join(", ", Plugin.FailedPatches));
        lines.AddRange(DegradedSkillLines());
        lines.AddRange(OtherModLines());
        lines.AddRange(Guard.Report());
        var versionNote = SessionLog.GameVersionNote();
        if (versionNote != null) lines.Add(versionNote);
        if (settings.InventoryBlockedBy != null)
        {
            // A client cannot tell where the blocking mod runs; the host says 'on the host' when
            // it finds a blocker itself, and otherwise points at a client.
            var anyPc = !host ? "on the host's or a player's PC"
                : Compat.HostInventoryBlocker() != null ? "on the host" : "on a client's PC, see PLAYERS";
            lines.Add($"Inventory upgrade off for everyone: {settings.InventoryBlockedBy} manages the slots ({anyPc}).");
        }
        if (!host && Compat.InventoryConflict != null)
            lines.Add($"On this PC {Compat.InventoryConflict} manages the inventory slots.");
        var profile = LocalProfile.Problem();
        if (profile != null) lines.Add("Profile: " + profile);
        // The save, sync-size and undelivered-state checks are made only on the host; on a client
        // their values stay null or empty and add nothing.
        var saveProblem = host ? RpgServer.SaveProblem() : null;
        if (saveProblem != null) lines.Add("Upgrades in the save: " + saveProblem);
        var syncProblem = host ? RpgNetwork.SyncSizeProblem() : null;
        if (syncProblem != null) lines.Add(syncProblem);
        var transportProblem = RpgNetwork.GzipProblem();
        if (transportProblem != null) lines.Add(transportProblem);
        var versionDiff = host ? null : RpgNetwork.VersionNote();
        if (versionDiff != null) lines.Add(versionDiff);
        // On a client this iterates an empty list. Each client the host could not deliver to is
        // named by its slot when a player object exists, or by its raw client id.
        foreach (var (clientId, parts) in host ? RpgNetwork.Undelivered() : new List<(ulong, string)>())
        {
            var player = RpgState.PlayerForClient(clientId);
            lines.Add("States do not get through to " + (player != null ? RpgState.SlotName(player) : $"client {clientId}")
                + ": " + parts + "; the host refuses its requests until it takes one.");
        }
        foreach (var line in lines.DefaultIfEmpty("none found"))
            report.AppendLine(line);
    }

    private static void AppendPlayers(StringBuilder report, bool host)
    {
        report.AppendLine(host ? "PLAYERS (as the host sees them)" : "PLAYERS (as this client sees them)");
        var local = RpgState.LocalPlayer;
        // Players are listed by playerClientId so the order matches the slots.
        foreach (var player in RpgState.ConnectedPlayers().OrderBy(p => p.playerClientId))
        {
            var key = RpgState.KeyOf(player);
            var progress = key != null && RpgState.Data.Players.TryGetValue(key, out var found) ? found : null;
            // The host knows every player's version. A client knows its own and the host's; the
            // host is the player whose client id is 0, and anyone else's version reads as known
            // only to the host.
            var version = host ? RpgServer.VersionText(player)
                : player == local ? "LethalRPG " + Plugin.Version
                : RpgState.ClientIdOf(player) == 0UL ? "host, " + RpgNetwork.HostVersionText()
                : "version known to the host";
            System.Collections.Generic.List<string> parts;
            if (host)
            {
                // Delivery details exist only on the host, and only for a player with a client id;
                // a client adds a state part for its own line alone.
                parts = RpgState.ClientIdOf(player) is { } clientId
                    ? RpgNetwork.DeliveryParts(clientId, true) : new System.Collections.Generic.List<string>();
            }
            else
                parts = player == local ? new System.Collections.Generic.List<string> { RpgNetwork.OwnStateText() }
                    : new System.Collections.Generic.List<string>(); // delivery is only known where the states arrive
            report.AppendLine($"{RpgState.SlotName(player)}  key {(key == null ? "none yet" : RpgState.ShortKey(key))}"
                + (player == local ? " (this PC)" : "") + $"  {version}, {ProfileText(player, progress)}"
                + string.Concat(parts.Select(s => ", " + s)));
            var slots = ItemSlotsParts(player);
            if (slots.Count > 0) report.AppendLine("    " + string.Join(" ", slots));
        }
        // On a client this is the host's save as far as it knows it, not what the host keeps on disk
        report.AppendLine($"{(host ? "Records in this save" : "Records sent by the host")}: {RpgState.Data.Players.Count}");
    }

    // ---- Names ------------------------------------------------------------

    /// <summary>Every player's name this PC has seen so far, so 'rpg report' can strip them out afterwards.</summary>
    private static readonly HashSet<string> seenNames = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Remember the names in the lobby so a later report can still strip them.</summary>
    internal static void NoteNames()
    {
        // Only usernames that are not blank are kept, compared ordinally, so spellings that differ
        // in case are kept as separate names; ResetSession empties the set.
        foreach (var player in RpgState.ConnectedPlayers())
            if (player != null && !string.IsNullOrWhiteSpace(player.playerUsername)) seenNames.Add(player.playerUsername);
    }

    /// <summary>
    /// Replaces in three passes: ID numbers, the account folder in paths, then every known name.
    /// The names are escaped and joined into one alternation, and the lookarounds demand that no
    /// letter or digit sit on either side, so 'Abc' inside 'Abcdef' is not replaced while 'Abc,'
    /// is.
    /// </summary>
    internal static string Anonymize(string text)
    {
        // Seven fixed digits followed by exactly ten more; the lookarounds stop a match inside a
        // longer run of digits.
        text = SteamId.Replace(text, "<steam id>");
        // The 'folder' group keeps the drive and the Users, home or Documents and Settings part
        // and replaces only the next path segment, so 'C:\Users\xyz\game' becomes
        // 'C:\Users\<user>\game'.
        text = UserFolder.Replace(text, "${folder}<user>");
        var names = KnownNames();
        // Without names the text is returned as it is; an empty alternation would match the empty
        // string between characters.
        if (names.Count == 0) return text;
        var alternation = string.Join("|", names.Select(Regex.Escape));
        return Regex.Replace(text, @"(?<![\p{L}\p{N}])(?:" + alternation + @")(?![\p{L}\p{N}])", "<name>");
    }

    private static List<string> KnownNames()
    {
        // Gathers names from the round's player scripts, the save records or the seen names, the
        // local game username and the system account name.
        var names = new List<string>();
        var round = StartOfRound.Instance;
        if (round != null && round.allPlayerScripts != null)
            names.AddRange(round.allPlayerScripts.Where(p => p != null).Select(p => p.playerUsername));
        // Everyone this PC has seen in the save: a client without a player object only knows them from the saved progress
        names.AddRange(RpgState.IsServer
            ? RpgState.Data.Players.Values.Select(p => p.Name)
            : (IEnumerable<string>)seenNames);
        if (GameNetworkManager.Instance != null) names.Add(GameNetworkManager.Instance.username);
        // Reading the account name can throw, and the report is still written without it.
        try { names.Add(Environment.UserName); } // a Windows account name sits in some of these paths too
        catch (Exception) { }
        // Names are trimmed; blank ones, names shorter than three characters and the game's
        // default 'Player' or 'Player #n' names are dropped, then duplicates. Longest first
        // matters because the regex tries alternatives in order: with 'Abc' and 'Abcdef', 'Abcdef'
        // is tried first and replaced whole.
        return names
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Where(n => n.Length >= 3 && !DefaultName.IsMatch(n))
            .Distinct()
            .OrderByDescending(n => n.Length) // longer names first, so the longest name wins the match
            .ToList();
    }

    /// <summary>
    /// Matches a per-upgrade path such as 'Upgrades[3].MaxLevel': group 1 is the index and group 2
    /// the property.
    /// </summary>
    private static readonly Regex UpgradePath = new Regex(@"^Upgrades\[(\d+)\]\.(.+)$");
    private static readonly Regex SteamId = new Regex(@"(?<!\d)7656119\d{10}(?!\d)");
    private static readonly Regex UserFolder = new Regex(@"(?<folder>(?:[A-Za-z]:)?[\\/]+(?:Users|home|Documents and Settings)[\\/]+)[^\\/\r\n""'<>|:*?]+", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches 'Player' alone or followed by ' #' and digits, such as 'Player #2'; these names are
    /// never replaced.
    /// </summary>
    private static readonly Regex DefaultName = new Regex(@"^Player( #\d+)?$");


    /// <summary>
    /// Looks the terminal up in the scene only while no terminal is cached; with no terminal found
    /// it reports 0 credits.
    /// </summary>
    public static int GroupCredits()
    {
        if (terminal == null)
            terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        return terminal != null ? terminal.groupCredits : 0;
    }

    // ---- Money and upgrades ------------------------------------------------

    /// <summary>The name the enemy's scan node shows, else its enemy type's name.</summary>
    public static string EnemyName(EnemyAI enemy)
    {
        // Inactive children are searched too, so a scan node that is switched off still gives the
        // name; a blank header falls back to the enemy type's name and then to 'monster'.
        var scan = enemy.GetComponentInChildren<ScanNodeProperties>(true);
        if (scan != null && !string.IsNullOrWhiteSpace(scan.headerText)) return scan.headerText;
        var type = enemy.enemyType != null ? enemy.enemyType.enemyName : null;
        return string.IsNullOrWhiteSpace(type) ? "monster" : type;
    }

    /// <summary>How a cause of death reads in the notices.</summary>
    internal static readonly Dictionary<CauseOfDeath, string> CauseWords = new Dictionary<CauseOfDeath, string>
    {
        [CauseOfDeath.Unknown] = "lethal damage", [CauseOfDeath.Bludgeoning] = "a blow", [CauseOfDeath.Gravity] = "a fall",
        [CauseOfDeath.Blast] = "an explosion", [CauseOfDeath.Strangulation] = "strangling", [CauseOfDeath.Suffocation] = "suffocation",
        [CauseOfDeath.Mauling] = "a mauling", [CauseOfDeath.Gunshots] = "gunshots", [CauseOfDeath.Crushing] = "crushing",
        [CauseOfDeath.Drowning] = "drowning", [CauseOfDeath.Abandoned] = "lethal damage", [CauseOfDeath.Electrocution] = "electrocution",
        [CauseOfDeath.Kicking] = "a kick", [CauseOfDeath.Burning] = "burning", [CauseOfDeath.Stabbing] = "a stab",
        [CauseOfDeath.Fan] = "a fan", [CauseOfDeath.Inertia] = "a crash", [CauseOfDeath.Snipping] = "snipping",
        [CauseOfDeath.Scratching] = "scratching"
    };

    /// <summary>
    /// Causes without an entry print their enum name in lower case, with underscores turned into
    /// spaces.
    /// </summary>
    public static string CauseText(CauseOfDeath cause) =>
        CauseWords.TryGetValue(cause, out var text) ? text : cause.ToString().ToLowerInvariant().Replace('_', ' ');

    /// <summary>
    /// Under GroupCredits every player's money is the shared credits; otherwise it is the budget of
    /// the wallet RpgSettings.Wallet picks for this player's progress.
    /// </summary>
    public static int Money(PlayerProgress progress) =>
        RpgState.Settings.Currency == CurrencyMode.GroupCredits ? GroupCredits()
            : RpgState.Settings.Wallet(progress).Budget;

    /// <summary>
    /// Three labels: the credits with the split-price note, the team budget in team mode, or the
    /// player's own budget.
    /// </summary>
    public static string MoneyLabel(PlayerProgress progress) =>
        RpgState.Settings.Currency == CurrencyMode.GroupCredits
            ? $"Credits ${GroupCredits()}{SplitNote()}"
            : RpgState.Settings.TeamMode
                ? $"Team budget ${RpgState.Data.Team.Budget}"
                : $"Budget ${progress.Budget}";

    /// <summary>None, "Left Ctrl", "Keypad +"... exactly what the player calls the key (QWERTZ layouts included).</summary>
    public static string KeyName(Key key)
    {
        // Key.None means no key is bound, and the caller gets null. Otherwise the current
        // keyboard's display name is used, which follows the active layout; a key the layout
        // rejects, no keyboard, or a blank name falls back to the enum name.
        if (key == Key.None)
            return null;
        try
        {
            if (Keyboard.current is { } keyboard && keyboard[key] is { } control
                && !string.IsNullOrWhiteSpace(control.displayName))
                return control.displayName;
        }
        catch (ArgumentException) { } // a key the layout does not know
        return key.ToString();
    }

    /// <summary>The menu key's name, or null when there is none.</summary>
    public static string MenuKeyName() => MenuInput.KeyName();

    /// <summary>
    /// Without a menu key only the terminal command is offered.
    /// </summary>
    public static string SpendHint()
    {
        var key = MenuKeyName();
        return key == null ? "Spend at the terminal: RPG" : $"Spend at [{key}] or terminal: RPG";
    }

    /// <summary>Said after the credits while the upgrade prices are split by the crew.</summary>
    public static string SplitNote()
    {
        // One share or fewer means full prices and no note; with 3 shares the credits label ends
        // in ' (upgrades 1/3 price)'.
        var shares = RpgState.PriceShareCount();
        return shares <= 1 ? "" : $" (upgrades 1/{shares} price)";
    }

    /// <summary>
    /// With a single share this is plain PriceText. With 3 shares, where PriceFor gives 34 and
    /// CostForLevel gives 100, it reads '$34 (1/3 of $100)'.
    /// </summary>
    public static string PriceDetail(UpgradeType type, int level)
    {
        var shares = RpgState.PriceShares(type);
        return shares <= 1 ? PriceText(type, level)
            : $"${RpgState.Settings.PriceFor(type, level, shares)} (1/{shares} of ${RpgState.Settings.CostForLevel(type, level)})";
    }

    /// <summary>The skill's parameters with their current values.</summary>
    public static string ParamText(UpgradeDef def) =>
        string.Join(", ", def.Params.Select(param => $"{param.Label}: {FormatParam(param, RpgState.Param(def.Type, param.Key))}"));

    /// <summary>
    /// A float parameter shows up to two decimals in the invariant culture, so 1.5 gives '1.5' and
    /// 2.0 gives '2'; an integer parameter is rounded to the nearest whole number.
    /// </summary>
    private static string FormatParam(SkillParam param, float value)
    {
        if (!param.IsInt)
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        if (param.Key == "MaxTwoHandedItems" && value <= 0) // 0 and below mean: no cap at all
            return "unlimited";
        return Mathf.RoundToInt(value).ToString();
    }

    /// <summary>null = this player may learn or buy this next level.</summary>
    public static string BlockedReason(PlayerControllerB player, UpgradeType type, bool orbitRule = true)
    {
        // The checks run in this order and the first one that applies is the answer: disabled, max
        // level reached, profile only, missing prerequisite, the orbit rule, and last the price. A
        // maxed skill therefore reads 'owned' even when it comes from the profile, and a skill
        // with a missing prerequisite never reports a money shortfall.
        var settings = RpgState.Settings;
        var progress = RpgState.ProgressOf(player);
        var def = Upgrades.Get(type);
        var disabled = RpgState.DisabledReason(type);
        if (disabled != null)
            return disabled;
        var level = settings.LevelOf(progress, type);
        if (level >= settings.For(type).MaxLevel)
            return def.Unique ? "owned" : "max level";
        if (ProgressScopes.FromProfile(RpgState.Data, def))
            return ProfileOnly;
        var needs = NeedsText(settings, progress, type);
        if (needs != null)
            return needs;
        // Only a unique skill paid with money, and only while RpgServer.GameSavesNow is false;
        // callers pass orbitRule false to skip this check.
        if (orbitRule && def.Unique && !settings.PaysWithXp(type) && !RpgServer.GameSavesNow)
            return "in orbit only";
        if (settings.PaysWithXp(type))
            return progress.Xp < settings.XpPrice(type) ? NotEnoughXp : null;
        // The price is taken at the player's current level, which is the price of the next level.
        return Money(progress) < RpgState.Price(type, level) ? NotEnoughMoney : null;
    }

    /// <summary>What is missing: $82 or 90 XP; null when money or XP is not what blocks it.</summary>
    public static string ShortfallText(PlayerControllerB player, UpgradeType type)
    {
        // Builds on BlockedReason, so it gives a number only when money or XP is the last thing in
        // the way. A price of $120 against $38 gives '$82'; a 90 XP price against 0 XP gives '90
        // XP'.
        var blocked = BlockedReason(player, type);
        if (blocked != NotEnoughMoney && blocked != NotEnoughXp) return null;
        var settings = RpgState.Settings;
        var progress = RpgState.ProgressOf(player);
        return blocked == NotEnoughXp
            ? $"{settings.XpPrice(type) - progress.Xp} XP"
            : $"${RpgState.Price(type, settings.LevelOf(progress, type)) - Money(progress)}";
    }

    /// <summary>What the player is missing before their upgrade can be bought or learned.</summary>
    public static string NeedsText(RpgSettings settings, PlayerProgress progress, UpgradeType type)
    {
        // Names the first missing prerequisite that MissingPrerequisite returns, with its level
        // through Upgrades.Describe.
        var missing = settings.MissingPrerequisite(type, progress);
        return missing.HasValue ? "needs " + Upgrades.Describe(missing.Value.Item1, missing.Value.Item2) : null;
    }

    /// <summary>Said by a skill that may not work with the installed mods.</summary>
    public static string LimitedSkillNote(UpgradeType type, bool inMenu = false)
    {
        // The menu points to its RULES tab and the terminal to 'rpg info', where the details are
        // shown.
        if (!Compat.IsLimited(type)) return null;
        return "May not work with your mods (" + (inMenu ? "RULES" : "rpg info") + ")";
    }

    /// <summary>Said by an upgrade that the host left to another mod. Levels already bought are kept.</summary>
    public static string OffNote(UpgradeType type)
    {
        // Null when the host left this upgrade to no other mod. The text names the other mod's
        // matching upgrade when Compat knows one.
        var mod = RpgState.LeftTo(type);
        if (mod == null) return null;
        var counterpart = Compat.Counterpart(type, mod);
        return (counterpart != null
                ? $"Off on this ship: the host leaves it to {mod}' {counterpart}, which does the same. "
                : $"Off on this ship: the host leaves it to {mod}, which has the same upgrade. ")
            + "Levels you bought are kept and work again with OverlapPolicy Stack.";
    }

    /// <summary>'rpg info' continuation when a player's saved level is past the max level, or null.</summary>
    public static string CappedLevelNote(PlayerProgress progress, UpgradeType type)
    {
        // Null for a missing progress, a unique skill, or a level within the cap. A saved level 7
        // under a cap of 5 reads 'Level 7, effect capped at max level 5', and names the Balancing
        // mode instead when that is not Standard.
        var settings = RpgState.Settings;
        if (progress == null || Upgrades.Get(type).Unique) return null;
        var level = settings.LevelOf(progress, type);
        var cap = settings.For(type).MaxLevel;
        if (level <= cap) return null;
        return settings.Balancing != Balancing.Standard
            ? $"Level {level}, effect capped at {cap} by {settings.Balancing}"
            : $"Level {level}, effect capped at max level {cap}";
    }

    /// <summary>The upgrades a menu page of this category shows.</summary>
    public static List<UpgradeDef> PageUpgrades(UpgradeCategory category) => Upgrades.OnPage(category, RpgState.Settings);

    /// <summary>The upgrade's price in the ship's currency: $40 or 90 XP.</summary>
    public static string PriceText(UpgradeType type, int level = 0) =>
        RpgState.Settings.PaysWithXp(type)
            ? $"{RpgState.Settings.XpPrice(type)} XP" : "$" + RpgState.Price(type, level);

    /// <summary>Everything this player can improve or learn right now, cheapest first.</summary>
    public static List<UpgradeDef> AffordableDefs(PlayerControllerB player)
    {
        // Every upgrade BlockedReason lets through is affordable; they are sorted by SortCost, so
        // a 20 XP skill (sort key 100) comes after a $60 upgrade and before a $120 one.
        if (player == null)
            return new List<UpgradeDef>();
        var settings = RpgState.Settings;
        var progress = RpgState.ProgressOf(player);
        // OrderBy is stable: ties keep the order of Upgrades.All
        return Upgrades.All.Where(def => BlockedReason(player, def.Type) == null)
            .OrderBy(def => SortCost(settings, progress, def)).ToList();
    }

    /// <summary>Sort key: an XP price counts five times its number against a money price.</summary>
    private static int SortCost(RpgSettings settings, PlayerProgress progress, UpgradeDef def) =>
        settings.PaysWithXp(def.Type)
            ? settings.XpPrice(def.Type) * 5
            : RpgState.Price(def.Type, settings.LevelOf(progress, def.Type));

    /// <summary>Up to 'max' upgrades this player can learn or buy right now. keepSkill moves a unique skill into the last slot instead of letting the improvements push it out.</summary>
    public static List<string> Affordable(PlayerControllerB player, int max, bool keepSkill = false, bool withPrice = true)
    {
        // With max 3, when the three cheapest are all improvements and a unique skill sits further
        // down, that skill replaces the third entry; nothing is swapped when fewer than max were
        // found or one is already unique.
        var defs = AffordableDefs(player);
        var picked = defs.Take(max).ToList();
        if (keepSkill && max > 1 && picked.Count == max && picked.All(def => !def.Unique))
        {
            var skill = defs.Skip(max).FirstOrDefault(def => def.Unique);
            if (skill != null) picked[max - 1] = skill;
        }

        var settings = RpgState.Settings;
        var progress = RpgState.ProgressOf(player);
        // The shown level is level + 1, the one a purchase would give.
        return picked.Select(def =>
        {
            var level = settings.LevelOf(progress, def.Type);
            var name = Upgrades.Describe(def.Type, level + 1);
            return withPrice ? $"{name} ({PriceText(def.Type, level)})" : name;
        }).ToList();
    }

    /// <summary>The first menu section and the 'rpg buy' page: what this player can learn or buy right now, or why not.</summary>
    public static BuyList CanBuyNow(PlayerControllerB player, bool onShip)
    {
        // Exactly one note or a list: off the ship, while the host refuses requests, or with
        // nothing affordable, the note replaces the entries.
        var list = new BuyList();
        if (!onShip)
            list.Note = BuyOnShip;
        else if (RpgNetwork.RequestRefusal() != null)
            list.Note = NothingToBuy; // the ship note already says why an order is refused
        else
        {
            var defs = AffordableDefs(player);
            if (defs.Count == 0)
                list.Note = NothingToBuy;
            else
            {
                var settings = RpgState.Settings;
                var progress = RpgState.ProgressOf(player);
                foreach (var def in defs.Take(CanBuyNowMost))
                {
                    var level = settings.LevelOf(progress, def.Type);
                    list.Entries.Add($"{Upgrades.Describe(def.Type, level + 1)} ({PriceText(def.Type, level)})");
                }
                // More counts the affordable upgrades left out; with 9 affordable and 6 shown it
                // is 3, which MoreText turns into 'and 3 more'.
                list.More = defs.Count - list.Entries.Count;
            }
        }
        return list;
    }

    /// <summary>'rpg buy' without a name: the same page as the menu's BUY section.</summary>
    public static string CanBuyNowPage(PlayerControllerB player, bool onShip)
    {
        // Prints the same data as the menu: title, money, then either the note or the entries with
        // the command hints.
        var list = CanBuyNow(player, onShip);
        var sb = new StringBuilder();
        sb.AppendLine(CanBuyNowTitle);
        MoneyLines(RpgState.ProgressOf(player)).ForEach(line => sb.AppendLine(line));
        sb.AppendLine();
        if (list.Note != null)
        {
            sb.AppendLine(list.Note);
            // Only 'nothing to buy' gets a next step; the off-ship note is answer enough on its
            // own.
            if (list.Note == NothingToBuy)
            {
                sb.AppendLine();
                NextStep(player).Lines("NEXT STEP: ", TerminalWidth).ForEach(line => sb.AppendLine(line));
            }
            return sb.ToString();
        }
        foreach (var entry in list.Entries)
            Wrap("* " + entry, 2).ForEach(line => sb.AppendLine(line));
        if (list.MoreText != null) sb.AppendLine("  " + list.MoreText);
        sb.AppendLine();
        sb.AppendLine("Buy: rpg buy (name) [n|max]   Details: rpg (name)");
        return sb.ToString();
    }

    /// <summary>The money and XP labels on one line when they fit the terminal, as two otherwise.</summary>
    internal static List<string> MoneyLines(PlayerProgress progress)
    {
        // The 3 counts the spaces between the labels; a 20-character money label and a
        // 10-character XP label need 33 columns and share one line.
        var money = MoneyLabel(progress);
        var xp = XpLabel(progress);
        return money.Length + 3 + xp.Length <= TerminalWidth
            ? new List<string> { money + "   " + xp }
            : new List<string> { money, xp };
    }

    /// <summary>
    /// Puts together the summary without lists, the upgrade table, the skill lists and the presets.
    /// </summary>
    public static string Stats(PlayerControllerB player)
    {
        var sb = new StringBuilder();
        sb.Append(StatsSummary(player, withLists: false));
        sb.AppendLine();
        sb.Append(UpgradeTotals(player));
        AppendSkillLists(sb, player);
        AppendPresets(sb);
        sb.AppendLine();
        sb.AppendLine("Your profile and its backups: rpg profile");
        return sb.ToString();
    }

    /// <summary>'rpg profile': what the profile currently saves and which backups exist.</summary>
    public static string Profile()
    {
        // Backups are numbered from 1 to BackupCount; BackupText takes that 1-based number.
        var sb = new StringBuilder();
        sb.AppendLine("YOUR PROFILE (XP and skills, on this PC)");
        sb.AppendLine();
        sb.AppendLine(ProfileState());
        var note = ProfileScopeNote(RpgState.Data);
        if (note != null) Wrap(note, 0).ForEach(line => sb.AppendLine(line));
        sb.AppendLine();
        sb.AppendLine(BackupsTitle);
        for (var i = 1; i <= LocalProfile.BackupCount; i++)
            sb.Append(BackupText(i));
        sb.AppendLine();
        sb.AppendLine("Restore one: rpg profile restore (n)");
        sb.AppendLine(RestoreNoteFor(RpgState.Data));
        return sb.ToString();
    }

    /// <summary>What the profile holds right now, or why none is used.</summary>
    public static string ProfileState()
    {
        // A profile problem takes precedence over the saved summary; a test profile from the start
        // arguments adds a second line.
        var problem = LocalProfile.Problem();
        var state = problem != null ? problem : LocalProfile.Saved == null ? "No profile saved yet." : "Saved: " + ProfileSummary(LocalProfile.Saved);
        return LocalProfile.TestProfile is { } test ? state + $"\nTest profile '{test}' (start argument)" : state;
    }

    public static string ProfileSummary(PlayerProfile profile)
    {
        // For example '120 XP (80 spent), 1 skill', with 'skills' for any count but one.
        var skills = profile.CountSkills();
        return $"{profile.Xp} XP ({profile.SpentXp} spent), {skills} skill{(skills == 1 ? "" : "s")}";
    }

    /// <summary>One backup: slot and write time, the summary (or why there is none), the reason when its write note survived.</summary>
    public static string BackupText(int number)
    {
        // The number is 1-based, so backup 1 is Backups[0]; an empty slot prints '1  none'.
        var backup = LocalProfile.Backups[number - 1];
        if (backup == null) return $"{number}  none\n";
        // When the summary is one line it sits next to the stamp; a second line stands under the stamp instead of ending mid-sentence
        var title = $"{number}  {(backup.Record != null ? backup.Record.LocalTime() : "?")}";
        // A backup that cannot be read, or one that is not usable and so is reported as from a
        // newer LethalRPG, gets a reason instead of a summary.
        var summary = backup.Profile == null ? "cannot be read"
            : backup.Usable ? ProfileSummary(backup.Profile) : "from a newer LethalRPG";
        var sb = new StringBuilder();
        // Title, two spaces and summary stay on one line while they fit within 51 columns;
        // otherwise the summary goes under the title, indented three spaces.
        if (title.Length + 2 + summary.Length <= TerminalWidth)
            sb.AppendLine(title + "  " + summary);
        else
        {
            sb.AppendLine(title);
            sb.AppendLine("   " + summary);
        }
        if (backup.Record != null && !string.IsNullOrEmpty(backup.Record.Reason))
            sb.AppendLine("   " + backup.Record.Reason);
        return sb.ToString();
    }

    /// <summary>'Difficulty: Hard' and 'Balancing: Strict' on one line, only where they differ from the defaults.</summary>
    private static void AppendPresets(StringBuilder sb)
    {
        // Prints nothing when both are at their defaults, so the page gains no empty line.
        var settings = RpgState.Settings;
        var parts = new List<string>();
        if (settings.Difficulty != Difficulty.Normal) parts.Add($"Difficulty: {settings.Difficulty}");
        if (settings.Balancing != Balancing.Standard) parts.Add($"Balancing: {settings.Balancing}");
        if (parts.Count > 0) { sb.AppendLine(); sb.AppendLine(string.Join("   ", parts)); }
    }

    /// <summary>
    /// The stats block: health and slots, load, sprint, money and XP, Second Wind for the local
    /// player, and the skill lists only when withLists is set.
    /// </summary>
    public static string StatsSummary(PlayerControllerB player, bool withLists)
    {
        var progress = RpgState.ProgressOf(player);
        var sb = new StringBuilder();
        sb.AppendLine("YOUR STATS");
        sb.AppendLine();
        // carryWeight minus 1, clamped to 0..100, times 105, rounded: a carryWeight of 1.2 gives
        // 21 lb.
        var baseWeight = Mathf.RoundToInt(Mathf.Clamp(player.carryWeight - 1f, 0f, 100f) * 105f);
        var effectiveWeight = Mathf.RoundToInt(Mathf.Clamp(RpgState.EffectiveCarryWeight(player) - 1f, 0f, 100f) * 105f);
        // A dead player shows 0 health; without an ItemSlots array the slot count falls back to
        // Upgrades.BaseSlots.
        sb.AppendLine($"Health {(player.isPlayerDead ? 0 : player.health)}/{RpgState.MaxHealth(player)}   Slots {player.ItemSlots?.Length ?? Upgrades.BaseSlots}");
        // 'feels like' is added only when there is some load and the effective weight differs from
        // it.
        sb.AppendLine(baseWeight > 0 && effectiveWeight != baseWeight
            ? $"Load {baseWeight} lb (feels like {effectiveWeight} lb)"
            : $"Load {baseWeight} lb");
        // sprintTime times 0.9 with one decimal in the invariant culture: a sprintTime of 11 reads
        // 'about 9.9 s'.
        sb.AppendLine(System.FormattableString.Invariant($"Sprint about {player.sprintTime * 0.9f:0.#} s without load"));
        // Money and XP share a line when both fit the terminal
        var money = MoneyLabel(progress);
        var xp = XpStats(progress);
        if (money.Length + 3 + xp.Length <= TerminalWidth) sb.AppendLine(money + "   " + xp);
        else { sb.AppendLine(money); sb.AppendLine(xp); }
        // The charge counts are read from LocalSkills, which holds the local player's values, so
        // the line is shown only when looking at one's own stats.
        if (RpgState.Has(player, UpgradeType.SecondWind)
            && GameNetworkManager.Instance != null && player == GameNetworkManager.Instance.localPlayerController)
            sb.AppendLine($"Second Wind: {LocalSkills.SecondWindLeft}/{LocalSkills.SecondWindChargesPerDay} left today");
        if (withLists)
        {
            sb.AppendLine();
            AppendSkillLists(sb, player);
            AppendPresets(sb);
        }
        return sb.ToString();
    }

    /// <summary>One table row per upgrade with a level: name, level, total effect.</summary>
    public static string UpgradeTotals(PlayerControllerB player)
    {
        // One row per non-unique upgrade with a level above 0; FormatTotal gets the per-level
        // effect and the level. With no such upgrade the table is empty and 'none yet' is printed
        // instead.
        var settings = RpgState.Settings;
        var sb = new StringBuilder();
        sb.AppendLine(settings.TeamMode ? "UPGRADES (shared by the crew)" : "UPGRADES");
        var rows = new List<string[]>();
        foreach (var def in Upgrades.All.Where(u => !u.Unique))
        {
            var level = RpgState.Level(player, def.Type);
            if (level <= 0)
                continue;
            var levels = $"Lv {level}";
            rows.Add(new[] { def.DisplayName, levels, def.FormatTotal(settings.EffectPerLevel(def.Type), level) });
        }
        if (rows.Count == 0) sb.AppendLine("  none yet");
        foreach (var line in Table("  ", rows)) sb.AppendLine(line);
        return sb.ToString();
    }

    private static void AppendSkillLists(StringBuilder sb, PlayerControllerB player)
    {
        // Skills and ultimates are picked separately, by category and by IsUltimate; an empty list
        // adds no line.
        var uniques = Upgrades.All.Where(u => u.Category == UpgradeCategory.Unique && RpgState.Has(player, u.Type))
            .Select(u => u.DisplayName);
        AppendWrapped(sb, "SKILLS: ", uniques);
        var ultimates = Upgrades.All.Where(u => u.IsUltimate && RpgState.Has(player, u.Type))
            .Select(u => u.DisplayName);
        AppendWrapped(sb, "ULTIMATES: ", ultimates);
    }

    /// <summary>'rpg crew': every player with LethalRPG, as blocks or, in a big lobby, as a table.</summary>
    public static string Crew()
    {
        // From CompactCrewFrom players on, the crew is a table; below that each player gets a
        // block. In team mode the team's upgrades come first, and the players outside the crew
        // come last.
        var sb = new StringBuilder();
        var crew = CrewPlayers();
        var compact = crew.Count >= CompactCrewFrom;
        sb.AppendLine(compact ? $"CREW ({crew.Count} players)" : "CREW");
        if (RpgState.Settings.TeamMode)
        {
            sb.AppendLine();
            sb.Append(TeamUpgrades());
        }
        if (compact) // one table row per player; the details of a slot on request
        {
            var rows = CrewList(crew, out var header);
            sb.AppendLine();
            sb.AppendLine(header);
            foreach (var (_, line) in rows) sb.AppendLine(line);
            sb.AppendLine();
            // The table has at least CompactCrewFrom rows here, so rows[1] exists; the example
            // slot is that player's playerClientId plus 1.
            sb.AppendLine("Details: rpg crew (slot), e.g. rpg crew " + (rows[1].Item1.playerClientId + 1));
        }
        else
        {
            foreach (var player in crew)
            {
                sb.AppendLine();
                sb.Append(CrewMember(player));
            }
        }
        var outside = OutsideCrew(crew);
        if (outside != null)
        {
            sb.AppendLine();
            sb.Append(outside);
        }
        return sb.ToString();
    }

    public static List<PlayerControllerB> CrewPlayers() => RpgState.ModdedCrew();

    /// <summary>The crew as a table: slot, name and a right-aligned column per number, within the terminal's width.</summary>
    public static List<(PlayerControllerB, string)> CrewList(List<PlayerControllerB> crew, out string header)
    {
        // Budget is a column only with personal budgets, levels only outside team mode, XP and
        // skills always. Each column is as wide as its longest value or title.
        var settings = RpgState.Settings;
        var players = crew.OrderBy(p => p.playerClientId).ToList();
        var columns = new List<(string Title, string[] Values)>();
        void Column(string title, Func<PlayerControllerB, string> value) =>
            columns.Add((title, players.Select(value).ToArray()));
        if (!settings.TeamMode && settings.Currency != CurrencyMode.GroupCredits)
            Column("BUDGET", p => "$" + RpgState.ProgressOf(p).Budget);
        Column("XP", p => RpgState.ProgressOf(p).Xp.ToString());
        if (!settings.TeamMode)
            Column("LEVELS", p => Upgrades.All.Where(u => !u.Unique).Sum(u => RpgState.Level(p, u.Type)).ToString());
        Column("SKILLS", p => Upgrades.All.Count(u => u.Unique && RpgState.Has(p, u.Type)).ToString());
        var widths = columns.Select(c => c.Values.Select(v => v.Length).Append(c.Title.Length).Max()).ToArray();
        // The slot column takes 4 and every number column its width plus 2 spaces; with XP, LEVELS
        // and SKILLS at widths 4, 6 and 6 that leaves 51 - 4 - 22 = 25 columns for names.
        var room = TerminalWidth - 4 - widths.Sum(w => 2 + w); // the slot column takes 4
        // The name column is as wide as the longest name, or 'NAME', but no wider than the room
        // left and never narrower than 6; longer names are cut by ShortName.
        var nameWidth = Mathf.Max(6, Mathf.Min(room,
            players.Select(p => (p.playerUsername ?? "").Length).Append("NAME".Length).Max()));
        // Slot and name are padded on the right, numbers on the left, and trailing spaces are
        // trimmed from each row.
        string Row(string slot, string name, Func<int, string> cell) =>
            (slot.PadRight(4) + name.PadRight(nameWidth)
                + string.Concat(widths.Select((w, c) => "  " + cell(c).PadLeft(w)))).TrimEnd();
        header = Row("", "NAME", c => columns[c].Title);
        return players.Select((p, i) =>
            (p, Row(RpgState.SlotName(p), ShortName(p.playerUsername, nameWidth), c => columns[c].Values[i]))).ToList();
    }

    /// <summary>The name cut to the width, ending in '~' when it had to be shortened.</summary>
    public static string ShortName(string name, int width)
    {
        // Null becomes empty. A name longer than the width keeps width - 1 characters and ends in
        // '~', so 'Longusername' at width 6 becomes 'Longu~'.
        name ??= "";
        if (name.Length <= width)
            return name;
        var cut = Mathf.Max(0, width - 1);
        if (cut > 0 && char.IsHighSurrogate(name[cut - 1]))
            cut--; // never split a surrogate pair
        return name.Substring(0, cut) + Shortened;
    }

    /// <summary>'rpg crew (slot)': one player's block.</summary>
    public static string CrewSlot(PlayerControllerB player)
    {
        var sb = new StringBuilder();
        // MemberNumbers starts with spaces to follow a name; here it goes on its own indented
        // line, so those spaces are trimmed.
        sb.AppendLine(RpgState.SlotName(player) + "  " + player.playerUsername);
        sb.AppendLine("  " + MemberNumbers(player).TrimStart());
        AppendMemberLists(sb, player, "  ");
        return sb.ToString();
    }

    /// <summary>The players with a key who are not part of the crew, or null.</summary>
    public static string OutsideCrew(List<PlayerControllerB> crew)
    {
        // A player with a key who is not in the crew list; the line's wording covers a missing
        // mod, another version or a player still joining.
        var names = RpgState.ConnectedPlayers().Where(p => RpgState.KeyOf(p) != null && !crew.Contains(p))
            .Select(p => p.playerUsername).ToList();
        if (names.Count == 0)
            return null;
        var sb = new StringBuilder();
        AppendWrapped(sb, "Without LethalRPG, another version or still joining: ", names);
        return sb.ToString();
    }

    /// <summary>The team's upgrades in team mode: budget, level total and each upgrade's level.</summary>
    public static string TeamUpgrades()
    {
        // Each level is clamped to 0..MaxLevel, so a saved level above the cap counts as the cap
        // in both the total and the list.
        var sb = new StringBuilder();
        var team = RpgState.Data.Team;
        int Level(UpgradeDef u) => Mathf.Clamp(team.GetLevel(u.Type), 0, RpgState.Settings.For(u.Type).MaxLevel);
        var levels = Upgrades.All.Where(u => !u.Unique).Sum(u => Level(u));
        var money = RpgState.Settings.Currency == CurrencyMode.GroupCredits ? "" : $"  ${team.Budget}";
        sb.AppendLine($"TEAM UPGRADES{money}  {levels} levels");
        AppendWrapped(sb, "  ", Upgrades.All.Where(u => !u.Unique && Level(u) > 0).Select(u => $"{u.DisplayName} {Level(u)}"));
        return sb.ToString();
    }

    /// <summary>A player's block in 'rpg crew': name and numbers, then the upgrade and skill lists.</summary>
    public static string CrewMember(PlayerControllerB player, string indent = "  ")
    {
        var sb = new StringBuilder();
        // The name is followed by MemberNumbers, which brings its own leading spaces.
        sb.AppendLine(player.playerUsername + MemberNumbers(player));
        AppendMemberLists(sb, player, indent);
        return sb.ToString();
    }

    /// <summary>The numbers of a player's crew line: budget and levels only while the upgrades are personal.</summary>
    private static string MemberNumbers(PlayerControllerB player)
    {
        // In team mode only XP is the player's own; otherwise the budget (left out under
        // GroupCredits), XP and the sum of the non-unique levels follow.
        var progress = RpgState.ProgressOf(player);
        if (RpgState.Settings.TeamMode)
            return $"  {progress.Xp} XP"; // in team mode the levels and the budget are the team's
        var levels = Upgrades.All.Where(u => !u.Unique).Sum(u => RpgState.Level(player, u.Type));
        var money = RpgState.Settings.Currency == CurrencyMode.GroupCredits ? "" : $"  ${progress.Budget}";
        return $"{money}  {progress.Xp} XP  {levels} levels";
    }

    /// <summary>The skills half: own levels while the upgrades are personal, skill and ultimate names always.</summary>
    private static void AppendMemberLists(StringBuilder sb, PlayerControllerB player, string indent)
    {
        // Own upgrade levels are listed only outside team mode; the skills and ultimates lines are
        // always tried and print only when not empty.
        if (!RpgState.Settings.TeamMode)
            AppendWrapped(sb, indent, Upgrades.All.Where(u => !u.Unique && RpgState.Level(player, u.Type) > 0)
                .Select(u => $"{u.DisplayName} {RpgState.Level(player, u.Type)}"));
        AppendWrapped(sb, indent + "Skills: ", Upgrades.All
            .Where(u => u.Category == UpgradeCategory.Unique && RpgState.Has(player, u.Type)).Select(u => u.DisplayName));
        AppendWrapped(sb, indent + "Ult: ", Upgrades.All
            .Where(u => u.IsUltimate && RpgState.Has(player, u.Type)).Select(u => u.DisplayName));
    }

    /// <summary>The profile half of a player's record, from the host's table.</summary>
    internal static string ProfileText(PlayerControllerB player, PlayerProgress progress)
    {
        // With no record, or one without a loaded profile, a client that the server finds
        // incompatible reads 'profile ignored'; otherwise a record without a profile reads 'no
        // profile yet' and no record reads 'no record'.
        if (progress == null || !progress.ProfileLoaded)
        {
            if (RpgState.ClientIdOf(player) is { } clientId && RpgServer.Incompatible(clientId, out _))
                return "profile ignored";
            return progress != null ? "no profile yet" : "no record";
        }
        return "profile loaded";
    }

    internal static List<string> ItemSlotsParts(PlayerControllerB player)
    {
        // Splits the slot count into its sources: 4 + Inventory + Utility Belt + the rest. With 9
        // slots, 2 from Inventory and one belt of 3, the rest is 0 and the line reads '9 = 4 + 2
        // Inventory + 3 Utility Belt'.
        if (player.ItemSlots == null) return new List<string>();
        var total = player.ItemSlots.Length;
        var inventory = StatApplier.slotBooks.TryGetValue(player, out var held) ? held.Added : 0;
        var belts = Compat.UtilityBeltSlots * Compat.UtilityBelts(player); // Utility Belt adds three slots per belt
        var others = total - Upgrades.BaseSlots - inventory - belts; // the game's own four slots
        if (inventory == 0 && belts == 0 && others == 0)
            return new List<string> { $"Slots of {RpgState.SlotName(player)}: {total}" };
        var parts = new List<string> { $"Slots of {RpgState.SlotName(player)}: {total} = 4" };
        if (inventory != 0) parts.Add($"+ {inventory} Inventory");
        if (belts != 0) parts.Add($"+ {belts} Utility Belt");
        // A negative rest means fewer slots than the listed sources add up to, printed as '- n
        // missing'.
        if (others != 0) parts.Add(others > 0 ? $"+ {others} other mods" : $"- {-others} missing");
        return parts;
    }

    /// <summary>
    /// Lists every connected player, not only the modded crew, with client id, key, version,
    /// delivery state, money, XP and slots.
    /// </summary>
    public static string CrewState()
    {
        // Host debug view: every key with its version, delivery state and totals
        var settings = RpgState.Settings;
        var team = RpgState.Data.Team;
        var sb = new StringBuilder();
        sb.AppendLine("CREW STATE (debug, host)");
        sb.AppendLine(settings.TeamMode ? $"Team upgrades, team budget ${team.Budget}, spent ${team.SpentMoney}"
            : settings.Currency == CurrencyMode.SurplusShare ? $"Personal upgrades, quota share {settings.Split}"
            : "Personal upgrades");
        if (settings.Currency == CurrencyMode.GroupCredits)
            sb.AppendLine($"Paid with group credits: ${GroupCredits()}");
        else
            sb.AppendLine("Paid with the budgets");
        var known = 0;
        foreach (var player in RpgState.ConnectedPlayers().OrderBy(p => p.playerClientId))
        {
            var key = RpgState.KeyOf(player);
            sb.AppendLine();
            sb.AppendLine($"{RpgState.SlotName(player)}  client {player.actualClientId}  key {(key == null ? "none yet" : RpgState.ShortKey(key))}");
            var progress = key != null && RpgState.Data.Players.TryGetValue(key, out var found) ? found : null;
            sb.AppendLine("    " + RpgServer.VersionText(player) + ", " + ProfileText(player, progress));
            AppendWrapped(sb, "    ", RpgNetwork.DeliveryParts(player.actualClientId, false));
            if (progress != null)
            {
                known++;
                sb.AppendLine($"    budget ${progress.Budget}  XP {progress.Xp}  scrap ${progress.Contribution}");
                sb.AppendLine($"    spent ${progress.SpentMoney} and {progress.SpentXp} XP" + (progress.PendingXp > 0 ? $", {progress.PendingXp} XP pending" : ""));
            }
            AppendWrapped(sb, "    ", ItemSlotsParts(player), "");
        }
        sb.AppendLine();
        // Records minus the connected players that have one gives the records of players not in
        // the lobby.
        sb.AppendLine($"Records in this save: {RpgState.Data.Players.Count} ({RpgState.Data.Players.Count - known} not here)");
        return sb.ToString();
    }

    // ---- Saved build and auto rebuy ---------------------------------------

    public static string Build(PlayerControllerB player, bool withCommands = true)
    {
        // Wallet picks the team's or the player's own record, so the same page shows either the
        // team build or the personal build.
        var wallet = RpgState.Settings.Wallet(RpgState.ProgressOf(player));
        var sb = new StringBuilder();
        sb.AppendLine(RpgState.Settings.TeamMode ? "SAVED TEAM BUILD" : "SAVED BUILD");
        sb.AppendLine();
        if (wallet.LastBuild == null || wallet.LastBuild.Count == 0)
        {
            sb.AppendLine("No build saved yet. Your money upgrades are saved automatically when a run ends.");
        }
        else
        {
            // Totals returns one comma-separated string; splitting it on ', ' lets AppendWrapped
            // wrap it between items.
            AppendWrapped(sb, "", Builds.Totals(wallet.LastBuild, RpgState.Settings).Split(new[] { ", " }, StringSplitOptions.None));
            var missing = Builds.MissingSteps(wallet, wallet.LastBuild, RpgState.Settings);
            // Missing steps under this ship's settings are priced with the current share count.
            // When none are missing but the call with null settings still finds steps, the page
            // says the player has all of the build that this ship offers.
            sb.AppendLine(missing.Count > 0
                ? $"Missing: {missing.Count} levels for ${Builds.CostOf(RpgState.Settings, wallet, missing, RpgState.PriceShareCount())}"
                : Builds.MissingSteps(wallet, wallet.LastBuild, null).Count > 0 ? "You have all of it that this ship offers." : "You have all of it.");
        }
        sb.AppendLine();
        sb.AppendLine("Auto rebuy: " + (wallet.AutoRebuy ? "ON" : "off")
            + (RpgState.Settings.Currency == CurrencyMode.GroupCredits ? " (only with personal budgets)" : ""));
        // The menu asks for the page without the command lines.
        if (!withCommands) return sb.ToString();
        sb.AppendLine();
        sb.AppendLine("rpg rebuy           buy the missing levels now");
        sb.AppendLine("rpg rebuy auto      toggle auto rebuy");
        sb.AppendLine("rpg build save      save your current upgrades");
        return sb.ToString();
    }

    /// <summary>Terminal text is not a proportional font, so the columns are padded with spaces.</summary>
    public static List<string> Table(string prefix, IList<string[]> rows, int width = TerminalWidth)
    {
        // Each column is as wide as its widest cell, a null cell counting as empty; a column that
        // is empty in every row takes no space at all.
        var lines = new List<string>();
        if (rows.Count == 0)
            return lines;
        var columns = rows[0].Length;
        var widths = new int[columns];
        foreach (var row in rows)
            for (var i = 0; i < columns; i++)
                widths[i] = Mathf.Max(widths[i], (row[i] ?? "").Length);
        var occupied = widths.Count(w => w > 0);
        // Two spaces between columns when everything fits, else one: a prefix of 2 and widths 12,
        // 5 and 20 need 2 + 37 + 4 = 43 columns, so the gap stays 2.
        var gap = prefix.Length + widths.Sum() + 2 * (occupied - 1) <= width ? 2 : 1;
        foreach (var row in rows)
        {
            var sb = new StringBuilder(prefix);
            for (var i = 0; i < columns - 1; i++)
                if (widths[i] > 0)
                    sb.Append((row[i] ?? "").PadRight(widths[i] + gap));
            var last = row[columns - 1] ?? "";
            if (sb.Length + last.Length > width)
            {
                // Last column cannot pad: its cell starts on a second line instead of running past the width
                var startsAt = sb.Length;
                lines.Add(sb.ToString().TrimEnd());
                // The second line starts where the cell would have started, moved left just enough
                // for the cell to end within the width, but never left of the prefix plus two.
                sb.Clear().Append(' ', Mathf.Max(prefix.Length + 2, Mathf.Min(startsAt, width - last.Length)));
            }
            lines.Add(sb.Append(last).ToString().TrimEnd());
        }
        return lines;
    }

    /// <summary>
    /// Writes the items as a comma list that starts after prefix and wraps at 51 columns; every
    /// item but the last gets the separator.
    /// </summary>
    private static void AppendWrapped(StringBuilder sb, string prefix, IEnumerable<string> items, string separator = ",")
    {
        var list = items.ToList();
        if (list.Count == 0)
            return;
        // Continuation lines indent at most 4 columns; lists wrap at the terminal's width
        var indent = new string(' ', Mathf.Min(prefix.Length, 4));
        // A prefix wider than the terminal is first broken at its last space within 51 columns; a
        // break at or before the indent is not made.
        while (prefix.TrimEnd().Length > TerminalWidth)
        {
            var split = prefix.LastIndexOf(' ', TerminalWidth);
            if (split <= indent.Length) break;
            sb.AppendLine(prefix.Substring(0, split).TrimEnd());
            prefix = indent + prefix.Substring(split + 1);
        }
        var line = new StringBuilder(prefix);
        for (var i = 0; i < list.Count; i++)
        {
            var text = list[i] + (i < list.Count - 1 ? separator : "");
            // A line holding only its indent is never broken, so an item wider than the terminal
            // still stands alone on one line.
            if (line.Length > indent.Length && line.Length + 1 + text.Length > TerminalWidth)
            {
                sb.AppendLine(line.ToString().TrimEnd());
                line.Clear().Append(indent);
            }
            // A prefix that already ends in a space gets no second space before the first item.
            if (line.Length > 0 && line[line.Length - 1] != ' ') line.Append(' ');
            line.Append(text);
        }
        sb.AppendLine(line.ToString().TrimEnd());
    }

    /// <summary>
    /// Call at the end of a session: the next GroupCredits finds the new terminal, and names from
    /// this lobby are not remembered into the next.
    /// </summary>
    public static void ResetSession()
    {
        terminal = null;
        seenNames.Clear();
    }

    /// <summary>Joins the words of a group with no-break spaces so Wrap keeps them on one line.</summary>
    internal static string Kept(string group) => (group ?? "").Replace(' ', KeptSpace);

    /// <summary>Wraps on spaces; a no-break space keeps two words together, a word longer than the line is cut.</summary>
    internal static List<string> Wrap(string text, int indent = 3, int width = TerminalWidth)
    {
        // Continuation lines start with indent spaces; the first line does not. The width is at
        // least 2 and the indent at most width - 1, so every line has room for a character.
        var lines = new List<string>();
        width = Math.Max(2, width);
        var pad = new string(' ', Math.Max(0, Math.Min(indent, width - 1)));
        var line = new StringBuilder();
        var hasWord = false;
        void Flush()
        {
            lines.Add(line.ToString().Replace(KeptSpace, ' ').TrimEnd());
            line.Clear().Append(pad);
            hasWord = false;
        }
        foreach (var raw in (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var word = raw;
            // A word that does not fit after the current words starts a new line.
            if (hasWord && line.Length + 1 + word.Length > width)
                Flush();
            if (hasWord) line.Append(' ');
            // A word longer than the room left is cut there: at width 10, indent 3,
            // 'abcdefghijklmno' gives 'abcdefghij' and then '   klmno'.
            while (line.Length + word.Length > width)
            {
                var take = width - line.Length;
                line.Append(word, 0, take);
                // A kept space at the cut is dropped so the next line does not start with a blank.
                word = word.Substring(take).TrimStart(KeptSpace);
                Flush();
            }
            if (word.Length > 0) { line.Append(word); hasWord = true; }
        }
        // The last line is added only when it holds a word, so empty text gives an empty list.
        if (hasWord) lines.Add(line.ToString().Replace(KeptSpace, ' ').TrimEnd());
        return lines;
    }

    /// <summary>
    /// ['a', 'b', 'c'] gives 'a, b and c'; a single part is returned as it is and no parts give an
    /// empty string.
    /// </summary>
    private static string JoinAnd(IList<string> parts) =>
        parts.Count > 1 ? string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1] : string.Concat(parts);

    /// <summary>
    /// Upper-cases only the first character, with invariant rules; null and empty text come back
    /// unchanged.
    /// </summary>
    private static string Capital(string text) =>
        string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);

    private static string Small(string text) =>
        string.IsNullOrEmpty(text) ? text : char.ToLowerInvariant(text[0]) + text.Substring(1);

    /// <summary>
    /// Every player gets the full share only with personal upgrades and the FullShareEach split.
    /// </summary>
    internal static bool FullShares(RpgSettings settings) =>
        !settings.TeamMode && settings.Split == ShareSplit.FullShareEach;

    /// <summary>
    /// A PriceShareCap of 1 divides by one, so prices do not count as split.
    /// </summary>
    internal static bool SplitPrices(RpgSettings settings) =>
        settings.PricesSplit && settings.PriceShareCap != 1;

    /// <summary>Whose budget one quota's surplus share feeds, and how the host divides it. Guide and ship line say the same thing.</summary>
    internal static string QuotaShareRule(RpgSettings settings, bool guide = false)
    {
        // The guide speaks to the players ('each of you'), the ship line about employees; a share
        // of 0% or below gets its own sentence in the guide only.
        var percent = settings.SurplusSharePercent;
        if (guide)
            return percent <= 0 ? $"This ship pays no upgrade budget {Kept("(share 0%)")}."
                : settings.TeamMode
                    ? $"When a quota is met, {percent}% of the surplus goes into the team budget."
                    : FullShares(settings)
                        ? $"When a quota is met, each of you gets {percent}% of the surplus as upgrade budget."
                        : settings.Split == ShareSplit.ByContribution
                            ? $"When a quota is met, {percent}% of the surplus becomes upgrade budget, split by the scrap each of you brought in."
                            : $"When a quota is met, {percent}% of the surplus becomes upgrade budget, split evenly between all of you.";
        var destination = settings.TeamMode ? "paid into the team budget"
            : FullShares(settings) ? "and every employee gets that full amount for their own upgrades (as much as a team budget would get)"
            : settings.Split == ShareSplit.ByContribution ? "split by the scrap each employee brought to the ship" : "split evenly between all employees";
        return $"When a quota is met, {percent}% of the surplus becomes upgrade budget, {destination}.";
    }

    /// <summary>Where that budget money comes from: a bonus, or the group's own credits. Guide and ship line say the same thing.</summary>
    internal static string ShareSourceRule(RpgSettings settings, bool guide = false)
    {
        // With full shares the credits are charged once for the whole payout, and the sentence
        // says so.
        if (settings.TakeShareFromGroupCredits)
            return FullShares(settings)
                ? guide ? "The group credits pay it only once." : "That money is taken from the group credits only once, not once per employee."
                : guide ? "It is taken from the group credits." : "That money is taken from the group credits.";
        return guide ? "It is a bonus on top of the group credits." : "That money is a bonus on top of the group credits.";
    }

    /// <summary>Whether anyone pays less than the full price, and how the host divides it; null for team mode without split prices.</summary>
    internal static string PriceRule(RpgSettings settings, bool guide = false)
    {
        // Checked in order: split prices with cap 1 mean full prices, other split prices divide by
        // the modded crew up to the cap, and otherwise team mode gives null while personal mode
        // gives full prices.
        var cap = settings.PriceShareCap;
        if (settings.PricesSplit && cap == 1)
            return guide ? "Each of you pays the full price." : "Every employee pays the full price for their own upgrades (PriceShareCap 1: prices are not split).";
        if (settings.PricesSplit)
            return guide
                ? $"You pay only your part of a body or tool upgrade: its price split by {(RpgState.CrewSize() is var crew && crew > 1 ? $"the {crew} of you with LethalRPG" : "the players with LethalRPG")}" + (cap > 0 ? $", at most by {cap}" : "") + "."
                : "Every employee pays only their part of a body or tool upgrade: the price divided by the employees in the lobby who have LethalRPG" + (cap > 0 ? $", at most by {cap} (PriceShareCap)" : "") + ", rounded up. When everyone buys a level, " + (cap > 0 ? $"a crew of up to {cap}" : "the crew") + " pays one price, as in team mode.";
        return settings.TeamMode ? null
            : guide ? "Each of you pays the full price." : "Every employee pays the full price for their own upgrades.";
    }

    internal static string RulesPresetLine(RpgSettings settings) =>
        $"Rules preset: {RulesPresets.Matching(settings)}.";

    /// <summary>The difficulty's factors as the guide shows them.</summary>
    internal static string DifficultyFactors(RpgSettings settings) =>
        System.FormattableString.Invariant($"prices x{settings.PriceFactor:0.##}, XP x{settings.XpGainFactor:0.##}, effects x{settings.EffectFactor:0.##}");

    /// <summary>The XP sources that give anything on this ship.</summary>
    internal static List<XpSource> XpSourcesOn(RpgSettings settings)
    {
        // The order is fixed: rank, scrap, kills, survived days, quotas. XpStepText maps them in
        // this order, and a source with a factor of 0 or below is left out.
        var sources = new List<XpSource>();
        if (settings.XpRankMultiplier > 0) sources.Add(XpSource.Rank);
        if (settings.XpPer100Scrap > 0) sources.Add(XpSource.Scrap);
        if (settings.XpPerKill > 0) sources.Add(XpSource.Kill);
        if (settings.XpPerSurvivedDay > 0) sources.Add(XpSource.Survival);
        if (settings.XpPerQuota > 0) sources.Add(XpSource.Quota);
        return sources;
    }

    /// <summary>What every upgrade and every skill on the ship would cost together, or null when there is nothing.</summary>
    internal static string TotalsLine(RpgSettings settings, int shares)
    {
        // Sums the price of every level from 0 to MaxLevel - 1 of each enabled upgrade, in full
        // and as one player's share; long keeps the totals from overflowing. Levels costing 50, 75
        // and 100 add 225 in full.
        var upgrades = Upgrades.All.Where(u => !u.Unique && settings.IsEnabled(u.Type)).ToList();
        long ownMoney = 0, crewMoney = 0;
        foreach (var def in upgrades)
            for (var level = 0; level < settings.For(def.Type).MaxLevel; level++)
            {
                ownMoney += settings.CostForLevel(def.Type, level);
                crewMoney += settings.PriceFor(def.Type, level, shares);
            }
        var parts = new List<string>();
        foreach (var (category, label) in new[] { (UpgradeCategory.Unique, "all unique skills"), (UpgradeCategory.Ultimate, "all ultimates") })
        {
            var skills = Upgrades.All.Where(u => u.Category == category && settings.IsEnabled(u.Type)).ToList();
            // Skills are priced at level 0, in money with the shares or in XP, depending on
            // UniqueCurrency.
            if (skills.Count > 0)
                parts.Add(settings.UniqueCurrency == UniqueSkillCurrency.Money
                    ? $"{label} ${skills.Sum(u => (long)settings.PriceFor(u.Type, 0, shares))}"
                    : $"{label} {skills.Sum(u => (long)settings.XpPrice(u.Type))} XP");
        }
        if (upgrades.Count == 0 && parts.Count == 0)
            return null;
        // Team mode shows the crew's one total, split prices with more than one share show both
        // totals, and otherwise the full total per player.
        var allUpgrades = upgrades.Count == 0 ? null
            : settings.TeamMode ? $"all upgrades ${ownMoney} for the crew"
            : settings.PricesSplit && shares > 1 ? $"all upgrades ${crewMoney} per player while prices are split by {shares} (${ownMoney} in full)"
            : $"all upgrades ${ownMoney} per player";
        // No upgrade row: the skills open the line
        var text = allUpgrades == null ? string.Join(", ", parts)
            : parts.Count == 0 ? allUpgrades
            : allUpgrades + (settings.TeamMode ? "; per player " : ", ") + string.Join(", ", parts);
        return "Everything on this ship: " + text + ".";
    }

    /// <summary>
    /// The figure is kept with its unit so a wrap never leaves 's' alone on the next line.
    /// </summary>
    internal static string HostWithoutRpg => "The host has not answered for " + Kept($"{30} s") + ": it probably has no LethalRPG, so LethalRPG does nothing in this lobby.";
    /// <summary>
    /// True for a loaded profile with nothing spent, no level above 0 and no saved build; a null
    /// progress does not match the pattern and gives false.
    /// </summary>
    internal static bool IsNewcomer(PlayerProgress progress) => progress is
        { ProfileLoaded: true, SpentXp: 0, SpentMoney: 0 }
        && (progress.Levels == null || progress.Levels.Values.All(level => level <= 0))
        && (progress.LastBuild == null || progress.LastBuild.Count == 0);

    /// <summary>The step-by-step plan the menu's GUIDE tab shows: money, spending, XP, skills, firing, and what this player should do next.</summary>
    public static GuidePage Guide(PlayerControllerB player, bool inMenu = false)
    {
        // The guide is built in parts: head, ship facts, money, five numbered steps, footer and
        // the next step. While the page counts as waiting, only the head, the ship facts and the
        // next step are filled.
        var settings = RpgState.Settings;
        var progress = RpgState.ProgressOf(player);
        var page = new GuidePage { Next = NextStep(player, inMenu) };
        page.Head.Add(RpgState.IsServer ? "From your settings (you are the host)." : "From the host's settings, as they are now.");
        page.Ship.AddRange(ShipFacts());
        if (page.Waiting) return page;
        if (settings.Difficulty != Difficulty.Normal)
            page.Head.AddRange(Wrap($"{settings.Difficulty}: {DifficultyFactors(settings)}."));
        page.Money.AddRange(MoneyLines(progress));
        var note = BalancingPresets.Describe(settings.Balancing);
        if (note != null) page.ShipNotes.AddRange(Wrap(note));
        // Each step text is wrapped with the default indent of 3, so continuation lines start
        // under the step's text.
        page.Steps.AddRange(Wrap("1. MONEY: " + MoneyStepText(settings)));
        page.Steps.AddRange(Wrap("2. BUY: " + BuyStepText(settings, inMenu)));
        page.Steps.AddRange(Wrap("3. XP: " + XpStepText(settings)));
        page.Steps.AddRange(Wrap("4. SKILLS: " + SkillStepText(settings, progress)));
        page.Steps.AddRange(Wrap("5. WHEN FIRED: " + FiredStepText(settings, inMenu)));
        if (inMenu)
        {
            page.Footer.Add("All rules: RULES tab");
            page.Footer.Add("Terminal: rpg guide");
        }
        else
            page.Footer.Add(MenuKeyName() != null ? "All rules: rpg info (RULES tab)" : "All rules: rpg info");
        return page;
    }

    /// <summary>
    /// Under GroupCredits the price rule follows; skills are said to cost the full price only when
    /// prices are split and skills cost money. Under SurplusShare the share rule comes first, then
    /// its source.
    /// </summary>
    private static string MoneyStepText(RpgSettings settings)
    {
        if (settings.Currency == CurrencyMode.GroupCredits)
        {
            var priceRule = PriceRule(settings, guide: true);
            return "Upgrades cost group credits, the money of the store." + (priceRule != null ? " " + priceRule : "")
                + (SplitPrices(settings) && settings.UniqueCurrency == UniqueSkillCurrency.Money ? " Skills cost the full price." : "");
        }
        var rule = QuotaShareRule(settings, guide: true);
        if (settings.SurplusSharePercent > 0)
        {
            rule += " " + ShareSourceRule(settings, guide: true);
            var players = RpgState.ConnectedPlayers().ToList();
            // More connected players than the crew size means some have no mod; with personal
            // budgets those players get no share.
            if (!settings.TeamMode && players.Count > RpgState.CrewSize())
                rule += " Players without LethalRPG get none.";
        }
        return rule;
    }

    private static string BuyStepText(RpgSettings settings, bool inMenu)
    {
        var key = MenuKeyName();
        // The menu names its page tabs, the terminal names the menu key when one is bound, and
        // without a key only the terminal command is given.
        var where = inMenu
            ? $"On the ship, click BUY or LEARN on a page ({string.Join(", ", SkillMenu.TabNames.Take(Upgrades.Pages.Length))}), or type " + Kept("rpg buy (name)") + " at the terminal."
            : key != null ? $"On the ship, press {Kept("[" + key + "]")}, or type " + Kept("rpg buy (name)") + " at the terminal."
            : "On the ship, type " + Kept("rpg buy (name)") + " at the terminal.";
        var groupCredits = settings.Currency == CurrencyMode.GroupCredits;
        if (settings.TeamMode) where += groupCredits ? " Upgrades belong to the whole crew; skills are your own."
            : " Upgrades belong to the whole crew, anyone can spend the team budget; skills are your own.";
        // Warns about shared credits only when another player is connected.
        if (groupCredits && !Alone())
            where += " The credits are the crew's: ask before you spend them. While someone is at the terminal, buy there.";
        return where;
    }

    private static string XpStepText(RpgSettings settings)
    {
        // Each XP source the ship pays becomes a phrase; the default arm covers the quota source.
        var gives = XpSourcesOn(settings).Select(source => source switch
        {
            XpSource.Rank => "your rank each day",
            XpSource.Scrap => "scrap you bring in",
            XpSource.Kill => "kills",
            XpSource.Survival => "survived days",
            _ => "met quotas",
        }).ToList();
        var profile = SaveScope(RpgState.Data);
        // When skills cost money and the ship has skills, XP buys nothing here; the profile-based
        // wording adds that the XP stays for other ships.
        var skills = settings.UniqueCurrency == UniqueSkillCurrency.Money && HasSkills(settings)
            ? (profile ? "Skills cost money here, so XP buys nothing on this ship. " : "Skills cost money here, so XP buys nothing on this ship; it stays yours for ships where skills cost XP. ") : "";
        return (profile ? "XP here belongs to this save. " : "") + skills
            + (gives.Count == 0 ? "This ship gives no XP." : (skills != "" ? "You get it for " : "For ") + JoinAnd(gives) + ".");
    }

    /// <summary>The skill the guide's example tells players about
    /// and the ultimate that needs it, when there is one.</summary>
    internal static (UpgradeDef Skill, UpgradeDef Ultimate) GuideExample(RpgSettings settings)
    {
        // Prefers an enabled unique skill that needs a level of its root; with no unique skills
        // enabled it takes an ultimate instead, and an ultimate has no ultimate of its own to
        // show.
        var skills = Upgrades.All.Where(u => u.Category == UpgradeCategory.Unique && settings.IsEnabled(u.Type)).ToList();
        if (skills.Count == 0) skills = Upgrades.All.Where(u => u.IsUltimate && settings.IsEnabled(u.Type)).ToList();
        var skill = skills.FirstOrDefault(u => settings.RequiredLevel(u.Type) > 0) ?? skills.FirstOrDefault();
        if (skill == null || skill.IsUltimate) return (skill, null);
        // With no owned levels every prerequisite is still open, so the chain listed is the whole
        // one a new buyer faces.
        var none = new PlayerProgress(); // no owned levels, so the chain is the one a buyer runs into first
        var ultimate = Upgrades.All.FirstOrDefault(u => u.IsUltimate && settings.IsEnabled(u.Type)
            && Upgrades.Prerequisites(u.Type, settings, none).Any(p => p.Item1 == skill.Type));
        return (skill, ultimate);
    }

    /// <summary>
    /// Explains prerequisites with one example skill and, when one exists, an ultimate that needs
    /// it, then the money rule and the mixed-scope note.
    /// </summary>
    private static string SkillStepText(RpgSettings settings, PlayerProgress progress)
    {
        string Named(UpgradeDef def) => Kept(def.DisplayName) + " (" + Kept(PriceText(def.Type, 0)) + ")";
        var (example, ultimate) = GuideExample(settings);
        if (example == null) return "This ship has no skills.";
        var chain = Upgrades.Prerequisites(example.Type, settings, progress).ToList();
        string text;
        if (chain.Count == 0)
            text = "They need no upgrade first here, e.g. " + Named(example) + ".";
        else
        {
            text = "They need an upgrade first. " + Named(example) + " needs "
                + JoinAnd(chain.Select(need => PrerequisiteCost(settings, progress, need.Item1, need.Item2))
                    .ToList());
            if (ultimate != null)
                text += "; the ultimate " + Named(ultimate) + " needs "
                    + JoinAnd(Upgrades.Prerequisites(ultimate.Type, settings, progress)
                        .Select(need => Kept(Upgrades.Describe(need.Item1, need.Item2)))
                        .ToList());
            text += ".";
        }
        // Money-paid skills go with BlockedReason's orbit rule, which blocks them while the game
        // is not saving.
        if (!settings.PaysWithXp(example.Type))
            text += " They cost money and are learned in orbit only.";
        return text + SkillStepScope(RpgState.Data);
    }

    /// <summary>What reaching one prerequisite level costs on this ship: the team pays it once, the crew splits it like every other upgrade, and a level this player already has costs nothing more.</summary>
    private static string PrerequisiteCost(RpgSettings settings, PlayerProgress progress,
        UpgradeType type, int required)
    {
        // Needing level 3 with level 1 owned prices levels 2 and 3 through Builds.CostOf, so the
        // text reads '($X more)'; with nothing owned it reads 'in all', and under split prices 'as
        // your part'.
        var describe = Kept(Upgrades.Describe(type, required));
        if (Upgrades.Get(type).Unique) return describe;
        var team = settings.TeamMode;
        var have = settings.LevelOf(progress, type);
        // A level already reached costs nothing, and the text says who has it.
        if (have >= required)
            return team ? "the crew's " + describe + " (the crew has it)" : describe + " (you have it)";
        var shares = RpgState.PriceShares(type);
        var levels = Enumerable.Repeat(type, required - have);
        var cost = Builds.CostOf(settings, settings.LevelRecord(progress, type), levels, shares);
        var part = shares > 1 ? (have == 0 ? "as your part" : "more as your part") : (have == 0 ? "in all" : "more");
        var source = team && settings.Currency == CurrencyMode.SurplusShare ? " from the team budget" : "";
        return (team ? "the crew's " : "") + $"{describe} (${cost} {part}{source})";
    }

    private static string FiredStepText(RpgSettings settings, bool inMenu)
    {
        if (!settings.ResetOnGameOver)
            return SaveScope(RpgState.Data)
                ? "Upgrades, XP and skills are kept when the crew gets fired."
                : "Upgrades are kept when the crew gets fired; XP and skills always stay.";
        var credits = settings.Currency == CurrencyMode.GroupCredits;
        var rebuy = inMenu ? Kept("REBUY NOW") + " on " + Kept("CREW & BUILD") : Kept("rpg rebuy");
        var rest = FiredStepLoss(settings, RpgState.Data, credits) + rebuy + " buys " + (settings.TeamMode ? "the team's" : "your") + " last build again";
        return credits ? rest + " with the credits." : settings.SurplusSharePercent <= 0 ? rest + "."
            : rest + "; " + (inMenu ? Kept("AUTO REBUY") : Kept("rpg rebuy auto")) + " does that after every payout.";
    }

    /// <summary>One next step for this player and the host's current rules, or why there is none.</summary>
    public static GuideStep NextStep(PlayerControllerB player, bool inMenu = false)
    {
        // While the host refuses requests, waiting is the only step
        if (RpgNetwork.RequestRefusal() is { } refusal)
            return new GuideStep("WAIT", refusal == "The host has not sent its LethalRPG data yet. Try again in a moment." ? RpgNetwork.HostSilent ? HostWithoutRpg : WaitingForHost : RpgNetwork.IncompatibleHostText() ?? refusal);
        // The order is the step's priority: the saved build first, then the cheapest purchase,
        // then earning money, then a skill to save for, and last 'DONE'.
        var settings = RpgState.Settings;
        var progress = RpgState.ProgressOf(player);
        if (RebuyStep(player, settings, progress, inMenu) is { } rebuy)
            return rebuy;
        if (BuyStep(player, settings, progress, inMenu) is { } buy)
            return buy;
        // When the ship pays no budget, a skill that can be had without one is a better answer
        // than asking to earn money that never comes.
        if (MoneyStep(player, settings, progress) is { } money)
            return NoBudget(settings) && SkillStep(player, settings, progress, inMenu, withoutBudget: true) is { } learn
                ? learn : money; // a money-free answer beats a budget nag
        if (SkillStep(player, settings, progress, inMenu) is { } skill)
            return skill;
        return new GuideStep("DONE", "You own everything this ship offers.");
    }

    /// <summary>Nothing earns the player money on this ship.</summary>
    private static bool NoBudget(RpgSettings settings) => settings.Currency == CurrencyMode.SurplusShare && settings.SurplusSharePercent <= 0;

    /// <summary>
    /// One connected player or fewer counts as alone, which drops every 'ask the crew' wording.
    /// </summary>
    private static bool Alone() => RpgState.ConnectedPlayers().Count() <= 1;

    /// <summary>
    /// Who holds the money: the team budget, the player, or the crew when the credits are shared.
    /// </summary>
    private static string MoneyHolder(RpgSettings settings) =>
        settings.Currency != CurrencyMode.GroupCredits ? (settings.TeamMode ? "the team budget has" : "you have") : "the crew has";

    /// <summary>
    /// A money purchase in company gets a sharing note first: ask before spending the credits, or
    /// agree with the crew on the team budget.
    /// </summary>
    private static GuideStep Purchase(string word, string action, bool money, RpgSettings settings,
        PlayerProgress progress, bool inMenu)
    {
        var step = Capital(action);
        var share = money && !Alone();
        if (share && settings.Currency == CurrencyMode.GroupCredits)
            step = "Ask the crew first, the credits are shared. Then " + action;
        else if (share && settings.TeamMode)
            step = $"The team budget has ${settings.Wallet(progress).Budget}. Agree with the crew, then " + action;
        if (inMenu && !SkillMenu.OnShip(RpgState.LocalPlayer)) // the buy buttons are not here: say where the order is typed
            step = "Back on the ship: " + Small(step);
        return new GuideStep(word, step);
    }

    /// <summary>
    /// The tab is the one at the index of the upgrade's category in Upgrades.Pages; without a menu
    /// key and outside the menu only the terminal command is given.
    /// </summary>
    private static string WhereToBuy(UpgradeDef def, bool inMenu)
    {
        var order = Kept("rpg buy " + def.Id);
        if (!inMenu && MenuKeyName() == null)
            return "at the terminal: type " + order + ".";
        return "on the " + Kept(SkillMenu.TabNames[Array.IndexOf(Upgrades.Pages, def.Category)])
            + " tab, or type " + order + ".";
    }

    /// <summary>Buy the saved build again, once its next missing level can be afforded.</summary>
    private static GuideStep? RebuyStep(PlayerControllerB player, RpgSettings settings, PlayerProgress progress, bool inMenu)
    {
        // Only the first missing level is checked, so the step appears as soon as that level can
        // be bought, even when the whole build is not affordable yet.
        var wallet = settings.Wallet(progress);
        if (wallet.LastBuild == null || wallet.LastBuild.Count == 0) return null;
        var missing = Builds.MissingSteps(wallet, wallet.LastBuild, settings);
        if (missing.Count == 0 || BlockedReason(player, missing[0]) != null) return null;
        var rebuy = inMenu || MenuKeyName() != null ? Kept("rpg rebuy") + " (" + Kept("CREW & BUILD") + " > " + Kept("REBUY NOW") + ")"
            : "type " + Kept("rpg rebuy");
        return Purchase("BUY", $"buy {(settings.TeamMode ? "the team's" : "your")} saved build again: {rebuy}.",
            money: true, settings, progress, inMenu);
    }

    /// <summary>The first upgrade this player can buy or learn right now ("LEARN" for unique skills).</summary>
    private static GuideStep? BuyStep(PlayerControllerB player, RpgSettings settings,
        PlayerProgress progress, bool inMenu)
    {
        // The first of AffordableDefs, so the cheapest by SortCost; unique skills are 'learned',
        // and the price is marked as the player's part under split prices.
        var def = AffordableDefs(player).FirstOrDefault();
        if (def == null) return null;
        var level = settings.LevelOf(progress, def.Type);
        var price = Kept(PriceText(def.Type, level)) + (RpgState.PriceShares(def.Type) > 1 ? ", your part" : "");
        var action = (def.Unique ? "learn" : "buy") + " " + Kept(Upgrades.Describe(def.Type, level + 1))
            + $" ({price}) " + WhereToBuy(def, inMenu);
        return Purchase(def.Unique ? "LEARN" : "BUY", action, !settings.PaysWithXp(def.Type), settings, progress, inMenu);
    }

    /// <summary>When money is the problem: how much is missing and where it comes from.</summary>
    private static GuideStep? MoneyStep(PlayerControllerB player, RpgSettings settings, PlayerProgress progress)
    {
        // Only upgrades blocked by money alone count, and the cheapest is named; when the player
        // has some money the step says how much and what that upgrade costs.
        var cheapest = Upgrades.All.Where(def => BlockedReason(player, def.Type) == NotEnoughMoney)
            .OrderBy(def => RpgState.Price(def.Type, settings.LevelOf(progress, def.Type))).FirstOrDefault();
        if (cheapest == null) return null;
        var money = Money(progress);
        var moneyNote = "";
        if (money > 0)
        {
            var level = settings.LevelOf(progress, cheapest.Type);
            moneyNote = $"{Capital(MoneyHolder(settings))} ${money}; {Kept(Upgrades.Describe(cheapest.Type, level + 1))} costs {PriceText(cheapest.Type, level)}. ";
        }
        return new GuideStep("EARN", moneyNote + EarnText(settings));
    }

    /// <summary>
    /// Names where the money comes from: sold scrap under GroupCredits, or the quota surplus split
    /// as the settings say.
    /// </summary>
    private static string EarnText(RpgSettings settings)
    {
        if (settings.Currency == CurrencyMode.GroupCredits)
            return "Sell scrap at the Company for credits, then buy upgrades together.";
        var percent = settings.SurplusSharePercent;
        if (percent <= 0)
            return "This ship pays no upgrade budget " + Kept("(share 0%)") + ".";
        return settings.TeamMode ? $"Help the crew meet the quota: {percent}% of the surplus goes into the team budget."
            : FullShares(settings) ? $"Help the crew meet the quota: each of you gets {percent}% of the surplus as upgrade budget."
            : settings.Split == ShareSplit.ByContribution
                ? "Bring scrap to the ship. Your share of the next quota's surplus becomes your budget."
                : $"Help the crew meet the quota: {percent}% of the surplus becomes upgrade budget, split evenly.";
    }

    /// <summary>What to save for next: the skill with the fewest missing prerequisites, and what it needs.</summary>
    private static GuideStep? SkillStep(PlayerControllerB player, RpgSettings settings,
        PlayerProgress progress, bool inMenu, bool withoutBudget = false)
    {
        // Without a budget only a skill with nothing missing that the money in hand or XP can pay is worth naming
        bool Reachable(UpgradeDef def, int missing) =>
            missing == 0 && (settings.PaysWithXp(def.Type)
                ? progress.Xp >= settings.XpPrice(def.Type) || XpSourcesOn(settings).Count > 0
                : Money(progress) >= RpgState.Price(def.Type, 0));
        // Takes unique skills that are enabled, not from the profile and below their cap, with
        // their open prerequisites; those needing a profile-only skill are dropped, and the fewest
        // open prerequisites wins, then the lowest SortCost.
        var skill = Upgrades.All
            .Where(def => def.Unique && RpgState.IsEnabled(def.Type) && !ProgressScopes.FromProfile(RpgState.Data, def)
                && settings.LevelOf(progress, def.Type) < settings.For(def.Type).MaxLevel)
            .Select(def => (def, needs: Upgrades.Prerequisites(def.Type, settings, progress).Where(p => !p.Item3).ToList()))
            .Where(o => !o.needs.Any(p => ProgressScopes.FromProfile(RpgState.Data, Upgrades.Get(p.Item1))))
            .Where(o => !withoutBudget || Reachable(o.def, o.needs.Count))
            .OrderBy(o => o.needs.Count).ThenBy(o => SortCost(settings, progress, o.def)).FirstOrDefault();
        // With no candidate the default tuple has a null def, and no step is given.
        if (skill.def == null) return null;
        var def = skill.def;
        // Each open prerequisite is named; an improvement also says which level the player or crew
        // has now.
        var needs = skill.needs.Select(p => Upgrades.Get(p.Item1).Unique
            ? Kept(Upgrades.Describe(p.Item1, p.Item2))
            : $"{Kept(Upgrades.Describe(p.Item1, p.Item2))} ({(settings.TeamMode ? "the crew has" : "you have")} {settings.LevelOf(progress, p.Item1)})").ToList();
        if (settings.PaysWithXp(def.Type))
        {
            var xpNeeded = settings.XpPrice(def.Type);
            if (progress.Xp < xpNeeded) needs.Add($"{Kept(xpNeeded + " XP")} (you have {progress.Xp})");
        }
        else
        {
            var moneyNeeded = RpgState.Price(def.Type, 0);
            var held = Money(progress);
            if (held < moneyNeeded) needs.Add($"${moneyNeeded} ({MoneyHolder(settings)} ${held})");
        }
        // With nothing missing the step is to learn the skill, whose text already says 'in orbit',
        // so Purchase gets inMenu false and adds no 'Back on the ship' prefix.
        return needs.Count == 0
            ? Purchase("LEARN", "in orbit, learn " + Kept(def.DisplayName) + " (" + PriceText(def.Type, 0) + ") " + WhereToBuy(def, inMenu),
                money: true, settings, progress, inMenu: false)
            : new GuideStep("EARN", "Next skill: " + Kept(def.DisplayName) + " needs " + JoinAnd(needs) + ".");
    }

    public static List<ShipFact> ShipFacts()
    {
        // While requests are refused the ship is reduced to one danger fact, which distinguishes a
        // silent host, a host still sending its data, and a mod that is off for this player.
        if (RpgNetwork.RequestRefusal() is { } refusal)
            return new List<ShipFact> { new ShipFact("Rules", refusal == "The host has not sent its LethalRPG data yet. Try again in a moment." ? RpgNetwork.HostSilent ? "host has no LethalRPG" : "waiting for the host" : "LethalRPG is off for you", SkillTone.Danger) };
        var settings = RpgState.Settings;
        var facts = new List<ShipFact>();
        // Four cases: personal upgrades, personal until back in orbit, team until the ship starts,
        // and team upgrades; the two pending changes are shown as cautions.
        facts.Add(!settings.TeamMode ? settings.Ownership == UpgradeOwnership.Team
            ? new ShipFact("Upgrades", "your own until back in orbit", SkillTone.Caution)
            : new ShipFact("Upgrades", "your own")
            : settings.Ownership == UpgradeOwnership.Individual
                ? new ShipFact("Upgrades", "team until the ship starts", SkillTone.Caution)
                : new ShipFact("Upgrades", "team: one level counts for everyone"));
        facts.Add(MoneyFact(settings));
        facts.Add(new ShipFact("Skills", HasSkills(settings) ? SkillsFactValue(settings, RpgState.Data) : "none on this ship"));
        if (ProgressFact(settings, RpgState.Data) is { } progress) facts.Add(progress);
        facts.Add(FiredFact(settings, RpgState.Data));
        var players = RpgState.ConnectedPlayers().Count();
        var crew = RpgState.CrewSize();
        // Alone, all players modded, or only some of them, each with its own tone.
        facts.Add(players <= 1 ? new ShipFact("Crew", "only you")
            : crew >= players ? new ShipFact("Crew", $"all {players} players have LethalRPG", SkillTone.Good)
            : new ShipFact("Crew", $"{crew} of {players} players have LethalRPG", SkillTone.Caution));
        var changed = new List<string>();
        if (settings.Difficulty != Difficulty.Normal) changed.Add($"{settings.Difficulty.ToString().ToLowerInvariant()} difficulty");
        if (settings.Balancing != Balancing.Standard) changed.Add($"{settings.Balancing.ToString().ToLowerInvariant()} balancing");
        if (changed.Count > 0)
        {
            var toughest = settings.Difficulty == Difficulty.Hard || settings.Balancing == Balancing.Strict;
            facts.Add(new ShipFact("Preset", string.Join(", ", changed), toughest ? SkillTone.Warning : SkillTone.Caution));
        }
        // Texts longer than 41 characters fall back to a shorter generic wording.
        var mods = Upgrades.All.Select(u => settings.LeftTo(u.Type)).Where(mod => mod != null)
            .Distinct().ToList();
        if (mods.Count > 0)
        {
            var text = mods.Count == 1 ? "some upgrades left to " + mods[0] : "some upgrades left to other mods";
            facts.Add(new ShipFact("Mods", text.Length <= 41 ? text : "some upgrades left to another mod", SkillTone.Warning));
        }
        return facts;
    }

    /// <summary>
    /// Counts only upgrades marked Unique, so a ship with no unique upgrade enabled is said to have
    /// no skills.
    /// </summary>
    private static bool HasSkills(RpgSettings settings) =>
        Upgrades.All.Any(u => u.Unique && settings.IsEnabled(u.Type));

    /// <summary>
    /// Credits with full or split prices, or the quota share in its four splits; a share of 0% or
    /// below gets a caution.
    /// </summary>
    private static ShipFact MoneyFact(RpgSettings settings)
    {
        if (settings.Currency == CurrencyMode.GroupCredits)
        {
            var cap = settings.PriceShareCap;
            var shares = RpgState.PriceShareCount();
            var value = !SplitPrices(settings) ? (settings.TeamMode ? "group credits" : "group credits, full price each")
                : shares > 1 ? $"group credits, price split by {shares}" + (cap > 0 ? $" (cap {cap})" : "")
                : cap > 0 ? $"group credits, price split by up to {cap}" : "group credits, price split by the crew";
            return new ShipFact("Money", value);
        }
        var percent = settings.SurplusSharePercent;
        return percent > 0
            ? new ShipFact("Money", settings.TeamMode ? $"{percent}% of each quota's surplus to the team"
                : FullShares(settings) ? $"each of you gets {percent}% of the surplus"
                : settings.Split == ShareSplit.ByContribution ? $"{percent}% of each quota's surplus, by scrap"
                : $"{percent}% of each quota's surplus, even split")
            : new ShipFact("Money", "no upgrade budget (share 0%)", SkillTone.Caution);
    }

    /// <summary>The single compact 'LethalRPG:' ship chat line (at most ShipLineMax characters), or null while requests are refused.</summary>
    public static string ShipLine()
    {
        // The opening sentence always stays. Notes are added in order only while the opening, the
        // notes and the closing 'More' part fit 140 characters; a 90-character opening with the
        // 16-character ' More: rpg guide' leaves room for a note of up to 33 characters.
        if (RpgNetwork.RequestRefusal() != null)
            return null;
        var settings = RpgState.Settings;
        var percent = settings.SurplusSharePercent;
        var scope = settings.TeamMode ? "team upgrades" : "your own upgrades";
        string money;
        if (settings.Currency == CurrencyMode.GroupCredits)
        {
            var cap = settings.PriceShareCap;
            money = " paid with group credits" + (!SplitPrices(settings) ? "" : cap > 0 ? $", prices split by up to {cap}" : ", prices split by the crew");
        }
        else
            money = percent <= 0 ? "" : settings.TeamMode ? $" from one team budget ({percent}% of each quota's surplus)"
                : FullShares(settings) ? $"; each of you gets {percent}% of each quota's surplus"
                : settings.Split == ShareSplit.ByContribution ? $" from {percent}% of each quota's surplus, split by scrap" : $" from {percent}% of each quota's surplus, split evenly";
        var profile = SaveScope(RpgState.Data);
        var first = $"This ship: {scope}{money}. {(!HasSkills(settings) ? "No skills."
            : settings.UniqueCurrency == UniqueSkillCurrency.Xp ? profile ? "Skills cost save XP." : "Skills cost XP."
            : "Skills cost money (in orbit).")}";
        // Notes in order of importance; those that no longer fit are dropped
        var notes = new List<string>();
        if (settings.Currency == CurrencyMode.SurplusShare && percent <= 0)
            notes.Add("No upgrade budget (share 0%).");
        if (ScopeAddition(RpgState.Data) is { } addition)
            notes.Add(addition);
        if (settings.Difficulty != Difficulty.Normal)
            notes.Add($"{settings.Difficulty}.");
        if (!settings.ResetOnGameOver)
            notes.Add(profile ? "Upgrades, XP and skills kept when fired." : "Upgrades kept when fired.");
        if (settings.Currency == CurrencyMode.SurplusShare && percent > 0 && !settings.TakeShareFromGroupCredits)
            notes.Add("Budget is a bonus on top of the credits.");
        if (settings.Balancing != Balancing.Standard)
            notes.Add($"{settings.Balancing} levels.");
        var menu = MenuKeyName();
        // The menu hint is used only when it alone fits after the opening sentence; otherwise the
        // terminal command is named.
        var more = menu != null && first.Length + (" More: [" + menu + "] > GUIDE").Length <= ShipLineMax
            ? " More: [" + menu + "] > GUIDE" : " More: rpg guide";
        foreach (var note in notes)
            if (first.Length + 1 + note.Length + more.Length <= ShipLineMax) // notes that do not fit drop instead of pushing More out
                first += " " + note;
        return first + more;
    }

    // ---- Progress scope (RULES, profile page, guide, ship line) -----

    /// <summary>True when XP and skills belong to the save instead of the players' profiles.</summary>
    internal static bool SaveScope(RpgData data) => !ProgressScopes.UsesProfiles(data);

    /// <summary>
    /// Both, and any value other than Unique or Ultimate, give null, meaning every skill belongs to
    /// the save.
    /// </summary>
    private static string SavedKind(SaveScopedSkills kinds) => kinds switch
    {
        SaveScopedSkills.Unique => "unique skills",
        SaveScopedSkills.Ultimate => "ultimate skills",
        _ => null,
    };

    /// <summary>
    /// The opposite kind: with only unique skills kept per save, ultimates still come from the
    /// profile, and the other way round.
    /// </summary>
    private static string ProfileKind(SaveScopedSkills kinds) => kinds switch
    {
        SaveScopedSkills.Unique => "ultimate skills",
        SaveScopedSkills.Ultimate => "unique skills",
        _ => null,
    };

    /// <summary>True on a ship where only one kind of skill is save-scoped, so one kind still comes from profiles.</summary>
    internal static bool MixedScope(RpgData data) => SaveScope(data) && SavedKind(data.ActiveSaveSkills) != null;

    internal static bool OnChallengeMoon()
        => StartOfRound.Instance != null && StartOfRound.Instance.isChallengeFile;

    /// <summary>
    /// A challenge save adds that nothing of the progress is kept.
    /// </summary>
    internal static string ScopeRule(RpgData data, bool challenge)
    {
        if (!SaveScope(data))
            return "XP and unique skills are permanent and travel with you to every ship.";
        var kind = SavedKind(data.ActiveSaveSkills);
        var profileKind = ProfileKind(data.ActiveSaveSkills);
        var sentence = kind == null
            ? $"XP and skills belong to this save: everyone starts here with 0 XP and no skills. Your own profile is neither used nor changed here."
            : $"XP and {kind} belong to this save: everyone starts here with 0 XP and no {(kind == "ultimate skills" ? "ultimates" : kind)}. "
                + $"Your {profileKind} come from your profile: they work here, but cannot be learned or reset here. Your profile is not changed.";
        // The challenge sentence is appended after the scope sentence so it applies to whichever
        // kind the save holds.
        return challenge ? sentence + " On the challenge moon nothing of it is kept." : sentence;
    }

    internal static string FiredRule(RpgSettings settings, RpgData data)
    {
        if (!SaveScope(data))
            return settings.ResetOnGameOver
                ? "Money upgrades are lost when the crew gets fired; 'rpg rebuy' buys your last build again."
                : "Money upgrades are kept even when the crew gets fired.";
        return settings.ResetOnGameOver
            ? "Money upgrades, XP and the skills of this save are lost when the crew gets fired; 'rpg rebuy' buys your last build again."
            : "Money upgrades, XP and skills are kept even when the crew gets fired.";
    }

    internal static string RefundRule(RpgSettings settings, RpgData data)
    {
        var percent = settings.RefundPercent;
        if (!SaveScope(data))
            return settings.TeamMode
                ? $"'rpg refund' resets your skills for a {percent}% XP refund; the team's upgrades stay."
                : $"'rpg refund' resets your upgrades for a {percent}% refund of what you paid.";
        var rule = settings.TeamMode
            ? $"'rpg refund' resets your skills of this save for a {percent}% XP refund; the team's upgrades stay."
            : $"'rpg refund' resets your upgrades and the skills of this save for a {percent}% refund of what you paid.";
        return rule + ProfileSkillsStay(data);
    }

    internal static string ProfileSkillsStay(RpgData data)
        => MixedScope(data) ? " Skills from your profile stay." : "";

    /// <summary>The notice line when the host's next hosting will keep progress differently than now, or null.</summary>
    internal static string PendingScopeLine(RpgSettings settings, RpgData data)
    {
        // Compares the scope and skill kinds in effect with the configured ones; each difference
        // returns a line about the next hosting, and null means the next hosting keeps progress as
        // now.
        var active = SaveScope(data);
        var configured = settings.ProgressScope != ProgressScope.Profile;
        if (active && !configured) return "From the next time this save is hosted: XP and skills are kept in each player's profile again (ProgressScope = Profile).";
        if (!active && configured) return "From the next time this save is hosted: "
            + (SavedKind(settings.SaveScopedSkills) == null
                ? $"XP and skills belong to the save (ProgressScope = Save)."
                : $"XP and {SavedKind(settings.SaveScopedSkills)} belong to the save (ProgressScope = Save, SaveScopedSkills = {settings.SaveScopedSkills}).");
        if (active && settings.SaveScopedSkills != data.ActiveSaveSkills)
        {
            var kind = SavedKind(settings.SaveScopedSkills);
            return "From the next time this save is hosted: " + (kind == null
                ? $"unique and ultimate skills belong to the save (SaveScopedSkills = {settings.SaveScopedSkills})."
                : $"only {kind} belong to the save (SaveScopedSkills = {settings.SaveScopedSkills}).");
        }
        return null;
    }

    /// <summary>The RULES note on a ship whose save owns the progress: what it holds and what happens to it at the end.</summary>
    internal static string ScopeNotice(RpgData data, bool reset, bool challenge)
    {
        // Null while profiles hold the progress. The ending says what happens to it: the challenge
        // moon keeps nothing, a reset on firing clears it, and otherwise it stays.
        if (!SaveScope(data)) return null;
        var kind = SavedKind(data.ActiveSaveSkills);
        var profileKind = ProfileKind(data.ActiveSaveSkills);
        var clears = challenge ? "nothing of it is kept on the challenge moon"
            : reset ? "getting fired resets them" : "what you earn stays on this ship";
        return kind == null
            ? $"XP and skills here belong to this save: you start with 0 XP and no skills, and {clears}. Your own profile is neither used nor changed on this ship."
            : $"XP and {kind} here belong to this save: you start with 0 XP and no {(kind == "ultimate skills" ? "ultimates" : kind)}, and {clears}. "
                + $"Your {profileKind} come from your profile, which is not changed on this ship.";
    }

    /// <summary>The profile page's note on a ship whose save owns the progress.</summary>
    internal static string ProfileScopeNote(RpgData data)
    {
        // Null while profiles hold the progress; a mixed ship names the kind the profile still
        // gives.
        if (!SaveScope(data)) return null;
        var kind = SavedKind(data.ActiveSaveSkills);
        return kind == null
            ? $"Not used on this ship: XP and skills here belong to the save, and nothing here changes your profile."
            : $"On this ship only its {ProfileKind(data.ActiveSaveSkills)} count; XP and {kind} here belong to the save, and nothing here changes your profile.";
    }

    /// <summary>The restore note's last sentence: which join a restore takes effect in.</summary>
    internal static string RestoreUse(RpgData data)
        => SaveScope(data) ? "It is used from the next lobby where XP and skills are kept in profiles; until then this session is not saved to your profile."
            : "It is used from the next lobby you join; until then this session is not saved to your profile.";

    /// <summary>
    /// The save-scoped wording ends with the same sentence as RestoreUse; otherwise the shared
    /// RestoreNote is used.
    /// </summary>
    internal static string RestoreNoteFor(RpgData data)
        => SaveScope(data) ? "The profile you replace becomes backup 1. A restored backup is used from the next lobby where XP and skills are kept in profiles; until then this session is not saved to your profile." : RestoreNote;

    internal static string XpLabel(PlayerProgress progress)
        => (SaveScope(RpgState.Data) ? "Save XP: " : "XP: ") + progress.Xp;

    internal static string XpHeader(PlayerProgress progress)
        => (SaveScope(RpgState.Data) ? "SAVE XP " : "XP ") + progress.Xp;

    internal static string XpStats(PlayerProgress progress)
        => $"XP {progress.Xp}" + (SaveScope(RpgState.Data) ? " on this save" : "") + $" (spent {progress.SpentXp})";

    /// <summary>
    /// States where progress lives in this lobby and, when a different scope is configured and the
    /// host is answering, what the next lobby will use.
    /// </summary>
    internal static string ProgressSessionLine(RpgSettings settings, RpgData data)
    {
        var live = SaveScope(data) ? $"per save (SaveScopedSkills {data.ActiveSaveSkills}); profiles are "
                + (MixedScope(data) ? $"only read for their {ProfileKind(data.ActiveSaveSkills)} and not changed" : "not used or changed") + " in this lobby"
            : "in profiles";
        var configured = settings.ProgressScope != ProgressScope.Profile ? $"per save (SaveScopedSkills {settings.SaveScopedSkills})" : "in profiles";
        var pend = RpgNetwork.RequestRefusal() == null && PendingScopeLine(settings, data) != null;
        return "Progress: " + live + (pend ? $" (configured: {configured}, from the next lobby)" : "");
    }

    /// <summary>
    /// A pending scope change is reported first; with no change and profile scope there is no fact.
    /// </summary>
    private static ShipFact? ProgressFact(RpgSettings settings, RpgData data)
    {
        var active = SaveScope(data);
        if (active != (settings.ProgressScope != ProgressScope.Profile))
            return active ? new ShipFact("Progress", "in your profile from the next lobby")
                : new ShipFact("Progress", "per save from the next lobby", SkillTone.Caution);
        if (!active) return null;
        var value = data.ActiveSaveSkills == SaveScopedSkills.Unique ? "XP and unique skills belong to this save"
            : data.ActiveSaveSkills == SaveScopedSkills.Ultimate ? "XP and ultimates belong to this save" : "XP and skills belong to this save";
        return new ShipFact("Progress", value, SkillTone.Caution);
    }

    private static string SkillsFactValue(RpgSettings settings, RpgData data)
    {
        var xp = settings.UniqueCurrency == UniqueSkillCurrency.Xp;
        if (!SaveScope(data)) return xp ? "cost XP; XP and skills stay yours" : "cost money (in orbit), stay yours";
        return data.ActiveSaveSkills switch
        {
            SaveScopedSkills.Unique => xp ? "uniques cost XP; ultimates from profile" : "uniques cost money; ultimates: profile",
            SaveScopedSkills.Ultimate => xp ? "ultimates cost XP; uniques from profile" : "ultimates cost money; uniques: profile",
            _ => xp ? "cost XP of this save" : "cost money (in orbit)",
        };
    }

    /// <summary>
    /// credits is true under SurplusShare, the mode with budgets, so only then are budgets listed
    /// among what is lost when the crew is fired.
    /// </summary>
    private static ShipFact FiredFact(RpgSettings settings, RpgData data)
    {
        var credits = settings.Currency == CurrencyMode.SurplusShare;
        if (!settings.ResetOnGameOver)
            return new ShipFact("Fired", SaveScope(data) ? "upgrades, XP and skills are kept" : "upgrades are kept", SkillTone.Good);
        var gone = SaveScope(data)
            ? (settings.TeamMode ? credits ? "team upgrades, budget, XP, skills lost" : "team upgrades, XP and skills are lost"
                : credits ? "upgrades, budgets, XP and skills are lost" : "upgrades, XP and skills are lost")
            : (settings.TeamMode ? credits ? "team upgrades and budget are lost" : "team upgrades are lost"
                : credits ? "upgrades and budgets are lost" : "upgrades are lost");
        return new ShipFact("Fired", gone, SkillTone.Caution);
    }

    /// <summary>The ship line's note when the save owns the progress.</summary>
    private static string ScopeAddition(RpgData data)
    {
        // Null when profiles hold the progress; otherwise names the kind the save holds.
        if (!SaveScope(data)) return null;
        return data.ActiveSaveSkills switch
        {
            SaveScopedSkills.Unique => "XP and unique skills belong to this save.",
            SaveScopedSkills.Ultimate => "XP and ultimates belong to this save.",
            _ => "XP and skills belong to this save.",
        };
    }

    /// <summary>The guide's skill step on a mixed ship: where the other kind comes from.</summary>
    private static string SkillStepScope(RpgData data)
        => MixedScope(data) ? $" Here {ProfileKind(data.ActiveSaveSkills)} come from your profile: they work, but cannot be learned here." : "";

    /// <summary>The fired guide line's first clause for the active ground rules.</summary>
    private static string FiredStepLoss(RpgSettings settings, RpgData data, bool credits)
    {
        // Profile scope keeps XP and skills; the upgrades' loss is named only under GroupCredits
        // here, since the guide line's rebuy clause follows.
        if (!SaveScope(data)) return credits ? "Upgrades are lost; XP and skills stay. " : "XP and skills stay. ";
        var kind = SavedKind(data.ActiveSaveSkills);
        return kind == null
            ? "Upgrades, XP and skills are lost. "
            : $"Upgrades, XP and {kind} are lost; {ProfileKind(data.ActiveSaveSkills)} from your profile stay. ";
    }

    // ---- Self-test page (menu and terminal, host side) --------------------
    //
    // Text only. One column starts every message, so each player's slot
    // and name come first and the verdict word right after them.

    /// <summary>The menu page and 'rpg selftest': the host's answers slot by slot,
    /// or what this PC (and the host it asked) knows.</summary>
    internal static string SelfTestPage(SelfTestRun run)
    {
        // A client gets its own page; a host outside a lobby has no run to show.
        if (!RpgState.IsServer) return SelfTestClientPage();
        if (run == null) return "SELF-TEST\nNot in a lobby: the self-test compares the players on a ship.";

        var lines = new List<string>();
        if (run.Running)
        {
            // A manual check waits up to 5 s
            var asked = run.Lines.Count(line => line.PingId > 0);
            // While running, the page counts the lines that were sent a ping and waits up to
            // SelfTest.TimeoutSeconds.
            lines.Add("SELF-TEST (host)");
            lines.Add($"Asking {asked} player{(asked == 1 ? "" : "s")}, up to "
                + SelfTest.TimeoutSeconds.ToString("0", CultureInfo.InvariantCulture) + " s...");
        }
        else
        {
            // The run number and its duration with one decimal, then the summary wrapped as kept
            // pieces.
            lines.Add("SELF-TEST (host)  run " + run.Number + ", " + run.Seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s");
            // Kept pieces, so a wrapped line never breaks between a count and its word
            var parts = run.Summary().Split(new[] { ", " }, StringSplitOptions.None).Select(Kept);
            lines.AddRange(Wrap($"{run.Lines.Count} player{(run.Lines.Count == 1 ? "" : "s")}: {string.Join(", ", parts)}", 0, SelfTestWidth));
        }
        lines.Add("");
        foreach (var line in run.Lines)
            lines.AddRange(SelfTestLineText(line));

        // A running page ends after the player lines; the closing advice waits for the result.
        if (run.Running)
            return string.Join("\n", lines);

        lines.Add("");
        // A single line means only the host took part, so there is nobody to compare with.
        var alone = run.Lines.Count == 1;
        var allOk = SelfTestAllOk(run);
        if (alone)
            lines.AddRange(Wrap("Nobody else to compare with." + (allOk ? " This PC applies its data as it should." : ""),
                0, SelfTestWidth));
        else if (allOk)
        {
            lines.Add(SelfTestCompared);
            lines.Add("Again: rpg selftest   Bug report: rpg report");
        }
        else
            lines.Add("Details: rpg report   Again: rpg selftest");
        return string.Join("\n", lines);
    }

    /// <summary>True when every player in the run answered OK.</summary>
    internal static bool SelfTestAllOk(SelfTestRun run) => run != null && run.Lines.All(line => line.Word == "OK");

    /// <summary>The one-line count of each verdict, naming the first slots for the bad ones.</summary>
    internal static string SelfTestSummary(SelfTestRun run)
    {
        // Counts each verdict in SelfTest.Words order and skips verdicts nobody got; MISMATCH,
        // RESYNCED and WARNING name their first three slots, so 4 mismatches read '4 MISMATCH (P2,
        // P3, P5, ...)'.
        var parts = new List<string>();
        foreach (var word in SelfTest.Words)
        {
            var slots = run.Lines.Where(line => line.Word == word).Select(line => line.Slot).ToList();
            if (slots.Count == 0) continue;
            var names = word == "MISMATCH" || word == "RESYNCED" || word == "WARNING";
            parts.Add($"{slots.Count} {word}" + (names ? " (" + string.Join(", ", slots.Take(3)) + (slots.Count > 3 ? ", ..." : "") + ")" : ""));
        }
        return string.Join(", ", parts);
    }

    /// <summary>One player: who, the verdict and the differences found.</summary>
    private static List<string> SelfTestLineText(SelfTestLine line, bool report = false)
    {
        // The host's name gets 11 columns instead of 14 because ' (host)' follows it.
        var name = ShortName(line.Player != null ? line.Player.playerUsername : "", line.Host ? 11 : 14);
        // A report names players only by their log name, never by their own name
        var who = (report ? line.LogName ?? line.Slot : line.Slot + " " + name) + (line.Host ? " (host)" : "");
        // Answered players show their verdict word and, except for the host or a negative time,
        // the round trip in milliseconds: 0.0234 s reads '23 ms'.
        var tail = line.Status switch
        {
            SelfTestStatus.Waiting => "waiting",
            SelfTestStatus.NoAnswer => Kept("no answer") + " " + Kept("(older version") + " " + Kept("or no mod)"),
            SelfTestStatus.Off => "off: " + line.Note,
            SelfTestStatus.Left => "left during the test",
            _ => line.Word + (line.Host || line.Seconds < 0f ? "" : Kept("  " + Math.Round(line.Seconds * 1000).ToString("0", CultureInfo.InvariantCulture) + " ms")),
        };
        // Slot and name are padded to SelfTestColumn, or one past their length, and kept as one
        // word so the verdict starts in that column.
        var block = Wrap(Kept(who.PadRight(Math.Max(SelfTestColumn, who.Length + 1))) + tail, 4, SelfTestWidth);
        if (line.Status == SelfTestStatus.NoAnswer && line.Note != null)
            block.AddRange(SelfTestDiffLine(line.Note));
        if (line.Status == SelfTestStatus.Answered)
        {
            block.AddRange(SelfTestDiffLines(line.Diffs));
            if (line.Resync != null)
                block.AddRange(SelfTestDiffLine(line.Resync));
        }
        return block;
    }

    /// <summary>The first SelfTestMostDiffs differences, then how many more there are.</summary>
    private static IEnumerable<string> SelfTestDiffLines(List<SelfTestDiff> diffs)
    {
        // Each difference is wrapped under the player, indented by two kept spaces.
        foreach (var diff in diffs.Take(SelfTestMostDiffs))
            foreach (var line in SelfTestDiffLine(diff.Text))
                yield return line;
        if (diffs.Count > SelfTestMostDiffs)
            yield return $"  and {diffs.Count - SelfTestMostDiffs} more";
    }

    private static List<string> SelfTestDiffLine(string text) => Wrap(Kept("  ") + text, 4, SelfTestWidth);

    /// <summary>What a client can and cannot compare about itself.</summary>
    internal static string SelfTestClientPage() => string.Join("\n", SelfTestClientLines(report: false));

    /// <summary>
    /// Shared by the client page and the report; the report leaves out the page's title and adds
    /// the ping id to its last-check line.
    /// </summary>
    private static List<string> SelfTestClientLines(bool report)
    {
        var lines = new List<string>();
        if (!report)
        {
            lines.Add("SELF-TEST (this PC)");
            lines.AddRange(Wrap("Only the host can compare every player: ask the host to type 'rpg selftest'.",
                0, SelfTestWidth));
            lines.Add("");
        }
        if (RpgNetwork.HostPeer is { } peer)
        {
            // With an incompatible host nothing further can be compared, so the lines end there.
            if (!peer.Compatible)
            {
                lines.AddRange(Wrap(RpgNetwork.IncompatibleHostText() ?? "The host uses " + peer.Name + ".",
                    0, SelfTestWidth));
                return lines;
            }
            lines.AddRange(Wrap($"Host: {peer.Name}, protocol {peer.Protocol} ({(peer.Same ? "same" : "compatible")})",
                2, SelfTestWidth));
        }
        if (!RpgNetwork.HasHostData)
        {
            lines.Add("The host has not sent its LethalRPG data yet.");
            return lines;
        }
        lines.Add("State from the host: #" + RpgNetwork.LastTakenSeq.ToString(CultureInfo.InvariantCulture) + " taken");
        if (SelfTest.LastPingId > 0)
        {
            // Seconds since the last ping, never negative.
            var age = (Math.Max(0f, Time.realtimeSinceStartup - SelfTest.LastPingAt)).ToString("0", CultureInfo.InvariantCulture);
            var because = SelfTest.LastPingRun > 0 ? "run " + SelfTest.LastPingRun.ToString(CultureInfo.InvariantCulture) + ", " : "";
            lines.Add(report
                ? "Last ping answered: " + SelfTest.LastPingId.ToString(CultureInfo.InvariantCulture)
                  + (SelfTest.LastPingRun > 0 ? " (run " + SelfTest.LastPingRun.ToString(CultureInfo.InvariantCulture) + ")"
                     : " (a check after a join)") + ", " + age + " s ago"
                : "Last check by the host: " + because + age + " s ago");
        }
        else if (report)
            lines.Add("Last ping answered: none in this lobby yet");
        else
            lines.Add("Last check by the host: none in this lobby yet");
        var own = RpgState.LocalPlayer;
        if (own == null)
        {
            lines.Add("This PC: no player of its own yet.");
            return lines;
        }
        // Compares what this PC's data says its player should have with what the player object has
        // now.
        var diffs = SelfTest.Compare(SelfTest.Expect(own), SelfTest.Collect(own), RpgState.SlotName(own));
        var verdict = SelfTest.VerdictOf(diffs);
        lines.AddRange(Wrap(verdict == SelfTestVerdict.Ok ? "This PC: OK (slots, HP and speeds as its data says)"
            : "This PC: " + SelfTest.VerdictWord(verdict), 2, SelfTestWidth));
        lines.AddRange(SelfTestDiffLines(diffs));
        // Which skills this PC's profile still gives on a ship whose save owns the progress
        var data = RpgState.Data;
        if (SaveScope(data))
        {
            var used = ProgressScopes.ReadsProfiles(data) ? ProfileKind(data.ActiveSaveSkills) : null;
            lines.AddRange(Wrap(used != null ? "Profile: only for " + used + " on this ship." : "Profile: not used on this ship.",
                2, SelfTestWidth));
        }
        return lines;
    }

    /// <summary>The self-test part of 'rpg report': the last run and the checks after joins, or what a client knows about itself.</summary>
    internal static List<string> SelfTestReport(bool host)
    {
        // The report's self-test part: outside a lobby one line, on a client the client lines, and
        // on the host the last run plus the checks after joins.
        var lines = new List<string> { host ? "SELF-TEST (as the host compares the players)"
            : "SELF-TEST (this PC; only the host compares every player)" };
        if (StartOfRound.Instance == null)
        {
            lines.Add("Not in a lobby.");
            return lines;
        }
        if (!host)
        {
            lines.AddRange(SelfTestClientLines(true));
            return lines;
        }
        var now = Time.realtimeSinceStartup;
        var last = SelfTest.LastRun;
        if (last == null) lines.Add("Last run of 'rpg selftest': none in this lobby yet");
        else
        {
            // A run started neither from the terminal nor the menu counts as automatic.
            var origin = last.Origin == SelfTestOrigin.Terminal ? "terminal" : last.Origin == SelfTestOrigin.Menu ? "menu" : "automatic";
            var age = (Math.Max(0f, now - last.StartedAt)).ToString("0", CultureInfo.InvariantCulture) + " s ago";
            lines.Add(last.Running ? $"Run {last.Number} ({origin}, {age}): still waiting for answers"
                : $"Run {last.Number} ({origin}, {age}, took {last.Seconds.ToString("0.0", CultureInfo.InvariantCulture)} s): {last.Summary()}");
            foreach (var line in last.Lines)
                lines.AddRange(SelfTestLineText(line, true));
        }
        var automatic = SelfTest.AutoRuns;
        // AutoRunsDropped adds that only the newest checks are kept.
        lines.Add(automatic.Count == 0 ? "Checks after a join: none yet"
            : $"Checks after a join ({automatic.Count}{(SelfTest.AutoRunsDropped ? ", the newest" : "")}):");
        foreach (var run in automatic)
            foreach (var line in run.Lines)
                lines.Add(line.LogName + ", " + Math.Max(0f, now - run.StartedAt).ToString("0", CultureInfo.InvariantCulture) + " s ago: " + SelfTest.AutoResult(line));
        return lines;
    }

    // ---- Skill tree -------------------------------------------------------

    /// <summary>The root upgrades in page order: body upgrades, then tools.</summary>
    private static readonly List<UpgradeType> RootPages = Upgrades.All.Where(u => u.Category == UpgradeCategory.Body)
        .Concat(Upgrades.All.Where(u => u.Category == UpgradeCategory.Tools)).Select(u => u.Type).ToList();

    /// <summary>
    /// An upgrade that is no root gives -1, which sorts before every root.
    /// </summary>
    internal static int RootPageIndex(UpgradeType root) => RootPages.IndexOf(root);

    /// <summary>One column per root upgrade, its skills and ultimates inside; paths is false when linked columns do not form one chain.</summary>
    public static List<TreeColumn> SkillTree(PlayerControllerB player) => SkillTree(player, out _);

    /// <summary>
    /// Each skill goes under its Requires upgrade and each ultimate under Requires2; a column is
    /// created the first time a root appears, with its level clamped to 0..MaxLevel.
    /// </summary>
    internal static List<TreeColumn> SkillTree(PlayerControllerB player, out bool paths)
    {
        var settings = RpgState.Settings;
        var progress = RpgState.ProgressOf(player);
        var defs = PageUpgrades(UpgradeCategory.Unique).Concat(PageUpgrades(UpgradeCategory.Ultimate)).ToList();
        var onTree = new HashSet<UpgradeType>(defs.Select(def => def.Type)); // the skills this tree draws
        var byRoot = new Dictionary<UpgradeType, TreeColumn>();
        foreach (var def in defs)
        {
            var rootType = def.IsUltimate ? def.Requires2 : def.Requires;
            if (!byRoot.TryGetValue(rootType, out var column))
            {
                var cap = settings.For(rootType).MaxLevel;
                column = new TreeColumn
                {
                    Root = rootType,
                    Level = Math.Max(0, Math.Min(settings.LevelOf(progress, rootType), cap)),
                    MaxLevel = cap,
                    Off = !settings.IsEnabled(rootType),
                };
                byRoot[rootType] = column;
            }
            var node = Node(player, settings, progress, def, column.Level);
            // An ultimate whose Requires skill is drawn in the tree hangs under that skill,
            // remembering the skill level it needs and whether this player has reached it.
            if (def.IsUltimate && onTree.Contains(def.Requires)) // an ultimate whose skill is on the tree hangs under it
            {
                node.Parent = def.Requires;
                node.ParentLevel = settings.RequiredLevel(def.Type);
                node.ParentMet = node.ParentLevel == 0 || settings.LevelOf(progress, def.Requires) >= node.ParentLevel;
            }
            (def.IsUltimate ? column.Ultimates : column.Skills).Add(node);
        }
        foreach (var column in byRoot.Values) // lowest required level first, skills with an ultimate under them last
        {
            // Skills are ordered by required level; within one level those with an ultimate
            // hanging under them go last.
            var ordered = column.Skills.OrderBy(node => node.Level).ThenBy(node => column.Ultimates.Any(u => u.Parent == node.Type) ? 1 : 0).ToList();
            column.Skills.Clear();
            column.Skills.AddRange(ordered);
        }
        var links = new List<(UpgradeType Ultimate, UpgradeType Skill)>(); // columns an ultimate links to another column's skill
        foreach (var column in byRoot.Values)
            foreach (var ultimate in column.Ultimates.Where(u => u.Parent != null))
            {
                // An ultimate in column A that needs a skill from column B links the two columns,
                // so they can be placed next to each other.
                var needsRoot = Upgrades.Get(ultimate.Parent.Value).Requires;
                if (needsRoot != column.Root && byRoot.ContainsKey(needsRoot)) links.Add((needsRoot, column.Root));
            }
        return TreeColumnOrder(byRoot.Keys.ToList(), links, out paths).Select(root => byRoot[root]).ToList();
    }

    /// <summary>One tree entry: its required level, its state and its caption.</summary>
    private static TreeNode Node(PlayerControllerB player, RpgSettings settings, PlayerProgress progress, UpgradeDef def, int rootLevel)
    {
        // The caption follows the first matching state: left to another mod, owned at the cap,
        // profile only, missing prerequisite, learnable, or short of money or XP.
        var required = def.IsUltimate ? settings.RequiredLevel2(def.Type) : settings.RequiredLevel(def.Type);
        var node = new TreeNode { Type = def.Type, Level = required, Met = rootLevel >= required, ParentMet = true };
        var cap = settings.For(def.Type).MaxLevel;
        var level = Math.Max(0, Math.Min(settings.LevelOf(progress, def.Type), cap));
        var blocked = BlockedReason(player, def.Type);
        if (RpgState.LeftTo(def.Type) != null)
        {
            node.State = TreeNodeState.Off; node.Caption = "OFF"; // the mod's own menu is where it is bought and sold
        }
        else if (level >= cap)
        {
            node.State = TreeNodeState.Owned; node.Caption = ProgressScopes.FromProfile(RpgState.Data, def) ? "FROM PROFILE" : "OWNED";
        }
        else if (blocked == ProfileOnly)
        {
            node.State = TreeNodeState.ProfileOnly; node.Caption = "PROFILE ONLY";
        }
        else if (NeedsText(settings, progress, def.Type) != null)
        {
            node.State = TreeNodeState.Locked; node.Caption = PriceText(def.Type, level);
        }
        else if (blocked == null)
        {
            node.State = TreeNodeState.Learnable; node.Caption = PriceText(def.Type, level);
        }
        else
        {
            // A shortfall reads 'NEED $82'; another reason is printed in capitals.
            var shortfall = ShortfallText(player, def.Type);
            node.State = TreeNodeState.Short; node.Caption = shortfall != null ? "NEED " + shortfall : blocked.ToUpperInvariant();
        }
        return node;
    }

    /// <summary>The columns in page order, except that linked columns follow each other along their chain;
    /// paths turns false when a group of linked columns is no simple chain (those keep page order).</summary>
    internal static List<UpgradeType> TreeColumnOrder(List<UpgradeType> roots, List<(UpgradeType, UpgradeType)> links, out bool paths)
    {
        // Links become an undirected graph between roots; each group of connected roots is found
        // starting from the lowest page index.
        paths = true;
        var partners = roots.ToDictionary(root => root, _ => new HashSet<UpgradeType>());
        foreach (var (from, to) in links)
            if (from != to && partners.ContainsKey(from) && partners.ContainsKey(to))
            {
                partners[from].Add(to);
                partners[to].Add(from);
            }
        var order = new List<UpgradeType>();
        var placed = new HashSet<UpgradeType>();
        foreach (var root in roots.OrderBy(RootPageIndex))
        {
            if (placed.Contains(root))
                continue;
            var group = new List<UpgradeType> { root };
            var seen = new HashSet<UpgradeType> { root };
            for (var i = 0; i < group.Count; i++)
                foreach (var partner in partners[group[i]].Where(seen.Add))
                    group.Add(partner);
            var edges = group.Sum(r => partners[r].Count) / 2;
            // A group is a simple chain when every root has at most two partners and there is one
            // edge fewer than roots; a cycle of three has three edges and keeps page order,
            // turning paths false.
            var chain = group.Count == 1 || (group.All(r => partners[r].Count <= 2) && edges == group.Count - 1);
            if (!chain)
            {
                paths = false;
                order.AddRange(group.OrderBy(RootPageIndex));
            }
            else
            {
                // The walk starts at the end with the lower page index: with A, B, C in page order
                // and a link between A and C, the order is A, C, B.
                var next = group.Where(r => partners[r].Count <= 1).OrderBy(RootPageIndex).First();
                var walked = new HashSet<UpgradeType>();
                while (walked.Add(next))
                {
                    order.Add(next);
                    // At the far end of the chain no partner is left unwalked, so next stays the
                    // same, fails walked.Add and ends the loop.
                    next = partners[next].Where(p => !walked.Contains(p)).DefaultIfEmpty(next).First();
                }
            }
            placed.UnionWith(group);
        }
        return order;
    }

    /// <summary>'rpg tree' lines for one column: the root's level, then each required level with its skills, wrapped to the width.</summary>
    internal static List<string> TreeBlock(TreeColumn column, int width = TerminalWidth)
    {
        // For example 'SPRINT 2/4: 1 Skill*, Other! | 3 Skill2 (+X)': '|' separates required
        // levels, ',' the entries of one level, and '-' marks a level of 0.
        var lines = new List<string>();
        var line = new StringBuilder(Upgrades.Get(column.Root).DisplayName.ToUpperInvariant() + " "
            + (column.Off ? "off" : $"{column.Level}/{column.MaxLevel}") + ":");
        var empty = true; // nothing on the line yet: Break hangs the next chunk under the header
        void Break(string indent)
        {
            lines.Add(line.ToString());
            line.Clear().Append(indent);
            empty = true;
        }
        foreach (var group in column.Skills.Concat(column.Ultimates).GroupBy(node => node.Level).OrderBy(group => group.Key))
        {
            var first = true;
            var count = group.Count();
            foreach (var node in group)
            {
                count--;
                var mark = node.State == TreeNodeState.Owned ? "*" : node.State == TreeNodeState.Learnable ? "!" : "";
                var link = node.Parent != null && node.ParentLevel > 0 ? " (+" + Upgrades.Get(node.Parent.Value).DisplayName + ")" : "";
                var entry = (first ? (group.Key > 0 ? group.Key.ToString() : "-") + " " : "") + Upgrades.Get(node.Type).DisplayName + mark + link;
                // The first entry after the header gets one space, an entry right after a break
                // none, the first entry of a level ' | ' and later ones ', '.
                var gap = lines.Count == 0 & empty ? " " : empty ? "" : first ? " | " : ", ";
                // One more column is reserved for the comma when more entries of this level
                // follow.
                if (line.Length + gap.Length + entry.Length + (count > 0 ? 1 : 0) > width)
                {
                    if (!first && !empty) line.Append(','); // a level group broken over two lines ends with a comma
                    Break("  ");
                    gap = "";
                }
                // An entry longer than a whole line is cut at a space, or mid-word when it has none
                while (line.Length + entry.Length + (count > 0 ? 1 : 0) > width)
                {
                    // Cuts at the last space that fits, or mid-word at the room left when there is
                    // no space.
                    var cut = entry.LastIndexOf(' ', Math.Max(0, Math.Min(entry.Length - 1, width - line.Length)));
                    cut = cut > 0 ? cut : width - line.Length;
                    line.Append(entry, 0, cut);
                    entry = entry.Substring(cut).TrimStart(' ');
                    Break("    ");
                }
                line.Append(gap).Append(entry);
                empty = false;
                first = false;
            }
        }
        lines.Add(line.ToString().TrimEnd());
        return lines;
    }

    internal static bool HasTree(RpgSettings settings) => settings.RequirePrerequisites;

    /// <summary>'rpg tree': the skill tree as text.</summary>
    public static string TreePage(PlayerControllerB player)
    {
        // The page and menu hints share one line when both fit the terminal.
        var settings = RpgState.Settings;
        var key = MenuKeyName();
        var pages = "Pages: rpg unique, rpg ult";
        var menu = key != null ? "Skill menu: [" + key + "]" : null;
        var footer = menu == null ? new List<string> { pages }
            : pages.Length + 3 + menu.Length <= TerminalWidth
                ? new List<string> { pages + "   " + menu }
                : new List<string> { pages, menu };
        var sb = new StringBuilder();
        sb.AppendLine("SKILL TREE");
        // Without prerequisites there is no tree, and the text says why.
        if (!HasTree(settings))
        {
            // Without prerequisites there is no tree to draw
            sb.AppendLine();
            Wrap(TreeOffText, 0).ForEach(line => sb.AppendLine(line));
            sb.AppendLine();
            footer.ForEach(line => sb.AppendLine(line));
            return sb.ToString();
        }
        var columns = SkillTree(player);
        MoneyLines(RpgState.ProgressOf(player)).ForEach(line => sb.AppendLine(line));
        if (settings.TeamMode) sb.AppendLine("Team mode: the levels are the crew's upgrades.");
        sb.AppendLine(TreeLegend);
        sb.AppendLine(TreeLevelLegend);
        Wrap(SkillStepScope(RpgState.Data).Trim(), 0).ForEach(line => sb.AppendLine(line));
        // The '-' legend is shown only when some node needs no level.
        if (columns.Any(column => column.Skills.Concat(column.Ultimates).Any(node => node.Level == 0))) sb.AppendLine(TreeNoLevelLegend);
        sb.AppendLine();
        foreach (var column in columns)
            TreeBlock(column).ForEach(line => sb.AppendLine(line));
        sb.AppendLine();
        sb.AppendLine("Details: rpg (name)   Learn: rpg buy (name)");
        footer.ForEach(line => sb.AppendLine(line));
        return sb.ToString();
    }

    /// <summary>What this player can buy right now: the entries, how many more there are, or a note instead.</summary>
    internal sealed class BuyList
    {
        /// <summary>
        /// MoreText reads 'and 3 more' for 3; 0 or below gives null and no line.
        /// </summary>
        public int More;
        public string Note;
        public string MoreText => More <= 0 ? null : $"and {More} more";
        public readonly List<string> Entries = new List<string>();
    }
}
