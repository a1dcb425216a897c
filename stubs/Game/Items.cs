// Stand-in for the game's items (ObjectDB, ItemDrop, Recipe, Inventory, Fish): not the game. An
// inventory is a width x height grid; adding stacks onto items of the same name and quality up to
// the max stack size, then takes free slots, and fails, adding nothing, without room.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    private Dictionary<int, GameObject> m_itemByHash = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_itemByHash = new Dictionary<int, GameObject>();
        foreach (GameObject item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith) =>
        m_items.Select(go => go.GetComponent<ItemDrop>())
            .Where(drop => drop != null && drop.m_itemData.m_shared.m_itemType == type && drop.name.StartsWith(startWith))
            .ToList();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public enum ItemType
        {
            Material,
            Consumable,
            Tool,
            Helmet,
            Fish,
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public SharedData m_shared = new();

        /// <summary>A copy that shares the item type's data, as the game's does.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public PieceTable m_buildPieces;
        }
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Fish : MonoBehaviour
{
    public List<BaitSetting> m_baits = new();

    public class BaitSetting
    {
        public ItemDrop m_bait;
    }
}

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    /// <summary>The game's way to put a number of a prefab's items in, at quality 1.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_quality = 1;
        return AddItem(item);
    }

    /// <summary>
    /// Nothing is signalled when the inventory changes, while the game's inventory calls its change
    /// callback after each add or remove.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        List<ItemDrop.ItemData> stacks = m_inventory
            .Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < maxStack)
            .ToList();
        int room = stacks.Sum(i => maxStack - i.m_stack) + (m_width * m_height - m_inventory.Count) * maxStack;
        if (item.m_stack <= 0 || room < item.m_stack) return false;

        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in stacks)
        {
            int moved = Mathf.Min(left, maxStack - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Mathf.Min(left, maxStack);
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}
