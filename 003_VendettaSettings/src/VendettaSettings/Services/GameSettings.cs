namespace VendettaSettings.Services;

/// <summary>
/// What the game needs to know to run: the display mode, the camera, the sound level, the controls and what is unlocked.
/// The game reads <c>vendetta-settings.toml</c> at start up;
/// a <c>VENDETTA_*</c> switch set in the environment wins, so you can still force a setting for one run.
/// </summary>
public sealed class GameSettings
{
    /// <summary>
    /// The highest multiple of 60 Hz. The negative values cannot clash with a real rate, since a
    /// number read from the file must be 0 to 1000. It is written back as "smoothest".
    /// </summary>
    public const int RefreshSmoothest = -1;

    /// <summary>The screen's own rate (no switch).</summary>
    public const int RefreshScreens = 0;

    /// <summary>The screen's rate when it suits the game's 60 frames a second, else the smoothest it has.</summary>
    public const int RefreshAutomatic = -2;

    /// <summary>The range of a custom match speed.</summary>
    public const double MinSpeed = 0.75;
    public const double MaxSpeed = 1.25;

    /// <summary>WWF No Mercy's pace, as a factor of the game's own speed.</summary>
    public const double NoMercySpeed = 0.86;

    /// <summary>The defaults file: every switch with its default value and comment; a new file starts as this.</summary>
    public const string DefaultFile =
        "# The game's settings. A settings program writes this file; you can also edit it by hand.\n" +
        "# A VENDETTA_* switch set in the environment wins over a line here.\n" +
        "\n" +
        "[display]\n" +
        "mode = \"borderless\"      # \"window\" or \"borderless\" (a frameless window the size of the screen)\n" +
        "screen = 1               # which screen: 1 = the main one\n" +
        "maximised = true         # start maximised (window only)\n" +
        "fullscreen_width = 0     # these three: only with the test switch VENDETTA_WINDOW=fullscreen\n" +
        "fullscreen_height = 0\n" +
        "refresh_rate = \"automatic\" # \"automatic\" (the screen's rate when it suits the game's 60 frames a\n" +
        "                         # second, else the smoothest rate it has), \"smoothest\" (the highest multiple of 60 Hz),\n" +
        "                         # 0 = the screen's own (no switch), or a number such as 60 or 120\n" +
        "vsync = true             # wait for the screen before showing each picture (no tearing)\n" +
        "shape = \"widescreen\"     # \"widescreen\" (matches at 16:9 with more of the arena; menus and movies 4:3),\n" +
        "                         # \"4:3\" (as on the PS2, bars at the sides) or \"stretch\" (fill the window)\n" +
        "\n" +
        "[graphics]\n" +
        "renderer = \"gpu\"         # \"gpu\" (the graphics card) or \"cpu\"\n" +
        "scale = 16               # how much sharper than the PS2: 1, 2, 4, 8 or 16 (16: four times its detail)\n" +
        "filter = \"fsr\"           # scaling to the window: \"fsr\", \"smooth\" or \"blocky\"\n" +
        "sharpening = 75          # 0-100, with \"fsr\"\n" +
        "sharp_2d = true          # the HUD, text and menus in the same detail as the 3-D (as PCSX2 upscales them); false = as on the PS2\n" +
        "camera = \"vendetta\"      # the camera in matches: \"vendetta\" (the game's own), \"nomercy\" (WWF No Mercy's\n" +
        "                         # style) or \"wk2\" (Wrestle Kingdom 2's style)\n" +
        "\n" +
        "[sound]\n" +
        "volume = 100             # 0-100\n" +
        "reverb = true            # the echo the PS2's sound chip adds in matches\n" +
        "\n" +
        "[controls]\n" +
        "multitap = true          # up to 4 players (a multitap in port 2, as on the PS2); false = 2 controllers\n" +
        "vibration_1 = true       # each player's controller vibrates (Xbox-style / XInput controllers)\n" +
        "vibration_2 = true\n" +
        "vibration_3 = true\n" +
        "vibration_4 = true\n" +
        "keyboard = 0             # which player the keyboard plays as (with their controller): 1-4, 0 = nobody\n" +
        "\n" +
        "[gameplay]\n" +
        "unlock_all = false       # every wrestler, attire, arena and picture for every player, with or without a save.\n" +
        "                         # The save itself is not changed (false = what the save has unlocked)\n" +
        "match_speed = \"vendetta\" # how fast the fight plays: \"vendetta\" (the game's own) or \"nomercy\" (WWF No Mercy's\n" +
        "                         # pace, 0.86); intros, menus and the end of a match keep the game's own speed\n" +
        "custom_speed = false     # true = custom_match_speed instead of match_speed\n" +
        "custom_match_speed = 1.000 # 0.750-1.250: 1.000 = the game's own speed, lower = slower\n" +
        "\n" +
        "[updates]\n" +
        "check_on_open = true     # check for a new version when the game or the settings program starts\n" +
        "\n" +
        "[play]\n" +
        "project = \"\"             # what the game plays when started on its own: a project (projects\\<name>), \"\" = the\n" +
        "                         # original game (no mods); the settings program's Play page sets it\n";

