/*
 * Apply changes an RpgSettings object in place, in three passes. First it resizes each leveled
 * skill's level count and price growth, and for Brawler its per-level effect. Next it raises the
 * required levels of unique skills whose prerequisite now gains less per level. Last it multiplies
 * or offsets named skill parameters from the Rules table. UsefulLevels, TopEffect and
 * EffectCeiling limit how far a Generous ladder may stretch. Each pass rescales the current
 * values, so a second call on the same object would scale the already scaled values again.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Random = System.Random;

namespace LethalRPG
{
    /// <summary>
    /// Rescales levels, level costs and skill parameters for the Generous and Strict presets;
    /// Standard settings pass through untouched.
    /// </summary>
    public static class BalancingPresets
    {
        /// <summary>
        /// Hard upper bound for every level count and required level the presets produce.
        /// UsefulLevels also returns it when nothing else limits a skill.
        /// </summary>
        public const int LevelLimit = 20;

        /// <summary>
        /// Generous multiplies a skill's level count by this before other limits apply, so 5 levels
        /// become 15.
        /// </summary>
        const double GenerousLevels = 3;
        /// <summary>
        /// Strict keeps this share of levels, rounded half away from zero and never below 1: 5
        /// becomes 3, and 1 stays 1.
        /// </summary>
        const double StrictLevels = 0.6;
        /// <summary>
        /// Total crouch speed gain that UsefulLevels lets CrouchWalk accumulate. With a step of 0.1
        /// this gives 5 useful levels.
        /// </summary>
        const float CrouchSpeedGap = 0.5f;

        /// <summary>
        /// Per-skill level ceilings under Generous, before EffectCeiling divides them by the
        /// skill's effect factor. Skills not listed are held only to LevelLimit.
        /// </summary>
        static readonly Dictionary<UpgradeType, int> GenerousCeiling = new Dictionary<UpgradeType, int>
        {
            { UpgradeType.Agility, 10 },
            { UpgradeType.Jump, 6 },
            { UpgradeType.LongReach, 8 },
            { UpgradeType.Climber, 7 },
            { UpgradeType.Vitality, 8 },
            { UpgradeType.Medic, 8 },
            { UpgradeType.Recovery, 8 },
            { UpgradeType.Strength, 7 },
            { UpgradeType.Brawler, 8 },
            { UpgradeType.Inventory, 8 },
        };

        /// <summary>
        /// Generous multiplies the per-level effect of listed skills by these factors, clamped to
        /// EffectMin and EffectMax. A factor under 1 makes ScaleLevels report the skill as weaker.
        /// </summary>
        static readonly Dictionary<UpgradeType, float> GenerousEffect = new Dictionary<UpgradeType, float>
        {
            { UpgradeType.Brawler, 0.5f },
        };

        public static void Apply(RpgSettings settings)
        {
            if (settings.Balancing == Balancing.Standard)
                return;

            // Collects leveled skills whose per-level effect shrank, keyed by type with the
            // new-to-old ratio. It must be complete before the unique-skill pass below reads it.
            Dictionary<UpgradeType, float> weaker = new Dictionary<UpgradeType, float>();
            foreach (UpgradeDef def in Upgrades.All)
            {
                if (def.Unique)
                    continue;
                float factor = ScaleLevels(settings, def.Type);
                if (factor < 1f)
                    weaker[def.Type] = factor;
            }

            foreach (UpgradeDef def in Upgrades.All)
            {
                if (!def.Unique)
                    continue;
                UpgradeSettings skill = settings.For(def.Type);
                // A unique skill that requires level 3 of a skill whose step was halved now needs
                // level 6.
                skill.RequiredLevel = SameEffect(weaker, def.Requires, skill.RequiredLevel);
                // Only ultimates carry a second prerequisite.
                if (def.IsUltimate)
                    skill.RequiredLevel2 = SameEffect(weaker, def.Requires2, skill.RequiredLevel2);
            }
            // Parameter rules run last, after all level scaling, and use the Generous or Strict
            // column of each rule.
            foreach (Rule rule in Rules)
                ApplyRule(settings, rule);
        }

        // Returns 1 for levels that behave as they always did; below 1 when each level now does less than before.
        static float ScaleLevels(RpgSettings settings, UpgradeType type)
        {
            UpgradeSettings skill = settings.For(type);
            int levels = skill.MaxLevel;
            if (settings.Balancing == Balancing.Strict)
            {
                skill.MaxLevel = Math.Max(1, (int)Math.Round(levels * StrictLevels, MidpointRounding.AwayFromZero));
                // Strict never marks a skill weaker, so the required levels of unique skills stay
                // as they are.
                return 1f;
            }

            float step = skill.EffectPerLevel;
            float factor;
            if (GenerousEffect.TryGetValue(type, out factor))
            {
                UpgradeDef def = Upgrades.Get(type);
                skill.EffectPerLevel = Math.Max(def.EffectMin, Math.Min(def.EffectMax, step * factor));
            }
            // Ratio of new step to old: 0.5 for Brawler when the clamp does not bite, and 1 for
            // every other skill or for a zero step.
            float effect = step > 0f ? skill.EffectPerLevel / step : 1f;

            int ceiling = LevelLimit;
            if (GenerousCeiling.TryGetValue(type, out int reached))
                ceiling = Math.Min(ceiling, EffectCeiling(settings, type, reached));

            // Example: 5 levels want 15, cut first to what UsefulLevels allows and then to the
            // ceiling. Agility with an effect factor of at most 1 would stop at 10.
            int wanted = Math.Min((int)Math.Round(levels * GenerousLevels), UsefulLevels(settings, type));
            int useful = Math.Min(wanted, ceiling);
            // Generous is dropped for this skill and the original step restored in two cases. With
            // a weaker step, it is dropped when the strongest reachable effect would fall, with a
            // small tolerance for float noise. With an unchanged step, it is dropped when no
            // levels would be added.
            if (effect < 1f ? TopEffect(settings, type, skill.EffectPerLevel, useful) < TopEffect(settings, type, step, levels) - 0.0001f : useful <= levels)
            {
                skill.EffectPerLevel = step;
                return 1f;
            }

            // Spreads the old total price growth over the longer ladder. Multiplier 1.5 over 5
            // levels grows by 1.5^4 ≈ 5.06; over 15 levels the new multiplier is 1.5^(4/14) ≈
            // 1.123, whose 14th power is the same 5.06. A single-level skill gets a flat
            // multiplier of 1, which also avoids dividing by zero.
            skill.CostMultiplier = levels <= 1 ? 1f : (float)Math.Pow(skill.CostMultiplier, (levels - 1d) / (useful - 1d));
            skill.MaxLevel = useful;
            return effect;
        }

        static float TopEffect(RpgSettings settings, UpgradeType type, float step, int levels)
        {
            float top = step * settings.EffectFactorOf(type);
            // RpgSettings.BrawlerBonus computes Brawler's reach; every other skill adds up
            // linearly over its levels.
            return type == UpgradeType.Brawler ? RpgSettings.BrawlerBonus(step, top, levels) : top * levels;
        }

        // Shrinks the level ceiling by the skill's effect factor when that factor is above 1.
        static int EffectCeiling(RpgSettings settings, UpgradeType type, int ceiling)
        {
            float factor = settings.EffectFactorOf(type);
            // Example: ceiling 8 and factor 2 give 4. The 0.0001 stops 8 / 1.6 from dropping to 4
            // when float error puts it just under 5. A NaN factor fails the test and keeps the
            // ceiling.
            return !(factor > 1f) ? ceiling : Math.Max(1, (int)Math.Floor(ceiling / factor + 0.0001f));
        }

        // Keeps a linked skill reachable at the same effect once the skill it depends on can tick more slowly.
        static int SameEffect(Dictionary<UpgradeType, float> weaker, UpgradeType type, int level)
        {
            // Example: required level 3 with a factor of 0.5 gives 6. The subtracted tolerance
            // stops float error from rounding 6.0000001 up to 7. Requirements of 0 or below are
            // left alone.
            return level <= 0 || !weaker.TryGetValue(type, out float factor)
                ? level
                : Math.Min(LevelLimit, (int)Math.Ceiling(level / factor - 0.0001f));
        }

        // First level at which a skill stops changing, from its cap, the reduction it can reach, and the hard limits.
        public static int UsefulLevels(RpgSettings settings, UpgradeType type)
        {
            float step = settings.EffectPerLevel(type);
            if (step <= 0f)
                return LevelLimit;

            int useful = LevelLimit;
            // With a MaxReduction of 0.6 and a step of 0.1, level 6 reaches the cap, so more
            // levels would change nothing.
            if (settings.For(type).Params.TryGetValue("MaxReduction", out float max))
                useful = Math.Min(useful, LevelsFor(max / step));
            if (type == UpgradeType.Inventory)
                useful = Math.Min(useful, LevelsFor(16f / Math.Max(1f, (float)Math.Round(step))));
            if (type == UpgradeType.CrouchWalk)
                useful = Math.Min(useful, LevelsFor(CrouchSpeedGap / step));
            // Never below 1, even when a single step already meets the cap.
            return Math.Max(1, useful);
        }

        /// <summary>
        /// Rounds up so a partial step still counts as a level, after removing a little float
        /// error: 5.9999 and 6.0002 both give 6.
        /// </summary>
        static int LevelsFor(float levels) { return (int)Math.Ceiling(levels - 0.001f); }

        /// <summary>
        /// One preset change to a named skill parameter. Generous or Strict is the factor to
        /// multiply by, or the amount to add when Add is set.
        /// </summary>
        sealed class Rule
        {
            public UpgradeType Type;
            public string Key;
            public float Generous;
            public float Strict;
            public bool Add;
        }

        static Rule Scale(UpgradeType type, string key, float generous, float strict)
        {
            return new Rule { Type = type, Key = key, Generous = generous, Strict = strict };
        }

        /// <summary>
        /// Factors below 1 shrink times, delays and damage, and factors above 1 grow durations,
        /// ranges and chances. GhostStep and SecondWind instead add a fixed amount under one preset
        /// and nothing under the other.
        /// </summary>
        static readonly Rule[] Rules = new[]
        {
            Scale(UpgradeType.Lockpicker, "Seconds", 0.5f, 1.5f),
            Scale(UpgradeType.FieldHacker, "Seconds", 0.5f, 1.5f),
            Scale(UpgradeType.Medic, "RegenDelaySeconds", 0.5f, 1.5f),
            Scale(UpgradeType.ConcussiveBlows, "StunTime", 1.5f, 0.75f),
            Scale(UpgradeType.ConcussiveBlows, "CooldownSeconds", 0.5f, 1.5f),
            Scale(UpgradeType.CoilBreaker, "Seconds", 0.5f, 1.5f),
            Scale(UpgradeType.CoilBreaker, "Duration", 1.5f, 0.75f),
            Scale(UpgradeType.CoilBreaker, "CooldownSeconds", 0.5f, 1.5f),
            Scale(UpgradeType.BlastShield, "Damage", 0.5f, 1f / 0.75f),
            Scale(UpgradeType.RallyingPresence, "Range", 1.5f, 0.75f),
            Scale(UpgradeType.TrainedEyes, "VisibilityMultiplier", 1.4f, 0.8f),
            Scale(UpgradeType.GunkProof, "VisorClearSpeed", 1.5f, 0.75f),
            Scale(UpgradeType.GunkProof, "SlipReduction", 1.4f, 0.6f),
            Scale(UpgradeType.PestControl, "KillSpeed", 1.5f, 0.75f),
            Scale(UpgradeType.PestControl, "TankSaving", 1.4f, 0.6f),
            Scale(UpgradeType.PestControl, "HealSpeed", 1.5f, 0.75f),
            Scale(UpgradeType.GentleCollector, "QuietChance", 1.4f, 0.6f),
            Scale(UpgradeType.SoftLanding, "FallDamage", 0.8f, 1.1333333f),
            new Rule { Type = UpgradeType.GhostStep, Key = "NoiseLeft", Generous = 0f, Strict = 0.3f, Add = true },
            Scale(UpgradeType.Overcharge, "HeatSpeed", 0.6f, 1.4f),
            Scale(UpgradeType.Overcharge, "PullGrowth", 0.6f, 1.4f),
            Scale(UpgradeType.Mechanic, "DamageTaken", 0.6f, 1.4f),
            Scale(UpgradeType.Mechanic, "RepairSpeed", 1.5f, 0.75f),
            new Rule { Type = UpgradeType.SecondWind, Key = "ChargesPerDay", Generous = 1f, Strict = 0f, Add = true },
        };

        static void ApplyRule(RpgSettings settings, Rule rule)
        {
            UpgradeSettings skill = settings.For(rule.Type);
            SkillParam param = Array.Find(Upgrades.Get(rule.Type).Params, p => p.Key == rule.Key);
            // A rule is skipped when the skill declares no such key or the settings hold no value
            // for it.
            if (param == null || skill.Params == null || !skill.Params.TryGetValue(rule.Key, out float value))
                return;

            // Apply has already returned for Standard, so anything other than Generous here is
            // Strict.
            float preset = settings.Balancing == Balancing.Generous ? rule.Generous : rule.Strict;
            // Example: a Lockpicker Seconds value of 10 becomes 5 under Generous and 15 under
            // Strict.
            value = rule.Add ? value + preset : value * preset;
            if (param.IsInt)
                value = (float)Math.Round(value, MidpointRounding.AwayFromZero);
            // Integer parameters are rounded before the clamp to the declared Min and Max, so the
            // stored value always stays in that range.
            skill.Params[rule.Key] = Math.Max(param.Min, Math.Min(param.Max, value));
        }

        public static string Describe(Balancing balancing)
        {
            switch (balancing)
            {
                case Balancing.Generous:
                    return "Balancing: Generous (up to 3x the levels with slower rising prices, faster lockpicking and hacking, stronger skills).";
                case Balancing.Strict:
                    return "Balancing: Strict (40% fewer levels, slower lockpicking and hacking, weaker skills).";
                default:
                    // Standard has no banner, so callers get null.
                    return null;
            }
        }
    }
}
