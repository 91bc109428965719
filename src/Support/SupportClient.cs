/*
 * Talks to the support service over HTTP: it lists known issues and the user's reports, reads,
 * marks and deletes single reports, and files new reports with attachments. Every call goes
 * through SendAsync, which builds the URL, adds the key header and either a bearer token or a
 * guest id, sends JSON, and turns failures into SupportException. Filing a report takes three
 * requests in order: declare the report and its attachment hashes, upload each attachment to the
 * slot the service returns, then finalize with the slot ids. The guest id is a file under the
 * storage directory, created on the first request made without a token.
 */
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

/// <summary>
/// Single error type raised to callers; it wraps read, network and JSON failures with a short
/// user-facing message.
/// </summary>
internal sealed class SupportException : Exception
{
    internal SupportException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>
/// The support service: known issues, the user's reports and their messages, and new reports with
/// attachments. Identity is the licence's support token; without one, a guest id kept on this computer.
/// </summary>
internal sealed class SupportClient
{
    /// <summary>
    /// Web defaults make property matching case-insensitive on read, and snake_case maps names both
    /// ways, for example NextCursor to next_cursor and DeclaredSha256 to declared_sha256.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly System.Net.Http.HttpClient http;
    private readonly string serviceURL;
    private readonly Func<Task<SupportToken?>> tokenProvider;
    private readonly string storageDirectory;

    internal SupportClient(System.Net.Http.HttpClient? http = null, string? serviceURL = null,
        Func<Task<SupportToken?>>? tokenProvider = null, string? storageDirectory = null)
    {
        // A timeout on the default client shows up as TaskCanceledException, which SendAsync
        // reports as an unreachable service.
        this.http = http ?? new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        this.serviceURL = (serviceURL ?? WindowsServiceConstants.SupabaseURL()).TrimEnd('/');
        this.tokenProvider = tokenProvider ?? NativeLicenseBridge.SupportTokenAsync;
        this.storageDirectory = storageDirectory ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Interchanger");
    }

    /// <summary>
    /// A null or empty cursor asks for the first page.
    /// </summary>
    internal Task<SupportPage<SupportKnownIssue>> KnownIssuesAsync(string? cursor, CancellationToken cancellation) =>
        SendAsync<SupportPage<SupportKnownIssue>>(System.Net.Http.HttpMethod.Get, "known-issues" + Cursor(cursor), null, cancellation);

    internal Task<SupportPage<SupportReportDetail>> ReportsAsync(string? cursor, CancellationToken cancellation) =>
        SendAsync<SupportPage<SupportReportDetail>>(System.Net.Http.HttpMethod.Get, "reports" + Cursor(cursor), null, cancellation);

    internal Task<SupportReportDetail> ReportAsync(string publicId, CancellationToken cancellation) =>
        SendAsync<SupportReportDetail>(System.Net.Http.HttpMethod.Get, "reports/" + Uri.EscapeDataString(publicId), null, cancellation);

    /// <summary>
    /// The empty anonymous object sends "{}" as a JSON body rather than sending no body.
    /// </summary>
    internal Task<SupportReadResponse> MarkReadAsync(string publicId, CancellationToken cancellation) =>
        SendAsync<SupportReadResponse>(System.Net.Http.HttpMethod.Post, "reports/" + Uri.EscapeDataString(publicId) + "/read", new { }, cancellation);

    internal Task<SupportDeleteResponse> DeleteAsync(string publicId, CancellationToken cancellation) =>
        SendAsync<SupportDeleteResponse>(System.Net.Http.HttpMethod.Delete, "reports/" + Uri.EscapeDataString(publicId), null, cancellation);

    internal async Task<SupportCreated> CreateAsync(SupportDraft draft, IReadOnlyList<SupportLocalAttachment> attachments,
        IProgress<SupportUploadProgress>? progress, CancellationToken cancellation)
    {
        var declared = await SendAsync<SupportDeclared>(System.Net.Http.HttpMethod.Post, "reports", new
        {
            draft,
            AppVersion = typeof(SupportClient).Assembly.GetName().Version?.ToString(3) ?? "1.8.3",
            Channel = "windows",
            Attachments = attachments.Select(attachment => attachment.Declaration).ToArray()
        }, cancellation);
        // Slots are matched to attachments by SHA-256 string equality, and two attachments with
        // the same hash both match the first. ToArray runs the matching up front, so an unknown
        // slot throws before any upload starts.
        var mappings = declared.UploadSlots.Select(slot => new SupportUploadMapping(slot,
            attachments.FirstOrDefault(attachment => attachment.Sha256 == slot.DeclaredSha256)
                ?? throw new SupportException("The support service returned an unknown upload slot."))).ToArray();
        foreach (var mapping in mappings)
        {
            // Snapshot bytes are preferred so the uploaded bytes are the ones that were hashed;
            // without a snapshot the file is read again and may have changed since it was
            // declared.
            var bytes = mapping.Attachment.SnapshotBytes?.ToArray() ?? await ReadAsync(mapping.Attachment.Path, cancellation);
            // Progress is reported only twice per file, at zero and at the full length, with no
            // steps in between.
            progress?.Report(new SupportUploadProgress(mapping.Attachment.DisplayName, 0, bytes.Length));
            using var content = new System.Net.Http.ByteArrayContent(bytes);
            // The slot URL is used as it is, but it still carries the key header and the identity
            // header.
            await SendAsync<object>(System.Net.Http.HttpMethod.Put, mapping.Slot.Url, content, cancellation, absolute: true);
            progress?.Report(new SupportUploadProgress(mapping.Attachment.DisplayName, bytes.Length, bytes.Length));
        }
        // Finalize uses the internal Id from the declare answer, not the public id, and repeats
        // each attachment's size and hash for its slot.
        return await SendAsync<SupportCreated>(System.Net.Http.HttpMethod.Post, "reports/" + Uri.EscapeDataString(declared.Id) + "/finalize", new
        {
            Attachments = mappings.Select(mapping => new SupportFinalizeAttachment(
                mapping.Slot.AttachmentId, mapping.Attachment.Bytes, mapping.Attachment.Sha256)).ToArray()
        }, cancellation);
    }

