/*
 * Checks what a kill pays out: XP, gold and loot for the killer, XP shared by damage dealt and
 * split across a nearby party, level-ups with carry-over and a cap, loot protection and expiry,
 * boss drops for each party member, and PvP death penalties and bounties. Kills are made by
 * calling ApplyDamage directly with amounts large enough to finish the target, so no combat
 * stepping is needed.
 */
using System.Numerics;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Xunit;
using static Cross_platform.Sim.Tests.TestWorld;

namespace Cross_platform.Sim.Tests;

public class RewardTests
{
    private static float Sum(SimWorld world, SimEventType type, Entity e) =>
        world.Events.Where(x => x.Type == type && x.A == e.Id).Sum(x => x.Value);

    [Fact]
    public void AKillPaysXpGoldAndLootToTheKiller()
    {
        var world = Course();
        var player = Spawn(world, "player_ranger");
        // The orc is level 2, so XP uses MonsterXp(40, 2) and gold falls in the 5 to 13 range
        // scaled by GoldLevelMult(2) and rounded; every drop is iron ore protected for the killer.
        var orc = Spawn(world, "orc_warrior", 3f, level: 2);
        world.ApplyDamage(player, orc, 1000f, 0);

        Assert.True(orc.Dead);
        Assert.Equal(Progression.MonsterXp(40, 2), player.Xp);
        Assert.InRange(player.Gold, (int)MathF.Round(5 * Progression.GoldLevelMult(2)), (int)MathF.Round(13 * Progression.GoldLevelMult(2)));
        Assert.All(world.LootDrops, d => { Assert.Equal(player.Id, d.ProtectedFor); Assert.Equal(Items.IronOre, d.ItemId); });
    }

    [Fact]
    public void XpIsSharedByDamageAndSplitAcrossTheParty()
    {
        var world = Course();
        var a = Spawn(world, "player_ranger");
        var b = Spawn(world, "player_ranger", 1f);
        var bandit = Spawn(world, "bandit", 3f);
        // The hits of 30 and 90 kill the bandit, and its 20 XP is shared in the same 1:3 ratio, 5
        // and 15.
        world.ApplyDamage(a, bandit, 30f, 0);
        world.ApplyDamage(b, bandit, 90f, 0);
        Assert.Equal(5, a.Xp);
        Assert.Equal(15, b.Xp);

        // In a party the share is split among members near the kill; one far off gets none.
        var near = Spawn(world, "player_ranger", 0f, 2f);
        var far = Spawn(world, "player_ranger", 0f, -45f);
        a.PartyId = near.PartyId = far.PartyId = 9;
        var second = Spawn(world, "bandit", 3f, 3f);
        var aGold = a.Gold;
        // The looter dealt all the damage, so the 20 XP split between the looter and the near
        // member gives 10 each; b is not in this party and gains nothing.
        world.ApplyDamage(a, second, 200f, 0);
        Assert.Equal(5 + 10, a.Xp);
        Assert.Equal(10, near.Xp);
        Assert.Equal(0, far.Xp);

        // The party's gold is split evenly, with the remainder to the looter.
        Assert.True(near.Gold > 0);
        // An even split means the looter's gain exceeds the near member's share by at most one
        // coin.
        Assert.InRange(a.Gold - aGold - near.Gold, 0, 1);
    }

    [Fact]
    public void LevelUpsCarryOverAndStopAtTheCap()
    {
        var world = Course();
        var player = Spawn(world, "player_warrior");
        player.Hp = 1f;
        // Exact XP for two levels plus 5 leaves level 3 with 5 carried, one passive point per
        // level, and a full heal to the new max health.
        world.GrantXp(player, Progression.XpToNext(1) + Progression.XpToNext(2) + 5);
        Assert.Equal(3, player.Level);
        Assert.Equal(5, player.Xp);
        Assert.Equal(2, player.PassivePoints);
        Assert.Equal(player.MaxHp, player.Hp);
        Assert.Equal(360f * Progression.PlayerHpMult(3), player.MaxHp, 2);
        Assert.Equal(2, world.Events.Count(e => e.Type == SimEventType.LevelUp));

        // A huge grant stops at MaxLevel, and XP stays 0 there even after later grants.
        world.GrantXp(player, 1_000_000);
        Assert.Equal(Progression.MaxLevel, player.Level);
        Assert.Equal(0, player.Xp);
        world.GrantXp(player, 100);
        Assert.Equal(0, player.Xp);
    }

