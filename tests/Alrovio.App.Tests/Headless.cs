using Avalonia;
using Avalonia.Headless;

namespace Alrovio.App.Tests;

/// <summary>The test assembly's one Avalonia: the headless platform, started once on a thread of its own, for every
/// test class that makes the window's view models (they draw bitmaps; the editor's run on its dispatcher).</summary>
internal static class Headless
{
    public static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.StartNew(typeof(Application), AvaloniaTestIsolationLevel.PerAssembly);
}
