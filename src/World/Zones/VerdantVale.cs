/*
 * Builds the Verdant Vale world definition from fixed plan data, seeded noise and one seeded
 * random stream. A lazily built LayoutData holds the river polyline, bridges sized to the water,
 * ramps, routes and painted paths, and the static height functions and the private Generator both
 * read it. The Generator first samples blended signed-distance fields into a heightfield and
 * records river and path distances per vertex. It then emits a classified terrain mesh and bridge
 * geometry, and defines spawns before placing props, since prop placement tests spawn circles and
 * a grid of blockers that fills as props go down. Get caches one result under a lock, while Build
 * makes a fresh world on every call.
 */
using System.Numerics;

namespace Cross_platform.Sim.World.Zones;

/// <summary>
/// Verdant Vale: a 256×256m open-world map, level 1–10, built from the nature, village, medieval, halloween and
/// dungeon kits.
///
///   Game space is NORTH = -Z.
///
///   LAYOUT:
///     Brightwater     (190,172)  Walled town — well, bell tower, inn, barracks, market row
///     Whisperwood     NE         Pines and broadleaf; orc, mushnub and armabee patrols
///     Old Graveyard   (86,96)    Fenced yard, two crypts, rows of graves, dead trees
///     Crypt Hill      (38,34)    Crypt on the top tier, a ring of pillars, the vampire lord
///     The Fen         (48,165)   Bog frogs and slimes
///     Ruined Arena    (60,204)   Broken wall ring, pillars, banners, the sparring bot
///     Orc Camp        (208,50)   Palisade around tents and a bonfire
///     Old Shrine      (156,40)   Twisted tree, candles, a broken ring of pillars
///     Sunset Knoll    (226,222)  Hill at the end of the meadow road
///     Mirror Pond     (118,236)  The river's end: lily pads and water plants
///
///   Footpaths and ramps are painted into the terrain as Dirt; there are no path models.
/// </summary>
public static class VerdantVale
{
    /// <summary>
    /// Copied into WorldDef.Name by Run. The dungeon entrance list pairs it with the other map keys
    /// used there.
    /// </summary>
    public const string MapName = "verdant_vale";
    /// <summary>
    /// Copied into WorldDef.DisplayName.
    /// </summary>
    public const string Title = "Verdant Vale";

    /// <summary>
    /// Side of the map in metres, and also the cell count per side of the 1 m heightfield. The
    /// per-vertex arrays therefore hold (Size + 1)² = 66049 entries, indexed z * (Size + 1) + x.
    /// </summary>
    public const int Size = 256;
    /// <summary>
    /// Passed to MeshBuilder.BuildMap as the chunk size, so the 256 m side divides into four chunk
    /// widths.
    /// </summary>
    public const float ChunkSize = 64f;

    /// <summary>Playable rectangle — monsters, player spawns and loot all stay in here.</summary>
    public const float PlayMin = 8f;
    /// <summary>
    /// Each side keeps an 8 m margin. ClampPlay clamps design sampling to this square, TryPlace
    /// rejects ordinary props within 1 m of its edges, and RegionAt sends anything outside it to
    /// the backdrop scatter.
    /// </summary>
    public const float PlayMax = 248f;

    /// <summary>
    /// Classify paints a triangle as water when its centroid sits below this height. TryPlace
    /// refuses ground lower than WaterLevel + 0.3 unless allowWater is set, and lilies are placed
    /// at -0.38, just above it.
    /// </summary>
    public const float WaterLevel = -0.40f;

    /// <summary>Height the terrain rises to past the far edges of the playable rectangle.</summary>
    public const float RimHeight = 2f;

    /// <summary>
    /// Used in the shown code only as the warp amplitude on the river floodplain edge in ValleySdf.
    /// </summary>
    public const float KitScale = 2.5f;

    /// <summary>Terrain elevations: the design height in metres.</summary>
    public const float TierValley = 0f, TierMain = 3f, TierHigh = 6f, TierCrypt = 9f;

    /// <summary>
    /// Base of every noise salt (Seed + n) and the seed of the Generator's random stream. Changing
    /// it reshapes every noise-driven edge, patch and scattered prop at once.
    /// </summary>
    private const uint Seed = 3122552557u;

    /// <summary>
    /// In Classify, triangles inside the walls and within this distance of TownCenter are paved
    /// stone.
    /// </summary>
    public const float PlazaRadius = 10f;
    /// <summary>
    /// Bounds of the town wall ring. Classify treats the inside as town ground, and BuildTownWalls
    /// runs its wall pieces along these four edges, leaving gate gaps at x 187.5–192.5 on the north
    /// and south and z 169.5–174.5 on the west.
    /// </summary>
    public const float WallX0 = 165f, WallX1 = 215f, WallZ0 = 149.5f, WallZ1 = 194.5f;
    /// <summary>
    /// Half side of the arena's 30 m walled square. The same value bounds the PvP zone volume, the
    /// sand paint and the arena exclusion, which reaches 3 m further out.
    /// </summary>
    public const float ArenaHalf = 15f;
    /// <summary>
    /// Fence rectangle of the yard, 30 m by 35 m. Twelve 2.5 m fence slots from x 72.25 and
    /// fourteen from z 79.75 tile exactly from edge to edge.
    /// </summary>
    public const float YardX0 = 71f, YardX1 = 101f, YardZ0 = 78.5f, YardZ1 = 113.5f;
    /// <summary>
    /// Radius of the palisade circle. InExclusion keeps scatter a further 2 m out.
    /// </summary>
    public const float OrcCampRadius = 11f;
    /// <summary>
    /// The z of each crossing. BuildLayout reads the river's x at these z values to centre each
    /// bridge, and several routes and ramps run along these lines.
    /// </summary>
    public const float BridgeAZ = 96f, BridgeBZ = 172f;
    /// <summary>
    /// The deck spans z ± 2.25, making each bridge 4.5 m wide.
    /// </summary>
    public const float BridgeHalfWidth = 2.25f;
    /// <summary>
    /// The deck box runs from y 0 up to this height. The end wedges start at -0.35 and rise to it.
    /// </summary>
    public const float BridgeDeckTop = 0.35f;

    /// <summary>
    /// Holds the first world built by Get for the rest of the process. A later call with a
    /// different catalog still gets this instance.
    /// </summary>
    private static WorldDef? _cached;

    /// <summary>Bank width for the river: how far past the bed the channel shallows out.</summary>
    private const float Bank = 4.2f;

    /// <summary>
    /// Key prefixes for the kit folders. TargetHeight and TrunkRadiusModel test model keys against
    /// them, and a few placements join them with a bare name.
    /// </summary>
    private const string Q = "nature/", V = "village/", M = "medieval/", H = "halloween/", D = "dungeon/";

    /// <summary>
    /// Centre of the town plateau, the plaza, the well and the safe zone box.
    /// </summary>
    public static readonly Vector2 TownCenter = new(190, 172);
    /// <summary>
    /// Half extents of the town's rounded rectangle in TownSdf, so the plateau covers about x
    /// 162–218 and z 146–198 before rounding and warp. The wall ring sits inside this.
    /// </summary>
    public static readonly Vector2 TownHalf = new(28, 26);

    /// <summary>Where a character enters the realm, just south of the town well.</summary>
    public static readonly Vector2 PlazaSpawn = new(190, 179);

    /// <summary>
    /// Centre of the arena square. BuildArena, ArenaSdf, Classify, InExclusion and the sparring bot
    /// spawn all measure from it.
    /// </summary>
    public static readonly Vector2 ArenaCenter = new(60, 204);
    /// <summary>
    /// Centre point used for the graveyard landmark, gate x positions and lantern facing. The fence
    /// itself comes from the Yard constants.
    /// </summary>
    public static readonly Vector2 GraveyardCenter = new(86, 96);

    // ── Compositions ─────────────────────────────────────────────────────────────
    // Every feature in the vale is a point and a shape around it; the terrain, the surfaces and the props all
    // read them from here.

    public static readonly Vector2 BayCenter = new(86, 94), BayHalf = new(22, 28);

    /// <summary>
    /// The terrace is the union of this ellipse and two rounded rectangles, all lifted to TierHigh
    /// by DesignHeight.
    /// </summary>
    public static readonly Vector2 TerraceCenter = new(42, 40), TerraceRadii = new(34, 28);

    /// <summary>
    /// Second part of the terrace union, a 36 by 56 m rectangle with 6 m rounded corners.
    /// </summary>
    public static readonly Vector2 TerraceRectCenter = new(78, 36), TerraceRectHalf = new(18, 28);

    /// <summary>
    /// Third part of the terrace union, covering the north-west corner.
    /// </summary>
    public static readonly Vector2 TerraceNwCenter = new(28, 20), TerraceNwHalf = new(24, 16);

    /// <summary>
    /// An ellipse lifted to TierCrypt. It also bounds the crypt-top scatter region, the dirt paint
    /// on the hilltop and the places the boss ring's pillars may stand.
    /// </summary>
    public static readonly Vector2 CryptTopCenter = new(38, 34), CryptTopRadii = new(22, 17);

    /// <summary>
    /// Spawn point of the vampire lord. Scatter stays BossClearRadius (14 m) away from it, and both
    /// the pillar ring and the crypt search measure out from it.
    /// </summary>
    public static readonly Vector2 BossPoint = new(36, 32);

    /// <summary>
    /// Site of the second dungeon entrance. PlaceProps reserves a 10 m square around it.
    /// </summary>
    public static readonly Vector2 EmberfallGate = new(226, 66);

    /// <summary>
    /// Site of the crypt dungeon entrance and its arch, also reserved from scatter by a 10 m
    /// square.
    /// </summary>
    public static readonly Vector2 CryptEntrance = new(54, 40);
    /// <summary>
    /// Quest camp positions. Each gets an NPC spawn, a reserved 10 m square and hand-placed props
    /// in BuildQuestCamps.
    /// </summary>
    public static readonly Vector2 HuntingCamp = new(172, 118);
    /// <summary>
    /// The gravekeeper's post sits just east of the yard fence at x 101.
    /// </summary>
    public static readonly Vector2 GravekeeperPost = new(106, 100);
    /// <summary>
    /// The fisher's camp sits on the west bank near the south bridge.
    /// </summary>
    public static readonly Vector2 FishersCamp = new(98, 172);
    /// <summary>
    /// Only names the landmark. The fen has no height shape of its own here, and its frogs are
    /// spawned by fixed coordinates.
    /// </summary>
    public static readonly Vector2 FenCenter = new(48, 165);
    /// <summary>
    /// The orc rise is an ellipse lifted to TierHigh. Its top is reached by the orc_rise_sw and
    /// orc_rise_east ramps.
    /// </summary>
    public static readonly Vector2 OrcRiseCenter = new(208, 52), OrcRiseRadii = new(24, 17);
    /// <summary>
    /// Centre of the palisade, the bonfire and the dirt patch painted within 10 m.
    /// </summary>
    public static readonly Vector2 OrcCamp = new(208, 50);
    /// <summary>
    /// An ellipse lifted to TierHigh at the end of the meadow route.
    /// </summary>
    public static readonly Vector2 KnollCenter = new(226, 222), KnollRadii = new(13, 11);
    /// <summary>
    /// Centre of the pillar ring, altar and flower circle. It is kept 8.5 m clear of scatter.
    /// </summary>
    public static readonly Vector2 Shrine = new(156, 40);
    /// <summary>
    /// The pond's bed is cut by ChannelDepth around this point, and its basin is lowered by
    /// ValleySdf within about 20 m.
    /// </summary>
    public static readonly Vector2 PondCenter = new(118, 236);

    /// <summary>The river as a control polyline (north to south) — the WHOLE of Verdant Vale's water.</summary>
    /// <remarks>The river itself is the Catmull-Rom spline through these knots, 10 steps apiece (BuildRiver).</remarks>
    private static readonly Vector2[] RiverControl =
    {
        new(112, -8),  new(113, 18),   // enter the north edge
        new(106, 44),  new(112, 70),
        new(124, 94),  new(121, 116),
        new(110, 138), new(114, 160),
        new(123, 182), new(126, 204),
        new(119, 224), new(118, 236),  // into the Mirror Pond
    };

    /// <summary>The ramps, routes, bridges and paths of the vale. Built once, then shared by the terrain, the
    /// surface paint and the props.</summary>
    public static IReadOnlyList<Ramp> Ramps => Layout.Ramps;
    /// <summary>
    /// These accessors hand out the same arrays stored in LayoutData, so changing an element
    /// changes it for every reader.
    /// </summary>
    public static IReadOnlyList<Route> Routes => Layout.Routes;
    /// <summary>
    /// Bridge X0 and X1 are known only after the river has been measured, which is why the ramps
    /// and routes that use them are built afterwards.
    /// </summary>
    public static IReadOnlyList<Bridge> Bridges => Layout.Bridges;
    /// <summary>
    /// Holds every route line plus three extra walkways. Classify paints these as dirt, and prop
    /// placement keeps clear of them.
    /// </summary>
    public static IReadOnlyList<PathLine> Paths => Layout.Paths;

    /// <summary>
    /// The default Lazy constructor runs BuildLayout once, even under concurrent first access, and
    /// then shares the result.
    /// </summary>
    static readonly Lazy<LayoutData> _layout = new(BuildLayout);
    /// <summary>
    /// Reading this inside BuildLayout would re-enter the running Lazy, so the layout code works on
    /// its local copy instead.
    /// </summary>
    public static LayoutData Layout => _layout.Value;

    static readonly object _cacheLock = new();
    /// <summary>
    /// Returns one cached world for the whole process. The catalog only matters on the first call.
    /// </summary>
    public static WorldDef Get(ModelCatalog catalog)
    {
        // The lock keeps two concurrent first calls from building two worlds. Without it both
        // could run the whole generator.
        lock (_cacheLock)
            return _cached ??= Build(catalog);
    }

    /// <summary>
    /// Builds a new world every time with a new Generator. Because the noise and the random stream
    /// are seeded, the same code and catalog give the same props.
    /// </summary>
    public static WorldDef Build(ModelCatalog catalog) => new Generator(catalog).Run();

    /// <summary>
    /// Tree and ground-cover pools used by the scatter passes. A repeated entry takes more than one
    /// slot in its pool.
    /// </summary>
    private static readonly string[] Broadleaf = { "nature/Tree", "nature/Tree_2", "nature/Tree_3", "nature/Tree_4", "nature/Tree_5" };
    private static readonly string[] BroadleafLight = { "nature/Tree", "nature/Tree_5" };
    /// <summary>
    /// Pine_4 fills three of the four slots here.
    /// </summary>
    private static readonly string[] Pines = { "nature/Pine_4", "nature/Pine_3", "nature/Pine_4", "nature/Pine_4" };
    private static readonly string[] PinesTall = { "nature/Pine_2", "nature/Pine" };
    private static readonly string[] Twisted = { "nature/Twisted_Tree", "nature/Twisted_Tree_2", "nature/Twisted_Tree_3", "nature/Twisted_Tree_4", "nature/Twisted_Tree_5" };
    private static readonly string[] DeadTrees = { "nature/Dead_Tree_2", "nature/Dead_Tree_3", "nature/Dead_Tree_4", "nature/Dead_Tree_5" };
    /// <summary>
    /// Spooky trees for the graveyard and gloom scatter. TargetHeight gives the two large ones 6–8
    /// m and the others 4–6 m.
    /// </summary>
    private static readonly string[] SpookyTrees = { "halloween/tree_dead_large", "halloween/tree_dead_medium", "halloween/tree_dead_small", "halloween/tree_dead_large_decorated" };
    private static readonly string[] AutumnPines = { "halloween/tree_pine_orange_large", "halloween/tree_pine_orange_medium", "halloween/tree_pine_yellow_large", "halloween/tree_pine_yellow_medium" };
    /// <summary>
    /// Backdrop fillers. TrunkRadiusModel returns its 0.05 fallback for the medieval kit.
    /// </summary>
    private static readonly string[] FillerTrees = { "medieval/tree_single_B", "medieval/trees_A_medium", "medieval/trees_A_small", "medieval/tree_single_A" };
    private static readonly string[] Rocks = { "nature/Rock_Medium", "nature/Rock_Medium_2", "nature/Rock_Medium_3" };
    private static readonly string[] Pebbles = { "nature/Pebble_Round", "nature/Pebble_Round_2", "nature/Pebble_Round_3", "nature/Pebble_Square", "nature/Pebble_Square_2", "nature/Pebble_Square_4", "nature/Pebble_Square_6" };
    /// <summary>
    /// Flower_Single_2 appears twice. The town plaza ring uses only the first three entries,
    /// through i % 3.
    /// </summary>
    private static readonly string[] Flowers = { "nature/Flower_Single_2", "nature/Flower_Group_2", "nature/Flower_Single_2", "nature/Flower_Petal", "nature/Flower_Petal_3", "nature/Flower_Petal_5" };
    /// <summary>
    /// Grass takes two of the five slots.
    /// </summary>
    private static readonly string[] Grasses = { "nature/Grass", "nature/Grass", "nature/Grass_Wispy_2", "nature/Tall_Grass", "nature/Clover" };

