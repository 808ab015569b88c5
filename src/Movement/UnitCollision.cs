namespace Cross_platform.Sim.Movement;

using System;
using System.Numerics;
using Core;

/// <summary>
/// Cylinder-vs-cylinder separation between units. Overlap is measured in the xz plane,
/// and only for bodies that overlap vertically.
///
/// ## The weight rule
/// Pushing is decided from movement *intent* (velocity), not from the move actually being
/// blocked:
///
///     planted (horizontal speed at most 0.5)  ->  weight 0.001   (nearly immovable)
///     moving                                  ->  weight 1
///     projectiles                             ->  weight 0
///
/// ## Determinism
/// The two-centers-exactly-coincident case is broken by a pair-stable angle derived from the
/// entity ids (never from arrival order).
/// </summary>
public static class UnitCollision
{
    /// <summary>
    /// Fixed-point scale of positions carried in snapshots as signed 16-bit values.
    /// </summary>
    public const float SnapshotPositionScale = 64f;

    /// <summary>
    /// Rounds each axis to the grid snapshots use, so the simulation can match what clients
    /// receive; with scale 64, x = 1.23 becomes 79/64 = 1.234375.
    /// </summary>
    public static Vector3 AsSentInSnapshots(Vector3 position)
    {
        static float Quantize(float value)
        {
            var code = MathF.Round(value * SnapshotPositionScale);
            // Clamps to the signed 16-bit range, so anything beyond about ±512 units saturates at
            // -512 or 511.984375 rather than wrapping.
            return MathF.Max(-32768f, MathF.Min(32767f, code)) / SnapshotPositionScale;
        }

        return new Vector3(Quantize(position.X), Quantize(position.Y), Quantize(position.Z));
    }


    /// <summary>The weight given to a body that is planted (not moving).</summary>
    public const float PlantedWeight = 0.001f;



    /// <summary>
    /// Body weight from movement intent (velocity), not from whether it moved.
    /// </summary>
    public static float WeightOf(EntityKind kind, Vector3 velocity)
    {
        if (kind is EntityKind.ProjectileSpell or EntityKind.ProjectileMelee)
            return 0f;
        // Compares squared horizontal speed against 0.25, which is 0.5 squared, so no square root
        // is needed; vertical velocity is ignored.
        var planted = velocity.X * velocity.X + velocity.Z * velocity.Z <= 0.25f;
        return planted ? PlantedWeight : 1f;
    }





    /// <summary>
    /// Returns push OFFSETS for both bodies, split by weight; the caller resolves those to
    /// reachable positions.
    /// </summary>
    public static bool Separate(
        Vector3 a, float ra, float wa, uint idA,
        Vector3 b, float rb, float wb, uint idB,
        out Vector3 pushA, out Vector3 pushB)
    {
        pushA = pushB = Vector3.Zero;

        // Two projectiles total zero weight and are never separated; a planted body next to a
        // moving one takes about 0.1% of the push.
        var total = wa + wb;
        if (total <= 0f || !SimWorld.BodiesOverlapVertically(a, b))
            return false;

        var dx = b.X - a.X;
        var dz = b.Z - a.Z;
        var minimum = ra + rb;
        var lengthSquared = dx * dx + dz * dz;

        // Touching exactly at the summed radii counts as no overlap.
        if (lengthSquared >= minimum * minimum)
            return false;

        var length = MathF.Sqrt(lengthSquared);
        Vector2 n;
        if (length > 1e-4f)
            n = new Vector2(dx / length, dz / length);
        else
        {
            // The separation line needs *some* direction when centers coincide. A constant would
            // shove every tied body the same way; a pair-stable angle (derived from the ids,
            // never from arrival/iteration order) gives each pair its own stable escape line.
            var seed = (uint)((Math.Min((ulong)idA, idB) * 2654435761UL) ^ Math.Max((ulong)idA, idB));
            // Buckets the seed into 3600 steps of a tenth of a degree, each step being
            // 0.0017453294 radians.
            var theta = (seed % 3600u) * 0.0017453294f;
            n = new Vector2(MathF.Cos(theta), MathF.Sin(theta));
            // Both calls for the same pair get the same angle; flipping it for the higher-id
            // caller keeps the normal pointing from the lower id to the higher one, so both agree
            // on the line.
            if (idA > idB)
                n = -n;
        }

        // Offsets sum to exactly the deficit; for example, a deficit of 0.4 with weights 1 and 1
        // moves each body 0.2 in opposite directions.
        var deficit = minimum - length;
        pushA = new Vector3(-n.X, 0f, -n.Y) * (deficit * wa / total);
        pushB = new Vector3(n.X, 0f, n.Y) * (deficit * wb / total);
        return true;
    }
}
