using System.Numerics;
using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.World;

/// One lootable item on the ground.
public sealed class LootDrop
{
    public int Id;
    public Vector3 Position;
    public ushort ItemId;     // Items catalog id
    public int Count;
    /// <summary>
    /// Protection lasts only until ProtectedUntilTick; after that anyone may pick it up.
    /// </summary>
    public uint ProtectedFor;       // the one entity who may take it right now (0 = free for all)
    public int ProtectedUntilTick;
    public int ExpiresTick;         // hard despawn
    public uint DroppedBy;
}
