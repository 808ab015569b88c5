/*
 * Turns an archetype's brain kind into a new controller. Combat kinds become BrainBase subclasses
 * that take the archetype's aggro and leash radii, Idle and Guard get their scripted brains, and
 * any other kind yields null.
 */
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.AI;

public static class BrainFactory
{
    /// <summary>Maps a brain archetype onto its sim controller (null for the pure-visual ones).</summary>
    public static IBrain Create(ArchetypeDef d)
    {
        BrainBase brain = d.Brain switch
        {
            BrainKind.Melee => new MeleeBrain(),
            BrainKind.Vampire => new MeleeBrain { LeapSlot = 1 },
            BrainKind.Archer => new RangedBrain { SkillSlots = new[] { 1 }, PreferredMin = 5, PreferredMax = 9 },
            BrainKind.Caster => new RangedBrain { SkillSlots = new[] { 1 }, PreferredMin = 4, PreferredMax = 7 },
            BrainKind.Ghost => new GhostBrain(),
            BrainKind.Boss => new BossBrain(),
            BrainKind.DuelBot => new DuelBotBrain(),
            BrainKind.Skittish => new SkittishBrain(),
            _ => null,
        };
        if (brain != null)
        {
            brain.AggroRadius = d.AggroRadius;
            brain.LeashRadius = d.LeashRadius;
            return brain;
        }

        // IdleBrain and GuardBrain implement IBrain rather than BrainBase, so they get a second
        // switch and no radii.
        return d.Brain switch
        {
            BrainKind.Idle => new IdleBrain(),
            BrainKind.Guard => new GuardBrain(),
            _ => null,
        };
    }
}
