using System.Numerics;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Xunit;

namespace Cross_platform.Sim.Tests;

public class ProvingGroundsTests
{
    private static (SimWorld World, Entity Player) Course(Vector3 at)
    {
        var world = new SimWorld(new CollisionWorld(ProvingGrounds.Build()), ProvingGrounds.Zones());
        var player = Archetypes.Spawn(world, "player_ranger", at)!;
        return (world, player);
    }

    /// <summary>Walks for a number of ticks and returns the highest the feet got.</summary>
    private static float Walk(SimWorld world, Entity e, Vector2 dir, int ticks, bool jump = false)
    {
        var top = e.Position.Y;
        for (var i = 0; i < ticks; i++)
        {
            var input = InputCmd.Empty((uint)world.Tick);
            input.SetMove(dir);
            if (jump) input.Buttons = InputButtons.Jump;
            world.SetInput(e.Id, input);
            world.Step();
            top = MathF.Max(top, e.Position.Y);
        }
        return top;
    }

    [Fact]
    public void BodyWalksStepsRampsAndIsStoppedByWalls()
    {
        var (world, p) = Course(ProvingGrounds.Spawn);
        Walk(world, p, Vector2.Zero, 10);
        Assert.True(p.Mover.Grounded);
        Assert.InRange(p.Position.Y, 0f, 0.1f);

        // A low step is climbed, a 0.6 m one stops the walker unless it jumps.
        foreach (var (i, climbs) in new[] { (0, true), (3, false) })
        {
            (world, p) = Course(new Vector3(ProvingGrounds.StepX(i), 0.05f, ProvingGrounds.StepZ0 - 2f));
            Assert.Equal(climbs, Walk(world, p, new Vector2(0, 1), 40) > ProvingGrounds.StepHeights[i] - 0.05f);
        }

        (world, p) = Course(new Vector3(ProvingGrounds.StepX(3), 0.05f, ProvingGrounds.StepZ0 - 1.5f));
        Assert.True(Walk(world, p, new Vector2(0, 1), 40, jump: true) > ProvingGrounds.StepHeights[3] - 0.05f);

        // The 20° ramp is walked up to its landing; the 50° ramp is a wall.
        foreach (var (i, climbs) in new[] { (0, true), (3, false) })
        {
            (world, p) = Course(new Vector3(ProvingGrounds.RampX(i), 0.05f, ProvingGrounds.RampZ0 - 2f));
            Assert.Equal(climbs, Walk(world, p, new Vector2(0, 1), 150) > ProvingGrounds.RampHeight - 0.1f);
        }

        // The boundary wall holds the walker inside the course.
        (world, p) = Course(new Vector3(3f, 0.05f, 48f));
        Walk(world, p, new Vector2(-1, 0), 60);
        Assert.InRange(p.Position.X, 0.3f, 1f);
        Assert.True(p.Mover.Grounded);
    }
}
