// Stand-in for the game Valheim (assembly_valheim): items, inventories, recipes, the item database, skills.
// Not the real game.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Blocking, Bows, Pickaxes, Fishing
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // Spawns item.m_dropPrefab at the spot, carrying a copy of the item holding `amount`.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Tool:
                case ItemType.Utility:
                case ItemType.Torch:
                case ItemType.Trinket:
                    return true;
            }
            return false;
        }

        public enum ItemType
        {
            None, Material, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, TwoHandedWeapon, Torch, Shoulder, Utility, Tool,
            TwoHandedWeaponLeft, Trinket
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public Skills.SkillType m_skillType;
            public PieceTable m_buildPieces;
        }
    }
}

// A grid of width x height slots, one item (a stack) per slot.
public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    /// <summary>
    /// Items here have no grid position, and slots are counted only by list length, whereas in the
    /// game each item holds a position in the grid.
    /// </summary>
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    // Tops up matching stacks, then fills empty slots; all or nothing.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        if (max > 1)
        {
            foreach (ItemDrop.ItemData s in m_inventory)
            {
                if (SameStack(s, item)) room += Math.Max(0, max - s.m_stack);
            }
        }
        if (room < item.m_stack) return false;

        int left = item.m_stack;
        if (max > 1)
        {
            foreach (ItemDrop.ItemData s in m_inventory)
            {
                if (left == 0) break;
                if (!SameStack(s, item) || s.m_stack >= max) continue;
                int n = Math.Min(left, max - s.m_stack);
                s.m_stack += n;
                left -= n;
            }
        }
        while (left > 0)
        {
            int n = Math.Min(left, max);
            left -= n;
            ItemDrop.ItemData stack = left == 0 ? item : item.Clone();
            stack.m_stack = n;
            m_inventory.Add(stack);
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int free = 0;
        foreach (ItemDrop.ItemData s in m_inventory)
        {
            if (s.m_shared.m_name == name && s.m_worldLevel == (int)worldLevel)
            {
                free += Math.Max(0, s.m_shared.m_maxStackSize - s.m_stack);
            }
        }
        return free;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<string, GameObject> m_itemByName = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject go in m_items)
        {
            if (go != null) m_itemByName[go.name] = go;
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_itemByName.TryGetValue(name, out GameObject go) ? go : null;

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe r in m_recipes)
        {
            if (r != null && r.m_enabled && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return r;
            }
        }
        return null;
    }
}
