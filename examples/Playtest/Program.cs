using System.Numerics;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.World;
using Cross_platform.Sim.World.Zones;

// Plays the game server's part: load a world, populate it, drive one scripted player, print what happens.
var name = args.Length > 0 ? args[0] : "proving_grounds";
WorldDef? def = name switch
{
    "proving_grounds" => null,
    "sunken_crypt" => SunkenCrypt.Get(),
    "verdant_vale" => VerdantVale.Get(ModelCatalog.Load()),
    _ => throw new ArgumentException($"Unknown world '{name}' (proving_grounds, sunken_crypt or verdant_vale)."),
};
var collision = def is null ? new CollisionWorld(ProvingGrounds.Build()) : WorldCollision.Build(def, ModelCatalog.Load());
var world = new SimWorld(collision, def?.Zones ?? ProvingGrounds.Zones());
var spawnAt = def?.PlayerSpawn ?? ProvingGrounds.Spawn;

// Populate: every spawn point Count times within its Radius, every resource node.
foreach (var spawn in def?.Spawns ?? new List<SpawnPoint>())
{
    for (var i = 0; i < spawn.Count; i++)
    {
        var angle = i * MathF.Tau / spawn.Count;
        var at = spawn.Position + new Vector3(MathF.Sin(angle), 0f, MathF.Cos(angle)) * spawn.Radius;
        // Off the ground (past the rim, inside a slope) the spawn falls back to its centre.
        at = collision.GroundBelow(at.X, at.Z, spawn.Position.Y + 4f, 8f, out var groundY, out _) ? at with { Y = groundY } : spawn.Position;
        Archetypes.Spawn(world, spawn.Kind, at, spawn.Level);
    }
}
foreach (var node in def?.ResourceNodes ?? new List<ResourceNodeSpawn>())
    world.AddResourceNode(node.Position, node.DefKey);
if (def is null)
{
    // The proving grounds has no spawn list: a bandit and a dummy just off the safe pad.
    Archetypes.Spawn(world, "bandit", spawnAt + new Vector3(8f, 0f, 0f));
    Archetypes.Spawn(world, "training_dummy", spawnAt + new Vector3(0f, 0f, 8f));
}

var player = Archetypes.Spawn(world, "player_ranger", spawnAt)!;
player.HealthPotions = player.ManaPotions = Progression.StartingPotions;
Console.WriteLine($"{name}: {world.Entities.Count} entities, {world.ResourceNodes.Count} resource nodes, player {player.Id} at {spawnAt}");

// Walks the player toward a goal: straight when the line is clear, else along a path (replanned each half second).
List<Vector3>? path = null;
void Steer(ref InputCmd input, Vector3 goal)
{
    var eye = new Vector3(0f, 1f, 0f);
    if (world.Collision.SegmentClear(player.Position + eye, goal + eye)) path = null;
    else if (path == null || world.Tick % 15 == 0) path = PathFinder.Find(world.Collision, world.Tuning, player.Position, goal);
    var next = path?.FirstOrDefault(p => SimWorld.HorizontalDistance(player.Position, p) > 0.6f) ?? goal;
    var to = new Vector2(next.X - player.Position.X, next.Z - player.Position.Z);
    if (to.LengthSquared() > 1e-4f) input.SetMove(Vector2.Normalize(to));
}

for (var tick = 0; tick < 900 && player.Alive; tick++)
{
    var input = InputCmd.Empty((uint)world.Tick + 1);
    var loot = world.LootDrops.FirstOrDefault(d => d.ProtectedFor == player.Id);
    var target = world.Entities.Where(e => e.Kind != EntityKind.Dummy && world.IsHostile(player, e))
        .OrderBy(e => SimWorld.HorizontalDistance(player.Position, e.Position)).FirstOrDefault();
    var picked = loot == null ? ItemError.NotInInventory : world.PickupLoot(player, loot.Id);
    if (picked == ItemError.None)
        Console.WriteLine($"{world.Tick,5} picked up {Items.Get(loot!.ItemId)?.DisplayName} x{loot.Count}");
    if (picked == ItemError.TooFar)
        Steer(ref input, loot!.Position);
    else if (target != null)
    {
        var distance = SimWorld.HorizontalDistance(player.Position, target.Position);
        if (distance > 7f || !world.HasLineOfSight(player, target))
            Steer(ref input, target.Position);
        input.Buttons = InputButtons.Attack;
        input.TargetId = target.Id;
        input.AimPoint = target.Position;
        if (distance < 15f && world.Tick >= player.CooldownReadyTick[1] && player.Mana >= AbilityDefs.Get(player.Abilities[1])!.ManaCost)
            input.CastSlot = 1;
    }
    if (player.Hp < player.MaxHp * 0.5f) input.ItemSlot = InputCmd.HealthPotion;
    world.SetInput(player.Id, input);
    world.Step();
    foreach (var e in world.Events)
        Console.WriteLine($"{e.Tick,5} {e.Type,-14} a={e.A} b={e.B} ability={e.Ability} value={e.Value:0.##} reason={e.Reason}");
    if (world.Tick % 30 == 0) Console.WriteLine($"{world.Tick,5} player at {player.Position}, hp {player.Hp:0}, target {target?.Name ?? "none"}");
}

Console.WriteLine($"player: level {player.Level}, xp {player.Xp}, gold {player.Gold}, hp {player.Hp:0}/{player.MaxHp:0}, at {player.Position}");
Console.WriteLine("inventory: " + string.Join(", ", player.Inventory.Select(s => $"{Items.Get(s.ItemId)?.DisplayName ?? s.ItemId.ToString()} x{s.Count}")));
foreach (var group in world.Entities.Where(e => e.Alive && e != player).GroupBy(e => Archetypes.Get(e.Archetype)?.Key ?? "?").OrderBy(g => g.Key))
    Console.WriteLine($"alive {group.Key}: {group.Count()}");
