// Stand-in for Interchanger's online service, which is not part of this repository. It serves, on
// 127.0.0.1 only, the latest-version row that the update check asks for (from service-data.json) and the
// support API that SupportClient calls, keeping reports in memory. A reply can be posted to a report
// (POST /functions/v1/support/reports/{id}/replies {"body": "..."}), which marks it unread.
//
// Usage: Interchanger.Service --port 5080 [--anon-key KEY] [--data FILE]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

string Argument(string name, string fallback) =>
    args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault() ?? fallback;

var port = int.Parse(Argument("--port", "5080"));
var anonKey = Argument("--anon-key", "interchanger-public-anon-key");
var data = JsonNode.Parse(File.ReadAllText(Argument("--data", Path.Combine(AppContext.BaseDirectory, "service-data.json"))))!;
var baseURL = $"http://127.0.0.1:{port}";
var knownIssues = data["knownIssues"]!.AsArray();
var reports = new List<JsonObject>();
var owners = new Dictionary<string, string>();
var uploads = new Dictionary<string, byte[]>();
const int PageSize = 2;

using var listener = new HttpListener();
listener.Prefixes.Add(baseURL + "/");
listener.Start();
Console.WriteLine($"Listening on {baseURL}");
while (true)
{
    var context = await listener.GetContextAsync();
    var (status, body) = Handle(context.Request);
    var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

(int, JsonNode) Handle(HttpListenerRequest request)
{
    var path = request.Url!.AbsolutePath;
    if (request.Headers["apikey"] != anonKey) return (401, Error("Invalid API key"));
    if (request.HttpMethod == "GET" && path == "/rest/v1/app_config")
        return request.QueryString["key"] == "eq.latest_version"
            ? (200, data["appConfig"]!.DeepClone())
            : (200, new JsonArray());
    const string support = "/functions/v1/support/";
    if (!path.StartsWith(support, StringComparison.Ordinal)) return (404, Error("Not found"));
    var identity = request.Headers["Authorization"] is { } bearer && bearer.StartsWith("Bearer ", StringComparison.Ordinal)
        ? "user:" + bearer[7..]
        : request.Headers["X-Guest-Id"] is { Length: > 0 } guest ? "guest:" + guest : null;
    if (identity is null) return (401, Error("No support identity"));
    var parts = path[support.Length..].Split('/');
    var input = request.HasEntityBody ? ReadBody(request) : [];
    JsonObject? Report(string id) => reports.FirstOrDefault(report =>
        ((string)report["public_id"]! == id || (string)report["id"]! == id) && owners[(string)report["id"]!] == identity);
    switch (request.HttpMethod, parts)
    {
        case ("GET", ["known-issues"]):
            return (200, Page(knownIssues.Select(issue => issue!), request.QueryString["cursor"]));
        case ("GET", ["reports"]):
            return (200, Page(reports.Where(report => owners[(string)report["id"]!] == identity && (string)report["state"]! == "received")
                .OrderByDescending(report => (string)report["last_activity_at"]!), request.QueryString["cursor"]));
        case ("GET", ["reports", var id]):
            return Report(id) is { } shown ? (200, shown.DeepClone()) : (404, Error("Report not found"));
        case ("POST", ["reports", var id, "read"]) when Report(id) is { } found:
            found["unread"] = false;
            return (200, new JsonObject { ["unread"] = false });
        case ("DELETE", ["reports", var id]) when Report(id) is { } found:
            reports.Remove(found);
            return (200, new JsonObject { ["deletion_scheduled"] = true });
        case ("POST", ["reports", var id, "replies"]) when Report(id) is { } found:
            var reply = JsonNode.Parse(input)!;
            found["messages"]!.AsArray().Add(Message((string?)reply["author"] ?? "Interchanger Support", (string)reply["body"]!));
            found["unread"] = true;
            found["last_activity_at"] = Now();
            return (200, found.DeepClone());
        case ("POST", ["reports"]):
            return (200, Create(JsonNode.Parse(input)!.AsObject(), identity));
        case ("PUT", ["uploads", var attachment]) when uploads.ContainsKey(attachment):
            uploads[attachment] = input;
            return (200, new JsonObject());
        case ("POST", ["reports", var id, "finalize"]) when Report(id) is { } found:
            foreach (var item in JsonNode.Parse(input)!["attachments"]!.AsArray())
            {
                var stored = uploads.GetValueOrDefault((string)item!["attachment_id"]!);
                if (stored is null || stored.Length != (int)item["bytes"]! ||
                    Convert.ToHexString(SHA256.HashData(stored)).ToLowerInvariant() != (string)item["sha256"]!)
                    return (422, Error("An attachment does not match its declaration."));
            }
            found["state"] = "received";
            return (200, new JsonObject { ["public_id"] = found["public_id"]!.DeepClone(), ["state"] = "received", ["id"] = found["id"]!.DeepClone() });
        case ("POST", ["link-guest"]) when identity.StartsWith("user:", StringComparison.Ordinal):
            var guestIdentity = "guest:" + (string)JsonNode.Parse(input)!["guest_id"]!;
            foreach (var key in owners.Where(owner => owner.Value == guestIdentity).Select(owner => owner.Key).ToArray()) owners[key] = identity;
            return (200, new JsonObject());
        default:
            return (404, Error("Not found"));
    }
}

JsonObject Create(JsonObject input, string identity)
{
    var draft = input["draft"]!.AsObject();
    var id = Guid.NewGuid().ToString();
    var publicId = "R-" + (1000 + owners.Count);
    var source = (string?)draft["source"];
    var target = (string?)draft["target"];
    var report = new JsonObject
    {
        ["id"] = id, ["public_id"] = publicId, ["state"] = "awaiting_uploads",
        ["title"] = draft["summary"]?.DeepClone(), ["category"] = draft["category"]?.DeepClone(),
        ["description"] = null, ["what_happened"] = draft["what_happened"]?.DeepClone(), ["created_at"] = Now(),
        ["direction"] = string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target) ? null : new JsonObject { ["source"] = source, ["target"] = target },
        ["app_version"] = input["app_version"]?.DeepClone(), ["build"] = 0, ["channel"] = input["channel"]?.DeepClone(),
        ["user_status"] = "open", ["unread"] = false, ["last_activity_at"] = Now(),
        ["messages"] = new JsonArray(Message("You", (string?)draft["what_happened"] ?? ""))
    };
    reports.Add(report);
    owners[id] = identity;
    var slots = new JsonArray();
    foreach (var attachment in input["attachments"]!.AsArray())
    {
        var attachmentId = Guid.NewGuid().ToString("N");
        uploads[attachmentId] = [];
        slots.Add(new JsonObject
        {
            ["attachment_id"] = attachmentId, ["declared_sha256"] = attachment!["declared_sha256"]!.DeepClone(),
            ["url"] = $"{baseURL}/functions/v1/support/uploads/{attachmentId}", ["expires_at"] = DateTimeOffset.UtcNow.AddHours(1).ToString("O")
        });
    }
    return new JsonObject { ["id"] = id, ["public_id"] = publicId, ["upload_slots"] = slots };
}

JsonObject Page(IEnumerable<JsonNode> items, string? cursor)
{
    var start = int.TryParse(cursor, out var offset) ? offset : 0;
    var all = items.ToArray();
    var page = all.Skip(start).Take(PageSize).Select(item => item.DeepClone()).ToArray();
    return new JsonObject
    {
        ["items"] = new JsonArray(page),
        ["next_cursor"] = start + PageSize < all.Length ? (start + PageSize).ToString() : null
    };
}

static byte[] ReadBody(HttpListenerRequest request)
{
    using var memory = new MemoryStream();
    request.InputStream.CopyTo(memory);
    return memory.ToArray();
}

static JsonObject Message(string author, string body) => new() { ["author"] = author, ["body"] = body, ["created_at"] = Now() };

static string Now() => DateTimeOffset.UtcNow.ToString("O");

static JsonObject Error(string message) => new() { ["error"] = message };
