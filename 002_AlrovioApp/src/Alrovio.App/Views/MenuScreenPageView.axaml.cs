/*
 * Code-behind for the menu screen view that turns user actions into calls on its
 * MenuScreenPageViewModel. Three button handlers open the platform file picker to load a PNG, save
 * a PNG or add a TTF/OTF font, then pass the chosen local path to the view model. A pointer
 * handler maps taps on the preview image back to game coordinates and forwards them as clicks.
 * Every handler reads the view model from DataContext and returns silently when it is absent or of
 * another type.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Controls.ApplicationLifetimes;
using System.Linq;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class MenuScreenPageView : UserControl
{
    public MenuScreenPageView()
    {
        InitializeComponent();
    }

    private async void OnChooseFile(object? sender, RoutedEventArgs e)
    {
        // The storage provider comes from the hosting TopLevel; if the control is not attached to
        // one, or the view model is missing, the handler does nothing.
        if (TopLevel.GetTopLevel(this) is not { StorageProvider: { } provider } || DataContext is not MenuScreenPageViewModel model)
        {
            return;
        }

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a picture",
            FileTypeFilter = [Png]
        });
        // Only the first picked file is used, and a pick with no local file-system path is
        // ignored, so the view model always receives a plain path string.
        if (files.FirstOrDefault() is { } file && file.TryGetLocalPath() is { } path)
        {
            model.ChooseFile(path);
        }
    }

    private async void OnSavePng(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not { StorageProvider: { } provider } || DataContext is not MenuScreenPageViewModel model)
        {
            return;
        }

        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the picture",
            SuggestedFileName = model.SavePngName,
            DefaultExtension = "png",
            FileTypeChoices = [Png],
            ShowOverwritePrompt = true
        });
        // The save picker returns null on cancel, which skips the save.
        if (file?.TryGetLocalPath() is { } path)
        {
            await model.SaveGamePictureAsync(path);
        }
    }

    private async void OnAddFont(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not { StorageProvider: { } provider } || DataContext is not MenuScreenPageViewModel model)
        {
            return;
        }

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add a font file",
            FileTypeFilter = [Fonts]
        });
        if (files.FirstOrDefault() is { } file && file.TryGetLocalPath() is { } path)
        {
            model.AddFont(path);
        }
    }

    /// <summary>
    /// The same PNG type serves as the open filter and the save choice.
    /// </summary>
    private static readonly FilePickerFileType Png = new("A picture (.png)") { Patterns = ["*.png"] };
    private static readonly FilePickerFileType Fonts = new("A font (.ttf, .otf)") { Patterns = ["*.ttf", "*.otf"] };

    /// <summary>
    /// Converts a tap on the preview into a game-space coordinate and simulates a UI click.
    /// </summary>
    private void OnScreenPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (sender is not Image image || image.Source is not { } source || DataContext is not MenuScreenPageViewModel model)
        {
            return;
        }

        var point = e.GetPosition(image);
        var imageSize = source.Size;
        var bounds = image.Bounds.Size;
        // An empty source or a zero-sized control would make the scale divide by zero.
        if (imageSize.Width <= 0 || imageSize.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // The picture is stretched uniformly (Uniform), so the drawn rectangle is centered.
        var scale = Math.Min(bounds.Width / imageSize.Width, bounds.Height / imageSize.Height);
        // Example: a 640x480 image in a 1000x600 control gives scale min(1.5625, 1.25) = 1.25,
        // drawn size 800x600, left = 100, top = 0.
        var left = (bounds.Width - imageSize.Width * scale) / 2;
        var top = (bounds.Height - imageSize.Height * scale) / 2;
        // The tap is taken into image pixels, then x is rescaled to DrawnWidth and y to 480 units.
        // In the example, a tap at x=500 gives (500-100)/1.25 = 320 image pixels. Taps in the
        // letterbox margins give negative or oversized values, which are passed on unchanged.
        model.ClickAt((point.X - left) / scale * model.DrawnWidth / imageSize.Width,
                      (point.Y - top) / scale * 480.0 / imageSize.Height);
    }
}
