using System.Numerics;

namespace Cross_platform.Sim.World.Zones;

/// <summary>
/// Deterministic RNG for world generation and any sim-affecting gameplay draw.
/// System.Random changes its algorithm between .NET versions, which would make a
/// zone's layout change when we bump the SDK — unacceptable for a shared world and
/// for reproducing collision bugs by seed. SplitMix64: tiny, fast, and fully specified.
/// </summary>
public sealed class ZoneRng {
    private ulong _s;
    public ZoneRng(ulong seed) => _s = seed;

    public ulong NextU64() {
        // The state advances by the fixed increment before mixing, so equal seeds always give
        // equal sequences.
        ulong z = _s += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>
    /// The top 24 bits fit a float mantissa exactly, so the result is at most 1 - 2^-24 and never
    /// reaches 1.
    /// </summary>
    public float Next() => (NextU64() >> 40) * (1f / (1u << 24));   // [0,1)
    public float Range(float min, float max) => min + (max - min) * Next();
    /// <summary>
    /// maxExclusive must be positive, because zero divides by zero; the modulo adds a slight bias
    /// toward low values.
    /// </summary>
    public int Int(int maxExclusive) => (int)((NextU64() >> 33) % (ulong)maxExclusive);
    public bool Chance(float p) => Next() < p;
    /// <summary>
    /// An empty array throws, because Int(0) divides by zero.
    /// </summary>
    public T Pick<T>(T[] items) => items[Int(items.Length)];
    public float Yaw() => Next() * MathF.PI * 2f;
}
