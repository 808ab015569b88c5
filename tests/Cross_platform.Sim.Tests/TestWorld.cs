using System.Numerics;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Cross_platform.Sim.World.Zones;
using Xunit;

// The simulation keeps per-query scratch state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cross_platform.Sim.Tests;

/// <summary>Joins the library as a host does: a world from a builder, entities from Archetypes, input through SetInput.</summary>
internal static class TestWorld
{
    /// <summary>Open, flat ground on the proving grounds, outside both zones.</summary>
    public static readonly Vector3 Open = new(36f, 0f, 50f);

    public static SimWorld Course() => new(new CollisionWorld(ProvingGrounds.Build()), ProvingGrounds.Zones());

    public static Entity Spawn(SimWorld world, string key, float dx = 0f, float dz = 0f, int level = 1) =>
        Archetypes.Spawn(world, key, Open + new Vector3(dx, 0f, dz), level)!;

    private static readonly Lazy<(WorldDef Def, CollisionWorld Collision)> _vale = new(() =>
    {
        var catalog = ModelCatalog.Load();
        var def = VerdantVale.Get(catalog);
        return (def, WorldCollision.Build(def, catalog));
    });

    /// <summary>The Verdant Vale and its collision, built once per run.</summary>
    public static (WorldDef Def, CollisionWorld Collision) Vale => _vale.Value;

    public static int Count(Entity e, ushort item) => e.Inventory.Where(s => s.ItemId == item).Sum(s => s.Count);

    /// <summary>Sets one tick's input and steps; returns that tick's events.</summary>
    public static List<SimEvent> Act(SimWorld world, Entity e, Func<InputCmd, InputCmd>? shape = null)
    {
        var cmd = InputCmd.Empty((uint)world.Tick + 1);
        world.SetInput(e.Id, shape is null ? cmd : shape(cmd));
        world.Step();
        return new List<SimEvent>(world.Events);
    }

    /// <summary>Casts a slot and steps the given ticks, collecting every event.</summary>
    public static List<SimEvent> Cast(SimWorld world, Entity caster, int slot, Entity? target = null, Vector3? aim = null, int ticks = 30)
    {
        var events = Act(world, caster, cmd => cmd with { CastSlot = (byte)slot, TargetId = target?.Id ?? 0u, AimPoint = aim ?? target?.Position ?? default });
        events.AddRange(Run(world, ticks - 1));
        return events;
    }

    /// <summary>Steps the given ticks, collecting every event.</summary>
    public static List<SimEvent> Run(SimWorld world, int ticks)
    {
        var events = new List<SimEvent>();
        for (var i = 0; i < ticks; i++)
        {
            world.Step();
            events.AddRange(world.Events);
        }
        return events;
    }
}
