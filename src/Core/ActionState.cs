using System.Numerics;

namespace Cross_platform.Sim.Core;

/// State of the one in-flight basic action: an attack, OR a cast that needs an aim point.
/// Phase flips None -> CastPoint -> (hit) -> Backswing -> None.
public struct ActionState
{
    /// <summary>
    /// Busy is derived from Phase alone, so resetting Phase to None is what frees the entity for
    /// the next action.
    /// </summary>
    public readonly bool Busy => Phase != ActionPhase.None;

    public ActionPhase Phase;

    /// <summary>
    /// Slot stays fixed for the whole action, so the ability's definition can be looked up again in
    /// later phases.
    /// </summary>
    public byte Slot;            // which of Entity.Abilities, held across the action
    public int StartTick;
    public uint TargetId;
    public Vector3 AimPoint;
}
