/*
 * Runs the host's consistency check across the lobby. Start builds a run with one line per player,
 * answers the host's own line at once from Expect, Collect and Compare, and sends each compatible
 * client a numbered ping. A client's OnPing collects its own values and replies; OnPong matches
 * the reply to its pending line, fills fields an older copy leaves out, and Compare turns the
 * differences into rated rows. Judge may trigger one full-state resync or one delayed retry before
 * a line is final, and Tick times out lines, starts due join-time checks and ends runs. All run,
 * pending-ping and rate-limit state is static and cleared by ResetSession.
 */
using GameNetcodeStuff;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Unity.Netcode;
using UnityEngine;

namespace LethalRPG
{
    /// <summary>
    /// The host asks every other PC what its LethalRPG copy reports for its own state, and compares the answers
    /// with what it expects for that player.
    /// It is only a reporting channel: nothing a PC reports here can change another PC or the saves.
    /// </summary>
    internal static class SelfTest
    {
        internal const int Format = 1;
        internal const float Tolerance = 0.001f;

        // How many failed patch groups one answer carries at most.
        internal const int MaxFailedPatches = 8;
        /// <summary>
        /// Clip cuts the Error and ProfileNote texts to this many characters.
        /// </summary>
        internal const int MaxTextLength = 120;

        /// <summary>
        /// Keys of the Factors and Applied dictionaries. SpeedNow appears only in Applied, as the
        /// current speed multiplier that the applied speed is checked against.
        /// </summary>
        internal const string Sprint = "sprint", Speed = "speed", Jump = "jump", Climb = "climb", Grab = "grab",
            OwlIntensity = "owlIntensity", OwlRange = "owlRange", SpeedNow = "speedNow";

        internal const float TimeoutSeconds = 5f;        // how long one ping is waited for
        internal const float RetrySeconds = 1f;          // pause before the second ask that decides transient from real
        internal const int MaxPongBytes = 32768;         // no answer is larger; the limit sits far above any real one

        internal const int PingLimit = 10;               // pings the host sends within one window
        internal const float PingWindowSeconds = 10f;
        internal const int MaxNames = 16;                // skill names and guarded areas shown per answer
        internal const string RunWord = "run=";

        internal const float AutoSeconds = 15f;          // delay before the self-test every newly joined player gets on its own
        internal const int MaxAutoRuns = 32;             // how many automatic runs are kept at most

        /// <summary>
        /// Each row name that Compare writes into SelfTestDiff.Row is in this list.
        /// </summary>
        internal static readonly string[] Rows = { "version", "state", "settings", "data", "levels", "others", "lobby", "inventory", "slots", "hp", "speeds", "patches", "error" };

        /// <summary>
        /// Compare reports factor rows and applied rows in this order. The Night Owl keys appear in
        /// Applied only for a player with night vision, so their applied rows are skipped
        /// otherwise.
        /// </summary>
        internal static readonly (string key, string label)[] FactorKeys =
        {
            (Sprint, "Sprint time"),
            (Speed, "Speed"),
            (Jump, "Jump"),
            (Climb, "Climb speed"),
            (Grab, "Grab distance"),
            (OwlIntensity, "Night Owl light"),
            (OwlRange, "Night Owl range")
        };

        /// <summary>
        /// Union of both dictionaries' ids: first every known upgrade in Upgrades.All order, then
        /// unknown ids sorted ordinally. With known order a, b and inputs {b, z} and {a}, the
        /// result is a, b, z.
        /// </summary>
        static IEnumerable<string> LevelIds(Dictionary<string, int> a, Dictionary<string, int> b)
        {
            var ids = new HashSet<string>(a.Keys.Concat(b.Keys));
            foreach (var u in Upgrades.All)
                if (ids.Remove(u.Id))
                    yield return u.Id;

            foreach (var id in ids.OrderBy(id => id, StringComparer.Ordinal))
                yield return id;
        }

        // Fingerprints and answers are read and written with the wire settings.
        static readonly JsonSerializer WireSerializer = JsonSerializer.Create(RpgJson.Wire);

        /// <summary>
        /// Ping ids keep growing across runs within a session, so a stale id never matches a newer
        /// pending one; only ResetSession sets both counters back to zero.
        /// </summary>
        static int pingIds;
        static int runs;

        /// <summary>
        /// Maps a ping id to the line waiting for that answer; lines of the checked run and of the
        /// automatic run share this map.
        /// </summary>
        static readonly Dictionary<int, SelfTestLine> pending = new();
        static readonly Dictionary<ulong, float> autoDue = new();       // newly connected players, clock time of the run
        /// <summary>
        /// lastRun is the terminal or menu run and autoRun the single join-time run. Start can
        /// begin while an automatic run is still open, so both can be running at once.
        /// </summary>
        static SelfTestRun lastRun;
        static SelfTestRun autoRun;
        static readonly List<SelfTestRun> autoRuns = new();             // automatic runs, oldest first
        static bool autoRunsDropped;
        /// <summary>
        /// True while Start finishes a run that had nobody to ask, so that Finish leaves out the
        /// terminal end line.
        /// </summary>
        static bool starting;
        internal static IReadOnlyList<SelfTestRun> AutoRuns => autoRuns;
        internal static bool AutoRunsDropped => autoRunsDropped;
        internal static SelfTestRun LastRun => lastRun;
        internal static bool Running => lastRun != null && lastRun.Running;

        static int ignored;              // wrong, duplicated or answered-too-late pongs written as lines so far
        const int MaxIgnoredLogged = 5;  // after that: no more such lines, no log flood

        // On a client: the times of the host's pings within the current window.
        static readonly List<float> pingTimes = new();
        /// <summary>
        /// Makes the notice about dropped pings a single log line per session.
        /// </summary>
        static bool loggedDropped;
        /// <summary>
        /// The client's last answered ping id, the run number it carried and the clock time, kept
        /// for display.
        /// </summary>
        static int lastPingId, lastPingRun;
        static float lastPingAt = -1f;
        internal static int LastPingId => lastPingId;
        internal static float LastPingAt => lastPingAt;
        internal static int LastPingRun => lastPingRun;

        // Reads the facts of this PC's own session.
        internal static Func<PlayerControllerB, PcFacts> Facts = ReadFacts;

        // Whether newly joined players get an automatic self-test.
        internal static Func<bool> AutoChecks = () => true;

        // Every value this PC's copy shows, in the forms the answer carries.
        internal static SelfTestAnswer Collect(PlayerControllerB local)
        {
            // Version, protocol and build are filled before anything else, so even a failed answer
            // still lets the host compare versions.
            var answer = new SelfTestAnswer
            {
                Version = Plugin.Version,
                Protocol = RpgNetwork.Protocol,
                Build = "9a70785"
            };
            // Without a local player, only the version fields and this error are sent.
            if (local == null)
            {
                answer.Error = "no player on this PC yet";
                return answer;
            }

            // One try covers all readers: an exception keeps whatever was read so far and adds a
            // clipped error, which Compare reports first as a Warning row.
            try
            {
                OwnState(answer);
                Derived(answer, local);

                answer.InventoryAllowed = Compat.InventoryUpgradeAllowed;
                answer.InventoryApplies = Compat.InventoryApplies;

                // Facts is a replaceable reader of the live session. Its -1 defaults for
                // SlotsAdded and AppliedMaxHealth pass through when no record exists, and Compare
                // then skips those checks.
                var facts = Facts(local);
                answer.SlotLengths = facts.SlotLengths;
                answer.SlotsAdded = facts.SlotsAdded;
                answer.SlotsHeld = facts.SlotsHeld;
                answer.AppliedMaxHealth = facts.AppliedMaxHealth;
                answer.Health = facts.Health;
                answer.Applied = facts.Applied;

                answer.FailedPatches = facts.FailedPatches;
                answer.LimitedSkills = facts.LimitedSkills;
                answer.GuardOff = facts.GuardOff;
                answer.ProfileNote = Clip(facts.ProfileNote);
            }
            catch (Exception e)
            {
                // A crash in plugin code is reported in the answer, never as missing data.
                answer.Error = Clip(e.GetType().Name + ": " + e.Message);
                Plugin.Log.LogWarning($"Self-test: could not read all of this PC's values: {e}");
                Guard.SelfTest.Count();
            }

            return answer;
        }

