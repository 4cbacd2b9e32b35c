// Stand-in for Valheim's item classes: ItemDrop (+ItemData, SharedData), Inventory, Recipe
// (game stand-in; see README).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>An item lying in the world. Its stack is kept in the ZDO ("stack").</summary>
public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        /// <summary>What all items of one kind share (name, description, stack size, build pieces).</summary>
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        /// <summary>A copy of this item; the shared data stays shared, as in the game.</summary>
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }
    }

    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;
    private Rigidbody m_body;

    /// <summary>Finds its prefab in ObjectDB by its name (without "(Clone)").</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ZNetView.GetPrefabName(gameObject.name)) : null;
        if (prefab != null)
        {
            m_itemData.m_dropPrefab = prefab;
        }
    }

    /// <summary>Loads the stack from the ZDO (the view may wake after this component), or stores it.</summary>
    private void Start()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            int stack = m_nview.GetZDO().GetInt("stack", 0);
            if (stack > 0)
            {
                m_itemData.m_stack = stack;
            }
            else if (m_nview.IsOwner())
            {
                m_nview.GetZDO().Set("stack", m_itemData.m_stack);
            }
        }
    }

    /// <summary>An item that fell to the ground (ZoneSystem height) lies still there (the terrain stands in for collision).</summary>
    private void FixedUpdate()
    {
        if (m_body == null || m_body.isKinematic || ZoneSystem.instance == null)
        {
            return;
        }

        Vector3 position = transform.position;
        float ground = ZoneSystem.instance.GetGroundHeight(position);
        if (position.y <= ground)
        {
            position.y = ground;
            transform.position = position;
            m_body.linearVelocity = Vector3.zero;
            m_body.angularVelocity = Vector3.zero;
            m_body.Sleep();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = GetHoverName();
        return m_itemData.m_stack > 1 ? text + " x" + m_itemData.m_stack : text;
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(m_itemData.m_shared.m_name);
    }
}

/// <summary>A grid of item stacks (width x height slots).</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    /// <summary>
    /// Adds amount items of the prefab (copies of its ItemData): fills stacks of the same item up to
    /// its stack size, then free slots. Returns the last stack it filled, or null if none.
    /// </summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }

        ItemDrop.ItemData last = null;
        int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (amount > 0 && item.m_shared.m_name == drop.m_itemData.m_shared.m_name && item.m_stack < maxStack)
            {
                int added = Mathf.Min(amount, maxStack - item.m_stack);
                item.m_stack += added;
                amount -= added;
                last = item;
            }
        }

        while (amount > 0 && m_inventory.Count < m_width * m_height)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = Mathf.Min(amount, maxStack);
            item.m_dropPrefab = prefab;
            m_inventory.Add(item);
            amount -= item.m_stack;
            last = item;
        }

        return last;
    }

    /// <summary>Takes one from the item's stack; an emptied stack leaves the inventory.</summary>
    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Contains(item))
        {
            return false;
        }

        item.m_stack--;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }

        return true;
    }

}

/// <summary>How to craft an item: its amount, station and costs.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
