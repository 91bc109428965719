/*
 * Shows plug-in data in a themed WPF table under one of three section titles: the included
 * library, the mappings, or the plug-ins used in one session. Data arrives as JSON from the engine
 * client through ShowAsync, PrepareSessionAsync or ApplyCompletedSession, and is kept as cloned
 * JsonElement arrays. Render filters those arrays by the segment filter and the search text, then
 * groups them into header rows and child LibraryRow items, sorts them and binds the result to the
 * DataGrid. Row clicks toggle groups, open the inspector or a note popup, or send a preference
 * change whose reply replaces the arrays. A generation counter and two cancellation sources keep a
 * slow load from overwriting a newer page, and SessionBadgeChanged reports session counts outward.
 */
using System.Collections;
using System.Reflection;
using System.Text.Json;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Interchanger.Windows;

/// <summary>
/// Render is the only method that gives the table a populated row list; ShowAsync and the
/// invalidation paths only clear it. Every state change below therefore ends in Render or in a
/// reload that reaches it.
/// </summary>
sealed class PluginLibraryView : UserControl
{
    /// <summary>
    /// Read-only view model for one table row. A row either wraps one plug-in or mapping JSON
    /// object, or is a synthetic group header built with a default JsonElement. Columns bind to its
    /// members by name, the Sorting handler stores those names, and SortValue looks them up by
    /// reflection. Renaming a property therefore breaks both the binding and the sorting for that
    /// column.
    /// </summary>
    public sealed class LibraryRow
    {
        /// <summary>
        /// True for rows of the Mappings section. It changes how Name is built and where the
        /// indicator levels are read from.
        /// </summary>
        private readonly bool mapping;

        /// <summary>
        /// Default for header rows. Text and Flag check for an object first, so on a header they
        /// return "" and false instead of throwing.
        /// </summary>
        internal JsonElement Data { get; }

        public bool IsHeader { get; private init; }
        public string GroupKey { get; private init; } = "";
        public string GroupName { get; private init; } = "";
        /// <summary>
        /// Used only by header rows. headerName is fixed at construction because a header has no
        /// JSON to read.
        /// </summary>
        private string headerName = "", headerManufacturer = "", disclosure = "";

        internal LibraryRow(JsonElement data, bool mapping)
        {
            Data = data;
            this.mapping = mapping;
            GroupName = Text(data, "groupName");
        }

        /// <summary>
        /// Builds a group header. For example, a group named "EQ" with 3 rows gives "EQ · 3
        /// mappings" when mapping is true and "EQ · 3" otherwise. The disclosure is ▾ when expanded
        /// and ▸ when collapsed.
        /// </summary>
        internal static LibraryRow Header(string key, string name, string manufacturer, int count, bool expanded, bool mapping) =>
            new(default, mapping) { IsHeader = true, GroupKey = key, GroupName = name,
                headerManufacturer = manufacturer, disclosure = expanded ? "▾" : "▸",
                headerName = name + " · " + count + (mapping ? " mappings" : "") };

