using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Alrovio.Core.Pose;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;

namespace Alrovio.App.ViewModels;

/// <summary>The move editor.</summary>
public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    /// <summary>The line-up choices: the moments of a move a camera can be set for.</summary>
    public static readonly IReadOnlyList<string> LineUps = ["the start", "the damage frame", "the impact", "the release"];

    /// <summary>The outcomes a hit can have.</summary>
    private static readonly string[] Outcomes = ["light stagger", "big stagger", "knocked down"];

    /// <summary>The colours the bodies are drawn in, in order.</summary>
    public static readonly string[] Colors = ["#6fb3ff", "#f0b85a", "#8fe3b0", "#d79bff", "#ff8a80", "#ffd36b", "#7fd7d7", "#c5c5ff", "#ffa6c9"];

    /// <summary>What a test does when it ends.</summary>
    public static IReadOnlyList<string> TestEnds { get; } = ["Start it again at once (the original rematch)", "Go to the original menus"];

    /// <summary>
    /// These are raised together by Bar(). Each entry must match a property name exactly. A
    /// misspelt one raises a change nothing listens for and leaves that text stale.
    /// </summary>
    private static readonly string[] BarProperties = ["Frame", "FrameText", "TimeText", "FrameCaption", "FrameNumber", "FrameTotal",
        "PhaseText", "FrameBoxText", "CanGoBack", "CanGoForward"];
    /// <summary>The nine gaze directions, row by row from the upper left.</summary>
    public static readonly string[] EyeDirectionNames = ["up left", "up", "up right", "left", "ahead", "right", "down left", "down", "down right"];
    /// <summary>
    /// These have the same order and length as EyeDirectionNames, so one index picks the name and
    /// both arrows. "ahead" has a dot rather than an arrow.
    /// </summary>
    private static readonly string[] EyeArrows = ["↖", "↑", "↗", "←", "•", "→", "↙", "↓", "↘"];
    private static readonly string[] EyeBigArrows = ["⇖", "⇑", "⇗", "⇐", "•", "⇒", "⇙", "⇓", "⇘"];

    /// <summary>The face names by number; none for zero.</summary>
    public static readonly string[] FaceNames = ["", "neutral", "eyes shut", "squint, grimace", "shouting", "dazed", "frown",
        "teeth gritted", "smirk", "snarl", "shocked", "smile", "half smile"];

    /// <summary>What a move and an ending play as when played with the switch.</summary>
    private static readonly Dictionary<(string, string), string> PlayedWithSwitch = new()
    {
        [("top rope onto a downed opponent", "rolled-away landing")] = "rolled-away landing",
        [("top rope onto a downed opponent", "landing without a cover")] = "cover into a pin",
    };

    /// <summary>The ways a movement can run between keys.</summary>
    private static readonly string[] MovementNames = ["Straight (as the game)", "Eased", "Smooth"];

    /// <summary>The game's own poses, by group, each with its code.</summary>
    private static readonly (string Group, (string Name, string Code)[] Poses)[] GamePoses =
    [
        ("HOLDS", new[]
        {
            ("Lock-up, front", "D201"), ("Held, front", "D202"), ("Lock-up, behind", "D301"), ("Held, behind", "D302"),
            ("Crouched", "J501"), ("On the turnbuckle", "H201"), ("Slumped in a corner", "G104"), ("Groggy", "Q501"),
            ("Doubled over", "Q601"),
        }),
        ("LYING", new[]
        {
            ("Face up", "V101"), ("Face down", "V102"), ("Sitting", "K301"), ("On all fours", "K401"),
        }),
    ];

    /// <summary>The facing of each spot, in degrees.</summary>
    private static readonly double[] SpotFacing = [0, -90, 180, 90];

    /// <summary>Whether the shake is shown.</summary>
    public static readonly IReadOnlyList<string> ShakeChoices = ["Shown", "Off"];

    /// <summary>The floors a move can be played on.</summary>
    public static readonly IReadOnlyList<string> Floors = ["In the ring (the mat)", "Outside, on concrete", "Outside, on dirt"];

    /// <summary>Each sound's name to its number, the sound table read the other way.</summary>
    private static readonly Dictionary<string, int> SoundIds = Alrovio.Core.MoveFormat.Spec.Sounds
        .ToDictionary(kv => kv.Value, kv => (int)kv.Key);

    /// <summary>The ways the camera can be seen.</summary>
    public static readonly IReadOnlyList<string> CameraChoices = ["Side", "Front", "Top", "Free", "As the player sees it"];

    /// <summary>Whether the move is shown alone or with what comes before and after.</summary>
    public static readonly IReadOnlyList<string> ShowChoices = ["Just the move", "With before and after"];

    /// <summary>Whether wrestlers or stick figures are drawn.</summary>
    public static readonly IReadOnlyList<string> DrawChoices = ["Wrestlers", "Stick figures"];

    /// <summary>How the ring looks: the lines or the arena.</summary>
    public static readonly IReadOnlyList<string> RingViewChoices = ["Lines", "Arena"];

    private static readonly object VoiceTag = new();

    /// <summary>Moves the key here: to the view's eye and target, with the default lens and no roll.</summary>
    private void ViewHereHooked() => ChangeKeyHere(k => k with
    {
        Eye = _viewEye,
        At = _viewTarget,
        Fov = 40,
        Roll = 0,
    });

    /// <summary>“2 keys”, pluralised, or “none yet”.</summary>
    internal static string Keys(int n) => n <= 0 ? "none yet" : $"{n} key{(n == 1 ? "" : "s")}";

    /// <summary>The middle of the given frames, the two marker values left out; "-" when none is left.</summary>
    internal static string DeskFrameOf(IEnumerable<int> s)
    {
        // The two marker values are dropped before sorting, and the upper middle is taken. 5,
        // 2047, 1, 9 gives 1, 5, 9 and so 5; 1, 3, 5, 7 gives 5.
        var f = s.Where(x => x != 2047 && x != 2046).OrderBy(x => x).ToList();
        // The number is written in the invariant culture, so it reads the same on any system.
        return f.Count == 0 ? "-" : f[f.Count / 2].ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A number as written, read in the invariant culture.</summary>
    internal static double OtherOf(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>A start rule for these words and pose, with its flag set.</summary>
    private static StartRule StartHere(string words, FramePose p) => new(words, true, p);

    /// <summary>A start rule for these words and pose, with its flag clear.</summary>
    private static StartRule StartNow(string words, FramePose p) => new(words, false, p);

    /// <summary>A pose by name, with its turn.</summary>
    private sealed partial record FramePose(string Words, PoseCopy Pose, double Turn);

    /// <summary>A corner the camera can be copied to, with a box to tick.</summary>
    public sealed partial class CornerCopy : ObservableObject
    {
        /// <summary>
        /// The box starts ticked, so every corner is copied to unless it is unticked.
        /// </summary>
        [ObservableProperty] private bool _on = true;
        public required int Corner { get; init; }
        public required string Name { get; init; }
        public required string Note { get; init; }
    }

    /// <summary>One corner's chip: whether it is on, its name and note, whether it is missing, and the command that picks it.</summary>
    public sealed partial class CornerChip : ObservableObject
    {
        /// <summary>
        /// Unlike CornerCopy, a chip starts off. Missing and Pick are set once, when the chip is
        /// made.
        /// </summary>
        [ObservableProperty] private bool _on;
        public required int Corner { get; init; }
        public required string Name { get; init; }
        public required string Note { get; init; }
        public required bool Missing { get; init; }
        public required IRelayCommand Pick { get; init; }
    }
}
