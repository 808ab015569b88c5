/*
 * Builds a 96 by 96 test course as a triangle mesh, defines its safe and PvP zone volumes, and
 * turns a world definition into collision triangles. BuildMesh lays down a grass floor, boundary
 * walls, a spawn pad and rows of obstacles whose positions match the StepX, LedgeX, RampX and
 * PillarCenter helpers, so any change to a loop must be mirrored in its helper. Zones reuses
 * ArenaCenter and ArenaHalf, so the PvP volume covers the same square as the arena walls.
 * WorldCollision.Triangles starts from the terrain triangles and then appends box or
 * octagonal-prism triangles for each prop that has a collider, using the model's bounds from the
 * catalog.
 */
using System;
using System.Numerics;

namespace Cross_platform.Sim.World;

/// <summary>
///     Tiny 1:10 obstacle reference course. X+ forward, Y+ up, Z+ right. The arena is 96 x 96.
/// </summary>
public static class ProvingGrounds
{
    /// <summary>
    /// The walkable area spans 0 to Size on X and Z, and the boundary walls sit just outside it.
    /// </summary>
    public const float Size = 96f;
    /// <summary>
    /// Passed to BuildMap; with Size 96, each axis is two chunk widths long.
    /// </summary>
    public const float ChunkSize = 48f;
    public static readonly Vector3 Spawn = new(48, 0, 48); // flat centre of the arena (world spawn)
    public const float BoundaryWallHeight = 1.2f;

    public const float StepZ0 = 12f, StepZ1 = 16f;
    public static readonly float[] StepHeights = { 0.2f, 0.35f, 0.45f, 0.6f };
    /// <summary>
    /// Centre X of step i: the box in the loop below starts at 10 + 4i and is 2.5 wide, so half the
    /// width is added, e.g. i = 2 gives 18 + 1.25 = 19.25.
    /// </summary>
    public static float StepX(int i) => 10f + i * 4f + 2.5f * 0.5f;

    public const float LedgeZ0 = 20f, LedgeZ1 = 24f;
    public static readonly float[] LedgeHeights = { 0.5f, 0.75f, 0.9f, 1f, 1.2f };
    /// <summary>
    /// Same spacing as the steps, e.g. ledge 4 starts at X 26 and has its centre at 27.25.
    /// </summary>
    public static float LedgeX(int i) => 10f + i * 4f + 2.5f * 0.5f;

    public const float RampZ0 = 30f, RampHeight = 2f;
    public static readonly float[] RampAngles = { 20f, 35f, 45f, 50f };
    /// <summary>
    /// Ramps are 3 wide on a 5 pitch, so ramp 1 starts at X 15 and has its centre at 16.5.
    /// </summary>
    public static float RampX(int i) => 10f + i * 5f + 3f * 0.5f;

    public const float BridgeDeckTop = 2.6f, BridgeDeckBottom = 2.3f;
    public const float BridgeX0 = 66f, BridgeX1 = 78f;
    public const float BridgeZ0 = 20f, BridgeZ1 = 24f;

    public const float PillarHeight = 3f;
    /// <summary>
    /// Centres of a 4 by 4 grid on a 5 pitch; BuildMesh puts a 1 by 1 box around each, e.g. (3, 3)
    /// gives (29.5, 0, 77.5).
    /// </summary>
    public static Vector3 PillarCenter(int ix, int iz) => new(14.5f + ix * 5f, 0, 62.5f + iz * 5f);

    public const float PlateauX0 = 60f, PlateauX1 = 72f;
    public const float PlateauZ0 = 60f, PlateauZ1 = 72f;
    public const float PlateauHeight = 3f;

    public const float ArenaHalf = 8f;
    /// <summary>
    /// With ArenaHalf 8 the arena spans X 76 to 92 and Z 44 to 60.
    /// </summary>
    public static readonly Vector3 ArenaCenter = new(84, 0, 52);

    public static MeshMapData Build() => BuildMesh().BuildMap(ChunkSize);

