/*
 * Builds LethalConfig items for the config entries that RpgConfig.MenuPlan lists, picking a
 * checkbox, int slider, float slider or enum dropdown from each entry's planned kind and skipping
 * entries of any other kind. Each built item is registered under this mod's assembly, with
 * autogeneration turned off for its entry. Whether an item can be edited is decided by
 * Plugin.Cfg.Lock each time LethalConfig asks. Register returns the number of items it added.
 */
using BepInEx.Configuration;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LethalRPG
{
    /// <summary>
    /// Lets the game's own mod settings dialog (LethalConfig) edit the same entries as 'rpg set'.
    /// Loaded only when LethalConfig is present.
    /// </summary>
    internal static class LethalConfigSupport
    {
        /// <summary>Registers the entries of the menu plan. Returns how many were registered.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static int Register(ConfigFile config)
        {
            List<(ConfigEntryBase entry, BaseConfigItem item)> items = new List<(ConfigEntryBase, BaseConfigItem)>();
            // Item casts each entry to the type its kind implies; for example, a CheckBox entry
            // must be a ConfigEntry<bool>, or the cast throws InvalidCastException.
            foreach ((ConfigEntryBase entry, RpgConfig.MenuItemKind kind) in RpgConfig.MenuPlan(config))
            {
                BaseConfigItem item = Item(entry, kind);
                // A null item means the kind has no case, so that entry is neither added nor
                // excluded from autogeneration.
                if (item != null)
                {
                    items.Add((entry, item));
                }
            }

            // Autogen would build a second, weaker item (no validation, no lock) from the same entries.
            Assembly mod = typeof(Plugin).Assembly;
            // All items are built before any is registered, so an exception while building one
            // leaves nothing half-registered.
            foreach ((ConfigEntryBase entry, BaseConfigItem item) in items)
            {
                LethalConfigManager.SkipAutoGenFor(entry);
                LethalConfigManager.AddConfigItem(item, mod);
            }

            LethalConfigManager.SetModDescription(
                "Upgrades, unique skills and ultimates for the whole crew. In a lobby the host's settings are the rules; '5. Interface (this PC)' is yours. Hosts: start with RulesPreset in '0. General (host decides)'. In the game: the skill menu (K) on the ship, or rpg guide at the terminal.");
            return items.Count;
        }

        private static BaseConfigItem Item(ConfigEntryBase entry, RpgConfig.MenuItemKind kind)
        {
            switch (kind)
            {
                case RpgConfig.MenuItemKind.CheckBox:
                    BoolCheckBoxOptions checkBox = new BoolCheckBoxOptions();
                    Configure(checkBox, entry);
                    return new BoolCheckBoxConfigItem((ConfigEntry<bool>)entry, checkBox);

                case RpgConfig.MenuItemKind.IntSlider:
                    IntSliderOptions slider = new IntSliderOptions();
                    Configure(slider, entry);
                    return new IntSliderConfigItem((ConfigEntry<int>)entry, slider);

                case RpgConfig.MenuItemKind.FloatSlider:
                    FloatSliderOptions floatSlider = new FloatSliderOptions();
                    Configure(floatSlider, entry);
                    return new FloatSliderConfigItem((ConfigEntry<float>)entry, floatSlider);

                case RpgConfig.MenuItemKind.EnumDropDown:
                    // EnumItem needs the enum type as a generic argument, and that type is known
                    // only at run time from entry.SettingType, so the method is closed by
                    // reflection; an exception inside it arrives wrapped in
                    // TargetInvocationException.
                    MethodInfo method = typeof(LethalConfigSupport).GetMethod(nameof(EnumItem), BindingFlags.NonPublic | BindingFlags.Static);
                    return (BaseConfigItem)method.MakeGenericMethod(entry.SettingType).Invoke(null, new object[] { entry });
            }

            return null;
        }

        private static BaseConfigItem EnumItem<T>(ConfigEntry<T> entry) where T : Enum
        {
            EnumDropDownOptions dropdown = new EnumDropDownOptions();
            Configure(dropdown, entry);
            return new EnumDropDownConfigItem<T>(entry, dropdown);
        }

        private static void Configure(BaseOptions options, ConfigEntryBase entry)
        {
            options.RequiresRestart = false;
            // The callback runs whenever LethalConfig checks the item, so a lock that appears
            // after registration still takes effect; the second value from Lock is passed on as
            // the reason.
            options.CanModifyCallback = () =>
            {
                (bool lockedHere, string who) = Plugin.Cfg.Lock(entry);
                return (!lockedHere, who);
            };
        }
    }
}
