/*
 * Keeps the pool of chests marked as master chests. The mark is a bool stored in each chest's
 * network data under ZdoKey, so it syncs between clients. GetAll returns a cached list rebuilt
 * from WorldObjectCache when it has been invalidated or is older than the refresh interval. The
 * counting, consuming and depositing methods hand that list to InventoryOps. While the toggle is
 * off, every pool call returns 0 or false, and setting a mark fails.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TorviRex.World;

internal static class MasterChests
{
    public const string ZdoKey = "TorviRex_Master";
    private static ConfigEntry<bool> FeatureEnabled;

    /// <summary>Cached master chests so repeated auto-* scans do not rescan all ZNets each call.</summary>
    private static readonly List<Container> CachedMasters = new(32);
    private static bool _mastersDirty = true;
    /// <summary>
    /// Expiry uses unscaled time, so pausing or changing time scale does not hold the cache past
    /// its interval.
    /// </summary>
    private static float _mastersExpireUnscaled;

    public static void Bind(ConfigFile config)
    {
        FeatureEnabled = config.Bind(
            section: FeatureToggles.Section,
            key: "MasterChest",
            defaultValue: true,
            description:
                "When on (default), you can designate chests as master chests that form a shared storage pool. Craft, build, repair, auto-deposit, auto-stack, machine fuel/input, harvest deposit, and machine output pull use only currently loaded master chests — there is no nearby-radius fallback to unmarked chests. When off, marking and pool use stop. The master flag on each chest syncs over the network so all players see the same marked chests. Each client still needs Features.MasterChest enabled to use the pool.");
    }

    public static bool Enabled => FeatureEnabled != null && FeatureEnabled.Value;

    /// <summary>
    /// Only reads the flag, so no ownership is needed. An invalid view counts as not master.
    /// </summary>
    public static bool IsMaster(Container container)
    {
        if (container == null)
            return false;

        var view = NetAccess.GetView(container);
        if (!NetAccess.IsReady(view))
            return false;

        return view.GetZDO().GetBool(ZdoKey);
    }

    public static bool TrySetMaster(Container container, bool master)
    {
        if (container == null || !Enabled)
            return false;
        if (IsTombstone(container))
            return false;

        var view = NetAccess.GetView(container);
        // Writing the flag requires ownership of the chest's network object, and a failed claim
        // leaves the mark unchanged.
        if (!NetAccess.TryClaim(view))
            return false;

        view.GetZDO().Set(ZdoKey, master);
        // The next GetAll rebuilds the list. It reads WorldObjectCache, which may itself hold the
        // container list from up to its own refresh interval earlier.
        Invalidate();
        return true;
    }

    public static void Invalidate()
    {
        _mastersDirty = true;
    }

    public static IList<Container> GetAll()
    {
        EnsureMasters();
        return CachedMasters;
    }

    public static int CountItem(string itemName)
    {
        if (!Enabled || string.IsNullOrEmpty(itemName))
            return 0;

        return InventoryOps.CountItem(GetAll(), itemName);
    }

    public static bool TryConsume(string itemName, int amount)
    {
        if (!Enabled || string.IsNullOrEmpty(itemName) || amount <= 0)
            return false;

        return InventoryOps.TryConsumeFromChests(GetAll(), itemName, amount);
    }

    public static bool TryDeposit(ItemDrop.ItemData item, int amount, bool onlyExistingStacks = false)
    {
        if (!Enabled || item == null || amount <= 0)
            return false;

        return InventoryOps.TryAddToBestChest(GetAll(), item, amount, onlyExistingStacks);
    }

    private static void EnsureMasters()
    {
        if (!Enabled || ZNetScene.instance == null)
        {
            // While disabled or with no scene, the list is emptied and stays dirty, so the first
            // call after re-enabling rebuilds it.
            CachedMasters.Clear();
            _mastersDirty = true;
            return;
        }

        if (!_mastersDirty && Time.unscaledTime < _mastersExpireUnscaled)
        {
            // Between rebuilds, entries whose objects were destroyed are removed. Destroyed Unity
            // objects compare equal to null.
            PruneDestroyed(CachedMasters);
            return;
        }

        RebuildMasters();
    }

    private static void RebuildMasters()
    {
        CachedMasters.Clear();
        _mastersDirty = false;
        _mastersExpireUnscaled = Time.unscaledTime + WorldObjectCache.RefreshIntervalSeconds;
        var all = WorldObjectCache.GetContainers();
        for (var i = 0; i < all.Count; i++)
        {
            var container = all[i];
            if (container == null)
                continue;
            if (IsTombstone(container))
                continue;

            var view = NetAccess.GetView(container);
            if (!NetAccess.IsReady(view))
                continue;
            if (!view.GetZDO().GetBool(ZdoKey))
                continue;

            // As in AreaScan, Load runs before the inventory check, and only chests with an
            // inventory enter the pool.
            container.Load();
            if (container.GetInventory() != null)
                CachedMasters.Add(container);
        }
    }

    private static void PruneDestroyed(List<Container> list)
    {
        // Walking backwards keeps the remaining indices valid after RemoveAt.
        for (var i = list.Count - 1; i >= 0; i--)
        {
            if (list[i] == null)
                list.RemoveAt(i);
        }
    }

    /// <summary>
    /// Uses the same three checks as AreaScan, so tombstones can neither be marked nor enter the
    /// pool.
    /// </summary>
    private static bool IsTombstone(Container container)
    {
        if (container.GetComponent<TombStone>() != null)
            return true;

        if (!string.IsNullOrEmpty(container.m_name) &&
            container.m_name.IndexOf("tombstone", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        if (container.m_piece != null &&
            !string.IsNullOrEmpty(container.m_piece.m_name) &&
            container.m_piece.m_name.IndexOf("tombstone", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        return false;
    }
}