    /// <summary>A preset's speed; every unknown name is the game's own speed.</summary>
    public static double PresetSpeed(string preset) => preset == "nomercy" ? NoMercySpeed : 1.0;

    /// <summary>Filled in when <see cref="Load"/> reads the file: the old <c>mode = "fullscreen"</c>, which now means a
    /// borderless window the size of the screen ("Save" writes it back as borderless). Not a file value; <see cref="Values"/> never includes it.</summary>
    public bool WasFullscreen;

    /// <summary>The old <c>display.fullscreen_width/height</c> (0 when absent).</summary>
    public int FullscreenWidth;
    public int FullscreenHeight;

    /// <summary>
    /// After Load this is always "window" or "borderless".
    /// </summary>
    public string Mode = "borderless";
    public int Screen = 1;
    public bool Maximised = true;
    public int RefreshRate = RefreshAutomatic;
    public bool Vsync = true;
    public string Shape = "widescreen";
    public string Renderer = "gpu";
    public int Scale = 16;
    public string Filter = "fsr";
    public int Sharpening = 75;
    public bool Sharp2D = true;
    public string Camera = "vendetta";
    public int Volume = 100;
    public bool Reverb = true;
    public bool Multitap = true;
    /// <summary>
    /// Index 0 is player 1. Load and Values use only indexes 0 to 3.
    /// </summary>
    public bool[] Vibration = [true, true, true, true];
    /// <summary>
    /// 0 means nobody, and 1 to 4 a player.
    /// </summary>
    public int Keyboard;
    public bool UnlockAll;
    /// <summary>How fast a fight plays: one of the game's own presets.</summary>
    public string MatchSpeed = "vendetta";

    /// <summary>
    /// When true, CustomMatchSpeed is used instead of the MatchSpeed preset.
    /// </summary>
    public bool CustomSpeed;

    /// <summary><c>0.750</c> to <c>1.250</c>; used when <see cref="CustomSpeed"/> is set.</summary>
    public double CustomMatchSpeed = 1.0;

    /// <summary>
    /// Kept in the file as updates.check_on_open.
    /// </summary>
    public bool CheckUpdates = true;

