// The tool, unique and ultimate skills change the game through their patched methods
// when the local player owns them, and not otherwise. Skills are bought at the ship's terminal.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using LethalRPG.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace LethalRPG.Tests
{
    /// <summary>
    /// xUnit makes a new instance of this class for each test and calls Dispose after it, so the
    /// scene list and the cleanup below belong to one test only.
    /// </summary>
    public class ToolSkillTests : IDisposable
    {
        /// <summary>
        /// Every GameObject made through Make is recorded here so that Dispose can destroy it once
        /// the test ends.
        /// </summary>
        private readonly List<GameObject> scene = new List<GameObject>();

        /// <summary>
        /// Makes a GameObject with the given name, layer and position, records it for cleanup, and
        /// returns a new component of type T on it. When box is given, a BoxCollider of that size
        /// is added first, so raycasts and aim checks can hit the object.
        /// </summary>
        private T Make<T>(string name, Vector3 at, Vector3? box = null, int layer = 0) where T : Component
        {
            var made = new GameObject(name);
            scene.Add(made);
            made.layer = layer;
            made.transform.position = at;
            if (box != null) made.AddComponent<BoxCollider>().size = box.Value;
            return made.AddComponent<T>();
        }

        /// <summary>
        /// Gives the local player an item built from props, held in slot 0. Set playerHeldBy before
        /// switching slots and grabbing, so that the grab runs as the local player's.
        /// </summary>
        private T Held<T>(Item props) where T : GrabbableObject
        {
            var item = Make<T>(props.itemName, Vector3.zero);
            item.itemProperties = props;
            item.playerHeldBy = Game.Local;
            Game.Local.SwitchToItemSlot(0, item);
            item.GrabItemOnClient();
            return item;
        }

        /// <summary>
        /// Builds a bare Item asset. Only the name and the scrap and conductive-metal flags are
        /// set; each caller sets any other property it needs.
        /// </summary>
        private static Item Props(string name, bool scrap = false, bool metal = false)
        {
            var props = ScriptableObject.CreateInstance<Item>();
            props.itemName = name;
            props.isScrap = scrap;
            props.isConductiveMetal = metal;
            return props;
        }

        /// <summary>A monster with 100 HP a metre ahead, at eye height: in reach of a shovel or a knife.</summary>
        private EnemyAI Monster()
        {
            var monster = Make<EnemyAI>("Monster", new Vector3(0f, 1.6f, 1f), new Vector3(0.5f, 0.5f, 0.5f));
            monster.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            monster.enemyHP = 100;
            // The collision helper points back to the monster, so weapon hits that land on its
            // collider are passed to this EnemyAI.
            monster.gameObject.AddComponent<EnemyAICollisionDetect>().mainScript = monster;
            return monster;
        }

        /// <summary>
        /// Reads a non-public field through Harmony's Traverse. The turret tests use it to check
        /// the private inCooldown flag.
        /// </summary>
        private static T Field<T>(object owner, string name) => Traverse.Create(owner).Field<T>(name).Value;

        public void Dispose()
        {
            // Several tests hold E. Release it here so a failed assertion cannot leave the key
            // down for the next test.
            Keyboard.current.Release(Key.E);
            foreach (var made in scene) if (made != null) UnityEngine.Object.Destroy(made);
            // Unity's Destroy only takes effect at the end of a frame, so one more frame is
            // stepped to remove the objects before the next test builds its scene.
            Engine.Frame(0.05f);
        }

        [Fact]
        public void HandymanFillsTheHoldBarFaster()
        {
            Game.Host();
            var hud = HUDManager.Instance;
            // Clears the bar and steps one 0.05 s frame. Then one HoldInteractionFill call for a 1
            // s hold adds 0.05 to the bar, which is the frame time divided by the hold time.
            float Fill()
            {
                hud.holdInteractionFillAmount.fillAmount = 0f;
                Engine.Frame(0.05f);
                hud.HoldInteractionFill(1f);
                return hud.holdInteractionFillAmount.fillAmount;
            }
            Assert.Equal(0.05f, Fill(), 4);
            Game.Own("handyman 2");
            // With handyman 2 the same frame adds 0.075 instead of 0.05, so the bar fills 1.5
            // times as fast.
            Assert.Equal(0.075f, Fill(), 4);
        }

        [Fact]
        public void AnalystScansFartherAway()
        {
            Game.Host();
            var node = Make<ScanNodeProperties>("Node", new Vector3(0f, 0f, 24f));
            // The node is 24 m away but allows only 20 m. The first ping must miss it, and the
            // second ping, made with analyst owned, must reach it.
            node.maxRange = 20;
            node.requiresLineOfSight = false;
            HUDManager.Instance.PingScan_performed(default);
            Assert.False(node.scanned);
            Game.Own("analyst");
            HUDManager.Instance.PingScan_performed(default);
            Assert.True(node.scanned);
        }

        [Fact]
        public void XRayScanShowsScrapAndHunterSenseEnemiesThroughWalls()
        {
            Game.Host();
            // A 10 by 10 m wall on layer 8 stands between the player and both nodes at 10 m. The
            // result then depends only on whether the skill lets a node be seen through walls.
            Make<BoxCollider>("Wall", new Vector3(0f, 1f, 5f), layer: 8).size = new Vector3(10f, 10f, 1f);
            var scrap = Make<ScanNodeProperties>("Scrap", new Vector3(0f, 1f, 10f));
            // Scan node type 2 is treated as scrap and type 1 as an enemy. X-ray is checked
            // against the first and Hunter Sense against the second.
            scrap.nodeType = 2;
            var enemy = Make<ScanNodeProperties>("Enemy", new Vector3(0f, 1f, 10f));
            enemy.nodeType = 1;
            var hud = HUDManager.Instance;
            Assert.False(hud.MeetsScanNodeRequirements(scrap, Game.Local));
            Game.Own("analyst 3", "xray");
            Assert.True(hud.MeetsScanNodeRequirements(scrap, Game.Local));
            // X-ray alone must not reveal the enemy node, so each skill opens exactly its own node
            // type.
            Assert.False(hud.MeetsScanNodeRequirements(enemy, Game.Local));
            Game.Own("analyst 4", "huntersense");
            Assert.True(hud.MeetsScanNodeRequirements(enemy, Game.Local));
        }

        [Fact]
        public void ElectricianMakesAHeldBatteryLastLonger()
        {
            Game.Host();
            var props = Props("Flashlight");
            props.requiresBattery = true;
            var light = Held<GrabbableObject>(props);
            float Drain()
            {
                // Each call puts in a fresh full battery, runs 20 steps of 0.05 s (1 s), and
                // returns the charge used.
                light.insertedBattery = new Battery(false, 1f);
                light.isBeingUsed = true;
                Engine.Run(20, 0.05f);
                return 1f - light.insertedBattery.charge;
            }
            // Without the skill, 1/60 of the charge is used per second, so the battery lasts 60 s.
            // With electrician 4 it uses 0.5/60, so the battery lasts 120 s.
            Assert.Equal(1f / 60f, Drain(), 4);
            Game.Own("electrician 4");
            Assert.Equal(0.5f / 60f, Drain(), 4);
        }

        [Fact]
        public void AppraiserRaisesTheValueOfPickedUpScrapOnce()
        {
            Game.Host();
            var item = Make<GrabbableObject>("Brass bell", new Vector3(0f, 1.6f, 1.5f), new Vector3(0.5f, 0.5f, 0.5f));
            item.itemProperties = Props("Brass bell", scrap: true);
            item.scrapValue = 100;
            // The item is spawned on the network so that the player's interact can pick it up like
            // real scrap.
            item.NetworkObject.Spawn();
            void GrabAndDrop()
            {
                Game.Local.Interact_performed(default);
                // Twelve steps of 0.05 s give the grab time to finish before the test checks who
                // holds the item.
                Engine.Run(12, 0.05f);
                Assert.Same(Game.Local, item.playerHeldBy);
                Game.Local.Discard_performed(default);
            }
            GrabAndDrop();
            Assert.Equal(100, item.scrapValue);
            Game.Own("strength 4", "packmule", "appraiser");
            GrabAndDrop();
            // The first pickup with appraiser owned raises 100 to 115, a 15 % raise. The third
            // pickup must leave it at 115, because the raise is applied to an item only once.
            Assert.Equal(115, item.scrapValue);
            GrabAndDrop();
            Assert.Equal(115, item.scrapValue);
        }

        [Fact]
        public void BargainHunterLowersStorePrices()
        {
            Game.Host();
            var terminal = Game.Terminal;
            Lobby.Type("flashlight");
            // This assertion fixes the credit balance after a full-price flashlight, so the next
            // purchase can be compared against it.
            Assert.Equal(45, terminal.groupCredits);
            Game.Own("bargainhunter 4");
            Lobby.Type("flashlight");
            // After bargainhunter 4 the same order takes 12 credits, from 45 down to 33.
            Assert.Equal(33, terminal.groupCredits);
        }

        [Fact]
        public void WristwatchKeepsTheClockShownInside()
        {
            Game.Host();
            var clock = HUDManager.Instance.Clock;
            // Inside the factory, asking to hide the clock gives a target alpha of 0 after a
            // frame.
            Game.Local.isInsideFactory = true;
            HUDManager.Instance.SetClockVisible(false);
            Engine.Frame(0.05f);
            Assert.Equal(0f, clock.targetAlpha);
            Game.Own("electrician", "wristwatch");
            HUDManager.Instance.SetClockVisible(false);
            // With wristwatch owned, the same hide call leaves the target alpha at 1 straight
            // away, with no frame stepped.
            Assert.Equal(1f, clock.targetAlpha);
        }

        [Fact]
        public void LockpickerPicksTheAimedLockedDoorAndItsTwinWhileInteractIsHeld()
        {
            Game.Host();
            var door = Make<DoorLock>("Door", new Vector3(0f, 1.6f, 1.5f), new Vector3(1f, 2f, 0.2f), layer: 9);
            var twin = Make<DoorLock>("Twin", new Vector3(1f, 1.6f, 1.5f));
            // Only the aimed door has a collider, on layer 9. The twin sits 1 m to the side and is
            // reached only through the twinDoor link.
            door.isLocked = twin.isLocked = true;
            door.twinDoor = twin;
            Keyboard.current.Hold(Key.E);
            // Holding E for 240 steps (12 s) without the skill must neither unlock the door nor
            // show any prompt.
            Engine.Run(240, 0.05f);
            Assert.True(door.isLocked);
            Assert.Equal("", Game.Local.cursorTip.text);
            Keyboard.current.Release(Key.E);

            Game.Own("handyman 2", "lockpicker");
            // One frame is enough for the aim check to find the door and show the pick prompt.
            Engine.Frame(0.05f);
            Assert.Equal("Pick lock : [Hold E]", Game.Local.cursorTip.text);
            Keyboard.current.Hold(Key.E);
            // After 101 steps (5.05 s) of holding, the door is still locked and the countdown
            // reads 2 s. After 40 more steps (7.05 s in all), both doors are open, so the pick
            // finishes between those two times.
            Engine.Run(101, 0.05f);
            Assert.Equal("Picking lock... 2s", Game.Local.cursorTip.text);
            Assert.True(door.isLocked);
            Engine.Run(40, 0.05f);
            Assert.False(door.isLocked);
            Assert.False(twin.isLocked);
        }

        [Fact]
        public void FieldHackerHacksTheAimedTurretWhileInteractIsHeldThenRefusesWhileItReboots()
        {
            Game.Host();
            var turret = Make<TerminalAccessibleObject>("Turret", new Vector3(0f, 1.6f, 2f));
            turret.gameObject.AddComponent<Turret>();
            turret.objectCode = "a1";
            Keyboard.current.Hold(Key.E);
            // Eighty steps (4 s) of holding E at the turret without the skill must not push it
            // into cooldown.
            Engine.Run(80, 0.05f);
            Assert.False(Field<bool>(turret, "inCooldown"));
            Keyboard.current.Release(Key.E);

            Game.Own("handyman 4", "lockpicker", "fieldhacker");
            Engine.Frame(0.05f);
            Assert.Equal("Hack turret : [Hold E]", Game.Local.cursorTip.text);
            Keyboard.current.Hold(Key.E);
            // After 11 steps (0.55 s) the prompt shows 1 s left. After 21 more steps (1.6 s in
            // all) the turret is in cooldown and the prompt refuses further hacks while it
            // reboots.
            Engine.Run(11, 0.05f);
            Assert.Equal("Hacking turret... 1s", Game.Local.cursorTip.text);
            Assert.False(Field<bool>(turret, "inCooldown"));
            Engine.Run(21, 0.05f);
            Assert.True(Field<bool>(turret, "inCooldown"));
            Assert.Equal("Hack turret : rebooting...", Game.Local.cursorTip.text);
        }

        [Fact]
        public void FieldHackerOffersOnlyDevicesInReachAndSightAndRefusesAnUnpoweredDoor()
        {
            Game.Host();
            Game.Own("handyman 4", "lockpicker", "fieldhacker");
            var turret = Make<TerminalAccessibleObject>("Turret", new Vector3(0f, 1.6f, 6f));
            turret.gameObject.AddComponent<Turret>();
            // At 6 m the turret is beyond reach, so no prompt appears even after a full search.
            Engine.Run(41, 0.05f); // devices are looked for every 2 s
            Assert.Equal("", Game.Local.cursorTip.text);
            turret.transform.position = new Vector3(0f, 1.6f, 3f);
            // The turret is now at 3 m, which is in reach. A wall at 1.5 m blocks the line of
            // sight, so the prompt must still be empty.
            var wall = Make<BoxCollider>("Wall", new Vector3(0f, 1.6f, 1.5f));
            wall.size = new Vector3(4f, 4f, 0.2f);
            Engine.Frame(0.05f);
            Assert.Equal("", Game.Local.cursorTip.text);
            UnityEngine.Object.Destroy(wall.gameObject);
            // The wall is removed by Destroy at the end of the frame, so two steps are run before
            // the prompt is expected.
            Engine.Run(2, 0.05f);
            Assert.Equal("Hack turret : [Hold E]", Game.Local.cursorTip.text);

            UnityEngine.Object.Destroy(turret.gameObject);
            // Unpowered, the door stands open: the view line meets its side, off the doorway.
            var door = Make<TerminalAccessibleObject>("Big door", new Vector3(0.7f, 1.6f, 2f), new Vector3(2f, 3f, 0.2f));
            door.isBigDoor = true;
            // isPoweredOn is not public, so it is set through Traverse to model a door with no
            // power.
            Traverse.Create(door).Field("isPoweredOn").SetValue(false);
            Engine.Run(41, 0.05f);
            // The door is still offered, but the prompt says it cannot be overridden without
            // power.
            Assert.Equal("Override door : no power", Game.Local.cursorTip.text);
        }

        [Fact]
        public void CoilBreakerShutsDownTheAimedCoilHeadForItsDurationThenRecharges()
        {
            Game.Host();
            var coil = Make<SpringManAI>("Coil head", new Vector3(0f, 1f, 2.5f), new Vector3(1f, 2f, 1f));
            coil.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            coil.mainCollider = coil.GetComponent<BoxCollider>();
            coil.NetworkObject.Spawn();
            // The coil head is added to the spawned-enemy list and given a main collider, so it is
            // set up like a spawned enemy for the aim search to find.
            RoundManager.Instance.SpawnedEnemies.Add(coil);
            Keyboard.current.Hold(Key.E);
            // Three seconds of holding E without the skill must leave the coil head powered.
            Engine.Run(60, 0.05f);
            Assert.False(CoilBreaker.IsPoweredDown(coil));
            Keyboard.current.Release(Key.E);

            Game.Own("brawler 3", "concussiveblows", "coilbreaker");
            Engine.Frame(0.05f);
            Assert.Equal("Shut down coil head : [Hold E]", Game.Local.cursorTip.text);
            Keyboard.current.Hold(Key.E);
            // A 2.1 s hold (42 steps) shuts it down. Its cooldown phase then sits just under 30 s,
            // the duration named in the console line.
            Engine.Run(42, 0.05f);
            Assert.True(CoilBreaker.IsPoweredDown(coil));
            Assert.InRange(coil.onCooldownPhase, 29.8f, 30f);
            Assert.Equal("Coil head is powered down", Game.Local.cursorTip.text);
            Assert.Contains(") shut down a coil head for 30 s", Game.Console);
            Keyboard.current.Release(Key.E);

            // Another 610 steps (30.5 s) outlast the 30 s shutdown. The skill is still recharging,
            // and more than four minutes of recharge remain on the prompt.
            Engine.Run(610, 0.05f);
            Assert.False(CoilBreaker.IsPoweredDown(coil));
            Assert.StartsWith("Coil Breaker recharging 4:", Game.Local.cursorTip.text);
        }

        [Fact]
        public void BrawlerAddsItsBonusToShovelAndKnifeHitsOnMonstersButNotOnPlayers()
        {
            Game.Host();
            StartOfRound.Instance.StartGame();
            var monster = Monster();
            var shovel = Held<Shovel>(Props("Shovel"));
            // Without the skill a shovel hit takes 1 HP, from 100 to 99.
            shovel.HitShovel();
            Assert.Equal(99, monster.enemyHP);

            Game.Own("brawler 2");
            shovel.HitShovel();
            // With brawler 2 a shovel hit takes 3 HP (99 to 96) and a knife hit takes 2 HP (96 to
            // 94), so the bonus is added to both weapons.
            Assert.Equal(96, monster.enemyHP);
            var knife = Held<KnifeItem>(Props("Kitchen knife"));
            knife.HitKnife();
            Assert.Equal(94, monster.enemyHP);

            // The monster is moved out of reach and a crewmate stands 1 m ahead with a collider at
            // chest height, so the next swing lands on the player.
            monster.transform.position = new Vector3(0f, 1.6f, 5f);
            var mate = StartOfRound.Instance.allPlayerScripts[1];
            mate.transform.position = new Vector3(0f, 0f, 1f);
            mate.gameObject.AddComponent<BoxCollider>().center = new Vector3(0f, 1.5f, 0f);
            var shovelAgain = Held<Shovel>(Props("Shovel"));
            shovelAgain.HitShovel();
            // The crewmate ends at 80 health, the value the test expects when no brawler bonus is
            // added to hits on players.
            Assert.Equal(80, mate.health);
        }

        [Fact]
        public void ConcussiveBlowsStunAMonsterAtMostOncePerCooldown()
        {
            Game.Host();
            var monster = Monster();
            var shovel = Held<Shovel>(Props("Shovel"));
            shovel.HitShovel();
            Assert.Equal(0f, monster.stunNormalizedTimer);

            Game.Own("brawler 2", "concussiveblows");
            shovel.HitShovel();
            // With the skill, one hit sets the normalized stun timer to 0.75 and records the local
            // player as the stunner.
            Assert.Equal(0.75f, monster.stunNormalizedTimer);
            Assert.Same(Game.Local, monster.stunnedByPlayer);
            Engine.Run(20, 0.05f);
            // One second later the stun has worn off, and a new hit must not stun again because
            // the skill is on cooldown.
            shovel.HitShovel();
            Assert.True(monster.stunNormalizedTimer <= 0f);
            Engine.Run(110, 0.05f);
            // After 110 more steps (6.5 s since the first stun) the cooldown is over and a hit
            // stuns again at 0.75.
            shovel.HitShovel();
            Assert.Equal(0.75f, monster.stunNormalizedTimer);
        }

        [Fact]
        public void MarksmanShortensTheShotgunReload()
        {
            Game.Host();
            var shotgun = Held<ShotgunItem>(Props("Shotgun"));
            float Reload()
            {
                // Each call empties the gun, starts a reload, and steps 0.05 s frames until
                // reloading ends. The ranges allow up to a few frames of overshoot.
                shotgun.shellsLoaded = 0;
                shotgun.StartReloadGun();
                float started = Time.time;
                while (shotgun.isReloading) Engine.Frame(0.05f);
                return Time.time - started;
            }
            Assert.InRange(Reload(), 2.0f, 2.2f);
            Game.Own("marksman");
            // With marksman the reload ends between 1.7 and 1.9 s instead of between 2.0 and 2.2
            // s.
            Assert.InRange(Reload(), 1.7f, 1.9f);
        }

        [Fact]
        public void IronGripKeepsItemsFromFleaAndFoxAndTheGroundUnderTheSnake()
        {
            Game.Host();
            var lamp = Held<GrabbableObject>(Props("Flashlight"));
            Make<CentipedeAI>("Snare flea", Vector3.zero).ClingToPlayer(Game.Local);
            // Without the skill, the snare flea's cling empties slot 0, so a new lamp is handed
            // over before the fox is tried.
            Assert.Null(Game.Local.ItemSlots[0]);
            lamp = Held<GrabbableObject>(Props("Flashlight"));
            var fox = Make<BushWolfEnemy>("Fox", Vector3.zero);
            fox.targetPlayer = Game.Local;
            fox.draggingPlayer = true;
            Engine.Frame(0.05f);
            Assert.Null(Game.Local.ItemSlots[0]);
            fox.draggingPlayer = false;
            var snake = Make<FlowerSnakeEnemy>("Tulip snake", Vector3.zero);
            snake.clingingToPlayer = Game.Local;
            snake.StartLiftingClungPlayer();
            Assert.True(Game.Local.jetpackControls);
            // The flags set by the snake's lift are cleared, so the check with the skill starts
            // from the ground.
            Game.Local.jetpackControls = snake.activatedFlight = false;

            Game.Own("strength 2", "irongrip");
            lamp = Held<GrabbableObject>(Props("Flashlight"));
            Make<CentipedeAI>("Snare flea", Vector3.zero).ClingToPlayer(Game.Local);
            // With irongrip the same lamp stays in slot 0 through the flea's cling and the fox's
            // drag, and the snake can no longer lift the player.
            Assert.Same(lamp, Game.Local.ItemSlots[0]);
            fox.draggingPlayer = true;
            Engine.Frame(0.05f);
            Assert.Same(lamp, Game.Local.ItemSlots[0]);
            snake.StartLiftingClungPlayer();
            Assert.False(Game.Local.jetpackControls);
            Assert.False(snake.activatedFlight);
        }

        [Fact]
        public void LightningRodKeepsTheStormOffTheMetalItemsOfItsOwner()
        {
            // Starts a round, hands over a metal shovel, runs a storm for 100 steps (5 s), and
            // returns the local player's health. The item and the storm are destroyed so they do
            // not carry over into the next call.
            int Storm()
            {
                StartOfRound.Instance.StartGame();
                var item = Held<GrabbableObject>(Props("Shovel", metal: true));
                var storm = Make<StormyWeather>("Storm", Vector3.zero);
                storm.staticElectricityParticle = storm.gameObject.AddComponent<ParticleSystem>();
                Engine.Run(100, 0.05f);
                UnityEngine.Object.Destroy(item.gameObject);
                UnityEngine.Object.Destroy(storm.gameObject);
                return Game.Local.health;
            }
            Game.Host();
            // Without the skill the storm brings the holder of the metal item to 0 health. With
            // lightningrod the holder ends at 100.
            Assert.Equal(0, Storm());
            Game.Host();
            Game.Own("strength 2", "irongrip", "electrician 4", "lightningrod");
            Assert.Equal(100, Storm());
        }

        [Fact]
        public void SalvageInsuranceKeepsTheShipScrapWhenTheCrewIsWipedOut()
        {
            // Puts two 50-value scrap bars in the ship room, starts a round, kills the local
            // player, and ends the round. It returns the bars that were not destroyed, using
            // Unity's null check on destroyed objects.
            List<GrabbableObject> Wipe()
            {
                var loot = Enumerable.Range(0, 2).Select(i =>
                {
                    var item = Make<GrabbableObject>("Gold bar", new Vector3(i, 0f, -5f));
                    item.itemProperties = Props("Gold bar", scrap: true);
                    item.scrapValue = 50;
                    item.isInShipRoom = true;
                    return item;
                }).ToList();
                StartOfRound.Instance.StartGame();
                Game.Local.KillPlayer(Vector3.zero);
                StartOfRound.Instance.EndOfGame();
                Engine.Frame(0.05f);
                return loot.Where(item => item != null).ToList();
            }
            Game.Host();
            Assert.Empty(Wipe());
            Game.Host();
            // The run journal is turned on so that the salvage record can be read from the journal
            // file afterwards.
            Plugin.Cfg.RecordRunJournal.Value = true;
            Game.Own("strength 2", "irongrip", "inventory 3", "salvageinsurance");
            Assert.Equal(2, Wipe().Count);
            // Both bars are kept: 2 items worth 2 × 50 = 100, with none lost.
            Assert.Contains("Salvage Insurance: kept 2 scrap items worth 100 after a crew wipe (0 lost)", Game.Console);
            // The tip is checked 170 steps (8.5 s) later.
            Engine.Run(170, 0.05f);
            Assert.Equal("Salvage Insurance: The crew was wiped out, but 2 scrap items ($100) on the ship were saved.", Lobby.Tip());
            // Single requires that exactly one journal file exists under the BepInEx root. The
            // salvage record is read from its last line.
            var journal = Directory.GetFiles(Paths.BepInExRootPath, "journal-*.jsonl", SearchOption.AllDirectories).Single();
            Assert.Contains("\"salvage\":{\"kept\":2,\"value\":100,\"lost\":0}", File.ReadAllLines(journal).Last());
        }

        [Fact]
        public void GunkProofClearsTheVisorFasterAndSlipsLessOnSlime()
        {
            Game.Host();
            var hud = HUDManager.Instance;
            var stingray = Make<StingrayAI>("Gunkfish", Vector3.zero);
            hud.spitOnCameraAlpha = 0f;
            Engine.Frame(0.05f);
            // In one 0.05 s frame the visor value moves from 0 to 0.0025. With gunkproof it moves
            // to 0.005, twice as far.
            Assert.Equal(0.0025f, hud.spitOnCameraAlpha, 5);
            stingray.MakePlayerSlipOnSlime(Game.Local);
            // Slipping on slime sets the slippery value to 5. With gunkproof it is 2.5, half as
            // much.
            Assert.Equal(5f, Game.Local.slipperyFloor);

            Game.Own("surefooted 2", "gunkproof");
            hud.spitOnCameraAlpha = 0f;
            Engine.Frame(0.05f);
            Assert.Equal(0.005f, hud.spitOnCameraAlpha, 5);
            stingray.MakePlayerSlipOnSlime(Game.Local);
            Assert.Equal(2.5f, Game.Local.slipperyFloor);
        }

        [Fact]
        public void PestControlKillsFasterSavesTheTankAndHealsMore()
        {
            Game.Host();
            // The plant sits 2 m ahead and the crewmate 3 m ahead, behind it, so the spray line
            // meets the plant first.
            var plant = Make<CadaverGrowthAI>("Cadaver plant", new Vector3(0f, 1.6f, 2f), new Vector3(1f, 1f, 1f));
            plant.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            var mate = StartOfRound.Instance.allPlayerScripts[1];
            mate.transform.position = new Vector3(0f, 0f, 3f);
            var mateBox = mate.gameObject.AddComponent<BoxCollider>();
            mateBox.center = new Vector3(0f, 1.6f, 0f);
            var props = Props("Weed killer");
            var spray = Held<SprayPaintItem>(props);
            spray.isWeedKillerSprayBottle = true;
            (float plantSize, float tank, float infection) Spray()
            {
                // Each call restores the plant's size and collider and refills the tank, then
                // sprays for 20 steps (1 s) at the plant.
                plant.transform.localScale = Vector3.one;
                plant.GetComponent<BoxCollider>().enabled = true;
                spray.sprayCanTank = 1f;
                spray.isSpraying = true;
                Engine.Run(20, 0.05f);
                float size = plant.transform.localScale.x, tank = 1f - spray.sprayCanTank;
                // The plant's collider is switched off so the spray reaches the crewmate behind
                // it. The crewmate is given a half-full infection meter, and another second of
                // spraying follows.
                plant.GetComponent<BoxCollider>().enabled = false;
                plant.playerInfections[1].infected = true;
                plant.playerInfections[1].infectionMeter = 0.5f;
                Engine.Run(20, 0.05f);
                spray.isSpraying = false;
                return (size, tank, 0.5f - plant.playerInfections[1].infectionMeter);
            }
            var without = Spray();
            // In one second of spraying, without the skill the plant shrinks by 0.22, 1/15 of the
            // tank is used and the infection falls by 0.1. With pestcontrol these become 0.44,
            // 1/30 and 0.2.
            Assert.Equal(0.78f, without.plantSize, 3);
            Assert.Equal(1f / 15f, without.tank, 3);
            Assert.Equal(0.1f, without.infection, 3);
            Game.Own("medic 2", "pestcontrol");
            var with = Spray();
            Assert.Equal(0.56f, with.plantSize, 3);
            Assert.Equal(1f / 30f, with.tank, 3);
            Assert.Equal(0.2f, with.infection, 3);
        }

        [Fact]
        public void GentleCollectorLowersTheChanceANoisyItemGoesOffAndRollsOutOfThePocket()
        {
            Game.Host();
            var toy = Make<AnimatedItem>("Toy robot", Vector3.zero);
            toy.itemAnimator = toy.gameObject.AddComponent<Animator>();
            toy.itemProperties = Props("Toy robot", scrap: true);
            toy.playerHeldBy = Game.Local;
            int GoesOff(int chance, bool fromPocket)
            {
                // Sets the trigger chance, then equips the toy 200 times, pocketing it first when
                // fromPocket is set. It counts the equips after which the animator's Grab flag is
                // on.
                toy.chanceToTriggerAnimation = chance;
                int off = 0;
                for (int i = 0; i < 200; i++)
                {
                    if (fromPocket) toy.PocketItem();
                    toy.EquipItem();
                    if (toy.itemAnimator.GetBool("Grab")) off++;
                }
                return off;
            }
            // At chance 99 every equip sets the flag, and a chance of 0 still sets it on every
            // equip out of the pocket.
            Assert.Equal(200, GoesOff(99, false));
            Assert.Equal(200, GoesOff(0, true));
            Game.Own("sneak 2", "gentlecollector");
            // With the skill, chance 99 gives between 50 and 150 of 200 at random, and equips out
            // of the pocket no longer set the flag at all.
            Assert.InRange(GoesOff(99, false), 50, 150);
            Assert.Equal(0, GoesOff(0, true));
        }

        [Fact]
        public void OverchargeSlowsTheZapGunsHeatAndPullOnAMonster()
        {
            Game.Host();
            var monster = Make<EnemyAI>("Monster", new Vector3(0f, 0f, 3f));
            var gun = Held<PatcherTool>(Props("Zap gun"));
            (float heat, float pull) Shock()
            {
                // Each call resets the heat and the shock time, then shocks the monster for 10
                // steps (0.5 s).
                gun.gunOverheat = gun.timeSpentShocking = 0f;
                gun.isShocking = true;
                gun.shockedTargetScript = monster.gameObject.AddComponent<EnemyAICollisionDetect>();
                Engine.Run(10, 0.05f);
                gun.isShocking = false;
                return (gun.gunOverheat, gun.timeSpentShocking);
            }
            var without = Shock();
            // Heat grows at 1/14 + 1/20 per second, so 0.5 s gives 0.5 × 0.1214 ≈ 0.0607.
            // Overcharge counts only 0.25 s' worth of both heat and pull.
            Assert.Equal(0.5f * (1f / 14f + 1f / 20f), without.heat, 4);
            Assert.Equal(0.5f, without.pull, 4);
            Game.Own("electrician 2", "overcharge");
            var with = Shock();
            Assert.Equal(0.25f * (1f / 14f + 1f / 20f), with.heat, 4);
            Assert.Equal(0.25f, with.pull, 4);
        }

        [Fact]
        public void MechanicHalvesTheCruisersDamageAndDoublesTheOil()
        {
            Game.Host();
            var cruiser = Make<VehicleController>("Cruiser", Vector3.zero);
            cruiser.currentDriver = Game.Local;
            cruiser.DealPermanentDamage(10);
            // Ten damage leaves the cruiser at 20 HP, and oil adds 4 HP. With mechanic, ten damage
            // takes only 5 (24 to 19) and oil adds 8 (19 to 27).
            Assert.Equal(20, cruiser.carHP);
            cruiser.AddEngineOil();
            Assert.Equal(24, cruiser.carHP);

            Game.Own("handyman 2", "mechanic");
            cruiser.DealPermanentDamage(10);
            Assert.Equal(19, cruiser.carHP);
            cruiser.AddEngineOil();
            Assert.Equal(27, cruiser.carHP);
        }

        [Fact]
        public void TrainedEyesThinsTheFogWhileAFrameRendersAndGivesItBackAfter()
        {
            Game.Host();
            var fog = Make<LocalVolumetricFog>("Fog", Vector3.zero);
            TimeOfDay.Instance.foggyWeather = fog;
            float rendered = 0f;
            // Records the fog's mean free path at the moment rendering begins, which is the value
            // the frame is drawn with.
            Action<ScriptableRenderContext, List<Camera>> look = (context, cameras) => rendered = fog.parameters.meanFreePath;
            RenderPipelineManager.beginContextRendering += look;
            try
            {
                Engine.Frame(0.05f);
                Assert.Equal(10f, rendered);
                Game.Own("marksman 2", "trainedeyes");
                Engine.Frame(0.05f);
                // With trainedeyes the frame renders at 25 instead of 10, a 2.5 times thinner fog.
                // After the frame the stored value is back at 10.
                Assert.Equal(25f, rendered, 3);
                Assert.Equal(10f, fog.parameters.meanFreePath);
            }
            finally
            {
                // The render event is static, so the handler is removed even if an assertion
                // fails. Otherwise it would keep running in later tests.
                RenderPipelineManager.beginContextRendering -= look;
            }
        }
    }
}
