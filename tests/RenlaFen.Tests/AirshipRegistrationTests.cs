/*
 * Tests for what the airship registry sets up in Jotunn's PrefabManager, ZNetScene, ObjectDB and
 * the Hammer piece table. They cover stripped and fitted vehicle prefabs, destruction prefabs,
 * piece entries and their costs, core items and their recipes, and the loading of the
 * compatibility assembly. Several tests rebuild the world with changed settings through
 * _world.Reload. They then put it back in finally blocks with Restore or StartWorld, because the
 * whole collection shares one world. A Harmony postfix on ObjectDB.Awake stands for another mod
 * adding its own item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using RenlaFen.Airships;
using UnityEngine;
using Xunit;

namespace RenlaFen.Tests;

/// <summary>Other mods' behaviours that the airship bundle's vehicles carry; defined here so they resolve and get stripped.</summary>
public sealed class CreatureLevelControl : MonoBehaviour
{
}

public sealed class OriginalItemData : MonoBehaviour
{
}

[Collection("World")]
public sealed class AirshipRegistrationTests
{
    private const string Broom = "Calsafen_MagicBroom";
    /// <summary>
    /// Vehicles and DisplayNames are parallel arrays and are indexed together.
    /// </summary>
    private static readonly string[] Vehicles = { "Calsafen_AirShipOne", "Calsafen_AirShipTwo", "Calsafen_AirShipThree", Broom };
    private static readonly string[] DisplayNames = { "Calsafen Balloon", "Calsafen Airship", "Calsafen Sky Caravel", "Calsafen Runebroom" };
    /// <summary>
    /// Static because the Harmony postfix AddObjectDbItem is static and reads the item from here.
    /// </summary>
    private static GameObject s_objectDbItem;
    private readonly WorldFixture _world;

    public AirshipRegistrationTests(WorldFixture world)
    {
        _world = world;
    }

    private static PieceTable HammerTable(ObjectDB db) => db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    /// <summary>
    /// Formats requirements as, for example, "FineWood x80, Iron x30", in array order.
    /// </summary>
    private static string Costs(Piece.Requirement[] requirements) => string.Join(", ", requirements.Select(r => $"{r.m_resItem.gameObject.name} x{r.m_amount}"));

    private static GameObject Item(string name)
    {
        var item = new GameObject(name);
        // Deactivated before the ItemDrop is added, so Unity does not run its Awake.
        item.SetActive(false);
        item.AddComponent<ItemDrop>();
        return item;
    }

    /// <summary>
    /// Harmony postfix: __instance receives the ObjectDB that was just woken, and UpdateRegisters
    /// makes the added item visible to GetItemPrefab.
    /// </summary>
    private static void AddObjectDbItem(ObjectDB __instance)
    {
        __instance.m_items.Add(s_objectDbItem);
        __instance.UpdateRegisters();
    }

    [Fact]
    public void VehiclesAreRegisteredStrippedAndFittedForFlight()
    {
        foreach (string name in Vehicles)
        {
            GameObject vehicle = PrefabManager.Instance.GetPrefab(name);
            Assert.NotNull(vehicle);
            // Searches inactive children too, so none of these components may remain anywhere in
            // the vehicle.
            Assert.DoesNotContain(vehicle.GetComponentsInChildren<Component>(true), c => c is Floating or ImpactEffect or Container or WearNTear or ItemDrop or ZSyncTransform or CreatureLevelControl or OriginalItemData);
            Assert.All(vehicle.GetComponentsInChildren<ZNetView>(true), view => Assert.True(view.m_persistent));
            Rigidbody body = vehicle.GetComponent<Rigidbody>();
            // The broom weighs 40; every other vehicle weighs 600.
            Assert.Equal(name == Broom ? 40f : 600f, body.mass);
            Assert.Equal(RigidbodyInterpolation.Interpolate, body.interpolation);
            // Only the broom has no collider of its own, so only it gets the selection box.
            Assert.Equal(name == Broom, vehicle.GetComponent<BoxCollider>() != null);
            Assert.NotNull(vehicle.GetComponent<CalsafenAirshipControlsPilot>());
            Assert.NotNull(vehicle.GetComponent<CalsafenAirshipFuelSystem>());
            Assert.NotNull(vehicle.GetComponent<CalsafenAirshipRuntimeBootstrap>());
            Assert.NotNull(vehicle.GetComponent<CalsafenAirshipPersistence>());
        }

        // The destruction prefabs must appear in vehicle order, each found again by its name hash,
        // each with a Debris child and without a ZNetView.
        List<GameObject> destruction = ZNetScene.instance.m_prefabs.Where(p => p != null && p.name.StartsWith("DS_", StringComparison.Ordinal)).ToList();
        Assert.Equal(new[] { "DS_AirShipOne", "DS_AirShipTwo", "DS_AirShipThree", "DS_MagicBroom" }, destruction.Select(ds => ds.name));
        Assert.All(destruction, ds => Assert.Same(ds, ZNetScene.instance.GetPrefab(ds.name)));
        Assert.All(destruction, ds => Assert.True(ds.transform.Find("Debris") != null && ds.GetComponent<ZNetView>() == null));
    }

    [Fact]
    public void EachVehicleStandsOnceInTheHammerTableWithNameIconNoStationAndResolvedCosts()
    {
        PieceTable table = HammerTable(ObjectDB.instance);
        for (int i = 0; i < Vehicles.Length; i++)
        {
            // Single also fails on a duplicate entry, and the entry must be the very prefab that
            // PrefabManager holds.
            GameObject entry = Assert.Single(table.m_pieces, p => p != null && p.name == Vehicles[i]);
            Assert.Same(PrefabManager.Instance.GetPrefab(Vehicles[i]), entry);
            Piece piece = entry.GetComponent<Piece>();
            Assert.Equal(DisplayNames[i], piece.m_name);
            Assert.Equal(64, piece.m_icon.texture.width);
            Assert.Null(piece.m_craftingStation);
            // Every requirement must point at ObjectDB's own item prefab, not a copy.
            Assert.All(piece.m_resources, r => Assert.Same(ObjectDB.instance.GetItemPrefab(r.m_resItem.gameObject.name), r.m_resItem.gameObject));
        }

        Assert.Equal("FineWood x80, Iron x30, FloatingYellowOrb x10, Coins x2500", Costs(PrefabManager.Instance.GetPrefab("Calsafen_AirShipTwo").GetComponent<Piece>().m_resources));
    }

    [Fact]
    public void AnotherObjectDBAwakeKeepsOneEntryPerVehicleAndSkipsAnUnknownItemWithAWarning()
    {
        var holder = new GameObject("IronlessObjectDB");
        // Kept inactive until the trimmed item list is set, so this ObjectDB runs Awake only at
        // SetActive(true).
        holder.SetActive(false);
        ObjectDB db = holder.AddComponent<ObjectDB>();
        db.m_items = ObjectDB.instance.m_items.Where(item => item.name != "Iron").ToList();
        _world.Log.Clear();
        try
        {
            holder.SetActive(true);

            Assert.All(Vehicles, name => Assert.Single(HammerTable(db).m_pieces, p => p != null && p.name == name));
            // Without Iron in this ObjectDB, the shared prefab's costs lose the Iron entry and a
            // warning names the missing item.
            Assert.Equal("FineWood x80, FloatingYellowOrb x10, Coins x2500", Costs(PrefabManager.Instance.GetPrefab("Calsafen_AirShipTwo").GetComponent<Piece>().m_resources));
            Assert.Contains(_world.Log, line => line.StartsWith("Warning|") && line.EndsWith("requirement missing prefab='Calsafen_AirShipTwo' item='Iron'."));
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(holder);
            // The trimmed ObjectDB changed the shared prefabs, so the world is started again.
            _world.StartWorld();
        }
    }

    [Fact]
    public void PlacedVehicleGetsAPersistentRootViewAsItsPiecesView()
    {
        // Even from a template whose view is not persistent, the placed vehicle's root view is.
        ZNetView template = ZNetScene.instance.GetPrefab(Broom).GetComponent<ZNetView>();
        // Makes the template non-persistent and Solid, so the assertions show that placing resets
        // both; finally puts the template back.
        template.m_persistent = false;
        template.m_type = ZDO.ObjectType.Solid;
        GameObject placed = null;
        try
        {
            placed = _world.Place(Broom, new Vector3(400f, 0f, 0f));

            ZNetView view = placed.GetComponent<ZNetView>();
            Assert.True(view.m_persistent);
            Assert.Equal(ZDO.ObjectType.Default, view.m_type);
            // The Piece's private m_nview must be this same root view.
            Assert.Same(view, WorldFixture.GetField<ZNetView>(placed.GetComponent<Piece>(), "m_nview"));
        }
        finally
        {
            template.m_persistent = true;
            template.m_type = ZDO.ObjectType.Default;
            UnityEngine.Object.DestroyImmediate(placed);
        }
    }

    [Fact]
    public void PieceAwakeTakesOnlyTheRootViewAndWithoutOneLogsInvalidBuildPathAndLeavesTheVehicle()
    {
        // Vehicle instances built by hand, without the registry's components: only the postfix acts on them.
        static (GameObject Vehicle, ZNetView View, Piece Piece) Wake(string childPath)
        {
            // The "(Clone)" suffix is expected to be dropped from the prefab name in the error
            // log.
            var vehicle = new GameObject("Calsafen_AirShipThree(Clone)");
            vehicle.transform.position = new Vector3(400f, 0f, 10f);
            // Kept inactive while components are added, so Piece.Awake runs only at
            // SetActive(true), after the view exists.
            vehicle.SetActive(false);
            GameObject holder = vehicle;
            if (childPath != null)
            {
                holder = new GameObject(childPath);
                holder.transform.SetParent(vehicle.transform);
            }

            ZNetView view = holder.AddComponent<ZNetView>();
            view.m_type = ZDO.ObjectType.Solid;
            Piece piece = vehicle.AddComponent<Piece>();
            vehicle.SetActive(true);
            return (vehicle, view, piece);
        }

        _world.Log.Clear();
        var rooted = Wake(null);
        // Here the only view sits on a "Deck" child: the vehicle has no root view, so the Piece
        // gets none and the child view keeps its settings.
        var deckOnly = Wake("Deck");
        try
        {
            Assert.True(rooted.View.m_persistent && rooted.View.m_type == ZDO.ObjectType.Default);
            Assert.Same(rooted.View, WorldFixture.GetField<ZNetView>(rooted.Piece, "m_nview"));
            // Exactly one error is logged, and it comes from the deck-only vehicle.
            string error = Assert.Single(_world.Log, line => line.StartsWith("Error|", StringComparison.Ordinal));
            Assert.StartsWith("Error|Unity|[CalsafenAirships] INVALID VEHICLE BUILD PATH - missing root ZNetView root='Calsafen_AirShipThree(Clone)' prefab='Calsafen_AirShipThree'", error);
            Assert.Null(deckOnly.Vehicle.GetComponent<ZNetView>());
            Assert.Null(WorldFixture.GetField<ZNetView>(deckOnly.Piece, "m_nview"));
            Assert.True(!deckOnly.View.m_persistent && deckOnly.View.m_type == ZDO.ObjectType.Solid);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(rooted.Vehicle);
            UnityEngine.Object.DestroyImmediate(deckOnly.Vehicle);
        }
    }

    [Fact]
    public void CoreItemsHaveTheirTextsAndOnlyTheAncientCoreRecipeWithoutBmmItemsAtTheWorkbench()
    {
        ObjectDB db = ObjectDB.instance;
        string[] cores = { "FloatingYellowOrb", "FloatingGreenOrb", "FloatingBlueOrb", "FloatingRedOrb" };
        var shared = cores.Select(core => db.GetItemPrefab(core).GetComponent<ItemDrop>().m_itemData.m_shared).ToList();
        Assert.Equal(new[] { "Ancient Core", "Warpstone Core", "Mithril Core", "Meteorite Core" }, shared.Select(s => s.m_name));
        // All four descriptions must be longer than 40 characters and different from one another.
        Assert.Equal(4, shared.Select(s => s.m_description).Where(d => d.Length > 40).Distinct().Count());

        // With default settings, only the Ancient Core has a recipe, made at a level 1 workbench.
        Recipe recipe = Assert.Single(db.m_recipes, r => r.name.StartsWith("Recipe_Floating", StringComparison.Ordinal));
        Assert.Equal("Recipe_FloatingYellowOrb", recipe.name);
        Assert.True(recipe.m_enabled);
        Assert.Same(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>(), recipe.m_craftingStation);
        Assert.Equal(1, recipe.m_minStationLevel);
        Assert.Equal("SurtlingCore x1, Resin x10, Coins x100", Costs(recipe.m_resources));
    }

    [Fact]
    public void CoreRecipesFollowTheirSettingAndABmmRecipeStaysOnlyWhileItsItemIsInObjectDBOrPrefabManager()
    {
        var harmony = new Harmony("tests.airships.bmm");
        GameObject warpstone = Item("BMM_WarpstoneCoins");
        s_objectDbItem = Item("BMM_MithrilCoins");
        try
        {
            // With core recipes switched off, the Green (Warpstone) and Blue (Mithril) recipes are
            // expected only because the two BMM items exist; Red (Meteorite) gets none though its
            // item stays, and all kept recipes are disabled.
            _world.Reload(("Airships", "EnableCoreRecipes", "false"));
            // Another mod's items: one added through Jotunn's PrefabManager, one put into ObjectDB by its own patch.
            PrefabManager.Instance.AddPrefab(warpstone);
            // Patched before StartWorld, so the postfix runs in the new world's ObjectDB.Awake.
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(AirshipRegistrationTests), nameof(AddObjectDbItem)));
            _world.StartWorld();

            List<Recipe> recipes = ObjectDB.instance.m_recipes.Where(r => r.name.StartsWith("Recipe_Floating", StringComparison.Ordinal)).ToList();
            Assert.Equal(new[] { "Recipe_FloatingBlueOrb", "Recipe_FloatingGreenOrb", "Recipe_FloatingYellowOrb" }, recipes.Select(r => r.name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.All(recipes, r => Assert.False(r.m_enabled));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("FloatingRedOrb"));
        }
        finally
        {
            // The patch is removed and the world restored before the two items are destroyed.
            harmony.UnpatchAll(harmony.Id);
            _world.Restore();
            UnityEngine.Object.DestroyImmediate(warpstone);
            UnityEngine.Object.DestroyImmediate(s_objectDbItem);
        }
    }

    [Fact]
    public void CompatibilityAssemblyIsLoadedOnceSoTheBundleScriptsResolve()
    {
        static void AssertScriptsResolve()
        {
            // Exactly one AirShipPlus assembly must be loaded; Unity returns null for a missing
            // script, so no component may be null.
            Assert.Single(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "AirShipPlus");
            foreach (string name in Vehicles)
            {
                Component[] components = PrefabManager.Instance.GetPrefab(name).GetComponentsInChildren<Component>(true);
                Assert.DoesNotContain(components, c => c == null);
                Assert.Contains(components, c => c.GetType().FullName == "AirShipsPlus.Airship" && c.GetType().Assembly.GetName().Name == "AirShipPlus");
            }
        }

        AssertScriptsResolve();
        try
        {
            // As a fresh plug-in finds it: the flag unset, an assembly named AirShipPlus already loaded.
            WorldFixture.SetField(typeof(CalsafenAirshipAssetLoader), "_compatibilityAssemblyLoaded", false);
            _world.Reload();

            AssertScriptsResolve();
            // The reload sets the flag again and still loads no second assembly.
            Assert.True(WorldFixture.GetField<bool>(typeof(CalsafenAirshipAssetLoader), "_compatibilityAssemblyLoaded"));
        }
        finally
        {
            _world.Restore();
        }
    }

    [Fact]
    public void AirshipsOffRegistersNothingAndASecondRegisterDestroysItsDuplicatesUncounted()
    {
        try
        {
            // Debug logs are switched on for the registration count lines asserted further down.
            _world.Reload(("Airships", "Enabled", "false"), ("Debug", "EnableAirshipDebugLogs", "true"));

            Assert.DoesNotContain(ZNetScene.instance.m_prefabs, p => p != null && (Vehicles.Contains(p.name) || p.name.StartsWith("DS_", StringComparison.Ordinal) || p.name.StartsWith("Floating", StringComparison.Ordinal)));
            Assert.Null(ObjectDB.instance.GetItemPrefab("FloatingYellowOrb"));
            Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.name.StartsWith("Recipe_Floating", StringComparison.Ordinal));

            // Switched on afterwards, a registry registers each name once; with ObjectDB up the Hammer gets it at once.
            _world.Plugin.Config.Bind("Airships", "Enabled", true).Value = true;
            // A fresh registry, created after the setting was switched on.
            var registry = new CalsafenAirshipRegistry(_world.Plugin);
            registry.Register();
            GameObject first = PrefabManager.Instance.GetPrefab("Calsafen_AirShipOne");
            Assert.Same(first, Assert.Single(HammerTable(ObjectDB.instance).m_pieces, p => p != null && p.name == "Calsafen_AirShipOne"));
            // Counts the copies before the second Register and clears the log, so only that call's
            // output is checked.
            int copies = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Count(go => go.name == "Calsafen_AirShipOne");
            _world.Log.Clear();

            registry.Register();

            Assert.Same(first, PrefabManager.Instance.GetPrefab("Calsafen_AirShipOne"));
            // The count is unchanged and the prefab is the same object, so the second Register
            // destroyed its duplicates; its log still reports 4/4 registered.
            Assert.Equal(copies, UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Count(go => go.name == "Calsafen_AirShipOne"));
            Assert.Contains(_world.Log, line => line.EndsWith("[CalsafenAirships] Registered vehicles: 4/4"));
            Assert.Contains(_world.Log, line => line.EndsWith("[CalsafenAirships] Registered destruction prefabs: 4/4"));
        }
        finally
        {
            _world.Restore();
        }
    }
}
