// Stand-in for Unity's GameObject (the engine is not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        // Every live GameObject, scene objects and registered prefab assets alike.
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        // A registered prefab (Resources.Register) is an asset: no life cycle, not found in the scene.
        internal bool isAsset;
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            foreach (var t in components)
                AddComponent(t);
        }
        internal GameObject(GameObject original, string name)
        {
            this.name = name;
            active = original.active;
            layer = original.layer;
            tag = original.tag;
            All.Add(this);
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when a tag that is not defined in its
        /// Tag Manager is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool InScene => !isAsset && !destroyed;

        public void SetActive(bool value)
        {
            if (active == value)
                return;
            active = value;
            UpdateActivation();
        }

        // Runs Awake/OnEnable/OnDisable as the objects under this one become active or inactive.
        internal void UpdateActivation()
        {
            foreach (var t in transform.Tree())
                foreach (var c in t.gameObject.Components.ToArray())
                    (c as Behaviour)?.UpdateState();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
                return transform as RectTransform ?? ReplaceTransform();
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (req != null && GetComponent(req) == null)
                        AddComponent(req);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            (c as Behaviour)?.UpdateState();
            return c;
        }

        // Unity swaps the plain Transform for a RectTransform, keeping its place in the hierarchy.
        RectTransform ReplaceTransform()
        {
            var old = transform;
            var rt = new RectTransform { gameObject = this };
            rt.parentTransform = old.parentTransform;
            rt.Children.AddRange(old.Children);
            foreach (var c in rt.Children)
                c.parentTransform = rt;
            if (old.parentTransform != null)
                old.parentTransform.Children[old.parentTransform.Children.IndexOf(old)] = rt;
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            Components[Components.IndexOf(old)] = rt;
            transform = rt;
            old.destroyed = true;
            return rt;
        }

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component[] GetComponents(Type type) => Components.Where(c => type.IsInstanceOfType(c) && !c.destroyed).ToArray();
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            transform.Tree().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.GetComponents(type)).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    list.AddRange(t.gameObject.GetComponents(type));
            return list.ToArray();
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component GetComponentInParent(Type type) => GetComponentsInParent(type).FirstOrDefault();
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));

        // Find an active scene object by name, or by a path of names ("/Root/Child" from a root).
        public static GameObject Find(string name)
        {
            var found = FindAny(name);
            return found != null && found.activeInHierarchy ? found : null;
        }

        // Active or not (the player console's NAME lookup).
        internal static GameObject FindAny(string name)
        {
            var scene = All.Where(g => g.InScene).ToList();
            if (!name.Contains("/"))
                return scene.FirstOrDefault(g => g.name == name && g.activeInHierarchy) ?? scene.FirstOrDefault(g => g.name == name);
            var path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            string first = path.Substring(0, slash), rest = path.Substring(slash + 1);
            var starts = name.StartsWith("/") ? scene.Where(g => g.transform.parent == null) : scene;
            var hits = starts.Where(g => g.name == first).Select(g => g.transform.Find(rest)).Where(t => t != null).Select(t => t.gameObject).ToList();
            return hits.FirstOrDefault(g => g.activeInHierarchy) ?? hits.FirstOrDefault();
        }


        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            if (activeInHierarchy)
                foreach (var mb in Components.OfType<MonoBehaviour>().ToArray())
                    received |= mb.Receive(methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        // Every primitive is a unit cube with a box collider here.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<BoxCollider>();
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            foreach (var t in transform.Tree().Reverse().ToList())
                t.gameObject.DestroySelf();
            transform.DetachFromParent();
        }

        void DestroySelf()
        {
            foreach (var c in Components.ToArray())
                c.DestroyComponent();
            destroyed = true;
            All.Remove(this);
        }
    }
}
