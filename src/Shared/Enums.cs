namespace Cross_platform.Shared.Enums;

/// <summary>
/// Stored as bytes, so reordering the members changes their numeric values.
/// </summary>
public enum VocationId : byte { Warrior, Knight, Paladin, Mage, Mystic, Druid, Shaman, Warden, Shadow }
/// <summary>
/// None is the default, so an item that sets no element has none.
/// </summary>
public enum WuxingElementId : byte { None, Wood, Fire, Metal, Water }
public enum ItemRarity : byte { Common, Uncommon, Rare, Epic }
/// <summary>
/// The value indexes Entity.Equipment, so MainHand = 0 is the weapon slot.
/// </summary>
public enum EquipmentSlot : byte { MainHand = 0, Head, Chest, Feet, Accessory }
