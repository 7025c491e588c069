// Stand-in for LethalConfig's config items: each keeps the entry it edits and its options.
using System;
using System.Reflection;
using BepInEx.Configuration;
using LethalConfig.ConfigItems.Options;

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem
    {
        protected BaseConfigItem(ConfigEntryBase entry, BaseOptions options)
        {
            Entry = entry;
            Options = options;
        }

        public ConfigEntryBase Entry { get; }
        public BaseOptions Options { get; }
        public Assembly Owner { get; internal set; }
    }

    public class BoolCheckBoxConfigItem : BaseConfigItem
    {
        public BoolCheckBoxConfigItem(ConfigEntry<bool> configEntry, BoolCheckBoxOptions options) : base(configEntry, options) { }
    }

    public class IntSliderConfigItem : BaseConfigItem
    {
        public IntSliderConfigItem(ConfigEntry<int> configEntry, IntSliderOptions options) : base(configEntry, options) { }
    }

    public class FloatSliderConfigItem : BaseConfigItem
    {
        public FloatSliderConfigItem(ConfigEntry<float> configEntry, FloatSliderOptions options) : base(configEntry, options) { }
    }

    public class EnumDropDownConfigItem<T> : BaseConfigItem where T : Enum
    {
        public EnumDropDownConfigItem(ConfigEntry<T> configEntry, EnumDropDownOptions options) : base(configEntry, options) { }
    }
}
