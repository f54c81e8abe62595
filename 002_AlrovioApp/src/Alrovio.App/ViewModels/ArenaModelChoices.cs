using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;

/// <summary>
/// The arena model picker's groups: the tool's own models, tagged with where a downloaded
/// one came from, and the game's original ones.
/// </summary>
public static class ArenaModelChoices
{
    /// <summary>
    /// now is the key of the current choice. A row whose Value equals it gets "now" on its right.
    /// Custom rows compare their folder name, and original rows their game or standard key.
    /// </summary>
    public static (string Name, IEnumerable<PickChoice> Choices)[] Groups(ToolHome home, string now)
    {
        // the downloaded arena that uses a model, for the tag on its row
        var arenas = ArenaLibrary.List(home);
        // Only downloaded arenas count, and the first match wins. A model used only by arenas
        // without a source gets no tag.
        ArenaItem? Used(ArenaModelItem m) => arenas.FirstOrDefault(
            a => a.From != null && a.Parts.Model == m.FolderName);

        List<ArenaModelItem> custom = ArenaModelLibrary.List(home);
        return new (string, IEnumerable<PickChoice>)[]
        {
            ("CUSTOM", custom.Select(m =>
            {
                var hit = Used(m);
                // A model with no facts still gets a row, but that row is disabled.
                return new PickChoice
                {
                    Name = m.Name, Line = m.Line,
                    Tag = hit is null ? null : DownloadLibrary.Tag(hit.From, hit.Author),
                    Value = m.FolderName, Right = m.FolderName == now ? "now" : "",
                    Disabled = m.Facts is null,
                };
            }).ToList()),
            ("ORIGINAL", GameArenas.PlaceOrder.Select(v => new PickChoice
            {
                Name = GameArenas.Name(v),
                Line = "original model, drawn as the game draws it",
                Value = ArenaParts.GameKey(v),
                Right = ArenaParts.GameKey(v) == now ? "now" : "",
            })
            .Concat(StandardArenas.Names().Select(StandardArenas.Model).OfType<ArenaModelItem>().Select(m =>
                new PickChoice
                {
                    Name = m.Name, Line = m.Line, Value = m.Key,
                    Right = m.Key == now ? "now" : "", Disabled = m.Facts is null,
                })).ToList()),
        };
    }
}
