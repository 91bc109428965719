/*
 * Tests TrackSelectorState's automatic filters, draft and commit handling, and folder collapsing,
 * then SelectorTime clock labels. It also tests the ordered chunk transfers that reassemble base64
 * JSON from engine messages. Chunk builds one index/count/data message, and Send splits bytes into
 * equal slices sent in order. Metadata builds the summary object that Finish compares with what
 * arrived.
 */
using System.Text;
using System.Text.Json;
using Interchanger.Windows;
using Xunit;

namespace Interchanger.Windows.Tests;

public sealed class TrackSelectorTests
{
    [Fact]
    public void AutomaticFiltersExcludeHiddenInactiveAndMutedTracks()
    {
        var state = new TrackSelectorState();
        state.Load("/a.rpp", Rosters.Of(Rosters.Row("1", hidden: true), Rosters.Row("2", active: false), Rosters.Row("3", muted: true), Rosters.Row("4")));
        // No filter is active after Load, so all four rows are included.
        Assert.Equal(4, state.IncludedCount);
        // Hidden and inactive filters drop rows 1 and 2, and muted is off, so row 3 stays.
        state.SetAutomaticFilters(hidden: true, inactive: true, muted: false);
        Assert.Equal(2, state.IncludedCount);
        Assert.True(state.AutomaticallyExcluded("1"));
        // Selecting an automatically excluded row still reads "off", because the filter outranks
        // the manual choice.
        state.SetSelected("1", true);
        Assert.Equal("off", state.CheckState("1"));
        state.SetAutomaticFilters(false, false, true);
        // With only the muted filter on, row 3 is the sole effective exclusion.
        Assert.Equal(["3"], state.EffectiveExcluded);
    }

    [Fact]
    public void CommitKeepsTheDraftAndSurvivesAReloadOfTheSameSource()
    {
        var state = new TrackSelectorState();
        var roster = Rosters.Of(Rosters.Row("1"), Rosters.Row("2"));
        state.Load("/a.rpp", roster);
        // Toggle changes only the draft. Commit returns true when it copies a changed draft and
        // false when nothing differs.
        state.Toggle("2");
        Assert.True(state.HasDraftChanges);
        Assert.Empty(state.Committed);
        Assert.True(state.Commit());
        Assert.False(state.Commit());
        Assert.Equal(["2"], state.Committed);
        // "/A.rpp" differs only in case and counts as the same source, so the commit survives.
        // "/b.rpp" clears it.
        state.Load("/A.rpp", roster);
        Assert.Equal(["2"], state.Committed);
        state.Load("/b.rpp", roster);
        Assert.Empty(state.Committed);
        state.IncludeNone();
        Assert.Equal(0, state.IncludedCount);
    }

    [Fact]
    public void ClosedFoldersHideTheirWholeSubtree()
    {
        var state = new TrackSelectorState();
        state.Load("/a.rpp", Rosters.Of(Rosters.Row("bus", ["sub"]), Rosters.Row("sub", ["leaf"]), Rosters.Row("leaf"), Rosters.Row("other")));
        // Closing "bus" hides both its child "sub" and its grandchild "leaf".
        state.ToggleFolder("bus");
        Assert.Equal(["bus", "other"], state.VisibleRows().Select(row => row.Id));
        state.ToggleFolder("bus");
        // After reopening, closing the entire hierarchy also closes "sub"; "leaf" has no children,
        // so it is not recorded.
        state.ToggleFolder("bus", entireHierarchy: true);
        Assert.Equal(["bus", "sub"], state.Closed.Order());
        // Reopening only "bus" leaves "sub" closed, so "leaf" stays hidden.
        state.ToggleFolder("bus");
        Assert.Equal(["bus", "sub", "other"], state.VisibleRows().Select(row => row.Id));
    }

    [Fact]
    public void ClockLabelsInEveryFormat()
    {
        var roster = Rosters.Of();
        // At 120 bpm in 4/4, a beat is 0.5 s and a bar 2 s, so 2.0 s is bar 2 beat 1 and 2.5 s is
        // bar 2 beat 2 with zero ticks.
        Assert.Equal("2|1", SelectorTime.Label(roster, 2.0, 0));
        Assert.Equal("002|2|000", SelectorTime.Label(roster, 2.5, 0, counter: true));
        // Format 1 is minutes and seconds: 75.5 s gives 01:15.500.
        Assert.Equal("01:15.500", SelectorTime.Label(roster, 75.5, 1));
        // At 25 fps, 0.04 s is one frame, so 1.04 s shows one second and one frame.
        Assert.Equal("01:00:01:01", SelectorTime.Label(roster, 1.04, 2));
        Assert.Equal("1+09", SelectorTime.Label(roster, 1, 3));
        // Format 4 counts samples: 1.5 s × 48000 gives 72000.
        Assert.Equal("72000", SelectorTime.Label(roster, 1.5, 4));
        Assert.Equal("−00:01:01.500", SelectorTime.Duration(-61.5));
    }

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    private static JsonElement Chunk(int index, int count, byte[] data) =>
        Json($$"""{"index":{{index}},"count":{{count}},"data":"{{Convert.ToBase64String(data)}}"}""");

