/*
 * Builds the controls for a menu row: a button row whose style classes, visibility, command and
 * texts follow properties on its data context, a link button bound to a label and command, and
 * empty wrap panels. Each Build method creates a fresh control on every call and ignores its
 * service provider, so the bindings resolve against whatever data context the control later
 * receives.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Alrovio.App.Views;

public partial class MenuScreenPageView : UserControl
{
    private partial class XamlClosure_14
    {
        public static object Build_12(IServiceProvider _)
        {
            var row = new Button();
            row.Classes.Add("piecerow");
            // The "on" class follows IsActive, while "away" is applied when IsPresent is false,
            // through the negated binding.
            row.BindClass("on", new Binding("IsActive"), null);
            row.BindClass("away", new Binding("!IsPresent"), null);
            row.Bind(Visual.IsVisibleProperty, new Binding("IsShown"));
            row.Bind(Button.CommandProperty, new Binding("SelectCommand"));

            // The name column takes the remaining width, and the detail and status columns size to
            // their content, 12 apart.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 12,
            };
            row.Content = grid;

            var title = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(title);

            var detail = new TextBlock
            {
                FontSize = 12,
            };
            Grid.SetColumn(detail, 1);
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detail.Classes.Add("muted");
            grid.Children.Add(detail);

            var highlightedStatus = new TextBlock
            {
                FontSize = 12,
            };
            // Two status blocks share column 2 with opposite IsHighlighted visibility, so only one
            // StatusText copy shows at a time.
            Grid.SetColumn(highlightedStatus, 2);
            highlightedStatus.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            // The foreground tracks the "VAccent" resource and updates if that resource changes.
            highlightedStatus.Bind(TextBlock.ForegroundProperty, highlightedStatus.GetResourceObservable("VAccent"));
            highlightedStatus.Bind(Visual.IsVisibleProperty, new Binding("IsHighlighted"));
            grid.Children.Add(highlightedStatus);

            var mutedStatus = new TextBlock
            {
                FontSize = 12,
            };
            Grid.SetColumn(mutedStatus, 2);
            mutedStatus.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            mutedStatus.Classes.Add("muted");
            mutedStatus.Bind(Visual.IsVisibleProperty, new Binding("!IsHighlighted"));
            grid.Children.Add(mutedStatus);

            return row;
        }

        public static object Build_13(IServiceProvider _)
        {
            // Build_13 and Build_15 each return a new, empty WrapPanel.
            return new WrapPanel();
        }

        public static object Build_14(IServiceProvider _)
        {
            var link = new Button();
            link.Classes.Add("glink");
            link.Bind(ContentControl.ContentProperty, new Binding("Label"));
            link.Bind(Button.CommandProperty, new Binding("OpenCommand"));
            return link;
        }

        public static object Build_15(IServiceProvider _)
        {
            return new WrapPanel();
        }
    }
}
