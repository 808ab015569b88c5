/*
 * Builds a static catalogue of ability definitions keyed by ushort id, plus fixed six-id kits
 * handed out per vocation. The static constructor registers every entry through Add, some directly
 * and some through four helper methods. It runs before Get, All, KitFor or a kit array is first
 * used, but reading a const id alone does not trigger it, because C# inlines constants at compile
 * time. Add writes into _defs by Id, Get reads one entry back or null, and All exposes every
 * stored entry. Ids come in blocks per group with unassigned gaps, such as 9 and 16 to 19.
 */
namespace Cross_platform.Sim.Abilities;

using Cross_platform.Sim.Core;
using Cross_platform.Shared.Enums;

public static class AbilityDefs
{
    /// <summary>
    /// No definition is registered under 0, so Get(None) returns null and 0 can never collide with
    /// a real ability.
    /// </summary>
    public const ushort None = 0;
    /// <summary>
    /// Registered with the display name Arrow rather than Attack, and placed first in both
    /// RangerKit and TestKit.
    /// </summary>
    public const ushort Attack = 1;
    public const ushort ArcaneBolt = 2;
    public const ushort EarthWave = 3;
    public const ushort Meteor = 4;
    public const ushort Thunderclap = 5;
    public const ushort Blink = 6;
    public const ushort MonsterClaw = 7;
    public const ushort MonsterBolt = 8;

    /// <summary>
    /// Ids 10 to 15 are WarriorKit in exactly this order.
    /// </summary>
    public const ushort Slash = 10;
    public const ushort Cleave = 11;
    public const ushort ShieldBash = 12;
    public const ushort Leap = 13;
    public const ushort WarCry = 14;
    public const ushort Charge = 15;

    /// <summary>
    /// Ids 20 to 23 fill four of RangerKit's six slots; the other two slots reuse Attack and
    /// EarthWave from the first block.
    /// </summary>
    public const ushort PowerShot = 20;
    public const ushort RainOfArrows = 21;
    public const ushort SnareTrap = 22;
    public const ushort Tumble = 23;

    /// <summary>
    /// Ids 30 to 33 fill MageKit together with Meteor and Blink from the first block, so MageKit's
    /// ids are not in ascending order (30, 31, 32, 4, 33, 6).
    /// </summary>
    public const ushort ArcaneMissile = 30;
    public const ushort Fireball = 31;
    public const ushort FrostNova = 32;
    public const ushort ArcaneBarrier = 33;

    /// <summary>
    /// Ids 40 to 45 are MysticKit in this order, and KitFor hands that kit to Druid.
    /// </summary>
    public const ushort WaterBolt = 40;
    public const ushort MendingWave = 41;
    public const ushort TidalWard = 42;
    public const ushort HealingRain = 43;
    public const ushort Riptide = 44;
    public const ushort FlowingStep = 45;

    /// <summary>
    /// Ids 50 to 64 are registered at the very end of the static constructor, after the four helper
    /// methods. BanditSlash reuses the display name Slash, so Name is not unique and every lookup
    /// has to go by id.
    /// </summary>
    public const ushort BanditSlash = 50;
    public const ushort OrcCleaver = 51;
    public const ushort ShamanStaff = 52;
    public const ushort ShamanHex = 53;
    public const ushort ZombieBite = 54;
    public const ushort BoneArrow = 55;
    public const ushort GhostTouch = 56;
    public const ushort GhostBlink = 57;
    public const ushort VampireClaw = 58;
    public const ushort VampireLeap = 59;
    public const ushort LordClaw = 60;
    public const ushort BloodMeteor = 61;
    public const ushort RaiseDead = 62;
    public const ushort BloodNova = 63;
    public const ushort SkeletonJab = 64;

    /// <summary>
    /// Ids 70 to 79 are registered by AddCryptBosses.
    /// </summary>
    public const ushort WardenCleave = 70;
    public const ushort BoneLeap = 71;
    public const ushort GraveMark = 72;
    public const ushort RaiseBones = 73;
    public const ushort BoneNova = 74;
    public const ushort DeepClaw = 75;
    public const ushort TidalLeap = 76;
    public const ushort Maelstrom = 77;
    public const ushort CallOfTheDeep = 78;
    public const ushort Undertow = 79;

    /// <summary>
    /// Ids 80 to 89 are registered by AddEmberfall.
    /// </summary>
    public const ushort ImpFirebolt = 80;
    public const ushort ImpFlare = 81;
    public const ushort GolemSlam = 82;
    public const ushort DrakeBite = 83;
    public const ushort DrakeFireball = 84;
    public const ushort WarlordCleave = 85;
    public const ushort WarlordLeap = 86;
    public const ushort MagmaMark = 87;
    public const ushort CallWarband = 88;
    public const ushort InfernoNova = 89;
    public const ushort LavaBurn = 99;

