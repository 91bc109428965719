// Stand-in for Interchanger's internal engine (Runtime/Interchanger.Engine.exe), which is not part of
// this repository. It speaks the same framed protocol on stdin/stdout (4-byte little-endian length +
// UTF-8 JSON) and computes its answers from the session file and folders it is given. Its convention:
// every session, whatever its extension (.ptx, .rpp, .cpr, .npr), is read and written in REAPER's
// text form.
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Interchanger.Engine;

var input = Console.OpenStandardInput();
var output = Console.OpenStandardOutput();
var draft = ReadFrame(input) ?? throw new InvalidDataException("No request.");
var request = JsonNode.Parse(draft)!.AsObject();
if ((int?)request["protocolVersion"] != 1) throw new InvalidDataException("Unsupported protocol version.");
var operation = (string?)request["operation"];
try
{
    var details = operation switch
    {
        "capabilities" => Capabilities(),
        "inspect" => Analyze(request, preflight: false),
        "preflight" => Analyze(request, preflight: true),
        "convert" => Convert(request, draft, ReadFrame(input)),
        "relinkPreview" => RelinkPreview(request),
        "pluginLibrary" => PluginCatalog.Library((string?)request["sourcePath"] is { } source ? ReaperSession.Read(source) : null,
            (string?)request["target"] ?? ""),
        "pluginPreference" => PluginCatalog.SetPreference((string)request["id"]!, (bool)request["enabled"]!,
            (string)request["groupID"]!, (string?)request["directionID"]),
        _ => throw new EngineFailure("unsupportedOperation", $"The operation {operation} is not supported.")
    };
    Send("result", new JsonObject { ["status"] = "succeeded", ["details"] = details });
}
catch (Exception error) when (error is EngineFailure or IOException or InvalidDataException or FormatException or UnauthorizedAccessException)
{
    var code = error is EngineFailure failure ? failure.Code : "sessionUnreadable";
    var log = Path.Combine(Path.GetTempPath(), $"interchanger-engine-{Guid.NewGuid():N}.log");
    File.WriteAllText(log, $"{DateTimeOffset.UtcNow:O} {operation} failed: {code}\n{error}\n");
    Console.Error.WriteLine($"{operation} failed: {error.Message}");
    Send("result", new JsonObject
    {
        ["status"] = "failed",
        ["details"] = new JsonObject { ["errorCode"] = code, ["errorTextSafe"] = error.Message, ["diagnosticLogPath"] = log }
    });
}
return 0;

JsonObject Capabilities()
{
    var formats = new[] { "ptx", "rpp", "cpr", "npr" };
    var overlap = new JsonObject();
    foreach (var source in formats.Where(format => format != "ptx"))
        overlap[source + "->ptx"] = new JsonObject { ["trim"] = true, ["extra"] = true };
    return new JsonObject
    {
        ["sourceFormats"] = Array(formats),
        ["targetFormats"] = Array(formats),
        ["operations"] = Array(["capabilities", "inspect", "preflight", "convert", "relinkPreview", "pluginLibrary", "pluginPreference"]),
        ["overlapControls"] = overlap
    };
}

JsonObject Analyze(JsonObject request, bool preflight)
{
    var session = ReaperSession.Read((string)request["sourcePath"]!);
    Progress("reading", 1, 2);
    var options = Options.From(request, session);
    var tracks = preflight ? options.Included(session) : session.Tracks;
    var media = MediaIDs(session);
    var missing = Missing(session, tracks, media, options.Overrides);
    var details = Counts(session, tracks, media);
    details["unavailableMediaCount"] = missing.Count;
    details["versionsTakesConflict"] = false;
    SendChunks("relinkRowsChunk", missing, details, "relinkRows", new() { ["field"] = "missingMedia", ["rowCount"] = missing.Count });
    if (!preflight)
    {
        var roster = Roster(session, media);
        SendChunks("trackSelectorChunk", roster, details, "trackSelector", new() { ["rowCount"] = roster["rows"]!.AsArray().Count });
    }
    else
    {
        var plugins = PluginCatalog.SessionRows(tracks, (string?)request["targetPath"] is { } target ? Path.GetExtension(target).TrimStart('.') : "");
        details["pluginSummary"] = options.PluginConversion ? PluginCatalog.Summary(plugins) : "Plug-in conversion is off";
        SendChunks("presentationChunk", Presentation(tracks, missing, plugins, details), details, "presentation", []);
    }
    Progress("reading", 2, 2);
    return details;
}

