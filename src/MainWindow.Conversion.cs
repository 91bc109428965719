/*
 * Runs a session conversion from the main window. The single entry point picks its action from
 * current state: it cancels a running conversion, reveals a finished output, commits pending track
 * edits, or checks the inputs and sends the session to the internal engine. The fields
 * conversionInProgress, operationCancellation and completedOutputPath persist between calls and
 * decide what the next call does. The file also declares enums for engine connection state and
 * page selection, and sequential structs shaped like the Win32 monitor information record and its
 * rectangles.
 */
using Interchanger.Windows.Support;
using System.IO;
using System.Windows;

namespace Interchanger.Windows;

/// <summary>The Interchanger native Windows conversion workflow.</summary>
public partial class MainWindow : Window
{
    private enum EngineConnectionState
    {
        Connecting,
        LicensingUnavailable,
        EngineFailed,
        Ready
    }

    private enum MainPage
    {
        Conversion,
        Support
    }

    private struct NativeMonitorInfo
    {
        internal uint Size;
        internal NativeRect Monitor;
        internal NativeRect Work;
        internal uint Flags;
    }

    private struct NativeRect
    {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
    }

    private async void RunConversionAsync()
    {
        // Repeated calls act as a toggle: while a run is active, the same action cancels the token
        // passed to the engine, and the finally block of the running call does the cleanup.
        if (conversionInProgress) { operationCancellation?.Cancel(); return; }
        if (completedOutputPath is not null) { RevealOutput(); return; }
        // A roster with rows but no included tracks stops the run without any status message.
        if (TrackSelectorControl.State.Roster is { Rows.Count: > 0 } &&
            TrackSelectorControl.State.IncludedCount == 0) return;
        // Pending track edits are committed instead of converting, so the user must invoke the
        // action again to start a run with the committed selection.
        if (TrackSelectorControl.State.HasDraftChanges) { CommitTrackSelection(); return; }

        string sourcePath = SourcePathBox.Text.Trim(), outputPath = OutputPathBox.Text.Trim();
        if (!IsSupportedSessionPath(sourcePath) || string.IsNullOrWhiteSpace(outputPath)) { ShowStatus("Choose an existing session and output path first."); return; }
        if (capabilities?.Operations.Contains("convert") != true) { ShowStatus("The internal engine does not support conversion."); return; }
        if (licenseState == NativeLicenseState.Unavailable) { SetConnectionState(EngineConnectionState.LicensingUnavailable, null); return; }

        operationCancellation = new CancellationTokenSource();
        conversionInProgress = true;
        string conversionID = Guid.NewGuid().ToString();
        // The context is set before the engine call so that a thrown failure or a cancellation
        // still carries this conversion ID; it is replaced with the engine's details once the
        // engine returns.
        lastConversionReportContext = new SupportConversionContext(conversionID, null, null, null);
        SetBusy(true, licenseState == NativeLicenseState.Trial ? "Converting in Trial mode…" : "Converting session…");
        try
        {
            var engine = new EngineProtocolClient(EnginePath());
            var result = await engine.ConvertAsync(sourcePath, outputPath, CurrentRequestOptions(), CreateProgressReporter(false),
                operationCancellation.Token);
            lastConversionReportContext = SupportConversionContext.FromDetails(conversionID, result.Details);
            pluginLibraryView?.ApplyCompletedSession(result, sourcePath,
                Path.GetExtension(outputPath).TrimStart('.'));
            PresentPreflightDiagnostics(result);
            // A non-null path here makes the next call reveal the output instead of converting
            // again. A null path is reported as a failure, and the engine's own message is used
            // only when its status is exactly "failed".
            completedOutputPath = WindowsPresentationPlan.CompletedOutputPath(outputPath, result);
            if (completedOutputPath is not null) ShowStatus("Conversion complete.");
            else ShowConversionFailure(result.Status == "failed"
                ? ResultMessage(result, "The internal engine reported a failure.") : "The internal engine did not return the requested output.");
        }
        catch (OperationCanceledException) { ShowStatus("Conversion cancelled. No partial output was kept."); }
        catch (Exception exception) { ShowConversionFailure(exception.Message); }
        finally { conversionInProgress = false; operationCancellation?.Dispose(); operationCancellation = null; SetBusy(false); }
    }
}
