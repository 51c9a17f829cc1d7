// Stand-in for the game's items (ItemDrop with ItemData and SharedData, Inventory, ObjectDB,
// Recipe, Piece, Localization): plain bodies that do what the game does with a stack.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class SharedData
    {
        public string m_name = string.Empty;
        public int m_maxStackSize = 1;
        public Sprite[] m_icons = new Sprite[0];
        public bool m_useDurability;
        public float m_maxDurability = 100f;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        /// <summary>
        /// Ignores the item's quality. In the game, maximum durability also grows with each quality
        /// level.
        /// </summary>
        public float GetMaxDurability() => m_shared.m_maxDurability;
    }

    public ItemData m_itemData = new();
    public ZNetView m_nview;
    public bool m_autoPickup = true;
    public Humanoid m_pickupRequester;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Spawns a drop of the item's prefab holding amount of it.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ZNetView.m_forceDisableInit = true;
        ItemDrop drop;
        try
        {
            drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }

        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_nview.Init();
        return drop;
    }

    /// <summary>A dropped item is not picked up again by walking over it.</summary>
    public void OnPlayerDrop() => m_autoPickup = false;

    public void Pickup(Humanoid character)
    {
        if (m_nview != null && m_nview.IsValid())
            character.Pickup(gameObject);
    }

    public bool IsPiece() => GetComponent<Piece>() != null;

    /// <summary>
    /// Always false, so an item never counts as stuck in tar.
    /// </summary>
    public bool InTar() => false;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public int CountItems(string name)
    {
        var count = 0;
        foreach (var item in m_inventory)
        {
            if (item.m_shared.m_name == name)
                count += item.m_stack;
        }

        return count;
    }

    /// <summary>
    /// matchWorldLevel is ignored, and any stack with the same name counts.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name) > 0;

    /// <summary>Room left on the partial stacks of that item.</summary>
    public int FindFreeStackSpace(string name, int worldLevel)
    {
        // worldLevel is ignored here, so partial stacks of any world level count as room. The game
        // only stacks items of the same world level.
        var space = 0;
        foreach (var item in m_inventory)
        {
            if (item.m_shared.m_name == name)
                space += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        }

        return space;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0)
            stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack) => CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);

    /// <summary>All or nothing: fills partial stacks of the item, then empty slots.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item))
            return false;

        var left = item.m_stack;
        foreach (var stack in m_inventory)
        {
            if (left <= 0 || stack.m_shared.m_name != item.m_shared.m_name)
                continue;
            var moved = Math.Min(left, Math.Max(0, stack.m_shared.m_maxStackSize - stack.m_stack));
            stack.m_stack += moved;
            left -= moved;
        }

        while (left > 0)
        {
            var stack = item.Clone();
            stack.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }

        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab(name);
        if (prefab == null)
            return null;

        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
            return false;

        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
            m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount <= 0 || item.m_shared.m_name != name)
                continue;
            var take = Math.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
        }
    }

    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (var item in m_inventory)
        {
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
                worn.Add(item);
        }
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        /// <summary>The first level costs m_amount; each upgrade level costs m_amountPerLevel per level.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = string.Empty;
    public Requirement[] m_resources = new Requirement[0];
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB
{
    public static ObjectDB instance;

    public readonly List<GameObject> m_items = new();
    public readonly List<Recipe> m_recipes = new();

    public GameObject GetItemPrefab(string name) => m_items.Find(prefab => prefab.name == name);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(recipe => recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Localization
{
    public static Localization instance;

    /// <summary>
    /// Localize uses the whole text as the key, so a token followed by a name is not translated
    /// here. The game replaces each $ token inside the text.
    /// </summary>
    public readonly Dictionary<string, string> m_translations = new();

    /// <summary>A known token gives its text; anything else comes back as it is.</summary>
    public string Localize(string text) => m_translations.TryGetValue(text, out var translated) ? translated : text;
}