JsonObject Convert(JsonObject request, byte[] draft, byte[]? contextFrame)
{
    var context = contextFrame is null ? null : JsonNode.Parse(contextFrame)?.AsObject();
    if (context is null || (string?)context["sessionID"] != (string?)request["broker"]?["sessionID"] ||
        (string?)context["draftHash"] != Fnv1a64(draft))
        throw new EngineFailure("jobContextRejected", "The conversion was not authorised by the licence component.");
    var session = ReaperSession.Read((string)request["sourcePath"]!);
    var targetPath = Path.GetFullPath((string)request["targetPath"]!);
    var options = Options.From(request, session);
    var tracks = options.Included(session);
    if (tracks.Count == 0) throw new EngineFailure("noTracksIncluded", "No tracks are included in the conversion.");
    var media = MediaIDs(session);
    var directory = Path.GetDirectoryName(targetPath)!;
    Directory.CreateDirectory(directory);
    var copied = 0;
    string? Reference(SessionItem item)
    {
        if (item.File is null) return null;
        var resolved = session.Resolve(item.File);
        var source = options.Overrides.GetValueOrDefault(media[resolved], resolved);
        var video = Path.GetExtension(source).ToLowerInvariant() is ".mp4" or ".mov" or ".avi";
        if (!options.CopyMedia || video && !options.CopyVideo || !File.Exists(source)) return source;
        var folder = video ? options.VideoFolder : options.AudioFolder;
        Directory.CreateDirectory(Path.Combine(directory, folder));
        File.Copy(source, Path.Combine(directory, folder, Path.GetFileName(source)), overwrite: true);
        Progress("copyingMedia", ++copied, copied);
        return Path.Combine(folder, Path.GetFileName(source));
    }
    session.Write(targetPath, tracks, Reference);
    var details = Counts(session, tracks, media);
    var missing = Missing(session, tracks, media, options.Overrides);
    var plugins = PluginCatalog.SessionRows(tracks, Path.GetExtension(targetPath).TrimStart('.'));
    details["outputPath"] = targetPath;
    details["entitlement"] = (string?)context["entitlement"];
    details["pluginSummary"] = PluginCatalog.Summary(plugins);
    details["completedSessionReady"] = true;
    details["completedSessionCount"] = plugins.Count;
    foreach (var row in plugins) Send("completedSessionPlugin", row.DeepClone());
    SendChunks("presentationChunk", Presentation(tracks, missing, plugins, details), details, "presentation", []);
    Progress("writing", 1, 1);
    return details;
}

JsonObject RelinkPreview(JsonObject request)
{
    var session = ReaperSession.Read((string)request["sourcePath"]!);
    var media = MediaIDs(session);
    var mode = (string?)request["matchMode"] ?? "name";
    var matchFormat = (bool?)request["matchFormat"] == true;
    var folders = request["searchFolders"]!.AsArray().Select(folder => (string)folder!).Where(Directory.Exists).ToArray();
    var items = Missing(session, session.Tracks, media, new Dictionary<string, string>());
    foreach (var item in items.Select(node => node!.AsObject()))
    {
        var name = (string)item["name"]!;
        var candidates = new JsonArray();
        // Sessions in REAPER's text form carry no file IDs, so only name matching can find candidates.
        if (mode == "name")
            foreach (var path in folders.SelectMany(folder => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)))
            {
                var sameName = Path.GetFileNameWithoutExtension(path).Equals(Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase);
                var sameFormat = Path.GetExtension(path).Equals(Path.GetExtension(name), StringComparison.OrdinalIgnoreCase);
                if (sameName && (sameFormat || !matchFormat))
                    candidates.Add(new JsonObject { ["path"] = path, ["matchedById"] = false, ["matchedByName"] = true, ["formatMatches"] = sameFormat });
            }
        item["candidates"] = candidates;
    }
    var details = new JsonObject();
    SendChunks("relinkRowsChunk", items, details, "relinkRows", new() { ["field"] = "items", ["rowCount"] = items.Count });
    return details;
}

Dictionary<string, string> MediaIDs(ReaperSession session)
{
    var ids = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var item in session.Tracks.SelectMany(track => track.Items).Where(item => item.File is not null))
        ids.TryAdd(session.Resolve(item.File!), "m" + (ids.Count + 1));
    return ids;
}

