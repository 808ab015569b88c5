using System;
using System.Numerics;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.AI;

/// <summary>Villagers, quest givers, arena board, statue: stand (or faff) around their home anchor.</summary>
public sealed class IdleBrain : IBrain
{
    public const float AttendRange = 8f;
    const float TurnRate = 4f; // rad/s

    public void Think(SimWorld w, Entity self)
    {
        // The command is stamped for the next tick.
        var cmd = InputCmd.Empty((uint)(w.Tick + 1));
        var d = SimWorld.HorizontalDistance(self.Position, self.HomePosition);
        // Within one unit of home it counts as home and turns to face instead of moving.
        if (d > 1.0f)
        {
            // drifted off (knocked back, etc.) — drift home
            var to = new Vector2(self.HomePosition.X - self.Position.X, self.HomePosition.Z - self.Position.Z);
            cmd.SetMove(Vector2.Normalize(to));
        }
        else FaceVisitor(w, self); // nothing to say: at least look at whoever's come by
        self.Input = cmd;
    }

    /// <summary>
    /// Turn toward the nearest living player within <see cref="AttendRange"/>, or back to the
    /// home yaw when nobody is near, by at most one tick's worth of <see cref="TurnRate"/>.
    /// </summary>
    static void FaceVisitor(SimWorld w, Entity self)
    {
        Entity best = null;
        float bestDistance = AttendRange;
        foreach (var e in w.Entities)
        {
            if (e.Kind != EntityKind.Player || !e.Alive) continue;
            var d = SimWorld.HorizontalDistance(e.Position, self.Position);
            // Starting the best distance at AttendRange drops anyone at or beyond it.
            if (d >= bestDistance) continue;
            bestDistance = d;
            best = e;
        }

        var desired = best != null
            ? MathF.Atan2(best.Position.X - self.Position.X, best.Position.Z - self.Position.Z)
            : self.HomeYaw;
        var facing = self.Yaw;
        // IEEERemainder wraps the difference into -π..π so the turn goes the short way round.
        var delta = MathF.IEEERemainder(desired - facing, MathF.Tau);
        // A step of 4 rad/s over a 1/30 second tick is about 0.133 radians.
        const float stop = TurnRate * SimConfig.Dt;
        self.Yaw = MathF.Abs(delta) <= stop ? desired : facing + MathF.Sign(delta) * stop;
    }
}

/// <summary>Patrol: three waypoints around the home spawn, pausing at each; no combat.</summary>
public sealed class GuardBrain : IBrain
{
    public float PatrolRadius = 6f;
    /// <summary>
    /// Three seconds of ticks, worked out when the brain is created.
    /// </summary>
    public int PauseTicks = SimConfig.Ticks(3.0f);

    Vector3[] _posts;
    int _next;
    int _waitUntil;

    public void Think(SimWorld w, Entity self)
    {
        var cmd = InputCmd.Empty((uint)(w.Tick + 1));
        // Posts are built lazily on the first tick from the world RNG, at 0.5 to 1 times
        // PatrolRadius from home.
        if (_posts == null)
        {
            _posts = new Vector3[3];
            _posts[0] = self.HomePosition;
            for (int i = 1; i < _posts.Length; i++)
            {
                float a = w.Rng.Range(0f, MathF.Tau);
                _posts[i] = self.HomePosition + new Vector3(MathF.Sin(a), 0, MathF.Cos(a)) * PatrolRadius * w.Rng.Range(0.5f, 1f);
            }
        }

        if (w.Tick >= _waitUntil)
        {
            var goal = _posts[_next];
            var to = new Vector2(goal.X - self.Position.X, goal.Z - self.Position.Z);
            // A goal within 0.6 counts as reached; the pause starts then and no move is sent
            // during it.
            if (to.Length() < 0.6f)
            {
                _next = (_next + 1) % _posts.Length;
                _waitUntil = w.Tick + PauseTicks;
            }
            else cmd.SetMove(Vector2.Normalize(to));
        }
        self.Input = cmd;
    }
}
