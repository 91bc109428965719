using System.Net.Http.Json;
using Interchanger.Windows;
using Interchanger.Windows.Support;
using Xunit;

namespace Interchanger.Windows.Tests;

[Collection("service")]
public sealed class SupportServiceTests(ServiceFixture service) : IDisposable
{
    private readonly string storage = Directory.CreateTempSubdirectory("interchanger-support-").FullName;

    public void Dispose() => Directory.Delete(storage, recursive: true);

    /// <summary>
    /// The token callback yields the given token, or null for a guest, and storage is this test's
    /// directory unless another is passed.
    /// </summary>
    private SupportClient Client(string? directory = null, SupportToken? token = null) =>
        new(null, null, () => Task.FromResult(token), directory ?? storage);

    private static SupportDraft Draft(string summary) =>
        new(summary, "The conversion stopped.", "A converted session.", "Convert Song.rpp to Pro Tools.", "conversion", "rpp", "ptx");

    [Fact]
    public async Task UpdateCheckOffersANewerWindowsBuildOnly()
    {
        using var http = new HttpClient();
        var offer = await new WindowsUpdateClient(http).CheckAsync("1.8.3", CancellationToken.None);
        Assert.Equal("1.9.0", offer?.Version);
        Assert.EndsWith(".exe", offer!.DownloadURL.Query);
        Assert.Null(await new WindowsUpdateClient(http).CheckAsync("1.9.0", CancellationToken.None));
    }

    [Fact]
    public async Task AReportWithAnAttachmentIsCreatedAndListed()
    {
        var log = Path.Combine(storage, "engine.log");
        File.WriteAllText(log, "engine log line");
        // "engine log line" is 15 bytes, so the last progress report shows 15 of 15 sent.
        var attachment = await SupportClient.AttachmentFromFileAsync(log, "diagnosticLog", CancellationToken.None);
        var uploaded = new List<SupportUploadProgress>();
        var created = await Client().CreateAsync(Draft("Crash on convert"), [attachment], new Progress(uploaded.Add), CancellationToken.None);
        Assert.Equal("received", created.State);
        Assert.Equal(new SupportUploadProgress("engine.log", 15, 15), uploaded.Last());
        // Only one report is listed because this storage, and so its guest id, is new.
        var report = Assert.Single((await Client().ReportsAsync(null, CancellationToken.None)).Items);
        Assert.Equal(created.PublicId, report.PublicId);
        // DirectionText upper-cases the source and target keys and joins them with an arrow.
        Assert.Equal("RPP → PTX", report.DirectionText);
    }

    [Fact]
    public async Task AReplyMarksTheReportUnreadAndReadingClearsIt()
    {
        var created = await Client().CreateAsync(Draft("Question"), [], null, CancellationToken.None);
        using var http = new HttpClient();
        // Posts a reply straight to the service, authenticated with the anon key header and the
        // guest id that the client wrote into storage.
        var reply = new HttpRequestMessage(HttpMethod.Post, $"{service.URL}/functions/v1/support/reports/{created.PublicId}/replies")
        {
            Content = JsonContent.Create(new { body = "Could you send the session?" })
        };
        reply.Headers.Add("apikey", WindowsServiceConstants.SupabaseAnonKey());
        reply.Headers.Add("X-Guest-Id", File.ReadAllText(Path.Combine(storage, "support-guest-id")));
        (await http.SendAsync(reply)).EnsureSuccessStatusCode();

        var detail = await Client().ReportAsync(created.PublicId, CancellationToken.None);
        Assert.True(detail.Unread);
        Assert.Equal("Could you send the session?", detail.Messages[^1].Body);
        // MarkReadAsync returns the updated report, and a fresh read confirms that the service
        // kept the cleared flag.
        Assert.False((await Client().MarkReadAsync(created.PublicId, CancellationToken.None)).Unread);
        Assert.False((await Client().ReportAsync(created.PublicId, CancellationToken.None)).Unread);
    }

    [Fact]
    public async Task ADeletedReportIsGone()
    {
        var created = await Client().CreateAsync(Draft("Mistake"), [], null, CancellationToken.None);
        // After deletion is scheduled, the list is empty and fetching the report throws
        // SupportException.
        Assert.True((await Client().DeleteAsync(created.PublicId, CancellationToken.None)).DeletionScheduled);
        Assert.Empty((await Client().ReportsAsync(null, CancellationToken.None)).Items);
        await Assert.ThrowsAsync<SupportException>(() => Client().ReportAsync(created.PublicId, CancellationToken.None));
    }

