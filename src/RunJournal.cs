using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using GameNetcodeStuff;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LethalRPG;

/// <summary>
/// An append-only JSON-Lines record of one run, saved on the host's PC, so a human can read
/// what happened and point out balance problems: <c>BepInEx/LethalRPG/journal-&lt;save&gt;.jsonl</c>.
/// <para>
/// Only the host writes it; clients are told once that it is kept, and nothing is read back
/// from it. A file grown past <see cref="MaxBytes" /> is rotated, keeping
/// <see cref="OldFiles" /> old copies.</para>
/// <para>
/// Steam IDs and client ids never enter the file; players are written as <c>P1</c>, <c>P2</c>, ...</para>
/// A failure to build or write a line is caught and the line is lost; the host is told once
/// in the log.
/// </summary>
internal static class RunJournal
{
    /// <summary>The line format version, written as <c>v</c> on every line.</summary>
    internal const int Version = 1;

    internal const string FolderName = "LethalRPG";

    /// <summary>A file grown past this moves to <c>.1</c>.</summary>
    internal const long MaxBytes = 1024L * 1024;

    /// <summary>Rotated copies kept; the fourth-oldest falls off.</summary>
    internal const int OldFiles = 3;

    /// <summary>Longest save name used in a filename.</summary>
    internal const int MaxSaveChars = 40;

    private static string sid;
    private static string header;
    private static bool newSave;
    private static bool failed;
    private static bool warnedWrite;
    private static bool warnedRotate;

    /// <summary>
    /// Set when a rotation has failed: later writes stop trying to rotate, and the file grows
    /// past the cap until the session is reset.
    /// </summary>
    private static bool rotationFailed;

    private static string lastRules;

    /// <summary>The label of the purchases in flight; see <see cref="Via" />.</summary>
    private static string via;

    /// <summary>
    /// The day being counted since the last flush; replaced with a fresh one when it is written
    /// or the lobby ends.
    /// </summary>
    private static Day day = new();

    /// <summary>Clients already shown <see cref="NoticeText" />, as <see cref="Joined" /> may be called per connection.</summary>
    private static readonly HashSet<ulong> told = [];

    /// <summary>
    /// Anything in a save name that is not a Latin letter, digit, underscore or dash, replaced
    /// so the name cannot reach outside the folder.
    /// </summary>
    private static readonly Regex NotInFileName = new("[^A-Za-z0-9_-]");

    /// <summary>The notice a client is shown when the host keeps this journal.</summary>
    internal const string NoticeHeader = "Run journal";
    internal const string NoticeText = "The host records this run in a file on their PC to help balance LethalRPG: days, deaths, XP, scrap and purchases." + " Players appear only as P1, P2, ..., never by name or Steam ID. Nothing is sent anywhere.";

    internal static void ResetSession()
    {
        // Clearing sid and header makes the next write start a new session with a new id. Clearing
        // lastRules drops the rules baseline.
        sid = header = lastRules = null;
        // Clearing the warning flags lets each warning show again once in the new lobby.
        newSave = failed = warnedWrite = warnedRotate = rotationFailed = false;
        day = new Day();
        // Clients must be told again in a new lobby.
        told.Clear();
    }

    /// <summary>Records whether the save's progress was found, so the session line can mark a new save.</summary>
    internal static void SaveRead(bool found) => newSave = !found;

    /// <summary>The setting is on, this PC is the host's and the progress can be saved.</summary>
    internal static bool Recording =>
        Plugin.Cfg.RecordRunJournal.Value && RpgState.IsServer && RpgServer.CanPersist;

    /// <summary>
    /// Whether the last write failed, so the settings screen can say what happened instead of
    /// a live "on" over a dead file.
    /// </summary>
    internal static bool LastWriteFailed => failed;

    /// <summary>
    /// The per-save file name, <c>journal-&lt;save&gt;.jsonl</c>: the save name with anything but
    /// letters, digits, underscores and dashes replaced, cut to <see cref="MaxSaveChars" />, and
    /// "unknown" when nothing is left.
    /// </summary>
    internal static string FileName(string save)
    {
        // Every disallowed character becomes "_", for example "My Save!" becomes "My_Save_". A
        // null name is treated as empty.
        var safe = NotInFileName.Replace(save ?? "", "_");
        // The name is cut after replacing, so the file name stays at most MaxSaveChars characters
        // of save name.
        if (safe.Length > MaxSaveChars) safe = safe[..MaxSaveChars];
        // An empty save name gives "journal-unknown.jsonl".
        return $"journal-{(safe.Length == 0 ? "unknown" : safe)}.jsonl";
    }

    private static string SaveName() => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;

    /// <summary>
    /// Appends one line, writing the session's first as well (with everything known then); a
    /// <c>null</c> <paramref name="type" /> writes no line at all, so the session line can be
    /// written without an invented event. Any failure to build or write one line is lost rather
    /// than interrupting the run.
    /// </summary>
    internal static void Write(string type, JObject fields) =>
        Guard.Run(Guard.Journal, () => WriteNow(type, fields));

