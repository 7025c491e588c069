// Stand-in for UnityEngine's Transform and RectTransform: a real hierarchy of local position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;
        internal Transform p;
        internal List<Transform> children = new();

        internal Transform() { }

        internal virtual Vector3 LocalPosition { get => lp; set => lp = value; }

        public Vector3 localPosition { get => LocalPosition; set => LocalPosition = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }

        public Vector3 position
        {
            get => p == null ? LocalPosition : p.TransformPoint(LocalPosition);
            set => LocalPosition = p == null ? value : p.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => p == null ? lr : p.rotation * lr;
            set => lr = p == null ? value : Quaternion.Inverse(p.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => p == null ? ls : Vector3.Scale(p.lossyScale, ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = LocalPosition + lr * Vector3.Scale(ls, point);
            return p == null ? local : p.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(lr) * ((p == null ? point : p.InverseTransformPoint(point)) - LocalPosition);
            return new Vector3(Divide(local.x, ls.x), Divide(local.y, ls.y), Divide(local.z, ls.z));
        }

        private static float Divide(float a, float b) => b != 0f ? a / b : 0f;

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Transform parent { get => p; set => SetParent(value, true); }
        public Transform root => p == null ? this : p.root;
        public int childCount => children.Count;
        /// <summary>
        /// An index outside the children throws ArgumentOutOfRangeException from the list here,
        /// while Unity throws a UnityException for it.
        /// </summary>
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform parent) => SetParent(parent, true);

        // The object moves into the parent's scene; an object that becomes active or inactive by the move is woken or put to sleep.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            bool wasActive = gameObject.activeInHierarchy;
            var scene = gameObject.scene;
            Vector3 worldPosition = position, worldScale = lossyScale;
            var worldRotation = rotation;
            p?.children.Remove(this);
            p = parent;
            parent?.children.Add(this);
            if (parent == null) gameObject.sceneField = scene;
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var parentScale = parent == null ? Vector3.one : parent.lossyScale;
                ls = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            if (wasActive != gameObject.activeInHierarchy) Engine.Refresh(gameObject);
        }

        public bool IsChildOf(Transform parent)
        {
            for (var at = this; at != null; at = at.p) if (ReferenceEquals(at, parent)) return true;
            return false;
        }

        // A path of child names separated by '/'.
        public Transform Find(string n)
        {
            var at = this;
            foreach (var part in n.Split('/'))
            {
                at = at.children.Find(child => child.name == part);
                if (at == null) return null;
            }
            return at;
        }
    }

    // The pivot's place follows Unity: the anchor reference point in the parent's rect plus anchoredPosition.
    public partial class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new(100f, 100f);
        public Vector2 anchorMin = new(0.5f, 0.5f);
        public Vector2 anchorMax = new(0.5f, 0.5f);
        public Vector2 pivot = new(0.5f, 0.5f);
        private float z;

        internal RectTransform() { }

        private Rect ParentRect => p is RectTransform parentRect ? parentRect.rect : default;

        public Rect rect
        {
            get
            {
                var size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentRect.size);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorReference
        {
            get
            {
                var area = ParentRect;
                return new Vector2(area.x + area.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    area.y + area.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }

        internal override Vector3 LocalPosition
        {
            get { var at = AnchorReference + anchoredPosition; return new Vector3(at.x, at.y, z); }
            set { anchoredPosition = (Vector2)value - AnchorReference; z = value.z; }
        }
    }
}
