/*
 * Sizes the hub's roster, stage and theme areas from their scroll viewers and writes the derived
 * widths, heights and column counts into the view model. A LayoutUpdated check re-runs roster and
 * stage layout when the window crosses the 900-pixel narrow mark. Double-taps in the pick lists,
 * file pickers for mods and the project picture, and earlier/later buttons forward to view-model
 * commands. Drag reordering shares the _slot and _card fields: a handle press sets one and
 * captures the pointer, the move handlers reorder while it is set, and release clears both.
 */
using System;
using System.Linq;
using Alrovio.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Alrovio.App.Views;

/// <summary>
/// The project hub: the roster, the stages and the themes of one project, laid out to fit the
/// window, with drag handles to reorder new slots, new stage places and attire cards.
/// </summary>
public partial class ProjectsView : UserControl
{
    /// <summary>
    /// Row being dragged, set on a slot-handle press; both the new-slot and new-place move handlers
    /// read it, and release clears it.
    /// </summary>
    private SlotListRow? _slot;
    /// <summary>
    /// Attire card being dragged, set on a card-handle press and cleared on release.
    /// </summary>
    private AttireCardRow? _card;
    /// <summary>
    /// Narrow state seen on the last layout pass; it starts false, matching the wide answer given
    /// before a window has a width.
    /// </summary>
    private bool _wasNarrow;

    /// <summary>
    /// PageSides is taken off every viewport width, Gap separates the grid column from the panel,
    /// and PanelSides is taken off the panel before it is split into cards or a stage view.
    /// </summary>
    private const double PageSides = 52;
    private const double Gap = 26;
    private const double PanelSides = 44;

