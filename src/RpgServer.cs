/*
 * Runs the host's side of a co-op upgrade mod. It tracks each connected client's version report
 * and uses it to decide whose profiles, XP and requests to take. It turns collected scrap, enemy
 * kills, survived days, rank reports and completed quotas into XP and money. It serves buy, rebuy
 * and refund requests, paid with XP, a personal or team budget, or the terminal's group credits.
 * It loads, saves, backs up, restores and resets the mod's data inside the game's save file. The
 * static collections at the end hold the shared state; ResetPeers and OnClientLeft clear the
 * per-client part, and ResetSession clears the per-session part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LethalRPG
{
    /// <summary>
    /// Everything here is static, so one copy of the bookkeeping exists per process. Most changes
    /// to RpgState.Data are followed by RpgState.RaiseDataChanged, and usually by
    /// RpgNetwork.MarkDirty, so local views and clients see the new data.
    /// </summary>
    internal static class RpgServer
    {
        /// <summary>
        /// How long CheckClientVersions waits for a version report, counted from the moment the
        /// player is fully in the game. After that, a client with no report is treated as lacking
        /// the mod.
        /// </summary>
        private const float VersionReplySeconds = 60f;

        // ---- Co-op: save file, round events ----

        internal const string SaveKey = "LethalRPG_Data";

        /// <summary>
        /// Cache filled on first use by the Terminal property. ResetSession sets it back to null so
        /// the next scene's terminal is looked up again.
        /// </summary>
        internal static Terminal terminal;
        /// <summary>
        /// Time.time before which ReportDanger does nothing. Each report sets it half a second
        /// ahead, which throttles the danger messages.
        /// </summary>
        private static float nextDangerReport;

        // ---- Kill -> XP (server) ----

        private const float KillCreditSeconds = 10f;
        /// <summary>
        /// A kill stays in pendingKills at least this long, so a hit announcement that arrives just
        /// after the death can still be accepted by RecordHit. KillCreditSeconds above is a
        /// separate limit: the credited hit must land within 10 seconds before the death.
        /// </summary>
        private const float KillSettleSeconds = 1f;
        /// <summary>
        /// True while a configured ownership switch is postponed. It keeps SyncOwnership from
        /// logging and showing the waiting notice again on every call.
        /// </summary>
        private static bool switchWaits;

        // ---- Save & reset ----

        private static bool unreadable;
        /// <summary>
        /// Set together with unreadable (declared above) when the stored data has a newer schema.
        /// unreadable blocks Save, BackUpData and ForgetSavedPendingXp. newerSave also blocks
        /// RestoreBackup and gives SaveProblem its own text.
        /// </summary>
        private static bool newerSave;

        // ---- Backups (host): one per save + key, written before every upgrade reset ----

        internal const string BackupKey = "LethalRPG_Data.bak";

        /// <summary>
        /// In-memory copy of the single backup stored under BackupKey. dataBackupRead records
        /// whether that entry was already read or written this session, so DataBackupInfo touches
        /// the save file at most once.
        /// </summary>
        private static Backup dataBackup;
        private static bool dataBackupRead;

        /// <summary>
        /// Reply to a request from a client that has connected but whose version report has not
        /// arrived; HandleClientRequest sends it before looking at the request.
        /// </summary>
        internal const string NoHelloText =
            "The host has not heard from your LethalRPG yet, so nothing was changed. Rejoin if this stays.";

        /// <summary>
        /// Appraisal applies only to scrap with a positive value that was not carried over from an
        /// earlier round and is outside the ship room and elevator. The player must also own
        /// Appraiser. TryAppraise repeats this check on the host.
        /// </summary>
        public static bool CanAppraise(GrabbableObject item, PlayerControllerB player)
        {
            return item != null
                && item.itemProperties != null
                && item.itemProperties.isScrap
                && item.scrapValue > 0
                && !item.scrapPersistedThroughRounds
                && !item.isInShipRoom
                && !item.isInElevator
                && RpgState.Has(player, UpgradeType.Appraiser);
        }

        /// <summary>
        /// Host handler for an appraisal request. The object id must resolve to a spawned item held
        /// by the requesting player, and each item can be raised once per session.
        /// </summary>
        public static void TryAppraise(PlayerControllerB player, ulong networkObjectId)
        {
            if (player == null || NetworkManager.Singleton == null ||
                !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out var netObj))
            {
                return;
            }

            var item = netObj.GetComponent<GrabbableObject>();
            // The appraised.Add call comes last in this condition. Because of short-circuiting, an
            // item that fails an earlier check is not marked, and it can still be appraised once
            // it qualifies.
            if (item == null || item.playerHeldBy != player || !CanAppraise(item, player) ||
                !appraised.Add(item.GetInstanceID()))
            {
                return;
            }

            // Example: scrap value 40 with a ValueBonus of 0.25 gives RoundToInt(40 × 1.25) = 50.
            var raised = Mathf.RoundToInt(item.scrapValue * (1f + RpgState.Param(UpgradeType.Appraiser, "ValueBonus")));
            Plugin.Log.LogInfo($"Appraiser: {RpgState.LogName(player)} raised {item.itemProperties.itemName} from {item.scrapValue} to {raised}");
            // This method does not change the item itself; the raised value is passed on only
            // through the broadcast.
            RpgNetwork.BroadcastScrapValue(networkObjectId, raised);
        }

        /// <summary>
        /// Applies a new scrap value to a spawned item. It also moves the level's total scrap value
        /// by the same difference, so the total stays consistent with the items.
        /// </summary>
        public static void ApplyScrapValue(ulong networkObjectId, int value)
        {
            if (NetworkManager.Singleton == null ||
                !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out var netObj))
            {
                return;
            }

            var item = netObj.GetComponent<GrabbableObject>();
            if (item == null)
            {
                return;
            }

            if (RoundManager.Instance != null)
            {
                // The difference must be taken before SetScrapValue, while item.scrapValue is
                // still the old value. Example: 40 raised to 50 adds 10 to the level total.
                RoundManager.Instance.totalScrapValueInLevel += value - item.scrapValue;
            }

            item.SetScrapValue(value);
        }

        // ---- Build save / auto re-buy (host, personal mode) ----

        public static bool SaveBuild(PlayerControllerB player, out string message)
        {
            // Null means the player has no record yet, for example while still joining. Every
            // request path in this class refuses with the same "not ready" text in that case.
            var progress = RpgState.GetOrCreateProgress(player);
            if (progress == null)
            {
                message = "Your employee record is not ready yet. Try again in a moment.";
                return false;
            }

            // Wallet picks the record whose money is spent: the team record in team mode,
            // otherwise the player's own. The saved build therefore belongs to whoever pays.
            var wallet = RpgState.Settings.Wallet(progress);
            // An empty current build leaves any earlier saved build untouched.
            var build = Builds.CurrentBuild(wallet);
            if (build.Count == 0)
            {
                // Team mode: the wallet is the crew's, its spending too.
                message = RpgState.Settings.TeamMode
                    ? "The crew has no money upgrades to save."
                    : "You have no money upgrades to save.";
                return false;
            }

            // Replaces the earlier saved build completely; TryRebuy later buys its missing steps.
            wallet.LastBuild = build;
            message = (RpgState.Settings.TeamMode ? "Team build" : "Build") + " saved: " +
                      Builds.Totals(build, RpgState.Settings) + ".";
            RpgState.RaiseDataChanged();
            return true;
        }

        public static bool SetAutoRebuy(PlayerControllerB player, bool enabled, out string message)
        {
            var progress = RpgState.GetOrCreateProgress(player);
            if (progress == null)
            {
                message = "Your employee record is not ready yet. Try again in a moment.";
                return false;
            }

            // In team mode this flag is set on the team record, so one player switching it changes
            // auto rebuy for the whole crew. AutoRebuy reads it from the same place.
            var wallet = RpgState.Settings.Wallet(progress);
            wallet.AutoRebuy = enabled;
            message = enabled
                ? (RpgState.Settings.TeamMode
                    ? "Auto rebuy is on: the saved team build is bought again whenever the team gets budget."
                    : "Auto rebuy is on: your saved build is bought again whenever you get budget.")
                : "Auto rebuy is off.";
            RpgState.RaiseDataChanged();
            return true;
        }

        /// <summary>
        /// Buys the missing steps of the saved build again in order; it stops at the first
        /// step that cannot be paid.
        /// </summary>
        public static bool TryRebuy(PlayerControllerB player, out string message, bool atTerminal = false)
        {
            // Buys through TryBuy one step at a time, so every step passes the same checks and
            // payment as a manual purchase, and purchases made before a refusal are kept.
            var progress = RpgState.GetOrCreateProgress(player);
            if (progress == null)
            {
                message = "Your employee record is not ready yet. Try again in a moment.";
                return false;
            }

            var wallet = RpgState.Settings.Wallet(progress);
            // The saved build is filled by SaveBuild and by ResetAll, which keeps the current
            // build in LastBuild before it wipes the levels.
            if (wallet.LastBuild.Count == 0)
            {
                message = "No saved build yet. It is saved when a run ends, or with 'rpg build save'.";
                return false;
            }

            // Only steps the wallet does not have yet are returned; an empty list means the saved
            // build is already reached.
            var missing = Builds.MissingSteps(wallet, wallet.LastBuild, null);
            if (missing.Count == 0)
            {
                message = "Your saved build is complete.";
                return false;
            }

            var bought = new List<UpgradeType>();
            string blockedBy = null;
            foreach (var type in missing)
            {
                // The refusal text is kept so the first step that cannot be paid can be shown as
                // the reason the rebuild stopped.
                if (TryBuy(player, type, out var refusal, atTerminal))
                {
                    bought.Add(type);
                    continue;
                }
                // Not buyable on this ship: skipped, so the rest of the build can still be bought.
                if (RpgState.DisabledReason(type) != null)
                {
                    continue;
                }

                // Already at the max level: skipped too.
                if (wallet.GetLevel(type) >= RpgState.Settings.For(type).MaxLevel)
                {
                    continue;
                }

                // Any other refusal, such as missing budget, a busy terminal or a missing
                // prerequisite, ends the loop, so steps are never bought out of the saved order.
                // Example: missing A, B, C, where A is bought and B lacks budget, gives "Rebuilt:
                // A. Next: <B's refusal>".
                blockedBy = refusal;
                break;
            }

            // blockedBy is null here when every missing step was skipped as disabled or already
            // maxed, which gives the generic text.
            if (bought.Count == 0)
            {
                message = blockedBy ?? "Nothing from your saved build can be bought on this ship.";
                return false;
            }

            message = "Rebuilt: " + Builds.Increments(bought) + "." +
                      (blockedBy != null ? " Next: " + blockedBy : "");
            return true;
        }

        /// <summary>
        /// Budget arrived: buys the saved builds of the players with auto rebuy on again
        /// (team mode: the team's build with the team budget).
        /// </summary>
        private static void AutoRebuy(List<PlayerControllerB> players)
        {
            // Budgets only grow through the surplus share in this mode, and AutoRebuy is called
            // from PaySurplus right after a payout.
            if (RpgState.Settings.Currency != CurrencyMode.SurplusShare)
            {
                return;
            }

            // Purchases inside this scope go to the run journal as automatic ones.
            using (RunJournal.Via("auto"))
            {
                var boughtSomething = false;
                if (RpgState.Settings.TeamMode)
                {
                    var team = RpgState.Data.Team;
                    // The team build is bought once with the first player as buyer, because the
                    // wallet is the team's whatever player asks. The result is then sent to every
                    // crew member.
                    if (team.AutoRebuy && team.LastBuild.Count > 0 && players.Count > 0 &&
                        TryRebuy(players[0], out var note))
                    {
                        Plugin.Log.LogInfo($"Auto rebuy for the team: {note}");
                        foreach (var crew in players)
                        {
                            RpgNetwork.SendGain(crew, GainKind.Note, 0, XpSource.Quota, "Team " + note);
                        }
                        RpgNetwork.MarkDirty();
                    }
                    // In team mode the per-player loop below must not run, since all personal
                    // wallets point at the same team record.
                    return;
                }
                foreach (var player in players)
                {
                    var progress = RpgState.ProgressOf(player);
                    // ProgressOf is used without a null check; the players passed in by PaySurplus
                    // already got their records through GetOrCreateProgress.
                    if (progress.AutoRebuy && progress.LastBuild.Count > 0 && TryRebuy(player, out var note))
                    {
                        boughtSomething = true;
                        Plugin.Log.LogInfo($"Auto rebuy for {RpgState.LogName(player)}: {note}");
                        RpgNetwork.SendGain(player, GainKind.Note, 0, XpSource.Quota, note);
                    }
                }

                // One MarkDirty after the loop covers every player's purchases.
                if (boughtSomething)
                {
                    RpgNetwork.MarkDirty();
                }
            }
        }

        // ---- Co-op protocol: connections, versions, lobby rules ----

        /// <summary>Forgets everything that is kept per client.</summary>
        public static void ResetPeers()
        {
            // Clears each per-client collection of this class. OnClientLeft removes the same
            // entries for a single client.
            connectedAt.Clear();
            clientVersions.Clear();
            versionChecked.Clear();
            warnedMissing.Clear();
            profileRecords.Clear();
            loggedIgnored.Clear();
            scopeTold.Clear();
        }

        public static void OnClientConnected(ulong clientId)
        {
            // The host's own id is skipped because the host never sends itself a version report.
            if (NetworkManager.Singleton != null && clientId != NetworkManager.Singleton.LocalClientId)
            {
                // Starts the wait for a version report. CheckClientVersions keeps pushing this
                // time forward until the player is fully in the game.
                connectedAt[clientId] = Time.realtimeSinceStartup;
                // A reused client id must be checked again rather than inherit the earlier
                // client's result.
                versionChecked.Remove(clientId);
                // Frames in flight to this id are for whoever had it before.
                RpgNetwork.ForgetClient(clientId);
            }
        }

        /// <summary>A client's own version report.</summary>
        /// <returns>Whether this is the first version report from the client.</returns>
        public static bool OnClientVersion(ulong clientId, PeerVersion version)
        {
            // The inventory blocker is captured before the new report is stored, so
            // UpdateInventoryBlock can tell whether this report changed it.
            var before = RpgState.Settings.InventoryBlockedBy;
            var first = !clientVersions.TryGetValue(clientId, out var earlier);
            clientVersions[clientId] = version;
            // A first report, or a change between compatible and incompatible, makes the client's
            // next ignored message produce one new log line.
            if (first || earlier.Compatible != version.Compatible)
            {
                // So the new standing of an ignored client is logged once.
                loggedIgnored.Remove(clientId);
            }

            // The client had already been reported as missing the mod; clearing its checked state
            // lets CheckClientVersions log the real version on the next pass.
            if (warnedMissing.Remove(clientId))
            {
                // A late report: the client is checked again.
                versionChecked.Remove(clientId);
            }

            // An incompatible client that already had its profile loaded into the crew loses it
            // again in LeaveCrew.
            if (!version.Compatible)
            {
                LeaveCrew(clientId, version);
            }
            // The new report may add or remove an inventory mod that blocks the Inventory upgrade
            // for the lobby.
            UpdateInventoryBlock(before, RpgState.PlayerForClient(clientId));
            return first;
        }

        /// <summary>Tells a client once what progress means on this save.</summary>
        internal static void TellScope(ulong clientId)
        {
            // A null notice means nothing needs explaining. scopeTold limits the notice to once
            // per client until it leaves.
            var notice = Reports.ScopeNotice(RpgState.Data, RpgState.Settings.ResetOnGameOver, Reports.OnChallengeMoon());
            if (notice != null && scopeTold.Add(clientId))
            {
                RpgNetwork.SendNotice(clientId, "Progress on this ship", notice);
            }
        }

        /// <summary>
        /// Same scope notice for the host's own screen, shown once per Load; no per-client record
        /// is kept.
        /// </summary>
        private static void TellScopeHere()
        {
            var notice = Reports.ScopeNotice(RpgState.Data, RpgState.Settings.ResetOnGameOver, Reports.OnChallengeMoon());
            if (notice != null)
            {
                RpgNotices.Show("Progress on this ship", notice);
            }
        }

        /// <summary>
        /// Removes a leaving client from every per-client collection and from the journal and
        /// network state.
        /// </summary>
        public static void OnClientLeft(ulong clientId)
        {
            // Contributions so far are counted while the leaver is still known.
            if (StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase)
            {
                // During a landed round the leaver's scrap profit is booked first, while the
                // game's per-player stats still line up with the player scripts.
                CollectContributions();
            }

            var before = RpgState.Settings.InventoryBlockedBy;
            connectedAt.Remove(clientId);
            clientVersions.Remove(clientId);
            versionChecked.Remove(clientId);
            warnedMissing.Remove(clientId);
            profileRecords.Remove(clientId);
            loggedIgnored.Remove(clientId);
            scopeTold.Remove(clientId);
            RpgNetwork.ForgetClient(clientId);
            RunJournal.ClientLeft(clientId);
            // A null player makes the log line say "A client", since the leaver's player may no
            // longer map to the id.
            UpdateInventoryBlock(before, null);
        }

        /// <summary>Whether a client's version does not work with the host, and its report.</summary>
        internal static bool Incompatible(ulong clientId, out PeerVersion version) =>
            clientVersions.TryGetValue(clientId, out version) && !version.Compatible;

        /// <summary>Whether a compatible client reported its version.</summary>
        internal static bool Accepted(ulong clientId) =>
            clientVersions.TryGetValue(clientId, out var v) && v.Compatible;

        /// <summary>
        /// True for any reported version, compatible or not; Accepted also requires compatibility.
        /// </summary>
        internal static bool HelloOf(ulong clientId, out PeerVersion version) =>
            clientVersions.TryGetValue(clientId, out version);

        /// <summary>
        /// Only clients that reported gzip support count; a client with no report never does.
        /// </summary>
        internal static bool TakesGzip(ulong clientId) =>
            clientVersions.TryGetValue(clientId, out var v) && v.Gzip;

        /// <summary>
        /// Gate for data a client sends: only clients with a compatible report pass. Otherwise one
        /// log line is written per client, and loggedIgnored suppresses the rest until
        /// OnClientVersion clears it.
        /// </summary>
        internal static bool Takes(ulong clientId, string what)
        {
            if (Accepted(clientId))
            {
                return true;
            }
            if (loggedIgnored.Add(clientId))
            {
                var who = ClientLogName(clientId, RpgState.PlayerForClient(clientId));
                // Two cases get different texts: a reported but incompatible version, and no
                // report at all yet.
                var why = Incompatible(clientId, out var version)
                    ? $"Ignoring the {what} of {who}: {version.Name} does not work with the host's 0.10.0, " +
                      "so LethalRPG is off for this player in this lobby " +
                      "(later profiles and XP are ignored without a log line)"
                    : $"Ignoring the {what} of {who}: its LethalRPG has not said hello yet, " +
                      "so the host takes nothing from it but its health " +
                      "(more is ignored without a log line until the hello arrives)";
                Plugin.Log.LogInfo(why);
            }
            return false;
        }

        /// <summary>
        /// Takes a client's profile only from an accepted client, applies it, and remembers the
        /// record key when the profile actually loaded.
        /// </summary>
        public static void OnClientProfile(ulong clientId, PlayerProfile profile)
        {
            if (!Takes(clientId, "profile"))
            {
                return;
            }

            var player = RpgState.PlayerForClient(clientId);
            ApplyProfile(player, profile);
            var id = RpgState.KeyOf(player);
            // The key is recorded only when ApplyProfile marked the record loaded, so LeaveCrew
            // can later undo exactly that load.
            if (id != null && RpgState.ProgressOf(player).ProfileLoaded)
            {
                profileRecords[clientId] = id;
            }
        }

        /// <summary>
        /// Rank XP from a client is capped at 100 per report, and AddRankXp then accepts at most
        /// one report per player and game day.
        /// </summary>
        public static void OnClientXp(ulong clientId, int amount)
        {
            if (!Takes(clientId, "rank XP"))
            {
                return;
            }

            AddRankXp(RpgState.PlayerForClient(clientId), Math.Min(amount, 100));
        }

        /// <summary>
        /// Unlike Takes, a client with no report passes; only a reported incompatible version
        /// blocks XP here. It shares loggedIgnored with Takes, so each client gets one such line
        /// between version changes.
        /// </summary>
        private static bool IgnoreIncompatible(ulong clientId, PlayerControllerB player, string what)
        {
            if (!Incompatible(clientId, out var version))
            {
                return false;
            }

            if (loggedIgnored.Add(clientId))
            {
                Plugin.Log.LogInfo(
                    $"Ignoring the {what} of {ClientLogName(clientId, player)}: {version.Name} does not work with the host's 0.10.0, " +
                    "so LethalRPG is off for this player in this lobby " +
                    "(later profiles and XP are ignored without a log line)");
            }
            return true;
        }

        /// <summary>
        /// Undoes a profile load for a client that turned out to be incompatible. Clients whose
        /// profile never loaded, or whose record is gone, are left alone.
        /// </summary>
        private static void LeaveCrew(ulong clientId, PeerVersion version)
        {
            if (!profileRecords.TryGetValue(clientId, out var key))
            {
                return;
            }

            // The entry is removed first, so a second incompatible report does nothing.
            profileRecords.Remove(clientId);
            if (!RpgState.Data.Players.TryGetValue(key, out var record) || !record.ProfileLoaded)
            {
                return;
            }

            // Clearing ProfileLoaded keeps the record and its progress in the save but marks the
            // profile as not loaded, so a later compatible join loads it again.
            record.ProfileLoaded = false;
            Plugin.Log.LogInfo(
                $"{ClientLogName(clientId, RpgState.PlayerForClient(clientId))} reported {version.Name} after its profile was loaded, " +
                "which does not work with the host's 0.10.0: it leaves the crew, " +
                "its record stays in the save");
            RpgState.RaiseDataChanged();
            RpgNetwork.MarkDirty();
        }

        private static string ClientLogName(ulong clientId, PlayerControllerB player) =>
            player != null ? RpgState.LogName(player) : $"client {clientId}";

        /// <summary>The inventory mod that turns the Inventory upgrade off in this lobby, or null.</summary>
        public static string InventoryBlocker()
        {
            // A client only knows its own conflict. The host looks at itself and at every reported
            // client.
            if (!RpgState.IsServer)
            {
                return Compat.InventoryConflict;
            }

            // The host's own blocker wins. Otherwise the mod of the lowest client id counts,
            // skipping empty entries and "LethalThings". Example: client 1 reports "" and client 3
            // reports "X", which gives "X".
            return Compat.HostInventoryBlocker() ?? clientVersions
                .OrderBy(entry => entry.Key)
                .Select(entry => entry.Value.InventoryMod)
                .FirstOrDefault(mod => mod != "" && mod != "LethalThings");
        }

        /// <summary>
        /// Acts only when the blocker changed since the value captured by the caller.
        /// </summary>
        private static void UpdateInventoryBlock(string before, PlayerControllerB player)
        {
            var blocker = InventoryBlocker();
            if (blocker == before)
            {
                return;
            }

            // Settings are recomputed and clients resynced so the Inventory upgrade is turned on
            // or off for everyone at once.
            RpgState.InvalidateLocalSettings();
            RpgNetwork.MarkDirty();
            if (blocker == null)
            {
                Plugin.Log.LogInfo($"Nobody in the lobby has {before} any more: the Inventory upgrade works again.");
                return;
            }

            Plugin.Log.LogInfo($"{(player != null ? RpgState.LogName(player) : "A client")} has {blocker}, " +
                "which manages inventory slots itself: the Inventory upgrade is off for everyone in this lobby.");
            // The lobby-wide notice goes out only when a blocker appears where there was none. A
            // switch from one blocker to another is only logged.
            if (before == null)
            {
                RpgNetwork.BroadcastNotice("LethalRPG", $"Someone in this lobby has {blocker}, which manages inventory slots itself. " +
                    "The Inventory upgrade is off for everyone until they leave.");
            }
        }

        /// <summary>Looks at each joined client's version once it is in the game, or once it had time to report.</summary>
        public static void CheckClientVersions()
        {
            // Runs each time it is called; with no connected clients there is nothing to look at.
            if (connectedAt.Count == 0)
            {
                return;
            }

            // A copy of the keys is iterated because connectedAt is written inside the loop.
            foreach (var clientId in connectedAt.Keys.ToList())
            {
                if (versionChecked.Contains(clientId))
                {
                    continue;
                }

                var player = RpgState.PlayerForClient(clientId);
                var reported = clientVersions.TryGetValue(clientId, out var version);
                // A player counts as in the game once its record key exists and it has sent its
                // player values. Without a GameNetworkManager, or with Steam disabled, the key
                // alone is enough.
                var inGame = player != null && RpgState.KeyOf(player) != null &&
                    (player.sentPlayerValues || GameNetworkManager.Instance == null || GameNetworkManager.Instance.disableSteam);
                if (!inGame)
                {
                    // The wait for a report starts once the player is in the game.
                    connectedAt[clientId] = Time.realtimeSinceStartup;
                    continue;
                }

                if (!reported && Time.realtimeSinceStartup - connectedAt[clientId] < VersionReplySeconds)
                {
                    continue;
                }

                // Each client is checked once. A late report clears this in OnClientVersion, so
                // the client is looked at again.
                versionChecked.Add(clientId);
                if (!reported)
                {
                    // Remembers that the client was reported as missing the mod, so a report
                    // arriving later triggers a new check.
                    warnedMissing.Add(clientId);
                }

                // Same version as the host: nothing to log.
                if (reported && version.Same)
                {
                    continue;
                }

                // A different version that still works with the host is logged as information
                // only.
                if (reported && version.Compatible)
                {
                    Plugin.Log.LogInfo(RpgState.LogName(player) + " uses " + version.Name + " (host: " + version.OwnText +
                        "): same protocol 4 and " + RpgNetwork.VersionSeries() + ", compatible");
                    continue;
                }

                var what = !reported
                    ? "does not seem to have LethalRPG installed"
                    : "uses " + version.Name + ", which does not work with the host's 0.10.0";
                Plugin.Log.LogWarning(RpgState.LogName(player) + " " + what +
                    (reported ? $" (protocol {version.Protocol}, host: protocol 4)" : ""));
                // A missing report is announced to the whole lobby. An incompatible version gets a
                // message to that client and a separate notice to the lobby.
                if (!reported)
                {
                    RpgNetwork.BroadcastNotice("LethalRPG version", player.playerUsername + " " + what +
                        ". Upgrades may not work correctly for them. " + RpgNetwork.VersionRule());
                }
                else
                {
                    var rule = RpgNetwork.VersionRule(version);
                    RpgNetwork.SendNotice(clientId, "LethalRPG version", "The host uses LethalRPG 0.10.0, you have " + version.Name +
                        ". These versions do not work together: LethalRPG is off for you in this lobby; nothing you earn here is saved. " + rule);
                    RpgNetwork.BroadcastNotice("LethalRPG version", player.playerUsername + " " + what +
                        ". LethalRPG is off for them in this lobby; nothing they earn here is saved. " + rule, clientId);
                }
            }
        }

        /// <summary>A line about the clients that run another LethalRPG version than the host, or null.</summary>
        public static string ClientVersionNote()
        {
            // Builds one summary line of reported clients whose version differs from the host's,
            // or returns null when there are none.
            var lines = new List<string>();
            var incompatible = new List<PeerVersion>();
            var otherBuild = false;
            foreach (var entry in clientVersions.OrderBy(e => e.Key))
            {
                var player = RpgState.PlayerForClient(entry.Key);
                // Reports from clients without a player, and reports of the same version, are left
                // out of the line.
                if (player == null || entry.Value.Same)
                {
                    continue;
                }

                var version = entry.Value;
                if (!version.Compatible)
                {
                    incompatible.Add(version);
                }

                // When any client runs another build, the host's version is shown with its build
                // suffix.
                otherBuild |= version.OtherBuild;
                lines.Add(player.playerUsername + " " + (string.IsNullOrEmpty(version.Version) ? "an older version" : version.Text) +
                    " (" + (version.Compatible ? "compatible" : "not compatible, LethalRPG is off for them") + ")");
            }

            if (lines.Count == 0)
            {
                return null;
            }

            var list = "(host: " + (otherBuild ? "0.10.0+9a70785" : "0.10.0") + "): " + string.Join(", ", lines) + ".";
            // The warning form and the version rule appear only when at least one listed client is
            // incompatible.
            return incompatible.Count > 0
                ? "WARNING: other LethalRPG versions in this lobby " + list + " " + RpgNetwork.VersionRule(incompatible.ToArray())
                : "Other LethalRPG versions in this lobby " + list;
        }

        internal static string VersionText(PlayerControllerB player)
        {
            // The host's own player is recognised by the local client id; it shows its inventory
            // mod as the host sees it.
            if (NetworkManager.Singleton != null &&
                player.actualClientId == NetworkManager.Singleton.LocalClientId)
            {
                return "LethalRPG 0.10.0 (host)" + InventoryModText(Compat.HostInventoryBlocker());
            }

            return clientVersions.TryGetValue(player.actualClientId, out var version)
                ? version.Name
                  + (version.Compatible ? "" : " (incompatible)")
                  + InventoryModText(version.InventoryMod)
                : "no version reported";
        }

        private static string InventoryModText(string mod) =>
            string.IsNullOrEmpty(mod) ? "" : ", inventory mod " + mod;

        /// <summary>
        /// Clears a leaving player's state on the host side.
        /// </summary>
        public static void OnPlayerLeft(PlayerControllerB player)
        {
            if (player != null)
            {
                // A leaver still flagged in an interact animation would keep ClientAtTerminal
                // reporting the terminal as occupied, which blocks credit changes from elsewhere.
                player.inSpecialInteractAnimation = false;
                player.currentTriggerInAnimationWith = null;
            }
            var key = RpgState.KeyOf(player);
            if (key != null && RpgState.Data.Players.TryGetValue(key, out var record))
            {
                // ApplyProfile returns early for a loaded record, so this reset lets the profile
                // load again when the player rejoins.
                record.ProfileLoaded = false;
            }
        }

        public static void SetPlayerHealth(PlayerControllerB player, int health)
        {
            // Dead players and non-positive values are ignored, so this path can set health but
            // never kill.
            if (player == null || player.isPlayerDead || health <= 0)
            {
                return;
            }
            player.health = health;
            RpgNetwork.BroadcastHealth(player, health);
        }

        // ---- Save file + round events ----

        private static Terminal Terminal =>
            terminal != null ? terminal : (terminal = UnityEngine.Object.FindObjectOfType<Terminal>());

        /// <summary>The group credits of the lobby's terminal, or null when there is no terminal.</summary>
        internal static int? GroupCredits => Terminal == null ? (int?)null : Terminal.groupCredits;

        /// <summary>
        /// An assignable field. Every credit change in this class goes through it, and it both sets
        /// the value locally and syncs it through the terminal's client RPC.
        /// </summary>
        internal static Action<Terminal, int> SetGroupCredits = (t, credits) =>
        {
            t.groupCredits = credits;
            t.SyncGroupCreditsClientRpc(credits, -1);
        };

        /// <summary>
        /// Clears per-session state when a session ends; the per-client collections are cleared by
        /// ResetPeers instead.
        /// </summary>
        public static void ResetSession()
        {
            terminal = null;
            countedProfit.Clear();
            appraised.Clear();
            xpCarry.Clear();
            lastHits.Clear();
            pendingKills.Clear();
            killTimes.Clear();
            rankXpDay.Clear();
            switchWaits = false;
            unreadable = false;
            newerSave = false;
            dataBackup = null;
            dataBackupRead = false;
        }

        /// <summary>Tells each other player with Danger Sense which enemy is hunting them.</summary>
        public static void ReportDanger()
        {
            if (Time.time < nextDangerReport || RoundManager.Instance == null || RoundManager.Instance.SpawnedEnemies == null)
            {
                return;
            }

            // Throttles the reports to at most one pass every half second of game time.
            nextDangerReport = Time.time + 0.5f;
            var local = RpgState.LocalPlayer;
            foreach (var player in RpgState.ConnectedPlayers())
            {
                // The host's own player is skipped, along with dead players and players without
                // Danger Sense; only the others get a network message.
                if (player == local || player.isPlayerDead || !RpgState.Has(player, UpgradeType.DangerSense))
                {
                    continue;
                }

                var enemy = DangerHud.Hunter(player, true);
                if (enemy != null)
                {
                    RpgNetwork.SendDanger(player, Reports.EnemyName(enemy));
                }
            }
        }

        /// <summary>'rpg debug endday': LethalRPG's end of a day, out of turn.</summary>
        public static bool DebugEndDay(out string message)
        {
            // The enabled check gates the debug command.
            if (!RpgState.Settings.DebugCommands)
            {
                message = "'rpg debug endday' needs DebugCommands enabled in the host's config.";
                return false;
            }

            var round = StartOfRound.Instance;
            if (round == null)
            {
                message = "There is no round to end.";
                return false;
            }

            // Refused while the game is ending the day itself, so the two ends of day do not
            // overlap.
            if (round.shipIsLeaving || round.firingPlayersCutsceneRunning || round.newGameIsLoading)
            {
                message = "The game is ending the day right now. Try again in orbit.";
                return false;
            }

            // Only players with a record key take part. Their XP is captured before and after
            // OnDayEnded, and the difference is what gets reported.
            var crew = RpgState.ConnectedPlayers().Where(player => RpgState.KeyOf(player) != null).ToList();
            var before = crew.Select(player => RpgState.ProgressOf(player).Xp).ToList();
            OnDayEnded();
            RpgNetwork.MarkDirty();
            // Example: a player at 120 XP before and 150 after shows as "+30 XP"; players with no
            // change are left out.
            var gains = crew.Select((player, i) => (player, gain: RpgState.ProgressOf(player).Xp - before[i]))
                .Where(entry => entry.gain != 0)
                .Select(entry => $"{RpgState.SlotName(entry.player)} +{entry.gain} XP").ToList();
            var paid = gains.Count > 0 ? string.Join(", ", gains) : "no XP";
            Plugin.Log.LogInfo("DEBUG: LethalRPG's end of a day: " + paid);
            message = "DEBUG: LethalRPG's end of a day (scrap, kill and survival XP): " + paid +
                ". The game's day goes on; the gains show in everyone's next day report.";
            return true;
        }

        /// <summary>'rpg buy all': every enabled upgrade at max level, for free.</summary>
        public static bool TryMaxAll(PlayerControllerB player, out string message)
        {
            // The DebugCommands setting gates the command.
            if (!RpgState.Settings.DebugCommands)
            {
                message = "'rpg buy all' needs DebugCommands enabled in the host's config.";
                return false;
            }

            var progress = RpgState.GetOrCreateProgress(player);
            if (progress == null)
            {
                message = "Your employee record is not ready yet. Try again in a moment.";
                return false;
            }

            foreach (var upgrade in Upgrades.All)
            {
                var settings = RpgState.Settings.For(upgrade.Type);
                // Skills that come from profiles on this save are skipped, since they cannot be
                // set here. LevelRecord points at the team record in team mode.
                if (settings.Enabled && !ProgressScopes.FromProfile(RpgState.Data, upgrade))
                {
                    // Levels are set without any payment, so SpentMoney and SpentXp stay unchanged
                    // and a later refund returns nothing for them.
                    RpgState.Settings.LevelRecord(progress, upgrade.Type).SetLevel(upgrade.Type, settings.MaxLevel);
                }
            }
            Plugin.Log.LogInfo($"DEBUG: {RpgState.LogName(player)} maxed all upgrades");
            RunJournal.MaxedAll(player);
            RpgState.RaiseDataChanged();
            message = "DEBUG: all upgrades set to max level for free.";
            return true;
        }

        /// <summary>Adds to the terminal's group credits, never below zero.</summary>
        public static void AddGroupCredits(int amount)
        {
            var t = Terminal;
            if (t != null)
            {
                // The result is clamped at zero. Example: 30 credits with an amount of −50 become
                // 0, not −20.
                SetGroupCredits(t, Mathf.Max(0, t.groupCredits + amount));
            }
        }

        /// <summary>
        /// Adds money to the player's wallet, which is the team budget in team mode.
        /// </summary>
        public static void GiveBudget(PlayerControllerB player, int amount)
        {
            var progress = RpgState.GetOrCreateProgress(player);
            if (progress == null)
            {
                return;
            }

            var wallet = RpgState.Settings.Wallet(progress);
            // Clamped at zero like the group credits.
            wallet.Budget = Mathf.Max(0, wallet.Budget + amount);
            RpgState.RaiseDataChanged();
            RpgNetwork.MarkDirty();
        }

        /// <summary>
        /// Remembers the latest player to hit an enemy, so SettleKills can credit its kill.
        /// </summary>
        public static void RecordHit(EnemyAI enemy, PlayerControllerB player)
        {
            if (enemy == null || player == null)
            {
                return;
            }

            // Instance ids key all the kill tables.
            var id = enemy.GetInstanceID();
            // A hit on a dead enemy normally counts for nothing. An exception exists for a hit
            // report that arrived after the death it caused.
            if (enemy.isEnemyDead)
            {
                // An announcement that beat the death it belongs to.
                if (!enemy.IsOwnedByServer && enemy.OwnerClientId == player.actualClientId &&
                    killTimes.TryGetValue(id, out var died) && Time.time - died <= KillSettleSeconds)
                {
                    killTimes.Remove(id);
                }
                else
                {
                    return;
                }
            }

            // A later hit replaces an earlier one, so the last player to hit gets the credit.
            lastHits[id] = (player, Time.time);
        }

        /// <summary>
        /// Queues a kill for crediting. It does not credit it yet, since the killing hit may be
        /// reported after the death.
        /// </summary>
        public static void OnEnemyKilled(EnemyAI enemy)
        {
            var type = enemy.enemyType;
            // Daytime enemies and enemies without a positive power level give no kill XP and are
            // not journaled.
            if (type == null || type.isDaytimeEnemy || type.PowerLevel <= 0)
            {
                return;
            }

            // The enemy's power level, a readable name and the type name are kept for SettleKills.
            // killTimes allows a late hit through RecordHit.
            pendingKills.Add((enemy.GetInstanceID(), type.PowerLevel, Reports.EnemyName(enemy), type.enemyName, Time.time));
            killTimes[enemy.GetInstanceID()] = Time.time;
        }

        /// <summary>Credits settled kills to the player who hit the enemy shortly before; the others are logged without a player.</summary>
        public static void SettleKills(bool all = false)
        {
            // Walks the queue backwards, so RemoveAt does not shift entries that have not been
            // visited yet.
            for (var i = pendingKills.Count - 1; i >= 0; i--)
            {
                var (id, power, detail, label, at) = pendingKills[i];
                // Without all, kills younger than KillSettleSeconds wait for a later call.
                // OnDayEnded passes true to settle everything.
                if (!all && Time.time - at < KillSettleSeconds)
                {
                    continue;
                }

                pendingKills.RemoveAt(i);
                killTimes.Remove(id);
                // A kill without a recorded hit is journaled with no player and gives no XP.
                if (!lastHits.TryGetValue(id, out var hit))
                {
                    RunJournal.Kill(null, label);
                    continue;
                }

                lastHits.Remove(id);
                // A hit older than KillCreditSeconds at the time of death earns nothing. Example:
                // a hit at 100 s and a death at 108 s are 8 s apart, so the kill is credited with
                // XpPerKill × power.
                if (hit.player == null || at - hit.at > KillCreditSeconds)
                {
                    RunJournal.Kill(null, label);
                    continue;
                }

                RunJournal.Kill(hit.player, label);
                AddXp(hit.player, RpgState.Settings.XpPerKill * power, XpSource.Kill, detail);
            }
        }

        /// <summary>
        /// Brings the live data's ownership to the configured one, at the moment the game allows
        /// it.
        /// </summary>
        public static void SyncOwnership(bool launching = false)
        {
            var desired = RpgState.Settings.Ownership;
            var data = RpgState.Data;
            // Data matching the config also ends any wait, so switchWaits cannot stay set.
            if (data.ActiveOwnership == desired)
            {
                // The live data matches the config: nothing waits any more.
                switchWaits = false;
                return;
            }

            // A switch to team upgrades waits until the ship is in orbit.
            if (desired == UpgradeOwnership.Team && !launching && !InOrbit)
            {
                if (!switchWaits)
                {
                    switchWaits = true;
                    Plugin.Log.LogInfo("Switch to team upgrades waits until the ship is in orbit");
                    RpgNotices.Show("Team upgrades",
                        "Upgrades become shared by the crew when the ship is back in orbit.");
                }
                return;
            }

            // A switch to personal upgrades waits until the ship is started.
            if (desired == UpgradeOwnership.Individual && !launching)
            {
                if (!switchWaits)
                {
                    switchWaits = true;
                    Plugin.Log.LogInfo("Switch to personal upgrades waits until the ship is started");
                    RpgNotices.Show("Personal upgrades",
                        "Upgrades become personal when the crew next lands on a moon, " +
                        "so the team budget goes to the players aboard then.");
                }
                return;
            }

            // The crew's keys are taken before the data changes; ToIndividual uses them to hand
            // out the team budget.
            var crew = RpgState.ModdedCrew().Select(RpgState.KeyOf).ToList();
            var previous = data.ActiveOwnership;
            switchWaits = false;
            // The data is backed up before it is converted, so RestoreBackup can bring back the
            // earlier ownership.
            BackUpData(desired == UpgradeOwnership.Team
                ? "before the switch to team upgrades"
                : "before the switch to personal upgrades");
            if (desired == UpgradeOwnership.Team)
            {
                // Read before ToTeam, which may change it. It decides which notice explains the
                // team budget.
                var fullShares = data.FullShareBudgets;
                Ownership.ToTeam(data);
                Plugin.Log.LogInfo($"Upgrades are now shared by the crew: {Builds.Totals(data.Team.BuildOrder)}; " +
                    $"team budget {data.Team.Budget}" + (fullShares ? " (full shares: one share minus all spending)" : ""));
                RunJournal.OwnershipSwitched(previous, desired, launching, data.Team.Budget, null);
                RpgNetwork.BroadcastNotice("Team upgrades", fullShares
                    ? "Upgrades are now shared by the crew. Every upgrade kept the highest level anyone had. Everyone had received " +
                      $"the same full shares, so the budgets were not added up: the team budget is one share minus everything anyone " +
                      $"bought with the shares (${data.Team.Budget})."
                    : "Upgrades are now shared by the crew. Every upgrade kept the highest level " +
                      $"anyone had, and all budgets went into the team budget (${data.Team.Budget}).");
            }
            else
            {
                // With FullShareEach, every player aboard gets the whole team budget; otherwise
                // the budget is split, as the notice says.
                var copied = RpgState.Settings.Split == ShareSplit.FullShareEach;
                var teamBudget = data.Team.Budget;
                var each = Ownership.ToIndividual(data, crew, copied);
                RunJournal.OwnershipSwitched(previous, desired, launching, teamBudget, each);
                Plugin.Log.LogInfo($"Upgrades are personal again; team budget {(copied ? "copied" : "split")}, {each} each");
                RpgNetwork.BroadcastNotice("Personal upgrades", "Upgrades are personal again. Everyone keeps the crew's levels " +
                    "and continues alone from there. " + (copied
                        ? $"Every player aboard got the whole team budget: ${each} each."
                        : $"The team budget was split: ${each} each."));
            }

            RpgState.RaiseDataChanged();
            RpgNetwork.MarkDirty();
        }

        /// <summary>
        /// Without a StartOfRound the game counts as in orbit.
        /// </summary>
        public static bool InOrbit => StartOfRound.Instance == null ||
            (StartOfRound.Instance.inShipPhase && !StartOfRound.Instance.beganLoadingNewLevel);

        /// <summary>Back in orbit: a waiting switch to team upgrades goes through.</summary>
        public static void OnBackInOrbit()
        {
            // Only the host acts, and only once data exists.
            if (!RpgState.IsServer || RpgState.Data == null)
            {
                return;
            }

            SyncOwnership();
        }

        // ---- Contributions & end-of-quota payout ----

        public static void CollectContributions()
        {
            // Books each player's scrap profit since the last count as contribution and scrap XP.
            var round = StartOfRound.Instance;
            if (round == null || round.gameStats?.allPlayerStats == null)
            {
                return;
            }

            // Both arrays are indexed by player slot; only slots present in both are read.
            var count = Mathf.Min(round.gameStats.allPlayerStats.Length, round.allPlayerScripts.Length);
            var deltas = new int[count];
            for (var i = 0; i < count; i++)
            {
                // profitable is the game's running total for the slot, and countedProfit holds
                // what was already booked. Example: 200 booked and a total of 350 give a change of
                // 150.
                var total = round.gameStats.allPlayerStats[i].profitable;
                countedProfit.TryGetValue(i, out var counted);
                deltas[i] = total - counted;
                countedProfit[i] = total;
            }

            // The raw changes are scaled so the booked amounts add up to the crew's net change
            // (see BookedContributions).
            var booked = BookedContributions(deltas);
            for (var i = 0; i < count; i++)
            {
                var amount = booked[i];
                if (amount == 0)
                {
                    continue;
                }

                var player = round.allPlayerScripts[i];
                var progress = RpgState.GetOrCreateProgress(player);
                // A player without a record gets no contribution.
                if (progress == null)
                {
                    continue;
                }

                RunJournal.Scrap(player, amount);
                // Contribution never goes below zero, even after booked losses.
                progress.Contribution = Mathf.Max(0, progress.Contribution + amount);
                if (amount > 0)
                {
                    // Only gains earn XP. Example: 150 scrap with XpPer100Scrap of 10 gives 15 XP
                    // before AddXp's factors.
                    var raw = amount * RpgState.Settings.XpPer100Scrap / 100f;
                    AddXp(player, raw, XpSource.Scrap);
                }
            }
        }

        /// <summary>
        /// What to book for the profit changes since the last count: when they net to a gain,
        /// the gains are scaled to that net and the losses book nothing; when they net to a
        /// loss, the losses are scaled to it and the gains book nothing.
        /// </summary>
        internal static int[] BookedContributions(int[] deltas)
        {
            // Example: changes [100, −40, 20] give profit 120, loss 40 and net 80, so gains scale
            // by 80/120 and the result is [67, 0, 13]. Changes [30, −90] net −60, so losses scale
            // by 60/90 and the result is [0, −60]. A net of zero books nothing for anyone.
            var profit = deltas.Where(d => d > 0).Sum();
            var loss = -deltas.Where(d => d < 0).Sum();
            var net = profit - loss;

            var gainScale = net > 0 && profit > 0 ? net / (float)profit : 0f;
            var lossScale = net < 0 && loss > 0 ? -net / (float)loss : 0f;
            // Math.Round rounds halves to the even neighbour, and the rounded parts may differ
            // from the net by one.
            return deltas.Select(d => (int)Math.Round(d * (d > 0 ? gainScale : lossScale))).ToArray();
        }

        /// <summary>Pays the quota surplus shares into personal budgets; returns the shares and the total paid.</summary>
        internal static (int[] shares, int paid) PayShares(RpgData data, IList<PlayerProgress> records, int pool, ShareSplit split)
        {
            // Each record's Contribution is the weight for a ByContribution split.
            var (shares, paid) = SplitShare(pool, records.Select(record => record.Contribution).ToArray(), split);
            for (var i = 0; i < records.Count; i++)
            {
                records[i].Budget += shares[i];
            }

            // Remembers that every player got the full share. SyncOwnership uses this to explain
            // the team budget when upgrades later become shared.
            if (split == ShareSplit.FullShareEach && paid > 0)
            {
                data.FullShareBudgets = true;
            }
            return (shares, paid);
        }

        /// <summary>
        /// Splits a pool into one share per contribution and reports the total paid.
        /// </summary>
        internal static (int[] shares, int paid) SplitShare(int pool, int[] contributions, ShareSplit split)
        {
            var count = contributions.Length;
            var shares = new int[count];
            // No players or no positive pool pays nothing.
            if (count == 0 || pool <= 0)
            {
                return (shares, 0);
            }

            // Negative contributions count as zero. The long sum and the long product below keep
            // large pools from overflowing.
            var total = contributions.Sum(c => (long)Math.Max(0, c));
            for (var i = 0; i < count; i++)
            {
                // FullShareEach gives the whole pool to each player. ByContribution gives a
                // truncated proportional part. Otherwise the pool is split evenly. Example: pool
                // 100 with contributions [300, 100, 0] gives [75, 25, 0]; split evenly over three
                // it gives 33 each and paid 99, leaving the remainder unpaid.
                shares[i] = split == ShareSplit.FullShareEach
                    ? pool
                    : split == ShareSplit.ByContribution && total > 0
                        ? (int)((long)pool * Math.Max(0, contributions[i]) / total)
                        : pool / count;
            }

            // For FullShareEach, paid is the pool once, even though each player received the whole
            // pool.
            var paid = split == ShareSplit.FullShareEach ? pool : shares.Sum();
            return (shares, paid);
        }

        /// <summary>
        /// Called when the game resets its per-player stats for a new landing.
        /// </summary>
        public static void OnRoundStatsReset()
        {
            // Profit is booked before countedProfit is cleared. In the other order the baselines
            // would be gone and the last profit would never be booked.
            CollectContributions();
            countedProfit.Clear();
            RunJournal.Landed();
        }

        /// <summary>
        /// Handles a completed quota: journal entry, payout, contribution reset, then quota XP.
        /// </summary>
        public static void OnQuotaCompleted(TimeOfDay timeOfDay)
        {
            RunJournal.Quota(timeOfDay.profitQuota, timeOfDay.quotaFulfilled);
            CollectContributions();
            if (RpgState.Settings.Currency == CurrencyMode.SurplusShare)
            {
                // Example: quota 300 with 420 fulfilled leaves a surplus of 120.
                PaySurplus(timeOfDay.quotaFulfilled - timeOfDay.profitQuota, out _);
            }

            // Contributions restart for the next quota once the surplus has been split by them.
            foreach (var record in RpgState.Data.Players.Values)
            {
                record.Contribution = 0;
            }

            var xp = RpgState.Settings.XpPerQuota;
            if (xp > 0)
            {
                foreach (var player in RpgState.ModdedCrew())
                {
                    AddXp(player, xp, XpSource.Quota);
                }
            }
        }

        /// <summary>
        /// Turns a quota surplus into budget, either for the team or for each player by the
        /// configured split.
        /// </summary>
        public static bool PaySurplus(int surplus, out string message)
        {
            var settings = RpgState.Settings;
            if (surplus <= 0 || settings.SurplusSharePercent <= 0)
            {
                message = "No surplus to share.";
                return false;
            }

            var crew = RpgState.ModdedCrew();
            // In personal mode, left-out players are logged before the empty-crew check, so the
            // log explains why nobody was paid.
            var leftOut = settings.TeamMode ? null : LogLeftOut(crew);
            if (crew.Count == 0)
            {
                message = "No players to pay.";
                return false;
            }

            // Example: surplus 120 at 50% gives a pool of 60. The long product and clamp keep
            // large values in int range.
            var pool = (int)Math.Min(int.MaxValue, (long)surplus * settings.SurplusSharePercent / 100);
            var t = Terminal;
            var fromCredits = settings.TakeShareFromGroupCredits && t != null;
            if (fromCredits)
            {
                // When the share is taken from the group credits, it cannot exceed what the crew
                // has.
                pool = Mathf.Min(pool, t.groupCredits);
            }

            // Contributions are refreshed first, so the split sees scrap collected up to this
            // moment.
            CollectContributions();
            var records = crew.Select(player => RpgState.GetOrCreateProgress(player)).ToList();
            var contributed = records.Sum(record => record.Contribution);
            var fullEach = !settings.TeamMode && settings.Split == ShareSplit.FullShareEach;
            var byScrap = settings.Split == ShareSplit.ByContribution && contributed > 0 && !settings.TeamMode;
            var paid = 0;
            var shown = new List<string>();
            var logged = new List<string>();
            int[] shares = null;
            if (settings.TeamMode)
            {
                // In team mode the whole pool goes into the team budget and nobody's contribution
                // matters.
                RpgState.Data.Team.Budget += pool;
                paid = pool;
                shown.Add($"team ${pool}");
                logged.Add($"team ${pool}");
                if (pool > 0)
                {
                    foreach (var player in crew)
                    {
                        RpgNetwork.SendGain(player, GainKind.TeamBudget, pool, XpSource.Quota, "team budget");
                    }
                }
            }
            else
            {
                // PayShares has already credited each record's budget here. The loop below only
                // builds texts and gain messages.
                var (split, total) = PayShares(RpgState.Data, records, pool, settings.Split);
                shares = split;
                for (var i = 0; i < crew.Count; i++)
                {
                    shown.Add($"{crew[i].playerUsername} ${split[i]}");
                    logged.Add($"{RpgState.LogName(crew[i])} ${split[i]}");
                    if (split[i] > 0)
                    {
                        RpgNetwork.SendGain(crew[i], GainKind.Budget, split[i], XpSource.Quota, "quota share");
                    }
                }
                paid = total;
            }

            // Nothing paid means no credits are taken and no auto rebuy runs.
            if (paid <= 0)
            {
                message = fromCredits ? "Share is $0 (not enough group credits)." : "Share is $0.";
                return false;
            }

            if (fromCredits)
            {
                // The credits go down by paid, which for FullShareEach is one pool.
                SetGroupCredits(t, t.groupCredits - paid);
            }

            var how = settings.TeamMode ? "into the team budget"
                : fullEach ? "in full to everyone"
                : byScrap ? "by collected scrap"
                : "evenly";
            Plugin.Log.LogInfo($"Quota surplus {surplus}: took {paid} {how}: {string.Join(", ", logged)}");
            RunJournal.Payout(surplus, pool, paid, fromCredits,
                settings.TeamMode ? "Team" : fullEach ? "FullShareEach" : byScrap ? "ByContribution" : "Even",
                crew, records, shares, leftOut);
            RpgState.RaiseDataChanged();
            RpgNetwork.MarkDirty();
            var source = fromCredits ? "from the group credits" : "as a bonus";
            message = (settings.TeamMode
                    ? $"Surplus ${surplus}: ${paid} {source} went into the team budget."
                    : fullEach
                        ? $"Surplus ${surplus}: ${paid} {source}, the full share for every employee: {string.Join(", ", shown)}."
                        : $"Surplus ${surplus}: ${paid} {source}, split {how}: {string.Join(", ", shown)}.")
                + " " + Reports.SpendHint() + ".";
            // Auto rebuy runs only after a real payout, so it spends the money that just arrived.
            AutoRebuy(crew);
            return true;
        }

        /// <summary>Logs why each connected player outside the crew gets no share.</summary>
        internal static List<(PlayerControllerB player, string reason)> LogLeftOut(List<PlayerControllerB> crew)
        {
            // Each connected player outside the crew gets a logged reason, checked in order: no
            // key yet, a key shared with a crew member, an incompatible version, a reported
            // version without a profile, or no report.
            var leftOut = new List<(PlayerControllerB player, string reason)>();
            foreach (var player in RpgState.ConnectedPlayers())
            {
                if (crew.Contains(player))
                {
                    continue;
                }

                var key = RpgState.KeyOf(player);
                // The host counts as having the mod without a version report.
                var hasMod = clientVersions.ContainsKey(player.actualClientId) ||
                    (NetworkManager.Singleton != null && player.actualClientId == NetworkManager.Singleton.LocalClientId);
                var reason = key == null
                    ? "is still joining"
                    : crew.Any(other => RpgState.KeyOf(other) == key)
                        ? "has the same identity as another player"
                        : Incompatible(player.actualClientId, out var version)
                            ? "has " + version.Name + ", which does not work with the host's 0.10.0"
                            : hasMod
                                ? "has LethalRPG, but its profile has not arrived yet"
                                : "has no LethalRPG";
                Plugin.Log.LogInfo($"{RpgState.LogName(player)} {reason}: no share");
                leftOut.Add((player, reason));
            }
            return leftOut;
        }

        // ---- Save & reset ----

        internal static bool CanPersist =>
            GameNetworkManager.Instance != null && GameNetworkManager.Instance.isHostingGame &&
            StartOfRound.Instance != null && !StartOfRound.Instance.isChallengeFile;

        /// <summary>
        /// The game writes its save only in orbit, when no new level is loading and no dungeon is
        /// generating. Money skills and restores wait for this state.
        /// </summary>
        public static bool GameSavesNow =>
            StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase && !StartOfRound.Instance.beganLoadingNewLevel &&
            (RoundManager.Instance == null || !RoundManager.Instance.dungeonIsGenerating);

        /// <summary>
        /// Replaces RpgState.Data with the data stored in the current save, or with fresh data.
        /// </summary>
        public static void Load()
        {
            // Fresh data is the starting point, so clients and challenge files, which do not
            // persist, still get data that matches the config.
            RpgState.Data = Fresh();
            if (!CanPersist)
            {
                SyncOwnership();
                TellScopeHere();
                return;
            }

            var file = GameNetworkManager.Instance.currentSaveFileName;
            try
            {
                // The mod's data sits under its own key inside the game's save file.
                var json = SaveFiles.Read(file, SaveKey);
                Guard.Run<bool>(Guard.Journal, RunJournal.SaveRead, !string.IsNullOrEmpty(json));
                var loaded = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<RpgData>(json);
                // Data written in a newer format is not used. The flags keep this session from
                // overwriting it, and the notice tells the host why.
                if (loaded != null && loaded.Schema > RpgData.CurrentSchema)
                {
                    Plugin.Log.LogWarning($"The upgrades in {file} were saved by a newer LethalRPG (format {loaded.Schema}, this version " +
                        "reads up to 2); they will not be saved this session.");
                    unreadable = true;
                    newerSave = true;
                    RpgNotices.Show("LethalRPG", "The upgrades in this save were saved by a newer LethalRPG version. They are left untouched; " +
                        "upgrades bought in this session are not saved. Update LethalRPG to play this save.");
                    loaded = null;
                }

                if (loaded != null)
                {
                    RpgState.Data = loaded;
                }

                // Stale pending XP is dropped before the scope is arranged, so it is not moved
                // along with the XP.
                DropStalePendingXp(RpgState.Data, "The upgrades in " + file);
                var arranged = ArrangeScope(RpgState.Data, RpgState.Settings.ProgressScope, RpgState.Settings.SaveScopedSkills);
                // The backup keeps the text as it was read, before any change. It is made when
                // ArrangeScope moved XP or skills, or else when the stored format is older than
                // the one this scope writes.
                if (loaded != null && arranged != null)
                {
                    BackUpData(arranged, json);
                }
                else if (loaded != null && loaded.Schema < RpgData.SchemaFor(loaded.ActiveScope))
                {
                    BackUpData("before the update of its format to LethalRPG 0.10.0", json);
                }

                // Every record starts unloaded, so each player's profile is applied again when
                // that player arrives.
                foreach (var record in RpgState.Data.Players.Values)
                {
                    record.ProfileLoaded = false;
                }

                Plugin.Log.LogInfo($"Loaded upgrades for {RpgState.Data.Players.Count} players from {file}" +
                    (RpgState.Data.ActiveOwnership == UpgradeOwnership.Team ? " (team upgrades)" : ""));
                // Guards against loaded data without a team record; the rest of the class reads
                // Data.Team without checks.
                if (RpgState.Data.Team == null)
                {
                    RpgState.Data.Team = new PlayerProgress { Name = "Team" };
                }
            }
            catch (Exception e)
            {
                // Unreadable data is left in the file. The session works on fresh data, and Save
                // is blocked so the stored data is not replaced.
                Plugin.Log.LogError($"Could not load upgrades from {file}, they will not be saved this session: {e}");
                unreadable = true;
                RpgState.Data = Fresh();
                RpgNotices.Show("LethalRPG", "The upgrades in this save could not be read. They are left untouched; " +
                    "upgrades bought in this session are not saved.");
            }

            // The saved ownership may differ from the config; SyncOwnership converts it now or
            // waits for orbit or launch.
            SyncOwnership();
            RpgState.RaiseDataChanged();
            TellScopeHere();
        }

        /// <summary>
        /// New data takes its ownership, progress scope and save-scoped skill kinds from the
        /// current config.
        /// </summary>
        private static RpgData Fresh() => new RpgData
        {
            ActiveOwnership = RpgState.Settings.Ownership,
            ActiveScope = RpgState.Settings.ProgressScope,
            ActiveSaveSkills = RpgState.Settings.SaveScopedSkills,
        };

        /// <summary>Arranges XP and skills for the configured scope; returns the backup reason when that changed them, or null.</summary>
        private static string ArrangeScope(RpgData data, ProgressScope scope, SaveScopedSkills kinds)
        {
            // The saved scope and kinds are read before they are overwritten; Arrange needs both
            // the old and the new values for each record.
            var savedScope = data.ActiveScope;
            var savedKinds = data.ActiveSaveSkills;
            data.ActiveScope = scope;
            data.ActiveSaveSkills = kinds;
            foreach (var progress in data.Players.Values)
            {
                ProgressScopes.Arrange(progress, savedScope, savedKinds, scope, kinds);
            }

            // Only a move between profile scope and save scope, or a change of skill kinds within
            // save scope, needs a backup. Example: saved Profile with Save configured gives
            // "before XP and skills moved to the save".
            var wasSave = savedScope != ProgressScope.Profile;
            var toSave = scope != ProgressScope.Profile;
            var reason = wasSave == toSave
                ? (toSave && savedKinds != kinds ? "before SaveScopedSkills changed" : null)
                : (toSave ? "before XP and skills moved to the save" : "before XP and skills went back to the profiles");
            // With no players nothing was moved, so no backup reason is returned.
            if (reason == null || data.Players.Count == 0)
            {
                return null;
            }

            Plugin.Log.LogInfo($"XP and skills of {data.Players.Count} players arranged for {scope}" +
                (toSave ? $" ({kinds})" : "") + $", saved with {savedScope}" + (wasSave ? $" ({savedKinds})" : ""));
            return reason;
        }

        internal static string SaveProblem()
        {
            // Text for the data's save state, or null when saving works normally.
            if (newerSave)
            {
                return "saved by a newer LethalRPG, left untouched";
            }

            return unreadable ? "could not be read, not saved this session" : null;
        }

        public static void Save()
        {
            // Nothing is written for clients or challenge files, or after the stored data could
            // not be read or came from a newer version.
            if (!CanPersist || unreadable)
            {
                return;
            }

            var file = GameNetworkManager.Instance.currentSaveFileName;
            try
            {
                // A write failure is only logged; the session keeps its data in memory.
                SaveFiles.Write(file, SaveKey, SaveJson());
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not save upgrades to {file}: {e}");
            }
        }

        private static string SaveJson()
        {
            // The schema is stamped according to the active scope at each save, so a save file
            // records the format it was written in.
            RpgState.Data.Schema = RpgData.SchemaFor(RpgState.Data.ActiveScope);
            return JsonConvert.SerializeObject(RpgState.Data);
        }

        /// <summary>Sets the pending XP of a record in the save file to zero once the profile took it.</summary>
        private static void ForgetSavedPendingXp(string key)
        {
            // Edits the stored copy of the record directly. ApplyProfile has already credited the
            // pending XP and cleared it in memory; if the session ended before the next save, the
            // next load would credit it again.
            if (key == null || !CanPersist || unreadable)
            {
                return;
            }

            var file = GameNetworkManager.Instance.currentSaveFileName;
            try
            {
                var json = SaveFiles.Read(file, SaveKey);
                if (string.IsNullOrEmpty(json))
                {
                    return;
                }

                JObject root;
                // DateParseHandling.None keeps date-like strings exactly as stored when the JSON
                // is written back.
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    root = JObject.Load(reader);
                }

                // A missing player table or record leaves the file as it is.
                if (!(root["Players"] is JObject players) || !(players[key] is JObject record))
                {
                    return;
                }

                var shelf = record["Shelf"] as JObject;
                // With nothing pending in the record or its shelf, the file is not rewritten.
                if (((int?)record["PendingXp"] ?? 0) == 0 && ((int?)shelf?["PendingXp"] ?? 0) == 0)
                {
                    return;
                }

                record["PendingXp"] = 0;
                if (shelf != null)
                {
                    shelf["PendingXp"] = 0;
                }

                // The rest of the stored data is written back as read; only the pending fields
                // change.
                SaveFiles.Write(file, SaveKey, root.ToString(Formatting.None));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not take the booked pending XP out of the upgrades in {file}: {e}");
            }
        }

        /// <summary>
        /// A record saved with its profile loaded and XP still pending.
        /// </summary>
        internal static bool HasStalePendingXp(PlayerProgress record) =>
            record != null && record.ProfileLoaded && record.PendingXp > 0;

        /// <summary>
        /// Clears such pending XP in every record of the given data and logs each case; where names
        /// the data in the log line.
        /// </summary>
        private static void DropStalePendingXp(RpgData data, string where)
        {
            foreach (var entry in data.Players)
            {
                if (!HasStalePendingXp(entry.Value))
                {
                    continue;
                }

                Plugin.Log.LogInfo(where + ": the record " + RpgState.ShortKey(entry.Key) + " was saved with its profile merged and " +
                    $"{entry.Value.PendingXp} XP still pending, which only LethalRPG 0.7.x writes (a save played with 0.8 again " +
                    "after 0.7.x); that XP may be in the player's profile already, so it is dropped.");
                entry.Value.PendingXp = 0;
            }
        }

        /// <summary>
        /// Writes the single backup slot. Passing json lets Load back up the text exactly as read;
        /// otherwise the live data is serialized.
        /// </summary>
        private static void BackUpData(string reason, string json = null)
        {
            if (!CanPersist || unreadable)
            {
                return;
            }

            var file = GameNetworkManager.Instance.currentSaveFileName;
            try
            {
                // A failed backup is only logged here. RestoreBackup uses WriteDataBackup
                // directly, because it must stop when the backup fails.
                WriteDataBackup(file, Backup.Of(json ?? SaveJson(), reason));
                Plugin.Log.LogInfo("Backed up the upgrades in " + file + " (" + reason + ")");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not back up the upgrades in {file}: {e}");
            }
        }

        private static void WriteDataBackup(string file, Backup backup)
        {
            // One slot per save: each write replaces the previous backup. The cache is updated so
            // DataBackupInfo does not read the file again.
            SaveFiles.Write(file, BackupKey, JsonConvert.SerializeObject(backup));
            dataBackup = backup;
            dataBackupRead = true;
        }

        internal static string DataBackupInfo()
        {
            // The stored backup is read lazily, once. A read failure still sets the flag, so it is
            // not retried and no backup is reported.
            if (!dataBackupRead && CanPersist)
            {
                dataBackupRead = true;
                try
                {
                    var json = SaveFiles.Read(GameNetworkManager.Instance.currentSaveFileName, BackupKey);
                    dataBackup = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<Backup>(json);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not read the backup of the upgrades: " + e.Message);
                }
            }

            return dataBackup != null ? dataBackup.LocalTime() + ", " + dataBackup.Reason : null;
        }

        /// <summary>'rpg debug restore': swaps the upgrades with their backup.</summary>
        public static bool RestoreBackup(out string message)
        {
            // Needs the DebugCommands setting.
            if (!RpgState.Settings.DebugCommands)
            {
                message = "'rpg debug restore' needs DebugCommands enabled in the host's config.";
                return false;
            }

            if (!CanPersist)
            {
                message = "There is no save file to restore here.";
                return false;
            }

            // Restores only in orbit, where the game itself saves too.
            if (!GameSavesNow)
            {
                message = "The save can only be restored in orbit.";
                return false;
            }

            if (newerSave)
            {
                message = "The upgrades in this save come from a newer LethalRPG version; this version leaves them untouched.";
                return false;
            }

            var file = GameNetworkManager.Instance.currentSaveFileName;
            Backup backup;
            RpgData restored;
            string current;
            try
            {
                var text = SaveFiles.Read(file, BackupKey);
                backup = string.IsNullOrEmpty(text) ? null : JsonConvert.DeserializeObject<Backup>(text);
                restored = backup == null || string.IsNullOrEmpty(backup.Json) ? null : JsonConvert.DeserializeObject<RpgData>(backup.Json);
                // When the data could not be read, the live data is only fresh data, so the raw
                // stored text is what gets backed up.
                current = unreadable ? SaveFiles.Read(file, SaveKey) : SaveJson();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not read the upgrades or their backup in {file}: {e}");
                message = "The save or its backup cannot be read. See the log.";
                return false;
            }

            if (restored == null)
            {
                message = "This save has no backup yet. One is made before upgrades switch between personal and team and before a reset.";
                return false;
            }

            // A backup in a newer format is refused, like newer data in Load.
            if (restored.Schema > RpgData.CurrentSchema)
            {
                message = "The backup was saved by a newer LethalRPG version.";
                return false;
            }

            // The current data becomes the new backup before anything changes, so a restore can
            // itself be undone. If that write fails, nothing is restored.
            try
            {
                WriteDataBackup(file, Backup.Of(current, "before 'rpg debug restore'"));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not back up the upgrades in {file}: {e}");
                message = "The current upgrades could not be backed up, so nothing was changed. See the log.";
                return false;
            }

            // The restored data is brought to the scope the session uses now.
            DropStalePendingXp(restored, "The backup of the upgrades in " + file);
            ArrangeScope(restored, RpgState.Data.ActiveScope, RpgState.Data.ActiveSaveSkills);
            if (!ProgressScopes.UsesProfiles(RpgState.Data))
            {
                RestoreInSaveScope(restored);
            }
            else
            {
                // Profile scope: each restored record starts unloaded, and its XP is swapped from
                // the backup's pending part to the live pending part. Example: restored 500 XP
                // with 50 pending and 20 pending live gives max(0, 450) + 20 = 470 XP with 20
                // pending.
                foreach (var entry in restored.Players)
                {
                    var record = entry.Value;
                    record.ProfileLoaded = false;
                    var pending = RpgState.Data.Players.TryGetValue(entry.Key, out var live) ? live.PendingXp : 0;
                    record.Xp = Math.Max(0, record.Xp - Math.Max(0, record.PendingXp)) + pending;
                    record.PendingXp = pending;
                }

                // Live records that have a loaded profile or pending XP carry over; a record
                // missing from the backup is created from its pending XP.
                foreach (var entry in RpgState.Data.Players.Where(e => e.Value.ProfileLoaded || e.Value.PendingXp > 0))
                {
                    if (!restored.Players.TryGetValue(entry.Key, out var record))
                    {
                        record = new PlayerProgress
                        {
                            Name = entry.Value.Name,
                            Xp = entry.Value.PendingXp,
                            PendingXp = entry.Value.PendingXp,
                        };
                        restored.Players[entry.Key] = record;
                    }

                    if (entry.Value.ProfileLoaded)
                    {
                        // Loaded profiles keep their permanent progress, copied from the live
                        // record into the restored one.
                        PlayerProfile.CopyPermanent(entry.Value, record);
                    }
                }
            }

            if (restored.Team == null)
            {
                restored.Team = new PlayerProgress { Name = "Team" };
            }

            RpgState.Data = restored;
            // After a successful restore the data is valid, so saving is allowed again, and the
            // restored data is written right away.
            unreadable = false;
            Save();
            Plugin.Log.LogInfo("DEBUG: restored the upgrades in " + file + " from the backup of " + backup.Time + " (" + backup.Reason + ")");
            RpgState.RaiseDataChanged();
            RpgNetwork.MarkDirty();
            // When the backup's ownership differs from the config, the message warns that it will
            // be converted again.
            var configured = RpgState.Settings.Ownership;
            message = "DEBUG: restored the upgrades from " + backup.LocalTime() + " (" + backup.Reason + "); the replaced ones are the new backup." +
                (restored.ActiveOwnership == configured
                    ? ""
                    : " They are " + (restored.ActiveOwnership == UpgradeOwnership.Team ? "team" : "personal") + " upgrades: set UpgradeOwnership " +
                      $"to {restored.ActiveOwnership}, or they are converted to {configured} again at the next launch or config change.");
            return true;
        }

        /// <summary>
        /// Save-scope restore: progress comes from the backup, while profile-based skills and
        /// shelved pending XP come from the live data.
        /// </summary>
        private static void RestoreInSaveScope(RpgData data)
        {
            // Restored records start unloaded with no pending XP, so only the live values set
            // below remain.
            foreach (var entry in data.Players)
            {
                entry.Value.ProfileLoaded = false;
                entry.Value.PendingXp = 0;
                SetShelvedPendingXp(entry.Value, 0);
            }

            foreach (var entry in RpgState.Data.Players)
            {
                var live = entry.Value;
                // Only live records with a loaded profile or shelved pending XP matter here.
                var shelved = live.Shelf?.PendingXp ?? 0;
                if (!live.ProfileLoaded && shelved == 0)
                {
                    continue;
                }

                if (!data.Players.TryGetValue(entry.Key, out var record))
                {
                    record = new PlayerProgress { Name = live.Name };
                    data.Players[entry.Key] = record;
                }

                SetShelvedPendingXp(record, shelved);
                if (live.ProfileLoaded)
                {
                    record.Name = live.Name;
                    record.ProfileLoaded = true;
                    // Profile-sourced skills follow the live record, since the player's profile,
                    // not the backup, decides them on this save.
                    foreach (var upgrade in Upgrades.All.Where(u => ProgressScopes.FromProfile(data, u)))
                    {
                        record.SetLevel(upgrade.Type, live.GetLevel(upgrade.Type));
                    }
                }
            }
        }

        /// <summary>
        /// Sets the shelved pending XP, creating a shelf only when there is something to hold and
        /// removing the shelf when it ends up empty.
        /// </summary>
        private static void SetShelvedPendingXp(PlayerProgress record, int pending)
        {
            if (record.Shelf == null && pending == 0)
            {
                return;
            }

            if (record.Shelf == null)
            {
                record.Shelf = new ShelvedProgress();
            }

            record.Shelf.PendingXp = pending;
            if (record.Shelf.HoldsNothing())
            {
                record.Shelf = null;
            }
        }

        public static void OnGameOver()
        {
            // The reset follows the config. The journal also notes whether it reaches the save's
            // progress, which it does outside profile scope.
            var reset = RpgState.Settings.ResetOnGameOver;
            var profiles = ProgressScopes.UsesProfiles(RpgState.Data);
            RunJournal.Fired(reset, reset && !profiles);
            // Rank XP may be reported again on the new run's first day.
            rankXpDay.Clear();
            if (reset)
            {
                ResetAll("Crew fired", ResetKind.RunAndSaveProgress);
                RpgNetwork.BroadcastNotice("New run", NewRunNotice(RpgState.Data));
            }
        }

        /// <summary>
        /// The text depends on scope: in profile scope XP and skills stay; in save scope the
        /// configured skill kinds decide which skills were reset.
        /// </summary>
        internal static string NewRunNotice(RpgData data)
        {
            if (ProgressScopes.UsesProfiles(data))
            {
                return "Money upgrades and budgets were reset; XP and skills stay. Your build is saved: 'rpg rebuy' buys it again.";
            }

            switch (data.ActiveSaveSkills)
            {
                case SaveScopedSkills.Unique:
                    return "Money upgrades, budgets, XP and unique skills on this save were reset; ultimate skills from your profile stay. " +
                        "Your build is saved: 'rpg rebuy' buys it again.";
                case SaveScopedSkills.Ultimate:
                    return "Money upgrades, budgets, XP and ultimate skills on this save were reset; unique skills from your profile stay. " +
                        "Your build is saved: 'rpg rebuy' buys it again.";
                default:
                    return "Money upgrades, budgets, XP and skills on this save were reset: every run starts from the same place. " +
                        "Your build is saved: 'rpg rebuy' buys it again.";
            }
        }

        /// <summary>
        /// Builds new data from the old records according to the reset kind and replaces
        /// RpgState.Data with it.
        /// </summary>
        public static void ResetAll(string reason, ResetKind kind)
        {
            var profiles = ProgressScopes.UsesProfiles(RpgState.Data);
            Plugin.Log.LogInfo(reason + ": resetting " + ResetText(kind, profiles));
            // The old data is backed up first, so 'rpg debug restore' can undo the reset.
            BackUpData("before the reset (" + reason + ")");
            var data = new RpgData();
            foreach (var entry in RpgState.Data.Players)
            {
                var old = entry.Value;
                // Unless everything is reset, each player's current build becomes the saved build,
                // so 'rpg rebuy' can buy it again; an empty build leaves the earlier saved one.
                if (kind != ResetKind.Everything)
                {
                    var build = Builds.CurrentBuild(old);
                    if (build.Count > 0)
                    {
                        old.LastBuild = build;
                    }
                }

                // Run, and RunAndSaveProgress in profile scope, keep permanent progress through
                // NewRun; every other case goes through Wiped. RpgState.Data still holds the old
                // data during this loop, which Wiped relies on.
                data.Players[entry.Key] = kind == ResetKind.Run || (kind == ResetKind.RunAndSaveProgress && profiles)
                    ? NewRun(old, kind)
                    : Wiped(old, kind, profiles);
            }

            var team = RpgState.Data.Team;
            // Ownership, scope and skill kinds carry over, so the reset does not trigger a
            // conversion.
            data.ActiveOwnership = RpgState.Data.ActiveOwnership;
            data.ActiveScope = RpgState.Data.ActiveScope;
            data.ActiveSaveSkills = RpgState.Data.ActiveSaveSkills;
            if (kind != ResetKind.Everything)
            {
                var teamBuild = Builds.CurrentBuild(team);
                // The team's current build is kept if it has one; otherwise its earlier saved
                // build stays.
                data.Team.LastBuild = teamBuild.Count > 0 ? teamBuild : new List<string>(team.LastBuild);
                data.Team.AutoRebuy = team.AutoRebuy;
            }

            RpgState.Data = data;
            // Saved immediately, so the reset holds even if the session ends before the game's
            // next save.
            Save();
            RpgState.RaiseDataChanged();
            RpgNetwork.MarkDirty();
        }

        private static string ResetText(ResetKind kind, bool profiles)
        {
            switch (kind)
            {
                case ResetKind.Run:
                    return "run upgrades";
                case ResetKind.RunAndSaveProgress:
                    return profiles
                        ? "run upgrades and the save's shelved XP and skills"
                        : "run upgrades, XP and skills of the save";
                default:
                    return profiles
                        ? "all upgrades, XP and unique skills"
                        : "all upgrades, XP and skills of the save";
            }
        }

        /// <summary>
        /// Fresh run record keeping the permanent progress and pending XP.
        /// </summary>
        private static PlayerProgress NewRun(PlayerProgress old, ResetKind kind)
        {
            var fresh = new PlayerProgress();
            PlayerProfile.CopyPermanent(old, fresh);
            fresh.PendingXp = old.PendingXp;
            var shelf = old.Shelf;
            // For RunAndSaveProgress the shelf is copied with only its build, auto rebuy, pending
            // XP and unknown parts. For Run the old shelf object is reused as it is.
            if (kind == ResetKind.RunAndSaveProgress && shelf != null)
            {
                shelf = new ShelvedProgress
                {
                    LastBuild = new List<string>(shelf.LastBuild ?? new List<string>()),
                    AutoRebuy = shelf.AutoRebuy,
                    PendingXp = shelf.PendingXp,
                    Unknown = shelf.Unknown,
                };
            }

            // An empty shelf is dropped instead of being stored.
            fresh.Shelf = shelf == null || shelf.HoldsNothing() ? null : shelf;
            return fresh;
        }

        private static PlayerProgress Wiped(PlayerProgress old, ResetKind kind, bool profiles)
        {
            // Only the name and profile state survive; XP, money levels and budget start at zero.
            var fresh = new PlayerProgress { Name = old.Name, ProfileLoaded = old.ProfileLoaded };
            // In save scope, skills that come from profiles keep their levels, and
            // RunAndSaveProgress also keeps the saved build and auto rebuy.
            if (!profiles)
            {
                foreach (var upgrade in Upgrades.All.Where(u => ProgressScopes.FromProfile(RpgState.Data, u)))
                {
                    fresh.SetLevel(upgrade.Type, old.GetLevel(upgrade.Type));
                }

                if (kind == ResetKind.RunAndSaveProgress)
                {
                    fresh.LastBuild = new List<string>(old.LastBuild ?? new List<string>());
                    fresh.AutoRebuy = old.AutoRebuy;
                }
            }

            // Shelved pending XP survives every reset kind.
            if (old.Shelf != null && old.Shelf.PendingXp > 0)
            {
                fresh.Shelf = new ShelvedProgress { PendingXp = old.Shelf.PendingXp };
            }

            return fresh;
        }

        /// <summary>
        /// Merges a player's profile into its record, at most once per load, since a loaded record
        /// returns early.
        /// </summary>
        public static void ApplyProfile(PlayerControllerB player, PlayerProfile profile)
        {
            var progress = RpgState.GetOrCreateProgress(player);
            if (progress == null || progress.ProfileLoaded)
            {
                return;
            }

            // In save scope the profile only decides which profile-sourced skills the player has;
            // XP stays the save's.
            if (!ProgressScopes.UsesProfiles(RpgState.Data))
            {
                ApplyInSaveScope(player, progress, profile);
                return;
            }

            // XP earned before the profile arrived was added to both Xp and PendingXp. After the
            // profile overwrites the record, the pending part is added on top. Example: a profile
            // with 300 XP and 40 pending gives 340. Without a profile, Xp already includes the
            // pending XP.
            var pending = progress.PendingXp;
            if (profile != null)
            {
                profile.ApplyTo(progress);
                progress.Xp += pending;
            }

            progress.PendingXp = 0;
            progress.ProfileLoaded = true;
            // Only a record that really had pending XP needs the stored copy cleared.
            if (pending > 0)
            {
                ForgetSavedPendingXp(RpgState.KeyOf(player));
            }

            Plugin.Log.LogInfo($"Loaded profile of {RpgState.LogName(player)}: {progress.Xp} XP, " +
                $"{Upgrades.All.Count(u => u.Unique && progress.GetLevel(u.Type) > 0)} unique skills");
            RpgState.RaiseDataChanged();
            RpgNetwork.MarkDirty();
            Guard.Run<PlayerControllerB>(Guard.CoilBreakerHost, CoilBreaker.TellRecharge, player);
        }

        private static void ApplyInSaveScope(PlayerControllerB player, PlayerProgress progress, PlayerProfile profile)
        {
            foreach (var upgrade in Upgrades.All.Where(u => ProgressScopes.FromProfile(RpgState.Data, u)))
            {
                // A profile-sourced skill is level 1 if the profile lists it with a positive
                // level, and 0 otherwise, including when there is no profile.
                var level = profile?.UniqueSkills != null && profile.UniqueSkills.TryGetValue(upgrade.Id, out var owned) && owned > 0 ? 1 : 0;
                progress.SetLevel(upgrade.Type, level);
            }

            progress.ProfileLoaded = true;
            Plugin.Log.LogInfo(RpgState.LogName(player) + " joined the crew; XP and skills here belong to the save " +
                $"({progress.Xp} XP, {Upgrades.All.Count(u => u.Unique && progress.GetLevel(u.Type) > 0)} skills)");
            RpgState.RaiseDataChanged();
            RpgNetwork.MarkDirty();
            Guard.Run<PlayerControllerB>(Guard.CoilBreakerHost, CoilBreaker.TellRecharge, player);
        }

        // ---- Requests & buying ----

        public static bool HandleRequest(PlayerControllerB player, string request, out string message)
        {
            // FromTerminal strips the terminal marker from the request through the ref argument
            // and reports whether it was there.
            var atTerminal = RpgNetwork.FromTerminal(ref request);
            // Entry point for a text request from the host or a client, mapping special commands
            // and buy requests to their handlers.
            if (player == null)
            {
                message = "Your employee record is not ready yet. Try again in a moment.";
                return false;
            }

            switch (request)
            {
                // Requests starting with "*" are commands; anything else must parse as a buy
                // request.
                case "*all":
                    return TryMaxAll(player, out message);
                case "*refund":
                    // A refund is saved with the game when skills are paid with money.
                    return SaveIfMoneySkills(TryRefund(player, out message, atTerminal),
                        RpgState.Settings.UniqueCurrency == UniqueSkillCurrency.Money);
                case "*rebuy":
                    using (RunJournal.Via("rebuy"))
                    {
                        return TryRebuy(player, out message, atTerminal);
                    }
                case "*savebuild":
                    return SaveBuild(player, out message);
                case "*autorebuy:1":
                case "*autorebuy:0":
                    return SetAutoRebuy(player, request == "*autorebuy:1", out message);
            }

            if (!RpgNetwork.TryParseBuyRequest(request, out var type, out var count))
            {
                message = "Unknown upgrade.";
                return false;
            }

            // Only unique skills paid with money cause an immediate save.
            var moneySkill = Upgrades.Get(type).Unique && !RpgState.Settings.PaysWithXp(type);
            return SaveIfMoneySkills(TryBuyMany(player, type, count, out message, atTerminal), moneySkill);
        }

        /// <summary>Skills paid with money are saved with the game right away.</summary>
        private static bool SaveIfMoneySkills(bool ok, bool moneySkills)
        {
            // The save happens only after a successful change and only when the game itself could
            // save now. A failure is only logged.
            if (ok && moneySkills && GameSavesNow && GameNetworkManager.Instance != null)
            {
                try
                {
                    GameNetworkManager.Instance.SaveGame();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not save the game after a skill change: " + e.Message);
                }
            }
            return ok;
        }

        /// <summary>Whether another player works at the terminal, so its credits must not change from elsewhere.</summary>
        internal static bool CreditsBusy(Terminal t, bool atTerminal) =>
            !atTerminal && t.placeableObject != null && t.placeableObject.inUse && !t.terminalInUse && ClientAtTerminal(t);

        private static bool ClientAtTerminal(Terminal t)
        {
            // The terminal's trigger is read through reflection. If it is not found, any other
            // living player in an interact animation counts as using the terminal.
            var local = RpgState.LocalPlayer;
            var trigger = TerminalTrigger?.GetValue(t) as InteractTrigger;
            return RpgState.ConnectedPlayers().Any(p =>
                p != local && !p.isPlayerDead && p.inSpecialInteractAnimation &&
                (trigger == null || p.currentTriggerInAnimationWith == trigger));
        }

        internal static string TerminalBusyText(string action) =>
            "Someone is using the terminal. " + action + " there or wait a moment.";

        /// <summary>
        /// Client requests pass three gates before HandleRequest: compatibility, an accepted
        /// version report, and the host being able to deliver its data to the client.
        /// </summary>
        public static bool HandleClientRequest(ulong clientId, string request, out string message)
        {
            if (Incompatible(clientId, out var version))
            {
                message = "LethalRPG is off for you in this lobby: your version does not work with the host's 0.10.0, so nothing was changed. " +
                    RpgNetwork.VersionRule(version);
                return false;
            }

            if (!Accepted(clientId))
            {
                message = NoHelloText;
                return false;
            }

            var player = RpgState.PlayerForClient(clientId);
            // A client the host cannot send data to would not see the result, so the request is
            // refused and logged.
            var refusal = RpgNetwork.DeliveryRefusal(clientId);
            if (refusal != null)
            {
                Plugin.Log.LogInfo($"Refused a request of {ClientLogName(clientId, player)}: {refusal}.");
                message = "The host could not send you its LethalRPG data. Rejoin if this stays.";
                return false;
            }

            return HandleRequest(player, request, out message);
        }

        /// <summary>
        /// Buys one level, with checks in a fixed order: record, disabled, max level,
        /// profile-sourced, prerequisite, skills still loading, orbit for money skills, then
        /// payment.
        /// </summary>
        public static bool TryBuy(PlayerControllerB player, UpgradeType type, out string message, bool atTerminal = false)
        {
            var settings = RpgState.Settings;
            var upgradeSettings = settings.For(type);
            var upgrade = Upgrades.Get(type);
            var progress = RpgState.GetOrCreateProgress(player);
            if (progress == null)
            {
                message = "Your employee record is not ready yet. Try again in a moment.";
                return false;
            }

            var disabled = RpgState.DisabledReason(type);
            if (disabled != null)
            {
                var leftTo = RpgState.LeftTo(type);
                message = leftTo != null
                    ? upgrade.DisplayName + " is off on this ship: the host leaves it to " + leftTo + ", which has the same upgrade."
                    : upgrade.DisplayName + " is " + disabled + ".";
                return false;
            }

            // levels is where the level is stored and wallet is who pays. team is true when the
            // level lives on the team record rather than the player's.
            var levels = settings.LevelRecord(progress, type);
            var wallet = settings.Wallet(progress);
            var team = levels != progress;
            var level = levels.GetLevel(type);
            if (level >= upgradeSettings.MaxLevel)
            {
                message = upgrade.Unique ? "You already own " + upgrade.DisplayName + "." : upgrade.DisplayName + " is already at max level.";
                return false;
            }

            // Skills that come from profiles on this save can only change through the profile.
            if (ProgressScopes.FromProfile(RpgState.Data, upgrade))
            {
                message = "On this ship " + ProgressScopes.KindName(upgrade) + " come from each player's profile, so " +
                    upgrade.DisplayName + " cannot be learned here.";
                return false;
            }

            var missing = settings.MissingPrerequisite(type, progress);
            if (missing.HasValue)
            {
                var needed = Upgrades.Get(missing.Value.Item1);
                var hint = ProgressScopes.FromProfile(RpgState.Data, needed)
                    ? " On this ship " + ProgressScopes.KindName(needed) + " come from your profile."
                    : "";
                message = upgrade.DisplayName + " needs " + Upgrades.Describe(missing.Value.Item1, missing.Value.Item2) + " first." + hint;
                return false;
            }

            // Unique skills wait for the profile, since it may already grant them.
            if (upgrade.Unique && !progress.ProfileLoaded)
            {
                message = "Your skills are still loading. Try again in a moment.";
                return false;
            }

            if (upgrade.Unique && !settings.PaysWithXp(type) && !GameSavesNow)
            {
                message = "Skills paid with money can only be learned in orbit.";
                return false;
            }

            // XP purchases take XP from the player's own record and leave the wallet and
            // BuildOrder untouched.
            if (settings.PaysWithXp(type))
            {
                var xpPrice = settings.XpPrice(type);
                if (progress.Xp < xpPrice)
                {
                    message = $"Not enough XP. {upgrade.DisplayName} costs {xpPrice} XP, you have {progress.Xp} XP.";
                    return false;
                }

                progress.Xp -= xpPrice;
                progress.SpentXp += xpPrice;
                levels.SetLevel(type, level + 1);
                message = $"{upgrade.DisplayName} learned for {xpPrice} XP.";
                Plugin.Log.LogInfo($"{RpgState.LogName(player)} bought {upgrade.Id} for {xpPrice} XP");
                RunJournal.Bought(player, upgrade, level + 1, xpPrice, "xp", 0, 1, atTerminal);
                RpgState.RaiseDataChanged();
                return true;
            }

            // The price may be split over several payers. Example: 2 shares of a $200 level shows
            // "(1/2 of $200)".
            var shares = RpgState.PriceShares(type);
            var price = settings.PriceFor(type, level, shares);
            var shareText = shares > 1 ? $" (1/{shares} of ${settings.CostForLevel(type, level)})" : "";
            if (settings.Currency == CurrencyMode.GroupCredits)
            {
                var t = Terminal;
                if (t == null)
                {
                    message = "Terminal not found.";
                    return false;
                }

                // Credits are not changed while another player uses the terminal, unless the
                // request came from the terminal.
                if (CreditsBusy(t, atTerminal))
                {
                    message = TerminalBusyText("Buy");
                    return false;
                }

                if (t.groupCredits < price)
                {
                    message = $"Not enough credits. {upgrade.DisplayName} costs ${price}{shareText}, the crew has ${t.groupCredits}.";
                    return false;
                }

                SetGroupCredits(t, t.groupCredits - price);
            }
            else
            {
                if (wallet.Budget < price)
                {
                    message = settings.TeamMode
                        ? $"Not enough team budget. {upgrade.DisplayName} costs ${price}, the team has ${wallet.Budget}."
                        : $"Not enough budget. {upgrade.DisplayName} costs ${price}, you have ${wallet.Budget}.";
                    return false;
                }

                wallet.Budget -= price;
            }

            // SpentMoney is summed in long and clamped, so it cannot overflow. Refunds are
            // computed from it.
            wallet.SpentMoney = (int)Math.Min(int.MaxValue, (long)wallet.SpentMoney + price);
            levels.SetLevel(type, level + 1);
            // Only money upgrades enter the build order; unique skills do not.
            if (!upgrade.Unique)
            {
                levels.BuildOrder.Add(upgrade.Id);
            }

            message = upgrade.Unique
                ? $"{upgrade.DisplayName} learned for ${price}."
                : team
                    ? $"{upgrade.DisplayName} upgraded to level {level + 1} for the whole crew for ${price}."
                    : $"{upgrade.DisplayName} upgraded to level {level + 1} for ${price}{shareText}.";
            Plugin.Log.LogInfo($"{RpgState.LogName(player)} bought {upgrade.Id} level {level + 1} for {price}{(team ? " (team)" : "")}{shareText}");
            RunJournal.Bought(player, upgrade, level + 1, price,
                settings.Currency == CurrencyMode.GroupCredits ? "credits" : wallet != progress ? "team" : "budget",
                settings.CostForLevel(type, level), shares, atTerminal);
            RpgState.RaiseDataChanged();
            return true;
        }

        /// <summary>
        /// Buys up to count levels by repeated TryBuy calls; a count of 1 or less is a single
        /// purchase.
        /// </summary>
        public static bool TryBuyMany(PlayerControllerB player, UpgradeType type, int count, out string message, bool atTerminal = false)
        {
            if (count <= 1)
            {
                return TryBuy(player, type, out message, atTerminal);
            }

            var upgrade = Upgrades.Get(type);
            var from = RpgState.Settings.LevelOf(RpgState.ProgressOf(player), type);
            var bought = 0;
            string stop = null;
            // Stops at the first refusal and keeps the levels already bought.
            for (; bought < count; bought++)
            {
                if (!TryBuy(player, type, out var refusal, atTerminal))
                {
                    stop = refusal;
                    break;
                }
            }

            if (bought == 0)
            {
                message = stop;
                return false;
            }

            var to = RpgState.Settings.LevelOf(RpgState.ProgressOf(player), type);
            message = upgrade.Unique
                ? upgrade.DisplayName + " learned."
                : $"{upgrade.DisplayName} upgraded from level {from} to {to}.";
            // A stop caused by reaching max level is not reported. Example: count 5 from level 3
            // with max 5 buys two levels, and the refusal at max is not shown.
            if (stop != null && to < RpgState.Settings.For(type).MaxLevel)
            {
                message = message + " Stopped: " + stop;
            }
            return true;
        }

        // ---- Refunds ----

        public static (int money, int xp) RefundValue(PlayerProgress progress)
        {
            // Example: $400 and 100 XP spent at 50% return $200 and 50 XP. In team mode money is
            // never refunded, because the team owns the money upgrades.
            var percent = RpgState.Settings.RefundPercent;
            return (RpgState.Settings.TeamMode ? 0 : (int)((long)progress.SpentMoney * percent / 100),
                (int)((long)progress.SpentXp * percent / 100));
        }

        /// <summary>
        /// Refunds every respec-able upgrade of the player, returning part of the money and XP
        /// spent on them.
        /// </summary>
        public static bool TryRefund(PlayerControllerB player, out string message, bool atTerminal = false)
        {
            var progress = RpgState.GetOrCreateProgress(player);
            if (progress == null)
            {
                message = "Your employee record is not ready yet. Try again in a moment.";
                return false;
            }

            // The profile must be loaded, so skills that come from it are known before anything is
            // removed.
            if (!progress.ProfileLoaded)
            {
                message = "Your skills are still loading. Try again in a moment.";
                return false;
            }

            if (RpgState.Settings.UniqueCurrency == UniqueSkillCurrency.Money && !GameSavesNow)
            {
                message = "With skills paid with money, a respec is only possible in orbit.";
                return false;
            }

            // Team mode refunds only the player's own skills.
            if (RpgState.Settings.TeamMode)
            {
                return TryRefundSkills(player, progress, out message);
            }

            if (!HasToRefund(progress, false))
            {
                message = "You have no upgrades to refund.";
                return false;
            }

            var (money, xp) = RefundValue(progress);
            // The levels before the refund are captured for the journal, including dormant shelf
            // skills and excluding upgrades that do not respec.
            var had = WithDormant(KeptOut(RunJournal.Levels(progress, false)), progress);
            var t = Terminal;
            // Money goes to the group credits when that is the currency and a terminal exists;
            // otherwise it goes to the personal budget.
            var toCredits = money > 0 && RpgState.Settings.Currency == CurrencyMode.GroupCredits && t != null;
            if (toCredits && CreditsBusy(t, atTerminal))
            {
                message = TerminalBusyText("Refund");
                return false;
            }

            if (toCredits)
            {
                SetGroupCredits(t, t.groupCredits + money);
            }
            else if (money > 0)
            {
                progress.Budget += money;
            }

            progress.Xp += xp;
            // A copy of the keys is iterated because levels are removed inside the loop; levels
            // that do not respec stay.
            foreach (var id in progress.Levels.Keys.ToList())
            {
                if (ProgressScopes.Respecs(RpgState.Data, Upgrades.All.FirstOrDefault(u => u.Id == id)))
                {
                    progress.Levels.Remove(id);
                }
            }

            ClearDormantSkills(progress);
            // The spent totals restart at zero, so a second refund cannot return the same money
            // again.
            progress.BuildOrder.Clear();
            progress.SpentMoney = 0;
            progress.SpentXp = 0;
            message = (Reports.SaveScope(RpgState.Data) ? "All upgrades and the skills of this save reset." : "All upgrades reset.") +
                $" Refunded ${money} and {xp} XP." + Reports.ProfileSkillsStay(RpgState.Data);
            Plugin.Log.LogInfo($"{RpgState.LogName(player)} refunded upgrades: {money} money, {xp} XP");
            RunJournal.Respec(player, false, money, xp, had);
            RpgState.RaiseDataChanged();
            return true;
        }

        /// <summary>Team mode: only the player's own skills are refunded, the team upgrades stay.</summary>
        private static bool TryRefundSkills(PlayerControllerB player, PlayerProgress progress, out string message)
        {
            // Only the player's unique skills that respec are collected; team upgrades stay.
            var skills = Upgrades.All
                .Where(u => u.Unique && progress.GetLevel(u.Type) > 0 && ProgressScopes.Respecs(RpgState.Data, u))
                .ToList();
            if (!HasToRefund(progress, true))
            {
                message = "You have no skills to refund. Team upgrades belong to the crew and cannot be refunded.";
                return false;
            }

            // Only the XP part of the refund applies in team mode.
            var xp = RefundValue(progress).xp;
            var had = WithDormant(KeptOut(RunJournal.Levels(progress, true)), progress);
            progress.Xp += xp;
            foreach (var skill in skills)
            {
                progress.SetLevel(skill.Type, 0);
            }

            ClearDormantSkills(progress);
            progress.SpentXp = 0;
            message = (Reports.SaveScope(RpgState.Data) ? "Your skills of this save were reset." : "Your skills were reset.") +
                $" Refunded {xp} XP. Team upgrades stay." + Reports.ProfileSkillsStay(RpgState.Data);
            Plugin.Log.LogInfo($"{RpgState.LogName(player)} refunded skills: {xp} XP");
            RunJournal.Respec(player, true, 0, xp, had);
            RpgState.RaiseDataChanged();
            return true;
        }

        /// <summary>
        /// In save scope, dormant skills on the shelf also count as something to refund.
        /// </summary>
        private static bool HasToRefund(PlayerProgress progress, bool skillsOnly)
        {
            var owned = progress.Levels.Any(entry =>
            {
                var upgrade = Upgrades.All.FirstOrDefault(u => u.Id == entry.Key);
                return entry.Value > 0 && ProgressScopes.Respecs(RpgState.Data, upgrade) &&
                    (!skillsOnly || (upgrade?.Unique ?? false));
            });
            if (owned)
            {
                return true;
            }

            return !ProgressScopes.UsesProfiles(RpgState.Data) && progress.Shelf?.Skills != null &&
                progress.Shelf.Skills.Values.Any(level => level > 0);
        }

        /// <summary>
        /// Dormant skills exist only in save scope; the shelf is dropped when nothing else is left
        /// on it.
        /// </summary>
        private static void ClearDormantSkills(PlayerProgress progress)
        {
            if (ProgressScopes.UsesProfiles(RpgState.Data) || progress.Shelf?.Skills == null)
            {
                return;
            }

            progress.Shelf.Skills.Clear();
            if (progress.Shelf.HoldsNothing())
            {
                progress.Shelf = null;
            }
        }

        /// <summary>
        /// Adds dormant shelf skills to the journal's list of levels before the refund.
        /// </summary>
        private static JObject WithDormant(JObject had, PlayerProgress progress)
        {
            if (had == null || ProgressScopes.UsesProfiles(RpgState.Data) || progress.Shelf?.Skills == null)
            {
                return had;
            }

            foreach (var entry in progress.Shelf.Skills.Where(e => e.Value > 0))
            {
                had[entry.Key] = entry.Value;
            }
            return had;
        }

        /// <summary>
        /// Removes upgrades that do not respec from the journal's list.
        /// </summary>
        private static JObject KeptOut(JObject had)
        {
            foreach (var upgrade in Upgrades.All.Where(u => !ProgressScopes.Respecs(RpgState.Data, u)))
            {
                had?.Remove(upgrade.Id);
            }
            return had;
        }

        // ---- XP ----

        /// <summary>A client's rank XP, taken once per player and day.</summary>
        public static void AddRankXp(PlayerControllerB player, int amount)
        {
            // Accepts at most one rank XP report per player key and game day.
            var key = RpgState.KeyOf(player);
            var round = StartOfRound.Instance;
            if (key == null || round == null || round.gameStats == null)
            {
                return;
            }

            // daysSpent is the day counter; rankXpDay is cleared on game over, so a new run can
            // report again.
            var day = round.gameStats.daysSpent;
            if (rankXpDay.TryGetValue(key, out var last) && last == day)
            {
                Plugin.Log.LogWarning($"Ignoring a second rank XP report from {RpgState.LogName(player)} on day {day}");
                return;
            }

            rankXpDay[key] = day;
            AddXp(player, amount, XpSource.Rank);
        }

        /// <summary>
        /// Central XP gain: applies factors, carries fractions, credits whole points and tells the
        /// player.
        /// </summary>
        public static void AddXp(PlayerControllerB player, float amount, XpSource source, string label = null)
        {
            // XP for an incompatible client is dropped, except for debug XP.
            if (source != XpSource.Debug && RpgState.ClientIdOf(player) is ulong clientId &&
                IgnoreIncompatible(clientId, player, source.ToString().ToLowerInvariant() + " XP"))
            {
                return;
            }

            var progress = RpgState.GetOrCreateProgress(player);
            if (progress == null || amount <= 0f)
            {
                return;
            }

            var settings = RpgState.Settings;
            if (source != XpSource.Debug)
            {
                // Debug XP is taken as given; every other source is scaled by XpGainFactor, and
                // rank XP also by XpRankMultiplier.
                amount *= settings.XpGainFactor * (source == XpSource.Rank ? settings.XpRankMultiplier : 1f);
            }

            // Fractions are carried over per player and source.
            var carryKey = RpgState.KeyOf(player) + "|" + source;
            xpCarry.TryGetValue(carryKey, out var carry);
            carry += amount;
            // The small epsilon counts a float sum like 4.99997 as 5.
            var whole = Mathf.FloorToInt(carry + 0.0001f);
            xpCarry[carryKey] = carry - whole;
            if (whole <= 0)
            {
                return;
            }

            progress.Xp += whole;
            // In profile scope, XP earned before the profile loads is also marked pending, so
            // ApplyProfile can add it on top of the profile's XP.
            if (!progress.ProfileLoaded && ProgressScopes.UsesProfiles(RpgState.Data))
            {
                progress.PendingXp += whole;
            }

            Plugin.Log.LogInfo($"{RpgState.LogName(player)} earned {whole} XP from {source}{(label != null ? " (" + label + ")" : "")}, now {progress.Xp}");
            RunJournal.Xp(player, whole, source);
            RpgState.RaiseDataChanged();
            RpgNetwork.MarkDirty();
            RpgNetwork.SendGain(player, GainKind.Xp, whole, source, label);
        }

        /// <summary>
        /// The mod's end of day: book scrap, settle every pending kill, clear the hit tables, then
        /// give survival XP.
        /// </summary>
        public static void OnDayEnded()
        {
            RunJournal.DayEnded();
            CollectContributions();
            // All kills are settled now; any hit still recorded belongs to the finished day and is
            // dropped.
            SettleKills(true);
            lastHits.Clear();
            killTimes.Clear();
            var xp = RpgState.Settings.XpPerSurvivedDay;
            if (xp <= 0)
            {
                return;
            }

            foreach (var player in RpgState.ModdedCrew())
            {
                // Only living, controlled crew members earn survival XP.
                if (player.isPlayerControlled && !player.isPlayerDead)
                {
                    AddXp(player, xp, XpSource.Survival);
                }
            }
        }

        /// <summary>
        /// Instance ids of items already appraised this session.
        /// </summary>
        private static readonly HashSet<int> appraised = new();

        /// <summary>
        /// Per client id: when its wait for a version report started.
        /// </summary>
        internal static readonly Dictionary<ulong, float> connectedAt = new();
        /// <summary>
        /// Per client id: its latest version report.
        /// </summary>
        private static readonly Dictionary<ulong, PeerVersion> clientVersions = new();
        /// <summary>
        /// Client ids already judged by CheckClientVersions.
        /// </summary>
        private static readonly HashSet<ulong> versionChecked = new();
        /// <summary>
        /// Client ids reported as missing the mod, so a late report causes a new check.
        /// </summary>
        private static readonly HashSet<ulong> warnedMissing = new();
        /// <summary>
        /// Client ids already shown the scope notice.
        /// </summary>
        private static readonly HashSet<ulong> scopeTold = new();
        /// <summary>
        /// Per client id: the record key its profile loaded into, used by LeaveCrew.
        /// </summary>
        private static readonly Dictionary<ulong, string> profileRecords = new();
        /// <summary>
        /// Client ids whose ignored data was already logged once.
        /// </summary>
        private static readonly HashSet<ulong> loggedIgnored = new();

        /// <summary>
        /// Per enemy instance id: the last player to hit it and when.
        /// </summary>
        private static readonly Dictionary<int, (PlayerControllerB player, float at)> lastHits = new();
        /// <summary>
        /// Per enemy instance id: the time of death, used to accept late hit reports.
        /// </summary>
        private static readonly Dictionary<int, float> killTimes = new();
        /// <summary>
        /// Kills waiting to be settled: enemy id, power level, names and time of death.
        /// </summary>
        private static readonly List<(int id, float power, string detail, string label, float at)> pendingKills = new();
        /// <summary>
        /// Per player slot: the game's profit total already booked as contribution.
        /// </summary>
        private static readonly Dictionary<int, int> countedProfit = new();
        /// <summary>
        /// The terminal's private trigger field. HarmonyLib returns null when the field is not
        /// found, which ClientAtTerminal handles.
        /// </summary>
        private static readonly System.Reflection.FieldInfo TerminalTrigger =
            AccessTools.Field(typeof(Terminal), "terminalTrigger");

        /// <summary>
        /// Per player key: the last day a rank XP report was taken.
        /// </summary>
        private static readonly Dictionary<string, int> rankXpDay = new();
        /// <summary>
        /// Per "key|source": the fractional XP not yet credited.
        /// </summary>
        private static readonly Dictionary<string, float> xpCarry = new();
    }
}
