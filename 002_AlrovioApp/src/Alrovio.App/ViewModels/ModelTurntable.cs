using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Alrovio.App.Services;
using Alrovio.App.Views;
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;

namespace Alrovio.App.ViewModels;

// One revolving model: a mod's file or a summoned recomp model, read at its neutral stance and
// turned a little by a playing head.
public partial class ModelTurntable(MainViewModel main) : ObservableObject
{
    // All turntables share one cached read per file. A read is reused while the file and its
    // pictures are unchanged.
    static readonly Dictionary<string, (DateTime Model, DateTime Gear, WrsModel Loaded)> Read =
        new(StringComparer.OrdinalIgnoreCase);

    public const int Width = 340, Height = 440;
    readonly MainViewModel _main = main;
    WrsModel? _model;
    Clip? _stance;
    bool _drawing, _again;

    // Each pick takes its own number and stands down once a newer pick has started; the playing
    // head keeps the stance's place on the shared clip.
    int _shown;
    double _frame;
    const int ShownStance = 2;

    [ObservableProperty] private Bitmap? _picture;
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private string _caption = "";
    [ObservableProperty] private double _angle = 20;   // a three-quarter view to start with

    public bool KeepPicture { get; init; }             // keep what is shown while the next one reads

    partial void OnAngleChanged(double value) => DrawAsync();

    public void Advance(double seconds)
    {
        // The LastFrame check keeps a stance clip without frames out of the modulo.
        if (_model is null || _stance is not { LastFrame: > 0 } stance) return;
        // Seconds are capped at 0.25 and counted at 60 frames each, so 0.1 s moves 6 frames and a
        // 2 s stall moves only 15. The modulo wraps the head back into the clip.
        _frame = (_frame + Math.Min(seconds, 0.25) * 60) % stance.LastFrame;
        DrawAsync();
    }

    // The model under a mod picker's chosen file; a failed read shows its reason in place.
    public async Task ShowAsync(ModelItem? item, string emptyNote = "No model")
    {
        // Every later await compares against this number, so a slower earlier pick never
        // overwrites a newer one.
        int shown = ++_shown;                         // newest pick wins (see the field note above)
        _model = null;
        if (!KeepPicture) Picture = null;
        Caption = item is null ? "" : item.Name + " · drag to turn";
        // An empty pick clears the picture even with KeepPicture, so no stale model lingers under
        // "No model".
        if (item is null) { Picture = null; Note = emptyNote; return; }
        if (item.IsGltf) { Picture = null; Note = "glTF models show here once the mod kit reads glTF (the next steps)."; return; }

        // A kept picture stays on screen without a reading note over it.
        Note = Picture is null ? "Reading the model…" : "";
        try
        {
            // The shared stance goes first; then the model is read OFF the UI thread, as decoding
            // its pictures takes a while.
            _stance ??= await StanceAsync();
            WrsModel model = await Task.Run(() => Load(item.File));
            if (shown != _shown) return;              // a newer pick read while this one did
            _model = model;
            Note = "";
            await DrawAsync();
        }
        catch (Exception e) { if (shown == _shown) { Picture = null; Note = "The model can't be read: " + e.Message; } }
    }

    // A summoned recomp model: read OFF the UI thread and shown like a mod model.
    public Task ShowGameAsync(GameAttire attire)
    {
        int shown = ++_shown;
        return ShowGameAsync(attire, shown);
    }

    async Task ShowGameAsync(GameAttire attire, int shown)
    {
        _model = null;
        if (!KeepPicture) Picture = null;
        Caption = attire + " · drag to turn";
        Note = Picture is null ? "Reading the model…" : "";

        // The count rises before the try and falls in finally, so stale returns and failures leave
        // it balanced.
        _main.GameReadsPending++;
        try
        {
            _stance ??= await StanceAsync();
            WrsModel model = await _main.ModelAsync(attire.ModelChunk);
            if (shown != _shown) return;
            _model = model;
            Note = "";
            await DrawAsync();
        }
        catch (Exception e) { if (shown == _shown) { Picture = null; Note = "The model can't be read: " + e.Message; } }
        finally { _main.GameReadsPending--; }
    }

    // The model a slot is turning: a game model is read from the linked recomp, anything else is
    // a file in the mod.
    public async Task ShowKeyAsync(string key, string emptyNote)
    {
        GamePick? pick = GamePick.Parse(key);
        if (pick is null) { await ShowAsync(ModelLibrary.Find(_main.Home, key), emptyNote); return; }

        // This number is handed on to ShowGameAsync, so the whole pick keeps one identity across
        // both awaits.
        int shown = ++_shown;                         // newest pick wins (see the field note above)
        _model = null;
        if (!KeepPicture) Picture = null;
        Caption = pick.Text(_main.GameAttiresNow);
        Note = Picture is null ? "Reading the model…" : "";

        IReadOnlyList<GameAttire>? attires = await _main.TryGameAttiresAsync();
        if (shown != _shown) return;                  // a newer pick read while this one did
        if (attires is null) { Picture = null; Note = "Link the recomp first (Linked games): the original models are read from it."; return; }
        GameAttire? attire = pick.Find(attires);
        if (attire is null) { Picture = null; Note = "The game has no " + pick.Text(attires) + "."; return; }
        // Passing the same number means no new pick starts, so a newer pick made meanwhile still
        // wins.
        await ShowGameAsync(attire, shown);
    }

