/*
 * Checks master chest marking with the LeftAlt + E hotkey, the chest hover preview, and
 * empty-handed smelter and fire use that draws from the master pool. Marking is stored as a
 * TorviRex_Master flag in the chest's ZDO, and a marked chest's hover text gains MasterLine before
 * the merged contents. LastMessage and MessageHud.Shown capture what the player is told.
 */
using UnityEngine;
using Xunit;
using static TorviRex.Tests.World;

namespace TorviRex.Tests;

public class MasterChestTests
{
    /// <summary>
    /// The line a marked chest's hover text gains, including its leading newline.
    /// </summary>
    private const string MasterLine = "\n<color=orange>Master chest</color>";

    public MasterChestTests() => Reset();

    [Fact]
    public void LeftAltEMarksTheHoveredChestForEveryPoolUserAndUnmarksIt()
    {
        var wood = Item("Wood");
        var chest = Chest(1f, 0f, false, (wood, 1));
        // The player hovers a child object, and the hotkey still marks the parent chest.
        var lid = new GameObject("Lid");
        lid.transform.parent = chest.transform;
        LocalPlayer.m_hovering = lid;

        Engine.Press(KeyCode.E, KeyCode.LeftAlt);
        Assert.Equal("Master chest on", LastMessage);
        Assert.Equal("Chest" + MasterLine + "\nWood x1", chest.GetHoverText());

        // Now marked, the chest receives the F8 auto-stack: 1 + 10 = 11.
        Give(LocalPlayer.GetInventory(), wood, 10);
        Engine.Press(KeyCode.F8);
        Assert.Equal(11, Count(chest.GetInventory(), wood));

        Engine.Press(KeyCode.E, KeyCode.LeftAlt);
        Assert.Equal("Master chest off", LastMessage);
        // The hover line is checked after half a second of frames, by which time it no longer
        // appears.
        Engine.Frame(0.5f);
        Assert.DoesNotContain(MasterLine, chest.GetHoverText());
    }

    [Fact]
    public void TombstonesAreRefusedAndTheHotkeyWaitsWhileTyping()
    {
        var grave = Chest(1f, 0f, false);
        grave.gameObject.AddComponent<TombStone>();
        LocalPlayer.m_hovering = grave.gameObject;
        // A chest carrying a TombStone is refused and its flag stays false.
        Engine.Press(KeyCode.E, KeyCode.LeftAlt);
        Assert.Equal("Could not claim chest", LastMessage);
        Assert.False(grave.m_nview.GetZDO().GetBool("TorviRex_Master"));

        var chest = Chest(2f, 0f, false);
        LocalPlayer.m_hovering = chest.gameObject;
        // Presses with chat focused or the console open do nothing, so the earlier refusal is the
        // only message shown.
        Chat.instance.m_focus = true;
        Engine.Press(KeyCode.E, KeyCode.LeftAlt);
        Chat.instance.m_focus = false;
        Console.m_visible = true;
        Engine.Press(KeyCode.E, KeyCode.LeftAlt);
        Assert.False(chest.m_nview.GetZDO().GetBool("TorviRex_Master"));
        Assert.Single(MessageHud.Shown);
    }

    [Fact]
    public void UsingASmelterOrAFireEmptyHandedFillsItFromTheMasterPool()
    {
        var ore = Item("CopperOre");
        var coal = Item("Coal");
        var wood = Item("Wood");
        var chest = Chest(3f, 0f, true, (ore, 15), (coal, 30), (wood, 20));
        var smelter = Spawn<Smelter>(2f);
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = Item("Copper") });
        smelter.m_fuelItem = coal;
        var fire = Spawn<Fireplace>(-2f);
        fire.m_fuelItem = wood;
        fire.m_nview.GetZDO().Set(ZDOVars.s_fuel, 3f);

        // Worked fills: the smelter takes 10 of 15 ore and 20 of 30 coal, and the fire rises from
        // 3 to 10 using 7 of 20 wood, leaving 5, 10 and 13.
        Assert.True(smelter.OnAddOre(LocalPlayer, null));
        Assert.Equal("Added from master chest", LastMessage);
        Assert.True(smelter.OnAddFuel(LocalPlayer, null));
        Assert.Equal("$msg_added $item_coal", LastMessage);
        Assert.True(fire.Interact(LocalPlayer, false, false));
        Assert.Equal("$msg_fireadding", LastMessage);

        Assert.Equal(10, smelter.GetQueueSize());
        Assert.Equal(20f, smelter.GetFuel());
        Assert.Equal(10f, fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel));
        var inventory = chest.GetInventory();
        Assert.Equal((5, 10, 13), (Count(inventory, ore), Count(inventory, coal), Count(inventory, wood)));
    }

    [Fact]
    public void CarriedOreAndAnExplicitItemGoToTheGameAndAnEmptyPoolAddsNothing()
    {
        var ore = Item("CopperOre");
        var coal = Item("Coal");
        var chest = Chest(3f, 0f, true, (ore, 15), (coal, 5));
        var smelter = Spawn<Smelter>(2f);
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = Item("Copper") });
        smelter.m_fuelItem = coal;
        Give(LocalPlayer.GetInventory(), ore, 2);

        // Carried ore comes first: one of the 2 carried goes in and the chest's 15 are untouched,
        // then the explicit item adds the second.
        Assert.True(smelter.OnAddOre(LocalPlayer, null));
        Assert.Equal((1, 1, 15), (smelter.GetQueueSize(), Count(LocalPlayer.GetInventory(), ore), Count(chest.GetInventory(), ore)));
        Assert.True(smelter.OnAddOre(LocalPlayer, LocalPlayer.GetInventory().GetAllItems()[0]));
        Assert.Equal((2, 0, 15), (smelter.GetQueueSize(), Count(LocalPlayer.GetInventory(), ore), Count(chest.GetInventory(), ore)));

        var ironSmelter = Spawn<Smelter>(4f);
        ironSmelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("IronOre"), m_to = Item("Iron") });
        MessageHud.Shown.Clear();
        // The pool holds no iron ore, so the call fails, nothing is queued and no message is
        // shown.
        Assert.False(ironSmelter.OnAddOre(LocalPlayer, null));
        Assert.Equal(0, ironSmelter.GetQueueSize());
        Assert.Empty(MessageHud.Shown);
    }

    [Fact]
    public void HoverPreviewMergesStacksSortsByNameAndStopsAtMaxLines()
    {
        var wood = Item("Wood");
        // The two wood stacks merge to 70 and rows sort by name as Amber, Stone, Wood.
        var chest = Chest(1f, 0f, true, (wood, 50), (wood, 20), (Item("Stone"), 3), (Item("Amber"), 1));
        Assert.Equal("Chest" + MasterLine + "\nAmber x1\nStone x3\nWood x70", chest.GetHoverText());

        // With two lines allowed, the third row is replaced by an ellipsis.
        Set("ChestHover", "MaxLines", "2");
        Assert.Equal("Chest" + MasterLine + "\nAmber x1\nStone x3\n...", chest.GetHoverText());
    }

    [Fact]
    public void EmptyChestsAndTombstonesGetNoPreview()
    {
        var wood = Item("Wood");
        // A chest with no contents and no master flag shows just its name.
        Assert.Equal("Chest", Chest(1f, 0f, false).GetHoverText());
        var grave = Chest(2f, 0f, false, (wood, 5));
        grave.gameObject.AddComponent<TombStone>();
        Assert.Equal("Chest", grave.GetHoverText());
    }
}
