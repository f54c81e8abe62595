/*
 * Builds the control for one camera key in the editor's key list. The control has a header with a
 * go-to button, a summary, a mode toggle and a remove button, then a grid of editable frame, eye,
 * look-at, roll and zoom text fields, then a problem line. Every binding names a path without a
 * source, so each one resolves against the DataContext the returned control inherits. The caller
 * must therefore place it where that context is a key item exposing these properties and commands.
 * The fields grid and the problem line are shown or hidden entirely by bound booleans.
 */
using Alrovio.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.Views;

/// <summary>the fields of the frame in a row, editable, with the shortcuts inline</summary>
public partial class EditorView : UserControl
{
    /// <summary>
    /// Builds a fresh control tree on each call, so each key row gets its own instances, which
    /// can't be shared between parents.
    /// </summary>
    private Control BuildKeyRow()
    {
        // Falls back to the default font when the resource is missing or isn't a FontFamily, so
        // the numeric boxes still render.
        var monoFont = this.FindResource("VMono") as FontFamily ?? FontFamily.Default;

        // The star column gives the summary whatever width is left, which is what lets its
        // ellipsis trimming take effect; the remove button column is fixed at 28.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,28"),
            ColumnSpacing = 8,
        };

        // Without a Grid.Column setting this button sits in column 0, the Auto column, sized to
        // its marker and title.
        var goToButton = new Button
        {
            Classes = { "outline", "small" },
            [!Button.CommandProperty] = new Binding("GoToCommand"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new Border
                    {
                        // An 8×8 square rotated 45 degrees draws a diamond marker beside the
                        // title.
                        Width = 8,
                        Height = 8,
                        Background = new ImmutableSolidColorBrush(0xFFF0B85A),
                        RenderTransform = TransformOperations.Parse("rotate(45deg)"),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Title"),
                        FontWeight = FontWeight.SemiBold,
                    },
                },
            },
        };
        // Tooltips are attached after construction because ToolTip.Tip is an attached property set
        // through its static setter.
        ToolTip.SetTip(goToButton, "Go to this key");
        header.Children.Add(goToButton);

        // Column 1 holds the summary; it is trimmed rather than wrapped so the header keeps a
        // single line.
        header.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "hint" },
            [!TextBlock.TextProperty] = new Binding("Summary"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        // The button's content is bound to ModeText, so its label follows the key's current mode.
        header.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "outline", "small" },
            [!ContentControl.ContentProperty] = new Binding("ModeText"),
            [!Button.CommandProperty] = new Binding("ToggleModeCommand"),
        });

        // Column 3 holds the remove button; its command comes from the same inherited DataContext
        // as the others.
        var removeButton = new Button
        {
            [Grid.ColumnProperty] = 3,
            Classes = { "icon" },
            Content = "✕",
            [!Button.CommandProperty] = new Binding("RemoveCommand"),
        };
        ToolTip.SetTip(removeButton, "Take this key out");
        header.Children.Add(removeButton);

        // A fixed 70-wide label column keeps the field labels aligned across rows; bound to
        // IsExpanded, the whole grid drops out of the layout when collapsed.
        var fields = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("70,*"),
            ColumnSpacing = 6,
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 4,
            [!Visual.IsVisibleProperty] = new Binding("IsExpanded"),
        };

        // No Grid.Row is set, so this label and the frame box fall in row 0.
        fields.Children.Add(new TextBlock
        {
            Classes = { "hint" },
            Text = "frame",
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Narrowed to 70 and left-aligned, since a frame number needs less room than the star
        // column gives.
        fields.Children.Add(new TextBox
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "cell", "int" },
            [!TextBox.TextProperty] = new Binding("FrameText"),
            Width = 70,
            HorizontalAlignment = HorizontalAlignment.Left,
            FontFamily = monoFont,
        });

        fields.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 1,
            Classes = { "hint" },
            Text = "eye",
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The eye text is bound as one string; any parsing of it is left to the bound property.
        fields.Children.Add(new TextBox
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 1,
            Classes = { "cell", "decimals" },
            [!TextBox.TextProperty] = new Binding("EyeText"),
            FontFamily = monoFont,
        });

        fields.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 2,
            Classes = { "hint" },
            Text = "looks at",
            VerticalAlignment = VerticalAlignment.Center,
        });
        fields.Children.Add(new TextBox
        {
            [Grid.RowProperty] = 2,
            [Grid.ColumnProperty] = 1,
            Classes = { "cell", "decimals" },
            [!TextBox.TextProperty] = new Binding("LookAtText"),
            FontFamily = monoFont,
        });

        fields.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 3,
            Classes = { "hint" },
            Text = "roll, zoom",
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Roll and zoom share row 3, so each box gets a fixed 80 width instead of stretching.
        var rollBox = new TextBox
        {
            Classes = { "cell", "decimal" },
            Width = 80,
            [!TextBox.TextProperty] = new Binding("RollText"),
            FontFamily = monoFont,
        };
        ToolTip.SetTip(rollBox, "Roll (degrees)");

        var zoomBox = new TextBox
        {
            Classes = { "cell", "decimal" },
            Width = 80,
            [!TextBox.TextProperty] = new Binding("ZoomText"),
            FontFamily = monoFont,
        };
        ToolTip.SetTip(zoomBox, "Zoom: the field of view (degrees)");

        // The StackPanel fills the single value cell of row 3 with both boxes side by side.
        fields.Children.Add(new StackPanel
        {
            [Grid.RowProperty] = 3,
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { rollBox, zoomBox },
        });

        // The problem line takes up no space unless HasProblem is true.
        var problem = new TextBlock
        {
            Classes = { "problem" },
            [!TextBlock.TextProperty] = new Binding("Problem"),
            [!Visual.IsVisibleProperty] = new Binding("HasProblem"),
        };

        // If the VRowLine resource is missing or isn't a brush, BorderBrush is null and no border
        // is drawn, even with thickness 1.
        return new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(6),
            Background = new ImmutableSolidColorBrush(0xFF1F1F22),
            BorderBrush = this.FindResource("VRowLine") as IBrush,
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Spacing = 6,
                Children = { header, fields, problem },
            },
        };
    }
}
