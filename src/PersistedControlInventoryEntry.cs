namespace Interchanger.Windows;

internal sealed record PersistedControlInventoryEntry(
    string StableKey,
    string Applicability,
    string WpfOwner,
    string JsonOwner,
    IReadOnlyList<string> ProtocolFields,
    IReadOnlyList<string> EngineSemanticOwners);
