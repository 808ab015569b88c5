using System;
using System.Numerics;

namespace Cross_platform.Sim.World;

/// <summary>
/// Collision queries against a triangle soup: ray casts, sphere sweeps and
/// capsule overlaps. A uniform XZ grid serves as the broad phase, and the
/// queries reuse one scratch index buffer instead of allocating per call.
/// </summary>
public sealed class CollisionWorld
{
    /// <summary>
    /// Parallel per-triangle arrays indexed by triangle number; every array has length n, and
    /// hit.Triangle indexes into all of them.
    /// </summary>
    private readonly Vector3[] _a, _b, _c, _normal;
    private readonly SurfaceType[] _surface;          // surface type per tri
    /// <summary>
    /// A triangle counts as gathered for the current query when its entry equals _stamp, so a
    /// triangle listed in several cells is returned once without clearing the array per query.
    /// </summary>
    private readonly int[] _triStamp;          // mark-and-test dedupe per query
    private int _stamp;
    public const float CellSize = 2f;          // broad-phase grid, metres
    private readonly float _minX, _minZ;
    private readonly int _cellsX, _cellsZ;
    private readonly int[][] _cells;           // compact per-cell triangle indices

    public int TriangleCount => _a.Length;
    public Vector3 BoundsMin { get; }
    public Vector3 BoundsMax { get; }

    /// <summary>Build from the map's mesh triangles.</summary>
    public CollisionWorld(MeshMapData map) : this(Triangles(map)) { }

    public CollisionWorld(System.Collections.Generic.IReadOnlyList<
        (Vector3 A, Vector3 B, Vector3 C, SurfaceType Surface)> tris)
    {
        int n = tris.Count;
        _a = new Vector3[n]; _b = new Vector3[n]; _c = new Vector3[n];
        _normal = new Vector3[n];
        _surface = new SurfaceType[n];
        _triStamp = new int[n];

        // Start from extreme values so the first vertex sets both bounds.
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        for (int i = 0; i < n; i++)
        {
            var (a, b, c, s) = tris[i];
            _a[i] = a; _b[i] = b; _c[i] = c; _surface[i] = s;
            _normal[i] = Geometry.FaceNormal(in a, in b, in c);
            min = Vector3.Min(min, Vector3.Min(a, Vector3.Min(b, c)));
            max = Vector3.Max(max, Vector3.Max(a, Vector3.Max(b, c)));
        }
        // An empty soup keeps the sentinels (MaxValue/MinValue), which would give a huge or
        // negative grid; a unit box keeps the grid at a small fixed size.
        if (n == 0) { min = Vector3.Zero; max = Vector3.One; }
        BoundsMin = min; BoundsMax = max;

        // Uniform XZ grid; each triangle indexes every cell its AABB touches.
        _minX = min.X - CellSize; _minZ = min.Z - CellSize;
        // One cell of padding below min and the extra +1 above leave a margin around the mesh.
        // Example: X from 0 to 10 gives _minX = -2, ceil(12/2)+1 = 7 cells covering -2..12.
        _cellsX = Math.Max(1, (int)MathF.Ceiling((max.X - _minX) / CellSize) + 1);
        _cellsZ = Math.Max(1, (int)MathF.Ceiling((max.Z - _minZ) / CellSize) + 1);
        // Entries stay null for cells no triangle touches; they become shared empty arrays below.
        var lists = new System.Collections.Generic.List<int>[_cellsX * _cellsZ];
        for (int i = 0; i < n; i++)
        {
            float minx = MathF.Min(_a[i].X, MathF.Min(_b[i].X, _c[i].X));
            float maxx = MathF.Max(_a[i].X, MathF.Max(_b[i].X, _c[i].X));
            float minz = MathF.Min(_a[i].Z, MathF.Min(_b[i].Z, _c[i].Z));
            float maxz = MathF.Max(_a[i].Z, MathF.Max(_b[i].Z, _c[i].Z));
            CellRange(minx, minz, maxx, maxz, out int cx0, out int cz0, out int cx1, out int cz1);
            for (int cz = cz0; cz <= cz1; cz++)
                for (int cx = cx0; cx <= cx1; cx++)
                    (lists[cz * _cellsX + cx] ??= new()).Add(i);
        }
        // Jagged int arrays replace the lists so queries scan plain arrays and no cell is ever
        // null.
        _cells = new int[lists.Length][];
        for (int i = 0; i < lists.Length; i++) _cells[i] = lists[i]?.ToArray() ?? Array.Empty<int>();
    }

