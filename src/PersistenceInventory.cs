/*
 * Lists the persisted settings controls as fixed data records, each built into a
 * PersistedControlInventoryEntry and collected once into the static Entries list. Five private
 * factory helpers supply the fields that a family of entries shares and build the per-entry
 * strings by concatenation, so an entry needs only its distinct parts. Entries that fit no family
 * are built directly with the record constructor. Nothing is read or changed at run time; the
 * class only exposes the list.
 */
using System.Collections.Generic;

namespace Interchanger.Windows;

/// <summary>
/// A fixed statement of every persisted control: which targets it applies
/// to, which WPF control shows it, which persistence model stores it, and
/// which protocol keys and semantic transport references it feeds.
/// </summary>
internal static class PersistenceInventory
{
    /// <summary>
    /// Number of entries expected in <see cref="Entries"/>.
    /// </summary>
    internal const int ExpectedEntryCount = 63;

    /// <summary>
    /// Builds the entry for one target's extension choice, with a key of "target." plus the source
    /// argument. Every target shares the same control, persistence model, protocol key and
    /// transport reference, so only Key and Targets differ: Target("rpp") yields Key "target.rpp"
    /// and Targets "rpp".
    /// </summary>
    private static PersistedControlInventoryEntry Target(string source) => new(
        Key: "target." + source,
        Targets: source,
        WpfProperty: "TargetBox",
        PersistenceModel: "ConversionPreferences.TargetBySource",
        ProtocolKeys: ["targetPath.extension"],
        SemanticTransportReferences: ["EngineProtocolDispatcher.targetURL/targetExtension"]);

    /// <summary>
    /// Builds an output setting that applies to every target, so Targets is fixed to "all". Only
    /// the persistence model is derived, by prefixing "OutputPreferences." to the json argument.
    /// The protocol and semantic arrays are passed through as given, which lets three directory
    /// entries share "targetPath" and the same plan reference.
    /// </summary>
    private static PersistedControlInventoryEntry Output(
        string key,
        string wpf,
        string json,
        string[] protocol,
        string[] semantic)
        => new(
            Key: key,
            Targets: "all",
            WpfProperty: wpf,
            PersistenceModel: "OutputPreferences." + json,
            ProtocolKeys: protocol,
            SemanticTransportReferences: semantic);

    /// <summary>
    /// Builds a media folder name entry, using the protocol argument both as the single protocol
    /// key and as the suffix of the transport reference. For example, Folder("ptx.audioFolder",
    /// "PopupPtAudioBox", "PtAudio", "ptx", "audioFolderName") gives model
    /// "MediaFolderPreferences.PtAudio", protocol key "audioFolderName" and reference
    /// "EngineProtocolDispatcher.folderNames.audioFolderName". Entries for different targets
    /// therefore share a protocol key and differ only in Key, control, model and Targets.
    /// </summary>
    private static PersistedControlInventoryEntry Folder(
        string key,
        string wpf,
        string json,
        string targets,
        string protocol)
        => new(
            Key: key,
            Targets: targets,
            WpfProperty: wpf,
            PersistenceModel: "MediaFolderPreferences." + json,
            ProtocolKeys: [protocol],
            SemanticTransportReferences:
                ["EngineProtocolDispatcher.folderNames." + protocol]);

    /// <summary>
    /// Builds a track data filter entry stored in ConversionPreferences.FilterOptions, deriving the
    /// protocol key as "trackData." plus the protocol argument and the reference as
    /// "TrackDataOptions." plus the same argument. Targets comes from its own argument, not from
    /// the key prefix. For example, "ptx.trimOverlaps" passes "all", so it is stated as applying to
    /// every target.
    /// </summary>
    private static PersistedControlInventoryEntry Filter(
        string key,
        string wpf,
        string targets,
        string protocol)
        => new(
            Key: key,
            Targets: targets,
            WpfProperty: wpf,
            PersistenceModel: "ConversionPreferences.FilterOptions",
            ProtocolKeys: ["trackData." + protocol],
            SemanticTransportReferences: ["TrackDataOptions." + protocol]);

    /// <summary>
    /// Builds a filter tied to a Steinberg alternatives option, with Targets fixed to
    /// "cpr,npr→ptx". It yields two protocol keys and two references, the filter itself and the
    /// shared alternatives projection. For example, Alternative("steinberg.takes", "StTakesBox",
    /// "playlistsFromTakes", "takesToPlaylists") gives keys "trackData.playlistsFromTakes" and
    /// "trackData.alternativesProjection", and references "TrackDataOptions.playlistsFromTakes" and
    /// "TrackDataOptions.alternativesProjection.takesToPlaylists".
    /// </summary>
    private static PersistedControlInventoryEntry Alternative(
        string key,
        string wpf,
        string protocol,
        string projection)
        => new(
            Key: key,
            Targets: "cpr,npr→ptx",
            WpfProperty: wpf,
            PersistenceModel: "ConversionPreferences.FilterOptions",
            ProtocolKeys: ["trackData." + protocol, "trackData.alternativesProjection"],
            SemanticTransportReferences:
                ["TrackDataOptions." + protocol, "TrackDataOptions.alternativesProjection." + projection]);

