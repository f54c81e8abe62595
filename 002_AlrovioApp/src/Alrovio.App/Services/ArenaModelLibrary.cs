using System.Text.Json.Nodes;
using SkiaSharp;
using Alrovio.Core.Model;

namespace Alrovio.App.Services;

/// <summary>
/// One arena model the tool knows about: a folder inside arena_models holding its model file and, usually, its textures.
/// </summary>
public sealed class ArenaModelItem
{
    /// <summary>The folder that holds the model.</summary>
    public required string Folder { get; init; }

    /// <summary>The model's own file, inside that folder.</summary>
    public required string File { get; init; }

    /// <summary>
    /// Facts can be null when reading fails, so a separate flag records that the read happened; the
    /// file is read once, and a failure is kept just like a success.
    /// </summary>
    private ArenaModelFacts _facts;
    private bool _read;
    /// <summary>What's in it, read from the file the first time anything asks.</summary>
    public ArenaModelFacts Facts
    {
        get
        {
            if (!_read)
            {
                _facts = ArenaModelFacts.Read(File, out _problem);
                _read = true;
            }
            return _facts;
        }
    }

    /// <summary>Why the model couldn't be read, if it couldn't.</summary>
    public string Problem => Facts is null ? _problem : "";
    /// <summary>
    /// Filled only by the first read of Facts, which Problem triggers itself before looking at
    /// this.
    /// </summary>
    private string _problem = "";

    /// <summary>What the folder is called, which is how a place and a model refer to it.</summary>
    public string FolderName => Path.GetFileName(Folder);

    private readonly string? _key;
    /// <summary>The name a settings file refers to it by: the folder's name unless another one was given.</summary>
    public string Key { get => _key ?? FolderName; init => _key = value; }

    /// <summary>True for one of the arenas the recomp ships, regardless of what its folder has been called.</summary>
    public bool Standard { get; init; }

    private int _sides;
    /// <summary>How many stands it has, counted from its model. Four when it can't be counted.</summary>
    public int Sides
    {
        get
        {
            // Zero means not counted yet. The catch stores 4, so a model that can't be counted
            // isn't read again. A count of 0 would be counted again on every call.
            if (_sides == 0)
            {
                try
                {
                    // A standard arena's stands come from its name, never from its file.
                    _sides = Standard ? StandardArenas.Sides(FolderName) : Core.Model.ArenaRing.SidesOf(System.IO.File.ReadAllBytes(File));
                }
                catch { _sides = 4; }
            }
            return _sides;
        }
    }

    /// <summary>What it's called in lists.</summary>
    public string Name => Standard ? FolderName : BareName + Path.GetExtension(File);

    /// <summary>Its name with the file's type taken off: an arena's and a place's name exclude a type, which is attached where it's
    /// written down.</summary>
    public string BareName => Path.GetFileNameWithoutExtension(File).Equals("model", StringComparison.OrdinalIgnoreCase) ? FolderName : Path.GetFileNameWithoutExtension(File);

    /// <summary>How the model is brought in: the game's own format, always, until another type is brought in here.</summary>
    public string Format => "game format";

    /// <summary>Where its textures are held, whether or not there are any.</summary>
    public string TexturesFolder => Path.Combine(Folder, "textures");

    /// <summary>The pictures it has to show.</summary>
    public int Pictures => ArenaLibrary.PictureCount(TexturesFolder);

    /// <summary>What's worth saying about it at a glance.</summary>
    public string Line
    {
        get
        {
            if (!Standard)
            {
                var facts = Facts;
                if (facts is null) return Format + " · can't be read";
                return Format + " · made from " + GameArenas.Name(facts.Venue) + " · "
                     + (facts.People == 0 ? "no crowd" : $"{facts.People} {(facts.People == 1 ? "person" : "people")} in the crowd") + $" · {Pictures} picture{(Pictures == 1 ? "" : "s")}";
            }
            // Any count but six is shown as square.
            return "the recomp's own model · " + (Sides == 6 ? "six-sided" : "square") + (Facts is { } f ? " · made from " + GameArenas.Name(f.Venue) : "");
        }
    }
}

