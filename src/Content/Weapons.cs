/*
 * Builds a fixed, in-memory item catalogue and answers lookups against it. ItemDef is an immutable
 * record whose init-only properties describe one item; equipment, consumables and materials all
 * share this shape and leave unrelated fields at their defaults. The static constructor of Items
 * creates each definition once and registers it in two dictionaries, one keyed by numeric id and
 * one by text key, so both lookup paths return the same instance. Callers read through Get, All
 * and StarterWeaponFor; nothing public can add or remove entries once the type has initialised.
 * StarterWeaponFor maps a vocation to one of three starting weapons and sends any unlisted
 * vocation to Hunter's Bow.
 */
using Cross_platform.Shared.Enums;
using Cross_platform.Sim.Abilities;

namespace Cross_platform.Sim.Content;

/// <summary>A typed item definition, keyed by <see cref="Id"/>.</summary>
public sealed record ItemDef
{
    /// <summary>
    /// The numeric id is the main key and matches one of the Items constants; the value 0 is
    /// reserved for Items.None, which Get(ushort) treats as no item without a lookup.
    /// </summary>
    public ushort Id { get; init; }
    /// <summary>
    /// The text key is matched case-insensitively, so "Iron_Sword" and "iron_sword" resolve to the
    /// same definition; two keys that differ only in case would collide.
    /// </summary>
    public string Key { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>
    /// Defaults to Material, so a definition that does not set Kind is treated as a material rather
    /// than equipment.
    /// </summary>
    public ItemKind Kind { get; init; } = ItemKind.Material;
    public ItemRarity Rarity { get; init; }
    public WuxingElementId Element { get; init; }
    /// <summary>
    /// Defaults to 1, so equipment does not stack; the consumables here set 10 and the materials
    /// 20.
    /// </summary>
    public int MaxStack { get; init; } = 1;
    public int GoldValue { get; init; }

    // Equipment-only fields.
    public EquipmentSlot Slot { get; init; }
    /// <summary>
    /// Defaults to 1, so only entries that set it higher are level-gated, for example Iron Helm at
    /// 3 and Warlord's Helm at 15.
    /// </summary>
    public int RequiredLevel { get; init; } = 1;
    public float AttackDamage { get; init; }
    public float Armor { get; init; }
    public float MaxHealthBonus { get; init; }
    public float MaxManaBonus { get; init; }
    public float MoveSpeedBonus { get; init; }
    public float HealthRegen { get; init; }
    public float ManaRegen { get; init; }
    public float CritChance { get; init; }
    /// <summary>
    /// Left at the enum's zero value for non-weapon items, as is BasicAttack; armour, jewellery,
    /// consumables and materials here set neither.
    /// </summary>
    public WeaponKind Weapon { get; init; }
    /// <summary>The basic ability this weapon enables (its auto-attack).</summary>
    public ushort BasicAttack { get; init; }

    // Consumable-only fields.
    public float HealFraction { get; init; }
    /// <summary>
    /// HealFraction and ManaFraction are set only on consumables: 0.30 for Minor Elixir and Mana
    /// Draught, 0.65 for Greater Elixir; every other item keeps 0 for both.
    /// </summary>
    public float ManaFraction { get; init; }
}

/// <summary>
/// The unified item catalogue — weapons, armour, jewellery, consumables and materials.
/// </summary>
public static class Items
{
    /// <summary>
    /// Written only by Add during the static constructor, so its contents are fixed once the type
    /// has initialised.
    /// </summary>
    static readonly Dictionary<ushort, ItemDef> _byId = new();
    /// <summary>
    /// OrdinalIgnoreCase compares keys without regard to culture or letter case, which is what
    /// makes Get(string) case-insensitive.
    /// </summary>
    static readonly Dictionary<string, ItemDef> _byKey = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reserved empty id: no definition uses it, and Get(ushort) returns null for it.
    /// </summary>
    public const ushort None = 0;

