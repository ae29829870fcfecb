// Stand-in for UnityEngine physics: colliders as world boxes, overlaps and raycasts tested against live colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        private static readonly List<string> Names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        // The game's layers by number; a name it does not have takes the next free number.
        public static int NameToLayer(string name)
        {
            // A name that is not yet in the list is added here and given the next number. Unity's
            // NameToLayer returns -1 for a layer name the project does not define.
            if (string.IsNullOrEmpty(name)) return -1;
            int i = Names.IndexOf(name);
            if (i < 0) { Names.Add(name); i = Names.Count - 1; }
            return i;
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Count ? Names[layer] : "";
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        // The collider's shape as a local box; the subclasses set it from their own fields.
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBox;
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    b.Encapsulate(transform.TransformPoint(c));
                }
                return b;
            }
        }
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Physics.RayBox(this, ray.origin, ray.direction, maxDistance, out hit);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// A sphere is used here as the box around it, so overlaps, raycasts and ClosestPoint treat
        /// the box corners as solid. Unity tests the true sphere.
        /// </summary>
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        /// <summary>
        /// The height always runs along local Y here, so direction is ignored. In Unity, a
        /// direction of 0 or 2 lays the capsule along X or Z.
        /// </summary>
        internal override Bounds LocalBox => new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        /// <summary>
        /// Only the mesh's bounding box is used here, not its triangles, as Unity uses them.
        /// </summary>
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        private static readonly HashSet<(int, int)> s_ignored = new HashSet<(int, int)>();

        // Every enabled collider on an active object whose layer is in the mask.
        private static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q)
        {
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            var key = (Math.Min(a.GetInstanceID(), b.GetInstanceID()), Math.Max(a.GetInstanceID(), b.GetInstanceID()));
            if (ignore) s_ignored.Add(key); else s_ignored.Remove(key);
        }

        // Slab test of a ray against a collider's world box, entered from outside.
        internal static bool RayBox(Collider c, Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            Bounds b = c.bounds;
            float tmin = 0f, tmax = max;
            Vector3 n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; s = 1f; }
                if (t1 > tmin) { tmin = t1; n = Vector3.zero; n[i] = s; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            // A ray that starts inside the box does not hit it.
            if (n == Vector3.zero) return false;
            hit = new RaycastHit { point = o + d * tmin, distance = tmin, normal = n, collider = c };
            return true;
        }

        /// <summary>
        /// The default mask of -1 includes the Ignore Raycast layer. Unity's default mask leaves
        /// that layer out.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            foreach (var c in Live(layerMask, q))
                if (RayBox(c, origin, d, maxDistance, out var h)) list.Add(h);
            return list.ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = -1) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            bool any = false;
            foreach (var h in RaycastAll(origin, direction, maxDistance, layerMask, q))
                if (!any || h.distance < hit.distance) { hit = h; any = true; }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, (end - start).magnitude, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, q);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            foreach (var c in Live(layerMask, q))
                if (c.bounds.SqrDistance(position) <= radius * radius) list.Add(c);
            return list.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = OverlapSphere(position, radius, layerMask, q);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            var seg = point1 - point0;
            foreach (var c in Live(layerMask, q))
            {
                var b = c.bounds;
                // Only the segment point nearest the box center is tested here, so a long capsule
                // that touches the box elsewhere can be missed. Unity tests the whole capsule.
                float t = seg.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(b.center - point0, seg) / seg.sqrMagnitude) : 0f;
                var onSeg = point0 + seg * t;
                if ((b.ClosestPoint(onSeg) - onSeg).magnitude <= radius) list.Add(c);
            }
            return list.ToArray();
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Live(layerMask, QueryTriggerInteraction.UseGlobal))
            {
                var b = c.bounds;
                // The distance here is the box center's projection onto the ray, clamped to
                // 0..maxDistance, and the normal is always -dir. Unity gives the distance the
                // sphere travels before it first touches the collider, along with the surface
                // normal at that point.
                float along = Mathf.Clamp(Vector3.Dot(b.center - origin, dir), 0f, maxDistance);
                var p = origin + dir * along;
                if ((b.ClosestPoint(p) - p).magnitude > radius + 1e-3f) continue;
                hits.Add(new RaycastHit { point = b.ClosestPoint(p), normal = -dir, distance = along, collider = c });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        /// <summary>
        /// This does nothing here; each query reads transforms directly through Collider.bounds.
        /// </summary>
        public static void SyncTransforms() { }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere(position, radius, layerMask, q).Length > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            foreach (var c in Live(layerMask, q))
            {
                Bounds b = c.bounds;
                // Only five evenly spaced points of the segment are tested here, so a thin
                // collider that lies between two samples can be missed. Unity tests the whole
                // capsule.
                for (int i = 0; i <= 4; i++)
                    if (b.SqrDistance(Vector3.Lerp(start, end, i / 4f)) <= radius * radius) return true;
            }
            return false;
        }
    }
}