/// <summary>
/// Which models the tool has (arena_models, in the tool's home), what they are, and what brings them in and lets them go.
/// A model goes into its own folder so its pictures have to travel with it; a place points at the folder by its name.
/// </summary>
public static class ArenaModelLibrary
{
    /// <summary>What an arena model can come as, today. There's one type, but the way of bringing it in and letting it go is the same
    /// for a second one, and this is written that way rather than fixed to its first.</summary>
    public static readonly string[] Extensions = [".arena"];

    /// <summary>What a model there is, in name order. A folder with no model file in it isn't offered.</summary>
    public static List<ArenaModelItem> List(ToolHome home) => List(home.ArenaModels);
    /// <summary>The same, from a given folder of models.</summary>
    public static List<ArenaModelItem> List(string folder)
    {
        List<ArenaModelItem> items = new();
        if (!Directory.Exists(folder)) return items;
        foreach (string dir in Directory.GetDirectories(folder))
        {
            ArenaModelItem? p = Read(dir);
            if (p is not null) items.Add(p);
        }
        // Sorted by the shown name, not the folder, ignoring case under the current culture.
        items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return items;
    }

    /// <summary>The one that goes with this name, or null when there isn't one.</summary>
    public static ArenaModelItem? Find(ToolHome home, string folderName) => Find(home.ArenaModels, folderName);
    /// <summary>The same, in a given folder of models.</summary>
    public static ArenaModelItem? Find(string folder, string folderName)
    {
        // Standard keys are answered before any folder is looked at, so a folder with the same
        // name never stands in for a standard arena.
        if (StandardArenas.IsKey(folderName))
        {
            string? name = StandardArenas.NameOf(folderName);
            return name is not null ? StandardArenas.Model(name) : null;
        }
        // Looked up by the name a file gave, so nothing about it gets to reach a place outside the models.
        return !string.IsNullOrEmpty(folderName) && !folderName.Contains('/') && !folderName.Contains('\\')
            ? Read(Path.Combine(folder, folderName))
            : null;
    }

