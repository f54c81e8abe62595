using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>One move the game makes, under the name the game gives it.</summary>
public sealed record StandardMove(string Name, string Type, string Folder)
{
    /// <summary>The name a wrestler's file uses for the move: the prefix and the move's name.</summary>
    public string Key => StandardMoves.Prefix + Name;
}

/// <summary>The moves listed in standard/mod.json, in its order.</summary>
public static class StandardMoves
{
    /// <summary>What a move the game makes is called by in a wrestler's file.</summary>
    public const string Prefix = "standard/";

    public static string GameDir
    {
        get => _gameDir;
        // A new game folder drops the cached list so the next All() reads that one.
        set { _gameDir = value; _all = null; }
    }
    private static string _gameDir;

    private static List<StandardMove> _all;

    public static IReadOnlyList<StandardMove> All()
    {
        // An empty or partial list is kept as well, so a failed read is not tried again until
        // GameDir is set.
        if (_all != null) return _all;
        List<StandardMove> list = [];
        try
        {
            string root = GameDir is null ? null : System.IO.Path.Combine(GameDir, "standard");
            string index = root is null ? null : System.IO.Path.Combine(root, "mod.json");
            if (index is not null && System.IO.File.Exists(index)
                && JsonNode.Parse(System.IO.File.ReadAllText(index))?["new"]?["moves"] is JsonArray moves)
            {
                foreach (JsonNode entry in moves)
                    if (entry is JsonValue v && v.TryGetValue<string>(out string folder))
                    {
                        // The full path makes Folder's last part the move's folder name, which
                        // Find compares against.
                        string dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, folder));
                        string record = System.IO.Path.Combine(dir, "move.json");
                        if (System.IO.File.Exists(record)
                            && JsonNode.Parse(System.IO.File.ReadAllText(record)) is JsonObject m)
                        {
                            // A name that is missing, not text or empty falls back to the folder's
                            // own name.
                            string name = m["name"] is JsonValue n && n.TryGetValue<string>(out string text) && text.Length > 0
                                ? text : System.IO.Path.GetFileName(dir);
                            string type = m["type"] is JsonValue t && t.TryGetValue<string>(out string type_) ? type_ : "";
                            list.Add(new StandardMove(name, type, dir));
                        }
                    }
            }
        }
        catch { /* a disc that cannot be read lists only what it could */ }
        return _all = list;
    }

    /// <summary>The move a wrestler's file names, by its name or its folder, with or without the prefix.
    /// Null for a move the game has none of.</summary>
    public static StandardMove Find(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string name = text.Trim();
        // The prefix is taken off once and in any case, so "Standard/Kick" looks for Kick.
        if (name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) name = name[Prefix.Length..];
        // The first move in mod.json order wins where two share a name or folder, and a folder is
        // matched by its last part only.
        return All().FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            || System.IO.Path.GetFileName(m.Folder).Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether a move is given by the name the game gives it.</summary>
    public static bool IsKey(string text) => text != null && text.TrimStart().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The move's own name, trimmed and without the prefix.</summary>
    public static string NameOf(string text) => IsKey(text) ? text.Trim()[Prefix.Length..] : text.Trim();
}
