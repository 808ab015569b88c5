using System.Numerics;

namespace Cross_platform.Sim.World.Zones;

/// <summary>
/// The Sunken Crypt — a handcrafted indoor dungeon reached from the Verdant Vale. Geometry is
/// derived from a grid (walkable/empty): rooms and corridors are floored, and every boundary
/// between floor and empty cells gets a wall. The player spawns at the entrance; the Bone Warden
/// guards an arena; the Drowned King guards a throne chamber through a ghost-and-vampire crypt.
/// </summary>
public static class SunkenCrypt
{
    public const string MapName = "sunken_crypt";
    public const float WallHeight = 1.3f;
    private const float WallThick = 0.6f;
    public const int Width = 110;
    public const int Depth = 100;

    /// <summary>
    /// Built once and cached; the layout does not vary per world or seed.
    /// </summary>
    public static WorldDef Get() => _cached.Value;
    /// <summary>
    /// Lazy makes the first Get build the world once, even when several threads call it.
    /// </summary>
    private static readonly Lazy<WorldDef> _cached = new(Build);

    // Room rectangles [x0,z0)-[x1,z1) and corridor rectangles.
    public readonly record struct Room(string Name, int X0, int Z0, int X1, int Z1);
    public static readonly Room Entry  = new("Crypt Entrance", 10, 10, 26, 26);
    public static readonly Room Ossuary = new("Ossuary", 6, 34, 30, 54);
    public static readonly Room Arena  = new("Warden's Arena", 40, 32, 62, 56);
    public static readonly Room Gallery = new("Flooded Gallery", 38, 66, 64, 84);
    public static readonly Room Throne = new("Drowned Throne", 74, 62, 102, 90);
    public static readonly Room[] Rooms = { Entry, Ossuary, Arena, Gallery, Throne };

    public static readonly Room[] Corridors =
    {
        new("", 16, 26, 20, 34), new("", 30, 42, 40, 46), new("", 49, 56, 53, 66), new("", 64, 73, 74, 77),
    };

    public static readonly Vector3 PlayerSpawn = new(18, 0, 20);
    public static readonly Vector3 EntryExit   = new(18, 0, 13);   // steps to leave (then world.enter)
    public static readonly Vector3 ThroneExit  = new(98, 0, 86);   // the step out from the throne chamber
    public static readonly Vector3 WardenPoint = new(51, 0, 44);
    public static readonly Vector3 KingPoint   = new(88, 0, 76);

