using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>One row in the add screen's order list. We keep the whole
/// row, not just a name, because a row that is not in the game yet (the one
/// being added) is not in our list to read.</summary>
public sealed class ThemeOrderRow : ObservableObject
{
    public required string Name { get; init; }

    /// <summary>What is in the project. Null for the row being added here.</summary>
    public InstalledCopy? Copy { get; init; }

    public required bool IsThis { get; init; }

    /// <summary>
    /// "new" marks our row when it is not yet in the project, and "here now" marks it when it
    /// already is.
    /// </summary>
    public string Tag => IsThis ? (Copy is null ? "new" : "here now") : "";
    public bool HasTag => IsThis;
}

/// <summary>The add screen: add a theme to a project, and choose
/// where it plays in the order.</summary>
public partial class AddMenuThemeViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private MenuThemeItem? _item;
    private VideoThemeItem? _video;
    private MusicThemeItem? _music;

    public AddMenuThemeViewModel(MainViewModel main)
    {
        _main = main;
    }

    public ObservableCollection<string> Projects { get; } = new();

    /// <summary>Every theme of this kind in the chosen project, in the order
    /// they run.</summary>
    public ObservableCollection<ThemeOrderRow> Themes { get; } = new();

    /// <summary>Every video theme in the chosen project.</summary>
    public ObservableCollection<string> VideoThemes { get; } = new();

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private bool _hasVideos;
    [ObservableProperty] private string _themesHeading = "";
    [ObservableProperty] private string _videosHeading = "";

    public bool HasProjects => Projects.Count > 0;

    [ObservableProperty] private string? _project;

    private bool _quiet;

    partial void OnProjectChanged(string? value)
    {
        if (!_quiet) Refresh();
    }

    /// <summary>Open the add screen for a music theme: it asks add to a
    /// project too, because a music theme is a game file like any other (and,
    /// unlike a menu theme, one with nothing to build).</summary>
    public void Open(MusicThemeItem item)
    {
        _music = item; _video = null; _item = null;
        OpenFor("Add the music theme " + item.Name + " to a project");
    }

    public void Open(VideoThemeItem item)
    {
        _video = item; _music = null; _item = null;
        OpenFor("Add the video theme " + item.Name + " to a project");
    }

    public void Open(MenuThemeItem item)
    {
        _item = item; _video = null; _music = null;
        OpenFor("Add the menu theme " + item.Name + " to a project");
    }

    private void OpenFor(string title)
    {
        Title = title;
        Error = "";
        _main.RefreshProjects();

        Projects.Clear();
        foreach (var name in _main.ProjectNames) Projects.Add(name);
        OnPropertyChanged(nameof(HasProjects));

        // Quiet while we choose the first project, which fills the list once
        // instead of twice.
        _quiet = true;
        // The main screen's project is kept if it still exists. Otherwise the first project is
        // chosen, or null when there are none.
        Project = _main.Project is { } current && Projects.Contains(current)
            ? current
            : Projects.FirstOrDefault();
        _quiet = false;

        Refresh();
        IsOpen = true;
    }

    private void Refresh()
    {
        Themes.Clear();
        VideoThemes.Clear();
        if ((_item is not null || _video is not null || _music is not null) &&
            ProjectSaver.Find(_main.Link, Project) is { } project)
        {
            bool video = _video is not null;
            bool music = _music is not null;
            string? mine = music ? MusicThemeLibrary.IdOf(_music!)
                : video ? VideoThemeLibrary.IdOf(_video!) : MenuThemeLibrary.IdOf(_item!);
            string mineName = music ? _music!.Name : video ? _video!.Name : _item!.Name;
            bool listed = false;
            foreach (var copy in ProjectPlaces.OnInOrder(project))
            {
                bool isVideo = MenuThemeLibrary.IsVideoTheme(copy);
                bool isTheme = MenuThemeLibrary.IsTheme(copy);
                // Music orders against music themes only: a game file
                // belongs to no order but its own.
                bool same = music ? MenuThemeLibrary.IsMusicTheme(copy) : video ? isVideo : isTheme;
                if (same)
                {
                    // With no id for our theme, no row in the project is taken as ours.
                    bool here = mine is not null && copy.Id == mine;
                    listed |= here;
                    Themes.Add(new ThemeOrderRow
                    {
                        Name = here ? mineName : copy.Name,
                        Copy = copy,
                        IsThis = here,
                    });
                }
                else if (!music && (video ? isTheme : isVideo))
                    VideoThemes.Add(copy.Name);
            }
            // A theme not yet in the project goes at the end of the list, so it runs last unless
            // it is moved.
            if (!listed)
                Themes.Add(new ThemeOrderRow { Name = mineName, Copy = null, IsThis = true });

            string up = project.Name.ToUpperInvariant();
            ThemesHeading = music
                ? "MUSIC THEMES IN " + up
                : video ? "VIDEO THEMES IN " + up : "MENU THEMES IN " + up;
            // A music theme orders no videos.
            VideosHeading = video ? "MENU THEMES IN " + up : "VIDEO THEMES IN " + up;
            HasVideos = VideoThemes.Count > 0;
        }
    }

    /// <summary>Move a theme one place, for the arrows and the keyboard alike.</summary>
    public void Move(ThemeOrderRow row, int to)
    {
        // A row that is not in the list gives -1 and nothing moves.
        int from = Themes.IndexOf(row);
        // The target is clamped to the list, so an arrow at either end lands on the same place and
        // the check below makes it a no-op.
        to = Math.Clamp(to, 0, Themes.Count - 1);
        if (from < 0 || from == to) return;
        Themes.Move(from, to);
    }

    [RelayCommand]
    private void Cancel() => IsOpen = false;

    [RelayCommand]
    private void Confirm()
    {
        Error = "";
        if ((_item is null && _video is null && _music is null) ||
            ProjectSaver.Find(_main.Link, Project) is not { } project)
        {
            // The same message covers having no theme chosen, and it asks for a link before a
            // project.
            Error = _main.Link is null ? "Link the recomp first (Linked games)."
                : "Make a project first, on the settings app's Play page.";
            return;
        }
        string author = _main.Author;

        string name; string id;
        ProjectSaver.Plan plan;
        if (_music is { } music)
        {
            // No build, no game-version check: the file ships as the user
            // picked it (or recolored it in the editor), and its one identity
            // check is the attestation at home.
            var faults = MusicThemeLibrary.Checks(_main.Home, _main.Link, music);
            if (faults is { Count: > 0 })
            {
                Error = "Fix its checks first: " + string.Join(" ", faults);
                return;
            }
            name = music.Name;
            id = MusicThemeLibrary.IdFor(music, author);
            plan = ProjectSaver.PlanFor(music.Name, project, id);
            var (json, out_files) = MusicThemeLibrary.Mod(_main.Home, _main.Link, music, id,
                author, ProjectSaver.NextVersion(plan));
            if (ProjectSaver.SaveFiles(plan, json, out_files, music.Name) is { } bad)
            {
                Error = bad;
                return;
            }
        }
        else if (_video is { } video)
        {
            var faults = VideoThemeLibrary.Checks(_main.Home, _main.Link, video);
            if (faults is { Count: > 0 })
            {
                Error = "Fix its checks first: " + string.Join(" ", faults);
                return;
            }
            name = video.Name;
            id = VideoThemeLibrary.IdFor(video, author);
            plan = ProjectSaver.PlanFor(video.Name, project, id);
            var (json, out_files) = VideoThemeLibrary.Mod(_main.Home, _main.Link, video, id,
                author, ProjectSaver.NextVersion(plan));
            if (ProjectSaver.SaveFiles(plan, json, out_files, video.Name) is { } bad)
            {
                Error = bad;
                return;
            }
        }
        else
        {
            MenuThemeItem item = _item!;
            if (item.Problem.Length > 0)
            {
                Error = item.Problem;
                return;
            }
            name = item.Name;
            id = MenuThemeLibrary.IdFor(item, author);
            plan = ProjectSaver.PlanFor(item.Name, project, id);
            var (json, out_files) = MenuThemeLibrary.Mod(item, id, author,
                ProjectSaver.NextVersion(plan));
            if (ProjectSaver.SaveFiles(plan, json, out_files, item.Name) is { } bad)
            {
                Error = bad;
                return;
            }
        }

        // And onto its order, where it belongs.
        try
        {
            // Only the row being added can lack a copy, and that row always has IsThis set, so it
            // takes the folder the save planned.
            var order = Themes.Select(t => t.IsThis ? plan.FolderName : t.Copy!.FolderName).ToList();
            SetOrder(project, order);
        }
        catch (Exception err)
        {
            // The files are already saved by this point, so only the order is missing.
            Error = "It is in " + project.Name + ", but the order couldn't be written: " + err.Message;
            return;
        }

        // The main screen switches to the project only after the save and the order have both gone
        // through.
        _main.Project = project.Name;
        IsOpen = false;
        if (_music is not null)
        {
            _main.Music.ShowPlaces();
            _main.Message = $"The music theme {name} is in {project.Name}: start the game with {project.Name} to hear it.";
        }
        else if (_video is not null)
        {
            _main.Videos.ShowPlaces();
            _main.Message = $"The video theme {name} is in {project.Name}: start the game with {project.Name} to see it.";
        }
        else
        {
            _main.Menus.ShowPlaces();
            _main.Message = $"The menu theme {name} is in {project.Name}: start the game with {project.Name} to see it.";
        }
    }

    /// <summary>Put a project's themes in the given order, as it runs.
    /// The project.json does not store mod orders: it stores one list, and a
    /// mod's place in it is its number. We keep everything else's place and
    /// only trade the themes among themselves, so a broken entry elsewhere in
    /// the file is never touched.</summary>
    private static void SetOrder(GameProject project, IReadOnlyList<string> folders)
    {
        string path = Path.Combine(project.Folder, "project.json");
        // An empty file parses to null and becomes an empty object, which then stops at the check
        // below.
        var root = JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject();
        // With no mods list there is nothing to reorder, and nothing is written.
        if (root["mods"] is not JsonArray mods) return;

        var copies = ProjectSaver.Copies(project);
        // Which themes are in the file, and where.
        var slots = new List<int>();
        for (int i = 0; i < mods.Count; i++)
        {
            // Entries that are not strings belong to no theme and keep their place.
            if (mods[i] is not JsonValue v || !v.TryGetValue(out string? entry)) continue;
            // The slot is kept in file order, not in the order of the folders. An entry may match
            // by folder name, id or name, but it is rewritten below as the folder name.
            if (TakenBy() >= 0) slots.Add(i);

            int TakenBy()
            {
                for (int f = 0; f < folders.Count; f++)
                {
                    // A folder with no copy in the project matches no entry at all.
                    var copy = copies.FirstOrDefault(c =>
                        c.FolderName.Equals(folders[f], StringComparison.OrdinalIgnoreCase));
                    if (copy is not null && (entry.Equals(copy.FolderName, StringComparison.OrdinalIgnoreCase)
                        || entry.Equals(copy.Id, StringComparison.OrdinalIgnoreCase)
                        || entry.Equals(copy.Name, StringComparison.OrdinalIgnoreCase))) return f;
                }
                return -1;
            }
        }
        // Every theme in the list must own exactly one string entry. If one has none, for example
        // a folder with no copy in the project, or an entry counted twice, the counts differ and
        // the file is left as it was.
        if (slots.Count != folders.Count) return;
        // The found slots keep their file positions and only their contents trade. With slots 2, 5
        // and 7 and folders B, A, C, entry 2 becomes B, 5 becomes A and 7 becomes C, and entries
        // 3, 4 and 6 are untouched.
        for (int i = 0; i < slots.Count; i++) mods[slots[i]] = folders[i];

        // The new text goes to a side file that then replaces project.json in one move, so a write
        // that fails midway leaves the old file whole.
        string tmp = path + ".new";
        File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>One take for the picker and the editor: a small solid dot per
/// attire, dimmed for a take, ringed for the one being chosen (or edited).</summary>
public sealed record SpotDot(bool Taken, bool Picked, bool Here, string Tip);

/// <summary>One character for the picker and the editor: a near-square portrait
/// in fixed letters, nothing but the dots under it. A take's full name shows on
/// the dot's own tip.</summary>
public sealed class SpotTile
{
    public required string Name { get; init; }
    public required string Full { get; init; }
    public required int Attires { get; init; }
    public string Who { get; init; } = "";
    public required IReadOnlyList<SpotDot> Dots { get; init; }
    public required bool IsPicked { get; init; }
    public bool IsHere { get; init; }
    public bool AnyTaken => Dots.Any(d => d.Taken);
    public required IRelayCommand Pick { get; init; }
    /// <summary>
    /// With one attire this reads "Full, 1 attire", then one line for each dot that is taken or is
    /// the one here.
    /// </summary>
    public string Tip =>
        $"{Full}, {Attires} attire{(Attires == 1 ? "" : "s")}" +
        string.Concat(Dots.Where(d => d.Taken || d.Here).Select(d => "\n" + d.Tip));
}
