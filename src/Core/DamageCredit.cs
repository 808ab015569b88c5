/*
 * Struct pairing a uint Id with a float Amount, copied on every assignment.
 */
namespace Cross_platform.Sim.Core;

public struct DamageCredit
{
    public uint Id;
    public float Amount;
}