    private static void WriteNow(string type, JObject fields, bool whenOff = false, int? dayNumber = null)
    {
        if (!whenOff && !Recording) return;
        var name = FileName(SaveName());
        var file = Path.Combine(Folder(), name);
        if (header == null)
        {
            var start = Header();
            var first = Line("session", start);
            // If the session line cannot be written, the event line is dropped too. A file never
            // gets event lines without a session line first.
            if (!AppendLine(file, name, first, isHeader: true)) return;
            // The first line counts as written once it is on disk; if even that fails, the
            // next Write begins the session again with the file still unwritten.
            header = first;
            // Re-baselined here, as the header's own rules are: a rule change after this in
            // the same session is compared against them.
            lastRules = start["rules"].ToString(Formatting.None);
            Plugin.Log.LogInfo($"Run journal on: BepInEx/LethalRPG/{name}");
        }
        // The checks short-circuit. The debug log fires only for a "day" line that actually
        // reached the file, and a null type writes nothing beyond the session line.
        if (type != null && AppendLine(file, name, Line(type, fields, dayNumber), isHeader: false) && type == "day")
            Plugin.Log.LogDebug($"Run journal: day line written to {name}");
    }

    /// <summary>
    /// The settings screen's note on the setting: where each day goes, that it is off on the
    /// challenge moon, or that the last write failed. <c>null</c> where the toggle says nothing
    /// more (not the host's, off).
    /// </summary>
    internal static string InfoLine()
    {
        if (!Plugin.Cfg.RecordRunJournal.Value || !RpgState.IsServer) return null;
        // While progress cannot be saved, the only reason shown is the challenge moon. Otherwise
        // nothing is shown.
        if (!RpgServer.CanPersist)
            return StartOfRound.Instance != null && StartOfRound.Instance.isChallengeFile
                ? "Run journal: off on the challenge moon."
                : null;
        // The note also reports a failure when the journal guard has been disabled, not only when
        // a write failed.
        return failed || Guard.Journal.Disabled
            ? "Run journal: on, but the last write failed (see the BepInEx log)."
            : $"Run journal: on. Each day goes to BepInEx/LethalRPG/{FileName(SaveName())} on this PC"
              + " (players as P1, P2, ...; nothing is sent).";
    }

    /// <summary>
    /// Tells a client, once per connection, that the host keeps this journal. They stay in
    /// <see cref="told" /> until they leave.
    /// </summary>
    internal static void Joined(ulong clientId) => Guard.Run(Guard.Journal, () => Tell(clientId));

    /// <summary>
    /// Removing the client lets a rejoin be told again.
    /// </summary>
    internal static void ClientLeft(ulong clientId) => told.Remove(clientId);

    private static void Tell(ulong clientId)
    {
        // Add returns false for a client already told, so the notice is sent once per connection.
        if (Recording && told.Add(clientId))
            RpgNetwork.SendNotice(clientId, NoticeHeader, NoticeText);
    }

    /// <summary>The host changed the setting: start recording, or close the running file, now.</summary>
    internal static void OnRecordChanged(object sender, EventArgs e) => Guard.Run(Guard.Journal, RecordChanged);

    private static void RecordChanged()
    {
        if (Plugin.Cfg.RecordRunJournal.Value)
        {
            // Writes the session line now if none is on file yet.
            WriteNow(null, null);
            // Clients already in the lobby are told now, as they will not join again.
            foreach (var clientId in RpgNetwork.StateClients()) Tell(clientId);
            // Turning recording on keeps the header, so the session line is not written twice.
            // Only the off path below clears it.
            return;
        }
        else if (header != null && RpgState.IsServer && RpgServer.CanPersist)
            // A closing line, so the file marks where recording stopped.
            WriteNow("stop", null, whenOff: true);
        // Turning it on again starts with a fresh session line.
        header = null;
    }

    /// <summary>
    /// Labels the purchases made until the returned scope is disposed; a label already set
    /// further out is kept, and restored on disposal.
    /// </summary>
    internal static ViaScope Via(string how)
    {
        var outer = via;
        // ??= keeps a label set further out. The inner label applies only when none is set yet.
        via ??= how;
        // The scope stores the outer value, which may be null, and restores it on disposal, so
        // nested scopes unwind in order.
        return new ViaScope(outer);
    }

    /// <summary>One purchase, after it has been applied and paid. <paramref name="level" /> is the level it reached, <paramref name="price" /> the price, <paramref name="pay" /> what paid for it; <paramref name="full" />/<paramref name="shares" /> are written only when the price was split between more than one.</summary>
    internal static void Bought(PlayerControllerB player, UpgradeDef def, int level, int price,
        string pay, int full, int shares, bool atTerminal) =>
        Guard.Run(Guard.Journal, () =>
        {
            if (!Recording) return;
            // full and shares are written only for a price split between two or more. Otherwise
            // they stay null and Line drops them.
            var split = shares > 1;
            WriteNow("buy", BuyFields(RpgState.SlotName(player), def.Id, level, price, pay,
                split ? full : null, split ? shares : null, via ?? (atTerminal ? "terminal" : "menu")));
        });

    internal static JObject BuyFields(string p, string id, int lvl, int price, string pay,
        int? full, int? shares, string how) => new()
        {
            ["p"] = p, ["id"] = id, ["lvl"] = lvl, ["price"] = price, ["pay"] = pay,
            ["full"] = full, ["shares"] = shares, ["via"] = how
        };

