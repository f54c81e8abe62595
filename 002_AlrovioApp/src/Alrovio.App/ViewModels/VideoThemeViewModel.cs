/*
 * Edits which file plays each of the game's videos for one theme, working on a copy of the saved
 * entries until Save writes them back. Every edit goes through Change, which snapshots the whole
 * map for Undo and then runs Changed. Changed works out Dirty against the saved entries, rebuilds
 * the list, picks the same video again so its details and preview follow the new file, and re-runs
 * the checks. The list itself is rebuilt from the catalogue by Show. The choose dialog lists the
 * files from the video file library and hands the chosen name to Change.
 */
using Alrovio.App.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Alrovio.App.ViewModels;

/// <summary>
/// One theme's videos page – the list of the game's videos on the left and the
/// one you've picked on the right. Which file plays each video is kept here
/// until the theme is saved, so a half-finished change never goes anywhere.
/// </summary>
public partial class VideoThemeViewModel : ObservableObject
{
    /// <summary>
    /// Gives the home and link folders for the libraries, takes status messages and does the page
    /// navigation.
    /// </summary>
    private readonly MainViewModel _main;

    /// <summary>
    /// The saved state: Save replaces it, and Dirty is worked out by comparing the working entries
    /// against its entries.
    /// </summary>
    public VideoThemeItem Item { get; private set; }

    /// <summary>
    /// The working map from a video's key to a file name: a key that's there means that video is
    /// changed, and a missing key means it plays the original. Undo and Redo swap in a whole other
    /// map.
    /// </summary>
    private Dictionary<string, string> _entries;
    /// <summary>
    /// Each entry is a full copy of the map as it was before one change, pushed by Change.
    /// </summary>
    private readonly Stack<Dictionary<string, string>> _undo = new();
    /// <summary>
    /// Any new change clears this, so Redo only works straight after Undo.
    /// </summary>
    private readonly Stack<Dictionary<string, string>> _redo = new();
    /// <summary>
    /// Files by name, case-insensitive, re-read when choosing starts and after adding files; an
    /// entry whose name isn't found here is shown as "not in Video files".
    /// </summary>
    private Dictionary<string, VideoFileItem> _files;
    /// <summary>
    /// Keys of the folds that are open; the tutorial starts open and ToggleFold flips the others.
    /// </summary>
    private readonly HashSet<string> _open = new() { "tutorial" };

    public ObservableCollection<VideoListLine> Lines { get; } = new();

    public VideoThemeViewModel(MainViewModel main, VideoThemeItem item)
    {
        _main = main;
        Item = item;
        // A copy, so edits never touch the item's own entries until Save.
        _entries = new(item.Entries);
        _files = VideoFileLibrary.List(main.Home, main.Link).ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        // Show runs before Pick so the lines already exist when Pick marks the picked one.
        Show();
        // Starts on the first catalogue video that's changed, or on the intro when nothing is.
        Pick(VideoCatalogue.Movies.FirstOrDefault(m => _entries.ContainsKey(m.Key)) ?? VideoCatalogue.Find("intro"));
        RunChecks();
    }

    public string Name => Item.Name;

    /// <summary>
    /// A theme saved today shows only the time; any other day shows the day, month and time.
    /// </summary>
    public string SavedText => Item.Saved.Date == DateTime.Today
        ? "saved today " + Item.Saved.ToString("HH:mm")
        : "saved " + Item.Saved.ToString("d MMM HH:mm");

    /// <summary>
    /// Counts the working entries, not the saved ones, so with 2 keys it reads "2 videos changed"
    /// before saving.
    /// </summary>
    public string ChangedTag => _entries.Count switch
    {
        0 => "nothing changed yet",
        1 => "1 video changed",
        int n => $"{n} videos changed",
    };

    // ---- what the list shows ---------------------------------------------

    [ObservableProperty]
    private string _search = "";

    /// <summary>
    /// ShowAll is just the inverse, for the other half of the All/Changed toggle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAll))]
    private bool _onlyChanged;

    /// <summary>
    /// Every change to the search or the filter rebuilds the whole list.
    /// </summary>
    partial void OnSearchChanged(string value) => Show();

    partial void OnOnlyChangedChanged(bool value) => Show();

