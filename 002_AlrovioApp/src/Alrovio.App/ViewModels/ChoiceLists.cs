using Alrovio.App.Services;

/// The choices every pick list offers, written once so a list reads the same wherever it's opened and is built the same place every time
namespace Alrovio.App.ViewModels;

/// The character choices every list that asks for a character offers
public static class ProfileChoices
{
    public const string CustomHeading = "CUSTOM";
    public const string GameHeading = "ORIGINAL";

    /// The saved profiles, with the one in use marked "now"
    public static List<PickChoice> Yours(ToolHome home, string current = null)
    {
        var authors = DownloadLibrary.Authors(home);              // once for the list, not once a profile
        return WrestlerLibrary.List(home).Select(p =>
        {
            var from = p.From;
            // The profile's own author wins. Otherwise the author is looked up by FromId in the
            // list read once above; a missing id, or one not in that list, leaves it null.
            var author = p.Author ??
                         (p.FromId is { } id ? authors.GetValueOrDefault(id) : null);
            // A profile with a From gets no line. Only the profile whose FolderName equals current
            // is marked "now".
            var choice = new PickChoice {Name = p.Name,
                                         Line = p.From is not null ? "" : p.Source,
                                         Value = p,
                                         Right = p.FolderName == current ? "now" : "",
                                         Tag = DownloadLibrary.Tag(from, author)};
            return choice;
        }).ToList();
    }

    /// The game's own characters, to start a profile from
    public static List<PickChoice> Game(MainViewModel main) =>
        main.Wrestlers.StartChoices.Select(c => new PickChoice { Name = c.Name, Line = c.Label, Value = c }).ToList();

    /// The profile a choice stands for; one from the game is made first
    public static async Task<WrestlerItem> ProfileFor(MainViewModel main, PickChoice choice)
    {
        if (choice.Value is WrestlerItem item)
            return item;
        if (choice.Value is StartChoice start)
        {
            // The game is loaded first, and the profile is created from it off the UI thread.
            var (game, _, _) = await main.LoadGameAsync();
            var profile = await Task.Run(() => WrestlerLibrary.CreateFromGame(main.Home, game, start.Record, start.Name, $"Started from {start.Name}, attire {start.Attire}"));
            main.Wrestlers.Reload();                          // so it's in the picker too
            return profile;
        }
        // Any other value, including no value at all, stands for no profile.
        return null;
    }
}
