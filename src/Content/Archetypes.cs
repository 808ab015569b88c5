/*
 * Holds the fixed table of entity archetypes and turns a def into a live, level-scaled entity. The
 * static constructor registers every def through Add into an id index and a case-insensitive key
 * index. Get, All, ModelFor and BodyRadius read those indexes. Spawning runs Spawn(key), then
 * SimWorld.Spawn, then Configure, which copies identity and ability slots and calls ApplyLevel to
 * derive max Hp, mana, regen and damage multiplier from the def and Progression. ApplyLevel can
 * also be called alone on a live entity to rescale it while keeping its current Hp and mana
 * fractions, and player appearance bytes map to a model and tint through PlayerModel and
 * AppearanceTint.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.AI;
using Cross_platform.Sim.Core;
using Cross_platform.Shared.Enums;

namespace Cross_platform.Sim.Content;

/// <summary>
/// Code-defined entity archetypes (players, monsters, NPCs, dummies). Level scaling goes
/// through Progression.
/// </summary>
public static class Archetypes
{
    /// <summary>
    /// Id 0 is never passed to Add, so Get(None) returns null and ModelFor(None, …) returns an
    /// empty string.
    /// </summary>
    public const ushort None = 0;
    // 1-4 player archs
    public const ushort PlayerWarrior = 1;
    public const ushort PlayerRanger  = 2;
    public const ushort PlayerMage    = 3;
    public const ushort PlayerMystic  = 4;
    // 10-11 training
    public const ushort TrainingDummy = 10;
    public const ushort SparringBot   = 11;
    // 20-27 monsters
    public const ushort Bandit         = 20;
    public const ushort OrcWarrior     = 21;
    public const ushort OrcShaman      = 22;
    public const ushort Zombie         = 23;
    public const ushort SkeletonArcher = 24;
    public const ushort Ghost          = 25;
    public const ushort Vampire        = 26;
    public const ushort VampireLord    = 27;
    // 30-33 demon camp
    public const ushort EmberImp       = 30;
    public const ushort MagmaGolem     = 31;
    public const ushort FireDrake      = 32;
    public const ushort CinderWarlord  = 33;
    // 40-47 NPCs
    public const ushort NpcKeeper       = 40;
    public const ushort NpcMerchant     = 41;
    public const ushort NpcGuard        = 42;
    public const ushort NpcBlacksmith   = 43;
    // 50-55 wildlife and outer creatures
    public const ushort Slime      = 50;
    public const ushort Hare       = 51;
    public const ushort Fowl       = 52;
    public const ushort Mushnub    = 53;
    public const ushort Armabee    = 54;
    public const ushort BogFrog    = 55;
    /// <summary>
    /// These ids are declared after the wildlife block but keep their own values, 44–47, in the NPC
    /// range. Lookups go only by value, so where a constant is declared has no effect.
    /// </summary>
    public const ushort NpcQuartermaster = 44;
    public const ushort NpcHuntress      = 45;
    public const ushort NpcGravekeeper   = 46;
    public const ushort NpcFisher        = 47;
    /// <summary>
    /// 28 and 29 sit just above the other monsters in value; both are registered below as bosses.
    /// </summary>
    public const ushort BoneWarden       = 28;
    public const ushort DrownedKing      = 29;

    /// <summary>Number of distinct player appearances.</summary>
    public const int AppearanceCount = 12;
    /// <summary>Character-sized footprint radius (world units); creatures scale from here.</summary>
    public const float StandardBodyRadius = 0.35f;

    /// <summary>
    /// Id index used by Get(ushort), All, ModelFor, BodyRadius and ApplyLevel. It is private and
    /// filled only by Add during the static constructor.
    /// </summary>
    private static readonly Dictionary<ushort, ArchetypeDef> _byId = new();
    /// <summary>
    /// Key index for Get(string) and Spawn; with OrdinalIgnoreCase, "Bandit" and "bandit" find the
    /// same def.
    /// </summary>
    private static readonly Dictionary<string, ArchetypeDef> _byKey = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each entry has to equal a Key registered below, or Get(key) and Spawn return null for it.
    /// The list holds the bosses and the slime, bog frog, mushnub and armabee as well as the
    /// ordinary monsters.
    /// </summary>
    public static readonly string[] MonsterKeys = { "bandit", "orc_warrior", "orc_shaman", "zombie", "skeleton_archer", "ghost", "vampire", "vampire_lord", "bone_warden", "drowned_king", "ember_imp", "magma_golem", "fire_drake", "cinder_warlord", "slime", "bog_frog", "mushnub", "armabee" };
    /// <summary>
    /// Only the two Skittish creatures; their defs set XpReward and loot but no gold range or
    /// abilities.
    /// </summary>
    public static readonly string[] WildlifeKeys = { "hare", "fowl" };
    /// <summary>
    /// Every NPC key registered in the NPC and regional blocks below.
    /// </summary>
    public static readonly string[] NpcKeys = { "npc_keeper", "npc_merchant", "npc_guard", "npc_blacksmith", "npc_quartermaster", "npc_huntress", "npc_gravekeeper", "npc_fisher" };

    /// <summary>
    /// Runs once before the first use of any member. All static field initializers, including both
    /// dictionaries and AppearanceTints, finish before this body starts, so Add can write into
    /// them. Each def is an object initializer, so any property left unset keeps ArchetypeDef's
    /// default.
    /// </summary>
    static Archetypes()
    {
        // ---------------- players
        Add(new ArchetypeDef { Id = PlayerWarrior, Key = "player_warrior", DisplayName = "Warrior",
            Model = "mini-characters/character-male-a", Kind = EntityKind.Player, Faction = Faction.Players,
            Hp = 360, Mana = 120, HpRegen = 3, ManaRegen = 4,
            Abilities = AbilityDefs.WarriorKit });
        // All four player defs share one Model string, but ModelFor never returns it for them.
        // Kind is Player, so the model comes from PlayerModel and the appearance byte instead.
        Add(new ArchetypeDef { Id = PlayerRanger, Key = "player_ranger", DisplayName = "Ranger",
            Model = "mini-characters/character-male-a", Kind = EntityKind.Player, Faction = Faction.Players,
            Hp = 280, Mana = 160, HpRegen = 2, ManaRegen = 6,
            Abilities = AbilityDefs.RangerKit });
        Add(new ArchetypeDef { Id = PlayerMage, Key = "player_mage", DisplayName = "Mage",
            Model = "mini-characters/character-male-a", Kind = EntityKind.Player, Faction = Faction.Players,
            Hp = 240, Mana = 230, HpRegen = 1.5f, ManaRegen = 9,
            Abilities = AbilityDefs.MageKit });
        Add(new ArchetypeDef { Id = PlayerMystic, Key = "player_mystic", DisplayName = "Mystic",
            Model = "mini-characters/character-male-a", Kind = EntityKind.Player, Faction = Faction.Players,
            Hp = 270, Mana = 220, HpRegen = 2, ManaRegen = 9,
            Abilities = AbilityDefs.MysticKit });

        // ---------------- world bosses
        Add(new ArchetypeDef { Id = BoneWarden, Key = "bone_warden", DisplayName = "The Bone Warden",
            Model = "skeletons/Skeleton_Warrior", Scale = 1.7f, TintR = 210, TintG = 225, TintB = 255,
            Hp = 1400, HpRegen = 0, Speed = 0.9f,
            Abilities = new ushort[] { AbilityDefs.WardenCleave, AbilityDefs.BoneLeap, AbilityDefs.GraveMark, AbilityDefs.RaiseBones, AbilityDefs.BoneNova },
            XpReward = 1500, GoldMin = 200, GoldMax = 350, Brain = BrainKind.Boss, IsBoss = true,
            AggroRadius = 13f, LeashRadius = 20f, RespawnMin = 600, RespawnMax = 600,
            LootTable = new[] { new LootTableEntry(Items.WardenBonecleaver, 0.35f, 1, 1), new LootTableEntry(Items.WardenRibcage, 0.35f, 1, 1), new LootTableEntry(Items.GreaterElixir, 0.6f, 1, 2) } });
        // Bosses set IsBoss, BrainKind.Boss and a LeashRadius. The Bone Warden and Drowned King
        // give RespawnMin and RespawnMax the same value of 600, while the Cinder Warlord below
        // gets a 300–420 range.
        Add(new ArchetypeDef { Id = DrownedKing, Key = "drowned_king", DisplayName = "The Drowned King",
            Model = "monsters/Blue_Demon", Scale = 1.15f, TintR = 170, TintG = 220, TintB = 255,
            Hp = 2600, HpRegen = 0, Speed = 0.9f,
            Abilities = new ushort[] { AbilityDefs.DeepClaw, AbilityDefs.TidalLeap, AbilityDefs.Maelstrom, AbilityDefs.CallOfTheDeep, AbilityDefs.Undertow },
            XpReward = 2600, GoldMin = 400, GoldMax = 700, Brain = BrainKind.Boss, IsBoss = true,
            AggroRadius = 15f, LeashRadius = 24f, RespawnMin = 600, RespawnMax = 600,
            LootTable = new[] { new LootTableEntry(Items.DrownedCrown, 0.3f, 1, 1), new LootTableEntry(Items.TidecallerStaff, 0.3f, 1, 1), new LootTableEntry(Items.PearlOfTheDeep, 0.3f, 1, 1), new LootTableEntry(Items.SpiritDust, 1f, 3, 6) } });

        // ---------------- demon camp
        Add(new ArchetypeDef { Id = EmberImp, Key = "ember_imp", DisplayName = "Ember Imp",
            Model = "monsters/Demon_2", Scale = 1.1f, TintR = 255, TintG = 150, TintB = 90,
            Hp = 110, Mana = 100, HpRegen = 1, ManaRegen = 4, Speed = 0.85f,
            Abilities = new ushort[] { AbilityDefs.ImpFirebolt, AbilityDefs.ImpFlare },
            XpReward = 55, GoldMin = 6, GoldMax = 14, Brain = BrainKind.Caster, AggroRadius = 12f,
            LootTable = new[] { new LootTableEntry(Items.SpiritDust, 0.25f, 1, 1), new LootTableEntry(Items.MinorElixir, 0.1f, 1, 1) } });
        // Sets no AggroRadius, so it keeps ArchetypeDef's default, unlike the imp above (12) and
        // the drake below (13).
        Add(new ArchetypeDef { Id = MagmaGolem, Key = "magma_golem", DisplayName = "Magma Golem",
            Model = "monsters/Goleling_Evolved", Scale = 1.3f, TintR = 255, TintG = 120, TintB = 80,
            Hp = 260, HpRegen = 2, Speed = 0.6f,
            Abilities = new ushort[] { AbilityDefs.GolemSlam },
            XpReward = 70, GoldMin = 8, GoldMax = 16, Brain = BrainKind.Melee,
            LootTable = new[] { new LootTableEntry(Items.EmberCore, 0.6f, 1, 1), new LootTableEntry(Items.IronOre, 0.3f, 1, 2) } });
        Add(new ArchetypeDef { Id = FireDrake, Key = "fire_drake", DisplayName = "Fire Drake",
            Model = "monsters/Dragon_Evolved", Scale = 0.9f, TintR = 255, TintG = 130, TintB = 100,
            Hp = 170, HpRegen = 1, Speed = 0.85f,
            Abilities = new ushort[] { AbilityDefs.DrakeBite, AbilityDefs.DrakeFireball },
            XpReward = 65, GoldMin = 8, GoldMax = 16, Brain = BrainKind.Archer, AggroRadius = 13f,
            LootTable = new[] { new LootTableEntry(Items.EmberCore, 0.25f, 1, 1), new LootTableEntry(Items.WolfPelt, 0.3f, 1, 1) } });
        Add(new ArchetypeDef { Id = CinderWarlord, Key = "cinder_warlord", DisplayName = "The Cinder Warlord",
            Model = "monsters/Orc", Scale = 1.6f, TintR = 255, TintG = 110, TintB = 90,
            Hp = 2200, HpRegen = 0, Speed = 0.9f,
            Abilities = new ushort[] { AbilityDefs.WarlordCleave, AbilityDefs.WarlordLeap, AbilityDefs.MagmaMark, AbilityDefs.CallWarband, AbilityDefs.InfernoNova },
            XpReward = 2200, GoldMin = 300, GoldMax = 500, Brain = BrainKind.Boss, IsBoss = true,
            AggroRadius = 13f, LeashRadius = 24f, RespawnMin = 300, RespawnMax = 420,
            LootTable = new[] { new LootTableEntry(Items.WarlordsHelm, 0.3f, 1, 1), new LootTableEntry(Items.MagmaPlate, 0.3f, 1, 1),
                                new LootTableEntry(Items.EmberCore, 1f, 2, 4), new LootTableEntry(Items.GreaterElixir, 0.5f, 1, 2) } });

        // ---------------- non-combat
        Add(new ArchetypeDef { Id = TrainingDummy, Key = "training_dummy", DisplayName = "Training Dummy",
            Model = "", Kind = EntityKind.Dummy, Faction = Faction.Neutral,
            Hp = 400f, HpRegen = 40f });
        // Kind Player with the ranger kit and BrainKind.DuelBot. Because Kind is Player,
        // ApplyLevel scales it with the player Progression curves, and ModelFor routes it through
        // PlayerModel, whose SparringBot arm returns the same Knight model set here.
        Add(new ArchetypeDef { Id = SparringBot, Key = "sparring_bot", DisplayName = "Sparring Bot",
            Model = "adventurers/Knight", Kind = EntityKind.Player, Faction = Faction.Players,
            TintR = 200, TintG = 200, TintB = 255,
            Hp = 300, Mana = 200, HpRegen = 2, ManaRegen = 6,
            Abilities = AbilityDefs.RangerKit,
            Brain = BrainKind.DuelBot, AggroRadius = 18f });

        // ---------------- monsters
        Add(new ArchetypeDef { Id = Bandit, Key = "bandit", DisplayName = "Bandit",
            Model = "adventurers/Rogue_Hooded", TintR = 200, TintG = 150, TintB = 110,
            Hp = 100, HpRegen = 1, Speed = 0.8f,
            Abilities = new ushort[] { AbilityDefs.BanditSlash },
            XpReward = 20, GoldMin = 2, GoldMax = 6, Brain = BrainKind.Melee,
            LootTable = new[] { new LootTableEntry(Items.WolfPelt, 0.35f, 1, 1), new LootTableEntry(Items.IronOre, 0.2f, 1, 1) } });
        Add(new ArchetypeDef { Id = OrcWarrior, Key = "orc_warrior", DisplayName = "Orc Warrior",
            Model = "monsters/Orc",
            Hp = 180, HpRegen = 1.5f, Speed = 0.75f,
            Abilities = new ushort[] { AbilityDefs.OrcCleaver },
            XpReward = 40, GoldMin = 5, GoldMax = 12, Brain = BrainKind.Melee,
            LootTable = new[] { new LootTableEntry(Items.IronOre, 0.3f, 1, 2) } });
        Add(new ArchetypeDef { Id = OrcShaman, Key = "orc_shaman", DisplayName = "Orc Shaman",
            Model = "monsters/Orc", TintR = 170, TintG = 130, TintB = 230,
            Hp = 120, Mana = 100, HpRegen = 1, ManaRegen = 4, Speed = 0.8f,
            Abilities = new ushort[] { AbilityDefs.ShamanStaff, AbilityDefs.ShamanHex },
            XpReward = 40, GoldMin = 5, GoldMax = 12, Brain = BrainKind.Caster, AggroRadius = 12f,
            LootTable = new[] { new LootTableEntry(Items.SpiritDust, 0.3f, 1, 1) } });
        Add(new ArchetypeDef { Id = Zombie, Key = "zombie", DisplayName = "Zombie",
            Model = "skeletons/Skeleton_Minion",
            Hp = 200, HpRegen = 1, Speed = 0.6f,
            Abilities = new ushort[] { AbilityDefs.ZombieBite },
            XpReward = 35, GoldMin = 4, GoldMax = 10, Brain = BrainKind.Melee, AggroRadius = 8f,
            LootTable = new[] { new LootTableEntry(Items.SpiritDust, 0.25f, 1, 1) } });
        Add(new ArchetypeDef { Id = SkeletonArcher, Key = "skeleton_archer", DisplayName = "Skeleton Archer",
            Model = "skeletons/Skeleton_Rogue",
            Hp = 140, HpRegen = 1, Speed = 0.8f,
            Abilities = new ushort[] { AbilityDefs.SkeletonJab, AbilityDefs.BoneArrow },
            XpReward = 40, GoldMin = 5, GoldMax = 12, Brain = BrainKind.Archer, AggroRadius = 13f,
            LootTable = new[] { new LootTableEntry(Items.IronOre, 0.25f, 1, 1) } });
        // AbilityDefs.None holds slot 1 so GhostBlink lands in slot 2. Configure copies abilities
        // by index, so dropping the gap would move GhostBlink into slot 1.
        Add(new ArchetypeDef { Id = Ghost, Key = "ghost", DisplayName = "Ghost",
            Model = "monsters/Ghost", TintR = 210, TintG = 230, TintB = 255,
            Hp = 100, Mana = 50, HpRegen = 1, ManaRegen = 2, Speed = 0.85f,
            Abilities = new ushort[] { AbilityDefs.GhostTouch, AbilityDefs.None, AbilityDefs.GhostBlink },
            XpReward = 45, GoldMin = 6, GoldMax = 14, Brain = BrainKind.Ghost, AggroRadius = 11f,
            LootTable = new[] { new LootTableEntry(Items.SpiritDust, 0.35f, 1, 1) } });
        // Ordinary monster with its own respawn window of 40–60. The Vampire Lord below reuses
        // VampireLeap in its kit.
        Add(new ArchetypeDef { Id = Vampire, Key = "vampire", DisplayName = "Vampire",
            Model = "monsters/Demon",
            Hp = 420, HpRegen = 2, Speed = 0.9f,
            Abilities = new ushort[] { AbilityDefs.VampireClaw, AbilityDefs.VampireLeap },
            XpReward = 110, GoldMin = 15, GoldMax = 35, Brain = BrainKind.Vampire, AggroRadius = 10f,
            RespawnMin = 40, RespawnMax = 60,
            LootTable = new[] { new LootTableEntry(Items.SpiritDust, 0.5f, 1, 2), new LootTableEntry(Items.JadeAmulet, 0.08f, 1, 1) } });
        Add(new ArchetypeDef { Id = VampireLord, Key = "vampire_lord", DisplayName = "Vampire Lord",
            Model = "monsters/Demon",
            Scale = 1.4f, TintR = 255, TintG = 190, TintB = 190,
            Hp = 2400, HpRegen = 0, Speed = 0.9f,
            Abilities = new ushort[] { AbilityDefs.LordClaw, AbilityDefs.VampireLeap, AbilityDefs.BloodMeteor, AbilityDefs.RaiseDead, AbilityDefs.BloodNova },
            XpReward = 1200, GoldMin = 150, GoldMax = 300, Brain = BrainKind.Boss, IsBoss = true,
            AggroRadius = 12f, LeashRadius = 30f, RespawnMin = 120, RespawnMax = 120,
            LootTable = new[] { new LootTableEntry(Items.OrcishPlate, 0.6f, 1, 1), new LootTableEntry(Items.BanditDagger, 0.4f, 1, 1), new LootTableEntry(Items.SpiritDust, 1f, 3, 5) } });

        // ---------------- NPCs
        Add(new ArchetypeDef { Id = NpcKeeper, Key = "npc_keeper", DisplayName = "Keeper",
            Model = "adventurers/Mage", Kind = EntityKind.Npc, Faction = Faction.NonCombat,
            Hp = 1000, Speed = 0.5f, Brain = BrainKind.Idle,
            Greeting = "The keeper studies you a moment, then nods. \"Safe travels — the wilds past these walls don't forgive carelessness.\"" });
        // All NPCs use Faction.NonCombat and 1000 Hp. Only the merchant and blacksmith carry a
        // ShopId, and only the guard uses a brain other than Idle.
        Add(new ArchetypeDef { Id = NpcQuartermaster, Key = "npc_quartermaster", DisplayName = "Quartermaster",
            Model = "adventurers/Knight", TintR = 255, TintG = 200, TintB = 170, Kind = EntityKind.Npc, Faction = Faction.NonCombat,
            Hp = 1000, Speed = 0.5f, Brain = BrainKind.Idle,
            Greeting = "The quartermaster wipes ash from a ledger. \"Cinderhold holds because people like you go out there. What do you need?\"" });
        Add(new ArchetypeDef { Id = NpcMerchant, Key = "npc_merchant", DisplayName = "Merchant",
            Model = "adventurers/Rogue", Kind = EntityKind.Npc, Faction = Faction.NonCombat,
            Hp = 1000, Speed = 0.5f, Brain = BrainKind.Idle,
            Greeting = "\"Welcome, welcome! Finest gear this side of the wall — have a look.\"", ShopId = "general_store" });
        Add(new ArchetypeDef { Id = NpcGuard, Key = "npc_guard", DisplayName = "Guard",
            Model = "adventurers/Knight", TintR = 170, TintG = 190, TintB = 220,
            Kind = EntityKind.Npc, Faction = Faction.NonCombat,
            Hp = 1000, Speed = 0.45f, Brain = BrainKind.Guard,
            Greeting = "\"Move along, citizen. Nothing to see here.\"" });
        Add(new ArchetypeDef { Id = NpcBlacksmith, Key = "npc_blacksmith", DisplayName = "Blacksmith",
            Model = "adventurers/Barbarian", TintR = 210, TintG = 170, TintB = 140,
            Kind = EntityKind.Npc, Faction = Faction.NonCombat,
            Hp = 1000, Speed = 0.5f, Brain = BrainKind.Idle,
            Greeting = "\"Dagger's dull, armor's dented? I've got better, for the right price.\"", ShopId = "blacksmith" });

        // regional NPCs
        Add(new ArchetypeDef { Id = NpcHuntress, Key = "npc_huntress", DisplayName = "Huntress Rhea",
            Model = "mini-characters/character-female-c", Kind = EntityKind.Npc, Faction = Faction.NonCombat,
            Hp = 1000, Speed = 0.5f, Brain = BrainKind.Idle,
            Greeting = "\"Quiet. Hear that buzzing? The woods have gone strange this season.\"" });
        Add(new ArchetypeDef { Id = NpcGravekeeper, Key = "npc_gravekeeper", DisplayName = "Gravekeeper Moss",
            Model = "mini-characters/character-male-e", TintR = 190, TintG = 190, TintB = 210,
            Kind = EntityKind.Npc, Faction = Faction.NonCombat,
            Hp = 1000, Speed = 0.5f, Brain = BrainKind.Idle,
            Greeting = "\"They don't stay buried any more. Not since the crypt woke.\"" });
        Add(new ArchetypeDef { Id = NpcFisher, Key = "npc_fisher", DisplayName = "Fisher Ole",
            Model = "mini-characters/character-male-b", Kind = EntityKind.Npc, Faction = Faction.NonCombat,
            Hp = 1000, Speed = 0.5f, Brain = BrainKind.Idle,
            Greeting = "\"Fen's crawling with frogs the size of dogs. Ruins the fishing.\"" });

        // ---------------- wildlife
        Add(new ArchetypeDef { Id = Hare, Key = "hare", DisplayName = "Hare",
            Model = "monsters/Bunny", Scale = 0.45f, TintR = 200, TintG = 170, TintB = 140,
            Hp = 35, HpRegen = 1, Speed = 0.85f, XpReward = 5,
            Brain = BrainKind.Skittish,
            LootTable = new[] { new LootTableEntry(Items.RoughHide, 0.75f, 1, 2) },
            RespawnMin = 25, RespawnMax = 45 });
        Add(new ArchetypeDef { Id = Fowl, Key = "fowl", DisplayName = "Wild Fowl",
            Model = "monsters/Chicken", Scale = 0.45f,
            Hp = 25, HpRegen = 1, Speed = 0.7f, XpReward = 4,
            Brain = BrainKind.Skittish,
            LootTable = new[] { new LootTableEntry(Items.Feather, 0.8f, 1, 3) },
            RespawnMin = 25, RespawnMax = 45 });
        // Slime and the creatures after it are listed in MonsterKeys, not WildlifeKeys, even
        // though ids 50–55 share a block with Hare and Fowl.
        Add(new ArchetypeDef { Id = Slime, Key = "slime", DisplayName = "Slime",
            Model = "monsters/Green_Blob", Scale = 0.55f,
            Hp = 70, HpRegen = 1, Speed = 0.6f,
            Abilities = new ushort[] { AbilityDefs.SlimeSlap },
            XpReward = 14, GoldMin = 1, GoldMax = 3, Brain = BrainKind.Melee, AggroRadius = 7f,
            LootTable = new[] { new LootTableEntry(Items.SlimeGel, 0.5f, 1, 1) } });
        Add(new ArchetypeDef { Id = BogFrog, Key = "bog_frog", DisplayName = "Bog Frog",
            Model = "monsters/Frog", Scale = 0.6f, TintR = 170, TintG = 210, TintB = 150,
            Hp = 130, HpRegen = 1, Speed = 0.7f,
            Abilities = new ushort[] { AbilityDefs.FrogLash },
            XpReward = 24, GoldMin = 2, GoldMax = 5, Brain = BrainKind.Melee, AggroRadius = 8f,
            LootTable = new[] { new LootTableEntry(Items.SlimeGel, 0.35f, 1, 1), new LootTableEntry(Items.RoughHide, 0.25f, 1, 1) } });
        Add(new ArchetypeDef { Id = Mushnub, Key = "mushnub", DisplayName = "Mushnub",
            Model = "monsters/Mushnub", Scale = 0.65f,
            Hp = 150, HpRegen = 1, Speed = 0.6f,
            Abilities = new ushort[] { AbilityDefs.MushnubBash },
            XpReward = 32, GoldMin = 3, GoldMax = 8, Brain = BrainKind.Melee, AggroRadius = 8f,
            LootTable = new[] { new LootTableEntry(Items.Herb, 0.4f, 1, 1) } });
        Add(new ArchetypeDef { Id = Armabee, Key = "armabee", DisplayName = "Armabee",
            Model = "monsters/Armabee", Scale = 0.55f,
            Hp = 110, HpRegen = 1, Speed = 0.85f,
            Abilities = new ushort[] { AbilityDefs.BeeSting },
            XpReward = 34, GoldMin = 3, GoldMax = 8, Brain = BrainKind.Melee, AggroRadius = 9f,
            LootTable = new[] { new LootTableEntry(Items.SpiritDust, 0.2f, 1, 1), new LootTableEntry(Items.Feather, 0.3f, 1, 1) } });
    }

    /// <summary>
    /// Uses indexer assignment, so a second def with the same Id or Key silently replaces the first
    /// in that index. Id and Key must each be unique for the two lookups to return the same def.
    /// </summary>
    private static void Add(ArchetypeDef d)
    {
        _byId[d.Id] = d;
        _byKey[d.Key] = d;
    }

    /// <summary>
    /// Returns null for any id never added, including None.
    /// </summary>
    public static ArchetypeDef? Get(ushort id) => _byId.TryGetValue(id, out var d) ? d : null;
    /// <summary>
    /// Matching ignores case through _byKey's comparer; an unregistered key returns null.
    /// </summary>
    public static ArchetypeDef? Get(string key) => _byKey.TryGetValue(key, out var d) ? d : null;
    /// <summary>
    /// Live view of the id index's values, one def per distinct Id.
    /// </summary>
    public static IEnumerable<ArchetypeDef> All => _byId.Values;

    /// <summary>Player archetype per vocation (classes share the base kit family).</summary>
    public static ushort ForVocation(VocationId v) => v switch
    {
        VocationId.Knight or VocationId.Warrior => PlayerWarrior,
        VocationId.Mage => PlayerMage,
        VocationId.Mystic => PlayerMystic,
        _ => PlayerRanger,
    };

    /// <summary>
    /// Model per player archetype and appearance. Warriors and rangers alternate between two
    /// models by appearance; mage and mystic use fixed models.
    /// </summary>
    public static string PlayerModel(ushort archetype, byte appearance)
    {
        // Parity picks between two models. For example, a warrior with appearance 3 gets Barbarian
        // and one with appearance 4 gets Knight.
        bool odd = appearance % 2 == 1;
        // The default arm covers PlayerRanger and any other id, so unknown archetypes get the
        // rogue pair rather than an error.
        return archetype switch
        {
            PlayerWarrior => odd ? "adventurers/Barbarian" : "adventurers/Knight",
            PlayerMage => "adventurers/Mage",
            PlayerMystic => "adventurers/Mage@mystic",
            SparringBot => "adventurers/Knight",
            _ => odd ? "adventurers/Rogue_Hooded" : "adventurers/Rogue",
        };
    }

    /// <summary>
    /// Appearance-only overload; it always resolves through the ranger arm.
    /// </summary>
    public static string PlayerModel(byte appearance) => PlayerModel(PlayerRanger, appearance);

    /// <summary>
    /// Two consecutive appearances share a tint, because the index is appearance / 2 % 6. For
    /// example, 4 and 5 both give (200, 220, 255). Over the 12 appearances, each tint is used by
    /// one odd and one even value, so warriors and rangers get a distinct model-and-tint pairing
    /// for each. Values of 12 and up wrap: 13 gives 6 % 6 = 0.
    /// </summary>
    public static (byte R, byte G, byte B) AppearanceTint(byte appearance)
        => AppearanceTints[appearance / 2 % AppearanceTints.Length];

    /// <summary>
    /// Six entries; the modulo in AppearanceTint keeps any byte value inside this array.
    /// </summary>
    private static readonly (byte R, byte G, byte B)[] AppearanceTints =
    {
        (255, 255, 255), (255, 228, 196), (200, 220, 255), (210, 240, 200),
        (255, 200, 200), (190, 180, 210),
    };

    /// <summary>
    /// Player-kind defs go through PlayerModel, and every other kind returns the def's Model as is.
    /// The training dummy, for example, yields its empty Model.
    /// </summary>
    public static string ModelFor(ushort archetype, byte appearance)
    {
        var d = Get(archetype);
        // An unknown archetype yields an empty string rather than null.
        if (d == null) return "";
        return d.Kind == EntityKind.Player ? PlayerModel(archetype, appearance) : d.Model;
    }

    /// <summary>Recompute an entity's stat block at a given level.</summary>
    public static void ApplyLevel(Entity e, int level)
    {
        // The level is still clamped and stored on the entity when the archetype is unknown, but
        // the stat block is left unchanged.
        var def = Get(e.Archetype);
        // A request for level 0 becomes 1, and anything above Progression.MaxLevel becomes
        // MaxLevel.
        level = Math.Clamp(level, 1, Progression.MaxLevel);
        e.Level = level;
        if (def == null) return;

        // Fractions are taken against the old maxima before they are overwritten. A maximum of 0
        // or less counts as full. For example, 90 of 360 Hp is 0.25, so with a new MaxHp of 400
        // the entity ends at 100 Hp.
        float fracHp = e.MaxHp > 0 ? e.Hp / e.MaxHp : 1f;
        float fracMana = e.MaxMana > 0 ? e.Mana / e.MaxMana : 1f;

        bool player = def.Kind == EntityKind.Player;
        float hpMult = player ? Progression.PlayerHpMult(level) : Progression.MonsterHpMult(level);
        // Monsters get a flat 1 here, so their mana pool and mana regen don't grow with level.
        float manaMult = player ? Progression.PlayerManaMult(level) : 1f;
        // Equipment and passive bonuses are added after the level multiplier, so level does not
        // scale them.
        e.MaxHp = def.Hp * hpMult + e.EquipMaxHpBonus + e.PassiveMaxHpBonus;
        e.MaxMana = def.Mana * manaMult + e.EquipMaxManaBonus + e.PassiveMaxManaBonus;
        // Regen scales with the Hp multiplier rather than its own curve. Only equipment adds a
        // regen bonus here; passives do not.
        e.HpRegen = def.HpRegen * hpMult + e.EquipHpRegenBonus;
        e.ManaRegen = def.ManaRegen * manaMult + e.EquipManaRegenBonus;
        // DamageMult comes from the level curve alone, with no equipment or passive term.
        e.DamageMult = player ? Progression.PlayerDamageMult(level) : Progression.MonsterDamageMult(level);

        // Keep current Hp/Mana at the same fraction of the new maxima.
        e.Hp = Math.Clamp(fracHp, 0f, 1f) * e.MaxHp;
        // The clamp handles current values that were above the old maximum, such as after a bonus
        // was removed, so Hp and mana never start above the new maxima.
        e.Mana = Math.Clamp(fracMana, 0f, 1f) * e.MaxMana;
    }

    /// <summary>Configure an entity (usually fresh from SimWorld.Spawn) from a def.</summary>
    public static void Configure(Entity e, ArchetypeDef d, int level)
    {
        // Archetype has to be set before ApplyLevel, which looks up the def through e.Archetype
        // rather than through d.
        e.Archetype = d.Id;
        e.Kind = d.Kind;
        e.Faction = d.Faction;
        // A name already on the entity is kept, such as one passed through Spawn. Only a null or
        // empty name falls back to DisplayName.
        if (string.IsNullOrEmpty(e.Name)) e.Name = d.DisplayName;
        e.IsBoss = d.IsBoss;
        e.SpeedScale = d.Speed;
        e.BodyRadius = BodyRadius(d.Id);
        // clear any old ability slots first
        Array.Clear(e.Abilities);
        // Copies at most Entity.SlotCount abilities, in order. Extra entries in the def are
        // dropped, and unused slots keep the value Array.Clear left.
        for (int i = 0; i < d.Abilities.Length && i < Entity.SlotCount; i++)
            e.Abilities[i] = d.Abilities[i];

        // baseline stat block, then scale
        e.MaxHp = e.Hp = 1f; e.MaxMana = e.Mana = 1f; // placeholders for ApplyLevel's frac
        // With Hp equal to MaxHp, the fraction ApplyLevel saves is 1, so leftover values from an
        // earlier configuration don't carry over.
        ApplyLevel(e, level);
        // Refills to the new maxima, so the entity always leaves Configure at full Hp and mana.
        e.Hp = e.MaxHp; e.Mana = e.MaxMana;
        // The brain is built last, from the def, once the stat block exists.
        e.Brain = AI.BrainFactory.Create(d);
    }

    /// <summary>Body radius scales with the archetype's model scale, so a small creature
    /// occupies less space than a large boss on screen and in collision.</summary>
    public static float BodyRadius(ushort archetype)
    {
        var d = Get(archetype);
        // Scale is clamped to 0.6–2.2 before multiplying. The hare's 0.45 gives 0.35 × 0.6 = 0.21,
        // and the Bone Warden's 1.7 gives 0.595; unknown ids get the standard 0.35.
        return d == null ? StandardBodyRadius : StandardBodyRadius * System.Math.Clamp(d.Scale, 0.6f, 2.2f);
    }

    /// <summary>Spawn and configure an entity of a registered archetype.</summary>
    public static Entity? Spawn(SimWorld w, string key, Vector3 at, int level = 1, string? name = null)
    {
        // Key lookup ignores case, and an unknown key returns null before anything is added to the
        // world.
        var def = Get(key);
        if (def == null) return null;
        // A caller's name wins over DisplayName, and Configure keeps it because it is non-empty.
        // An empty string passes the ?? unchanged, so Configure then replaces it with DisplayName.
        var e = w.Spawn(def.Kind, at, def.Faction, name ?? def.DisplayName);
        // Level defaults to 1 and is clamped inside ApplyLevel.
        Configure(e, def, level);
        return e;
    }
}
