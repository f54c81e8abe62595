/*
 * Builds in code the controls that show check items in the editor: a card per check with a tag,
 * title, detail text and two buttons, plus plain one-line and summary text views. Each static
 * template calls its builder on every use, so each item gets its own fresh controls. Item fields
 * bind to the item's own data context, while the button commands bind through the nearest
 * enclosing UserControl's DataContext, whose view model must expose GoToCheckCommand and
 * AcceptCheckCommand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Alrovio.Core.Encode;
using Alrovio.Core.Io;
using Alrovio.Core.Model;
using Alrovio.Core.Play;
using Alrovio.App.Code;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class EditorView : UserControl
{
    public EditorView()
    {
        InitializeComponent();
    }

    public static FuncDataTemplate<object> CheckTemplate { get; } = new((_, _) => BuildCheck());

    public static FuncDataTemplate<object> CheckLineTemplate { get; } = new((_, _) => BuildCheckLine());

    public static FuncDataTemplate<object> CheckSummaryTemplate { get; } = new((_, _) => BuildCheckSummary());

    /// <summary>
    /// Item templates run with the item as DataContext, so commands are reached by walking up to
    /// the nearest UserControl; for example "GoToCheckCommand" resolves as
    /// DataContext.GoToCheckCommand on that ancestor.
    /// </summary>
    private static Binding ViewModelBinding(string path) =>
        new($"DataContext.{path}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

    private static Control BuildCheck()
    {
        var card = new Border();
        card.Classes.Add("check");
        // Adds the "checkfix" class while IsResolved is true and removes it when false, so styles
        // can mark resolved checks.
        card.BindClass("checkfix", new Binding("IsResolved"), null);

        var tag = new TextBlock();
        tag.Bind(TextBlock.TextProperty, new Binding("NeedText"));
        var tagBorder = new Border { Child = tag };
        tagBorder.Classes.Add("needtag");

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(tagBorder);
        header.Children.Add(title);

        var detail = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // Uses the resource observable rather than a one-time lookup, so the colour follows later
        // changes to the "VText2" resource.
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("VText2"));

        var goButton = new Button { Content = "Go there" };
        goButton.Classes.Add("outline");
        goButton.Classes.Add("small");
        goButton.Bind(Button.CommandProperty, ViewModelBinding("GoToCheckCommand"));
        // An empty binding passes the check item itself, telling the command which check to act
        // on.
        goButton.Bind(Button.CommandParameterProperty, new Binding());

        var meantButton = new Button { Content = "I meant it" };
        meantButton.Classes.Add("outline");
        meantButton.Classes.Add("small");
        // The "!" negates IsResolved, so this button hides once the check is resolved.
        meantButton.Bind(Visual.IsVisibleProperty, new Binding("!IsResolved"));
        meantButton.Bind(Button.CommandProperty, ViewModelBinding("AcceptCheckCommand"));
        meantButton.Bind(Button.CommandParameterProperty, new Binding());

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        buttons.Children.Add(goButton);
        buttons.Children.Add(meantButton);

        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(header);
        content.Children.Add(detail);
        content.Children.Add(buttons);

        card.Child = content;
        return card;
    }

    private static Control BuildCheckLine()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
        return text;
    }

    private static Control BuildCheckSummary()
    {
        var text = new TextBlock { FontSize = 13 };
        text.Bind(TextBlock.TextProperty, new Binding("Summary"));
        return text;
    }
}
