// Diagnostics: the run journal, the session log, the self-test with a client,
// save protection on the game's error screen, the error guard and other plugins.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LethalRPG.Example;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace LethalRPG.Tests
{
    /// <summary>
    /// Drives the plugin's diagnostics through a simulated game and checks only what the plugin
    /// leaves behind: journal lines on disk, BepInEx console text, the HUD tip, terminal output,
    /// the newest report file and the labels of the game's error screen. The Game, Engine and Lobby
    /// helpers host a lobby, advance frames and type terminal commands. HostRecording and
    /// HostWithClient give the shared starting points. Answer and RunSelfTest play the client's
    /// side of the ping and answer exchange. Tests that patch methods, register plugins or create
    /// scene objects undo that in finally blocks, so later tests find the game as before.
    /// </summary>
    public class DiagnosticsTests
    {
        /// <summary>
        /// Network id of the one simulated client; Game.Connect, Answer and Pings all address it.
        /// </summary>
        private const ulong Client = 1;

        /// <summary>
        /// HostRecording deletes this whole folder, so each journal test starts without earlier
        /// journals or rotated copies.
        /// </summary>
        private static string JournalFolder => Path.Combine(Paths.BepInExRootPath, "LethalRPG");
        /// <summary>
        /// Fixed journal path the tests read; rotated copies take the same name with .1, .2 and .3
        /// appended.
        /// </summary>
        private static string Journal => Path.Combine(JournalFolder, "journal-LCSaveFile1.jsonl");

        [Fact]
        public void TheRunJournalRecordsEachKindOfEventOfTheHostsRun()
        {
            HostRecording();
            // A debug payout is expected to journal a "payout" line followed by a "debug" line.
            // The later buy and refund add "buy" and "respec".
            Lobby.Type("rpg debug payout 400");
            Lobby.Type("rpg buy stamina");
            Lobby.Type("rpg refund confirm");
            // Switching the preset during the run produces the "rules" and "ownership" entries.
            // Index 5 holds the rules snapshot that is read below.
            Plugin.Cfg.RulesPreset.Value = RulesPreset.Team;
            var round = StartOfRound.Instance;
            var time = TimeOfDay.Instance;
            round.StartGame();
            // With no days left and quota money in, ending the round journals "quota", "payout"
            // and "day", in that order.
            time.daysUntilDeadline = 0;
            time.quotaFulfilled = 300;
            round.EndOfGame();
            // The second round also ends at the deadline. It is expected to journal "day" and then
            // "fired".
            round.StartGame();
            time.daysUntilDeadline = 0;
            round.EndOfGame();
            // Switching recording off writes the closing "stop" line before the file is read.
            Plugin.Cfg.RecordRunJournal.Value = false;

            var lines = File.ReadAllLines(Journal).Select(JObject.Parse).ToList();
            Assert.Equal(["session", "payout", "debug", "buy", "respec", "rules", "ownership", "quota", "payout", "day", "day", "fired", "stop"],
                lines.Select(line => (string)line["t"]));
            // Every line of the run, from "session" to "stop", must carry one shared session id.
            Assert.Single(lines.Select(line => (string)line["sid"]).Distinct());
            Assert.Equal("stamina", (string)lines[3]["id"]);
            Assert.Equal("Team", (string)lines[5]["rules"]["preset"]);
            // Index 7 is the "quota" entry, which records the surplus over the quota.
            Assert.Equal(170, (int)lines[7]["surplus"]);
            Assert.DoesNotContain("Captain", File.ReadAllText(Journal));
        }

        [Fact]
        public void AJournalPast1MiBMovesToDot1AndTheOldestOfThreeCopiesFallsOff()
        {
            HostRecording();
            // Each rotated copy gets distinct content, so the test can see every copy move down
            // one place.
            File.WriteAllText(Journal + ".1", "one\n");
            File.WriteAllText(Journal + ".2", "two\n");
            File.WriteAllText(Journal + ".3", "three\n");
            var session = JObject.Parse(File.ReadAllLines(Journal)[0]);
            // One MiB of filler pushes the live journal past the size limit, so the next write
            // must rotate it.
            File.AppendAllText(Journal, new string('x', 1024 * 1024) + "\n");

            Lobby.Type("rpg debug payout 400");

            // The old .1 is now .2 and the old .2 is now .3; the old .3 ("three") is gone.
            Assert.Equal("one\n", File.ReadAllText(Journal + ".2"));
            Assert.Equal("two\n", File.ReadAllText(Journal + ".3"));
            // The previous live journal, ending in the filler, became .1.
            Assert.EndsWith(new string('x', 100) + "\n", File.ReadAllText(Journal + ".1"));
            var lines = File.ReadAllLines(Journal).Select(JObject.Parse).ToList();
            Assert.Equal(["session", "payout", "debug"], lines.Select(line => (string)line["t"]));
            // The fresh file opens with a "session" line marked "cont" and the same sid, so one
            // session spans the rotation.
            Assert.True((bool)lines[0]["cont"]);
            Assert.Equal((string)session["sid"], (string)lines[0]["sid"]);
        }

        [Fact]
        public void TheBugReportCarriesTheLast200LinesOfTheSessionLog()
        {
            Game.Host();
            Engine.Run(20);
            Plugin.Cfg.DebugCommands.Value = true;
            // 210 XP awards are more lines than the report's 200-line window can hold.
            for (int i = 0; i < 210; i++) Lobby.Type("rpg debug xp 1");

            Lobby.Type("rpg report");

            var report = NewestReport();
            // Keeps only the text after the LOG header, then drops the header line itself and any
            // empty lines.
            var log = report.Substring(report.IndexOf("LOG (LethalRPG's last 200 lines)\n")).Split('\n').Skip(1).Where(line => line.Length > 0).ToList();
            Assert.Equal(200, log.Count);
            // The last line kept must be the 210th award.
            Assert.Matches(@"\[Info\] P1 \(\w+\) earned 1 XP from Debug, now 210$", log.Last());
            // The tenth award ("now 10") is one of the oldest lines and must have fallen out of
            // the window. The leading space keeps lines ending in "now 110" from matching.
            Assert.DoesNotContain(log, line => line.EndsWith(" now 10"));
        }

        [Fact]
        public void AGameTooOldIsWarnedInTheLogAtTheLobbysStartAndLaterOnTheHud()
        {
            Game.Host();
            // The version changes only after the first host. Hosting again with fresh: false makes
            // the start-of-lobby check see v79, and mark limits the search to output from that
            // second start.
            GameNetworkManager.Instance.gameVersionNum = 79;
            var mark = Game.Console.Length;
            Game.Host(fresh: false);

            Assert.Contains("[Warning:LethalRPG] LethalRPG needs Lethal Company v80 or newer, this game is v79: some skills may not work.", Game.Console.Substring(mark));
            // After 290 frames the tip still lacks the warning and after 20 more it shows it, so
            // the HUD warning comes well after the log line.
            Engine.Run(290);
            Assert.DoesNotContain("v79", Lobby.Tip());
            Engine.Run(20);
            Assert.Contains("this game is v79", Lobby.Tip());
        }

        [Theory]
        [InlineData(79, "WARNING: LethalRPG needs Lethal Company v80 or newer, this game is v79: some skills may not work.")]
        [InlineData(82, "This game is v82, LethalRPG was tested on v81. If something does not work, 'rpg report' writes a bug report.")]
        public void AGameVersionOutsideTheTestedOnesIsNamedInInfoAndTheReport(int version, string warning)
        {
            // Row 79 is below the required v80 and row 82 is above the tested v81. Both must name
            // the version in 'rpg info'. The report must carry the version line and the same
            // warning without its "WARNING: " prefix.
            Game.Host();
            GameNetworkManager.Instance.gameVersionNum = version;

            Assert.Contains("\n" + warning + "\n", Lobby.Type("rpg info"));
            Lobby.Type("rpg report");
            var report = NewestReport();
            Assert.Contains($"Lethal Company v{version} (LethalRPG needs v80+, tested on v81)", report);
            Assert.Contains(warning.Replace("WARNING: ", ""), report);
        }

        [Fact]
        public void AClientIsSelfTested15SecondsAfterItConfirmsTheState()
        {
            HostWithClient();
            var mark = Game.Console.Length;
            // 290 frames give no ping and 20 more give exactly one, which brackets the 15-second
            // delay.
            Engine.Run(290);
            Assert.Empty(Pings());

            Engine.Run(20);
            // An answer with no differences must be rated OK.
            Answer(Pings().Single(), _ => { });

            Assert.Matches(@"\[Info   :LethalRPG\] Self-test with P2 \(\w+\) after joining: OK in \d+ ms", Game.Console.Substring(mark));
            Lobby.Type("rpg report");
            // The report lists the check with its age, which is 0 or 1 seconds since the frames
            // run in between are few.
            Assert.Matches(@"\nChecks after a join \(1\):\r?\nP2 \(\w+\), [01] s ago: OK in \d+ ms", NewestReport());
        }

        [Fact]
        public void TheSelfTestRatesEachAnswerAndResyncsOrAsksAgainOnce()
        {
            HostWithClient();

            // A wrong XP value makes the host send its state and then ping once more, which gives
            // the Ping, State, Ping order asserted next.
            Answer(RunSelfTest(), answer => answer.Xp = 7);
            Assert.Equal([RpgNetwork.MsgPing, RpgNetwork.MsgState, RpgNetwork.MsgPing], Game.Sent.Select(m => m.Name));
            // The repeated ping is answered correctly, so the player ends RESYNCED rather than
            // MISMATCH.
            Answer(Pings().Last(), _ => { });
            Assert.Contains("P2 Player #1          RESYNCED", Lobby.Screen());
            Assert.Contains("  Data: differed, fine after a resync", Lobby.Screen());

            // A differing crew size is not resynced. The host waits and asks again: one ping after
            // 19 frames, the second after 2 more.
            Answer(RunSelfTest(), answer => answer.CrewSize = 1);
            Engine.Run(19);
            Assert.Single(Pings());
            Engine.Run(2);
            Answer(Pings().Last(), _ => { });
            Assert.Contains("2 players: 2 OK", Lobby.Screen());

            // A different slot count is rated MISMATCH and shows both values.
            Answer(RunSelfTest(), answer => answer.LobbySlots = 8);
            Assert.Contains("P2 Player #1          MISMATCH", Lobby.Screen());
            Assert.Contains("  Player slots: host 4, P2 8", Lobby.Screen());

            // When the client reports an area its guard switched off, the rating is WARNING and
            // the screen names that area.
            Answer(RunSelfTest(), answer => answer.GuardOff = ["Skill menu"]);
            Assert.Contains("P2 Player #1          WARNING", Lobby.Screen());
            Assert.Contains("  Switched off there after errors: Skill menu", Lobby.Screen());
        }

        [Fact]
        public void TheErrorScreensButtonBacksUpTheFilesDeletesOnlyTheSettingsAndQuitsAfter8Seconds()
        {
            Game.Host();
            var saves = Application.persistentDataPath;
            // Truncated JSON as the general settings file makes the pre-init screen treat the
            // settings as unreadable.
            File.WriteAllText(Path.Combine(saves, "LCGeneralSaveData"), "{ \"SelectedFile\": 1,");
            // A separate save holding credits shows that saves outlive the reset and are still
            // copied into the backup.
            ES3.Save("GroupCredits", 500, "LCSaveFile2");
            var screen = new GameObject("PreInitScene").AddComponent<PreInitSceneScript>();
            try
            {
                // One frame lets the screen check the files and show its corrupted-file panel with
                // the plugin's text.
                Engine.Frame();
                Assert.True(screen.FileCorruptedPanel.activeSelf);
                Assert.StartsWith("Your settings file could not be read or saved.", Text(screen.FileCorruptedDialoguePanel));
                Assert.Equal("[ Reset settings and restart]", Text(screen.FileCorruptedRestartButton));

                screen.EraseFileAndRestart();

                // Exactly one backup folder must exist, named as a backup of damaged settings.
                var backup = Directory.GetDirectories(Path.Combine(saves, "LethalRPG Backups")).Single();
                Assert.EndsWith(" damaged settings", backup);
                Assert.Equal("{ \"SelectedFile\": 1,", File.ReadAllText(Path.Combine(backup, "LCGeneralSaveData")));
                Assert.True(File.Exists(Path.Combine(backup, "LCSaveFile2")));
                // Only the settings file is deleted; the save still loads its 500 credits.
                Assert.False(File.Exists(Path.Combine(saves, "LCGeneralSaveData")));
                Assert.Equal(500, ES3.Load<int>("GroupCredits", "LCSaveFile2"));
                Assert.Equal("Your settings were reset; your saves stay. A copy of all files is in 'LethalRPG Backups'. The game will now close so you can restart it.",
                    Text(screen.restartingGameText));
                // No quit request after 158 frames, one after 161, which brackets the 8-second
                // delay.
                Engine.Run(158);
                Assert.False(Engine.QuitRequested);
                Engine.Run(3);
                Assert.True(Engine.QuitRequested);
            }
            finally
            {
                Object.Destroy(screen.gameObject);
            }
        }

        [Fact]
        public void AnAreaThatFailsTenTimesIsSwitchedOffWithANoticeAndListed()
        {
            // A separate Harmony instance gives SetClockVisible a prefix that always throws, so
            // every call into it fails.
            var brokenMod = new Harmony("tests.brokenmod");
            brokenMod.Patch(AccessTools.Method(typeof(HUDManager), nameof(HUDManager.SetClockVisible)),
                prefix: new HarmonyMethod(typeof(DiagnosticsTests), nameof(Throw)));
            try
            {
                Game.Host();
                Plugin.Cfg.DebugCommands.Value = true;
                Engine.Run(20);
                Lobby.Type("rpg buy all");
                // Being inside the factory with the clock hidden makes the Wristwatch call
                // SetClockVisible each frame. Each frame then adds one error: 9 after nine frames
                // and the switch-off at the tenth.
                StartOfRound.Instance.localPlayerController.isInsideFactory = true;
                HUDManager.Instance.Clock.targetAlpha = 0f;
                var mark = Game.Console.Length;

                Engine.Run(9);
                Assert.Contains("Errors so far, still running: Wristwatch 9x.", Lobby.Type("rpg info"));
                Engine.Run(1);

                Assert.Contains("[Error  :LethalRPG] Wristwatch was switched off until the next lobby after 10 errors.", Game.Console.Substring(mark));
                Assert.Equal("LethalRPG error: Wristwatch was switched off after errors, the rest keeps working. See the BepInEx log; 'rpg info' lists it.", Lobby.Tip());
                Assert.Contains("WARNING: switched off after errors until the next lobby (see the BepInEx log): Wristwatch.", Lobby.Type("rpg info"));
                // Across all 15 frames exactly one full "Error in Wristwatch" line may be logged.
                Engine.Run(5);
                Assert.Single(Game.Console.Substring(mark).Split('\n'), line => line.StartsWith("[Error  :LethalRPG] Error in Wristwatch"));
            }
            finally
            {
                // Removing the patch and hosting again restores the clock for later tests.
                brokenMod.UnpatchAll("tests.brokenmod");
                Game.Host();
            }
        }

        /// <summary>
        /// Harmony prefix that throws, standing for a failing patch from another mod.
        /// </summary>
        private static void Throw() => throw new System.InvalidOperationException("a broken mod's patch");

        [Fact]
        public void OtherPluginsAreRecognisedAndListedInTheReport()
        {
            // Adding the component runs its Awake, which binds its cfg. Game.Install registers the
            // other two plugins by GUID, name and version.
            var lgu = new GameObject("LateGameUpgrades").AddComponent<LateGameUpgradesPlugin>();
            Game.Install("FlipMods.ReservedItemSlotCore", "ReservedItemSlotCore", "2.0.38");
            Game.Install("me.swipez.melonloader.morecompany", "MoreCompany", "1.11.0");
            try
            {
                var mark = Game.Console.Length;
                Game.Host();
                Plugin.Cfg.RulesPreset.Value = RulesPreset.LguCompanion;

                // MoreCompany is named beside the slot count in the startup line.
                Assert.Contains(", slots 4 (MoreCompany), protocol 4, ", Game.Console.Substring(mark));
                Assert.Contains("detected: ReservedItemSlotCore, LateGameUpgrades, failed: none", Game.Console.Substring(mark));
                var body = Lobby.Type("rpg");
                Assert.Contains("* Stamina      Lv 0/5  off  in LateGameUpgrades", body);
                Assert.Contains("* Agility      Lv 0/5  $60  -", body);
                Assert.Contains("disabled: ReservedItemSlotCore manages slots", Lobby.Type("rpg inventory"));
                Assert.Contains("Left to LateGameUpgrades, which has the same upgrades (OverlapPolicy PreferOtherMod): Stamina, ", Lobby.Type("rpg info"));

                Lobby.Type("rpg report");
                var report = NewestReport();
                Assert.Contains("\ncom.malco.lethalcompany.moreshipupgrades 3.12.0 (LateGameUpgrades)", report);
                Assert.Contains("\nFlipMods.ReservedItemSlotCore 2.0.38 (ReservedItemSlotCore)", report);
                Assert.Contains("\nme.swipez.melonloader.morecompany 1.11.0 (MoreCompany)", report);
            }
            finally
            {
                // Unregisters all three plugins, removes the cfg file the component created,
                // clears detection and hosts again, so later tests see no other plugins.
                Chainloader.PluginInfos.Remove("FlipMods.ReservedItemSlotCore");
                Chainloader.PluginInfos.Remove("me.swipez.melonloader.morecompany");
                Chainloader.PluginInfos.Remove(LateGameUpgradesPlugin.Guid);
                Object.Destroy(lgu.gameObject);
                File.Delete(lgu.Config.ConfigFilePath);
                Game.ForgetDetectedPlugins();
                Game.Host();
            }
        }

        // Another plugin as BepInEx loads it: its [BepInPlugin] entry and its own cfg.
        [BepInPlugin(Guid, "LateGameUpgrades", "3.12.0")]
        private sealed class LateGameUpgradesPlugin : BaseUnityPlugin
        {
            public const string Guid = "com.malco.lethalcompany.moreshipupgrades";

            private void Awake()
            {
                // One upgrade enabled and one disabled give this plugin's cfg both states.
                Config.Bind("Bigger Lungs", "Enable Bigger Lungs Upgrade", true, "");
                Config.Bind("Running Shoes", "Enable Running Shoes Upgrade", false, "");
            }
        }

        private static void HostRecording()
        {
            Game.Host();
            Engine.Run(20);
            // The folder is deleted only after hosting and 20 frames. Recording is switched on
            // after that, so the new journal's first line is the "session" entry.
            if (Directory.Exists(JournalFolder)) Directory.Delete(JournalFolder, true);
            Plugin.Cfg.DebugCommands.Value = true;
            Plugin.Cfg.RecordRunJournal.Value = true;
        }

        // A host with a client that said hello and confirmed the first state.
        private static void HostWithClient()
        {
            Game.Host();
            Engine.Run(20);
            Game.Connect(Client, Game.PlainHello);
            // The client confirms the first state. Clearing Sent leaves only the messages the test
            // itself causes.
            Game.Deliver(RpgNetwork.MsgStateAck, Client, "1 ok");
            Game.Sent.Clear();
        }

        // The client's answer to a ping: the values its copy shows, with the given differences.
        private static void Answer(string ping, System.Action<SelfTestAnswer> differ)
        {
            // Starts from the values the host expects for the client's player, so an answer left
            // unchanged matches.
            var answer = SelfTest.Expect(RpgState.PlayerForClient(Client)).Values;
            // The ping's first space-separated field is its id; copying it lets the host pair the
            // answer with its ping.
            answer.Id = int.Parse(ping.Split(' ')[0]);
            differ(answer);
            Game.Deliver(RpgNetwork.MsgPong, Client, RpgJson.ToWire(answer));
        }

        // 'rpg selftest' at the terminal; returns the ping the client got.
        private static string RunSelfTest()
        {
            // Clearing first makes Pings().Single() see only the ping of this run.
            Game.Sent.Clear();
            Assert.Contains("Asking 1 player, up to 5 s...", Lobby.Type("rpg selftest"));
            return Pings().Single();
        }

        private static List<string> Pings() => Game.TextsTo(Client, RpgNetwork.MsgPing);

        /// <summary>
        /// Takes the report file with the greatest name and strips carriage returns so assertions
        /// can use \n.
        /// </summary>
        private static string NewestReport() =>
            File.ReadAllText(Directory.GetFiles(Paths.BepInExRootPath, "LethalRPG-report-*.txt").Max()).Replace("\r", "");

        /// <summary>
        /// Reads the first TMP_Text under the label, including inactive ones.
        /// </summary>
        private static string Text(GameObject label) => label.GetComponentInChildren<TMP_Text>(true).text;
    }
}
