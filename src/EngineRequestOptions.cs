/*
 * Carries copy flags, folder names and track-data options for an engine request and flattens them
 * into a dictionary with camelCase keys.
 */
using System.Collections.Generic;

namespace Interchanger.Windows;

internal sealed record EngineRequestOptions(
    bool CopyMedia,
    bool CopyVideo,
    string AudioFolderName,
    string VideoFolderName,
    EngineTrackDataOptions TrackData) {
    internal IReadOnlyDictionary<string, string> MediaPathOverrides { get; set; } = new Dictionary<string, string>();

    internal bool PluginConversion { get; set; } = true;

    /// <summary>
    /// Builds a fresh dictionary on each read, and MediaPathOverrides goes in as the same object
    /// rather than a copy.
    /// </summary>
    internal Dictionary<string, object> Payload => new() {
        ["copyMedia"] = CopyMedia,
        ["copyVideo"] = CopyVideo,
        ["audioFolderName"] = AudioFolderName,
        ["videoFolderName"] = VideoFolderName,
        ["mediaPathOverrides"] = MediaPathOverrides,
        ["pluginConversion"] = PluginConversion,
        ["trackData"] = TrackData.Payload
    };
}
