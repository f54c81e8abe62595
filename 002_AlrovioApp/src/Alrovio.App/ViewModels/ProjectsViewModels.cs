using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.Text.Json.Nodes;

namespace Alrovio.App.ViewModels;

// ============================================================================
// Projects — project life is Projects + Improve.
// ============================================================================

public partial class ProjectsViewModel : ObservableObject
{
    // ========================================================================
    // THEMES

    public bool HasThemeSong => ThemeSong != null;

    /// Shows the video the open card holds. A project with no video theme
    /// plays the game's own set; a theme shows the files it replaces.
    private void ShowVideoPreview(InstalledCopy? copy)
    {
        // The key carries the copy's newest write time, so re-showing an unchanged copy does
        // nothing, while an edited copy reloads. No copy at all shares the one key "original".
        var key = copy == null ? "original" : ThemePictureKey(copy);
        if (key == _videoPreviewKey) return;
        _videoPreviewKey = key;
        // The old player is released before the rows go, so no decoder outlives the list it came
        // from.
        ThemeVideo?.Dispose();
        ThemeVideo = null;

        ThemeVideos.Clear();
        if (copy == null)
        {
            // The original set, none of them under a switch.
            foreach (var movie in VideoCatalogue.Movies)
                ThemeVideos.Add(new ThemeVideoRow { Movie = movie, Length = movie.LengthText });
            ThemeVideosTag = $"VIDEOS · {ThemeVideos.Count}";
        }
        else
        {
            // A theme replaces one file with another; only a file the game
            // knows gets a row.
            foreach (var (key2, file) in ThemeFiles(copy, "videos", "videos", "video"))
            {
                var movie = VideoCatalogue.Find(key2);
                if (movie != null) ThemeVideos.Add(new ThemeVideoRow { Movie = movie, File = file });
            }
            ThemeVideosTag = $"CHANGED · {ThemeVideos.Count}";
            // The probe walks a snapshot, so clearing ThemeVideos for another copy cannot break
            // its loop. Rows it fills may no longer be on screen.
            _ = ProbeVideosAsync([.. ThemeVideos]);
        }
        // The first row is opened as a still, not played, so merely showing a project makes no
        // sound.
        if (ThemeVideos.Count > 0) PickVideo(ThemeVideos[0], false);
    }

    /// Fills each theme video's length once ffprobe has said where it ends.
    private async Task ProbeVideosAsync(List<ThemeVideoRow> rows)
    {
        // Without ffmpeg, theme video lengths stay empty.
        if (!VideoFfmpeg.Ready(_main.Link)) return;
        foreach (var row in rows)
            if (row.File is { } path)
                row.Length = await Task.Run(() =>
                    File.Exists(path) && VideoFfmpeg.Probe(path, out _) is { } info
                        ? VideoShapes.Clock(info.Seconds) : "");
    }

    /// A tile opens the video and plays it.
    [RelayCommand]
    private void PickThemeVideo(ThemeVideoRow? row) => PickVideo(row, true);

    /// <summary>
    /// This is async void, so nothing awaits it. Every failure in building the player is caught
    /// below, leaving made as null.
    /// </summary>
    private async void PickVideo(ThemeVideoRow? row, bool play)
    {
        if (row == null) return;
        foreach (var v in ThemeVideos) v.IsOn = v == row;
        // A picked file is decoded from where it lies, so the picker never
        // blocks the window. Without ffmpeg nothing is previewed.
        var mine = ++_videoPicking;
        VideoPlayback? made = null;
        try
        {
            if (VideoFfmpeg.Ready(_main.Link))
            {
                if (row.File is { } path)
                {
                    var movie = await Task.Run(() => File.Exists(path) ? VideoFfmpeg.Probe(path, out _) : null);
                    if (movie != null)
                        made = new VideoPlayback(() => FileVideoSource.Open(path, out _, true), movie,
                            stillWidth: 640);
                }
                else made = VideoPreviews.Make(_main, row.Movie, stillWidth: 640);
            }
        }
        catch { }
        // Two picks can race; a stale result is dropped.
        if (mine != _videoPicking || !IsProjectShown)
        {
            // A player that lost the race, or came back after the project was hidden, is released
            // here; nobody else holds it.
            made?.Dispose();
            return;
        }
        ThemeVideo?.Dispose();
        ThemeVideo = made;
        // With no player, the old one is still gone and the view shows nothing.
        if (made == null) return;
        // Only a pick made while the THEMES tab is on starts playback. Otherwise the player shows
        // its still.
        if (play && IsThemes) made.Play();
        else made.ShowStill();
    }

