// Stand-in for UnityEngine.Object: identity, names, destroy and clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal bool _destroyed;
        // Every object made, weakly held, for Resources.FindObjectsOfTypeAll.
        private static readonly List<WeakReference<Object>> s_made = new List<WeakReference<Object>>();

        public Object() { lock (s_made) { if (s_made.Count > 4096 && s_made.Count % 4096 == 0) s_made.RemoveAll(w => !w.TryGetTarget(out _)); s_made.Add(new WeakReference<Object>(this)); } }

        internal static List<Object> AllObjects()
        {
            var list = new List<Object>();
            lock (s_made) foreach (var w in s_made) if (w.TryGetTarget(out var o) && !o._destroyed) list.Add(o);
            return list;
        }
        private string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o && this == o;
        public override string ToString() => name;

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a)) return !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Objects passed to Destroy: the frame loop removes them at the end of the frame, after LateUpdate.
        private static readonly List<Object> s_marked = new List<Object>();

        public static void Destroy(Object o, float t) { if (t <= 0f) Destroy(o); else Loop.After(t, () => Destroy(o)); }
        public static void Destroy(Object o) { if (Alive(o)) s_marked.Add(o); }
        public static void DestroyImmediate(Object o)
        {
            if (!Alive(o)) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.DestroyComponent();
            else o._destroyed = true;
        }
        /// <summary>
        /// allowAssets is ignored here, so anything alive is destroyed. Unity refuses to destroy an
        /// asset unless allowAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object o, bool allowAssets) => DestroyImmediate(o);

        internal static void DestroyMarked()
        {
            while (s_marked.Count > 0)
            {
                var marked = s_marked.ToArray();
                s_marked.Clear();
                foreach (var o in marked) DestroyImmediate(o);
            }
        }
        /// <summary>
        /// This does nothing here. In Unity it keeps the object and its hierarchy alive when a new
        /// scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var o in FindObjectsOfType<T>()) return o;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => (T[])FindObjectsOfType(typeof(T));
        /// <summary>
        /// The sort mode is ignored here, so the order is simply the one FindObjectsOfType builds.
        /// Unity sorts the result by instance ID when the mode is InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>();
        public static Object[] FindObjectsOfType(Type t)
        {
            var list = new List<Object>();
            foreach (var go in GameObject.All)
            {
                if (!go.activeInHierarchy) continue;
                if (t.IsAssignableFrom(typeof(GameObject))) list.Add(go);
                foreach (var c in go.Components)
                    if (t.IsInstanceOfType(c)) list.Add(c);
            }
            var arr = (Object[])Array.CreateInstance(t, list.Count);
            for (int i = 0; i < list.Count; i++) arr[i] = list[i];
            return arr;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null);
        /// <summary>
        /// worldPositionStays is ignored here, so this behaves like the overload without it. In
        /// Unity, false keeps the original's local position, rotation and scale under the new
        /// parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, position, rotation);

        private static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion? rot)
        {
            if (original is GameObject go)
            {
                var copy = go.CloneTree(parent, pos, rot);
                return copy;
            }
            if (original is Component c)
            {
                var copy = c.gameObject.CloneTree(parent, pos, rot);
                return copy.GetComponent(c.GetType());
            }
            var o = (Object)original.MemberwiseClone();
            o._id = ++_nextId;
            lock (s_made) s_made.Add(new WeakReference<Object>(o));
            o.name = original.name + "(Clone)";
            return o;
        }

        // Clone support: copies a component's fields, remapping references inside the cloned tree.
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field is copied here, public or private, serialized or not.
                    // Unity's Instantiate copies only serialized fields, so its clone keeps the
                    // constructor and initializer values for all other fields.
                    if (f.IsLiteral || f.Name == "_gameObject" || f.Name.StartsWith("__")) continue;
                    object v = f.GetValue(from);
                    f.SetValue(to, Remap(v, f.FieldType, map));
                }
            }
        }

        private static object Remap(object v, Type ft, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : v;
            if (v is Array a && a.GetType().GetElementType() is Type et && (typeof(Object).IsAssignableFrom(et) || IsCopiedData(et)))
            {
                var b = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) b.SetValue(Remap(a.GetValue(i), et, map), i);
                return b;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et2 = v.GetType().GetGenericArguments()[0];
                if (typeof(Object).IsAssignableFrom(et2) || IsCopiedData(et2))
                {
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) nl.Add(Remap(x, et2, map));
                    return nl;
                }
            }
            // Other collections (lists of values, dictionaries, sets) are copied too, so a clone never shares one with its original.
            if (v is IDictionary d && v.GetType().IsGenericType)
            {
                var nd = (IDictionary)Activator.CreateInstance(v.GetType());
                foreach (DictionaryEntry e in d) nd[e.Key] = e.Value;
                return nd;
            }
            if (v != null && v.GetType().IsGenericType && (v is IList || v.GetType().GetGenericTypeDefinition() == typeof(HashSet<>)))
                return Activator.CreateInstance(v.GetType(), v);
            if (v is Array va) return va.Clone();
            if (v != null && IsCopiedData(v.GetType()))
            {
                var copy = Activator.CreateInstance(v.GetType(), true);
                CopyFields(v, copy, map);
                return copy;
            }
            return v;
        }

        // Serializable plain classes on components (e.g. drop tables) are copied by value, as the engine does.
        private static bool IsCopiedData(Type t) => t.IsClass && !t.IsArray && t != typeof(string) && (t.Attributes & TypeAttributes.Serializable) != 0
            && !typeof(Delegate).IsAssignableFrom(t) && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            && (t.Namespace == null || !t.Namespace.StartsWith("System"));
    }

    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string h) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string h) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class RequireComponent : Attribute { public RequireComponent(Type t) { } }
    [AttributeUsage(AttributeTargets.Class)] public class DisallowMultipleComponent : Attribute { }
}
