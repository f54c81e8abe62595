/*
 * Builds two item templates in code for the projects view: a plain text label, and a row that
 * shows either a caption or a clickable project button depending on the item. Each builder makes a
 * context from the service provider, then creates each control between BeginInit and EndInit.
 * While a control is being set up it sits on the context's parent stack. Binding and resource
 * extensions are resolved against that stack, with ProvideTargetProperty naming the property being
 * filled. The row's command comes from the enclosing UserControl's ProjectsViewModel, and the item
 * itself is passed as the parameter.
 */
using System;
using System.ComponentModel;
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;

namespace Alrovio.App.Views
{
    public partial class ProjectsView : UserControl
    {
        private partial class XamlClosure_23
        {
            /// <summary>
            /// Returns a TextBlock whose text is bound to the data context itself, used as a simple
            /// label template.
            /// </summary>
            public static object Build_29(IServiceProvider serviceProvider)
            {
                // The context carries the parent stack and the target property that the markup
                // extensions below read when they produce values.
                var context = CreateContext(serviceProvider);
                var label = new TextBlock();
                context.IntermediateRoot = label;
                ((ISupportInitialize)label).BeginInit();
                context.PushParent(label);

                // ProvideTargetProperty is set just before ProvideValue and cleared right after,
                // so each extension sees only the property it is filling.
                context.ProvideTargetProperty = TextBlock.TextProperty;
                // An extension with no path binds to the whole data context, so the label shows
                // the item's own text form.
                CompiledBinding textBinding = new CompiledBindingExtension().ProvideValue(context);
                context.ProvideTargetProperty = null;
                label.Bind(TextBlock.TextProperty, textBinding);

                label.FontSize = 13.5;

                context.ProvideTargetProperty = TextBlock.ForegroundProperty;
                // The resource lookup walks the parents pushed on the context, so it only works
                // while the label is on the stack.
                object foreground = new StaticResourceExtension("VText2").ProvideValue(context);
                context.ProvideTargetProperty = null;
                label.SetValue(TextBlock.ForegroundProperty, foreground);

                label.Margin = new Thickness(0, 0, 0, 3);

                // Pops are in reverse order of pushes; every PushParent in both builders has a
                // matching PopParent before EndInit.
                context.PopParent();
                ((ISupportInitialize)label).EndInit();
                return label;
            }