    [RelayCommand]
    private void PickAll() => OnlyChanged = false;

    [RelayCommand]
    private void PickChanged() => OnlyChanged = true;

    public string AllText => $"All · {VideoCatalogue.Movies.Count}";
    public string ChangedText => $"Changed · {_entries.Count}";
    public bool ShowAll => !OnlyChanged;

    // ---- the picked video -------------------------------------------------

    /// <summary>What a video is showing, for its line in the list.</summary>
    private string StateOf(GameMovie m)
    {
        // No entry means the video still plays the game's own file.
        if (!_entries.TryGetValue(m.Key, out string file)) return "original";
        VideoFileItem f = _files.GetValueOrDefault(file);
        // The name is kept even when the file isn't found, so the line still tells which file was
        // meant.
        return f?.Info != null ? $"{f.Name} · {f.Info.Shape} · {f.Info.LengthText}" : $"{file} · not in Video files";
    }

    /// <summary>Where in the game an intro or a text plays, in a word or two.</summary>
    private static string Place(GameMovie m) =>
        m.Plays.StartsWith("at the start", StringComparison.Ordinal) ? "the start" : m.Plays.Split(',')[0];

    /// <summary>
    /// Rebuilds every line in a fixed order: START, TUTORIAL, each hero's story group, then
    /// CREDITS. The picked key is read first because clearing the list drops the lines that carried
    /// IsPicked.
    /// </summary>
    private void Show()
    {
        string picked = PickedMovie?.Key;
        Lines.Clear();
        // Each word must match on its own, so "intro lava" shows only videos whose text holds both
        // words.
        string[] words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // While searching or filtering, every group is forced open so a match is never hidden in a
        // closed fold.
        bool searching = words.Length > 0 || OnlyChanged;
        IReadOnlyList<GameMovie> all = VideoCatalogue.Movies;

        // A flat heading with its lines, left out entirely when nothing in it matches.
        void Section(string heading, IEnumerable<GameMovie> movies)
        {
            List<GameMovie> shown = movies.Where(m => Match(m)).ToList();
            if (shown.Count == 0) return;
            Lines.Add(new VideoListLine { Heading = heading, Page = this });
            foreach (GameMovie m in shown) Lines.Add(Line(m, false));
        }

        // A fold line and, when open, its matching videos. The fold's counts cover the whole
        // group, not just what's shown: a group of 5 with 2 changed reads "5 videos · 2 changed"
        // even when a search shows one.
        void Group(string key, string name, IEnumerable<GameMovie> movies, string heading = null)
        {
            List<GameMovie> all = movies.ToList();
            List<GameMovie> shown = all.Where(m => Match(m)).ToList();
            if (shown.Count == 0) return;
            if (heading != null) Lines.Add(new VideoListLine { Heading = heading, Page = this });
            int changed = all.Count(m => _entries.ContainsKey(m.Key));
            bool open = searching || _open.Contains(key);
            Lines.Add(new VideoListLine
            {
                Fold = key, Name = $"{name} · {all.Count}",
                State = $"{all.Count} videos · {(changed == 0 ? "original" : $"{changed} changed")}",
                Page = this, IsOpen = open, IsChanged = changed > 0,
            });
            // A closed fold shows only its own line.
            if (!open) return;
            // Story lines start with where they play; tutorial lines don't.
            foreach (GameMovie m in shown) Lines.Add(Line(m, key != "tutorial"));
        }

        // The state is part of the searched text, so typing a file's name finds every video that
        // plays it.
        bool Match(GameMovie m) =>
            (!OnlyChanged || _entries.ContainsKey(m.Key))
            && words.All(w => $"{m.FullName} {m.File} {StateOf(m)}".Contains(w, StringComparison.OrdinalIgnoreCase));

        VideoListLine Line(GameMovie m, bool story) => new()
        {
            Movie = m, Name = m.Name, Length = m.LengthText,
            State = story ? $"{Place(m)} · {StateOf(m)}" : StateOf(m),
            IsChanged = _entries.ContainsKey(m.Key), IsPicked = m.Key == picked, Page = this,
        };

        Section("START", all.Where(m => m.Group == "start"));

        // Every hero's story videos under one hero's name, in the order the
        // story meets them – and in the same order for every hero, so what
        // your hero played is easy to find again. The tutorial is the story's
        // own: part of the story, listed where the game tells it.
        Group("tutorial", "TUTORIAL", all.Where(m => m.Group == "tutorial"), "TUTORIAL");
        // The STORY heading goes above the first hero that actually gets a fold line; first stays
        // true past heroes with no match, and the heading's count is all story videos, not the
        // matching ones.
        bool first = true;
        foreach (string hero in VideoCatalogue.Heroes)
        {
            Group(hero, hero, all.Where(m => m.Hero == hero).OrderBy(m => m.Order),
                first && all.Any(m => m.Group == "story" && Match(m))
                    ? $"STORY · {all.Count(m => m.Group == "story")}" : null);
            if (Lines.Any(l => l.Fold == hero)) first = false;
        }
        Section("CREDITS", all.Where(m => m.Group == "credits"));
        // Show runs after every change, so these counts are refreshed here.
        foreach (string p in new[] { nameof(ChangedText), nameof(ChangedTag) }) OnPropertyChanged(p);
    }

