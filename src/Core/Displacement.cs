using System.Numerics;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Core;

/// An entity being moved without its own feet - decided once, replayed everywhere.
public struct DashState
{
    public DashKind Kind;
    public ushort Ability;
    public Vector3 From, To;
    public Vector2 Dir;          // unit, XZ: the dash direction. Unused by a leap.
    public float Speed;          // m/s: dash cruise; peak landing lift for a leap
    public int StartTick, EndTick;
    public bool StopOnHostile;
    public readonly bool Active => Kind != DashKind.None;
}

/// Turning an ability's motion into concrete dash/leap state at cast time, so prediction == server.
/// A leap with no landing surface within reach returns false - nothing spent.
public static class Displacement
{
    /// A dash that covers less than this fraction of its per-tick distance is blocked and ends.
    public const float BlockedFraction = 0.35f;

    /// Baseline peak lift for a leap, added to the landing's rise.
    public const float BaseLeapArc = 1.2f;

    /// Commit a ground-targeted cast as a traversal state. False = rejected, nothing spent.
    public static bool Begin(AbilityDef def, Vector3 feet, Vector3 aim, Vector2 move, float yaw,
                             int tick, CollisionWorld collision, MoverTuning tuning, out DashState d)
    {
        // Defaults to None, so on a false return the entity's dash stays inactive.
        d = default;
        if (def.Targeting == Targeting.Point)
            aim = SimWorld.ClampPointAim(collision, feet, aim, def.Range);

        if (def.Effect == AbilityEffect.Leap)
        {
            if (!FindLeapLanding(collision, tuning, feet, aim, def.MaxRise, out var dest)) return false;
            // Takes at least one tick, so a TravelTime of 0 still gives EndTick > StartTick and
            // Step never divides by zero.
            int ticks = Math.Max(1, SimConfig.Ticks(def.TravelTime));
            d = new DashState { Kind = DashKind.Leap, Ability = def.Id, From = feet, To = dest,
                Speed = BaseLeapArc + MathF.Max(0f, dest.Y - feet.Y), StartTick = tick, EndTick = tick + ticks };
            return true;
        }

        if (def.Effect != AbilityEffect.Dash) return false;

        Vector2 dir;
        float len;
        var to = new Vector2(aim.X - feet.X, aim.Z - feet.Z);
        if (def.Targeting == Targeting.Self)     // commit direction, full configured distance
        {
            // If the aim is nearly on the caster, it dashes along the facing yaw (sin, cos)
            // instead of normalizing a near-zero vector.
            dir = to.LengthSquared() > 0.01f ? Vector2.Normalize(to) : new Vector2(MathF.Sin(yaw), MathF.Cos(yaw));
            len = def.Range;
        }
        else
        {
            float d0 = to.Length();
            dir = d0 > 0.001f ? to / d0 : new Vector2(MathF.Sin(yaw), MathF.Cos(yaw));
            // Dash length stays within [DashMinRange, Range] even when the aim is closer or
            // farther than that.
            len = Math.Clamp(d0, def.DashMinRange, def.Range);
        }
        // Speed is floored at 1 m/s so the tick count below cannot blow up from a zero or tiny
        // DashSpeed.
        float speed = MathF.Max(1f, def.DashSpeed);
        // Ticks are rounded up and speed is then recomputed so the dash covers len exactly. For
        // example, 5 m at 12 m/s is 12.5 ticks, rounded to 13, giving about 11.5 m/s.
        int n = Math.Max(1, (int)MathF.Ceiling(len / speed / SimConfig.Dt));
        d = new DashState
        {
            Kind = DashKind.Dash, Ability = def.Id, From = feet, To = feet + new Vector3(dir.X, 0f, dir.Y) * len,
            Dir = dir, Speed = len / (n * SimConfig.Dt), StartTick = tick, EndTick = tick + n,
            StopOnHostile = def.StopOnHostile,
        };
        return true;
    }

