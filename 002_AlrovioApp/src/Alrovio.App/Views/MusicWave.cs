using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Alrovio.App.Services;

namespace Alrovio.App.Views;

/// <summary>
/// Shared wave display for the music editors: draws the waveform, the loop region and the
/// boundary markers, and answers presses/drags on them. The owner keeps every value; this
/// control only displays and fires high-level events. Editable adds the ruler, the draggable
/// FROM/TO handles and click-to-seek. Nothing is drawn until the wave length is known.
/// </summary>
public sealed class MusicWave : Control
{
    public static readonly StyledProperty<byte[]?> PeaksProperty =
        AvaloniaProperty.Register<MusicWave, byte[]?>(nameof(Peaks));

    public static readonly StyledProperty<short[]?> PcmProperty =
        AvaloniaProperty.Register<MusicWave, short[]?>(nameof(Pcm));

    public static readonly StyledProperty<double> TotalProperty =
        AvaloniaProperty.Register<MusicWave, double>(nameof(Total));

    public static readonly StyledProperty<double> LoopFromProperty =
        AvaloniaProperty.Register<MusicWave, double>(nameof(LoopFrom));

    public static readonly StyledProperty<double> LoopToProperty =
        AvaloniaProperty.Register<MusicWave, double>(nameof(LoopTo), -1);

    public static readonly StyledProperty<double> ViewFromProperty =
        AvaloniaProperty.Register<MusicWave, double>(nameof(ViewFrom));

    public static readonly StyledProperty<double> ViewToProperty =
        AvaloniaProperty.Register<MusicWave, double>(nameof(ViewTo), -1);

    public static readonly StyledProperty<double> PositionProperty =
        AvaloniaProperty.Register<MusicWave, double>(nameof(Position), -1);

    public static readonly StyledProperty<bool> EditableProperty =
        AvaloniaProperty.Register<MusicWave, bool>(nameof(Editable));

    public static readonly StyledProperty<double> BarWidthProperty =
        AvaloniaProperty.Register<MusicWave, double>(nameof(BarWidth), 3);

    static readonly Color StartColour = Color.Parse("#4ec98a"), LoopColour = Color.Parse("#4f9cff"),
        EndColour = Color.Parse("#e0a83c");
    static readonly IBrush Start = new SolidColorBrush(StartColour), Loop = new SolidColorBrush(LoopColour),
        End = new SolidColorBrush(EndColour);
    static readonly IBrush StartTint = new SolidColorBrush(StartColour, 0.10),
        LoopTint = new SolidColorBrush(LoopColour, 0.10),
        EndTint = new SolidColorBrush(EndColour, 0.10);
    static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#9a9aa2")), White = Brushes.White;
    static readonly IBrush PlayBrush = new SolidColorBrush(Color.Parse("#ff5a5a"));
    static readonly IPen HandlePen = new Pen(Brushes.White, 2, lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Miter, miterLimit: 10);
    static readonly IPen PlayPen = new Pen(PlayBrush, 2, lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Miter, miterLimit: 10);
    const double Top = 10, RulerHeight = 20;

    /// <summary>rendered time of the loop end — a fully-defaulted control reads as one whole-file
    /// loop, so the initial (loop-all) state is its default and a fresh binding never needs seeding.</summary>
    double TheTo => LoopTo < 0 ? Total : LoopTo;

