/*
 * Static helpers for closest-point, segment, ray and moving-sphere queries against triangles and
 * segments, keeping no state between calls. ClosestPointsSegmentTriangle first tries
 * SegmentTriangle, which is built on RayTriangle, then projects both segment ends with
 * ClosestPointOnTriangle and compares against the three edges. SphereSweepTriangle checks for
 * overlap at the start, then sweeps against the face plane, and otherwise falls back to EdgeSweep
 * and VertexSweep, which share a running earliest time, normal and hit flag passed by reference.
 */
namespace Cross_platform.Sim.World;

using System;
using System.Numerics;

/// <summary>Shared primitives: closest points, segment sweeps and swept-sphere tests. No allocations.</summary>
public static class Geometry
{
    /// <summary>
    /// Squared lengths and the parallel-segment and edge denominators below this count as zero,
    /// which sends degenerate input down fallback paths.
    /// </summary>
    public const float Epsilon = 1e-6f;

    /// <summary>Closest point on triangle (a,b,c) to p (Ericson).</summary>
    public static Vector3 ClosestPointOnTriangle(in Vector3 p, in Vector3 a, in Vector3 b, in Vector3 c)
    {
        // The signs of d1 to d6 place p in a vertex, edge or face Voronoi region, which are tested
        // in the order a, b, ab, c, ac, bc, then the interior.
        var ab = b - a; var ac = c - a; var ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        if (d1 <= 0 && d2 <= 0) return a;
        var bp = p - b;
        float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return b;
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
        var cp = p - c;
        float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return c;
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
        float va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
        // Interior case: va, vb and vc are scaled barycentric weights, and dividing by their sum
        // projects p onto the plane.
        float denom = 1f / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }

