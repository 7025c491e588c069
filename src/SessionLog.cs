using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalRPG
{
    /// <summary>The last lines BepInEx logged this session, for bug reports (`rpg report`).</summary>
    internal static class SessionLog
    {
        /// <summary>The Lethal Company version LethalRPG was tested on. A newer game gets a
        /// warning, and the player can go on.</summary>
        public const int TestedGameVersion = 81;

        /// <summary>The oldest game version LethalRPG supports: an older game gets a warning
        /// that some skills may not work.</summary>
        public const int MinGameVersion = 80;

        /// <summary>
        /// Only the newest 200 lines are kept, and older ones are dropped from the front.
        /// </summary>
        public const int MaxLines = 200;
        const int MaxLineLength = 4000;
        /// <summary>Seconds before the version notice shows on the HUD.</summary>
        const float NoticeDelay = 15f;

        /// <summary>Once per session: a short join must not become a spammed HUD note.</summary>
        internal static bool warnedGameVersion, loggedGameVersion;

        internal static readonly List<string> lines = new List<string>();
        static readonly object linesLock = new object();

        /// <summary>Listens to the log source; removing first keeps a second call
        /// from doubling the lines.</summary>
        public static void Attach(ManualLogSource log)
        {
            // Removing a handler that was never added does nothing, so the first call is fine too.
            log.LogEvent -= OnLog;
            log.LogEvent += OnLog;
        }

        static void OnLog(object sender, LogEventArgs e)
        {
            // One reported exception puts a whole stack trace in a line: cutting it
            // keeps the bug report's ring and its clipboard paste a fit size.
            var data = e.Data?.ToString() ?? "";
            // Example: a 5000-character entry keeps its first 4000 characters plus " [...]".
            if (data.Length > MaxLineLength)
                data = data.Substring(0, MaxLineLength) + " [...]";
            var line = $"{DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)} [{e.Level}] {data}";
            // The lock covers both the add and the trim together. Lines() copies under the same
            // lock, so a caller can enumerate the copy freely.
            lock (linesLock)
            {
                lines.Add(line);
                if (lines.Count > MaxLines) lines.RemoveRange(0, lines.Count - MaxLines);
            }
        }

        public static List<string> Lines()
        {
            lock (linesLock) return new List<string>(lines);
        }

        /// <summary>The first thing a bug report shows: what kind of session
        /// this was, so log reading can start at the report's top.</summary>
        public static void OnSessionStart()
        {
            // Writing the start line must never break session start, so any failure is only
            // logged.
            try
            {
                Plugin.Log.LogInfo(StartLine());
                // A client gets the rules with the host's first sync.
                if (RpgState.IsServer)
                    foreach (var line in PresetLines())
                        Plugin.Log.LogInfo(line);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not write the session's first log line: {e}");
            }
        }

        public static string StartLine()
        {
            var host = RpgState.IsServer;
            var crew = RpgState.ConnectedPlayers().Count();
            var detected = Compat.Detected();
            var rules = host ? $"rules {Reports.RulesSummary(RpgState.Settings)}" : "rules from the host with its first sync";
            var slot = SlotsText();
            return $"LethalRPG {Plugin.Version}+{Plugin.Build} " +
                   $"{(host ? "host" : "client")}, {Network()}, {crew} player{(crew == 1 ? "" : "s")}, " +
                   (slot != null ? slot + ", " : "") +
                   $"protocol 4, {rules}, game {GameVersionText()}, " +
                   $"detected: {ListText(detected)}, " +
                   $"failed: {ListText(Plugin.FailedPatches)}";
        }

        /// <summary>The preset the synced settings match, with the cfg's RulesPreset when it differs,
        /// and the keys the cfg's preset decides.</summary>
        public static List<string> PresetLines()
        {
            var matching = RulesPresets.Matching(RpgState.Settings);
            var configured = Plugin.Cfg.RulesPreset.Value;
            var lines = new List<string>
            {
                $"Rules preset: {matching}" + (configured != matching ? $" (RulesPreset = {configured}, named from the values)" : "")
            };
            var decided = Plugin.Cfg.PresetOverrides();
            if (decided.Count > 0)
                lines.Add($"RulesPreset {configured} decides {string.Join(", ", decided)}; their own values in the cfg are kept for Custom.");
            return lines;
        }

        /// <summary>The inventory size: null when unknown, or the vanilla 4 without MoreCompany.</summary>
        public static string SlotsText()
        {
            var slots = RpgState.SlotCount();
            var more = Compat.HasMoreCompany;
            // && binds tighter than ||. The result is null for an unknown count of 0, or for 4
            // slots without MoreCompany. With MoreCompany even 4 shows, as "slots 4
            // (MoreCompany)".
            return slots == 0 || slots == 4 && !more ? null : $"slots {slots}" + (more ? " (MoreCompany)" : "");
        }

        static string ListText(List<string> items) => items.Count > 0 ? string.Join(", ", items) : "none";

        /// <summary>"Steam", "LAN" or "unknown network".</summary>
        public static string Network() =>
            GameNetworkManager.Instance == null ? "unknown network"
            : GameNetworkManager.Instance.disableSteam ? "LAN" : "Steam";

        /// <summary>BepInEx's own version: a report's numbers are read against it.</summary>
        public static string BepInExVersion() => typeof(BepInEx.Paths).Assembly.GetName().Version.ToString();

        /// <summary>
        /// Plausible means 1 to 999. Anything else is reported as changed rather than trusted.
        /// </summary>
        static bool Plausible(int version) => version > 0 && version < 1000;

        /// <summary>The game's version number (50 = v50), or 0 without a network manager.</summary>
        public static int GameVersion() => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.gameVersionNum : 0;

        public static string GameVersionText()
        {
            var version = GameVersion();
            // A zero or negative number reads "unknown".
            return version <= 0 ? "unknown"
                : Plausible(version) ? $"v{version}" : $"v{version} (changed by a mod?)";
        }

        /// <summary>The version warning as text: null when the game's version is fine, not yet known, or implausible
        /// (a mod rewrote the field: the honest thing then is to name it, not to call the version that).</summary>
        public static string GameVersionNote()
        {
            var version = GameVersion();
            // This also returns null for 0, a version not yet known, so the check can run again
            // later.
            if (!Plausible(version)) return null;
            if (version < MinGameVersion)
                return $"LethalRPG needs Lethal Company v{MinGameVersion} or newer, this game is v{version}: " +
                       "some skills may not work.";
            return version > TestedGameVersion
                ? $"This game is v{version}, LethalRPG was tested on v{TestedGameVersion}. " +
                  "If something does not work, 'rpg report' writes a bug report."
                : null;
        }

        /// <summary>Logs a warning when the game's version is outside the supported range, and shows it once on the HUD.</summary>
        public static void CheckGameVersion()
        {
            try { ReportGameVersion(); }
            catch (Exception e) { Plugin.Log.LogError($"Could not check the game version: {e}"); }
        }

        static void ReportGameVersion()
        {
            var note = GameVersionNote();
            if (note == null) return;   // not yet known, or fine for it
            // The log gets the warning whenever it is said, whether or not the
            // lobby's HUD exists yet.
            if (!loggedGameVersion) { loggedGameVersion = true; Plugin.Log.LogWarning(note); }
            if (warnedGameVersion) return;   // the HUD stays quiet after the first warning
            // One notice, delayed off the HUD's own hook where there is one.
            if (StatApplier.Instance != null)
                StatApplier.Instance.ShowDelayed("LethalRPG", GameVersionNotice, NoticeDelay);
            else
            {
                var text = GameVersionNotice();
                if (text != null) RpgNotices.ShowNow("LethalRPG", text);
            }
        }

        /// <summary>What to say once the HUD exists: null once the warning went out by any path; one warning per session.</summary>
        static string GameVersionNotice()
        {
            var note = GameVersionNote();
            // warnedGameVersion is set only once a HUD exists. A call made before the HUD exists
            // leaves it unset, so a later call can still warn.
            if (note == null || warnedGameVersion || HUDManager.Instance == null) return null;
            warnedGameVersion = true;
            return note;
        }

        /// <summary>Who you are: host or one client, and how connected.</summary>
        public static string Situation()
        {
            var host = RpgState.IsServer;
            var crew = RpgState.ConnectedPlayers().Count();
            var parts = new List<string>
            {
                host ? "host" : "client",
                Network(),
                $"{crew} player{(crew == 1 ? "" : "s")} connected",
            };
            var slot = SlotsText();
            if (slot != null) parts.Add(slot);
            parts.Add($"{RpgState.ModdedCrew().Count} with their LethalRPG profile");
            var lobby = StartOfRound.Instance;
            if (lobby == null)
            {
                parts.Add("no lobby");
            }
            else
            {
                parts.Add(lobby.inShipPhase ? "in orbit"
                    : lobby.currentLevel != null ? "on " + lobby.currentLevel.PlanetName : "on a moon");
                if (lobby.gameStats != null) parts.Add($"day {lobby.gameStats.daysSpent}");
            }
            var network = GameNetworkManager.Instance;
            // The save name is shown only to a host that is hosting the game.
            if (host && network != null && network.isHostingGame)
                parts.Add("save " + network.currentSaveFileName);
            return string.Join(", ", parts);
        }
    }
}
