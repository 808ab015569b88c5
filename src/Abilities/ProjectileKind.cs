/*
 * Byte-sized projectile behaviour, passed as the first ProjectileDef argument in AbilityDefs.
 */
namespace Cross_platform.Sim.Abilities;

public enum ProjectileKind : byte
{
    Tracking,
    Linear,
    GroundWave,
    DelayedBlast,
}
