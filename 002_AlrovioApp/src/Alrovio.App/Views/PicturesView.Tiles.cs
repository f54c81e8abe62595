using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Alrovio.App.Views;

// The page's item panels and tiles, which the built layout takes from its templates.
public partial class PicturesView
{
    /// <summary>
    /// The layout built here takes the panels and tiles below from its templates.
    /// </summary>
    private void InitializeComponent() => PopulateLayout(null!, this);

    private static class XamlClosure_22
    {
        // The tabs of the kinds, side by side.
        public static object Build_1(IServiceProvider services) => new StackPanel { Orientation = Orientation.Horizontal };

        // One tab: its label.
        public static object Build_2(IServiceProvider services)
        {
            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            return label;
        }

        // The custom pictures.
        public static object Build_3(IServiceProvider services) => new WrapPanel();

        // One custom picture: its thumbnail, name and size, its tag and whether something is wrong with it.
        public static object Build_4(IServiceProvider services)
        {
            // Custom pictures show their size on the third line.
            var tile = Tile("SizeText");
            var tag = new TextBlock { Classes = { "muted" }, FontSize = 11 };
            tag.Bind(TextBlock.TextProperty, new Binding("DownloadedTag"));
            tag.Bind(Visual.IsVisibleProperty, new Binding("IsDownloaded"));
            // The fixed warning text shows only while HasProblem is true.
            var problem = new TextBlock { Text = "needs a look", Classes = { "warn" }, FontSize = 11 };
            problem.Bind(Visual.IsVisibleProperty, new Binding("HasProblem"));
            tile.Children.Add(tag);
            tile.Children.Add(problem);
            return tile;
        }

        // The game's pictures.
        public static object Build_5(IServiceProvider services) => new WrapPanel();

        // One game picture: its thumbnail, name and line.
        public static object Build_6(IServiceProvider services) => Tile("SubText");

        /// <summary>
        /// Shared by both picture tiles; only the third line's binding path differs. Each tile
        /// sizes itself from its item: ThumbHeight sets the frame's height and TileWidth sets the
        /// tile's width, and the name and line trim with an ellipsis at that width.
        /// </summary>
        private static StackPanel Tile(string linePath)
        {
            var thumb = new Image { Stretch = Stretch.Uniform };
            thumb.Bind(Image.SourceProperty, new Binding("Thumb"));
            // ClipToBounds keeps the uniformly stretched thumbnail inside the rounded frame.
            var frame = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF141416), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4), ClipToBounds = true, Child = thumb,
            };
            frame.Bind(Layoutable.HeightProperty, new Binding("ThumbHeight"));
            var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 6, 0, 0) };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            var line = new TextBlock { Classes = { "muted" }, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
            line.Bind(TextBlock.TextProperty, new Binding(linePath));
            var tile = new StackPanel { Children = { frame, name, line } };
            tile.Bind(Layoutable.WidthProperty, new Binding("TileWidth"));
            return tile;
        }
    }
}
