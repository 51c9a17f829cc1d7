/*
 * Drives the F8 auto-stack hotkey through the test world and checks which player stacks end up in
 * master chests, what stays behind, and the log line it writes. Each test starts from Reset(), so
 * chests, items and settings from one test never reach the next.
 */
using UnityEngine;
using Xunit;
using static TorviRex.Tests.World;

namespace TorviRex.Tests;

public class AutoStackTests
{
    public AutoStackTests() => Reset();

    [Fact]
    public void F8MovesStacksIntoMasterChestsHoldingThemAndLeavesTheRest()
    {
        var wood = Item("Wood");
        var stone = Item("Stone");
        var chest = Chest(30f, 0f, true, (wood, 5));
        var other = Chest(-30f, 0f, true);
        Give(LocalPlayer.GetInventory(), wood, 30);
        Give(LocalPlayer.GetInventory(), stone, 10);
        var axe = Item("Axe", 1);
        Give(LocalPlayer.GetInventory(), axe, 1);
        // The axe is the third stack given, so index 2 marks it equipped, and the second F8 must
        // still leave it with the player.
        LocalPlayer.GetInventory().GetAllItems()[2].m_equipped = true;

        Engine.Press(KeyCode.F8);
        // Worked case: the chest already holds 5 wood, so all 30 carried wood join it for 35,
        // while stone stays because no chest holds stone yet.
        Assert.Equal((35, 0), (Count(chest.GetInventory(), wood), Count(LocalPlayer.GetInventory(), wood)));
        Assert.Equal(10, Count(LocalPlayer.GetInventory(), stone));
        Assert.Equal(0, other.GetInventory().NrOfItems());
        Assert.Contains("AutoStack: moved 1 stack(s) (30 item(s)) into master chests.", Jotunn.Logger.Lines);

        // With only-existing-stacks off, the 10 stone may land in either chest, so the check adds
        // both chests together.
        Set("AutoStack", "OnlyExistingStacks", "false");
        Engine.Press(KeyCode.F8);
        Assert.Equal(0, Count(LocalPlayer.GetInventory(), stone));
        Assert.Equal(1, Count(LocalPlayer.GetInventory(), axe));
        Assert.Equal(10, Count(chest.GetInventory(), stone) + Count(other.GetInventory(), stone));
    }

    [Fact]
    public void AFullChestPassesTheRestOnAndTypingOrTheToggleStopsIt()
    {
        var wood = Item("Wood");
        // Worked case from the final assertion: this chest goes from 40 to 50, so 10 of the 30 fit
        // and the other 20 pass on to the next chest, taking it from 1 to 21.
        var small = Chest(30f, 0f, true, 1, (wood, 40));
        var next = Chest(-30f, 0f, true, (wood, 1));
        Give(LocalPlayer.GetInventory(), wood, 30);

        Console.m_visible = true;
        // Neither press may move anything: the first comes while the console is open, the second
        // after the feature is switched off, so all 30 wood are still carried.
        Engine.Press(KeyCode.F8);
        Console.m_visible = false;
        Set("Features", "AutoStack", "false");
        Engine.Press(KeyCode.F8);
        Assert.Equal(30, Count(LocalPlayer.GetInventory(), wood));

        Set("Features", "AutoStack", "true");
        Engine.Press(KeyCode.F8);
        Assert.Equal((50, 21, 0), (Count(small.GetInventory(), wood), Count(next.GetInventory(), wood), Count(LocalPlayer.GetInventory(), wood)));
    }
}
