/*
 * Backs a page that lists model files from ModelLibrary, each paired with the roster wrestlers
 * whose attires name its folder. Reload rebuilds the full list from disk and the roster and starts
 * thumbnail rendering without waiting for it. It then calls Filter, which narrows the list by the
 * search words into Rows and Yours and picks a selection again. Selected drives the large
 * turntable, the used-by list and whether the folder, delete, duplicate and rename commands are
 * enabled, and PickYours mirrors it in both directions. The add, replace, duplicate, rename and
 * delete actions each call ModelLibrary and then Reload.
 */
using System.Collections.ObjectModel;
using Alrovio.App.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>The models page.</summary>
public partial class ModelsViewModel : ObservableObject
{
    /// <summary>
    /// Gives Home, which every library call here receives, and Message, where results and failures
    /// are reported.
    /// </summary>
    private readonly MainViewModel _main;

    public ModelsViewModel(MainViewModel main)
    {
        _main = main;
        // The large preview of the selected file, kept apart from the per-row thumbnails, which
        // each get their own turntable.
        Turntable = new ModelTurntable(main);
    }

    public ObservableCollection<ModelRow> Rows { get; } = new();

    /// <summary>Just the files you have added — the bundled belong to the tool.</summary>
    public ObservableCollection<ModelRow> Yours { get; } = new();

    /// <summary>The wrestlers the highlighted file goes with.</summary>
    public UsedByList UsedBy { get; } = new();

    /// <summary>Kept here while the search changes (the search only filters).</summary>
    private List<ModelRow> _all = new();

    /// <summary>
    /// Every change runs Filter through OnSearchChanged, keeping the current selection if it still
    /// matches.
    /// </summary>
    [ObservableProperty] public partial string Search { get; set; } = "";

    /// <summary>What is shown bigger — it and Selected are always the same file.</summary>
    [ObservableProperty] public partial ModelRow? PickYours { get; set; }

    /// <summary>
    /// A change of selection re-evaluates HasSelected and the CanExecute of the four commands, so
    /// their buttons enable and disable with it.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasSelected))]
    [NotifyCanExecuteChangedFor(nameof(OpenFolderCommand), nameof(AskDeleteCommand),
        nameof(AskDuplicateCommand), nameof(AskRenameCommand))]
    [ObservableProperty] public partial ModelRow? Selected { get; set; }
    public bool HasSelected => Selected != null;

    public ModelTurntable Turntable { get; }

    // --- Add (the pop-out) ----------------------------------------------------

    /// <summary>Pop-out: copy the files in. The last one added is picked afterwards.</summary>
    public void AddFiles(IEnumerable<string> paths)
    {
        // Stays null if every file fails, and Reload then falls back to keeping the current
        // selection.
        string? last = null;
        foreach (var path in paths)
        {
            try
            {
                last = ModelLibrary.Add(_main.Home, path).Folder;
                // Overwritten for each file, so after several files only the last file's outcome
                // stays visible.
                _main.Message = Path.GetFileName(path) + " is added.";
            }
            catch (Exception e)
            {
                _main.Message = Path.GetFileName(path) + " couldn't be added: " + e.Message;
            }
        }

        Reload(last);
    }