    /// Lists the game's songs with what the theme replaces and picks one.
    private void ShowMusicPreview(InstalledCopy? copy)
    {
        var key = copy == null ? "original" : ThemePictureKey(copy);
        if (key == _musicPreviewKey) return;
        _musicPreviewKey = key;
        // Playback stops before the song is released, so no stream keeps playing from a released
        // preview.
        MusicPlayback.StopAll();
        ThemeSong?.Dispose();
        ThemeSong = null;

        // What the project replaces, keyed the way the songs are.
        var swapped = copy == null
            ? new Dictionary<string, string>()
            : ThemeFiles(copy, "music", "songs", "file").ToDictionary(f => f.key, f => f.file);

        // The game's songs in the catalogue's order, each with the file
        // that replaces it.
        ThemeSongs.Clear();
        // A song the theme leaves alone gets a null File, which later means "play the game's own".
        foreach (var song in MusicCatalogue.Songs)
            ThemeSongs.Add(new ThemeSongRow
            {
                Song = song,
                File = swapped.GetValueOrDefault(song.Key),
                Length = swapped.ContainsKey(song.Key) ? "" : song.LengthText,
            });
        ThemeSongsTag = $"SONGS · {ThemeSongs.Count}";
        // Every replaced file's length, once; a game track's own length
        // comes from the catalogue and needs no probing.
        _ = ProbeSongsAsync([.. ThemeSongs.Where(r => r.IsReplaced)]);
        // Prefers the first replaced song, then the first song. An empty catalogue passes null,
        // which PickSong ignores.
        PickSong(ThemeSongs.FirstOrDefault(r => r.IsReplaced) ?? ThemeSongs.FirstOrDefault(), false);
    }

    private static async Task ProbeSongsAsync(List<ThemeSongRow> rows)
    {
        foreach (var row in rows)
            if (row.File is { } path)
                row.Length = await Task.Run(() => File.Exists(path)
                    ? MusicMedia.Probe(path, out _)?.LengthText ?? "" : "");
    }

    /// Plays the song the tile holds: what is on it if that is a file, the
    /// game's if it is not — which is most of them.
    [RelayCommand]
    private void PickThemeSong(ThemeSongRow? row) => PickSong(row, true);

