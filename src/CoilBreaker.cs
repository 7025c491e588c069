/*
 * The client sends a request with the coil head's network id and waits for a reply. On the host,
 * Decide checks the request, stores the duration as pending, powers the head down through a client
 * RPC and starts the player's cooldown. ApplyDuration sets how long the head stays down once it is
 * actually powered down. Receive parses the host's "granted|seconds|text" reply into the local
 * recharge timer. Host state is keyed by player key and coil instance id, and ResetSession clears
 * both host and client state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalRPG
{
    // Lets an employee with the skill power down a coil head for a while; the host decides.
    internal static class CoilBreaker
    {
        public const float Range = 4f;

        /// <summary>
        /// How long a pending duration is honoured before ApplyDuration or DropStale discards it.
        /// </summary>
        const float PendingSeconds = 5f;
        /// <summary>
        /// How long AwaitingAnswer stays true if no reply arrives.
        /// </summary>
        const float AnswerSeconds = 5f;

        // Private field of SpringManAI that marks it as on cooldown.
        static readonly AccessTools.FieldRef<SpringManAI, bool> SetOnCooldown =
            AccessTools.FieldRefAccess<SpringManAI, bool>("setOnCooldown");

        // The host grants a little more range than the client checks for.
        public const float HostSlack = 3f;

        /// <summary>
        /// Host side: the realtime at which each player's skill is ready again.
        /// </summary>
        static readonly Dictionary<string, float> readyAt = new Dictionary<string, float>();
        /// <summary>
        /// Host side: the duration to apply per coil instance id, with the time it was granted. An
        /// entry also blocks a second request on the same head.
        /// </summary>
        static readonly Dictionary<int, (float duration, float sentAt)> pending = new Dictionary<int, (float, float)>();

        /// <summary>
        /// Client side: the ready time the host last reported, set by Receive.
        /// </summary>
        static float localReadyAt;
        static float awaitingUntil;

        public static void ResetSession()
        {
            readyAt.Clear();
            pending.Clear();
            localReadyAt = 0f;
            awaitingUntil = 0f;
        }

        public static bool IsPoweredDown(SpringManAI coil) { return SetOnCooldown(coil); }

        public static float RechargeLeft { get { return Mathf.Max(0f, localReadyAt - Time.realtimeSinceStartup); } }
        public static bool AwaitingAnswer { get { return Time.realtimeSinceStartup < awaitingUntil; } }

        /// <summary>
        /// Replaceable measurement that Refusal uses; the default compares world positions.
        /// </summary>
        internal static Func<PlayerControllerB, SpringManAI, float> Distance = delegate(PlayerControllerB player, SpringManAI coil)
        {
            return Vector3.Distance(player.transform.position, coil.transform.position);
        };

        // The host answers with the time left until the skill is ready again.
        public static void Request(SpringManAI coil)
        {
            // Set before sending, so AwaitingAnswer is already true when the request leaves;
            // Receive clears it.
            awaitingUntil = Time.realtimeSinceStartup + AnswerSeconds;
            RpgNetwork.RequestCoilBreaker(coil.NetworkObjectId);
        }

        public static string Decide(PlayerControllerB player, ulong? coilId)
        {
            float now = Time.realtimeSinceStartup;
            DropStale(now);
            string key = RpgState.KeyOf(player);
            // No key or no recorded use means no cooldown.
            float left = key != null && readyAt.TryGetValue(key, out float ready) ? Mathf.Max(0f, ready - now) : 0f;

            string blocked = Refusal(player, key, coilId, left, out SpringManAI coil);
            if (blocked != null)
            {
                Plugin.Log.LogInfo("Coil Breaker: " + RpgState.LogName(player) + " was refused: " + blocked);
                return Answer(false, left, blocked);
            }

            float duration = RpgState.Param(UpgradeType.CoilBreaker, "Duration");
            float cooldown = RpgState.Param(UpgradeType.CoilBreaker, "CooldownSeconds");
            // Stored before PowerDown so that ApplyDuration can find it once the head reports
            // powered down.
            pending[coil.GetInstanceID()] = (duration, now);
            PowerDown(coil);
            readyAt[key] = now + cooldown;
            Plugin.Log.LogInfo("Coil Breaker: " + RpgState.LogName(player) + " shut down a coil head for " + Seconds(duration));
            // A grant reports the full cooldown, which Receive turns into the local recharge
            // timer.
            return Answer(true, cooldown, "Coil head shut down for " + Seconds(duration) + ".");
        }

        static string Refusal(PlayerControllerB player, string key, ulong? coilId, float left, out SpringManAI coil)
        {
            coil = null;
            // Checks run in order and the first one that fails decides the message. The recharge
            // check comes last, so a missing skill or bad target is reported ahead of the
            // cooldown.
            if (player == null || key == null)
                return "Your employee record is not ready yet.";
            if (Guard.CoilBreakerHost.Disabled)
                return "Coil Breaker is switched off on the host after errors.";
            if (!RpgState.Has(player, UpgradeType.CoilBreaker))
                return "You do not have Coil Breaker.";
            if (player.isPlayerDead)
                return "Dead employees cannot shut down coil heads.";
            coil = Find(coilId);
            if (coil == null || !coil.IsSpawned || coil.isEnemyDead)
                return "That coil head is gone.";
            if (IsPoweredDown(coil) || pending.ContainsKey(coil.GetInstanceID()))
                return "That coil head is already powered down.";
            // With Range 4 and HostSlack 3, the host accepts distances up to 7.
            if (Distance(player, coil) > Range + HostSlack)
                return "You are too far away from the coil head.";
            if (left > 0f)
                return "Coil Breaker is recharging (" + Clock(left) + ").";
            return null;
        }

        /// <summary>
        /// Replaceable action that Decide calls; the default tells clients to put the head on
        /// cooldown.
        /// </summary>
        internal static Action<SpringManAI> PowerDown = delegate(SpringManAI coil)
        {
            coil.SetCoilheadOnCooldownClientRpc(true);
        };

        static SpringManAI Find(ulong? networkObjectId)
        {
            RoundManager rounds = RoundManager.Instance;
            // Returns null for a missing id or no round, then scans the spawned enemies one by one
            // for a coil head with that network id.
            if (networkObjectId == null || rounds == null || rounds.SpawnedEnemies == null) return null;
            foreach (EnemyAI enemy in rounds.SpawnedEnemies)
            {
                SpringManAI coil = enemy as SpringManAI;
                if (coil != null && coil.NetworkObjectId == networkObjectId.Value)
                    return coil;
            }
            return null;
        }

        static void DropStale(float now)
        {
            // The keys are copied first because removing from a Dictionary while enumerating it
            // throws.
            foreach (int id in new List<int>(pending.Keys))
                if (now - pending[id].sentAt > PendingSeconds)
                    pending.Remove(id);
        }

        // Tells a remote employee how long the skill still needs to recharge.
        public static void TellRecharge(PlayerControllerB player)
        {
            string key = RpgState.KeyOf(player);
            // Skips the local player, unknown keys and players who never used the skill. Only a
            // positive remaining time is sent, with empty text so Receive shows no notice.
            if (key == null || player == RpgState.LocalPlayer || !readyAt.TryGetValue(key, out float ready))
                return;
            float left = ready - Time.realtimeSinceStartup;
            if (left > 0f)
                RpgNetwork.SendCoilBreakerAnswer(player, Answer(false, left, ""));
        }

        // Once the head is powered down, sets how long it stays that way.
        public static void ApplyDuration(SpringManAI coil)
        {
            int id = coil.GetInstanceID();
            if (!pending.TryGetValue(id, out var pause) || !IsPoweredDown(coil))
                return;
            pending.Remove(id);
            // An entry older than PendingSeconds is removed but its duration is not applied, so
            // the head keeps its own cooldown.
            if (Time.realtimeSinceStartup - pause.sentAt > PendingSeconds)
                return;
            coil.onCooldownPhase = pause.duration;
        }

        internal static string Answer(bool granted, float secondsLeft, string text)
        {
            // Example: Answer(true, 59.2f, "x") gives "1|60|x", since seconds are rounded up.
            return string.Format("{0}|{1}|{2}", granted ? 1 : 0, Mathf.CeilToInt(secondsLeft).ToString(CultureInfo.InvariantCulture), text);
        }

        public static void Receive(string answer)
        {
            // Splitting into at most three parts lets the text itself contain '|'.
            // NumberStyles.None accepts digits only, so a signed or malformed number drops the
            // whole reply.
            string[] parts = (answer ?? "").Split(new[] { '|' }, 3);
            if (parts.Length < 3 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int recharge))
                return;
            awaitingUntil = 0f;
            localReadyAt = Time.realtimeSinceStartup + recharge;
            // Only refusals with text raise a notice; grants and silent recharge updates just
            // reset the timer.
            if (parts[0] != "1" && parts[2].Length > 0)
                RpgNotices.ShowNow("Coil Breaker", parts[2]);
        }

        public static string Clock(float seconds)
        {
            int total = Mathf.CeilToInt(seconds);
            // Example: 75.2 seconds rounds up to 76 and prints as 1:16.
            return string.Format("{0}:{1}", total / 60, (total % 60).ToString("00", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Example: 7.5 gives "7.5 s" and 8 gives "8 s".
        /// </summary>
        static string Seconds(float seconds) { return seconds.ToString("0.#", CultureInfo.InvariantCulture) + " s"; }
    }
}
