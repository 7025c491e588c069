// Stand-in for UnityEngine.SceneManagement (SceneManager, Scene, LoadSceneMode) and the UnityAction delegates of UnityEngine.Events.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial struct Scene : System.IEquatable<Scene>
    {
        private readonly int id;
        private readonly string sceneName;

        internal Scene(int id, string sceneName) { this.id = id; this.sceneName = sceneName; }

        public string name => sceneName;
        public bool IsValid() => id != 0;

        public static bool operator ==(Scene a, Scene b) => a.id == b.id;
        public static bool operator !=(Scene a, Scene b) => a.id != b.id;
        public bool Equals(Scene other) => id == other.id;
        public override bool Equals(object other) => other is Scene s && s.id == id;
        public override int GetHashCode() => id;
    }

    // One scene is loaded at start; Engine.LoadScene and Engine.UnloadScene change them.
    public partial class SceneManager
    {
        internal static readonly List<Scene> loaded = new();
        internal static Scene active;
        internal static readonly Scene DontDestroyOnLoadScene = new(-1, "DontDestroyOnLoad");
        private static int next;

        static SceneManager() => Restart();

        internal static void Restart()
        {
            loaded.Clear();
            // The starting scene is always named "SampleScene" here, whatever scene Unity would
            // open first.
            active = CreateScene("SampleScene");
        }

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => active;

        public static Scene CreateScene(string sceneName)
        {
            var scene = new Scene(++next, sceneName);
            loaded.Add(scene);
            return scene;
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Engine.LoadScene(sceneName, mode);

        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
        internal static void RaiseUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);
    }
}
