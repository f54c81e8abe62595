/*
 * Builds the roster editor's whole visual tree in code: styles, a header, cards beside a turntable
 * preview, and a chooser overlay, all bound to the data context.
 */
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Alrovio.App.Views;

public partial class RosterEditorView : UserControl
{
    /// <summary>
    /// Takes the "narrow" class from the window's IsNarrow, which stacks the preview below the
    /// cards.
    /// </summary>
    private Grid Body;
    private ItemsControl CardsList;

    private static object FindAppResource(string key) => Application.Current?.FindResource(key);

    private void InitializeComponent()
    {
        Styles.Add(new Style(x => x.OfType<Grid>().Class("wr").Child().OfType<Border>().Class("view"))
        {
            Setters =
            {
                new Setter(Grid.ColumnProperty, 1),
                new Setter(WidthProperty, 340d),
                new Setter(MarginProperty, new Thickness(26, 0, 0, 0)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Grid>().Class("wr").Class("narrow").Child().OfType<StackPanel>().Class("parts"))
        {
            Setters =
            {
                new Setter(Grid.ColumnSpanProperty, 2),
            },
        });
        Styles.Add(new Style(x => x.OfType<Grid>().Class("wr").Class("narrow").Child().OfType<Border>().Class("view"))
        {
            Setters =
            {
                new Setter(Grid.ColumnProperty, 0),
                new Setter(Grid.RowProperty, 1),
                new Setter(Grid.ColumnSpanProperty, 2),
                new Setter(WidthProperty, double.NaN),
                new Setter(MarginProperty, new Thickness(0, 18, 0, 0)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("part"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF222225)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF2F2F33)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Border.PaddingProperty, new Thickness(16, 14, 16, 14)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("particon"))
        {
            Setters =
            {
                new Setter(WidthProperty, 64d),
                new Setter(HeightProperty, 64d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF151517)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("pill").Class("add"))
        {
            Setters =
            {
                new Setter(Button.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF4A4A52)),
                new Setter(Button.ForegroundProperty, FindAppResource("VMuted")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("slot"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, FindAppResource("VLine")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("slot").Class("warn"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF8A6A2A)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, FindAppResource("VPanel")),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF2F2F33)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Border.PaddingProperty, new Thickness(12)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("card").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF4A4A50)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("card").Class("on"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, FindAppResource("VAccent")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("tile"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, FindAppResource("VPanel")),
                new Setter(Button.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF2F2F33)),
                new Setter(Button.BorderThicknessProperty, new Thickness(1)),
                new Setter(Button.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(Button.PaddingProperty, new Thickness(6)),
                new Setter(MarginProperty, new Thickness(0, 0, 10, 10)),
                new Setter(VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("tile").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, FindAppResource("VPanel2")),
                new Setter(ContentPresenter.BorderBrushProperty, FindAppResource("VLine")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("tile").Class("on").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF24364F)),
                new Setter(ContentPresenter.BorderBrushProperty, FindAppResource("VAccent")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("tile").Class("on").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF2A3F5C)),
                new Setter(ContentPresenter.BorderBrushProperty, FindAppResource("VAccent")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("pick"))
        {
            Setters =
            {
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Button.PaddingProperty, new Thickness(10, 5, 10, 5)),
                new Setter(Button.BackgroundProperty, new ImmutableSolidColorBrush(0xFF1C1C1E)),
                new Setter(Button.BorderBrushProperty, FindAppResource("VLine")),
                new Setter(Button.BorderThicknessProperty, new Thickness(1)),
                new Setter(Button.CornerRadiusProperty, new CornerRadius(6)),
            },
        });

        var header = new DockPanel
        {
            [DockPanel.DockProperty] = Dock.Top,
            LastChildFill = false,
            Height = 48,
            Children =
            {
                new Button
                {
                    [DockPanel.DockProperty] = Dock.Left,
                    Classes = { "outline" },
                    Content = "‹ Wrestlers",
                    [!Button.CommandProperty] = new Binding("BackCommand"),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    [DockPanel.DockProperty] = Dock.Left,
                    [!TextBlock.TextProperty] = new Binding("Name"),
                    FontSize = 24,
                    FontWeight = FontWeight.ExtraBold,
                    Margin = new Thickness(14, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    [DockPanel.DockProperty] = Dock.Left,
                    [!TextBlock.TextProperty] = new Binding("AttireCountText"),
                    FontSize = 12.5,
                    Classes = { "muted" },
                    Margin = new Thickness(14, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new Button
                {
                    [DockPanel.DockProperty] = Dock.Right,
                    Classes = { "accent" },
                    Content = "Add to project…",
                    [!Button.CommandProperty] = new Binding("AddToProjectCommand"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                },
                new Button
                {
                    [DockPanel.DockProperty] = Dock.Right,
                    Classes = { "outline" },
                    Content = "Export as zip…",
                    [!Button.CommandProperty] = new Binding("ExportCommand"),
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };

        CardsList = new ItemsControl
        {
            Name = "CardsList",
            [!ItemsControl.ItemsSourceProperty] = new Binding("Cards"),
            ItemTemplate = new FuncDataTemplate<AttireCard>((card, _) => BuildCard(card)),
        };

        var partsPanel = new StackPanel
        {
            Classes = { "parts" },
            Spacing = 12,
            Children =
            {
                new WrapPanel
                {
                    Children =
                    {
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Cards"),
                            ItemsPanel = new FuncTemplate<Panel>(CreatePartsPanel),
                            ItemTemplate = new FuncDataTemplate<AttireCard>((card, _) => BuildPartTile(card)),
                        },
                        new Button
                        {
                            Classes = { "pill", "add" },
                            [!Button.CommandProperty] = new Binding("AddAttireCommand"),
                            [!IsVisibleProperty] = new Binding("CanAddAttire"),
                            Content = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("AddAttireText") { StringFormat = "+ {0}" },
                            },
                        },
                    },
                },
                CardsList,
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Checks"),
                    ItemTemplate = new FuncDataTemplate<DetailLine>((line, _) => BuildDetailLine(line)),
                },
            },
        };

        var viewBorder = new Border
        {
            Classes = { "view" },
            Height = 520,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TurntableView
            {
                [!DataContextProperty] = new Binding("Turntable"),
            },
        };

        Body = new Grid
        {
            Name = "Body",
            Classes = { "wr" },
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Children = { partsPanel, viewBorder },
        };
        Body.BindClass("narrow", new Binding("DataContext.IsNarrow")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        }, null);

        var main = new DockPanel
        {
            Margin = new Thickness(22, 16, 22, 16),
            Children =
            {
                header,
                new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Margin = new Thickness(0, 10, 0, 0),
                    Content = Body,
                },
            },
        };

        var openPicturesButton = new Button
        {
            Content = "Open Pictures",
            [!Button.CommandProperty] = new Binding("OpenPicturesCommand"),
            Classes = { "outline" },
        };

        var chooser = new Border
        {
            Background = new ImmutableSolidColorBrush(0xA8000000),
            [!IsVisibleProperty] = new Binding("ChooserOpen"),
            Child = new Border
            {
                Classes = { "dialog" },
                Width = 760,
                Height = 600,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(22, 18, 22, 18),
                Child = new DockPanel
                {
                    Children =
                    {
                        new Grid
                        {
                            [DockPanel.DockProperty] = Dock.Top,
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            ColumnSpacing = 12,
                            Children =
                            {
                                new TextBlock
                                {
                                    Classes = { "h1" },
                                    [!TextBlock.TextProperty] = new Binding("ChooserTitle"),
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                    VerticalAlignment = VerticalAlignment.Center,
                                },
                                new TextBox
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Width = 240,
                                    [!TextBox.TextProperty] = new Binding("ChooserSearch"),
                                    Watermark = "Search",
                                },
                            },
                        },
                        new Grid
                        {
                            [DockPanel.DockProperty] = Dock.Bottom,
                            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                            ColumnSpacing = 8,
                            Margin = new Thickness(0, 14, 0, 0),
                            Children =
                            {
                                openPicturesButton,
                                new Button
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Classes = { "outline" },
                                    Content = "Cancel",
                                    [!Button.CommandProperty] = new Binding("CancelChooserCommand"),
                                    Width = 110,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                },
                                new Button
                                {
                                    [Grid.ColumnProperty] = 3,
                                    Classes = { "accent" },
                                    Content = "Use this",
                                    [!Button.CommandProperty] = new Binding("ConfirmChooserCommand"),
                                    Width = 130,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                },
                            },
                        },
                        new ScrollViewer
                        {
                            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                            Margin = new Thickness(0, 12, 0, 0),
                            Content = new StackPanel
                            {
                                Spacing = 4,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Text = "Nothing found.",
                                        Classes = { "muted" },
                                        FontSize = 13,
                                        [!IsVisibleProperty] = new Binding("ChooserNothingFound"),
                                    },
                                    new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("ChooserGroups"),
                                        ItemTemplate = new FuncDataTemplate<ChooserGroup>((group, _) => BuildChooserGroup(group)),
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };

        Content = new Panel
        {
            Children = { main, chooser },
        };

        var nameScope = new NameScope();
        nameScope.Register("Body", Body);
        nameScope.Register("CardsList", CardsList);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
