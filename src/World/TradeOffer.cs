namespace Cross_platform.Sim.World;

/// One peer's standing offer - transient, server memory only: not saved, lost on
/// disconnect. Items are (index, count) pairs; the index is re-read against the live bag
/// at execute time.
public readonly record struct TradeOffer(IReadOnlyList<(ushort Index, int Count)> Items, int Gold);
