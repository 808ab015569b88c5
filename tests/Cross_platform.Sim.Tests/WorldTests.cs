/*
 * Checks that the crypt and vale definitions and a JSON entity manifest yield the expected spawns,
 * landmarks, entrances, zones and surfaces, and that a spawned player comes to rest on their
 * ground. StandAt builds a SimWorld from a definition's zones and a collision world, spawns a
 * player_ranger at the definition's player spawn and steps ten ticks before the tests read its
 * state. The vale and its collision come from TestWorld.Vale and are shared by every test that
 * uses them. The crypt's collision is built inside its own test.
 */
using System.Numerics;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Cross_platform.Sim.World.Zones;
using Xunit;

namespace Cross_platform.Sim.Tests;

public class WorldTests
{
    /// <summary>
    /// Returns the spawned player; the new world goes out through the parameter so callers can keep
    /// stepping it.
    /// </summary>
    private static Entity StandAt(WorldDef def, CollisionWorld collision, out SimWorld world)
    {
        world = new SimWorld(collision, def.Zones);
        var player = Archetypes.Spawn(world, "player_ranger", def.PlayerSpawn)!;
        // Ten ticks with no input set, so Grounded and height are read after the mover has run.
        TestWorld.Run(world, 10);
        return player;
    }

    [Fact]
    public void SunkenCryptHasItsRoomsAndStandsABodyInTheSafeEntry()
    {
        var def = SunkenCrypt.Get();
        Assert.Contains(def.Landmarks, l => l.Name == "Crypt Entrance");
        Assert.Equal(8, def.Spawns.Count);
        Assert.Contains(def.Spawns, s => s.Kind == "bone_warden");
        Assert.All(def.DungeonEntrances, d => Assert.Equal("verdant_vale", d.TargetZoneId));
        Assert.Equal(2, def.DungeonEntrances.Count);
        Assert.NotEmpty(def.Props);
        Assert.True(def.Zones.IsIn(def.PlayerSpawn, ZoneKind.Safe));
        Assert.False(def.Zones.IsIn(SunkenCrypt.WardenPoint, ZoneKind.Safe));

        var collision = WorldCollision.Build(def, ModelCatalog.Load());
        var player = StandAt(def, collision, out var world);
        Assert.True(player.Mover.Grounded);
        // The crypt floor sits near height zero, so the player rests within this narrow band.
        Assert.InRange(player.Position.Y, -0.05f, 0.1f);

        // The entry room's west wall stops a walker.
        for (var i = 0; i < 90; i++) TestWorld.Act(world, player, cmd => { cmd.SetMove(new Vector2(-1, 0)); return cmd; });
        // After 90 ticks of westward input, X must end between half a unit west and one unit east
        // of the room's X0.
        Assert.InRange(player.Position.X, SunkenCrypt.Entry.X0 - 0.5f, SunkenCrypt.Entry.X0 + 1f);
    }

    [Fact]
    public void VerdantValeHasTerrainRiverTownAndEntrances()
    {
        var (def, collision) = TestWorld.Vale;
        Assert.NotEmpty(def.Spawns);
        Assert.NotEmpty(def.ResourceNodes);
        Assert.NotEmpty(def.Landmarks);
        // Assert.Equal compares sequences in order, so the entrances must be listed crypt first,
        // then emberfall.
        Assert.Equal(new[] { "sunken_crypt", "emberfall" }, def.DungeonEntrances.Select(d => d.TargetZoneId));
        Assert.True(def.Zones.IsIn(def.PlayerSpawn, ZoneKind.Safe));
        // ArenaCenter's Y is used as the world Z; the point is placed at height 3.
        var arena = new Vector3(VerdantVale.ArenaCenter.X, 3f, VerdantVale.ArenaCenter.Y);
        Assert.True(def.Zones.IsIn(arena, ZoneKind.PvpArena));

        // The heightfield rises and falls; the river and the bridges are their own surfaces.
        var (height, surface) = ZoneDebug.Sample(def, collision, 4f);
        // Cast flattens the sampled grids so Max, Min and the set of surfaces cover every cell.
        var heights = height.Cast<float>().ToList();
        Assert.True(heights.Max() - heights.Min() > 5f);
        var surfaces = surface.Cast<SurfaceType>().ToHashSet();
        Assert.Contains(SurfaceType.Water, surfaces);
        Assert.Contains(SurfaceType.Grass, surfaces);

        var player = StandAt(def, collision, out _);
        Assert.True(player.Mover.Grounded);
        // The player must settle within 0.2 of the spawn's own height.
        Assert.InRange(player.Position.Y, def.PlayerSpawn.Y - 0.2f, def.PlayerSpawn.Y + 0.2f);
    }

