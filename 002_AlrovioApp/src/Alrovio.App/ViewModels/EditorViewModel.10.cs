using System.Collections.Generic;
using Alrovio.Core.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels
{
    public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DrawModels))]
        private IReadOnlyList<PosedModel>? _models;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AttackerText))]
        private AttireChoice _attackerAttire;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ReceiverText))]
        private AttireChoice _receiverAttire;

        [ObservableProperty]
        private string _modelNote;

        [ObservableProperty]
        private int _pickedBone;

        [ObservableProperty]
        private string _posePicked;

        [ObservableProperty]
        private string _poseHint;

        [ObservableProperty]
        private bool _feetStayPut;

        [ObservableProperty]
        private string _pushNote;

        [ObservableProperty]
        private bool _showGhostPoses;

        [ObservableProperty]
        private IReadOnlyList<DrawnWrestler>? _poseGhosts;

        [ObservableProperty]
        private bool _readyPosesOpen;

        [ObservableProperty]
        private string _readyPosesNote;

        [ObservableProperty]
        private ReadyPoseTile _renaming;

        [ObservableProperty]
        private string _renameText;

        [ObservableProperty]
        private bool _showGameFramePicker;

        [ObservableProperty]
        private string _gameClipSearch;

        [ObservableProperty]
        private string? _gameClipPicked;

        [ObservableProperty]
        private double _gameClipFrame;

        [ObservableProperty]
        private double _gameClipLast;

        [ObservableProperty]
        private IReadOnlyList<PoseLine>? _gameClipLines;

        [ObservableProperty]
        private string _gameClipText;

        [ObservableProperty]
        private int _introCorner;

        [ObservableProperty]
        private string _cameraName;

        [ObservableProperty]
        private bool _showShakes;

        [ObservableProperty]
        private ArenaRing _shownArena;

        [ObservableProperty]
        private double _viewShake;

        [ObservableProperty]
        private bool _soundOn;

        [ObservableProperty]
        private double _soundVolume;

        [ObservableProperty]
        private string _floorChoice;

        [ObservableProperty]
        private bool _viewOptionsOpen;

        [ObservableProperty]
        private VoiceLineChoice _voiceLine;

        [ObservableProperty]
        private string _voiceNote;

        partial void OnArenaChanged(ArenaRing value)
        {
            ShownArena = value;
            Update();
        }

        partial void OnArenaNoteChanged(string value)
        {
            OnPropertyChanged("HasArenaNote");
        }

        partial void OnCameraThroughChanged(bool value)
        {
            if (IsCameraTab)
            {
                View = value ? "Fight" : "Free";
            }
            Update();
        }

        partial void OnCameraWarningChanged(string value)
        {
            OnPropertyChanged("HasCameraWarning");
            OnPropertyChanged("CanLastKeyToEnd");
        }

        partial void OnCameraRollChanged(double value)
        {
            if (!_rollShowing && IsCameraTab)
            {
                SetRoll(value);
            }
        }
    }
}