    /// <summary>Triangle soup with per-triangle surface property taken from
    /// the chunks' index ranges. Degenerate triangles are skipped.</summary>
    public static System.Collections.Generic.List<
        (Vector3, Vector3, Vector3, SurfaceType)> Triangles(MeshMapData map)
    {
        var tris = new System.Collections.Generic.List<(Vector3, Vector3, Vector3, SurfaceType)>();
        foreach (var chunk in map.Chunks)
        {
            // Triangles not covered by any range keep the enum's zero value.
            var perTri = new SurfaceType[chunk.Indices.Length / 3];
            foreach (var r in chunk.Ranges)
            {
                // Ranges are in index units; dividing by 3 converts to triangle numbers. Example:
                // StartIndex 6, IndexCount 9 marks triangles 2, 3 and 4.
                int t0 = (int)(r.StartIndex / 3), t1 = (int)((r.StartIndex + r.IndexCount) / 3);
                // The perTri.Length bound ignores range entries that run past the chunk's indices.
                for (int t = t0; t < t1 && t < perTri.Length; t++) perTri[t] = r.SurfaceType;
            }
            // k + 2 bound drops a trailing partial triangle when the index count is not a multiple
            // of 3.
            for (int k = 0; k + 2 < chunk.Indices.Length; k += 3)
            {
                var a = chunk.Vertices[(int)chunk.Indices[k]].Position;
                var b = chunk.Vertices[(int)chunk.Indices[k + 1]].Position;
                var c = chunk.Vertices[(int)chunk.Indices[k + 2]].Position;
                // Near-zero cross product means near-zero area; such triangles have no usable face
                // normal. Skipped triangles shift the later indices, so triangle numbers are
                // positions in this list, not in the chunk.
                if (Vector3.Cross(b - a, c - a).LengthSquared() < 1e-10f) continue;
                tris.Add((a, b, c, perTri[k / 3]));
            }
        }
        return tris;
    }

    /// <summary>Surface property of a triangle (by index into the query hit).</summary>
    public SurfaceType SurfaceOf(int triangle) =>
        triangle >= 0 && triangle < _surface.Length ? _surface[triangle] : SurfaceType.Default;

    /// <summary>
    /// Queries outside the grid clamp to the border cells rather than failing, so an out-of-range
    /// box still scans the edge cells.
    /// </summary>
    private void CellRange(float minX, float minZ, float maxX, float maxZ,
        out int x0, out int z0, out int x1, out int z1)
    {
        x0 = Math.Clamp((int)MathF.Floor((minX - _minX) / CellSize), 0, _cellsX - 1);
        z0 = Math.Clamp((int)MathF.Floor((minZ - _minZ) / CellSize), 0, _cellsZ - 1);
        x1 = Math.Clamp((int)MathF.Floor((maxX - _minX) / CellSize), 0, _cellsX - 1);
        z1 = Math.Clamp((int)MathF.Floor((maxZ - _minZ) / CellSize), 0, _cellsZ - 1);
    }

    /// <summary>Gathers unique triangle indices overlapping the XZ AABB.</summary>
    private void Gather(float minX, float minZ, float maxX, float maxZ, System.Collections.Generic.List<int> into)
    {
        into.Clear();
        // When the counter would reach int.MaxValue the stamps are wiped and restart at 1, because
        // 0 is the cleared value and must never match.
        if (++_stamp == int.MaxValue) { Array.Clear(_triStamp); _stamp = 1; }
        CellRange(minX, minZ, maxX, maxZ, out int x0, out int z0, out int x1, out int z1);
        for (int cz = z0; cz <= z1; cz++)
            for (int cx = x0; cx <= x1; cx++)
            {
                int[] cell = _cells[cz * _cellsX + cx];
                for (int i = 0; i < cell.Length; i++)
                {
                    int t = cell[i];
                    if (_triStamp[t] != _stamp) { _triStamp[t] = _stamp; into.Add(t); }
                }
            }
    }

    /// <summary>Closest-hit ray cast. dir must be normalised; maxDist bounds it.
    /// If <paramref name="ignoreAboveY"/> is set, triangles entirely above
    /// that Y are skipped.</summary>
    public bool RayCast(Vector3 origin, Vector3 dir, float maxDist, out RayHit hit,
        float? ignoreAboveY = null)
    {
        // Distance starts at MaxValue so the first valid hit always wins the t < hit.Distance
        // test.
        hit = new RayHit { Distance = float.MaxValue };
        var end = origin + dir * maxDist;
        // The broad phase uses only the XZ extent of the segment; Y is not culled here.
        Gather(MathF.Min(origin.X, end.X), MathF.Min(origin.Z, end.Z),
            MathF.Max(origin.X, end.X), MathF.Max(origin.Z, end.Z), _scratch);
        bool found = false;
        foreach (int i in _scratch)
        {
            // A triangle is skipped only if its lowest vertex is above the cutoff; a triangle
            // straddling it is still tested.
            if (ignoreAboveY is float fy &&
                MathF.Min(_a[i].Y, MathF.Min(_b[i].Y, _c[i].Y)) > fy)
                continue;
            if (Geometry.RayTriangle(in origin, in dir, in _a[i], in _b[i], in _c[i], out float t)
                && t <= maxDist && t < hit.Distance)
            {
                hit.Distance = t; hit.Triangle = i; found = true;
            }
        }
        if (found)
        {
            hit.Point = origin + dir * hit.Distance;
            var n = _normal[hit.Triangle];
            // The stored normal is flipped when needed so it points against the ray, letting back
            // faces report a usable normal.
            hit.Normal = Vector3.Dot(n, dir) <= 0f ? n : -n;  // face the ray
        }
        return found;
    }