    /// <summary>peak levels (0..255) spread evenly over the whole file.</summary>
    public byte[]? Peaks { get => GetValue(PeaksProperty); set => SetValue(PeaksProperty, value); }
    /// <summary>decoded 16-bit two-channel PCM @48 kHz; the first channel is read while zoomed in past 30%.</summary>
    public short[]? Pcm { get => GetValue(PcmProperty); set => SetValue(PcmProperty, value); }
    /// <summary>authored duration in seconds.</summary>
    public double Total { get => GetValue(TotalProperty); set => SetValue(TotalProperty, value); }
    /// <summary>loop-start marker in seconds — the presentation seed is 0 (loop whole file).</summary>
    public double LoopFrom { get => GetValue(LoopFromProperty); set => SetValue(LoopFromProperty, value); }
    /// <summary>loop-end marker in seconds — <c>-1</c> (the initial state) tracks the file end: a
    /// fresh control reads as a single whole-file loop without the host seeding it.</summary>
    public double LoopTo { get => GetValue(LoopToProperty); set => SetValue(LoopToProperty, value); }
    /// <summary>visible window start in seconds (negative values count as 0).</summary>
    public double ViewFrom { get => GetValue(ViewFromProperty); set => SetValue(ViewFromProperty, value); }
    /// <summary>visible window end (<c>-1</c> = file end).</summary>
    public double ViewTo { get => GetValue(ViewToProperty); set => SetValue(ViewToProperty, value); }
    /// <summary>playhead position in seconds; drawn only when inside the view (<c>-1</c> = none).</summary>
    public double Position { get => GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
    /// <summary>the editable variant (loop/MML editors): ruler, draggable FROM/TO handles, click-to-seek.</summary>
    public bool Editable { get => GetValue(EditableProperty); set => SetValue(EditableProperty, value); }
    /// <summary>width of each bar in pixels; bars are one pixel apart.</summary>
    public double BarWidth { get => GetValue(BarWidthProperty); set => SetValue(BarWidthProperty, value); }

    /// <summary>press-drag on an editable control: which boundary ('f' from, 't' to) and where — the
    /// owner sets the value.</summary>
    public event Action<char, double>? MarkMoved;
    /// <summary>drags bracket edits into one undo batch; the owner opens the batch on start and closes it on end.</summary>
    public event Action? DragStarted, DragEnded;
    /// <summary>click on an editable control seeks here (seconds).</summary>
    public event Action<double>? Seeked;
    /// <summary>a playhead-grab brackets the same way — one undo step for the whole seek.</summary>
    public event Action? ScrubStarted, ScrubEnded;
    /// <summary>horizontal scroll over an editable control (seconds the owner scrolls its view).</summary>
    public event Action<double>? Panned;

    static MusicWave()
    {
        AffectsRender<MusicWave>(PeaksProperty, PcmProperty, TotalProperty, LoopFromProperty, LoopToProperty,
            ViewFromProperty, ViewToProperty, PositionProperty, EditableProperty, BarWidthProperty);
    }

    double T0 => Math.Max(ViewFrom, 0);
    double T1 => ViewTo < 0 ? Total : ViewTo;

    /// <summary>Wave top when editable (room for the handles), else 0.</summary>
    double WaveTop => Editable ? Top : 0;
    /// <summary>
    /// The 30 px reserves the 10 px above the wave for handles and the 20 px ruler below it.
    /// </summary>
    double WaveHeight => Bounds.Height - (Editable ? 30 : 0);
    /// <summary>
    /// An empty view maps every time to 0 rather than dividing by zero.
    /// </summary>
    double X(double t) => T1 > T0 ? (t - T0) / (T1 - T0) * Bounds.Width : 0;
    /// <summary>
    /// The width floor of 1 avoids dividing by zero, and the result is clamped to 0..Total.
    /// </summary>
    double TimeAt(double x) => Math.Clamp(T0 + x / Math.Max(Bounds.Width, 1) * (T1 - T0), 0, Total);

    static FormattedText Text(string text, double size, IBrush brush, FontWeight weight = FontWeight.Normal) =>
        new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Inter", weight: weight), size, brush);

    /// <summary>at most this many PCM samples are read per bar.</summary>
    const int PeakStride = 256;

    /// <summary>level (0..1) of the span `a..b` seconds: sampled from the PCM while zoomed in,
    /// else the maximum of the peaks it covers.</summary>
    double Level(double a, double b)
    {
        var pcm = Pcm;
        // PCM is read only while the view spans under 30% of the file; wider views use the
        // precomputed peaks.
        if (pcm != null && (T1 - T0) < Total * 0.3)
        {
            // Indices count frames (48000 per second) and are clamped to the frame count, so times
            // past the decoded audio read nothing.
            var i0 = Math.Clamp((long)(a * 48000), 0, pcm.Length / 2);
            var i1 = Math.Clamp((long)(b * 48000), i0, pcm.Length / 2);
            var m = 0;
            // At most about PeakStride samples are read per bar: a 0.1 s bar spans 4800 frames,
            // giving stride 18 and about 267 reads.
            var stride = Math.Max(1, (i1 - i0) / PeakStride);
            // Samples are interleaved in pairs, so i * 2 is the first channel of frame i.
            for (var i = i0; i < i1; i += stride) m = Math.Max(m, Math.Abs((int)pcm[i * 2]));
            return m / 32768.0;
        }
        var peaks = Peaks;
        if (peaks == null || peaks.Length == 0 || Total <= 0) return 0;
        var j0 = Math.Clamp((int)(a / Total * peaks.Length), 0, peaks.Length - 1);
        // At least one peak is always read, even for a bar narrower than one peak: with 1000 peaks
        // over 100 s, a bar at 0.02..0.03 s gives j0 = 0, j1 = 1.
        var j1 = Math.Clamp((int)Math.Ceiling(b / Total * peaks.Length), j0 + 1, peaks.Length);
        var v = 0;
        for (var j = j0; j < j1; j++) v = Math.Max(v, peaks[j]);
        return v / 255.0;
    }

    public override void Render(DrawingContext g)
    {
        var w = Bounds.Width;
        // Nothing is drawn until the duration is known and the view is non-empty.
        if (w <= 0 || Total <= 0 || T1 <= T0) return;
        var top = WaveTop;
        var h = WaveHeight;
        var a = LoopFrom;
        var b = TheTo;

        void Region(double t0, double t1, IBrush brush)
        {
            var x0 = X(Math.Max(t0, T0));
            var x1 = X(Math.Min(t1, T1));
            if (x1 > x0) g.FillRectangle(brush, new Rect(x0, top, x1 - x0, h));
        }
        void Boundary(double t, string label, bool hasLabel)
        {
            if (t < T0 || t > T1) return;
            // Clamped to w - 1 so a handle at the view's right edge stays visible.
            var x = Math.Min(X(t), w - 1);
            g.DrawLine(HandlePen, new Point(x, top - 4), new Point(x, top + h));
            g.DrawEllipse(White, null, new Point(x, top - 2), 8, 8);
            if (!hasLabel) return;
            var ft = Text(label, 11, White, FontWeight.Bold);
            // The label flips to the left of the line when it would run past the right edge.
            g.DrawText(ft, new Point(x + 5 + ft.Width > w ? x - 5 - ft.Width : x + 5, top + h - 16));
        }

        Region(0, a, StartTint);
        Region(a, b, LoopTint);
        Region(b, Total, EndTint);

        var bw = BarWidth + 1;
        // Bars sit BarWidth + 1 pixels apart; with the default 3, a 400 px control draws 100 bars
        // and any leftover width stays empty.
        var nbars = (int)(w / bw);
        for (var i = 0; i < nbars; i++)
        {
            var t0 = TimeAt(i * bw);
            var t1 = TimeAt((i + 1) * bw);
            var mid = (t0 + t1) / 2;
            var v = Level(t0, t1);
            // A 4% floor keeps silent stretches visible as a thin sliver.
            var bh = Math.Max(0.04, v);
            // Each bar takes a single colour from its midpoint, so a bar straddling a boundary is
            // not split.
            g.FillRectangle(mid < a ? Start : mid >= b ? End : Loop,
                new Rect(i * bw, top + h * (1 - bh) / 2, BarWidth, h * bh));
        }

        // -1 means no playhead.
        if (Position >= 0 && Position >= T0 && Position <= T1)
        {
            g.DrawLine(PlayPen, new Point(X(Position), top), new Point(X(Position), top + h));
            if (Editable) g.DrawEllipse(PlayBrush, null, new Point(X(Position), top + h), 6, 6);
        }
        if (!Editable) return;

        Boundary(a, "LOOP FROM", true);
        // The TO label is skipped at the file end and when within 90 px of FROM, since both labels
        // sit at the same height.
        Boundary(b, "LOOP TO", b < Total && X(b) - X(a) >= 90);
        if (_bubbleAt >= 0)
        {
            var bt = Text(MusicMarks.Exact(_bubbleAt), 12, White);
            var bx = Math.Min(X(_bubbleAt) + 12, w - bt.Width - 12);
            g.FillRectangle(Brushes.Black, new Rect(bx - 6, top + 4, bt.Width + 12, bt.Height + 6), 4);
            g.DrawText(bt, new Point(bx, top + 7));
        }
        var span = T1 - T0;
        var step = span > 120 ? 60.0 : span > 60 ? 30.0 : span > 25 ? 10.0 : span > 10 ? 5.0 : span > 4 ? 2.0 : span > 2 ? 1.0 : 0.5;
        // Ticks start at the first multiple of step at or after T0; the 1e-4 slack keeps a tick at
        // exactly T1 despite accumulated rounding.
        for (var t = Math.Ceiling(T0 / step) * step; t <= T1 + 1e-4; t += step)
        {
            var it = (int)Math.Floor(t);
            // Sub-second steps add tenths, so t = 62.5 reads "1:02.5".
            var lab = step < 1 ? $"{it / 60}:{it % 60:00}.{(int)((t - it) * 10)}" : $"{it / 60}:{it % 60:00}";
            var ft = Text(lab, 11, Muted);
            var tx = X(t) - ft.Width / 2;
            g.DrawText(ft, new Point(Math.Clamp(tx, 0, w - ft.Width), top + h + 4));
        }
    }

    /// <summary>
    /// -1 hides the time bubble.
    /// </summary>
    double _bubbleAt = -1;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var p = e.GetPosition(this);
        if (Editable)
        {
            var da = Math.Abs(p.X - X(LoopFrom));
            var db = Math.Abs(p.X - X(TheTo));
            // a handle only when the press lands within reach of one
            if (Math.Min(da, db) <= Top)
            {
                // When both handles are equally near, as when they coincide, a press at or left of
                // FROM takes FROM and one to the right takes TO, so stacked handles can still be
                // pulled apart either way.
                _drag = da <= db && (da != db || p.X <= X(LoopFrom)) ? 'f' : 't';
                _bubbleAt = _drag == 'f' ? LoopFrom : TheTo;   // the number follows the finger
                e.Pointer.Capture(this);
                DragStarted?.Invoke();
                InvalidateVisual();
                return;
            }
            _drag = 'p';     // elsewhere: seek (and drag across to scrub)
            _bubbleAt = TimeAt(p.X);
            e.Pointer.Capture(this);
            ScrubStarted?.Invoke();
        }
        // Every press off a handle reaches this, on non-editable controls too.
        Seeked?.Invoke(TimeAt(p.X));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var x = e.GetPosition(this).X;
        if (_drag != 0)
        {
            // The dragged time is clamped only to 0..Total; the owner decides whether to apply it,
            // since this control never writes the loop values.
            _bubbleAt = TimeAt(x);
            if (_drag == 'p') Seeked?.Invoke(_bubbleAt);
            else MarkMoved?.Invoke(_drag, _bubbleAt);
            InvalidateVisual();
            return;
        }
        if (Editable)
            Cursor = Math.Min(Math.Abs(x - X(LoopFrom)), Math.Abs(x - X(TheTo))) <= Top
                  || Math.Abs(x - X(Position)) <= 8
                ? new Cursor(StandardCursorType.SizeWestEast)
                : new Cursor(StandardCursorType.Hand);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Only a press that started a drag or scrub gets an end event, so each start is paired
        // with exactly one end.
        if (_drag == 0) return;
        var seek = _drag == 'p';
        // State is cleared before the end event fires, so its handler sees an idle control.
        _drag = '\0';
        _bubbleAt = -1;
        e.Pointer.Capture(null);
        if (seek) ScrubEnded?.Invoke(); else DragEnded?.Invoke();
        InvalidateVisual();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // One wheel step pans a tenth of the visible span; the sign is flipped so a negative delta
        // moves the view later.
        Panned?.Invoke(-e.Delta.Y * (T1 - T0) * 0.1);
    }

    /// <summary>
    /// '\0' when idle, 'f' or 't' while dragging a handle, 'p' while scrubbing.
    /// </summary>
    char _drag;
}