    /// <summary>The model a folder holds, or null when it holds none. What's in the model is read when it's actually asked, so listing a
    /// library of hundreds of models doesn't read hundreds of files.</summary>
    private static ArenaModelItem? Read(string dir)
    {
        // Folders starting with a dot are skipped, which keeps the .adding and .copying work
        // folders out of the list.
        if (!Directory.Exists(dir) || Path.GetFileName(dir).StartsWith('.')) return null;
        // The extension is lowered before matching, so "Foo.ARENA" counts. When several files
        // match, the first one GetFiles returns is used.
        string? file = Directory.GetFiles(dir).FirstOrDefault(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
        return file is null ? null : new ArenaModelItem { Folder = dir, File = file };
    }

    /// <summary>Why this can't be brought in, phrased for the person there, or null when it can.</summary>
    public static string? CheckFile(string path)
    {
        if (!File.Exists(path)) return "That file isn't there.";
        if (!Extensions.Contains(Path.GetExtension(path).ToLowerInvariant())) return "An arena model is a .arena file (the original format, as the Blender plugin writes it).";
        ArenaModelFacts? f = ArenaModelFacts.Read(path, out string why);
        return f is null ? why : null;
    }

    /// <summary>The pictures that sit beside a model file that's coming in with them, or null: usually a folder of textures under the
    /// file's own name, or just beside it the way a loose file is.</summary>
    public static string? TexturesBeside(string modelFile)
    {
        // The full path gives a bare file name a folder to look beside.
        string dir = Path.GetDirectoryName(Path.GetFullPath(modelFile)) ?? "";
        // For "castle.arena", this checks "castle textures", then "castle pictures", then a plain
        // "textures" folder beside it.
        foreach (string ending in new[] { " textures", " pictures" })
        {
            string d = Path.Combine(dir, Path.GetFileNameWithoutExtension(modelFile) + ending);
            if (Directory.Exists(d)) return d;
        }
        string e = Path.Combine(dir, "textures");
        return Directory.Exists(e) ? e : null;
    }

    /// <summary>Brings a model in, under a name of its own: copies the file into a folder of its own with whatever textures sit beside
    /// it, and asks back what it is.</summary>
    public static ArenaModelItem Add(ToolHome home, string source, string? name = null)
    {
        string? problem = CheckFile(source);
        if (problem is not null) throw new InvalidOperationException(problem);
        name = (name ?? Path.GetFileNameWithoutExtension(source)).Trim();
        // A blank name falls back to "arena".
        string folder = ModExport.SafeName(name.Length > 0 ? name : "arena");
        string dir = Path.Combine(home.ArenaModels, folder);
        // "castle" is taken, so "castle 2" is tried, then "castle 3", until one is free.
        for (int n = 2; Directory.Exists(dir); n++) dir = Path.Combine(home.ArenaModels, $"{folder} {n}");
        // Nothing is left in place when it can't be brought all the way in.
        string scratch = Path.Combine(home.ArenaModels, ".adding");
        // A work folder left by an earlier failed attempt is cleared first.
        if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
        Directory.CreateDirectory(scratch);
        CopyIn(source, scratch);
        string copied = Path.Combine(scratch, Path.GetFileName(source));
        string named = Path.Combine(scratch, folder + Path.GetExtension(source));
        // The file takes the folder's name, so "my castle.arena" brought in as "Keep" becomes
        // "Keep.arena".
        if (name.Length > 0 && !copied.Equals(named, StringComparison.Ordinal)) File.Move(copied, named);
        // The folder only appears under its real name once everything has been copied into it.
        Directory.Move(scratch, dir);
        return Read(dir) ?? throw new InvalidOperationException("The model couldn't be read back.");
    }

    /// <summary>Refuses a change to one of the recomp's own models.</summary>
    private static void NotStandard(ArenaModelItem item)
    {
        if (item.Standard) throw new InvalidOperationException(item.Name + " is the recomp's own model: it can't be changed here.");
    }

    /// <summary>Swaps the file and its textures for another, keeping the folder and so the name the arenas know it by.</summary>
    public static ArenaModelItem Replace(ArenaModelItem item, string source)
    {
        NotStandard(item);
        string? problem = CheckFile(source);
        if (problem is not null) throw new InvalidOperationException(problem);
        // The work folder sits beside the model's folder. The old folder is deleted only after the
        // new copy is complete.
        string scratch = item.Folder + ".replacing";
        if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
        Directory.CreateDirectory(scratch);
        CopyIn(source, scratch);
        Directory.Delete(item.Folder, true);
        Directory.Move(scratch, item.Folder);
        return Read(item.Folder) ?? throw new InvalidOperationException("The model couldn't be read back.");
    }

    /// <summary>Whether a name is one to bring this in under, phrased back to its maker when not.</summary>
    public static string? CheckName(ToolHome home, string name, ArenaModelItem? renaming = null)
    {
        name = name.Trim();
        if (name.Length == 0) return "A name is needed.";
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "A name can't have any of these: \\ / : * ? \" < > |";
        // Names are compared with their extension, as Name shows them. The model being renamed
        // keeps its own extension and is left out of the clash check by its folder.
        string ending = renaming is not null ? Path.GetExtension(renaming.File) : ".arena";
        if (List(home).Any(m => m.Folder != renaming?.Folder && m.Name.Equals(name + ending, StringComparison.OrdinalIgnoreCase))) return "Another model in the tool is called " + name + ending + ": type another name.";
        return null;
    }

    /// <summary>Another name like it that isn't taken, for a model copied before it has a name of its own.</summary>
    public static string FreeName(ToolHome home, ArenaModelItem item)
    {
        string root = item.BareName.Trim();
        int at = root.LastIndexOf(' ');
        int n = 2;
        // "Keep 3" gives root "Keep" and tries "Keep 4" onwards; "Keep" tries "Keep 2" onwards.
        // After 1000 names are tried, the bare root is returned even if it's taken.
        if (at > 0 && int.TryParse(root[(at + 1)..], out int done) && done > 0) { n = done + 1; root = root[..at]; }
        for (int i = n; i < n + 1000; i++) if (CheckName(home, root + " " + i) is null) return root + " " + i;
        return root;
    }

    /// <summary>Gives it the name, taking the arenas that use it along with it.</summary>
    public static ArenaModelItem Rename(ToolHome home, ArenaModelItem item, string name)
    {
        NotStandard(item);
        name = name.Trim();
        string file = Path.Combine(item.Folder, name + Path.GetExtension(item.File));
        // The file is renamed first. The model is then read from whatever folder Follow returns.
        if (!file.Equals(item.File, StringComparison.Ordinal)) File.Move(item.File, file);
        // A place that pointed at this one points at what its folder is called now.
        string folder = FolderNames.Follow(item.Folder, name);
        // Places are only rewritten when the folder's name actually changed.
        if (folder != item.Folder) ArenaLibrary.ModelMoved(home, item.FolderName, Path.GetFileName(folder));
        return Read(folder) ?? throw new InvalidOperationException("The model couldn't be read back.");
    }

    /// <summary>A copy alongside it, under another name: the way of making several out of one another starts from. It takes what was
    /// brought in with the model rather than only its file.</summary>
    public static ArenaModelItem Duplicate(ToolHome home, ArenaModelItem item, string name)
    {
        name = name.Trim();
        string folder = ModExport.SafeName(name);
        string dir = Path.Combine(home.ArenaModels, folder);
        for (int n = 2; Directory.Exists(dir); n++) dir = Path.Combine(home.ArenaModels, $"{folder} {n}");
        string scratch = Path.Combine(home.ArenaModels, ".copying");
        if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
        WorkLibrary.CopyDir(item.Folder, scratch);
        // The copied file takes the new name, so the copy lists under that name rather than the
        // original's.
        File.Move(Path.Combine(scratch, Path.GetFileName(item.File)), Path.Combine(scratch, name + Path.GetExtension(item.File)));
        Directory.Move(scratch, dir);
        return Read(dir) ?? throw new InvalidOperationException("The copy couldn't be read back.");
    }

    /// <summary>Takes it away, and the places that used it with it: an arena that loses its model isn't one that can be played.</summary>
    public static void Delete(ToolHome home, ArenaModelItem item)
    {
        // A standard model is passed over quietly here rather than refused.
        if (item.Standard) return;
        Directory.Delete(item.Folder, true);
        // A null new name tells the arenas that the model is gone.
        ArenaLibrary.ModelMoved(home, item.FolderName, null);
    }

    /// <summary>The model file and whatever textures sit beside it, into a folder that's being put together.</summary>
    private static void CopyIn(string source, string dir)
    {
        File.Copy(source, Path.Combine(dir, Path.GetFileName(source)));
        if (TexturesBeside(source) is { } textures) WorkLibrary.CopyDir(textures, Path.Combine(dir, "textures"));
    }

    /// <summary>What's wrong with the pictures a model's folder holds: pictures.json first, for what it names, then any loose
    /// @XXXX.png, each checked for whether it opens.</summary>
    public static PictureProblems PicturesOf(string folder)
    {
        PictureProblems gaps = new();
        if (!Directory.Exists(folder)) return gaps;
        // The trailing separator stops "models/foo" from matching "models/foobar". A listed name
        // that resolves outside the folder, through "..", counts as gone.
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        List<string> found = new();
        string json = Path.Combine(folder, "pictures.json");
        if (File.Exists(json))
        {
            try
            {
                if (JsonNode.Parse(File.ReadAllText(json))?["pictures"] is not JsonArray list) throw new InvalidDataException("no \"pictures\" list");
                foreach (var j in list)
                {
                    // An entry with no string "file" is skipped rather than reported.
                    if (j?["file"] is System.Text.Json.Nodes.JsonValue fv && fv.TryGetValue<string>(out string name))
                    {
                        string full = Path.GetFullPath(Path.Combine(folder, name));
                        if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(full)) found.Add(full);
                        else gaps.Gone.Add(name);
                    }
                }
            }
            catch (Exception) { gaps.List = true; }
        }
        // Loose names on top; one the list already names is checked only once.
        found.AddRange(Directory.GetFiles(folder, "@*.png").Select(Path.GetFullPath));
        // Distinct checks a picture once when the list and a loose name are the same file; Order
        // keeps the report the same from run to run.
        foreach (string file in found.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
            if (!Opens(file)) gaps.Unreadable.Add(Path.GetRelativePath(folder, file));
        return gaps;
    }

    /// <summary>Whether a picture file opens. The answer is kept by the file's path, size and date, so it's decoded again only when
    /// the file changes.</summary>
    private static bool Opens(string file)
    {
        try
        {
            FileInfo info = new(file);
            (string, long, DateTime) key = (file, info.Length, info.LastWriteTimeUtc);
            // The lock covers only the lookup and the store, not the decode, so two callers can
            // decode the same file and store the same answer.
            lock (Opened) if (Opened.TryGetValue(key, out bool seen)) return seen;
            using SKCodec? codec = SKCodec.Create(file);
            bool ok;
            if (codec is null) ok = false;
            else { using SKBitmap? bmp = SKBitmap.Decode(codec, new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul)); ok = bmp is not null; }
            lock (Opened) Opened[key] = ok;
            return ok;
        }
        catch (Exception) { return false; }
    }
    private static readonly Dictionary<(string, long, DateTime), bool> Opened = new();

