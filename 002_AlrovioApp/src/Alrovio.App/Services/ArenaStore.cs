namespace Alrovio.App.Services;

/// <summary>One arena, as the library shows it: its folder, its name, and what it ships.</summary>
public sealed class ArenaItem
{
    public required string Folder { get; init; }
    public required string Name { get; init; }
    public required ArenaParts Parts { get; init; }

    /// <summary>Its model file, when it has one.</summary>
    public ArenaModelItem ModelItem { get; init; }

    /// <summary>The standard arena its model names.</summary>
    public string StandardModel => StandardArenas.NameOf(Parts.Model);

    /// <summary>The venue its model is from, when it is a game's.</summary>
    public int GameModel => ArenaParts.GameVenue(Parts.Model);

    /// <summary>
    /// Only venues GameArenas knows count. GameKey(12) gives "game:venue 12", which GameVenue maps
    /// to -1.
    /// </summary>
    public bool IsGameModel => GameModel >= 0;

    /// <summary>Whether the model is here to play: a ROM it names, or its own file.</summary>
    public bool HasModel => ModelItem is not null || IsGameModel;

    /// <summary>The venue of its model: the ROM it names, else its model file's.</summary>
    public int Venue => IsGameModel ? GameModel : Model?.Venue ?? -1;

    /// <summary>What its model file says, if it has one.</summary>
    public ArenaModelFacts Model => ModelItem?.Facts;

    /// <summary>Why its model file can't be used, when it can't.</summary>
    public string ModelProblem => ModelItem is not null ? ModelItem.Problem : "It has no model.";

    /// <summary>Its model file's name: empty when it has none to show.</summary>
    public string ModelFile => ModelItem?.Name ?? "";

    public string FolderName => Path.GetFileName(Folder);
    /// <summary>
    /// Empty rather than null, like ModelFile, when there is no model file.
    /// </summary>
    public string ModelPath => ModelItem?.File ?? "";
    public string TexturesPath => ModelItem?.TexturesFolder ?? "";
    /// <summary>
    /// Empty when neither a game key nor the model file names a venue.
    /// </summary>
    public string MadeFrom => Venue < 0 ? "" : GameArenas.Name(Venue);
    /// <summary>
    /// Always inside the arena's folder. Whether the file exists isn't checked here.
    /// </summary>
    public string LightsPath => Path.Combine(Folder, "lights.json");

    /// <summary>Its source.</summary>
    public required string Source { get; init; }

    /// <summary>When it was last saved.</summary>
    public required DateTime Saved { get; init; }

    /// <summary>The game it was converted from, when it says.</summary>
    public string From { get; init; }

    /// <summary>The game's own code, when it says.</summary>
    public string FromId { get; init; }

    /// <summary>Who made the arena.</summary>
    public string Author { get; init; }

    /// <summary>What the arena was made for.</summary>
    public string MadeFor { get; init; }
}
