using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>
/// The line-up read out of the project's project.json: which wrestler is where, which stage is where, the
/// selection screen's theme, and the menus' music.
/// </summary>
public sealed class ProjectList
{
    // read -----------------------------------------------------------------------

    /// <summary>The path of the project's project.json.</summary>
    public static string FileOf(GameProject project) => Path.Combine(project.Folder, "project.json");

    /// <summary>
    /// A missing or unreadable file, or one that isn't a JSON object, gives an empty list with
    /// every switch off.
    /// </summary>
    public static ProjectList Read(GameProject project)
    {
        var list = new ProjectList();

        JsonObject? root;
        try { root = JsonNode.Parse(File.ReadAllText(FileOf(project)))?.AsObject(); }
        catch { return list; }

        if (root is null) return list;

        // A switch is on when either of its keys is present, even empty, so Save writes the block
        // back.
        list.HasRoster = root.ContainsKey("roster") || root.ContainsKey("new slots");
        list.HasStages = root.ContainsKey("stages") || root.ContainsKey("new places");
        list.HasThemes = root.ContainsKey("themes");

        if (root["roster"] is JsonObject roster)
            foreach (var (slot, place) in roster)
            {
                var places = Places(place);
                // A slot none of whose places can be read is dropped rather than kept empty.
                if (places is { Count: > 0 }) list.Slots.Add((slot, places));
            }
        if (root["new slots"] is JsonArray newSlots)
            foreach (var place in newSlots)
            {
                var places = Places(place);
                if (places is { Count: > 0 }) list.NewSlots.Add(places);
            }
        if (root["stages"] is JsonObject stages)
            foreach (var (place, value) in stages)
            {
                if (Stage(value) is { } stage) list.Stages.Add((place, stage));
            }
        if (root["new places"] is JsonArray newPlaces)
            foreach (var place in newPlaces)
            {
                if (Stage(place) is { } stage) list.NewPlaces.Add(stage);
            }
        if (root["themes"] is JsonObject themes)
        {
            // Theme names are lowercased, and empty strings count as not set.
            list.Menus = Text(themes, "menus");
            list.Videos = Text(themes, "videos");
            list.Music = Text(themes, "music");
        }

        // A missing or non-array order stays null, which lists the game's way.
        list.FighterOrder = Order(root["fighter order"], "new slot");
        list.StageOrder = Order(root["stage order"], "new place");
        if (root["fighter starts"] is JsonArray starts)
            list.FighterStarts = starts.Select(n =>
                n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").ToList();

        return list;
    }

    // write ----------------------------------------------------------------------

    private static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The project.json as it was before a line-up was first written into it.</summary>
    public const string BackupName = "project.before-list.json";

    /// <summary>The most attires a wrestler has.</summary>
    public const int MaxAttires = 3;

    /// <summary>What this project has a line-up for; a switch that's off isn't written and the game's own goes in its place.</summary>
    public bool HasRoster { get; set; }
    public bool HasStages { get; set; }
    /// <summary>Whether project.json has a "themes" block.</summary>
    public bool HasThemes { get; set; }

    public string? Menus { get; set; }
    public string? Videos { get; set; }
    public string? Music { get; set; }

    public List<(string Wrestler, List<SlotPlace> Places)> Slots { get; } = [];
    public List<List<SlotPlace>> NewSlots { get; } = [];
    public List<(string Name, StagePlace Place)> Stages { get; } = [];
    public List<StagePlace> NewPlaces { get; } = [];

    /// <summary>Puts an arena in one of the game's places, in place of what the list had there.</summary>
    public void SetStage(int venue, StagePlace place)
    {
        // Every entry PlaceOf maps to this venue goes first, whatever name it was written under.
        Stages.RemoveAll(s => ArenaMod.PlaceOf(s.Name) == venue);
        Stages.Add((ArenaMod.PlaceName(venue), place));
    }

    /// <summary>The order the project sets its character select's list in, with the new characters' place in it; null lists the game's way.</summary>
    public List<OrderEntry>? FighterOrder { get; set; }
    /// <summary>The project's list of starting characters; null keeps the game's.</summary>
    public List<string>? FighterStarts { get; set; }
    /// <summary>The order the project sets its stage select's list in, with the new stages' place in it; null lists the game's way.</summary>
    public List<OrderEntry>? StageOrder { get; set; }

    /// <summary>Writes the roster/stages/themes blocks back; ones this list has none of are taken out.
    /// The project as it was is kept at <see cref="BackupName"/> the first time one is written.</summary>
    public void Save(GameProject project)
    {
        var path = FileOf(project);
        var raw = File.ReadAllText(path);
        // Unlike Read, a file that isn't an object throws, so it's never overwritten.
        var root = JsonNode.Parse(raw)?.AsObject()
                   ?? throw new InvalidDataException("project.json isn't a JSON object.");

        // the game's own roster/themes are worth the one copy there is - a project keeps no copy anywhere else
        var touched = new[] { "roster", "new slots", "stages", "new places", "themes" }.Any(root.ContainsKey);
        var backup = Path.Combine(project.Folder, BackupName);
        if (!touched && (HasRoster || HasStages || HasThemes) && !File.Exists(backup))
            File.WriteAllText(backup, raw);

        // All eight keys come out first, so a switch that's off or an order that's null leaves
        // nothing behind.
        foreach (var key in new[] { "roster", "new slots", "stages", "new places", "themes",
                                    "fighter order", "fighter starts", "stage order" })
            root.Remove(key);

        if (HasRoster)
        {
            var roster = new JsonObject();
            foreach (var (slot, places) in Slots) roster[slot] = Json(places);
            root["roster"] = roster;
            // Written even when empty, so the next Read finds HasRoster on.
            root["new slots"] = new JsonArray(NewSlots.Select(Json).ToArray());
        }
        if (HasStages)
        {
            var stages = new JsonObject();
            foreach (var (place, stage) in Stages) stages[place] = Json(stage);
            root["stages"] = stages;
            root["new places"] = new JsonArray(NewPlaces.Select(Json).ToArray());
        }
        if (HasThemes)
        {
            var themes = new JsonObject();
            if (!string.IsNullOrEmpty(Menus)) themes["menus"] = Menus;
            if (!string.IsNullOrEmpty(Videos)) themes["videos"] = Videos;
            if (!string.IsNullOrEmpty(Music)) themes["music"] = Music;
            // An empty themes block is still written, so HasThemes survives a round trip.
            root["themes"] = themes;
        }
        if (FighterOrder is not null) root["fighter order"] = Json(FighterOrder, "new slot");
        if (FighterStarts is not null) root["fighter starts"] = new JsonArray(FighterStarts.Select(n => (JsonNode)n).ToArray());
        if (StageOrder is not null) root["stage order"] = Json(StageOrder, "new place");

        // written beside it and moved over, so a failed write leaves the old file as it was
        var temp = path + ".saving";
        File.WriteAllText(temp, root.ToJsonString(Indented));
        File.Move(temp, path, overwrite: true);
    }

    private static List<OrderEntry>? Order(JsonNode? value, string newKey)
    {
        if (value is not JsonArray items) return null;
        var order = new List<OrderEntry>();
        foreach (var node in items)
        {
            // Names must be non-empty strings, and new entries need an int of 1 or more under
            // newKey. Anything else is dropped. For example, ["Ace", {"new slot": 2}] gives
            // Named("Ace"), Added(2).
            if (node is JsonValue named && named.TryGetValue<string>(out var name) && name.Length > 0) order.Add(OrderEntry.Named(name));
            else if (node is JsonObject position && position[newKey] is JsonValue number
                && number.TryGetValue<int>(out var newN) && newN >= 1) order.Add(OrderEntry.Added(newN));
        }
        return order;
    }

    private static JsonArray Json(IEnumerable<OrderEntry> order, string newKey) => new(order.Select(e =>
        e.IsNew ? (JsonNode)new JsonObject { [newKey] = e.New } : e.Name).ToArray());

    private static string? Text(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s.ToLowerInvariant() : null;

    private static List<SlotPlace>? Places(JsonNode? value)
    {
        var list = new List<SlotPlace>();
        if (value is not JsonArray array) return list;
        foreach (var node in array)
        {
            if (node is not JsonObject place) continue;
            // A "game" of 1 or more wins over mod and wrestler in the same object.
            if (place["game"] is JsonValue g && g.TryGetValue<int>(out var gn) && gn >= 1)
            {
                list.Add(SlotPlace.Own(gn));
                continue;
            }
            if (place["mod"] is not JsonValue m || !m.TryGetValue<string>(out var mod) || mod.Length == 0) continue;
            if (place["wrestler"] is not JsonValue w || !w.TryGetValue<string>(out var wrestler) || wrestler.Length == 0) continue;
            // A missing or non-integer attire counts as 1.
            list.Add(SlotPlace.Of(mod, wrestler, place["attire"] is JsonValue a && a.TryGetValue<int>(out var attire) ? attire : 1));
        }
        return list;
    }

    private static StagePlace? Stage(JsonNode? value)
    {
        // Both mod and arena must be non-empty strings, or the stage is skipped.
        if (value is not JsonObject place
            || place["mod"] is not JsonValue m || !m.TryGetValue<string>(out var mod) || mod.Length == 0
            || place["arena"] is not JsonValue a || !a.TryGetValue<string>(out var arena) || arena.Length == 0)
            return null;
        return StagePlace.Of(mod, arena);
    }

    /// <summary>
    /// The inverse of Places: a game place writes only "game", and others write mod, wrestler and
    /// attire.
    /// </summary>
    private static JsonArray Json(IEnumerable<SlotPlace> places) => new(places.Select(p =>
        p.IsGame
            ? (JsonNode)new JsonObject { ["game"] = p.Game }
            : new JsonObject { ["mod"] = p.Mod, ["wrestler"] = p.Wrestler, ["attire"] = p.Attire }).ToArray());

    private static JsonObject Json(StagePlace place) =>
        new() { ["mod"] = place.Mod, ["arena"] = place.Arena };
}
