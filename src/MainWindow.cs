/*
 * Builds the main window's whole control tree in code, without markup. Each named control is a
 * field created when the window is constructed. InitializeComponent then wires the event handlers,
 * nests the controls into panels, grids, cards and popups, and finally makes RootGrid the window's
 * Content. AddChildren, AddColumns and AddRows each return the container they fill, so layout
 * calls can be nested inline. WPF throws if an element that already has a parent is added again,
 * so each control is placed in exactly one container.
 */
using Microsoft.Win32;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Interchanger.Windows.Support;

namespace Interchanger.Windows;

public partial class MainWindow
{
    private static readonly string ProductVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.8.3";
    /// <summary>
    /// This field must stay below ProductVersion, because static field initializers run in textual
    /// order and ProductVersion is already set when GetDisplayVersion runs.
    /// </summary>
    private static readonly string DisplayVersion = GetDisplayVersion();

    /// <summary>
    /// Column 0 holds the sidebar at Auto width. The starred column 1 holds a grid whose rows are
    /// the header, the tab strip and the starred PageHost, and the analysis overlay spans both
    /// columns.
    /// </summary>
    internal Grid RootGrid = new();
    internal DockPanel SidebarNavigation = new();
    internal RadioButton SidebarLicenseButton = new();
    internal RadioButton SidebarSettingsButton = new();
    internal RadioButton SidebarSupportButton = new();
    internal RadioButton SidebarConversionButton = new();
    internal RadioButton SidebarFiltersButton = new();
    /// <summary>
    /// The Checked event is raised only when a radio button changes to checked, so clicking a
    /// sidebar button that is already selected does not run its handler again.
    /// </summary>
    internal RadioButton SessionPluginsButton = new();
    internal Border SessionPluginsBadge = new();
    internal TextBlock SessionPluginsBadgeText = new();
    internal RadioButton SidebarIncludedButton = new();
    internal RadioButton SidebarMappingsButton = new();
    internal StackPanel SharedHeader = new();
    internal TextBlock VersionText = new();
    internal Grid MainTabStrip = new();
    internal RadioButton ConversionTabButton = new();
    internal RadioButton SupportTabButton = new();
    internal Border SupportBadge = new();
    internal TextBlock SupportBadgeText = new();
    /// <summary>
    /// ConversionView and SupportPage are added without row or column settings, so they overlap in
    /// the same cell.
    /// </summary>
    internal Grid PageHost = new();
    internal Grid ConversionView = new();
    internal ScrollViewer ConversionViewport = new();
    internal Grid ConversionBody = new();
    internal TextBlock ConversionIntroText = new();
    internal Button PreferencesButton = new();
    /// <summary>
    /// This popup is a child of the conversion stack panel, but it renders in its own window,
    /// positioned against PreferencesButton.
    /// </summary>
    internal Popup PreferencesPopup = new();
    internal TextBox PopupPtAudioBox = new();
    internal TextBox PopupPtVideoBox = new();
    internal TextBox PopupReaperAudioBox = new();
    internal TextBox PopupReaperVideoBox = new();
    internal TextBox PopupSteinbergAudioBox = new();
    internal TextBox PopupSteinbergVideoBox = new();
    internal StackPanel ExternalUpdatesPanel = new();
    internal CheckBox CheckUpdatesAutomaticallyBox = new();
    internal Grid InputIdentityRow = new();
    internal Grid EmptyInputState = new();
    internal TextBlock SourceFileNameText = new();
    internal Button InputBrowseButton = new();
    internal Button ClearInputButton = new();
    internal TextBox SourcePathBox = new();
    internal StackPanel SelectedInputState = new();
    internal TextBlock SourceKindText = new();
    internal TextBlock SourceSummaryText = new();
    internal StackPanel TargetSection = new();
    internal StackPanel AnalysisProgressPanel = new();
    internal ProgressBar AnalysisProgressBar = new();
    internal TextBlock AnalysisProgressText = new();
    internal ListBox TargetBox = new();
    internal StackPanel PluginConversionSection = new();
    internal CheckBox PluginConversionBox = new();
    internal StackPanel PreflightSection = new();
    internal TextBlock TrialScopeNote = new();
    internal ScrollViewer PreflightViewport = new();
    internal Border PreflightStatusCircle = new();
    /// <summary>
    /// Fully qualified because the System.IO import also brings in a Path type, and the bare name
    /// would be ambiguous.
    /// </summary>
    internal System.Windows.Shapes.Path PreflightStatusGlyph = new();
    internal TextBlock PreflightSummaryText = new();
    internal Button RelinkButton = new();
    internal Grid PreflightReadyRow = new();
    internal Border PreflightReadyCircle = new();
    internal System.Windows.Shapes.Path PreflightReadyGlyph = new();
    internal TextBlock PreflightReadyText = new();
    internal Button InspectButton = new();
    internal Popup AutomaticInfoPopup = new();
    internal TextBlock AutomaticInfoText = new();
    internal Grid PreflightEmptyPluginRow = new();
    internal TextBlock PreflightEmptyPluginText = new();
    internal StackPanel PreflightDiagnosticsPanel = new();
    internal StackPanel OutputSection = new();
    /// <summary>
    /// LinkModeButton and CopyMediaBox share a parent and have no GroupName, so WPF groups them and
    /// checking one unchecks the other.
    /// </summary>
    internal RadioButton LinkModeButton = new();
    internal RadioButton CopyMediaBox = new();
    internal TextBlock OutputModeHelpText = new();
    /// <summary>
    /// LinkOutputPanel and StandaloneOutputPanel share this grid's single cell, so they overlap.
    /// </summary>
    internal Grid OutputModePageHost = new();
    internal StackPanel LinkOutputPanel = new();
    internal CheckBox SaveInSourceFolderBox = new();
    internal Grid LinkFolderRow = new();
    internal TextBlock LinkFolderText = new();
    internal TextBox SessionNameBox = new();
    internal StackPanel StandaloneOutputPanel = new();
    internal TextBlock StandaloneFolderText = new();
    internal CheckBox CopyVideoBox = new();
    internal TextBox ProjectFolderNameBox = new();
    internal TextBlock StandaloneLayoutText = new();
    internal TextBox OutputPathBox = new();
    internal TextBlock TrackDataSummaryText = new();
    internal Button FilterButton = new();
    internal Popup FilterPopup = new();
    internal TextBlock FiltersHeading = new();
    internal TextBlock PreviewSubtitle = new();
    internal TextBlock FilterSessionName = new();
    internal TextBlock FilterSessionTiming = new();
    internal Button TrackDataButton = new();
    internal CheckBox PtxSkipHiddenBox = new();
    internal CheckBox RppSkipHiddenBox = new();
    internal CheckBox PtxSkipInactiveBox = new();
    internal TrackSelectorView TrackSelectorControl = new();
    /// <summary>
    /// TrackDataPopup is anchored to TrackDataButton, which lives inside FilterPopup, so this popup
    /// opens from within the other one.
    /// </summary>
    internal Popup TrackDataPopup = new();
    internal StackPanel FilterDataContent = new();
    internal CheckBox UnusedPoolItemsBox = new();
    internal StackPanel PtxTrackDataPanel = new();
    internal CheckBox PtxClipsBox = new();
    internal CheckBox PtxClipGainBox = new();
    internal CheckBox PtxClipMuteBox = new();
    internal CheckBox PtxFadesBox = new();
    internal CheckBox PtxClipColorsBox = new();
    internal CheckBox PtxVolumeBox = new();
    internal CheckBox PtxPanBox = new();
    internal CheckBox PtxMuteBox = new();
    internal CheckBox PtxSendVolumeBox = new();
    internal CheckBox PtxSendPanBox = new();
    internal CheckBox PtxSendMuteBox = new();
    internal CheckBox PtxTrackColorsBox = new();
    internal CheckBox PtxNotesBox = new();
    internal CheckBox PtxSoloBox = new();
    internal CheckBox PtxSoloSafeBox = new();
    internal CheckBox PtxPlaylistsBox = new();
    internal CheckBox PtxMarkersBox = new();
    internal CheckBox PtxTempoBox = new();
    internal StackPanel RppTrackDataPanel = new();
    internal CheckBox FixedLanesBox = new();
    internal CheckBox TakesBox = new();
    internal CheckBox RppMarkersBox = new();
    internal CheckBox RppTempoBox = new();
    internal CheckBox MonoCenterLFEBox = new();
    internal CheckBox HardwareOutputsBox = new();
    internal StackPanel SteinbergTrackDataPanel = new();
    internal CheckBox StClipGainBox = new();
    internal CheckBox StClipMuteBox = new();
    internal CheckBox StFadesBox = new();
    internal CheckBox StClipColorsBox = new();
    internal CheckBox StVolumeBox = new();
    internal CheckBox StPanBox = new();
    internal CheckBox StMuteBox = new();
    internal CheckBox StTrackColorsBox = new();
    internal CheckBox StNotesBox = new();
    internal CheckBox StSoloBox = new();
    internal CheckBox StMarkersBox = new();
    internal CheckBox StTempoBox = new();
    internal CheckBox StSendAutomationBox = new();
    internal StackPanel SteinbergAlternativesPanel = new();
    internal CheckBox StVersionsBox = new();
    internal CheckBox StTakesBox = new();
    internal CheckBox StVersionsWithLanesTracksBox = new();
    internal CheckBox BusColorsFromInputBox = new();
    internal CheckBox PtxTrimBox = new();
    internal CheckBox ExtraOverlapTracksBox = new();
    internal TextBlock NoTrackDataText = new();
    internal StackPanel ConversionFooter = new();
    internal Ellipse LicenseStatusIndicator = new();
    internal TextBlock LicenseStatusText = new();
    internal Button ManageLicenseButton = new();
    internal TextBlock ConversionHintText = new();
    internal Button ConvertButton = new();
    internal Border ConversionFailureCard = new();
    internal TextBlock ConversionFailureTitle = new();
    internal TextBox ConversionFailureDetails = new();
    internal ProgressBar OperationProgress = new();
    internal TextBlock StatusBox = new();
    internal Grid SupportPage = new();
    internal SupportView SupportControl = new();
    /// <summary>
    /// The overlay is added to RootGrid last and spans both columns, so it draws above the sidebar
    /// and the pages.
    /// </summary>
    internal Grid AnalysisHudOverlay = new();
    internal Ellipse AnalysisReadyCircle = new();
    internal System.Windows.Shapes.Path AnalysisReadyCheck = new();
    internal TextBlock AnalysisHudText = new();
    internal TextBlock AnalysisHudDetailText = new();

