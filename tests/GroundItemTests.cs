/*
 * Checks how loose ItemDrop objects in the world are gathered: auto-deposit moves nearby drops
 * into master chests over simulated time, picking up one drop also collects matching drops around
 * it, and ragdolls release their loot at once and have it collected. Engine.Run advances simulated
 * seconds so timed behaviour fires. A destroyed drop compares equal to null, which is how the
 * tests see that a drop was taken.
 */
using UnityEngine;
using Xunit;
using static TorviRex.Tests.World;

namespace TorviRex.Tests;

public class GroundItemTests
{
    public GroundItemTests() => Reset();

    [Fact]
    public void AutoDepositScoopsDropsInRangeIntoTheMasterPool()
    {
        var wood = Item("Wood");
        var chest = Chest(100f, 0f, true, (wood, 5));
        // Drops lie 11 m, 11.5 m and 13 m from the origin, and the assertions expect the first two
        // taken and the one at 13 m left.
        var near = Drop(wood, 10, 11f, 0f);
        var alsoNear = Drop(wood, 4, 0f, -11.5f);
        var far = Drop(wood, 7, 13f, 0f);
        // Loot spawns ready and gets its stack after, as a spawner sets it; it goes in whole.
        Object.Instantiate(wood.gameObject, new Vector3(30f, 0f, 0f), Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = 20;

        Engine.Run(1f);
        // Worked total: 5 already stored, plus 10 and 4 from the near drops, plus the whole 20 of
        // the spawned loot, gives 39.
        Assert.Equal(39, Count(chest.GetInventory(), wood));
        Assert.True(near == null && alsoNear == null);
        Assert.True(far != null);
    }

    [Fact]
    public void AutoDepositLeavesThePlayersOwnDropAndADropNoChestTakes()
    {
        var wood = Item("Wood");
        var chest = Chest(100f, 0f, true, (wood, 5));
        var stone = Drop(Item("Stone"), 3, 11f, 0f);
        Give(LocalPlayer.GetInventory(), wood, 10);
        // The player's own drop of 10 wood must survive six simulated seconds even though the
        // chest already holds wood.
        LocalPlayer.DropItem(LocalPlayer.GetInventory(), LocalPlayer.GetInventory().GetAllItems()[0], 10);

        Engine.Run(6f);
        Assert.Equal(5, Count(chest.GetInventory(), wood));
        Assert.Single(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.m_itemData.m_stack == 10);
        // The stone drop stays because no chest holds stone.
        Assert.True(stone != null);
    }

    [Fact]
    public void PickingUpOneDropAlsoPicksUpMatchingDropsInRadius()
    {
        Set("Features", "InstantLoot", "false");
        var wood = Item("Wood");
        var target = Drop(wood, 2, 1f, 0f);
        Drop(wood, 3, 5f, 0f);
        Drop(wood, 4, -7f, 0f);
        var far = Drop(wood, 5, 9f, 0f);
        var stone = Drop(Item("Stone"), 6, 3f, 0f);

        // Wood at 1 m, 5 m and -7 m is collected for 2 + 3 + 4 = 9, while the wood at 9 m and the
        // stone at 3 m stay.
        Assert.True(LocalPlayer.Pickup(target.gameObject));
        Assert.Equal(9, Count(LocalPlayer.GetInventory(), wood));
        Assert.True(far != null && stone != null);
        Assert.Equal(0, Count(LocalPlayer.GetInventory(), stone));
    }

    [Fact]
    public void SamePrefabOnlyLeavesAnotherPrefabOfTheSameItem()
    {
        Set("Features", "InstantLoot", "false");
        var wood = Item("Wood");
        var driftwood = Item("Driftwood");
        // Driftwood is given Wood's shared name, so only the prefab tells the two apart.
        driftwood.m_itemData.m_shared.m_name = wood.m_itemData.m_shared.m_name;
        var target = Drop(wood, 2, 1f, 0f);
        var other = Drop(driftwood, 3, 5f, 0f);

        Assert.True(LocalPlayer.Pickup(target.gameObject));
        Assert.True(other != null);
        Set("AutoLoot", "SamePrefabOnly", "false");
        // With the setting off, picking up a fresh 1 wood also takes the driftwood, giving 2 + 1 +
        // 3 = 6 counted as wood.
        Assert.True(LocalPlayer.Pickup(Drop(wood, 1, 1f, 0f).gameObject));
        Assert.True(other == null);
        Assert.Equal(6, Count(LocalPlayer.GetInventory(), wood));
    }

    [Fact]
    public void ARagdollDropsItsLootAtOnceAndThePickupsStackInTheFeed()
    {
        var wood = Item("Wood");
        var body = Engine.Prefab("Body");
        body.AddComponent<ZNetView>();
        // Each body carries two wood and one stone, so the two bodies yield 6 drops after one
        // frame.
        body.AddComponent<Ragdoll>().m_loot.AddRange(new[] { wood.gameObject, wood.gameObject, Item("Stone").gameObject });
        var near = Object.Instantiate(body, new Vector3(8f, 0f, 0f), Quaternion.identity);
        var far = Object.Instantiate(body, new Vector3(30f, 0f, 0f), Quaternion.identity);

        Engine.Frame();
        Assert.Equal(6, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Length);
        // After 0.1 s both bodies are gone, and after another 0.5 s the three drops of the body at
        // 8 m are collected while the three of the body at 30 m remain.
        Engine.Run(0.1f);
        Assert.True(near == null && far == null);
        Engine.Run(0.5f);
        Assert.Equal(2, Count(LocalPlayer.GetInventory(), wood));
        Assert.Equal(3, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Length);
        // The feed shows one Wood row with x2 beside it instead of two entries, and the game's own
        // added message is never shown.
        var row = Engine.Drawn.IndexOf("Wood");
        Assert.Equal("x2", Engine.Drawn[row + 1]);
        Assert.Contains("Stone", Engine.Drawn);
        Assert.DoesNotContain(MessageHud.Shown, m => m.StartsWith("$msg_added"));
    }

    [Fact]
    public void ANegativeDropDelayOnlyRemovesTheBody()
    {
        // A negative delay removes the body without spawning its loot.
        Set("InstantLoot", "DropDelay", "-1");
        var body = Engine.Prefab("Body");
        body.AddComponent<ZNetView>();
        body.AddComponent<Ragdoll>().m_loot.Add(Item("Wood").gameObject);
        var ragdoll = Object.Instantiate(body, new Vector3(30f, 0f, 0f), Quaternion.identity);

        Engine.Run(0.2f);
        Assert.True(ragdoll == null);
        Assert.Empty(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
    }
}
