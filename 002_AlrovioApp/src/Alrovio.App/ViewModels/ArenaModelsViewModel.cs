using System.Collections.ObjectModel;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Views;
using Bitmap = Avalonia.Media.Imaging.Bitmap;

namespace Alrovio.App.ViewModels;

/// <summary>The Arena models card: the models the arenas use, listed for search,
/// with ways to add, replace, duplicate, rename and delete them.</summary>
public partial class ArenaModelsViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    public ObservableCollection<ArenaModelRow> Rows { get; } = new();
    public ObservableCollection<ArenaModelRow> Yours { get; } = new();

    /// <summary>The arenas that use the selected model.</summary>
    public UsedByList UsedBy { get; } = new();

    /// <summary>Everything to show, before the search narrows it.</summary>
    private List<ArenaModelRow> _all = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelected),
        nameof(ViewLabel)), NotifyCanExecuteChangedFor(nameof(OpenFolderCommand),
        nameof(AskDeleteCommand), nameof(AskDuplicateCommand), nameof(AskRenameCommand))]
    private ArenaModelRow _selected;

    /// <summary>The pick in the custom list: it follows the selection, and picking
    /// there selects it.</summary>
    [ObservableProperty] private ArenaModelRow _pickYours;

    /// <summary>
    /// A null pick is ignored, so the custom list losing its pick does not clear the selection.
    /// </summary>
    partial void OnPickYoursChanged(ArenaModelRow value)
    {
        if (value is not null) Selected = value;
    }

    partial void OnSelectedChanged(ArenaModelRow value)
    {
        // No loop follows: the generated setters skip equal values, so setting Selected from here
        // returns without another change.
        PickYours = value;
        UsedBy.Clear();
        if (value is not null)
            UsedBy.Show(new UsedByGroup[] { new UsedByGroup { What = "arena", Names = value.UsedBy } });
        // A null selection is passed on as well, so the view is emptied with it.
        View.Show(value?.Item);
    }

    /// <summary>The view you are turning. Beside the library, the way the arenas are
    /// viewed on their own.</summary>
    public ArenaViewState View { get; }

    public ArenaModelsViewModel(MainViewModel main)
    {
        _main = main;
        View = new ArenaViewState(main, false, true);
    }

    /// <summary>Renders each row's model turning in the small arena box, a frame or
    /// two off the thread, so the library comes up first and the turning set after.</summary>
    private async Task FillThumbsAsync(IReadOnlyList<ArenaModelRow> rows)
    {
        foreach (var row in rows)
        {
            try
            {
                // Each thumb gets its own view state, so rendering thumbs never turns the selected
                // model's View.
                var one = new ArenaViewState(_main, false, false);
                one.Show(row.Item);
                row.Thumb = await ArenaThumb.MakeAsync(one);
            }
            catch
            {
                // A thumb that fails is left out; the library still shows.
            }
        }
    }

    public void Reload(string? pick = null)
    {
        var arenas = ArenaLibrary.List(_main.Home);
        _all = ArenaModelLibrary.List(_main.Home).Select(m =>
        {
            // Only an arena with a From can give the row its origin and author. The first such
            // arena that uses the model wins.
            var presents = arenas.FirstOrDefault(a => a.From is not null && a.Parts.Model == m.FolderName);
            return new ArenaModelRow
            {
                Item = m,
                UsedBy = ArenaLibrary.ArenasUsingModel(arenas, m.FolderName),
                From = presents?.From,
                Author = presents?.Author,
            };
        }).ToList();
        // Not awaited, so the list is filtered and shown now and the thumbs fill in later. A later
        // Reload starts another pass while an earlier one may still run over the old rows.
        _ = FillThumbsAsync(_all);
        // The rows are new objects, so the old selection is kept by matching its folder. An
        // explicit pick wins over it.
        Filter(pick ?? Selected?.Item.Folder);
    }

    /// <summary>The search box: every word has to answer to a model - its own name,
    /// an arena that uses it, where it came from, or its line.</summary>
    [ObservableProperty] private string _search = "";
    partial void OnSearchChanged(string value) => Filter(Selected?.Item.Folder);

    private void Filter(string? keep)
    {
        // An empty search gives no words, and All over no words is true, so every row shows.
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Rows.Clear();
        // Fields are joined with spaces and words contain none, so a word can match inside one
        // field but never across two.
        foreach (var row in _all.Where(r => words.All(w => ($"{r.Name} {string.Join(" ", r.UsedBy)}"
            + $" {r.From} {r.Item.Line}").Contains(w, StringComparison.OrdinalIgnoreCase))))
            Rows.Add(row);
        Yours.Clear();
        foreach (var row in Rows) Yours.Add(row);   // the same rows, shown twice
        // If the kept folder is gone, the first row is selected. If there are no rows, the
        // selection becomes null.
        Selected = Rows.FirstOrDefault(r => r.Item.Folder == keep) ?? Yours.FirstOrDefault();
        // These read the collections, which raise nothing for them, so they are announced by hand.
        foreach (var name in new[] { nameof(HasAny), nameof(HasYours), nameof(YoursHeading) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// For example ["A","B","C"] gives "A, B and C", ["A"] gives "A", and an empty list gives "".
    /// </summary>
    private static string JoinAnd(IReadOnlyList<string> items) => items.Count > 1
        ? string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1]
        : string.Concat(items);

    public bool HasAny => _all.Count > 0;
    public bool HasYours => Yours.Count > 0;
    public string YoursHeading => $"CUSTOM · {Yours.Count}";
    public bool HasSelected => Selected is not null;
    public string ViewLabel => Selected is null ? "" : $"{Selected.Name} · drag to turn";

    /// <summary>Adds .vrm files the person picked or dropped, several at once, and
    /// selects the last one added.</summary>
    public void AddFiles(IEnumerable<string> paths)
    {
        string? pick = null;
        foreach (var src in paths)
        {
            try
            {
                // A failed file leaves pick at the last file that did go in. The reload below runs
                // even if every file failed.
                pick = ArenaModelLibrary.Add(_main.Home, src).Folder;
                _main.Message = Path.GetFileName(src) + " is added.";
            }
            catch (Exception ex) { _main.Message = Path.GetFileName(src) + " couldn't be added: " + ex.Message; }
        }
        Reload(pick);
    }

    /// <summary>Replaces the selected model's file, and says which arenas now turn
    /// the new one.</summary>
    public void ReplaceFile(string path)
    {
        if (Selected is not { } row) return;
        try
        {
            var replaced = ArenaModelLibrary.Replace(row.Item, path);
            Reload(replaced.Folder);
            // Name and UsedBy come from the row taken before the reload, so they describe the
            // model as it was.
            _main.Message = row.Name + " is replaced by " + Path.GetFileName(path)
                + (row.UsedBy.Count > 0 ? " (" + JoinAnd(row.UsedBy) + " use it)." : ".");
        }
        catch (Exception ex) { _main.Message = "It couldn't be replaced: " + ex.Message; }
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void OpenFolder()
    {
        if (Selected is { } row) MainViewModel.OpenFolder(row.Item.Folder);
    }

    // ---------------------------------------------------------------- rename

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Naming), nameof(NameTitle), nameof(NameConfirm))]
    private bool _duplicating;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Naming), nameof(NameTitle), nameof(NameConfirm),
        nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))]
    private bool _renaming;

    public bool Naming => Duplicating || Renaming;
    public string NameTitle => Duplicating ? "Duplicate " + Selected?.Name
        : Renaming ? "Rename " + Selected?.Name : "";
    public string NameConfirm => Duplicating ? "Duplicate" : "Rename";

    /// <summary>The fixed part of the name - what the person cannot remove.</summary>
    public string NameEnding => Selected is null ? "" : Path.GetExtension(Selected.Item.File);

    [ObservableProperty] private string _dialogError = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameProblem),
        nameof(HasNameProblem), nameof(CanName))]
    private string _dialogName = "";
    /// <summary>
    /// Any edit clears the error left by a failed confirm.
    /// </summary>
    partial void OnDialogNameChanged(string value) => DialogError = "";

    /// <summary>What is wrong with the name, or "" while it is fine. Watched as the
    /// person types, so a clash says so before they press the button.</summary>
    public string NameProblem => DialogName.Trim() is { Length: > 0 } && Selected is not null
        ? ArenaModelLibrary.CheckName(_main.Home, DialogName, Renaming ? Selected.Item : null) ?? "" : "";
    public bool HasNameProblem => NameProblem.Length > 0;
    public bool CanName => DialogName.Trim().Length > 0 && !HasNameProblem;

    /// <summary>Opens the name box with a free copy name already filled in.</summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDuplicate()
    {
        DialogName = Selected is { } row ? ArenaModelLibrary.FreeName(_main.Home, row.Item) : "";
        DialogError = "";
        // NameEnding depends on Selected but is not raised with it, so it is raised when the box
        // opens.
        OnPropertyChanged(nameof(NameEnding));
        Duplicating = true;
    }

    /// <summary>Opens the name box with the model's own name. Renaming moves its
    /// folder, so the Library is told to look again.</summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskRename()
    {
        DialogName = Selected?.Item.BareName ?? "";
        DialogError = "";
        OnPropertyChanged(nameof(NameEnding));
        Renaming = true;
    }

    [RelayCommand]
    private void CancelName()
    {
        Duplicating = false;
        Renaming = false;
    }

    [RelayCommand]
    private void ConfirmName()
    {
        var row = Selected;
        // Checked again because this command has no CanExecute guard.
        if (row is null || !CanName) return;
        try
        {
            if (Duplicating)
            {
                var copy = ArenaModelLibrary.Duplicate(_main.Home, row.Item, DialogName);
                // The box closes only on success. If the call throws, it stays open and shows
                // DialogError.
                CancelName();
                Reload(copy.Folder);
                _main.Message = copy.Name + " is made, a copy of " + row.Name + ".";
            }
            else
            {
                var moved = ArenaModelLibrary.Rename(_main.Home, row.Item, DialogName);
                CancelName();
                Reload(moved.Folder);
                _main.Message = "Renamed to " + moved.Name + ".";
            }
        }
        catch (Exception ex) { DialogError = ex.Message; }
    }

    // ---------------------------------------------------------------- delete

    public string DeleteText => Selected is not { } row ? ""
        : row.UsedBy.Count == 0 ? "Nothing uses it."
        : $"{JoinAnd(row.UsedBy)} {(row.UsedBy.Count == 1 ? "uses" : "use")} it: "
          + $"{(row.UsedBy.Count == 1 ? "it is" : "they are")} left with no model.";

    /// <summary>
    /// DeleteText is not raised when the selection changes, so it is refreshed just before the
    /// question shows.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDelete() { OnPropertyChanged(nameof(DeleteText)); DeleteAsked = true; }

    [ObservableProperty] private bool _deleteAsked;
    [RelayCommand] private void CancelDelete() => DeleteAsked = false;

    [RelayCommand]
    private void ConfirmDelete()
    {
        // Cleared first, so the question closes even when the delete fails; the failure goes to
        // the main message.
        DeleteAsked = false;
        var row = Selected;
        if (row is null) return;
        try
        {
            ArenaModelLibrary.Delete(_main.Home, row.Item);
            // With no pick, the deleted folder no longer matches, so the first remaining row is
            // selected.
            Reload();
            _main.Message = row.Name + " is deleted from the tool"
                + (row.UsedBy.Count > 0 ? $": {JoinAnd(row.UsedBy)} {(row.UsedBy.Count == 1 ? "has" : "have")} no model now." : ".");
        }
        catch (Exception ex) { _main.Message = "It couldn't be deleted: " + ex.Message; }
    }
}