    /// <summary>
    /// The levels a <see cref="PlayerProgress" /> has, as a map of upgrade id to the level reached;
    /// a <c>skillsOnly</c> map has only the unique upgrades. <c>null</c> when not recording.
    /// </summary>
    internal static JObject Levels(PlayerProgress progress, bool skillsOnly) =>
        Guard.Run(Guard.Journal, LevelsNow, progress, skillsOnly, (JObject)null);

    private static JObject LevelsNow(PlayerProgress progress, bool skillsOnly) =>
        Recording ? LevelMap(progress, skillsOnly) : null;

    private static JObject LevelMap(PlayerProgress progress, bool skillsOnly)
    {
        var o = new JObject();
        foreach (var d in Upgrades.All.Where(d => !skillsOnly || d.Unique))
        {
            var level = progress.GetLevel(d.Type);
            if (level > 0) o[d.Id] = level;
        }
        return o;
    }

    /// <summary>
    /// One respec, with the money and XP involved and the levels held; <c>team</c> is written
    /// only for a team respec.
    /// </summary>
    internal static void Respec(PlayerControllerB player, bool team, int money, int xp, JObject had) =>
        Guard.Run(Guard.Journal, () =>
        {
            if (Recording) WriteNow("respec", RespecFields(
                RpgState.SlotName(player),
                team ? true : (bool?)null, money, xp, had));
        });

    internal static JObject RespecFields(
        string p, bool? team, int money, int xp, JObject had) => new()
        {
            ["p"] = p, ["team"] = team, ["money"] = money, ["xp"] = xp, ["had"] = had
        };

    /// <summary>
    /// One payday: <paramref name="surplus" />, the configured share percentage,
    /// <paramref name="pool" /> and what was <paramref name="paid" />, whether it came from the
    /// ship's credits or the bonus, how it was <paramref name="split" />, each paid player's
    /// share and contribution (when <paramref name="amounts" /> is not null) and
    /// <paramref name="left" />, who was not paid and why.
    /// </summary>
    internal static void Payout(int surplus, int pool, int paid, bool fromCredits, string split,
        List<PlayerControllerB> players, List<PlayerProgress> records, int[] amounts,
        List<(PlayerControllerB who, string why)> left) =>
        Guard.Run(Guard.Journal, () =>
        {
            if (!Recording) return;
            // amounts, players and records are matched by index. All three must be the same length
            // and in the same order.
            var shares = amounts != null
                ? new JArray(players.Select((player, i) =>
                    (object)ShareFields(RpgState.SlotName(player), amounts[i],
                        records[i].Contribution)))
                : null;
            // When left is null or empty, the field is left out rather than written as an empty
            // array.
            var leftOut = left is { Count: > 0 }
                ? new JArray(left.Select(l => (object)LeftFields(RpgState.SlotName(l.who), l.why)))
                : null;
            WriteNow("payout",
                PayoutFields(
                    surplus, RpgState.Settings.SurplusSharePercent, pool, paid,
                    fromCredits ? "credits" : "bonus", split, shares, leftOut));
        });

    internal static JObject PayoutFields(
        int surplus, int pct, int pool, int paid, string from, string split, JArray shares, JArray left) => new()
        {
            ["surplus"] = surplus, ["pct"] = pct, ["pool"] = pool, ["paid"] = paid,
            ["from"] = from, ["split"] = split, ["shares"] = shares, ["left"] = left
        };

    internal static JObject ShareFields(string p, int amt, int contrib) => new()
        { ["p"] = p, ["amt"] = amt, ["contrib"] = contrib };

    internal static JObject LeftFields(string p, string why) => new() { ["p"] = p, ["why"] = why };

    /// <summary>
    /// One quota closed: <paramref name="profit" /> and <paramref name="fulfilled" /> as they
    /// were, and their difference as the surplus.
    /// </summary>
    internal static void Quota(int profit, int fulfilled) => Guard.Run(Guard.Journal, () =>
        Write("quota", QuotaFields(profit, fulfilled, fulfilled - profit)));

    internal static JObject QuotaFields(int profit, int fulfilled, int surplus) => new()
        { ["profit"] = profit, ["fulfilled"] = fulfilled, ["surplus"] = surplus };

    /// <summary>
    /// The crew was fired: the day counted so far is written first, then whether a reset
    /// applies and whether progress was kept.
    /// </summary>
    internal static void Fired(bool reset, bool progress)
    {
        // The counted day is written before the fired line, so the file keeps events in the order
        // they happened.
        Guard.Run(Guard.Journal, FlushDay);
        Write("fired", FiredFields(reset, progress));
    }

    internal static JObject FiredFields(bool reset, bool progress)
    {
        var o = new JObject { ["reset"] = reset };
        if (progress) o["progress"] = true;
        return o;
    }

    /// <summary>A debug command, with the player it was for when there is one.</summary>
    internal static void Debug(string cmd, PlayerControllerB player = null) =>
        Guard.Run(Guard.Journal, () => Write("debug", DebugFields(
            player != null ? RpgState.SlotName(player) : null, cmd)));

    /// <summary>
    /// The debug "buy all" for a player, as one line, unless the purchases in flight are
    /// already labelled as debug.
    /// </summary>
    internal static void MaxedAll(PlayerControllerB player) =>
        Guard.Run(Guard.Journal, () =>
        {
            // A "buy all" made inside a debug-labelled scope is skipped, because that command is
            // already written as its own debug line.
            if (via != "debug") Write("debug", DebugFields(RpgState.SlotName(player), "buy all"));
        });

