using System.Collections.Generic;

namespace Interchanger.Windows.Support;

/// <summary>Typed page of items with a cursor to the next page.</summary>
internal sealed record SupportPage<T>(IReadOnlyList<T> Items, string NextCursor);

/// <summary>Typed known-issue row (parsed).</summary>
internal sealed record SupportKnownIssue(
    string BugPublicId,
    string Title,
    string Symptom,
    string Status,
    string Workaround,
    int? FixedBuild)
{
    // UI-shape projection so the XAML/code-behind can bind Title + Symptom via
    // a single property.
    public string DisplayText => $"{Title} — {Symptom}";
}
