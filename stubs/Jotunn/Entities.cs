// Replacement for Jotunn's entities (CustomPiece, CustomItem, CustomRecipe, CustomCreature),
// written from its callers (see README).
using System;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>
    /// A build piece prefab with its config. Name, description, icon and enabled flag go onto the
    /// Piece at once; table, category, costs and station are applied when the game's data is up.
    /// fixReference is accepted for Jotunn's signature: these bundles carry no mock references.
    /// </summary>
    public class CustomPiece
    {
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig pieceConfig)
        {
            Config = pieceConfig ?? new PieceConfig();
            PiecePrefab = prefab;
            Piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            PieceTable = Config.PieceTable;
            Category = Config.Category;
            if (Piece != null)
            {
                if (Config.Name != null)
                {
                    Piece.m_name = Config.Name;
                }
                if (Config.Description != null)
                {
                    Piece.m_description = Config.Description;
                }
                if (Config.Icon != null)
                {
                    Piece.m_icon = Config.Icon;
                }
                Piece.m_enabled = Config.Enabled;
            }
        }

        public GameObject PiecePrefab { get; }

        public Piece Piece { get; }

        public string PieceTable { get; set; }

        public string Category { get; set; }

        internal PieceConfig Config { get; }
    }

    /// <summary>
    /// An item prefab loaded by name from a bundle. The config's name and description go onto the
    /// item's shared data at once; with a config it also gets a recipe "Recipe_&lt;prefab&gt;" (off
    /// unless Enabled), whose costs and station are resolved when ObjectDB comes up.
    /// </summary>
    public class CustomItem
    {
        public CustomItem(AssetBundle assetBundle, string assetName, bool fixReference, ItemConfig itemConfig)
        {
            ItemConfig config = itemConfig ?? new ItemConfig();
            if (assetBundle != null)
            {
                AssetManager.Instance.IndexBundle(assetBundle);
                ItemPrefab = assetBundle.LoadAsset<GameObject>(assetName);
            }
            if (ItemPrefab == null)
            {
                Main.Log.LogWarning($"CustomItem: no prefab '{assetName}' in the asset bundle.");
                return;
            }
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null)
            {
                Main.Log.LogWarning($"CustomItem: prefab '{ItemPrefab.name}' has no ItemDrop.");
                return;
            }
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (config.Name != null)
            {
                shared.m_name = config.Name;
            }
            if (config.Description != null)
            {
                shared.m_description = config.Description;
            }
            if (itemConfig != null)
            {
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + ItemPrefab.name;
                recipe.m_item = ItemDrop;
                recipe.m_amount = config.Amount;
                recipe.m_enabled = config.Enabled;
                recipe.m_minStationLevel = config.MinStationLevel;
                Recipe = new CustomRecipe(recipe)
                {
                    CraftingStation = config.CraftingStation,
                    Requirements = config.Requirements
                };
            }
        }

        public GameObject ItemPrefab { get; }

        public ItemDrop ItemDrop { get; }

        /// <summary>Null when no config was given.</summary>
        public CustomRecipe Recipe { get; }
    }

    /// <summary>
    /// A CustomItem's recipe, kept by ItemManager with the station name and requirement configs
    /// that are resolved against ObjectDB.
    /// </summary>
    public class CustomRecipe
    {
        internal CustomRecipe(Recipe recipe)
        {
            Recipe = recipe;
        }

        public Recipe Recipe { get; }

        internal string CraftingStation { get; set; }

        internal RequirementConfig[] Requirements { get; set; }
    }

    /// <summary>A creature prefab loaded by name from a bundle, with the config's name and faction applied.</summary>
    public class CustomCreature
    {
        public CustomCreature(AssetBundle assetBundle, string assetName, bool fixReference, CreatureConfig creatureConfig)
        {
            CreatureConfig config = creatureConfig ?? new CreatureConfig();
            if (assetBundle != null)
            {
                AssetManager.Instance.IndexBundle(assetBundle);
                Prefab = assetBundle.LoadAsset<GameObject>(assetName);
            }
            if (Prefab == null)
            {
                Main.Log.LogWarning($"CustomCreature: no prefab '{assetName}' in the asset bundle.");
                return;
            }
            Character character = Prefab.GetComponent<Character>();
            if (character == null)
            {
                return;
            }
            if (config.Name != null)
            {
                character.m_name = config.Name;
            }
            if (config.Faction.HasValue)
            {
                character.m_faction = config.Faction.Value;
            }
        }

        public GameObject Prefab { get; }
    }
}
