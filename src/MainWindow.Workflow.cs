/*
 * Runs the main window's conversion workflow: choosing a session file, picking a target format,
 * setting output and track-data options, and checking readiness before a conversion. A change to
 * the source path clears all per-session state, starts an inspection and schedules a preflight.
 * Option changes also call ScheduleTargetPreflight, which restarts a 300 ms timer so a burst of
 * edits leads to one check. UpdateActionAvailability derives the Convert button's caption,
 * enablement and hint from the shared flags, and most state changes end by calling it. Filters,
 * settings and the plug-in library take the place of the conversion and support views in PageHost
 * until RestoreAuxiliaryPage puts those views back.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Interchanger.Windows.Support;

namespace Interchanger.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Win32 MONITOR_DEFAULTTONEAREST value for MonitorFromWindow: a window that lies on no monitor
    /// is matched to the nearest one instead of getting a null handle.
    /// </summary>
    private const uint DefaultToNearest = 2;
    /// <summary>
    /// Shown in SourceFileNameText whenever the path box holds no supported session, both at
    /// startup and after every path edit.
    /// </summary>
    private const string EmptyInputHint = "Drop a session here, type its path or choose Browse.";

    /// <summary>
    /// The per-format track-data panel that applies, chosen from the source extension by
    /// CurrentTrackDataPanel. None disables the Track Data and Filters buttons and shows
    /// NoTrackDataText instead.
    /// </summary>
    private enum TrackDataPanelKind
    {
        None,
        Ptx,
        Rpp,
        Steinberg
    }

    /// <summary>
    /// While this is non-null, the preflight timer postpones itself and UpdateActionAvailability
    /// treats the window as busy, so Convert stays disabled.
    /// </summary>
    private CancellationTokenSource? operationCancellation;
    /// <summary>
    /// Stays null until engine capabilities are known. Meanwhile both overlap controls are off and
    /// canConvert is false, because the "convert" operation check cannot succeed.
    /// </summary>
    private EngineCapabilities? capabilities;
    /// <summary>
    /// Starts as Unavailable, which by itself keeps Convert disabled. Trial only changes the ready
    /// hint's wording.
    /// </summary>
    private NativeLicenseState licenseState = NativeLicenseState.Unavailable;
    private MediaFolderPreferences mediaFolderPreferences;
    private OutputPreferences outputPreferences;
    private UpdatePreferences updatePreferences;
    private ConversionPreferences conversionPreferences;
    private readonly PluginLibraryView? pluginLibraryView;
    /// <summary>
    /// Delays preflight: every ScheduleTargetPreflight restarts it, and the tick runs the check
    /// once.
    /// </summary>
    private readonly DispatcherTimer preflightTimer;
    private IReadOnlyList<EngineRelinkItem> relinkItems = [];
    /// <summary>
    /// Ordinal keys, so paths that differ only in case stay separate. Replaced with an empty map
    /// whenever the source path changes.
    /// </summary>
    private Dictionary<string, string> mediaPathOverrides = new(StringComparer.Ordinal);
    private SupportConversionContext? lastConversionReportContext;
    private DiagnosticPresentationSection? automaticPresentation;
    private JsonElement? sourceSessionDetails;
    private Popup? auxiliaryPopup;
    private UIElement? auxiliaryPage;
    private Rect lastDisplayWorkArea;
    private string windowBaseTitle = "Interchanger";
    private string sourceSummaryBase = "";
    private string? projectedPluginSummary;
    private string? completedOutputPath;
    /// <summary>
    /// targetPreflightGeneration goes up on every scheduled preflight. The counts are reset to zero
    /// on each source path change.
    /// </summary>
    private int targetPreflightGeneration, unavailableMediaCount, sourceMediaCount, sourceTrackCount, sourceClipCount;
    /// <summary>
    /// updatingPersistentPreferences is true while RefreshOutputPresentation writes checkbox
    /// states. The output handlers then ignore those programmatic Checked/Unchecked events instead
    /// of saving them back and scheduling a preflight.
    /// </summary>
    private bool conversionInProgress, conversionReady, preflightPending, updatingPersistentPreferences;
    private bool sourceInspectionSucceeded, hasInspectionResult, hasMissingMedia, sourceVersionsTakesConflict;
    private bool pluginStatusPlanCurrent, showingPluginLibrary, naturalLayoutPending, resetConversionViewportPending;
    private bool relinkOpenedByPointer, inputBrowseOpenedByPointer, displayBoundsPending, applyingDisplayBounds;

    /// <summary>
    /// The preference stores are loaded before ApplyControlTextAndDefaults because that method
    /// reads conversionPreferences.FilterOptions to set the persisted checkboxes.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        mediaFolderPreferences = MediaFolderPreferenceStore.Load();
        outputPreferences = OutputPreferenceStore.Load();
        updatePreferences = UpdatePreferenceStore.Load();
        conversionPreferences = ConversionPreferenceStore.Load();
        preflightTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.Background,
            PreflightTimer_Tick, Dispatcher);
        // The DispatcherTimer constructor that takes a handler starts the timer at once. Stopping
        // it here means no preflight fires until something schedules one.
        preflightTimer.Stop();
        ApplyControlTextAndDefaults();
        // The library gets a factory that builds a fresh EngineProtocolClient from EnginePath on
        // each call, a callback to reschedule preflight, and a getter for the current target key,
        // so it never holds a stale target.
        pluginLibraryView = new PluginLibraryView(() => new EngineProtocolClient(EnginePath()),
            ScheduleTargetPreflight, () => SelectedTargetKey);
        // A mapping request from inside the library checks the sidebar Mappings button first, so
        // the sidebar matches the page that ShowMappings then opens for the given pair IDs.
        pluginLibraryView.MappingsRequested += pairIDs =>
        {
            SidebarMappingsButton.IsChecked = true;
            pluginLibraryView.ShowMappings(pairIDs);
        };
        pluginLibraryView.SessionBadgeChanged += (count, attention) =>
        {
            // The count is appended after two spaces only when it is positive, for example 3 gives
            // "Plug-ins in this session  3". The badge takes the warning colour only when
            // attention is set.
            SessionPluginsBadgeText.Text = "Plug-ins in this session" + (count > 0 ? $"  {count}" : "");
            ShowBadge(SessionPluginsBadge, attention);
        };
        // Changing the track selection updates the filter header count and re-evaluates Convert.
        // Draft changes switch its caption to "Apply Track Selection".
        TrackSelectorControl.SelectionChanged += () =>
        {
            FilterSessionName.Text = FilterSessionTitle();
            UpdateActionAvailability();
        };
        SupportControl.UnreadCountChanged += count =>
        {
            // Same pattern as the plug-in badge, except here any unread message sets the warning
            // colour.
            SupportBadgeText.Text = "Support" + (count > 0 ? $"  {count}" : "");
            ShowBadge(SupportBadge, count > 0);
        };
        VersionText.Text = "Version " + DisplayVersion;
        ExternalUpdatesPanel.Visibility = WindowsDistributionChannel.UsesExternalUpdates ? Visibility.Visible : Visibility.Collapsed;
        // At startup the path box is empty, so SourceExtension is "" and RefreshTargets falls back
        // to the stored target for "" or to no selection.
        RefreshTargets(preserveSelections: false);
        RefreshOutputPresentation();
        RefreshTrackDataAvailability();
        RefreshSourceSections();
    }

    /// <summary>
    /// The warning colour is set as a resource reference so it follows theme changes. Clearing the
    /// local value lets the style's own background return.
    /// </summary>
    private static void ShowBadge(Border badge, bool attention)
    {
        if (attention) badge.SetResourceReference(Border.BackgroundProperty, "WarningBrush");
        else badge.ClearValue(Border.BackgroundProperty);
    }

    private static string GetDisplayVersion()
    {
        var build = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version.Split('.');
        return build is { Length: 4 } && build[3] != "0" ? $"{ProductVersion} ({build[3]})" : ProductVersion;
    }

    private static string TrialScopeSummary =>
        "Interchanger runs in Trial mode until a license is activated.";

    /// <summary>
    /// Empty when nothing is selected or the item is not a TargetFormatChoice. Callers test Length
    /// rather than null.
    /// </summary>
    private string SelectedTargetKey => (TargetBox.SelectedItem as TargetFormatChoice)?.Key ?? string.Empty;

    /// <summary>
    /// Lower-cased extension without the dot: "  C:\Sessions\Mix.PTX " gives "ptx", and a path with
    /// no extension gives "". Every per-format switch in this class keys off this value.
    /// </summary>
    private string SourceExtension => Path.GetExtension(SourcePathBox.Text.Trim()).TrimStart('.').ToLowerInvariant();

    // Every blank control's text and default, in one place.
    private void ApplyControlTextAndDefaults()
    {
        // Window size, sidebar and overlay defaults are set in code here rather than read from
        // markup.
        Title = windowBaseTitle;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        Width = 788;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SidebarNavigation.Width = 200;
        SidebarNavigation.LastChildFill = false;
        // Each segmented toggle gets its caption and the shared SegmentButtonStyle, looked up
        // dynamically so a theme switch restyles it.
        foreach (var (button, text) in new[]
        {
            (SidebarConversionButton, "Conversion"), (SidebarFiltersButton, "Filters"), (SidebarIncludedButton, "Included Plugins"),
            (SidebarMappingsButton, "Mappings"), (SidebarSettingsButton, "Settings"), (SidebarLicenseButton, "License"),
            (SidebarSupportButton, "Support"), (ConversionTabButton, "Conversion"), (LinkModeButton, "Link"),
            (CopyMediaBox, "Standalone")
        })
        {
            button.Content = text;
            button.SetResourceReference(StyleProperty, "SegmentButtonStyle");
        }
        // These two buttons get only the style here, because their captions live in the badge
        // TextBlocks set just below.
        foreach (var radio in new[] { SessionPluginsButton, SupportTabButton })
            radio.SetResourceReference(StyleProperty, "SegmentButtonStyle");
        SessionPluginsBadgeText.Text = "Plug-ins in this session";
        SupportBadgeText.Text = "Support";
        SidebarConversionButton.IsChecked = true;
        ConversionTabButton.IsChecked = true;
        SupportPage.Visibility = Visibility.Collapsed;
        AnalysisHudOverlay.Visibility = Visibility.Collapsed;
        AnalysisHudOverlay.HorizontalAlignment = HorizontalAlignment.Center;
        AnalysisHudOverlay.VerticalAlignment = VerticalAlignment.Center;
        AnalysisHudOverlay.SetResourceReference(Panel.BackgroundProperty, "CardBrush");
        AnalysisProgressPanel.Visibility = Visibility.Collapsed;
        AnalysisProgressBar.Height = OperationProgress.Height = 4;
        // Width and height 12 with corner radius 6 make both status indicators circles.
        PreflightReadyCircle.Width = PreflightReadyCircle.Height = PreflightStatusCircle.Width = PreflightStatusCircle.Height = 12;
        PreflightReadyCircle.CornerRadius = PreflightStatusCircle.CornerRadius = new CornerRadius(6);
        OperationProgress.Visibility = StatusBox.Visibility = ConversionFailureCard.Visibility = Visibility.Collapsed;
        StatusBox.TextWrapping = ConversionIntroText.TextWrapping = TrialScopeNote.TextWrapping = TextWrapping.Wrap;
        SharedHeader.Margin = new Thickness(20, 12, 20, 4);
        ConversionIntroText.Text = "Convert a Pro Tools, REAPER, Cubase or Nuendo session for another DAW.";
        SourceFileNameText.Text = EmptyInputHint;
        PreferencesButton.Content = "Preferences…";
        InputBrowseButton.Content = "Browse…";
        ClearInputButton.Content = "Clear";
        RelinkButton.Content = "Relink…";
        InspectButton.Content = "Inspect";
        PreflightEmptyPluginText.Text = "This session has no plug-ins.";
        FilterButton.Content = "Filters…";
        TrackDataButton.Content = "Track Data…";
        FiltersHeading.Text = "Filters";
        FiltersHeading.FontSize = 18;
        PreviewSubtitle.Text = "Choose the tracks to convert.";
        ConversionFailureTitle.Text = "The conversion failed";
        ConversionFailureDetails.IsReadOnly = OutputPathBox.IsReadOnly = true;
        ConversionFailureDetails.TextWrapping = TextWrapping.Wrap;
        NoTrackDataText.Text = "Choose a session to see its track data options.";
        AutomaticInfoText.TextWrapping = TextWrapping.Wrap;
        AutomaticInfoText.MaxWidth = 420;
        TrackSelectorControl.Height = 320;
        ((Button)ExternalUpdatesPanel.Children[1]).Content = "Check Now";
        ((Button)((Panel)((Border)PreferencesPopup.Child).Child).Children[^1]).Content = "Restore Defaults";
        ((Button)PluginConversionSection.Children[1]).Content = "Plug-ins in this session…";
        ((Button)LinkFolderRow.Children[1]).Content = "Choose…";
        ((Button)StandaloneOutputPanel.Children[1]).Content = "Choose…";
        ((Button)((Panel)((Border)TrackDataPopup.Child).Child).Children[1]).Content = "Done";
        ((Button)((Panel)ConversionFailureCard.Child).Children[2]).Content = "Dismiss";
        ((Button)((Panel)ConversionFailureCard.Child).Children[3]).Content = "Report This Problem";
        // Inserts a caption TextBlock in each box's parent panel at the box's own index, which
        // puts the label directly above it. Each box must sit directly in a Panel, or the cast
        // throws.
        foreach (var (box, text) in new[]
        {
            (PopupPtAudioBox, "Pro Tools audio folder"), (PopupPtVideoBox, "Pro Tools video folder"),
            (PopupReaperAudioBox, "REAPER audio folder"), (PopupReaperVideoBox, "REAPER video folder"),
            (PopupSteinbergAudioBox, "Cubase / Nuendo audio folder"), (PopupSteinbergVideoBox, "Cubase / Nuendo video folder"),
            (SourcePathBox, "Session file"), (SessionNameBox, "Session name (optional)"),
            (ProjectFolderNameBox, "Project folder name (optional)"), (OutputPathBox, "Output")
        })
        {
            // The index is read before the insert, so the label takes the box's old position and
            // the box moves down one slot.
            var parent = (Panel)box.Parent;
            parent.Children.Insert(parent.Children.IndexOf(box), new TextBlock { Text = text, Margin = new Thickness(0, 8, 0, 2) });
        }
        CheckUpdatesAutomaticallyBox.Content = "Check for updates automatically";
        SaveInSourceFolderBox.Content = "Save beside the source session";
        CopyVideoBox.Content = "Copy video files";
        foreach (var (box, text) in new[]
        {
            (PluginConversionBox, "Convert plug-ins"), (UnusedPoolItemsBox, "Unused pool items"),
            (ExtraOverlapTracksBox, "Create extra tracks for overlapping clips"), (PtxTrimBox, "Trim overlapping clips"),
            (BusColorsFromInputBox, "Bus colors from their input"), (PtxSkipHiddenBox, "Skip hidden tracks"),
            (RppSkipHiddenBox, "Skip hidden tracks"), (PtxSkipInactiveBox, "Skip inactive tracks"),
            (PtxClipsBox, "Clips and media"), (PtxClipGainBox, "Clip gain"), (PtxClipMuteBox, "Clip mute"), (PtxFadesBox, "Fades"),
            (PtxClipColorsBox, "Clip colors"), (PtxVolumeBox, "Volume automation"), (PtxPanBox, "Pan automation"),
            (PtxMuteBox, "Mute automation"), (PtxSendVolumeBox, "Send volume automation"), (PtxSendPanBox, "Send pan automation"),
            (PtxSendMuteBox, "Send mute automation"), (PtxTrackColorsBox, "Track colors"), (PtxNotesBox, "Track notes"),
            (PtxSoloBox, "Solo state"), (PtxSoloSafeBox, "Solo safe"), (PtxPlaylistsBox, "Playlists"), (PtxMarkersBox, "Markers"),
            (PtxTempoBox, "Tempo map and time signature"), (FixedLanesBox, "Playlists from fixed lanes"),
            (TakesBox, "Playlists from takes"), (RppMarkersBox, "Markers"), (RppTempoBox, "Tempo map and time signature"),
            (MonoCenterLFEBox, "Mono center/LFE parent send"), (HardwareOutputsBox, "Hardware output buses"),
            (StClipGainBox, "Clip gain"), (StClipMuteBox, "Clip mute"), (StFadesBox, "Fades"), (StClipColorsBox, "Clip colors"),
            (StVolumeBox, "Volume automation"), (StPanBox, "Pan automation"), (StMuteBox, "Mute automation"),
            (StTrackColorsBox, "Track colors"), (StNotesBox, "Track notes"), (StSoloBox, "Solo state"), (StMarkersBox, "Markers"),
            (StTempoBox, "Tempo map and time signature"), (StSendAutomationBox, "Send automation"),
            (StVersionsBox, "Versions as playlists"), (StTakesBox, "Takes as playlists"),
            (StVersionsWithLanesTracksBox, "Versions with lanes as tracks")
        })
        {
            box.Content = text;
        }
        // A stored value wins, and otherwise the inventory default applies. The handlers are
        // attached only after IsChecked is set, so setting the initial state does not save
        // preferences or schedule a preflight.
        foreach (var (entry, box) in PersistedBoxes())
        {
            box.IsChecked = conversionPreferences.FilterOptions.TryGetValue(entry.Key, out var stored)
                ? stored
                : WindowsPresentationPlan.FilterOptionDefault(entry);
            box.Checked += PersistedBox_Changed;
            box.Unchecked += PersistedBox_Changed;
        }
        // Runs after the persisted boxes hold their values, because the automatic filters read the
        // skip-hidden and skip-inactive boxes.
        ApplyAutomaticFilters();
    }

    /// <summary>
    /// Looks up every inventory entry persisted under ConversionPreferences.FilterOptions and reads
    /// the MainWindow instance field named by its WpfProperty through reflection. The field must
    /// exist and hold a CheckBox, or the null-forgiving access or the cast throws.
    /// </summary>
    private IEnumerable<(PersistedControlInventoryEntry Entry, CheckBox Box)> PersistedBoxes() =>
        PersistenceInventory.Entries
            .Where(entry => entry.PersistenceModel == "ConversionPreferences.FilterOptions")
            .Select(entry => (entry, (CheckBox)typeof(MainWindow)
                .GetField(entry.WpfProperty, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(this)!));

    /// <summary>
    /// Only an RPP source reads RppSkipHiddenBox. PTX, Steinberg and no source all read
    /// PtxSkipHiddenBox.
    /// </summary>
    private bool SkipHiddenChecked => CurrentTrackDataPanel() == TrackDataPanelKind.Rpp
        ? RppSkipHiddenBox.IsChecked == true
        : PtxSkipHiddenBox.IsChecked == true;

    // The selector hides what the request (CurrentRequestOptions) skips.
    private void ApplyAutomaticFilters() =>
        TrackSelectorControl.State.SetAutomaticFilters(SkipHiddenChecked, PtxSkipInactiveBox.IsChecked == true, false);

    /// <summary>
    /// Rebuilds the whole FilterOptions map from every persisted box instead of changing one key,
    /// so the saved map always matches the boxes. An unchecked or indeterminate box is stored as
    /// false.
    /// </summary>
    private void PersistedBox_Changed(object sender, RoutedEventArgs e)
    {
        var options = PersistedBoxes().ToDictionary(item => item.Entry.Key, item => item.Box.IsChecked == true);
        // `with` makes a new record holding the new map, and that record is what gets saved.
        conversionPreferences = conversionPreferences with { FilterOptions = options };
        ConversionPreferenceStore.Save(conversionPreferences);
        // A filter change can alter the automatic exclusions, the plug-in conversion status and
        // the engine's answer, so all three are refreshed.
        ApplyAutomaticFilters();
        RefreshPluginConversionStatus();
        ScheduleTargetPreflight();
    }

    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        // SourceInitialized is the first point where the window handle exists, which native chrome
        // and monitor queries need.
        WindowsThemeManager.ApplyNativeChrome(this);
        // Recording the starting work area lets later bounds work compare against it.
        lastDisplayWorkArea = CurrentWorkArea();
        ApplyWorkAreaBounds();
    }

    /// <summary>
    /// A DPI change only schedules the bounds work, so it runs once after the change is applied.
    /// </summary>
    private void Window_DpiChanged(object sender, DpiChangedEventArgs e) => ScheduleDisplayBounds();

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref NativeMonitorInfo info);

    private void UpdateSessionWindowTitle()
    {
        // A supported path gives a title such as "Interchanger — Mix.ptx", and anything else
        // restores the base title.
        var path = SourcePathBox.Text.Trim();
        Title = IsSupportedSessionPath(path) ? windowBaseTitle + " — " + Path.GetFileName(path) : windowBaseTitle;
    }

    // Pages and sidebar

    private void ShowSettingsOrFilters(Popup popup)
    {
        // Any page already on show is returned first, so only one popup's card is ever borrowed at
        // a time.
        RestoreAuxiliaryPage();
        CloseTransientPopups();
        HideAnalysisHud();
        if (ReferenceEquals(popup, FilterPopup)) RefreshFilterHeader();
        // The card is taken out of the popup before it is wrapped, because a WPF element can have
        // only one logical parent. RestoreAuxiliaryPage moves it back.
        var card = popup.Child;
        popup.Child = null;
        var page = new ScrollViewer { Content = card, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(24, 16, 24, 16) };
        // The popup is remembered so the card can go back to the right popup later.
        auxiliaryPopup = popup;
        ShowAuxiliaryPage(page);
    }

    private void ShowAuxiliaryPage(UIElement page)
    {
        // Neither main tab stays checked while an auxiliary page is shown.
        ConversionTabButton.IsChecked = SupportTabButton.IsChecked = false;
        auxiliaryPage = page;
        // Set for every auxiliary page, settings and filters included, so RestoreAuxiliaryPage
        // always schedules a fresh layout when it leaves one.
        showingPluginLibrary = true;
        // Both main views leave PageHost, so the auxiliary page is its only child.
        PageHost.Children.Remove(ConversionView);
        PageHost.Children.Remove(SupportPage);
        PageHost.Children.Add(page);
    }

    /// <summary>
    /// Safe to call when no auxiliary page is shown: the null checks and Contains tests make it a
    /// no-op apart from re-adding missing views.
    /// </summary>
    private void RestoreAuxiliaryPage()
    {
        // Only a ScrollViewer wrapper made by ShowSettingsOrFilters gives a card back. The plug-in
        // library view is simply removed.
        if (auxiliaryPopup is not null && auxiliaryPage is ScrollViewer { Content: UIElement card } viewer)
        {
            viewer.Content = null;
            auxiliaryPopup.Child = card;
        }
        if (auxiliaryPage is not null) PageHost.Children.Remove(auxiliaryPage);
        auxiliaryPopup = null;
        auxiliaryPage = null;
        // Contains guards keep a view from being added twice when this runs more than once in a
        // row.
        if (!PageHost.Children.Contains(ConversionView)) PageHost.Children.Add(ConversionView);
        if (!PageHost.Children.Contains(SupportPage)) PageHost.Children.Add(SupportPage);
        // The layout refresh runs only when leaving an auxiliary page, not on every call.
        if (showingPluginLibrary)
        {
            showingPluginLibrary = false;
            ScheduleNaturalContentLayout();
        }
    }

    private void ShowMainPage(bool support)
    {
        RestoreAuxiliaryPage();
        ConversionTabButton.IsChecked = !support;
        SupportTabButton.IsChecked = support;
        (support ? SidebarSupportButton : SidebarConversionButton).IsChecked = true;
        ConversionView.Visibility = support ? Visibility.Collapsed : Visibility.Visible;
        SupportPage.Visibility = support ? Visibility.Visible : Visibility.Collapsed;
        ScheduleNaturalContentLayout();
    }

    private void SidebarConversion_Click(object sender, RoutedEventArgs e) => ShowMainPage(support: false);

    private void SidebarSupport_Click(object sender, RoutedEventArgs e) => ShowMainPage(support: true);

    private void SidebarFilters_Click(object sender, RoutedEventArgs e) => ShowSettingsOrFilters(FilterPopup);

    /// <summary>
    /// Any sender other than SupportTabButton shows the conversion page.
    /// </summary>
    private void MainTab_Changed(object sender, RoutedEventArgs e) => ShowMainPage(support: ReferenceEquals(sender, SupportTabButton));

    private async void PluginSection_Click(object sender, RoutedEventArgs e)
    {
        // A plain Button click while the session plug-ins toggle is off only turns that toggle on
        // and returns without opening a page here.
        if (sender is Button && SessionPluginsButton.IsChecked != true)
        {
            SessionPluginsButton.IsChecked = true;
            return;
        }
        // The sender picks the page: the Included Plugins and Mappings sidebar buttons map to
        // their own pages, and every other sender opens the session plug-ins page.
        await ShowPluginSectionAsync(ReferenceEquals(sender, SidebarIncludedButton) ? "Included Plugins"
            : ReferenceEquals(sender, SidebarMappingsButton) ? "Mappings" : "Plug-ins in this session");
    }

    private async Task ShowPluginSectionAsync(string page)
    {
        if (pluginLibraryView is null) return;
        RestoreAuxiliaryPage();
        CloseTransientPopups();
        HideAnalysisHud();
        ShowAuxiliaryPage(pluginLibraryView);
        // Manual sizing must be set first, or SizeToContent would override the explicit Width and
        // Height.
        SizeToContent = SizeToContent.Manual;
        // Grows the window to at least 1100 by 650 without exceeding the work area or shrinking a
        // larger window. A 1280×720 work area with a 788×720 window gives 1100×720.
        Width = Math.Min(CurrentWorkArea().Width, Math.Max(1100, ActualWidth));
        Height = Math.Min(CurrentWorkArea().Height, Math.Max(650, ActualHeight));
        // The trimmed source path is passed so the library can list the current session's
        // plug-ins, and an empty path is passed as "".
        await pluginLibraryView.ShowAsync(page, SourcePathBox.Text.Trim());
    }

    private void RefreshFilterHeader()
    {
        FilterSessionName.Text = FilterSessionTitle();
        FilterSessionTiming.Text = TrackSelectorControl.SessionTimingSummary;
        // Skip-inactive follows the PTX skip-hidden box's visibility, so both PTX-only options
        // appear together. RPP shows its own skip-hidden box.
        PtxSkipHiddenBox.Visibility = CurrentTrackDataPanel() is TrackDataPanelKind.Ptx ? Visibility.Visible : Visibility.Collapsed;
        PtxSkipInactiveBox.Visibility = PtxSkipHiddenBox.Visibility;
        RppSkipHiddenBox.Visibility = CurrentTrackDataPanel() is TrackDataPanelKind.Rpp ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// For example "Mix.ptx · 12 of 20 tracks" once a roster exists. Before inspection it reads "No
    /// session inspected yet."
    /// </summary>
    private string FilterSessionTitle() => TrackSelectorControl.State.Roster is null
        ? "No session inspected yet."
        : $"{Path.GetFileName(SourcePathBox.Text.Trim())} · {TrackSelectorControl.State.IncludedCount} of {TrackSelectorControl.State.Roster.Rows.Count} tracks";

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        RefreshFilterHeader();
        // Toggles the popup, so a second click on Filters closes it.
        FilterPopup.IsOpen = !FilterPopup.IsOpen;
    }

    private void TrackData_Click(object sender, RoutedEventArgs e)
    {
        // Refreshed before opening, so the popup shows the panel for the current source and
        // target.
        RefreshTrackDataAvailability();
        TrackDataPopup.IsOpen = !TrackDataPopup.IsOpen;
    }

    private void TrackDataDone_Click(object sender, RoutedEventArgs e)
    {
        TrackDataPopup.IsOpen = false;
        // Closing re-counts the checked options for the summary and schedules a preflight, since
        // the options change the request.
        RefreshTrackDataAvailability();
        ScheduleTargetPreflight();
    }

    /// <summary>
    /// The filter popup reuses the preferences popup's mouse handling.
    /// </summary>
    private void FilterPopup_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        PreferencesPopup_PreviewMouseLeftButtonDown(sender, e);

    // A click on a viewport's background releases the focus the viewport took.
    private void Viewport_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Deferred to ContextIdle so it runs after the click has finished routing and focus has
        // settled. Focus is cleared only when it ended on a ScrollViewer, so a click into a text
        // box keeps its focus.
        Dispatcher.BeginInvoke(() =>
        {
            if (Keyboard.FocusedElement is ScrollViewer)
            {
                Keyboard.ClearFocus();
            }
        }, DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Output mode toggles reuse the pointer-button handling on mouse down.
    /// </summary>
    private void OutputMode_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        PointerButton_PreviewMouseLeftButtonUp(sender, e);

    /// <summary>
    /// Resets only the media-folder and update preferences. Output mode, destinations and
    /// conversion filter options keep their values.
    /// </summary>
    private void RestoreDefaults_Click(object sender, RoutedEventArgs e)
    {
        mediaFolderPreferences = MediaFolderPreferences.Defaults;
        MediaFolderPreferenceStore.Save(mediaFolderPreferences);
        updatePreferences = UpdatePreferences.Defaults;
        UpdatePreferenceStore.Save(updatePreferences);
        // The restored values are written back to the controls, and the output layout is rebuilt
        // because its text uses the media folder names.
        ShowPreferenceValues();
        RefreshOutputPresentation();
        ScheduleTargetPreflight();
    }

    // Session, target, output

    private void SourcePathBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var path = SourcePathBox.Text.Trim();
        // Every result tied to the previous session is cleared before anything else, so stale
        // relink data, details or readiness cannot reach the new path.
        relinkItems = [];
        mediaPathOverrides = new Dictionary<string, string>(StringComparer.Ordinal);
        completedOutputPath = null;
        automaticPresentation = null;
        sourceSessionDetails = null;
        projectedPluginSummary = null;
        sourceSummaryBase = "";
        sourceInspectionSucceeded = hasInspectionResult = hasMissingMedia = sourceVersionsTakesConflict = false;
        // conversionReady is cleared as well, so Convert stays disabled until a new preflight
        // reports success.
        conversionReady = pluginStatusPlanCurrent = false;
        unavailableMediaCount = sourceMediaCount = sourceTrackCount = sourceClipCount = 0;
        // Old diagnostics, failure and status messages are removed, so nothing about the previous
        // session stays on screen.
        PreflightDiagnosticsPanel.Children.Clear();
        ConversionFailureCard.Visibility = Visibility.Collapsed;
        StatusBox.Visibility = Visibility.Collapsed;
        HideAnalysisHud();
        // The track selector is primed with the new path before targets and filters are refreshed,
        // so those refreshes read its new state.
        TrackSelectorControl.PrepareSource(path);
        var selected = IsSupportedSessionPath(path);
        SourceFileNameText.Text = selected ? Path.GetFileName(path) : EmptyInputHint;
        SourceKindText.Text = selected ? WindowsPresentationPlan.FormatSourceIdentity(null, SourceExtension) : "";
        SourceSummaryText.Text = "";
        UpdateSessionWindowTitle();
        // Targets are rebuilt without keeping the old selection, so the stored target for the new
        // extension is chosen.
        RefreshTargets(preserveSelections: false);
        RefreshOutputPresentation();
        RefreshTrackDataAvailability();
        ApplyAutomaticFilters();
        RefreshSourceSections();
        // Only a supported path starts an inspection and a preflight. An existing file of another
        // type gets a message, and a path that does not exist yet stays silent.
        if (selected)
        {
            // The task is discarded on purpose so the handler returns at once. The inspection
            // shows its progress in the analysis overlay.
            _ = RunReadOnlyOperationAsync("inspect", analysisHud: true);
            ScheduleTargetPreflight();
        }
        else if (File.Exists(path))
        {
            ShowStatus("Choose a PTX, RPP, CPR or NPR session.");
        }
    }

    /// <summary>
    /// With preserveSelections set and a target chosen, that key is kept. Otherwise the target
    /// stored for the extension is used, falling back to the previous key. With a stored {"rpp":
    /// "ptx"}, an RPP source selects ptx. A wanted key missing from the new choices leaves no
    /// selection.
    /// </summary>
    private void RefreshTargets(bool preserveSelections)
    {
        var previous = SelectedTargetKey;
        var choices = WindowsPresentationPlan.TargetChoices(capabilities, SourceExtension);
        var wanted = preserveSelections && previous.Length > 0
            ? previous
            : conversionPreferences.TargetBySource.GetValueOrDefault(SourceExtension, previous);
        TargetBox.ItemsSource = choices;
        TargetBox.SelectedItem = choices.FirstOrDefault(choice => choice.Key == wanted);
    }

    private void TargetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var source = SourceExtension;
        // Saves only when a source and a target both exist and the stored target differs, so
        // reselecting the same target writes nothing.
        if (source.Length > 0 && SelectedTargetKey.Length > 0 &&
            conversionPreferences.TargetBySource.GetValueOrDefault(source) != SelectedTargetKey)
        {
            // A new dictionary is built instead of changing the existing one, because `with`
            // copies only the reference and the old and new records would otherwise share one map.
            conversionPreferences = conversionPreferences with
            {
                TargetBySource = new Dictionary<string, string>(conversionPreferences.TargetBySource) { [source] = SelectedTargetKey }
            };
            ConversionPreferenceStore.Save(conversionPreferences);
        }
        // Any earlier result belongs to the old target, so the Show in Explorer state is dropped.
        completedOutputPath = null;
        RefreshOutputPresentation();
        RefreshTrackDataAvailability();
        ScheduleTargetPreflight();
    }

    private void ScheduleTargetPreflight()
    {
        // Each call adds one to the generation and restarts the countdown, so a new 300 ms wait
        // begins with every change.
        targetPreflightGeneration++;
        // Pending stays set until the tick actually runs a check, which keeps Convert disabled
        // meanwhile.
        preflightPending = true;
        preflightTimer.Stop();
        preflightTimer.Start();
        UpdateActionAvailability();
    }

    private async void PreflightTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes each tick run once. Only the busy branch below starts the timer
        // again.
        preflightTimer.Stop();
        // While an operation or conversion runs, the check is put off by another 300 ms instead of
        // being dropped.
        if (operationCancellation is not null || conversionInProgress)
        {
            preflightTimer.Start();
            return;
        }
        // Without a successful inspection or a target there is nothing to check. preflightPending
        // stays set, and the button state is refreshed.
        if (!sourceInspectionSucceeded || SelectedTargetKey.Length == 0)
        {
            UpdateActionAvailability();
            return;
        }
        preflightPending = false;
        // A roster with rows but none included fails at once without calling the engine.
        // PresentPreflightFailure reports zero errors, and the next call overrides that with one,
        // so the row reads "1 issue must be resolved first".
        if (TrackSelectorControl.State.Roster is { Rows.Count: > 0 } && TrackSelectorControl.State.IncludedCount == 0)
        {
            PresentPreflightFailure("No tracks are included. Include at least one track in Filters.");
            SetConversionReadiness(false, 1, false);
            return;
        }
        // Otherwise the engine runs the read-only preflight.
        await RunReadOnlyOperationAsync("preflight");
    }

    private void OutputMode_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores the Checked/Unchecked events that RefreshOutputPresentation raises while it
        // writes the saved state.
        if (updatingPersistentPreferences) return;
        outputPreferences = outputPreferences with
        {
            Mode = CopyMediaBox.IsChecked == true ? WindowsOutputMode.ConvertTo : WindowsOutputMode.Link
        };
        SaveAndRefreshOutputPreferences();
        ScheduleTargetPreflight();
    }

    private void OutputDestination_Changed(object sender, RoutedEventArgs e)
    {
        // Same guard as OutputMode_Changed.
        if (updatingPersistentPreferences) return;
        outputPreferences = outputPreferences with
        {
            LinkSaveInSourceFolder = SaveInSourceFolderBox.IsChecked == true,
            CopyVideo = CopyVideoBox.IsChecked == true
        };
        SaveAndRefreshOutputPreferences();
        ScheduleTargetPreflight();
    }

    private void OutputDestination_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Editing the session or folder name changes the planned output path, so the plan is
        // rebuilt before the check is rescheduled.
        RefreshOutputPresentation();
        ScheduleTargetPreflight();
    }

    private void OutputPathBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A new output path means the last finished output no longer matches, so Convert stops
        // offering Show in Explorer.
        completedOutputPath = null;
        UpdateActionAvailability();
    }

    private void SaveAndRefreshOutputPreferences()
    {
        // The preferences are reloaded after saving, so the window holds exactly what the store
        // kept.
        OutputPreferenceStore.Save(outputPreferences);
        outputPreferences = OutputPreferenceStore.Load();
        RefreshOutputPresentation();
    }

    private void RefreshOutputPresentation()
    {
        var link = outputPreferences.Mode == WindowsOutputMode.Link;
        // The guard is released in finally, so an exception while setting controls cannot leave
        // the output handlers muted.
        updatingPersistentPreferences = true;
        try
        {
            LinkModeButton.IsChecked = link;
            CopyMediaBox.IsChecked = !link;
            SaveInSourceFolderBox.IsChecked = outputPreferences.LinkSaveInSourceFolder;
            CopyVideoBox.IsChecked = outputPreferences.CopyVideo;
        }
        finally
        {
            updatingPersistentPreferences = false;
        }
        LinkOutputPanel.Visibility = link ? Visibility.Visible : Visibility.Collapsed;
        StandaloneOutputPanel.Visibility = link ? Visibility.Collapsed : Visibility.Visible;
        // The custom-folder row is shown only when Link mode is not saving beside the source.
        LinkFolderRow.Visibility = outputPreferences.LinkSaveInSourceFolder ? Visibility.Collapsed : Visibility.Visible;
        LinkFolderText.Text = outputPreferences.LinkCustomDirectory.Length > 0 ? outputPreferences.LinkCustomDirectory : "No folder chosen";
        StandaloneFolderText.Text = outputPreferences.StandaloneParentDirectory.Length > 0
            ? outputPreferences.StandaloneParentDirectory : "Choose the folder that will hold the project folder";
        OutputModeHelpText.Text = link
            ? "The converted session links to the existing media files."
            : "A new project folder with the session and copies of its media.";
        var target = SelectedTargetKey;
        // The output path comes from the preferences, the raw source text, the target and the two
        // optional names. An empty plan.Path means no output can be formed yet.
        var plan = WindowsPresentationPlan.OutputPlan(outputPreferences, SourcePathBox.Text, target,
            SessionNameBox.Text, ProjectFolderNameBox.Text);
        OutputPathBox.Text = plan.Path;
        var folders = mediaFolderPreferences.ForTarget(target);
        // Builds an indented preview of the standalone layout: the project folder, then the
        // session file and the audio folder beneath it. A video folder line is added only when
        // video is copied and its folder name differs from the audio one.
        StandaloneLayoutText.Text = plan.Path.Length == 0 ? "" :
            $"{plan.Directory}{Path.DirectorySeparatorChar}\n    {Path.GetFileName(plan.Path)}\n    {folders.Audio}{Path.DirectorySeparatorChar}" +
            (outputPreferences.CopyVideo && folders.Video != folders.Audio ? $"\n    {folders.Video}{Path.DirectorySeparatorChar}" : "");
        // Called last, since the output path just written is one of Convert's conditions.
        UpdateActionAvailability();
    }

    // Track data and filters

    private TrackDataPanelKind CurrentTrackDataPanel() => SourceExtension switch
    {
        "ptx" => TrackDataPanelKind.Ptx,
        "rpp" => TrackDataPanelKind.Rpp,
        "cpr" or "npr" => TrackDataPanelKind.Steinberg,
        _ => TrackDataPanelKind.None
    };

    private void RefreshTrackDataAvailability()
    {
        // Only the panel that matches the source is shown, and everything after this keys off that
        // panel and the current target.
        var panel = CurrentTrackDataPanel();
        var overlap = CurrentOverlapControls();
        static Visibility Shown(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
        PtxTrackDataPanel.Visibility = Shown(panel == TrackDataPanelKind.Ptx);
        RppTrackDataPanel.Visibility = Shown(panel == TrackDataPanelKind.Rpp);
        SteinbergTrackDataPanel.Visibility = Shown(panel == TrackDataPanelKind.Steinberg);
        // Steinberg alternatives appear only when the target key is "ptx".
        SteinbergAlternativesPanel.Visibility = Shown(SelectedTargetKey == "ptx");
        // Lanes-as-tracks appears only when the source reported a versions/takes conflict.
        StVersionsWithLanesTracksBox.Visibility = Shown(sourceVersionsTakesConflict);
        UnusedPoolItemsBox.Visibility = BusColorsFromInputBox.Visibility = Shown(panel != TrackDataPanelKind.None);
        // Each overlap option appears only if the engine lists it for this source and target pair.
        PtxTrimBox.Visibility = Shown(overlap.Trim);
        ExtraOverlapTracksBox.Visibility = Shown(overlap.Extra);
        NoTrackDataText.Visibility = Shown(panel == TrackDataPanelKind.None);
        TrackDataButton.IsEnabled = FilterButton.IsEnabled = panel != TrackDataPanelKind.None;
        // Called directly so the lanes-as-tracks box's enabled state matches StVersionsBox even
        // when no checkbox event has fired.
        SteinbergAlternative_Changed(this, new RoutedEventArgs());
        Panel? options = panel switch
        {
            TrackDataPanelKind.Ptx => PtxTrackDataPanel,
            TrackDataPanelKind.Rpp => RppTrackDataPanel,
            TrackDataPanelKind.Steinberg => SteinbergTrackDataPanel,
            _ => null
        };
        // Counts only CheckBox children placed directly in the visible panel. Five checked out of
        // eight gives "Track data: 5 of 8 options on".
        var boxes = options?.Children.OfType<CheckBox>().ToArray() ?? [];
        TrackDataSummaryText.Text = panel == TrackDataPanelKind.None ? ""
            : $"Track data: {boxes.Count(box => box.IsChecked == true)} of {boxes.Length} options on";
        RefreshFilterHeader();
    }

    /// <summary>
    /// Both controls are off when capabilities, the source extension or the target is missing.
    /// Otherwise the engine's pair-specific answer is used.
    /// </summary>
    private EngineOverlapControls CurrentOverlapControls() =>
        capabilities is null || SourceExtension.Length == 0 || SelectedTargetKey.Length == 0
            ? new EngineOverlapControls(false, false)
            : capabilities.OverlapFor(SourceExtension, SelectedTargetKey);

    // Versions with lanes as tracks refines "Versions as playlists".
    private void SteinbergAlternative_Changed(object sender, RoutedEventArgs e)
    {
        // Lanes-as-tracks can be changed only while "Versions as playlists" is checked. Its own
        // checked value is kept when it is disabled.
        StVersionsWithLanesTracksBox.IsEnabled = StVersionsBox.IsChecked == true;
    }

    /// <summary>
    /// Returns null when no roster exists. Otherwise rows whose Id is in Committed, or that are
    /// excluded automatically, are skipped, and the media IDs of the remaining rows are merged.
    /// Rows with {m1, m2} and {m2} give {m1, m2}.
    /// </summary>
    private IReadOnlySet<string>? SelectedOwnerMediaIDs()
    {
        var state = TrackSelectorControl.State;
        return state.Roster is null ? null : state.Roster.Rows
            .Where(row => !state.Committed.Contains(row.Id) && !state.AutomaticallyExcluded(row.Id))
            .SelectMany(row => row.MediaIDs)
            .ToHashSet(StringComparer.Ordinal);
    }

    private void CommitTrackSelection()
    {
        // A new preflight is scheduled only when Commit reports a change, and the button is
        // refreshed either way.
        if (TrackSelectorControl.State.Commit())
        {
            ScheduleTargetPreflight();
        }
        UpdateActionAvailability();
    }

    // Preflight and status

    private void ShowStatus(string message)
    {
        StatusBox.Text = message;
        StatusBox.Visibility = Visibility.Visible;
        // Showing the status box changes the content height, so a layout pass is scheduled.
        ScheduleNaturalContentLayout();
    }

    private void SetBusy(bool busy, string? message = null)
    {
        // An indeterminate bar only while busy. A null message leaves the current status text
        // alone.
        OperationProgress.IsIndeterminate = busy;
        OperationProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (message is not null) ShowStatus(message);
        UpdateActionAvailability();
    }

    private void UpdateActionAvailability()
    {
        // Returns early while ConvertButton is still unassigned, as it is when handlers fire
        // during InitializeComponent.
        if (ConvertButton is null) return;
        var state = TrackSelectorControl.State;
        // A roster whose rows are all excluded. An empty roster or no roster does not count.
        var noneIncluded = state.Roster is { Rows.Count: > 0 } && state.IncludedCount == 0;
        var busy = operationCancellation is not null;
        // Convert needs, all at once: a good inspection, a target, an output path, a ready
        // preflight that is not pending, at least one included track, a license that is not
        // Unavailable, and the engine's "convert" operation.
        var canConvert = sourceInspectionSucceeded && SelectedTargetKey.Length > 0 && OutputPathBox.Text.Trim().Length > 0
            && conversionReady && !preflightPending && !noneIncluded && licenseState != NativeLicenseState.Unavailable
            && capabilities?.Operations.Contains("convert") == true;
        // Caption order: Cancel while converting, then Show in Explorer after success, then Apply
        // Track Selection for unsaved filter edits, then Convert.
        ConvertButton.Content = conversionInProgress ? "Cancel"
            : completedOutputPath is not null ? "Show in Explorer"
            : state.HasDraftChanges ? "Apply Track Selection" : "Convert";
        // Cancel and Show in Explorer are always clickable. Otherwise nothing is clickable while
        // busy, a draft can be applied only if it includes a track, and Convert needs every
        // canConvert condition.
        ConvertButton.IsEnabled = conversionInProgress || completedOutputPath is not null
            || !busy && (state.HasDraftChanges ? !noneIncluded : canConvert);
        // The first matching condition gives the hint, in the same order as the requirements.
        ConversionHintText.Text = conversionInProgress ? "Converting…"
            : completedOutputPath is not null ? "Converted to " + completedOutputPath
            : !sourceInspectionSucceeded ? "Choose a session to convert."
            : SelectedTargetKey.Length == 0 ? "Choose a target format."
            : OutputPathBox.Text.Trim().Length == 0 ? "Choose an output folder."
            : noneIncluded ? "Include at least one track in Filters."
            : state.HasDraftChanges ? "Apply the track selection to check the conversion again."
            : preflightPending || busy ? "Checking the conversion…"
            : !conversionReady ? "Resolve the issues above to convert."
            : licenseState == NativeLicenseState.Trial ? "Ready to convert in Trial mode." : "Ready to convert.";
        // Only the source and target inputs lock during a conversion, while read-only operations
        // leave them editable.
        SourcePathBox.IsEnabled = InputBrowseButton.IsEnabled = ClearInputButton.IsEnabled = TargetBox.IsEnabled = !conversionInProgress;
    }

    /// <summary>
    /// Resets the overlay to an indeterminate bar and clears the earlier phase text and ready marks
    /// before it is shown.
    /// </summary>
    private void ShowAnalysisHud(string text)
    {
        AnalysisHudText.Text = text;
        AnalysisHudDetailText.Text = "";
        AnalysisReadyCircle.Visibility = AnalysisReadyCheck.Visibility = Visibility.Collapsed;
        AnalysisHudOverlay.Visibility = Visibility.Visible;
        AnalysisProgressPanel.Visibility = Visibility.Visible;
        AnalysisProgressBar.IsIndeterminate = true;
        AnalysisProgressText.Text = text;
    }

    private void HideAnalysisHud()
    {
        AnalysisHudOverlay.Visibility = Visibility.Collapsed;
        AnalysisProgressPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Progress&lt;T&gt; posts to the context it was created on, so building the reporter on the UI
    /// thread lets the callback touch controls.
    /// </summary>
    private IProgress<EngineProgress> CreateProgressReporter(bool analysis) => new Progress<EngineProgress>(progress =>
    {
        var bar = analysis ? AnalysisProgressBar : OperationProgress;
        // A null Fraction switches the bar to indeterminate with value 0. Otherwise the bar runs
        // from 0 to 1.
        bar.IsIndeterminate = progress.Fraction is null;
        bar.Maximum = 1;
        bar.Value = progress.Fraction ?? 0;
        if (analysis)
        {
            AnalysisHudDetailText.Text = progress.Phase;
        }
    });

    /// <summary>
    /// The engine's DisplayText is used when its details object has an errorTextSafe property or
    /// any diagnostic has error severity. Otherwise the caller's fallback text is shown.
    /// </summary>
    private static string ResultMessage(EngineProtocolResult result, string fallback) =>
        result.Details is { ValueKind: JsonValueKind.Object } details && details.TryGetProperty("errorTextSafe", out _)
        || result.Diagnostics.Any(diagnostic => diagnostic.Severity == "error")
            ? result.DisplayText
            : fallback;

    private void PresentPreflightFailure(string message)
    {
        // Replaces every earlier diagnostic with one error line, then marks the conversion not
        // ready with zero counted errors and nothing pending.
        PreflightDiagnosticsPanel.Children.Clear();
        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        text.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
        PreflightDiagnosticsPanel.Children.Add(text);
        PreflightDiagnosticsPanel.Visibility = Visibility.Visible;
        SetConversionReadiness(false, 0, false);
    }

    private void SetConversionReadiness(bool ready, int errorCount, bool pending)
    {
        // Pending is written here too, so any readiness result also clears or sets the preflight
        // wait.
        conversionReady = ready;
        preflightPending = pending;
        // An errorCount of 1 gives "1 issue must be resolved first" and 3 gives "3 issues …". With
        // no errors the text is "Checking…" while pending and "Not ready" otherwise.
        PreflightReadyText.Text = ready ? "Ready to convert"
            : errorCount > 0 ? $"{errorCount} issue{(errorCount == 1 ? "" : "s")} must be resolved first"
            : pending ? "Checking…" : "Not ready";
        PreflightReadyRow.Visibility = hasInspectionResult ? Visibility.Visible : Visibility.Collapsed;
        // The circle is green when ready, red when there are errors, and amber otherwise,
        // including while a check is pending.
        PreflightReadyCircle.SetResourceReference(Border.BackgroundProperty, ready ? "SuccessBrush" : errorCount > 0 ? "ErrorBrush" : "WarningBrush");
        UpdateActionAvailability();
    }

    private void SetPrimaryPreflightStatus(string text, bool warning)
    {
        PreflightSummaryText.Text = text;
        // A warning uses the warning colour for both the text and the circle. Otherwise the text
        // is secondary and the circle green.
        PreflightSummaryText.SetResourceReference(TextBlock.ForegroundProperty, warning ? "WarningBrush" : "SecondaryTextBrush");
        PreflightStatusCircle.SetResourceReference(Border.BackgroundProperty, warning ? "WarningBrush" : "SuccessBrush");
    }

    private void RefreshSourceSections()
    {
        // Sections depend on the path being supported, not on the file existing. Plug-in and
        // preflight sections also wait for an inspection result.
        var selected = IsSupportedSessionPath(SourcePathBox.Text.Trim());
        EmptyInputState.Visibility = selected ? Visibility.Collapsed : Visibility.Visible;
        SelectedInputState.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
        TargetSection.Visibility = OutputSection.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
        PluginConversionSection.Visibility = PreflightSection.Visibility =
            selected && hasInspectionResult ? Visibility.Visible : Visibility.Collapsed;
        PreflightReadyRow.Visibility = hasInspectionResult ? Visibility.Visible : Visibility.Collapsed;
        UpdateActionAvailability();
        // The conversion viewport is reset only when no session is selected.
        ScheduleNaturalContentLayout(resetConversionViewport: !selected);
    }

    // Convert

    private void Convert_Click(object sender, RoutedEventArgs e)
    {
        // Any earlier failure card is hidden before the new run starts.
        ConversionFailureCard.Visibility = Visibility.Collapsed;
        RunConversionAsync();
    }

    private void RevealOutput()
    {
        // Nothing happens unless the converted file still exists at that path.
        if (completedOutputPath is not null && File.Exists(completedOutputPath))
        {
            // Explorer's "/select," argument with the quoted path opens the containing folder with
            // the file highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{completedOutputPath}\"") { UseShellExecute = true });
        }
    }

    private void ShowConversionFailure(string message)
    {
        // The read-only details box holds the full message, and ReportConversionFailure_Click
        // later reads it back.
        ConversionFailureDetails.Text = message;
        ConversionFailureCard.Visibility = Visibility.Visible;
        // The status box is hidden so the failure card is the only message shown.
        StatusBox.Visibility = Visibility.Collapsed;
        ScheduleNaturalContentLayout();
    }

    private void DismissConversionFailure_Click(object sender, RoutedEventArgs e)
    {
        ConversionFailureCard.Visibility = Visibility.Collapsed;
        ScheduleNaturalContentLayout();
    }

    private void ReportConversionFailure_Click(object sender, RoutedEventArgs e)
    {
        // Switches to the Support page first, then composes a report with the last conversion
        // context, the source and output extensions and the failure text.
        ShowMainPage(support: true);
        SupportControl.ComposeConversionReport(lastConversionReportContext, SourceExtension,
            Path.GetExtension(OutputPathBox.Text.Trim()).TrimStart('.'), ConversionFailureDetails.Text);
    }
}
