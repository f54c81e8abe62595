using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;
using Alrovio.Core;
using Alrovio.Core.Model;
using Alrovio.Core.Pose;
using Alrovio.Core.Sound;
using MoveFormat = Alrovio.Core.MoveFormat;

namespace Alrovio.App.ViewModels;

/// <summary>
/// Fits and edits one move's stage.
/// </summary>
public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    /// <summary>The custom-pose naming line's edits land here.</summary>
    [RelayCommand] private void ConfirmRename()
    {
        // No tile, no saved pose or a blank name just closes the naming line.
        if (Renaming is not { } tile || tile.Saved is not { } saved
            || string.IsNullOrWhiteSpace(RenameText)) { Renaming = null; return; }
        var named = MyPoses.Rename(saved, RenameText.Trim());
        // The group is found by its title text. Without it, the rename is still saved, but no tile
        // changes.
        var group = ReadyPoseGroups.FirstOrDefault(g => g.Title == "CUSTOM POSES");
        if (group is not null)
        {
            var at = group.Tiles.IndexOf(tile);
            if (at >= 0)
            {
                // The entries MyTile collects are not used here.
                var made = new List<(ReadyPoseTile Tile, Clip Clip, int Frame)>();
                var fixedUp = MyTile(named, made);
                fixedUp.Image = tile.Image;          // keep the thumbnail rather than redraw it
                // Replacing in place keeps the tile's position.
                group.Tiles[at] = fixedUp;
            }
        }
        Renaming = null;
    }
    [RelayCommand] private void CancelRename() => Renaming = null;

    private void DeleteMyPose(ReadyPoseTile tile)
    {
        // Only saved poses can be deleted.
        if (tile.Saved is not { } saved) return;
        MyPoses.Delete(saved);
        ReadyPoseGroups.FirstOrDefault(g => g.Title == "CUSTOM POSES")?.Tiles.Remove(tile);
        _main.Message = $"\"{saved.Name}\" deleted from Custom poses.";
    }

    /// <summary>The game files to choose a clip to take one or a few frames from.</summary>
    public ObservableCollection<string> GameClipMatches { get; } = [];

    [RelayCommand] private void ToggleGameFramePicker()
    {
        ShowGameFramePicker = !ShowGameFramePicker;
        // Opening the picker refreshes the matches for the current search text.
        if (ShowGameFramePicker) OnGameClipSearchChanged(GameClipSearch);
    }

    /// <summary>The frame the picker is set to, as a pose to put.</summary>
    private PoseCopy? GameFramePose()
        => _gameClip is { } clip
            ? PoseKeys.Take(clip, _skeleton, (int)Math.Round(Math.Clamp(GameClipFrame, 0, clip.LastFrame)))
            : null;

    [RelayCommand] private void PutGameFrame()
    {
        if (GameFramePose() is { } step) PutReadyPose(step, false, GameClipText);
    }

    [RelayCommand] private void PutGameFrameMirrored()
    {
        if (GameFramePose() is { } step) PutReadyPose(step, true, GameClipText);
    }

    /// <summary>True for the intro scene.</summary>
    public bool IsIntro => Part.Type == "intro";

    /// <summary>The four corner names, first letter upper-cased, for the corner picker.</summary>
    public IReadOnlyList<string> CornerNames { get; } = [.. MoveFormat.Spec.Corners
        .Select(c => char.ToUpperInvariant(c[0]) + c[1..])];

    /// <summary>Where the intro begins: the middle of the stage, facing the corner the picker is on.</summary>
    private Start IntroStart => new(new(0, 0, 0), SpotFacing[Math.Clamp(IntroCorner, 0, 3)]);

    /// <summary>The camera the scene's own camera would set at this picture — the intro's, or
    /// the victory scene's.</summary>
    private CameraShot? SceneShot()
    {
        // This comes before the type check, which would reject a taunt.
        if (IsBlazinTaunt) return CloseUpCamera(); // the game takes this shot itself
        if (Part.Type is not ("intro" or "victory") || Part.Roles.Count == 0) return null;
        // A key being edited on the camera tab wins when the picture rounds to its frame.
        if (_pending is { } live && IsCameraTab && Math.Abs(live.Frame - Math.Round(Picture)) < 0.5)
            return new CameraShot(live.Eye, live.At, live.Fov, live.Roll);
        var camera = Part.Roles[0].Settings["camera"];
        // The intro camera is an object keyed by corner name; the victory's is a plain array.
        var delivery = Part.Type == "intro"
            ? (camera as JsonObject)?[MoveFormat.Spec.Corners[Math.Clamp(IntroCorner, 0, 3)]] as JsonArray
            : camera as JsonArray;
        if (delivery is null || delivery.Count == 0) return null;
        // Non-object entries are skipped. The keys are sorted because Sample needs ascending
        // frames.
        var path = delivery.OfType<JsonObject>().Select(PathKey.Read).OrderBy(k => k.Frame).ToList();
        // The name is set only once a path has been found.
        CameraName = Part.Type == "intro"
            ? $"the intro's own camera ({MoveFormat.Spec.Corners[Math.Clamp(IntroCorner, 0, 3)]})"
            : "the victory's own camera";
        return PathKey.Sample(path, Picture);
    }

    /// <summary>Blazin' taunts are never fit to a camera by hand — the game frames them itself.</summary>
    public bool IsBlazinTaunt => Part.Type == "taunt" && Part.Move["kind"]?.ToString() == "Blazin'";

    /// <summary>Steps to the next close-up angle: a seeded random one, as the game picks.</summary>
    [RelayCommand] private void AnotherAngle()
    {
        // Angle 0 is the middle angle. Any other number seeds the Random, so the same number gives
        // the same shots again.
        _closeUpAngle++;
        // Clearing the cache makes CloseUpCamera rebuild with the new angle.
        _closeUpShots = null;
        Update();
    }

    /// <summary>The close-up on a Blazin' taunt, for this picture: the shots follow the attacker's
    /// point 8 from the taunt's start, from the middle angle or a random one.</summary>
    private CameraShot? CloseUpCamera()
    {
        if (Animation.Roles.Count == 0) return null;
        // The attacker's animation, measured in centiseconds.
        if (_closeUpShots is null || _closeUpFor != Animation)
        {
            // The shots are rebuilt only when Animation changes or the cache has been cleared.
            _closeUpFor = Animation;
            var role = Animation.Roles[0];
            // Shot count from the attacker's clip: last frame 30 at speed 60 gives ceil(50) + 2 =
            // 52.
            int cs = (int)Math.Ceiling(role.LastFrame * 100.0 / role.Speed) + 2;
            var start0 = Animation.StartAt(0, 0);
            _closeUpShots = BlazinCloseUp.Shots(start0.Anchor, start0.Facing, picture =>
            {
                // The picture is clamped at 0, and the clip is never looped here.
                double frame = Timing.FrameAt(Math.Max(0, picture), role.Speed, false, role.LastFrame, false);
                return Animation.StartAt(0, frame).ToWorld(
                    PoseEngine.Pose(_skeleton, role.Clip, frame).Point(8));
            }, cs, _closeUpAngle == 0 ? null : new Random(_closeUpAngle));
        }
        CameraName = _closeUpAngle == 0
            ? "the Blazin' taunt's close-up (the middle angle)"
            : "the Blazin' taunt's close-up (a random angle, as the game picks)";
        // The picture is floored and clamped, so pictures past the end hold the last shot.
        return _closeUpShots[Math.Clamp((int)Math.Floor(Picture), 0, _closeUpShots.Length - 1)];
    }

    /// <summary>The screen-shake option as the two-way selector.</summary>
    public string ShakeChoice { get => ShowShakes ? ShakeChoices[0] : ShakeChoices[1];
        // Null leaves the option as it is; any value other than the first choice turns shakes off.
        set { if (value is not null) ShowShakes = value == ShakeChoices[0]; } }

    /// <summary>The camera nudged vertically by the current shake ("random camera movement"):
    /// the eye and its aim move together, so the framing stays as fit. Unchanged when there is no shake.</summary>
    private CameraShot? Shaken(CameraShot? shot, double picture)
    {
        if (shot is not { } c) return shot;
        double up = ShakeAt(picture);
        // A zero offset returns the same shot. Eye and aim shift by the same amount, so the view
        // direction is unchanged.
        return up == 0 ? shot : c with
        {
            Eye = c.Eye + new Vec3d(0, up, 0),
            Aim = c.Aim + new Vec3d(0, up, 0),
        };
    }

    /// <summary>Nudges the whole view by the current shake and swaps the ropes to the ones
    /// stretched at that frame.</summary>
    private void UpdateViewShake(double picture)
    {
        // The fight view uses the game's own camera, which the shakes don't touch.
        ViewShake = View == "Fight" ? 0 : ShakeAt(picture);
        // Ropes still follow the shake setting in the fight view; only the offset is zeroed there.
        ShownArena = RopesAt(picture);
    }

    /// <summary>The ring as it looks now: its ropes bent as at this picture. The bends are worked
    /// out for the whole view in advance and kept until the view, its timing or the ring
    /// changes.</summary>
    private ArenaRing? RopesAt(double picture)
    {
        var ring = Arena;
        // Turning shakes off also turns rope bends off, and posing shows the ring still.
        if (ring is null || !ShowShakes || IsPoseTab) return Arena;
        var segments = ShowContext ? (object)Chain : Animation;
        var stage = (segments, AsInGame, Loop, ring);
        // The tuple compares member by member, so a change to the segments, the timing flag, the
        // loop or the ring rebuilds the bends.
        if (!Equals(stage, _ropesFor))
        {
            _ropes = RopeShapes(ring);
            _ropesFor = stage;
        }
        int frame = (int)Math.Floor(picture);
        // Frames outside the table, or a null table, show the ring unbent.
        return _ropes is not null && frame >= 0 && frame < _ropes.Length
            ? ring.Bent(_ropes[frame])
            : ring;
    }

    /// <summary>The ring's ropes at every frame of the view: the context's whole stretch from the
    /// chain, the single view's picture length from its roles' bounces; null when no role
    /// bounces off the ropes.</summary>
    private RopeShape[][]? RopeShapes(ArenaRing ring)
    {
        if (ShowContext)
        {
            var chain = Chain;
            return RopeBend.Run(chain.Length, ring.RopePlaces, ring.RopeSpring,
                p => chain.BounceChances(p, static (c, frame)
                    => c.Segments[c.SegmentAt[frame]].RopeWindows, c => c.FrameAt));
        }
        var roles = Animation.Roles;
        var windows = roles.Select(r => ContextBuilder.RopesOf(Part.Roles[r.Index].Settings)).ToList();
        // Null skips bending when no role has rope windows. The table holds ceil(EndPicture) + 1
        // frames, so EndPicture 40.2 gives 42 entries, covering frame 41.
        return windows.All(w => w.Count == 0) ? null
            : RopeBend.Run((int)Math.Ceiling(EndPicture) + 1, ring.RopePlaces, ring.RopeSpring, p =>
            {
                var events = new List<(int Rope, double Width, Vec3d Point)>();
                for (int i = 0; i < roles.Count; i++)
                {
                    double frame = Timing.FrameAt(p, roles[i].Speed, roles[i].Loop && Loop, roles[i].LastFrame, AsInGame);
                    // A window includes both its ends.
                    foreach (var w in windows[i]) if (frame >= w.From && frame <= w.To)
                    {
                        var spot = Animation.StartAt(i, frame);
                        var posed = PoseEngine.Pose(_skeleton, roles[i].Clip, frame);
                        events.AddRange(RopeBend.Pulls(w.Type, b => spot.ToWorld(posed.Point(b))));
                    }
                }
                return events;
            });
    }

    /// <summary>The screen shake's offset at a picture, from the view's offsets. Zero when shakes
    /// are off, while posing, or outside the view.</summary>
    private double ShakeAt(double picture)
    {
        if (!ShowShakes || IsPoseTab) return 0;
        int at = (int)Math.Floor(picture);
        var offsets = ShakeOffsets();
        return at >= 0 && at < offsets.Length ? offsets[at] : 0;
    }

    /// <summary>The shake offset at every frame of the current view (the context's whole stretch,
    /// or the single view's picture length): a cue without a strength of its own takes the
    /// move's hit.</summary>
    private double[] ShakeOffsets()
    {
        double hit = MoveHit();
        if (ShowContext)
        {
            var chain = Chain;
            return ScreenShake.Offsets(chain.Length, p =>
            {
                foreach (var track in chain.Chains)
                {
                    // A track shorter than the chain adds nothing past its own end.
                    if (p >= track.Length) continue;
                    // Tracks are read in order, and the first reached cue wins.
                    if (ScreenShake.Reached(track.Segments[track.SegmentAt[p]].Shakes, track.FrameAt[p]) is { } cue)
                        return cue.Strength ?? hit;
                }
                return null;
            });
        }
        var roles = Animation.Roles;
        // A role index past the part's roles gets no cues.
        var cues = roles.Select(r => r.Index >= Part.Roles.Count
            ? (IReadOnlyList<ShakeCue>)[]
            : ContextBuilder.ShakesOf(Part.Roles[r.Index].Settings, r.LastFrame)).ToList();
        var offsets = ScreenShake.Offsets((int)Math.Ceiling(EndPicture) + 1, p =>
        {
            // The first role with a reached cue decides the offset.
            for (int i = 0; i < roles.Count; i++)
            {
                var r = roles[i];
                if (ScreenShake.Reached(cues[i], Timing.FrameAt(p, r.Speed, r.Loop && Loop,
                    r.LastFrame, AsInGame)) is { } cue) return cue.Strength ?? hit;
            }
            return null;
        });
        return offsets;
    }

    private double MoveHit()
    {
        // The part's own move wins; otherwise the first part's move gives the hit.
        foreach (var move in new[] { Part.Move, Doc.Parts[0].Move })
            if (move["damage"] is JsonObject d && MoveFormat.PyJson.TryInt(d["hit"], out long hit)) return hit;
        // Zero when neither move has an integer hit.
        return 0;
    }

    /// <summary>Whether the standard wrestler sounds are loaded.</summary>
    public string SoundsLoaded => _sounds is not null ? "yes" : _soundsProblem ?? "not yet";
    /// <summary>
    /// Floors[2] is dirt and Floors[1] is concrete; anything else, Floors[0] included, is the mat.
    /// </summary>
    private Alrovio.Core.Sound.Floor SoundFloor => FloorChoice == Floors[2] ? Alrovio.Core.Sound.Floor.Dirt
        : FloorChoice == Floors[1] ? Alrovio.Core.Sound.Floor.Concrete : Alrovio.Core.Sound.Floor.Mat;

    private void InitSound()
    {
        _soundOn = _main.SoundOn;
        _soundVolume = _main.SoundVolume;
        // The master volume is set before the sounds load. The load is not awaited, and any
        // failure lands in _soundsProblem.
        _main.Player.Master = (float)_soundVolume;
        _ = LoadSoundsAsync();
    }

    /// <summary>How present the volume slider is: full while on, faded while off.</summary>
    public double VolumeOpacity => SoundOn ? 1 : 0.4;

    /// <summary>The volume slider's number, as the game's menu shows it ("100 %").</summary>
    public string VolumeText => $"{SoundVolume * 100:0} %";

    private async Task LoadSoundsAsync()
    {
        try { _sounds = await _main.SoundsAsync(); }
        catch (Exception e) { _sounds = null; _soundsProblem = e.Message; }
    }

    private WrestlerVoice VoiceOf(int roleIndex)
    {
        var attire = roleIndex % 2 == 0 ? AttackerAttire : ReceiverAttire;
        // Even roles use the attacker's attire and odd ones the receiver's. With no attire, the
        // row is 0 or 9.
        int row = attire?.Row ?? (roleIndex % 2 == 0 ? 0 : 9);
        // Needs _sounds loaded; PlayEvent checks that before calling.
        return StandardWrestlers.VoiceOf(_sounds!, row) ?? _sounds!.Voice(row);
    }

    private static List<long> ValuesOf(JsonObject e)
    {
        var list = new List<long>();
        // "value" wins over "values". Non-integer entries count as 0, and neither key gives an
        // empty list.
        if (e["value"] is { } one) { list.Add(MoveFormat.PyJson.TryInt(one, out var v) ? v : 0); return list; }
        return e["values"] is JsonArray many ? [.. many.Select(x => MoveFormat.PyJson.TryInt(x, out var v) ? v : 0L)] : list;
    }

    /// <summary>Plays one sound event the move makes: a voice cue through the wrestler's voice;
    /// otherwise its numbers through the sound engine, with the banks that match both wrestlers'
    /// voices and the floor, every sample pitched to the play speed.</summary>
    private void PlayEvent(int roleIndex, JsonArray list, int index)
    {
        if (_sounds is null || SoundPlayer.Disabled
            || list[index] is not JsonObject e || e["sound"]?.ToString() is not { } name
            || !SoundIds.TryGetValue(name, out int sound)) return;
        // Voice cues are handled whole by PlayVoiceCue, and ids of 65536 or more never reach the
        // engine.
        if (PlayVoiceCue(sound) || sound >= 65536) return;

        // The bulk comes from the next event: 1, 2 or 3.
        int bulk = 3;
        if (index + 1 < list.Count && list[index + 1] is JsonObject next
            && MoveFormat.PyJson.TryInt(next["frame"], out long nextFrame))
            bulk = (int)Math.Clamp(nextFrame | ((long)ValuesOf(next).Count << 16), 1L, 3L);

        var voice = VoiceOf(roleIndex);
        // Banks are matched against both wrestlers' voices, whichever role plays.
        var banks = _sounds.MatchBanks([VoiceOf(0), VoiceOf(1)], SoundFloor);
        var plays = _sounds.Engine.Run(sound, SoundLibrary.Numbers(sound, ValuesOf(e), SoundFloor,
            voice, bulk), banks, _soundRng);
        foreach (var p in plays)
            if (p.Bank.Sample(p.Sample) is { } wav)
                _main.Player.Play(wav, Pitched(p.Pitch), p.Volume, p.Pan);
    }

    /// <summary>A sample's pitch scaled by the play speed, at least 1.</summary>
    private int Pitched(int pitch) => Math.Max(1, (int)Math.Round(pitch * PlaySpeed.Factor));

    /// <summary>Plays one of a role's sound events (clicking its tick); for rolling through the
    /// playhead during a normal play, see <see cref="UpdateSound"/>.</summary>
    public void Listen(RoleDoc role, JsonObject e)
    {
        if (role.Settings["sounds"] is not JsonArray list) return;
        // e has to be an element of this very list; otherwise nothing plays.
        int i = list.IndexOf(e);
        if (i >= 0) PlayEvent(Part.Roles.IndexOf(role), list, i);
    }

    /// <summary>Sounds play as the timeline crosses their frames — during a normal play, and
    /// as the user drags the playhead a little. Events marked first-time only skip repeats:
    /// every pass over a role after its first.</summary>
    private void UpdateSound()
    {
        // A pose pass — posing pauses play through it — must not be read
        // as a new play start, or the roles' place is forgotten and the moment
        // play resumes every event between the two holds would sound at once.
        if (_keepSoundPlace && _soundFrames.Length == Animation.Roles.Count)
            _soundAnimation = Animation;
        // A changed animation or role count resets every role: NaN means no place yet, and every
        // role is back on its first pass.
        if (!ReferenceEquals(_soundAnimation, Animation) || _soundFrames.Length != Animation.Roles.Count)
        {
            _soundAnimation = Animation;
            _soundFrames = [.. Animation.Roles.Select(_ => double.NaN)];
            _soundFirstPass = [.. Animation.Roles.Select(_ => true)];
        }
        for (int i = 0; i < Animation.Roles.Count; i++)
        {
            var r = Animation.Roles[i];
            double frame = Timing.FrameAt(Picture, r.Speed, r.Loop && Loop, r.LastFrame, AsInGame);
            double last = _soundFrames[i];
            _soundFrames[i] = frame;
            // The place is recorded even with sound off or sounds unloaded, so turning sound on
            // later does not sound everything since an old place. With no place and no play, this
            // visit only sets the place.
            if (!SoundOn || _sounds is null || (double.IsNaN(last) && !Playing)) continue;
            // A new pass starts at 0; dragging the playhead back is skipped unless playing;
            // a pause is not a new start: the place is kept, and resuming only sounds what lands
            // past it.
            double from;
            // From -1 so an event on frame 0 fires, because Fire takes only frames after the
            // start.
            if (double.IsNaN(last)) from = -1;
            else if (frame < last)
            {
                // Going backward while playing counts as a new pass, except for roles under 6
                // frames long. A forward jump of more than 6 frames while not playing is skipped.
                if (!Playing || r.LastFrame < 6) continue;
                from = -1;
                _soundFirstPass[i] = false;   // a repeat is no longer the first pass
            }
            else if (Playing || frame - last <= 6) from = last;
            else continue;
            // Events in (from, frame] fire, both ends floored: from 4.7 to 7.2 fires frames 5, 6
            // and 7.
            Fire(r, i, (int)Math.Floor(from), (int)Math.Floor(frame));
        }
    }

    private void Fire(RoleAnimation r, int roleIndex, int afterFrame, int upToFrame)
    {
        if (upToFrame <= afterFrame || r.Index >= Part.Roles.Count
            || Part.Roles[r.Index].Settings["sounds"] is not JsonArray list) return;
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] is not JsonObject e || !MoveFormat.PyJson.TryInt(e["frame"], out long frame)
                || frame <= afterFrame || frame > upToFrame) continue;
            // Only a literal true counts. roleIndex is the animation position the first-pass flags
            // are kept by, while r.Index picks the part's role.
            if (e["first time only"] is JsonValue fto && fto.TryGetValue<bool>(out bool firstOnly) && firstOnly
                && !_soundFirstPass[roleIndex]) continue;
            PlayEvent(r.Index, list, i);
        }
    }

    /// <summary>Called when play starts: every role's place is taken from the current picture
    /// (none at the very start), and the first pass begins again. A play starting past the
    /// start also resumes the voice line.</summary>
    private void SoundPlayStarted()
    {
        _soundAnimation = Animation;
        _soundFirstPass = [.. Animation.Roles.Select(_ => true)];
        // There is no place at picture 0 or before, so the first update fires from frame 0. Past
        // the start, the place is the current frame and earlier events stay silent.
        _soundFrames = [.. Animation.Roles.Select(r => Picture <= 0 ? double.NaN
            : Timing.FrameAt(Picture, r.Speed, r.Loop && Loop, r.LastFrame, AsInGame))];
        if (Picture > 0) ResumeVoiceLine();
    }

    /// <summary>Play stopping (stop, pause, the end) ends the sounds: the player's every current
    /// play cut off at once.</summary>
    private void SoundStopped() => _main.Player.StopAll();

    /// <summary>Opens or closes the view options pop-up.</summary>
    [RelayCommand] private void ToggleViewOptions() => ViewOptionsOpen = !ViewOptionsOpen;

    public string CameraChoice { get => View == "Fight" ? CameraChoices[4] : View;
        // CameraChoices[4] maps to the "Fight" view; the other choices are view names as they
        // stand.
        set { if (value is not null) View = value == CameraChoices[4] ? "Fight" : value; } }
    public string ShowChoice { get => WithContext ? ShowChoices[1] : ShowChoices[0];
        set { if (value is not null) WithContext = value == ShowChoices[1]; } }
    public string DrawChoice { get => IsWrestler ? DrawChoices[0] : DrawChoices[1];
        set
        {
            // A command runs only on a real switch.
            if (value == DrawChoices[0] && !IsWrestler) { ShowWrestlerCommand.Execute(null); return; }
            if (value == DrawChoices[1] && IsWrestler) ShowStickCommand.Execute(null);
        } }
    public string RingViewChoice { get => IsArena ? RingViewChoices[1] : RingViewChoices[0];
        set
        {
            if (value == RingViewChoices[1] && !IsArena) { ShowArenaCommand.Execute(null); return; }
            if (value == RingViewChoices[0] && IsArena) ShowLinesCommand.Execute(null);
        } }
    public string ViewSummary => $"{CameraChoice} · {(IsVoiceScene || Part.Type == "taunt" ? "" : IsPoseTab ? "Just the move (posing) · " : ShowChoice + " · ")}{DrawChoice} · {(IsArena ? ArenaName : "ring lines")}"
        + (IsIntro ? $" · {CornerNames[Math.Clamp(IntroCorner, 0, 3)].ToLowerInvariant()}" : "")
        + (ShowShakes ? "" : " · no shakes or ropes");

    /// <summary>The voice lines to choose from.</summary>
    public ObservableCollection<VoiceLineChoice> VoiceLines { get; } = [];

    private void RefreshViewBar()
    {
        string key = ViewSummary;
        // Property notifications go out only when the summary text changes.
        if (key == _viewKey) return;
        _viewKey = key;
        foreach (string p in new[] { nameof(CameraChoice), nameof(ShowChoice), nameof(DrawChoice),
            nameof(RingViewChoice), nameof(ViewSummary) }) OnPropertyChanged(p);
    }

    public bool IsVoiceScene => Part.Type is "intro" or "victory";
}
