using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.StandIn;
using Avalonia.Threading;

namespace Alrovio.App.Tests;

/// <summary>The animations page and the animation editor, as the window makes them, on the stand-in recomp.</summary>
[Collection("ToolHome")]
public class EditorTests
{
    private static MainViewModel Window(out string root)
    {
        root = Path.Combine(Path.GetTempPath(), "alrovio-editor-" + Guid.NewGuid().ToString("N"));
        StandInGame.Write(Path.Combine(root, "recomp"));
        Environment.SetEnvironmentVariable("ALROVIO_RECOMP", Path.Combine(root, "recomp"));
        Environment.SetEnvironmentVariable("ALROVIO_HOME", Path.Combine(root, "home"));
        return new MainViewModel(ToolHome.Find());
    }

    private static void Settle(Task t)
    {
        while (!t.IsCompleted) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(5); }
        Dispatcher.UIThread.RunJobs();
        t.GetAwaiter().GetResult();
    }

    [Fact]
    public void Explore()
    {
        var main = Window(out _);
        var page = main.Animations;
        Settle(page.CreateNewCommand.ExecuteAsync(null));
        Assert.Equal("", page.GameProblem);
        Assert.NotEmpty(page.GameMoves);
        page.DialogName = "MY MOVE";
        Settle(page.ConfirmCommand.ExecuteAsync(null));
        Assert.Equal("", page.DialogError);
        Assert.Equal("MY MOVE", page.Selected!.Name);
        var pre = main.PreviewEditorAsync(page.Selected.Item);
        Settle(pre);
        Settle(page.OpenEditorCommand.ExecuteAsync(null));
        Assert.Equal("", main.Message);
        var ed = main.Editor!;
        Settle(ed.ContextReady);
        ed.TogglePlayCommand.Execute(null);
    }
}
