/*
 * Finds scene objects of several kinds near a point, starting from the lists cached by
 * WorldObjectCache. An object is kept only if its network view is valid and it lies within the
 * radius on the horizontal plane, where height is ignored. Chest lookups also drop tombstones and
 * any container whose inventory is null after Load. Every result is lazily enumerated, so each
 * pass over it filters again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorviRex.World;

internal static class AreaScan
{
    /// <summary>
    /// This is an iterator, so the cache is only read once enumeration starts. Load runs on each
    /// chest that passes the tombstone checks, before its inventory is tested.
    /// </summary>
    public static IEnumerable<Container> GetChests(Vector3 center, float radius)
    {
        foreach (var container in FindInRadius(WorldObjectCache.GetContainers(), center, radius))
        {
            // Tombstones are rejected by component or by a case-insensitive "tombstone" in the
            // container or piece name, so that graves never count as storage.
            if (container.GetComponent<TombStone>() != null)
                continue;
            if (!string.IsNullOrEmpty(container.m_name) &&
                container.m_name.IndexOf("tombstone", System.StringComparison.OrdinalIgnoreCase) >= 0)
                continue;
            if (container.m_piece != null &&
                !string.IsNullOrEmpty(container.m_piece.m_name) &&
                container.m_piece.m_name.IndexOf("tombstone", System.StringComparison.OrdinalIgnoreCase) >= 0)
                continue;

            container.Load();
            if (container.GetInventory() != null)
                yield return container;
        }
    }

    public static IEnumerable<Smelter> GetSmelters(Vector3 center, float radius) =>
        FindInRadius(WorldObjectCache.GetSmelters(), center, radius);

    public static IEnumerable<CraftingStation> GetCraftingStations(Vector3 center, float radius) =>
        FindInRadius(WorldObjectCache.GetCraftingStations(), center, radius);

    public static IEnumerable<ItemDrop> GetGroundItems(Vector3 center, float radius) =>
        FindInRadius(WorldObjectCache.GetItemDrops(), center, radius);

    public static IEnumerable<Fermenter> GetFermenters(Vector3 center, float radius) =>
        FindInRadius(WorldObjectCache.GetFermenters(), center, radius);

    public static IEnumerable<CookingStation> GetCookingStations(Vector3 center, float radius) =>
        FindInRadius(WorldObjectCache.GetCookingStations(), center, radius);

    public static IEnumerable<Fireplace> GetFireplaces(Vector3 center, float radius) =>
        FindInRadius(WorldObjectCache.GetFireplaces(), center, radius);

    private static IEnumerable<T> FindInRadius<T>(IReadOnlyList<T> source, Vector3 center, float radius)
        where T : Component
    {
        // Squared distances are compared so no square root is needed. With radius 20 the limit is
        // 400, and an object offset by dx 12 and dz 16 gives 144+256=400, which is kept because
        // only values above the limit are rejected.
        var radiusSq = radius * radius;
        // The source is the shared cached list, read by index. A cache refresh triggered during
        // enumeration would change it under the loop.
        for (int i = 0; i < source.Count; i++)
        {
            var comp = source[i];
            if (comp == null)
                continue;

            var view = NetAccess.GetView(comp);
            if (!NetAccess.IsReady(view))
                continue;

            // The y axis is left out, so an object high above or deep below the centre still
            // matches if its x/z offset fits.
            if (HorizontalDistanceSq(center, comp.transform.position) > radiusSq)
                continue;

            yield return comp;
        }
    }

    private static float HorizontalDistanceSq(Vector3 a, Vector3 b)
    {
        var dx = a.x - b.x;
        var dz = a.z - b.z;
        return dx * dx + dz * dz;
    }
}
