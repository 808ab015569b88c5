namespace Cross_platform.Sim.Core;

public enum StatusType : byte
{
    /// <summary>
    /// A magnitude of 1 or more leaves zero or negative speed, so magnitudes are meant to stay
    /// below 1.
    /// </summary>
    Slow = 0,             // move at (1f - magnitude) speed
    Root,                 // can't move
    Stun,                 // can't move and can't cast
    Haste,                // move at magnitude times speed (1.3 = 30% faster)
    DamageReduction,      // incoming damage * (1f - magnitude)
    Shield,               // absorbs incoming damage, then expires
    Lifesteal,            // outgoing damage heals the source for damage * magnitude
}
