// Stand-in for UnityEngine.GameObject: holds components, runs their Awake, clones and destroys trees.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => !_destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }
        public UnityEngine.SceneManagement.Scene scene => default;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            All.Add(this);
            if (components != null) foreach (var t in components) AddComponent(t);
        }
        private GameObject(string name, bool bare) { this.name = name; All.Add(this); }

        private void Attach(Component c)
        {
            c._gameObject = this;
            c.name = name;
            Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (t == typeof(Transform) || (t == typeof(RectTransform) && transform is RectTransform)) return transform;
            if (t == typeof(RectTransform)) return ToRect();
            // The RequireComponent attributes are read but nothing is added, unlike Unity, which
            // adds each required component first.
            foreach (RequireComponent rq in t.GetCustomAttributes(typeof(RequireComponent), true)) { }
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (activeInHierarchy) Loop.Awaken(c);
            return c;
        }

        private RectTransform ToRect()
        {
            var old = transform;
            var rt = new RectTransform();
            rt.CopyFrom(old);
            Components[Components.IndexOf(old)] = rt;
            rt._gameObject = this;
            rt.name = name;
            transform = rt;
            old._destroyed = true;
            return rt;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t)
        {
            foreach (var c in Components) if (!c._destroyed && t.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string typeName)
        {
            foreach (var c in Components) if (!c._destroyed && c.GetType().Name == typeName) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => transform.GetComponentsInParent<T>();
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (!was && activeInHierarchy) Loop.Activate(this);
            else if (was && !activeInHierarchy) Loop.Deactivate(this);
        }

        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // The options argument is ignored, so no error is logged when no component has the
            // method, unlike Unity with RequireReceiver.
            foreach (var c in Components.ToArray()) Loop.Send(c, method, value);
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

        public static GameObject Find(string name)
        {
            // The whole string is compared with each name, so a name containing slashes is not
            // treated as a hierarchy path as it is in Unity.
            foreach (var g in All) if (g.name == name && g.activeInHierarchy) return g;
            return null;
        }
        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            bool wasActive = activeInHierarchy;
            foreach (var c in Components.ToArray())
            {
                if (wasActive) Loop.Send(c, "OnDisable", null);
                Loop.Send(c, "OnDestroy", null);
                c._destroyed = true;
            }
            transform.SetParent(null);
            _destroyed = true;
            All.Remove(this);
        }

        internal GameObject CloneTree(Transform parent, Vector3? pos, Quaternion? rot)
        {
            var map = new Dictionary<Object, Object>();
            var root = CopyShape(map, parent);
            if (pos.HasValue) root.transform.position = pos.Value;
            if (rot.HasValue) root.transform.rotation = rot.Value;
            foreach (var kv in map)
                if (kv.Key is Component src && !(src is Transform)) CopyFields(src, kv.Value, map);
            root.name = name + "(Clone)";
            if (root.activeInHierarchy) Loop.Activate(root);
            return root;
        }

        private GameObject CopyShape(Dictionary<Object, Object> map, Transform parent)
        {
            var g = new GameObject(name, true) { layer = layer, tag = tag, _active = _active, hideFlags = hideFlags };
            map[this] = g;
            foreach (var c in Components)
            {
                if (c._destroyed) continue;
                Component copy;
                if (c is Transform t)
                {
                    var nt = t is RectTransform ? new RectTransform() : new Transform();
                    nt.CopyFrom(t);
                    g.transform = nt;
                    copy = nt;
                }
                else copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy._gameObject = g;
                copy.name = c.name;
                g.Components.Add(copy);
                map[c] = copy;
            }
            g.transform.SetParent(parent, false);
            foreach (Transform child in transform.Children) child.gameObject.CopyShape(map, g.transform);
            return g;
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name => "main"; public bool IsValid() => true; }
}