    internal static JObject DebugFields(string p, string cmd) => new() { ["p"] = p, ["cmd"] = cmd };

    /// <summary>
    /// A full rules snapshot, written only when it changed since the last one.
    /// </summary>
    internal static void RulesChanged() => Guard.Run(Guard.Journal, () =>
    {
        // Until the session line is on disk, no rules line is written. The session line already
        // carries the rules and sets the baseline.
        if (!Recording || header == null) return;
        var rules = Rules(RpgState.Settings);
        var now = rules.ToString(Formatting.None);
        // The rules are compared as compact JSON text. Any changed value, or a changed slider
        // hash, makes a new line.
        if (now == lastRules) return;
        lastRules = now;
        WriteNow("rules", RulesFields(rules));
    });

    internal static JObject RulesFields(JObject rules) => new() { ["rules"] = rules };

    /// <summary>
    /// A switch of upgrade ownership, at the lever or in orbit, with the team budget and the
    /// <paramref name="share" /> each player got, when there is one.
    /// </summary>
    internal static void OwnershipSwitched(UpgradeOwnership from, UpgradeOwnership to, bool launching,
        int teamBudget, int? share) =>
        Guard.Run(Guard.Journal, () => Write("ownership",
            OwnershipFields(from.ToString(), to.ToString(), launching ? "lever" : "orbit", teamBudget, share)));

    internal static JObject OwnershipFields(string from, string to, string at, int teamBudget, int? share) =>
        new()
        {
            ["from"] = from, ["to"] = to, ["at"] = at, ["teamBudget"] = teamBudget,
            ["share"] = share
        };

    /// <summary>One player's slice of the day being counted.</summary>
    private sealed class DaySlot
    {
        public JToken Died;
        public Dictionary<string, int> Xp = [];
        public Dictionary<string, int> Kills = [];
        public bool Mod;
        public int Scrap;
        public int SecondWind;
        public int BlastShield;

        public DaySlot Copy()
        {
            // MemberwiseClone copies the fields shallowly. The death token and both count maps are
            // cloned here, so the copy shares no mutable state with the original.
            var copy = (DaySlot)MemberwiseClone();
            copy.Died = Died?.DeepClone();
            copy.Xp = new Dictionary<string, int>(Xp);
            copy.Kills = new Dictionary<string, int>(Kills);
            return copy;
        }
    }

    private sealed class Day
    {
        public bool Landed;
        public bool Ended;
        public int EndedOn;
        public bool Hosted;
        public bool Wipe;
        public bool HasMoon;
        public string Moon;
        public string Risk;
        public int MoonId;
        public int Weather;
        public int? Crew;
        public int? Players;
        public Dictionary<string, int> Xp = [];
        public Dictionary<string, int> Kills = [];
        public Dictionary<string, int> Unclaimed = [];
        public SortedDictionary<int, DaySlot> Slots = [];
        public bool Salvaged;
        /// <summary>
        /// Kept, KeptValue and Lost add up over all Salvaged calls in the day.
        /// </summary>
        public int Kept;
        public int KeptValue;
        public int Lost;

        public bool Any => Landed || Ended || Salvaged || Xp.Count > 0 || Kills.Count > 0
                           || Unclaimed.Count > 0 || Slots.Count > 0;

        public Day Copy()
        {
            var copy = (Day)MemberwiseClone();
            copy.Xp = new Dictionary<string, int>(Xp);
            copy.Kills = new Dictionary<string, int>(Kills);
            copy.Unclaimed = new Dictionary<string, int>(Unclaimed);
            // Each slot is copied as well. Copying only the sorted map would leave both days
            // sharing the same DaySlot objects.
            copy.Slots = new SortedDictionary<int, DaySlot>(Slots.ToDictionary(s => s.Key, s => s.Value.Copy()));
            return copy;
        }
    }

    /// <summary>Restores the label that was set before <see cref="Via" />.</summary>
    internal readonly struct ViaScope(string outer) : IDisposable
    {
        public void Dispose() => via = outer;
    }

    // ---- the day being counted; each hook runs under Guard.Run ----

    /// <summary>The slot of a player in the day being counted, made on first use; marked as modded once the player is in the modded crew.</summary>
    private static DaySlot Slot(PlayerControllerB player)
    {
        // The client id doubles as the slot key and the P number.
        var id = (int)player.playerClientId;
        if (!day.Slots.TryGetValue(id, out var slot)) day.Slots[id] = slot = new DaySlot();
        // The flag uses |=, so once a player has been seen in the modded crew, the slot stays
        // marked for the rest of the day.
        slot.Mod |= RpgState.ModdedCrew().Contains(player);
        return slot;
    }

    private static void Count(Dictionary<string, int> counts, string key, int n)
    {
        // TryGetValue leaves had at 0 for a missing key, so the first count of a key starts from
        // zero.
        counts.TryGetValue(key, out var had);
        counts[key] = had + n;
    }

    /// <summary>Whether this PC counts the day (the host's only); if so, the day is copied and marked with whether it can be saved.</summary>
    private static bool Counting()
    {
        if (!RpgState.IsServer) return false;
        // Every counting hook works on a fresh copy of the day. A Day object held elsewhere is
        // never changed by a later hook.
        day = day.Copy();
        // Hosted is refreshed on every counted event. OnLobbyEnd reads it because Recording may no
        // longer hold by then.
        day.Hosted = RpgServer.CanPersist;
        return true;
    }

