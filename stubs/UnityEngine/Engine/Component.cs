// Stand-in for Unity's Component, Behaviour and MonoBehaviour with its life cycle and coroutines
// (the engine is not available here). Messages (Awake, Update...) are found by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;

        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) =>
            gameObject.SendMessage(methodName, value, options);

        internal virtual void ResetForClone() { }

        internal override void DestroyNow()
        {
            // Destroying a Transform here destroys its whole GameObject; Unity refuses and logs an
            // error instead.
            if (this is Transform)
                gameObject.DestroyNow();
            else if (!destroyed)
                DestroyComponent();
        }

        internal virtual void DestroyComponent()
        {
            destroyed = true;
            gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool enabledFlag = true;
        internal bool awoken, onEnabled;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value)
                    return;
                enabledFlag = value;
                UpdateState();
            }
        }
        public bool isActiveAndEnabled => onEnabled;

        internal override void ResetForClone()
        {
            awoken = onEnabled = false;
        }

        // Brings the life cycle up to date: Awake once the object is first active, then OnEnable/OnDisable.
        internal void UpdateState()
        {
            if (destroyed || gameObject == null || !gameObject.InScene)
                return;
            if (!gameObject.activeInHierarchy)
            {
                if (onEnabled)
                {
                    onEnabled = false;
                    Disabled();
                }
                Deactivated();
                return;
            }
            if (!awoken)
            {
                awoken = true;
                Message("Awake");
                if (destroyed || !gameObject.activeInHierarchy)
                    return;
            }
            if (enabledFlag && !onEnabled)
            {
                onEnabled = true;
                Enabled();
            }
            else if (!enabledFlag && onEnabled)
            {
                onEnabled = false;
                Disabled();
            }
        }

        internal virtual void Message(string method) { }
        internal virtual void Enabled() => Message("OnEnable");
        internal virtual void Disabled() => Message("OnDisable");
        internal virtual void Deactivated() { }

        internal override void DestroyComponent()
        {
            if (onEnabled)
            {
                onEnabled = false;
                Disabled();
            }
            Deactivated();
            if (awoken)
                Message("OnDestroy");
            base.DestroyComponent();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // The message method of that name without parameters, private ones and base classes' too.
        internal static MethodInfo FindMethod(Type type, string name, int parameters = 0)
        {
            if (parameters == 0 && methods.TryGetValue((type, name), out var cached))
                return cached;
            MethodInfo found = null;
            for (var t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameters);
            if (parameters == 0)
                methods[(type, name)] = found;
            return found;
        }

        internal override void Message(string method)
        {
            var m = FindMethod(GetType(), method);
            if (m != null)
                CallSafely(m, null);
        }

        internal object CallSafely(MethodInfo m, object[] args)
        {
            PlayerLoop.EnsureContext();
            try
            {
                var result = m.Invoke(this, args);
                if (result is IEnumerator e && !destroyed && gameObject.activeInHierarchy)
                    StartCoroutine(e);
                return result;
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException);
                return null;
            }
        }

        internal override void Enabled()
        {
            PlayerLoop.Live.Add(this);
            if (!started)
                PlayerLoop.PendingStart.Add(this);
            base.Enabled();
        }

        internal override void Disabled()
        {
            PlayerLoop.Live.Remove(this);
            base.Disabled();
        }

        internal override void Deactivated() => StopAllCoroutines();

        internal override void ResetForClone()
        {
            base.ResetForClone();
            started = false;
        }

        // SendMessage: a method taking no parameter or one that accepts the value.
        internal bool Receive(string method, object value)
        {
            var m = FindMethod(GetType(), method, 1);
            if (m != null && (value == null ? !m.GetParameters()[0].ParameterType.IsValueType : m.GetParameters()[0].ParameterType.IsInstanceOfType(value)))
            {
                CallSafely(m, new[] { value });
                return true;
            }
            m = FindMethod(GetType(), method);
            if (m == null)
                return false;
            CallSafely(m, null);
            return true;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = this, routine = routine };
            c.stack.Push(routine);
            PlayerLoop.Coroutines.Add(c);
            PlayerLoop.Step(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) => PlayerLoop.Stop(c => c == routine);
        public void StopCoroutine(IEnumerator routine) => PlayerLoop.Stop(c => c.owner == this && c.routine == routine);
        public void StopAllCoroutines() => PlayerLoop.Stop(c => c.owner == this);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitFor;
        internal int frame;
        internal float resumeAt;
        internal bool done;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        // Loads here finish at once.
        public bool isDone => true;
        public float progress => 1f;
    }
}
