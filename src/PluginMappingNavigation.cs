using System.Text.Json;

namespace Interchanger.Windows;

/// <summary>
/// Pure helpers that connect plugin mapping inventory rows to the
/// conversion matrix.
/// </summary>
internal static class PluginMappingNavigation
{
    /// <summary>
    /// Reads the library row's plugin pair ID set. Rows without a
    /// pairIDs array (older core, malformed row) return an empty set
    /// rather than throwing so the inventory still renders.
    /// </summary>
    internal static HashSet<string> PairIDs(JsonElement libraryRow)
    {
        // Ordinal comparison, so pair IDs match case-sensitively, and duplicate IDs in the row
        // collapse to one entry.
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (libraryRow.TryGetProperty("pairIDs", out var array)
            && array.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in array.EnumerateArray())
            {
                // Non-string elements are skipped rather than rejected, so one bad entry does not
                // hide the valid IDs around it.
                if (element.ValueKind != JsonValueKind.String) continue;
                var value = element.GetString();
                if (!string.IsNullOrEmpty(value)) set.Add(value!);
            }
        }
        return set;
    }

    /// <summary>
    /// True when <paramref name="mapping"/>.id is present in
    /// <paramref name="pairIDs"/>. The mapping row uses `id` for the
    /// cross-vendor pair identifier.
    /// </summary>
    internal static bool Matches(JsonElement mapping, IReadOnlySet<string> pairIDs)
    {
        // A missing, null or non-string id yields false.
        return mapping.TryGetProperty("id", out var idField)
            && idField.ValueKind == JsonValueKind.String
            && idField.GetString() is { } id
            && pairIDs.Contains(id);
    }
}
