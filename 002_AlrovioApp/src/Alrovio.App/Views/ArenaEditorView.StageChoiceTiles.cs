/*
 * Builds the stage gallery tiles in code rather than markup. Each tile is a Button whose parts
 * bind by path to the tile's inherited data context, which is expected to be a stage choice. A
 * click runs the owner's select command with that choice as its parameter. A double-tap bypasses
 * the command and asks the view's own view model to begin trigger placement for the stage.
 */
using System.Text.Json;
using Alrovio.App;
using Alrovio.App.ViewModels;
using Alrovio.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;

namespace Alrovio.App.Views;

/// <summary>
/// The unit arena editor. The stage gallery shows each stage choice as a selectable
/// tile with a thumbnail, its name, an optional description and warning, and an
/// "in use" marker.
/// </summary>
public partial class ArenaEditorView : UserControl
{
    public ArenaEditorView()
    {
        InitializeComponent();
    }

    /// <summary>Builds the gallery tile for one stage choice.</summary>
    private Control BuildStageChoiceTile(ArenaEditorViewModel.StageChoice choice, INameScope scope)
    {
        var tile = new Button();
        tile.Classes.Add("tile");
        // The "on" style class is present only while IsSelected is true, so styles can mark the
        // selected tile.
        tile.BindClass("on", new Binding("IsSelected"), null);
        // The path goes through Owner, so the choice must expose the view model that holds the
        // command.
        tile.Bind(Button.CommandProperty, new Binding("Owner.SelectStageCommand"));
        // A path-less Binding passes the data context itself, the choice, as the command
        // parameter.
        tile.Bind(Button.CommandParameterProperty, new Binding());
        tile.DoubleTapped += OnStageChoiceDoubleTapped;

        var body = new StackPanel();
        tile.Content = body;
        body.Bind(Layoutable.WidthProperty, new Binding("TileWidth"));
        body.Spacing = 4;

        var thumbFrame = new Border();
        body.Children.Add(thumbFrame);
        thumbFrame.Bind(Layoutable.HeightProperty, new Binding("ThumbnailHeight"));
        thumbFrame.CornerRadius = new CornerRadius(6);
        thumbFrame.Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF141416));

        // The thumbnail and the "none" placeholder share one Panel cell. Their visibility comes
        // from HasThumbnail and HasNoThumbnail, so exactly one shows only while those two values
        // stay opposite.
        var thumbLayer = new Panel();
        thumbFrame.Child = thumbLayer;

        var thumbnail = new Image();
        thumbLayer.Children.Add(thumbnail);
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        thumbnail.Stretch = Stretch.Uniform;
        thumbnail.Margin = new Thickness(6);
        thumbnail.Bind(Visual.IsVisibleProperty, new Binding("HasThumbnail"));

        var noThumbnail = new TextBlock();
        thumbLayer.Children.Add(noThumbnail);
        noThumbnail.Text = "none";
        noThumbnail.FontSize = 13;
        noThumbnail.Classes.Add("muted");
        noThumbnail.HorizontalAlignment = HorizontalAlignment.Center;
        noThumbnail.VerticalAlignment = VerticalAlignment.Center;
        noThumbnail.Bind(Visual.IsVisibleProperty, new Binding("HasNoThumbnail"));

        var name = new TextBlock();
        body.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        name.FontSize = 13;
        name.FontWeight = FontWeight.SemiBold;
        // Trimming keeps long names on one line within the TileWidth bound on the body.
        name.TextTrimming = TextTrimming.CharacterEllipsis;

        var description = new TextBlock();
        body.Children.Add(description);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.FontSize = 12;
        description.Classes.Add("muted");
        description.TextWrapping = TextWrapping.Wrap;
        description.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));

        var warning = new TextBlock();
        body.Children.Add(warning);
        warning.Bind(TextBlock.TextProperty, new Binding("Warning"));
        warning.FontSize = 12;
        warning.Classes.Add("warn");
        warning.TextWrapping = TextWrapping.Wrap;
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));

        var inUse = new TextBlock();
        body.Children.Add(inUse);
        inUse.Text = "in use";
        inUse.FontSize = 12;
        // The brush is looked up once, when the tile is built. If the resource is missing, the
        // default foreground stays.
        if (this.TryFindResource("VGoodLabel", out var goodLabel))
        {
            inUse.Foreground = goodLabel as IBrush;
        }
        inUse.Bind(Visual.IsVisibleProperty, new Binding("IsInUse"));

        return tile;
    }

    /// <summary>A double-click opens the authored-trigger prompt for that stage.</summary>
    private void OnStageChoiceDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Acts only when the sender is a Button bound to a StageChoice and the view's DataContext
        // is the editor view model. Otherwise the event is left unhandled.
        if (sender is Button { DataContext: ArenaEditorViewModel.StageChoice choice }
            && DataContext is ArenaEditorViewModel vm)
        {
            vm.BeginTriggerPlacement(choice.StageName);
            // Marking it handled stops the double-tap from reaching parent handlers.
            e.Handled = true;
        }
    }
}
