/*
 * Immutable positional records with value equality carry clips with optional fades, mute toggles,
 * labelled slots with destination lists, tick-keyed tempo and meter changes, and a frame rate.
 */
using System.Collections.Generic;

namespace Interchanger.Windows;

internal sealed record SelectorFade(double Start, double End, string Direction);

/// <summary>
/// Fades, PlaybackPriority and OverlapMode default to null and may be omitted; Muted is nullable,
/// so it has an unset state besides true and false.
/// </summary>
internal sealed record SelectorClip(
    double Start,
    double End,
    string Name,
    bool? Muted,
    string Color,
    IReadOnlyList<SelectorFade>? Fades = null,
    int? PlaybackPriority = null,
    string? OverlapMode = null);

internal sealed record SelectorMute(double Time, bool Muted);

internal sealed record SelectorSlot(
    int Index,
    string Label,
    IReadOnlyList<string> Destinations);

internal sealed record SelectorTempo(
    long Tick,
    double Bpm,
    bool Linear,
    double Time);

internal sealed record SelectorMeter(
    long Tick,
    long Bar,
    int Numerator,
    int Denominator);

internal sealed record SelectorFrameRate(
    int Numerator,
    int Denominator,
    bool Drop);
