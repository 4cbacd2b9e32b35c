// Stand-in for BepInEx's chainloader, the host's part that loads plug-ins (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Loads the [BepInPlugin] types of given assemblies onto one manager GameObject, each after
    /// its dependencies; project code never calls it.
    /// </summary>
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Loaded plug-ins by GUID (and, during its load, the one being constructed).</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static GameObject ManagerObject;

        /// <summary>
        /// Sets the config folder, then adds each plug-in component (its Awake runs) in dependency
        /// order. A plug-in whose hard dependency is neither loaded nor loadable is skipped with an
        /// error. Returns the plug-ins loaded by this call.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(string configDirectory, params Assembly[] assemblies)
        {
            Paths.ConfigPath = Path.GetFullPath(configDirectory);
            foreach (string gone in PluginInfos.Where(p => p.Value.Instance == null).Select(p => p.Key).ToList())
            {
                PluginInfos.Remove(gone);
            }
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            Dictionary<string, Type> candidates = new Dictionary<string, Type>();
            foreach (Type type in assemblies.SelectMany(GetTypes))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    continue;
                }
                if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo already) && already.Instance.GetType() == type)
                {
                    continue;
                }
                if (already != null || candidates.ContainsKey(metadata.GUID))
                {
                    Log.LogWarning($"Skipping [{metadata.Name}]: a plugin with GUID {metadata.GUID} is already loaded.");
                    continue;
                }
                candidates.Add(metadata.GUID, type);
            }

            List<BaseUnityPlugin> loaded = new List<BaseUnityPlugin>();
            HashSet<string> visited = new HashSet<string>();
            foreach (string guid in candidates.Keys.ToList())
            {
                Load(guid, candidates, visited, loaded);
            }
            return loaded;
        }

        /// <summary>Destroys the plug-in component now (its OnDestroy runs) and forgets it.</summary>
        public static void Unload(BaseUnityPlugin plugin)
        {
            string guid = plugin.Info.Metadata.GUID;
            if (PluginInfos.TryGetValue(guid, out PluginInfo info) && ReferenceEquals(info.Instance, plugin))
            {
                PluginInfos.Remove(guid);
            }
            UnityEngine.Object.DestroyImmediate(plugin);
        }

        private static IEnumerable<Type> GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        private static void Load(string guid, Dictionary<string, Type> candidates, HashSet<string> visited, List<BaseUnityPlugin> loaded)
        {
            if (!visited.Add(guid))
            {
                return;
            }
            Type type = candidates[guid];
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            List<BepInDependency> dependencies = type.GetCustomAttributes<BepInDependency>().ToList();
            foreach (BepInDependency dependency in dependencies.Where(d => candidates.ContainsKey(d.DependencyGUID)))
            {
                Load(dependency.DependencyGUID, candidates, visited, loaded);
            }

            // Every dependency counts as hard in this stub, so any one that is not loaded blocks
            // the plug-in; BepInEx also has soft dependencies, which may be missing without
            // blocking it, and minimum versions for dependencies, which are never checked here.
            string missing = dependencies
                .Where(d => !PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID)
                .FirstOrDefault();
            if (missing != null)
            {
                Log.LogError($"Could not load [{metadata.Name}]: missing dependency {missing}");
                return;
            }

            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            PluginInfo info = new PluginInfo(metadata);
            PluginInfos[guid] = info;
            try
            {
                BaseUnityPlugin plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                info.Instance = plugin;
                loaded.Add(plugin);
            }
            catch (Exception ex)
            {
                PluginInfos.Remove(guid);
                Log.LogError($"Error loading [{metadata.Name}]: {ex}");
            }
        }
    }
}
