using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace Alrovio.App.Services;

/// <summary>One of the game's movies, as listed in movies.csv: which file it lives in, how long
/// it plays, and how it is grouped.</summary>
public sealed record GameMovie(string Key, string Name, string Group, string Hero, string File,
	double Seconds, string Plays, string Skip, int Order)
{
	/// <summary>The name with its hero in front when it has one.</summary>
	public string FullName => Hero.Length > 0 ? $"{Hero} · {Name}" : Name;

	public string LengthText => VideoShapes.Clock(Seconds);
}

public static class VideoCatalogue
{
	public const string Start = "start";
	public const string Tutorial = "tutorial";
	public const string Credits = "credits";
	public const string Story = "story";

	/// <summary>The heroes, in order.</summary>
	public static readonly string[] Heroes = ["BRIGGS", "PROOF", "SPIDER", "TANK"];

	private static List<GameMovie>? _movies;

	/// <summary>
	/// Read from the embedded file once, on first use, and kept from then on.
	/// </summary>
	public static IReadOnlyList<GameMovie> Movies => _movies ??= Load();

	public static GameMovie? Find(string key) => Movies.FirstOrDefault(m => m.Key == key);

	private static List<GameMovie> Load()
	{
		var movies = new List<GameMovie>();
		using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("videos/movies.csv");
		// With no embedded list there are simply no movies.
		if (stream is null) return movies;

		using var reader = new StreamReader(stream);
		string[]? head = null;
		while (reader.ReadLine() is { } line)
		{
			// Comments and blank lines are skipped anywhere, before the header as well.
			if (line.StartsWith('#') || line.Length == 0) continue;
			var cells = MenuCatalogue.SplitCsv(line);
			// Columns are found by header name, so their order in the file is free. A missing
			// column or a short row reads as "".
			string Cell(string name)
			{
				var i = head is null ? -1 : System.Array.IndexOf(head, name);
				return i < 0 || i >= cells.Count ? "" : cells[i];
			}
			// The first row that is neither comment nor blank is the header and is never a movie.
			if (head is null) { head = [.. cells]; continue; }
			movies.Add(new GameMovie(Cell("key"), Cell("name"), Cell("group"), Cell("hero"),
				Cell("file"),
				double.TryParse(Cell("seconds"), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 0,
				Cell("plays"), Cell("skip"),
				int.TryParse(Cell("order"), out var o) ? o : 0));
		}
		return movies;
	}

	/// <summary>The game's own file for a movie, or null when there is no recomp or the file
	/// isn't there.</summary>
	public static string? GameFile(RecompLink? link, GameMovie movie)
	{
		if (link is null) return null;
		var file = Path.Combine(link.GameDir, movie.File);
		return File.Exists(file) ? file : null;
	}
}

/// <summary>One movie in Video files and what it is, counted off the file itself.</summary>
public sealed class VideoFileItem
{
	public required string File { get; init; }
	public string Name => Path.GetFileName(File);
	/// <summary>Null when the runtime isn't there or the file couldn't be counted.</summary>
	public VideoInfo? Info { get; init; }
	public string Line => Info?.Line ?? (Problem.Length > 0 ? Problem : "");
	public string Problem { get; init; } = "";
}

/// <summary>
/// The shared Video files folder: its movies, their cached details, and adding, renaming and
/// removing them.
/// </summary>
public static class VideoFileLibrary
{
	/// <summary>The movie containers taken as videos.</summary>
	public static readonly string[] Extensions = [".mp4", ".m4v", ".mov", ".mkv", ".webm", ".avi", ".mpg", ".mpeg", ".wmv", ".flv", ".ts", ".m2ts"];

	public static bool IsVideo(string file) =>
		Extensions.Contains(Path.GetExtension(file).ToLowerInvariant());

