using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VendettaSettings.Services;

namespace VendettaSettings.ViewModels;

/// <summary>
/// The game's settings pages (Display, Graphics, Sound, Controls, Gameplay) over its settings.toml.
/// Each change is saved at once, writing only the switches changed here: a value the game wrote
/// to the file in the meantime stays. When the game changes the file, the pages read it again.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private static readonly string[] Modes = ["window", "borderless"];
    private static readonly int[] Scales = [1, 2, 4, 8, 16];
    private static readonly string[] Filters = ["fsr", "smooth", "blocky"];
    private static readonly string[] Shapes = ["widescreen", "4:3", "stretch"];
    private static readonly string[] Cameras = ["vendetta", "nomercy", "wk2"];
    private static readonly string[] Renderers = ["gpu", "cpu"];
    private static readonly string[] Speeds = ["vendetta", "nomercy"];

    private readonly GameFolder _folder;
    private readonly bool _readOnly;
    private GameSettings _now;    // what the pages show
    private GameSettings _saved;  // what was last read from or written to the file
    private DateTime _written;    // the file's time after this program's last write
    private bool _typing;
    private readonly FileSystemWatcher? _watcher;

    public SettingsViewModel(GameFolder folder, bool readOnly)
    {
        _folder = folder;
        _readOnly = readOnly;
        _now = GameSettings.Load(folder.SettingsPath);
        _saved = GameSettings.Load(folder.SettingsPath);
        if (!readOnly && _saved.WasFullscreen)
        {
            // the old "fullscreen" is written back as what it means now: borderless
            _saved.Mode = "fullscreen";
            Save(s => s.Mode = "borderless");
        }
        _customSpeedText = GameSettings.SpeedText(_now.CustomMatchSpeed);
        Screens = [.. Enumerable.Range(1, Math.Max(4, _now.Screen)).Select(n => new Choice(n == 1 ? "Screen 1 (the main one)" : $"Screen {n}", n))];
        Refreshes = [new("Automatic", GameSettings.RefreshAutomatic), new("Smoothest", GameSettings.RefreshSmoothest),
            new("The screen's own", GameSettings.RefreshScreens), new("60 Hz", 60), new("120 Hz", 120),
            new("144 Hz", 144), new("240 Hz", 240)];
        if (!Refreshes.Any(r => r.Value == _now.RefreshRate))
            Refreshes.Add(new Choice($"{_now.RefreshRate} Hz", _now.RefreshRate));

        // The game writes the file while it runs: the pages follow, on the window's thread.
        if (!readOnly && Directory.Exists(folder.Data) && SynchronizationContext.Current is { } window)
        {
            _watcher = new FileSystemWatcher(folder.Data, Path.GetFileName(folder.SettingsPath));
            _watcher.Changed += (_, _) => window.Post(_ => RereadIfChanged(), null);
            _watcher.Renamed += (_, _) => window.Post(_ => RereadIfChanged(), null);
            _watcher.EnableRaisingEvents = true;
        }
    }

    public List<Choice> Screens { get; }
    public List<Choice> Refreshes { get; }

    /// <summary>0 Display · 1 Graphics · 2 Sound · 3 Controls · 4 Gameplay.</summary>
    [ObservableProperty] private int _tabIndex;

    /// <summary>A note about the file: it couldn't be saved, or the game changed it. "" otherwise.</summary>
    [ObservableProperty] private string _status = "";

    // ---- display ----
    public int ModeIndex { get => Array.IndexOf(Modes, _now.Mode); set { if (value >= 0) Change(s => s.Mode = Modes[value]); } }
    public bool Maximised { get => _now.Maximised; set => Change(s => s.Maximised = value); }
    public Choice? Screen
    {
        get => Screens.FirstOrDefault(c => c.Value == _now.Screen);
        set { if (value != null) Change(s => s.Screen = value.Value); }
    }
    public Choice? Refresh
    {
        get => Refreshes.FirstOrDefault(c => c.Value == _now.RefreshRate);
        set { if (value != null) Change(s => s.RefreshRate = value.Value); }
    }
    public bool Vsync { get => _now.Vsync; set => Change(s => s.Vsync = value); }
    public int ShapeIndex { get => Array.IndexOf(Shapes, _now.Shape); set { if (value >= 0) Change(s => s.Shape = Shapes[value]); } }

    // ---- graphics ----
    public int RendererIndex { get => Array.IndexOf(Renderers, _now.Renderer); set { if (value >= 0) Change(s => s.Renderer = Renderers[value]); } }
    public int ScaleIndex { get => Array.IndexOf(Scales, _now.Scale); set { if (value >= 0) Change(s => s.Scale = Scales[value]); } }
    public int FilterIndex { get => Array.IndexOf(Filters, _now.Filter); set { if (value >= 0) Change(s => s.Filter = Filters[value]); } }
    public int Sharpening { get => _now.Sharpening; set => Change(s => s.Sharpening = Math.Clamp(value, 0, 100)); }
    public bool Sharp2D { get => _now.Sharp2D; set => Change(s => s.Sharp2D = value); }
    public int CameraIndex { get => Array.IndexOf(Cameras, _now.Camera); set { if (value >= 0) Change(s => s.Camera = Cameras[value]); } }

    // ---- sound ----
    public int Volume { get => _now.Volume; set => Change(s => s.Volume = Math.Clamp(value, 0, 100)); }
    public bool Reverb { get => _now.Reverb; set => Change(s => s.Reverb = value); }

    // ---- controls ----
    public bool Multitap { get => _now.Multitap; set => Change(s => s.Multitap = value); }
    public bool Vibration1 { get => _now.Vibration[0]; set => Change(s => s.Vibration[0] = value); }
    public bool Vibration2 { get => _now.Vibration[1]; set => Change(s => s.Vibration[1] = value); }
    public bool Vibration3 { get => _now.Vibration[2]; set => Change(s => s.Vibration[2] = value); }
    public bool Vibration4 { get => _now.Vibration[3]; set => Change(s => s.Vibration[3] = value); }
    /// <summary>Which player the keyboard plays as: 0 nobody, 1-4.</summary>
    public int Keyboard { get => _now.Keyboard; set { if (value >= 0) Change(s => s.Keyboard = Math.Min(value, 4)); } }

    // ---- gameplay ----
    public bool UnlockAll { get => _now.UnlockAll; set => Change(s => s.UnlockAll = value); }
    public int MatchSpeedIndex { get => Array.IndexOf(Speeds, _now.MatchSpeed); set { if (value >= 0) Change(s => s.MatchSpeed = Speeds[value]); } }

    /// <summary>A speed of one's own; turned on, it starts from the chosen preset's speed.</summary>
    public bool CustomSpeed
    {
        get => _now.CustomSpeed;
        set
        {
            double start = GameSettings.PresetSpeed(_now.MatchSpeed);
            Change(s => { s.CustomSpeed = value; if (value) s.CustomMatchSpeed = start; });
            if (value) ShowSpeed();
        }
    }

    /// <summary>0.750-1.250, to 3 decimals.</summary>
    public double CustomMatchSpeed
    {
        get => _now.CustomMatchSpeed;
        set
        {
            var speed = Math.Clamp(Math.Round(value, 3), GameSettings.MinSpeed, GameSettings.MaxSpeed);
            Change(s => s.CustomMatchSpeed = speed);
            if (!_typing) ShowSpeed();
        }
    }

    /// <summary>The box: a number typed in sets the speed (clamped); the text stays as typed until the box is left.</summary>
    public string CustomSpeedText
    {
        get => _customSpeedText;
        set
        {
            SetProperty(ref _customSpeedText, value);
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed) && double.IsFinite(speed))
            {
                _typing = true;
                CustomMatchSpeed = speed;
                _typing = false;
            }
        }
    }
    private string _customSpeedText;

    public void TidySpeedText() => ShowSpeed();

    private void ShowSpeed()
    {
        _customSpeedText = GameSettings.SpeedText(_now.CustomMatchSpeed);
        OnPropertyChanged(nameof(CustomSpeedText));
        OnPropertyChanged(nameof(CustomMatchSpeed));
    }

    public bool CheckUpdates { get => _now.CheckUpdates; set => Change(s => s.CheckUpdates = value); }

    // ---- how it will open (the Play page) ----

    public string SummaryWindow =>
        (_now.Mode == "window" ? _now.Maximised ? "Window, maximised" : "Window" : "Borderless")
        + $" · screen {_now.Screen} · " + (Refresh?.Label ?? $"{_now.RefreshRate} Hz");

    public string SummaryPicture =>
        $"{_now.Scale}x · {(_now.Filter == "fsr" ? "FSR" : _now.Filter)} · {_now.Shape}";

    public string SummaryPlayers =>
        (_now.Multitap ? "Up to 4" : "2") + (_now.Keyboard > 0 ? $" · keyboard is player {_now.Keyboard}" : " · no keyboard");

    // ---- the file ----

    /// <summary>Every page's value back to the game's own; the update check stays as it is.</summary>
    [RelayCommand]
    private void Reset()
    {
        bool check = _now.CheckUpdates;
        _now = new GameSettings { CheckUpdates = check };
        Save(_ => _saved = new GameSettings { CheckUpdates = check });
        ShowSpeed();
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Reads the file again: the game may have changed it.</summary>
    public void RereadFile()
    {
        var fresh = GameSettings.Load(_folder.SettingsPath);
        bool changed = !fresh.SameAs(_now);
        _now = fresh;
        _saved = GameSettings.Load(_folder.SettingsPath);
        _customSpeedText = GameSettings.SpeedText(_now.CustomMatchSpeed);
        if (changed) Status = "The game changed its settings: shown as they are now";
        OnPropertyChanged(string.Empty);
    }

    private void RereadIfChanged()
    {
        try
        {
            if (File.Exists(_folder.SettingsPath) && File.GetLastWriteTimeUtc(_folder.SettingsPath) != _written)
                RereadFile();
        }
        catch (IOException) { }
    }

    private void Change(Action<GameSettings> change, [CallerMemberName] string? name = null)
    {
        change(_now);
        Save(change);
        OnPropertyChanged(name);
        OnPropertyChanged(nameof(SummaryWindow));
        OnPropertyChanged(nameof(SummaryPicture));
        OnPropertyChanged(nameof(SummaryPlayers));
    }

    /// <summary>Writes what differs from the file as last read or written; then that is what was written.</summary>
    private void Save(Action<GameSettings> change)
    {
        if (_readOnly) return;
        try
        {
            _now.Save(_folder.SettingsPath, _saved);
            _written = File.GetLastWriteTimeUtc(_folder.SettingsPath);
            change(_saved);
            Status = "";
        }
        catch (Exception e)
        {
            Status = "Couldn't save the settings: " + e.Message;
        }
    }
}