    public static MeshBuilder BuildMesh()
    {
        var mesh = new MeshBuilder();
        mesh.AddFloor(0f, 0f, Size, Size, 0f, 8f, SurfaceType.Grass);
        // Each wall is 1 thick. The two walls on the Z edges run from -1 to Size + 1 and so cover
        // the corners, while the two walls on the X edges only span Z 0 to Size.
        mesh.AddBox(new Vector3(-1, 0, -1), new Vector3(Size + 1, BoundaryWallHeight, 0), SurfaceType.Stone, SurfaceType.Stone, false);
        mesh.AddBox(new Vector3(-1, 0, Size), new Vector3(Size + 1, BoundaryWallHeight, Size + 1), SurfaceType.Stone, SurfaceType.Stone, false);
        mesh.AddBox(new Vector3(-1, 0, 0), new Vector3(0, BoundaryWallHeight, Size), SurfaceType.Stone, SurfaceType.Stone, false);
        mesh.AddBox(new Vector3(Size, 0, 0), new Vector3(Size + 1, BoundaryWallHeight, Size), SurfaceType.Stone, SurfaceType.Stone, false);
        // A thin 6 by 6 pad from 45 to 51, centred on Spawn at (48, 48).
        mesh.AddBox(new Vector3(45, 0, 45), new Vector3(51, 0.05f, 51), SurfaceType.MetalFloor, SurfaceType.MetalFloor, false);

        for (var i = 0; i < StepHeights.Length; i++)
        {
            // Must stay in step with StepX, which adds half of the 2.5 width to this start.
            var x0 = 10f + i * 4f;
            mesh.AddBox(new Vector3(x0, 0, StepZ0), new Vector3(x0 + 2.5f, StepHeights[i], StepZ1), SurfaceType.Stone, SurfaceType.Stone, false);
        }

        for (var i = 0; i < LedgeHeights.Length; i++)
        {
            var x0 = 10f + i * 4f;
            mesh.AddBox(new Vector3(x0, 0, LedgeZ0), new Vector3(x0 + 2.5f, LedgeHeights[i], LedgeZ1), SurfaceType.Stone, SurfaceType.Stone, false);
        }

        for (var i = 0; i < RampAngles.Length; i++)
        {
            var x0 = 10f + i * 5f;
            // The run is the rise divided by the tangent of the angle, e.g. 20° gives 2 / 0.364 ≈
            // 5.49 and 50° gives 2 / 1.19 ≈ 1.68. A 3-deep landing box at full RampHeight then
            // starts where the ramp ends.
            var length = RampHeight / MathF.Tan(RampAngles[i] * MathF.PI / 180f);
            mesh.AddRamp(x0, RampZ0, x0 + 3f, RampZ0 + length, 0f, RampHeight, new Vector2(0, 1), SurfaceType.Dirt, SurfaceType.Stone);
            mesh.AddBox(new Vector3(x0, 0, RampZ0 + length), new Vector3(x0 + 3f, RampHeight, RampZ0 + length + 3f), SurfaceType.Stone, SurfaceType.Stone, false);
        }

        // Three 1.5-thick walls at X 34, 36.5 and 39 with heights 1, 2 and 3, spanning Z 8 to 26.
        for (var i = 0; i < 3; i++)
        {
            var x0 = 34f + i * 2.5f;
            mesh.AddBox(new Vector3(x0, 0, 8), new Vector3(x0 + 1.5f, 1 + i, 26), SurfaceType.Stone, SurfaceType.Stone, false);
        }

        // The run at 20° is 2.6 / 0.364 ≈ 7.14, so the west ramp starts near X 58.86 and the east
        // ramp ends near 85.14. Each ramp's direction vector points toward the deck it climbs to.
        var bridgeRamp = BridgeDeckTop / MathF.Tan(20f * MathF.PI / 180f);
        mesh.AddRamp(BridgeX0 - bridgeRamp, BridgeZ0, BridgeX0, BridgeZ1, 0f, BridgeDeckTop, new Vector2(1, 0), SurfaceType.WoodFloor, SurfaceType.Stone);
        mesh.AddRamp(BridgeX1, BridgeZ0, BridgeX1 + bridgeRamp, BridgeZ1, 0f, BridgeDeckTop, new Vector2(-1, 0), SurfaceType.WoodFloor, SurfaceType.Stone);
        // The deck is a 0.3-thick slab from 2.3 to 2.6 between the two ramp tops, so the space
        // under it stays open.
        mesh.AddBox(new Vector3(BridgeX0, BridgeDeckBottom, BridgeZ0), new Vector3(BridgeX1, BridgeDeckTop, BridgeZ1), SurfaceType.WoodFloor, SurfaceType.WoodFloor, true);
        // Rails 0.5 high and 0.2 thick run along both Z edges of the deck.
        mesh.AddBox(new Vector3(BridgeX0, BridgeDeckTop, BridgeZ0), new Vector3(BridgeX1, BridgeDeckTop + 0.5f, BridgeZ0 + 0.2f), SurfaceType.WoodFloor, SurfaceType.WoodFloor, false);
        mesh.AddBox(new Vector3(BridgeX0, BridgeDeckTop, BridgeZ1 - 0.2f), new Vector3(BridgeX1, BridgeDeckTop + 0.5f, BridgeZ1), SurfaceType.WoodFloor, SurfaceType.WoodFloor, false);

        for (var iz = 0; iz < 4; iz++)
            for (var ix = 0; ix < 4; ix++)
            {
                var c = PillarCenter(ix, iz);
                mesh.AddBox(new Vector3(c.X - 0.5f, 0, c.Z - 0.5f), new Vector3(c.X + 0.5f, PillarHeight, c.Z + 0.5f), SurfaceType.Stone, SurfaceType.Stone, false);
            }

        mesh.AddBox(new Vector3(PlateauX0, 0, PlateauZ0), new Vector3(PlateauX1, PlateauHeight, PlateauZ1), SurfaceType.Stone, SurfaceType.Stone, false);
        // The ramp runs from X 48 up to the plateau edge at 60. That gives a 3 m rise over 12 m,
        // about 14°.
        mesh.AddRamp(48f, 64f, PlateauX0, 68f, 0f, PlateauHeight, new Vector2(1, 0), SurfaceType.Dirt, SurfaceType.Stone);
        // Heights are 2.25, 1.5 and 0.75 at Z 72, 74 and 76, so the tallest step touches the
        // plateau's Z1 edge and sits 0.75 below its top.
        for (var i = 0; i < 3; i++)
        {
            var h = 0.75f * (3 - i);
            var z0 = 72f + i * 2f;
            mesh.AddBox(new Vector3(64f, 0, z0), new Vector3(67f, h, z0 + 2f), SurfaceType.Stone, SurfaceType.Stone, false);
        }

        // Eight bumps, each 0.5 wide and 0.25 high on a 2 pitch, running from X 76 to 90.5 across
        // Z 80 to 86.
        for (var i = 0; i < 8; i++)
        {
            var x0 = 76f + i * 2f;
            mesh.AddBox(new Vector3(x0, 0, 80), new Vector3(x0 + 0.5f, 0.25f, 86), SurfaceType.Dirt, SurfaceType.Dirt, false);
        }

        var a = ArenaCenter;
        // Eight 0.6-high, 0.4-thick segments ring the arena. Each side leaves a 3-wide gap (±1.5)
        // at its middle, and the segments on the X sides stop 0.4 short of the corners that the
        // Z-side segments already fill.
        mesh.AddBox(new Vector3(a.X - ArenaHalf, 0, a.Z - ArenaHalf), new Vector3(a.X - 1.5f, 0.6f, a.Z - ArenaHalf + 0.4f), SurfaceType.Stone, SurfaceType.Stone, false);
        mesh.AddBox(new Vector3(a.X + 1.5f, 0, a.Z - ArenaHalf), new Vector3(a.X + ArenaHalf, 0.6f, a.Z - ArenaHalf + 0.4f), SurfaceType.Stone, SurfaceType.Stone, false);
        mesh.AddBox(new Vector3(a.X - ArenaHalf, 0, a.Z + ArenaHalf - 0.4f), new Vector3(a.X - 1.5f, 0.6f, a.Z + ArenaHalf), SurfaceType.Stone, SurfaceType.Stone, false);
        mesh.AddBox(new Vector3(a.X + 1.5f, 0, a.Z + ArenaHalf - 0.4f), new Vector3(a.X + ArenaHalf, 0.6f, a.Z + ArenaHalf), SurfaceType.Stone, SurfaceType.Stone, false);
        mesh.AddBox(new Vector3(a.X - ArenaHalf, 0, a.Z - ArenaHalf + 0.4f), new Vector3(a.X - ArenaHalf + 0.4f, 0.6f, a.Z - 1.5f), SurfaceType.Stone, SurfaceType.Stone, false);
        mesh.AddBox(new Vector3(a.X - ArenaHalf, 0, a.Z + 1.5f), new Vector3(a.X - ArenaHalf + 0.4f, 0.6f, a.Z + ArenaHalf - 0.4f), SurfaceType.Stone, SurfaceType.Stone, false);
        mesh.AddBox(new Vector3(a.X + ArenaHalf - 0.4f, 0, a.Z - ArenaHalf + 0.4f), new Vector3(a.X + ArenaHalf, 0.6f, a.Z - 1.5f), SurfaceType.Stone, SurfaceType.Stone, false);
        mesh.AddBox(new Vector3(a.X + ArenaHalf - 0.4f, 0, a.Z + 1.5f), new Vector3(a.X + ArenaHalf, 0.6f, a.Z + ArenaHalf - 0.4f), SurfaceType.Stone, SurfaceType.Stone, false);

        return mesh;
    }

