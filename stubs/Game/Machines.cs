// Stand-in for the game's containers and machines (Container, TombStone, Smelter, Fermenter,
// CookingStation, Fireplace, Beehive, SapCollector): state lives in the object's ZDO, RPC handlers
// change it, and a player's interaction does what the game does with the player's own items.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Empty body. The game's tombstone holds a dead player's items and lets them be taken back.
/// </summary>
public class TombStone : MonoBehaviour
{
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 4;
    public int m_height = 2;
    public Piece m_piece;
    public ZNetView m_nview;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>One peer: the inventory object itself is the stored state, so there is nothing to read.</summary>
    public void Load()
    {
    }

    /// <summary>One peer: nothing to write back.</summary>
    public void Save()
    {
    }

    public string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public List<ItemConversion> m_conversion = new();
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    public int GetProcessedQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_spawnAmount);

    public ItemConversion GetItemConversion(string itemName) => m_conversion.Find(c => c.m_from != null && c.m_from.name == itemName);

    public bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;

    /// <summary>Adds one ore: the used item, else the first the player carries that this smelter takes.</summary>
    public bool OnAddOre(Humanoid user, ItemDrop.ItemData item)
    {
        var conversion = item == null
            ? m_conversion.Find(c => user.GetInventory().HaveItem(c.m_from.m_itemData.m_shared.m_name))
            : m_conversion.Find(c => c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (conversion == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }

        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }

        user.GetInventory().RemoveItem(conversion.m_from.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddOre", conversion.m_from.name);
        return true;
    }

    public bool OnAddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        var fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }

        // One message serves both a player without fuel and a full smelter. The game reports a
        // full smelter with $msg_itsfull.
        if (!user.GetInventory().HaveItem(fuel) || GetFuel() > m_maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel);
            return false;
        }

        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddOre(long sender, string name)
    {
        if (!IsItemAllowed(name) || GetQueueSize() >= m_maxOre)
            return;
        var zdo = m_nview.GetZDO();
        zdo.Set(("item" + GetQueueSize()).GetStableHashCode(), name);
        zdo.Set(ZDOVars.s_queued, GetQueueSize() + 1);
    }

    private void RPC_AddFuel(long sender) => m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    /// <summary>
    /// There is no Exposed state, so a fermenter here is never reported as exposed, as the game's
    /// can be.
    /// </summary>
    public enum Status { Empty, Fermenting, Ready }

    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new();
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>The content is the stable hash of the input's prefab name; 0 is empty.</summary>
    public int GetContent() => m_nview.GetZDO().GetInt(ZDOVars.s_content);

    public Status GetStatus()
    {
        if (GetContent() == 0)
            return Status.Empty;
        return Time.time - m_nview.GetZDO().GetFloat(ZDOVars.s_startTime) >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public ItemConversion GetItemConversion(int content) => m_conversion.Find(c => c.m_from.name.GetStableHashCode() == content);

    public bool IsItemAllowed(ItemDrop.ItemData item) => m_conversion.Exists(c => c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public string GetHoverText() => m_name + " (" + GetStatus() + ")";

    /// <summary>Puts the first allowed item the player carries into an empty fermenter.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Any status but Empty makes this return false. The game's fermenter, when Ready, is
        // tapped through Interact and gives its product.
        if (hold || GetStatus() != Status.Empty)
            return false;
        var item = user.GetInventory().GetAllItems().Find(IsItemAllowed);
        if (item == null)
            return false;
        var conversion = m_conversion.Find(c => c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", conversion.m_from.name.GetStableHashCode(), false);
        return true;
    }

    private void RPC_AddItem(long sender, int nameHash, bool cheated)
    {
        if (GetStatus() != Status.Empty || GetItemConversion(nameHash) == null)
            return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_content, nameHash);
        zdo.Set(ZDOVars.s_startTime, Time.time);
        zdo.Set(ZDOVars.s_cheatedQueued, cheated);
    }
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public enum Status { NotDone, Done }

    public string m_name = "Cooking station";
    public Transform[] m_slots = new Transform[4];
    public List<ItemConversion> m_conversion = new();
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool cheated)
    {
        var zdo = m_nview.GetZDO();
        itemName = zdo.GetString(("slot" + slot).GetStableHashCode());
        cookedTime = zdo.GetFloat(("slot_time" + slot).GetStableHashCode());
        status = (Status)zdo.GetInt(("slot_status" + slot).GetStableHashCode());
        cheated = zdo.GetBool(("slot_cheated" + slot).GetStableHashCode());
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool cheated)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set(("slot" + slot).GetStableHashCode(), itemName);
        zdo.Set(("slot_time" + slot).GetStableHashCode(), cookedTime);
        zdo.Set(("slot_status" + slot).GetStableHashCode(), (int)status);
        zdo.Set(("slot_cheated" + slot).GetStableHashCode(), cheated);
    }

    /// <summary>A slot is done when it holds a cooked item, the output of a conversion.</summary>
    public bool IsItemDone(string itemName) => m_conversion.Exists(c => c.m_to != null && c.m_to.name == itemName);

    public bool HaveDoneItem()
    {
        for (var i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out var item, out _, out _, out _);
            if (IsItemDone(item))
                return true;
        }

        return false;
    }

    public int GetFreeSlot()
    {
        for (var i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out var item, out _, out _, out _);
            if (string.IsNullOrEmpty(item))
                return i;
        }

        return -1;
    }

    public bool IsStationFull() => GetFreeSlot() < 0;

    public bool IsItemAllowed(string itemName) => m_conversion.Exists(c => c.m_from.name == itemName);

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    public string GetHoverText() => m_name;

    /// <summary>Puts the first raw item the player carries that this station cooks on a free slot.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only adds raw items. Unlike the game's station, interacting never takes a cooked item
        // off a slot, and no fire check is made.
        var conversion = m_conversion.Find(c => user.GetInventory().HaveItem(c.m_from.m_itemData.m_shared.m_name));
        if (hold || conversion == null || IsStationFull())
            return false;
        user.GetInventory().RemoveItem(conversion.m_from.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddItem", conversion.m_from.name, false);
        return true;
    }

    private void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        if (IsItemAllowed(itemName) && !IsStationFull())
            SetSlot(GetFreeSlot(), itemName, 0f, Status.NotDone, cheated);
    }

    private void RPC_AddFuel(long sender) => m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);

    /// <summary>Only the look of the slot changes; nothing is drawn here.</summary>
    private void RPC_SetSlotVisual(long sender, int slot, string item)
    {
    }
}

