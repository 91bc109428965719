/*
 * Holds the main window's presentation rules as plain functions with no WPF types. They name
 * formats and media folders, clean folder names, and size the window to the work area. They also
 * build target choices and session summaries from the engine's JSON, plan the output path, and
 * check whether a conversion left a file.
 */
using System.IO;
using System.Text.Json;

namespace Interchanger.Windows;

internal sealed record MediaFolderNames(string Audio, string Video);

internal sealed record TargetFormatChoice(string Key, string Label)
{
    public override string ToString() => Label;
}

internal sealed record WindowDimensions(double Width, double MinimumWidth, double MinimumHeight);

internal sealed record WindowsOutputPlan(string Directory, string Path);

/// <summary>WPF-free presentation rules of the main window.</summary>
internal static class WindowsPresentationPlan
{
    private static readonly char[] InvalidFolderCharacters = "<>:\"/\\|?*".ToCharArray();

    /// <summary>
    /// Keys match case-insensitively: PTX gives Audio Files and Video Files, rpp puts both in
    /// Media, and any other key gives Audio and Video.
    /// </summary>
    internal static MediaFolderNames DefaultMediaFolders(string targetKey) => targetKey.ToLowerInvariant() switch
    {
        "ptx" => new("Audio Files", "Video Files"),
        "rpp" => new("Media", "Media"),
        _ => new("Audio", "Video")
    };

    internal static string SanitizeFolderName(string? value, string fallback)
    {
        // Drops control and forbidden characters, then trims and removes trailing dots and spaces;
        // for example, "  My:Song. " becomes "MySong", and "???" becomes the fallback.
        var cleaned = new string((value ?? string.Empty)
            .Where(character => !char.IsControl(character) && Array.IndexOf(InvalidFolderCharacters, character) < 0)
            .ToArray()).Trim().TrimEnd('.', ' ');
        return cleaned.Length == 0 ? fallback : cleaned;
    }

    /// <summary>
    /// For a 700 by 500 work area this gives width 700, minimum width 640 and minimum height 500.
    /// </summary>
    internal static WindowDimensions ConstrainWindowToWorkArea(double workAreaWidth, double workAreaHeight)
    {
        var width = Math.Min(788, workAreaWidth);
        return new WindowDimensions(width, Math.Min(640, width), Math.Min(600, workAreaHeight));
    }

    // A filter box's default: plug-in conversion on, track data as EngineTrackDataOptions has it.
    internal static bool FilterOptionDefault(PersistedControlInventoryEntry entry)
    {
        // Only the first protocol key counts; trackData.x is on only when the default payload
        // holds a boolean true under x.
        var protocol = entry.ProtocolKeys[0];
        return protocol == "pluginConversion" || protocol.StartsWith("trackData.", StringComparison.Ordinal) &&
            new EngineTrackDataOptions().Payload.GetValueOrDefault(protocol["trackData.".Length..]) is true;
    }

    internal static string FormatName(string extension) => extension.ToLowerInvariant() switch
    {
        "ptx" => "Pro Tools",
        "rpp" => "REAPER",
        "cpr" => "Cubase",
        "npr" => "Nuendo",
        _ => extension.ToUpperInvariant()
    };

    /// <summary>
    /// Null capabilities give an empty list; the source's own format is left out, ignoring case,
    /// and rpp becomes key rpp labelled REAPER (.rpp).
    /// </summary>
    internal static IReadOnlyList<TargetFormatChoice> TargetChoices(EngineCapabilities? capabilities, string sourceExtension) =>
        capabilities?.TargetFormats
            .Where(target => !target.Equals(sourceExtension, StringComparison.OrdinalIgnoreCase))
            .Select(target => new TargetFormatChoice(target.ToLowerInvariant(), FormatName(target) + " (." + target.ToLowerInvariant() + ")"))
            .ToArray() ?? [];

    internal static string FormatSourceIdentity(JsonElement? details, string extension)
    {
        var identity = FormatName(extension) + " session";
        // The rate is in hertz and shown in kilohertz with invariant formatting: 44100 gives 44.1
        // kHz, 48000 gives 48 kHz, and a missing rate gives none.
        return Number(details, "sampleRate") is > 0 and var rate
            ? identity + " · " + (rate / 1000d).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " kHz"
            : identity;
    }

    /// <summary>
    /// Every count is shown, even zero: trackCount 1 alone gives "1 track · 0 audio clips · 0 MIDI
    /// clips · 0 media files".
    /// </summary>
    internal static string FormatSessionInfo(JsonElement? details, bool multiline)
    {
        var parts = new[]
        {
            Count(details, "trackCount", "track"),
            Count(details, "audioClipCount", "audio clip"),
            Count(details, "midiClipCount", "MIDI clip"),
            Count(details, "poolFileCount", "media file")
        };
        return string.Join(multiline ? "\n" : " · ", parts);
    }

    /// <summary>
    /// For source C:\S\Mix.rpp, an empty session name, target PTX and standalone parent D:\Out with
    /// no project folder name, the result is D:\Out\Mix\Mix.ptx.
    /// </summary>
    internal static WindowsOutputPlan OutputPlan(OutputPreferences preferences, string sourcePath, string target,
        string sessionName, string projectFolderName)
    {
        var source = sourcePath.Trim();
        var name = SanitizeFolderName(sessionName, Path.GetFileNameWithoutExtension(source));
        string directory;
        if (preferences.Mode == WindowsOutputMode.Link)
        {
            directory = preferences.LinkSaveInSourceFolder
                ? Path.GetDirectoryName(source) ?? string.Empty
                : preferences.LinkCustomDirectory;
        }
        else
        {
            directory = preferences.StandaloneParentDirectory.Length == 0
                ? string.Empty
                : Path.Combine(preferences.StandaloneParentDirectory, SanitizeFolderName(projectFolderName, name));
        }
        // When any part is empty, the directory is still returned but the path is empty.
        return source.Length == 0 || name.Length == 0 || directory.Length == 0 || target.Length == 0
            ? new WindowsOutputPlan(directory, string.Empty)
            : new WindowsOutputPlan(directory, Path.Combine(directory, name + "." + target.ToLowerInvariant()));
    }

    /// <summary>
    /// A missing engine file is checked first, whatever the exception was.
    /// </summary>
    internal static string EngineStartupFailure(Exception exception, string enginePath) => exception switch
    {
        _ when !File.Exists(enginePath) =>
            "The internal engine is missing. Reinstall Interchanger.",
        EngineConnectionTimeoutException => exception.Message,
        _ => "The internal engine could not start: " + exception.Message
    };

    internal static string? CompletedOutputPath(string outputPath, EngineProtocolResult result)
    {
        if (result.Status != "succeeded") return null;
        // Uses the engine's reported outputPath when it is a string, otherwise the planned path;
        // it gives null unless that file exists.
        var reported = result.Details is { ValueKind: JsonValueKind.Object } details &&
            details.TryGetProperty("outputPath", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : outputPath;
        return File.Exists(reported) ? reported : null;
    }

    /// <summary>
    /// Gives 0 for null or non-object details, a missing property, or a value that is not a 32-bit
    /// integer.
    /// </summary>
    private static int Number(JsonElement? details, string name) =>
        details is { ValueKind: JsonValueKind.Object } value &&
        value.TryGetProperty(name, out var number) && number.TryGetInt32(out var parsed) ? parsed : 0;

    private static string Count(JsonElement? details, string name, string noun)
    {
        var count = Number(details, name);
        return count + " " + noun + (count == 1 ? "" : "s");
    }
}
