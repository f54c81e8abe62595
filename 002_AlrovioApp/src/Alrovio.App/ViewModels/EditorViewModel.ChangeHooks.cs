using System;
using System.Linq;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Avalonia.Platform.Storage;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>The editor page: the 3D view, and a chooser over everything about
/// the focused move - the part, the role, the camera, the fill and the attires.</summary>
public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    // ---- comparing shots ---------------------------------------------------

    /// <summary>Turning compare on with no moves listed yet fills the list of
    /// moves to compare against.</summary>
    partial void OnComparingChanged(bool value)
    {
        // Only an empty list is filled, so turning compare off and on again does not read the game
        // again. The task is kept in CompareReady.
        if (value && CompareMoves.Count == 0)
            CompareReady = FillCompareMovesAsync();
        Update();
    }

    /// <summary>Which shot the compare draws, laid over the move being made.</summary>
    partial void OnCompareMoveChanged(CompareChoice? value)
    {
        // The load is kept so the list fill can wait for it. A cleared choice starts no load and
        // keeps the last comparison.
        if (value is not null) _compareLoad = LoadCompareAsync(value.Record);
    }

    /// <summary>A faint comparison skeleton of the other shot.</summary>
    partial void OnCompareFaintChanged(bool value) => Update();

    /// <summary>Where the comparison skeleton is held.</summary>
    partial void OnLineUpAtChanged(string value) => Update();

    /// <summary>The note is shown only while there is one.</summary>
    partial void OnCompareNoteChanged(string value) =>
        OnPropertyChanged(nameof(HasCompareNote));

    /// <summary>Whether the move is shown in its context; switching stops playback
    /// and starts again from the first picture.</summary>
    partial void OnWithContextChanged(bool value)
    {
        if (Playing) Stop();

        // With the context, pictures count from the chain's start, and without it from the move's
        // start. The old number would mean another moment, so the picture restarts at 0.
        Picture = 0;
        RebuildContext();
        // The attack index sits at the start in one and past the move in the other,
        // so a card that draws it is wrong until it is redrawn.
        if (Tab == "context") BuildSections();
    }

    /// <summary>Changing the situation changes the animation, the card and the figures.</summary>
    partial void OnScenarioChanged(string value) => ChoicesChanged(true);

    /// <summary>A new animation rebuilds the comparison and the context and
    /// refreshes the notes that describe it.</summary>
    partial void OnAnimationChanged(LoadedAnimation? value)
    {
        _justMoveShots = null;
        BuildCompareAnim();
        RebuildContext();

        OnPropertyChanged(nameof(GroupNote));
        OnPropertyChanged(nameof(HasGroupNote));
        OnPropertyChanged(nameof(LastFrame));
        OnPropertyChanged(nameof(PlacementNote));
        OnPropertyChanged(nameof(HasPlacementNote));
    }

    // ---- the part being made -----------------------------------------------

    /// <summary>Changing what is being made changes the role chips, the
    /// sections, the fill and the animation.</summary>
    partial void OnSelectedPartChanged(PartChoice? value)
    {
        // A cleared choice changes nothing. The role goes back to the first before the build,
        // because the old index may not exist among the new part's roles.
        if (value is null) return;
        RoleIndex = 0;
        Animation = Build();
        RebuildRoleChips();
        BuildSections();
        ShowFill();
        SeekFrame(0);
    }

    /// <summary>Switching to or from the Pose tab moves the picture by where the
    /// move starts in its context, keeping the frame being shown.</summary>
    partial void OnTabChanging(string oldValue, string newValue)
    {
        // Both sides of the outer == are comparisons, so this returns when neither tab or both
        // tabs are "pose". Only crossing into or out of the Pose tab shifts the picture, and only
        // while the move is shown with its context.
        if (oldValue == "pose" == (newValue == "pose") || !WithContext)
            return;
        var chain = Chain;
        if (chain is null) return;
        if (Playing) Stop();
        CancelPose();
        // The Pose tab counts from the move's start. With MoveStart 30, picture 45 becomes 15 and
        // comes back as 45. Picture 10 falls before the move, so it becomes 0 and comes back as
        // 30.
        Picture = newValue == "pose"
            ? Math.Max(0, Picture - chain.MoveStart)
            : Picture + chain.MoveStart;
    }

    /// <summary>Changing the tab re-shows the sections, the ready poses and the view.</summary>
    partial void OnTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsCameraTab));
        OnPropertyChanged(nameof(CameraInput));
        // Opening the Camera tab pre-selects the angle the model is being looked
        // at beside, so committing a shot that has not been touched changes nothing.
        if (value == "camera") View = CameraThrough ? "Fight" : "Free";
        BuildSections();

        if (value != "face") CloseUp = null;

        RefreshReadyPoses();
        Update();
    }

    // ---- the roles -----------------------------------------------------------

    /// <summary>Picking another role rebuilds the animation only when the group
    /// of roles it belongs to differs from the one shown.</summary>
    partial void OnRoleIndexChanged(int value)
    {
        // Only the chip whose Index equals the role is on. If no chip has that index, none is on.
        foreach (var b in RoleChips) b.On = b.Index == value;
        OnPropertyChanged(nameof(PosedIndex));
        if (IsFaceTab)
            LoadPosePicturesAsync();
        RefreshReadyPoses();

        // The groups match only when the same role indexes come in the same order.
        if (!Group(Part, value).SequenceEqual(Animation.Roles.Select(r => r.Index)))
        {
            Animation = Build();
            Update();
        }
        BuildSections();
        ShowFill();
    }

    /// <summary>Show or hide the clauses the selected move uses rarely.</summary>
    partial void OnShowUnusedChanged(bool value) => BuildSections();

    /// <summary>Find an attack - by what it is, or by its number.</summary>
    partial void OnCopySearchChanged(string value) => FilterCopy();

    /// <summary>The repeat note follows the chosen test slot.</summary>
    partial void OnTestSlotChanged(TestSlot? value)
    {
        OnPropertyChanged(nameof(TestRepeatNote));
        OnPropertyChanged(nameof(HasTestRepeatNote));
    }

    partial void OnTestProblemChanged(string value) => OnPropertyChanged(nameof(HasTestProblem));

    partial void OnPictureChanged(double value) => Update();

    // ---- the view ----------------------------------------------------------

    /// <summary>Match a move as it is played in the game.</summary>
    partial void OnAsInGameChanged(bool value) => Update();

    partial void OnPlaySpeedChanged(PlaySpeed value)
    {
        OnPropertyChanged(nameof(SpeedText));
        OnPropertyChanged(nameof(IsSlowed));

        // A change of speed while playing stops the sounds and resumes the
        // voice line at the new speed.
        if (Playing)
        {
            _main.Player.StopAll();
            ResumeVoiceLine();
        }
    }

    partial void OnViewChanged(string value) => Update();

    partial void OnEyesNoteChanged(string value) => OnPropertyChanged(nameof(HasEyesNote));

    /// <summary>Kept as text for the face tab to say.</summary>
    partial void OnLipsWarningChanged(string value) => OnPropertyChanged(nameof(HasLipsWarning));

    /// <summary>Kept as text for the face tab to say.</summary>
    partial void OnFaceWarningChanged(string value) => OnPropertyChanged(nameof(HasFaceWarning));

    partial void OnPicturesNoteChanged(string value) => OnPropertyChanged(nameof(HasPicturesNote));

    /// <summary>The note is shown only while there is one.</summary>
    partial void OnPlaceholderNoteChanged(string value) => OnPropertyChanged(nameof(HasPlaceholderNote));

    // ---- the fill rule -----------------------------------------------------

    /// <summary>Whether the rule is written.</summary>
    partial void OnFillOnChanged(bool value) => SetFill("on", value);
    partial void OnFillFeetChanged(bool value) => SetFill("feet", value);
    partial void OnFillHandsChanged(bool value) => SetFill("hands", value);
    partial void OnFillMatChanged(bool value) => SetFill("mat", value);
    partial void OnFillMovementChanged(string value)
    {
        // An unknown name gives IndexOf -1, which Math.Max turns into 0, the first movement;
        // "Eased" gives 1.
        SetFill("movement",
            MovementWord((Movement)Math.Max(0, Array.IndexOf(MovementNames, value))));
    }

    partial void OnShowBeforeFillChanged(bool value) => Update();

    /// <summary>The note is shown only while there is one.</summary>
    partial void OnFillNoteChanged(string value) => OnPropertyChanged(nameof(HasFillNote));

    // ---- looking at the models ---------------------------------------------

    /// <summary>Changing the attacker's attire reloads the models.</summary>
    partial void OnAttackerAttireChanged(AttireChoice? value)
    {
        // While the attire lists are being filled, picks made by the code do not reload the
        // models.
        if (value is null || _loadingAttires) return;
        _main.PreviewAttacker = value.Row;
        LoadModelsAsync();
        if (IsFaceTab) LoadPosePicturesAsync();
    }

    /// <summary>Changing the receiver's attire reloads the models.</summary>
    partial void OnReceiverAttireChanged(AttireChoice? value)
    {
        if (value is null || _loadingAttires) return;
        _main.PreviewReceiver = value.Row;
        LoadModelsAsync();
        if (IsFaceTab) LoadPosePicturesAsync();
    }

    partial void OnModelNoteChanged(string value) => OnPropertyChanged(nameof(HasModelNote));

    // ---- reading the rig ---------------------------------------------------

    partial void OnPickedBoneChanged(int value) => RefreshPoseText();

    // ---- comparing two bodies ----------------------------------------------

    partial void OnPushNoteChanged(string value) => OnPropertyChanged(nameof(HasPushNote));

    /// <summary>The other frames drawn behind the one played, to see between them.</summary>
    partial void OnShowGhostPosesChanged(bool value) => Update();

    /// <summary>Why the grid is empty where it is.</summary>
    partial void OnReadyPosesNoteChanged(string? value) => OnPropertyChanged(nameof(HasReadyPosesNote));

    partial void OnRenamingChanged(ReadyPoseTile? value) => OnPropertyChanged(nameof(IsRenaming));

    // ---- the named-clip tester ---------------------------------------------

    partial void OnGameClipSearchChanged(string value)
    {
        GameClipMatches.Clear();
        if (_clipIndex is null) return;
        var q = value.Trim();
        // An empty or blank search lists every name. At most 60 are shown, in ordinal order, so
        // the same ones are cut each time.
        foreach (var name in _clipIndex.Keys
                     .Where(n => q.Length == 0
                                 || n.Contains(q, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(n => n, StringComparer.Ordinal)
                     .Take(60))
            GameClipMatches.Add(name);
    }

    partial void OnGameClipPickedChanged(string? value)
    {
        // These are cleared before any check, so a missing name, an unloaded game or a failed read
        // leaves nothing of the previous clip drawn.
        _gameClip = null;
        GameClipLines = null;
        if (value is null || _clipIndex is null
            || !_clipIndex.TryGetValue(value, out var slot))
            return;
        try
        {
            // Only a game that has finished loading is read; the reader is shared
            // with the editor's own clips and not thread safe, so it is locked.
            var load = _main.LoadGameAsync();
            // A game still loading, or one that failed, is not waited for, and the pick shows
            // nothing.
            if (!load.IsCompletedSuccessfully) return;
            var game = load.Result.Item1;
            lock (game) _gameClip = Clip.Read(game.ClipBytes(slot), _skeleton);
            GameClipLast = _gameClip.LastFrame;
            // Setting GameClipFrame to the value it already holds raises no change, so the hook is
            // called by hand to draw the new clip at the kept frame. The frame is first cut to the
            // new clip's last frame.
            GameClipFrame = Math.Min(GameClipFrame, GameClipLast);
            OnGameClipFrameChanged(GameClipFrame);
        }
        catch (Exception ex)
        {
            _main.Message = $"{value} couldn't be read: {ex.Message}";
        }
    }

    partial void OnGameClipFrameChanged(double value)
    {
        if (_gameClip is null) return;
        // The value is clamped and then rounded: 12.6 on a clip ending at 12 draws frame 12, and
        // 4.6 draws frame 5.
        var frame = (int)Math.Round(Math.Clamp(value, 0, _gameClip.LastFrame));
        GameClipLines = Lines(PoseEngine.Pose(_skeleton, _gameClip, frame));
        GameClipText = $"{GameClipPicked}, frame {frame} of {_gameClip.LastFrame}";
    }

    // ---- the intro's angle -------------------------------------------------

    /// <summary>Rebuilds an intro for the new corner, keeping the sound's place
    /// when the sound belongs to the animation being replaced.</summary>
    partial void OnIntroCornerChanged(int value)
    {
        if (!IsIntro) return;
        // The flag is true only for this one build. It is cleared in finally, so a failed build
        // does not leave the sound's place kept for a later one.
        _keepSoundPlace = ReferenceEquals(_soundAnimation, Animation);
        try
        {
            Animation = Build();
            Update();
            // The view summary reads which corner the intro stands in.
            OnPropertyChanged(nameof(ViewSummary));
            if (IsCameraTab) BuildSections();
        }
        finally { _keepSoundPlace = false; }
    }

    // ---- the shakes check --------------------------------------------------

    /// <summary>Showing the shakes refreshes the shake choice and the view.</summary>
    partial void OnShowShakesChanged(bool value)
    {
        OnPropertyChanged(nameof(ShakeChoice));
        Update();
    }

    // ---- sound -------------------------------------------------------------

    /// <summary>Turning the switch off stops the sounds still being mixed.</summary>
    partial void OnSoundOnChanged(bool value)
    {
        _main.SoundOn = value;
        if (!value) _main.Player.StopAll();
        OnPropertyChanged(nameof(VolumeOpacity));
    }

    partial void OnSoundVolumeChanged(double value)
    {
        OnPropertyChanged(nameof(VolumeText));
        // The player takes a float, while the stored volume keeps the double.
        _main.Player.Master = (float)value;
        _main.SoundVolume = value;
    }

    partial void OnVoiceLineChanged(VoiceLineChoice? value)
    {
        // Before the list has been read the user's own choice means nothing yet.
        if (_voiceLinesRead) RefreshVoiceNote(false);
    }
}
