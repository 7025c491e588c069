// Host and client in one lobby (issue 6, jobs N2-N5, and issue 3's state sending): the host's side
// with a simulated client (AddRemoteClient, Deliver), the client's side in a socketless client lobby
// that is handed the host's messages.
using System.Collections.Generic;
using System.Linq;
using LethalRPG.Example;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LethalRPG.Tests
{
    public class NetworkTests
    {
        private const ulong Client = 1;
        private const string HelloWithGzip = "0.10.0 protocol=4 build=9a70785 gzip=1";
        private const string HelloPlain = "0.10.0 protocol=4 build=9a70785";

        [Fact]
        public void HostAnswersAHelloWithItsVersionThenItsFullState()
        {
            Host();
            Joins(Client, HelloWithGzip);
            Joins(2, HelloPlain);

            var sent = SentTo(Client);
            Assert.Equal([RpgNetwork.MsgSync, RpgNetwork.MsgState], sent.Select(m => m.Name));
            Assert.Equal("{\"Version\":\"0.10.0\",\"Protocol\":4,\"Build\":\"9a70785\"}", sent[0].Text);
            Assert.True(RpgNetwork.IsPacked(sent[1].Text));
            var state = State(sent[1].Text);
            Assert.Equal(1, state.Seq);
            Assert.NotNull(state.Settings);
            Assert.False(RpgNetwork.IsPacked(SentTo(2)[1].Text));

            int log = Game.Console.Length;
            Deliver(RpgNetwork.MsgStateAck, Client, "1 ok");
            Assert.Contains("State #1 confirmed by P2", Game.Console[log..]);
        }

        [Fact]
        public void AClientsInventoryModTurnsTheInventoryUpgradeOffUntilItLeaves()
        {
            Host();
            Joins(Client, HelloWithGzip + " inventory=ReservedItemSlotCore");

            var sent = SentTo(Client);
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
            Deliver(RpgNetwork.MsgRequestSync, Client, HelloWithGzip);
            var answer = SentTo(Client);
            try
            {
                JoinAsClient();
                Assert.Equal([HelloWithGzip], TextsOf(RpgNetwork.MsgRequestSync));
                Engine.Run(101);
                Assert.Equal(2, TextsOf(RpgNetwork.MsgRequestSync).Count);

                foreach (var (name, text) in answer) Deliver(name, NetworkManager.ServerClientId, text);
                Assert.Equal(["1 ok"], TextsOf(RpgNetwork.MsgStateAck));
                Engine.Run(200);
                Assert.Equal(2, TextsOf(RpgNetwork.MsgRequestSync).Count);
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
                JoinAsClient();
                int log = Game.Console.Length;
                Engine.Run(720);
                Assert.Equal(7, TextsOf(RpgNetwork.MsgRequestSync).Count);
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
            Host();
            Plugin.Cfg.Currency.Value = CurrencyMode.GroupCredits;
            Object.FindObjectOfType<Terminal>().groupCredits = 500;
            Joins(Client, HelloWithGzip);
            Deliver(RpgNetwork.MsgStateAck, Client, "1 ok");
            var first = SentTo(Client);
            NetworkManager.Singleton.CustomMessagingManager.Sent.Clear();
            Deliver(RpgNetwork.MsgBuy, Client, "t:stamina");

            var answer = SentTo(Client);
            Assert.Equal([RpgNetwork.MsgState, RpgNetwork.MsgBuyResult], answer.Select(m => m.Name));
            Assert.Equal(1, State(answer[0].Text).Data.Players["lan:Player #1"].GetLevel(UpgradeType.Stamina));
            Assert.Equal("1Stamina upgraded to level 1 for $50.", answer[1].Text);
            Assert.Equal(450, Object.FindObjectOfType<Terminal>().groupCredits);
            try
            {
                JoinAsClient();
                foreach (var (name, text) in first) Deliver(name, NetworkManager.ServerClientId, text);
                Assert.StartsWith("Sending purchase request for Stamina...", Lobby.Type("rpg buy stamina"));
                Assert.Equal(["t:stamina"], TextsOf(RpgNetwork.MsgBuy));
                foreach (var (name, text) in answer) Deliver(name, NetworkManager.ServerClientId, text);
                var screen = Object.FindObjectOfType<Terminal>().screenText.text;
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
            Host();
            Joins(Client, HelloWithGzip);
            Deliver(RpgNetwork.MsgStateAck, Client, "1 ok");
            Object.FindObjectOfType<Terminal>().groupCredits = 500;
            Plugin.Cfg.Currency.Value = CurrencyMode.GroupCredits;
            Engine.Frame();
            Lobby.Type("rpg buy stamina");
            Engine.Frame();

            var states = SentTo(Client).Where(m => m.Name == RpgNetwork.MsgState).Select(m => State(m.Text)).ToList();
            Assert.Equal([1, 2, 3], states.Select(s => s.Seq));
            Assert.Equal(CurrencyMode.GroupCredits, states[1].Settings.Currency);
            Assert.Null(states[2].Settings);
            Assert.Equal(1, states[2].Data.Players["lan:Captain"].GetLevel(UpgradeType.Stamina));
        }

        [Fact]
        public void AnUnansweredStateGoesTwiceMoreThenTheClientsRequestsAreRefused()
        {
            Host();
            Joins(Client, HelloWithGzip);
            int log = Game.Console.Length;
            Engine.Run(101);
            Assert.Equal([1, 2], StateSeqs());
            Engine.Run(101);
            Assert.Equal([1, 2, 3], StateSeqs());
            Engine.Run(101);
            Assert.Equal([1, 2, 3], StateSeqs());
            Assert.Contains("did not confirm LethalRPG's state #3, also not after it went again 2 times", Game.Console[log..]);

            Deliver(RpgNetwork.MsgBuy, Client, "t:stamina");
            Assert.Equal("0" + RpgNetwork.NotDeliveredText, SentTo(Client).Last().Text);
            Deliver(RpgNetwork.MsgStateAck, Client, "3 ok");
            Deliver(RpgNetwork.MsgBuy, Client, "t:stamina");
            Assert.StartsWith("0Not enough", SentTo(Client).Last().Text);
        }

        [Fact]
        public void AStateOverTheSizeLimitIsNotSentAndTheClientsRequestsAreRefused()
        {
            Host();
            NetworkManager.Singleton.AddRemoteClient(Client);
            var player = RpgState.PlayerForClient(Client);
            player.playerUsername = new string('x', 200000);
            RpgState.GetOrCreateProgress(player);
            int log = Game.Console.Length;
            Deliver(RpgNetwork.MsgRequestSync, Client, HelloPlain);

            Assert.Equal([RpgNetwork.MsgSync], SentTo(Client).Select(m => m.Name));
            Assert.Contains("State too large to send", Game.Console[log..]);
            Engine.Run(120);
            Assert.DoesNotContain(SentTo(Client), m => m.Name == RpgNetwork.MsgState);
            Deliver(RpgNetwork.MsgBuy, Client, "t:stamina");
            Assert.Equal("0" + RpgNetwork.NotDeliveredText, SentTo(Client).Last().Text);
        }

        [Fact]
        public void AnIncompatibleClientGetsNoStateItsNoticeAndARefusal()
        {
            Host();
            Joins(Client, "0.9.0 protocol=3 build=abc1234");
            Engine.Run(40);

            var sent = SentTo(Client).Where(m => m.Name != RpgNetwork.MsgHealth).ToList();
            Assert.Equal([RpgNetwork.MsgSync, RpgNetwork.MsgNotice], sent.Select(m => m.Name));
            Assert.Equal("LethalRPG version\nThe host uses LethalRPG 0.10.0, you have LethalRPG 0.9.0. These versions do not work together: "
                + "LethalRPG is off for you in this lobby; nothing you earn here is saved. Everyone needs LethalRPG 0.10.x.", sent[1].Text);
            Deliver(RpgNetwork.MsgBuy, Client, "t:stamina");
            Assert.Equal("0LethalRPG is off for you in this lobby: your version does not work with the host's 0.10.0, so nothing was changed. "
                + "Everyone needs LethalRPG 0.10.x.", SentTo(Client).Last().Text);
        }

        [Fact]
        public void AClientOfAnIncompatibleHostShowsItsNoticeRejectsItsStateAndSendsNoRequest()
        {
            try
            {
                JoinAsClient();
                Deliver(RpgNetwork.MsgSync, NetworkManager.ServerClientId, "{\"Version\":\"0.9.0\",\"Protocol\":3,\"Build\":\"abc1234\"}");
                Deliver(RpgNetwork.MsgState, NetworkManager.ServerClientId, RpgNetwork.EncodeState("{}", false));
                Assert.Equal(["0 rejected the host's version does not work with 0.10.0"], TextsOf(RpgNetwork.MsgStateAck));
                Assert.StartsWith("!! The host uses LethalRPG 0.9.0, which does not work with your 0.10.0: nothing was changed. "
                    + "Everyone needs LethalRPG 0.10.x.", Lobby.Type("rpg buy stamina"));
                Assert.Empty(TextsOf(RpgNetwork.MsgBuy));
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
            Host();
            Joins(Client, HelloWithGzip);
            NetworkManager.Singleton.AddRemoteClient(2);
            Deliver(RpgNetwork.MsgHealth, Client, "35");

            Assert.Equal(35, RpgState.PlayerForClient(Client).health);
            Assert.Equal("1:35", SentTo(2).Single(m => m.Name == RpgNetwork.MsgHealth).Text);
        }

        [Fact]
        public void ClientShowsTheHostsNoticesAndOthersHealthButKeepsItsOwn()
        {
            try
            {
                JoinAsClient();
                Deliver(RpgNetwork.MsgNotice, NetworkManager.ServerClientId, "Progress on this ship\nSkills stay with this save.");
                Deliver(RpgNetwork.MsgHealth, NetworkManager.ServerClientId, "0:20");
                Deliver(RpgNetwork.MsgHealth, NetworkManager.ServerClientId, "1:5");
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

        // A fresh host whose own profile has loaded, so that change does not mix with what is tested.
        private static void Host()
        {
            Game.Host();
            for (int i = 0; i < 400 && !RpgState.ProgressOf(RpgState.LocalPlayer).ProfileLoaded; i++) Engine.Frame();
        }

        // A client joins the host and says its hello.
        private static void Joins(ulong clientId, string hello)
        {
            NetworkManager.Singleton.AddRemoteClient(clientId);
            Deliver(RpgNetwork.MsgRequestSync, clientId, hello);
        }

        // Ends the host's lobby and joins one as a client without a socket (client id 1, slot 1).
        private static void JoinAsClient()
        {
            Game.Host();
            Lobby.End();
            Assert.True(Lobby.Join(0));
        }

        private static void Deliver(string name, ulong from, string payload)
        {
            var writer = new FastBufferWriter(256, Allocator.Temp, 1 << 20);
            writer.WriteValueSafe(payload, RpgNetwork.OneByteChars(name));
            Assert.True(NetworkManager.Singleton.CustomMessagingManager.Deliver(name, from, writer));
        }

        private static List<(string Name, string Text)> SentTo(ulong clientId) =>
            NetworkManager.Singleton.CustomMessagingManager.Sent.Where(m => m.ClientId == clientId)
                .Select(m => (m.Name, m.ReadString(RpgNetwork.OneByteChars(m.Name)))).ToList();

        private static List<string> TextsOf(string name) => SentTo(NetworkManager.ServerClientId).Where(m => m.Name == name).Select(m => m.Text).ToList();

        private static List<int> StateSeqs() => SentTo(Client).Where(m => m.Name == RpgNetwork.MsgState).Select(m => State(m.Text).Seq).ToList();

        private static StatePayload State(string wire) => RpgJson.FromWire<StatePayload>(RpgNetwork.DecodeState(wire));
    }
}
