/*
 * Byte-sized crafting result codes: None at 0, then four error cases.
 */
namespace Cross_platform.Sim.Core;

public enum CraftError : byte
{
    None,
    NotFound,
    LevelTooLow,
    MissingIngredients,
    InventoryFull,
}
