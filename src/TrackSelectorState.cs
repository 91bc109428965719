/*
 * Keeps the track-selection state of one loaded roster: draft exclusions the user edits, a
 * committed copy, exclusions forced by the hidden, inactive and muted filters, collapsed folders,
 * the cursor and display settings. Each change to exclusions or folders ends in Notify, which
 * rebuilds the automatic and effective sets before raising Changed, so listeners read current
 * sets. Load carries draft exclusions over when the same path is reloaded.
 */
namespace Interchanger.Windows;

internal sealed class TrackSelectorState
{
    internal static readonly int[] Heights = { 12, 20, 36, 64, 112 };
    private string? sourcePath;
    private bool skipHidden;
    private bool skipInactive;
    private bool skipMuted;
    internal SourceTrackSelectorRoster? Roster { get; private set; }
    internal HashSet<string> Excluded { get; private set; } = new(StringComparer.Ordinal);
    internal HashSet<string> Committed { get; private set; } = new(StringComparer.Ordinal);
    internal HashSet<string> Closed { get; } = new(StringComparer.Ordinal);
    internal int HeightIndex { get; set; } = 1;
    internal double Cursor { get; set; }
    internal string? CursorRow { get; set; }
    internal int? ClockModeOverride { get; set; }
    /// <summary>
    /// Without an override the roster's counter mode is used, falling back to 1, which
    /// SelectorTime.Label prints as minutes and seconds.
    /// </summary>
    internal int CounterDisplayMode => ClockModeOverride ?? Roster?.CounterMode ?? 1;
    internal int RulerDisplayMode => ClockModeOverride ?? Roster?.RulerMode ?? 1;
    internal double PixelsPerSecond { get; set; } = 1;
    private Dictionary<string, SelectorRow> rows = new(StringComparer.Ordinal);
    private HashSet<string> effective = new(StringComparer.Ordinal);
    private HashSet<string> automatic = new(StringComparer.Ordinal);
    internal IReadOnlySet<string> EffectiveExcluded => effective;
    internal bool AutomaticallyExcluded(string id) => automatic.Contains(id);
    internal event Action? Changed;
    private void Notify()
    {
        // A row counts as muted here only with exactly one mute entry that is muted; rows with
        // several entries are not excluded by this filter.
        automatic = Roster?.Rows
            .Where(row => skipHidden && row.Hidden || skipInactive && !row.Active || skipMuted && row.Mute.Count == 1 && row.Mute[0].Muted)
            .Select(row => row.Id)
            .ToHashSet(StringComparer.Ordinal) ?? new(StringComparer.Ordinal);
        effective = Excluded.Concat(automatic).ToHashSet(StringComparer.Ordinal);
        Changed?.Invoke();
    }
    internal void SetAutomaticFilters(bool hidden, bool inactive, bool muted)
    {
        if (skipHidden == hidden && skipInactive == inactive && skipMuted == muted) return;
        skipHidden = hidden; skipInactive = inactive; skipMuted = muted; Notify();
    }

    internal void Load(string path, SourceTrackSelectorRoster roster)
    {
        var previous = rows;
        // Paths match ignoring case; an exclusion survives only for the same source and only if
        // the row with that id keeps its name and kind, so an id reused for a different track
        // comes back included.
        var sameSource = string.Equals(path, sourcePath, StringComparison.OrdinalIgnoreCase);
        var oldOff = sameSource ? Excluded : new HashSet<string>(StringComparer.Ordinal);
        Roster = roster;
        sourcePath = path;
        // ToDictionary throws on duplicate ids, so row ids must be unique within a roster.
        rows = roster.Rows.ToDictionary(row => row.Id, StringComparer.Ordinal);
        Excluded = roster.Rows.Where(row => oldOff.Contains(row.Id) && previous.TryGetValue(row.Id, out var old)
            && old.Name == row.Name && old.Kind == row.Kind)
            .Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
        if (!sameSource) { Closed.Clear(); ClockModeOverride = null; }
        Closed.IntersectWith(rows.Keys);
        // Committed restarts equal to Excluded, so HasDraftChanges is false after every load.
        Committed = new(Excluded, StringComparer.Ordinal);
        // Math.Clamp throws when roster.Start exceeds roster.End; a new source puts the cursor at
        // 0 clamped into the range.
        Cursor = sameSource ? Math.Clamp(Cursor, roster.Start, roster.End) : Math.Clamp(0, roster.Start, roster.End);
        Notify();
    }
    internal void Clear()
    {
        Roster = null; sourcePath = null; ClockModeOverride = null;
        rows.Clear(); Excluded.Clear(); Committed.Clear(); Closed.Clear(); Notify();
    }
    internal void IncludeAll() { Excluded.Clear(); Notify(); }
    internal void IncludeNone()
    {
        Excluded = rows.Keys.ToHashSet(StringComparer.Ordinal);
        Notify();
    }

