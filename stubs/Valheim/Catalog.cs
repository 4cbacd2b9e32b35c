// Stand-in for the game's vanilla prefabs that the plug-in names by string (game stand-in; see README).
// Built once, parked under the inactive "_VanillaPrefabs" object, so they get no lifecycle;
// Instantiate gives live copies.
using System.Collections.Generic;
using UnityEngine;

internal static class VanillaCatalog
{
    private static readonly string[] ItemNames =
    {
        "FineWood", "LinenThread", "Coins", "SurtlingCore", "DeerHide", "Stone", "Bronze", "BlackMarble", "Wood",
        "RoundLog", "BoneFragments", "Resin", "Iron", "Silver", "Feathers", "Blueberries", "Raspberry", "Carrot",
        "Turnip", "Hammer"
    };

    private static GameObject s_root;
    private static GameObject s_objectDBPrefab;
    private static readonly List<GameObject> s_scenePrefabs = new List<GameObject>();

    /// <summary>The game's English words for the vanilla tokens (keys without "$").</summary>
    internal static readonly Dictionary<string, string> EnglishWords = new Dictionary<string, string>
    {
        { "piece_woodpole", "Wood pole" },
        { "piece_woodpole2", "Long wood pole" },
        { "piece_stonefloor2x2", "Stone floor 2x2" },
        { "piece_stonefloor4x4", "Stone floor 4x4" },
        { "piece_stonestair", "Stone stair" },
        { "piece_stonewall1x1", "Stone wall 1x1" },
        { "piece_stonewall2x1", "Stone wall 2x1" },
        { "piece_darkwoodpole4", "Dark wood pole" },
        { "piece_darkwoodbeam", "Dark wood beam" },
        { "piece_dvergr_lantern", "Dvergr lantern" },
        { "piece_banner01", "Banner" },
        { "piece_groundtorch", "Standing torch" },
        { "piece_workbench", "Workbench" },
        { "piece_guardstone", "Ward" },
        { "enemy_boar", "Boar" },
        { "item_finewood", "Fine wood" },
        { "item_linenthread", "Linen thread" },
        { "item_coins", "Coins" },
        { "item_surtlingcore", "Surtling core" },
        { "item_deerhide", "Deer hide" },
        { "item_stone", "Stone" },
        { "item_bronze", "Bronze" },
        { "item_blackmarble", "Black marble" },
        { "item_wood", "Wood" },
        { "item_roundlog", "Core wood" },
        { "item_bonefragments", "Bone fragments" },
        { "item_resin", "Resin" },
        { "item_iron", "Iron" },
        { "item_silver", "Silver" },
        { "item_feathers", "Feathers" },
        { "item_blueberries", "Blueberries" },
        { "item_raspberry", "Raspberries" },
        { "item_carrot", "Carrot" },
        { "item_turnip", "Turnip" },
        { "item_hammer", "Hammer" }
    };

    /// <summary>A parked object with the game's ObjectDB (vanilla items; no vanilla recipe is named by the plug-in).</summary>
    internal static GameObject ObjectDBPrefab
    {
        get
        {
            EnsureBuilt();
            return s_objectDBPrefab;
        }
    }

    /// <summary>The prefabs of the game's ZNetScene: items, pieces, effects, Boar and Player.</summary>
    internal static List<GameObject> ScenePrefabs
    {
        get
        {
            EnsureBuilt();
            return s_scenePrefabs;
        }
    }

