/*
 * After the local player picks up a ground item, nearby ground drops with the same item name (and
 * optionally the same prefab) are collected in one go. A Harmony prefix on Humanoid.Pickup records
 * the target's shared name, prefab key and instance id in static fields. The matching postfix
 * reads and clears them, and only when the vanilla call returned true does it scan the configured
 * radius through AreaScan. It then calls Pickup on each drop that IsEligibleMatch accepts. The
 * _busy flag wraps that sweep so any Humanoid.Pickup reached during it returns early instead of
 * starting a nested sweep.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TorviRex.World;
using UnityEngine;

namespace TorviRex;

internal sealed class AutoLootFeature : IKingFeature
{
    private static ConfigEntry<bool> _featureEnabled;
    private static ConfigEntry<float> _radius;
    private static ConfigEntry<bool> _samePrefabOnly;

    /// <summary>
    /// True only while the postfix runs TryLootNearby; both prefix and postfix bail out when it is
    /// set.
    /// </summary>
    private static bool _busy;
    /// <summary>
    /// Handoff from prefix to postfix of the same Pickup call; the prefix clears these first, so a
    /// prefix that exits early leaves nothing stale for the postfix.
    /// </summary>
    private static string _pendingSharedName;
    private static string _pendingPrefabKey;
    /// <summary>
    /// Zero means there is no drop to skip in the sweep.
    /// </summary>
    private static int _pendingInstanceId;

    public string Name => "AutoLoot";

    public void Init(ConfigFile config, Harmony harmony)
    {
        _featureEnabled = config.Bind(
            FeatureToggles.Section, "AutoLoot", true,
            "When on (default), after you successfully pick up a ground item, matching nearby ground drops are also picked up into your inventory in one go. When off, you only get the single item you targeted. " +
            "What you see: piles of the same loot vacuum into you after one pickup. Local player only — does not pull from chests. Other clients do not need this toggle for your loot; removed drops still sync normally for everyone.");
        _radius = config.Bind(
            "AutoLoot", "Radius", 8f,
            "How far (in meters, horizontal) around you matching ground ItemDrops are collected after a pickup. Default is 8. Larger values scoop farther piles; smaller values keep loot more selective. Local client setting.");
        _samePrefabOnly = config.Bind(
            "AutoLoot", "SamePrefabOnly", true,
            "When true (default), only ground drops that share both the same item name and the same prefab as the item you picked up are collected. When false, any nearby drop with the same item name can be looted even if the prefab differs. Local preference.");

        harmony.PatchAll(typeof(Humanoid_Pickup_Patch));
    }

    private static void ClearPending()
    {
        _pendingSharedName = null;
        _pendingPrefabKey = null;
        _pendingInstanceId = 0;
    }

    /// <summary>
    /// Works on its own List copy of the scan result and calls Pickup on each non-null drop that
    /// passes the match test, skipping the drop that was just targeted.
    /// </summary>
    private static void TryLootNearby(Player player, string sharedName, string prefabKey, int ignoreInstanceId)
    {
        if (player == null || string.IsNullOrEmpty(sharedName)) return;
        Vector3 center = player.transform.position;
        List<ItemDrop> drops = new List<ItemDrop>(AreaScan.GetGroundItems(center, _radius.Value));
        for (int i = 0; i < drops.Count; i++)
        {
            ItemDrop drop = drops[i];
            if (drop == null) continue;
            // An ignore id of 0 disables this skip.
            if (ignoreInstanceId != 0 && drop.GetInstanceID() == ignoreInstanceId) continue;
            if (!IsEligibleMatch(drop, sharedName, prefabKey, player)) continue;
            drop.Pickup(player);
        }
    }

    /// <summary>
    /// Checks run cheapest-first: shared data present, auto-pickup allowed, not a piece, not in
    /// tar, network view valid if one exists, not claimed by someone else, same shared name, then
    /// the prefab test when SamePrefabOnly is on.
    /// </summary>
    private static bool IsEligibleMatch(ItemDrop drop, string sharedName, string prefabKey, Player localPlayer)
    {
        if (drop.m_itemData?.m_shared == null) return false;
        if (!drop.m_autoPickup) return false;
        if (drop.IsPiece()) return false;
        if (drop.InTar()) return false;

        ZNetView nv = drop.m_nview;
        if (nv != null && !nv.IsValid()) return false;
        // A drop with no requester, or one requested by the local player, passes; a drop another
        // player already requested is left alone.
        if (drop.m_pickupRequester != null && drop.m_pickupRequester != localPlayer) return false;

        if (drop.m_itemData.m_shared.m_name != sharedName) return false;

        if (_samePrefabOnly.Value)
        {
            string otherPrefab = GetPrefabKey(drop);
            // A missing key on either side rejects, so when the target's prefab key could not be
            // resolved, nothing extra is collected.
            if (string.IsNullOrEmpty(prefabKey) || string.IsNullOrEmpty(otherPrefab) || prefabKey != otherPrefab)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Tries three sources in order: the item's drop prefab name, the network view's prefab name,
    /// then the GameObject name with "(Clone)" removed, e.g. "Stone(Clone)" becomes "Stone".
    /// Returns null only when all three fail.
    /// </summary>
    private static string GetPrefabKey(ItemDrop drop)
    {
        if (drop == null) return null;
        if (drop.m_itemData?.m_dropPrefab != null)
            return drop.m_itemData.m_dropPrefab.name;
        if (drop.m_nview != null && drop.m_nview.IsValid())
        {
            string prefab = drop.m_nview.GetPrefabName();
            if (!string.IsNullOrEmpty(prefab)) return prefab;
        }
        if (drop.gameObject != null)
            return drop.gameObject.name.Replace("(Clone)", string.Empty);
        return null;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    private static class Humanoid_Pickup_Patch
    {
        /// <summary>
        /// Records the target only for the local player picking up a GameObject that has an
        /// ItemDrop with shared data.
        /// </summary>
        private static void Prefix(Humanoid __instance, GameObject go)
        {
            ClearPending();
            if (_featureEnabled == null || !_featureEnabled.Value || _busy) return;
            Player local = Player.m_localPlayer;
            if (local == null || __instance != local || go == null) return;

            ItemDrop targetDrop = go.GetComponent<ItemDrop>();
            if (targetDrop?.m_itemData?.m_shared == null) return;

            _pendingSharedName = targetDrop.m_itemData.m_shared.m_name;
            _pendingPrefabKey = GetPrefabKey(targetDrop);
            _pendingInstanceId = targetDrop.GetInstanceID();
        }

        /// <summary>
        /// Copies and clears the pending values before any check, so every exit path leaves the
        /// handoff empty. A sweep happens only when the vanilla pickup returned true and the prefix
        /// recorded a name.
        /// </summary>
        private static void Postfix(Humanoid __instance, bool __result)
        {
            string sharedName = _pendingSharedName;
            string prefabKey = _pendingPrefabKey;
            int ignoreInstanceId = _pendingInstanceId;
            ClearPending();

            if (_featureEnabled == null || !_featureEnabled.Value || _busy || !__result || string.IsNullOrEmpty(sharedName)) return;
            Player local = Player.m_localPlayer;
            if (local == null || __instance != local) return;

            // try/finally resets _busy even if a pickup inside the sweep throws.
            _busy = true;
            try
            {
                TryLootNearby(local, sharedName, prefabKey, ignoreInstanceId);
            }
            finally
            {
                _busy = false;
            }
        }
    }
}
