/*
 * Builds the fly-in library page entirely in code as an Avalonia control tree, and binds every
 * dynamic value by property name to the inherited DataContext. BuildLayout first adds local
 * styles, then builds the tile list, the side panel for the selected item, and two modal overlays,
 * and stacks them in one Panel. Three preview sections, one in the side panel and two in the
 * create dialog, come from the same static helpers (Frame, Stage, PickerButton, PlayButton), which
 * take a path prefix such as "Fly" or "StartFly". A NameScope collects the named controls while
 * the tree is built, and is attached to the control and completed only after Content is set.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class FlyInsView : UserControl
{
    /// <summary>
    /// Holds the side panel's over-picker button; BuildLayout assigns it before the constructor
    /// returns, and the null! initializer only silences the nullable warning until then.
    /// </summary>
    private Button OverButton = null!;

    /// <summary>
    /// DataContext is not set here, so every binding in the tree resolves against whatever
    /// DataContext this control inherits or is given later.
    /// </summary>
    public FlyInsView()
    {
        // The whole visual tree, styles and name scope come from this one call; there is no
        // separate markup load.
        BuildLayout();
    }

    /// <summary>
    /// The order of steps matters in two places: a named control must be registered in scope before
    /// scope.Complete at the end, and Content must be assigned before the name scope is attached.
    /// </summary>
    void BuildLayout()
    {
        // Names are collected here while the tree is built, but lookups through this control only
        // see them after NameScope.SetNameScope at the end of the method.
        var scope = new NameScope();

        // Matches the Button instances created by BuildStartTile, which carry the "start" class;
        // the 5 px right and bottom margin is the gap between tiles in their wrap panel.
        var startStyle = new Style(x => x.OfType<Button>().Class("start"));
        startStyle.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        startStyle.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        startStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 6)));
        startStyle.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 5, 5)));
        startStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#1D1D20")));
        startStyle.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Brush.Parse("#2F2F33")));
        startStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
        startStyle.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)));
        startStyle.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        Styles.Add(startStyle);

        // Pointer-over colours are set on the template part named PART_ContentPresenter, not on
        // the Button itself, so this selector only takes effect when the button's template has a
        // ContentPresenter with that name.
        var startHoverStyle = new Style(x => x.OfType<Button>().Class("start").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        // StaticResource is looked up once, when the style is built; if the key is missing, the
        // setter receives null.
        startHoverStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, StaticResource("VPanel2")));
        startHoverStyle.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, StaticResource("VLine")));
        Styles.Add(startHoverStyle);

        // Added after the hover style and aimed at the same template part, so when a start tile is
        // both "on" and under the pointer, the later style's highlight wins and the chosen tile
        // stays marked.
        var startOnStyle = new Style(x => x.OfType<Button>().Class("start").Class("on")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        startOnStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brush.Parse("#24364F")));
        startOnStyle.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, StaticResource("VAccent")));
        Styles.Add(startOnStyle);

        // Used by the Key helper for the label column of the detail grid; the "value" style below
        // serves the Value helper in the same way.
        var keyStyle = new Style(x => x.OfType<TextBlock>().Class("key"));
        keyStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 13.5));
        keyStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, StaticResource("VText2")));
        Styles.Add(keyStyle);

        var valueStyle = new Style(x => x.OfType<TextBlock>().Class("value"));
        valueStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 13.5));
        Styles.Add(valueStyle);

        // library list
        var groupToggle = new ToggleButton
        {
            Name = "GroupToggle",
            Classes = { "grouphead" },
            IsChecked = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(0, 2),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Registered so that the name "GroupToggle" can be resolved through this control once the
        // scope is attached at the end of BuildLayout.
        scope.Register("GroupToggle", groupToggle);
        // The toggle's content is a caret, the heading bound to YoursHeading, and a divider line;
        // clicking anywhere on it flips IsChecked, which hides or shows the tile list further
        // down.
        groupToggle.Content = new StackPanel
        {
            Spacing = 6,
            Background = Brushes.Transparent,
            Children =
            {
                new StackPanel
                {
                    // The inner row places the caret and the heading text side by side, with a
                    // transparent background so the whole row is hit-testable for the toggle.
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Background = Brushes.Transparent,
                    Children =
                    {
                        new Panel
                        {
                            // Both caret glyphs occupy the same Panel cell; only one of them is
                            // visible at a time.
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new TextBlock
                                {
                                    // Shown while the toggle is checked; the next glyph binds
                                    // "!IsChecked", so each value of IsChecked shows exactly one
                                    // caret. Both bindings use the toggle as Source instead of the
                                    // DataContext.
                                    Text = "▾",
                                    FontSize = 11,
                                    Classes = { "muted" },
                                    [!Visual.IsVisibleProperty] = new Binding("IsChecked") { Source = groupToggle },
                                },
                                new TextBlock
                                {
                                    Text = "▸",
                                    FontSize = 11,
                                    Classes = { "muted" },
                                    [!Visual.IsVisibleProperty] = new Binding("!IsChecked") { Source = groupToggle },
                                },
                            },
                        },
                        new TextBlock { Classes = { "cap" }, [!TextBlock.TextProperty] = new Binding("YoursHeading") },
                    },
                },
                new Border { Classes = { "capline" }, Margin = new Thickness(0) },
            },
        };

        // The first two children dock to the top, and the ScrollViewer added last takes the
        // remaining height, because DockPanel fills with its last child by default.
        var main = new DockPanel
        {
            Classes = { "main" },
            Children =
            {
                new Button
                {
                    // The "+ Create new" button binds CreateNewCommand on the page DataContext,
                    // and its accent border colour comes from the VAccent resource.
                    [DockPanel.DockProperty] = Dock.Top,
                    Classes = { "outline" },
                    Content = "+ Create new",
                    [!Button.CommandProperty] = new Binding("CreateNewCommand"),
                    [TemplatedControl.BorderBrushProperty] = StaticResource("VAccent"),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 14, 0, 18),
                },
                new TextBox
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Classes = { "narrowsearch" },
                    [!TextBox.TextProperty] = new Binding("Search"),
                    PlaceholderText = "Search",
                    Margin = new Thickness(0, 0, 0, 4),
                },
                new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Margin = new Thickness(0, 14, 0, 0),
                    Content = new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new StackPanel
                            {
                                // The whole "yours" section disappears when HasYours is false;
                                // inside it, the list's Panel is also tied to the toggle's
                                // IsChecked, so the heading can stay visible while the tiles
                                // collapse.
                                Spacing = 6,
                                [!Visual.IsVisibleProperty] = new Binding("HasYours"),
                                Children =
                                {
                                    groupToggle,
                                    new Panel
                                    {
                                        [!Visual.IsVisibleProperty] = new Binding("IsChecked") { Source = groupToggle },
                                        Children =
                                        {
                                            new ListBox
                                            {
                                                // Items come from Yours, and the selection is bound
                                                // to Selected; SelectedItem binds two-way by
                                                // default, so clicking a tile writes back to
                                                // Selected. The item template ignores its arguments
                                                // and builds a fresh tile, whose bindings resolve
                                                // against the FlyInRow item.
                                                Classes = { "choices", "tiles" },
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("Yours"),
                                                [!SelectingItemsControl.SelectedItemProperty] = new Binding("Selected"),
                                                ItemsPanel = new FuncTemplate<Panel?>(BuildFlyInTilesPanel),
                                                ItemTemplate = new FuncDataTemplate<FlyInRow>((_, _) => BuildFlyInTile()),
                                            },
                                        },
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };

        // side panel with the selected fly-in
        var overButton = PickerButton("Fly");
        // The name is set on the control and also registered in scope, so it can be found by name
        // after the scope is attached.
        overButton.Name = "OverButton";
        scope.Register("OverButton", overButton);
        // Keeps a direct reference to the same button that scope registers under "OverButton".
        OverButton = overButton;

        // Aligned bottom-right with a 10 px inset, so inside the frame it sits over the corner of
        // the stage picture.
        var sidePlay = PlayButton("Fly");
        sidePlay.HorizontalAlignment = HorizontalAlignment.Right;
        sidePlay.VerticalAlignment = VerticalAlignment.Bottom;
        sidePlay.Margin = new Thickness(0, 0, 10, 10);

        // Frame stacks its layers in one Panel in the given order: the stage is drawn first, then
        // the picker button at top-left and the play button at bottom-right on top of it, all
        // within a 220 px tall border.
        var sideFrame = Frame(220, Stage("Fly"), overButton, sidePlay);
        // Docking the frame to the top lets the details ScrollViewer added after it fill the rest
        // of the side DockPanel.
        DockPanel.SetDock(sideFrame, Dock.Top);

        var side = new DockPanel
        {
            Classes = { "side" },
            Children =
            {
                new TextBox
                {
                    // This box and the one in the main column both bind Search, so text typed in
                    // either one appears in the other.
                    [DockPanel.DockProperty] = Dock.Top,
                    Classes = { "sidesearch" },
                    [!TextBox.TextProperty] = new Binding("Search"),
                    PlaceholderText = "Search",
                    Margin = new Thickness(0, 0, 0, 14),
                },
                new Panel
                {
                    Children =
                    {
                        new Border
                        {
                            // Both this Border and the DockPanel inside it bind HasSelected, so
                            // the detail content is hidden whenever nothing is selected.
                            Classes = { "sidepanel" },
                            [!Visual.IsVisibleProperty] = new Binding("HasSelected"),
                            Child = new ScrollViewer
                            {
                                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                Content = new DockPanel
                                {
                                    [!Visual.IsVisibleProperty] = new Binding("HasSelected"),
                                    Children =
                                    {
                                        sideFrame,
                                        new ScrollViewer
                                        {
                                            Content = new StackPanel
                                            {
                                                Spacing = 12,
                                                Margin = new Thickness(0, 14, 0, 0),
                                                Children =
                                                {
                                                    new Grid
                                                    {
                                                        // The 104 px label column and five Auto rows match
                                                        // the five Key/Value pairs below, each paired by row
                                                        // index 0 to 4. The grid is hidden while HasProblem
                                                        // is true, and the warning note after it shows
                                                        // ProblemText instead.
                                                        ColumnDefinitions = new ColumnDefinitions("104,*"),
                                                        RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
                                                        RowSpacing = 6,
                                                        [!Visual.IsVisibleProperty] = new Binding("!HasProblem"),
                                                        Children =
                                                        {
                                                            Key("Frames", 0),
                                                            Value("FramesText", 0),
                                                            Key("Keys", 1),
                                                            Value("KeysText", 1),
                                                            Key("Cuts", 2),
                                                            Value("CutsText", 2),
                                                            Key("Started from", 3),
                                                            Value("StartedFromText", 3),
                                                            Key("Saved", 4),
                                                            Value("SavedLong", 4),
                                                        },
                                                    },
                                                    WarnNote("HasProblem", "ProblemText"),
                                                    new UsedByView { [!StyledElement.DataContextProperty] = new Binding("UsedBy") },
                                                    new StackPanel
                                                    {
                                                        Classes = { "actions" },
                                                        Margin = new Thickness(0, 12, 0, 0),
                                                        Children =
                                                        {
                                                            new Button
                                                            {
                                                                // All five action commands resolve on the page
                                                                // DataContext, not on Selected; the classes here
                                                                // only set how each button looks.
                                                                Classes = { "accent", "act" },
                                                                Content = "Open",
                                                                [!Button.CommandProperty] = new Binding("OpenCommand"),
                                                            },
                                                            new Button
                                                            {
                                                                Classes = { "line" },
                                                                Content = "Open its folder",
                                                                [!Button.CommandProperty] = new Binding("OpenFolderCommand"),
                                                            },
                                                            new Button
                                                            {
                                                                Classes = { "line" },
                                                                Content = "Duplicate",
                                                                [!Button.CommandProperty] = new Binding("AskDuplicateCommand"),
                                                            },
                                                            new Button
                                                            {
                                                                Classes = { "line" },
                                                                Content = "Rename",
                                                                [!Button.CommandProperty] = new Binding("AskRenameCommand"),
                                                            },
                                                            new Button
                                                            {
                                                                Classes = { "line", "danger" },
                                                                Content = "Delete",
                                                                [!Button.CommandProperty] = new Binding("AskDeleteCommand"),
                                                            },
                                                        },
                                                    },
                                                },
                                            },
                                        },
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };

        // main and side get no Grid.Row or Grid.Column here, so unless styles set those
        // properties, both sit in cell (0,0) of this two-column, two-row grid.
        var library = new Grid
        {
            Classes = { "lib" },
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(26, 4, 26, 14),
            Children = { main, side },
        };
        // Adds the "narrow" class to the grid while the DataContext of the nearest ancestor Window
        // has IsNarrow true. Until the control is inside a Window, the binding has no source and
        // the class is not applied.
        library.BindClass("narrow", new Binding("DataContext.IsNarrow")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        }, null!);

        // new fly-in dialog
        var createDialog = Overlay("Creating", 800, new Thickness(22, 18), new StackPanel
        {
            Spacing = 14,
            Children =
            {
                new TextBlock { Classes = { "h1" }, Text = "A new fly-in" },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("400,*"),
                    ColumnSpacing = 16,
                    Children =
                    {
                        new StackPanel
                        {
                            // With the -5 px right margin on the ItemsControl, each 190 px start
                            // tile plus its 5 px margin takes 195 px in a 405 px wide area. That
                            // fits two tiles per row (390 px), since three would need 585 px.
                            Spacing = 6,
                            Children =
                            {
                                new TextBlock { Classes = { "cap" }, Text = "START FROM" },
                                new ItemsControl
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Starts"),
                                    Margin = new Thickness(0, 0, -5, 0),
                                    ItemsPanel = new FuncTemplate<Panel?>(BuildStartsPanel),
                                    ItemTemplate = new FuncDataTemplate<FlyInStart>((_, _) => BuildStartTile()),
                                },
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("16,*,Auto"),
                                    [!Visual.IsVisibleProperty] = new Binding("NeedsLink"),
                                    Margin = new Thickness(0, 4, 0, 0),
                                    Children =
                                    {
                                        new Ellipse { Classes = { "dot", "warn" }, VerticalAlignment = VerticalAlignment.Center },
                                        new TextBlock
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            Text = "Link the recomp to start from a game arena's.",
                                            FontSize = 13,
                                            TextWrapping = TextWrapping.Wrap,
                                            VerticalAlignment = VerticalAlignment.Center,
                                        },
                                        new Button
                                        {
                                            [Grid.ColumnProperty] = 2,
                                            Classes = { "outline", "small" },
                                            Content = "Linked games",
                                            [!Button.CommandProperty] = new Binding("ShowLinkedCommand"),
                                            Margin = new Thickness(10, 0, 0, 0),
                                        },
                                    },
                                },
                            },
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock { Classes = { "cap" }, [!TextBlock.TextProperty] = new Binding("StartHeading") },
                                Frame(230, Stage("StartFly"), PickerButton("StartFly")),
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 10,
                                    Children =
                                    {
                                        PlayButton("StartFly"),
                                        new TextBlock
                                        {
                                            FontSize = 13.5,
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Inlines =
                                            {
                                                new Run
                                                {
                                                    // The bold StartHeading and the StartLength in the
                                                    // secondary colour are separated by the literal " "
                                                    // inline between the two runs.
                                                    [!Run.TextProperty] = new Binding("StartHeading"),
                                                    FontWeight = FontWeight.SemiBold,
                                                },
                                                " ",
                                                new Run
                                                {
                                                    [!Run.TextProperty] = new Binding("StartLength"),
                                                    [TextElement.ForegroundProperty] = StaticResource("VText2"),
                                                },
                                            },
                                        },
                                    },
                                },
                                new TextBlock { Classes = { "cap" }, Text = "NAME", Margin = new Thickness(0, 4, 0, 0) },
                                NameBox(),
                                WarnNote("HasNameProblem", "NameProblem"),
                            },
                        },
                    },
                },
                ErrorText(),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children =
                    {
                        new Button
                        {
                            // Create can be disabled in two ways: through its command and through
                            // the CanCreate binding on IsEnabled. Both buttons are fixed at 110 px
                            // so they line up to the right.
                            Classes = { "outline" },
                            Content = "Cancel",
                            [!Button.CommandProperty] = new Binding("CancelCreateCommand"),
                            Width = 110,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                        },
                        new Button
                        {
                            Classes = { "accent" },
                            Content = "Create",
                            [!Button.CommandProperty] = new Binding("ConfirmCreateCommand"),
                            [!InputElement.IsEnabledProperty] = new Binding("CanCreate"),
                            Width = 110,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                        },
                    },
                },
            },
        });

        // duplicate / rename / delete dialog
        var actionDialog = Overlay("DialogOpen", 520, new Thickness(22, 20), new StackPanel
        {
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    // One overlay serves duplicate, rename and delete. The Naming and Deleting
                    // bindings switch which body is shown, and the title text comes from
                    // DialogTitle, cut with an ellipsis if it is too long.
                    Classes = { "h1" },
                    [!TextBlock.TextProperty] = new Binding("DialogTitle"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
                new StackPanel
                {
                    Spacing = 6,
                    [!Visual.IsVisibleProperty] = new Binding("Naming"),
                    Children =
                    {
                        new TextBlock { Classes = { "cap" }, Text = "NAME" },
                        NameBox(),
                        WarnNote("HasNameProblem", "NameProblem"),
                    },
                },
                new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    [TextBlock.ForegroundProperty] = StaticResource("VText2"),
                    [!Visual.IsVisibleProperty] = new Binding("Deleting"),
                    [!TextBlock.TextProperty] = new Binding("DeleteText"),
                },
                ErrorText(),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children =
                    {
                        new Button
                        {
                            // The three confirm buttons all bind ConfirmCommand and differ only in
                            // label, style and the flag that shows them (Deleting, Duplicating,
                            // Renaming). Duplicate and Rename are also disabled while CanName is
                            // false.
                            Classes = { "outline" },
                            Content = "Cancel",
                            [!Button.CommandProperty] = new Binding("CancelCommand"),
                        },
                        new Button
                        {
                            Classes = { "redfill" },
                            Content = "Delete",
                            [!Button.CommandProperty] = new Binding("ConfirmCommand"),
                            [!Visual.IsVisibleProperty] = new Binding("Deleting"),
                        },
                        new Button
                        {
                            Classes = { "accent" },
                            Content = "Duplicate",
                            [!Button.CommandProperty] = new Binding("ConfirmCommand"),
                            [!Visual.IsVisibleProperty] = new Binding("Duplicating"),
                            [!InputElement.IsEnabledProperty] = new Binding("CanName"),
                        },
                        new Button
                        {
                            Classes = { "accent" },
                            Content = "Rename",
                            [!Button.CommandProperty] = new Binding("ConfirmCommand"),
                            [!Visual.IsVisibleProperty] = new Binding("Renaming"),
                            [!InputElement.IsEnabledProperty] = new Binding("CanName"),
                        },
                    },
                },
            },
        });

        // Later children of the Panel draw above earlier ones, so both overlays cover the library
        // page. Their filled backgrounds take pointer input, so clicks on the darkened area do not
        // reach the library underneath.
        Content = new Panel
        {
            Children =
            {
                new PageScroll { Content = library },
                createDialog,
                actionDialog,
            },
        };

        // Attached only after Content is fully built, so both registered names are in the scope
        // before Complete marks it finished.
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Returns null when there is no current Application or the key is not found; callers pass that
    /// null straight into setters and property initialisers.
    /// </summary>
    static object? StaticResource(string key) => Application.Current?.FindResource(key);

    /// <summary>
    /// Leaves Grid.Column at its default of 0, the 104 px label column; the text is fixed rather
    /// than bound.
    /// </summary>
    static TextBlock Key(string text, int row) => new()
    {
        Classes = { "key" },
        Text = text,
        [Grid.RowProperty] = row,
    };

    /// <summary>
    /// Placed in column 1, the star column of the detail grid; the text binds to the given property
    /// path on the DataContext.
    /// </summary>
    static TextBlock Value(string path, int row) => new()
    {
        Classes = { "value" },
        [!TextBlock.TextProperty] = new Binding(path),
        [Grid.RowProperty] = row,
        [Grid.ColumnProperty] = 1,
    };

    /// <summary>
    /// Shared by the detail panel and both dialogs: the first path controls visibility, the second
    /// supplies the wrapped warning text, for example "HasNameProblem" and "NameProblem".
    /// </summary>
    static Border WarnNote(string visible, string text) => new()
    {
        Classes = { "note", "warn" },
        [!Visual.IsVisibleProperty] = new Binding(visible),
        Child = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(text),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
        },
    };

    /// <summary>
    /// Each dialog gets its own box, but both bind DialogName, so they show the same name;
    /// MaxLength limits typed input to 150 characters.
    /// </summary>
    static TextBox NameBox() => new()
    {
        [!TextBox.TextProperty] = new Binding("DialogName"),
        MaxLength = 150,
    };

    /// <summary>
    /// The IsNotNullOrEmpty converter hides the block when DialogError is null or "", so it takes
    /// no space in the dialog's stack until there is an error to show.
    /// </summary>
    static TextBlock ErrorText() => new()
    {
        Classes = { "bad" },
        [!TextBlock.TextProperty] = new Binding("DialogError"),
        TextWrapping = TextWrapping.Wrap,
        [!Visual.IsVisibleProperty] = new Binding("DialogError") { Converter = StringConverters.IsNotNullOrEmpty },
    };

    /// <summary>
    /// The outer Border fills the whole page with black at alpha A8, which is 168 of 255 or about
    /// 66% opacity. The inner "dialog" Border is centred at a fixed width, 800 for create and 520
    /// for the action dialog. The first argument names the bool property that shows the overlay.
    /// </summary>
    static Border Overlay(string visible, double width, Thickness padding, StackPanel content) => new()
    {
        Background = Brush.Parse("#A8000000"),
        [!Visual.IsVisibleProperty] = new Binding(visible),
        Child = new Border
        {
            Classes = { "dialog" },
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = padding,
            Child = content,
        },
    };

    /// <summary>
    /// The layers are added to one Panel, so each fills the frame and later layers draw over
    /// earlier ones. The border fixes the height, and ClipToBounds keeps overlaid content inside
    /// it.
    /// </summary>
    static Border Frame(double height, params Control[] layers)
    {
        var layered = new Panel();
        layered.Children.AddRange(layers);
        return new Border
        {
            Height = height,
            [Border.BorderBrushProperty] = StaticResource("VLine"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Child = layered,
        };
    }

    /// <summary>
    /// The preview prefix builds each path, so "Fly" binds Arena to "Fly.View.Drawn" and Shot to
    /// "Fly.View.Shot"; "StartFly" does the same for the create dialog's preview.
    /// </summary>
    static Border Stage(string preview) => new()
    {
        Background = Brushes.Black,
        ClipToBounds = true,
        Child = new ArenaView
        {
            [!ArenaView.ArenaProperty] = new Binding(preview + ".View.Drawn"),
            [!ArenaView.ShotProperty] = new Binding(preview + ".View.Shot"),
            [!ArenaView.LightsProperty] = new Binding(preview + ".View.Lights"),
            [!ArenaView.PlayingProperty] = new Binding(preview + ".View.Playing"),
            [!ArenaView.NoteProperty] = new Binding(preview + ".View.Note"),
        },
    };

    /// <summary>
    /// A click both runs the prefix's ShowOverPickerCommand and opens the attached flyout. The
    /// flyout's ChoicePickerView takes its DataContext from prefix + ".OverPicker", and the button
    /// label is the OverText run followed by a down-caret.
    /// </summary>
    static Button PickerButton(string preview) => new()
    {
        Classes = { "outline", "small" },
        [!Button.CommandProperty] = new Binding(preview + ".ShowOverPickerCommand"),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(10, 8, 0, 0),
        CornerRadius = new CornerRadius(12),
        Background = Brush.Parse("#E6232326"),
        Flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            FlyoutPresenterClasses = { "picker" },
            Content = new ChoicePickerView { [!StyledElement.DataContextProperty] = new Binding(preview + ".OverPicker") },
        },
        Content = new TextBlock
        {
            Inlines =
            {
                new Run { [!Run.TextProperty] = new Binding(preview + ".OverText") },
                new Run("  ⌄") { [TextElement.ForegroundProperty] = StaticResource("VText2") },
            },
        },
    };

    /// <summary>
    /// A 30 by 30 button with corner radius 15 is a circle; its content is the glyph bound from
    /// prefix + ".PlayGlyph" instead of fixed text.
    /// </summary>
    static Button PlayButton(string preview) => new()
    {
        Classes = { "accent" },
        Width = 30,
        Height = 30,
        CornerRadius = new CornerRadius(15),
        Padding = new Thickness(0),
        [!ContentControl.ContentProperty] = new Binding(preview + ".PlayGlyph"),
        FontSize = 11,
        [!Button.CommandProperty] = new Binding(preview + ".PlayCommand"),
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Tiles flow left to right and wrap to new rows as the main column narrows.
    /// </summary>
    static Panel BuildFlyInTilesPanel() => new WrapPanel();

    // one fly-in in the list: its picture, name, counts, tag and when it was saved
    static Control BuildFlyInTile() => new StackPanel
    {
        Width = 220,
        Spacing = 4,
        Children =
        {
            new Border
            {
                // The 124 px black box holds the thumbnail; UniformToFill fills the box and crops
                // whatever does not fit the box's shape, with clipping keeping it inside the
                // rounded border.
                Height = 124,
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                Background = Brushes.Black,
                Child = new Image { Stretch = Stretch.UniformToFill, [!Image.SourceProperty] = new Binding("Thumb") },
            },
            new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Binding("Name") },
            new TextBlock { Classes = { "muted" }, FontSize = 12.5, [!TextBlock.TextProperty] = new Binding("CountsTag") },
            new Border
            {
                Classes = { "needtag" },
                HorizontalAlignment = HorizontalAlignment.Left,
                [!Visual.IsVisibleProperty] = new Binding("IsDownloaded"),
                Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("DownloadedTag") },
            },
            new TextBlock { Classes = { "muted" }, FontSize = 12, [!TextBlock.TextProperty] = new Binding("SavedText") },
        },
    };

    /// <summary>
    /// Start tiles wrap inside the 400 px start-from column, two per row as worked out above.
    /// </summary>
    static Panel BuildStartsPanel() => new WrapPanel();

    // one fly-in to start from in the new fly-in dialog
    static Control BuildStartTile()
    {
        // Bindings here resolve against the FlyInStart item, so the command comes from the item's
        // Page property, and the "." path passes the item itself as the parameter to
        // PickStartCommand.
        var button = new Button
        {
            Classes = { "start" },
            Width = 190,
            [!Button.CommandProperty] = new Binding("Page.PickStartCommand"),
            [!Button.CommandParameterProperty] = new Binding("."),
            Content = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Binding("Name") },
                    new TextBlock { Classes = { "muted" }, FontSize = 12, [!TextBlock.TextProperty] = new Binding("Line") },
                },
            },
        };
        // Sets the "on" class while IsOn is true, which turns on the highlight style defined at
        // the top of BuildLayout.
        button.BindClass("on", new Binding("IsOn"), null!);
        return button;
    }
}
