/*
 * Provides host-independent trigonometry and loads a JSON entity-placement manifest into a world
 * definition. DetMath computes sine, cosine and arctangent in double using only range reduction,
 * square roots and fixed-length series, then casts the results to float. EntityManifest.TryLoad
 * reads the header fields, then sorts each entry of the "entities" array into a typed list by its
 * entity_type. Missing fields take defaults, and bad entries are dropped with a warning. ApplyTo
 * later copies those lists onto a WorldDef, and DefaultPlayerSpawn picks a start position from the
 * player spawns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text.Json;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.World;

/// <summary>
/// Platform-independent numerics. Simulation math goes through these
/// instead of the runtime's trig functions, so results match on every host:
///
/// - <see cref="SinCos"/>: quadrant reduction + Taylor polynomials in double.
/// - <see cref="Atan2"/>: argument halving + arctangent series in double.
///
/// Results are cast to float at the boundary.
/// </summary>
public static class DetMath
{
    private const double HalfPi = Math.PI / 2.0;

    public static void SinCos(float angle, out float sin, out float cos)
    {
        // y is the nearest multiple of pi/2, so f stays within ±pi/4, where the truncated series
        // are accurate. For example, angle 2.0 gives y = 1 and f ≈ 0.4292.
        double y = Math.Round(angle / HalfPi);
        double f = angle - y * HalfPi;          // |f| <= pi/4
        double f2 = f * f;
        // Taylor series in nested form.
        double s = f * (1 - f2 / 6 * (1 - f2 / 20 * (1 - f2 / 42 * (1 - f2 / 72
                         * (1 - f2 / 110 * (1 - f2 / 156))))));
        // The sine series runs up to f^13 and this cosine series up to f^12, both in nested
        // (Horner) form to save multiplications.
        double c = 1 - f2 / 2 * (1 - f2 / 12 * (1 - f2 / 30 * (1 - f2 / 56
                         * (1 - f2 / 90 * (1 - f2 / 132)))));
        // Masking with 3 picks the quadrant and also works for negative y, because -1 & 3 is 3.
        // For angle 2.0, y = 1 selects case 1, giving sin = cos(f) ≈ 0.909 and cos = -sin(f) ≈
        // -0.416.
        switch ((int)(((long)y) & 3))
        {
            case 0: sin = (float)s; cos = (float)c; break;
            case 1: sin = (float)c; cos = (float)(-s); break;
            case 2: sin = (float)(-s); cos = (float)(-c); break;
            default: sin = (float)(-c); cos = (float)s; break;
        }
    }

    /// <summary>
    /// Both helpers run the full SinCos and discard one output, so a caller needing both values
    /// should call SinCos directly.
    /// </summary>
    public static float Sin(float a) { SinCos(a, out float s, out _); return s; }
    public static float Cos(float a) { SinCos(a, out _, out float c); return c; }

    /// <summary>Two half-angle reductions, then a 12-term arctangent series.</summary>
    public static float Atan2(float y, float x)
    {
        double ax = Math.Abs(x), ay = Math.Abs(y);
        if (ax == 0 && ay == 0) return 0f;
        // Swapping keeps t = min/max in [0,1]; the swap is undone below with atan(a/b) = pi/2 -
        // atan(b/a).
        bool swap = ay > ax;
        double t = swap ? ax / ay : ay / ax;
        // Each step applies atan(t) = 2·atan(t / (1 + sqrt(1 + t²))). After two steps t is at most
        // tan(pi/16) ≈ 0.199, where the series converges quickly.
        t /= 1.0 + Math.Sqrt(1.0 + t * t);
        t /= 1.0 + Math.Sqrt(1.0 + t * t);
        double z = t * t;
        double power = t;
        double series = t;
        for (int n = 1; n <= 12; n++)
        {
            power *= -z;
            series += power / (2 * n + 1);
        }
        // Multiplying by 4 undoes the two halvings. For y=1, x=-1: t goes 1 → 0.4142 → 0.1989, the
        // series gives ≈ 0.19635, and r ≈ 0.7854; x < 0 then makes it ≈ 2.356 (3pi/4).
        double r = 4.0 * series;
        if (swap) r = HalfPi - r;
        if (x < 0) r = Math.PI - r;
        // The sign is restored last, after the x-based reflection into the left half-plane.
        if (y < 0) r = -r;
        return (float)r;
    }
}

/// <summary>
/// Entity placement manifest for a world, loaded from JSON. It places
/// instances of mob spawns, NPCs, resource nodes, player spawns, dungeon
/// entrances, waypoints, props and zones.
/// </summary>
public sealed class EntityManifest
{
    public string MapName { get; init; } = "";

    /// <summary>Display name of the map.</summary>
    public string DisplayName { get; init; } = "";

    public List<MobSpawnEntity> MobSpawns { get; } = new();
    public List<NpcEntity> Npcs { get; } = new();
    public List<ResourceNodeEntity> ResourceNodes { get; } = new();
    public List<PlayerSpawnEntity> PlayerSpawns { get; } = new();
    public List<DungeonEntranceSpawn> DungeonEntrances { get; } = new();
    public List<WaypointEntity> Waypoints { get; } = new();
    public List<PropPlacement> Props { get; } = new();
    public List<ZoneVolume> Zones { get; } = new();
    /// <summary>Atmosphere preset key; empty means none.</summary>
    public string Atmosphere { get; init; } = "";

    /// <summary>True when the map is an interior.</summary>
    public bool Indoor { get; init; }

    // ------------------------- loading -------------------------

    /// <summary>Parse a manifest JSON file. Unknown kinds and invalid
    /// entries are reported as warnings and skipped; returns false only if
    /// the file does not exist.</summary>
    public static bool TryLoad(string path, out EntityManifest manifest,
        List<string>? warnings = null)
    {
        manifest = null!;
        if (!File.Exists(path)) return false;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        var m = new EntityManifest
        {
            MapName = root.TryGetProperty("map", out var mn) ? mn.GetString() ?? "" : "",
            Indoor = root.TryGetProperty("indoor", out var ind) && ind.ValueKind == JsonValueKind.True,
            Atmosphere = root.TryGetProperty("atmosphere", out var at) ? at.GetString() ?? "" : "",
            DisplayName = root.TryGetProperty("display_name", out var dn) ? dn.GetString() ?? "" : "",
        };
        // Without an "entities" array the manifest holds only the header fields and still loads
        // successfully.
        if (!root.TryGetProperty("entities", out var entities) ||
            entities.ValueKind != JsonValueKind.Array) { manifest = m; return true; }

        foreach (var e in entities.EnumerateArray())
        {
            // A missing or non-string entity_type becomes "", which falls to the default case and
            // is warned as unknown.
            string kind = e.TryGetProperty("entity_type", out var kt) ? kt.GetString() ?? "" : "";
            var pos = ReadPosition(e);
            string name = e.TryGetProperty("name", out var nn) ? nn.GetString() ?? "" : "";

            switch (kind)
            {
                case "mob_spawn":
                    // TryStr also rejects empty strings, so "mob_id": "" is reported as missing.
                    if (!TryStr(e, "mob_id", out var mobId)) { Warn(warnings, name, "mob_spawn missing mob_id"); break; }
                    // Counts and levels must be integral numbers that fit in an int; anything else
                    // falls back to count 1 and level 1.
                    int count = TryInt(e, "count", out var c) ? c : 1;
                    float radius = TryFloat(e, "patrol_radius", out var pr) ? pr : 0f;
                    int level = TryInt(e, "level", out var lvl) ? lvl : 1;
                    m.MobSpawns.Add(new MobSpawnEntity(mobId, pos, count, radius, level));
                    break;
                // Two lookups are tried in order: an npc_id whose "npc_" key names an archetype of
                // kind Npc, then the npc_type alias table. An npc_id that fails to resolve still
                // falls through to npc_type.
                case "npc":
                    // An npc_id naming a registered NPC archetype ("npc_<npc_id>")
                    // is used directly.
                    if (TryStr(e, "npc_id", out var npcId) &&
                        Archetypes.Get("npc_" + npcId) is { Kind: EntityKind.Npc } selfContained)
                    {
                        m.Npcs.Add(new NpcEntity(selfContained.Key, pos));
                        break;
                    }
                    if (!TryStr(e, "npc_type", out var npcType)) { Warn(warnings, name, "npc missing npc_type"); break; }
                    // The alias table compares case-insensitively, so "Merchant" and "merchant"
                    // resolve to the same key.
                    if (!NpcTypeToArchetype.TryGetValue(npcType, out var arch))
                    { Warn(warnings, name, $"npc_type '{npcType}' has no matching archetype"); break; }
                    m.Npcs.Add(new NpcEntity(arch, pos));
                    break;
                case "resource_node":
                    if (!TryStr(e, "resource_type", out var resType)) { Warn(warnings, name, "resource_node missing resource_type"); break; }
                    m.ResourceNodes.Add(new ResourceNodeEntity(resType, pos));
                    break;
                case "player_spawn":
                    // Spawns without a group land in "default", which is the group
                    // DefaultPlayerSpawn searches.
                    string group = TryStr(e, "spawn_group", out var sg) ? sg : "default";
                    m.PlayerSpawns.Add(new PlayerSpawnEntity(group, pos));
                    break;
                case "dungeon_entrance":
                    if (!TryStr(e, "target_zone_id", out var target)) { Warn(warnings, name, "dungeon_entrance missing target_zone_id"); break; }
                    int minLevel = TryInt(e, "min_level", out var ml) ? ml : 0;
                    int maxPlayers = TryInt(e, "max_players", out var mp) ? mp : 0;
                    // Instanced defaults to true. An integer 0 clears it, and the next line also
                    // clears it for JSON false. JSON true is not a Number, so TryInt fails and the
                    // value stays true.
                    bool instanced = !TryInt(e, "instanced", out var inst) || inst != 0;
                    // A bool, not an int (JSON true/false).
                    if (e.TryGetProperty("instanced", out var inst2) && inst2.ValueKind == JsonValueKind.False) instanced = false;
                    // Both an absent max_players and an explicit 0 become 5.
                    m.DungeonEntrances.Add(new DungeonEntranceSpawn(target, pos, minLevel,
                        maxPlayers == 0 ? 5 : maxPlayers, instanced));
                    break;
                case "waypoint":
                    if (!TryStr(e, "waypoint_id", out var wpId)) { Warn(warnings, name, "waypoint missing waypoint_id"); break; }
                    string wpName = TryStr(e, "name", out var wn) ? wn : wpId;
                    m.Waypoints.Add(new WaypointEntity(wpId, wpName, pos));
                    break;
                case "prop":
                    if (!TryStr(e, "model", out var model)) { Warn(warnings, name, "prop missing model"); break; }
                    // scale wins over empty_scale; with neither present the prop uses 1.
                    float scale = TryFloat(e, "scale", out var sc) ? sc
                        : TryFloat(e, "empty_scale", out var es) ? es : 1f;
                    float rotZ = TryFloat(e, "rotation_z", out var rz) ? rz : 0f;
                    string coll = TryStr(e, "collider", out var c2) ? c2 : "box";
                    // Matching is case-insensitive, and any unrecognised collider name becomes
                    // Box.
                    var colShape = coll.ToLowerInvariant() switch
                    { "none" => ColliderShape.None, "cylinder" => ColliderShape.Cylinder, _ => ColliderShape.Box };
                    m.Props.Add(new PropPlacement(model, pos, rotZ, scale, colShape));
                    break;
                case "zone":
                    if (!TryStr(e, "zone_kind", out var zk)) { Warn(warnings, name, "zone missing zone_kind"); break; }
                    var zoneKind = zk.ToLowerInvariant() switch
                    { "safe" => ZoneKind.Safe, "pvp" => ZoneKind.PvpArena, _ => (ZoneKind?)null };
                    if (zoneKind == null) { Warn(warnings, name, $"zone_kind '{zk}' (use safe or pvp)"); break; }
                    // The zone is an axis-aligned box centred on pos, including in Y. With pos
                    // (10,0,10) and the defaults (20, 20, 30), it spans (0,-15,0) to (20,15,20).
                    float sx = TryFloat(e, "size_x", out var fsx) ? fsx : 20f;
                    float sz = TryFloat(e, "size_z", out var fsz) ? fsz : 20f;
                    float hy = TryFloat(e, "height", out var fh) ? fh : 30f;
                    m.Zones.Add(new ZoneVolume(name, zoneKind.Value,
                        pos - new Vector3(sx / 2, hy / 2, sz / 2),
                        pos + new Vector3(sx / 2, hy / 2, sz / 2)));
                    break;
                default:
                    // Every skipped entry produces one warning, prefixed with its quoted name when
                    // the entry has one.
                    Warn(warnings, name, $"unknown entity_type '{kind}'");
                    break;
            }
        }
        manifest = m;
        return true;
    }

    /// <summary>NPC type alias -> archetype key. Authors write "merchant"
    /// etc.; the manifest resolves to the NpcArchetypes registry key.</summary>
    public static readonly IReadOnlyDictionary<string, string> NpcTypeToArchetype =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["merchant"]    = "npc_merchant",
            ["quest_giver"] = "npc_keeper",
            ["guard"]       = "npc_guard",
            ["blacksmith"]  = "npc_blacksmith",
        };

    /// <summary>Register every entry on the world definition (called once at
    /// world load). Waypoints and dungeon entrances also become landmarks.</summary>
    public void ApplyTo(WorldDef world)
    {
        // Mob spawns and NPCs share world.Spawns. NPCs use the two-argument SpawnPoint with only
        // their archetype key and position.
        foreach (var spawn in MobSpawns)
            world.Spawns.Add(new SpawnPoint(spawn.MobId, spawn.Position, spawn.PatrolRadius, spawn.Count, spawn.Level));
        foreach (var spawn in Npcs)
            world.Spawns.Add(new SpawnPoint(spawn.ArchetypeKey, spawn.Position));
        foreach (var node in ResourceNodes)
            world.ResourceNodes.Add(new ResourceNodeSpawn(node.ResourceType, node.Position));
        // Waypoints become landmarks under their display name. Each dungeon entrance is added both
        // as an entrance and as a landmark labelled with its target zone id.
        foreach (var w in Waypoints)
            world.Landmarks.Add(new Landmark(w.DisplayName, w.Position));
        foreach (var d in DungeonEntrances)
        { world.DungeonEntrances.Add(d); world.Landmarks.Add(new Landmark($"Entrance: {d.TargetZoneId}", d.Position)); }
        world.Props.AddRange(Props);
        world.Zones.Zones.AddRange(Zones);
    }

    /// <summary>First player spawn in the "default" group, or null.</summary>
    public Vector3? DefaultPlayerSpawn
    {
        get
        {
            // The search runs in file order and ignores case, so the first "Default"/"default"
            // spawn wins. The result is null when there are no player spawns or none in that
            // group.
            foreach (var ps in PlayerSpawns)
                if (string.Equals(ps.SpawnGroup, "default", StringComparison.OrdinalIgnoreCase))
                    return ps.Position;
            return null;
        }
    }

    // ------------------------- helpers -------------------------

    private static void Warn(List<string>? warnings, string name, string message) =>
        warnings?.Add(string.IsNullOrEmpty(name) ? message : $"'{name}': {message}");

    private static Vector3 ReadPosition(JsonElement e)
    {
        // A missing or non-object position yields the origin, and each missing axis inside it
        // reads as 0.
        if (!e.TryGetProperty("position", out var p) || p.ValueKind != JsonValueKind.Object)
            return Vector3.Zero;
        float X() => p.TryGetProperty("x", out var v) ? v.GetSingle() : 0f;
        float Y() => p.TryGetProperty("y", out var v) ? v.GetSingle() : 0f;
        float Z() => p.TryGetProperty("z", out var v) ? v.GetSingle() : 0f;
        return new Vector3(X(), Y(), Z());
    }

    /// <summary>
    /// Non-string values such as numbers or null count as absent. An empty string also returns
    /// false, with value "".
    /// </summary>
    private static bool TryStr(JsonElement e, string key, out string value)
    {
        if (e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
        {
            value = v.GetString() ?? ""; return value.Length > 0;
        }
        value = ""; return false;
    }
    private static bool TryInt(JsonElement e, string key, out int value)
    {
        // The value must be a JSON number that TryGetInt32 accepts; otherwise the result is false
        // with value 0, so callers fall back to their defaults.
        if (e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out value)) return true;
        value = 0; return false;
    }
    private static bool TryFloat(JsonElement e, string key, out float value)
    {
        // Unlike TryInt, any JSON number is accepted here, fractional or not, and is read as a
        // float.
        if (e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number)
        { value = v.GetSingle(); return true; }
        value = 0f; return false;
    }
}
