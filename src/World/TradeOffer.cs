namespace Cross_platform.Sim.World;

/// One peer's standing offer - transient, server memory only: not saved, lost on
/// disconnect. Items are (item id, count) pairs, checked against the live bag at execute
/// time.
public readonly record struct TradeOffer(IReadOnlyList<(ushort ItemId, int Count)> Items, int Gold);
