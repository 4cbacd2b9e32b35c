// Replacement for Jotunn's config classes (PieceConfig, ItemConfig, CreatureConfig, RequirementConfig),
// written from its callers (see README).
using System;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>How a build piece is named, priced and placed in a piece table.</summary>
    public class PieceConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public bool Enabled { get; set; } = true;

        /// <summary>An item with build pieces ("Hammer") or a piece table prefab name.</summary>
        public string PieceTable { get; set; }

        /// <summary>A vanilla category name (Misc, Furniture, ...) or a custom tab name.</summary>
        public string Category { get; set; }

        /// <summary>Station prefab name (piece_workbench) or plain name (Workbench); empty = none.</summary>
        public string CraftingStation { get; set; }

        public Sprite Icon { get; set; }

        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
    }

    /// <summary>An item's display texts and its recipe (with no requirements a free one).</summary>
    public class ItemConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public int Amount { get; set; } = 1;

        public bool Enabled { get; set; } = true;

        public string CraftingStation { get; set; }

        public int MinStationLevel { get; set; } = 1;

        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
    }

    public class CreatureConfig
    {
        public string Name { get; set; }

        /// <summary>Left unset, the prefab keeps its own faction.</summary>
        public Character.Faction? Faction { get; set; }
    }

    /// <summary>One cost line: an item prefab name and amounts; resolved to an ItemDrop when applied.</summary>
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; }

        public int Amount { get; }

        public int AmountPerLevel { get; }

        public bool Recover { get; }
    }
}