    private static void EnsureBuilt()
    {
        if (s_root != null)
        {
            return;
        }

        s_scenePrefabs.Clear();
        s_root = new GameObject("_VanillaPrefabs");
        s_root.SetActive(false);

        Dictionary<string, ItemDrop> items = new Dictionary<string, ItemDrop>();
        List<GameObject> itemPrefabs = new List<GameObject>();
        foreach (string itemName in ItemNames)
        {
            GameObject item = NewPrefab(itemName, "item");
            item.AddComponent<ZNetView>().m_persistent = true;
            ItemDrop drop = item.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + itemName.ToLowerInvariant();
            // Every item other than Hammer and Coins stacks to 50 here. In the game the metal bars
            // (Bronze, Iron, Silver) stack to 30.
            drop.m_itemData.m_shared.m_maxStackSize = itemName == "Hammer" ? 1 : itemName == "Coins" ? 999 : 50;
            item.AddComponent<ZSyncTransform>();
            item.AddComponent<Rigidbody>();
            item.AddComponent<BoxCollider>();
            items[itemName] = drop;
            itemPrefabs.Add(item);
        }

        GameObject workbench = NewPiece("piece_workbench", "$piece_workbench", Piece.PieceCategory.Crafting, null,
            Req(items["Wood"], 10));
        CraftingStation station = workbench.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";

        // The stone floor, stair and wall pieces name the workbench as their crafting station
        // here. In the game those pieces need the stonecutter.
        List<GameObject> pieces = new List<GameObject>
        {
            NewPiece("piece_woodpole", "$piece_woodpole", Piece.PieceCategory.BuildingWorkbench, station, Req(items["Wood"], 1)),
            NewPiece("piece_woodpole2", "$piece_woodpole2", Piece.PieceCategory.BuildingWorkbench, station, Req(items["Wood"], 2)),
            NewPiece("piece_stonefloor2x2", "$piece_stonefloor2x2", Piece.PieceCategory.BuildingStonecutter, station, Req(items["Stone"], 6)),
            NewPiece("piece_stonefloor4x4", "$piece_stonefloor4x4", Piece.PieceCategory.BuildingStonecutter, station, Req(items["Stone"], 12)),
            NewPiece("piece_stonestair", "$piece_stonestair", Piece.PieceCategory.BuildingStonecutter, station, Req(items["Stone"], 8)),
            NewPiece("piece_stonewall1x1", "$piece_stonewall1x1", Piece.PieceCategory.BuildingStonecutter, station, Req(items["Stone"], 3)),
            NewPiece("piece_stonewall2x1", "$piece_stonewall2x1", Piece.PieceCategory.BuildingStonecutter, station, Req(items["Stone"], 6)),
            NewPiece("piece_darkwoodpole4", "$piece_darkwoodpole4", Piece.PieceCategory.BuildingWorkbench, station, Req(items["FineWood"], 2), Req(items["Resin"], 1)),
            NewPiece("piece_darkwoodbeam", "$piece_darkwoodbeam", Piece.PieceCategory.BuildingWorkbench, station, Req(items["FineWood"], 2), Req(items["Resin"], 1)),
            NewPiece("piece_dvergr_lantern", "$piece_dvergr_lantern", Piece.PieceCategory.Furniture, station, Req(items["Iron"], 1), Req(items["SurtlingCore"], 1)),
            NewPiece("piece_banner01", "$piece_banner01", Piece.PieceCategory.Furniture, station, Req(items["FineWood"], 2), Req(items["LinenThread"], 2)),
            NewPiece("piece_groundtorch", "$piece_groundtorch", Piece.PieceCategory.Furniture, null, Req(items["Wood"], 2), Req(items["Resin"], 2)),
            workbench,
            NewPiece("guard_stone", "$piece_guardstone", Piece.PieceCategory.Misc, station, Req(items["FineWood"], 5), Req(items["SurtlingCore"], 1))
        };
        pieces[pieces.Count - 1].AddComponent<PrivateArea>();

        GameObject hammerTable = NewPrefab("_HammerPieceTable", null);
        PieceTable table = hammerTable.AddComponent<PieceTable>();
        table.m_pieces.AddRange(pieces);
        items["Hammer"].m_itemData.m_shared.m_buildPieces = table;

        Dictionary<string, GameObject> effects = new Dictionary<string, GameObject>();
        foreach (string effectName in new[] { "vfx_spawn", "fx_creature_tamed", "vfx_boar_love", "vfx_HitSparks", "vfx_clubhit", "vfx_boar_death" })
        {
            effects[effectName] = NewPrefab(effectName, null);
        }

        GameObject boarDeathSound = NewPrefab("sfx_boar_death", null);
        boarDeathSound.AddComponent<AudioSource>();
        effects["sfx_boar_death"] = boarDeathSound;

        GameObject boar = NewPrefab("Boar", null);
        boar.AddComponent<ZNetView>().m_persistent = true;
        Humanoid boarHumanoid = boar.AddComponent<Humanoid>();
        boarHumanoid.m_name = "$enemy_boar";
        boarHumanoid.m_faction = Character.Faction.ForestMonsters;
        boarHumanoid.m_deathEffects = Effects(effects["sfx_boar_death"], effects["vfx_boar_death"]);
        // This Boar's MonsterAI gets no consume items, so it never searches for or eats food, and
        // the prefab has no Procreation. The game's Boar eats listed foods, is tamed by them and
        // breeds.
        boar.AddComponent<MonsterAI>();
        Tameable boarTameable = boar.AddComponent<Tameable>();
        boarTameable.m_tamedEffect = Effects(effects["fx_creature_tamed"]);
        boarTameable.m_petEffect = Effects(effects["vfx_boar_love"]);
        boar.AddComponent<ZSyncTransform>();
        boar.AddComponent<Rigidbody>();
        boar.AddComponent<CapsuleCollider>();
        boar.AddComponent<CharacterDrop>();

        GameObject player = NewPrefab("Player", null);
        player.AddComponent<ZNetView>();
        player.AddComponent<Player>();
        player.AddComponent<PlayerController>();
        player.AddComponent<ZSyncTransform>();
        player.AddComponent<Rigidbody>();
        player.AddComponent<CapsuleCollider>();
        GameObject visual = NewChild(player, "Visual");
        visual.AddComponent<Animator>();
        NewChild(NewChild(visual, "Spine"), "Chest");

        GameObject objectDB = NewPrefab("ObjectDB", null);
        ObjectDB db = objectDB.AddComponent<ObjectDB>();
        db.m_items.AddRange(itemPrefabs);
        s_objectDBPrefab = objectDB;

        s_scenePrefabs.AddRange(itemPrefabs);
        s_scenePrefabs.AddRange(pieces);
        s_scenePrefabs.AddRange(effects.Values);
        s_scenePrefabs.Add(boar);
        s_scenePrefabs.Add(player);
    }

