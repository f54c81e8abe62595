/*
 * Builds a clickable settings row: a button holding a three-column grid with a bold label, a value
 * text shown in one of two styles, and an optional "no lights" badge. Build_7 creates the controls
 * top-down, pushing each onto the context's parent stack while it is configured and popping it
 * afterwards, so bindings and resources resolve against the control being built. ProvideBinding
 * and SetResource are shared helpers that temporarily set the context's target property around
 * each markup-extension call.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Alrovio.App.Views;

public partial class ArenaEditorView
{
    private partial class XamlClosure_4
    {
        public static object Build_7(IServiceProvider? parentServiceProvider)
        {
            var context = CreateContext(parentServiceProvider);
            var button = new Button();
            // The button is registered as the root before any child exists, so resources and
            // bindings created further down have a root to resolve from.
            context.IntermediateRoot = button;
            ((ISupportInitialize)button).BeginInit();
            context.PushParent(button);
            button.Classes.Add("setrow");
            // The "on" class is toggled by a binding rather than set once, so the row's styling
            // follows the bound value at run time.
            button.BindClass("on", ProvideBinding(context, "class:on", CompiledAvaloniaXaml.XamlIlHelpers.sbg()), null);
            button.Bind(Button.CommandProperty, ProvideBinding(context, Button.CommandProperty, CompiledAvaloniaXaml.XamlIlHelpers.sbi()));

            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            button.Content = grid;
            context.PushParent(grid);
            // Column widths: 56 pixels for the label, all remaining width for the value, and only
            // as much as the badge needs at the end.
            var columns = new ColumnDefinitions();
            columns.Add(new ColumnDefinition(new GridLength(56, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
            grid.ColumnDefinitions = columns;

            var label = new TextBlock();
            ((ISupportInitialize)label).BeginInit();
            // No column is set, so the label takes column 0, the fixed 56-pixel column.
            grid.Children.Add(label);
            context.PushParent(label);
            label.Bind(TextBlock.TextProperty, ProvideBinding(context, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.sbk()));
            label.FontSize = 13.0;
            label.FontWeight = FontWeight.SemiBold;
            context.PopParent();
            ((ISupportInitialize)label).EndInit();

            // This text and the next share column 1 and the same text binding; their visibility
            // bindings use the same path, one negated, so they show opposite to each other and
            // only one style appears at a time.
            var dimmedValue = new TextBlock();
            ((ISupportInitialize)dimmedValue).BeginInit();
            grid.Children.Add(dimmedValue);
            context.PushParent(dimmedValue);
            Grid.SetColumn(dimmedValue, 1);
            dimmedValue.Bind(TextBlock.TextProperty, ProvideBinding(context, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.sbn()));
            dimmedValue.FontSize = 13.0;
            dimmedValue.TextTrimming = TextTrimming.CharacterEllipsis;
            dimmedValue.Foreground = new ImmutableSolidColorBrush(0xFF8C8C94);
            dimmedValue.Bind(Visual.IsVisibleProperty, ProvideBinding(context, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.sbq()));
            context.PopParent();
            ((ISupportInitialize)dimmedValue).EndInit();

            var value = new TextBlock();
            ((ISupportInitialize)value).BeginInit();
            grid.Children.Add(value);
            context.PushParent(value);
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, ProvideBinding(context, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.sbn()));
            value.FontSize = 13.0;
            value.TextTrimming = TextTrimming.CharacterEllipsis;
            // negate inserts a Not step ahead of the property, so this element is visible exactly
            // when the dimmed one is hidden.
            value.Bind(Visual.IsVisibleProperty, ProvideBinding(context, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.sbq(), negate: true));
            context.PopParent();
            ((ISupportInitialize)value).EndInit();

            var badge = new Border();
            ((ISupportInitialize)badge).BeginInit();
            grid.Children.Add(badge);
            context.PushParent(badge);
            Grid.SetColumn(badge, 2);
            badge.Bind(Visual.IsVisibleProperty, ProvideBinding(context, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.sbt()));
            badge.Padding = new Thickness(8, 1, 8, 1);
            badge.CornerRadius = new CornerRadius(10);
            badge.VerticalAlignment = VerticalAlignment.Center;
            // Badge colours come from keyed resources rather than fixed brushes, so they follow
            // whatever those resources supply.
            SetResource(context, badge, Border.BackgroundProperty, "VBadBg");
            SetResource(context, badge, Border.BorderBrushProperty, "VBadLine");
            badge.BorderThickness = new Thickness(1, 1, 1, 1);

            var badgeText = new TextBlock();
            ((ISupportInitialize)badgeText).BeginInit();
            badge.Child = badgeText;
            context.PushParent(badgeText);
            badgeText.Text = "no lights";
            badgeText.FontSize = 12.0;
            SetResource(context, badgeText, TextBlock.ForegroundProperty, "VBadText");
            context.PopParent();
            ((ISupportInitialize)badgeText).EndInit();

            // Pops must mirror the pushes in reverse order (badge, grid, button); a mismatch would
            // leave later lookups resolving against the wrong parent.
            context.PopParent();
            ((ISupportInitialize)badge).EndInit();
            context.PopParent();
            ((ISupportInitialize)grid).EndInit();
            context.PopParent();
            ((ISupportInitialize)button).EndInit();
            return button;
        }

        private static BindingBase ProvideBinding(CompiledAvaloniaXaml.XamlIlContext.Context<ArenaEditorView> context, object targetProperty, IPropertyInfo property, bool negate = false)
        {
            var pathBuilder = new CompiledBindingPathBuilder();
            // Not is applied before the property step, so the negation acts on the property's
            // value.
            if (negate)
                pathBuilder = pathBuilder.Not();
            var extension = new CompiledBindingExtension(pathBuilder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            // The target property is set only for the ProvideValue call and cleared afterwards, so
            // a later call on the shared context never sees a stale target.
            context.ProvideTargetProperty = targetProperty;
            BindingBase binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return binding;
        }

        private static void SetResource(CompiledAvaloniaXaml.XamlIlContext.Context<ArenaEditorView> context, AvaloniaObject target, AvaloniaProperty property, string key)
        {
            var extension = new StaticResourceExtension(key);
            context.ProvideTargetProperty = property;
            var resource = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // A static resource can resolve to a binding; such values are bound, and all others
            // are stored directly with SetValue.
            if (resource is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, resource);
        }
    }
}
