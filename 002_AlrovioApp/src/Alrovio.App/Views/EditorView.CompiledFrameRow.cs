/*
 * Builds the control tree for one frame row of the editor and returns its root grid. The grid has
 * a fixed 128-pixel label column, a star-sized content column and three Auto-height rows: row 0
 * holds the label and a horizontal strip with a frame text box and two icon buttons, row 1 holds
 * the accent hint and the problem text, and row 2 holds a footer hint. Every data-bound property
 * goes through the local BindPath helper, and every static resource goes through ProvideResource.
 * Both helpers share one context and set its target property only for the duration of a single
 * ProvideValue call.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;

namespace Alrovio.App.Views {
    public partial class EditorView : UserControl {
        private partial class XamlClosure_9 {
            public static object Build_40(IServiceProvider serviceProvider) {
                var context = CreateContext(serviceProvider);

                // Builds a one-step compiled binding path from the given property info, using a
                // change-notifying accessor, and binds it to the target property.
                void BindPath(AvaloniaObject target, AvaloniaProperty property, IPropertyInfo path) {
                    var extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                        .Property(path, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build());
                    // The extension reads the target property from the context during
                    // ProvideValue, so it is set just before the call. It is cleared afterwards so
                    // the next helper call does not see a stale target.
                    context.ProvideTargetProperty = property;
                    var binding = extension.ProvideValue(context);
                    context.ProvideTargetProperty = null;
                    target.Bind(property, binding);
                }

                // Resolves the resource key at build time, under the same set-then-clear rule as
                // BindPath, and returns the value for the caller to store.
                object ProvideResource(AvaloniaProperty property, string key) {
                    var extension = new StaticResourceExtension(key);
                    context.ProvideTargetProperty = property;
                    object value = extension.ProvideValue(context);
                    context.ProvideTargetProperty = null;
                    return value;
                }

                var grid = new Grid {
                    ColumnDefinitions = new ColumnDefinitions {
                        new ColumnDefinition(new GridLength(128.0, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
                    },
                    ColumnSpacing = 10.0,
                    RowDefinitions = new RowDefinitions {
                        new RowDefinition(new GridLength(0.0, GridUnitType.Auto)),
                        new RowDefinition(new GridLength(0.0, GridUnitType.Auto)),
                        new RowDefinition(new GridLength(0.0, GridUnitType.Auto))
                    }
                };
                // The grid is registered as the context's root before any child is built, so
                // markup extensions resolved from here on see it as the root.
                context.IntermediateRoot = grid;

                var rowLabel = new TextBlock();
                grid.Children.Add(rowLabel);
                rowLabel.Classes.Add("rowlabel");
                // No row or column is set, so the label takes Grid's default cell: row 0, column
                // 0, the 128-pixel column.
                BindPath(rowLabel, TextBlock.TextProperty, XamlIlHelpers.tqx());

                var frameRow = new StackPanel();
                grid.Children.Add(frameRow);
                Grid.SetColumn(frameRow, 1);
                frameRow.Orientation = Orientation.Horizontal;
                frameRow.Spacing = 4.0;

                var frameBox = new TextBox();
                frameRow.Children.Add(frameBox);
                frameBox.Classes.Add("cell");
                frameBox.Width = 64.0;
                BindPath(frameBox, TextBox.TextProperty, XamlIlHelpers.tuk());
                frameBox.HorizontalContentAlignment = HorizontalAlignment.Center;
                // The "VMono" font is fetched once and stored as a local value; it is not a live
                // resource reference.
                frameBox.SetValue(TemplatedControl.FontFamilyProperty, ProvideResource(TemplatedControl.FontFamilyProperty, "VMono"));

                var pickButton = new Button();
                frameRow.Children.Add(pickButton);
                pickButton.Classes.Add("icon");
                pickButton.Classes.Add("pick");
                pickButton.Content = "▾";
                // Unlike the seek button, this button gets no command binding. It carries only the
                // "pick" class and the Tag string "frame".
                pickButton.Tag = "frame";
                ToolTip.SetTip(pickButton, "Pick a frame: the moments, the original usual, the playhead");

                var seekButton = new Button();
                frameRow.Children.Add(seekButton);
                seekButton.Classes.Add("icon");
                seekButton.Content = "▸";
                BindPath(seekButton, Button.CommandProperty, XamlIlHelpers.tun());
                ToolTip.SetTip(seekButton, "Put the playhead on it");

                var messages = new StackPanel();
                grid.Children.Add(messages);
                // Row 1, column 1 puts the messages under the frame strip and leaves the label
                // column empty.
                Grid.SetRow(messages, 1);
                Grid.SetColumn(messages, 1);
                messages.Spacing = 2.0;

                var accentHint = new TextBlock();
                messages.Children.Add(accentHint);
                accentHint.Classes.Add("hint");
                BindPath(accentHint, TextBlock.TextProperty, XamlIlHelpers.tuq());
                accentHint.SetValue(TextBlock.ForegroundProperty, ProvideResource(TextBlock.ForegroundProperty, "VAccent"));
                // Visibility has its own binding, separate from the text. When both messages are
                // hidden, the stack measures to zero height and the Auto row collapses.
                BindPath(accentHint, Visual.IsVisibleProperty, XamlIlHelpers.tus());
                accentHint.TextWrapping = TextWrapping.Wrap;

                var problem = new TextBlock();
                messages.Children.Add(problem);
                problem.Classes.Add("problem");
                BindPath(problem, TextBlock.TextProperty, XamlIlHelpers.tsi());
                BindPath(problem, Visual.IsVisibleProperty, XamlIlHelpers.tsk());

                var footerHint = new TextBlock();
                grid.Children.Add(footerHint);
                Grid.SetRow(footerHint, 2);
                Grid.SetColumn(footerHint, 1);
                footerHint.Classes.Add("hint");
                // The footer hint follows the same pattern, with its own text and visibility
                // bindings, in row 2.
                BindPath(footerHint, TextBlock.TextProperty, XamlIlHelpers.trd());
                BindPath(footerHint, Visual.IsVisibleProperty, XamlIlHelpers.trf());
                footerHint.TextWrapping = TextWrapping.Wrap;

                // The result is returned as object. The caller receives the grid with all of its
                // children and bindings already attached.
                return grid;
            }
        }
    }
}
