// Stand-in for the engine's physics: colliders and rigidbodies; overlaps and raycasts test distance against live colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.one);
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position + center, Vector3.Scale(size, transform.lossyScale));
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public struct LayerMask
    {
        private static readonly List<string> Names = new List<string> { "Default" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name)
        {
            int i = Names.IndexOf(name);
            if (i < 0) { Names.Add(name); i = Names.Count - 1; }
            return i;
        }
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (var n in names) m |= 1 << NameToLayer(n);
            return m;
        }
    }

    public static class Physics
    {
        private static bool InMask(Collider c, int mask) => (mask & (1 << c.gameObject.layer)) != 0;

        // Live colliders whose object lies within the radius (distance to the object's position).
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && InMask(c, layerMask) && Vector3.Distance(c.transform.position, position) <= radius) list.Add(c);
            return list.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1)
        {
            var all = OverlapSphere(position, radius, layerMask);
            int n = Mathf.Min(all.Length, results.Length);
            for (int i = 0; i < n; i++) results[i] = all[i];
            return n;
        }

        // Colliders whose bounds come within the radius of the segment between the two points.
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            var seg = point1 - point0;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || !InMask(c, layerMask)) continue;
                var b = c.bounds;
                float t = seg.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(b.center - point0, seg) / seg.sqrMagnitude) : 0f;
                var onSeg = point0 + seg * t;
                if ((b.ClosestPoint(onSeg) - onSeg).magnitude <= radius) list.Add(c);
            }
            return list.ToArray();
        }

        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1)
            => Raycast(origin, direction, out _, maxDistance, layerMask);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll(origin, 0f, direction, maxDistance, layerMask);

        // Every live collider whose bounds come within the radius of the ray, nearest first.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || !InMask(c, layerMask)) continue;
                var b = c.bounds;
                float along = Mathf.Clamp(Vector3.Dot(b.center - origin, dir), 0f, maxDistance);
                var p = origin + dir * along;
                if ((b.ClosestPoint(p) - p).magnitude > radius + 1e-3f) continue;
                hits.Add(new RaycastHit { point = b.ClosestPoint(p), normal = -dir, distance = along, collider = c });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        // The nearest live collider within 0.5 m of the ray, along its length.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1)
        {
            hit = default;
            var dir = direction.normalized;
            float best = float.MaxValue;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || !InMask(c, layerMask)) continue;
                var to = c.transform.position - origin;
                float along = Vector3.Dot(to, dir);
                if (along < 0f || along > maxDistance || along >= best) continue;
                if ((to - dir * along).magnitude > 0.5f) continue;
                best = along;
                hit = new RaycastHit { point = origin + dir * along, normal = -dir, distance = along, collider = c };
            }
            return hit.collider != null;
        }
    }
}