    public static WorldDef Build()
    {
        // Walkable mask.
        var walk = new bool[Width, Depth];
        // Rooms and corridors must all be marked before AddWalls runs. A corridor cell joining a
        // room removes the wall between them.
        foreach (var r in Rooms) Mark(walk, r);
        foreach (var c in Corridors) Mark(walk, c);

        var m = new MeshBuilder();
        foreach (var r in Rooms) m.AddFloor(r.X0, r.Z0, r.X1, r.Z1, 0, 4, SurfaceType.Stone);
        // Corridors are floored after rooms with the same height, overlapping only where they
        // touch room edges.
        foreach (var c in Corridors) m.AddFloor(c.X0, c.Z0, c.X1, c.Z1, 0, 4, SurfaceType.Dirt); // warmer passage tone

        // Walls on any floor/empty grid boundary. Batched: one box per contiguous run and
        // per (orientation, floor-side).
        var deco = new List<PropPlacement>();
        // AddWalls fills deco with wall pieces before Dress appends its authored props, so wall
        // pieces come first in Props.
        AddWalls(m, walk, deco);
        Dress(deco);

        var world = new WorldDef
        {
            Name = MapName, DisplayName = "the Sunken Crypt",
            Terrain = m.BuildMap(16f),
            Zones = Zones(),
            PlayerSpawn = PlayerSpawn,
            Indoor = true,
            Min = Vector2.Zero, Max = new(Width, Depth),
        };
        // Authored decoration: wall pieces, floor tiles, torches, banners, barrels, crates,
        // candles, rubble, a broken table, shelves, columns and pillars.
        world.Props.AddRange(deco);
        // Landmark radius is half the longer side. The Ossuary, 24 by 20, gets 12.
        foreach (var r in Rooms)
            world.Landmarks.Add(new Landmark(r.Name, Center(r), MathF.Max(r.X1 - r.X0, r.Z1 - r.Z0) * 0.5f));

        // Both exits lead back out to the Verdant Vale.
        world.DungeonEntrances.Add(new DungeonEntranceSpawn(VerdantVale.MapName, EntryExit, 0, 5, true));
        // Both entrances target the same overworld map. One is at the entry steps, one inside the
        // throne chamber.
        world.DungeonEntrances.Add(new DungeonEntranceSpawn(VerdantVale.MapName, ThroneExit, 0, 5, true));

        // Spawns — hand-placed mobs.
        void S(string kind, float x, float z, float r, int o = 2, int lv = 7)
            => world.Spawns.Add(new SpawnPoint(kind, new Vector3(x, 0, z), r, o, lv));
        S("skeleton_archer", 12, 49, 3); S("skeleton_archer", 25, 49, 3);
        S("zombie", 18, 42, 4, o: 3);
        // Bosses use radius 0 and o: 1, so each spawns exactly at its point, with a higher lv than
        // the regular mobs' default 7.
        S("bone_warden", WardenPoint.X, WardenPoint.Z, 0, o: 1, lv: 8);
        S("ghost", 44, 78, 3, o: 2, lv: 9); S("ghost", 58, 72, 3, o: 2, lv: 9);
        S("vampire", 51, 80, 3, o: 2, lv: 9);
        S("drowned_king", KingPoint.X, KingPoint.Z, 0, o: 1, lv: 10);
        return world;
    }

    /// <summary>
    /// Only the entrance room is a safe zone. Its volume spans y from -5 to 20 to cover the whole
    /// floor height.
    /// </summary>
    private static ZoneVolumes Zones() => new()
    {
        Zones = { new ZoneVolume("crypt_entry", ZoneKind.Safe,
            new Vector3(Entry.X0, -5, Entry.Z0), new Vector3(Entry.X1, 20, Entry.Z1)) },
    };

    private static Vector3 Center(Room r) => new((r.X0 + r.X1) * 0.5f, 0, (r.Z0 + r.Z1) * 0.5f);

    private static void Mark(bool[,] walk, Room r)
    {
        // Rectangles are half-open, so a room 10..26 marks cells 10 through 25.
        for (int x = r.X0; x < r.X1; x++)
            for (int z = r.Z0; z < r.Z1; z++) walk[x, z] = true;
    }

    /// <summary>
    /// Out-of-bounds coordinates count as non-walkable, which lets edge tests probe one cell past
    /// the grid.
    /// </summary>
    private static bool W(bool[,] walk, int x, int z) =>
        x >= 0 && z >= 0 && x < Width && z < Depth && walk[x, z];

