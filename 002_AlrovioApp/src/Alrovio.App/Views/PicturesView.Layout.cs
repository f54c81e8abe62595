/*
 * Builds the pictures page's whole visual tree in code: a page-scrolled grid holding a main list
 * column and a side details column, with two modal overlays stacked above it in one root panel.
 * Most controls take their values from bindings with relative paths on the inherited DataContext,
 * so the view model must supply properties such as Search, Rows, Selected, GameRows and the many
 * command properties named here. Buttons either bind a command by path or, as with creating,
 * replacing and saving, wire Click straight to handlers on the view. Every helper is a static
 * factory that returns new controls, and PopulateLayout calls them in a fixed order before
 * attaching a name scope.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views
{
    public partial class PicturesView : UserControl
    {
        /// <summary>
        /// Children of a Panel draw in the order they are added, so the page scroller goes in first
        /// and the overlays go in last, which puts the dialogs on top of the grid whenever their
        /// flags make them visible.
        /// </summary>
        private static void PopulateLayout(IServiceProvider services, PicturesView view)
        {
            var root = new Panel();
            view.Content = root;

            var grid = new Grid();
            var pageScroll = new PageScroll();
            root.Children.Add(pageScroll);
            pageScroll.Content = grid;

            grid.Classes.Add("lib");
            // The narrow class follows IsNarrow on the enclosing Window's DataContext, not on this
            // view's own context, so styles that target the narrow class can change the layout
            // when the window is small.
            grid.BindClass("narrow", new Binding("DataContext.IsNarrow")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            }, null);
            // The star column takes whatever width the Auto column leaves over, and the Auto row
            // sizes to its content while the star row fills the rest.
            grid.ColumnDefinitions = new ColumnDefinitions("1*,Auto");
            grid.RowDefinitions = new RowDefinitions("Auto,*");
            grid.Margin = new Thickness(26, 4, 26, 14);

            grid.Children.Add(CreateMainColumn(services, view));
            grid.Children.Add(CreateSideColumn(view));

            root.Children.Add(CreateOverlay("Naming", CreateNameDialog()));
            root.Children.Add(CreateOverlay("DeleteAsked", CreateDeleteDialog(view)));

            // The scope is set and completed after the tree is built, and no control here is
            // registered in it, so a name lookup through this scope finds nothing from this tree.
            var nameScope = new NameScope();
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Docked-top children stack in the order they are added, and the list scroller added last
        /// fills the space left over because a DockPanel's last child fills by default, so adding
        /// anything after it would take over that space.
        /// </summary>
        private static DockPanel CreateMainColumn(IServiceProvider services, PicturesView view)
        {
            var main = new DockPanel();
            main.Classes.Add("main");

            var createButton = new Button { Content = "+ Create new" };
            DockPanel.SetDock(createButton, Dock.Top);
            createButton.Classes.Add("outline");
            createButton.Click += view.OnAdd;
            // A missing key or a resource that is not a brush gives null, and that null is still
            // set as a local value, which outranks any border brush from a style.
            createButton.BorderBrush = FindStaticResource(view, "VAccent") as IBrush;
            createButton.HorizontalAlignment = HorizontalAlignment.Left;
            createButton.Margin = new Thickness(0, 14, 0, 18);
            main.Children.Add(createButton);

            // This box and the side column's box both bind Search, and TextBox text binds two-way
            // by default, so typing in either one updates the same property and the other box too.
            var search = new TextBox { PlaceholderText = "Search", Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(search, Dock.Top);
            search.Classes.Add("narrowsearch");
            search.Bind(TextBox.TextProperty, new Binding("Search"));
            main.Children.Add(search);

            var tabsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 14,
                Margin = new Thickness(0, 12, 0, 0)
            };
            DockPanel.SetDock(tabsRow, Dock.Top);

            // A ListBox serves as a segmented tab strip, and its selected index binds to KindIndex
            // two-way by default, so picking a tab writes the index back; for example, clicking
            // the second tab sets KindIndex to 1.
            var tabs = new ListBox();
            tabs.Classes.Add("seg");
            tabs.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tabs"));
            tabs.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("KindIndex"));
            // The panel template and the item template each call the builder with services every
            // time they run, so every tab strip or item container gets fresh controls, and the
            // PictureTab item reaches them through the DataContext.
            tabs.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)XamlClosure_22.Build_1(services));
            tabs.ItemTemplate = new FuncDataTemplate<PictureTab>((_, _) => (Control)XamlClosure_22.Build_2(services));
            tabsRow.Children.Add(tabs);

            var libTitle = new TextBlock { FontSize = 12.5 };
            libTitle.Bind(TextBlock.TextProperty, new Binding("SizeLine"));
            libTitle.Foreground = FindStaticResource(view, "VText2") as IBrush;
            libTitle.VerticalAlignment = VerticalAlignment.Center;
            tabsRow.Children.Add(libTitle);
            main.Children.Add(tabsRow);

            var movingText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            movingText.Bind(TextBlock.TextProperty, new Binding("Added"));

            // The close button sits in the Auto column while the text wraps in the star column, so
            // long text never pushes the button off the note.
            var closeButton = new Button { Content = "×" };
            Grid.SetColumn(closeButton, 1);
            closeButton.Bind(Button.CommandProperty, new Binding("CloseAddedCommand"));
            closeButton.Background = Brushes.Transparent;
            closeButton.BorderThickness = new Thickness(0);
            closeButton.Padding = new Thickness(6, 0, 6, 0);
            closeButton.FontSize = 15;
            closeButton.VerticalAlignment = VerticalAlignment.Top;
            ToolTip.SetTip(closeButton, "Close");

            var movingGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("1*,Auto"), ColumnSpacing = 8 };
            movingGrid.Children.Add(movingText);
            movingGrid.Children.Add(closeButton);

            var movingNote = new Border
            {
                Margin = new Thickness(0, 12, 0, 0),
                Padding = new Thickness(12, 6, 6, 6),
                Child = movingGrid
            };
            DockPanel.SetDock(movingNote, Dock.Top);
            movingNote.Classes.AddRange(new[] { "note", "warn" });
            movingNote.Bind(Visual.IsVisibleProperty, new Binding("HasAdded"));
            main.Children.Add(movingNote);

            // With horizontal scrolling turned off, the content is measured to the viewport width,
            // so the tile lists wrap into rows instead of spreading sideways.
            var listScroll = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(0, 10, 0, 0)
            };
            listScroll.Bind(Visual.IsVisibleProperty, new Binding("HasGroups"));

            var lists = new StackPanel { Spacing = 8 };
            listScroll.Content = lists;

            // Two groups follow, one for custom pictures and one for game pictures, and each
            // header runs a toggle command; the lists show or hide through their own Shows flags,
            // so collapsing a group depends entirely on the view model.
            lists.Children.Add(CreateGroupHead("ToggleCustomCommand", "CustomArrow", "CustomHeading"));

            var pictures = new ListBox();
            pictures.Classes.AddRange(new[] { "choices", "tiles" });
            pictures.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
            // SelectedItem binds two-way by default, so a click on a tile sets Selected, and the
            // side column then shows that picture's details through HasSelected.
            pictures.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Selected"));
            pictures.Bind(Visual.IsVisibleProperty, new Binding("ShowsCustomRows"));
            pictures.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)XamlClosure_22.Build_3(services));
            pictures.ItemTemplate = new FuncDataTemplate<PictureRow>((_, _) => (Control)XamlClosure_22.Build_4(services));
            lists.Children.Add(pictures);

            var secondHead = CreateGroupHead("ToggleGameCommand", "GameArrow", "GameHeading");
            secondHead.Margin = new Thickness(0, 8, 0, 0);
            lists.Children.Add(secondHead);

            // This note, the reading text and the game list each depend on a separate flag, so the
            // view model decides which of the three the user sees in the game group.
            var unlinkedText = new TextBlock
            {
                Text = "Link the recomp to see the original pictures.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            var linkedGames = CreateCommandButton("Linked games", "ShowLinkedCommand", "outline", "small");
            Grid.SetColumn(linkedGames, 1);

            var unlinkedGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("1*,Auto"), ColumnSpacing = 10 };
            unlinkedGrid.Children.Add(unlinkedText);
            unlinkedGrid.Children.Add(linkedGames);

            var unlinkedNote = new Border { Child = unlinkedGrid };
            unlinkedNote.Classes.AddRange(new[] { "note", "warn" });
            unlinkedNote.Bind(Visual.IsVisibleProperty, new Binding("ShowsGameNotLinked"));
            lists.Children.Add(unlinkedNote);

            var busyText = new TextBlock { Text = "Reading the original wrestlers…", FontSize = 13 };
            busyText.Classes.Add("muted");
            busyText.Bind(Visual.IsVisibleProperty, new Binding("ShowsGameReading"));
            lists.Children.Add(busyText);

            var wrestlers = new ListBox();
            wrestlers.Classes.AddRange(new[] { "choices", "tiles" });
            wrestlers.Bind(ItemsControl.ItemsSourceProperty, new Binding("GameRows"));
            wrestlers.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedGame"));
            wrestlers.Bind(Visual.IsVisibleProperty, new Binding("ShowsGameRows"));
            wrestlers.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)XamlClosure_22.Build_5(services));
            wrestlers.ItemTemplate = new FuncDataTemplate<GamePictureRow>((_, _) => (Control)XamlClosure_22.Build_6(services));
            lists.Children.Add(wrestlers);

            main.Children.Add(listScroll);
            return main;
        }

        /// <summary>
        /// Both side panels are stacked in a single Panel, so only the flags decide which one
        /// shows; if both flags were true they would overlap, and the game panel, added second,
        /// would draw on top.
        /// </summary>
        private static DockPanel CreateSideColumn(PicturesView view)
        {
            var side = new DockPanel();
            side.Classes.Add("side");

            var search = new TextBox { PlaceholderText = "Search", Margin = new Thickness(0, 0, 0, 14) };
            DockPanel.SetDock(search, Dock.Top);
            search.Classes.Add("sidesearch");
            search.Bind(TextBox.TextProperty, new Binding("Search"));
            side.Children.Add(search);

            var panels = new Panel();
            // HasSelected is bound on the outer side panel and again on the details stack inside
            // it, so both bindings have to be true before the details appear.
            panels.Children.Add(CreateSidePanel("HasSelected", CreatePictureDetails(view)));
            panels.Children.Add(CreateSidePanel("HasGameSelected", CreateGamePictureDetails(view)));
            side.Children.Add(panels);
            return side;
        }

        /// <summary>
        /// Lays out the details for a custom picture: a preview with its caption, an optional
        /// problem note, the list of users and a column of file actions.
        /// </summary>
        private static StackPanel CreatePictureDetails(PicturesView view)
        {
            var details = new StackPanel();
            details.Bind(Visual.IsVisibleProperty, new Binding("HasSelected"));
            details.Children.Add(CreatePreview(view, "Selected.Caption", false));

            var warningText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
            warningText.Bind(TextBlock.TextProperty, new Binding("Selected.Problem"));

            var warningNote = new Border { Margin = new Thickness(0, 12, 0, 0), Child = warningText };
            warningNote.Classes.AddRange(new[] { "note", "warn" });
            // When Selected is null the path cannot resolve, and without the fallback the binding
            // would leave IsVisible at its default of true; the fallback keeps the note hidden
            // while nothing is selected.
            warningNote.Bind(Visual.IsVisibleProperty, new Binding("Selected.HasProblem") { FallbackValue = false });
            details.Children.Add(warningNote);

            details.Children.Add(CreateUsedBy());

            var actions = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            actions.Classes.Add("actions");
            actions.Children.Add(CreateCommandButton("Open its folder", "OpenFolderCommand", "line"));

            var replaceButton = new Button { Content = "Replace the file…" };
            replaceButton.Classes.Add("line");
            // Replacing a file goes through a handler on the view rather than a bound command,
            // unlike the other actions in this column.
            replaceButton.Click += view.OnReplace;
            actions.Children.Add(replaceButton);

            actions.Children.Add(CreateCommandButton("Duplicate", "AskDuplicateCommand", "line"));
            actions.Children.Add(CreateCommandButton("Rename", "AskRenameCommand", "line"));
            // This only asks for deletion; the actual delete runs later from the overlay's
            // ConfirmDeleteCommand, and DeleteAsked decides when that overlay is shown.
            actions.Children.Add(CreateCommandButton("Delete", "AskDeleteCommand", "line", "danger"));
            details.Children.Add(actions);
            return details;
        }

        /// <summary>
        /// Lays out the details for a game picture, which only offers a preview, its users and
        /// export to PNG, with a note that appears once HasSaved is true.
        /// </summary>
        private static StackPanel CreateGamePictureDetails(PicturesView view)
        {
            var details = new StackPanel();
            details.Bind(Visual.IsVisibleProperty, new Binding("HasGameSelected"));
            // Passing true here turns off bitmap smoothing, so small game images scale up with
            // sharp pixel edges.
            details.Children.Add(CreatePreview(view, "SelectedGame.Caption", true));
            details.Children.Add(CreateUsedBy());

            var export = new StackPanel { Spacing = 12, Margin = new Thickness(0, 12, 0, 0) };

            var saveButton = new Button { Content = "Save as PNG…" };
            saveButton.Classes.Add("accent");
            saveButton.Click += view.OnSaveGame;
            saveButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            saveButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            export.Children.Add(saveButton);

            // The text is cut off with an ellipsis rather than wrapped, so a long saved line stays
            // on one row next to the folder button.
            var savedText = new TextBlock
            {
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            savedText.Bind(TextBlock.TextProperty, new Binding("SavedLine"));
            savedText.Classes.Add("good");

            var openFolder = CreateCommandButton("Open its folder", "OpenSavedFolderCommand", "outline", "small");
            Grid.SetColumn(openFolder, 1);

            var savedGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("1*,Auto"), ColumnSpacing = 10 };
            savedGrid.Children.Add(savedText);
            savedGrid.Children.Add(openFolder);

            var savedNote = new Border { Child = savedGrid };
            savedNote.Classes.AddRange(new[] { "note", "good" });
            savedNote.Bind(Visual.IsVisibleProperty, new Binding("HasSaved"));
            export.Children.Add(savedNote);

            details.Children.Add(export);
            return details;
        }

        /// <summary>
        /// The title and the confirm button's text are both bound, so one dialog can serve several
        /// naming actions that open the Naming overlay, such as the duplicate and rename requests.
        /// </summary>
        private static StackPanel CreateNameDialog()
        {
            var heading = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            heading.Classes.Add("h1");
            heading.Bind(TextBlock.TextProperty, new Binding("NameTitle"));

            var caption = new TextBlock { Text = "NAME" };
            caption.Classes.Add("cap");

            // The box caps typing at 150 characters, and the .png suffix is a separate text block
            // beside it, so the suffix is not part of the bound DialogName.
            var nameBox = new TextBox { MaxLength = 150 };
            nameBox.Bind(TextBox.TextProperty, new Binding("DialogName"));

            var extension = new TextBlock { Text = ".png", VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(extension, 1);
            extension.Classes.Add("muted");

            var nameRow = new Grid { ColumnDefinitions = new ColumnDefinitions("1*,Auto"), ColumnSpacing = 8 };
            nameRow.Children.Add(nameBox);
            nameRow.Children.Add(extension);

            var noteText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
            noteText.Bind(TextBlock.TextProperty, new Binding("NameProblem"));

            var note = new Border { Child = noteText };
            note.Classes.AddRange(new[] { "note", "warn" });
            note.Bind(Visual.IsVisibleProperty, new Binding("HasNameProblem"));

            var fields = new StackPanel { Spacing = 6 };
            fields.Children.Add(caption);
            fields.Children.Add(nameRow);
            fields.Children.Add(note);

            var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
            error.Classes.Add("bad");
            error.Bind(TextBlock.TextProperty, new Binding("DialogError"));
            // The text and the visibility both come from DialogError, and the converter hides the
            // line when the value is null or empty, so an empty error leaves no blank space.
            error.Bind(Visual.IsVisibleProperty, new Binding("DialogError") { Converter = StringConverters.IsNotNullOrEmpty });

            var saveButton = new Button();
            saveButton.Classes.Add("accent");
            saveButton.Bind(ContentControl.ContentProperty, new Binding("NameConfirm"));
            saveButton.Bind(Button.CommandProperty, new Binding("ConfirmNameCommand"));
            // A Button is only effectively enabled when IsEnabled is true and its command can run,
            // so the save button needs CanName and ConfirmNameCommand to agree.
            saveButton.Bind(InputElement.IsEnabledProperty, new Binding("CanName"));

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttons.Children.Add(CreateCommandButton("Cancel", "CancelNameCommand", "outline"));
            buttons.Children.Add(saveButton);

            var body = new StackPanel { Spacing = 14 };
            body.Children.Add(heading);
            body.Children.Add(fields);
            body.Children.Add(error);
            body.Children.Add(buttons);
            return body;
        }

        private static StackPanel CreateDeleteDialog(PicturesView view)
        {
            var heading = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            heading.Classes.Add("h1");
            // The name is placed into the format, so a Selected.Name of hero reads "Delete hero
            // from the tool?".
            heading.Bind(TextBlock.TextProperty, new Binding("Selected.Name") { StringFormat = "Delete {0} from the tool?" });

            var confirmText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            confirmText.Foreground = FindStaticResource(view, "VText2") as IBrush;
            confirmText.Bind(TextBlock.TextProperty, new Binding("DeleteText"));

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttons.Children.Add(CreateCommandButton("Cancel", "CancelDeleteCommand", "outline"));
            buttons.Children.Add(CreateCommandButton("Delete", "ConfirmDeleteCommand", "redfill"));

            var body = new StackPanel { Spacing = 14 };
            body.Children.Add(heading);
            body.Children.Add(confirmText);
            body.Children.Add(buttons);
            return body;
        }

        /// <summary>
        /// The command, arrow and title paths are passed in, so one builder makes the headers for
        /// both groups; each header hides along with the list area when HasGroups is false.
        /// </summary>
        private static Button CreateGroupHead(string commandPath, string arrowPath, string titlePath)
        {
            var head = new Button();
            head.Classes.Add("grouphead");
            head.Bind(Button.CommandProperty, new Binding(commandPath));
            head.Bind(Visual.IsVisibleProperty, new Binding("HasGroups"));
            head.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            head.VerticalContentAlignment = VerticalAlignment.Stretch;
            head.Padding = new Thickness(0, 2, 0, 2);
            head.Cursor = new Cursor(StandardCursorType.Hand);

            var arrow = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            arrow.Bind(TextBlock.TextProperty, new Binding(arrowPath));
            arrow.Classes.Add("muted");

            var title = new TextBlock();
            title.Classes.Add("cap");
            title.Bind(TextBlock.TextProperty, new Binding(titlePath));

            // A transparent background, unlike a null one, makes the whole panel hit-testable in
            // Avalonia, so the gaps between the arrow and the title still belong to the clickable
            // header.
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Background = Brushes.Transparent };
            line.Children.Add(arrow);
            line.Children.Add(title);

            var capline = new Border { Margin = new Thickness(0) };
            capline.Classes.Add("capline");

            var content = new StackPanel { Spacing = 6, Background = Brushes.Transparent };
            content.Children.Add(line);
            content.Children.Add(capline);
            head.Content = content;
            return head;
        }

        /// <summary>
        /// Wraps the content in a scroller that scrolls only up and down, so wide content is fitted
        /// to the panel width while a tall details column can scroll; visiblePath decides whether
        /// the panel shows.
        /// </summary>
        private static Border CreateSidePanel(string visiblePath, Control content)
        {
            var scroll = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = content
            };

            var panel = new Border { Child = scroll };
            panel.Classes.Add("sidepanel");
            panel.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
            return panel;
        }

        /// <summary>
        /// Both previews bind the image to Big on the root DataContext and only the caption path
        /// differs, so the view model keeps a single big image for whichever item is selected.
        /// </summary>
        private static Border CreatePreview(PicturesView view, string captionPath, bool pixelated)
        {
            // The 30 top margin keeps the image below the caption, which shares the same Panel and
            // is pinned to the top left over the image area.
            var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(10, 30, 10, 10) };
            image.Bind(Image.SourceProperty, new Binding("Big"));
            if (pixelated)
                RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);

            var caption = new TextBlock
            {
                FontSize = 11.5,
                Margin = new Thickness(10, 8, 10, 8),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            caption.Bind(TextBlock.TextProperty, new Binding(captionPath));
            caption.Classes.Add("muted");

            // MaxHeight caps the preview at 280, and ClipToBounds keeps the scaled image inside
            // the border's bounds.
            return new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF141416),
                BorderBrush = FindStaticResource(view, "VLine") as IBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                MaxHeight = 280,
                Child = new Panel { Children = { image, caption } }
            };
        }

        /// <summary>
        /// Both details panels use this builder, and binding DataContext to UsedBy gives the
        /// UsedByView that object as its own context in place of the page's view model.
        /// </summary>
        private static UsedByView CreateUsedBy()
        {
            var usedBy = new UsedByView { Margin = new Thickness(0, 12, 0, 0) };
            usedBy.Bind(StyledElement.DataContextProperty, new Binding("UsedBy"));
            return usedBy;
        }

        /// <summary>
        /// The overlay is a full-size Border with a background, so it takes pointer input over the
        /// whole page and blocks the controls underneath while the centered dialog, a fixed 480
        /// wide, is shown.
        /// </summary>
        private static Border CreateOverlay(string visiblePath, Control body)
        {
            var dialog = new Border
            {
                Width = 480,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(26, 24, 26, 24),
                Child = body
            };
            dialog.Classes.Add("dialog");

            var overlay = new Border { Background = new ImmutableSolidColorBrush(0xA8000000), Child = dialog };
            overlay.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
            return overlay;
        }

        /// <summary>
        /// The params array lets callers pass any number of style classes, none included, and the
        /// command is resolved by path against the DataContext.
        /// </summary>
        private static Button CreateCommandButton(string content, string commandPath, params string[] classes)
        {
            var button = new Button { Content = content };
            button.Classes.AddRange(classes);
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            return button;
        }

        /// <summary>
        /// Looks a resource up once, at build time, first through the view's own resource chain and
        /// then through the application's, and returns null if neither has the key; since the
        /// result is read once, a later change to the resource does not reach the controls that
        /// used it.
        /// </summary>
        private static object? FindStaticResource(PicturesView view, string key)
        {
            if (view.TryFindResource(key, out var value))
                return value;
            if (Application.Current is { } app && app.TryFindResource(key, out value))
                return value;
            return null;
        }
    }
}
