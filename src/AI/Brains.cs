using System.Collections.Generic;
using System.Numerics;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;

namespace Cross_platform.Sim.AI;

/// AI chases by walking the same kinematic motion every body does, steered by SteerTo below.
/// Direct line wins when the segment is clear; otherwise a grid path bridges obstacles.
public abstract class BrainBase : IBrain
{
    /// Ceiling on how many brains may replan a path in ONE tick, so path work per tick stays bounded.
    public const int PlansPerTick = 3;
    /// <summary>
    /// The budget is per thread, so brains on different threads each get their own budget of 3
    /// plans per tick.
    /// </summary>
    [ThreadStatic] private static int _planTick;
    [ThreadStatic] private static int _plansThisTick;

    /// How long a brain walks home before it gives up and snaps back.
    public const float EvadeGiveUpSeconds = 8f;
    public float AggroRadius = 9f;
    public float LeashRadius = 30f;

    protected uint Target;
    private List<Vector3>? _path;
    private int _pathIndex;
    private int _nextPlanTick;
    private Vector3 _pathGoal;
    private Vector3 _progressPos;
    private int _progressTick;
    private int _evadeStartTick;
    private static readonly int StuckTicks = SimConfig.Ticks(0.8f);   // no measurable progress for this long = stuck

    public abstract void Think(SimWorld w, Entity self);

    /// Steer toward `goal`: straight when the line is clear, else along a grid path.
    protected void SteerTo(SimWorld w, Entity self, Vector3 goal, ref InputCmd cmd)
    {
        // Stuck detection reads actual movement: no movement for 0.8s = stuck.
        if (SimWorld.HorizontalDistance(self.Position, _progressPos) > 0.5f)
        {
            _progressPos = self.Position;
            _progressTick = w.Tick;
        }
        bool stuck = w.Tick - _progressTick > StuckTicks;

        // Fast path: a clear line to the goal steps straight there; a plan is kept only while the
        // direct line is blocked.
        var from = self.Position + new Vector3(0, 1f, 0);
        var to = goal + new Vector3(0, 1f, 0);
        if (!stuck && w.Collision.SegmentClear(from, to))
        {
            _path = null;
            cmd.SetMove(Toward(self.Position, goal));
            return;
        }
        // A replan happens only when there is no path, the brain is stuck, or the goal moved more
        // than 2 m, and only if both the 0.5 s cooldown and the per-tick budget allow it.
        if ((_path == null || stuck || Vector3.Distance(goal, _pathGoal) > 2f)
            && w.Tick >= _nextPlanTick
            && TakePlan(w.Tick))
        {
            _path = PathFinder.Find(w.Collision, w.Tuning, self.Position, goal);
            _pathIndex = 0;
            _pathGoal = goal;
            _nextPlanTick = w.Tick + SimConfig.Ticks(0.5f);   // repath at most every 0.5s
            // Progress is reset here so a fresh path gets a full 0.8 s before counting as stuck
            // again.
            _progressPos = self.Position;
            _progressTick = w.Tick;
        }
        if (_path != null)
        {
            // Waypoints closer than 0.6 m are skipped, but the last one is never passed.
            while (_pathIndex < _path.Count - 1 && SimWorld.HorizontalDistance(self.Position, _path[_pathIndex]) < 0.6f)
                _pathIndex++;
            if (_pathIndex < _path.Count)
            {
                cmd.SetMove(Toward(self.Position, _path[_pathIndex]));
                return;
            }
        }
        // With no path available, the brain walks straight at the goal even though the line is
        // blocked.
        cmd.SetMove(Toward(self.Position, goal));
    }

    /// Per-tick budget gate: true = this brain may replan THIS tick. The counter resets the first
    /// time any brain asks on a new tick.
    private static bool TakePlan(int tick)
    {
        if (_planTick != tick) { _planTick = tick; _plansThisTick = 0; }
        if (_plansThisTick >= PlansPerTick) return false;
        _plansThisTick++;
        return true;
    }

