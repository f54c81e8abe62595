/*
 * Builds, entirely in code, the collapsible editor section used by the wrestler editor.
 * BuildSectionExpander returns an Expander whose header and body are bound by path to properties
 * of whatever data context it receives, so one builder serves every section. The header shows the
 * title, optional input chips and a summary. The body shows an optional hint, a list of
 * heterogeneous editing rows and an add button, with each row type mapped to its own Build method.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class WrestlerEditorView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the view's markup; the section expanders are created separately by
    /// BuildSectionExpander, which sets no data context of its own.
    /// </summary>
    public WrestlerEditorView() => InitializeComponent();

    /// <summary>
    /// Every binding here has only a path, so it resolves against the data context the expander
    /// inherits when it is used as an item or content, normally a section view model.
    /// </summary>
    private Control BuildSectionExpander()
    {
        var expander = new Expander
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // Two-way on IsExpanded would depend on the property's default binding mode; this keeps
        // the view model's flag and the expander's open state in step.
        expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded"));
        expander.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        // Header: title, input chips, spacer, summary.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            ColumnSpacing = 10,
        };

        var title = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Classes.Add("cap");
        // Title is passed through UpperText.Instance before display; the "cap" class lets styles
        // target this text block.
        title.Bind(TextBlock.TextProperty, new Binding("Title") { Converter = UpperText.Instance });
        header.Children.Add(title);

        // Each InputChip item gets a fresh control from BuildInputChip; the lambda ignores the
        // item, so the chip control reads its values through its own data context.
        var chips = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = new FuncTemplate<Panel?>(BuildChipsPanel),
            ItemTemplate = new FuncDataTemplate<InputChip>((_, _) => BuildInputChip()),
        };
        // The title stays in the default column 0, so the star column 2 is an empty spacer that
        // pushes the summary in column 3 to the right edge.
        Grid.SetColumn(chips, 1);
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chips"));
        chips.Bind(Visual.IsVisibleProperty, new Binding("HasChips"));
        header.Children.Add(chips);

        var summary = new TextBlock
        {
            FontSize = 11.5,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFA3A3AA)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(summary, 3);
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        header.Children.Add(summary);

        expander.Header = header;

        // Body: hint, editing rows, add button.
        var body = new StackPanel { Spacing = 8 };

        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        hint.Classes.Add("hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
        body.Children.Add(hint);

        var rows = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildRowsPanel),
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // Rows are matched against these templates in the order added, and the first template
        // whose type the item is an instance of wins, so adding a row class means adding its
        // template here.
        rows.DataTemplates.Add(new FuncDataTemplate<InfoRow>((_, _) => BuildInfoRow()));
        rows.DataTemplates.Add(new FuncDataTemplate<UnusedRow>((_, _) => BuildUnusedRow()));
        rows.DataTemplates.Add(new FuncDataTemplate<TextRow>((_, _) => BuildTextRow()));
        rows.DataTemplates.Add(new FuncDataTemplate<NameRow>((_, _) => BuildNameRow()));
        rows.DataTemplates.Add(new FuncDataTemplate<DigitsBox>((_, _) => BuildDigitsBox()));
        rows.DataTemplates.Add(new FuncDataTemplate<HeightRow>((_, _) => BuildHeightRow()));
        rows.DataTemplates.Add(new FuncDataTemplate<WeightRow>((_, _) => BuildWeightRow()));
        rows.DataTemplates.Add(new FuncDataTemplate<NumberRow>((_, _) => BuildNumberRow()));
        rows.DataTemplates.Add(new FuncDataTemplate<ChoiceRow>((_, _) => BuildChoiceRow()));
        rows.DataTemplates.Add(new FuncDataTemplate<VoicePartRow>((_, _) => BuildVoicePartRow()));
        rows.DataTemplates.Add(new FuncDataTemplate<SegmentRow>((_, _) => BuildSegmentRow()));
        rows.DataTemplates.Add(new FuncDataTemplate<SlotRow>((_, _) => BuildSlotRow()));
        rows.DataTemplates.Add(new FuncDataTemplate<MovePicker>((_, _) => BuildMovePicker()));
        rows.DataTemplates.Add(new FuncDataTemplate<ComboStepRow>((_, _) => BuildComboStepRow()));
        rows.DataTemplates.Add(new FuncDataTemplate<ButtonRow>((_, _) => BuildButtonRow()));
        rows.DataTemplates.Add(new FuncDataTemplate<MoveRow>((_, _) => BuildMoveRow()));
        rows.DataTemplates.Add(new FuncDataTemplate<SwitchRow>((_, _) => BuildSwitchRow()));
        body.Children.Add(rows);

        // The 180 left margin indents the button away from the row labels; its visibility, text
        // and command all come from the section view model.
        var addButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(180, 2, 0, 0),
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
            BorderBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF4A4A50)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 4, 12, 4),
            FontSize = 12.5,
        };
        addButton.Bind(ContentControl.ContentProperty, new Binding("AddLabel"));
        addButton.Bind(Button.CommandProperty, new Binding("AddCommand"));
        addButton.Bind(Visual.IsVisibleProperty, new Binding("CanAdd"));
        body.Children.Add(addButton);

        // The body is only laid out when the expander is open, but its bindings are set up now for
        // every section.
        expander.Content = body;
        return expander;
    }
}
