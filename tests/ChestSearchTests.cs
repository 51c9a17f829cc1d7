/*
 * Exercises the F7 chest search panel: opening it blocks game input and frees the cursor, its
 * drawn rows list the pooled items, and the Pull button moves a typed quantity into the player
 * inventory. The source is the master chests when that feature is on, otherwise chests within a
 * radius. Engine.Type fills a field by index, with 0 holding the filter and 1 the quantity, and
 * Engine.Frame redraws, so checks on Engine.Drawn follow a frame.
 */
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using static TorviRex.Tests.World;

namespace TorviRex.Tests;

public class ChestSearchTests
{
    public ChestSearchTests() => Reset();

    [Fact]
    public void F7ListsTheMasterPoolFiltersAndPullsATypedQuantityAcrossChests()
    {
        var wood = Item("Wood");
        var stone = Item("Stone");
        var first = Chest(40f, 0f, true, (wood, 30), (stone, 5));
        var second = Chest(-40f, 0f, true, (wood, 40));

        Engine.Press(KeyCode.F7);
        // The panel draws on the next frame, so Engine.Drawn is only checked after this call.
        Engine.Frame();
        Assert.True(GUIManager.InputBlocked);
        Assert.Equal((CursorLockMode.None, true, false), (Cursor.lockState, Cursor.visible, GameCamera.instance.m_mouseCapture));
        Assert.Contains("Source: master chests", Engine.Drawn);
        Assert.True(Engine.Drawn.IndexOf("Stone  x5") < Engine.Drawn.IndexOf("Wood  x70"));
        // The entry two places after each row is its quantity field, which the assertions expect
        // to read 5 for Stone's total of 5 and 50 for Wood's total of 70.
        Assert.Equal("5", Engine.Drawn[Engine.Drawn.IndexOf("Stone  x5") + 2]);
        Assert.Equal("50", Engine.Drawn[Engine.Drawn.IndexOf("Wood  x70") + 2]);

        Engine.Type(0, "wo");
        Assert.DoesNotContain("Stone  x5", Engine.Drawn);
        Engine.Type(1, "45");
        Engine.Click("Pull");
        // Worked pull of 45 wood: all 30 in the first chest are taken and 15 more come from the
        // second, leaving it 25, which the redrawn row shows.
        Engine.Frame();
        Assert.Equal(45, Count(LocalPlayer.GetInventory(), wood));
        Assert.Equal((0, 25), (Count(first.GetInventory(), wood), Count(second.GetInventory(), wood)));
        Assert.Contains("Wood  x25", Engine.Drawn);

        // Escape closes the panel, restores the locked hidden cursor and camera capture, and the
        // next frame draws none of its rows.
        Engine.Press(KeyCode.Escape);
        Engine.Frame();
        Assert.False(GUIManager.InputBlocked);
        Assert.Equal((CursorLockMode.Locked, false, true), (Cursor.lockState, Cursor.visible, GameCamera.instance.m_mouseCapture));
        Assert.DoesNotContain("Wood  x25", Engine.Drawn);
    }

    [Fact]
    public void WithoutMasterChestsItSearchesTheRadiusAndABadQuantityPullsOneStack()
    {
        Set("Features", "MasterChest", "false");
        var resin = Item("Resin");
        // At (10, 20) this chest lies about 22.4 m away, inside the 30 m radius, while the one at
        // x = 40 lies outside, so only 70 resin are listed.
        var near = Chest(10f, 20f, false, (resin, 70));
        Chest(40f, 0f, false, (resin, 5));

        Engine.Press(KeyCode.F7);
        Engine.Frame();
        Assert.Contains("Source: chests within 30m", Engine.Drawn);
        Assert.Contains("Resin  x70", Engine.Drawn);

        // An unparsable quantity still pulls 50, leaving 20 of the near chest's 70.
        Engine.Type(1, "abc");
        Engine.Click("Pull");
        Assert.Equal(50, Count(LocalPlayer.GetInventory(), resin));
        Assert.Equal(20, Count(near.GetInventory(), resin));
        Engine.Press(KeyCode.Escape);
    }

    [Fact]
    public void F7IsIgnoredWhileTypingAndAFullInventoryIsReported()
    {
        var wood = Item("Wood");
        Chest(5f, 0f, true, (wood, 10));
        // While a text input is visible the hotkey must not open the panel, so nothing is drawn.
        TextInput.m_visible = true;
        Engine.Press(KeyCode.F7);
        Engine.Frame();
        Assert.Empty(Engine.Drawn);

        TextInput.m_visible = false;
        // Thirty-two single-unit stone stacks fill the inventory, so pulling wood fails with the
        // logged message.
        Give(LocalPlayer.GetInventory(), Item("Stone", 1), 32);
        Engine.Press(KeyCode.F7);
        Engine.Click("Pull");
        Assert.Contains("ChestSearch: inventory full, cannot pull Wood.", Jotunn.Logger.Lines);
        // This second press closes the open panel, which releases game input again.
        Engine.Press(KeyCode.F7);
        Assert.False(GUIManager.InputBlocked);
    }
}
