// Host and client in one lobby (issue 6, jobs N2-N5, and issue 3's state sending): the host's side
// with a simulated client (AddRemoteClient, Deliver), the client's side in a socketless client lobby
// that is handed the host's messages.
using System.Collections.Generic;
using System.Linq;
using LethalRPG.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LethalRPG.Tests
{
    public class NetworkTests
    {
        private const ulong Client = 1;
        private const string HelloWithGzip = Game.PlainHello + " gzip=1";

        [Fact]
        public void HostAnswersAHelloWithItsVersionThenItsFullState()
        {
            Game.HostReady();
            Game.Connect(Client, HelloWithGzip);
            Game.Connect(2, Game.PlainHello);

            var sent = Game.SentTo(Client);
            Assert.Equal([RpgNetwork.MsgSync, RpgNetwork.MsgState], sent.Select(m => m.Name));
            Assert.Equal("{\"Version\":\"0.10.0\",\"Protocol\":4,\"Build\":\"9a70785\"}", sent[0].Text);
            Assert.True(RpgNetwork.IsPacked(sent[1].Text));
            var state = State(sent[1].Text);
            Assert.Equal(1, state.Seq);
            Assert.NotNull(state.Settings);
            Assert.False(RpgNetwork.IsPacked(Game.SentTo(2)[1].Text));

            int log = Game.Console.Length;
            Game.Deliver(RpgNetwork.MsgStateAck, Client, "1 ok");
            Assert.Contains("State #1 confirmed by P2", Game.Console[log..]);
        }

        [Fact]
        public void AClientsInventoryModTurnsTheInventoryUpgradeOffUntilItLeaves()
        {
            Game.HostReady();
            Game.Connect(Client, HelloWithGzip + " inventory=ReservedItemSlotCore");

            var sent = Game.SentTo(Client);
            Assert.Equal("LethalRPG\nSomeone in this lobby has ReservedItemSlotCore, which manages inventory slots itself. "
                + "The Inventory upgrade is off for everyone until they leave.", sent.Single(m => m.Name == RpgNetwork.MsgNotice).Text);
            Assert.Equal("ReservedItemSlotCore", State(sent.Single(m => m.Name == RpgNetwork.MsgState).Text).Settings.InventoryBlockedBy);
            Assert.StartsWith("!! Inventory is disabled: ReservedItemSlotCore manages slots.", Lobby.Type("rpg buy inventory"));
            NetworkManager.Singleton.RemoveRemoteClient(Client);
            Assert.StartsWith("!! Not enough budget. Inventory costs $150", Lobby.Type("rpg buy inventory"));
        }

        [Fact]
        public void ClientSaysHelloUntilAnsweredThenTakesTheHostsSettingsAndData()
        {
            Game.Host();
            Plugin.Cfg.Currency.Value = CurrencyMode.GroupCredits;
            NetworkManager.Singleton.AddRemoteClient(Client);
            RpgState.GetOrCreateProgress(RpgState.PlayerForClient(Client)).SetLevel(UpgradeType.Stamina, 2);
            Game.Deliver(RpgNetwork.MsgRequestSync, Client, HelloWithGzip);
            var answer = Game.SentTo(Client);
            try
            {
                Game.JoinAsClient();
                Assert.Equal([HelloWithGzip], Game.ToHost(RpgNetwork.MsgRequestSync));
                Engine.Run(101);
                Assert.Equal(2, Game.ToHost(RpgNetwork.MsgRequestSync).Count);

                foreach (var (name, text) in answer) Game.Deliver(name, NetworkManager.ServerClientId, text);
                Assert.Equal(["1 ok"], Game.ToHost(RpgNetwork.MsgStateAck));
                Engine.Run(200);
                Assert.Equal(2, Game.ToHost(RpgNetwork.MsgRequestSync).Count);
                var screen = Lobby.Type("rpg");
                Assert.Contains("Credits $", screen);
                Assert.Contains("* Stamina      Lv 2/5", screen);
            }
            finally
            {
                Game.Host();
            }
        }

        [Fact]
        public void ClientStopsSayingHelloToAHostWithoutLethalRPG()
        {
            try
            {
                Game.JoinAsClient();
                int log = Game.Console.Length;
                Engine.Run(720);
                Assert.Equal(7, Game.ToHost(RpgNetwork.MsgRequestSync).Count);
                Assert.Contains("The host did not answer LethalRPG's hello (7 times in 30 s)", Game.Console[log..]);
            }
            finally
            {
                Game.Host();
            }
        }

        [Fact]
        public void HostCarriesOutAClientsBuyAndTheClientsTerminalShowsItsAnswer()
        {
            Game.HostReady();
            Plugin.Cfg.Currency.Value = CurrencyMode.GroupCredits;
            Game.Terminal.groupCredits = 500;
            Game.Connect(Client, HelloWithGzip);
            Game.Deliver(RpgNetwork.MsgStateAck, Client, "1 ok");
            var first = Game.SentTo(Client);
            Game.Sent.Clear();
            Game.Deliver(RpgNetwork.MsgBuy, Client, "t:stamina");

            var answer = Game.SentTo(Client);
            Assert.Equal([RpgNetwork.MsgState, RpgNetwork.MsgBuyResult], answer.Select(m => m.Name));
            Assert.Equal(1, State(answer[0].Text).Data.Players["lan:Player #1"].GetLevel(UpgradeType.Stamina));
            Assert.Equal("1Stamina upgraded to level 1 for $50.", answer[1].Text);
            Assert.Equal(450, Game.Terminal.groupCredits);
            try
            {
                Game.JoinAsClient();
                foreach (var (name, text) in first) Game.Deliver(name, NetworkManager.ServerClientId, text);
                Assert.StartsWith("Sending purchase request for Stamina...", Lobby.Type("rpg buy stamina"));
                Assert.Equal(["t:stamina"], Game.ToHost(RpgNetwork.MsgBuy));
                foreach (var (name, text) in answer) Game.Deliver(name, NetworkManager.ServerClientId, text);
                var screen = Lobby.Screen();
                Assert.Contains("Stamina upgraded to level 1 for $50.", screen);
                Assert.Contains("* Stamina      Lv 1/5", screen);
            }
            finally
            {
                Game.Host();
            }
        }

        [Fact]
        public void HostSendsEachChangeAndTheSettingsOnlyWhenTheClientsRevisionIsOlder()
        {
            Game.HostReady();
            Game.Connect(Client, HelloWithGzip);
            Game.Deliver(RpgNetwork.MsgStateAck, Client, "1 ok");
            Game.Terminal.groupCredits = 500;
            Plugin.Cfg.Currency.Value = CurrencyMode.GroupCredits;
            Engine.Frame();
            Lobby.Type("rpg buy stamina");
            Engine.Frame();

            var states = Game.SentTo(Client).Where(m => m.Name == RpgNetwork.MsgState).Select(m => State(m.Text)).ToList();
            Assert.Equal([1, 2, 3], states.Select(s => s.Seq));
            Assert.Equal(CurrencyMode.GroupCredits, states[1].Settings.Currency);
            Assert.Null(states[2].Settings);
            Assert.Equal(1, states[2].Data.Players["lan:Captain"].GetLevel(UpgradeType.Stamina));
        }

        [Fact]
        public void AnUnansweredStateGoesTwiceMoreThenTheClientsRequestsAreRefused()
        {
            Game.HostReady();
            Game.Connect(Client, HelloWithGzip);
            int log = Game.Console.Length;
            Engine.Run(101);
            Assert.Equal([1, 2], StateSeqs());
            Engine.Run(101);
            Assert.Equal([1, 2, 3], StateSeqs());
            Engine.Run(101);
            Assert.Equal([1, 2, 3], StateSeqs());
            Assert.Contains("did not confirm LethalRPG's state #3, also not after it went again 2 times", Game.Console[log..]);

            Game.Deliver(RpgNetwork.MsgBuy, Client, "t:stamina");
            Assert.Equal("0" + RpgNetwork.NotDeliveredText, Game.SentTo(Client).Last().Text);
            Game.Deliver(RpgNetwork.MsgStateAck, Client, "3 ok");
            Game.Deliver(RpgNetwork.MsgBuy, Client, "t:stamina");
            Assert.StartsWith("0Not enough", Game.SentTo(Client).Last().Text);
        }

        [Fact]
        public void AStateOverTheSizeLimitIsNotSentAndTheClientsRequestsAreRefused()
        {
            Game.HostReady();
            NetworkManager.Singleton.AddRemoteClient(Client);
            var player = RpgState.PlayerForClient(Client);
            player.playerUsername = new string('x', 200000);
            RpgState.GetOrCreateProgress(player);
            int log = Game.Console.Length;
            Game.Deliver(RpgNetwork.MsgRequestSync, Client, Game.PlainHello);

            Assert.Equal([RpgNetwork.MsgSync], Game.SentTo(Client).Select(m => m.Name));
            Assert.Contains("State too large to send", Game.Console[log..]);
            Engine.Run(120);
            Assert.DoesNotContain(Game.SentTo(Client), m => m.Name == RpgNetwork.MsgState);
            Game.Deliver(RpgNetwork.MsgBuy, Client, "t:stamina");
            Assert.Equal("0" + RpgNetwork.NotDeliveredText, Game.SentTo(Client).Last().Text);
        }

        [Fact]
        public void AnIncompatibleClientGetsNoStateItsNoticeAndARefusal()
        {
            Game.HostReady();
            Game.Connect(Client, "0.9.0 protocol=3 build=abc1234");
            Engine.Run(40);

            var sent = Game.SentTo(Client).Where(m => m.Name != RpgNetwork.MsgHealth).ToList();
            Assert.Equal([RpgNetwork.MsgSync, RpgNetwork.MsgNotice], sent.Select(m => m.Name));
            Assert.Equal("LethalRPG version\nThe host uses LethalRPG 0.10.0, you have LethalRPG 0.9.0. These versions do not work together: "
                + "LethalRPG is off for you in this lobby; nothing you earn here is saved. Everyone needs LethalRPG 0.10.x.", sent[1].Text);
            Game.Deliver(RpgNetwork.MsgBuy, Client, "t:stamina");
            Assert.Equal("0LethalRPG is off for you in this lobby: your version does not work with the host's 0.10.0, so nothing was changed. "
                + "Everyone needs LethalRPG 0.10.x.", Game.SentTo(Client).Last().Text);
        }

        [Fact]
        public void AClientOfAnIncompatibleHostShowsItsNoticeRejectsItsStateAndSendsNoRequest()
        {
            try
            {
                Game.JoinAsClient();
                Game.Deliver(RpgNetwork.MsgSync, NetworkManager.ServerClientId, "{\"Version\":\"0.9.0\",\"Protocol\":3,\"Build\":\"abc1234\"}");
                Game.Deliver(RpgNetwork.MsgState, NetworkManager.ServerClientId, RpgNetwork.EncodeState("{}", false));
                Assert.Equal(["0 rejected the host's version does not work with 0.10.0"], Game.ToHost(RpgNetwork.MsgStateAck));
                Assert.StartsWith("!! The host uses LethalRPG 0.9.0, which does not work with your 0.10.0: nothing was changed. "
                    + "Everyone needs LethalRPG 0.10.x.", Lobby.Type("rpg buy stamina"));
                Assert.Empty(Game.ToHost(RpgNetwork.MsgBuy));
                Engine.Run(170);
                Assert.Equal("LethalRPG version: The host uses LethalRPG 0.9.0, you have 0.10.0. These versions do not work together: "
                    + "LethalRPG is off for you in this lobby; nothing you earn here is saved. Everyone needs LethalRPG 0.10.x.", Lobby.Tip());
            }
            finally
            {
                Game.Host();
            }
        }

        [Fact]
        public void HostAppliesAClientsHealthAndPassesItOn()
        {
            Game.HostReady();
            Game.Connect(Client, HelloWithGzip);
            NetworkManager.Singleton.AddRemoteClient(2);
            Game.Deliver(RpgNetwork.MsgHealth, Client, "35");

            Assert.Equal(35, RpgState.PlayerForClient(Client).health);
            Assert.Equal("1:35", Game.SentTo(2).Single(m => m.Name == RpgNetwork.MsgHealth).Text);
        }

        [Fact]
        public void ClientShowsTheHostsNoticesAndOthersHealthButKeepsItsOwn()
        {
            try
            {
                Game.JoinAsClient();
                Game.Deliver(RpgNetwork.MsgNotice, NetworkManager.ServerClientId, "Progress on this ship\nSkills stay with this save.");
                Game.Deliver(RpgNetwork.MsgHealth, NetworkManager.ServerClientId, "0:20");
                Game.Deliver(RpgNetwork.MsgHealth, NetworkManager.ServerClientId, "1:5");
                Engine.Run(170);

                Assert.Equal("Progress on this ship: Skills stay with this save.", Lobby.Tip());
                Assert.Equal(20, StartOfRound.Instance.allPlayerScripts[0].health);
                Assert.Equal(100, StartOfRound.Instance.localPlayerController.health);
            }
            finally
            {
                Game.Host();
            }
        }

        private static List<int> StateSeqs() => Game.SentTo(Client).Where(m => m.Name == RpgNetwork.MsgState).Select(m => State(m.Text).Seq).ToList();

        private static StatePayload State(string wire) => RpgJson.FromWire<StatePayload>(RpgNetwork.DecodeState(wire));
    }
}