    public static GameSettings Load(string path)
    {
        var settings = new GameSettings();
        if (!File.Exists(path)) return settings;                          // no file: the game's defaults
        // Lines come in file order, so a key set twice takes the later value. A key not listed
        // here, play.project among them, is ignored.
        foreach (var (key, value) in Parse(File.ReadAllLines(path)))
            switch (key)
            {
                case "display.mode":
                    settings.WasFullscreen = value.Equals("fullscreen", StringComparison.OrdinalIgnoreCase);
                    // "fullscreen" in any case becomes borderless, and any other unknown word
                    // keeps the current mode. When the key repeats, the last line decides both
                    // fields.
                    settings.Mode = settings.WasFullscreen ? "borderless" : OneOf(value, settings.Mode, "window", "borderless");
                    break;
                case "display.screen": settings.Screen = Int(value, settings.Screen, 1, 16); break;
                case "display.maximised": settings.Maximised = Bool(value, settings.Maximised); break;
                case "display.fullscreen_width": settings.FullscreenWidth = Int(value, settings.FullscreenWidth, 0, 16384); break;
                case "display.fullscreen_height": settings.FullscreenHeight = Int(value, settings.FullscreenHeight, 0, 16384); break;
                case "display.refresh_rate":
                    // The words are tested before the number, and each maps to its negative value.
                    // A number outside 0 to 1000 keeps the rate set before.
                    settings.RefreshRate = value.Equals("smoothest", StringComparison.OrdinalIgnoreCase) ? RefreshSmoothest
                                         : value.Equals("automatic", StringComparison.OrdinalIgnoreCase) ? RefreshAutomatic
                                         : Int(value, settings.RefreshRate, 0, 1000); break;
                case "display.vsync": settings.Vsync = Bool(value, settings.Vsync); break;
                case "display.shape": settings.Shape = OneOf(value, settings.Shape, "4:3", "stretch", "widescreen"); break;
                case "graphics.renderer": settings.Renderer = OneOf(value, settings.Renderer, "gpu", "cpu"); break;
                case "graphics.scale":
                    var scale = Int(value, settings.Scale, 1, 16);
                    // The range check runs first, then only 1, 2, 4, 8 and 16 pass; 3 or 12 keeps
                    // the scale set before.
                    settings.Scale = scale is 1 or 2 or 4 or 8 or 16 ? scale : settings.Scale; break;
                case "graphics.filter": settings.Filter = OneOf(value, settings.Filter, "fsr", "smooth", "blocky"); break;
                case "graphics.sharpening": settings.Sharpening = Int(value, settings.Sharpening, 0, 100); break;
                case "graphics.sharp_2d": settings.Sharp2D = Bool(value, settings.Sharp2D); break;
                case "graphics.camera": settings.Camera = OneOf(value, settings.Camera, "vendetta", "nomercy", "wk2"); break;
                case "sound.volume": settings.Volume = Int(value, settings.Volume, 0, 100); break;
                case "sound.reverb": settings.Reverb = Bool(value, settings.Reverb); break;
                case "controls.multitap": settings.Multitap = Bool(value, settings.Multitap); break;
                case "controls.vibration_1": settings.Vibration[0] = Bool(value, settings.Vibration[0]); break;
                case "controls.vibration_2": settings.Vibration[1] = Bool(value, settings.Vibration[1]); break;
                case "controls.vibration_3": settings.Vibration[2] = Bool(value, settings.Vibration[2]); break;
                case "controls.vibration_4": settings.Vibration[3] = Bool(value, settings.Vibration[3]); break;
                case "controls.keyboard": settings.Keyboard = Int(value, settings.Keyboard, 0, 4); break;
                case "gameplay.unlock_all": settings.UnlockAll = Bool(value, settings.UnlockAll); break;
                case "gameplay.match_speed": settings.MatchSpeed = OneOf(value, settings.MatchSpeed, "vendetta", "nomercy"); break;
                case "gameplay.custom_speed": settings.CustomSpeed = Bool(value, settings.CustomSpeed); break;
                case "gameplay.custom_match_speed": settings.CustomMatchSpeed = Speed(value, settings.CustomMatchSpeed); break;
                case "updates.check_on_open": settings.CheckUpdates = Bool(value, settings.CheckUpdates); break;
            }
        return settings;
    }

    /// <summary>The project the file last sets under <c>[play]</c>, "" when it (or the file) says nothing.</summary>
    public static string LoadProject(string path)
        => File.Exists(path) ? Parse(File.ReadAllLines(path)).LastOrDefault(kv => kv.Key == "play.project").Value ?? "" : "";