    public static ZoneVolumes Zones()
    {
        // An 8 by 8 safe zone centred on Spawn, spanning Y -5 to 20.
        var zones = new ZoneVolumes { Zones = { new ZoneVolume("spawn", ZoneKind.Safe, new Vector3(44, -5, 44), new Vector3(52, 20, 52)) } };
        var a = ArenaCenter;
        zones.Zones.Add(new ZoneVolume("arena", ZoneKind.PvpArena, new Vector3(a.X - ArenaHalf, -5, a.Z - ArenaHalf), new Vector3(a.X + ArenaHalf, 20, a.Z + ArenaHalf)));
        return zones;
    }
}

/// <summary>A static prop placed into a world, with its collider mode.</summary>
public readonly record struct PropPlacement(
    string Model,
    Vector3 Position,
    float Yaw,
    float Scale = 1f,
    ColliderShape Collider = ColliderShape.None,
    float ColliderRadiusScale = 1f);

/// <summary>
///     Adds prop colliders (a box or an octagonal cylinder) on top of the terrain triangles, built from the model
///     catalog's bounds. Local space is X+ forward / Y+ up / Z+ right, and a prop rotates about Y by its yaw.
/// </summary>
public static class WorldCollision
{
    /// <summary>Terrain triangles plus the collider triangles of every prop that has a collider.</summary>
    public static System.Collections.Generic.List<(Vector3 A, Vector3 B, Vector3 C, SurfaceType Surface)> Triangles(
        WorldDef def, ModelCatalog? catalog)
    {
        // This list is appended to in place and then returned.
        var triangles = CollisionWorld.Triangles(def.Terrain);
        foreach (var prop in def.Props)
        {
            // Props without a collider are skipped before the catalog check, so a null catalog
            // only throws when some prop needs a collider.
            if (prop.Collider == ColliderShape.None) continue;

            if (catalog is null)
                throw new InvalidOperationException(
                    $"World '{def.Name}' has prop colliders but no model catalog was given.");
            if (!catalog.TryGet(prop.Model, out var model))
                throw new InvalidOperationException($"Prop model '{prop.Model}' is not in the catalog.");

            AddProp(prop, model, triangles);
        }
        return triangles;
    }

