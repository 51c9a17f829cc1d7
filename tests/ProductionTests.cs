/*
 * Checks that building, crafting, upgrading and repairing take whatever the player inventory lacks
 * from master chests, and that a shortfall refuses the action without taking anything. Each test
 * registers its piece or recipe, stocks a master chest at x = 40, then calls the game's own entry
 * points.
 */
using UnityEngine;
using Xunit;
using static TorviRex.Tests.World;

namespace TorviRex.Tests;

public class ProductionTests
{
    public ProductionTests() => Reset();

    /// <summary>
    /// The per-level amount defaults to 1, and only the upgrade test sets it.
    /// </summary>
    private static Piece.Requirement Needs(ItemDrop item, int amount, int perLevel = 1) =>
        new() { m_resItem = item, m_amount = amount, m_amountPerLevel = perLevel };

    private static Piece Wall(ItemDrop wood, ItemDrop stone)
    {
        var prefab = Engine.Prefab("Wall");
        var wall = prefab.AddComponent<Piece>();
        // The wall costs 10 wood and 2 stone.
        wall.m_resources = new[] { Needs(wood, 10), Needs(stone, 2) };
        return wall;
    }

    [Fact]
    public void BuildingTakesWhatTheInventoryLacksFromMasterChests()
    {
        var wood = Item("Wood");
        var stone = Item("Stone");
        var chest = Chest(40f, 0f, true, (wood, 20), (stone, 5));
        var wall = Wall(wood, stone);
        Give(LocalPlayer.GetInventory(), wood, 4);

        Assert.True(LocalPlayer.HaveRequirements(wall, Player.RequirementMode.CanBuild));
        // Worked case: the 4 carried wood are used first, then 6 from the chest (20 to 14) and 2
        // stone (5 to 3), leaving the inventory empty.
        Assert.True(LocalPlayer.TryPlacePiece(wall));
        Assert.Single(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None));
        Assert.Equal((14, 3), (Count(chest.GetInventory(), wood), Count(chest.GetInventory(), stone)));
        Assert.Equal(0, LocalPlayer.GetInventory().NrOfItems());
    }

    [Fact]
    public void BuildingFailsWithoutTakingAnythingWhenThePoolFallsShort()
    {
        var wood = Item("Wood");
        var stone = Item("Stone");
        var chest = Chest(40f, 0f, true, (wood, 20), (stone, 1));
        var wall = Wall(wood, stone);

        // One stone against the 2 needed: the check fails, nothing is placed and the chest keeps
        // 20 wood and 1 stone.
        Assert.False(LocalPlayer.HaveRequirements(wall, Player.RequirementMode.CanBuild));
        Assert.False(LocalPlayer.TryPlacePiece(wall));
        Assert.Equal("$msg_missingrequirement", LastMessage);
        Assert.Empty(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None));
        Assert.Equal((20, 1), (Count(chest.GetInventory(), wood), Count(chest.GetInventory(), stone)));

        // With placement cost off the piece is placed and no wood is taken.
        LocalPlayer.m_noPlacementCost = true;
        Assert.True(LocalPlayer.TryPlacePiece(wall));
        Assert.Equal(20, Count(chest.GetInventory(), wood));
    }

    private static Recipe Recipe(ItemDrop product, params Piece.Requirement[] resources)
    {
        var recipe = new Recipe { m_item = product, m_resources = resources };
        // The recipe is added to ObjectDB so the crafting code can find it.
        ObjectDB.instance.m_recipes.Add(recipe);
        return recipe;
    }

    [Fact]
    public void AMultiCraftTakesTheMissingMaterialsFromMasterChests()
    {
        var wood = Item("Wood");
        var resin = Item("Resin");
        var torch = Item("Torch", 20);
        var chest = Chest(40f, 0f, true, (wood, 10), (resin, 10));
        Give(LocalPlayer.GetInventory(), wood, 1);
        var gui = InventoryGui.instance;
        gui.m_craftRecipe = Recipe(torch, Needs(wood, 2), Needs(resin, 1));
        gui.m_multiCrafting = true;
        gui.m_multiCraftAmount = 3;

        // Three torches need 6 wood and 3 resin, and 1 wood is carried, so the chest gives 5 wood
        // (10 to 5) and 3 resin (10 to 7).
        Assert.True(LocalPlayer.HaveRequirementItems(gui.m_craftRecipe, false, 1, 3));
        gui.DoCrafting(LocalPlayer);
        Assert.Equal(3, Count(LocalPlayer.GetInventory(), torch));
        Assert.Equal((5, 7), (Count(chest.GetInventory(), wood), Count(chest.GetInventory(), resin)));
    }

    [Fact]
    public void AnUpgradeCraftsTheNextLevelAndAShortfallCancelsIt()
    {
        var bronze = Item("Bronze");
        var axe = Item("AxeBronze", 1);
        var chest = Chest(40f, 0f, true, (bronze, 4));
        Give(LocalPlayer.GetInventory(), axe, 1);
        var gui = InventoryGui.instance;
        // Upgrading from quality 2 needs more than the chest's 4 bronze, so nothing is taken and
        // quality stays 2.
        gui.m_craftRecipe = Recipe(axe, Needs(bronze, 8, 3));
        gui.m_craftUpgradeItem = LocalPlayer.GetInventory().GetAllItems()[0];
        gui.m_craftUpgradeItem.m_quality = 2;

        gui.DoCrafting(LocalPlayer);
        Assert.Equal("$msg_missingrequirement", LastMessage);
        Assert.Equal(2, gui.m_craftUpgradeItem.m_quality);
        Assert.Equal(4, Count(chest.GetInventory(), bronze));

        Give(chest.GetInventory(), bronze, 2);
        // With 2 more added the upgrade goes through and uses all 6 bronze.
        gui.DoCrafting(LocalPlayer);
        Assert.Equal(3, gui.m_craftUpgradeItem.m_quality);
        Assert.Equal(0, Count(chest.GetInventory(), bronze) + Count(LocalPlayer.GetInventory(), bronze));
    }

    /// <summary>
    /// Gives the player a worn bronze sword at 20 durability, with a recipe needing leather at a
    /// forge the player stands at.
    /// </summary>
    private static ItemDrop.ItemData WornSword(ItemDrop leather, int leatherNeeded)
    {
        var sword = Item("SwordBronze", 1);
        sword.m_itemData.m_shared.m_useDurability = true;
        var forge = Spawn<CraftingStation>(1f);
        forge.m_name = "$piece_forge";
        Recipe(sword, Needs(leather, leatherNeeded)).m_craftingStation = forge;
        LocalPlayer.m_currentStation = forge;
        Give(LocalPlayer.GetInventory(), sword, 1);
        var item = LocalPlayer.GetInventory().GetAllItems()[0];
        item.m_durability = 20f;
        return item;
    }

    [Fact]
    public void RepairTakesTheRecipeMaterialsFromMasterChests()
    {
        var leather = Item("LeatherScraps");
        var chest = Chest(40f, 0f, true, (leather, 5));
        var sword = WornSword(leather, 2);

        // Repair takes the recipe's 2 leather from the chest (5 to 3) and restores full
        // durability.
        InventoryGui.instance.RepairOneItem();
        Assert.Equal(100f, sword.m_durability);
        Assert.Equal(3, Count(chest.GetInventory(), leather));
        Assert.Equal(0, Count(LocalPlayer.GetInventory(), leather));
    }

    [Fact]
    public void RepairIsRefusedWhenThePoolFallsShort()
    {
        var leather = Item("LeatherScraps");
        var chest = Chest(40f, 0f, true, (leather, 1));
        var sword = WornSword(leather, 2);

        // One leather against the 2 needed: the repair is refused and neither durability nor the
        // chest changes.
        InventoryGui.instance.RepairOneItem();
        Assert.Equal("$msg_missingrequirement", LastMessage);
        Assert.Equal(20f, sword.m_durability);
        Assert.Equal(1, Count(chest.GetInventory(), leather));
    }
}