    /// Per-tick step: a dash rides the movement primitive, a leap writes position analytically.
    public static DashStep Step(ref MoverState s, ref DashState d, int tick,
                                MoverTuning t, CollisionWorld collision)
    {
        if (d.Kind == DashKind.Leap)
        {
            int n = Math.Max(1, d.EndTick - d.StartTick);
            // k counts from 1, so the first tick already moves off From and tick EndTick-1 lands.
            int k = tick - d.StartTick + 1;
            if (k >= n)
            {
                // The final tick snaps to To instead of using the interpolated point, so no float
                // drift separates server from prediction.
                s.Position = d.To;                      // exact landing point - the same one prediction used
                s.Velocity = Vector3.Zero;
                s.Grounded = true;
                s.GroundNormal = Vector3.UnitY;         // the landing was validated walkable
                s.CoyoteTicks = (byte)t.CoyoteTicks;
                s.JumpBufferTicks = 0;
                d = default;
                return DashStep.Finished;
            }
            float u = (float)k / n, v = 1f - u;
            Vector3 p = Vector3.Lerp(d.From, d.To, u);
            // 4uv peaks at 1 when u = 0.5, so Speed is the height above the straight line at
            // mid-flight and 0 at both ends.
            p.Y += d.Speed * 4f * u * v;                // parabola apex/landing
            // Velocity is derived from the displacement so that anything reading it sees the
            // leap's real motion.
            s.Velocity = (p - s.Position) / SimConfig.Dt;
            s.Position = p;
            s.Grounded = false;
            s.CoyoteTicks = 0;
            return DashStep.Moving;
        }
        if (d.Kind == DashKind.Dash)
        {
            var horizontalBefore = s.Position;
            s.Velocity = new Vector3(d.Dir.X * d.Speed, s.Velocity.Y, d.Dir.Y * d.Speed);
            // Speed is passed as a multiple of RunSpeed so the mover moves at the dash's own
            // speed.
            KinematicMover.Step(ref s, d.Dir, false, SimConfig.Dt, t, collision, d.Speed / t.RunSpeed);
            // A tick that moves less than 35% of its planned distance counts as hitting a wall,
            // and the dash ends early.
            bool blocked = SimWorld.HorizontalDistance(horizontalBefore, s.Position) < BlockedFraction * d.Speed * SimConfig.Dt;
            // It ends on tick EndTick-1 because StartTick already moves, so the dash lasts exactly
            // n ticks.
            if (blocked || tick >= d.EndTick - 1)
            {
                End(ref s, ref d);
                return blocked ? DashStep.Blocked : DashStep.Finished;
            }
            return DashStep.Moving;
        }
        return DashStep.Finished;
    }

    /// Kind-correct end. Only the dash strips horizontal velocity.
    public static void End(ref MoverState s, ref DashState d)
    {
        // A leap already zeroed velocity on landing, so only a dash has horizontal speed left to
        // clear. Vertical speed is kept so gravity continues.
        if (d.Kind == DashKind.Dash) s.Velocity = new Vector3(0f, s.Velocity.Y, 0f);
        d = default;
    }

    /// Leap resolution, shared server/prediction: walk from the aim back toward the caster; the first
    /// point with walkable ground within MaxRise of `from` and a free footprint is the landing.
    /// False = no footing found = nothing spent.
    public static bool FindLeapLanding(CollisionWorld collision, MoverTuning tuning,
                                       Vector3 from, Vector3 aim, float maxRise, out Vector3 dest)
    {
        const int samples = 32;
        for (int i = 0; i <= samples; i++)
        {
            // i=0 tests the aim itself; later samples move back toward the caster, so the landing
            // found is the farthest one valid.
            float u = 1f - i / (float)samples;
            var p = Vector3.Lerp(from, aim, u);
            // The ground probe starts just above the higher of the point and the caster, but never
            // above the rise limit, so a high ceiling cannot give footing on top.
            float startY = MathF.Min(MathF.Max(p.Y, from.Y) + 1f, from.Y + maxRise + 0.2f);
            if (!collision.GroundBelow(p.X, p.Z, startY, 12f, out float g, out var n) ||
                n.Y < tuning.WalkableCos || g > from.Y + maxRise)
                continue;
            // Landing sits Skin above the ground, the same offset the mover keeps.
            var land = new Vector3(p.X, g + tuning.Skin, p.Z);
            if (!KinematicMover.IsFree(land, tuning, collision)) continue;
            dest = land;
            return true;
        }
        dest = from;
        return false;
    }

    /// Per-tick motion: an active dash/leap wins while it lasts; otherwise normal movement,
    /// with wish and jump cleared while immobile.
    public static DashStep StepMotion(ref MoverState s, ref DashState d,
                                              Vector2 wish, bool jump, bool immobile, float speed,
                                              int tick, MoverTuning t, CollisionWorld collision)
    {
        // A running dash or leap ignores wish and jump entirely, and its step result is returned
        // as it is.
        if (d.Active) return Step(ref s, ref d, tick, t, collision);
        // While immobile, the mover still steps with zero input, so gravity and landing keep
        // working.
        if (immobile) { wish = Vector2.Zero; jump = false; }
        KinematicMover.Step(ref s, wish, jump, SimConfig.Dt, t, collision, speed);
        return DashStep.Moving;
    }
}
