// The stand-in game's command: writes a stand-in recomp folder (default stubs/recomp/ of the repository), then checks
// it through Core's own readers. Usage: dotnet run --project stubs/StandInGame -- [folder]
using Alrovio.StandIn;

string folder = args.Length > 0 ? args[0] : DefaultFolder();
string game = StandInGame.Write(folder);
Console.WriteLine($"wrote the stand-in game in {Path.GetFullPath(folder)} (link it with ALROVIO_RECOMP={Path.GetFullPath(folder)})");
return SelfCheck.Run(game, Console.Out) ? 0 : 1;

static string DefaultFolder()
{
    for (var dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
        if (File.Exists(Path.Combine(dir.FullName, "Alrovio.slnx"))) return Path.Combine(dir.FullName, "stubs", "recomp");
    return "recomp";
}
