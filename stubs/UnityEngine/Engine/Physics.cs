// Stand-in for Unity's physics queries, colliders and layers (the engine is not available here):
// rays are tested against every triangle of active mesh colliders and against oriented box colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int triangleIndex { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            var dir = ray.direction.normalized;
            // The ray in local space: hit parameters along it equal world distances.
            Vector3 o = transform.InverseTransformPoint(ray.origin), d = transform.InverseTransformVector(dir);
            if (!LocalHit(o, d, maxDistance, ref hitInfo))
                return false;
            hitInfo.point = ray.origin + dir * hitInfo.distance;
            hitInfo.collider = this;
            return true;
        }

        internal virtual bool LocalHit(Vector3 o, Vector3 d, float max, ref RaycastHit hit) => false;
    }

    /// <summary>
    /// Empty in this stub: nothing simulates it, so gravity, forces and velocity move nothing,
    /// unlike Unity's Rigidbody.
    /// </summary>
    public class Rigidbody : Component { }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Nothing here reads this flag: a convex MeshCollider is still hit triangle by triangle,
        /// unlike Unity, which hits a convex one as its convex hull.
        /// </summary>
        public bool convex { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null)
                    return base.bounds;
                sharedMesh.RecalculateBounds();
                return Renderer.WorldBounds(transform, sharedMesh.bounds);
            }
        }

        // Both faces of each triangle are hit; the normal is the world face normal facing the ray.
        internal override bool LocalHit(Vector3 o, Vector3 d, float max, ref RaycastHit hit)
        {
            if (sharedMesh == null)
                return false;
            var v = sharedMesh.verts;
            var tris = sharedMesh.subMeshes.SelectMany(s => s).ToArray();
            int best = -1;
            float bestT = max;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]], e1 = v[tris[i + 1]] - a, e2 = v[tris[i + 2]] - a;
                var p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                // Taking the absolute value of det accepts a triangle seen from either side,
                // unlike Unity, where by default (Physics.queriesHitBackfaces off) a ray misses
                // the back faces of a non-convex mesh.
                if (Math.Abs(det) < 1e-12f)
                    continue;
                float inv = 1f / det;
                var s = o - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f)
                    continue;
                var q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, q) * inv;
                if (w < 0f || u + w > 1f)
                    continue;
                float t = Vector3.Dot(e2, q) * inv;
                if (t >= 0f && t <= bestT)
                {
                    best = i / 3;
                    bestT = t;
                }
            }
            if (best < 0)
                return false;
            Vector3 w0 = transform.TransformPoint(v[tris[best * 3]]), w1 = transform.TransformPoint(v[tris[best * 3 + 1]]),
                w2 = transform.TransformPoint(v[tris[best * 3 + 2]]);
            var n = Vector3.Cross(w1 - w0, w2 - w0).normalized;
            if (Vector3.Dot(n, transform.TransformVector(d)) > 0f)
                n = -n;
            hit.normal = n;
            hit.distance = bestT;
            hit.triangleIndex = best;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => Renderer.WorldBounds(transform, new Bounds(center, size));

        // Slab test in local space; a ray starting inside the box does not hit it, as in Unity.
        internal override bool LocalHit(Vector3 o, Vector3 d, float max, ref RaycastHit hit)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                float min = center[i] - size[i] / 2f, mx = center[i] + size[i] / 2f;
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min || o[i] > mx)
                        return false;
                    continue;
                }
                float t1 = (min - o[i]) / d[i], t2 = (mx - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    s = 1f;
                }
                if (t1 > near)
                {
                    near = t1;
                    axis = i;
                    sign = s;
                }
                far = Math.Min(far, t2);
            }
            if (near > far || near < 0f || near > max)
                return false;
            var n = Vector3.zero;
            n[axis] = sign;
            hit.normal = transform.TransformDirection(n).normalized;
            hit.distance = near;
            hit.triangleIndex = -1;
            return true;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask);
            hitInfo = hits.Length > 0 ? hits[0] : default(RaycastHit);
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask);

        // Every hit, nearest first.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var hits = new List<RaycastHit>();
            foreach (var go in GameObject.All.Where(g => g.InScene && g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0).ToList())
                foreach (var c in go.Components.OfType<Collider>().Where(c => c.enabled).ToList())
                    if (c.Raycast(ray, out var hit, maxDistance))
                        hits.Add(hit);
            // Sorted nearest first here, unlike Unity, whose RaycastAll gives its hits in no set
            // order.
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }

    public struct LayerMask
    {
        static readonly List<string> names = new List<string>(new string[32]) { [0] = "Default", [1] = "TransparentFX", [2] = "Ignore Raycast", [4] = "Water", [5] = "UI" };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        // Built-in names keep Unity's numbers; any other name gets a stable free number 8..31.
        public static int NameToLayer(string layerName)
        {
            lock (names)
            {
                int i = names.IndexOf(layerName);
                if (i < 0 && !string.IsNullOrEmpty(layerName))
                {
                    // Unlike Unity, which gives -1 for a name the project does not define, a new
                    // non-empty name takes the first free slot from 8 on, so GetMask gains its bit
                    // too; -1 comes only once slots 8..31 are all taken.
                    i = names.FindIndex(8, n => n == null);
                    if (i >= 0)
                        names[i] = layerName;
                }
                return i;
            }
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                    mask |= 1 << layer;
            }
            return mask;
        }
    }
}