        // The host reports what it is about to send; a client, what it has taken from the host.
        static void OwnState(SelfTestAnswer answer)
        {
            // The host fingerprints the state it sends and a client the data it holds, so equal
            // prints mean the client holds exactly what was sent. The settings print is taken the
            // same way on both sides.
            if (RpgState.IsServer)
            {
                answer.HasHostData = true;
                answer.SettingsRevision = RpgState.SettingsRevision;
                answer.DataPrint = Fingerprint(RpgNetwork.StateData());
            }
            else
            {
                answer.HasHostData = RpgNetwork.HasHostData;
                // Only a client reports Seq; on the host it stays 0, and Compare checks the state
                // row only for remote lines.
                answer.Seq = RpgNetwork.LastTakenSeq;
                answer.SettingsRevision = RpgNetwork.HostSettingsRevision;
                answer.DataPrint = Fingerprint(RpgState.Data);
            }

            answer.SettingsPrint = Fingerprint(RpgState.Settings);
        }

        static void Derived(SelfTestAnswer answer, PlayerControllerB player)
        {
            var data = RpgState.Data;
            answer.LobbySlots = RpgState.SlotCount();
            answer.CrewSize = RpgState.CrewSize();
            answer.PriceShares = RpgState.PriceShareCount();
            var progress = RpgState.ProgressOf(player);
            answer.Budget = progress.Budget;
            answer.Xp = progress.Xp;
            answer.SpentXp = progress.SpentXp;
            answer.ProfileLoaded = progress.ProfileLoaded;
            // The team budget is reported only under team ownership with a team present, and is 0
            // otherwise, so both sides compare 0 in that case.
            answer.TeamBudget = data != null && data.ActiveOwnership == UpgradeOwnership.Team && data.Team != null
                ? data.Team.Budget
                : 0;
            // Only levels above zero are stored, so an absent id means level 0; Compare reads
            // absent ids as 0.
            answer.Levels = new Dictionary<string, int>();
            foreach (var def in Upgrades.All)
            {
                int level = RpgState.Level(player, def.Type);
                if (level > 0) answer.Levels[def.Id] = level;
            }

            // One hash per connected player, keyed by slot name, so each PC's view of everyone's
            // levels can be compared without sending the levels themselves.
            answer.LevelPrints = new Dictionary<string, string>();
            foreach (var other in RpgState.ConnectedPlayers())
                if (other != null)
                    answer.LevelPrints[RpgState.SlotName(other)] = LevelPrint(other);

            // Extra slots wanted beyond the base count; Compare adds BaseSlots back when it
            // displays them.
            answer.SlotsWant = RpgState.SlotCount(player) - Upgrades.BaseSlots;
            answer.MaxHealth = RpgState.MaxHealth(player);
            // The Night Owl factors only count while the skill is owned.
            bool owl = RpgState.Has(player, UpgradeType.NightOwl);
            // Night Owl factors are 1 when the skill is not owned, so such a player matches a
            // client that reports 1.
            answer.Factors = new Dictionary<string, float>
            {
                [Sprint] = RpgState.SprintTimeMultiplier(player),
                [Speed] = RpgState.MovementSpeedMultiplier(player),
                [Jump] = RpgState.JumpForceMultiplier(player),
                [Climb] = RpgState.ClimbSpeedMultiplier(player),
                [Grab] = RpgState.GrabDistanceMultiplier(player),
                [OwlIntensity] = owl ? RpgState.Param(UpgradeType.NightOwl, "BrightnessMultiplier") : 1f,
                [OwlRange] = owl ? RpgState.Param(UpgradeType.NightOwl, "RangeMultiplier") : 1f
            };
        }

        static PcFacts ReadFacts(PlayerControllerB local)
        {
            // SlotLengths covers every connected player; Health is this player's current health.
            var facts = new PcFacts { SlotLengths = SlotLengths(), Health = local.health };

            // The session's own counter of added slots, and which of the extra slots still hold items.
            if (local.ItemSlots is { } slots && StatApplier.slotBooks.TryGetValue(local, out var slotBook))
            {
                // Without a slot book for this player, SlotsAdded stays -1 and SlotsHeld stays 0.
                facts.SlotsAdded = slotBook.Added;
                // Only the slots beyond the wanted count: the others are legitimately in use.
                var extra = System.Math.Max(0, slotBook.Added - (RpgState.SlotCount(local) - Upgrades.BaseSlots));
                // Counts held items in the last extra slots only: with 6 slots, 3 added and 1
                // wanted, extra is 2, so indices 4 and 5 are checked.
                for (int i = System.Math.Max(0, slots.Length - extra); i < slots.Length; i++)
                    if (slots[i] != null) facts.SlotsHeld++;
            }

            // Without the applier instance, AppliedMaxHealth stays -1 and Applied stays null,
            // which turns off the applied checks in Compare.
            var applier = StatApplier.Instance;
            if (applier != null)
            {
                facts.AppliedMaxHealth = applier.lastLocalMaxHealth;
                if (applier.applied != null && applier.applied.TryGetValue(local, out var factors))
                {
                    facts.Applied = new Dictionary<string, float>
                    {
                        [Sprint] = factors.SprintTime,
                        [Speed] = factors.MovementSpeed,
                        [Jump] = factors.JumpForce,
                        [Climb] = factors.ClimbSpeed,
                        [Grab] = factors.GrabDistance,
                        [SpeedNow] = RpgState.CurrentSpeedMultiplier(local)
                    };
                    // The Night Owl values are reported only for a player with night vision;
                    // otherwise Compare finds no key and skips those applied rows.
                    if (local.nightVision != null)
                    {
                        facts.Applied[OwlIntensity] = factors.NightVisionIntensity;
                        facts.Applied[OwlRange] = factors.NightVisionRange;
                    }
                }
            }

            // At most MaxFailedPatches failed patch groups are copied.
            facts.FailedPatches = Plugin.FailedPatches.Take(MaxFailedPatches).ToList();
            // Limited skills are reported by their display name.
            facts.LimitedSkills = Compat.LimitedSkills().Select(skill => Upgrades.Get(skill).DisplayName).ToList();
            facts.GuardOff = Guard.All.Where(area => area.Disabled).Select(area => area.Name).ToList();
            facts.ProfileNote = LocalProfile.Problem();
            return facts;
        }

        /// <summary>
        /// Keyed by slot name; a player without item slots counts as 0.
        /// </summary>
        static Dictionary<string, int> SlotLengths()
        {
            var slotLengths = new Dictionary<string, int>();
            foreach (var playerObject in RpgState.ConnectedPlayers())
                if (playerObject != null) slotLengths[RpgState.SlotName(playerObject)] = playerObject.ItemSlots?.Length ?? 0;

            return slotLengths;
        }

