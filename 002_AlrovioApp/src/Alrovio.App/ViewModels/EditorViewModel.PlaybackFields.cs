/*
 * Holds the editor's bindable state for test runs, playback, the view mode and face and hand key
 * editing. Each field marked ObservableProperty gets a public property, named without the
 * underscore and starting with a capital, that raises PropertyChanged when it is set.
 * NotifyPropertyChangedFor also raises PropertyChanged for the computed properties it names, so
 * bindings to those properties refresh when the field changes.
 */
using Avalonia.Media;
using Avalonia.Threading;
using Alrovio.App.Services;
using Alrovio.Core.Camera;
using Alrovio.App.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using Alrovio.Core;
using Alrovio.Core.Pose;
using Alrovio.Core.Vr;
using System.Diagnostics;

namespace Alrovio.App.ViewModels;

/// <summary>エディター画面の ViewModel。</summary>
public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    /// <summary>試合テスト中のプロセス。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTesting))]
    [NotifyPropertyChangedFor(nameof(TestingText))]
    private Process? _testGame;

    /// <summary>CPUが戦うかどうか。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TestMe))]
    [NotifyPropertyChangedFor(nameof(TestRepeatNote))]
    [NotifyPropertyChangedFor(nameof(HasTestRepeatNote))]
    private bool _testCpu;

    /// <summary>
    /// Setting this also raises a change notification for TestOpponentFights; without the
    /// attribute, bindings to that derived value would keep showing the old result.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TestOpponentFights))]
    private bool _testOpponentDummy;

    /// <summary>テストの攻め。</summary>
    [ObservableProperty]
    private AttireChoice _testAttacker;

    /// <summary>テストの受け。</summary>
    [ObservableProperty]
    private AttireChoice _testReceiver;

    /// <summary>テストのステージ種類。</summary>
    [ObservableProperty]
    private StageChoice _testStage;

    [ObservableProperty]
    private string _testEnd;

    /// <summary>テスト時にビデオスキップ。</summary>
    [ObservableProperty]
    private bool _testSkipMovies;

    /// <summary>
    /// The generated setter compares the new value with the old one and raises PropertyChanged only
    /// when they differ, so assigning the same value again triggers no update.
    /// </summary>
    [ObservableProperty]
    private double _picture;

    /// <summary>再生中かどうか。</summary>
    [ObservableProperty]
    private bool _playing;

    /// <summary>ループ再生フラグ。</summary>
    [ObservableProperty]
    private bool _loop;

    [ObservableProperty]
    private bool _asInGame;

    /// <summary>現在のプレイ速度。</summary>
    [ObservableProperty]
    private PlaySpeed _playSpeed;

    [ObservableProperty]
    private bool _smallestBar;

    /// <summary>
    /// Only assigning a different list instance notifies bindings; changing the items inside the
    /// same list raises nothing.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<DrawnWrestler> _drawn;

    [ObservableProperty]
    private CameraShot? _fightShot;

    /// <summary>
    /// One change here refreshes all five Is* flags together; a new flag that depends on this value
    /// needs its own attribute added here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSide))]
    [NotifyPropertyChangedFor(nameof(IsFront))]
    [NotifyPropertyChangedFor(nameof(IsTop))]
    [NotifyPropertyChangedFor(nameof(IsFree))]
    [NotifyPropertyChangedFor(nameof(IsFight))]
    private string _view;

    /// <summary>
    /// None of the fields from here down carries NotifyPropertyChangedFor, so each one notifies
    /// only its own property.
    /// </summary>
    [ObservableProperty]
    private string _eyesTitle;

    [ObservableProperty]
    private string _lipsTitle;

    [ObservableProperty]
    private string _eyesNote;

    [ObservableProperty]
    private string _lipsWarning;

    [ObservableProperty]
    private bool _canDeleteEyeKey;

    [ObservableProperty]
    private bool _canDeleteLipKey;

    [ObservableProperty]
    private bool _hasLips;

    [ObservableProperty]
    private bool _showEyesAndLips;

    [ObservableProperty]
    private string _faceTitle;

    [ObservableProperty]
    private string _leftHandTitle;

    [ObservableProperty]
    private string _rightHandTitle;

    [ObservableProperty]
    private string _addKeyText;

    [ObservableProperty]
    private string _faceWarning;

    [ObservableProperty]
    private string _picturesNote;

    [ObservableProperty]
    private bool _canDeleteFaceKey;
}
