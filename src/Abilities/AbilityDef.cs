using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.Abilities;

/// <summary>
/// Value defaults to 0 for statuses described by Type and Duration alone.
/// </summary>
public readonly record struct StatusApp(StatusType Type, float Duration, float Value = 0f);

public sealed record AbilityDef
{
    public ushort Id { get; init; }
    public string Name { get; init; } = "";
    public Targeting Targeting { get; init; }
    public TargetFilter Filter { get; init; }
    public AbilityEffect Effect { get; init; }

    // A weapon hit, not a spell.
    public bool IsAttack { get; init; }

    // Derived from payload, not stored. An ability that heals or fires a projectile is a spell
    // at any range; a targeted one within melee distance of the caster is melee.
    public bool IsMelee => Targeting == Targeting.Unit && Projectile == null && Range <= 3.5f && Heal <= 0f;
    public float CastPoint { get; init; }
    public float Backswing { get; init; }
    public float Cooldown { get; init; }
    public float ManaCost { get; init; }
    /// <summary>
    /// Range also feeds IsMelee: at 3.5 or less, with Unit targeting, no projectile and no heal,
    /// the ability counts as melee.
    /// </summary>
    public float Range { get; init; } // cast range
    public float Radius { get; init; }      // area of effect around the impact point
    public float ConeAngle { get; init; }   // > 0 = cone facing target
    public float Delay { get; init; }
    public float Damage { get; init; }
    /// <summary>
    /// 1 leaves speed unchanged, so abilities that set no slow apply none.
    /// </summary>
    public float SlowFactor { get; init; } = 1f;
    public float SlowDuration { get; init; }
    /// <summary>
    /// Defaults to an empty array, not null, so callers can iterate without a null check; record
    /// equality compares these arrays by reference.
    /// </summary>
    public StatusApp[] OnHit { get; init; } = System.Array.Empty<StatusApp>();
    public StatusApp[] OnSelf { get; init; } = System.Array.Empty<StatusApp>();
    public float Lifesteal { get; init; }
    public float Heal { get; init; }
    public bool Cleanse { get; init; }
    public bool Disjoints { get; init; }
    public float DashSpeed { get; init; }
    public float DashMinRange { get; init; }
    public bool StopOnHostile { get; init; }
    public float TravelTime { get; init; }
    public float MaxRise { get; init; } = 3f;
    public string SummonKind { get; init; } = "";
    public int SummonCount { get; init; }
    public ProjectileDef Projectile { get; init; }

    // Derived tick counts are views over the canonical second fields; none are stored.
    public int CastPointTicks => SimConfig.Ticks(CastPoint);
    /// <summary>
    /// Recomputed from seconds on every read, so ticks always follow the current second value.
    /// </summary>
    public int BackswingTicks => SimConfig.Ticks(Backswing);
    public int CooldownTicks => SimConfig.Ticks(Cooldown);

    /// <summary>
    /// Summon counts as movement alongside Dash and Blink, so anything gated on IsMovement treats
    /// summoning casts the same way.
    /// </summary>
    public bool IsMovement => Effect is AbilityEffect.Dash or AbilityEffect.Blink or AbilityEffect.Summon;
}
