using System.Numerics;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Movement;

/// <summary>
/// Grid shortest-path over walkable ground, then a line-of-sight shortcut pass.
/// Walks an XZ grid with 8-directional A* and shortcuts the coarse cell chain with
/// <see cref="Clear"/> probes.
/// </summary>
public static class PathFinder {
    /// <summary>Grid resolution in metres.</summary>
    public const float Cell = 0.5f;
    /// <summary>Largest walkable height change between neighbouring ground samples.</summary>
    private const float MaxRise = 0.42f;

    /// <summary>
    /// Waypoints from <paramref name="from"/> toward <paramref name="to"/>. When the goal is not reached
    /// the path ends at the explored cell nearest to it; null when no cell closer than the start was found.
    /// </summary>
    public static List<Vector3>? Find(CollisionWorld world, MoverTuning t, Vector3 from, Vector3 to, int maxExpansions = 4000) {
        var start = KeyOf(from);
        var goal = KeyOf(to);
        var ground = new Dictionary<(int, int), float>();
        var gaps = new Dictionary<(int, int), bool>();
        // The start cell takes the caller's height rather than a probe, so a start standing on a
        // prop still expands.
        ground[start] = from.Y;

        // A goal off the ground, or inside a small enclosed pocket without the start, is moved to the nearest standable cell.
        var (gx, gz) = Center(goal);
        HashSet<(int, int)>? pocket = null;
        bool goalStandable = WalkableGround(gx, gz, to.Y, world, t, out float goalY);
        if (goalStandable) pocket = Pocket(goal, goalY, world, t, ground, gaps);
        // A goal pocket of 150 cells or fewer counts as enclosed, and the goal moves to a
        // standable cell outside it, unless the start lies in the same pocket.
        if (!goalStandable || (pocket != null && !pocket.Contains(start))) {
            if (NearestStandable(goal, to.Y, world, t, pocket, out var alt, out float altY)) {
                goal = alt;
                var (ax, az) = Center(alt);
                to = new Vector3(ax, altY, az);
            }
        }
        // This returns before the search, so no walkability check is made between from and to.
        if (start == goal) return new List<Vector3> { to };

        var came = new Dictionary<(int, int), (int, int)>();
        var cost = new Dictionary<(int, int), float> { [start] = 0f };
        var open = new PriorityQueue<(int, int), float>();
        open.Enqueue(start, H(start, goal));
        var best = start;
        float bestH = H(start, goal);
        int expansions = 0;
        while (open.Count > 0 && expansions++ < maxExpansions) {
            var cur = open.Dequeue();
            // The entry is not marked closed: a cell queued twice is dequeued twice, and each copy
            // counts as an expansion.
            if (cur == goal) { best = cur; break; }
            float curY = ground[cur];
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++) {
                    if (dx == 0 && dz == 0) continue;
                    var n = (cur.Item1 + dx, cur.Item2 + dz);
                    if (!Walkable(n, curY, world, t, ground, out _)) continue;
                    // No corner cutting: both orthogonal neighbours of a diagonal move must be walkable.
                    if (dx != 0 && dz != 0
                        && !(Walkable((cur.Item1 + dx, cur.Item2), curY, world, t, ground, out _)
                             && Walkable((cur.Item1, cur.Item2 + dz), curY, world, t, ground, out _))) continue;
                    if (!GapFree(cur, n, curY, world, t, gaps)) continue;
                    float g = cost[cur] + (dx != 0 && dz != 0 ? 1.4142f : 1f);
                    // Only a strictly cheaper route replaces a cell's recorded predecessor.
                    if (cost.TryGetValue(n, out float old) && old <= g) continue;
                    cost[n] = g;
                    came[n] = cur;
                    float h = H(n, goal);
                    open.Enqueue(n, g + h);
                    // The cell nearest the goal by heuristic is tracked, so a search that runs out
                    // of expansions still returns a partial path.
                    if (h < bestH) {
                        bestH = h;
                        best = n;
                    }
                }
        }
        if (best == start) return null;

