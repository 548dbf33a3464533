// Part of the Unity engine stand-in: GameObject (components, activation, tags, layers, lookups) and PrimitiveType.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        // Every live GameObject, in creation order (the searches of Object.Find* and GameObject.Find walk it).
        internal static readonly List<GameObject> s_all = new List<GameObject>();

        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        private bool m_activeSelf = true;
        private string m_tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            m_transform = rect ? new RectTransform() : new Transform();
            Attach(m_transform);
            s_all.Add(this);
            if (components != null)
                foreach (Type t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_transform;

        /// <summary>
        /// Any int is kept as the layer here, while Unity reports an error for a layer outside 0 to
        /// 31.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        /// <summary>
        /// Any string is taken as a tag here and null becomes "Untagged", while Unity throws when
        /// the tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => m_tag == tag;

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            bool before = activeInHierarchy;
            m_activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) PropagateActivation(after);
        }

        internal void SetActiveSilently(bool value) => m_activeSelf = value;

        /// <summary>Runs Awake/OnEnable or OnDisable on this object and the children that follow it in the hierarchy.</summary>
        internal void PropagateActivation(bool active)
        {
            foreach (Component c in m_components.ToArray())
            {
                if (c.m_destroyed) continue;
                if (active) Wake(c);
                else
                {
                    if (c is Behaviour b && b.EnabledField && c.m_awoken) Messages.Send(c, "OnDisable");
                    c.OnActivation(false);
                }
            }
            foreach (Transform child in m_transform.m_children.ToArray())
                if (!child.m_destroyed && child.m_gameObject.m_activeSelf) child.m_gameObject.PropagateActivation(active);
        }

        /// <summary>Awake (the first time) then OnEnable, as when a component comes alive on an active object.</summary>
        internal static void Wake(Component c)
        {
            if (!c.m_awoken)
            {
                c.m_awoken = true;
                Messages.Send(c, "Awake");
                if (c.m_destroyed) return;
            }
            c.OnActivation(true);
            if (c is Behaviour b && b.EnabledField) Messages.Send(c, "OnEnable");
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) FrameLoop.s_behaviours.Add(mb);
            c.OnAttached();
        }

        // ---- Components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform))
                {
                    RectTransform rt = new RectTransform();
                    m_transform.ReplaceWith(rt);
                    return rt;
                }
                return m_transform;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            Component c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (activeInHierarchy) Wake(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_components.Where(c => !c.m_destroyed && type.IsInstanceOfType(c)).ToArray();

        // Without includeInactive, objects switched off (activeSelf false) are skipped, from the object asked downwards (or
        // upwards for ...InParent). Whether the holder above it is active does not count: the game's prefabs wait under an
        // inactive holder here, where real Unity keeps them as assets outside the scene, and lookups on them must work.
        private IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !m_activeSelf) yield break;
            yield return this;
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                if (child.m_destroyed || (!includeInactive && !child.m_gameObject.m_activeSelf)) continue;
                foreach (GameObject go in child.m_gameObject.SelfAndDescendants(includeInactive)) yield return go;
            }
        }

        private IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.m_activeSelf) yield return t.m_gameObject;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject go in SelfAndDescendants(includeInactive))
                if (go.TryGetComponent(out T t)) return t;
            return default;
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => SelfAndDescendants(includeInactive).Select(go => go.GetComponent(type)).FirstOrDefault(c => c != null);

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(go => go.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(go => go.GetComponents(type)).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (GameObject go in SelfAndAncestors(includeInactive))
                if (go.TryGetComponent(out T t)) return t;
            return default;
        }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) => SelfAndAncestors(includeInactive).Select(go => go.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => SelfAndAncestors(includeInactive).SelectMany(go => go.GetComponents<T>()).ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => SelfAndAncestors(includeInactive).SelectMany(go => go.GetComponents(type)).ToArray();

        /// <summary>A GameObject with a MeshFilter, a MeshRenderer and the collider that fits the shape.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            // The mesh here is an empty named Mesh with no geometry and no material is set, while
            // Unity's primitives come with the built-in mesh and the default material.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Plane: go.AddComponent<MeshCollider>().m_localBounds = new Bounds(Vector3.zero, new Vector3(10f, 0f, 10f)); break;
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>().m_localBounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f)); break;
            }
            return go;
        }

        // ---- Destruction ----

        internal void DestroyGameObject()
        {
            if (m_destroyed) return;
            if (activeInHierarchy)
                foreach (Component c in m_components.ToArray())
                    if (!c.m_destroyed && c is Behaviour b && b.EnabledField && c.m_awoken) Messages.Send(c, "OnDisable");
            foreach (Component c in m_components.ToArray())
                if (!c.m_destroyed && c.m_awoken && !(c is Transform)) Messages.Send(c, "OnDestroy");
            foreach (Transform child in m_transform.m_children.ToArray())
                child.m_gameObject?.DestroyGameObject();
            m_transform.SetParentInternal(null);
            foreach (Component c in m_components.ToArray())
            {
                c.m_destroyed = true;
                c.OnRemoved();
            }
            m_destroyed = true;
            s_all.Remove(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
}