    public void ToggleFold(string key)
    {
        // Remove fails only when the key wasn't open, so this opens a closed fold and closes an
        // open one.
        if (!_open.Remove(key)) _open.Add(key);
        Show();
    }

    public void Clicked(VideoListLine line)
    {
        // Fold lines carry no video, so a click on one only opens or closes it.
        if (line.IsFold) { ToggleFold(line.Fold); return; }
        if (line.Movie != null) Pick(line.Movie);
    }

    /// <summary>
    /// These follow PickedMovie itself; the ones that also depend on the entries are raised again
    /// by Pick.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPicked), nameof(PickedTitle), nameof(VideoText), nameof(ShapeText),
        nameof(LengthText), nameof(SkipText), nameof(PlaysText), nameof(HasSoundRow), nameof(SoundText),
        nameof(IsStoryPicked), nameof(IsPickedChanged), nameof(BoxAspect))]
    private GameMovie _pickedMovie;

    public bool HasPicked => PickedMovie != null;
    public string PickedTitle => PickedMovie?.FullName ?? "";

    /// <summary>
    /// Null when the video is original or its file isn't in the file list any more.
    /// </summary>
    private VideoFileItem PickedFile =>
        PickedMovie != null && _entries.TryGetValue(PickedMovie.Key, out string n)
            ? _files.GetValueOrDefault(n) : null;

    public bool IsPickedChanged => PickedMovie != null && _entries.ContainsKey(PickedMovie.Key);

    /// <summary>Which video of yours plays, or that it's the original.</summary>
    public string VideoText
    {
        get
        {
            GameMovie m = PickedMovie;
            if (m == null) return "";
            if (!_entries.TryGetValue(m.Key, out string n)) return "original";
            VideoFileItem f = PickedFile;
            return f?.Info != null ? $"{f.Name} · {f.Info.SizeText}" : $"{n} · not in Video files";
        }
    }

    public string ShapeText
    {
        get
        {
            if (PickedMovie == null) return "";
            // The original always reads as the fixed 4:3 shape; a changed video whose file has no
            // info shows nothing.
            return IsPickedChanged ? PickedFile?.Info?.Shape ?? "" : "4:3 · 640 × 448";
        }
    }

    public string LengthText
    {
        get
        {
            GameMovie m = PickedMovie;
            if (m == null) return "";
            // With a file that has info, its length comes first and the original's is added after
            // it for comparison.
            return IsPickedChanged && PickedFile?.Info is { } i
                ? $"{i.LengthText} · original {m.LengthText}" : m.LengthText;
        }
    }

    public string SkipText => PickedMovie?.Skip ?? "";
    public string PlaysText => PickedMovie?.Plays ?? "";
    /// <summary>
    /// The sound row appears only when the picked file has info to tell it.
    /// </summary>
    public bool HasSoundRow => PickedFile?.Info != null;

    public string SoundText
    {
        get
        {
            VideoInfo i = PickedFile?.Info;
            if (i == null) return "";
            return i.HasSound ? "in the video" : "none: it plays silent";
        }
    }

    public bool IsStoryPicked => PickedMovie?.Group == "story";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SeeAs43), nameof(BoxAspect))]
    private bool _seeWide = true;

    public bool SeeAs43 => !SeeWide;
    /// <summary>
    /// The preview box's width over height: about 1.78 when wide, 1.33 when 4:3.
    /// </summary>
    public double BoxAspect => SeeWide ? 16d / 9 : 4d / 3;

    [RelayCommand]
    private void SeeAsWide() => SeeWide = true;

    [RelayCommand]
    private void SeeAsFourThree() => SeeWide = false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreview))]
    private VideoPlayback _preview;

    public bool HasPreview => Preview != null;

    /// <summary>Picks a video of the game's, and shows it on the player.</summary>
    public void Pick(GameMovie movie)
    {
        // Setting the same video again raises nothing, so the entry-dependent texts are raised by
        // hand; Changed relies on this when it picks the same video after an edit.
        PickedMovie = movie;
        foreach (string p in new[] { nameof(VideoText), nameof(ShapeText),
            nameof(LengthText), nameof(HasSoundRow), nameof(SoundText), nameof(IsPickedChanged) })
            OnPropertyChanged(p);
        // The lines are new objects after each Show, so the mark is set again here.
        foreach (VideoListLine l in Lines)
            l.IsPicked = l.Movie != null && l.Movie.Key == movie?.Key;
        ShowPreview();
    }

    private void ShowPreview()
    {
        // The old preview is disposed before a new one is made, so only one is ever alive.
        Preview?.Dispose();
        Preview = null;
        GameMovie m = PickedMovie;
        if (m == null) return;
        // A null file name here stands for the original video.
        Preview = VideoPreviews.Make(_main, m, _entries.GetValueOrDefault(m.Key), 640);
        Preview?.ShowStill();
    }

    /// <summary>Stops the preview before you leave.</summary>
    public void Leave() => Preview?.Pause();

    [RelayCommand]
    private void BackToGame()
    {
        // Nothing picked or already original: leaving now avoids an empty Undo step.
        if (PickedMovie is not { } m || !_entries.ContainsKey(m.Key)) return;
        // Removing the key is what makes it original again.
        Change(e => e.Remove(m.Key));
        _main.Message = $"{m.FullName} is original again.";
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private bool _dirty;

    public bool CanSave => Dirty;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Records a change, so Undo can take it back.</summary>
    private void Change(Action<Dictionary<string, string>> change)
    {
        // The copy is taken before the change runs, so Undo gets back the map exactly as it was.
        _undo.Push(new(_entries));
        _redo.Clear();
        change(_entries);
        Changed();
    }

    private void Changed()
    {
        // Sorting by key makes the order entries were added irrelevant, so undoing back to the
        // saved state clears Dirty again.
        Dirty = !_entries.OrderBy(e => e.Key).SequenceEqual(Item.Entries.OrderBy(e => e.Key));
        foreach (string p in new[] { nameof(CanUndo), nameof(CanRedo) })
            OnPropertyChanged(p);
        // Show first, then Pick, so the new lines get the picked mark and the preview loads the
        // new file.
        Show();
        Pick(PickedMovie);
        RunChecks();
    }

    internal void Undo2() => Undo();

    [RelayCommand]
    private void Undo()
    {
        if (_undo.Count == 0) return;
        // The current map goes to Redo as a copy and the snapshot becomes the working map.
        _redo.Push(new(_entries));
        _entries = _undo.Pop();
        Changed();
    }

    [RelayCommand]
    private void Redo()
    {
        if (_redo.Count == 0) return;
        // Mirror of Undo: the current map goes back on the Undo stack.
        _undo.Push(new(_entries));
        _entries = _redo.Pop();
        Changed();
    }

    [RelayCommand]
    private void Save()
    {
        try
        {
            // The returned item becomes the new baseline for Dirty and SavedText. If Save throws,
            // Item and Dirty stay as they were.
            Item = VideoThemeLibrary.Save(Item, _entries);
            Dirty = false;
            OnPropertyChanged(nameof(SavedText));
            _main.Message = $"{Item.Name} is saved.";
        }
        catch (Exception ex) { _main.Message = "It couldn't be saved: " + ex.Message; }
    }

    /// <summary>Goes on at once, or first asks what to do with unsaved changes.</summary>
    private void Leave(Action then)
    {
        if (!Dirty) { then(); return; }
        // Kept until the prompt is answered; Cancel leaves it set but never runs it.
        _afterLeave = then;
        AskingLeave = true;
    }

    [ObservableProperty]
    private bool _askingLeave;

    private Action _afterLeave;

    [RelayCommand]
    private void LeaveSave()
    {
        AskingLeave = false;
        Save();
        // A failed save leaves Dirty set, so you stay on the page with the error showing.
        if (!Dirty) _afterLeave?.Invoke();
    }

    [RelayCommand]
    private void LeaveDiscard()
    {
        AskingLeave = false;
        // Throws away the working map by going back to the saved entries.
        _entries = new(Item.Entries);
        Dirty = false;
        _afterLeave?.Invoke();
    }

    [RelayCommand]
    private void LeaveCancel() => AskingLeave = false;

    public ObservableCollection<string> Problems { get; } = new();
    public bool HasProblems => Problems.Count > 0;
    /// <summary>
    /// 1 problem reads "Checks: 1 problem", 3 read "Checks: 3 problems".
    /// </summary>
    public string ChecksText => Problems.Count == 0 ? "Checks: all OK" : $"Checks: {Problems.Count} problem{(Problems.Count == 1 ? "" : "s")}";

    public void RunChecks()
    {
        Problems.Clear();
        // The checks look at the working entries, so they show problems before anything is saved.
        foreach (string p in VideoThemeLibrary.Checks(_main.Home, _main.Link, Item, _entries)) Problems.Add(p);
        OnPropertyChanged(nameof(HasProblems));
        OnPropertyChanged(nameof(ChecksText));
    }

    [RelayCommand]
    private void Back() => Leave(() => _main.CloseVideoTheme());

    [RelayCommand]
    private void Export()
    {
        if (Dirty) Save(); // you export what's here, so keep what you've done
        // Exports the item as last saved; any unsaved changes were saved just above.
        _main.Share.OpenExport(Item);
    }

    // ---- choosing the file that plays a video -----------------------------

    [ObservableProperty] private bool _choosing;
    [ObservableProperty] private string _chooseTitle = "";
    [ObservableProperty] private string _chooseSearch = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasChooseNote))] private string _chooseNote = "";
    /// <summary>
    /// With no choice, Use is turned off.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanUseChoice))] private VideoChoiceTile _choice;
    /// <summary>
    /// This only counts for story videos; UseChoice ignores it for others.
    /// </summary>
    [ObservableProperty] private bool _useForAllHeroes;

    public ObservableCollection<VideoChoiceTile> Choices { get; } = new();
    public ObservableCollection<VideoChoiceTile> CustomChoices { get; } = new();
    public bool CanUseChoice => Choice != null;
    public bool HasChooseNote => ChooseNote.Length > 0;

    [RelayCommand]
    private void Choose()
    {
        GameMovie m = PickedMovie;
        if (m == null) return;
        ChooseTitle = $"Choose the {m.FullName}'s video";
        ChooseSearch = "";
        ChooseNote = "";
        UseForAllHeroes = false;
        Choice = null;
        // Re-reads the files so ones added elsewhere since the page opened show up.
        _files = VideoFileLibrary.List(_main.Home, _main.Link).ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        ShowChoices();
        Choosing = true;
    }

    partial void OnChooseSearchChanged(string value) => ShowChoices();

    private void ShowChoices(string pick = null)
    {
        GameMovie m = PickedMovie;
        if (m == null) return;
        string current = _entries.GetValueOrDefault(m.Key);
        // Keeps the tile you had picked, else the file the video plays now.
        pick ??= Choice?.File.Name ?? current ?? "";
        Choices.Clear();
        CustomChoices.Clear();
        string[] words = ChooseSearch.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Newest files first, going by each file's last write time on disk.
        foreach (VideoFileItem f in _files.Values.OrderByDescending(f => File.GetLastWriteTime(f.File)))
        {
            if (!words.All(w => f.Name.Contains(w, StringComparison.OrdinalIgnoreCase))) continue;
            VideoFileRow row = new() { Item = f };
            // The thumbnail loads in the background, so the tile starts without one.
            row.LoadThumbAsync();
            // The tile shows the row's thumbnail once it has loaded.
            VideoChoiceTile tile = new()
            {
                File = row, Line = f.Info?.Line ?? f.Problem, Page = this,
                InUse = f.Name.Equals(current, StringComparison.OrdinalIgnoreCase),
            };
            row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(VideoFileRow.Thumb)) tile.RaiseThumb(); };
            Choices.Add(tile);
            CustomChoices.Add(tile);
        }
        // If the wanted file is hidden by the search, it falls back to the one in use, and it can
        // end up with no choice.
        Choice = Choices.FirstOrDefault(c => c.File.Name.Equals(pick, StringComparison.OrdinalIgnoreCase))
            ?? Choices.FirstOrDefault(c => c.InUse);
        foreach (VideoChoiceTile t in Choices) t.IsPicked = t == Choice;
    }

    public void PickChoice(VideoChoiceTile tile)
    {
        Choice = tile;
        foreach (VideoChoiceTile t in Choices) t.IsPicked = t == tile;
    }

    [RelayCommand]
    private void CancelChoose() => Choosing = false;

    [RelayCommand]
    private void UseChoice()
    {
        GameMovie m = PickedMovie;
        VideoChoiceTile tile = Choice;
        if (m == null || tile == null) return;
        // The dialog closes even if nothing changes.
        Choosing = false;
        string name = tile.File.Name;
        // A story video is there once for each hero, and the same file can
        // go to all of them at once – one choice, not one per hero.
        bool all = UseForAllHeroes && m.Group == "story";
        // The same story video under each hero, matched by name.
        List<string> keys = all
            ? VideoCatalogue.Movies.Where(x => x.Group == "story" && x.Name == m.Name).Select(x => x.Key).ToList()
            : new() { m.Key };
        // If every key already plays this file, no change is made, so no empty Undo step.
        if (keys.All(k => name.Equals(_entries.GetValueOrDefault(k), StringComparison.OrdinalIgnoreCase)))
            return;
        // One Change for all keys, so a single Undo takes back every hero at once.
        Change(e => { foreach (string k in keys) e[k] = name; });
        VideoInfo info = tile.File.Item.Info;
        // A warning about the file's shape is shown in place of the confirmation.
        string notice = info != null && VideoShapes.OddShapeLine(info) is { } line
            ? $"{name}: {line}"
            : all ? $"All four heroes' {m.Name} play {name}." : $"{m.FullName} plays {name}.";
        _main.Message = notice;
    }

    /// <summary>
    /// Adds the videos you picked to Video files, then offers them as the new
    /// video for this intro or text. What the file is like is said under it.
    /// </summary>
    public void AddChoiceFiles(IEnumerable<string> paths)
    {
        try
        {
            // Only paths that pass IsVideo are added; the result holds the names they were added
            // under.
            List<string> added = VideoFileLibrary.Add(_main.Home, paths.Where(VideoFileLibrary.IsVideo));
            _files = VideoFileLibrary.List(_main.Home, _main.Link).ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
            List<string> notes = new();
            foreach (string n in added)
            {
                VideoFileItem f = _files.GetValueOrDefault(n);
                if (f == null) continue;
                // A file with a problem is still added and listed, with a note that the game can't
                // play it.
                if (f.Problem.Length > 0) notes.Add(f.Name + " " + f.Problem + ": the game can't play it.");
                else if (f.Info is { } i && VideoShapes.OddShapeLine(i) is { } line)
                    notes.Add(f.Name + ": " + line);
            }
            ChooseNote = string.Join("\n", notes);
            // The last file added becomes the picked tile.
            ShowChoices(added.LastOrDefault());
            // Reloads the Video files page so it lists the new files too.
            _main.VideoFiles.Reload(null);
        }
        catch (Exception ex) { ChooseNote = "It couldn't be added: " + ex.Message; }
    }

    /// <summary>Goes to the Video files page, saving what's here first.</summary>
    [RelayCommand]
    private void OpenVideoFiles()
    {
        // The dialog closes first; Save runs only when there are changes to keep.
        Choosing = false;
        if (Dirty) Save();
        _main.ShowVideoFilesCommand.Execute(null);
    }
}
