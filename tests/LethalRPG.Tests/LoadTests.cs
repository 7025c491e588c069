/*
 * Checks how the plugin loads: it logs its version, every Harmony patch class in its assembly ends
 * up attached, and no skill is degraded. A further test applies a group whose target method is
 * missing, together with a working group. It checks that only the broken group is rolled back and
 * recorded, that the group's Stamina skill is marked degraded, and that the working patch stays on
 * Update. Afterwards it unpatches and clears what it recorded, so the other tests see the plugin's
 * own state.
 */
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Xunit;

namespace LethalRPG.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PluginLoadsAndLogsItsVersion()
        {
            Game.Load();
            // Line endings are reduced to "\n" so the check also holds where the console writes
            // "\r\n".
            Assert.Contains("[Info   :LethalRPG] LethalRPG 0.10.0+9a70785 loaded\n", Game.Console.Replace("\r", ""));
        }

        [Fact]
        public void EveryPatchGroupAttachesAndNoSkillIsDegraded()
        {
            Game.Load();
            Assert.Empty(Plugin.FailedPatches);
            Assert.Empty(Plugin.DegradedSkills.Select(d => d.Key.Type + " " + d.Key.PatchClass + ": " + d.Value));
            // The declaring type of every prefix, postfix, transpiler and finalizer on each
            // patched method. Each HarmonyPatch class must appear among them at least once.
            var attached = Harmony.GetAllPatchedMethods().SelectMany(PatchesOn).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            foreach (var type in typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()))
                Assert.Contains(type, attached);
        }

        [Fact]
        public void APatchGroupWithAMissingTargetIsRolledBackAndDegradesItsSkills()
        {
            Game.Load();
            var update = AccessTools.Method(typeof(PlayerControllerB), "Update");
            var results = PatchRunner.Apply(new Harmony("tests.broken"), [typeof(BrokenPatch), typeof(WorkingPatch)]);
            try
            {
                // Each group that was not applied is recorded with the methods it had already
                // patched and which were then removed.
                foreach (var result in results.Where(r => !r.Applied)) Plugin.RecordFailure(result.Class, result.Removed);
                Assert.Equal(["BrokenPatch"], Plugin.FailedPatches);
                Assert.Contains((UpgradeType.Stamina, "BrokenPatch"), Plugin.DegradedSkills.Keys);
                Assert.True(results.Single(r => r.Class == typeof(WorkingPatch)).Applied);
                var onUpdate = PatchesOn(update).Select(p => p.PatchMethod.DeclaringType).ToList();
                // Update exists, but BrokenPatch's postfix on it is gone, because the whole group
                // rolled back when NoSuchMethod failed.
                Assert.DoesNotContain(typeof(BrokenPatch), onUpdate);
                Assert.Contains(typeof(WorkingPatch), onUpdate);
            }
            finally
            {
                new Harmony("tests.broken").UnpatchAll("tests.broken");
                Plugin.FailedPatches.Clear();
                Plugin.FailedPatchMethods.Clear();
                Plugin.DegradedSkills.Remove((UpgradeType.Stamina, "BrokenPatch"));
            }
        }

        private static System.Collections.Generic.IEnumerable<Patch> PatchesOn(MethodBase method)
        {
            var info = Harmony.GetPatchInfo(method);
            return info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers);
        }

        /// <summary>
        /// Ties the group to the Stamina skill, so its failure marks that skill as degraded.
        /// </summary>
        [PatchSkills(UpgradeType.Stamina)]
        [HarmonyPatch(typeof(PlayerControllerB))]
        internal static class BrokenPatch
        {
            [HarmonyPostfix, HarmonyPatch("Update")]
            private static void Shared() { }

            [HarmonyPostfix, HarmonyPatch("NoSuchMethod")]
            private static void Gone() { }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        internal static class WorkingPatch
        {
            private static void Postfix() { }
        }
    }
}
