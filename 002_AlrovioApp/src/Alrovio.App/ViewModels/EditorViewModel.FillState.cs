/*
 * Holds the editor's bindable edit state as source-generated observable properties: hand-key
 * delete flags, fill settings, and the frame-rule and frame-count panels. A change to
 * PlaceholderNote or to any fill setting (FillOn, FillFeet, FillHands, FillMat, FillMovement,
 * ShowBeforeFill) calls SyncFillNote, and a change to FillNote calls SyncPlaceholderNote. The
 * generated setters run these hooks only when the new value differs from the old one, so writing
 * back an equal value does not trigger the other sync again.
 */
using System.Collections.Generic;
using Avalonia.Input;
using Alrovio.Core.Analysis;
using Alrovio.Core.ExoScripts;
using Alrovio.Core.Structures;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class EditorViewModel(IRecentDocuments recent) : ObservableObject,
    ICameraEditor, IPoser
{
    // ====== Edit state ======

    [ObservableProperty] public partial bool CanDeleteLeftHandKey { get; set; }
    [ObservableProperty] public partial bool CanDeleteRightHandKey { get; set; }

    [ObservableProperty] public partial string PlaceholderNote { get; set; } = "";
    partial void OnPlaceholderNoteChanged(string value) => SyncFillNote();

    [ObservableProperty] public partial CloseUpShot CloseUp { get; set; } = CloseUpShot.None;

    [ObservableProperty] public partial bool FillOn { get; set; }
    partial void OnFillOnChanged(bool value) => SyncFillNote();
    [ObservableProperty] public partial bool FillFeet { get; set; }
    partial void OnFillFeetChanged(bool value) => SyncFillNote();
    [ObservableProperty] public partial bool FillHands { get; set; }
    partial void OnFillHandsChanged(bool value) => SyncFillNote();
    [ObservableProperty] public partial bool FillMat { get; set; }
    partial void OnFillMatChanged(bool value) => SyncFillNote();

    /// <summary>
    /// The NotifyPropertyChangedFor attributes raise change events for the three boolean views
    /// below, so bound radio buttons refresh whenever this string changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FillStraight))]
    [NotifyPropertyChangedFor(nameof(FillEased))]
    [NotifyPropertyChangedFor(nameof(FillSmooth))]
    public partial string FillMovement { get; set; } = "直線的な線";
    partial void OnFillMovementChanged(string value) => SyncFillNote();

    /// <summary>
    /// These are radio-button adapters over FillMovement: each getter compares against one literal,
    /// and each setter writes only when given true, so unchecking does nothing. For example,
    /// setting FillSmooth to true stores its literal, which makes FillSmooth true and the other two
    /// false. A string that matches none of the three leaves all of them false. The default value
    /// matches FillStraight.
    /// </summary>
    public bool FillStraight { get => FillMovement == "直線的な線"; set { if (value) FillMovement = "直線的な線"; } }
    public bool FillEased { get => FillMovement == "曲線的な線"; set { if (value) FillMovement = "曲線的な線"; } }
    public bool FillSmooth { get => FillMovement == "滑らか"; set { if (value) FillMovement = "滑らか"; } }

    /// <summary>
    /// Starts true, unlike the other fill flags, and its changes also call SyncFillNote.
    /// </summary>
    [ObservableProperty] public partial bool ShowBeforeFill { get; set; } = true;
    partial void OnShowBeforeFillChanged(bool value) => SyncFillNote();
    [ObservableProperty] public partial bool FillOpen { get; set; }

    [ObservableProperty] public partial string FillHeader { get; set; } = "";
    [ObservableProperty] public partial string FillLine { get; set; } = "";

    [ObservableProperty] public partial string FillNote { get; set; } = "";
    partial void OnFillNoteChanged(string value) => SyncPlaceholderNote();

    [ObservableProperty] public partial bool FillHasPartner { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so bindings can enumerate it before any marks are
    /// set.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<FillMark> FillMarks { get; set; } = [];

    [ObservableProperty] public partial bool FrameRulesOpen { get; set; }
    [ObservableProperty] public partial string FrameRulesHeader { get; set; } = "";

    [ObservableProperty] public partial string FirstFrameText { get; set; } = "";
    [ObservableProperty] public partial string LastFrameText { get; set; } = "";

    [ObservableProperty] public partial bool CanPutStart { get; set; }
    [ObservableProperty] public partial bool CanUnlockFirst { get; set; }
    [ObservableProperty] public partial bool CanLockFirst { get; set; }
    [ObservableProperty] public partial bool HasEndRule { get; set; }
    [ObservableProperty] public partial bool CanSnapLast { get; set; }
    [ObservableProperty] public partial int TimelineMarks { get; set; }

    [ObservableProperty] public partial bool FramesOpen { get; set; }
    [ObservableProperty] public partial string AddFramesText { get; set; } = "";
    [ObservableProperty] public partial string DeleteFromText { get; set; } = "";
    [ObservableProperty] public partial string DeleteToText { get; set; } = "";
    [ObservableProperty] public partial bool FramesBoth { get; set; }
    [ObservableProperty] public partial string FramesHeader { get; set; } = "";
    /// <summary>
    /// These two start with fixed display text, while the other frame strings start empty.
    /// </summary>
    [ObservableProperty] public partial string FramesLength { get; set; } = "再生時間(秒々):";
    [ObservableProperty] public partial string AddFramesWhere { get; set; } = "先頭から";
    [ObservableProperty] public partial bool FramesHasPartner { get; set; }
}
