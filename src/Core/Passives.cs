namespace Cross_platform.Sim.Core;

/// <summary>Why a passive allocation request was rejected. None = success.</summary>
public enum PassiveError : byte
{
    /// <summary>
    /// Zero means success, so callers can test the result against None.
    /// </summary>
    None = 0,
    NoPoints,
    InvalidStat,
}

/// <summary>A stat that passive points can be allocated to.</summary>
public enum PassiveStat : byte
{
    /// <summary>
    /// Starts at zero so the stat value can serve directly as an index.
    /// </summary>
    Vitality = 0,
    Wisdom,
    Might,
    Fortitude,
}
