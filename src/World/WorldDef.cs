using System.Numerics;

namespace Cross_platform.Sim.World;

/// <summary>A spawn region of a given kind: centre, radius, occupant count and level.</summary>
public readonly record struct SpawnPoint(
    string Kind,
    Vector3 Position,
    float Radius,
    int Count,
    int Level);

/// <summary>A named point of interest with a radius.</summary>
public readonly record struct Landmark(string Name, Vector3 Position, float Radius);