    /// <summary>Moves the reports made as a guest to the licensed identity; only with a support token.</summary>
    internal async Task<bool> LinkGuestHistoryIfPaidAsync(CancellationToken cancellation)
    {
        // Unlike GuestId, this never creates the guest file; with no token or no file it returns
        // false and sends nothing.
        if (await tokenProvider() is null || !System.IO.File.Exists(GuestIdPath)) return false;
        await SendAsync<object>(System.Net.Http.HttpMethod.Post, "link-guest",
            new { GuestId = System.IO.File.ReadAllText(GuestIdPath).Trim() }, cancellation);
        return true;
    }

    internal static async Task<SupportLocalAttachment> AttachmentFromFileAsync(string path, string kind, CancellationToken cancellation)
    {
        // The hash is lowercase hex, 64 characters, so it compares as an exact string with the
        // slot's declared hash.
        var bytes = await ReadAsync(path, cancellation);
        return new SupportLocalAttachment(path, kind, System.IO.Path.GetFileName(path), bytes.Length,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant())
        {
            SnapshotBytes = bytes
        };
    }

    private static async Task<byte[]> ReadAsync(string path, CancellationToken cancellation)
    {
        try
        {
            return await System.IO.File.ReadAllBytesAsync(path, cancellation);
        }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only the file name goes into the message; other exception types propagate unchanged.
            throw new SupportException("The attachment could not be read: " + System.IO.Path.GetFileName(path), error);
        }
    }

    /// <summary>
    /// For example, a cursor of "a b" gives "?cursor=a%20b".
    /// </summary>
    private static string Cursor(string? cursor) =>
        string.IsNullOrEmpty(cursor) ? "" : "?cursor=" + Uri.EscapeDataString(cursor);

    private string GuestIdPath => System.IO.Path.Combine(storageDirectory, "support-guest-id");

    /// <summary>
    /// The id is written once and read back on later runs, so guest reports stay under one identity
    /// until they are linked.
    /// </summary>
    private string GuestId()
    {
        if (System.IO.File.Exists(GuestIdPath)) return System.IO.File.ReadAllText(GuestIdPath).Trim();
        System.IO.Directory.CreateDirectory(storageDirectory);
        var id = Guid.NewGuid().ToString();
        System.IO.File.WriteAllText(GuestIdPath, id);
        return id;
    }

    private async Task<T> SendAsync<T>(System.Net.Http.HttpMethod method, string path, object? body,
        CancellationToken cancellation, bool absolute = false)
    {
        try
        {
            using var request = new System.Net.Http.HttpRequestMessage(method,
                absolute ? path : serviceURL + "/functions/v1/support/" + path);
            request.Headers.Add("apikey", WindowsServiceConstants.SupabaseAnonKey());
            // The token provider is asked on every request, so a licence gained or lost takes
            // effect on the next call.
            if (await tokenProvider() is { } token)
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Token);
            else
                request.Headers.Add("X-Guest-Id", GuestId());
            // HttpContent, such as upload bytes, passes through untouched; any other non-null body
            // is serialized as JSON; null sends no body.
            request.Content = body as System.Net.Http.HttpContent ?? (body is null ? null : System.Net.Http.Json.JsonContent.Create(body, options: Json));
            using var response = await http.SendAsync(request, cancellation);
            var text = await response.Content.ReadAsStringAsync(cancellation);
            if (!response.IsSuccessStatusCode)
            {
                // The service's JSON "error" string is used when the body has one; otherwise the
                // status is shown, for example 404 gives "The support service answered 404."
                var message = text.Length > 0 && text.TrimStart().StartsWith('{')
                    ? System.Text.Json.JsonDocument.Parse(text).RootElement.TryGetProperty("error", out var error) ? error.GetString() : null
                    : null;
                throw new SupportException(message ?? $"The support service answered {(int)response.StatusCode}.");
            }
            // An empty body or a JSON null both end as the empty-answer error rather than a null
            // result.
            return (text.Length == 0 ? default : System.Text.Json.JsonSerializer.Deserialize<T>(text, Json))
                ?? throw new SupportException("The support service returned an empty answer.");
        }
        catch (Exception error) when (error is System.Net.Http.HttpRequestException or System.Text.Json.JsonException
            or TaskCanceledException && !cancellation.IsCancellationRequested)
        {
            // A TaskCanceledException raised after the caller cancelled is not caught, so it stays
            // a cancellation; SupportException thrown inside the try also passes through
            // unchanged.
            throw new SupportException("The support service could not be reached.", error);
        }
    }

    /// <summary>
    /// Shape of the declare answer: the report ids and one upload slot per attachment the service
    /// accepted.
    /// </summary>
    private sealed record SupportDeclared(string Id, string PublicId, IReadOnlyList<SupportUploadSlot> UploadSlots);
}
