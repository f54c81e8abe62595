/*
 * Partial hooks that run after the generated setters change an observable value on the menu screen
 * page view model. Most feed one refresh chain: update what is in view, rebuild chips, show
 * details, then Redraw. Fit and shape changes go to ShowYours, and match changes go to MatchMoved.
 * Guard flags stop a hook from reacting while the class writes the value itself.
 */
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
    partial void OnViewChanged(MenuView value)
    {
        // Both picks are cleared before the refresh chain so it rebuilds for the new view alone.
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
        // If the picked pieces are not drawn on the chosen screen, the first tile drawn there is
        // picked instead, and the refresh below is skipped.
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
        // Only text-sourced words tiles take edits, and _showingWords stops the echo when the box
        // is filled from a tile.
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
            // Text equal to the game's default removes the "text" entry rather than storing a
            // copy.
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
        // This skips the hex echo while SetColour writes the hex, and ParseHex drops text it can't
        // read.
        if (_colourSetting)
            return;
        if (ParseHex(value) is { } rgb)
            SetColour(rgb, true);
    }
}
