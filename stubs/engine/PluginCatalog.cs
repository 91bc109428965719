// Stand-in engine: the plug-in library from the catalog file it ships, and the user's
// plug-in preferences kept in a state file (INTERCHANGER_ENGINE_STATE, else the local app data).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Interchanger.Engine;

internal static class PluginCatalog
{
    private static readonly Dictionary<string, string> DawNames = new()
    {
        ["ptx"] = "Pro Tools", ["rpp"] = "REAPER", ["cpr"] = "Cubase", ["npr"] = "Nuendo"
    };

    private static readonly JsonObject Catalog =
        JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "plugin-catalog.json")))!.AsObject();

    private static string StatePath =>
        Environment.GetEnvironmentVariable("INTERCHANGER_ENGINE_STATE") is { Length: > 0 } path ? path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Interchanger", "engine-plugin-preferences.json");

    private static JsonObject State() =>
        File.Exists(StatePath) ? JsonNode.Parse(File.ReadAllText(StatePath))!.AsObject()
            : new JsonObject { ["disabledGroups"] = new JsonArray(), ["directions"] = new JsonObject() };

    private static IEnumerable<JsonObject> Items(string key) => Catalog[key]!.AsArray().Select(node => node!.AsObject());

    private static JsonObject? Plugin(string name) => Items("plugins").FirstOrDefault(plugin => (string)plugin["name"]! == name);

    private static string[] Daws(JsonObject plugin) => plugin["daws"]!.AsArray().Select(daw => (string)daw!).ToArray();

    private static bool GroupEnabled(JsonObject state, string groupID) =>
        !state["disabledGroups"]!.AsArray().Any(id => (string)id! == groupID);

    private static JsonObject Level(int level, string reason) => new() { ["level"] = level, ["reason"] = reason };

    public static JsonObject Library(ReaperSession? session, string target)
    {
        var state = State();
        var details = new JsonObject
        {
            ["included"] = new JsonArray(Items("plugins").Select(plugin => (JsonNode)Row(plugin, state)).ToArray()),
            ["mappings"] = new JsonArray(Items("mappings").Select(mapping => (JsonNode)MappingRow(mapping, state)).ToArray())
        };
        if (session is not null) details["session"] = new JsonArray(SessionRows(session.Tracks, target).ToArray<JsonNode>());
        return details;
    }

    public static JsonObject SetPreference(string id, bool enabled, string groupID, string? directionID)
    {
        var state = State();
        var disabled = state["disabledGroups"]!.AsArray();
        foreach (var node in disabled.Where(node => (string)node! == groupID).ToArray()) disabled.Remove(node);
        if (!enabled) disabled.Add(groupID);
        var directions = state["directions"]!.AsObject();
        if (directionID is not null)
        {
            if ((string?)directions[id] == directionID) directions.Remove(id);
            else directions[id] = directionID;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, state.ToJsonString());
        return Library(null, "");
    }

    /// <summary>One row per plug-in the tracks use, with its use count and whether it needs attention for the target.</summary>
    public static List<JsonObject> SessionRows(IEnumerable<SessionTrack> tracks, string target)
    {
        var state = State();
        var rows = new List<JsonObject>();
        foreach (var use in tracks.SelectMany(track => track.Effects).GroupBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            var plugin = Plugin(use.Key);
            JsonObject row;
            if (plugin is null)
            {
                row = new JsonObject
                {
                    ["id"] = "unknown:" + use.Key, ["name"] = use.Key, ["manufacturer"] = "", ["group"] = "Not known yet",
                    ["groupName"] = "Not known yet", ["needsAttention"] = true, ["directions"] = new JsonArray(),
                    ["conversionNote"] = "Interchanger doesn't know this plug-in yet. It is left out of the converted session.",
                    ["statusSentence"] = "Add it to a future version of Interchanger."
                };
            }
            else
            {
                row = Row(plugin, state);
                var converts = Daws(plugin).Contains(target) || Mappings(plugin).Any(mapping =>
                    GroupEnabled(state, (string)mapping["groupID"]!) && Directions(mapping, state)
                        .Any(direction => (bool)direction!["active"]! && ((string)direction["name"]!).EndsWith(DawNames.GetValueOrDefault(target, "?"), StringComparison.Ordinal)));
                row["needsAttention"] = !converts;
                if (!converts) row["conversionNote"] = $"No active mapping converts {use.Key} to {DawNames.GetValueOrDefault(target, target)}.";
            }
            row["count"] = use.Count();
            rows.Add(row);
        }
        return rows;
    }

    public static string Summary(IReadOnlyCollection<JsonObject> rows) =>
        $"{rows.Count} plug-ins · {rows.Count(row => (bool)row["needsAttention"]!)} need attention";

    private static IEnumerable<JsonObject> Mappings(JsonObject plugin) => Items("mappings")
        .Where(mapping => (string)mapping["from"]! == (string)plugin["name"]! || (string)mapping["to"]! == (string)plugin["name"]!);

    private static string DawLabel(JsonObject plugin) => string.Join(" / ", Daws(plugin).Select(daw => DawNames[daw]));

    private static JsonArray Directions(JsonObject mapping, JsonObject state)
    {
        var from = Plugin((string)mapping["from"]!)!;
        var to = Plugin((string)mapping["to"]!)!;
        var chosen = (string?)state["directions"]![(string)mapping["id"]!];
        JsonObject Direction(string id, JsonObject source, JsonObject target) => new()
        {
            ["directionID"] = id, ["name"] = $"{DawLabel(source)} → {DawLabel(target)}", ["active"] = chosen is null || chosen == id,
            ["canChoose"] = true, ["formats"] = (string)target["formats"]!, ["loads"] = 3, ["settings"] = 3,
            ["automation"] = (bool)mapping["automation"]! ? 3 : 1
        };
        return new JsonArray(Direction("forward", from, to), Direction("reverse", to, from));
    }

    private static JsonObject Row(JsonObject plugin, JsonObject state)
    {
        var groupID = (string)plugin["groupID"]!;
        var enabled = GroupEnabled(state, groupID);
        var mappings = Mappings(plugin).ToArray();
        var vst3 = ((string)plugin["formats"]!).Contains("VST3") && !Daws(plugin).Contains("ptx");
        var row = new JsonObject
        {
            ["id"] = (string)plugin["name"]!, ["name"] = (string)plugin["name"]!, ["manufacturer"] = (string)plugin["manufacturer"]!,
            ["formats"] = (string)plugin["formats"]!, ["channels"] = (string)plugin["channels"]!, ["controls"] = (string)plugin["controls"]!,
            ["group"] = (string)Catalog["groups"]![groupID]!, ["groupName"] = (string)Catalog["groups"]![groupID]!, ["groupID"] = groupID,
            ["enabled"] = enabled, ["groupEnabled"] = enabled, ["groupUsable"] = true, ["toggleable"] = true,
            ["needsAttention"] = false, ["sidechain"] = (bool?)plugin["sidechain"] == true, ["multiMono"] = false,
            ["pairIDs"] = new JsonArray(mappings.Select(mapping => (JsonNode)JsonValue.Create((string)mapping["id"]!)!).ToArray()),
            ["default"] = Level(3, "Loads with its default settings"),
            ["settings"] = Level(enabled ? 3 : 0, enabled ? "Settings convert" : "Conversion is off for this group"),
            ["automation"] = Level(enabled && mappings.Any(mapping => (bool)mapping["automation"]!) ? 3 : 1, "Automation of mapped controls"),
            ["directions"] = new JsonArray(mappings.SelectMany(mapping => Directions(mapping, state)).Select(node => node!.DeepClone()).ToArray()),
            ["statusSentence"] = enabled ? "Converts through " + mappings.Length + " mappings." : "Conversion is off for this group.",
            ["note"] = ""
        };
        if (vst3) row["sameVST3"] = Level(3, "The same VST3 plug-in transfers between REAPER and Cubase / Nuendo");
        return row;
    }

    private static JsonObject MappingRow(JsonObject mapping, JsonObject state)
    {
        var groupID = (string)mapping["groupID"]!;
        var enabled = GroupEnabled(state, groupID);
        var from = Plugin((string)mapping["from"]!)!;
        var to = Plugin((string)mapping["to"]!)!;
        return new JsonObject
        {
            ["id"] = (string)mapping["id"]!, ["groupID"] = groupID, ["groupName"] = (string)from["name"]!, ["name"] = (string)to["name"]!,
            ["pluginKey"] = (string)from["name"]!, ["manufacturer"] = (string)from["manufacturer"]!,
            ["formats"] = $"{from["formats"]} → {to["formats"]}", ["daws"] = $"{DawLabel(from)} → {DawLabel(to)}",
            ["controls"] = (string)from["controls"]!, ["mappedControls"] = (string)mapping["mappedControls"]!, ["origin"] = "Interchanger",
            ["settingsMark"] = true, ["automationMark"] = (bool)mapping["automation"]!,
            ["enabled"] = enabled, ["groupEnabled"] = enabled, ["groupUsable"] = true, ["toggleable"] = true,
            ["directions"] = Directions(mapping, state)
        };
    }
}