    /// <summary>
    /// Window-level handlers are attached first, and then each section is assembled from its leaves
    /// upward before being placed into its parent. The order of arguments to AddChildren sets the
    /// vertical order inside each stack panel. SidebarLicenseButton shares ManageLicense_Click with
    /// ManageLicenseButton, and three sidebar buttons share PluginSection_Click. The five cards get
    /// CardBrush through SetResourceReference, a dynamic lookup, so a later change to that resource
    /// also repaints them.
    /// </summary>
    private void InitializeComponent()
    {
        Loaded += Window_Loaded;
        SourceInitialized += Window_SourceInitialized;
        DpiChanged += Window_DpiChanged;
        LocationChanged += Window_LocationChanged;
        PreviewMouseDown += Window_PreviewMouseDown;
        PreviewKeyDown += Window_PreviewKeyDown;
        Deactivated += Window_Deactivated;

        // Sidebar
        SidebarLicenseButton.Checked += ManageLicense_Click;
        SidebarSettingsButton.Checked += Preferences_Click;
        SidebarSupportButton.Checked += SidebarSupport_Click;
        SidebarConversionButton.Checked += SidebarConversion_Click;
        SidebarFiltersButton.Checked += SidebarFilters_Click;
        SessionPluginsButton.Checked += PluginSection_Click;
        SidebarIncludedButton.Checked += PluginSection_Click;
        SidebarMappingsButton.Checked += PluginSection_Click;
        SessionPluginsBadge.Child = SessionPluginsBadgeText;
        SessionPluginsButton.Content = SessionPluginsBadge;
        foreach (var sidebarButton in new[]
        {
            SidebarLicenseButton, SidebarSettingsButton, SidebarSupportButton, SidebarConversionButton,
            SidebarFiltersButton, SessionPluginsButton, SidebarIncludedButton, SidebarMappingsButton
        })
        {
            DockPanel.SetDock(sidebarButton, Dock.Top);
            SidebarNavigation.Children.Add(sidebarButton);
        }

        // Header and tabs
        SharedHeader.Children.Add(VersionText);
        ConversionTabButton.Checked += MainTab_Changed;
        SupportTabButton.Checked += MainTab_Changed;
        SupportBadge.Child = SupportBadgeText;
        SupportTabButton.Content = SupportBadge;
        AddColumns(MainTabStrip, 0, ConversionTabButton, SupportTabButton);

        // Preferences popup
        PreferencesButton.PreviewMouseLeftButtonUp += PointerButton_PreviewMouseLeftButtonUp;
        PreferencesButton.Click += Preferences_Click;
        foreach (var folderBox in new[]
        {
            PopupPtAudioBox, PopupPtVideoBox, PopupReaperAudioBox,
            PopupReaperVideoBox, PopupSteinbergAudioBox, PopupSteinbergVideoBox
        })
        {
            folderBox.TextChanged += FolderPreference_TextChanged;
        }
        CheckUpdatesAutomaticallyBox.Checked += UpdatePreference_Changed;
        CheckUpdatesAutomaticallyBox.Unchecked += UpdatePreference_Changed;
        var checkForUpdatesButton = new Button();
        checkForUpdatesButton.Click += CheckForUpdatesNow_Click;
        AddChildren(ExternalUpdatesPanel, CheckUpdatesAutomaticallyBox, checkForUpdatesButton);
        var restoreDefaultsButton = new Button();
        restoreDefaultsButton.Click += RestoreDefaults_Click;
        var preferencesCard = new Border
        {
            Child = AddChildren(new StackPanel(),
                PopupPtAudioBox, PopupPtVideoBox, PopupReaperAudioBox, PopupReaperVideoBox,
                PopupSteinbergAudioBox, PopupSteinbergVideoBox, ExternalUpdatesPanel, restoreDefaultsButton)
        };
        preferencesCard.PreviewKeyDown += Popup_PreviewKeyDown;
        preferencesCard.PreviewMouseLeftButtonDown += PreferencesPopup_PreviewMouseLeftButtonDown;
        PreferencesPopup.PlacementTarget = PreferencesButton;
        PreferencesPopup.Child = preferencesCard;

        // Input
        InputBrowseButton.PreviewMouseLeftButtonDown += Browse_PreviewMouseLeftButtonDown;
        InputBrowseButton.Click += Browse_Click;
        ClearInputButton.Click += ClearInput_Click;
        SourcePathBox.TextChanged += SourcePathBox_TextChanged;
        EmptyInputState.Children.Add(SourceFileNameText);
        AddColumns(InputIdentityRow, 0, EmptyInputState, InputBrowseButton, ClearInputButton);
        AddChildren(SelectedInputState, SourceKindText, SourceSummaryText);
        var inputCard = new Border
        {
            AllowDrop = true,
            Child = AddChildren(new StackPanel(), InputIdentityRow, SourcePathBox, SelectedInputState)
        };
        inputCard.DragOver += Input_DragOver;
        inputCard.Drop += Input_Drop;

        // Target and plug-ins
        AddChildren(AnalysisProgressPanel, AnalysisProgressBar, AnalysisProgressText);
        TargetBox.SelectionChanged += TargetBox_SelectionChanged;
        AddChildren(TargetSection, AnalysisProgressPanel, TargetBox);
        var pluginSectionButton = new Button();
        pluginSectionButton.Click += PluginSection_Click;
        AddChildren(PluginConversionSection, PluginConversionBox, pluginSectionButton);

        // Preflight
        RelinkButton.PreviewMouseLeftButtonDown += Relink_PreviewMouseLeftButtonDown;
        RelinkButton.Click += Relink_Click;
        InspectButton.Click += Inspect_Click;
        PreflightStatusCircle.Child = PreflightStatusGlyph;
        PreflightReadyCircle.Child = PreflightReadyGlyph;
        var automaticInfoCard = new Border { Child = AutomaticInfoText };
        automaticInfoCard.PreviewKeyDown += Popup_PreviewKeyDown;
        AutomaticInfoPopup.PlacementTarget = InspectButton;
        AutomaticInfoPopup.Child = automaticInfoCard;
        AddColumns(PreflightReadyRow, 1, PreflightReadyCircle, PreflightReadyText, InspectButton);
        AddColumns(PreflightEmptyPluginRow, 0, PreflightEmptyPluginText);
        PreflightViewport.PreviewMouseLeftButtonDown += Viewport_PreviewMouseLeftButtonDown;
        PreflightViewport.Content = AddChildren(new StackPanel(),
            AddColumns(new Grid(), 1, PreflightStatusCircle, PreflightSummaryText, RelinkButton),
            PreflightReadyRow, AutomaticInfoPopup, PreflightEmptyPluginRow, PreflightDiagnosticsPanel);
        AddChildren(PreflightSection, TrialScopeNote, PreflightViewport);

        // Output
        foreach (var modeButton in new[] { LinkModeButton, CopyMediaBox })
        {
            modeButton.Checked += OutputMode_Changed;
            modeButton.PreviewMouseLeftButtonDown += OutputMode_PreviewMouseLeftButtonDown;
        }
        foreach (var destinationBox in new[] { SaveInSourceFolderBox, CopyVideoBox })
        {
            destinationBox.Checked += OutputDestination_Changed;
            destinationBox.Unchecked += OutputDestination_Changed;
        }
        SessionNameBox.TextChanged += OutputDestination_TextChanged;
        ProjectFolderNameBox.TextChanged += OutputDestination_TextChanged;
        OutputPathBox.TextChanged += OutputPathBox_TextChanged;
        var linkFolderButton = new Button();
        linkFolderButton.Click += ChooseLinkFolder_Click;
        AddColumns(LinkFolderRow, 0, LinkFolderText, linkFolderButton);
        AddChildren(LinkOutputPanel, SaveInSourceFolderBox, LinkFolderRow, SessionNameBox);
        var standaloneFolderButton = new Button();
        standaloneFolderButton.Click += ChooseStandaloneFolder_Click;
        AddChildren(StandaloneOutputPanel, StandaloneFolderText, standaloneFolderButton, CopyVideoBox, ProjectFolderNameBox, StandaloneLayoutText);
        AddChildren(OutputModePageHost, LinkOutputPanel, StandaloneOutputPanel);
        FilterButton.Click += Filter_Click;

        // Filter popup
        TrackDataButton.Click += TrackData_Click;
        var filterBody = new Grid();
        filterBody.PreviewMouseLeftButtonDown += Viewport_PreviewMouseLeftButtonDown;
        filterBody.Children.Add(AddChildren(new StackPanel(),
            FiltersHeading, PreviewSubtitle, FilterSessionName, FilterSessionTiming, TrackDataButton,
            PtxSkipHiddenBox, RppSkipHiddenBox, PtxSkipInactiveBox, TrackSelectorControl));
        var filterCard = new Border { Child = filterBody };
        filterCard.PreviewKeyDown += Popup_PreviewKeyDown;
        filterCard.PreviewMouseLeftButtonDown += FilterPopup_PreviewMouseLeftButtonDown;
        FilterPopup.PlacementTarget = FilterButton;
        FilterPopup.Child = filterCard;

        // Track data popup
        AddChildren(PtxTrackDataPanel,
            PtxClipsBox, PtxClipGainBox, PtxClipMuteBox, PtxFadesBox, PtxClipColorsBox, PtxVolumeBox,
            PtxPanBox, PtxMuteBox, PtxSendVolumeBox, PtxSendPanBox, PtxSendMuteBox, PtxTrackColorsBox,
            PtxNotesBox, PtxSoloBox, PtxSoloSafeBox, PtxPlaylistsBox, PtxMarkersBox, PtxTempoBox);
        AddChildren(RppTrackDataPanel, FixedLanesBox, TakesBox, RppMarkersBox, RppTempoBox, MonoCenterLFEBox, HardwareOutputsBox);
        foreach (var alternativeBox in new[] { StVersionsBox, StTakesBox, StVersionsWithLanesTracksBox })
        {
            alternativeBox.Checked += SteinbergAlternative_Changed;
            alternativeBox.Unchecked += SteinbergAlternative_Changed;
        }
        AddChildren(SteinbergAlternativesPanel, StVersionsBox, StTakesBox, StVersionsWithLanesTracksBox);
        AddChildren(SteinbergTrackDataPanel,
            StClipGainBox, StClipMuteBox, StFadesBox, StClipColorsBox, StVolumeBox, StPanBox, StMuteBox,
            StTrackColorsBox, StNotesBox, StSoloBox, StMarkersBox, StTempoBox, StSendAutomationBox,
            SteinbergAlternativesPanel);
        AddChildren(FilterDataContent,
            UnusedPoolItemsBox, PtxTrackDataPanel, RppTrackDataPanel, SteinbergTrackDataPanel,
            BusColorsFromInputBox, PtxTrimBox, ExtraOverlapTracksBox, NoTrackDataText);
        var trackDataDoneButton = new Button();
        trackDataDoneButton.Click += TrackDataDone_Click;
        var trackDataCard = new Border { Child = AddChildren(new StackPanel(), FilterDataContent, trackDataDoneButton) };
        trackDataCard.PreviewKeyDown += Popup_PreviewKeyDown;
        TrackDataPopup.PlacementTarget = TrackDataButton;
        TrackDataPopup.Child = trackDataCard;
        foreach (var card in new[] { preferencesCard, inputCard, automaticInfoCard, filterCard, trackDataCard })
        {
            card.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        }

        AddChildren(OutputSection,
            LinkModeButton, CopyMediaBox, OutputModeHelpText, OutputModePageHost, OutputPathBox,
            TrackDataSummaryText, FilterButton, FilterPopup, TrackDataPopup);

        // Conversion page
        ConversionBody.Children.Add(AddChildren(new StackPanel(),
            ConversionIntroText, PreferencesButton, PreferencesPopup, inputCard, TargetSection,
            PluginConversionSection, PreflightSection, OutputSection));
        ConversionViewport.PreviewMouseLeftButtonDown += Viewport_PreviewMouseLeftButtonDown;
        ConversionViewport.Content = ConversionBody;

        ManageLicenseButton.Click += ManageLicense_Click;
        ConvertButton.Click += Convert_Click;
        var dismissFailureButton = new Button();
        dismissFailureButton.Click += DismissConversionFailure_Click;
        var reportFailureButton = new Button();
        reportFailureButton.Click += ReportConversionFailure_Click;
        ConversionFailureCard.Child = AddChildren(new StackPanel(),
            ConversionFailureTitle, ConversionFailureDetails, dismissFailureButton, reportFailureButton);
        AddChildren(ConversionFooter,
            LicenseStatusIndicator, LicenseStatusText, ManageLicenseButton, ConversionHintText,
            ConvertButton, ConversionFailureCard, OperationProgress, StatusBox);
        AddRows(ConversionView, 0, ConversionViewport, ConversionFooter);

        // Support page
        SupportPage.Children.Add(SupportControl);
        AddChildren(PageHost, ConversionView, SupportPage);

        // Analysis overlay
        AnalysisHudOverlay.Children.Add(AddChildren(new StackPanel(),
            AnalysisReadyCircle, AnalysisReadyCheck, AnalysisHudText, AnalysisHudDetailText));

        AddColumns(RootGrid, 1, SidebarNavigation, AddRows(new Grid(), 2, SharedHeader, MainTabStrip, PageHost));
        Grid.SetColumnSpan(AnalysisHudOverlay, 2);
        RootGrid.Children.Add(AnalysisHudOverlay);
        Content = RootGrid;
    }