    /// <summary>
    /// Ids 100 to 103 are registered by AddCritters.
    /// </summary>
    public const ushort SlimeSlap = 100;
    public const ushort MushnubBash = 101;
    public const ushort BeeSting = 102;
    public const ushort FrogLash = 103;

    /// <summary>
    /// Ids 110 and 111 are registered by AddWeaponAttacks.
    /// </summary>
    public const ushort Stab = 110;
    public const ushort HeavyCleave = 111;

    /// <summary>
    /// How far above and below its centre an area hit reaches, in metres.
    /// </summary>
    public const float AoeHeightBand = 1.5f;

    /// <summary>
    /// Written only through Add, and only from the static constructor and its helpers. Static field
    /// initializers run before the static constructor body, so this dictionary already exists when
    /// the first Add call runs.
    /// </summary>
    private static readonly Dictionary<ushort, AbilityDef> _defs = new();

    /// <summary>
    /// Every kit holds six ids, and callers receive them in the array order written here.
    /// </summary>
    public static readonly ushort[] WarriorKit = { Slash, Cleave, ShieldBash, Leap, WarCry, Charge };
    public static readonly ushort[] RangerKit = { Attack, PowerShot, EarthWave, RainOfArrows, SnareTrap, Tumble };
    public static readonly ushort[] MageKit = { ArcaneMissile, Fireball, FrostNova, Meteor, ArcaneBarrier, Blink };
    public static readonly ushort[] MysticKit = { WaterBolt, MendingWave, TidalWard, HealingRain, Riptide, FlowingStep };
    /// <summary>
    /// Holds exactly ids 1 to 6 in order; ArcaneBolt and Thunderclap appear in no other kit.
    /// </summary>
    public static readonly ushort[] TestKit = { Attack, ArcaneBolt, EarthWave, Meteor, Thunderclap, Blink };
    /// <summary>
    /// Holds the same array instance as RangerKit, not a copy. Static initializers run in textual
    /// order, so this works only because RangerKit is declared above; declared below it, RangerKit
    /// would still be null at this point.
    /// </summary>
    public static readonly ushort[] PlayerKit = RangerKit;

