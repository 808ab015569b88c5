using System.Numerics;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Xunit;
using static Cross_platform.Sim.Tests.TestWorld;

namespace Cross_platform.Sim.Tests;

public class CombatTests
{
    private static IEnumerable<SimEvent> Hits(List<SimEvent> events, Entity target) =>
        events.Where(e => e.Type == SimEventType.Damage && e.B == target.Id);

    [Fact]
    public void SpawnedEntitiesAreDrivenByInputAndDespawn()
    {
        var world = Course();
        Assert.Null(Archetypes.Spawn(world, "no_such_thing", Open));
        var bandit = Spawn(world, "bandit", 20f, level: 3);
        Assert.Equal(3, bandit.Level);
        Assert.Equal(100f * Progression.MonsterHpMult(3), bandit.MaxHp);
        Assert.Equal(bandit.MaxHp, bandit.Hp);

        var player = Spawn(world, "player_mage");
        for (var i = 0; i < 30; i++) Act(world, player, cmd => { cmd.SetMove(new Vector2(0, -1)); return cmd; });
        Assert.InRange(player.Position.Z, Open.Z - 6f, Open.Z - 4f);
        Assert.Equal(MathF.PI, MathF.Abs(player.Yaw), 2);

        world.Despawn(bandit.Id);
        Assert.Null(world.Get(bandit.Id));
        Assert.DoesNotContain(bandit, world.Entities);
        Assert.Contains(world.Events, e => e.Type == SimEventType.Despawned && e.A == bandit.Id);
    }

    [Fact]
    public void AttackSwingsOrShootsAndRepeatsWhileTheTargetStaysHostile()
    {
        var world = Course();
        var ranger = Spawn(world, "player_ranger");
        var warrior = Spawn(world, "player_warrior", 0f, -10f);
        var far = Spawn(world, "training_dummy", 6f);
        var near = Spawn(world, "training_dummy", 0.8f, -10f);

        Act(world, ranger, cmd => cmd with { Buttons = InputButtons.Attack, TargetId = far.Id });
        Act(world, warrior, cmd => cmd with { Buttons = InputButtons.Attack, TargetId = near.Id });
        var events = Run(world, 90);

        // The arrow travels as a tracking projectile; the slash lands directly.
        var arrows = Hits(events, far).ToList();
        Assert.True(arrows.Count >= 2);
        Assert.All(arrows, h => Assert.Equal(12f, h.Value));
        Assert.Contains(events, e => e.Type == SimEventType.ProjectileEnded && e.B == far.Id && e.Reason == (byte)ProjectileEndReason.HitUnit);
        var slashes = Hits(events, near).ToList();
        Assert.True(slashes.Count >= 2);
        Assert.All(slashes, h => Assert.Equal(18f, h.Value));

        // A target that stops being hostile ends the auto-attack.
        near.Faction = Faction.Players;
        Run(world, 2);
        Assert.Equal(0u, warrior.AttackTarget);
        Assert.Empty(Hits(Run(world, 60), near));
    }

    [Fact]
    public void EquipmentArmorAndCritScaleAttackDamage()
    {
        var world = Course();
        var warrior = Spawn(world, "player_warrior");
        var target = Spawn(world, "player_warrior", 1.2f);
        target.PvpFlag = warrior.PvpFlag = true;
        world.GiveItem(warrior, Items.IronSword);
        world.EquipItem(warrior, Items.IronSword);
        world.GiveItem(target, Items.OrcishPlate);
        target.Level = 8;
        Assert.Equal(ItemError.None, world.EquipItem(target, Items.OrcishPlate));

        var slash = AbilityDefs.Get(AbilityDefs.Slash)!;
        world.ApplyHit(warrior, target, slash);
        var expected = (18f + 8f) * 100f / 112f;
        Assert.Equal(expected, world.Events.Last().Value, 3);

        warrior.EquipCritChance = 1f;
        world.ApplyHit(warrior, target, slash);
        Assert.Equal(expected * 2f, world.Events.Last().Value, 3);
    }
}