	/// <summary>
	/// Every video here, newest first, each counted off the file itself - but only once: the
	/// answer is kept per file in a hidden cache, read back while the file hasn't changed.
	/// </summary>
	public static List<VideoFileItem> List(ToolHome home, RecompLink? link)
	{
		var found = new List<VideoFileItem>();
		if (!Directory.Exists(home.VideoFiles)) return found;
		var castable = VideoFfmpeg.Ready(link);
		// Gate keeps one listing at a time reading, probing and rewriting the cache, so two
		// listings can't overwrite each other's entries.
		lock (Gate)
		{
			var cache = ReadCache(home);
			var changed = false;
			foreach (var file in Directory.GetFiles(home.VideoFiles)
				.Where(f => IsVideo(f) && !Path.GetFileName(f).StartsWith('_'))
				.OrderByDescending(File.GetLastWriteTime))
			{
				var name = Path.GetFileName(file);
				var stamp = Stamp(file);
				// A failed probe is cached too, as a problem with no width. A file that can't be
				// read isn't probed again until its size or write time changes.
				if (cache[name] is JsonObject o && Text(o, "stamp") == stamp)
				{
					found.Add(new() { File = file, Info = FromJson(o), Problem = Text(o, "problem") });
					continue;
				}
				if (!castable)
				{
					// No reading to be had: show it for what it is and cache nothing - the next
					// look that can read one will fill it in.
					found.Add(new() { File = file });
					continue;
				}
				var info = VideoFfmpeg.Probe(file, out var why);
				cache[name] = ToJson(info, why, stamp);
				changed = true;
				found.Add(new() { File = file, Info = info, Problem = info is null ? why : "" });
			}
			// The cache is rewritten only when something was probed.
			if (changed) WriteCache(home, cache);
		}
		return found;
	}

	public static VideoFileItem? Find(ToolHome home, RecompLink? link, string name) =>
		List(home, link).FirstOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

	/// <summary>Not a fingerprint for security - size and write time.</summary>
	private static string Stamp(string file)
	{
		var info = new FileInfo(file);
		// A 1,048,576-byte file gives "1048576:" followed by its UTC write time in ticks. A change
		// to either counts as a new file.
		return $"{info.Length}:{info.LastWriteTimeUtc.Ticks}";
	}

