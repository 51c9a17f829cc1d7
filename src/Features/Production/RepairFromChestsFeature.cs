/*
 * Lets the local player repair at a crafting station with materials that are first pulled from
 * chests into the inventory. Init binds the settings and applies every Harmony patch class nested
 * in Patches. The RepairOneItem prefix finds the first worn item the GUI can repair and pulls the
 * missing recipe resources through ProductionChestPull. It then consumes them and lets the
 * original repair run. If the pull fails, it shows the missing-requirement message and skips the
 * repair.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TorviRex.Features.Production
{
    /// <summary>Pull repair materials from nearby containers instead of requiring them in your inventory.</summary>
    internal sealed class RepairFromChestsFeature : IKingFeature
    {
        public const string ConfigSection = "RepairFromChests";

        private static ConfigEntry<bool> FeatureEnabled;
        /// <summary>
        /// Passed to GetChestsAround as the search radius when the chests are gathered.
        /// </summary>
        private static ConfigEntry<float> Radius;

        public string Name => ConfigSection;

        public void Init(ConfigFile config, Harmony harmony)
        {
            FeatureEnabled = config.Bind(
                FeatureToggles.Section,
                ConfigSection,
                true,
                "When on (default), repairing an item at a crafting station can pull missing recipe materials from the master-chest pool into your inventory and then consume them, so you can repair without carrying every mat yourself. When off, repair uses only what is already in your inventory (vanilla). Requires Features.MasterChest. What you see: repairs succeed when mats exist in master chests; those mats leave the chests. Station upgrades are not handled. Other players see chest contents update after sync.");
            Radius = config.Bind(ConfigSection, "Radius", 20f,
                "Legacy unused setting kept for cfg compatibility. Repair materials always come from the master-chest pool and ignore this radius. Default is 20. Changing it has no gameplay effect.");

            // The nested classes of Patches carry the HarmonyPatch attributes, so each one is
            // patched individually.
            foreach (var patch in AccessTools.InnerTypes(typeof(Patches)))
                harmony.PatchAll(patch);
        }

        private static bool IsActive(Player player)
        {
            // Restricts the patch to the local player with the feature switched on; a null config
            // entry counts as off.
            return FeatureEnabled != null && FeatureEnabled.Value && player != null && player == Player.m_localPlayer;
        }

        private static ItemDrop.ItemData FindRepairTarget(InventoryGui gui, Player player)
        {
            var station = player.GetCurrentCraftingStation();
            // Without a station, a target is sought only under the no-cost cheat.
            if (station == null && !player.NoCostCheat())
                return null;
            if (station != null && !station.CheckUsable(player, false))
                return null;

            // Returns the first worn item, in inventory order, that the GUI reports as repairable,
            // or null if there is none.
            var worn = new List<ItemDrop.ItemData>();
            player.GetInventory()?.GetWornItems(worn);
            foreach (var item in worn)
            {
                if (item != null && gui.CanRepair(item))
                    return item;
            }
            return null;
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.RepairOneItem))]
            private static class RepairOneItem_Patch
            {
                private static bool Prefix(InventoryGui __instance)
                {
                    var player = Player.m_localPlayer;
                    // Returning true hands control to the original repair; under the no-cost cheat
                    // there is nothing to pull.
                    if (!IsActive(player) || __instance == null || player.NoCostCheat())
                        return true;

                    var item = FindRepairTarget(__instance, player);
                    if (item == null)
                        return true;

                    var recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
                    if (recipe?.m_resources == null || recipe.m_resources.Length == 0)
                        return true;

                    // A quality of 0 or below is treated as 1 when computing resource amounts.
                    int quality = item.m_quality > 0 ? item.m_quality : 1;
                    var containers = ProductionChestPull.GetChestsAround(player, Radius.Value);
                    // The same quality, -1 and 1 arguments are passed to ConsumeResources below,
                    // so the amounts pulled match the amounts consumed.
                    if (!ProductionChestPull.TryPullMissingToInventory(
                            player, recipe.m_resources, quality, -1, 1, containers))
                    {
                        player.Message(
                            MessageHud.MessageType.Center,
                            "$msg_missingrequirement");
                        // Returning false skips the original repair, so nothing is repaired after
                        // a failed pull.
                        return false;
                    }

                    // Inventory now has everything; consume it before the vanilla repair runs.
                    player.ConsumeResources(recipe.m_resources, quality, -1, 1);
                    return true;
                }
            }
        }
    }
}