    // Emit a non-solid wall box along every contiguous run of floor/empty boundary. Runs with
    // the floor on their south or west side also get decorative wall pieces (see FarWall).
    private static void AddWalls(MeshBuilder m, bool[,] walk, List<PropPlacement> props)
    {
        // One horizontal boundary "line": floor below (south side) or above (north side).
        // Returns whether grid column x is on that boundary.
        bool HoriEdge(bool[,] walk, int x, int z, bool south) => south
            ? W(walk, x, z) && !W(walk, x, z - 1)     // floor is south of the line z
            : W(walk, x, z - 1) && !W(walk, x, z);    // floor is north of the line z

        // Horizontal boundary lines (along X).
        for (int z = 0; z <= Depth; z++)
        {
            // Both floor sides are scanned separately because a line can carry a south-floor run
            // at one x and a north-floor run at another.
            foreach (bool south in new[] { true, false })
                for (int x = 0; x < Width; )
                {
                    // The loop index advances inside the body, so a skipped column must increment
                    // x here, or the scan would never end.
                    if (!HoriEdge(walk, x, z, south)) { x++; continue; }
                    int x0 = x;
                    while (x < Width && HoriEdge(walk, x, z, south)) x++;
                    // South-side boxes are shifted a wall thickness down so they sit just below
                    // line z. North-side boxes sit just above it, so the two never overlap on a
                    // shared line.
                    float line = south ? z - WallThick : z;
                    // Each run is extended by WallThick at both ends so boxes on adjacent lines
                    // meet at corners. A run from x0 = 10 to x = 26 gives a box spanning 9.4 to
                    // 26.6.
                    m.AddBox(new Vector3(x0 - WallThick, 0, line),
                             new Vector3(x + WallThick, WallHeight, line + WallThick),
                             SurfaceType.Stone, SurfaceType.Stone, solid: false);
                    // Only south-side runs get wall pieces; the piece sits half a unit beyond the
                    // outer face of the box, which itself starts WallThick below z. For z = 26 the
                    // piece line is 26 - 0.6 - 0.5 = 24.9.
                    if (south) FarWall(props, walk, x0, x, z - WallThick - 0.5f, alongX: true);
                }
        }

        // Vertical boundary lines (along Z).
        bool VertEdge(bool[,] walk, int x, int z, bool west) => west
            ? W(walk, x, z) && !W(walk, x - 1, z)     // floor is west of the line x
            : W(walk, x - 1, z) && !W(walk, x, z);    // floor is east of the line x

        // Lines run to Width inclusive so the east edge of a room touching x = Width still gets a
        // boundary. W treats out-of-range cells as empty.
        for (int x = 0; x <= Width; x++)
        {
            foreach (bool west in new[] { true, false })
                for (int z = 0; z < Depth; )
                {
                    if (!VertEdge(walk, x, z, west)) { z++; continue; }
                    int z0 = z;
                    while (z < Depth && VertEdge(walk, x, z, west)) z++;
                    float line = west ? x - WallThick : x;
                    m.AddBox(new Vector3(line, 0, z0 - WallThick),
                             new Vector3(line + WallThick, WallHeight, z + WallThick),
                             SurfaceType.Stone, SurfaceType.Stone, solid: false);
                    // As with the horizontal pass, only west-side runs get wall pieces, placed 0.5
                    // beyond the box at x - 1.1.
                    if (west) FarWall(props, walk, z0, z, x - WallThick - 0.5f, alongX: false);
                }
        }
    }

    // Places a decorative wall piece every 4 units along a boundary run of at least 3 cells;
    // slots with a walkable tile behind the wall are skipped.
    private static void FarWall(List<PropPlacement> props, bool[,] walk,
        int a0, int a1, float line, bool alongX)
    {
        // Runs shorter than 3 cells get no pieces; the slot range would be empty or cramped
        // anyway.
        if (a1 - a0 < 3) return;
        // Slots start 2 units into the run and stop 1.5 short of its end, every 4 units. For a run
        // 10..26 that gives 12, 16, 20 and 24.
        for (float a = a0 + 2f; a <= a1 - 1.5f; a += 4f)
        {
            // A piece is skipped when floor lies behind it, so it cannot show through into a
            // neighbouring room or corridor.
            if (WalkableBehind(walk, a, line, alongX)) continue;
            var pos = alongX ? new Vector3(a, 0, line) : new Vector3(line, 0, a);
            props.Add(new PropPlacement("dungeon/wall.gltf", pos,
                alongX ? 0f : MathF.PI * 0.5f));
        }
    }

    // Checks up to 12 cells behind the line, three cells either side of the slot, for a
    // walkable tile.
    private static bool WalkableBehind(bool[,] walk, float a, float line, bool alongX)
    {
        // The search looks only toward decreasing coordinates (line - back), the side the pieces
        // are placed on. It covers a 12-deep, 7-wide window.
        for (int back = 1; back <= 12; back++)
            for (int dr = -3; dr <= 3; dr++)
            {
                // Float positions are truncated by the (int) casts. For line = 24.9 and back = 1,
                // the cell checked is 23.
                int fx = alongX ? (int)a + dr : (int)line - back;
                int fz = alongX ? (int)line - back : (int)a + dr;
                if (W(walk, fx, fz)) return true;
            }
        return false;
    }

