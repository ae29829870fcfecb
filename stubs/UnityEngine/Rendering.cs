// Stand-in for meshes, renderers, materials, lights, render textures and sprites: data is kept, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        private readonly List<int[]> _subMeshes = new List<int[]> { new int[0] };

        public Mesh() { name = ""; }
        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = (Color[])value.Clone(); }
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; set; }
        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count < value) _subMeshes.Add(new int[0]); while (_subMeshes.Count > value && _subMeshes.Count > 1) _subMeshes.RemoveAt(_subMeshes.Count - 1); }
        }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in _subMeshes) all.AddRange(s); return all.ToArray(); }
            set { _subMeshes.Clear(); _subMeshes.Add(CheckIndices(value)); }
        }
        private int[] CheckIndices(IList<int> t)
        {
            if (t.Count % 3 != 0) throw new ArgumentException("Mesh triangles: the index count must be a multiple of 3");
            foreach (int i in t) if (i < 0 || i >= _vertices.Length) throw new ArgumentException("Mesh triangles: index " + i + " out of bounds");
            var r = new int[t.Count]; t.CopyTo(r, 0); return r;
        }
        public void SetTriangles(int[] t, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); _subMeshes[submesh] = CheckIndices(t); }
        public void SetTriangles(List<int> t, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); _subMeshes[submesh] = CheckIndices(t); }
        /// <summary>
        /// The calculateBounds argument is ignored and no bounds are recalculated here, unlike
        /// Unity, where true (its default) recalculates the mesh bounds.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds) => SetTriangles(t, submesh);
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// Any channel other than 0 is silently dropped in this stub, unlike Unity, which stores
        /// the extra channels as the mesh's second and later UV sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void Clear() { _vertices = new Vector3[0]; _normals = new Vector3[0]; _uv = new Vector2[0]; _colors = new Color[0]; _subMeshes.Clear(); _subMeshes.Add(new int[0]); bounds = default; }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            if (!s_shaders.TryGetValue(name, out var s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
        private static readonly Dictionary<int, string> s_propertyNames = new Dictionary<int, string>();
        /// <summary>
        /// Ids come from string.GetHashCode, so two names with the same hash share one id and
        /// PropertyName reports the one registered last; Unity gives each property name its own id.
        /// </summary>
        public static int PropertyToID(string name) { int id = name.GetHashCode(); s_propertyNames[id] = name; return id; }
        internal static string PropertyName(int id) => s_propertyNames.TryGetValue(id, out var n) ? n : id.ToString();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue;
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
            foreach (var k in source._keywords) _keywords.Add(k);
            name = source.name;
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// _Color and _MainTex are always reported present, whatever the shader, unlike Unity,
        /// where the answer depends on the properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) => _props.ContainsKey(name) || name == "_Color" || name == "_MainTex";
        public void SetColor(string name, Color c) => _props[name] = c;
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float f) => _props[name] = f;
        public float GetFloat(string name) => _props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture t) => _props[name] = t;
        public Texture GetTexture(string name) => _props.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => _keywords.Add(k);
        // Properties by id (Shader.PropertyToID) are the same properties as by name.
        public bool HasProperty(int id) => HasProperty(Shader.PropertyName(id));
        public void SetColor(int id, Color c) => SetColor(Shader.PropertyName(id), c);
        public void SetFloat(int id, float f) => SetFloat(Shader.PropertyName(id), f);
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        /// <summary>
        /// This returns the shared material itself, unlike Unity, where reading material makes and
        /// assigns a copy for this renderer.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        /// <summary>
        /// The array is copied, but its Material objects stay shared, unlike Unity, which hands out
        /// per-renderer copies.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        /// <summary>
        /// Only a MeshFilter mesh is used, so a SpriteRenderer, or a SkinnedMeshRenderer with its
        /// own sharedMesh, gets zero-size bounds at its position; in Unity these follow the sprite
        /// or skinned mesh.
        /// </summary>
        public virtual Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds lb = mf.sharedMesh.bounds;
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unlike Unity, which copies the shared mesh on first access of mesh, this returns the
        /// shared mesh itself.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// The box is always centred on the origin and the pivot is ignored, unlike Unity, where
        /// the pivot shifts the centre.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public int sortingOrder { get; set; }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public static class Primitives
    {
        // A unit primitive: a mesh filter, a renderer and a box collider.
        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh has no vertices or triangles, unlike Unity's primitives, which come with
            // their built-in geometry.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Every type gets a BoxCollider, unlike Unity, which gives spheres a SphereCollider,
            // capsules and cylinders a CapsuleCollider, and planes and quads a MeshCollider.
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        public float progress => isDone ? 1f : 0f;
    }

}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    /// <summary>Keeps its parameters; there is no animation to play.</summary>
    public class Animator : Behaviour
    {
        private readonly System.Collections.Generic.Dictionary<string, object> _params = new System.Collections.Generic.Dictionary<string, object>();
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;
        public bool GetBool(string name) => _params.TryGetValue(name, out var v) && v is bool b && b;
        public void SetBool(string name, bool value) => _params[name] = value;
        public float GetFloat(string name) => _params.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => _params[name] = value;
        /// <summary>
        /// The trigger stays true, since nothing here consumes it, unlike Unity, where the
        /// transition it fires resets it.
        /// </summary>
        public void SetTrigger(string name) => _params[name] = true;
    }
}
