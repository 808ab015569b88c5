using System.Numerics;

namespace Cross_platform.Sim.World;

/// A harvestable resource node. Server-authoritative.
public sealed class ResourceNode
{
    public int NodeId;               // wire id
    public Vector3 Position;         // feet
    /// <summary>
    /// Holds 0 while no drop exists, so one node never has two drops at once.
    /// </summary>
    public int ActiveDropId;         // the one LootDrop id this node currently owns; 0 = depleted/respawning
    /// <summary>
    /// Only meaningful while ActiveDropId is 0.
    /// </summary>
    public int RespawnAtTick;        // sim tick the next drop appears at
    public string DefKey = "";
}
