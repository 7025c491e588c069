/*
 * These tests type commands into the terminal and check both the text of the page that comes back
 * and the local player's state, read through Me. Most start from HostReady. Those that need money
 * call MeetQuota(400), after which the budget is $200 and XP is 10; the prices, refunds and
 * budgets asserted later are derived from that starting point. Debug commands are turned on
 * through Plugin.Cfg where a test needs them. The error test patches one page method with Harmony
 * and removes the patch in finally, so later tests render normally.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using HarmonyLib;
using LethalRPG.Example;
using UnityEngine;
using Xunit;

namespace LethalRPG.Tests
{
    public class TerminalTests
    {
        [Fact]
        public void RpgShowsTheBodyPage()
        {
            Game.Host();
            var screen = Lobby.Type("rpg");
            // A bare "rpg" opens the first of the four tabs, with each upgrade line showing its
            // level out of the maximum and the next price.
            Assert.StartsWith("UPGRADES - BODY (1/4)", screen);
            Assert.Contains("* Stamina      Lv 0/5  $50", screen);
        }

        [Fact]
        public void TheOtherPagesAndSkillsShowTheirUpgradesAndTheMoneyLine()
        {
            Game.HostReady();
            Game.MeetQuota(400);
            var tools = Lobby.Type("rpg tools");
            // Meeting a $400 quota gives the player a $200 budget and 10 XP, shown on the money
            // line under every tab header.
            Assert.StartsWith("UPGRADES - TOOLS (2/4)\nBudget $200   XP: 10\n", tools);
            Assert.Contains("* Inventory       Lv 0/4  $150  -", tools);
            var unique = Lobby.Type("rpg unique");
            Assert.StartsWith("UPGRADES - UNIQUE SKILLS (3/4)", unique);
            Assert.Contains("* Packmule          40 XP  needs Strength 3", unique);
            Assert.Contains("Skill tree: rpg tree", unique);
            var ultimate = Lobby.Type("rpg ult");
            Assert.StartsWith("UPGRADES - ULTIMATE SKILLS (4/4)", ultimate);
            Assert.Contains("* Hunter Sense       180 XP  needs X-Ray Scan", ultimate);
            // "skills" is an alias and must render the same page as "rpg list".
            Assert.Equal(Lobby.Type("rpg list"), Lobby.Type("skills"));
        }

        [Fact]
        public void AnUpgradeNameShowsItsDetails()
        {
            Game.HostReady();
            var details = Lobby.Type("rpg stamina");
            // With a budget of $0, the details say the next level's $50 is still missing in full.
            Assert.StartsWith("STAMINA\n\nSprint longer before getting exhausted.\n\nLevel 0/5, now: -\nNext level: +15% for $50\nYou need $50 more.\n", details);
            Assert.Contains("Buy: rpg buy stamina   (several: rpg buy stamina 3 / max)", details);
            // "info" and "help" followed by a name lead to the same details page.
            Assert.Equal(details, Lobby.Type("rpg info stamina"));
            Assert.Equal(details, Lobby.Type("rpg help stamina"));
            Assert.StartsWith("X-RAY SCAN (unique skill)", Lobby.Type("rpg x-ray"));
        }

        [Fact]
        public void ATypoGetsDidYouMeanAndAnAmbiguousPrefixListsTheCandidates()
        {
            Game.HostReady();
            // A near miss is answered with a suggestion, followed by the first tab so the player
            // is not left on an empty screen.
            Assert.StartsWith("Unknown upgrade or command 'stamnia'.\nDid you mean: rpg stamina?\n\nUPGRADES - BODY (1/4)", Lobby.Type("rpg stamnia"));
            // "sur" matches more than one upgrade, so no choice is made and the candidates are
            // listed.
            Assert.StartsWith("'sur' could be: Second Wind, Surefooted. Type a bit more of the name.\n\nUPGRADES - BODY", Lobby.Type("rpg sur"));
        }

        [Fact]
        public void BuyPaysFromTheQuotaShareBudgetAndRaisesTheLevel()
        {
            Game.HostReady();
            Assert.Contains("Nothing you can buy right now.", Lobby.Type("rpg buy"));
            Game.MeetQuota(400);
            // Half the $400 surplus left the group credits for the budget (default rules).
            Assert.Equal(60 + 530 - 200, Game.Terminal.groupCredits);
            Assert.Contains("* Climber 1 ($30)", Lobby.Type("rpg buy"));

            var screen = Lobby.Type("rpg buy stamina");
            // $200 - $50 = $150 left, and level 2 is then priced at $75.
            Assert.StartsWith(">> Stamina upgraded to level 1 for $50.\n\nUPGRADES - BODY (1/4)\nBudget $150   XP: 10\n", screen);
            Assert.Contains("* Stamina      Lv 1/5  $75  +15%", screen);
            Assert.Equal(1, Me.GetLevel(UpgradeType.Stamina));

            screen = Lobby.Type("rpg buy stamina max");
            // "max" buys until the budget runs out: level 2 costs $75, leaving $75, and level 3's
            // $112 (75 × 1.5 = 112.5, rounded down) is more than that, so it stops.
            Assert.StartsWith(">> Stamina upgraded from level 1 to 2. Stopped: Not enough budget. Stamina costs $112, you have $75.", screen);
            Assert.Equal(2, Me.GetLevel(UpgradeType.Stamina));
            Assert.Equal(75, Me.Budget);
            Assert.Equal(390, Game.Terminal.groupCredits);
        }

        [Fact]
        public void BuyRefusalsSayWhyAndChangeNothing()
        {
            Game.HostReady();
            Assert.StartsWith("!! Not enough budget. Stamina costs $50, you have $0.\n\nUPGRADES - BODY", Lobby.Type("rpg buy stamina"));
            Game.MeetQuota(400);
            // Each refusal comes before any change, as the checks on levels, budget and XP below
            // confirm.
            Assert.StartsWith("!! Packmule needs Strength 3 first.\n\nUPGRADES - UNIQUE SKILLS", Lobby.Type("rpg buy packmule"));
            Assert.StartsWith("Unknown upgrade or command 'flashlight'.", Lobby.Type("rpg buy flashlight"));
            Assert.Equal(0, Me.GetLevel(UpgradeType.Stamina));
            Assert.Equal(0, Me.GetLevel(UpgradeType.Packmule));
            Assert.Equal(200, Me.Budget);
            Assert.Equal(10, Me.Xp);
        }

        [Fact]
        public void StatsShowTheUpgradesAndMoney()
        {
            Game.HostReady();
            Game.MeetQuota(400);
            Lobby.Type("rpg buy stamina 2");
            var stats = Lobby.Type("rpg stats");
            Assert.StartsWith("YOUR STATS\n\nHealth 100/100   Slots 4\n", stats);
            // Two levels cost $50 + $75, leaving $75, and at 15% each they give +30%.
            Assert.Contains("Budget $75   XP 10 (spent 0)\n\nUPGRADES\n  Stamina  Lv 2  +30%\n", stats);
        }

        [Fact]
        public void RefundExplainsFirstAndGivesBackHalfOnConfirm()
        {
            Game.HostReady();
            Game.MeetQuota(400);
            Lobby.Type("rpg buy stamina");
            // The first "rpg refund" only explains; the level is still 1 afterwards.
            Assert.Contains("gives back 50% of what you paid:\n$25 and 0 XP.\n\nType 'rpg refund confirm' to do it.", Lobby.Type("rpg refund"));
            Assert.Equal(1, Me.GetLevel(UpgradeType.Stamina));
            // Half of the $50 paid is $25, and $150 + $25 = $175.
            Assert.StartsWith(">> All upgrades reset. Refunded $25 and 0 XP.\n\nUPGRADES - BODY (1/4)\nBudget $175", Lobby.Type("rpg refund confirm"));
            Assert.Equal(0, Me.GetLevel(UpgradeType.Stamina));
            Assert.Equal(175, Me.Budget);
        }

        [Fact]
        public void ProfileRestoreBringsABackupBackInTheNextLobby()
        {
            Game.HostReady();
            Plugin.Cfg.DebugCommands.Value = true;
            Lobby.Type("rpg debug xp 100");
            Lobby.Type("rpg debug wipe");
            // Wiping 100 XP shrinks the profile, so backup 1 is made before the shrink.
            Assert.Contains("Saved: 0 XP (0 spent), 0 skills\n\nBACKUPS (made before your profile shrinks)\n1  ", Lobby.Type("rpg profile"));
            Assert.StartsWith("Usage: rpg profile restore (n)", Lobby.Type("rpg profile restore"));
            Assert.StartsWith("!! There is no backup 2.", Lobby.Type("rpg profile restore 2"));
            Assert.StartsWith(">> Backup 1 restored: 100 XP (0 spent), 0 skills.", Lobby.Type("rpg profile restore 1"));
            // The restore does not change the running lobby; its XP stays 0 until the next lobby
            // loads the restored profile.
            Assert.Equal(0, Me.Xp);

            Game.HostReady(fresh: false);
            Assert.Equal(100, Me.Xp);
            Assert.Contains("Saved: 100 XP (0 spent), 0 skills", Lobby.Type("rpg profile"));
        }

        [Fact]
        public void CrewListsThePlayersAndExplainsASlot()
        {
            Game.HostReady();
            Game.MeetQuota(400);
            // A client that connects without the mod's handshake is listed apart, with its game
            // name instead of progress.
            Unity.Netcode.NetworkManager.Singleton.AddRemoteClient(1);
            Engine.Frame();
            var crew = Lobby.Type("rpg crew");
            Assert.StartsWith("CREW\n\nCaptain  $200  10 XP  0 levels\n", crew);
            Assert.Contains("Without LethalRPG, another version or still\n    joining: Player #1", crew);
            Assert.StartsWith("CREW\n\nP1  Captain\n  $200  10 XP  0 levels\n", Lobby.Type("rpg crew p1"));
            Assert.StartsWith("P2 (Player #1) is not in the crew: without LethalRPG", Lobby.Type("rpg crew 2"));
            Assert.StartsWith("Nobody is in slot P3.", Lobby.Type("rpg crew 3"));
            // The lobby has four slots, so P9 gets a range message rather than an empty-slot
            // message.
            Assert.StartsWith("P9 is not a player slot: this lobby has 4 (P1 to P4).", Lobby.Type("rpg crew 9"));
        }

        [Fact]
        public void BuildSaveAndRebuyBuyTheSavedLevelsAgain()
        {
            Game.HostReady();
            Game.MeetQuota(400);
            // A build cannot be saved with no money upgrades.
            Assert.StartsWith("!! You have no money upgrades to save.\n\nSAVED BUILD", Lobby.Type("rpg build save"));
            Lobby.Type("rpg buy stamina");
            Assert.StartsWith(">> Build saved: Stamina 1.\n\nSAVED BUILD\n\nStamina 1\nYou have all of it.", Lobby.Type("rpg build save"));
            Lobby.Type("rpg refund confirm");
            Assert.StartsWith(">> Rebuilt: Stamina +1.", Lobby.Type("rpg rebuy"));
            Assert.Equal(1, Me.GetLevel(UpgradeType.Stamina));
            // The refund left $175, and rebuying Stamina 1 at $50 leaves $125.
            Assert.Equal(125, Me.Budget);

            Assert.StartsWith(">> Auto rebuy is on", Lobby.Type("rpg rebuy auto"));
            Assert.True(Me.AutoRebuy);
            Assert.Contains("Auto rebuy: ON", Lobby.Type("rpg build"));
            // An unknown option prints the usage and changes nothing.
            Assert.StartsWith("Unknown option 'often'.\n\nUsage: rpg rebuy", Lobby.Type("rpg rebuy often"));
        }

        [Fact]
        public void InfoShowsTheRulesAndTheWarnings()
        {
            Game.HostReady();
            var info = Lobby.Type("rpg info");
            Assert.StartsWith("HOW UPGRADES WORK\n\nRules preset: Classic.\nWhen a quota is met, 50% of the surplus becomes upgrade budget", info);
            Assert.Contains("Example: a $400 surplus gives the crew $200 to split.\nThat money is taken from the group credits.", info);
            Assert.DoesNotContain("WARNING", info);

            // A game version below 80 makes the info page add the warning.
            GameNetworkManager.Instance.gameVersionNum = 79;
            Assert.Contains("\n\nWARNING: LethalRPG needs Lethal Company v80 or newer, this game is v79: some skills may not work.\n", Lobby.Type("rpg info"));
        }

        [Fact]
        public void GuideShowsThisShipAndTheNextStep()
        {
            Game.HostReady();
            var guide = Lobby.Type("rpg guide");
            Assert.StartsWith("GUIDE - HOW LETHALRPG WORKS ON THIS SHIP\nFrom your settings (you are the host).\nBudget $0   XP: 0\n\nNEXT STEP: Bring scrap to the ship.", guide);
            Assert.Contains("Money     50% of each quota's surplus, by scrap", guide);
            Assert.Equal(guide, Lobby.Type("rpg help"));
            Game.MeetQuota(400);
            // Once there is a budget, the next step names the cheapest purchase.
            Assert.Contains("NEXT STEP: Buy Climber 1 ($30) on the BODY tab", Lobby.Type("rpg guide"));
        }

        [Fact]
        public void TreeShowsTheLevelsAndWhatTheyOpen()
        {
            Game.HostReady();
            Game.MeetQuota(400);
            Lobby.Type("rpg buy strength");
            var tree = Lobby.Type("rpg tree");
            // Buying Strength 1 took $60 of the $200.
            Assert.StartsWith("SKILL TREE\nBudget $140   XP: 10\n", tree);
            Assert.Contains("\nSTRENGTH 1/5: 2 Iron Grip | 3 Packmule\n  4 Appraiser (+Packmule)\n", tree);
        }

        [Fact]
        public void ReportIsWrittenAnonymisedAndCopiedToTheClipboard()
        {
            Game.HostReady();
            GUIUtility.systemCopyBuffer = "";
            var page = Lobby.Type("rpg report");
            // The group is empty when the message is missing, and the next assertion checks it.
            var name = Regex.Match(page, @">> Bug report saved as BepInEx/(LethalRPG-report-[0-9_-]+\.txt) and copied to the clipboard\.").Groups[1].Value;
            Assert.StartsWith("BUG REPORT", page);
            var file = Path.Combine(BepInEx.Paths.BepInExRootPath, name);
            Assert.True(name != "" && File.Exists(file), page);
            var report = File.ReadAllText(file);
            Assert.Equal(report, GUIUtility.systemCopyBuffer);
            Assert.Contains("P1", report);
            // The report names players by slot only, so the host's in-game name must not appear.
            Assert.DoesNotContain("Captain", report);
        }

        [Fact]
        public void SelftestOnTheHostAloneEndsAtOnce()
        {
            Game.HostReady();
            var page = Lobby.Type("rpg selftest");
            // Alone on the host there is nobody to compare with, so the run finishes at 0.0 s with
            // one OK.
            Assert.Matches(@"^SELF-TEST \(host\)  run \d+, 0\.0 s\n1 player: 1 OK\n\nP1 Captain \(host\) +OK\n", page);
            Assert.Contains("Nobody else to compare with.", page);
            Assert.Matches(@"Self-test run \d+ \(terminal\): 1 OK", Game.Console);
        }

        [Fact]
        public void DebugCommandsGiveMoneyXpAndLevels()
        {
            Game.HostReady();
            Plugin.Cfg.DebugCommands.Value = true;
            Assert.StartsWith("DEBUG: added $500 to your budget.\n\nUPGRADES - BODY", Lobby.Type("rpg debug budget 500"));
            Assert.Equal(500, Me.Budget);
            Assert.StartsWith("DEBUG: added 100 XP.\n\nUPGRADES - UNIQUE SKILLS", Lobby.Type("rpg debug xp 100"));
            Assert.Equal(100, Me.Xp);
            Game.Terminal.groupCredits = 1000;
            // A $300 surplus takes half, $150, from the group credits, which go 1000 + 300 - 150,
            // while the budget grows from 500 to 650.
            Assert.StartsWith("DEBUG: sold $300 extra scrap. Surplus $300: $150 from the group credits", Lobby.Type("rpg debug payout 300"));
            Assert.Equal(1000 + 300 - 150, Game.Terminal.groupCredits);
            Assert.Equal(650, Me.Budget);
            // Two Stamina levels for P1 cost $50 + $75, which takes 650 to the 525 asserted below.
            Assert.StartsWith("DEBUG as P1: Stamina upgraded from level 0 to 2.", Lobby.Type("rpg debug as 1 buy stamina 2"));
            Assert.Equal(2, Me.GetLevel(UpgradeType.Stamina));
            Assert.StartsWith("Nobody is in slot P3.", Lobby.Type("rpg debug xp 5 3"));
            // "buy all" with debug on sets every level to max without charging, so the budget
            // stays at $525.
            Assert.StartsWith(">> DEBUG: all upgrades set to max level for free.", Lobby.Type("rpg buy all"));
            Assert.Equal(5, Me.GetLevel(UpgradeType.Stamina));
            Assert.Equal(1, Me.GetLevel(UpgradeType.CoilBreaker));
            Assert.Equal(525, Me.Budget);
            Assert.StartsWith("DEBUG: LethalRPG's end of a day (scrap, kill and survival XP): P1 +2 XP.", Lobby.Type("rpg debug endday"));
            // The end-of-day command's +2 XP on top of 100 gives the 102 shown.
            Assert.Contains("budget $525  XP 102", Lobby.Type("rpg debug crew"));
        }

        [Fact]
        public void DebugResetWipeAndRestoreWorkOnTheSave()
        {
            Game.HostReady();
            Plugin.Cfg.DebugCommands.Value = true;
            Lobby.Type("rpg debug xp 100");
            Lobby.Type("rpg debug budget 500");
            Lobby.Type("rpg buy stamina");
            Assert.StartsWith("DEBUG: simulated game over, all upgrades were reset.", Lobby.Type("rpg debug gameover"));
            // The game over clears the levels and the budget but keeps the 100 XP.
            Assert.Equal((0, 0, 100), (Me.GetLevel(UpgradeType.Stamina), Me.Budget, Me.Xp));
            Assert.StartsWith("DEBUG: restored the upgrades from ", Lobby.Type("rpg debug restore"));
            // The restore brings back the game over's backup: Stamina 1 and $500 - $50 = $450.
            Assert.Equal((1, 450), (Me.GetLevel(UpgradeType.Stamina), Me.Budget));
            Assert.StartsWith("DEBUG: run upgrades and budgets of all players were reset (XP and unique skills kept).", Lobby.Type("rpg debug reset"));
            Assert.Equal((0, 0, 100), (Me.GetLevel(UpgradeType.Stamina), Me.Budget, Me.Xp));
            Assert.StartsWith("DEBUG: everything wiped, including XP and unique skills of all players.", Lobby.Type("rpg debug wipe"));
            Assert.Equal(0, Me.Xp);
        }

        [Fact]
        public void DebugCommandsAreRefusedWithoutDebugCommands()
        {
            Game.HostReady();
            // The refusal is the whole page, with no tab appended.
            Assert.Equal("Debug commands are disabled. Enable 'DebugCommands' in the LethalRPG config.\n\n", Lobby.Type("rpg debug budget 500"));
            Assert.StartsWith("!! 'rpg buy all' needs DebugCommands enabled in the host's config.", Lobby.Type("rpg buy all"));
            Assert.StartsWith("Debug commands are disabled.", Lobby.Type("rpg debug wipe"));
            Assert.Equal((0, 0), (Me.Budget, Me.GetLevel(UpgradeType.Stamina)));
            Assert.DoesNotContain("Debug: rpg debug", Lobby.Type("rpg"));
        }

        [Fact]
        public void TheGamesOtherPageListsRpg()
        {
            Game.HostReady();
            var other = Lobby.Type("other");
            Assert.StartsWith("Other commands:\n\n>VIEW MONITOR", other);
            Assert.EndsWith("\n\n>RPG\nTo see and buy LethalRPG upgrades and skills.\n\n", other);
        }

        [Fact]
        public void AWordThatIsNotOursIsLeftToTheGame()
        {
            Game.HostReady();
            Assert.StartsWith("Welcome to the Company store.", Lobby.Type("store"));
            Assert.StartsWith("[There was no action supplied with the word.]", Lobby.Type("rpgs"));
            // Case is ignored for "rpg", but "rpgs" is a different word and goes to the game's own
            // parser.
            Assert.StartsWith("UPGRADES - BODY", Lobby.Type("RPG"));
        }

        [Fact]
        public void ACommandThatThrowsShowsTheErrorNodeAndCountsInTheCommandsGuard()
        {
            Game.HostReady();
            var harmony = new Harmony("tests.terminal");
            // The prefix throws before Reports.Stats runs, so "rpg stats" fails inside the command
            // guard.
            harmony.Patch(AccessTools.Method(typeof(Reports), nameof(Reports.Stats)), prefix: new HarmonyMethod(typeof(TerminalTests), nameof(Throw)));
            try
            {
                int before = Guard.Commands.Errors;
                Assert.Equal("!! LethalRPG error, see log (BepInEx/LogOutput.log).\n\n", Lobby.Type("rpg stats"));
                Assert.Equal(before + 1, Guard.Commands.Errors);
                Assert.Contains("Error in Commands (terminal, skill menu) (error " + (before + 1) + "): System.InvalidOperationException: broken page", Game.Console);
            }
            finally
            {
                // Unpatching in finally keeps the thrower from reaching later tests even when an
                // assertion fails.
                harmony.UnpatchAll("tests.terminal");
            }
            // The error count outlives the patch and is listed on the info page.
            Assert.Contains("\n\nErrors so far, still running: Commands (terminal, skill menu) 1x.\n", Lobby.Type("rpg info"));
        }

        /// <summary>
        /// A Harmony prefix that returns bool would decide whether the original runs; this one
        /// throws first.
        /// </summary>
        private static bool Throw() => throw new InvalidOperationException("broken page");

        /// <summary>
        /// Read again on every use, so each assertion sees the local player's current progress.
        /// </summary>
        private static PlayerProgress Me => Game.P(RpgState.LocalPlayer);
    }
}