    protected static InputCmd Fresh(SimWorld w) => InputCmd.Empty((uint)(w.Tick + 1));
    /// Horizontal unit direction; zero when already on the goal (normalizing a zero vector gives NaN).
    protected static Vector2 Toward(Vector3 from, Vector3 to)
    {
        var v = new Vector2(to.X - from.X, to.Z - from.Z);
        return v.LengthSquared() > 1e-6f ? Vector2.Normalize(v) : Vector2.Zero;
    }

    protected static Entity? NearestHostile(SimWorld w, Entity self, float radius, bool needSight)
    {
        Entity? best = null;
        float bestD = radius;
        foreach (var e in w.Entities)
        {
            if (e == self || e.Kind == EntityKind.Dummy || !w.IsHostile(self, e)) continue;
            float d = SimWorld.HorizontalDistance(self.Position, e.Position);
            if (d > bestD) continue;
            if (needSight && !w.HasLineOfSight(self, e)) continue;
            best = e; bestD = d;
        }
        return best;
    }

    /// Number of hostiles within `radius`, same hostility rule as NearestHostile above.
    protected static int CountHostilesWithin(SimWorld w, Entity self, float radius)
    {
        int n = 0;
        foreach (var e in w.Entities)
        {
            if (e == self || e.Kind == EntityKind.Dummy || !w.IsHostile(self, e)) continue;
            if (SimWorld.HorizontalDistance(self.Position, e.Position) <= radius) n++;
        }
        return n;
    }

    /// Lead a shot: intercept point assuming the target keeps walking (one-shot, no iteration).
    protected static Vector3 Lead(Entity shooter, Entity target, float speed)
    {
        // Lead time is distance divided by shot speed, floored at 1 m/s; only horizontal velocity
        // is used, so a falling target is not led downward.
        float t = SimWorld.HorizontalDistance(shooter.Position, target.Position) / MathF.Max(1f, speed);
        var v = target.Mover.Velocity;
        return target.Position + new Vector3(v.X, 0f, v.Z) * t;
    }

    /// <summary>
    /// An ability missing from the definitions counts as costing no mana.
    /// </summary>
    protected static bool Ready(SimWorld w, Entity e, int slot) =>
        e.Abilities[slot] != 0 && w.Tick >= e.CooldownReadyTick[slot] &&
        e.Mana >= (AbilityDefs.Get(e.Abilities[slot])?.ManaCost ?? 0f);

    /// True while the entity's in-flight action is an attack.
    protected static bool IsAttacking(Entity e) =>
        e.Action.Busy && AbilityDefs.Get(e.Abilities[e.Action.Slot])?.IsAttack == true;

    /// True while the entity is in the cast point of a non-attack cast.
    protected static bool IsChanneling(Entity e) =>
        e.Action.Phase == ActionPhase.CastPoint && !IsAttacking(e);

    /// Leash and target acquisition. A brain walks back home when it is beyond LeashRadius from home,
    /// or when it has no target and stands away from home. Targeting: keep the current target while it
    /// stays hostile and within LeashRadius, else the nearest hostile in AggroRadius, else the last attacker.
    protected Entity? AcquireTarget(SimWorld w, Entity self, ref InputCmd cmd, bool needSight)
    {
        float fromHome = SimWorld.HorizontalDistance(self.HomePosition, self.Position);
        if (self.Evading)
        {
            // Home is reached within 1.5 m; the start of an evade uses a 2.5 m threshold, leaving
            // a gap so the brain does not flip back and forth.
            if (fromHome <= 1.5f) FinishEvade(w, self);
            else if (w.Tick - _evadeStartTick > SimConfig.Ticks(EvadeGiveUpSeconds))
            {
                // Could not walk home in time: snap back and reset.
                self.Mover.Position = self.HomePosition;
                self.Mover.Velocity = Vector3.Zero;
                FinishEvade(w, self);
            }
            else
            {
                SteerTo(w, self, self.HomePosition, ref cmd);
                return null;
            }
        }

        var current = w.Get(Target);
        // The leash is checked before target selection, so a pulled brain drops even a valid
        // target.
        if (fromHome > LeashRadius) { BeginEvade(w, self, ref cmd); return null; }
        if (current == null || !w.IsHostile(self, current)
            || SimWorld.HorizontalDistance(self.Position, current.Position) > LeashRadius)
        {
            Target = 0; self.AttackTarget = 0;
            current = NearestHostile(w, self, AggroRadius, needSight);
            if (current == null && self.Contributors.Count > 0)
            {
                // Only the most recent contributor is tried, not older ones.
                var latest = w.Get(self.Contributors[^1].Id);
                // Last-attacker fallback, limited to LeashRadius.
                if (latest != null && w.IsHostile(self, latest)
                    && SimWorld.HorizontalDistance(self.Position, latest.Position) <= LeashRadius)
                    current = latest;
            }
            if (current != null) Target = current.Id;
        }
        if (current == null)
        {
            // No target: a brain standing away from home walks back.
            if (fromHome > 2.5f) BeginEvade(w, self, ref cmd);
            return null;
        }
        return current;
    }