        /// <summary>
        /// Builds what the host or a client expects a given player's answer to contain, starting
        /// from this PC's own version fields.
        /// </summary>
        internal static SelfTestExpectation Expect(PlayerControllerB player)
        {
            // Starts from this PC's own version; for another player on the host, replaced by what its hello said.
            var values = new SelfTestAnswer
            {
                Version = Plugin.Version,
                Protocol = RpgNetwork.Protocol,
                Build = "9a70785"
            };
            var expectation = new SelfTestExpectation { Values = values };
            // This PC's own player, or a client checking itself: its own state is what is expected.
            if (player == RpgState.LocalPlayer || !RpgState.IsServer)
            {
                // These are the same OwnState and Derived calls Collect makes, so for a local line
                // only the rows fed by live facts or applied values, or state that changed between
                // the two calls, can differ.
                OwnState(values); Derived(values, player);
                values.InventoryAllowed = Compat.InventoryUpgradeAllowed;
                values.InventoryApplies = Compat.InventoryApplies;
                values.SlotLengths = SlotLengths();
                // A blocking setting names what manages the slots; without one, this PC's own
                // conflicting inventory mod is named.
                expectation.SlotsManagedBy = RpgState.Settings.InventoryBlockedBy ?? Compat.InventoryConflict;
                return expectation;
            }

            // Only the host asking about another player gets this far.
            expectation.Remote = true;
            string helloConflict = null;
            // Without a client id, Seq stays 0 and the expected version stays this PC's own.
            if (RpgState.ClientIdOf(player) is { } clientId)
            {
                if (RpgServer.HelloOf(clientId, out var hello))
                {
                    expectation.HelloKnown = true;
                    values.Version = hello.Version;
                    values.Protocol = hello.Protocol;
                    values.Build = hello.Build;
                    // An empty InventoryMod in the hello means that PC has no inventory mod; any
                    // other value names the conflicting mod, which is later shown in slot rows.
                    values.InventoryAllowed = hello.InventoryMod == "";
                    helloConflict = hello.InventoryMod == "" ? null : hello.InventoryMod;
                }

                // The sequence number last sent to this client is what the client should report.
                values.Seq = RpgNetwork.SentSeq(clientId);
                // The parts that went with the last state sent to this client.
                expectation.StateReason = string.Join(", ", RpgNetwork.DeliveryParts(clientId, false).Skip(1));
            }

            // A client is expected to have host data once anything at all has been sent to it.
            values.HasHostData = values.Seq > 0;
            values.SettingsRevision = RpgState.SettingsRevision;
            values.SettingsPrint = Fingerprint(RpgState.Settings);
            // Fingerprints the same StateData a host's own answer uses, so host and client are
            // compared on what was actually sent.
            values.DataPrint = Fingerprint(RpgNetwork.StateData());
            // The upgrade applies on that client only when it has no inventory mod and no blocking
            // setting is active here.
            values.InventoryApplies = values.InventoryAllowed && RpgState.Settings.InventoryBlockedBy == null;
            Derived(values, player);
            values.SlotLengths = SlotLengths();
            expectation.SlotsManagedBy = RpgState.Settings.InventoryBlockedBy ?? helloConflict;
            return expectation;
        }

