// Stand-in for the game's characters and their UI (Character, Humanoid, Player, MessageHud,
// InventoryGui, CraftingStation, Ragdoll, EffectList, Console, TextInput, Chat, GameCamera, Hud,
// Game): plain bodies for what the game does when a player picks up, drops, builds, crafts or
// repairs, and when a body despawns.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    /// <summary>What the local player was shown, oldest first.</summary>
    public static readonly List<string> Shown = new();
}

public class Character : MonoBehaviour
{
    public string m_name = string.Empty;

    public virtual bool IsPlayer() => false;

    /// <summary>
    /// Nothing is drawn here: a message to the local player is only appended to Shown, and the icon
    /// is ignored.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer)
            MessageHud.Shown.Add(amount > 0 ? msg + " x" + amount : msg);
    }

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) =>
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, null);
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    /// <summary>The drop's stack goes into the inventory and the drop leaves the world.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() || !m_inventory.AddItem(drop.m_itemData))
            return false;

        ShowPickupMessage(drop.m_itemData, drop.m_itemData.m_stack);
        ZNetScene.instance.Destroy(go);
        return true;
    }

    /// <summary>The amount leaves the inventory and lies on the ground in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || amount > item.m_stack || !inventory.GetAllItems().Contains(item))
            return false;

        var drop = ItemDrop.DropItem(item, amount, transform.position + new Vector3(0f, 0.5f, 1.5f), Quaternion.identity);
        inventory.RemoveItem(item, amount);
        drop.OnPlayerDrop();
        return true;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown }

    public static Player m_localPlayer;

    public float m_autoPickupRange = 2f;
    public GameObject m_hovering;
    public CraftingStation m_currentStation;
    public bool m_noPlacementCost;

    public override bool IsPlayer() => true;

    public GameObject GetHoverObject() => m_hovering;

    public bool NoCostCheat() => m_noPlacementCost;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    private void Update()
    {
        if (this == m_localPlayer)
            AutoPickup(Time.deltaTime);
    }

    /// <summary>Picks up every drop in range whose auto-pickup is on.</summary>
    private void AutoPickup(float dt)
    {
        foreach (var drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (drop != null && drop.m_autoPickup && drop.m_nview != null && drop.m_nview.IsValid() &&
                Vector3.Distance(transform.position, drop.transform.position) <= m_autoPickupRange)
                Pickup(drop.gameObject);
        }
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (var req in piece.m_resources)
        {
            if (req.m_resItem == null)
                continue;
            var have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanBuild ? have < req.GetAmount(1) : have <= 0)
                return false;
        }

        return true;
    }

    /// <summary>Checks and consumes the materials, then places the piece in front of the player.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        if (!NoCostCheat())
        {
            if (!HaveRequirements(piece, RequirementMode.CanBuild))
            {
                Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return false;
            }

            ConsumeResources(piece.m_resources, 1);
        }

        Object.Instantiate(piece.gameObject, transform.position + new Vector3(0f, 0f, 2f), Quaternion.identity);
        return true;
    }

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (var req in piece.m_resources)
        {
            if (req.m_resItem == null)
                continue;
            var have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (discover ? have <= 0 : have < req.GetAmount(qualityLevel) * amount)
                return false;
        }

        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var req in requirements)
        {
            if (req.m_resItem != null)
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier);
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
    public float m_useDistance = 3f;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// Only distance decides here, and showMessage is ignored. The game's station also checks for a
    /// roof and fire where it requires them, and it can show a message.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage) =>
        Vector3.Distance(player.transform.position, transform.position) <= m_useDistance;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;

    private void Awake() => instance = this;

    /// <summary>Crafts the selected recipe (or upgrades the selected item) with the player's materials.</summary>
    public void DoCrafting(Player player)
    {
        var recipe = m_craftRecipe;
        if (recipe == null)
            return;

        var quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        var amount = m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        if (!player.NoCostCheat())
        {
            if (!player.HaveRequirementItems(recipe, false, quality, amount))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }

            player.ConsumeResources(recipe.m_resources, quality, -1, amount);
        }

        if (m_craftUpgradeItem != null)
            m_craftUpgradeItem.m_quality = quality;
        else
            player.GetInventory().AddItem(recipe.m_item.name, recipe.m_amount * amount, quality, 0, 0L, player.m_name);
    }

    /// <summary>Brings the first worn item the current station can repair back to full durability.</summary>
    public void RepairOneItem()
    {
        var player = Player.m_localPlayer;
        if (player == null)
            return;

        var worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        foreach (var item in worn)
        {
            if (!CanRepair(item))
                continue;
            item.m_durability = item.GetMaxDurability();
            player.Message(MessageHud.MessageType.Center, "$msg_repaired " + item.m_shared.m_name);
            return;
        }
    }

    public bool CanRepair(ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer;
        var station = player.GetCurrentCraftingStation();
        if (station == null)
            return player.NoCostCheat();

        var recipe = ObjectDB.instance?.GetRecipe(item);
        return recipe?.m_craftingStation != null && recipe.m_craftingStation.m_name == station.m_name && station.CheckUsable(player, false);
    }
}

[Serializable]
public class EffectList
{
    /// <summary>
    /// Spawns nothing and always returns an empty array, where the game instantiates the listed
    /// effect prefabs.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID parentID) =>
        Array.Empty<GameObject>();
}

public class Ragdoll : MonoBehaviour
{
    public ZNetView m_nview;
    public EffectList m_removeEffect = new();
    public GameObject m_lootSpawnJoint;
    public float m_ttl = 8f;

    /// <summary>Item prefabs spawned as the body's loot, one drop each.</summary>
    public List<GameObject> m_loot = new();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        StartCoroutine(DestroyAfterLifetime());
    }

    private IEnumerator DestroyAfterLifetime()
    {
        yield return new WaitForSeconds(m_ttl);
        DestroyNow();
    }

    private void DestroyNow()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner())
            return;

        var position = GetAverageBodyPosition();
        SpawnLoot(position);
        m_removeEffect.Create(position, Quaternion.identity, null, 1f, -1, ZDOID.None);
        ZNetScene.instance.Destroy(gameObject);
    }

    private void SpawnLoot(Vector3 center)
    {
        foreach (var prefab in m_loot)
            Object.Instantiate(prefab, center + new Vector3(0f, 0.5f, 0f), Quaternion.identity);
    }

    /// <summary>
    /// Returns the root position, where the game averages the positions of the body's parts.
    /// </summary>
    public Vector3 GetAverageBodyPosition() => transform.position;
}

public class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Chat
{
    public static Chat instance;

    public bool m_focus;

    public bool HasFocus() => m_focus;
}

public class GameCamera
{
    public static GameCamera instance;

    public bool m_mouseCapture = true;
}

public class Hud
{
    public static Hud instance;

    /// <summary>
    /// Always false here, so the HUD never counts as hidden by the user.
    /// </summary>
    public static bool IsUserHidden() => false;
}

public class Game
{
    public static Game instance;

    /// <summary>
    /// Returns the amount unchanged, where the game scales drop amounts by its world settings.
    /// </summary>
    public int ScaleDrops(ItemDrop.ItemData item, int amount) => amount;
}