    /// Start walking home. `Stop` ends any in-flight cast/swing.
    private void BeginEvade(SimWorld w, Entity self, ref InputCmd cmd)
    {
        Target = 0; self.AttackTarget = 0;
        self.Evading = true;
        _evadeStartTick = w.Tick;
        _path = null;                      // fresh repath from wherever this brain stands now
        // Stop is set before steering so the in-flight action ends on the same tick the walk home
        // begins.
        cmd.Buttons |= InputButtons.Stop;
        SteerTo(w, self, self.HomePosition, ref cmd);
    }

    /// Back home: full hp/mana, credits cleared.
    private void FinishEvade(SimWorld w, Entity self)
    {
        self.Evading = false;
        self.Hp = self.MaxHp;
        self.Mana = self.MaxMana;
        self.Contributors.Clear();
        // Subclass state resets after hp, mana and credits are restored.
        OnReset(w, self);
    }

    protected virtual void OnReset(SimWorld w, Entity self) { }

    /// Walk until inside the slot-0 attack ability's range, then attack.
    protected void Melee(SimWorld w, Entity self, Entity t, ref InputCmd cmd)
    {
        // Slot 0 must hold a defined ability here; def is used without a null check.
        var def = AbilityDefs.Get(self.Abilities[0]);
        // Attacking begins at 80% of range, so small movement cannot push the target out of reach
        // mid-swing.
        if (SimWorld.ReachDistance(self, t, def) > def.Range * 0.8f)
        {
            // Only chase while idle or in backswing; never cut a windup short.
            if (!self.Action.Busy || self.Action.Phase == ActionPhase.Backswing)
                SteerTo(w, self, t.Position, ref cmd);
        }
        else
        {
            cmd.Buttons |= InputButtons.Attack;
            cmd.TargetId = t.Id;
        }
    }
}

/// Chase-and-swing brain, with an optional leap to close distance.
public sealed class MeleeBrain : BrainBase
{
    public int LeapSlot = -1;

    public override void Think(SimWorld w, Entity self)
    {
        var cmd = Fresh(w);
        var t = AcquireTarget(w, self, ref cmd, needSight: true);
        if (t == null) { self.Input = cmd; return; }
        // Cast in progress (non-attack only):
        if (IsChanneling(self)) { self.Input = cmd; return; }

        float d = SimWorld.HorizontalDistance(self.Position, t.Position);

        // A leap is used only for gaps from 4 m up to the leap's range, with line of sight; closer
        // targets get melee.
        if (LeapSlot >= 0 && Ready(w, self, LeapSlot)
            && self.Abilities[LeapSlot] is { } leapAbility && AbilityDefs.Get(leapAbility) is { } leapDef
            && d >= 4f && d <= leapDef.Range && w.HasLineOfSight(self, t))
        {
            cmd.CastSlot = (byte)LeapSlot;
            // The aim is the target's current spot; Displacement backs the landing off toward the
            // caster if there is no footing.
            cmd.AimPoint = t.Position;
            self.Input = cmd;
            return;
        }

        // Slot 0 = the melee ability; Melee walks this brain into its range first.
        Melee(w, self, t, ref cmd);
        self.Input = cmd;
    }
}
