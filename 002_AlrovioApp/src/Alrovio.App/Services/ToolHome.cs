using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>
/// Where the tool keeps its own things. By default that's the program's own folder; set
/// <c>ALROVIO_HOME</c> and it keeps everything there instead.
/// </summary>
public sealed class ToolHome
{
	private static readonly JsonSerializerOptions Indented = new()
	{
		WriteIndented = true,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
	};

	public string Root { get; }
	public string Work { get; }

	public string Profiles => Path.Combine(Root, "profiles");

	public string Roster => Path.Combine(Root, "wrestlers");

	public string Models => Path.Combine(Root, "models");

	public string Pictures => Path.Combine(Root, "pictures");

	public string Arenas => Path.Combine(Root, "arenas");

	public const string ArenaModelsFolder = "arena-models";

	public string ArenaModels => Path.Combine(Root, ArenaModelsFolder);

	public string FlyIns => Path.Combine(Root, "fly-ins");

	/// <summary>Sound themes.</summary>
	public string SoundSets => Path.Combine(Root, "sound-sets");

	/// <summary>Backdrop themes.</summary>
	public string MenuThemes => Path.Combine(Root, "menu-themes");

	/// <summary>Video themes: a movie to each screen.</summary>
	public string VideoThemes => Path.Combine(Root, "video-themes");

	public string VideoFiles => Path.Combine(Root, "video-files");

	public string MusicThemes => Path.Combine(Root, "music-themes");

	public string MusicFiles => Path.Combine(Root, "music-files");

	public string Downloaded => Path.Combine(Root, "downloaded");

	public string Linked => Path.Combine(Root, "linked");

	public string SettingsPath => Path.Combine(Root, "alrovio.json");

	private ToolHome(string root)
	{
		Root = root;
		Work = Path.Combine(root, "animations");
		// The work folder was work/ once: move it over to its new name.
		var legacyWork = Path.Combine(root, "work");
		// Any failure here keeps the old folder name in use; the moves below still run either way.
		try
		{
			if (Directory.Exists(legacyWork) && !Directory.Exists(Work))
				Directory.Move(legacyWork, Work);
		}
		catch
		{
			// A file from it is open - use the old name rather than start empty and overwrite
			// something.
			Work = legacyWork;
		}
		// These run after Work is settled, since they are handed this home with its final folders.
		RosterLibrary.MoveOldProfiles(this);
		FolderNames.Tidy(this);
		DownloadLibrary.MakeOldMoves(this);
	}

	/// <summary>
	/// A home made on the spot, for a test that mustn't touch the real one.
	/// </summary>
	public static ToolHome At(string root)
	{
		Directory.CreateDirectory(root);
		return new ToolHome(root);
	}

	public static ToolHome Find()
	{
		var overridden = Environment.GetEnvironmentVariable("ALROVIO_HOME");
		var root = !string.IsNullOrEmpty(overridden)
			? Path.GetFullPath(overridden)
			: AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
		return new ToolHome(root);
	}

	public JsonObject LoadSettings()
	{
		try
		{
			// A missing file, bad JSON or a top-level array all come back as an empty object.
			return JsonNode.Parse(File.ReadAllText(SettingsPath))?.AsObject() ?? new JsonObject();
		}
		catch
		{
			return new JsonObject();
		}
	}

	public void SaveSettings(JsonObject settings)
	{
		Directory.CreateDirectory(Root);
		// Written beside the file and then moved over it, so a write that fails part-way leaves
		// the old settings in place.
		var tmp = SettingsPath + ".new";
		File.WriteAllText(tmp, settings.ToJsonString(Indented) + "\n");
		File.Move(tmp, SettingsPath, overwrite: true);
	}

	/// <summary>
	/// The recomp this works with, stored in the settings once it has been chosen. Set
	/// ALROVIO_RECOMP to force one.
	/// </summary>
	public string? RecompFolder
	{
		get
		{
			var overridden = Environment.GetEnvironmentVariable("ALROVIO_RECOMP");
			if (!string.IsNullOrEmpty(overridden)) return overridden;
			// An empty or non-string "recomp" reads as not chosen.
			return LoadSettings()["recomp"] is JsonValue v && v.TryGetValue<string>(out var path)
				&& !string.IsNullOrEmpty(path)
				? path
				: null;
		}
		set
		{
			var settings = LoadSettings();
			settings["recomp"] = value;
			SaveSettings(settings);
		}
	}
}
