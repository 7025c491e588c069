// Stand-in for the engine's own player loop (no project line calls it): frames, Start/Update/LateUpdate/OnGUI, coroutines, destroys, scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<Object> live = new();
        internal static readonly List<(Object obj, float at)> pendingDestroys = new();
        internal static readonly List<Coroutine> routines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        private static string dataPath = Path.Combine(Path.GetTempPath(), "UnityStandIn");

        // Application.persistentDataPath; the folder is made when read.
        public static string DataPath
        {
            get { Directory.CreateDirectory(dataPath); return dataPath; }
            set => dataPath = value;
        }

        // Set by Application.Quit.
        public static bool QuitRequested { get; internal set; }

        public static void Run(int frames, float deltaTime = 0.05f)
        {
            for (var i = 0; i < frames; i++) Frame(deltaTime);
        }

        // One frame: Time, Start, Update, coroutines, LateUpdate, rendering events, OnGUI (Layout, then Repaint),
        // end-of-frame coroutines, then the destroys that are due.
        public static void Frame(float deltaTime = 0.05f)
        {
            Time.frameCount++;
            // Scaled and unscaled delta are set to the same value, and Time.time grows by the full
            // step. In Unity, a Time.timeScale other than 1 makes them differ.
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            // Here this follows the simulated steps, while in Unity it reads the real clock.
            Time.realtimeSinceStartup += deltaTime;

            foreach (var behaviour in Behaviours())
            {
                if (behaviour.started || !behaviour.isActiveAndEnabled) continue;
                behaviour.started = true;
                if (Call(behaviour, "Start") is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
            foreach (var behaviour in Behaviours()) if (behaviour.started && behaviour.isActiveAndEnabled) Call(behaviour, "Update");
            RunCoroutines(false);
            foreach (var behaviour in Behaviours()) if (behaviour.started && behaviour.isActiveAndEnabled) Call(behaviour, "LateUpdate");

            var cameras = live.OfType<Camera>().Where(c => !c.destroyed && c.isActiveAndEnabled).ToList();
            if (cameras.Count > 0) Guarded(() => RenderPipelineManager.Render(new ScriptableRenderContext(), cameras));

            // Only these two events are sent. Unity also calls OnGUI for input events such as
            // mouse and key presses.
            foreach (var pass in new[] { EventType.Layout, EventType.Repaint })
            {
                ImguiPass.Begin(pass);
                foreach (var behaviour in Behaviours()) if (behaviour.isActiveAndEnabled) Call(behaviour, "OnGUI");
                ImguiPass.End();
            }

            RunCoroutines(true);
            for (var round = 0; round < 100; round++)
            {
                var due = pendingDestroys.Where(d => d.at <= Time.time).ToList();
                if (due.Count == 0) break;
                pendingDestroys.RemoveAll(d => d.at <= Time.time);
                foreach (var (obj, _) in due) Kill(obj);
            }
        }

        // Destroys every game object and its components (OnDisable/OnDestroy still run); other objects such as
        // ScriptableObjects and materials stay, as assets do. Time keeps running.
        public static void Reset()
        {
            foreach (var obj in live.ToArray())
            {
                if (obj is GameObject go && !go.destroyed && go.t.p == null) Kill(go);
                else if (obj is Component c && c.go is null) Kill(c);
            }
            pendingDestroys.Clear();
            routines.Clear();
            SceneManager.Restart();
            QuitRequested = false;
        }

        // Loads a scene whose content build makes (objects made inside build land in the new scene), then raises
        // SceneManager.sceneLoaded. Single first unloads the other scenes, raising sceneUnloaded for each.
        public static Scene LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single, Action build = null)
        {
            if (mode == LoadSceneMode.Single) foreach (var other in SceneManager.loaded.ToArray()) UnloadScene(other);
            var previous = SceneManager.GetActiveScene();
            var scene = SceneManager.CreateScene(name);
            SceneManager.active = scene;
            build?.Invoke();
            if (mode == LoadSceneMode.Additive && SceneManager.loaded.Contains(previous)) SceneManager.active = previous;
            SceneManager.RaiseLoaded(scene, mode);
            return scene;
        }

        // Destroys the scene's objects at once and raises SceneManager.sceneUnloaded.
        public static void UnloadScene(Scene scene)
        {
            foreach (var go in live.OfType<GameObject>().Where(g => !g.destroyed && g.t.p == null && g.sceneField == scene).ToArray()) Kill(go);
            SceneManager.loaded.Remove(scene);
            if (SceneManager.active == scene) SceneManager.active = SceneManager.loaded.FirstOrDefault();
            SceneManager.RaiseUnloaded(scene);
        }

        private static MonoBehaviour[] Behaviours() => live.OfType<MonoBehaviour>().Where(b => !b.destroyed).ToArray();

        // The most derived parameterless method of that name, any access level; an exception is logged and the frame goes on.
        internal static object Call(Object target, string name)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, name), out var method))
            {
                for (var at = type; at != null && method == null; at = at.BaseType)
                    method = at.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = method;
            }
            if (method == null) return null;
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                if (e.InnerException is not ExitGUIException) Debug.LogException(e.InnerException);
                return null;
            }
        }

        private static void Guarded(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // Awake on first activation, then OnEnable or OnDisable as the component's state now asks; coroutines stop with the object.
        internal static void Refresh(GameObject go)
        {
            foreach (var component in go.components.ToArray()) Refresh(component);
            foreach (var child in go.t.children.ToArray()) Refresh(child.gameObject);
        }

        internal static void Refresh(Component component)
        {
            if (component is not MonoBehaviour behaviour || behaviour.destroyed) return;
            var active = behaviour.gameObject.activeInHierarchy;
            if (active && !behaviour.awoken)
            {
                behaviour.awoken = true;
                Call(behaviour, "Awake");
            }
            var on = !behaviour.destroyed && behaviour.isActiveAndEnabled;
            if (on && !behaviour.live)
            {
                behaviour.live = true;
                Call(behaviour, "OnEnable");
            }
            else if (!on && behaviour.live)
            {
                behaviour.live = false;
                Call(behaviour, "OnDisable");
            }
            if (!behaviour.gameObject.activeInHierarchy) StopCoroutines(behaviour);
        }

        // Destroys at once: a game object with its children and components, a component from its object, any other object alone.
        internal static void Kill(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (var child in go.t.children.ToArray()) Kill(child.gameObject);
                    foreach (var component in go.components.ToArray()) Remove(component);
                    go.t.p?.children.Remove(go.t);
                    break;
                case Transform:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    return;
                case Component component:
                    component.go?.components.Remove(component);
                    Remove(component);
                    return;
                default:
                    // A ScriptableObject gets only OnDestroy here, while Unity calls OnDisable on
                    // it first.
                    Call(obj, "OnDestroy");
                    break;
            }
            obj.destroyed = true;
            live.Remove(obj);
        }

        private static void Remove(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                if (behaviour.live)
                {
                    behaviour.live = false;
                    Call(behaviour, "OnDisable");
                }
                if (behaviour.awoken) Call(behaviour, "OnDestroy");
                StopCoroutines(behaviour);
            }
            component.destroyed = true;
            live.Remove(component);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var routine in routines.Where(r => r.owner == (object)owner).ToArray()) routine.Finish();
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (var routine in routines.ToArray())
            {
                if (routine.done) continue;
                if (routine.owner.destroyed || !routine.owner.gameObject.activeInHierarchy) routine.Finish();
                else if (Ready(routine, endOfFrame)) Step(routine, endOfFrame);
            }
        }

        // Anything but WaitForEndOfFrame resumes in a later frame, after Update.
        private static bool Ready(Coroutine routine, bool endOfFrame)
        {
            if (routine.waitingFor is WaitForEndOfFrame) return endOfFrame && (!routine.atEnd || Time.frameCount > routine.frame);
            if (endOfFrame || Time.frameCount <= routine.frame) return false;
            return routine.waitingFor switch
            {
                WaitForSeconds => Time.time >= routine.until,
                CustomYieldInstruction custom => !custom.keepWaiting,
                Coroutine other => other.done,
                _ => true,
            };
        }

        // Runs the coroutine up to its next yield; a yielded IEnumerator runs nested, at once.
        internal static void Step(Coroutine routine, bool endOfFrame)
        {
            while (!routine.done)
            {
                var top = routine.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    routine.Finish();
                    return;
                }
                if (!moved)
                {
                    routine.stack.Pop();
                    if (routine.stack.Count == 0) routine.Finish();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    routine.stack.Push(nested);
                    continue;
                }
                routine.waitingFor = top.Current;
                routine.frame = Time.frameCount;
                routine.atEnd = endOfFrame;
                if (top.Current is WaitForSeconds wait) routine.until = Time.time + wait.seconds;
                return;
            }
        }
    }
}
