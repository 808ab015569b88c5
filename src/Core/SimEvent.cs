using System.Numerics;

namespace Cross_platform.Sim.Core;

/// One thing that happened in the simulation on a given tick.
public struct SimEvent
{
    public SimEventType Type;
    public int Tick;
    public uint A, B;
    public ushort Ability;
    public float Value;
    public byte Reason;
    public Vector3 Position;

    /// <summary>
    /// Only A is set: for a despawn, A carries the id of the entity removed and the other fields
    /// stay default.
    /// </summary>
    public static SimEvent Despawned(int tick, uint id) =>
        new() { Type = SimEventType.Despawned, Tick = tick, A = id };
}
