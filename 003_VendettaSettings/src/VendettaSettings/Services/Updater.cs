using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VendettaSettings.Services;

/// <summary>A published release on GitHub: its version, notes, and its single download.</summary>
public sealed record Release(
    Version Version,
    string Tag,
    string Notes,
    string PageUrl,
    string ZipUrl,
    long ZipSize,
    string? Sha256);

/// <summary>
/// A failure that should read as something plain, not like a crash.
/// </summary>
/// <param name="Kind">"offline", "blocked", "damaged", "disk", "download" or "other".</param>
public sealed class UpdateException(string kind, string message) : Exception(message)
{
    public string Kind { get; } = kind;
}

/// <summary>
/// What the updater is doing, written to update/journal.json so that a crashed update can
/// be undone without guesswork.
/// </summary>
public sealed class UpdateJournal
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Notes { get; set; } = "";
    public string PageUrl { get; set; } = "";
    public string State { get; set; } = "";
    public string FailKind { get; set; } = "";
    public string FailReason { get; set; } = "";
    public List<UpdateEntry> Entries { get; set; } = [];
}

/// <summary>One file the update touches. A file that is replaced or removed keeps its old
/// content in update/backup/, which is what makes the undo reliable.</summary>
public sealed class UpdateEntry
{
    /// <summary>The file's path inside the game folder (relative, "/" separated).</summary>
    public string Path { get; set; } = "";

    /// <summary>"changed", "added" or "removed".</summary>
    public string Kind { get; set; } = "";
}

/// <summary>
/// Updating the game from its GitHub releases.
/// <para>
/// A release is one zip with the game folder inside it, and a manifest listing every file
/// with its size and hash. A file whose size and hash already match is skipped; a changed,
/// added or removed file is applied, and whatever it replaces or removes is moved aside into
/// update/backup/ first. No other file is ever touched. update/backup/ is what makes the undo
/// exact.
/// </para>
/// </summary>
public static class Updater
{
    /// <summary>
    /// The GitHub repository the releases are published in, as "owner/name".
    /// </summary>
    public const string Repo = "calnelio/def-jam-vendetta-recomp";
    public const string ReleasesUrl = $"https://github.com/{Repo}/releases";

    /// <summary>
    /// The release asset that is downloaded.
    /// </summary>
    public const string ZipName = "Def-Jam-Vendetta-Recompiled-Windows.zip";

    /// <summary>lists every file the release carries, with its size and hash.</summary>
    public const string ManifestName = "release-manifest.txt";

    /// <summary>the settings program's exe.</summary>
    public const string ProgramName = "Def Jam Vendetta Recompiled Settings.exe";

    /// <summary>the folder the game's files live in, inside the zip.</summary>
    private const string Top = "Def Jam Vendetta Recompiled/";

    /// <summary>
    /// The release's own list of its files, relative to the game folder inside the zip.
    /// </summary>
    private const string ManifestPath = $"files/{ManifestName}";

