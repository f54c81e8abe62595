using Alrovio.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Threading;
using System.Collections.Specialized;
using System.Linq;

namespace Alrovio.App.Views;

/// <summary>Adds the current work to a mod project, either in place of an
/// existing wrestler's attire or in a new roster slot.</summary>
public partial class AddToProjectDialog : UserControl
{
    AddToProjectViewModel? _model;

    public AddToProjectDialog()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unhook the previous model first, so a replaced view model's slot changes stop
            // reaching this view.
            if (_model is not null) _model.NewSlots.CollectionChanged -= OnNewSlots;
            _model = DataContext as AddToProjectViewModel;
            if (_model is not null) _model.NewSlots.CollectionChanged += OnNewSlots;
        };
    }

    // scroll the new slot's row into view once its border exists
    void OnNewSlots(object? sender, NotifyCollectionChangedEventArgs e) =>
        Dispatcher.UIThread.Post(() =>
        {
            // Looks up the row flagged IsThis; with no model or no such row the index stays -1 and
            // nothing scrolls.
            var row = _model?.NewSlots.ToList().FindIndex(r => r.IsThis) ?? -1;
            if (row >= 0) NewSlotList.ContainerFromIndex(row)?.BringIntoView();
        }, DispatcherPriority.Background);
}
