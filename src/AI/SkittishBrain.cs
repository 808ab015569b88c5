/*
 * Keeps a non-combat creature near its home. Each tick it flees from the nearest living player
 * within FleeRadius, or from its latest damage contributor after a hit. When no flight is active
 * it walks home if it has strayed, or else ambles toward random points around home. HP, flee timer
 * and wander goal persist between ticks.
 */
using System;
using System.Numerics;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.AI;

/// <summary>
/// Wanderer — homebody, startled off by the nearest player or the last hit,
/// plods home when the scare's over. No combat.
/// </summary>
public sealed class SkittishBrain : BrainBase
{
    public float FleeRadius = 6f;
    public float WanderRadius = 7f;

    /// <summary>
    /// -1 means there is no previous reading, so the first tick never counts as a hit.
    /// </summary>
    float _lastHp = -1f;
    int _fleeUntil;
    uint _scaredOf;
    int _nextWander;
    Vector3 _wanderGoal;

    public override void Think(SimWorld w, Entity self)
    {
        var cmd = Fresh(w);
        // A hit is an HP drop of more than 0.01 since the previous tick.
        bool hurt = _lastHp >= 0 && self.Hp < _lastHp - 0.01f;
        _lastHp = self.Hp;

        Entity scare = null;
        float scareDist = FleeRadius;
        foreach (var e in w.Entities)
        {
            if (e.Kind != EntityKind.Player || e.Dead) continue;
            float d = SimWorld.HorizontalDistance(self.Position, e.Position);
            if (d < scareDist) { scareDist = d; scare = e; }
        }
        // When no player is close, the last entry in Contributors becomes the source of the scare,
        // but only on a tick that took damage.
        if (scare == null && hurt && self.Contributors.Count > 0)
            scare = w.Get(self.Contributors[^1].Id); // who's hitting ME
        // Any scare resets the timer each tick, to 3.5 seconds after a hit or 2 seconds otherwise,
        // so a lingering player keeps the flight going.
        if (scare != null) { _scaredOf = scare.Id; _fleeUntil = w.Tick + SimConfig.Ticks(hurt ? 3.5f : 2f); }

        float homeDist = SimWorld.HorizontalDistance(self.Position, self.HomePosition);
        if (w.Tick < _fleeUntil && w.Get(_scaredOf) is { } s && !s.Dead)
        {
            var run = -Toward(self.Position, s.Position);
            if (run == Vector2.Zero) run = Vector2.UnitX;
            // Beyond 18 units from home, the flight bends homeward with weight 1.3 against the
            // flee direction.
            if (homeDist > 18f) run = Vector2.Normalize(run + Toward(self.Position, self.HomePosition) * 1.3f);
            cmd.SetMove(run);
        }
        else
        {
            // Past WanderRadius + 3 (10 units by default), it steers home at 60% speed.
            if (homeDist > WanderRadius + 3f) { SteerTo(w, self, self.HomePosition, ref cmd); cmd.SetMove(cmd.Move * 0.6f); }
            else
            {
                if (w.Tick >= _nextWander)
                {
                    float a = w.Rng.Range(0f, MathF.Tau);
                    float r = w.Rng.Range(1f, WanderRadius);
                    // Every 3 to 7 seconds it picks a new goal 1 to WanderRadius from home, and it
                    // stops once within 0.6 units of the goal.
                    _wanderGoal = self.HomePosition + new Vector3(MathF.Cos(a) * r, 0, MathF.Sin(a) * r);
                    _nextWander = w.Tick + SimConfig.Ticks(w.Rng.Range(3f, 7f));
                }
                if (SimWorld.HorizontalDistance(self.Position, _wanderGoal) > 0.6f)
                    cmd.SetMove(Toward(self.Position, _wanderGoal) * 0.35f);
            }
        }

        self.Input = cmd;
    }
}
