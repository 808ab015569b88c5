using System.Numerics;

namespace Cross_platform.Sim.Core;

/// One input per player per tick.
public struct InputCmd
{
    /// <summary>
    /// 255 lies outside the 0..5 slot range, so it can never be mistaken for a real slot.
    /// </summary>
    public const byte NoCast = 255;

    /// ItemSlot value: no item used this tick.
    public const byte NoItem = 0;

    /// ItemSlot values for the consumables: health first, then mana.
    public const byte HealthPotion = 1;
    public const byte ManaPotion = 2;

    public uint Tick;
    /// <summary>
    /// Each value is one signed byte: 127 maps to 1.0, so a full diagonal becomes about (90,90)
    /// after normalizing.
    /// </summary>
    public sbyte MoveX, MoveZ;        // unit vector quantised to -127..127; (0,0) = stop
    public InputButtons Buttons;
    public byte CastSlot;             // 0..5 ability slot; NoCast if none
    public uint TargetId;             // auto-target / tab-target entity id; 0 = none
    public Vector3 AimPoint;          // world aim point
    public byte ItemSlot;             // NoItem = none

    /// <summary>
    /// Starts as no cast instead of default, because a CastSlot of 0 would mean casting slot 0.
    /// </summary>
    public static InputCmd Empty(uint tick) => new() { Tick = tick, CastSlot = NoCast };

    public readonly Vector2 Move => new(MoveX / 127f, MoveZ / 127f);

    public void SetMove(Vector2 worldXZ)
    {
        // Longer vectors are normalized first so the diagonal is not faster, and shorter ones keep
        // their length to allow partial speed. For example, (0.5,0) becomes MoveX 64.
        if (worldXZ.LengthSquared() > 1f) worldXZ = Vector2.Normalize(worldXZ);
        MoveX = (sbyte)Math.Clamp((int)MathF.Round(worldXZ.X * 127f), -127, 127);
        MoveZ = (sbyte)Math.Clamp((int)MathF.Round(worldXZ.Y * 127f), -127, 127);
    }

    public readonly bool Has(InputButtons b) => (Buttons & b) != 0;
}
