/*
 * Constructs the user control and loads its XAML-defined content from the constructor.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Alrovio.App.Views;

public partial class ArenaEditorView : UserControl
{
    public ArenaEditorView() => InitializeComponent();

    /// <summary>
    /// Fills this instance from its matching XAML markup at runtime.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
