// Stand-in for Valheim's build classes: Piece (+Requirement, PieceCategory), PieceTable, CraftingStation,
// WearNTear, Container and PrivateArea (the ward) (game stand-in; see README).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A build piece. Its creator (a player id) is kept in the ZDO ("creator").</summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Max = 5,
        All = 100
    }

    /// <summary>One cost line: an item and its amount (m_recover: given back when the piece is removed).</summary>
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    // Placement rules (the placement itself is not part of the stand-in).
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnFloor;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_onlyInTeleportArea;
    public bool m_allowedInDungeons;
    public bool m_canBeRemoved = true;
    public bool m_clipGround;
    public bool m_clipEverything;

    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("creator", uid);
        }
    }

    /// <summary>Drops each cost item marked m_recover above the piece, in stacks of at most its stack size.</summary>
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement.m_resItem == null || !requirement.m_recover)
            {
                continue;
            }

            for (int amount = requirement.m_amount; amount > 0;)
            {
                ItemDrop drop = Instantiate(requirement.m_resItem.gameObject, transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
                drop.m_itemData.m_stack = Mathf.Min(amount, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                amount -= drop.m_itemData.m_stack;
            }
        }
    }

}

/// <summary>The pieces a tool (the Hammer) can build, with its category tabs.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>A piece's wear and support (not simulated in the stand-in).</summary>
public class WearNTear : MonoBehaviour
{
}

/// <summary>A chest: an inventory of m_width x m_height slots.</summary>
public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone;

    private Inventory m_inventory;

    private void Awake()
    {
        m_inventory = new Inventory(m_width, m_height);
    }
}

/// <summary>A ward: only its creator (ZDO "creator") has access within m_radius.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    /// <summary>False when a ward covering the point (horizontal distance) denies the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true)
    {
        foreach (PrivateArea area in s_allAreas)
        {
            if (area != null && area.IsInside(point, radius) && !area.HaveLocalAccess())
            {
                return false;
            }
        }

        return true;
    }

    private bool IsInside(Vector3 point, float radius)
    {
        Vector3 offset = point - transform.position;
        offset.y = 0f;
        return offset.magnitude < m_radius + radius;
    }

    private bool HaveLocalAccess()
    {
        long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        if (playerID == 0L || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }

        return m_nview.GetZDO().GetLong("creator", 0L) == playerID;
    }
}
