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

internal sealed record EngineProtocolResult(
    string Status,
    JsonElement? Details,
    SourceTrackSelectorRoster? TrackSelector,
    DiagnosticPresentationPlan? Presentation,
    IReadOnlyList<EngineDiagnostic> Diagnostics)
{
    internal string DisplayText =>
        (Details is { ValueKind: JsonValueKind.Object } details &&
            details.TryGetProperty("errorTextSafe", out var text) && text.ValueKind == JsonValueKind.String
                ? text.GetString()
                : null)
        ?? Diagnostics.FirstOrDefault(diagnostic => diagnostic.Severity == "error")?.Message
        ?? "The internal engine reported a failure.";
}

/// <summary>
/// Runs one internal engine process per request and speaks its framed protocol:
/// a 4-byte little-endian length followed by UTF-8 JSON, both ways.
/// </summary>
internal sealed class EngineProtocolClient
{
    private const int ProtocolVersion = 1;
    private const int MaximumFrameBytes = 64 * 1024 * 1024;
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(15);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string enginePath;

    internal EngineProtocolClient(string enginePath) => this.enginePath = enginePath;

    internal async Task<EngineCapabilities> GetCapabilitiesAsync(CancellationToken cancellation)
    {
        var result = await RunAsync("capabilities", new(), null, cancellation);
        if (result.Status != "succeeded" || result.Details is not { } details)
            throw new InvalidDataException(result.DisplayText);
        return details.Deserialize<EngineCapabilities>(Json)
            ?? throw new InvalidDataException("The internal engine returned no capabilities.");
    }

    internal Task<EngineProtocolResult> InspectAsync(string sourcePath, IProgress<EngineProgress>? progress,
        CancellationToken cancellation) =>
        RunAsync("inspect", new() { ["sourcePath"] = sourcePath }, progress, cancellation);

    internal Task<EngineProtocolResult> PreflightAsync(string sourcePath, string targetPath, EngineRequestOptions options,
        IProgress<EngineProgress>? progress, CancellationToken cancellation) =>
        RunAsync("preflight", ConversionFields(sourcePath, targetPath, options), progress, cancellation);

    internal async Task<EngineProtocolResult> ConvertAsync(string sourcePath, string targetPath, EngineRequestOptions options,
        IProgress<EngineProgress>? progress, CancellationToken cancellation)
    {
        try
        {
            var broker = NativeLicenseBridge.StartLocalBroker();
            var fields = ConversionFields(sourcePath, targetPath, options);
            fields["broker"] = broker;
            return await RunAsync("convert", fields, progress, cancellation, signJobContext: true);
        }
        finally
        {
            NativeLicenseBridge.ClearBroker();
        }
    }

    internal async Task<IReadOnlyList<EngineRelinkItem>> RelinkPreviewAsync(string sourcePath, IEnumerable<string> searchFolders,
        string matchMode, bool matchFormat, bool matchDuration, CancellationToken cancellation)
    {
        var result = await RunAsync("relinkPreview", new()
        {
            ["sourcePath"] = sourcePath,
            ["searchFolders"] = searchFolders.ToArray(),
            ["matchMode"] = matchMode,
            ["matchFormat"] = matchFormat,
            ["matchDuration"] = matchDuration
        }, null, cancellation);
        if (result.Status != "succeeded")
            throw new InvalidOperationException(result.DisplayText);
        return ParseRelinkItems(result.Details, "items");
    }

    internal Task<EngineProtocolResult> PluginLibraryAsync(string? sourcePath, CancellationToken cancellation, string target) =>
        RunAsync("pluginLibrary", new() { ["sourcePath"] = sourcePath, ["target"] = target }, null, cancellation);

    internal Task<EngineProtocolResult> PluginPreferenceAsync(string id, bool enabled, string groupID,
        CancellationToken cancellation, string? directionID = null) =>
        RunAsync("pluginPreference", new()
        {
            ["id"] = id,
            ["enabled"] = enabled,
            ["groupID"] = groupID,
            ["directionID"] = directionID
        }, null, cancellation);

    internal static IReadOnlyList<EngineRelinkItem> ParseRelinkItems(JsonElement? details, string field)
    {
        if (details is not { ValueKind: JsonValueKind.Object } value ||
            !value.TryGetProperty(field, out var rows) || rows.ValueKind != JsonValueKind.Array)
            return Array.Empty<EngineRelinkItem>();
        return rows.EnumerateArray().Select(row => new EngineRelinkItem(
            row.GetProperty("id").GetString() ?? string.Empty,
            row.GetProperty("name").GetString() ?? string.Empty,
            row.TryGetProperty("kind", out var kind) ? kind.GetString() ?? "audio" : "audio",
            row.TryGetProperty("candidates", out var candidates) && candidates.ValueKind == JsonValueKind.Array
                ? candidates.EnumerateArray().Select(candidate => new EngineRelinkCandidate(
                    candidate.GetProperty("path").GetString() ?? string.Empty,
                    Flag(candidate, "matchedById"),
                    Flag(candidate, "matchedByName"),
                    Flag(candidate, "formatMatches"))).ToArray()
                : Array.Empty<EngineRelinkCandidate>())).ToArray();
    }

