// Stand-in for Unity's Object (the engine is not available here): identity, "fake null",
// Instantiate (a copy of the whole hierarchy, references inside it remapped) and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        int instanceId = ++nextId;
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // Destroyed objects are removed at the end of the frame (PlayerLoop.RunFrame).
        public static void Destroy(Object obj) { if (!IsNull(obj)) PlayerLoop.ToDestroy.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
        /// <summary>
        /// Does nothing here; Unity moves the object's root into a scene that is kept across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        internal virtual void DestroyNow() => destroyed = true;

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type)
        {
            var gos = GameObject.All.Where(g => g.activeInHierarchy && g.InScene);
            if (type.IsAssignableFrom(typeof(GameObject)))
                return gos.ToArray();
            return gos.SelectMany(g => g.Components).Where(type.IsInstanceOfType).ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static Object Instantiate(Object original) => Instantiate(original, null, true);
        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (IsNull(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                // A shallow copy here: array and list fields stay shared with the original, while
                // Unity's Instantiate gives the clone its own copy of serialized data.
                var plain = (Object)original.MemberwiseClone();
                plain.instanceId = ++nextId;
                plain.name = original.name + "(Clone)";
                plain.AfterClone();
                return plain;
            }
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(go, map);
            copy.name = go.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Value is Component c)
                    Remap(c, map);
            Transform t = copy.transform, src = go.transform;
            if (parent != null)
            {
                t.SetParentNoNotify(parent);
                if (worldPositionStays)
                {
                    t.position = src.position;
                    t.rotation = src.rotation;
                }
            }
            copy.UpdateActivation();
            return map[original];
        }

        internal virtual void AfterClone() { }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src, src.name);
            map[src] = go;
            foreach (var c in src.Components)
            {
                // Every field is cloned here, including private and non-serialized ones, and
                // fields holding plain class instances stay shared with the original; Unity copies
                // only serialized fields, by value, so the other fields of a Unity clone start at
                // their initial values.
                var cc = (Component)c.MemberwiseClone();
                cc.instanceId = ++nextId;
                cc.gameObject = go;
                cc.ResetForClone();
                go.Components.Add(cc);
                map[c] = cc;
                if (cc is Transform t)
                    go.transform = t;
            }
            foreach (Transform child in src.transform.Children)
            {
                var cgo = CloneTree(child.gameObject, map);
                cgo.transform.parentTransform = go.transform;
                go.transform.Children.Add(cgo.transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        // The fields of the user's types (engine base classes keep their own state).
        internal static FieldInfo[] UserFields(Type type)
        {
            if (!fieldCache.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; !IsEngineBase(t); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                fieldCache[type] = fields = list.ToArray();
            }
            return fields;
        }

        static bool IsEngineBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
            || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(RectTransform) || t == typeof(object);

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (var f in UserFields(c.GetType()))
            {
                if (f.IsInitOnly && f.FieldType.IsValueType)
                    continue;
                var value = f.GetValue(c);
                var mapped = RemapValue(value, map);
                if (!ReferenceEquals(mapped, value))
                    f.SetValue(c, mapped);
            }
        }

        static object RemapValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var m) ? m : o;
                case UnityEventBase e:
                    return e.CloneRemapped(map);
                case EventSystems.EventTrigger.Entry e:
                    return new EventSystems.EventTrigger.Entry { eventID = e.eventID, callback = (EventSystems.EventTrigger.TriggerEvent)e.callback.CloneRemapped(map) };
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++)
                        arr.SetValue(RemapValue(arr.GetValue(i), map), i);
                    return arr;
                case IList l when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in l)
                        list.Add(RemapValue(item, map));
                    return list;
            }
            return value;
        }

        internal static Delegate RemapDelegate(Delegate d, Dictionary<Object, Object> map)
        {
            if (map != null && d.Target is Object o && map.TryGetValue(o, out var m))
                return Delegate.CreateDelegate(d.GetType(), m, d.Method);
            // A lambda's captured objects of the copied hierarchy are bound to their copies too.
            if (map == null || d.Target == null || d.Target is Object || !d.Target.GetType().IsDefined(typeof(CompilerGeneratedAttribute), false))
                return d;
            var closure = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(d.Target, null);
            foreach (var f in closure.GetType().GetFields())
                f.SetValue(closure, RemapValue(f.GetValue(closure), map));
            return Delegate.CreateDelegate(d.GetType(), closure, d.Method);
        }
    }
}
