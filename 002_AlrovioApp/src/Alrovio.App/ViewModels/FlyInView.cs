using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// The screen of a fly-in camera: the over (which place the camera plays
/// over), and a moving camera you can look at.
/// </summary>
public sealed partial class FlyInView : ObservableObject
{
    readonly MainViewModel  _main;
    readonly DispatcherTimer _timer;
    DateTime _started;
    double   _startFrame;

    public FlyInView(MainViewModel main)
    {
        _main = main;
        View  = new ArenaViewState(main, false, false);

        OverPicker = new ChoicePicker { Picked = c => PickOver(c.Value as string) };

        // The interval sets only how often the stage redraws; the frame itself comes from the
        // clock.
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromSeconds(1.0 / 60),
        };
        _timer.Tick += (_, _) => Tick();

        ShowOver();
    }

    /// <summary>The stage the camera is shown on.</summary>
    public ArenaViewState View { get; }

    /// <summary>Which stage the camera plays over; chosen here, not a setting.</summary>
    public ChoicePicker OverPicker { get; }

    /// <summary>
    /// Math.Round rounds halves to even, so 2.5 shows as 2.
    /// </summary>
    public string FrameText => $"{(int)Math.Round(Frame)}";

    /// <summary>
    /// What the play button shows: the triangle, or the two bars while it is playing.
    /// </summary>
    public string PlayGlyph => Playing ? "❚❚" : "▶";

    public string LengthText => Camera is null ? "" : $"/ {Camera.Frames}";

    partial void OnCameraChanged(FlyInPath? value)
    {
        // Stops before resetting, so a running timer can't carry the old start frame onto the new
        // path.
        Stop();
        Frame = 0;
        Aim();
        OnPropertyChanged(nameof(LengthText));
    }

    partial void OnFrameChanged(double value)
    {
        Aim();
        OnPropertyChanged(nameof(FrameText));
    }

    [ObservableProperty] private FlyInPath? _camera;
    /// <summary>Where along the path the camera is, in frames.</summary>
    [ObservableProperty] private double _frame;
    [ObservableProperty] private bool   _playing;

    /// <summary>
    /// The setting that holds the over, by key: "game:" and a number, or
    /// "arena:" and the stage's folder.
    /// </summary>
    private const string Setting = "flyInOver";

    /// <summary>Which place the camera plays over, in words.</summary>
    [ObservableProperty] private string _overText = "";

    /// <summary>
    /// Puts a camera on the screen at a frame, and says whether it is playing.
    /// </summary>
    public void ShowAt(FlyInPath camera, double frame, bool playing)
    {
        // Camera goes first because its change stops playback and resets Frame to 0. The frame
        // given is set after that. The same instance is not assigned again.
        if (!ReferenceEquals(Camera, camera)) Camera = camera;
        Frame = frame;
        // Only the stage is told about playing; this screen's timer is not started here.
        View.Playing = playing;
    }

    /// <summary>The place it plays over, from the setting — your own stage first, then an original.</summary>
    private void ShowOver()
    {
        // A missing or non-string setting leaves key null.
        var chosen   = _main.Home.LoadSettings()[Setting] as System.Text.Json.Nodes.JsonValue;
        var key      = chosen != null && chosen.TryGetValue<string>(out var k) ? k : null;
        var stages   = ArenaLibrary.List(_main.Home);

        if (key?.StartsWith("arena:") == true)
        {
            // Compares only the last folder name against the text after "arena:" (6 characters).
            var mine = stages.FirstOrDefault(a => Path.GetFileName(a.Folder) == key[6..]);
            if (mine != null)
            {
                OverText = "Over " + mine.Name;
                View.ShowArena(mine);
                return;
            }
        }
        // The text after "game:" (5 characters) must parse as a whole number; otherwise -1 marks
        // no game.
        var game = key?.StartsWith("game:") == true && int.TryParse(key[5..], out var g) ? g : -1;
        // Own stage is tried only when no key is saved at all. A stale "arena:" key or a bad
        // "game:" key falls through to an original.
        if (game < 0 && key == null)
        {
            // nothing chosen: your own stage first, then one of the originals
            var own = stages.FirstOrDefault(a => a.From == null && a.HasModel);
            if (own != null)
            {
                OverText = "Over " + own.Name;
                View.ShowArena(own);
                return;
            }
        }
        // Any game number outside 0 to 11, or none, falls back to game 10.
        game = game is >= 0 and < 12 ? game : 10;
        OverText = "Over " + GameArenas.Name(game);
        View.ShowGame(game);
    }

    /// <summary>
    /// One list of the places the camera can play over — your own stage
    /// first, then the originals in their Place order — with "now" by the one
    /// it is over.
    /// </summary>
    [RelayCommand]
    private void ShowOverPicker()
    {
        var mine = ArenaLibrary.List(_main.Home).Where(a => a.HasModel).ToList();
        OverPicker.Show(
            ("CUSTOM", mine.Select(a => new PickChoice
            {
                Name  = a.Name,
                Line  = "made from " + a.MadeFrom,
                Tag   = DownloadLibrary.Tag(a.From, a.Author),
                Value = "arena:" + Path.GetFileName(a.Folder),
                Right = OverText == "Over " + a.Name ? "now" : "",
            })),
            ("ORIGINAL", GameArenas.PlaceOrder.Select(v => new PickChoice
            {
                Name = GameArenas.Name(v),
                Value = $"game:{v}",
                Right = OverText == "Over " + GameArenas.Name(v) ? "now" : "",
            })));
    }

    void PickOver(string? key)
    {
        // A choice whose Value isn't a string changes nothing, and the setting is left as it was.
        if (key == null) return;
        var settings = _main.Home.LoadSettings();
        settings[Setting] = key;
        _main.Home.SaveSettings(settings);
        ShowOver();
        // Sets the shot again once the new stage is shown.
        Aim();
    }

    /// <summary>The play/pause button's glyph follows Playing.</summary>
    partial void OnPlayingChanged(bool value)
    {
        View.Playing = value;
        OnPropertyChanged(nameof(PlayGlyph));
    }

    /// <summary>A shot being tried, shown instead of the path while it is set.</summary>
    public CameraShot? Tried { get => _tried; set { _tried = value; Aim(); } }
    CameraShot? _tried;

    void Aim()
    {
        // A tried shot wins over the path. A path with no keys gives no shot.
        View.Shot = _tried ?? (Camera is not { Keys.Count: > 0 } path
            ? null
            : ShotAt(path, Frame));
    }

    /// <summary>
    /// The shot the path gives at this frame: where the eye is, where it
    /// looks, its field of view and its roll.
    /// </summary>
    public static CameraShot ShotAt(FlyInPath path, double frame)
    {
        var key = path.Sample(frame);
        return new CameraShot(
            new Vec3d(key.Eye.X, key.Eye.Y, key.Eye.Z),
            new Vec3d(key.LooksAt.X, key.LooksAt.Y, key.LooksAt.Z),
            key.FieldOfView, key.Roll);
    }

    [RelayCommand]
    void Play()
    {
        if (Playing) { Stop(); return; }
        if (Camera is null) return;

        // pressed at the end, it plays again rather than doing nothing
        if (Frame >= Camera.Frames) Frame = 0;

        // Taken fresh on every Play, so resuming after a stop continues from where it stopped.
        _startFrame = Frame;
        _started    = DateTime.UtcNow;
        Playing     = true;
        _timer.Start();
    }

    /// <summary>Stops the camera where it is.</summary>
    public void Stop()
    {
        _timer.Stop();
        Playing = false;
    }

    void Tick()
    {
        // The camera was taken away while playing, so the timer must stop.
        if (Camera is null) { Stop(); return; }

        // Position comes from wall-clock time since Play, not from counting ticks, so late or
        // dropped ticks don't slow playback. At 60 frames a second, starting at frame 30, 0.5 s
        // later gives 30 + 0.5 × 60 = 60.
        var at = _startFrame + (DateTime.UtcNow - _started).TotalSeconds * 60;
        if (at >= Camera.Frames)
        {
            // Clamps to the last frame before stopping, so a later Play sees Frame >= Frames and
            // starts again from 0.
            Frame = Camera.Frames;
            Stop();
            return;
        }
        Frame = at;
    }
}

