// Part of the Unity engine stand-in: Object (identity, Unity's null rule, Destroy, Instantiate, Find...), Component,
// Behaviour, MonoBehaviour (Invoke, coroutines) and the enums they take.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int s_nextId = 1;
        internal bool m_destroyed;
        private readonly int m_id = s_nextId++;
        private string m_name = "";

        // Objects that live outside GameObjects (materials, meshes, ScriptableObjects...), for FindObjectsOfTypeAll.
        internal static readonly List<WeakReference<Object>> s_assets = new List<WeakReference<Object>>();

        private static int s_assetsPrune = 1024;

        public Object()
        {
            if (this is GameObject || this is Component) return;
            s_assets.Add(new WeakReference<Object>(this));
            if (s_assets.Count >= s_assetsPrune)
            {
                s_assets.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_destroyed);
                s_assetsPrune = Math.Max(1024, s_assets.Count * 2);
            }
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => m_id;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- Destroy ----

        /// <summary>Destroys the object at the end of the current frame (at once when called outside a frame), or after <paramref name="t"/> seconds.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            FrameLoop.ScheduleDestroy(obj, Time.time + t);
        }

        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (FrameLoop.InFrame) FrameLoop.ScheduleDestroy(obj, Time.time);
            else DestroyNow(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go: go.DestroyGameObject(); break;
                case Transform tr: Debug.LogError("Can't destroy Transform component of '" + tr.name + "'."); break;
                case Component c: c.DestroyComponent(); break;
                default: obj.m_destroyed = true; break;
            }
        }

        /// <summary>
        /// The body is empty in this stub, so the target is not marked. In Unity, this call keeps
        /// the object (or its root GameObject) alive when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiator.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiator.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiator.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiator.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiator.Clone(original, parent, true, position, rotation);

        // ---- Find ----

        internal static IEnumerable<Object> LiveObjects(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(Object))
            {
                foreach (GameObject go in GameObject.s_all.ToArray())
                {
                    if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                    if (type.IsInstanceOfType(go)) yield return go;
                    foreach (Component c in go.m_components.ToArray())
                    {
                        if (c.m_destroyed || !type.IsInstanceOfType(c)) continue;
                        yield return c;
                    }
                }
            }
            if (!typeof(GameObject).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type))
            {
                s_assets.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_destroyed);
                foreach (WeakReference<Object> w in s_assets.ToArray())
                    if (w.TryGetTarget(out Object o) && type.IsInstanceOfType(o)) yield return o;
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            T[] found = LiveObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>().ToArray();
            if (sortMode == FindObjectsSortMode.InstanceID) Array.Sort(found, (a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found;
        }

        public static T FindFirstObjectByType<T>() where T : Object => (T)LiveObjects(typeof(T), false).FirstOrDefault();

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T[] FindObjectsOfType<T>() where T : Object => LiveObjects(typeof(T), false).Cast<T>().ToArray();
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; }
        }

        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_gameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => m_gameObject.GetComponentInChildren(type);
        public Component GetComponentInChildren(Type type, bool includeInactive) => m_gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type) => m_gameObject.GetComponentsInChildren(type);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => m_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => m_gameObject.GetComponentInParent(type);
        public Component GetComponentInParent(Type type, bool includeInactive) => m_gameObject.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>() => m_gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_gameObject.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInParent(includeInactive, results);
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => m_gameObject.GetComponentsInParent(type, includeInactive);

        /// <summary>Turns the component off and removes it from its GameObject (OnDisable, OnDestroy).</summary>
        internal virtual void DestroyComponent()
        {
            if (m_destroyed) return;
            if (this is Behaviour b && b.enabled && m_awoken && m_gameObject != null && m_gameObject.activeInHierarchy)
                Messages.Send(this, "OnDisable");
            if (m_awoken) Messages.Send(this, "OnDestroy");
            m_destroyed = true;
            m_gameObject?.m_components.Remove(this);
            OnRemoved();
        }

        /// <summary>Called when the component is put on its GameObject (stand-in registries take it here).</summary>
        internal virtual void OnAttached() { }

        /// <summary>Called once the component is destroyed (stand-in registries drop it here).</summary>
        internal virtual void OnRemoved() { }

        /// <summary>Called when the component's GameObject becomes active or inactive in the hierarchy.</summary>
        internal virtual void OnActivation(bool active) { }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_awoken && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy)
                    Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        internal bool EnabledField { get => m_enabled; set => m_enabled = value; }

        public bool isActiveAndEnabled => !m_destroyed && m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        // ---- Invoke ----

        public void Invoke(string methodName, float time) => FrameLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => FrameLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => FrameLoop.s_invokes.RemoveAll(i => i.m_target == this);
        public void CancelInvoke(string methodName) => FrameLoop.s_invokes.RemoveAll(i => i.m_target == this && i.m_method == methodName);

        // ---- Coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(this, routine);
            FrameLoop.s_coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.m_finished = true;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in FrameLoop.s_coroutines)
                if (c.m_owner == this) c.m_finished = true;
        }

        internal override void OnRemoved()
        {
            StopAllCoroutines();
            CancelInvoke();
            FrameLoop.s_behaviours.Remove(this);
        }

        internal override void OnActivation(bool active)
        {
            if (!active) StopAllCoroutines();
        }
    }

    /// <summary>Stand-in for ScriptableObject: a plain data object (CreateInstance runs Awake and OnEnable).</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
    }
}
