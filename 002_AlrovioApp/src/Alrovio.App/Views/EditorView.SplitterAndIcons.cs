/*
 * Code-behind for an editor view that manages a resizable side panel, turns a pick button's Tag
 * into actions handed to the view model, and holds a nested class of vector icons and item
 * templates built in code. The panel width is kept in the view model's Main.PanelWidth and travels
 * both ways. Dragging the splitter writes the measured width into the view model, and a separate
 * handler copies the stored value back into the panel's Width. Every width and pick handler does
 * nothing unless DataContext is an EditorViewModel.
 */
using System;
using System.Linq;

using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

using Alrovio.App.ViewModels;

namespace Alrovio.App.Views
{
    public partial class EditorView : UserControl
    {
        public EditorView() => InitializeComponent();

        /// <summary>
        /// Caps the panel at 60% of the new size, but never below 380. For example, a new width of
        /// 500 gives max(380, 300) = 380, while 1000 gives 600.
        /// </summary>
        private void OnPanelSizeChanged(object? sender, SizeChangedEventArgs e) =>
            _panel.MaxWidth = Math.Max(380, e.NewSize.Width * 0.60);

        /// <summary>
        /// Applies the stored width as a fixed pixel GridLength, using whatever value the view
        /// model currently holds.
        /// </summary>
        private void OnPanelSizeChanged2(object? sender, EventArgs e)
        {
            if (DataContext is EditorViewModel vm)
                _panel.Width = new GridLength(vm.Main.PanelWidth);
        }

        /// <summary>
        /// Runs repeatedly while the splitter moves, so the view model always holds the last width
        /// the user dragged to.
        /// </summary>
        private void OnSplitDragging(object? sender, VectorEventArgs e)
        {
            if (DataContext is EditorViewModel vm)
                vm.Main.PanelWidth = _panel.ActualWidth;
        }

        /// <summary>
        /// A double-tap resets the width to 410 in both the layout and the view model, so the two
        /// stay in step.
        /// </summary>
        private void OnSplitDoubleTapped(object? sender, TappedEventArgs e)
        {
            _panel.Width = new GridLength(410);
            if (DataContext is EditorViewModel vm)
                vm.Main.PanelWidth = 410;
        }

        /// <summary>
        /// The Tag holds a key and a comma-separated list of values, separated by a space, and the
        /// row comes from the button's own DataContext. For example, a Tag of "side a,b" gives
        /// which = "side" and two PickMark calls, one for "a" and one for "b".
        /// </summary>
        private void OnPickFrameClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not EditorViewModel vm ||
                sender is not Button { Tag: string tag, DataContext: IFramePick row }) return;

