namespace Cross_platform.Sim.Core;

/// One quest an entity has taken and not yet completed.
public sealed class ActiveQuest
{
    public string QuestId = "";
    /// <summary>
    /// Starts empty and not null, so a quest with no objectives needs no null check.
    /// </summary>
    public int[] Progress = Array.Empty<int>();
}
