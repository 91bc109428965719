/*
 * Runs the engine executable from the build output through EngineProtocolClient against a
 * REAPER-text session built fresh in a temporary folder for each test, and checks what the client
 * parses from the results: capabilities, inspection details and the track roster, preflight
 * sections, conversion output, relink candidates and plug-in mapping preferences. Each test gets
 * its own instance, so the constructor builds the fixture and Dispose removes it. Two tests swap
 * the real engine for small shell scripts to check cancellation and how a crash is reported. The
 * last test checks the native licence bridge on its own.
 */
using System.Diagnostics;
using System.Text.Json;
using Interchanger.Windows;
using Xunit;

namespace Interchanger.Windows.Tests;

public sealed class EngineProtocolTests : IDisposable
{
    /// <summary>
    /// A new temporary folder per test instance; everything the tests write, including conversion
    /// output, lives under it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("interchanger-engine-").FullName;
    /// <summary>
    /// The executable name carries .exe only on Windows.
    /// </summary>
    private readonly EngineProtocolClient client = new(Path.Combine(AppContext.BaseDirectory,
        OperatingSystem.IsWindows() ? "Interchanger.Engine.exe" : "Interchanger.Engine"));
    private readonly string session;

    public EngineProtocolTests()
    {
        // The variable is process-wide, so the next test's constructor replaces it with a file in
        // that test's own folder.
        Environment.SetEnvironmentVariable("INTERCHANGER_ENGINE_STATE", Path.Combine(root, "engine-state.json"));
        Directory.CreateDirectory(Path.Combine(root, "Media"));
        // Only kick.wav is created, so Media/vox.wav, which the Vox item refers to, stays missing.
        File.WriteAllText(Path.Combine(root, "Media", "kick.wav"), "kick");
        session = Path.Combine(root, "Song.rpp");
        // In this text form, ISBUS 1 1 opens a folder at Drums, so Kick becomes its child, and
        // ISBUS 2 -1 closes one level, so Vox is back at the top. Item FILE paths are relative to
        // the session's folder.
        File.WriteAllText(session, """
            <REAPER_PROJECT 0.1 "7.0"
              TEMPO 100 3 4
              SAMPLERATE 44100 0 0
              <TRACK {drums}
                NAME "Drums"
                ISBUS 1 1
                <FXCHAIN
                  <VST "VST3: ReaEQ (Cockos)" reaeq.vst3 0
                  >
                >
              >
              <TRACK {kick}
                NAME "Kick"
                ISBUS 2 -1
                <FXCHAIN
                  <VST "VST3: Mystery Box (Nobody)" mystery.vst3 0
                  >
                >
                <ITEM
                  POSITION 0
                  LENGTH 4
                  NAME "kick"
                  <SOURCE WAVE
                    FILE "Media/kick.wav"
                  >
                >
              >
              <TRACK {vox}
                NAME "Vox"
                <ITEM
                  POSITION 2
                  LENGTH 8
                  NAME "vox"
                  <SOURCE WAVE
                    FILE "Media/vox.wav"
                  >
                >
              >
            >
            """);
    }

    /// <summary>
    /// xUnit calls this after each test.
    /// </summary>
    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Each call builds a new options object; the trailing IDs name tracks to leave out, and "Audio
    /// Files" is the folder name media is copied into.
    /// </summary>
    private static EngineRequestOptions Options(bool copyMedia = false, params string[] excluded) =>
        new(copyMedia, false, "Audio Files", "Video Files", new EngineTrackDataOptions { ExcludedTrackIDs = excluded });

