namespace Cross_platform.Sim.World.Zones;

/// <summary>Seeded value noise for terrain — no libnoise dependency, and the lattice hash is
/// stable across .NET versions (unlike System.Random). Bumping a seed gives an unrelated map.</summary>
public static class ZoneNoise {
    // Integer hash of a lattice point.
    private static uint Hash(int x, int y, uint seed) {
        unchecked {
            // unchecked makes the multiplications wrap, so the same lattice point always hashes
            // the same way.
            int h = (int)seed * 0x27D4EB2D ^ x * unchecked((int)0x85EBCA6B) ^ y * unchecked((int)0xC2B2AE35);
            h = (h ^ (h >>> 15)) * 0x2C1B3C6D;
            h = (h ^ (h >>> 12)) * 0x297A2D39;
            h = (h ^ (h >>> 15));
            return (uint)h;
        }
    }

    /// <summary>
    /// The top 24 bits are scaled to [0, 2) and shifted, so lattice values fall in [-1, 1).
    /// </summary>
    private static float Lattice(int x, int y, uint seed) => (Hash(x, y, seed) >> 8) * (1f / (1u << 23)) - 1f;

    /// <summary>One octave, smooth-stepped bilinear. Continuous ⇒ no cliffs the mover can't climb.</summary>
    public static float Value(float x, float y, uint seed) {
        // Floor rather than a cast keeps negative coordinates on the correct lattice cell, e.g.
        // -0.3 floors to -1 and fx = 0.7.
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float fx = x - x0, fy = y - y0;
        // The quintic has zero first and second derivatives at 0 and 1, so cell borders show no
        // crease.
        float sx = fx * fx * fx * (fx * (fx * 6 - 15) + 10);   // quintic ease
        float sy = fy * fy * fy * (fy * (fy * 6 - 15) + 10);
        float a = Lattice(x0, y0, seed), b = Lattice(x0 + 1, y0, seed);
        float c = Lattice(x0, y0 + 1, seed), d = Lattice(x0 + 1, y0 + 1, seed);
        float ab = a + (b - a) * sx, cd = c + (d - c) * sx;
        return ab + (cd - ab) * sy;
    }

    /// <summary>Fractal sum in [-1,1]. <paramref name="wavelength"/> is the lowest-frequency
    /// feature in world units; each octave halves it and the amplitude.</summary>
    public static float Fbm(float x, float y, float wavelength, int octaves, uint seed) {
        // norm adds up the amplitudes, so with 3 octaves the sum is divided by 1.75 and stays
        // within [-1, 1]; zero octaves divides 0 by 0.
        float freq = 1f / wavelength, amp = 1f, sum = 0, norm = 0;
        for (int i = 0; i < octaves; i++) {
            // Each octave uses its own seed offset, so the octaves are not scaled copies of one
            // another.
            sum += Value(x * freq, y * freq, seed + (uint)(i * 1013)) * amp;
            norm += amp;
            amp *= 0.5f;
            freq *= 2f;
        }
        return sum / norm;
    }
}
