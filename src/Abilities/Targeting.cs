/*
 * Byte-sized aim mode that every AbilityDefs entry sets through its Targeting field.
 */
namespace Cross_platform.Sim.Abilities;

public enum Targeting : byte
{
    Unit,
    Skillshot,
    Point,
    Self,
}
