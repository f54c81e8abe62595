/*
 * Loads the arena editor's markup and offers static tests that pick out buttons and scrollers by
 * style class, visibility or exact label text.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class ArenaEditorView : UserControl
{
    public ArenaEditorView()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private static bool IsPickButton(Button b) => b.Classes.Contains("pick");

    /// <summary>
    /// Effective visibility is also false when any ancestor is hidden.
    /// </summary>
    private static bool IsVisibleButton(Button b) => b.IsEffectivelyVisible;

    private static bool IsVisibleScroller(ScrollViewer s) => s.IsEffectivelyVisible;

    /// <summary>
    /// Non-string content becomes null, so the comparison with true yields false.
    /// </summary>
    private static bool IsCopySetButton(Button b) => ((string?)(b.Content as string))?.StartsWith("Copy set ") == true;

    /// <summary>
    /// Exact match, including the single ellipsis character; three dots would not match.
    /// </summary>
    private static bool IsCopyToButton(Button b) => b.Content as string == "Copy to…";

    private static bool IsStartFromArenaButton(Button b) => b.Content as string == "Start from a game arena…";

    private static bool IsChecksButton(Button b) => b.Classes.Contains("checks");
}
