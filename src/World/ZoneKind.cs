/*
 * Declares two byte-sized zone kinds; Safe is the zero default value.
 */
using System.Numerics;

namespace Cross_platform.Sim.World;

public enum ZoneKind : byte
{
    Safe = 0,
    PvpArena = 1,
}
