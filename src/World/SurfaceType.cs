namespace Cross_platform.Sim.World;

/// <summary>Per-triangle surface/material. Drives footstep SFX on the client; the server keeps
/// it for gameplay (e.g. slow ground, sliding).</summary>
public enum SurfaceType : byte
{
    /// <summary>
    /// Zero is the default, so a triangle with no assigned material falls back to Default.
    /// </summary>
    Default = 0,
    Grass,
    Stone,
    Dirt,
    Water,
    Sand,
    Lava,
    WoodFloor,
    MetalFloor,
}
