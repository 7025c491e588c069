// Stand-in for UnityEngine's GameObject, Component, Behaviour, MonoBehaviour and RequireComponent: components, activation, lookups, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) { m_Type2 = requiredComponent3; }
    }

    public sealed partial class GameObject : Object
    {
        internal List<Component> components = new();
        internal Transform t;
        internal Scene sceneField;
        private bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneField = SceneManager.GetActiveScene();
            t = (Transform)Attach(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => t;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is kept, while Unity accepts only layers 0 to 31 and logs an error otherwise.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is taken as a tag, while Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public Scene scene => t.root.gameObject.sceneField;

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (t.p == null || t.p.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.Refresh(this);
        }

        private Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.go = this;
            components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Required components come first; Awake and OnEnable run at once on an active object.
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return null;
            if (componentType == typeof(RectTransform)) return t as RectTransform ?? ToRect();
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            var component = Attach(componentType);
            Engine.Refresh(component);
            return component;
        }

        // A plain Transform turns into a RectTransform in place: same values, parent and children.
        private RectTransform ToRect()
        {
            var old = t;
            var rect = (RectTransform)Attach(typeof(RectTransform));
            components.Remove(rect);
            components[0] = rect;
            rect.lr = old.lr;
            rect.ls = old.ls;
            rect.p = old.p;
            rect.children = old.children;
            foreach (var child in rect.children) child.p = rect;
            if (old.p != null) old.p.children[old.p.children.IndexOf(old)] = rect;
            t = rect;
            rect.localPosition = old.lp;
            old.destroyed = true;
            Engine.live.Remove(old);
            return rect;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Below(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Below(typeof(T), includeInactive).Cast<T>().ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(Below(typeof(T), includeInactive).Cast<T>());
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (var at = t; at != null; at = at.p)
            {
                if (!includeInactive && !at.gameObject.activeInHierarchy) continue;
                var found = at.gameObject.GetComponent(type);
                if (found != null) return found;
            }
            return null;
        }

        // Depth first from this object; an inactive object hides its whole subtree unless includeInactive.
        private IEnumerable<Component> Below(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var component in components.ToArray()) if (type.IsInstanceOfType(component)) yield return component;
            foreach (var child in t.children.ToArray())
                foreach (var component in child.gameObject.Below(type, includeInactive)) yield return component;
        }

        /// <summary>
        /// Matches the name only, while Unity also takes a path of names joined by slashes.
        /// </summary>
        public static GameObject Find(string name) =>
            Engine.live.OfType<GameObject>().FirstOrDefault(go => !go.destroyed && go.activeInHierarchy && go.name == name);
    }

    public partial class Component : Object
    {
        internal GameObject go;

        // A component made with new rather than AddComponent gets an object of its own when first asked.
        public GameObject gameObject
        {
            get
            {
                // Unity gives a component made with new no game object at all and warns when it is
                // constructed.
                if (go is null)
                {
                    go = new GameObject(GetType().Name);
                    go.components.Add(this);
                }
                return go;
            }
        }

        public Transform transform => gameObject.transform;
        internal override string Name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => gameObject.GetComponentInParent(type, includeInactive);
    }

    public partial class Behaviour : Component
    {
        private bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                Engine.Refresh(this);
            }
        }

        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        // Engine state: Awake ran, OnEnable ran last (not OnDisable), Start ran.
        internal bool awoken, live, started;

        internal override void Cloned()
        {
            base.Cloned();
            awoken = live = started = false;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            Engine.routines.Add(coroutine);
            Engine.Step(coroutine, false);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => routine?.Finish();
        public void StopCoroutine(IEnumerator routine) => Engine.routines.Find(c => c.owner == this && c.root == routine)?.Finish();
        public void StopAllCoroutines() => Engine.StopCoroutines(this);
    }
}
