/*
 * Loads and saves two small preference records as JSON files, by default in an Interchanger folder
 * under the user's local application data. Each store pairs its record with its own file name and
 * hands the work to PreferenceFile. Load falls back to the record's defaults when the file is
 * absent, unreadable or not valid JSON. Save writes a temporary file and then moves it over the
 * old one. The directory forms take any folder in place of the fixed one.
 */
using System.IO;
using System.Text.Json;

namespace Interchanger.Windows;

internal sealed record UpdatePreferences(bool CheckAutomatically)
{
    internal static UpdatePreferences Defaults => new(true);
}

/// <summary>Target per source kind and the filter boxes, keyed by the inventory's keys.</summary>
internal sealed record ConversionPreferences(
    IReadOnlyDictionary<string, string> TargetBySource,
    IReadOnlyDictionary<string, bool> FilterOptions)
{
    internal static ConversionPreferences Defaults =>
        new(new Dictionary<string, string>(), new Dictionary<string, bool>());
}

internal static class UpdatePreferenceStore
{
    internal static UpdatePreferences Load() => LoadFromDirectory(PreferenceFile.DirectoryPath);

    internal static UpdatePreferences LoadFromDirectory(string directoryPath) =>
        PreferenceFile.Load(directoryPath, "update-preferences.json", UpdatePreferences.Defaults);

    internal static void Save(UpdatePreferences value) => SaveToDirectory(PreferenceFile.DirectoryPath, value);

    internal static void SaveToDirectory(string directoryPath, UpdatePreferences value) =>
        PreferenceFile.Save(directoryPath, "update-preferences.json", value);
}

internal static class ConversionPreferenceStore
{
    internal static ConversionPreferences Load() => LoadFromDirectory(PreferenceFile.DirectoryPath);

    internal static ConversionPreferences LoadFromDirectory(string directoryPath)
    {
        var value = PreferenceFile.Load(directoryPath, "conversion-preferences.json", ConversionPreferences.Defaults);
        // A file that lacks one of the maps, such as {}, deserializes with that property null; the
        // whole record is then replaced by the defaults.
        return value.TargetBySource is null || value.FilterOptions is null ? ConversionPreferences.Defaults : value;
    }

    internal static void Save(ConversionPreferences value) => SaveToDirectory(PreferenceFile.DirectoryPath, value);

    internal static void SaveToDirectory(string directoryPath, ConversionPreferences value) =>
        PreferenceFile.Save(directoryPath, "conversion-preferences.json", value);
}

internal static class PreferenceFile
{
    internal static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Interchanger");

    internal static T Load<T>(string directoryPath, string name, T defaults) where T : class
    {
        var path = Path.Combine(directoryPath, name);
        try
        {
            // A file holding the JSON literal null deserializes to null and also gives the
            // defaults.
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? defaults : defaults;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or JsonException)
        {
            return defaults;
        }
    }

    internal static void Save<T>(string directoryPath, string name, T value)
    {
        Directory.CreateDirectory(directoryPath);
        var path = Path.Combine(directoryPath, name);
        // Writing to a .new file and moving it over the target keeps the previous file whole if
        // the write fails; unlike Load, Save catches no errors.
        var temporary = path + ".new";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value));
        File.Move(temporary, path, overwrite: true);
    }
}
