/*
 * Byte-sized movement kind: None, Dash or Leap, values 0 to 2.
 */
namespace Cross_platform.Sim.Core;

public enum DashKind : byte
{
    None,
    Dash,
    Leap,
}
