/*
 * Carries the mod's traffic between host and clients over Netcode named messages, and tracks for
 * each client whether it took the host's shared state. A client registers the handlers and sends a
 * hello. The host answers with a version signal and then a full state, and later sends a numbered
 * state whenever MarkDirty and FlushNow batch changes. A state is JSON behind a format byte in
 * Base64, GZip-packed only if packing is asked for and GZip works on the host. Each client answers
 * every state with ok, rejected or need-settings, and the host's per-client StateDelivery record
 * drives resends, request refusals and status text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalRPG
{
    // Host and clients talk through Netcode for GameObjects' named messages
    // (CustomMessagingManager). The host sends its version and then the
    // shared state; a client answers each state and sends its requests back.
    internal static partial class RpgNetwork
    {
        // A client's answer to a state: its seq, one of these words, and for a
        // rejection the reason.
        internal const string AnswerOk = "ok";
        internal const string AnswerRejected = "rejected";
        internal const string AnswerNeedSettings = "need-settings";
        /// <summary>
        /// A state still unanswered this many seconds after it was sent is due again in
        /// CheckConfirmations.
        /// </summary>
        internal const float ResendSeconds = 5f;
        /// <summary>
        /// Resends per state before the host sets GaveUp. The first send does not count, so a
        /// silent client gets one send plus up to two resends.
        /// </summary>
        internal const int MaxResends = 2;
        internal const string NotDeliveredText = "The host could not send you its LethalRPG data. Rejoin if this stays.";
        /// <summary>
        /// PlainText cuts reasons at this length and then appends "...".
        /// </summary>
        private const int MaxReasonLength = 120;
        /// <summary>
        /// Client: the seq of the last state TakeState accepted. It is 0 until one is taken and is
        /// reset per lobby.
        /// </summary>
        private static int lastTakenSeq;
        /// <summary>
        /// Sent in the client's hello and in the host's version signal.
        /// </summary>
        internal const int Protocol = 4;

        internal const string MsgSync = "LethalRPG_Sync";                // host -> client, the version signal
        internal const string MsgState = "LethalRPG_State";              // host -> client, the state payload
        internal const string MsgStateAck = "LethalRPG_StateAck";        // client -> host, the answer to a state
        internal const string MsgRequestSync = "LethalRPG_RequestSync";  // client -> host, hello
        internal const string MsgBuy = "LethalRPG_Buy";                  // client -> host, payload: a buy request (see BuyRequest below)
        internal const string MsgBuyResult = "LethalRPG_BuyResult";      // host -> client, payload: one 0/1 outcome character then the message
        internal const string MsgNotice = "LethalRPG_Notice";            // host -> client, payload: header, newline, body
        internal const string MsgXp = "LethalRPG_Xp";                    // client -> host, payload: amount of rank XP
        internal const string MsgProfile = "LethalRPG_Profile";          // client -> host, payload: JSON profile record
        internal const string MsgAppraise = "LethalRPG_Appraise";        // client -> host, payload: network id of a scrap item
        internal const string MsgScrapValue = "LethalRPG_ScrapValue";    // host -> clients, payload: id, then value
        internal const string MsgHealth = "LethalRPG_Health";            // client -> host: a health value; host -> clients: player index, then health
        internal const string MsgGain = "LethalRPG_Gain";                // host -> client, payload: kind|amount|source|text
        internal const string MsgDanger = "LethalRPG_Danger";            // host -> client, payload: the enemy's name
        internal const string MsgCoilBreaker = "LethalRPG_CoilBreaker";  // client -> host, payload: network id of an object
        internal const string MsgCoilBreakerResult = "LethalRPG_CoilBreakerResult"; // host -> client, payload: CoilBreaker.Answer text
        internal const string MsgPing = "LethalRPG_Ping";                // host -> client, payload: the id, then " run=" and the run
        internal const string MsgPong = "LethalRPG_Pong";                // client -> host, payload: the client's answer
        /// <summary>
        /// Reliable, fragmented so a large state may span packets, and sequenced so messages to one
        /// peer arrive in send order. AnswerHello and AnswerRequest rely on that order.
        /// </summary>
        private const NetworkDelivery Delivery = NetworkDelivery.ReliableFragmentedSequenced;

        /// <summary>
        /// The manager the handlers are on, or null when none are. Null also stops RepeatHello.
        /// </summary>
        private static CustomMessagingManager registeredWith;
        internal const float HelloSeconds = 5f; // Seconds between the repeats.
        internal const int HelloRepeats = 6; // Hellos repeated after the first, then the client stops.
        private static int hellosRepeated; // Hellos repeated so far.
        private static float nextHello; // Earliest moment the next hello goes.

        // The state payload's first byte tells its format, so a host and a
        // client can differ in GZip support: GZip goes only to a client whose
        // Hello said gzip=1, unpacked to the rest.
        internal const byte PlainFormat = 0;
        internal const byte GzipFormat = 1;
        internal const string GzipHelloWord = "gzip=1"; // In a Hello: packing works here.
        /// <summary>
        /// Set by TestGzip. EncodeState clears it when packing throws, and Hello adds gzip=1 only
        /// while it is true.
        /// </summary>
        private static bool gzipWorks;
        /// <summary>
        /// 8 MB: Unpack throws a FormatException once the unpacked JSON would grow past this.
        /// </summary>
        internal const int MaxStateJsonBytes = 8388608;

        public const string BuyAllId = "*all";
        public const string RefundId = "*refund";
        public const string RebuyId = "*rebuy";
        public const string SaveBuildId = "*savebuild";
        public const string AutoRebuyOnId = "*autorebuy:1";
        public const string AutoRebuyOffId = "*autorebuy:0";
        /// <summary>
        /// AtTerminal adds this prefix and FromTerminal strips it.
        /// </summary>
        internal const string TerminalPrefix = "t:";
        internal const string HostErrorText = "LethalRPG error on the host, see the host's log.";

        /// <summary>
        /// Host: the last state number handed out. Each new OutgoingState takes ++stateSeq, so the
        /// first state in a lobby is #1.
        /// </summary>
        private static int stateSeq;
        /// <summary>
        /// Host: set by MarkDirty and consumed by FlushNow.
        /// </summary>
        private static bool syncDue;
        /// <summary>
        /// The number of MarkDirty calls since the last flush, reported as the change count in the
        /// sync log.
        /// </summary>
        internal static int bundledChanges;
        /// <summary>
        /// 64 KB. A sent state above this logs one warning, Unpack uses it as its buffer size, and
        /// ReadPong uses it as the size limit for a pong.
        /// </summary>
        internal const int LargeSyncBytes = 65536;
        /// <summary>
        /// Steam's per-message size as quoted in the logs. StateLimitBytes is half of it.
        /// </summary>
        internal const int SteamMessageBytes = 524288;
        /// <summary>
        /// 256 KB. The logs report states above this on the wire as not sent.
        /// </summary>
        internal const int StateLimitBytes = 262144;
        /// <summary>
        /// Set once any size warning or error has gone out, so the large-sync warning appears at
        /// most once per lobby.
        /// </summary>
        private static bool warnedAboutSyncSize;
        /// <summary>
        /// The largest unsent state in bytes, and its record count on the next line, for
        /// SyncSizeProblem. 0 means no state was too large.
        /// </summary>
        private static int largestUnsent;
        private static int largestUnsentRecords;
        /// <summary>
        /// Client: set by any version signal or state that could be read off the buffer. It ends
        /// the hello repeats.
        /// </summary>
        private static bool heardFromHost;
        /// <summary>
        /// Client: true once a state was taken. RequestRefusal refuses requests until then.
        /// </summary>
        private static bool hasHostData;
        /// <summary>
        /// Client: the revision of the last settings taken. It is compared with a state's
        /// SettingsRevision when the state comes without settings.
        /// </summary>
        private static int hostSettingsRevision;
        /// <summary>
        /// Client: the notice about an unusable sync shows at most once per lobby.
        /// </summary>
        private static bool reportedRejectedSync;
        /// <summary>
        /// Client: parsed from the host's version signal, and null until one is read.
        /// </summary>
        private static PeerVersion? hostVersion;
        private static bool reportedHostVersion;
        /// <summary>
        /// Client: the host's rules are logged with the first state taken in a lobby.
        /// </summary>
        private static bool loggedHostRules;
        internal const string OffForYou = "LethalRPG is off for you in this lobby; nothing you earn here is saved.";
        internal const string NoHostDataYet = "The host has not sent its LethalRPG data yet. Try again in a moment.";

        /// <summary>
        /// Creates the record on first use, so NoteSent and NoteUnsent always have a record to
        /// write to.
        /// </summary>
        private static StateDelivery DeliveryOf(ulong clientId)
        {
            if (!deliveries.TryGetValue(clientId, out var delivery))
            {
                delivery = new StateDelivery();
                deliveries.Add(clientId, delivery);
            }
            return delivery;
        }

        /// <summary>
        /// Records the latest state that went out. UnsentSeq drops back to 0 because this send got
        /// through.
        /// </summary>
        private static void NoteSent(ulong clientId, int seq, bool withSettings)
        {
            var delivery = DeliveryOf(clientId);
            delivery.Seq = seq;
            delivery.WithSettings = withSettings;
            delivery.SentAt = Time.realtimeSinceStartup;
            delivery.UnsentSeq = 0;
        }

        /// <summary>
        /// Seq and SentAt stay as they were, so CheckConfirmations neither awaits nor resends the
        /// oversized state, while DeliveryRefusal reports it.
        /// </summary>
        private static void NoteUnsent(ulong clientId, int seq)
        {
            DeliveryOf(clientId).UnsentSeq = seq;
        }

        /// <summary>
        /// The payload is "&lt;seq&gt; &lt;answer&gt;", for example "12 ok". When Reject built the
        /// answer it reads "12 rejected &lt;reason&gt;".
        /// </summary>
        private static void AnswerState(int seq, string answer)
        {
            SendToServer(MsgStateAck, seq.ToString(CultureInfo.InvariantCulture) + " " + answer);
        }

        /// <summary>
        /// Uses seq 0 because the seq inside the state could not be read. TakeStateAnswer accepts 0
        /// only together with rejected.
        /// </summary>
        private static void AnswerUnreadState()
        {
            SendToServer(MsgStateAck, "0 rejected it could not be read");
        }

        /// <summary>
        /// Logs the reason through RejectSync, which may also show the player a notice. Returns the
        /// shorter text the host receives as the reason.
        /// </summary>
        private static string Reject(string reason, string forTheHost)
        {
            RejectSync(reason);
            return "rejected " + forTheHost;
        }

        internal static string OwnStateText()
        {
            // For example, lastTakenSeq 7 gives "state #7 confirmed".
            return lastTakenSeq <= 0 ? "no state taken yet" : $"state #{lastTakenSeq} confirmed";
        }

        internal static int LastTakenSeq => lastTakenSeq;

        internal static int SentSeq(ulong clientId)
        {
            // Returns 0 for a client that has no record.
            return deliveries.TryGetValue(clientId, out var delivery) ? delivery.Seq : 0;
        }

        private static void OnStateAck(ulong senderClientId, FastBufferReader reader)
        {
            // Host only. Guard.Run runs the reader under the StateConfirmations guard.
            if (RpgState.IsServer) Guard.Run<ulong, FastBufferReader>(Guard.StateConfirmations, ReadStateAnswer, senderClientId, reader);
        }

        private static void ReadStateAnswer(ulong senderClientId, FastBufferReader reader)
        {
            TakeStateAnswer(senderClientId, ReadString(reader));
        }

        internal static void TakeStateAnswer(ulong clientId, string answer)
        {
            // An answer counts only from an accepted client that has already been sent a state.
            // The answer is split into at most three parts, so a reason keeps its spaces: "7
            // rejected bad settings" gives seq 7, the word rejected and the reason "bad settings".
            if (!RpgServer.Accepted(clientId) || !deliveries.TryGetValue(clientId, out var delivery) || delivery.Seq == 0) return;
            string[] parts = (answer ?? "").Split(new[] { ' ' }, 3);
            // NumberStyles.None rejects signs and spaces. A seq above the last one sent, or seq 0
            // with any word but rejected, is logged as odd and otherwise ignored.
            if (parts.Length < 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int seq)
                || seq > delivery.Seq || seq == 0 && parts[1] != AnswerRejected)
            {
                OddAnswer(clientId, delivery, answer);
                return;
            }
            switch (parts[1])
            {
                case AnswerOk:
                    Confirm(clientId, delivery, seq);
                    return;
                case AnswerRejected:
                    // A missing or blank reason becomes "no reason given". Any other reason is
                    // passed through PlainText before it is stored and logged.
                    Rejected(clientId, delivery, seq, parts.Length > 2 && parts[2].Trim().Length > 0 ? PlainText(parts[2]) : "no reason given");
                    return;
                case AnswerNeedSettings:
                    NeedsSettings(clientId, delivery, seq);
                    return;
                default:
                    OddAnswer(clientId, delivery, answer);
                    return;
            }
        }

        /// <summary>
        /// Math.Max keeps the highest seq, so a late ok for an older state cannot lower it. A
        /// rejection is lifted only by an ok at or after RejectedUntil: after "rejected #5", an
        /// "ok" for #4 keeps the rejection in place.
        /// </summary>
        private static void Confirm(ulong clientId, StateDelivery delivery, int seq)
        {
            delivery.Confirmed = Math.Max(delivery.Confirmed, seq);
            delivery.Resends = 0;
            delivery.GaveUp = false;
            if (delivery.Rejected != null && seq >= delivery.RejectedUntil) delivery.Rejected = null;
            // Only the first confirmation per client is logged and reported to SelfTest.
            if (!delivery.LoggedConfirmation)
            {
                delivery.LoggedConfirmation = true;
                Plugin.Log.LogInfo($"State #{seq} confirmed by {ClientName(clientId)}: LethalRPG's states reach this player (later ones are not logged)");
                SelfTest.NoteConfirmed(clientId);
            }
        }

        /// <summary>
        /// For seq 0, an unreadable state, RejectedUntil becomes the latest seq sent. Only an ok
        /// for that state or a later one then lifts the rejection.
        /// </summary>
        private static void Rejected(ulong clientId, StateDelivery delivery, int seq, string reason)
        {
            delivery.Rejected = reason;
            delivery.RejectedSeq = seq;
            delivery.RejectedUntil = seq > 0 ? seq : delivery.Seq;
            if (!delivery.LoggedRejection)
            {
                delivery.LoggedRejection = true;
                Plugin.Log.LogWarning(ClientName(clientId) + " rejected " + (seq > 0 ? $"LethalRPG's state #{seq}" : "a state of LethalRPG it could not read")
                    + ": " + reason + ". Its requests are refused until it takes a state (logged once per player).");
            }
        }

        /// <summary>
        /// Only an answer to the newest state counts. If that state carried settings, asking for
        /// them counts as a rejection. Otherwise the client's settings revision is forgotten and a
        /// full state with settings goes out at once.
        /// </summary>
        private static void NeedsSettings(ulong clientId, StateDelivery delivery, int seq)
        {
            if (seq != delivery.Seq) return;
            if (delivery.WithSettings)
            {
                Rejected(clientId, delivery, seq, "it asked for the settings of a state that carried them");
                return;
            }
            Plugin.Log.LogDebug($"{ClientName(clientId)} has not got the settings of state #{seq}: they go to it again now");
            settingsSent.Remove(clientId);
            SendFullState(clientId, $"the settings, asked for by the client after state #{seq}");
        }

        private static void OddAnswer(ulong clientId, StateDelivery delivery, string answer)
        {
            // Only the first odd answer per client is logged. Later ones are dropped without a
            // trace.
            if (delivery.LoggedOdd) return;
            delivery.LoggedOdd = true;
            Plugin.Log.LogInfo("Ignoring an answer to a state from " + ClientName(clientId) + " that does not fit: '" + PlainText(answer) + "' (logged once per player)");
        }

        private static string StateName(int seq)
        {
            return seq <= 0 ? "a state" : $"state #{seq}";
        }

        private static string ClientName(ulong clientId)
        {
            PlayerControllerB player = RpgState.PlayerForClient(clientId);
            return player != null ? RpgState.LogName(player) : $"client {clientId}";
        }

        /// <summary>
        /// Keeps printable ASCII and turns control characters, non-ASCII characters and angle
        /// brackets into '?': "a\tb&lt;c&gt;" becomes "a?b?c?". The text is cut at 120 characters
        /// plus "...". Used on client text before it reaches the log.
        /// </summary>
        internal static string PlainText(string text)
        {
            var builder = new StringBuilder();
            foreach (char c in text ?? "")
            {
                if (builder.Length == MaxReasonLength)
                {
                    builder.Append("...");
                    break;
                }
                builder.Append(c >= ' ' && c < 127 && c != '<' && c != '>' ? c : '?');
            }
            // Trim runs after the cut, so leading spaces count toward the 120 characters.
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Takes a fresh seq for this one client and always includes the settings. The revision is
        /// recorded only if the send went out, and Finish logs the batch either way.
        /// </summary>
        private static bool SendFullState(ulong clientId, string why)
        {
            var batch = new OutgoingState(++stateSeq, StateData());
            bool sent = batch.SendTo(clientId, true, RpgServer.TakesGzip(clientId));
            if (sent) settingsSent[clientId] = batch.Revision;
            batch.Finish(why);
            return sent;
        }

        internal static bool ResendFullState(ulong clientId, string why)
        {
            // Returns false on a client, for a client that is not accepted, and when the state
            // could not be sent.
            return RpgState.IsServer && RpgServer.Accepted(clientId) && SendFullState(clientId, why);
        }

        // Host: a state no one answered goes again after ResendSeconds, at
        // most MaxResends times.
        internal static void CheckConfirmations()
        {
            if (deliveries.Count == 0 || !RpgState.IsServer) return;
            float now = Time.realtimeSinceStartup;
            List<ulong> due = null;
            foreach (var pair in deliveries)
            {
                var delivery = pair.Value;
                // A state is due when it is newer than the last confirmation, is not rejected, is
                // not marked too large, has not been given up, and was sent at least ResendSeconds
                // ago.
                if (delivery.Seq > delivery.Confirmed && delivery.Rejected == null && delivery.UnsentSeq == 0 && !delivery.GaveUp
                    && now - delivery.SentAt >= ResendSeconds)
                {
                    (due ??= new List<ulong>()).Add(pair.Key);
                }
            }
            // The ids are collected in the first loop and handled in a second one, which also
            // checks again that each client is accepted and still has a record.
            if (due == null) return;
            foreach (ulong clientId in due)
            {
                if (!RpgServer.Accepted(clientId) || !deliveries.TryGetValue(clientId, out var delivery)) continue;
                // Resends 0 and 1 lead to resends 1 and 2. The next due check sets GaveUp instead
                // and logs once. Resends then stop until Confirm clears GaveUp.
                if (delivery.Resends >= MaxResends)
                {
                    delivery.GaveUp = true;
                    Plugin.Log.LogWarning($"{ClientName(clientId)} did not confirm LethalRPG's state #{delivery.Seq}, also not after it went again "
                        + $"{MaxResends} times ({ResendSeconds:0} s apart): its requests are refused until it takes a state, which still goes to "
                        + "it with every change.");
                }
                else
                {
                    delivery.Resends++;
                    SendFullState(clientId, $"sent again ({delivery.Resends} of {MaxResends}): no answer to state #{delivery.Seq} in {ResendSeconds:0} s");
                }
            }
        }

        internal static string DeliveryRefusal(ulong clientId)
        {
            // Null means this client's requests are served. The checks run in order, too large
            // before rejected before given up, so only one reason shows.
            if (!deliveries.TryGetValue(clientId, out var delivery) || !RpgServer.Accepted(clientId)) return null;
            if (delivery.UnsentSeq > 0) return $"its state #{delivery.UnsentSeq} was too large to send";
            if (delivery.Rejected != null) return "it rejected " + StateName(delivery.RejectedSeq) + " (" + delivery.Rejected + ")";
            if (!delivery.GaveUp) return null;
            return $"it did not confirm state #{delivery.Seq}, also not after {MaxResends} resends";
        }

        /// <summary>
        /// Lists the clients that have a refusal, sorted by client id.
        /// </summary>
        internal static List<(ulong, string)> Undelivered()
        {
            var undelivered = new List<(ulong, string)>();
            foreach (ulong clientId in deliveries.Keys)
            {
                string refusal = DeliveryRefusal(clientId);
                if (refusal != null) undelivered.Add((clientId, refusal));
            }
            undelivered.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            return undelivered;
        }

        /// <summary>
        /// For example, Confirmed 3, Seq 5 and no rejection give "state #3 confirmed" and "#5
        /// waiting for confirmation". A rejection up to #5 hides the waiting part, because the
        /// rejection covers that state. With reasons false the rejection text is left out.
        /// </summary>
        internal static List<string> DeliveryParts(ulong clientId, bool reasons = true)
        {
            var parts = new List<string>();
            if (!deliveries.TryGetValue(clientId, out var delivery) || !RpgServer.Accepted(clientId)) return parts;
            parts.Add(delivery.Confirmed > 0 ? $"state #{delivery.Confirmed} confirmed" : "no state confirmed yet");
            if (delivery.UnsentSeq > 0) parts.Add($"#{delivery.UnsentSeq} too large to send");
            if (delivery.Rejected != null)
            {
                parts.Add((delivery.RejectedSeq > 0 ? "#" + delivery.RejectedSeq : "a state") + " rejected" + (reasons ? " (" + delivery.Rejected + ")" : ""));
            }
            if (delivery.GaveUp)
            {
                parts.Add($"#{delivery.Seq} not confirmed after {MaxResends} resends");
            }
            else if (delivery.Seq > Math.Max(delivery.Confirmed, delivery.Rejected != null ? delivery.RejectedUntil : 0))
            {
                parts.Add($"#{delivery.Seq} waiting for confirmation");
            }
            if (DeliveryRefusal(clientId) != null) parts.Add("requests refused");
            return parts;
        }

        /// <summary>
        /// Null while no NetworkManager exists.
        /// </summary>
        private static CustomMessagingManager Messaging => NetworkManager.Singleton != null ? NetworkManager.Singleton.CustomMessagingManager : null;

        public static void Register()
        {
            var manager = Messaging;
            // Registering again with the same manager does nothing. A new manager gets the
            // handlers moved to it, the lobby state reset and, on a client, the first hello.
            if (manager is null || manager == registeredWith) return;
            RemoveHandlers(); // Avoid duplicate registrations across rejoins in one session.
            foreach (var (message, handler) in Handlers) manager.RegisterNamedMessageHandler(message, handler);
            registeredWith = manager;
            ResetLobby(); // Fresh lobby, fresh negotiation.
            if (!RpgState.IsServer) SendToServer(MsgRequestSync, Hello);
        }

        // Nothing the previous lobby's host sent survives a rejoin.
        internal static void ResetLobby()
        {
            hostVersion = null;
            reportedHostVersion = false;
            loggedHostRules = false;
            reportedRejectedSync = false;
            warnedAboutSyncSize = false;
            largestUnsent = 0;
            largestUnsentRecords = 0;
            heardFromHost = false;
            hasHostData = false;
            hellosRepeated = 0;
            // The first repeat is due HelloSeconds after this point. Register sends the first
            // hello itself.
            nextHello = Time.realtimeSinceStartup + HelloSeconds;
            hostSettingsRevision = 0;
            stateSeq = 0; // A fresh lobby starts at 1 again.
            // The host's per-client records from the last lobby are dropped together with the
            // client's own state.
            settingsSent.Clear();
            deliveries.Clear();
            lastTakenSeq = 0;
        }

        // Client: while the host has not answered, Hello again every five
        // seconds, up to six more times, staying quiet about it in the log.
        // A client that gets no answer all along then says it once: the host
        // probably has no LethalRPG. (Handlers stay registered: a late Sync
        // still applies.)
        internal static void RepeatHello()
        {
            // Register sends hello 1 at time t. Repeats go at t+5 through t+30 while
            // hellosRepeated climbs to 6. At t+35 the count reaches 7, which logs once and
            // returns, and the guard returns early from then on.
            if (RpgState.IsServer || registeredWith is null || heardFromHost || hellosRepeated > HelloRepeats || Time.realtimeSinceStartup < nextHello) return;
            hellosRepeated++;
            nextHello = Time.realtimeSinceStartup + HelloSeconds;
            if (hellosRepeated > HelloRepeats)
            {
                Plugin.Log.LogInfo($"The host did not answer LethalRPG's hello ({HelloRepeats + 1} times in " +
                    $"{(int)(HelloSeconds * HelloRepeats)} s): it probably has no LethalRPG, so LethalRPG does nothing in this lobby.");
                return;
            }
            SendToServer(MsgRequestSync, Hello);
        }

        // Client: the host never answered any hello.
        internal static bool HostSilent => !RpgState.IsServer && !heardFromHost && hellosRepeated > HelloRepeats;

        public static void Unregister()
        {
            // Removes the handlers and drops any pending sync. Per-lobby state stays until
            // ResetLobby.
            RemoveHandlers();
            syncDue = false;
            bundledChanges = 0;
        }

        private static void RemoveHandlers()
        {
            // registeredWith is cleared first, so Register after this registers again even with
            // the same manager.
            var manager = registeredWith;
            registeredWith = null;
            if (manager is null) return;
            foreach (var (message, _) in Handlers) manager.UnregisterNamedMessageHandler(message);
        }

        internal static void Send(string message, ulong clientId, string payload)
        {
            // A null payload goes out as an empty string. Every send passes through Transport, so
            // replacing that delegate redirects all of them.
            Transport(message, clientId, payload ?? "");
        }

        private static void SendNamedMessage(string message, ulong clientId, string payload)
        {
            if (Messaging is null) return;
            // The writer starts at 256 bytes and may grow to 1 MB. The state message is written
            // with one-byte chars through OneByteChars, matching how OnState reads it.
            using var writer = new FastBufferWriter(256, Allocator.Temp, 1024 * 1024);
            writer.WriteValueSafe(payload, OneByteChars(message));
            Messaging.SendNamedMessage(message, clientId, writer, Delivery);
        }

        private static void SendToServer(string message, string payload)
        {
            Send(message, NetworkManager.ServerClientId, payload);
        }

        private static void SendToRemoteClients(string message, string payload, ulong? except = null)
        {
            var manager = NetworkManager.Singleton;
            // Host only. ToList copies the ids before sending, and the host's own client and
            // except are skipped.
            if (manager == null || !manager.IsServer) return;
            foreach (var clientId in manager.ConnectedClientsIds.ToList())
            {
                if (clientId != manager.LocalClientId && clientId != except) Send(message, clientId, payload);
            }
        }

        // The remote clients the host sends its state to.
        internal static List<ulong> StateClients()
        {
            // Only accepted remote clients are listed. The list is empty on a client or when there
            // is no network.
            var network = NetworkManager.Singleton;
            if (network == null || !network.IsServer) return new List<ulong>();
            return network.ConnectedClientsIds.Where(id => id != network.LocalClientId && RpgServer.Accepted(id)).ToList();
        }

        private static string ReadString(FastBufferReader reader, bool oneByteChars = false)
        {
            // oneByteChars must match how the sender wrote the string.
            reader.ReadValueSafe(out string text, oneByteChars);
            return text;
        }

        internal static bool GzipWorks => gzipWorks;

        internal static void TestGzip()
        {
            // Round-trips a sample through Pack and DecodeState, including non-ASCII letters for
            // the UTF-8 path. Any mismatch or exception turns GZip off on this PC.
            string sample = BuildVersionSignal() + " Ünïcödé ✓ " + new string('x', 256);
            try
            {
                gzipWorks = DecodeState(Frame(GzipFormat, Pack(Encoding.UTF8.GetBytes(sample)))) == sample;
                if (!gzipWorks)
                {
                    Plugin.Log.LogWarning("GZip does not work on this PC (a packed text came back changed): LethalRPG's states go unpacked to and from it, which works as well, only larger.");
                }
            }
            catch (Exception e)
            {
                gzipWorks = false;
                Plugin.Log.LogWarning("GZip does not work on this PC (" + e.GetType().Name + ": " + e.Message + "): LethalRPG's states go unpacked to and from it, which works as well, only larger.");
            }
        }

        internal static string GzipProblem()
        {
            return gzipWorks ? null : "GZip does not work on this PC (see the log): LethalRPG's states go unpacked to and from it, which works but is larger.";
        }

        internal static string EncodeState(string json, bool packed)
        {
            // The JSON becomes UTF-8 and is packed only if asked and GZip works here. If packing
            // throws, GZip is turned off until TestGzip sets it again, and this state goes
            // unpacked.
            byte[] bytes = Encoding.UTF8.GetBytes(json ?? "");
            if (packed && gzipWorks)
            {
                try
                {
                    return Frame(GzipFormat, Pack(bytes));
                }
                catch (Exception e)
                {
                    gzipWorks = false;
                    Plugin.Log.LogWarning("GZip failed on this PC (" + e.GetType().Name + ": " + e.Message + "): LethalRPG's states go unpacked from now on, which works as well, only larger.");
                }
            }
            return Frame(PlainFormat, bytes);
        }

        internal static string DecodeState(string wire)
        {
            // Reverses EncodeState: Base64 first, then the first byte chooses plain UTF-8 or GZip
            // for the rest. Empty input and unknown formats throw FormatException, as does
            // malformed Base64 through Convert.
            byte[] bytes = Convert.FromBase64String(wire ?? "");
            if (bytes.Length == 0) throw new FormatException("the state is empty");
            switch (bytes[0])
            {
                case PlainFormat:
                    return Encoding.UTF8.GetString(bytes, 1, bytes.Length - 1);
                case GzipFormat:
                    return Encoding.UTF8.GetString(Unpack(bytes, 1));
                default:
                    throw new FormatException($"its format {bytes[0]} is unknown (this LethalRPG reads {PlainFormat}, unpacked, and {GzipFormat}, GZip)");
            }
        }

        internal static int WireBytes(string wire)
        {
            // The size the writer needs for this string as one-byte chars, which is how MsgState
            // is written.
            return FastBufferWriter.GetWriteSize(wire, true);
        }

        internal static bool IsPacked(string wire)
        {
            // Four Base64 chars decode to three bytes, which is enough to read the format byte
            // without decoding the whole state.
            return wire != null && wire.Length >= 4 && Convert.FromBase64String(wire.Substring(0, 4))[0] == GzipFormat;
        }

        internal static bool OneByteChars(string message)
        {
            // Only states are written one byte per char. They are Base64 and therefore all ASCII.
            return message == MsgState;
        }

        private static string Frame(byte format, byte[] body)
        {
            // Puts one format byte before the body and encodes the result as Base64.
            byte[] framed = new byte[body.Length + 1];
            framed[0] = format;
            Buffer.BlockCopy(body, 0, framed, 1, body.Length);
            return Convert.ToBase64String(framed);
        }

        /// <summary>
        /// The JIT never inlines this method, so GZipStream is touched only when this method itself
        /// runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] GzipPack(byte[] bytes)
        {
            using var output = new MemoryStream();
            // leaveOpen keeps output open, and disposing gzip first writes its final block, so
            // ToArray below returns the complete packed data.
            using (var gzip = new GZipStream(output, CompressionMode.Compress, true))
            {
                gzip.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] Unpack(byte[] bytes, int offset)
        {
            using var input = new MemoryStream(bytes, offset, bytes.Length - offset);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            // Reads in 64 KB chunks and checks the running total before each write, so a small
            // packed state cannot unpack into more than 8 MB.
            byte[] buffer = new byte[LargeSyncBytes];
            int read;
            while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (output.Length + read > MaxStateJsonBytes) throw new FormatException($"it unpacks to more than {MaxStateJsonBytes / (1024 * 1024)} MB");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }

        public static void BroadcastNotice(string header, string body, ulong? except = null)
        {
            // Host only. Remote clients get the notice as a message, and the host shows it
            // directly.
            if (!RpgState.IsServer) return;
            SendToRemoteClients(MsgNotice, header + "\n" + body, except);
            RpgNotices.Show(header, body);
        }

        public static void SendNotice(ulong clientId, string header, string body)
        {
            // Host only. OnNotice splits the header and body again at the first newline.
            if (RpgState.IsServer) Send(MsgNotice, clientId, header + "\n" + body);
        }

        public static string BuyRequest(UpgradeType type, int count)
        {
            // Count 1 adds nothing, int.MaxValue adds ":max", and counts above 1 add ":<count>",
            // so 3 gives "<id>:3". Counts of 0 or below also add nothing and read back as 1.
            return Upgrades.Get(type).Id + (count == int.MaxValue ? ":max" : count > 1 ? ":" + count : "");
        }

        public static bool TryParseBuyRequest(string request, out UpgradeType type, out int count)
        {
            type = UpgradeType.Stamina;
            count = 1;
            // Splits at ':', and an unknown id fails. "max" reads as int.MaxValue, while a
            // missing, unparsable, zero or negative count reads as 1: "<id>:0" gives 1. Parts
            // after the second are ignored.
            string[] parts = (request ?? "").Split(':');
            UpgradeDef upgrade = Upgrades.Find(parts[0]);
            if (upgrade == null) return false;
            type = upgrade.Type;
            if (parts.Length > 1)
            {
                count = parts[1] == "max" ? int.MaxValue : int.TryParse(parts[1], out int asked) ? Math.Max(1, asked) : 1;
            }
            return true;
        }

        public static string AtTerminal(string request)
        {
            return TerminalPrefix + request;
        }

        public static bool FromTerminal(ref string request)
        {
            // On success the prefix is cut from request. Otherwise request is left as it was.
            if (request == null || !request.StartsWith(TerminalPrefix, StringComparison.Ordinal)) return false;
            request = request.Substring(TerminalPrefix.Length);
            return true;
        }

        public static bool SendRequest(string request, out string refusal)
        {
            // RequestRefusal is checked first, so nothing is sent before the host's data arrived
            // or to an incompatible host. refusal holds the text for the player, and the log gets
            // a shorter reason.
            refusal = RequestRefusal();
            if (refusal != null)
            {
                string why = hostVersion is { } host && !host.Compatible
                    ? $"the host uses {host.Name} (protocol {host.Protocol}), you have 0.10.0 (protocol {Protocol})."
                    : "the host's data has not arrived yet.";
                Plugin.Log.LogInfo("Request '" + request + "' not sent: " + why);
                return false;
            }
            SendToServer(MsgBuy, request);
            return true;
        }

        public static void SendGain(PlayerControllerB player, GainKind kind, int amount, XpSource source, string text)
        {
            // Host only. The host's own player goes straight to DayReport. Others get
            // "kind|amount|source|text".
            if (player == null || !RpgState.IsServer) return;
            if (player == GameNetworkManager.Instance.localPlayerController)
            {
                DayReport.Add(kind, amount, source, text);
                return;
            }
            Send(MsgGain, player.actualClientId, $"{(int)kind}|{amount}|{(int)source}|{text}");
        }

        public static void SubmitProfile(PlayerProfile profile)
        {
            SendToServer(MsgProfile, RpgJson.ToWire(profile));
        }

        public static void RequestAppraise(ulong networkObjectId)
        {
            // On the host the local player is appraised directly. A client sends the id as text.
            if (RpgState.IsServer)
            {
                RpgServer.TryAppraise(GameNetworkManager.Instance.localPlayerController, networkObjectId);
                return;
            }
            SendToServer(MsgAppraise, networkObjectId.ToString());
        }

        public static void ReportHealth(int health)
        {
            // On the host the local player's health is set directly. A client sends the number as
            // text.
            if (RpgState.IsServer)
            {
                RpgServer.SetPlayerHealth(GameNetworkManager.Instance.localPlayerController, health);
                return;
            }
            SendToServer(MsgHealth, health.ToString());
        }

        public static void BroadcastHealth(PlayerControllerB player, int health)
        {
            // The index is the player's playerClientId, which OnHealth uses as the slot in
            // allPlayerScripts.
            SendToRemoteClients(MsgHealth, $"{player.playerClientId}:{health}");
        }

        public static void BroadcastScrapValue(ulong networkObjectId, int value)
        {
            // The value is applied on the host first and then sent to all remote clients.
            RpgServer.ApplyScrapValue(networkObjectId, value);
            SendToRemoteClients(MsgScrapValue, $"{networkObjectId}:{value}");
        }

        public static void ReportXp(int amount)
        {
            // On the host the XP is added directly. A client sends the amount as text.
            if (RpgState.IsServer)
            {
                RpgServer.AddRankXp(GameNetworkManager.Instance.localPlayerController, amount);
                return;
            }
            SendToServer(MsgXp, amount.ToString());
        }

        private static void OnBuy(ulong senderClientId, FastBufferReader reader)
        {
            if (RpgState.IsServer) AnswerRequest(senderClientId, ReadString(reader));
        }

        internal static void AnswerRequest(ulong senderClientId, string request)
        {
            bool done;
            bool failed = false;
            string message;
            try
            {
                // Exceptions are reported to Guard.Commands and answered with HostErrorText
                // instead of propagating.
                done = RpgServer.HandleClientRequest(senderClientId, request, out message);
            }
            catch (Exception e)
            {
                Guard.Commands.Fail(e);
                done = false;
                failed = true;
                message = HostErrorText;
            }
            // A failed request is marked dirty like a completed one, so a state goes out after a
            // throw as well. FlushNow runs before the result, and sequenced delivery lets the
            // client hold the new state when it reads the result.
            if (done || failed) MarkDirty();
            FlushNow();
            // The result is "1" or "0" followed by the message, and OnBuyResult reads it back the
            // same way.
            Send(MsgBuyResult, senderClientId, (done ? "1" : "0") + message);
        }

        private static void OnBuyResult(ulong senderClientId, FastBufferReader reader)
        {
            if (RpgState.IsServer) return;
            string result = ReadString(reader);
            // Only clients read results, and an empty result is dropped.
            if (string.IsNullOrEmpty(result)) return;
            TerminalCommands.ShowPurchaseResult(result[0] == '1', result.Substring(1));
        }

        private static void OnProfile(ulong senderClientId, FastBufferReader reader)
        {
            if (!RpgState.IsServer) return;
            // A malformed profile is logged and dropped instead of throwing.
            try
            {
                var profile = RpgJson.FromWire<PlayerProfile>(ReadString(reader));
                RpgServer.OnClientProfile(senderClientId, profile);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Ignoring invalid profile from client {senderClientId}: {e.Message}");
            }
        }

        private static void OnAppraise(ulong senderClientId, FastBufferReader reader)
        {
            // RpgServer.Takes gates the request, and an id that is not a number is dropped.
            if (RpgState.IsServer && RpgServer.Takes(senderClientId, "appraisal") && ulong.TryParse(ReadString(reader), out ulong networkObjectId))
            {
                RpgServer.TryAppraise(RpgState.PlayerForClient(senderClientId), networkObjectId);
            }
        }

        private static void OnScrapValue(ulong senderClientId, FastBufferReader reader)
        {
            if (RpgState.IsServer) return;
            // Expects "<id>:<value>". Anything else is dropped.
            string[] parts = ReadString(reader).Split(':');
            if (parts.Length == 2 && ulong.TryParse(parts[0], out ulong networkObjectId) && int.TryParse(parts[1], out int value))
            {
                RpgServer.ApplyScrapValue(networkObjectId, value);
            }
        }

        private static void OnHealth(ulong senderClientId, FastBufferReader reader)
        {
            // One message has two formats: a client sends a bare number to the host, and the host
            // sends "<index>:<health>" to clients.
            string text = ReadString(reader);
            if (RpgState.IsServer)
            {
                if (int.TryParse(text, out int reported)) RpgServer.SetPlayerHealth(RpgState.PlayerForClient(senderClientId), reported);
                return;
            }
            string[] parts = text.Split(':');
            var round = StartOfRound.Instance;
            if (parts.Length == 2 && int.TryParse(parts[0], out int index) && int.TryParse(parts[1], out int health)
                && round != null && index >= 0 && index < round.allPlayerScripts.Length)
            {
                PlayerControllerB player = round.allPlayerScripts[index];
                // The local owner keeps its own health, and dead players are left alone.
                if (!player.IsOwner && !player.isPlayerDead) player.health = health;
            }
        }

        private static void OnXp(ulong senderClientId, FastBufferReader reader)
        {
            if (RpgState.IsServer && int.TryParse(ReadString(reader), out int amount)) RpgServer.OnClientXp(senderClientId, amount);
        }

        public static void SendDanger(PlayerControllerB player, string enemyName)
        {
            // Host only. A null enemy name goes out as an empty string.
            if (player != null && RpgState.IsServer) Send(MsgDanger, player.actualClientId, enemyName ?? "");
        }

        private static void OnDanger(ulong senderClientId, FastBufferReader reader)
        {
            if (!RpgState.IsServer) DangerHud.ReportFromHost(ReadString(reader));
        }

        public static void RequestCoilBreaker(ulong networkObjectId)
        {
            if (RpgState.IsServer)
            {
                CoilBreaker.Receive(DecideCoilBreaker(GameNetworkManager.Instance.localPlayerController, networkObjectId));
                return;
            }
            SendToServer(MsgCoilBreaker, networkObjectId.ToString(CultureInfo.InvariantCulture));
        }

        private static void OnCoilBreaker(ulong senderClientId, FastBufferReader reader)
        {
            if (RpgState.IsServer && RpgServer.Takes(senderClientId, "Coil Breaker request")) AnswerCoilBreaker(senderClientId, ReadString(reader));
        }

        internal static void AnswerCoilBreaker(ulong senderClientId, string request)
        {
            PlayerControllerB player = RpgState.PlayerForClient(senderClientId);
            // An id that is not plain digits becomes null and is passed on as no object.
            ulong? coilId = ulong.TryParse(request, NumberStyles.None, CultureInfo.InvariantCulture, out ulong id) ? id : (ulong?)null;
            Send(MsgCoilBreakerResult, senderClientId, DecideCoilBreaker(player, coilId));
        }

        private static string DecideCoilBreaker(PlayerControllerB player, ulong? coilId)
        {
            // An exception becomes a failed answer carrying HostErrorText, so the asker still gets
            // a reply.
            try
            {
                return CoilBreaker.Decide(player, coilId);
            }
            catch (Exception e)
            {
                Guard.CoilBreakerHost.Fail(e);
                return CoilBreaker.Answer(false, 0f, HostErrorText);
            }
        }

        public static void SendCoilBreakerAnswer(PlayerControllerB player, string answer)
        {
            Send(MsgCoilBreakerResult, player.actualClientId, answer);
        }

        private static void OnCoilBreakerResult(ulong senderClientId, FastBufferReader reader)
        {
            if (!RpgState.IsServer) CoilBreaker.Receive(ReadString(reader));
        }

        private static void OnGain(ulong senderClientId, FastBufferReader reader)
        {
            if (RpgState.IsServer) return;
            // Splits into at most four parts, so a '|' inside the text survives. Unparsable
            // numbers drop the gain, and an empty text becomes null.
            string[] parts = ReadString(reader).Split(new[] { '|' }, 4);
            if (parts.Length == 4 && int.TryParse(parts[0], out int kind) && int.TryParse(parts[1], out int amount) && int.TryParse(parts[2], out int source))
            {
                DayReport.Add((GainKind)kind, amount, (XpSource)source, parts[3].Length > 0 ? parts[3] : null);
            }
        }

        private static void OnNotice(ulong senderClientId, FastBufferReader reader)
        {
            if (RpgState.IsServer) return;
            string notice = ReadString(reader);
            // Splits at the first newline only, so later newlines stay in the body. Without a
            // newline the whole text shows under the header "LethalRPG".
            int newline = notice.IndexOf('\n');
            if (newline < 0)
            {
                RpgNotices.Show("LethalRPG", notice);
                return;
            }
            RpgNotices.Show(notice.Substring(0, newline), notice.Substring(newline + 1));
        }

        internal static void SendPing(ulong clientId, int id, int run)
        {
            // For example, id 3 and run 2 give "3 run=2". A run of 0 or below sends only "3".
            Send(MsgPing, clientId, id.ToString(CultureInfo.InvariantCulture) + (run > 0 ? " run=" + run.ToString(CultureInfo.InvariantCulture) : ""));
        }

        internal static void SendPong(string answer)
        {
            SendToServer(MsgPong, answer);
        }

        private static void OnPing(ulong senderClientId, FastBufferReader reader)
        {
            if (!RpgState.IsServer) Guard.Run<FastBufferReader>(Guard.SelfTest, ReadPing, reader);
        }

        private static void ReadPing(FastBufferReader reader)
        {
            SelfTest.OnPing(ReadString(reader));
        }

        private static void OnPong(ulong senderClientId, FastBufferReader reader)
        {
            if (RpgState.IsServer) Guard.Run<ulong, FastBufferReader>(Guard.SelfTest, ReadPong, senderClientId, reader);
        }

        private static void ReadPong(ulong senderClientId, FastBufferReader reader)
        {
            // A pong longer than 64 KB is reported as too large and not read.
            if (reader.Length > LargeSyncBytes)
            {
                SelfTest.TooLarge(senderClientId, reader.Length);
                return;
            }
            SelfTest.OnPong(senderClientId, ReadString(reader));
        }

        // The shared state with the records of the connected players only.
        internal static RpgData StateData()
        {
            RpgData source = RpgState.Data;
            // Returns null until data exists. The team-wide fields are taken over, and only
            // records of connected players that have a key are added, so records of absent players
            // stay off the wire.
            if (source == null) return null;
            var data = new RpgData
            {
                Team = source.Team,
                ActiveOwnership = source.ActiveOwnership,
                FullShareBudgets = source.FullShareBudgets,
                ActiveScope = source.ActiveScope,
                ActiveSaveSkills = source.ActiveSaveSkills
            };
            foreach (PlayerControllerB player in RpgState.ConnectedPlayers())
            {
                string key = RpgState.KeyOf(player);
                if (key != null && source.Players.TryGetValue(key, out PlayerProgress progress)) data.Players[key] = progress;
            }
            return data;
        }

        internal static string BuildStatePayload()
        {
            // Uses the current seq without taking a new one, and always includes the settings.
            return BuildStatePayload(stateSeq, true, StateData());
        }

        private static string BuildStatePayload(int seq, bool withSettings, RpgData data)
        {
            // Settings is null when they are left out, but the revision is always sent. TakeState
            // uses it to tell whether the client's stored settings still fit.
            return RpgJson.ToWire(new StatePayload
            {
                Seq = seq,
                SettingsRevision = RpgState.SettingsRevision,
                Settings = withSettings ? RpgState.Settings : null,
                Data = data
            });
        }

        internal static void ForgetClient(ulong clientId)
        {
            // With the settingsSent entry gone, the client's next state carries the settings
            // again.
            settingsSent.Remove(clientId);
            deliveries.Remove(clientId);
            SelfTest.ForgetClient(clientId);
        }

        internal static string BuildVersionSignal()
        {
            // The JSON version signal, sent as MsgSync before any state.
            return RpgJson.ToWire(new VersionSignal { Version = "0.10.0", Protocol = Protocol, Build = "9a70785" });
        }

        public static void MarkDirty()
        {
            // Host only. Changes pile up until FlushNow sends one state that covers all of them.
            if (!RpgState.IsServer) return;
            syncDue = true;
            bundledChanges++;
        }

        public static void FlushNow()
        {
            // The flag and count are cleared before sending, so a broadcast that throws is not
            // repeated by the next flush.
            if (!syncDue) return;
            syncDue = false;
            int changes = bundledChanges;
            bundledChanges = 0;
            Guard.Run<int>(Guard.Sync, BroadcastState, changes);
        }

        internal static void BroadcastState(int changes)
        {
            // With no accepted remote clients, no seq is used. One batch serves every client.
            List<ulong> clients = StateClients();
            if (clients.Count == 0) return;
            var batch = new OutgoingState(++stateSeq, StateData());
            foreach (ulong clientId in clients)
            {
                // Settings go only to a client that has none or an older revision: settingsSent 3
                // against Revision 4 means the settings go along.
                bool withSettings = !settingsSent.TryGetValue(clientId, out int revision) || revision != batch.Revision;
                if (batch.SendTo(clientId, withSettings, RpgServer.TakesGzip(clientId))) settingsSent[clientId] = batch.Revision;
            }
            batch.Finish($"{changes} change(s)");
        }

        private static void LogSyncSize(string wire, int clients, int unsent, string why, int records, bool settings)
        {
            // Logs one variant of a batch. With unsent > 0 it writes a debug line, keeps the
            // largest unsent size for SyncSizeProblem, and logs an error only for the first unsent
            // state. When the state was sent, it writes a debug line plus one warning the first
            // time a state above 64 KB goes out.
            int bytes = WireBytes(wire);
            string kilobytes = Kilobytes(bytes);
            bool packed = IsPacked(wire);
            string what = $"{records} player record(s){(settings ? " and the settings" : "")}, {(packed ? "GZip" : "unpacked")}";
            if (unsent > 0)
            {
                Plugin.Log.LogDebug($"Sync: {kilobytes} KB NOT SENT to {unsent} client(s) (above {StateLimitBytes / 1024} KB), {why}, {what}");
                // first must be read before largestUnsent changes below.
                bool first = largestUnsent == 0;
                if (bytes > largestUnsent)
                {
                    largestUnsent = bytes;
                    largestUnsentRecords = records;
                }
                // Also suppresses the large-sync warning for the rest of the lobby.
                warnedAboutSyncSize = true;
                if (first)
                {
                    Plugin.Log.LogError($"State too large to send: {kilobytes} KB on the wire with {records} player record(s) (the players in this " +
                        $"lobby){(packed ? "" : ", unpacked")}; LethalRPG sends at most {StateLimitBytes / 1024} KB per state (half of Steam's " +
                        $"{SteamMessageBytes / 1024} KB per message), so {unsent} client(s) got no update.");
                }
                return;
            }
            Plugin.Log.LogDebug($"Sync: {kilobytes} KB to {clients} client(s), {why}, {what}");
            if (bytes > LargeSyncBytes && !warnedAboutSyncSize)
            {
                warnedAboutSyncSize = true;
                Plugin.Log.LogWarning($"Large sync: {kilobytes} KB on the wire with {records} player record(s) (the players in this lobby)" +
                    $"{(packed ? "" : ", unpacked")}; above {StateLimitBytes / 1024} KB a state is not sent (half of Steam's " +
                    $"{SteamMessageBytes / 1024} KB per message).");
            }
        }

        private static string Kilobytes(int bytes)
        {
            // For example, 70000 bytes give "68.4".
            return (bytes / 1024f).ToString("0.0", CultureInfo.InvariantCulture);
        }

        internal static string SyncSizeProblem()
        {
            // Returns null until a state in this lobby was too large to send.
            if (largestUnsent == 0) return null;
            return $"State too large to send: clients got no updates ({Kilobytes(largestUnsent)} KB on the wire with {largestUnsentRecords} " +
                $"player record(s); LethalRPG sends at most {StateLimitBytes / 1024} KB per state, half of Steam's {SteamMessageBytes / 1024} KB per message).";
        }

        internal static bool HasHostData => hasHostData;

        private static void OnSync(ulong senderClientId, FastBufferReader reader)
        {
            // Version signals are read as two-byte chars, and only states as one-byte chars.
            if (!RpgState.IsServer && TryReadFromHost(reader, false, out string json)) ReceiveSync(json);
        }

        private static void OnState(ulong senderClientId, FastBufferReader reader)
        {
            if (RpgState.IsServer) return;
            if (TryReadFromHost(reader, true, out string wire))
            {
                ReceiveState(wire);
                return;
            }
            // A state that cannot be read off the buffer still gets an answer, "0 rejected", so
            // the host does not keep waiting for it.
            AnswerUnreadState();
        }

        private static bool TryReadFromHost(FastBufferReader reader, bool oneByteChars, out string text)
        {
            try
            {
                // A read failure goes to RejectSync, which logs the exception.
                text = ReadString(reader, oneByteChars);
                return true;
            }
            catch (Exception e)
            {
                text = null;
                RejectSync($"it could not be read: {e}");
                return false;
            }
        }

        internal static void ReceiveSync(string json)
        {
            // The host counts as heard before parsing, so even an unreadable signal ends the
            // hellos.
            heardFromHost = true;
            VersionSignal signal;
            try
            {
                signal = RpgJson.FromWire<VersionSignal>(json);
            }
            catch (Exception e)
            {
                RejectSync($"its version could not be read: {e}");
                return;
            }
            if (signal == null)
            {
                RejectSync("it named no version.");
                return;
            }
            // Name and build pass through PlainWord. Inventory and gzip are left empty and false.
            hostVersion = new PeerVersion(PlainWord(signal.Version), signal.Protocol, PlainWord(signal.Build), "", false);
            ReportHostVersion(hostVersion.Value);
        }

        internal static int HostSettingsRevision => hostSettingsRevision;

        internal static void ReceiveState(string wire)
        {
            heardFromHost = true;
            // Every state gets an answer, with the seq TakeState read or 0.
            string answer = TakeState(wire, out int seq);
            AnswerState(seq, answer);
        }

        private static string TakeState(string wire, out int seq)
        {
            seq = 0;
            // Checks run in order: a version signal came first, the host is compatible, the wire
            // decodes, the JSON parses, and the settings fit. Each failure returns a rejection
            // before RpgState is touched.
            if (hostVersion is not { } host) return Reject("its version signal did not come first.", "no version signal came before it");
            if (!host.Compatible)
            {
                return Reject(host.Name + " does not work with this LethalRPG, so its data is not used.", "the host's version does not work with 0.10.0");
            }
            string json;
            try
            {
                json = DecodeState(wire);
            }
            catch (Exception e)
            {
                return Reject("it could not be unpacked: " + e.GetType().Name + ": " + e.Message, "it could not be unpacked (" + e.GetType().Name + ")");
            }
            StatePayload payload;
            try
            {
                payload = RpgJson.FromWire<StatePayload>(json);
            }
            catch (Exception e)
            {
                return Reject($"it could not be read: {e}", "it could not be read (" + e.GetType().Name + ")");
            }
            // From here on the answer carries the state's own seq.
            seq = payload?.Seq ?? 0;
            RpgSettings settings = payload?.Settings;
            // A state without settings is taken only if this client holds settings of the same
            // revision. Otherwise it asks for them and keeps its old data.
            if (payload != null && settings == null)
            {
                if (RpgState.SyncedSettings == null || payload.SettingsRevision != hostSettingsRevision)
                {
                    Plugin.Log.LogInfo($"Ignoring a sync from the host: state #{payload.Seq} has no settings, and those of its revision " +
                        $"{payload.SettingsRevision} did not arrive here ({(RpgState.SyncedSettings == null ? "none did" : $"revision {hostSettingsRevision} did")}); " +
                        "asking the host for them.");
                    return AnswerNeedSettings;
                }
            }
            else if (settings?.Upgrades == null || settings.Upgrades.Length != Upgrades.All.Length)
            {
                // A null payload also ends here, because its settings are null. Settings that did
                // come must list one entry per upgrade this build knows.
                return Reject("its settings do not fit this LethalRPG version.", "its settings do not fit this LethalRPG version");
            }
            // Settings and their revision always change together.
            if (settings != null)
            {
                RpgState.SyncedSettings = settings;
                hostSettingsRevision = payload.SettingsRevision;
            }
            // A state without data replaces the old data with empty data.
            RpgState.Data = payload.Data ?? new RpgData();
            hasHostData = true;
            lastTakenSeq = seq;
            Reports.NoteNames();
            if (!loggedHostRules)
            {
                loggedHostRules = true;
                Plugin.Log.LogInfo($"Rules from the host ({host.FullName}, protocol {host.Protocol}): {Reports.RulesSummary(RpgState.SyncedSettings)}");
            }
            // Raised only after every field is set, so listeners see the complete new state.
            RpgState.RaiseDataChanged();
            return AnswerOk;
        }

        private static void RejectSync(string reason)
        {
            // Every rejection is logged, but the on-screen notice appears once per lobby. Its
            // question depends on whether the host's version was compatible.
            Plugin.Log.LogWarning("Ignoring a sync from the host: " + reason);
            if (reportedRejectedSync) return;
            reportedRejectedSync = true;
            string question = hostVersion is { } host && host.Compatible
                ? "Is everyone using the same LethalRPG build? You have 0.10.0+9a70785."
                : "Is everyone using LethalRPG " + VersionSeries(hostVersion?.Version) + "?";
            RpgNotices.Show("LethalRPG sync", "The host's upgrade data could not be used, so what you see may be out of date. " + question + " Details are in the BepInEx log.");
        }

        internal static void OnRequestSync(ulong senderClientId, FastBufferReader reader)
        {
            if (RpgState.IsServer) Guard.Run<ulong, FastBufferReader>(Guard.Sync, ReadHello, senderClientId, reader);
        }

        private static void ReadHello(ulong senderClientId, FastBufferReader reader)
        {
            AnswerHello(senderClientId, ReadString(reader));
        }

        internal static void AnswerHello(ulong clientId, string hello)
        {
            // The version signal goes to every client that says hello, accepted or not. Only
            // accepted clients then get a full state, a journal entry and the scope. Sequenced
            // delivery keeps the signal ahead of the state, which TakeState requires.
            bool tellSelections = RpgServer.OnClientVersion(clientId, ParseHello(hello));
            Send(MsgSync, clientId, BuildVersionSignal());
            if (!RpgServer.Accepted(clientId)) return;
            SendFullState(clientId, "asked for by the client");
            RunJournal.Joined(clientId);
            RpgServer.TellScope(clientId);
            if (tellSelections) Guard.Run<ulong>(Guard.Stats, StatApplier.TellSelections, clientId);
        }

        internal static string Hello
        {
            get
            {
                // The version comes first, then key=value words. ParseHello looks for keys only
                // after the first word.
                string hello = $"0.10.0 protocol={Protocol} build=9a70785";
                if (gzipWorks) hello += " " + GzipHelloWord;
                if (Compat.InventoryConflict == null) return hello;
                return hello + " inventory=" + Compat.InventoryConflict;
            }
        }

        internal static PeerVersion ParseHello(string hello)
        {
            // Unknown words are ignored, and a protocol that does not parse stays 0. Each text
            // value passes PlainWord, so anything else becomes "".
            string[] words = (hello ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int protocol = 0;
            string build = "";
            string inventory = "";
            bool gzip = false;
            foreach (string word in words.Skip(1))
            {
                if (word == GzipHelloWord)
                {
                    gzip = true;
                }
                else if (word.StartsWith("protocol=", StringComparison.Ordinal))
                {
                    int.TryParse(word.Substring("protocol=".Length), NumberStyles.None, CultureInfo.InvariantCulture, out protocol);
                }
                else if (word.StartsWith("build=", StringComparison.Ordinal))
                {
                    build = PlainWord(word.Substring("build=".Length));
                }
                else if (word.StartsWith("inventory=", StringComparison.Ordinal))
                {
                    inventory = PlainWord(word.Substring("inventory=".Length));
                }
            }
            return new PeerVersion(words.Length != 0 ? PlainWord(words[0]) : "", protocol, build, inventory, gzip);
        }

        internal static string PlainWord(string value)
        {
            // Accepts up to 40 characters of ASCII letters, digits, '.' and '-'. Anything else, or
            // null, gives "".
            if (value == null || value.Length > 40 || !value.All(c => c < 128 && char.IsLetterOrDigit(c) || c == '.' || c == '-')) return "";
            return value;
        }

        internal static (int, int)? MinorVersion(string version)
        {
            // "1.2.3" gives (1, 2). Anything but three non-empty all-digit parts of at most nine
            // digits gives null, so int.Parse cannot overflow.
            string[] parts = (version ?? "").Split('.');
            if (parts.Length != 3 || parts.Any(part => part.Length == 0 || part.Length > 9 || !part.All(c => c >= '0' && c <= '9'))) return null;
            return (int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture));
        }

        internal static bool SameMinorVersion(string a, string b)
        {
            var first = MinorVersion(a);
            var second = MinorVersion(b);
            // False when either version does not parse.
            return first.HasValue && second.HasValue && first.Value.Equals(second.Value);
        }

        internal static string VersionSeries(params string[] others)
        {
            // The newest major.minor among others and this build: "0.11.2" gives "0.11.x", and
            // with nothing parseable the result is "0.10.x".
            var (major, minor) = NewestMinor(others);
            return $"{major}.{minor}.x";
        }

        private static (int, int) NewestMinor(IEnumerable<string> others)
        {
            // This build's own version is always appended, so Max never runs on an empty list.
            return others.Select(MinorVersion).Where(minor => minor.HasValue).Select(minor => minor.Value)
                .Append(MinorVersion("0.10.0").Value).Max();
        }

        internal static string VersionRule(params PeerVersion[] others)
        {
            // Host 0.10.3 with protocol 5 against this 0.10.0 with protocol 4: both are in series
            // 0.10, the highest protocol is 5, and the oldest version with it is 0.10.3, giving
            // "0.10.3 or a later 0.10.x". When every peer in the series has the same protocol,
            // only the series is named.
            var newest = NewestMinor(others.Select(other => other.Version));
            string series = $"{newest.Item1}.{newest.Item2}.x";
            List<(string, int)> peers = others.Select(other => (other.Version, other.Protocol)).Append(("0.10.0", Protocol))
                .Where(peer => MinorVersion(peer.Item1) is { } minor && minor.Item1 == newest.Item1 && minor.Item2 == newest.Item2)
                .ToList();
            // peers is never empty: the newest series comes from a version in this list, so at
            // least that peer matches.
            int protocol = peers.Max(peer => peer.Item2);
            if (peers.All(peer => peer.Item2 == protocol)) return "Everyone needs LethalRPG " + series + ".";
            // The oldest patch number among peers with the highest protocol.
            string oldest = peers.Where(peer => peer.Item2 == protocol)
                .OrderBy(peer => int.Parse(peer.Item1.Split('.')[2], CultureInfo.InvariantCulture))
                .First().Item1;
            return "Everyone needs LethalRPG " + oldest + " or a later " + series + ".";
        }

        internal static int HostProtocol => hostVersion is { } host ? host.Protocol : -1;

        internal static PeerVersion? HostPeer => hostVersion;

        internal static string HostVersionText()
        {
            if (hostVersion is not { } host) return "no sync from the host yet";
            return $"{host.FullName}, protocol {host.Protocol}";
        }

        internal static string VersionNote()
        {
            // On the host the note comes from RpgServer. On a client it is null while the host is
            // unknown or runs the same version.
            if (RpgState.IsServer) return RpgServer.ClientVersionNote();
            if (hostVersion is not { } host || host.Same) return null;
            if (!host.Compatible)
            {
                return "WARNING: the host uses " + host.Name + ", you have 0.10.0. These versions do not work together: " + OffForYou + " " + VersionRule(host);
            }
            return "The host uses " + host.Name + ", you have " + host.OwnText + " (compatible).";
        }

        internal static string RequestRefusal()
        {
            // The host never refuses itself. A client refuses while the host is incompatible, and
            // until its first state is taken.
            if (RpgState.IsServer) return null;
            if (hostVersion is { } host && !host.Compatible)
            {
                return "The host uses " + host.Name + ", which does not work with your 0.10.0: nothing was changed. " + VersionRule(host);
            }
            return hasHostData ? null : NoHostDataYet;
        }

        internal static string IncompatibleHostText()
        {
            if (hostVersion is not { } host || RpgState.IsServer || host.Compatible) return null;
            return "The host uses " + host.Name + ", which does not work with your 0.10.0. " + OffForYou + " " + VersionRule(host);
        }

        private static void ReportHostVersion(PeerVersion host)
        {
            // Stays silent for the same version and after the first report. An incompatible host
            // gets a warning and a notice, and reportedRejectedSync is set so a later rejection
            // adds no second notice.
            if (host.Same || reportedHostVersion) return;
            reportedHostVersion = true;
            if (host.Compatible)
            {
                Plugin.Log.LogInfo($"The host uses {host.Name}, you have {host.OwnText}: same protocol {Protocol} and " + VersionSeries() + ", compatible.");
                return;
            }
            Plugin.Log.LogWarning($"The host uses {host.Name} (protocol {host.Protocol}), you have 0.10.0 (protocol {Protocol}).");
            RpgNotices.Show("LethalRPG version", "The host uses " + host.Name + ", you have 0.10.0. These versions do not work together: " + OffForYou + " " + VersionRule(host));
            reportedRejectedSync = true;
        }

        /// <summary>
        /// Host: one record per client that was sent, or denied, a state. Cleared per lobby and by
        /// ForgetClient.
        /// </summary>
        private static readonly Dictionary<ulong, StateDelivery> deliveries = new Dictionary<ulong, StateDelivery>();

        /// <summary>
        /// Each message name paired with its handler. Register and RemoveHandlers walk this same
        /// list.
        /// </summary>
        internal static readonly (string, CustomMessagingManager.HandleNamedMessageDelegate)[] Handlers =
        {
            (MsgSync, OnSync),
            (MsgState, OnState),
            (MsgStateAck, OnStateAck),
            (MsgRequestSync, OnRequestSync),
            (MsgBuy, OnBuy),
            (MsgBuyResult, OnBuyResult),
            (MsgNotice, OnNotice),
            (MsgXp, OnXp),
            (MsgProfile, OnProfile),
            (MsgAppraise, OnAppraise),
            (MsgScrapValue, OnScrapValue),
            (MsgHealth, OnHealth),
            (MsgGain, OnGain),
            (MsgDanger, OnDanger),
            (MsgCoilBreaker, OnCoilBreaker),
            (MsgCoilBreakerResult, OnCoilBreakerResult),
            (MsgPing, OnPing),
            (MsgPong, OnPong)
        };

        /// <summary>
        /// Both fields are assignable, so other code can be put in place. Send and EncodeState
        /// always go through them.
        /// </summary>
        internal static Action<string, ulong, string> Transport = SendNamedMessage; // Sends a named message: the message, the client, the payload.
        internal static Func<byte[], byte[]> Pack = GzipPack; // Unpacked bytes to GZip.

        // The settings revision each client last got.
        private static readonly Dictionary<ulong, int> settingsSent = new Dictionary<ulong, int>();

        // What the host knows about the states it sent one client.
        private sealed class StateDelivery
        {
            /// <summary>
            /// The last seq that went out to this client.
            /// </summary>
            public int Seq;
            public bool WithSettings;
            /// <summary>
            /// Time.realtimeSinceStartup at the last send. CheckConfirmations measures
            /// ResendSeconds from here.
            /// </summary>
            public float SentAt;
            /// <summary>
            /// The highest seq this client confirmed.
            /// </summary>
            public int Confirmed;
            public int Resends;
            /// <summary>
            /// Set after MaxResends unanswered resends. Requests are refused until Confirm clears
            /// it.
            /// </summary>
            public bool GaveUp;
            /// <summary>
            /// The latest rejection reason, or null. While it is set, DeliveryRefusal refuses
            /// requests.
            /// </summary>
            public string Rejected;
            public int RejectedSeq;
            /// <summary>
            /// An ok at or after this seq lifts the rejection.
            /// </summary>
            public int RejectedUntil;
            /// <summary>
            /// The seq of a state too large to send. It goes back to 0 once a state gets through.
            /// </summary>
            public int UnsentSeq;
            /// <summary>
            /// Each Logged flag limits its log line to once per client.
            /// </summary>
            public bool LoggedConfirmation;
            public bool LoggedRejection;
            public bool LoggedOdd;
        }

        // Everything a host sends in one round of changes.
        private sealed partial class OutgoingState
        {
            private readonly int seq;
            private readonly RpgData data;
            private readonly string[] json = new string[2];
            /// <summary>
            /// Finish treats slots 2 and 3 as the variants that carry settings. Slots never built
            /// stay null and are skipped.
            /// </summary>
            private readonly string[] wire = new string[4];
            private readonly int[] sent = new int[4]; // Clients the variant went to.
            private readonly int[] unsent = new int[4]; // Clients the variant did not get.

            public OutgoingState(int seq, RpgData data)
            {
                this.seq = seq;
                this.data = data;
                // The revision is read once, so every client in the batch is compared against the
                // same settings revision.
                Revision = RpgState.SettingsRevision;
            }

            // The settings revision this batch carries.
            public int Revision { get; }

            public void Finish(string why)
            {
                // Logs each variant that was built with its own sent and unsent counts. If any
                // client missed a variant, Guard.Sync.Count runs once for the whole batch.
                int records = data?.Players.Count ?? 0;
                bool big = false;
                for (int i = 0; i < wire.Length; i++)
                {
                    if (wire[i] is null) continue; // Never built: nothing was sent.
                    RpgNetwork.LogSyncSize(wire[i], sent[i], unsent[i], why, records, i >= 2);
                    big |= unsent[i] > 0;
                }
                if (big) Guard.Sync.Count();
            }
        }
    }
}
