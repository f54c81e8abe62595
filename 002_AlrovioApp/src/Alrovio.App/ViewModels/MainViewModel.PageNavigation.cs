/*
 * Navigation for the main window works through one integer, PageIndex, and a family of boolean
 * properties that compare it against page constants so views can show the matching page. Open
 * methods build a fresh child view model for the chosen item and then switch PageIndex. Close
 * methods capture the item's folder or name first, return to the list page, drop the child view
 * model and reload that list with the captured value. Game data is loaded lazily and cached, and
 * every read of the game object here runs under a lock on that object. Environment variables drive
 * helpers that set up pages for screenshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.Core;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Alrovio.App.Services;
using Game = Alrovio.Core.MoveFormat.Game;
namespace Alrovio.App.ViewModels
{
    /// <summary>The whole app.</summary>
    public partial class MainViewModel : ObservableObject
    {
        public bool IsVideosParts => IsBuildList && IsVideosKind;
        public bool IsMusicParts => IsBuildList && IsMusicKind;
        public bool IsWide => !IsNarrow;
        public bool ShowImportButton => IsBuildSide && !IsNarrow;
        /// <summary>Pick-grid squares; null when the game isn't available.</summary>
        public async Task<IReadOnlyList<(int Record, int Attires)>?> SelectGridAsync()
        {
            // Any exception, from loading the game or from SelectGrid itself, is swallowed and
            // turned into null, so callers only see null for "game not available".
            try
            {
                var (game, _, _) = await LoadGameAsync();
                // The game instance is locked here as in every other read in this file, including
                // the Task.Run reads, so two threads never use it at once.
                lock (game) return game.SelectGrid();
            }
            catch { return null; }
        }
        public bool IsBlenderPlugin => PageIndex == BlenderPluginPage;
        public bool IsMenus => PageIndex == MenusPage;
        public bool IsMenuTheme => PageIndex == MenuThemePage;
        /// <summary>
        /// True on both the list page and its theme page, so the Menus navigation entry stays
        /// marked while a theme is being edited; the other Nav properties follow the same pattern.
        /// </summary>
        public bool IsMenusNav => PageIndex == MenusPage || PageIndex == MenuThemePage;
        [RelayCommand]
        private void ShowMenus() => PageIndex = MenusPage;
        public void OpenMenuTheme(MenuThemeItem item)
        {
            // A new theme view model is built on every open, and it is assigned before PageIndex
            // changes, so anything reacting to the page switch already sees the new theme.
            MenuTheme = new MenuThemeViewModel(this, item);
            PageIndex = MenuThemePage;
        }
        public void CloseMenuTheme()
        {
            // The folder is read before MenuTheme is cleared, because afterwards there is nothing
            // left to read it from; it is null when no theme was open, and Reload then gets null.
            var folder = MenuTheme?.Item.Folder;
            PageIndex = MenusPage;
            MenuTheme = null;
            Menus.Reload(folder);
        }
        public bool IsVideos => PageIndex == VideosPage;
        public bool IsVideoTheme => PageIndex == VideoThemePage;
        public bool IsVideosNav => PageIndex == VideosPage || PageIndex == VideoThemePage;
        public bool IsVideoFiles => PageIndex == VideoFilesPage;
        [RelayCommand]
        private void ShowVideos() => PageIndex = VideosPage;
        [RelayCommand]
        private void ShowVideoFiles() => PageIndex = VideoFilesPage;
        public bool IsMusic => PageIndex == MusicPage;
        public bool IsMusicTheme => PageIndex == MusicThemePage;
        public bool IsMusicNav => PageIndex == MusicPage || PageIndex == MusicThemePage;
        public bool IsMusicFiles => PageIndex == MusicFilesPage || PageIndex == ImportMusicPage;
        public bool IsMusicSong => PageIndex == MusicSongPage;
        public bool IsMusicFilesPage => PageIndex == MusicFilesPage;
        [RelayCommand]
        private void ShowMusic() => PageIndex = MusicPage;
        [RelayCommand]
        private void ShowMusicFiles() => PageIndex = MusicFilesPage;
        public void OpenMusicTheme(MusicThemeItem item)
        {
            MusicTheme = new MusicThemeViewModel(this, item);
            PageIndex = MusicThemePage;
        }
        public void CloseMusicTheme()
        {
            var folder = MusicTheme?.Item.Folder;
            // The preview is disposed while MusicTheme still refers to it; once the property is
            // set to null this class has no way left to reach it.
            MusicTheme?.Preview?.Dispose();
            PageIndex = MusicPage;
            MusicTheme = null;
            Music.Reload(folder);
        }
        /// <summary>
        /// Uses the current page as the back page, so closing the song returns to wherever it was
        /// opened from.
        /// </summary>
        public void OpenMusicSong(MusicFileItem item) => OpenMusicSong(item, PageIndex);
        public void OpenMusicSong(MusicFileItem item, int backPage)
        {
            MusicSong = new MusicSongViewModel(this, item, backPage);
            PageIndex = MusicSongPage;
        }
        public void CloseMusicSong(int backPage)
        {
            var name = MusicSong?.Item.Name;
            PageIndex = backPage;
            MusicSong = null;
            // Returning to the theme page refreshes the open theme rather than reloading the file
            // list. For example, a song opened from MusicThemePage closes with backPage equal to
            // MusicThemePage and calls MusicTheme.Refresh(); any other back page reloads
            // MusicFiles with the song's name.
            if (backPage == MusicThemePage) MusicTheme?.Refresh();
            else MusicFiles.Reload(name);
        }
        public void OpenVideoTheme(VideoThemeItem item)
        {
            // The previous theme view model is told to leave before it is replaced, so it doesn't
            // go on running alongside the new one.
            VideoTheme?.Leave();
            VideoTheme = new VideoThemeViewModel(this, item);
            PageIndex = VideoThemePage;
        }
        public void CloseVideoTheme()
        {
            var folder = VideoTheme?.Item.Folder;
            VideoTheme?.Preview?.Dispose();
            PageIndex = VideosPage;
            VideoTheme = null;
            Videos.Reload(folder);
        }
        [RelayCommand]
        private void ShowBlenderPlugin() => PageIndex = BlenderPluginPage;
        public bool IsArenaModels => PageIndex == ArenaModelsPage;
        public bool IsSounds => PageIndex == SoundsPage;
        public bool IsSoundSetEditor => PageIndex == SoundSetEditorPage;
        public bool IsSoundsNav => PageIndex == SoundsPage || PageIndex == SoundSetEditorPage;
        public bool IsFlyIns => PageIndex == FlyInsPage;
        public bool IsFlyInEditor => PageIndex == FlyInEditorPage;
        public bool IsFlyInsNav => PageIndex == FlyInsPage || PageIndex == FlyInEditorPage;
        public bool IsArenas => PageIndex == ArenasPage;
        public bool IsArenaEditor => PageIndex == ArenaEditorPage;
        public bool IsArenasNav => PageIndex == ArenasPage || PageIndex == ArenaEditorPage;
        public bool IsStagePictures => PageIndex == StagePicturesPage;
        public void OpenArena(ArenaItem item)
        {
            ArenaEditor = new ArenaEditorViewModel(this, item);
            PageIndex = ArenaEditorPage;
        }
        public void CloseArena()
        {
            var folder = ArenaEditor?.Item.Folder;
            PageIndex = ArenasPage;
            ArenaEditor = null;
            Arenas.Reload(folder);
        }
        [RelayCommand]
        private void ShowArenas() => PageIndex = ArenasPage;
        [RelayCommand]
        private void ShowStagePictures() => PageIndex = StagePicturesPage;
        [RelayCommand]
        private void ShowArenaModels() => PageIndex = ArenaModelsPage;
        [RelayCommand]
        private void ShowFlyIns() => PageIndex = FlyInsPage;
        [RelayCommand]
        private void ShowSoundSets() => PageIndex = SoundsPage;
        public void OpenSoundSet(SoundSetItem item)
        {
            // Playback is stopped and any earlier editor detached before the new editor is built,
            // so no sound from the last set keeps playing into the new page.
            SoundPlayback.Stop();
            SoundSetEditor?.Detach();
            SoundSetEditor = new SoundSetEditorViewModel(this, item);
            PageIndex = SoundSetEditorPage;
        }
        public void CloseSoundSet()
        {
            var folder = SoundSetEditor?.Item.Folder;
            SoundPlayback.Stop();
            SoundSetEditor?.Detach();
            PageIndex = SoundsPage;
            SoundSetEditor = null;
            Sounds.Reload(folder);
        }
        public void OpenFlyIn(FlyInItem item)
        {
            FlyInEditor?.Stop();
            FlyInEditor = new FlyInEditorViewModel(this, item);
            PageIndex = FlyInEditorPage;
        }
        public void CloseFlyIn()
        {
            var folder = FlyInEditor?.Item.Folder;
            FlyInEditor?.Stop();
            PageIndex = FlyInsPage;
            FlyInEditor = null;
            FlyIns.Reload(folder);
        }
        public void ShowStagePicturesTab(PictureKind kind)
        {
            // Clearing ArenaEditor means that jumping to stage pictures from the arena editor
            // discards that editor.
            ArenaEditor = null;
            // Array.IndexOf gives -1 when the kind isn't in StagePictures.Kinds, and Math.Max
            // clamps that to 0, so an unknown kind opens the first tab.
            var index = Math.Max(0, Array.IndexOf(StagePictures.Kinds, kind));
            // When the tab is already selected, setting KindIndex would not change its value, so
            // Reload is called instead and the tab's contents are read again either way.
            if (StagePictures.KindIndex == index) StagePictures.Reload();
            else StagePictures.KindIndex = index;
            PageIndex = StagePicturesPage;
        }
        public bool IsAnimations => PageIndex == AnimationsPage;
        public bool IsEditor => PageIndex == EditorPage;
        public bool IsAnimationsNav => PageIndex == AnimationsPage || PageIndex == EditorPage;
        public bool IsWrestlers => PageIndex == WrestlersPage;
        public bool IsWrestlerEditor => PageIndex == WrestlerEditorPage;
        public bool IsWrestlersNav => PageIndex == WrestlersPage || PageIndex == WrestlerEditorPage;
        public bool IsRoster => PageIndex == RosterPage;
        public bool IsRosterEditor => PageIndex == RosterEditorPage;
        public bool IsRosterNav => PageIndex == RosterPage || PageIndex == RosterEditorPage;
        public bool IsModels => PageIndex == ModelsPage;
        public bool IsPictures => PageIndex == PicturesPage;
        public void OpenRosterWrestler(RosterWrestler item)
        {
            RosterEditor = new RosterEditorViewModel(this, item);
            PageIndex = RosterEditorPage;
        }
        public void CloseRosterWrestler()
        {
            var folder = RosterEditor?.Item.Folder;
            PageIndex = RosterPage;
            RosterEditor = null;
            Roster.Reload(folder);
        }
        /// <summary>The model shown in the profile preview when a wrestler is opened from an attire.</summary>
        public PreviewPick? ProfilePreviewPick { get; set; }
        public async Task OpenWrestlerAsync(WrestlerItem item, bool fromAttire = false, string? attireModel = null)
        {
            // Remembers where the profile was opened from: the roster editor when it was the
            // current page, the wrestler list in every other case.
            _profileBack = PageIndex == RosterEditorPage ? RosterEditorPage : WrestlersPage;
            // A drawable preview model is looked up only when the profile is opened from an
            // attire; otherwise there's no preview pick.
            var drawn = fromAttire ? PreviewModelChoices.Drawable(Home, attireModel) : null;
            ProfilePreviewPick = drawn == null ? null : PreviewPick.Custom(drawn.FolderName);
            GamePick? pick = null;
            IReadOnlyList<GameAttire>? loaded = null;
            if (fromAttire)
            {
                // Game attires are read only when the attire model parses as a game pick, so a
                // custom model never triggers a game read.
                pick = GamePick.Parse(attireModel);
                loaded = pick != null ? await TryGameAttiresAsync() : null;
            }
            if (loaded != null)
            {
                // pick is non-null here, because loaded is only set when pick parsed.
                var worn = pick!.Find(loaded);
                if (worn != null)
                {
                    try
                    {
                        // The first attire choice whose chunk matches the worn attire's model
                        // chunk replaces the custom preview; if reading choices fails, the earlier
                        // pick is kept.
                        var choice = (await AttiresAsync()).FirstOrDefault((AttireChoice c) => c.Chunk == worn.ModelChunk);
                        if (choice != null) ProfilePreviewPick = PreviewPick.Game(choice);
                    }
                    catch { }
                }
            }
            try
            {
                var facts = await Wrestlers.LoadFactsAsync();
                // A null result means the game facts couldn't be read; the message carries
                // Wrestlers.GameProblem and the page is left unchanged.
                if (facts == null)
                {
                    Message = "The wrestler profile couldn't be opened: " + Wrestlers.GameProblem;
                    return;
                }
                WrestlerEditor = new WrestlerEditorViewModel(this, item, facts);
                PageIndex = WrestlerEditorPage;
            }
            catch (Exception ex) { Message = "The wrestler profile couldn't be opened: " + ex.Message; }
        }
        /// <summary>
        /// When the profile will return to the roster editor, the back button shows that wrestler's
        /// name; otherwise it shows the generic list label.
        /// </summary>
        public string ProfileBackText => _profileBack == RosterEditorPage && RosterEditor is { } r ? "‹ " + r.Name : "‹ Wrestler Profiles";
        public void CloseWrestler()
        {
            PageIndex = _profileBack;
            WrestlerEditor = null;
            // The roster editor is rebuilt from the entry read again from disk, so changes saved
            // in the profile show up; if the read returns null, the old item is reused.
            if (_profileBack == RosterEditorPage && RosterEditor is { } editor) RosterEditor = new RosterEditorViewModel(this, RosterLibrary.Read(Home, editor.Item.Folder) ?? editor.Item);
        }
        public async Task OpenEditorAsync(WorkItem item)
        {
            try
            {
                var (game, cat, endings) = await LoadGameAsync();
                // The skeleton and ranges are built once and cached in fields, each on a worker
                // thread while holding the game lock; Stats is cached the same way through its
                // property.
                _skeleton ??= await Task.Run(() => { lock (game) return Skeleton.Load(game); });
                _ranges ??= await Task.Run(() => { lock (game) return new GameRanges(game, cat); });
                if (Stats == null) Stats = await Task.Run(() => { lock (game) return new GameStats(game, cat); });
                // The editor is only created and the page only switched after every load has
                // succeeded; any failure leaves the page as it was and sets Message.
                Editor = new EditorViewModel(this, item, _skeleton, endings, _ranges);
                PageIndex = EditorPage;
            }
            catch (Exception ex) { Message = "It couldn't be opened: " + ex.Message; }
        }
        /// <summary>Opens an animation's editor for its preview, without switching pages and without counting as the open animation.</summary>
        public async Task<EditorViewModel?> PreviewEditorAsync(WorkItem item)
        {
            // Same loading and caching as OpenEditorAsync, but with no try/catch, so load failures
            // reach the caller, and neither Editor nor PageIndex is touched.
            var (game, cat, endings) = await LoadGameAsync();
            _skeleton ??= await Task.Run(() => { lock (game) return Skeleton.Load(game); });
            _ranges ??= await Task.Run(() => { lock (game) return new GameRanges(game, cat); });
            if (Stats == null) Stats = await Task.Run(() => { lock (game) return new GameStats(game, cat); });
            return new EditorViewModel(this, item, _skeleton, endings, _ranges);
        }
        public GameStats? Stats { get; private set; }
        public void CloseEditor() { PageIndex = AnimationsPage; Editor = null; }
        /// <summary>
        /// Both properties are true on either of the two pages, so they change together.
        /// </summary>
        public bool IsLinkedGames => PageIndex == LinkedPage || PageIndex == SettingsPage;
        public bool IsSettings => PageIndex == LinkedPage || PageIndex == SettingsPage;
        /// <summary>
        /// Arenas, fly-ins, sound sets, stage pictures and arena models are all reloaded together
        /// whenever arenas change.
        /// </summary>
        public void ArenasChanged()
        {
            Arenas.Reload();
            FlyIns.Reload();
            Sounds.Reload();
            StagePictures.Reload();
            ArenaModels.Reload();
        }
        [RelayCommand]
        private void ShowAnimations() => PageIndex = AnimationsPage;
        [RelayCommand]
        private void ShowWrestlers() => PageIndex = WrestlersPage;
        [RelayCommand]
        private void ShowRoster() => PageIndex = RosterPage;
        [RelayCommand]
        private void ShowModels() => PageIndex = ModelsPage;
        [RelayCommand]
        private void ShowPictures() => PageIndex = PicturesPage;
        public void ShowPicturesTab(PictureKind kind)
        {
            // Here the enum value itself is the tab index, unlike stage pictures, which look the
            // kind up in a list. The same reload-if-already-selected rule applies.
            if (Pictures.KindIndex == (int)kind) Pictures.Reload();
            else Pictures.KindIndex = (int)kind;
            PageIndex = PicturesPage;
        }
        [RelayCommand]
        private void ShowLinked() => PageIndex = LinkedPage;
        [RelayCommand]
        private void ShowSettings() => PageIndex = SettingsPage;
        /// <summary>Opens the Work folder, creating it first.</summary>
        [RelayCommand]
        private void OpenWorkFolder()
        {
            // CreateDirectory does nothing when the folder exists, so the folder is always present
            // before the file manager is asked to open it.
            Directory.CreateDirectory(Home.Work);
            OpenFolder(Home.Work);
        }
        public string WorkFolder => Home.Work;
        public string Version
        {
            get
            {
                var v = typeof(MainViewModel).Assembly.GetName().Version;
                return "v" + (v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.1.0");
            }
        }
        /// <summary>Opens a folder in the OS file manager.</summary>
        public static void OpenFolder(string path)
        {
            try
            {
                // With UseShellExecute the path goes to the operating system's default handler
                // instead of being run as a program; any failure to start it is ignored.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch { }
        }
        /// <summary>For screenshots only: when ALROVIO_SHOT_REPLACE names a slot, the project that opens points the part there.</summary>
        private void PickForShot()
        {
            // Unset or empty leaves the add-to-project dialog untouched.
            var target = Environment.GetEnvironmentVariable("ALROVIO_SHOT_REPLACE");
            if (string.IsNullOrEmpty(target)) return;
            // "new" switches the dialog out of replace mode instead of picking a tile.
            if (target == "new") { AddToProject.IsReplace = false; return; }
            // Picks the first tile whose name matches case-insensitively; when none matches,
            // nothing happens.
            AddToProject.Tiles.FirstOrDefault(t => t.Name.Equals(target, StringComparison.OrdinalIgnoreCase))?.Pick.Execute(null);
        }
        /// <summary>Sample pages for screenshots only: selects the saved theme or file the named sample describes before the page is drawn.</summary>
        private async Task ShowMusicSampleAsync(string page)
        {
            // The dialog mode is read once and used by both the music-files branch and the
            // music-themes branch.
            var mode = EnvironmentValue("ALROVIO_SHOT_DIALOG");
            // These three sample pages all start from the music files list; every other value goes
            // to the music themes list below.
            if (page is "musicfiles" or "musicsong" or "exportsong")
            {
                PageIndex = MusicFilesPage;
                if (EnvironmentValue("ALROVIO_SHOT_MUSICFILE") is { } file && MusicFiles.Rows.FirstOrDefault(r => r.Name.Equals(file, StringComparison.OrdinalIgnoreCase)) is { } row) MusicFiles.Selected = row;
                // ALROVIO_SHOT_ADD holds several file paths separated by semicolons, and they are
                // added as one batch.
                if (EnvironmentValue("ALROVIO_SHOT_ADD") is { } batch) MusicFiles.AddFiles(batch.Split(';'));
                switch (mode)
                {
                    case "rename": MusicFiles.AskRenameCommand.Execute(null); break;
                    case "duplicate": MusicFiles.AskDuplicateCommand.Execute(null); break;
                    case "delete": MusicFiles.AskDeleteCommand.Execute(null); break;
                }
                if (page == "exportsong" && MusicFiles.Selected is { } exported) Share.OpenExport(exported.Item);
                if (page == "musicsong" && MusicFiles.Selected is { } open)
                {
                    OpenMusicSong(open.Item, MusicFilesPage);
                    // Waits 1.2 seconds after opening the song before seeking or zooming.
                    await Task.Delay(1200);
                    // Parsed with the invariant culture, so "12.5" means twelve and a half on any
                    // system locale; a value that isn't a number throws.
                    if (EnvironmentValue("ALROVIO_SHOT_SEEK") is { } seek) MusicSong.SeekTo(double.Parse(seek, System.Globalization.CultureInfo.InvariantCulture));
                    if (EnvironmentValue("ALROVIO_SHOT_ZOOM") is { } zoom) MusicSong.Zoom = double.Parse(zoom, System.Globalization.CultureInfo.InvariantCulture);
                    // Polls every 100 ms, at most 300 times (about 30 seconds), while the song has
                    // names but no box match yet; songs without names don't wait.
                    for (int i = 0; i < 300 && MusicSong.HasNames && MusicSong.BoxMatch == null; i++) await Task.Delay(100);
                }
                await Task.Delay(1200);
                return;
            }
            // Every page not handled above starts from the music themes list, with the named theme
            // selected when one matches.
            PageIndex = MusicPage;
            if (EnvironmentValue("ALROVIO_SHOT_MUSIC") is { } theme && Music.Rows.FirstOrDefault(r => r.Name.Equals(theme, StringComparison.OrdinalIgnoreCase)) is { } row2) Music.Selected = row2;
            switch (mode)
            {
                case "rename": Music.AskRenameCommand.Execute(null); break;
                case "duplicate": Music.AskDuplicateCommand.Execute(null); break;
                case "delete": Music.AskDeleteCommand.Execute(null); break;
            }
            if (page == "createmusic") Music.CreateNewCommand.Execute(null);
            else if (page == "musictheme" && Music.Selected is { } selected)
            {
                OpenMusicTheme(selected.Item);
                if (EnvironmentValue("ALROVIO_SHOT_KEY") is { } key) MusicTheme.PickKey(key);
                if (EnvironmentValue("ALROVIO_SHOT_FILTER") == "changed") MusicTheme.OnlyChanged = true;
                if (mode == "choose") MusicTheme.ChooseCommand.Execute(null);
                // With ALROVIO_SHOT_BOX set to "box", waits in the same 100 ms by 300 loop until
                // the theme has a box match.
                if (EnvironmentValue("ALROVIO_SHOT_BOX") == "box")
                    for (int i = 0; i < 300 && MusicTheme.BoxMatch == null; i++) await Task.Delay(100);
            }
            else if (page == "addmusic" && Music.Selected is { } themed)
            {
                // The project is set before the dialog opens, so the dialog opens against the
                // chosen project.
                if (EnvironmentValue("ALROVIO_SHOT_PROJECT") is { } pick) Project = pick;
                AddMenuTheme.Open(themed.Item);
            }
            else if (page == "exportmusic" && Music.Selected is { } shared) Share.OpenExport(shared.Item);
            await Task.Delay(1200);
        }
        /// <summary>
        /// Raised and lowered around each TryGameAttiresAsync call, so it counts those reads still
        /// in progress.
        /// </summary>
        public int GameReadsPending { get; internal set; }
        /// <summary>The game's selectable wrestler and attire entries plus the standard wrestlers, read once and read again after a failure.</summary>
        private Task<IReadOnlyList<GameAttire>>? _gameAttires;
        public Task<IReadOnlyList<GameAttire>> GameAttiresAsync()
        {
            // A faulted or canceled task is dropped so the next call starts a fresh read; a
            // running or finished task is reused, so concurrent callers share one read.
            if (_gameAttires is { IsFaulted: true } or { IsCanceled: true }) _gameAttires = null;
            return _gameAttires ??= Task.Run<IReadOnlyList<GameAttire>>(async () =>
            {
                var (game, _, _) = await LoadGameAsync();
                List<GameAttire> all;
                lock (game) all = game.GameAttires().ToList();
                // Each standard wrestler becomes an attire entry keyed by its number; its render,
                // icon and logo fields get that number when the picture exists and -1 when it
                // doesn't.
                all.AddRange(StandardWrestlers.All().Select(w => new GameAttire(w.Number, w.Full, 1, 1,
                    w.Render != null ? w.Number : -1, w.Icon != null ? w.Number : -1, w.Logo != null ? w.Number : -1, w.Number)));
                return all;
            });
        }
        /// <summary>What's already been read, without reading anything.</summary>
        public IReadOnlyList<GameAttire>? GameAttiresNow => _gameAttires is { IsCompletedSuccessfully: true } done ? done.Result : null;
        /// <summary>The game's attire entries, or null when no game is linked or they can't be read.</summary>
        public async Task<IReadOnlyList<GameAttire>?> TryGameAttiresAsync()
        {
            // Without a linked game, returns null at once and never starts the read.
            if (Link == null) return null;
            // The decrement sits in finally, so the counter comes back down even when the read
            // throws and null is returned.
            GameReadsPending++;
            try { return await GameAttiresAsync(); }
            catch { return null; }
            finally { GameReadsPending--; }
        }
        /// <summary>The game's select pictures that have been read, by kind and number.</summary>
        private readonly Dictionary<(SelectPictureKind Kind, int Number), Bitmap?> _gamePictures = new();
        /// <summary>The picture, once it's been read; null until then.</summary>
        public Bitmap? GamePictureNow(SelectPictureKind kind, int number) => _gamePictures.GetValueOrDefault((kind, number));
    }
}
