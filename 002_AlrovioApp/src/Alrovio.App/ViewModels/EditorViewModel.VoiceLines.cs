using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.App;
using Alrovio.App.Services;
using Alrovio.Core.Pose;
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    /// <summary>
    /// Fills the voice line picker of an intro or win scene: the game's voice banks, the standard
    /// wrestlers' lines and the wrestlers' own recorded lines, and picks the line the game plays
    /// for this move where it can tell.
    /// </summary>
    private async Task LoadVoiceLinesAsync()
    {
        if (!IsVoiceScene)
        {
            return; // The other animation pages never ask for a voice.
        }
        try
        {
            Alrovio.Core.Sound.SoundLibrary sounds = await _main.SoundsAsync();
            (Game? game, _, _) = await _main.LoadGameAsync();
            bool intro = Part.Type == "intro";
            List<VoiceLineChoice> entrants;
            VoiceLineChoice? byEntrant = null;
            lock (game!)
            {
                var speakers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach ((int attire, string wrestler, _) in game.Attires())
                {
                    string line = sounds.Line(sounds.Voice(attire).Row, intro);
                    // Attires without a line of this phase add no speaker name.
                    if (line == null)
                    {
                        continue;
                    }
                    if (!speakers.TryGetValue(line, out List<string>? who))
                    {
                        speakers[line] = who = new List<string>();
                    }
                    // A wrestler with several attires on one bank is named once.
                    if (!who.Contains(wrestler))
                    {
                        who.Add(wrestler);
                    }
                }
                var rows = sounds.Lines(intro)
                    .Select(file => new VoiceLineChoice(file, speakers.TryGetValue(file, out var who) ? $"{file} ({string.Join(", ", who)})" : file))
                    .ToList();
                entrants = rows;
                // The game move this one is based on, if any.
                string mine = Item.Source.Contains("based on ", StringComparison.Ordinal)
                    ? Item.Source.Substring(Item.Source.IndexOf("based on ", StringComparison.Ordinal) + 9).Trim() : "";
                int record = -1;
                for (int i = 0; i < game.MoveNames.Count && record < 0 && mine.Length > 0; i++)
                {
                    if (game.MoveNames[i].Trim().Equals(mine, StringComparison.OrdinalIgnoreCase))
                    {
                        record = i;
                    }
                }
                // These are the moveset entries that hold this phase's move. OwnLines and the
                // standard moveset check below read the same pair.
                int[] nothing = intro ? new[] { 84, 85 } : new[] { 95, 96 };
                _voiceOwner = null;
                for (int row = 0; row < game.Movesets.Count && record >= 0 && byEntrant == null; row++)
                {
                    if (nothing.Any(v => game.Number("wrestlerMission", row, "v" + v) == record))
                    {
                        _voiceOwner ??= game.Attires().FirstOrDefault(a => a.Item1 == row).Item2;
                        string? bank = sounds.Line(sounds.Voice(row).Row, intro);
                        if (bank != null)
                        {
                            byEntrant = rows.FirstOrDefault(c => c.Bank == bank);
                            _voiceOwner = game.Attires().FirstOrDefault(a => a.Item1 == row).Item2;
                        }
                    }
                }
                // The standard wrestlers' recorded lines.
                foreach (StandardWrestler recorded in StandardWrestlers.All())
                {
                    string? file = StandardWrestlers.LineFile(recorded, intro);
                    if (file == null)
                    {
                        continue;
                    }
                    var choice = new VoiceLineChoice("",
                        $"{recorded.Name} ({(intro ? "intro" : "win")} line) · the recomp's own", file, true);
                    // Standard lines go just before the first bank that no game wrestler speaks,
                    // or at the end when every bank has a speaker. Their empty bank keeps them out
                    // of this search, so each later one lands after the earlier ones.
                    int at = entrants.FindIndex(c => c.Bank.Length > 0 && !speakers.ContainsKey(c.Bank));
                    entrants.Insert(at >= 0 ? at : entrants.Count, choice);
                    if (byEntrant == null && mine.Length > 0)
                    {
                        var canned = StandardMoves.Find(mine);
                        if (canned != null && StandardWrestlers.Json(recorded)?["moveset"] is JsonObject book
                            && nothing.Any(entry => book["v" + entry]?.ToString() == canned.Name))
                        {
                            byEntrant = choice;
                            _voiceOwner = recorded.Name;
                        }
                    }
                }
                // This says whether an owner's line was found. RefreshVoiceNote otherwise tells
                // that the owner has no recorded line.
                _voiceOwnerSpeaks = byEntrant != null;
            }
            // The wrestlers' own recorded lines come first; one of them may be this move's own.
            List<VoiceLineChoice> mineOwn = OwnLines(intro, out VoiceLineChoice? onMove);
            VoiceLines.Clear();
            foreach (VoiceLineChoice choice in mineOwn.Concat(entrants))
            {
                VoiceLines.Add(choice);
            }
            // This records which phase the list belongs to. PlayVoiceCue and ResumeVoiceLine play
            // nothing until it matches the scene.
            _voiceLinesFor = intro;
            _voiceLinesRead = true;
            // A wrestler profile's own line for this move wins, then the game owner's bank, then
            // the first entry.
            VoiceLine = onMove ?? byEntrant ?? VoiceLines.FirstOrDefault();
            RefreshVoiceNote(onMove != null || byEntrant != null);
        }
        catch (Exception ex)
        {
            // Any failure shows in the note instead of reaching the caller.
            VoiceNote = "The voice lines couldn't be read: " + ex.Message;
        }
    }
    /// <summary>
    /// Every wrestler's own recorded line of this phase, read from their folder. <paramref name="mine"/>
    /// is the line of the first wrestler whose moveset uses this move for the phase.
    /// </summary>
    private List<VoiceLineChoice> OwnLines(bool intro, out VoiceLineChoice? mine)
    {
        mine = null;
        var result = new List<VoiceLineChoice>();
        string key = intro ? "intro line" : "win line";
        // Movesets are compared against the move's own name, else the item's name.
        string moveName = Part.Move["name"]?.ToString() ?? Item.Name;
        int[] nothing = intro ? new[] { 84, 85 } : new[] { 95, 96 };
        foreach (WrestlerItem item in WrestlerLibrary.List(_main.Home))
        {
            try
            {
                JsonObject book = WrestlerLibrary.Load(item);
                string file = (book["profile"] as JsonObject)?["voice"] is JsonObject voice
                    && voice[key]?.ToString() is string f ? f : "";
                if (!file.Contains('/') && !file.Contains('\\') && !file.Contains('.'))
                {
                    continue; // No own line of this phase.
                }
                string path = Path.Combine(item.Folder, file.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path))
                {
                    continue; // The file is gone.
                }
                var choice = new VoiceLineChoice("", item.Name + " (" + (intro ? "intro" : "win") + " line)", path, false);
                result.Add(choice);
                // Only the first wrestler whose moveset names this move becomes the picked line;
                // the others stay plain choices.
                if (mine == null && book["moveset"] is JsonObject ms
                    && nothing.Any(entry => ms["v" + entry]?.ToString() == moveName))
                {
                    mine = choice;
                }
            }
            catch
            {
                // A wrestler whose file does not read is left out.
            }
        }
        return result;
    }
    /// <summary>A recorded line decoded once, so playing it again does not read it again.</summary>
    private Alrovio.Core.Sound.SoundSample? OwnLineSample(string file)
    {
        // A file is decoded at most once while it reads well. A failed read is not cached, so it
        // is tried again on the next play.
        if (_ownLineSamples.TryGetValue(file, out Alrovio.Core.Sound.SoundSample? cached))
        {
            return cached;
        }
        try
        {
            short[] pcm = Alrovio.App.Services.RecordingReader.ReadMono48k(file)
                .Select(v => (short)Math.Clamp(Math.Round(v * 32767f), short.MinValue, short.MaxValue)).ToArray();
            _ownLineSamples[file] = new Alrovio.Core.Sound.SoundSample(pcm, 48000);
            return _ownLineSamples[file];
        }
        catch
        {
            return null;
        }
    }
    /// <summary>The note under the voice picker (names who speaks and whether the line is played).</summary>
    private void RefreshVoiceNote(bool fromOwner)
    {
        string cue = Part.Type == "intro" ? "Voice: intro line" : "Voice: win line";
        // The cue counts only when some role's sounds list has an event named exactly like it.
        bool hasCue = Part.Roles.Any(r => r.Settings["sounds"] is JsonArray events
            && events.OfType<JsonObject>().Any(e => e["sound"]?.ToString() == cue));
        string owner = _voiceOwner != null
            ? (!_voiceOwnerSpeaks
                ? $"In the game this is {_voiceOwner}'s {Part.Type}, and {_voiceOwner} has no recorded {(Part.Type == "intro" ? "intro" : "win")} line, so the game plays none there. "
                : $"In the game this is {_voiceOwner}'s {Part.Type}. ")
            : "";
        if (VoiceLine?.File != null)
        {
            owner = ""; // An own recorded line is picked, so the game's owner is not named.
        }
        VoiceNote = owner + (!hasCue
            ? "This animation has no \"" + cue + "\" sound, so the game plays no line during it: add one on the Sounds tab for the wrestler to speak."
            : (fromOwner ? (VoiceLine?.File != null ? "The line of the wrestler profile that uses this animation is picked. " : "That wrestler's line is picked. ") : "")
                + "In the game the line is always the one of whoever does the animation; this choice is only what the preview plays.");
    }
    /// <summary>
    /// Plays the chosen voice line when the scene reaches its intro or win voice cue, and returns
    /// whether the cue was one this handles.
    /// </summary>
    private bool PlayVoiceCue(int id)
    {
        // 65555 is taken as the intro cue and 65556 as the win cue. A cue of the other phase than
        // the list was built for plays nothing.
        bool entrance = id == 65555;
        if ((!entrance && id != 65556)
            || _sounds == null || VoiceLine is not { } voice || _voiceLinesFor != entrance)
        {
            return false;
        }
        Alrovio.Core.Sound.SoundSample? sample = voice.File != null ? OwnLineSample(voice.File) : _sounds.LineSample(voice.Bank);
        if (sample != null)
        {
            // One line at a time: an entrance cue at a new frame replaces the playing one.
            _main.Player.Stop(VoiceTag);
            _main.Player.Play(sample, Pitched(4096), 32767, 0, VoiceTag, 0);
        }
        // The cue counts as handled even when no sample could be read, so it is not passed on.
        return true;
    }
    /// <summary>
    /// Starts the voice line part way through when playback runs past the scene's voice cue, so it
    /// is heard from where the displayed frame stands.
    /// </summary>
    private void ResumeVoiceLine()
    {
        if (!SoundOn || _sounds == null || !IsVoiceScene || VoiceLine is not { } voice
            || _voiceLinesFor != (Part.Type == "intro"))
        {
            return;
        }
        string cue = Part.Type == "intro" ? "Voice: intro line" : "Voice: win line";
        foreach (RoleAnimation role in Animation.Roles)
        {
            if (role.Index >= Part.Roles.Count
                || Part.Roles[role.Index].Settings["sounds"] is not JsonArray events)
            {
                continue;
            }
            double frame = Timing.FrameAt(Picture, role.Speed, role.Loop && Loop, role.LastFrame, AsInGame);
            foreach (JsonObject e in events.OfType<JsonObject>())
            {
                if (e["sound"]?.ToString() == cue && PyJson.TryInt(e["frame"], out long temp) && temp <= frame)
                {
                    // Clip frames run at 60 a second at speed 100, so the offset scales by 100
                    // over the speed: 60 frames past the cue is 1 second at speed 100 and 2
                    // seconds at speed 50.
                    double seconds = (frame - temp) * 100.0 / role.Speed / 60;
                    Alrovio.Core.Sound.SoundSample? sample = voice.File != null ? OwnLineSample(voice.File) : _sounds.LineSample(voice.Bank);
                    // The line restarts only if the cue's offset still falls inside it; a
                    // 96000-sample line at 48000 a second covers 2 seconds, and a frame further on
                    // leaves it silent.
                    if (sample != null && seconds < (double)sample.Pcm.Length / sample.Rate)
                    {
                        _main.Player.Stop(VoiceTag);
                        _main.Player.Play(sample, Pitched(4096), 32767, 0, VoiceTag, seconds);
                    }
                    return; // An animation speaks at most one line.
                }
            }
        }
    }
    /// <summary>Stops the voice line.</summary>
    private void StopVoiceLine() => _main.Player.Stop(VoiceTag);
}
