/*
 * Builds the control trees for several of the editor view's templates: a horizontal row with a
 * bound name and an optionally visible "custom" badge, two identical clickable tiles each holding
 * a picture over a one-line caption, and three empty WrapPanels. Each Build_ method starts its own
 * context from the service provider, creates a root control, and adds children while pushing and
 * popping the context's parent stack to match the element being configured. Every binding follows
 * one sequence: set ProvideTargetProperty, let a CompiledBindingExtension produce a
 * CompiledBinding against the context, reset the target to null, then attach the result to the
 * control.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CompiledAvaloniaXaml;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Data;
using global::Avalonia.Input;
using global::Avalonia.Layout;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using global::Avalonia.Media;
using global::Avalonia.Media.Immutable;
using global::Avalonia.Platform.Storage;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class EditorView : UserControl
{
    private partial class XamlClosure_9
    {
        /// <summary>
        /// Returns a horizontal StackPanel with the bound name text followed by the badge, 8 units
        /// apart. For example, a 60-wide name and a 50-wide badge give a row 118 units wide.
        /// </summary>
        public static object Build_47(global::System.IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<EditorView> context = CreateContext(serviceProvider);
            // The root is registered on the context before any children exist, so it is already in
            // place when the later ProvideValue calls run against this context.
            context.IntermediateRoot = new StackPanel();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            StackPanel panel = (StackPanel)root;
            // The parent stack mirrors the nesting being built. Every PushParent in this method is
            // matched by a PopParent in reverse order, and an unbalanced pair would leave the
            // stack on the wrong element for later ProvideValue calls.
            context.PushParent(panel);
            panel.Orientation = Orientation.Horizontal;
            panel.Spacing = 8.0;

            TextBlock nameText = new TextBlock();
            ((ISupportInitialize)nameText).BeginInit();
            // The child is added to the panel before its binding is created, so it is already in
            // the tree when the binding is provided.
            panel.Children.Add(nameText);
            context.PushParent(nameText);
            // Builds a one-step path to the member returned by XamlIlHelpers.uac(). The member is
            // read through an INotifyPropertyChanged accessor, so the text follows change
            // notifications from the source.
            CompiledBindingExtension nameBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.uac(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            // ProvideTargetProperty tells the extension which property it is producing a value
            // for. It is cleared straight afterwards so the next extension never sees a stale
            // target.
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding nameValue = nameBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            nameText.Bind(TextBlock.TextProperty, nameValue);
            nameText.VerticalAlignment = VerticalAlignment.Center;
            context.PopParent();
            ((ISupportInitialize)nameText).EndInit();

            Border badge = new Border();
            ((ISupportInitialize)badge).BeginInit();
            panel.Children.Add(badge);
            context.PushParent(badge);
            // Padding is 5 on the left and right and 0 above and below, so the badge hugs its text
            // vertically.
            badge.Padding = new Thickness(5.0, 0.0, 5.0, 0.0);
            badge.CornerRadius = new CornerRadius(4.0, 4.0, 4.0, 4.0);
            badge.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
            badge.BorderBrush = new ImmutableSolidColorBrush(4281297735u);
            badge.VerticalAlignment = VerticalAlignment.Center;
            // IsVisible is bound on the Border rather than on its text. Hiding it therefore
            // removes the outline and the label together, while the name text stays in the row.
            CompiledBindingExtension visibleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.uae(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Visual.IsVisibleProperty;
            CompiledBinding visibleValue = visibleBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            badge.Bind(Visual.IsVisibleProperty, visibleValue);

            // This text has only fixed values and no binding, so unlike the other elements it is
            // never pushed onto the parent stack.
            TextBlock badgeText = new TextBlock();
            ((ISupportInitialize)badgeText).BeginInit();
            badge.Child = badgeText;
            badgeText.Text = "custom";
            badgeText.FontSize = 11.0;
            badgeText.Foreground = new ImmutableSolidColorBrush(4287620016u);
            ((ISupportInitialize)badgeText).EndInit();
            // Pops the badge, undoing the push made when the badge was created, before the badge's
            // EndInit runs.
            context.PopParent();
            ((ISupportInitialize)badge).EndInit();

            // Pops the root panel, leaving the stack as it was before this method pushed anything.
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        /// <summary>
        /// Returns an empty WrapPanel with no children and no properties set. Build_50 and Build_52
        /// return the same kind of panel.
        /// </summary>
        public static object Build_48(global::System.IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<EditorView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new WrapPanel();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        /// <summary>
        /// Builds a fixed-size Button tile whose state, command, opacity, tooltip, picture and
        /// caption all come from bindings. Only the sizes, margin, spacing and text styling are
        /// fixed.
        /// </summary>
        public static object Build_49(global::System.IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<EditorView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Button();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            Button tile = (Button)root;
            context.PushParent(tile);
            // The "posetile" class is added unconditionally, while "on" is bound below. A style
            // can therefore select all tiles, or only the active ones.
            tile.Classes.Add("posetile");

            CompiledBindingExtension activeBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.ube(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            // A class binding has no AvaloniaProperty to name, so the target is given as the
            // string "class:on".
            context.ProvideTargetProperty = "class:on";
            CompiledBinding activeValue = activeBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            BindingBase activeClassBinding = activeValue;
            // BindClass adds "on" while the bound value is true and removes it when the value is
            // false.
            StyledElementExtensions.BindClass(tile, "on", activeClassBinding, null);

            CompiledBindingExtension commandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.ubh(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Button.CommandProperty;
            CompiledBinding commandValue = commandBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // The tile's Command is bound to the path from XamlIlHelpers.ubh(), so clicking runs
            // whatever command the source currently exposes.
            tile.Bind(Button.CommandProperty, commandValue);
            // With a 2-unit margin on every side, the 82 by 96 tile occupies 86 by 100 units of
            // its parent's layout space.
            tile.Margin = new Thickness(2.0, 2.0, 2.0, 2.0);

            CompiledBindingExtension opacityBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.ubj(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Visual.OpacityProperty;
            CompiledBinding opacityValue = opacityBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // Opacity is bound to the path from XamlIlHelpers.ubj() rather than fixed, so the
            // whole tile, including the picture and caption, fades with that value.
            tile.Bind(Visual.OpacityProperty, opacityValue);

            CompiledBindingExtension tipBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.ubm(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = ToolTip.TipProperty;
            CompiledBinding tipValue = tipBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // The tooltip binding is applied through XamlDynamicSetters.abqu instead of tile.Bind.
            // It uses the path from XamlIlHelpers.ubm(), the same path the caption binds to
            // further down.
            XamlDynamicSetters.abqu(tile, tipValue);
            tile.Width = 82.0;
            tile.Height = 96.0;

            StackPanel content = new StackPanel();
            ((ISupportInitialize)content).BeginInit();
            // The StackPanel becomes the button's single Content, so the picture and caption are
            // stacked vertically inside the tile.
            tile.Content = content;
            context.PushParent(content);
            content.Spacing = 2.0;

            Image picture = new Image();
            ((ISupportInitialize)picture).BeginInit();
            content.Children.Add(picture);
            context.PushParent(picture);
            CompiledBindingExtension pictureBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.ubp(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Image.SourceProperty;
            CompiledBinding pictureValue = pictureBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            picture.Bind(Image.SourceProperty, pictureValue);
            // The picture is fixed at 66 by 66 whatever its source size. This leaves 96 - 66 - 2
            // spacing = 28 units of the tile's height for the caption and any padding the button
            // adds.
            picture.Width = 66.0;
            picture.Height = 66.0;
            context.PopParent();
            ((ISupportInitialize)picture).EndInit();

            TextBlock caption = new TextBlock();
            ((ISupportInitialize)caption).BeginInit();
            content.Children.Add(caption);
            context.PushParent(caption);
            // A new binding instance to the ubm() path is created here, separate from the
            // tooltip's, because each target needs its own provided value.
            CompiledBindingExtension captionBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.ubm(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding captionValue = captionBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            caption.Bind(TextBlock.TextProperty, captionValue);
            caption.FontSize = 11.0;
            caption.TextAlignment = TextAlignment.Center;
            // One line with CharacterEllipsis cuts long text at a character boundary and adds an
            // ellipsis, so a long value cannot grow the fixed-height tile.
            caption.MaxLines = 1;
            caption.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((ISupportInitialize)caption).EndInit();

            // Pops the content panel and then the tile, in the reverse order of their pushes.
            context.PopParent();
            ((ISupportInitialize)content).EndInit();
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        /// <summary>
        /// Returns another empty WrapPanel, built the same way as in Build_48.
        /// </summary>
        public static object Build_50(global::System.IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<EditorView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new WrapPanel();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        /// <summary>
        /// Builds the same tile as Build_49 step by step, with identical classes, binding paths,
        /// sizes and caption styling. A change to one tile's layout or bindings must be repeated in
        /// the other to keep them alike.
        /// </summary>
        public static object Build_51(global::System.IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<EditorView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Button();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            Button tile = (Button)root;
            context.PushParent(tile);
            tile.Classes.Add("posetile");

            CompiledBindingExtension activeBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.ube(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = "class:on";
            CompiledBinding activeValue = activeBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            BindingBase activeClassBinding = activeValue;
            // As in Build_49, "on" follows the ube() value while "posetile" stays permanently.
            StyledElementExtensions.BindClass(tile, "on", activeClassBinding, null);

            CompiledBindingExtension commandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.ubh(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Button.CommandProperty;
            CompiledBinding commandValue = commandBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            tile.Bind(Button.CommandProperty, commandValue);
            tile.Margin = new Thickness(2.0, 2.0, 2.0, 2.0);

            CompiledBindingExtension opacityBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.ubj(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Visual.OpacityProperty;
            CompiledBinding opacityValue = opacityBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            tile.Bind(Visual.OpacityProperty, opacityValue);

            CompiledBindingExtension tipBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.ubm(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = ToolTip.TipProperty;
            CompiledBinding tipValue = tipBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // The tooltip goes through the same setter, with the same ubm() path, as in Build_49.
            XamlDynamicSetters.abqu(tile, tipValue);
            tile.Width = 82.0;
            tile.Height = 96.0;

            StackPanel content = new StackPanel();
            ((ISupportInitialize)content).BeginInit();
            tile.Content = content;
            context.PushParent(content);
            content.Spacing = 2.0;

            Image picture = new Image();
            ((ISupportInitialize)picture).BeginInit();
            content.Children.Add(picture);
            context.PushParent(picture);
            CompiledBindingExtension pictureBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.ubp(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Image.SourceProperty;
            CompiledBinding pictureValue = pictureBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // Bound to the ubp() path and sized 66 by 66, matching the picture in Build_49.
            picture.Bind(Image.SourceProperty, pictureValue);
            picture.Width = 66.0;
            picture.Height = 66.0;
            context.PopParent();
            ((ISupportInitialize)picture).EndInit();

            TextBlock caption = new TextBlock();
            ((ISupportInitialize)caption).BeginInit();
            content.Children.Add(caption);
            context.PushParent(caption);
            CompiledBindingExtension captionBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.ubm(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding captionValue = captionBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            caption.Bind(TextBlock.TextProperty, captionValue);
            caption.FontSize = 11.0;
            caption.TextAlignment = TextAlignment.Center;
            // Single-line trimming keeps this tile's caption within the fixed 96-unit height, as
            // in Build_49.
            caption.MaxLines = 1;
            caption.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((ISupportInitialize)caption).EndInit();

            context.PopParent();
            ((ISupportInitialize)content).EndInit();
            // Pops the tile last, which returns the parent stack to its state before this method
            // started.
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        /// <summary>
        /// Returns a third empty WrapPanel, with no children and no properties set.
        /// </summary>
        public static object Build_52(global::System.IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<EditorView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new WrapPanel();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            ((ISupportInitialize)root).EndInit();
            return root;
        }
    }
}