    /// <summary>Replaces only <c>play.project</c>'s value (file's comment and formatting survive), leaving every other switch as the file has it.</summary>
    public static void SaveProject(string path, string project)
    {
        // With no file yet, this writes the defaults file with only the project line changed.
        var lines = (File.Exists(path) ? File.ReadAllText(path) : DefaultFile).Replace("\r\n", "\n").Split('\n').ToList();
        if (lines.Count > 0 && lines[^1] == "") lines.RemoveAt(lines.Count - 1);     // the split leaves a final blank where the file ends in a new line
        SetLine(lines, "play", "project", Quote(project));
        var next = path + ".new";
        // Written without a byte-order mark, on the side and then moved over, as Save does.
        File.WriteAllText(next, string.Join('\n', lines) + '\n', new System.Text.UTF8Encoding(false));
        File.Move(next, path, overwrite: true);
    }

    /// <summary>Writes the file, keeping a settings file's comments (only the value is replaced) and filling what it lacks from the defaults file;
    /// when given the settings the file was loaded from (<paramref name="since"/>), replaces only the switches that changed and leaves the rest
    /// alone. A write that changes nothing leaves the file as it was (the file's own formatting survives).</summary>
    public void Save(string path, GameSettings? since = null)
    {
        var existed = File.Exists(path);
        // Lines on "\n": a file edited on Windows may end its lines in "\r\n".
        var lines = (existed ? File.ReadAllText(path) : DefaultFile).Replace("\r\n", "\n").Split('\n').ToList();
        if (lines.Count > 0 && lines[^1] == "") lines.RemoveAt(lines.Count - 1);     // the split leaves a final blank where the file ends in a new line
        // Holds the values as they were loaded. A switch whose text still matches them is not
        // written, so a hand edit made to it since then survives, and a switch the file lacks
        // stays absent.
        var changed = existed && since is not null ? since.Values().ToHashSet() : null;
        var written = 0;
        foreach (var (section, key, text) in Values())
            if (changed is null || !changed.Contains((section, key, text))) { SetLine(lines, section, key, text); written++; }
        // Only an existing file is left alone; a missing one is always written, starting from the
        // defaults file.
        if (existed && written == 0) return;                              // nothing changed: the file's own formatting must survive
        // The file always gets "\n" line endings and one final new line, whatever it had before.
        var output = string.Join('\n', lines) + '\n';
        var next = path + ".new";                                          // write on the side, then move over: a crash while writing leaves the old file whole
        File.WriteAllText(next, output, new System.Text.UTF8Encoding(false));
        File.Move(next, path, overwrite: true);
    }

    /// <summary>Every switch's section, name and value; values shown in the file form, so they compare with exact text equality (never with doubles).</summary>
    public IEnumerable<(string Section, string Key, string Text)> Values()
    {
        // The order is fixed because SameAs compares the two sequences in order. WasFullscreen and
        // play.project are not among them, so Save never changes the project line.
        yield return ("display", "mode", Quote(Mode));
        yield return ("display", "screen", Screen.ToString(System.Globalization.CultureInfo.InvariantCulture));
        yield return ("display", "maximised", Maximised ? "true" : "false");
        yield return ("display", "fullscreen_width", FullscreenWidth.ToString(System.Globalization.CultureInfo.InvariantCulture));
        yield return ("display", "fullscreen_height", FullscreenHeight.ToString(System.Globalization.CultureInfo.InvariantCulture));
        yield return ("display", "refresh_rate", RefreshRate == RefreshSmoothest ? Quote("smoothest")
                                                : RefreshRate == RefreshAutomatic ? Quote("automatic")
                                                : RefreshRate.ToString(System.Globalization.CultureInfo.InvariantCulture));
        yield return ("display", "vsync", Vsync ? "true" : "false");
        yield return ("display", "shape", Quote(Shape));
        yield return ("graphics", "renderer", Quote(Renderer));
        yield return ("graphics", "scale", Scale.ToString(System.Globalization.CultureInfo.InvariantCulture));
        yield return ("graphics", "filter", Quote(Filter));
        yield return ("graphics", "sharpening", Sharpening.ToString(System.Globalization.CultureInfo.InvariantCulture));
        yield return ("graphics", "sharp_2d", Sharp2D ? "true" : "false");
        yield return ("graphics", "camera", Quote(Camera));
        yield return ("sound", "volume", Volume.ToString(System.Globalization.CultureInfo.InvariantCulture));
        yield return ("sound", "reverb", Reverb ? "true" : "false");
        yield return ("controls", "multitap", Multitap ? "true" : "false");
        yield return ("controls", "vibration_1", Vibration[0] ? "true" : "false");
        yield return ("controls", "vibration_2", Vibration[1] ? "true" : "false");
        yield return ("controls", "vibration_3", Vibration[2] ? "true" : "false");
        yield return ("controls", "vibration_4", Vibration[3] ? "true" : "false");
        yield return ("controls", "keyboard", Keyboard.ToString(System.Globalization.CultureInfo.InvariantCulture));
        yield return ("gameplay", "unlock_all", UnlockAll ? "true" : "false");
        yield return ("gameplay", "match_speed", Quote(MatchSpeed));
        yield return ("gameplay", "custom_speed", CustomSpeed ? "true" : "false");
        // Rounds and clamps as Speed does, so a loaded 1.000 gives "1.000" again and compares
        // equal in Save.
        yield return ("gameplay", "custom_match_speed", SpeedText(CustomMatchSpeed));
        yield return ("updates", "check_on_open", CheckUpdates ? "true" : "false");
    }

