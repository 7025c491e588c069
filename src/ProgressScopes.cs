using System;
using System.Collections.Generic;
using System.Linq;

namespace LethalRPG
{
    // Whether the progress belongs to the save file or to the player's profile, and how the two
    // are arranged when one becomes the other.
    public static class ProgressScopes
    {
        // Whether progress bought now is kept on this player's profile instead of the save file.
        public static bool UsesProfiles(RpgData data)
        {
            return data != null && data.ActiveScope == ProgressScope.Profile;
        }

        // Whether the save file owns this skill under the settings on it.
        public static bool SaveOwns(RpgData data, UpgradeDef def)
        {
            // A null record counts as kind 0 and never as a profile game.
            return !UsesProfiles(data) && Covers(data?.ActiveSaveSkills ?? 0, def);
        }

        // Whether a skill belongs to the unique skill kind a group setting names.
        public static bool Covers(SaveScopedSkills kinds, UpgradeDef def)
        {
            if (def == null || !def.Unique) return false;
            switch (kinds)
            {
                case SaveScopedSkills.Unique: return def.Category == UpgradeCategory.Unique;
                case SaveScopedSkills.Ultimate: return def.IsUltimate;
                // Any other kind, including an unknown value, covers every unique skill.
                default: return true;
            }
        }

        // A unique skill this game takes from the player's profile record.
        public static bool FromProfile(RpgData data, UpgradeDef def)
        {
            // Non-unique skills never come from the profile.
            return def != null && def.Unique && !UsesProfiles(data) && !SaveOwns(data, def);
        }

        // The name of a unique skill's kind: an ultimate is not a "unique skill".
        public static string KindName(UpgradeDef def)
        {
            return def.IsUltimate ? "ultimate skills" : "unique skills";
        }

        // Whether the skill can be reset here: one taken from the profile cannot.
        public static bool Respecs(RpgData data, UpgradeDef def)
        {
            return !FromProfile(data, def);
        }

        // Whether this game has to read the profile.
        public static bool ReadsProfiles(RpgData data)
        {
            // Even a save-scoped game reads the profile when any unique skill is taken from it.
            return UsesProfiles(data) || Upgrades.All.Any(u => FromProfile(data, u));
        }

        // Refiles a record's progress when the settings place it somewhere else: between the save
        // and the profile, or out of a skill group the settings no longer keep in the save, leaving
        // the levels it will keep. Parked skills go to shelf.Skills and come back on the return.
        public static void Arrange(PlayerProgress record, ProgressScope fromScope, SaveScopedSkills fromKinds,
            ProgressScope toScope, SaveScopedSkills toKinds)
        {
            // Relies on the save-file scope being the enum's default value.
            bool wasProfile = fromScope != default(ProgressScope);
            bool isProfile = toScope != default(ProgressScope);
            // A move between two save scopes changes nothing.
            if (record == null || (!wasProfile && !isProfile)) return;

            var shelf = record.Shelf ?? new ShelvedProgress();
            shelf.Skills ??= new Dictionary<string, int>();
            shelf.LastBuild ??= new List<string>();
            if (wasProfile)
            {
                // Leaving a profile parks every covered unique skill the record holds, always at
                // level 1.
                foreach (var def in Upgrades.All
                    .Where(u => Covers(fromKinds, u) && record.GetLevel(u.Type) > 0))
                    shelf.Skills[def.Id] = 1;
            }

            if (wasProfile && !isProfile)
            {
                shelf.Xp = Math.Max(0, record.Xp);
                shelf.SpentXp = Math.Max(0, record.SpentXp);
                shelf.LastBuild = new List<string>(record.LastBuild ?? new List<string>());
                shelf.AutoRebuy = record.AutoRebuy;
                // The parked untraded earnings come back into the record.
                record.PendingXp = Math.Max(0, shelf.PendingXp);
                shelf.PendingXp = 0;
                // The record restarts from the returned earnings alone; its own XP, spending and
                // build stay on the shelf.
                record.Xp = record.PendingXp;
                record.SpentXp = 0;
                record.LastBuild = new List<string>();
                record.AutoRebuy = false;
                ClearSkills(record);
            }
            else
            {
                if (!wasProfile)
                {
                    // The record's untraded earnings are added to the shelf; the shelved
                    // progress comes back into the record.
                    shelf.PendingXp += Math.Max(0, record.PendingXp);
                    record.PendingXp = 0;
                    record.Xp = Math.Max(0, shelf.Xp);
                    record.SpentXp = Math.Max(0, shelf.SpentXp);
                    record.LastBuild = new List<string>(shelf.LastBuild);
                    record.AutoRebuy = shelf.AutoRebuy;
                    shelf.Xp = 0;
                    shelf.SpentXp = 0;
                    shelf.LastBuild = new List<string>();
                    shelf.AutoRebuy = false;
                }

                // Each parked skill the new settings cover returns, the rest stay parked.
                var live = new HashSet<string>(Upgrades.All
                    .Where(u => Covers(toKinds, u) && shelf.Skills.TryGetValue(u.Id, out int at) && at > 0)
                    .Select(u => u.Id), StringComparer.Ordinal);
                KeepSkills(record, live);
                // Skills that returned leave the shelf; the rest stay parked for a later switch.
                shelf.Skills = shelf.Skills.Where(e => !live.Contains(e.Key))
                    .ToDictionary(e => e.Key, e => e.Value);
            }

            // An emptied shelf is dropped.
            record.Shelf = shelf.HoldsNothing() ? null : shelf;
        }

        private static void ClearSkills(PlayerProgress record)
        {
            KeepSkills(record, new HashSet<string>());
        }

        // Unique skills outside ids leave the record; those in it stand at level 1.
        private static void KeepSkills(PlayerProgress record, HashSet<string> ids)
        {
            foreach (var def in Upgrades.All.Where(u => u.Unique))
            {
                if (!ids.Contains(def.Id))
                {
                    // A unique skill is at most level 1 here; any other level is set back to 1.
                    record.Levels.Remove(def.Id);
                }
                else if (!record.Levels.TryGetValue(def.Id, out int level) || level != 1)
                {
                    record.SetLevel(def.Type, 1);
                }
            }
        }
    }
}
