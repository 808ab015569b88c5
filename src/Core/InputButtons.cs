/*
 * Bit flags packed in one byte that combine; for example, Jump | Attack is 1 + 4 = 5.
 */
namespace Cross_platform.Sim.Core;

[Flags]
public enum InputButtons : byte
{
    None = 0,
    Jump = 1 << 0,
    Stop = 1 << 1,
    Attack = 1 << 2,
    ReleaseTarget = 1 << 3,
}
