using System;
using System.Collections.Generic;

namespace Cross_platform.Sim.Content;

// A basic buy/sell shop — a list of items plus prices derived from each item's GoldValue.
public sealed record ShopDef
{
    public required string   Id     { get; init; }                      // "general_store"
    public required string   Name   { get; init; }                      // "General Store"
    public ushort[]          ItemIds { get; init; } = Array.Empty<ushort>();   // what it stocks
    public float BuyMultiplier  { get; init; } = 2f;     // price you pay = GoldValue × this
    public float SellMultiplier { get; init; } = 0.5f;   // price it buys at = GoldValue × this
}

public static class Shops
{
    private static readonly Dictionary<string, ShopDef> _byId = new(StringComparer.OrdinalIgnoreCase);

    static Shops()
    {
        Add(new ShopDef
        {
            Id = "general_store", Name = "General Store",
            ItemIds = new ushort[] { Items.MinorElixir, Items.ManaDraught, Items.IronSword, Items.HuntersBow, Items.ApprenticeStaff, Items.LeatherVest, Items.IronHelm, Items.TravelBoots },
        });
        Add(new ShopDef
        {
            Id = "blacksmith", Name = "Blacksmith",
            ItemIds = new ushort[] { Items.BanditDagger, Items.OrcishPlate, Items.WorkedIronDagger, Items.JadeAmulet, Items.SpiritWardCharm },
            BuyMultiplier = 2.2f,
        });
    }

    /// <summary>
    /// A later shop with an equal id (ignoring case) replaces the earlier one.
    /// </summary>
    private static void Add(ShopDef d) => _byId[d.Id] = d;

    /// <summary>
    /// An empty id returns null. Lookup ignores case.
    /// </summary>
    public static ShopDef? Get(string id)
        => id.Length > 0 && _byId.TryGetValue(id, out var d) ? d : null;

    // Prices are shop authority. GoldValue is the item's gold worth; multipliers make shops
    // genuinely different. Clamped ≥1 so nothing is free.
    public static int BuyPrice(ShopDef shop, ItemDef item)
        => Math.Max(1, (int)MathF.Round(item.GoldValue * shop.BuyMultiplier));

    /// <summary>
    /// With the default 0.5 multiplier, GoldValue 1 gives 0.5, which rounds to 0 and is then
    /// clamped to 1. Such an item sells for as much as 2 × 1 = 2 buys it for.
    /// </summary>
    public static int SellPrice(ShopDef shop, ItemDef item)
        => Math.Max(1, (int)MathF.Round(item.GoldValue * shop.SellMultiplier));
}
