namespace Cross_platform.Sim.Core;

/// The room's only randomness. Must never use System.Random.Shared: the
/// server and predicting client must produce identical numbers from identical input.
public sealed class SimRng
{
    private uint _s;

    /// <summary>
    /// Xorshift maps a state of 0 to 0 forever, so a seed of 0 is replaced with a nonzero constant.
    /// </summary>
    public SimRng(uint seed) => _s = seed == 0 ? 0x9E3779B9u : seed;   // xorshift32 keeps state NON-ZERO

    /// xorshift32 (Marsaglia). Deterministic across runs/OSes - never `System.Random.Shared`.
    public uint NextUInt() { _s ^= _s << 13; _s ^= _s >> 17; _s ^= _s << 5; return _s; }
    /// <summary>
    /// Uses the top 24 bits scaled by 2^-24, giving values in [0, 1) that a float can hold exactly.
    /// </summary>
    public float NextFloat() => (NextUInt() >> 8) * (1f / 16777216f);
    /// <summary>
    /// Results are in [min, max); max itself is never returned.
    /// </summary>
    public float Range(float min, float max) => min + (max - min) * NextFloat();
}
