/*
 * Adds a contents preview to container hover text. The GetHoverText postfix skips tombstones and a
 * line limit of zero or less. For the same container and limit, it reuses a cached suffix for 0.35
 * seconds of unscaled time. Otherwise it reloads the inventory, rebuilds the suffix, and refreshes
 * the single-entry static cache that AppendCached reads. BuildListSuffix sums stacks by shared
 * item name, sorts names alphabetically and truncates to the limit. A "Master chest" line is added
 * when MasterChests.IsMaster is true.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TorviRex.World;
using UnityEngine;

namespace TorviRex;

/// <summary>
/// Extends chest hover text with a contents preview (client-side; other clients unchanged).
/// </summary>
internal sealed class ChestHoverFeature : IKingFeature
{
    private static ConfigEntry<bool> _featureEnabled;
    private static ConfigEntry<int> _maxLines;

    /// <summary>
    /// Cache for the single most recently hovered container. Hovering a different container
    /// replaces it.
    /// </summary>
    private static Container _cachedContainer;
    private static bool _cachedIsMaster;
    private static string _cachedListSuffix = string.Empty;
    /// <summary>
    /// The starting value -1 never equals a limit that reaches the cache check, since limits of 0
    /// or less return earlier. The first hover therefore always rebuilds.
    /// </summary>
    private static int _cachedMaxLines = -1;
    /// <summary>
    /// Unscaled time is used, so the cache still expires when the game's time scale is zero.
    /// </summary>
    private static float _cacheUntilUnscaled;

    public string Name => "ChestHover";

    public void Init(ConfigFile config, Harmony harmony)
    {
        _featureEnabled = config.Bind(
            FeatureToggles.Section,
            "ChestHover",
            true,
            "When on (default), looking at a chest appends a short read-only list of its contents to the hover text so you can glance without opening it. " +
            "Empty chests and tombstones are skipped. When off, hover text stays vanilla (plus any master-chest status from Features.MasterChest). " +
            "This is display-only on your client — it does not claim ownership or change chest contents. Other players do not need the same setting.");

        _maxLines = config.Bind(
            "ChestHover",
            "MaxLines",
            8,
            "Maximum number of item lines added under the chest hover text. Default is 8. If the chest holds more types than this, remaining items are omitted from the preview. Local UI preference only.");

        harmony.PatchAll(typeof(Container_GetHoverText_Patch));
    }

    private static bool IsTombstone(Container container)
    {
        // A null container counts as a tombstone, so the postfix skips it.
        if (container == null)
            return true;

        if (container.GetComponent<TombStone>() != null)
            return true;

        // Name checks are case-insensitive substring matches on the container and piece names, in
        // addition to the TombStone component check.
        if (!string.IsNullOrEmpty(container.m_name) &&
            container.m_name.IndexOf("tombstone", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (container.m_piece != null &&
            !string.IsNullOrEmpty(container.m_piece.m_name) &&
            container.m_piece.m_name.IndexOf("tombstone", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        return false;
    }

    private static string LocalizeName(string sharedName)
    {
        if (string.IsNullOrEmpty(sharedName))
            return string.Empty;

        // Without a Localization instance, the raw shared name is shown unchanged.
        if (Localization.instance == null)
            return sharedName;

        return Localization.instance.Localize(sharedName);
    }

    private static string BuildListSuffix(Inventory inventory, int maxLines)
    {
        Dictionary<string, int> totals = new Dictionary<string, int>(StringComparer.Ordinal);
        // The order list holds each distinct name once, in first-seen order, until it is sorted
        // below.
        List<string> order = new List<string>();

        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item?.m_shared == null || item.m_stack <= 0)
                continue;

            string sharedName = item.m_shared.m_name;
            if (string.IsNullOrEmpty(sharedName))
                continue;

            if (!totals.ContainsKey(sharedName))
            {
                order.Add(sharedName);
                totals[sharedName] = 0;
            }

            // For example, two stacks of the same item with 50 and 20 merge into one line ending
            // in "x70".
            totals[sharedName] += item.m_stack;
        }

        if (order.Count == 0)
            return string.Empty;

        // The sort ignores case, so names starting with "a" and "B" sort together alphabetically.
        order.Sort(StringComparer.OrdinalIgnoreCase);

        StringBuilder sb = new StringBuilder();
        int linesAdded = 0;
        for (int i = 0; i < order.Count; ++i)
        {
            // For example, with maxLines 2 and three names, two lines are written followed by
            // "\n...". With exactly two names, no "..." is added.
            if (linesAdded >= maxLines)
            {
                sb.Append("\n...");
                break;
            }

            string sharedName = order[i];
            string displayName = LocalizeName(sharedName);

            sb.Append('\n');
            sb.Append(displayName);
            sb.Append(" x");
            sb.Append(totals[sharedName]);
            ++linesAdded;
        }

        return sb.ToString();
    }

    private static void AppendCached(ref string result)
    {
        if (_cachedIsMaster)
        {
            // The tag is skipped if the text already contains "Master chest", so it is not shown
            // twice.
            if ((result ?? string.Empty).IndexOf("Master chest", StringComparison.Ordinal) < 0)
                result = (result ?? string.Empty) + "\n<color=orange>Master chest</color>";
        }

        if (!string.IsNullOrEmpty(_cachedListSuffix))
            result = (result ?? string.Empty) + _cachedListSuffix;
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    // Appends item preview after vanilla hover text (local player only; display-only).
    private static class Container_GetHoverText_Patch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            if (_featureEnabled == null || !_featureEnabled.Value || __instance == null)
                return;

            if (IsTombstone(__instance))
                return;

            // A missing config entry falls back to 8. Negative values clamp to 0, which disables
            // the preview.
            int maxLines = _maxLines != null ? Math.Max(0, _maxLines.Value) : 8;
            if (maxLines <= 0)
                return;

            float now = Time.unscaledTime;

            // A cache hit needs the same container, the same limit, and an unexpired window.
            // Changing MaxLines forces a rebuild right away.
            if (__instance == _cachedContainer &&
                maxLines == _cachedMaxLines &&
                now < _cacheUntilUnscaled)
            {
                AppendCached(ref __result);
                return;
            }

            // The container's inventory is refreshed before it is read, so a rebuilt list reflects
            // its stored contents.
            __instance.Load();

            Inventory inventory = __instance.GetInventory();
            int itemCount = inventory != null ? inventory.NrOfItems() : 0;

            // Once the cache has run out, the list is always read again, so a change in stack size
            // alone shows too.
            _cachedContainer = __instance;
            _cachedMaxLines = maxLines;
            _cachedIsMaster = MasterChests.IsMaster(__instance);
            _cachedListSuffix = inventory != null && itemCount > 0
                ? BuildListSuffix(inventory, maxLines)
                : string.Empty;
            // Hover text is requested repeatedly while looking at a chest. Within this window,
            // those calls reuse the suffix instead of reloading and rebuilding it.
            _cacheUntilUnscaled = now + 0.35f;

            AppendCached(ref __result);
        }
    }
}
