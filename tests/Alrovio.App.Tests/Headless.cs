using Avalonia;
using Avalonia.Headless;

namespace Alrovio.App.Tests;

/// <summary>The test assembly's one Avalonia: the headless platform, started once on a thread of its own, for every
/// test class that makes the window's view models (they draw bitmaps; the editor's run on its dispatcher). It runs the
/// tool's own App, so the window's views find the theme, brushes and styles of App.axaml.</summary>
internal static class Headless
{
    /// <summary>
    /// There is one headless app for all tests. It starts on first use of this field and is never
    /// restarted.
    /// </summary>
    public static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.StartNew(typeof(App), AvaloniaTestIsolationLevel.PerAssembly);
}