    private static bool Flag(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static Dictionary<string, object?> ConversionFields(string sourcePath, string targetPath, EngineRequestOptions options) => new()
    {
        ["sourcePath"] = sourcePath,
        ["targetPath"] = targetPath,
        ["options"] = options.Payload
    };

    private async Task<EngineProtocolResult> RunAsync(string operation, Dictionary<string, object?> fields,
        IProgress<EngineProgress>? progress, CancellationToken cancellation, bool signJobContext = false)
    {
        cancellation.ThrowIfCancellationRequested();
#if !DEBUG
        await ReleasePackageIntegrity.VerifyBeforeEngineLaunchAsync(enginePath);
#endif
        var request = new Dictionary<string, object?> { ["protocolVersion"] = ProtocolVersion, ["operation"] = operation };
        foreach (var field in fields) request[field.Key] = field.Value;
        var draft = JsonSerializer.SerializeToUtf8Bytes(request, Json);
        using var process = new System.Diagnostics.Process
        {
            StartInfo = new System.Diagnostics.ProcessStartInfo(enginePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }
        };
        process.Start();
        var errorTail = new BoundedTextTail(8192);
        var draining = errorTail.DrainAsync(process.StandardError);
        using var firstFrame = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        firstFrame.CancelAfter(ResponseTimeout);
        try
        {
            var input = process.StandardInput.BaseStream;
            await WriteFrameAsync(input, draft, firstFrame.Token);
            if (signJobContext)
                await WriteFrameAsync(input, System.Text.Encoding.UTF8.GetBytes(
                    NativeLicenseBridge.SignJobContext(System.Text.Encoding.UTF8.GetString(draft))), firstFrame.Token);
            input.Close();
            return await ReadResultAsync(process.StandardOutput.BaseStream, progress, firstFrame, cancellation)
                ?? throw new InvalidOperationException(EndedWithoutResult(await TailAsync(draining, errorTail)));
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new EngineConnectionTimeoutException(ResponseTimeout);
        }
        catch (IOException error)
        {
            // Kill before reading the tail, so that the error stream ends.
            Kill(process);
            throw new InvalidOperationException(EndedWithoutResult(await TailAsync(draining, errorTail)), error);
        }
        finally
        {
            Kill(process);
        }
    }

    private static async Task<EngineProtocolResult?> ReadResultAsync(Stream output, IProgress<EngineProgress>? progress,
        CancellationTokenSource firstFrame, CancellationToken cancellation)
    {
        var presentation = new DiagnosticPresentationTransfer();
        var trackSelector = new TrackSelectorTransfer();
        var relinkRows = new RelinkRowsTransfer();
        var sessionPlugins = new List<JsonElement>();
        var diagnostics = new List<EngineDiagnostic>();
        var token = firstFrame.Token;
        while (await ReadFrameAsync(output, token) is { } frame)
        {
            token = cancellation;
            var message = JsonSerializer.Deserialize<EngineProtocolEvent>(frame, Json)
                ?? throw new InvalidDataException("The internal engine sent an empty frame.");
            switch (message.Type)
            {
                case "progress":
                    if (message.Payload.Deserialize<EngineProgress>(Json) is { } step) progress?.Report(step);
                    break;
                case "diagnostic":
                    if (message.Payload.Deserialize<EngineDiagnostic>(Json) is { } diagnostic) diagnostics.Add(diagnostic);
                    break;
                case "presentationChunk":
                    presentation.Append(message.Payload);
                    break;
                case "trackSelectorChunk":
                    trackSelector.Append(message.Payload);
                    break;
                case "relinkRowsChunk":
                    relinkRows.Append(message.Payload);
                    break;
                case "completedSessionPlugin":
                    sessionPlugins.Add(message.Payload.Clone());
                    break;
                case "result":
                    var status = message.Payload.GetProperty("status").GetString() ?? "failed";
                    JsonElement? details = message.Payload.TryGetProperty("details", out var value) ? value.Clone() : null;
                    details = relinkRows.Finish(details);
                    details = CompletedPluginSessionRows.Restore(details, sessionPlugins);
                    return new EngineProtocolResult(status, details, trackSelector.Finish(details),
                        presentation.Finish(details), diagnostics);
            }
        }
        return null;
    }

    private static async Task WriteFrameAsync(Stream stream, byte[] payload, CancellationToken cancellation)
    {
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, cancellation);
        await stream.WriteAsync(payload, cancellation);
        await stream.FlushAsync(cancellation);
    }

    private static async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken cancellation)
    {
        var header = new byte[4];
        if (!await ReadExactlyOrEndAsync(stream, header, cancellation)) return null;
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 0 || length > MaximumFrameBytes)
            throw new InvalidDataException("The internal engine sent an invalid frame.");
        var payload = new byte[length];
        if (!await ReadExactlyOrEndAsync(stream, payload, cancellation))
            throw new InvalidDataException("The internal engine sent a truncated frame.");
        return payload;
    }

    private static async Task<bool> ReadExactlyOrEndAsync(Stream stream, byte[] buffer, CancellationToken cancellation)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset), cancellation);
            if (read == 0) return offset == 0 ? false : throw new InvalidDataException("The internal engine sent a truncated frame.");
            offset += read;
        }
        return true;
    }

    private static async Task<string> TailAsync(Task draining, BoundedTextTail tail)
    {
        await Task.WhenAny(draining, Task.Delay(TimeSpan.FromSeconds(2)));
        return tail.ToString().Trim();
    }

    private static string EndedWithoutResult(string tail) =>
        "The internal engine ended without a result." + (tail.Length > 0 ? " " + tail : string.Empty);

    private static void Kill(System.Diagnostics.Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }
    }
}
