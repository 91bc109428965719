/*
 * Reads a session through the engine client, turns the reply into window state and controls, and
 * runs a target preflight whose diagnostics are rebuilt into a panel. RunReadOnlyOperationAsync
 * drives the flow: an inspect goes through PublishSourceAnalysis, then a preflight goes through
 * PublishProjectedMedia and PresentPreflightDiagnostics, which starts plugin preparation and ends
 * in RefreshPluginConversionStatus. The field targetPreflightGeneration is captured before each
 * await and compared afterwards, so a reply that belongs to a superseded request is dropped and
 * preflightPending is raised instead. Each run creates its own cancellation source and disposes it
 * in the finally block. The relink dialog and the detail windows read the counts, relink items and
 * presentation that those steps store.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace Interchanger.Windows;

public partial class MainWindow
{
    /// <summary>
    /// The mode chooses which preference field seeds the dialog and which one receives the result:
    /// Link uses LinkCustomDirectory, and any other mode uses StandaloneParentDirectory.
    /// </summary>
    private void ChooseOutputFolder(WindowsOutputMode mode)
    {
        var seed = mode == WindowsOutputMode.Link
            ? outputPreferences.LinkCustomDirectory
            : outputPreferences.StandaloneParentDirectory;
        var dialog = new OpenFolderDialog
        {
            Title = mode == WindowsOutputMode.Link ? "Choose output folder" : "Choose standalone project parent folder",
            InitialDirectory = Directory.Exists(seed) ? seed : Path.GetDirectoryName(SourcePathBox.Text.Trim())
        };
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog leaves the
        // preferences as they were.
        if (dialog.ShowDialog(this) != true) return;
        // The record `with` expression replaces only the one directory that belongs to the chosen
        // mode and keeps every other preference value.
        outputPreferences = mode == WindowsOutputMode.Link
            ? outputPreferences with { LinkCustomDirectory = dialog.FolderName }
            : outputPreferences with { StandaloneParentDirectory = dialog.FolderName };
        // The new preference is saved and refreshed first, and only then is a target preflight
        // scheduled.
        SaveAndRefreshOutputPreferences();
        ScheduleTargetPreflight();
    }

    /// <summary>
    /// The popup text is rebuilt on every click before the popup is toggled, so a click that closes
    /// the popup also refreshes its text.
    /// </summary>
    private void Inspect_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The text starts from the current session summary, and hasMissingMedia picks which of the
        // two relink sentences is appended.
        AutomaticInfoText.Text = "Session contents\n" + SourceSummaryText.Text + "\n\nMedia references\nExisting source paths are preserved automatically. " +
            (hasMissingMedia
                ? "Files that still need relinking are identified separately."
                : "No relinking action is currently required.");
        // automaticPresentation comes from the "automatic" section of the last preflight
        // presentation and is null when no such section exists.
        if (automaticPresentation != null)
        {
            foreach (var category in automaticPresentation.Categories)
            foreach (var group in category.Problems)
            {
                // Each problem group becomes a heading followed by one bullet line per row. A
                // group with no rows adds only its heading and an empty line.
                var suffix = string.Join("\n", group.Rows.Select(row => "• " + row.Text));
                AutomaticInfoText.Text += "\n\n" + group.Heading + "\n" + suffix;
            }
        }
        // Toggling means a first click opens the popup and a second click closes it.
        AutomaticInfoPopup.IsOpen = !AutomaticInfoPopup.IsOpen;
    }

    private void Relink_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The pointer flag is copied and cleared before any early return, so a later keyboard
        // activation cannot inherit a stale mouse press.
        var openedByPointer = relinkOpenedByPointer;
        relinkOpenedByPointer = false;
        var sourcePath = SourcePathBox.Text.Trim();
        // Null capabilities make the `!= true` test fail, so relink is refused until the engine
        // reports the "relinkPreview" operation.
        if (!IsSupportedSessionPath(sourcePath) || capabilities?.Operations.Contains("relinkPreview") != true)
        {
            ShowStatus("Relink is unavailable until a supported session is inspected.");
            return;
        }
        // The dialog gets its own engine client, the current overrides and the relink items. When
        // a track roster exists, it also gets the set of item identities, compared ordinally;
        // otherwise that argument is null.
        var relinkWindow = new RelinkWindow(
            new EngineProtocolClient(EnginePath()),
            sourcePath,
            mediaPathOverrides,
            relinkItems,
            TrackSelectorControl.State.Roster is null
                ? null
                : relinkItems.Select(item => item.Identity).ToHashSet(StringComparer.Ordinal))
        { Owner = this };
        if (relinkWindow.ShowDialog() == true)
        {
            // The dialog's mappings replace the previous overrides entirely; they are not merged
            // with them.
            mediaPathOverrides = new Dictionary<string, string>(relinkWindow.SelectedMappings);
            // The total prefers the itemised list and falls back to the bare count. Example: 3
            // items with 2 mapped gives remaining 1. With no items and unavailableMediaCount 4,
            // confirmed is 0 and remaining is 4.
            var missingTotal = relinkItems.Count > 0 ? relinkItems.Count : unavailableMediaCount;
            var confirmed = relinkItems.Count(item => mediaPathOverrides.ContainsKey(item.Identity));
            var remaining = Math.Max(0, missingTotal - confirmed);
            // allResolved needs at least one missing file, so a session with nothing missing never
            // counts as "all resolved" here.
            var allResolved = missingTotal > 0 && remaining == 0;
            RelinkButton.Visibility = allResolved ? Visibility.Collapsed : Visibility.Visible;
            // The status is flagged as a problem only when media was missing and some of it is
            // still unmapped.
            SetPrimaryPreflightStatus(allResolved
                    ? $"{Math.Max(sourceMediaCount, unavailableMediaCount)} files linked"
                    : $"{remaining} missing of {Math.Max(sourceMediaCount, missingTotal)} files",
                hasMissingMedia && !allResolved);

            StatusBox.Visibility = Visibility.Collapsed;
        }
        // Focus is cleared only after a mouse-opened dialog, so keyboard users keep their focus
        // cue. The call is queued at Input priority so that it runs after the dialog's own focus
        // restoration.
        if (openedByPointer)
            Dispatcher.BeginInvoke(System.Windows.Input.Keyboard.ClearFocus,
                System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Relink_Click reads this flag and clears it on its next run.
    /// </summary>
    private void Relink_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Keyboard activation has no native mouse-down sequence.
        relinkOpenedByPointer = true;
    }

    /// <summary>
    /// The operation "inspect" only reads the source. Any other operation runs a target preflight,
    /// and publishSourceAnalysis makes that preflight inspect the source first. analysisHud adds a
    /// progress reporter to the inspect step.
    /// </summary>
    private async Task RunReadOnlyOperationAsync(string operation, bool analysisHud = false,
        bool publishSourceAnalysis = false)
    {
        // The generation is captured before any await. A mismatch afterwards means a newer
        // preflight was requested while this one ran.
        var preflightGeneration = targetPreflightGeneration;
        // This flag selects which failure handling the catch blocks apply: inspection failures or
        // preflight failures.
        var performedSourceInspect = operation == "inspect";
        var sourcePath = SourcePathBox.Text.Trim();
        // A roster with no included tracks cannot be preflighted yet;
        // leave it to the scheduled target preflight.
        if (!publishSourceAnalysis && operation != "inspect" &&
            TrackSelectorControl.State.Roster is { Rows.Count: > 0 } &&
            TrackSelectorControl.State.IncludedCount == 0) { ScheduleTargetPreflight(); return; }
        // This guard runs before the HUD and the cancellation source exist, so an invalid path
        // shows only a status message.
        if (!IsSupportedSessionPath(sourcePath))
        {
            ShowStatus("Choose an existing session file first.");
            return;
        }
        // Each run owns a fresh cancellation source, which the finally block disposes and clears.
        operationCancellation = new System.Threading.CancellationTokenSource();
        ShowAnalysisHud("Reading the session…");
        UpdateActionAvailability();
        try
        {
            var client = new EngineProtocolClient(EnginePath());
            var targetPath = OutputPathBox.Text.Trim();
            EngineProtocolResult result;
            if (operation == "inspect" || publishSourceAnalysis)
            {
                performedSourceInspect = true;
                // The progress reporter is passed only when the analysis HUD was requested.
                result = await client.InspectAsync(
                    sourcePath,
                    analysisHud ? CreateProgressReporter(true) : null,
                    operationCancellation.Token);
                // A non-succeeded status becomes an EngineReportedFailureException, so it reaches
                // the catch that shows the engine's own message.
                if (result.Status != "succeeded")
                    throw new EngineReportedFailureException(ResultMessage(result, "The internal engine could not inspect this session."));
                // This call may ignore the result if the source box has changed since the read
                // began.
                PublishSourceAnalysis(result, sourcePath);
                // No tracks are included: leave preflight to the scheduler.
                if (TrackSelectorControl.State.Roster is { Rows.Count: > 0 } &&
                    TrackSelectorControl.State.IncludedCount == 0)
                { ScheduleTargetPreflight(); return; }
                // After a successful read, the target is either reported as missing or the
                // readiness is reset to not ready with no errors, to wait for the preflight.
                if (targetPath.Length == 0)
                    PresentPreflightFailure("Choose an output folder in the Output section.");
                else SetConversionReadiness(false, 0, false);
            }
            if (operation != "inspect")
            {
                // From this point on, a failure is shown as a preflight failure and does not mark
                // the inspection as failed.
                performedSourceInspect = false; // from here on, a failure is the preflight's
                if (string.IsNullOrWhiteSpace(targetPath))
                {
                    PresentPreflightFailure("Choose an output folder in the Output section.");
                    StatusBox.Visibility = Visibility.Collapsed;
                    return;
                }
                result = await client.PreflightAsync(
                    sourcePath,
                    targetPath,
                    CurrentRequestOptions(),
                    CreateProgressReporter(true),
                    operationCancellation.Token);
                if (result.Status != "succeeded")
                    throw new EngineReportedFailureException(ResultMessage(result, "The internal engine could not complete preflight."));
                // A stale reply is dropped without being published, and the finally block then
                // sets preflightPending.
                if (preflightGeneration != targetPreflightGeneration) return;
                PublishProjectedMedia(result);
                PresentPreflightDiagnostics(result, preflightGeneration);
            }
            // This line is reached only when every requested step succeeded.
            StatusBox.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is an ordinary user action, not an engine failure.
            ShowStatus("Operation cancelled. No output was created.");
        }
        catch (EngineReportedFailureException failure)
        {
            // A failed inspection still records that an inspection result exists, with
            // sourceInspectionSucceeded false, so the source sections can show the failure.
            if (performedSourceInspect)
            {
                sourceInspectionSucceeded = false;
                hasInspectionResult = true;
                RelinkButton.Visibility = Visibility.Collapsed;
                SetPrimaryPreflightStatus("Inspection failed", true);
                PresentPreflightFailure(failure.Message);
                RefreshSourceSections();
            }
            else PresentPreflightFailure(failure.Message);
            // Engine-reported failures hide the status box because the failure text is already in
            // the preflight area.
            StatusBox.Visibility = Visibility.Collapsed;
        }
        catch (Exception)
        {
            // Any other exception gets generic wording, and unlike engine failures it also shows a
            // status message about the engine.
            if (performedSourceInspect)
            {
                sourceInspectionSucceeded = false;
                hasInspectionResult = true;
                RelinkButton.Visibility = Visibility.Collapsed;
                SetPrimaryPreflightStatus("Inspection failed", true);
                PresentPreflightFailure("The session could not be inspected.");
                RefreshSourceSections();
            }
            else PresentPreflightFailure("Conversion compatibility could not be analyzed. Restart Interchanger; if the problem continues, reinstall the application.");
            ShowStatus("The conversion engine is unavailable. Restart Interchanger; if the problem continues, reinstall the application.");
        }
        finally
        {
            // These cleanup steps run on every path, including the early returns inside the try
            // and cancellation.
            HideAnalysisHud();
            operationCancellation?.Dispose();
            operationCancellation = null;
            // preflightPending is set here only when the generation moved during this run.
            if (preflightGeneration != targetPreflightGeneration)
                preflightPending = true;
            RefreshPluginConversionStatus();
            UpdateActionAvailability();
        }
    }

    /// <summary>
    /// The result is 0 when details is null, is not an object, lacks the property, or holds a
    /// number that does not fit an int (for example 3.5). Negative numbers are clamped, so -2
    /// becomes 0.
    /// </summary>
    private static int JsonCount(JsonElement? details, string name) =>
        details is { ValueKind: JsonValueKind.Object } value &&
        value.TryGetProperty(name, out var count) && count.TryGetInt32(out var parsed)
            ? Math.Max(0, parsed) : 0;

    /// <summary>
    /// The comparison ignores case, so a difference only in letter case still counts as the same
    /// selection.
    /// </summary>
    private void PublishSourceAnalysis(EngineProtocolResult result, string sourcePath)
    {
        // Secondary readers can complete while a newer source selection is
        // already inspecting. Never let a stale reply replace the selection,
        // media count, or link confirmation for the session the user chose.
        if (!string.Equals(SourcePathBox.Text.Trim(), sourcePath,
                StringComparison.OrdinalIgnoreCase)) return;
        // The roster is reloaded only when the reply includes a track selector; otherwise the
        // previous roster stays loaded.
        if (result.TrackSelector is { } roster)
            TrackSelectorControl.LoadSource(sourcePath, roster);
        SourceKindText.Text = WindowsPresentationPlan.FormatSourceIdentity(
            result.Details, Path.GetExtension(sourcePath).TrimStart('.'));
        // Clone gives an element that stays valid after the reply's JsonDocument is gone.
        sourceSessionDetails = result.Details?.Clone();
        // sourceSummaryBase keeps the text without the plugin line, so
        // RefreshPluginConversionStatus can append that line again without repeating it.
        SourceSummaryText.Text = sourceSummaryBase = WindowsPresentationPlan.FormatSessionInfo(result.Details, false);
        // Only a literal JSON true sets the conflict flag; a missing property, false or any other
        // kind leaves it false.
        sourceVersionsTakesConflict = result.Details is { } sessionDetails &&
            sessionDetails.TryGetProperty("versionsTakesConflict", out var conflict) &&
            conflict.ValueKind == JsonValueKind.True;
        sourceMediaCount = JsonCount(result.Details, "poolFileCount");
        // The roster's row count is preferred over the engine's trackCount.
        sourceTrackCount = result.TrackSelector?.Rows.Count ?? JsonCount(result.Details, "trackCount");
        sourceClipCount = JsonCount(result.Details, "audioClipCount") + JsonCount(result.Details, "midiClipCount");
        relinkItems = EngineProtocolClient.ParseRelinkItems(result.Details, "missingMedia");
        // The itemised missing list wins. The bare unavailableMediaCount is used only when the
        // engine listed no items.
        unavailableMediaCount = relinkItems.Count > 0
            ? relinkItems.Count
            : JsonCount(result.Details, "unavailableMediaCount");
        hasMissingMedia = unavailableMediaCount > 0;
        RelinkButton.Visibility = hasMissingMedia ? Visibility.Visible : Visibility.Collapsed;
        // Example: poolFileCount 10 with 3 missing shows "3 missing of 10 files". poolFileCount 0
        // with 3 missing shows "3 missing of 3 files", because the larger number is used.
        SetPrimaryPreflightStatus(hasMissingMedia
                ? $"{unavailableMediaCount} missing of {Math.Max(sourceMediaCount, unavailableMediaCount)} files"
                : $"{sourceMediaCount} files linked", hasMissingMedia);
        RefreshTrackDataAvailability();
        sourceInspectionSucceeded = true;
        hasInspectionResult = true;
        RefreshSourceSections();
    }


    /// <summary>
    /// Refreshes counts from preflight details, without the source-path check and without reloading
    /// the roster. With a roster, the track count is the number of included tracks. The missing
    /// count comes only from itemised entries, with no fallback to the bare count.
    /// </summary>
    private void PublishProjectedMedia(EngineProtocolResult result)
    {
        SourceSummaryText.Text = sourceSummaryBase = WindowsPresentationPlan.FormatSessionInfo(result.Details, false);
        sourceMediaCount = JsonCount(result.Details, "poolFileCount");
        sourceTrackCount = TrackSelectorControl.State.Roster is null
            ? JsonCount(result.Details, "trackCount") : TrackSelectorControl.State.IncludedCount;
        sourceClipCount = JsonCount(result.Details, "audioClipCount") + JsonCount(result.Details, "midiClipCount");
        relinkItems = EngineProtocolClient.ParseRelinkItems(result.Details, "missingMedia");
        unavailableMediaCount = relinkItems.Count;
        hasMissingMedia = unavailableMediaCount > 0;
        RelinkButton.Visibility = hasMissingMedia ? Visibility.Visible : Visibility.Collapsed;
        SetPrimaryPreflightStatus(hasMissingMedia
                ? $"{unavailableMediaCount} missing of {Math.Max(sourceMediaCount, unavailableMediaCount)} files"
                : $"{sourceMediaCount} files linked", hasMissingMedia);
        RefreshSourceSections();
    }

    private void PresentPreflightDiagnostics(EngineProtocolResult result, int? pluginPlanGeneration = null)
    {
        // When a generation is passed, a stale one returns before anything is drawn. When none is
        // passed, no staleness check is made.
        if (pluginPlanGeneration is { } generation && generation != targetPreflightGeneration) return;
        if (result.Status != "succeeded")
        {
            PresentPreflightFailure(ResultMessage(result, "The conversion could not be completed."));
            return;
        }
        // A succeeded result without a presentation is an error. Called from
        // RunReadOnlyOperationAsync, it reaches the generic exception handler.
        var presentation = result.Presentation ??
            throw new InvalidDataException("The internal engine did not return its presentation plan.");
        // The plugin summary is replaced only when the details include sampleRate; otherwise the
        // previous summary is kept.
        if (result.Details is { ValueKind: JsonValueKind.Object } details &&
            details.TryGetProperty("sampleRate", out _))
        {
            projectedPluginSummary = details.TryGetProperty("pluginSummary", out var value) ? value.GetString() : null;
        }
        // This is stored for the Inspect popup, and it becomes null when the plan has no automatic
        // section.
        automaticPresentation = presentation.Sections.FirstOrDefault(section => section.Id == "automatic");
        // The panel is rebuilt from scratch on every call, so old rows never remain.
        PreflightDiagnosticsPanel.Children.Clear();
        foreach (var section in presentation.Sections)
        {
            // Automatic items are shown through the session info popup.
            if (section.Id == "automatic") continue;
            var title = new System.Windows.Controls.TextBlock
            {
                Text = section.Title,
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new System.Windows.Thickness(0, 4, 0, 2),
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
            title.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextBrush");
            PreflightDiagnosticsPanel.Children.Add(title);
            // A caption is added only when it is non-empty and the section is not "worthALook".
            if (section.Caption.Length > 0 && section.Id != "worthALook")
            {
                // Worth a Look is shown without its caption.
                var caption = new System.Windows.Controls.TextBlock
                {
                    Text = section.Caption,
                    FontSize = 10,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 0, 0, 2)
                };
                caption.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "SecondaryTextBrush");
                PreflightDiagnosticsPanel.Children.Add(caption);
            }
            // The plugins section renders only its first category.
            foreach (var group in section.Id == "plugins" ? section.Categories.Take(1) : section.Categories)
            {
                // The severity "error" maps to the error brush and "info" to the success brush;
                // any other severity, including unknown values, uses the secondary brush.
                var severityBrush = group.Severity == "error" ? "ErrorBrush" : group.Severity == "info" ? "SuccessBrush" : "SecondaryTextBrush";
                var row = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new System.Windows.Thickness(0, 1, 0, 1)
                };
                var summary = new System.Windows.Controls.TextBlock
                {
                    Text = section.Id == "plugins" ? projectedPluginSummary ?? group.Summary
                        : group.Title == section.Title && group.Summary.StartsWith(section.Title + ": ", StringComparison.Ordinal)
                            ? group.Summary[(section.Title.Length + 2)..] : group.Summary,
                    Tag = section.Id == "plugins" ? "plugin-summary" : null,
                    FontSize = 11,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                summary.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, severityBrush);
                var info = new System.Windows.Controls.Button { Content = "ⓘ", Margin = new System.Windows.Thickness(6, 0, 0, 0), Padding = new System.Windows.Thickness(2, 0, 2, 0), ToolTip = "Show affected items" };
                info.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "LinkButtonStyle");
                System.Windows.Automation.AutomationProperties.SetName(info, "Show " + group.Title + " details");
                // Each handler captures its own section and group, because foreach variables are
                // fresh on each iteration.
                info.Click += (_, _) =>
                {
                    if (section.Id == "plugins") ShowSessionPluginNames();
                    else ShowPreflightGroupDetails(group);
                };
                row.Children.Add(summary);
                row.Children.Add(info);
                PreflightDiagnosticsPanel.Children.Add(row);
            }
        }
        PreflightDiagnosticsPanel.Visibility = PreflightDiagnosticsPanel.Children.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        // Conversion is marked ready only when the presentation reports zero errors.
        SetConversionReadiness(presentation.ErrorCount == 0, presentation.ErrorCount, false);
        // The plugin status plan counts as current only when there are no errors and the
        // generation, if one was given, still matches.
        pluginStatusPlanCurrent = presentation.ErrorCount == 0 &&
            (pluginPlanGeneration is not { } current || current == targetPreflightGeneration);
        // The task is not awaited; PrepareSessionPluginsAsync handles its own exceptions and
        // refreshes the status when done.
        PrepareSessionPluginsAsync();
    }

    private async Task PrepareSessionPluginsAsync()
    {
        // Without a plugin library view, nothing is prepared and no refresh happens.
        if (pluginLibraryView is null) return;
        try
        {
            await pluginLibraryView.PrepareSessionAsync(SourcePathBox.Text.Trim());
        }
        catch (OperationCanceledException)
        {
            // A newer selection/request owns preparation. Not a plugin failure.
        }
        catch (Exception)
        {
            // Plugin disclosure is secondary to the already-projected session
            // conversion diagnostics; never replace those with a cleanup error.
        }
        finally
        {
            // The status is refreshed after success, cancellation or failure alike.
            RefreshPluginConversionStatus();
        }
    }

    private void RefreshPluginConversionStatus()
    {
        // Nothing is refreshed while the empty-plugin row does not exist.
        if (PreflightEmptyPluginRow is null) return;
        if (SourceSummaryText is not null)
        {
            // The summary is rebuilt from its base each time. The plugin line is added only when
            // plugin conversion is checked and a summary is known.
            SourceSummaryText.Text = sourceSummaryBase +
                (PluginConversionBox.IsChecked == true && projectedPluginSummary is not null ? "\n" + projectedPluginSummary : "");
        }
        // Tagged plugin rows are rewritten only when a summary exists; otherwise they keep their
        // current text.
        foreach (var row in PreflightDiagnosticsPanel.Children.OfType<System.Windows.Controls.StackPanel>())
        foreach (var text in row.Children.OfType<System.Windows.Controls.TextBlock>().Where(text => Equals(text.Tag, "plugin-summary")))
            { if (projectedPluginSummary is not null) text.Text = projectedPluginSummary; }
        // The empty-plugin row needs every condition at once: no roster, a successful inspection,
        // no pending preflight, a current plan, plugin conversion checked, and a view that knows
        // this session has no plugins.
        PreflightEmptyPluginRow.Visibility = TrackSelectorControl.State.Roster is null && sourceInspectionSucceeded && !preflightPending && pluginStatusPlanCurrent && PluginConversionBox.IsChecked == true && (pluginLibraryView?.HasKnownEmptySession(SourcePathBox.Text.Trim()) ?? false)
            ? Visibility.Visible : Visibility.Collapsed;
        ScheduleNaturalContentLayout(false);
    }
    /// <summary>
    /// A missing session summary means plugin data is not ready, which is distinct from a known
    /// empty list of names.
    /// </summary>
    private void ShowSessionPluginNames()
    {
        var names = pluginLibraryView?.SessionPluginNames ?? [];
        var text = new System.Windows.Controls.TextBlock
        {
            Text = pluginLibraryView?.SessionSummary is null ? "Plugin details aren't available yet."
                : names.Length == 0 ? "No plugins in this session" : string.Join("\n", names),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(12),
            FontSize = 12
        };
        text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextBrush");
        var window = new System.Windows.Window
        {
            Title = "Plugins", Owner = this, Width = 360, Height = 380,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            Content = new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Content = text
            }
        };
        window.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "CardBrush");
        // Apply the resolved titlebar colour when the native chrome exists.
        window.SourceInitialized += (_, _) => WindowsThemeManager.ApplyNativeChrome(window);
        // Show opens a non-modal window, so the main window stays usable while the list is open.
        window.Show();
    }
    /// <summary>
    /// The header takes its colour from the same severity mapping as the panel rows, and each
    /// problem adds a heading and an optional bullet block.
    /// </summary>
    private void ShowPreflightGroupDetails(DiagnosticPresentationCategory group)
    {
        // A diagnostic group can contain many affected items. Every presented
        // item remains reachable through vertical scrolling in a resizable
        // window instead of being clipped inside a fixed-height dialog.
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(12) };
        var heading = new System.Windows.Controls.TextBlock
        {
            Text = group.Summary, FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(0, 0, 0, 6)
        };
        heading.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            group.Severity == "error" ? "ErrorBrush" : group.Severity == "info" ? "SuccessBrush" : "SecondaryTextBrush");
        panel.Children.Add(heading);
        foreach (var item in group.Problems)
        {
            var itemHeading = new System.Windows.Controls.TextBlock
            {
                Text = item.Heading,
                FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 6, 0, 2)
            };
            itemHeading.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextBrush");
            panel.Children.Add(itemHeading);
            // The bullet block is added only when the problem has rows, so an empty problem shows
            // just its heading.
            if (item.Rows.Count > 0)
            {
                var rows = new System.Windows.Controls.TextBlock
                {
                    Text = string.Join("\n", item.Rows.Select(row => "• " + row.Text)),
                    FontSize = 10, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(10, 0, 0, 0)
                };
                rows.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "SecondaryTextBrush");
                panel.Children.Add(rows);
            }
        }
        // Horizontal scrolling is disabled so the text wraps to the window width, while vertical
        // scrolling and the resize grip keep long lists reachable.
        var window = new System.Windows.Window
        {
            Title = group.Title, Owner = this,
            Width = 440, Height = 420, MinWidth = 300, MinHeight = 200,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            ResizeMode = System.Windows.ResizeMode.CanResizeWithGrip,
            Content = new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Content = panel
            }
        };
        window.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "CardBrush");
        // Apply the resolved titlebar colour when the native chrome exists.
        window.SourceInitialized += (_, _) => WindowsThemeManager.ApplyNativeChrome(window);
        window.Show();
    }
}
