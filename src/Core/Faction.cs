/*
 * Byte-sized faction tag with four members, Players first at 0.
 */
namespace Cross_platform.Sim.Core;

public enum Faction : byte { Players, Monsters, Neutral, NonCombat }