    /// <summary>True when both carry the same switch values.</summary>
    public bool SameAs(GameSettings other) => Values().SequenceEqual(other.Values());

    /// <summary>
    /// Section and key names are lowercased, and values keep their case. The value is everything
    /// after the first '=', so it may itself hold '='. A key before any section header keeps a bare
    /// name that Load never matches.
    /// </summary>
    static IEnumerable<(string Key, string Value)> Parse(IEnumerable<string> lines)
    {
        var section = "";
        foreach (var raw in lines)
        {
            var line = StripComment(raw).Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim().ToLowerInvariant(); continue; }
            var eq = line.IndexOf('=');
            if (eq < 0) continue;
            var key = line[..eq].Trim().ToLowerInvariant();
            var value = line[(eq + 1)..].Trim();
            // Quotes come off only when they stand at both ends, and "" gives an empty value.
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"') value = value[1..^1];
            yield return (section.Length == 0 ? key : $"{section}.{key}", value);
        }
    }

    /// <summary>The part of a line before its comment ('#' outside a quoted value starts one).</summary>
    static string StripComment(string line)
    {
        // A '#' inside quotes is part of the value: project = "a#b" # note keeps "a#b".
        var inString = false;
        for (var i = 0; i < line.Length; i++)
            if (line[i] == '"') inString = !inString;
            else if (line[i] == '#' && !inString) return line[..i];
        return line;
    }

    /// <summary>
    /// Replaces the first line of the key in the named section, ignoring case; otherwise it adds
    /// the key with its default comment. A section the file lacks is appended at the end after a
    /// blank line. The section given must be lowercase, since it is compared with lowercased
    /// headers.
    /// </summary>
    static void SetLine(List<string> lines, string section, string key, string value)
    {
        var current = "";
        var insert = -1;                                                  // where a new key belongs: after the section's last line (its comments included)
        for (var i = 0; i < lines.Count; i++)
        {
            var line = StripComment(lines[i]).Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) { current = line[1..^1].Trim().ToLowerInvariant(); continue; }
            if (current != section) continue;
            // A new key goes after the section's last line with text, or after an indented line
            // that carries on its comment. That keeps it from landing between a value and the rest
            // of its comment. Blank lines and comment lines that don't carry on do not move the
            // spot.
            if (line.Length > 0 || (insert == i - 1 && IsCommentCarryOn(lines[i]))) insert = i;   // a comment line carried under the last one belongs to it
            var eq = line.IndexOf('=');
            if (eq >= 0 && line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = WithValue(lines[i], value);                    // one line exactly: a value never spans lines here
                return;
            }
        }
        var defaults = DefaultLines(section, key);                        // its comment exactly as the defaults file writes it
        List<string> fresh = defaults.Count > 0
            ? defaults.Select((line, n) => n == 0 ? WithValue(line, value) : line).ToList()
            : [$"{key} = {value}"];
        // No line of this section was seen, so the section itself is missing.
        if (insert < 0) { if (lines.Count > 0 && lines[^1].Trim().Length > 0) lines.Add(""); lines.Add($"[{section}]"); lines.AddRange(fresh); }
        else lines.InsertRange(insert + 1, fresh);
    }

    /// <summary>An indented comment line: it carries on the comment of the line above it.</summary>
    static bool IsCommentCarryOn(string line) => line.StartsWith(' ') && line.TrimStart().StartsWith('#');

    /// <summary>
    /// Expects a line holding '='; both callers pass only such lines.
    /// </summary>
    static string WithValue(string line, string value)
    {
        var eq = line.IndexOf('=') + 1;
        while (eq < line.Length && line[eq] == ' ') eq++;
        // The comment is stripped from the whole line, so a quoted value holding '#' stays whole.
        var old = StripComment(line)[eq..].TrimEnd();                     // this value, without its comment
        var tail = line[(eq + old.Length)..];                             // the spaces and comment after the value
        // Keeps the comment in its column. If 13 spaces follow "100" and the new value is "50", 14
        // are written. A longer value still leaves at least one space.
        if (tail.StartsWith(' ') && value.Length != old.Length)            // pad so its comment stays where it was
        {
            var space = tail.Length - tail.TrimStart(' ').Length;
            tail = new string(' ', Math.Max(1, space + old.Length - value.Length)) + tail.TrimStart(' ');
        }
        return line[..eq] + value + tail;
    }

    /// <summary>The default file's value lines for one key, comment and all (empty for a key it has none of).</summary>
    static List<string> DefaultLines(string section, string key)
    {
        // The defaults file uses "\n" only, so no "\r" is left on its lines.
        var lines = DefaultFile.Split('\n');
        var current = "";
        for (var i = 0; i < lines.Length; i++)
        {
            var line = StripComment(lines[i]).Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) { current = line[1..^1].Trim().ToLowerInvariant(); continue; }
            var eq = line.IndexOf('=');
            if (current != section || eq < 0 || !line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            var block = new List<string> { lines[i] };
            while (i + 1 < lines.Length && IsCommentCarryOn(lines[i + 1])) block.Add(lines[++i]);   // its own comment, plus a comment line carried under it
            return block;
        }
        return [];
    }

    static string Quote(string text) => $"\"{text}\"";

    /// <summary>
    /// Returns the listed word, not the file's casing: "Window" becomes "window", so Values always
    /// writes one form.
    /// </summary>
    static string OneOf(string value, string fallback, params string[] words)
        => words.FirstOrDefault(w => w.Equals(value, StringComparison.OrdinalIgnoreCase)) ?? fallback;

    /// <summary>
    /// Out of range is not clamped: volume = 150 keeps the earlier volume, as do text and decimals.
    /// </summary>
    static int Int(string value, int fallback, int min, int max)
        => int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number) && number >= min && number <= max ? number : fallback;

    /// <summary>3 decimal places (a <see cref="CustomMatchSpeed"/>'s value as the file holds it): the file's own form and the stored value's, so a round trip compares equal.</summary>
    public static string SpeedText(double speed) => Math.Clamp(Math.Round(speed, 3), MinSpeed, MaxSpeed).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Unlike Int, an out-of-range speed is clamped, after rounding to 3 places. For example, 2
    /// gives 1.25 and 0.8004 gives 0.8. NaN, infinity or text keep the fallback.
    /// </summary>
    static double Speed(string value, double fallback)
        => double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)
            ? Math.Clamp(Math.Round(number, 3), MinSpeed, MaxSpeed) : fallback;

    /// <summary>
    /// Only "true" or "false", in any case; "yes" or "1" keeps the fallback.
    /// </summary>
    static bool Bool(string value, bool fallback)
        => value.Equals("true", StringComparison.OrdinalIgnoreCase) ? true : value.Equals("false", StringComparison.OrdinalIgnoreCase) ? false : fallback;
}
