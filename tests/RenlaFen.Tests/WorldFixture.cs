/*
 * Test fixture that loads Jotunn and RenlaFen through the Chainloader against a temporary config
 * folder, collects BepInEx and Unity log lines, opens the main menu and starts a world with a
 * local player. Reload and Restore first unload both plug-ins, then change the config file, then
 * load them again, so the plug-ins read the edited file. All tests in the "World" collection share
 * one instance, with parallelization disabled. The world and the loaded plug-ins live in static
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using RenlaFen;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenlaFen.Tests;

[CollectionDefinition("World")]
public sealed class WorldCollection : ICollectionFixture<WorldFixture>
{
}

/// <summary>
/// Loads Jotunn's replacement and RenlaFen once through the BepInEx stand-in's loader, opens the main menu and starts
/// a world with a local player. Tests build their own objects in that world.
/// </summary>
public sealed class WorldFixture
{
    private static readonly Assembly[] PluginAssemblies = { typeof(Jotunn.Main).Assembly, typeof(RenlaFenPlugin).Assembly };
    private readonly string _defaultConfig;

    public WorldFixture()
    {
        // A fresh folder for each fixture means a config file from an earlier run is never read;
        // the first load writes the .cfg here.
        ConfigDirectory = Path.Combine(Path.GetTempPath(), "renlafen-tests-" + Guid.NewGuid().ToString("N"));
        BepInEx.Logging.Logger.LogEvent += (level, source, message) => Log.Add($"{level}|{source}|{message}");
        Application.logMessageReceived += (message, _, type) => Log.Add($"{type}|Unity|{message}");
        Chainloader.LoadPlugins(ConfigDirectory, PluginAssemblies);
        // Read right after the first load, before any test edits the file, so that Restore can
        // write back the untouched defaults.
        _defaultConfig = File.ReadAllText(ConfigPath);
        ValheimHost.StartMainMenu();
        EngineHost.RunFrames(3);
        StartWorld();
    }

    public string ConfigDirectory { get; }

    public string ConfigPath => Path.Combine(ConfigDirectory, RenlaFenPlugin.ModGuid + ".cfg");

    /// <summary>Every log line as "Level|Source|Message", from BepInEx loggers and Unity's Debug.</summary>
    public List<string> Log { get; } = new();

    public Player Player { get; private set; }

    /// <summary>
    /// Null while RenlaFen is not loaded, for example after Unload and before the next load.
    /// </summary>
    public RenlaFenPlugin Plugin => Chainloader.PluginInfos.TryGetValue(RenlaFenPlugin.ModGuid, out PluginInfo info) ? (RenlaFenPlugin)info.Instance : null;

    public void StartWorld()
    {
        ValheimHost.StartWorld();
        Player = ValheimHost.SpawnPlayer(Vector3.zero);
        EngineHost.RunFrames(3);
    }

    /// <summary>Unloads both plug-ins, writes the given settings into the config file and loads them again.</summary>
    public void Reload(params (string Section, string Key, string Value)[] settings)
    {
        Unload();
        foreach ((string section, string key, string value) in settings)
        {
            SetConfigValue(section, key, value);
        }

        Chainloader.LoadPlugins(ConfigDirectory, PluginAssemblies);
    }

    /// <summary>Back to the default config and a fresh world, for the tests that follow.</summary>
    public void Restore()
    {
        Unload();
        File.WriteAllText(ConfigPath, _defaultConfig);
        Chainloader.LoadPlugins(ConfigDirectory, PluginAssemblies);
        StartWorld();
    }

    public void Unload()
    {
        // A plug-in missing from PluginInfos is skipped, so Unload does nothing for a plug-in that
        // is not loaded.
        foreach (string guid in new[] { RenlaFenPlugin.ModGuid, Jotunn.Main.ModGuid })
        {
            if (Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info))
            {
                Chainloader.Unload(info.Instance);
            }
        }
    }

    public void SetConfigValue(string section, string key, string value)
    {
        List<string> lines = File.ReadAllLines(ConfigPath).ToList();
        int start = lines.IndexOf($"[{section}]");
        // Takes the first "key =" line after the header, which may lie in a later section if this
        // section lacks the key.
        int index = lines.FindIndex(start + 1, line => line.StartsWith(key + " =", StringComparison.Ordinal));
        Assert.True(start >= 0 && index > start, $"{section} / {key} is not in the config file");
        lines[index] = $"{key} = {value}";
        File.WriteAllLines(ConfigPath, lines);
    }

    /// <summary>Instantiates a registered prefab in the world, as placing it does, and lets its Awake/Start run.</summary>
    public GameObject Place(string prefabName, Vector3 position)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        Assert.True(prefab != null, $"{prefabName} is not in ZNetScene");
        GameObject placed = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        EngineHost.Frame();
        return placed;
    }

    public static T GetField<T>(object instance, string name)
    {
        // Given a Type, this reads a static field with a null target; otherwise it searches the
        // object's runtime type. A mismatched T throws on the cast.
        return (T)FindField(instance is Type ? (Type)instance : instance.GetType(), name).GetValue(instance is Type ? null : instance);
    }

    public static void SetField(object instance, string name, object value)
    {
        FindField(instance is Type ? (Type)instance : instance.GetType(), name).SetValue(instance is Type ? null : instance, value);
    }

    private static FieldInfo FindField(Type type, string name)
    {
        for (Type current = type; current != null; current = current.BaseType)
        {
            // Each base type is searched separately, because GetField on a derived type does not
            // return private fields declared on its bases.
            FieldInfo field = current.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                return field;
            }
        }

        throw new MissingFieldException(type.Name, name);
    }
}
