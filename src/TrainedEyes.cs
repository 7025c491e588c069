using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LethalRPG {
    /// <summary>
    /// lets you see a little further
    /// </summary>
    internal static class TrainedEyes {
        /// <summary>
        /// the farthest a fog's distance is ever pushed
        /// </summary>
        internal const float MaxWritten = 10000;

        /// <summary>
        /// the fog the game had before we started thinning it, and what we wrote over it
        /// </summary>
        internal struct Thinned { public float Original; public float Written; }

        /// <summary>
        /// fogs compared by reference, not by value
        /// </summary>
        private sealed class SameOverride : IEqualityComparer<Fog> {
            /// <summary>
            /// ReferenceEquals skips Unity's own equality, so two different overrides never count
            /// as one key, even once destroyed.
            /// </summary>
            public bool Equals(Fog a, Fog b) => ReferenceEquals(a, b);
            /// <summary>
            /// The hash goes by identity too, matching Equals rather than Unity's GetHashCode.
            /// </summary>
            public int GetHashCode(Fog fog) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(fog);
        }

        private static readonly Dictionary<LocalVolumetricFog, Thinned> thinned = new();
        private static readonly Dictionary<Fog, Thinned> thinnedVolumes = new(new SameOverride());
        private static readonly List<LocalVolumetricFog> fogs = new();
        private static readonly List<LocalVolumetricFog> gone = new();
        private static readonly List<Fog> volumeFogs = new();
        private static readonly List<Fog> goneVolumes = new();
        private static readonly List<LocalVolumetricFog> steam = new();
        private static readonly List<(SteamValveHazard valve, GameObject particles)> leaving = new();
        private static readonly List<LocalVolumetricFog> moon = new();
        private static readonly List<Fog> volumes = new();

        /// <summary>
        /// the game's steam valves the last time they were looked for
        /// </summary>
        private static SteamValveHazard[] valves;

        /// <summary>
        /// the volumes are looked up again on the next tick
        /// </summary>
        private static bool volumesStale;

        /// <summary>
        /// where the game's own fogs are, so a test can hand in some of its own
        /// </summary>
        internal static Action<List<LocalVolumetricFog>> FindFogs = GameFogs;
        internal static Action<List<Fog>> FindVolumeFogs = GameVolumeFogs;

        /// <summary>
        /// reading and writing the distance of each kind of fog
        /// </summary>
        private static readonly Func<LocalVolumetricFog, float> FogValue = fog => fog.parameters.meanFreePath;
        private static readonly Action<LocalVolumetricFog, float> SetFogValue = (fog, value) => fog.parameters.meanFreePath = value;
        /// <summary>
        /// The value is NaN when there is no distance, and Step hands NaN back untouched.
        /// </summary>
        private static readonly Func<Fog, float> VolumeValue = fog => fog.meanFreePath != null ? fog.meanFreePath.value : float.NaN;
        private static readonly Action<Fog, float> SetVolumeValue = (fog, value) => { if (fog.meanFreePath != null) fog.meanFreePath.value = value; };

        /// <summary>
        /// Restore runs first, while the books still name their fogs. With volumesStale false,
        /// volumes stays empty until a scene changes or Attach runs.
        /// </summary>
        public static void ResetSession() {
            Restore();
            valves = null;
            steam.Clear();
            leaving.Clear();
            moon.Clear();
            volumes.Clear();
            volumesStale = false;
        }

        /// <summary>
        /// hangs the render pipeline hooks and the scene hooks, once
        /// </summary>
        public static void Attach() {
            // Removing first keeps a second Attach from hooking each handler twice. Removing a
            // handler that was never added does nothing.
            Detach();
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            RenderPipelineManager.beginContextRendering += OnBeginRendering;
            RenderPipelineManager.endContextRendering += OnEndRendering;
            // This makes the first tick look the volumes up.
            volumesStale = true;
        }

        /// <summary>
        /// takes them off again, or we leave hooks behind that point at a plugin that is not listening any more
        /// </summary>
        public static void Detach() {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            RenderPipelineManager.beginContextRendering -= OnBeginRendering;
            RenderPipelineManager.endContextRendering -= OnEndRendering;
        }

        // Guard runs each handler
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) { Guard.Run(Guard.TrainedEyes, SceneLoaded, scene); }
        private static void OnSceneUnloaded(Scene scene) { Guard.Run(Guard.TrainedEyes, SceneUnloaded, scene); }
        private static void OnBeginRendering(ScriptableRenderContext context, List<Camera> cameras) { Guard.Run(Guard.TrainedEyes, BeforeRender); }
        private static void OnEndRendering(ScriptableRenderContext context, List<Camera> cameras) { Guard.Run(Guard.TrainedEyes, AfterRender); }

        /// <summary>
        /// what a new scene has brought along to blur the air in it
        /// </summary>
        private static void SceneLoaded(Scene scene) {
            volumesStale = true;

            StartOfRound round = StartOfRound.Instance;
            // The scene that holds StartOfRound is not a moon. With no round, nothing is
            // collected.
            if (round == null || scene == round.gameObject.scene) return;

            // drop destroyed fogs, then pick up the ones the new scene brings
            moon.RemoveAll(fog => fog == null);
            // The true argument takes inactive objects in as well.
            foreach (LocalVolumetricFog spawned in Object.FindObjectsOfType<LocalVolumetricFog>(true)) {
                if (spawned.gameObject.scene == scene && !moon.Contains(spawned)) moon.Add(spawned);
            }
        }

        /// <summary>
        /// what leaves the scene leaves with its fog, so that list can never hold something destroyed
        /// </summary>
        internal static void SceneUnloaded(Scene scene) {
            // Marked stale either way, since a profile may have left with the scene.
            volumesStale = true;

            moon.RemoveAll(fog => fog == null);
        }

        /// <summary>
        /// thins the game's fog while the player has the skill, and puts it back otherwise
        /// </summary>
        public static void Tick(PlayerControllerB player) {
            // When the player is dead or lacks the skill, every fog goes back and both books are
            // emptied, on every such tick.
            if (player.isPlayerDead || !RpgState.Has(player, UpgradeType.TrainedEyes)) {
                Restore();
                return;
            }

            float factor = Factor();

            volumeFogs.Clear();
            FindVolumeFogs(volumeFogs);
            // only the fogs that are active and override the distance
            volumeFogs.RemoveAll(fog => !Applies(fog));

            foreach (Fog fog in volumeFogs) Thin(thinnedVolumes, fog, VolumeValue, SetVolumeValue, factor);
            // This runs after thinning, so an override that stopped applying is restored and
            // dropped here.
            LetGo(thinnedVolumes, volumeFogs, goneVolumes, VolumeValue, SetVolumeValue);

            fogs.Clear();
            FindFogs(fogs);

            foreach (LocalVolumetricFog fog in fogs) {
                // A destroyed fog compares equal to null, so it is passed over here.
                if (fog == null) continue;
                Thin(thinned, fog, FogValue, SetFogValue, factor);
            }

            LetGo(thinned, fogs, gone, FogValue, SetFogValue);
        }

        /// <summary>
        /// writes the thinned values again before a frame is rendered
        /// </summary>
        internal static void BeforeRender() {
            // With nothing thinned, there is nothing to write.
            if (thinned.Count == 0 && thinnedVolumes.Count == 0) return;

            float factor = Factor();

            // The factor is read again each frame, so a changed parameter shows on the next frame
            // without waiting for a tick.
            ThinAgain(thinned, gone, FogValue, SetFogValue, factor);
            ThinAgain(thinnedVolumes, goneVolumes, VolumeValue, SetVolumeValue, factor);
        }

        /// <summary>
        /// back where it was, so nothing else is changed for it
        /// </summary>
        internal static void AfterRender() {
            // This undoes BeforeRender once the frame is drawn. A value someone changed in between
            // is left as it is, since Restored only writes back what still equals Written.
            GiveBack(thinned, FogValue, SetFogValue);
            GiveBack(thinnedVolumes, VolumeValue, SetVolumeValue);
        }

        /// <summary>
        /// A multiplier below 1 counts as 1, so the fog is never thickened.
        /// </summary>
        internal static float Factor() => Mathf.Max(1, RpgState.Param(UpgradeType.TrainedEyes, "VisibilityMultiplier"));

        /// <summary>
        /// a fog ours thins: on, and with a distance to thin on
        /// </summary>
        internal static bool Applies(Fog fog) =>
            fog != null && fog.active && fog.meanFreePath != null && fog.meanFreePath.overrideState
            && fog.meanFreePath.value >= fog.meanFreePath.min;

        /// <summary>
        /// one step for one fog: while the value is still what we wrote, thin from the original again,
        /// otherwise the new value is taken as the original
        /// </summary>
        internal static Thinned Step(float current, Thinned? last, float factor) {
            // While the fog still holds what we wrote, the remembered original is kept. Any other
            // value means the game changed it, and that value becomes the new original. With
            // original 20 and factor 3, 60 is written; next tick 60 is read back and 20 stays; if
            // the game sets 30, 90 is written.
            float original = last.HasValue && current == last.Value.Written ? last.Value.Original : current;

            // a fog at infinity has no distance to thin out, and Max with NaN hands it back as NaN
            if (float.IsNaN(original) || float.IsInfinity(original))
                return new Thinned { Original = original, Written = original };

            // The result is never below the original and never pushed past MaxWritten by us: 5000
            // times 3 gives 10000, and 12000 stays 12000. The nudge below keeps a raised value off
            // whole numbers, so a whole number the game writes later never equals Written.
            float written = Mathf.Max(original, Mathf.Min(original * factor, MaxWritten));

            // a raised whole-number result is nudged up to the very next float
            if (written > original && written == Math.Floor(written))
                written = BitConverter.Int32BitsToSingle(BitConverter.SingleToInt32Bits(written) + 1);

            return new Thinned { Original = original, Written = written };
        }

        /// <summary>
        /// what a fog is worth once it is written back
        /// </summary>
        internal static float Restored(float current, Thinned last) => current != last.Written ? current : last.Original;

        public static void Restore() {
            GiveBack(thinned, FogValue, SetFogValue);
            thinned.Clear();
            GiveBack(thinnedVolumes, VolumeValue, SetVolumeValue);
            thinnedVolumes.Clear();
        }

        private static void Thin<T>(Dictionary<T, Thinned> book, T fog, Func<T, float> get, Action<T, float> set, float factor) where T : Object {
            float current = get(fog);

            Thinned step = Step(current, book.TryGetValue(fog, out Thinned last) ? last : (Thinned?)null, factor);

            set(fog, step.Written);
            book[fog] = step;
        }

        private static void ThinAgain<T>(Dictionary<T, Thinned> book, List<T> scratch, Func<T, float> get, Action<T, float> set, float factor) where T : Object {
            scratch.Clear();
            // The keys are copied first because Thin writes into the book, and a dictionary may
            // not change while it is enumerated.
            scratch.AddRange(book.Keys);

            foreach (T fog in scratch) {
                if (fog == null) continue;
                Thin(book, fog, get, set, factor);
            }
        }

        private static void GiveBack<T>(Dictionary<T, Thinned> book, Func<T, float> get, Action<T, float> set) where T : Object {
            foreach (KeyValuePair<T, Thinned> entry in book) {
                if (entry.Key == null) continue;
                set(entry.Key, Restored(get(entry.Key), entry.Value));
            }
        }

        /// <summary>
        /// a fog no longer found goes back to its original and leaves the book
        /// </summary>
        private static void LetGo<T>(Dictionary<T, Thinned> book, List<T> current, List<T> scratch, Func<T, float> get, Action<T, float> set) where T : Object {
            scratch.Clear();
            foreach (T fog in book.Keys) if (fog == null || !current.Contains(fog)) scratch.Add(fog);

            foreach (T fog in scratch) {
                if (fog != null) set(fog, Restored(get(fog), book[fog]));
                // Removal happens in a second loop for the same reason. A destroyed fog is dropped
                // without anything being written to it.
                book.Remove(fog);
            }
        }

        /// <summary>
        /// the game's own fogs: the ship's always, on a moon's too, added to what is already there
        /// </summary>
        private static void GameFogs(List<LocalVolumetricFog> into) {
            TimeOfDay day = TimeOfDay.Instance;
            if (day != null) Add(into, day.foggyWeather);

            RoundManager round = RoundManager.Instance;
            if (round != null) {
                Add(into, round.indoorFog);

                // the valves are looked at again whenever the game hands out a new array of them
                if (round.steamValves != valves) FindSteam(round.steamValves);
                // This only runs while some valve's burst is still awaited.
                if (leaving.Count > 0) FindLeftSteam(round);
            }

            // the fogs in the valves' steam
            foreach (LocalVolumetricFog spawned in steam) Add(into, spawned);

            // the fog around a moon is its own, and only while you are on it
            foreach (LocalVolumetricFog spawned in moon) Add(into, spawned);
        }

        private static void Add(List<LocalVolumetricFog> into, LocalVolumetricFog fog) {
            if (fog != null && !into.Contains(fog)) into.Add(fog);
        }

        /// <summary>
        /// each valve's own fogs, counting the valves without any, and a line in the log about the level's fog
        /// </summary>
        private static void FindSteam(SteamValveHazard[] found) {
            // The array is kept even when null, so a null array is not scanned again each tick.
            valves = found;
            steam.Clear();
            // Valves of the old array are no longer watched.
            leaving.Clear();

            if (valves == null) return;

            int bare = 0;
            foreach (SteamValveHazard valve in valves) {
                if (valve == null) continue;

                int before = steam.Count;
                AddSteam(valve, steam);
                // A valve that added no fog counts as bare.
                if (steam.Count == before) bare++;

                // a valve whose burst particles carry fog is remembered, so that fog can be picked up once spawned
                GameObject particles = valve.spawnParticleWhenCracked;
                if (particles != null
                    && particles.GetComponentsInChildren<LocalVolumetricFog>(true).Length > 0)
                    leaving.Add((valve, particles));
            }

            int volumeFogCount = 0;
            foreach (Fog fog in volumes) if (Applies(fog)) volumeFogCount++;

            int moonFogs = 0;
            foreach (LocalVolumetricFog fog in moon) if (fog != null) moonFogs++;

            Plugin.Log.LogInfo(LevelLine(volumeFogCount, moonFogs, valves.Length, bare, steam.Count));
        }

        /// <summary>
        /// one level's fog, in the words the mod writes everywhere else: count first, what it is after
        /// </summary>
        internal static string LevelLine(int volumeFogs, int moonFogs, int valveCount, int bare, int steamFogs) =>
            "Trained Eyes: " + Count(volumeFogs, "fog volume") + ", " + Count(moonFogs, "fog") + " on the moon, "
            + Count(valveCount, "steam valve") + (bare > 0 ? " (" + bare + " without fog)" : "") + ", "
            + Count(steamFogs, "fog") + " in their steam.";

        internal static string BurstLine(int added) => "Trained Eyes: " + Count(added, "fog") + " more in the steam of a burst valve.";

        /// <summary>
        /// 1 gives "1 fog", and 0 gives "0 fogs".
        /// </summary>
        private static string Count(int n, string what) => n + " " + what + (n == 1 ? "" : "s");

        /// <summary>
        /// for each remembered valve that is gone, takes in the fog of the particles it spawned, once,
        /// and stops watching it
        /// </summary>
        private static void FindLeftSteam(RoundManager round) {
            // The loop runs backwards, so RemoveAt does not skip the next entry.
            for (int i = leaving.Count - 1; i >= 0; i--) {
                // A valve that is null here has been destroyed. Until then it is kept waiting.
                if (leaving[i].valve != null) continue;

                // Unity names an instantiated copy after its source with "(Clone)" added. The name
                // is read before the entry is removed.
                string spawnedName = leaving[i].particles.name + "(Clone)";
                // The entry leaves the watch even when nothing is found, so each valve is searched
                // only once.
                leaving.RemoveAt(i);

                // nothing to look in without the props container
                if (round.mapPropsContainer == null) continue;

                int before = steam.Count;
                foreach (Transform child in round.mapPropsContainer.transform) {
                    if (child.name != spawnedName) continue;

                    foreach (LocalVolumetricFog fog in child.GetComponentsInChildren<LocalVolumetricFog>(true))
                        if (!steam.Contains(fog)) steam.Add(fog);
                }

                if (steam.Count > before) Plugin.Log.LogInfo(TrainedEyes.BurstLine(steam.Count - before));
            }
        }

        private static void AddSteam(SteamValveHazard valve, List<LocalVolumetricFog> into) {
            foreach (LocalVolumetricFog spawned in valve.GetComponentsInChildren<LocalVolumetricFog>(true)) into.Add(spawned);

            if (valve.fogAnimator != null) {
                foreach (LocalVolumetricFog spawned in valve.fogAnimator.GetComponentsInChildren<LocalVolumetricFog>(true))
                    if (!into.Contains(spawned)) into.Add(spawned);
            }
        }

        /// <summary>
        /// the Fog overrides in every volume's profile, looked up again only after the scenes have changed
        /// </summary>
        private static void GameVolumeFogs(List<Fog> into) {
            if (volumesStale) {
                volumesStale = false;
                volumes.Clear();

                foreach (Volume volume in Object.FindObjectsOfType<Volume>(true)) {
                    // An instantiated profile is the one in use. Reading profile when none exists
                    // would instantiate a copy.
                    VolumeProfile profile = volume.HasInstantiatedProfile() ? volume.profile : volume.sharedProfile;
                    if (profile == null || profile.components == null) continue;

                    foreach (VolumeComponent component in profile.components) {
                        // A profile shared by several volumes gives its Fog only once.
                        if (component is Fog fog && !volumes.Contains(fog)) volumes.Add(fog);
                    }
                }
            }

            // This adds to the list without clearing it; Tick clears it first.
            foreach (Fog fog in volumes) if (fog != null) into.Add(fog);
        }
    }
}