    public static WrsModel Load(string file)
    {
        DateTime model = File.GetLastWriteTimeUtc(file);
        string skin = Path.Combine(Path.GetDirectoryName(file) ?? "", "textures", "skin.png");
        string gears = Path.Combine(Path.GetDirectoryName(file) ?? "", "textures", "gear");
        DateTime skinDate = File.Exists(skin) ? File.GetLastWriteTimeUtc(skin) : DateTime.MinValue;
        // Appending skinDate keeps Max off an empty sequence when the gear folder has no files.
        // The stamp is the newest of the skin and all gear pictures.
        DateTime gearDate = Directory.Exists(gears)
            ? Directory.GetFiles(gears).Select(File.GetLastWriteTimeUtc).Append(skinDate).Max()
            : skinDate;

        // A cached read is reused only while both the model's date and that picture stamp match.
        lock (Read) if (Read.TryGetValue(file, out var hit) && hit.Model == model && hit.Gear == gearDate) return hit.Loaded;
        // The read runs outside the lock, so two threads may read the same file at once. The later
        // store wins.
        WrsModel loaded = WrsModel.Read(File.ReadAllBytes(file));
        if (skinDate != DateTime.MinValue)
        {
            SkinTexture? texture = ReadSkin(skin);
            if (texture is not null)
                loaded = new WrsModel { Body = loaded.Body, BodyInverseBind = loaded.BodyInverseBind,
                    Pieces = loaded.Pieces, Texture = texture, Rigs = loaded.Rigs };
        }
        // Only bare file names are taken, so a picture name with a folder part can't point outside
        // the gear folder. A picture that fails to read leaves the piece's Texture null.
        foreach (ModelPiece piece in loaded.Pieces)
            if (!string.IsNullOrEmpty(piece.GearPicture) && Path.GetFileName(piece.GearPicture) == piece.GearPicture)
                piece.Texture = ReadSkin(Path.Combine(gears, piece.GearPicture));

        lock (Read) Read[file] = (model, gearDate, loaded);
        return loaded;
    }

    static SkinTexture? ReadSkin(string path)
    {
        try
        {
            // Decoded as unpremultiplied BGRA, so each texel reads back as one ARGB int.
            using SKCodec? codec = SKCodec.Create(path);
            if (codec is null) return null;
            SKImageInfo info = new(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            using SKBitmap? bitmap = SKBitmap.Decode(codec, info);
            if (bitmap is null) return null;
            // The cast to int assumes a little-endian machine, where B,G,R,A bytes read as
            // 0xAARRGGBB.
            int[] texels = MemoryMarshal.Cast<byte, int>(bitmap.GetPixelSpan()).ToArray();  // ARGB per pixel
            // The >>> shift fills with zeros, so an opaque alpha reads 255 rather than a
            // sign-extended −1.
            return new SkinTexture { Width = bitmap.Width, Height = bitmap.Height, Texels = texels,
                                     CutOut = texels.Any(t => t >>> 24 != 0xFF) };
        }
        catch (Exception) { return null; }   // a broken picture falls back to the model's own
    }

    async Task<Clip> StanceAsync()
    {
        var (game, _, _) = await _main.LoadGameAsync();
        Skeleton sk = await _main.SkeletonAsync();   // rest pose, in the catalogue's rest space
        return await Task.Run(() =>
        {
            // Clip reading runs on a pool thread, so the lock keeps other users of the shared game
            // object out meanwhile.
            lock (game) return Clip.Read(game.ClipBytes(10002), sk);   // the neutral stance
        });
    }

    /// <summary>
    /// A drag turns 0.6° per pixel, so 100 px right turns −60°. The modulo keeps Angle within
    /// (−360, 360), and it may be negative.
    /// </summary>
    public void Turn(double dx) => Angle = (Angle - dx * 0.6) % 360;

    async Task DrawAsync()
    {
        // While a render runs, further calls only set _again. The loop then renders once more with
        // the newest angle and frame.
        if (_drawing) { _again = true; return; }      // the latest angle wins without a pile-up
        _drawing = true;
        try
        {
            do
            {
                _again = false;
                // Returning here still runs finally, so _drawing is always cleared.
                if (_model is not { } model || _stance is not { } stance) return;
                // Angle and frame are captured before the pool thread runs, so one render uses one
                // consistent pair.
                double angle = Angle;
                double pictureAt = _frame;
                int[] pixels = await Task.Run(() => PosePictures.RenderTurned(model, stance, pictureAt, angle, Width, Height));
                // A render finished for a model that has since been replaced or cleared is
                // dropped.
                if (ReferenceEquals(_model, model)) Picture = PosePictures.ToBitmap(pixels, Width, Height);
            } while (_again);
        }
        finally { _drawing = false; }
    }
}
