using System.Numerics;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Movement;

/// <summary>Mutable per-entity movement state. <see cref="Position"/> is feet centre.</summary>
public struct MoverState {
    public Vector3 Position;       // feet centre
    public Vector3 Velocity;
    public bool Grounded;
    public Vector3 GroundNormal;
    public byte CoyoteTicks;       // ticks: jump still allowed this long after leaving the ground
    public byte JumpBufferTicks;   // ticks: jump was pressed recently, fire on landing

    public static MoverState At(Vector3 feet) => new() { Position = feet, GroundNormal = Vector3.UnitY };

    /// <summary>Position and velocity within tolerance, grounded flag and jump timers identical.</summary>
    public readonly bool NearlyEquals(in MoverState o, float posTol = 0.01f, float velTol = 0.05f)
        => Vector3.DistanceSquared(Position, o.Position) <= posTol * posTol
        && Vector3.DistanceSquared(Velocity, o.Velocity) <= velTol * velTol
        && Grounded == o.Grounded
        && CoyoteTicks == o.CoyoteTicks
        && JumpBufferTicks == o.JumpBufferTicks;
}

/// <summary>
/// Capsule character controller.
///
/// Call exactly once per tick with the same dt. State lives in the caller so there is one
/// implementation for every mover — that is the whole point of this layer.
/// </summary>
public static class KinematicMover {
    private const float MaxSubstepDistance = 0.2f;               // metres per substep
    private const int MaxSubsteps = 8;
    private const int DepenIterations = 6;
    private const float ProbeShrink = 0.02f;
    private const float AirProbe = 0.06f;
    private const float MinStepForward = 0.15f;

    /// <param name="wish">Horizontal unit vector, or zero.</param>
    public static void Step(ref MoverState s, Vector2 wish, bool jumpPressed, float dt, MoverTuning t, CollisionWorld world, float speedScale = 1f) {
        _contacts ??= new List<Contact>(32);
        // Only longer vectors are normalised, so analogue input below full length keeps its
        // partial speed.
        if (wish.LengthSquared() > 1f) wish = Vector2.Normalize(wish);

        // Jump intent: buffered so a press just before landing still fires.
        if (jumpPressed) s.JumpBufferTicks = (byte)t.JumpBufferTicks;
        // A buffered press fires while grounded or while coyote ticks remain, and firing clears
        // both timers.
        bool wantsJump = s.JumpBufferTicks > 0 && (s.Grounded || s.CoyoteTicks > 0);
        if (wantsJump) { s.JumpBufferTicks = 0; s.CoyoteTicks = 0; }
        else if (s.JumpBufferTicks > 0 && !jumpPressed) s.JumpBufferTicks--;
        if (!s.Grounded && s.CoyoteTicks > 0) s.CoyoteTicks--;

        // A jump tick is treated as airborne, so air acceleration and gravity apply from the first
        // tick.
        bool wasGrounded = s.Grounded && !wantsJump;
        var hv = new Vector2(s.Velocity.X, s.Velocity.Z);
        Vector2 target = wish * (t.RunSpeed * speedScale);

        // Reversing against the current velocity uses decel plus accel, so turning around is
        // quicker than starting.
        float accel = !wasGrounded ? t.AirAccel
                    : wish.LengthSquared() < 1e-4f ? t.GroundDecel
                    : Vector2.Dot(hv, target) < 0 ? t.GroundDecel + t.GroundAccel
                    : t.GroundAccel;
        hv = MoveTowards(hv, target, accel * dt);

        // Grounded movers carry no vertical speed, so walking off a ledge begins the fall from 0.
        float vyIn = wantsJump ? t.JumpVelocity : wasGrounded ? 0f : s.Velocity.Y;
        float vyOut = vyIn;
        if (!wasGrounded) {
            // Extra gravity applies once vertical speed is at or below zero. With defaults,
            // falling gains -35 m/s each second, capped at -30.
            vyOut = vyIn + t.Gravity * (vyIn <= 0 ? t.FallGravityScale : 1f) * dt;
            if (vyOut < -t.MaxFallSpeed) vyOut = -t.MaxFallSpeed;
        }
        // Moving with the average speed makes a jump's arc independent of how the tick is split.
        float vyMid = (vyIn + vyOut) * 0.5f;   // average over the tick — position stays O(dt²)
        var vel = new Vector3(hv.X, vyMid, hv.Y);
        var pos = s.Position;

        // Sub-step so no single step travels further than MaxSubstepDistance.
        int n = Math.Clamp((int)MathF.Ceiling(MathF.Max(hv.Length() * dt, MathF.Abs(vyMid) * dt) / MaxSubstepDistance), 1, MaxSubsteps);
        float sdt = dt / n;

        for (int i = 0; i < n; i++) {
            MoveHorizontal(ref pos, ref vel, new Vector2(vel.X, vel.Z) * sdt, wasGrounded, t, world);
            MoveVertical(ref pos, ref vel, vel.Y * sdt, t, world);
        }
        // If no collision changed the vertical speed, the end-of-tick speed is stored so the next
        // tick integrates from it.
        if (MathF.Abs(vel.Y - vyMid) < 1e-6f) vel.Y = vyOut;   // untouched by a collision

        // Settle onto the ground. Non-grounded movers still probe at a short range.
        s.Grounded = false;
        s.GroundNormal = Vector3.UnitY;
        // A rising mover is never snapped down, otherwise a jump would be cancelled by the ground
        // probe.
        if (vel.Y <= 0) {
            float probe = wasGrounded ? t.GroundSnap : AirProbe;
            if (ProbeGround(pos, probe, t, world, out float groundY, out var n2) && n2.Y >= t.WalkableCos) {
                pos.Y = groundY;
                s.Grounded = true;
                s.GroundNormal = n2;
                vel.Y = 0f;
            }
        }
        // The coyote timer refills on every grounded tick and counts down once airborne.
        if (s.Grounded) s.CoyoteTicks = (byte)t.CoyoteTicks;

        s.Position = pos;
        s.Velocity = vel;
    }

