/*
 * Builds small track rosters for selector tests. Row fixes every field except id, children and the
 * hidden, active and muted flags, and Of wraps rows with fixed timing, tempo and meter data.
 */
using Interchanger.Windows;

namespace Interchanger.Windows.Tests;

internal static class Rosters
{
    internal static SelectorRow Row(string id, string[]? children = null, bool hidden = false, bool active = true, bool muted = false) =>
        new(id, "Track " + id, "audio", "mono", "", "#808080", active, hidden, false, false,
            muted ? [new SelectorMute(0, true)] : [], [], [], children ?? [], 0, [], [], [], []);

    internal static SourceTrackSelectorRoster Of(params SelectorRow[] rows) =>
        new(1, rows, 0, 60, 60, 3600, 0, 1, 48000, new SelectorFrameRate(25, 1, false),
            [new SelectorTempo(0, 120, false, 0)], [new SelectorMeter(0, 1, 4, 4)], 0);
}
