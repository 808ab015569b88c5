/*
 * Byte-sized choice of which units an ability may affect; AbilityDefs sets only Friendly.
 */
namespace Cross_platform.Sim.Abilities;

public enum TargetFilter : byte
{
    Hostile,
    Friendly,
    Any,
}
