/*
 * Immutable projectile settings: kind, speed, radius, range, hit cap, explosion.
 */
namespace Cross_platform.Sim.Abilities;

public sealed record ProjectileDef(ProjectileKind Kind, float Speed, float Radius, float MaxRange = 0f, int MaxHits = 1, float ExplodeRadius = 0f);
