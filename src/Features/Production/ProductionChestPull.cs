/*
 * Counts and moves recipe materials between the master-chest pool and a player's inventory.
 * AutoCraft first calls HasRequirements, which checks inventory plus pool for every requirement.
 * Later it calls TryPullMissingToInventory, which tops up the inventory with only the missing
 * amounts. The pull plans every requirement before touching any chest, then takes and adds each
 * one, refunding the current amount to the chests if the inventory refuses it. Chest lists come
 * from GetChestsAround.
 */
using System.Collections.Generic;
using TorviRex.World;
using UnityEngine;

namespace TorviRex.Features.Production
{
    /// <summary>
    /// Shared helpers for production features (auto-craft) that pull from the master-chest pool
    /// into the player's inventory before running recipe logic.
    /// </summary>
    internal static class ProductionChestPull
    {
        /// <summary>
        /// Returns the whole pool from MasterChests, and returns the same list for any player and
        /// radius.
        /// </summary>
        public static IList<Container> GetChestsAround(Player player, float radius)
        {
            return MasterChests.GetAll();
        }

        /// <summary>
        /// Adds inventory and chest counts by shared item name. A missing inventory counts as zero,
        /// and a null player or empty name returns 0.
        /// </summary>
        public static int CountAvailable(Player player, string itemName, IList<Container> chests)
        {
            if (player == null || string.IsNullOrEmpty(itemName))
            {
                return 0;
            }

            Inventory inv = player.GetInventory();
            int total = inv != null ? inv.CountItems(itemName) : 0;
            total += InventoryOps.CountItem(chests, itemName);
            return total;
        }

        /// <summary>
        /// Fails on the first requirement the combined stock cannot cover: 3 per craft at
        /// multiplier 5 needs 15, so 6 in inventory plus 8 in chests fails. Null entries and zero
        /// amounts are skipped, and a multiplier below 1 counts as 1.
        /// </summary>
        public static bool HasRequirements(Player player, Piece.Requirement[] requirements, int qualityLevel, int multiplier, IList<Container> chests)
        {
            if (player == null || requirements == null)
            {
                return false;
            }

            if (multiplier < 1)
            {
                multiplier = 1;
            }

            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement req = requirements[i];
                if (req == null || req.m_resItem == null)
                {
                    continue;
                }

                int needed = req.GetAmount(qualityLevel) * multiplier;
                if (needed <= 0)
                {
                    continue;
                }

                string internalName = req.m_resItem.m_itemData.m_shared.m_name;
                if (CountAvailable(player, internalName, chests) < needed)
                {
                    return false;
                }
            }

            return true;
        }

        public static bool TryPullMissingToInventory(
            Player player,
            Piece.Requirement[] requirements,
            int qualityLevel,
            int itemQuality,
            int multiplier,
            IList<Container> chests)
        {
            if (player == null || requirements == null)
            {
                return false;
            }

            if (multiplier < 1)
            {
                multiplier = 1;
            }

            Inventory inv = player.GetInventory();
            if (inv == null)
            {
                return false;
            }

            // In this planning step every requirement is checked before any chest is touched, so a
            // shortfall found late removes nothing.
            List<Pull> pulls = new List<Pull>();
            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement req = requirements[i];
                if (req == null || req.m_resItem == null)
                {
                    continue;
                }

                int needed = req.GetAmount(qualityLevel) * multiplier;
                if (needed <= 0)
                {
                    continue;
                }

                string internalName = req.m_resItem.m_itemData.m_shared.m_name;
                int have = inv.CountItems(internalName);
                // Only the gap is pulled: needing 15 with 6 on hand leaves 9, and the chests must
                // hold all 9.
                int missing = needed - have;
                if (missing <= 0)
                {
                    continue;
                }

                int fromChests = InventoryOps.CountItem(chests, internalName);
                if (fromChests < missing)
                {
                    return false;
                }

                GameObject prefab = req.m_resItem.gameObject;
                // Inventory room for the missing amount is checked before the pull is planned.
                if (prefab == null || !inv.CanAddItem(prefab, missing))
                {
                    return false;
                }

                // An itemQuality below zero is recorded as quality 1.
                pulls.Add(new Pull
                {
                    SharedName = internalName,
                    PrefabName = req.m_resItem.name,
                    Amount = missing,
                    ItemQuality = itemQuality >= 0 ? itemQuality : 1
                });
            }

            // In this step each planned pull is removed from the chests and then added to
            // inventory, in requirement order.
            for (int i = 0; i < pulls.Count; i++)
            {
                Pull pull = pulls[i];
                if (!InventoryOps.TryConsumeFromChests(chests, pull.SharedName, pull.Amount))
                {
                    return false;
                }

                ItemDrop.ItemData added = inv.AddItem(pull.PrefabName, pull.Amount, pull.ItemQuality, 0, 0L, string.Empty);
                if (added == null)
                {
                    // If the inventory rejects the stack after the chests gave it up, that amount
                    // is sent back to the chests.
                    TryRefundToChests(chests, pull);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Rebuilds the stack from the ObjectDB prefab with the pulled amount and quality, then
        /// offers it to the chests. It returns without action if any lookup fails.
        /// </summary>
        private static void TryRefundToChests(IList<Container> chests, Pull pull)
        {
            if (chests == null || pull == null || pull.Amount <= 0 || ObjectDB.instance == null)
            {
                return;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(pull.PrefabName);
            if (prefab == null)
            {
                return;
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null)
            {
                return;
            }

            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = pull.Amount;
            if (pull.ItemQuality >= 0)
            {
                item.m_quality = pull.ItemQuality;
            }

            InventoryOps.TryAddToBestChest(chests, item, pull.Amount, false);
        }

        /// <summary>
        /// One planned transfer. The shared name is used for chest counting and removal, and the
        /// prefab name for the inventory add and the refund lookup.
        /// </summary>
        private sealed class Pull
        {
            public string SharedName;
            public string PrefabName;
            public int Amount;
            public int ItemQuality;
        }
    }
}
