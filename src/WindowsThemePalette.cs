/*
 * Chooses one of two fixed colour sets from a light-or-dark flag and returns it as a record of
 * colour strings, one for each UI role.
 */
namespace Interchanger.Windows;

internal sealed record WindowsThemeColors(
    string Window,
    string Panel,
    string Card,
    string Text,
    string SecondaryText,
    string TertiaryText,
    string Accent,
    string ConvertActive,
    string ConvertDisabled,
    string ConvertDisabledText,
    string Success,
    string Warning,
    string Error,
    string Segment,
    string Border);

internal static class WindowsThemePalette
{
    /// <summary>
    /// Arguments bind to the record's parameters by position. Reordering either list silently moves
    /// colours to different roles. Each call builds a new record.
    /// </summary>
    internal static WindowsThemeColors Resolve(bool useLightTheme) => useLightTheme
        ? new("#FFFFFFFF", "#FFFFFFFF", "#FFF7F7F8", "#D8000000",
            "#7F000000", "#66000000", "#FF3478F6", "#FF6B9CF6", "#FFF5F5F5",
            "#3F000000", "#FF34C759", "#FFFF9500", "#FFFF3B30", "#FFEFEFF1", "#FFE0E0E4")
        : new("#FF1C1C1E", "#FF2C2C2E", "#FF2C2C2E", "#D8FFFFFF",
            "#8CFFFFFF", "#73FFFFFF", "#FF0A84FF", "#FF64A3FF", "#FF3A3A3C",
            "#3FFFFFFF", "#FF30D158", "#FFFF9F0A", "#FFFF453A", "#FF3A3A3C", "#FF48484A");
}
