using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.Services;

/// <summary>One wrestler of the tool's roster: up to three attires, each built on a profile, with where it came from.</summary>
public sealed class RosterWrestler
{
    public required string Folder { get; init; }
    public required IReadOnlyList<AttireParts> Attires { get; init; }
    public required string Name { get; init; }
    /// <summary>The name the game shows for him.</summary>
    public string GameName { get; init; } = "";
    public required string Source { get; init; }
    public string? From { get; init; }
    public string? FromId { get; init; }
    public string? Author { get; init; }
    /// <summary>The game's wrestler an imported one was made to stand in for.</summary>
    public string? MadeFor { get; init; }
    public required DateTime Saved { get; init; }
    public string FolderName => Path.GetFileName(Folder);
}

/// <summary>
/// What one attire is made of: the profile it's built on (a profile folder) and its model, render, icon and logo,
/// each a key of the tool's libraries or a <see cref="GamePick"/> key; null where it has none.
/// </summary>
public sealed record AttireParts(string? Profile, string? Model, string? Render, string? Icon, string? Logo)
{
    public static AttireParts Empty { get; } = new(null, null, null, null, null);

    public static AttireParts FromJson(JsonNode? node)
    {
        string? Text(string key) => node?[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
        return new(Text("profile"), Text("model"), Text("render"), Text("icon"), Text("logo"));
    }

    public JsonObject ToJson() => new()
    {
        ["profile"] = Profile, ["model"] = Model, ["render"] = Render, ["icon"] = Icon, ["logo"] = Logo,
    };
}

/// <summary>One of the game's attires, named by the wrestler wearing it and its number: "game:BRIGGS/1". An attire's
/// model or pictures can be the game's own this way.</summary>
public sealed class GamePick
{
    private const string Prefix = "game:";

    public string Wrestler { get; }
    public int Attire { get; }

    private GamePick(string wrestler, int attire) { Wrestler = wrestler; Attire = attire; }

    public string Key => $"{Prefix}{Wrestler}/{Attire}";

    public static bool IsPick(string? key) => Parse(key) is not null;

    public static GamePick? Parse(string? key)
    {
        if (key is null || !key.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var slash = key.LastIndexOf('/');
        return slash > Prefix.Length && int.TryParse(key[(slash + 1)..], out var attire) && attire >= 1
            ? new GamePick(key[Prefix.Length..slash], attire) : null;
    }

    public static GamePick Of(GameAttire attire) => new(attire.Name, attire.Attire);

    /// <summary>A pick as a mod's attire.json gives it: { "game wrestler": "BRIGGS", "attire": 1 }.</summary>
    public static GamePick? FromJson(JsonNode? node)
        => node?["game wrestler"] is JsonValue g && g.TryGetValue<string>(out var name) && name.Length > 0
            ? new GamePick(name, node["attire"] is JsonValue a && a.TryGetValue<int>(out var n) && n >= 1 ? n : 1)
            : null;

    public JsonNode ToJson() => new JsonObject { ["game wrestler"] = Wrestler, ["attire"] = Attire };

    /// <summary>The game's attire it names, or null (also without the game's list).</summary>
    public GameAttire? Find(IReadOnlyList<GameAttire>? attires)
        => attires?.FirstOrDefault(a => a.Name.Equals(Wrestler, StringComparison.OrdinalIgnoreCase) && a.Attire == Attire);

    /// <summary>It in words, as the game's list names it.</summary>
    public string Text(IReadOnlyList<GameAttire>? attires)
        => Find(attires)?.ToString() ?? (Attire == 1 ? Wrestler : $"{Wrestler} · Attire {Attire}");

    /// <summary>It in short: the wrestler, and the attire's number where he has more than one.</summary>
    public string Short(IReadOnlyList<GameAttire>? attires)
        => Find(attires) is { Of: 1 } one ? one.Name : $"{Wrestler} {Attire}";

    public string Words(IReadOnlyList<GameAttire>? attires) => "from " + Text(attires);

    public string Possessive(IReadOnlyList<GameAttire>? attires) => Text(attires) + "'s";

    public override string ToString() => Key;
}

/// <summary>One wrestler profile of the tool: its folder, with wrestler.json and about.json.</summary>
public sealed class WrestlerItem
{
    public required string Folder { get; init; }
    public required string Name { get; init; }
    public required string GameName { get; init; }
    public required string ShortName { get; init; }
    public required string Source { get; init; }
    public required DateTime Saved { get; init; }
    public string? From { get; set; }
    public string? FromId { get; set; }
    public string? Author { get; set; }
    public string FolderName => Path.GetFileName(Folder);
    public string JsonPath => Path.Combine(Folder, "wrestler.json");
}
