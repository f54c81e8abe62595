using Alrovio.App.Services;
using Alrovio.Core.Model;
using Alrovio.Core.Pose;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

/// <summary>What the arena window shows, kept outside the window so it stays for whoever opens it next.
/// It shows either a model from the library or one of the linked game's own arenas. Each is read only when
/// asked for, together with the light rig it is drawn under. KeepPicture keeps the last picture between openings.</summary>
public sealed partial class ArenaViewState : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly bool _fightCamera;
    private readonly bool _withWrestlers;

    public ArenaViewState(MainViewModel main, bool fightCamera, bool wrestlers = true)
    {
        _main = main;
        _fightCamera = fightCamera;
        _withWrestlers = wrestlers;
        _note = "";
        Clock = new LightClock();
    }

    /// <summary>Keep what is drawn while the next one is read, rather than clearing it first.</summary>
    public bool KeepPicture { get; init; }

    /// <summary>The beat of a fight the lights are at; started and stopped through PlayLights.</summary>
    public LightClock Clock { get; }

    /// <summary>
    /// _showing holds a model alone, a (model, sides) pair from Show, or a venue number from
    /// ShowGame; a venue gives null here, so no model rig is looked up for a game arena.
    /// </summary>
    private static ArenaModelItem? ModelOf(object? showing) => showing switch
    {
        ArenaModelItem m => m,
        ValueTuple<ArenaModelItem, int> pair => pair.Item1,
        _ => null,
    };

    /// <summary>The rig the arena is lit with: the one given, or, when none is given, the rig the shown model
    /// draws under by default.</summary>
    public async void SetLights(ArenaLights? lights)
    {
        // Recorded before the await so a rig given or a model shown during the read can be seen
        // once it returns.
        _given = lights;
        if (lights != null) Lights = lights;
        else if (ModelOf(_showing) is { } model)
        {
            var rig = await DefaultLightsAsync(model);
            // Drops the default rig if a rig was given or another model was shown while it was
            // read.
            if (_given == null && ReferenceEquals(ModelOf(_showing), model)) Lights = rig;
        }
    }

    /// <summary>The light rig a model draws under (with no rig given): the model's own rig, then
    /// the rig the game draws its place under.</summary>
    private async Task<ArenaLights?> DefaultLightsAsync(ArenaModelItem model)
    {
        try
        {
            // Reads the file off the calling thread. Any failure below gives null, meaning no rig,
            // and never throws.
            var own = await Task.Run(() => ArenaLightsFile.ReadModel(File.ReadAllBytes(model.File)));
            // The model's own rig wins. The game's rig for its venue is tried only when the
            // model's facts were read.
            return own ?? (model.Facts is { } facts ? await GameLightsAsync(facts.Venue) : null);
        }
        catch (Exception) { return null; }
    }

    /// <summary>The rig a game's arena is lit with, read out of the loaded game; nothing while it isn't.</summary>
    private async Task<ArenaLights?> GameLightsAsync(int venue)
    {
        try
        {
            var (game, _, _) = await _main.LoadGameAsync();
            // Locks on the game object so this read never overlaps other code holding the same
            // lock.
            return await Task.Run(() => { lock (game) return ArenaLightsFile.ReadGame(game, venue); });
        }
        catch (Exception) { return null; }
    }

    /// <summary>Draws a model from the library, whole, under the rig given or its default one.</summary>
    public void Show(ArenaModelItem? model, ArenaLights? lights = null, int sides = 4)
    {
        _given = lights;
        // No model clears the window and is not a failure.
        if (model is null) { _showing = null; Drawn = null; Failed = false; Note = ""; return; }
        // A model whose facts couldn't be read is failed at once, without reading the file.
        if (model.Facts is null)
        {
            _showing = model;
            Drawn = null;
            Failed = true;
            Note = $"{model.Name} can't be read ({model.Problem}).";
            return;
        }
        // The pair is what Load compares against, so the same model at another side count is a new
        // choice and older replies are dropped.
        Load((model, sides), model.Name,
            () => _main.WholeArenaAsync(model.File, model.TexturesFolder, sides),
            () => DefaultLightsAsync(model));
    }

    /// <summary>Draws whatever the list holds: a library model, or one of the game's own.</summary>
    public void ShowArena(ArenaItem? arena)
    {
        if (arena != null && arena.IsGameModel) { ShowGame(arena.GameModel); return; }
        // With no arena, the model and rig are null; with no parts, the side count is 4.
        Show(arena?.ModelItem, arena == null ? null : ArenaLibrary.ReadLights(arena).Lights, arena?.Parts.Sides ?? 4);
    }

    /// <summary>Draws one of the game's own arenas by its place, from the loaded game.</summary>
    public void ShowGame(int venue)
    {
        // A game arena is always lit by the game's rig, never by one given before.
        _given = null;
        Load(venue, GameArenas.Name(venue),
            () => _main.GameWholeArenaAsync(venue),
            () => GameLightsAsync(venue));
    }

    private async void Load(object? what, string name, Func<Task<ArenaRing>> read,
        Func<Task<ArenaLights?>> lights)
    {
        // Set before any await, so replies for an earlier choice find they are stale.
        _showing = what;
        Failed = false;
        // With KeepPicture the old picture stays until the new one is ready or fails.
        if (!KeepPicture) Drawn = null;
        Note = "";
        if (!_main.IsLinked)
        {
            Drawn = null;
            Failed = true;
            Note = "Link the recomp (Linked games) to see the arena.";
            return;
        }
        // Reading depends on this prefix; changing the text changes that.
        Note = $"Reading {name}…";
        try
        {
            var arena = await read();
            // Failing to get the wrestlers still draws the arena, just without them.
            IReadOnlyList<PosedModel>? standing = null;
            if (_withWrestlers)
                try { standing = await _main.StandingPairAsync(); }
                catch (Exception) { }
            // The rig is read only when none was given.
            ArenaLights? rig = _given ?? await lights();
            if (!Equals(_showing, what)) return;        // another was chosen meanwhile: this one's reply is stale
            // _given is checked again because SetLights may have given a rig during the waits.
            Lights = _given ?? rig;
            if (_fightCamera) Shot = MainViewModel.StandingShot();
            Wrestlers = standing;
            // Drawn is set last, so anything watching it finds the lights, shot and wrestlers
            // already set.
            Drawn = arena;
            Note = "";
        }
        catch (Exception ex)
        {
            if (!Equals(_showing, what)) return;        // a late failure of one already left behind
            Drawn = null;
            Failed = true;
            Note = $"{name} can't be drawn: {ex.Message}";
        }
    }

    /// <summary>Whether the window says it is reading one; how a repeated open tells a wait from a stall.</summary>
    public bool Reading => Note.StartsWith("Reading");

    [ObservableProperty] private ArenaRing? _drawn;
    [ObservableProperty] private IReadOnlyList<PosedModel>? _wrestlers;
    [ObservableProperty] private CameraShot? _shot;
    [ObservableProperty] private string _note;
    [ObservableProperty] private bool _failed;

    /// <summary>The rig the arena is lit with: the game's own when it is a game's, the model's when it keeps one.</summary>
    [ObservableProperty] private ArenaLights? _lights;

    /// <summary>Which wrestler pair the arena stands with.</summary>
    [ObservableProperty] private int _wrestlerSet;

    /// <summary>Whether the lights run through a fight.</summary>
    [ObservableProperty] private bool _playing;

    /// <summary>A window's own wish to watch a fight go by, beside Playing.
    /// Turning it off stops the clock; turning it back on starts it again.</summary>
    [ObservableProperty] private bool _playLights;

    partial void OnPlayLightsChanged(bool value)
    {
        if (value) Clock.Start();
        else Clock.Stop();
    }

    /// <summary>The marks of the light rig, or none.</summary>
    [ObservableProperty] private IReadOnlyList<LightMark>? _lightMarks;

    private ArenaLights? _given;
    private object? _showing;
}
