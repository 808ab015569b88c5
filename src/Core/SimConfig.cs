namespace Cross_platform.Sim.Core;

/// The simulation clock: a fixed step.
public static class SimConfig
{
    public const int TickRate = 30;
    /// <summary>
    /// One tick is 1/30 s, about 33 ms.
    /// </summary>
    public const float Dt = 1f / TickRate;

    /// <summary>
    /// Rounds to the nearest tick: for example, 0.8 s gives 24 ticks and 0.5 s gives 15.
    /// </summary>
    public static int Ticks(float seconds) => (int)MathF.Round(seconds * TickRate);
}
