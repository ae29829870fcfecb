// Stand-in for the engine's player loop: runs Awake/OnEnable/Start, then each frame Update, coroutines, Invoke, LateUpdate, the removal of destroyed objects and OnGUI.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Loop
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> Awoken = new HashSet<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> Started = new HashSet<MonoBehaviour>();
        private static readonly List<Coroutine> Routines = new List<Coroutine>();
        private static readonly Dictionary<Coroutine, Func<bool>> Waits = new Dictionary<Coroutine, Func<bool>>();
        private static readonly List<(MonoBehaviour owner, string method, float at, float repeat, Action action)> Timers = new List<(MonoBehaviour, string, float, float, Action)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        private static MethodInfo Find(Type t, string name)
        {
            if (Methods.TryGetValue((t, name), out var m)) return m;
            for (Type x = t; x != null && m == null; x = x.BaseType)
                foreach (var mi in x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsAbstract) { m = mi; break; }
            return Methods[(t, name)] = m;
        }

        internal static object Send(Component c, string name, object arg)
        {
            var m = Find(c.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour mb) || Awoken.Contains(mb) || c._destroyed) return;
            Awoken.Add(mb);
            Live.Add(mb);
            Send(mb, "Awake", null);
            if (!mb._destroyed && mb.enabled && mb.gameObject.activeInHierarchy) Send(mb, "OnEnable", null);
            // OnBeforeSerialize and OnAfterDeserialize are never called in this stub, while Unity
            // calls them around serialization.
            if (mb is ISerializationCallbackReceiver) { }
        }

        internal static void Activate(GameObject go)
        {
            foreach (var c in go.Components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    if (!Awoken.Contains(mb)) Awaken(mb);
                    else if (mb.enabled) Send(mb, "OnEnable", null);
                }
            }
            foreach (Transform ch in go.transform.Children.ToArray())
                if (ch.gameObject.activeSelf) Activate(ch.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.Components.ToArray())
                if (c is MonoBehaviour mb && Awoken.Contains(mb) && mb.enabled) Send(mb, "OnDisable", null);
            foreach (Transform ch in go.transform.Children.ToArray())
                if (ch.gameObject.activeSelf) Deactivate(ch.gameObject);
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Step(float dt = 0.05f)
        {
            Time.Advance(dt);
            Live.RemoveAll(b => b._destroyed);
            var now = Live.ToArray();
            foreach (var b in now)
                if (!b._destroyed && b.isActiveAndEnabled && Started.Add(b)) Send(b, "Start", null);
            // FixedUpdate runs exactly once per Step, whatever the frame length, whereas Unity
            // runs it zero or more times per frame in fixedDeltaTime steps.
            foreach (var b in now) if (!b._destroyed && b.isActiveAndEnabled) Send(b, "FixedUpdate", null);
            foreach (var b in now) if (!b._destroyed && b.isActiveAndEnabled) Send(b, "Update", null);
            RunTimers();
            RunRoutines();
            foreach (var b in now) if (!b._destroyed && b.isActiveAndEnabled) Send(b, "LateUpdate", null);
            Object.DestroyMarked();
            // OnGUI runs once per frame with a Repaint event only; Unity also calls it for Layout
            // and for each input event.
            Event.current = new Event { type = EventType.Repaint };
            foreach (var b in now) if (!b._destroyed && b.isActiveAndEnabled) Send(b, "OnGUI", null);
            Event.current = new Event { type = EventType.Layout };
            Input.EndFrame();
        }

        /// <summary>Runs frames until the given number of seconds has passed.</summary>
        public static void Run(float seconds, float dt = 0.05f)
        {
            for (float t = 0f; t < seconds; t += dt) Step(dt);
        }

        internal static void After(float seconds, Action action) => Timers.Add((null, null, Time.time + seconds, -1f, action));

        internal static void Invoke(MonoBehaviour owner, string method, float time, float repeat) => Timers.Add((owner, method, Time.time + time, repeat, null));
        internal static void CancelInvoke(MonoBehaviour owner, string method) => Timers.RemoveAll(t => t.owner == (object)owner && (method == null || t.method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method) => Timers.Exists(t => t.owner == (object)owner && t.method == method);

        private static void RunTimers()
        {
            foreach (var t in Timers.ToArray())
            {
                if (t.at > Time.time) continue;
                Timers.Remove(t);
                if (t.action != null) { try { t.action(); } catch (Exception e) { Debug.LogException(e); } continue; }
                if (t.owner._destroyed) continue;
                if (t.repeat > 0f) Timers.Add((t.owner, t.method, t.at + t.repeat, t.repeat, null));
                if (t.owner.isActiveAndEnabled || t.repeat <= 0f) Send(t.owner, t.method, null);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner, Routine = routine };
            c.Stack.Push(routine);
            Routines.Add(c);
            Advance(c);
            return c;
        }
        internal static void StopCoroutine(Coroutine c) { if (c != null) { c.Done = true; Routines.Remove(c); } }
        internal static void StopCoroutine(IEnumerator r) { foreach (var c in Routines.ToArray()) if (c.Routine == r) StopCoroutine(c); }
        internal static void StopCoroutines(MonoBehaviour owner) { foreach (var c in Routines.ToArray()) if (c.Owner == (object)owner) StopCoroutine(c); }

        private static void RunRoutines()
        {
            foreach (var c in Routines.ToArray())
            {
                if (c.Done) continue;
                if (c.Owner._destroyed || !c.Owner.gameObject.activeInHierarchy) { StopCoroutine(c); continue; }
                if (Waits.TryGetValue(c, out var w) && !w()) continue;
                Waits.Remove(c);
                Advance(c);
            }
        }

        private static void Advance(Coroutine c)
        {
            while (c.Stack.Count > 0)
            {
                var top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); StopCoroutine(c); return; }
                if (!more) { c.Stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case null: return;
                    case WaitForSeconds ws: { float at = Time.time + ws.Seconds; Waits[c] = () => Time.time >= at; return; }
                    case WaitForSecondsRealtime wr: { float at = Time.realtimeSinceStartup + wr.Seconds; Waits[c] = () => Time.realtimeSinceStartup >= at; return; }
                    case Coroutine other: Waits[c] = () => other.Done || !Routines.Contains(other); return;
                    case CustomYieldInstruction cy: Waits[c] = () => !cy.keepWaiting; return;
                    case IEnumerator inner: c.Stack.Push(inner); continue;
                    // WaitForEndOfFrame and WaitForFixedUpdate end up here and resume in the next
                    // Step after Update, while Unity resumes them at the end of the current frame
                    // or after the next physics step.
                    default: return;
                }
            }
            c.Done = true;
            Routines.Remove(c);
        }

        /// <summary>Forgets every object and timer (a fresh engine for the next session).</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.All.ToArray()) Object.DestroyImmediate(go);
            GameObject.All.Clear();
            Live.Clear(); Awoken.Clear(); Started.Clear(); Routines.Clear(); Waits.Clear(); Timers.Clear();
            Time.Reset();
        }
    }

    public interface ISerializationCallbackReceiver { void OnBeforeSerialize(); void OnAfterDeserialize(); }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 0.05f;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; } = 0.05f;
        /// <summary>
        /// fixedTime equals time here, unlike Unity, where it advances in fixedDeltaTime steps.
        /// </summary>
        public static float fixedTime => time;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Real time is the sum of the dt values given to Step, not wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static double timeAsDouble => time;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt; unscaledTime += dt;
            deltaTime = dt * timeScale; time += deltaTime;
            frameCount++;
        }
        internal static void Reset() { time = 0f; unscaledTime = 0f; frameCount = 0; timeScale = 1f; }
    }
}