	private static string Text(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

	private static VideoInfo? FromJson(JsonObject o)
	{
		double D(string k) => o[k] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;
		// An entry without a width is a cached failure: no info, only its problem.
		if (o["width"] is not JsonValue w) return null;
		var width = w.GetValue<int>();
		var height = (int)D("height");
		var aspect = D("aspect");
		var fps = D("fps");
		var seconds = D("seconds");
		var sound = o["sound"] is JsonValue s && s.GetValue<bool>();
		var codec = Text(o, "codec");
		return new VideoInfo(width, height, aspect, fps, seconds, sound, codec);
	}

	private static JsonObject ToJson(VideoInfo? info, string? why, string stamp)
	{
		var o = new JsonObject { ["stamp"] = stamp };
		if (info is null) { o["problem"] = why; return o; }
		o["width"] = info.Width;
		o["height"] = info.Height;
		o["aspect"] = info.Aspect;
		o["fps"] = info.Fps;
		o["seconds"] = info.Seconds;
		o["sound"] = info.HasSound;
		o["codec"] = info.Codec;
		return o;
	}

	private static string CachePath(ToolHome home) => Path.Combine(home.VideoFiles, "_info.json");

	private static JsonObject ReadCache(ToolHome home)
	{
		try
		{
			return File.Exists(CachePath(home))
				? JsonNode.Parse(File.ReadAllText(CachePath(home)))?.AsObject() ?? new JsonObject()
				: new JsonObject();
		}
		catch { return new JsonObject(); }
	}

	private static void WriteCache(ToolHome home, JsonObject cache)
	{
		var path = CachePath(home);
		File.WriteAllText(path + ".new", cache.ToJsonString(Indented) + "\n");
		File.Move(path + ".new", path, overwrite: true);
	}

	private static readonly object Gate = new();
	private static readonly System.Text.Json.JsonSerializerOptions Indented = new() { WriteIndented = true };

	/// <summary>The name a brand-new file takes the next free way along: notes.mp4, notes 2.mp4,
	/// notes 3.mp4...</summary>
	public static string FreeName(ToolHome home, string name, string? except = null)
	{
		var stem = Path.GetFileNameWithoutExtension(name);
		var ext = Path.GetExtension(name);
		var outName = name;
		// Counting starts at 2: with notes.mp4 and notes 2.mp4 present, the answer is notes 3.mp4.
		// A name equal to except, case aside, counts as free.
		for (var n = 2; Taken(home, outName, except); n++) outName = $"{stem} {n}{ext}";
		return outName;
	}

	private static bool Taken(ToolHome home, string name, string? except) =>
		File.Exists(Path.Combine(home.VideoFiles, name))
		&& !string.Equals(name, except, StringComparison.OrdinalIgnoreCase);

	/// <summary>Why a name won't do, or null when it will: never empty, never with characters a
	/// file name can't have, and never another video's name.</summary>
	public static string? CheckName(ToolHome home, string name, VideoFileItem? renaming = null)
	{
		name = name.Trim();
		// "  .mp4" is refused here: the part before the extension is empty.
		if (Path.GetFileNameWithoutExtension(name).Trim().Length == 0)
			return "A name is needed.";
		if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			return "A file's name can't have \\ / : * ? \" < > or |.";
		// Renaming to its own name, even with only a change of case, passes.
		if (Taken(home, name, renaming?.Name))
			return $"Another video in Video files is called {name}: type another name.";
		return null;
	}

	/// <summary>
	/// Adds files to Video files - copies, the sources left where they are, and names don't
	/// collide (IOW 2.mp4, IOW 3.mp4...): where one's already here the copy takes the next free
	/// name along rather than overwriting it.
	/// </summary>
	public static List<string> Add(ToolHome home, IEnumerable<string> files)
	{
		Directory.CreateDirectory(home.VideoFiles);
		var addedNames = new List<string>();
		foreach (var file in files)
		{
			var name = FreeName(home, Path.GetFileName(file));
			// FreeName chose a name not in use, so this copy doesn't overwrite.
			File.Copy(file, Path.Combine(home.VideoFiles, name));
			// A copy counts as new: it sorts to the top rather than keeping the source file's age.
			File.SetLastWriteTime(Path.Combine(home.VideoFiles, name), DateTime.Now);
			addedNames.Add(name);
		}
		return addedNames;
	}

	/// <summary>A file may be held open for a moment: try again for a while rather than fail
	/// at once.</summary>
	private static void Retry(Action step)
	{
		// Only IOException is retried: 20 tries 100 ms apart, about two seconds. The 21st failure
		// is thrown.
		for (var tries = 0; ; tries++)
			try { step(); return; }
			catch (IOException) when (tries < 20) { Thread.Sleep(100); }
	}

	/// <summary>
	/// Puts a file in this one's place - every theme reading it plays the new cut.
	/// </summary>
	public static void Replace(VideoFileItem item, string file)
	{
		// Beside the file first, over it second: a copy that fails part-way would otherwise
		// cost the movie it was trying to update.
		File.Copy(file, item.File + ".new", overwrite: true);
		Retry(() => File.Move(item.File + ".new", item.File, overwrite: true));
		File.SetLastWriteTime(item.File, DateTime.Now);
	}

	/// <summary>A copy of a file under a name of its own.</summary>
	public static string Duplicate(ToolHome home, VideoFileItem item, string name)
	{
		name = name.Trim();
		// Without overwrite, the copy throws if the name is already used, so the name is checked
		// with CheckName first.
		File.Copy(item.File, Path.Combine(home.VideoFiles, name));
		return name;
	}

	/// <summary>Renames a file, and every video theme playing it follows the new name.</summary>
	public static void Rename(ToolHome home, VideoFileItem item, string name)
	{
		name = name.Trim();
		// The file moves first; themes are updated only once the move has worked. If it fails, the
		// themes still point at the old name.
		Retry(() => File.Move(item.File, Path.Combine(home.VideoFiles, name)));
		foreach (var theme in VideoThemeLibrary.List(home))
			VideoThemeLibrary.RenameFile(theme, item.Name, name);
	}

	/// <summary>
	/// Deletes a file outright.
	/// </summary>
	public static void Delete(VideoFileItem item) => Retry(() => File.Delete(item.File));

	/// <summary>Every video theme playing this file, with the movie it replaced.</summary>
	public static List<string> UsedBy(ToolHome home, string name)
	{
		var used = new List<string>();
		foreach (var theme in VideoThemeLibrary.List(home))
			foreach (var (key, file) in theme.Entries)
				if (file.Equals(name, StringComparison.OrdinalIgnoreCase))
					used.Add($"{theme.Name} · {VideoCatalogue.Find(key)?.FullName ?? key}");
		return used;
	}
}
