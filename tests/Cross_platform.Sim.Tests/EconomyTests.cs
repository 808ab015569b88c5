using System.Numerics;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Xunit;
using static Cross_platform.Sim.Tests.TestWorld;

namespace Cross_platform.Sim.Tests;

public class EconomyTests
{
    [Fact]
    public void QuestsAreAcceptedProgressedAbandonedAndTurnedIn()
    {
        var world = Course();
        var player = Spawn(world, "player_ranger");
        Assert.Contains(Quests.OfferedBy("npc_keeper"), q => q.Id == "slime_season");
        Assert.DoesNotContain(Quests.OfferedBy("npc_keeper"), q => q.Id == "orc_threat");

        Assert.Equal(QuestError.None, world.AcceptQuest(player, "slime_season"));
        var def = Quests.Get("slime_season")!;
        Assert.Equal("Defeat 8 Slime", def.Objectives[0].Describe());
        Assert.Equal("Collect 3 Slime Gel", def.Objectives[1].Describe());
        for (var i = 0; i < 8; i++) world.ApplyDamage(player, Spawn(world, "slime", 3f, i), 1000f, 0);
        world.GiveItem(player, Items.SlimeGel, 2);
        var active = player.ActiveQuests.Single();
        Assert.Equal("Slime slain 8/8", def.Objectives[0].Track(active.Progress[0]));
        Assert.Equal("Slime Gel 2/3", def.Objectives[1].Track(active.Progress[1]));
        Assert.Equal(QuestError.NotComplete, world.TurnInQuest(player, "slime_season"));
        world.GiveItem(player, Items.SlimeGel, 5);
        Assert.Equal("Slime Gel 3/3", def.Objectives[1].Track(active.Progress[1]));

        var gold = player.Gold;
        Assert.Equal(QuestError.None, world.TurnInQuest(player, "slime_season"));
        Assert.Equal(gold + 20, player.Gold);
        Assert.Equal(3, Count(player, Items.MinorElixir));
        Assert.Contains("slime_season", player.CompletedQuestIds);

        // A reward that does not fit a full bag drops at the player's feet, kept for the player.
        var full = Spawn(world, "player_ranger", 2f);
        world.AcceptQuest(full, "slime_season");
        for (var i = 0; i < 8; i++) world.ApplyDamage(full, Spawn(world, "slime", 3f, i), 1000f, 0);
        world.GiveItem(full, Items.SlimeGel, 3);
        for (var i = full.Inventory.Count; i < SimWorld.InventoryCapacity; i++) world.GiveItem(full, Items.IronSword);
        Assert.Equal(QuestError.None, world.TurnInQuest(full, "slime_season"));
        Assert.Contains(world.LootDrops, d => d.ItemId == Items.MinorElixir && d.Count == 3 && d.ProtectedFor == full.Id);

        Assert.Equal(QuestError.None, world.AcceptQuest(player, "meet_the_merchant"));
        Assert.Equal("Speak with the Merchant", Quests.Get("meet_the_merchant")!.Objectives[0].Describe());
        Assert.False(world.NoteQuestTalk(player, "npc_guard"));
        Assert.True(world.NoteQuestTalk(player, "npc_merchant"));
        Assert.Equal(QuestError.None, world.AbandonQuest(player, "meet_the_merchant"));
        Assert.Empty(player.ActiveQuests);
    }

    [Fact]
    public void QuestGatesRejectInOrder()
    {
        var world = Course();
        var player = Spawn(world, "player_ranger");
        Assert.Equal(QuestError.NotFound, world.AcceptQuest(player, "no_such_quest"));
        Assert.Equal(QuestError.LevelTooLow, world.AcceptQuest(player, "to_the_hunting_camp"));
        world.GrantXp(player, Progression.XpToNext(1) + Progression.XpToNext(2));
        Assert.Equal(QuestError.RequirementNotMet, world.AcceptQuest(player, "to_the_hunting_camp"));
        Assert.Equal(QuestError.NotActive, world.TurnInQuest(player, "bandit_cleanup"));
        Assert.Equal(QuestError.NotActive, world.AbandonQuest(player, "bandit_cleanup"));
        world.AcceptQuest(player, "bandit_cleanup");
        Assert.Equal(QuestError.AlreadyActive, world.AcceptQuest(player, "bandit_cleanup"));
        for (var i = 0; i < 10; i++) world.ApplyDamage(player, Spawn(world, "bandit", 3f, i), 1000f, 0);
        Assert.Equal(QuestError.None, world.TurnInQuest(player, "bandit_cleanup"));
        Assert.Equal(QuestError.AlreadyCompleted, world.AcceptQuest(player, "bandit_cleanup"));
        Assert.Equal(QuestError.None, world.AcceptQuest(player, "to_the_hunting_camp"));
    }

    [Fact]
    public void CraftingTurnsIngredientsIntoTheResultOrChangesNothing()
    {
        var world = Course();
        var player = Spawn(world, "player_ranger");
        world.GiveItem(player, Items.SpiritDust, 5);
        Assert.Equal(CraftError.None, world.Craft(player, "craft_elixir_batch", 2));
        Assert.Equal(1, Count(player, Items.SpiritDust));
        Assert.Equal(6, Count(player, Items.MinorElixir));

        // Missing one ingredient of two leaves the other in the bag.
        world.GiveItem(player, Items.SlimeGel, 2);
        Assert.Equal(CraftError.MissingIngredients, world.Craft(player, "craft_gel_tonic"));
        Assert.Equal(2, Count(player, Items.SlimeGel));
        Assert.Equal(6, Count(player, Items.MinorElixir));
        Assert.Equal(CraftError.LevelTooLow, world.Craft(player, "craft_iron_dagger"));
        Assert.Equal(CraftError.NotFound, world.Craft(player, "craft_nothing"));

        // A result that only partly fits is not made, and the ingredients come back.
        world.GiveItem(player, Items.SpiritDust, 2);
        world.GiveItem(player, Items.MinorElixir, 3);
        for (var i = player.Inventory.Count; i < SimWorld.InventoryCapacity; i++) world.GiveItem(player, Items.IronSword);
        Assert.Equal(CraftError.InventoryFull, world.Craft(player, "craft_elixir_batch"));
        Assert.Equal(3, Count(player, Items.SpiritDust));
        Assert.Equal(9, Count(player, Items.MinorElixir));
    }

