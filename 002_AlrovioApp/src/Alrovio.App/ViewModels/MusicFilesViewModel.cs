using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.IO;

namespace Alrovio.App.ViewModels;

public partial class MusicFilesViewModel : ObservableObject
{
    // What this reaches across to.
    private readonly MainViewModel _main;

    // Every song the library holds, in the order it gives them.
    public ObservableCollection<MusicFileRow> Rows { get; } = new();
    private List<MusicFileRow> _all = new();

    // Who uses the pick.
    public UsedByList UsedBy { get; } = new();

    // What is picked, and the words being searched.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelected), nameof(Caption),
     nameof(Total), nameof(LoopFrom), nameof(LoopTo), nameof(Artist), nameof(Song),
     nameof(Album), nameof(Parts), nameof(HasPicked)),
     NotifyCanExecuteChangedFor(nameof(EditCommand), nameof(ExportCommand),
     nameof(OpenFolderCommand), nameof(AskDuplicateCommand), nameof(AskRenameCommand),
     nameof(AskDeleteCommand))]
    private MusicFileRow? _selected;
    [ObservableProperty] private string _search = "";

    // What the picked file looks like as a waveform, and its preview.
    [ObservableProperty] private byte[]? _peaks;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPreview))] private MusicPreview? _preview;
    private MusicFileRow? _watched;

    // What happened when songs were added.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAdded))] private string _added = "";
    public bool HasAdded => Added.Length > 0;
    [RelayCommand] private void CloseAdded() => Added = "";

    // The little dialog, used to duplicate a song and to rename it: one confirm button
    // which says which thing it is doing, one name box, and where a problem shows out.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Naming), nameof(NameTitle), nameof(NameConfirm))]
    private bool _duplicating;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Naming), nameof(NameTitle), nameof(NameConfirm),
        nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))]
    private bool _renaming;
    [ObservableProperty] private string _dialogError = "";
    // The name that is asked for, the problem that it has as it is typed, and whether
    // the confirm button can go with it.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))]
    private string _dialogName = "";
    /// <summary>
    /// An error from the last confirm goes away as soon as the name is changed.
    /// </summary>
    partial void OnDialogNameChanged(string value) => DialogError = "";
    public string NameProblem
    {
        get
        {
            // An empty box shows no problem. CanName keeps the button off for it on its own.
            if (DialogName.Trim().Length == 0) return "";
            var picked = Selected;
            // When renaming, the picked item is passed so its own name is not counted as taken.
            // When duplicating, any name already there is a problem.
            return picked is null ? "" : MusicFileLibrary.CheckName(_main.Home, DialogName.Trim() + Extension, Renaming ? picked.Item : null) ?? "";
        }
    }
    public bool HasNameProblem => NameProblem.Length > 0;
    public bool CanName => DialogName.Trim().Length > 0 && !HasNameProblem;

    // Whether deleting the picked one is being asked about.
    [ObservableProperty] private bool _deleteAsked;

    public MusicFilesViewModel(MainViewModel main) => _main = main;
    public string ReadProblem => !VideoFfmpeg.Ready(_main.Link) ? VideoFfmpeg.Problem ?? "" : "";
    public bool HasReadProblem => ReadProblem.Length > 0;

    /// <summary>
    /// Read the library again. What is picked now is picked again where it still is.
    /// </summary>
    public void Reload(string? pick = null)
    {
        // The name is kept before the list is rebuilt, because the rows are made anew and the old
        // row can't be found again by reference.
        var keep = pick ?? Selected?.Item.Name;
        _all = MusicFileLibrary.List(_main.Home, _main.Link).Select(v => new MusicFileRow
        {
            Item = v,
            Picked = r => Selected = r
        }).ToList();
        // Their waveforms too, read once here rather than every time the list is drawn.
        foreach (var row in _all) row.LoadPeaks(_main.Home);
        Filter();
        // Going through null first makes the change below run for the new pick even when it
        // compares equal to the old one, so the preview, waveform and users are made again from
        // the rebuilt rows.
        Selected = null;
        Selected = Rows.FirstOrDefault(r => r.Name.Equals(keep, StringComparison.OrdinalIgnoreCase))
                   ?? Rows.FirstOrDefault();
        // These are read from the list and from the link, and nothing else notifies them after a
        // reload.
        foreach (var p in new[] { nameof(HasAny), nameof(HasRows), nameof(Heading),
            nameof(ReadProblem), nameof(HasReadProblem) })
            OnPropertyChanged(p);
    }

    // The whole list has nothing in it at all, so there is something else to say about that
    // than a page without anything picked in it.
    public bool HasAny => _all.Count > 0;
    public bool HasRows => Rows.Count > 0;

    // The heading, with how many.
    public string Heading => $"CUSTOM · {Rows.Count}";

    /// <summary>Show only the files the search words all hit.</summary>
    private void Filter()
    {
        // With no words, every row passes and the whole list shows.
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Rows.Clear();
        foreach (var r in _all.Where(r => words.All(w =>
                     (r.Name + " " + r.Item.Song + " " + r.Item.Artist).Contains(w, StringComparison.OrdinalIgnoreCase))))
            Rows.Add(r);
    }

    partial void OnSearchChanged(string value)
    {
        Filter();
        // Rows changing doesn't notify these, so they are raised by hand.
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(Heading));
    }

    public bool HasSelected => Selected is not null;
    // Whether the picked file could be read as music.
    public bool HasPicked => Selected?.Item.Info is not null;
    // Its name and what was read from it.
    public string Caption => Selected is not { } s ? "" : s.Name + (s.Item.Info is { } info ? " · " + info.Line : "");

    // The picked file's length and loop marks, in seconds.
    public double Total => Selected?.Total ?? 0;
    public double LoopFrom => Selected?.LoopFrom ?? 0;
    public double LoopTo => Selected?.LoopTo ?? -1;

    // What the picked file says about itself.
    public string Artist => Selected?.Item.Artist ?? "";
    public string Song => Selected?.Item.Song ?? "";
    public string Album => Selected?.Item.Album ?? "";
    public string Parts => Selected?.Item.Parts ?? "";

    // Picking a file marks its row, follows its waveform, makes its preview and shows
    // which music themes choose it.
    partial void OnSelectedChanged(MusicFileRow? value)
    {
        // Only the row that is picked is marked, and none is marked when the pick is null.
        foreach (var row in _all) row.IsPicked = ReferenceEquals(row, value);
        Preview?.Dispose();
        Preview = null;
        UsedBy.Clear();
        // The old row is unhooked, so a waveform that finishes loading for it later doesn't show
        // for the new pick.
        if (_watched is not null) _watched.PropertyChanged -= Watch;
        _watched = value;
        Peaks = value?.Peaks;
        if (value is null) return;
        value.PropertyChanged += Watch;
        if (value.Item.Info is { } info) Preview = new MusicPreview(value.Item.File, info.Seconds);
        UsedBy.Show(new[]
        {
            new UsedByGroup { What = "music theme", Names = MusicFileLibrary.UsedBy(_main.Home, value.Name) }
        });
    }

    // Letting the sound be heard: only ever one preview, let go of when another file is picked.
    public bool HasPreview => Preview is not null;
    private void Watch(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A row's waveform can arrive after it is picked, so it is followed here.
        if (e.PropertyName == nameof(MusicFileRow.Peaks) && sender is MusicFileRow r) Peaks = r.Peaks;
    }
    private void Release()
    {
        Preview?.Dispose();
        Preview = null;
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Edit()
    {
        if (Selected is { } r) _main.OpenMusicSong(r.Item, MainViewModel.MusicFilesPage);
    }
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Export()
    {
        if (Selected is { } r) _main.Share.OpenExport(r.Item);
    }
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void OpenFolder()
    {
        if (Selected is { } r) MainViewModel.OpenFolder(Path.GetDirectoryName(r.Item.File));
    }

    /// <summary>
    /// Copy songs into the tool. What can't be read as music is left out, and said so.
    /// </summary>
    public void AddFiles(IEnumerable<string> paths)
    {
        var notes = new List<string>();
        string? last = null;
        try
        {
            // The paths are read once, since they are gone through twice below.
            var all = paths.ToList();
            var music = all.Where(MusicFileLibrary.IsMusic).ToList();
            foreach (var p in all.Where(p => !MusicFileLibrary.IsMusic(p)))
                notes.Add(Path.GetFileName(p) + " can't be read as music, so it wasn't added.");
            var added = MusicFileLibrary.Add(_main.Home, music);
            last = added.LastOrDefault();
            // A file that came in but can't be read is taken out again.
            foreach (var bad in MusicFileLibrary.List(_main.Home, _main.Link)
                         .Where(v => added.Contains(v.Name) && v.Problem.Length > 0).ToList())
            {
                notes.Add(bad.Name + " can't be read as music, so it wasn't added.");
                MusicFileLibrary.Delete(_main.Home, bad);
                // A file taken out again is not looked for on reload, so the pick falls back to
                // what was picked before.
                if (last == bad.Name) last = null;
            }
            // Only notes naming an added file take away from the count. For example, three added
            // and one taken out again gives two.
            var count = added.Count - notes.Count(t => added.Any(a => t.StartsWith(a + " ", StringComparison.Ordinal)));
            if (count > 0)
                _main.Message = count == 1 ? (last ?? added[0]) + " is added." : $"{count} songs are added.";
        }
        catch (Exception ex) { _main.Message = "It couldn't be added: " + ex.Message; }
        // This is set even when there are no notes, so notes from an earlier add are cleared.
        Added = string.Join("\n", notes);
        Reload(last);
    }

    /// <summary>Put another file in the picked one's place, under the same name.</summary>
    public void ReplaceFile(string path)
    {
        if (Selected is not { } r) return;
        try
        {
            // The preview is let go of before the file is changed under it.
            Release();
            var cleared = MusicFileLibrary.Replace(_main.Home, _main.Link, r.Item, path);
            // Reloading by the same name keeps the replaced file picked, so what was read from the
            // new file can be told.
            Reload(r.Name);
            if (Selected?.Item is { } now)
                Added = now.Problem.Length > 0 ? now.Name + " " + now.Problem + "."
                    : cleared ? "The new file is shorter than the marks, so they were cleared." : "";
            _main.Message = r.Name + " is replaced by " + Path.GetFileName(path) + ".";
        }
        catch (Exception ex) { _main.Message = "It couldn't be replaced: " + ex.Message; }
    }

    public bool Naming => Duplicating || Renaming;
    public string NameTitle => Duplicating ? "Duplicate " + Selected?.Name
        : Renaming ? "Rename " + Selected?.Name : "";
    public string NameConfirm => Duplicating ? "Duplicate" : "Rename";
    // The picked file's extension, which the name box leaves out.
    public string Extension => Selected is { } r ? Path.GetExtension(r.Name) : "";

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDuplicate()
    {
        // The suggested copy name is one not yet taken, shown without its extension since the box
        // leaves that out.
        DialogName = Selected is { } r
            ? Path.GetFileNameWithoutExtension(MusicFileLibrary.FreeName(_main.Home, r.Name, null))
            : "";
        DialogError = "";
        // Extension is not among what a new pick notifies, so it is raised here before the dialog
        // shows.
        OnPropertyChanged(nameof(Extension));
        Duplicating = true;
    }
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskRename()
    {
        DialogName = Selected is { } r ? Path.GetFileNameWithoutExtension(r.Name) : "";
        DialogError = "";
        OnPropertyChanged(nameof(Extension));
        Renaming = true;
    }

    [RelayCommand]
    private void CancelName() => Duplicating = Renaming = false;
    [RelayCommand]
    private void ConfirmName()
    {
        var picked = Selected;
        if (picked is null || !CanName) return;
        var name = DialogName.Trim() + Extension;
        try
        {
            if (Duplicating)
            {
                var made = MusicFileLibrary.Duplicate(_main.Home, picked.Item, name);
                CancelName();
                // Leave the copy picked.
                Reload(made);
                _main.Message = made + " is made, a copy of " + picked.Name + ".";
            }
            else
            {
                // The preview is let go of before the file is renamed.
                Release();
                MusicFileLibrary.Rename(_main.Home, picked.Item, name);
                CancelName();
                // The renamed file is picked again under its new name.
                Reload(name);
                _main.Message = "Renamed to " + name + ": the music themes choosing it follow.";
            }
        }
        catch (Exception ex) { DialogError = ex.Message; }
    }

    // What deleting it would mean.
    public string DeleteText
    {
        get
        {
            if (Selected is not { } r) return "";
            var left = MusicFileLibrary.UsedBy(_main.Home, r.Name);
            return left.Count == 0 ? "No music theme chooses it."
                : string.Join(", ", left) + " choose" + (left.Count == 1 ? "s" : "") + " it: the original song plays there instead.";
        }
    }
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDelete() { OnPropertyChanged(nameof(DeleteText)); DeleteAsked = true; }
    [RelayCommand]
    private void CancelDelete() => DeleteAsked = false;
    [RelayCommand]
    private void ConfirmDelete()
    {
        // The question closes first, even when nothing is picked or the delete fails.
        DeleteAsked = false;
        if (Selected is not { } r) return;
        try
        {
            // The preview is let go of before the file is deleted.
            Release();
            MusicFileLibrary.Delete(_main.Home, r.Item);
            Reload();
            _main.Message = r.Name + " is deleted from the tool.";
        }
        catch (Exception ex) { _main.Message = "It couldn't be deleted: " + ex.Message; }
    }
    [RelayCommand]
    private void ShowLinked() => _main.ShowLinkedCommand.Execute(null);
}
