namespace Alrovio.App.Services;

/// <summary>
/// LengthText formats Seconds through VideoShapes.Clock; the other fields are held as given.
/// </summary>
public sealed record GameSong(int Number, string Key, string Title, string Artist, double Seconds, string StoryFight)
{
    /// <summary>The song's length as clock text.</summary>
    public string LengthText => VideoShapes.Clock(Seconds);
}
