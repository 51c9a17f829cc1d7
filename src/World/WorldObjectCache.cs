/*
 * Holds scene-wide lists of seven component types, found with FindObjectsByType and reused by the
 * area scans and the master chest pool. Any getter refreshes all seven lists together when
 * Invalidate has been called or the interval has passed. The lists are cleared and refilled in
 * place, so a caller holding one sees it change after the next refresh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorviRex.World;

/// <summary>
/// Cached scene lists refreshed at most every few seconds. Use <see cref="Invalidate"/> after
/// structural world changes (piece placed/removed, station spawned) when you need immediate accuracy.
/// </summary>
internal static class WorldObjectCache
{
    /// <summary>
    /// Also sets the rebuild interval of the master chest list.
    /// </summary>
    public const float RefreshIntervalSeconds = 2f;

    /// <summary>
    /// Starts dirty, so the first getter call fills every list.
    /// </summary>
    private static bool _dirty = true;
    private static float _nextRefreshUnscaled;

    private static readonly List<Container> Containers = new(128);
    private static readonly List<Smelter> Smelters = new(64);
    private static readonly List<Fireplace> Fireplaces = new(64);
    private static readonly List<Fermenter> Fermenters = new(32);
    private static readonly List<CookingStation> CookingStations = new(32);
    private static readonly List<CraftingStation> CraftingStations = new(32);
    private static readonly List<ItemDrop> ItemDrops = new(128);

    public static void Invalidate()
    {
        _dirty = true;
    }

    public static IReadOnlyList<Container> GetContainers()
    {
        EnsureFresh();
        return Containers;
    }

    public static IReadOnlyList<Smelter> GetSmelters()
    {
        EnsureFresh();
        return Smelters;
    }

    public static IReadOnlyList<Fireplace> GetFireplaces()
    {
        EnsureFresh();
        return Fireplaces;
    }

    public static IReadOnlyList<Fermenter> GetFermenters()
    {
        EnsureFresh();
        return Fermenters;
    }

    public static IReadOnlyList<CookingStation> GetCookingStations()
    {
        EnsureFresh();
        return CookingStations;
    }

    public static IReadOnlyList<CraftingStation> GetCraftingStations()
    {
        EnsureFresh();
        return CraftingStations;
    }

    public static IReadOnlyList<ItemDrop> GetItemDrops()
    {
        EnsureFresh();
        return ItemDrops;
    }

    private static void EnsureFresh()
    {
        if (!_dirty && Time.unscaledTime < _nextRefreshUnscaled)
            return;

        RefreshAll();
    }

    private static void RefreshAll()
    {
        _dirty = false;
        // The next refresh time is set even when no scene exists, so the empty result is kept for
        // the whole interval unless Invalidate runs.
        _nextRefreshUnscaled = Time.unscaledTime + RefreshIntervalSeconds;

        if (ZNetScene.instance == null)
        {
            Containers.Clear();
            Smelters.Clear();
            Fireplaces.Clear();
            Fermenters.Clear();
            CookingStations.Clear();
            CraftingStations.Clear();
            ItemDrops.Clear();
            return;
        }

        Fill(Containers);
        Fill(Smelters);
        Fill(Fireplaces);
        Fill(Fermenters);
        Fill(CookingStations);
        Fill(CraftingStations);
        Fill(ItemDrops);
    }

    private static void Fill<T>(List<T> list) where T : Component
    {
        list.Clear();
        // FindObjectsSortMode.None returns objects in no set order, so the list order, and with it
        // any first-match choice made from it, can differ between refreshes.
        foreach (var comp in Object.FindObjectsByType<T>(FindObjectsSortMode.None))
        {
            if (comp != null)
                list.Add(comp);
        }
    }
}