    /// <summary>
    /// Registration happens in source order: the player entries come first, then the four helpers,
    /// then ids 50 to 64. Each Add overwrites by Id, so this order matters only if two entries
    /// share an Id, and none of the current ids repeat.
    /// </summary>
    static AbilityDefs()
    {
        // Tracking projectiles here take two numbers after the kind, while Linear and GroundWave
        // ones take three.
        Add(new AbilityDef
        {
            Id = Attack, Name = "Arrow", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.15f, Backswing = 0.2f, Cooldown = 0.9f, Range = 9f, Damage = 12f,
            Projectile = new ProjectileDef(ProjectileKind.Tracking, 20f, 0.15f),
        });
        // In every Linear projectile in this class, the last positional number equals the
        // ability's Range (16 and 16 here). Add never compares the two, so a Range edit has to be
        // repeated in the projectile by hand.
        Add(new AbilityDef
        {
            Id = ArcaneBolt, Name = "Arcane Bolt", Targeting = Targeting.Skillshot,
            CastPoint = 0.2f, Backswing = 0.2f, Cooldown = 3f, ManaCost = 15f, Range = 16f, Damage = 30f,
            Projectile = new ProjectileDef(ProjectileKind.Linear, 24f, 0.3f, 16f),
        });
        // The GroundWave projectile repeats the ability's Radius 0.9 as its third argument and its
        // Range 14 as its fourth.
        Add(new AbilityDef
        {
            Id = EarthWave, Name = "Earth Wave", Targeting = Targeting.Skillshot,
            CastPoint = 0.25f, Backswing = 0.3f, Cooldown = 6f, ManaCost = 25f, Range = 14f, Radius = 0.9f,
            Damage = 25f, SlowFactor = 0.6f, SlowDuration = 1.5f,
            Projectile = new ProjectileDef(ProjectileKind.GroundWave, 11f, 0.9f, 14f),
        });
        // Every DelayedBlast projectile here passes 0 as its first number and repeats the
        // ability's Radius as its second, 3 and 3 for Meteor. Each such entry also sets Delay on
        // the ability itself.
        Add(new AbilityDef
        {
            Id = Meteor, Name = "Meteor", Targeting = Targeting.Point,
            CastPoint = 0.35f, Backswing = 0.3f, Cooldown = 10f, ManaCost = 40f, Range = 12f,
            Radius = 3f, Delay = 0.8f, Damage = 50f,
            Projectile = new ProjectileDef(ProjectileKind.DelayedBlast, 0f, 3f),
        });
        // Self-targeted area entries like this one set Radius but no Range and no Projectile.
        Add(new AbilityDef
        {
            Id = Thunderclap, Name = "Thunderclap", Targeting = Targeting.Self,
            CastPoint = 0.15f, Backswing = 0.3f, Cooldown = 8f, ManaCost = 30f, Radius = 4f,
            Damage = 30f, SlowFactor = 0.7f, SlowDuration = 1f,
        });
        // Disjoints is set on every blink and dash entry (Blink, Charge, Tumble, FlowingStep,
        // GhostBlink) and on no leap entry.
        Add(new AbilityDef
        {
            Id = Blink, Name = "Blink", Targeting = Targeting.Point, Effect = AbilityEffect.Blink,
            CastPoint = 0f, Backswing = 0f, Cooldown = 8f, ManaCost = 20f, Range = 8f, Disjoints = true,
        });
        // Every IsAttack entry without a Projectile uses Range 1.
        Add(new AbilityDef
        {
            Id = MonsterClaw, Name = "Claw", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.5f, Backswing = 0.4f, Cooldown = 1.6f, Range = 1f, Damage = 10f,
        });
        Add(new AbilityDef
        {
            Id = MonsterBolt, Name = "Spit", Targeting = Targeting.Skillshot,
            CastPoint = 0.6f, Backswing = 0.3f, Cooldown = 2.5f, Range = 14f, Damage = 14f,
            Projectile = new ProjectileDef(ProjectileKind.Linear, 13f, 0.3f, 14f),
        });

        Add(new AbilityDef
        {
            Id = Slash, Name = "Slash", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.15f, Backswing = 0.2f, Cooldown = 1.0f, Range = 1f, Damage = 18f,
        });
        // The only entry in the catalogue that sets ConeAngle.
        Add(new AbilityDef
        {
            Id = Cleave, Name = "Cleave", Targeting = Targeting.Self,
            CastPoint = 0.2f, Backswing = 0.3f, Cooldown = 5f, ManaCost = 15f, Radius = 3.2f, ConeAngle = 110f, Damage = 35f,
        });
        // Targets a unit like the melee attacks but is not marked IsAttack. Its Range is 1.8 and
        // its stun comes from OnHit.
        Add(new AbilityDef
        {
            Id = ShieldBash, Name = "Shield Bash", Targeting = Targeting.Unit,
            CastPoint = 0.2f, Backswing = 0.3f, Cooldown = 9f, ManaCost = 20f, Range = 1.8f, Damage = 15f,
            OnHit = new[] { new StatusApp(StatusType.Stun, 1.2f) },
        });
        // Each Leap entry sets Range, Radius, TravelTime and MaxRise together, and MaxRise is 3 in
        // all five of them.
        Add(new AbilityDef
        {
            Id = Leap, Name = "Leap", Targeting = Targeting.Point, Effect = AbilityEffect.Leap,
            CastPoint = 0f, Backswing = 0.2f, Cooldown = 12f, ManaCost = 25f,
            Range = 6f, Radius = 2.5f, TravelTime = 0.4f, MaxRise = 3f, Damage = 30f,
            OnHit = new[] { new StatusApp(StatusType.Slow, 1.5f, 0.6f) },
        });
        // Sets both OnSelf and OnHit with no Damage. Only ArcaneBarrier and FlowingStep use OnSelf
        // besides this entry.
        Add(new AbilityDef
        {
            Id = WarCry, Name = "War Cry", Targeting = Targeting.Self,
            CastPoint = 0.15f, Backswing = 0.25f, Cooldown = 18f, ManaCost = 20f, Radius = 5f,
            OnSelf = new[] { new StatusApp(StatusType.DamageReduction, 4f, 0.3f) },
            OnHit = new[] { new StatusApp(StatusType.Slow, 2.5f, 0.65f) },
        });
        // The only Dash aimed as a Skillshot, and the only entry that sets DashMinRange or
        // StopOnHostile. Its DashSpeed is 22, against 18 for Tumble and 16 for FlowingStep.
        Add(new AbilityDef
        {
            Id = Charge, Name = "Charge", Targeting = Targeting.Skillshot, Effect = AbilityEffect.Dash,
            CastPoint = 0f, Backswing = 0f, Cooldown = 10f, ManaCost = 20f,
            Range = 7f, DashMinRange = 2f, DashSpeed = 22f, StopOnHostile = true, Disjoints = true,
            Damage = 20f, OnHit = new[] { new StatusApp(StatusType.Stun, 0.8f) },
        });

        // The projectile's MaxHits is 3.
        Add(new AbilityDef
        {
            Id = PowerShot, Name = "Power Shot", Targeting = Targeting.Skillshot,
            CastPoint = 0f, Backswing = 0.25f, Cooldown = 7f, ManaCost = 25f, Range = 20f, Damage = 40f,
            Projectile = new ProjectileDef(ProjectileKind.Linear, 30f, 0.35f, 20f, MaxHits: 3),
        });
        // Slows through SlowFactor and SlowDuration rather than an OnHit Slow status. Both forms
        // appear in this class, so a search for slows must cover both.
        Add(new AbilityDef
        {
            Id = RainOfArrows, Name = "Rain of Arrows", Targeting = Targeting.Point,
            CastPoint = 0.3f, Backswing = 0.3f, Cooldown = 10f, ManaCost = 35f, Range = 12f, Radius = 3f,
            Delay = 0.9f, Damage = 35f, SlowFactor = 0.7f, SlowDuration = 1.5f,
            Projectile = new ProjectileDef(ProjectileKind.DelayedBlast, 0f, 3f),
        });
        // Combines Damage with an OnHit Root on a DelayedBlast, so both come from the same radius
        // 1.8 blast entry.
        Add(new AbilityDef
        {
            Id = SnareTrap, Name = "Snare Trap", Targeting = Targeting.Point,
            CastPoint = 0.25f, Backswing = 0.25f, Cooldown = 14f, ManaCost = 25f, Range = 9f, Radius = 1.8f,
            Delay = 1f, Damage = 15f, OnHit = new[] { new StatusApp(StatusType.Root, 2f) },
            Projectile = new ProjectileDef(ProjectileKind.DelayedBlast, 0f, 1.8f),
        });
        // Like FlowingStep, this is a Dash with Self targeting and no DashMinRange.
        Add(new AbilityDef
        {
            Id = Tumble, Name = "Tumble", Targeting = Targeting.Self, Effect = AbilityEffect.Dash,
            CastPoint = 0f, Backswing = 0f, Cooldown = 6f, ManaCost = 15f,
            Range = 4f, DashSpeed = 18f, Disjoints = true,
        });

        // Tracking projectiles appear only on IsAttack Unit entries: Attack, ArcaneMissile and
        // WaterBolt.
        Add(new AbilityDef
        {
            Id = ArcaneMissile, Name = "Arcane Missile", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.2f, Backswing = 0.2f, Cooldown = 1.3f, Range = 8f, Damage = 19f,
            Projectile = new ProjectileDef(ProjectileKind.Tracking, 14f, 0.2f),
        });
        // Radius and ExplodeRadius are both 2.5 and should be kept equal.
        Add(new AbilityDef
        {
            Id = Fireball, Name = "Fireball", Targeting = Targeting.Skillshot,
            CastPoint = 0.35f, Backswing = 0.25f, Cooldown = 6f, ManaCost = 30f, Range = 15f, Radius = 2.5f, Damage = 45f,
            Projectile = new ProjectileDef(ProjectileKind.Linear, 18f, 0.4f, 15f, ExplodeRadius: 2.5f),
        });
        Add(new AbilityDef
        {
            Id = FrostNova, Name = "Frost Nova", Targeting = Targeting.Self,
            CastPoint = 0.2f, Backswing = 0.3f, Cooldown = 12f, ManaCost = 35f, Radius = 4.5f, Damage = 20f,
            OnHit = new[] { new StatusApp(StatusType.Root, 1.5f) },
        });
        // Puts the same StatusType.Shield on the caster through OnSelf here, while TidalWard puts
        // it on a friendly unit through OnHit.
        Add(new AbilityDef
        {
            Id = ArcaneBarrier, Name = "Arcane Barrier", Targeting = Targeting.Self,
            CastPoint = 0.1f, Backswing = 0.2f, Cooldown = 18f, ManaCost = 40f,
            OnSelf = new[] { new StatusApp(StatusType.Shield, 5f, 90f) },
        });

        Add(new AbilityDef
        {
            Id = WaterBolt, Name = "Water Bolt", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.2f, Backswing = 0.2f, Cooldown = 1.4f, Range = 8f, Damage = 16f,
            Projectile = new ProjectileDef(ProjectileKind.Tracking, 13f, 0.2f),
        });
        // One of only three entries that set Filter, all three to Friendly. It heals and has no
        // Damage.
        Add(new AbilityDef
        {
            Id = MendingWave, Name = "Mending Wave", Targeting = Targeting.Unit, Filter = TargetFilter.Friendly,
            CastPoint = 0.45f, Backswing = 0.2f, Cooldown = 3f, ManaCost = 30f, Range = 12f, Heal = 90f,
        });
        // The only entry that sets Cleanse.
        Add(new AbilityDef
        {
            Id = TidalWard, Name = "Tidal Ward", Targeting = Targeting.Unit, Filter = TargetFilter.Friendly,
            CastPoint = 0.1f, Backswing = 0.2f, Cooldown = 10f, ManaCost = 35f, Range = 12f, Cleanse = true,
            OnHit = new[] { new StatusApp(StatusType.Shield, 5f, 80f) },
        });
        // The only DelayedBlast that carries Heal instead of Damage.
        Add(new AbilityDef
        {
            Id = HealingRain, Name = "Healing Rain", Targeting = Targeting.Point, Filter = TargetFilter.Friendly,
            CastPoint = 0.3f, Backswing = 0.3f, Cooldown = 12f, ManaCost = 45f, Range = 12f, Radius = 4f,
            Delay = 0.6f, Heal = 60f,
            Projectile = new ProjectileDef(ProjectileKind.DelayedBlast, 0f, 4f),
        });
        Add(new AbilityDef
        {
            Id = Riptide, Name = "Riptide", Targeting = Targeting.Skillshot,
            CastPoint = 0.15f, Backswing = 0.25f, Cooldown = 7f, ManaCost = 25f, Range = 16f,
            Damage = 35f, SlowFactor = 0.6f, SlowDuration = 2f,
            Projectile = new ProjectileDef(ProjectileKind.Linear, 22f, 0.4f, 16f),
        });
        // Pairs a Dash with an OnSelf Haste, so one cast both moves the caster and puts a status
        // on it.
        Add(new AbilityDef
        {
            Id = FlowingStep, Name = "Flowing Step", Targeting = Targeting.Self, Effect = AbilityEffect.Dash,
            CastPoint = 0f, Backswing = 0f, Cooldown = 8f, ManaCost = 15f,
            Range = 5f, DashSpeed = 16f, Disjoints = true,
            OnSelf = new[] { new StatusApp(StatusType.Haste, 2f, 1.3f) },
        });

        // These four helper calls place ids 70 to 111 between the player entries above and the
        // monster entries below.
        AddEmberfall();

        AddCryptBosses();

        AddCritters();

        AddWeaponAttacks();

        Add(new AbilityDef
        {
            Id = BanditSlash, Name = "Slash", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.35f, Backswing = 0.35f, Cooldown = 1.2f, Range = 1f, Damage = 9f,
        });
        Add(new AbilityDef
        {
            Id = OrcCleaver, Name = "Cleaver", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.6f, Backswing = 0.45f, Cooldown = 2f, Range = 1f, Damage = 20f,
        });
        // IsAttack is not tied to Unit targeting: this entry, GhostTouch and ImpFirebolt are
        // Skillshot attacks with Linear projectiles.
        Add(new AbilityDef
        {
            Id = ShamanStaff, Name = "Spirit Bolt", Targeting = Targeting.Skillshot, IsAttack = true,
            CastPoint = 0.5f, Backswing = 0.4f, Cooldown = 1.8f, Range = 9f, Damage = 10f,
            Projectile = new ProjectileDef(ProjectileKind.Linear, 13f, 0.25f, 9f),
        });
        // Among ids 50 and above, only ShamanHex and ImpFlare set a ManaCost, both 20.
        Add(new AbilityDef
        {
            Id = ShamanHex, Name = "Hex Bolt", Targeting = Targeting.Skillshot,
            CastPoint = 0.7f, Backswing = 0.3f, Cooldown = 6f, ManaCost = 20f, Range = 13f,
            Damage = 16f, SlowFactor = 0.5f, SlowDuration = 2f,
            Projectile = new ProjectileDef(ProjectileKind.Linear, 12f, 0.35f, 13f),
        });
        Add(new AbilityDef
        {
            Id = ZombieBite, Name = "Bite", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.6f, Backswing = 0.45f, Cooldown = 1.8f, Range = 1f, Damage = 13f,
            OnHit = new[] { new StatusApp(StatusType.Slow, 1f, 0.8f) },
        });
        Add(new AbilityDef
        {
            Id = BoneArrow, Name = "Bone Arrow", Targeting = Targeting.Skillshot,
            CastPoint = 0.55f, Backswing = 0.3f, Cooldown = 1.9f, Range = 15f, Damage = 15f,
            Projectile = new ProjectileDef(ProjectileKind.Linear, 20f, 0.25f, 15f),
        });
        Add(new AbilityDef
        {
            Id = SkeletonJab, Name = "Jab", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.4f, Backswing = 0.35f, Cooldown = 1.4f, Range = 1f, Damage = 7f,
        });
        Add(new AbilityDef
        {
            Id = GhostTouch, Name = "Chilling Touch", Targeting = Targeting.Skillshot, IsAttack = true,
            CastPoint = 0.45f, Backswing = 0.35f, Cooldown = 1.6f, Range = 8f, Damage = 13f,
            OnHit = new[] { new StatusApp(StatusType.Slow, 1f, 0.75f) },
            Projectile = new ProjectileDef(ProjectileKind.Linear, 12f, 0.25f, 8f),
        });
        // Leaves Backswing and ManaCost unset, so both take whatever AbilityDef initializes them
        // to.
        Add(new AbilityDef
        {
            Id = GhostBlink, Name = "Fade", Targeting = Targeting.Point, Effect = AbilityEffect.Blink,
            CastPoint = 0f, Cooldown = 20f, Range = 5f, Disjoints = true,
        });
        // One of three Lifesteal entries, at 0.5 here, 0.3 on LordClaw and 0.2 on DeepClaw.
        Add(new AbilityDef
        {
            Id = VampireClaw, Name = "Draining Claw", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.4f, Backswing = 0.35f, Cooldown = 1.4f, Range = 1f, Damage = 18f, Lifesteal = 0.5f,
        });
        // Unlike Leap and TidalLeap, this leap has no OnHit status.
        Add(new AbilityDef
        {
            Id = VampireLeap, Name = "Bat Leap", Targeting = Targeting.Point, Effect = AbilityEffect.Leap,
            CastPoint = 0.35f, Backswing = 0.2f, Cooldown = 9f,
            Range = 8f, Radius = 2.2f, TravelTime = 0.5f, MaxRise = 3f, Damage = 22f,
        });
        Add(new AbilityDef
        {
            Id = LordClaw, Name = "Crimson Rend", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.5f, Backswing = 0.4f, Cooldown = 1.6f, Range = 1f, Damage = 38f, Lifesteal = 0.3f,
        });
        Add(new AbilityDef
        {
            Id = BloodMeteor, Name = "Blood Meteor", Targeting = Targeting.Point,
            CastPoint = 0.9f, Backswing = 0.4f, Cooldown = 7f, Range = 16f, Radius = 3.5f,
            Delay = 1.2f, Damage = 70f,
            Projectile = new ProjectileDef(ProjectileKind.DelayedBlast, 0f, 3.5f),
        });
        // SummonKind is a plain string, so a misspelt kind is not caught at compile time.
        // RaiseDead and CallOfTheDeep both ask for zombie with count 3.
        Add(new AbilityDef
        {
            Id = RaiseDead, Name = "Raise Dead", Targeting = Targeting.Self, Effect = AbilityEffect.Summon,
            CastPoint = 1.2f, Backswing = 0.5f, Cooldown = 20f,
            SummonKind = "zombie", SummonCount = 3,
        });
        Add(new AbilityDef
        {
            Id = BloodNova, Name = "Blood Nova", Targeting = Targeting.Self,
            CastPoint = 1f, Backswing = 0.4f, Cooldown = 10f, Radius = 4.5f, Damage = 55f,
            OnHit = new[] { new StatusApp(StatusType.Slow, 2f, 0.6f) },
        });
    }

