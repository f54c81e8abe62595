/*
 * Builds two item layouts for the galleries view in code: a clickable picture slot and a
 * four-column list row. Each Build method creates fresh controls on every call and ignores its
 * service provider. Every value is bound through CreateBinding to a property descriptor from
 * XamlIlHelpers, so the item's data drives classes, command, image, visibility and texts.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Alrovio.App.Views;

public partial class MenuGalleriesView : UserControl
{
    private partial class XamlClosure_13
    {
        public static object Build_9(IServiceProvider serviceProvider)
        {
            var slot = new Button();
            slot.Classes.Add("slot");
            // While each bound value is true, the slot gets the "on" or "missing" class, so styles
            // on those classes apply only then.
            slot.BindClass("on", CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.vrm()), null);
            slot.BindClass("missing", CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.vrp()), null);
            slot.Bind(Button.CommandProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.vrr()));

            // Fill stretches the picture over the whole slot, ignoring its aspect ratio.
            var thumbnail = new Image
            {
                Stretch = Stretch.Fill
            };
            thumbnail.Bind(Image.SourceProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.vru()));

            // An 8 by 8 dot, pinned 2 pixels in from the slot's top-right corner.
            var marker = new Ellipse
            {
                Width = 8d,
                Height = 8d,
                Stroke = new ImmutableSolidColorBrush(0xFF101012u),
                StrokeThickness = 1d,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0d, 2d, 2d, 0d)
            };
            // Bound to a resource observable rather than a fixed brush, so the fill follows later
            // changes to the VAccent resource.
            marker.Bind(Shape.FillProperty, marker.GetResourceObservable("VAccent"));
            marker.Bind(Visual.IsVisibleProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.vrx()));

            // A Panel stacks its children in the same space, and the marker, added last, is drawn
            // on top of the picture.
            var content = new Panel();
            content.Children.Add(thumbnail);
            content.Children.Add(marker);
            slot.Content = content;

            return slot;
        }

        public static object Build_10(IServiceProvider serviceProvider)
        {
            // Fixed widths 34 + 24 + 80, plus three 10-pixel gaps and 12 pixels of margin, use 180
            // pixels, and the star column gets the rest. A 400-pixel row leaves 220 for the title.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(34d, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(24d, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(80d, GridUnitType.Pixel))
                },
                ColumnSpacing = 10d,
                Margin = new Thickness(6d, 3d, 6d, 3d)
            };

            // With no column set, the thumbnail sits in column 0, 26 pixels wide inside the
            // 34-pixel column.
            var thumbnail = new Image
            {
                Width = 26d,
                Height = 36d,
                Stretch = Stretch.Uniform
            };
            thumbnail.Bind(Image.SourceProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.vxs()));
            row.Children.Add(thumbnail);

            var number = new TextBlock
            {
                FontSize = 13d,
                Foreground = new ImmutableSolidColorBrush(0xFFC8C8CEu),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(number, 1);
            number.Bind(TextBlock.TextProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.vxv()));
            row.Children.Add(number);

            var title = new TextBlock
            {
                FontSize = 13d,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The title sits in the star column, and long titles are cut with an ellipsis instead
            // of widening the row.
            Grid.SetColumn(title, 2);
            title.Bind(TextBlock.TextProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.vxy()));
            row.Children.Add(title);

            var detail = new TextBlock
            {
                FontSize = 12.5d,
                Foreground = new ImmutableSolidColorBrush(0xFFC8C8CEu),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(detail, 3);
            detail.Bind(TextBlock.TextProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.vyb()));
            row.Children.Add(detail);

            return row;
        }

        /// <summary>
        /// Builds a one-step path read through a property-changed accessor, so the target updates
        /// when the bound object raises PropertyChanged for that property.
        /// </summary>
        private static CompiledBinding CreateBinding(IPropertyInfo property)
        {
            return new CompiledBinding(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }
    }
}
