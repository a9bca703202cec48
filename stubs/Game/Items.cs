// STAND-IN for the game's items, inventories and item database, which cannot be had here. An inventory
// really places, stacks, removes, moves, saves and loads items (loading through ObjectDB's prefab), and
// every change calls m_onChanged. Only the members the plug-in, its patches and the host use.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public sealed class ItemDrop : MonoBehaviour
{
    /// <summary>Items lying on the ground of this world.</summary>
    public static readonly List<ItemData> s_dropped = new List<ItemData>();

    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// In the game, DropItem instantiates the item's drop prefab in the world. This stub only adds
    /// a copy of the data to s_dropped, prints the position and makes a bare GameObject, ignoring
    /// rotation.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemData dropped = item.Clone();
        if (amount > 0) dropped.m_stack = amount;
        s_dropped.Add(dropped);
        Console.WriteLine("[Game] Dropped " + dropped.m_stack + " x " + dropped.m_shared.m_name + " at " + position);
        var go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : "item");
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = dropped;
        return drop;
    }

    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public sealed class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public bool m_teleportable = true;
            public bool m_questItem;
            public int m_toolTier;
        }
    }
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p.name == name);
}

public sealed class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    private const int Version = 1;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    private void Changed() => m_onChanged?.Invoke();

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { slot = new Vector2i(x, y); return true; }
        slot = default;
        return false;
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_maxStackSize > 1 && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    /// <summary>How many of this item there is room for.</summary>
    private int Room(ItemDrop.ItemData item)
    {
        int room = 0;
        foreach (ItemDrop.ItemData held in m_inventory)
            if (held != item && Stacks(held, item)) room += Math.Max(0, held.m_shared.m_maxStackSize - held.m_stack);
        int free = m_width * m_height - m_inventory.Count;
        return room + free * Math.Max(1, item.m_shared.m_maxStackSize);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack < 0 ? item.m_stack : stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && Room(drop.m_itemData) >= (stack < 0 ? 1 : stack);
    }

    /// <summary>
    /// Tops up matching stacks, then takes empty slots. What fits leaves item.m_stack; true when all of
    /// it fitted.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool changed = false;
        foreach (ItemDrop.ItemData held in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (held == item || !Stacks(held, item)) continue;
            int move = Math.Min(item.m_stack, held.m_shared.m_maxStackSize - held.m_stack);
            if (move <= 0) continue;
            held.m_stack += move;
            item.m_stack -= move;
            changed = true;
        }
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        while (item.m_stack > 0 && FindEmptySlot(out Vector2i slot))
        {
            ItemDrop.ItemData placed = item.m_stack <= max ? item : item.Clone();
            placed.m_stack = Math.Min(item.m_stack, max);
            placed.m_gridPos = slot;
            if (placed != item) item.m_stack -= placed.m_stack;
            m_inventory.Add(placed);
            changed = true;
            if (placed == item) break;
        }
        if (changed) Changed();
        return item.m_stack <= 0 || m_inventory.Contains(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount <= 0) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>
    /// The game's drag and drop: moves amount of an item from another inventory onto the slot x, y,
    /// which must be empty or hold the same item with room.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!fromInventory.ContainsItem(item) || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (!Stacks(there, item)) return false;
            amount = Math.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            if (amount <= 0) return false;
            there.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData moved = item.Clone();
            moved.m_stack = amount;
            moved.m_gridPos = new Vector2i(x, y);
            moved.m_equipped = false;
            m_inventory.Add(moved);
        }
        if (amount >= item.m_stack) fromInventory.RemoveItem(item);
        else fromInventory.RemoveItem(item, amount);
        Changed();
        return true;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value ?? "");
            }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_cheated);
        }
    }

    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        if (version != Version) throw new InvalidOperationException("Unknown inventory version " + version);
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            var item = new ItemDrop.ItemData
            {
                m_stack = pkg.ReadInt(),
                m_durability = pkg.ReadSingle(),
                m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt()),
                m_equipped = pkg.ReadBool(),
                m_quality = pkg.ReadInt(),
                m_variant = pkg.ReadInt(),
                m_crafterID = pkg.ReadLong(),
                m_crafterName = pkg.ReadString(),
            };
            int custom = pkg.ReadInt();
            for (int c = 0; c < custom; c++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            item.m_cheated = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Console.WriteLine("[Game] Failed to find item prefab " + prefabName);
                continue;
            }
            item.m_shared = drop.m_itemData.m_shared;
            item.m_dropPrefab = prefab;
            m_inventory.Add(item);
        }
        Changed();
    }
}
