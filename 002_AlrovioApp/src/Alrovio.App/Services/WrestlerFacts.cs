using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Sound;
using Alrovio.Core.Wrestlers;

namespace Alrovio.App.Services;

/// <summary>
/// What the game says about its wrestlers, read once: who they are and their attires, their voices (lines, grunts,
/// special-move sound), and their fight records. Callers lock on <see cref="Game"/> to read more from it.
/// </summary>
public sealed class WrestlerFacts
{
    /// <summary>The game it was read from.</summary>
    public required Game Game { get; init; }

    /// <summary>One of the game's wrestlers: his names, his first roster record and how many attires he has.</summary>
    public sealed record Wrestler(string Name, string Full, int First, int Count);

    /// <summary>Each wrestler, in roster order.</summary>
    public required IReadOnlyList<Wrestler> Wrestlers { get; init; }

    /// <summary>Each wrestler's place in the game: short name, full name, first record, attires.</summary>
    public required (string Name, string Full, int Number, int Attires)[] Places { get; init; }

    /// <summary>Every name the game's wrestlers go by.</summary>
    public required IReadOnlyCollection<string> Names { get; init; }

    /// <summary>The short names, in roster order: what "sounds like" picks among.</summary>
    public required IReadOnlyList<string> ShortNames { get; init; }

    /// <summary>A wrestler's first roster record, by short or full name.</summary>
    public required IReadOnlyDictionary<string, int> FirstRecords { get; init; }

    /// <summary>Each wrestler's voice by short name: speech row, intro and win line banks (null none), grunt set,
    /// man or woman, special-move sound (0 none) and shout type.</summary>
    public required IReadOnlyDictionary<string, (int Row, string? Intro, string? Win, int Set, bool Male, int Sound, int Shout)> Voices { get; init; }

    /// <summary>Each roster record's fight record, unpacked.</summary>
    public required JsonObject[] Fights { get; init; }

    public static WrestlerFacts Read(Game game)
    {
        lock (game)
        {
            var attires = game.GameAttires().ToList();
            var places = new List<(string Name, string Full, int Number, int Attires)>();
            foreach (var a in attires)
                if (!places.Any(p => p.Full == a.Name))
                    places.Add((a.Name, a.Name, a.Row, attires.Count(o => o.Name == a.Name)));
            var fights = attires.Select(a =>
            {
                try { return FightRecord.Unpack(game.CharacterRecord(a.Row).Fight); }
                catch (FormatError) { return new JsonObject(); }
            }).ToArray();

            var voices = new Dictionary<string, (int, string?, string?, int, bool, int, int)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var sounds = SoundLibrary.Open(game);
                foreach (var p in places)
                {
                    var v = sounds.Voice(p.Number);
                    voices[p.Name] = (v.Row, sounds.Line(v.Row, true), sounds.Line(v.Row, false), v.GruntSet, v.Male,
                        Math.Clamp(sounds.SpecialOf(p.Number), 0, 6), v.VoiceType);
                }
                foreach (var s in StandardWrestlers.All())
                    if (StandardWrestlers.VoiceOf(sounds, s.Number) is { } v)
                        voices[s.Name] = (v.Row, StandardWrestlers.LineFile(s, true), StandardWrestlers.LineFile(s, false), v.GruntSet, v.Male,
                            Math.Max(0, Array.IndexOf(WrestlerFile.SpecialSounds, v.SpecialBank)), v.VoiceType);
            }
            catch (Exception e) when (e is FormatError or IOException or ArgumentException or IndexOutOfRangeException)
            { /* A game without its sound: no voices to offer. */ }

            // The recomp's own wrestlers count among the game's, under their own numbers (StandardWrestlers).
            var wrestlers = places.Select(p => new Wrestler(p.Name, p.Full, p.Number, p.Attires)).ToList();
            places.AddRange(StandardWrestlers.All().Select(s => (s.Name, s.Full, s.Number, 1)));
            var first = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in places) { first.TryAdd(p.Name, p.Number); first.TryAdd(p.Full, p.Number); }
            return new WrestlerFacts
            {
                Game = game,
                Wrestlers = wrestlers,
                Places = [.. places],
                Names = places.SelectMany(p => new[] { p.Name, p.Full }).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                ShortNames = places.Select(p => p.Name).ToList(),
                FirstRecords = first,
                Voices = voices,
                Fights = fights,
            };
        }
    }

    /// <summary>The wrestlers who have an intro line (or a win line).</summary>
    public List<string> WithLine(bool intro)
        => ShortNames.Where(n => Voices.TryGetValue(n, out var v) && (intro ? v.Intro : v.Win) is not null).ToList();

    /// <summary>The wrestlers whose grunts are set <paramref name="set"/> (1-9).</summary>
    public List<string> GruntUsers(int set)
        => ShortNames.Where(n => Voices.TryGetValue(n, out var v) && v.Set == set).ToList();

    /// <summary>The wrestlers whose fight record has value at table/key.</summary>
    public List<string> Users(string table, string key, long value)
        => Places.Where(p => p.Number < Fights.Length && Fights[p.Number][table]?[key] is JsonValue v
                             && v.TryGetValue<int>(out var n) && n == value)
                 .Select(p => p.Name).ToList();

    /// <summary>A line bank's recording (or the recomp's own wrestler's line file), or null where the game has none.</summary>
    public static SoundSample? LineSample(SoundLibrary sounds, string bank) => File.Exists(bank)
        ? new SoundSample([.. RecordingReader.ReadMono48k(bank).Select(v => (short)Math.Clamp(Math.Round(v * 32767f), -32768, 32767))], 48000)
        : sounds.LineSample(bank);
}