    /// <summary>
    /// Registers two melee attacks with Range 1. Damage over Cooldown works out to about 16.9 for
    /// Stab (11 / 0.65) and 19.3 for Heavy Swing (28 / 1.45).
    /// </summary>
    private static void AddWeaponAttacks()
    {
        Add(new AbilityDef
        {
            Id = Stab, Name = "Stab", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.1f, Backswing = 0.15f, Cooldown = 0.65f, Range = 1f, Damage = 11f,
        });
        Add(new AbilityDef
        {
            Id = HeavyCleave, Name = "Heavy Swing", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.25f, Backswing = 0.3f, Cooldown = 1.45f, Range = 1f, Damage = 28f,
        });
    }

    /// <summary>
    /// Registers four Range 1 unit attacks; only BeeSting adds an OnHit status.
    /// </summary>
    private static void AddCritters()
    {
        Add(new AbilityDef
        {
            Id = SlimeSlap, Name = "Slap", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.4f, Backswing = 0.4f, Cooldown = 1.5f, Range = 1f, Damage = 6f,
        });
        Add(new AbilityDef
        {
            Id = MushnubBash, Name = "Cap Bash", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.45f, Backswing = 0.4f, Cooldown = 1.6f, Range = 1f, Damage = 13f,
        });
        Add(new AbilityDef
        {
            Id = BeeSting, Name = "Sting", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.3f, Backswing = 0.3f, Cooldown = 1.3f, Range = 1f, Damage = 10f,
            OnHit = new[] { new StatusApp(StatusType.Slow, 1.5f, 0.8f) },
        });
        Add(new AbilityDef
        {
            Id = FrogLash, Name = "Tongue Lash", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.35f, Backswing = 0.35f, Cooldown = 1.4f, Range = 1f, Damage = 9f,
        });
    }

