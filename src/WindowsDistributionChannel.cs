/*
 * Reports that Windows builds take updates from outside the app. Rebuilds a JSON details object by
 * putting back completed plug-in session rows, checked against its stored count. Declares records
 * that nest a diagnostics display plan from sections down to rows.
 */
namespace Interchanger.Windows;

internal static class WindowsDistributionChannel
{
    internal static bool UsesExternalUpdates => true;
}

internal static class CompletedPluginSessionRows
{
    internal static System.Text.Json.JsonElement? Restore(
        System.Text.Json.JsonElement? details,
        IReadOnlyList<System.Text.Json.JsonElement> rows)
    {
        // With null, non-object or count-less details, any rows are an error; otherwise the
        // details come back unchanged.
        if (details is not { ValueKind: System.Text.Json.JsonValueKind.Object } value ||
            !value.TryGetProperty("completedSessionCount", out var countElement))
        {
            if (rows.Count != 0)
                throw new System.IO.InvalidDataException("Unowned completed plug-in rows.");

            return details;
        }

        var count = countElement.GetInt32();

        // The stored count must match the row count exactly: a count of 2 with 3 rows throws.
        if (count != rows.Count || count < 0)
            throw new System.IO.InvalidDataException("Incomplete completed plug-in rows.");

        // Properties are cloned so the result outlives the source document;
        // completedSessionPlugins is then set to the rows, replacing any existing value.
        var restored = value.EnumerateObject().ToDictionary(item => item.Name, item => (object)item.Value.Clone());
        restored["completedSessionPlugins"] = rows;

        return System.Text.Json.JsonSerializer.SerializeToElement(restored);
    }
}

internal sealed record DiagnosticPresentationRow(string Area, string Text);
internal sealed record DiagnosticPresentationProblem(string Key, string Heading, IReadOnlyList<DiagnosticPresentationRow> Rows);
internal sealed record DiagnosticPresentationCategory(
    string Id,
    string Severity,
    string Title,
    int Count,
    string Summary,
    IReadOnlyList<DiagnosticPresentationProblem> Problems);
internal sealed record DiagnosticPresentationSection(string Id, string Title, string Caption, IReadOnlyList<DiagnosticPresentationCategory> Categories);
internal sealed record DiagnosticPresentationPlan(IReadOnlyList<DiagnosticPresentationSection> Sections, int ErrorCount);
