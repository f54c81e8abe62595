/*
 * Builds the editor form for a single key in code: a two-column grid of labelled rows whose text
 * boxes, swatch button, colour part and error line all bind by reflection to the data context the
 * grid inherits. BuildKeyEditor lays out the rows and uses Cell for every text box. Each box
 * therefore gets the "cell" class, the mono font when the VMono resource resolves, and a binding
 * to the named property. Optional rows are shown or hidden by boolean properties on the bound
 * object, not by code here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Alrovio.App.ViewModels;
using Alrovio.Core;

namespace Alrovio.App.Views;

/// <summary>Editor for one arena element: click a swatch to open the colour picker, edit the hex code.</summary>
public partial class ArenaEditorView : UserControl
{
    public ArenaEditorView() => InitializeComponent();

    /// <summary>Editor for one key: time, optional second value, colour swatch with hex code, colour part,
    /// full and none values and the error line.</summary>
    private Control BuildKeyEditor()
    {
        // Labels sit in the fixed 64-wide first column and editors in the star column; the six
        // Auto rows are time, second value, colour, colour part, full/none and error, in that
        // order.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,*"),
            RowDefinitions    = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"),
            ColumnSpacing     = 6,
            RowSpacing        = 4,
        };

        var timeLabel = new TextBlock { Text = "time", VerticalAlignment = VerticalAlignment.Center };
        timeLabel.Classes.Add("hint");
        grid.Children.Add(timeLabel);

        var time = Cell("TimeText");
        Grid.SetColumn(time, 1);
        time.Width = 80;
        time.HorizontalAlignment = HorizontalAlignment.Left;
        grid.Children.Add(time);

        var secondLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(secondLabel, 1);
        secondLabel.Classes.Add("hint");
        // The label text comes from the bound object as well.
        secondLabel.Bind(TextBlock.TextProperty, new ReflectionBinding("SecondLabel"));
        secondLabel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasSecond"));
        grid.Children.Add(secondLabel);

        var second = Cell("SecondText");
        Grid.SetRow(second, 1);
        Grid.SetColumn(second, 1);
        // The box binds HasSecond on its own as well as the label, so the two hide together.
        second.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasSecond"));
        grid.Children.Add(second);

        var colourLabel = new TextBlock { Text = "colour", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(colourLabel, 2);
        colourLabel.Classes.Add("hint");
        grid.Children.Add(colourLabel);

        // The nested grid gives the swatch its natural width and lets the hex box fill the rest.
        var colour = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 6 };
        Grid.SetRow(colour, 2);
        Grid.SetColumn(colour, 1);

        var swatch = new Button();
        swatch.Classes.Add("swatch");
        // The "on" class is set while IsPicking is true, so styles can mark the swatch during
        // picking.
        swatch.BindClass("on", new ReflectionBinding("IsPicking"), null);
        swatch.Bind(Button.CommandProperty, new ReflectionBinding("PickColourCommand"));
        var chip = new Border
        {
            Width           = 26,
            Height          = 22,
            CornerRadius    = new CornerRadius(4),
            BorderBrush     = new ImmutableSolidColorBrush(0xFF55555Cu),
            BorderThickness = new Thickness(1),
        };
        // The chip's fill follows ColourBrush, not the hex text directly.
        chip.Bind(Border.BackgroundProperty, new ReflectionBinding("ColourBrush"));
        swatch.Content = chip;
        colour.Children.Add(swatch);

        var hex = Cell("ColourHex");
        Grid.SetColumn(hex, 1);
        colour.Children.Add(hex);
        grid.Children.Add(colour);

        var part = new ContentControl();
        Grid.SetRow(part, 3);
        Grid.SetColumnSpan(part, 2);
        part.Bind(ContentControl.ContentProperty, new ReflectionBinding("Colour"));
        // If ColourPart is missing or is not a data template, the "as" cast leaves the template
        // null.
        part.ContentTemplate = this.FindResource("ColourPart") as IDataTemplate;
        grid.Children.Add(part);

        // A single label covers both the full and none boxes, and HasFullNone hides it with the
        // row.
        var fullLabel = new TextBlock { Text = "full, none", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(fullLabel, 4);
        fullLabel.Classes.Add("hint");
        fullLabel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasFullNone"));
        grid.Children.Add(fullLabel);

        var fullNone = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetRow(fullNone, 4);
        Grid.SetColumn(fullNone, 1);
        fullNone.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasFullNone"));
        var full = Cell("FullText");
        full.Width = 80;
        fullNone.Children.Add(full);
        var none = Cell("NoneText");
        none.Width = 80;
        fullNone.Children.Add(none);
        grid.Children.Add(fullNone);

        // The error spans both columns and wraps, so long messages do not widen the label column.
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        Grid.SetRow(error, 5);
        Grid.SetColumnSpan(error, 2);
        error.Classes.Add("bad");
        error.Bind(TextBlock.TextProperty, new ReflectionBinding("Error"));
        // The error line appears only while HasError is true.
        error.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasError"));
        grid.Children.Add(error);

        return grid;
    }

    /// <summary>Monospaced text cell bound to the given property.</summary>
    private TextBox Cell(string path)
    {
        var box = new TextBox();
        box.Classes.Add("cell");
        box.Bind(TextBox.TextProperty, new ReflectionBinding(path));
        // When VMono is absent or not a FontFamily, the box keeps its default font.
        if (this.FindResource("VMono") is FontFamily mono)
            box.FontFamily = mono;
        return box;
    }
}