    private static void Send<T>(T transfer, byte[] bytes, int count) where T : OrderedChunkTransfer
    {
        // Ceiling division: 30 bytes in 2 chunks gives slices of 15, and a last slice may be
        // shorter.
        var size = (bytes.Length + count - 1) / count;
        for (var index = 0; index < count; index++)
            transfer.Append(Chunk(index, count, bytes.Skip(index * size).Take(size).ToArray()));
    }

    private static string Metadata(byte[] bytes, int count, string extra = "") =>
        $$"""{"encoding":"base64-json","chunkCount":{{count}},"byteCount":{{bytes.Length}}{{extra}}}""";

    [Fact]
    public void ChunkTransfersRefuseDisorderAndIncompleteCompletion()
    {
        var data = Encoding.UTF8.GetBytes("""{"sections":[],"errorCount":0}""");
        var presentation = new DiagnosticPresentationTransfer();
        // A transfer must start at index 0.
        Assert.Throws<InvalidDataException>(() => presentation.Append(Chunk(1, 2, data)));
        presentation.Append(Chunk(0, 2, data[..10]));
        // The chunk count declared by the first chunk cannot change mid-transfer.
        Assert.Throws<InvalidDataException>(() => presentation.Append(Chunk(1, 3, data[10..])));
        // Finishing after 1 of 2 chunks is refused, as is a finish message lacking the
        // presentation entry once chunks have arrived.
        Assert.Throws<InvalidDataException>(() => presentation.Finish(Json($$"""{"presentation":{{Metadata(data, 2)}}}""")));
        Assert.Throws<InvalidDataException>(() => presentation.Finish(Json("{}")));

        var complete = new DiagnosticPresentationTransfer();
        Send(complete, data, 2);
        Assert.Equal(0, complete.Finish(Json($$"""{"presentation":{{Metadata(data, 2)}}}"""))!.ErrorCount);
        // With no chunks and no presentation entry, Finish returns null instead of failing.
        Assert.Null(new DiagnosticPresentationTransfer().Finish(Json("{}")));
    }

    [Fact]
    public void RelinkRowsAndRosterArriveThroughTheirTransfers()
    {
        var rows = Encoding.UTF8.GetBytes("""[{"id":"m1","name":"a.wav","kind":"audio","candidates":[]}]""");
        var relink = new RelinkRowsTransfer();
        Send(relink, rows, 1);
        // Finish removes "relinkRows" and stores the decoded rows under the property named by
        // "field", keeping the other details.
        var details = relink.Finish(Json($$"""{"trackCount":2,"relinkRows":{{Metadata(rows, 1, ",\"field\":\"missingMedia\",\"rowCount\":1")}}}"""))!.Value;
        Assert.Equal("m1", details.GetProperty("missingMedia")[0].GetProperty("id").GetString());
        Assert.Equal(2, details.GetProperty("trackCount").GetInt32());
        Assert.False(details.TryGetProperty("relinkRows", out _));

        // The roster is serialised in camel case and split into three chunks.
        var roster = JsonSerializer.SerializeToUtf8Bytes(Rosters.Of(Rosters.Row("1", ["2"]), Rosters.Row("2")),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        var selector = new TrackSelectorTransfer();
        Send(selector, roster, 3);
        Assert.Equal(2, selector.Finish(Json($$"""{"trackSelector":{{Metadata(roster, 3, ",\"rowCount\":2")}}}""")).Rows.Count);
        var orphan = new TrackSelectorTransfer();
        var broken = JsonSerializer.SerializeToUtf8Bytes(Rosters.Of(Rosters.Row("1", ["missing"])),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        Send(orphan, broken, 1);
        // A child id that matches no row makes Finish reject the roster.
        Assert.Throws<InvalidDataException>(() => orphan.Finish(Json($$"""{"trackSelector":{{Metadata(broken, 1, ",\"rowCount\":1")}}}""")));
    }
}
