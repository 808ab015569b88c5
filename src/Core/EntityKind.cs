/*
 * Byte-sized entity categories, valued 0 to 5 in declaration order.
 */
namespace Cross_platform.Sim.Core;

public enum EntityKind : byte { Player, Monster, Dummy, Npc, ProjectileSpell, ProjectileMelee }
