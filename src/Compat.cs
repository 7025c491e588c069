/*
 * Detects other BepInEx plugins by GUID through Chainloader.PluginInfos and turns what it finds
 * into switches, logs and player-facing text for LethalRPG. Presence checks are computed on first
 * use and cached in static fields. If Chainloader's type initializer throws, each check counts as
 * not found. LateGameUpgrades gets deeper treatment: its per-upgrade "Enable" switches are read
 * from its own ConfigFile, cached until ResetSession, and decide through TakenOverBy which skills
 * OverlapPolicy PreferOtherMod leaves to it. Report, Notice and OverlapLine combine these results
 * with Plugin's failed and degraded patch records to produce text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalRPG
{
    // Optional integrations with other mods: never a hard reference, detected by
    // plugin GUID at runtime, so LethalRPG still loads without any of them.
    internal static class Compat
    {
        // Mods that manage inventory slots themselves; the Inventory upgrade
        // is turned off when one of them is present.
        internal static readonly Dictionary<string, string> InventoryMods = new Dictionary<string, string>
        {
            { "FlipMods.ReservedItemSlotCore", "ReservedItemSlotCore" },
            { "FlipMods.HotbarPlus", "HotbarPlus" },
            { "com.potatoepet.AdvancedCompany", "AdvancedCompany" },
            { "Stoneman.LethalProgression", "LethalProgression" },
            { "TisRyno.LethalProgression", "LethalProgression" },
        };

        // Other mods that change the same things LethalRPG does: those upgrades
        // then stack, unless OverlapPolicy PreferOtherMod leaves them to the
        // other mod.
        private static readonly Dictionary<string, string> OverlappingMods = new Dictionary<string, string>
        {
            { "com.malco.lethalcompany.moreshipupgrades", "LateGameUpgrades" },
            { "Stoneman.LethalProgression", "LethalProgression" },
            { "TisRyno.LethalProgression", "LethalProgression" },
            { "ShaosilGaming.GeneralImprovements", "GeneralImprovements" },
        };

        // LethalThings' Utility Belt: an item that adds 3 inventory slots while carried.
        internal const string LethalThingsGuid = "evaisa.lethalthings";
        /// <summary>
        /// Display name added to Detected() when the Utility Belt mod is loaded.
        /// </summary>
        internal const string LethalThings = "LethalThings";
        /// <summary>
        /// Matched against the runtime type's short name, so no reference to the LethalThings
        /// assembly is needed.
        /// </summary>
        internal const string UtilityBeltClass = "PouchyBelt";
        /// <summary>
        /// Used only in text: LogUtilityBelt writes the figure 3 literally rather than reading this
        /// constant.
        /// </summary>
        internal const int UtilityBeltSlots = 3;

        internal const string LateGameUpgradesGuid = "com.malco.lethalcompany.moreshipupgrades";
        internal const string LateGameUpgrades = "LateGameUpgrades";

        /// <summary>
        /// Cache flag for InventoryConflict; once true, the stored result is returned even if it is
        /// null.
        /// </summary>
        internal static bool checkedInventory;
        internal static string inventoryConflict;
        /// <summary>
        /// Null means not yet checked; these presence caches last for the process and ResetSession
        /// does not clear them.
        /// </summary>
        internal static bool? hasLethalThings;
        internal static bool? hasLateGameUpgrades;
        internal const string MoreCompanyGuid = "me.swipez.melonloader.morecompany";
        internal static bool? hasMoreCompany;
        internal const string LethalConfigGuid = "ainavt.lc.lethalconfig";
        internal const string InputUtilsGuid = "com.rune580.LethalCompanyInputUtils";
        internal const string LethalConfigAssembly = "LethalConfig";
        internal const string InputUtilsAssembly = "LethalCompanyInputUtils";

        // The LateGameUpgrades upgrades that match LethalRPG's skills, by the
        // name under which each has its "Enable <name> Upgrade" switch.
        internal static readonly Dictionary<UpgradeType, string> LguOverlaps = new Dictionary<UpgradeType, string>
        {
            { UpgradeType.Stamina, "Bigger Lungs" },
            { UpgradeType.Agility, "Running Shoes" },
            { UpgradeType.Jump, "Strong Legs" },
            { UpgradeType.Strength, "Back Muscles" },
            { UpgradeType.Vitality, "Stimpack" },
            { UpgradeType.CrouchWalk, "Carbon Kneejoints" },
            { UpgradeType.Lungs, "Oxygen Canisters" },
            { UpgradeType.Handyman, "Quick Hands" },
            { UpgradeType.Brawler, "Protein Powder" },
            { UpgradeType.LongReach, "Mechanical Arms" },
            { UpgradeType.Analyst, "Better Scanner" },
            { UpgradeType.Climber, "Climbing Gloves" },
            { UpgradeType.Electrician, "Lithium Batteries" },
            { UpgradeType.Marksman, "Sleight of Hand" },
        };

        // Which other mod an upgrade is left to, and where LateGameUpgrades'
        // config is read from.
        internal static Func<UpgradeType, string> TakenOverBy = LguTakenOverBy;

        /// <summary>
        /// Assignable delegate, so the config source can be swapped; LguSwitches reads the
        /// LateGameUpgrades config only through this.
        /// </summary>
        internal static Func<ConfigFile> LateGameUpgradesConfig = () => PluginConfig(LateGameUpgradesGuid);

        public static bool CarriesUtilityBelt(PlayerControllerB player)
        {
            // True for any belt count of 1 or more.
            return UtilityBelts(player) > 0;
        }

        internal static int UtilityBelts(PlayerControllerB player)
        {
            // The item-only slot and each entry of ItemSlots are counted separately. For example,
            // a belt in ItemOnlySlot plus one in a regular slot gives 2.
            int count = IsUtilityBelt(player.ItemOnlySlot) ? 1 : 0;
            // A null ItemSlots array still lets the item-only slot count.
            if (player.ItemSlots != null)
            {
                foreach (var item in player.ItemSlots)
                {
                    if (IsUtilityBelt(item)) count++;
                }
            }
            return count;
        }

        internal static bool IsUtilityBelt(GrabbableObject item)
        {
            // Compares only the type's Name, without its namespace, so any class named PouchyBelt
            // matches.
            return item != null && item.GetType().Name == UtilityBeltClass;
        }

        // The other mod's name for the same upgrade, or null.
        internal static string Counterpart(UpgradeType type, string mod)
        {
            // Only LateGameUpgrades has a mapping. Counterpart(Stamina, "LateGameUpgrades") gives
            // "Bigger Lungs", while any other mod name or unmapped type gives null.
            return mod == LateGameUpgrades && LguOverlaps.TryGetValue(type, out var name) ? name : null;
        }

        internal static ConfigDefinition LguSwitch(string upgrade)
        {
            // "Bigger Lungs" becomes section "Bigger Lungs" with key "Enable Bigger Lungs
            // Upgrade".
            return new ConfigDefinition(upgrade, "Enable " + upgrade + " Upgrade");
        }

        // An upgrade is taken over by LateGameUpgrades when that mod is present
        // and has the matching upgrade switched on.
        private static string LguTakenOverBy(UpgradeType type)
        {
            // The order matters. The ContainsKey test guards the indexer on the switch dictionary,
            // which holds only LguOverlaps keys. The HasLateGameUpgrades test comes before
            // LguSwitches, so the config is never read or logged when the mod is absent.
            if (!LguOverlaps.ContainsKey(type) || !HasLateGameUpgrades || !LguSwitches()[type])
            {
                return null;
            }
            return LateGameUpgrades;
        }

        public static string InventoryConflict
        {
            get
            {
                if (!checkedInventory)
                {
                    // Set before the lookup so that a lookup which throws is not retried on every
                    // access.
                    checkedInventory = true;
                    try
                    {
                        // The first InventoryMods entry whose GUID is loaded wins, in the
                        // dictionary's enumeration order. If none is loaded, any GUID containing
                        // "ReservedItem" (case-sensitive) is reported as ReservedItemSlotCore.
                        inventoryConflict = InventoryMods
                            .Where(m => Chainloader.PluginInfos.ContainsKey(m.Key))
                            .Select(m => m.Value)
                            .FirstOrDefault()
                            // Any other plugin whose GUID contains "ReservedItem".
                            ?? (Chainloader.PluginInfos.Keys.Any(guid => guid.Contains("ReservedItem"))
                                ? "ReservedItemSlotCore" : null);
                    }
                    catch (TypeInitializationException)
                    {
                        // When Chainloader cannot initialise, no conflict is assumed and the
                        // Inventory upgrade stays allowed.
                        inventoryConflict = null;
                    }
                }
                return inventoryConflict;
            }
        }

        public static bool HasLethalThings
        {
            get
            {
                if (!hasLethalThings.HasValue)
                {
                    // A failed Chainloader initialisation caches false, so the lookup is not
                    // attempted again.
                    try { hasLethalThings = Chainloader.PluginInfos.ContainsKey(LethalThingsGuid); }
                    catch (TypeInitializationException) { hasLethalThings = false; }
                }
                return hasLethalThings.Value;
            }
        }

        // The plugin's own instance config, or null when the plugin is absent.
        private static ConfigFile PluginConfig(string guid)
        {
            // Returns null when the GUID is not loaded, when its info entry is null, or when the
            // plugin has no instance yet.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || info == null)
            {
                return null;
            }
            var instance = info.Instance;
            return instance != null ? instance.Config : null;
        }

        public static bool HasLateGameUpgrades
        {
            get
            {
                if (!hasLateGameUpgrades.HasValue)
                {
                    try { hasLateGameUpgrades = Chainloader.PluginInfos.ContainsKey(LateGameUpgradesGuid); }
                    catch (TypeInitializationException) { hasLateGameUpgrades = false; }
                }
                return hasLateGameUpgrades.Value;
            }
        }

        /// <summary>
        /// Detected and cached the same way as the other presence checks.
        /// </summary>
        public static bool HasMoreCompany
        {
            get
            {
                if (!hasMoreCompany.HasValue)
                {
                    try { hasMoreCompany = Chainloader.PluginInfos.ContainsKey(MoreCompanyGuid); }
                    catch (TypeInitializationException) { hasMoreCompany = false; }
                }
                return hasMoreCompany.Value;
            }
        }

        /// <summary>
        /// Cache of LateGameUpgrades' switches per overlapping skill; it is filled by LguSwitches
        /// and cleared by ResetSession.
        /// </summary>
        private static Dictionary<UpgradeType, bool> lguOn;

        internal static Dictionary<UpgradeType, bool> LguSwitches()
        {
            // A cached result, including one built from an unreadable config, is returned without
            // reading or logging again.
            if (lguOn != null) return lguOn;
            var on = new Dictionary<UpgradeType, bool>();
            var missing = new List<UpgradeType>();
            var odd = new List<UpgradeType>();
            string trouble = null;
            ConfigFile config = null;
            try
            {
                // Exceptions from the delegate are caught here and reported in the warning instead
                // of propagating to callers such as TakenOverBy.
                config = LateGameUpgradesConfig();
                if (config == null) trouble = "its config could not be read";
            }
            catch (Exception problem)
            {
                trouble = "its config could not be read (" + problem.GetType().Name + ": " + problem.Message + ")";
            }
            // Keys are visited in enum order so the missing and odd lists, and the logs built from
            // them, come out in a stable order.
            foreach (var type in LguOverlaps.Keys.OrderBy(type => type))
            {
                // Defaults to on, matching LateGameUpgrades' own default. So when no config, no
                // entry or a non-boolean value is found, the upgrade counts as taken over.
                bool enabled = true;
                var definition = LguSwitch(LguOverlaps[type]);
                if (config != null)
                {
                    if (!config.ContainsKey(definition))
                    {
                        missing.Add(type);
                    }
                    else if (!(config[definition].BoxedValue is bool value))
                    {
                        odd.Add(type);
                    }
                    else enabled = value;
                }
                on[type] = enabled;
            }
            // Cached even when unreadable: missing or odd entries count as on,
            // and the result is logged once per session.
            lguOn = on;
            // Logged only when the cache is filled, so a session writes these messages once unless
            // ResetSession clears the cache.
            LogLguSwitches(on, trouble, missing, odd);
            return on;
        }

        private static string LguEntry(UpgradeType type)
        {
            var definition = LguSwitch(LguOverlaps[type]);
            // For example, "Bigger Lungs/Enable Bigger Lungs Upgrade", the form a user would look
            // for in that mod's config.
            return definition.Section + "/" + definition.Key;
        }

        private static void LogLguSwitches(Dictionary<UpgradeType, bool> on, string unreadable,
            List<UpgradeType> missing, List<UpgradeType> odd)
        {
            // The upgrades' display names, never truncated.
            string Names(IEnumerable<UpgradeType> types)
            {
                // Each type's DisplayName comes from Upgrades.Get.
                return string.Join(", ", types.Select(type => Upgrades.Get(type).DisplayName));
            }

            // When the config could not be read, every overlapping skill is named, because all of
            // them defaulted to on.
            if (unreadable != null)
            {
                Plugin.Log.LogWarning("LateGameUpgrades: " + unreadable
                    + ", so its upgrades count as on (its default): OverlapPolicy"
                    + " PreferOtherMod leaves " + Names(on.Keys.OrderBy(type => type))
                    + " to LateGameUpgrades.");
            }

            string Pairs(bool value)
            {
                // Lists each skill with the given switch value as "DisplayName (LateGameUpgrades
                // name)", in enum order.
                return string.Join(", ", on.Where(pair => pair.Value == value)
                    .OrderBy(pair => pair.Key)
                    .Select(pair => Upgrades.Get(pair.Key).DisplayName
                        + " (" + LguOverlaps[pair.Key] + ")"));
            }

            if (missing.Count > 0)
            {
                // The wording switches between singular and plural on the count, for example "it
                // counts" for one missing entry and "they count" for two or more.
                Plugin.Log.LogWarning("LateGameUpgrades: its config has no entry "
                    + string.Join(", ", missing.Select(LguEntry)) + ", so "
                    + (missing.Count == 1 ? "it counts" : "they count") + " as on (its default):"
                    + " OverlapPolicy PreferOtherMod leaves " + Names(missing)
                    + " to LateGameUpgrades. Another LateGameUpgrades version may have"
                    + " renamed " + (missing.Count == 1 ? "it" : "them") + ".");
            }
            if (odd.Count > 0)
            {
                Plugin.Log.LogWarning("LateGameUpgrades: its entry "
                    + string.Join(", ", odd.Select(LguEntry)) + " is no true/false value, so "
                    + (odd.Count == 1 ? "it counts" : "they count") + " as on (its default):"
                    + " OverlapPolicy PreferOtherMod leaves " + Names(odd)
                    + " to LateGameUpgrades.");
            }

            // This summary is always written. If every switch is on, only the "left to it" part
            // appears. If every switch is off, the text reads "none of the same upgrades on there;
            // off there, so LethalRPG keeps: …".
            Plugin.Log.LogInfo("LateGameUpgrades' config (OverlapPolicy PreferOtherMod): "
                + (on.ContainsValue(true)
                        ? "on there, so left to it: " + Pairs(true)
                        : "none of the same upgrades on there")
                + (on.ContainsValue(false) ? "; off there, so LethalRPG keeps: " + Pairs(false) : "")
                + ".");
        }

        public static string HostInventoryBlocker()
        {
            // Reports only this machine's detection; the result is the same as InventoryConflict.
            return InventoryConflict;
        }

        /// <summary>
        /// Depends solely on locally detected inventory mods.
        /// </summary>
        public static bool InventoryUpgradeAllowed => InventoryConflict == null;

        public static bool InventoryApplies
        {
            get
            {
                // Also requires the settings' InventoryBlockedBy to be null. A blocker recorded in
                // settings therefore turns the upgrade off even when this machine found no
                // conflicting mod.
                return InventoryUpgradeAllowed
                    && RpgState.Settings.InventoryBlockedBy == null;
            }
        }

        // Every known mod LethalRPG found active.
        public static List<string> Detected()
        {
            var found = new List<string>();
            try
            {
                // LethalProgression appears in both dictionaries. It, and a name also added
                // through InventoryConflict below, is reduced to one entry by the final Distinct.
                found.AddRange(InventoryMods.Concat(OverlappingMods)
                    .Where(m => Chainloader.PluginInfos.ContainsKey(m.Key))
                    .Select(m => m.Value));
            }
            catch (TypeInitializationException) { }
            // Adds the name from the "ReservedItem" GUID fallback, which neither dictionary would
            // list.
            if (InventoryConflict != null) found.Add(InventoryConflict);
            if (HasLethalThings) found.Add(LethalThings);
            return found.Distinct().ToList();
        }

        // Every loaded plugin: GUID, version and name, sorted.
        public static List<string> Plugins()
        {
            try
            {
                // Entries with null info or metadata are skipped. Each line reads "GUID Version
                // (Name)", sorted without regard to case.
                return Chainloader.PluginInfos.Values
                    .Where(info => info != null && info.Metadata != null)
                    .Select(info => string.Format("{0} {1} ({2})",
                        info.Metadata.GUID, info.Metadata.Version, info.Metadata.Name))
                    .OrderBy(text => text, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (TypeInitializationException)
            {
                // An empty list is returned when Chainloader cannot initialise.
                return new List<string>();
            }
        }

        // Skills whose patches may not work with the mods on this machine.
        public static List<UpgradeType> LimitedSkills()
        {
            // DegradedSkills keys are tuples whose first item is the skill, so a skill with
            // several degraded entries is listed once, in enum order.
            return Plugin.DegradedSkills.Keys
                .Select(key => key.Item1)
                .Distinct()
                .OrderBy(skill => skill)
                .ToList();
        }

        public static bool IsLimited(UpgradeType skill)
        {
            // True if any degraded entry, whatever its second item, belongs to this skill.
            return Plugin.DegradedSkills.Keys.Any(key => key.Item1 == skill);
        }

        private static string SkillNames(IEnumerable<UpgradeType> skills, int max)
        {
            var names = skills.Select(skill => Upgrades.Get(skill).DisplayName).ToList();
            // Lists up to max names and summarises the rest. With max 3 and five skills, the
            // result is "A, B, C and 2 more".
            return names.Count <= max
                ? string.Join(", ", names)
                : string.Format("{0} and {1} more", string.Join(", ", names.Take(max)), names.Count - max);
        }

        private static string FailedPatchesLine()
        {
            // The count comes first, then the recorded names of the failed patch groups, joined
            // with commas.
            return string.Format("WARNING: {0} patch group(s) failed to load (conflict with another mod?): ",
                    Plugin.FailedPatches.Count)
                + string.Join(", ", Plugin.FailedPatches);
        }

        public static List<string> Report()
        {
            var lines = new List<string>();
            // Returns an empty list when there are no degraded skills and no failed patches.
            var limited = LimitedSkills();
            if (limited.Count > 0)
            {
                lines.Add("WARNING: These skills may not work with your mods: "
                    + SkillNames(limited, int.MaxValue) + ".");
            }
            if (Plugin.FailedPatches.Count > 0)
            {
                lines.Add(FailedPatchesLine());
            }
            // The detected mods and the pointer to rpg report are added only when skills are
            // limited; failed patches alone do not add them.
            if (limited.Count > 0)
            {
                var detected = Detected();
                if (detected.Count > 0)
                {
                    lines.Add("Mods LethalRPG detected on this PC: " + string.Join(", ", detected) + ".");
                }
                lines.Add("rpg report names the other mods that change the code these skills need.");
            }
            return lines;
        }

        // The compact notice next to the version: null when there is nothing to
        // flag, which is the normal case.
        public static string Notice()
        {
            int failed = Plugin.FailedPatches.Count;
            var limited = LimitedSkills();
            // With no limited skills, the result is null when nothing failed, or a failure-only
            // message otherwise.
            if (limited.Count == 0)
            {
                return failed == 0
                    ? null
                    : string.Format("{0} patch group(s) failed to load, some skills will not work. ", failed)
                        + "Probably a conflict with another mod; see the BepInEx log.";
            }
            // For example, 1 failed group and 5 limited skills give "1 patch group(s) failed to
            // load. A, B, C and 2 more may not work with your mods. See rpg info."
            return (failed > 0 ? string.Format("{0} patch group(s) failed to load. ", failed) : "")
                + SkillNames(limited, 3) + " may not work with your mods. See rpg info.";
        }

        // What PreferOtherMod leaves to other mods, grouped by mod.
        public static string OverlapLine(RpgSettings settings)
        {
            // Returns null under any policy other than PreferOtherMod, so callers can omit the
            // line.
            if (settings.OverlapPolicy != OverlapPolicy.PreferOtherMod) return null;
            // Calls LeftTo twice per type, once to filter and once to group. Groups follow the
            // order in which each mod first appears in Upgrades.All.
            var byMod = Upgrades.All.Select(u => u.Type)
                .Where(type => settings.LeftTo(type) != null)
                .GroupBy(type => settings.LeftTo(type))
                .ToList();
            if (byMod.Count == 0)
            {
                return "OverlapPolicy PreferOtherMod: no other mod here has the same upgrades on,"
                    + " so LethalRPG leaves none to another mod.";
            }
            // Each mod gets its own sentence, and one shared closing sentence about kept levels
            // follows the last group.
            return string.Join(" ", byMod.Select(mod => "Left to " + mod.Key
                    + ", which has the same upgrades (OverlapPolicy PreferOtherMod): "
                    + SkillNames(mod, int.MaxValue) + "."))
                + " Levels bought in them are kept but do nothing, and skills need no level in them.";
        }

        // The Harmony owners of other mods' patches on the given method.
        public static List<string> OtherOwners(string where)
        {
            // This plugin's assembly; patches whose methods it declares are excluded, so only
            // other mods' owners are returned.
            var own = typeof(Plugin).Assembly;
            // Takes every Harmony-patched method whose IlTools.Where text equals the argument and
            // gathers all five patch kinds from each method's patch info.
            return HarmonyLib.Harmony.GetAllPatchedMethods()
                .Where(method => IlTools.Where(method) == where)
                .Select(method => HarmonyLib.Harmony.GetPatchInfo(method))
                .Where(info => info != null)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes)
                    .Concat(info.Transpilers).Concat(info.Finalizers).Concat(info.ILManipulators))
                .Where(patch => patch.PatchMethod?.DeclaringType?.Assembly != own)
                .Select(patch => patch.owner)
                .Distinct()
                .OrderBy(owner => owner, StringComparer.Ordinal)
                .ToList();
        }

        public static void ResetSession()
        {
            // Clears only the LateGameUpgrades switch cache, so the next LguSwitches call rereads
            // that config and logs again. Plugin presence and InventoryConflict stay cached.
            lguOn = null;
        }

        /// <summary>
        /// Guards LogSummary's mod messages so they are written once per process.
        /// </summary>
        private static bool logged;

        public static void LogSummary()
        {
            // Runs before the once-only guard, so the Utility Belt note is logged on every call
            // while LethalThings is loaded.
            if (HasLethalThings) LogUtilityBelt();
            if (logged) return;
            logged = true;
            if (InventoryConflict != null)
            {
                Plugin.Log.LogWarning(InventoryConflict + " manages inventory slots itself: the Inventory upgrade is disabled.");
            }
            try
            {
                // Lists each loaded overlapping mod by GUID. LethalProgression can appear twice if
                // both of its GUIDs are loaded.
                foreach (var m in OverlappingMods.Where(m => Chainloader.PluginInfos.ContainsKey(m.Key)))
                {
                    // Only LateGameUpgrades mentions OverlapPolicy, since it is the only mod with
                    // a switch mapping that PreferOtherMod can use.
                    Plugin.Log.LogInfo(m.Value == LateGameUpgrades
                        ? m.Value + " detected: similar upgrades from both mods stack,"
                            + " unless the host's OverlapPolicy is PreferOtherMod."
                        : m.Value + " detected: similar upgrades from both mods stack.");
                }
            }
            catch (TypeInitializationException) { }
        }

        private static void LogUtilityBelt()
        {
            Plugin.Log.LogInfo("LethalThings: its Utility Belt adds 3 slots on top of the Inventory upgrade's; taking it off removes the last 3 slots and drops what is in them.");
        }
    }
}