    private void PickSong(ThemeSongRow? row, bool play)
    {
        if (row == null) return;
        foreach (var s in ThemeSongs) s.IsOn = s == row;
        MusicPlayback.StopAll();
        ThemeSong?.Dispose();
        ThemeSong = null;
        // The key joins the preview key and the song key. The same song under another copy, or
        // after an edit, counts as a new pick, so peaks from the earlier one are dropped.
        var key = _musicPreviewKey + "|" + row.Song.Key;
        _songPicked = key;
        ThemeSongTitle = row.Title;
        ThemeSongLine = row.IsReplaced
            ? $"{row.Artist} · replaced by {row.Replaced}"
            : $"{row.Artist} · original";
        ThemeSongTotal = row.Song.Seconds;

        // A replacement file is decoded where it lies, the game's own song
        // from the game; the peaks are read on a worker, so the picker never
        // blocks the window.
        var link = _main.Link;
        var file = row.File;
        if (file != null)
        {
            // A listed file that is gone leaves ThemeSong null, so there is nothing to play.
            if (!File.Exists(file)) return; // a missing file gets no turntable
            ThemeSong = new MusicPreview(file, row.Song.Seconds);
            // A replacement that cannot be decoded leaves its track blank.
            _ = PeaksAsync(key, () => MusicPcm.Load(file) is { } pcm ? MusicMedia.Peaks(pcm) : null);
        }
        else if (GameMusic.Available(link))
        {
            var number = row.Song.Number;
            // Link and number are captured now. A later pick cannot change what this preview
            // decodes.
            ThemeSong = new MusicPreview(() => MusicPcm.LoadGame(link, number), row.Song.Seconds);
            _ = PeaksAsync(key, () => GameMusic.Peaks(link, number));
        }
        // ThemeSong is fresh here, so toggling starts it. It stays null when no source was found.
        if (play && IsThemes) ThemeSong?.ToggleCommand.Execute(null);
    }

    private async Task PeaksAsync(string key, Func<byte[]?> read)
    {
        byte[]? peaks;
        // A read that throws changes nothing. A read that returns null still replaces the peaks
        // and blanks the track.
        try { peaks = await Task.Run(read); }
        catch { return; }
        if (_songPicked != key) return; // another song was picked while these ran
        ThemeSongPeaks = peaks;
    }

    /// What a project's theme puts under one of the three doors: the file each
    /// name is replaced with. `listKey` is where the map of tracks hangs in
    /// the theme's own list file.
    private static List<(string key, string file)> ThemeFiles(
        InstalledCopy copy, string kind, string listKey, string fileKey)
    {
        var result = new List<(string, string)>();
        try
        {
            var modText = File.ReadAllText(Path.Combine(copy.Folder, "mod.json"));
            // mod.json must give "<kind>.list" as a string path relative to the copy, using
            // forward slashes. Anything else yields no files.
            if (JsonNode.Parse(modText)?[kind]?["list"] is not JsonValue { } listPath
                || !listPath.TryGetValue<string>(out var rel)) return result;
            var listFile = Path.Combine(copy.Folder, rel.Replace('/', Path.DirectorySeparatorChar));
            // Track files resolve beside the list file, not at the copy root. A list at
            // "videos/list.json" naming "intro.webm" points to <copy>/videos/intro.webm.
            var folder = Path.GetDirectoryName(listFile) ?? copy.Folder;

            var list = JsonNode.Parse(File.ReadAllText(listFile))?[listKey] as JsonObject;
            if (list == null) return result;
            foreach (var (key, entry) in list)
                if (entry?[fileKey] is JsonValue { } file && file.TryGetValue<string>(out var name)
                    && name.Length > 0)
                    result.Add((key, Path.Combine(folder, name.Replace('/', Path.DirectorySeparatorChar))));
        }
        catch { /* a list that will not read adds nothing more */ }
        // If reading fails partway, the entries already added are still returned.
        return result;
    }

    /// Reads what each of the three doors of this project shows.
    private void ShowThemePreviews()
    {
        ShowMenuPreview(CopyOf("menus"));
        ShowVideoPreview(CopyOf("videos"));
        ShowMusicPreview(CopyOf("music"));

        InstalledCopy? CopyOf(string kind)
            => ThemeId(kind) is { } id && _copies.TryGetValue(id, out var copy) ? copy : null;
    }
    private void StopThemePlayback()
    {
        ThemeVideo?.Pause();
        MusicPlayback.StopAll();
    }

    /// Whether the THEMES tab is on — what decides if the previews play.
    public bool IsThemes => Tab == "THEMES";

    [RelayCommand] private void ShowThemes() => Tab = "THEMES";

    /// <summary>
    /// _list must be loaded. Any kind other than menus or videos reads as music.
    /// </summary>
    private string? ThemeId(string kind) => kind switch
    {
        "menus" => _list!.Menus,
        "videos" => _list!.Videos,
        _ => _list!.Music,
    };

