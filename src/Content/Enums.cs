/*
 * Declares four byte-backed content enums. Their values follow declaration order, so inserting or
 * reordering members changes every stored number after that point.
 */
namespace Cross_platform.Sim.Content;

public enum BrainKind : byte { None, Melee, Archer, Caster, Ghost, Vampire, Boss, DuelBot, Idle, Guard, Skittish }
public enum ItemKind : byte { Consumable, Equipment, Material, Quest }
public enum QuestObjectiveType : byte { KillArchetype, CollectItem, TalkToNpc }
public enum WeaponKind : byte { None, Sword, Greatsword, Axe, Dagger, Crossbow, Staff, Wand }
