// Buying, refunds, builds, the quota payout and XP from play, on the host,
// driven through the terminal, the network messages and the game's own methods.
using System.Linq;
using GameNetcodeStuff;
using LethalRPG.Example;
using UnityEngine;
using Xunit;

namespace LethalRPG.Tests
{
    /// <summary>
    /// Tests the host's economy end to end: buying with budget, XP or group credits, refunds, saved
    /// builds and rebuys, the quota payout, and XP from kills, days and client messages. Each test
    /// calls Game.HostReady or Game.Join, changes Plugin.Cfg settings, then acts through the
    /// terminal (Lobby.Type), network messages (Game.Deliver) or the game's own round methods.
    /// Afterwards it reads the player records through Game.P, the team record and
    /// Game.Terminal.groupCredits. Sell and Enemy create the game-side inputs that a round's end
    /// and a kill read.
    /// </summary>
    public class EconomyTests
    {
        // ---- buying ----

        [Fact]
        public void BuyingOneNOrMaxLevelsAtTheTerminalSpendsTheBudget()
        {
            var host = Game.HostReady();
            RpgServer.GiveBudget(host, 500);

            // Budget 500: level 1 costs $50, leaving 450. Buying two more levels spends 187,
            // leaving 263 before the max request.
            Assert.Contains("Stamina upgraded to level 1 for $50.", Lobby.Type("rpg buy stamina"));
            Assert.Contains("Stamina upgraded from level 1 to 3.", Lobby.Type("rpg buy stamina 2"));
            // $169 for level 4 leaves $94, which does not pay the $253 of level 5.
            Assert.Contains("Stamina upgraded from level 3 to 4. Stopped: Not enough budget. Stamina costs $253, you have $94.",
                Lobby.Type("rpg buy stamina max"));
            // Three purchases bought four levels. BuildOrder keeps one entry per level, in buying
            // order.
            Assert.Equal(4, Game.P(host).GetLevel(UpgradeType.Stamina));
            Assert.Equal(94, Game.P(host).Budget);
            Assert.Equal(["stamina", "stamina", "stamina", "stamina"], Game.P(host).BuildOrder);
        }

        [Fact]
        public void GroupCreditsPayASplitPriceAndTakeTheRefund()
        {
            var host = Game.HostReady();
            // A second player makes the split price half of the $50.
            Game.Join(1);
            Plugin.Cfg.Currency.Value = CurrencyMode.GroupCredits;
            Plugin.Cfg.SplitUpgradePrices.Value = true;
            Game.Terminal.groupCredits = 100;

            Assert.Contains("Stamina upgraded to level 1 for $25 (1/2 of $50).", Lobby.Type("rpg buy stamina"));
            Assert.Equal(75, Game.Terminal.groupCredits);
            Assert.Equal(0, Game.P(host).Budget);
            // Half of the $25 paid goes back to the group credits, not into a budget.
            Assert.Contains("All upgrades reset. Refunded $12 and 0 XP.", Lobby.Type("rpg refund confirm"));
            // Half of $25 is 12.5, which becomes $12, so the credits go from 75 to 87.
            Assert.Equal(87, Game.Terminal.groupCredits);
            Assert.Equal(0, Game.P(host).Budget);
        }

        [Fact]
        public void UniqueSkillsArePaidWithXpOrWithMoneyAsTheHostSays()
        {
            var host = Game.HostReady();
            Plugin.Cfg.RequirePrerequisites.Value = false;
            RpgServer.AddXp(host, 20, XpSource.Debug);
            RpgServer.GiveBudget(host, 200);

            Assert.Contains("Wristwatch learned for 15 XP.", Lobby.Type("rpg buy wristwatch"));
            // The 15 XP came out of 20 and left the budget at 200.
            Assert.Equal((5, 200), (Game.P(host).Xp, Game.P(host).Budget));

            Plugin.Cfg.UniqueCurrency.Value = UniqueSkillCurrency.Money;
            // With money as the unique currency, the same kind of skill takes $150 from the budget
            // instead.
            Assert.Contains("Compass learned for $150.", Lobby.Type("rpg buy compass"));
            Assert.Equal((5, 50), (Game.P(host).Xp, Game.P(host).Budget));
            Assert.Equal(1, Game.P(host).GetLevel(UpgradeType.Compass));
            // A skill paid with money is saved with the game at once.
            Assert.Contains("compass", SaveFiles.Read(GameNetworkManager.Instance.currentSaveFileName, RpgServer.SaveKey));
        }