JsonArray Missing(ReaperSession session, IEnumerable<SessionTrack> tracks, Dictionary<string, string> media, IReadOnlyDictionary<string, string> overrides)
{
    var rows = new JsonArray();
    foreach (var path in tracks.SelectMany(track => track.Items).Where(item => item.File is not null)
        .Select(item => session.Resolve(item.File!)).Distinct())
    {
        if (File.Exists(overrides.GetValueOrDefault(media[path], path))) continue;
        rows.Add(new JsonObject { ["id"] = media[path], ["name"] = Path.GetFileName(path), ["kind"] = "audio", ["candidates"] = new JsonArray() });
    }
    return rows;
}

JsonObject Counts(ReaperSession session, IReadOnlyList<SessionTrack> tracks, Dictionary<string, string> media)
{
    var items = tracks.SelectMany(track => track.Items).ToArray();
    return new JsonObject
    {
        ["trackCount"] = tracks.Count,
        ["poolFileCount"] = items.Where(item => item.File is not null).Select(item => session.Resolve(item.File!)).Distinct().Count(),
        ["audioClipCount"] = items.Count(item => !item.Midi),
        ["midiClipCount"] = items.Count(item => item.Midi),
        ["sampleRate"] = session.SampleRate
    };
}

JsonObject Roster(ReaperSession session, Dictionary<string, string> media)
{
    var end = session.Tracks.SelectMany(track => track.Items).Select(item => item.Position + item.Length).DefaultIfEmpty(0).Max();
    var rows = new JsonArray();
    foreach (var track in session.Tracks)
        rows.Add(new JsonObject
        {
            ["id"] = track.Id, ["name"] = track.Name, ["kind"] = track.Children.Count > 0 ? "folder" : "audio",
            ["format"] = "stereo", ["output"] = track.Parent?.Name ?? "Master", ["color"] = "#FF8E8E93",
            ["active"] = true, ["hidden"] = false, ["solo"] = false, ["soloSafe"] = false,
            ["mute"] = new JsonArray(), ["required"] = new JsonArray(), ["feeders"] = new JsonArray(),
            ["children"] = Array(track.Children.Select(child => child.Id)), ["depth"] = track.Depth,
            ["inserts"] = new JsonArray(track.Effects.Select((effect, index) =>
                (JsonNode)new JsonObject { ["index"] = index, ["label"] = effect, ["destinations"] = new JsonArray() }).ToArray()),
            ["sends"] = new JsonArray(),
            ["clips"] = new JsonArray(track.Items.Select(item => (JsonNode)new JsonObject
            {
                ["start"] = item.Position, ["end"] = item.Position + item.Length, ["name"] = item.Name, ["color"] = "#FF8E8E93"
            }).ToArray()),
            ["mediaIDs"] = Array(track.Items.Where(item => item.File is not null).Select(item => media[session.Resolve(item.File!)]).Distinct())
        });
    return new JsonObject
    {
        ["schemaVersion"] = 1, ["rows"] = rows, ["start"] = 0, ["end"] = end, ["contentEnd"] = end, ["sessionLength"] = end,
        ["startTimecode"] = 0, ["rulerMode"] = 0, ["counterMode"] = 1, ["sampleRate"] = session.SampleRate,
        ["frameRate"] = new JsonObject { ["numerator"] = 30, ["denominator"] = 1, ["drop"] = false },
        ["tempo"] = new JsonArray(new JsonObject { ["tick"] = 0, ["bpm"] = session.Tempo, ["linear"] = false, ["time"] = 0 }),
        ["meter"] = new JsonArray(new JsonObject { ["tick"] = 0, ["bar"] = 1, ["numerator"] = session.Numerator, ["denominator"] = session.Denominator }),
        ["barOffset"] = 0
    };
}

