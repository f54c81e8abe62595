/*
 * Lets the user choose a disc image, either through a file picker or by dropping a file on the
 * drop zone, and passes its local path to the view model's SetDiscAsync. It also follows
 * DataContext changes, moving its PropertyChanged subscription from the old view model to the new
 * one. When HasError turns true, it scrolls the build output to the end.
 */
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VendettaSettings.ViewModels;

namespace VendettaSettings.Views;

public partial class SetupView : UserControl
{
    private SetupViewModel? _watched;

    public SetupView()
    {
        InitializeComponent();
        // Bubble routing as well as Direct lets drops on the drop zone's child elements reach
        // these handlers.
        DropZone.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        DropZone.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private SetupViewModel? Model => DataContext as SetupViewModel;

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_watched is not null)
        {
            // Detaching first keeps a replaced model from still scrolling this view.
            _watched.PropertyChanged -= OnModelChanged;
        }

        _watched = Model;
        if (_watched is not null)
        {
            _watched.PropertyChanged += OnModelChanged;
        }
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SetupViewModel.HasError) || !(Model?.HasError ?? false))
        {
            return;
        }

        // Posted at Background priority so it runs after layout, once the scroller's extent
        // includes the new content.
        Dispatcher.UIThread.Post(() => BuildScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    private async void OnBrowse(object? sender, RoutedEventArgs e)
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        var model = Model;
        if (provider is null || model is null)
        {
            return;
        }

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Your Def Jam Vendetta disc (USA, SLUS-20639)",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("PS2 disc image (.chd, .iso)")
                {
                    Patterns = new[] { "*.chd", "*.iso" },
                },
                FilePickerFileTypes.All,
            },
        });

        // A file without a local path makes TryGetLocalPath return null, so it is ignored.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
        {
            await model.SetDiscAsync(path);
        }
    }

    /// <summary>
    /// Shows a copy effect only when the drag carries files and refuses anything else.
    /// </summary>
    private void OnDragOver(object? sender, DragEventArgs e) =>
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }

        // Only the first dropped file is used, and a drop with no files or no local path does
        // nothing.
        if (e.DataTransfer.TryGetFiles()?.FirstOrDefault()?.TryGetLocalPath() is { } path)
        {
            await model.SetDiscAsync(path);
        }
    }
}