    /// <summary>How far a prop collider's bottom is sunk below the model's lowest point.</summary>
    public const float Embed = 0.5f;

    /// <summary>Builds a ready CollisionWorld from <see cref="Triangles"/>.</summary>
    public static CollisionWorld Build(WorldDef def, ModelCatalog? catalog) =>
        new(Triangles(def, catalog));

    /// <summary>
    ///     Adds a box or cylinder collider for one prop from the model's bounds, scaled and yawed into world space;
    ///     the bottom is sunk by <see cref="Embed"/>.
    /// </summary>
    public static void AddProp(PropPlacement p, ModelCatalog.Entry e, System.Collections.Generic.List<(Vector3 A, Vector3 B, Vector3 C, SurfaceType Surface)> into)
    {
        var scale = p.Scale;
        // ToWorld below rotates local (x, z) by these values about Y and then adds Position; Y is
        // only offset. For example, with sin 1 and cos 0, local (1, 0, 0) maps to Position plus
        // (0, 0, -1).
        DetMath.SinCos(p.Yaw, out var sin, out var cos);

        Vector3 ToWorld(float lx, float ly, float lz) => new(
            p.Position.X + lx * cos + lz * sin,
            p.Position.Y + ly,
            p.Position.Z - lx * sin + lz * cos);

        // Bounds are multiplied by the prop scale, and the bottom is then lowered by Embed.
        var minY = e.Min.Y * scale - Embed;
        var maxY = e.Max.Y * scale;
        // Because Embed adds 0.5 to the height, this skip is reached only when (Max.Y − Min.Y) ·
        // scale is below −0.45.
        if (maxY - minY < 0.05f) return;

        switch (p.Collider)
        {
            case ColliderShape.Box:
            {
                var minX = e.Min.X * scale;
                var maxX = e.Max.X * scale;
                var minZ = e.Min.Z * scale;
                var maxZ = e.Max.Z * scale;
                var b0 = ToWorld(minX, minY, minZ);
                var b1 = ToWorld(maxX, minY, minZ);
                var b2 = ToWorld(maxX, minY, maxZ);
                var b3 = ToWorld(minX, minY, maxZ);
                var t0 = ToWorld(minX, maxY, minZ);
                var t1 = ToWorld(maxX, maxY, minZ);
                var t2 = ToWorld(maxX, maxY, maxZ);
                var t3 = ToWorld(minX, maxY, maxZ);
                // The top face and four sides are emitted, and no bottom face is added.
                Quad(into, t0, t1, t2, t3);
                Quad(into, b0, b1, t1, t0);
                Quad(into, b1, b2, t2, t1);
                Quad(into, b2, b3, t3, t2);
                Quad(into, b3, b0, t0, t3);
                return;
            }
            case ColliderShape.Cylinder:
            {
                // Radius fits inside the smaller X/Z half-extent.
                var radiusMetres = MathF.Min(
                                       (e.Max.X - e.Min.X) * 0.5f,
                                       (e.Max.Z - e.Min.Z) * 0.5f)
                                   * scale
                                   * p.ColliderRadiusScale;
                // Too-thin cylinders add no triangles.
                if (radiusMetres < 0.02f) return;
                // Below a radius scale of 0.6 the cylinder is centred on the prop origin instead
                // of on the bounds centre. For example, bounds on X from 0 to 2 at scale 1 give
                // centre X 1 at a radius scale of 1, but 0 at a radius scale of 0.5.
                var centreX = p.ColliderRadiusScale < 0.6f ? 0f : (e.Min.X + e.Max.X) * 0.5f * scale;
                var centreZ = p.ColliderRadiusScale < 0.6f ? 0f : (e.Min.Z + e.Max.Z) * 0.5f * scale;
                Span<Vector3> bottom = stackalloc Vector3[8];
                Span<Vector3> top = stackalloc Vector3[8];
                for (var i = 0; i < 8; i++)
                {
                    var u = Octagon[i];
                    bottom[i] = ToWorld(centreX + u.X * radiusMetres, minY, centreZ + u.Y * radiusMetres);
                    top[i] = ToWorld(centreX + u.X * radiusMetres, maxY, centreZ + u.Y * radiusMetres);
                }
                // The eight side quads join each vertex to the next one around the octagon.
                for (var i = 0; i < 8; i++)
                {
                    // The mask wraps 7 + 1 back to 0, which closes the ring.
                    var n = (i + 1) & 7;
                    Quad(into, bottom[i], bottom[n], top[n], top[i]);
                }
                // Top cap as a fan around top[0].
                for (var k = 1; k < 7; k++)
                    into.Add((top[0], top[k], top[k + 1], SurfaceType.Default));
                return;
            }
        }
    }

    /// <summary>
    /// Splits the quad into triangles (a, b, c) and (a, c, d) along the a–c diagonal, keeping
    /// vertex order and using SurfaceType.Default for both.
    /// </summary>
    private static void Quad(System.Collections.Generic.List<(Vector3 A, Vector3 B, Vector3 C, SurfaceType Surface)> into, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        into.Add((a, b, c, SurfaceType.Default));
        into.Add((a, c, d, SurfaceType.Default));
    }

    /// <summary>Unit octagon, scaled by the radius; rotation is handled by the yaw composition above.</summary>
    private static readonly Vector2[] Octagon =
    {
        new(1f, 0f),
        new(0.70710677f, 0.70710677f),
        new(0f, 1f),
        new(-0.70710677f, 0.70710677f),
        new(-1f, 0f),
        new(-0.70710677f, -0.70710677f),
        new(0f, -1f),
        new(0.70710677f, -0.70710677f)
    };
}