public class Fireplace : MonoBehaviour
{
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public float m_maxFuel = 10f;
    public ItemDrop m_fuelItem;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Adds one fuel from the player's inventory.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // m_canRefill is not read here. The game's fireplace with refilling turned off takes no
        // fuel this way.
        var fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (hold || !user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel);
            return false;
        }

        if (Mathf.CeilToInt(m_nview.GetZDO().GetFloat(ZDOVars.s_fuel)) >= m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore");
            return false;
        }

        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        user.Message(MessageHud.MessageType.Center, "$msg_fireadding");
        return true;
    }

    private void RPC_AddFuel(long sender)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, zdo.GetFloat(ZDOVars.s_fuel) + 1f));
    }
}

public class Beehive : MonoBehaviour
{
    public ItemDrop m_honeyItem;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public int GetHoneyLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level);

    public void ResetLevel() => m_nview.GetZDO().Set(ZDOVars.s_level, 0);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetHoneyLevel() <= 0)
            return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    /// <summary>The honey lies on the ground beside the hive.</summary>
    private void RPC_Extract(long caller)
    {
        var level = GetHoneyLevel();
        if (level <= 0)
            return;
        ItemDrop.DropItem(m_honeyItem.m_itemData, level, transform.position + new Vector3(0f, 1f, 1f), Quaternion.identity);
        ResetLevel();
    }
}

public class SapCollector : MonoBehaviour
{
    public ItemDrop m_spawnItem;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public int GetLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level);

    public void ResetLevel() => m_nview.GetZDO().Set(ZDOVars.s_level, 0);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetLevel() <= 0)
            return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    /// <summary>The sap lies on the ground beside the collector.</summary>
    private void RPC_Extract(long caller)
    {
        var level = GetLevel();
        if (level <= 0)
            return;
        ItemDrop.DropItem(m_spawnItem.m_itemData, level, transform.position + new Vector3(0f, 1f, 1f), Quaternion.identity);
        ResetLevel();
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
    }

    /// <summary>Only the look of the collector changes; nothing is drawn here.</summary>
    private void RPC_UpdateEffects(long sender)
    {
    }
}