    /// <summary>The landing: the moon, its risk and weather, and how many are in the modded crew and connected.</summary>
    internal static void Landed() => Guard.Run(Guard.Journal, () =>
    {
        if (!Counting()) return;
        var round = StartOfRound.Instance;
        var level = round != null ? round.currentLevel : null;
        day.Landed = true;
        day.HasMoon = level != null;
        if (day.HasMoon)
        {
            day.Moon = level.PlanetName;
            day.MoonId = level.levelID;
            day.Risk = level.riskLevel;
            day.Weather = (int)level.currentWeather;
        }
        day.Crew = RpgState.ModdedCrew().Count;
        day.Players = RpgState.ConnectedPlayers().Count();
    });

    /// <summary>XP granted to <paramref name="player" />, counted by source for the day and for the player.</summary>
    internal static void Xp(PlayerControllerB player, int amount, XpSource source) => Guard.Run(Guard.Journal, () =>
    {
        if (!Counting()) return;
        Count(day.Xp, source.ToString(), amount);
        Count(Slot(player).Xp, source.ToString(), amount);
    });

    /// <summary>One enemy kill; one with a null <paramref name="player" /> is counted as unclaimed.</summary>
    internal static void Kill(PlayerControllerB player, string type) => Guard.Run(Guard.Journal, () =>
    {
        if (!Counting()) return;
        var key = type ?? "unknown";
        if (player != null) { Count(day.Kills, key, 1); Count(Slot(player).Kills, key, 1); }
        else Count(day.Unclaimed, key, 1);
    });

    /// <summary>Scrap credited to a player, added to their running total for the day.</summary>
    internal static void Scrap(PlayerControllerB player, int amount) =>
        Guard.Run(Guard.Journal, () => { if (Counting()) Slot(player).Scrap += amount; });

    /// <summary>
    /// The day ended: its number, whether everyone died, and how each dead player died.
    /// </summary>
    internal static void DayEnded() => Guard.Run(Guard.Journal, () =>
    {
        if (!Counting()) return;
        var round = StartOfRound.Instance;
        day.Ended = true;
        day.EndedOn = DaysSpent();
        // Uses |=, so a wipe seen at one day end is not cleared by a later call for the same day.
        day.Wipe |= round != null && round.allPlayersDead;
        foreach (var player in RpgState.ConnectedPlayers().Where(p => p.isPlayerDead))
            Slot(player).Died = Name(player.causeOfDeath);
    });

    /// <summary>One save by a skill, counted for the local player: Blast Shield as such, any other as Second Wind.</summary>
    internal static void Saved(UpgradeType skill) => Guard.Run(Guard.Journal, () =>
    {
        var player = RpgState.LocalPlayer;
        // Saves are counted only for this PC's own player. Without one, the call does nothing.
        if (player == null || !Counting()) return;
        var slot = Slot(player);
        switch (skill)
        {
            case UpgradeType.BlastShield: slot.BlastShield++; break;
            // Every skill other than Blast Shield counts as Second Wind.
            default: slot.SecondWind++; break;
        }
    });

    /// <summary>Salvage kept, its value, and what was lost, added to the day.</summary>
    internal static void Salvaged(int kept, int value, int lost) => Guard.Run(Guard.Journal, () =>
    {
        if (!Counting()) return;
        day.Salvaged = true;
        day.Kept += kept;
        day.KeptValue += value;
        day.Lost += lost;
    });

    /// <summary>The ship is back: everything counted since landing is this day's record.</summary>
    internal static void OnShipReady() => Guard.Run(Guard.Journal, FlushDay);

    /// <summary>
    /// The day closed: if it landed or ended, it is written as done and a new one is started.
    /// </summary>
    private static void FlushDay()
    {
        // A day that neither landed nor ended is not flushed. Whatever was counted for it carries
        // into the next flush.
        if (!RpgState.IsServer || (!day.Landed && !day.Ended)) return;
        var counted = day;
        // The day is replaced even when not recording, so counts never carry across a flushed day.
        day = new Day();
        if (Recording) WriteDay(counted, done: true);
    }

    private static void WriteDay(Day counted, bool done, bool whenOff = false) =>
        WriteNow("day", DayLine(counted, done), whenOff, counted.Ended ? counted.EndedOn : null);

    /// <summary>
    /// The lobby closed: a day still counted is written as not done, when the setting is on
    /// and the day was counted where the progress could be saved.
    /// </summary>
    internal static void OnLobbyEnd() => Guard.Run(Guard.Journal, () =>
    {
        var counted = day;
        day = new Day();
        // whenOff lets the write pass even though Recording may already be false while the lobby
        // closes. It is still gated by the setting and by Hosted, which was captured while
        // counting.
        if (Plugin.Cfg.RecordRunJournal.Value && counted.Hosted && counted.Any)
            WriteDay(counted, done: false, whenOff: true);
    });

