using System.Numerics;
using System.Text.Json;
using Cross_platform.Sim.World.Zones;

namespace Cross_platform.Sim.World;

/// <summary>A resource node a zone contributes (consumed by ResourceNode.BuildAll).</summary>
public readonly record struct ResourceNodeSpawn(string DefKey, Vector3 Position);

/// <summary>A dungeon portal out in the world leading to a zone. Driven the same way as a
/// building door: walk into it.</summary>
public readonly record struct DungeonEntranceSpawn(
    string TargetZoneId, Vector3 Position, int MinLevel, int MaxPlayers, bool Instanced = true);

/// <summary>One loadable world/zone. Same JSON atlas drives the small RolePlay
/// village and the huge WoW continent (just different terrain/prop counts).
/// `Terrain` is the continuous navigable heightmap (the character walks on it
/// via HeightAt); `Props` are the placed Kenney GLBs.
/// </summary>
public sealed class WorldDef
{
    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public Vector3 PlayerSpawn { get; init; }
    /// <summary>
    /// Null means the world has no water level.
    /// </summary>
    public float? WaterLevel { get; init; }
    /// <summary>True for an INSIDE map: shows only its own door(s), no sky/sun/sea,
    /// and a building portal into it renders a limbo (not wilderness).</summary>
    public bool Indoor { get; init; }
    /// <summary>The zone's navigable walkable area in world XZ.</summary>
    public Vector2 Min { get; init; }
    /// <summary>
    /// Min and Max bound the walkable XZ area, with Y of the Vector2 holding world Z.
    /// </summary>
    public Vector2 Max { get; init; }
    public MeshMapData Terrain { get; init; } = new MeshMapData();
    public List<PropPlacement> Props { get; } = new List<PropPlacement>();
    /// <summary>Safe / PvP / raid spatial volumes (adjudicated server-side).</summary>
    public ZoneVolumes Zones { get; init; } = new ZoneVolumes();
    /// <summary>Per-zone spawn points (players, mobs, objectives...).</summary>
    public List<SpawnPoint> Spawns { get; } = new List<SpawnPoint>();
    /// <summary>Named world locations (cities, capitals, dungeon entrances) — dots on the map.</summary>
    public List<Landmark> Landmarks { get; } = new List<Landmark>();
    /// <summary>Gathering nodes this zone contributes (resource nodes merged into its spawn).</summary>
    public List<ResourceNodeSpawn> ResourceNodes { get; } = new List<ResourceNodeSpawn>();
    /// <summary>Dungeon portals placed in this world leading to other zones.</summary>
    public List<DungeonEntranceSpawn> DungeonEntrances { get; } = new List<DungeonEntranceSpawn>();

    public string Atmosphere { get; init; } = ""; // key into AtmosphereDefs (auras/sky on enter)

}

/// <summary>
/// The Kenney asset catalog.json (tools/asset_catalog.py): the real-world
/// bounding box of every model, so a prop is placed by RATIO of its actual size
/// (no per-asset guessed scales / offset hacks). Props are authored in FULL SCALE
/// (e.g. a tower ~12m tall), and worlds are sized to match, so 1 unit = 1 render unit.
/// </summary>
public sealed class ModelCatalog
{
    public sealed record Entry(Vector3 Min, Vector3 Max, int Tris, bool Skinned, string[] Animations);

    /// <summary>
    /// Model keys match case-insensitively, so "Tower" and "tower" are one entry. A later duplicate
    /// in the JSON overwrites the earlier one.
    /// </summary>
    readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, Entry> Entries => _entries;

    public static ModelCatalog Load(string? path = null)
    {
        // Each of min/max must be an array of at least three numbers, or reading the element
        // throws.
        Vector3 V(JsonElement a) => new Vector3(a[0].GetSingle(), a[1].GetSingle(), a[2].GetSingle());
        path ??= FindDefault();
        var c = new ModelCatalog();
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        foreach (var kv in doc.RootElement.EnumerateObject())
        {
            var m = kv.Value;
            var anims = new List<string>();
            // Every entry must carry animations, min, max, tris and skinned. A missing property
            // throws and aborts the whole load.
            foreach (var a in m.GetProperty("animations").EnumerateArray())
                anims.Add(a.GetString() ?? "");
            c._entries[kv.Name] = new Entry(
                V(m.GetProperty("min")), V(m.GetProperty("max")),
                m.GetProperty("tris").GetInt32(),
                m.GetProperty("skinned").GetBoolean(),
                anims.ToArray());
        }
        return c;
    }

    public bool TryGet(string key, out Entry e) => _entries.TryGetValue(key, out e);

    /// <summary>Walk up from the content root (built dir OR source, same pattern
    /// AssetPaths uses for the client) to the repo's catalog.</summary>
    public static string FindDefault()
    {
        var rels = new[] { Path.Combine("Assets", "Kenney", "catalog.json"),
                           Path.Combine("assets", "Kenney", "catalog.json") };
        // This walks from the app directory up to the file system root, trying both casings at
        // each level. The nearest match wins.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            foreach (var rel in rels)
            {
                var p = Path.Combine(d.FullName, rel);
                if (File.Exists(p)) return p;
            }
        // This is reached only when no ancestor directory holds either path.
        throw new FileNotFoundException("assets/Kenney/catalog.json not found (run tools/asset_catalog.py).");
    }
}

/// <summary>A kinded axis-aligned box to judge a determinism violation (a mob killing a
/// player in a safe zone) against.
/// Authored in the world atlas, not derived.</summary>
public readonly record struct ZoneVolume(string Name, ZoneKind Kind, Vector3 Min, Vector3 Max)
{
    /// <summary>
    /// The bounds are inclusive, so a point on a shared face lies inside both volumes.
    /// </summary>
    public bool Contains(Vector3 p) =>
        p.X >= Min.X && p.X <= Max.X &&
        p.Y >= Min.Y && p.Y <= Max.Y &&
        p.Z >= Min.Z && p.Z <= Max.Z;
}

/// <summary>
/// A zone-scoped catalogue of typed volumes. Adjudication (is this damage legal HERE?)
/// is the serving shard's job; this is the authored catalogue it queries.
/// </summary>
public sealed class ZoneVolumes
{
    public List<ZoneVolume> Zones { get; } = new List<ZoneVolume>();
    public bool IsIn(Vector3 p, ZoneKind kind)
    {
        // This is the first match of the asked kind, and overlapping volumes of other kinds do not
        // matter. With no volumes of that kind it is false.
        foreach (var z in Zones) if (z.Kind == kind && z.Contains(p)) return true;
        return false;
    }
}
