using System.Buffers.Binary;
using System.IO;
using System.Security;
using System.Text.Json;

namespace Interchanger.Windows;

internal sealed record EngineDiagnostic(
    string Severity,
    string Category,
    string Message,
    string Track,
    string Clip,
    string? Problem = null,
    string? Subject = null,
    string? ProblemKey = null);

internal sealed record EngineOverlapControls(bool Trim, bool Extra);

internal sealed record EngineCapabilities(
    IReadOnlyList<string> SourceFormats,
    IReadOnlyList<string> TargetFormats,
    IReadOnlyList<string> Operations,
    IReadOnlyDictionary<string, EngineOverlapControls>? OverlapControls = null)
{
    internal EngineOverlapControls OverlapFor(string source, string target)
    {
        return OverlapControls?.GetValueOrDefault(source.ToLowerInvariant() + "->" + target.ToLowerInvariant())
            ?? new EngineOverlapControls(false, false);
    }
}

internal sealed record EngineRelinkCandidate(string Path, bool MatchedById, bool MatchedByName, bool FormatMatches)
{
    public string FileName => System.IO.Path.GetFileName(Path);

    public string DirectoryName => System.IO.Path.GetDirectoryName(Path) ?? string.Empty;

    public string Badges => string.Join("  ", new[]
    {
        MatchedById ? "ID" : "",
        MatchedByName ? "name" : "",
        FormatMatches ? "fmt" : "",
    }.Where(value => value.Length > 0));
}

internal sealed record EngineRelinkItem(string Identity, string Name, string Kind, IReadOnlyList<EngineRelinkCandidate> Candidates)
{
    public bool IsLinked { get; set; }
}

internal sealed record EngineProtocolEvent(string Type, JsonElement Payload);
