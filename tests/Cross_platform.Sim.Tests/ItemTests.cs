/*
 * Exercises the item and passive systems of a SimWorld built by the shared TestWorld helpers:
 * giving, equipping, unequipping, using, dropping and picking up items, bag stacking and capacity,
 * weapon-driven basic attacks, potion input and passive point spending. Each test builds its own
 * world with Course and spawns archetypes by key, so no state crosses tests. Most calls return an
 * ItemError or PassiveError code, and the tests assert both the code and the resulting entity
 * fields, such as armor, max health, bag counts or the first ability slot.
 */
using System.Numerics;
using Cross_platform.Shared.Enums;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Xunit;
using static Cross_platform.Sim.Tests.TestWorld;

namespace Cross_platform.Sim.Tests;

public class ItemTests
{
    [Fact]
    public void ItemsAreGivenEquippedUsedDroppedAndPickedUp()
    {
        var world = Course();
        var player = Spawn(world, "player_warrior");
        var other = Spawn(world, "player_ranger", 1f);
        Assert.Equal(ItemError.None, world.GiveItem(player, Items.IronSword));
        Assert.Equal(ItemError.None, world.GiveItem(player, Items.LeatherVest));
        Assert.Equal(ItemError.None, world.EquipItem(player, Items.LeatherVest));
        Assert.Equal(5f, player.EquipArmor);
        // The vest raises max health as well as armor: the asserted 375 is the warrior's 360 base
        // plus 15.
        Assert.Equal(360f + 15f, player.MaxHp);
        // Unequipping clears the vest's armor and puts it back in the bag, which is why the count
        // below is one; a second unequip of the now empty chest slot reports NoItemInSlot.
        Assert.Equal(ItemError.None, world.UnequipItem(player, EquipmentSlot.Chest));
        Assert.Equal(0f, player.EquipArmor);
        Assert.Equal(1, Count(player, Items.LeatherVest));
        Assert.Equal(ItemError.NoItemInSlot, world.UnequipItem(player, EquipmentSlot.Chest));

        player.Hp = 100f;
        world.GiveItem(player, Items.MinorElixir, 2);
        Assert.Equal(ItemError.None, world.UseConsumable(player, Items.MinorElixir));
        // With health set to 100, one elixir heals 30% of max health, checked to two decimals. The
        // second elixir is still in the bag, so the next call fails only on the cooldown.
        Assert.Equal(100f + 0.3f * player.MaxHp, player.Hp, 2);
        Assert.Equal(ItemError.OnCooldown, world.UseConsumable(player, Items.MinorElixir));
        // A weapon is not a consumable, so using it returns WrongKind rather than a cooldown
        // error.
        Assert.Equal(ItemError.WrongKind, world.UseConsumable(player, Items.IronSword));

        // Dropping creates the world's only loot drop, tagged with the dropper's id; the second
        // player, spawned one unit away, can pick it up at once.
        Assert.Equal(ItemError.None, world.DropOnGround(player, Items.IronSword, 1));
        var drop = world.LootDrops.Single();
        Assert.Equal(player.Id, drop.DroppedBy);
        Assert.Equal(ItemError.None, world.PickupLoot(other, drop.Id));
        Assert.Equal(1, Count(other, Items.IronSword));
        // RemoveItem succeeds once for the single vest and then reports NotInInventory.
        Assert.Equal(ItemError.None, world.RemoveItem(player, Items.LeatherVest));
        Assert.Equal(ItemError.NotInInventory, world.RemoveItem(player, Items.LeatherVest));
    }

    [Fact]
    public void StacksFillUpToTheirMaxAndTheBagStopsAtItsCapacity()
    {
        var world = Course();
        var player = Spawn(world, "player_ranger");
        world.GiveItem(player, Items.IronOre, 15);
        world.GiveItem(player, Items.IronOre, 10);
        // Iron ore stacks to 20: the first 15 make one stack, then 5 of the next 10 top it up to
        // 20 and the other 5 open a second stack.
        Assert.Equal(new[] { 20, 5 }, player.Inventory.Select(s => s.Count));
        // Id 999 is not in the item table, so GiveItem returns UnknownItem.
        Assert.Equal(ItemError.UnknownItem, world.GiveItem(player, 999));

        // Starting at 2 counts the two ore stacks, so the loop adds capacity minus two swords and
        // leaves every slot used.
        for (var i = 2; i < SimWorld.InventoryCapacity; i++) world.GiveItem(player, Items.IronSword);
        Assert.Equal(SimWorld.InventoryCapacity, player.Inventory.Count);
        // A full bag still takes ore that fits into existing stacks: these 15 fill the second
        // stack from 5 to 20 without a new slot.
        Assert.Equal(ItemError.None, world.GiveItem(player, Items.IronOre, 15));
        Assert.Equal(ItemError.InventoryFull, world.GiveItem(player, Items.IronSword));
        // Equipping the sword moves it out of the bag and frees a slot, which the next 15 ore take
        // as a new stack; with the bag full again the sword has nowhere to go, so unequipping
        // fails with InventoryFull.
        world.EquipItem(player, Items.IronSword);
        world.GiveItem(player, Items.IronOre, 15);
        Assert.Equal(ItemError.InventoryFull, world.UnequipItem(player, EquipmentSlot.MainHand));

        // A drop that only partly fits stays whole on the ground and adds nothing.
        var drop = world.SpawnLootDrop(player.Position, Items.IronOre, 8);
        // The stack of 15 has room for only 5 of the 8, so the pickup is rejected as a whole.
        Assert.Equal(ItemError.InventoryFull, world.PickupLoot(player, drop.Id));
        // 55 is 15 + 10 + 15 + 15, held as stacks of 20, 20 and 15.
        Assert.Equal(55, Count(player, Items.IronOre));
        Assert.Equal(8, world.LootDrops.Single().Count);
    }