        // Differences as lines: text for the menu, log text for compact lobby logs. The verdict is rated from row kinds, not numbers.
        internal static List<SelfTestDiff> Compare(SelfTestExpectation expected, SelfTestAnswer answer, string who)
        {
            var diffs = new List<SelfTestDiff>();
            var values = expected.Values;
            bool remote = expected.Remote;
            // here, onPc and whose make the row texts read correctly for a remote PC or for this
            // one.
            string here = remote ? "there" : "here";
            string onPc = remote ? who + "'s PC" : "this PC";
            string whose = remote ? who : "this PC";

            // Each row has a menu text and a short log form; in the log forms the answer's value
            // comes first, then "vs", then the expected value.
            void Add(string row, SelfTestKind kind, string text, string log)
                => diffs.Add(new SelfTestDiff { Row = row, Kind = kind, Text = text, Log = log });

            // Number differences are rated Resync, which makes Judge resend the full state once.
            void AddNumber(string label, string key, int hostValue, int value)
            {
                if (hostValue != value)
                    Add("data", SelfTestKind.Resync, $"{label}: host {hostValue}, {who} {value}", $"{key} {value} vs {hostValue}");
            }

            // An errored answer says what its pieces are worth, so it is reported first.
            if (answer.Error != null)
                Add("error", SelfTestKind.Warning, $"Error on {onPc} while checking (see {(remote ? "its" : "the")} log)",
                    $"error: {answer.Error}");

            // The version line is compared with the hello's own words.
            if (remote && expected.HelloKnown)
            {
                // A remote answer must agree with its own hello; the build is compared only when
                // the hello named one. A hello with build A and an answer with build B gives a
                // Mismatch row.
                if (answer.Version != values.Version || answer.Protocol != values.Protocol ||
                    (values.Build != "" && answer.Build != values.Build))
                    Add("version", SelfTestKind.Mismatch,
                        $"Version: hello said {VersionWords(values)}, answer says {VersionWords(answer)}",
                        $"version {VersionWords(answer)} vs hello {VersionWords(values)}");
                else if (answer.Version != Plugin.Version || (answer.Build != "" && answer.Build != "9a70785"))
                {
                    // The build is only shown alongside the same version as this PC's.
                    var shown = answer.Version == Plugin.Version
                        ? answer.Version + "+" + answer.Build
                        : answer.Version;
                    // Info rows never change the verdict, so a version that differs from this PC's
                    // but agrees with its hello does not fail the line.
                    Add("version", SelfTestKind.Info, $"LethalRPG {shown}, compatible", $"version {shown}");
                }
            }

            // Whether a state or data row was added: then the host's reason for its last send is shown too.
            bool stateOrDataDiffers = false;
            // The state row exists only for remote lines. Either field differing adds it, and a
            // client without host data is shown as "none" whatever Seq it sent.
            if (remote)
            {
                // A client without host data counts as having no state at all.
                if (answer.Seq != values.Seq || answer.HasHostData != values.HasHostData)
                {
                    stateOrDataDiffers = true;
                    Add("state", SelfTestKind.Resync,
                        $"State: {who} has {SeqText(answer.HasHostData ? answer.Seq : 0)}, host sent {SeqText(values.Seq)}",
                        $"state {SeqText(answer.HasHostData ? answer.Seq : 0)} of {SeqText(values.Seq)}");
                }
            }

            // The revision is compared first, and the prints only when the revisions agree, so
            // there is at most one settings row.
            if (answer.SettingsRevision != values.SettingsRevision)
                Add("settings", SelfTestKind.Resync, $"Settings: differ (revision {answer.SettingsRevision}, host {values.SettingsRevision})",
                    $"settings revision {answer.SettingsRevision} vs {values.SettingsRevision}");
            else if (answer.SettingsPrint != values.SettingsPrint)
                Add("settings", SelfTestKind.Resync, $"Settings: differ (host {Short(values.SettingsPrint)}, {who} {Short(answer.SettingsPrint)})",
                    $"settings {Short(answer.SettingsPrint)} vs {Short(values.SettingsPrint)}");

            if (answer.DataPrint != values.DataPrint)
            {
                stateOrDataDiffers = true;
                Add("data", SelfTestKind.Resync, $"Data: differs (host {Short(values.DataPrint)}, {who} {Short(answer.DataPrint)})",
                    $"data {Short(answer.DataPrint)} vs {Short(values.DataPrint)}");
            }

            // The reason of the last delivery is added as Info only next to a state or data row,
            // where it can explain the difference.
            if (stateOrDataDiffers && !string.IsNullOrEmpty(expected.StateReason))
                Add("state", SelfTestKind.Info, $"Host: {expected.StateReason}", $"host: {expected.StateReason}");

            AddNumber("Budget", "budget", values.Budget, answer.Budget);
            AddNumber("XP", "xp", values.Xp, answer.Xp);
            AddNumber("Spent XP", "spentxp", values.SpentXp, answer.SpentXp);
            AddNumber("Team budget", "teambudget", values.TeamBudget, answer.TeamBudget);
            if (values.ProfileLoaded != answer.ProfileLoaded)
                Add("data", SelfTestKind.Resync, $"Profile loaded: host {YesNo(values.ProfileLoaded)}, {who} {YesNo(answer.ProfileLoaded)}",
                    $"profile {YesNo(answer.ProfileLoaded)} vs {YesNo(values.ProfileLoaded)}");

            if (answer.Levels != null && values.Levels != null)
            {
                foreach (var id in LevelIds(values.Levels, answer.Levels))
                {
                    // An id absent on either side counts as level 0: a host level of 2 for an id
                    // the answer lacks gives "host 2, <who> 0".
                    int hostLevel = values.Levels.TryGetValue(id, out int h) ? h : 0;
                    int level = answer.Levels.TryGetValue(id, out int l) ? l : 0;
                    if (hostLevel != level)
                    {
                        // An id with no known upgrade is labelled with the raw id.
                        string label = Upgrades.All.FirstOrDefault(def => def.Id == id)?.DisplayName ?? id;
                        Add("levels", SelfTestKind.Resync, $"{label}: host {hostLevel}, {who} {level}", $"{id} {level} vs {hostLevel}");
                    }
                }
            }

            // Other players' level hashes are checked in slot order P0, P1 and so on; a player
            // present on only one side is skipped.
            if (answer.LevelPrints != null && values.LevelPrints != null)
                foreach (var entry in values.LevelPrints.OrderBy(e => SlotOrder(e.Key)).ThenBy(e => e.Key, StringComparer.Ordinal))
                {
                    if (entry.Key == who) continue; // the player's own levels are compared above
                    if (answer.LevelPrints.TryGetValue(entry.Key, out var print) && print != entry.Value)
                        Add("others", SelfTestKind.Resync, $"Levels of {entry.Key} differ on {onPc}", $"levels of {entry.Key} differ");
                }

            // A different player-slot count is a Mismatch that no resync fixes; crew size and
            // price shares can lag, so they are Transient and get one retry.
            if (answer.LobbySlots != values.LobbySlots)
                Add("lobby", SelfTestKind.Mismatch, $"Player slots: host {values.LobbySlots}, {who} {answer.LobbySlots}",
                    $"playerslots {answer.LobbySlots} vs {values.LobbySlots}");
            if (answer.CrewSize != values.CrewSize)
                Add("lobby", SelfTestKind.Transient, $"Crew: host {values.CrewSize}, {who} {answer.CrewSize}",
                    $"crew {answer.CrewSize} vs {values.CrewSize}");
            if (answer.PriceShares != values.PriceShares)
                Add("lobby", SelfTestKind.Transient, $"Price shares: host {values.PriceShares}, {who} {answer.PriceShares}",
                    $"shares {answer.PriceShares} vs {values.PriceShares}");

            // The inventory state of another PC is only known from its hello.
            if (!remote || expected.HelloKnown)
            {
                // Checked only locally or when the hello is known, because otherwise the expected
                // inventory flags have no source.
                if (answer.InventoryAllowed != values.InventoryAllowed)
                    Add("inventory", SelfTestKind.Mismatch,
                        $"Inventory mod on {onPc}: hello said {(values.InventoryAllowed ? "none" : "one")}, answer says {(answer.InventoryAllowed ? "none" : "one")}",
                        $"inventoryallowed {OnOff(answer.InventoryAllowed)} vs {OnOff(values.InventoryAllowed)}");
                if (answer.InventoryApplies != values.InventoryApplies)
                    Add("inventory", SelfTestKind.Mismatch, $"Inventory upgrade: host says {OnOff(values.InventoryApplies)}, {who} {OnOff(answer.InventoryApplies)}",
                        $"inventory {OnOff(answer.InventoryApplies)} vs {OnOff(values.InventoryApplies)}");
            }

            // Names what manages the slots; it is added to slot-array rows only when the upgrade
            // does not apply.
            string suffix = !values.InventoryApplies && expected.SlotsManagedBy != null ? $" (slots managed by {expected.SlotsManagedBy})" : "";
            if (answer.SlotsWant != values.SlotsWant)
                Add("slots", SelfTestKind.Transient, $"Slots of {who}: host {Upgrades.BaseSlots + values.SlotsWant}, {who} {Upgrades.BaseSlots + answer.SlotsWant}",
                    $"slots {Upgrades.BaseSlots + answer.SlotsWant} vs {Upgrades.BaseSlots + values.SlotsWant}");
            // A SlotsAdded of -1 means the client had no slot record, which skips this check.
            if (answer.InventoryApplies && answer.SlotsAdded >= 0)
            {
                // Counts added slots beyond those wanted: 3 added and 1 wanted gives 2. Held items
                // turn this into an Info row, since they keep the slots from being removed. Any
                // other non-zero value, including a negative one when fewer slots were added than
                // wanted, is Transient.
                int removable = answer.SlotsAdded - System.Math.Max(0, answer.SlotsWant);
                if (removable > 0 && answer.SlotsHeld > 0)
                    // These slots cannot be taken away while they hold items.
                    Add("slots", SelfTestKind.Info,
                        removable == 1 ? "1 extra slot still holds an item" : $"{removable} extra slots, {answer.SlotsHeld} still holding items",
                        $"slots {removable} extra held");
                else if (removable != 0)
                    Add("slots", SelfTestKind.Transient, $"Slots applied on {whose}: {Upgrades.BaseSlots + answer.SlotsAdded}, should be {Upgrades.BaseSlots + answer.SlotsWant}",
                        $"slotsapplied {Upgrades.BaseSlots + answer.SlotsAdded} vs {Upgrades.BaseSlots + answer.SlotsWant}");
            }
            // Slot array lengths are only compared for another PC.
            if (remote && answer.SlotLengths != null && values.SlotLengths != null)
                foreach (var entry in values.SlotLengths.OrderBy(e => SlotOrder(e.Key)).ThenBy(e => e.Key, StringComparer.Ordinal))
                    if (answer.SlotLengths.TryGetValue(entry.Key, out int length) && length != entry.Value)
                        Add("slots", SelfTestKind.Transient,
                            $"Slots of {entry.Key} on {onPc}: {length}, host {entry.Value}{suffix}", $"slotarray {entry.Key} {length} vs {entry.Value}");

            // A max HP difference from state is Resync; an applied value that lags the computed
            // one is Transient; health above the maximum is only Info.
            if (answer.MaxHealth != values.MaxHealth)
                Add("hp", SelfTestKind.Resync, $"Max HP: host {values.MaxHealth}, {who} {answer.MaxHealth}",
                    $"maxhp {answer.MaxHealth} vs {values.MaxHealth}");
            if (answer.AppliedMaxHealth >= 0 && answer.AppliedMaxHealth != answer.MaxHealth)
                Add("hp", SelfTestKind.Transient, $"Max HP applied on {whose}: {answer.AppliedMaxHealth}, should be {answer.MaxHealth}",
                    $"maxhpapplied {answer.AppliedMaxHealth} vs {answer.MaxHealth}");
            if (answer.Health > answer.MaxHealth)
                Add("hp", SelfTestKind.Info, $"HP {answer.Health} above max {answer.MaxHealth}: another health mod?",
                    $"hp {answer.Health} above {answer.MaxHealth}");

            // Computed factors are compared within Tolerance in FactorKeys order; a key missing on
            // either side is skipped.
            if (answer.Factors != null && values.Factors != null)
                foreach (var (key, label) in FactorKeys)
                {
                    if (!values.Factors.TryGetValue(key, out var hostValue) || !answer.Factors.TryGetValue(key, out var value)) continue;
                    if (!Agree(hostValue, value))
                        Add("speeds", SelfTestKind.Resync, $"{label}: host {Times(hostValue, value)}, {who} {Times(value, hostValue)}",
                            $"{key} {Times(value, hostValue)} vs {Times(hostValue, value)}");
                }

            // Each applied factor is compared with the answer's own computed factor, except speed,
            // which is compared with the answer's SpeedNow from Applied.
            if (answer.Applied != null && answer.Factors != null)
                foreach (var (key, label) in FactorKeys)
                {
                    var factor = key == Speed ? SpeedNow : key;
                    if (!answer.Applied.TryGetValue(key, out var applied) ||
                        !(key == Speed ? answer.Applied : answer.Factors).TryGetValue(factor, out var should) ||
                        Agree(applied, should)) continue;
                    // The applied speed is compared with the current speed multiplier, which includes e.g. crouching.
                    Add("speeds", SelfTestKind.Transient, $"Applied on {whose}: {label.ToLowerInvariant()} {Times(applied, should)}, should be {Times(should, applied)}",
                        $"{key}applied {Times(applied, should)} vs {Times(should, applied)}");
                }

            // A full list may have been clipped.
            if (answer.FailedPatches != null && answer.FailedPatches.Count > 0)
            {
                int count = answer.FailedPatches.Count;
                // Exactly MaxFailedPatches entries may be a list clipped by the client's Take or
                // by Names here, so the row then reads "at least 8".
                string prefix = count >= MaxFailedPatches ? "at least " : "";
                Add("patches", SelfTestKind.Warning,
                    $"{prefix}{count} patch group{(count == 1 ? "" : "s")} failed {here}: {string.Join(", ", answer.FailedPatches)}",
                    $"failed " + string.Join(",", answer.FailedPatches));
            }

            if (answer.LimitedSkills != null && answer.LimitedSkills.Count > 0)
                Add("patches", SelfTestKind.Warning, $"{string.Join(", ", answer.LimitedSkills)} may not work {here} (another mod changed the game's code)",
                    $"limited " + string.Join(",", answer.LimitedSkills));
            if (answer.GuardOff != null && answer.GuardOff.Count > 0)
                Add("patches", SelfTestKind.Warning, $"Switched off {here} after errors: {string.Join(", ", answer.GuardOff)}",
                    $"off " + string.Join(",", answer.GuardOff));
            if (!string.IsNullOrEmpty(answer.ProfileNote))
                Add("patches", SelfTestKind.Warning, $"Profile {here}: {answer.ProfileNote}", $"profile: {answer.ProfileNote}");
            return diffs;
        }

