/*
 * Draws a fixed-height strip of two lanes, scene and line, against one ruler whose full width is
 * the Scene length in seconds. Every styled property is registered to trigger a redraw, and Render
 * reads them all in one pass. It draws the gutter labels, the scene bar, the line bar and its cut
 * mark, the cue mark and the current-time marker, in that order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Alrovio.App.Views;

/// <summary>
/// Two lanes drawn against one time ruler: where the animation's scene sits,
/// and where the moment's line lands inside it — with the cut marked when the
/// line runs past the scene's end.
/// </summary>
public sealed class LineStrip : Control
{
    /// <summary>
    /// Length of the scene in seconds and the ruler's full span; zero or a negative value makes
    /// Render draw nothing at all.
    /// </summary>
    public static readonly StyledProperty<double> SceneProperty =
        AvaloniaProperty.Register<LineStrip, double>(nameof(Scene));
    /// <summary>
    /// Start of the line on the ruler; the default of -1 means no cue, which hides the cue mark and
    /// leaves only faint line text.
    /// </summary>
    public static readonly StyledProperty<double> CueProperty =
        AvaloniaProperty.Register<LineStrip, double>(nameof(Cue), -1);
    /// <summary>
    /// Length of the line; it must be positive, together with a cue of zero or more, for the line
    /// bar to be drawn.
    /// </summary>
    public static readonly StyledProperty<double> LineProperty =
        AvaloniaProperty.Register<LineStrip, double>(nameof(Line));
    /// <summary>
    /// Current time on the ruler; only positive values draw the marker.
    /// </summary>
    public static readonly StyledProperty<double> NowProperty =
        AvaloniaProperty.Register<LineStrip, double>(nameof(Now));
    public static readonly StyledProperty<string> SceneTextProperty =
        AvaloniaProperty.Register<LineStrip, string>(nameof(SceneText), "");
    public static readonly StyledProperty<string> LineTextProperty =
        AvaloniaProperty.Register<LineStrip, string>(nameof(LineText), "");

    /// <summary>
    /// Any change to a listed property redraws the strip, so a property added later but left out of
    /// this list would not repaint when set.
    /// </summary>
    static LineStrip() => AffectsRender<LineStrip>(
        SceneProperty, CueProperty, LineProperty, NowProperty, SceneTextProperty, LineTextProperty);

    public double Scene { get => GetValue(SceneProperty); set => SetValue(SceneProperty, value); }
    public double Cue { get => GetValue(CueProperty); set => SetValue(CueProperty, value); }
    public double Line { get => GetValue(LineProperty); set => SetValue(LineProperty, value); }
    public double Now { get => GetValue(NowProperty); set => SetValue(NowProperty, value); }
    public string SceneText { get => GetValue(SceneTextProperty); set => SetValue(SceneTextProperty, value); }
    public string LineText { get => GetValue(LineTextProperty); set => SetValue(LineTextProperty, value); }

    private static readonly IBrush SceneBar = new SolidColorBrush(Color.Parse("#2e3d52"));
    private static readonly IBrush LineBar = new SolidColorBrush(Color.Parse("#4c8dff"));
    private static readonly IBrush Cut = new SolidColorBrush(Color.Parse("#ff7a7a"));
    private static readonly IBrush CueMark = new SolidColorBrush(Color.Parse("#f0c060"));
    private static readonly IBrush Label = new SolidColorBrush(Color.Parse("#c9c9ce"));
    private static readonly IBrush Faint = new SolidColorBrush(Color.Parse("#8c8c94"));
    private static readonly IPen NowPen = new Pen(new SolidColorBrush(Color.Parse("#e8e8ec")), 1.5);

    public override void Render(DrawingContext ctx)
    {
        double width = Bounds.Width;
        const double lx = 84;                         // label gutter
        // The span stays at least 1, so a strip narrower than the 84-pixel gutter plus the 4-pixel
        // right margin still maps times to a positive width.
        double x0 = lx, span = Math.Max(1, width - lx - 4);

        // One shared ruler for both lanes; times past the scene's end clamp to it.
        double scale(double s) => x0 + Math.Clamp(s / Scene, 0, 1) * span;
        // This check comes before any drawing, and scale divides by Scene, so scale is only ever
        // called once Scene is known to be positive.
        if (Scene <= 0) return;

        // The local Text function below captures this font, so it has to exist before the first
        // Text call.
        var font = new Typeface("Inter");
        Text(ctx, "Animation", 0, 2, Label, 12);
        ctx.FillRectangle(SceneBar, new Rect(x0, 1, span, 18), 3);
        Text(ctx, SceneText, x0 + 6, 3, new SolidColorBrush(Color.Parse("#cfe2ff")));

        Text(ctx, "Line", 0, 28, Label, 12);
        if (Cue >= 0 && Line > 0)
        {
            double x = scale(Cue), r = scale(Cue + Line);
            // The bar is at least 2 pixels wide, so a very short line still shows.
            ctx.FillRectangle(LineBar, new Rect(x, 27, Math.Max(2, r - x), 18), 3);
            Text(ctx, LineText, x + 6, 29, Brushes.White);
            // The line runs past the scene's end: mark the cut.
            if (Cue + Line > Scene) ctx.FillRectangle(Cut, new Rect(x0 + span - 1, 23, 2, 26), 0);
        }
        else Text(ctx, LineText, x0 + 4, 29, Faint);

        // The cue mark is drawn even when Line is zero, and it sits over the scene lane.
        if (Cue >= 0) ctx.FillRectangle(CueMark, new Rect(scale(Cue) - 1, -1, 2, 22), 0);
        // The time marker crosses both lanes and clamps to the ruler's ends like every other time.
        if (Now > 0) ctx.DrawLine(NowPen, new Point(scale(Now), 0), new Point(scale(Now), 48));

        void Text(DrawingContext c, string t, double x, double y, IBrush b, double size = 11.5)
            => c.DrawText(new FormattedText(t, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, font, size, b), new Point(x, y));
    }

    /// <summary>
    /// The strip asks for a height of 50 and no width of its own, leaving the width to the parent's
    /// layout.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(0, 50);
}
