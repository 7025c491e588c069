/*
 * Turns an employee's recorded pick order into a list of leveled-skill ids, one entry per owned
 * level, and compares such lists with current progress. CurrentBuild builds the list, and
 * MissingSteps finds the levels a build still asks for. CostOf prices those steps in order, and
 * Totals and Increments format them as text. Unique skills never appear in a build.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace LethalRPG
{
    public static class Builds
    {
        static UpgradeDef Leveled(string id)
        {
            // Returns null for unique skills and unknown ids; every caller skips those.
            return Upgrades.All.FirstOrDefault(u => u.Id == id && !u.Unique);
        }

        public static List<string> CurrentBuild(PlayerProgress progress)
        {
            List<string> build = new List<string>();
            Dictionary<string, int> counted = new Dictionary<string, int>();
            // BuildOrder entries beyond the levels actually owned are dropped. Example: order [A,
            // A, B] with A at level 1 and B at level 2 keeps A and B here, and the loop below
            // appends the second B.
            foreach (string id in progress.BuildOrder ?? new List<string>())
            {
                UpgradeDef def = Leveled(id);
                if (def == null)
                    continue;
                counted.TryGetValue(id, out int taken);
                if (taken < progress.GetLevel(def.Type))
                {
                    build.Add(id);
                    counted[id] = taken + 1;
                }
            }
            // Owned levels the order never recorded are appended in Upgrades.All order.
            foreach (UpgradeDef def in Upgrades.All.Where(u => !u.Unique))
            {
                counted.TryGetValue(def.Id, out int taken);
                for (int i = taken; i < progress.GetLevel(def.Type); i++)
                    build.Add(def.Id);
            }
            return build;
        }

        // The types this employee still owes, in the order the build takes them.
        public static List<UpgradeType> MissingSteps(PlayerProgress progress, IList<string> build, RpgSettings settings = null)
        {
            List<UpgradeType> missing = new List<UpgradeType>();
            Dictionary<string, int> counted = new Dictionary<string, int>();
            foreach (string id in build ?? new List<string>())
            {
                UpgradeDef def = Leveled(id);
                if (def == null)
                    continue;
                counted.TryGetValue(id, out int taken);
                // taken becomes this entry's 1-based level for its skill. When settings are given,
                // entries for disabled skills or beyond MaxLevel are ignored.
                counted[id] = taken = taken + 1;
                if (settings != null && (!settings.IsEnabled(def.Type) || taken > settings.For(def.Type).MaxLevel))
                    continue;
                // Example: build [A, A, A] with A at level 1 yields [A, A].
                if (progress.GetLevel(def.Type) < taken)
                    missing.Add(def.Type);
            }
            return missing;
        }

        public static long CostOf(RpgSettings settings, PlayerProgress progress, IEnumerable<UpgradeType> steps, int shares = 1)
        {
            Dictionary<UpgradeType, int> taken = new Dictionary<UpgradeType, int>();
            long total = 0;
            foreach (UpgradeType type in steps)
            {
                // Each repeat of a type is priced one level higher than the last: [A, A] from
                // level 2 costs PriceFor at 2 plus PriceFor at 3.
                if (!taken.TryGetValue(type, out int have))
                    have = progress.GetLevel(type);
                total += settings.PriceFor(type, have, shares);
                taken[type] = have + 1;
            }
            return total;
        }

        public static string Totals(IEnumerable<string> build, RpgSettings settings = null)
        {
            return string.Join(", ", build.Select(Leveled).Where(d => d != null)
                .GroupBy(d => d.Type)
                .Select(g => string.Format("{0} {1}{2}", g.First().DisplayName, g.Count(), CapNote(settings, g.Key, g.Count()))));
        }

        // A build can hold more levels than the current settings allow.
        static string CapNote(RpgSettings settings, UpgradeType type, int levels)
        {
            if (settings == null || !settings.IsEnabled(type))
                return "";
            int max = settings.For(type).MaxLevel;
            return levels <= max ? "" : string.Format(" (capped at {0})", max);
        }

        public static string Increments(IEnumerable<UpgradeType> steps)
        {
            return string.Join(", ", steps.GroupBy(t => t).Select(g => string.Format("{0} +{1}", Upgrades.Get(g.Key).DisplayName, g.Count())));
        }
    }
}
