/*
 * Builds an editor row in code: a two-column grid with a bound title label beside an items list
 * that wraps its entries and shows each as a moment button. Build_8 makes the grid and hands panel
 * and item creation to Build_9 and Build_10 through templates, so they run when the list needs its
 * panel or an item. Build_7 makes a button like Build_10's, but binds its command to Select
 * instead of Command.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class MenuScreenPageView : UserControl
{
    private partial class XamlClosure_14
    {
        public static object Build_7(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("moment");
            // The "on" class follows the bound On value, so styles can mark a chosen moment.
            button.BindClass("on", new Binding("On"), null);
            button.Bind(ContentControl.ContentProperty, new Binding("Name"));
            button.Bind(Button.CommandProperty, new Binding("Select"));
            return button;
        }

        public static object Build_8(IServiceProvider serviceProvider)
        {
            // The first column is fixed at 110 pixels for the title, and the star column gives the
            // list all remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                }
            };

            var title = new TextBlock();
            // No column is set here, so the title stays in column 0.
            grid.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("EditorTitle"));
            title.FontSize = 12;
            title.Classes.Add("muted");
            title.VerticalAlignment = VerticalAlignment.Center;

            var moments = new ItemsControl();
            grid.Children.Add(moments);
            Grid.SetColumn(moments, 1);
            moments.Bind(ItemsControl.ItemsSourceProperty, new Binding("Moments"));
            // A wrap panel lets buttons flow onto a new line when the row runs out of width.
            moments.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_9(serviceProvider));
            // The template's arguments are ignored; each button's bindings resolve against its
            // MenuMoment item as data context.
            moments.ItemTemplate = new FuncDataTemplate<MenuMoment>((_, _) => (Control)Build_10(serviceProvider));

            return grid;
        }

        public static object Build_9(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            return panel;
        }

        public static object Build_10(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("moment");
            button.BindClass("on", new Binding("On"), null);
            button.Bind(ContentControl.ContentProperty, new Binding("Name"));
            button.Bind(Button.CommandProperty, new Binding("Command"));
            return button;
        }
    }
}