    /// <summary>This program's version.</summary>
    public static Version Current { get; } = Normalise(
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 1, 0));

    public static string CurrentText => Current.ToString(3);

    private static readonly HttpClient Http = MakeClient();

    private static string LatestUrl =>
        Environment.GetEnvironmentVariable("VENDETTA_UPDATE_URL")
        is { Length: > 0 } custom
            ? custom
            : $"https://api.github.com/repos/{Repo}/releases/latest";

    private static HttpClient MakeClient()
    {
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("DefJamVendettaRecompiled", CurrentText));
        return client;
    }

    private static Version Normalise(Version v) =>
        new(v.Major, v.Minor,  // a fourth part is a build, which releases don't have
            Math.Max(0, v.Build));

    // --- Checking -----------------------------------------------------

    /// <summary>
    /// Whether <paramref name="tag"/> names a version this program can follow.
    /// </summary>
    public static bool TryParseVersion(string tag, out Version version)
    {
        version = new Version(0, 0, 0);
        return Version.TryParse(tag.Trim().TrimStart('v', 'V'), out var v)
            && (version = Normalise(v)) == version;
    }

    /// <summary>
    /// The newest published release, or null when there is none or it has no download.
    /// </summary>
    public static async Task<Release?> CheckAsync(CancellationToken cancel = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var request = new HttpRequestMessage(HttpMethod.Get, LatestUrl);
        request.Headers.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        using var response = await Http.SendAsync(request, timeout.Token);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;  // no release yet
        response.EnsureSuccessStatusCode();

        var body = await response.Content.ReadAsStringAsync(timeout.Token);
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        var tag = Text(root, "tag_name");
        if (!TryParseVersion(tag, out var version))
            return null;

        // this release's zip
        string? zip = null, sha = null;
        long size = 0;
        if (root.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
            foreach (var asset in assets.EnumerateArray())
            {
                if (Text(asset, "name") != ZipName) continue;
                zip = Text(asset, "browser_download_url");
                size = asset.TryGetProperty("size", out var s) && s.TryGetInt64(out var b) ? b : 0;
                // "digest" is "sha256:<64 hex>" on current GitHub releases
                var digest = Text(asset, "digest");
                if (digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
                    sha = digest[7..].ToLowerInvariant();
            }

        if (string.IsNullOrEmpty(zip))
            return null;  // that release has no download to take

        var page = Text(root, "html_url");
        return new Release(version, tag,
            Text(root, "body"),
            page.Length > 0 ? page : ReleasesUrl, zip, size, sha);
    }

    private static string Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    // --- Downloading --------------------------------------------------

    /// <summary>Where a release is downloaded to.</summary>
    public static string ZipPath(GameFolder folder) =>
        Path.Combine(UpdateDir(folder), ZipName);

    /// <summary>Downloads the release to <paramref name="path"/>, checking its size and hash,
    /// so a half-download or one damaged in transit never reaches the game.</summary>
    public static async Task DownloadAsync(
        Release release, string path, Action<long, long> progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var part = path + ".part";
        try
        {
            using var response = await Http.GetAsync(
                release.ZipUrl, HttpCompletionOption.ResponseHeadersRead, cancel);
            response.EnsureSuccessStatusCode();
            var total = release.ZipSize > 0
                ? release.ZipSize : response.Content.Headers.ContentLength ?? 0;

            await using var input = await response.Content.ReadAsStreamAsync(cancel);
            await using var output = File.Create(part);
            var buffer = new byte[64 * 1024];
            long done = 0;
            while (true)
            {
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                stall.CancelAfter(TimeSpan.FromSeconds(30));
                int read;
                try { read = await input.ReadAsync(buffer, stall.Token); }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                {
                    throw new UpdateException("download", "The download stopped: nothing arrived for 30 seconds.");
                }
                if (read == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                done += read;
                progress(done, total);
            }
        }
        catch (HttpRequestException e)
        {
            throw new UpdateException("download",
                "The download stopped: " + (e.StatusCode is { } s ? $"the server answered {(int)s}." : "no connection to the internet."));
        }
        catch (IOException e) when (e is not FileNotFoundException)
        {
            throw new UpdateException("download", "The download stopped: " + e.Message);
        }

        var size = new FileInfo(part).Length;
        if (release.ZipSize > 0 && size != release.ZipSize)
            throw new UpdateException("damaged",
                $"The download is incomplete ({size:N0} of {release.ZipSize:N0} bytes).");
        if (release.Sha256 is { } expected
            && !HashFile(part).Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new UpdateException("damaged",
                "The download was damaged: it doesn't match the release's checksum.");

        File.Move(part, path, overwrite: true);
    }

    // --- Installing ---------------------------------------------------

    /// <summary>
    /// Puts the release in place, exactly: compare the zip's manifest with the one the game
    /// has now, apply what changed (backing every file up into update/backup/ first), then
    /// write the new manifest. Returns true when the program's own exe was among the files
    /// updated. The journal is saved before anything moves, so the work survives being killed.
    /// </summary>
    public static bool Apply(GameFolder folder, string zipPath, Release release, Action<double> progress)
    {
        using var zip = OpenZip(zipPath);

        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
            if (entry.FullName.StartsWith(Top, StringComparison.Ordinal)
                && !entry.FullName.EndsWith('/'))
                entries[entry.FullName[Top.Length..]] = entry;

        if (!entries.TryGetValue(ManifestPath, out var wantedEntry))
            throw new UpdateException("damaged", "The download has no list of its files.");
        Dictionary<string, (string Hash, long Size)> wanted;
        using (var stream = wantedEntry.Open())
            wanted = ReadManifest(stream);
        if (wanted.Count == 0 || wanted.Keys.Any(p => !entries.ContainsKey(p)))
            throw new UpdateException("damaged", "The download is missing some of its files.");

        var installed = File.Exists(InstalledManifest(folder))
            ? ReadManifest(File.OpenRead(InstalledManifest(folder)))
            : new Dictionary<string, (string Hash, long Size)>();

        // Everything is decided before anything moves. "Nothing changed" is size AND hash both
        // equal; a modification date moves every time a game folder is extracted again.
        var update = new UpdateJournal
        {
            From = CurrentText,
            To = release.Version.ToString(3),
            Tag = release.Tag,
            Notes = release.Notes,
            PageUrl = release.PageUrl,
            State = "applying",
        };

        foreach (var (path, (hash, size)) in wanted)
        {
            var file = Full(folder, path);
            if (!File.Exists(file))
                update.Entries.Add(new UpdateEntry { Path = path, Kind = "added" });
            else if (new FileInfo(file).Length != size
                     || !HashFile(file).Equals(hash, StringComparison.OrdinalIgnoreCase))
                update.Entries.Add(new UpdateEntry { Path = path, Kind = "changed" });
        }
        // a file that has dropped out of the new release has to leave
        foreach (var path in installed.Keys.Where(p => !wanted.ContainsKey(p)))
            if (File.Exists(Full(folder, path)))
                update.Entries.Add(new UpdateEntry { Path = path, Kind = "removed" });
        // the manifest itself goes in last, so it only describes the new release once
        // everything else is in place
        var installedManifestPath = ManifestPath;
        update.Entries.Add(new UpdateEntry
        {
            Path = installedManifestPath,
            Kind = File.Exists(InstalledManifest(folder)) ? "changed" : "added"
        });
        Log(folder, $"update {update.From} -> {update.To}: {update.Entries.Count(e => e.Kind == "changed")} " +
                    $"changed, {update.Entries.Count(e => e.Kind == "added")} added, " +
                    $"{update.Entries.Count(e => e.Kind == "removed")} removed");
        SaveJournal(folder, update);

        try
        {
            for (var i = 0; i < update.Entries.Count; i++)
            {
                var entry = update.Entries[i];
                var file = Full(folder, entry.Path);
                var temp = file + ".update-new";

                if (entry.Kind != "removed")
                    Extract(entries[entry.Path], temp,
                        entry.Path == installedManifestPath ? null : wanted[entry.Path].Hash);
                if (entry.Kind != "added" && File.Exists(file))
                {
                    var backup = Backup(folder, entry.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Move(file, backup, overwrite: true);
                }
                if (entry.Kind != "removed")
                    File.Move(temp, file, overwrite: true);

                progress((double)(i + 1) / update.Entries.Count);
            }
        }
        catch (Exception e)
        {
            Log(folder, "putting the files in place failed: " + e);
            RollBack(folder, update);
            DeleteJournal(folder);
            throw e as UpdateException
                ?? new UpdateException("other", "Couldn't put the new files in place: " + e.Message);
        }

        update.State = "rebuild";
        SaveJournal(folder, update);
        return update.Entries.Any(e => IsProgram(e.Path));
    }

    private static ZipArchive OpenZip(string path)
    {
        try { return ZipFile.OpenRead(path); }
        catch (InvalidDataException)
        {
            throw new UpdateException("damaged", "The download was damaged: it isn't a readable zip.");
        }
    }

    /// <summary>
    /// Copies one entry to <paramref name="path"/>, checking it against its manifest hash as
    /// it streams. (The zips carry no separate checksum, so the manifest is what confirms each
    /// file.)
    /// </summary>
    private static void Extract(ZipArchiveEntry entry, string path, string? hash)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            using (var input = entry.Open())
            using (var output = File.Create(path))
            {
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.AppendData(buffer, 0, read);
                    output.Write(buffer, 0, read);
                }
            }
        }
        catch (InvalidDataException)
        {
            File.Delete(path);
            throw new UpdateException("damaged",
                $"The download was damaged ({entry.Name} couldn't be unpacked).");
        }
        if (hash is not null && !Convert.ToHexStringLower(sha.GetHashAndReset()).Equals(hash, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new UpdateException("damaged",
                $"The download was damaged ({entry.Name} doesn't match its checksum).");
        }
    }

    /// <summary>
    /// Undoes a partly applied update, newest change first: the backup is put back, and a
    /// file the update added is moved aside (never deleted). Returns true when the program's
    /// own exe was restored.
    /// </summary>
    public static bool RollBack(GameFolder folder, UpdateJournal journal)
    {
        var restoredProgram = false;
        foreach (var entry in journal.Entries.Reverse<UpdateEntry>())
        {
            var file = Full(folder, entry.Path);
            var backup = Backup(folder, entry.Path);
            TryDelete(file + ".update-new");

            if (entry.Kind == "added")
            {
                if (File.Exists(file))
                    MoveAside(folder, file);
            }
            else if (File.Exists(backup))
            {
                if (File.Exists(file))
                    MoveAside(folder, file);
                File.Move(backup, file);
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow);
                restoredProgram |= IsProgram(entry.Path);
            }
        }
        Log(folder, $"update {journal.From} -> {journal.To} undone");
        TryDeleteDir(Path.Combine(UpdateDir(folder), "backup"));
        return restoredProgram;
    }

    /// <summary>Nothing to undo any more: the backup and the downloaded zip can go, and so
    /// can the journal (the new manifest says installed == downloaded from here on).</summary>
    public static void Finish(GameFolder folder)
    {
        TryDeleteDir(Path.Combine(UpdateDir(folder), "backup"));
        TryDelete(ZipPath(folder));
        DeleteJournal(folder);
    }

    /// <summary>Clears moved-aside files, and, when no update is under way, any download
    /// left behind.</summary>
    public static void CleanUp(GameFolder folder)
    {
        TryDeleteDir(Path.Combine(UpdateDir(folder), "aside"));
        if (LoadJournal(folder) is null)
        {
            TryDelete(ZipPath(folder) + ".part");
            TryDelete(ZipPath(folder));  // a complete download left from a check that came to nothing
        }
    }

    /// <summary>
    /// Re-launches the settings program from the game folder, and the caller should then end.
    /// The exe is found by name (so a rollback that restored the old one is what runs), and
    /// the running one is used when there isn't one.
    /// </summary>
    public static void Restart(GameFolder folder)
    {
        var program = Path.Combine(folder.Root, ProgramName);
        if (!File.Exists(program))
            program = Environment.ProcessPath ?? program;
        Process.Start(new ProcessStartInfo(program) { UseShellExecute = true, WorkingDirectory = folder.Root });
    }

    // --- Journal ------------------------------------------------------

    public static UpdateJournal? LoadJournal(GameFolder folder)
    {
        try
        {
            var path = JournalPath(folder);
            return File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<UpdateJournal>(File.ReadAllText(path))
                : null;
        }
        catch { return null; }
    }

    public static void SaveJournal(GameFolder folder, UpdateJournal journal)
    {
        Directory.CreateDirectory(UpdateDir(folder));
        var path = JournalPath(folder);
        File.WriteAllText(path + ".new",
                          System.Text.Json.JsonSerializer.Serialize(journal, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".new", path, overwrite: true);
    }

    public static void DeleteJournal(GameFolder folder) => TryDelete(JournalPath(folder));

    // --- Checking that the game can be updated at all -----------------

    /// <summary>
    /// An installed game has a manifest in files/. A source tree has none, so there is
    /// nothing here to compare against.
    /// </summary>
    public static bool CanUpdate(GameFolder folder) =>
        folder.Data != folder.Root && File.Exists(InstalledManifest(folder));

    public static string LogPath(GameFolder folder) =>
        Path.Combine(folder.LogsPath, "update.log");

    /// <summary>
    /// The manifest the game was last built from.
    /// </summary>
    private static string BuiltFromManifest(GameFolder folder) =>
        Path.Combine(folder.Data, "build", "built-from-manifest.txt");

    /// <summary>
    /// The version of the installed release and the version the game was last built from,
    /// when the two differ. Built is null when there is no build record. Null when there's
    /// nothing to say: the game can't be updated, has no exe, or is built from the installed
    /// release.
    /// </summary>
    public static (string FilesAre, string? BuiltFrom)? StaleGame(GameFolder folder)
    {
        if (!CanUpdate(folder) || folder.GameExe is null)
            return null;
        try
        {
            var installed = File.ReadAllText(InstalledManifest(folder));
            var builtPath = BuiltFromManifest(folder);
            var built = File.Exists(builtPath) ? File.ReadAllText(builtPath) : null;
            if (built == installed)
                return null;  // already built from it
            var available = ManifestVersion(installed) ?? CurrentText;
            return (available, built is null ? null : ManifestVersion(built));
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// The version named on a manifest's first line ("# &lt;game folder&gt; &lt;version&gt;"),
    /// or null when there is none.
    /// </summary>
    private static string? ManifestVersion(string manifest)
    {
        var line = manifest.Split('\n', 2)[0].Trim();
        var prefix = "# " + Top.TrimEnd('/') + " ";
        return line.StartsWith(prefix) && TryParseVersion(line[prefix.Length..], out var v) ? v.ToString(3) : null;
    }

    public static void Log(GameFolder folder, string line)
    {
        try
        {
            Directory.CreateDirectory(folder.LogsPath);
            File.AppendAllText(LogPath(folder),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch { }
    }

    // --- Internals ----------------------------------------------------

    /// <summary>
    /// Manifest lines are "{hash} {size} {path}". The hash comes first, so a path with
    /// spaces in it still splits into its three fields.
    /// </summary>
    private static Dictionary<string, (string Hash, long Size)> ReadManifest(Stream stream)
    {
        var result = new Dictionary<string, (string, long)>(StringComparer.OrdinalIgnoreCase);
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (line.Length == 0 || line[0] == '#') continue;
            var parts = line.Split(' ', 3);
            if (parts.Length == 3 && long.TryParse(parts[1], out var size)
                && !parts[2].Contains("..") && !Path.IsPathRooted(parts[2]))  // no paths outside the folder, ever
                result[parts[2]] = (parts[0], size);
        }
        return result;
    }

    private static bool IsProgram(string path) =>
        path.Equals(ProgramName, StringComparison.OrdinalIgnoreCase);

    // --- Paths --------------------------------------------------------

    private static string UpdateDir(GameFolder folder) => Path.Combine(folder.Data, "update");
    private static string JournalPath(GameFolder folder) => Path.Combine(UpdateDir(folder), "journal.json");
    private static string InstalledManifest(GameFolder folder) =>
        Path.Combine(folder.Root, "files", ManifestName);

    /// <summary>A manifest path as a path on disk ("/" is the only separator in a manifest).</summary>
    private static string Full(GameFolder folder, string path) =>
        Path.Combine(folder.Root, path.Replace('/', Path.DirectorySeparatorChar));

    private static string Backup(GameFolder folder, string path) =>
        Path.Combine(UpdateDir(folder), "backup", path.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>Moving a file out of the way is how every destructive step undoes itself,
    /// so it never overwrites: it gets a fresh name.</summary>
    private static void MoveAside(GameFolder folder, string path)
    {
        var dir = Path.Combine(UpdateDir(folder), "aside", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.Move(path, Path.Combine(dir, Path.GetFileName(path)));
    }

    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void TryDeleteDir(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { }
    }
}