        /// <summary>
        /// The first Mismatch, Resync or Transient row decides Mismatch at once; otherwise any
        /// Warning row gives Warning, and Info rows alone give Ok. Info plus Warning gives Warning.
        /// </summary>
        internal static SelfTestVerdict VerdictOf(IEnumerable<SelfTestDiff> diffs)
        {
            var result = SelfTestVerdict.Ok;
            foreach (var diff in diffs)
            {
                if (diff.Kind is SelfTestKind.Mismatch or SelfTestKind.Resync or SelfTestKind.Transient)
                    return SelfTestVerdict.Mismatch;
                if (diff.Kind == SelfTestKind.Warning) result = SelfTestVerdict.Warning;
            }
            return result;
        }

        /// <summary>
        /// Compared in double with a tiny slack above Tolerance, so a float gap of about 0.001
        /// still agrees: 1.0 and 1.001 agree, 1.0 and 1.0015 do not.
        /// </summary>
        static bool Agree(float a, float b) => Math.Abs((double)a - b) <= Tolerance + 0.000001;
        /// <summary>
        /// Shows two decimals, or three when both values would read the same at two: 1.2004 and
        /// 1.2021 show as x1.200 and x1.202 instead of x1.20 twice.
        /// </summary>
        static string Times(float value, float other)
        {
            string text = value.ToString("F2", CultureInfo.InvariantCulture);
            return "x" + (text == other.ToString("F2", CultureInfo.InvariantCulture)
                ? value.ToString("F3", CultureInfo.InvariantCulture) : text);
        }
        static string VersionWords(SelfTestAnswer answer)
            => $"{(string.IsNullOrEmpty(answer.Version) ? "?" : answer.Version)}{(string.IsNullOrEmpty(answer.Build) ? "" : "+" + answer.Build)} protocol {answer.Protocol}";
        /// <summary>
        /// Zero and negative sequence numbers read "none"; others read like "#5".
        /// </summary>
        static string SeqText(int seq) => seq <= 0 ? "none" : "#" + seq.ToString(CultureInfo.InvariantCulture);
        static string YesNo(bool value) => value ? "yes" : "no";
        static string OnOff(bool value) => value ? "on" : "off";
        /// <summary>
        /// Orders slot names such as "P3" by their number; anything else, including "P" alone or
        /// "P-1", sorts last, because NumberStyles.None rejects signs and spaces.
        /// </summary>
        static int SlotOrder(string slot)
            => slot != null && slot.Length > 1 && slot[0] == 'P' &&
               int.TryParse(slot.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out int n)
                ? n : int.MaxValue;
        // Trimmed so a long note cannot break the log line.
        static string Clip(string text) => text != null && text.Length > MaxTextLength ? text.Substring(0, MaxTextLength) : text;

        /// <summary>
        /// Serializes with the wire settings, writes a canonical text and hashes it. A null value
        /// becomes the null token, so every null input gets the same print.
        /// </summary>
        internal static string Fingerprint(object value)
        {
            var token = value == null
                ? JValue.CreateNull()
                : JToken.FromObject(value, WireSerializer);
            var text = new StringBuilder();
            Canonical(token, text);
            return Hash(text.ToString());
        }

        /// <summary>
        /// Six characters suffice for display; an empty or missing print reads "none".
        /// </summary>
        internal static string Short(string print) => string.IsNullOrEmpty(print) ? "none" : print.Length > 6 ? print[..6] : print;

        /// <summary>
        /// Every upgrade in Upgrades.All order is included, even at level 0, so the print changes
        /// with any level change, including a drop to 0.
        /// </summary>
        internal static string LevelPrint(PlayerControllerB player)
            => Hash(string.Join(",", Upgrades.All.Select(def => def.Id + "=" + RpgState.Level(player, def.Type).ToString(CultureInfo.InvariantCulture))));

        /// <summary>
        /// Writes properties sorted ordinally and array items in order, without whitespace, so
        /// equal content gives equal text whatever the property order: {"b":1.0,"a":2} becomes
        /// {"a":2,"b":1}.
        /// </summary>
        static void Canonical(JToken token, StringBuilder text)
        {
            switch (token)
            {
                case JObject obj:
                    text.Append('{');
                    bool first = true;
                    foreach (var prop in obj.Properties().OrderBy(p => p.Name, StringComparer.Ordinal))
                    {
                        if (!first) text.Append(',');
                        first = false;
                        text.Append(JsonConvert.ToString(prop.Name)).Append(':');
                        Canonical(prop.Value, text);
                    }
                    text.Append('}');
                    break;
                case JArray array:
                    text.Append('[');
                    for (int i = 0; i < array.Count; i++)
                    {
                        if (i > 0) text.Append(',');
                        Canonical(array[i], text);
                    }
                    text.Append(']');
                    break;
                // G6 keeps six significant digits, which also hides float noise: 0.1f widened to
                // double prints as 0.1.
                case JValue { Type: JTokenType.Float } value:
                    // One spelling per value: "1.0" from another library must not fingerprint differently from "1".
                    text.Append(Convert.ToDouble(value.Value, CultureInfo.InvariantCulture).ToString("G6", CultureInfo.InvariantCulture));
                    break;
                default:
                    // Strings, integers, booleans and null keep Json.NET's compact form.
                    text.Append(token.ToString(Formatting.None));
                    break;
            }
        }