    [Fact]
    public async Task KnownIssuesArePagedByCursor()
    {
        var first = await Client().KnownIssuesAsync(null, CancellationToken.None);
        Assert.Equal(["BUG-101", "BUG-102"], first.Items.Select(issue => issue.BugPublicId));
        // Passing the first page's cursor returns the remaining issue, and a null NextCursor marks
        // the last page.
        var second = await Client().KnownIssuesAsync(first.NextCursor, CancellationToken.None);
        Assert.Equal("BUG-103", Assert.Single(second.Items).BugPublicId);
        Assert.Equal(1840, first.Items[1].FixedBuild);
        Assert.Null(second.NextCursor);
    }

    [Fact]
    public async Task TheGuestIdIsKeptBetweenClientsAndLinkedOnlyWithAToken()
    {
        var created = await Client().CreateAsync(Draft("Guest report"), [], null, CancellationToken.None);
        Assert.Single((await Client().ReportsAsync(null, CancellationToken.None)).Items);
        var elsewhere = Directory.CreateTempSubdirectory("interchanger-other-").FullName;
        // A client with other storage has a different guest id and sees none of these reports.
        Assert.Empty((await Client(elsewhere).ReportsAsync(null, CancellationToken.None)).Items);

        // Linking without a token returns false.
        Assert.False(await Client().LinkGuestHistoryIfPaidAsync(CancellationToken.None));
        var token = new SupportToken("token-" + Guid.NewGuid(), "support", "identity", DateTimeOffset.UtcNow.AddHours(1));
        // A new token identity starts with no reports. After linking, even a client with other
        // storage finds the guest's report through that token.
        Assert.Empty((await Client(token: token).ReportsAsync(null, CancellationToken.None)).Items);
        Assert.True(await Client(token: token).LinkGuestHistoryIfPaidAsync(CancellationToken.None));
        Assert.Equal(created.PublicId, Assert.Single((await Client(elsewhere, token).ReportsAsync(null, CancellationToken.None)).Items).PublicId);
        Directory.Delete(elsewhere, true);
    }

    [Fact]
    public async Task RefusedAndUnreachableRequestsAreSupportExceptions()
    {
        // A refused request, an address where the test expects no service, and a missing
        // attachment file all surface as SupportException.
        await Assert.ThrowsAsync<SupportException>(() => Client().ReportAsync("R-0", CancellationToken.None));
        var closed = new SupportClient(null, "http://127.0.0.1:9", () => Task.FromResult<SupportToken?>(null), storage);
        await Assert.ThrowsAsync<SupportException>(() => closed.KnownIssuesAsync(null, CancellationToken.None));
        await Assert.ThrowsAsync<SupportException>(() => SupportClient.AttachmentFromFileAsync(Path.Combine(storage, "none.log"), "log", CancellationToken.None));
    }

    /// <summary>
    /// Calls the delegate inline rather than posting like Progress&lt;T&gt;, so the list is
    /// complete when CreateAsync returns.
    /// </summary>
    private sealed class Progress(Action<SupportUploadProgress> report) : IProgress<SupportUploadProgress>
    {
        public void Report(SupportUploadProgress value) => report(value);
    }
}

public sealed class SupportDraftTests
{
    [Fact]
    public void AFailedConversionsReportCarriesTheEngineErrorAndItsLog()
    {
        var details = System.Text.Json.JsonDocument.Parse(
            """{"errorCode":"sessionUnreadable","errorTextSafe":"The session is not in REAPER's text form.","diagnosticLogPath":"/tmp/engine.log"}""").RootElement;
        // Reads the error code, safe error text and diagnostic log path from the engine details
        // under the given attempt id.
        var context = SupportConversionContext.FromDetails("attempt-1", details);
        var draft = SupportDraft.ForConversionFailure(context, "rpp", "ptx", "shown failure");
        // The summary joins the upper-cased direction with the error code, and WhatHappened
        // prefers the engine's safe text over the shown failure.
        Assert.Equal("RPP → PTX conversion failed (sessionUnreadable)", draft.Summary);
        Assert.Equal("The session is not in REAPER's text form.", draft.WhatHappened);
        Assert.Equal(("rpp", "ptx", "/tmp/engine.log"), (draft.Source, draft.Target, draft.Conversion!.DiagnosticLogPath));
        // Without a context, the shown failure text becomes WhatHappened.
        Assert.Equal("shown failure", SupportDraft.ForConversionFailure(null, "rpp", "ptx", "shown failure").WhatHappened);
    }
}
