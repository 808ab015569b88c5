using System;
using System.Numerics;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.AI;

/// <summary>
/// Skill slots first (in order, when ready and in range), then Attack. Maintains a preferred
/// range band, strafes in close.
/// </summary>
public class RangedBrain : BrainBase
{
    /// <summary>
    /// The base default is overwritten by BrainFactory, which assigns the archetype's AggroRadius
    /// after construction.
    /// </summary>
    public RangedBrain()
    {
        AggroRadius = 13f;
    }

    /// <summary>skill slots to cast, in priority order</summary>
    public int[] SkillSlots = { 1 };

    /// <summary>
    /// The band is PreferredMin..PreferredMax; inside it the brain only strafes, beyond
    /// PreferredMax or without sight it closes in.
    /// </summary>
    public float PreferredMin = 7f;
    public float PreferredMax = 11f;
    /// <summary>
    /// Once retreating below PreferredMin, it keeps backing off until distance exceeds PreferredMin
    /// plus this, e.g. 7 + 1.5 = 8.5.
    /// </summary>
    public float RetreatHysteresis = 1.5f;

    /// <summary>
    /// Per-instance state, so each entity needs its own brain object.
    /// </summary>
    private int _strafeSign = 1;
    private int _nextStrafeFlip;
    private bool _retreating;

    /// <summary>hook for subclasses (Ghost's opener); runs before combat logic. Returns true to swallow the tick.</summary>
    protected virtual bool BeforeFight(SimWorld w, Entity self, Entity t, ref InputCmd cmd) => false;

    public override void Think(SimWorld w, Entity self)
    {
        // Every early return still assigns cmd to self.Input, so a skipped tick sends an empty
        // command rather than the previous one.
        var cmd = Fresh(w);
        var t = AcquireTarget(w, self, ref cmd, true);
        if (t == null) { self.Input = cmd; return; }
        if (IsChanneling(self)) { self.Input = cmd; return; }
        // Runs after the target and channel checks, so a Ghost never blinks mid-channel or with no
        // target.
        if (BeforeFight(w, self, t, ref cmd)) { self.Input = cmd; return; }

        float dist = SimWorld.HorizontalDistance(self.Position, t.Position);
        bool los = w.HasLineOfSight(self, t);

        // first skill slot that is ready and in range wins
        foreach (int slot in SkillSlots)
        {
            var def = AbilityDefs.Get(self.Abilities[slot]);
            if (def == null) continue;
            // Casting only at 90% of listed range leaves a margin for the target moving before the
            // projectile lands; e.g. a 10 range skill fires at 9 or less.
            if (los && dist <= def.Range * 0.9f && Ready(w, self, slot))
            {
                cmd.CastSlot = (byte)slot;
                // Without a projectile definition the lead assumes speed 10.
                cmd.AimPoint = Lead(self, t, def.Projectile?.Speed ?? 10f);
                self.Input = cmd;
                return;
            }
        }

        // Attack when it'd connect
        var basic = AbilityDefs.Get(self.Abilities[0]);
        if (basic != null && los && dist <= basic.Range * 0.95f
            && (w.Tick >= self.CooldownReadyTick[0] - 2 || IsAttacking(self)))
        {
            cmd.Buttons |= InputButtons.Attack;
            cmd.TargetId = t.Id;
            self.Input = cmd;
            return;
        }

        // positioning: maintain band
        var toward = Toward(self.Position, t.Position);
        // Perpendicular to the line to the target, rotated a quarter turn; the sign picks the
        // side.
        var strafe = new Vector2(-toward.Y, toward.X) * _strafeSign;
        if (w.Tick >= _nextStrafeFlip)
        {
            _strafeSign = -_strafeSign;
            // The next flip comes at a random 1 to 2.5 seconds, so the strafe direction is not
            // predictable.
            _nextStrafeFlip = w.Tick + SimConfig.Ticks(w.Rng.Range(1f, 2.5f));
        }
        // hysteresis keeps the bot from flapping between walking in and walking out
        bool wantIn = !los || dist > PreferredMax;
        // Closing in always clears retreat, so a target seen again after losing sight is
        // approached, not backed away from.
        if (wantIn) _retreating = false;
        else if (dist < PreferredMin) _retreating = true;
        else if (dist > PreferredMin + RetreatHysteresis) _retreating = false;

        if (wantIn) SteerTo(w, self, t.Position, ref cmd);
        else cmd.SetMove(_retreating ? -toward + strafe * 0.3f : strafe);
        self.Input = cmd;
    }
}

/// <summary>A ranged brain under its own name.</summary>
public sealed class CasterBrain : RangedBrain { }

/// <summary>
/// Ranged without skill slots: once it has been hit recently and is at or below
/// <see cref="FleeBelow"/> health, it blinks away from its target (once until reset or full
/// health), then fights at a shorter band.
/// </summary>
public sealed class GhostBrain : RangedBrain
{
    public int BlinkSlot = 2;
    public float FleeBelow = 0.5f;
    /// <summary>
    /// A negative value means no health has been seen yet, so the first tick never counts as a hit.
    /// </summary>
    float _lastHp = -1f;
    int _hurtTick = -1000;
    bool _faded;

    public GhostBrain()
    {
        SkillSlots = Array.Empty<int>();
        PreferredMin = 6f;
        PreferredMax = 8f;
    }

    protected override void OnReset(SimWorld w, Entity self) => _faded = false;