        [Fact]
        public void BuyRefusesWhatTheShipDoesNotAllow()
        {
            var host = Game.HostReady();
            RpgServer.GiveBudget(host, 1000);
            RpgServer.AddXp(host, 100, XpSource.Debug);
            // Setting finds the config entry by section and key. Switching Climber off must make
            // the buy command refuse it.
            Setting("1. Body: Climber", "Enabled").BoxedValue = false;
            // Buying Jump to max spends $40, $60 and $90, which the last assertion subtracts.
            Lobby.Type("rpg buy jump max");

            Assert.Contains("!! Climber is disabled on this ship.", Lobby.Type("rpg buy climber"));
            Assert.Contains("!! Jump is already at max level.", Lobby.Type("rpg buy jump"));
            // Prerequisites stay on here, so Wristwatch is refused without Electrician.
            Assert.Contains("!! Wristwatch needs Electrician 1 first.", Lobby.Type("rpg buy wristwatch"));
            Assert.Equal(0, Game.P(host).GetLevel(UpgradeType.Climber));
            Assert.Equal(0, Game.P(host).GetLevel(UpgradeType.Wristwatch));
            Assert.Equal((1000 - 40 - 60 - 90, 100), (Game.P(host).Budget, Game.P(host).Xp));
        }

        [Fact]
        public void BuyRefusesWhatCannotBePaid()
        {
            var host = Game.HostReady();
            Plugin.Cfg.RequirePrerequisites.Value = false;
            RpgServer.GiveBudget(host, 49);
            RpgServer.AddXp(host, 14, XpSource.Debug);

            // Every resource is exactly one short: $49 against $50 and 14 XP against 15, and later
            // 49 credits against $50.
            Assert.Contains("!! Not enough budget. Stamina costs $50, you have $49.", Lobby.Type("rpg buy stamina"));
            Assert.Contains("!! Not enough XP. Wristwatch costs 15 XP, you have 14 XP.", Lobby.Type("rpg buy wristwatch"));
            Plugin.Cfg.Currency.Value = CurrencyMode.GroupCredits;
            Game.Terminal.groupCredits = 49;
            Assert.Contains("!! Not enough credits. Stamina costs $50, the crew has $49.", Lobby.Type("rpg buy stamina"));
            Assert.Equal((49, 14, 49), (Game.P(host).Budget, Game.P(host).Xp, Game.Terminal.groupCredits));
            Assert.Equal(0, Game.P(host).GetLevel(UpgradeType.Stamina) + Game.P(host).GetLevel(UpgradeType.Wristwatch));
        }

        [Fact]
        public void BuyRefusesWhileTheTimeIsWrong()
        {
            var host = Game.HostReady();
            Plugin.Cfg.RequirePrerequisites.Value = false;

            // A client whose profile has not arrived cannot learn a skill yet.
            var client = Game.Connect(1);
            RpgServer.AddXp(client, 50, XpSource.Debug);
            Game.Deliver(RpgNetwork.MsgBuy, 1, "wristwatch");
            // The first character of a buy result is the outcome flag: "0" on failure, "1" on
            // success, as in the save-scope refund test.
            Assert.Equal("0Your skills are still loading. Try again in a moment.", Game.TextsTo(1, RpgNetwork.MsgBuyResult).Last());
            Assert.Equal(0, Game.P(client).GetLevel(UpgradeType.Wristwatch));

            // Someone else at the terminal: credits are not spent from the skill menu.
            Plugin.Cfg.Currency.Value = CurrencyMode.GroupCredits;
            Game.Terminal.groupCredits = 500;
            // The terminal is marked in use and the client is inside its interact trigger, so a
            // purchase from the menu must not touch the credits.
            Game.Terminal.placeableObject.inUse = true;
            client.inSpecialInteractAnimation = true;
            client.currentTriggerInAnimationWith = Game.Terminal.GetComponent<InteractTrigger>();
            RpgClient.Submit(host, "stamina", false, out var ok, out var message);
            Assert.False(ok);
            Assert.Equal("Someone is using the terminal. Buy there or wait a moment.", message);
            Assert.Equal(500, Game.Terminal.groupCredits);

            // Skills paid with money are only sold in orbit.
            Plugin.Cfg.UniqueCurrency.Value = UniqueSkillCurrency.Money;
            // Starting the round leaves orbit, where skills paid with money are refused.
            StartOfRound.Instance.StartGame();
            Assert.Contains("!! Skills paid with money can only be learned in orbit.", Lobby.Type("rpg buy compass"));
            Assert.Equal((500, 0), (Game.Terminal.groupCredits, Game.P(host).GetLevel(UpgradeType.Compass)));
        }

