using System;
using Cross_platform.Sim.Content;

namespace Cross_platform.Sim.Core;

public sealed partial class SimWorld
{
    /// <summary>
    /// Drinks for the input's ItemSlot (HealthPotion or ManaPotion): the drink BestDrink picks,
    /// either a bag consumable or the built-in potion, which shares the potion cooldown.
    /// </summary>
    private void TryUsePotion(Entity e, byte slot)
    {
        if (e.Dead || (slot != InputCmd.HealthPotion && slot != InputCmd.ManaPotion))
        {
            return;
        }

        var mana = slot == InputCmd.ManaPotion;
        var drink = BestDrink(e, mana, mana ? e.ManaPotions : e.HealthPotions);
        if (drink == ushort.MaxValue)
        {
            return;
        }

        if (drink != 0)
        {
            UseConsumable(e, drink);
            return;
        }

        if (Tick < e.PotionReadyTick)
        {
            return;
        }

        float gained;
        if (mana)
        {
            var before = e.Mana;
            e.Mana = MathF.Min(e.MaxMana, e.Mana + (Progression.ManaPotionFraction * e.MaxMana));
            gained = e.Mana - before;
            e.ManaPotions--;
        }
        else
        {
            var before = e.Hp;
            Heal(e, Progression.HealthPotionFraction * e.MaxHp);
            gained = e.Hp - before;
            e.HealthPotions--;
        }

        e.PotionReadyTick = Tick + Progression.PotionCooldownTicks;
        Events.Add(new SimEvent
        {
            Type = SimEventType.PotionUsed, Tick = Tick, A = e.Id, Ability = (ushort)(PotionAbilityBase + slot),
            Reason = mana ? InputCmd.ManaPotion : InputCmd.HealthPotion,
            Value = gained,
            Position = e.Position
        });
    }
}
