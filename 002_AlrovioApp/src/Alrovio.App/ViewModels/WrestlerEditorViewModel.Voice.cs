using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Alrovio.App.Services;
using Alrovio.Core;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Sound;
using Alrovio.Core.Wrestlers;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

/// Tailors a `.wrestler` profile, its voice among it: pick the voice's wrestler, or give it its own lines
/// and grunts.
public partial class WrestlerEditorViewModel : ObservableObject
{
    private FieldSection VoiceSection(JsonObject p)
    {
        var voice = new FieldSection { Title = "Voice" };
        var parts = p["voice"] as JsonObject; // its own line and grunts, or another's: one or the other
        // A profile without a "voice" object uses another wrestler's voice through "sounds like".
        voice.Rows.Add(ChoiceField("Voice", "", VoiceModes, parts is null ? VoiceModes[1] : VoiceModes[0],
            v => SwitchVoice(p, v == VoiceModes[0])));
        if (parts is not null)
        {
            voice.Rows.Add(LinePart("Intro line", parts, "intro line", true));
            voice.Rows.Add(LinePart("Win line", parts, "win line", false));
            var grunts = new VoicePartRow
            {
                Label = "Grunts",
                Choices = WrestlerFile.Grunts,
                Set = v => Edit(() => parts["grunts"] = v),
                NoteFor = v =>
                {
                    int n = Array.IndexOf(WrestlerFile.Grunts, v);
                    // Grunt sets are numbered from 1 for GruntUsers, while the array index starts
                    // at 0.
                    return n < 0 ? "" : "Used by " + string.Join(", ", _facts.GruntUsers(n + 1).Select(Shown));
                },
                Load = LoadGrunt,
                CountOf = GruntCount,
            };
            // A case-insensitive match is shown in the list's own spelling, and otherwise the raw
            // text is kept.
            grunts.Value = WrestlerFile.Grunts.FirstOrDefault(g => g.Equals(Text(parts, "grunts"), StringComparison.OrdinalIgnoreCase))
                ?? Text(parts, "grunts");
            grunts.Ready();
            voice.Rows.Add(grunts);
            // Gender is stored lowercase and shown capitalised.
            voice.Rows.Add(ChoiceField("Gender", "", ["Man", "Woman"], Capital(Text(parts, "gender")), v => parts["gender"] = v.ToLowerInvariant()));
            if (ShowUnused)
            {
                voice.Rows.Add(Unused("Special-move sound", parts["special-move sound"]));
                voice.Rows.Add(Unused("Shout type", parts["shout type"]));
            }
        }
        else
        {
            var sounds = new VoicePartRow
            {
                Label = "Sounds like",
                Choices = _facts.ShortNames,
                Set = v => Edit(() => p["sounds like"] = v),
                NoteFor = VoiceSummary,
            };
            sounds.Value = ShortNameOf(Text(p, "sounds like")) ?? _facts.ShortNames[0];
            sounds.Ready();
            voice.Rows.Add(sounds);
        }
        return voice;
    }

    /// One of the two lines: whose it is (or none), showing any picked-up file, and to pick one.
    private VoicePartRow LinePart(string label, JsonObject parts, string key, bool intro)
    {
        List<string> choices = ["None", OwnRecording, .. _facts.WithLine(intro)];
        var file = intro ? "voice/intro.wav" : "voice/win.wav"; // the archive's own
        var row = new VoicePartRow
        {
            Label = label,
            Choices = choices,
            Set = v =>
            {
                if (v != OwnRecording)
                {
                    Edit(() => parts[key] = v == "None" ? "none" : v);
                    return;
                }

                // An already known recording, this visit's or the folder's, is switched to without
                // asking. Otherwise the picker opens.
                if (RecordingPath(key) is not null)
                {
                    Edit(() => parts[key] = file);
                    return;
                }
                _ = ChooseRecordingAsync(parts, key, file);
            },
            NoteFor = v => v == OwnRecording ? RecordingNote(key, intro) : "",
            Load = (v, _) => v == OwnRecording ? LoadRecording(key) : LoadLine(v, intro),
            NoPlayFor = "None",
            CleanupChanged = on => _ = CleanupAsync(parts, key, file, on),
            Choose = () => _ = ChooseRecordingAsync(parts, key, file),
            ChooseShownFor = OwnRecording,
        };
        string v0 = Text(parts, key);
        // "none" in any case shows as None.
        row.Value = v0.Equals("none", StringComparison.OrdinalIgnoreCase) ? "None"
            : IsRecordingPath(v0) ? OwnRecording
            : ShortNameOf(v0) ?? v0;
        // Cleanup starts on unless this line was set to keep the file as recorded.
        row.Cleanup = !_asRecorded.Contains(key);
        row.Ready();
        return row;
    }