        // ---- refunds ----

        [Fact]
        public void RefundGivesBackTheRefundPercentOfWhatWasPaid()
        {
            var host = Game.HostReady();
            Plugin.Cfg.RequirePrerequisites.Value = false;
            Plugin.Cfg.RefundPercent.Value = 80;
            RpgServer.GiveBudget(host, 200);
            RpgServer.AddXp(host, 20, XpSource.Debug);
            // Stamina 1 and 2 cost 50 + 75, leaving 75 of 200. Wristwatch then leaves 5 of 20 XP.
            Lobby.Type("rpg buy stamina 2");
            Lobby.Type("rpg buy wristwatch");
            Assert.Equal((75, 5), (Game.P(host).Budget, Game.P(host).Xp));

            // Plain 'rpg refund' only previews, which is why the level is still 2 afterwards.
            Assert.Contains("$100 and 12 XP.", Lobby.Type("rpg refund"));
            Assert.Equal(2, Game.P(host).GetLevel(UpgradeType.Stamina));
            // At 80 percent, $125 gives $100 and 15 XP gives 12, so the player ends with 175 and
            // 17.
            Assert.Contains("All upgrades reset. Refunded $100 and 12 XP.", Lobby.Type("rpg refund confirm"));
            Assert.Equal((175, 17), (Game.P(host).Budget, Game.P(host).Xp));
            Assert.Equal(0, Game.P(host).GetLevel(UpgradeType.Stamina) + Game.P(host).GetLevel(UpgradeType.Wristwatch));
            Assert.Equal((0, 0), (Game.P(host).SpentMoney, Game.P(host).SpentXp));
            Assert.Contains("!! You have no upgrades to refund.", Lobby.Type("rpg refund confirm"));
        }

        [Fact]
        public void ATeamRefundGivesBackOnlyTheOwnSkills()
        {
            var host = Game.HostReady();
            Plugin.Cfg.RequirePrerequisites.Value = false;
            Plugin.Cfg.Ownership.Value = UpgradeOwnership.Team;
            RpgServer.GiveBudget(host, 100);
            RpgServer.AddXp(host, 20, XpSource.Debug);
            Assert.Contains("Stamina upgraded to level 1 for the whole crew for $50.", Lobby.Type("rpg buy stamina"));
            Lobby.Type("rpg buy wristwatch");

            // Only the Wristwatch is refunded: 15 XP at half gives 7, so 20 - 15 + 7 = 12. The
            // team's Stamina level and budget stay.
            Assert.Contains("Your skills were reset. Refunded 7 XP. Team upgrades stay.", Lobby.Type("rpg refund confirm"));
            Assert.Equal((1, 50), (RpgState.Data.Team.GetLevel(UpgradeType.Stamina), RpgState.Data.Team.Budget));
            Assert.Equal((0, 12), (Game.P(host).GetLevel(UpgradeType.Wristwatch), Game.P(host).Xp));
        }

