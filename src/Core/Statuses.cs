namespace Cross_platform.Sim.Core;

/// One timer per type, indexed by the StatusType enum value. Count must stay = the enum's
/// highest value + 1. Expiry is a tick comparison, refresh is a write.
public static class Statuses
{
    /// <summary>
    /// Must equal the highest StatusType value + 1, or indexing StatusUntil and StatusValue goes
    /// out of range.
    /// </summary>
    public const int Count = 7;
    /// <summary>
    /// tick &lt; int.MaxValue holds for every reachable tick, so a status set with this never
    /// expires.
    /// </summary>
    public const int Permanent = int.MaxValue;

    public static bool Immobile(int[] until, int tick) =>
        tick < until[(int)StatusType.Root] || tick < until[(int)StatusType.Stun];
    public static bool Stunned(int[] until, int tick) => tick < until[(int)StatusType.Stun];

    /// <summary>
    /// The factors multiply: for example, a slow of 0.5 and a haste of 1.3 give 0.65.
    /// </summary>
    public static float SpeedFactor(int[] until, float[] value, int tick)
    {
        float f = 1f;
        if (tick < until[(int)StatusType.Slow]) f *= value[(int)StatusType.Slow];
        if (tick < until[(int)StatusType.Haste]) f *= value[(int)StatusType.Haste];
        return f;
    }
}
