using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LethalRPG
{
    // Per-upgrade settings.
    public class UpgradeSettings
    {
        public bool Enabled;
        public int MaxLevel;
        public int BaseCost;
        public float CostMultiplier;
        public float EffectPerLevel;
        public int XpPrice;       // one level's price in XP, for unique skills paid with XP
        public int RequiredLevel; // what the one before it must show for this one to open; 0 with no parent
        public int RequiredLevel2; // what the second prerequisite must show for this one to open
        public string DisabledBy; // names what switches this upgrade off; null when nothing does

        // Parameter values keyed by name.
        public Dictionary<string, float> Params = new Dictionary<string, float>();
    }

    // The settings a game runs with.
    public class RpgSettings
    {
        // Currency.
        public CurrencyMode Currency;
        // Share of a sold quota's leftover credits given to each player as skill credits.
        public int SurplusSharePercent;
        // Whether SurplusSharePercent is taken from the group's terminal balance.
        public bool TakeShareFromGroupCredits;
        // How the surplus share is divided among the players.
        public ShareSplit Split;
        // Divide the credit price of shared upgrades by the number of players: each buys an
        // equal part, rounded up. GroupCredits only.
        public bool SplitUpgradePrices;
        // Maximum number of players the price is divided among: 0 divides by everyone,
        // N caps the divisor at N. Ignored without SplitUpgradePrices.
        public int PriceShareCap;
        // Currency that unique skills accept: Credits (as every other upgrade) or Xp, at
        // XpPrice per level.
        public UniqueSkillCurrency UniqueCurrency;
        // The skill tree: buying a skill needs its prerequisite (per def) at RequiredLevel.
        public bool RequirePrerequisites;
        // Share of spent credits given back when resetting/refunding.
        public int RefundPercent;
        public bool ResetOnGameOver;
        // Whether progress is kept on the save file or on each player's profile.
        public ProgressScope ProgressScope;

        // With the profile scope, what stays on the save file instead of following the player. A
        // group choice, so every player's game acts on it alike.
        public SaveScopedSkills SaveScopedSkills;

        // Whether the admin commands are available.
        public bool DebugCommands;

        public Difficulty Difficulty;
        public Balancing Balancing;

        // Who owns upgrades in a group: each player their own, or one shared pool per group.
        public UpgradeOwnership Ownership;
        // What an upgrade's parameter does when two players level it.
        public OverlapPolicy OverlapPolicy;

        public float XpRankMultiplier; // each rank past the first multiplies the next XP cost by this
        public float XpPer100Scrap;
        public float XpPerKill;
        public int XpPerSurvivedDay;
        public int XpPerQuota;

        public UpgradeSettings[] Upgrades;
        // What blocks the Inventory upgrade; null when nothing does.
        public string InventoryBlockedBy;

        /// <summary>
        /// Upgrades must be ordered by UpgradeType, which Plugin checks at load.
        /// </summary>
        public UpgradeSettings For(UpgradeType type) => Upgrades[(int)type];

        // True when upgrades are shared: the group pays with Team credits (the wallet),
        // and levels resolve through the Team record.
        public bool TeamMode => RpgState.Data?.ActiveOwnership == UpgradeOwnership.Team;

        // The record holding this skill's level. A unique skill always stays in the player's
        // own progress.
        public PlayerProgress LevelRecord(PlayerProgress personal, UpgradeType type) =>
            TeamMode && !LethalRPG.Upgrades.Get(type).Unique ? RpgState.Data.Team : personal;
        public int LevelOf(PlayerProgress personal, UpgradeType type) =>
            LevelRecord(personal, type).GetLevel(type);

        // The record the balance and price display show: the group's while upgrades are shared.
        public PlayerProgress Wallet(PlayerProgress personal) =>
            TeamMode ? RpgState.Data.Team : personal;

        public float PriceFactor => Difficulty switch
        {
            Difficulty.Easy => 0.7f,
            Difficulty.Hard => 1.4f,
            _ => 1f,
        };

        public float XpGainFactor => Difficulty switch
        {
            Difficulty.Easy => 1.5f,
            Difficulty.Hard => 0.75f,
            _ => 1f,
        };

        public float EffectFactor => Difficulty switch
        {
            Difficulty.Easy => 1.2f,
            Difficulty.Hard => 0.9f,
            _ => 1f,
        };

        // Price as charged: rounded once, capped at int.MaxValue and never below 0.
        public int CostForLevel(UpgradeType type, int currentLevel)
        {
            var s = For(type);
            // Example: BaseCost 100, multiplier 1.5, level 2, Hard: 100 * 2.25 * 1.4 = 315.
            var price = System.Math.Round(s.BaseCost * System.Math.Pow(s.CostMultiplier, currentLevel) * PriceFactor);
            // Compared as a double before casting, so a huge price clamps instead of overflowing.
            return price >= int.MaxValue ? int.MaxValue : (int)System.Math.Max(0, price);
        }

        // Shared prices: the credit pool divides the price among the crew, GroupCredits only.
        [JsonIgnore]
        public bool PricesSplit => SplitUpgradePrices && Currency == CurrencyMode.GroupCredits && !TeamMode;

        // Unique skills are never split.
        public bool SplitsPrice(UpgradeType type) =>
            PricesSplit && !LethalRPG.Upgrades.Get(type).Unique;

        // How many shares the price divides into: the whole crew, or the cap when set.
        public int PriceShareCount(int crew) =>
            PricesSplit && crew > 1 ? (PriceShareCap > 0 ? System.Math.Min(crew, PriceShareCap) : crew) : 1;

        // One player's part of a price, rounded up so the parts never cover less than
        // the price and a part is never 0 for a positive price.
        public static int SplitCost(int cost, int shares) =>
            shares > 1 && cost > 0 ? (int)(((long)cost + shares - 1) / shares) : cost;

        public int PriceFor(UpgradeType type, int currentLevel, int shares) =>
            SplitsPrice(type) ? SplitCost(CostForLevel(type, currentLevel), shares)
                : CostForLevel(type, currentLevel);

        public int XpPrice(UpgradeType type) =>
            (int)System.Math.Round(For(type).XpPrice * PriceFactor);

        public float EffectPerLevel(UpgradeType type) =>
            For(type).EffectPerLevel * EffectFactorOf(type);

        // Inventory counts whole slots, so its steps are not scaled by difficulty.
        public float EffectFactorOf(UpgradeType type) =>
            type == UpgradeType.Inventory ? 1f : EffectFactor;

        // The Brawler formula, in the one place it lives: the effect per level times the level,
        // rounded when the configured step is whole.
        public float BrawlerBonus(float effectPerLevel, int level) =>
            BrawlerBonus(For(UpgradeType.Brawler).EffectPerLevel, effectPerLevel, level);

        public static float BrawlerBonus(float step, float effectPerLevel, int level)
        {
            var raw = effectPerLevel * Math.Max(0, level);
            // A whole step such as 2 rounds the bonus; a step like 0.5 keeps fractions.
            return Math.Abs(step - Math.Round(step)) < 0.0001 ? (float)Math.Round(raw) : raw;
        }

        public bool PaysWithXp(UpgradeType type) =>
            LethalRPG.Upgrades.Get(type).Unique && UniqueCurrency == UniqueSkillCurrency.Xp;

        // Off because its own setting is off, because something disables it, or, for
        // Inventory, because something blocks it.
        public bool IsEnabled(UpgradeType type) =>
            For(type).Enabled && For(type).DisabledBy == null &&
            (type != UpgradeType.Inventory || InventoryBlockedBy == null);

        // What an enabled skill is left to; null for a skill switched off by its own setting.
        public string LeftTo(UpgradeType type) =>
            For(type).Enabled ? For(type).DisabledBy : null;

        // What the prerequisite must sit at for this upgrade to open, capped at the prerequisite's
        // maximum level. Zero when the requirement is switched off, for an upgrade that is not
        // unique, or while the prerequisite is not enabled.
        public int RequiredLevel(UpgradeType type)
        {
            var def = LethalRPG.Upgrades.Get(type);
            if (!RequirePrerequisites || !def.Unique || !IsEnabled(def.Requires)) return 0;
            // Capped so a requirement above the parent's maximum level can still be met.
            return Math.Min(For(type).RequiredLevel, For(def.Requires).MaxLevel);
        }

        // What an ultimate's second prerequisite must sit at for it to open.
        public int RequiredLevel2(UpgradeType type)
        {
            var def = LethalRPG.Upgrades.Get(type);
            // Only ultimates have a second prerequisite; others always get 0.
            if (!RequirePrerequisites || !def.IsUltimate || !IsEnabled(def.Requires2)) return 0;
            return Math.Min(For(type).RequiredLevel2, For(def.Requires2).MaxLevel);
        }

        // The first prerequisite not yet met and the level it needs; null when all are met.
        public (UpgradeType Requirement, int Level)? MissingPrerequisite(UpgradeType type, PlayerProgress progress)
        {
            // Returns the first unmet one in the order Prerequisites yields them.
            foreach (var (requirement, need, met) in LethalRPG.Upgrades.Prerequisites(type, this, progress))
                if (!met) return (requirement, need);
            return null;
        }
    }
}