    /// <summary>
    /// Pop-out: the selected file is replaced, and every wrestler using it gets the new file.
    /// Duplicate if the original is needed somewhere else.
    /// </summary>
    public void ReplaceFile(string path)
    {
        // Captured before Reload replaces Selected, so the message can still use the old name and
        // users.
        var row = Selected;
        if (row == null) return;
        try
        {
            var item = ModelLibrary.Replace(row.Item, path);
            Reload(item.Folder);
            _main.Message = row.Name + " is replaced by " + Path.GetFileName(path) +
                            (row.UsedBy.Length > 0 ? " (" + row.UsedBy + " use it)." : ".");
        }
        catch (Exception e)
        {
            _main.Message = "It couldn't be replaced: " + e.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void OpenFolder()
    {
        if (Selected != null) MainViewModel.OpenFolder(Selected.Item.Folder);
    }

    // --- Duplicate and rename ---------------------------------------------------

    /// <summary>The name box — Duplicate and Rename both use it.</summary>
    public bool Naming => Duplicating || Renaming;
    /// <summary>
    /// With no selection this gives only "Duplicate " or "Rename ".
    /// </summary>
    public string NameTitle => Duplicating ? "Duplicate " + Selected?.Name
                             : Renaming ? "Rename " + Selected?.Name : "";
    public string NameConfirm => Duplicating ? "Duplicate" : "Rename";

    /// <summary>The file's ending, which is not in the box.</summary>
    public string NameEnding => Path.GetExtension(Selected?.Item.File ?? "");

    /// <summary>
    /// NameProblem and CanName are recomputed on every keystroke, so the confirm button dims while
    /// the name is unusable.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))]
    [ObservableProperty] public partial string DialogName { get; set; } = "";

    /// <summary>The reason the name can't be used, or "" — so OK stays dimmed.</summary>
    public string NameProblem => DialogName.Trim().Length > 0 && Selected != null
        ? ModelLibrary.CheckName(_main.Home, DialogName, NameEnding,
            Renaming ? Selected.Item : null) ?? ""
        : "";
    /// <summary>
    /// Blank or whitespace-only names give no problem text, but CanName still stays false for them.
    /// </summary>
    public bool HasNameProblem => NameProblem.Length > 0;
    public bool CanName => DialogName.Trim().Length > 0 && !HasNameProblem;

    /// <summary>Shown under the box — taken already, or a problem a check can't find.</summary>
    [ObservableProperty] public partial string DialogError { get; set; } = "";

    /// <summary>
    /// Any edit clears the error left by a failed confirm.
    /// </summary>
    partial void OnDialogNameChanged(string value) => DialogError = "";

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDuplicate()
    {
        // FreeName supplies the suggested name. NameEnding is raised by hand because a change of
        // Selected doesn't notify it.
        DialogName = Selected != null ? ModelLibrary.FreeName(_main.Home, Selected.Item) : "";
        DialogError = "";
        OnPropertyChanged(nameof(NameEnding));
        Duplicating = true;
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskRename()
    {
        DialogName = Selected?.Item.BareName ?? "";
        DialogError = "";
        OnPropertyChanged(nameof(NameEnding));
        Renaming = true;
    }

    [NotifyPropertyChangedFor(nameof(Naming), nameof(NameTitle), nameof(NameConfirm))]
    [ObservableProperty] public partial bool Duplicating { get; set; }

    /// <summary>
    /// Unlike Duplicating, this also notifies the name checks, because NameProblem passes the
    /// selected item to CheckName only when renaming and passes null for a duplicate.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(Naming), nameof(NameTitle), nameof(NameConfirm), nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))]
    [ObservableProperty] public partial bool Renaming { get; set; }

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
        // ConfirmName has no CanExecute, so this guard repeats the CanName check.
        if (row == null || !CanName) return;
        try
        {
            if (Duplicating)
            {
                var item = ModelLibrary.Duplicate(_main.Home, row.Item, DialogName);
                // The box is closed only on success. On an exception it stays open with the
                // message in DialogError.
                CancelName();
                Reload(item.Folder);
                _main.Message = item.Name + " is made, a copy of " + row.Name + ".";
            }
            else
            {
                var item = ModelLibrary.Rename(_main.Home, row.Item, DialogName);
                CancelName();
                Reload(item.Folder);
                _main.Message = "Renamed to " + item.Name + ".";
            }
        }
        catch (Exception e)
        {
            DialogError = e.Message;
        }
    }

    // --- Delete ---------------------------------------------------------------

    [ObservableProperty] public partial bool DeleteAsked { get; set; }

    /// <summary>Spelled on the confirm: deleting is what touches the roster.</summary>
    public string DeleteText
    {
        get
        {
            var row = Selected;
            if (row == null) return "";
            return row.UsedBy.Length > 0
                ? row.UsedBy + " use it: they are left with no model of their own."
                : "Nothing uses it.";
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDelete()
    {
        // DeleteText depends on Selected but isn't notified by it, so it is refreshed just before
        // the confirm shows.
        OnPropertyChanged(nameof(DeleteText));
        DeleteAsked = true;
    }

    [RelayCommand]
    private void CancelDelete() => DeleteAsked = false;

    [RelayCommand]
    private void ConfirmDelete()
    {
        // Closed first, so the confirm closes even if the delete fails.
        DeleteAsked = false;
        var row = Selected;
        if (row == null) return;
        try
        {
            ModelLibrary.Delete(row.Item);
            // With no pick, Reload looks for the deleted folder, doesn't find it, and selection
            // falls to the first row.
            Reload();
            _main.Message = row.Name + " is deleted from the tool.";
        }
        catch (Exception e)
        {
            _main.Message = "It couldn't be deleted: " + e.Message;
        }
    }

    // --- List -----------------------------------------------------------------

    private async Task FillThumbsAsync(IReadOnlyList<ModelRow> rows)
    {
        foreach (var row in rows)
        {
            try
            {
                // A fresh turntable per row renders the thumbnails one after another without
                // disturbing the large preview.
                var table = new ModelTurntable(_main);
                await table.ShowAsync(row.Item, "No model");
                row.Thumb = table.Picture;
            }
            catch
            {
                // No picture is no reason to lose the list.
            }
        }
    }

    public void Reload(string? pick = null)
    {
        var used = RosterLibrary.List(_main.Home);
        // From and Author come from the first wrestler with a non-null From whose attire uses this
        // folder name, a lookup done twice per row.
        _all = ModelLibrary.List(_main.Home).Select(m => new ModelRow
        {
            Item = m,
            UsedBy = string.Join(", ", RosterLibrary.WrestlersUsing(used, a => a.Model == m.FolderName)),
            From = used.FirstOrDefault(w => w.From != null && w.Attires.Any(a => a.Model == m.FolderName))?.From,
            Author = used.FirstOrDefault(w => w.From != null && w.Attires.Any(a => a.Model == m.FolderName))?.Author,
        }).ToList();
        // Not awaited: Reload returns at once and thumbnails appear as each one finishes.
        FillThumbsAsync(_all);
        Filter(pick ?? Selected?.Item.Folder);
    }

    /// <summary>Space splits the words; every word has to be in the name.</summary>
    private void Filter(string? keep)
    {
        // An empty search gives no words, so All is true and every row is kept.
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Rows.Clear();
        foreach (var row in _all)
        {
            // Each word must appear case-insensitively somewhere in the name, the users or From.
            // For example, "red bo" keeps a row named "Red Boot".
            if (words.All(w => (row.Name + " " + row.UsedBy + " " + row.From)
                .Contains(w, StringComparison.OrdinalIgnoreCase))) Rows.Add(row);
        }

        Yours.Clear();
        // Yours holds the same rows as Rows, in the same order.
        foreach (var row in Rows) Yours.Add(row);

        // Keeps the requested folder if it is still visible, otherwise takes the first row, or
        // null if no rows are left.
        Selected = Rows.FirstOrDefault(r => r.Item.Folder == keep) ?? Yours.FirstOrDefault();
        foreach (var name in new[] { nameof(HasAny), nameof(HasRows), nameof(HasYours), nameof(YoursHeading) })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// A null value is ignored, so clearing PickYours never clears Selected. The generated setters
    /// skip equal values, so the two never ping-pong.
    /// </summary>
    partial void OnPickYoursChanged(ModelRow? value) { if (value != null) Selected = value; }

    partial void OnSelectedChanged(ModelRow? value)
    {
        PickYours = value;
        // Not awaited. A null item leaves the preview with an empty caption.
        Turntable.ShowAsync(value?.Item, "");
        UsedBy.Clear();
        // The wrestlers the file goes with.
        if (value != null)
        {
            UsedBy.Show(new UsedByGroup
            {
                What = "wrestler",
                Names = RosterLibrary.WrestlersUsing(_main.Home, a => a.Model == value.Item.FolderName),
            });
        }
    }

    partial void OnSearchChanged(string value) => Filter(Selected?.Item.Folder);

    /// <summary>"CUSTOM · 2" — the files you added, same voice as the roster.</summary>
    public string YoursHeading => $"CUSTOM · {Yours.Count}";
    /// <summary>
    /// HasAny counts the whole list and HasRows counts only the filtered rows, so an empty library
    /// and a search with no matches can be told apart.
    /// </summary>
    public bool HasAny => _all.Count > 0;
    public bool HasRows => Rows.Count > 0;
    public bool HasYours => Yours.Count > 0;
}