    /// <summary>
    /// Holds 63 entries, matching ExpectedEntryCount: 4 targets, 5 outputs, 6 folders, 47
    /// filter-stored entries and 1 alternatives-only entry, so adding or removing one changes that
    /// count. The list is built once by the static property initializer. Three entries are
    /// constructed directly because no helper fits them. "all.pluginConversion" has a protocol key
    /// with no "trackData." prefix. "steinberg.sends" has one control feeding three send automation
    /// keys. "steinberg.versionsWithLanesToTracks" carries only the alternatives projection key.
    /// </summary>
    internal static IReadOnlyList<PersistedControlInventoryEntry> Entries { get; } =
    [
        Target("ptx"),
        Target("rpp"),
        Target("cpr"),
        Target("npr"),

        Output("output.mode", "LinkModeButton/CopyMediaBox",
            "Mode", ["copyMedia"],
            ["EngineProtocolDispatcher.Options.copyMedia"]),
        Output("output.linkSaveInSourceFolder", "SaveInSourceFolderBox",
            "LinkSaveInSourceFolder", ["targetPath"],
            ["WindowsPresentationPlan.OutputPlan.directory"]),
        Output("output.linkCustomDirectory", "LinkFolderText",
            "LinkCustomDirectory", ["targetPath"],
            ["WindowsPresentationPlan.OutputPlan.directory"]),
        Output("output.standaloneParentDirectory", "StandaloneFolderText",
            "StandaloneParentDirectory", ["targetPath"],
            ["WindowsPresentationPlan.OutputPlan.directory"]),
        Output("output.copyVideo", "CopyVideoBox",
            "CopyVideo", ["copyVideo"],
            ["EngineProtocolDispatcher.Options.copyVideo"]),

        Folder("ptx.audioFolder", "PopupPtAudioBox", "PtAudio", "ptx", "audioFolderName"),
        Folder("ptx.videoFolder", "PopupPtVideoBox", "PtVideo", "ptx", "videoFolderName"),
        Folder("rpp.audioFolder", "PopupReaperAudioBox", "ReaperAudio", "rpp", "audioFolderName"),
        Folder("rpp.videoFolder", "PopupReaperVideoBox", "ReaperVideo", "rpp", "videoFolderName"),
        Folder("steinberg.audioFolder", "PopupSteinbergAudioBox", "SteinbergAudio", "cpr,npr", "audioFolderName"),
        Folder("steinberg.videoFolder", "PopupSteinbergVideoBox", "SteinbergVideo", "cpr,npr", "videoFolderName"),

        new PersistedControlInventoryEntry(
            Key: "all.pluginConversion",
            Targets: "all",
            WpfProperty: "PluginConversionBox",
            PersistenceModel: "ConversionPreferences.FilterOptions",
            ProtocolKeys: ["pluginConversion"],
            SemanticTransportReferences: ["EngineProtocolDispatcher.Options.pluginConversion"]),
        Filter("all.unusedPoolItems", "UnusedPoolItemsBox", "all", "unusedPoolItems"),
        Filter("all.extraOverlapTracks", "ExtraOverlapTracksBox", "all", "createExtraTracksForOverlappingClips"),
        Filter("ptx.clipsAndMedia", "PtxClipsBox", "ptx", "clipsAndMedia"),
        Filter("ptx.clipGain", "PtxClipGainBox", "ptx", "clipGain"),
        Filter("ptx.clipMute", "PtxClipMuteBox", "ptx", "clipMute"),
        Filter("ptx.fades", "PtxFadesBox", "ptx", "fadeSettings"),
        Filter("ptx.volume", "PtxVolumeBox", "ptx", "mainVolumeAutomation"),
        Filter("ptx.pan", "PtxPanBox", "ptx", "mainPanAutomation"),
        Filter("ptx.mute", "PtxMuteBox", "ptx", "mainMuteAutomation"),
        Filter("ptx.sendVolume", "PtxSendVolumeBox", "ptx", "sendVolumeAutomation"),
        Filter("ptx.sendPan", "PtxSendPanBox", "ptx", "sendPanAutomation"),
        Filter("ptx.sendMute", "PtxSendMuteBox", "ptx", "sendMuteAutomation"),
        Filter("ptx.clipColors", "PtxClipColorsBox", "ptx", "clipColors"),
        Filter("ptx.trackColors", "PtxTrackColorsBox", "ptx", "trackColors"),
        Filter("ptx.notes", "PtxNotesBox", "ptx", "trackNotes"),
        Filter("ptx.solo", "PtxSoloBox", "ptx", "soloState"),
        Filter("ptx.soloSafe", "PtxSoloSafeBox", "ptx", "soloSafe"),
        Filter("ptx.playlists", "PtxPlaylistsBox", "ptx", "playlists"),
        Filter("ptx.markers", "PtxMarkersBox", "ptx", "trackMarkers"),
        Filter("ptx.tempo", "PtxTempoBox", "ptx", "tempoMapAndTimeSignature"),
        Filter("ptx.skipHidden", "PtxSkipHiddenBox", "ptx", "skipHiddenTracks"),
        Filter("ptx.skipInactive", "PtxSkipInactiveBox", "ptx", "skipInactiveTracks"),
        Filter("ptx.trimOverlaps", "PtxTrimBox", "all", "trimOverlappingClips"),
        Filter("ptx.busColorsFromInput", "BusColorsFromInputBox", "all", "busColorsFromInput"),

        Filter("rpp.fixedLanes", "FixedLanesBox", "rpp", "playlistsFromLanes"),
        Filter("rpp.takes", "TakesBox", "rpp", "playlistsFromTakes"),
        Filter("rpp.markers", "RppMarkersBox", "rpp", "trackMarkers"),
        Filter("rpp.tempo", "RppTempoBox", "rpp", "tempoMapAndTimeSignature"),
        Filter("rpp.skipHidden", "RppSkipHiddenBox", "rpp", "skipHiddenTracks"),
        Filter("rpp.monoCenterLFE", "MonoCenterLFEBox", "rpp", "monoCenterLFEParentSend"),
        Filter("rpp.hardwareOutputs", "HardwareOutputsBox", "rpp", "hardwareOutputBuses"),

        Filter("steinberg.clipGain", "StClipGainBox", "cpr,npr", "clipGain"),
        Filter("steinberg.clipMute", "StClipMuteBox", "cpr,npr", "clipMute"),
        Filter("steinberg.fades", "StFadesBox", "cpr,npr", "fadeSettings"),
        Filter("steinberg.clipColors", "StClipColorsBox", "cpr,npr", "clipColors"),
        Filter("steinberg.volume", "StVolumeBox", "cpr,npr", "mainVolumeAutomation"),
        Filter("steinberg.pan", "StPanBox", "cpr,npr", "mainPanAutomation"),
        Filter("steinberg.mute", "StMuteBox", "cpr,npr", "mainMuteAutomation"),
        new PersistedControlInventoryEntry(
            Key: "steinberg.sends",
            Targets: "cpr,npr",
            WpfProperty: "StSendAutomationBox",
            PersistenceModel: "ConversionPreferences.FilterOptions",
            ProtocolKeys: ["trackData.sendVolumeAutomation", "trackData.sendPanAutomation", "trackData.sendMuteAutomation"],
            SemanticTransportReferences:
            [
                "TrackDataOptions.sendVolumeAutomation",
                "TrackDataOptions.sendPanAutomation",
                "TrackDataOptions.sendMuteAutomation",
            ]),
        Filter("steinberg.trackColors", "StTrackColorsBox", "cpr,npr", "trackColors"),
        Filter("steinberg.notes", "StNotesBox", "cpr,npr", "trackNotes"),
        Filter("steinberg.solo", "StSoloBox", "cpr,npr", "soloState"),
        Filter("steinberg.markers", "StMarkersBox", "cpr,npr", "trackMarkers"),
        Filter("steinberg.tempo", "StTempoBox", "cpr,npr", "tempoMapAndTimeSignature"),
        Alternative("steinberg.versions", "StVersionsBox", "playlistsFromLanes", "versionsToPlaylists"),
        Alternative("steinberg.takes", "StTakesBox", "playlistsFromTakes", "takesToPlaylists"),
        new PersistedControlInventoryEntry(
            Key: "steinberg.versionsWithLanesToTracks",
            Targets: "cpr,npr→ptx",
            WpfProperty: "StVersionsWithLanesTracksBox",
            PersistenceModel: "ConversionPreferences.FilterOptions",
            ProtocolKeys: ["trackData.alternativesProjection"],
            SemanticTransportReferences: ["TrackDataOptions.alternativesProjection.takesToPlaylists"]),
    ];
}
