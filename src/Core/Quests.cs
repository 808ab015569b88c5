namespace Cross_platform.Sim.Core;

/// <summary>How a kill-quest's objective mob comes back after being killed.</summary>
public enum RespawnMode : byte
{
    /// <summary>
    /// Zero is the default, so a quest mob with no mode set regrows on its own.
    /// </summary>
    Auto = 0,   // regrow after cooldown (open world default)
    Manual,     // only on manager command (/respawn) - key quest bosses
    /// <summary>
    /// Despawned mobs are removed on death and never return through the respawn cooldown.
    /// </summary>
    Despawn,    // removed on death, not part of the world (script-only)
}

/// <summary>Why a quest action (accept / turn-in) was rejected. None = success.</summary>
public enum QuestError : byte
{
    /// <summary>
    /// Zero means success, so a default-initialised result reads as no error.
    /// </summary>
    None = 0,
    NotFound,           // unknown quest / NPC
    AlreadyActive,
    AlreadyCompleted,   // already handed in (non-repeatable)
    /// <summary>
    /// Covers both an unfinished prerequisite quest and unmet accept gates, so the code alone does
    /// not say which one failed.
    /// </summary>
    RequirementNotMet,  // prereq quest not done, or accept gates unmet
    LevelTooLow,
    NotActive,          // turning in a quest the player isn't carrying
    NotComplete,        // carrying it, but objectives aren't met yet
}
