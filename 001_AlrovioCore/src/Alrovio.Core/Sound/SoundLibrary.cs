using System.Buffers.Binary;
using System.Text;
using Alrovio.Core.MoveFormat;

namespace Alrovio.Core.Sound;

/// <summary>Everything a game hands to the audio layer. Banks are opened
/// lazily and cached.</summary>
public sealed class SoundLibrary
{
    public SoundEngine Engine { get; }

    readonly VivArchive _main;
    readonly string _audio;
    VivArchive? _speech;
    /// <summary>
    /// Lookups ignore case. Null is stored for banks that are absent so the archive is not checked
    /// again.
    /// </summary>
    readonly Dictionary<string, SoundBank?> _banks = new(StringComparer.OrdinalIgnoreCase);
    readonly byte[] _elf;

    SoundLibrary(VivArchive main, byte[] elf, string? volumes, string audio)
    {
        _main = main;
        _audio = audio;
        _elf = elf;
        Engine = new SoundEngine(main, elf, volumes);
    }

    public static SoundLibrary Open(Game game)
    {
        var audio = Path.Combine(game.GameDir, "AUDIO");
        var main = new VivArchive(Path.Combine(audio, "MAIN.VIV"));
        var volumes = Path.Combine(audio, "VOLUMES.TXT");
        return new SoundLibrary(main, game.Elf.ToArray(),
            File.Exists(volumes) ? File.ReadAllText(volumes, Encoding.Latin1) : null,
            audio);
    }

    public SoundBank? Bank(string name)
    {
        lock (_banks)
        {
            if (_banks.TryGetValue(name, out var bank)) return bank;
            var path = $"audio\\{name}.abk";
            bank = _main.Has(path) ? new SoundBank(name, _main.Read(path)) : null;
            return _banks[name] = bank;
        }
    }

    // ---- Wrestler voice ------------------------------------------------------
    //
    // SpeechTable rows are 52 bytes; offsets below are relative to the row.
    // RecordMap maps a roster record to its row.

    const int ElfDelta = 0x0FF000;      // Va - ElfDelta = file offset
    /// <summary>
    /// These are virtual addresses. I32 and CStr subtract ElfDelta, so SpeechTable sits at file
    /// offset 0x160938.
    /// </summary>
    const int SpeechTable = 0x25F938;
    const int RowStride = 52;
    const int RecordMap = 0x2599B8;
    const int GruntNames = 0x2610BC;
    const int SpecialNames = 0x261190;

    /// <summary>
    /// This is the same row lookup as Voice and reads the special field at +28.
    /// </summary>
    public int SpecialOf(int record) => I32(SpeechTable + I32(RecordMap + 4 * record) * RowStride + 28);

    string CStr(int va)
    {
        int off = va - ElfDelta;
        int end = Array.IndexOf(_elf, (byte)0, off);
        return Encoding.Latin1.GetString(_elf, off, end - off);
    }

    int I32(int va) => BinaryPrimitives.ReadInt32LittleEndian(_elf.AsSpan(va - ElfDelta));

    public WrestlerVoice Voice(int record)
    {
        // The speech path's index comes through the record map.
        var row = I32(RecordMap + 4 * record);
        var r = SpeechTable + row * RowStride;
        var voice = I32(r + 12);
        var male = I32(r + 16);
        var grunt = I32(r + 20);
        var special = I32(r + 28);
        return new WrestlerVoice(
            row,
            grunt,
            grunt is >= 1 and <= 9 ? CStr(GruntNames + 24 * (grunt - 1)) : null,
            special is >= 1 and <= 6 ? CStr(SpecialNames + 20 * special) : null,
            voice,
            male != 0);
    }

    /// <summary>
    /// SPEECH.VIV is opened only when a speech method first needs it.
    /// </summary>
    VivArchive Speech => _speech ??= new VivArchive(Path.Combine(_audio, "SPEECH.VIV"));

    /// <summary>The intro or exit line bank of a voice row, cut to 10
    /// characters; null when empty or "*".</summary>
    public string? Line(int voiceRow, bool intro)
    {
        // The table has 44 voice rows, and anything outside 0 to 43 has no line.
        if (voiceRow < 0 || voiceRow >= 44) return null;
        // The intro name field is at +32 and the exit name at +42, which makes the 10-character
        // cut.
        var name = CStr(SpeechTable + voiceRow * RowStride + (intro ? 32 : 42));
        if (name.Length > 10) name = name[..10];
        return name.Length == 0 || name == "*" ? null : name;
    }

    /// <summary>The loaded line banks (stripped names) for one end.</summary>
    public IReadOnlyList<string> Lines(bool intro)
    {
        var suffix = intro ? "int" : "ext";
        return Speech.Names
            .Select(n => Path.GetFileNameWithoutExtension(n))
            .Where(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            .Select(n => n.ToUpperInvariant())
            .Distinct()
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
    }

    // Sample 0 of audio\speech\<bank>.bnk; null when the file is missing.
    public SoundSample? LineSample(string bank)
    {
        var path = $"audio\\speech\\{bank}.bnk";
        // A missing file returns before the cache, so it is checked again on every call.
        if (!Speech.Has(path)) return null;
        lock (_banks)
        {
            // The "speech:" prefix keeps speech banks apart from the .abk names in the shared
            // cache.
            if (!_banks.TryGetValue("speech:" + bank, out var b))
                _banks["speech:" + bank] = b = new SoundBank(bank, Speech.Read(path));
            return b?.Sample(0);
        }
    }

    /// <summary>The common banks, the floor's effects bank, and each fighter's
    /// grunt and special banks.</summary>
    public List<SoundBank> MatchBanks(IEnumerable<WrestlerVoice> fighters, Floor floor)
    {
        List<string> names = ["WCommon1", "WCommon2",
            floor == Floor.Dirt ? "JunkSfx" : "Djam1Sfx", "CrSmInt"];
        foreach (var v in fighters)
        {
            if (v.GruntBank != null) names.Add(v.GruntBank);
            if (v.SpecialBank != null) names.Add(v.SpecialBank);
        }
        // Distinct keeps the first occurrence, so the fixed banks stay first. Banks that are not
        // found are dropped.
        return names.Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(n => Bank(n)).OfType<SoundBank>().ToList();
    }

    /// <summary>The parameters for an event id: the first value with the floor,
    /// the grunt set or the second hit; otherwise all values.</summary>
    public static int[] Numbers(int id, IReadOnlyList<long> values, Floor floor,
        WrestlerVoice voice, int hitSecond)
    {
        // Indices past the end read as 0, and values are clamped into the int range.
        int V(int i) => i < values.Count ? (int)long.Clamp(values[i], int.MinValue, int.MaxValue) : 0;
        return id switch
        {
            6 or 9 or 31 => [V(0), (int)floor],
            5            => [(int)floor],
            13 or 73     => [V(0), voice.GruntSet],
            0            => [V(0), hitSecond],
            _            => values.Select(v => (int)v).ToArray(),
        };
    }
}
