/*
 * Drives the duel bot one tick at a time. Think keeps or replaces its hostile target, scans every
 * projectile it does not own for threats, and writes one InputCmd to self.Input on every path. The
 * order is: jump over waves, which is added alongside any later choice; sidestep cast; stand still
 * while channeling; rare slot 2 or slot 1 shots; basic attack; strafing movement. Threat
 * timestamps and the strafe direction live in instance fields and carry over between ticks.
 */
using System;
using System.Numerics;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.AI;

/// <summary>
/// The player's sparring partner: a ranged brain with reactions — when an instant projectile is
/// inbound it may cast slot 5 to the side after a reaction delay, it jumps over ground waves,
/// and now and then fires its slot 2 or slot 1 projectile before falling back to Attack and
/// strafing.
/// </summary>
public sealed class DuelBotBrain : BrainBase
{
    public int ReactionTicks = 6;              // ticks of sight before evading

    int _strafeSign = 1, _nextStrafeFlip;
    /// <summary>
    /// -1 means the threat is not currently seen; otherwise the value holds the tick it was first
    /// seen.
    /// </summary>
    int _threatSeenTick = -1, _waveSeenTick = -1;

    public DuelBotBrain() { AggroRadius = 18f; }

    public override void Think(SimWorld w, Entity self)
    {
        var cmd = Fresh(w);

        var t = w.Get(Target);
        // The bot retargets when the current target is gone, no longer hostile, or farther than
        // 1.5 times the aggro radius (27 units at the default 18).
        if (t == null || !w.IsHostile(self, t) || SimWorld.HorizontalDistance(self.Position, t.Position) > AggroRadius * 1.5f)
        {
            t = NearestHostile(w, self, AggroRadius, false);
            Target = t?.Id ?? 0;
        }
        if (t == null)
        {
            self.AttackTarget = 0;
            if (SimWorld.HorizontalDistance(self.HomePosition, self.Position) > 1.5f)
                cmd.SetMove(Toward(self.Position, self.HomePosition));
            self.Input = cmd;
            return;
        }

        bool inboundInstant = false, waveIncoming = false;
        foreach (var p in w.Projectiles)
        {
            if (p.Owner == self.Id) continue;
            if (p.Kind == ProjectileKind.Tracking && p.Target == self.Id) inboundInstant = true;
            if (p.Kind == ProjectileKind.GroundWave && SimWorld.HorizontalDistance(p.Position, self.Position) < 2.3f)
                waveIncoming = true;
        }
        // This latches the first tick a tracking projectile targets the bot, and clears it as soon
        // as none does, so the reaction delay restarts with each new threat.
        if (inboundInstant && _threatSeenTick < 0) _threatSeenTick = w.Tick;
        if (!inboundInstant) _threatSeenTick = -1;
        if (waveIncoming && _waveSeenTick < 0) _waveSeenTick = w.Tick;
        if (!waveIncoming) _waveSeenTick = -1;

        // Jump is pressed only from the tick after a wave first comes within 2.3 units, never on
        // that same tick.
        if (_waveSeenTick >= 0 && w.Tick - _waveSeenTick >= 1)
            cmd.Buttons |= InputButtons.Jump;

        // sidestep cast (slot 5) while a projectile is closing in, after the reaction window
        var toward = Toward(self.Position, t.Position);
        // With ReactionTicks 6 and a threat first seen at tick 100, evasion can start at tick 106,
        // and each later tick it passes a 50% roll.
        if (_threatSeenTick >= 0 && w.Tick - _threatSeenTick >= ReactionTicks
            && Ready(w, self, 5) && w.Rng.NextFloat() < 0.5f)
        {
            // (-y, x) is the direction toward the target turned 90 degrees, and _strafeSign picks
            // the side. The aim point lies 6 units out on that side.
            var side = new Vector2(-toward.Y, toward.X) * _strafeSign;
            cmd.CastSlot = 5;
            cmd.AimPoint = self.Position + new Vector3(side.X, 0, side.Y) * 6f;
            self.Input = cmd;
            return;
        }

        if (IsChanneling(self)) { self.Input = cmd; return; }

        float dist = SimWorld.HorizontalDistance(self.Position, t.Position);
        bool los = w.HasLineOfSight(self, t);
        var basic = AbilityDefs.Get(self.Abilities[0]);

        var slot1 = AbilityDefs.Get(self.Abilities[1]);
        var slot2 = AbilityDefs.Get(self.Abilities[2]);
        // Both skill shots fire only with line of sight, and each passes a per-tick roll: 5% for
        // slot 2 within 9 units, or 8% for slot 1 within 85% of its range.
        if (slot2?.Projectile != null && los && dist < 9f
            && Ready(w, self, 2) && w.Rng.NextFloat() < 0.05f)
        {
            cmd.CastSlot = 2;
            cmd.AimPoint = Lead(self, t, slot2.Projectile.Speed);
        }
        else if (slot1?.Projectile != null && los && dist < slot1.Range * 0.85f
            && Ready(w, self, 1) && w.Rng.NextFloat() < 0.08f)
        {
            cmd.CastSlot = 1;
            cmd.AimPoint = Lead(self, t, slot1.Projectile.Speed);
        }
        else if (basic != null && los && dist <= basic.Range
                 && (w.Tick >= self.CooldownReadyTick[0] - 2 || IsAttacking(self)))
        {
            cmd.Buttons |= InputButtons.Attack;
            cmd.TargetId = t.Id;
        }
        else
        {
            if (w.Tick >= _nextStrafeFlip)
            {
                _strafeSign = -_strafeSign;
                // The strafe side flips after a random 0.6 to 1.8 seconds.
                _nextStrafeFlip = w.Tick + SimConfig.Ticks(w.Rng.Range(0.6f, 1.8f));
            }
            var side = new Vector2(-toward.Y, toward.X) * _strafeSign;
            // Beyond 90% of basic range or without line of sight, the bot closes in with a little
            // strafe. Under 4 units it backs off with strafe. Otherwise it strafes purely
            // sideways.
            var move = dist > basic!.Range * 0.9f || !los ? toward + side * 0.4f
                     : dist < 4f ? -toward + side * 0.5f : side;
            cmd.SetMove(move);
            if (w.Rng.NextFloat() < 0.01f) cmd.Buttons |= InputButtons.Jump;
        }
        self.Input = cmd;
    }
}
