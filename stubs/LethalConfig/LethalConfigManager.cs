// Stand-in for LethalConfig's LethalConfigManager: records the items, skipped entries and description a mod adds to the settings menu.
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        public static readonly List<BaseConfigItem> Items = new List<BaseConfigItem>();
        public static readonly List<ConfigEntryBase> SkippedAutoGen = new List<ConfigEntryBase>();
        public static string ModDescription { get; private set; }

        public static void AddConfigItem(BaseConfigItem item, Assembly assembly)
        {
            item.Owner = assembly;
            Items.Add(item);
        }

        public static void SkipAutoGenFor(ConfigEntryBase configEntry) => SkippedAutoGen.Add(configEntry);

        public static void SetModDescription(string description) => ModDescription = description;
    }
}
