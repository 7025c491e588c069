using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;

namespace LethalRPG
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "galroro.lethalrpg";
        public const string Name = "LethalRPG";
        public const string Version = "0.10.0";
        // Shown next to the version everywhere.
        public const string Build = "9a70785";
        public const string FullVersion = Version + "+" + Build;

        private readonly Harmony harmony = new Harmony(Guid);
        internal static ManualLogSource Log;
        internal static RpgConfig Cfg;
        internal static readonly List<string> FailedPatches = new List<string>();
        // Which methods each failed patch class had, for the Debug tab; filled by RecordFailure.
        internal static readonly Dictionary<string, List<string>> FailedPatchMethods = new Dictionary<string, List<string>>();
        // A failed patch group degrades its skills instead of hiding them: the key is the skill
        // and the patch class that had to stay off, the value what the group was.
        internal static readonly Dictionary<(UpgradeType Type, string PatchClass), string> DegradedSkills =
            new Dictionary<(UpgradeType, string), string>();
        // The oldest LethalConfig whose menu takes the settings.
        internal static readonly Version LethalConfigNeeded = new Version(1, 4, 1);

        internal void Awake()
        {
            Log = Logger;
            SessionLog.Attach(Log);
            // The table is indexed by the enum's value elsewhere, so every entry must sit at its
            // own type's index.
            for (int i = 0; i < Upgrades.All.Length; i++)
                if ((int)Upgrades.All[i].Type != i)
                    Log.LogError($"Upgrade table out of order at index {i} ({Upgrades.All[i].Id}); settings sync would break.");

            Cfg = new RpgConfig(Config);
            Cfg.Changed += OnConfigChanged;
            Cfg.RecordRunJournal.SettingChanged += RunJournal.OnRecordChanged;

            // Both companions are optional; their types are only touched inside the NoInlining
            // methods, so a missing assembly cannot fail Awake.
            if (Chainloader.PluginInfos.ContainsKey("ainavt.lc.lethalconfig"))
            {
                RegisterLethalConfig();
            }

            if (Chainloader.PluginInfos.ContainsKey("com.rune580.LethalCompanyInputUtils"))
            {
                RegisterInputUtils();
            }

            RpgState.DataChanged += LocalProfile.OnDataChanged;

            // Called before the patches attach and before the load line is logged.
            RpgNetwork.TestGzip();

            ApplyPatches();

            var loaded = "LethalRPG " + FullVersion + " loaded";
            if (FailedPatches.Count > 0) loaded += $", {FailedPatches.Count} patch group(s) failed: {string.Join(", ", FailedPatches)}";
            Log.LogInfo(loaded);
            if (LocalProfile.TestProfile != null)
            {
                Log.LogInfo("Start argument -lethalrpg-profile: this game uses the test profile '" + LocalProfile.TestProfile + "'");
            }
        }

        /// <summary>
        /// NoInlining keeps LethalConfig's types out of Awake, so the JIT does not need the
        /// assembly when it is absent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RegisterLethalConfig()
        {
            // Read from the loaded plugin, not a dependency constraint: one outdated companion
            // among several must not switch LethalConfig off for the rest.
            var installed = Chainloader.PluginInfos["ainavt.lc.lethalconfig"]?.Metadata?.Version;
            var tooOld = "LethalConfig " + installed + " is older than " + LethalConfigNeeded +
                ": its menu shows LethalRPG's settings as before (they may say 'restart'; they still apply at once).";
            if (installed != null && installed < LethalConfigNeeded)
            {
                Log.LogWarning(tooOld);
            }
            else
            {
                try
                {
                    var registered = LethalConfigSupport.Register(Config);
                    Log.LogInfo("LethalConfig " + installed + ": " + registered + " settings of LethalRPG in its menu, each applies at once");
                }
                catch (Exception fault)
                {
                    // A fault thrown by reflection is unwrapped so the real cause decides the
                    // message.
                    var root = (fault as TargetInvocationException)?.InnerException ?? fault;
                    // With no version to compare, a missing type or member is taken as an outdated
                    // LethalConfig.
                    if (installed == null && (root is TypeLoadException || root is MissingMemberException))
                    {
                        Log.LogWarning(tooOld);
                    }
                    else Log.LogWarning("LethalConfig " + installed + ": LethalRPG could not add its settings" +
                        " to its menu, which shows them as before (" + root.Message + ")");
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RegisterInputUtils()
        {
            try
            {
                var shown = InputUtilsSupport.Register();
                Log.LogInfo("Skill menu key: InputUtils (LethalRPG > Skill menu, default " + (shown.Length > 0 ? shown : "none") + ")");
            }
            catch (Exception fault)
            {
                // The InputUtils hooks are cleared so the menu falls back to the MenuKey setting.
                MenuInput.InputUtilsPressed = null;
                MenuInput.InputUtilsKeyName = null;
                var menuKey = Reports.MenuKeyName();
                Log.LogWarning("InputUtils: the skill menu's keybind could not be registered (" + fault.GetType().Name +
                    ": " + fault.Message + "); " +
                    (menuKey != null ? "MenuKey [" + menuKey + "] opens the menu." : "MenuKey is None, so the menu has no key (terminal: rpg)."));
            }
        }

        // Patch groups that fail to attach are recorded, so the mod still loads without their
        // gameplay bonus when the game code changes (e.g. a game update).
        internal void ApplyPatches()
        {
            foreach (var result in PatchRunner.Apply(harmony, PatchRunner.ModTypes()))
            {
                // A failed group is recorded and loading goes on without it.
                if (!result.Applied) RecordFailure(result.Class, result.Removed);
            }
        }

        internal static void RecordFailure(Type patchClass,
            IEnumerable<MethodBase> removed = null)
        {
            FailedPatches.Add(patchClass.Name);
            // Repeated methods are listed once; a null removed list leaves an empty entry.
            FailedPatchMethods[patchClass.Name] =
                (removed ?? Enumerable.Empty<MethodBase>()).Select(IlTools.Where).Distinct().ToList();
            // Every skill the class names is marked degraded under this class, so one skill can
            // carry several failures.
            foreach (var skill in PatchSkillsAttribute.Of(patchClass))
                DegradedSkills[(skill, patchClass.Name)] = "patch group " + patchClass.Name + " failed to load";
        }

        // The one funnel for a settings change, however it arrived.
        internal static void OnConfigChanged()
        {
            // Before the rebuild, so the math below and the menu see the new values.
            RpgState.InvalidateLocalSettings();
            // Only the server updates the journal and ownership; every game marks the network data
            // dirty.
            if (RpgState.IsServer)
            {
                RunJournal.RulesChanged();
                RpgServer.SyncOwnership(false);
            }
            RpgNetwork.MarkDirty();
            // Raised last, after the state above is rebuilt, so listeners read the new settings.
            RpgState.RaiseDataChanged();
        }
    }
}
