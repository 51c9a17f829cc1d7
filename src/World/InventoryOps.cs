/*
 * Moves and counts items between chest inventories and the player's inventory. Every chest access
 * goes through TryPrepareChest, which needs a valid network view, runs Load and requires a
 * non-null inventory. Reads skip the ownership claim. Writes claim ownership first and call Save
 * after changing the inventory. Callers pass chest sets such as the MasterChests list, and the
 * first suitable chest in enumeration order wins where a single target is picked.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorviRex.World;

internal static class InventoryOps
{
    /// <summary>
    /// Sums matching items over all chests that can be prepared, without claiming them. A null set
    /// or an empty name gives 0.
    /// </summary>
    public static int CountItem(IEnumerable<Container> chests, string itemName)
    {
        if (chests == null || string.IsNullOrEmpty(itemName))
            return 0;

        var count = 0;
        foreach (var chest in chests)
        {
            if (!TryPrepareChest(chest, false))
                continue;
            count += chest.GetInventory().CountItems(itemName);
        }

        return count;
    }

    public static bool TryConsumeFromChests(IEnumerable<Container> chests, string itemName, int amount)
    {
        if (chests == null || string.IsNullOrEmpty(itemName) || amount <= 0)
            return false;

        // Copying into a list lets the chest set be walked several times, even when it is a lazy
        // sequence.
        var sourceList = new List<Container>();
        foreach (var chest in chests)
        {
            if (chest != null)
                sourceList.Add(chest);
        }

        // A first check without claims avoids taking ownership of chests when the pool cannot
        // cover the request at all.
        if (CountItem(sourceList, itemName) < amount)
            return false;

        // Only chests that could be claimed and still hold the item take part in removal.
        var readyChests = new List<Container>();
        foreach (var chest in sourceList)
        {
            if (!TryPrepareChest(chest, true))
                continue;
            if (chest.GetInventory().CountItems(itemName) > 0)
                readyChests.Add(chest);
        }

        var availableReady = 0;
        foreach (var chest in readyChests)
        {
            availableReady += chest.GetInventory().CountItems(itemName);
        }

        // The count is taken again over the claimed chests, so nothing is removed unless they
        // cover the whole amount. Example for 10 wanted: chest A holds 6 and is claimed, chest B
        // holds 7 but cannot be claimed. The first total is 13, but here it is 6, so the method
        // returns false and takes nothing.
        if (availableReady < amount)
            return false;

        var remaining = amount;
        foreach (var chest in readyChests)
        {
            if (remaining <= 0)
                break;
            var inv = chest.GetInventory();
            var available = inv.CountItems(itemName);
            if (available <= 0)
                continue;

            // Chests are drained in list order. With A holding 6 and B holding 7, both claimed, 6
            // come from A and the remaining 4 from B.
            var take = Mathf.Min(remaining, available);
            inv.RemoveItem(itemName, take);
            chest.Save();
            remaining -= take;
        }

        return remaining <= 0;
    }

    /// <summary>
    /// Returns how many items of the given chest stack reached the player, or 0 on any failed
    /// check. The request is clamped to the stack size and then to the room the player has.
    /// </summary>
    public static int MoveToPlayer(Container chest, ItemDrop.ItemData item, Player player, int amount)
    {
        if (chest == null || item == null || player == null || amount <= 0)
            return 0;

        if (!TryPrepareChest(chest, claim: true))
            return 0;

        var source = chest.GetInventory();
        var target = player.GetInventory();
        if (source == null || target == null)
            return 0;

        if (item.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name))
            return 0;

        var transfer = Mathf.Min(amount, item.m_stack);
        if (transfer <= 0)
            return 0;

        var clone = CloneStack(item, transfer);
        if (!target.CanAddItem(clone, transfer))
        {
            // When the whole amount does not fit, room is the free space in matching partial
            // stacks plus the empty slots times the maximum stack size. Example: 50 requested, 20
            // free in partial stacks and no empty slot, so 20 move.
            var freeStackSpace = target.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
            var emptySlots = target.GetEmptySlots();
            var emptySpaceBudget = emptySlots * item.m_shared.m_maxStackSize;
            var acceptedByCapacity = freeStackSpace + emptySpaceBudget;
            transfer = Mathf.Min(transfer, acceptedByCapacity);
            if (transfer <= 0)
                return 0;
            clone = CloneStack(item, transfer);
        }

        // Items are added to the player before they are removed from the chest, so a failed add
        // leaves the chest untouched.
        var added = target.AddItem(clone);
        if (!added)
            return 0;

        source.RemoveItem(item, transfer);
        chest.Save();
        return transfer;
    }

    /// <summary>
    /// Moves every unequipped stack of the player into the given chests and returns the total count
    /// moved. A stack may be split across several chests.
    /// </summary>
    public static int DepositMatching(Player player, IEnumerable<Container> chests, bool onlyChestsThatAlreadyContainItem)
    {
        if (player == null || chests == null)
            return 0;

        var playerInv = player.GetInventory();
        if (playerInv == null)
            return 0;

        var containers = new List<Container>();
        foreach (var chest in chests)
        {
            if (chest != null && TryPrepareChest(chest, false))
                containers.Add(chest);
        }

        var moved = 0;
        // The item list is copied because RemoveItem changes the player inventory while the loop
        // runs.
        var stacks = new List<ItemDrop.ItemData>(playerInv.GetAllItems());
        foreach (var stack in stacks)
        {
            // Equipped gear stays on the player.
            if (stack?.m_shared == null || stack.m_stack <= 0 || stack.m_equipped)
                continue;

            var remaining = stack.m_stack;
            // Each round places what fits into one chest and takes that amount off the player. The
            // loop stops once the stack is gone or no chest accepts more.
            while (remaining > 0)
            {
                var movedOne = TryDepositPartial(containers, stack, remaining, onlyChestsThatAlreadyContainItem);
                if (movedOne <= 0)
                    break;
                if (!playerInv.RemoveItem(stack, movedOne))
                    break;
                moved += movedOne;
                remaining -= movedOne;
            }
        }

        return moved;
    }

    /// <summary>
    /// Adds the whole amount to a single chest, or adds nothing and returns false. A chest that
    /// already holds the item and has room for the full amount is taken at once. Otherwise the
    /// first chest with room is used, unless only chests holding the item are allowed.
    /// </summary>
    public static bool TryAddToBestChest(
        IEnumerable<Container> chests,
        ItemDrop.ItemData item,
        int amount,
        bool onlyChestsThatAlreadyContainItem)
    {
        if (chests == null || item?.m_shared == null || amount <= 0)
            return false;

        var itemName = item.m_shared.m_name;
        Container? best = null;
        foreach (var chest in chests)
        {
            if (!TryPrepareChest(chest, false))
                continue;
            var inv = chest.GetInventory();
            var contains = inv.HaveItem(itemName);
            if (onlyChestsThatAlreadyContainItem && !contains)
                continue;

            var clone = CloneStack(item, amount);
            if (!inv.CanAddItem(clone, amount))
                continue;

            if (contains)
            {
                best = chest;
                break;
            }

            best ??= chest;
        }

        if (best == null)
            return false;

        // Ownership is claimed only for the chosen chest, after the room check, and a failed claim
        // ends the call without trying another chest.
        if (!TryPrepareChest(best, claim: true))
            return false;

        var destination = best.GetInventory();
        var toAdd = CloneStack(item, amount);
        if (!destination.AddItem(toAdd))
            return false;

        best.Save();
        return true;
    }

    /// <summary>
    /// Puts as much as fits into the first accepting chest and returns that count, or 0. The first
    /// pass looks only at chests that already hold the item. The second pass looks only at chests
    /// that do not hold it, and it runs only when the caller allows them.
    /// </summary>
    private static int TryDepositPartial(
        IEnumerable<Container> chests,
        ItemDrop.ItemData item,
        int amount,
        bool onlyChestsThatAlreadyContainItem)
    {
        if (amount <= 0 || item?.m_shared == null)
            return 0;

        var itemName = item.m_shared.m_name;
        var maxStack = item.m_shared.m_maxStackSize;

        for (var pass = 0; pass < 2; pass++)
        {
            var requireContainsItem = pass == 0 ? true : onlyChestsThatAlreadyContainItem;
            foreach (var chest in chests)
            {
                if (!TryPrepareChest(chest, claim: true))
                    continue;

                var inventory = chest.GetInventory();
                var hasItem = inventory.HaveItem(itemName);
                if (requireContainsItem && !hasItem)
                    continue;
                if (!requireContainsItem && hasItem)
                    continue;

                // Room counts free space in existing stacks plus empty slots at full stack size.
                // Example: 80 to move, maxStack 50, 10 free in a partial stack and 1 empty slot
                // gives 60, so 60 are moved and the caller asks again for the remaining 20.
                var stackRoom = inventory.FindFreeStackSpace(itemName, item.m_worldLevel);
                var emptySlots = inventory.GetEmptySlots();
                var emptyRoom = emptySlots * maxStack;
                var acceptable = stackRoom + emptyRoom;
                if (acceptable <= 0)
                    continue;

                var toMove = Mathf.Min(amount, acceptable);
                var clone = CloneStack(item, toMove);
                if (!inventory.CanAddItem(clone, toMove))
                    continue;
                if (!inventory.AddItem(clone))
                    continue;

                chest.Save();
                return toMove;
            }

            if (onlyChestsThatAlreadyContainItem)
                break;
        }

        return 0;
    }

    /// <summary>
    /// The claim is optional so that read paths do not take ownership of chests they only inspect.
    /// </summary>
    private static bool TryPrepareChest(Container chest, bool claim)
    {
        if (chest == null)
            return false;

        var view = NetAccess.GetView(chest);
        if (!NetAccess.IsReady(view))
            return false;

        if (claim && !NetAccess.TryClaim(view))
            return false;

        chest.Load();
        return chest.GetInventory() != null;
    }

    /// <summary>
    /// Gives the inventory calls a separate item object with its own stack count instead of the
    /// source item itself.
    /// </summary>
    private static ItemDrop.ItemData CloneStack(ItemDrop.ItemData source, int stack)
    {
        var clone = source.Clone();
        clone.m_stack = stack;
        return clone;
    }
}