    public ProjectsView()
    {
        InitializeComponent();
        RosterScroll.SizeChanged += (_, _) => LayOutRoster();
        StageScroll.SizeChanged += (_, _) => LayOutStages();
        ThemesScroll.SizeChanged += (_, e) =>
        {
            if (DataContext is not ProjectsViewModel vm || e.NewSize.Width <= 0)
            {
                return;
            }
            // Themes stack once a third of the usable width drops under 300: a 1000-wide viewer
            // gives (1000-52-32)/3 ≈ 305, side by side, while 900 gives ≈ 272, stacked.
            vm.ThemesStacked = (e.NewSize.Width - PageSides - 32) / 3 < 300;
            // NaN lets the stacked section size itself; side by side it fills the viewer less 24,
            // but never below 600.
            vm.ThemeSectionHeight = vm.ThemesStacked ? double.NaN : Math.Max(600, e.NewSize.Height - 24);
            vm.ThemeListMaxHeight = vm.ThemesStacked ? 320 : double.PositiveInfinity;
        };
        // LayoutUpdated fires on every layout pass, so the comparison limits relayout to the
        // moments the window crosses the narrow threshold.
        LayoutUpdated += (_, _) =>
        {
            var narrow = IsNarrowWindow();
            if (narrow != _wasNarrow)
            {
                _wasNarrow = narrow;
                LayOutRoster();
                LayOutStages();
            }
        };
        // Grids report reorders as index pairs; nothing happens if the DataContext is not the
        // projects view model.
        FighterGrid.Moved += (from, to) => (DataContext as ProjectsViewModel)?.MoveFighter(from, to);
        StageGrid.Moved += (from, to) => (DataContext as ProjectsViewModel)?.MoveStagePlace(from, to);
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ProjectsViewModel vm)
            {
                // Scrolling is posted at Background priority so it runs after higher-priority
                // layout work, when ContainerFromItem can find the rows. The previous row is
                // brought into view first and the target row last, so the target ends up visible.
                // A null container skips that scroll.
                vm.ScrollPickTo = (row, last) => Dispatcher.UIThread.Post(() =>
                {
                    ItemsControl list = row is StagePickRow ? StagePickList : PickList;
                    if (last is not null)
                    {
                        list.ContainerFromItem(last)?.BringIntoView();
                    }
                    list.ContainerFromItem(row)?.BringIntoView();
                }, DispatcherPriority.Background);
            }
        };
    }

    /// <summary>
    /// Opens the flyout of whichever More button the current width mode uses.
    /// </summary>
    public void ShotMenu()
    {
        var more = IsNarrowWindow() ? MoreNarrow : MoreWide;
        more.Flyout?.ShowAt(more);
    }

    /// <summary>
    /// Windows under 900 wide count as narrow; with no top level or a zero width yet, the view is
    /// treated as wide.
    /// </summary>
    private bool IsNarrowWindow()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is not null && top.Bounds.Width > 0)
        {
            return top.Bounds.Width < 900;
        }
        return false;
    }

    /// <summary>The width of the grid column, snapped to whole tiles below the cap; NaN on a
    /// narrow window, where the panel takes the whole width.</summary>
    private double GridWidth(ScrollViewer scroll, double tile, double least, double panelWants, out double panel)
    {
        // The viewport width is zero before the first measure, so the scroll viewer's bounds stand
        // in until then.
        var width = (scroll.Viewport.Width > 0 ? scroll.Viewport.Width : scroll.Bounds.Width) - PageSides;
        if (IsNarrowWindow())
        {
            panel = width;
            return double.NaN;
        }
        // The grid gets what is left after the gap and the panel's wanted width, kept between
        // least and 520. Below the cap it snaps down to whole tiles and the remainder goes to the
        // panel. For the roster, a viewport of 1100 gives width 1048 and 1048-26-635 = 387, which
        // snaps to 260 + floor(127/65)·65 = 325 and leaves a panel of 697. When the grid is held
        // at least, the panel can end up narrower than it wanted.
        var grid = Math.Clamp(width - Gap - panelWants, least, 520);
        if (grid < 520)
        {
            grid = least + Math.Floor((grid - least) / tile) * tile;
        }
        panel = width - Gap - grid;
        return grid;
    }

    private void LayOutRoster()
    {
        if (DataContext is not ProjectsViewModel vm || RosterScroll.Bounds.Width <= 0)
        {
            return;
        }
        RosterLeft.Width = GridWidth(RosterScroll, 65, 260, 635, out var panel);
        // Three card columns fit when each third of the inner panel, less 12, is at least 185,
        // that is once the panel is 635 wide or more. A panel of 697 gives (653/3) - 12 ≈ 206, so
        // 3 columns.
        vm.CardColumns = (panel - PanelSides) / 3 - 12 >= 185 ? 3 : 2;
        if (RosterScroll.Bounds.Height > 0)
        {
            // Cards take the viewer height less 182, with 430 as the floor.
            vm.CardHeight = Math.Max(430, RosterScroll.Bounds.Height - 182);
        }
    }

    private void LayOutStages()
    {
        if (DataContext is not ProjectsViewModel vm || StageScroll.Bounds.Width <= 0)
        {
            return;
        }
        StageLeft.Width = GridWidth(StageScroll, 124, 248, 560, out var panel);
        if (StageScroll.Bounds.Height > 0)
        {
            // The stage view is three quarters of the inner panel width, capped by the viewer
            // height less 372, with 240 as the floor. A 604 panel in a 900-high viewer gives
            // min(528, 420) = 420.
            vm.StageViewHeight = Math.Max(240, Math.Min(StageScroll.Bounds.Height - 372, (panel - PanelSides) * 0.75));
        }
    }

    private void OnStagePickDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is ProjectsViewModel vm && sender is Control { DataContext: StagePickRow row })
        {
            vm.PickStageRowCommand.Execute(row);
        }
    }

    private void OnPickDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is ProjectsViewModel vm && sender is Control { DataContext: AttirePickRow row })
        {
            // Attire rows pick on any double-tap; other rows pick only when already selected, so a
            // first double-tap on them does not pick.
            if (row.IsAttire || vm.PickSelected == row)
            {
                vm.PickCommand.Execute(row);
            }
        }
    }

    private async void OnInstall(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ProjectsViewModel vm || TopLevel.GetTopLevel(this) is not { } top)
        {
            return;
        }
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Install a mod",
            FileTypeFilter = [new FilePickerFileType("A mod (.zip)") { Patterns = ["*.zip"] }],
        });
        // A cancelled picker yields an empty list, and a file without a local path yields null;
        // either way nothing is installed.
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } path)
        {
            vm.OpenInstall(path);
        }
    }

    private async void OnChangePicture(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ProjectsViewModel vm || TopLevel.GetTopLevel(this) is not { } top)
        {
            return;
        }
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "A picture for the project",
            FileTypeFilter = [new FilePickerFileType("A picture (.png, .jpg)") { Patterns = ["*.png", "*.jpg", "*.jpeg"] }],
        });
        // As with installing, only the first chosen file with a local path is used.
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } path)
        {
            vm.SetProjectPicture(path);
        }
    }

    private void OnSlotEarlier(object? sender, RoutedEventArgs e) => MoveSlot(-1);

    private void OnSlotLater(object? sender, RoutedEventArgs e) => MoveSlot(1);

    /// <summary>
    /// Moves the row marked on by one place. Nothing happens when no row is on or when the move
    /// would leave the list, such as moving the first row earlier.
    /// </summary>
    private void MoveSlot(int by)
    {
        if (DataContext is not ProjectsViewModel vm || vm.NewSlots.FirstOrDefault(r => r.IsOn) is not { } row)
        {
            return;
        }
        var to = vm.NewSlots.IndexOf(row) + by;
        if (to >= 0 && to < vm.NewSlots.Count)
        {
            vm.MoveNewSlot(row, to);
        }
    }

    private void OnStageEarlier(object? sender, RoutedEventArgs e) => MoveStage(-1);

    private void OnStageLater(object? sender, RoutedEventArgs e) => MoveStage(1);

    /// <summary>
    /// Same as MoveSlot for the new stage places.
    /// </summary>
    private void MoveStage(int by)
    {
        if (DataContext is not ProjectsViewModel vm || vm.StageNew.FirstOrDefault(r => r.IsOn) is not { } row)
        {
            return;
        }
        var to = vm.StageNew.IndexOf(row) + by;
        if (to >= 0 && to < vm.StageNew.Count)
        {
            vm.MoveNewPlace(row, to);
        }
    }

    private void OnSlotHandlePressed(object? sender, PointerPressedEventArgs e)
    {
        // The handle's Tag carries the row, and only a left-button press starts a drag.
        if (sender is Control { Tag: SlotListRow row } handle
            && e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed)
        {
            _slot = row;
            // Capturing the pointer keeps move and release events coming to the handle even after
            // the pointer leaves it. Marking the press handled stops it bubbling to ancestors.
            e.Pointer.Capture(handle);
            e.Handled = true;
        }
    }

    private void OnSlotHandleMoved(object? sender, PointerEventArgs e)
    {
        if (_slot is null || DataContext is not ProjectsViewModel vm
            || this.FindControl<ItemsControl>("NewSlotList") is not { } list)
        {
            return;
        }
        var first = list.ContainerFromIndex(0);
        // Row height comes from the first container, or 51 if none is realised or it has no height
        // yet.
        var rowHeight = first is null || !(first.Bounds.Height > 0) ? 51 : first.Bounds.Height;
        // The target index is the pointer's Y in the list divided by row height, floored: Y = 130
        // with 51-high rows gives 2. It is not clamped here, so positions above or below the list
        // pass indices outside it to MoveNewSlot.
        vm.MoveNewSlot(_slot, (int)Math.Floor(e.GetPosition(list).Y / rowHeight));
        // After the move, the drag follows the row now marked on, keeping the old one if none is
        // on.
        _slot = vm.NewSlots.FirstOrDefault(r => r.IsOn) ?? _slot;
    }

    /// <summary>
    /// Same as OnSlotHandleMoved, but over the new-place list with a place move; it reads the same
    /// _slot row.
    /// </summary>
    private void OnPlaceHandleMoved(object? sender, PointerEventArgs e)
    {
        if (_slot is null || DataContext is not ProjectsViewModel vm
            || this.FindControl<ItemsControl>("NewPlaceList") is not { } list)
        {
            return;
        }
        var first = list.ContainerFromIndex(0);
        var rowHeight = first is null || !(first.Bounds.Height > 0) ? 51 : first.Bounds.Height;
        vm.MoveNewPlace(_slot, (int)Math.Floor(e.GetPosition(list).Y / rowHeight));
        _slot = vm.StageNew.FirstOrDefault(r => r.IsOn) ?? _slot;
    }

    private void OnCardHandlePressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { Tag: AttireCardRow card } handle
            && e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed)
        {
            _card = card;
            e.Pointer.Capture(handle);
            e.Handled = true;
        }
    }

    private void OnCardHandleMoved(object? sender, PointerEventArgs e)
    {
        if (_card is null || DataContext is not ProjectsViewModel vm
            || this.FindControl<ItemsControl>("CardList") is not { } list || list.Bounds.Width <= 0)
        {
            return;
        }
        var first = list.ContainerFromIndex(0);
        // Card rows fall back to 92 high when no first container can be measured.
        var rowHeight = first is null || !(first.Bounds.Height > 0) ? 92 : first.Bounds.Height;
        // Targets are clamped to 0–2, the three card positions, and a target equal to the card's
        // current index does nothing.
        var to = Math.Clamp((int)Math.Floor(e.GetPosition(list).Y / rowHeight), 0, 2);
        if (to == _card.Index)
        {
            return;
        }
        vm.MoveAttire(_card, to);
        // The drag follows the attire card now at the target index, falling back to the one
        // already held.
        _card = vm.Cards.FirstOrDefault(c => c.IsAttire && c.Index == to) ?? _card;
    }

    /// <summary>
    /// Ends any drag of either kind and releases the pointer capture taken on press.
    /// </summary>
    private void OnHandleReleased(object? sender, PointerReleasedEventArgs e)
    {
        _slot = null;
        _card = null;
        e.Pointer.Capture(null);
    }
}
