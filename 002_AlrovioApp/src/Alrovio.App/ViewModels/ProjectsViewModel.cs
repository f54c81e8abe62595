/*
 * Keeps the state for the list of games and the one open game as properties the MVVM toolkit
 * builds from the private fields, with flags that show or hide each dialog. A game's picture is a
 * file in the game's folder, named by a "picture" entry in its project.json. SetProjectPicture
 * changes that file and entry, then reads them back through PictureOf, so the open game and its
 * row in the list show what is really saved. ShowList and ProjectName together decide whether the
 * list or the open game is shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// The games you made, and everything inside one of them.
/// </summary>
public partial class ProjectsViewModel : ObservableObject
{
	private readonly MainViewModel _main;

	/// <summary>
	/// Changing this also raises a change for HasProjectPicture, which is worked out from it.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasProjectPicture))] private Bitmap? _projectPicture;
	[ObservableProperty] private bool _hasProjects;
	[ObservableProperty] private bool _statusBad;
	[ObservableProperty] private bool _unchangedOpen;

	[ObservableProperty] private bool _slotIsChangedOrNew;
	[ObservableProperty] private bool _slotIsNew;
	[ObservableProperty] private bool _slotIsChanged;
	[ObservableProperty] private bool _pickerOpen;
	[ObservableProperty] private bool _wholeOpen;
	private Services.GameProject? _project;

	private bool _ownList;

	private int _pickTarget;

	// What's being filled: the whole, or the current slot, or a new one.
	private bool _pickWhole;
	private bool _pickNewSlot;

	/// <summary>
	/// The game's own picture, if one is on the disk beside it.
	/// </summary>
	private static Bitmap? PictureOf(Services.GameProject project)
	{
		try
		{
			// Any failure, such as a missing or broken project.json, lands in the empty catch and
			// gives null instead of an error.
			string json = File.ReadAllText(Path.Combine(project.Folder, "project.json"));
			// The entry must be a non-empty string that is a bare file name; Path.GetFileName
			// drops any folder part, so "art/p.png" fails the check and only a file lying directly
			// in the game's folder is read.
			if (JsonNode.Parse(json)?["picture"] is JsonValue value
				&& value.TryGetValue<string>(out string? name)
				&& name.Length > 0 && Path.GetFileName(name) == name
				&& File.Exists(Path.Combine(project.Folder, name)))
			{
				using var stream = File.OpenRead(Path.Combine(project.Folder, name));
				return new Bitmap(stream);
			}
		}
		catch { }
		return null;
	}

	/// <summary>
	/// Puts in a picture, or takes it off with null; the game's row in the list follows.
	/// </summary>
	public void SetProjectPicture(string path)
	{
		// With no game open there is no folder to write to, so nothing changes.
		if (_project == null) return;
		try
		{
			string jsonPath = Path.Combine(_project.Folder, "project.json");
			var root = JsonNode.Parse(File.ReadAllText(jsonPath))!.AsObject();
			// All three known picture names are deleted first, so moving from a .png to a .jpg
			// doesn't leave the old file beside the new one.
			foreach (var name in new[] { "picture.png", "picture.jpg", "picture.jpeg" })
				if (File.Exists(Path.Combine(_project.Folder, name))) File.Delete(Path.Combine(_project.Folder, name));
			// A null path takes the picture off: the entry is removed and no file is copied.
			if (path == null) root.Remove("picture");
			else
			{
				// Only the extension is kept, in lower case: "D:\art\Cover.JPG" becomes
				// "picture.jpg", and the copy overwrites any file already there with that name.
				string copy = "picture" + Path.GetExtension(path).ToLowerInvariant();
				File.Copy(path, Path.Combine(_project.Folder, copy), true);
				root["picture"] = copy;
			}
			// The whole object is written back, indented, so the other entries in project.json are
			// kept.
			File.WriteAllText(jsonPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
			Error = "";
		}
		catch (Exception exception) { Error = "The picture couldn't be changed: " + exception.Message; }
		// This runs after success and failure alike, so the shown picture is whatever is really on
		// disk, even when a change stopped halfway.
		ProjectPicture = PictureOf(_project);
		// The row is found by name among project rows only; if none matches, only the open game's
		// picture changes.
		var row = Projects.FirstOrDefault(r => r.IsProject && r.Name == _project.Name);
		if (row != null) row.Picture = ProjectPicture;
	}

	/// <summary>
	/// Passes null, which takes the picture off as described above.
	/// </summary>
	[RelayCommand] private void NoProjectPicture() => SetProjectPicture(null);
	public bool HasProjectPicture => ProjectPicture != null;

	[ObservableProperty] private bool _newProjectOpen;

	public const string StatusName = "kit-status.json";

	private Action<Services.SlotPlace>? _pickInto;

	[ObservableProperty] private bool _installOpen;
	[ObservableProperty] private bool _installHasRows;
	[ObservableProperty] private bool _notAModOpen;
	[ObservableProperty] private string _installProject;
	[ObservableProperty] private bool _installPicksProject;
	private bool _openingAdd;
	private Services.ImportPackage _package;
	private object _adding;
	private bool _updating;
	private const string NewSlotChoice = "New slot";
	private const string NewPlaceChoice = "New place";

	[ObservableProperty] private bool _removeOpen;
	private Services.InstalledCopy _removing;
	[ObservableProperty] private bool _updateAskOpen;
	[ObservableProperty] private bool _hasUpdates;

	/// <summary>The game being copied or renamed from the main page.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(ManageOpen),
		nameof(ManageNaming), nameof(ManageTitle), nameof(ManageNameProblem),
		nameof(HasManageNameProblem), nameof(CanManageName))] private bool _copyingProject;
	/// <summary>
	/// Each of these three flags raises changes for the dialog properties worked out from it;
	/// deleting needs no new name, so it only refreshes ManageOpen and ManageTitle.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(ManageOpen),
		nameof(ManageNaming), nameof(ManageTitle), nameof(ManageNameProblem),
		nameof(HasManageNameProblem), nameof(CanManageName))] private bool _renamingProject;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(ManageOpen),
		nameof(ManageTitle))] private bool _deletingProject;

	[ObservableProperty] private bool _fighterOrderChanged;
	[ObservableProperty] private bool _stageOrderChanged;

	public const string OriginalPrefix = "original.";
	private ModelTurntable? _pickTable;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasPickSelected))] private AttirePickRow? _pickSelected;
	[ObservableProperty] private bool _stageIsCustom;
	[ObservableProperty] private bool _stageIsChangedOrNew;
	[ObservableProperty] private bool _stageIsNew;
	[ObservableProperty] private bool _stageIsChanged;
	[ObservableProperty] private Bitmap? _stagePicture;
	[ObservableProperty] private bool _stagePickerOpen;
	private bool _stagePickNew;
	private ArenaViewState? _stageView;
	private ArenaViewState? _stagePickView;
	[ObservableProperty] private Bitmap? _stageThumbPicture;
	[ObservableProperty] private Bitmap? _stageNamePicture;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasStagePickSelected))] private StagePickRow? _stagePickSelected;
	[ObservableProperty] private ThemeCard? _videoThemeCard;
	[ObservableProperty] private ThemeCard? _musicThemeCard;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasThemeScreenPicture))] private Bitmap? _themeScreenPicture;
	private int _menuDrawing;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasThemeVideo), nameof(NoThemeVideo))] private Services.VideoPlayback? _themeVideo;
	private int _videoPicking;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasThemeSong))] private MusicPreview? _themeSong;
	[ObservableProperty] private byte[]? _themeSongPeaks;
	[ObservableProperty] private double _themeSongTotal;
	[ObservableProperty] private bool _themesStacked;
	[ObservableProperty] private ThemeCard? _menuThemeCard;
	[ObservableProperty] private bool _themePickerOpen;

	/// <summary>
	/// These two are always opposites: the list shows when ShowList is set or no game is open, so
	/// ShowList false with an empty ProjectName still shows the list.
	/// </summary>
	public bool IsListShown => ShowList || !HasProject;
	public bool IsProjectShown => !ShowList && HasProject;

	/// <summary>
	/// Only switches the view; ProjectName is left as it is, so the game shows again once ShowList
	/// is cleared.
	/// </summary>
	[RelayCommand] private void BackToProjects() => ShowList = true;

	/// <summary>
	/// An empty name means no game is open; HasSlot reads SlotTitle the same way.
	/// </summary>
	public bool HasProject => ProjectName.Length > 0;
	public bool HasSlot => SlotTitle.Length > 0;
}
