using System;
using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.Content;

/// <summary>
/// Progression configuration: values that scale and grow with player level.
/// XP to the next level is 100·level^1.5; a new player has 5 potions and gets 3 on each respawn;
/// potions restore 40 % HP/MP and have a 10 s cooldown.
/// Party members within 30 units of the kill share in it.
/// Death costs 5% of the XP needed for the next level, capped at current XP.
/// The minimum PvP bounty reward is 10, and each kill is worth 15 points of bounty.
/// Each level grants one passive point.
/// </summary>
public static class Progression
{
    /// <summary>Sim level cap.</summary>
    public const int MaxLevel = 20;

    /// <summary>XP required to gain the level after <paramref name="level"/>: roughly 100·level^1.5, or 0 at <see cref="MaxLevel"/>.</summary>
    public static int XpToNext(int level)
    {
        // At or above the cap no further level exists, so callers get 0 rather than a curve value;
        // level 20 needs nothing.
        if (level >= MaxLevel) return 0;                   // capped
        // Levels below 1 are treated as 1, so level 0 still needs 100; level 4 needs 100·8 = 800,
        // level 9 needs 2700.
        return (int)MathF.Round(100f * MathF.Pow(Math.Max(1, level), 1.5f));
    }

    // ----- Combat scaling (all "+x% of base per level above 1") -----
    public static float PlayerHpMult(int level) => 1f + 0.12f * (level - 1);      // level 12 → ×2.32
    /// <summary>
    /// Mana grows slowest of the player stats, so casters lean on potions and Wisdom points.
    /// </summary>
    public static float PlayerManaMult(int level) => 1f + 0.08f * (level - 1);    // level 12 → ×1.88
    public static float PlayerDamageMult(int level) => 1f + 0.10f * (level - 1);  // level 12 → ×2.10

    /// <summary>
    /// Monster HP outgrows player damage (15% vs 10% per level), so equal-level fights lengthen as
    /// levels rise.
    /// </summary>
    public static float MonsterHpMult(int level) => 1f + 0.15f * (level - 1);
    /// <summary>
    /// Matches the player HP rate of 12%, keeping hits-to-kill on the player steady across levels.
    /// </summary>
    public static float MonsterDamageMult(int level) => 1f + 0.12f * (level - 1);

    // ----- XP / loot scaling -----
    // Monster XP scales with the spawned level: +35% of base per level above 1.
    public static int MonsterXp(int baseXp, int level) => (int)MathF.Round(baseXp * (1f + 0.35f * (level - 1)));

    /// <summary>Gold drops scale with spawned level: +25% of base per level above 1.</summary>
    public static float GoldLevelMult(int level) => 1f + 0.25f * (level - 1);          // level 12 → ×3.75

    /// <summary>XP reduction for monsters 3+ levels under the player: <c>1 − 0.2·(diff − 2)</c>, floored at 10%.</summary>
    public static float LevelGapFactor(int playerLevel, int monsterLevel)
    {
        // The first two levels of gap carry no penalty; a gap of 3 gives 0.8, 4 gives 0.6, and 7
        // or more hits the 0.1 floor.
        int gap = playerLevel - monsterLevel - 2;
        return gap > 0 ? MathF.Max(0.1f, 1f - 0.2f * gap) : 1f;
    }

    // ----- Starting items / death -----
    public const int StartingPotions = 5;                  // potions the player begins with
    /// <summary>
    /// Also used on the first spawn, so StartingPotions applies only where the caller checks it
    /// first.
    /// </summary>
    public const int RespawnPotions = 3;                   // restored on (re)spawn
    public const float HealthPotionFraction = 0.4f;        // a health potion restores 40 % when used
    /// <summary>
    /// Same fraction as health so both potions feel alike; change them together if balance should
    /// stay symmetric.
    /// </summary>
    public const float ManaPotionFraction = 0.4f;
    /// <summary>Potion cooldown: 10 s.</summary>
    public static readonly int PotionCooldownTicks = SimConfig.Ticks(10f);
    /// <summary>
    /// Distance is in world units, measured from the killer rather than from the slain mob.
    /// </summary>
    public const float PartyShareRange = 30f;              // party members must be within 30 units of who killed the mob
    /// <summary>Death costs this fraction of the XP toward the next level (XpToNext), capped at current XP.</summary>
    public const float DeathPenaltyFraction = 0.05f;

    /// <summary>XP lost on death at <paramref name="level"/> with <paramref name="xp"/> current XP.</summary>
    public static int DeathPenalty(int level, int xp) => Math.Min(xp, (int)MathF.Round(XpToNext(level) * DeathPenaltyFraction));

    /// <summary>
    /// Floor paid out even when accumulated bounty is lower.
    /// </summary>
    public const int MinPvpBountyReward = 10;
    /// <summary>Points of bounty each kill is worth.</summary>
    public const int BountyPerKill = 15;

    // ----- Level-up passive points -----
    public const int PassivePointsPerLevel = 1;            // one pip per level, spent on health, mana or armor

    // ----- Per-pip stat gains -----
    public const float VitalityHpPerPoint = 8;             // max HP per point
    /// <summary>
    /// The per-point gains sit near the per-level multiplier steps, so one pip is a small top-up
    /// next to a level.
    /// </summary>
    public const float WisdomManaPerPoint = 6;             // mana per point
    public const float MightDamagePerPoint = 0.8f;         // damage per point
    public const float FortitudeArmorPerPoint = 1;         // flat armor per point
}