            /// <summary>
            /// Returns a Panel holding a caption and a button that share one cell; their IsVisible
            /// bindings are opposites, so one of the two is shown at a time.
            /// </summary>
            public static object Build_30(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                var root = new Panel();
                context.IntermediateRoot = root;
                ((ISupportInitialize)root).BeginInit();
                context.PushParent(root);

                // Caption shown for header entries
                var caption = new TextBlock();
                ((ISupportInitialize)caption).BeginInit();
                root.Children.Add(caption);
                context.PushParent(caption);

                // The caption is visible when the property from XamlIlHelpers.zha() is true; the
                // row button below binds the negation of the same property.
                var captionVisibleExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(XamlIlHelpers.zha(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                context.ProvideTargetProperty = Visual.IsVisibleProperty;
                CompiledBinding captionVisibleBinding = captionVisibleExtension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                caption.Bind(Visual.IsVisibleProperty, captionVisibleBinding);

                caption.Classes.Add("cap");

                // The caption text and the row's name text below bind the same property,
                // XamlIlHelpers.zhd().
                var captionTextExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(XamlIlHelpers.zhd(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                context.ProvideTargetProperty = TextBlock.TextProperty;
                CompiledBinding captionTextBinding = captionTextExtension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                caption.Bind(TextBlock.TextProperty, captionTextBinding);

                caption.Margin = new Thickness(12, 10, 0, 4);

                context.PopParent();
                ((ISupportInitialize)caption).EndInit();

                // Clickable project row
                var rowButton = new Button();
                ((ISupportInitialize)rowButton).BeginInit();
                root.Children.Add(rowButton);
                context.PushParent(rowButton);

                // Not() inverts the bound value, so the button hides exactly when the caption
                // shows and shows when it hides.
                var rowVisibleExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Not()
                    .Property(XamlIlHelpers.zha(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                context.ProvideTargetProperty = Visual.IsVisibleProperty;
                CompiledBinding rowVisibleBinding = rowVisibleExtension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                rowButton.Bind(Visual.IsVisibleProperty, rowVisibleBinding);

                rowButton.Classes.Add("pickrow");

                var hereExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(XamlIlHelpers.zhg(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                // A class name rather than an AvaloniaProperty is the target here, because
                // BindClass toggles a style class instead of setting a property.
                context.ProvideTargetProperty = "class:here";
                CompiledBinding hereBinding = hereExtension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                // "here" is added to the button's classes while the XamlIlHelpers.zhg() value is
                // true and removed when it is false, so "pickrow" styles can single out that row.
                StyledElementExtensions.BindClass(rowButton, "here", hereBinding, null);

                rowButton.Padding = new Thickness(12, 8, 12, 8);

                context.ProvideTargetProperty = Button.CommandParameterProperty;
                // With no path, the parameter is the row's item, so the command receives the item
                // that was clicked.
                CompiledBinding parameterBinding = new CompiledBindingExtension().ProvideValue(context);
                context.ProvideTargetProperty = null;
                rowButton.Bind(Button.CommandParameterProperty, parameterBinding);

                // Level 0 selects the nearest UserControl ancestor. Its DataContext is cast to
                // ProjectsViewModel before reading the command, so each row uses the view model's
                // command and not one on the item.
                var commandExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(UserControl), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<ProjectsViewModel>()
                    .Property(XamlIlHelpers.zhi(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                context.ProvideTargetProperty = Button.CommandProperty;
                CompiledBinding commandBinding = commandExtension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                rowButton.Bind(Button.CommandProperty, commandBinding);

                var rowGrid = new Grid();
                ((ISupportInitialize)rowGrid).BeginInit();
                rowButton.Content = rowGrid;
                context.PushParent(rowGrid);

                // Capacity 2 matches the two columns added. The first is star sized and takes the
                // width the auto column leaves, so the name fills the left and the detail hugs the
                // right edge.
                var columns = new ColumnDefinitions();
                columns.Capacity = 2;
                columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                rowGrid.ColumnDefinitions = columns;

                var nameText = new TextBlock();
                ((ISupportInitialize)nameText).BeginInit();
                // The name text takes no Grid.SetColumn call, so it stays in column 0.
                rowGrid.Children.Add(nameText);
                context.PushParent(nameText);

                var nameExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(XamlIlHelpers.zhd(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                context.ProvideTargetProperty = TextBlock.TextProperty;
                CompiledBinding nameBinding = nameExtension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                nameText.Bind(TextBlock.TextProperty, nameBinding);

                nameText.FontSize = 14;
                nameText.FontWeight = FontWeight.SemiBold;

                context.PopParent();
                ((ISupportInitialize)nameText).EndInit();

                var detailText = new TextBlock();
                ((ISupportInitialize)detailText).BeginInit();
                rowGrid.Children.Add(detailText);
                context.PushParent(detailText);
                // Column 1 is the auto-sized column, so this text is only as wide as its content.
                Grid.SetColumn(detailText, 1);

                var detailExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(XamlIlHelpers.zhl(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                context.ProvideTargetProperty = TextBlock.TextProperty;
                CompiledBinding detailBinding = detailExtension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                detailText.Bind(TextBlock.TextProperty, detailBinding);

                detailText.FontSize = 12;
                // The brush is fixed here rather than looked up as a resource, unlike the label's
                // foreground in Build_29.
                detailText.Foreground = new ImmutableSolidColorBrush(0xFF9CCAFF);
                detailText.VerticalAlignment = VerticalAlignment.Center;

                context.PopParent();
                ((ISupportInitialize)detailText).EndInit();

                // The grid, then the button, then the root are closed in reverse order of opening,
                // so each EndInit runs after its children have been finished.
                context.PopParent();
                ((ISupportInitialize)rowGrid).EndInit();

                context.PopParent();
                ((ISupportInitialize)rowButton).EndInit();

                context.PopParent();
                ((ISupportInitialize)root).EndInit();
                // The returned root is the Panel; which of its two children shows depends on the
                // bound item.
                return root;
            }
        }
    }
}
