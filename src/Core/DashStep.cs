/*
 * Byte-sized movement step result: Moving, Finished or Blocked, values 0 to 2.
 */
namespace Cross_platform.Sim.Core;

public enum DashStep : byte
{
    Moving,
    Finished,
    Blocked,
}