    // Equipment
    public const ushort IronSword = 1, HuntersBow = 2, ApprenticeStaff = 3;
    /// <summary>
    /// Ids do not follow declaration order: 10 to 19 hold consumables, materials and some later
    /// equipment, 20 to 29 the high-rarity sets and 30 to 32 raw drops. Each value must stay unique
    /// because Add overwrites a repeated id.
    /// </summary>
    public const ushort LeatherVest = 4, IronHelm = 5, TravelBoots = 6, JadeAmulet = 7;
    /// <summary>A dagger — uncommon, unlocked at level&nbsp;6.</summary>
    public const ushort BanditDagger = 8;
    /// <summary>Heavy orcish armour — rare, chest slot, unlocked at level&nbsp;8.</summary>
    public const ushort OrcishPlate = 9;
    // High rarity.
    public const ushort WardenBonecleaver = 20, WardenRibcage = 21;
    public const ushort DrownedCrown = 22, TidecallerStaff = 23, PearlOfTheDeep = 24;
    /// <summary>Signature Fire-origin material.</summary>
    public const ushort EmberCore = 25;
    public const ushort DrakescaleBoots = 26, CinderforgedBlade = 27, MagmaPlate = 28, WarlordsHelm = 29;
    // Consumables
    public const ushort MinorElixir = 10, ManaDraught = 11;
    // Materials
    public const ushort WolfPelt = 12, IronOre = 13, SpiritDust = 14, Herb = 15;
    /// <summary>
    /// Although its id sits among the materials, its definition below sets Kind to Equipment.
    /// </summary>
    public const ushort WorkedIronDagger = 16;
    /// <summary>Stronger healing consumable.</summary>
    public const ushort GreaterElixir = 17;
    /// <summary>Water-attuned talisman — armour and a little mana regeneration.</summary>
    public const ushort SpiritWardCharm = 18;
    /// <summary>Water-origin assassin's dagger with a high critical chance.</summary>
    public const ushort VampiricFang = 19;
    // Raw-material loot drops.
    public const ushort RoughHide = 30, Feather = 31, SlimeGel = 32;

