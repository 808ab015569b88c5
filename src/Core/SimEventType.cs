namespace Cross_platform.Sim.Core;

public enum SimEventType : byte
{
    /// <summary>
    /// These values are stored as bytes, so changing the order changes the number of every later
    /// event.
    /// </summary>
    CastStarted = 0,
    CastFired,
    CastFailed,
    CastCancelled,
    Damage,
    Died,
    Respawned,
    ProjectileEnded,
    Blinked,
    Blast,
    Despawned,
    LevelUp,
    XpGained,
    GoldGained,
    PotionUsed,
    StatusApplied,
    DashStarted,
    Summoned,
    BossPhase,
    LootDropped,   // a corpse item spawned on the ground (or a premade item placed)
    LootRemoved,   // a corpse item was picked up or despawned
    QuestProgress, // accepted / advanced / completed - anything the HUD should react to
    Healed,        // heal-type ability landed
}
