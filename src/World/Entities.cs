/*
 * Immutable value records that each pair a string identifier with a world position for placed
 * world entities; mob spawns also carry count, patrol radius and level.
 */
namespace Cross_platform.Sim.World;

using System.Numerics;

public readonly record struct NpcEntity(string ArchetypeKey, Vector3 Position);

public readonly record struct MobSpawnEntity(string MobId, Vector3 Position, int Count, float PatrolRadius, int Level);

public readonly record struct ResourceNodeEntity(string ResourceType, Vector3 Position);

public readonly record struct PlayerSpawnEntity(string SpawnGroup, Vector3 Position);

public readonly record struct WaypointEntity(string WaypointId, string DisplayName, Vector3 Position);