    // Authored decoration: floor tiles in every room, torches, banners, barrels and crates,
    // candles, rubble, a broken table, shelves, columns and pillars, a chest and coins.
    private static void Dress(List<PropPlacement> props)
    {
        void P(string model, float x, float z, float yaw = 0, float scale = 1,
               ColliderShape col = ColliderShape.None, float y = 0)
            => props.Add(new PropPlacement(model, new Vector3(x, y, z), yaw, scale, col));
        // Large floor tiles across every room, sunk just under the floor's top.
        foreach (var room in Rooms)
            for (int x = room.X0; x + 4 <= room.X1; x += 4)
                for (int z = room.Z0; z + 4 <= room.Z1; z += 4)
                    P("dungeon/floor_tile_large.gltf", x + 2f, z + 2f, y: -0.06f);
        // Entry Chamber
        P("dungeon/torch_lit.gltf", 15, 13);
        P("dungeon/torch_lit.gltf", 21, 13);
        P("dungeon/banner_patternA_blue.gltf", 18, 10.6f);
        P("dungeon/barrel_large.gltf", 12, 24, scale: .8f, col: ColliderShape.Cylinder);
        P("dungeon/crates_stacked.gltf", 24, 12, yaw: .4f, scale: .8f, col: ColliderShape.Box);
        // Ossuary
        P("dungeon/rubble_half.gltf", 8, 36.5f, scale: .5f);
        P("dungeon/table_long_broken.gltf", 22, 38, yaw: .3f, scale: .9f, col: ColliderShape.Box);
        P("dungeon/candle_triple.gltf", 8, 52);
        P("dungeon/candle_triple.gltf", 28, 52);
        P("dungeon/sword_shield_broken.gltf", 14, 35);
        // Two columns in the Ossuary.
        P("dungeon/column.gltf", 12, 44, scale: 1, col: ColliderShape.Cylinder);
        P("dungeon/column.gltf", 24, 44, scale: 1, col: ColliderShape.Cylinder);
        // Warden's Arena — pillars square the arena so there's a flank to slip around, and
        // banners hang on the north wall.
        foreach (var (dx, dz) in new[] { (-6f, -6f), (6f, -6f), (-6f, 6f), (6f, 6f) })
            P("dungeon/pillar.gltf", 51 + dx, 44 + dz, scale: .8f, col: ColliderShape.Cylinder);
        P("dungeon/banner_patternB_red.gltf", 46, 32.6f);
        P("dungeon/banner_patternB_red.gltf", 56, 32.6f);
        P("dungeon/torch_lit.gltf", 41.5f, 34);
        P("dungeon/torch_lit.gltf", 41.5f, 54);
        // Flooded Gallery
        P("dungeon/shelves.gltf", 40, 67.5f, yaw: 0, scale: .9f, col: ColliderShape.Box);
        P("dungeon/shelf_small_candles.gltf", 48, 66.6f);
        P("dungeon/keg_decorated.gltf", 62, 82, scale: .9f, col: ColliderShape.Cylinder);
        P("dungeon/barrel_small_stack.gltf", 39.5f, 82, scale: .9f, col: ColliderShape.Cylinder);
        // Drowned Throne
        foreach (var (dx, dz) in new[] { (-8f, -8f), (8f, -8f), (-8f, 8f), (8f, 8f) })
            P("dungeon/pillar_decorated.gltf", 88 + dx, 76 + dz, scale: .8f, col: ColliderShape.Cylinder);
        P("dungeon/banner_patternC_blue.gltf", 84, 62.6f);
        P("dungeon/banner_patternC_blue.gltf", 92, 62.6f);
        P("dungeon/chest_gold.gltf", 96, 64.5f, scale: .9f, col: ColliderShape.Box);
        P("dungeon/coin_stack_large.gltf", 99, 66);
        P("dungeon/torch_lit.gltf", 75.5f, 64);
        P("dungeon/torch_lit.gltf", 75.5f, 88);
        P("dungeon/torch_lit.gltf", 96, 86);
        P("dungeon/torch_lit.gltf", 100, 86);
    }
}