    private static string ThemeHeading(string kind) => ProjectConvert.Words(kind).ToUpperInvariant();

    /// What one door's library offers.
    private IEnumerable<(string name, string id, object? item, bool custom)> LibraryThemes(string kind)
        => kind switch
        {
            "menus" => MenuThemeLibrary.List(_main.Home)
                .Select(t => (t.Name, MenuThemeLibrary.IdOf(t), (object?)t, t.From == null)),
            "videos" => VideoThemeLibrary.List(_main.Home)
                .Select(t => (t.Name, VideoThemeLibrary.IdOf(t), (object?)t, t.From == null)),
            _ => MusicThemeLibrary.List(_main.Home)
                .Select(t => (t.Name, MusicThemeLibrary.IdOf(t), (object?)t, true)),
        };

    /// Reads the three themes a project holds into its three cards.
    private void ReadThemes()
    {
        Themes.Clear();
        // No library and no copies of its own is the game's set, which counts
        // for nothing.
        foreach (var kind in new[] { "menus", "videos", "music" })
        {
            var id = ThemeId(kind);
            var card = id == null
                ? new ThemeCard
                {
                    Kind = kind,
                    Heading = ThemeHeading(kind),
                    Name = "ORIGINAL " + kind.ToUpperInvariant(),
                    Source = "ORIGINAL",
                    IsGame = true,
                    Line = OriginalLine(kind),
                }
                : Read(kind, id, (from t in LibraryThemes(kind)
                        where id.Equals(t.id, StringComparison.OrdinalIgnoreCase) select t)
                        .FirstOrDefault());
            Themes.Add(card);
            if (kind == "menus") MenuThemeCard = card;
            else if (kind == "videos") VideoThemeCard = card;
            else MusicThemeCard = card;
        }
        // Previews are refreshed after the cards. Doors whose key has not changed are skipped by
        // the previews themselves.
        ShowThemePreviews();
        var changed = Themes.Count(t => t.IsChosen);
        ThemesCount = changed == 0 ? "original" : $"{changed} chosen";

        ThemeCard Read(string kind, string id, (string name, string id, object? item, bool custom) found)
        {
            _copies.TryGetValue(id, out var copy);
            // The name falls back from the copy, to the library entry, to the bare id.
            var name = copy?.Name ?? found.name ?? id;
            var source = copy == null ? "NOT IN THE PROJECT"
                : found.item == null ? "IN THIS PROJECT"
                : found.custom ? "CUSTOM" : "DOWNLOADED";
            return new ThemeCard
            {
                Kind = kind,
                Heading = ThemeHeading(kind),
                Name = name.ToUpperInvariant(),
                Source = source,
                IsCustom = source == "CUSTOM",
                Line = copy == null ? "" : ThemeLine(copy, kind),
                // The card picture is the theme's own MENU/title. Videos and
                // music have no picture opinion, so they stay empty.
                PictureKey = copy == null || kind != "menus" ? "" : ThemePictureKey(copy),
            };
        }
    }

    /// One key per copy. Path and size are not enough: replacing
    /// menus/title.png with different pixels can keep the same path and byte
    /// count, so the newest write time is part of the cache identity.
    private static string ThemePictureKey(InstalledCopy copy)
    {
        try
        {
            // Scans every file under the copy. An empty folder gives 0, so the key becomes
            // "<folder>|0".
            var newestTicks = new DirectoryInfo(copy.Folder)
                .EnumerateFiles("*", SearchOption.AllDirectories)
                .Select(f => f.LastWriteTimeUtc.Ticks)
                .DefaultIfEmpty(0)
                .Max();
            return $"{copy.Folder}|{newestTicks}";
        }
        catch
        {
            // An unreadable folder falls back to the bare path, which loses the write-time part of
            // the key.
            return copy.Folder;
        }
    }

