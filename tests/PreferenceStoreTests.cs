/*
 * Exercises the four preference stores against a temporary directory. Each test saves a record,
 * loads it back, then overwrites the store's JSON file with invalid text and expects defaults.
 * xUnit builds the class once per test, so every test gets its own empty folder, which Dispose
 * deletes. The tests also pin what loading adds: directories come back as full paths, folder names
 * are cleaned or fall back, and missing maps load empty.
 */
using Interchanger.Windows;
using Xunit;

namespace Interchanger.Windows.Tests;

public sealed class PreferenceStoreTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("interchanger-prefs-").FullName;

    public void Dispose() => Directory.Delete(directory, recursive: true);

    /// <summary>
    /// Writes truncated JSON into the named store file, so the next load must take its fallback
    /// path instead of throwing.
    /// </summary>
    private void Break(string name) => File.WriteAllText(Path.Combine(directory, name), "{ not json");

    [Fact]
    public void OutputPreferencesRoundTripAndFallBack()
    {
        // No file exists yet, so loading must return the defaults.
        Assert.Equal(OutputPreferences.Defaults, OutputPreferenceStore.LoadFromDirectory(directory));
        var stored = new OutputPreferences(WindowsOutputMode.ConvertTo, false, directory, directory, true);
        OutputPreferenceStore.SaveToDirectory(directory, stored);
        // Loading resolves both directories with Path.GetFullPath, so the expected record does the
        // same.
        var expected = stored with { LinkCustomDirectory = Path.GetFullPath(directory), StandaloneParentDirectory = Path.GetFullPath(directory) };
        Assert.Equal(expected, OutputPreferenceStore.LoadFromDirectory(directory));
        // Saving again replaces the earlier file, so only Mode differs in the reloaded record.
        OutputPreferenceStore.SaveToDirectory(directory, stored with { Mode = WindowsOutputMode.Standalone });
        Assert.Equal(expected with { Mode = WindowsOutputMode.Standalone }, OutputPreferenceStore.LoadFromDirectory(directory));
        Break("output-preferences.json");
        Assert.Equal(OutputPreferences.Defaults, OutputPreferenceStore.LoadFromDirectory(directory));
    }

    [Fact]
    public void MediaFolderPreferencesRoundTripSanitisedAndFallBack()
    {
        // " Takes: 1? " loses its colon, question mark and outer spaces and becomes "Takes 1". The
        // blank ReaperVideo name falls back to "Media".
        MediaFolderPreferenceStore.SaveToDirectory(directory,
            MediaFolderPreferences.Defaults with { PtAudio = " Takes: 1? ", ReaperVideo = "  " });
        var loaded = MediaFolderPreferenceStore.LoadFromDirectory(directory);
        Assert.Equal("Takes 1", loaded.PtAudio);
        Assert.Equal("Media", loaded.ReaperVideo);
        // The upper-case key "PTX" selects the saved PtAudio name and pairs it with a video folder
        // of "Video Files".
        Assert.Equal(new MediaFolderNames("Takes 1", "Video Files"), loaded.ForTarget("PTX"));
        Break("preferences.json");
        Assert.Equal(MediaFolderPreferences.Defaults, MediaFolderPreferenceStore.LoadFromDirectory(directory));
    }

    [Fact]
    public void UpdatePreferencesRoundTripAndFallBack()
    {
        // With no file, automatic checking defaults to on.
        Assert.True(UpdatePreferenceStore.LoadFromDirectory(directory).CheckAutomatically);
        UpdatePreferenceStore.SaveToDirectory(directory, new UpdatePreferences(false));
        Assert.False(UpdatePreferenceStore.LoadFromDirectory(directory).CheckAutomatically);
        Break("update-preferences.json");
        Assert.True(UpdatePreferenceStore.LoadFromDirectory(directory).CheckAutomatically);
    }

    [Fact]
    public void ConversionPreferencesRoundTripAndFallBack()
    {
        // Inventory keys must be distinct and their count must equal ExpectedEntryCount, so a
        // duplicated key fails here.
        var keys = PersistenceInventory.Entries.Select(entry => entry.Key).ToArray();
        Assert.Equal(PersistenceInventory.ExpectedEntryCount, keys.Distinct().Count());
        ConversionPreferenceStore.SaveToDirectory(directory, new ConversionPreferences(
            new Dictionary<string, string> { ["rpp"] = "ptx" },
            new Dictionary<string, bool> { ["ptx.clipGain"] = false }));
        var loaded = ConversionPreferenceStore.LoadFromDirectory(directory);
        Assert.Equal("ptx", loaded.TargetBySource["rpp"]);
        Assert.False(loaded.FilterOptions["ptx.clipGain"]);
        // An empty JSON object is valid but holds no maps, and loading still gives empty
        // dictionaries.
        File.WriteAllText(Path.Combine(directory, "conversion-preferences.json"), "{}");
        Assert.Empty(ConversionPreferenceStore.LoadFromDirectory(directory).TargetBySource);
        // A corrupt file also leaves the filter options empty.
        Break("conversion-preferences.json");
        Assert.Empty(ConversionPreferenceStore.LoadFromDirectory(directory).FilterOptions);
    }
}