    /// <summary>
    /// Uniform Catmull-Rom interpolation between p1 and p2, using p0 and p3 only to shape the
    /// tangents. At t = 0 the terms reduce to p1, and at t = 1 they sum to p2, so neighbouring
    /// spans meet exactly at each knot.
    /// </summary>
    private static Vector2 CatmullRom(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
    {
        // a holds t² and b holds t³ for the cubic.
        float a = t * t, b = a * t;
        return 0.5f * ((2f * p1) + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * a
            + (-p0 + 3f * p1 - 3f * p2 + p3) * b);
    }

    /// <summary>
    /// Samples the control knots into a dense polyline. With 12 knots there are 11 spans of 10
    /// samples each, plus the final knot, for 111 points running north to south.
    /// </summary>
    private static Vector2[] BuildRiver()
    {
        var pts = new List<Vector2>();
        var c = RiverControl;
        for (int i = 0; i < c.Length - 1; i++)
        {
    // At the first span the missing previous knot is clamped to the span's own start, and at the
    // last span the missing next knot is clamped to the end.
    var p0 = c[Math.Max(i - 1, 0)];
    var p1 = c[i];
    var p2 = c[i + 1];
    var p3 = c[Math.Min(i + 2, c.Length - 1)];
    // Samples run s / 10 = 0.0 to 0.9, so each span's end point is left to the next span's first
    // sample.
    for (int s = 0; s < 10; s++)
        pts.Add(CatmullRom(p0, p1, p2, p3, s / 10f));
        }
        // The last span never reaches t = 1, so the final knot is added by hand to end exactly in
        // the pond.
        pts.Add(c[^1]);
        return pts.ToArray();
    }

    /// <summary>The river's CENTRELINE X at a given z, on the same polyline <c>RiverDistance</c> measures.</summary>
    public static float RiverXAt(float z)
    {
        // Walks the sampled river in order and interpolates on the first segment whose z-range
        // contains z. For example, on a segment from (110, 138) to (114, 160), z = 149 gives t =
        // 0.5 and x = 112.
        var pts = Layout.River;
        for (int i = 0; i + 1 < pts.Length; i++)
        {
            var a = pts[i];
            var b = pts[i + 1];
            if ((a.Y <= z && b.Y >= z) || (a.Y >= z && b.Y <= z))
            {
                // A segment with no change in z would divide by zero, so it takes t = 0 and
                // returns its start x.
                float t = MathF.Abs(b.Y - a.Y) < 1e-6f ? 0f : (z - a.Y) / (b.Y - a.Y);
                return a.X + (b.X - a.X) * t;
            }
        }

        // A z outside every segment's range falls through to the last point's x.
        return pts[^1].X;    // past the river's last knot
    }

    /// <summary>
    /// Order matters here. The river comes first because the bridges measure water depth against
    /// it, and the bridges come before the ramps and routes because their ends are set from each
    /// bridge's X0 and X1.
    /// </summary>
    private static LayoutData BuildLayout()
    {
        // L is filled in stages and returned at the end, and that return becomes the value of
        // Layout.
        var L = new LayoutData { River = BuildRiver() };

        // The same search as RiverXAt, run on L.River directly. RiverXAt goes through Layout,
        // whose Lazy is still running this factory.
        float RiverX(float z)
        {
            var pts = L.River;
            for (int i = 0; i + 1 < pts.Length; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                if ((a.Y <= z && b.Y >= z) || (a.Y >= z && b.Y <= z))
                    return a.X + (b.X - a.X) * ((z - a.Y) / (b.Y - a.Y));
            }

            return pts[^1].X;
        }

        // ── Bridges ──
        // Each deck spans the water's own width at its z.
        Bridge MakeBridge(string name, float x0, float z)
        {
            // Scans 14 m either side of the centreline in 0.25 m steps and keeps the span where
            // ChannelDepth is above 0.005. It then pads 1 m and rounds outward to whole metres:
            // water from 109.3 to 118.6 gives a deck from 108 to 120. If no sample is wet, the
            // deck is floor(x0 - 1) to ceil(x0 + 1).
            float minX = x0, maxX = x0;
            for (float xx = x0 - 14f; xx <= x0 + 14f; xx += 0.25f)

                if (ChannelDepth(RiverDistance(L.River, new Vector2(xx, z)), new Vector2(xx, z)) > 0.005f)
                {
                    minX = MathF.Min(minX, xx);
                    maxX = MathF.Max(maxX, xx);
                }

            // Rounding outward means the deck always covers at least the measured wet span plus 1
            // m on each bank.
            return new Bridge(name, MathF.Floor(minX - 1f), MathF.Ceiling(maxX + 1f), z);
        }
        // The north bridge sits at z 96, the line that also runs through the yard's east and west
        // gates.
        var nb = MakeBridge("north_bridge", RiverX(BridgeAZ), BridgeAZ);
        // The south bridge sits at z 172, the west-gate line of the town.
        var sb = MakeBridge("south_bridge", RiverX(BridgeBZ), BridgeBZ);
        L.Bridges = new[] { nb, sb };

        // ── Ramps ──
        L.Ramps = new[]
        {
            new Ramp("north_bridge_east", new(nb.X1 + 4, BridgeAZ), new(nb.X1 + 16, BridgeAZ), 0f, 3f, 3.5f),
            new Ramp("south_bridge_east", new(sb.X1 + 4, BridgeBZ), new(sb.X1 + 16, BridgeBZ), 0f, 3f, 3.5f),
            new Ramp("south_bridge_west", new(sb.X0 - 4, BridgeBZ), new(sb.X0 - 16, BridgeBZ), 0f, 3f, 3.5f),
            new Ramp("town_west", new(153.5f, BridgeBZ), new(163.5f, BridgeBZ), TierMain, TierHigh, 3.5f),
            new Ramp("town_north", new(190f, 136f), new(190f, 147.5f), TierMain, TierHigh, 3.5f),
            new Ramp("town_south", new(190f, 208f), new(190f, 196.5f), TierMain, TierHigh, 3.5f),
            new Ramp("graveyard_west", new(68f, BridgeAZ), new(56f, BridgeAZ), TierValley, TierMain, 3.5f),
            new Ramp("graveyard_south", new(86f, 118f), new(86f, 130f), TierValley, TierMain, 3.5f),
            new Ramp("crypt_stair", new(86f, 74f), new(86f, 56f), TierValley, TierHigh, 4f),
            new Ramp("crypt_top", new(68f, 34f), new(56f, 34f), TierHigh, TierCrypt, 3.5f),
            new Ramp("terrace_south", new(30f, 77f), new(30f, 64f), TierMain, TierHigh, 3.5f),
            new Ramp("orc_rise_sw", new(190f, 74f), new(198f, 63f), TierMain, TierHigh, 3.5f),
            new Ramp("orc_rise_east", new(242f, 52f), new(229f, 52f), TierMain, TierHigh, 3.5f),
            new Ramp("knoll", new(203f, 222f), new(216f, 222f), TierMain, TierHigh, 3.5f),
        };

        // ── Routes: where a visitor walks, by region ──
        var start = PlazaSpawn;
        // Runs from the plaza spawn out of the west gate on z 172 and down the town_west ramp. It
        // then descends the south bridge's east ramp, crosses the deck and climbs the west ramp to
        // the west bank.
        var townExit = new[] { start, new Vector2(186.5f, 176.5f), new(185, BridgeBZ), new(175, BridgeBZ), new(163, BridgeBZ), new(152, BridgeBZ), new(sb.X1 + 16, BridgeBZ), new(sb.X1 + 4, BridgeBZ), new(sb.X0 - 4, BridgeBZ), new(sb.X0 - 16, BridgeBZ) };
        // Runs east of the well, north out of the north gate gap and down the town_north ramp from
        // 147.5 to 136, then on to (188, 118).
        var townEntrance = new[] { start, new Vector2(193.5f, 176.5f), new(195, BridgeBZ), new(193.5f, 166), new(190, 162), new(190, 147.5f), new(190, 136), new(188, 118) };
        // Goes down the north bridge's east ramp, across the deck and west along z 96 through the
        // yard's east gate at x 101.
        var wood = new[] { new Vector2(170, 104), new(nb.X1 + 16, BridgeAZ), new(nb.X1 + 4, BridgeAZ), new(nb.X0 - 4, BridgeAZ), new(YardX1, BridgeAZ), new(89, BridgeAZ) };
        // Goes north through the yard's north gate, up crypt_stair from z 74 to 56, then west up
        // the crypt_top ramp onto the crypt plateau.
        var yard = new[] { new Vector2(86, 90), new(86, 78), new(86, 74), new(86, 56), new(68, 34), new(56, 34), new(42, 34) };
        // Crosses the fen to the arena's north opening at x 60. The wall line sits at z 189, so
        // (60, 188) is just outside and (60, 199) is inside.
        var fen = new[] { new Vector2(84, 174), new(66, 180), new(60, 188), new(60, 199) };
        // Climbs the orc_rise_sw ramp, from its low end at (190, 74) to its top at (198, 63), and
        // ends inside the palisade gap.
        var camp = new[] { new Vector2(192, 100), new(190, 74), new(198, 63), new(205, 55) };
        var forest = new[] { new Vector2(170, 104), new(160, 70), new(156, 45) };
        // Leaves by the south gate, runs down town_south and across the meadow, then climbs the
        // knoll ramp.
        var meadow = new[] { start, new Vector2(190, 185), new(190, 196.5f), new(190, 208), new(196, 218), new(203, 222), new(216, 222), new(224, 222) };

        // LinesUp joins runs end to end, so each town departure carries on into its region. Crypt
        // Hill, for instance, is 8 + 6 + 7 = 21 waypoints, with a straight leg from (188, 118) to
        // (170, 104) where two runs meet.
        L.Routes = new[]
        {
            new Route("Meadow", meadow),
            new Route("Whisperwood", LinesUp(townEntrance, camp)),
            new Route("Old Shrine", LinesUp(townEntrance, forest)),
            new Route("Old Graveyard", LinesUp(townEntrance, wood)),
            new Route("Crypt Hill", LinesUp(townEntrance, wood, yard)),
            new Route("Ruined Arena", LinesUp(townExit, fen)),
        };

        // ── Walkways, painted into the terrain afterwards ──
        var paths = new List<PathLine>();
        // Every route becomes a 1.75 m half-width walkway named after its region. Routes that
        // share a start overlap on the same ground.
        foreach (var r in L.Routes)
            paths.Add(new PathLine($"route:{r.Region}", r.Waypoints, 1.75f));
        // Links the foot of the south bridge's west ramp to the graveyard_south ramp and the
        // yard's south gate.
        paths.Add(new PathLine("west_link", new Vector2[]
        {
            new(sb.X0 - 16, BridgeBZ), new(90, 160), new(86, 130), new(86, 118), new(86, 100)
        }, 1.75f));
        // A loop over the terrace that uses the graveyard_west, terrace_south and crypt_top ramps.
        paths.Add(new PathLine("terrace_loop", new Vector2[]
        {
            new(83, BridgeAZ), new(68, BridgeAZ), new(56, BridgeAZ), new(42, 90), new(30, 77), new(30, 64), new(48, 60), new(68, 46), new(68, 34)
        }, 1.75f));
        // Half width 2, the only walkway wider than 1.75. BuildPathDistances and PathDistance both
        // subtract the 0.25 difference, so this street counts as 0.25 m closer everywhere.
        paths.Add(new PathLine("market_street", new Vector2[] { new(195, BridgeBZ), new(213, BridgeBZ) }, 2f));
        // Paths are stored only after all routes exist, because each route contributes its own
        // line.
        L.Paths = paths.ToArray();

        // The returned object becomes Layout's value and is shared by everything after it.
        return L;
    }

    /// <summary>Joins several waypoint runs into one route.</summary>
    internal static Vector2[] LinesUp(params Vector2[][] parts)
    {
        // Plain concatenation with no deduplication. A shared point shows up twice, giving a
        // zero-length segment, and SegmentDistance handles that with its degenerate case.
        var all = new List<Vector2>();
        foreach (var part in parts)
            all.AddRange(part);
        return all.ToArray();
    }

    /// <summary>
    /// A linear soft step centred on d = 0. It gives 1 for d ≤ -width/2, 0 for d ≥ width/2 and a
    /// straight line between: with width 1.4, d = -0.35 gives 0.85, d = 0 gives 0.5 and d = 0.7
    /// gives 0. A negative SDF value (inside) therefore pulls toward full weight.
    /// </summary>
    internal static float Mask(float d, float width) => Math.Clamp(0.5f - d / width, 0f, 1f);

    /// <summary>
    /// Unclamped linear blend. DesignHeight keeps t within 0..1 by feeding it Mask values.
    /// </summary>
    internal static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// Clamped smoothstep 3t² − 2t³. For example, t = 0.25 gives 0.15625 and t = 0.5 gives 0.5,
    /// with zero slope at both ends.
    /// </summary>
    internal static float Smooth(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3 - 2 * t);
    }

    // ═════════════════════════════════════════════════════════════════════
    // THE PLAN: a signed-distance field per feature, blended into one design height.
    // ═════════════════════════════════════════════════════════════════════

    internal static float EllipseSdf(Vector2 p, Vector2 c, Vector2 r)
    {
        // An approximate ellipse distance: normalised radius minus one, scaled by the shorter
        // radius. It is exact along the short axis and shrinks distances along the long one. With
        // radii (22, 17), a point 44 m out on the long axis reports 17 rather than 22, but the
        // sign is always right, so inside and outside tests hold.
        float k = ((p - c) / r).Length() - 1f;
        return k * MathF.Min(r.X, r.Y);
    }

    internal static float RectSdf(Vector2 p, Vector2 c, Vector2 half, float round)
    {
        // Exact rounded-rectangle distance. Corners are rounded by round while the outer extent
        // stays at half, so with BayHalf (22, 28) and round 8 the bay still reaches 22 m and 28 m
        // from its centre along the axes.
        var q = Vector2.Abs(p - c) - (half - new Vector2(round));
        return Vector2.Max(q, Vector2.Zero).Length() + MathF.Min(MathF.Max(q.X, q.Y), 0f) - round;
    }

