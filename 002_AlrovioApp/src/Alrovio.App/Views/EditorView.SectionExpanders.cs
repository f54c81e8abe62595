/*
 * Builds the editor's section list in code: an outer stack panel and, for each section, an
 * expander whose header, row list, hint and action button are bound by path to the section object
 * in the inherited DataContext. The row list picks a view factory by the runtime type of each row
 * item. The styled properties let a host set chart assets, a preview player, the chart folder, an
 * import task and whether the score editor shows, and they take part in Avalonia binding and
 * change notification.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Alrovio.App.ViewModels;
using Alrovio.Core;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using Avalonia.Markup.Xaml.Templates;
using System.Text.Json;

namespace Alrovio.App.Views;

public partial class EditorView : UserControl
{
    /// <summary>
    /// Registered as styled properties on EditorView, so values can be set from styles or bindings
    /// and changes raise property-changed notifications.
    /// </summary>
    public static readonly StyledProperty<JsonAssets.ChartAssets?> AssetsProperty =
        AvaloniaProperty.Register<EditorView, JsonAssets.ChartAssets?>(nameof(Assets));
    public static readonly StyledProperty<LcPreviewPlayer?> LcPreviewProperty =
        AvaloniaProperty.Register<EditorView, LcPreviewPlayer?>(nameof(LcPreview));
    public static readonly StyledProperty<string?> ChartFolderProperty =
        AvaloniaProperty.Register<EditorView, string?>(nameof(ChartFolder));
    /// <summary>
    /// Holds the task object itself, not its result; assigning a different task replaces the stored
    /// one and raises a change.
    /// </summary>
    public static readonly StyledProperty<System.Threading.Tasks.Task<bool>?> EnsureImportedProperty =
        AvaloniaProperty.Register<EditorView, System.Threading.Tasks.Task<bool>?>(nameof(EnsureImported));
    /// <summary>
    /// Unset, this is false, so the score editor is hidden until a host sets it.
    /// </summary>
    public static readonly StyledProperty<bool> ShowScoreEditorProperty =
        AvaloniaProperty.Register<EditorView, bool>(nameof(ShowScoreEditor), defaultValue: false);
    public JsonAssets.ChartAssets? Assets
    {
        get => GetValue(AssetsProperty);
        set => SetValue(AssetsProperty, value);
    }
    public LcPreviewPlayer? LcPreview
    {
        get => GetValue(LcPreviewProperty);
        set => SetValue(LcPreviewProperty, value);
    }
    public string? ChartFolder
    {
        get => GetValue(ChartFolderProperty);
        set => SetValue(ChartFolderProperty, value);
    }
    public System.Threading.Tasks.Task<bool>? EnsureImported
    {
        get => GetValue(EnsureImportedProperty);
        set => SetValue(EnsureImportedProperty, value);
    }

    public bool ShowScoreEditor
    {
        get => GetValue(ShowScoreEditorProperty);
        set => SetValue(ShowScoreEditorProperty, value);
    }

    /// <summary>
    /// Gives each section 10 units of vertical space from its neighbours.
    /// </summary>
    private Control BuildSectionsPanel()
    {
        return new StackPanel { Spacing = 10 };
    }

    /// <summary>
    /// The bindings have no explicit source, so they resolve against whatever DataContext the
    /// expander receives, usually the section item it is templated for.
    /// </summary>
    private Control BuildSectionExpander()
    {
        var header = new TextBlock();
        header.Classes.Add("cap");
        // The Title is passed through the UpperText converter before display.
        header.Bind(TextBlock.TextProperty, new Binding("Title") { Converter = UpperText.Instance });
        header.TextWrapping = TextWrapping.Wrap;

        var rows = new ItemsControl();
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // FuncTemplate calls BuildRowsPanel for each ItemsControl it is used by, so no panel is
        // shared between sections.
        rows.ItemsPanel = new FuncTemplate<Panel?>(BuildRowsPanel);
        // Avalonia tries data templates in order and uses the first whose type matches the row, so
        // if one row type derives from another listed here, this order decides which view it gets.
        rows.DataTemplates.Add(new FuncDataTemplate<InfoRow>((_, _) => CreateInfoRowView()));
        rows.DataTemplates.Add(new FuncDataTemplate<JoinRow>((_, _) => CreateJoinRowView()));
        rows.DataTemplates.Add(new FuncDataTemplate<UnusedRow>((_, _) => CreateUnusedRowView()));
        rows.DataTemplates.Add(new FuncDataTemplate<TextRow>((_, _) => CreateTextRowView()));
        rows.DataTemplates.Add(new FuncDataTemplate<NumberRow>((_, _) => CreateNumberRowView()));
        rows.DataTemplates.Add(new FuncDataTemplate<ChoiceRow>((_, _) => CreateChoiceRowView()));
        rows.DataTemplates.Add(new FuncDataTemplate<PickRow>((_, _) => CreatePickRowView()));
        rows.DataTemplates.Add(new FuncDataTemplate<SetRow>((_, _) => CreateSetRowView()));
        rows.DataTemplates.Add(new FuncDataTemplate<AreasRow>((_, _) => CreateAreasRowView()));
        rows.DataTemplates.Add(new FuncDataTemplate<SwitchRow>((_, _) => CreateSwitchRowView()));
        rows.DataTemplates.Add(new FuncDataTemplate<FrameRow>((_, _) => CreateFrameRowView()));
        rows.DataTemplates.Add(new FuncDataTemplate<SpanRow>((_, _) => CreateSpanRowView()));
        rows.DataTemplates.Add(new FuncDataTemplate<WindowRow>((_, _) => CreateWindowRowView()));
        rows.DataTemplates.Add(new FuncDataTemplate<SoundRow>((_, _) => CreateSoundRowView()));
        rows.DataTemplates.Add(new FuncDataTemplate<CameraKeyRow>((_, _) => CreateCameraKeyRowView()));

        var hint = new TextBlock();
        hint.Classes.Add("hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        // HasHint alone decides visibility; the Hint text does not hide the block when it is
        // empty.
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
        hint.TextWrapping = TextWrapping.Wrap;

        var action = new Button();
        action.Classes.Add("outline");
        action.Classes.Add("small");
        action.HorizontalAlignment = HorizontalAlignment.Left;
        action.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
        // Clicks go to the bound ActionCommand; with HasAction false the button is not shown at
        // all.
        action.Bind(Button.CommandProperty, new Binding("ActionCommand"));
        action.Bind(Visual.IsVisibleProperty, new Binding("HasAction"));

        // Sections start expanded, and stretching both the expander and its content lets rows use
        // the full available width.
        return new Expander
        {
            IsExpanded = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Header = header,
            Content = new StackPanel
            {
                Spacing = 8,
                Children = { rows, hint, action },
            },
        };
    }

    /// <summary>
    /// Rows are 9 units apart, slightly looser than the 8 between the rows, hint and button.
    /// </summary>
    private Panel? BuildRowsPanel()
    {
        return new StackPanel { Spacing = 9 };
    }
}
