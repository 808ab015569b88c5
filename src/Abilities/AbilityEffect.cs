/*
 * Byte-sized effect an ability applies; AbilityDefs sets Blink, Dash, Leap and Summon.
 */
namespace Cross_platform.Sim.Abilities;

public enum AbilityEffect : byte
{
    Damage,
    Blink,
    Dash,
    Leap,
    Summon,
}
