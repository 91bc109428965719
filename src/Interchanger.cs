/*
 * Holds the data an engine exchanges with its caller: progress reports, and the options that
 * choose which track data it carries over. EngineProgress pairs a phase and a code with completed
 * and total counts, and derives a clamped fraction from them. EngineTrackDataOptions holds flags,
 * most of which default to true. Its Payload property flattens those flags into a camelCase
 * string-keyed dictionary. It also resolves the one flag that depends on another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Net.Http;

namespace Interchanger.Windows
{
    internal sealed record EngineProgress(string Phase, long Completed, long Total, string Code)
    {
        /// <summary>
        /// Returns null when Total is zero or negative, so no division happens. Otherwise the ratio
        /// is clamped to 0..1, so overshoot never exceeds full: Completed 150 of Total 100 gives
        /// 1.0, and 25 of 100 gives 0.25.
        /// </summary>
        internal double? Fraction => Total > 0L ? Math.Clamp(Completed / (double)Total, 0.0, 1.0) : null;
    }

    internal sealed record EngineTrackDataOptions
    {
        /// <summary>
        /// Defaults to an empty array, so Payload has a non-null list unless a caller supplies
        /// null. Payload stores this same collection reference.
        /// </summary>
        internal IReadOnlyCollection<string> ExcludedTrackIDs { get; init; } = Array.Empty<string>();
        internal bool ClipsAndMedia { get; init; } = true;
        /// <summary>
        /// Unlike the init-only flags, properties with set accessors can still be changed after
        /// construction.
        /// </summary>
        internal bool UnusedPoolItems { get; set; }
        internal bool ClipGain { get; init; } = true;
        internal bool ClipMute { get; init; } = true;
        internal bool FadeSettings { get; init; } = true;
        internal bool MainVolumeAutomation { get; init; } = true;
        internal bool MainPanAutomation { get; init; } = true;
        internal bool MainMuteAutomation { get; init; } = true;
        /// <summary>
        /// Always reads true, and the init accessor discards whatever value it is given, so
        /// initializing it to false has no effect. SendRoutingAssignments behaves the same way.
        /// </summary>
        internal bool MainRoutingAssignments { get => true; init { } }
        internal bool SendVolumeAutomation { get; init; } = true;
        internal bool SendPanAutomation { get; init; } = true;
        internal bool SendMuteAutomation { get; init; } = true;
        internal bool SendRoutingAssignments { get => true; init { } }
        internal bool ClipColors { get; init; } = true;
        internal bool TrackColors { get; init; } = true;
        internal bool TrackNotes { get; init; } = true;
        internal bool SoloState { get; init; } = true;
        internal bool SoloSafe { get; init; } = true;
        internal bool SkipHiddenTracks { get; set; }
        internal bool SkipInactiveTracks { get; set; }
        internal bool SkipMutedTracks { get; init; }
        internal bool MonoCenterLFEParentSend { get; init; }
        internal bool BusColorsFromInput { get; set; } = true;
        internal bool HardwareOutputBuses { get; init; } = true;
        internal bool Playlists { get; init; } = true;
        internal bool PlaylistsFromLanes { get; init; } = true;
        internal bool PlaylistsFromTakes { get; init; } = true;
        /// <summary>
        /// The string is passed into Payload unchanged; nothing here checks it against a set of
        /// allowed values.
        /// </summary>
        internal string AlternativesProjection { get; init; } = "versionsToPlaylists";
        internal bool TrackMarkers { get; init; } = true;
        internal bool TempoMapAndTimeSignature { get; init; } = true;
        internal bool RoutingFolderNesting { get; init; } = true;
        internal bool TrimOverlappingClips { get; set; }
        /// <summary>
        /// Payload sends this as true only when TrimOverlappingClips is false. Trim true with this
        /// true yields false, and trim false with this true yields true.
        /// </summary>
        internal bool CreateExtraTracksForOverlappingClips { get; set; }
        /// <summary>
        /// Builds a new dictionary on every read. Editing the result leaves the options untouched,
        /// and later changes to settable flags appear on the next read.
        /// </summary>
        internal Dictionary<string, object?> Payload => new Dictionary<string, object?>
        {
            ["excludedTrackIDs"] = ExcludedTrackIDs,
            ["clipsAndMedia"] = ClipsAndMedia,
            ["clipGain"] = ClipGain,
            ["clipMute"] = ClipMute,
            ["fadeSettings"] = FadeSettings,
            ["mainVolumeAutomation"] = MainVolumeAutomation,
            ["mainPanAutomation"] = MainPanAutomation,
            ["mainMuteAutomation"] = MainMuteAutomation,
            ["mainRoutingAssignments"] = true,
            ["sendVolumeAutomation"] = SendVolumeAutomation,
            ["sendPanAutomation"] = SendPanAutomation,
            ["sendMuteAutomation"] = SendMuteAutomation,
            ["sendRoutingAssignments"] = true,
            ["clipColors"] = ClipColors,
            ["trackColors"] = TrackColors,
            ["trackNotes"] = TrackNotes,
            ["soloState"] = SoloState,
            ["soloSafe"] = SoloSafe,
            ["skipHiddenTracks"] = SkipHiddenTracks,
            ["skipInactiveTracks"] = SkipInactiveTracks,
            ["skipMutedTracks"] = SkipMutedTracks,
            ["hardwareOutputBuses"] = HardwareOutputBuses,
            ["monoCenterLFEParentSend"] = MonoCenterLFEParentSend,
            ["busColorsFromInput"] = BusColorsFromInput,
            ["playlists"] = Playlists,
            ["playlistsFromLanes"] = PlaylistsFromLanes,
            ["playlistsFromTakes"] = PlaylistsFromTakes,
            ["alternativesProjection"] = AlternativesProjection,
            ["trackMarkers"] = TrackMarkers,
            ["tempoMapAndTimeSignature"] = TempoMapAndTimeSignature,
            ["routingFolderNesting"] = RoutingFolderNesting,
            ["trimOverlappingClips"] = TrimOverlappingClips,
            ["createExtraTracksForOverlappingClips"] = !TrimOverlappingClips && CreateExtraTracksForOverlappingClips
        };
    }
}