    /// The app's file picker for audio, for the headless view-models; null until the view wires it.
    public Func<Task<string?>>? PickRecording { get; set; }

    /// <summary>
    /// Any separator or dot marks the value as a file path, and anything else as a wrestler's name
    /// or "none".
    /// </summary>
    private static bool IsRecordingPath(string value) =>
        value.Contains('/') || value.Contains('\\') || value.Contains('.');

    /// What a line's recording plays: the file it was given this visit, else the one in the folder.
    private string? RecordingPath(string key)
    {
        // A file picked this visit wins over the one saved in the folder.
        if (_recordings.TryGetValue(key, out string? path))
            return path;
        string existing = Path.Combine(Item.Folder, "voice", key == "intro line" ? "intro.wav" : "win.wav");
        return File.Exists(existing) ? existing : null;
    }

    private async Task ChooseRecordingAsync(JsonObject parts, string key, string file)
    {
        string? picked = PickRecording is not null ? await PickRecording() : null;
        if (picked is null)
        {
            // Rebuilding puts the row back on the line's saved value after the picker is cancelled
            // or unavailable.
            Build();
            return;
        }

        await PrepareAsync(parts, key, file, picked);
    }

    private async Task CleanupAsync(JsonObject parts, string key, string file, bool on)
    {
        // _asRecorded holds the lines with cleanup off. Toggling redoes the last picked source so
        // the change is heard at once.
        if (on) _asRecorded.Remove(key); else _asRecorded.Add(key);
        if (_picked.TryGetValue(key, out string? picked))
            await PrepareAsync(parts, key, file, picked);
        else
            _main.Message = "Auto cleanup applies to the next file you choose for this line.";
    }

    /// Reads and prepares a picked file, and switches the line to play it.
    private async Task PrepareAsync(JsonObject parts, string key, string file, string picked)
    {
        try
        {
            bool keep = _asRecorded.Contains(key);
            // Reading and preparing run off the UI thread. Any failure, including a silent file,
            // lands in the catch before any state changes, so an earlier recording stays in place.
            var (path, seconds) = await Task.Run(() =>
            {
                var pcm = RecordingReader.ReadMono48k(picked);
                short[] prepared = VoiceRecording.Prepare(pcm, keep) ?? throw new FormatError("there's no sound in it, only silence.");
                // A fresh name per pick means a re-prepare never overwrites a file an earlier pick
                // is still playing from.
                string temp = Path.Combine(Path.GetTempPath(), "alrovio-voice", Guid.NewGuid().ToString("N") + ".wav");
                Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
                VoiceRecording.WriteWav(temp, prepared);
                return (temp, VoiceRecording.Seconds(prepared));
            });
            // The line is switched only after the temp file exists.
            _recordings[key] = path;
            _picked[key] = picked;
            Edit(() => parts[key] = file);
            Changed();
            Build();
            _main.Message = $"{Path.GetFileName(picked)} is ready ({seconds:0.0} s). Save keeps it with the wrestler.";
        }
        catch (Exception error)
        {
            // Nothing was given, so the card still shows the line's saved state.
            Build();
            _main.Message = $"{Path.GetFileName(picked)} can't be used: {error.Message}";
        }
    }

