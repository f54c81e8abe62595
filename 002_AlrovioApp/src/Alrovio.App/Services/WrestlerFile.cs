using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Wrestlers;

namespace Alrovio.App.Services;

/// <summary>
/// A wrestler's wrestler.json: "profile" (names, "based on", "sounds like" or a "voice" of its own), "fight" (the
/// game's fight record, unpacked) and "moveset" (slot number: "game move N NAME", "standard/NAME", a library
/// move's name, or "none"). What a new one starts from, and what the game won't take.
/// </summary>
public static class WrestlerFile
{
    /// <summary>The nine grunt sets, by number - 1.</summary>
    public static readonly string[] Grunts =
        ["Asian Male", "Black Male", "White Male", "Latino Male", "Deep Male", "Young Male", "Old Male", "Black Female", "White Female"];

    /// <summary>The grunt sets' sound banks in the game's files, by number - 1.</summary>
    public static readonly string[] GruntFiles = [.. Enumerable.Range(1, 9).Select(n => $"GRUNT{n}")];

    /// <summary>The special-move sounds, by number (0 none).</summary>
    public static readonly string[] SpecialSounds = ["none", .. Enumerable.Range(1, 6).Select(n => $"SPECIAL{n}")];

    /// <summary>The moveset slots the game plays without asking first: its intros and victories.</summary>
    public static readonly ISet<int> MustHaveMove = new HashSet<int> { 84, 85, 95, 96 };

    private static string Text(JsonNode? o, string key) => o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";

    /// <summary>What the game won't take in it; names are the game's wrestlers' names, which a new one can't have.</summary>
    public static List<string> Problems(JsonObject wrestler, IReadOnlyCollection<string> names)
    {
        var problems = new List<string>();
        var profile = wrestler["profile"] as JsonObject;
        if (profile is null) return ["It has no \"profile\"."];
        foreach (var key in new[] { "name", "full name" })
        {
            var name = Text(profile, key);
            if (name.Length == 0) problems.Add($"Its {key} is empty.");
            else if (name.Length > FightRecord.NameMax) problems.Add($"Its {key} is longer than {FightRecord.NameMax} letters.");
        }
        var own = Text(profile, "name");
        if (own.Length > 0 && names.Contains(own, StringComparer.OrdinalIgnoreCase)
            && !own.Equals(Text(profile, "based on"), StringComparison.OrdinalIgnoreCase))
            problems.Add($"{own} is the name of one of the game's wrestlers: give it another.");
        var sounds = Text(profile, "sounds like");
        if (profile["voice"] is null && sounds.Length > 0 && !names.Contains(sounds, StringComparer.OrdinalIgnoreCase))
            problems.Add($"It sounds like {sounds}, who isn't in the game.");
        var looks = Text(profile, "based on");
        if (looks.Length > 0 && !names.Contains(looks, StringComparer.OrdinalIgnoreCase))
            problems.Add($"It looks like {looks}, who isn't in the game.");
        if (wrestler["fight"] is JsonObject fight)
            problems.AddRange(FightRecord.Problems(fight).Select(p => "Fight: " + p));
        else problems.Add("It has no \"fight\".");
        var moveset = wrestler["moveset"] as JsonObject;
        foreach (var slot in MustHaveMove.Order())
        {
            var entry = moveset?[slot.ToString()];
            var move = (entry is JsonObject o ? Text(o, "move") : entry is JsonValue ? entry.ToString().Trim() : "");
            if (move.Length == 0 || move.Equals("none", StringComparison.OrdinalIgnoreCase))
                problems.Add($"Slot {slot} has no move: the game plays it without asking first.");
        }
        return problems;
    }

    /// <summary>A new wrestler as the game has one of its own: its fight record, its moveset by the game's moves,
    /// based on and sounding like him, named name.</summary>
    public static JsonObject StartFrom(Game game, int record, string name)
    {
        var (full, fight) = game.CharacterRecord(record);
        full = full.Trim();
        var moveset = new JsonObject();
        if (record < game.Movesets.Count)
            for (var slot = 0; slot < game.Movesets[record].Length; slot++)
            {
                var e = game.Movesets[record][slot];
                if (e == 0xFFFF) continue;
                var move = e & 0xFFF;
                moveset[slot.ToString()] = $"game move {move} {(move < game.MoveNames.Count ? game.MoveNames[move].Trim() : "")}".Trim();
            }
        // The game keeps no height or weight: the ones the wrestler editor shows for a profile without them.
        var (feet, inches) = ViewModels.HeightRow.Parse("");
        return new JsonObject
        {
            ["format"] = 1,
            ["profile"] = new JsonObject
            {
                ["name"] = name, ["full name"] = name, ["based on"] = full, ["sounds like"] = full,
                ["height"] = $"{feet}'{inches}\"", ["weight"] = $"{ViewModels.WeightRow.Parse("")}lbs",
            },
            ["fight"] = FightRecord.Unpack(fight),
            ["moveset"] = moveset,
        };
    }
}
