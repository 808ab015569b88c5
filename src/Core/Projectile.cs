/*
 * Holds the mutable state of one live projectile: its id, owner and spawning ability, its motion
 * (position, unit direction, speed), hit radius, range, optional target, and hit bookkeeping.
 */
using System.Numerics;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Combat;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Core;

/// One live in-flight projectile.
public sealed class Projectile
{
    public uint Id;
    public ushort Ability;         // content index: what spawned it
    public uint Owner;
    public ProjectileKind Kind;
    public Vector3 Position;
    public Vector3 Direction;      // unit
    public float Speed;
    public float Radius;           // hit volume
    public float MaxRange;
    public float Traveled;
    public uint Target;            // 0 = none
    public int DetonateTick;
    public int SpawnTick;
    /// <summary>
    /// Each entity id is stored at most once, because this is a set; it is null until assigned,
    /// since the field has no initializer.
    /// </summary>
    public HashSet<uint> AlreadyHit;
    public int HitCount;
    public bool Ended;
}