        /// <summary>
        /// A mapping row whose own name differs from its group shows both. For example, groupName
        /// "Comp" and name "Comp Pro" give "Comp → Comp Pro". Every other row shows the name alone.
        /// </summary>
        public string Name => IsHeader ? headerName :
            mapping && GroupName != Text(Data, "name") ? GroupName + " → " + Text(Data, "name")
            : Text(Data, "name");
        public string ConversionNote => IsHeader ? "" : Text(Data, "conversionNote");
        public bool NeedsAttention => !IsHeader && Flag(Data, "needsAttention");
        public string DisplayName => IsHeader ? disclosure + "  " + Name : Name;
        public string Manufacturer => IsHeader ? headerManufacturer : Text(Data, "manufacturer");
        public string Formats => IsHeader ? "" : Text(Data, "formats");
        public string Channels => IsHeader ? "" : Text(Data, "channels");
        public string Controls => IsHeader ? "" : Text(Data, "controls");
        public string Daws => IsHeader ? "" : Text(Data, "daws");
        public string Mapped => IsHeader ? "" : Text(Data, "mappedControls");
        public string Origin => IsHeader ? "" : Text(Data, "origin");
        /// <summary>
        /// A missing or non-integer "count" shows as "0".
        /// </summary>
        public string Used => IsHeader ? "" : Number(Data, "count").ToString();
        public string SC => IsHeader ? "" : Mark("sidechain");
        public string MM => IsHeader ? "" : Mark("multiMono");
        /// <summary>
        /// Three states: a missing or null key gives "—", JSON true gives "●", and false or any
        /// other value gives an empty cell.
        /// </summary>
        private string Mark(string key) => Data.TryGetProperty(key, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.ValueKind == JsonValueKind.True ? "●" : "" : "—";
        /// <summary>
        /// The group must be usable, and this variant must be enabled or the whole group must be
        /// off. For example, groupUsable true, enabled false and groupEnabled true give false,
        /// because an inactive variant of an active group cannot flip it.
        /// </summary>
        public bool CanSwitch => !IsHeader && Flag(Data, "groupUsable") && (Flag(Data, "enabled") || !Flag(Data, "groupEnabled"));
        /// <summary>
        /// A header shows its disclosure glyph. A row that cannot switch shows "Off" when it is
        /// toggleable and "Can't use yet" otherwise. A switchable row shows On or Off from
        /// groupEnabled.
        /// </summary>
        public string State => IsHeader ? disclosure :
            !CanSwitch ? Flag(Data, "toggleable") ? "Off" : "Can't use yet" :
            !Flag(Data, "groupEnabled") ? "Off" : "On";
        public string Disclosure => IsHeader ? disclosure : "";
        public bool GroupEnabled => !IsHeader && Flag(Data, "groupEnabled");
        /// <summary>
        /// These two are opposites, so each row shows exactly one of the switch and the state
        /// button that share the State cell.
        /// </summary>
        public Visibility SwitchVisibility => CanSwitch ? Visibility.Visible : Visibility.Collapsed;
        public Visibility StateButtonVisibility => CanSwitch ? Visibility.Collapsed : Visibility.Visible;
        public Brush SCBrush => Brushes.DodgerBlue;
        public Brush MMBrush => Brushes.DodgerBlue;
        public string SCReason => "External side-chain";
        public string MMReason => "Multi-mono";
        /// <summary>
        /// Non-header rows must carry a "directions" array, because GetProperty throws when the key
        /// is absent. The arrow turns blue when any direction is active.
        /// </summary>
        public Brush DirectionBrush => !IsHeader &&
            Data.GetProperty("directions").EnumerateArray().Any(x => Flag(x, "active")) ? Brushes.DodgerBlue :
            Brushes.Gray;
        /// <summary>
        /// Chooses the arrow from the direction list. The result is "↔" when more than one
        /// direction is active, or when none is active and there is not exactly one direction.
        /// Otherwise the active direction, or the single one, is compared with the first entry: the
        /// same directionID gives "→" and a different one gives "←". For example, with two
        /// directions where only the second is active, the result is "←".
        /// </summary>
        public string DirectionArrow
        {
            get
            {
                if (IsHeader) return "";
                var all = Data.GetProperty("directions").EnumerateArray().ToArray();
                var active = all.Where(x => Flag(x, "active")).ToArray();
                if (active.Length > 1 || active.Length == 0 && all.Length != 1) return "↔";
                return Text(active.Length == 1 ? active[0] : all[0], "directionID") == Text(all[0], "directionID") ? "→" : "←";
            }
        }

        /// <summary>
        /// Returns the support level used for the glyph, colour and sorting, with -1 meaning no
        /// indicator. Library and session rows read "level" from the object under the key, and a
        /// missing level counts as 0. Mapping rows have no such objects: "settings" reads
        /// settingsMark and every other key reads automationMark, giving 3 when set and 1 when not.
        /// </summary>
        private int Level(string key)
        {
            if (IsHeader) return -1;
            if (!mapping)
                return Data.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Object
                    ? Number(value, "level") : -1;
            return Flag(Data, key == "settings" ? "settingsMark" : "automationMark") ? 3 : 1;
        }
        /// <summary>
        /// A level of -1 produces an empty cell, so headers and rows without data show no glyph.
        /// </summary>
        private string Indicator(string key) => Level(key) is var level and >= 0 ? Glyph(level) : "";
        private Brush IndicatorBrush(string key)
        {
            var level = Level(key);
            // Level 0 is red, levels 2 and 3 are green, and everything else is grey, including 1,
            // -1 and any value above 3.
            return level == 0 ? Brushes.IndianRed : level is >= 2 and <= 3 ? Brushes.SeaGreen : Brushes.Gray;
        }
        /// <summary>
        /// The tooltip text is the "reason" string inside the key's object. It is empty for headers
        /// and for keys that are missing or not objects.
        /// </summary>
        private string Reason(string key) => IsHeader || !Data.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Object ? "" : Text(value, "reason");
        public string DefaultGlyph => Indicator("default");
        public Brush DefaultGlyphBrush => IndicatorBrush("default");
        public string DefaultGlyphReason => Reason("default");
        public string SettingsGlyph => Indicator("settings");
        public Brush SettingsGlyphBrush => IndicatorBrush("settings");
        public string SettingsGlyphReason => Reason("settings");
        public string AutomationGlyph => Indicator("automation");
        public Brush AutomationGlyphBrush => IndicatorBrush("automation");
        public string AutomationGlyphReason => Reason("automation");
        public string SameVST3Glyph => Indicator("sameVST3");
        public Brush SameVST3GlyphBrush => IndicatorBrush("sameVST3");
        public string SameVST3GlyphReason => Reason("sameVST3");
        /// <summary>
        /// Turns a column's sort member into a string that Render compares case-insensitively.
        /// Numeric columns are zero-padded to nine digits so that string order equals number order;
        /// for example, 7 becomes "000000007" and sorts before "000000012". A level of -1 becomes
        /// "-000000001", and '-' orders before '0'. Any other key reads the property of that name
        /// by reflection. It falls back to Name when no such property exists or its value is null,
        /// as with "Directions".
        /// </summary>
        internal string SortValue(string key) => key switch
        {
            "DefaultGlyph" => Level("default").ToString("D9"),
            "SettingsGlyph" => Level("settings").ToString("D9"),
            "AutomationGlyph" => Level("automation").ToString("D9"),
            "SameVST3Glyph" => Level("sameVST3").ToString("D9"),
            "Used" => Number(Data, "count").ToString("D9"),
            _ => GetType().GetProperty(key)?.GetValue(this)?.ToString() ?? Name
        };
    }

