/*
 * Byte-sized reasons a cast is refused; None comes first at value 0, followed by twelve others.
 */
namespace Cross_platform.Sim.Core;

public enum CastFailReason : byte
{
    None,
    OnCooldown,
    NoMana,
    NoTarget,
    InvalidTarget,
    OutOfRange,
    NoLineOfSight,
    NoLanding,
    Dead,
    Rooted,
    Stunned,
    NoCharges,
    Busy,
}
