/*
 * Records one self-test run and each player's line in it. A SelfTestLine holds a player's ping,
 * timing, expected state, answer and the differences found. A SelfTestRun collects those lines
 * with its start and end times. Summary counts the lines by their display word.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using Newtonsoft.Json;
using UnityEngine;

namespace LethalRPG
{
    // One player's line in a self-test run.
    sealed class SelfTestLine
    {
        public string Slot;
        public string LogName;

        // Not serialized; ClientId is what survives serialization.
        [JsonIgnore]
        public PlayerControllerB Player;

        public ulong ClientId;
        public bool Host;

        public SelfTestStatus Status;
        public int PingId;

        public float SentAt;
        public float Seconds = -1f;

        public SelfTestExpectation Expected;
        public SelfTestAnswer Answer;
        public string Note;

        public List<SelfTestDiff> Diffs = new List<SelfTestDiff>();

        public float RetryAt = -1f;

        public bool Resynced;

        public List<SelfTestDiff> FirstDiffs;

        public bool Retried;

        public string Resync;
        public string ResyncLog;

        /// <summary>
        /// A non-Ok verdict from Diffs always wins; Resynced is reported only when the diffs
        /// themselves give Ok.
        /// </summary>
        public SelfTestVerdict Verdict =>
            SelfTest.VerdictOf(Diffs) != SelfTestVerdict.Ok
                ? SelfTest.VerdictOf(Diffs)
                : Resynced ? SelfTestVerdict.Resynced : SelfTestVerdict.Ok;
        /// <summary>
        /// Waiting, NoAnswer, Off and Left name themselves; any other status shows the verdict
        /// word.
        /// </summary>
        public string Word => Status switch
        {
            SelfTestStatus.Waiting => "waiting",
            SelfTestStatus.NoAnswer => "no answer",
            SelfTestStatus.Off => "off",
            SelfTestStatus.Left => "left",
            _ => SelfTest.VerdictWord(Verdict),
        };
    }

    sealed class SelfTestRun
    {
        public int Number;
        public SelfTestOrigin Origin;
        public float StartedAt;
        public float EndedAt = -1f;
        public readonly List<SelfTestLine> Lines = new List<SelfTestLine>();

        /// <summary>
        /// EndedAt stays -1 until set, so a negative value means the run is still going.
        /// </summary>
        public bool Running => EndedAt < 0f;
        /// <summary>
        /// While running this grows with realtime; after that it is fixed, e.g. started 10, ended
        /// 14.5 gives 4.5.
        /// </summary>
        public float Seconds => (Running ? Time.realtimeSinceStartup : EndedAt) - StartedAt;

        /// <summary>
        /// Follows SelfTest.Words order and drops words with no lines, so two waiting lines alone
        /// give "2 waiting".
        /// </summary>
        public string Summary() =>
            string.Join(", ", SelfTest.Words
                .Select(word => (word, n: Lines.Count(l => l.Word == word)))
                .Where(x => x.n > 0)
                .Select(x => $"{x.n} {x.word}"));
    }
}