    /// A theme's look and its handful of overrides, for the card and the
    /// previews it draws — every override path placed under the copy's
    /// menus folder.
    private static MenuLook? CopyLook(InstalledCopy copy)
    {
        try
        {
            var modText = File.ReadAllText(Path.Combine(copy.Folder, "mod.json"));
            if (JsonNode.Parse(modText)?["menus"] is not JsonObject menus) return null;
            var shared = Picking(copy.Folder, menus["shared"]?.ToString());
            var screens = new List<(string, JsonObject)>();
            if (menus["screens"] is JsonObject list)
                foreach (var (screen, node) in list)
                    screens.Add((screen, Picking(copy.Folder, node?.ToString())));
            // Overrides resolve under the copy's menus folder. "bg/a.png" becomes
            // <copy>/menus/bg/a.png.
            var folder = Path.Combine(copy.Folder, "menus");
            return MenuThemePictures.Look(shared, screens,
                inMenus => Path.Combine(folder, inMenus.Replace('/', Path.DirectorySeparatorChar)));
        }
        catch { return null; }
    }

    /// The original's number for a door's card.
    private static string OriginalLine(string kind) => kind switch
    {
        "menus" => $"{MenuCatalogue.Screens.Count(s => s.Group != "GENERAL" && s.Key != "galleries")} screens",
        "videos" => $"{VideoCatalogue.Movies.Count} videos",
        _ => $"{MusicCatalogue.Songs.Count} songs",
    };

    /// "2 screens changed", "1 song replaced" — the card's count.
    private static string Count(int n, string one, string after)
        => n == 1 ? $"1 {one} {after}" : $"{n} {one}s {after}";

    private static string ThemeLine(InstalledCopy copy, string kind)
    {
        try
        {
            var node = JsonNode.Parse(File.ReadAllText(Path.Combine(copy.Folder, "mod.json")))?[kind];
            if (kind == "menus")
            {
                // Screen files every screen uses follow the theme.
                var screens = (node?["screens"] as JsonObject)?.Count ?? 0;
                // A screen count takes precedence over the shared look.
                return screens > 0 ? Count(screens, "screen", "changed")
                    : node?["shared"] != null ? "The look every screen shares" : "";
            }
            if (node?["list"] is not JsonValue { } listPath
                || !listPath.TryGetValue<string>(out var rel)) return "";
            var list = JsonNode.Parse(File.ReadAllText(
                Path.Combine(copy.Folder, rel.Replace('/', Path.DirectorySeparatorChar))));
            // These are the same map keys ThemeFiles reads, "videos" or "songs".
            var map = list?[kind == "videos" ? "videos" : "songs"] as JsonObject;
            return map != null && map.Count > 0
                ? Count(map.Count, kind == "videos" ? "video" : "song", "replaced") : "";
        }
        catch { return ""; }
    }

    /// Sets one door's theme, saves, and re-reads the project.
    private void SetTheme(string kind, string? id)
    {
        if (kind == "menus") _list!.Menus = id;
        else if (kind == "videos") _list!.Videos = id;
        else _list!.Music = id;
        // Saves first, so the re-read and slots see the new choice.
        Save();
        ReadProject();
        ShowSlots();
    }

    /// "BACK TO GAME'S" on the open card — only ever shown while one of the
    /// project's own copies is what is in.
    [RelayCommand]
    private void BackToGamesTheme(ThemeCard? card)
    {
        // Only a card whose theme is chosen can be sent back to the game's set.
        if (card is { IsChosen: true }) SetTheme(card.Kind, null);
    }

    [RelayCommand] private void CloseThemePicker() => ThemePickerOpen = false;

