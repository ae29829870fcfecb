// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (coroutines and Invoke run on the frame loop).
using System;
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        // A component's name is its GameObject's name.
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => _gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => _gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => transform.GetComponentsInParent<T>();
        public bool CompareTag(string t) => _gameObject.tag == t;
        public void SendMessage(string method, object value = null, SendMessageOptions o = SendMessageOptions.RequireReceiver) => _gameObject.SendMessage(method, value, o);

        internal virtual void DestroyComponent()
        {
            if (this is Transform) { _gameObject.DestroyTree(); return; }
            // The stub sends OnDisable whenever the GameObject is active, even to a disabled
            // behaviour, and sends OnDestroy even to a component that never woke; Unity sends
            // OnDisable only to enabled behaviours and OnDestroy only to objects that were once
            // active.
            if (_gameObject.activeInHierarchy) Loop.Send(this, "OnDisable", null);
            Loop.Send(this, "OnDestroy", null);
            _destroyed = true;
            _gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) Loop.Send(this, value ? "OnEnable" : "OnDisable", null);
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine) => Loop.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string method) => StartCoroutine((IEnumerator)GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(this, null));
        public void StopCoroutine(Coroutine c) => Loop.StopCoroutine(c);
        public void StopCoroutine(IEnumerator routine) => Loop.StopCoroutine(routine);
        public void StopAllCoroutines() => Loop.StopCoroutines(this);
        public void Invoke(string method, float time) => Loop.Invoke(this, method, time, -1f);
        public void InvokeRepeating(string method, float time, float repeatRate) => Loop.Invoke(this, method, time, repeatRate);
        public void CancelInvoke() => Loop.CancelInvoke(this, null);
        public void CancelInvoke(string method) => Loop.CancelInvoke(this, method);
        public bool IsInvoking(string method) => Loop.IsInvoking(this, method);
        public static void print(object message) => Debug.Log(message);
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal System.Collections.Generic.Stack<IEnumerator> Stack = new System.Collections.Generic.Stack<IEnumerator>();
        internal bool Done;
    }

    public class YieldInstruction { }
    public class CustomYieldInstruction : IEnumerator
    {
        public virtual bool keepWaiting => false;
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float Seconds; public WaitForSeconds(float seconds) { Seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal float Seconds; public WaitForSecondsRealtime(float seconds) { Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitUntil : CustomYieldInstruction { private readonly Func<bool> _p; public WaitUntil(Func<bool> p) { _p = p; } public override bool keepWaiting => !_p(); }
    public sealed class WaitWhile : CustomYieldInstruction { private readonly Func<bool> _p; public WaitWhile(Func<bool> p) { _p = p; } public override bool keepWaiting => _p(); }
}
