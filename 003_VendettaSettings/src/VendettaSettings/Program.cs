/*
 * Picks a run mode from the command line before any window exists. The first argument is checked
 * against a fixed series of switches, and a match runs a console routine (screenshot rendering,
 * self-tests, listing project problems) and returns without starting the UI. With no match, two
 * flags are stored in static UpdateViewModel properties and then the Avalonia desktop app starts,
 * so those flags are set before the window is built.
 */
using Avalonia;
using VendettaSettings.Services;
using VendettaSettings.ViewModels;

namespace VendettaSettings;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Length >= 3 && args[0] == "--shot")
        {
            // Width and height fall back to 1120 and 700 unless at least five arguments are given,
            // so a lone fourth argument is ignored; int.Parse throws on a non-numeric size.
            Shot.Render(args[1], args[2], args.Length >= 5 ? int.Parse(args[3]) : 1120,
                args.Length >= 5 ? int.Parse(args[4]) : 700);
            return;
        }

        if (args.Length >= 2 && args[0] == "--selftest-shortcuts")
        {
            // A desktop shortcut is wanted unless the third argument is exactly "nodesktop"; when
            // CreateShortcuts returns null, "made" is printed instead.
            bool wantDesktop = args.Length < 3 || args[2] != "nodesktop";
            Console.WriteLine(GameFolder.Find().CreateShortcuts(wantDesktop, args[1]) ?? "made");
            return;
        }

        if (args.Length >= 1 && args[0] == "--selftest-update")
        {
            Environment.ExitCode = Shot.SelfTestUpdate().GetAwaiter().GetResult();
            return;
        }

        if (args.Length >= 2 && args[0] == "--selftest-progress")
        {
            var vm = new UpdateViewModel(GameFolder.Find(), () => false, () => { });
            foreach (var line in vm.ReplayRebuild(File.ReadLines(args[1])))
                Console.WriteLine(line);
            return;
        }

        if (args.Length >= 1 && args[0] == "--selftest-projects")
        {
            Shot.SelfTestProjects();
            return;
        }

        if (args.Length >= 2 && args[0] == "--problems")
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            foreach (var p in ProjectCheck.Problems(GameFolder.Find(), args[1]))
                Console.WriteLine(p.Text);
            return;
        }

        if (args.Length >= 2 && args[0] == "--selftest-share")
        {
            Shot.SelfTestShare(args[1]);
            return;
        }

        if (args.Length >= 1 && args[0] == "--selftest-modkit")
        {
            Shot.SelfTestModKit();
            return;
        }

        if (args.Length >= 1 && args[0] == "--selftest")
        {
            Shot.SelfTest(args.Length >= 2 && args[1] == "play");
            return;
        }

        // Unlike the switches above, which must come first, these two flags count at any position.
        UpdateViewModel.OpenOnUpdate = args.Contains("--update");
        UpdateViewModel.OpenOnRebuild = args.Contains("--rebuild");

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
