/*
 * Builds the controls that show poses: a fixed-size button tile whose command, tooltip, thumbnail,
 * caption and "on" style class all bind to its data context, plus a three-column grid and a wrap
 * panel for holding tiles.
 */
using System.ComponentModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Alrovio.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using Brushes = Avalonia.Media.Brushes;

namespace Alrovio.App.Views;

public partial class EditorView : UserControl
{
    /// <summary>
    /// Bindings are by name only, so the data context must expose SelectPoseCommand, DisplayName,
    /// Thumbnail and On, and also TileOpacity when bindOpacity is true.
    /// </summary>
    private static Control BuildPoseTile(bool bindOpacity)
    {
        var tile = new Button {
            Classes = { "posetile" },
            [!Button.CommandProperty] = new Binding("SelectPoseCommand"),
            Margin = new Thickness(2),
            [!ToolTip.TipProperty] = new Binding("DisplayName"),
            Width = 82, Height = 96,
            Content = new StackPanel { Spacing = 2, Children = {
                new Image { [!Image.SourceProperty] = new Binding("Thumbnail"), Width = 66, Height = 66 },
                new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName"),
                    FontSize = 11, TextAlignment = TextAlignment.Center,
                    MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis }
            }}
        };
        // The "on" class is added while On is true and removed when it turns false.
        tile.BindClass("on", new Binding("On"), null);
        if (bindOpacity)
            tile[!Visual.OpacityProperty] = new Binding("TileOpacity");
        return tile;
    }

    /// <summary>
    /// With Columns fixed at 3, seven tiles lay out as three rows.
    /// </summary>
    private static UniformGrid BuildPoseGrid()
        => new() { Columns = 3 };

    private static WrapPanel BuildEmoteRow()
        => new();
}
