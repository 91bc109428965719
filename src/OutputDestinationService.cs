/*
 * Stores output-mode and folder choices as output-preferences.json in an Interchanger folder under
 * local application data, with directory-taking overloads that the fixed-path Load and Save
 * delegate to. Values pass through Normalize on both load and save, so folders that no longer
 * exist become empty and an undefined mode resets everything to the defaults. Read and parse
 * failures also fall back to defaults, while save errors propagate to the caller.
 */
using System.IO;
using System.Text.Json;

namespace Interchanger.Windows;

internal enum WindowsOutputMode
{
    Link,
    Standalone,
    ConvertTo
}

internal sealed record OutputPreferences(
    WindowsOutputMode Mode,
    bool LinkSaveInSourceFolder,
    string LinkCustomDirectory,
    string StandaloneParentDirectory,
    bool CopyVideo)
{
    /// <summary>
    /// Link mode saving beside the source, no custom folders, CopyVideo off. The property builds a
    /// new instance on each access.
    /// </summary>
    internal static OutputPreferences Defaults =>
        new(WindowsOutputMode.Link, true, string.Empty, string.Empty, false);
}

/// <summary>
/// Owns only non-secret folder preferences.
/// </summary>
internal static class OutputPreferenceStore
{
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Interchanger");

    internal static OutputPreferences Load() => LoadFromDirectory(DirectoryPath);

    internal static OutputPreferences LoadFromDirectory(string directoryPath)
    {
        var path = Path.Combine(directoryPath, "output-preferences.json");
        try
        {
            // A JSON null literal deserializes to null and is replaced by the defaults before
            // normalizing.
            return File.Exists(path)
                ? Normalize(JsonSerializer.Deserialize<OutputPreferences>(File.ReadAllText(path)) ??
                    OutputPreferences.Defaults)
                : OutputPreferences.Defaults;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or JsonException)
        {
            return OutputPreferences.Defaults;
        }
    }

    internal static void Save(OutputPreferences value) => SaveToDirectory(DirectoryPath, value);

    internal static void SaveToDirectory(string directoryPath, OutputPreferences value)
    {
        Directory.CreateDirectory(directoryPath);
        var path = Path.Combine(directoryPath, "output-preferences.json");
        // Writing to a .new file and then moving it over the target means an interrupted write
        // leaves the previous preferences file in place.
        var temporary = path + ".new";
        File.WriteAllText(temporary, JsonSerializer.Serialize(Normalize(value)));
        File.Move(temporary, path, overwrite: true);
    }

    private static OutputPreferences Normalize(OutputPreferences value)
    {
        // Numeric enum values outside the three members can still deserialize. Such a Mode, for
        // example 7, discards the whole record in favour of Defaults.
        return value.Mode is WindowsOutputMode.Link or WindowsOutputMode.Standalone or WindowsOutputMode.ConvertTo
            ? value with
            {
                LinkCustomDirectory = ExistingDirectoryOrEmpty(value.LinkCustomDirectory),
                StandaloneParentDirectory =
                    ExistingDirectoryOrEmpty(value.StandaloneParentDirectory),
            }
            : OutputPreferences.Defaults;
    }

    private static string ExistingDirectoryOrEmpty(string value)
    {
        // Null from a missing JSON property is treated as empty. An existing relative path is
        // expanded against the current directory by GetFullPath.
        var candidate = value?.Trim() ?? string.Empty;
        return candidate.Length > 0 && Directory.Exists(candidate)
            ? Path.GetFullPath(candidate)
            : string.Empty;
    }
}
