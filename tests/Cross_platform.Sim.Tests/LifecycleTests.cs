/*
 * Checks who may attack whom and what happens around death: hostility by faction, party, PvP flag
 * and zone, respawn delays by kind of body, despawning summons, the kill plane and lava damage.
 * Tests either step a Course world and read its event list or call Hostility.Evaluate directly
 * with positions and a zone set.
 */
using System.Numerics;
using Cross_platform.Sim.Combat;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Xunit;
using static Cross_platform.Sim.Tests.TestWorld;

namespace Cross_platform.Sim.Tests;

public class LifecycleTests
{
    [Fact]
    public void HostilityFollowsFactionsPartiesFlagsAndZones()
    {
        var world = Course();
        var a = Spawn(world, "player_ranger");
        var b = Spawn(world, "player_ranger", 2f);
        var bandit = Spawn(world, "bandit", 4f);
        var keeper = Spawn(world, "npc_keeper", 6f);
        var dummy = Spawn(world, "training_dummy", 8f);

        // Players and bandits are enemies, the keeper is not, and a bandit may attack a training
        // dummy. Two players need both PvP flags set to be hostile, and a shared party id cancels
        // that.
        Assert.True(world.IsHostile(a, bandit));
        Assert.False(world.IsHostile(a, keeper));
        Assert.True(world.IsHostile(bandit, dummy));
        Assert.False(world.IsHostile(a, b));
        a.PvpFlag = true;
        Assert.False(world.IsHostile(a, b));
        b.PvpFlag = true;
        Assert.True(world.IsHostile(a, b));
        a.PartyId = b.PartyId = 7;
        Assert.False(world.IsHostile(a, b));

        // In the arena players fight unflagged; a safe zone beats an arena that overlaps it.
        var zones = ProvingGrounds.Zones();
        var arena = ProvingGrounds.ArenaCenter;
        Assert.True(Hostility.Evaluate(Faction.Players, 0, false, arena, Faction.Players, 0, false, arena + Vector3.UnitX, zones));
        Assert.False(Hostility.Evaluate(Faction.Players, 0, true, ProvingGrounds.Spawn, Faction.Players, 0, true, arena, zones));
        // The added safe box spans one unit around the arena centre, so the attacker stands inside
        // it while the target three units away does not; hostility is still refused.
        zones.Zones.Add(new ZoneVolume("overlap", ZoneKind.Safe, arena - Vector3.One, arena + Vector3.One));
        Assert.False(Hostility.Evaluate(Faction.Players, 0, false, arena, Faction.Players, 0, false, arena + Vector3.UnitX * 3f, zones));
        // A body is not hostile to itself, and a dead bandit is no longer hostile.
        Assert.False(world.IsHostile(bandit, bandit));
        world.Kill(bandit, 0);
        Assert.False(world.IsHostile(a, bandit));
    }

    [Fact]
    public void DeadComeBackByKindSummonsDespawnAndTheKillPlaneKills()
    {
        var world = Course();
        var player = Spawn(world, "player_ranger");
        var dummy = Spawn(world, "training_dummy", 3f);
        var bandit = Spawn(world, "bandit", -3f);
        var summon = Spawn(world, "zombie", 0f, 3f);
        summon.RespawnMode = RespawnMode.Despawn;
        foreach (var e in new[] { player, dummy, bandit, summon }) world.Kill(e, 0);

        // Each Respawned event records its delay from the starting tick; the loop runs two ticks
        // past the monster delay, so every delay asserted below must fall inside it.
        var respawned = new Dictionary<uint, int>();
        var start = world.Tick;
        for (var i = 0; i < SimWorld.MonsterRespawnTicks + 2; i++)
        {
            world.Step();
            foreach (var e in world.Events.Where(e => e.Type == SimEventType.Respawned)) respawned[e.A] = e.Tick - start;
        }
        Assert.Equal(SimWorld.PlayerRespawnTicks, respawned[player.Id]);
        Assert.Equal(SimWorld.DummyRespawnTicks, respawned[dummy.Id]);
        Assert.Equal(SimWorld.MonsterRespawnTicks, respawned[bandit.Id]);
        Assert.False(respawned.ContainsKey(summon.Id));
        Assert.Null(world.Get(summon.Id));
        // Respawning refills health potions to the respawn amount and health to max.
        Assert.Equal(Progression.RespawnPotions, player.HealthPotions);
        Assert.Equal(player.MaxHp, player.Hp);

        // Placing the body one unit below the world's KillY kills it on the next step.
        player.Mover.Position = new Vector3(Open.X, world.KillY - 1f, Open.Z);
        world.Step();
        Assert.True(player.Dead);
    }

    [Fact]
    public void LavaBurnsGroundedBodiesInPulses()
    {
        // Two 8 by 8 floors side by side, stone then lava, so one warrior stands on each.
        var mesh = new MeshBuilder();
        mesh.AddFloor(0f, 0f, 8f, 8f, 0f, 4f, SurfaceType.Stone);
        mesh.AddFloor(8f, 0f, 16f, 8f, 0f, 4f, SurfaceType.Lava);
        var world = new SimWorld(new CollisionWorld(mesh.BuildMap(16f)));
        var safe = Archetypes.Spawn(world, "player_warrior", new Vector3(4f, 0f, 4f))!;
        var burnt = Archetypes.Spawn(world, "player_warrior", new Vector3(12f, 0f, 4f))!;
        var events = Run(world, 30);
        var pulses = events.Where(e => e.Type == SimEventType.Damage && e.B == burnt.Id).ToList();
        // 30 ticks give 30 / LavaPulseTicks pulses by integer division, each dealing the fixed
        // fraction of max health; the body on stone takes no damage.
        Assert.Equal(30 / SimWorld.LavaPulseTicks, pulses.Count);
        Assert.All(pulses, p => Assert.Equal(burnt.MaxHp * SimWorld.LavaFractionPerPulse, p.Value, 3));
        Assert.DoesNotContain(events, e => e.Type == SimEventType.Damage && e.B == safe.Id);
    }
}
