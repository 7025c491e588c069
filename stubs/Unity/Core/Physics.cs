// Stand-in for UnityEngine's physics queries: rays and lines hit the enabled BoxColliders of active objects, nothing else is simulated.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The world-space box around the collider; a plain Collider is a point at its object.
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var box = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                    box.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return box;
            }
        }

        // Where the ray enters the box, in world units along the unit direction; a ray that starts inside does not hit.
        internal bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            var t = transform;
            var o = t.InverseTransformPoint(origin);
            var d = t.InverseTransformPoint(origin + direction) - o;
            Vector3 low = center - size * 0.5f, high = center + size * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            var axis = -1;
            for (var i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < low[i] || o[i] > high[i]) return false;
                    continue;
                }
                float a = (low[i] - o[i]) / d[i], b = (high[i] - o[i]) / d[i];
                if (a > b) (a, b) = (b, a);
                if (a > near) { near = a; axis = i; }
                far = Math.Min(far, b);
                if (near > far) return false;
            }
            if (axis < 0 || near < 0f) return false;
            var local = Vector3.zero;
            local[axis] = (d[axis] > 0f ? -1f : 1f) * Math.Sign(t.lossyScale[axis] == 0f ? 1f : t.lossyScale[axis]);
            distance = near;
            normal = (t.rotation * local).normalized;
            return true;
        }
    }

    public partial class CharacterController : Collider
    {
        /// <summary>
        /// Any code can set isGrounded in this stub, whereas in Unity it is read-only and updated
        /// by CharacterController.Move.
        /// </summary>
        public bool isGrounded { get; set; }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // The nearest box within maxDistance on a layer of the mask.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            direction = direction.normalized;
            if (direction == Vector3.zero) return false;
            var triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var found = false;
            // Only BoxColliders are tested, so rays here pass through every other collider type,
            // which Unity's queries also hit.
            foreach (var box in Engine.live.OfType<BoxCollider>().ToArray())
            {
                if (box.destroyed || !box.enabled || !box.gameObject.activeInHierarchy || (layerMask & (1 << box.gameObject.layer)) == 0 || (box.isTrigger && !triggers)) continue;
                if (!box.Cast(origin, direction, out var distance, out var normal) || distance > maxDistance || (found && distance >= hitInfo.distance)) continue;
                hitInfo = new RaycastHit { point = origin + direction * distance, normal = normal, distance = distance, collider = box };
                found = true;
            }
            return found;
        }
    }
}