        /// <summary>
        /// The constants are the 64-bit FNV offset basis and prime; the result is 16 lowercase hex
        /// digits computed over the UTF-8 bytes.
        /// </summary>
        static string Hash(string text)
        {
            // FNV-1a: no cryptography needed.
            ulong hash = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
                hash = (hash ^ b) * 1099511628211UL;
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clears all run, pending, join-check and rate-limit state, so afterwards run numbers and
        /// ping ids start again at 1.
        /// </summary>
        internal static void ResetSession()
        {
            runs = 0;
            pingIds = 0;
            lastRun = null;
            pending.Clear();
            autoDue.Clear();
            autoRun = null;
            autoRuns.Clear();
            autoRunsDropped = false;
            ignored = 0;
            pingTimes.Clear();
            loggedDropped = false;
            lastPingId = 0;
            lastPingRun = 0;
            lastPingAt = -1f;
        }

        /// <summary>
        /// Indexes Words by verdict; the later entries of Words are not used by this switch.
        /// </summary>
        internal static string VerdictWord(SelfTestVerdict verdict) => verdict switch
        {
            SelfTestVerdict.Mismatch => Words[1],
            SelfTestVerdict.Warning => Words[3],
            SelfTestVerdict.Resynced => Words[2],
            _ => Words[0]
        };

        internal static readonly string[] Words = { "OK", "MISMATCH", "RESYNCED", "WARNING", "waiting", "no answer", "off", "left" };

        /// <summary>Asks the other PCs; returns the run that is started (or already running), null when nobody could be asked.</summary>
        internal static SelfTestRun Start(SelfTestOrigin origin)
        {
            var local = RpgState.LocalPlayer;
            var start = StartOfRound.Instance;
            // Only a host with a local player and a client list can run; null tells the caller
            // that nobody was asked.
            if (!RpgState.IsServer || local == null || start == null || start.ClientPlayerList == null)
                return null;

            if (Running) return lastRun; // one run at a time: test again once it has finished

            // Pending state goes out first, so the answers can reflect it.
            RpgNetwork.FlushNow();
            // Uses the realtime clock rather than game time, so timeouts are not affected by time
            // scale.
            float now = Time.realtimeSinceStartup;
            // Run numbers count up from 1 within a session.
            var run = new SelfTestRun { Number = ++runs, Origin = origin, StartedAt = now };
            // Replacing an unfinished run: its clients are no longer asked.
            Forget(lastRun);
            lastRun = run;

            // The host's own line, answered at once.
            var ownLine = new SelfTestLine
            {
                Player = local, Slot = RpgState.SlotName(local), LogName = RpgState.LogName(local), ClientId = 0, Host = true
            };
            // The host's line goes through the same Expect, Collect and Compare as a client
            // answer, but with no ping, resync or retry.
            ownLine.Expected = Expect(local);
            ownLine.Answer = Collect(local);
            ownLine.Diffs = Compare(ownLine.Expected, ownLine.Answer, ownLine.Slot);
            ownLine.Status = SelfTestStatus.Answered;
            run.Lines.Add(ownLine);

            // Clients are taken in the order of their list value; id 0, the local player and ids
            // without a player are skipped.
            foreach (var entry in start.ClientPlayerList.OrderBy(e => e.Value).ToList())
            {
                var player = RpgState.PlayerForClient(entry.Key);
                if (player == null || player == local || entry.Key == 0) continue;
                AddClient(run, entry.Key, player, now);
            }

            // Nobody to ask: the run ends at once, without an end line on the terminal.
            if (!run.Lines.Any(line => line.Status == SelfTestStatus.Waiting))
            {
                // starting keeps Finish from writing the terminal end line for a run that ends
                // here, and finally resets it even if Finish throws.
                starting = true;
                try { Finish(run, now); }
                finally { starting = false; }
            }
            return run;
        }

        static void AddClient(SelfTestRun run, ulong clientId, PlayerControllerB player, float now)
        {
            var line = new SelfTestLine
            {
                Player = player, Slot = RpgState.SlotName(player), LogName = RpgState.LogName(player), ClientId = clientId
            };
            run.Lines.Add(line);

            // An incompatible client gets an Off line with its hello name and protocol and is
            // never pinged, so it does not keep the run open.
            if (RpgServer.Incompatible(clientId, out var hello))
            {
                line.Status = SelfTestStatus.Off;
                line.Note = $"{hello.Name} (protocol {hello.Protocol})";
                return;
            }

            line.Expected = Expect(player);
            // Each ask gets a fresh id, and pending maps that id back to this line for OnPong.
            line.PingId = ++pingIds;
            line.SentAt = now;
            line.Status = SelfTestStatus.Waiting;
            pending[line.PingId] = line;
            RpgNetwork.SendPing(clientId, line.PingId, run.Number);
        }

        /// <summary>
        /// Replacing a run drops the clients that are still waiting: their answers would end the run that replaced it.
        /// A pong that arrives afterwards is simply not found, and counts as an ignored line.
        /// </summary>
        static void Forget(SelfTestRun run)
        {
            // The identity check leaves alone any entry whose id now belongs to a different line.
            if (run == null) return;
            foreach (var line in run.Lines)
                if (pending.TryGetValue(line.PingId, out var own) && own == line) pending.Remove(line.PingId);
        }

        // Which run a line belongs to (the checked lines or a still running automatic one).
        static SelfTestRun RunOf(SelfTestLine line)
            => lastRun != null && lastRun.Lines.Contains(line) ? lastRun
               : autoRun != null && autoRun.Lines.Contains(line) ? autoRun
               : null;

        // --- The test on first join -----------------------------------------------------------------------------

        // A newly confirmed client gets an automatic self-test after AutoSeconds.
        internal static void NoteConfirmed(ulong clientId)
        {
            // Confirming the same client again replaces its due time; id 0 never gets an automatic
            // check.
            if (AutoChecks() && RpgState.IsServer && clientId != 0)
                autoDue[clientId] = Time.realtimeSinceStartup + AutoSeconds;
        }

        /// <summary>A left client's automatic test is no longer due (called from the host's disconnect handling).</summary>
        internal static void ForgetClient(ulong clientId) => autoDue.Remove(clientId);

        /// <summary>
        /// Only one join check runs at a time, and none while a terminal or menu run is open; later
        /// clients wait in autoDue.
        /// </summary>
        static void StartAutoIfDue(float now)
        {
            if (autoDue.Count == 0 || Running || (autoRun != null && autoRun.Running)) return;

            // The players whose first check is due: the smallest clock time, lowest client id on ties, checked one by one.
            KeyValuePair<ulong, float> due = default;
            bool found = false;
            foreach (var entry in autoDue)
                if (!found || entry.Value < due.Value || entry.Value == due.Value && entry.Key < due.Key)
                {
                    due = entry;
                    found = true;
                }

            if (now < due.Value) return;
            // The chosen client is removed before the checks below, so a client without a player
            // or with an incompatible copy is dropped rather than retried.
            autoDue.Remove(due.Key);

            var player = RpgState.PlayerForClient(due.Key);
            if (player == null || player == RpgState.LocalPlayer || RpgServer.Incompatible(due.Key, out _)) return;

            // Flushes pending state first, as Start does, so the answer can reflect it.
            RpgNetwork.FlushNow();
            var run = new SelfTestRun { Origin = SelfTestOrigin.Auto, StartedAt = now };
            Forget(autoRun);
            autoRun = run;
            AddClient(run, due.Key, player, now);
        }

        internal static void Tick()
        {
            // Only the host keeps runs; on a client Tick does nothing.
            if (!RpgState.IsServer) return;
            float now = Time.realtimeSinceStartup;

            if (lastRun != null && lastRun.Running) TickRun(lastRun, now);
            if (autoRun != null && autoRun.Running) TickRun(autoRun, now);

            // After the runs, so a run that finishes now lets the next automatic check start in the same poll.
            StartAutoIfDue(now);
        }

        static void TickRun(SelfTestRun run, float now)
        {
            bool open = false;
            foreach (var line in run.Lines)
            {
                if (line.Status != SelfTestStatus.Waiting) continue;

                // A slot now held by another player, or by nobody, ends the line as Left and drops
                // its pending ping.
                if (RpgState.PlayerForClient(line.ClientId) != line.Player)
                {
                    line.Status = SelfTestStatus.Left; line.RetryAt = -1;
                    pending.Remove(line.PingId);
                }
                else if (line.RetryAt >= 0)
                {
                    // A scheduled retry keeps the line open until RetryAt, then flushes and asks
                    // again with a new ping id.
                    if (now >= line.RetryAt)
                    {
                        line.RetryAt = -1;
                        RpgNetwork.FlushNow();
                        AskAgain(run, line, now);
                    }
                    open = true;
                }
                else if (now - line.SentAt >= TimeoutSeconds)
                {
                    // After TimeoutSeconds without an answer the line becomes NoAnswer; a known
                    // hello adds the version it reported, shown as "?" when empty.
                    line.Status = SelfTestStatus.NoAnswer;
                    pending.Remove(line.PingId);
                    if (RpgServer.HelloOf(line.ClientId, out var hello))
                        line.Note = "said hello as " + (hello.Version == "" ? "?" : hello.Version) +
                                    (hello.Build == "" ? "" : "+" + hello.Build);
                }
                else open = true;
            }

            // The run ends once no line of it is still open.
            if (!open) Finish(run, now);
        }

        // --- Answers and errors from clients --------------------------------------------------------------------

        internal static void OnPong(ulong clientId, string payload)
        {
            payload ??= "";
            // Length counts UTF-16 characters at two bytes each: 20000 characters count as 40000
            // bytes, which is above MaxPongBytes.
            if (payload.Length * 2 > MaxPongBytes) { TooLarge(clientId, payload.Length * 2); return; }

            // The client's oldest pending line: its answer belongs to that.
            var line = PendingOf(clientId);
            // The client's oldest pending line is only used to show an unreadable answer; the
            // answer's own Id selects the line further down.
            if (line == null) { Ignore(clientId, "an answer it was not asked for"); return; }

            SelfTestAnswer answer;
            List<string> missing;
            // Fields an older copy's answer lacks are taken from the expected values below; what cannot be read at all
            // is shown as unreadable.
            try { answer = Read(payload, out missing); }
            catch (Exception e) when (e is JsonException or ArgumentException or FormatException or InvalidCastException or OverflowException)
            { Unreadable(line, "Its answer could not be read", "answer unreadable: " + RpgNetwork.PlainText(e.Message)); return; }

            // The Id must name a pending ping of this same client; a late pong after a retry, a
            // timeout or a replaced run finds nothing here.
            if (!pending.TryGetValue(answer.Id, out var own) || own.ClientId != clientId)
            { Ignore(clientId, $"an answer to ping {answer.Id}, which it was not asked or answered already"); return; }

            float now = Time.realtimeSinceStartup;
            // Removed before comparing, so a duplicate of this pong is ignored.
            pending.Remove(own.PingId);
            // Missing fields are copied from the expected values, so they compare equal and show
            // up only in the "Not reported" Info row.
            foreach (var field in AnswerFields.Where(f => missing.Contains(f.Name)))
                field.SetValue(answer, field.GetValue(own.Expected.Values));

            own.Answer = answer;
            // Round-trip time in seconds since this ping was sent.
            own.Seconds = now - own.SentAt;
            own.Diffs = Compare(own.Expected, answer, own.Slot);
            if (missing.Count > 0)
            {
                // The menu text shows at most four names: six missing fields read as four names
                // followed by "and 2 more"; the log form lists them all.
                string shown = string.Join(", ", missing.Take(4)) + (missing.Count > 4 ? $" and {missing.Count - 4} more" : "");
                own.Diffs.Insert(0, new SelfTestDiff { Row = "error", Kind = SelfTestKind.Info, Text = $"Not reported: {shown}", Log = "not reported: " + string.Join(",", missing) });
            }

            Judge(own, now);
        }
        /// <summary>A mismatch is asked again once after the resync it triggers (always), a transient one once if it came alone.</summary>
        static void Judge(SelfTestLine line, float now)
        {
            var run = RunOf(line);
            // An automatic run is resynced exactly like a terminal one, and asked again the same way.
            bool checking = run != null && run.Running;

            // The first answer with a Resync row, within a running run and from an accepted
            // client, triggers one full-state resend; Resynced limits this to once per line.
            if (checking && !line.Resynced && line.Diffs.Any(diff => diff.Kind == SelfTestKind.Resync) && RpgServer.Accepted(line.ClientId))
            {
                RpgNetwork.FlushNow();
                // On success the first differences and the resync texts are kept, and the line is
                // asked again with fresh expectations; that second answer passes through Judge
                // again.
                if (RpgNetwork.ResendFullState(line.ClientId, "a resync of the self-test (" + (run.Number > 0 ? $"run {run.Number}" : "after the join") + ")"))
                {
                    line.Resynced = true;
                    line.FirstDiffs = line.Diffs;
                    (line.Resync, line.ResyncLog) = FineAfterResync(line);
                    AskAgain(run, line, now);
                    return;
                }
                // The state could not be sent: stated as such, and the differences stay.
                line.Resync = "Resync: the state is too large to send";
                line.ResyncLog = "resync too large to send";
            }
            else if (checking && !line.Retried && line.Diffs.Any(diff => diff.Kind == SelfTestKind.Transient) &&
                     !line.Diffs.Any(diff => diff.Kind is SelfTestKind.Mismatch or SelfTestKind.Resync))
            {
                // An answer with only Transient rows gets one delayed second ask through TickRun;
                // Retried prevents a third.
                line.Retried = true; line.RetryAt = now + RetrySeconds; line.Status = SelfTestStatus.Waiting;
                return; // no result line yet: the verdict is rated from what the second answer says
            }

            // Still different after the resync: rated and stated as such, never silently dropped.
            if (line.Resynced && line.Verdict == SelfTestVerdict.Mismatch && line.Diffs.Any(diff => diff.Kind == SelfTestKind.Resync))
            { line.Resync = "Resynced: still different"; line.ResyncLog = "still different after a resync"; }
            line.Status = SelfTestStatus.Answered;
            EndIfDone(line);
        }

        // Asks once more with a fresh ping id; a later pong to the old id finds nothing and counts as an ignored line.
        static void AskAgain(SelfTestRun run, SelfTestLine line, float now)
        {
            // The expected values are taken again too, after the resync.
            line.Expected = Expect(line.Player);
            // The previous id was removed from pending when its answer arrived, so only the new id
            // is awaited.
            line.PingId = ++pingIds;
            line.SentAt = now;
            line.Status = SelfTestStatus.Waiting;
            pending[line.PingId] = line;
            RpgNetwork.SendPing(line.ClientId, line.PingId, run.Number);
        }

        /// <summary>The resync lines: which row differed first, and every logged row from before the resync.</summary>
        static (string text, string log) FineAfterResync(SelfTestLine line)
        {
            // The headline names the row of the first Resync difference; the log form joins every
            // non-Info log text from before the resync.
            string row = line.Diffs.First(diff => diff.Kind == SelfTestKind.Resync).Row;
            string headline = row switch
            {
                "state" => "State: " + line.Slot + " had " + SeqText(line.Answer.HasHostData ? line.Answer.Seq : 0) + " of " + SeqText(line.Expected.Values.Seq),
                "settings" => "Settings: differed",
                "levels" => "Levels: differed",
                "others" => "Levels of others: differed",
                "hp" => "Max HP: differed",
                "speeds" => "Speeds: differed",
                _ => "Data: differed"
            };
            var rows = line.Diffs.Where(diff => diff.Kind != SelfTestKind.Info).Select(diff => diff.Log);
            return (headline + ", fine after a resync", string.Join("; ", rows) + "; fine after a resync");
        }

        /// <summary>An answer too large to read: shown on the line it belongs to, or ignored.</summary>
        internal static void TooLarge(ulong clientId, int bytes)
        {
            // Rounded up to whole kilobytes: 40000 bytes give 40 KB, and 1 byte gives 1 KB.
            string size = ((bytes + 1023) / 1024).ToString(CultureInfo.InvariantCulture);
            var line = PendingOf(clientId);
            if (line != null)
                Unreadable(line, "Its answer was too large (" + size + " KB)", "answer too large: " + size + " KB");
            else
                Ignore(clientId, "an answer of " + size + " KB");
        }

        /// <summary>
        /// The lowest ping id comes first, which for one client is its oldest ask.
        /// </summary>
        static SelfTestLine PendingOf(ulong clientId)
            => pending.Where(entry => entry.Value.ClientId == clientId).OrderBy(entry => entry.Key)
                .Select(entry => entry.Value).FirstOrDefault();

        /// <summary>A whole-line problem becomes one shown line instead of an ignored line on the host's log.</summary>
        static void Unreadable(SelfTestLine line, string text, string log)
        {
            // Ends the line as answered with a single Mismatch row, so a broken answer fails the
            // line without any resync or retry.
            pending.Remove(line.PingId);
            line.Seconds = Time.realtimeSinceStartup - line.SentAt;
            line.Diffs = new() { new SelfTestDiff { Row = "error", Kind = SelfTestKind.Mismatch, Text = text, Log = log } };
            line.Resync = line.ResyncLog = null;
            line.Status = SelfTestStatus.Answered;
            EndIfDone(line);
        }

        /// <summary>Ends the line's run once no line of it is still open.</summary>
        static void EndIfDone(SelfTestLine line)
        {
            var run = RunOf(line);
            // A line that belongs to no run, or to a run no longer running, ends nothing.
            if (run is { Running: true } && !run.Lines.Any(l => l.Status == SelfTestStatus.Waiting))
                Finish(run, Time.realtimeSinceStartup);
        }

        static void Ignore(ulong clientId, string what)
        {
            // Every ignored pong is counted, but only the first five per session are logged, and
            // the fifth says so.
            if (++ignored <= MaxIgnoredLogged)
            {
                var player = RpgState.PlayerForClient(clientId);
                Plugin.Log.LogInfo($"Self-test: ignoring {what} from {(player != null ? RpgState.LogName(player) : $"client {clientId}")}" +
                                   (ignored == MaxIgnoredLogged ? " (no more such lines in this lobby)" : "") + ".");
            }
        }

        /// <summary>Fields from an answer, with a list of the names an older one omits; an answer of unknown shape throws instead.</summary>
        internal static SelfTestAnswer Read(string json, out List<string> missing)
        {
            // Parse throws on anything other than a JSON object, and a null result becomes a
            // FormatException; OnPong turns both into an unreadable line.
            var obj = JObject.Parse(json);
            var answer = obj.ToObject<SelfTestAnswer>(WireSerializer) ?? throw new FormatException("no answer");
            // Property names are matched ignoring case; each answer field absent from the JSON is
            // listed as missing.
            missing = AnswerFields.Where(field => obj.Property(field.Name, StringComparison.OrdinalIgnoreCase) == null)
                .Select(field => field.Name).ToList();
            Plain(answer);
            return answer;
        }

        // Texts from another PC are reduced to plain words and text before they are shown or logged.
        static void Plain(SelfTestAnswer answer)
        {
            // Version, build and prints are reduced to plain words and the free texts to plain
            // text; the name lists are also capped in length.
            answer.Version = RpgNetwork.PlainWord(answer.Version);
            answer.Build = RpgNetwork.PlainWord(answer.Build);
            answer.SettingsPrint = answer.SettingsPrint == null ? null : RpgNetwork.PlainWord(answer.SettingsPrint);
            answer.DataPrint = answer.DataPrint == null ? null : RpgNetwork.PlainWord(answer.DataPrint);
            answer.FailedPatches = Names(answer.FailedPatches, MaxFailedPatches);
            answer.LimitedSkills = Names(answer.LimitedSkills, MaxNames);
            answer.GuardOff = Names(answer.GuardOff, MaxNames);
            answer.ProfileNote = answer.ProfileNote == null ? null : RpgNetwork.PlainText(answer.ProfileNote);
            answer.Error = answer.Error == null ? null : RpgNetwork.PlainText(answer.Error);
            // Level entries whose key reduces to nothing are dropped.
            if (answer.Levels != null)
                answer.Levels = answer.Levels.Where(entry => RpgNetwork.PlainWord(entry.Key) != "")
                    .ToDictionary(entry => entry.Key, entry => entry.Value);
        }

        /// <summary>
        /// Names that become empty are removed before the cap, so up to max non-empty names remain.
        /// </summary>
        static List<string> Names(List<string> names, int max)
            => names?.Select(name => RpgNetwork.PlainText(name)).Where(name => name != "").Take(max).ToList();

        static void Finish(SelfTestRun run, float now)
        {
            // Pending entries are cleared first, so pongs arriving after the end are ignored.
            run.EndedAt = now;
            Forget(run);
            if (run == autoRun)
            {
                FinishAuto(run);
                return;
            }

            string origin = run.Origin == SelfTestOrigin.Terminal ? "terminal" : run.Origin == SelfTestOrigin.Menu ? "menu" : "automatic";
            Plugin.Log.LogInfo($"Self-test run {run.Number} ({origin}): {run.Summary()} in {run.Seconds.ToString("0.0", CultureInfo.InvariantCulture)} s");
            foreach (var line in run.Lines)
            {
                // Only answered lines with a verdict other than OK are logged: RESYNCED as info,
                // the others as warnings.
                if (line.Status != SelfTestStatus.Answered) continue;
                if (line.Verdict == SelfTestVerdict.Resynced)
                    Plugin.Log.LogInfo($"Self-test run {run.Number}: {line.LogName} RESYNCED: {line.ResyncLog}");
                else if (line.Verdict != SelfTestVerdict.Ok)
                    Plugin.Log.LogWarning($"Self-test run {run.Number}: {line.LogName} {VerdictWord(line.Verdict)}: {DiffsLog(line)}");
            }

            if (!starting)
                TerminalCommands.ShowSelfTestEnd(run);
        }

        internal static string DiffsLog(SelfTestLine line)
        {
            // Info rows are left out of the log, and a resync note is added last.
            var logs = line.Diffs.Where(diff => diff.Kind != SelfTestKind.Info).Select(diff => diff.Log).ToList();
            if (line.ResyncLog != null)
                logs.Add(line.ResyncLog);
            return string.Join("; ", logs);
        }

        static void FinishAuto(SelfTestRun run)
        {
            // Keeps the newest MaxAutoRuns runs; dropping the oldest sets a flag that stays set
            // until ResetSession.
            autoRuns.Add(run);
            if (autoRuns.Count > MaxAutoRuns)
            {
                autoRuns.RemoveAt(0);
                autoRunsDropped = true;
            }

            // Every line is logged: answered mismatches and warnings as warnings, everything else
            // (OK, resynced, no answer, off, left) as info.
            foreach (var line in run.Lines)
            {
                string text = "Self-test with " + line.LogName + " after joining: " + AutoResult(line);
                if (line.Status == SelfTestStatus.Answered &&
                    (line.Verdict == SelfTestVerdict.Mismatch || line.Verdict == SelfTestVerdict.Warning))
                    Plugin.Log.LogWarning(text);
                else
                    Plugin.Log.LogInfo(text);
            }
        }

        internal static string AutoResult(SelfTestLine line)
        {
            switch (line.Status)
            {
                case SelfTestStatus.NoAnswer:
                    return "no answer" + (line.Note != null ? " (" + line.Note + ")" : "");
                case SelfTestStatus.Off:
                    return "off: " + line.Note;
                case SelfTestStatus.Left:
                    return "left during the test";
                case SelfTestStatus.Waiting:
                    return "waiting";
                default:
                    // Seconds below zero means no time was measured; otherwise 0.0424 s is shown
                    // as " in 42 ms".
                    string time = line.Seconds < 0f
                        ? ""
                        : " in " + Math.Round((double)(line.Seconds * 1000f)).ToString("0", CultureInfo.InvariantCulture) + " ms";
                    string details = line.Verdict == SelfTestVerdict.Resynced ? line.ResyncLog
                        : line.Verdict == SelfTestVerdict.Ok ? null
                        : DiffsLog(line);
                    return VerdictWord(line.Verdict) + time + (string.IsNullOrEmpty(details) ? "" : ": " + details);
            }
        }

        // On a client: answers the host's ping, at most PingLimit times per window.
        internal static void OnPing(string payload)
        {
            float now = Time.realtimeSinceStartup;
            // Drops ping times older than the window, then refuses once PingLimit remain: the
            // eleventh ping within 10 s gets no answer.
            pingTimes.RemoveAll(at => now - at >= PingWindowSeconds);
            if (pingTimes.Count >= PingLimit)
            {
                if (!loggedDropped)
                {
                    loggedDropped = true;
                    Plugin.Log.LogInfo($"Self-test: the host asked more than {PingLimit} times in {PingWindowSeconds:0} s; further pings are not answered for now.");
                }
                return;
            }

            // The ping is counted before its payload is parsed, so a malformed ping also uses up
            // the allowance.
            pingTimes.Add(now);
            // The payload holds the ping id first, then optional words such as "run=3"; a missing
            // or non-positive id is not answered.
            var parts = (payload ?? "").Split(' ');
            if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int id) || id <= 0)
                return;

            int runNumber = 0;
            // The last valid run= word wins; without one the run number stays 0.
            foreach (var part in parts.Skip(1))
                if (part.StartsWith(RunWord, StringComparison.Ordinal) &&
                    int.TryParse(part.Substring(RunWord.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int number))
                    runNumber = number;

            var answer = Collect(RpgState.LocalPlayer);
            answer.Id = id;
            // Serialized with the wire settings, so FileOnly and HostOnly fields are never sent.
            RpgNetwork.SendPong(RpgJson.ToWire(answer));
            lastPingId = id;
            lastPingRun = runNumber;
            lastPingAt = now;
            Plugin.Log.LogDebug($"Answered the host's self-test ping {id}");
        }

        /// <summary>The answer's reported fields; Id and Format are not reported values.</summary>
        static readonly FieldInfo[] AnswerFields =
            typeof(SelfTestAnswer).GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.Name is not ("Id" or "Format")).ToArray();
    }
}
