namespace Alrovio.App.Services;

/// <summary>
/// The songs a music theme can replace: the game's eighteen, by the number the game plays them by, then the
/// two the recomp adds. StoryFight is the story fight that always plays it.
/// </summary>
public static class MusicCatalogue
{
    public static IReadOnlyList<GameSong> Songs { get; } =
    [
        new(0, "anything", "Anything", "Jay-Z", 203, ""),
        new(1, "bring-the-pain", "Bring The Pain", "Method Man", 192, ""),
        new(2, "da-rockwilder", "Da Rockwilder", "Method Man & Redman", 137, ""),
        new(3, "dont-stop", "Don't Stop", "Redman", 215, ""),
        new(4, "down-bottom", "Down Bottom", "Drag-On", 226, ""),
        new(5, "fight-music", "Fight Music", "D12", 222, ""),
        new(6, "get-it-started", "Get It Started", "Scarface", 198, ""),
        new(7, "heads-up", "Heads Up", "Keith Murray", 183, ""),
        new(8, "i-got-it", "I Got It", "Ludacris", 207, ""),
        new(9, "in-the-ring", "In The Ring", "Ghostface Killah", 190, ""),
        new(10, "left-right", "Left Right", "DMX", 186, ""),
        new(11, "make-noise", "Make Noise", "Capone-N-Noreaga", 201, ""),
        new(12, "do-sumptin", "Do Sumptin", "Redman", 232, "FIGHT 30"),
        new(13, "party-up", "Party Up", "DMX", 268, ""),
        new(14, "round-one", "Round One", "Ludacris", 188, ""),
        new(15, "stand-up", "Stand Up", "Ludacris", 212, ""),
        new(16, "the-hate", "The Hate", "Keith Murray", 196, ""),
        new(17, "the-main-event", "The Main Event", "Method Man", 209, "FIGHT 31"),
        new(18, "its-my-turn-fight", "It's My Turn (Fight)", "Ghostface Killah", 145, ""),
        new(19, "kross-ova-zan", "Kross Ova (ZAN)", "Method Man & Redman", 174, ""),
    ];

    /// <summary>The game's own eighteen, without the recomp's two.</summary>
    public static IReadOnlyList<GameSong> GameSongs { get; } = Songs.Take(18).ToList();

    public static GameSong? Find(string key) => Songs.FirstOrDefault(s => s.Key == key);
}