    /// <summary>One counted day as a line, with an entry per player counted that day or still connected.</summary>
    private static JObject DayLine(Day counted, bool done)
    {
        var round = StartOfRound.Instance;
        var time = TimeOfDay.Instance;
        var connected = RpgState.ConnectedPlayers().ToList();
        var crew = RpgState.ModdedCrew();
        var local = RpgState.LocalPlayer;
        var died = new Dictionary<string, int>();

        var players = new JArray();
        // These are the slots counted today plus the ids connected now, each taken once, in
        // ascending order. Slot s is written as P{s+1}, so client id 0 appears as P1.
        foreach (var slot in counted.Slots.Keys.Concat(connected.Select(p => (int)p.playerClientId)).Distinct().OrderBy(s => s))
        {
            var player = connected.FirstOrDefault(p => (int)p.playerClientId == slot);
            counted.Slots.TryGetValue(slot, out var stats);
            if (stats?.Died != null) Count(died, stats.Died.ToString(), 1);

            // A connected player's modded state comes from the crew as it is now. A player who has
            // left falls back to the flag recorded while they were counted.
            var mod = player != null ? crew.Contains(player) : stats is { Mod: true };
            var progress = mod ? RpgState.ProgressOf(player) : null;
            players.Add(DayPlayerFields(
                $"P{slot + 1}", mod,
                stats?.Died,
                Map(stats?.Xp),
                stats is { Scrap: not 0 } ? stats.Scrap : null,
                Map(stats?.Kills),
                player != null && player == local ? SavesFields(stats?.SecondWind ?? 0, stats?.BlastShield ?? 0) : null,
                progress != null ? LevelMap(progress, skillsOnly: false) : null,
                progress?.Xp,
                progress?.Budget,
                progress?.SpentMoney,
                progress?.SpentXp));
        }

        var team = RpgState.Data;
        return DayFields(
            counted.Landed, done, counted.HasMoon ? counted.Moon : null,
            counted.HasMoon ? counted.MoonId : null, counted.HasMoon ? counted.Risk : null,
            counted.HasMoon ? Name((LevelWeatherType)counted.Weather) : null,
            counted.Crew ?? crew.Count, counted.Players ?? connected.Count,
            done && round != null ? round.scrapCollectedLastRound : null, RpgServer.GroupCredits,
            time != null ? QuotaState(time.profitQuota, time.quotaFulfilled, time.daysUntilDeadline) : null,
            counted.Ended ? counted.Wipe : null,
            Map(died), Map(counted.Kills), Map(counted.Unclaimed), Map(counted.Xp) ?? [],
            counted.Salvaged ? SalvageFields(counted.Kept, counted.KeptValue, counted.Lost) : null,
            team != null && RpgState.Settings.TeamMode
                ? TeamFields(LevelMap(team.Team, skillsOnly: false), team.Team.Budget, team.Team.SpentMoney)
                : null,
            players);
    }

    internal static JObject DayFields(bool landed, bool done, string moon, int? moonId, string risk,
        JToken weather, int crew, int players, int? scrap, int? credits, JObject quota, bool? wipe,
        JObject deaths, JObject kills, JObject unclaimed, JObject xp, JObject salvage, JObject team,
        JArray p) => new()
        {
            ["landed"] = landed, ["done"] = done, ["moon"] = moon, ["moonId"] = moonId,
            ["risk"] = risk, ["weather"] = weather, ["crew"] = crew, ["players"] = players,
            ["scrap"] = scrap, ["credits"] = credits, ["quota"] = quota, ["wipe"] = wipe,
            ["deaths"] = deaths, ["kills"] = kills, ["unclaimed"] = unclaimed,
            ["xp"] = xp, ["salvage"] = salvage, ["team"] = team, ["p"] = p
        };

    /// <summary>
    /// A player's entry in the day line, without its <c>null</c> fields, so a player who saw
    /// nothing that day is not padded out with <c>null</c>s.
    /// </summary>
    internal static JObject DayPlayerFields(string p, bool mod, JToken died, JObject xp, int? scrap,
        JObject kills, JObject saves, JObject lvl, int? xpNow, int? budget, int? spentMoney,
        int? spentXp) =>
        WithoutNulls(new JObject
        {
            ["p"] = p, ["mod"] = mod, ["died"] = died, ["xp"] = xp, ["scrap"] = scrap,
            ["kills"] = kills, ["saves"] = saves, ["lvl"] = lvl,
            ["xpNow"] = xpNow, ["budget"] = budget, ["spentMoney"] = spentMoney,
            ["spentXp"] = spentXp
        });

    private static JObject WithoutNulls(JObject fields)
    {
        // The properties are listed before removing any, because removing from the JObject while
        // enumerating it would fail.
        foreach (var field in fields.Properties().Where(f => f.Value is JValue { Value: null }).ToList())
            field.Remove();
        return fields;
    }

    internal static JObject QuotaState(int profit, int fulfilled, int dl) =>
        new() { ["profit"] = profit, ["fulfilled"] = fulfilled, ["dl"] = dl };

    internal static JObject SalvageFields(int kept, int value, int lost) =>
        new() { ["kept"] = kept, ["value"] = value, ["lost"] = lost };

    internal static JObject SavesFields(int secondWind, int blastShield) =>
        new() { ["secondWind"] = secondWind, ["blastShield"] = blastShield };

    internal static JObject TeamFields(JObject lvl, int budget, int spentMoney) =>
        new() { ["lvl"] = lvl, ["budget"] = budget, ["spentMoney"] = spentMoney };

