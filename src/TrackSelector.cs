/*
 * Turns a track selector roster, sent either inline in a completion object or as chunk bytes
 * gathered earlier, into a validated record. Finish picks the byte source, deserializes with
 * camel-case names, then checks the schema, each row and the references between rows, throwing
 * InvalidDataException on any failure. A null result means no roster was sent and nothing was
 * received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Interchanger.Windows;

/// <summary>
/// The trailing parameters default to null, so payloads without those properties still deserialize.
/// </summary>
internal sealed record SourceTrackSelectorRoster(int SchemaVersion, IReadOnlyList<SelectorRow> Rows,
    double Start, double End, double ContentEnd, double StartTimecode, int RulerMode, int CounterMode, int SampleRate,
    SelectorFrameRate FrameRate, IReadOnlyList<SelectorTempo> Tempo, IReadOnlyList<SelectorMeter> Meter, long BarOffset,
    double? SessionLength = null, int? BitDepth = null, SelectorFrameRate FeetFramesRate = null,
    IReadOnlyList<SelectorTempo> TempoClock = null, bool? TempoMapEnabled = null,
    IReadOnlyList<SelectorSlot> MasterInserts = null);

internal sealed class TrackSelectorTransfer : OrderedChunkTransfer
{
    internal SourceTrackSelectorRoster Finish(JsonElement? details)
    {
        if (details is not { ValueKind: JsonValueKind.Object } element
            || !element.TryGetProperty("trackSelector", out var payload))
        {
            // Without a completion, received data cannot be finished, so only an empty transfer
            // yields null.
            if (received != 0) throw new InvalidDataException("Missing track selector completion.");
            return null;
        }
        // A schemaVersion on the payload marks an inline roster, and then no chunk data may have
        // been received; otherwise the chunk bytes must be complete.
        var partial = payload.TryGetProperty("schemaVersion", out _);
        if (partial ? received != 0 : !IsComplete(payload))
            throw new InvalidDataException("Incomplete track selector transfer.");
        var document = partial ? Encoding.UTF8.GetBytes(payload.GetRawText()) : bytes.ToArray();
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        var roster = JsonSerializer.Deserialize<SourceTrackSelectorRoster>(document, options) ??
            throw new InvalidDataException("Missing track selector.");
        if (roster.SchemaVersion != 1 || roster.Rows == null || roster.Tempo == null || roster.Meter == null ||
            (!partial && roster.Rows.Count != payload.GetProperty("rowCount").GetInt32()) ||
            !double.IsFinite(roster.Start) || !double.IsFinite(roster.End) || roster.End < roster.Start ||
            roster.SampleRate <= 0)
            throw new InvalidDataException("Invalid track selector schema.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in roster.Rows)
            if (string.IsNullOrEmpty(row.Id) || !ids.Add(row.Id) || row.Name == null || row.Kind == null ||
                row.Mute == null || row.Required == null ||
                row.Feeders == null || row.Children == null || row.Inserts == null || row.Sends == null ||
                row.Clips == null || row.MediaIDs == null)
                throw new InvalidDataException("Invalid track selector row.");
        // A second pass is needed because a row may name rows listed after it; each Required,
        // Feeders and Children id must be a known row Id.
        foreach (var row in roster.Rows)
            if (row.Required.Concat(row.Feeders).Concat(row.Children).Any(id => !ids.Contains(id)))
                throw new InvalidDataException("Invalid track selector owner.");
        return roster;
    }
}
