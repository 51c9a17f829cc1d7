/*
 * Checks the machine features against Fireplace, Beehive, SapCollector, Smelter, Fermenter and
 * CookingStation objects spawned along the x axis: refuelling fires from master chests, sending
 * harvests and finished products into master chests, and the auto-consumer that feeds machines
 * from the pool. Machine state lives in each object's ZDO, so the helpers write fuel, levels and
 * queued output there before Engine.Run advances time, and the assertions read it back. Distance
 * along the x axis decides which machines are in range.
 */
using UnityEngine;
using Xunit;
using static TorviRex.Tests.World;

namespace TorviRex.Tests;

public class MachineTests
{
    public MachineTests() => Reset();

    /// <summary>
    /// Reads stored fuel from the ZDO rather than a component field, matching where Fire writes it.
    /// </summary>
    private static float Fuel(MonoBehaviour machine) => machine.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel);

    private static Fireplace Fire(ItemDrop wood, float x, float fuel)
    {
        // Sets the fuel item and the starting fuel in the ZDO, so the feature sees a partly burnt
        // fire at x.
        var fire = Spawn<Fireplace>(x);
        fire.m_fuelItem = wood;
        fire.m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
        return fire;
    }

    [Fact]
    public void FillFuelTopsUpFiresInRangeFromTheMasterPool()
    {
        var wood = Item("Wood");
        var chest = Chest(-100f, 0f, true, (wood, 20));
        // Worked case: the fire at 40 m rises from 2 to 10, using 8 of the chest's 20 wood for 12
        // left, while the one at 60 m stays at 2.
        var near = Fire(wood, 40f, 2f);
        var far = Fire(wood, 60f, 2f);

        Engine.Run(8f);
        Assert.Equal((10f, 2f), (Fuel(near), Fuel(far)));
        Assert.Equal(12, Count(chest.GetInventory(), wood));
    }

    [Fact]
    public void FillFuelLeavesEndlessAndUnrefillableFires()
    {
        var wood = Item("Wood");
        var chest = Chest(-100f, 0f, true, (wood, 20));
        // Neither fire may draw wood, one burning forever and the other unable to be refilled, so
        // the chest keeps all 20.
        Fire(wood, 5f, 2f).m_infiniteFuel = true;
        Fire(wood, 6f, 2f).m_canRefill = false;

        Engine.Run(8f);
        Assert.Equal(20, Count(chest.GetInventory(), wood));
    }

    [Fact]
    public void HarvestingPutsHoneyAndSapIntoMasterChests()
    {
        var honey = Item("Honey");
        var sap = Item("Sap");
        var chest = Chest(-100f, 0f, true, (honey, 1), (sap, 1));
        var hive = Spawn<Beehive>(2f);
        hive.m_honeyItem = honey;
        hive.m_nview.GetZDO().Set(ZDOVars.s_level, 3);
        var collector = Spawn<SapCollector>(-2f);
        collector.m_spawnItem = sap;
        collector.m_nview.GetZDO().Set(ZDOVars.s_level, 2);

        // Interacting sends each harvest straight into the chest, honey 1 + 3 = 4 and sap 1 + 2 =
        // 3, both levels drop to 0 and no drop object is spawned.
        Assert.True(hive.Interact(LocalPlayer, false, false));
        Assert.True(collector.Interact(LocalPlayer, false, false));
        Assert.Equal((4, 3), (Count(chest.GetInventory(), honey), Count(chest.GetInventory(), sap)));
        Assert.Equal((0, 0), (hive.GetHoneyLevel(), collector.GetLevel()));
        Assert.Empty(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
    }

    [Fact]
    public void WithoutAMasterChestTheHarvestLiesOnTheGround()
    {
        var hive = Spawn<Beehive>(2f);
        hive.m_honeyItem = Item("Honey");
        hive.m_nview.GetZDO().Set(ZDOVars.s_level, 3);

        // With no master chest the three levels of honey fall to the ground as one stack of 3.
        Assert.True(hive.Interact(LocalPlayer, false, false));
        Assert.Equal(0, hive.GetHoneyLevel());
        Assert.Equal(3, Assert.Single(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)).m_itemData.m_stack);
    }

    /// <summary>
    /// Builds a smelter whose work is finished: its ZDO holds the ore name and the amount of output
    /// waiting.
    /// </summary>
    private static Smelter SmelterDone(ItemDrop ore, ItemDrop iron, int amount)
    {
        var smelter = Spawn<Smelter>(10f);
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = iron });
        smelter.m_nview.GetZDO().Set(ZDOVars.s_spawnOre, ore.name);
        smelter.m_nview.GetZDO().Set(ZDOVars.s_spawnAmount, amount);
        return smelter;
    }

    [Fact]
    public void PullOutputMovesFinishedProductsIntoMasterChestsOnce()
    {
        var iron = Item("Iron");
        var mead = Item("MeadTasty", 10);
        var meat = Item("CookedMeat", 20);
        var chest = Chest(-100f, 0f, true, (iron, 1), (mead, 1), (meat, 1));
        var smelter = SmelterDone(Item("IronOre"), iron, 5);
        var fermenter = Spawn<Fermenter>(-10f);
        var meadBase = Item("MeadBaseTasty");
        fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = meadBase, m_to = mead, m_producedItems = 6 });
        fermenter.m_nview.GetZDO().Set(ZDOVars.s_content, meadBase.name.GetStableHashCode());
        // A start time 3000 s in the past makes the fermenter's mead ready to tap.
        fermenter.m_nview.GetZDO().Set(ZDOVars.s_startTime, Time.time - 3000f);
        var grill = Spawn<CookingStation>(0f, 10f);
        grill.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item("RawMeat"), m_to = meat });
        // Slot 1 is filled with cooked meat already marked done.
        grill.SetSlot(1, "CookedMeat", 30f, CookingStation.Status.Done, false);

        // Running twice shows each product is moved once: iron 1 + 5 = 6, mead 1 + 6 = 7, meat 1 +
        // 1 = 2.
        Engine.Run(5f);
        Engine.Run(5f);
        var inventory = chest.GetInventory();
        Assert.Equal((6, 7, 2), (Count(inventory, iron), Count(inventory, mead), Count(inventory, meat)));
        Assert.Equal((0, Fermenter.Status.Empty), (smelter.GetProcessedQueueSize(), fermenter.GetStatus()));
        Assert.False(grill.HaveDoneItem());
    }

    [Fact]
    public void AProductNoChestTakesStaysInItsMachine()
    {
        var iron = Item("Iron");
        // The chest's 50 iron leave it no room, so the smelter's 5 finished iron stay queued.
        var chest = Chest(-100f, 0f, true, 1, (iron, 50));
        var smelter = SmelterDone(Item("IronOre"), iron, 5);

        Engine.Run(5f);
        Assert.Equal(5, smelter.GetProcessedQueueSize());
        Assert.Equal(50, Count(chest.GetInventory(), iron));
    }

    /// <summary>
    /// Holds the items, chest and machines that Machines sets up, so each test can reach them by
    /// name.
    /// </summary>
    private sealed class Base
    {
        public ItemDrop Ore, Coal, Wood, MeadBase, RawMeat;
        public Container Chest;
        public Smelter Smelter, Kiln;
        public Fermenter Fermenter;
        public CookingStation Grill;
    }

    private static Base Machines()
    {
        // The auto-consumer is written as off by default, so it is switched on here.
        Set("Features", "AutoConsumer", "true");
        var b = new Base { Ore = Item("IronOre"), Coal = Item("Coal"), Wood = Item("Wood"), MeadBase = Item("MeadBaseTasty"), RawMeat = Item("RawMeat") };
        b.Chest = Chest(-100f, 0f, true, (b.Ore, 20), (b.Coal, 30), (b.Wood, 20), (b.MeadBase, 2), (b.RawMeat, 10));
        b.Smelter = Spawn<Smelter>(10f);
        b.Smelter.m_fuelItem = b.Coal;
        b.Smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = b.Ore, m_to = Item("Iron") });
        b.Kiln = Spawn<Smelter>(-10f);
        // This name sets the second smelter apart as the kiln that the Kilns setting governs in
        // the test below.
        b.Kiln.m_name = "$piece_charcoalkiln";
        b.Kiln.m_conversion.Add(new Smelter.ItemConversion { m_from = b.Wood, m_to = b.Coal });
        b.Fermenter = Spawn<Fermenter>(0f, 10f);
        b.Fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = b.MeadBase, m_to = Item("MeadTasty") });
        b.Grill = Spawn<CookingStation>(0f, -10f);
        b.Grill.m_conversion.Add(new CookingStation.ItemConversion { m_from = b.RawMeat, m_to = Item("CookedMeat") });
        return b;
    }

    [Fact]
    public void AutoConsumerFeedsMachinesInRangeFromMasterChests()
    {
        var b = Machines();
        var farSmelter = Spawn<Smelter>(60f);
        farSmelter.m_conversion.Add(new Smelter.ItemConversion { m_from = b.Ore, m_to = Item("Iron") });

        // Worked amounts after 5 s: the smelter takes 10 of 20 ore and 20 of 30 coal, the kiln 10
        // of 20 wood, the fermenter 1 of 2 mead bases and the grill 4 of 10 raw meat, while the
        // smelter at 60 m gets nothing.
        Engine.Run(5f);
        Assert.Equal((10, 20f, 0), (b.Smelter.GetQueueSize(), b.Smelter.GetFuel(), farSmelter.GetQueueSize()));
        Assert.Equal(10, b.Kiln.GetQueueSize());
        Assert.Equal(b.MeadBase.name.GetStableHashCode(), b.Fermenter.GetContent());
        Assert.True(b.Grill.IsStationFull());
        var inventory = b.Chest.GetInventory();
        Assert.Equal((10, 10, 10, 1, 6), (Count(inventory, b.Ore), Count(inventory, b.Coal), Count(inventory, b.Wood), Count(inventory, b.MeadBase), Count(inventory, b.RawMeat)));
    }

    [Fact]
    public void AltInteractSwitchesAMachineOffAndKilnsFollowTheirOwnToggle()
    {
        var b = Machines();
        Set("AutoConsumer", "Kilns", "false");
        // Hover text ends with the machine's auto state, and an alternate interact flips it to
        // off.
        Assert.EndsWith("TorviRex auto: on", b.Fermenter.GetHoverText());
        Assert.True(b.Fermenter.Interact(LocalPlayer, false, true));
        Assert.EndsWith("TorviRex auto: off", b.Fermenter.GetHoverText());

        Engine.Run(5f);
        // Switched off, the fermenter stays empty with both mead bases left in the chest, while
        // the smelter still fills and the kiln, off by its own setting, gets nothing.
        Assert.Equal(Fermenter.Status.Empty, b.Fermenter.GetStatus());
        Assert.Equal((10, 0), (b.Smelter.GetQueueSize(), b.Kiln.GetQueueSize()));
        Assert.Equal(2, Count(b.Chest.GetInventory(), b.MeadBase));
    }
}
