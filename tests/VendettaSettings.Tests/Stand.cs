using System.Collections.Concurrent;
using System.Diagnostics;
using Avalonia.Threading;
using VendettaSettings.Services;

// The tests set VENDETTA_ROOT and the stand-ins' switches in the environment: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VendettaSettings.Tests;

/// <summary>Game folders, discs and a feed made with the stand-ins in stubs/, and the window's thread.</summary>
internal static class Stand
{
    /// <summary>The repository, from where this file was compiled.</summary>
    public static readonly string Repo = FindRepo();

    /// <summary>
    /// CallerFilePath is filled in at compile time; two folders up from this file's folder is the
    /// repository.
    /// </summary>
    private static string FindRepo([System.Runtime.CompilerServices.CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    /// <summary>Where the tests' folders go; the last run's are cleared first.</summary>
    private static readonly string Scratch = Clear(Path.Combine(Path.GetTempPath(), "vendetta-tests"));

    private static string Clear(string dir)
    {
        // This runs once, on the first use of Stand, so only the last run's folders go.
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        // no test asks the real feed: a feed that isn't there, until a test starts the stand-in
        Environment.SetEnvironmentVariable("VENDETTA_UPDATE_URL", "http://127.0.0.1:9/latest.json");
        return dir;
    }

    public static string Temp()
    {
        // Eight hex characters of a GUID keep each test's folder apart.
        var dir = Path.Combine(Scratch, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        // The program's output goes into the failure message.
        Assert.True(p.ExitCode == 0, $"{program}: {output}");
    }

    /// <summary>An installed game (stubs/recomp-setup/make-folder.sh): empty, or set up with two projects.</summary>
    public static GameFolder Folder(bool built)
    {
        var root = Path.Combine(Temp(), "Def Jam Vendetta Recompiled");
        // "built" makes the set-up folder with two projects; without it the folder is empty.
        Run(Path.Combine(Repo, "stubs", "recomp-setup", "make-folder.sh"), built ? [root, "built"] : [root]);
        // Set before Find, so Find picks up this folder.
        Environment.SetEnvironmentVariable("VENDETTA_ROOT", root);
        return GameFolder.Find();
    }

    /// <summary>usa.iso, other.iso and usa.chd (stubs/recomp-setup/make-disc.sh).</summary>
    public static string Discs()
    {
        var dir = Temp();
        Run(Path.Combine(Repo, "stubs", "recomp-setup", "make-disc.sh"), dir);
        return dir;
    }

    /// <summary>The feed stand-in serving a release 0.2.0 that changes README.txt and adds NEW.txt; VENDETTA_UPDATE_URL points at it.</summary>
    public static Feeding Feed(GameFolder folder, params string[] args)
    {
        var files = Path.Combine(Temp(), "files", "source");
        Directory.CreateDirectory(files);
        File.Copy(Path.Combine(folder.Data, "source", "LICENSE"), Path.Combine(files, "LICENSE"));
        File.WriteAllText(Path.Combine(files, "README.txt"), "Def Jam Vendetta Recompiled 0.2.0\n");
        File.WriteAllText(Path.Combine(files, "NEW.txt"), "new in 0.2.0\n");
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        // The feed serves the folder above "files"; extra args such as --bad-digest are passed
        // through.
        foreach (var a in (string[])[Path.Combine(Repo, "stubs", "update-feed", "feed.py"), Path.GetDirectoryName(Path.GetDirectoryName(files))!, "--version", "0.2.0", .. args])
            start.ArgumentList.Add(a);
        var feed = Process.Start(start)!;
        // The feed's first line is "name=url". Splitting at the first '=' only keeps any '='
        // inside the URL. This blocks until the feed prints.
        Environment.SetEnvironmentVariable("VENDETTA_UPDATE_URL", feed.StandardOutput.ReadLine()!.Split('=', 2)[1]);
        return new Feeding(feed);
    }

    /// <summary>The running feed; it stops when disposed.</summary>
    public sealed class Feeding(Process feed) : IDisposable
    {
        public void Dispose()
        {
            feed.Kill();
            feed.Dispose();
        }
    }

    // ---- the window's thread: Avalonia's dispatcher belongs to one thread, as in the program ----

    private static readonly BlockingCollection<Action> Work = [];
    private static readonly Lazy<Thread> UiThread = new(() =>
    {
        var thread = new Thread(() =>
        {
            // Posts from the view models' awaits come back to this thread.
            AvaloniaSynchronizationContext.InstallIfNeeded();
            // Bodies run one at a time, in order. As a background thread, it doesn't keep the test
            // process alive.
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.Start();
        return thread;
    });

    /// <summary>Runs the test's body on the window's thread.</summary>
    public static void OnUi(Action body)
    {
        // The thread is started on first use.
        _ = UiThread.Value;
        var done = new TaskCompletionSource();
        Work.Add(() =>
        {
            // An exception is handed back, so the test fails on its own thread.
            try { body(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        });
        // The caller blocks until the body has finished.
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>A task of the window's thread, done.</summary>
    public static void Await(Task task)
    {
        // Called on the window's thread, where waiting alone would block the continuations posted
        // to it; pumping runs them.
        Pump(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    /// <summary>Lets the window's thread run what was posted to it until <paramref name="until"/> holds.</summary>
    public static void Pump(Func<bool> until, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!until())
        {
            // Fails after the given seconds rather than hanging the run.
            Assert.True(DateTime.UtcNow < end, "timed out");
            // Runs what was posted to the dispatcher, then sleeps 20 ms before checking again.
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }
}
