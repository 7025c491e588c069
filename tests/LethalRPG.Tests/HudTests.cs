// HUD boxes and tips, and the Prospector and Quartermaster rows: what the
// local player's HUD shows, driven by the PlayerControllerB.LateUpdate postfix and StatApplier, from
// scenes the tests set up.
using System;
using System.Collections.Generic;
using System.Linq;
using LethalRPG.Example;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LethalRPG.Tests
{
    /// <summary>
    /// Each test builds its own scene, and every object the helpers create goes into made so that
    /// Dispose can remove it. xUnit makes a new instance for each test and disposes it afterwards,
    /// so no enemy, scrap or door carries over into the next test.
    /// </summary>
    public class HudTests : IDisposable
    {
        /// <summary>
        /// The remote client id the tests connect. It sits in player slot index 1, which the debug
        /// commands call "2" (allPlayerScripts[1], "rpg debug as 2").
        /// </summary>
        private const ulong Client = 1;
        private readonly List<GameObject> made = new List<GameObject>();

        /// <summary>
        /// Every skill row at once. The first check is made in the ship on a stormy moon, with a
        /// held metal item. The second is made inside the building, where the rows for the ship,
        /// the quota and the lightning rod drop out and the exit row comes in.
        /// </summary>
        [Fact]
        public void SkillBoxShowsItsRowsInOrderForWhereThePlayerIs()
        {
            Learn("nerves 4", "dangersense", "medic 2", "biomonitor", "analyst 2", "compass", "prospector", "bargainhunter 2",
                "quartermaster", "vitality 3", "secondwind", "recovery 2", "adrenaline", "rallyingpresence",
                "strength 2", "irongrip", "electrician 4", "lightningrod");
            // The second player gives the rally row someone to count, which makes "1 IN RANGE".
            NetworkManager.Singleton.AddRemoteClient(Client);
            StartOfRound.Instance.StartGame();
            TimeOfDay.Instance.currentLevelWeather = LevelWeatherType.Stormy;
            Enemy("Bracken", new Vector3(0, 0, 10));
            Infection();
            // A metal scrap item in slot 0 that counts as in the ship. It makes "SHIP: $60, 1
            // ITEM", and in a storm it makes the lightning rod active. The quota row works out to
            // 130 left (quota minus fulfilled) and 130 - 60 = 70 short.
            Game.Local.ItemSlots[0] = Scrap(60, ship: true, metal: true);
            Scrap(40, inside: true);
            Game.Local.isInHangarShipRoom = true;
            Engine.Run(5);
            // Health 9 of a 160 maximum (vitality 3), marked critically injured. After the next
            // frames this turns the adrenaline row to ACTIVE.
            Game.Local.health = 9;
            Game.Local.criticallyInjured = true;
            Engine.Run(5);

            Assert.Equal(new[]
            {
                "DANGER: HUNTED BY BRACKEN", "BIO-SCAN: CLEAN", "SCRAP: IN 1 $40  OUT 0 $0", "SHIP: $60, 1 ITEM",
                "QUOTA: $130 LEFT, $70 SHORT", "2ND WIND: 1/1", "ADRENALINE: ACTIVE", "LIGHTNING ROD: ACTIVE", "RALLY: 1 IN RANGE",
            }, Box());
            // With the box in use the status line keeps health and notices; the skills went into the box.
            Assert.Equal("HP 9/160  SKILL READY - NIGHT OWL, WRISTWATCH AND 2 MORE [K]", Game.Line("LethalRPG Status"));

            Game.Local.isInHangarShipRoom = false;
            Game.Local.isInsideFactory = true;
            // The exit is 30 m straight along +z, the way the player faces, so the compass reads
            // AHEAD. Entrance id 0 is named MAIN.
            Exit(0, new Vector3(0, 0, 30));
            Engine.Run(25);
            Assert.Equal(new[]
            {
                "DANGER: HUNTED BY BRACKEN", "BIO-SCAN: CLEAN", "EXIT: MAIN 30m AHEAD", "SCRAP: IN 1 $40  OUT 0 $0",
                "2ND WIND: 1/1", "ADRENALINE: ACTIVE", "RALLY: 1 IN RANGE",
            }, Box());
        }

        /// <summary>
        /// With the box set below the weight counter, no box rows exist. Each skill gets its own
        /// HUD line instead, stacked down from the weight counter.
        /// </summary>
        [Fact]
        public void BelowWeightTheBoxStaysHiddenAndTheSkillsStackAsLinesUnderTheWeight()
        {
            Learn("nerves 3", "dangersense", "medic 2", "biomonitor", "analyst 2", "compass", "prospector");
            Plugin.Cfg.SkillBoxPosition.Value = SkillBoxPosition.BelowWeight;
            StartOfRound.Instance.StartGame();
            Enemy("Bracken", new Vector3(0, 0, 10));
            var infection = Infection();
            // A meter of 0.6 shows as 60% and six of ten '#'. Any healing above zero adds HEALING.
            infection.infected = true;
            infection.infectionMeter = 0.6f;
            infection.healing = 5f;
            Game.Local.isInsideFactory = true;
            Exit(0, new Vector3(0, 0, 30));
            Scrap(40, inside: true);
            Engine.Run(5);

            Assert.Empty(Box());
            var lines = new[] { "LethalRPG Danger", "LethalRPG Infection", "LethalRPG Compass", "LethalRPG Prospector" };
            Assert.Equal(new[] { "!! HUNTED BY BRACKEN !!", "INFECTED 60% [######----] HEALING", "^ EXIT MAIN 30m ^", "SCRAP IN 1 $40  OUT 0 $0" },
                lines.Select(Game.Line));
            // The line pitch is 1.35 times the counter's font size. Line n sits exactly n pitches
            // below the counter, so the four lines come out as 1, 2, 3 and 4.
            var weight = HUDManager.Instance.weightCounter;
            var pitch = weight.fontSize * 1.35f;
            Assert.Equal(new[] { 1f, 2f, 3f, 4f }, lines.Select(name =>
                (weight.rectTransform.anchoredPosition.y - Game.HudText(name).rectTransform.anchoredPosition.y) / pitch));
        }

        [Fact]
        public void StatusLineShowsHealthSecondWindItsSaveAndTheKillXpFlash()
        {
            // Vitality 3 makes the maximum 160 HP, and second wind gives one save per round.
            Learn("vitality 3", "secondwind");
            Plugin.Cfg.SkillBoxPosition.Value = SkillBoxPosition.BelowWeight;
            StartOfRound.Instance.StartGame();
            Engine.Run(5);
            Assert.Equal("HP 160/160  2ND WIND 1/1", Game.Line("LethalRPG Status"));

            // Taking 200 damage on 160 HP would kill. Second wind leaves 1 HP instead and uses its
            // only charge, so the line shows 0/1. The Bracken the local player hit and then killed
            // adds the "+2 XP (Bracken)" flash to the same line.
            Game.Local.DamagePlayer(200);
            var bracken = Enemy("Bracken", new Vector3(0, 0, 10));
            bracken.HitEnemy(1, Game.Local);
            bracken.KillEnemy();
            Engine.Run(25);
            Assert.Equal("HP 1/160  2ND WIND 0/1  SECOND WIND - SAVED FROM LETHAL DAMAGE  +2 XP (Bracken)", Game.Line("LethalRPG Status"));
        }

        [Fact]
        public void DangerSenseNamesTheNearestEnemyHuntingThePlayerWithin40Metres()
        {
            Learn("nerves 3", "dangersense");
            StartOfRound.Instance.StartGame();
            // At 41 m the Bracken is just beyond the 40 m range, so it is never named, even after
            // the Thumper dies.
            Enemy("Bracken", new Vector3(0, 0, 41));
            var thumper = Enemy("Thumper", new Vector3(20, 0, 0));
            // The Thumper is not moving toward the player, but behaviour state 1 alone makes it
            // count as hunting here.
            thumper.movingTowardsTargetPlayer = false;
            thumper.currentBehaviourStateIndex = 1;
            Engine.Run(6);
            Assert.Equal(new[] { "DANGER: HUNTED BY THUMPER" }, Box());

            // With no hunter left in range, the row stays and reads WATCHING.
            thumper.KillEnemy();
            Engine.Run(6);
            Assert.Equal(new[] { "DANGER: WATCHING" }, Box());
        }

        [Fact]
        public void TheHostRelaysAClientsHunterAndTheClientShowsItForAMoment()
        {
            Game.Host();
            Plugin.Cfg.DebugCommands.Value = true;
            // The plain hello makes the host answer this client with unpacked states. The host
            // then gives slot 2 danger sense through the debug commands.
            Game.Join(Client, hello: Game.PlainHello);
            Game.OwnFor("2", "nerves 3", "dangersense");
            Assert.True(RpgState.Has(StartOfRound.Instance.allPlayerScripts[1], UpgradeType.DangerSense));
            StartOfRound.Instance.StartGame();
            var bracken = Enemy("Bracken", new Vector3(0, 0, 10));
            bracken.targetPlayer = StartOfRound.Instance.allPlayerScripts[1];
            Engine.Run(12);
            var sent = Game.SentTo(Client);
            // The host works out the hunter for the client's player and sends its name in a danger
            // message. Every message sent to client 1 is kept for the replay below.
            Assert.Contains((RpgNetwork.MsgDanger, "Bracken"), sent);

            try
            {
                // This machine now becomes that client. It replays, as coming from the host, every
                // message the host sent, so the client's box shows the relayed hunter.
                Lobby.End();
                Assert.True(Lobby.Join(0));
                StartOfRound.Instance.StartGame();
                foreach (var (name, text) in sent) Game.Deliver(name, NetworkManager.ServerClientId, text);
                Engine.Run(2);
                Assert.Equal(new[] { "DANGER: HUNTED BY BRACKEN" }, Box());
                // The report lapses after 1.2 s; the next check (every 0.25 s) clears it.
                Engine.Run(28);
                Assert.Equal(new[] { "DANGER: WATCHING" }, Box());
            }
            finally
            {
                // Back to a host lobby, even when an assertion above fails.
                Game.Host();
            }
        }

        [Fact]
        public void BioMonitorShowsCleanThenTheInfectionAndHealingThenTheBurst()
        {
            // The growth exists but the player is not infected, so the row reads CLEAN.
            Learn("medic 2", "biomonitor");
            StartOfRound.Instance.StartGame();
            var infection = Infection();
            Engine.Run(25);
            Assert.Equal(new[] { "BIO-SCAN: CLEAN" }, Box());

            infection.infected = true;
            infection.infectionMeter = 0.6f;
            infection.healing = 5f;
            Engine.Run(2);
            // The second row has an empty label and carries the healing status.
            Assert.Equal(new[] { "BIO-SCAN: INFECTED 60% [######----]", ": HEALING" }, Box());

            // Once the infection meter is full, the row shows the burst meter instead: 0.3 becomes
            // 30%, with a hint to use weed killer.
            infection.infectionMeter = 1f;
            infection.burstMeter = 0.3f;
            Engine.Run(2);
            Assert.Equal(new[] { "BIO-SCAN: BURSTING 30% [###-------]", ": USE WEED KILLER" }, Box());
        }

        [Fact]
        public void CompassPointsToTheNearestWayOutAndTurnsWithThePlayer()
        {
            Learn("analyst", "compass");
            StartOfRound.Instance.StartGame();
            Game.Local.isInsideFactory = true;
            Exit(0, new Vector3(0, 0, 30));
            Exit(1, new Vector3(-12, 0, 0));
            // This one is the nearest at 5 m, but it has no outside door with the same id. It is
            // skipped, and the fire exit at 12 m wins over the main exit at 30 m.
            var stray = new GameObject("Exit with no door outside");
            made.Add(stray);
            stray.AddComponent<EntranceTeleport>().entranceId = 2;
            stray.transform.position = new Vector3(0, 0, 5);
            Engine.Run(2);
            Assert.Equal(new[] { "EXIT: FIRE 12m LEFT" }, Box());

            // Turned 180 degrees, the player has the exit at -x on the right instead of the left.
            Game.Local.transform.rotation = Quaternion.Euler(0, 180, 0);
            Engine.Run(2);
            Assert.Equal(new[] { "EXIT: FIRE 12m RIGHT" }, Box());
        }

        [Fact]
        public void ProspectorOnAMoonCountsTheScrapLeftInsideAndOutside()
        {
            Learn("analyst 2", "prospector");
            StartOfRound.Instance.StartGame();
            var vase = Scrap(40, inside: true);
            Scrap(35, inside: true);
            // This one is outside and counts as OUT. The ship item, the deactivated one and the
            // one that is not scrap are left out, which gives IN 2 $75 (40 + 35).
            Scrap(20);
            Scrap(60, ship: true);
            Scrap(99, inside: true).deactivated = true;
            Scrap(50, inside: true).itemProperties.isScrap = false;
            Engine.Run(2);
            Assert.Equal(new[] { "SCRAP: IN 2 $75  OUT 1 $20" }, Box());

            // Moving the vase into the ship drops it from IN after the next refresh.
            vase.isInFactory = false;
            vase.isInShipRoom = true;
            Engine.Run(21);
            Assert.Equal(new[] { "SCRAP: IN 1 $35  OUT 1 $20" }, Box());
        }

        [Fact]
        public void QuartermasterInOrbitSetsTheShipsScrapAgainstTheQuota()
        {
            // No StartGame here, so the player is in orbit and the quartermaster rows show instead
            // of the prospector's.
            Learn("bargainhunter 2", "quartermaster");
            Scrap(60, ship: true);
            Scrap(50, ship: true);
            // This item is not in the ship, so it stays out of the $110 (60 + 50). Short is 130 -
            // 110 = 20.
            Scrap(70);
            Engine.Run(2);
            Assert.Equal(new[] { "SHIP: $110, 2 ITEMS", "QUOTA: $130 LEFT, $20 SHORT" }, Box());

            // Once the fulfilled amount reaches the quota, the row reads MET.
            TimeOfDay.Instance.quotaFulfilled = 130;
            Engine.Run(1);
            Assert.Equal(new[] { "SHIP: $110, 2 ITEMS", "QUOTA: MET" }, Box());
        }

        [Fact]
        public void SlotFramesGrowToTheWidestInventoryButShowOnlyTheLocalPlayersSlots()
        {
            Game.Host();
            Plugin.Cfg.DebugCommands.Value = true;
            // The client connects without sending a profile. Buying two extra slots for it (slot
            // "2") makes its inventory 4 + 2 = 6.
            Game.Connect(Client, Game.PlainHello);
            var frames = HUDManager.Instance.itemSlotIconFrames;
            var home = frames.Select(frame => frame.rectTransform.anchoredPosition).ToArray();
            Lobby.Type("rpg debug budget 10000 2");
            Lobby.Type("rpg debug as 2 buy inventory 2");
            Engine.Run(6);

            // The HUD grows its frames and icons to the widest inventory, 6. Only the local
            // player's four frames are active, and they stay where they started.
            Assert.Equal(6, StartOfRound.Instance.allPlayerScripts[1].ItemSlots.Length);
            frames = HUDManager.Instance.itemSlotIconFrames;
            Assert.Equal(6, frames.Length);
            Assert.Equal(6, HUDManager.Instance.itemSlotIcons.Length);
            Assert.Equal(new[] { true, true, true, true, false, false }, frames.Select(frame => frame.gameObject.activeSelf));
            Assert.Equal(home, frames.Take(4).Select(frame => frame.rectTransform.anchoredPosition));
        }

        [Fact]
        public void DayReportTipComesFiveSecondsAfterTheShipIsReady()
        {
            Game.Host();
            Engine.Run(5);
            StartOfRound.Instance.StartGame();
            var bracken = Enemy("Bracken", new Vector3(0, 0, 10));
            // One kill plus surviving the day. The report adds rank 10, kills 2 and survived 2,
            // for +14 XP.
            bracken.HitEnemy(1, Game.Local);
            bracken.KillEnemy();
            Engine.Run(25);
            StartOfRound.Instance.EndOfGame();
            Engine.Run(98);
            // ": " means no tip is showing. The report tip waits until a few frames after this
            // point.
            Assert.Equal(": ", Lobby.Tip());
            Engine.Run(4);
            Assert.Equal("Day report: +14 XP (rank 10, kills 2, survived 2)", Lobby.Tip());
        }

        [Fact]
        public void NewcomerGetsTheWelcomeTipInOrbitAndLaterASkillReadyNotice()
        {
            Game.Host();
            Plugin.Cfg.DebugCommands.Value = true;
            // For a newcomer the welcome tip comes only after a while in orbit: not by 390 frames,
            // but by 420.
            Engine.Run(390);
            Assert.Equal(": ", Lobby.Tip());
            Engine.Run(30);
            Assert.Equal("LethalRPG: Upgrades and skills: press [K] on the ship. The GUIDE tab explains how they work on this ship. Terminal: type RPG.", Lobby.Tip());

            Lobby.Type("rpg debug budget 1000");
            Lobby.Type("rpg debug xp 100");
            // Analyst unlocks the compass. While the terminal is open the status line stays empty,
            // and the SKILL READY notice shows only after the terminal is left.
            Lobby.Type("rpg buy analyst");
            Engine.Run(20);
            Assert.Equal("", Game.Line("LethalRPG Status"));
            Game.Terminal.QuitTerminal();
            Engine.Run(20);
            Assert.Equal("SKILL READY - COMPASS [K]", Game.Line("LethalRPG Status"));
        }

        [Fact]
        public void NoticesQueueOneTipEverySixSeconds()
        {
            try
            {
                Game.JoinAsClient();
                // A notice with a newline is split into title and body. The second notice has none
                // and gets the LethalRPG title. The second tip waits its turn behind the first.
                Game.Deliver(RpgNetwork.MsgNotice, NetworkManager.ServerClientId, "Team upgrades\nThe crew's upgrades are back.");
                Game.Deliver(RpgNetwork.MsgNotice, NetworkManager.ServerClientId, "Second notice.");
                Engine.Run(150);
                Assert.Equal(": ", Lobby.Tip());
                Engine.Run(20);
                Assert.Equal("Team upgrades: The crew's upgrades are back.", Lobby.Tip());
                Engine.Run(100);
                Assert.Equal("Team upgrades: The crew's upgrades are back.", Lobby.Tip());
                Engine.Run(20);
                Assert.Equal("LethalRPG: Second notice.", Lobby.Tip());
            }
            finally
            {
                Game.Host();
            }
        }

        [Fact]
        public void ASkillBoxThatFailsTenTimesSwitchesOffWithItsNoticeAndTheLinesTakeOver()
        {
            Learn("nerves 3", "dangersense");
            StartOfRound.Instance.StartGame();
            Enemy("Bracken", new Vector3(0, 0, 10));
            Engine.Run(6);
            Assert.Equal(new[] { "DANGER: HUNTED BY BRACKEN" }, Box());

            // Removing the tooltip canvas makes the box fail on each frame.
            Object.Destroy(HUDManager.Instance.Tooltips.canvasGroup.gameObject);
            Engine.Frame();
            Engine.Run(9);
            // The box is not switched off yet, and while it is still on, the danger line stays
            // empty. The next frame's failure switches it off and shows the error notice. One
            // frame later the danger line takes over.
            Assert.False(Guard.SkillBox.Disabled);
            Assert.Equal("", Game.Line("LethalRPG Danger"));
            Engine.Frame();
            Assert.True(Guard.SkillBox.Disabled);
            Assert.Equal("LethalRPG error: Skill box was switched off after errors, the rest keeps working. See the BepInEx log; 'rpg info' lists it.", Lobby.Tip());
            Engine.Run(1);
            Assert.Equal("!! HUNTED BY BRACKEN !!", Game.Line("LethalRPG Danger"));
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>A fresh lobby, five frames on, in which the local player owns these (Game.Own).</summary>
        private static void Learn(params string[] buys)
        {
            // A fresh host lobby, then five frames before buying, so the host is settled before
            // Game.Own starts.
            Game.Host();
            Engine.Run(5);
            Game.Own(buys);
        }

        /// <summary>The skill box's shown rows, "LABEL: VALUE".</summary>
        private static string[] Box()
        {
            // FindObjectsOfType returns only active objects. The rows are read in order from 0,
            // and reading stops at the first index where the label or value is missing or hidden.
            var shown = Object.FindObjectsOfType<TextMeshProUGUI>().Where(t => t.name.StartsWith("LethalRPG SkillBox ")).ToList();
            var rows = new List<string>();
            for (int i = 0; ; i++)
            {
                var label = shown.FirstOrDefault(t => t.name == "LethalRPG SkillBox Label " + i);
                var value = shown.FirstOrDefault(t => t.name == "LethalRPG SkillBox Value " + i);
                if (label == null || value == null) return rows.ToArray();
                rows.Add(label.text + ": " + value.text);
            }
        }

        /// <summary>A cadaver growth in the scene; the local player's infection in it.</summary>
        private PlayerInfection Infection()
        {
            var go = new GameObject("Cadaver growth");
            made.Add(go);
            // The growth holds one infection per player, indexed by client id. The tests change
            // the local player's entry directly.
            return go.AddComponent<CadaverGrowthAI>().playerInfections[Game.Local.playerClientId];
        }

        private EnemyAI Enemy(string name, Vector3 at)
        {
            var go = new GameObject(name);
            made.Add(go);
            go.transform.position = at;
            var enemy = go.AddComponent<EnemyAI>();
            enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemy.enemyType.enemyName = name;
            // The enemy is spawned on the network and added to the round's enemy list. It starts
            // out chasing the local player, and the tests change the target or its movement
            // afterwards.
            enemy.NetworkObject.Spawn();
            enemy.targetPlayer = Game.Local;
            enemy.movingTowardsTargetPlayer = true;
            RoundManager.Instance.SpawnedEnemies.Add(enemy);
            return enemy;
        }

        private GrabbableObject Scrap(int value, bool inside = false, bool ship = false, bool metal = false)
        {
            var go = new GameObject("Scrap $" + value);
            made.Add(go);
            // A bare scrap item that is in no one's hands unless a test puts it in a slot. Inside,
            // ship and metal are set directly on it.
            var item = go.AddComponent<GrabbableObject>();
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.isScrap = true;
            item.itemProperties.isConductiveMetal = metal;
            item.scrapValue = value;
            item.isInFactory = inside;
            item.isInShipRoom = ship;
            return item;
        }

        /// <summary>An entrance pair: the door outside into the building and its way out inside, at the point.</summary>
        private void Exit(int id, Vector3 inside)
        {
            foreach (var into in new[] { true, false })
            {
                var go = new GameObject(into ? "Entrance" : "Exit");
                made.Add(go);
                // Both doors share the id. The outside door is placed 500 m away along +z, so it
                // is never the nearest; only the inside door at the given point counts.
                go.transform.position = into ? inside + new Vector3(0, 0, 500) : inside;
                var door = go.AddComponent<EntranceTeleport>();
                door.isEntranceToBuilding = into;
                door.entranceId = id;
            }
        }

        public void Dispose()
        {
            // Some objects may already be gone, for example an enemy whose object was destroyed.
            // The extra frame lets Unity carry out the deferred destroys before the next test.
            foreach (var go in made) if (go != null) Object.Destroy(go);
            Engine.Frame();
        }
    }
}