    [Fact]
    public async Task CapabilitiesNameFormatsOperationsAndOverlapControls()
    {
        var capabilities = await client.GetCapabilitiesAsync(CancellationToken.None);
        Assert.Contains("npr", capabilities.TargetFormats);
        Assert.Contains("relinkPreview", capabilities.Operations);
        // The first call passes the source format in upper case.
        Assert.True(capabilities.OverlapFor("RPP", "ptx").Extra);
        Assert.False(capabilities.OverlapFor("ptx", "rpp").Trim);

        // The Runtime folder is never created, so starting the client with this path fails.
        var missing = Path.Combine(root, "Runtime", "Interchanger.Engine.exe");
        var error = await Assert.ThrowsAnyAsync<Exception>(() => new EngineProtocolClient(missing).GetCapabilitiesAsync(CancellationToken.None));
        Assert.Equal("The internal engine is missing. Reinstall Interchanger.", WindowsPresentationPlan.EngineStartupFailure(error, missing));
    }

    [Fact]
    public async Task InspectReportsCountsRosterAndMissingMedia()
    {
        var steps = new List<EngineProgress>();
        // SynchronousProgress adds each step to the list as it is reported, so the list is filled
        // by the time the await returns.
        var result = await client.InspectAsync(session, new SynchronousProgress(steps.Add), CancellationToken.None);
        Assert.Equal("succeeded", result.Status);
        Assert.NotEmpty(steps);
        var details = result.Details!.Value;
        // Three tracks; the pool holds two files, kick.wav and vox.wav, one per item.
        Assert.Equal(3, details.GetProperty("trackCount").GetInt32());
        Assert.Equal(2, details.GetProperty("poolFileCount").GetInt32());
        Assert.Equal(44100, details.GetProperty("sampleRate").GetInt32());
        // Roster rows keep the session's order, and their IDs are the TRACK tokens with the braces
        // removed.
        Assert.Equal(["drums", "kick", "vox"], result.TrackSelector!.Rows.Select(row => row.Id));
        Assert.Equal(["kick"], result.TrackSelector.Rows[0].Children);
        // The label "VST3: ReaEQ (Cockos)" is reduced to its name, with the format prefix and the
        // maker in parentheses dropped.
        Assert.Equal(["ReaEQ"], result.TrackSelector.Rows[0].Inserts.Select(slot => slot.Label));
        // Only vox.wav is missing, and it is tied to the Vox row (Rows[2]) through its media ID.
        var missing = Assert.Single(EngineProtocolClient.ParseRelinkItems(details, "missingMedia"));
        Assert.Equal("vox.wav", missing.Name);
        Assert.Equal(result.TrackSelector.Rows[2].MediaIDs, [missing.Identity]);
    }

    [Fact]
    public async Task PreflightPresentsSectionsAndAnErrorWithNoTrackIncluded()
    {
        var target = Path.Combine(root, "out", "Song.ptx");
        var result = await client.PreflightAsync(session, target, Options(), null, CancellationToken.None);
        Assert.Equal(["automatic", "worthALook", "plugins"], result.Presentation!.Sections.Select(section => section.Id));
        Assert.Equal(0, result.Presentation.ErrorCount);
        Assert.Equal("2 plug-ins · 1 need attention", result.Details!.Value.GetProperty("pluginSummary").GetString());

        // Leaving out all three track IDs leaves nothing to convert, which is reported as a single
        // error.
        var none = await client.PreflightAsync(session, target, Options(false, "drums", "kick", "vox"), null, CancellationToken.None);
        Assert.Equal(1, none.Presentation!.ErrorCount);
        Assert.Contains(none.Presentation.Sections.SelectMany(section => section.Categories), category => category.Severity == "error");
    }

    [Fact]
    public async Task ConvertInTrialWritesTheIncludedTracksAndCopiesMedia()
    {
        var target = Path.Combine(root, "out", "Song.ptx");
        // Vox is excluded, so the missing vox.wav no longer matters, and kick.wav is copied beside
        // the output.
        var result = await client.ConvertAsync(session, target, Options(copyMedia: true, "vox"), null, CancellationToken.None);
        Assert.Equal("succeeded", result.Status);
        Assert.Equal(target, WindowsPresentationPlan.CompletedOutputPath(target, result));
        var written = File.ReadAllText(target);
        Assert.Contains("NAME \"Kick\"", written);
        Assert.DoesNotContain("Vox", written);
        // The copied file sits in the "Audio Files" folder named in Options, next to the output,
        // and keeps the content "kick".
        Assert.Equal("kick", File.ReadAllText(Path.Combine(root, "out", "Audio Files", "kick.wav")));
        Assert.Equal(2, result.Details!.Value.GetProperty("completedSessionPlugins").GetArrayLength());

        // Reading the output back checks the written hierarchy: Drums is still Kick's parent
        // without Vox. Its media resolves against the output's folder, so no media is missing.
        var converted = await client.InspectAsync(target, null, CancellationToken.None);
        Assert.Equal(["Drums", "Kick"], converted.TrackSelector!.Rows.Select(row => row.Name));
        Assert.Equal(["kick"], converted.TrackSelector.Rows[0].Children);
        Assert.Empty(EngineProtocolClient.ParseRelinkItems(converted.Details, "missingMedia"));
    }