    [Fact]
    public void ResourceNodesAreGatheredByTheirDropAndRegrow()
    {
        var world = Course();
        var player = Spawn(world, "player_ranger");
        var node = world.AddResourceNode(Open + new Vector3(1f, 0f, 0f), "iron_vein");
        var drop = world.LootDrops.Single(d => d.Id == node.ActiveDropId);
        Assert.Equal(Items.IronOre, drop.ItemId);
        Assert.InRange(drop.Count, 1, 2);
        Assert.Equal(ItemError.None, world.PickupLoot(player, drop.Id));
        Assert.Equal(drop.Count, Count(player, Items.IronOre));

        world.Step();
        Assert.Equal(0, node.ActiveDropId);
        var regrowIn = node.RespawnAtTick - world.Tick;
        Assert.InRange(regrowIn, SimConfig.Ticks(25f), SimConfig.Ticks(40f));
        Run(world, regrowIn - 1);
        Assert.Empty(world.LootDrops);
        world.Step();
        Assert.Equal(node.ActiveDropId, world.LootDrops.Single().Id);
    }

    [Fact]
    public void ShopsSellStockAndBuyBackAtRoundedPrices()
    {
        var world = Course();
        var player = Spawn(world, "player_ranger");
        var general = Shops.Get("general_store")!;
        var smith = Shops.Get("blacksmith")!;
        Assert.Equal(44, Shops.BuyPrice(smith, Items.Get(Items.IronSword)!));
        Assert.Equal(2, Shops.SellPrice(general, Items.Get(Items.MinorElixir)!));
        Assert.Equal(1, Shops.SellPrice(general, Items.Get(Items.Feather)!));

        Assert.Equal(ItemError.NotEnoughGold, world.BuyItem(player, "general_store", Items.MinorElixir, 2));
        player.Gold = 25;
        Assert.Equal(ItemError.None, world.BuyItem(player, "general_store", Items.MinorElixir, 2));
        Assert.Equal(5, player.Gold);
        Assert.Equal(2, Count(player, Items.MinorElixir));
        Assert.Equal(ItemError.UnknownItem, world.BuyItem(player, "general_store", Items.IronOre));
        Assert.Equal(ItemError.NoSuchShop, world.BuyItem(player, "no_shop", Items.MinorElixir));

        Assert.Equal(ItemError.None, world.SellItem(player, "general_store", Items.MinorElixir, 2));
        Assert.Equal(9, player.Gold);
        Assert.Equal(ItemError.NotInInventory, world.SellItem(player, "general_store", Items.MinorElixir));

        // Buying more than the bag holds buys nothing and costs nothing.
        for (var i = player.Inventory.Count; i < SimWorld.InventoryCapacity - 1; i++) world.GiveItem(player, Items.IronSword);
        player.Gold = 200;
        Assert.Equal(ItemError.InventoryFull, world.BuyItem(player, "general_store", Items.MinorElixir, 15));
        Assert.Equal(200, player.Gold);
        Assert.Equal(0, Count(player, Items.MinorElixir));
    }

    [Fact]
    public void TradesSwapBothSidesOrNeither()
    {
        var world = Course();
        var a = Spawn(world, "player_ranger");
        var b = Spawn(world, "player_ranger", 1f);
        world.GiveItem(a, Items.IronSword);
        world.GiveItem(b, Items.IronOre, 5);
        a.Gold = 10;
        b.Gold = 50;
        var fromA = new TradeOffer(new[] { (Items.IronSword, 1) }, 10);
        var fromB = new TradeOffer(new[] { (Items.IronOre, 3) }, 30);
        Assert.Equal(ItemError.None, world.ExecuteTrade(a, fromA, b, fromB));
        Assert.Equal((30, 30), (a.Gold, b.Gold));
        Assert.Equal(3, Count(a, Items.IronOre));
        Assert.Equal(1, Count(b, Items.IronSword));
        Assert.Equal(2, Count(b, Items.IronOre));

        // A full bag on either side, too little gold or a missing item rejects it all.
        for (var i = a.Inventory.Count; i < SimWorld.InventoryCapacity; i++) world.GiveItem(a, Items.LeatherVest);
        var back = new TradeOffer(new[] { (Items.IronSword, 1) }, 0);
        var none = new TradeOffer(Array.Empty<(ushort, int)>(), 0);
        Assert.Equal(ItemError.InventoryFull, world.ExecuteTrade(a, none, b, back));
        Assert.Equal(ItemError.InventoryFull, world.ExecuteTrade(b, back, a, none));
        Assert.Equal(ItemError.NotEnoughGold, world.ExecuteTrade(a, new TradeOffer(Array.Empty<(ushort, int)>(), 31), b, none));
        Assert.Equal(ItemError.NotInInventory, world.ExecuteTrade(a, new TradeOffer(new[] { (Items.Herb, 1) }, 0), b, none));
        Assert.Equal(1, Count(b, Items.IronSword));
        Assert.Equal((30, 30), (a.Gold, b.Gold));
    }
}
