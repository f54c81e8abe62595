/*
 * Builds the editor panel for one roster entry in code, as a vertical stack of parts.
 * BuildPartEditor assembles the model, profile and pictures parts and a remove button. Each part
 * is a grid with an icon in an Auto column and a caption plus content in the star column, wrapped
 * by BuildPart in a Border classed "part". Plain paths such as ModelName resolve against the data
 * context, and commands are reached through its Page property with the data context itself as the
 * parameter. The model and profile parts share BuildPickButton, which pairs a command with a
 * flyout holding a ChoicePickerView.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Alrovio.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Alrovio.App.Views;

// One entry on the Roster screen: model and profile pickers, the entry's
// pictures and a button to remove the entry.
public partial class RosterEditorView : UserControl
{
    private static Control BuildPartEditor()
    {
        // The IsCurrent binding hides the whole stack rather than single parts. Its controls stay
        // built and bound while hidden.
        var root = new StackPanel { Spacing = 12 };
        root.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
        root.Children.Add(BuildModelPart());
        root.Children.Add(BuildProfilePart());
        root.Children.Add(BuildPicturesPart());
        root.Children.Add(BuildRemoveButton());
        return root;
    }

    private static Control BuildModelPart()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 16 };
        grid.Children.Add(BuildPartIcon("M12,2 L21,7 L21,17 L12,22 L3,17 L3,7 Z M12,12 L21,7 M12,12 L12,22 M12,12 L3,7"));

        var column = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(column, 1);
        column.Children.Add(BuildCaption("MODEL"));

        // Character trimming keeps a long ModelLine to one line inside the star column instead of
        // widening the part.
        var detail = new TextBlock { FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, MinHeight = 15 };
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("ModelLine"));
        // The title binds ModelName, and the flyout picker takes Page.ModelPicker as its data
        // context.
        column.Children.Add(BuildPickButton("Page.ChooseModelCommand", "Page.ModelPicker", BuildPickTitle("ModelName"), detail));
        grid.Children.Add(column);

        return BuildPart(grid);
    }

    private static Control BuildProfilePart()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 16 };
        grid.Children.Add(BuildPartIcon("M3,4 L21,4 L21,20 L3,20 Z M6,17 C7,14 11,14 12,17 M9,9 A2,2 0 1 0 9.01,9 M14,9 L19,9 M14,13 L19,13"));

        var column = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(column, 1);
        column.Children.Add(BuildCaption("PROFILE"));

        var detail = new TextBlock { FontSize = 12.5 };
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("ProfileLine"));
        column.Children.Add(BuildPickButton("Page.ChooseProfileCommand", "Page.ProfilePicker", BuildPickTitle("ProfileName"), detail));
        grid.Children.Add(column);

        // The edit button gets its own third Auto column. Bottom alignment lines it up with the
        // pick button rather than with the caption above it.
        var edit = new Button { Content = "Edit profile", VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetColumn(edit, 2);
        edit.Classes.Add("accent");
        edit.Bind(Button.CommandProperty, new Binding("Page.EditProfileCommand"));
        // An empty Binding passes the data context itself to EditProfileCommand, so the command
        // knows which entry to edit.
        edit.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(edit);

        return BuildPart(grid);
    }

    private static Control BuildPicturesPart()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 16 };
        var icon = BuildPartIcon("M3,4 L21,4 L21,20 L3,20 Z M21,17 L15,11 L6,20 M9,10 A2,2 0 1 0 9.01,10");
        // The icon is top-aligned here because the pictures list can grow taller than it. The
        // other parts centre their column instead.
        icon.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(icon);

        var column = new StackPanel { Spacing = 6 };
        Grid.SetColumn(column, 1);
        column.Children.Add(BuildCaption("PICTURES"));

        // The panel and the item template are factories, so each PictureSlot gets its own control
        // from BuildPictureSlot.
        var pictures = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildPicturesPanel()),
            ItemTemplate = new FuncDataTemplate<PictureSlot>((_, _) => BuildPictureSlot()),
        };
        pictures.Bind(ItemsControl.ItemsSourceProperty, new Binding("Pictures"));
        column.Children.Add(pictures);
        grid.Children.Add(column);

        return BuildPart(grid);
    }

    private static Control BuildRemoveButton()
    {
        var remove = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        remove.Classes.Add("outline");
        remove.Classes.Add("small");
        remove.Classes.Add("danger");
        // StringFormat puts the bound Title into the label; a Title of "Sleeve" reads "Remove
        // Sleeve".
        remove.Bind(ContentControl.ContentProperty, new Binding("Title") { StringFormat = "Remove {0}" });
        remove.Bind(Button.CommandProperty, new Binding("Page.RemoveAttireCommand"));
        remove.Bind(Button.CommandParameterProperty, new Binding());
        // The button is enabled only while CanRemove is true on the data context.
        remove.Bind(InputElement.IsEnabledProperty, new Binding("CanRemove"));
        return remove;
    }

    private static Border BuildPart(Control content)
    {
        var border = new Border { Child = content };
        border.Classes.Add("part");
        return border;
    }

    private static Border BuildPartIcon(string data)
    {
        var path = new Path
        {
            Data = Geometry.Parse(data),
            StrokeThickness = 1.6,
            Width = 28,
            Height = 28,
            Stretch = Stretch.Uniform,
        };
        // The stroke comes from the VAccent resource as an observable, so it resolves from the
        // path's place in the tree and follows later resource changes.
        path.Bind(Shape.StrokeProperty, path.GetResourceObservable("VAccent"));

        var border = new Border { Child = path };
        border.Classes.Add("particon");
        return border;
    }

    private static TextBlock BuildCaption(string text)
    {
        var caption = new TextBlock { Text = text };
        caption.Classes.Add("cap");
        return caption;
    }

    private static TextBlock BuildPickTitle(string path)
    {
        var title = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 15, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding(path));
        return title;
    }

    private static Button BuildPickButton(string commandPath, string pickerPath, TextBlock title, TextBlock detail)
    {
        var picker = new ChoicePickerView();
        // The picker's data context is taken from pickerPath, for example Page.ProfilePicker, so
        // each pick button opens its own list of choices.
        picker.Bind(StyledElement.DataContextProperty, new Binding(pickerPath));
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft, Content = picker };
        flyout.FlyoutPresenterClasses.Add("picker");

        var text = new StackPanel();
        text.Children.Add(title);
        text.Children.Add(detail);

        var chevron = new TextBlock { Text = "⌄", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chevron, 1);
        chevron.Classes.Add("muted");

        // The "*,Auto" columns give the title and detail the remaining width. Long text then trims
        // with an ellipsis instead of pushing the chevron out.
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        content.Children.Add(text);
        content.Children.Add(chevron);

        // A click toggles the flyout and also runs the bound command, with the data context passed
        // as the parameter.
        var button = new Button { Flyout = flyout, Content = content };
        button.Classes.Add("pick");
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}
