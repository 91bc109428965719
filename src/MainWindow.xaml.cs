/*
 * Runs the main window's lifecycle: on load it checks the license and connects to the internal
 * engine at the same time, then may start a background update check. The window is sized to the
 * work area of whichever monitor holds it, converted from device pixels to WPF units. Moves,
 * license refreshes and content changes queue deferred dispatcher passes guarded by pending flags,
 * so a burst of triggers produces one layout pass. The operationCancellation field is shared with
 * other operations, so an engine connection starts only when no other operation holds it and no
 * conversion is running. The rest handles picking a session by browsing or dropping a file,
 * closing popups on a click outside, Escape or deactivation, and saving the media-folder and
 * update preferences edited in Settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;
using Interchanger.Windows.Support;

namespace Interchanger.Windows;

public partial class MainWindow : Window
{
    private void Window_LocationChanged(object sender, EventArgs e)
    {
        // Location changes raised before the window has loaded are ignored, so initial positioning
        // never triggers a bounds pass.
        if (!IsLoaded)
        {
            return;
        }

        // Only re-apply the bounds once the window has reached a different
        // work area.
        if (lastDisplayWorkArea == CurrentWorkArea())
        {
            return;
        }

        // Dragging raises many location events; ScheduleDisplayBounds turns them into one deferred
        // pass.
        ScheduleDisplayBounds();
    }

    // Coalesces display-bounds re-application to a single dispatcher operation
    // per burst of location changes.
    private void ScheduleDisplayBounds()
    {
        // displayBoundsPending stays true until the queued Background-priority callback runs, so
        // calls made in between return here.
        if (displayBoundsPending)
        {
            return;
        }

        displayBoundsPending = true;
        Dispatcher.BeginInvoke(() =>
        {
            // Cleared before reapplying, so a later location change can queue a new pass.
            displayBoundsPending = false;
            ReapplyDisplayBounds();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ReapplyDisplayBounds()
    {
        // Stops reentry if setting the window's size below leads back into this method before it
        // returns.
        if (applyingDisplayBounds)
        {
            return;
        }

        applyingDisplayBounds = true;
        try
        {
            // Recorded first, so Window_LocationChanged compares later moves against the monitor
            // this pass was applied for.
            lastDisplayWorkArea = CurrentWorkArea();
            ApplyWorkAreaBounds();
            // The layout counts as selected when the Support tab is checked or the source box
            // holds an existing file with a supported extension; the null-conditionals allow for
            // controls that have not been created yet.
            ApplyContentHeight(SupportTabButton?.IsChecked == true
                || IsSupportedSessionPath(SourcePathBox?.Text));
        }
        finally
        {
            applyingDisplayBounds = false;
        }
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // License validation starts before the engine connection and is awaited after it, so the
        // two overlap; the update check starts only after both finish.
        var licenseValidation = RefreshLicenseStateAsync(validate: true);
        await ConnectEngineAsync();
        await licenseValidation;
        if (WindowsDistributionChannel.UsesExternalUpdates && updatePreferences.CheckAutomatically)
        {
            // Not awaited: CheckForUpdatesAsync catches its own expected network failures.
            _ = CheckForUpdatesAsync();
        }
    }

    private async Task ConnectEngineAsync()
    {
        // Returns while another operation holds the shared token source or a conversion runs, so a
        // connection never replaces another operation's source.
        if (operationCancellation != null || conversionInProgress)
        {
            return;
        }

        var connectionCancellation = new CancellationTokenSource();
        try
        {
            // Storing the source in the shared field also makes the check above reject further
            // connection attempts until it is cleared.
            operationCancellation = connectionCancellation;
            SetConnectionState(EngineConnectionState.Connecting);
            try
            {
                var engine = new EngineProtocolClient(EnginePath());
                capabilities = await engine.GetCapabilitiesAsync(connectionCancellation.Token);
                // Both 'inspect' and 'preflight' must be listed; otherwise the general catch below
                // reports a startup failure and clears capabilities.
                if (!capabilities.Operations.Contains("inspect")
                    || !capabilities.Operations.Contains("preflight"))
                {
                    throw new InvalidDataException("The internal engine lacks required read-only operations.");
                }
                // Rebuilds the target choices from the new capabilities and keeps the current
                // selections.
                RefreshTargets(preserveSelections: true);
                SetConnectionState(EngineConnectionState.Ready);
            }
            catch (OperationCanceledException)
            {
                SetConnectionState(EngineConnectionState.EngineFailed,
                    "Internal engine connection cancelled.");
            }
            catch (Exception exception)
            {
                SetConnectionState(EngineConnectionState.EngineFailed,
                    WindowsPresentationPlan.EngineStartupFailure(exception, EnginePath()));
            }
            finally
            {
                // The field is cleared only if it still holds this connection's source, so a
                // source stored by other code in the meantime is kept.
                if (ReferenceEquals(operationCancellation, connectionCancellation))
                {
                    operationCancellation = null;
                }
                // Ends the busy state that the Connecting state started, whatever the outcome.
                SetBusy(false);
            }
        }
        finally
        {
            connectionCancellation?.Dispose();
        }
    }

    private void SetConnectionState(EngineConnectionState state,
        string? details = null)
    {
        switch (state)
        {
            case EngineConnectionState.Connecting:
                SetBusy(true, "Connecting to the internal engine…");
                break;
            case EngineConnectionState.LicensingUnavailable:
                ShowStatus(details ?? "The licensing service is unavailable.");
                break;
            case EngineConnectionState.EngineFailed:
                ShowStatus(details ?? "The internal engine failed to connect.");
                // Capabilities are dropped and the targets rebuilt, so the target list reflects a
                // missing engine.
                capabilities = null;
                RefreshTargets(preserveSelections: true);
                break;
            case EngineConnectionState.Ready:
                StatusBox.Visibility = Visibility.Collapsed;
                break;
        }
    }

    /// <summary>
    /// With validate true the native bridge validates asynchronously; with false its current state
    /// is read, as the license page's change callback does.
    /// </summary>
    private async Task RefreshLicenseStateAsync(bool validate)
    {
        LicenseStatusText.Text = "Checking license…";
        // Disabled during the check and re-enabled at the end unless the state is Unavailable.
        ManageLicenseButton.IsEnabled = false;
        var result = validate ? await NativeLicenseBridge.ValidateAsync() : NativeLicenseBridge.CurrentState();
        licenseState = result.State;
        TrialScopeNote.Text = TrialScopeSummary;
        TrialScopeNote.Visibility = result.State == NativeLicenseState.Trial ? Visibility.Visible : Visibility.Collapsed;
        bool licensed = result.State == NativeLicenseState.Paid;
        // For Unavailable the indicator dot is hidden, and the margin below drops to 0 with it so
        // the text loses the 9-unit gap.
        LicenseStatusIndicator.Visibility = result.State == NativeLicenseState.Unavailable
            ? Visibility.Collapsed : Visibility.Visible;
        // Resource references track the brush resources, so a change to SuccessBrush or
        // WarningBrush restyles the indicator and the text.
        LicenseStatusIndicator.SetResourceReference(Shape.FillProperty,
            licensed ? "SuccessBrush" : "WarningBrush");
        LicenseStatusText.Margin = LicenseStatusIndicator.Visibility == Visibility.Visible
            ? new Thickness(9, 0, 0, 0) : new Thickness(0);
        LicenseStatusText.SetResourceReference(Control.ForegroundProperty,
            licensed ? "SecondaryTextBrush" : "WarningBrush");
        LicenseStatusText.Text = result.State switch
        {
            NativeLicenseState.Trial => "Trial",
            NativeLicenseState.Paid => "Licensed",
            _ => "Licensing unavailable in this build"
        };
        // Only Paid counts as licensed: Paid gives "Interchanger (Licensed) " plus DisplayVersion,
        // while Trial and Unavailable both give "(Trial)".
        windowBaseTitle = "Interchanger (" + (licensed ? "Licensed" : "Trial") + ") " + DisplayVersion;
        UpdateSessionWindowTitle();
        ManageLicenseButton.Content = licensed ? "Manage" : "Activate License";
        ManageLicenseButton.IsEnabled = result.State != NativeLicenseState.Unavailable;
        UpdateActionAvailability();
        // The header / summary card collapses or expands based on
        // licence state, so the window resizes accordingly.
        ScheduleNaturalContentLayout();
        if (result.State == NativeLicenseState.Paid)
        {
            // With a paid license, guest support history is linked to it; a SupportException is
            // ignored and leaves the license display as already set.
            try
            {
                var support = new SupportClient();
                await support.LinkGuestHistoryIfPaidAsync(CancellationToken.None);
            }
            catch (SupportException)
            {
            }
        }
    }

    private void ManageLicense_Click(object sender, RoutedEventArgs e)
    {
        // A Button click while the sidebar license entry is unchecked only checks that entry and
        // returns; the page is built when the entry is already checked or when the sender is not a
        // Button.
        if (sender is Button && SidebarLicenseButton.IsChecked != true)
        {
            SidebarLicenseButton.IsChecked = true;
            return;
        }
        // Without a page host there is nowhere to show the page, so the click is ignored.
        if (PageHost == null)
        {
            return;
        }

        // Any earlier auxiliary page, open popups and the analysis HUD are cleared before the
        // license page takes over.
        RestoreAuxiliaryPage();
        CloseTransientPopups();
        HideAnalysisHud();

        var licenseWindow = new LicenseWindow(licenseState);
        // When the license view reports a change, the header refreshes from the bridge's current
        // state without validating again.
        licenseWindow.LicenseChanged += async () => await RefreshLicenseStateAsync(validate: false);
        var title = new TextBlock
        {
            Text = "License",
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(24, 20, 24, 10)
        };
        var content = new StackPanel();
        content.Children.Add(title);
        // The license view is taken from its own window and placed under a "License" title in a
        // scrolling page, at most 520 units wide.
        var licenseView = licenseWindow.DetachForEmbedding();
        licenseView.MaxWidth = 520;
        licenseView.HorizontalAlignment = HorizontalAlignment.Left;
        content.Children.Add(licenseView);
        var page = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        ShowAuxiliaryPage(page);
        // Manual sizing, then at least 650 units tall and never taller than the work area: a
        // 600-high window on a 1040-high work area becomes 650, and an 800-high one stays 800.
        SizeToContent = SizeToContent.Manual;
        Height = Math.Min(CurrentWorkArea().Height, Math.Max(650, ActualHeight));
    }

    // Background probe at startup: only surfaces UI when an offer exists.
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            // With a ten-second timeout, an expired request ends in a TaskCanceledException, which
            // the filter below catches.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var offer = await new WindowsUpdateClient(http).CheckAsync(ProductVersion, CancellationToken.None);
            if (offer != null)
            {
                // ShowDialog blocks until the offer window is dismissed, and the window is owned
                // by this one.
                new UpdateNotificationWindow(offer, ProductVersion) { Owner = this }
                    .ShowDialog();
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // A failed background check stays silent.
        }
    }

    /// <summary>
    /// Unlike the startup check, this one reports both an up-to-date result and a failure in a
    /// message box; builds without external updates only close the popup.
    /// </summary>
    private async void CheckForUpdatesNow_Click(object sender, RoutedEventArgs e)
    {
        PreferencesPopup.IsOpen = false;
        if (!WindowsDistributionChannel.UsesExternalUpdates)
        {
            return;
        }
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var offer = await new WindowsUpdateClient(http).CheckAsync(ProductVersion, CancellationToken.None);
            if (offer != null)
            {
                new UpdateNotificationWindow(offer, ProductVersion) { Owner = this }
                    .ShowDialog();
            }
            else
            {
                MessageBox.Show(this,
                    $"Interchanger {ProductVersion} is the latest version.",
                    "Software Update", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            MessageBox.Show(this,
                "Interchanger could not check for updates. Check your internet connection and try again.",
                "Software Update", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Constrain the window to the working area of whichever monitor the
    // window currently lives on, so the user always sees every control on
    // a fresh launch.
    private void ApplyWorkAreaBounds()
    {
        var workArea = CurrentWorkArea();
        var dimensions = WindowsPresentationPlan.ConstrainWindowToWorkArea(
            workArea.Width, workArea.Height);
        MinWidth = dimensions.MinimumWidth;
        MinHeight = dimensions.MinimumHeight;
        // The maximum size equals the monitor's work area, so the window can't be resized past it.
        MaxWidth = workArea.Width;
        MaxHeight = workArea.Height;
        // While the plugin library is shown the current width is kept within the new limits, for
        // example 1400 becomes 1280 if MaxWidth is 1280; otherwise the plan's width applies.
        Width = showingPluginLibrary
            ? Math.Clamp(Width, MinWidth, MaxWidth)
            : dimensions.Width;
        ApplyPreflightViewportHeight(workArea.Height);
        ApplyResponsiveEmptyInputHeight();
    }

    private void ApplyPreflightViewportHeight(double workAreaHeight)
    {
        if (PreflightViewport == null)
        {
            return;
        }
        // The preflight list leaves 600 units of the work area for other content but is never
        // under 200: a 1040-high area gives 440, and a 700-high area gives 200.
        PreflightViewport.MaxHeight = Math.Max(200, workAreaHeight - 600);
    }

    // Live-layout pass. Window height is governed exclusively by explicit
    // assignments; SizeToContent stays Manual.
    private void ApplyContentHeight(bool selected)
    {
        // Skipped while the plugin library is shown, so its width and height are left alone.
        if (showingPluginLibrary)
        {
            return;
        }
        var workArea = CurrentWorkArea();
        // Width is set to 788 first because the content measurement below derives its width from
        // it.
        Width = 788;
        ApplyPreflightViewportHeight(workArea.Height);
        ApplyResponsiveEmptyInputHeight();
        ApplyResponsiveConversionSpacing(workArea.Height, selected);
        // chromeHeight is the part of the window's height that lies outside RootGrid.
        double chromeHeight = Math.Max(0, ActualHeight - RootGrid.ActualHeight);
        double headerHeight = Math.Max(0, SharedHeader.DesiredSize.Height);
        double tabHeight = Math.Max(0, MainTabStrip.DesiredSize.Height);
        double headerAndChrome = chromeHeight + headerHeight + tabHeight;
        // Until the layout has measured itself once, fall back to a small
        // estimate.
        double frameHeight = RootGrid.ActualHeight > 0
            && (SharedHeader.Visibility == Visibility.Collapsed || SharedHeader.DesiredSize.Height > 0)
            && (MainTabStrip.Visibility == Visibility.Collapsed || MainTabStrip.DesiredSize.Height > 0)
                ? headerAndChrome
                : 160;

        // Measures the conversion content at the window width minus 220 and 48 (520 for 788) with
        // unlimited height, which gives its natural height.
        SizeToContent = SizeToContent.Manual;
        var contentMeasure = (UIElement)ConversionViewport.Content!;
        contentMeasure.Measure(new Size(Math.Max(1, Width - 220 - 48), double.PositiveInfinity));
        double conversionContentHeight = contentMeasure.DesiredSize.Height;
        // Space left below the header and frame, never under 48; the support view's height is
        // based on it.
        double availableFullArea = Math.Max(48, workArea.Height - frameHeight);
        // Before the footer has been laid out its ActualWidth is 0, so the window width minus 40
        // is used.
        double footerMeasureWidth = ConversionFooter.ActualWidth > 0
            ? ConversionFooter.ActualWidth
            : Math.Max(1, ActualWidth - 40);
        ConversionFooter.Measure(new Size(footerMeasureWidth, double.PositiveInfinity));
        double footerHeight = Math.Max(0, ConversionFooter.DesiredSize.Height);
        // Content plus footer plus frame, at least 600 and at most the work area: content 700,
        // footer 60 and frame 160 on a 900-high area give 920, which is clamped to 900.
        Height = Math.Min(workArea.Height, Math.Max(600, conversionContentHeight + footerHeight + frameHeight));
        // Content that doesn't fit scrolls inside the viewport: with those numbers 900 − 160 − 60
        // = 680 units are available for 700 of content.
        ConversionViewport.MaxHeight = Math.Max(48, Height - frameHeight - footerHeight);

        // The support view gets a capped height derived from the space left
        // below the header; composing allows a little more.
        var supportAvailable = Math.Min(SupportControl.IsComposing ? 680d : 620d,
            Math.Max(Math.Min(260, availableFullArea), availableFullArea - 128));
        // With 740 units available, max(min(260, 740), 740 − 128) = 612, below the 620 cap (680
        // when composing), so the support view is 612 high.
        SupportControl.Height = supportAvailable;
        SupportControl.MaxHeight = supportAvailable;
        // The compose area is constrained only while composing with less than 430 units.
        SupportControl.SetComposeConstrained(
            SupportControl.IsComposing && supportAvailable < 430);

        InvalidateMeasure();
        if (IsLoaded)
        {
            // Deferred so the clamp uses ActualHeight after layout: for a work area from 0 to 900,
            // a 900-high window at Top 50 moves to 0.
            Dispatcher.BeginInvoke(() =>
            {
                // Keep the window's top edge inside the work area.
                double clampedTop = Math.Clamp(Top, workArea.Top,
                    Math.Max(workArea.Top, workArea.Bottom - ActualHeight));
                if (Math.Abs(Top - clampedTop) > 0.5)
                {
                    Top = clampedTop;
                }
            });
        }
    }

    // Coalesced natural-size layout pass.
    // `naturalLayoutPending` deduplicates the deferred dispatcher work.
    // `resetConversionViewportPending` is latched until that single pass can
    // run.
    private void ScheduleNaturalContentLayout(bool resetConversionViewport = false)
    {
        if (showingPluginLibrary)
        {
            return;
        }

        // The reset request is OR'd in before the early returns, so a reset asked for before load
        // or while a pass is queued still applies to the next pass that runs.
        resetConversionViewportPending |= resetConversionViewport;
        if (!IsLoaded || naturalLayoutPending)
        {
            return;
        }

        naturalLayoutPending = true;
        Dispatcher.BeginInvoke(() =>
        {
            // Flags are cleared first, so calls made during this pass can queue another one.
            naturalLayoutPending = false;
            bool shouldResetViewport = resetConversionViewportPending;
            resetConversionViewportPending = false;

            // Invalidating the tree and forcing a synchronous layout gives ApplyContentHeight
            // fresh DesiredSize and ActualHeight values; the second UpdateLayout applies the
            // heights it sets.
            RootGrid.InvalidateMeasure();
            PageHost.InvalidateMeasure();
            if (PageHost.Children.Contains(ConversionView))
            {
                ConversionView.InvalidateMeasure();
                ConversionViewport.InvalidateMeasure();
            }
            RootGrid.UpdateLayout();

            ApplyContentHeight(SupportTabButton.IsChecked == true
                || IsSupportedSessionPath(SourcePathBox.Text));
            RootGrid.UpdateLayout();

            InvalidateMeasure();
            PageHost.InvalidateArrange();
            PageHost.InvalidateVisual();
            RootGrid.InvalidateVisual();
            // The viewport scrolls back to the top only if a reset was requested and the
            // conversion view is visible.
            if (shouldResetViewport
                && ConversionView.Visibility == Visibility.Visible)
            {
                ConversionViewport.ScrollToTop();
            }
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    // Work area of the monitor the window is on, in device-independent units.
    private Rect CurrentWorkArea()
    {
        // The handle is zero until the native window exists; then, and if the monitor lookup
        // fails, the primary monitor's work area from SystemParameters is used.
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
        {
            return SystemParameters.WorkArea;
        }

        var monitor = MonitorFromWindow(handle, DefaultToNearest);
        // GetMonitorInfo needs Size set to the structure's marshalled size before the call.
        var info = new NativeMonitorInfo { Size = (uint)Marshal.SizeOf<NativeMonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
        {
            return SystemParameters.WorkArea;
        }

        // Monitor rectangles are in device pixels; dividing by this window's DPI scale gives WPF
        // units, so a 2560-pixel-wide work area at 150% scale is about 1706.67 units.
        var dpi = VisualTreeHelper.GetDpi(this);
        return new Rect(info.Work.Left / dpi.DpiScaleX,
            info.Work.Top / dpi.DpiScaleY,
            (info.Work.Right - info.Work.Left) / dpi.DpiScaleX,
            (info.Work.Bottom - info.Work.Top) / dpi.DpiScaleY);
    }

    private void ApplyResponsiveEmptyInputHeight()
    {
        if (EmptyInputState == null)
        {
            return;
        }
        // A fixed height keeps the window sizing predictable across launches.
        EmptyInputState.Height = 84;
    }

    // Tighten spacing on short displays while the conversion view reports
    // progress, a status or a failure.
    private void ApplyResponsiveConversionSpacing(double workAreaHeight, bool selected)
    {
        // If any of these elements is missing the whole pass is skipped, and earlier margins stay
        // as they were.
        if (ConversionBody == null
            || TargetSection == null
            || PreflightSection == null
            || OutputSection == null
            || ConversionFailureCard == null
            || SourceKindText == null
            || SourceSummaryText == null)
        {
            return;
        }
        bool reporting = OperationProgress?.Visibility == Visibility.Visible
            || StatusBox?.Visibility == Visibility.Visible
            || ConversionFailureCard.Visibility == Visibility.Visible;
        // Compact needs all three conditions: a selected session with a visible status box on a
        // 700-high work area is compact, and on a 701-high one it is not.
        bool compact = selected && reporting && workAreaHeight <= 700;
        bool failureVisible = compact && ConversionFailureCard.Visibility == Visibility.Visible;
        // Compact mode cuts the top margin from 20 to 8 and the gaps between sections from 16 to
        // 8.
        ConversionBody.Margin = new Thickness(20, compact ? 8 : 20, 20, 0);
        var sectionGap = new Thickness(0, compact ? 8 : 16, 0, 0);
        TargetSection.Margin = sectionGap;
        PreflightSection.Margin = sectionGap;
        OutputSection.Margin = sectionGap;
        // Preflight shows only for a selection, and a compact failure also hides it and the source
        // texts so the failure card has room.
        PreflightSection.Visibility = selected && !failureVisible ? Visibility.Visible : Visibility.Collapsed;
        SourceKindText.Visibility = failureVisible ? Visibility.Collapsed : Visibility.Visible;
        SourceSummaryText.Visibility = failureVisible ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ClearInput_Click(object sender, RoutedEventArgs e)
    {
        // The source can't be cleared while a conversion is running.
        if (conversionInProgress)
        {
            return;
        }
        SourcePathBox.Clear();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The pointer flag set in Browse_PreviewMouseLeftButtonDown is read and reset here, so a
        // later keyboard activation starts with it cleared.
        bool clearPointerFocus = inputBrowseOpenedByPointer;
        inputBrowseOpenedByPointer = false;
        var dialog = new OpenFileDialog
        {
            Title = "Choose a session",
            Filter = "Supported sessions (*.ptx;*.rpp;*.cpr;*.npr)|*.ptx;*.rpp;*.cpr;*.npr|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) == true)
        {
            // Checked again because the All files filter lets the dialog return any extension.
            if (IsSupportedSessionPath(dialog.FileName))
            {
                SourcePathBox.Text = dialog.FileName;
            }
            else
            {
                ShowStatus("Choose a PTX, RPP, CPR or NPR session.");
            }
        }

        // At ContextIdle, after the dialog closes, a dialog opened by pointer drops focus and
        // repaints, while one opened by keyboard returns focus to the browse button.
        Dispatcher.BeginInvoke(
            () =>
            {
                if (clearPointerFocus)
                {
                    Keyboard.ClearFocus();
                    ConversionView.InvalidateArrange();
                    ConversionView.InvalidateVisual();
                    RootGrid.InvalidateVisual();
                }
                else
                {
                    InputBrowseButton.Focus();
                }
            },
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void Browse_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        inputBrowseOpenedByPointer = true;
    }

    private void Input_DragOver(object sender, DragEventArgs e)
    {
        // Any file drop shows the copy cursor; the extension is checked only on drop.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void Input_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }

        // When several files are dropped, only the first is used.
        var path = paths[0];
        if (!IsSupportedSessionPath(path))
        {
            ShowStatus("Choose a PTX, RPP, CPR or NPR session.");
            return;
        }

        SourcePathBox.Text = path;
    }

    private static bool IsSupportedSessionPath(string? path)
    {
        // The extension check ignores case, so Song.RPP passes; a file that doesn't exist fails
        // even with a valid extension.
        return !string.IsNullOrWhiteSpace(path)
            && File.Exists(path)
            && System.IO.Path.GetExtension(path).ToLowerInvariant() is ".ptx" or ".rpp" or ".cpr" or ".npr";
    }


    private void Preferences_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            // The popup opens next to whichever Button was clicked.
            PreferencesPopup.PlacementTarget = button;
        }
        if (PreferencesPopup.IsOpen)
        {
            // A second click closes the popup instead.
            PreferencesPopup.IsOpen = false;
            return;
        }
        // Fields are filled before the popup or settings page appears.
        ShowPreferenceValues();
        if (sender is RadioButton)
        {
            // A RadioButton sender shows preferences through ShowSettingsOrFilters instead of
            // opening the popup.
            ShowSettingsOrFilters(PreferencesPopup);
            return;
        }
        PreferencesPopup.IsOpen = true;
    }

    private void ShowPreferenceValues()
    {
        // The previous value is restored rather than set to false, so a nested call can't end an
        // outer suppression early; while it is set, the preference handlers ignore these writes.
        bool previousUpdatingState = updatingPersistentPreferences;
        updatingPersistentPreferences = true;
        try
        {
            PopupPtAudioBox.Text = mediaFolderPreferences.PtAudio;
            PopupPtVideoBox.Text = mediaFolderPreferences.PtVideo;
            PopupReaperAudioBox.Text = mediaFolderPreferences.ReaperAudio;
            PopupReaperVideoBox.Text = mediaFolderPreferences.ReaperVideo;
            PopupSteinbergAudioBox.Text = mediaFolderPreferences.SteinbergAudio;
            PopupSteinbergVideoBox.Text = mediaFolderPreferences.SteinbergVideo;
            CheckUpdatesAutomaticallyBox.IsChecked = updatePreferences.CheckAutomatically;
        }
        finally
        {
            updatingPersistentPreferences = previousUpdatingState;
        }
    }

    // Drop keyboard focus after a pointer click so no focus ring lingers.
    private void PointerButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // At ApplicationIdle the click has finished before focus is cleared.
        Dispatcher.BeginInvoke(() => Keyboard.ClearFocus(),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // Release focus still held by the conversion viewport when clicking into
    // Settings.
    private void PreferencesPopup_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Focus is cleared only from the conversion viewport; focus anywhere else, such as a
            // Settings text box, stays.
            if (!ReferenceEquals(Keyboard.FocusedElement, ConversionViewport))
            {
                return;
            }
            Keyboard.ClearFocus();
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    // Close open popups when the pointer goes down outside them.
    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        // Each popup stays open when the press is on its button, over the popup, or inside its
        // child; for Preferences, closing it here would let Preferences_Click reopen it on the
        // same click.
        if (TrackDataPopup.IsOpen
            && !IsWithin(source, TrackDataButton)
            && !TrackDataPopup.IsMouseOver
            && !IsWithinPopup(source, TrackDataPopup))
        {
            TrackDataPopup.IsOpen = false;
        }
        if (PreferencesPopup.IsOpen
            && !IsWithin(source, PreferencesButton)
            && !PreferencesPopup.IsMouseOver
            && !IsWithinPopup(source, PreferencesPopup))
        {
            PreferencesPopup.IsOpen = false;
        }
        if (FilterPopup.IsOpen
            && !IsWithin(source, FilterButton)
            && !FilterPopup.IsMouseOver
            && !IsWithinPopup(source, FilterPopup))
        {
            FilterPopup.IsOpen = false;
        }
        if (AutomaticInfoPopup.IsOpen
            && !IsWithin(source, InspectButton)
            && !AutomaticInfoPopup.IsMouseOver
            && !IsWithinPopup(source, AutomaticInfoPopup))
        {
            AutomaticInfoPopup.IsOpen = false;
        }
    }

    // Escape closes any open popup.
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is handled only while some popup is open, so otherwise it still reaches other
        // controls.
        if (e.Key == Key.Escape
            && (PreferencesPopup.IsOpen || FilterPopup.IsOpen
                || TrackDataPopup.IsOpen || AutomaticInfoPopup.IsOpen))
        {
            PreferencesPopup.IsOpen = false;
            FilterPopup.IsOpen = false;
            TrackDataPopup.IsOpen = false;
            AutomaticInfoPopup.IsOpen = false;
            e.Handled = true;
        }
    }

    private void Window_Deactivated(object sender, EventArgs e)
    {
        // Leaving the window closes every popup, including the support view's.
        CloseTransientPopups();
    }

    private void CloseTransientPopups()
    {
        PreferencesPopup.IsOpen = false;
        FilterPopup.IsOpen = false;
        TrackDataPopup.IsOpen = false;
        AutomaticInfoPopup.IsOpen = false;
        SupportControl.CloseTransientPopups();
    }

    // Escape pressed inside a popup closes all popups.
    private void Popup_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Unlike Window_PreviewKeyDown, this marks Escape handled even when no popup is open.
        if (e.Key == Key.Escape)
        {
            PreferencesPopup.IsOpen = false;
            FilterPopup.IsOpen = false;
            TrackDataPopup.IsOpen = false;
            AutomaticInfoPopup.IsOpen = false;
            e.Handled = true;
        }
    }

    private static bool IsWithin(DependencyObject? source, DependencyObject ancestor)
    {
        // Walks visual parents up from the source; Popup content lies outside that chain, which
        // IsWithinPopup covers.
        for (var cursor = source; cursor != null; cursor = VisualTreeHelper.GetParent(cursor))
        {
            if (ReferenceEquals(cursor, ancestor))
            {
                return true;
            }
        }
        return false;
    }

    // Popups expose their content through Child instead of making it a
    // visual child of the popup itself. Include that host so clicks inside
    // are not mistaken for an outside click.
    private static bool IsWithinPopup(DependencyObject? source, Popup popup)
    {
        return popup.Child != null && IsWithin(source, popup.Child);
    }

    /// <summary>
    /// True while the popup is open or its content is shown as the auxiliary page; edits made at
    /// other times are not saved.
    /// </summary>
    private bool IsPreferencesEditorActive =>
        PreferencesPopup != null
        && (PreferencesPopup.IsOpen || ReferenceEquals(auxiliaryPopup, PreferencesPopup));

    private void FolderPreference_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (updatingPersistentPreferences || !IsPreferencesEditorActive)
        {
            return;
        }

        // Any change in any folder box rebuilds all six values and saves them on every keystroke.
        mediaFolderPreferences = new MediaFolderPreferences(
            PopupPtAudioBox.Text, PopupPtVideoBox.Text,
            PopupReaperAudioBox.Text, PopupReaperVideoBox.Text,
            PopupSteinbergAudioBox.Text, PopupSteinbergVideoBox.Text);
        MediaFolderPreferenceStore.Save(mediaFolderPreferences);
        // Reloaded right after saving, so the in-memory copy matches what the store returns.
        mediaFolderPreferences = MediaFolderPreferenceStore.Load();
        // Output paths and target preflight are then updated to use the new folders.
        RefreshOutputPresentation();
        ScheduleTargetPreflight();
    }

    private void UpdatePreference_Changed(object sender, RoutedEventArgs e)
    {
        if (updatingPersistentPreferences || !IsPreferencesEditorActive)
        {
            return;
        }

        // Saved straight away, so the next launch's automatic check follows the checkbox.
        updatePreferences = new UpdatePreferences(
            CheckUpdatesAutomaticallyBox.IsChecked == true);
        UpdatePreferenceStore.Save(updatePreferences);
    }

    private void ChooseLinkFolder_Click(object sender, RoutedEventArgs e)
    {
        // Both folder buttons call ChooseOutputFolder and differ only in the output mode.
        ChooseOutputFolder(WindowsOutputMode.Link);
    }

    private void ChooseStandaloneFolder_Click(object sender, RoutedEventArgs e)
    {
        ChooseOutputFolder(WindowsOutputMode.Standalone);
    }
}
