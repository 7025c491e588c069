using System;

namespace LethalRPG {
    /// <summary>
    /// one upgrade type as seen by the registry
    /// </summary>
    public sealed class UpgradeDef {
        public UpgradeType Type;
        public UpgradeCategory Category;
        public string Id;
        public string DisplayName;
        public string[] Aliases;
        public string Description;
        public string EffectDescription;
        public int DefaultMaxLevel;
        public int DefaultBaseCost;
        public float DefaultCostMultiplier;
        public float DefaultEffectPerLevel;
        public float EffectMin;
        public float EffectMax;
        public Func<float, int, string> FormatTotal;
        public int DefaultXpPrice;

        /// <summary>
        /// the tunable parameters of this skill
        /// </summary>
        public SkillParam[] Params = Array.Empty<SkillParam>();

        /// <summary>
        /// another skill this one needs
        /// </summary>
        public UpgradeType Requires;

        /// <summary>
        /// the level that other one needs before this one counts
        /// </summary>
        public int DefaultRequiredLevel;

        /// <summary>
        /// a second skill this one needs
        /// </summary>
        public UpgradeType Requires2;

        /// <summary>
        /// This is the level the second skill needs, as DefaultRequiredLevel is for the first.
        /// </summary>
        public int DefaultRequiredLevel2;

        /// <summary>
        /// a unique or ultimate skill
        /// </summary>
        public bool Unique => Category == UpgradeCategory.Unique || Category == UpgradeCategory.Ultimate;

        /// <summary>
        /// a skill of the ultimate category
        /// </summary>
        public bool IsUltimate => Category == UpgradeCategory.Ultimate;
    }
}
