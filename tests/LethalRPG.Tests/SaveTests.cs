// Saves, profile, backups, ownership and scope, game over: the host's
// save file and the machine's profile are real files of the ES3 stand-in, so what one lobby writes
// the next one (Game.Host(fresh: false)) reads.
using System.Collections.Generic;
using System.Linq;
using LethalRPG.Example;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LethalRPG.Tests
{
    /// <summary>
    /// Each test drives a lobby through the terminal and the round's start and end, then reads back
    /// the raw keys that the ES3 calls left in the save file or the profile file, so each assertion
    /// checks what was actually persisted rather than only what the in-memory state shows.
    /// </summary>
    public class SaveTests
    {
        /// <summary>
        /// The host's save file. Every ES3 call here and the default of Saved point at it, so the
        /// keys a test checks are the ones the next Game.Host(fresh: false) reads.
        /// </summary>
        private const string SaveFile = "LCSaveFile1";

        [Fact]
        public void HostingALobbyLoadsTheSaveAndAddsThePartsLeavingEndsIt()
        {
            // Hosting is wrapped in Logged so only the lines written during this start are
            // searched; a fresh host finds no players in the file, hence the count 0.
            var log = Logged(() => Game.Host());
            var round = StartOfRound.Instance;
            Assert.Contains("[Info   :LethalRPG] Loaded upgrades for 0 players from LCSaveFile1", log);
            Assert.NotNull(round.GetComponent<StatApplier>());
            // The component on StartOfRound must be the same object as the static Instance,
            // otherwise stat code reaching through Instance would act on a different applier.
            Assert.Same(round.GetComponent<StatApplier>(), StatApplier.Instance);
            Assert.NotNull(round.GetComponent<SkillMenu>());
            var messaging = NetworkManager.Singleton.CustomMessagingManager;
            NetworkManager.Singleton.AddRemoteClient(1);
            // Deliver returns true only while a handler for the message name is registered; a
            // client that asks for a sync is answered with MsgSync addressed to client 1 alone.
            Assert.True(messaging.Deliver(RpgNetwork.MsgRequestSync, 1, Game.Wire(RpgNetwork.MsgRequestSync, Game.PlainHello)));
            Assert.Contains(messaging.Sent, m => m.ClientId == 1 && m.Name == RpgNetwork.MsgSync);
            // Five frames let the joined client be added to RpgState before Players is checked.
            Engine.Run(5);
            Assert.NotEmpty(RpgState.Data.Players);

            Lobby.End();
            // After the lobby ends, the same request finds no handler and returns false, and the
            // player table is emptied, so nothing carries into the next lobby except what was
            // saved.
            Assert.False(messaging.Deliver(RpgNetwork.MsgRequestSync, 1, Game.Wire(RpgNetwork.MsgRequestSync, Game.PlainHello)));
            Assert.Empty(RpgState.Data.Players);
        }

        [Fact]
        public void ProgressSavedByTheGameIsLoadedInTheNextLobby()
        {
            HostWithDebug();
            // 500 budget minus the $50 first Stamina level leaves the $450 that the next lobby
            // must show.
            Lobby.Type("rpg debug budget 500");
            Lobby.Type("rpg buy stamina");
            // The first save happens while landed and must write nothing; only the second save,
            // back in orbit after EndOfGame, writes the key the next lobby reads.
            StartOfRound.Instance.StartGame();
            GameNetworkManager.Instance.SaveGameValues();
            Assert.Null(Saved(RpgServer.SaveKey)); // the game saves in orbit only
            StartOfRound.Instance.EndOfGame();
            GameNetworkManager.Instance.SaveGameValues();

            Game.Host(fresh: false);
            var page = Lobby.Type("rpg");
            Assert.Contains("Budget $450", page);
            Assert.Contains("* Stamina      Lv 1/5", page);
        }

        // A save of a newer format, or one that does not read, stays as it is for the session.
        [Theory]
        [InlineData("{\"Schema\":3,\"Players\":{}}", "The upgrades in this save were saved by a newer LethalRPG version. They are left untouched")]
        [InlineData("{\"Schema\":1,\"Players\":", "The upgrades in this save could not be read. They are left untouched")]
        public void ASaveThatCannotBeUsedIsLeftUntouchedWithANotice(string saved, string notice)
        {
            HostWithDebug();
            // The unusable JSON is written straight into the file and then read by a non-fresh
            // host, as if a previous session had left it there.
            ES3.Save(RpgServer.SaveKey, saved, SaveFile);
            Game.Host(fresh: false);
            Assert.StartsWith("LethalRPG: " + notice, Lobby.Tip());

            Lobby.Type("rpg debug budget 500");
            Lobby.Type("rpg buy stamina");
            Lobby.Type("rpg debug reset");
            GameNetworkManager.Instance.SaveGameValues();
            // Buys and a reset happened in this session, yet the key still holds the exact
            // original text and no backup was made, which shows the session never wrote over the
            // unusable save.
            Assert.Equal(saved, Saved(RpgServer.SaveKey));
            Assert.Null(Saved(RpgServer.BackupKey));

            // Only for that session: once the save is mended, the next lobby saves again.
            ES3.DeleteKey(RpgServer.SaveKey, SaveFile);
            Game.Host(fresh: false);
            Lobby.Type("rpg debug budget 500");
            Lobby.Type("rpg buy stamina");
            GameNetworkManager.Instance.SaveGameValues();
            Assert.Contains("\"stamina\":1", Saved(RpgServer.SaveKey));
        }

        [Fact]
        public void DebugRestoreSwapsTheUpgradesWithTheirBackup()
        {
            HostWithDebug();
            Lobby.Type("rpg debug budget 500");
            Lobby.Type("rpg buy stamina");
            // The reset takes Stamina back to level 0, and it stores the pre-reset upgrades under
            // BackupKey with the reason text that the restore page later quotes.
            Assert.Contains("* Stamina      Lv 0/5", Lobby.Type("rpg debug reset"));
            // The backup is kept as JSON with its reason inside, so a plain text search is enough
            // here.
            Assert.Contains("before the reset (Debug reset)", Saved(RpgServer.BackupKey));

            // A restore swaps the two sides: the backup becomes the live upgrades, which are saved
            // at once, and the upgrades it replaced become the new backup.
            var page = Lobby.Type("rpg debug restore");
            Assert.Contains("DEBUG: restored the upgrades from", page);
            Assert.Contains("(before the reset (Debug reset)); the replaced ones are the new backup.", page);
            Assert.Contains("* Stamina      Lv 1/5", page);
            Assert.Contains("\"stamina\":1", Saved(RpgServer.SaveKey));

            // A second restore swaps them back. The level returns to 0, and this time the backup's
            // reason names the restore command itself.
            page = Lobby.Type("rpg debug restore");
            Assert.Contains("(before 'rpg debug restore')", page);
            Assert.Contains("* Stamina      Lv 0/5", page);
        }

        // Where the backup is made, and when a restore is refused.
        [Fact]
        public void AnOldFormatIsBackedUpBeforeItsUpdateAndRestoreWorksOnlyInOrbitWithABackup()
        {
            HostWithDebug();
            // Before anything has been backed up, a restore is refused with a message instead of
            // loading anything.
            Assert.Contains("This save has no backup yet.", Restore());
            // This JSON has no Schema field, so loading it counts as an older format that has to
            // be updated before use.
            const string old = "{\"Players\":{\"lan:Captain\":{\"Name\":\"Captain\",\"Budget\":70,\"Levels\":{\"stamina\":2}}}}";
            ES3.Save(RpgServer.SaveKey, old, SaveFile);
            Game.Host(fresh: false);
            // The backup holds the untouched old JSON and a reason, and it is written during the
            // load, before the updated form is used.
            var backup = JsonConvert.DeserializeObject<Backup>(Saved(RpgServer.BackupKey));
            Assert.Equal("before the update of its format to LethalRPG 0.10.0", backup.Reason);
            Assert.Equal(old, backup.Json);
            Assert.Contains("* Stamina      Lv 2/5", Lobby.Type("rpg"));

            StartOfRound.Instance.StartGame();
            // Once the round has started, a restore is refused, and the check after it shows that
            // the backup is still the same old JSON.
            Assert.Contains("The save can only be restored in orbit.", Restore());
            Assert.Equal(old, JsonConvert.DeserializeObject<Backup>(Saved(RpgServer.BackupKey)).Json);
        }

        // The profile follows the local player's progress, and is written only when it changes.
        [Fact]
        public void TheProfileIsWrittenWhenProgressChangesAndOnlyThen()
        {
            HostWithDebug();
            // Hosting writes the profile at once, with 0 XP. Deleting the file then gives a clean
            // way to see whether any later step writes it again.
            Assert.Contains("\"Xp\":0", Saved(LocalProfile.Key, LocalProfile.DefaultFile));
            ES3.DeleteFile(LocalProfile.DefaultFile);
            Plugin.Cfg.DebugCommands.Value = false; // the data changes, the progress does not
            Plugin.Cfg.DebugCommands.Value = true;
            // Showing the player's page and running five frames must not rewrite the profile,
            // because the progress has not changed.
            Lobby.Type("rpg me");
            Engine.Run(5);
            Assert.False(ES3.FileExists(LocalProfile.DefaultFile));

            // Changing XP is a change in progress, so the file is written again with the new
            // total.
            Lobby.Type("rpg debug xp 100");
            Assert.Contains("\"Xp\":100", Saved(LocalProfile.Key, LocalProfile.DefaultFile));
        }

        // A write that loses progress keeps the profile it replaces (three places), and a
        // restored backup is used from the next lobby.
        [Fact]
        public void AShrinkingProfileIsBackedUpAndARestoredBackupCountsFromTheNextLobby()
        {
            HostWithDebug();
            // Each pass raises XP and then wipes it, so every wipe shrinks the profile and leaves
            // a backup. Four wipes make four backups, of 100, 200, 300 and 400 XP.
            foreach (var xp in new[] { 100, 200, 300, 400 })
            {
                Lobby.Type($"rpg debug xp {xp}");
                Lobby.Type("rpg debug wipe");
            }
            var page = Lobby.Type("rpg profile");
            // The page lists the backups newest first, so the 400 backup comes before the 300 one
            // and that before the 200 one. IndexOf returns -1 when a line is missing, so requiring
            // newest > 0 also makes sure it is there.
            int newest = page.IndexOf("total XP 400 -> 0"), middle = page.IndexOf("total XP 300 -> 0"), oldest = page.IndexOf("total XP 200 -> 0");
            Assert.True(newest > 0 && newest < middle && middle < oldest, page);
            // Only three backups are kept, so the oldest one, of 100 XP, has been dropped.
            Assert.DoesNotContain("total XP 100 -> 0", page);

            // Backup 2 is the second newest, the 300 XP one. Restoring it writes it to the profile
            // file but does not change this lobby's progress.
            Assert.Contains("Backup 2 restored: 300 XP (0 spent), 0 skills. It is used from the next lobby you join", Lobby.Type("rpg profile restore 2"));
            Lobby.Type("rpg debug xp 50");
            // Progress gained after the restore, the extra 50 XP, does not overwrite the restored
            // file within the same lobby.
            Assert.Contains("\"Xp\":300", Saved(LocalProfile.Key, LocalProfile.DefaultFile));

            Game.Host(fresh: false);
            Engine.Run(5);
            Assert.Contains("XP 300 (spent 0)", Lobby.Type("rpg me"));
        }

        // A profile this version cannot use is left alone, with a tip.
        [Theory]
        [InlineData("{\"Xp\":5000,", "Your profile could not be read. It is left untouched")]
        [InlineData("{\"Xp\":5000,\"Schema\":2}", "Your profile was saved by a newer LethalRPG version. This version leaves it untouched")]
        public void AProfileThatCannotBeUsedIsLeftAloneWithATip(string saved, string tip)
        {
            HostWithDebug();
            ES3.Save(LocalProfile.Key, saved, LocalProfile.DefaultFile);
            Game.Host(fresh: false);
            // The tip can show up a little after the load, so the tips of ten seconds are
            // collected and searched.
            Assert.Contains(Tips(10), t => t.StartsWith("LethalRPG profile: " + tip));
            Assert.Contains("XP 0 (spent 0)", Lobby.Type("rpg me"));
            Lobby.Type("rpg debug xp 100");
            Lobby.Type("rpg debug wipe");
            // Progress was gained and then wiped in this session, yet the file still holds the
            // exact original text, so the unusable profile was never written over.
            Assert.Equal(saved, Saved(LocalProfile.Key, LocalProfile.DefaultFile));
            // The first backup row reads "none": the wipe made no backup, because the profile on
            // disk was not being replaced.
            Assert.Equal("1  none", Lobby.Type("rpg profile").Split('\n').Select(l => l.Trim()).First(l => l.StartsWith("1 ")));
        }

        // A client sends its profile to the host until the host's state says it is loaded.
        [Fact]
        public void AClientSubmitsItsProfileUntilTheHostHasLoadedIt()
        {
            Game.Host();
            Game.Connect(1, Game.PlainHello);
            // The messages the host has sent to client 1 before the profile arrives. Later,
            // replayed to a joined client, they stand for a host that has not yet loaded its
            // profile.
            var before = Game.SentTo(1);
            var log = Logged(() =>
            {
                Game.Deliver(RpgNetwork.MsgProfile, 1, RpgJson.ToWire(new PlayerProfile { Xp = 300, Schema = PlayerProfile.CurrentSchema }));
                Engine.Run(5);
            });
            // Only the messages sent after the profile was loaded, taken by skipping the ones
            // counted before.
            var after = Game.SentTo(1).Skip(before.Count).ToList();
            // The host logs the submitted 300 XP as loaded for slot P2.
            Assert.Contains("Loaded profile of P2 (8f3399): 300 XP, 0 unique skills", log);

            try
            {
                Game.Host();
                Lobby.End();
                ES3.Save(LocalProfile.Key, "{\"Xp\":300,\"SpentXp\":0,\"UniqueSkills\":{},\"Schema\":1}", LocalProfile.DefaultFile);
                // The local game now joins as client 0 and owns a saved 300 XP profile. The
                // replayed messages decide whether it keeps sending that profile.
                Assert.True(Lobby.Join(0));
                foreach (var (name, text) in before) Game.Deliver(name, NetworkManager.ServerClientId, text);
                // With 45 frames taking 2.25 s, each frame is 0.05 s. The profile is sent when
                // joining and once more at 2 s, which gives the count of 2.
                Engine.Run(45); // 2.25 s: sent at once and again after 2 s
                var profiles = Game.ToHost(RpgNetwork.MsgProfile);
                Assert.Equal(2, profiles.Count);
                Assert.Equal(300, RpgJson.FromWire<PlayerProfile>(profiles[0]).Xp);

                // The later messages report the profile as loaded. After them, 100 more frames, 5
                // s, add no sends, so the count stays at 2.
                foreach (var (name, text) in after) Game.Deliver(name, NetworkManager.ServerClientId, text);
                Engine.Run(100);
                Assert.Equal(2, Game.ToHost(RpgNetwork.MsgProfile).Count);
                Assert.Contains("XP 300 (spent 0)", Lobby.Type("rpg me"));
            }
            finally
            {
                // Hosting again in finally puts the host back for the other tests, even when an
                // assertion above fails.
                Game.Host();
            }
        }

        // '-lethalrpg-profile x' names the profile file. The start arguments are read once per
        // process, so the file is set here the way LocalProfile sets it from them.
        [Fact]
        public void AProfileNameGivenAtStartUsesItsOwnFile()
        {
            // FileFor is given the command line an exe would get; the static field it sets decides
            // which file every profile read and write uses.
            LocalProfile.file = LocalProfile.FileFor(new[] { "Lethal Company.exe", "-lethalrpg-profile", "x" });
            try
            {
                HostWithDebug();
                Lobby.Type("rpg debug xp 100");
                Lobby.Type("rpg debug wipe");
                // The profile and its first backup go to files named after the profile, with .bak1
                // for the backup, and the default file is never created.
                Assert.Contains("\"Xp\":0", Saved(LocalProfile.Key, "LethalRPG_Profile_x"));
                Assert.Contains("total XP 100 -> 0", Saved(LocalProfile.BackupKey, "LethalRPG_Profile_x.bak1"));
                Assert.False(ES3.FileExists(LocalProfile.DefaultFile));
                Assert.Contains("Test profile 'x' (start argument)", Lobby.Type("rpg profile"));
            }
            finally
            {
                // The default file is put back in finally, otherwise later tests would read and
                // write the named profile.
                LocalProfile.file = LocalProfile.DefaultFile;
                Game.Host();
            }
        }

        [Fact]
        public void OwnershipSwitchesToTeamBackInOrbitAndToPersonalAtTheNextStart()
        {
            HostWithDebug();
            Game.Connect(1, Game.PlainHello);
            // Client 1 answers with a JSON null profile, so the test can go on with P2 in the
            // crew.
            Game.Deliver(RpgNetwork.MsgProfile, 1, "null");
            Lobby.Type("rpg debug budget 500 all");
            Lobby.Type("rpg buy stamina");
            // P2 buys two Stamina levels, $50 + $75 = $125, leaving it $375 against the host's
            // $450 after its single level.
            Lobby.Type("rpg debug as 2 buy stamina 2");
            StartOfRound.Instance.StartGame();

            // The setting changes while the ship is landed, so it is only announced: the host's
            // personal budget still reads $450 until the ship is back in orbit.
            Plugin.Cfg.Ownership.Value = UpgradeOwnership.Team;
            Assert.Contains("Team upgrades: Upgrades become shared by the crew when the ship is back in orbit.", Tips(10));
            Assert.Contains("Budget $450", Lobby.Type("rpg"));
            StartOfRound.Instance.EndOfGame();
            // In orbit the two budgets are added up, 450 + 375 = 825, and Stamina keeps the higher
            // level, P2's 2.
            Assert.Contains("Team upgrades: Upgrades are now shared by the crew. Every upgrade kept the highest level anyone had, " +
                "and all budgets went into the team budget ($825).", Tips(16));
            var page = Lobby.Type("rpg");
            Assert.Contains("Team budget $825", page);
            Assert.Contains("* Stamina      Lv 2/5", page);

            // Switching back is also only announced while in orbit; the split happens at the next
            // landing, among the players aboard then.
            Plugin.Cfg.Ownership.Value = UpgradeOwnership.Individual;
            Assert.Contains("Personal upgrades: Upgrades become personal when the crew next lands on a moon, " +
                "so the team budget goes to the players aboard then.", Tips(10));
            StartOfRound.Instance.StartGame();
            // $825 split between 2 players is 412.5. The tip says $412 each, while the host's page
            // then shows $413, so the odd dollar ends with P1.
            Assert.Contains("Personal upgrades: Upgrades are personal again. Everyone keeps the crew's levels and continues alone " +
                "from there. The team budget was split: $412 each.", Tips(16));
            page = Lobby.Type("rpg");
            Assert.Contains("Budget $413", page);
            Assert.Contains("* Stamina      Lv 2/5", page);
            // The switch to personal upgrades first backs up the team state.
            Assert.Contains("before the switch to personal upgrades", Saved(RpgServer.BackupKey));
        }

        // N8: XP and skills of the save are shelved while the ship keeps them in profiles, and a
        // shelved skill returns only when the save's skill kinds cover it again.
        [Fact]
        public void ProgressOfTheSaveIsShelvedWhileProfilesAreUsedAndReturnsPerSkillKind()
        {
            // The scope is Save from the lobby's start, so the XP and Wristwatch gained here live
            // in the host's save.
            HostWithDebug(() => Plugin.Cfg.ProgressScope.Value = ProgressScope.Save);
            Lobby.Type("rpg debug budget 500");
            Lobby.Type("rpg debug xp 1000");
            Lobby.Type("rpg buy electrician");
            Lobby.Type("rpg buy wristwatch");
            Assert.Contains("SKILLS: Wristwatch", Lobby.Type("rpg me"));
            GameNetworkManager.Instance.SaveGameValues();

            // Switching to Profile moves the save's progress aside (shelves it) and backs it up
            // first. The page then shows the empty profile: 0 XP and no Wristwatch.
            var log = Logged(() => NextLobby(() => Plugin.Cfg.ProgressScope.Value = ProgressScope.Profile));
            Assert.Contains("XP and skills of 1 players arranged for Profile, saved with Save (Both)", log);
            Assert.Contains("before XP and skills went back to the profiles", Saved(RpgServer.BackupKey));
            var page = Lobby.Type("rpg me");
            Assert.Contains("XP 0 (spent 0)", page);
            Assert.DoesNotContain("Wristwatch", page);
            GameNetworkManager.Instance.SaveGameValues();

            // Back to Save scope, but with only Ultimate skills kept in the save. XP returns as
            // 1000 - 15 = 985, while the shelved Wristwatch stays away because that kind of skill
            // is not covered.
            NextLobby(() =>
            {
                Plugin.Cfg.ProgressScope.Value = ProgressScope.Save;
                Plugin.Cfg.SaveScopedSkills.Value = SaveScopedSkills.Ultimate;
            });
            page = Lobby.Type("rpg me");
            Assert.Contains("XP 985 on this save (spent 15)", page);
            Assert.DoesNotContain("Wristwatch", page);
            GameNetworkManager.Instance.SaveGameValues();

            // Allowing Both kinds brings the shelved Wristwatch back.
            NextLobby(() => Plugin.Cfg.SaveScopedSkills.Value = SaveScopedSkills.Both);
            Assert.Contains("SKILLS: Wristwatch", Lobby.Type("rpg me"));
        }

        // Fired on the game's own path (the deadline missed), the run starts again.
        [Fact]
        public void AGameOverResetsTheRunAndKeepsProfileProgress()
        {
            HostWithDebug();
            Lobby.Type("rpg debug budget 500");
            Lobby.Type("rpg debug xp 1000");
            Lobby.Type("rpg buy electrician");
            Lobby.Type("rpg buy wristwatch");
            Fire();

            // Tips(16) samples for sixteen seconds, so a tip that arrives later after the end of
            // the round is still caught.
            Assert.Contains("New run: Money upgrades and budgets were reset; XP and skills stay. Your build is saved: 'rpg rebuy' buys it again.", Tips(16));
            var page = Lobby.Type("rpg me");
            // The budget is reset to 0 while XP is kept. 997 is above 1000 - 15 = 985, so the day
            // that ended in the firing still added XP before the reset.
            Assert.Contains("Budget $0   XP 997 (spent 15)", page);
            Assert.Contains("none yet", page);
            Assert.Contains("SKILLS: Wristwatch", page);
            // The money upgrades are gone, but the build that was bought is kept for 'rpg rebuy'.
            Assert.Contains("Electrician 1", Lobby.Type("rpg build"));
            // The reset budget is already in the saved JSON, with no separate save call.
            Assert.Contains("\"Budget\":0", Saved(RpgServer.SaveKey));
        }

        // Each reset takes what its kind says, in either scope; with ResetOnGameOver off a game
        // over takes nothing.
        [Theory]
        [InlineData("rpg debug reset", ProgressScope.Save, true, "XP 985 on this save (spent 15)", true, true)]
        [InlineData("rpg debug gameover", ProgressScope.Save, true, "XP 0 on this save (spent 0)", false, true)]
        [InlineData("fired", ProgressScope.Save, false, "XP 997 on this save (spent 15)", true, false)]
        [InlineData("rpg debug wipe", ProgressScope.Profile, true, "XP 0 (spent 0)", false, false)]
        public void EachResetKeepsWhatItsKindLeaves(string command, ProgressScope scope, bool resetOnGameOver, string xp, bool skill, bool buildSaved)
        {
            // Settings are applied before the next lobby starts, so the reset runs under the scope
            // and game-over rule of the row.
            HostWithDebug(() =>
            {
                Plugin.Cfg.ProgressScope.Value = scope;
                Plugin.Cfg.ResetOnGameOver.Value = resetOnGameOver;
            });
            Lobby.Type("rpg debug budget 500");
            Lobby.Type("rpg debug xp 1000");
            Lobby.Type("rpg buy electrician");
            Lobby.Type("rpg buy wristwatch");
            // "fired" is not a command: it runs the game's own deadline path instead of typing
            // something.
            if (command == "fired") Fire();
            else Lobby.Type(command);

            var page = Lobby.Type("rpg me");
            Assert.Contains(xp, page);
            Assert.Equal(skill, page.Contains("SKILLS: Wristwatch"));
            // Only the rows with ResetOnGameOver on end with a $0 budget; with it off, the firing
            // leaves the budget that remained after buying Electrician.
            Assert.Equal(resetOnGameOver, page.Contains("Budget $0 "));
            // A saved build, and so a possible rebuy, is left by the reset and by a game over in
            // Save scope; it is not left by a wipe, or by a firing that resets nothing.
            Assert.Equal(!buildSaved, Lobby.Type("rpg build").Contains("No build saved yet."));
        }

        // ---- helpers ----

        // A fresh lobby with debug commands; settings given here apply from its start (next lobby).
        private static void HostWithDebug(System.Action settings = null)
        {
            // A fresh host first: the settings action is applied afterwards and then takes effect
            // through a non-fresh lobby, because settings are read when a lobby starts.
            Game.Host();
            Plugin.Cfg.DebugCommands.Value = true;
            if (settings != null) NextLobby(settings);
            // Five frames let the new lobby finish its start-up work, such as the profile load and
            // its tips, before the test goes on.
            Engine.Run(5);
        }

        // The crew is fired as in the game: the deadline passes with the quota not met.
        private static void Fire()
        {
            StartOfRound.Instance.StartGame();
            // Setting the deadline to 0 days before the round ends makes the game's own
            // end-of-round code treat the quota as missed.
            TimeOfDay.Instance.daysUntilDeadline = 0;
            StartOfRound.Instance.EndOfGame();
        }

        private static void NextLobby(System.Action settings)
        {
            // The settings are applied before the lobby starts, so the new lobby starts with them;
            // the old lobby's state was already saved by the caller.
            settings();
            Game.Host(fresh: false);
            Engine.Run(5);
        }

        private static string Restore() => Lobby.Type("rpg debug restore");

        /// <summary>
        /// An absent key returns null rather than throwing, so the tests can assert that a save or
        /// a backup was never written.
        /// </summary>
        private static string Saved(string key, string file = SaveFile) => ES3.KeyExists(key, file) ? ES3.Load<string>(key, file) : null;

        // What the console took while the action ran.
        private static string Logged(System.Action action)
        {
            // The console text only grows, so the part after its old length is exactly what the
            // action wrote.
            int from = Game.Console.Length;
            action();
            return Game.Console.Substring(from);
        }

        // The tips shown over the next seconds, in order.
        private static List<string> Tips(float seconds)
        {
            var seen = new List<string>();
            // Sampling every 0.25 s means, for example, that Tips(10) runs 40 frames.
            for (float t = 0; t < seconds; t += 0.25f)
            {
                Engine.Frame(0.25f);
                var tip = Lobby.Tip();
                // ": " is the reading when no tip is shown, and a tip that stays up across several
                // samples is counted once.
                if (tip != ": " && (seen.Count == 0 || seen[^1] != tip)) seen.Add(tip);
            }
            return seen;
        }
    }
}