/// <summary>The shapes drawn on the buttons.</summary>
public static class IconShapes
{
    /// <summary>
    /// All shapes fit a 12 by 12 box, apart from the 14-wide face-button set below.
    /// </summary>
    public static Avalonia.Media.Geometry Play     { get; } = Avalonia.Media.Geometry.Parse("M1,0 L11,6 L1,12 Z");
    public static Avalonia.Media.Geometry Pause    { get; } = Avalonia.Media.Geometry.Parse("M1,0 H4.5 V12 H1 Z M7.5,0 H11 V12 H7.5 Z");
    public static Avalonia.Media.Geometry Previous { get; } = Avalonia.Media.Geometry.Parse("M0,0 H2 V12 H0 Z M12,0 L3,6 L12,12 Z");
    public static Avalonia.Media.Geometry Next     { get; } = Avalonia.Media.Geometry.Parse("M10,0 H12 V12 H10 Z M0,0 L9,6 L0,12 Z");

    public static Avalonia.Media.Geometry Square   { get; } = Avalonia.Media.Geometry.Parse("M2.5,2.5 H11.5 V11.5 H2.5 Z");
    /// <summary>
    /// Circle centred at (7,7) with radius 4.8, so its top is 7 − 4.8 = 2.2. The arc ends 0.01
    /// short of its start because an arc whose ends are the same point draws nothing.
    /// </summary>
    public static Avalonia.Media.Geometry Circle   { get; } = Avalonia.Media.Geometry.Parse("M7,2.2 A4.8,4.8 0 1 1 6.99,2.2 Z");
    public static Avalonia.Media.Geometry Triangle { get; } = Avalonia.Media.Geometry.Parse("M7,2 L12,11 L2,11 Z");
    /// <summary>
    /// Two open lines with no area: it shows only when stroked.
    /// </summary>
    public static Avalonia.Media.Geometry Cross    { get; } = Avalonia.Media.Geometry.Parse("M3,3 L11,11 M11,3 L3,11");
}
/// <summary>One ROM in the list: its title, its game code, and whether it is supported.</summary>
public sealed partial class AkiRomRow : ObservableObject
{
    public required Alrovio.App.Services.AkiRom Rom { get; init; }
    public required Action<AkiRomRow> RemoveIt { get; init; }