        [Fact]
        public void ASaveScopeRefundKeepsTheSkillsThatComeFromTheProfile()
        {
            Game.Host();
            Plugin.Cfg.ProgressScope.Value = ProgressScope.Save;
            Plugin.Cfg.SaveScopedSkills.Value = SaveScopedSkills.Unique;
            Plugin.Cfg.RequirePrerequisites.Value = false;
            Game.HostReady(fresh: false);
            // HunterSense arrives with the profile, so the refund must keep it.
            var client = Game.Join(1, new PlayerProfile { UniqueSkills = { ["huntersense"] = 1 } });
            Assert.Equal(1, Game.P(client).GetLevel(UpgradeType.HunterSense));
            RpgServer.AddXp(client, 20, XpSource.Debug);
            Game.Deliver(RpgNetwork.MsgBuy, 1, "wristwatch");

            // "*refund" is the request body for a refund. As above, 20 - 15 + 7 leaves 12 XP.
            Game.Deliver(RpgNetwork.MsgBuy, 1, "*refund");
            Assert.StartsWith("1All upgrades and the skills of this save reset. Refunded $0 and 7 XP.", Game.TextsTo(1, RpgNetwork.MsgBuyResult).Last());
            Assert.Equal((0, 1, 12), (Game.P(client).GetLevel(UpgradeType.Wristwatch), Game.P(client).GetLevel(UpgradeType.HunterSense), Game.P(client).Xp));
        }

        // ---- builds ----

        [Fact]
        public void RebuyStopsAtTheFirstStepItCannotPay()
        {
            var host = Game.HostReady();
            // With 0 percent back, the refund empties the budget spent on the build, so the rebuy
            // starts from $0.
            Plugin.Cfg.RefundPercent.Value = 0;
            RpgServer.GiveBudget(host, 140);
            Lobby.Type("rpg buy stamina");
            Lobby.Type("rpg buy agility");
            Lobby.Type("rpg buy climber");
            Assert.Contains("Build saved: Stamina 1, Agility 1, Climber 1.", Lobby.Type("rpg build save"));
            Lobby.Type("rpg refund confirm");

            // $85: Stamina at $50 leaves $35, which is short of Agility's $60.
            RpgServer.GiveBudget(host, 85);
            // Climber ($30) would fit the $35 left, but the build stops at Agility ($60).
            Assert.Contains("Rebuilt: Stamina +1. Next: Not enough budget. Agility costs $60, you have $35.", Lobby.Type("rpg rebuy"));
            Assert.Equal((1, 0, 0), (Game.P(host).GetLevel(UpgradeType.Stamina), Game.P(host).GetLevel(UpgradeType.Agility), Game.P(host).GetLevel(UpgradeType.Climber)));
            Assert.Equal(35, Game.P(host).Budget);
        }

        [Fact]
        public void AutoRebuyBuysTheSavedBuildWhenAPayoutArrives()
        {
            var host = Game.HostReady();
            Plugin.Cfg.RefundPercent.Value = 0;
            RpgServer.GiveBudget(host, 125);
            Lobby.Type("rpg buy stamina 2");
            Lobby.Type("rpg build save");
            Lobby.Type("rpg refund confirm");
            // With auto rebuy on, the saved build is bought as soon as money arrives.
            Assert.Contains("Auto rebuy is on", Lobby.Type("rpg rebuy auto"));

            // The last day of the quota ends with $300 above it.
            Game.Terminal.groupCredits = 1000;
            StartOfRound.Instance.StartGame();
            TimeOfDay.Instance.daysUntilDeadline = 0;
            TimeOfDay.Instance.quotaFulfilled = TimeOfDay.Instance.profitQuota + 300;
            StartOfRound.Instance.EndOfGame();
            Assert.Equal(2, Game.P(host).GetLevel(UpgradeType.Stamina));
            // Half of the $300 surplus, $150, comes from the credits (1000 to 850). Rebuying
            // Stamina 1 and 2 for $125 leaves $25.
            Assert.Equal(150 - 125, Game.P(host).Budget);
            Assert.Equal(850, Game.Terminal.groupCredits);
            // The rebuy notice appears in the tip after 110 frames.
            Engine.Run(110);
            Assert.Contains("Rebuilt: Stamina +2.", Lobby.Tip());
        }

        // ---- the quota payout ----

