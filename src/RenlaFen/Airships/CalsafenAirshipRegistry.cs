/*
 * Loads airship vehicle prefabs, core items and destruction prefabs from an asset bundle and
 * registers them with Jotunn, unless the enabled setting is off. Each vehicle is cloned from its
 * bundle prefab and stripped of Floating, ImpactEffect, Container, WearNTear, ItemDrop,
 * creature-level and ZSyncTransform components. The clone then gets a persistent ZNetView and a
 * Rigidbody, plus pilot, fuel, bootstrap and persistence components, before it is added to
 * PrefabManager and a Hammer build path. Cores become Workbench CustomItems; recipes needing
 * "BMM_" items are kept and rechecked on Jotunn's item and prefab events, and dropped if those
 * items cannot be found. Destruction prefabs are cloned and registered under their bundle names,
 * and a shared name set stops any prefab name from being added twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenlaFen.Airships;

public sealed class CalsafenAirshipRegistry
{
    /// <summary>
    /// AssetPath locates the prefab in the bundle and SourceName is the GameObject name it is
    /// expected to have, which is only compared in a log. ExposedName becomes the clone's prefab
    /// name and is the key for fuel capacity, recipe settings, requirements, mass and icon colour.
    /// </summary>
    private readonly struct VehicleSpec
    {
        public VehicleSpec(string assetPath, string sourceName, string exposedName, string displayName)
        {
            AssetPath = assetPath;
            SourceName = sourceName;
            ExposedName = exposedName;
            DisplayName = displayName;
        }

        public string AssetPath { get; }
        public string SourceName { get; }
        public string ExposedName { get; }
        public string DisplayName { get; }
    }

    /// <summary>
    /// Describes a core item: SourceName selects its description and requirements, and DisplayName
    /// becomes the item's shown name.
    /// </summary>
    private readonly struct AssetSpec
    {
        public AssetSpec(string assetPath, string sourceName, string displayName)
        {
            AssetPath = assetPath;
            SourceName = sourceName;
            DisplayName = displayName;
        }

        public string AssetPath { get; }
        public string SourceName { get; }
        public string DisplayName { get; }
    }

    /// <summary>
    /// Order here is the registration order; the broom entry's ExposedName is matched literally
    /// elsewhere for mass and icon colour.
    /// </summary>
    private static readonly VehicleSpec[] Vehicles =
    {
        new("assets/ralberio/airshipplus/airship 01/airshipone.prefab", "AirShipOne", "Calsafen_AirShipOne", "Calsafen Balloon"),
        new("assets/ralberio/airshipplus/airship 02/airshiptwo.prefab", "AirShipTwo", "Calsafen_AirShipTwo", "Calsafen Airship"),
        new("assets/ralberio/airshipplus/airship 03/airshipthree.prefab", "AirShipThree", "Calsafen_AirShipThree", "Calsafen Sky Caravel"),
        new("assets/ralberio/airshipplus/vassouramágica/magicbroom.prefab", "MagicBroom", "Calsafen_MagicBroom", "Calsafen Runebroom")
    };

    /// <summary>
    /// Only the yellow orb's requirements lack "BMM_" items, so the other three recipes are the
    /// ones tracked for later checks.
    /// </summary>
    private static readonly AssetSpec[] Cores =
    {
        new("assets/ralberio/airshipplus/magicalorbs/floatingyelloworb.prefab", "FloatingYellowOrb", "Ancient Core"),
        new("assets/ralberio/airshipplus/magicalorbs/floatinggreenorb.prefab", "FloatingGreenOrb", "Warpstone Core"),
        new("assets/ralberio/airshipplus/magicalorbs/floatingblueorb.prefab", "FloatingBlueOrb", "Mithril Core"),
        new("assets/ralberio/airshipplus/magicalorbs/floatingredorb.prefab", "FloatingRedOrb", "Meteorite Core")
    };

    /// <summary>
    /// Bundle paths of prefabs registered as-is, apart from a name reset, with no component
    /// changes.
    /// </summary>
    private static readonly string[] DestructionAssets =
    {
        "assets/ralberio/airshipplus/airship 01/ds_airshipone.prefab",
        "assets/ralberio/airshipplus/airship 02/ds_airshiptwo.prefab",
        "assets/ralberio/airshipplus/airship 03/ds_airshipthree.prefab",
        "assets/ralberio/airshipplus/vassouramágica/ds_magicbroom.prefab"
    };

    private readonly ManualLogSource _log;
    private readonly CalsafenAirshipConfigHolder _config;
    private readonly CalsafenAirshipAssetLoader _loader = new();
    /// <summary>
    /// Names already handed to PrefabManager, compared ordinally so case matters; RegisterPrefab
    /// consults it to reject duplicates.
    /// </summary>
    private readonly HashSet<string> _registered = new(StringComparer.Ordinal);
    /// <summary>
    /// Core recipes still waiting for their "BMM_" requirements to be confirmed; entries leave the
    /// list once their recipe is removed.
    /// </summary>
    private readonly List<(CustomRecipe Recipe, RequirementConfig[] Requirements)> _optionalCoreRecipes = new();
    /// <summary>
    /// Success counters, reported against the array lengths at the end of Register.
    /// </summary>
    private int _registeredVehicles;
    private int _registeredCores;
    private int _registeredDestruction;

    /// <summary>
    /// The config holder is built here and passed to the bootstrap type's shared setup before any
    /// vehicle exists, so it is in place when Register runs.
    /// </summary>
    public CalsafenAirshipRegistry(RenlaFenPlugin plugin)
    {
        _log = plugin.AirshipLog;
        _config = new CalsafenAirshipConfigHolder(plugin.Config);
        CalsafenAirshipRuntimeBootstrap.ConfigureShared(_config);
    }

    public void Register()
    {
        // When disabled nothing is loaded and no event handlers are attached.
        if (!_config.Enabled.Value)
        {
            CalsafenAirshipDebug.LogInfo(_log, "[CalsafenAirships] Disabled by config.");
            return;
        }

        // One exception anywhere stops all later steps; counts and prefabs registered before it
        // stay as they are.
        try
        {
            _loader.LogGameObjectAssets(_log);
            foreach (var vehicle in Vehicles) RegisterVehicle(vehicle);
            foreach (var core in Cores) RegisterItem(core);
            // The same check is attached to two events, so it may run more than once; entries
            // already removed are skipped on later runs.
            ItemManager.OnItemsRegisteredFejd += ValidateOptionalCoreRecipes;
            PrefabManager.OnPrefabsRegistered += ValidateOptionalCoreRecipes;
            // Destruction prefabs are counted only when RegisterPrefab accepts the name.
            foreach (var asset in DestructionAssets)
                if (RegisterRawPrefab(asset)) _registeredDestruction++;

            CalsafenAirshipDebug.LogInfo(_log, $"[CalsafenAirships] Registered vehicles: {_registeredVehicles}/{Vehicles.Length}");
            CalsafenAirshipDebug.LogInfo(_log, $"[CalsafenAirships] Registered core items: {_registeredCores}/{Cores.Length}");
            CalsafenAirshipDebug.LogInfo(_log, "[CalsafenAirships] Registered item drops: 0/3 (ItemDrop_AirShipOne/Two/Three intentionally excluded from V1).");
            CalsafenAirshipDebug.LogInfo(_log, $"[CalsafenAirships] Registered destruction prefabs: {_registeredDestruction}/{DestructionAssets.Length}");
            CalsafenAirshipDebug.LogInfo(_log, "[CalsafenAirships] Vehicles registered as spawnable prefabs only; not craftable yet.");
        }
        catch (Exception e)
        {
            _log.LogError($"[CalsafenAirships] Registration failed: {e}");
        }
    }

    /// <summary>
    /// Builds a runtime-ready vehicle from the bundle prefab; stripping runs before the network,
    /// physics and custom components are added, and activation happens just before registration.
    /// </summary>
    private void RegisterVehicle(VehicleSpec spec)
    {
        var source = _loader.LoadPrefab(spec.AssetPath);
        // Only logs what the source holds; a name mismatch or missing component does not stop
        // registration.
        VerifyVehicleSource(source, spec);
        // The source is deactivated before cloning so the clone starts inactive and its components
        // do not wake, then the source's own active state is restored.
        var wasActive = source.activeSelf;
        source.SetActive(false);
        var vehicle = UnityEngine.Object.Instantiate(source);
        source.SetActive(wasActive);
        // Instantiate would name the clone "...(Clone)"; the exposed name is what PrefabManager
        // and the name set see.
        vehicle.name = spec.ExposedName;
        vehicle.SetActive(false);

        // The true argument includes inactive children, so every Floating component in the
        // hierarchy goes, not just enabled ones.
        foreach (var floating in vehicle.GetComponentsInChildren<Floating>(true))
            UnityEngine.Object.DestroyImmediate(floating);

        InspectAndRemoveImpactEffects(vehicle, spec.ExposedName);
        InspectAndRemoveContainers(vehicle, spec.ExposedName);
        InspectAndRemoveWearNTear(vehicle, spec.ExposedName);
        RemoveVehicleOnlyItemAndCreatureComponents(vehicle, spec.ExposedName);
        // The count is taken from the array found before destruction, so it reports how many were
        // present.
        var zSyncTransformCount = RemoveAllZSyncTransforms(vehicle);
        CalsafenAirshipDebug.LogInfo(_log, $"[CalsafenAirships] Removed ZSyncTransform count={zSyncTransformCount} vehicle={spec.ExposedName}");

        // Reuses the root's ZNetView or adds one; the loop below then marks every ZNetView in the
        // tree, root included again, as persistent with the default object type.
        var znet = vehicle.GetComponent<ZNetView>() ?? vehicle.AddComponent<ZNetView>();
        znet.m_persistent = true;
        znet.m_type = ZDO.ObjectType.Default;
        foreach (var child in vehicle.GetComponentsInChildren<ZNetView>(true))
        {
            child.m_persistent = true;
            child.m_type = ZDO.ObjectType.Default;
        }

        // Mass is 40 for "Calsafen_MagicBroom" and 600 for every other vehicle; interpolation
        // smooths the rendered motion between physics steps.
        var rb = vehicle.GetComponent<Rigidbody>() ?? vehicle.AddComponent<Rigidbody>();
        rb.mass = spec.ExposedName == "Calsafen_MagicBroom" ? 40f : 600f;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        ConfigureVehiclePresentation(vehicle, spec.DisplayName);

        // A box collider is added only when the whole hierarchy, inactive parts included, has no
        // collider at all.
        if (vehicle.GetComponentsInChildren<Collider>(true).Length == 0)
        {
            AddSelectionCollider(vehicle);
        }

        // The fuel system is configured with the pilot first, then the pilot with the fuel system,
        // and the bootstrap with both, so each holds references to the others before activation.
        var pilot = vehicle.AddComponent<CalsafenAirshipControlsPilot>();
        var fuel = vehicle.AddComponent<CalsafenAirshipFuelSystem>();
        var bootstrap = vehicle.AddComponent<CalsafenAirshipRuntimeBootstrap>();
        var persistence = vehicle.AddComponent<CalsafenAirshipPersistence>();
        fuel.Configure(_config, pilot, _config.FuelCapacity(spec.ExposedName), _log);
        pilot.Configure(fuel);
        bootstrap.Configure(_config, pilot, fuel);
        vehicle.SetActive(true);
        // This flag only picks which log line is written; the build piece is registered either
        // way.
        var recipeEnabled = _config.IsVehicleRecipeEnabled(spec.ExposedName);
        // A duplicate name makes RegisterPrefab destroy the clone and return false, which skips
        // the build piece and the counter.
        var registeredVehicle = RegisterPrefab(vehicle);
        if (registeredVehicle)
        {
            RegisterVehicleBuildPiece(vehicle, spec);
        }

        if (registeredVehicle) _registeredVehicles++;

        LogRegisteredVehicle(spec, vehicle, registeredVehicle);
        CalsafenAirshipDebug.LogInfo(_log, recipeEnabled
            ? $"[CalsafenAirships] Vehicle direct Hammer build recipe enabled '{spec.DisplayName}' ({spec.ExposedName})."
            : $"[CalsafenAirships] Vehicle direct Hammer build path forced for persistence '{spec.DisplayName}' ({spec.ExposedName}); config recipe flag is disabled.");
    }

    /// <summary>
    /// Counts a core only when its CustomItem was accepted by ItemManager.
    /// </summary>
    private void RegisterItem(AssetSpec spec)
    {
        if (RegisterCoreItemRecipe(spec))
        {
            _registeredCores++;
            CalsafenAirshipDebug.LogInfo(_log, $"[CalsafenAirships] Registered Jotunn item '{spec.SourceName}' from AssetBundle as '{spec.DisplayName}'.");
        }
    }

    /// <summary>
    /// Builds a Workbench level 1 recipe giving one item; the config setting decides whether the
    /// recipe is enabled, and the item is added regardless.
    /// </summary>
    private bool RegisterCoreItemRecipe(AssetSpec spec)
    {
        var config = new ItemConfig
        {
            Name = spec.DisplayName,
            Description = CoreDescription(spec.SourceName),
            Amount = 1,
            Enabled = _config.EnableCoreRecipes.Value,
            CraftingStation = "Workbench",
            MinStationLevel = 1,
            Requirements = CoreRequirements(spec.SourceName)
        };
        // fixReference asks Jotunn to resolve the prefab's references to game assets.
        var customItem = new CustomItem(_loader.Bundle, spec.AssetPath, fixReference: true, config);
        if (ItemManager.Instance.AddItem(customItem))
        {
            // Only recipes with at least one "BMM_" requirement are queued, e.g. Warpstone Core
            // with BMM_WarpstoneCoins x20; Ancient Core is never queued.
            if (customItem.Recipe is not null
                && config.Requirements!.Any(requirement => requirement.Item.StartsWith("BMM_", StringComparison.Ordinal)))
            {
                _optionalCoreRecipes.Add((customItem.Recipe, config.Requirements!));
            }

            CalsafenAirshipDebug.LogInfo(_log,
                $"[CalsafenAirships] Core recipe '{spec.DisplayName}': {DescribeRequirements(config.Requirements!)}");
            return true;
        }

        _log.LogWarning($"[CalsafenAirships] Jotunn CustomItem registration failed for '{spec.SourceName}'.");
        return false;
    }

    /// <summary>
    /// Removes queued recipes whose "BMM_" items do not exist as game items, and keeps those whose
    /// items were found.
    /// </summary>
    private void ValidateOptionalCoreRecipes()
    {
        // Runs only once the game's ObjectDB exists; earlier calls return and leave the queue
        // untouched.
        if (ObjectDB.instance == null)
        {
            return;
        }

        // Iterates a copy so entries can be removed from the list inside the loop.
        foreach (var optionalRecipe in _optionalCoreRecipes.ToArray())
        {
            // A requirement counts as missing only when ObjectDB has no item prefab of that name
            // and PrefabManager either lacks the prefab or its prefab has no ItemDrop.
            var unavailable = optionalRecipe.Requirements
                .Where(requirement => requirement.Item.StartsWith("BMM_", StringComparison.Ordinal))
                .Where(requirement => ObjectDB.instance.GetItemPrefab(requirement.Item) == null
                    && PrefabManager.Instance.GetPrefab(requirement.Item)
                        ?.GetComponent<ItemDrop>() == null)
                .Select(requirement => requirement.Item)
                .ToArray();
            if (unavailable.Length == 0)
            {
                continue;
            }

            // Removing the recipe and the queue entry together means a later event call will not
            // try this recipe again.
            ItemManager.Instance.RemoveRecipe(optionalRecipe.Recipe);
            _optionalCoreRecipes.Remove(optionalRecipe);
            CalsafenAirshipDebug.LogInfo(_log,
                $"[CalsafenAirships] Optional recipe '{optionalRecipe.Recipe.Recipe.name}' unavailable: {string.Join(", ", unavailable)}.");
        }
    }

    /// <summary>
    /// Reuses or adds a Piece, names it, gives it a generated icon if it has none, then hands the
    /// vehicle and its requirements to the Hammer build path; the result is always true.
    /// </summary>
    private bool RegisterVehicleBuildPiece(GameObject vehicle, VehicleSpec spec)
    {
        var piece = vehicle.GetComponent<Piece>() ?? vehicle.AddComponent<Piece>();
        piece.m_name = spec.DisplayName;
        piece.m_description = spec.DisplayName;
        if (piece.m_icon == null)
        {
            piece.m_icon = CreateFallbackIcon(spec.ExposedName);
        }

        // Unknown names get an empty requirement array.
        var requirements = VehicleRequirements(spec.ExposedName);
        CalsafenAirshipHammerBuildPath.Register(vehicle, spec.ExposedName, spec.DisplayName, requirements, _log);
        CalsafenAirshipDebug.LogInfo(_log,
            $"[CalsafenAirships] Airship direct Hammer recipe '{spec.DisplayName}': {DescribeRequirements(requirements)}");
        return true;
    }

    /// <summary>
    /// The asset is instantiated so that the bundle's prefab is never modified. The clone is made
    /// inactive, as in RegisterVehicle, and activated once PrefabManager holds it, so its
    /// components do not wake on the template.
    /// </summary>
    private bool RegisterRawPrefab(string assetPath)
    {
        // The name is reset from the clone back to the source's, so the registered prefab keeps
        // its bundle name, e.g. "ds_airshipone"-style names.
        var source = _loader.LoadPrefab(assetPath);
        var wasActive = source.activeSelf;
        source.SetActive(false);
        var prefab = UnityEngine.Object.Instantiate(source);
        source.SetActive(wasActive);
        prefab.name = source.name;
        if (!RegisterPrefab(prefab))
            return false;
        // The clone ends in the source's original active state, which is inactive if the source
        // was.
        prefab.SetActive(wasActive);
        return true;
    }

    /// <summary>
    /// Rejects a name already in the set and destroys the rejected object, so a duplicate never
    /// reaches PrefabManager.
    /// </summary>
    private bool RegisterPrefab(GameObject prefab)
    {
        if (!_registered.Add(prefab.name))
        {
            UnityEngine.Object.DestroyImmediate(prefab);
            return false;
        }

        // The template is moved far below the world and kept across scene loads.
        prefab.transform.position = new Vector3(0f, -10000f, 0f);
        UnityEngine.Object.DontDestroyOnLoad(prefab);
        PrefabManager.Instance.AddPrefab(prefab);
        return true;
    }

    /// <summary>
    /// Destroys every ZSyncTransform in the tree, inactive ones included, and returns how many
    /// there were.
    /// </summary>
    private static int RemoveAllZSyncTransforms(GameObject vehicle)
    {
        var components = vehicle.GetComponentsInChildren<ZSyncTransform>(true);
        foreach (var zSync in components)
            UnityEngine.Object.DestroyImmediate(zSync);

        return components.Length;
    }

    /// <summary>
    /// Diagnostic only; each flag checks the whole hierarchy including inactive children.
    /// </summary>
    private void VerifyVehicleSource(GameObject source, VehicleSpec spec)
    {
        var hasZNetView = source.GetComponentInChildren<ZNetView>(true) != null;
        var hasPiece = source.GetComponentInChildren<Piece>(true) != null;
        var hasItemDrop = source.GetComponentInChildren<ItemDrop>(true) != null;
        var hasWearNTear = source.GetComponentInChildren<WearNTear>(true) != null;
        var hasRigidbody = source.GetComponentInChildren<Rigidbody>(true) != null;
        var nameMatches = source.name == spec.SourceName;
        CalsafenAirshipDebug.LogInfo(_log,
            $"[CalsafenAirships] Vehicle asset='{spec.AssetPath}' GameObject='{source.name}' expected='{spec.SourceName}' nameMatch={nameMatches} ZNetView={hasZNetView} Piece={hasPiece} ItemDrop={hasItemDrop} WearNTear={hasWearNTear} Rigidbody={hasRigidbody}");
    }

    /// <summary>
    /// Only touches a Piece already on the root; RegisterVehicleBuildPiece later adds one if
    /// missing.
    /// </summary>
    private static void ConfigureVehiclePresentation(GameObject vehicle, string displayName)
    {
        var piece = vehicle.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_name = displayName;
            piece.m_description = displayName;
        }
    }

    private void LogRegisteredVehicle(VehicleSpec spec, GameObject vehicle, bool registered)
    {
        var znet = vehicle.GetComponent<ZNetView>();
        // Reports whether the template's ZNetView currently has a valid ZDO.
        var hasValidZdo = znet != null
            && znet.IsValid()
            && znet.GetZDO() is not null;
        CalsafenAirshipDebug.LogInfo(_log,
            $"[CalsafenAirships] Vehicle validation assetFound=true registered={registered} registeredName='{vehicle.name}' " +
            $"ZNetView={vehicle.GetComponent<ZNetView>() != null} " +
            $"ZSyncTransform={vehicle.GetComponent<ZSyncTransform>() != null} " +
            $"Rigidbody={vehicle.GetComponent<Rigidbody>() != null} " +
            $"Floating={vehicle.GetComponentInChildren<Floating>(true) != null} " +
            $"Piece={vehicle.GetComponentInChildren<Piece>(true) != null} " +
            $"WearNTear={vehicle.GetComponentInChildren<WearNTear>(true) != null} " +
            $"Container={vehicle.GetComponentInChildren<Container>(true) != null} " +
            $"CalsafenAirshipFuelSystem={vehicle.GetComponent<CalsafenAirshipFuelSystem>() != null} " +
            $"CalsafenAirshipControlsPilot={vehicle.GetComponent<CalsafenAirshipControlsPilot>() != null} " +
            $"CalsafenAirshipRigidbody={vehicle.GetComponent<CalsafenAirshipRigidbody>() != null} " +
            $"RuntimeBootstrap={vehicle.GetComponent<CalsafenAirshipRuntimeBootstrap>() != null}");
        CalsafenAirshipDebug.LogInfo(_log,
            $"[CalsafenAirships] Persistence prefab={spec.ExposedName} persistent={znet != null && znet.m_persistent} hasZDO={hasValidZdo} fuel=registration-template pos={vehicle.transform.position}");
    }

    /// <summary>
    /// Each component's fields are logged before it is destroyed, since they cannot be read
    /// afterwards; removal happens on the clone only.
    /// </summary>
    private void InspectAndRemoveImpactEffects(GameObject vehicle, string registeredName)
    {
        var impactEffects = vehicle.GetComponentsInChildren<ImpactEffect>(true);
        if (impactEffects.Length == 0)
        {
            CalsafenAirshipDebug.LogInfo(_log, $"[CalsafenAirships] ImpactEffect scan vehicle='{registeredName}' found=0.");
            return;
        }

        foreach (var impactEffect in impactEffects)
        {
            var path = GetObjectPath(impactEffect.transform, vehicle.transform);
            var fields = DescribeInstanceFields(impactEffect);
            CalsafenAirshipDebug.LogInfo(_log,
                $"[CalsafenAirships] ImpactEffect vehicle='{registeredName}' path='{path}' enabled={impactEffect.enabled} fields={fields}");
            UnityEngine.Object.DestroyImmediate(impactEffect);
            CalsafenAirshipDebug.LogInfo(_log, $"[CalsafenAirships] Removed unsafe ImpactEffect vehicle='{registeredName}' path='{path}'.");
        }
    }

    private void InspectAndRemoveContainers(GameObject vehicle, string registeredName)
    {
        var containers = vehicle.GetComponentsInChildren<Container>(true);
        if (containers.Length == 0)
        {
            CalsafenAirshipDebug.LogInfo(_log, $"[CalsafenAirships] Container scan vehicle='{registeredName}' found=0.");
            return;
        }

        foreach (var container in containers)
        {
            var path = GetObjectPath(container.transform, vehicle.transform);
            // Each named field is read by reflection and shows "<field absent>" if the Container
            // type has no such field.
            var name = ReadInstanceField(container, "m_name");
            var width = ReadInstanceField(container, "m_width");
            var height = ReadInstanceField(container, "m_height");
            var inventory = ReadInstanceField(container, "m_inventory");
            var privateAccess = ReadInstanceField(container, "m_checkGuardStone");
            // Looks for a ZNetView on the container's object or any parent.
            var hasZNetView = container.GetComponent<ZNetView>() != null
                || container.GetComponentInParent<ZNetView>() != null;
            var fields = DescribeInstanceFields(container);
            CalsafenAirshipDebug.LogInfo(_log,
                $"[CalsafenAirships] Container vehicle='{registeredName}' path='{path}' enabled={container.enabled} " +
                $"m_name={name} m_width={width} m_height={height} inventory={inventory} hasZNetView={hasZNetView} " +
                $"privateAccess={privateAccess} fields={fields}");

            UnityEngine.Object.DestroyImmediate(container);
            CalsafenAirshipDebug.LogInfo(_log,
                $"[CalsafenAirships] Removed V1 cargo Container vehicle='{registeredName}' path='{path}'.");
        }
    }

    /// <summary>
    /// Logs and destroys every WearNTear in the clone, inactive ones included.
    /// </summary>
    private void InspectAndRemoveWearNTear(GameObject vehicle, string registeredName)
    {
        var wearNTearComponents = vehicle.GetComponentsInChildren<WearNTear>(true);
        if (wearNTearComponents.Length == 0)
        {
            CalsafenAirshipDebug.LogInfo(_log, $"[CalsafenAirships] WearNTear scan vehicle='{registeredName}' found=0.");
            return;
        }

        foreach (var wearNTear in wearNTearComponents)
        {
            var path = GetObjectPath(wearNTear.transform, vehicle.transform);
            var fields = DescribeInstanceFields(wearNTear);
            CalsafenAirshipDebug.LogInfo(_log,
                $"[CalsafenAirships] WearNTear vehicle='{registeredName}' path='{path}' enabled={wearNTear.enabled} fields={fields}");
            UnityEngine.Object.DestroyImmediate(wearNTear);
            CalsafenAirshipDebug.LogInfo(_log,
                $"[CalsafenAirships] Removed V1 unsafe WearNTear vehicle='{registeredName}' path='{path}'.");
        }
    }

    /// <summary>
    /// ItemDrops are removed first, so the later MonoBehaviour scan no longer sees them.
    /// </summary>
    private void RemoveVehicleOnlyItemAndCreatureComponents(GameObject vehicle, string registeredName)
    {
        foreach (var itemDrop in vehicle.GetComponentsInChildren<ItemDrop>(true))
        {
            var path = GetObjectPath(itemDrop.transform, vehicle.transform);
            CalsafenAirshipDebug.LogInfo(_log,
                $"[CalsafenAirships] Removed vehicle-only ItemDrop vehicle='{registeredName}' path='{path}' prefab='{itemDrop.gameObject.name}'.");
            UnityEngine.Object.DestroyImmediate(itemDrop);
        }

        // Matches by type name so these components are removed without referencing their types;
        // the match is a case-insensitive substring test on the full name.
        foreach (var behaviour in vehicle.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Entries that compare equal to null are skipped before their type is read.
            if (behaviour == null) continue;
            var typeName = behaviour.GetType().FullName ?? behaviour.GetType().Name;
            if (typeName.IndexOf("CreatureLevelControl", StringComparison.OrdinalIgnoreCase) < 0 &&
                typeName.IndexOf("OriginalItemData", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            var path = GetObjectPath(behaviour.transform, vehicle.transform);
            CalsafenAirshipDebug.LogInfo(_log,
                $"[CalsafenAirships] Removed creature-level component vehicle='{registeredName}' path='{path}' type='{typeName}'.");
            UnityEngine.Object.DestroyImmediate(behaviour);
        }
    }

    /// <summary>
    /// This returns the path from the root down, e.g. "Calsafen_AirShipOne/Hull/Seat". If the
    /// transform is not under root, the walk continues to the scene root.
    /// </summary>
    private static string GetObjectPath(Transform transform, Transform root)
    {
        // Names are collected from the leaf upward and then reversed.
        var names = new List<string>();
        Transform? current = transform;
        while (current != null)
        {
            names.Add(current.name);
            if (current == root) break;
            current = current.parent;
        }

        names.Reverse();
        return string.Join("/", names);
    }

    /// <summary>
    /// Produces "name=value" pairs for the runtime type's instance fields, joined with ", ".
    /// </summary>
    private static string DescribeInstanceFields(object instance)
    {
        var fields = new List<string>();
        // These binding flags return the type's own fields of any access level plus inherited
        // public ones; private fields of base classes are not returned.
        foreach (var field in instance.GetType().GetFields(
            System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic))
        {
            // A failing read is recorded as "<unreadable:ExceptionType>" so one bad field does not
            // stop the rest.
            try
            {
                fields.Add($"{field.Name}={DescribeValue(field.GetValue(instance))}");
            }
            catch (Exception e)
            {
                fields.Add($"{field.Name}=<unreadable:{e.GetType().Name}>");
            }
        }

        return string.Join(", ", fields);
    }

    /// <summary>
    /// Returns the formatted value of one field, or a marker string when the field is absent or
    /// cannot be read.
    /// </summary>
    private static string ReadInstanceField(object instance, string fieldName)
    {
        var field = instance.GetType().GetField(
            fieldName,
            System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic);
        if (field is null)
        {
            return "<field absent>";
        }

        try
        {
            return DescribeValue(field.GetValue(instance));
        }
        catch (Exception e)
        {
            return $"<unreadable:{e.GetType().Name}>";
        }
    }

    /// <summary>
    /// Formats a value for logs, recursing into collections.
    /// </summary>
    private static string DescribeValue(object? value)
    {
        if (value is null) return "null";
        // Unity overrides equality, so a destroyed object is a non-null reference that still
        // equals null; that case gets its own label.
        if (value is UnityEngine.Object unityObject)
            return unityObject == null ? "<destroyed Unity object>" : $"{unityObject.GetType().Name}('{unityObject.name}')";

        // Strings are excluded because they are enumerable; a list of two GameObjects named A and
        // B prints as "[GameObject('A'); GameObject('B')]".
        if (value is System.Collections.IEnumerable enumerable && value is not string)
        {
            var parts = new List<string>();
            foreach (var item in enumerable)
            {
                parts.Add(DescribeValue(item));
            }

            return $"[{string.Join("; ", parts)}]";
        }

        return value.ToString() ?? "<null string>";
    }

    /// <summary>
    /// Unknown prefab names fall back to a generic description.
    /// </summary>
    private static string CoreDescription(string prefabName) => prefabName switch
    {
        "FloatingYellowOrb" => "An ancient magical power core recovered from forgotten ruins. It stores stable primordial energy capable of powering advanced Calsafen technology.",
        "FloatingGreenOrb" => "A rare core infused with spatial and arcane energies. Used in advanced magical technologies and teleportation research.",
        "FloatingBlueOrb" => "A powerful energy core forged from enchanted Mithril. Known for exceptional stability and efficiency.",
        "FloatingRedOrb" => "An extremely rare core containing fragments of celestial matter. Holds immense power and is considered legendary technology.",
        _ => "A Calsafen airship core."
    };

    /// <summary>
    /// Keyed by the core's source prefab name; each entry goes through Requirements, e.g. Ancient
    /// Core needs SurtlingCore x1, Resin x10, Coins x100.
    /// </summary>
    private static RequirementConfig[] CoreRequirements(string prefabName) => prefabName switch
    {
        "FloatingYellowOrb" => Requirements(("SurtlingCore", 1), ("Resin", 10), ("Coins", 100)),
        "FloatingGreenOrb" => Requirements(("SurtlingCore", 2), ("BMM_WarpstoneCoins", 20), ("Coins", 250)),
        "FloatingBlueOrb" => Requirements(("SurtlingCore", 2), ("BMM_MithrilCoins", 20), ("Coins", 250)),
        "FloatingRedOrb" => Requirements(("SurtlingCore", 2), ("BMM_MeteoriteCoins", 20), ("Coins", 250)),
        _ => Array.Empty<RequirementConfig>()
    };

    /// <summary>
    /// Keyed by exposed vehicle name; every vehicle needs FloatingYellowOrb, the source name of the
    /// Ancient Core item.
    /// </summary>
    private static RequirementConfig[] VehicleRequirements(string prefabName) => prefabName switch
    {
        "Calsafen_AirShipOne" => Requirements(("FineWood", 40), ("Resin", 40), ("FloatingYellowOrb", 5), ("Coins", 1000)),
        "Calsafen_AirShipTwo" => Requirements(("FineWood", 80), ("Iron", 30), ("FloatingYellowOrb", 10), ("Coins", 2500)),
        "Calsafen_AirShipThree" => Requirements(("FineWood", 120), ("Silver", 30), ("FloatingYellowOrb", 15), ("Coins", 10000)),
        "Calsafen_MagicBroom" => Requirements(("FineWood", 20), ("Resin", 10), ("FloatingYellowOrb", 3), ("Coins", 1000)),
        _ => Array.Empty<RequirementConfig>()
    };

    /// <summary>
    /// Turns (item, amount) pairs into RequirementConfig entries with a per-level amount of 0 and
    /// the recover flag set to true.
    /// </summary>
    private static RequirementConfig[] Requirements(params (string Item, int Amount)[] requirements)
    {
        var result = new RequirementConfig[requirements.Length];
        for (var i = 0; i < requirements.Length; i++)
        {
            result[i] = new RequirementConfig(requirements[i].Item, requirements[i].Amount, 0, true);
        }

        return result;
    }

    /// <summary>
    /// Formats requirements as "Item xAmount" joined by ", ", e.g. "FineWood x40, Resin x40".
    /// </summary>
    private static string DescribeRequirements(IEnumerable<RequirementConfig> requirements) =>
        string.Join(", ", requirements.Select(r => $"{r.Item} x{r.Amount}"));

    /// <summary>
    /// Draws a 64×64 sprite from simple shapes tinted per vehicle, used only when the Piece has no
    /// icon.
    /// </summary>
    private static Sprite CreateFallbackIcon(string prefabName)
    {
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
        {
            name = $"{prefabName}_RecipeIconTexture",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        // Any name not listed, including "Calsafen_AirShipOne", uses the gold tone.
        var color = prefabName switch
        {
            "Calsafen_MagicBroom" => new Color32(128, 86, 42, 255),
            "Calsafen_AirShipThree" => new Color32(118, 152, 185, 255),
            "Calsafen_AirShipTwo" => new Color32(140, 108, 82, 255),
            _ => new Color32(202, 174, 91, 255)
        };
        // For the gold tone (202,174,91), shadow is (67,58,30) and highlight is (255,229,146),
        // since each channel +55 is capped at 255.
        var shadow = new Color32((byte)(color.r / 3), (byte)(color.g / 3), (byte)(color.b / 3), 255);
        var highlight = new Color32((byte)Mathf.Min(255, color.r + 55), (byte)Mathf.Min(255, color.g + 55), (byte)Mathf.Min(255, color.b + 55), 255);
        var pixels = new Color32[64 * 64];
        for (var x = 0; x < 64; x++)
        {
            for (var y = 0; y < 64; y++)
            {
                // The border is a 3-pixel frame; body covers x 33–45 and y 11–53, and basket
                // covers y 30–34 and x 13–47.
                var border = y < 3 || x < 3 || y >= 61 || x >= 61;
                var body = Mathf.Abs(x - 39) < 7 && y > 10 && y < 54;
                // An ellipse centred at x 22, y 32 with half-widths of about 13.8 in x and 19 in
                // y, drawn only for the first airship.
                var balloonOne = prefabName == "Calsafen_AirShipOne" && (y - 32) * (y - 32) / 360f + (x - 22) * (x - 22) / 190f <= 1f;
                var basket = Mathf.Abs(y - 32) < 3 && x > 12 && x < 48;
                var glider = prefabName == "Calsafen_MagicBroom" && Mathf.Abs(y - (13 + (x - 48) * 1.1f)) < 3f && x > 16 && x < 55;
                var crest = Mathf.Abs(y - 49) + Mathf.Abs(x - 15) < 6
                    || Mathf.Abs(y - 17) + Mathf.Abs(x - 18) < 5;
                // SetPixels32 reads the array row by row, so x*64+y makes x the row and y the
                // column.
                pixels[(x * 64) + y] = border ? highlight : shadow;
                if (balloonOne || body || basket || glider)
                {
                    pixels[(x * 64) + y] = color;
                }
                // Crest pixels are drawn last, over the fill and border, as two small diamonds.
                if (crest)
                {
                    pixels[(x * 64) + y] = new Color32(255, 231, 124, 255);
                }
            }
        }

        texture.SetPixels32(pixels);
        // No mipmaps are built, and the CPU-side copy is released because the pixels are never
        // read again.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        // Pivot is the centre and 64 pixels per unit make the sprite one unit wide.
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
        sprite.name = $"{prefabName}_RecipeIcon";
        UnityEngine.Object.DontDestroyOnLoad(texture);
        UnityEngine.Object.DontDestroyOnLoad(sprite);
        return sprite;
    }

    /// <summary>
    /// Sizes a box to fit every renderer in the hierarchy, or uses a fixed box when there are none.
    /// </summary>
    private static void AddSelectionCollider(GameObject target)
    {
        var renderers = target.GetComponentsInChildren<Renderer>(true);
        var selectionCollider = target.AddComponent<BoxCollider>();
        // With no renderers the box is 3×2×6 with its centre 1 unit up.
        if (renderers.Length == 0)
        {
            selectionCollider.center = new Vector3(0f, 1f, 0f);
            selectionCollider.size = new Vector3(3f, 2f, 6f);
            return;
        }

        // The renderer bounds are in world space and merged into one box covering all renderers.
        var bounds = renderers[0].bounds;
        for (var i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
        // The centre is converted to the root's local space; the size stays in world units and
        // gains 0.5 on each axis as padding.
        selectionCollider.center = target.transform.InverseTransformPoint(bounds.center);
        selectionCollider.size = bounds.size + Vector3.one * 0.5f;
    }
}
