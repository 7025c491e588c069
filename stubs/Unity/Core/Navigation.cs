// Stand-in for UnityEngine.AI: no navmesh is baked, so every point is on it and every path is the straight line.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public partial class NavMeshPath
    {
        private Vector3[] points = new Vector3[0];

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])points.Clone();

        internal void Set(params Vector3[] corners)
        {
            points = corners;
            status = NavMeshPathStatus.PathComplete;
        }

        public int GetCornersNonAlloc(Vector3[] results)
        {
            var count = System.Math.Min(points.Length, results.Length);
            System.Array.Copy(points, results, count);
            return count;
        }
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// maxDistance and areaMask are ignored and the source point always succeeds, while Unity
        /// returns false when no navmesh lies within maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, hit = true };
            return true;
        }

        /// <summary>
        /// Always succeeds, while Unity returns false when no path exists.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.Set(sourcePosition, targetPosition);
            return true;
        }
    }

    public partial class NavMeshObstacle : Behaviour
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
    }
}
