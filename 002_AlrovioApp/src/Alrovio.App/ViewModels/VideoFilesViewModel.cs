/*
 * Keeps every video read from the library in _all and a search-filtered view of it in Rows. Reload
 * re-reads the library, filters, reselects by name and raises the computed properties. A change of
 * selection disposes the old preview, builds a still preview when the video has info, and fills
 * UsedBy. Add, replace, duplicate, rename and delete each go through VideoFileLibrary, then call
 * Reload with the name to select and report in _main.Message. Naming and deleting take two steps:
 * an Ask command sets a flag the dialog binds to, and a Confirm or Cancel command ends it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;

/// The Video Files tool: the custom videos of the install, listed,
/// searched, previewed and managed.
public partial class VideoFilesViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    public VideoFilesViewModel(MainViewModel main) => _main = main;

    /// Why the video files can't be read, or "" when they can.
    public string ReadProblem =>
        !VideoFfmpeg.Ready(_main.Link) ? VideoFfmpeg.Problem ?? "" : "";
    public bool HasReadProblem => ReadProblem.Length > 0;

    /// The list read again; the selection is kept by name, or the picked
    /// name is selected.
    public void Reload(string? pick = null)
    {
        // Taken before _all is replaced, since the old row objects are gone after the next line; a
        // given pick wins over the current selection.
        string? keep = pick ?? Selected?.Item.Name;
        _all = VideoFileLibrary.List(_main.Home, _main.Link).Select(v =>
            new VideoFileRow { Item = v }).ToList();
        Filter();
        // Cleared first, so the old preview is disposed and UsedBy emptied before the new row is
        // chosen; the match ignores case, so pick "intro.mp4" selects a row named "Intro.MP4", and
        // with no match the first visible row is taken, or null when Rows is empty.
        Selected = null;
        Selected = Rows.FirstOrDefault(r =>
            r.Name.Equals(keep, StringComparison.OrdinalIgnoreCase)) ?? Rows.FirstOrDefault();
        // Started for every row, filtered out or not, and not awaited here, so Reload returns
        // before the thumbnails are in.
        foreach (var r in _all) r.LoadThumbAsync();
        // These are computed from _all or from the library and have no setter of their own, so
        // they are raised by hand.
        foreach (string p in new[] { nameof(HasRows), nameof(NoRows),
            nameof(CustomHeading), nameof(ReadProblem), nameof(HasReadProblem) })
            OnPropertyChanged(p);
    }

    public bool HasRows => Rows.Count > 0;
    /// <summary>
    /// Counts _all rather than Rows, so a search that matches nothing leaves HasRows and NoRows
    /// both false, which tells an empty search apart from an empty library.
    /// </summary>
    public bool NoRows => _all.Count == 0;
    public string CustomHeading =>
        $"CUSTOM · {_all.Count}";

    // The list, filtered by the search; _all is the whole list.
    public ObservableCollection<VideoFileRow> Rows { get; } = new();
    private List<VideoFileRow> _all = [];

    private void Filter()
    {
        // Every space-separated word must appear somewhere in the name, in any order and ignoring
        // case: "beach final" keeps "Final_Beach.mp4" and drops "beach.mp4"; an empty search gives
        // no words, and All over none is true, so every row is kept.
        string[] words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Refilled in place, since the view binds to this one collection; Selected is left alone
        // and may be a row that is no longer shown.
        Rows.Clear();
        foreach (var r in _all.Where(r =>
                     words.All(w => r.Name.Contains(w, StringComparison.OrdinalIgnoreCase))))
            Rows.Add(r);
        OnPropertyChanged(nameof(HasRows));
    }

    /// The video themes that choose the selected video, by name.
    public UsedByList UsedBy { get; } = new();

    [ObservableProperty] private string _search = "";
    partial void OnSearchChanged(string value) => Filter();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelected))]
    [NotifyCanExecuteChangedFor(nameof(OpenFolderCommand),
        nameof(AskDuplicateCommand), nameof(AskRenameCommand), nameof(AskDeleteCommand))]
    private VideoFileRow? _selected;

    // The preview of the selected video, stopped the moment the selection
    // moves.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreview), nameof(PreviewAspect))]
    private VideoPlayback? _preview;

    partial void OnSelectedChanged(VideoFileRow? value)
    {
        // Disposed before the reference is dropped, so the old selection's player stops.
        Preview?.Dispose();
        Preview = null;
        UsedBy.Clear();
        if (value == null) return;
        // A row without Info gets no preview, but its UsedBy list is still filled.
        if (value.Item.Info is VideoInfo info)
        {
            string file = value.Item.File;
            // The factory captures only the path, so the file is opened by VideoPlayback when it
            // needs it, and the out value is discarded.
            Preview = new VideoPlayback(() => FileVideoSource.Open(file, out _, true), info, 640);
            Preview.ShowStill();
        }
        UsedBy.Show([new UsedByGroup
            { What = "video theme", Names = VideoFileLibrary.UsedBy(_main.Home, value.Name) }]);
    }

    public bool HasSelected => Selected != null;
    public bool HasPreview => Preview != null;
    /// 4:3 for a 4:3 video, 16:9 for any other.
    public double PreviewAspect =>
        Selected?.Item.Info?.Shape == "4:3" ? 16.0 / 12 : 16.0 / 9;

    /// To another tool there's nothing to play.
    public void Leave() => Preview?.Pause();

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void OpenFolder()
    {
        // The pattern guards against a command run with no selection.
        if (Selected is { } row) MainViewModel.OpenFolder(Path.GetDirectoryName(row.Item.File));
    }

    // Said after an add or a replace, in a strip above the list (bad
    // videos, and the odd shapes among the good).
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAdded))]
    private string _added = "";
    public bool HasAdded => Added.Length > 0;

    [RelayCommand]
    private void CloseAdded() => Added = "";

    /// The dropped or picked files: the videos added, what else came along
    /// and what can't be played said in the strip.
    public void AddFiles(IEnumerable<string> paths)
    {
        var notes = new List<string>();
        string? pick = null;
        try
        {
            var videos = paths.Where(VideoFileLibrary.IsVideo).ToList();
            var others = paths.Where(p => !VideoFileLibrary.IsVideo(p))
                              .Select(Path.GetFileName).ToList();
            // For example, dropping a.txt and b.png gives one note naming both files, followed by
            // the list of accepted extensions.
            if (others.Count > 0)
                notes.Add(string.Join(", ", others) + ": not a video file ("
                          + string.Join(", ", VideoFileLibrary.Extensions) + ").");
            var added = VideoFileLibrary.Add(_main.Home, videos);
            // The last name added becomes the pick, so after several adds the selection lands on
            // the last one.
            pick = added.LastOrDefault();
            // The list is read again so that the problems and info of the new files are known;
            // only names returned by Add are looked at.
            foreach (VideoFileItem v in VideoFileLibrary.List(_main.Home, _main.Link)
                                                       .Where(v => added.Contains(v.Name)))
            {
                if (v.Problem.Length > 0)
                    notes.Add($"{v.Name} {v.Problem}: the game can't play it.");
                else if (v.Info is VideoInfo i && VideoShapes.OddShapeLine(i) is { } line)
                    notes.Add($"{v.Name}: {line}");
            }
            // No message when nothing was added; on an exception the failure message replaces it,
            // and the notes gathered so far are still shown.
            if (added.Count > 0)
                _main.Message = added.Count == 1
                    ? $"{added[0]} is added."
                    : $"{added.Count} videos are added.";
        }
        catch (Exception ex)
        {
            _main.Message = $"It couldn't be added: {ex.Message}";
        }
        // Set even when empty, which hides the strip; Reload runs after a failure as well.
        Added = string.Join("\n", notes);
        Reload(pick);
    }

    /// The selected video's file replaced by the picked one, kept under its
    /// own name; the preview dropped first, its file held while it shows.
    public void ReplaceFile(string path)
    {
        if (Selected is not { } row) return;
        try
        {
            Preview?.Dispose();
            Preview = null;
            // Reloaded by the old name, since the file keeps its name.
            VideoFileLibrary.Replace(row.Item, path);
            Reload(row.Name);
            // Replaces any earlier strip text rather than adding to it, and is blank when the new
            // file is fine.
            if (Selected?.Item is { } v)
                Added = v.Problem.Length > 0
                    ? $"{v.Name} {v.Problem}: the game can't play it."
                    : v.Info is VideoInfo i && VideoShapes.OddShapeLine(i) is { } line
                        ? $"{v.Name}: {line}"
                        : "";
            _main.Message = $"{row.Name} is replaced by {Path.GetFileName(path)}.";
        }
        catch (Exception ex)
        {
            _main.Message = $"It couldn't be replaced: {ex.Message}";
        }
    }

    // Duplicate or Rename asked, the video's name typed, its extension
    // there to see, none to type.
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Naming), nameof(NameTitle), nameof(NameConfirm))]
    private bool _duplicating;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Naming), nameof(NameTitle), nameof(NameConfirm),
        nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))]
    private bool _renaming;
    public bool Naming => Duplicating || Renaming;
    public string NameTitle => Duplicating ? $"Duplicate {Selected?.Name}"
        : Renaming ? $"Rename {Selected?.Name}"
        : "";
    public string NameConfirm => Duplicating ? "Duplicate" : "Rename";
    public string Extension => Selected is { } row ? Path.GetExtension(row.Name) : "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))]
    private string _dialogName = "";
    partial void OnDialogNameChanged(string value) => DialogError = "";
    [ObservableProperty] private string _dialogError = "";

    /// <summary>
    /// The trimmed name plus the current extension is checked; the selected item is passed when
    /// renaming and null when duplicating, and an empty name gives no problem text while CanName
    /// stays false.
    /// </summary>
    public string NameProblem => DialogName.Trim() is { Length: > 0 } t && Selected != null
        ? VideoFileLibrary.CheckName(_main.Home, t + Extension,
                                     Renaming ? Selected.Item : null) ?? ""
        : "";
    public bool HasNameProblem => NameProblem.Length > 0;
    public bool CanName => DialogName.Trim().Length > 0 && !HasNameProblem;

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDuplicate()
    {
        var row = Selected;
        // FreeName's extension is stripped, because the dialog shows Extension on its own and
        // ConfirmName adds it back.
        DialogName = row != null
            ? Path.GetFileNameWithoutExtension(VideoFileLibrary.FreeName(_main.Home, row.Name))
            : "";
        DialogError = "";
        // Raised by hand because Extension depends on Selected but is not in Selected's notify
        // list.
        OnPropertyChanged(nameof(Extension));
        Duplicating = true;
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskRename()
    {
        var row = Selected;
        DialogName = row != null ? Path.GetFileNameWithoutExtension(row.Name) : "";
        DialogError = "";
        OnPropertyChanged(nameof(Extension));
        Renaming = true;
    }

    [RelayCommand]
    private void CancelName() => Duplicating = Renaming = false;

    // On a rename the preview is dropped first, its file held while it
    // shows; the selection follows the new name.
    [RelayCommand]
    private void ConfirmName()
    {
        // CanName is checked again here because this command has no CanExecute.
        if (Selected is not { } row || !CanName) return;
        string newName = DialogName.Trim() + Extension;
        try
        {
            if (Duplicating)
            {
                string made = VideoFileLibrary.Duplicate(_main.Home, row.Item, newName);
                // The flags are cleared before Reload; on an exception they stay set, so the
                // dialog stays open with DialogError, which the next edit of DialogName clears.
                CancelName();
                Reload(made);
                _main.Message = $"{made} is made, a copy of {row.Name}.";
            }
            else
            {
                Preview?.Dispose();
                Preview = null;
                VideoFileLibrary.Rename(_main.Home, row.Item, newName);
                CancelName();
                Reload(newName);
                _main.Message = $"Renamed to {newName}: the video themes choosing it follow.";
            }
        }
        catch (Exception ex)
        {
            DialogError = ex.Message;
        }
    }

    // Delete asked, the video themes choosing it said as they are then.
    [ObservableProperty] private bool _deleteAsked;
    /// <summary>
    /// Read from the library on each get: one theme "Sunset" gives "Sunset chooses it: …", two give
    /// "A, B choose it: …".
    /// </summary>
    public string DeleteText
    {
        get
        {
            if (Selected is not { } row) return "";
            var links = VideoFileLibrary.UsedBy(_main.Home, row.Name);
            return links.Count == 0
                ? "No video theme chooses it."
                : $"{string.Join(", ", links)} choose{(links.Count == 1 ? "s" : "")}"
                  + " it: the original video plays there instead, until another is chosen.";
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDelete()
    {
        // Raised so the dialog reads the links as they are when it opens.
        OnPropertyChanged(nameof(DeleteText));
        DeleteAsked = true;
    }

    [RelayCommand]
    private void CancelDelete() => DeleteAsked = false;

    [RelayCommand]
    private void ConfirmDelete()
    {
        // Cleared first, so the dialog closes even with no selection or a failed delete.
        DeleteAsked = false;
        if (Selected is not { } row) return;
        try
        {
            Preview?.Dispose();
            Preview = null;
            VideoFileLibrary.Delete(row.Item);
            // No pick is given; the deleted name no longer matches any row, so the first visible
            // row is selected.
            Reload();
            _main.Message = $"{row.Name} is deleted from the tool.";
        }
        catch (Exception ex)
        {
            _main.Message = $"It couldn't be deleted: {ex.Message}";
        }
    }

    [RelayCommand]
    private void ShowLinked() => _main.ShowLinkedCommand.Execute(null);
}