    /// <summary>A count map as a <see cref="JObject" />, or <c>null</c> where it is empty, so the field is left out rather than written as <c>{}</c>.</summary>
    private static JObject Map(Dictionary<string, int> counts)
    {
        // An empty or null map gives null, and the field is then left out. The day's total xp is
        // forced to {} instead.
        return counts is { Count: > 0 }
            ? new JObject(counts.Select(c => new JProperty(c.Key, c.Value)))
            : null;
    }
    /// <summary><see cref="StartOfRound.gameStats" />' own day count, or <c>0</c> without a round.</summary>
    private static int DaysSpent()
    {
        var round = StartOfRound.Instance;
        return round != null && round.gameStats != null ? round.gameStats.daysSpent : 0;
    }

    /// <summary>An enum as its name; a value the enum does not define as its number.</summary>
    private static JToken Name<T>(T value) where T : Enum =>
        Enum.IsDefined(typeof(T), value)
            ? value.ToString()
            : Convert.ToInt32(value, CultureInfo.InvariantCulture);

    /// <summary>A session line for what is known now.</summary>
    internal static string SessionLine() => Line("session", Header());

    /// <summary>The session line with <c>"cont":true</c> added, written at the top of a file the session continues in.</summary>
    internal static string Continued(string session) =>
        session[..^1] + ",\"cont\":true}";

    /// <summary>
    /// One line, stamped with the format version, its type, this session's id, the day and the
    /// number of quotas met; fields with a <c>null</c> value are left out.
    /// </summary>
    /// <param name="dayNumber">
    /// The day the line is about; <c>null</c> means the current one.
    /// </param>
    internal static string Line(string type, JObject fields, int? dayNumber = null)
    {
        // The session id is the first 8 hex digits of a new GUID. It is made once and kept until
        // ResetSession, so every line of a session, the continued session lines included, carries
        // the same sid.
        sid ??= Guid.NewGuid().ToString("N")[..8];
        var line = new JObject
        {
            ["v"] = Version,
            ["t"] = type,
            ["sid"] = sid,
            ["day"] = dayNumber ?? DaysSpent(),
            ["q"] = TimeOfDay.Instance != null ? TimeOfDay.Instance.timesFulfilledQuota : 0
        };
        // Fields with a null value are left out. A field named like a stamp key, such as "day",
        // replaces the stamp.
        foreach (var field in fields?.Properties() ?? Enumerable.Empty<JProperty>())
            if (field.Value is not JValue { Value: null })
                line[field.Name] = field.Value;
        return line.ToString(Formatting.None);
    }

    /// <summary>The fields of a session's first line: versions, the save, the scopes, the players, the rules and the detected mods.</summary>
    internal static JObject Header()
    {
        var manager = GameNetworkManager.Instance;
        var start = new JObject
        {
            ["date"] = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["mod"] = "0.10.0",
            ["build"] = "9a70785",
            ["proto"] = RpgNetwork.Protocol,
            ["game"] = SessionLog.GameVersion(),
            ["save"] = manager != null ? manager.currentSaveFileName : null,
            ["newSave"] = newSave,
            ["scope"] = RpgState.Data != null ? RpgState.Data.ActiveScope.ToString() : null,
            ["saveSkills"] = RpgState.Data != null ? RpgState.Data.ActiveSaveSkills.ToString() : null,
            ["players"] = RpgState.ConnectedPlayers().Count(),
            ["rules"] = Rules(RpgState.Settings)
        };
        // Repeated mod names are written once.
        start["mods"] = new JArray(Compat.Detected().Distinct().ToArray());
        return start;
    }

    /// <summary>
    /// FNV-1a over the UTF-8 of <paramref name="text" />, as eight lowercase hex digits.
    /// </summary>
    private static string Hash(string text)
    {
        // These are the 32-bit FNV-1a offset basis and prime. uint arithmetic wraps modulo 2^32,
        // so the multiply keeps the hash in 32 bits.
        var hash = 2166136261u;
        foreach (var b in Utf8.GetBytes(text))
            hash = (hash ^ b) * 16777619u;
        // "x8" pads with zeros, so the hash is always eight digits.
        return hash.ToString("x8");
    }

    /// <summary>
    /// A snapshot of the rules, including the preset the settings match
    /// (<see cref="RulesPresets.Matching" />) and a hash of the upgrade sliders.
    /// </summary>
    internal static JObject Rules(RpgSettings settings) => new()
    {
        ["preset"] = RulesPresets.Matching(settings).ToString(),
        ["currency"] = settings.Currency.ToString(),
        ["sharePct"] = settings.SurplusSharePercent,
        ["fromCredits"] = settings.TakeShareFromGroupCredits,
        ["split"] = settings.Split.ToString(),
        ["splitPrices"] = settings.SplitUpgradePrices,
        ["priceCap"] = settings.PriceShareCap,
        ["skills"] = settings.UniqueCurrency.ToString(),
        ["prereqs"] = settings.RequirePrerequisites,
        ["refundPct"] = settings.RefundPercent,
        ["resetOnFired"] = settings.ResetOnGameOver,
        ["progressScope"] = settings.ProgressScope.ToString(),
        ["saveSkills"] = settings.SaveScopedSkills.ToString(),
        ["difficulty"] = settings.Difficulty.ToString(),
        ["balancing"] = settings.Balancing.ToString(),
        ["ownership"] = settings.Ownership.ToString(),
        ["overlap"] = settings.OverlapPolicy.ToString(),
        ["debug"] = settings.DebugCommands,
        ["xp"] = new JObject
        {
            ["rank"] = settings.XpRankMultiplier,
            ["scrap"] = settings.XpPer100Scrap,
            ["kill"] = settings.XpPerKill,
            ["survived"] = settings.XpPerSurvivedDay,
            ["quota"] = settings.XpPerQuota
        },
        ["sliders"] = Hash(JsonConvert.SerializeObject(settings.Upgrades))
    };

