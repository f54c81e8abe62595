/*
 * Runs the Menus page. Reload reads every theme into a master list, starts loading card pictures
 * in the background, and calls Filter. Filter rebuilds the visible lists from the search words and
 * picks a row again by folder. Each change of Selected moves the list mark, rebuilds the used-by
 * panel and loads the preview. The Creating, Deleting, Duplicating and Renaming flags and
 * DialogName drive the dialogs, and every confirmed change ends with Reload given the affected
 * folder, so the result comes up selected.
 */
using System.Collections.ObjectModel;
using Alrovio.Core;
using Avalonia.Media.Imaging;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// The Menus page: a list of menu themes with a few facts, a preview of the selected one,
/// and the actions ending where projects do: Add to a project, Export, Open folder.
public partial class MenusViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the linked home, the project link, the page index, the status message and the
    /// actions of the other pages.
    /// </summary>
    private readonly MainViewModel _main;
    public ObservableCollection<MenuThemeRow> Rows { get; } = new();
    public ObservableCollection<MenuThemeRow> Yours { get; } = new();
    /// <summary>
    /// Every theme from the last Reload; Rows and Yours are filtered views that Filter rebuilds
    /// from it.
    /// </summary>
    private List<MenuThemeRow> _all = new();
    [ObservableProperty] private string _search = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelected), nameof(HasProblem), nameof(ProblemText)),
     NotifyCanExecuteChangedFor(nameof(OpenCommand), nameof(OpenFolderCommand), nameof(AskDeleteCommand),
         nameof(AskDuplicateCommand), nameof(AskRenameCommand), nameof(AddToProjectCommand), nameof(ExportCommand))]
    private MenuThemeRow? _selected;
    [ObservableProperty] private MenuThemeRow? _pickYours;     // the list that mirrors Selected
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPreview))] private Bitmap? _preview;
    public UsedByList UsedBy { get; } = new();

    public MenusViewModel(MainViewModel main) => _main = main;

    /// Reads the menu themes all over again (after a change of the linked home, or one made).
    public void Reload(string? pick = null)
    {
        // Rows are new objects on every Reload, so the selection is carried over by folder rather
        // than by reference.
        _all = MenuThemeLibrary.List(_main.Home).Select(t => new MenuThemeRow {Item = t}).ToList();
        // Not awaited: Filter runs at once, and the pictures fill in afterwards.
        _ = FillThumbsAsync(_all);    // each card's picture appears as it is read, the list first
        // An explicit pick wins over the current selection; for example, Reload(made.Folder) after
        // a create selects the new theme.
        Filter(pick ?? Selected?.Item.Folder);
    }

    partial void OnSearchChanged(string value) => Filter(Selected?.Item.Folder);

    private void Filter(string? keep)
    {
        // An empty search gives no words, and All over no words is true, so every theme passes.
        string[] words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Rows.Clear();
        // A theme stays only if each word occurs, ignoring case, in its name, start, source or
        // author joined by spaces; "red menus" keeps "RED MENUS" but drops a theme where neither
        // field holds "menus".
        foreach (MenuThemeRow t in _all)
            if (words.All(w => (t.Name + " " + t.Item.StartedFrom + " " + t.Item.From
                + " " + t.Item.Author).Contains(w, StringComparison.OrdinalIgnoreCase)))
                Rows.Add(t);
        Yours.Clear();
        foreach (MenuThemeRow t in Rows) Yours.Add(t);
        // Clearing first makes OnSelectedChanged run even when the same row is chosen again, so
        // the list mark, used-by panel and preview refresh after the lists were cleared.
        Selected = null;
        // If the kept folder was filtered out, the first visible row is taken; with no rows, the
        // selection stays null.
        Selected = Rows.FirstOrDefault(r => r.Item.Folder == keep) ?? Yours.FirstOrDefault();
        // These are computed properties, so their change must be raised by hand after the lists
        // change.
        foreach (string p in new[] {nameof(HasAny), nameof(HasYours), nameof(YoursHeading)})
            OnPropertyChanged(p);
    }

    public bool HasAny => _all.Count > 0;
    public bool HasYours => Yours.Count > 0;
    public string YoursHeading => $"CUSTOM · {Yours.Count}";
    /// <summary>
    /// The null check keeps a list that clears its own selection from clearing Selected; setting
    /// the same row back does not raise a change, so the two properties don't loop.
    /// </summary>
    partial void OnPickYoursChanged(MenuThemeRow? value) { if (value is not null) Selected = value; }   // the list click picks

    public bool HasSelected => Selected is not null;
    public bool HasProblem => !string.IsNullOrEmpty(Selected?.Item?.Problem);
    public string ProblemText => Selected?.Item.Problem ?? "";
    /// Gives each card its main-menu picture, one after another; a card that fails stays without one.
    private async Task FillThumbsAsync(IReadOnlyList<MenuThemeRow> rows)
    {
        // Cards are read one at a time, and the try wraps each card, so one failure doesn't stop
        // the rest.
        foreach (MenuThemeRow r in rows) try
        {
            MenuThemeRow card = r;
            // Writes to the row objects of the list passed in, so a later Reload starts its own
            // pass on its new rows.
            card.Thumb = await _main.PrepareMenuTheme(r.Item, false).TileAsync("main-menu");
        }
        catch { /* a card without its picture */ }
    }
    partial void OnSelectedChanged(MenuThemeRow? value)
    {
        PickYours = value;      // the running list marks the same row
        // The used-by panel is filled at once; the preview follows asynchronously.
        ShowPlaces();
        ShowPreview(value);
    }

    /// The selected menu theme's main-menu picture.
    public bool HasPreview => Preview != null;

    /// <summary>
    /// Async void, so every failure is caught inside; nothing waits on it.
    /// </summary>
    private async void ShowPreview(MenuThemeRow? row)
    {
        // Cleared first so the previous theme's picture isn't shown while the new one loads.
        Preview = null;
        if (row is null) return;
        try
        {
            Bitmap? p = await _main.PrepareMenuTheme(row.Item, false).TileAsync("main-menu");
            // Selected may have changed during the await; a late picture for an older row is
            // dropped.
            if (ReferenceEquals(Selected, row)) Preview = p;   // only the card still on screen is shown
        }
        catch { /* the preview stays empty */ }
    }

    /// What this menu theme is in: the projects using it (else a message that there are none).
    public void ShowPlaces()
    {
        UsedBy.Clear();
        // Without a selection or a project link the panel stays cleared.
        if (Selected is not { } r || _main.Link == null) return;
        var lines = MenuThemeLibrary.Lines(_main.Link, MenuThemeLibrary.IdOf(r.Item));
        // The heading counts the projects, e.g. 1 gives "In 1 project" and 3 gives "In 3
        // projects".
        UsedBy.Show(new UsedByGroup
        {
            What = "project", Names = lines,
            Heading = $"In {lines.Count} project{(lines.Count == 1 ? "" : "s")}",
            EmptyHeading = "Not in any project"
        });
    }

    /// <summary>
    /// The Open button is enabled from HasSelected, refreshed by the NotifyCanExecuteChangedFor on
    /// _selected.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Open() { if (Selected is not null) _main.OpenMenuTheme(Selected.Item); }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void OpenFolder() { if (Selected is not null) MainViewModel.OpenFolder(Selected.Item.Folder); }

    // ---- deleting, creating, duplicating, renaming ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle))] private bool _deleting;
    /// <summary>
    /// Creating is not part of DialogOpen, so the create dialog is shown apart from the others.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameProblem), nameof(HasNameProblem), nameof(CanName),
        nameof(CanCreate))] private bool _creating;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle), nameof(Naming),
        nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))] private bool _duplicating;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle), nameof(Naming),
        nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))] private bool _renaming;
    public bool DialogOpen => Deleting || Duplicating || Renaming;
    public bool Naming => Duplicating || Renaming;
    public string DialogTitle => Deleting ? $"Delete the menu theme {Selected?.Name}?"
        : Duplicating ? "Duplicate " + Selected?.Name
        : Renaming ? "Rename " + Selected?.Name : "";
    [ObservableProperty] private string _dialogError = "";
    [ObservableProperty] private string _dialogName = "";
    /// Upper letters and figures, and not the folder of another menu theme.
    public string NameProblem => DialogName.Trim().Length == 0 ? ""
        : Creating || Duplicating ? MenuThemeLibrary.CheckName(_main.Home, DialogName, null) ?? ""
        : Renaming && Selected is not null ? MenuThemeLibrary.CheckName(_main.Home, DialogName, Selected.Item) ?? ""
        : "";
    /// <summary>
    /// Setting an uppercased name re-enters this handler with it, e.g. "new" becomes "NEW", and the
    /// return keeps the clearing below from running twice.
    /// </summary>
    partial void OnDialogNameChanged(string value)
    {
        if (value.ToUpperInvariant() != value)
        {
            DialogName = value.ToUpperInvariant();
            return;
        }
        DialogError = "";
        OnPropertyChanged(nameof(NameProblem)); OnPropertyChanged(nameof(HasNameProblem));
        OnPropertyChanged(nameof(CanName)); OnPropertyChanged(nameof(CanCreate));
    }
    public bool HasNameProblem => NameProblem.Length > 0;
    public bool CanName => DialogName.Trim().Length > 0 && !HasNameProblem;

    /// Where a new menu theme starts: the original menus, or a copy of one of the themes.
    public ObservableCollection<MenuStartChoice> StartChoices { get; } = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate))] private MenuStartChoice? _startFrom;
    public bool CanCreate => StartFrom != null && CanName;

    /// <summary>
    /// Built on each read, so AskDelete raises it to pick up the current projects.
    /// </summary>
    public string DeleteText
    {
        get
        {
            if (Selected is not { } row) return "";
            var placed = MenuThemeLibrary.Lines(_main.Link, MenuThemeLibrary.IdOf(row.Item));
            return placed.Count == 0
                ? "The menu theme is taken out of the tool, its pictures and words with it."
                : "The menu theme is taken out of the tool, its pictures and words with it. "
                    + "Its copy in " + string.Join(", ", placed) + " stays.";
        }
    }

    [RelayCommand]
    private void CreateNew()
    {
        // The create command can run from another page, so it first switches to this one.
        if (_main.PageIndex != MainViewModel.MenusPage) _main.PageIndex = MainViewModel.MenusPage;
        DialogError = "";
        StartChoices.Clear();
        // A null theme stands for starting from the original menus.
        StartChoices.Add(new MenuStartChoice("ORIGINAL MENUS", null));
        foreach (MenuThemeItem t in MenuThemeLibrary.List(_main.Home))
            StartChoices.Add(new MenuStartChoice("A COPY OF " + t.Name, t));
        StartFrom = StartChoices[0];
        // FreeName proposes a name not yet taken, based on "NEW MENUS".
        DialogName = MenuThemeLibrary.FreeName(_main.Home, "NEW MENUS");
        Creating = true;
    }

    [RelayCommand] private void CancelCreate() => Creating = false;

    [RelayCommand]
    private void ConfirmCreate()
    {
        DialogError = "";
        if (StartFrom is not { } choice) return;
        // The name is checked again at confirm time, because the library may have changed since it
        // was typed.
        string? taken = MenuThemeLibrary.CheckName(_main.Home, DialogName, null);
        if (taken != null) { DialogError = taken; return; }
        try
        {
            MenuThemeItem made = MenuThemeLibrary.Create(_main.Home, DialogName, choice.Theme);
            Creating = false;
            // Reloading with the new folder leaves it selected before it opens.
            Reload(made.Folder);
            _main.OpenMenuTheme(made);                   // it opens ready for editing
        }
        catch (Exception e) { DialogError = e.Message; }
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDelete()
    {
        DialogError = "";
        OnPropertyChanged(nameof(DeleteText));
        Deleting = true;
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDuplicate()
    {
        // The proposed copy name is a free variant of the selected theme's name.
        DialogName = MenuThemeLibrary.FreeName(_main.Home, Selected?.Name ?? "");
        DialogError = "";
        Duplicating = true;
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskRename()
    {
        DialogName = Selected?.Name ?? "";
        DialogError = "";
        Renaming = true;
    }

    /// <summary>
    /// The chained assignment clears all three flags, closing whichever dialog is open.
    /// </summary>
    [RelayCommand] private void Cancel() => Deleting = Duplicating = Renaming = false;

    [RelayCommand]
    private void Confirm()
    {
        DialogError = "";
        // The flag is reset only after the library call succeeds, so on an exception the dialog
        // stays open and shows the message.
        try
        {
            if (Duplicating && Selected is { } copied)
            {
                string? taken = MenuThemeLibrary.CheckName(_main.Home, DialogName, null);
                if (taken != null) { DialogError = taken; return; }
                MenuThemeItem made = MenuThemeLibrary.Duplicate(_main.Home, copied.Item, DialogName);
                Duplicating = false;
                Reload(made.Folder);
                _main.Message = made.Name + " is made, a copy of " + copied.Name + ".";
            }
            else if (Renaming && Selected is { } renamed)
            {
                // The renamed item is passed, so keeping its current name is not reported as
                // taken.
                string? taken = MenuThemeLibrary.CheckName(_main.Home, DialogName, renamed.Item);
                if (taken != null) { DialogError = taken; return; }
                MenuThemeItem done = MenuThemeLibrary.Rename(renamed.Item, DialogName);
                Renaming = false;
                Reload(done.Folder);
                _main.Message = "Renamed to " + done.Name + ".";
            }
            else if (Deleting && Selected is { } gone)
            {
                MenuThemeLibrary.Delete(gone.Item);
                Deleting = false;
                // With no pick, the deleted theme's folder is tried and not found, so the first
                // visible row is selected.
                Reload();
                // gone was captured before Reload, so its name is still at hand for the message.
                _main.Message = gone.Name + " is deleted from the tool (copies in projects stay).";
            }
        }
        catch (Exception e) { DialogError = e.Message; }
    }

    [RelayCommand(CanExecute = nameof(HasSelected))] private void AddToProject()
    { if (Selected is { } chosen) _ = _main.Projects.OpenAddAsync(chosen.Item); }
    [RelayCommand(CanExecute = nameof(HasSelected))] private void Export()
    { if (Selected is { } chosen) _main.Share.OpenExport(chosen.Item); }
}
