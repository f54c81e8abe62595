/*
 * Builds the item template for the projects grid and starts loading once a view model arrives.
 * Every item gets one control tree holding both a project card and a "+ New project" card, stacked
 * in the same panel. The item's IsProject and IsAddCard values pick which card is visible. Both
 * cards pass the item itself to the enclosing view's ActivateCommand. That way selecting a project
 * and adding a new one go through a single command.
 */
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;

namespace Alrovio.App.Views;

public partial class ProjectsView : UserControl
{
    /// <summary>
    /// Both lambda arguments are discarded, so the tree never depends on the item at build time;
    /// all item-specific content arrives later through bindings on the DataContext.
    /// </summary>
    internal static readonly FuncDataTemplate<object> ProjectCardTemplate = new((_, _) => BuildProjectCard());

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // EnsureLoaded runs on every DataContext change to a ProjectsViewModel, not only the
        // first.
        if (DataContext is ProjectsViewModel vm)
        {
            vm.EnsureLoaded();
        }
    }

    /// <summary>
    /// A card's own DataContext is its item, so the command is looked up on the DataContext of the
    /// nearest ancestor UserControl instead.
    /// </summary>
    private static Binding CreateActivateCommandBinding() =>
        new Binding("DataContext.ActivateCommand")
        {
            RelativeSource = new RelativeSource
            {
                Mode = RelativeSourceMode.FindAncestor,
                AncestorType = typeof(UserControl),
            },
        };

    private static Control BuildProjectCard()
    {
        // A Panel overlaps its children, so the two cards share the same 262-wide slot and only
        // visibility separates them.
        var root = new Panel
        {
            Width = 262,
            Margin = new Thickness(0, 0, 16, 16),
        };

        // Project card
        var card = new Button();
        card.Classes.Add("card");
        // The "on" style class is added or removed as the item's IsSelected changes.
        card.BindClass("on", new Binding("IsSelected"), null);
        card.Bind(Visual.IsVisibleProperty, new Binding("IsProject"));
        // A path-less Binding yields the DataContext itself, so the command receives the whole
        // item.
        card.Bind(Button.CommandParameterProperty, new Binding());
        card.Bind(Button.CommandProperty, CreateActivateCommandBinding());

        var cardContent = new StackPanel();

        var pictureArea = new Panel
        {
            Height = 120,
            Background = new ImmutableSolidColorBrush(0xFF151517u),
        };

        var picture = new Image
        {
            Stretch = Stretch.UniformToFill,
        };
        picture.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        // The picture and the placeholder use separate flags, HasThumbnail and HasNoThumbnail,
        // rather than one inverted flag.
        picture.Bind(Visual.IsVisibleProperty, new Binding("HasThumbnail"));
        pictureArea.Children.Add(picture);

        var noPicture = new TextBlock
        {
            Text = "NO PICTURE",
            FontSize = 11,
            LetterSpacing = 1.1,
            Foreground = new ImmutableSolidColorBrush(0xFF5C5C63u),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        noPicture.Bind(Visual.IsVisibleProperty, new Binding("HasNoThumbnail"));
        pictureArea.Children.Add(noPicture);

        cardContent.Children.Add(pictureArea);

        var textArea = new StackPanel
        {
            Margin = new Thickness(14, 12, 14, 12),
            Spacing = 3,
        };

        var title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        textArea.Children.Add(title);

        var detail = new TextBlock
        {
            FontSize = 13,
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("muted");
        textArea.Children.Add(detail);

        cardContent.Children.Add(textArea);
        card.Content = cardContent;
        root.Children.Add(card);

        // New project card
        var addCard = new Button();
        addCard.Classes.Add("card");
        addCard.Classes.Add("add");
        addCard.Bind(Visual.IsVisibleProperty, new Binding("IsAddCard"));
        // Only the add card gets a fixed height; the project card's height follows its picture
        // area and text.
        addCard.Height = 188;
        addCard.Bind(Button.CommandParameterProperty, new Binding());
        addCard.Bind(Button.CommandProperty, CreateActivateCommandBinding());

        var addText = new TextBlock
        {
            Text = "+ New project",
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        addText.Classes.Add("muted");
        addCard.Content = addText;
        root.Children.Add(addCard);

        return root;
    }
}