    [Fact]
    public async Task AFailedConversionCarriesTheEngineErrorAndItsLog()
    {
        // The content's first line is not <REAPER_PROJECT, so reading fails whatever the
        // extension; the expected text is the message ReaperSession.Read throws in that case.
        var broken = Path.Combine(root, "Broken.ptx");
        File.WriteAllText(broken, "not a session");
        var result = await client.ConvertAsync(broken, Path.Combine(root, "out", "Broken.rpp"), Options(), null, CancellationToken.None);
        Assert.Equal("failed", result.Status);
        Assert.Equal("The session is not in REAPER's text form.", result.DisplayText);
        Assert.Null(WindowsPresentationPlan.CompletedOutputPath(Path.Combine(root, "out", "Broken.rpp"), result));
        // The failure details carry an error code and the path of a diagnostic log, which must
        // exist on disk.
        var context = Interchanger.Windows.Support.SupportConversionContext.FromDetails("attempt", result.Details);
        Assert.Equal("sessionUnreadable", context.ErrorCode);
        Assert.True(File.Exists(context.DiagnosticLogPath));
    }

    [Fact]
    public async Task RelinkPreviewFindsAMovedFileInASearchFolder()
    {
        var moved = Path.Combine(root, "Elsewhere", "deep");
        Directory.CreateDirectory(moved);
        File.WriteAllText(Path.Combine(moved, "vox.wav"), "vox");
        // The search root is Elsewhere while the file sits in Elsewhere/deep, so a match needs a
        // search through subfolders.
        var item = Assert.Single(await client.RelinkPreviewAsync(session, [Path.Combine(root, "Elsewhere")], "name", true, false, CancellationToken.None));
        var candidate = Assert.Single(item.Candidates);
        Assert.Equal(Path.Combine(moved, "vox.wav"), candidate.Path);

        var options = Options() with { };
        // The override is keyed by the missing item's identity and maps it to the found path;
        // preflight then reports nothing missing.
        options.MediaPathOverrides = new Dictionary<string, string> { [item.Identity] = candidate.Path };
        var preflight = await client.PreflightAsync(session, Path.Combine(root, "Song.cpr"), options, null, CancellationToken.None);
        Assert.Empty(EngineProtocolClient.ParseRelinkItems(preflight.Details, "missingMedia"));
    }

