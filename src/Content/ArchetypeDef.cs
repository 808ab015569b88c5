namespace Cross_platform.Sim.Content;

using Core;

/// <summary>One weighted loot line.</summary>
public readonly record struct LootTableEntry(ushort ItemId, float Chance, int MinCount = 1, int MaxCount = 1);

/// <summary>
/// Simulation-side archetype definition: the numbers needed to spawn, tick, reward and
/// despawn an entity. Player classes are entries with Kind == Player and Brain == None;
/// everything else is an NPC.
/// </summary>
public sealed record ArchetypeDef
{
    public ushort Id { get; init; }
    public string Key { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Model { get; init; } = "";
    public float Scale { get; init; } = 1f;
    public byte TintR { get; init; } = 255;
    public byte TintG { get; init; } = 255;
    public byte TintB { get; init; } = 255;

    /// <summary>
    /// Kind and Brain together decide IsPlayerClass, so a Player kind that keeps a brain is still
    /// treated as an NPC.
    /// </summary>
    public EntityKind Kind { get; init; } = EntityKind.Monster;

    // The default is Monsters - the hostile fallback - rather than Friendly.
    public Faction Faction { get; init; } = Faction.Monsters;

    public float Hp { get; init; } = 100f;
    public float Mana { get; init; } = 0f;
    public float HpRegen { get; init; } = 1f;
    public float ManaRegen { get; init; } = 0f;
    /// <summary>
    /// Movement speed.
    /// </summary>
    public float Speed { get; init; } = 1f;
    public ushort[] Abilities { get; init; } = System.Array.Empty<ushort>();

    public int XpReward { get; init; }
    /// <summary>
    /// Gold bounds default to zero, so an entry drops no gold unless both are set.
    /// </summary>
    public int GoldMin { get; init; }
    public int GoldMax { get; init; }
    public LootTableEntry[] LootTable { get; init; } = System.Array.Empty<LootTableEntry>();

    public string Greeting { get; init; } = "";
    public string ShopId { get; init; } = "";

    public BrainKind Brain { get; init; }
    public float AggroRadius { get; init; } = 9f;
    /// <summary>
    /// Defaults give a leash three times the aggro radius, so a chase runs well beyond the pull
    /// distance.
    /// </summary>
    public float LeashRadius { get; init; } = 30f;

    public bool IsBoss { get; init; }

    /// <summary>
    /// Respawn delay range in seconds.
    /// </summary>
    public float RespawnMin { get; init; } = 20f;
    /// <summary>
    /// Defaults give a 20 to 40 second window; the minimum is expected to stay at or below the
    /// maximum.
    /// </summary>
    public float RespawnMax { get; init; } = 40f;

    /// <summary>
    /// The single definition of "player class": Kind == Player with no AI Brain.
    /// </summary>
    public bool IsPlayerClass => Kind == EntityKind.Player && Brain == BrainKind.None;
}
