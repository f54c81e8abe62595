/*
 * Builds theme thumbnail tiles in code and a waveform scrubber control. The view's wrap-panel
 * items panel and data template produce one button per item, with every visible part bound by name
 * to that item's DataContext. The waveform folds the Peaks array into fixed-width bars and colours
 * those left of the Progress fraction as played. Pointer presses and drags become fractions from 0
 * to 1 passed to the Seek command.
 */
#pragma warning disable CS0618
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Alrovio.App.Views;

/// <summary>Grid of theme thumbnail tiles.</summary>
public partial class VideoThemeView : UserControl
{
    /// <summary>Items panel: tiles wrap across the available width.</summary>
    internal static readonly FuncTemplate<Panel?> TilesPanel = new(() => new WrapPanel());

    /// <summary>One tile per theme: preview, name, detail line and an "in use" marker.</summary>
    internal static readonly FuncDataTemplate<object> TileTemplate = new((_, _) => BuildTile());

    /// <summary>
    /// Each call builds a new tile tree. The template ignores its parameters, so the bindings
    /// resolve against whatever DataContext the tile receives.
    /// </summary>
    private static Control BuildTile()
    {
        var tile = new Button();
        tile.Classes.Add("tile");
        // Adds or removes the "picked" style class as IsPicked changes, so styles can mark the
        // chosen tile.
        tile.BindClass("picked", new Binding("IsPicked"), null!);
        tile.Bind(Button.CommandProperty, new Binding("PickCommand"));

        var stack = new StackPanel { Spacing = 4 };
        tile.Content = stack;

        // The fixed height keeps rows even, and ClipToBounds trims the thumbnail to the rounded
        // corners.
        var preview = new Border
        {
            Height = 98,
            Background = new SolidColorBrush(Color.Parse("#141416")),
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
        };
        // A plain Panel overlaps its children, so the play glyph is drawn centred on top of the
        // thumbnail.
        var overlay = new Panel();
        preview.Child = overlay;

        var image = new Image
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(4),
        };
        image.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        overlay.Children.Add(image);

        overlay.Children.Add(new TextBlock
        {
            Text = "▶",
            FontSize = 20,
            Foreground = new SolidColorBrush(Color.Parse("#E6FFFFFF")),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        stack.Children.Add(preview);

        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        stack.Children.Add(title);

        var detail = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        detail.Classes.Add("muted");
        stack.Children.Add(detail);

        var inUse = new TextBlock
        {
            Text = "in use",
            FontSize = 12,
        };
        inUse.Classes.Add("good");
        // The marker shows only while the bound InUse value is true.
        inUse.Bind(Visual.IsVisibleProperty, new Binding("InUse"));
        stack.Children.Add(inUse);

        return tile;
    }
}

/// <summary>Minimal playhead-scrubber: renders peaks, seeks on pointer.</summary>
public sealed class Waveform : Control
{
    public static readonly StyledProperty<float[]?> PeaksProperty =
        AvaloniaProperty.Register<Waveform, float[]?>(nameof(Peaks));

    public static readonly StyledProperty<double> ProgressProperty =
        AvaloniaProperty.Register<Waveform, double>(nameof(Progress));

    public static readonly StyledProperty<ICommand?> SeekProperty =
        AvaloniaProperty.Register<Waveform, ICommand?>(nameof(Seek));

    // Unplayed #55555c, played #4c8dff (accent), ~3px bars.
    private static readonly IBrush Played = new SolidColorBrush(Color.Parse("#4c8dff"));
    private static readonly IBrush Rest = new SolidColorBrush(Color.Parse("#55555c"));
    private static readonly IBrush Empty = new SolidColorBrush(Color.Parse("#2a2a2e"));
    private static readonly IPen Head = new Pen(new SolidColorBrush(Color.Parse("#e8e8ec")), 1.5);

    /// <summary>
    /// Set on press and cleared on release, so pointer moves seek only while a press is held.
    /// </summary>
    private bool _dragging;

    static Waveform()
    {
        // Changes to Peaks or Progress trigger a redraw. Seek is left out because it does not
        // affect drawing.
        AffectsRender<Waveform>(PeaksProperty, ProgressProperty);
    }

    public float[]? Peaks { get => GetValue(PeaksProperty); set => SetValue(PeaksProperty, value); }
    public double Progress { get => GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    public ICommand? Seek { get => GetValue(SeekProperty); set => SetValue(SeekProperty, value); }

    public Waveform()
    {
        Cursor = new Cursor(StandardCursorType.Hand);
        ClipToBounds = true;
    }

    public override void Render(DrawingContext ctx)
    {
        // Filling the whole bounds with a transparent brush lets presses register anywhere in the
        // control, not just on the bars.
        ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        var w = Bounds.Width;
        var h = Bounds.Height;
        var mid = h / 2;
        var pk = Peaks;
        if (pk == null || pk.Length == 0)
        {
            ctx.FillRectangle(Empty, new Rect(0, mid - 1, w, 2));
            return;
        }

        // Each bar slot is 3px wide, so a width of 300 gives 100 bars. Widths under 3 still give
        // one bar.
        var bars = Math.Max(1, (int)(w / 3)); // 2px bar + 1px gap
        var played = Math.Clamp(Progress, 0, 1) * w;
        for (var i = 0; i < bars; i++)
        {
            // Peak maxes when several source points fold into one bar.
            var from = i * pk.Length / bars;
            // With 250 peaks and 100 bars, bar 0 takes indices 0 to 1. With 50 peaks and 100 bars,
            // bars 0 and 1 both read index 0 because until is forced at least one past from.
            var until = Math.Max(from + 1, (i + 1) * pk.Length / bars);
            var m = 0f;
            for (var j = from; j < until && j < pk.Length; j++) m = Math.Max(m, pk[j]);
            var x = i * 3.0;
            // A peak of 1 reaches 2px from the top and bottom edges. Zero peaks still draw a
            // 2px-tall sliver.
            var barH = Math.Max(1, m * (h / 2 - 2));
            // A bar counts as played when its centre x+1 is at or before the playhead: with played
            // at 100.5, the bar at x=99 is played.
            ctx.FillRectangle(x + 1 <= played ? Played : Rest, new Rect(x, mid - barH, 2, barH * 2));
        }
        // The playhead line is skipped at zero progress. Progress above 1 draws it at the right
        // edge because played is clamped.
        if (Progress > 0)
        {
            ctx.DrawLine(Head, new Point(played, 2), new Point(played, h - 2));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        _dragging = true;
        // Capture keeps move and release events coming when the drag leaves the control. SeekTo
        // clamps such positions to 0 or 1.
        e.Pointer.Capture(this);
        SeekTo(e.GetPosition(this).X);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging) SeekTo(e.GetPosition(this).X);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragging = false;
        e.Pointer.Capture(null);
    }

    private void SeekTo(double x)
    {
        // x=150 on a 300px width gives 0.5, and x=-20 gives 0. A zero width always yields 0.
        var frac = Bounds.Width > 0 ? Math.Clamp(x / Bounds.Width, 0, 1) : 0;
        // Nothing happens when Seek is null or refuses the fraction.
        if (Seek?.CanExecute(frac) ?? false) Seek.Execute(frac);
    }
}