    /// How long the recording is, and how each scene using this line would cut it short; wrestler scenes this
    /// ROM draws.
    private string RecordingNote(string key, bool intro)
    {
        string? path = RecordingPath(key);
        if (path is null)
            return "No recording yet: choose a file.";
        double seconds;
        try
        {
            seconds = WavSeconds(path);
        }
        catch
        {
            return "Its recording can't be read: choose it again.";
        }

        string note = $"{seconds:0.0} s{(_recordings.ContainsKey(key) ? " (chosen, not saved yet)" : "")}.";
        List<(string Name, double? Played)> played;
        // The shared game is read under the same lock other users of _facts.Game take.
        lock (_facts.Game)
            played = VoiceRecording.Scenes(_facts.Game, _doc!, intro, text => OwnScene(text));
        string which = intro ? "intro" : "victory";
        foreach ((string name, double? limit) in played)
        {
            // The 0.05 s slack keeps rounding from reporting a cut of "0.0 s". For example, 3.02 s
            // against 3.0 s counts as all of it.
            note += limit is double p
                ? $" The {which} {name} lets {p:0.0} s be heard" + (seconds > p + 0.05 ? $": the last {seconds - p:0.0} s won't be." : ": all of it.")
                : $" The {which} {name} doesn't call for the line (it has no \"Voice: {(intro ? "intro" : "win")} line\" sound).";
        }

        return note;
    }

    /// The game's wrestler scene per its script's text, when it's one this ROM draws: the scene's name, the
    /// pause length its sound pieces work out to, and the Voice line's frame.
    private (string Name, int Hexes, int Speed, int? Line)? OwnScene(string text)
    {
        try
        {
            var (name, root, _, script) = Describe(text);
            if (script is null)
                return null;
            PartDoc part = MoveDocument.Load(script).Parts[0];
            RoleDoc role = part.Roles[0];
            string say = part.Type == "intro" ? "Voice: intro line" : "Voice: win line";
            int? line = null;
            if (role.Settings["sounds"] is JsonArray sounds)
                foreach (var sound in sounds.OfType<JsonObject>())
                    if (sound["sound"]?.ToString() == say && PyJson.TryInt(sound["frame"], out long at) && (line is null || at < line))
                        line = (int)at;

            // A missing, non-numeric or non-positive speed falls back to 100.
            int speed = PyJson.TryInt(role.Settings["speed"], out long s) && s > 0 ? (int)s : 100;
            // The first two bytes of the role's binary are read little-endian.
            return (name, BinaryPrimitives.ReadUInt16LittleEndian(role.Bin), speed, line);
        }
        catch
        {
            return null;
        }
    }

    /// A RIFF wav's length in seconds, from its header (the files' own encoding).
    private static double WavSeconds(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        byte[] header = reader.ReadBytes(65536);
        // These are the fixed fmt offsets, which hold when "fmt " is the first chunk after the
        // header.
        int rate = BitConverter.ToInt32(header, 24), channels = BitConverter.ToInt16(header, 22), bits = BitConverter.ToInt16(header, 34);
        // Walks the chunks after the 12-byte RIFF/WAVE header, each one a 4-byte id and a 4-byte
        // length. If no "data" chunk starts within the first 64 KiB, the length comes out as 0.
        for (int p = 12; p + 8 <= header.Length; )
        {
            int length = BitConverter.ToInt32(header, p + 4);
            if (header[p] == 'd' && header[p + 1] == 'a' && header[p + 2] == 't' && header[p + 3] == 'a')
                return (double)length / (rate * channels * (bits / 8));
            // Chunks are padded to an even length, so an odd length is followed by one spare byte
            // before the next chunk header.
            p += 8 + length + (length & 1);
        }
        return 0;
    }