    [Fact]
    public void ZoneDebugDrawsTheValesMap()
    {
        var (def, collision) = TestWorld.Vale;
        var map = ZoneDebug.Ascii(def, collision);
        var rows = map.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // The map is a square of Size / 2 rows, each Size / 2 characters long.
        Assert.Equal(VerdantVale.Size / 2, rows.Length);
        Assert.All(rows, r => Assert.Equal(VerdantVale.Size / 2, r.Length));
        foreach (var mark in "@MN~=T")
            Assert.Contains(mark, map);
    }

    [Fact]
    public void EntityManifestAppliesItsEntriesAndWarnsOfBadOnes()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, """
        { "map": "test_map", "entities": [
          { "entity_type": "mob_spawn", "mob_id": "bandit", "count": 3, "patrol_radius": 4, "level": 2, "position": { "x": 10, "y": 0, "z": 12 } },
          { "entity_type": "npc", "npc_type": "merchant", "position": { "x": 1, "y": 0, "z": 2 } },
          { "entity_type": "npc", "npc_id": "keeper", "position": { "x": 3, "y": 0, "z": 2 } },
          { "entity_type": "resource_node", "resource_type": "iron_vein", "position": { "x": 5, "y": 0, "z": 5 } },
          { "entity_type": "player_spawn", "spawn_group": "arena", "position": { "x": 9, "y": 0, "z": 9 } },
          { "entity_type": "player_spawn", "position": { "x": 7, "y": 1, "z": 8 } },
          { "entity_type": "dungeon_entrance", "target_zone_id": "sunken_crypt", "instanced": false, "position": { "x": 20, "y": 0, "z": 20 } },
          { "entity_type": "waypoint", "waypoint_id": "wp1", "name": "Old Well", "position": { "x": 30, "y": 0, "z": 30 } },
          { "entity_type": "zone", "zone_kind": "pvp", "name": "pit", "size_x": 10, "size_z": 10, "position": { "x": 50, "y": 0, "z": 50 } },
          { "entity_type": "mob_spawn", "name": "nameless" },
          { "entity_type": "npc", "npc_type": "dragon" },
          { "entity_type": "zone", "zone_kind": "raid" },
          { "entity_type": "teleporter" }
        ] }
        """);
        var warnings = new List<string>();
        // Problems with single entries go into the warnings list; the load as a whole still
        // succeeds.
        Assert.True(EntityManifest.TryLoad(path, out var manifest, warnings));
        File.Delete(path);
        // Once the file is deleted, loading the same path fails.
        Assert.False(EntityManifest.TryLoad(path, out _));

        // Four warnings are expected, matching the last four entries, which lack required fields
        // or use unlisted kinds.
        Assert.Equal(4, warnings.Count);
        Assert.Contains("'nameless': mob_spawn missing mob_id", warnings);
        // The spawn in the "arena" group is passed over; the ungrouped one becomes the default.
        Assert.Equal(new Vector3(7, 1, 8), manifest.DefaultPlayerSpawn);

        var world = new WorldDef();
        manifest.ApplyTo(world);
        // The bandit entry's patrol radius 4, count 3 and level 2 carry into the spawn point.
        Assert.Equal(new SpawnPoint("bandit", new Vector3(10, 0, 12), 4, 3, 2), world.Spawns[0]);
        // NPC kinds get an "npc_" prefix, from either npc_type or npc_id; the dragon entry adds no
        // spawn.
        Assert.Equal(new[] { "npc_merchant", "npc_keeper" }, world.Spawns.Skip(1).Select(s => s.Kind));
        Assert.Equal(1, world.Spawns[1].Count);
        Assert.Equal("iron_vein", world.ResourceNodes.Single().DefKey);
        Assert.False(world.DungeonEntrances.Single().Instanced);
        // The waypoint comes first under its own name, then the entrance labelled with its target
        // zone.
        Assert.Equal(new[] { "Old Well", "Entrance: sunken_crypt" }, world.Landmarks.Select(l => l.Name));
        // (52, 48) lies in the pit only if the 10 by 10 zone is centred on (50, 50).
        Assert.True(world.Zones.IsIn(new Vector3(52, 0, 48), ZoneKind.PvpArena));
    }
}
