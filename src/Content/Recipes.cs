namespace Cross_platform.Sim.Content;

/// <summary>One input line of a recipe: an item and how many of it the recipe consumes.</summary>
public readonly record struct Ingredient(ushort ItemId, int Count);

/// <summary>
/// A data-driven crafting recipe.
/// </summary>
public sealed record RecipeDef
{
    /// <summary>
    /// Key used by Get and by the case-insensitive dictionary; an empty Id is stored but can never
    /// be looked up, since Get rejects empty strings.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Each entry is consumed as a whole; an empty array means the recipe needs no inputs.
    /// </summary>
    public Ingredient[] Ingredients { get; init; } = [];
    /// <summary>Usually a single output item.</summary>
    public ushort ResultItemId { get; init; }
    /// <summary>
    /// Output stack size per craft, e.g. craft_elixir_batch turns 2 Spirit Dust into 3 Minor Elixirs.
    /// </summary>
    public int ResultCount { get; init; } = 1;
    /// <summary>Minimum character level to use this recipe.</summary>
    public int RequiredLevel { get; init; } = 1;
}

public static class Recipes
{
    /// <summary>
    /// Ids compare ignoring case, so "Craft_Iron_Dagger" and "craft_iron_dagger" name the same
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, RecipeDef> _byId = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs once before first use of Recipes; every entry exists before Get or All can be called.
    /// </summary>
    static Recipes()
    {
        Add(new RecipeDef
        {
            Id = "craft_elixir_batch", Name = "Brew Minor Elixirs",
            Ingredients = [new Ingredient(Items.SpiritDust, 2)],
            ResultItemId = Items.MinorElixir, ResultCount = 3,
            RequiredLevel = 1
        });
        Add(new RecipeDef
        {
            Id = "craft_iron_dagger",
            Name = "Forge a Worked Iron Dagger",
            Ingredients = [new Ingredient(Items.IronOre, 3), new Ingredient(Items.Herb, 1)],
            ResultItemId = Items.WorkedIronDagger, ResultCount = 1,
            RequiredLevel = 4
        });
        Add(new RecipeDef
        {
            Id = "craft_greater_elixir", Name = "Brew Greater Elixirs",
            Ingredients = [new Ingredient(Items.Herb, 2), new Ingredient(Items.SpiritDust, 1)],
            ResultItemId = Items.GreaterElixir, ResultCount = 2,
            RequiredLevel = 5
        });
        // MinorElixir and Herb appear in several recipes, so two recipes can share an output or an input.
        Add(new RecipeDef
        {
            Id = "craft_leather_vest", Name = "Stitch a Leather Vest",
            Ingredients = [new Ingredient(Items.RoughHide, 5)],
            ResultItemId = Items.LeatherVest, ResultCount = 1,
            RequiredLevel = 2
        });
        Add(new RecipeDef
        {
            Id = "craft_travel_boots", Name = "Make Travel Boots",
            Ingredients = [new Ingredient(Items.RoughHide, 3), new Ingredient(Items.Feather, 4)],
            ResultItemId = Items.TravelBoots, ResultCount = 1,
            RequiredLevel = 3
        });
        Add(new RecipeDef
        {
            Id = "craft_gel_tonic", Name = "Brew Gel Tonics",
            Ingredients = [new Ingredient(Items.SlimeGel, 2), new Ingredient(Items.Herb, 1)],
            ResultItemId = Items.MinorElixir, ResultCount = 2,
            RequiredLevel = 1
        });
        Add(new RecipeDef
        {
            Id = "craft_spirit_ward", Name = "Bind a Spirit Ward Charm",
            Ingredients = [new Ingredient(Items.SpiritDust, 3)],
            ResultItemId = Items.SpiritWardCharm, ResultCount = 1,
            RequiredLevel = 6
        });
    }

    /// <summary>
    /// Indexer assignment, not Add: a duplicate Id (in any casing) silently replaces the earlier
    /// recipe instead of throwing.
    /// </summary>
    private static void Add(RecipeDef d) => _byId[d.Id] = d;

    /// <summary>
    /// Empty id returns null without a lookup; a null id throws on Length rather than returning
    /// null.
    /// </summary>
    public static RecipeDef? Get(string id) => id.Length > 0 && _byId.TryGetValue(id, out var r) ? r : null;
    /// <summary>
    /// Live view of the dictionary values; enumeration order is not guaranteed to match declaration
    /// order.
    /// </summary>
    public static IEnumerable<RecipeDef> All => _byId.Values;
}
