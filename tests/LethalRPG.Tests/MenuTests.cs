// The skill menu driven by its key and by clicks on the buttons
// it draws, and the two companion plugins registered the way Plugin.Awake registers them.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalRPG.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LethalRPG.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it. Dispose clears the
    /// companion plugins and input hooks that tests put into static state.
    /// </summary>
    public class MenuTests : IDisposable
    {
        /// <summary>
        /// These are the keys under which the companions appear in Chainloader.PluginInfos. Dispose
        /// removes both, so an installed companion does not reach the next test.
        /// </summary>
        private const string LethalConfigGuid = "ainavt.lc.lethalconfig";
        private const string InputUtilsGuid = "com.rune580.LethalCompanyInputUtils";

        // ---- open and close ----

        [Fact]
        public void TheKeyOpensANewcomerOnTheGuideAndTheKeyEscOrTheTerminalCloseIt()
        {
            var local = Game.HostReady();

            // The first K opens the menu on the guide page. Digit1 then switches to the page whose
            // first row is Stamina.
            Press(Key.K);
            Assert.True(SkillMenu.IsOpen);
            Assert.True(local.inSpecialMenu);
            Assert.True(Shown("HOW LETHALRPG WORKS ON THIS SHIP"));
            Press(Key.Digit1);
            Assert.True(Shown("STAMINA"));

            // Closing clears the special-menu flag and draws nothing, so the last IMGUI frame is
            // empty.
            Press(Key.K);
            Assert.False(local.inSpecialMenu);
            Assert.Empty(Imgui.LastFrame);
            // Only the first open in a lobby lands on the guide.
            Press(Key.K);
            Assert.True(Shown("STAMINA"));

            // ESC: the game drops the special-menu flag.
            local.inSpecialMenu = false;
            // The menu sees the dropped flag on the next frame and closes.
            Engine.Frame();
            Assert.False(SkillMenu.IsOpen);

            Press(Key.K);
            // Entering the terminal closes an open menu on the next frame. K pressed while the
            // terminal is in use does not open it.
            Game.Terminal.BeginUsingTerminal();
            Engine.Frame();
            Assert.False(SkillMenu.IsOpen);
            Press(Key.K);
            Assert.False(SkillMenu.IsOpen);
        }

        [Fact]
        public void WhileOpenTheItemKeysAreSkippedAndTheQuickMenuFlagIsHeld()
        {
            var local = Game.HostReady();
            // A flashlight held in slot 0 gives the discard action something to drop.
            var item = new GameObject("Flashlight").AddComponent<GrabbableObject>();
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.isHeld = true;
            item.playerHeldBy = local;
            local.ItemSlots[0] = local.currentlyHeldObjectServer = item;

            Press(Key.K);
            // The extra frame lets the game's own update run while the menu is open.
            Engine.Frame();
            // The game's QuickMenuManager.Update sets the flag from its own closed menu each frame.
            Assert.True(local.quickMenuManager.isMenuOpen);
            // The discard input is ignored while the menu is open, so the item stays in hand.
            local.Discard_performed(default);
            Assert.Same(item, local.currentlyHeldObjectServer);

            Press(Key.K);
            Assert.False(local.quickMenuManager.isMenuOpen);
            // With the menu closed, the same input drops the item.
            local.Discard_performed(default);
            Assert.Null(local.currentlyHeldObjectServer);
        }

        // ---- the upgrade pages and the tree ----

        [Fact]
        public void BuyAndMaxClicksBuyLevelsWithTheBudgetOnlyOnTheShip()
        {
            var local = Game.HostReady();
            // The asserts imply a budget of $200 here. Stamina level 1 costs $50 (200 to 150). MAX
            // then ends at level 2, which costs $75 (150 to 75).
            Game.MeetQuota(400);
            Press(Key.K);
            Press(Key.Digit1);

            // The first row is Stamina.
            Click("BUY");
            Assert.Equal(1, Game.P(local).GetLevel(UpgradeType.Stamina));
            Assert.Equal(150, Game.P(local).Budget);
            Assert.True(Shown(">> Stamina upgraded to level 1 for $50."));
            Click("MAX");
            Assert.Equal(2, Game.P(local).GetLevel(UpgradeType.Stamina));
            Assert.Equal(75, Game.P(local).Budget);
            Assert.True(Shown("BUDGET $75    XP 10"));

            // Once the round has started and the player is outside the hangar ship, BUY is drawn
            // disabled.
            StartOfRound.Instance.StartGame();
            local.isInHangarShipRoom = false;
            Engine.Frame();
            Assert.False(Imgui.LastFrame.First(r => r.Text == "BUY").Enabled);
        }

        [Fact]
        public void TheTreeSelectsASkillShowsWhatItNeedsAndBuysFromItsBox()
        {
            var local = Game.HostReady();
            // Digit3 opens the page with the TREE button. The chosen view is stored in the
            // SkillView setting.
            Game.MeetQuota(200);
            Game.MeetQuota(200);
            Press(Key.K);
            Press(Key.Digit3);
            Click("TREE");
            Assert.Equal(SkillView.Tree, Plugin.Cfg.SkillView.Value);

            // Wristwatch is selected before Electrician is owned, so its box shows LEARN disabled.
            Click(Node("WRISTWATCH"));
            Assert.True(Shown("WRISTWATCH  //  UNIQUE SKILL"));
            Assert.False(Imgui.LastFrame.First(r => r.Text == "LEARN").Enabled);

            // Once Electrician is bought, Wristwatch can be learned, and 5 XP remains afterwards.
            Click(Node("ELECTRICIAN"));
            Click("BUY");
            Assert.Equal(1, Game.P(local).GetLevel(UpgradeType.Electrician));
            Click(Node("WRISTWATCH"));
            Click("LEARN");
            Assert.Equal(1, Game.P(local).GetLevel(UpgradeType.Wristwatch));
            Assert.Equal(5, Game.P(local).Xp);

            // A second click on the selected node clears the selection.
            Click(Node("WRISTWATCH"));
            Assert.True(Shown("CAN BUY NOW"));
        }

        // ---- stats, respec and the rules tab ----

        [Fact]
        public void RespecIsArmedByItsButtonAndRunsOnlyFromTheDelayedConfirm()
        {
            var local = Game.HostReady();
            Game.MeetQuota(400);
            // The terminal buys two Stamina levels, $50 plus $75, leaving $75 of $200.
            // QuitTerminal is needed because, as the first test shows, K does not open the menu
            // while the terminal is in use.
            Lobby.Type("rpg buy stamina 2");
            Game.Terminal.QuitTerminal();
            Press(Key.K);
            Press(Key.Digit5);

            Click("RESPEC");
            // The click that armed it must not also confirm it.
            Assert.False(Imgui.LastFrame.First(r => r.Text == "CONFIRM RESPEC").Enabled);
            // A click on the disabled confirm changes nothing, so the level stays at 2.
            Click("CONFIRM RESPEC");
            Assert.Equal(2, Game.P(local).GetLevel(UpgradeType.Stamina));

            // After ten more frames the confirm is enabled. Respec resets Stamina to 0 and returns
            // $62 of the $125 spent, giving 75 + 62.
            Engine.Run(10);
            Click("CONFIRM RESPEC");
            Assert.Equal(0, Game.P(local).GetLevel(UpgradeType.Stamina));
            Assert.Equal(75 + 62, Game.P(local).Budget);
            Assert.True(Shown("RESPEC"));
        }

        [Fact]
        public void DebugButtonsActForThePlayerPickedInTheRulesTab()
        {
            var local = Game.HostReady();
            // Debug buttons need the DebugCommands setting. Join(1) adds client 1, which appears
            // as P2 on page 7.
            Plugin.Cfg.DebugCommands.Value = true;
            var client = Game.Join(1);
            Press(Key.K);
            Press(Key.Digit7);

            Click("P2");
            Click("+$500 BUDGET");
            // Only the picked player, P2, gets the $500; the host stays at 0.
            Assert.Equal((0, 500), (Game.P(local).Budget, Game.P(client).Budget));
            Assert.True(Shown("DEBUG: ACTING AS P2 (RULES TAB)"));

            // After ALL is picked, the next debug button acts on every player, host included.
            Click("ALL");
            Click("+100 XP");
            Assert.Equal((100, 100), (Game.P(local).Xp, Game.P(client).Xp));
        }

        // ---- LethalConfig ----

        [Fact]
        public void LethalConfigGetsEverySettingWithItsLockAndTheModDescription()
        {
            Game.HostReady();
            Game.Install(LethalConfigGuid, "LethalConfig", "1.4.1");
            // Register runs the private registration method as Plugin.Awake does.
            Register("RegisterLethalConfig");

            var items = LethalConfigManager.Items;
            // The console line states the number of registered items, so it must match the count
            // in the menu.
            Assert.Contains($"LethalConfig 1.4.1: {items.Count} settings of LethalRPG in its menu, each applies at once", Game.Console);
            Assert.Contains(items, i => i is BoolCheckBoxConfigItem);
            Assert.Contains(items, i => i is IntSliderConfigItem);
            Assert.Contains(items, i => i is FloatSliderConfigItem);
            Assert.All(items, i => Assert.False(i.Options.RequiresRestart));
            // The same entries, in the same order, are handed to LethalConfig to skip in its
            // automatic generation.
            Assert.Equal(items.Select(i => i.Entry), LethalConfigManager.SkippedAutoGen);
            Assert.StartsWith("Upgrades, unique skills and ultimates", LethalConfigManager.ModDescription);

            // The lock is asked each time the menu shows the item.
            var currency = items.Single(i => i.Entry == Plugin.Cfg.Currency);
            // Currency gets an enum drop-down, and its lock callback allows editing until the
            // preset below is set.
            Assert.IsType<EnumDropDownConfigItem<CurrencyMode>>(currency);
            Assert.True(currency.Options.CanModifyCallback().Result);
            // The Classic rules preset locks Currency. The callback then returns false with
            // RpgConfig.PresetReason.
            Plugin.Cfg.RulesPreset.Value = RulesPreset.Classic;
            var locked = currency.Options.CanModifyCallback();
            Assert.False(locked.Result);
            Assert.Equal(RpgConfig.PresetReason, locked.Reason);
        }

        [Fact]
        public void AnOlderLethalConfigOnlyGetsAWarning()
        {
            Game.HostReady();
            Game.Install(LethalConfigGuid, "LethalConfig", "1.3.0");
            // Version 1.3.0 is below 1.4.1, so registration only logs the warning and adds no
            // items.
            Register("RegisterLethalConfig");

            Assert.Contains("[Warning:LethalRPG] LethalConfig 1.3.0 is older than 1.4.1", Game.Console);
            Assert.Empty(LethalConfigManager.Items);
        }

        // ---- InputUtils ----

        [Fact]
        public void TheInputUtilsActionOpensTheMenuAndLocksTheMenuKeySetting()
        {
            Game.HostReady();
            Game.Install(InputUtilsGuid, "LethalCompany InputUtils", "0.7.7");
            Register("RegisterInputUtils");
            Assert.Contains("Skill menu key: InputUtils (LethalRPG > Skill menu, default <Keyboard>/k)", Game.Console);
            // Lock returns whether a setting is locked and why. With InputUtils installed, MenuKey
            // is locked with InputUtilsReason.
            Assert.Equal((true, RpgConfig.InputUtilsReason), Plugin.Cfg.Lock(Plugin.Cfg.MenuKey));

            // The action keeps the key it was bound with, whatever the setting says now.
            Plugin.Cfg.MenuKey.Value = Key.None;
            Press(Key.K);
            Assert.True(SkillMenu.IsOpen);
            // The close hint still names K, the key the action was bound with.
            Assert.True(Shown("[K] / [ESC] CLOSE"));
            Press(Key.K);
            Assert.False(SkillMenu.IsOpen);
        }

        [Fact]
        public void AThrowingInputUtilsHookFallsBackToTheMenuKeyInTheSameFrame()
        {
            Game.HostReady();
            // This hook throws on every call, and the key-name hook supplies "K" for the fallback
            // log line.
            MenuInput.InputUtilsPressed = () => throw new InvalidOperationException("bind lost");
            MenuInput.InputUtilsKeyName = () => "K";

            Press(Key.K);
            Assert.True(SkillMenu.IsOpen);
            // The failure is logged with the exception's type and message. The hook is then
            // cleared, so MenuKey handles the menu from now on.
            Assert.Contains("InputUtils: the skill menu's keybind failed (InvalidOperationException: bind lost); MenuKey [K] opens the menu.", Game.Console);
            Assert.Null(MenuInput.InputUtilsPressed);
        }

        // ---- helpers ----

        public void Dispose()
        {
            // These statics outlive the test instance, so each one is reset here.
            Chainloader.PluginInfos.Remove(LethalConfigGuid);
            Chainloader.PluginInfos.Remove(InputUtilsGuid);
            LethalConfigManager.Items.Clear();
            LethalConfigManager.SkippedAutoGen.Clear();
            MenuInput.InputUtilsPressed = null;
            MenuInput.InputUtilsKeyName = null;
        }

        /// <summary>The key is down for one frame.</summary>
        private static void Press(Key key)
        {
            Keyboard.current.Press(key);
            Engine.Frame();
        }

        /// <summary>A click on the next frame's button, the frames that run its work, and a frame that draws the result.</summary>
        private static void Click(string text, int nth = 0)
        {
            // nth is passed on to pick among buttons that share the same text.
            Imgui.Click(text, nth);
            Engine.Run(4);
        }

        /// <summary>
        /// The match is exact against any row drawn in the last frame; partial text does not count.
        /// </summary>
        private static bool Shown(string text) => Imgui.LastFrame.Any(r => r.Text == text);

        /// <summary>A tree node's button: its title, then its caption.</summary>
        private static string Node(string title) => Imgui.LastFrame.First(r => r.Kind == "Button" && r.Text.StartsWith(title + "\n")).Text;

        /// <summary>A companion registration, as Plugin.Awake runs it when the companion is installed.</summary>
        private static void Register(string method) =>
            typeof(Plugin).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Lobby.Plugin, null);
    }
}
