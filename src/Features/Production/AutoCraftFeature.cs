/*
 * Lets recipes at crafting stations use materials stored in master chests. A postfix on the
 * player's requirement check turns a false result true when inventory plus pool hold enough, so
 * the recipe shows as craftable. A prefix on the crafting call then moves the missing amounts from
 * the pool into inventory, and vanilla crafting consumes them as usual. If the pull fails, the
 * craft is cancelled with the missing-requirement message. Both steps go through
 * ProductionChestPull and apply only to the local player.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TorviRex.Features.Production
{
    /// <summary>
    /// When crafting at a station, recipes count materials held in the master-chest pool, and missing
    /// inputs are pulled from master chests into your inventory right before the craft job starts.
    /// </summary>
    internal sealed class AutoCraftFeature : IKingFeature
    {
        public const string ConfigSection = "AutoCraft";

        private static ConfigEntry<bool> FeatureEnabled;
        private static ConfigEntry<float> Radius;

        public string Name => ConfigSection;

        public void Init(ConfigFile config, Harmony harmony)
        {
            FeatureEnabled = config.Bind(
                FeatureToggles.Section,
                ConfigSection,
                true,
                "When on (default), crafting at a station can pull missing ingredients from the master-chest pool into your inventory before the craft runs, so recipes light up and complete when mats are in master storage. When off, crafting uses only your inventory (vanilla). Requires Features.MasterChest. What you see: crafts succeed when materials exist in master chests; those stacks leave the chests. Station-level upgrades stay inventory-only. Other players see chest contents update after sync.");
            Radius = config.Bind(
                ConfigSection,
                "Radius",
                20f,
                "Legacy unused setting kept for cfg compatibility. Craft materials always come from the master-chest pool and ignore this radius. Default is 20. Changing it has no gameplay effect.");

            foreach (var patch in AccessTools.InnerTypes(typeof(Patches)))
                harmony.PatchAll(patch);
        }

        /// <summary>
        /// Limits both patches to the local player, and only while the entry is bound and on. Calls
        /// for any other Player instance pass through unchanged.
        /// </summary>
        private static bool IsActive(Player player)
        {
            return FeatureEnabled != null && FeatureEnabled.Value && player != null && player == Player.m_localPlayer;
        }

        /// <summary>
        /// Multi-crafting with an amount of 5 returns 5. An amount of 1, or multi-crafting turned
        /// off, returns 1, so requirements are scaled only for real batch crafts.
        /// </summary>
        private static int GetCraftAmount(InventoryGui gui)
        {
            if (gui == null)
            {
                return 1;
            }

            if (gui.m_multiCrafting && gui.m_multiCraftAmount > 1)
            {
                return gui.m_multiCraftAmount;
            }

            return 1;
        }

        /// <summary>
        /// Upgrading an item at quality 2 asks for level 3 requirements, while a new craft uses
        /// level 1.
        /// </summary>
        private static int GetCraftQuality(InventoryGui gui)
        {
            if (gui?.m_craftUpgradeItem != null)
            {
                return gui.m_craftUpgradeItem.m_quality + 1;
            }

            return 1;
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
            private static class HaveRequirementItems_Patch
            {
                private static void Postfix(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
                {
                    // Only a vanilla false is revisited. Discovery checks keep their vanilla
                    // answer, so chest contents do not count toward them.
                    if (__result || discover || !IsActive(__instance) || piece == null)
                    {
                        return;
                    }

                    // Count inventory + master chests so the UI turns "yes" when the pool holds the materials.
                    var chests = ProductionChestPull.GetChestsAround(__instance, Radius.Value);
                    if (ProductionChestPull.HasRequirements(__instance, piece.m_resources, qualityLevel, amount, chests))
                    {
                        __result = true;
                    }
                }
            }

            [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
            private static class DoCrafting_Patch
            {
                private static bool Prefix(InventoryGui __instance, Player player)
                {
                    // Under the no-cost cheat vanilla needs no materials, so nothing is pulled.
                    if (!IsActive(player) || __instance == null || player.NoCostCheat())
                    {
                        return true;
                    }

                    Recipe recipe = __instance.m_craftRecipe;
                    if (recipe == null)
                    {
                        return true;
                    }

                    int qualityLevel = GetCraftQuality(__instance);
                    int multiplier = GetCraftAmount(__instance);
                    var chests = ProductionChestPull.GetChestsAround(player, Radius.Value);

                    // Passing -1 as itemQuality makes the pulled items quality 1. Returning false
                    // after the message stops vanilla crafting for this attempt.
                    if (!ProductionChestPull.TryPullMissingToInventory(player, recipe.m_resources, qualityLevel, -1, multiplier, chests))
                    {
                        player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                        return false;
                    }

                    return true;
                }
            }
        }
    }
}