        [Fact]
        public void TheQuotaSurplusIsSplitByContribution()
        {
            var host = Game.HostReady();
            var client = Game.Join(1);
            Game.Terminal.groupCredits = 1000;
            StartOfRound.Instance.StartGame();
            Sell(host, 300);
            Sell(client, 100);

            // Of the $800 surplus, half ($400) is split 300:100 and taken from the credits, 1000
            // to 600.
            Game.MeetQuota(800, sold: false);
            // Half of the $800 surplus, split 3:1, out of the group credits.
            Assert.Equal((300, 100), (Game.P(host).Budget, Game.P(client).Budget));
            Assert.Equal(600, Game.Terminal.groupCredits);
            // Scrap XP (2 per $100) and the quota's 10 XP.
            Assert.Equal((6 + 10, 2 + 10), (Game.P(host).Xp, Game.P(client).Xp));
            // Contributions return to zero once the payout has used them.
            Assert.Equal((0, 0), (Game.P(host).Contribution, Game.P(client).Contribution));
        }

        [Fact]
        public void EachRoundCountsTheProfitSinceTheGameResetItsStats()
        {
            var host = Game.HostReady();
            StartOfRound.Instance.StartGame();
            // The first round's $300 is counted when it ends, before the game resets its stats.
            Sell(host, 300);
            StartOfRound.Instance.EndOfGame();
            StartOfRound.Instance.StartGame();
            Sell(host, 100);

            StartOfRound.Instance.EndOfGame();
            // The game's stats start again at zero each round, so the $100 is new profit, not a $200 loss.
            Assert.Equal(400, Game.P(host).Contribution);
        }

        /// <summary>
        /// The surplus is 400 and half is paid out. Even: 100 each out of 200 taken, 1000 to 800.
        /// FullShareEach: 200 each, yet the credits still lose only 200. Credits 50: 25 each and
        /// the credits reach 0. Without credits: 100 each and the 50 stay. Team: 200 goes to the
        /// team budget.
        /// </summary>
        [Theory]
        [InlineData(ShareSplit.Even, UpgradeOwnership.Individual, true, 1000, 100, 100, 0, 800)]
        [InlineData(ShareSplit.FullShareEach, UpgradeOwnership.Individual, true, 1000, 200, 200, 0, 800)]
        [InlineData(ShareSplit.Even, UpgradeOwnership.Individual, true, 50, 25, 25, 0, 0)]
        [InlineData(ShareSplit.Even, UpgradeOwnership.Individual, false, 50, 100, 100, 0, 50)]
        [InlineData(ShareSplit.ByContribution, UpgradeOwnership.Team, true, 1000, 0, 0, 200, 800)]
        public void TheSurplusGoesWhereTheSettingsSay(ShareSplit split, UpgradeOwnership ownership, bool fromCredits, int credits,
            int hostShare, int clientShare, int team, int creditsLeft)
        {
            var host = Game.HostReady();
            var client = Game.Join(1);
            Plugin.Cfg.Split.Value = split;
            Plugin.Cfg.Ownership.Value = ownership;
            Plugin.Cfg.TakeShareFromGroupCredits.Value = fromCredits;
            Game.Terminal.groupCredits = credits;
            StartOfRound.Instance.StartGame();
            Sell(host, 300);
            Sell(client, 100);

            Game.MeetQuota(400, sold: false);
            Assert.Equal((hostShare, clientShare, team), (Game.P(host).Budget, Game.P(client).Budget, RpgState.Data.Team.Budget));
            Assert.Equal(creditsLeft, Game.Terminal.groupCredits);
        }

        // ---- XP from play ----

        [Fact]
        public void AKillGivesXpToTheLastHitterOnly()
        {
            var host = Game.HostReady();
            var client = Game.Join(1);
            StartOfRound.Instance.StartGame();
            var enemy = Enemy(power: 3);

            // The client hits first; 20 frames later the host lands the killing blow.
            enemy.HitEnemy(1, client);
            Engine.Run(20);
            enemy.HitEnemy(2, host);
            Assert.True(enemy.isEnemyDead);
            Assert.Equal(0, Game.P(host).Xp);
            // XP is granted only after 25 more frames, not at the kill itself.
            Engine.Run(25);
            // XpPerKill 2 times the power level 3, once the kill has settled.
            Assert.Equal((6, 0), (Game.P(host).Xp, Game.P(client).Xp));
            Assert.Contains("+6 XP", Game.Line("LethalRPG Status"));
        }