    /// <summary>The pictures a model has to look up, by their places: pictures.json first, then any loose @XXXX.png for one it
    /// didn't write down. Each picture is opened the first time it's asked for and kept from then on.</summary>
    public static Func<int, SkinTexture?> PictureSource(string folder)
    {
        Dictionary<int, string> files = new();
        if (Directory.Exists(folder))
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            try
            {
                if (File.Exists(Path.Combine(folder, "pictures.json")) && JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "pictures.json")))?["pictures"] is JsonArray list)
                    foreach (var j in list)
                        if (j?["file"] is JsonValue fv && fv.TryGetValue<string>(out string name) && j["dbp"] is JsonValue dv && dv.TryGetValue<double>(out double at))
                        {
                            string file = Path.GetFullPath(Path.Combine(folder, name));
                            if (file.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(file)) files[(int)at] = file;
                        }
            }
            catch (Exception) { }
            foreach (string file in Directory.GetFiles(folder, "@*.png"))
                if (int.TryParse(Path.GetFileNameWithoutExtension(file)[1..], System.Globalization.NumberStyles.HexNumber, null, out int at) && at < 0x4000) files.TryAdd(at, file);
        }
        Dictionary<int, SkinTexture?> opened = new();
        return tbp =>
        {
            // An unknown place answers null without being cached.
            if (!files.TryGetValue(tbp, out string? file)) return null;
            // A picture that fails to open is stored as null too, so it isn't tried again.
            lock (opened) return opened.TryGetValue(tbp, out SkinTexture? tex) ? tex : opened[tbp] = OpenPicture(file);
        };
    }

    private static SkinTexture? OpenPicture(string file)
    {
        try
        {
            using SKCodec? codec = SKCodec.Create(file);
            if (codec is null) return null;
            using SKBitmap? bmp = SKBitmap.Decode(codec, new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            if (bmp is null) return null;
            int[] texels = new int[bmp.Width * bmp.Height];
            // Bgra8888 is four bytes a pixel, so each int holds one texel's bytes in B, G, R, A
            // order, row after row.
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, int>(bmp.GetPixelSpan()).CopyTo(texels);
            return new SkinTexture { Width = bmp.Width, Height = bmp.Height, Texels = texels };
        }
        catch (Exception) { return null; }
    }
}

/// <summary>What a model folder's pictures don't amount to: ones it names that aren't there, ones it has that no longer open, and
/// whether its list is there at all.</summary>
public sealed class PictureProblems
{
    /// <summary>True when there's a list and it couldn't be read, which is its own sentence rather than a list of missing pictures.</summary>
    public bool List { get; set; }
    /// <summary>
    /// Names the list gives that don't exist or fall outside the folder.
    /// </summary>
    public List<string> Gone { get; } = new();
    /// <summary>
    /// Paths relative to the folder, for pictures that exist but won't decode.
    /// </summary>
    public List<string> Unreadable { get; } = new();
}
