namespace Cross_platform.Sim.World;

public enum ColliderShape : byte
{
    /// <summary>
    /// Zero is the default, so an uninitialised shape field reads as having no collider.
    /// </summary>
    None = 0,
    Box,
    Cylinder,
}

/// <summary>A predicted horizontal collision: the surface normal, penetration depth and
/// the triangle that produced it (for surface detection).</summary>
public struct Contact
{
    /// <summary>
    /// Only horizontal contacts are predicted here, so the normal is expected to lie in the
    /// horizontal plane.
    /// </summary>
    public System.Numerics.Vector3 Normal;
    public float Depth;
    /// <summary>
    /// Index into the collision mesh, used to look up the surface type of the hit.
    /// </summary>
    public int Triangle;
}

/// <summary>Result of sweeping a vertical cylinder (a body) against the collision mesh.</summary>
public struct SweepHit
{
    public float Distance;
    public System.Numerics.Vector3 Normal;
    public int Triangle;
}

/// <summary>Result of a line-of-sight ray against the collision mesh.</summary>
public struct RayHit
{
    public float Distance;
    public System.Numerics.Vector3 Point;
    public System.Numerics.Vector3 Normal;
    public int Triangle;
}
