using System.Numerics;

namespace Cross_platform.Sim.World;

/// <summary>A spawn region of a given kind: centre, radius, occupant count and level.</summary>
public readonly record struct SpawnPoint(
    string Kind,
    Vector3 Position,
    float Radius = 0f,
    int Count = 1,
    int Level = 1);

/// <summary>A named point of interest with a radius.</summary>
public readonly record struct Landmark(string Name, Vector3 Position, float Radius = 0f);