    [Fact]
    public void LootIsProtectedForItsOwnerThenFreeThenGone()
    {
        var world = Course();
        var owner = Spawn(world, "player_ranger");
        var other = Spawn(world, "player_ranger", 1f);
        var drop = world.SpawnLootDrop(Open + new Vector3(0.5f, 0f, 0f), Items.WolfPelt, 2, owner.Id);
        // Within protection time another player gets Protected; after it, distance is checked, so
        // five units away gives TooFar and moving back allows pickup of the whole stack of 2.
        Assert.Equal(ItemError.Protected, world.PickupLoot(other, drop.Id));
        other.Mover.Position += new Vector3(5f, 0f, 0f);
        Run(world, SimWorld.LootProtectionTicks);
        Assert.Equal(ItemError.TooFar, world.PickupLoot(other, drop.Id));
        other.Mover.Position -= new Vector3(5f, 0f, 0f);
        Assert.Equal(ItemError.None, world.PickupLoot(other, drop.Id));
        Assert.Equal(2, other.Inventory.Single().Count);

        // After LootExpireTicks the drop is removed, and picking up its id reports NotInInventory.
        var stale = world.SpawnLootDrop(Open, Items.WolfPelt, 1, owner.Id);
        Run(world, SimWorld.LootExpireTicks);
        Assert.DoesNotContain(stale, world.LootDrops);
        Assert.Equal(ItemError.NotInInventory, world.PickupLoot(owner, stale.Id));
    }

    [Fact]
    public void BossesDropForEveryPartyMember()
    {
        var world = Course();
        var a = Spawn(world, "player_ranger");
        var b = Spawn(world, "player_ranger", 1f);
        a.PartyId = b.PartyId = 3;
        var lord = Spawn(world, "vampire_lord", 4f);
        // Clearing Brain keeps the boss from acting before the killing blow.
        lord.Brain = null;
        world.ApplyDamage(a, lord, 1e6f, 0);
        // Spirit dust is certain, so each member has at least that drop of their own.
        foreach (var member in new[] { a, b })
            Assert.Contains(world.LootDrops, d => d.ProtectedFor == member.Id && d.ItemId == Items.SpiritDust && d.Count >= 3);
    }

    [Fact]
    public void PlayerDeathsCostXpAndPayTheKillersBounty()
    {
        var world = Course();
        var killer = Spawn(world, "player_warrior");
        var victim = Spawn(world, "player_warrior", 1f);
        killer.PvpFlag = victim.PvpFlag = true;
        // 150 XP takes the victim to level 2 with 150 - XpToNext(1) left; death then subtracts
        // DeathPenalty(2, 50). The victim had no bounty, so the killer gets MinPvpBountyReward and
        // an aggressor end counted from the current tick, since no step runs in between.
        world.GrantXp(victim, 150);
        world.ApplyDamage(killer, victim, 1e6f, 0);

        Assert.Equal(150 - Progression.XpToNext(1) - Progression.DeathPenalty(2, 50), victim.Xp);
        Assert.Equal(Progression.MinPvpBountyReward, killer.Gold);
        Assert.Equal(world.Tick + SimWorld.AggressorTicks, killer.AggressorUntilTick);
        Assert.Equal(Progression.BountyPerKill, killer.Bounty);
        Assert.Equal(1, killer.PvpKills);
        Assert.Equal(1, victim.PvpDeaths);

        // Killing the killer collects the bounty it built up.
        world.Revive(victim, Open);
        // After Revive the former victim kills the killer, collects BountyPerKill and resets the
        // killer's bounty to 0.
        world.ApplyDamage(victim, killer, 1e6f, 0);
        Assert.Equal(Progression.BountyPerKill, victim.Gold);
        Assert.Equal(0, killer.Bounty);
    }
}
