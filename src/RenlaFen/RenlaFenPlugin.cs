/*
 * Registers decorative Valheim build pieces through BepInEx and Jotunn. There are two kinds:
 * dancer figures copied out of one prefab in an embedded AssetBundle, and three rune structures
 * assembled from vanilla building parts once the game's prefabs exist. Awake binds every config
 * entry first, because the static helpers read those entries, then starts the airship and parrot
 * registries, applies the Harmony patches and adds a console command before any asset work. Each
 * piece follows the same sequence: build an inactive root, attach the visual, prepare Piece,
 * ZNetView and a removal collider, park the template, hand it to Jotunn with scaled requirements,
 * then activate it. Placed pieces whose object name starts with "Calsafen_" are removed by the
 * console command and by a prefix on the player's piece removal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenlaFen;

/// <summary>
/// Declares the BepInEx plugin and makes Jotunn a hard dependency, so BepInEx loads Jotunn first
/// and PieceManager and CommandManager are available when Awake runs.
/// </summary>
[BepInPlugin(ModGuid, ModName, ModVersion)]
[BepInDependency(JotunnGuid)]
public sealed class RenlaFenPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Also the Harmony instance id, so UnpatchSelf in OnDestroy removes only the patches applied
    /// under this id.
    /// </summary>
    public const string ModGuid = "calsafen.assets";
    public const string ModName = "RenlaFen";
    public const string ModVersion = "420.101.20";
    public const string JotunnGuid = "com.jotunn.jotunn";

    /// <summary>
    /// Manifest resource name of the embedded AssetBundle; when it is absent,
    /// LoadEmbeddedDancerBundle throws and lists the resource names that do exist.
    /// </summary>
    private const string BundleResourceName = "RenlaFen.Resources.calsafen_dancers.bundle";
    /// <summary>
    /// Asset name tried first; the full asset path below is the second attempt in
    /// LoadWhoreHousePrefab.
    /// </summary>
    private const string WhoreHousePrefabName = "GlitnirWhoreHouse";
    private const string WhoreHousePrefabPath = "assets/ralberio/glitnirlocations/whorehouse/glitnirwhorehouse.prefab";

    /// <summary>
    /// Immutable description of one dancer: where its source object sits inside the bundle prefab,
    /// the name the build piece is registered and placed under, its text, and the group that
    /// selects both its enable switch and its recipe.
    /// </summary>
    private readonly struct DancerPrefabSpec
    {
        public DancerPrefabSpec(string sourcePath, string sourceName, string exposedPrefabName, string displayName, string description, DancerGroup group)
        {
            SourcePath = sourcePath;
            SourceName = sourceName;
            ExposedPrefabName = exposedPrefabName;
            DisplayName = displayName;
            Description = description;
            Group = group;
        }

        public string SourcePath { get; }
        public string SourceName { get; }
        public string ExposedPrefabName { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public DancerGroup Group { get; }
    }

    /// <summary>
    /// One recipe line before scaling. Recover is only a fallback, used while the Recover resources
    /// entry is still null; once Awake has bound that entry, its value replaces this one.
    /// </summary>
    private readonly struct RequirementSpec
    {
        public RequirementSpec(string item, int amount, bool recover)
        {
            Item = item;
            Amount = amount;
            Recover = recover;
        }

        public string Item { get; }
        public int Amount { get; }
        public bool Recover { get; }
    }

    /// <summary>
    /// One rune structure: its registered prefab name, its text, the layout CreateStructurePrefab
    /// builds, and a fixed recipe that is still scaled and filtered like the dancers' recipes.
    /// </summary>
    private readonly struct StructurePrefabSpec
    {
        public StructurePrefabSpec(string prefabName, string displayName, string description, StructureKind kind, RequirementSpec[] requirements)
        {
            PrefabName = prefabName;
            DisplayName = displayName;
            Description = description;
            Kind = kind;
            Requirements = requirements;
        }

        public string PrefabName { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public StructureKind Kind { get; }
        public RequirementSpec[] Requirements { get; }
    }

    /// <summary>
    /// Chooses which enable switch (IsGroupEnabled) and which configured recipe (GetRequirements) a
    /// dancer uses.
    /// </summary>
    private enum DancerGroup
    {
        Standing,
        Sitting,
        Laying
    }

    /// <summary>
    /// Selects both the layout in CreateStructurePrefab and the drawing in CreateStructureIcon.
    /// </summary>
    private enum StructureKind
    {
        Sigil,
        Monument,
        Totem
    }

    /// <summary>
    /// Shared by PatchAll in Awake and UnpatchSelf in OnDestroy.
    /// </summary>
    private static readonly Harmony Harmony = new(ModGuid);

    /// <summary>
    /// The array order is the registration order. Each exposed name also keys the description, the
    /// icon resource and the icon cache, and must keep the "Calsafen_" prefix for removal to recognise
    /// the piece.
    /// </summary>
    private static readonly DancerPrefabSpec[] DancerPrefabs =
    {
        Dancer("Interior/Decor_1Andar/Diane_Dancer", "Diane_Dancer", "Calsafen_DianeDancer", "Astrid Firebraid"),
        Dancer("Interior/Mulheres/Emily_Dancing", "Emily_Dancing", "Calsafen_EmilyDancer", "Freydis Goldhair"),
        Dancer("Interior/Mulheres/Freya_RedHair_Dancing", "Freya_RedHair_Dancing", "Calsafen_FreyaDancer", "Runa Moonveil"),
        Dancer("Interior/Mulheres/Martha_Dancing", "Martha_Dancing", "Calsafen_MarthaDancer", "Thyra Silkstep"),
        Dancer("Interior/Mulheres/ElficGirl_Blond_Dancer", "ElficGirl_Blond_Dancer", "Calsafen_BlondElfDancer", "Eira Silvermist"),
        Dancer("Interior/Mulheres/ElficGirl_RedHair_Dancer", "ElficGirl_RedHair_Dancer", "Calsafen_RedElfDancer", "Ylva Ravenhair"),
        Dancer("Interior/Mulheres/ElficGirl_Brunette_Dancer", "ElficGirl_Brunette_Dancer", "Calsafen_BrunetteElfDancer", "Solveig Honeywine"),
        Dancer("Interior/Mulheres/ElficGirl_Brunette_Idle", "ElficGirl_Brunette_Idle", "Calsafen_BrunetteIdle", "Ingrid Shadowstep"),
        Sitting("Interior/Mulheres/FreyaSentada01", "FreyaSentada01", "Calsafen_FreyaSitting01", "Runa Sitting I"),
        Sitting("Interior/Mulheres/FreyaSentada02", "FreyaSentada02", "Calsafen_FreyaSitting02", "Runa Sitting II"),
        Laying("Interior/Mulheres/FreyaDeitada01", "FreyaDeitada01", "Calsafen_FreyaLaying", "Runa Laying")
    };

    /// <summary>
    /// Registered by RegisterStructurePrefabs in array order. These names start with
    /// "piece_calsafen_", so IsCalsafenPiece does not match them, and neither the console command
    /// nor the removal prefix handles them.
    /// </summary>
    private static readonly StructurePrefabSpec[] StructurePrefabs =
    {
        new("piece_calsafen_sigil", "Calsafen Sigil", "A sacred Calsafen rune marker.", StructureKind.Sigil, new[]
        {
            new RequirementSpec("Stone", 60, true),
            new RequirementSpec("FineWood", 25, true),
            new RequirementSpec("SurtlingCore", 5, true),
            new RequirementSpec("Bronze", 5, true)
        }),
        new("piece_calsafen_monument", "Calsafen Monument", "A heavy stone monument bearing the Calsafen rune.", StructureKind.Monument, new[]
        {
            new RequirementSpec("Stone", 100, true),
            new RequirementSpec("BlackMarble", 30, true),
            new RequirementSpec("SurtlingCore", 8, true),
            new RequirementSpec("Bronze", 10, true)
        }),
        new("piece_calsafen_totem", "Calsafen Totem", "A small ritual marker for camps and gathering places.", StructureKind.Totem, new[]
        {
            new RequirementSpec("Wood", 30, true),
            new RequirementSpec("RoundLog", 10, true),
            new RequirementSpec("BoneFragments", 10, true),
            new RequirementSpec("SurtlingCore", 1, true)
        })
    };

    /// <summary>
    /// All three properties return the same BepInEx logger.
    /// </summary>
    private ManualLogSource Log => base.Logger;
    public ManualLogSource AirshipLog => base.Logger;
    public ManualLogSource ParrotLog => base.Logger;

    /// <summary>
    /// The loaded bundle stays referenced for the plugin's lifetime; nothing here unloads it.
    /// </summary>
    private static AssetBundle? _bundle;
    /// <summary>
    /// Every template handed to Jotunn: dancers first, structures later from the coroutine. The
    /// dancer summary log reads this count before any structure is added.
    /// </summary>
    private static readonly List<GameObject> RegisteredPrefabs = new();
    /// <summary>
    /// Icon cache keyed by a dancer's exposed prefab name, filled by GetOrCreateIcon.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Icons = new();
    private static GameObject? _whoreHousePrefab;
    /// <summary>
    /// The config entries are static and null until Awake binds them. The helpers that read them
    /// use ?. and ?? so that a call before binding gets a built-in default.
    /// </summary>
    private static ConfigEntry<bool>? _enableBuildPieces;
    private static ConfigEntry<bool>? _enableStandingDancers;
    private static ConfigEntry<bool>? _enableSittingDancers;
    private static ConfigEntry<bool>? _enableLayingDancers;
    private static ConfigEntry<string>? _pieceTable;
    private static ConfigEntry<string>? _pieceCategory;
    private static ConfigEntry<string>? _requiredCraftingStation;
    private static ConfigEntry<float>? _colliderSizeMultiplier;
    private static ConfigEntry<float>? _recipeCostMultiplier;
    private static ConfigEntry<bool>? _recoverResources;
    private static ConfigEntry<bool>? _enableDancerDebugLogs;
    /// <summary>
    /// Four item/amount pairs per dancer group; GetRequirements turns each group's pairs into four
    /// RequirementSpec lines in this order.
    /// </summary>
    private static ConfigEntry<string>? _standingItem1;
    private static ConfigEntry<int>? _standingItem1Amount;
    private static ConfigEntry<string>? _standingItem2;
    private static ConfigEntry<int>? _standingItem2Amount;
    private static ConfigEntry<string>? _standingItem3;
    private static ConfigEntry<int>? _standingItem3Amount;
    private static ConfigEntry<string>? _standingItem4;
    private static ConfigEntry<int>? _standingItem4Amount;
    private static ConfigEntry<string>? _sittingItem1;
    private static ConfigEntry<int>? _sittingItem1Amount;
    private static ConfigEntry<string>? _sittingItem2;
    private static ConfigEntry<int>? _sittingItem2Amount;
    private static ConfigEntry<string>? _sittingItem3;
    private static ConfigEntry<int>? _sittingItem3Amount;
    private static ConfigEntry<string>? _sittingItem4;
    private static ConfigEntry<int>? _sittingItem4Amount;
    private static ConfigEntry<string>? _layingItem1;
    private static ConfigEntry<int>? _layingItem1Amount;
    private static ConfigEntry<string>? _layingItem2;
    private static ConfigEntry<int>? _layingItem2Amount;
    private static ConfigEntry<string>? _layingItem3;
    private static ConfigEntry<int>? _layingItem3Amount;
    private static ConfigEntry<string>? _layingItem4;
    private static ConfigEntry<int>? _layingItem4Amount;

    /// <summary>
    /// Binding comes first because every later step reads these entries. An exception anywhere is
    /// caught at the end and logged, and every step after the one that threw is skipped.
    /// </summary>
    private void Awake()
    {
        try
        {
            _enableBuildPieces = Config.Bind("General", "Enable build pieces", true, "Register the Calsafen dancer build pieces in the Hammer Calsafen tab.");
            _enableStandingDancers = Config.Bind("General", "Enable standing dancers", true, "Register standing and dancing Calsafen build pieces.");
            _enableSittingDancers = Config.Bind("General", "Enable sitting dancers", true, "Register seated Calsafen build pieces.");
            _enableLayingDancers = Config.Bind("General", "Enable laying dancers", true, "Register laying Calsafen build pieces.");
            _pieceTable = Config.Bind("Build", "Piece table", "Hammer", "Jotunn piece table used for Calsafen pieces. Default: Hammer.");
            _pieceCategory = Config.Bind("Build", "Piece category", "Calsafen", "Hammer tab/category name for Calsafen pieces.");
            _requiredCraftingStation = Config.Bind("Build", "Required crafting station", string.Empty, "Required station prefab name. Empty means no station requirement. Example: piece_workbench.");
            // The declared range is 0.25–4; EnsureRemovalTarget clamps to the same range again
            // when it reads the value.
            _colliderSizeMultiplier = Config.Bind("Build", "Collider size multiplier", 1f, new ConfigDescription("Multiplier for Calsafen dancer removal/selection collider size.", new AcceptableValueRange<float>(0.25f, 4f)));
            // A multiplier of 0 makes every amount 0, and zero-amount lines are dropped from the
            // recipe, so the pieces become free.
            _recipeCostMultiplier = Config.Bind("Recipes", "Recipe cost multiplier", 1f, new ConfigDescription("Multiplier applied to all Calsafen dancer recipe costs.", new AcceptableValueRange<float>(0f, 10f)));
            _recoverResources = Config.Bind("Recipes", "Recover resources", true, "Recover materials when a Calsafen dancer build piece is removed.");
            _enableDancerDebugLogs = Config.Bind("Debug", "EnableDancerDebugLogs", false, "Enable verbose Calsafen dancer registration/loading logs.");
            _standingItem1 = Config.Bind("Recipes - Standing dancers", "Item 1", "FineWood", "First recipe item for standing dancer pieces.");
            _standingItem1Amount = Config.Bind("Recipes - Standing dancers", "Item 1 amount", 10, new ConfigDescription("Amount of item 1 for standing dancer pieces.", new AcceptableValueRange<int>(0, 999)));
            _standingItem2 = Config.Bind("Recipes - Standing dancers", "Item 2", "LinenThread", "Second recipe item for standing dancer pieces.");
            _standingItem2Amount = Config.Bind("Recipes - Standing dancers", "Item 2 amount", 4, new ConfigDescription("Amount of item 2 for standing dancer pieces.", new AcceptableValueRange<int>(0, 999)));
            _standingItem3 = Config.Bind("Recipes - Standing dancers", "Item 3", "Coins", "Third recipe item for standing dancer pieces.");
            _standingItem3Amount = Config.Bind("Recipes - Standing dancers", "Item 3 amount", 25, new ConfigDescription("Amount of item 3 for standing dancer pieces.", new AcceptableValueRange<int>(0, 999)));
            _standingItem4 = Config.Bind("Recipes - Standing dancers", "Item 4", "SurtlingCore", "Fourth recipe item for standing dancer pieces.");
            _standingItem4Amount = Config.Bind("Recipes - Standing dancers", "Item 4 amount", 3, new ConfigDescription("Amount of item 4 for standing dancer pieces.", new AcceptableValueRange<int>(0, 999)));
            _sittingItem1 = Config.Bind("Recipes - Sitting dancers", "Item 1", "FineWood", "First recipe item for sitting dancer pieces.");
            _sittingItem1Amount = Config.Bind("Recipes - Sitting dancers", "Item 1 amount", 8, new ConfigDescription("Amount of item 1 for sitting dancer pieces.", new AcceptableValueRange<int>(0, 999)));
            _sittingItem2 = Config.Bind("Recipes - Sitting dancers", "Item 2", "DeerHide", "Second recipe item for sitting dancer pieces.");
            _sittingItem2Amount = Config.Bind("Recipes - Sitting dancers", "Item 2 amount", 4, new ConfigDescription("Amount of item 2 for sitting dancer pieces.", new AcceptableValueRange<int>(0, 999)));
            _sittingItem3 = Config.Bind("Recipes - Sitting dancers", "Item 3", "Coins", "Third recipe item for sitting dancer pieces.");
            _sittingItem3Amount = Config.Bind("Recipes - Sitting dancers", "Item 3 amount", 20, new ConfigDescription("Amount of item 3 for sitting dancer pieces.", new AcceptableValueRange<int>(0, 999)));
            _sittingItem4 = Config.Bind("Recipes - Sitting dancers", "Item 4", "SurtlingCore", "Fourth recipe item for sitting dancer pieces.");
            _sittingItem4Amount = Config.Bind("Recipes - Sitting dancers", "Item 4 amount", 3, new ConfigDescription("Amount of item 4 for sitting dancer pieces.", new AcceptableValueRange<int>(0, 999)));
            _layingItem1 = Config.Bind("Recipes - Laying dancers", "Item 1", "FineWood", "First recipe item for laying dancer pieces.");
            _layingItem1Amount = Config.Bind("Recipes - Laying dancers", "Item 1 amount", 8, new ConfigDescription("Amount of item 1 for laying dancer pieces.", new AcceptableValueRange<int>(0, 999)));
            _layingItem2 = Config.Bind("Recipes - Laying dancers", "Item 2", "DeerHide", "Second recipe item for laying dancer pieces.");
            _layingItem2Amount = Config.Bind("Recipes - Laying dancers", "Item 2 amount", 6, new ConfigDescription("Amount of item 2 for laying dancer pieces.", new AcceptableValueRange<int>(0, 999)));
            _layingItem3 = Config.Bind("Recipes - Laying dancers", "Item 3", "Coins", "Third recipe item for laying dancer pieces.");
            _layingItem3Amount = Config.Bind("Recipes - Laying dancers", "Item 3 amount", 20, new ConfigDescription("Amount of item 3 for laying dancer pieces.", new AcceptableValueRange<int>(0, 999)));
            _layingItem4 = Config.Bind("Recipes - Laying dancers", "Item 4", "SurtlingCore", "Fourth recipe item for laying dancer pieces.");
            _layingItem4Amount = Config.Bind("Recipes - Laying dancers", "Item 4 amount", 3, new ConfigDescription("Amount of item 4 for laying dancer pieces.", new AcceptableValueRange<int>(0, 999)));

            // When build pieces are off, Awake returns here. That is before the airship and parrot
            // registries, the Harmony patches and the console command, not only before the
            // dancers.
            if (!_enableBuildPieces.Value)
            {
                DancerLogInfo("Calsafen dancer build pieces are disabled in config.");
                return;
            }

            new Airships.CalsafenAirshipRegistry(this).Register();
            new Parrots.ParrotRegistry(this).Register();
            // Applies every [HarmonyPatch] class in this assembly, including
            // PlayerRemovePiecePatch below. It runs after the registries, because the Prepare of
            // the ServerDevcommands diagnostic reads the parrot config that ParrotRegistry sets.
            Harmony.PatchAll(typeof(RenlaFenPlugin).Assembly);
            // Registered before any bundle work, so the removal command exists even if loading the
            // bundle throws later.
            CommandManager.Instance.AddConsoleCommand(new RemoveCalsafenPiecesCommand());

            // The rune structures are also registered inside this branch, so turning off all three
            // dancer groups skips them as well.
            if (_enableStandingDancers.Value || _enableSittingDancers.Value || _enableLayingDancers.Value)
            {
                // Runs before any piece is added, so the category exists when pieces that name it
                // are registered.
                EnsurePieceCategory();
                // The bundle and its prefab are loaded synchronously here. The structures instead
                // wait in a coroutine until ZNetScene holds the vanilla prefabs they copy.
                _bundle = LoadEmbeddedDancerBundle();
                _whoreHousePrefab = LoadWhoreHousePrefab(_bundle);
                RegisterDancerPrefabs(_whoreHousePrefab);
                StartCoroutine(RegisterStructurePrefabsWhenReady());
            }
        }
        catch (Exception ex)
        {
            Log.LogError($"Failed to initialize {ModName}: {ex}");
        }
    }

    private void OnDestroy()
    {
        // Removes every patch applied under this plugin's Harmony id, PlayerRemovePiecePatch
        // included.
        Harmony.UnpatchSelf();
    }

    /// <summary>
    /// Logs only when the debug entry is true; before Awake binds it, the null entry counts as
    /// false.
    /// </summary>
    private void DancerLogInfo(string message)
    {
        if (_enableDancerDebugLogs?.Value ?? false)
        {
            Log.LogInfo(message);
        }
    }

    /// <summary>
    /// Copies the whole resource into a byte array, because AssetBundle.LoadFromMemory takes bytes
    /// rather than a stream. Both streams are disposed on return, while the bundle itself stays
    /// loaded.
    /// </summary>
    private AssetBundle LoadEmbeddedDancerBundle()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        using Stream stream = assembly.GetManifestResourceStream(BundleResourceName)
            ?? throw new InvalidOperationException($"Embedded dancer bundle resource '{BundleResourceName}' was not found. Available resources: {string.Join(", ", assembly.GetManifestResourceNames())}");

        using MemoryStream memory = new();
        stream.CopyTo(memory);
        AssetBundle bundle = AssetBundle.LoadFromMemory(memory.ToArray());
        // LoadFromMemory signals failure with null rather than an exception, so this check turns
        // it into one for Awake's catch.
        if (bundle == null)
        {
            throw new InvalidOperationException("Unity failed to load embedded Calsafen dancers AssetBundle.");
        }
        DancerLogInfo("Loaded embedded Calsafen dancers AssetBundle.");
        return bundle;
    }

    /// <summary>
    /// Tries the short asset name first, then the full asset path. On failure, the exception lists
    /// every bundle asset whose name contains the prefab's keyword (matched case-insensitively), to
    /// show what the bundle does hold.
    /// </summary>
    private GameObject LoadWhoreHousePrefab(AssetBundle bundle)
    {
        GameObject? prefab = bundle.LoadAsset<GameObject>(WhoreHousePrefabName);
        if (prefab == null)
        {
            prefab = bundle.LoadAsset<GameObject>(WhoreHousePrefabPath);
        }

        if (prefab == null)
        {
            string assets = string.Join(", ", bundle.GetAllAssetNames().Where(name => name.IndexOf("whorehouse", StringComparison.OrdinalIgnoreCase) >= 0));
            throw new InvalidOperationException($"Could not load '{WhoreHousePrefabName}'. Matching bundle assets: {assets}");
        }

        return prefab;
    }

    /// <summary>
    /// Destroys every loaded Piece that IsCalsafenPiece accepts and returns how many were removed.
    /// Without a radius all of them go. With a radius, distance is measured from the local player,
    /// or from the world origin when there is none. Only pieces strictly farther away are skipped:
    /// with radius 10, a piece at 10.0 m is removed and one at 10.01 m is kept. A negative radius
    /// removes nothing.
    /// </summary>
    private static int RemoveCalsafenPieces(float? radius)
    {
        Vector3 origin = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        int removed = 0;

        // FindObjectsByType given only a sort mode leaves out inactive objects. Unsorted order is
        // enough, since every match is handled the same way.
        foreach (Piece piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
        {
            if (!IsCalsafenPiece(piece))
            {
                continue;
            }

            if (radius.HasValue && Vector3.Distance(origin, piece.transform.position) > radius.Value)
            {
                continue;
            }

            DestroyCalsafenPiece(piece);
            removed++;
        }

        return removed;
    }

    /// <summary>
    /// A networked piece is removed through ZNetView.Destroy, after this client claims ownership if
    /// another peer owns it. An object with no valid ZNetView is destroyed locally with Unity's
    /// Destroy.
    /// </summary>
    private static void DestroyCalsafenPiece(Piece piece)
    {
        ZNetView netView = piece.GetComponent<ZNetView>();
        if (netView != null && netView.IsValid())
        {
            if (!netView.IsOwner())
            {
                netView.ClaimOwnership();
            }

            netView.Destroy();
            return;
        }

        UnityEngine.Object.Destroy(piece.gameObject);
    }

    private static bool IsCalsafenPiece(Piece piece)
    {
        // Only objects whose name starts with "Calsafen_" count. This holds for every dancer's exposed
        // name and still matches once Unity adds a clone suffix. Names starting "piece_calsafen_" do
        // not match, because the comparison is case-sensitive.
        return piece.gameObject.name.StartsWith("Calsafen_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Walks DancerPrefabs in order. Disabled groups are skipped, and a dancer whose source object
    /// cannot be found is logged and skipped, so one missing object never stops the others.
    /// </summary>
    private void RegisterDancerPrefabs(GameObject whoreHousePrefab)
    {
        foreach (DancerPrefabSpec spec in DancerPrefabs)
        {
            if (!IsGroupEnabled(spec.Group))
            {
                DancerLogInfo($"Skipped disabled Calsafen build piece '{spec.ExposedPrefabName}'.");
                continue;
            }

            // Looks up the source by its path relative to the prefab root first; only if that
            // fails does it search every descendant by name.
            Transform? source = whoreHousePrefab.transform.Find(spec.SourcePath);
            if (source == null)
            {
                source = FindDeepChild(whoreHousePrefab.transform, spec.SourceName);
            }

            if (source == null)
            {
                Log.LogError($"Missing dancer GameObject '{spec.SourceName}' at '{spec.SourcePath}'.");
                continue;
            }

            GameObject customPrefab = CreateDancerPiecePrefab(source.gameObject, spec);
            Sprite icon = GetOrCreateIcon(spec);
            PrepareBuildPiece(customPrefab, spec, icon);
            // The template is parked far below the world so it is not seen or hit at its spawn
            // position.
            customPrefab.transform.position = new Vector3(0f, -10000f, 0f);
            UnityEngine.Object.DontDestroyOnLoad(customPrefab);
            RegisterWithJotunn(customPrefab, spec, icon);
            // Activated only once Jotunn keeps it under its inactive parent, so the template's own
            // ZNetView does not wake (and, with no world yet, remove itself). Placed copies wake.
            customPrefab.SetActive(true);
            RegisteredPrefabs.Add(customPrefab);
            DancerLogInfo($"Registered Calsafen build piece '{spec.ExposedPrefabName}' from '{spec.SourceName}'.");
        }

        // Counts dancers only, because the structures are added later by the coroutine. With only
        // standing dancers enabled, this reads 8/11.
        DancerLogInfo($"Registered {RegisteredPrefabs.Count}/{DancerPrefabs.Length} Calsafen dancer build pieces in the Calsafen tab.");
    }

    /// <summary>
    /// Same sequence as the dancers, but each structure has its own try. A missing vanilla part,
    /// which makes AddPrefabChild throw, then skips and logs only that structure.
    /// </summary>
    private void RegisterStructurePrefabs()
    {
        int registered = 0;
        foreach (StructurePrefabSpec spec in StructurePrefabs)
        {
            try
            {
                GameObject customPrefab = CreateStructurePrefab(spec);
                Sprite icon = CreateStructureIcon(spec);
                PrepareBuildPiece(customPrefab, spec.DisplayName, spec.Description, icon);
                // Parked, kept across loads and activated in the same order as the dancers in
                // RegisterDancerPrefabs.
                customPrefab.transform.position = new Vector3(0f, -10000f, 0f);
                UnityEngine.Object.DontDestroyOnLoad(customPrefab);
                RegisterWithJotunn(customPrefab, spec.DisplayName, spec.Description, spec.Requirements, icon);
                customPrefab.SetActive(true);
                RegisteredPrefabs.Add(customPrefab);
                registered++;
                DancerLogInfo($"Registered Calsafen structure piece '{spec.PrefabName}'.");
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to register Calsafen structure '{spec.PrefabName}': {ex}");
            }
        }

        DancerLogInfo($"Registered {registered}/{StructurePrefabs.Length} Calsafen structure pieces in the Calsafen tab.");
    }

    /// <summary>
    /// Polls once per frame, for at most 300 frames, until ZNetScene exists and holds
    /// piece_stonestair, a part the Monument uses; AddPrefabChild needs ZNetScene.instance for
    /// every part. If 300 frames pass without success, it logs an error and the structures are not
    /// registered this session.
    /// </summary>
    private System.Collections.IEnumerator RegisterStructurePrefabsWhenReady()
    {
        for (int i = 0; i < 300; i++)
        {
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab("piece_stonestair") != null)
            {
                RegisterStructurePrefabs();
                yield break;
            }

            yield return null;
        }

        Log.LogError("Timed out waiting for vanilla Valheim prefabs. Calsafen Sigil/Monument/Totem were not registered.");
    }

    /// <summary>
    /// Dancer, Sitting and Laying differ only in the group they set; each looks up its description
    /// by the exposed name.
    /// </summary>
    private static DancerPrefabSpec Dancer(string sourcePath, string sourceName, string exposedPrefabName, string displayName)
    {
        return new DancerPrefabSpec(sourcePath, sourceName, exposedPrefabName, displayName, DescriptionFor(exposedPrefabName), DancerGroup.Standing);
    }

    private static DancerPrefabSpec Sitting(string sourcePath, string sourceName, string exposedPrefabName, string displayName)
    {
        return new DancerPrefabSpec(sourcePath, sourceName, exposedPrefabName, displayName, DescriptionFor(exposedPrefabName), DancerGroup.Sitting);
    }

    private static DancerPrefabSpec Laying(string sourcePath, string sourceName, string exposedPrefabName, string displayName)
    {
        return new DancerPrefabSpec(sourcePath, sourceName, exposedPrefabName, displayName, DescriptionFor(exposedPrefabName), DancerGroup.Laying);
    }

    /// <summary>
    /// Description text for each exposed name; an unknown name gets the generic last entry. The
    /// keys must match the exposed names in DancerPrefabs exactly, or the generic text appears.
    /// </summary>
    private static string DescriptionFor(string exposedPrefabName)
    {
        return exposedPrefabName switch
        {
            "Calsafen_DianeDancer" => "Ognistowłosa tancerka Calsafen, która wnosi do sali ciepło, rytm i odrobinę niebezpiecznego blasku.",
            "Calsafen_EmilyDancer" => "Złotowłosa ozdoba długiego domu, lekka jak pieśń przy miodzie i jasna jak poranny skarb.",
            "Calsafen_FreyaDancer" => "Runa Moonveil tańczy jak srebrny cień pod księżycem, spokojna i hipnotyczna.",
            "Calsafen_MarthaDancer" => "Thyra Silkstep trzyma rytm z gracją dworskiej artystki i pewnością kogoś, kto zna swoją scenę.",
            "Calsafen_BlondElfDancer" => "Elficka tancerka o jasnych włosach, stworzona do komnat pełnych światła, złota i cichej magii.",
            "Calsafen_RedElfDancer" => "Rudowłosa elfka Calsafen, żywa iskra wśród lamp, run i nocnych opowieści.",
            "Calsafen_BrunetteElfDancer" => "Solveig Honeywine porusza się miękko i pewnie, jakby każdy krok był częścią starego rytuału.",
            "Calsafen_BrunetteIdle" => "Ingrid Shadowstep czeka w ciszy, chłodna, elegancka i gotowa do ozdobienia mrocznej sali.",
            "Calsafen_FreyaSitting01" => "Siedząca Runa, spokojna dekoracja do komnat, łaźni i prywatnych zakątków.",
            "Calsafen_FreyaSitting02" => "Druga poza siedzącej Runy, bardziej dworska, idealna przy tronie albo palenisku.",
            "Calsafen_FreyaLaying" => "Leżąca Runa, leniwa ozdoba komnaty odpoczynku, łóżka albo zacisznej alkowy.",
            _ => "Dekoracyjna tancerka Calsafen."
        };
    }

    /// <summary>
    /// Dancer overload that passes the spec's display name and description to the shared overload.
    /// </summary>
    private static void PrepareBuildPiece(GameObject prefab, DancerPrefabSpec spec, Sprite? icon)
    {
        PrepareBuildPiece(prefab, spec.DisplayName, spec.Description, icon);
    }

    /// <summary>
    /// Builds the dancer template: a stripped, inactive root named after the exposed name, with a
    /// sanitized clone of the bundle object as its child. The child is then shifted so that the
    /// bottom centre of its renderer bounds lies at the root's origin.
    /// </summary>
    private static GameObject CreateDancerPiecePrefab(GameObject source, DancerPrefabSpec spec)
    {
        GameObject root = CreateBuildPieceRoot(spec.ExposedPrefabName);
        root.SetActive(false);

        // Instantiate works on a copy, so the bundle prefab's own objects are never altered.
        GameObject visual = UnityEngine.Object.Instantiate(source);
        visual.name = $"{spec.SourceName}_Visual";
        SanitizeDancerPrefab(visual);
        visual.transform.SetParent(root.transform, false);
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;

        // For example, bounds centred at (0.2, 1.0, 0.1) with min.y of -0.1 give an offset of
        // (0.2, -0.1, 0.1), and subtracting it moves the visual by (-0.2, +0.1, -0.1). With no
        // renderers the bounds have zero size and nothing moves.
        Bounds visualBounds = CalculateRendererBounds(root);
        if (visualBounds.size != Vector3.zero)
        {
            Vector3 groundedOffset = new(visualBounds.center.x, visualBounds.min.y, visualBounds.center.z);
            visual.transform.localPosition -= groundedOffset;
        }

        return root;
    }

    /// <summary>
    /// Clones piece_woodpole, or else piece_stonefloor2x2, to start from a vanilla piece; without a
    /// ZNetScene or either prefab, it creates a bare GameObject. All children, renderers and
    /// colliders are removed, and rigidbodies are removed unless ShouldPreserveRigidbody keeps
    /// them. What remains on the root is left for PrepareBuildPiece, which reuses any ZNetView and
    /// Piece it finds.
    /// </summary>
    private static GameObject CreateBuildPieceRoot(string prefabName)
    {
        ZNetScene scene = ZNetScene.instance;
        GameObject? template = scene != null ? scene.GetPrefab("piece_woodpole") : null;
        if (template == null && scene != null)
        {
            template = scene.GetPrefab("piece_stonefloor2x2");
        }

        // An inactive template gives an inactive clone, so the clone's ZNetView does not wake and
        // leave a ZDO in a running world. The root is activated once it is registered.
        bool templateActive = template != null && template.activeSelf;
        template?.SetActive(false);
        GameObject root = template != null
            ? UnityEngine.Object.Instantiate(template)
            : new GameObject(prefabName);
        // Restores the template's own active state, so the vanilla prefab is left as it was.
        template?.SetActive(templateActive);
        root.SetActive(false);
        root.name = prefabName;

        // Children are copied into an array first, because destroying them while enumerating the
        // transform would change the collection being walked.
        foreach (Transform child in root.transform.Cast<Transform>().ToArray())
        {
            UnityEngine.Object.DestroyImmediate(child.gameObject);
        }

        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            UnityEngine.Object.DestroyImmediate(renderer);
        }

        foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.DestroyImmediate(collider);
        }

        foreach (Rigidbody rigidbody in root.GetComponentsInChildren<Rigidbody>(true))
        {
            DestroyRigidbodyIfSafe(rigidbody);
        }

        return root;
    }

    /// <summary>
    /// Returns the world-space union of every renderer's bounds, inactive renderers included. A
    /// target with no renderers returns a zero-size box, which callers test to choose their
    /// fallback.
    /// </summary>
    private static Bounds CalculateRendererBounds(GameObject target)
    {
        Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0)
        {
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            bounds.Encapsulate(renderers[i].bounds);
        }

        return bounds;
    }

    /// <summary>
    /// Shared setup for dancers and structures. It puts the whole hierarchy on the "piece" layer,
    /// ensures a persistent ZNetView and a Piece with this text and icon, relaxes the placement
    /// rules, adds the removal collider and strips WearNTear. Station and resources are emptied
    /// here; the station and recipe come from the PieceConfig built in RegisterWithJotunn.
    /// </summary>
    private static void PrepareBuildPiece(GameObject prefab, string displayName, string description, Sprite? icon)
    {
        SetLayerRecursive(prefab, LayerMask.NameToLayer("piece"));
        ZNetView netView = prefab.GetComponent<ZNetView>() ?? prefab.AddComponent<ZNetView>();
        netView.m_persistent = true;
        netView.m_type = ZDO.ObjectType.Default;

        Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
        piece.m_name = displayName;
        piece.m_description = description;
        piece.m_icon = icon;
        piece.m_enabled = true;
        piece.m_category = Piece.PieceCategory.Misc;
        piece.m_craftingStation = null;
        piece.m_resources = Array.Empty<Piece.Requirement>();

        MakePlacementPermissive(piece);
        EnsureRemovalTarget(prefab);
        RemoveProblematicWearNTear(prefab);
    }

    /// <summary>
    /// Adds or reuses a solid box collider sized from the renderer bounds, so the piece can be
    /// hovered and removed even though the visual's own colliders were stripped. Each axis is the
    /// bounds size plus 0.25, at least 0.8, times the multiplier. Bounds of (0.5, 1.7, 0.4) give
    /// (0.8, 1.95, 0.8) with multiplier 1 and (1.6, 3.9, 1.6) with multiplier 2. The centre is not
    /// scaled.
    /// </summary>
    private static void EnsureRemovalTarget(GameObject prefab)
    {
        BoxCollider collider = prefab.GetComponent<BoxCollider>() ?? prefab.AddComponent<BoxCollider>();
        collider.isTrigger = false;

        float multiplier = Mathf.Clamp(_colliderSizeMultiplier?.Value ?? 1f, 0.25f, 4f);
        Bounds bounds = CalculateRendererBounds(prefab);
        // With no renderers the default is a 0.8 × 2 × 0.8 box centred 1 m up, so before scaling
        // it spans from the ground to 2 m.
        if (bounds.size == Vector3.zero)
        {
            collider.center = new Vector3(0f, 1f, 0f);
            collider.size = new Vector3(0.8f, 2f, 0.8f) * multiplier;
            return;
        }

        // The bounds are in world space, so their centre is converted into the root's local space
        // for the collider.
        Vector3 localCenter = prefab.transform.InverseTransformPoint(bounds.center);
        collider.center = localCenter;
        collider.size = new Vector3(
            Mathf.Max(0.8f, bounds.size.x + 0.25f),
            Mathf.Max(0.8f, bounds.size.y + 0.25f),
            Mathf.Max(0.8f, bounds.size.z + 0.25f)) * multiplier;
    }

    /// <summary>
    /// Makes the cloned figure inert. Creature and animation components are removed by type name,
    /// then every collider, rigidbody (unless preserved), ZNetView, Piece and WearNTear below it.
    /// Only the root then carries networking, the Piece and the removal collider.
    /// </summary>
    private static void SanitizeDancerPrefab(GameObject prefab)
    {
        RemoveComponentsByTypeName(
            prefab,
            "Character",
            "Humanoid",
            "MonsterAI",
            "BaseAI",
            "AnimalAI",
            "Tameable",
            "Procreation",
            "Growup",
            "Ragdoll",
            "ZSyncAnimation");

        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.DestroyImmediate(collider);
        }

        foreach (Rigidbody rigidbody in prefab.GetComponentsInChildren<Rigidbody>(true))
        {
            DestroyRigidbodyIfSafe(rigidbody);
        }

        foreach (ZNetView netView in prefab.GetComponentsInChildren<ZNetView>(true))
        {
            UnityEngine.Object.DestroyImmediate(netView);
        }

        foreach (Piece piece in prefab.GetComponentsInChildren<Piece>(true))
        {
            UnityEngine.Object.DestroyImmediate(piece);
        }

        foreach (WearNTear wearNTear in prefab.GetComponentsInChildren<WearNTear>(true))
        {
            UnityEngine.Object.DestroyImmediate(wearNTear);
        }
    }

    /// <summary>
    /// Matches the runtime type's short name exactly and case-sensitively, so a subclass with a
    /// different name is not removed. The component array is fixed before the loop, and the null
    /// test skips entries whose script is missing.
    /// </summary>
    private static void RemoveComponentsByTypeName(GameObject prefab, params string[] typeNames)
    {
        HashSet<string> names = new(typeNames, StringComparer.Ordinal);
        foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
        {
            if (component != null && names.Contains(component.GetType().Name))
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
        }
    }

    /// <summary>
    /// NameToLayer returns -1 for an unknown layer name, and that case leaves the layers unchanged.
    /// GetComponentsInChildren includes the target itself and inactive objects, so the whole
    /// hierarchy gets the layer.
    /// </summary>
    private static void SetLayerRecursive(GameObject target, int layer)
    {
        if (layer < 0)
        {
            return;
        }

        target.layer = layer;
        foreach (Transform child in target.GetComponentsInChildren<Transform>(true))
        {
            child.gameObject.layer = layer;
        }
    }

    /// <summary>
    /// Builds a structure from scaled, stripped copies of vanilla building parts placed under the
    /// root, plus three gold-tinted beams forming a rune. Each call makes a new gold material,
    /// shared by that structure's rune beams. A missing vanilla part throws out of AddPrefabChild
    /// and aborts the whole structure.
    /// </summary>
    private static GameObject CreateStructurePrefab(StructurePrefabSpec spec)
    {
        GameObject root = CreateBuildPieceRoot(spec.PrefabName);
        root.layer = LayerMask.NameToLayer("piece");

        Material gold = CreateMaterial("RenlaFen_RuneGold", new Color(1f, 0.62f, 0.08f, 1f));
        switch (spec.Kind)
        {
            // Sigil: a flattened stone plinth, two dark posts around a stone face, the rune in
            // front of the face and a small lantern low down.
            case StructureKind.Sigil:
                AddPrefabChild(root, "piece_stonefloor2x2", "stone_plinth", new Vector3(0f, 0f, 0f), Vector3.zero, new Vector3(1.15f, 0.35f, 0.85f));
                AddPrefabChild(root, "piece_darkwoodpole4", "left_post", new Vector3(-0.62f, 0.95f, -0.08f), Vector3.zero, new Vector3(0.85f, 0.85f, 0.85f));
                AddPrefabChild(root, "piece_darkwoodpole4", "right_post", new Vector3(0.62f, 0.95f, -0.08f), Vector3.zero, new Vector3(0.85f, 0.85f, 0.85f));
                AddPrefabChild(root, "piece_stonewall1x1", "dark_stone_face", new Vector3(0f, 0.92f, -0.16f), Vector3.zero, new Vector3(0.9f, 0.95f, 0.25f));
                AddCalsafenRuneFromBeams(root, "sigil", new Vector3(0f, 1.02f, -0.36f), 0.78f, gold);
                AddPrefabChild(root, "piece_dvergr_lantern", "low_lantern", new Vector3(0.1f, 0.42f, -0.18f), Vector3.zero, new Vector3(0.55f, 0.55f, 0.55f));
                break;
            // Monument: a flattened 4×4 floor with two stairs at the front, a capped wall pair,
            // and pillars, banners and torches on both sides; the rune is largest and highest
            // here.
            case StructureKind.Monument:
                AddPrefabChild(root, "piece_stonefloor4x4", "main_base", new Vector3(0f, 0f, 0f), Vector3.zero, new Vector3(1f, 0.35f, 0.75f));
                AddPrefabChild(root, "piece_stonestair", "stair_1", new Vector3(0f, 0.12f, -1.05f), Vector3.zero, new Vector3(0.95f, 0.8f, 0.95f));
                AddPrefabChild(root, "piece_stonestair", "stair_2", new Vector3(0f, 0.34f, -0.75f), Vector3.zero, new Vector3(0.75f, 0.7f, 0.75f));
                AddPrefabChild(root, "piece_stonewall2x1", "left_wall", new Vector3(-0.42f, 1.25f, 0.1f), Vector3.zero, new Vector3(0.65f, 1.2f, 0.65f));
                AddPrefabChild(root, "piece_stonewall2x1", "right_wall", new Vector3(0.42f, 1.25f, 0.1f), Vector3.zero, new Vector3(0.65f, 1.2f, 0.65f));
                AddPrefabChild(root, "piece_stonewall1x1", "cap", new Vector3(0f, 2.35f, 0.1f), Vector3.zero, new Vector3(1.2f, 0.35f, 0.55f));
                AddPrefabChild(root, "piece_darkwoodpole4", "left_pillar", new Vector3(-1.15f, 1.4f, 0f), Vector3.zero, new Vector3(0.9f, 0.9f, 0.9f));
                AddPrefabChild(root, "piece_darkwoodpole4", "right_pillar", new Vector3(1.15f, 1.4f, 0f), Vector3.zero, new Vector3(0.9f, 0.9f, 0.9f));
                AddPrefabChild(root, "piece_banner01", "left_banner", new Vector3(-1.45f, 1.25f, -0.12f), Vector3.zero, new Vector3(0.8f, 0.8f, 0.8f));
                AddPrefabChild(root, "piece_banner01", "right_banner", new Vector3(1.45f, 1.25f, -0.12f), Vector3.zero, new Vector3(0.8f, 0.8f, 0.8f));
                AddPrefabChild(root, "piece_groundtorch", "left_torch", new Vector3(-0.75f, 0.35f, -0.65f), Vector3.zero, new Vector3(0.8f, 0.8f, 0.8f));
                AddPrefabChild(root, "piece_groundtorch", "right_torch", new Vector3(0.75f, 0.35f, -0.65f), Vector3.zero, new Vector3(0.8f, 0.8f, 0.8f));
                AddCalsafenRuneFromBeams(root, "monument", new Vector3(0f, 1.48f, -0.36f), 0.95f, gold);
                break;
            // Totem: two poles on a rock base under a rotated crossbar, with a lantern on each
            // side.
            case StructureKind.Totem:
                AddPrefabChild(root, "piece_stonefloor2x2", "rock_base", new Vector3(0f, 0f, 0f), Vector3.zero, new Vector3(0.85f, 0.35f, 0.85f));
                AddPrefabChild(root, "piece_woodpole2", "core_a", new Vector3(-0.12f, 1.05f, 0f), Vector3.zero, Vector3.one);
                AddPrefabChild(root, "piece_woodpole2", "core_b", new Vector3(0.12f, 1.05f, 0f), Vector3.zero, Vector3.one);
                AddPrefabChild(root, "piece_darkwoodbeam", "crossbar", new Vector3(0f, 1.62f, 0f), new Vector3(0f, 90f, 0f), new Vector3(0.95f, 0.95f, 0.95f));
                AddPrefabChild(root, "piece_dvergr_lantern", "left_lantern", new Vector3(-0.95f, 1.05f, 0f), Vector3.zero, new Vector3(0.55f, 0.55f, 0.55f));
                AddPrefabChild(root, "piece_dvergr_lantern", "right_lantern", new Vector3(0.95f, 1.05f, 0f), Vector3.zero, new Vector3(0.55f, 0.55f, 0.55f));
                AddCalsafenRuneFromBeams(root, "totem", new Vector3(0f, 1.28f, -0.18f), 0.62f, gold);
                break;
        }

        return root;
    }

    /// <summary>
    /// Places three dark wood beams: an upright stave and two branches tilted 32 degrees. Offsets
    /// and uniform scale are proportional to scale, except for the fixed -0.01 depth nudge. With
    /// the sigil's scale of 0.78, the stave sits 0.0936 left of centre at a uniform scale of
    /// 0.3276.
    /// </summary>
    private static void AddCalsafenRuneFromBeams(GameObject root, string prefix, Vector3 center, float scale, Material material)
    {
        AddPrefabChild(root, "piece_darkwoodbeam", $"{prefix}_calsafen_stave", center + new Vector3(-0.12f * scale, 0f, 0f), new Vector3(0f, 0f, 90f), new Vector3(0.42f * scale, 0.42f * scale, 0.42f * scale), material);
        AddPrefabChild(root, "piece_darkwoodbeam", $"{prefix}_calsafen_top_branch", center + new Vector3(0.16f * scale, 0.22f * scale, -0.01f), new Vector3(0f, 0f, 32f), new Vector3(0.36f * scale, 0.36f * scale, 0.36f * scale), material);
        AddPrefabChild(root, "piece_darkwoodbeam", $"{prefix}_calsafen_mid_branch", center + new Vector3(0.13f * scale, -0.02f * scale, -0.01f), new Vector3(0f, 0f, 32f), new Vector3(0.31f * scale, 0.31f * scale, 0.31f * scale), material);
    }

    /// <summary>
    /// Clones the named vanilla prefab, strips its build components, optionally recolours it and
    /// places it under parent with the given local transform, copying parent's layer to the whole
    /// clone. Throws when the prefab is missing. ZNetScene.instance must exist, which the coroutine
    /// checks before any structure is built.
    /// </summary>
    private static GameObject AddPrefabChild(GameObject parent, string prefabName, string childName, Vector3 localPosition, Vector3 localEuler, Vector3 localScale, Material? material = null)
    {
        GameObject source = ZNetScene.instance.GetPrefab(prefabName)
            ?? throw new InvalidOperationException($"Vanilla Valheim prefab '{prefabName}' was not found.");
        // Cloned inactive, so its stripped ZNetView leaves no ZDO behind in the running world; it
        // is activated under the still inactive root below.
        bool sourceActive = source.activeSelf;
        source.SetActive(false);
        GameObject child = UnityEngine.Object.Instantiate(source);
        source.SetActive(sourceActive);
        child.name = childName;
        StripBuildComponents(child);
        if (material != null)
        {
            ApplyMaterial(child, material);
        }

        // SetParent with false keeps the local values, so the position, rotation and scale below
        // are all relative to the root.
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        child.transform.localRotation = Quaternion.Euler(localEuler);
        child.transform.localScale = localScale;
        child.SetActive(true);
        SetLayerRecursive(child, parent.layer);
        return child;
    }

    /// <summary>
    /// Replaces every material slot of every renderer with the one material and keeps each
    /// renderer's slot count. sharedMaterials is read as a copied array, so writing the array back
    /// is what applies the change.
    /// </summary>
    private static void ApplyMaterial(GameObject target, Material material)
    {
        foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>(true))
        {
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = material;
            }
            renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Removes networking, piece logic, wear and every collider from a cloned part, leaving only
    /// its visual. The root carries the single ZNetView, Piece and removal collider.
    /// </summary>
    private static void StripBuildComponents(GameObject prefab)
    {
        foreach (ZNetView netView in prefab.GetComponentsInChildren<ZNetView>(true))
        {
            UnityEngine.Object.DestroyImmediate(netView);
        }

        foreach (Piece piece in prefab.GetComponentsInChildren<Piece>(true))
        {
            UnityEngine.Object.DestroyImmediate(piece);
        }

        foreach (WearNTear wearNTear in prefab.GetComponentsInChildren<WearNTear>(true))
        {
            UnityEngine.Object.DestroyImmediate(wearNTear);
        }

        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.DestroyImmediate(collider);
        }
    }

    /// <summary>
    /// Builds a rune from three primitive boxes sized by width and height at depth z. The stave
    /// uses the main material; the two branches use the accent material and tilt by -35 degrees.
    /// </summary>
    private static void AddCalsafenRune(GameObject parent, Material? main, Material? accent, float width, float height, float z)
    {
        AddBox(parent, "calsafen_stave", new Vector3(-width * 0.35f, height * 0.55f, z), new Vector3(0.14f, height, 0.12f), main);
        AddBox(parent, "calsafen_branch_top", new Vector3(width * 0.08f, height * 0.85f, z - 0.01f), new Vector3(width, 0.12f, 0.13f), accent, new Vector3(0f, 0f, -35f));
        AddBox(parent, "calsafen_branch_mid", new Vector3(width * 0.05f, height * 0.58f, z - 0.01f), new Vector3(width * 0.82f, 0.12f, 0.13f), accent, new Vector3(0f, 0f, -35f));
    }

    /// <summary>
    /// Creates a Unity cube on the parent's layer with the given local transform and removes its
    /// collider. Assigning renderer.material gives this cube its own material instance.
    /// </summary>
    private static void AddBox(GameObject parent, string name, Vector3 localPosition, Vector3 localScale, Material? material, Vector3? localEuler = null)
    {
        GameObject child = GameObject.CreatePrimitive(PrimitiveType.Cube);
        child.name = name;
        child.layer = parent.layer;
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        child.transform.localRotation = Quaternion.Euler(localEuler ?? Vector3.zero);
        child.transform.localScale = localScale;

        Renderer renderer = child.GetComponent<Renderer>();
        if (material != null)
        {
            renderer.material = material;
        }

        Collider collider = child.GetComponent<Collider>();
        if (collider != null)
        {
            UnityEngine.Object.DestroyImmediate(collider);
        }
    }

    /// <summary>
    /// Uses the first shader found in this order, so the look depends on which shaders the running
    /// game includes. The colour is set through color and also through _Color when that property
    /// exists, and the material is kept across scene loads.
    /// </summary>
    private static Material CreateMaterial(string name, Color color)
    {
        Shader? shader = Shader.Find("Legacy Shaders/Diffuse")
            ?? Shader.Find("Diffuse")
            ?? Shader.Find("Sprites/Default")
            ?? Shader.Find("Unlit/Color")
            ?? Shader.Find("Standard");

        if (shader == null)
        {
            return null!;
        }

        Material material = new(shader)
        {
            name = name,
            color = color
        };
        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", color);
        }
        UnityEngine.Object.DontDestroyOnLoad(material);
        return material;
    }

    /// <summary>
    /// Clears every placement restriction, allows placement in dungeons and allows removal. Fields
    /// are set by name through reflection, so a name that Piece lacks, or that is not a bool, is
    /// skipped silently instead of failing.
    /// </summary>
    private static void MakePlacementPermissive(Piece piece)
    {
        Type type = typeof(Piece);
        SetPieceField(type, piece, "m_groundOnly", false);
        SetPieceField(type, piece, "m_groundPiece", false);
        SetPieceField(type, piece, "m_cultivatedGroundOnly", false);
        SetPieceField(type, piece, "m_waterPiece", false);
        SetPieceField(type, piece, "m_noInWater", false);
        SetPieceField(type, piece, "m_notOnWood", false);
        SetPieceField(type, piece, "m_notOnFloor", false);
        SetPieceField(type, piece, "m_notOnTiltingSurface", false);
        SetPieceField(type, piece, "m_inCeilingOnly", false);
        SetPieceField(type, piece, "m_onlyInTeleportArea", false);
        SetPieceField(type, piece, "m_allowedInDungeons", true);
        SetPieceField(type, piece, "m_canBeRemoved", true);
        SetPieceField(type, piece, "m_clipGround", false);
        SetPieceField(type, piece, "m_clipEverything", false);
    }

    /// <summary>
    /// Touches only public instance fields. A missing field gives null, null?.FieldType does not
    /// equal bool, and so nothing is set.
    /// </summary>
    private static void SetPieceField(Type pieceType, Piece piece, string fieldName, bool value)
    {
        FieldInfo? field = pieceType.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public);
        if (field?.FieldType == typeof(bool))
        {
            field.SetValue(piece, value);
        }
    }

    /// <summary>
    /// General reflection setter for a public instance bool field; it does nothing when the field
    /// is missing or has another type.
    /// </summary>
    private static void SetBoolField(Type type, object instance, string fieldName, bool value)
    {
        FieldInfo? field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public);
        if (field?.FieldType == typeof(bool))
        {
            field.SetValue(instance, value);
        }
    }

    /// <summary>
    /// Float counterpart of SetBoolField, with the same silent skip on a missing or differently
    /// typed field.
    /// </summary>
    private static void SetFloatField(Type type, object instance, string fieldName, float value)
    {
        FieldInfo? field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public);
        if (field?.FieldType == typeof(float))
        {
            field.SetValue(instance, value);
        }
    }

    /// <summary>
    /// Parses value by enum member name into the field's own enum type; an unknown member name
    /// makes Enum.Parse throw.
    /// </summary>
    private static void SetEnumField(Type type, object instance, string fieldName, string value)
    {
        FieldInfo? field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public);
        if (field != null && field.FieldType.IsEnum)
        {
            field.SetValue(instance, Enum.Parse(field.FieldType, value));
        }
    }

    /// <summary>
    /// A null entry, or a group outside the switch, counts as enabled.
    /// </summary>
    private static bool IsGroupEnabled(DancerGroup group)
    {
        return group switch
        {
            DancerGroup.Standing => _enableStandingDancers?.Value ?? true,
            DancerGroup.Sitting => _enableSittingDancers?.Value ?? true,
            DancerGroup.Laying => _enableLayingDancers?.Value ?? true,
            _ => true
        };
    }

    /// <summary>
    /// Multiplies in decimal and rounds up, so any fractional cost costs one more: 25 × 0.5 = 12.5
    /// becomes 13, and 3 × 1.5 = 4.5 becomes 5. A multiplier of 0 gives 0, and the result never
    /// drops below 0.
    /// </summary>
    private static int ScaleAmount(int amount)
    {
        float multiplier = _recipeCostMultiplier?.Value ?? 1f;
        return Mathf.Max(0, (int)Math.Ceiling((decimal)amount * (decimal)multiplier));
    }

    /// <summary>
    /// Removes WearNTear from the prefab and all of its children, so no part of a registered piece
    /// carries that component.
    /// </summary>
    private static void RemoveProblematicWearNTear(GameObject prefab)
    {
        foreach (WearNTear wearNTear in prefab.GetComponentsInChildren<WearNTear>(true))
        {
            UnityEngine.Object.DestroyImmediate(wearNTear);
        }
    }

    /// <summary>
    /// Every attempt is written to the airship debug log, with the object's hierarchy path, root
    /// name and component list, before the decision is made. The rigidbody is destroyed only when
    /// ShouldPreserveRigidbody returns false.
    /// </summary>
    private static void DestroyRigidbodyIfSafe(Rigidbody rigidbody)
    {
        if (rigidbody == null)
        {
            return;
        }

        Airships.CalsafenAirshipDebug.Log(
            $"[CalsafenAirships] Rigidbody removal attempt object={GetHierarchyPath(rigidbody.transform)} prefab={rigidbody.transform.root.name} components={DescribeComponents(rigidbody.gameObject)}");

        if (ShouldPreserveRigidbody(rigidbody.gameObject))
        {
            return;
        }

        UnityEngine.Object.DestroyImmediate(rigidbody);
    }

    /// <summary>
    /// Keeps a rigidbody when its object carries one of the airship components listed here. It is
    /// also kept when any component's RequireComponent attributes, inherited ones included, name
    /// Rigidbody in any of their three slots, since Unity will not remove a component that another
    /// on the same object requires.
    /// </summary>
    private static bool ShouldPreserveRigidbody(GameObject go)
    {
        if (go.GetComponent<Airships.CalsafenAirshipRigidbody>() != null
            || go.GetComponent<Airships.CalsafenAirshipRuntimeBootstrap>() != null
            || go.GetComponent<Airships.CalsafenAirshipControlsPilot>() != null
            || go.GetComponent<Airships.CalsafenAirshipFuelSystem>() != null
            || go.GetComponent<Airships.CalsafenAirshipPersistence>() != null)
        {
            return true;
        }

        foreach (Component component in go.GetComponents<Component>())
        {
            if (component == null)
            {
                continue;
            }

            foreach (RequireComponent requirement in Attribute.GetCustomAttributes(component.GetType(), typeof(RequireComponent), true).OfType<RequireComponent>())
            {
                if (requirement.m_Type0 == typeof(Rigidbody) || requirement.m_Type1 == typeof(Rigidbody) || requirement.m_Type2 == typeof(Rigidbody))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Comma-separated short type names of the object's components, skipping the null entries left
    /// by missing scripts.
    /// </summary>
    private static string DescribeComponents(GameObject go)
    {
        return string.Join(",", go.GetComponents<Component>().Where(component => component != null).Select(component => component.GetType().Name));
    }

    /// <summary>
    /// Collects names from the leaf up to the root, then reverses them: a leaf Hips under Visual
    /// under Root gives "Root/Visual/Hips".
    /// </summary>
    private static string GetHierarchyPath(Transform transform)
    {
        List<string> names = new();
        for (Transform? current = transform; current != null; current = current.parent)
        {
            names.Add(current.name);
        }

        names.Reverse();
        return string.Join("/", names);
    }

    /// <summary>
    /// Returns the cached icon, else the embedded icon, else a drawn fallback. The result is cached
    /// under the exposed name either way, so each name is built at most once.
    /// </summary>
    private static Sprite? GetOrCreateIcon(DancerPrefabSpec spec)
    {
        if (Icons.TryGetValue(spec.ExposedPrefabName, out Sprite icon))
        {
            return icon;
        }

        Sprite? loaded = LoadEmbeddedIcon(spec) ?? CreateFallbackIcon(spec);
        Icons[spec.ExposedPrefabName] = loaded!;
        return loaded;
    }

    /// <summary>
    /// Looks for a raw 128 × 128 RGBA32 resource named after the exposed prefab name. A missing
    /// resource, or any length other than 65,536 bytes, returns null, which sends GetOrCreateIcon
    /// to the drawn fallback.
    /// </summary>
    private static Sprite? LoadEmbeddedIcon(DancerPrefabSpec spec)
    {
        string resourceName = $"RenlaFen.Resources.Icons.{spec.ExposedPrefabName}.rgba";
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            return null;
        }

        using MemoryStream memory = new();
        stream.CopyTo(memory);
        byte[] rawUnityRows = memory.ToArray();
        if (rawUnityRows.Length != 128 * 128 * 4)
        {
            return null;
        }

        Texture2D texture = new(128, 128, TextureFormat.RGBA32, false)
        {
            name = $"{spec.ExposedPrefabName}_IconTexture",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        // Rows are reversed before loading, because Unity's raw texture data starts with the
        // bottom row; a resource stored top row first then shows upright.
        byte[] bytes = FlipRawRgbaVertically(rawUnityRows, 128, 128);
        texture.LoadRawTextureData(bytes);
        // Apply with makeNoLongerReadable set to true uploads the pixels and frees the CPU copy,
        // so the texture cannot be read or edited afterwards.
        texture.Apply(false, true);

        // A pixels-per-unit value equal to the width makes the sprite one unit wide, with its
        // pivot at the centre.
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), texture.width);
        sprite.name = $"{spec.ExposedPrefabName}_Icon";
        UnityEngine.Object.DontDestroyOnLoad(texture);
        UnityEngine.Object.DontDestroyOnLoad(sprite);
        return sprite;
    }

    /// <summary>
    /// Copies row y to row height-1-y, one row of width × 4 bytes at a time. For 128 × 128, each
    /// row is 512 bytes and row 0 lands at offset 127 × 512 = 65,024. source must hold width ×
    /// height × 4 bytes.
    /// </summary>
    private static byte[] FlipRawRgbaVertically(byte[] source, int width, int height)
    {
        int rowBytes = width * 4;
        byte[] flipped = new byte[source.Length];
        for (int y = 0; y < height; y++)
        {
            Buffer.BlockCopy(source, y * rowBytes, flipped, (height - 1 - y) * rowBytes, rowBytes);
        }

        return flipped;
    }

    /// <summary>
    /// Draws a simple figure when no icon resource exists. Hair colour comes from name keywords and
    /// gown colour from a hash of the exposed name, so each dancer's colours are the same on every
    /// run.
    /// </summary>
    private static Sprite CreateFallbackIcon(DancerPrefabSpec spec)
    {
        Texture2D texture = new(128, 128, TextureFormat.RGBA32, false)
        {
            name = $"{spec.ExposedPrefabName}_IconTexture",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };

        Color32 skin = new(236, 188, 150, 255);
        Color32 hair = HairColorFor(spec.ExposedPrefabName);
        Color32 gown = ColorFromName(spec.ExposedPrefabName);
        // gownDark divides each gown channel by 3, and gold adds 70 to each channel capped at 255.
        // A gown of (200, 120, 90) gives gownDark (66, 40, 30) and gold (255, 190, 160).
        Color32 gownDark = new((byte)(gown.r / 3), (byte)(gown.g / 3), (byte)(gown.b / 3), 255);
        Color32 gold = new((byte)Mathf.Min(255, gown.r + 70), (byte)Mathf.Min(255, gown.g + 70), (byte)Mathf.Min(255, gown.b + 70), 255);
        Color32[] pixels = new Color32[128 * 128];

        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                // The border is a 5-pixel band on every edge: x or y below 5, or at least 123.
                bool border = x < 5 || y < 5 || x >= 123 || y >= 123;
                bool head = InEllipse(x, y, 64, 34, 21, 23);
                bool hairMass = InEllipse(x, y, 64, 29, 28, 22) && !InEllipse(x, y, 64, 43, 18, 14);
                bool neck = x >= 56 && x <= 72 && y >= 52 && y <= 67;
                bool skirt = InEllipse(x, y, 64, 83, 31, 36);
                bool bodice = InEllipse(x, y, 64, 98, 38, 25);
                bool stripe = y >= 70 && y <= 82 && Mathf.Abs(x - 64) < 18;
                bool armA = Mathf.Abs(x - 39 + ((y - 74) * 0.35f)) < 6f && y >= 58 && y <= 100;
                bool armB = Mathf.Abs(x - 89 - ((y - 74) * 0.35f)) < 6f && y >= 58 && y <= 100;
                bool sparkle = Mathf.Abs(x - 26) + Mathf.Abs(y - 28) < 9 || Mathf.Abs(x - 101) + Mathf.Abs(y - 92) < 8;

                // Each pixel starts as the gold border or the dark background, and every later
                // test overwrites earlier ones. So the sparkles lie on top of everything, hair
                // covers the head, and the head covers the stripe.
                Color32 pixel = border ? gold : gownDark;
                if (bodice) pixel = gownDark;
                if (skirt) pixel = gown;
                if (armA || armB || neck) pixel = skin;
                if (stripe) pixel = gold;
                if (head) pixel = skin;
                if (hairMass) pixel = hair;
                if (sparkle) pixel = new Color32(255, 236, 154, 255);
                pixels[y * 128 + x] = pixel;
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 128f);
        sprite.name = $"{spec.ExposedPrefabName}_Icon";
        UnityEngine.Object.DontDestroyOnLoad(texture);
        UnityEngine.Object.DontDestroyOnLoad(sprite);
        return sprite;
    }

    /// <summary>
    /// Fills the background with the kind's stone colour, draws a bone-coloured bar, then draws the
    /// kind's own shapes; later drawings overwrite earlier ones. Unlike dancer icons these are not
    /// cached, so each call builds a new texture.
    /// </summary>
    private static Sprite CreateStructureIcon(StructurePrefabSpec spec)
    {
        Texture2D texture = new(128, 128, TextureFormat.RGBA32, false)
        {
            name = $"{spec.PrefabName}_IconTexture",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };

        Color32 stone = spec.Kind == StructureKind.Monument ? new Color32(54, 62, 66, 255) : new Color32(45, 38, 31, 255);
        Color32 rune = new(55, 235, 190, 255);
        Color32 bone = new(145, 151, 145, 255);
        Color32 wood = new(95, 65, 39, 255);
        Color32[] pixels = Enumerable.Repeat(stone, 128 * 128).ToArray();

        DrawRect(pixels, 128, 12, 108, 104, 8, bone);
        switch (spec.Kind)
        {
            case StructureKind.Sigil:
                DrawRect(pixels, 128, 54, 24, 10, 76, wood);
                DrawRotatedRect(pixels, 128, 69, 41, 58, 9, -32f, rune);
                DrawRotatedRect(pixels, 128, 67, 63, 48, 9, -32f, rune);
                break;
            case StructureKind.Monument:
                DrawRect(pixels, 128, 38, 20, 52, 88, bone);
                DrawRect(pixels, 128, 56, 34, 8, 60, rune);
                DrawRotatedRect(pixels, 128, 72, 48, 43, 7, -32f, rune);
                DrawRotatedRect(pixels, 128, 70, 66, 35, 7, -32f, rune);
                break;
            case StructureKind.Totem:
                DrawRect(pixels, 128, 59, 24, 10, 82, wood);
                DrawRotatedRect(pixels, 128, 70, 45, 55, 9, -22f, wood);
                DrawRotatedRect(pixels, 128, 68, 66, 42, 8, -22f, wood);
                DrawRect(pixels, 128, 54, 84, 20, 20, rune);
                break;
        }

        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 128f);
        sprite.name = $"{spec.PrefabName}_Icon";
        UnityEngine.Object.DontDestroyOnLoad(texture);
        UnityEngine.Object.DontDestroyOnLoad(sprite);
        return sprite;
    }

    /// <summary>
    /// Fills the axis-aligned rectangle that starts at (x, y) and is w wide and h high. It is
    /// clipped to the size × size image, so parts outside are skipped instead of indexing out of
    /// range.
    /// </summary>
    private static void DrawRect(Color32[] pixels, int size, int x, int y, int w, int h, Color32 color)
    {
        for (int yy = Mathf.Max(0, y); yy < Mathf.Min(size, y + h); yy++)
        {
            for (int xx = Mathf.Max(0, x); xx < Mathf.Min(size, x + w); xx++)
            {
                pixels[yy * size + xx] = color;
            }
        }
    }

    /// <summary>
    /// Tests each pixel in a square of half-width span around (cx, cy) by rotating it into the
    /// rectangle's frame and checking both half-extents. Pixels outside the image are clipped.
    /// </summary>
    private static void DrawRotatedRect(Color32[] pixels, int size, int cx, int cy, int w, int h, float degrees, Color32 color)
    {
        float radians = degrees * Mathf.Deg2Rad;
        float cos = Mathf.Cos(radians);
        float sin = Mathf.Sin(radians);
        // span is 0.75 times the longer side, rounded up, which covers the rotated rectangle: for
        // 58 × 9 the span is 44, while the half-diagonal is about 29.3.
        int span = Mathf.CeilToInt(Mathf.Max(w, h) * 0.75f);
        for (int y = Mathf.Max(0, cy - span); y < Mathf.Min(size, cy + span); y++)
        {
            for (int x = Mathf.Max(0, cx - span); x < Mathf.Min(size, cx + span); x++)
            {
                float dx = x - cx;
                float dy = y - cy;
                float rx = (dx * cos) + (dy * sin);
                float ry = (-dx * sin) + (dy * cos);
                if (Mathf.Abs(rx) <= w * 0.5f && Mathf.Abs(ry) <= h * 0.5f)
                {
                    pixels[y * size + x] = color;
                }
            }
        }
    }

    /// <summary>
    /// Normalised ellipse test in which points on the edge count as inside; rx and ry must be
    /// non-zero.
    /// </summary>
    private static bool InEllipse(int x, int y, int cx, int cy, int rx, int ry)
    {
        float dx = (x - cx) / (float)rx;
        float dy = (y - cy) / (float)ry;
        return dx * dx + dy * dy <= 1f;
    }

    /// <summary>
    /// The first matching keyword wins, so the order of checks decides: "Calsafen_RedElfDancer"
    /// matches "Red", and a name with no keyword gets the last, default colour.
    /// </summary>
    private static Color32 HairColorFor(string prefabName)
    {
        if (prefabName.Contains("Blond") || prefabName.Contains("Emily"))
        {
            return new Color32(238, 194, 83, 255);
        }

        if (prefabName.Contains("Red") || prefabName.Contains("Diane") || prefabName.Contains("Freya"))
        {
            return new Color32(165, 62, 42, 255);
        }

        if (prefabName.Contains("Brunette") || prefabName.Contains("Martha"))
        {
            return new Color32(78, 45, 33, 255);
        }

        return new Color32(170, 148, 118, 255);
    }

    /// <summary>
    /// 32-bit FNV-1a hash of the name, computed unchecked so the multiply wraps. Three 7-bit slices
    /// of the hash are added to fixed bases, giving red 90–217, green 70–197 and blue 80–207, so no
    /// channel is very dark or fully bright.
    /// </summary>
    private static Color32 ColorFromName(string name)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char ch in name)
            {
                hash ^= ch;
                hash *= 16777619;
            }

            return new Color32((byte)(90 + (hash & 127)), (byte)(70 + ((hash >> 8) & 127)), (byte)(80 + ((hash >> 16) & 127)), 255);
        }
    }

    /// <summary>
    /// Depth-first, pre-order search of all descendants. It returns the first match in child order,
    /// or null when nothing matches; parent itself is not tested.
    /// </summary>
    private static Transform? FindDeepChild(Transform parent, string name)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == name)
            {
                return child;
            }

            Transform? result = FindDeepChild(child, name);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Dancer overload. It reads the group's four configured items, scales each amount, applies the
    /// Recover resources setting, then drops lines with a blank item or an amount that scaled to 0.
    /// With the standing defaults and a multiplier of 0.5, the recipe is FineWood 5, LinenThread 2,
    /// Coins 13, SurtlingCore 2.
    /// </summary>
    private void RegisterWithJotunn(GameObject prefab, DancerPrefabSpec spec, Sprite? icon)
    {
        Jotunn.Configs.RequirementConfig[] requirements = GetRequirements(spec.Group)
            .Select(requirement => new Jotunn.Configs.RequirementConfig(requirement.Item, ScaleAmount(requirement.Amount), 0, _recoverResources?.Value ?? requirement.Recover))
            .Where(requirement => !string.IsNullOrWhiteSpace(requirement.Item) && requirement.Amount > 0)
            .ToArray();

        RegisterWithJotunn(prefab, spec.DisplayName, spec.Description, requirements, icon);
    }

    /// <summary>
    /// Structure overload: the same conversion and filtering as the dancer overload, applied to the
    /// spec's fixed requirements.
    /// </summary>
    private void RegisterWithJotunn(GameObject prefab, string displayName, string description, RequirementSpec[] requirementSpecs, Sprite? icon)
    {
        Jotunn.Configs.RequirementConfig[] requirements = requirementSpecs
            .Select(requirement => new Jotunn.Configs.RequirementConfig(requirement.Item, ScaleAmount(requirement.Amount), 0, _recoverResources?.Value ?? requirement.Recover))
            .Where(requirement => !string.IsNullOrWhiteSpace(requirement.Item) && requirement.Amount > 0)
            .ToArray();

        RegisterWithJotunn(prefab, displayName, description, requirements, icon);
    }

    /// <summary>
    /// Keeps at most the first four lines, builds the PieceConfig from the cleaned table, category
    /// and station, and adds the piece through PieceManager. A blank station falls back to the
    /// empty string, meaning no station.
    /// </summary>
    private void RegisterWithJotunn(GameObject prefab, string displayName, string description, Jotunn.Configs.RequirementConfig[] requirements, Sprite? icon)
    {
        // With four configured lines per group and at most four per structure, this cut applies
        // only if a longer list is passed in.
        if (requirements.Length > 4)
        {
            requirements = requirements.Take(4).ToArray();
        }

        Jotunn.Configs.PieceConfig config = new()
        {
            Name = displayName,
            Description = description,
            Enabled = true,
            PieceTable = CleanConfigString(_pieceTable, "Hammer"),
            Category = CleanConfigString(_pieceCategory, "Calsafen"),
            CraftingStation = CleanConfigString(_requiredCraftingStation, string.Empty),
            Icon = icon!,
            Requirements = requirements
        };

        // The piece table and category are set on the CustomPiece as well as in its config.
        CustomPiece custom = new(prefab, true, config)
        {
            PieceTable = config.PieceTable,
            Category = config.Category
        };
        PieceManager.Instance.AddPiece(custom);
        DancerLogInfo($"Prepared recipe for '{displayName}': {string.Join(", ", requirements.Select(requirement => $"{requirement.Item} x{requirement.Amount}"))}");
    }

    /// <summary>
    /// Finds the public AddPieceCategory methods on PieceManager by reflection and calls the first
    /// one whose parameters are (string, string) or (string), returning after the first successful
    /// call. The order GetMethods returns is not specified, so neither is which matching overload
    /// runs first. A call that throws is logged and the search continues; if nothing succeeds, a
    /// warning is logged and the pieces still carry the category name.
    /// </summary>
    private void EnsurePieceCategory()
    {
        string pieceTable = CleanConfigString(_pieceTable, "Hammer");
        string category = CleanConfigString(_pieceCategory, "Calsafen");
        object manager = PieceManager.Instance;

        foreach (MethodInfo method in manager.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(method => method.Name == "AddPieceCategory"))
        {
            ParameterInfo[] parameters = method.GetParameters();
            try
            {
                if (parameters.Length == 2 && parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType == typeof(string))
                {
                    method.Invoke(manager, new object[] { pieceTable, category });
                    DancerLogInfo($"Ensured Calsafen hammer category '{category}' in table '{pieceTable}'.");
                    return;
                }

                if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
                {
                    method.Invoke(manager, new object[] { category });
                    DancerLogInfo($"Ensured Calsafen hammer category '{category}'.");
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Could not add Calsafen category using {method.Name}: {ex.Message}");
            }
        }

        Log.LogWarning($"Could not find Jotunn AddPieceCategory overload. Calsafen pieces will fall back to category '{category}' only.");
    }

    /// <summary>
    /// Four lines per group, in item order. Blank items and zero amounts are kept here; they are
    /// dropped when the recipe is built.
    /// </summary>
    private static RequirementSpec[] GetRequirements(DancerGroup group)
    {
        return group switch
        {
            DancerGroup.Standing => new[]
            {
                Requirement(_standingItem1, _standingItem1Amount),
                Requirement(_standingItem2, _standingItem2Amount),
                Requirement(_standingItem3, _standingItem3Amount),
                Requirement(_standingItem4, _standingItem4Amount)
            },
            DancerGroup.Sitting => new[]
            {
                Requirement(_sittingItem1, _sittingItem1Amount),
                Requirement(_sittingItem2, _sittingItem2Amount),
                Requirement(_sittingItem3, _sittingItem3Amount),
                Requirement(_sittingItem4, _sittingItem4Amount)
            },
            DancerGroup.Laying => new[]
            {
                Requirement(_layingItem1, _layingItem1Amount),
                Requirement(_layingItem2, _layingItem2Amount),
                Requirement(_layingItem3, _layingItem3Amount),
                Requirement(_layingItem4, _layingItem4Amount)
            },
            _ => Array.Empty<RequirementSpec>()
        };
    }

    /// <summary>
    /// Reads one configured pair: a null entry yields a blank item or an amount of 0, and Recover
    /// is always true here.
    /// </summary>
    private static RequirementSpec Requirement(ConfigEntry<string>? item, ConfigEntry<int>? amount)
    {
        return new RequirementSpec(CleanConfigString(item, string.Empty), amount?.Value ?? 0, true);
    }

    /// <summary>
    /// Trims the value and falls back when it is null or blank: " Hammer " gives "Hammer", and "
    /// " gives the fallback.
    /// </summary>
    private static string CleanConfigString(ConfigEntry<string>? entry, string fallback)
    {
        string value = entry?.Value?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>
    /// Console command for RemoveCalsafenPieces: "calsafen_remove [radius]".
    /// </summary>
    private sealed class RemoveCalsafenPiecesCommand : ConsoleCommand
    {
        public override string Name => "calsafen_remove";

        public override string Help => "Removes placed Calsafen pieces, or only those within [radius] metres of the player.";

        /// <summary>
        /// Without an argument every Calsafen piece is removed. The radius is parsed with the
        /// invariant culture, so "12.5" works and "12,5" fails; a failed parse prints the usage
        /// line and removes nothing. Any extra arguments are ignored.
        /// </summary>
        public override void Run(string[] args)
        {
            float? radius = null;
            if (args.Length > 0)
            {
                if (!float.TryParse(args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value))
                {
                    global::Console.instance.AddString($"{Name} [radius]: {Help}");
                    return;
                }

                radius = value;
            }

            global::Console.instance.AddString($"Removed {RemoveCalsafenPieces(radius)} Calsafen pieces.");
        }
    }

    /// <summary>
    /// Prefix on Player.RemovePiece, applied by PatchAll in Awake.
    /// </summary>
    [HarmonyPatch(typeof(Player), "RemovePiece")]
    private static class PlayerRemovePiecePatch
    {
        /// <summary>
        /// Looked up once, when the class is first used; it is null if Player has no such field,
        /// and then every removal is handed to the game.
        /// </summary>
        private static readonly FieldInfo? HoveringPieceField = AccessTools.Field(typeof(Player), "m_hoveringPiece");

        /// <summary>
        /// Returning false skips the game's RemovePiece, so Calsafen pieces are destroyed here instead.
        /// Returning true hands non-Calsafen pieces, and Calsafen pieces inside a ward this player cannot
        /// access, back to the game.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            // Anything that is not a live Calsafen piece goes back to the game's own removal.
            if (HoveringPieceField?.GetValue(__instance) is not Piece piece || piece == null || !IsCalsafenPiece(piece))
            {
                return true;
            }

            // Inside a ward this player cannot access, the game's removal takes over and applies
            // its own handling.
            if (!PrivateArea.CheckAccess(piece.transform.position, 0f, false))
            {
                return true;
            }

            // As the game's removal does, the costs marked for recovery are dropped first.
            piece.DropResources();
            // Same destroy path as the console command, so ownership is claimed first when another
            // peer owns the piece.
            DestroyCalsafenPiece(piece);
            return false;
        }

        /// <summary>
        /// Forwards to the plugin's test, so the prefix and the console command use one naming
        /// rule.
        /// </summary>
        private static bool IsCalsafenPiece(Piece piece)
        {
            return RenlaFenPlugin.IsCalsafenPiece(piece);
        }
    }
}
