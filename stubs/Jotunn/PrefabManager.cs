// Stand-in for the Jotunn library: PrefabManager clones and makes prefabs, keeps the mods' prefabs and registers them in
// ZNetScene when a world starts, and raises OnVanillaPrefabsAvailable at the main menu, once the game's own prefabs exist.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager s_instance;
        public static PrefabManager Instance => s_instance ??= new PrefabManager();

        /// <summary>Raised when the game's prefabs exist (each time the main menu comes up), before a world loads.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        private PrefabManager()
        {
            GameHooks.Apply();
        }

        /// <summary>An inactive holder: prefabs made under it are not live objects of the world.</summary>
        internal GameObject Container
        {
            get
            {
                if (m_container == null)
                {
                    m_container = new GameObject("Prefabs");
                    m_container.SetActive(false);
                    Object.DontDestroyOnLoad(m_container);
                }
                return m_container;
            }
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Logger.LogWarning($"Failed to clone {baseName} as {name}: no such prefab");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            bool disable = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                GameObject clone = Object.Instantiate(prefab, Container.transform);
                clone.name = name;
                return clone;
            }
            finally { ZNetView.m_forceDisableInit = disable; }
        }

        /// <summary>A cube with a collider and, when asked, a persistent ZNetView.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            bool disable = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                GameObject prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
                prefab.name = name;
                prefab.transform.SetParent(Container.transform, false);
                if (addZNetView) prefab.AddComponent<ZNetView>().m_persistent = true;
                return prefab;
            }
            finally { ZNetView.m_forceDisableInit = disable; }
        }

        /// <summary>Keeps the prefab; it is registered in ZNetScene when a world starts, or now if one has.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null) return;
            if (m_prefabs.TryGetValue(prefab.name, out GameObject known) && known != prefab)
            {
                Logger.LogWarning($"Prefab {prefab.name} already exists");
                return;
            }
            m_prefabs[prefab.name] = prefab;
            if (ZNetScene.instance != null) Register(ZNetScene.instance, prefab);
        }

        /// <summary>A mod's prefab, else the game's prefab or item of that name, else any loaded GameObject of that name.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (m_prefabs.TryGetValue(name, out GameObject prefab) && prefab != null) return prefab;
            if (ZNetScene.instance != null && (prefab = ZNetScene.instance.GetPrefab(name)) != null) return prefab;
            if (ObjectDB.instance != null && (prefab = ObjectDB.instance.GetItemPrefab(name)) != null) return prefab;
            return Cache.GetPrefab<GameObject>(name);
        }

        internal IEnumerable<GameObject> Prefabs => m_prefabs.Values.Where(p => p != null);

        internal static void RaiseVanillaPrefabsAvailable()
        {
            foreach (Action handler in OnVanillaPrefabsAvailable?.GetInvocationList().Cast<Action>() ?? Enumerable.Empty<Action>())
            {
                try { handler(); }
                catch (Exception e) { Logger.LogError($"Exception in OnVanillaPrefabsAvailable: {e}"); }
            }
        }

        internal void RegisterAll(ZNetScene scene)
        {
            foreach (GameObject prefab in Prefabs) Register(scene, prefab);
        }

        internal static void Register(ZNetScene scene, GameObject prefab)
        {
            int hash = prefab.name.GetStableHashCode();
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
        }

        /// <summary>Objects of the game by type and name: the game's and the mods' prefabs and items, then every loaded object.</summary>
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object => GetPrefab(typeof(T), name) as T;

            public static Object GetPrefab(Type type, string name)
            {
                foreach (GameObject go in Instance.Prefabs
                    .Concat(ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : Enumerable.Empty<GameObject>())
                    .Concat(ObjectDB.instance != null ? ObjectDB.instance.m_items : Enumerable.Empty<GameObject>()))
                {
                    if (go == null || go.name != name) continue;
                    if (type.IsInstanceOfType(go)) return go;
                    if (typeof(Component).IsAssignableFrom(type) && go.GetComponent(type) is Component c) return c;
                }
                foreach (Object o in Resources.FindObjectsOfTypeAll(type))
                    if (o.name == name) return o;
                return null;
            }
        }
    }
}
