using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Combat;

/// The one hostility rule every attack, CC cone and AoE must ask.
public static class Hostility
{
    public static bool Evaluate(Faction fa, uint partyA, bool pvpA, System.Numerics.Vector3 posA,
                                Faction fb, uint partyB, bool pvpB, System.Numerics.Vector3 posB,
                                World.ZoneVolumes zones)
    {
        // NonCombat is checked first so it beats Neutral: a NonCombat entity is never hostile,
        // even toward a Neutral one.
        if (fa == Faction.NonCombat || fb == Faction.NonCombat) return false;
        // Neutral is hostile to every faction that is not NonCombat, including other Neutral
        // entities.
        if (fa == Faction.Neutral || fb == Faction.Neutral) return true;

        if (fa != fb) return true; // enemy factions are always hostile

        // Same faction:
        if (fa != Faction.Players) return false; // two hostiles

        // A party id of 0 means no party, so two players without a party are not grouped together.
        if (partyA != 0 && partyA == partyB) return false;                       // same party
        // A safe zone beats an arena: if either player stands in a safe zone, they cannot fight.
        if (zones.IsIn(posA, ZoneKind.Safe) || zones.IsIn(posB, ZoneKind.Safe)) return false;
        if (zones.IsIn(posA, ZoneKind.PvpArena) && zones.IsIn(posB, ZoneKind.PvpArena)) return true;
        // Outside an arena, both players must have opted in.
        return pvpA && pvpB;
    }
}
