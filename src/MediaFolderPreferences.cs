/*
 * Holds the user's media folder names for each target format and persists them as JSON. ForTarget
 * picks the pair for a target key and passes each stored name through SanitizeFolderName, with the
 * plan's default for that target as the fallback. Unknown keys get the plan defaults unchanged.
 * The store keeps preferences.json in a per-user local application data folder and normalizes
 * every field against Defaults on both load and save.
 */
using System.IO;
using System.Text.Json;

namespace Interchanger.Windows;

/// <summary>Per-target media folder names.</summary>
internal sealed record MediaFolderPreferences(
    string PtAudio, string PtVideo, string ReaperAudio, string ReaperVideo,
    string SteinbergAudio, string SteinbergVideo)
{
    internal static MediaFolderPreferences Defaults => new("Audio Files", "Video Files", "Media", "Media", "Audio", "Video");
    internal MediaFolderNames ForTarget(string targetKey)
    {
        MediaFolderNames defaults = WindowsPresentationPlan.DefaultMediaFolders(targetKey);
        // The key is lowercased first, so "RPP" and "rpp" both select the Reaper names, and "cpr"
        // and "npr" share the Steinberg pair. The fallback here is the plan's per-target default,
        // not the Defaults record.
        return targetKey.ToLowerInvariant() switch
        {
            "ptx" => new(WindowsPresentationPlan.SanitizeFolderName(PtAudio, defaults.Audio), WindowsPresentationPlan.SanitizeFolderName(PtVideo, defaults.Video)),
            "rpp" => new(WindowsPresentationPlan.SanitizeFolderName(ReaperAudio, defaults.Audio), WindowsPresentationPlan.SanitizeFolderName(ReaperVideo, defaults.Video)),
            "cpr" or "npr" => new(WindowsPresentationPlan.SanitizeFolderName(SteinbergAudio, defaults.Audio), WindowsPresentationPlan.SanitizeFolderName(SteinbergVideo, defaults.Video)),
            _ => defaults
        };
    }
}

internal static class MediaFolderPreferenceStore
{
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Interchanger");
    internal static MediaFolderPreferences Load() => LoadFromDirectory(DirectoryPath);
    internal static MediaFolderPreferences LoadFromDirectory(string directoryPath)
    {
        string path = Path.Combine(directoryPath, "preferences.json");
        try
        {
            // A missing file is the normal first-run case and returns Defaults without reading
            // anything.
            if (!File.Exists(path)) return MediaFolderPreferences.Defaults;
            MediaFolderPreferences? stored = JsonSerializer.Deserialize<MediaFolderPreferences>(File.ReadAllText(path));
            // Deserialize yields null when the file holds the JSON literal null, and Defaults is
            // returned in that case too.
            return stored is null ? MediaFolderPreferences.Defaults : Normalize(stored);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return MediaFolderPreferences.Defaults; }
    }
    internal static void Save(MediaFolderPreferences preferences) => SaveToDirectory(DirectoryPath, preferences);
    /// <summary>
    /// Unlike loading, saving catches nothing, so I/O and permission errors reach the caller.
    /// </summary>
    internal static void SaveToDirectory(string directoryPath, MediaFolderPreferences preferences)
    {
        Directory.CreateDirectory(directoryPath);
        MediaFolderPreferences normalized = Normalize(preferences);
        string target = Path.Combine(directoryPath, "preferences.json");
        // The JSON is written to a sibling ".new" file and then moved over the target. A write
        // that fails part-way therefore leaves the previous preferences.json in place.
        string file = target + ".new";
        File.WriteAllText(file, JsonSerializer.Serialize(normalized));
        File.Move(file, target, overwrite: true);
    }
    /// <summary>
    /// Each field falls back to the matching Defaults value. Data read from disk and data about to
    /// be written both pass through the same sanitizing.
    /// </summary>
    private static MediaFolderPreferences Normalize(MediaFolderPreferences value)
    {
        MediaFolderPreferences defaults = MediaFolderPreferences.Defaults;
        return new(WindowsPresentationPlan.SanitizeFolderName(value.PtAudio, defaults.PtAudio), WindowsPresentationPlan.SanitizeFolderName(value.PtVideo, defaults.PtVideo),
            WindowsPresentationPlan.SanitizeFolderName(value.ReaperAudio, defaults.ReaperAudio), WindowsPresentationPlan.SanitizeFolderName(value.ReaperVideo, defaults.ReaperVideo),
            WindowsPresentationPlan.SanitizeFolderName(value.SteinbergAudio, defaults.SteinbergAudio), WindowsPresentationPlan.SanitizeFolderName(value.SteinbergVideo, defaults.SteinbergVideo));
    }
}
