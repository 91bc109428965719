/*
 * A WPF control that shows source tracks and clips on a horizontally scrolling timeline inside
 * Viewport, with the shared selection held in State. Timeline is bound to State and Viewport at
 * construction, and every State.Changed redraws the rows, refreshes the counter text and raises
 * SelectionChanged. Zoom is stored as State.PixelsPerSecond. ShowAll fits the clip span to the
 * viewport, while Zoom and SetHeight rescale around the cursor. Loading a new source clears the
 * fitted flag, so the next load, Loaded event or viewport resize fits again. Selector_KeyDown maps
 * shortcuts to the same operations and marks only recognised keys as handled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Interchanger.Windows;

public partial class TrackSelectorView : UserControl
{
    /// <summary>
    /// Compared case-insensitively to decide whether a load refers to the source already shown.
    /// </summary>
    private string? sourcePath;
    /// <summary>
    /// Set only by a ShowAll call that completes, and cleared by PrepareSource. While it is false,
    /// Loaded, LoadSource and viewport resizes each try ShowAll again.
    /// </summary>
    private bool initializedZoom;
    /// <summary>
    /// The scale saved before the E key zooms to a clip, so a second E press restores it. ShowAll
    /// and PrepareSource discard it.
    /// </summary>
    private double? previousZoom;

    internal TrackSelectorState State { get; } = new();
    internal event Action? SelectionChanged;

    public TrackSelectorView()
    {
        InitializeComponent();
        Timeline.Bind(this, State, Viewport);
        State.Changed += () => { Timeline.RefreshRows(); UpdateCounter(); SelectionChanged?.Invoke(); };
        // Fits the view on first display only if no fit has happened yet and a roster is already
        // loaded.
        Loaded += (_, _) => { if (!initializedZoom && State.Roster is not null) ShowAll(); };
        SizeChanged += (_, _) => Timeline.RefreshExtent();
    }

    internal void LoadSource(string path, SourceTrackSelectorRoster roster)
    {
        var sameSource = StringComparer.OrdinalIgnoreCase.Equals(path, sourcePath);
        sourcePath = path;
        State.Load(path, roster);
        // Reloading the same path keeps the user's zoom unless it was never fitted. The fit is
        // queued on the dispatcher, so it runs after this call returns rather than inline.
        if (!sameSource || !initializedZoom) Dispatcher.InvokeAsync(ShowAll);
    }

    internal void PrepareSource(string path)
    {
        // The same path returns early, keeping the current state, zoom and saved scale.
        if (StringComparer.OrdinalIgnoreCase.Equals(path, sourcePath)) return;
        sourcePath = path;
        initializedZoom = false;
        previousZoom = null;
        State.Clear();
    }

    internal void SetColorVisibility(bool clips, bool tracks) => Timeline.SetColorVisibility(clips, tracks);
    internal void RefreshPresentation() { Timeline.InvalidateVisual(); UpdateCounter(); }

    internal void UpdateCounter()
    {
        // Gives text such as "3 of 10 tracks", showing 0 tracks when no roster is loaded.
        CountText.Text = $"{State.IncludedCount} of {State.Roster?.Rows.Count ?? 0} tracks";
        CounterText.Text = State.Roster is null ? "" : SelectorTime.Label(State.Roster, State.Cursor, State.CounterDisplayMode, true);
    }

    internal string SessionTimingSummary
    {
        get
        {
            var roster = State.Roster;
            if (roster is null) return "";
            // Builds a multi-line block. Length shows a dash when SessionLength is null, a
            // negative offset uses a minus sign before its absolute duration, and Bar Start is
            // BarOffset plus one, so an offset of 0 shows bar 1.
            return SelectorTime.Technical(roster) +
                "\nStart  " + SelectorTime.Label(roster, 0, 2, true) +
                "    Length  " + (roster.SessionLength is { } length ? SelectorTime.Duration(length) : "—") +
                "\nOffset  " + (roster.StartTimecode < 0 ? "−" : "+") +
                SelectorTime.Duration(Math.Abs(roster.StartTimecode)) +
                "    Bar Start  " + (1L + roster.BarOffset) +
                "    Content  " + SelectorTime.Duration(roster.ContentEnd - roster.Start);
        }
    }

    private void ClockMenu_Click(object sender, RoutedEventArgs e)
    {
        // An item is ticked only when the counter and ruler modes agree and its tag matches that
        // mode; otherwise none is ticked.
        foreach (var item in ClockFormatButton.ContextMenu.Items.OfType<MenuItem>())
            if (item.Tag is string tag)
                item.IsChecked = State.CounterDisplayMode == State.RulerDisplayMode &&
                    tag == State.CounterDisplayMode.ToString(CultureInfo.InvariantCulture);
        ClockFormatButton.ContextMenu.PlacementTarget = ClockFormatButton;
        ClockFormatButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        ClockFormatButton.ContextMenu.IsOpen = true;
    }

    private void ClockFormat_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string raw }) return;
        // The tag must parse as an integer, or int.Parse throws.
        State.ClockModeOverride = int.Parse(raw, CultureInfo.InvariantCulture);
        Timeline.InvalidateVisual();
        UpdateCounter();
    }

    private void All_Click(object sender, RoutedEventArgs e) => State.IncludeAll();
    private void None_Click(object sender, RoutedEventArgs e) => State.IncludeNone();
    private void HeightDown_Click(object sender, RoutedEventArgs e) => SetHeight(State.HeightIndex - 1);
    private void HeightUp_Click(object sender, RoutedEventArgs e) => SetHeight(State.HeightIndex + 1);
    /// <summary>
    /// Zoom out is the exact reciprocal of zoom in, so one step each way returns to the same scale
    /// unless clamping intervened.
    /// </summary>
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => Zoom(1.0 / 1.6);
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => Zoom(1.6);
    private void ShowAll_Click(object sender, RoutedEventArgs e) => ShowAll();
    private void Viewport_Changed(object sender, ScrollChangedEventArgs e)
    {
        // A viewport size change recomputes the extent and retries the initial fit, while a plain
        // scroll only refreshes the visible region.
        if (e.ViewportWidthChange != 0 || e.ViewportHeightChange != 0)
        {
            Timeline.RefreshExtent();
            if (!initializedZoom && State.Roster is not null) ShowAll();
        }
        else Timeline.RefreshViewport();
    }

    internal void ShowAll()
    {
        previousZoom = null;
        var roster = State.Roster;
        // Does nothing until the viewport is more than 12 px wider than the header.
        if (roster is null || Viewport.ViewportWidth <= Timeline.HeaderWidth + 12) return;
        // Zero-length clips are ignored. With no clips left, the span falls back to roster Start
        // through ContentEnd.
        var clips = roster.Rows.SelectMany(row => row.Clips).Where(clip => clip.End > clip.Start).ToArray();
        var viewStart = clips.Length == 0 ? roster.Start : clips.Min(clip => clip.Start);
        var viewEnd = clips.Length == 0 ? roster.ContentEnd : clips.Max(clip => clip.End);
        // Leaves a 24 px margin. For example, a 1000 px viewport with a 200 px header and a 10 s
        // span gives 776 / 10 = 77.6 px per second; the span is floored at 0.001 s.
        State.PixelsPerSecond = Math.Max(1e-5,
            (Viewport.ViewportWidth - Timeline.HeaderWidth - 24) / Math.Max(.001, viewEnd - viewStart));
        initializedZoom = true;
        Timeline.RefreshExtent();
        // Scrolls so the first clip sits 12 px right of the header edge, with offsets measured
        // from roster.Start.
        Viewport.ScrollToHorizontalOffset(Math.Max(0, (viewStart - roster.Start) * State.PixelsPerSecond - 12));
    }

    private void Zoom(double factor)
    {
        var roster = State.Roster;
        if (roster is null) return;
        // The horizontal midpoint of the track area to the right of the header.
        var viewportCenter = Timeline.HeaderWidth + (Viewport.ViewportWidth - Timeline.HeaderWidth) / 2;
        State.PixelsPerSecond = Math.Clamp(State.PixelsPerSecond * factor,
            1e-5, 1e6);
        Timeline.RefreshExtent();
        // Places the cursor time at that midpoint after rescaling, so zooming happens around the
        // cursor.
        Viewport.ScrollToHorizontalOffset(Timeline.HeaderWidth +
            (State.Cursor - roster.Start) * State.PixelsPerSecond - viewportCenter);
    }

    private void SetHeight(int index)
    {
        index = Math.Clamp(index, 0, TrackSelectorState.Heights.Length - 1);
        var rows = Timeline.DisplayRows.Select((value, ordinal) => (value.Id, ordinal)).ToArray();
        // If the cursor row is not among the displayed rows, the ordinal falls back to 0.
        var cursorOrdinal = rows.FirstOrDefault(value => value.Id == State.CursorRow).ordinal;
        // The cursor row's distance from the top of the view at the old height, which is restored
        // afterwards. For example, ordinal 5 at 40 px with offset 100 gives 100; at 60 px the view
        // scrolls to 300 − 100 = 200.
        var relative = cursorOrdinal * TrackSelectorState.Heights[State.HeightIndex] - Viewport.VerticalOffset;
        State.HeightIndex = index;
        Timeline.RefreshExtent();
        Viewport.ScrollToVerticalOffset(cursorOrdinal * TrackSelectorState.Heights[index] - relative);
    }

    private void Selector_KeyDown(object sender, KeyEventArgs e)
    {
        var roster = State.Roster;
        if (roster is null) return;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        var coarse = modifiers.HasFlag(ModifierKeys.Shift);
        var control = modifiers.HasFlag(ModifierKeys.Control);
        var alt = modifiers.HasFlag(ModifierKeys.Alt);
        var command = modifiers.HasFlag(ModifierKeys.Windows);
        // T or Ctrl+] zooms in, and R or Ctrl+[ zooms out; && binds tighter than ||.
        if (key == Key.T && modifiers == ModifierKeys.None || (control && key == Key.OemCloseBrackets && !alt && !coarse && !command)) { Zoom(1.6); }
        else if (key == Key.R && modifiers == ModifierKeys.None || (control && key == Key.OemOpenBrackets && !alt && !coarse && !command)) { Zoom(1.0 / 1.6); }
        else if (control && alt && key == Key.OemCloseBrackets) SetHeight(State.HeightIndex + 1);
        else if (control && alt && key == Key.OemOpenBrackets) SetHeight(State.HeightIndex - 1);
        else if (key == Key.E && modifiers == ModifierKeys.None)
        {
            // Passing the ratio to Zoom makes the scale land exactly on the target unless it is
            // clamped.
            if (previousZoom is { } zoom) { previousZoom = null; Zoom(zoom / State.PixelsPerSecond); }
            else
            {
                previousZoom = State.PixelsPerSecond;
                var row = roster.Rows.FirstOrDefault(value => value.Id == State.CursorRow);
                var clip = row?.Clips.FirstOrDefault(value => value.Start <= State.Cursor && value.End >= State.Cursor);
                // Fits the clip under the cursor in the cursor row, or 8 seconds when there is
                // none.
                var duration = clip is null ? 8.0 : Math.Max(0.01, clip.End - clip.Start);
                var target = Math.Max(1e-5,
                    (Viewport.ViewportWidth - Timeline.HeaderWidth - 24) / duration);
                Zoom(target / State.PixelsPerSecond);
            }
        }
        else if (key == Key.A && alt && !control) ShowAll();
        else if (key == Key.Return && !alt && !coarse && !command)
        {
            // Return jumps to the roster start, and Ctrl+Return to its end.
            State.Cursor = control ? roster.End : roster.Start;
            RevealCursor();
        }
        else if (key == Key.PageDown) Viewport.PageDown();
        else if (key == Key.PageUp) Viewport.PageUp();
        else if (control && alt && command && key is Key.Up or Key.Down)
        {
            // Ctrl+Alt+Win+Up/Down divides the viewport height, less 24 px, among the displayed
            // rows, using at least 12 px each.
            var available = Math.Max(12, (Viewport.ViewportHeight - 24) / Math.Max(1, Timeline.DisplayRows.Count));
            // Picks the last height no larger than that. When none fits, FindLastIndex returns −1,
            // which SetHeight clamps to 0.
            SetHeight(Array.FindLastIndex(TrackSelectorState.Heights, height => height <= available));
        }
        else if (command && key == Key.Up) SetHeight(State.HeightIndex + 1);
        else if (command && key == Key.Down) SetHeight(State.HeightIndex - 1);
        else if (key == Key.F && coarse && State.CursorRow is { } cursorRow) State.ToggleFolder(cursorRow, false);
        else if (key == Key.Tab && !alt && !command && !coarse)
        {
            // Clip edges on the cursor row, or on every displayed row when there is no cursor row.
            IEnumerable<double> points = Timeline.DisplayRows
                .Where(row => State.CursorRow is null || row.Id == State.CursorRow)
                .SelectMany(row => row.Clips)
                .SelectMany(clip => new[] { clip.Start, clip.End });
            // Tab moves to the next edge and Ctrl+Tab to the previous one. The 1e-6 margin skips
            // the edge the cursor already sits on, and NaN means there is none, leaving the cursor
            // unchanged.
            var candidate = control
                ? points.Where(t => t < State.Cursor - 1e-6).OrderDescending().FirstOrDefault(double.NaN)
                : points.Where(t => t > State.Cursor + 1e-6).Order().FirstOrDefault(double.NaN);
            if (double.IsFinite(candidate)) State.Cursor = candidate;
            RevealCursor();
        }
        else return;
        e.Handled = true;
        Timeline.InvalidateVisual();
        UpdateCounter();
    }

    private void RevealCursor()
    {
        var roster = State.Roster;
        if (roster is null) return;
        // The cursor's content x, shown on screen only between the header's right edge and the
        // viewport's right edge.
        var x = Timeline.HeaderWidth + (State.Cursor - roster.Start) * State.PixelsPerSecond;
        // Outside that area the view scrolls so the cursor sits 20 px right of the header.
        if (x < Viewport.HorizontalOffset + Timeline.HeaderWidth ||
            x > Viewport.HorizontalOffset + Viewport.ViewportWidth)
            Viewport.ScrollToHorizontalOffset(Math.Max(0, x - Timeline.HeaderWidth - 20));
    }
}