JsonObject Presentation(IReadOnlyList<SessionTrack> tracks, JsonArray missing, IReadOnlyList<JsonObject> plugins, JsonObject details)
{
    JsonObject Category(string id, string severity, string title, string summary, string heading, IEnumerable<string> rows)
    {
        var list = rows.ToArray();
        return new JsonObject
        {
            ["id"] = id, ["severity"] = severity, ["title"] = title, ["count"] = list.Length, ["summary"] = summary,
            ["problems"] = new JsonArray(new JsonObject
            {
                ["key"] = id, ["heading"] = heading,
                ["rows"] = new JsonArray(list.Select(row => (JsonNode)new JsonObject { ["area"] = id, ["text"] = row }).ToArray())
            })
        };
    }
    JsonObject Section(string id, string title, string caption, params JsonObject[] categories) => new()
    {
        ["id"] = id, ["title"] = title, ["caption"] = caption, ["categories"] = new JsonArray(categories)
    };
    var worth = new List<JsonObject>();
    if (tracks.Count == 0)
        worth.Add(Category("noTracks", "error", "No tracks included", "No tracks are included. Include at least one track in Filters.",
            "Included tracks", []));
    if (missing.Count > 0)
        worth.Add(Category("missingMedia", "warning", "Missing media", $"{missing.Count} media files are missing and stay offline.",
            "Missing files", missing.Select(row => (string)row!["name"]!)));
    var attention = plugins.Where(row => (bool)row["needsAttention"]!).Select(row => (string)row["name"]!).ToArray();
    return new JsonObject
    {
        ["sections"] = new JsonArray(
            Section("automatic", "Handled automatically", "",
                Category("tracks", "info", "Tracks", $"{tracks.Count} tracks convert", "Tracks", tracks.Select(track => track.Name)),
                Category("media", "info", "Media", $"{(int)details["poolFileCount"]!} media files are referenced", "Media references", [])),
            Section("worthALook", "Worth a Look", "Items that may need your attention.", worth.ToArray()),
            Section("plugins", "Plug-ins", "Plug-ins used by the included tracks.",
                Category("plugins", attention.Length > 0 ? "warning" : "info", "Plug-ins", PluginCatalog.Summary(plugins),
                    "Plug-ins that need attention", attention))),
        ["errorCount"] = tracks.Count == 0 ? 1 : 0
    };
}

void SendChunks(string type, JsonNode value, JsonObject details, string field, JsonObject metadata)
{
    var bytes = Encoding.UTF8.GetBytes(value.ToJsonString());
    const int size = 256 * 1024;
    var count = Math.Max(1, (bytes.Length + size - 1) / size);
    for (var index = 0; index < count; index++)
        Send(type, new JsonObject
        {
            ["index"] = index, ["count"] = count,
            ["data"] = System.Convert.ToBase64String(bytes, index * size, Math.Min(size, bytes.Length - index * size))
        });
    metadata["encoding"] = "base64-json";
    metadata["chunkCount"] = count;
    metadata["byteCount"] = bytes.Length;
    details[field] = metadata;
}

void Progress(string phase, long completed, long total) =>
    Send("progress", new JsonObject { ["phase"] = phase, ["completed"] = completed, ["total"] = total, ["code"] = phase });

void Send(string type, JsonNode payload)
{
    var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["type"] = type, ["payload"] = payload }.ToJsonString());
    var header = new byte[4];
    BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
    output.Write(header);
    output.Write(bytes);
    output.Flush();
}

static byte[]? ReadFrame(Stream stream)
{
    var header = new byte[4];
    if (stream.ReadAtLeast(header, 4, throwOnEndOfStream: false) < 4) return null;
    var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
    stream.ReadExactly(payload);
    return payload;
}

static JsonArray Array(IEnumerable<string> values) => new(values.Select(value => (JsonNode)JsonValue.Create(value)!).ToArray());

// The licence component signs an FNV-1a 64 hash of the draft request.
static string Fnv1a64(byte[] data)
{
    var hash = 14695981039346656037UL;
    foreach (var value in data) hash = (hash ^ value) * 1099511628211UL;
    return hash.ToString("x16");
}

internal sealed class EngineFailure(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

internal sealed record Options(bool CopyMedia, bool CopyVideo, string AudioFolder, string VideoFolder, bool PluginConversion,
    IReadOnlySet<string> Excluded, IReadOnlyDictionary<string, string> Overrides)
{
    public static Options From(JsonObject request, ReaperSession session)
    {
        var options = request["options"]?.AsObject();
        var trackData = options?["trackData"]?.AsObject();
        return new Options(
            (bool?)options?["copyMedia"] == true, (bool?)options?["copyVideo"] == true,
            (string?)options?["audioFolderName"] ?? "Audio", (string?)options?["videoFolderName"] ?? "Video",
            (bool?)options?["pluginConversion"] != false,
            (trackData?["excludedTrackIDs"]?.AsArray() ?? []).Select(id => (string)id!).ToHashSet(StringComparer.Ordinal),
            (options?["mediaPathOverrides"]?.AsObject() ?? []).ToDictionary(pair => pair.Key, pair => (string)pair.Value!));
    }

    public IReadOnlyList<SessionTrack> Included(ReaperSession session) =>
        session.Tracks.Where(track => !Excluded.Contains(track.Id)).ToArray();
}
