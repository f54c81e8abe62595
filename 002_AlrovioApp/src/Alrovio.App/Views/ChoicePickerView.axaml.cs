using System;
using System.Linq;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

/// <summary>Picker shown in a popup. Clicking a row takes it. When the
/// picker shows previews, a side panel holds a turntable or arena preview
/// of the highlighted row.</summary>
public partial class ChoicePickerView : UserControl
{
	public ChoicePickerView()
	{
		InitializeComponent();
	}

	/// <summary>Play runs the row's preview action without picking the
	/// row.</summary>
	void OnPlay(object? sender, RoutedEventArgs e)
	{
		if ((sender as Control)?.DataContext is PickChoice c)
			c.Play?.Invoke();
		e.Handled = true;
	}

	/// <summary>Clicking a row commits it and closes. When the picker shows
	/// previews it only moves the highlight; "Use this" commits and
	/// closes.</summary>
	void OnPick(object? sender, RoutedEventArgs e)
	{
		var c = (sender as Control)?.DataContext as PickChoice;
		var picker = DataContext as ChoicePicker;

		// A click on a row with no PickChoice falls through and just closes.
		if (picker is { Previews: true } && c != null)
		{
			picker.HighlightChoice(c);
			return;
		}

		Close();
		if (c != null) picker?.Choose(c);
	}

	void OnUse(object? sender, RoutedEventArgs e)
	{
		// Use still closes the popup even without a picker.
		if (DataContext is not ChoicePicker picker) { Close(); return; }
		Close();
		picker.UseHighlight();
	}

	void OnCancel(object? sender, RoutedEventArgs e) => Close();

	/// <summary>The add footer button: a file picker filtered by the picker's
	/// file type and patterns; the local paths of the chosen files are handed
	/// to the picker.</summary>
	async void OnAdd(object? sender, RoutedEventArgs e)
	{
		if (DataContext is not ChoicePicker picker) return;
		var sp = TopLevel.GetTopLevel(this)?.StorageProvider;
		if (sp == null) return;
		// The storage provider is looked up before Close, while this view is still attached to a
		// top level; the popup then closes before the file dialog opens.
		Close();

		var files = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = picker.AddText?.TrimEnd('…'),
			FileTypeFilter = new[] { new FilePickerFileType(picker.AddFileType)
			{
				Patterns = picker.AddPatterns
			}},
		});
		// Files without a local path give null and are dropped, so AddFiles only receives real
		// paths. A cancelled dialog hands over an empty sequence.
		picker.AddFiles?.Invoke(files.Select(f => f.TryGetLocalPath()).OfType<string>());
	}

	void Close()
	{
		var popup = this.FindLogicalAncestorOfType<Popup>();
		if (popup != null) popup.Close();
	}
}
