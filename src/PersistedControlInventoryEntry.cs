/*
 * Immutable record of key, targets, WPF property and persistence strings plus two string lists.
 */
namespace Interchanger.Windows;

internal sealed record PersistedControlInventoryEntry(
    string Key,
    string Targets,
    string WpfProperty,
    string PersistenceModel,
    IReadOnlyList<string> ProtocolKeys,
    IReadOnlyList<string> SemanticTransportReferences);
