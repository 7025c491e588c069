// Stand-in for UnityEngine.Object, ScriptableObject and Resources: instance ids, fake null after Destroy, Instantiate, FindObjectsOfType over live objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object
    {
        private static int nextId;
        private int instanceId;
        private string objectName;
        internal bool destroyed;

        public Object()
        {
            instanceId = ++nextId;
            Engine.live.Add(this);
        }

        public string name { get => Name; set => Name = value; }
        internal virtual string Name { get => objectName ?? ""; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        // Unity's comparison: a destroyed object equals null; two live objects are equal only when they are the same.
        private static bool Same(Object a, Object b)
        {
            bool aNull = a is null, bNull = b is null;
            if (aNull && bNull) return true;
            if (bNull) return a.destroyed;
            if (aNull) return b.destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object exists) => !Same(exists, null);
        public override bool Equals(object other) => (other is null || other is Object) && Same(this, other as Object);
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Removed at the end of the frame once t seconds have passed.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is not null) Engine.pendingDestroys.Add((obj, Time.time + t));
        }

        /// <summary>
        /// allowDestroyingAssets is ignored, while Unity refuses to destroy an asset unless it is
        /// true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Engine.Kill(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A child's whole hierarchy moves here, while Unity keeps only root objects and
            // components on them, and warns for others.
            if (go != null) go.transform.root.gameObject.sceneField = SceneManager.DontDestroyOnLoadScene;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => Found(type, includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Found(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Found(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Found(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Found(type, includeInactive).ToArray();

        // Live objects in creation order; a component or game object counts only while active in the hierarchy, unless includeInactive.
        private static IEnumerable<Object> Found(Type type, bool includeInactive) =>
            Engine.live.ToArray().Where(o => !o.destroyed && type.IsInstanceOfType(o) && (includeInactive || o switch
            {
                GameObject go => go.activeInHierarchy,
                Component c => c.gameObject.activeInHierarchy,
                _ => true,
            }));

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Clone(original, null, true, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, (position, rotation));
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, (position, rotation));

        // ------------------------------------------------------------------ cloning

        private static readonly Func<object, object> memberwiseClone = (Func<object, object>)Delegate.CreateDelegate(typeof(Func<object, object>),
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic));

        // A game object is copied with its children and components; each copy's fields that named an object of the
        // original tree name its copy. Other objects are copied on their own and named "(Clone)".
        private static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? place)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component)
            {
                var copy = (Object)memberwiseClone(original);
                copy.Cloned();
                CopyFields(copy, null);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(source, null, map);
            foreach (var made in map.Values) if (made is Component c and not Transform) CopyFields(c, map);
            root.name = source.name + "(Clone)";
            root.sceneField = parent != null ? parent.gameObject.scene : SceneManager.GetActiveScene();

            var t = root.transform;
            if (parent == null || worldPositionStays)
            {
                t.localPosition = source.transform.position;
                t.localRotation = source.transform.rotation;
            }
            if (parent != null) t.SetParent(parent, worldPositionStays);
            if (place != null)
            {
                t.position = place.Value.position;
                t.rotation = place.Value.rotation;
            }
            Engine.Refresh(root);
            return map[original];
        }

        private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = (GameObject)memberwiseClone(source);
            go.Cloned();
            go.components = new List<Component>();
            map[source] = go;
            foreach (var component in source.components)
            {
                var copy = (Component)memberwiseClone(component);
                copy.Cloned();
                copy.go = go;
                go.components.Add(copy);
                map[component] = copy;
            }
            var t = go.t = (Transform)map[source.transform];
            t.children = new List<Transform>();
            t.p = parent;
            parent?.children.Add(t);
            foreach (var child in source.transform.children) CopyTree(child.gameObject, t, map);
            return go;
        }

        internal virtual void Cloned()
        {
            instanceId = ++nextId;
            destroyed = false;
            Engine.live.Add(this);
        }

        private static readonly HashSet<Type> engineBases = new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject) };

        // As Unity's serialised copy: [NonSerialized] fields start empty, arrays, lists and plain engine data classes are copied,
        // references into the copied tree are re-pointed.
        private static void CopyFields(Object copy, Dictionary<Object, Object> map)
        {
            for (var type = copy.GetType(); type != null; type = type.BaseType)
            {
                if (engineBases.Contains(type)) continue;
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // A [NonSerialized] field becomes zero or null here, while Unity's copy keeps
                    // the field initializer's value. Private fields without SerializeField, and
                    // types Unity does not serialise such as dictionaries and delegates, are still
                    // carried over here, while Unity gives them the values of a newly constructed
                    // object.
                    if (field.IsNotSerialized) field.SetValue(copy, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                    else if (!field.FieldType.IsValueType) field.SetValue(copy, CopyValue(field.GetValue(copy), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                case string:
                case Delegate:
                    return value;
                case Object o:
                    return map != null && map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array when array.Rank == 1:
                    var copy = (Array)array.Clone();
                    if (!array.GetType().GetElementType().IsValueType)
                        for (var i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var items = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) items.Add(CopyValue(item, map));
                    return items;
            }
            var type = value.GetType();
            var ns = type.Namespace ?? "";
            var data = type.IsClass && (type.Assembly == typeof(Object).Assembly ? ns.StartsWith("UnityEngine") : type.IsSerializable && !ns.StartsWith("System"));
            if (!data) return value;
            var copied = memberwiseClone(value);
            for (var at = type; at != null; at = at.BaseType)
                foreach (var field in at.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.FieldType.IsValueType && !field.IsInitOnly) field.SetValue(copied, CopyValue(field.GetValue(copied), map));
            return copied;
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var made = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Call(made, "Awake");
            Engine.Call(made, "OnEnable");
            return made;
        }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }
}
