/*
 * Builds the visual tree for one project entry and, separately, an empty WrapPanel. Build_16
 * creates a fixed-width Panel holding two overlapping buttons: a tile showing a thumbnail and a
 * name, and a "+" tile. Each button's visibility is bound to its own property on the item, so the
 * item's values decide which of the two is shown. Both buttons get their command from the nearest
 * UserControl's ProjectsViewModel and pass the item itself as the parameter. Every element is
 * built in the same nested order: BeginInit, attach to the parent, PushParent, set properties and
 * bindings, PopParent, then EndInit.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Alrovio.App.ViewModels;
using CompiledAvaloniaXaml;

namespace Alrovio.App.Views
{
    public partial class ProjectsView : UserControl
    {
        private partial class XamlClosure_23
        {
            /// <summary>
            /// Returns the root Panel as object, and every EndInit runs before the return, the
            /// root's last, so the caller receives a fully initialized tree.
            /// </summary>
            public static object Build_16(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                context.IntermediateRoot = new Panel();
                // The root is read back from the context, so the context's intermediate root and
                // the returned object are the same instance.
                object root = context.IntermediateRoot;
                ((ISupportInitialize)root).BeginInit();
                var panel = (Panel)root;
                // Each PushParent is matched by a PopParent in reverse order. The context's parent
                // stack must mirror the nesting being built, or later elements would see the wrong
                // parent chain.
                context.PushParent(panel);
                panel.Width = 118d;
                // Thickness takes left, top, right and bottom, so neighbouring entries get 6 units
                // of horizontal gap and 8 of vertical gap. With a width of 118, each entry
                // therefore takes 124 units across.
                panel.Margin = new Thickness(0d, 0d, 6d, 8d);

                // Project tile
                var tileButton = new Button();
                ((ISupportInitialize)tileButton).BeginInit();
                panel.Children.Add(tileButton);
                context.PushParent(tileButton);
                tileButton.Classes.Add("tile");

                var onPath = new CompiledBindingPathBuilder()
                    .Property(XamlIlHelpers.ydm(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                // The target is set only around ProvideValue and cleared right after, so each
                // binding is created against its own target and none carries over to the next.
                // Here the target is the string "class:on" rather than an AvaloniaProperty.
                context.ProvideTargetProperty = "class:on";
                CompiledBinding onBinding = new CompiledBindingExtension(onPath).ProvideValue(context);
                context.ProvideTargetProperty = null;
                // BindClass adds or removes the "on" style class as the bound value changes, so
                // styles that select both tile and on apply only while the value is true.
                tileButton.BindClass("on", onBinding, null);

                var visiblePath = new CompiledBindingPathBuilder()
                    .Property(XamlIlHelpers.yre(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                context.ProvideTargetProperty = Visual.IsVisibleProperty;
                CompiledBinding visibleBinding = new CompiledBindingExtension(visiblePath).ProvideValue(context);
                context.ProvideTargetProperty = null;
                // A tile whose bound value is false is not shown, which leaves the add button in
                // the same cell visible if its own binding allows it.
                tileButton.Bind(Visual.IsVisibleProperty, visibleBinding);

                var tipPath = new CompiledBindingPathBuilder()
                    .Property(XamlIlHelpers.yrg(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                context.ProvideTargetProperty = ToolTip.TipProperty;
                CompiledBinding tipBinding = new CompiledBindingExtension(tipPath).ProvideValue(context);
                context.ProvideTargetProperty = null;
                tileButton.Bind(ToolTip.TipProperty, tipBinding);

                context.ProvideTargetProperty = Button.CommandParameterProperty;
                // A compiled binding with no path binds to the current DataContext itself, so the
                // command parameter is the item this template was built for.
                CompiledBinding parameterBinding = new CompiledBindingExtension().ProvideValue(context);
                context.ProvideTargetProperty = null;
                tileButton.Bind(Button.CommandParameterProperty, parameterBinding);

                // The path climbs to the nearest UserControl ancestor (level 0 is the first
                // match), reads its DataContext, casts it to ProjectsViewModel and reads the
                // command from there, because the tile's own DataContext is the item and not the
                // view model.
                var commandPath = new CompiledBindingPathBuilder()
                    .Ancestor(typeof(UserControl), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<ProjectsViewModel>()
                    .Property(XamlIlHelpers.yef(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                context.ProvideTargetProperty = Button.CommandProperty;
                CompiledBinding commandBinding = new CompiledBindingExtension(commandPath).ProvideValue(context);
                context.ProvideTargetProperty = null;
                tileButton.Bind(Button.CommandProperty, commandBinding);

                var stackPanel = new StackPanel();
                ((ISupportInitialize)stackPanel).BeginInit();
                // The content is a single StackPanel that places the thumbnail frame above the
                // name, with 4 units between them.
                tileButton.Content = stackPanel;
                context.PushParent(stackPanel);
                stackPanel.Spacing = 4d;

                var border = new Border();
                ((ISupportInitialize)border).BeginInit();
                stackPanel.Children.Add(border);
                context.PushParent(border);
                border.Width = 112d;
                border.Height = 70d;
                border.CornerRadius = new CornerRadius(6d);
                // ClipToBounds crops the image to the 112 by 70 frame, so any part cut off by
                // UniformToFill does not draw outside it.
                border.ClipToBounds = true;
                border.Background = new ImmutableSolidColorBrush(0xFF141416u);

                var image = new Image();
                ((ISupportInitialize)image).BeginInit();
                border.Child = image;
                context.PushParent(image);
                var thumbnailPath = new CompiledBindingPathBuilder()
                    .Property(XamlIlHelpers.ydr(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                context.ProvideTargetProperty = Image.SourceProperty;
                CompiledBinding thumbnailBinding = new CompiledBindingExtension(thumbnailPath).ProvideValue(context);
                context.ProvideTargetProperty = null;
                image.Bind(Image.SourceProperty, thumbnailBinding);
                // UniformToFill scales by the larger of the two ratios and crops the rest. For
                // example, a 1920 by 1080 source gives max(112/1920, 70/1080) ≈ 0.0648, about 124
                // by 70, so roughly 12 units of width are clipped.
                image.Stretch = Stretch.UniformToFill;
                context.PopParent();
                ((ISupportInitialize)image).EndInit();

                context.PopParent();
                ((ISupportInitialize)border).EndInit();

                var textBlock = new TextBlock();
                ((ISupportInitialize)textBlock).BeginInit();
                stackPanel.Children.Add(textBlock);
                context.PushParent(textBlock);
                var namePath = new CompiledBindingPathBuilder()
                    .Property(XamlIlHelpers.yrj(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                context.ProvideTargetProperty = TextBlock.TextProperty;
                CompiledBinding nameBinding = new CompiledBindingExtension(namePath).ProvideValue(context);
                context.ProvideTargetProperty = null;
                textBlock.Bind(TextBlock.TextProperty, nameBinding);
                textBlock.FontSize = 11d;
                textBlock.FontWeight = FontWeight.SemiBold;
                // A long name is cut with an ellipsis within the tile's width instead of spreading
                // past it.
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                textBlock.HorizontalAlignment = HorizontalAlignment.Center;
                context.PopParent();
                ((ISupportInitialize)textBlock).EndInit();

                context.PopParent();
                ((ISupportInitialize)stackPanel).EndInit();

                context.PopParent();
                ((ISupportInitialize)tileButton).EndInit();

                // New tile
                var addButton = new Button();
                ((ISupportInitialize)addButton).BeginInit();
                // The add button goes into the same Panel as the tile, so both occupy the same
                // area and overlap. Which one is seen depends on the two visibility bindings.
                panel.Children.Add(addButton);
                context.PushParent(addButton);
                addButton.Classes.Add("tile");
                addButton.Classes.Add("add");

                var addVisiblePath = new CompiledBindingPathBuilder()
                    .Property(XamlIlHelpers.yrm(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                context.ProvideTargetProperty = Visual.IsVisibleProperty;
                CompiledBinding addVisibleBinding = new CompiledBindingExtension(addVisiblePath).ProvideValue(context);
                context.ProvideTargetProperty = null;
                addButton.Bind(Visual.IsVisibleProperty, addVisibleBinding);

                addButton.Width = 116d;
                addButton.Height = 74d;
                // Top alignment keeps the fixed 116 by 74 button at the top of the panel rather
                // than centred within the panel's height.
                addButton.VerticalAlignment = VerticalAlignment.Top;
                // The tooltip is a fixed string here, whereas the tile's tooltip is bound to the
                // item.
                ToolTip.SetTip(addButton, "New Stage");

                context.ProvideTargetProperty = Button.CommandParameterProperty;
                CompiledBinding addParameterBinding = new CompiledBindingExtension().ProvideValue(context);
                context.ProvideTargetProperty = null;
                addButton.Bind(Button.CommandParameterProperty, addParameterBinding);

                var addCommandPath = new CompiledBindingPathBuilder()
                    .Ancestor(typeof(UserControl), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<ProjectsViewModel>()
                    .Property(XamlIlHelpers.yef(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                context.ProvideTargetProperty = Button.CommandProperty;
                CompiledBinding addCommandBinding = new CompiledBindingExtension(addCommandPath).ProvideValue(context);
                context.ProvideTargetProperty = null;
                // This uses the same command path as the tile, so one command serves both buttons,
                // and in both cases the parameter is the item itself.
                addButton.Bind(Button.CommandProperty, addCommandBinding);

                var plusText = new TextBlock();
                ((ISupportInitialize)plusText).BeginInit();
                addButton.Content = plusText;
                plusText.Text = "+";
                plusText.FontSize = 22d;
                // The "muted" class leaves the "+" colour to styles instead of setting it here.
                plusText.Classes.Add("muted");
                plusText.HorizontalAlignment = HorizontalAlignment.Center;
                plusText.VerticalAlignment = VerticalAlignment.Center;
                ((ISupportInitialize)plusText).EndInit();

                context.PopParent();
                ((ISupportInitialize)addButton).EndInit();

                context.PopParent();
                ((ISupportInitialize)root).EndInit();
                return root;
            }

            /// <summary>
            /// Produces a WrapPanel with no children and no properties set. Only BeginInit and
            /// EndInit run on it before it is returned.
            /// </summary>
            public static object Build_17(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                context.IntermediateRoot = new WrapPanel();
                object root = context.IntermediateRoot;
                ((ISupportInitialize)root).BeginInit();
                ((ISupportInitialize)root).EndInit();
                return root;
            }
        }
    }
}
