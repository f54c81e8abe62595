/*
 * Keeps the ReferenceImage control in step with the view model's video frame. Once the DataContext
 * is an EditorViewModel, the view listens for VideoFramePath changes and waits 150 ms. It then
 * loads that file as a bitmap on the UI thread, provided it is still the current path and exists.
 * SetReferenceImage sets or clears the image directly.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class EditorView : UserControl
{
    public EditorView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is EditorViewModel vm)
            vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EditorViewModel.VideoFramePath) &&
            DataContext is EditorViewModel vm)
        {
            var path = vm.VideoFramePath;
            // A null path leaves the previous image showing.
            if (path == null) return;
            _ = Task.Delay(150).ContinueWith(_ =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // If the path changed again within 150 ms, this stale callback skips and only
                    // the later one loads.
                    if (path == vm.VideoFramePath && File.Exists(path))
                    {
                        try { ReferenceImage.Source = new Avalonia.Media.Imaging.Bitmap(path); }
                        catch (Exception ex) { Debug.Warn($"ref-image load failed: {ex.Message}"); }
                    }
                }),
                TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    public void SetReferenceImage(string? path)
    {
        // A null or missing path clears the image. A failed load leaves the old image in place.
        try { ReferenceImage.Source = path != null && File.Exists(path) ? new Avalonia.Media.Imaging.Bitmap(path) : null; }
        catch (Exception ex) { Debug.Warn($"SetReferenceImage failed: {ex.Message}"); }
    }
}
