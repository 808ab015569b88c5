using System.Numerics;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Core;

public enum ProjectileEndReason : byte
{
    /// <summary>
    /// Zero is a hit, so a default-initialised reason reads as HitUnit, not Expired.
    /// </summary>
    HitUnit = 0,
    HitTerrain,
    Expired,
    Fizzled,  // target got status-immune before we landed
    Exploded, // explosive shot: detonated in AOE around the impact point
}
