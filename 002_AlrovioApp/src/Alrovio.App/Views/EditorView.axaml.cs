using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class EditorView : UserControl
{
    public EditorView()
    {
        InitializeComponent();

        // The view must be focusable to receive keys itself and to take focus back from the frame
        // box.
        Focusable = true;
        AddHandler(KeyDownEvent, OnKey);
        // Tunnel so the filter runs before a TextBox inserts the text; marking it handled there
        // keeps the text out.
        AddHandler(TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
        AddHandler(Button.ClickEvent, OnPickClick, RoutingStrategies.Bubble);
        AddHandler(LostFocusEvent, OnLostFocus, RoutingStrategies.Bubble);

        // The side panel gets a little more room as the window does, up to
        // 60% of it.
        var panel = Body.ColumnDefinitions[2];
        panel.MinWidth = 380;
        Body.ColumnDefinitions[0].MinWidth = 360;
        // The Max keeps the cap from falling below the 380 minimum; a 1000px body allows up to
        // 600.
        Body.SizeChanged += (_, e) => panel.MaxWidth = System.Math.Max(380, e.NewSize.Width * 0.6);

        // Below 640px the timeline hint goes.
        LeftSide.SizeChanged += (_, e) => TimelineHint.IsVisible = e.NewSize.Width >= 640;

        // The panel width is kept per user: restore it, remember drags, and a
        // double-click on the splitter resets it.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is EditorViewModel vm) panel.Width = new GridLength(vm.Main.PanelWidth);
        };
        Splitter.DragCompleted += (_, _) =>
        {
            if (DataContext is EditorViewModel vm) vm.Main.PanelWidth = panel.ActualWidth;
        };
        Splitter.DoubleTapped += (_, _) =>
        {
            panel.Width = new GridLength(410);
            if (DataContext is EditorViewModel vm) vm.Main.PanelWidth = 410;
        };

        // Refit the play bar when it or its sides change size; the side
        // changes are posted so the refit runs after layout.
        PlayBar.SizeChanged += (_, e) => FitPlayBar(e.NewSize.Width);
        // These fire during layout, so the refit is posted to measure after that pass settles.
        FrameRow.SizeChanged += (_, _) => Dispatcher.UIThread.Post(() => FitPlayBar(PlayBar.Bounds.Width));
        ToggleSide.SizeChanged += (_, _) => Dispatcher.UIThread.Post(() => FitPlayBar(PlayBar.Bounds.Width));

        SpeedButton.Click += OnSpeedClick;
        FrameBox.KeyDown += OnFrameBoxKey;
        FrameBox.LostFocus += (_, _) => (DataContext as EditorViewModel)?.CancelFrameBox();
        // Tunnel so these run before the TextBox's own pointer handling, which would otherwise
        // place the caret and start a selection.
        FrameBox.AddHandler(PointerPressedEvent, OnFramePressed, RoutingStrategies.Tunnel);
        FrameBox.AddHandler(PointerMovedEvent, OnFrameMoved, RoutingStrategies.Tunnel);
        FrameBox.AddHandler(PointerReleasedEvent, OnFrameReleased, RoutingStrategies.Tunnel);

        SoundNarrow.AddHandler(PointerPressedEvent, (_, e) =>
        {
            var mouse = e.GetCurrentPoint(SoundNarrow);
            // A right press on the narrow sound toggle flips sound; marking it handled stops the
            // button from seeing it.
            if (mouse.Properties.IsRightButtonPressed && DataContext is EditorViewModel vm)
            {
                vm.SoundOn = !vm.SoundOn;
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);

        // Angle-row captions scrub from anywhere under this view.
        AddHandler(PointerPressedEvent, OnScrubPressed, RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, OnScrubMoved, RoutingStrategies.Tunnel);
        AddHandler(PointerReleasedEvent, OnScrubReleased, RoutingStrategies.Tunnel);
    }

    private void FitPlayBar(double width)
    {
        // Try each step from widest to most compact; the last one always sticks.
        for (int step = 0; step <= 3; step++)
        {
            SetBarStep(step);
            // Measured after SetBarStep so the widths reflect what that step hides.
            if (step == 3 || BarNeeds(step) <= width) return;
        }
    }

    // 0 shows everything; 1 swaps the sound toggle for its narrow form and
    // hides the time and first/last buttons; 2 goes compact and drops the
    // frame caption, divider and speed chevron; 3 also drops speed and loop.
    private void SetBarStep(int step)
    {
        TimeLabel.IsVisible = SoundWide.IsVisible = step == 0;
        LastButton.IsVisible = FirstButton.IsVisible = step == 0;
        SoundNarrow.IsVisible = step >= 1;
        FrameCaption.IsVisible = ToggleDivider.IsVisible = SpeedChevron.IsVisible = step <= 1;
        SpeedButton.IsVisible = LoopButton.IsVisible = step <= 2;
        if (DataContext is EditorViewModel vm) vm.SmallestBar = step == 3;

        FrameSide.MaxWidth = step >= 2 ? 112 : double.PositiveInfinity;
        PlayBar.Classes.Set("compact", step >= 2);
        PlayBar.ColumnDefinitions[0].Width = step >= 2 ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        PlayBar.ColumnDefinitions[1].Width = step >= 2 ? GridLength.Star : GridLength.Auto;
        PlayBar.ColumnDefinitions[2].Width = step >= 2 ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
    }

    private double BarNeeds(int step)
    {
        double frame = System.Math.Min(Width(FrameRow), FrameSide.MaxWidth);
        double transport = Width(Transport);
        double toggles = Width(ToggleSide);
        // In steps 0 and 1 the two side columns are equal stars, so each gets the wider side's
        // width to keep the transport centred. Frame 150, toggles 90 and transport 200 need 2 *
        // 150 + 200 + 4 = 504. From step 2 the sides are Auto, so the widths simply add.
        return (step <= 1
            ? 2 * System.Math.Max(frame, toggles) + transport
            : frame + transport + toggles)
            + 4;
    }

    // Measured on its own, unbounded; its parent is then asked to measure it again in the bar, or a
    // later change (a longer frame total) is measured but never laid out, and the bar clips it.
    private static double Width(Control c)
    {
        // Measuring against infinity gives the natural width whatever the current columns allow.
        double width = Avalonia.Layout.LayoutHelper.MeasureChild(c, Avalonia.Size.Infinity, default).Width;
        (c.Parent as Control)?.InvalidateMeasure();
        return width;
    }

    // Speed picker: fastest on top, the current one checked.
    private void OnSpeedClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not EditorViewModel vm) return;
        var flyout = new Avalonia.Controls.MenuFlyout { Placement = PlacementMode.TopEdgeAlignedLeft };
        foreach (var speed in vm.Speeds.OrderByDescending(s => s.Factor))
        {
            var pick = speed;
            flyout.Items.Add(new MenuItem
            {
                Header = EditorViewModel.SpeedLabel(speed.Factor)
                    + (speed.Factor == 1 ? "   as the game" : ""),
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = speed == vm.PlaySpeed,
                FontFamily = (FontFamily)this.FindResource("VMono")!,
                Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => vm.PlaySpeed = pick),
            });
        }
        flyout.ShowAt(SpeedButton);
    }

    // The frame box doubles as a drag handle: drag sideways to scrub,
    // click to edit.
    private Point? _scrubFrom;
    private double _scrubStart;
    private bool _scrubbing;

    // Scrub state for the angle-row captions.
    private Alrovio.App.ViewModels.AngleRow? _scrubRow;
    private double _scrubRowFrom, _scrubRowX;

    // Dragging a .scrub caption of an angle row scrubs its value; the row
    // owns the step. Only a left press starts it.
    private void OnScrubPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is not TextBlock caption) return;
        var row = caption.DataContext as AngleRow;
        if (row is null || !caption.Classes.Contains("scrub")) return;
        if (!e.GetCurrentPoint(caption).Properties.IsLeftButtonPressed) return;
        _scrubRow = row;
        _scrubRowFrom = row.Value;
        _scrubRowX = e.GetPosition(this).X;
        // Capture keeps moves and the release coming through this view's tunnel handlers after the
        // pointer leaves the caption.
        e.Pointer.Capture(caption);
        e.Handled = true;
    }

    private void OnScrubMoved(object? sender, PointerEventArgs e)
    {
        if (_scrubRow is null) return;
        // Always offset from the press point and start value, not from the last move, so small
        // steps don't pile up.
        _scrubRow.ScrubTo(_scrubRowFrom, e.GetPosition(this).X - _scrubRowX);
        e.Handled = true;
    }

    private void OnScrubReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_scrubRow is null) return;
        _scrubRow = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    private void OnFramePressed(object? sender, PointerPressedEventArgs e)
    {
        // Once the box has focus, presses go to it as normal text editing.
        if (FrameBox.IsFocused) return;
        if (DataContext is not EditorViewModel vm) return;
        if (!e.GetCurrentPoint(FrameBox).Properties.IsLeftButtonPressed) return;
        _scrubFrom = e.GetPosition(this);
        _scrubStart = vm.ScrubValue;
        _scrubbing = false;
        e.Pointer.Capture(FrameBox);
        e.Handled = true;
    }

    private void OnFrameMoved(object? sender, PointerEventArgs e)
    {
        if (_scrubFrom is not Point from || DataContext is not EditorViewModel vm) return;
        var dx = e.GetPosition(this).X - from.X;
        // Under 4px of travel it is still treated as a click.
        if (!_scrubbing && System.Math.Abs(dx) < 4) return;     // a click, until it grows up
        _scrubbing = true;
        // Six pixels per unit: dragging 30px right adds 5 to the start value.
        vm.ScrubTo(_scrubStart + dx / 6);
        e.Handled = true;
    }

    private void OnFrameReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_scrubFrom.HasValue) return;
        _scrubFrom = null;
        e.Pointer.Capture(null);
        if (!_scrubbing)        // a click: the caption's click, the text box's edit
        {
            // Selecting all lets typing replace the whole frame number.
            FrameBox.Focus();
            FrameBox.SelectAll();
        }
        _scrubbing = false;
        e.Handled = true;
    }

    // Enter commits the typed frame, Escape cancels it; both hand focus back
    // to the view and eat the key.
    private void OnFrameBoxKey(object? sender, KeyEventArgs e)
    {
        if (DataContext is not EditorViewModel vm) return;
        if (e.Key != Key.Enter && e.Key != Key.Escape) return;
        if (e.Key == Key.Enter) vm.CommitFrameBox();
        else vm.CancelFrameBox();
        // Moving focus to the view also raises the frame box's LostFocus.
        Focus();
        e.Handled = true;
    }

    private static void OnTextInput(object? sender, TextInputEventArgs e)
    {
        // Empty input is left alone.
        if (e.Source is not TextBox box || e.Text is not { Length: > 0 } text) return;
        // A minus is accepted in int boxes only for rows that allow negatives. Only characters are
        // checked here, not their order or count.
        bool ok = box.Classes.Contains("int")                   // ints stay ints
            ? text.All(c => char.IsAsciiDigit(c)
                || (c == '-' && box.DataContext is NumberRow { AllowsNegative: true }))
            : box.Classes.Contains("decimal")
            ? text.All(c => char.IsAsciiDigit(c) || c == '-' || c == '.')
            : box.Classes.Contains("decimals")                  // "1.58 6.28 -3.14"
            ? text.All(c => char.IsAsciiDigit(c) || c is '-' or '.' or ' ' or ',')
            : true;
        if (!ok) e.Handled = true;
    }

    private static void OnPickClick(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not Button { Classes: { } classes } button
            || !classes.Contains("pick")
            || button.DataContext is not IFramePick row) return;
        // A pick button without a string Tag asks for the "frame" choices.
        string which = button.Tag as string ?? "frame";
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var item in row.FrameChoices(which))
        {
            if (item.IsHeader)
                flyout.Items.Add(new MenuItem
                {
                    Header = item.Text,
                    IsEnabled = false,
                    FontSize = 10.5,
                    FontWeight = FontWeight.SemiBold,
                });
            else
            {
                // Non-header items are expected to carry a value.
                var value = item.Value!;
                flyout.Items.Add(new MenuItem
                {
                    Header = item.Text,
                    Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => row.PickFrame(which, value)),
                });
            }
        }
        // With no choices no flyout opens, but the click is still consumed.
        if (flyout.Items.Count > 0) flyout.ShowAt(button);
        e.Handled = true;
    }

    // Leaving a text box without Enter/Escape reverts its edit. Other focus
    // changes bubble here too, so only TextBox sources count.
    private static void OnLostFocus(object? sender, RoutedEventArgs e)
    {
        // Only TextBox sources count, because other focus changes bubble here too.
        if (e.Source is TextBox { DataContext: IRevertible row }) row.Revert();
    }
}