    /// <summary>
    /// Registers two matching sets of five: a claw attack, a leap, a delayed blast, a summon and a
    /// Self area. The first set is ids 70 to 74 and the second is 75 to 79.
    /// </summary>
    private static void AddCryptBosses()
    {
        Add(new AbilityDef
        {
            Id = WardenCleave, Name = "Bone Cleave", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.55f, Backswing = 0.35f, Cooldown = 2f, Range = 1f, Damage = 28f,
        });
        Add(new AbilityDef
        {
            Id = BoneLeap, Name = "Bone Leap", Targeting = Targeting.Point, Effect = AbilityEffect.Leap,
            CastPoint = 0.4f, Backswing = 0.25f, Cooldown = 10f,
            Range = 9f, Radius = 2.6f, TravelTime = 0.55f, MaxRise = 3f, Damage = 26f,
        });
        Add(new AbilityDef
        {
            Id = GraveMark, Name = "Grave Mark", Targeting = Targeting.Point,
            CastPoint = 0.8f, Backswing = 0.3f, Cooldown = 6f, Range = 18f, Radius = 3f,
            Delay = 1.3f, Damage = 60f,
            Projectile = new ProjectileDef(ProjectileKind.DelayedBlast, 0f, 3f),
        });
        Add(new AbilityDef
        {
            Id = RaiseBones, Name = "Raise Bones", Targeting = Targeting.Self, Effect = AbilityEffect.Summon,
            CastPoint = 1.2f, Backswing = 0.5f, Cooldown = 22f,
            SummonKind = "skeleton_archer", SummonCount = 2,
        });
        Add(new AbilityDef
        {
            Id = BoneNova, Name = "Bone Nova", Targeting = Targeting.Self,
            CastPoint = 0.9f, Backswing = 0.4f, Cooldown = 9f, Radius = 5f, Damage = 32f,
            OnHit = new[] { new StatusApp(StatusType.Slow, 2f, 0.6f) },
        });
        Add(new AbilityDef
        {
            Id = DeepClaw, Name = "Deep Claw", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.5f, Backswing = 0.4f, Cooldown = 1.7f, Range = 1f, Damage = 42f, Lifesteal = 0.2f,
        });
        Add(new AbilityDef
        {
            Id = TidalLeap, Name = "Tidal Leap", Targeting = Targeting.Point, Effect = AbilityEffect.Leap,
            CastPoint = 0.4f, Backswing = 0.25f, Cooldown = 11f,
            Range = 10f, Radius = 3f, TravelTime = 0.6f, MaxRise = 3f, Damage = 30f,
            OnHit = new[] { new StatusApp(StatusType.Root, 1f) },
        });
        Add(new AbilityDef
        {
            Id = Maelstrom, Name = "Maelstrom", Targeting = Targeting.Point,
            CastPoint = 0.8f, Backswing = 0.3f, Cooldown = 6f, Range = 20f, Radius = 4f,
            Delay = 1.1f, Damage = 75f, SlowFactor = 0.6f, SlowDuration = 2f,
            Projectile = new ProjectileDef(ProjectileKind.DelayedBlast, 0f, 4f),
        });
        Add(new AbilityDef
        {
            Id = CallOfTheDeep, Name = "Call of the Deep", Targeting = Targeting.Self, Effect = AbilityEffect.Summon,
            CastPoint = 1.2f, Backswing = 0.5f, Cooldown = 20f,
            SummonKind = "zombie", SummonCount = 3,
        });
        Add(new AbilityDef
        {
            Id = Undertow, Name = "Undertow", Targeting = Targeting.Self,
            CastPoint = 1f, Backswing = 0.4f, Cooldown = 10f, Radius = 6f, Damage = 45f,
            OnHit = new[] { new StatusApp(StatusType.Root, 1.2f) },
        });
    }
    /// <summary>
    /// Ids 85 to 89 follow the same five-part set as AddCryptBosses. ImpFlare and DrakeFireball
    /// pass ExplodeRadius to ProjectileDef like Fireball does, but unlike Fireball they set no
    /// Radius on the ability.
    /// </summary>
    private static void AddEmberfall()
    {
        Add(new AbilityDef
        {
            Id = ImpFirebolt, Name = "Firebolt", Targeting = Targeting.Skillshot, IsAttack = true,
            CastPoint = 0.45f, Backswing = 0.3f, Cooldown = 1.6f, Range = 10f, Damage = 18f,
            Projectile = new ProjectileDef(ProjectileKind.Linear, 15f, 0.25f, 10f),
        });
        Add(new AbilityDef
        {
            Id = ImpFlare, Name = "Ember Flare", Targeting = Targeting.Skillshot,
            CastPoint = 0.65f, Backswing = 0.3f, Cooldown = 7f, ManaCost = 20f, Range = 12f, Damage = 24f,
            Projectile = new ProjectileDef(ProjectileKind.Linear, 12f, 0.35f, 12f, ExplodeRadius: 2f),
        });
        // The only melee attack that slows through SlowFactor and SlowDuration; ZombieBite and
        // BeeSting slow through OnHit instead.
        Add(new AbilityDef
        {
            Id = GolemSlam, Name = "Magma Slam", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.75f, Backswing = 0.5f, Cooldown = 2.3f, Range = 1f, Damage = 32f,
            SlowFactor = 0.6f, SlowDuration = 1.5f,
        });
        Add(new AbilityDef
        {
            Id = DrakeBite, Name = "Drake Bite", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.45f, Backswing = 0.35f, Cooldown = 1.5f, Range = 1f, Damage = 22f,
        });
        Add(new AbilityDef
        {
            Id = DrakeFireball, Name = "Drake Fireball", Targeting = Targeting.Skillshot,
            CastPoint = 0.6f, Backswing = 0.35f, Cooldown = 2.4f, Range = 14f, Damage = 26f,
            Projectile = new ProjectileDef(ProjectileKind.Linear, 14f, 0.4f, 14f, ExplodeRadius: 2.5f),
        });
        Add(new AbilityDef
        {
            Id = WarlordCleave, Name = "Warlord's Cleave", Targeting = Targeting.Unit, IsAttack = true,
            CastPoint = 0.55f, Backswing = 0.4f, Cooldown = 1.8f, Range = 1f, Damage = 40f,
        });
        Add(new AbilityDef
        {
            Id = WarlordLeap, Name = "Burning Leap", Targeting = Targeting.Point, Effect = AbilityEffect.Leap,
            CastPoint = 0.4f, Backswing = 0.25f, Cooldown = 10f,
            Range = 10f, Radius = 3f, TravelTime = 0.6f, MaxRise = 3f, Damage = 30f,
        });
        Add(new AbilityDef
        {
            Id = MagmaMark, Name = "Magma Mark", Targeting = Targeting.Point,
            CastPoint = 0.8f, Backswing = 0.3f, Cooldown = 6f, Range = 18f, Radius = 3.5f,
            Delay = 1.2f, Damage = 65f,
            Projectile = new ProjectileDef(ProjectileKind.DelayedBlast, 0f, 3.5f),
        });
        Add(new AbilityDef
        {
            Id = CallWarband, Name = "Call the Warband", Targeting = Targeting.Self, Effect = AbilityEffect.Summon,
            CastPoint = 1.2f, Backswing = 0.5f, Cooldown = 22f,
            SummonKind = "orc_warrior", SummonCount = 2,
        });
        Add(new AbilityDef
        {
            Id = InfernoNova, Name = "Inferno Nova", Targeting = Targeting.Self,
            CastPoint = 1f, Backswing = 0.4f, Cooldown = 10f, Radius = 5.5f, Damage = 45f,
            OnHit = new[] { new StatusApp(StatusType.Slow, 2f, 0.6f) },
        });
    }
    /// <summary>
    /// Uses the indexer rather than Dictionary.Add, so a repeated Id silently replaces the earlier
    /// definition instead of throwing ArgumentException.
    /// </summary>
    private static void Add(AbilityDef d) => _defs[d.Id] = d;

    /// <summary>
    /// Returns null for any id with no registered definition, None included, so every caller has to
    /// handle null.
    /// </summary>
    public static AbilityDef? Get(ushort id) => _defs.TryGetValue(id, out var d) ? d : null;

    /// <summary>
    /// Returns the dictionary's live Values collection. Dictionary does not guarantee an
    /// enumeration order, so callers cannot rely on the order of registration.
    /// </summary>
    public static IEnumerable<AbilityDef> All => _defs.Values;

    /// <summary>
    /// Warrior and Paladin share WarriorKit. The discard arm sends every other value, including
    /// undefined casts of VocationId, to RangerKit. The caller gets the shared static array, not a
    /// copy.
    /// </summary>
    public static ushort[] KitFor(VocationId v) => v switch
    {
        VocationId.Warrior => WarriorKit,
        VocationId.Paladin => WarriorKit,
        VocationId.Mage => MageKit,
        VocationId.Druid => MysticKit,
        _ => RangerKit,
    };
}
