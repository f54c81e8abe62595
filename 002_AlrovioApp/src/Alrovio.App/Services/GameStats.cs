using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.Services;

/// <summary>
/// What the shipped game actually does with every move, read off its own
/// <c>.bin</c>s. A move's stats live under two keys at once: the name the
/// in-game Move Viewer displays (its <c>kind</c>, when the move is named) and
/// its numeric <c>type</c> id -- so a move is found either way.
/// </summary>
public sealed class GameStats
{
    /// <summary>
    /// Everything one move does, every number in it <i>observed</i> across
    /// the game's records.
    /// </summary>
    /// <remarks>
    /// Only the distinct values ever seen are reported, each with how many
    /// moves showed it -- never dressed up as the one number.
    /// </remarks>
    public sealed class Kind
    {
        /// <summary>How many moves this kind stands for.</summary>
        public int Moves;

        /// <summary>Every <c>damage</c> pair the move was ever seen with -- <c>hit / lasting</c>.</summary>
        public readonly Dictionary<string, int> Pairs = [];

        /// <summary>Every <c>momentum</c> triplet ever seen -- <c>gained / opponent / points</c>.</summary>
        public readonly Dictionary<string, int> Triplets = [];

        /// <summary>The switch bits ever seen lit, and for how many moves.</summary>
        public readonly Dictionary<string, int> SwitchOn = [];

        /// <summary>Every reach / miss-cost / combo-window value ever seen.</summary>
        public readonly Dictionary<string, int> Values = [];
    }

    private readonly Dictionary<string, Kind> _kinds = [];

    /// <summary>Decodes every move the tables hold.</summary>
    public GameStats(Game game, Catalog cat)
    {
        foreach (int t in cat.Types.Keys)
        {
            JsonObject j;
            // A move that fails to decode is skipped, so one broken record does not stop the rest
            // being read.
            try { j = MoveExport.MoveJsonOf(game, cat, t); }
            catch { continue; }
            string key = KeyOf(j);
            Add(key, j);
            // A move with no kind gets its type id as its key, so it is added only once. A named
            // move is also counted under its bare type id, so that entry pools every named move
            // sharing that id.
            if (key != Str(j["type"])) Add(Str(j["type"]), j);
        }
    }

    /// <summary>
    /// Returns string values as they are and anything else as JSON text (a number 12 gives "12"),
    /// or "" when absent.
    /// </summary>
    private static string Str(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?.ToJsonString() ?? "";

    /// <summary>
    /// Missing or non-integer values become "?" and are still counted, not dropped.
    /// </summary>
    private static string Num(JsonNode? n) => PyJson.TryInt(n, out var v) ? $"{v}" : "?";

    /// <summary>Its type id followed by its displayed name (<c>kind</c>) where it has one, its type id otherwise.</summary>
    public static string KeyOf(JsonObject move)
        => move["kind"] is JsonValue v && v.TryGetValue<string>(out var kind) ? Str(move["type"]) + ": " + kind : Str(move["type"]);

    private void Add(string key, JsonObject j)
    {
        if (!_kinds.TryGetValue(key, out var ki)) _kinds[key] = ki = new();
        ki.Moves++;

        // Happy-bonus moves are deliberately NOT subtracted from the damage:
        // the pairs recorded are the face numbers the player sees.
        if (j["damage"] is JsonObject dmg)
            Count(ki.Pairs, $"{Num(dmg["hit"])} / {Num(dmg["lasting"])}");
        if (j["momentum"] is JsonObject mo)
            Count(ki.Triplets, $"{Num(mo["gained"])} / {Num(mo["opponent"])} / {(j.ContainsKey("points") ? Num(j["points"]) : "0")}");

        if (j["switches"] is JsonObject sw)
            foreach (var (bit, val) in sw)
                if (val is JsonValue v && v.TryGetValue<bool>(out var on) && on)
                    Count(ki.SwitchOn, bit);

        if (j["reversal"] is JsonObject rev)
        {
            // The reversal flag is counted with the switch bits so it shows beside them.
            if (rev["can be reversed"] is JsonValue rv && rv.TryGetValue<bool>(out var yes) && yes) Count(ki.SwitchOn, "can be reversed");
            if (rev.ContainsKey("set")) Count(ki.Values, "set=" + Num(rev["set"]));
        }
        foreach (var k in new[] { "reach", "miss costs", "combo window" })
            if (j.ContainsKey(k)) Count(ki.Values, $"{k}={Num(j[k])}");
    }

    private static void Count(Dictionary<string, int> d, string key) => d[key] = d.GetValueOrDefault(key) + 1;

    /// <summary>Its stats by its name (<c>kind</c>), falling back to its <c>type</c> id.</summary>
    public Kind? For(JsonObject move)
        => _kinds.GetValueOrDefault(KeyOf(move)) ?? _kinds.GetValueOrDefault(Str(move["type"]));

    /// <summary>Every distinct value the game's records ever show for <paramref name="key"/> of this move, most often first.</summary>
    public IReadOnlyList<(long Value, int Moves)> ValuesOf(JsonObject move, string key)
    {
        if (For(move) is null) return [];
        // The "=" in the prefix keeps "set" from matching some longer key. A value that does not
        // parse, such as "?", is reported as 0.
        return [.. For(move)!.Values
            .Where(kv => kv.Key.StartsWith(key + "=", StringComparison.Ordinal))
            .Select(kv => (Value: long.TryParse(kv.Key[(key.Length + 1)..], out var v) ? v : 0L, Moves: kv.Value))
            .OrderByDescending(x => x.Moves)];
    }
}