    private static GameObject NewPrefab(string name, string layer)
    {
        GameObject go = NewChild(s_root, name);
        if (layer != null)
        {
            go.layer = LayerMask.NameToLayer(layer);
        }

        return go;
    }

    private static GameObject NewChild(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.layer = parent.layer;
        return go;
    }

    private static GameObject NewPiece(string name, string token, Piece.PieceCategory category, CraftingStation station, params Piece.Requirement[] resources)
    {
        GameObject go = NewPrefab(name, "piece");
        go.AddComponent<ZNetView>().m_persistent = true;
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_category = category;
        piece.m_craftingStation = station;
        piece.m_resources = resources;
        go.AddComponent<WearNTear>();
        go.AddComponent<BoxCollider>();
        // The model's renderer has its material slot, as the game's pieces have.
        NewChild(go, "model").AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = name } };
        return go;
    }

    private static Piece.Requirement Req(ItemDrop item, int amount)
    {
        return new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true };
    }

    private static EffectList Effects(params GameObject[] prefabs)
    {
        EffectList list = new EffectList();
        list.m_effectPrefabs = new EffectList.EffectData[prefabs.Length];
        for (int i = 0; i < prefabs.Length; i++)
        {
            list.m_effectPrefabs[i] = new EffectList.EffectData { m_prefab = prefabs[i], m_enabled = true };
        }

        return list;
    }
}
