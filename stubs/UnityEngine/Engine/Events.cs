// Stand-in for Unity's UnityEngine.Events (the engine is not available here): runtime listeners only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal List<Delegate> calls = new List<Delegate>();

        internal void Add(Delegate d) => calls.Add(d);
        internal void Remove(Delegate d) => calls.Remove(d);
        internal IEnumerable<T> Calls<T>() => calls.ToArray().Cast<T>();
        public void RemoveAllListeners() => calls.Clear();
        /// <summary>
        /// Always zero here, since this stub keeps no persistent listeners; Unity counts the ones
        /// set up in the Inspector.
        /// </summary>
        public int GetPersistentEventCount() => 0;

        // A copy for Instantiate: listeners on objects of the copied hierarchy are bound to their copies.
        internal UnityEventBase CloneRemapped(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.calls = calls.Select(d => Object.RemapDelegate(d, map)).ToList();
            return copy;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke()
        {
            foreach (var a in Calls<UnityAction>())
                a();
        }
    }

    [Serializable]
    public abstract class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0)
        {
            foreach (var a in Calls<UnityAction<T0>>())
                a(arg0);
        }
    }
}
