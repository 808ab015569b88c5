using System.Numerics;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Xunit;
using static Cross_platform.Sim.Tests.TestWorld;

namespace Cross_platform.Sim.Tests;

public class AbilityTests
{
    private static int HitCount(List<SimEvent> events, ushort ability) =>
        events.Count(e => e.Type == SimEventType.Damage && e.Ability == ability);

    [Fact]
    public void ProjectilesWavesBlastsAndAreasHitWhatTheyReach()
    {
        var world = Course();
        var mage = Spawn(world, "player_mage");
        var ranger = Spawn(world, "player_ranger", 0f, -12f);
        mage.Mana = mage.MaxMana = ranger.Mana = ranger.MaxMana = 1000f;
        // Three dummies in a line east of the mage and three east of the ranger.
        var line = new[] { 5f, 6f, 7f }.Select(x => Spawn(world, "training_dummy", x)).ToList();
        var lane = new[] { 5f, 6f, 7f }.Select(x => Spawn(world, "training_dummy", x, -12f)).ToList();

        // Fireball explodes on the first body and its blast reaches all three.
        var events = Cast(world, mage, 1, aim: line[0].Position);
        Assert.Contains(events, e => e.Type == SimEventType.ProjectileEnded && e.Reason == (byte)ProjectileEndReason.Exploded);
        Assert.Equal(3, HitCount(events, AbilityDefs.Fireball));

        // Power Shot pierces up to three bodies; the Earth Wave hits each body in its lane once and slows it.
        Assert.Equal(3, HitCount(Cast(world, ranger, 1, aim: lane[2].Position), AbilityDefs.PowerShot));
        Assert.Equal(3, HitCount(Cast(world, ranger, 2, aim: lane[2].Position, ticks: 40), AbilityDefs.EarthWave));
        Assert.True(lane[1].Has(StatusType.Slow, world.Tick));

        // Meteor lands after its delay on the aimed point.
        events = Cast(world, mage, 3, aim: line[1].Position, ticks: 45);
        var cast = events.First(e => e.Type == SimEventType.CastFired && e.Ability == AbilityDefs.Meteor);
        var blast = events.First(e => e.Type == SimEventType.Blast && e.Ability == AbilityDefs.Meteor);
        Assert.Equal(SimConfig.Ticks(0.8f), blast.Tick - cast.Tick);
        Assert.Equal(3, HitCount(events, AbilityDefs.Meteor));

        // Frost Nova roots everything around the caster.
        var close = Spawn(world, "training_dummy", -2f);
        Assert.Equal(1, HitCount(Cast(world, mage, 2), AbilityDefs.FrostNova));
        Assert.True(close.Has(StatusType.Root, world.Tick));
    }

    [Fact]
    public void ConesHealsShieldsAndCleanses()
    {
        var world = Course();
        var warrior = Spawn(world, "player_warrior");
        var mystic = Spawn(world, "player_mystic", -3f);
        warrior.Yaw = MathF.PI / 2f; // facing +X
        var ahead = Spawn(world, "training_dummy", 2f);
        var behind = Spawn(world, "training_dummy", -1.5f, 1f);

        var events = Cast(world, warrior, 1, aim: ahead.Position);
        Assert.Contains(events, e => e.Type == SimEventType.Damage && e.B == ahead.Id);
        Assert.DoesNotContain(events, e => e.Type == SimEventType.Damage && e.B == behind.Id);

        // A heal on a hurt ally restores health; a ward cleanses a root and shields.
        warrior.Hp = 100f;
        Cast(world, mystic, 1, warrior);
        Assert.InRange(warrior.Hp, 190f, 195f);
        world.ApplyStatus(null!, warrior, new StatusApp(StatusType.Root, 5f));
        events = Cast(world, mystic, 2, warrior);
        Assert.False(warrior.Has(StatusType.Root, world.Tick));
        Assert.Equal(80f, warrior.StatusOf(StatusType.Shield, world.Tick));

        // A heal with no friendly target falls back to the caster.
        mystic.Hp = 50f;
        Run(world, 90);
        Cast(world, mystic, 1, ahead);
        Assert.True(mystic.Hp > 130f);
    }

    [Fact]
    public void BlinkDashChargeLeapAndSummonMoveOrCreateBodies()
    {
        var world = Course();
        var mage = Spawn(world, "player_mage");
        Cast(world, mage, 5, aim: Open + new Vector3(0f, 0f, 6f), ticks: 2);
        Assert.Equal(Open.Z + 6f, mage.Position.Z, 1);

        var ranger = Spawn(world, "player_ranger", 10f);
        var from = ranger.Position;
        Cast(world, ranger, 5, aim: from + new Vector3(0f, 0f, -10f), ticks: 15);
        Assert.Equal(from.Z - 4f, ranger.Position.Z, 0);

        // Charge stops at the first hostile in its path and stuns it.
        var warrior = Spawn(world, "player_warrior", 0f, -12f);
        var dummy = Spawn(world, "training_dummy", 4f, -12f);
        var events = Cast(world, warrior, 5, aim: warrior.Position + new Vector3(7f, 0f, 0f), ticks: 15);
        Assert.Contains(events, e => e.Type == SimEventType.Damage && e.B == dummy.Id && e.Ability == AbilityDefs.Charge);
        Assert.InRange(warrior.Position.X, Open.X + 2.5f, Open.X + 3.5f);
        Assert.True(dummy.Has(StatusType.Stun, world.Tick));

        // Leap lands on the aim and hits around the landing.
        var landing = dummy.Position + new Vector3(1.5f, 0f, 0f);
        Run(world, 60);
        events = Cast(world, warrior, 3, aim: landing, ticks: 20);
        Assert.Equal(landing.X, warrior.Position.X, 1);
        Assert.Single(events, e => e.Type == SimEventType.Blast && e.Ability == AbilityDefs.Leap);
        Assert.Contains(events, e => e.Type == SimEventType.Damage && e.B == dummy.Id && e.Ability == AbilityDefs.Leap);

        // Raise Dead summons zombies three levels under the caster.
        var lord = Spawn(world, "vampire_lord", 0f, 12f, level: 8);
        lord.Brain = null;
        events = Cast(world, lord, 3, ticks: 45);
        var summoned = events.Where(e => e.Type == SimEventType.Summoned).Select(e => world.Get(e.B)).ToList();
        Assert.Equal(3, summoned.Count);
        Assert.All(summoned, z => { Assert.Equal(Archetypes.Zombie, z.Archetype); Assert.Equal(5, z.Level); Assert.Equal(lord.Id, z.SummonerId); });
    }
}