    /// <summary>
    /// Projects p onto the segment and clamps t to 0..1 so the nearest point stays within a and b.
    /// A segment shorter than about 3e-5 m takes t = 0 and measures to a.
    /// </summary>
    internal static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b, out float t)
    {
        var ab = b - a;
        float ab2 = ab.LengthSquared();
        t = ab2 < 1e-9f ? 0f : Math.Clamp(Vector2.Dot(p - a, ab) / ab2, 0f, 1f);
        return Vector2.Distance(p, a + ab * t);
    }

    /// <summary>Distance from a point to a polyline.</summary>
    internal static float PolylineDistance(Vector2 p, Vector2[] pts)
    {
        // With fewer than two points no segment is tested, and the result stays float.MaxValue.
        float best = float.MaxValue;
        for (int i = 0; i + 1 < pts.Length; i++)
            best = MathF.Min(best, SegmentDistance(p, pts[i], pts[i + 1], out _));
        return best;
    }

    /// <summary>Distance from a point to the RIVER, skipping segments whose z-range is already too far away.</summary>
    internal static float RiverDistance(Vector2[] river, Vector2 p)
    {
        // Gives the same answer as PolylineDistance over the river but skips most segments. The
        // distance to a segment is at least the gap between p.Y and its z-range, so once that gap
        // exceeds the best so far, the segment cannot win.
        float best = float.MaxValue;
        for (int i = 0; i + 1 < river.Length; i++)
        {
            var a = river[i];
            var b = river[i + 1];
            // Either p lies north of the segment by more than best, or south of it by more than
            // best.
            if (MathF.Min(a.Y, b.Y) - p.Y > best || p.Y - MathF.Max(a.Y, b.Y) > best)
                continue;     // nothing here can beat <c>best</c>

            best = MathF.Min(best, SegmentDistance(p, a, b, out _));
        }

        return best;
    }

    /// <summary>
    /// Half width of the fully deep bed: 2.6 m, shifted by 0.6 times the noise, so a noise value of
    /// 0.5 gives 2.9 m.
    /// </summary>
    private static float BedHalfWidth(Vector2 p) => 2.6f + 0.6f * ZoneNoise.Fbm(p.X, p.Y, 30f, 2, Seed + 71);

    internal static bool OnBeach(float riverDist, Vector2 p)
    {
        // Sand reaches past the whole bank by a further 1.6 m plus a noisy wobble. With zero noise
        // that is 2.6 + 4.2 + 1.6 = 8.4 m from the centreline, or 14.5 m around the pond centre.
        float wobble = 0.8f * ZoneNoise.Fbm(p.X, p.Y, 7f, 2, Seed + 72);
        return riverDist < BedHalfWidth(p) + Bank + 1.6f + wobble || Vector2.Distance(p, PondCenter) < 14.5f + wobble;
    }

    /// <summary>How deep the river and the pond cut into the ground here: 1 in the bed, easing to 0 across the bank.</summary>
    internal static float ChannelDepth(float riverDist, Vector2 p)
    {
        // Inside the bed the depth is 1, and it falls off by smoothstep across the next Bank
        // metres. With hw = 2.6 and riverDist = 4.7, the fraction is 2.1 / 4.2 = 0.5, so c = 0.5.
        float hw = BedHalfWidth(p);
        float c = riverDist <= hw ? 1f : 1f - Smooth((riverDist - hw) / Bank);
        // The pond's bed: its own point, so it bites in before the river's own nearest sample reaches it.
        float d = Vector2.Distance(p, PondCenter);
        // The pond is full depth within 8 m and fades to 0 by 12.5 m, following the same
        // smoothstep curve.
        float pond = d <= 8 ? 1f : 1f - Smooth((d - 8f) / 4.5f);
        // Taking the larger lets the pond and the river merge into one cut without deepening each
        // other.
        return MathF.Max(c, pond);
    }

    /// <summary>A low-frequency warp so plan curves break into irregular lobes instead of clean shapes.</summary>
    internal static float Warp(Vector2 p, float amp, uint salt) => amp * ZoneNoise.Fbm(p.X, p.Y, 22f, 2, Seed + salt);

    /// <summary>The low ground: the river's floodplain, the graveyard's bay and the pond's basin.</summary>
    internal static float ValleySdf(Vector2 p, float riverDist)
    {
        // The floodplain is everything within about 17 m of the centreline. The warp roughens the
        // edge by up to KitScale times the noise.
        float river = riverDist - (17f + Warp(p, KitScale, 11));
        float bay = RectSdf(p, BayCenter, BayHalf, 8f) + Warp(p, 2f, 12);
        float pond = Vector2.Distance(p, PondCenter) - 20f + Warp(p, 2f, 13);
        // Min of the three SDFs is their union: a point is valley if it lies inside any of the
        // three shapes.
        return MathF.Min(river, MathF.Min(bay, pond));
    }

    /// <summary>
    /// Only a light warp, so the plateau edge stays close to the rectangle that the walls follow.
    /// </summary>
    internal static float TownSdf(Vector2 p) => RectSdf(p, TownCenter, TownHalf, 4f) + Warp(p, 0.6f, 21);

    /// <summary>
    /// The union of the ellipse and two rectangles, then warped once.
    /// </summary>
    internal static float TerraceSdf(Vector2 p) =>
        MathF.Min(MathF.Min(EllipseSdf(p, TerraceCenter, TerraceRadii), RectSdf(p, TerraceRectCenter, TerraceRectHalf, 6f)),
            RectSdf(p, TerraceNwCenter, TerraceNwHalf, 6f)) + Warp(p, 2f, 22);

    /// <summary>
    /// Its negative inside drives the TierCrypt lift, the dirt paint, the CryptTop region and
    /// OnCryptTop.
    /// </summary>
    internal static float CryptTopSdf(Vector2 p) => EllipseSdf(p, CryptTopCenter, CryptTopRadii) + Warp(p, 1.5f, 23);

    /// <summary>
    /// The orc rise's SDF, used both for its TierHigh lift and for the OrcRise scatter region.
    /// </summary>
    internal static float OrcRiseSdf(Vector2 p) => EllipseSdf(p, OrcRiseCenter, OrcRiseRadii) + Warp(p, 2f, 24);

    /// <summary>
    /// The knoll's SDF, used both for its TierHigh lift and for the Knoll scatter region.
    /// </summary>
    internal static float KnollSdf(Vector2 p) => EllipseSdf(p, KnollCenter, KnollRadii) + Warp(p, 1.5f, 25);

    /// <summary>
    /// No warp and a 16 m half size, so the arena ground stays flat 1 m beyond the 15 m wall
    /// square.
    /// </summary>
    internal static float ArenaSdf(Vector2 p) => RectSdf(p, ArenaCenter, new Vector2(16f), 1f);

    /// <summary>How strongly a ramp owns this point (0..1), and the ramp's height here.</summary>
    internal static float RampBlend(Ramp r, Vector2 p, out float height)
    {
        // Unit direction from the low end to the high end, plus the run length.
        var dir = r.High - r.Low;
        float len = dir.Length();
        dir /= len;
        var rel = p - r.Low;
        float along = Vector2.Dot(rel, dir);
        // The 2D cross product with a unit vector gives the perpendicular distance from the ramp's
        // centre line.
        float across = MathF.Abs(rel.X * dir.Y - rel.Y * dir.X);
        // t is clamped, so the height holds at LowHeight before the start and at HighHeight past
        // the end.
        float t = Math.Clamp(along / len, 0f, 1f);
        // Height along the ramp is a straight line between its two end heights.
        height = Lerp(r.LowHeight, r.HighHeight, t);
        // Positive only once p is more than 3 m past either end, so full weight carries to 2.5 m
        // beyond each end and fades out by 3.5 m.
        float beyond = MathF.Max(-along - 3f, along - len - 3f);
        // Across the ramp the weight is 1 within HalfWidth and 0 at HalfWidth + 1. For a 3.5 m
        // ramp that means a flat 7 m band fading out by 4.5 m from the centre line.
        return Mask(across - r.HalfWidth - 0.5f, 1f) * Mask(beyond, 1f);
    }

    /// <summary>
    /// Starts at TierMain and lerps toward each feature's tier by its mask, so later layers win
    /// where shapes overlap: the crypt top overrides the terrace, and the terrace overrides the
    /// valley. Deep in the river the valley gives 0, the channel subtracts 1 to reach -1, and that
    /// is below WaterLevel.
    /// </summary>
    internal static float DesignHeight(Vector2 p, float riverDist, Ramp[] ramps)
    {
        float h = TierMain;
        h = Lerp(h, TierValley, Mask(ValleySdf(p, riverDist), 1.4f));
        h = Lerp(h, TierHigh, Mask(TownSdf(p), 1.2f));
        h = Lerp(h, TierHigh, Mask(TerraceSdf(p), 1.8f));
        h = Lerp(h, TierCrypt, Mask(CryptTopSdf(p), 1.4f));
        h = Lerp(h, TierHigh, Mask(OrcRiseSdf(p), 1.4f));
        h = Lerp(h, TierHigh, Mask(KnollSdf(p), 1.4f));
        // The channel is cut after the plateaus so it bites into whatever floor is there, up to 1
        // m deep.
        h -= ChannelDepth(riverDist, p);
        // Ramps go last, in list order, so they override cuts and plateaus along their path.
        foreach (var ramp in ramps)
        {
            float w = RampBlend(ramp, p, out float rampHeight);
            // Only ramps with some weight at this point change h.
            if (w > 0f)
                h = Lerp(h, rampHeight, w);
        }
        return h;
    }

    /// <summary>How much rolling relief a point gets: flatter in the valley, the town, the arena and on the crypt top.</summary>
    internal static float UndulationAmp(Vector2 p, float riverDist)
    {
        // Each mask lowers the noise amplitude over its area, and later ones override. Open ground
        // keeps 0.6, the valley 0.12, the town 0.04 and the arena 0.05, while the crypt top gets
        // 0.3.
        float valley = Mask(ValleySdf(p, riverDist), 4f);
        // Shifting the town SDF by 2 keeps full flatness across the town, drops to half 2 m
        // outside it, and fades out 4 m outside.
        float town = Mask(TownSdf(p) - 2f, 4f);
        float arena = Mask(ArenaSdf(p), 4f);
        float crypt = Mask(CryptTopSdf(p), 4f);
        return Lerp(Lerp(Lerp(Lerp(0.6f, 0.12f, valley), 0.04f, town), 0.05f, arena), 0.3f, crypt);
    }

    /// <summary>
    /// Two octaves of noise weighted 0.75 and 0.25, a broad roll with finer detail on top. The
    /// result is scaled by UndulationAmp in BuildHeights.
    /// </summary>
    internal static float Undulation(Vector2 p) =>
        0.75f * ZoneNoise.Fbm(p.X, p.Y, 42f, 2, Seed + 31) + 0.25f * ZoneNoise.Fbm(p.X, p.Y, 9f, 2, Seed + 32);

    /// <summary>Raises the ground outside the playable rectangle: a tall rim on the north and west, a low one on the far sides.</summary>
    internal static float RimRise(Vector2 p)
    {
        // North and west edges get a steep wall, south and east a low lip, and a corner takes the
        // larger of the two.
        float rise = 0f;
        // How far p lies below PlayMin on x or z, whichever is further.
        float inside = MathF.Max(PlayMin - p.Y, PlayMin - p.X);
        if (inside > 0f)
        {
            // Climbs 4 m per metre, capped at 12. Past 3 m a noise-shaded bump of up to 4 m more
            // grows in over the next 4 m: at 2 m r is 8, and from 7 m out the full bump applies.
            float r = MathF.Min(inside * 4f, 12f);
            if (inside > 3f)
                r += 4f * MathF.Min(1f, (inside - 3f) / 4f) * (0.5f + 0.5f * ZoneNoise.Fbm(p.X, p.Y, 11f, 3, Seed + 41));
            rise = MathF.Max(rise, r);
        }

        // South and east rise 2.4 m per metre up to RimHeight, so the 2 m top is reached about
        // 0.83 m past PlayMax.
        float outside = MathF.Max(p.Y - PlayMax, p.X - PlayMax);
        if (outside > 0f)
            rise = MathF.Max(rise, MathF.Min(outside * 2.4f, RimHeight));
        // Zero inside the playable square, because both distances are then negative.
        return rise;
    }

    /// <summary>Random height range, in metres, for a scattered model.</summary>
    private static (float Min, float Max) TargetHeight(string model)
    {
        // The bare name after the first slash. A key with no slash makes IndexOf return -1, and
        // the whole key is kept.
        string name = model.Substring(model.IndexOf('/') + 1);
        // Checks run in order, so specific names come before their prefixes: Pine_2 and Pine
        // before Pine, Plant_Big before Plant, Grass_Wispy_2 before Grass, and Flower_Petal before
        // Flower.
        if (model.StartsWith(Q))
        {
            if (name.StartsWith("Twisted_Tree")) return (14f, 17f);
            if (name.StartsWith("Dead_Tree")) return (8f, 11f);
            if (name == "Pine_2" || name == "Pine") return (8.5f, 11f);
            if (name.StartsWith("Pine")) return (7f, 9.5f);
            if (name.StartsWith("Tree")) return (7.2f, 10.5f);
            if (name.StartsWith("Bush")) return (0.9f, 1.5f);
            if (name == "Fern") return (0.5f, 0.75f);
            if (name == "Plant_Big") return (1f, 1.4f);
            if (name.StartsWith("Plant")) return (0.6f, 1f);
            if (name == "Tall_Grass") return (0.7f, 0.95f);
            if (name == "Grass_Wispy_2") return (0.45f, 0.65f);
            if (name.StartsWith("Grass")) return (0.45f, 0.7f);
            if (name.StartsWith("Clover")) return (0.3f, 0.45f);
            if (name.StartsWith("Flower_Petal")) return (0.12f, 0.18f);
            if (name.StartsWith("Flower")) return (0.5f, 0.75f);
            if (name.StartsWith("Mushroom")) return (0.3f, 0.5f);
            if (name.StartsWith("Pebble")) return (0.15f, 0.25f);
            if (name.StartsWith("Rock_Medium")) return (0.8f, 2.4f);
        }
        if (model.StartsWith(H))
        {
            if (name == "tree_dead_large" || name == "tree_dead_large_decorated") return (6f, 8f);
            if (name.StartsWith("tree_dead")) return (4f, 6f);
            if (name.StartsWith("tree_pine")) return (7f, 9.5f);
        }
        if (model.StartsWith(M))
        {
            if (name.StartsWith("tree_single")) return (6.5f, 8.5f);
            if (name.StartsWith("trees_")) return (7f, 9f);
        }
        // Any model not listed gets a fixed 1 m, so FitRandom scales it to exactly 1 m tall.
        return (1f, 1f);
    }

    /// <summary>Trunk radius of a tree model, in model units.</summary>
    private static float TrunkRadiusModel(string model)
    {
        // Radius in model units. TryTree divides it by the model's half width to get the collider
        // fraction rs.
        string name = model.Substring(model.IndexOf('/') + 1);
        if (model.StartsWith(Q))
        {
            if (name.StartsWith("Twisted_Tree")) return 0.9f;
            if (name.StartsWith("Dead_Tree")) return 0.6f;
            // Pine_3 and Pine_5 get the thin trunk, while every other Pine key gets 0.35.
            if (name == "Pine_3" || name == "Pine_5") return 0.2f;
            if (name.StartsWith("Pine")) return 0.35f;
            return 0.45f;
        }
        if (model.StartsWith(H))
            return name.StartsWith("tree_pine") ? 0.2f : 0.18f;
        // Fallback for any other kit, including the medieval filler trees.
        return 0.05f;
    }

    /// <summary>
    /// A straight ramp from Low to High. DesignHeight blends the terrain toward it, Classify paints
    /// it as dirt, and InExclusion keeps scatter off it.
    /// </summary>
    public sealed record Ramp(string Name, Vector2 Low, Vector2 High, float LowHeight, float HighHeight, float HalfWidth)
    {
        /// <summary>
        /// Horizontal run, in metres.
        /// </summary>
        public float Length => Vector2.Distance(Low, High);
        /// <summary>
        /// Slope in degrees. A bridge ramp rising 3 m over 12 m gives atan(0.25) ≈ 14°, and
        /// crypt_stair, rising 6 m over 18 m, gives about 18.4°.
        /// </summary>
        public float SlopeDeg => MathF.Atan((HighHeight - LowHeight) / Length) * 180f / MathF.PI;
    }

    /// <summary>
    /// A walkway line. HalfWidth is measured against the 1.75 m baseline that the distance fields
    /// subtract.
    /// </summary>
    public sealed record PathLine(string Name, Vector2[] Points, float HalfWidth);

    /// <summary>
    /// A named chain of waypoints from the town to a region. It also becomes a walkway.
    /// </summary>
    public sealed record Route(string Region, Vector2[] Waypoints);

    /// <summary>
    /// Deck from X0 to X1 on the x axis, centred on Z. Its width comes from BridgeHalfWidth.
    /// </summary>
    public sealed record Bridge(string Name, float X0, float X1, float Z)
    {
        /// <summary>
        /// Length of the sloped wedge added beyond each deck end. InExclusion keeps scatter clear
        /// of it plus 3 m.
        /// </summary>
        public const float WedgeLength = 2.6f;
    }

    /// <summary>
    /// Mutable holder filled by BuildLayout. The arrays default to empty, so a reader never sees
    /// null.
    /// </summary>
    public sealed class LayoutData
    {
        public Vector2[] River = Array.Empty<Vector2>();
        public Ramp[] Ramps = Array.Empty<Ramp>();
        public PathLine[] Paths = Array.Empty<PathLine>();
        public Route[] Routes = Array.Empty<Route>();
        public Bridge[] Bridges = Array.Empty<Bridge>();
    }

    /// <summary>
    /// Single-use builder. Run must be called once, because it fills the heightfield, mesh and prop
    /// lists that later steps read.
    /// </summary>
    private sealed class Generator
    {
        /// <summary>
        /// Used only to resolve model bounds. A missing model makes Entry throw.
        /// </summary>
        private readonly ModelCatalog _cat;
        /// <summary>
        /// Taken from Layout in the constructor, which forces the layout to build first.
        /// </summary>
        private readonly LayoutData _L;
        /// <summary>
        /// Distance to the river centreline per heightfield vertex, stored by BuildHeights and
        /// averaged per triangle by EmitTerrainTri.
        /// </summary>
        private readonly float[] _riverDist;
        /// <summary>
        /// Distance to the nearest walkway per vertex, reduced by each path's extra half width.
        /// Vertices more than about 8 m from every segment keep the 1e6 fill.
        /// </summary>
        private readonly float[] _pathDist;

        /// <summary>Triangles steeper than 40° are painted as cliff stone.</summary>
        private const float CliffCos = 0.76604444f;
        /// <summary>
        /// Blocker grid cell size. 65 cells of 4 m cover 260 m, enough for positions from 0 to 256.
        /// </summary>
        private const float GridCell = 4f;
        private const int GridN = 65;
        /// <summary>
        /// Radius kept clear around BossPoint. The crypt search starts just beyond it, and the
        /// pillar ring sits at 14.8.
        /// </summary>
        private const float BossClearRadius = 14f;

        /// <summary>
        /// Sized with Size cells of 1 m, matching the (Size + 1)² vertex arrays.
        /// </summary>
        private readonly Heightfield _hf = new(Size, 1f);
        private readonly MeshBuilder _mesh = new();
        private readonly List<PropPlacement> _props = new();
        private readonly List<SpawnPoint> _spawns = new();
        private readonly List<ResourceNodeSpawn> _resourceNodes = new();
        /// <summary>
        /// Every random choice comes from this one seeded stream in call order. Adding, removing or
        /// reordering a draw therefore moves every later prop.
        /// </summary>
        private readonly ZoneRng _rng = new(Seed);
        /// <summary>
        /// Cells are allocated on first use by Block. Overlaps skips empty cells.
        /// </summary>
        private readonly List<Blocker>[] _grid = new List<Blocker>[GridN * GridN];
        /// <summary>
        /// Rotated rectangles of buildings and reserved camps, tested by InFootprint when the
        /// town's ground cover is placed.
        /// </summary>
        private readonly List<Footprint> _footprints = new();

        /// <summary>
        /// Eight unit directions 45° apart. MinGround, GroundRange, OnCryptTop and CliffRocks
        /// sample the ground along this ring.
        /// </summary>
        private static readonly Vector2[] Ring8 =
        {
            new(1f, 0f), new(0.7071f, 0.7071f), new(0f, 1f), new(-0.7071f, 0.7071f),
            new(-1f, 0f), new(-0.7071f, -0.7071f), new(0f, -1f), new(0.7071f, -0.7071f),
        };

        /// <summary>
        /// Floor pools with repeats. Fern, Grass and Plant take several slots each.
        /// </summary>
        private static readonly string[] ForestFloor = { "nature/Fern", "nature/Grass", "nature/Plant", "nature/Plant", "nature/Clover", "nature/Grass", "nature/Fern", "nature/Grass" };
        /// <summary>
        /// Grass takes four of the ten meadow slots.
        /// </summary>
        private static readonly string[] MeadowFloor = { "nature/Grass", "nature/Grass", "nature/Grass", "nature/Tall_Grass", "nature/Plant", "nature/Flower_Single_2", "nature/Flower_Petal", "nature/Flower_Petal_5", "nature/Flower_Petal_3", "nature/Grass" };

        public Generator(ModelCatalog cat)
        {
            _cat = cat;
            // Reading Layout here builds it if no one has yet.
            _L = Layout;
            // One entry per heightfield vertex: 257 × 257.
            int n = (Size + 1) * (Size + 1);
            _riverDist = new float[n];
            _pathDist = new float[n];
        }

        /// <summary>
        /// Heights must exist before spawns, landmarks and entrances, because each is snapped to
        /// the ground by At. Spawns must exist before props, because TryPlace and TownProp steer
        /// colliders away from them.
        /// </summary>
        public WorldDef Run()
        {
            BuildHeights();
            BuildPathDistances();
            BuildTerrainMesh();
            BuildBridges();
            DefineSpawns();
            PlaceProps();

            // The town volume is 1 m larger on each side than TownHalf. Both volumes run from y -5
            // to 40.
            var zones = new ZoneVolumes();
            zones.Zones.Add(new ZoneVolume("Brightwater", ZoneKind.Safe,
                new Vector3(TownCenter.X - TownHalf.X - 1f, -5f, TownCenter.Y - TownHalf.Y - 1f),
                new Vector3(TownCenter.X + TownHalf.X + 1f, 40f, TownCenter.Y + TownHalf.Y + 1f)));
            // The arena volume matches the 30 m wall square.
            zones.Zones.Add(new ZoneVolume("Ruined Arena", ZoneKind.PvpArena,
                new Vector3(ArenaCenter.X - ArenaHalf, -5f, ArenaCenter.Y - ArenaHalf),
                new Vector3(ArenaCenter.X + ArenaHalf, 40f, ArenaCenter.Y + ArenaHalf)));

            var world = new WorldDef
            {
                Name = MapName,
                DisplayName = Title,
                Terrain = _mesh.BuildMap(ChunkSize),
                Zones = zones,
                PlayerSpawn = At(PlazaSpawn),
                WaterLevel = VerdantVale.WaterLevel,
                Min = Vector2.Zero,
                Max = new Vector2(Size, Size),
            };
            // Props, spawns and resource nodes are copied from the generator's own lists.
            world.Props.AddRange(_props);
            world.Spawns.AddRange(_spawns);
            world.ResourceNodes.AddRange(_resourceNodes);
            // Landmark positions are ground points, so they also need the finished heightfield.
            AddLandmarks(world.Landmarks);

            // The crypt entrance takes its map key from SunkenCrypt.MapName, while the second
            // entrance uses a literal key.
            world.DungeonEntrances.Add(new DungeonEntranceSpawn(SunkenCrypt.MapName, At(CryptEntrance), 6, 5, true));
            world.DungeonEntrances.Add(new DungeonEntranceSpawn("emberfall", At(EmberfallGate), 10, 5, false));
            // Both arches use the same offset of (-0.7, 0, -0.7) from the entrance point and a
            // quarter-turn yaw.
            world.Props.Add(new PropPlacement("crypt/Arch", At(EmberfallGate) + new Vector3(-0.7f, 0f, -0.7f), MathF.PI / 4f, 1f, ColliderShape.None, 1f));
            world.Props.Add(new PropPlacement("crypt/Arch", At(CryptEntrance) + new Vector3(-0.7f, 0f, -0.7f), MathF.PI / 4f, 1f, ColliderShape.None, 1f));
            return world;
        }

        /// <summary>
        /// Design sampling outside the playable square is clamped to its edge, so the terrain there
        /// copies the edge shape, and RimRise adds the raised border.
        /// </summary>
        private static Vector2 ClampPlay(Vector2 p) =>
            new(Math.Clamp(p.X, PlayMin, PlayMax), Math.Clamp(p.Y, PlayMin, PlayMax));

        // ── Terrain ──────────────────────────────────────────────────────────

        private void BuildHeights()
        {
            // Visits all 257 × 257 vertices, z-major, in the same index order as the arrays.
            var ramps = _L.Ramps;
            int stride = Size + 1;
            for (int z = 0; z <= Size; z++)
            {
                for (int x = 0; x <= Size; x++)
                {
                    var raw = new Vector2(x, z);
                    // Design, undulation and river distance use the clamped point, while RimRise
                    // gets the raw point so the rim still grows outward.
                    var p = ClampPlay(raw);
                    float rd = RiverDistance(_L.River, p);
                    // Kept for Classify, which needs the river distance without a second costly
                    // search.
                    _riverDist[z * stride + x] = rd;
                    _hf.Heights[z * stride + x] = DesignHeight(p, rd, ramps) + UndulationAmp(p, rd) * Undulation(p) + RimRise(raw);
                }
            }
            // Called after every height is written, since picking a cell's diagonal depends on all
            // four corners.
            _hf.ChooseDiagonals();
        }

        /// <summary>
        /// Paints each segment's distance into a box around it, 8 m wider on each side, keeping the
        /// minimum per vertex. Everything outside every box stays 1e6, far above any threshold read
        /// later.
        /// </summary>
        private void BuildPathDistances()
        {
            Array.Fill(_pathDist, 1e6f);
            int stride = Size + 1;
            foreach (var path in _L.Paths)
            {
                for (int i = 0; i + 1 < path.Points.Length; i++)
                {
                    var a = path.Points[i];
                    var b = path.Points[i + 1];
                    // The box is clamped to the grid, so segments near the map edge only write
                    // vertices that exist.
                    int x0 = Math.Max(0, (int)MathF.Floor(MathF.Min(a.X, b.X) - 8f));
                    int x1 = Math.Min(Size, (int)MathF.Ceiling(MathF.Max(a.X, b.X) + 8f));
                    int z0 = Math.Max(0, (int)MathF.Floor(MathF.Min(a.Y, b.Y) - 8f));
                    int z1 = Math.Min(Size, (int)MathF.Ceiling(MathF.Max(a.Y, b.Y) + 8f));
                    for (int z = z0; z <= z1; z++)
                    {
                        for (int x = x0; x <= x1; x++)
                        {
                            // Subtracting (HalfWidth - 1.75) puts every path on the same 1.75 m
                            // test. A vertex 1.9 m from the market street line stores 1.65.
                            float d = SegmentDistance(new Vector2(x, z), a, b, out _) - (path.HalfWidth - 1.75f);
                            ref float cur = ref _pathDist[z * stride + x];
                            if (d < cur)
                                cur = d;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An exact version of the same measure for any point, used when placing props. It walks
        /// every segment of every path on each call.
        /// </summary>
        private float PathDistance(Vector2 p)
        {
            float best = float.MaxValue;
            foreach (var path in _L.Paths)
                best = MathF.Min(best, PolylineDistance(p, path.Points) - (path.HalfWidth - 1.75f));
            return best;
        }

        /// <summary>
        /// Reads the finished heightfield at a plan position, where z is the second coordinate.
        /// </summary>
        public float GroundY(float x, float z) => _hf.HeightAt(x, z);

        /// <summary>
        /// Turns a plan point (x, z) into a 3D point on the ground.
        /// </summary>
        public Vector3 At(Vector2 p) => new(p.X, GroundY(p.X, p.Y), p.Y);

        /// <summary>
        /// Two triangles per cell, 256 × 256 × 2 = 131072 terrain triangles, with the diagonal
        /// already chosen by the heightfield.
        /// </summary>
        private void BuildTerrainMesh()
        {
            int stride = Size + 1;
            for (int z = 0; z < Size; z++)
            {
                for (int x = 0; x < Size; x++)
                {
                    _hf.CellTriangles(x, z, out var a0, out var b0, out var c0, out var a1, out var b1, out var c1);
                    EmitTerrainTri(a0, b0, c0, stride);
                    EmitTerrainTri(a1, b1, c1, stride);
                }
            }
        }

        private void EmitTerrainTri(Vector3 a, Vector3 b, Vector3 c, int stride)
        {
            // The face normal is flipped to point up whatever the winding, so the cliff test in
            // Classify can read n.Y directly.
            var n = Vector3.Cross(b - a, c - a);
            if (n.Y < 0f)
                n = -n;
            n = Vector3.Normalize(n);
            // Surface tests use the mean of the three corner values from the per-vertex arrays.
            float riverDist = (_riverDist[VI(a, stride)] + _riverDist[VI(b, stride)] + _riverDist[VI(c, stride)]) / 3f;
            float pathDist = (_pathDist[VI(a, stride)] + _pathDist[VI(b, stride)] + _pathDist[VI(c, stride)]) / 3f;
            // Classification uses the triangle's centroid.
            var surface = Classify((a + b + c) / 3f, n, riverDist, pathDist);
            _mesh.AddTriangle(a, b, c, n, surface);
        }

        /// <summary>
        /// Terrain vertices sit on the 1 m integer grid, so rounding x and z recovers their array
        /// index.
        /// </summary>
        private static int VI(Vector3 v, int stride) => (int)MathF.Round(v.Z) * stride + (int)MathF.Round(v.X);

        /// <summary>
        /// The first matching rule wins, so order is precedence. Cliffs beat water, water beats
        /// everything in play, and the town, arena, paths and ramps come before the noisy dirt
        /// patches.
        /// </summary>
        private SurfaceType Classify(Vector3 c, Vector3 n, float riverDist, float pathDist)
        {
            // n.Y is the cosine of the tilt, so anything below cos 40° is steeper than 40°.
            if (n.Y < CliffCos)
                return SurfaceType.Stone;
            // Compares the centroid height with WaterLevel. On a steep bank the cliff rule above
            // has already won.
            if (c.Y < WaterLevel)
                return SurfaceType.Water;

            var p = new Vector2(c.X, c.Z);
            bool inPlay = p.X > PlayMin && p.X < PlayMax && p.Y > PlayMin && p.Y < PlayMax;
            if (!inPlay)
                return p.X < PlayMin || p.Y < PlayMin ? SurfaceType.Stone : SurfaceType.Grass;

            // Sand only below 0.6 m, so banks that rise quickly stay grass even within beach
            // distance.
            if (c.Y < 0.6f && OnBeach(riverDist, p))
                return SurfaceType.Sand;

            if (p.X > WallX0 && p.X < WallX1 && p.Y > WallZ0 && p.Y < WallZ1)
                return Vector2.Distance(p, TownCenter) < PlazaRadius || pathDist < 2.2f ? SurfaceType.Stone : SurfaceType.Grass;

            // The sand square matches the 30 m arena walls.
            if (MathF.Abs(p.X - ArenaCenter.X) < ArenaHalf && MathF.Abs(p.Y - ArenaCenter.Y) < ArenaHalf)
                return SurfaceType.Sand;

            // The noise roughens the walkway edges, so a path's dirt width varies by up to ±0.45
            // times the noise.
            float jitter = 0.45f * ZoneNoise.Fbm(p.X, p.Y, 5f, 2, Seed + 51);
            if (pathDist + jitter < 1.75f)
                return SurfaceType.Dirt;

            // Ramps are painted dirt a little inside their edges, since OnRamp with margin 0.3
            // narrows them.
            foreach (var ramp in _L.Ramps)
                if (OnRamp(ramp, p, 0.3f))
                    return SurfaceType.Dirt;

            // A circle of bare dirt, 10 m across the camp, inside the 11 m palisade.
            if (Vector2.Distance(p, OrcCamp) < 10f)
                return SurfaceType.Dirt;

            // One patch noise drives all three areas with different cut-offs. The crypt top, at
            // -0.15, is mostly dirt, the bay needs 0.12, and the north-east quarter with x > 135
            // and z < 112 needs 0.38.
            float patch = ZoneNoise.Fbm(p.X, p.Y, 14f, 3, Seed + 52);
            if (RectSdf(p, BayCenter, BayHalf, 8f) < 0f && patch > 0.12f)
                return SurfaceType.Dirt;
            if (CryptTopSdf(p) < 0f && patch > -0.15f)
                return SurfaceType.Dirt;
            if (p.X > 135f && p.Y < 112f && patch > 0.38f)
                return SurfaceType.Dirt;
            return SurfaceType.Grass;
        }

        /// <summary>
        /// A rectangle test along the ramp: the width shrinks by margin while the length grows by
        /// margin at both ends. With town_north's 3.5 half width and margin 0.3, points within 3.2
        /// of the centre line count.
        /// </summary>
        internal static bool OnRamp(Ramp r, Vector2 p, float margin)
        {
            var dir = r.High - r.Low;
            float len = dir.Length();
            dir /= len;
            var rel = p - r.Low;
            float along = Vector2.Dot(rel, dir);
            return MathF.Abs(rel.X * dir.Y - rel.Y * dir.X) < r.HalfWidth - margin && along > -margin && along < len + margin;
        }

        private void BuildBridges()
        {
            // Each bridge gets a deck box, a wedge at each end and two rails, all added to the
            // same mesh as the terrain.
            foreach (var b in _L.Bridges)
            {
                // Deck z extent, centred on the bridge line.
                float z0 = b.Z - BridgeHalfWidth;
                float z1 = b.Z + BridgeHalfWidth;
                float top = BridgeDeckTop;
                float bottom = 0f;
                // The wedges start 0.35 m below ground level so their low edge sinks into the
                // bank.
                float foot = -0.35f;
                // Deck from y 0 to 0.35 across the full measured span.
                _mesh.AddBox(new Vector3(b.X0, bottom, z0), new Vector3(b.X1, top, z1), SurfaceType.WoodFloor, SurfaceType.WoodFloor, true);
                // West wedge from X0 - 2.6 to X0, the east one mirrors it, and both rise from the
                // foot to the deck top.
                _mesh.AddRamp(b.X0 - Bridge.WedgeLength, z0, b.X0, z1, foot, top, new Vector2(1f, 0f), SurfaceType.WoodFloor, SurfaceType.WoodFloor);
                _mesh.AddRamp(b.X1, z0, b.X1 + Bridge.WedgeLength, z1, foot, top, new Vector2(-1f, 0f), SurfaceType.WoodFloor, SurfaceType.WoodFloor);
                // Side rails.
                _mesh.AddBox(new Vector3(b.X0, top, z0), new Vector3(b.X1, top + 0.55f, z0 + 0.2f), SurfaceType.WoodFloor, SurfaceType.WoodFloor, false);
                // Rails are 0.2 m thick and 0.55 m tall, sitting on the deck along both long
                // edges.
                _mesh.AddBox(new Vector3(b.X0, top, z1 - 0.2f), new Vector3(b.X1, top + 0.55f, z1), SurfaceType.WoodFloor, SurfaceType.WoodFloor, false);
            }
        }

        // ── Spawns and landmarks ─────────────────────────────────────────────

        private void Spawn(string kind, float x, float z, float radius, int count, int level) =>
            _spawns.Add(new SpawnPoint(kind, At(new Vector2(x, z)), radius, count, level));

        /// <summary>
        /// Resource nodes are snapped to the ground like spawns.
        /// </summary>
        private void ResourceNode(string defKey, float x, float z) =>
            _resourceNodes.Add(new ResourceNodeSpawn(defKey, At(new Vector2(x, z))));

        /// <summary>
        /// Every spawn is snapped to the ground and kept in _spawns, and later placement tests
        /// props against each spawn's radius. The counts, radii and levels are passed through
        /// unchanged.
        /// </summary>
        private void DefineSpawns()
        {
            // Meadow and the southern fields.
            Spawn("bandit", 152f, 126f, 6f, 3, 1);
            // Meadow bandits run from level 1 near town to level 3 at the far east edge and on the
            // knoll.
            Spawn("bandit", 214f, 128f, 6f, 3, 1);
            Spawn("bandit", 234f, 168f, 6f, 3, 2);
            Spawn("bandit", 150f, 214f, 6f, 3, 2);
            Spawn("bandit", 202f, 236f, 6f, 3, 2);
            Spawn("bandit", 236f, 198f, 5f, 3, 3);
            Spawn("bandit", 229f, 221f, 4f, 2, 3);
            Spawn("bandit", 172f, 210f, 5f, 3, 2);
            Spawn("bandit", 250f, 180f, 5f, 3, 3);
            Spawn("bandit", 138f, 108f, 5f, 3, 2);
            Spawn("slime", 140f, 150f, 5f, 3, 1);
            Spawn("slime", 175f, 232f, 5f, 3, 1);
            Spawn("slime", 246f, 140f, 5f, 3, 2);
            Spawn("slime", 136f, 196f, 5f, 3, 2);
            Spawn("hare", 130f, 170f, 7f, 3, 1);
            Spawn("hare", 240f, 236f, 7f, 3, 1);
            Spawn("hare", 250f, 110f, 7f, 3, 1);
            Spawn("hare", 186f, 136f, 6f, 2, 1);
            Spawn("fowl", 150f, 182f, 5f, 3, 1);
            Spawn("fowl", 228f, 140f, 5f, 3, 1);

            // Whisperwood, the orc rise and the shrine.
            Spawn("orc_warrior", 170f, 86f, 6f, 3, 3);
            Spawn("orc_shaman", 150f, 22f, 5f, 2, 3);
            Spawn("orc_warrior", 226f, 92f, 6f, 3, 4);
            Spawn("orc_warrior", 232f, 24f, 6f, 3, 4);
            Spawn("orc_shaman", 156f, 41f, 3f, 2, 4);
            Spawn("orc_warrior", 205f, 54f, 4f, 3, 5);
            // This shaman pack sits inside the palisade, a short way from the bonfire.
            Spawn("orc_shaman", 210.5f, 51.5f, 2.5f, 2, 5);
            Spawn("orc_warrior", 246f, 84f, 5f, 3, 4);
            Spawn("orc_warrior", 186f, 14f, 4f, 3, 5);
            Spawn("mushnub", 186f, 30f, 5f, 3, 3);
            Spawn("mushnub", 140f, 62f, 5f, 3, 4);
            Spawn("mushnub", 249f, 58f, 5f, 3, 4);
            Spawn("armabee", 166f, 58f, 5f, 2, 4);
            Spawn("armabee", 250f, 32f, 5f, 3, 5);
            Spawn("armabee", 196f, 102f, 5f, 3, 4);
            Spawn("hare", 140f, 90f, 6f, 3, 1);

            // The graveyard and its surroundings.
            Spawn("zombie", 78f, 96f, 4f, 3, 5);
            Spawn("zombie", 86f, 106f, 4f, 3, 6);
            Spawn("skeleton_archer", 95f, 86f, 3f, 2, 6);
            Spawn("skeleton_archer", 96f, 118f, 4f, 2, 7);
            Spawn("ghost", 86f, 86f, 4f, 2, 7);
            Spawn("ghost", 100f, 71f, 4f, 2, 8);
            Spawn("zombie", 74f, 70f, 4f, 3, 7);
            Spawn("zombie", 58f, 120f, 4f, 3, 6);
            Spawn("zombie", 55f, 86f, 4f, 3, 5);
            Spawn("skeleton_archer", 72f, 135f, 3f, 2, 7);
            Spawn("ghost", 100f, 135f, 4f, 2, 8);

            // The fen and the south-west.
            Spawn("bog_frog", 30f, 160f, 5f, 3, 2);
            Spawn("bog_frog", 80f, 160f, 5f, 3, 3);
            Spawn("bog_frog", 40f, 185f, 5f, 2, 3);
            Spawn("bog_frog", 25f, 225f, 5f, 3, 4);
            Spawn("bog_frog", 90f, 232f, 5f, 3, 4);
            Spawn("slime", 60f, 238f, 5f, 3, 2);
            Spawn("slime", 15f, 195f, 4f, 3, 3);
            Spawn("hare", 88f, 196f, 6f, 3, 1);
            Spawn("fowl", 35f, 140f, 5f, 3, 1);

            // Crypt Hill.
            Spawn("vampire", 64f, 48f, 4f, 2, 9);
            Spawn("vampire", 50f, 24f, 4f, 2, 9);
            Spawn("vampire", 30f, 45f, 4f, 2, 9);
            // The boss spawn uses BossPoint, the same point the clear radius, the crypt search and
            // the pillar ring measure from.
            Spawn("vampire_lord", BossPoint.X, BossPoint.Y, 2f, 1, 9);

            // The sparring bot spawns at the arena centre.
            Spawn("sparring_bot", ArenaCenter.X, ArenaCenter.Y, 2f, 1, 1);

            // NPCs.
            Spawn("npc_keeper", 185f, 166.5f, 1f, 1, 1);
            Spawn("npc_merchant", 203.5f, 170.2f, 1f, 1, 1);
            Spawn("npc_guard", 168.5f, 175.5f, 1f, 1, 1);
            Spawn("npc_guard", 186.5f, 152.5f, 1f, 1, 1);
            Spawn("npc_guard", 193.5f, 191.5f, 1f, 1, 1);
            Spawn("npc_blacksmith", 203.5f, 182f, 1f, 1, 1);
            // These three NPCs stand at their quest camps, which PlaceProps also reserves with 5 m
            // half-size footprints.
            Spawn("npc_huntress", HuntingCamp.X, HuntingCamp.Y, 1f, 1, 1);
            Spawn("npc_gravekeeper", GravekeeperPost.X, GravekeeperPost.Y, 1f, 1, 1);
            Spawn("npc_fisher", FishersCamp.X, FishersCamp.Y, 1f, 1, 1);

            // Resource nodes have no radius and do not feed NearSpawn.
            ResourceNode("iron_vein", 223f, 55f);
            ResourceNode("iron_vein", 196f, 42f);
            ResourceNode("herb_patch", 220f, 205f);
            ResourceNode("herb_patch", 178f, 70f);
            ResourceNode("spirit_well", 90f, 105f);
            ResourceNode("spirit_well", 42f, 40f);
            ResourceNode("herb_patch", 55f, 170f);
            ResourceNode("herb_patch", 150f, 75f);
        }

        /// <summary>
        /// Each landmark is a named ground point with a radius.
        /// </summary>
        private void AddLandmarks(List<Landmark> list)
        {
            // A local helper that snaps each landmark to the ground and adds it to the list.
            void L(string name, Vector2 p, float r) => list.Add(new Landmark(name, At(p), r));

            L("Brightwater", TownCenter, 27f);
            L("Meadow", new Vector2(214f, 214f), 34f);
            L("Whisperwood", new Vector2(182f, 62f), 48f);
            L("Old Graveyard", GraveyardCenter, 22f);
            L("Crypt Hill", CryptTopCenter, 22f);
            L("Ruined Arena", ArenaCenter, 16f);
            L("Orc Camp", OrcCamp, 12f);
            L("Old Shrine", Shrine, 8f);
            L("Sunset Knoll", KnollCenter, 12f);
            L("Mirror Pond", PondCenter, 10f);
            L("The Fen", FenCenter, 34f);
            L("Hunting Camp", HuntingCamp, 8f);
            // Bridge landmarks use the deck midpoint. Any name other than north_bridge is labelled
            // South Bridge.
            foreach (var b in _L.Bridges)
                L(b.Name == "north_bridge" ? "North Bridge" : "South Bridge", new Vector2((b.X0 + b.X1) * 0.5f, b.Z), 8f);
        }

        // ── Placement helpers ────────────────────────────────────────────────

        private ModelCatalog.Entry Entry(string model)
        {
            // Every placement helper resolves its model through here, so one missing key stops the
            // whole build with this exception.
            if (!_cat.TryGet(model, out var e))
                throw new InvalidOperationException("Model '" + model + "' is not in the catalog.");
            return e;
        }

        /// <summary>
        /// Height from the model's top down to its origin plane, or to its lowest point when that
        /// sits above the origin. Bounds from -0.2 to 3 give 3, and bounds from 0.5 to 3 give 2.5.
        /// </summary>
        private float ModelHeight(string model)
        {
            var e = Entry(model);
            return e.Max.Y - MathF.Max(e.Min.Y, 0f);
        }

        /// <summary>
        /// The scale factor that makes the model stand meters tall. A model 2 units tall fitted to
        /// 9 m gets scale 4.5.
        /// </summary>
        private float Fit(string model, float meters) => meters / ModelHeight(model);

        /// <summary>
        /// Draws one value from the random stream for the height.
        /// </summary>
        private float FitRandom(string model)
        {
            var (lo, hi) = TargetHeight(model);
            return Fit(model, _rng.Range(lo, hi));
        }

        internal static Vector2 Rot(Vector2 v, float yaw)
        {
            // The rotation is written so that Rot((0, 1), YawFacing(d)) points along d. A yaw of
            // YawFacing(d) gives sin = d.X / |d| and cos = d.Y / |d|, so local +Z maps to d's
            // direction, and Rot(v, -yaw) undoes it.
            DetMath.SinCos(yaw, out float s, out float c);
            return new Vector2(v.X * c + v.Y * s, -v.X * s + v.Y * c);
        }

        /// <summary>
        /// The yaw that turns local +Z toward d, in the same convention as Rot.
        /// </summary>
        private static float YawFacing(Vector2 d) => DetMath.Atan2(d.X, d.Y);

        private void Add(string model, Vector2 p, float yaw, float scale, ColliderShape col, float rs = 1f, float? y = null)
        {
            // Resolving the entry first makes a missing model throw before anything is recorded.
            Entry(model);
            // Without an explicit y the prop's origin sits on the ground at p.
            _props.Add(new PropPlacement(model, new Vector3(p.X, y ?? GroundY(p.X, p.Y), p.Y), yaw, scale, col, rs));
        }

        /// <summary>Places a model so that the centre of its footprint, not its origin, lands on <paramref name="c"/>.</summary>
        private void AddCentered(string model, Vector2 c, float yaw, float scale, ColliderShape col, float rs = 1f, float? y = null)
        {
            // The model's bound centre, scaled and rotated, is subtracted so the visible footprint
            // rather than the origin lands on c. A bound centre of (1, 0) at scale 2 and yaw 0
            // puts the origin at c - (2, 0).
            var e = Entry(model);
            var offset = new Vector2((e.Min.X + e.Max.X) * 0.5f, (e.Min.Z + e.Max.Z) * 0.5f) * scale;
            // The default height is read at c, the footprint centre, not at the shifted origin.
            Add(model, c - Rot(offset, yaw), yaw, scale, col, rs, y ?? GroundY(c.X, c.Y));
        }

        /// <summary>
        /// Half extents of the unrotated bounds in x and z, times the scale.
        /// </summary>
        private Vector2 HalfSize(string model, float scale)
        {
            var e = Entry(model);
            return new Vector2(e.Max.X - e.Min.X, e.Max.Z - e.Min.Z) * (0.5f * scale);
        }

        /// <summary>
        /// The lowest of the centre and eight points on a ring of radius r. Sinking a base to this
        /// level keeps every side touching the ground on a slope.
        /// </summary>
        private float MinGround(Vector2 c, float r)
        {
            float y = GroundY(c.X, c.Y);
            for (int i = 0; i < 8; i++)
            {
                var q = c + Ring8[i] * r;
                y = MathF.Min(y, GroundY(q.X, q.Y));
            }
            return y;
        }

        /// <summary>
        /// Scales the model to height, sinks it 5 cm below the lowest ground under its diagonal,
        /// records a rotated footprint and adds a circular blocker whose radius is the longer half
        /// side.
        /// </summary>
        private Footprint Building(string model, Vector2 c, float yaw, float height)
        {
            float scale = Fit(model, height);
            var half = HalfSize(model, scale);
            AddCentered(model, c, yaw, scale, ColliderShape.Box, 1f, MinGround(c, half.Length()) - 0.05f);
            var fp = new Footprint(c, half, yaw);
            _footprints.Add(fp);
            // The blocker is a circle of the longer half side, so it covers the footprint's width
            // but not its corners.
            Block(c, MathF.Max(half.X, half.Y), MathF.Max(half.X, half.Y));
            return fp;
        }

        /// <summary>
        /// Converts footprint-local coordinates to the world, with local +Z pointing the way the
        /// building faces.
        /// </summary>
        private static Vector2 Local(Footprint f, float x, float z) => f.C + Rot(new Vector2(x, z), f.Yaw);

        /// <summary>
        /// Rotates p into each footprint's frame and tests it against the half extents grown by
        /// margin.
        /// </summary>
        private bool InFootprint(Vector2 p, float margin)
        {
            foreach (var f in _footprints)
            {
                var q = Rot(p - f.C, -f.Yaw);
                if (MathF.Abs(q.X) < f.Half.X + margin && MathF.Abs(q.Y) < f.Half.Y + margin)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Each blocker is stored only in the cell holding its centre, clamped to the grid.
        /// </summary>
        private void Block(Vector2 c, float solid, float space)
        {
            int x = Math.Clamp((int)(c.X / GridCell), 0, GridN - 1);
            int z = Math.Clamp((int)(c.Y / GridCell), 0, GridN - 1);
            (_grid[z * GridN + x] ??= new List<Blocker>()).Add(new Blocker(c, solid, space));
        }

        /// <summary>
        /// Searches 2 cells (8 m) around the point, or 3 (12 m) when either radius is over 3 m. A
        /// collider fails if it comes within the two solid radii plus 0.9 or within the two space
        /// radii. Anything else fails only inside an existing solid plus 0.15. A 0.4 m trunk next
        /// to a 1 m rock needs at least 2.3 m.
        /// </summary>
        private bool Overlaps(Vector2 c, float solid, float space, bool collider)
        {
            // These cell indices are not clamped, but the loop bounds below are.
            int cx = (int)(c.X / GridCell);
            int cz = (int)(c.Y / GridCell);
            int reach = solid > 3f || space > 3f ? 3 : 2;
            for (int z = Math.Max(0, cz - reach); z <= Math.Min(GridN - 1, cz + reach); z++)
            {
                for (int x = Math.Max(0, cx - reach); x <= Math.Min(GridN - 1, cx + reach); x++)
                {
                    var cell = _grid[z * GridN + x];
                    if (cell == null)
                        continue;
                    foreach (var b in cell)
                    {
                        float d = Vector2.Distance(c, b.C);
                        if (collider)
                        {
                            if (d < b.Solid + solid + 0.9f || d < b.Space + space)
                                return true;
                        }
                        else if (d < b.Solid + 0.15f)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>Places that keep their own layout: the town, the arena, the yard, the camps, the boss ring, ramps and bridges.</summary>
        private bool InExclusion(Vector2 p, float margin)
        {
            // Town ground out to 3 m beyond its SDF edge, plus the margin.
            if (TownSdf(p) < 3f + margin)
                return true;
            // The arena square grown by 3 m and the margin.
            if (MathF.Abs(p.X - ArenaCenter.X) < ArenaHalf + 3f + margin && MathF.Abs(p.Y - ArenaCenter.Y) < ArenaHalf + 3f + margin)
                return true;
            // The yard rectangle grown by 2 m and the margin.
            if (p.X > YardX0 - 2f - margin && p.X < YardX1 + 2f + margin && p.Y > YardZ0 - 2f - margin && p.Y < YardZ1 + 2f + margin)
                return true;
            if (Vector2.Distance(p, OrcCamp) < OrcCampRadius + 2f + margin)
                return true;
            if (Vector2.Distance(p, Shrine) < 8.5f + margin)
                return true;
            // BossClearRadius plus margin around the boss.
            if (Vector2.Distance(p, BossPoint) < BossClearRadius + margin)
                return true;
            // Ramps are grown by 2 m plus the margin, and their ends by 3 m more.
            foreach (var ramp in _L.Ramps)
                if (OnRampExpanded(ramp, p, 2f + margin))
                    return true;
            // Bridges from wedge toe to wedge toe, plus 3 m and the margin on every side.
            foreach (var b in _L.Bridges)
                if (p.X > b.X0 - Bridge.WedgeLength - 3f - margin && p.X < b.X1 + Bridge.WedgeLength + 3f + margin && MathF.Abs(p.Y - b.Z) < BridgeHalfWidth + 3f + margin)
                    return true;
            return false;
        }

        /// <summary>
        /// Like OnRamp, but the width grows by grow and each end by 3 + grow, so with grow 2 a 3.5
        /// m ramp reserves a 5.5 m half band reaching 5 m past its ends.
        /// </summary>
        private static bool OnRampExpanded(Ramp r, Vector2 p, float grow)
        {
            var dir = r.High - r.Low;
            float len = dir.Length();
            dir /= len;
            var rel = p - r.Low;
            float along = Vector2.Dot(rel, dir);
            return MathF.Abs(rel.X * dir.Y - rel.Y * dir.X) < r.HalfWidth + grow && along > -3f - grow && along < len + 3f + grow;
        }

        /// <summary>
        /// The spread between the highest and lowest of nine samples, used as a cheap slope test. A
        /// level patch returns near 0.
        /// </summary>
        private float GroundRange(Vector2 p, float radius)
        {
            float lo = GroundY(p.X, p.Y);
            float hi = lo;
            for (int i = 0; i < 8; i++)
            {
                var q = p + Ring8[i] * radius;
                float y = GroundY(q.X, q.Y);
                lo = MathF.Min(lo, y);
                hi = MathF.Max(hi, y);
            }
            return hi - lo;
        }

        /// <summary>
        /// Each spawn's radius is capped at 5 m, so a 6 m bandit circle still blocks only 5 m plus
        /// extra.
        /// </summary>
        private bool NearSpawn(Vector2 p, float extra)
        {
            foreach (var s in _spawns)
                if (Vector2.Distance(p, new Vector2(s.Position.X, s.Position.Z)) < MathF.Min(s.Radius, 5f) + extra)
                    return true;
            return false;
        }

        /// <summary>
        /// The common gate for scatter and some hand placements. On success it records the prop
        /// and, for colliders only, a blocker. The caller's yaw and scale draws happen before these
        /// tests, so a rejected try still advances the random stream.
        /// </summary>
        private bool TryPlace(string model, Vector2 p, float yaw, float scale, ColliderShape col, float rs, float solidR, float spaceR,
            bool backdrop = false, float? y = null, bool allowWater = false, bool local = false)
        {
            // Only props with a collider count as solid, and only solid props add blockers.
            bool solid = col != ColliderShape.None;
            // Backdrop props skip this, and props without a collider never test spawns here.
            if (solid && !backdrop && NearSpawn(p, solidR + 0.6f))
                return false;
            // backdrop and local placements skip the bounds, exclusion, path, slope and water
            // tests, but still face the spawn and overlap tests.
            if (!backdrop && !local)
            {
                if (p.X < PlayMin + 1f || p.Y < PlayMin + 1f || p.X > PlayMax - 1f || p.Y > PlayMax - 1f)
                    return false;
                if (InExclusion(p, solid ? solidR : 0f))
                    return false;
                // Colliders keep 3.25 m plus their radius from a path line, and decor keeps 2.05
                // m. A 0.4 m trunk needs 3.65 m.
                if (PathDistance(p) < 1.75f + (solid ? 1.5f + solidR : 0.3f))
                    return false;
                // A collider measures over its radius plus 0.9 and allows 0.45 m of spread. Decor
                // measures over 0.6 m and allows 0.6 m.
                if (GroundRange(p, MathF.Max(solidR, 0.3f) + (solid ? 0.9f : 0.3f)) > (solid ? 0.45f : 0.6f))
                    return false;
                // Without allowWater, ground below WaterLevel + 0.3 is refused.
                if (!allowWater && GroundY(p.X, p.Y) < WaterLevel + 0.3f)
                    return false;
            }
            // Run last, so the cheaper geometric tests reject first.
            if (Overlaps(p, solidR, spaceR, solid))
                return false;

            Add(model, p, yaw, scale, col, rs, y);
            if (solid)
                Block(p, solidR, spaceR);
            return true;
        }

        /// <summary>
        /// The lowest of the centre and four points at distance r, lowered 5 cm, so the trunk base
        /// never floats on a slope.
        /// </summary>
        private float TrunkY(Vector2 p, float r) =>
            MathF.Min(MathF.Min(GroundY(p.X, p.Y), MathF.Min(GroundY(p.X + r, p.Y), GroundY(p.X - r, p.Y))),
                MathF.Min(GroundY(p.X, p.Y + r), GroundY(p.X, p.Y - r))) - 0.05f;

        /// <summary>
        /// rs is the trunk's share of the model's half width, capped at 0.55, and solidR is that
        /// trunk in metres. A half width of 2 units with trunk 0.45 gives rs 0.225, and at scale 3
        /// solidR is 1.35 m. Backdrop trees get no collider, a space of 1.2 and no solid radius.
        /// </summary>
        private bool TryTree(string model, Vector2 p, bool backdrop = false, float canopy = 1.6f, bool local = false)
        {
            // The scale is drawn before any test, so a refused tree still uses a random draw.
            float scale = FitRandom(model);
            var e = Entry(model);
            float halfW = MathF.Min(e.Max.X - e.Min.X, e.Max.Z - e.Min.Z) * 0.5f;
            float rs = MathF.Min(0.55f, TrunkRadiusModel(model) / halfW);
            float solidR = backdrop ? 0f : halfW * scale * rs;
            var col = backdrop ? ColliderShape.None : ColliderShape.Cylinder;
            return TryPlace(model, p, _rng.Yaw(), scale, col, rs, solidR, backdrop ? 1.2f : canopy, backdrop,
                TrunkY(p, MathF.Max(solidR, 0.4f)), false, local);
        }

        /// <summary>
        /// Radius is 80 % of half the model's narrower side. Only rocks taller than 0.6 m get a
        /// collider, and shorter ones fall back to 0.3 m as plain decor.
        /// </summary>
        private bool TryRock(string model, Vector2 p, float? height = null, bool local = false)
        {
            float scale = height.HasValue ? Fit(model, height.Value) : FitRandom(model);
            var e = Entry(model);
            float r = MathF.Min(e.Max.X - e.Min.X, e.Max.Z - e.Min.Z) * 0.5f * scale * 0.8f;
            var col = ModelHeight(model) * scale > 0.6f ? ColliderShape.Cylinder : ColliderShape.None;
            // The rock is sunk by 6 % of its placed height (0.12 × 0.5) below the lowest ground
            // under it.
            return TryPlace(model, p, _rng.Yaw(), scale, col, 0.8f, col == ColliderShape.None ? 0.3f : r, r + 0.3f, false,
                MinGround(p, r) - 0.12f * scale * ModelHeight(model) * 0.5f, false, local);
        }

        /// <summary>
        /// Decor has no collider, a 0.3 m solid radius and no space, and sits 3 cm into the ground
        /// unless y is given.
        /// </summary>
        private bool TryDecor(string model, Vector2 p, bool backdrop = false, float? y = null, bool allowWater = false, float? scale = null) =>
            TryPlace(model, p, _rng.Yaw(), scale ?? FitRandom(model), ColliderShape.None, 1f, 0.3f, 0f, backdrop,
                y ?? GroundY(p.X, p.Y) - 0.03f, allowWater, false);

        /// <summary>
        /// Places the anchor first and adds fill only if the anchor fits. Fill props land 0.6 m to
        /// spread away in random directions, and any that fail are dropped.
        /// </summary>
        private void Clump(Vector2 p, string anchor, string[] fill, int extra, float spread)
        {
            if (!TryDecor(anchor, p))
                return;
            for (int i = 0; i < extra; i++)
            {
                float ang = _rng.Yaw();
                float dist = _rng.Range(0.6f, spread);
                DetMath.SinCos(ang, out float s, out float c);
                TryDecor(_rng.Pick(fill), p + new Vector2(c, s) * dist);
            }
        }

        // ── Props ────────────────────────────────────────────────────────────

        private void PlaceProps()
        {
            // Keep the dungeon doors and the quest camps clear of scatter.
            foreach (var c in new[] { CryptEntrance, EmberfallGate, HuntingCamp, GravekeeperPost, FishersCamp })
            {
                // Each reserved spot is a 10 m square footprint plus a 5 m blocker, placed before
                // anything else so scatter and outskirts buildings avoid it.
                _footprints.Add(new Footprint(c, new Vector2(5f, 5f), 0f));
                Block(c, 5f, 5f);
            }

            // Hand-built places go first and their blockers pile up. Scatter runs last and fills
            // around them.
            BuildTown();
            BuildOutskirts();
            BuildArena();
            BuildGraveyard();
            BuildCryptHill();
            BuildOrcCamp();
            BuildQuestCamps();
            BuildShrine();
            BuildBridgeDressing();
            Scatter();
        }

        private void BuildTown()
        {
            BuildTownWalls();

            // Building records each footprint, which the ground-cover loop and DoorClutter rely
            // on.
            var house = Building("village/Fantasy_House", new Vector2(170f, 157.2f), 0f, 9f);
            var smithy = Building("village/Blacksmith", new Vector2(179.6f, 160.5f), 0f, 8f);
            var inn = Building("village/Fantasy_Inn", new Vector2(204f, 158.6f), 0f, 9.1f);
            Building("village/Gazebo", new Vector2(212f, 157f), MathF.PI / 2f, 3.5f);
            var towerAt = new Vector2(181.5f, 180f);
            // The bell tower turns to face the plaza centre.
            var bellTower = Building("village/Bell_Tower", towerAt, YawFacing(TownCenter - towerAt), 12.5f);
            var barracks = Building("village/Fantasy_Barracks", new Vector2(171f, 184.2f), MathF.PI, 7.2f);
            var houseWest = Building("village/Fantasy_House", new Vector2(179.5f, 188.5f), MathF.PI, 8.46f);
            var houseEast = Building("village/Fantasy_House", new Vector2(198.5f, 187.5f), MathF.PI, 9.2699995f);
            var stable = Building("village/Fantasy_Stable", new Vector2(208.5f, 188.5f), 0f, 5.4f);

            // The plaza: the well, two flower rings, lanterns and benches.
            Add("village/Well", TownCenter, 0.35f, Fit("village/Well", 2.6f), ColliderShape.Cylinder);
            // Eight shrubs at 3.4 m, alternating flower groups and bushes, with a second ring of
            // flowers at 4.3 m turned 0.35 rad. Both shrub kinds take their scale from the Bush
            // model.
            for (int i = 0; i < 8; i++)
            {
                var dir = Ring8[i];
                Add(i % 2 == 0 ? "nature/Flower_Group_2" : "nature/Bush", TownCenter + dir * 3.4f, i * 0.8f,
                    Fit("nature/Bush", i % 2 == 0 ? 0.9f : 0.75f), ColliderShape.None);
                Add(Flowers[i % 3], TownCenter + Rot(dir, 0.35f) * 4.3f, i * 1.3f, Fit(Flowers[i % 3], 0.6f), ColliderShape.None);
            }
            // Ring8 entries 1, 3, 5 and 7 are the diagonals. Lanterns stand at 9.6 m and benches
            // at 7.2 m, turned 0.5 rad from them, all facing the well.
            for (int i = 0; i < 4; i++)
            {
                var dir = Ring8[1 + 2 * i];
                var lantern = TownCenter + dir * 9.6f;
                Add("halloween/post_lantern", lantern, YawFacing(TownCenter - lantern), Fit("halloween/post_lantern", 2.7f), ColliderShape.Cylinder, 0.5f);
                var bench = TownCenter + Rot(dir, 0.5f) * 7.2f;
                Add("village/Bench", bench, YawFacing(TownCenter - bench), Fit("village/Bench", 0.5f), ColliderShape.None);
            }

            // The market row along the street east of the plaza.
            float standScale = Fit("village/Market_Stand", 2.6f);
            // Stands line both sides of the market street at z 167.1 and 176.9, across the street
            // line at z 172.
            foreach (float x in new[] { 199.5f, 203f, 206.5f, 210f })
            {
                Add("village/Market_Stand", new Vector2(x, 167.1f), MathF.PI / 2f, standScale, ColliderShape.Box);
                Add("village/Market_Stand", new Vector2(x, 176.9f), MathF.PI / 2f, standScale, ColliderShape.Box);
            }
            // Each Goods group is a crate, bags and a barrel, and each piece passes TownProp's
            // checks on its own.
            Goods(new Vector2(212.6f, 167.4f));
            Goods(new Vector2(212.6f, 176.6f));
            Goods(new Vector2(197.6f, 177.4f));
            // TownProp may skip any of these if it lands too near a street, a spawn or the plaza.
            TownProp("village/Cart", new Vector2(205.5f, 180.4f), 1.75f, 1.9f, ColliderShape.Box);
            TownProp("village/Hay", new Vector2(203.2f, 181.2f), 0.4f, 1.1f, ColliderShape.Cylinder);
            TownProp("village/Hay", new Vector2(202.1f, 180.6f), 1.2f, 0.9f, ColliderShape.Cylinder);

            // Street lanterns, facing across the street they light.
            foreach (var at in new Vector2[]
            {
                new(177f, 169.4f), new(177f, 174.6f), new(169.5f, 169.4f), new(169.5f, 174.6f),
                new(187.4f, 156f), new(192.6f, 156f), new(187.4f, 188f), new(192.6f, 188f),
                new(197.5f, 169.6f), new(197.5f, 174.4f),
            })
            {
                // Lanterns within 4 m of the centre line in x sit on the north–south street and
                // face across it in x. The rest sit on the east–west street and face z. (187.4,
                // 156) faces east, and (177, 169.4) faces south toward z 172.
                var facing = MathF.Abs(at.X - TownCenter.X) < 4f ? new Vector2(TownCenter.X - at.X, 0f) : new Vector2(0f, TownCenter.Y - at.Y);
                Add("halloween/post_lantern", at, YawFacing(facing), Fit("halloween/post_lantern", 2.7f), ColliderShape.Cylinder, 0.5f);
            }

            // The variant number picks which extra barrels and crates appear, through variant % 2
            // and variant % 3.
            DoorClutter(house, 1);
            DoorClutter(inn, 3);
            DoorClutter(barracks, 4);
            DoorClutter(houseWest, 5);
            DoorClutter(houseEast, 6);

            // Positions are in the smithy's frame. Positive Half.Y is its front, so these sit just
            // outside its door side.
            TownProp("village/Barrel", Local(smithy, -smithy.Half.X + 0.6f, smithy.Half.Y + 0.9f), 0.4f, 1f, ColliderShape.Cylinder);
            TownProp("village/Cauldron", Local(smithy, -smithy.Half.X + 2.2f, smithy.Half.Y + 1.1f), 0.3f, 0.9f, ColliderShape.Cylinder);
            TownProp("medieval/resource_lumber", Local(smithy, smithy.Half.X - 1.6f, smithy.Half.Y + 1f), 0.1f, 0.7f, ColliderShape.Box);
            TownProp("village/Crate", Local(smithy, smithy.Half.X - 0.4f, smithy.Half.Y + 2.2f), 0.7f, 0.85f, ColliderShape.Box);
            // The weapon racks and target stand just beyond the barracks' two side walls.
            TownProp("medieval/weaponrack", Local(barracks, barracks.Half.X + 1f, 1.2f), MathF.PI / 2f, 1.8f, ColliderShape.Box);
            TownProp("medieval/weaponrack", Local(barracks, -barracks.Half.X - 1f, 1.2f), -MathF.PI / 2f, 1.8f, ColliderShape.Box);
            TownProp("medieval/target", Local(barracks, -barracks.Half.X - 1.2f, -2.2f), -MathF.PI / 2f, 1.6f, ColliderShape.Box);
            TownProp("village/Hay", Local(stable, -stable.Half.X + 1.5f, stable.Half.Y + 1.2f), 0.2f, 1.1f, ColliderShape.Cylinder);
            TownProp("village/Hay", Local(stable, -stable.Half.X + 3f, stable.Half.Y + 1f), 1f, 0.9f, ColliderShape.Cylinder);
            TownProp("medieval/wheelbarrow", Local(stable, 1.5f, stable.Half.Y + 1.3f), 2.4f, 0.9f, ColliderShape.Box);
            // The bench takes the tower's yaw and sits 1.2 m beyond its side.
            TownProp("village/Bench", Local(bellTower, bellTower.Half.X + 1.2f, 1.5f), bellTower.Yaw, 0.5f, ColliderShape.None);

            // Town trees skip the placement checks. They go in where given and only add a blocker.
            TownTree("nature/Tree_5", new Vector2(175.5f, 167.8f), 7.5f);
            TownTree("nature/Tree", new Vector2(185.6f, 192f), 8.5f);
            TownTree("nature/Tree_3", new Vector2(213.2f, 163.8f), 7.5f);
            TownTree("nature/Tree_5", new Vector2(167.6f, 191.6f), 7f);
            TownTree("nature/Pine_3", new Vector2(195.6f, 152.6f), 8f);

            // Grass and flowers inside the walls, off the plaza, the streets and the buildings.
            for (float z = 151.5f; z < 193f; z += 1.9f)
            {
                // A 1.9 m grid over the inside of the walls.
                for (float x = 167f; x < 213.5f; x += 1.9f)
                {
                    // Both jitter values and the roll are drawn before the skip tests, so a
                    // skipped cell still uses three draws and the stream stays in step.
                    var p = new Vector2(x + _rng.Range(-0.7f, 0.7f), z + _rng.Range(-0.7f, 0.7f));
                    float roll = _rng.Next();
                    // Skips the plaza out to 10.8 m, streets within 2.6, building footprints plus
                    // 0.3 and spawn circles.
                    if (Vector2.Distance(p, TownCenter) < 10.8f || PathDistance(p) < 2.6f || InFootprint(p, 0.3f) || NearSpawn(p, 0.8f))
                        continue;

                    // The lush noise raises every threshold together, so lush spots get more grass
                    // and flowers.
                    float lush = ZoneNoise.Fbm(p.X, p.Y, 9f, 2, Seed + 81);
                    if (roll < 0.28f + 0.3f * lush)
                        TryDecorLocal(_rng.Pick(Grasses), p);
                    else if (roll < 0.4f + 0.3f * lush)
                        TryDecorLocal(_rng.Pick(Flowers), p);
                    else if (roll < 0.46f + 0.3f * lush && InFootprint(p, 1.6f))
                        TryDecorLocal(_rng.Chance(0.5f) ? "nature/Bush" : "nature/Flower_Group_2", p);
                }
            }
        }

        private void BuildTownWalls()
        {
            // Evenly spaced wall pieces whose end pieces sit flush with from and to. Each piece is
            // taken as 2 × scale long. The north run from x 165 to 187.5 at scale 2.8125 tiles
            // exactly with four 5.625 m pieces, while the low south run at scale 1.6 needs seven
            // 3.2 m pieces spaced 3.217 m apart.
            void Run(Vector2 from, Vector2 to, float scale, float yaw)
            {
                float len = Vector2.Distance(from, to);
                float piece = 2f * scale;
                // The -0.05 keeps a length that is a near-exact multiple of the piece from gaining
                // an extra piece.
                int n = Math.Max(1, (int)MathF.Ceiling(len / piece - 0.05f));
                for (int i = 0; i < n; i++)
                {
                    // The first centre is half a piece in from the start, the rest step by (len -
                    // piece) / (n - 1), and a single piece sits at the middle.
                    float t = n == 1 ? 0.5f : (piece * 0.5f + i * (len - piece) / (n - 1)) / len;
                    var c = Vector2.Lerp(from, to, t);
                    // Each piece sinks to the lowest ground across its own length.
                    AddCentered("medieval/wall_straight", c, yaw, scale, ColliderShape.Box, 1f, MinGround(c, piece * 0.5f) - 0.05f);
                }
            }

            // Towers sink to the lowest ground within 1.6 m.
            void Tower(string model, Vector2 c, float scale, float yaw = 0f) =>
                AddCentered(model, c, yaw, scale, ColliderShape.Box, 1f, MinGround(c, 1.6f) - 0.05f);

            // North and west walls are tall, south and east low; gates north, west and south.
            Run(new Vector2(WallX0, WallZ0), new Vector2(187.5f, WallZ0), 2.8125f, 0f);
            // The gap from 187.5 to 192.5 is the north gate. The west runs leave 169.5 to 174.5
            // open for the west gate.
            Run(new Vector2(192.5f, WallZ0), new Vector2(WallX1, WallZ0), 2.8125f, 0f);
            Run(new Vector2(WallX0, WallZ0), new Vector2(WallX0, 169.5f), 2.8125f, MathF.PI / 2f);
            Run(new Vector2(WallX0, 174.5f), new Vector2(WallX0, WallZ1), 2.8125f, MathF.PI / 2f);
            // South and east walls use scale 1.6, the low side.
            Run(new Vector2(WallX0, WallZ1), new Vector2(187.5f, WallZ1), 1.6f, MathF.PI);
            Run(new Vector2(192.5f, WallZ1), new Vector2(WallX1, WallZ1), 1.6f, MathF.PI);
            Run(new Vector2(WallX1, WallZ0), new Vector2(WallX1, WallZ1), 1.6f, -MathF.PI / 2f);

            // Gate towers are 6.4 m tall, corners 4.6 m, and the south-east corner 2.8 m to match
            // the low walls.
            float gateScale = Fit("medieval/building_tower_A_green", 6.4f);
            float cornerScale = Fit("medieval/building_tower_base_green", 4.6f);
            float lowCornerScale = Fit("medieval/building_tower_base_green", 2.8f);
            // Each gate tower is offset by its own half width so its inner face lines up with the
            // gap's edge.
            float gateHalf = HalfSize("medieval/building_tower_A_green", gateScale).X;
            Tower("medieval/building_tower_A_green", new Vector2(187.5f - gateHalf, WallZ0), gateScale, MathF.PI);
            Tower("medieval/building_tower_A_green", new Vector2(192.5f + gateHalf, WallZ0), gateScale, MathF.PI);
            Tower("medieval/building_tower_A_green", new Vector2(WallX0, 169.5f - gateHalf), gateScale, -MathF.PI / 2f);
            Tower("medieval/building_tower_A_green", new Vector2(WallX0, 174.5f + gateHalf), gateScale, -MathF.PI / 2f);
            Tower("medieval/building_tower_base_green", new Vector2(WallX0, WallZ0), cornerScale, 0f);
            Tower("medieval/building_tower_base_green", new Vector2(WallX1, WallZ0), cornerScale, 0f);
            Tower("medieval/building_tower_base_green", new Vector2(WallX0, WallZ1), cornerScale, 0f);
            // The low corner is the one where the two low walls meet.
            Tower("medieval/building_tower_base_green", new Vector2(WallX1, WallZ1), lowCornerScale, 0f);

            // Flags fly 6 m above the ground at each of the four gate towers.
            float flagScale = Fit("medieval/flag_blue", 3.2f);
            foreach (var at in new Vector2[]
            {
                new(187.5f - gateHalf, WallZ0), new(192.5f + gateHalf, WallZ0),
                new(WallX0, 169.5f - gateHalf), new(WallX0, 174.5f + gateHalf),
            })
                Add("medieval/flag_blue", at, 0.6f, flagScale, ColliderShape.None, 1f, GroundY(at.X, at.Y) + 6f);

            // Banners hang on the north and west wall faces. The ground is read 1.5 m inside the
            // wall so the base follows the town side.
            float bannerScale = Fit("dungeon/banner_patternA_blue.gltf", 3f) * 0.86f;
            foreach (float x in new[] { 176.2f, 203.8f })
                Add("dungeon/banner_patternA_blue.gltf", new Vector2(x, 150.05f), 0f, bannerScale, ColliderShape.None, 1f, GroundY(x, 151.5f) + 0.1f);
            foreach (float z in new[] { 160.7f, 183.3f })
                Add("dungeon/banner_patternA_blue.gltf", new Vector2(165.55f, z), MathF.PI / 2f, bannerScale, ColliderShape.None, 1f, GroundY(167f, z) + 0.1f);

            // Two lanterns flank the south gate just inside the wall.
            foreach (float x in new[] { 186.8f, 193.2f })
                Add("halloween/post_lantern", new Vector2(x, 192.9f), MathF.PI, Fit("halloween/post_lantern", 2.7f), ColliderShape.Cylinder, 0.5f);
        }

        /// <summary>A prop in town, skipped if it would block a street, a spawn or the plaza.</summary>
        private void TownProp(string model, Vector2 p, float yaw, float height, ColliderShape col)
        {
            // Only props with a collider are checked: they stay 2.55 m plus their radius from a
            // path, clear of spawns and 9 m from the well. Decor is always placed.
            float scale = Fit(model, height);
            var half = HalfSize(model, scale);
            float r = MathF.Max(half.X, half.Y);
            if (col != ColliderShape.None)
            {
                if (PathDistance(p) < 2.55f + r)
                    return;
                if (NearSpawn(p, r + 0.8f))
                    return;
                if (Vector2.Distance(p, TownCenter) < 9f)
                    return;
            }
            // Cylinder colliders get rs 0.9, box colliders the full footprint.
            AddCentered(model, p, yaw, scale, col, col == ColliderShape.Cylinder ? 0.9f : 1f);
            // Only colliders add a blocker, with the larger half side as both radii.
            if (col != ColliderShape.None)
                Block(p, r, r);
        }

        /// <summary>
        /// With local set and no collider, the only test is Overlaps, so decor only avoids existing
        /// solids.
        /// </summary>
        private void TryDecorLocal(string model, Vector2 p) =>
            TryPlace(model, p, _rng.Yaw(), FitRandom(model), ColliderShape.None, 1f, 0.3f, 0f, false, GroundY(p.X, p.Y) - 0.03f, false, true);

        private void TownTree(string model, Vector2 p, float height)
        {
            // Unlike TryTree, this places the tree without tests at a set height, and blocks its
            // trunk with a 1 m space.
            float scale = Fit(model, height);
            var e = Entry(model);
            float halfW = MathF.Min(e.Max.X - e.Min.X, e.Max.Z - e.Min.Z) * 0.5f;
            float rs = MathF.Min(0.55f, TrunkRadiusModel(model) / halfW);
            Add(model, p, _rng.Yaw(), scale, ColliderShape.Cylinder, rs, TrunkY(p, 0.4f));
            Block(p, halfW * scale * rs, 1f);
            // Four floor plants 1.3 m out, at random turns. Even slots are ferns and odd slots
            // come from the grass pool.
            for (int i = 0; i < 4; i++)
                TryDecorLocal(i % 2 == 0 ? "nature/Fern" : _rng.Pick(Grasses), p + Rot(new Vector2(1.3f, 0f), i * 1.7f + _rng.Next()));
        }

        private void Goods(Vector2 p)
        {
            // The crate and barrel carry colliders and may be skipped by TownProp, while the bags,
            // with none, are always placed.
            TownProp("village/Crate", p, _rng.Yaw(), 0.85f, ColliderShape.Box);
            TownProp("village/Bags", p + new Vector2(0.9f, 0.5f), _rng.Yaw(), 0.5f, ColliderShape.None);
            TownProp("village/Barrel", p + new Vector2(-0.9f, 0.4f), _rng.Yaw(), 1f, ColliderShape.Cylinder);
        }

        private void DoorClutter(Footprint f, int variant)
        {
            // Local +Z is the building's front, so front is 0.9 m outside the door wall and side
            // is 0.7 m in from each corner.
            float front = f.Half.Y + 0.9f;
            float side = f.Half.X - 0.7f;
            TownProp("village/Barrel", Local(f, -side, front), _rng.Yaw(), 1f, ColliderShape.Cylinder);
            // Variants 4 and 6 get the second barrel, and variants 3, 5 and 6 get the second
            // crate. Variant 1 gets neither.
            if (variant % 2 == 0)
                TownProp("village/Barrel", Local(f, -side + 1f, front + 0.2f), _rng.Yaw(), 0.95f, ColliderShape.Cylinder);
            TownProp("village/Crate", Local(f, side, front), _rng.Yaw(), 0.85f, ColliderShape.Box);
            if (variant % 3 != 1)
                TownProp("village/Crate", Local(f, side - 0.2f, front + 1f), _rng.Yaw(), 0.7f, ColliderShape.Box);
            TownProp("village/Bags", Local(f, side - 1.1f, front - 0.1f), _rng.Yaw(), 0.5f, ColliderShape.None);
            // One shrub on each side wall: a flower group for even variants, a bush for odd.
            TownProp(Q + (variant % 2 == 0 ? "Flower_Group_2" : "Bush"), Local(f, f.Half.X + 0.6f, 0.5f), _rng.Yaw(), 1.1f, ColliderShape.None);
            TownProp("nature/Bush", Local(f, -f.Half.X - 0.6f, -0.8f), _rng.Yaw(), 1f, ColliderShape.None);
        }

        private void BuildOutskirts()
        {
            // Both buildings spiral out from the given spot until they fit.
            PlaceLandmarkBuilding("village/Mill", new Vector2(172f, 207f), 12f, new Vector2(1f, 0f));
            PlaceLandmarkBuilding("village/Fantasy_Sawmill", new Vector2(174f, 124f), 7.5f, new Vector2(1f, 0.3f));
        }

        /// <summary>Spirals out from <paramref name="want"/> until the building fits on clear, level ground.</summary>
        private void PlaceLandmarkBuilding(string model, Vector2 want, float height, Vector2 facing)
        {
            // r is the half diagonal, so the whole rotated footprint stays inside the circle being
            // tested.
            float scale = Fit(model, height);
            var half = HalfSize(model, scale);
            float r = half.Length();
            // Up to 24 tries on a spiral: radius grows 0.9 m per try and angle 2.4 rad, reaching
            // 20.7 m. If every try fails, nothing is placed and the method returns quietly.
            for (int i = 0; i < 24; i++)
            {
                var p = want + Rot(new Vector2(i * 0.9f, 0f), i * 2.4f);
                // Rejects exclusions, paths within 3.25 plus r, spawns, ground varying more than
                // 0.8 m, and other colliders.
                if (InExclusion(p, r) || PathDistance(p) < 3.25f + r || NearSpawn(p, r + 1f) || GroundRange(p, r) > 0.8f || Overlaps(p, r, r, true))
                    continue;

                float yaw = YawFacing(facing);
                AddCentered(model, p, yaw, scale, ColliderShape.Box, 1f, MinGround(p, r) - 0.05f);
                _footprints.Add(new Footprint(p, half, yaw));
                // The blocker's solid radius is 80 % of the half diagonal, and its space is the
                // whole half diagonal.
                Block(p, r * 0.8f, r);
                // Six bush or grass tufts 0.8 m beyond the footprint circle, about 60° apart with
                // some jitter.
                for (int k = 0; k < 6; k++)
                {
                    var q = p + Rot(new Vector2(r + 0.8f, 0f), k * 1.05f + _rng.Next() * 0.4f);
                    TryDecor(k % 3 == 0 ? "nature/Bush" : _rng.Pick(Grasses), q);
                }
                // Hay behind the building and a barrel beside it, both run through TryPlace's full
                // checks.
                TryPlace("village/Hay", p + Rot(new Vector2(0f, half.Y + 1.6f), yaw), 0.4f, Fit("village/Hay", 1.1f), ColliderShape.Cylinder, 0.9f, 0.6f, 0.6f);
                TryPlace("village/Barrel", p + Rot(new Vector2(half.X + 1f, half.Y * 0.4f), yaw), 0f, Fit("village/Barrel", 1f), ColliderShape.Cylinder, 0.9f, 0.45f, 0.45f);
                return;
            }
        }

        private void BuildArena()
        {
            // Corners of the 30 m wall square.
            float x0 = ArenaCenter.X - ArenaHalf, x1 = ArenaCenter.X + ArenaHalf;
            float z0 = ArenaCenter.Y - ArenaHalf, z1 = ArenaCenter.Y + ArenaHalf;
            float ruinScale = 0.625f;
            float wallScale = 1.25f;
            float rubbleScale = 0.30750307f;
            string[] ruins = { "dungeon/wall.gltf", "dungeon/wall_cracked.gltf", "dungeon/wall.gltf", "dungeon/wall_archedwindow_gated.gltf" };

            // Each wall piece sinks to the lowest ground within 1.3 m.
            float Foot(Vector2 at) => MinGround(at, 1.3f) - 0.05f;

            // Twelve 2.5 m slots per side, centred from 1.25 m in. Slots 5 and 6 are skipped on
            // all four sides, leaving a 5 m opening centred on each side.
            for (int i = 0; i < 12; i++)
            {
                if (i == 5 || i == 6)
                    continue;    // the entrances

                // Slot i centres at corner + 1.25 + 2.5 i, so the same x serves the north and
                // south sides and the same z the west and east.
                float x = x0 + 1.25f + 2.5f * i;
                float z = z0 + 1.25f + 2.5f * i;
                // North and west pick from the ruin pool by fixed formulas (i * 7 % 4 and (i * 5 +
                // 1) % 4), with one broken piece each.
                string north = i == 2 ? "dungeon/wall_broken.gltf" : ruins[i * 7 % ruins.Length];
                string west = i == 9 ? "dungeon/wall_broken.gltf" : ruins[(i * 5 + 1) % ruins.Length];
                AddCentered(north, new Vector2(x, z0), 0f, ruinScale, ColliderShape.Box, 1f, Foot(new Vector2(x, z0)));
                AddCentered(west, new Vector2(x0, z), MathF.PI / 2f, ruinScale, ColliderShape.Box, 1f, Foot(new Vector2(x0, z)));

                // South slots 3 and 10 become rubble, and east slot 8 does too. The rest of the
                // south and east sides are plain medieval wall.
                if (i == 3 || i == 10)
                    AddCentered("dungeon/rubble_large.gltf", new Vector2(x, z1), 0f, rubbleScale, ColliderShape.Box, 1f, Foot(new Vector2(x, z1)));
                else
                    AddCentered("medieval/wall_straight", new Vector2(x, z1), MathF.PI, wallScale, ColliderShape.Box, 1f, Foot(new Vector2(x, z1)));

                if (i == 8)
                    AddCentered("dungeon/rubble_large.gltf", new Vector2(x1, z), MathF.PI / 2f, rubbleScale, ColliderShape.Box, 1f, Foot(new Vector2(x1, z)));
                else
                    AddCentered("medieval/wall_straight", new Vector2(x1, z), -MathF.PI / 2f, wallScale, ColliderShape.Box, 1f, Foot(new Vector2(x1, z)));
            }

            // Corner pillars are 3.4 m, except the south-east one at 2 m.
            float pillarScale = Fit("dungeon/pillar.gltf", 3.4f);
            Add("dungeon/pillar.gltf", new Vector2(x0, z0), 0f, pillarScale, ColliderShape.Box);
            Add("dungeon/pillar.gltf", new Vector2(x1, z0), 0f, pillarScale, ColliderShape.Box);
            Add("dungeon/pillar.gltf", new Vector2(x0, z1), 0f, pillarScale, ColliderShape.Box);
            Add("dungeon/pillar.gltf", new Vector2(x1, z1), 0f, Fit("dungeon/pillar.gltf", 2f), ColliderShape.Box);
            // Pillars flank the north and west openings 2.7 m from the centre line.
            foreach (var at in new Vector2[]
            {
                new(ArenaCenter.X - 2.5f - 0.2f, z0), new(ArenaCenter.X + 2.5f + 0.2f, z0),
                new(x0, ArenaCenter.Y - 2.5f - 0.2f), new(x0, ArenaCenter.Y + 2.5f + 0.2f),
            })
                Add("dungeon/pillar.gltf", at, 0f, Fit("dungeon/pillar.gltf", 3f) * 0.85f, ColliderShape.Box);

            // Four decorated pillars on the diagonals at 9.9 m, each facing the centre.
            for (int i = 0; i < 4; i++)
            {
                var at = ArenaCenter + Ring8[1 + 2 * i] * 9.9f;
                Add("dungeon/pillar_decorated.gltf", at, YawFacing(ArenaCenter - at), Fit("dungeon/pillar_decorated.gltf", 3.8f), ColliderShape.Box);
            }

            // Red banners hang at slots 1, 3, 8 and 10 of the north and west walls, 15 cm inside.
            float bannerScale = Fit("dungeon/banner_patternA_red.gltf", 2.6f) * 0.86f;
            foreach (int i in new[] { 1, 3, 8, 10 })
            {
                float x = x0 + 1.25f + 2.5f * i;
                float z = z0 + 1.25f + 2.5f * i;
                Add("dungeon/banner_patternA_red.gltf", new Vector2(x, z0 + 0.15f), 0f, bannerScale, ColliderShape.None, 1f, GroundY(x, z0 + 1f) + 0.05f);
                Add("dungeon/banner_patternA_red.gltf", new Vector2(x0 + 0.15f, z), MathF.PI / 2f, bannerScale, ColliderShape.None, 1f, GroundY(x0 + 1f, z) + 0.05f);
            }

            // Torches stand beside the north and west openings, 0.55 m above the ground.
            float torchScale = Fit("dungeon/torch_lit.gltf", 1.6f);
            foreach (var at in new Vector2[]
            {
                new(ArenaCenter.X - 3.4f, z0 + 1.4f), new(ArenaCenter.X + 3.4f, z0 + 1.4f),
                new(x0 + 1.4f, ArenaCenter.Y - 3.4f), new(x0 + 1.4f, ArenaCenter.Y + 3.4f),
            })
                Add("dungeon/torch_lit.gltf", at, 0f, torchScale, ColliderShape.None, 1f, GroundY(at.X, at.Y) + 0.55f);

            // Ruins scattered outside the ring.
            foreach (var (model, at, height, r) in new (string, Vector2, float, float)[]
            {
                ("dungeon/rubble_half.gltf", new Vector2(84f, 198f), 1.6f, 1.6f),
                ("dungeon/rubble_half.gltf", new Vector2(36f, 214f), 1.4f, 1.4f),
                ("dungeon/barrel_large.gltf", new Vector2(34.5f, 190f), 1.2f, 0.6f),
                ("dungeon/crates_stacked.gltf", new Vector2(80.5f, 213f), 1.6f, 0.9f),
                ("dungeon/column.gltf", new Vector2(37f, 199f), 1.1f, 0.4f),
                ("dungeon/column.gltf", new Vector2(83f, 188f), 0.9f, 0.4f),
                ("dungeon/table_long_broken.gltf", new Vector2(81f, 205.5f), 0.9f, 1.1f),
            })
                TryPlace(model, at, _rng.Yaw(), Fit(model, height), ColliderShape.Box, 1f, r, r + 0.4f);
        }

        /// <summary>
        /// The fence, gates, crypts and graves are placed directly. Only the corner trees and fence
        /// grass use the checked helpers.
        /// </summary>
        private void BuildGraveyard()
        {
            // The fence on all four sides, with a gap for each gate.
            float fenceScale = 0.625f;
            // Slots 5 and 6 are skipped on the x sides and 6 and 7 on the z sides, leaving 5 m
            // gaps centred on x 86 and z 96.
            for (int i = 0; i < 12; i++)
            {
                if (i == 5 || i == 6)
                    continue;
                float x = 72.25f + 2.5f * i;
                // Slot 2 on the north and 9 on the south use the broken fence, as does slot 11 on
                // the east.
                AddCentered(H + (i == 2 ? "fence_broken" : "fence"), new Vector2(x, YardZ0), 0f, fenceScale, ColliderShape.Box);
                AddCentered(H + (i == 9 ? "fence_broken" : "fence"), new Vector2(x, YardZ1), 0f, fenceScale, ColliderShape.Box);
            }
            for (int i = 0; i < 14; i++)
            {
                if (i == 6 || i == 7)
                    continue;
                float z = 79.75f + 2.5f * i;
                AddCentered("halloween/fence", new Vector2(YardX0, z), MathF.PI / 2f, fenceScale, ColliderShape.Box);
                AddCentered(H + (i == 11 ? "fence_broken" : "fence"), new Vector2(YardX1, z), MathF.PI / 2f, fenceScale, ColliderShape.Box);
            }

            // A 1.7 m pillar stands at each fence corner.
            float pillarScale = Fit("halloween/fence_pillar", 1.7f);
            foreach (var corner in new Vector2[] { new(YardX0, YardZ0), new(YardX1, YardZ0), new(YardX0, YardZ1), new(YardX1, YardZ1) })
                Add("halloween/fence_pillar", corner, 0f, pillarScale, ColliderShape.Box);

            // Fixed arch scale. The gate posts stand 1.85 × archS ≈ 2.19 m either side of the arch
            // centre.
            float archS = 1.1848341f;
            // Arch and posts sink to the lowest ground under them, the arch over 2.5 m.
            void Gate(Vector2 at, float yaw)
            {
                Add("halloween/arch", at, yaw, archS, ColliderShape.None, 1f, MinGround(at, 2.5f) - 0.05f);
                foreach (float side in new[] { -1f, 1f })
                {
                    var post = at + Rot(new Vector2(side * 1.85f * archS, 0f), yaw);
                    Add("halloween/fence_pillar", post, yaw, Fit("halloween/fence_pillar", 2f), ColliderShape.Box, 1f, MinGround(post, 0.4f) - 0.05f);
                }
            }
            // Four gates, one in each fence gap: north and south at x 86, west and east at z 96.
            Gate(new Vector2(GraveyardCenter.X, YardZ0), 0f);
            Gate(new Vector2(GraveyardCenter.X, YardZ1), 0f);
            Gate(new Vector2(YardX0, BridgeAZ), MathF.PI / 2f);
            Gate(new Vector2(YardX1, BridgeAZ), MathF.PI / 2f);

            // Four lanterns outside the fence, by the gates.
            float lanternScale = Fit("halloween/post_lantern", 2.6f);
            Add("halloween/post_lantern", new Vector2(GraveyardCenter.X - 4.6f, 76.9f), MathF.PI, lanternScale, ColliderShape.Cylinder, 0.5f);
            Add("halloween/post_lantern", new Vector2(GraveyardCenter.X + 4.6f, 115.1f), 0f, lanternScale, ColliderShape.Cylinder, 0.5f);
            Add("halloween/post_lantern", new Vector2(102.6f, 91.6f), MathF.PI / 2f, lanternScale, ColliderShape.Cylinder, 0.5f);
            Add("halloween/post_lantern", new Vector2(69.4f, 100.4f), -MathF.PI / 2f, lanternScale, ColliderShape.Cylinder, 0.5f);

            // Two crypts in opposite corners of the yard.
            var cryptA = new Vector2(77.5f, 85.5f);
            // The second crypt sits in the opposite corner, turned to face the other way.
            var cryptB = new Vector2(95.5f, 106f);
            AddCentered("halloween/crypt", cryptA, 0f, Fit("halloween/crypt", 5.6f), ColliderShape.Box, 1f, MinGround(cryptA, 3f) - 0.05f);
            AddCentered("halloween/crypt", cryptB, MathF.PI, Fit("halloween/crypt", 4.4f), ColliderShape.Box, 1f, MinGround(cryptB, 2.5f) - 0.05f);
            // Candles stand in front of the first crypt and a skull candle by the second.
            Add("halloween/shrine_candles", cryptA + new Vector2(-2.6f, 3.9f), 0f, Fit("halloween/shrine_candles", 1.2f), ColliderShape.Box);
            Add("halloween/candle_triple", cryptA + new Vector2(1.7f, 3.8f), 0f, Fit("halloween/candle_triple", 0.45f), ColliderShape.None);
            Add("halloween/skull_candle", cryptB + new Vector2(1.6f, -3.4f), MathF.PI, Fit("halloween/skull_candle", 0.5f), ColliderShape.None);

            // Graves in rows, clear of the crypts and the spawns.
            string[] graves =
            {
                "halloween/grave_A", "halloween/grave_B", "halloween/gravestone", "halloween/gravemarker_A",
                "halloween/gravemarker_B", "halloween/grave_A_destroyed", "halloween/gravestone",
            };
            // Three rows near each end of the yard, leaving the middle open.
            float[] rows = { 82f, 85.5f, 89f, 102f, 105.5f, 109f };
            // No column falls between 81.5 and 90.5, which leaves a lane down the middle of the
            // yard at x 86.
            float[] cols = { 74f, 76.5f, 79f, 81.5f, 90.5f, 93f, 95.5f, 98f };
            foreach (float z in rows)
            {
                foreach (float x in cols)
                {
                    var at = new Vector2(x, z);
                    // Skips graves inside boxes around each crypt.
                    if (MathF.Abs(x - cryptA.X) < 4.2f && MathF.Abs(z - cryptA.Y) < 4.8f)
                        continue;
                    if (MathF.Abs(x - cryptB.X) < 3.6f && MathF.Abs(z - cryptB.Y) < 3.8f)
                        continue;

                    // This check uses each spawn's full radius plus 1.4, not the 5 m cap NearSpawn
                    // applies.
                    bool blocked = false;
                    foreach (var s in _spawns)
                        if (Vector2.Distance(at, new Vector2(s.Position.X, s.Position.Z)) < s.Radius + 1.4f)
                            blocked = true;
                    // Roughly one grave in ten is left out at random.
                    if (blocked || _rng.Chance(0.1f))
                        continue;

                    // Every grave draws its model and height, so the stream moves by a fixed set
                    // of draws per grave.
                    string model = graves[_rng.Int(graves.Length)];
                    // Markers are 1–1.2 m, the other graves 1.15–1.5 m.
                    float height = model.Contains("marker") ? _rng.Range(1f, 1.2f) : _rng.Range(1.15f, 1.5f);
                    Add(model, at, _rng.Range(-0.15f, 0.15f), Fit(model, height), ColliderShape.Box, 1f, GroundY(x, z) - 0.04f);

                    // A single roll picks at most one decoration. About 60 % of graves get none.
                    float roll = _rng.Next();
                    if (roll < 0.14f)
                        Add("halloween/candle_triple", at + new Vector2(0.65f, 0.6f), 0f, Fit("halloween/candle_triple", 0.4f), ColliderShape.None);
                    else if (roll < 0.26f)
                        Add(H + (_rng.Chance(0.5f) ? "pumpkin_orange" : "pumpkin_orange_small"), at + new Vector2(-0.75f, 0.6f), _rng.Yaw(), Fit("halloween/pumpkin_orange", 0.45f), ColliderShape.None);
                    else if (roll < 0.33f)
                        Add("halloween/skull", at + new Vector2(0.7f, 0.5f), _rng.Yaw(), Fit("halloween/skull", 0.28f), ColliderShape.None);
                    else if (roll < 0.4f)
                        Add(_rng.Pick(Grasses), at + new Vector2(-0.8f, 0.4f), _rng.Yaw(), FitRandom(Grasses[0]), ColliderShape.None);
                }
            }

            // A dead tree in each corner of the yard.
            foreach (var corner in new Vector2[] { new(74f, 81.5f), new(98f, 82f), new(74.5f, 110.5f), new(98f, 110.5f) })
            {
                // Up to six spiral tries per corner. The first tree that fits ends that corner.
                for (int i = 0; i < 6; i++)
                {
                    if (TryTree(i % 2 == 0 ? "halloween/tree_dead_large" : "halloween/tree_dead_medium", corner + Rot(new Vector2(i * 0.7f, 0f), i * 2.1f), false, 1.2f, true))
                        break;
                }
            }

            // Two lanterns near the centre, each dropped if it would stand in a spawn.
            foreach (var at in new Vector2[] { new(83.2f, 99.4f), new(88.8f, 92.6f) })
            {
                if (!NearSpawn(at, 1f))
                    Add("halloween/post_lantern", at, YawFacing(GraveyardCenter - at), lanternScale, ColliderShape.Cylinder, 0.5f);
            }

            // Fixed props in the yard. The bone and ribcage use a raw scale of 1.1, not a fitted
            // height.
            Add("halloween/coffin", new Vector2(81.5f, 92f), 0.3f, Fit("halloween/coffin", 0.8f), ColliderShape.None);
            Add("halloween/pumpkin_orange_jackolantern", new Vector2(90.6f, 99.6f), 1.2f, Fit("halloween/pumpkin_orange_jackolantern", 0.7f), ColliderShape.None);
            Add("halloween/bone_A", new Vector2(74.4f, 99.4f), 0.4f, 1.1f, ColliderShape.None);
            Add("halloween/ribcage", new Vector2(75.4f, 98.8f), 1.4f, 1.1f, ColliderShape.None);
            Add("halloween/bench", new Vector2(83.2f, 93.4f), MathF.PI / 2f, Fit("halloween/bench", 0.5f), ColliderShape.None);

            // Grass along the inside of the fence.
            for (int i = 0; i < 40; i++)
            {
                // i & 3 cycles through the four sides, giving ten tries each, at a random point
                // along the fence.
                float t = _rng.Next();
                var at = (i & 3) switch
                {
                    0 => new Vector2(Lerp(YardX0, YardX1, t), 79.2f),
                    1 => new Vector2(Lerp(YardX0, YardX1, t), 112.8f),
                    2 => new Vector2(71.7f, Lerp(YardZ0, YardZ1, t)),
                    _ => new Vector2(100.3f, Lerp(YardZ0, YardZ1, t)),
                };
                // Grass stays off the walkways crossing the gates.
                if (PathDistance(at) > 2.2f)
                    TryDecorLocal(_rng.Chance(0.3f) ? "nature/Grass_Wispy_2" : "nature/Grass", at);
            }
        }

        /// <summary>True when a circle of radius <paramref name="r"/> sits inside the crypt top by at least <paramref name="margin"/>.</summary>
        private static bool OnCryptTop(Vector2 p, float r, float margin)
        {
            // The centre must be at least margin inside the plateau edge.
            if (CryptTopSdf(p) > -margin)
                return false;
            // All eight ring points must also be that deep, so a circle of radius r fits with
            // margin to spare.
            for (int i = 0; i < 8; i++)
                if (CryptTopSdf(p + Ring8[i] * r) > -margin)
                    return false;
            return true;
        }

        /// <summary>
        /// Searches an arc around the boss point for the crypt site whose worst sample is deepest
        /// inside the crypt top. The crypt then faces the boss, and candles and trees are set
        /// around its door. If no candidate lies fully inside, the crypt and its dressing are
        /// skipped.
        /// </summary>
        private void BuildCryptHill()
        {
            // The crypt: the spot outside the boss ring that sits deepest inside the crypt top.
            float cryptScale = Fit("halloween/crypt", 5.2f);
            // reach is the half diagonal, the radius the crypt needs.
            var half = HalfSize("halloween/crypt", cryptScale);
            float reach = half.Length();
            var bestPos = default(Vector2);
            var bestDir = default(Vector2);
            float best = float.MaxValue;
            // Angles from 0.55π to 1.75π in 0.06 rad steps, all the way around except the east,
            // combined with radii from just outside the clear ring outward.
            for (float ang = MathF.PI * 0.55f; ang < MathF.PI * 1.75f; ang += 0.06f)
            {
                for (float r = BossClearRadius + half.Y + 0.3f; r < BossClearRadius + reach + 4f; r += 0.5f)
                {
                    DetMath.SinCos(ang, out float s, out float c);
                    var dir = new Vector2(c, s);
                    var p = BossPoint + dir * r;
                    // worst is the highest SDF value among the centre and eight ring points, and a
                    // lower value means deeper inside.
                    float worst = CryptTopSdf(p);
                    for (int i = 0; i < 8; i++)
                        worst = MathF.Max(worst, CryptTopSdf(p + Ring8[i] * reach));
                    // A candidate must beat the best by 0.01 to replace it, so ties keep the first
                    // one found.
                    if (worst < best - 0.01f)
                    {
                        best = worst;
                        bestPos = p;
                        bestDir = dir;
                    }
                }
            }

            // best < 0 means every sampled point of the chosen site lies inside the crypt top.
            if (best < 0f)
            {
                // The crypt faces back toward the boss.
                float yaw = YawFacing(-bestDir);
                AddCentered("halloween/crypt", bestPos, yaw, cryptScale, ColliderShape.Box, 1f, MinGround(bestPos, reach) - 0.05f);
                Block(bestPos, reach, reach);

                // The door lies between the crypt and the boss, 0.9 m beyond the crypt's half
                // depth.
                var door = bestPos - bestDir * (half.Y + 0.9f);
                // side is bestDir turned a quarter turn and is used to set props to the left and
                // right.
                var side = new Vector2(-bestDir.Y, bestDir.X);
                var front = bestPos - bestDir * (half.Y - 0.6f);
                Add("halloween/shrine_candles", front + side * (half.X + 0.9f), yaw, Fit("halloween/shrine_candles", 1.5f), ColliderShape.Box);
                Add("halloween/shrine_candles", front - side * (half.X + 0.9f), yaw, Fit("halloween/shrine_candles", 1.5f), ColliderShape.Box);
                Add("halloween/skull_candle", door + side * 1.1f, yaw, Fit("halloween/skull_candle", 0.5f), ColliderShape.None);
                Add("halloween/candle_triple", door - side * 1f, yaw, Fit("halloween/candle_triple", 0.45f), ColliderShape.None);
                // A dead tree on each side, 3 m beyond the crypt's side walls and set back 1.5 m.
                foreach (float s in new[] { -1f, 1f })
                    TryTree(_rng.Pick(DeadTrees), bestPos + side * s * (half.X + 3f) + bestDir * 1.5f, false, 2f, true);
            }

            // A ring of pillars around the boss, open to the east.
            float pillarScale = Fit("halloween/pillar", 4.2f);
            // Twelve slots 30° apart, offset 0.2 rad. The two within 0.7 rad of angle 0 (slots 0
            // and 11) are skipped, leaving the east side open.
            for (int i = 0; i < 12; i++)
            {
                float ang = i * MathF.PI / 6f + 0.2f;
                if (AngleDist(ang, 0f) < 0.7f)
                    continue;
                DetMath.SinCos(ang, out float s, out float c);
                var dir = new Vector2(c, s);
                var at = BossPoint + dir * 14.8f;
                // A pillar must sit 0.6 m inside the crypt top with a 1.2 m ring and must not hit
                // the crypt's blocker.
                if (!OnCryptTop(at, 1.2f, 0.6f) || Overlaps(at, 0.5f, 0.5f, true))
                    continue;

                // Slots 1, 4, 7 and 10 are broken, which the skips above may thin further.
                bool broken = i % 3 == 1;
                string model = broken ? "halloween/fence_pillar_broken" : "halloween/pillar";
                float scale = broken ? Fit(model, 1.4f) * 1.5f : pillarScale;
                Add(model, at, ang, scale, ColliderShape.Box, 1f, MinGround(at, 0.6f) - 0.05f);
                Block(at, 0.6f, 0.8f);
                // Unbroken even slots get a lantern outside, and every other placed pillar gets a
                // skull inside.
                if (!broken && i % 2 == 0)
                    Add("halloween/lantern_standing", at + dir * 1.2f, ang, Fit("halloween/lantern_standing", 0.7f), ColliderShape.None);
                else
                    Add("halloween/skull", at - dir * 1.1f, ang, Fit("halloween/skull", 0.3f), ColliderShape.None);
            }

            // Markers along the climb up from the graveyard.
            foreach (var (at, model, height) in new (Vector2, string, float)[]
            {
                (new Vector2(73f, 28.5f), "halloween/pillar", 3.4f),
                (new Vector2(73.5f, 40.5f), "halloween/fence_pillar_broken", 1.6f),
                (new Vector2(80.5f, 59f), "halloween/pillar", 3.6f),
                (new Vector2(91.5f, 59f), "halloween/pillar", 3f),
                (new Vector2(81.2f, 68f), "halloween/post_skull", 2.8f),
                (new Vector2(90.8f, 68f), "halloween/post_lantern", 2.6f),
            })
                TryPlace(model, at, YawFacing(new Vector2(86f, at.Y) - at), Fit(model, height), ColliderShape.Box, 1f, 0.5f, 0.8f);
        }

        private void BuildQuestCamps()
        {
            // Both helpers place by footprint centre with no checks. Flat takes a raw scale
            // instead of a height.
            void Prop(string model, Vector2 at, float yaw, float meters, ColliderShape col) =>
                AddCentered(model, at, yaw, Fit(model, meters), col);
            void Flat(string model, Vector2 at, float yaw, float scale) =>
                AddCentered(model, at, yaw, scale, ColliderShape.None);

            // Props are placed at fixed offsets from each camp point, inside the reserved 5 m
            // half-size squares.
            var hunt = HuntingCamp;
            Prop("nature-kit/tent_detailedOpen", hunt + new Vector2(-3.5f, -3f), 0.6f, 2.4f, ColliderShape.Box);
            Flat("nature-kit/campfire_stones", hunt + new Vector2(2.2f, -2.2f), 0f, 2.6f);
            Flat("survival-kit/bedroll", hunt + new Vector2(-0.5f, -4.2f), 0.2f, 3.1f);
            Prop("survival-kit/chest", hunt + new Vector2(-4.6f, 0.5f), 1.2f, 0.8f, ColliderShape.Box);
            Prop("survival-kit/signpost", hunt + new Vector2(3.6f, 1.5f), -0.4f, 2f, ColliderShape.Cylinder);

            // The gravekeeper's props sit at fixed offsets around the post.
            var grave = GravekeeperPost;
            Prop("graveyard-kit/lightpost-single", grave + new Vector2(1.8f, -1.6f), 0f, 2.6f, ColliderShape.Cylinder);
            Flat("graveyard-kit/grave", grave + new Vector2(3.2f, 2.2f), 1.57f, 1.8f);
            Prop("survival-kit/tool-shovel", grave + new Vector2(4.2f, 2.8f), 0.4f, 1.3f, ColliderShape.None);
            Prop("graveyard-kit/bench", grave + new Vector2(-2.2f, 2.4f), 0f, 0.9f, ColliderShape.Box);

            // The fisher's props sit at fixed offsets, mostly west of the camp point.
            var fish = FishersCamp;
            Prop("survival-kit/campfire-fishing-stand", fish + new Vector2(-2.5f, 1.2f), 0f, 1.2f, ColliderShape.None);
            Prop("survival-kit/barrel", fish + new Vector2(-3.4f, -1.8f), 0f, 1f, ColliderShape.Cylinder);
            Flat("survival-kit/fish-large", fish + new Vector2(-1.2f, -2.6f), 0.7f, 2.9f);
            Prop("nature-kit/tent_smallClosed", fish + new Vector2(-5.5f, 2f), 1.2f, 1.8f, ColliderShape.Box);
        }

        private void BuildOrcCamp()
        {
            var c = OrcCamp;
            float r = OrcCampRadius;

            // The palisade, with a gap toward the ramp up from the south-west.
            float fenceScale = Fit("medieval/fence_wood_straight", 2.6f);
            // The panel length comes from the fence model's z extent times its scale.
            var fence = Entry("medieval/fence_wood_straight");
            float panel = (fence.Max.Z - fence.Min.Z) * fenceScale;
            // The angle, in the same (cos, sin) frame used below, of the direction from the camp
            // to the orc_rise_sw ramp's top.
            float gate = DetMath.Atan2(63f - c.Y, 198f - c.X);
            // Moved into 0..2π so it falls between the two arc ends used below.
            float gateAngle = gate < 0f ? gate + MathF.Tau : gate;
            // Two arcs leave a 0.54 rad opening at the gate and another at angle 0. At radius 11
            // each opening is about 5.9 m of arc.
            foreach (var (from, to) in new[] { (0.27f, gateAngle - 0.27f), (gateAngle + 0.27f, MathF.Tau - 0.27f) })
            {
                // Panels are spaced at 92 % of their length so neighbours overlap. An arc of 1.5
                // rad at 11 m with 2.5 m panels needs ceil(16.5 / 2.3) = 8.
                int n = (int)MathF.Ceiling((to - from) * r / (panel * 0.92f));
                for (int i = 0; i < n; i++)
                {
                    // Each panel's centre sits in the middle of its slice of the arc.
                    DetMath.SinCos(from + (i + 0.5f) * (to - from) / n, out float s, out float co);
                    var at = c + new Vector2(co, s) * r;
                    // Each panel is turned to the tangent and sunk to the lowest ground within 2.6
                    // m.
                    AddCentered("medieval/fence_wood_straight", at, YawFacing(new Vector2(-s, co)), fenceScale, ColliderShape.Box, 1f, MinGround(at, 2.6f) - 0.1f);
                }

                // A torch outside and a flag inside each end of the palisade.
                foreach (float end in new[] { from - 0.05f, to + 0.05f })
                {
                    DetMath.SinCos(end, out float s, out float co);
                    var torch = c + new Vector2(co, s) * (r + 0.9f);
                    Add("dungeon/torch_lit.gltf", torch, 0f, Fit("dungeon/torch_lit.gltf", 1.6f), ColliderShape.None, 1f, GroundY(torch.X, torch.Y) + 0.6f);
                    var flag = c + new Vector2(co, s) * (r - 0.9f);
                    Add("medieval/flag_red", flag, end, Fit("medieval/flag_red", 3.6f), ColliderShape.None);
                }
            }

            // Five tents at 7.2 m face the bonfire, passing only the spawn and overlap tests
            // because of local.
            float tentScale = Fit("medieval/tent", 3.4f);
            foreach (float ang in new[] { 1f, 2f, 3.4f, 4.4f, 5.5f })
            {
                DetMath.SinCos(ang, out float s, out float co);
                var at = c + new Vector2(co, s) * 7.2f;
                // A sack goes 2.2 m closer to the centre and 1.2 m to the side, only when the tent
                // itself fits.
                if (TryPlace("medieval/tent", at, YawFacing(c - at), tentScale, ColliderShape.Box, 1f, 1.6f, 1.6f, false, null, false, true))
                    TryDecor("medieval/sack", at + new Vector2(co, s) * -2.2f + new Vector2(-s, co) * 1.2f, scale: Fit("medieval/sack", 0.45f));
            }

            // The bonfire and cauldron are placed without colliders, and one blocker covers them
            // both.
            Add("village/Bonfire", c, 0.4f, Fit("village/Bonfire", 0.55f), ColliderShape.None);
            Add("village/Cauldron", c + new Vector2(1.7f, 0.9f), 0.2f, Fit("village/Cauldron", 0.9f), ColliderShape.None);
            Block(c, 1.2f, 1.2f);

            // Camp props at fixed offsets, each passing the spawn and overlap tests. Cylinders get
            // rs 0.9.
            foreach (var (model, offset, col, height, radius) in new (string, Vector2, ColliderShape, float, float)[]
            {
                ("medieval/weaponrack", new Vector2(-5.6f, 2.4f), ColliderShape.Box, 1.8f, 0.8f),
                ("medieval/weaponrack", new Vector2(3.4f, 6.6f), ColliderShape.Box, 1.8f, 0.8f),
                ("medieval/barrel", new Vector2(4.6f, -2.6f), ColliderShape.Cylinder, 1f, 0.45f),
                ("medieval/barrel", new Vector2(5.6f, -1.6f), ColliderShape.Cylinder, 0.95f, 0.45f),
                ("medieval/crate_A_big", new Vector2(-4.2f, -4.8f), ColliderShape.Box, 0.9f, 0.6f),
                ("medieval/crate_B_big", new Vector2(-1.2f, -7.8f), ColliderShape.Box, 0.85f, 0.6f),
                ("medieval/crate_long_A", new Vector2(-6.6f, -1.4f), ColliderShape.Box, 0.7f, 0.9f),
                ("medieval/resource_lumber", new Vector2(-1.5f, 8.2f), ColliderShape.Box, 0.8f, 0.9f),
                ("medieval/bucket_arrows", new Vector2(2.4f, -4.6f), ColliderShape.None, 0.8f, 0.3f),
                ("medieval/target", new Vector2(7.2f, 3.4f), ColliderShape.Box, 1.6f, 0.6f),
            })
                TryPlace(model, c + offset, _rng.Yaw(), Fit(model, height), col, col == ColliderShape.Cylinder ? 0.9f : 1f, radius, radius, false, null, false, true);

            // Eight bones and skulls at random distances of 3–9 m, alternating, about 45° apart.
            for (int i = 0; i < 8; i++)
            {
                DetMath.SinCos(i * 0.785f + 0.3f, out float s, out float co);
                TryDecor(i % 2 == 0 ? "halloween/bone_C" : "halloween/skull", c + new Vector2(co, s) * _rng.Range(3f, 9f),
                    scale: i % 2 == 0 ? 0.9f : Fit("halloween/skull", 0.3f));
            }
        }

        /// <summary>
        /// The smallest angle between a and b, from 0 to π. For a = 6.16 and b = 0 it is 2π − 6.16
        /// ≈ 0.12.
        /// </summary>
        private static float AngleDist(float a, float b)
        {
            float d = MathF.Abs(a - b) % MathF.Tau;
            return d > MathF.PI ? MathF.Tau - d : d;
        }

        private void BuildShrine()
        {
            // A great twisted tree behind the altar.
            const string tree = "nature/Twisted_Tree_4";
            // The tree stands 8.8 m north of the shrine, since north is -Z.
            var treeAt = Shrine + new Vector2(0.5f, -8.8f);
            float treeScale = Fit(tree, 17f);
            var e = Entry(tree);
            float halfW = MathF.Min(e.Max.X - e.Min.X, e.Max.Z - e.Min.Z) * 0.5f;
            // rs is the trunk's share of the half width, uncapped here, and the base uses TrunkY
            // over 1 m.
            Add(tree, treeAt, 0.4f, treeScale, ColliderShape.Cylinder, TrunkRadiusModel(tree) / halfW, TrunkY(treeAt, 1f));
            // The blocker's solid is the trunk radius at scale, the same value TryTree would
            // compute, with 2 m of space.
            Block(treeAt, TrunkRadiusModel(tree) * treeScale, 2f);

            // The altar and candles sit 4–4.6 m north of the shrine point.
            Add("halloween/shrine_candles", Shrine + new Vector2(0f, -4.6f), 0f, Fit("halloween/shrine_candles", 1.6f), ColliderShape.Box);
            Add("halloween/candle_triple", Shrine + new Vector2(1.4f, -4f), 0f, Fit("halloween/candle_triple", 0.45f), ColliderShape.None);
            Add("halloween/candle_melted", Shrine + new Vector2(-1.3f, -4.1f), 0f, Fit("halloween/candle_melted", 0.35f), ColliderShape.None);

            // A broken ring of pillars, open to the south.
            float pillarScale = Fit("halloween/pillar", 3.2f);
            // Six slots every 60° starting at 30°. Slot 1 falls on π/2, which is +z or south, and
            // is skipped, so five pillars stand, with slots 3 and 5 broken.
            for (int i = 0; i < 6; i++)
            {
                float ang = i * MathF.PI / 3f + MathF.PI / 6f;
                if (AngleDist(ang, MathF.PI / 2f) < 0.6f)
                    continue;
                DetMath.SinCos(ang, out float s, out float c);
                var at = Shrine + new Vector2(c, s) * 6.2f;
                bool broken = i % 2 == 1;
                Add(broken ? "halloween/fence_pillar_broken" : "halloween/pillar", at, ang,
                    broken ? Fit("halloween/fence_pillar_broken", 1.5f) * 1.6f : pillarScale, ColliderShape.Box);
                // A mushroom and a fern sit at fixed offsets beside each pillar.
                Add("nature/Mushroom", at + new Vector2(0.9f, 0.4f), i, Fit("nature/Mushroom", 0.4f), ColliderShape.None);
                Add("nature/Fern", at + new Vector2(-0.6f, 0.9f), i * 2f, Fit("nature/Fern", 0.6f), ColliderShape.None);
            }

            // Ten small plants on a 2.2 m circle, about 36° apart, with every third one a clover.
            for (int i = 0; i < 10; i++)
            {
                float ang = i * 0.628f;
                DetMath.SinCos(ang, out float s, out float c);
                Add(i % 3 == 0 ? "nature/Clover" : "nature/Flower_Petal_3", Shrine + new Vector2(c, s) * 2.2f, ang,
                    i % 3 == 0 ? Fit("nature/Clover", 0.35f) : Fit("nature/Flower_Petal_3", 0.15f), ColliderShape.None);
            }
        }

        private void BuildBridgeDressing()
        {
            // Four lanterns per bridge, 0.8 m past each deck end and 3.15 m either side of the
            // line, each facing the line.
            float lanternScale = Fit("halloween/post_lantern", 2.6f);
            foreach (var b in _L.Bridges)
            {
                float off = 3.15f;
                foreach (float x in new[] { b.X0 - 0.8f, b.X1 + 0.8f })
                    foreach (float z in new[] { b.Z - off, b.Z + off })
                        Add("halloween/post_lantern", new Vector2(x, z), YawFacing(new Vector2(0f, b.Z - z)), lanternScale, ColliderShape.Cylinder, 0.5f);
            }
        }

        // ── Scatter ──────────────────────────────────────────────────────────

        private Region RegionAt(Vector2 p, out float riverDist)
        {
            // riverDist stays 0 for the Backdrop and None regions, whose scatter never reads it.
            riverDist = 0f;
            // Anything outside the play square belongs to the backdrop.
            if (p.X < PlayMin || p.Y < PlayMin || p.X > PlayMax || p.Y > PlayMax)
                return Region.Backdrop;
            // None means leave empty, since the hand-built place already owns this spot.
            if (InExclusion(p, 0f))
                return Region.None;

            // The river distance is computed once here and handed to the valley scatter.
            riverDist = RiverDistance(_L.River, p);
            // Tested in order: crypt top, then terrace, then valley, then the rises, so
            // overlapping shapes go to the earliest.
            if (CryptTopSdf(p) < 0f)
                return Region.CryptTop;
            if (TerraceSdf(p) < 0f)
                return Region.Terrace;
            // Valley points inside the bay rectangle and at least 6 m west of the river count as
            // graveyard ground.
            if (ValleySdf(p, riverDist) < 0f)
                return RectSdf(p, BayCenter, BayHalf, 8f) < 0f && p.X < RiverXAt(p.Y) - 6f ? Region.Graveyard : Region.Valley;
            if (OrcRiseSdf(p) < 0f)
                return Region.OrcRise;
            if (KnollSdf(p) < 0f)
                return Region.Knoll;
            // The river splits the rest: east and north of z 115 is Whisperwood, east and south is
            // Meadow, and west is WestFields.
            if (p.X > RiverXAt(p.Y))
                return p.Y < 115f ? Region.Whisperwood : Region.Meadow;
            return Region.WestFields;
        }

        /// <summary>
        /// The landmark trees and cliff rocks go first so their blockers steer the grid scatter.
        /// </summary>
        private void Scatter()
        {
            PlaceLandmarkTrees();
            CliffRocks();
            // A jittered 2.6 m grid over the whole map, 99 × 99 = 9801 cells. Each cell draws two
            // jitters and a roll before its region is known.
            for (float z = 0f; z < Size; z += 2.6f)
            {
                for (float x = 0f; x < Size; x += 2.6f)
                {
                    var p = new Vector2(x + _rng.Next() * 2.6f, z + _rng.Next() * 2.6f);
                    float roll = _rng.Next();
                    switch (RegionAt(p, out float rd))
                    {
                        case Region.Backdrop: ScatterBackdrop(p, roll); break;
                        case Region.Whisperwood: ScatterForest(p, roll, 1f); break;
                        case Region.OrcRise: ScatterForest(p, roll, 0.6f); break;
                        case Region.Meadow: ScatterOpen(p, roll, 0.26f, 0.22f, false); break;
                        case Region.WestFields: ScatterOpen(p, roll, 0.28f, 0.18f, true); break;
                        case Region.Knoll: ScatterOpen(p, roll, 0.1f, -1f, false); break;
                        case Region.Valley: ScatterValley(p, roll, rd); break;
                        case Region.Graveyard: ScatterGraveyard(p, roll); break;
                        case Region.Terrace: ScatterGloom(p, roll, 0.16f); break;
                        case Region.CryptTop: ScatterGloom(p, roll, 0.08f); break;
                    }
                }
            }
        }

        /// <summary>One big twisted tree at each of a few open spots, away from the named places.</summary>
        private void PlaceLandmarkTrees()
        {
            // Eight target spots, each getting at most one big twisted tree.
            var spots = new Vector2[]
            {
                new(160f, 148f), new(236f, 120f), new(178f, 28f), new(40f, 150f),
                new(244f, 182f), new(140f, 228f), new(30f, 238f), new(62f, 128f),
            };
            // No landmark tree may stand within 16 m of these named places.
            var keepClear = new Vector2[]
            {
                TownCenter, new(214f, 214f), new(182f, 62f), GraveyardCenter, CryptTopCenter,
                ArenaCenter, OrcCamp, Shrine, KnollCenter, PondCenter,
            };
            // n counts spots rather than successes, so spot i always uses Twisted[i % 5] whether
            // or not earlier spots failed.
            int n = 0;
            foreach (var spot in spots)
            {
                // Up to 12 tries per spot on a spiral of 1.3 m steps.
                for (int i = 0; i < 12; i++)
                {
                    var p = spot + Rot(new Vector2(i * 1.3f, 0f), i * 2.3f);
                    // A spawn's capped radius plus 8 m is kept clear.
                    bool ok = !NearSpawn(p, 8f);
                    foreach (var c in keepClear)
                        if (Vector2.Distance(p, c) < 16f)
                            ok = false;
                    if (ok && TryTree(Twisted[n % Twisted.Length], p, false, 5f))
                        break;
                }
                n++;
            }
        }

        /// <summary>Rocks, pebbles and ferns at the foot of steep rises.</summary>
        private void CliffRocks()
        {
            // A 3.2 m jittered grid over the play square. Half the cells are dropped by the roll
            // before any ground is sampled.
            for (float z = PlayMin; z < PlayMax; z += 3.2f)
            {
                for (float x = PlayMin; x < PlayMax; x += 3.2f)
                {
                    var p = new Vector2(x + _rng.Next() * 3.2f, z + _rng.Next() * 3.2f);
                    float roll = _rng.Next();
                    if (roll > 0.5f)
                        continue;

                    float y = GroundY(p.X, p.Y);
                    float rise = 0f;
                    for (int i = 0; i < 8; i++)
                    {
                        // rise is how far the highest point on a 3.2 m ring stands above p, so
                        // only points at the foot of a slope pass.
                        var q = p + Ring8[i] * 3.2f;
                        rise = MathF.Max(rise, GroundY(q.X, q.Y) - y);
                    }
                    // Needs at least 2 m of rise nearby, and ground under the point itself flat
                    // within 0.6 m.
                    if (rise < 2f || GroundRange(p, 0.8f) > 0.6f)
                        continue;

                    // Of the cells kept, rolls under 0.22 place rocks of 1–2.6 m, rolls under 0.34
                    // place pebbles, and the rest grow a fern or grass.
                    if (roll < 0.22f)
                        TryRock(_rng.Pick(Rocks), p, _rng.Range(1f, 2.6f));
                    else if (roll < 0.34f)
                        TryDecor(_rng.Pick(Pebbles), p, scale: _rng.Range(1.2f, 2f));
                    else
                        TryDecor(_rng.Chance(0.5f) ? "nature/Fern" : "nature/Grass", p);
                }
            }
        }

        /// <summary>
        /// Given a uniform k, about 48 % pines, 40 % light broadleaf, 7 % other broadleaf and 5 %
        /// tall pines.
        /// </summary>
        private string ForestTree(float k)
        {
            if (k < 0.48f)
                return _rng.Pick(Pines);
            if (k < 0.88f)
                return _rng.Pick(BroadleafLight);
            if (k < 0.95f)
                return _rng.Pick(Broadleaf);
            return _rng.Pick(PinesTall);
        }

        private void ScatterForest(Vector2 p, float r, float density)
        {
            // Canopy cover from broad noise, clamped to 0.12–0.95 and scaled by density. A noise
            // value of 0 gives 0.62, for a tree chance of 0.186 in Whisperwood and about 0.112 on
            // the orc rise.
            float cover = Math.Clamp(0.62f + 0.5f * ZoneNoise.Fbm(p.X, p.Y, 28f, 2, Seed + 61), 0.12f, 0.95f) * density;
            float under = ZoneNoise.Fbm(p.X, p.Y, 11f, 2, Seed + 63);
            float treeP = cover * 0.3f;
            if (r < treeP)
            {
                // Nearly half the trees that fit get a fern clump beside the trunk.
                if (TryTree(ForestTree(_rng.Next()), p, false, 2.2f) && _rng.Chance(0.45f))
                    Clump(p + new Vector2(_rng.Range(-1.6f, 1.6f), _rng.Range(-1.6f, 1.6f)), "nature/Fern", ForestFloor, 1, 1.2f);
                return;
            }
            // Past the tree band come undergrowth clumps (wider where the under noise is high),
            // then single floor plants, rocks and a rare mushroom.
            if (r < treeP + 0.1f + 0.12f * under)
                Clump(p, _rng.Chance(0.25f) ? "nature/Bush" : _rng.Chance(0.45f) ? "nature/Fern" : "nature/Plant_Big", ForestFloor, 2, 1.8f);
            else if (r < treeP + 0.25f)
                TryDecor(_rng.Pick(ForestFloor), p);
            else if (r < treeP + 0.27f)
                TryRock(_rng.Pick(Rocks), p);
            else if (r < treeP + 0.278f)
                TryDecor("nature/Mushroom", p);
        }

        private void ScatterOpen(Vector2 p, float r, float groveP, float groveThreshold, bool westPines)
        {
            // grove picks between a dense tree chance and a sparse 0.025, and bloom raises the
            // flower and ground-cover bands.
            float grove = ZoneNoise.Fbm(p.X, p.Y, 34f, 2, Seed + 62);
            float bloom = ZoneNoise.Fbm(p.X, p.Y, 13f, 2, Seed + 64);
            float treeP = grove > groveThreshold ? groveP : 0.025f;
            if (r < treeP)
            {
                float k = _rng.Next();
                // West fields mix in pines for about 45 % of trees. Otherwise light broadleaf
                // dominates.
                string model = westPines && k < 0.45f ? _rng.Pick(Pines) : k < 0.85f ? _rng.Pick(BroadleafLight) : _rng.Pick(Broadleaf);
                if (TryTree(model, p, false, 2.4f) && _rng.Chance(0.5f))
                    Clump(p + new Vector2(_rng.Range(-1.5f, 1.5f), _rng.Range(-1.5f, 1.5f)), _rng.Chance(0.5f) ? "nature/Bush" : "nature/Fern", MeadowFloor, 1, 1.4f);
                return;
            }
            // Where bloom is above 0.15, a flower clump of up to four plants is tried.
            if (bloom > 0.15f && r < treeP + 0.16f)
            {
                Clump(p, _rng.Chance(0.2f) ? "nature/Flower_Group_2" : _rng.Chance(0.4f) ? "nature/Flower_Group_2" : "nature/Flower_Single_2", MeadowFloor, 3, 1.9f);
                return;
            }
            // Ground cover, then rare rocks and pebbles, in bands that shift with bloom.
            if (r < treeP + 0.4f + 0.2f * bloom)
                TryDecor(_rng.Pick(MeadowFloor), p);
            else if (r < treeP + 0.415f + 0.2f * bloom)
                TryRock(_rng.Pick(Rocks), p);
            else if (r < treeP + 0.43f + 0.2f * bloom)
                TryDecor(_rng.Pick(Pebbles), p, scale: _rng.Range(1.2f, 2f));
        }

        private void ScatterValley(Vector2 p, float r, float riverDist)
        {
            // Bands by distance from the river centreline. Lilies sit on the water in the middle 2
            // m at a fixed y of -0.38.
            if (riverDist < 2f)
            {
                if (r < 0.05f)
                    TryDecor(_rng.Chance(0.5f) ? "medieval/waterlily_A" : "medieval/waterlily_B", p, false, -0.38f, true, _rng.Range(7f, 10f));
            }
            else if (riverDist < 6.5f)
            {
                // Pebbles 4–6.5 m out, and water plants from 3.2 m, allowed over water.
                if (r < 0.06f && riverDist > 4f)
                    TryDecor(_rng.Pick(Pebbles), p, scale: _rng.Range(1.5f, 2.5f));
                else if (r < 0.12f && riverDist > 3.2f)
                    TryDecor(_rng.Chance(0.5f) ? "medieval/waterplant_B" : "medieval/waterplant_C", p, allowWater: true, scale: _rng.Range(4f, 6f));
            }
            else if (riverDist < 10f)
            {
                // From 6.5 to 10 m out, tall grasses, bush clumps and rocks line the bank.
                if (r < 0.22f)
                    TryDecor(_rng.Chance(0.6f) ? "nature/Tall_Grass" : "nature/Grass_Wispy_2", p);
                else if (r < 0.28f)
                    Clump(p, "nature/Bush", MeadowFloor, 1, 1.4f);
                else if (r < 0.3f)
                    TryRock(_rng.Pick(Rocks), p);
            }
            else if (r < 0.06f)
                TryTree(_rng.Pick(BroadleafLight), p, false, 2.4f);
            else if (r < 0.13f)
                Clump(p, _rng.Chance(0.5f) ? "nature/Bush" : "nature/Plant_Big", MeadowFloor, 2, 1.6f);
            else if (r < 0.24f)
                TryDecor(_rng.Pick(MeadowFloor), p);
            else if (r < 0.26f)
                TryRock(_rng.Pick(Rocks), p);

            // The pond: reeds round the shore, lilies in the middle.
            float pondDist = Vector2.Distance(p, PondCenter);
            // Reeds and water plants go in a ring 8.5–13 m from the pond centre. High rolls are
            // used, so they add to the river bands above rather than replacing them.
            if (pondDist > 8.5f && pondDist < 13f && r > 0.7f)
                TryDecor(r > 0.85f ? "medieval/waterplant_C" : "nature/Tall_Grass", p, allowWater: true, scale: r > 0.85f ? _rng.Range(4f, 6f) : null);
            // Lilies within 7 m of the pond centre, on rolls above 0.85.
            if (Vector2.Distance(p, PondCenter) < 7f && r > 0.85f)
                TryDecor(r > 0.93f ? "medieval/waterlily_B" : "medieval/waterlily_A", p, false, -0.38f, true, _rng.Range(7f, 11f));
        }

        private void ScatterGraveyard(Vector2 p, float r)
        {
            // Spooky trees, autumn pines and dead trees come first, then broken graves, rocks,
            // pumpkins, bones and grass in narrowing bands.
            if (r < 0.05f)
                TryTree(_rng.Pick(SpookyTrees), p, false, 1.6f);
            else if (r < 0.065f)
                TryTree(_rng.Pick(AutumnPines), p, false, 2f);
            else if (r < 0.071f)
                TryTree(_rng.Pick(DeadTrees), p, false, 3f);
            else if (r < 0.08f)
                TryPlace("halloween/grave_A_destroyed", p, _rng.Yaw(), Fit("halloween/grave_A_destroyed", 1.2f), ColliderShape.Box, 1f, 0.7f, 0.9f);
            else if (r < 0.1f)
                TryRock(_rng.Pick(Rocks), p);
            else if (r < 0.12f)
                TryDecor(_rng.Chance(0.5f) ? "halloween/pumpkin_orange" : "halloween/pumpkin_yellow_small", p, scale: Fit("halloween/pumpkin_orange", 0.45f));
            else if (r < 0.135f)
                TryDecor(_rng.Chance(0.5f) ? "halloween/bone_B" : "halloween/skull", p, scale: 0.7f);
            else if (r < 0.25f)
                TryDecor(_rng.Chance(0.5f) ? "nature/Grass_Wispy_2" : "nature/Grass", p);
        }

        private void ScatterGloom(Vector2 p, float r, float treeP)
        {
            // treeP sets the tree band, lower on the crypt top than on the terrace. The rest of
            // the roll runs through rocks, grass, mushrooms, bones and markers.
            if (r < treeP)
            {
                float k = _rng.Next();
                TryTree(k < 0.45f ? _rng.Pick(SpookyTrees) : k < 0.85f ? _rng.Pick(AutumnPines) : _rng.Pick(DeadTrees), p, false, 2f);
            }
            else if (r < treeP + 0.03f)
                TryRock(_rng.Pick(Rocks), p);
            else if (r < treeP + 0.12f)
                TryDecor(_rng.Chance(0.3f) ? "nature/Grass_Wispy_2" : "nature/Grass", p);
            else if (r < treeP + 0.14f)
                TryDecor("nature/Mushroom", p);
            else if (r < treeP + 0.155f)
                TryDecor(_rng.Chance(0.5f) ? "halloween/bone_A" : "halloween/skull", p, scale: 0.7f);
            else if (r < treeP + 0.165f)
                TryDecor("halloween/gravemarker_A", p, scale: Fit("halloween/gravemarker_A", 1f));
        }

        /// <summary>Trees on the rim outside the playable rectangle.</summary>
        private void ScatterBackdrop(Vector2 p, float r)
        {
            // North and west rims only get trees within 4.5 m of the map edge, on the steep outer
            // rise.
            if (p.X < PlayMin || p.Y < PlayMin)
            {
                // Backdrop trees have no collider and skip every placement test but overlap.
                if ((p.X < 4.5f || p.Y < 4.5f) && r < 0.32f)
                    TryTree(r < 0.06f ? "nature/Pine_4" : _rng.Pick(FillerTrees), p, true);
            }
            else if (p.X > 249.5f || p.Y > 249.5f)
            {
                // South and east only past 249.5, 1.5 m beyond PlayMax, up on the low lip.
                if (r < 0.34f)
                    TryTree(r < 0.05f ? "nature/Pine_4" : _rng.Pick(FillerTrees), p, true);
                else if (r < 0.5f)
                    TryDecor("nature/Plant_Big", p, true);
            }
        }

        /// <summary>
        /// A circular placement obstacle in the spatial grid. Solid is its collision radius and
        /// Space is the clearance other colliders keep from it.
        /// </summary>
        private readonly struct Blocker
        {
            public readonly Vector2 C;
            public readonly float Solid;
            public readonly float Space;

            public Blocker(Vector2 c, float solid, float space)
            {
                C = c;
                Solid = solid;
                Space = space;
            }
        }

        /// <summary>
        /// A rotated rectangle given by centre, half extents in its own frame, and yaw.
        /// </summary>
        private readonly record struct Footprint(Vector2 C, Vector2 Half, float Yaw);

        /// <summary>
        /// Scatter region picked by RegionAt. None leaves a cell empty.
        /// </summary>
        private enum Region
        {
            None,
            Backdrop,
            Whisperwood,
            OrcRise,
            Meadow,
            WestFields,
            Valley,
            Graveyard,
            Terrace,
            CryptTop,
            Knoll,
        }
    }
}