            string which = tag.Split(' ')[0];
            // Each value gets its own Action, and the foreach variable is captured per iteration,
            // so each closure picks its own value when PickMark runs it.
            foreach (string value in tag.Split(' ')[1].Split(','))
                vm.PickMark(new Action(() => row.PickFrame(which, value)), row);
        }

        /// <summary>
        /// Static holder for icon geometries and factory methods that build item visuals in code;
        /// their bindings resolve against each item's DataContext.
        /// </summary>
        private static class EditorLayout
        {
            /// <summary>
            /// Each icon property parses its path string again on every read and returns a new
            /// StreamGeometry each time.
            /// </summary>
            public static StreamGeometry ToStartIcon =>
                StreamGeometry.Parse("M3.6 5.5 H6.2 V18.5 H3.6 Z M6.8 12 L13.6 6.6 V17.4 Z M12.6 12 L19.4 6.6 V17.4 Z");

            public static StreamGeometry StepBackIcon =>
                StreamGeometry.Parse("M4.6 12 L14.6 5.5 V18.5 Z M16.6 5.5 H19.2 V18.5 H16.6 Z");

            public static StreamGeometry PlayIcon =>
                StreamGeometry.Parse("M8 5.6 V18.4 L19.4 12 Z");

            public static StreamGeometry PauseIcon =>
                StreamGeometry.Parse("M6.5 5 H10.5 V19 H6.5 Z M13.5 5 H17.5 V19 H13.5 Z");

            public static StreamGeometry StepForwardIcon =>
                StreamGeometry.Parse("M4.8 5.5 H7.4 V18.5 H4.8 Z M19.4 12 L9.4 5.5 V18.5 Z");

            public static StreamGeometry ToEndIcon =>
                StreamGeometry.Parse("M11.4 12 L4.6 6.6 V17.4 Z M17.2 12 L10.4 6.6 V17.4 Z M17.8 5.5 H20.4 V18.5 H17.8 Z");

            public static StreamGeometry LoopIcon =>
                StreamGeometry.Parse("M17 2 L21 6 L17 10 M3 11 V10 A4 4 0 0 1 7 6 H21 M7 22 L3 18 L7 14 M21 13 V14 A4 4 0 0 1 17 18 H3");

            public static StreamGeometry VolumeIcon =>
                StreamGeometry.Parse("M11 4.7 A0.7 0.7 0 0 0 9.8 4.2 L6.4 7.6 A1.4 1.4 0 0 1 5.4 8 H3 A1 1 0 0 0 2 9 V15 A1 1 0 0 0 3 16 H5.4 A1.4 1.4 0 0 1 6.4 16.4 L9.8 19.8 A0.7 0.7 0 0 0 11 19.3 Z M16 9 A5 5 0 0 1 16 15 M19.4 18.4 A9 9 0 0 0 19.4 5.6");

            public static StreamGeometry MutedIcon =>
                StreamGeometry.Parse("M11 4.7 A0.7 0.7 0 0 0 9.8 4.2 L6.4 7.6 A1.4 1.4 0 0 1 5.4 8 H3 A1 1 0 0 0 2 9 V15 A1 1 0 0 0 3 16 H5.4 A1.4 1.4 0 0 1 6.4 16.4 L9.8 19.8 A0.7 0.7 0 0 0 11 19.3 Z M22 9 L16 15 M16 9 L22 15");

            public static StreamGeometry SettingsIcon =>
                StreamGeometry.Parse("M20 7 H11 M14 17 H5 M20 17 A3 3 0 1 1 14 17 A3 3 0 1 1 20 17 M10 7 A3 3 0 1 1 4 7 A3 3 0 1 1 10 7");

            public static StreamGeometry ChevronDownIcon =>
                StreamGeometry.Parse("M6 9 L12 15 L18 9");

            /// <summary>
            /// Item visual for objects that expose a Label property.
            /// </summary>
            public static Control TextItem() =>
                new TextBlock { [!TextBlock.TextProperty] = new Binding("Label") };

            /// <summary>
            /// Builds a four-column row with a fixed 150-pixel name column, followed by Before,
            /// After and Note, which share the remaining width equally. All four texts wrap at font
            /// size 12.
            /// </summary>
            public static Control PickRow()
            {
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("150,*,*,*"),
                    ColumnSpacing = 8
                };

                var name = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Name"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                };
                name.Classes.Add("muted");
                // The name needs no SetColumn call because a child stays in column 0 by default.
                grid.Children.Add(name);

                var before = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Before"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(before, 1);
                grid.Children.Add(before);

                var after = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("After"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(after, 2);
                grid.Children.Add(after);

                var note = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Note"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(note, 3);
                // Note shares the "muted" class with the name column.
                note.Classes.Add("muted");
                grid.Children.Add(note);

                return grid;
            }

            /// <summary>
            /// Status line made of an 8x8 dot filled from the item's Brush, followed by the Message
            /// text wrapped at 420 pixels.
            /// </summary>
            public static Control StatusItem()
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

                panel.Children.Add(new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    [!Shape.FillProperty] = new Binding("Brush"),
                    VerticalAlignment = VerticalAlignment.Center
                });

                panel.Children.Add(new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Message"),
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420
                });

                return panel;
            }

            /// <summary>
            /// Same as TextItem, but bound to Text instead of Label.
            /// </summary>
            public static Control LabelItem() =>
                new TextBlock { [!TextBlock.TextProperty] = new Binding("Text") };

            /// <summary>
            /// Items panel that wraps children onto new lines, with 6 pixels between items and
            /// between lines.
            /// </summary>
            public static Control WrapItemsPanel() =>
                new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        }
    }

}
