// Config file, presets: the plugin's own BepInEx cfg, read and written by
// the BepInEx stand-in, and what the presets make of the settings.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using LethalRPG.Example;
using Xunit;

namespace LethalRPG.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// The cfg lies in Paths.ConfigPath, named by the plugin's Guid.
        /// </summary>
        private static string CfgPath => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

        [Fact]
        public void TheCfgHoldsEverySectionAndAChangedSettingAppliesAtOnce()
        {
            Game.Host();
            // Section headers are the lines that begin with "[". Their numbered names put General
            // and XP sources first and Debug last.
            var sections = File.ReadAllLines(CfgPath).Where(line => line.StartsWith("[")).ToList();
            Assert.Equal(["[0. General (host decides)]", "[0. XP sources (host decides)]", "[1. Body: Agility]"], sections.Take(3));
            Assert.Contains("[2. Tools: Inventory]", sections);
            Assert.Contains("[3. Unique: Wristwatch]", sections);
            Assert.Contains("[4. Ultimate: Field Hacker]", sections);
            Assert.Equal(["[5. Interface (this PC)]", "[6. Run journal (when you host)]", "[9. Debug]"], sections.TakeLast(3));

            Plugin.Cfg.Currency.Value = CurrencyMode.GroupCredits;
            Plugin.Cfg.Ownership.Value = UpgradeOwnership.Team;

            // The file is read right after the two sets, with no Save call. \r is removed so the
            // match holds for either line ending.
            Assert.Contains("\nCurrency = GroupCredits\n", File.ReadAllText(CfgPath).Replace("\r", ""));
            var info = Lobby.Type("rpg info");
            Assert.Contains("Upgrades are paid with the group credits, the same money used in the store.", info);
            Assert.Contains("Team mode: money upgrades are shared by the whole crew. Skills and XP stay personal.", info);
        }

        [Fact]
        public void ALoadReadsTheCfgBackAndDropsEntriesNoSettingHas()
        {
            Game.Host();
            try
            {
                var text = File.ReadAllText(CfgPath).Replace("RefundPercent = 50", "RefundPercent = 75");
                // The edited file has RefundPercent 75, an orphan key in a known section, and a
                // whole section that no setting has.
                File.WriteAllText(CfgPath, text + "\n[0. General (host decides)]\nOldSharePolicy = Fair\n\n[1. Body: Sprint]\nMaxLevel = 3\n");

                // As BepInEx and Plugin.Awake load it: the plugin's ConfigFile, then RpgConfig.
                var reloaded = new RpgConfig(new ConfigFile(CfgPath, false, Lobby.Plugin.Info.Metadata));

                Assert.Equal(75, reloaded.RefundPercent.Value);
                var saved = File.ReadAllText(CfgPath);
                Assert.DoesNotContain("OldSharePolicy", saved);
                Assert.DoesNotContain("[1. Body: Sprint]", saved);
                Assert.Contains("RefundPercent = 75", saved);
            }
            finally
            {
                // Saving the plugin's live Config in finally rewrites the file from its settings,
                // so later tests do not read the edits.
                Lobby.Plugin.Config.Save();
            }
        }

        [Fact]
        public void RulesAndBalancingPresetsShapeTheSettingsAndAreNamedInInfoAndTheSessionLog()
        {
            Game.Host();
            Plugin.Cfg.RulesPreset.Value = RulesPreset.CrewCredits;
            Plugin.Cfg.Balancing.Value = Balancing.Generous;

            var info = Lobby.Type("rpg info");
            Assert.Contains("Rules preset: CrewCredits.", info);
            Assert.Contains("Upgrades are paid with the group credits, the same money used in the store.", info);
            // $75 split among 3 employees is $25 each.
            Assert.Contains("Example: with 3 employees a $75 upgrade costs each of them $25", info);
            Assert.Contains("Balancing: Generous (up to 3x the levels", info);
            var body = Lobby.Type("rpg");
            // Under Generous, Stamina shows a maximum of 15 levels and Strength a maximum of 7.
            Assert.Contains("* Stamina      Lv  0/15  $50", body);
            Assert.Contains("* Strength     Lv  0/7   $60", body);

            // Only console text written after this mark, by the second Host, is checked.
            var mark = Game.Console.Length;
            Game.Host(fresh: false);
            var log = Game.Console.Substring(mark).Replace("\r", "");
            // The session line names the rules the preset chose: GroupCredits with
            // SplitUpgradePrices.
            Assert.Contains(", rules GroupCredits SplitUpgradePrices (PriceShareCap 4), Individual, skills Xp, Normal/Generous, ", log);
            Assert.Contains("[Info   :LethalRPG] Rules preset: CrewCredits\n", log);
            Assert.Contains("[Info   :LethalRPG] RulesPreset CrewCredits decides Currency, SplitUpgradePrices; their own values in the cfg are kept for Custom.\n", log);
        }
    }
}
