// Stand-in engine: reads and writes sessions in REAPER's text form, whatever the file's extension.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Interchanger.Engine;

internal sealed record SessionItem(double Position, double Length, string Name, string? File, bool Midi);

internal sealed class SessionTrack
{
    public required string Id { get; init; }
    public string Name { get; set; } = "";
    public int Depth { get; init; }
    public SessionTrack? Parent { get; init; }
    public List<SessionTrack> Children { get; } = [];
    public List<string> Effects { get; } = [];
    public List<SessionItem> Items { get; } = [];
}

internal sealed partial class ReaperSession
{
    public double Tempo { get; private set; } = 120;
    public int Numerator { get; private set; } = 4;
    public int Denominator { get; private set; } = 4;
    public int SampleRate { get; private set; } = 48000;
    public List<SessionTrack> Tracks { get; } = [];
    public string Directory { get; private init; } = "";

    [GeneratedRegex("\"([^\"]*)\"|(\\S+)")]
    private static partial Regex Token();

    private static List<string> Tokens(string line) =>
        Token().Matches(line).Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).ToList();

    private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    public static ReaperSession Read(string path)
    {
        var lines = File.ReadAllLines(path);
        if (lines.Length == 0 || !lines[0].TrimStart().StartsWith("<REAPER_PROJECT", StringComparison.Ordinal))
            throw new InvalidDataException("The session is not in REAPER's text form.");
        var session = new ReaperSession { Directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)) ?? "" };
        var blocks = new Stack<string>();
        SessionTrack? track = null, parent = null;
        var depth = 0;
        double position = 0, length = 0;
        string itemName = "";
        string? file = null;
        var midi = false;
        foreach (var raw in lines)
        {
            var tokens = Tokens(raw.Trim());
            if (tokens.Count == 0) continue;
            var key = tokens[0];
            if (key.StartsWith('<'))
            {
                var block = key[1..];
                if (block == "TRACK")
                {
                    track = new SessionTrack
                    {
                        Id = tokens.Count > 1 ? tokens[1].Trim('{', '}') : "track-" + (session.Tracks.Count + 1),
                        Depth = depth,
                        Parent = parent
                    };
                    parent?.Children.Add(track);
                    session.Tracks.Add(track);
                }
                else if (block == "ITEM") { position = 0; length = 0; itemName = ""; file = null; midi = false; }
                else if (block == "SOURCE") midi |= tokens.Count > 1 && tokens[1] == "MIDI";
                else if (blocks.TryPeek(out var owner) && owner == "FXCHAIN" && track is not null && tokens.Count > 1)
                    track.Effects.Add(EffectName(tokens[1]));
                blocks.Push(block);
                continue;
            }
            if (key == ">")
            {
                if (!blocks.TryPop(out var closed)) continue;
                if (closed == "ITEM" && track is not null) track.Items.Add(new SessionItem(position, length, itemName, file, midi));
                if (closed == "TRACK") track = null;
                continue;
            }
            var current = blocks.TryPeek(out var top) ? top : "";
            switch (current, key)
            {
                case ("REAPER_PROJECT", "TEMPO") when tokens.Count >= 4:
                    session.Tempo = Number(tokens[1]);
                    session.Numerator = (int)Number(tokens[2]);
                    session.Denominator = (int)Number(tokens[3]);
                    break;
                case ("REAPER_PROJECT", "SAMPLERATE") when tokens.Count >= 2:
                    session.SampleRate = (int)Number(tokens[1]);
                    break;
                case ("TRACK", "NAME") when track is not null:
                    track.Name = tokens.Count > 1 ? tokens[1] : "";
                    break;
                case ("TRACK", "ISBUS") when track is not null && tokens.Count >= 3:
                    var change = (int)Number(tokens[2]);
                    if (tokens[1] == "1") { parent = track; depth++; }
                    else if (tokens[1] == "2")
                        for (var step = change; step < 0 && parent is not null; step++) { parent = parent.Parent; depth--; }
                    break;
                case ("ITEM", "POSITION"): position = Number(tokens[1]); break;
                case ("ITEM", "LENGTH"): length = Number(tokens[1]); break;
                case ("ITEM", "NAME"): itemName = tokens.Count > 1 ? tokens[1] : ""; break;
                case ("SOURCE", "FILE") when tokens.Count > 1: file = tokens[1]; break;
            }
        }
        return session;
    }

    // "VST3: ReaEQ (Cockos)" → "ReaEQ"
    private static string EffectName(string label)
    {
        var name = label.Contains(": ") ? label[(label.IndexOf(": ", StringComparison.Ordinal) + 2)..] : label;
        var maker = name.LastIndexOf(" (", StringComparison.Ordinal);
        return (maker > 0 ? name[..maker] : name).Trim();
    }

    public string Resolve(string file) => System.IO.Path.GetFullPath(System.IO.Path.Combine(Directory, file));

    /// <summary>Writes the given tracks, nested under their written ancestors, in REAPER's text form.</summary>
    public void Write(string path, IReadOnlyList<SessionTrack> tracks, Func<SessionItem, string?> file)
    {
        var included = tracks.ToHashSet();
        int Depth(SessionTrack track)
        {
            var count = 0;
            for (var ancestor = track.Parent; ancestor is not null; ancestor = ancestor.Parent)
                if (included.Contains(ancestor)) count++;
            return count;
        }
        var text = new StringBuilder();
        text.AppendLine("<REAPER_PROJECT 0.1 \"Interchanger stand-in\"");
        text.AppendLine(FormattableString.Invariant($"  TEMPO {Tempo} {Numerator} {Denominator}"));
        text.AppendLine(FormattableString.Invariant($"  SAMPLERATE {SampleRate} 0 0"));
        for (var index = 0; index < tracks.Count; index++)
        {
            var track = tracks[index];
            var depth = Depth(track);
            var next = index + 1 < tracks.Count ? Depth(tracks[index + 1]) : 0;
            text.AppendLine($"  <TRACK {{{track.Id}}}");
            text.AppendLine($"    NAME \"{track.Name}\"");
            text.AppendLine(next > depth ? "    ISBUS 1 1" : next < depth ? $"    ISBUS 2 {next - depth}" : "    ISBUS 0 0");
            if (track.Effects.Count > 0)
            {
                text.AppendLine("    <FXCHAIN");
                foreach (var effect in track.Effects) text.AppendLine($"      <VST \"VST3: {effect}\"").AppendLine("      >");
                text.AppendLine("    >");
            }
            foreach (var item in track.Items)
            {
                text.AppendLine("    <ITEM");
                text.AppendLine(FormattableString.Invariant($"      POSITION {item.Position}"));
                text.AppendLine(FormattableString.Invariant($"      LENGTH {item.Length}"));
                text.AppendLine($"      NAME \"{item.Name}\"");
                text.AppendLine(item.Midi ? "      <SOURCE MIDI" : "      <SOURCE WAVE");
                if (!item.Midi && file(item) is { } reference) text.AppendLine($"        FILE \"{reference}\"");
                text.AppendLine("      >").AppendLine("    >");
            }
            text.AppendLine("  >");
        }
        text.AppendLine(">");
        File.WriteAllText(path, text.ToString());
    }
}