    /// <summary>
    /// Runs before the first access to a static field or method of Items, not when a constant is
    /// read, and registers every definition through Add. The order of calls does not affect
    /// lookups, but a later Add with a repeated id or key replaces the earlier entry in that
    /// dictionary without error.
    /// </summary>
    static Items()
    {
        // The BasicAttack values are ability ids, not damage. Weapons of one kind here share an id:
        // all daggers use Stab, and the axe and greatsword both use HeavyCleave.
        Add(new ItemDef { Id = IronSword, Key = "iron_sword", DisplayName = "Iron Sword", Kind = ItemKind.Equipment,
            Weapon = WeaponKind.Sword, BasicAttack = AbilityDefs.Slash, Slot = EquipmentSlot.MainHand, AttackDamage = 8, GoldValue = 20 });
        // Only three items carry MoveSpeedBonus: 0.02 on this bow, 0.03 on Travel Boots and 0.06
        // on Drakescale Boots.
        Add(new ItemDef { Id = HuntersBow, Key = "hunters_bow", DisplayName = "Hunter's Bow", Kind = ItemKind.Equipment,
            Weapon = WeaponKind.Crossbow, BasicAttack = AbilityDefs.Attack, Slot = EquipmentSlot.MainHand,
            AttackDamage = 6, MoveSpeedBonus = 0.02f, GoldValue = 20 });
        Add(new ItemDef { Id = ApprenticeStaff, Key = "apprentice_staff", DisplayName = "Apprentice Staff", Kind = ItemKind.Equipment,
            Weapon = WeaponKind.Staff, BasicAttack = AbilityDefs.ArcaneMissile, Slot = EquipmentSlot.MainHand,
            AttackDamage = 4, MaxManaBonus = 15, GoldValue = 20 });
        Add(new ItemDef { Id = LeatherVest, Key = "leather_vest", DisplayName = "Leather Vest", Kind = ItemKind.Equipment,
            Slot = EquipmentSlot.Chest, Armor = 5, MaxHealthBonus = 15, GoldValue = 15 });
        Add(new ItemDef { Id = IronHelm, Key = "iron_helm", DisplayName = "Iron Helm", Kind = ItemKind.Equipment,
            Slot = EquipmentSlot.Head, Armor = 4, RequiredLevel = 3, GoldValue = 25 });
        Add(new ItemDef { Id = TravelBoots, Key = "travel_boots", DisplayName = "Travel Boots", Kind = ItemKind.Equipment,
            Slot = EquipmentSlot.Feet, Armor = 2, MoveSpeedBonus = 0.03f, GoldValue = 15 });
        Add(new ItemDef { Id = JadeAmulet, Key = "jade_amulet", DisplayName = "Jade Amulet", Kind = ItemKind.Equipment,
            Slot = EquipmentSlot.Accessory, Rarity = ItemRarity.Uncommon, Element = WuxingElementId.Wood,
            MaxHealthBonus = 10, ManaRegen = 1, RequiredLevel = 5, GoldValue = 60 });
        Add(new ItemDef { Id = BanditDagger, Key = "bandit_dagger", DisplayName = "Bandit's Dagger", Kind = ItemKind.Equipment,
            Weapon = WeaponKind.Dagger, BasicAttack = AbilityDefs.Stab, Slot = EquipmentSlot.MainHand,
            Rarity = ItemRarity.Uncommon, AttackDamage = 10, CritChance = 0.08f, RequiredLevel = 6, GoldValue = 80 });
        Add(new ItemDef { Id = OrcishPlate, Key = "orcish_plate", DisplayName = "Orcish Plate", Kind = ItemKind.Equipment,
            Slot = EquipmentSlot.Chest, Rarity = ItemRarity.Rare, Armor = 12, MaxHealthBonus = 30, RequiredLevel = 8, GoldValue = 150 });
        // Warden set
        Add(new ItemDef { Id = WardenBonecleaver, Key = "warden_bonecleaver", DisplayName = "Warden's Bonecleaver", Kind = ItemKind.Equipment,
            Weapon = WeaponKind.Axe, BasicAttack = AbilityDefs.HeavyCleave, Slot = EquipmentSlot.MainHand, Rarity = ItemRarity.Rare,
            AttackDamage = 18, CritChance = 0.05f, RequiredLevel = 10, GoldValue = 220 });
        Add(new ItemDef { Id = WardenRibcage, Key = "warden_ribcage", DisplayName = "Warden's Ribcage", Kind = ItemKind.Equipment,
            Slot = EquipmentSlot.Chest, Rarity = ItemRarity.Rare, Armor = 14, MaxHealthBonus = 60, RequiredLevel = 10, GoldValue = 220 });
        // Tidecaller (Water) set
        Add(new ItemDef { Id = DrownedCrown, Key = "drowned_crown", DisplayName = "Crown of the Drowned", Kind = ItemKind.Equipment,
            Slot = EquipmentSlot.Head, Rarity = ItemRarity.Epic, Armor = 10, MaxManaBonus = 60, ManaRegen = 2, RequiredLevel = 12, GoldValue = 480,
            Element = WuxingElementId.Water });
        // The only weapon here whose auto-attack is WaterBolt; like every other BasicAttack, the
        // value is an ability id taken from AbilityDefs.
        Add(new ItemDef { Id = TidecallerStaff, Key = "tidecaller_staff", DisplayName = "Tidecaller Staff", Kind = ItemKind.Equipment,
            Weapon = WeaponKind.Staff, BasicAttack = AbilityDefs.WaterBolt, Slot = EquipmentSlot.MainHand, Rarity = ItemRarity.Epic,
            AttackDamage = 20, MaxManaBonus = 80, RequiredLevel = 12, GoldValue = 520, Element = WuxingElementId.Water });
        Add(new ItemDef { Id = PearlOfTheDeep, Key = "pearl_of_the_deep", DisplayName = "Pearl of the Deep", Kind = ItemKind.Equipment,
            Slot = EquipmentSlot.Accessory, Rarity = ItemRarity.Epic, MaxHealthBonus = 80, HealthRegen = 3, RequiredLevel = 12, GoldValue = 500,
            Element = WuxingElementId.Water });
        // Raw fire material + Fire set.
        Add(new ItemDef { Id = EmberCore, Key = "ember_core", DisplayName = "Ember Core", Kind = ItemKind.Material, MaxStack = 20, GoldValue = 8, Element = WuxingElementId.Fire });
        // Elemental equipment without a Weapon, so its BasicAttack stays at zero like the other
        // armour pieces.
        Add(new ItemDef { Id = DrakescaleBoots, Key = "drakescale_boots", DisplayName = "Drakescale Boots", Kind = ItemKind.Equipment, Slot = EquipmentSlot.Feet, Rarity = ItemRarity.Rare, Armor = 8, MoveSpeedBonus = 0.06f, RequiredLevel = 12, GoldValue = 200, Element = WuxingElementId.Fire });
        // This greatsword shares HeavyCleave with the Warden's Bonecleaver axe, so both enable the
        // same auto-attack.
        Add(new ItemDef { Id = CinderforgedBlade, Key = "cinderforged_blade", DisplayName = "Cinderforged Blade", Kind = ItemKind.Equipment, Weapon = WeaponKind.Greatsword, BasicAttack = AbilityDefs.HeavyCleave, Slot = EquipmentSlot.MainHand, Rarity = ItemRarity.Rare, AttackDamage = 22, CritChance = 0.06f, RequiredLevel = 13, GoldValue = 260, Element = WuxingElementId.Fire });
        Add(new ItemDef { Id = MagmaPlate, Key = "magma_plate", DisplayName = "Magma Plate", Kind = ItemKind.Equipment, Slot = EquipmentSlot.Chest, Rarity = ItemRarity.Rare, Armor = 18, MaxHealthBonus = 80, RequiredLevel = 14, GoldValue = 280, Element = WuxingElementId.Fire });
        // The only non-weapon here that sets AttackDamage, so a damage total cannot assume it
        // comes from the main hand alone.
        Add(new ItemDef { Id = WarlordsHelm, Key = "warlords_helm", DisplayName = "Warlord's Helm", Kind = ItemKind.Equipment, Slot = EquipmentSlot.Head, Rarity = ItemRarity.Epic, Armor = 14, MaxHealthBonus = 60, AttackDamage = 6, RequiredLevel = 15, GoldValue = 520, Element = WuxingElementId.Fire });

        // Consumables set no Slot or combat stats; each sets exactly one of HealFraction or
        // ManaFraction, and that field is its whole effect.
        Add(new ItemDef { Id = MinorElixir, Key = "minor_elixir", DisplayName = "Minor Elixir", Kind = ItemKind.Consumable,
            MaxStack = 10, HealFraction = 0.30f, GoldValue = 5 });
        Add(new ItemDef { Id = ManaDraught, Key = "mana_draught", DisplayName = "Mana Draught", Kind = ItemKind.Consumable,
            MaxStack = 10, ManaFraction = 0.30f, GoldValue = 5 });
        // Materials stack to 20; this pelt and Rough Hide leave Element unset, while ore, dust,
        // herb, feather, gel and Ember Core each set one.
        Add(new ItemDef { Id = WolfPelt, Key = "wolf_pelt", DisplayName = "Wolf Pelt", Kind = ItemKind.Material, MaxStack = 20, GoldValue = 2 });
        Add(new ItemDef { Id = IronOre, Key = "iron_ore", DisplayName = "Iron Ore", Kind = ItemKind.Material, MaxStack = 20, GoldValue = 3, Element = WuxingElementId.Metal });
        Add(new ItemDef { Id = SpiritDust, Key = "spirit_dust", DisplayName = "Spirit Dust", Kind = ItemKind.Material, MaxStack = 20, GoldValue = 4, Element = WuxingElementId.Water });
        Add(new ItemDef { Id = Herb, Key = "herb", DisplayName = "Wild Herb", Kind = ItemKind.Material, MaxStack = 20, GoldValue = 2, Element = WuxingElementId.Wood });
        Add(new ItemDef { Id = RoughHide, Key = "rough_hide", DisplayName = "Rough Hide", Kind = ItemKind.Material, MaxStack = 20, GoldValue = 2 });
        Add(new ItemDef { Id = Feather, Key = "feather", DisplayName = "Feather", Kind = ItemKind.Material, MaxStack = 20, GoldValue = 1, Element = WuxingElementId.Wood });
        Add(new ItemDef { Id = SlimeGel, Key = "slime_gel", DisplayName = "Slime Gel", Kind = ItemKind.Material, MaxStack = 20, GoldValue = 2, Element = WuxingElementId.Water });
        // Shares Stab with the other two daggers; at 9 damage it sits just below Bandit's Dagger
        // at 10, and with RequiredLevel left at its default of 1 it is usable from the start.
        Add(new ItemDef { Id = WorkedIronDagger, Key = "worked_iron_dagger", DisplayName = "Worked Iron Dagger", Kind = ItemKind.Equipment,
            Weapon = WeaponKind.Dagger, BasicAttack = AbilityDefs.Stab, Slot = EquipmentSlot.MainHand,
            Rarity = ItemRarity.Uncommon, Element = WuxingElementId.Metal, AttackDamage = 9, GoldValue = 40 });
        Add(new ItemDef { Id = GreaterElixir, Key = "greater_elixir", DisplayName = "Greater Elixir", Kind = ItemKind.Consumable,
            MaxStack = 10, HealFraction = 0.65f, GoldValue = 10 });
        Add(new ItemDef { Id = SpiritWardCharm, Key = "spirit_ward_charm", DisplayName = "Spirit Ward Charm", Kind = ItemKind.Equipment,
            Slot = EquipmentSlot.Accessory, Rarity = ItemRarity.Uncommon, Element = WuxingElementId.Water,
            Armor = 3, ManaRegen = 2, RequiredLevel = 6, GoldValue = 70 });
        // Carries the highest crit chance in the catalogue at 0.10, ahead of the 0.08 on Bandit's
        // Dagger.
        Add(new ItemDef { Id = VampiricFang, Key = "vampiric_fang", DisplayName = "Vampiric Fang", Kind = ItemKind.Equipment,
            Weapon = WeaponKind.Dagger, BasicAttack = AbilityDefs.Stab, Slot = EquipmentSlot.MainHand,
            Rarity = ItemRarity.Epic, Element = WuxingElementId.Water, AttackDamage = 14, CritChance = 0.10f,
            RequiredLevel = 10, GoldValue = 220 });
    }