    [Fact]
    public void TheEquippedWeaponSetsTheBasicAttackAndSwapsBack()
    {
        var world = Course();
        var player = Spawn(world, "player_ranger");
        player.Level = 10;
        world.GiveItem(player, Items.IronSword);
        world.GiveItem(player, Items.VampiricFang);
        // Equipping a main-hand weapon replaces ability slot 0, the basic attack, with the
        // weapon's own.
        world.EquipItem(player, Items.IronSword);
        Assert.Equal(AbilityDefs.Slash, player.Abilities[0]);
        // Equipping into an occupied slot swaps: the sword returns to the bag and the fang's
        // attack and damage bonus take over; unequipping afterwards restores the plain Attack.
        Assert.Equal(ItemError.None, world.EquipItem(player, Items.VampiricFang));
        Assert.Equal(AbilityDefs.Stab, player.Abilities[0]);
        Assert.Equal(14f, player.EquipAttackDamage);
        Assert.Equal(1, Count(player, Items.IronSword));
        world.UnequipItem(player, EquipmentSlot.MainHand);
        Assert.Equal(AbilityDefs.Attack, player.Abilities[0]);

        // The fang is back in the bag after the unequip, so at level 1 only the level check can
        // fail; the vest was never given in this test.
        player.Level = 1;
        Assert.Equal(ItemError.LevelTooLow, world.EquipItem(player, Items.VampiricFang));
        Assert.Equal(ItemError.NotInInventory, world.EquipItem(player, Items.LeatherVest));
    }

    [Fact]
    public void PotionsFromInputDrinkTheBestFitAndShareOneCooldown()
    {
        var world = Course();
        var player = Spawn(world, "player_warrior");
        player.HealthPotions = 2;
        player.Hp = 100f;
        // Potion input comes through the InputCmd item slot; the PotionUsed event encodes the slot
        // as PotionAbilityBase plus the slot and carries the amount healed in Value.
        var events = Act(world, player, cmd => cmd with { ItemSlot = InputCmd.HealthPotion });
        var used = events.Single(e => e.Type == SimEventType.PotionUsed);
        Assert.Equal(SimWorld.PotionAbilityBase + InputCmd.HealthPotion, used.Ability);
        Assert.Equal(Progression.HealthPotionFraction * player.MaxHp, used.Value, 1);
        Assert.Equal(1, player.HealthPotions);

        // On cooldown nothing is drunk; after it a missing 30% picks the smaller bag elixir.
        Act(world, player, cmd => cmd with { ItemSlot = InputCmd.HealthPotion });
        Assert.Equal(1, player.HealthPotions);
        // Waiting out the full cooldown before each later drink keeps the cooldown from masking
        // the choice being tested.
        Run(world, Progression.PotionCooldownTicks);
        world.GiveItem(player, Items.MinorElixir);
        world.GiveItem(player, Items.GreaterElixir);
        player.Hp = player.MaxHp * 0.75f;
        // BestDrink picks the bag MinorElixir over the belt potions here, so the belt count stays
        // 1 while the elixir is used up and its item id appears as the event's Ability.
        Assert.Equal(Items.MinorElixir, SimWorld.BestDrink(player, false, player.HealthPotions));
        events = Act(world, player, cmd => cmd with { ItemSlot = InputCmd.HealthPotion });
        Assert.Equal(Items.MinorElixir, events.Single(e => e.Type == SimEventType.PotionUsed).Ability);
        Assert.Equal(1, player.HealthPotions);
        Assert.Equal(0, Count(player, Items.MinorElixir));

        // A mana potion restores mana; a dead body drinks nothing.
        Run(world, Progression.PotionCooldownTicks);
        player.ManaPotions = 1;
        player.Mana = 0f;
        events = Act(world, player, cmd => cmd with { ItemSlot = InputCmd.ManaPotion });
        Assert.Equal(2, events.Single(e => e.Type == SimEventType.PotionUsed).Reason);
        // Mana is checked as a lower bound, not an exact value.
        Assert.True(player.Mana >= Progression.ManaPotionFraction * player.MaxMana);
        Run(world, Progression.PotionCooldownTicks);
        // The cooldown has already passed, so only death stops this drink and the count stays
        // unchanged.
        world.Kill(player, 0);
        Act(world, player, cmd => cmd with { ItemSlot = InputCmd.HealthPotion });
        Assert.Equal(1, player.HealthPotions);
    }

    [Fact]
    public void PassivePointsBuyStats()
    {
        var world = Course();
        var player = Spawn(world, "player_warrior");
        Assert.Equal(PassiveError.NoPoints, world.AllocatePassive(player, PassiveStat.Vitality));
        player.PassivePoints = 3;
        // The optional third argument spends several points at once: two on Vitality and one on
        // Fortitude use all three, and Vitality adds its per-point health to the 360 base.
        Assert.Equal(PassiveError.None, world.AllocatePassive(player, PassiveStat.Vitality, 2));
        Assert.Equal(PassiveError.None, world.AllocatePassive(player, PassiveStat.Fortitude));
        Assert.Equal(360f + 2 * Progression.VitalityHpPerPoint, player.MaxHp);
        Assert.Equal(Progression.FortitudeArmorPerPoint, player.PassiveArmorBonus);
        Assert.Equal(0, player.PassivePoints);
        // A stat value outside the enum is rejected as InvalidStat.
        Assert.Equal(PassiveError.InvalidStat, world.AllocatePassive(player, (PassiveStat)7));
    }
}
