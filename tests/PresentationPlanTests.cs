/*
 * Checks the static helpers of WindowsPresentationPlan, which turn preferences, engine
 * capabilities and session details into what the window shows: sanitised folder names, output
 * paths in link and standalone modes, target choices, summary strings and filter checkbox
 * defaults. Each test calls the helpers directly with literal inputs, and only path strings are
 * built.
 */
using System.Text.Json;
using Interchanger.Windows;
using Xunit;

namespace Interchanger.Windows.Tests;

public sealed class PresentationPlanTests
{
    [Fact]
    public void FolderNamesAreSanitisedOrFallBack()
    {
        // The slash is dropped and the trailing tab trimmed, so "Audio/ Files\t" becomes "Audio
        // Files".
        Assert.Equal("Audio Files", WindowsPresentationPlan.SanitizeFolderName("Audio/ Files\t", "x"));
        // A name of only dots and spaces leaves nothing usable, so the fallback is returned, as it
        // is for null.
        Assert.Equal("fallback", WindowsPresentationPlan.SanitizeFolderName(" ..  ", "fallback"));
        Assert.Equal("fallback", WindowsPresentationPlan.SanitizeFolderName(null, "fallback"));
        Assert.Equal(new MediaFolderNames("Audio", "Video"), WindowsPresentationPlan.DefaultMediaFolders("npr"));
    }

    [Fact]
    public void OutputPlanInLinkMode()
    {
        var source = Path.Combine(Path.GetTempPath(), "songs", "Song.rpp");
        // With defaults the output goes beside the source, keeping the source's base name when the
        // name argument is empty and swapping the extension for the target key.
        var beside = WindowsPresentationPlan.OutputPlan(OutputPreferences.Defaults, source, "ptx", "", "");
        Assert.Equal(Path.Combine(Path.GetTempPath(), "songs", "Song.ptx"), beside.Path);
        var custom = OutputPreferences.Defaults with { LinkSaveInSourceFolder = false, LinkCustomDirectory = "/out" };
        // With a custom directory the given name "Mix" replaces the source's base name.
        Assert.Equal(Path.Combine("/out", "Mix.cpr"), WindowsPresentationPlan.OutputPlan(custom, source, "cpr", "Mix", "").Path);
        // An empty custom directory gives an empty path rather than a relative one.
        Assert.Equal("", WindowsPresentationPlan.OutputPlan(custom with { LinkCustomDirectory = "" }, source, "cpr", "", "").Path);
    }

    [Fact]
    public void OutputPlanInStandaloneMode()
    {
        // The third and fourth positions are the link custom directory and the standalone parent,
        // so this record writes under "/parent".
        var standalone = new OutputPreferences(WindowsOutputMode.ConvertTo, true, "", "/parent", false);
        // "Project?" is sanitised to "Project" and becomes a folder under the parent, and the file
        // inside keeps the source name "Song" with the target extension.
        var plan = WindowsPresentationPlan.OutputPlan(standalone, "/in/Song.ptx", "rpp", "", "Project?");
        Assert.Equal(Path.Combine("/parent", "Project"), plan.Directory);
        Assert.Equal(Path.Combine("/parent", "Project", "Song.rpp"), plan.Path);
        // An empty project name falls back to the source's base name.
        Assert.Equal(Path.Combine("/parent", "Song"), WindowsPresentationPlan.OutputPlan(standalone, "/in/Song.ptx", "rpp", "", "").Directory);
        // Without a parent directory the plan path is empty.
        Assert.Equal("", WindowsPresentationPlan.OutputPlan(standalone with { StandaloneParentDirectory = "" }, "/in/Song.ptx", "rpp", "", "").Path);
    }

    [Fact]
    public void TargetsExcludeTheSourceFormat()
    {
        var capabilities = new EngineCapabilities(["ptx", "rpp", "cpr"], ["ptx", "rpp", "cpr", "npr"], ["inspect"]);
        // The source key "RPP" removes "rpp" despite its case, and the remaining targets keep the
        // order of the second capability list.
        Assert.Equal(["ptx", "cpr", "npr"], WindowsPresentationPlan.TargetChoices(capabilities, "RPP").Select(choice => choice.Key));
        // Null capabilities give no choices.
        Assert.Empty(WindowsPresentationPlan.TargetChoices(null, "rpp"));
    }

    [Fact]
    public void SessionSummaryComesFromTheDetails()
    {
        var details = JsonDocument.Parse("""{"trackCount":1,"audioClipCount":3,"midiClipCount":0,"poolFileCount":2,"sampleRate":48000}""").RootElement;
        // A count of 1 uses the singular "track", other counts use plurals including zero, and the
        // pool file count is shown as media files.
        Assert.Equal("1 track · 3 audio clips · 0 MIDI clips · 2 media files", WindowsPresentationPlan.FormatSessionInfo(details, false));
        // The sample rate 48000 is shown as "48 kHz" after the session kind taken from the source
        // key.
        Assert.Equal("REAPER session · 48 kHz", WindowsPresentationPlan.FormatSourceIdentity(details, "rpp"));
    }

    [Fact]
    public void FilterBoxesDefaultToTheEngineTrackDataDefaults()
    {
        // Maps every filter-option entry through FilterOptionDefault, and the asserts check
        // options that default both on and off.
        var defaults = PersistenceInventory.Entries
            .Where(entry => entry.PersistenceModel == "ConversionPreferences.FilterOptions")
            .ToDictionary(entry => entry.Key, WindowsPresentationPlan.FilterOptionDefault);
        Assert.True(defaults["all.pluginConversion"]);
        Assert.True(defaults["ptx.clipGain"]);
        Assert.True(defaults["steinberg.sends"]);
        Assert.False(defaults["all.unusedPoolItems"]);
        Assert.False(defaults["ptx.skipHidden"]);
        Assert.False(defaults["steinberg.versionsWithLanesToTracks"]);
    }
}
