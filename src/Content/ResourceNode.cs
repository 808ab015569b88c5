using System;
using System.Collections.Generic;
using Cross_platform.Shared.Enums;

namespace Cross_platform.Sim.Content;

// A gatherable world node's *behaviour* (name, what it yields, element, respawn). The node's *state*
// (position, available, timer) lives in World.ResourceNode; the spot's data lives in the world's ResourceNodeSpawn.
public sealed record ResourceNodeDef
{
    public required string Key         { get; init; }                          // e.g. "iron_vein"
    public required string DisplayName { get; init; }                          // "Iron Vein"
    public WuxingElementId Element      { get; init; }                          // affects the spell used on it (future)
    public ushort  YieldItemId { get; init; }                          // item id it gives
    /// <summary>
    /// Nothing here checks that YieldMin ≤ YieldMax or that RespawnMin ≤ RespawnMax. The defs below
    /// keep both in order.
    /// </summary>
    public int     YieldMin    { get; init; } = 1;
    public int     YieldMax    { get; init; } = 1;
    public float   RespawnMin  { get; init; } = 30f;                   // seconds after being gathered
    public float   RespawnMax  { get; init; } = 60f;
}

public static class Resources
{
    /// <summary>
    /// Keys match case-insensitively, so "Iron_Vein" and "iron_vein" are the same entry.
    /// </summary>
    private static readonly Dictionary<string, ResourceNodeDef> _byKey = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs once, before the first Get or All call, so every def is registered before any lookup.
    /// </summary>
    static Resources()
    {
        Add(new ResourceNodeDef
        {
            Key = "iron_vein", DisplayName = "Iron Vein",
            Element = WuxingElementId.Metal,
            YieldItemId = Items.IronOre, YieldMin = 1, YieldMax = 2,
            RespawnMin = 25f, RespawnMax = 40f,
        });
        Add(new ResourceNodeDef
        {
            Key = "herb_patch", DisplayName = "Herb Patch",
            Element = WuxingElementId.Wood,
            YieldItemId = Items.Herb, YieldMin = 1, YieldMax = 3,
            RespawnMin = 20f, RespawnMax = 35f,
        });
        Add(new ResourceNodeDef
        {
            Key = "spirit_well", DisplayName = "Spirit Well",
            Element = WuxingElementId.Water,
            YieldItemId = Items.SpiritDust, YieldMin = 1, YieldMax = 2,
            RespawnMin = 40f, RespawnMax = 60f,
        });
    }

    /// <summary>
    /// This indexer overwrites, so a later def with an equal key (ignoring case) silently replaces
    /// the earlier one instead of throwing.
    /// </summary>
    private static void Add(ResourceNodeDef d) => _byKey[d.Key] = d;

    public static ResourceNodeDef? Get(string key)
        => key.Length > 0 && _byKey.TryGetValue(key, out var d) ? d : null;

    /// <summary>
    /// This is a live view of the dictionary, in no guaranteed order.
    /// </summary>
    public static IEnumerable<ResourceNodeDef> All => _byKey.Values;
}
