/*
 * Builds the projects view's "where" section in code: a header with a title, a subtitle and a
 * drop-down of choices, then a list of where each attire goes, a warning line, a note and a panel
 * of attire cards. Every text, list, selection and visibility comes from a binding by property
 * name, resolved against the DataContext the controls inherit. The view model therefore drives
 * which blocks show and which choice is selected. Each item template delegates to a builder
 * method, and the finished section is returned to the caller to place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class ProjectsView : UserControl
{
    private Control BuildWhereSection()
    {
        var section = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 10)
        };

        // Two columns: the title text takes the remaining width and the combo box gets a fixed 300
        // pixels, with 12 pixels between them.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,300"),
            ColumnSpacing = 12
        };
        section.Children.Add(header);

        var headerText = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Children.Add(headerText);

        var title = new TextBlock
        {
            FontSize = 14.5,
            FontWeight = FontWeight.Bold
        };
        // A binding with only a path and no source reads from the inherited DataContext, so each
        // path string must match a property name on the view model.
        title[!TextBlock.TextProperty] = new Binding("WhereTitle");
        headerText.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFB4B4BC))
        };
        subtitle[!TextBlock.TextProperty] = new Binding("WhereSubtitle");
        headerText.Children.Add(subtitle);

        var whereBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxDropDownHeight = 320
        };
        // Column 1 is the fixed 300-pixel column on the right; the header text stays in the
        // default column 0.
        Grid.SetColumn(whereBox, 1);
        whereBox[!ItemsControl.ItemsSourceProperty] = new Binding("WhereChoices");
        // This binding writes the picked WhereChoice back to SelectedWhere as well as showing it.
        whereBox[!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedWhere");
        // The style targets each ComboBoxItem container, whose DataContext is its WhereChoice, so
        // choices with IsChoosable false are still listed but can't be picked.
        whereBox.Styles.Add(new Style(x => x.OfType<ComboBoxItem>())
        {
            Setters = { new Setter(InputElement.IsEnabledProperty, new Binding("IsChoosable")) }
        });
        // The choice argument is unused, so the control built for each item gets no WhereChoice
        // passed in directly.
        whereBox.ItemTemplate = new FuncDataTemplate<WhereChoice>((choice, _) => BuildWhereChoiceItem());
        header.Children.Add(whereBox);

        var places = new StackPanel
        {
            Spacing = 6
        };
        places[!Visual.IsVisibleProperty] = new Binding("ShowAttirePlaces");
        section.Children.Add(places);

        var placesCaption = new TextBlock
        {
            Text = "EACH ATTIRE GOES TO"
        };
        placesCaption.Classes.Add("cap");
        places.Children.Add(placesCaption);

        var placeList = new ItemsControl();
        placeList[!ItemsControl.ItemsSourceProperty] = new Binding("AttirePlaces");
        placeList.ItemTemplate = new FuncDataTemplate<AttirePlaceRow>((row, _) => BuildAttirePlaceItem());
        places.Children.Add(placeList);

        var warning = new TextBlock
        {
            FontSize = 12.5,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFF6D08A))
        };
        warning[!TextBlock.TextProperty] = new Binding("WhereWarning");
        // The warning's text and its visibility are bound to two separate properties.
        warning[!Visual.IsVisibleProperty] = new Binding("HasWhereWarning");
        section.Children.Add(warning);

        var note = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        note[!TextBlock.TextProperty] = new Binding("WhereNote");
        note.Classes.Add("cap");
        // The note uses the same WhereNote text as the cards caption below, so the text appears
        // twice when HasWhereNote and ShowAttireCards are both true.
        note[!Visual.IsVisibleProperty] = new Binding("HasWhereNote");
        section.Children.Add(note);

        var cards = new StackPanel
        {
            Spacing = 6
        };
        cards[!Visual.IsVisibleProperty] = new Binding("ShowAttireCards");
        section.Children.Add(cards);

        var cardsCaption = new TextBlock();
        cardsCaption.Classes.Add("cap");
        cardsCaption[!TextBlock.TextProperty] = new Binding("WhereNote");
        cards.Children.Add(cardsCaption);

        var cardList = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildAttireCardsPanel())
        };
        cardList[!ItemsControl.ItemsSourceProperty] = new Binding("AttireCards");
        cardList.ItemTemplate = new FuncDataTemplate<AttireCardRow>((card, _) => BuildAttireCardItem());
        cards.Children.Add(cardList);

        return section;
    }
}
