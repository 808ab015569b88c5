/*
 * Byte-sized action phase: None at 0, then CastPoint and Backswing.
 */
namespace Cross_platform.Sim.Core;

public enum ActionPhase : byte
{
    None,
    CastPoint,
    Backswing,
}
