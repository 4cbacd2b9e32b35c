/*
 * Checks how BepInEx's Chainloader loads and unloads the plug-in: load order after Jotunn, the
 * sections in the written settings file, the Harmony patch on Player.RemovePiece and the prefabs
 * each module registers. Patched() is the shared probe for whether the plug-in's patch is in
 * place. Tests that change settings or unload the plug-in end with the fixture's Restore, and the
 * first test leaves a started world behind.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Xunit;

namespace RenlaFen.Tests;

[Collection("World")]
public sealed class LoadTests
{
    private readonly WorldFixture _world;

    public LoadTests(WorldFixture world)
    {
        _world = world;
    }

    /// <summary>
    /// GetPatchInfo is null when nothing patched RemovePiece; comparing with == true turns that
    /// case into false.
    /// </summary>
    private static bool Patched() => Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "RemovePiece"))?.Owners.Contains(RenlaFenPlugin.ModGuid) == true;

    [Fact]
    public void LoaderLoadsAfterJotunnBindsEverySettingPatchesAndRegistersWithoutErrors()
    {
        _world.Unload();
        _world.Log.Clear();
        // Loads both assemblies from scratch; the result lists plug-ins in load order, so Jotunn
        // must come first.
        var loaded = Chainloader.LoadPlugins(_world.ConfigDirectory, typeof(Jotunn.Main).Assembly, typeof(RenlaFenPlugin).Assembly);

        Assert.Equal(new[] { "Jotunn", "RenlaFen" }, loaded.Select(plugin => plugin.Info.Metadata.Name));
        string config = File.ReadAllText(_world.ConfigPath);
        // Every section must appear as a [Section] header in the written settings file.
        foreach (string section in new[] { "General", "Build", "Recipes", "Recipes - Standing dancers", "Recipes - Sitting dancers", "Recipes - Laying dancers", "Debug", "Airships", "Parrots", "2 - Shoulder Parrot", "3 - Taming", "4 - Egg", "5 - Breeding" })
        {
            Assert.Contains($"[{section}]", config);
        }

        Assert.True(Patched());
        Assert.NotNull(PrefabManager.Instance.GetPrefab("Calsafen_AirShipOne"));
        Assert.NotNull(PrefabManager.Instance.GetPrefab("PR_Parrot1"));
        Assert.NotNull(PrefabManager.Instance.GetPrefab("Calsafen_DianeDancer"));
        Assert.DoesNotContain(_world.Log, line => line.StartsWith("Error|") || line.StartsWith("Exception|"));
        // Leaves a started world so later tests in the collection find one.
        _world.StartWorld();
    }

    [Fact]
    public void WithoutJotunnRenlaFenIsNotLoaded()
    {
        _world.Unload();
        _world.Log.Clear();
        try
        {
            // Only RenlaFen is offered, so its dependency on Jotunn is unmet and BepInEx logs an
            // error naming Jotunn's GUID.
            var loaded = Chainloader.LoadPlugins(_world.ConfigDirectory, typeof(RenlaFenPlugin).Assembly);

            Assert.Empty(loaded);
            Assert.Null(_world.Plugin);
            Assert.Contains(_world.Log, line => line.StartsWith("Error|BepInEx|") && line.Contains(RenlaFenPlugin.JotunnGuid));
        }
        finally
        {
            _world.Restore();
        }
    }

    [Fact]
    public void SavedValueWinsAndOutOfRangeValueIsClamped()
    {
        try
        {
            // Hall and 9 are saved before the reload.
            _world.Reload(("Build", "Piece category", "Hall"), ("Build", "Collider size multiplier", "9"));
            ConfigFile config = _world.Plugin.Config;

            // Binding again with another default gives back the saved Hall, not the default
            // Calsafen.
            Assert.Equal("Hall", config.Bind("Build", "Piece category", "Calsafen", "").Value);
            // 9 lies outside the range 0.25 to 4, so the bound value is clamped to 4.
            Assert.Equal(4f, config.Bind("Build", "Collider size multiplier", 1f, new ConfigDescription("", new AcceptableValueRange<float>(0.25f, 4f))).Value);
        }
        finally
        {
            _world.Restore();
        }
    }

    [Fact]
    public void BuildPiecesOffRegistersNothingAndPatchesNothing()
    {
        try
        {
            // The plug-in still loads, but it registers no pieces and applies no patch.
            _world.Reload(("General", "Enable build pieces", "false"));

            Assert.NotNull(_world.Plugin);
            Assert.False(Patched());
            Assert.Null(PrefabManager.Instance.GetPrefab("Calsafen_AirShipOne"));
            Assert.Null(PrefabManager.Instance.GetPrefab("Calsafen_DianeDancer"));
        }
        finally
        {
            _world.Restore();
        }
    }

    [Fact]
    public void DestroyingThePluginRemovesItsPatches()
    {
        try
        {
            Assert.True(Patched());
            // Unloading the plug-in must also remove its patch on RemovePiece.
            Chainloader.Unload(_world.Plugin);

            Assert.False(Patched());
        }
        finally
        {
            _world.Restore();
        }
    }
}