    /// <summary>
    /// Writes through the dictionary indexers, so a duplicate id or key never throws and the later
    /// definition wins in whichever dictionary repeats. If two ids collide but their keys differ,
    /// both keys stay registered while the id maps only to the later item.
    /// </summary>
    static void Add(ItemDef d) { _byId[d.Id] = d; _byKey[d.Key] = d; }

    /// <summary>
    /// Checks None first, so id 0 returns null without touching the dictionary; an unknown id also
    /// returns null instead of throwing, so callers must handle null in both cases.
    /// </summary>
    public static ItemDef? Get(ushort id) => id == None ? null : _byId.TryGetValue(id, out var d) ? d : null;
    /// <summary>
    /// Unknown keys give null, while a null key makes TryGetValue throw ArgumentNullException.
    /// </summary>
    public static ItemDef? Get(string key) => _byKey.TryGetValue(key, out var d) ? d : null;
    /// <summary>
    /// Returns the dictionary's value collection, one entry per registered id; callers should not
    /// rely on it being ordered by id.
    /// </summary>
    public static IEnumerable<ItemDef> All => _byId.Values;

    /// <summary>The weapon a vocation starts with.</summary>
    public static ushort StarterWeaponFor(VocationId v) => v switch
    {
        VocationId.Shaman or VocationId.Warden => ApprenticeStaff,
        VocationId.Paladin or VocationId.Shadow => IronSword,
        _ => HuntersBow,
    };
}
