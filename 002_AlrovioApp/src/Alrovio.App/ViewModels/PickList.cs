using System.Collections.ObjectModel;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// What one pick does on this page:
/// HasSearch puts a filter box over the list
/// HasAdd puts a + under the list, AddFileType and AddPatterns name the files it takes,
/// AddFiles takes every file the + accepted
/// Previews is on when the page shows what's highlighted before it's picked
/// AddText is the caption next to that +
/// Picked runs when a choice is used, LoadingText covers the list while the page is busy
public partial class ChoicePicker : ObservableObject
{
    // what the list shows right now: each heading followed by its matching choices
    public ObservableCollection<PickChoice> Items { get; } = new();

    // Show's headings, kept apart so a search can rebuild the list without asking the page to show itself again
    List<(string Heading, List<PickChoice> Choices)> _groups = new();

    /// <summary>
    /// CanUse depends on this.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUse))]
    PickChoice _highlight;

    [ObservableProperty] string _search = "";
    [ObservableProperty] string _loadingText = "";

    public bool HasSearch { get; init; } = true;
    public bool HasAdd => AddText is not null;
    public double Height { get; init; } = 440;
    public string AddText { get; init; }
    public string AddFileType { get; init; } = "";
    public string[] AddPatterns { get; init; } = [];
    public Action<IEnumerable<string>> AddFiles { get; init; }
    public Action<PickChoice> Picked { get; init; }
    public Action<PickChoice> Highlighted { get; init; }

    public bool Previews => Highlighted is not null;
    public object Preview { get; set; }
    public bool PreviewsModel => Preview is ModelTurntable;
    public bool PreviewsFlyIn => Preview is FlyInView;

    /// <summary>
    /// False with nothing highlighted.
    /// </summary>
    public bool CanUse => Highlight is { Disabled: false };

    public void HighlightChoice(PickChoice choice)
    {
        // A disabled choice never takes the highlight.
        if (choice.Disabled)
            return;
        // Exactly one IsOn at a time, matched by instance.
        foreach (var c in Items)                         // paint it
            c.IsOn = ReferenceEquals(c, choice);
        Highlight = choice;
        Highlighted?.Invoke(choice);
    }

    public void UseHighlight()
    {
        if (Highlight is { } highlight)
            Choose(highlight);
    }

    // Highlights the choice marked "now" when the list previews, or nothing
    void HighlightNow()
    {
        if (!Previews)
            return;
        // The current setting is the choice whose Right reads "now".
        var preview = Items.FirstOrDefault(c => c.IsChoice && c.Right == "now");
        if (preview is not null)
            HighlightChoice(preview);
        else
            Highlight = null;
    }

    public void Show(params (string Heading, IEnumerable<PickChoice> Choices)[] groups)
    {
        // Copied to lists so each group is enumerated once and Filter can rerun on every query.
        _groups = groups.Select(g => (g.Heading, g.Choices.ToList())).ToList();
        if (Search.Length > 0)
            Search = "";                                  // filters while setting it, so showing a new list clears the old query
        else
            Filter();
        // Runs after filtering, since it searches Items.
        HighlightNow();
    }

    partial void OnSearchChanged(string value) => Filter();

    /// <summary>
    /// Strips case, spaces and punctuation, e.g. "Fly-In 2" becomes "flyin2".
    /// </summary>
    static string Letters(string text) => new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// A heading goes when every one of its own choices does
    void Filter()
    {
        var query = Letters(Search);
        Items.Clear();
        foreach (var (heading, all) in _groups)
        {
            // An empty query keeps everything; separators vanish in Letters, so a query can run
            // across Name, Line and Tag.
            var matched = all.Where(c => query.Length == 0 || Letters(c.Name + " " + c.Line + " " + c.Tag).Contains(query)).ToList();
            if (matched.Count == 0)
                continue;
            // Choices under an empty heading appear with no header above them.
            if (heading.Length > 0)
                Items.Add(new PickChoice { Name = heading, IsHeading = true });    // displays, never activates
            foreach (var c in matched)
                Items.Add(c);
        }
    }

    public void Choose(PickChoice choice)
    {
        // Disabled choices are never passed to Picked.
        if (!choice.Disabled)
            Picked?.Invoke(choice);
    }
}
