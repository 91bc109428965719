/*
 * Converts between seconds and a tick timeline of 960000 ticks per beat under a tempo map, and
 * formats times as bars|beats, timecode, feet+frames, samples or minutes:seconds for a
 * SourceTrackSelectorRoster. Tick and Seconds are inverses that each choose the tempo segment by a
 * forward scan, so tempo and meter lists are expected in ascending order. Label, Changes and Ruler
 * are built on these conversions, and Ruler spaces its labels by the pixels-per-second scale it is
 * given.
 */
using System.Globalization;

namespace Interchanger.Windows;

internal static class SelectorTime
{
    internal static string Technical(SourceTrackSelectorRoster roster)
    {
        var fps = roster.FrameRate is { Denominator: > 0 } frame
            ? (frame.Numerator / (double)frame.Denominator).ToString("0.###", CultureInfo.InvariantCulture) + (frame.Drop ? " DF" : "")
            : "—";
        var rate = (roster.SampleRate / 1000d).ToString("0.###", CultureInfo.InvariantCulture);
        return $"FPS  {fps}    SR  {rate} kHz    Bit  {roster.BitDepth?.ToString(CultureInfo.InvariantCulture) ?? "—"}";
    }
    internal static string Duration(double seconds)
    {
        // Rounds the magnitude to whole milliseconds before splitting, so 3725.5 gives
        // 01:02:05.500; hours are not wrapped, and a negative input gets a leading minus sign.
        var total = (long)Math.Round(Math.Abs(seconds) * 1000);
        return $"{(seconds < 0 ? "−" : "")}{total / 3_600_000L:00}:{total / 60_000L % 60L:00}:{total / 1000L % 60L:00}.{total % 1000L:000}";
    }
    internal static double Tick(SourceTrackSelectorRoster roster, double time)
    {
        var t = roster.TempoClock ?? roster.Tempo;
        if (t.Count == 0) return time * 120d / 60d * 960000d;
        var i = 0;
        while (i + 1 < t.Count && t[i + 1].Time <= time) i++;
        var p = t[i];
        var secondsInside = time - p.Time;
        var beats = secondsInside * p.Bpm / 60d;
        // A linear point ramps BPM with beat position towards the next point, slope being BPM
        // change per beat; integrating dBeat/dt = (Bpm + slope·beat)/60 gives the exponential
        // below. At a constant 120 BPM, 1.5 s past a point adds 3 beats, 2,880,000 ticks.
        if (secondsInside > 0 && p.Linear && i + 1 < t.Count)
        {
            var n = t[i + 1];
            var span = (n.Tick - (double)p.Tick) / 960000d;
            var slope = span > 0 ? (n.Bpm - p.Bpm) / span : 0d;
            if (Math.Abs(slope) > 1e-9) beats = p.Bpm / slope * (Math.Exp(slope * secondsInside / 60d) - 1);
        }
        return p.Tick + beats * 960000d;
    }
    internal static double Seconds(SourceTrackSelectorRoster roster, double tick)
    {
        var t = roster.TempoClock ?? roster.Tempo;
        if (t.Count == 0) return tick / 960000d * 60d / 120d;
        var i = 0;
        while (i + 1 < t.Count && t[i + 1].Tick <= tick) i++;
        var p = t[i];
        var beatsInside = (tick - p.Tick) / 960000d;
        var seconds = beatsInside * 60d / p.Bpm;
        if (beatsInside > 0 && p.Linear && i + 1 < t.Count)
        {
            var n = t[i + 1];
            var span = (n.Tick - (double)p.Tick) / 960000d;
            var slope = span > 0 ? (n.Bpm - p.Bpm) / span : 0d;
            if (Math.Abs(slope) > 1e-9) seconds = 60 * Math.Log((p.Bpm + slope * beatsInside) / p.Bpm) / slope;
        }
        return p.Time + seconds;
    }
    internal static string Label(SourceTrackSelectorRoster roster, double time, int mode, bool counter = false)
    {
        if (mode == 0)
        {
            // A whole note is 3,840,000 ticks, so a beat is that divided by the meter denominator.
            // For 4/4 from tick 0 on bar 1, tick 4,320,000 is one bar plus 480,000 ticks: 2|1, or
            // 002|1|480 with counter.
            var tick = Tick(roster, time);
            var meter = roster.Meter.LastOrDefault(m => m.Tick <= tick) ?? roster.Meter.FirstOrDefault() ?? new SelectorMeter(0, 1, 4, 4);
            var ticksPerBeat = 3_840_000d / Math.Max(1, meter.Denominator);
            var ticksPerBar = ticksPerBeat * Math.Max(1, meter.Numerator);
            var inMeasure = tick - meter.Tick;
            var barsInside = Math.Floor(inMeasure / ticksPerBar);
            var insideBar = inMeasure - barsInside * ticksPerBar;
            var beat = Math.Floor(insideBar / ticksPerBeat);
            var bar = meter.Bar + barsInside + roster.BarOffset;
            var tickInBeat = Math.Floor((insideBar - beat * ticksPerBeat) / 1000d + 1e-6);
            return counter ? $"{bar:000}|{beat + 1:0}|{tickInBeat:000}" : $"{bar:0}|{beat + 1:0}";
        }
        if (mode == 2)
        {
            var rate = roster.FrameRate is { Denominator: > 0 } frame ? frame.Numerator / (double)frame.Denominator : 24;
            var fps = Math.Max(1L, (long)Math.Round(rate));
            // StartTimecode is counted in frames at the rounded nominal rate; for drop-frame it
            // becomes a real frame count by removing the labels skipped each minute except every
            // tenth (2 per minute at 30, 4 at 60).
            var start = (long)Math.Round(roster.StartTimecode * fps);
            var dropped = roster.FrameRate?.Drop == true && fps % 30 == 0 ? 2 * fps / 30 : 0;
            if (dropped > 0) { var drift = start / (fps * 60); start -= dropped * (drift - drift / 10); }
            var frameIndex = start + (long)Math.Round(time * rate);
            var negative = frameIndex < 0;
            frameIndex = Math.Abs(frameIndex);
            if (dropped > 0)
            {
                // cycle is the real frame count of ten minutes, 17,982 at 30 DF; skipped labels
                // are added back, so real frame 1800 becomes 1802 and prints 00:01:00;02.
                var cycle = fps * 600 - dropped * 9;
                var inside = frameIndex % cycle;
                frameIndex += dropped * 9 * (frameIndex / cycle) + (inside < dropped ? 0 : dropped * ((inside - dropped) / (fps * 60 - dropped)));
            }
            return $"{(negative ? "−" : "")}{frameIndex / (fps * 3600):00}:{frameIndex / (fps * 60) % 60:00}:{frameIndex / fps % 60:00}{(dropped > 0 ? ";" : ":")}{frameIndex % fps:00}";
        }
        if (mode == 3)
        {
            var rate = roster.FeetFramesRate ?? roster.FrameRate;
            var fps = rate is { Denominator: > 0 } ? rate.Numerator / (double)rate.Denominator : 24.0;
            var frames = (long)Math.Round(Math.Abs(time) * fps, MidpointRounding.AwayFromZero);
            // 16 frames per foot, rounding half away from zero; 2.5 s at 24 fps is 60 frames,
            // shown as 3+12.
            return $"{(time < 0 ? "−" : "")}{frames / 16}+{frames % 16:00}";
        }
        if (mode == 4) return Math.Round(time * roster.SampleRate).ToString("0", CultureInfo.InvariantCulture);
        // Every other mode, including the default 1, prints minutes and seconds with milliseconds,
        // minutes not wrapped into hours.
        var sign = time < 0 ? "−" : "";
        var absolute = Math.Abs(time); var minutes = Math.Floor(absolute / 60); var seconds = absolute - minutes * 60;
        return $"{sign}{minutes:00}:{seconds:00.000}";
    }
    internal static IEnumerable<(double Time, string Name)> Changes(SourceTrackSelectorRoster roster, double start, double end)
    {
        // The SortedSet orders the change times and merges tempo and meter changes at the same
        // second; start is always included so the first entry describes the state already in
        // force.
        var times = new SortedSet<double> { start };
        foreach (var point in roster.Tempo) if (point.Time > start && point.Time <= end) times.Add(point.Time);
        foreach (var meter in roster.Meter) { var time = Seconds(roster, meter.Tick); if (time > start && time <= end) times.Add(time); }
        foreach (var time in times)
        {
            var tick = Tick(roster, time);
            var point = roster.Tempo.LastOrDefault(p => p.Time <= time) ?? roster.Tempo.FirstOrDefault();
            var meter = roster.Meter.LastOrDefault(m => m.Tick <= tick) ?? roster.Meter.FirstOrDefault();
            var bpm = point?.Bpm ?? 120;
            if (point?.Linear == true)
            {
                var next = roster.Tempo.FirstOrDefault(p => p.Tick > point.Tick);
                if (next is not null) bpm += (next.Bpm - point.Bpm) * (tick - point.Tick) / ((double)next.Tick - point.Tick);
            }
            // With the tempo map off, only the first entry is prefixed by the first TempoClock
            // BPM, or 120, marked manual.
            var disabled = roster.TempoMapEnabled == false && time == start
                ? (roster.TempoClock?.FirstOrDefault()?.Bpm ?? 120).ToString("0.00", CultureInfo.InvariantCulture) + " manual · "
                : "";
            yield return (time, $"{disabled}{bpm.ToString("0.00", CultureInfo.InvariantCulture)} BPM{(point?.Linear == true ? " ↗" : "")}{(roster.TempoMapEnabled == false ? " (off)" : "")} · {meter?.Numerator ?? 4}/{meter?.Denominator ?? 4}");
        }
    }
    internal static IEnumerable<(double Time, string Name)> Ruler(SourceTrackSelectorRoster roster, double start, double end, double scale, int? mode = null)
    {
        var rulerMode = mode ?? roster.RulerMode;
        // Nice rounds the seconds covered by 92 pixels up to 1, 2 or 5 times a power of ten; at 50
        // pixels per second that is 1.84, giving a 2 s step.
        var step = Nice(92 / Math.Max(1e-6, scale));
        if (rulerMode == 0)
        {
            var meter = roster.Meter.LastOrDefault(m => m.Tick <= Tick(roster, start)) ?? roster.Meter.FirstOrDefault() ?? new SelectorMeter(0, 1, 4, 4);
            // The value is the length of one bar in seconds at the first tempo point (2 for 4/4 at
            // 120), so barStride counts bars per step: a 5 s step gives 3.
            var barsPerSecond = 4d * meter.Numerator / Math.Max(1, meter.Denominator) * 60 / ((roster.TempoClock ?? roster.Tempo).FirstOrDefault()?.Bpm ?? 120);
            var barStride = Math.Max(1d, Math.Ceiling(step / Math.Max(1e-6, barsPerSecond)));
            var bar = Math.Floor((Tick(roster, start) - meter.Tick) / (4d * meter.Numerator / Math.Max(1, meter.Denominator) * 960000) + meter.Bar);
            bar = Math.Floor(bar / barStride) * barStride;
            var lastLabel = double.NegativeInfinity;
            while (true)
            {
                var current = roster.Meter.LastOrDefault(m => m.Bar <= bar) ?? meter;
                var tick = current.Tick + (bar - current.Bar) * 960000 * 4 * current.Numerator / Math.Max(1, current.Denominator);
                var time = Seconds(roster, tick);
                if (time > end) yield break;
                // A bar is labelled only when inside the range and at least 80 pixels after the
                // previous label.
                if (time >= start && (time - lastLabel) * scale >= 80) { yield return (time, Label(roster, time, 0)); lastLabel = time; }
                // The next candidate is the later of one stride ahead and the first stride
                // multiple at or past the point 80 pixels after the last label, so faster sections
                // skip bars instead of crowding; the 1e-6 keeps the loop moving forward.
                var laterBar = Math.Floor((Tick(roster, Math.Max(time + 1e-6, lastLabel + 80 / Math.Max(1e-6, scale))) - current.Tick) / (3_840_000d * current.Numerator / Math.Max(1, current.Denominator)) + current.Bar);
                bar = Math.Max(bar + barStride, Math.Ceiling(laterBar / barStride) * barStride);
            }
        }
        else
        {
            // Labels fall on multiples of step, the first possibly just before start, up to and
            // including end.
            var stride = Math.Floor(start / step) * step;
            while (stride <= end) { yield return (stride, Label(roster, stride, rulerMode)); stride += step; }
        }
    }
    private static double Nice(double value)
    {
        var power = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(1e-6, value))));
        return new[] { 1, 2, 5, 10 }.First(n => n * power >= value) * power;
    }
}