    protected override bool BeforeFight(SimWorld w, Entity self, Entity t, ref InputCmd cmd)
    {
        // Checked before the flee test, so a fully healed ghost can blink again the next time it
        // is hurt.
        if (self.Hp >= self.MaxHp) _faded = false; // full health rearms the blink
        // The 0.01 margin keeps tiny float differences from counting as a hit.
        if (_lastHp >= 0 && self.Hp < _lastHp - 0.01f) _hurtTick = w.Tick;
        _lastHp = self.Hp;
        // A hit counts as recent for one second of ticks.
        bool tookHit = w.Tick - _hurtTick <= SimConfig.Ticks(1.0f);
        if (_faded || !tookHit || self.Hp > self.MaxHp * FleeBelow || !Ready(w, self, BlinkSlot))
            return false;

        _faded = true;
        var away = -Toward(self.Position, t.Position);
        // Guards the case where both positions coincide and Toward gives a zero vector.
        if (away == Vector2.Zero) away = Vector2.UnitX;
        float range = AbilityDefs.Get(self.Abilities[BlinkSlot])?.Range ?? 6f;
        cmd.CastSlot = (byte)BlinkSlot;
        // The 2D direction maps to X and Z on the ground plane; the blink aims a full ability
        // range away, 6 if the ability is missing.
        cmd.AimPoint = self.Position + new Vector3(away.X, 0, away.Y) * range;
        return true;
    }
}

/// <summary>
/// Boss: dropping below 66% and 33% health queues a summon each, below 20% it enrages.
/// Meteors rotate through hostiles in range; the nova fires when enough hostiles are close;
/// a leap closes mid-range gaps; otherwise melee.
/// On reset: heals, clears statuses, despawns its summons, rearms phases.
/// </summary>
public sealed class BossBrain : BrainBase
{
    public int LeapSlot = 1, MeteorSlot = 2, SummonSlot = 3, NovaSlot = 4;
    bool _p66, _p33, _enraged;
    int _pendingSummons;
    int _meteorRotation;
    readonly System.Collections.Generic.List<Entity> _scratch = new();

    public override void Think(SimWorld w, Entity self)
    {
        var cmd = Fresh(w);
        var t = AcquireTarget(w, self, ref cmd, false);
        if (t == null) { self.Input = cmd; return; }

        if (Statuses.Stunned(self.StatusUntil, w.Tick)) { self.Input = cmd; return; }

        // phase checks
        float hp = self.Hp / MathF.Max(1, self.MaxHp);
        // Each threshold fires once until OnReset; a single large hit crossing both 66% and 33%
        // queues two summons in the same tick.
        if (!_p66 && hp < 0.66f) { _p66 = true; _pendingSummons++; Phase(w, self, 1); }
        if (!_p33 && hp < 0.33f) { _p33 = true; _pendingSummons++; Phase(w, self, 2); }
        if (!_enraged && hp < 0.20f)
        {
            _enraged = true;
            self.DamageMult *= 1.5f;
            // A huge duration keeps the haste in place for the fight; OnReset clears it through
            // ClearStatuses.
            w.ApplyStatus(self, self, new StatusApp(StatusType.Haste, 1e7f, 1.3f), 0);
            Phase(w, self, 3);
        }

        // Phase checks run before the channel check so thresholds are never missed while
        // channeling.
        if (IsChanneling(self)) { self.Input = cmd; return; }

        if (_pendingSummons > 0 && Ready(w, self, SummonSlot))
        { _pendingSummons--; cmd.CastSlot = (byte)SummonSlot; self.Input = cmd; return; }

        if (Ready(w, self, MeteorSlot))
        {
            var meteor = AbilityDefs.Get(self.Abilities[MeteorSlot]);
            if (meteor != null)
            {
                _scratch.Clear();
                foreach (var e in w.Entities)
                {
                    // Dummies are never meteor targets.
                    if (e == self || e.Kind == EntityKind.Dummy) continue;
                    if (!w.IsHostile(self, e)) continue;
                    if (SimWorld.HorizontalDistance(self.Position, e.Position) > meteor.Range) continue;
                    _scratch.Add(e);
                }
                if (_scratch.Count > 0)
                {
                    // The counter keeps rising across casts, so successive meteors cycle through
                    // the list; with 3 targets, casts go to index 0, 1, 2, 0.
                    var m = _scratch[_meteorRotation++ % _scratch.Count];
                    cmd.CastSlot = (byte)MeteorSlot;
                    cmd.AimPoint = m.Position;
                    self.Input = cmd;
                    return;
                }
            }
        }

        if (AbilityDefs.Get(self.Abilities[NovaSlot]) is { } nova && Ready(w, self, NovaSlot)
            && CountHostilesWithin(w, self, nova.Radius) >= (_enraged ? 1 : 2))
        {
            cmd.CastSlot = (byte)NovaSlot;
            self.Input = cmd;
            return;
        }

        float dist = SimWorld.HorizontalDistance(self.Position, t.Position);
        if (Ready(w, self, LeapSlot) && AbilityDefs.Get(self.Abilities[LeapSlot]) is { } leap
            && dist >= 5f && dist <= leap.Range)
        {
            cmd.CastSlot = (byte)LeapSlot;
            cmd.AimPoint = t.Position;
            self.Input = cmd;
            return;
        }

        Melee(w, self, t, ref cmd);
        self.Input = cmd;
    }

    static void Phase(SimWorld w, Entity self, byte n)
        => w.Events.Add(new SimEvent { Type = SimEventType.BossPhase, Tick = w.Tick, A = self.Id, Reason = n, Position = self.Position });

    protected override void OnReset(SimWorld w, Entity self)
    {
        _p66 = _p33 = _enraged = false;
        _pendingSummons = 0;
        w.ClearStatuses(self);
        // Reapplying the level restores stats such as DamageMult that the enrage changed, before
        // health is topped up.
        Content.Archetypes.ApplyLevel(self, self.Level);
        self.Hp = self.MaxHp;
        // clear any summons
        foreach (var e in w.Entities)
            if (e.SummonerId == self.Id) w.QueueDespawn(e.Id);
    }
}
