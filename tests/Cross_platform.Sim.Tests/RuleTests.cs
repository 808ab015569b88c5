/*
 * Checks rules shared by clients and the simulation: content lookups by vocation and index,
 * reasons a cast fails, how repeated statuses combine and change damage and speed, and
 * deterministic trig against the runtime. Cast failures are read through Failure from the first
 * CastFailed event the Cast and Act helpers return, giving null when the cast went through.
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

public class RuleTests
{
    private static CastFailReason? Failure(List<SimEvent> events) =>
        events.Where(e => e.Type == SimEventType.CastFailed).Select(e => (CastFailReason?)e.Reason).FirstOrDefault();

    [Fact]
    public void ContentLookUpsForAClient()
    {
        // Each lookup is asserted pair by pair; an unknown archetype id gives an empty model path,
        // and tint index 12 gives the same tint as 0.
        Assert.Equal(Archetypes.PlayerWarrior, Archetypes.ForVocation(VocationId.Knight));
        Assert.Equal(Archetypes.PlayerMystic, Archetypes.ForVocation(VocationId.Mystic));
        Assert.Equal(Archetypes.PlayerRanger, Archetypes.ForVocation(VocationId.Druid));
        Assert.Equal("adventurers/Barbarian", Archetypes.PlayerModel(Archetypes.PlayerWarrior, 1));
        Assert.Equal("adventurers/Rogue", Archetypes.PlayerModel(2));
        Assert.Equal("adventurers/Knight", Archetypes.ModelFor(Archetypes.SparringBot, 3));
        Assert.Equal("monsters/Orc", Archetypes.ModelFor(Archetypes.OrcWarrior, 1));
        Assert.Equal("", Archetypes.ModelFor(999, 0));
        Assert.Equal(Archetypes.AppearanceTint(0), Archetypes.AppearanceTint(12));
        Assert.Equal((255, 228, 196), Archetypes.AppearanceTint(3));
        Assert.Equal(Items.ApprenticeStaff, Items.StarterWeaponFor(VocationId.Shaman));
        Assert.Equal(Items.IronSword, Items.StarterWeaponFor(VocationId.Shadow));
        Assert.Equal(Items.HuntersBow, Items.StarterWeaponFor(VocationId.Mage));
        Assert.Same(AbilityDefs.MysticKit, AbilityDefs.KitFor(VocationId.Druid));
        Assert.Same(AbilityDefs.WarriorKit, AbilityDefs.KitFor(VocationId.Paladin));
        Assert.Same(AbilityDefs.RangerKit, AbilityDefs.KitFor(VocationId.Shadow));
    }

    [Fact]
    public void CastsFailOnCooldownManaRangeSightStunRootAndWhileDashing()
    {
        // Mage builds a fresh world and mage, so cooldowns, mana and statuses from one case do not
        // leak into the next.
        Entity Mage(out SimWorld world)
        {
            world = Course();
            return Spawn(world, "player_mage");
        }

        var mage = Mage(out var world);
        var dummy = Spawn(world, "training_dummy", 6f);
        // The first cast at a dummy six units off succeeds; recasting one tick later hits the
        // cooldown, and with mana set to 10 slot 1 fails for mana.
        Assert.Null(Failure(Cast(world, mage, 0, dummy, ticks: 10)));
        Assert.Equal(CastFailReason.OnCooldown, Failure(Cast(world, mage, 0, dummy, ticks: 1)));
        mage.Mana = 10f;
        Assert.Equal(CastFailReason.NoMana, Failure(Cast(world, mage, 1, aim: dummy.Position, ticks: 1)));

        // Range is checked at the start; at fire time a leash lets a target that stepped back be hit.
        mage = Mage(out world);
        dummy = Spawn(world, "training_dummy", 8.5f);
        Assert.Equal(CastFailReason.OutOfRange, Failure(Cast(world, mage, 0, dummy, ticks: 1)));
        // Moving the dummy 2.5 closer puts it at 6 units for the start of the cast; it then goes
        // back to 8.5 and the missile still fires.
        dummy.Mover.Position -= new Vector3(2.5f, 0f, 0f);
        var events = Act(world, mage, cmd => cmd with { CastSlot = 0, TargetId = dummy.Id });
        dummy.Mover.Position += new Vector3(2.5f, 0f, 0f);
        events.AddRange(Run(world, 10));
        Assert.Contains(events, e => e.Type == SimEventType.CastFired && e.Ability == AbilityDefs.ArcaneMissile);

        // A pillar blocks the sight line.
        mage = Mage(out world);
        var pillar = ProvingGrounds.PillarCenter(1, 1);
        // Mage and dummy sit two units either side of the same pillar along Z.
        var hidden = Archetypes.Spawn(world, "training_dummy", pillar + new Vector3(0f, 0f, 2f))!;
        mage.Mover.Position = pillar - new Vector3(0f, 0f, 2f);
        Assert.Equal(CastFailReason.NoLineOfSight, Failure(Cast(world, mage, 0, hidden, ticks: 1)));

        mage = Mage(out world);
        // These statuses have no source entity. Root blocks slot 5 with a ground aim, and a stun
        // blocks slot 4.
        world.ApplyStatus(null!, mage, new StatusApp(StatusType.Root, 1f));
        Assert.Equal(CastFailReason.Rooted, Failure(Cast(world, mage, 5, aim: Open + Vector3.UnitX * 5f, ticks: 1)));
        world.ApplyStatus(null!, mage, new StatusApp(StatusType.Stun, 1f));
        Assert.Equal(CastFailReason.Stunned, Failure(Cast(world, mage, 4, ticks: 1)));

        var ranger = Spawn(world, "player_ranger", 0f, 5f);
        // The ranger's slot 5 starts a dash, and a cast while it is active fails as Busy.
        Cast(world, ranger, 5, aim: ranger.Position + Vector3.UnitX, ticks: 1);
        Assert.True(ranger.Dash.Active);
        Assert.Equal(CastFailReason.Busy, Failure(Cast(world, ranger, 1, aim: Open, ticks: 1)));
    }

    [Fact]
    public void StatusesStackByTheirRules()
    {
        var world = Course();
        var e = Spawn(world, "player_warrior");
        var foe = Spawn(world, "player_warrior", 2f);
        // Repeated slows keep the strongest magnitude and the latest end tick separately: 0.5
        // beats 0.8 while the end moves out to 4 s; then the 1 s, 0.3 slow lowers the magnitude
        // but leaves the 4 s end, and MoveSpeedOf reflects the 0.3.
        world.ApplyStatus(foe, e, new StatusApp(StatusType.Slow, 2f, 0.5f));
        world.ApplyStatus(foe, e, new StatusApp(StatusType.Slow, 4f, 0.8f));
        Assert.Equal(0.5f, e.StatusOf(StatusType.Slow, world.Tick));
        Assert.Equal(world.Tick + SimConfig.Ticks(4f), e.StatusUntil[(int)StatusType.Slow]);
        world.ApplyStatus(foe, e, new StatusApp(StatusType.Slow, 1f, 0.3f));
        Assert.Equal(world.Tick + SimConfig.Ticks(4f), e.StatusUntil[(int)StatusType.Slow]);
        Assert.Equal(0.3f, e.StatusOf(StatusType.Slow, world.Tick));
        Assert.Equal(0.3f, world.MoveSpeedOf(e), 3);

        // Haste speeds a walker up.
        var walker = Spawn(world, "player_warrior", 0f, 5f);
        var plain = Spawn(world, "player_warrior", 0f, -5f);
        world.ApplyStatus(walker, walker, new StatusApp(StatusType.Haste, 5f, 1.3f));
        for (var i = 0; i < 30; i++)
        {
            // Both walkers get the same leftward input every tick, so the ratio of their distances
            // from Open is checked against a band around the 1.3 haste.
            foreach (var w in new[] { walker, plain }) { var cmd = InputCmd.Empty((uint)world.Tick + 1); cmd.SetMove(new Vector2(-1, 0)); world.SetInput(w.Id, cmd); }
            world.Step();
        }
        var ratio = (Open.X - walker.Position.X) / (Open.X - plain.Position.X);
        Assert.InRange(ratio, 1.25f, 1.32f);

        // A shield soaks damage before health; damage reduction never passes 90%.
        world.ApplyStatus(e, e, new StatusApp(StatusType.Shield, 5f, 30f));
        var hp = e.Hp;
        Assert.Equal(0f, world.ApplyDamage(foe, e, 20f, 0));
        Assert.Equal(hp, e.Hp);
        Assert.Equal(10f, world.ApplyDamage(foe, e, 20f, 0));
        Assert.False(e.Has(StatusType.Shield, world.Tick));
        world.ApplyStatus(e, e, new StatusApp(StatusType.DamageReduction, 5f, 1.5f));
        Assert.Equal(10f, world.ApplyDamage(foe, e, 100f, 0), 3);

        // Lifesteal heals the source by its share of what it dealt.
        foe.Hp = 100f;
        world.ApplyStatus(foe, foe, new StatusApp(StatusType.Lifesteal, 5f, 0.5f));
        world.ApplyDamage(foe, e, 100f, 0);
        Assert.Equal(105f, foe.Hp, 1);
    }

    [Fact]
    public void DeterministicTrigMatchesTheRuntime()
    {
        // Sweeps -20 to 20 in 0.37 steps, checking sin, cos and Atan2 within 1e-5 of MathF; the
        // two cases after the loop fix Atan2 of (0, 0) as 0 and of (0, -1) as pi.
        for (var a = -20f; a <= 20f; a += 0.37f)
        {
            DetMath.SinCos(a, out var sin, out var cos);
            Assert.Equal(MathF.Sin(a), sin, 1e-5f);
            Assert.Equal(MathF.Cos(a), cos, 1e-5f);
            Assert.Equal(MathF.Atan2(sin, cos * 2f), DetMath.Atan2(sin, cos * 2f), 1e-5f);
        }
        Assert.Equal(0f, DetMath.Atan2(0f, 0f));
        Assert.Equal(MathF.PI, DetMath.Atan2(0f, -1f), 1e-6f);
    }
}
