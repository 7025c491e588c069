// Host and client in one lobby, and the state sending: the host's side
// with a simulated client (AddRemoteClient, Deliver), the client's side in a socketless client lobby
// that is handed the host's messages.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LethalRPG.Example;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LethalRPG.Tests
{
    /// <summary>
    /// Tests run as host unless they call Game.JoinAsClient. Those tests call Game.Host in finally,
    /// so the next test again starts from a host lobby.
    /// </summary>
    public class NetworkTests : System.IDisposable
    {
        /// <summary>
        /// This is the simulated remote client most tests use. The host shows it as P2, and its
        /// data key is "lan:Player #1".
        /// </summary>
        private const ulong Client = 1;
        /// <summary>
        /// With gzip=1 in the hello, the host packs the states it sends to that client; a plain
        /// hello gets unpacked states.
        /// </summary>
        private const string HelloWithGzip = Game.PlainHello + " gzip=1";
        /// <summary>
        /// Objects made by Spawn are kept here and destroyed in Dispose.
        /// </summary>
        private readonly List<GameObject> made = new List<GameObject>();

        public void Dispose()
        {
            // The null check skips objects already destroyed during the test, which Unity's
            // overloaded == reports as null.
            foreach (var go in made) if (go != null) Object.Destroy(go);
        }

        [Fact]
        public void HostAnswersAHelloWithItsVersionThenItsFullState()
        {
            Game.HostReady();
            Game.Connect(Client, HelloWithGzip);
            // Client 2 sends the plain hello, for comparison with client 1.
            Game.Connect(2, Game.PlainHello);

            var sent = Game.SentTo(Client);
            // The host answers in order: first the sync with its version, protocol and build, then
            // state #1 with the settings included.
            Assert.Equal([RpgNetwork.MsgSync, RpgNetwork.MsgState], sent.Select(m => m.Name));
            Assert.Equal("{\"Version\":\"0.10.0\",\"Protocol\":4,\"Build\":\"9a70785\"}", sent[0].Text);
            Assert.True(RpgNetwork.IsPacked(sent[1].Text));
            var state = State(sent[1].Text);
            Assert.Equal(1, state.Seq);
            Assert.NotNull(state.Settings);
            Assert.False(RpgNetwork.IsPacked(Game.SentTo(2)[1].Text));

            // Only console output written after this point is checked below, so earlier lines
            // cannot satisfy the assert.
            int log = Game.Console.Length;
            // An acknowledgement is the state number followed by a status; "1 ok" confirms state
            // #1.
            Game.Deliver(RpgNetwork.MsgStateAck, Client, "1 ok");
            Assert.Contains("State #1 confirmed by P2", Game.Console[log..]);
        }

        [Fact]
        public void AClientsInventoryModTurnsTheInventoryUpgradeOffUntilItLeaves()
        {
            Game.HostReady();
            // This hello also names an inventory mod the client runs.
            Game.Connect(Client, HelloWithGzip + " inventory=ReservedItemSlotCore");

            var sent = Game.SentTo(Client);
            Assert.Equal("LethalRPG\nSomeone in this lobby has ReservedItemSlotCore, which manages inventory slots itself. "
                + "The Inventory upgrade is off for everyone until they leave.", sent.Single(m => m.Name == RpgNetwork.MsgNotice).Text);
            Assert.Equal("ReservedItemSlotCore", State(sent.Single(m => m.Name == RpgNetwork.MsgState).Text).Settings.InventoryBlockedBy);
            // While that client is connected, buying Inventory is refused before any budget check.
            // After it leaves, the same buy reaches the budget check and fails there instead.
            Assert.StartsWith("!! Inventory is disabled: ReservedItemSlotCore manages slots.", Lobby.Type("rpg buy inventory"));
            NetworkManager.Singleton.RemoveRemoteClient(Client);
            Assert.StartsWith("!! Not enough budget. Inventory costs $150", Lobby.Type("rpg buy inventory"));
        }

        [Fact]
        public void ClientSaysHelloUntilAnsweredThenTakesTheHostsSettingsAndData()
        {
            Game.Host();
            // Host-side setup gives GroupCredits currency and Stamina level 2 for client 1's
            // player. The hello answer is captured so it can be replayed into the client lobby.
            Plugin.Cfg.Currency.Value = CurrencyMode.GroupCredits;
            NetworkManager.Singleton.AddRemoteClient(Client);
            RpgState.GetOrCreateProgress(RpgState.PlayerForClient(Client)).SetLevel(UpgradeType.Stamina, 2);
            Game.Deliver(RpgNetwork.MsgRequestSync, Client, HelloWithGzip);
            var answer = Game.SentTo(Client);
            try
            {
                // JoinAsClient makes this process a socketless client. It says hello at once, and
                // again after 101 frames without an answer.
                Game.JoinAsClient();
                Assert.Equal([HelloWithGzip], Game.ToHost(RpgNetwork.MsgRequestSync));
                Engine.Run(101);
                Assert.Equal(2, Game.ToHost(RpgNetwork.MsgRequestSync).Count);

                // Replaying the captured sync and state makes the client acknowledge state #1.
                // After that it stops saying hello: 200 more frames add none.
                foreach (var (name, text) in answer) Game.Deliver(name, NetworkManager.ServerClientId, text);
                Assert.Equal(["1 ok"], Game.ToHost(RpgNetwork.MsgStateAck));
                Engine.Run(200);
                Assert.Equal(2, Game.ToHost(RpgNetwork.MsgRequestSync).Count);
                var screen = Lobby.Type("rpg");
                // The terminal shows the host's currency and the level the host set for this
                // player.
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
                // With no host answering, 720 frames bring seven hellos and then the logged
                // give-up.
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
            // Client 1 confirms state #1 so its buy is accepted. first keeps the host's sync and
            // state for replay later. Sent is cleared so answer holds only the buy's messages.
            Game.Deliver(RpgNetwork.MsgStateAck, Client, "1 ok");
            var first = Game.SentTo(Client);
            Game.Sent.Clear();
            // "t:stamina" asks for Stamina. The host replies with a new state, then a result whose
            // first character is 1 here; refusals further down start with 0.
            Game.Deliver(RpgNetwork.MsgBuy, Client, "t:stamina");

            var answer = Game.SentTo(Client);
            Assert.Equal([RpgNetwork.MsgState, RpgNetwork.MsgBuyResult], answer.Select(m => m.Name));
            Assert.Equal(1, State(answer[0].Text).Data.Players["lan:Player #1"].GetLevel(UpgradeType.Stamina));
            Assert.Equal("1Stamina upgraded to level 1 for $50.", answer[1].Text);
            // The $50 came from the shared credits: 500 to 450.
            Assert.Equal(450, Game.Terminal.groupCredits);
            try
            {
                Game.JoinAsClient();
                foreach (var (name, text) in first) Game.Deliver(name, NetworkManager.ServerClientId, text);
                // On the client, the same command only sends the request to the host.
                Assert.StartsWith("Sending purchase request for Stamina...", Lobby.Type("rpg buy stamina"));
                Assert.Equal(["t:stamina"], Game.ToHost(RpgNetwork.MsgBuy));
                foreach (var (name, text) in answer) Game.Deliver(name, NetworkManager.ServerClientId, text);
                // Replaying the host's answer prints the result and raises the client's level.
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
            // State #1 answered the hello, and #2 followed the currency change and carries the
            // settings. #3 followed the buy and carries the host player's new level but no
            // settings.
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
            // No acknowledgement arrives. Every 101 frames the state goes again under a new
            // number, #2 and then #3; after those two resends it stops and logs.
            int log = Game.Console.Length;
            Engine.Run(101);
            Assert.Equal([1, 2], StateSeqs());
            Engine.Run(101);
            Assert.Equal([1, 2, 3], StateSeqs());
            Engine.Run(101);
            Assert.Equal([1, 2, 3], StateSeqs());
            Assert.Contains("did not confirm LethalRPG's state #3, also not after it went again 2 times", Game.Console[log..]);

            // Until a state is confirmed, a buy is refused with NotDeliveredText. After "3 ok" the
            // buy is processed and fails only for lack of budget.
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
            // A 200000-character name pushes the state over the size limit.
            player.playerUsername = new string('x', 200000);
            RpgState.GetOrCreateProgress(player);
            int log = Game.Console.Length;
            Game.Deliver(RpgNetwork.MsgRequestSync, Client, Game.PlainHello);

            // The hello gets only the sync. The state is logged as too large and is not sent later
            // either, and the client's buy is refused as not delivered.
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
            // A plain-form hello with an older version, protocol 3 and another build.
            Game.Connect(Client, "0.9.0 protocol=3 build=abc1234");
            Engine.Run(40);

            // Health messages are left out of the check. Besides those, the host sends only the
            // sync and a notice, with no state.
            var sent = Game.SentTo(Client).Where(m => m.Name != RpgNetwork.MsgHealth).ToList();
            Assert.Equal([RpgNetwork.MsgSync, RpgNetwork.MsgNotice], sent.Select(m => m.Name));
            Assert.Equal("LethalRPG version\nThe host uses LethalRPG 0.10.0, you have LethalRPG 0.9.0. These versions do not work together: "
                + "LethalRPG is off for you in this lobby; nothing you earn here is saved. Everyone needs LethalRPG 0.10.x.", sent[1].Text);
            // The client's request is refused with the version text and changes nothing.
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
                // The host's sync names protocol 3. The state that follows is rejected with an
                // acknowledgement that starts "0 rejected".
                Game.Deliver(RpgNetwork.MsgSync, NetworkManager.ServerClientId, "{\"Version\":\"0.9.0\",\"Protocol\":3,\"Build\":\"abc1234\"}");
                Game.Deliver(RpgNetwork.MsgState, NetworkManager.ServerClientId, RpgNetwork.EncodeState("{}", false));
                Assert.Equal(["0 rejected the host's version does not work with 0.10.0"], Game.ToHost(RpgNetwork.MsgStateAck));
                // The buy is refused on the client itself, and no request goes to the host.
                Assert.StartsWith("!! The host uses LethalRPG 0.9.0, which does not work with your 0.10.0: nothing was changed. "
                    + "Everyone needs LethalRPG 0.10.x.", Lobby.Type("rpg buy stamina"));
                Assert.Empty(Game.ToHost(RpgNetwork.MsgBuy));
                // After 170 frames, the tip shows the notice's title and text joined by a colon.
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
            // A client sends its health as a bare number. The host applies it to that client's
            // player and relays it to the others as client id, colon, health.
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
                // The first line of a notice is its title; the tip later shows it as "title:
                // text".
                Game.Deliver(RpgNetwork.MsgNotice, NetworkManager.ServerClientId, "Progress on this ship\nSkills stay with this save.");
                Game.Deliver(RpgNetwork.MsgHealth, NetworkManager.ServerClientId, "0:20");
                // "0:20" sets allPlayerScripts[0] to 20. After "1:5" the local player still has
                // 100.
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

        [Fact]
        public void AClientsKillXpReachesItAndFlashesOnItsStatusLine()
        {
            Game.HostReady();
            var mate = Game.Join(Client, hello: HelloWithGzip);
            Game.Join(2, hello: HelloWithGzip);
            StartOfRound.Instance.StartGame();
            var bracken = Spawn<EnemyAI>("Bracken", Vector3.zero);
            bracken.enemyType.enemyName = "Bracken";
            // Client 1's player hits the Bracken before it dies. The kill's gain message goes to
            // client 1 only.
            bracken.HitEnemy(1, mate);
            bracken.KillEnemy();
            Engine.Run(25);

            var gains = Game.TextsTo(Client, RpgNetwork.MsgGain);
            Assert.Equal(["0|2|2|Bracken"], gains);
            Assert.Empty(Game.TextsTo(2, RpgNetwork.MsgGain));
            try
            {
                Game.JoinAsClient();
                Game.Deliver(RpgNetwork.MsgGain, NetworkManager.ServerClientId, gains[0]);
                // Two frames later, the client's status line shows the gain.
                Engine.Run(2);
                Assert.Equal("+2 XP (Bracken)", Game.Line("LethalRPG Status"));
            }
            finally
            {
                Game.Host();
            }
        }

        [Fact]
        public void HostRaisesTheScrapAClientHoldsOnceAtItsHoldersRequestAndTellsEveryClient()
        {
            Game.HostReady();
            var holder = Game.Join(Client, hello: HelloWithGzip);
            Game.Join(2, hello: HelloWithGzip);
            // Players 2 and 3 get the listed skills, Appraiser among them.
            Game.OwnFor("2", "strength 4", "packmule", "appraiser");
            Game.OwnFor("3", "strength 4", "packmule", "appraiser");
            var bell = Bell(holder);
            string id = bell.NetworkObjectId.ToString();
            Game.Sent.Clear();

            // Client 2 asks about a bell it does not hold. Client 3 is incompatible, though it
            // holds the bell and has Appraiser. Both requests are ignored, and the value stays
            // $100.
            Game.Deliver(RpgNetwork.MsgAppraise, 2, id);
            var stranger = Game.Connect(3, "0.9.0 protocol=3 build=abc1234");
            RpgState.GetOrCreateProgress(stranger).SetLevel(UpgradeType.Appraiser, 1);
            bell.playerHeldBy = stranger;
            Game.Deliver(RpgNetwork.MsgAppraise, 3, id);
            Assert.Equal(100, bell.scrapValue);
            bell.playerHeldBy = holder;
            // The holder asks twice, but the bell is raised once, from $100 to $115. Clients 1 and
            // 2 each get one "id:value" message.
            Game.Deliver(RpgNetwork.MsgAppraise, Client, id);
            Game.Deliver(RpgNetwork.MsgAppraise, Client, id);
            Assert.Equal(115, bell.scrapValue);
            Assert.Equal([id + ":115"], Game.TextsTo(Client, RpgNetwork.MsgScrapValue));
            Assert.Equal([id + ":115"], Game.TextsTo(2, RpgNetwork.MsgScrapValue));
        }

        [Fact]
        public void ClientAsksTheHostToAppraiseTheScrapItGrabsAndTakesTheHostsValue()
        {
            // This is the host's answer for a client whose player has Appraiser, replayed into the
            // client lobby.
            var answer = HostAnswerFor(UpgradeType.Appraiser);
            try
            {
                Game.JoinAsClient();
                foreach (var (name, text) in answer) Game.Deliver(name, NetworkManager.ServerClientId, text);
                var bell = Bell(Game.Local);
                // Grabbing the scrap sends its network object id to the host.
                bell.GrabItemOnClient();
                string id = bell.NetworkObjectId.ToString();
                Assert.Equal([id], Game.ToHost(RpgNetwork.MsgAppraise));

                Game.Deliver(RpgNetwork.MsgScrapValue, NetworkManager.ServerClientId, id + ":115");
                Assert.Equal(115, bell.scrapValue);
            }
            finally
            {
                Game.Host();
            }
        }

        [Fact]
        public void HostShutsDownACoilHeadForAClientInRangeThenRefusesItUntilRecharged()
        {
            Game.HostReady();
            Game.Join(Client, hello: HelloWithGzip);
            Game.Join(2, hello: HelloWithGzip);
            // Player 2 gets the listed skills, Coil Breaker among them. Its position is the
            // reference point for the coils.
            Game.OwnFor("2", "brawler 3", "concussiveblows", "coilbreaker");
            var at = StartOfRound.Instance.allPlayerScripts[1].transform.position;
            // Coils sit 7.5 ahead, 6.5 ahead and 6.5 behind, so the host's range limit falls
            // between the two distances ahead.
            var far = Coil(at + new Vector3(0f, 0f, 7.5f));
            var near = Coil(at + new Vector3(0f, 0f, 6.5f));
            var another = Coil(at + new Vector3(0f, 0f, -6.5f));
            // Client 3 runs an incompatible version, has Coil Breaker and stands at the same spot.
            var stranger = Game.Connect(3, "0.9.0 protocol=3 build=abc1234");
            RpgState.GetOrCreateProgress(stranger).SetLevel(UpgradeType.CoilBreaker, 1);
            stranger.transform.position = at;
            Game.Sent.Clear();

            // Client 3 gets no answer and client 2 lacks the skill. Client 1's far coil is out of
            // range, while its near coil shuts down for 30 s and sets a 300 s recharge, shown as
            // 5:00.
            Game.Deliver(RpgNetwork.MsgCoilBreaker, 3, near.NetworkObjectId.ToString());
            Game.Deliver(RpgNetwork.MsgCoilBreaker, 2, near.NetworkObjectId.ToString());
            Game.Deliver(RpgNetwork.MsgCoilBreaker, Client, far.NetworkObjectId.ToString());
            Game.Deliver(RpgNetwork.MsgCoilBreaker, Client, near.NetworkObjectId.ToString());

            Assert.Empty(Game.TextsTo(3, RpgNetwork.MsgCoilBreakerResult));
            Assert.Equal(["0|0|You do not have Coil Breaker."], Game.TextsTo(2, RpgNetwork.MsgCoilBreakerResult));
            Assert.Equal(["0|0|You are too far away from the coil head.", "1|300|Coil head shut down for 30 s."],
                Game.TextsTo(Client, RpgNetwork.MsgCoilBreakerResult));
            Assert.Equal(30f, near.onCooldownPhase);

            // One frame later, so the time left does not hang on the rounding of the clock's float.
            Engine.Frame(Lobby.FrameSeconds);
            Game.Sent.Clear();
            // A coil in range is refused while recharging, so only the near coil ends up powered
            // down.
            Game.Deliver(RpgNetwork.MsgCoilBreaker, Client, another.NetworkObjectId.ToString());
            Assert.Equal(["0|300|Coil Breaker is recharging (5:00)."], Game.TextsTo(Client, RpgNetwork.MsgCoilBreakerResult));
            Assert.Equal((false, true, false), (CoilBreaker.IsPoweredDown(far), CoilBreaker.IsPoweredDown(near), CoilBreaker.IsPoweredDown(another)));
        }

        [Fact]
        public void ClientAsksTheHostToShutDownTheCoilHeadItHoldsEOnAndShowsTheAnswer()
        {
            var answer = HostAnswerFor(UpgradeType.CoilBreaker);
            try
            {
                Game.JoinAsClient();
                foreach (var (name, text) in answer) Game.Deliver(name, NetworkManager.ServerClientId, text);
                var eye = Game.Local.gameplayCamera.transform;
                // The coil sits 2.5 units in front of the client's camera. E is held on it for 42
                // frames.
                var coil = Coil(eye.position + eye.forward * 2.5f);
                Keyboard.current.Hold(Key.E);
                Engine.Run(42);
                Keyboard.current.Release(Key.E);
                // The hold sends the coil's id, and the cursor tip shows progress until the host
                // answers.
                Assert.Equal([coil.NetworkObjectId.ToString()], Game.ToHost(RpgNetwork.MsgCoilBreaker));
                Assert.Equal("Shutting down coil head...", Game.Local.cursorTip.text);

                // The host's refusal shows as a tip headed Coil Breaker and as the recharge time
                // on the cursor tip.
                Game.Deliver(RpgNetwork.MsgCoilBreakerResult, NetworkManager.ServerClientId, "0|300|Coil Breaker is recharging (5:00).");
                Engine.Frame();
                Assert.Equal("Coil Breaker: Coil Breaker is recharging (5:00).", Lobby.Tip());
                Assert.Equal("Coil Breaker recharging 5:00", Game.Local.cursorTip.text);
            }
            finally
            {
                Game.Host();
            }
        }

        /// <summary>A network object of this kind spawned in the lobby at the point; an enemy is in the round's list.</summary>
        private T Spawn<T>(string name, Vector3 at) where T : NetworkBehaviour
        {
            var go = new GameObject(name);
            made.Add(go);
            go.transform.position = at;
            var spawned = go.AddComponent<T>();
            // Spawning on the network gives the object a NetworkObjectId that messages can carry.
            spawned.NetworkObject.Spawn();
            if (spawned is EnemyAI enemy)
            {
                // An enemy needs an EnemyType and an entry in RoundManager.SpawnedEnemies.
                enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
                RoundManager.Instance.SpawnedEnemies.Add(enemy);
            }
            return spawned;
        }

        /// <summary>A brass bell worth $100, scrap out in the level, in this player's hands.</summary>
        private GrabbableObject Bell(PlayerControllerB holder)
        {
            var bell = Spawn<GrabbableObject>("Brass bell", Vector3.zero);
            bell.itemProperties = ScriptableObject.CreateInstance<Item>();
            bell.itemProperties.isScrap = true;
            bell.scrapValue = 100;
            bell.playerHeldBy = holder;
            return bell;
        }

        /// <summary>A coil head with its body at the point.</summary>
        private SpringManAI Coil(Vector3 at)
        {
            var coil = Spawn<SpringManAI>("Coil head", at);
            // The coil's body is a 1 by 2 by 1 box collider at its position.
            coil.mainCollider = coil.gameObject.AddComponent<BoxCollider>();
            ((BoxCollider)coil.mainCollider).size = new Vector3(1f, 2f, 1f);
            return coil;
        }

        /// <summary>What a fresh host answers client 1's hello with when its player has this skill.</summary>
        private static List<(string Name, string Text)> HostAnswerFor(UpgradeType skill)
        {
            // A fresh host makes the answer start with state #1. The caller then switches to a
            // client lobby and replays it.
            Game.Host();
            NetworkManager.Singleton.AddRemoteClient(Client);
            RpgState.GetOrCreateProgress(RpgState.PlayerForClient(Client)).SetLevel(skill, 1);
            Game.Deliver(RpgNetwork.MsgRequestSync, Client, HelloWithGzip);
            return Game.SentTo(Client);
        }

        /// <summary>
        /// These are the sequence numbers of every state sent to client 1, in sending order.
        /// </summary>
        private static List<int> StateSeqs() => Game.SentTo(Client).Where(m => m.Name == RpgNetwork.MsgState).Select(m => State(m.Text).Seq).ToList();

        /// <summary>
        /// DecodeState unpacks the state as sent, and FromWire reads the resulting JSON.
        /// </summary>
        private static StatePayload State(string wire) => RpgJson.FromWire<StatePayload>(RpgNetwork.DecodeState(wire));
    }
}