        [Fact]
        public void KillsAfterAStaleHitOrOfADaytimeEnemyGiveNoXp()
        {
            var host = Game.HostReady();
            StartOfRound.Instance.StartGame();
            var stale = Enemy(power: 3);
            stale.HitEnemy(1, host);
            // 205 frames between hit and kill make the host's hit too old to count.
            Engine.Run(205);
            stale.KillEnemy();

            var daytime = Enemy(power: 3);
            // Marking the type as a daytime enemy must leave even a fresh hit without XP.
            daytime.enemyType.isDaytimeEnemy = true;
            daytime.HitEnemy(3, host);

            Engine.Run(25);
            Assert.Equal(0, Game.P(host).Xp);
        }

        [Fact]
        public void ADayGivesScrapSurvivalAndRankXpTimesTheGainFactorAndReportsIt()
        {
            var host = Game.HostReady();
            var client = Game.Join(1);
            Plugin.Cfg.Difficulty.Value = Difficulty.Easy;
            StartOfRound.Instance.StartGame();
            Sell(host, 200);
            Sell(client, 200);
            // Dying costs the client its survival and rank XP, not its scrap XP.
            client.isPlayerDead = true;

            StartOfRound.Instance.EndOfGame();
            // Easy: 1.5 times scrap 4, survival 2 and the game's rank 10.
            Assert.Equal(6 + 3 + 15, Game.P(host).Xp);
            // The dead client gets only its scrap XP.
            Assert.Equal(6, Game.P(client).Xp);
            Engine.Run(110);
            Assert.Contains("+24 XP (rank 15, scrap 6, survived 3)", Lobby.Tip());
        }

        [Fact]
        public void RankXpFromAClientCountsOncePerDayAndAtMostAHundred()
        {
            Game.HostReady();
            var client = Game.Join(1);
            Game.Deliver(RpgNetwork.MsgXp, 1, "250");
            // The first 250 is capped to 100. The second report on the same day is ignored, so the
            // total stays 100.
            Game.Deliver(RpgNetwork.MsgXp, 1, "10");
            Assert.Equal(100, Game.P(client).Xp);
        }

        [Fact]
        public void XpEarnedBeforeTheProfileArrivesIsAddedOnTopOfIt()
        {
            Game.HostReady();
            var client = Game.Connect(1);
            StartOfRound.Instance.StartGame();
            // $500 sold gives 10 scrap XP while no profile exists. PendingXp records those 10 so
            // they can be added when the profile arrives.
            Sell(client, 500);
            StartOfRound.Instance.EndOfGame();
            Assert.Equal((10, 10), (Game.P(client).Xp, Game.P(client).PendingXp));

            Game.Deliver(RpgNetwork.MsgProfile, 1, RpgJson.ToWire(new PlayerProfile { Xp = 40 }));
            // The profile's 40 plus the pending 10 gives 50, and pending drops to 0.
            Assert.Equal((50, 0), (Game.P(client).Xp, Game.P(client).PendingXp));
            Assert.True(Game.P(client).ProfileLoaded);
        }

        // ---- helpers ----

        private static BepInEx.Configuration.ConfigEntryBase Setting(string section, string key) =>
            Lobby.Plugin.Config.First(e => e.Key.Section == section && e.Key.Key == key).Value;

        /// <summary>Scrap the player sold today, as the game's end-of-round stats count it.</summary>
        private static void Sell(PlayerControllerB player, int value)
        {
            var round = StartOfRound.Instance;
            // Adds to the stats slot at the player's index in allPlayerScripts, the profit that
            // the end of a round and the payout read.
            round.gameStats.allPlayerStats[System.Array.IndexOf(round.allPlayerScripts, player)].profitable += value;
        }

        private static EnemyAI Enemy(float power)
        {
            // A bare enemy with a fresh EnemyType; only its name and power level are set, and kill
            // XP scales with that power.
            var enemy = new GameObject("Enemy").AddComponent<EnemyAI>();
            enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemy.enemyType.enemyName = "Hoarding bug";
            enemy.enemyType.PowerLevel = power;
            return enemy;
        }
    }
}
