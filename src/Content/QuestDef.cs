using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.Content;

/// <summary>A single objective: kill <paramref name="Count"/> of an archetype, collect items, or talk to an NPC.</summary>
public readonly record struct QuestObjectiveDef(QuestObjectiveType Type, string Target, int Count = 1)
{
    /// <summary>
    /// Unknown archetype or item keys fall back to the raw Target, so a missing definition shows
    /// the key instead of throwing.
    /// </summary>
    public string Describe() => Type switch
    {
        QuestObjectiveType.KillArchetype => $"Defeat {Count} {Archetypes.Get(Target)?.DisplayName ?? Target}",
        QuestObjectiveType.CollectItem => $"Collect {Count} {Items.Get(Target)?.DisplayName ?? Target}",
        QuestObjectiveType.TalkToNpc => $"Speak with the {Archetypes.Get(Target)?.DisplayName ?? Target}",
        _ => "",
    };

    /// <summary>Tracker line for an objective at <paramref name="progress"/> — kills/collects show n/count.</summary>
    public string Track(int progress) => Type switch
    {
        QuestObjectiveType.KillArchetype => $"{Archetypes.Get(Target)?.DisplayName ?? Target} slain {System.Math.Min(progress, Count)}/{Count}",
        QuestObjectiveType.CollectItem => $"{Items.Get(Target)?.DisplayName ?? Target} {System.Math.Min(progress, Count)}/{Count}",
        QuestObjectiveType.TalkToNpc => $"Speak with the {Archetypes.Get(Target)?.DisplayName ?? Target}",
        _ => "",
    };
}

/// <summary>
/// Ids are ushort, so item ids above 65535 cannot be rewarded.
/// </summary>
public readonly record struct ItemReward(ushort ItemId, int Count);

/// <summary>Quest data: a giver NPC, objectives, requirements and rewards.</summary>
public sealed record QuestDef
{
    /// <summary>
    /// Empty defaults keep missing fields from being null, so text and lookups need no null checks.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>
    /// An empty array yields a quest with no objectives; whether that completes at once depends on
    /// the tracker.
    /// </summary>
    public QuestObjectiveDef[] Objectives { get; init; } = System.Array.Empty<QuestObjectiveDef>();
    public int XpReward { get; init; }
    public int GoldReward { get; init; }
    public ItemReward[] ItemRewards { get; init; } = System.Array.Empty<ItemReward>();
    /// <summary>
    /// Defaults to 1, so any new player can take a quest unless it is raised.
    /// </summary>
    public int RequiredLevel { get; init; } = 1;
    /// <summary>
    /// Empty means no prerequisite quest.
    /// </summary>
    public string RequiresQuestId { get; init; } = "";
    // The giver NPC's key.
    public string GiverNpcKey { get; init; } = "";
    // Tracker text while the quest is active and on completion (empty = generic text only).
    public string ProgressText { get; init; } = "";
    /// <summary>
    /// Empty means the generic completion text is shown.
    /// </summary>
    public string CompleteText { get; init; } = "";
}