    /// <summary>
    /// No byte order mark is written, so appending to an existing file never puts a mark in the
    /// middle of it.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>The size past which the file is rotated; changeable so a small one can be used.</summary>
    internal static long RotateBytes = MaxBytes;

    /// <summary>
    /// The folder the files live in, replaceable.
    /// </summary>
    internal static Func<string> Folder = () => Path.Combine(Paths.BepInExRootPath, FolderName);

    /// <summary>
    /// Appends text at the file's end, creating the folder first; replaceable.
    /// </summary>
    internal static Action<string, string> Append = (path, text) =>
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.AppendAllText(path, text, Utf8);
    };

    internal static Action<string, string> Move = File.Move;
    internal static Action<string> Delete = File.Delete;

    /// <summary>-1 when the file is not there.</summary>
    internal static Func<string, long> Length = path =>
    {
        // A missing file gives -1 and an empty one gives 0. AppendLine treats both as a fresh
        // file.
        var info = new FileInfo(path);
        return info.Exists ? info.Length : -1;
    };

    /// <summary>
    /// Whether an exception is one that touching a file can throw: I/O errors, a refused write
    /// (<see cref="UnauthorizedAccessException" />), a security restriction
    /// (<see cref="System.Security.SecurityException" />) or an unsupported path.
    /// </summary>
    private static bool FileError(Exception e) =>
        e is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException;

    /// <summary>True once <paramref name="line" /> is on the file's end.</summary>
    private static bool AppendLine(string path, string name, string line, bool isHeader)
    {
        // Lines end in "\n" on every platform, as JSON Lines expects.
        var written = line + "\n";
        try
        {
            var size = Length(path);
            // A missing or empty file, or one just rotated for being over the cap, starts with
            // the session line marked as continued, unless this line is the session line itself.
            var fresh = size <= 0;
            // A file is rotated only when it already holds data and this line would push it past
            // RotateBytes. For example, with the default 1,048,576: a 1,048,000-byte file and a
            // 700-byte line make 1,048,700, so the file rotates first. Once rotationFailed is set,
            // the file just keeps growing.
            if (!fresh && size + Utf8.GetByteCount(written) > RotateBytes && !rotationFailed
                && Rotate(path, name))
                fresh = true;
            // After a rotation or in an empty file, a copy of the session line marked "cont" goes
            // first, so each file can be read on its own. The session line itself never gets this
            // copy, and neither does any line while header is null.
            if (fresh && !isHeader && header != null) Append(path, Continued(header) + "\n");
            Append(path, written);
            // A later successful write clears the failure, so the settings note recovers without a
            // restart.
            failed = false;
            return true;
        }
        catch (Exception e) when (FileError(e))
        {
            // Only file errors are caught here. Other exceptions go up to Guard.Run.
            failed = true;
            Warn(ref warnedWrite, $"Run journal: could not write BepInEx/LethalRPG/{name} ({e.GetType().Name});"
                + " its lines are lost until it can be written again.");
            return false;
        }
    }

    /// <summary>
    /// Shifts the kept copies up by one, deleting the oldest when all <see cref="OldFiles" />
    /// are there, and moves the current file to <c>.1</c>; on failure,
    /// <see cref="rotationFailed" /> is set.
    /// </summary>
    private static bool Rotate(string path, string name)
    {
        string Old(int n) => $"{path}.{n}";
        try
        {
            var n = 1;
            while (n <= OldFiles && Length(Old(n)) >= 0) n++;
            // When all OldFiles copies exist, n would be 4. It is set back to 3 and .3 is deleted,
            // so the moves below have a free target.
            if (n > OldFiles) { n = OldFiles; Delete(Old(OldFiles)); }
            // The moves run from the highest copy down, so no move overwrites a copy still to be
            // shifted. With n = 3: .2 goes to .3, then .1 goes to .2.
            for (var i = n - 1; i >= 1; i--) Move(Old(i), Old(i + 1));
            // The current file moves last. The next Append then creates a new, empty file at path.
            Move(path, Old(1));
            return true;
        }
        catch (Exception e) when (FileError(e))
        {
            // Later appends skip rotation until ResetSession clears this flag, so a failing move
            // is not retried on every line.
            rotationFailed = true;
            Warn(ref warnedRotate, $"Run journal: could not move BepInEx/{FolderName}/{name} to {name}.1 ({e.GetType().Name});"
                + $" it grows past {MaxBytes / (1024 * 1024)} MB until the next lobby.");
            return false;
        }
    }

    /// <summary>Logs a warning once per lobby.</summary>
    private static void Warn(ref bool warned, string text)
    {
        // The flag is passed by reference, so writing and rotating each warn once, until
        // ResetSession clears both.
        if (warned) return;
        warned = true;
        Plugin.Log.LogWarning($"{text} (Shown once per lobby.)");
    }
}
