using Alrovio.Core.MoveFormat;

namespace Alrovio.App.Services;

/// <summary>
/// The values the game's own moves use, by move type: what a move's check compares an edited move's numbers with.
/// </summary>
public sealed class GameRanges
{
    /// <summary>The move.json values compared: their name, where move.json holds them, and the move record's field.</summary>
    public static IEnumerable<(string Key, string[] Path, int Field, bool Signed)> Values { get; } =
    [
        ("hit", ["damage", "hit"], 0, false),
        ("lasting", ["damage", "lasting"], 3, false),
        ("momentum gained", ["momentum", "gained"], 1, false),
        ("momentum of the opponent", ["momentum", "opponent"], 2, true),
        ("points", ["points"], 26, false),
        ("reach", ["reach"], 25, false),
        ("miss costs", ["miss costs"], 19, false),
        ("combo window", ["combo window"], 23, false),
    ];

    private readonly Dictionary<(string Type, string Key), (long Lo, long Hi, string Name)> _ranges = new();

    public GameRanges(Game game, Catalog catalog)
    {
        foreach (var group in catalog.Types.GroupBy(t => t.Value))
        {
            if (!Spec.Types.TryGetValue(group.Key, out var type)) continue;
            var records = group.Select(t => t.Key).Where(r => r < game.Moves.Count).ToList();
            foreach (var (key, _, field, signed) in Values)
            {
                if (!type.Fields.Contains(field) || records.Count == 0) continue;
                var values = records.Select(r => (long)(signed && game.Moves[r][field] >= 32 ? game.Moves[r][field] - 64 : game.Moves[r][field])).ToList();
                _ranges[(group.Key, key)] = (values.Min(), values.Max(), $"{records.Count} of them");
            }
        }
    }

    /// <summary>The lowest and highest the game's moves of a type use for a value, or null when none has it.</summary>
    public (long Lo, long Hi, string Name)? Range(string type, string key)
        => _ranges.TryGetValue((type, key), out var r) ? r : null;
}
