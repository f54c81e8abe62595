using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;
using Alrovio.App.Views;
using SkiaSharp;

namespace Alrovio.App.ViewModels;

public partial class MenuScreenPageViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFit))]
    private bool _replacingFrame;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFit))]
    [NotifyPropertyChangedFor(nameof(ShowShape))]
    private bool _replacingHeader;

    [ObservableProperty]
    private string _replaceOn;

    [ObservableProperty]
    private string _yoursHeading;

    [ObservableProperty]
    private bool _askingUnsaved;

    [ObservableProperty]
    private MenuScreen? _seenOn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsHud))]
    [NotifyPropertyChangedFor(nameof(ShowsIntro))]
    [NotifyPropertyChangedFor(nameof(ShowsPopups))]
    [NotifyPropertyChangedFor(nameof(FighterShown))]
    private int _matchShow;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FighterOne))]
    [NotifyPropertyChangedFor(nameof(FighterTwo))]
    [NotifyPropertyChangedFor(nameof(FighterThree))]
    [NotifyPropertyChangedFor(nameof(FighterFour))]
    private int _fighter;

    [ObservableProperty]
    private bool _pickingFont;

    [ObservableProperty]
    private string _wordsText;

    [ObservableProperty]
    private string _wordsWarning;

    [ObservableProperty]
    private bool _pickingColour;

    [ObservableProperty]
    private string _colourTitle;

    [ObservableProperty]
    private double _colourHue;

    [ObservableProperty]
    private double _colourSaturation;

    [ObservableProperty]
    private double _colourValue;

    [ObservableProperty]
    private string _colourHex;

    [ObservableProperty]
    private bool _colourWheelDragging;

    partial void OnViewChanged(MenuView value)
    {
        _pickedPlace = null;
        _elsewhere = null;
        UpdateInView();
        OnPropertyChanged(nameof(HasHelp));
        PickSongBoxInView();
        BuildChips();
        ShowDetails();
        Redraw();
    }

    partial void OnShowOutlinesChanged(bool value) => Redraw();

    partial void OnShowHelpChanged(bool value) => Redraw();

    partial void OnWordsShownChanged(int value) => Redraw();

    partial void OnFitChanged(string value) => ShowYours();

    partial void OnShapeWideChanged(bool value) => ShowYours();

    partial void OnSeenOnChanged(MenuScreen? value)
    {
        if (_settingSeenOn)
            return;
        if (value is not null && Row is not null && DrawnOn(PickedPieces, value.Key) is null)
        {
            var other = Tiles.FirstOrDefault(t => DrawnOn(t.Line ?? [t.Piece], value.Key) is not null);
            if (other is not null && !ReferenceEquals(other, Tile))
            {
                PickTile(other);
                return;
            }
        }
        UpdateInView();
        BuildChips();
        ShowDetails();
        Redraw();
    }

    partial void OnMatchShowChanged(int value) => MatchMoved();

    partial void OnFighterChanged(int value) => MatchMoved();

    partial void OnWordsTextChanged(string value)
    {
        if (_showingWords || Tile is not { IsWords: true } tile || tile.Piece.Source != "text")
            return;
        if (tile.Line is not null)
        {
            _samples[SongLine(tile.Piece)] = value;
            tile.Words = value;
            Redraw();
            return;
        }
        string game = _gameWords.GetValueOrDefault(tile.Piece.Name, "");
        EditWords(tile, e =>
        {
            if (value == game)
            {
                e.Remove("text");
                return;
            }
            e["text"] = value;
        }, !ReferenceEquals(_typing, tile));
        _typing = tile;
    }

    partial void OnWordsWarningChanged(string value) => OnPropertyChanged(nameof(HasWordsWarning));

    partial void OnColourHueChanged(double value) => FromWheel();

    partial void OnColourSaturationChanged(double value) => FromWheel();

    partial void OnColourHexChanged(string value)
    {
        if (_colourSetting)
            return;
        if (ParseHex(value) is { } rgb)
            SetColour(rgb, true);
    }

    private RelayCommand? _showWordsAsShownCommand;
    public IRelayCommand ShowWordsAsShownCommand => _showWordsAsShownCommand ??= new RelayCommand(ShowWordsAsShown);

    private RelayCommand? _showWordsNormalCommand;
    public IRelayCommand ShowWordsNormalCommand => _showWordsNormalCommand ??= new RelayCommand(ShowWordsNormal);

    private RelayCommand? _showWordsHighlightedCommand;
    public IRelayCommand ShowWordsHighlightedCommand => _showWordsHighlightedCommand ??= new RelayCommand(ShowWordsHighlighted);

    private RelayCommand? _seeAsWideCommand;
    public IRelayCommand SeeAsWideCommand => _seeAsWideCommand ??= new RelayCommand(SeeAsWide);

    private RelayCommand? _seeAsFourThreeCommand;
    public IRelayCommand SeeAsFourThreeCommand => _seeAsFourThreeCommand ??= new RelayCommand(SeeAsFourThree);

    private RelayCommand? _undoCommand;
    public IRelayCommand UndoCommand => _undoCommand ??= new RelayCommand(Undo, () => CanUndo);

    private RelayCommand? _redoCommand;
    public IRelayCommand RedoCommand => _redoCommand ??= new RelayCommand(Redo, () => CanRedo);

    private RelayCommand? _saveCommand;
    public IRelayCommand SaveCommand => _saveCommand ??= new RelayCommand(Save, () => CanSave);

    private RelayCommand? _fitAsInsideCommand;
    public IRelayCommand FitAsInsideCommand => _fitAsInsideCommand ??= new RelayCommand(FitAsInside);

    private RelayCommand? _fitAsFillCommand;
    public IRelayCommand FitAsFillCommand => _fitAsFillCommand ??= new RelayCommand(FitAsFill);

    private RelayCommand? _fitAsStretchCommand;
    public IRelayCommand FitAsStretchCommand => _fitAsStretchCommand ??= new RelayCommand(FitAsStretch);

    private RelayCommand? _colourAsNoneCommand;
    public IRelayCommand ColourAsNoneCommand => _colourAsNoneCommand ??= new RelayCommand(ColourAsNone);

    private RelayCommand? _colourAsGameCommand;
    public IRelayCommand ColourAsGameCommand => _colourAsGameCommand ??= new RelayCommand(ColourAsGame);
}