    /// <summary>
    /// A factory, called once per request, so each request uses whatever client it returns at that
    /// moment.
    /// </summary>
    private readonly Func<EngineProtocolClient> client;
    private readonly Action preferencesChanged;
    /// <summary>
    /// Read again on every load and compared with libraryTarget and loadedTarget. Changing the
    /// target format therefore forces a reload.
    /// </summary>
    private readonly Func<string> targetFormat;
    private readonly TextBlock title = new() { FontSize = 22, FontWeight = FontWeights.Bold }, status = new() { Margin = new(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly TextBox search = new() { Width = 260, ToolTip = "Search plug-ins or manufacturers" };
    private readonly DockPanel strip = new() { Margin = new(22, 8, 22, 8), LastChildFill = false };
    private readonly StackPanel filters = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock notice = new() { TextWrapping = TextWrapping.Wrap, Margin = new(22, 7, 22, 7) };
    private readonly TextBlock footer = new() { TextWrapping = TextWrapping.Wrap, Margin = new(16, 8, 16, 8), FontSize = 11 };
    private readonly DataGrid table = new();
    private Popup? conversionPopup;

    private readonly Grid split = new();
    private readonly ScrollViewer inspectorScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly StackPanel inspector = new() { Margin = new(18) };
    /// <summary>
    /// Keys of expanded groups. They persist across renders and section switches, so a group keeps
    /// its state when the user comes back.
    /// </summary>
    private readonly HashSet<string> expanded = new(StringComparer.Ordinal);
    /// <summary>
    /// Session groups that have already been shown once. A group is expanded automatically only the
    /// first time it appears, so a collapse the user makes later stays in place.
    /// </summary>
    private readonly HashSet<string> seenSessionGroups = new(StringComparer.Ordinal);
    /// <summary>
    /// Each array holds cloned elements, which stay valid after the response's JSON document is
    /// gone.
    /// </summary>
    private JsonElement[] included = [], session = [], mappings = [];
    /// <summary>
    /// section must equal one of the exact titles tested by IsMappings and IsSession. filter is
    /// "All", "Included" or "Off", and sort holds a column's SortMemberPath.
    /// </summary>
    private string section = "Included Plugins", filter = "All", sort = "Name";
    /// <summary>
    /// loaded means the library arrays hold data, and Render does nothing until it is set. changing
    /// is true while a preference request runs, and it blocks further switches and menu choices.
    /// </summary>
    private bool ascending = true, loaded, sessionLoaded, changing;
    /// <summary>
    /// sessionInventoryKnown means the reply really contained a "session" array, as opposed to one
    /// that is merely empty. completedSummaryUnavailable records a not-ready report from
    /// ApplyCompletedSession.
    /// </summary>
    private bool sessionInventoryKnown, completedSummaryUnavailable;
    /// <summary>
    /// loadedSource and loadedTarget identify the data held in session. currentSource is the path
    /// the visible page was opened for.
    /// </summary>
    private string loadedSource = "", loadedTarget = "", currentSource = "";
    private string libraryTarget = "";
    /// <summary>
    /// Incremented on each ShowAsync and on each invalidation while the session page is showing. An
    /// awaited load updates the page only if the number it captured is still current.
    /// </summary>
    private int generation;
    /// <summary>
    /// Consumed by the next Render in the Mappings section, which expands and selects the matching
    /// rows once and then clears it.
    /// </summary>
    private IReadOnlySet<string>? requestedMappingIDs;
    private CancellationTokenSource? loading;
    private CancellationTokenSource? sessionLoading;
    /// <summary>
    /// The running session read, which later callers for the same source and target can share.
    /// </summary>
    private Task? sessionPreparation;
    private string preparingSource = "", preparingTarget = "";

    internal event Action<IReadOnlySet<string>>? MappingsRequested;
    /// <summary>
    /// Sends a count and a flag. The count is the number of session plug-ins needing attention when
    /// the flag is true, and the total plug-in count otherwise. (0, false) clears the badge.
    /// </summary>
    internal event Action<int, bool>? SessionBadgeChanged;

    /// <summary>
    /// Builds the fixed layout: a title and status header with the Inspector button, the search and
    /// filter strip, a notice line, the table and inspector split, and a footer.
    /// </summary>
    internal PluginLibraryView(Func<EngineProtocolClient> client, Action preferencesChanged, Func<string> targetFormat)
    {
        this.client = client;
        this.preferencesChanged = preferencesChanged;
        this.targetFormat = targetFormat;
        var grid = new Grid();
        // Five rows. Only the table row is star-sized, so it takes all remaining height.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            grid.RowDefinitions.Add(new RowDefinition { Height = height });
        var header = new Grid { Margin = new(22, 18, 22, 14) };
        header.ColumnDefinitions.Add(new()); header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.Children.Add(new StackPanel { Children = { title, status } });
        var inspectorButton = new Button { Content = "Inspector", Padding = new(10, 4, 10, 4), VerticalAlignment = VerticalAlignment.Top };
        inspectorButton.Click += (_, _) => SetInspector(inspectorScroll.Visibility != Visibility.Visible);
        Grid.SetColumn(inspectorButton, 1); header.Children.Add(inspectorButton);
        grid.Children.Add(header);
        DockPanel.SetDock(search, Dock.Right); strip.Children.Add(search); strip.Children.Add(filters);
        Grid.SetRow(strip, 1); grid.Children.Add(strip);
        Grid.SetRow(notice, 2); grid.Children.Add(notice);

        // The splitter and inspector columns start at zero width. SetInspector gives them their
        // widths when the inspector opens.
        split.ColumnDefinitions.Add(new()); split.ColumnDefinitions.Add(new() { Width = new(0) }); split.ColumnDefinitions.Add(new() { Width = new(0) });
        ConfigureTable(table); split.Children.Add(table);
        var splitter = new GridSplitter { Width = 1, HorizontalAlignment = HorizontalAlignment.Right };
        splitter.SetResourceReference(Control.BackgroundProperty, "BorderBrush");
        Grid.SetColumn(splitter, 1); split.Children.Add(splitter);
        inspectorScroll.Content = inspector; inspectorScroll.Visibility = Visibility.Collapsed;
        inspectorScroll.SetResourceReference(Control.BackgroundProperty, "CardBrush");
        Grid.SetColumn(inspectorScroll, 2); split.Children.Add(inspectorScroll);
        Grid.SetRow(split, 3); grid.Children.Add(split);

        var footerBorder = new Border { BorderThickness = new(0, 1, 0, 0), Child = footer };
        footerBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        Grid.SetRow(footerBorder, 4); grid.Children.Add(footerBorder);
        status.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        footer.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        notice.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        // Every keystroke re-renders from the arrays already held. No request is sent.
        search.TextChanged += (_, _) => Render();
        // Selecting a header row leaves the inspector unchanged.
        table.SelectionChanged += (_, _) => { if (table.SelectedItem is LibraryRow item && !item.IsHeader) ShowInspector(item); };
        // The built-in sort is cancelled because it would mix headers and children, and Render
        // sorts inside each group instead. Clicking the same column flips the direction, and
        // clicking a new one starts ascending. For example, with sort "Name" ascending, clicking
        // Name makes it descending, and clicking Manufacturer then gives Manufacturer ascending.
        table.Sorting += (_, e) => { e.Handled = true; var next = e.Column.SortMemberPath; ascending = sort != next || !ascending; sort = next; Render(); };
        Content = grid;
    }

    /// <summary>
    /// Shared by the main table and the inspector's direction table. Colours are dynamic resource
    /// references, so they follow theme changes, and header rows are restyled through a trigger on
    /// IsHeader.
    /// </summary>
    private static void ConfigureTable(DataGrid grid)
    {
        grid.AutoGenerateColumns = false; grid.IsReadOnly = true; grid.CanUserAddRows = false; grid.CanUserDeleteRows = false; grid.CanUserReorderColumns = true;
        grid.SelectionMode = DataGridSelectionMode.Single; grid.SelectionUnit = DataGridSelectionUnit.FullRow;
        grid.HeadersVisibility = DataGridHeadersVisibility.Column;
        grid.RowHeight = 26; grid.BorderThickness = new(0); grid.GridLinesVisibility = DataGridGridLinesVisibility.None;
        grid.EnableRowVirtualization = true; grid.EnableColumnVirtualization = true;
        grid.SetResourceReference(Control.BackgroundProperty, "WindowBrush");
        grid.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "BorderBrush");
        grid.SetResourceReference(DataGrid.VerticalGridLinesBrushProperty, "BorderBrush");
        var rowStyle = new Style(typeof(DataGridRow));
        rowStyle.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("WindowBrush")));
        rowStyle.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextBrush")));
        var groupRow = new DataTrigger { Binding = new System.Windows.Data.Binding("IsHeader"), Value = true };
        groupRow.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("CardBrush")));
        groupRow.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        rowStyle.Triggers.Add(groupRow);
        grid.RowStyle = rowStyle;
        var headerStyle = new Style(typeof(DataGridColumnHeader));
        headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("SegmentBrush")));
        headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        headerStyle.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")));
        headerStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
        headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextBrush")));
        headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(7, 5, 7, 5)));
        grid.ColumnHeaderStyle = headerStyle;
    }

    /// <summary>
    /// Switches to a section. It resets the filter and any pending mapping selection, rebuilds the
    /// columns and filters, and cancels the previous library load. It renders straight away when
    /// the held data still fits; otherwise it loads first.
    /// </summary>
    internal async Task ShowAsync(string page, string sourcePath)
    {
        section = page; currentSource = sourcePath; title.Text = IsSession ? "Plugins" : page; filter = "All"; requestedMappingIDs = null;
        ConfigureColumns(); ConfigureFilters(); loading?.Cancel(); loading?.Dispose(); loading = new(); var token = loading.Token;
        // Captured before any await. Later checks compare it with generation to drop the results
        // of a page the user has already left.
        var current = ++generation; var target = targetFormat();
        // Reusing a session load for a different activation would present stale data.
        var neededSession = IsSession && (!sessionLoaded || !string.Equals(loadedSource, sourcePath, StringComparison.OrdinalIgnoreCase)
            || loadedTarget != target);
        // The library pages reuse data loaded for the same target format. The session page reuses
        // data only when the check above found no need to reload, and that check compares paths
        // case-insensitively.
        if (loaded && !neededSession && (IsSession || libraryTarget == target)) { Render(); return; }
        table.ItemsSource = null;
        status.Text = IsSession ? "Reading plug-ins in this session…" : "Reading the plug-in library…";
        try
        {
            if (IsSession)
            {
                // The session read has its own cancellation source, so the loading token does not
                // cancel it. Its errors surface through the catch below.
                await PrepareSessionAsync(sourcePath);
                if (current == generation) Render();
                return;
            }
            // A null source asks for the library without a session.
            var result = await client().PluginLibraryAsync(null, token, target);
            // Checked before the arrays are touched, so a load the user has abandoned changes
            // nothing.
            if (current != generation) return;
            RequireSuccess(result);
            included = ReadArray(result.Details, "included");
            mappings = ReadArray(result.Details, "mappings");
            loaded = true; libraryTarget = target; Render();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (current == generation) status.Text = error.Message; }
    }

    /// <summary>
    /// Clearing the search makes sure the requested rows are not filtered out. It also makes Render
    /// respect the collapse state, which the explicit Render then overrides for the requested
    /// groups.
    /// </summary>
    internal void ShowMappings(IReadOnlySet<string> pairIDs)
    {
        search.Text = ""; requestedMappingIDs = pairIDs; Render();
    }

    /// <summary>
    /// True only for a session read whose reply contained a "session" array that was empty, for
    /// this exact path and the current target format.
    /// </summary>
    internal bool HasKnownEmptySession(string sourcePath) => sessionLoaded && sessionInventoryKnown
        && loadedSource == sourcePath && loadedTarget == targetFormat() && session.Length == 0;

    // Starts enough of the current session's reading to supply the live Plugins badge.
    internal Task PrepareSessionAsync(string sourcePath)
    {
        // Read before any early return, so the same-data check compares against the current target
        // format.
        var target = targetFormat();
        if (string.IsNullOrWhiteSpace(sourcePath)) return Task.CompletedTask;
        // Data for this source and target is already held, so nothing is started.
        if (sessionLoaded && loadedSource == sourcePath && loadedTarget == target)
            return Task.CompletedTask;
        // A read for the same pair that is still running and not cancelled is returned as it is,
        // so repeated callers share one request.
        if (sessionPreparation is { IsCompleted: false } && sessionLoading is { IsCancellationRequested: false }
            && preparingSource == sourcePath && preparingTarget == target)
            return sessionPreparation;

        // A different pair cancels the older read before the new one starts.
        sessionLoading?.Cancel(); sessionLoading?.Dispose();
        sessionLoading = new(); preparingSource = sourcePath; preparingTarget = target;
        return sessionPreparation = ReadSessionAsync(sourcePath, target, sessionLoading.Token);
    }

    /// <summary>
    /// Fills included, mappings and session from one reply and sets loaded. The library pages can
    /// then render from this data as well.
    /// </summary>
    private async Task ReadSessionAsync(string sourcePath, string target, CancellationToken token)
    {
        var result = await client().PluginLibraryAsync(sourcePath, token, target);
        // Checked again after the await, because cancellation may arrive after the reply does.
        // Without this check, stale data would overwrite newer state.
        token.ThrowIfCancellationRequested();
        RequireSuccess(result);
        included = ReadArray(result.Details, "included");
        mappings = ReadArray(result.Details, "mappings"); libraryTarget = target;
        // Tells a missing "session" field apart from an empty one. HasKnownEmptySession and
        // SessionSummary rely on that difference.
        sessionInventoryKnown = result.Details is { ValueKind: JsonValueKind.Object } details
            && details.TryGetProperty("session", out var field) && field.ValueKind == JsonValueKind.Array;
        session = ReadArray(result.Details, "session");
        loaded = true; sessionLoaded = true; completedSummaryUnavailable = false; loadedSource = sourcePath; loadedTarget = target;
        var attention = session.Count(row => Flag(row, "needsAttention"));
        // For example, 5 plug-ins with 2 needing attention send (2, true), and 5 plug-ins with
        // none needing attention send (5, false).
        SessionBadgeChanged?.Invoke(attention > 0 ? attention : session.Length, attention > 0);
        if (IsSession && currentSource == sourcePath) Render();
    }

    /// <summary>
    /// Null means no trustworthy summary: nothing is loaded, the inventory is unknown, or the
    /// target format has changed since the load. A usable result reads, for example, "12 plugins ·
    /// 3 need attention".
    /// </summary>
    internal string? SessionSummary => completedSummaryUnavailable ? "Plugin status unavailable"
        : !sessionLoaded || !sessionInventoryKnown || loadedTarget != targetFormat() ? null
        : $"{session.Length} plugins · {session.Count(row => Flag(row, "needsAttention"))} need attention";
    /// <summary>
    /// Empty whenever no summary is available. Otherwise it lists the names sorted alphabetically,
    /// ignoring case.
    /// </summary>
    internal string[] SessionPluginNames => completedSummaryUnavailable || SessionSummary is null
        ? [] : session.Select(row => Text(row, "name")).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
    internal void InvalidateSession()
    {
        // Preferences changed application-wide, but a different page may be active.
        completedSummaryUnavailable = false;
        // loaded stays true, so the library pages keep rendering from their arrays. Only the
        // session data is dropped.
        sessionLoaded = false; sessionInventoryKnown = false; session = [];
        sessionLoading?.Cancel(); SessionBadgeChanged?.Invoke(0, false);
        // When the session page is showing, the generation bump makes any pending ShowAsync skip
        // its render, and the table is emptied until a reload.
        if (IsSession) { generation++; loading?.Cancel(); table.ItemsSource = null; }
    }
    /// <summary>
    /// Accepts session results delivered by a finished operation instead of a library read. A reply
    /// without "completedSessionReady" changes nothing, and that field must be a JSON boolean or
    /// GetBoolean throws.
    /// </summary>
    internal void ApplyCompletedSession(EngineProtocolResult result, string sourcePath, string target)
    {
        if (result.Details is not { } details || !details.TryGetProperty("completedSessionReady", out var ready)) return;
        // Any running session read is cancelled first, so it cannot overwrite this result
        // afterwards.
        sessionLoading?.Cancel(); completedSummaryUnavailable = !ready.GetBoolean();
        if (completedSummaryUnavailable)
        {
            sessionInventoryKnown = false; session = [];
            SessionBadgeChanged?.Invoke(0, false);
            if (IsSession) { generation++; loading?.Cancel(); table.ItemsSource = null; }
            return;
        }
        // Only the session array is replaced. included and mappings keep their current contents.
        session = ReadArray(details, "completedSessionPlugins");
        loadedSource = sourcePath; loadedTarget = target; loaded = true; sessionLoaded = true; sessionInventoryKnown = true;
        var attention = session.Count(row => Flag(row, "needsAttention"));
        SessionBadgeChanged?.Invoke(attention > 0 ? attention : session.Length, attention > 0);
        if (IsSession && currentSource == sourcePath) Render();
    }

    /// <summary>
    /// These strings must match the page titles passed to ShowAsync exactly.
    /// </summary>
    private bool IsMappings => section == "Mappings"; private bool IsSession => section == "Plug-ins in this session";
    /// <summary>
    /// Rebuilds the strip for the current section. The strip is cleared and refilled because a
    /// DockPanel docks its children in insertion order. Mappings puts the search on the right with
    /// three filter segments on the left; the other sections reverse this and show a glyph legend
    /// instead.
    /// </summary>
    private void ConfigureFilters()
    {
        filters.Children.Clear(); strip.Children.Clear();
        DockPanel.SetDock(search, IsMappings ? Dock.Right : Dock.Left); DockPanel.SetDock(filters, IsMappings ? Dock.Left : Dock.Right);
        strip.Children.Add(search); strip.Children.Add(filters);
        if (IsMappings)
        {
            foreach (var name in new[] { "All", "Included", "Off" })
            {
                var radio = new RadioButton { Content = name, GroupName = "MappingsFilter", IsChecked = name == filter, Style = (Style)FindResource("SegmentButtonStyle"), Padding = new(10, 4, 10, 4), Margin = new(0, 0, 4, 0) };
                // Each handler captures its own name, so checking a segment stores that filter and
                // re-renders.
                radio.Checked += (_, _) => { filter = name; Render(); }; filters.Children.Add(radio);
            }
        }
        else filters.Children.Add(Label("● converts   ◐ some directions   ○ default settings   ⊗ not converted   ● SC   ● MM", 11));
        notice.Visibility = IsMappings ? Visibility.Visible : Visibility.Collapsed;
        notice.Text = "The same VST3 plug-in transfers automatically between REAPER and Cubase / Nuendo. No mapping is needed.";
        // The footer and notice text depend only on the section. Render later replaces the notice
        // text while the "Off" filter is active.
        footer.Text = IsMappings ? "Pick the active variant for each direction. Turning a group off stops its conversion; all variants stay saved." :
            IsSession ? "Plug-ins used in the session open in Conversion." : "Included with Interchanger. To see how one converts, open it in Mappings.";
    }
    /// <summary>
    /// SortMemberPath is the bound property name, which the Sorting handler stores and SortValue
    /// resolves.
    /// </summary>
    private void TextColumn(string key, string title, double width) { var s = new Style(typeof(TextBlock)); s.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center)); s.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(5, 0, 5, 0))); table.Columns.Add(new DataGridTextColumn { Header = title, Binding = new System.Windows.Data.Binding(key), SortMemberPath = key, Width = width, MinWidth = 30, ElementStyle = s }); }
    private DataGridTemplateColumn TemplateColumn(string key, string title, double width, FrameworkElementFactory factory)
    {
        var column = new DataGridTemplateColumn { Header = title, SortMemberPath = key, Width = width, CellTemplate = new DataTemplate { VisualTree = factory } };
        table.Columns.Add(column); return column;
    }
    /// <summary>
    /// Rebuilds the columns for the current section. Every template binds to LibraryRow members by
    /// name.
    /// </summary>
    private void ConfigureColumns()
    {
        table.Columns.Clear(); table.RowHeight = 28;
        if (IsMappings)
        {
            var state = new FrameworkElementFactory(typeof(Button));
            // The state button shows State and is visible only for rows that cannot switch. On
            // header rows that text is the disclosure glyph.
            state.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("State")); state.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("StateButtonVisibility")); state.SetValue(Control.PaddingProperty, new Thickness(5, 2, 5, 2)); state.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center); state.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left); state.SetValue(FrameworkElement.MarginProperty, new Thickness(7, 0, 0, 0));
            // Based on the application's default button style, so the header trigger only adds to
            // the themed look.
            var stateStyle = new Style(typeof(Button), (Style)FindResource(typeof(Button)));
            var groupTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding("IsHeader"), Value = true };
            groupTrigger.Setters.Add(new Setter(Control.FontSizeProperty, 18d)); groupTrigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            groupTrigger.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent)); groupTrigger.Setters.Add(new Setter(FrameworkElement.WidthProperty, 26d));
            stateStyle.Triggers.Add(groupTrigger);
            state.SetValue(FrameworkElement.StyleProperty, stateStyle);
            state.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(State_Click));
            // The button and the switch share one Grid cell. Their bound visibilities make sure
            // only one of them shows.
            var stateFactory = new FrameworkElementFactory(typeof(Grid)); stateFactory.AppendChild(state);
            var toggle = new FrameworkElementFactory(typeof(CheckBox));
            toggle.SetValue(FrameworkElement.StyleProperty, FindResource("MappingSwitchStyle"));
            toggle.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            toggle.SetValue(FrameworkElement.MarginProperty, new Thickness(7, 0, 0, 0));
            toggle.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("State"));
            // OneWay, so a click does not write back into the row. The displayed state changes
            // only after SetPreference's reply is rendered.
            toggle.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("GroupEnabled") { Mode = System.Windows.Data.BindingMode.OneWay });
            toggle.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("SwitchVisibility"));
            toggle.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(State_Click));
            stateFactory.AppendChild(toggle);
            TemplateColumn("State", "State", 90, stateFactory);
            var direction = new FrameworkElementFactory(typeof(Button)); direction.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("DirectionArrow")); direction.SetBinding(Control.ForegroundProperty, new System.Windows.Data.Binding("DirectionBrush")); direction.SetValue(Control.FontSizeProperty, 20d); direction.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center); direction.SetValue(Control.BorderThicknessProperty, new Thickness(0)); direction.SetValue(Control.BackgroundProperty, Brushes.Transparent); direction.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(Directions_Click));
            TemplateColumn("Directions", "Directions", 64, direction);
            TextColumn("Name", "Plug-in", 230);
        }
        else
        {
            // Outside Mappings the name is a flat button. Clicking it toggles a header, or opens
            // the inspector or note popup for a plug-in row.
            var name = new FrameworkElementFactory(typeof(Button));
            var content = new FrameworkElementFactory(typeof(StackPanel));
            content.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var disclosure = new FrameworkElementFactory(typeof(TextBlock));
            disclosure.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Disclosure"));
            disclosure.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            disclosure.SetValue(TextBlock.FontSizeProperty, 18d);
            disclosure.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.AppendChild(disclosure);
            content.AppendChild(text);
            name.AppendChild(content);
            name.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left);
            name.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            name.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            name.SetBinding(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("ConversionNote"));
            var nameStyle = new Style(typeof(Button));
            nameStyle.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextBrush")));
            // Rows needing attention draw their name in the warning colour.
            var attention = new DataTrigger { Binding = new System.Windows.Data.Binding("NeedsAttention"), Value = true };
            attention.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("WarningBrush")));
            nameStyle.Triggers.Add(attention);
            name.SetValue(FrameworkElement.StyleProperty, nameStyle);
            name.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(Name_Click));
            TemplateColumn("Name", "Plug-in", 240, name);
        }
        TextColumn("Manufacturer", "Manufacturer", 130); TextColumn("Formats", "Formats", 88);
        if (IsMappings) TextColumn("Daws", "DAWs", 84); else TextColumn("Channels", "Channels", 120);
        TextColumn("Controls", "Controls", 140);
        // The remaining columns differ by section. Mappings adds the mapped counts and origin; the
        // other sections add the indicator glyphs, with a usage count in the session and the
        // same-VST3 indicator in the library.
        if (IsMappings) { TextColumn("Mapped", "Mapped / Automatable", 190); TextColumn("Origin", "Made by", 74); IndicatorColumn("SettingsGlyph", "Settings", 62); IndicatorColumn("AutomationGlyph", "Automation", 82); }
        else { IndicatorColumn("SC", "SC", 34); IndicatorColumn("MM", "MM", 36); IndicatorColumn("DefaultGlyph", "Def", 44); IndicatorColumn("SettingsGlyph", "Stat", 44); IndicatorColumn("AutomationGlyph", "Auto", 44); if (IsSession) TextColumn("Used", "Used", 44); else IndicatorColumn("SameVST3Glyph", "RP⇄C/N", 68); }
        // Template columns need sorting enabled explicitly. The handler on the table does the
        // actual sorting.
        foreach (var column in table.Columns) column.CanUserSort = true;
    }

    /// <summary>
    /// Binds by convention to key, key + "Brush" and key + "Reason". For example, "SC" reads SC,
    /// SCBrush and SCReason, so LibraryRow needs all three members for every indicator key.
    /// </summary>
    private void IndicatorColumn(string key, string title, double width)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(key)); text.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(key + "Brush")); text.SetBinding(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding(key + "Reason"));
        text.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center); text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        TemplateColumn(key, title, width, text);
    }
    /// <summary>
    /// Rebuilds the table from the current section's array. It returns early until some data has
    /// loaded.
    /// </summary>
    private void Render()
    {
        if (!loaded) return;
        var query = search.Text.Trim();
        // The filter keeps rows whose "enabled" is not true for "Off" and rows whose "enabled" is
        // true for "Included". The search matches the trimmed text anywhere in name, group name
        // and manufacturer joined by spaces, ignoring case.
        var rows = (IsMappings ? mappings : IsSession ? session : included).Where(row => filter switch { "Off" => !Flag(row, "enabled"), "Included" => Flag(row, "enabled"), _ => true }).Where(row => query.Length == 0 || (Text(row, "name") + " " + Text(row, "groupName") + " " + Text(row, "manufacturer")).Contains(query, StringComparison.OrdinalIgnoreCase)).Select(row => new LibraryRow(row, IsMappings)).ToArray();
        // The Mappings count is the number of distinct "id" values across all mappings, regardless
        // of filter or search.
        status.Text = IsMappings ? $"{mappings.Select(x => Text(x, "id")).Distinct().Count()} included" :
            !IsSession ? $"Included with Interchanger · {included.Length} plug-ins" : $"{session.Length} plug-ins · {session.Count(x => Flag(x, "needsAttention"))} need your attention";
        notice.Text = filter == "Off" ? "Inactive mappings only. Your mappings stay saved." : "The same VST3 plug-in transfers automatically between REAPER and Cubase / Nuendo. No mapping is needed.";
        var tableRows = new List<LibraryRow>();
        // Mappings are grouped by plug-in key, and the other sections by "group". In the session,
        // groups with any row needing attention come first. Outside Mappings, "Not known yet" goes
        // last. The rest are sorted by group name ignoring case.
        foreach (var group in rows.GroupBy(r => IsMappings ? PluginKey(r.Data) : Text(r.Data, "group")).OrderBy(g => IsSession && g.Any(row => Flag(row.Data, "needsAttention")) ? 0 : 1).ThenBy(g => !IsMappings && g.Key == "Not known yet" ? 1 : 0).ThenBy(g => IsMappings ? g.First().GroupName : g.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (IsSession && seenSessionGroups.Add(group.Key)) expanded.Add(group.Key);
            if (IsMappings && requestedMappingIDs is { } ids && group.Any(row => PluginMappingNavigation.Matches(row.Data, ids))) expanded.Add(group.Key);
            // Any search text forces every group open. For example, typing "comp" shows all
            // matching rows even inside groups the user collapsed.
            var collapsed = !expanded.Contains(group.Key) && query.Length == 0;
            var first = group.First();
            // A header is added even for a collapsed group, and it shows the row count of the
            // filtered group.
            tableRows.Add(LibraryRow.Header(group.Key, IsMappings ? first.GroupName : group.Key, first.Manufacturer, group.Count(), !collapsed, IsMappings));
            if (collapsed) continue;
            IEnumerable<LibraryRow> children = group.OrderBy(r => r.SortValue(sort), StringComparer.OrdinalIgnoreCase);
            if (!ascending) children = children.Reverse();
            // OrderBy is stable, so in the session the rows needing attention move to the top
            // while each part keeps the chosen column order.
            tableRows.AddRange(IsSession ? children.OrderBy(item => item.NeedsAttention ? 0 : 1) : children);
        }
        table.ItemsSource = tableRows;
        // Pending IDs are used once. If nothing matches, the selection is cleared.
        if (IsMappings && requestedMappingIDs is { } requested)
        {
            requestedMappingIDs = null;
            var match = tableRows.FirstOrDefault(item => !item.IsHeader && PluginMappingNavigation.Matches(item.Data, requested));
            table.SelectedItem = match; if (match is not null) table.ScrollIntoView(match);
        }
    }

    /// <summary>
    /// Header rows toggle. A session row that needs attention and has a conversion note opens a
    /// popup under the button. Every other row fills and opens the inspector.
    /// </summary>
    private void Name_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not LibraryRow row) return;
        if (row.IsHeader) { ToggleGroup(row); return; }
        if (IsSession && Flag(row.Data, "needsAttention") && !string.IsNullOrWhiteSpace(row.ConversionNote))
        {
            // Closes the previous popup, so at most one note is open at a time.
            if (conversionPopup is not null) conversionPopup.IsOpen = false;
            var note = Label(row.ConversionNote, 12); note.MaxWidth = 360;
            var stack = new StackPanel { Children = { Label(row.Name, 12, FontWeights.SemiBold), note } };
            var popupBody = new Border { Child = stack, Padding = new(14), BorderThickness = new(1) };
            popupBody.SetResourceReference(Border.BackgroundProperty, "CardBrush"); popupBody.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            conversionPopup = new Popup { PlacementTarget = (UIElement)sender, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, Child = popupBody, IsOpen = true };
        }
        else { ShowInspector(row); SetInspector(true); }
    }
    private void ToggleGroup(LibraryRow row)
    {
        // Add returns false when the key is already present, which turns this line into a toggle.
        if (!expanded.Add(row.GroupKey)) expanded.Remove(row.GroupKey);
        Render();
    }
    /// <summary>
    /// Header clicks toggle the group. A switchable row asks to flip groupEnabled, and clicks are
    /// ignored while another change is running.
    /// </summary>
    private async void State_Click(object sender, RoutedEventArgs e)
    { if (((FrameworkElement)sender).DataContext is LibraryRow row) { if (row.IsHeader) ToggleGroup(row); else if (row.CanSwitch && !changing) await SetPreference(row, !Flag(row.Data, "groupEnabled")); } }
    /// <summary>
    /// Lists one menu item per direction and checks the active ones. An item is enabled only when
    /// its direction can be chosen and no change was running when the menu opened. Choosing an item
    /// enables the group with that direction.
    /// </summary>
    private void Directions_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not LibraryRow row || row.IsHeader) return;
        var menu = new ContextMenu();
        foreach (var choice in row.Data.GetProperty("directions").EnumerateArray())
        {
            var directionID = Text(choice, "directionID");
            var item = new MenuItem { Header = Text(choice, "name"), IsChecked = Flag(choice, "active"), IsEnabled = Flag(choice, "canChoose") && !changing };
            item.Click += async (_, _) => await SetPreference(row, true, directionID); menu.Items.Add(item);
        }
        menu.PlacementTarget = (UIElement)sender; menu.IsOpen = true;
    }
    /// <summary>
    /// Sends one preference change with the table disabled. The reply replaces included and
    /// mappings, and the session data is dropped because it depends on the preferences. The session
    /// page then reloads through ShowAsync while the other pages only re-render. The finally block
    /// re-enables the table even when the request fails.
    /// </summary>
    private async Task SetPreference(LibraryRow row, bool enabled, string? directionID = null)
    {
        changing = true; table.IsEnabled = false;
        try
        {
            var result = await client().PluginPreferenceAsync(Text(row.Data, "id"), enabled,
                Text(row.Data, "groupID"), CancellationToken.None, directionID);
            RequireSuccess(result); included = ReadArray(result.Details, "included"); mappings = ReadArray(result.Details, "mappings");
            InvalidateSession(); preferencesChanged();
            if (IsSession) await ShowAsync(section, currentSource);
            else Render();
        }
        catch (Exception error) { status.Text = error.Message; }
        finally { changing = false; table.IsEnabled = true; }
    }
    /// <summary>
    /// Showing the inspector gives the splitter 1 pixel and the inspector 360 pixels; hiding it
    /// collapses both columns to zero.
    /// </summary>
    private void SetInspector(bool shown) { inspectorScroll.Visibility = shown ? Visibility.Visible : Visibility.Collapsed; split.ColumnDefinitions[1].Width = new(shown ? 1 : 0); split.ColumnDefinitions[2].Width = new(shown ? 360 : 0); }
    /// <summary>
    /// Rebuilds the whole panel for one row: its names and counts, notes, a per-direction table,
    /// reasons, and outside Mappings a button that raises MappingsRequested.
    /// </summary>
    private void ShowInspector(LibraryRow row)
    {
        inspector.Children.Clear(); inspector.Children.Add(Label(row.Name, 20, FontWeights.Bold));
        inspector.Children.Add(Label(row.Manufacturer)); inspector.Children.Add(Label(row.Formats + " · " + row.Channels));
        inspector.Children.Add(Label(row.Controls));
        inspector.Children.Add(Label(Text(row.Data, "conversionNote")));
        // Outside Mappings, a row with a conversion note gets an empty line here because the note
        // is already shown above. A status sentence containing "Add it" is replaced by a fixed
        // message.
        inspector.Children.Add(Label(!IsMappings && !string.IsNullOrEmpty(Text(row.Data, "conversionNote")) ? ""
            : Text(row.Data, "statusSentence").Contains("Add it") ? "Interchanger doesn’t support this plug-in yet." : Text(row.Data, "statusSentence")));
        inspector.Children.Add(Label(Text(row.Data, "note")));
        var grid = new DataGrid(); ConfigureTable(grid); grid.RowHeight = 32; grid.Columns.Add(new DataGridTextColumn { Header = "Direction", Binding = new System.Windows.Data.Binding("Name"), Width = DataGridLength.Auto });
        foreach (var header in new[] { "Loads", "Settings", "Automation" })
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(header), Width = DataGridLength.Auto });
        // One entry per direction. The Name column shows "name, formats" when the direction lists
        // formats, and the name alone otherwise.
        grid.ItemsSource = row.Data.GetProperty("directions").EnumerateArray().Select(leg => new
        {
            Name = string.IsNullOrEmpty(Text(leg, "formats")) ? Text(leg, "name") : Text(leg, "name") + ", " + Text(leg, "formats"),
            Loads = DirectionGlyph(leg, "loads", "default"), Settings = DirectionGlyph(leg, "settings", "settings"),
            Automation = DirectionGlyph(leg, "automation", "automation")
        }).ToArray();
        inspector.Children.Add(Label("Converts", 14, FontWeights.SemiBold)); inspector.Children.Add(grid);
        // Each reason shows its text, then its direction names joined with " · ".
        if (row.Data.TryGetProperty("reasons", out var reasons)) foreach (var reason in reasons.EnumerateArray()) inspector.Children.Add(Label(Text(reason, "text") + "\n" + string.Join(" · ", reason.GetProperty("directions").EnumerateArray().Select(x => x.GetString()!))));
        if (!IsMappings)
        {
            var pairIDs = PluginMappingNavigation.PairIDs(row.Data);
            // Disabled when the row has no mapping pairs to show.
            var button = new Button { Content = "Show in Mappings", IsEnabled = pairIDs.Count > 0,
                Margin = new(0, 14, 0, 0), Padding = new(10, 5, 10, 5) };
            button.Click += (_, _) => MappingsRequested?.Invoke(pairIDs);
            inspector.Children.Add(button);
        }
    }

    // A directional choice wins; otherwise the whole-plug-in support is the fallback.
    private static string DirectionGlyph(JsonElement row, string key, string capability)
    {
        // A numeric level takes precedence. Otherwise a capability object gives "●" when it
        // converts and "⊗" when it does not, and "—" appears when neither value is present. For
        // example, {"settings": 2} gives "◐" for settings.
        if (row.TryGetProperty(key, out var level) && level.ValueKind == JsonValueKind.Number)
            return Glyph(level.GetInt32());
        return row.TryGetProperty(capability, out var support) && support.ValueKind == JsonValueKind.Object
            ? Flag(support, "converts") ? "●" : "⊗" : "—";
    }
    private static TextBlock Label(string text, double size = 12, FontWeight? weight = null) { var t = new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 4) }; t.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush"); return t; }
    /// <summary>
    /// Any status other than "succeeded" becomes an exception carrying the display text. The
    /// callers show its message in the status line.
    /// </summary>
    private static void RequireSuccess(EngineProtocolResult result) { if (result.Status != "succeeded") throw new InvalidOperationException(result.DisplayText); }
    /// <summary>
    /// A missing key or missing details yields an empty array. Elements are cloned so they outlive
    /// the reply's JSON document. A key that is present must hold an array, because EnumerateArray
    /// throws on any other kind.
    /// </summary>
    private static JsonElement[] ReadArray(JsonElement? details, string key) => details is { } value && value.TryGetProperty(key, out var array) ? array.EnumerateArray().Select(x => x.Clone()).ToArray() : [];
    /// <summary>
    /// Uses the source key when the plug-in key is empty or whitespace, so rows without one still
    /// get a group.
    /// </summary>
    private static string PluginKey(JsonElement row) => string.IsNullOrWhiteSpace(Text(row, "pluginKey")) ? Text(row, "sourceKey") : Text(row, "pluginKey");
    /// <summary>
    /// A missing key, a non-string value or a non-object row all read as "".
    /// </summary>
    private static string Text(JsonElement row, string key) => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    /// <summary>
    /// Only JSON true counts; false, missing, null or other kinds give false.
    /// </summary>
    private static bool Flag(JsonElement row, string key) => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
    /// <summary>
    /// A missing or non-integer value gives 0. The row must be an object, because TryGetProperty
    /// throws on any other kind.
    /// </summary>
    private static int Number(JsonElement row, string key) => row.TryGetProperty(key, out var value) && value.TryGetInt32(out var number) ? number : 0;
    /// <summary>
    /// Levels 3, 2 and 1 get their own glyphs, and every other value, including 0, shows "⊗".
    /// </summary>
    private static string Glyph(int level) => level switch { 3 => "●", 2 => "◐", 1 => "○", _ => "⊗" };
}
