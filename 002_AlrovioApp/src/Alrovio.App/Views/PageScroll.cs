using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Alrovio.App.Views;

/// <summary>The scroller a whole page sits in: up and down only, the page keeps the window's width.</summary>
public class PageScroll : ScrollViewer
{
    protected override Type StyleKeyOverride => typeof(ScrollViewer);

    public PageScroll()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
    }
}