    /// Covers the window with one door's choices: the game's first, then the
    /// library — custom and downloaded under their own headers — then what
    /// the project holds.
    [RelayCommand]
    private void ChangeTheme(ThemeCard? card)
    {
        if (card is null || _project is null) return;
        _themePickKind = card.Kind;
        ThemePickerTitle = ThemeHeading(card.Kind);
        var now = ThemeId(card.Kind);
        ThemePickRows.Clear();
        ThemePickRows.Add(new ThemePickRow { IsHeading = true, Text = "ORIGINAL" });
        ThemePickRows.Add(new ThemePickRow
        {
            Text = "ORIGINAL " + card.Kind.ToUpperInvariant(),
            IsGame = true,
            IsHere = now == null,
            Right = now == null ? "here now" : "",
        });

        // Sorted by name in the current culture, ignoring case, before being split into the two
        // groups.
        var library = LibraryThemes(card.Kind).OrderBy(t => t.name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        void Group(string heading, IEnumerable<(string name, string id, object? item, bool custom)> rows)
        {
            ThemePickRows.Add(new ThemePickRow { IsHeading = true, Text = heading });
            foreach (var theme in rows)
                ThemePickRows.Add(new ThemePickRow
                {
                    Text = theme.name.ToUpperInvariant(),
                    Id = theme.id,
                    IsHere = now != null && string.Equals(theme.id, now, StringComparison.OrdinalIgnoreCase),
                    Right = now != null && string.Equals(theme.id, now, StringComparison.OrdinalIgnoreCase) ? "here now" : "",
                    // The library's own entry, so choosing it installs that
                    // one and nothing else of the same name.
                    Library = theme.item,
                });
        }
        Group("CUSTOM", library.Where(t => t.custom));
        Group("DOWNLOADED", library.Where(t => !t.custom));

        // This project's own themes that no library offers — what is already
        // in the folder answers without the download screen.
        var known = (from t in library where t.id != null select t.id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var here = ProjectSaver.Copies(_project).Where(c => !known.Contains(c.Id) && ProjectConvert.ThemeKinds(c).Contains(card.Kind)).ToList();
        if (here.Count > 0)
        {
            ThemePickRows.Add(new ThemePickRow { IsHeading = true, Text = "IN THIS PROJECT" });
            foreach (var copy in here)
            {
                // When now is null, this is false for every copy.
                var same = copy.Id.Equals(now, StringComparison.OrdinalIgnoreCase);
                ThemePickRows.Add(new ThemePickRow
                {
                    Text = copy.Name.ToUpperInvariant(),
                    Id = copy.Id,
                    IsHere = same,
                    Right = same ? "here now" : "",
                });
            }
        }
        ThemePickerOpen = true;
    }

    [RelayCommand]
    private void PickTheme(ThemePickRow row)
    {
        // Headings carry no choice and are ignored.
        if (row == null || row.IsHeading || _project is not { } project) return;
        ThemePickerOpen = false;
        // _themePickKind was set when the picker opened in ChangeTheme.
        if (row.IsGame) { SetTheme(_themePickKind!, null); return; }

        var id = row.Id;
        if (row.Library != null)
        {
            // A library theme is installed into the project first.
            var (error, took) = ProjectInstall.Theme(_main, project, row.Library);
            // A failed install shows its error and leaves the door as it was. The picker is
            // already closed.
            if (error != null) { Error = error; return; }
            id = took;
        }
        // A copy already in the project is turned on where it stands.
        else if (id is { } copyId
                 && ProjectSaver.Copies(project).FirstOrDefault(c => c.Id.Equals(copyId, StringComparison.OrdinalIgnoreCase))
                     is { } copy)
            ProjectSaver.TurnOnCopy(project, copy);
        // A row with no id changes nothing. A copy id that no longer matches a copy is still set.
        if (id != null) SetTheme(_themePickKind!, id);
    }

    /// The three doors' themes in words.
    public string ThemesInWords() => string.Join(", ",
        Themes.Select(t => $"{t.Kind}: {t.Name} ({t.Source})"));
}