    /// <summary>True when nothing blocks the segment a-&gt;b.</summary>
    public bool SegmentClear(Vector3 a, Vector3 b, float? ignoreAboveY = null)
    {
        var d = b - a; float len = d.Length();
        // Shorter segments count as clear, which also avoids dividing by a near-zero length.
        if (len < 1e-5f) return true;
        return !RayCast(a, d / len, len, out _, ignoreAboveY);
    }

    /// <summary>Earliest hit of a sphere sweep. dir must be normalised.</summary>
    public bool SphereCast(Vector3 center, float radius, Vector3 dir, float maxDist,
        out SweepHit hit)
    {
        hit = new SweepHit { Distance = float.MaxValue };
        var end = center + dir * maxDist;
        // The XZ box is widened by the radius on every side so triangles the sphere grazes are
        // gathered.
        Gather(MathF.Min(center.X, end.X) - radius, MathF.Min(center.Z, end.Z) - radius,
            MathF.Max(center.X, end.X) + radius, MathF.Max(center.Z, end.Z) + radius, _scratch);
        bool found = false;
        foreach (int i in _scratch)
        {
            if (Geometry.SphereSweepTriangle(in center, radius, in dir, maxDist,
                    in _a[i], in _b[i], in _c[i], out float t, out var n)
                && t < hit.Distance)
            { hit.Distance = t; hit.Normal = n; hit.Triangle = i; found = true; }
        }
        return found;
    }

    /// <summary>All triangles intersecting a capsule (p-&gt;q axis segment,
    /// radius). Contacts are filled in deterministic triangle order.</summary>
    public int OverlapCapsule(Vector3 p, Vector3 q, float radius,
        System.Collections.Generic.List<Contact> contacts)
    {
        contacts.Clear();
        Gather(MathF.Min(p.X, q.X) - radius, MathF.Min(p.Z, q.Z) - radius,
            MathF.Max(p.X, q.X) + radius, MathF.Max(p.Z, q.Z) + radius, _scratch);
        // Y cull first: cheap rejection of triangles above/below the capsule.
        float capY0 = MathF.Min(p.Y, q.Y) - radius, capY1 = MathF.Max(p.Y, q.Y) + radius;
        float r2 = radius * radius;
        foreach (int i in _scratch)
        {
            // Triangles entirely below or above the capsule's vertical extent are rejected before
            // the exact distance test.
            if (MathF.Max(_a[i].Y, MathF.Max(_b[i].Y, _c[i].Y)) < capY0) continue;
            if (MathF.Min(_a[i].Y, MathF.Min(_b[i].Y, _c[i].Y)) > capY1) continue;
            float d2 = Geometry.ClosestPointsSegmentTriangle(in p, in q,
                in _a[i], in _b[i], in _c[i], out var cp, out var cq);
            // Touching exactly at the radius is not a contact; Depth is therefore always above
            // zero.
            if (d2 >= r2) continue;
            float d = MathF.Sqrt(d2);
            // Direction from triangle to the axis. Exactly zero means the
            // axis crosses the triangle; use its consistently oriented normal.
            var n = d > 1e-5f ? (cp - cq) / d
                : Geometry.FaceNormalToward(in _a[i], in _b[i], in _c[i], (p + q) * 0.5f);
            contacts.Add(new Contact { Normal = n, Depth = radius - d, Triangle = i });
        }
        return contacts.Count;
    }

    /// <summary>Downward probe helper: Y of the first surface below (x,z),
    /// searching at most <paramref name="maxDrop"/> down from
    /// <paramref name="fromY"/>. Returns false over a void.</summary>
    public bool GroundBelow(float x, float z, float fromY, float maxDrop,
        out float groundY, out Vector3 normal, float? ignoreAboveY = null)
    {
        var origin = new Vector3(x, fromY, z);
        if (RayCast(origin, -Vector3.UnitY, maxDrop, out var hit, ignoreAboveY))
        { groundY = hit.Point.Y; normal = hit.Normal; return true; }
        // On a miss the outputs still get defined values: height 0 and an up normal.
        groundY = 0f; normal = Vector3.UnitY; return false;
    }

    /// <summary>XZ-only surface sample. It starts above the map's tallest
    /// collider, so it reports the topmost surface at (x,z). Empty space
    /// reports <paramref name="fallback"/>.</summary>
    public float TopHeightAt(float x, float z, float fallback = 0f) =>
        GroundBelow(
            x, z,
            BoundsMax.Y + 1f,
            BoundsMax.Y - BoundsMin.Y + 2f,
            out float groundY,
            out _) ? groundY : fallback;

    private readonly System.Collections.Generic.List<int> _scratch = new(256);
}
