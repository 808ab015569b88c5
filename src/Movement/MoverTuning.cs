/*
 * Holds the size, speed, gravity, jump and slope numbers that the mover and path finder read;
 * properties are init-only, so values are fixed once constructed.
 */
namespace Cross_platform.Sim.Movement;

/// <summary>
/// Shared movement tuning. Start matches Godot CharacterBody defaults; adjust freely
/// without changing either code path.
/// </summary>
public sealed class MoverTuning {
    public static readonly MoverTuning Default = new();

    public float Radius { get; init; } = 0.35f;
    public float Height { get; init; } = 1.8f;

    public float RunSpeed { get; init; } = 5.5f;
    public float GroundAccel { get; init; } = 60f;
    public float GroundDecel { get; init; } = 70f;
    public float AirAccel { get; init; } = 18f;

    /// <summary>Downward acceleration (negative).</summary>
    public float Gravity { get; init; } = -25f;
    public float FallGravityScale { get; init; } = 1.4f;
    public float MaxFallSpeed { get; init; } = 30f;

    public float JumpVelocity { get; init; } = 6.5f;
    public int CoyoteTicks { get; init; } = 4;     // ticks
    public int JumpBufferTicks { get; init; } = 4;

    public float StepHeight { get; init; } = 0.3f;
    public float MaxSlopeDeg { get; init; } = 45.5f;
    public float GroundSnap { get; init; } = 0.45f;
    public float Skin { get; init; } = 0.005f;

    /// <summary>
    /// A normal counts as walkable when its Y is at least this cosine; 45.5 degrees gives about
    /// 0.70.
    /// </summary>
    public float WalkableCos => MathF.Cos(MaxSlopeDeg * MathF.PI / 180f);
    /// <summary>
    /// v²/(2g) with Gravity negated: 6.5² / 50 = 0.845 m, since fall scaling applies only after
    /// rising stops.
    /// </summary>
    public float JumpApex => JumpVelocity * JumpVelocity / (2f * -Gravity);
}