    /// <summary>
    /// Both sets only hold ids present in rows, so the difference counts included rows.
    /// </summary>
    internal int IncludedCount => rows.Count - effective.Count;
    internal bool HasDraftChanges => !Excluded.SetEquals(Committed);
    internal bool Commit()
    {
        // The copy keeps later draft edits from changing Committed.
        if (!HasDraftChanges) return false;
        Committed = new(Excluded, StringComparer.Ordinal);
        return true;
    }

    internal string CheckState(string id) =>
        !effective.Contains(id) ? "on"
        : "off";
    internal void Toggle(string id) => SetSelected(id, CheckState(id) != "on");
    internal void SetSelected(string id, bool select)
    {
        // Unknown ids and rows held off by an automatic filter are ignored without raising
        // Changed.
        if (!rows.ContainsKey(id) || automatic.Contains(id)) return;
        if (select) Excluded.Remove(id);
        else Excluded.Add(id);
        Notify();
    }

    internal IReadOnlyList<SelectorRow> VisibleRows()
    {
        if (Roster is null) return Array.Empty<SelectorRow>();
        var hidden = new HashSet<string>(StringComparer.Ordinal);
        // Starts from the children of collapsed folders, so a collapsed folder stays visible while
        // all its descendants hide; hidden.Add stops an id reached twice from being expanded
        // again.
        var pending = new Queue<string>(Closed.Where(rows.ContainsKey).SelectMany(id => rows[id].Children));
        while (pending.TryDequeue(out var id))
            if (hidden.Add(id) && rows.TryGetValue(id, out var row))
                foreach (var child in row.Children) pending.Enqueue(child);
        return Roster.Rows.Where(row => !hidden.Contains(row.Id)).ToArray();
    }
    internal void ToggleFolder(string id, bool entireHierarchy = false)
    {
        // The direction comes from the clicked row alone; with entireHierarchy each descendant
        // that has children is set the same way.
        var close = !Closed.Contains(id);
        if (entireHierarchy)
        {
            var stack = new Stack<string>(); stack.Push(id); var seen = new HashSet<string>(StringComparer.Ordinal);
            while (stack.TryPop(out var current))
            {
                if (!seen.Add(current)) continue;
                if (rows.TryGetValue(current, out var row))
                {
                    if (row.Children.Count > 0) { if (close) Closed.Add(current); else Closed.Remove(current); }
                    foreach (var child in row.Children) stack.Push(child);
                }
            }
        }
        else { if (close) Closed.Add(id); else Closed.Remove(id); }
        Notify();
    }

    internal static bool MutedAt(SelectorRow row, double time)
    {
        if (row.Mute.Count == 0) return false;
        var low = 0; var high = row.Mute.Count;
        // Finds the first entry later than time, which needs Mute ordered by Time; the entry
        // before it is in force. With entries at 0 unmuted and 10 muted, time 12 is muted and 5 is
        // not; earlier times use the first entry.
        while (low < high)
        {
            var mid = low + (high - low) / 2;
            if (row.Mute[mid].Time <= time) low = mid + 1; else high = mid;
        }
        return row.Mute[Math.Max(0, low - 1)].Muted;
    }
}