    private static void MoveHorizontal(ref Vector3 pos, ref Vector3 vel, Vector2 horiz, bool grounded, MoverTuning t, CollisionWorld world) {
        if (horiz.LengthSquared() < 1e-12f) return;
        var start = pos;
        var velStart = vel;

        pos += new Vector3(horiz.X, 0, horiz.Y);
        // A rising airborne mover cannot be resolved onto a floor, so a ramp it hits while jumping
        // acts as a wall.
        bool canGround = grounded || vel.Y <= 0;
        Depenetrate(ref pos, ref vel, horizontal: true, allowWalkable: canGround, t, world,
                    out bool blocked, out _, out _);

        // Step-up is only tried from the ground, so an airborne mover cannot climb ledges this
        // way.
        if (blocked && grounded) TryStepUp(start, horiz, velStart, ref pos, ref vel, t, world);
    }

    private static void MoveVertical(ref Vector3 pos, ref Vector3 vel, float dy, MoverTuning t, CollisionWorld world) {
        if (MathF.Abs(dy) < 1e-7f) return;
        pos.Y += dy;
        Depenetrate(ref pos, ref vel, horizontal: false, allowWalkable: true, t, world,
                    out _, out bool hitGround, out bool hitCeiling);
        if (hitCeiling && vel.Y > 0) vel.Y = 0;
        // Only vertical speed heading into the surface is cleared, so a push upward off the ground
        // keeps a rising jump.
        if (hitGround && vel.Y < 0) vel.Y = 0;
    }

    /// <summary>Horizontal blocked: try lifting over <see cref="MoverTuning.StepHeight"/>, but only
    /// ACCEPT it if the lift actually buys horizontal progress and ends higher than the start.</summary>
    private static void TryStepUp(Vector3 start, Vector2 delta, Vector3 velBefore, ref Vector3 pos, ref Vector3 vel, MoverTuning t, CollisionWorld world) {
        var lifted = start + new Vector3(0, t.StepHeight, 0);
        Capsule(lifted, t, out var b0, out var t0);
        // The overlap reuses the shared contact list, so the result is read before the next call
        // overwrites it.
        world.OverlapCapsule(b0, t0, t.Radius, _contacts);
        foreach (var c in _contacts)
            if (c.Normal.Y < -0.3f) return;                  // a ceiling is resting on us — no room to step

        // Short moves are stretched to MinStepForward so the lifted capsule reaches over the lip.
        float len = delta.Length();
        // delta cannot be zero here, because MoveHorizontal returns early for near-zero moves.
        var fwd = len < MinStepForward ? delta / len * MinStepForward : delta;

        var up = lifted + new Vector3(fwd.X, 0, fwd.Y);
        var velUp = velBefore;
        Depenetrate(ref up, ref velUp, horizontal: true, allowWalkable: true, t, world,
                    out _, out _, out _);
        // The probe reaches the step height plus 5 cm, so the lifted capsule may settle back to
        // its original level.
        if (!ProbeGround(up, t.StepHeight + 0.05f, t, world, out float gy, out var n) || n.Y < t.WalkableCos) return;
        up.Y = gy;

        // Score BOTH candidates by how far horizontally the move actually got — never by
        // the commanded delta.
        float score = HorizontalDistSq(start, up);
        float baseScore = HorizontalDistSq(start, pos);
        // The step is taken only if it both gets further than the blocked move and ends at least 1
        // cm higher; otherwise the slide result stands.
        if (score > baseScore + 1e-6f && up.Y > start.Y + 0.01f) {
            pos = up;
            // The pre-collision horizontal velocity is restored, because climbing a step should
            // not count as hitting a wall.
            vel = new Vector3(velBefore.X, vel.Y, velBefore.Z);
        }
    }

