using System.Numerics;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.World;
using Xunit;
using static Cross_platform.Sim.Tests.TestWorld;

namespace Cross_platform.Sim.Tests;

public class BrainTests
{
    private static Entity At(SimWorld world, string key, float x, float z, int level = 1) =>
        Archetypes.Spawn(world, key, new Vector3(x, 0f, z), level)!;

    private static bool Cast(List<SimEvent> events, Entity e, ushort ability) =>
        events.Any(x => x.Type == SimEventType.CastFired && x.A == e.Id && x.Ability == ability);

    [Fact]
    public void MeleeBrainPathsAroundAPillarToSwingAtItsAttacker()
    {
        var world = Course();
        var pillar = ProvingGrounds.PillarCenter(0, 0);
        var bandit = At(world, "bandit", pillar.X, pillar.Z - 2.5f);
        var player = At(world, "player_warrior", pillar.X, pillar.Z + 2.5f);
        world.ApplyDamage(player, bandit, 1f, 0);
        var events = Run(world, 150);
        Assert.Contains(events, e => e.Type == SimEventType.Damage && e.A == bandit.Id && e.B == player.Id);
        Assert.True(SimWorld.HorizontalDistance(bandit.Position, player.Position) < 2f);

        // On top of a bar, a small pocket, a path between two of its cells keeps its goal.
        var to = new Vector3(34.75f, 1f, 20f);
        var path = PathFinder.Find(world.Collision, world.Tuning, new Vector3(34.75f, 1f, 10f), to);
        Assert.Equal(to, path![^1]);
    }

    [Fact]
    public void PulledPastTheLeashABrainEvadesHomeAndResets()
    {
        var world = Course();
        var bandit = Spawn(world, "bandit");
        var player = Spawn(world, "player_warrior", 3f);
        world.ApplyDamage(player, bandit, 30f, 0);
        bandit.Mover.Position = Open + new Vector3(32f, 0f, 0f);
        world.Step();
        Assert.True(bandit.Evading);
        Assert.Equal(0f, world.ApplyDamage(player, bandit, 10f, 0));
        for (var i = 0; i < 300 && bandit.Evading; i++) world.Step();
        Assert.False(bandit.Evading);
        Assert.True(SimWorld.HorizontalDistance(bandit.Position, bandit.HomePosition) <= 1.5f);
        Assert.Equal(bandit.MaxHp, bandit.Hp);
        Assert.Empty(bandit.Contributors);
    }

    [Fact]
    public void RangedGhostAndVampireBrainsUseTheirKits()
    {
        var world = Course();
        var player = Spawn(world, "player_warrior", level: 10);
        player.HpRegen = 1000f;
        var archer = Spawn(world, "skeleton_archer", 3f);
        var vampire = Spawn(world, "vampire", -7f);
        var events = Run(world, 150);
        // The archer backs off into its band and shoots; the vampire leaps in.
        Assert.InRange(SimWorld.HorizontalDistance(archer.Position, player.Position), 4.5f, 13f);
        Assert.True(Cast(events, archer, AbilityDefs.BoneArrow));
        Assert.True(Cast(events, vampire, AbilityDefs.VampireLeap));
        Assert.Contains(events, e => e.Type == SimEventType.Damage && e.A == vampire.Id);

        // A hurt ghost fades away once.
        var ghost = Spawn(world, "ghost", 0f, 6f);
        world.Step();
        world.ApplyDamage(player, ghost, ghost.MaxHp * 0.6f, 0);
        events = Run(world, 5);
        Assert.Contains(events, e => e.Type == SimEventType.Blinked && e.A == ghost.Id);
    }

    [Fact]
    public void BossPhasesSummonMeteorAndNova()
    {
        var world = Course();
        var a = Spawn(world, "player_warrior", 2f, level: 20);
        var b = Spawn(world, "player_warrior", -2f, level: 20);
        a.HpRegen = b.HpRegen = 5000f;
        var lord = Spawn(world, "vampire_lord", 0f, 1f, level: 5);
        world.Step();
        world.ApplyDamage(a, lord, lord.MaxHp * 0.82f, 0);
        var events = Run(world, 240);
        Assert.Equal(new byte[] { 1, 2, 3 }, events.Where(e => e.Type == SimEventType.BossPhase).Select(e => e.Reason));
        Assert.True(lord.Has(StatusType.Haste, world.Tick));
        Assert.Contains(events, e => e.Type == SimEventType.Summoned && e.A == lord.Id);
        Assert.True(Cast(events, lord, AbilityDefs.BloodMeteor));
        Assert.True(Cast(events, lord, AbilityDefs.BloodNova));
    }

    [Fact]
    public void DuelBotWildlifeAndTownsfolkKeepToTheirHabits()
    {
        var world = Course();
        var player = Spawn(world, "player_warrior");
        player.HpRegen = 1000f;
        var bot = Spawn(world, "sparring_bot", 6f);
        bot.Faction = Faction.Monsters;
        var hare = Spawn(world, "hare", 0f, 3f);
        var keeper = Spawn(world, "npc_keeper", -3f);
        var guard = Spawn(world, "npc_guard", 0f, -10f);
        var farthestGuard = 0f;
        var events = new List<SimEvent>();
        for (var i = 0; i < 150; i++)
        {
            events.AddRange(Run(world, 1));
            farthestGuard = MathF.Max(farthestGuard, SimWorld.HorizontalDistance(guard.Position, guard.HomePosition));
        }
        Assert.Contains(events, e => e.Type == SimEventType.Damage && e.A == bot.Id && e.B == player.Id);
        Assert.True(SimWorld.HorizontalDistance(hare.Position, player.Position) > 6f);
        Assert.Equal(SimWorld.YawToward(keeper.Position, player.Position), keeper.Yaw, 2);
        Assert.True(SimWorld.HorizontalDistance(keeper.HomePosition, keeper.Position) < 0.1f);
        Assert.True(farthestGuard > 2f);
    }
}
