// Stand-in for the BepInEx loader: the chainloader, which loads the plug-in classes of the DLLs in the plug-ins folder
// in dependency order, each on its own GameObject, and keeps them by GUID in PluginInfos.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource s_log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plug-in found in the DLLs of <paramref name="pluginFolder"/> (Paths.PluginPath by default).</summary>
        public static void Start(string pluginFolder = null)
        {
            pluginFolder ??= Paths.PluginPath;
            List<Type> found = new List<Type>();
            // Only the folder's top level is searched here, while BepInEx also searches its
            // subfolders.
            foreach (string dll in Directory.GetFiles(pluginFolder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly asm = Load(dll);
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                found.AddRange(types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null));
            }
            Dictionary<string, Type> byGuid = new Dictionary<string, Type>();
            // Here a GUID found twice keeps the type from the file that sorts last, while BepInEx
            // keeps the highest version and skips the rest with a warning.
            foreach (Type t in found) byGuid[t.GetCustomAttribute<BepInPlugin>().GUID] = t;

            ManagerObject ??= new GameObject("BepInEx_Manager");
            HashSet<string> visiting = new HashSet<string>();
            foreach (string guid in byGuid.Keys.OrderBy(g => g, StringComparer.Ordinal).ToList())
                LoadPlugin(guid, byGuid, visiting);
        }

        private static Assembly Load(string path)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(path);
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null) return loaded;
            try { return Assembly.Load(name); } // the host's own copy, where it references the plug-in
            catch (FileNotFoundException) { return Assembly.LoadFrom(path); }
        }

        private static bool LoadPlugin(string guid, Dictionary<string, Type> byGuid, HashSet<string> visiting)
        {
            if (PluginInfos.ContainsKey(guid)) return true;
            if (!byGuid.TryGetValue(guid, out Type type) || !visiting.Add(guid)) return false;
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            foreach (BepInDependency dep in type.GetCustomAttributes<BepInDependency>())
            {
                if (LoadPlugin(dep.DependencyGUID, byGuid, visiting)) continue;
                if ((dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                {
                    s_log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {dep.DependencyGUID}");
                    return false;
                }
            }
            s_log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            try
            {
                BaseUnityPlugin plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                PluginInfos[guid] = plugin.Info;
                return true;
            }
            catch (Exception e)
            {
                s_log.LogError($"Error loading [{meta.Name}]: {(e as TargetInvocationException)?.InnerException ?? e}");
                return false;
            }
        }
    }
}