    private static float HorizontalDistSq(Vector3 a, Vector3 b) {
        float dx = a.X - b.X, dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }

    /// <summary>Repeatedly overlap → push along contact normal.  Only unwalkable normals count as
    /// blockers for a horizontal move: a walkable contact is resolved upward and left alone
    /// (otherwise sliding downhill onto a ramp reads as a wall).</summary>
    private static void Depenetrate(ref Vector3 pos, ref Vector3 vel, bool horizontal, bool allowWalkable, MoverTuning t, CollisionWorld world, out bool blocked, out bool ground, out bool ceiling) {
        blocked = ground = ceiling = false;
        float walkable = t.WalkableCos;
        for (int iter = 0; iter < DepenIterations; iter++) {
            Capsule(pos, t, out var b, out var top);
            // At most 6 pushes are made per call, so deep or wedged overlaps may be left partly
            // unresolved.
            if (world.OverlapCapsule(b, top, t.Radius, _contacts) == 0) break;

            // Deepest contact: long triangles offer several normals and resolving against the
            // others first backs the capsule off the wall it was actually hitting.
            var deepest = _contacts[0];
            for (int i = 1; i < _contacts.Count; i++)
                if (_contacts[i].Depth > deepest.Depth) deepest = _contacts[i];
            var n = deepest.Normal;
            float depth = deepest.Depth;

            bool normalWalkable = deepest.Normal.Y >= walkable;
            if (horizontal && !(normalWalkable && allowWalkable)) {
                // Project depth onto the horizontal plane so the push is a true wall slide instead
                // of a partial lift. If the wall has no horizontal extent on the deepest triangle,
                // leave depth unscaled — `depth / horiz.Length()` would blow up.
                var horiz = new Vector3(deepest.Normal.X, 0, deepest.Normal.Z);
                float horizLen = horiz.Length();
                // A horizontal extent of 5 cm or less keeps the raw normal. The depth is scaled by
                // at most 4x, e.g. horizLen 0.5 doubles it.
                if (horizLen > 0.05f) {
                    n = horiz / horizLen;
                    depth = MathF.Min(deepest.Depth / horizLen, deepest.Depth * 4);
                    blocked = true;
                }
            }
            if (n.Y >= walkable) ground = true;
            if (n.Y < -0.5f) ceiling = true;

            // The extra 0.1 mm stops the next overlap test from seeing the same contact at zero
            // depth.
            pos += n * (depth + 0.0001f);
            float into = Vector3.Dot(vel, n);
            // Remove the velocity component into the contact, except for a horizontal move resolved
            // against a walkable floor it may stand on: that keeps its velocity.
            if (into < 0 && !(horizontal && normalWalkable && allowWalkable)) vel -= n * into;
        }
    }

    /// <summary>Raw spherecast straight down to the feet.</summary>
    public static bool ProbeGround(Vector3 feet, float distance, MoverTuning t, CollisionWorld world, out float feetY, out Vector3 normal) {
        // A sphere slightly narrower than the capsule avoids hits on walls the capsule is only
        // touching.
        float r = t.Radius - ProbeShrink;
        var from = feet + new Vector3(0, t.Radius, 0);
        if (world.SphereCast(from, r, -Vector3.UnitY, distance + ProbeShrink, out var hit)) {
            // Add Skin back so the probed feet agree with the feet at rest.
            feetY = feet.Y + ProbeShrink - hit.Distance + t.Skin;
            normal = hit.Normal;
            return true;
        }
        feetY = feet.Y;
        normal = Vector3.UnitY;
        return false;
    }

    /// <summary>True if the capsule at <paramref name="feet"/> overlaps nothing.</summary>
    public static bool IsFree(Vector3 feet, MoverTuning t, CollisionWorld world, float shrink = ProbeShrink) {
        _contacts ??= new List<Contact>(32);
        Capsule(feet, t, out var b, out var top);
        return world.OverlapCapsule(b, top, t.Radius - shrink, _contacts) == 0;
    }

    /// <summary>
    /// The list is per thread, so movers stepped on different threads do not share contacts.
    /// </summary>
    [System.ThreadStatic] private static List<Contact>? _contacts;

    public static void Capsule(Vector3 feet, MoverTuning t, out Vector3 bottom, out Vector3 top) {
        bottom = feet + new Vector3(0, t.Radius, 0);
        top = feet + new Vector3(0, t.Height - t.Radius, 0);
    }

    private static Vector2 MoveTowards(Vector2 current, Vector2 target, float maxDelta) {
        var d = target - current;
        float m = d.Length();
        // If the target is within reach, or already reached, the result snaps to it exactly with
        // no overshoot.
        return m <= maxDelta || m < 1e-6f ? target : current + d / m * maxDelta;
    }
}
