/*
 * Builds in code the visual tree for one project card, made of two overlapping layers in a single
 * Panel. The filled layer shows when the item's IsFilled is true, and the dashed empty-slot layer
 * shows when its IsEmpty is true. Most bindings resolve against the card's own DataContext, the
 * slot item. Commands and the card height are bound through ViewModelBinding to the nearest
 * UserControl ancestor's DataContext instead. Each button that acts on a project passes the slot
 * item itself as its command parameter, so one shared command can tell which card was clicked.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Alrovio.Core.Helpers;
using Alrovio.App.ViewModels;
using Avalonia.Threading;

namespace Alrovio.App.Views;

public partial class ProjectsView : UserControl
{
    /// <summary>
    /// Prefixes the path with "DataContext." and resolves it on the nearest ancestor that is a
    /// UserControl, so "RemoveProjectCommand" becomes "DataContext.RemoveProjectCommand" on that
    /// control rather than a property of the card's item. The binding only resolves once the card
    /// is attached under such an ancestor.
    /// </summary>
    private static Binding ViewModelBinding(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

    /// <summary>
    /// Returns a fresh button tagged with the "outline" and "small" style classes, so any styles
    /// keyed on those class names apply to it.
    /// </summary>
    private static Button SmallButton()
    {
        var button = new Button();
        button.Classes.Add("outline");
        button.Classes.Add("small");
        return button;
    }

    /// <summary>
    /// Makes a 77-pixel-high dark tile for the thumbnail grid's given column. ClipToBounds keeps a
    /// child image inside the rounded 5-pixel corners.
    /// </summary>
    private static Border ThumbnailFrame(int column)
    {
        var frame = new Border
        {
            Height = 77,
            CornerRadius = new CornerRadius(5),
            Background = Brush.Parse("#141416"),
            ClipToBounds = true
        };
        Grid.SetColumn(frame, column);
        return frame;
    }

    /// <summary>
    /// Puts a small label in row 1 of the thumbnail grid, directly under the frame that shares its
    /// column in row 0.
    /// </summary>
    private static TextBlock Caption(string text, int column)
    {
        var caption = new TextBlock
        {
            Text = text,
            FontSize = 9.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 3, 0, 0)
        };
        caption.Classes.Add("cap");
        Grid.SetRow(caption, 1);
        Grid.SetColumn(caption, column);
        return caption;
    }

    /// <summary>
    /// Builds a chip whose text and visibility bind to the item's StatusText and HasStatus. It is
    /// called once for each layer, because a control can have only one parent and cannot be shared
    /// between the two layers.
    /// </summary>
    private static Border StatusChip()
    {
        var chip = new Border();
        chip.Classes.Add("slotchip");
        chip.Bind(IsVisibleProperty, new Binding("HasStatus"));
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        chip.Child = text;
        return chip;
    }

    /// <summary>
    /// Each call creates a new, independent control tree, so every card instance gets its own
    /// elements and bindings.
    /// </summary>
    private static Control BuildProjectCard()
    {
        var card = new Panel { Margin = new Thickness(0, 0, 12, 12) };
        // The height comes from the view-model level, so every card bound to the same ancestor
        // gets the same height.
        card.Bind(HeightProperty, ViewModelBinding("CardHeight"));

        var frame = new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(10),
            Background = Brush.Parse("#222225"),
            BorderBrush = Brush.Parse("#2F2F33"),
            BorderThickness = new Thickness(1)
        };
        // The filled frame and the empty-slot panel are siblings in the same Panel and overlap, so
        // which one shows depends only on IsFilled and IsEmpty.
        frame.Bind(IsVisibleProperty, new Binding("IsFilled"));
        card.Children.Add(frame);

        // In this DockPanel the last child fills whatever space is left, so the order in which
        // children are added below sets the layout.
        var layout = new DockPanel();
        frame.Child = layout;

        // Change / Remove buttons along the bottom edge
        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(4, 10, 4, 4)
        };
        // This is added first with Dock.Bottom, so the action row takes the very bottom edge.
        DockPanel.SetDock(actions, Dock.Bottom);
        layout.Children.Add(actions);

        var changeButton = SmallButton();
        changeButton.Content = "Change…";
        // An empty Binding passes the card's current DataContext, the slot item, as the command
        // parameter.
        changeButton.Bind(Button.CommandParameterProperty, new Binding());
        changeButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        changeButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        changeButton.Bind(Button.CommandProperty, ViewModelBinding("ChangeProjectCommand"));
        actions.Children.Add(changeButton);

        var removeButton = SmallButton();
        Grid.SetColumn(removeButton, 1);
        removeButton.Content = "Remove";
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        // Remove is disabled rather than hidden when CanRemove is false.
        removeButton.Bind(IsEnabledProperty, new Binding("CanRemove"));
        removeButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        removeButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        removeButton.Bind(Button.CommandProperty, ViewModelBinding("RemoveProjectCommand"));
        actions.Children.Add(removeButton);

        // Title, details and warning
        var header = new StackPanel { Margin = new Thickness(4, 2, 4, 8) };
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);

        var title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(title);

        var details = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        details.Bind(TextBlock.TextProperty, new Binding("Details"));
        details.Classes.Add("muted");
        // The "!" negates HasWarning, so the details line and the warning text below it are never
        // shown at the same time.
        details.Bind(IsVisibleProperty, new Binding("!HasWarning"));
        header.Children.Add(details);

        var warning = new TextBlock
        {
            FontSize = 12,
            Foreground = Brush.Parse("#F0C060"),
            TextWrapping = TextWrapping.Wrap
        };
        warning.Bind(TextBlock.TextProperty, new Binding("WarningText"));
        warning.Bind(IsVisibleProperty, new Binding("HasWarning"));
        header.Children.Add(warning);

        // Thumbnails and status chips
        var info = new StackPanel { Spacing = 6, Margin = new Thickness(4, 10, 4, 0) };
        // This is docked bottom after the action row, so it stacks directly above the buttons.
        DockPanel.SetDock(info, Dock.Bottom);
        layout.Children.Add(info);

        var thumbnails = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 6,
            Margin = new Thickness(0, 4, 0, 0)
        };
        info.Children.Add(thumbnails);

        var renderFrame = ThumbnailFrame(0);
        var renderImage = new Image { Stretch = Stretch.Uniform };
        renderImage.Bind(Image.SourceProperty, new Binding("RenderImage"));
        renderFrame.Child = renderImage;
        thumbnails.Children.Add(renderFrame);

        var iconFrame = ThumbnailFrame(1);
        var iconImage = new Image { Stretch = Stretch.Uniform };
        iconImage.Bind(Image.SourceProperty, new Binding("IconImage"));
        iconFrame.Child = iconImage;
        thumbnails.Children.Add(iconFrame);

        var logoFrame = ThumbnailFrame(2);
        var logoPanel = new Panel();
        logoFrame.Child = logoPanel;
        var logoImage = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(4) };
        logoImage.Bind(Image.SourceProperty, new Binding("LogoImage"));
        logoPanel.Children.Add(logoImage);
        // The placeholder overlays the logo image in the same Panel and shows only when HasNoLogo
        // is true.
        var noLogo = new TextBlock
        {
            Text = "none",
            FontSize = 10.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        noLogo.Classes.Add("muted");
        noLogo.Bind(IsVisibleProperty, new Binding("HasNoLogo"));
        logoPanel.Children.Add(noLogo);
        thumbnails.Children.Add(logoFrame);

        thumbnails.Children.Add(Caption("RENDER", 0));
        thumbnails.Children.Add(Caption("ICON", 1));
        thumbnails.Children.Add(Caption("LOGO", 2));

        var chips = new WrapPanel();
        info.Children.Add(chips);

        var slotChip = new Border { Margin = new Thickness(0, 0, 6, 4) };
        slotChip.Classes.Add("slotchip");
        // Adds the "custom" style class to the slot chip while IsCustom is true and removes it
        // when IsCustom is false.
        slotChip.BindClass("custom", new Binding("IsCustom"), null);
        var slotText = new TextBlock();
        slotText.Bind(TextBlock.TextProperty, new Binding("SlotText"));
        slotChip.Child = slotText;
        chips.Children.Add(slotChip);

        var statusChip = StatusChip();
        statusChip.Margin = new Thickness(0, 0, 6, 4);
        chips.Children.Add(statusChip);

        var updateChip = new Border { Margin = new Thickness(0, 0, 6, 4) };
        updateChip.Classes.Add("slotchip");
        // The update chip always carries "custom", so it shares the custom chip styling whenever
        // it is visible.
        updateChip.Classes.Add("custom");
        updateChip.Bind(IsVisibleProperty, new Binding("IsUpdateAvailable"));
        updateChip.Child = new TextBlock { Text = "UPDATE READY" };
        chips.Children.Add(updateChip);

        var fixButton = SmallButton();
        // The label text comes from the item's FixLabel. The button shows under the same
        // HasWarning condition as the warning text.
        fixButton.Bind(ContentControl.ContentProperty, new Binding("FixLabel"));
        fixButton.Bind(IsVisibleProperty, new Binding("HasWarning"));
        fixButton.Bind(Button.CommandParameterProperty, new Binding());
        fixButton.Margin = new Thickness(0, 0, 6, 4);
        fixButton.Bind(Button.CommandProperty, ViewModelBinding("FixProjectCommand"));
        chips.Children.Add(fixButton);

        var updateButton = SmallButton();
        updateButton.Content = "Update";
        updateButton.Bind(IsVisibleProperty, new Binding("IsUpdateAvailable"));
        updateButton.Bind(Button.CommandParameterProperty, new Binding());
        updateButton.Margin = new Thickness(0, 0, 6, 4);
        updateButton.Bind(Button.CommandProperty, ViewModelBinding("UpdateProjectCommand"));
        chips.Children.Add(updateButton);

        // Turntable preview filling the rest of the card
        var preview = new Panel();
        // Added last, the preview fills all space left between the header and the bottom sections.
        layout.Children.Add(preview);

        var turntable = new TurntableView();
        // The turntable's DataContext becomes the item's Turntable object, so its own bindings
        // resolve against that object rather than the card item.
        turntable.Bind(DataContextProperty, new Binding("Turntable"));
        preview.Children.Add(turntable);

        // Both overlay labels set IsHitTestVisible to false, so pointer input over them passes
        // through to the turntable underneath and dragging still works there.
        var previewCaption = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(10, 8, 10, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };
        previewCaption.Bind(TextBlock.TextProperty, new Binding("PreviewCaption"));
        previewCaption.Classes.Add("muted");
        preview.Children.Add(previewCaption);

        var dragHint = new TextBlock
        {
            Text = "drag to turn",
            FontSize = 10.5,
            Margin = new Thickness(10, 9, 10, 9),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };
        dragHint.Classes.Add("muted");
        preview.Children.Add(dragHint);

        // Empty slot
        var emptySlot = new Panel();
        emptySlot.Bind(IsVisibleProperty, new Binding("IsEmpty"));
        card.Children.Add(emptySlot);

        // The dashed outline uses 4-pixel dashes with 3-pixel gaps, scaled by the stroke thickness
        // of 1. Its radius of 10 matches the filled frame's corners.
        emptySlot.Children.Add(new Rectangle
        {
            Stroke = Brush.Parse("#4A4A52"),
            StrokeThickness = 1,
            StrokeDashArray = new AvaloniaList<double> { 4, 3 },
            RadiusX = 10,
            RadiusY = 10
        });

        var emptyContent = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 12
        };
        emptySlot.Children.Add(emptyContent);

        var emptyText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        emptyText.Classes.Add("cap");
        emptyText.Bind(TextBlock.TextProperty, new Binding("EmptyText"));
        emptyContent.Children.Add(emptyText);

        var addButton = SmallButton();
        addButton.Content = "+ Add an attire";
        addButton.Bind(IsVisibleProperty, new Binding("CanAddAttire"));
        addButton.HorizontalAlignment = HorizontalAlignment.Center;
        // Unlike the card's project buttons, this one sets no CommandParameter. Its visibility
        // follows CanAddAttire.
        addButton.Bind(Button.CommandProperty, ViewModelBinding("AddAttireCommand"));
        emptyContent.Children.Add(addButton);

        // This is a second status chip for the empty layer, pinned to the bottom centre with a
        // 14-pixel gap below it.
        var emptyStatusChip = StatusChip();
        emptyStatusChip.Margin = new Thickness(0, 0, 0, 14);
        emptyStatusChip.HorizontalAlignment = HorizontalAlignment.Center;
        emptyStatusChip.VerticalAlignment = VerticalAlignment.Bottom;
        emptySlot.Children.Add(emptyStatusChip);

        return card;
    }
}
