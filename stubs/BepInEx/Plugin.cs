// Stand-in for BepInEx's plug-in base class and plug-in attributes (see README).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Unity constructs the component inside AddComponent; the constructor reads the type's
    /// [BepInPlugin] and sets Info, Logger and Config before Awake runs.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute.");
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo loading) && loading.Instance == null
                ? loading
                : new PluginInfo(metadata);
            Info.Instance = this;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }

        public PluginInfo Info { get; }

        public ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    public sealed class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata)
        {
            Metadata = metadata;
        }

        public BepInPlugin Metadata { get; }

        public BaseUnityPlugin Instance { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : null;
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    /// <summary>A hard dependency: the plug-in is not loaded without it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        /// <summary>Folder of the plug-ins' .cfg files; the loader sets it.</summary>
        public static string ConfigPath { get; internal set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}
