/*
 * Builds the engine request from the window's current check boxes, selections and stored
 * preferences. CurrentRequestOptions first picks a per-format track-data option set from the
 * active panel (Ptx, Rpp, Steinberg or an empty default). It then overwrites several shared fields
 * from controls whatever the panel, and adds the committed excluded tracks, the media folders for
 * the chosen target and the filtered media path overrides. EnginePath locates the engine
 * executable beside the application.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Interchanger.Windows
{
    public partial class MainWindow : Window
    {
        private EngineRequestOptions CurrentRequestOptions()
        {
            // IsChecked is a nullable bool, so comparing with true treats an unset (null) box as
            // false; every box read below follows the same rule.
            var copyMedia = CopyMediaBox.IsChecked == true;
            var trackDataPanel = CurrentTrackDataPanel();
            // Only the active panel's boxes shape this first option set; any panel kind not listed
            // gets default values.
            EngineTrackDataOptions options = trackDataPanel switch
            {
                TrackDataPanelKind.Ptx => new EngineTrackDataOptions
                {
                    ClipsAndMedia = PtxClipsBox.IsChecked == true,
                    ClipGain = PtxClipGainBox.IsChecked == true,
                    ClipMute = PtxClipMuteBox.IsChecked == true,
                    FadeSettings = PtxFadesBox.IsChecked == true,
                    MainVolumeAutomation = PtxVolumeBox.IsChecked == true,
                    MainPanAutomation = PtxPanBox.IsChecked == true,
                    MainMuteAutomation = PtxMuteBox.IsChecked == true,
                    SendVolumeAutomation = PtxSendVolumeBox.IsChecked == true,
                    SendPanAutomation = PtxSendPanBox.IsChecked == true,
                    SendMuteAutomation = PtxSendMuteBox.IsChecked == true,
                    ClipColors = PtxClipColorsBox.IsChecked == true,
                    TrackColors = PtxTrackColorsBox.IsChecked == true,
                    TrackNotes = PtxNotesBox.IsChecked == true,
                    SoloState = PtxSoloBox.IsChecked == true,
                    SoloSafe = PtxSoloSafeBox.IsChecked == true,
                    Playlists = PtxPlaylistsBox.IsChecked == true,
                    TrackMarkers = PtxMarkersBox.IsChecked == true,
                    TempoMapAndTimeSignature = PtxTempoBox.IsChecked == true,
                    SkipHiddenTracks = PtxSkipHiddenBox.IsChecked == true,
                    SkipInactiveTracks = PtxSkipInactiveBox.IsChecked == true,
                    TrimOverlappingClips = PtxTrimBox.IsChecked == true
                },
                TrackDataPanelKind.Rpp => new EngineTrackDataOptions
                {
                    PlaylistsFromLanes = FixedLanesBox.IsChecked == true,
                    PlaylistsFromTakes = TakesBox.IsChecked == true,
                    AlternativesProjection = FixedLanesBox.IsChecked == true || TakesBox.IsChecked == true ? "versionsToPlaylists" : "off",
                    TrackMarkers = RppMarkersBox.IsChecked == true,
                    TempoMapAndTimeSignature = RppTempoBox.IsChecked == true,
                    SkipHiddenTracks = RppSkipHiddenBox.IsChecked == true,
                    HardwareOutputBuses = HardwareOutputsBox.IsChecked == true,
                    MonoCenterLFEParentSend = MonoCenterLFEBox.Visibility == Visibility.Visible && MonoCenterLFEBox.IsChecked == true
                },
                TrackDataPanelKind.Steinberg => SteinbergTrackDataOptions(),
                _ => new EngineTrackDataOptions()
            };
            // The with expression copies the record and sets the excluded IDs from the committed
            // track selection, not from any pending one.
            options = options with { ExcludedTrackIDs = TrackSelectorControl.State.Committed.ToArray() };
            // Overrides the panel's value: on the Steinberg or default panel this still reads the
            // Ptx box, so a checked PtxSkipHiddenBox gives true there.
            options.SkipHiddenTracks = trackDataPanel == TrackDataPanelKind.Rpp ? RppSkipHiddenBox.IsChecked == true : PtxSkipHiddenBox.IsChecked == true;
            // Always taken from the Ptx box, so the Rpp and Steinberg panels get it too even
            // though their option sets never set it.
            options.SkipInactiveTracks = PtxSkipInactiveBox.IsChecked == true;
            options.UnusedPoolItems = false;
            options.BusColorsFromInput = BusColorsFromInputBox.IsChecked == true;
            // Trimming needs both the overlap controls to allow it and the Ptx box to be checked;
            // if either is false the result is false.
            options.TrimOverlappingClips = CurrentOverlapControls().Trim && PtxTrimBox.IsChecked == true;
            options.CreateExtraTracksForOverlappingClips = CurrentOverlapControls().Extra && ExtraOverlapTracksBox.IsChecked == true;
            // With no target selected the empty key is passed on, and ForTarget decides which
            // folders that yields.
            var target = (TargetBox.SelectedItem as TargetFormatChoice)?.Key ?? string.Empty;
            var folders = mediaFolderPreferences.ForTarget(target);
            // Video is copied only when media copying is on, so a checked CopyVideoBox alone has
            // no effect.
            var request = new EngineRequestOptions(copyMedia, copyMedia && CopyVideoBox.IsChecked == true, folders.Audio, folders.Video, options);
            var selectedMedia = SelectedOwnerMediaIDs();
            // A null selection means no filtering and passes the stored dictionary itself;
            // otherwise only overrides whose key is among the selected media IDs are kept, in a
            // new dictionary.
            request.MediaPathOverrides = selectedMedia is null
                ? mediaPathOverrides
                : mediaPathOverrides.Where(item => selectedMedia.Contains(item.Key)).ToDictionary(item => item.Key, item => item.Value);
            request.PluginConversion = PluginConversionBox.IsChecked == true;
            return request;
        }

        /// <summary>
        /// The single send automation box drives the volume, pan and mute send fields together. The
        /// projection is "takesToPlaylists" only when the versions-takes conflict flag and its box
        /// are both set; else "versionsToPlaylists" if either the versions or the takes box is
        /// checked; else "off".
        /// </summary>
        private EngineTrackDataOptions SteinbergTrackDataOptions() => new()
        {
            ClipGain = StClipGainBox.IsChecked == true, ClipMute = StClipMuteBox.IsChecked == true,
            FadeSettings = StFadesBox.IsChecked == true, ClipColors = StClipColorsBox.IsChecked == true,
            MainVolumeAutomation = StVolumeBox.IsChecked == true, MainPanAutomation = StPanBox.IsChecked == true,
            MainMuteAutomation = StMuteBox.IsChecked == true, SendVolumeAutomation = StSendAutomationBox.IsChecked == true,
            SendPanAutomation = StSendAutomationBox.IsChecked == true, SendMuteAutomation = StSendAutomationBox.IsChecked == true,
            TrackColors = StTrackColorsBox.IsChecked == true, TrackNotes = StNotesBox.IsChecked == true,
            SoloState = StSoloBox.IsChecked == true, TrackMarkers = StMarkersBox.IsChecked == true,
            TempoMapAndTimeSignature = StTempoBox.IsChecked == true, PlaylistsFromLanes = StVersionsBox.IsChecked == true,
            PlaylistsFromTakes = StTakesBox.IsChecked == true,
            AlternativesProjection = sourceVersionsTakesConflict && StVersionsWithLanesTracksBox.IsChecked == true ? "takesToPlaylists" : StVersionsBox.IsChecked == true || StTakesBox.IsChecked == true ? "versionsToPlaylists" : "off"
        };

        /// <summary>
        /// The path is built from the application's base directory, so it does not depend on the
        /// current working directory.
        /// </summary>
        private static string EnginePath() => Path.Combine(AppContext.BaseDirectory, "Runtime", "Interchanger.Engine.exe");
    }
}