    [Fact]
    public async Task PluginLibraryReflectsAPreferenceChange()
    {
        // Rows follow the order of the effects in the session: ReaEQ on Drums, then Mystery Box on
        // Kick.
        var library = await client.PluginLibraryAsync(session, CancellationToken.None, "ptx");
        var sessionRows = library.Details!.Value.GetProperty("session").EnumerateArray().ToArray();
        Assert.Equal(["ReaEQ", "Mystery Box"], sessionRows.Select(row => row.GetProperty("name").GetString()));
        Assert.False(sessionRows[0].GetProperty("needsAttention").GetBoolean());
        var pairIDs = PluginMappingNavigation.PairIDs(sessionRows[0]);
        Assert.Equal(2, library.Details.Value.GetProperty("mappings").EnumerateArray().Count(row => PluginMappingNavigation.Matches(row, pairIDs)));

        // Turning the mapping off disables every mapping in its "eq" group, and ReaEQ then needs
        // attention in the next library read.
        var changed = await client.PluginPreferenceAsync("eq.reaeq-eq3", false, "eq", CancellationToken.None);
        Assert.All(changed.Details!.Value.GetProperty("mappings").EnumerateArray().Where(row => row.GetProperty("groupID").GetString() == "eq"),
            row => Assert.False(row.GetProperty("groupEnabled").GetBoolean()));
        var after = await client.PluginLibraryAsync(session, CancellationToken.None, "ptx");
        Assert.True(after.Details!.Value.GetProperty("session")[0].GetProperty("needsAttention").GetBoolean());

        // The fifth argument names the direction; with no session given, the library still lists
        // the mappings.
        await client.PluginPreferenceAsync("eq.reaeq-eq3", true, "eq", CancellationToken.None, "reverse");
        var reversed = await client.PluginLibraryAsync(null, CancellationToken.None, "ptx");
        var mapping = reversed.Details!.Value.GetProperty("mappings").EnumerateArray().First(row => row.GetProperty("id").GetString() == "eq.reaeq-eq3");
        // The direction turned off by the first call stays off, and the one turned on by the
        // second call is on, in that order.
        Assert.Equal([false, true], mapping.GetProperty("directions").EnumerateArray().Select(direction => direction.GetProperty("active").GetBoolean()));
    }

    private string Script(string body)
    {
        // The fake engines are shell scripts and SetUnixFileMode below is not supported on
        // Windows, so the tests using them need a Unix system.
        var path = Path.Combine(root, "fake-engine.sh");
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public async Task CancellationEndsTheEngine()
    {
        var pidFile = Path.Combine(root, "pid");
        // The script writes its own process ID, then exec replaces the shell with sleep under that
        // same ID, so the ID written is the process that must be ended.
        var engine = new EngineProtocolClient(Script($"echo $$ > '{pidFile}'\nexec sleep 30"));
        using var cancellation = new CancellationTokenSource();
        var inspecting = engine.InspectAsync(session, null, cancellation.Token);
        while (!File.Exists(pidFile) || File.ReadAllText(pidFile).Trim().Length == 0) await Task.Delay(20);
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => inspecting);
        // The wait loop above ensures the ID was written before cancelling. GetProcessById throws
        // ArgumentException when no process has that ID, which means the engine has already ended.
        var pid = int.Parse(File.ReadAllText(pidFile));
        try
        {
            Assert.True(Process.GetProcessById(pid).WaitForExit(5000));
        }
        catch (ArgumentException)
        {
            // Already gone.
        }
    }

    [Fact]
    public async Task AnEngineThatEndsWithoutAResultReportsItsErrorOutput()
    {
        // The script reads its input to the end, writes to standard error and exits with code 3
        // without a result; the client's exception message must carry that error text.
        var engine = new EngineProtocolClient(Script("cat > /dev/null\necho 'engine broke: no codec' >&2\nexit 3"));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.InspectAsync(session, null, CancellationToken.None));
        Assert.Contains("engine broke: no codec", error.Message);
    }

    [Fact]
    public async Task TheLicenceComponentIsInTrialAndRefusesActivation()
    {
        // Trial is expected before and after activation: the key is refused with a message, and no
        // support token is given.
        Assert.Equal(NativeLicenseState.Trial, NativeLicenseBridge.CurrentState().State);
        var activation = await NativeLicenseBridge.ActivateAsync("ABCD-EFGH-IJKL");
        Assert.Equal(NativeLicenseState.Trial, activation.State);
        Assert.Equal("The license was not accepted.", activation.Message);
        Assert.Null(await NativeLicenseBridge.SupportTokenAsync());
    }

    /// <summary>
    /// Progress&lt;T&gt; would post each report to a captured context or to the thread pool, so the
    /// list might still be incomplete when the await returns; this calls the action directly
    /// instead.
    /// </summary>
    private sealed class SynchronousProgress(Action<EngineProgress> report) : IProgress<EngineProgress>
    {
        public void Report(EngineProgress value) => report(value);
    }
}
