using System.Numerics;
using Cross_platform.Sim.Movement;

namespace Cross_platform.Sim.Core;

/// All the small bookkeeping the simulation keeps for one creature: identity,
/// teams, lifecycle, potions, status timers, equipment, quests, abilities.
public sealed class Entity
{
    /// <summary>
    /// Abilities and CooldownReadyTick are both sized by this, so slot indexes 0..5 mean the same
    /// in both arrays.
    /// </summary>
    public const int SlotCount = 6;

    public uint Id;
    public EntityKind Kind;
    public ushort Archetype;          // rendering/content key only
    public byte Appearance;
    public bool IsBoss;

    // --- Faction / PvP / bounty ---------------------------------------------
    public Faction Faction;
    public uint PartyId;
    public bool PvpFlag;              // PvP toggle: arenas always PvP
    /// <summary>
    /// The entity counts as an aggressor while the current tick is below this value.
    /// </summary>
    public int AggressorUntilTick;
    public int PvpKills;
    public int PvpDeaths;
    public int Bounty;

    // --- Transform ------------------------------------------------------------
    public Vector3 Position => Mover.Position;
    /// <summary>
    /// Position is read through Mover, so moving an entity means writing Mover.Position; there is
    /// no separate transform field.
    /// </summary>
    public MoverState Mover;          // the whole movement primitive
    public DashState Dash;
    public float Yaw;

    // --- Lifecycle ------------------------------------------------------------
    public bool Alive => !Dead;
    public bool Dead;
    public int RespawnTick;
    public RespawnMode RespawnMode;
    public Vector3 HomePosition;
    public float HomeYaw;
    /// <summary>
    /// While this is set, the AI brain steers home and picks no target; it is cleared by
    /// FinishEvade.
    /// </summary>
    public bool Evading;              // walking back home

    // --- Progression / economy ---------------------------------------
    public int Xp;
    public int Gold;
    public int HealthPotions;
    public int ManaPotions;
    public int PotionReadyTick;

    // --- Ownership (summoned creatures) ---
    /// Nonzero marks a summoned creature: the id of the entity that summoned it.
    public uint SummonerId;

    // --- Status timers --------------------------------------------------------
    public bool Has(StatusType s, int tick) => tick < StatusUntil[(int)s];
    /// <summary>
    /// An expired status reads as 0 even if a stale value is still stored, so callers never see
    /// leftover strength.
    /// </summary>
    public float StatusOf(StatusType s, int tick) => tick < StatusUntil[(int)s] ? StatusValue[(int)s] : 0f;

    // --- Stats / bars -----------------------------------------------------------
    public string Name = "";
    public float SpeedScale = 1f;
    public float Hp = 100f, MaxHp = 100f;
    public float Mana = 100f, MaxMana = 100f;
    public float HpRegen = 1f, ManaRegen = 3f;
    public int Level = 1;
    public float DamageMult = 1f;
    public float BodyRadius = 0.35f;
    /// <summary>
    /// Brains treat the last element as the most recent attacker, so the order entries are added in
    /// matters.
    /// </summary>
    public readonly List<DamageCredit> Contributors = new();

    // --- Inventory -------------------------------------
    public readonly List<ItemStack> Inventory = new();

    // --- Equipment ---------------------------------------
    // Fixed typed slots; index == int value of a content-side equip-slot enum.
    // ItemId 0 = empty.
    public const int EquipmentSlotCount = 8;
    /// <summary>
    /// An ItemId of 0 in any slot means the slot is empty.
    /// </summary>
    public readonly ushort[] Equipment = new ushort[EquipmentSlotCount];

    // ---------------------------------------------
    public float EquipArmor;          // flat damage mitigation
    public float EquipAttackDamage;   // flat bonus on top of the attack ability's damage
    public float EquipMoveSpeedBonus; // additive fraction (0.25 = +25% move speed)
    public float EquipCritChance;     // 0..1
    public float EquipMaxHpBonus;     // additive flat to MaxHp
    public float EquipMaxManaBonus;   // additive flat to MaxMana
    public float EquipHpRegenBonus;   // flat added to HpRegen
    public float EquipManaRegenBonus; // flat added to ManaRegen

    // --- Passives ---
    public const int PassiveStatCount = 4;
    /// Unspent passive points.
    public int PassivePoints;
    /// <summary>
    /// Has one entry per passive stat, indexed 0..PassiveStatCount-1.
    /// </summary>
    public readonly int[] PassiveAllocation = new int[PassiveStatCount];
    public float PassiveMaxHpBonus;
    public float PassiveMaxManaBonus;
    public float PassiveAttackDamageBonus; // flat, beside EquipAttackDamage
    public float PassiveArmorBonus;       // flat, on top of EquipArmor

    // --- Quests ---
    public readonly List<ActiveQuest> ActiveQuests = new();
    public readonly List<string> CompletedQuestIds = new();

    // --- Ability state -----------------------------------------------
    public ushort[] Abilities = new ushort[SlotCount];   // 0 = empty slot
    public int[] CooldownReadyTick = new int[SlotCount];
    /// <summary>
    /// Both arrays have one entry per StatusType value. A status is active while the tick is below
    /// its StatusUntil entry, and Statuses.Permanent never expires.
    /// </summary>
    public readonly int[] StatusUntil = new int[Statuses.Count];
    public readonly float[] StatusValue = new float[Statuses.Count];
    public ActionState Action;
    public uint AttackTarget;
    public InputCmd Input;

    // --- Control: server brain sets Input, client ignores it -----------
    public IBrain? Brain;
    /// <summary>
    /// A brain writes Input only for entities it controls; a nonzero connection means a human
    /// supplies it.
    /// </summary>
    public int OwnerConnection;       // 0 = AI, nonzero = a human's connection
}
