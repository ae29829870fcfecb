using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Villagers.Visuals
{
    /// <summary>
    /// Collects flat-shaded primitives (beams, boxes, cones, tubes, balls, discs, rings and loose
    /// triangles) into one vertex list and builds them into a single Mesh. Every face gets its own
    /// vertices so the hard edges of the hand-made models stay sharp.
    /// </summary>
    internal sealed class MeshBuilder
    {
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Vector3> _normals = new List<Vector3>();
        private readonly List<int> _triangles = new List<int>();
        private readonly List<Vector2> _uvs = new List<Vector2>();

        // Texture coordinates: metres projected on the plane the face is most turned to, so a
        // wood or stone texture keeps its scale on every part.
        private const float UvScale = 0.5f;

        /// <summary>True while nothing has been added; callers skip building an empty mesh.</summary>
        internal bool IsEmpty => _triangles.Count == 0;

        /// <summary>
        /// A square-cut beam from one point to another: width across, depth towards 'up' (made
        /// square to the beam's direction). 'up' must not run along the beam.
        /// </summary>
        internal void Beam(Vector3 from, Vector3 to, float width, float depth, Vector3 up)
        {
            Vector3 along = to - from;
            float length = along.magnitude;
            if (length < 1e-5f) return;
            Vector3 forward = along / length;
            Vector3 right = Vector3.Cross(up, forward);
            // 'up' along the beam leaves no cross axis; any other axis serves then.
            if (right.sqrMagnitude < 1e-8f) right = Vector3.Cross(Mathf.Abs(forward.y) < 0.9f ? Vector3.up : Vector3.right, forward);
            right = right.normalized;
            Vector3 side = Vector3.Cross(forward, right).normalized;
            Box((from + to) * 0.5f, right, side, forward, new Vector3(width * 0.5f, depth * 0.5f, length * 0.5f));
        }

        /// <summary>An axis-aligned box of full size 'size' around 'center'.</summary>
        internal void Box(Vector3 center, Vector3 size)
        {
            Box(center, Vector3.right, Vector3.up, Vector3.forward, size * 0.5f);
        }

        /// <summary>A turned box: its three axes and the half extents along each.</summary>
        internal void Box(Vector3 center, Vector3 right, Vector3 up, Vector3 forward, Vector3 halfExtents)
        {
            Vector3 x = right.normalized * halfExtents.x;
            Vector3 y = up.normalized * halfExtents.y;
            Vector3 z = forward.normalized * halfExtents.z;
            // Each face: its centre offset and the two axes spanning it.
            Face(center, x, y, z);
            Face(center, -x, z, y);
            Face(center, y, z, x);
            Face(center, -y, x, z);
            Face(center, z, x, y);
            Face(center, -z, y, x);
        }

        private void Face(Vector3 center, Vector3 normalAxis, Vector3 a, Vector3 b)
        {
            Vector3 c = center + normalAxis;
            Quad(c - a - b, c + a - b, c + a + b, c - a + b, center);
        }

        /// <summary>
        /// A cone frustum standing on 'foot': radius r0 at height y0, r1 at y1, with 'sides'
        /// facets and flat caps at both ends (a cap of radius 0 is left out).
        /// </summary>
        internal void Frustum(Vector3 foot, float r0, float r1, float y0, float y1, int sides)
        {
            if (sides < 3) sides = 3;
            Vector3 low = foot + Vector3.up * y0;
            Vector3 high = foot + Vector3.up * y1;
            Vector3 inside = (low + high) * 0.5f;
            for (int k = 0; k < sides; k++)
            {
                Vector3 a0 = low + RingXZ(r0, k, sides);
                Vector3 a1 = low + RingXZ(r0, k + 1, sides);
                Vector3 b0 = high + RingXZ(r1, k, sides);
                Vector3 b1 = high + RingXZ(r1, k + 1, sides);
                Side(a0, a1, b1, b0, inside);
                if (r0 > 0f) Triangle(low, a0, a1, high);
                if (r1 > 0f) Triangle(high, b0, b1, low);
            }
        }

        /// <summary>
        /// A tube along a polyline, radius radii[i] at points[i], with 'sides' facets and flat caps
        /// at both ends. The ring frame comes from a fixed reference so the tube does not twist.
        /// </summary>
        internal void Tube(Vector3[] points, float[] radii, int sides)
        {
            if (points == null || points.Length < 2) return;
            if (sides < 3) sides = 3;
            for (int i = 0; i + 1 < points.Length; i++)
            {
                Vector3 a = points[i];
                Vector3 b = points[i + 1];
                Vector3 along = b - a;
                if (along.sqrMagnitude < 1e-10f) continue;
                Frame(along.normalized, out Vector3 side, out Vector3 other);
                float ra = Radius(radii, i);
                float rb = Radius(radii, i + 1);
                Vector3 mid = (a + b) * 0.5f;
                for (int k = 0; k < sides; k++)
                {
                    Vector3 a0 = a + Ring(side, other, ra, k, sides);
                    Vector3 a1 = a + Ring(side, other, ra, k + 1, sides);
                    Vector3 b0 = b + Ring(side, other, rb, k, sides);
                    Vector3 b1 = b + Ring(side, other, rb, k + 1, sides);
                    Side(a0, a1, b1, b0, mid);
                    if (i == 0 && ra > 0f) Triangle(a, a0, a1, b);
                    if (i + 2 == points.Length && rb > 0f) Triangle(b, b0, b1, a);
                }
            }
        }

        /// <summary>A ball of 'rings' latitude bands and 'segs' longitude segments.</summary>
        internal void Sphere(Vector3 c, float r, int rings, int segs)
        {
            Sphere(c, r, rings, segs, 1f);
        }

        /// <summary>
        /// A ball whose profile is pushed towards a squat, pillow-like lump as 'squash' grows above
        /// 1 (the latitude curve is raised to the power 1/squash). The extents stay r in every
        /// direction, so the ball still rests r below its centre.
        /// </summary>
        internal void Sphere(Vector3 c, float r, int rings, int segs, float squash)
        {
            if (rings < 2) rings = 2;
            if (segs < 3) segs = 3;
            float power = squash > 0f ? 1f / squash : 1f;
            for (int i = 0; i < rings; i++)
            {
                float t0 = Mathf.PI * i / rings;
                float t1 = Mathf.PI * (i + 1) / rings;
                float y0 = Shape(Mathf.Cos(t0), power) * r;
                float y1 = Shape(Mathf.Cos(t1), power) * r;
                float s0 = Shape(Mathf.Sin(t0), power) * r;
                float s1 = Shape(Mathf.Sin(t1), power) * r;
                for (int k = 0; k < segs; k++)
                {
                    Vector3 a0 = c + Vector3.up * y0 + RingXZ(s0, k, segs);
                    Vector3 a1 = c + Vector3.up * y0 + RingXZ(s0, k + 1, segs);
                    Vector3 b0 = c + Vector3.up * y1 + RingXZ(s1, k, segs);
                    Vector3 b1 = c + Vector3.up * y1 + RingXZ(s1, k + 1, segs);
                    // The polar bands close to a point, so one of their two triangles vanishes.
                    if (i > 0) Triangle(a0, a1, b1, c);
                    if (i + 1 < rings) Triangle(a0, b1, b0, c);
                }
            }
        }

        /// <summary>
        /// A flat round of 'sides' facets in the horizontal plane through 'c', facing up when
        /// 'facing' is positive and down when it is negative.
        /// </summary>
        internal void Disc(Vector3 c, float r, int sides, float facing)
        {
            if (sides < 3) sides = 3;
            Vector3 behind = c - Vector3.up * (facing < 0f ? -1f : 1f);
            for (int k = 0; k < sides; k++)
                Triangle(c, c + RingXZ(r, k, sides), c + RingXZ(r, k + 1, sides), behind);
        }

        /// <summary>
        /// A flat ring (washer) standing on 'c' from height y0 to y1: outer wall, inner wall, top
        /// and bottom.
        /// </summary>
        internal void Annulus(Vector3 c, float rIn, float rOut, float y0, float y1, int sides)
        {
            if (sides < 3) sides = 3;
            Vector3 low = c + Vector3.up * y0;
            Vector3 high = c + Vector3.up * y1;
            Vector3 mid = (low + high) * 0.5f;
            for (int k = 0; k < sides; k++)
            {
                Vector3 o0 = RingXZ(rOut, k, sides), o1 = RingXZ(rOut, k + 1, sides);
                Vector3 i0 = RingXZ(rIn, k, sides), i1 = RingXZ(rIn, k + 1, sides);
                // The ring's body runs around the mid radius: the inner wall turns away from it
                // (towards the axis), the top and bottom away from the opposite face.
                Vector3 spoke = (o0 + i0 + o1 + i1) * 0.25f;
                Side(low + o0, low + o1, high + o1, high + o0, mid);
                Quad(low + i0, low + i1, high + i1, high + i0, mid + spoke);
                Quad(high + i0, high + i1, high + o1, high + o0, low + spoke);
                Quad(low + i0, low + i1, low + o1, low + o0, high + spoke);
            }
        }

        /// <summary>
        /// One triangle, wound so its face turns away from 'awayFrom' (a point on the inner side).
        /// </summary>
        internal void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector3 awayFrom)
        {
            Vector3 normal = Vector3.Cross(b - a, c - a);
            if (normal.sqrMagnitude < 1e-14f) return;
            Vector3 centre = (a + b + c) / 3f;
            if (Vector3.Dot(normal, centre - awayFrom) < 0f)
            {
                Vector3 swap = b;
                b = c;
                c = swap;
                normal = -normal;
            }
            normal = normal.normalized;
            int start = _vertices.Count;
            _vertices.Add(a);
            _vertices.Add(b);
            _vertices.Add(c);
            _normals.Add(normal);
            _normals.Add(normal);
            _normals.Add(normal);
            _uvs.Add(Project(a, normal));
            _uvs.Add(Project(b, normal));
            _uvs.Add(Project(c, normal));
            // In the engine's left-handed space a, b, c with Cross(b - a, c - a) towards the viewer
            // runs clockwise, which is the front face.
            _triangles.Add(start);
            _triangles.Add(start + 1);
            _triangles.Add(start + 2);
        }

        /// <summary>Builds everything added so far into a new mesh named 'name'.</summary>
        internal Mesh Build(string name)
        {
            var mesh = new Mesh { name = name };
            // Past 65535 vertices the 16-bit index buffer cannot address them all.
            if (_vertices.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(_vertices);
            mesh.SetNormals(_normals);
            mesh.SetUVs(0, _uvs);
            mesh.SetTriangles(_triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 awayFrom)
        {
            Triangle(a, b, c, awayFrom);
            Triangle(a, c, d, awayFrom);
        }

        // A side facet of a round shape turns away from the shape's axis point at the same height.
        private void Side(Vector3 a0, Vector3 a1, Vector3 b1, Vector3 b0, Vector3 axisPoint)
        {
            Triangle(a0, a1, b1, axisPoint);
            Triangle(a0, b1, b0, axisPoint);
        }

        private static Vector2 Project(Vector3 point, Vector3 normal)
        {
            float x = Mathf.Abs(normal.x), y = Mathf.Abs(normal.y), z = Mathf.Abs(normal.z);
            Vector2 flat = y >= x && y >= z ? new Vector2(point.x, point.z)
                : x >= z ? new Vector2(point.z, point.y)
                : new Vector2(point.x, point.y);
            return flat * UvScale;
        }

        private static float Radius(float[] radii, int i)
        {
            if (radii == null || radii.Length == 0) return 0f;
            return radii[Mathf.Min(i, radii.Length - 1)];
        }

        private static float Shape(float v, float power)
        {
            return Mathf.Sign(v) * Mathf.Pow(Mathf.Abs(v), power);
        }

        private static void Frame(Vector3 along, out Vector3 side, out Vector3 other)
        {
            side = Vector3.Cross(along, Vector3.up);
            side = side.sqrMagnitude < 1e-4f ? Vector3.right : side.normalized;
            other = Vector3.Cross(side, along).normalized;
        }

        private static Vector3 Ring(Vector3 side, Vector3 other, float radius, int k, int sides)
        {
            float angle = 2f * Mathf.PI * (k % sides) / sides;
            return (side * Mathf.Cos(angle) + other * Mathf.Sin(angle)) * radius;
        }

        private static Vector3 RingXZ(float radius, int k, int sides)
        {
            float angle = 2f * Mathf.PI * (k % sides) / sides;
            return new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
        }
    }
}
