/*
 * Contract with one method, Think, given the SimWorld and its own Entity.
 */
namespace Cross_platform.Sim.Core;

public interface IBrain
{
    void Think(SimWorld world, Entity self);
}
