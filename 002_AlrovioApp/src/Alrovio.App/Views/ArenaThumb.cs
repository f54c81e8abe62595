using Alrovio.App.ViewModels;
using Avalonia.Layout;
using Avalonia.Media.Imaging;

namespace Alrovio.App.Views;

/// <summary>Renders an arena view off-screen to a bitmap.</summary>
public static class ArenaThumb
{
    /// <summary>
    /// Waits for the view's read to complete, renders the arena at the
    /// given or current camera shot, and returns a bitmap.
    /// Null when the arena could not be read.
    /// </summary>
    public static async Task<Bitmap?> MakeAsync(ArenaViewState view,
        Alrovio.Core.Pose.CameraShot? shot = null,
        int width = 320, int height = 180)
    {
        // Polls every 100 ms, at most 300 times (about 30 s). The first 20 polls (about 2 s) wait
        // even if reading has not started; after that, only while still reading.
        for (var w = 0; w < 300 && view.Drawn is null && (w < 20 || view.Reading); w++)
            await Task.Delay(100);
        if (view.Drawn is null) return null;
        var view2 = new ArenaView
        {
            Arena = view.Drawn,
            Lights = view.Lights,
            Shot = shot ?? view.Shot,
            Width = width,
            Height = height,
        };
        // A detached control gets no layout pass, so measure and arrange before rendering.
        view2.Measure(new Avalonia.Size(width, height));
        view2.Arrange(new Avalonia.Rect(0, 0, width, height));
        var bmp = new RenderTargetBitmap(new Avalonia.PixelSize(width, height));
        bmp.Render(view2);
        return bmp;
    }
}
