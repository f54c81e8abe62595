using Alrovio.App.Services;
using Alrovio.Core.Model;
namespace Alrovio.App.ViewModels;

/// <summary>
///     One model for the preview to draw: folder is a model the tool shows, otherwise Attire is a slot's.
/// </summary>
public sealed record PreviewPick(string Model, AttireChoice? Attire)
{
    public static PreviewPick Custom(string folder) => new(folder, null);

    /// <summary>
    /// A game pick carries a null Model. Text, LoadAsync and Groups' "now" test all branch on Model
    /// being null, so a game pick must never get a folder.
    /// </summary>
    public static PreviewPick Game(AttireChoice attire) => new(null!, attire);
}

/// <summary>
///     Two lists, Custom models and the game's, shared by the Preview picker and the 3D view's
///     model selector; Load needs MainViewModel.
/// </summary>
public static class PreviewModelChoices
{
    /// <param name="attires">the project's slot loads, for the game's list</param>
    /// <param name="now">what's drawn now, ticked if it stayed</param>
    /// <param name="basedOnRow">the game's based-on row, said next to that one</param>
    public static (string, IEnumerable<PickChoice>)[] Groups(ToolHome home,
        IReadOnlyList<AttireChoice> attires, PreviewPick now, int? basedOnRow = null)
    {
        var wrestlers = RosterLibrary.List(home);
        // glTF models are still listed but disabled. Others read their format, then the names of
        // wrestlers using that folder, comma-joined.
        var custom = ModelLibrary.List(home).Select(m => new PickChoice
        {
            Name = m.Name,
            Line = m.IsGltf ? "glTF: the tool can't show glTF yet" :
                string.Join(", ", new[] { m.Format }
                    .Concat(RosterLibrary.WrestlersUsing(wrestlers, a => a.Model == m.FolderName))),
            Value = PreviewPick.Custom(m.FolderName),
            Right = now?.Model == m.FolderName ? "now" : "",
            Disabled = m.IsGltf
        }).ToList();
        // A game row ticks "now" only when the current pick has no Model and the same Row, so a
        // custom pick never ticks one.
        var original = attires.Select(a => new PickChoice
        {
            Name = a.ToString(),
            Line = a.Row == basedOnRow ? "the profile's based on" : "",
            Value = PreviewPick.Game(a),
            Right = now?.Model is null && now?.Attire?.Row == a.Row ? "now" : ""
        }).ToList();
        return [("CUSTOM", custom), ("ORIGINAL", original)];
    }

    public static string Text(ToolHome home, PreviewPick? pick)
    {
        // A folder gone from the library still gets text. A null pick or null attire gives "".
        return (pick?.Model is { } folder
                ? ModelLibrary.Find(home, folder)?.Name ?? "a model no longer in the tool"
                : pick?.Attire?.ToString()) ?? "";
    }

    public static ModelItem? Drawable(ToolHome home, string folder)
    {
        // glTF items return null just as missing folders do.
        return ModelLibrary.Find(home, folder) is { IsGltf: false } item ? item : null;
    }

    /// <summary>
    ///     Off the UI thread; null when the pick is gone (the folder unmade, the attire out of the project).
    /// </summary>
    public static async Task<WrsModel?> LoadAsync(MainViewModel main, PreviewPick pick)
    {
        if (pick?.Model is { } folder)
        {
            var item = Drawable(main.Home, folder);
            // Reads the file on the thread pool. A missing or glTF folder returns null without
            // loading.
            return item is null ? null : await Task.Run(() => ModelTurntable.Load(item.File));
        }

        return pick?.Attire is { } attire ? await main.ModelAsync(attire.Chunk) : null;
    }
}