    /// <summary>Closest points between segments P1Q1 and P2Q2. Returns both closest points.</summary>
    public static void ClosestPointsSegmentSegment(in Vector3 p1, in Vector3 q1, in Vector3 p2, in Vector3 q2,
        out Vector3 c1, out Vector3 c2)
    {
        // s and t are parameters along the first and second segment, and a and e are their squared
        // lengths, so a zero-length segment reduces the query to point-segment or point-point.
        var d1 = q1 - p1; var d2 = q2 - p2; var r = p1 - p2;
        float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
        if (a <= Epsilon && e <= Epsilon) { c1 = p1; c2 = p2; return; }
        float s, t;
        if (a <= Epsilon) { s = 0; t = Math.Clamp(f / e, 0f, 1f); }
        else
        {
            float c = Vector3.Dot(d1, r);
            if (e <= Epsilon) { t = 0; s = Math.Clamp(-c / a, 0f, 1f); }
            else
            {
                float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                // Parallel segments give denom 0, where any s is valid, so s=0 is chosen and t is
                // derived from it.
                s = denom != 0 ? Math.Clamp((b * f - c * e) / denom, 0f, 1f) : 0f;
                t = (b * s + f) / e;
                // A t outside [0,1] is clamped and s is recomputed for that endpoint. Example:
                // (0,0,0)-(2,0,0) against (1,1,0)-(1,3,0) gives s=0.5 and t=-0.5, so t becomes 0
                // and the points are (1,0,0) and (1,1,0).
                if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0f, 1f); }
                else if (t > 1) { t = 1; s = Math.Clamp(( b - c) / a, 0f, 1f); }
            }
        }
        c1 = p1 + d1 * s; c2 = p2 + d2 * t;
    }

    /// <summary>Closest points between segment PQ and triangle (a,b,c). Edge-edge and point-face cases.</summary>
    public static float ClosestPointsSegmentTriangle(in Vector3 p, in Vector3 q, in Vector3 a, in Vector3 b, in Vector3 c,
        out Vector3 onSegment, out Vector3 onTriangle)
    {
        // A crossing segment returns 0 with both outputs at the crossing, where td is a fraction
        // of q-p. Example: (0,1,0)-(0,-1,0) through a triangle around the origin in y=0 gives
        // td=0.5.
        if (SegmentTriangle(in p, in q, in a, in b, in c, out var td))
        { onSegment = onTriangle = p + (q - p) * td; return 0f; }
        // Otherwise the result is the smallest of two endpoint-to-face and three segment-to-edge
        // squared distances.
        Vector3 bestS = p, bestT = ClosestPointOnTriangle(in p, in a, in b, in c);
        float best = Vector3.DistanceSquared(bestS, bestT);
        var end2T = ClosestPointOnTriangle(in q, in a, in b, in c);
        float d = Vector3.DistanceSquared(q, end2T);
        if (d < best) { best = d; bestS = q; bestT = end2T; }
        // edge-edge
        ClosestSegmentEdge(in p, in q, in a, in b, ref best, ref bestS, ref bestT);
        ClosestSegmentEdge(in p, in q, in b, in c, ref best, ref bestS, ref bestT);
        ClosestSegmentEdge(in p, in q, in c, in a, ref best, ref bestS, ref bestT);
        onSegment = bestS; onTriangle = bestT;
        return best;
    }

    /// <summary>Ray/segment vs triangle intersection via Moller-Trumbore. t is the distance along (p, q).</summary>
    public static bool SegmentTriangle(in Vector3 p, in Vector3 q, in Vector3 a, in Vector3 b, in Vector3 c, out float t)
    {
        var d = q - p;
        if (RayTriangle(in p, in d, in a, in b, in c, out t) && t <= 1f) return true;
        t = 0; return false;
    }

    /// <summary>
    /// Only the magnitude of det is checked, so either winding hits. The returned t is in multiples
    /// of dir and must be non-negative.
    /// </summary>
    public static bool RayTriangle(in Vector3 origin, in Vector3 dir, in Vector3 a, in Vector3 b, in Vector3 c, out float t)
    {
        t = 0f;
        var e1 = b - a; var e2 = c - a;
        var p = Vector3.Cross(dir, e2);
        float det = Vector3.Dot(e1, p);
        if (MathF.Abs(det) < 1e-12f) return false;
        float inv = 1f / det;
        var s = origin - a;
        float u = Vector3.Dot(s, p) * inv;
        if (u < 0 || u > 1) return false;
        var q = Vector3.Cross(s, e1);
        float v = Vector3.Dot(dir, q) * inv;
        if (v < 0 || u + v > 1) return false;
        t = Vector3.Dot(e2, q) * inv;
        return t >= 0;
    }

    /// <summary>Swept sphere (center -> center + dir*t, maxDist) against a single triangle. Hits the face,
    /// then 3 edges, then 3 vertices (edge expressed as sweeping a point). Returns the earliest hit.</summary>
    public static bool SphereSweepTriangle(in Vector3 c0, float r, in Vector3 dir, float maxDist,
        in Vector3 a, in Vector3 b, in Vector3 c, out float t, out Vector3 normal)
    {
        t = float.MaxValue; normal = Vector3.UnitY;
        var closest = ClosestPointOnTriangle(in c0, in a, in b, in c);
        float d0 = Vector3.DistanceSquared(c0, closest);
        // Overlap at the start reports t=0, with the normal pointing from the nearest triangle
        // point to the center, or the face normal when the center lies on the triangle.
        if (d0 <= r * r) { t = 0f; float dist = MathF.Sqrt(d0); normal = dist > Epsilon ? (c0 - closest) / dist : FaceNormalToward(in a, in b, in c, in c0); return true; }
        bool hit = false;
        // Face sweep: plane offset by r along the face normal.
        var n = FaceNormalToward(in a, in b, in c, in c0);
        float nd = Vector3.Dot(dir, n);
        if (nd < -1e-6f)
        {
            // tp is when the plane distance shrinks to r. Example: a triangle in y=0 with
            // c0=(0,5,0), r=1 and dir=(0,-1,0) gives tp=4 and contact point (0,0,0).
            float tp = (Vector3.Dot(c0 - a, n) - r) / -nd;
            if (tp >= 0 && tp <= maxDist)
            {
                // This is the sphere's touching point on the plane. If it lies outside the
                // triangle, the edges and vertices decide the hit.
                var p = c0 + dir * tp - n * r;
                if (PointInTriangle(in p, in a, in b, in c)) { t = tp; normal = n; hit = true; }
            }
        }
        // Edge and vertex sweeps — only if the face test didn't already win.
        if (!hit)
        {
            EdgeSweep(in c0, r, in dir, in a, in b, ref t, ref normal, ref hit);
            EdgeSweep(in c0, r, in dir, in b, in c, ref t, ref normal, ref hit);
            EdgeSweep(in c0, r, in dir, in c, in a, ref t, ref normal, ref hit);
        }
        // The edge and vertex sweeps ignore maxDist, so hits beyond it are dropped here.
        if (hit && t > maxDist) hit = false;
        return hit;
    }

    /// <summary>Swept-sphere vs segment: handles both the quadratic edge case and the point-vertex cases.</summary>
    static void EdgeSweep(in Vector3 c0, float r, in Vector3 dir, in Vector3 e0, in Vector3 e1,
        ref float bestT, ref Vector3 bestN, ref bool hit)
    {
        // The squared perpendicular distance from the moving center to the edge's infinite line,
        // scaled by qq, gives a quadratic in t with coefficients denom, nd (half) and n. Its
        // leading term qq - dd² takes dir as unit length.
        var e = e1 - e0;
        float qq = e.LengthSquared();
        if (qq < Epsilon) { VertexSweep(in c0, r, in dir, in e0, ref bestT, ref bestN, ref hit); return; }
        var m = c0 - e0;
        float md = Vector3.Dot(m, e);
        float dd = Vector3.Dot(dir, e);
        float denom = qq - dd * dd;
        float mm = Vector3.Dot(m, m) - r * r;
        float nd = qq * Vector3.Dot(m, dir) - dd * md;
        float n = qq * mm - md * md;
        // A denom near zero means dir runs along the edge, so only the endpoint sweeps apply.
        if (MathF.Abs(denom) > Epsilon)
        {
            float disc = nd * nd - denom * n;
            if (disc >= 0f)
            {
                float tc = (-nd - MathF.Sqrt(disc)) / denom;
                if (tc >= 0f)
                {
                    // u is where the contact falls along the edge. Outside [0,1], the contact is
                    // past an endpoint and is left to the vertex sweeps.
                    float u = (md + tc * dd) / qq;
                    if (u is >= 0 and <= 1 && tc < bestT)
                    {
                        var cp = c0 + dir * tc; var bp = e0 + e * u;
                        var nrm = cp - bp; float len = nrm.Length();
                        bestT = tc; bestN = len > Epsilon ? nrm / len : Vector3.UnitY; hit = true;
                    }
                }
            }
        }
        // Vertices will also catch the case where the edge is degenerate along dir.
        VertexSweep(in c0, r, in dir, in e0, ref bestT, ref bestN, ref hit);
        VertexSweep(in c0, r, in dir, in e1, ref bestT, ref bestN, ref hit);
    }

    /// <summary>Swept sphere against a single point v; records the hit if it is earlier than the current best.</summary>
    static void VertexSweep(in Vector3 c0, float r, in Vector3 dir, in Vector3 v,
        ref float bestT, ref Vector3 bestN, ref bool hit)
    {
        // Solves t² + 2·dd·t + mm = 0, which is |m + t·dir| = r with dir taken as unit length.
        var m = c0 - v;
        float cc = Vector3.Dot(m, m), dd = Vector3.Dot(m, dir), mm = cc - r * r;
        if (mm > 0 && dd > 0) return;
        float disc = dd * dd - mm;
        if (disc < 0) return;
        float t2 = -dd - MathF.Sqrt(disc);
        // Negative roots, including every start inside the sphere around v, are rejected, and ties
        // keep the earlier-recorded hit.
        if (t2 < 0 || t2 >= bestT) return;
        var cp = c0 + dir * t2 - v; float len = cp.Length();
        bestT = t2; bestN = len > Epsilon ? cp / len : Vector3.UnitY; hit = true;
    }

    /// <summary>Normalized face normal. Returns unit Y for degenerate (zero-area) triangles so subsequent
    /// projections stay finite.</summary>
    public static Vector3 FaceNormal(in Vector3 a, in Vector3 b, in Vector3 c)
    {
        var cr = Vector3.Cross(b - a, c - a);
        float len = cr.Length();
        return len > Epsilon ? cr / len : Vector3.UnitY;
    }

    public static Vector3 FaceNormalToward(in Vector3 a, in Vector3 b, in Vector3 c, in Vector3 p)
    {
        var n = FaceNormal(in a, in b, in c);
        // Flips the normal toward p's side. A p on the plane keeps the winding-order normal.
        return Vector3.Dot(p - a, n) >= 0 ? n : -n;
    }

    public static bool PointInTriangle(in Vector3 p, in Vector3 a, in Vector3 b, in Vector3 c)
    {
        // Here u weights c and v weights b. The 1e-5 slack counts points on an edge, or just past
        // it, as inside.
        var v0 = c - a; var v1 = b - a; var v2 = p - a;
        float dot00 = Vector3.Dot(v0, v0), dot01 = Vector3.Dot(v0, v1), dot02 = Vector3.Dot(v0, v2);
        float dot11 = Vector3.Dot(v1, v1), dot12 = Vector3.Dot(v1, v2);
        float d = dot00 * dot11 - dot01 * dot01;
        if (MathF.Abs(d) < 1e-12f) return false;
        float inv = 1f / d;
        float u = (dot11 * dot02 - dot01 * dot12) * inv;
        float v = (dot00 * dot12 - dot01 * dot02) * inv;
        return u >= -1e-5f && v >= -1e-5f && u + v <= 1.00001f;
    }

    /// <summary>Squared distance between two segments.</summary>
    public static float SegmentSegmentDistanceSq(in Vector3 p1, in Vector3 q1, in Vector3 p2, in Vector3 q2)
    {
        ClosestPointsSegmentSegment(in p1, in q1, in p2, in q2, out var cs, out var ct);
        return Vector3.DistanceSquared(cs, ct);
    }

    internal static void ClosestSegmentEdge(in Vector3 p, in Vector3 q, in Vector3 e0, in Vector3 e1,
        ref float best, ref Vector3 bestS, ref Vector3 bestT)
    {
        // Replaces the running best only on a strictly smaller squared distance, so earlier
        // candidates win ties.
        ClosestPointsSegmentSegment(in p, in q, in e0, in e1, out var cs, out var ct);
        float d = Vector3.DistanceSquared(cs, ct);
        if (d < best) { best = d; bestS = cs; bestT = ct; }
    }
}