        var cells = new List<Vector3>();
        // Each cell except the start has a came entry, so this walk ends at start and the start
        // cell is left out.
        for (var c = best; c != start; c = came[c]) {
            var (cx, cz) = Center(c);
            cells.Add(new Vector3(cx, ground[c], cz));
        }
        cells.Reverse();
        // The exact goal point replaces the last cell centre only when the goal was reached and a
        // straight walk to it is clear.
        if (best == goal && Clear(cells[^1], to, world, t)) cells[^1] = to;
        return Smooth(from, cells, world, t);
    }

    /// <summary>
    /// 4-connected flood of cells reachable from <paramref name="c"/>. Returns null once it grows past
    /// a small bound, i.e. the cell is part of open ground rather than an enclosed pocket.
    /// </summary>
    private static HashSet<(int, int)>? Pocket((int X, int Z) c, float y, CollisionWorld world, MoverTuning t,
                              Dictionary<(int, int), float> ground, Dictionary<(int, int), bool> gaps) {
        var seen = new HashSet<(int, int)> { c };
        var q = new Queue<((int, int) Key, float Surface)>();
        q.Enqueue((c, y));
        const int bail = 150;
        while (q.Count > 0) {
            // Exceeding the bound returns null, meaning open ground, and stops the flood early.
            if (seen.Count > bail) return null;
            var (cur, curY) = q.Dequeue();
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++) {
                    // Neighbours count only if exactly one of dx and dz is nonzero.
                    if ((dx == 0) == (dz == 0)) continue;   // 4-connected only
                    var n = (cur.Item1 + dx, cur.Item2 + dz);
                    if (seen.Contains(n) || !Walkable(n, curY, world, t, ground, out float ny)) continue;
                    if (!GapFree(cur, n, curY, world, t, gaps)) continue;
                    seen.Add(n);
                    q.Enqueue((n, ny));
                }
        }
        return seen;
    }

    /// <summary>
    /// Nearest standable cell around <paramref name="c"/>, probed near <paramref name="nearY"/>, ring by ring
    /// out to 8 cells, skipping cells in <paramref name="exclude"/>.
    /// </summary>
    private static bool NearestStandable((int X, int Z) c, float nearY, CollisionWorld world, MoverTuning t, HashSet<(int, int)>? exclude, out (int X, int Z) found, out float y) {
        const int rings = 8;
        for (int ring = 1; ring <= rings; ring++) {
            float best = float.MaxValue;
            found = default;
            y = 0;
            for (int dx = -ring; dx <= ring; dx++)
                for (int dz = -ring; dz <= ring; dz++) {
                    // Only the cells on the ring's edge are visited; inner rings were already
                    // searched.
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                    float dist = dx * dx + dz * dz;
                    // Within one ring the closest cell by Euclidean distance wins, and cells at
                    // least as far are skipped without probing.
                    if (dist >= best) continue;
                    var k = (c.X + dx, c.Z + dz);
                    if (exclude?.Contains(k) == true) continue;
                    var (x, z) = Center(k);
                    if (WalkableGround(x, z, nearY, world, t, out float gy)) {
                        best = dist;
                        found = k;
                        y = gy;
                    }
                }
            if (best < float.MaxValue) return true;
        }
        found = default;
        y = 0;
        return false;
    }

    private static (int X, int Z) KeyOf(Vector3 p)
        => ((int)MathF.Floor(p.X / Cell), (int)MathF.Floor(p.Z / Cell));

    private static (float X, float Z) Center((int X, int Z) c)
        => ((c.X + 0.5f) * Cell, (c.Z + 0.5f) * Cell);

    /// <summary>Octile distance heuristic in cells.</summary>
    private static float H((int X, int Z) a, (int X, int Z) b) {
        int dx = Math.Abs(a.X - b.X), dz = Math.Abs(a.Z - b.Z);
        // Octile distance: the √2 − 1 factor prices diagonal moves, e.g. (3, 1) gives 3.41.
        return Math.Max(dx, dz) + 0.4142f * Math.Min(dx, dz);
    }

    /// <summary>Cell has standable ground (cached per cell) within <see cref="MaxRise"/> of <paramref name="fromY"/>.</summary>
    private static bool Walkable((int X, int Z) c, float fromY, CollisionWorld world, MoverTuning t, Dictionary<(int, int), float> cache, out float y) {
        if (!cache.TryGetValue(c, out y)) {
            var (x, z) = Center(c);
            y = WalkableGround(x, z, fromY, world, t, out float gy) ? gy : float.NaN;
            // Missing ground is cached as NaN. The cache keeps the first height found, even though
            // later checks may come from different heights.
            cache[c] = y;
        }
        return !float.IsNaN(y) && MathF.Abs(y - fromY) <= MaxRise;
    }

    /// <summary>The point midway between two neighbouring cells is standable too (cached per midpoint).</summary>
    private static bool GapFree((int X, int Z) a, (int X, int Z) b, float y, CollisionWorld world, MoverTuning t, Dictionary<(int, int), bool> cache) {
        // The summed key identifies the midpoint between the two cells; e.g. cells 2 and 3 give 5,
        // and (5 + 1) * 0.5 * 0.5 = 1.5 m is their shared edge.
        var key = (a.X + b.X, a.Z + b.Z);
        if (!cache.TryGetValue(key, out bool free)) {
            float x = (key.Item1 + 1) * 0.5f * Cell;
            float z = (key.Item2 + 1) * 0.5f * Cell;
            free = WalkableGround(x, z, y, world, t, out _);
            cache[key] = free;
        }
        return free;
    }

    /// <summary>Walkable-slope ground below (x, z) near <paramref name="nearY"/> with room for the capsule.</summary>
    private static bool WalkableGround(float x, float z, float nearY, CollisionWorld world, MoverTuning t, out float groundY) {
        // The probe starts above nearY by MaxRise plus 0.5 m and reaches 3 m down, so ground far
        // below or above is not found.
        if (!world.GroundBelow(x, z, nearY + MaxRise + 0.5f, 3f, out groundY, out var normal)) return false;
        // The capsule is checked 5 cm above the ground, with a slight shrink, so the floor itself
        // does not count as an overlap.
        return normal.Y >= t.WalkableCos && KinematicMover.IsFree(new Vector3(x, groundY + 0.05f, z), t, world);
    }

    /// <summary>Straight walk from <paramref name="a"/> to <paramref name="b"/> in half-cell samples stays on
    /// walkable ground with no rise above <see cref="MaxRise"/> between samples.</summary>
    private static bool Clear(Vector3 a, Vector3 b, CollisionWorld world, MoverTuning t) {
        var d = new Vector2(b.X - a.X, b.Z - a.Z);
        // Samples are spaced at most a quarter metre apart, with at least one sample.
        int steps = Math.Max(1, (int)MathF.Ceiling(d.Length() / (Cell * 0.5f)));
        float y = a.Y;
        for (int i = 1; i <= steps; i++) {
            float f = (float)i / steps;
            if (!WalkableGround(a.X + d.X * f, a.Z + d.Y * f, y, world, t, out float gy) || MathF.Abs(gy - y) > MaxRise) return false;
            y = gy;
        }
        return true;
    }

    /// <summary>Greedy shortcut: from the current point jump to the furthest cell that is <see cref="Clear"/>.</summary>
    private static List<Vector3> Smooth(Vector3 from, List<Vector3> cells, CollisionWorld world, MoverTuning t) {
        var result = new List<Vector3>();
        var cur = from;
        int i = 0;
        while (i < cells.Count) {
            int next = i;
            // Cells are tried from the furthest back toward the nearest. If none is clear, the
            // next cell is added anyway, so progress is always made.
            for (int j = cells.Count - 1; j > i; j--) {
                if (Clear(cur, cells[j], world, t)) {
                    next = j;
                    break;
                }
            }
            result.Add(cells[next]);
            cur = cells[next];
            i = next + 1;
        }
        return result;
    }
}
