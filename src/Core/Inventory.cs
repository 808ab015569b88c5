namespace Cross_platform.Sim.Core;

/// <summary>Why an item action (equip / unequip / use) was rejected. None = success.</summary>
public enum ItemError : byte
{
    /// <summary>
    /// Zero means success, so a default-initialised result reads as no error.
    /// </summary>
    None = 0,
    UnknownItem,    // not in the catalog
    InventoryFull,  // no room to take the item off
    NotInInventory, // trying to equip an item the player doesn't own
    WrongKind,      // not an equipment/quest/consumable for that action
    LevelTooLow,
    NoItemInSlot,   // unequipping an empty slot
    Dead,
    TooFar,         // loot pickup out of range
    Protected,      // soulbound: can't drop or destroy
    NotEnoughGold,
    /// <summary>
    /// Also returned when the shop exists but the player is out of range.
    /// </summary>
    NoSuchShop,   // shop id not loaded, or not within range
    OnCooldown,   // consumable still on its per-player cd
}

/// <summary>One slot of an inventory: a catalog item id and how many. id 0 = empty.</summary>
public struct ItemStack
{
    public ushort ItemId;
    public int Count;
}
