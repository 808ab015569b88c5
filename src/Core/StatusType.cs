namespace Cross_platform.Sim.Core;

public enum StatusType : byte
{
    /// <summary>
    /// The magnitude is a speed factor, so 1 or more slows nothing and slows stay below 1.
    /// </summary>
    Slow = 0,             // move at magnitude times speed (0.6 = 40% slower)
    Root,                 // can't move
    Stun,                 // can't move and can't cast
    Haste,                // move at magnitude times speed (1.3 = 30% faster)
    DamageReduction,      // incoming damage * (1f - magnitude)
    Shield,               // absorbs incoming damage, then expires
    Lifesteal,            // outgoing damage heals the source for damage * magnitude
}
