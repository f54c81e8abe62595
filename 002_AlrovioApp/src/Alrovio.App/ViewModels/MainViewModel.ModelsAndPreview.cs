/*
 * Loads and caches what the settings preview draws: menu bitmaps and words, the attire list, the
 * skeleton, wrestler models, arenas and sounds. It also exposes the preview settings, read from
 * Home.LoadSettings on every get and written back through SaveSetting. Most loaders wrap their
 * work in Task.Run and cache the Task itself, so callers asking for the same item share one load.
 * Reads from the game object are made under a lock on it. StandingPairAsync pulls the attires,
 * skeleton, stance clip and two models together, and the setting getters fall back to defaults
 * when a key is missing or holds the wrong type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alrovio.App.Services;
using Alrovio.Core;
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Alrovio.Core.Sound;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

public partial class MainViewModel
{
    // The little program's own pictures, turned into bitmaps once and kept by name.
    public async Task<Bitmap?> MenuPieceAsync(MenuPiece piece)
    {
        // A null bitmap is cached too, so a piece whose texels came back null is not asked for
        // again.
        if (_menuPieces.TryGetValue(piece.Name, out var cached)) return cached;
        var texels = await MenuPieceTexelsAsync(piece);
        Bitmap? bitmap = texels is null ? null
            : ToBitmap(texels.Value.pixels, texels.Value.w, texels.Value.h);
        _menuPieces[piece.Name] = bitmap;
        return bitmap;
    }

    // The little program's own words, read from its pictures; empty when unlinked or
    // unreadable.
    public async Task<string> MenuWordsAsync(MenuPiece piece)
    {
        // Gives an empty string unless a link exists and the piece's source is "text"; any
        // exception while reading also gives an empty string.
        if (Link is null || piece.Source != "text") return "";
        try
        {
            MenuGamePictures pictures = await MenuPicturesAsync();
            // Calls into the shared pictures object are made while holding its lock.
            lock (pictures) return pictures.Text(piece.A);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Once created, this same task is handed to every later caller, with whatever result or
    /// exception it ended in.
    /// </summary>
    private Task<IReadOnlyList<AttireChoice>>? _attires;

    /// The chooser's rows: every attire in the linked game, numbered within its name,
    /// then one row for each stand-in that has a model.
    public Task<IReadOnlyList<AttireChoice>> AttiresAsync() => _attires ??= Task.Run(
        async () =>
        {
            Game game = (await LoadGameAsync()).Item1;
            IReadOnlyList<(int Number, string Full, int ModelChunk)> wrestlers;
            lock (game) wrestlers = game.Attires();
            // Counts rows per full name, and seen numbers each row as it passes; three attires
            // sharing one name become 1 of 3, 2 of 3 and 3 of 3.
            var count = wrestlers.GroupBy(r => r.Full).ToDictionary(g => g.Key, g => g.Count());
            var seen = new Dictionary<string, int>();
            var list = wrestlers.Select(r =>
            {
                seen[r.Full] = seen.GetValueOrDefault(r.Full) + 1;
                return new AttireChoice(r.Number, r.Full, seen[r.Full], count[r.Full], r.ModelChunk);
            }).ToList();
            lock (game) StandardWrestlers.FindStandIns(game);
            list.AddRange(StandardWrestlers.All().Where(w => w.Model != null).Select(
                w => new AttireChoice(w.Number, w.Full, 1, 1, w.Number)));
            return (IReadOnlyList<AttireChoice>)list;
        });

    // The game's own skeleton, loaded once and shared by every model drawn in it.
    public async Task<Skeleton> SkeletonAsync()
    {
        (Game game, Catalog catalog, IReadOnlyDictionary<int, string> titles) = await LoadGameAsync();
        // The skeleton is read under the game lock and kept in _skeleton for later calls.
        _skeleton ??= await Task.Run(() => { lock (game) return Skeleton.Load(game); });
        return _skeleton;
    }

    // One wrestler's model, loaded once per chunk: a stand-in's from its own file, else
    // the game's own chunk.
    public Task<WrsModel> ModelAsync(int chunk)
    {
        lock (_models) return _models.TryGetValue(chunk, out var cached) ? cached
            : _models[chunk] = Task.Run(async () =>
        {
            StandardWrestler? stand = StandardWrestlers.ByNumber(chunk);
            if (stand?.Model is not null) return WrsModel.Read(File.ReadAllBytes(stand.Model));
            Game game = (await LoadGameAsync()).Item1;
            byte[] bytes;
            lock (game) bytes = game.Chunk(chunk);
            return WrsModel.Read(bytes);
        });
    }

    // A whole-number setting, or the fallback when it is missing.
    private int SettingInt(string key, int fallback) =>
        Home.LoadSettings()[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out int n) ? n : fallback;

    /// <summary>
    /// Loads the whole settings object, replaces one key and saves it all back on every call.
    /// </summary>
    private void SaveSetting(string key, System.Text.Json.Nodes.JsonNode value)
    {
        var settings = Home.LoadSettings();
        settings[key] = value;
        Home.SaveSettings(settings);
    }

    // Wrestlers are drawn as models by default; off, as stick figures.
    public bool PreviewModels
    {
        // True unless the stored value is exactly the string "stick figures"; a missing or
        // non-string value means models.
        get => Home.LoadSettings()["previewAs"] is not System.Text.Json.Nodes.JsonValue v
            || !v.TryGetValue(out string? s) || s != "stick figures";
        // PreviewAsText is derived from this flag, so its change is raised as well.
        set { SaveSetting("previewAs", value ? "wrestlers" : "stick figures"); OnPropertyChanged(); OnPropertyChanged(nameof(PreviewAsText)); }
    }

    public string PreviewAsText
    {
        get => PreviewModels ? "Wrestlers" : "Stick figures";
        // Any text other than "Stick figures" turns models on.
        set => PreviewModels = value != "Stick figures";
    }

    // The settings panel's preview pair, remembered across runs as attire rows.
    public int PreviewAttacker
    {
        // Attire rows, defaulting to row 0 for the attacker and row 9 for the receiver.
        get => SettingInt("previewAttacker", 0);
        set { SaveSetting("previewAttacker", value); OnPropertyChanged(); }
    }

    public int PreviewReceiver
    {
        get => SettingInt("previewReceiver", 9);
        set { SaveSetting("previewReceiver", value); OnPropertyChanged(); }
    }

    // Each preview slot's model name, remembered across runs.
    public string? PreviewAttackerModel
    {
        get => Home.LoadSettings()["previewAttackerModel"] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out string? s) ? s : null;
        // A null value is stored as a null node, which the getter reads back as null.
        set => SaveSetting("previewAttackerModel", value is null ? null : System.Text.Json.Nodes.JsonValue.Create(value));
    }

    public string? PreviewReceiverModel
    {
        get => Home.LoadSettings()["previewReceiverModel"] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out string? s) ? s : null;
        set => SaveSetting("previewReceiverModel", value is null ? null : System.Text.Json.Nodes.JsonValue.Create(value));
    }

    // One venue's arena model, read once.
    public Task<ArenaRing> ArenaAsync(int venue)
    {
        // Same shared-task caching as models, keyed by venue.
        lock (_arenas) return _arenas.TryGetValue(venue, out var cached) ? cached
            : _arenas[venue] = Task.Run(async () =>
                ArenaRing.Read((await LoadGameAsync()).Item1, venue));
    }

    // A whole ring read from a model on disk, memoised on the file's path, size and time
    // and the textures folder's time (so swapping the model under a running app is seen too).
    public Task<ArenaRing> WholeArenaAsync(string modelFile, string texturesFolder, int sides = 4)
    {
        var file = new System.IO.FileInfo(modelFile);
        // The key joins the full path with the side count, so one file at 3 and at 4 sides caches
        // apart. A missing file contributes length 0 and a default time, and a changed size or
        // write time yields a new key and a fresh read.
        var key = (file.FullName + "|" + sides, file.Exists ? file.Length : 0L,
            file.Exists ? file.LastWriteTimeUtc : default,
            System.IO.Directory.Exists(texturesFolder) ? System.IO.Directory.GetLastWriteTimeUtc(texturesFolder) : default);
        lock (_wholeArenas)
            return _wholeArenas.TryGetValue(key, out var cached) ? cached
                : _wholeArenas[key] = Task.Run(async () =>
                {
                    Game game = (await LoadGameAsync()).Item1;
                    byte[] model = await File.ReadAllBytesAsync(modelFile);
                    // The model bytes are read asynchronously and built with the game's Elf data
                    // and pictures from the textures folder.
                    return ArenaRing.ReadModel(model, game.Elf.Span, ArenaModelLibrary.PictureSource(texturesFolder), sides);
                });
    }

    // A venue's own whole ring, read from the game once.
    public Task<ArenaRing> GameWholeArenaAsync(int venue)
    {
        // Shared-task cache per venue, separate from the arena-model cache above.
        lock (_gameWhole) return _gameWhole.TryGetValue(venue, out var cached) ? cached
            : _gameWhole[venue] = Task.Run(async () =>
                ArenaRing.ReadGameWhole((await LoadGameAsync()).Item1, venue));
    }

    /// <summary>
    /// _standing holds the last built pair and _standingFor the attacker and receiver rows it was
    /// built for.
    /// </summary>
    private Task<IReadOnlyList<PosedModel>>? _standing;
    private (int A, int R)? _standingFor;

    /// The settings' preview pair, posed in the game's standing stance (clip 10002),
    /// facing each other across the ring's middle.
    public Task<IReadOnlyList<PosedModel>> StandingPairAsync()
    {
        // The pair is read before locking; if either setting changed since the last build, a new
        // task replaces the cached one.
        var picks = (PreviewAttacker, PreviewReceiver);
        // The _models lock also guards _standing and _standingFor.
        lock (_models)
        {
            if (_standing is not null && _standingFor == picks) return _standing;
            _standingFor = picks;
            return _standing = Task.Run(async () =>
            {
                IReadOnlyList<AttireChoice> all = await AttiresAsync();
                // The attacker falls back to the first row. The receiver falls back to the second
                // row, else the attacker's, so a one-row list poses the same attire twice.
                AttireChoice? a = all.FirstOrDefault(x => x.Row == picks.Item1) ?? all.FirstOrDefault();
                AttireChoice? b = all.FirstOrDefault(x => x.Row == picks.Item2) ?? all.Skip(1).FirstOrDefault() ?? a;
                // With no attires at all, an empty list is returned.
                if (a is null || b is null) return Array.Empty<PosedModel>();
                Game game = (await LoadGameAsync()).Item1;
                Skeleton skeleton = await SkeletonAsync();
                Clip stance;
                // The stance clip is read under the game lock.
                lock (game) stance = Clip.Read(game.ClipBytes(10002), skeleton);
                WrsModel am = await ModelAsync(a.Chunk);
                WrsModel bm = await ModelAsync(b.Chunk);
                // Both stand 10.5 high at x -12 and 12, turned 90 and -90 so they face each other
                // across the middle.
                return (IReadOnlyList<PosedModel>)new[]
                {
                    ModelPose.Pose(am, stance, 0, new Start(new Vec3d(-12, 10.5, 0), 90)),
                    ModelPose.Pose(bm, stance, 0, new Start(new Vec3d(12, 10.5, 0), -90)),
                };
            });
        }
    }

    /// The preview's one fixed shot: the fight camera, stepped once over the standing
    /// pair's heads and hips.
    public static CameraShot StandingShot()
    {
        // Each followed point has its head at height 20.5 and its hip at 10.5 over the given x,
        // matching the standing pair's positions.
        static Followed F(double x) => new(new Vec3d(x, 20.5, 0), new Vec3d(x, 10.5, 0), true);
        return new FightCamera(0).Step(new[] { F(-12), F(12) });
    }

    // The preview's backdrop: an arena by default, else plain lines.
    public bool PreviewArena
    {
        // An arena unless the stored value is exactly "lines".
        get => Home.LoadSettings()["previewRing"] is not System.Text.Json.Nodes.JsonValue v
            || !v.TryGetValue(out string? s) || s != "lines";
        set { SaveSetting("previewRing", value ? "arena" : "lines"); OnPropertyChanged(); OnPropertyChanged(nameof(RingText)); }
    }

    public int PreviewVenue
    {
        // Clamped to a valid index into Names; with six names, a stored 50 gives 5.
        get => Math.Clamp(SettingInt("previewArena", 0), 0, ArenaRing.Names.Count - 1);
        set { SaveSetting("previewArena", value); OnPropertyChanged(); OnPropertyChanged(nameof(SettingsArena)); }
    }

    public bool PreviewGuides
    {
        // Guides are on unless a stored boolean says false.
        get => Home.LoadSettings()["previewGuides"] is not System.Text.Json.Nodes.JsonValue v
            || !v.TryGetValue(out bool b) || b;
        set => SaveSetting("previewGuides", value);
    }

    public string RingText
    {
        get => PreviewArena ? "An arena" : "Lines";
        set => PreviewArena = value == "An arena";
    }

    public static IReadOnlyList<string> ArenaNames => ArenaRing.Names;

    public string SettingsArena
    {
        get => ArenaRing.Names[PreviewVenue];
        set
        {
            // A name not in the list is ignored.
            int index = ArenaRing.Names.ToList().IndexOf(value);
            if (index >= 0) PreviewVenue = index;
        }
    }

    private Task<SoundLibrary>? _sounds;

    // The game's sounds, opened once.
    public Task<SoundLibrary> SoundsAsync() => _sounds ??= Task.Run(async () =>
        SoundLibrary.Open((await LoadGameAsync()).Item1));

    public bool SoundOn
    {
        // Sound is on unless a stored boolean says false.
        get => Home.LoadSettings()["soundOn"] is not System.Text.Json.Nodes.JsonValue v
            || !v.TryGetValue(out bool b) || b;
        set => SaveSetting("soundOn", value);
    }

    public double SoundVolume
    {
        get => Home.LoadSettings()["soundVolume"] is System.Text.Json.Nodes.JsonValue v
            && v.TryGetValue(out double d) && d >= MinVolume ? Math.Min(d, 1) : 0.8;
        set => SaveSetting("soundVolume", Math.Round(Math.Clamp(value, MinVolume, 1), 2));
    }

    public double PanelWidth
    {
        get => Home.LoadSettings()["panelWidth"] is System.Text.Json.Nodes.JsonValue v
            && v.TryGetValue(out double d) && d >= MinPanelWidth ? d : DefaultPanelWidth;
        set => SaveSetting("panelWidth", Math.Round(Math.Max(MinPanelWidth, value)));
    }

    public AttireChoice? SettingsAttacker
    {
        // Null when the loaded attire list has no row matching the stored one.
        get => AttireList.FirstOrDefault(a => a.Row == PreviewAttacker);
        // Null selections are ignored, leaving the stored row as it was.
        set { if (value is not null) PreviewAttacker = value.Row; }
    }

    public AttireChoice? SettingsReceiver
    {
        get => AttireList.FirstOrDefault(a => a.Row == PreviewReceiver);
        set { if (value is not null) PreviewReceiver = value.Row; }
    }

    public async Task LoadAttireListAsync()
    {
        // Does nothing when unlinked; any failure is swallowed and leaves AttireList as it was.
        if (!IsLinked) return;
        try
        {
            AttireList = await AttiresAsync();
            // Both selections are looked up in the list, so they are raised once it is replaced.
            OnPropertyChanged(nameof(SettingsAttacker));
            OnPropertyChanged(nameof(SettingsReceiver));
        }
        catch { }
    }
}