    public string Title => Rom.Title;
    public string Line => Rom.Supported
        ? "game code " + Rom.Code + " · USA v1.0 · its moves come in with the No Mercy step"
        : "game code " + Rom.Code + " · not supported yet";

    public bool Supported => Rom.Supported;

    [RelayCommand]
    private void Remove() => RemoveIt(this);
}

/// <summary>
/// The linked games page: linking the recomp, and the ROMs the tool holds.
/// </summary>
public partial class LinkedGamesViewModel : ObservableObject
{
    readonly MainViewModel _main;

    /// <summary>The ROMs the tool holds.</summary>
    public ObservableCollection<AkiRomRow> Roms { get; } = [];

    public LinkedGamesViewModel(MainViewModel main)
    {
        _main = main;
        ReadRoms();
    }

    public bool HasRoms => Roms.Count > 0;

    void ReadRoms()
    {
        Roms.Clear();
        foreach (var r in AkiRoms.List(_main.Home))
            Roms.Add(new AkiRomRow { Rom = r, RemoveIt = RemoveRom });
        // HasRoms is computed, so its change must be raised by hand.
        OnPropertyChanged(nameof(HasRoms));
    }

    public async Task AddRomAsync(string path)
    {
        try
        {
            var message = "";
            // Runs off the UI thread. Message is filled inside the lambda and read only after the
            // await. A throw inside comes back through the await into the catch.
            var made = await Task.Run(() => AkiRoms.Add(_main.Home, path, out message));
            _main.Message = message;
            // The message is shown either way; the list is read again only when a ROM was made.
            if (made != null) ReadRoms();
        }
        catch (Exception e)
        {
            _main.Message = "The ROM couldn't be linked: " + e.Message;
        }
    }

    void RemoveRom(AkiRomRow row)
    {
        try
        {
            AkiRoms.Remove(row.Rom);
            _main.Message = row.Title + " is taken out of the tool.";
        }
        catch (Exception e)
        {
            _main.Message = "It couldn't be taken out: " + e.Message;
        }
        // Read again even after a failure, so the list shows whatever AkiRoms.List gives now.
        ReadRoms();
    }

    /// <summary>
    /// Whether the recomp is linked, and where.
    /// </summary>
    public bool IsLinked => _main.Link != null;
    public bool NotLinked => _main.Link == null;
    /// <summary>
    /// When not linked, falls back to the saved folder; it is empty when neither is set.
    /// </summary>
    public string Folder => _main.Link?.Folder ?? _main.Home.RecompFolder ?? "";
    public bool HasFolder => Folder.Length > 0;
    public string Problem => _main.LinkProblem ?? "";
    /// <summary>Which version the recomp says it is, for its own words.</summary>
    public string VersionLine => _main.Link?.Version ?? "not found (its settings program isn't there)";

    /// <summary>A problem to show, when there is one: nothing before it is tried.</summary>
    public bool ShowProblem => NotLinked && Problem.Length > 0 && Problem != "Not linked yet.";

    /// <summary>
    /// The recomp's own stages; switched off.
    /// </summary>
    public bool ShowAkiGames => false;

    /// <summary>Tells the page the link behind its words has changed.</summary>
    public void Refresh()
    {
        foreach (var p in new[] { nameof(IsLinked), nameof(NotLinked), nameof(Folder),
            nameof(HasFolder), nameof(Problem), nameof(VersionLine), nameof(ShowProblem) })
            OnPropertyChanged(p);
    }

    /// <summary>Links the recomp from a folder the player chose, and says how.</summary>
    public void Pick(string folder)
    {
        var (link, why) = RecompLink.Check(folder);
        if (link == null)
        {
            // No folder is saved on failure, and RefreshLink isn't called, so the page is
            // refreshed here.
            _main.LinkProblem = why;
            _main.Message = why ?? "";
            Refresh();
            return;
        }
        _main.Home.RecompFolder = link.Folder;
        _main.RefreshLink();
        _main.Message = "The recomp is linked.";
    }

    /// <summary>Shows the linked recomp's folder where files can be looked into.</summary>
    [RelayCommand]
    private void OpenFolder()
    {
        if (HasFolder) MainViewModel.OpenFolder(Folder);
    }
}