    /// <summary>
    /// Returning T rather than Panel lets the result be passed straight to a parameter or property,
    /// or into another AddChildren call. With no children, the panel is returned unchanged.
    /// </summary>
    private static T AddChildren<T>(T panel, params UIElement[] children) where T : Panel
    {
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>
    /// Each child gets its own column: Auto width, except the column at starColumn, which takes the
    /// remaining width. For PreflightReadyRow with starColumn 1, the circle and InspectButton size
    /// to their content and the text fills the gap between them. An index outside the children
    /// leaves every column at Auto. Column numbers start at 0, so the grid should have no earlier
    /// column definitions.
    /// </summary>
    private static Grid AddColumns(Grid grid, int starColumn, params UIElement[] children)
    {
        for (var index = 0; index < children.Length; index++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = index == starColumn ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
            });
            // The column index must be set before the child is added; otherwise every child would
            // stay in column 0 and overlap.
            Grid.SetColumn(children[index], index);
            grid.Children.Add(children[index]);
        }
        return grid;
    }

    /// <summary>
    /// Mirrors AddColumns for rows. In ConversionView, row 0 holds the scrolling viewport with star
    /// height, so the Auto footer stays below it at the window's bottom edge. In the root's inner
    /// grid, starRow 2 gives PageHost the height left after the header and tab strip.
    /// </summary>
    private static Grid AddRows(Grid grid, int starRow, params UIElement[] children)
    {
        for (var index = 0; index < children.Length; index++)
        {
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = index == starRow ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
            });
            Grid.SetRow(children[index], index);
            grid.Children.Add(children[index]);
        }
        return grid;
    }

    /// <summary>
    /// A separate subtype lets a catch clause single out these failures, while code that catches
    /// InvalidOperationException still receives them. The primary constructor only passes the
    /// message on.
    /// </summary>
    private sealed class EngineReportedFailureException(string message) : InvalidOperationException(message)
    {
    }
}
