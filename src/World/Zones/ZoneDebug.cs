using System.Numerics;
using System.Text;

namespace Cross_platform.Sim.World.Zones;

/// <summary>World → heightmap + grid for headless verification. No rendering dependency — terrain is
/// sampled through the same raycasts the sim uses, so what this prints is what players walk on.</summary>
public static class ZoneDebug {
    /// <summary>Terrain-only height grid over the zone footprint at <paramref name="step"/> spacing.</summary>
    public static (float[,] Height, SurfaceType[,] Surface) Sample(WorldDef def, CollisionWorld world, float step) {
        // Ceiling rounds a partial last cell up, so a 9 m span at step 2 gives 5 columns.
        int nx = (int)MathF.Ceiling((def.Max.X - def.Min.X) / step);
        int nz = (int)MathF.Ceiling((def.Max.Y - def.Min.Y) / step);
        var h = new float[nx, nz];
        var s = new SurfaceType[nx, nz];
        // The ray starts one metre above the world's top and runs two metres past its full height,
        // so every surface in the bounds is crossed.
        float y0 = world.BoundsMax.Y + 1f, len = world.BoundsMax.Y - world.BoundsMin.Y + 2f;
        for (int j = 0; j < nz; j++) {
            for (int i = 0; i < nx; i++) {
                // Samples are taken at cell centres, e.g. step 2 gives x = Min.X + 1, 3, 5, and so
                // on.
                float x = def.Min.X + (i + 0.5f) * step, z = def.Min.Y + (j + 0.5f) * step;
                // A miss leaves the cell at height 0 with the default surface, which prints as the
                // lowest height band.
                if (!world.RayCast(new Vector3(x, y0, z), -Vector3.UnitY, len, out var hit)) continue;
                h[i, j] = hit.Point.Y;
                s[i, j] = world.SurfaceOf(hit.Triangle);
            }
        }
        return (h, s);
    }

    /// <summary>Top-down ASCII map (rows = −Z … +Z, north up).
    /// Terrain: . , ; * ^ by height band, ~ water, : sand, + dirt, = plank, # paving/road.
    /// Below:   T tree/pillar, B box prop, N npc spawn, M mob spawn, @ player.</summary>
    public static string Ascii(WorldDef def, CollisionWorld terrainOnly, float step = 2f) {
        var (h, s) = Sample(def, terrainOnly, step);
        int nx = h.GetLength(0), nz = h.GetLength(1);
        // The grid is indexed [row, column] = [z, x], the transpose of the sampled arrays, so each
        // row prints as one line.
        var grid = new char[nz, nx];
        for (int j = 0; j < nz; j++)
            for (int i = 0; i < nx; i++) {
                float y = h[i, j];
                grid[j, i] = s[i, j] switch {
                    SurfaceType.Water => '~',
                    SurfaceType.Sand => ':',
                    SurfaceType.Dirt => '+',
                    SurfaceType.WoodFloor => '=',
                    SurfaceType.Stone => '#',
                    _ => y < 1.5f ? '.' : y < 4.5f ? ',' : y < 7.5f ? ';' : y < 10.5f ? '*' : '^',
                };
            }
        void Put(Vector3 p, char c) {
            // Truncation toward zero folds a point just below Min into cell 0, while points
            // further out are dropped by the bounds check.
            int i = (int)((p.X - def.Min.X) / step), j = (int)((p.Z - def.Min.Y) / step);
            if (i >= 0 && j >= 0 && i < nx && j < nz) grid[j, i] = c;
        }
        // Markers are placed in order, so a spawn overwrites a prop in the same cell and the
        // player marker overwrites both.
        foreach (var p in def.Props) {
            if (p.Collider == ColliderShape.Cylinder) Put(p.Position, 'T');
            else if (p.Collider == ColliderShape.Box) Put(p.Position, 'B');
        }
        foreach (var sp in def.Spawns) Put(sp.Position, sp.Kind.StartsWith("npc_", StringComparison.Ordinal) ? 'N' : 'M');
        Put(def.PlayerSpawn, '@');

        // Each row holds nx characters plus a newline.
        var sb = new StringBuilder((nx + 1) * nz);
        for (int j = 0; j < nz; j++) {
            for (int i = 0; i < nx; i++) sb.Append(grid[j, i]);
            sb.Append('\n');
        }
        return sb.ToString();
    }
}