    private async Task<SoundSample?> LoadRecording(string key)
    {
        string? path = RecordingPath(key);
        return path is null ? null
            : new SoundSample(await Task.Run(() => RecordingReader.ReadMono48k(path).Select(v =>
                (short)Math.Clamp(Math.Round((double)(v * 32767f)), short.MinValue, short.MaxValue)).ToArray()), 48000);
    }

    /// Puts each line's chosen recording in the wrestler's own folder under the same file name as the
    /// archive's, and drops a line's file when its line now belongs to someone else.
    private void SaveRecordings()
    {
        var voice = (_doc!["profile"] as JsonObject)?["voice"] as JsonObject;
        foreach ((string key, string file) in new[] { ("intro line", "intro.wav"), ("win line", "win.wav") })
        {
            string dest = Path.Combine(Item.Folder, "voice", file);
            // The line counts as the wrestler's own only while it still points at the archive's
            // file name, with either slash.
            bool ownLine = voice is not null && Text(voice, key).Replace('\\', '/').Equals("voice/" + file,
                StringComparison.OrdinalIgnoreCase);
            if (ownLine && _recordings.TryGetValue(key, out string? chosen))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // The chosen temp file is copied rather than moved; every temp file is deleted
                // just below.
                File.Copy(chosen, dest, overwrite: true);
            }
            else if (!ownLine && File.Exists(dest))
            {
                File.Delete(dest);
            }
        }
        foreach (string temp in _recordings.Values)
            try { File.Delete(temp); } catch { }
        _recordings.Clear();
        if (Directory.Exists(Path.Combine(Item.Folder, "voice")) &&
            !Directory.EnumerateFileSystemEntries(Path.Combine(Item.Folder, "voice")).Any())
            Directory.Delete(Path.Combine(Item.Folder, "voice")); // no empty voice folder is left behind
    }

    /// <summary>
    /// When nothing matches, FirstOrDefault yields a default tuple whose Item1 is null, so callers'
    /// ?? fallbacks take over. Either the short name or the other name matches, but the short name
    /// is always returned.
    /// </summary>
    private string? ShortNameOf(string name) => _facts.Places.FirstOrDefault(w =>
        w.Item1.Equals(name, StringComparison.OrdinalIgnoreCase) || w.Item2.Equals(name, StringComparison.OrdinalIgnoreCase)).Item1;

    private string VoiceSummary(string name)
    {
        if (!_facts.Voices.TryGetValue(name, out var v))
            return "";
        string whose = Shown(name);
        string lines = (v.Intro is null ? "no intro line" : whose + "'s intro line") + ", " + (v.Win is null ? "no win line" : whose + "'s win line");
        // Sets 1–9 map to Grunts[Set - 1]; any other set is shown as "?".
        string grunt = v.Set is >= 1 and <= 9 ? WrestlerFile.Grunts[v.Set - 1] : "?";
        return $"Voices used in Intro, Win and Grunts: {lines}, {grunt} grunts. Gender: {(v.Male ? "man" : "woman")}.";
    }

    /// Switches between another's voice and this card's own parts, keeping nothing and writing defaults to
    /// edit from: the voice's wrestler for the lines, that one's (or the bank's) grunts, its sex, and the
    /// game's own special-move sound and shout type, which the parts don't carry (zero: its move's, the
    /// other sounds' by sex).
    private void SwitchVoice(JsonObject p, bool parts)
    {
        Edit(() =>
        {
            if (parts && p["voice"] is null)
            {
                string name = ShortNameOf(Text(p, "sounds like")) ?? _facts.ShortNames[0];
                var voice = _facts.Voices[name];
                p.Remove("sounds like");
                p["voice"] = new JsonObject
                {
                    ["intro line"] = voice.Intro is null ? "none" : name,
                    ["win line"] = voice.Win is null ? "none" : name,
                    ["grunts"] = voice.Set is >= 1 and <= 9 ? WrestlerFile.Grunts[voice.Set - 1] : WrestlerFile.Grunts[8],
                    ["gender"] = voice.Male ? "man" : "woman",
                    ["special-move sound"] = voice.Sound is >= 0 and <= 6 ? WrestlerFile.SpecialSounds[voice.Sound] : "none",
                    ["shout type"] = voice.Shout is >= 1 and <= 3 ? voice.Shout : voice.Male ? 2 : 1,
                };
            }
            else if (!parts && p["voice"] is JsonObject voice)
            {
                // Going back takes the intro line's wrestler, else the win line's, else the first
                // short name.
                string name = ShortNameOf(Text(voice, "intro line")) ?? ShortNameOf(Text(voice, "win line")) ?? _facts.ShortNames[0];
                p.Remove("voice");
                p["sounds like"] = name;
            }
        });
        // Posting defers the rebuild until the choice's handler has returned, since the rebuild
        // replaces the row that raised it.
        Dispatcher.UIThread.Post(Build);
    }

    private async Task<SoundSample?> LoadLine(string name, bool intro)
    {
        if (!_facts.Voices.TryGetValue(name, out var voice) || (intro ? voice.Intro : voice.Win) is not { } bank)
            return null;
        SoundLibrary sounds = await _main.SoundsAsync();
        return await Task.Run(() => WrestlerFacts.LineSample(sounds, bank));
    }

    /// A grunt set's samples — the game's 16-bit bank, blanks skipped — read once, shared while the
    /// window stays open; a number the files don't have lets nothing through.
    private async Task<List<SoundSample>> GruntSet(string label)
    {
        // Unknown labels cache an empty list too, so the bank is looked up only once per label.
        if (_gruntSets.TryGetValue(label, out List<SoundSample>? cached))
            return cached;
        int n = Array.IndexOf(WrestlerFile.Grunts, label);
        var samples = new List<SoundSample>();
        if (n >= 0)
        {
            SoundLibrary sounds = await _main.SoundsAsync();
            await Task.Run(() =>
            {
                SoundBank? bank = sounds.Bank(WrestlerFile.GruntFiles[n]);
                if (bank is not null)
                    for (int i = 0; i < 64; i++)
                        if (bank.Sample(i) is { Pcm: { Length: > 0 } } sample)
                            samples.Add(sample);
            });
        }
        _gruntSets[label] = samples;
        return samples;
    }

    private async Task<int> GruntCount(string label) => (await GruntSet(label)).Count;

    private async Task<SoundSample?> LoadGrunt(string label, int n)
    {
        List<SoundSample> set = await GruntSet(label);
        // The index is clamped, so any n plays the nearest existing sample.
        return set.Count == 0 ? null : set[Math.Clamp(n, 0, set.Count - 1)];
    }

    /// The Special-layout's move styles, one per value; used is each set's, with the game's wording for an
    /// unused one.
    private List<string> StyleChoices(string key, int width, Func<long, string?> unusedWords)
    {
        var choices = new List<string>();
        // There are 2^width values, so width 3 gives 0 to 7.
        for (long value = 0; value < 1L << width; value++)
        {
            var users = _facts.Users("styles", key, value);
            string note = users.Count > 0
                ? "as " + string.Join(", ", users.Take(4).Select(Shown)) + (users.Count > 4 ? $" and {users.Count - 4} more" : "")
                : unusedWords(value) ?? "not a set the game has (avoid)";
            // Lead reads the value back from this "value · note" form.
            choices.Add($"{value} · {note}");
        }
        return choices;
    }

    // these names keep their all-caps form; the others go to title case
    private static string Shown(string name) =>
        name is "DMX" or "NORE" or "WC" or "D-MOB" ? name
        : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.ToLowerInvariant());

    /// A choice's value: the leading number, zero otherwise.
    private static long Lead(string choice) =>
        long.TryParse(choice.Split(' ')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : 0;
}
