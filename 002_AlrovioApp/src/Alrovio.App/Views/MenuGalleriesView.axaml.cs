using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class MenuGalleriesView : UserControl {
	/// <summary>
	/// Both .jpg and .jpeg are listed, so either spelling shows up.
	/// </summary>
	private static readonly FilePickerFileType Pictures = new("A picture (.png, .jpg)")
	{
		Patterns = new[] {"*.png", "*.jpg", "*.jpeg"}
	};

	/// <summary>
	/// Used only for saving, to match DefaultExtension "png".
	/// </summary>
	private static readonly FilePickerFileType Png = new("A picture (.png)") { Patterns = new[] { "*.png" } };

	public MenuGalleriesView() {
		InitializeComponent();
	}

	//Selecting with a dialog window is asynchronous: we start it and wait for the selection to happen, without stopping the user or the application.
	private async Task<IReadOnlyList<string>> PickAsync(string title, bool many) {
		IStorageProvider? storage = TopLevel.GetTopLevel(this)?.StorageProvider;
		//no window to show the dialog in
		if (storage is null) return Array.Empty<string>();
		IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions {
			Title = title, AllowMultiple = many, FileTypeFilter = new[] { Pictures }
		});
		//only the ones on the disk, not on the network or in the cloud. the ViewModel handles it from there
		return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
	}

	/// <summary>
	/// Cancelling the dialog gives a null file, and a file that isn't local gives a null path. In
	/// both cases nothing is saved.
	/// </summary>
	private async void OnSavePng(object? sender, RoutedEventArgs e) {
		if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return;
		if (DataContext is not MenuGalleriesViewModel model) return;
		IStorageFile? file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions {
			Title = "Save the photo",
			SuggestedFileName = model.SavePngName,
			DefaultExtension = "png",
			FileTypeChoices = new[] { Png },
			ShowOverwritePrompt = true
		});
		string? path = file?.TryGetLocalPath();
		if (path != null) await model.SaveGamePhotoAsync(path);
	}

	private async void OnChooseFile(object? sender, RoutedEventArgs e) {
		if (DataContext is not MenuGalleriesViewModel model) return;
		// Cancelling gives an empty list, so FirstOrDefault is null and the model isn't touched.
		if ((await PickAsync("Choose a picture", false)).FirstOrDefault() is { } path)
			model.ChooseFile(path);
	}

	private async void OnChooseOwn(object? sender, RoutedEventArgs e) {
		if (DataContext is not MenuGalleriesViewModel model) return;
		if ((await PickAsync("Choose a picture", false)).FirstOrDefault() is { } path)
			model.ChooseOwn(path);
	}

	private async void OnChooseAdd(object? sender, RoutedEventArgs e) {
		if (DataContext is not MenuGalleriesViewModel model) return;
		IReadOnlyList<string> paths = await PickAsync("Choose the pictures", true);
		// An empty list (cancelled, or no local files) doesn't reach ChooseAdd.
		if (paths is { Count: > 0 }) model.ChooseAdd(paths);
	}

	//Moving the table: we remember where we grabbed it and pass along the difference as the pointer moves.
	private Point? _dragFrom;

	private void OnBoxPressed(object? sender, PointerPressedEventArgs e) {
		if (sender is not Control box || box.Parent is not Visual stage) return;
		// The position is measured against the parent, because the box itself moves and would
		// shift its own coordinates.
		_dragFrom = e.GetPosition(stage);
		// Capturing keeps moves and the release coming here even when the pointer leaves the box.
		e.Pointer.Capture(sender as IInputElement);
	}

	private void OnBoxMoved(object? sender, PointerEventArgs e) {
		if (_dragFrom is not { } from || sender is not Control box || box.Parent is not Visual stage) return;
		if (DataContext is not MenuGalleriesViewModel model) return;
		Point now = e.GetPosition(stage);
		// Only the step since the last event is passed, e.g. from (10,10) to (14,7) gives
		// MoveBox(4,-3).
		model.MoveBox(now.X - from.X, now.Y - from.Y);
		_dragFrom = now;
	}

	private void OnBoxReleased(object? sender, PointerReleasedEventArgs e) {
		// With the start cleared, pointer moves without a press do nothing.
		_dragFrom = null;
		e.Pointer.Capture(null);
	}
}
