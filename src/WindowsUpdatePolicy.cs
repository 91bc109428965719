/*
 * Turns the raw JSON body of the version query into an update offer. Malformed, stale or
 * disallowed input returns null instead of throwing a JSON error. Evaluate parses an array of rows
 * and reads the first row's value. It makes an offer only when that version is strictly newer than
 * the installed one and the Windows URL passes TryWindowsInstallerURL. That method relies on
 * TryTrackedFile to read the file query parameter.
 */
using System.Text.Json.Serialization;

namespace Interchanger.Windows;

internal sealed record WindowsUpdateOffer(string Version, Uri DownloadURL);

internal sealed class UpdateConfigValue
{
    [JsonPropertyName("version")] public string? Version { get; init; }
    [JsonPropertyName("download_url")] public string? MacDownloadURL { get; init; }
    [JsonPropertyName("windows_download_url")] public string? WindowsDownloadURL { get; init; }
}

internal sealed class UpdateConfigRow
{
    [JsonPropertyName("value")] public UpdateConfigValue? Value { get; init; }
}

internal static class WindowsUpdatePolicy
{
    /// <summary>
    /// Repeated here so Evaluate enforces the cap on bytes from any caller.
    /// </summary>
    private const int MaximumResponseBytes = 65536;

    internal static WindowsUpdateOffer? Evaluate(ReadOnlySpan<byte> response, string installedVersion)
    {
        if (response.Length == 0 || response.Length > MaximumResponseBytes ||
            !TryVersion(installedVersion, out var installed))
        {
            return null;
        }

        UpdateConfigRow[]? rows;
        try
        {
            // A JSON null literal gives a null array, which the next step treats as having no
            // value.
            rows = System.Text.Json.JsonSerializer.Deserialize<UpdateConfigRow[]>(response);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }

        var value = rows is { Length: > 0 } ? rows[0].Value : null;
        // Version compares its components numerically, so 1.10 is newer than 1.9. A defined
        // component beats an undefined one, so 1.2.0 counts as newer than an installed 1.2.
        if (value is null || !TryVersion(value.Version, out var available) || available <= installed ||
            !TryWindowsInstallerURL(value.WindowsDownloadURL, out var url))
        {
            return null;
        }

        // The null-forgiving operators hold because both Try methods succeeded.
        return new WindowsUpdateOffer(value.Version!, url!);
    }

    private static bool TryVersion(string? text, out Version version)
    {
        version = new Version();
        // The final pattern is always true and only assigns parsed once the earlier checks pass.
        // Version.TryParse needs two to four components, so "2" fails.
        return !string.IsNullOrWhiteSpace(text) && Version.TryParse(text, out var parsed) &&
            parsed is not null && (version = parsed) is var _;
    }

    private static bool TryWindowsInstallerURL(string? text, out Uri? result)
    {
        result = null;
        // The URL must use https, the exact host (case-insensitive) and the exact path
        // (case-sensitive), and name an .exe file. For example, ?file=Setup%201.2.exe decodes to
        // "Setup 1.2.exe" and passes.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !uri.Host.Equals("downloads.example", StringComparison.OrdinalIgnoreCase) ||
            !uri.AbsolutePath.Equals("/api/download", StringComparison.Ordinal) ||
            !TryTrackedFile(uri.Query, out var file) || !file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        result = uri;
        return true;
    }

    private static bool TryTrackedFile(string query, out string file)
    {
        file = string.Empty;
        try
        {
            // The first "file" pair wins. Pairs without '=' are skipped, and splitting at most
            // twice keeps any later '=' in the value.
            foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var part = pair.Split('=', 2);
                if (part.Length == 2 && part[0] == "file")
                {
                    file = Uri.UnescapeDataString(part[1]);
                    return !string.IsNullOrWhiteSpace(file);
                }
            }
        }
        catch (UriFormatException)
        {
        }

        return false;
    }
}
