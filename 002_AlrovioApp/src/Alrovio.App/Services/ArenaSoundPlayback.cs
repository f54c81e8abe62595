/*
 * Plays recordings through the shared SoundPlayer in two modes: a queue played one item after
 * another, or a crowd bed of weighted loops with random shouts over it. Every Stop raises _run,
 * and each await compares the run it captured, so work still in flight after a stop or restart
 * does nothing. All sounds start under the current _tag, so one _player.Stop silences them
 * together. One DispatcherTimer paces both the next queued item and the next shout. Decode
 * results, failures included as null, are cached for the 24 most recent recordings.
 */
using Alrovio.Core.Sound;
using Avalonia.Threading;

namespace Alrovio.App.Services;

/// Plays the original recordings. The files are decoded from a detached worker, only to this app's
/// private sound player, for at most twenty-four short recordings. Nothing is written into the
/// producer's game installation.
public sealed class ArenaSoundPlayback
{
    private readonly Func<Task<ArenaSoundFiles>> _files;
    private readonly SoundPlayer _player;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Holds results, nulls included, so a recording that failed is not decoded again while it
    /// stays cached; kept in step with _recent under this lock.
    /// </summary>
    private readonly Dictionary<ArenaRecording, DecodedSound> _decoded = [];
    /// <summary>
    /// Keys in the order they were cached, so the oldest is evicted first.
    /// </summary>
    private readonly LinkedList<ArenaRecording> _recent = [];
    private readonly Random _random = new();
    private readonly HashSet<ArenaRecording> _sounding = [];
    private int _run;
    private object _tag = new();
    private Queue<ArenaRecording> _queue = new();
    private IReadOnlyList<ArenaRecording> _shouts = [];
    public string Problem { get; private set; } = "";
    private int _level;
    private int _direction;

    public ArenaSoundPlayback(Func<Task<ArenaSoundFiles>> files, SoundPlayer player)
    {
        _files = files;
        _player = player;
        _timer = new DispatcherTimer(DispatcherPriority.Background);
        _timer.Tick += (_, _) => Next();
    }

    public object? Owner { get; private set; }
    public IReadOnlyCollection<ArenaRecording> Sounding => _sounding;
    public event Action? Changed;

    public void Stop()
    {
        // Raising the run first makes every pending await see a mismatch and return.
        _run++;
        _timer.Stop();
        _queue.Clear();
        _shouts = [];
        _player.Stop(_tag);
        // A fresh tag keeps sounds started later apart from the ones just stopped.
        _tag = new object();
        _sounding.Clear();
        Owner = null;
        Changed?.Invoke();
    }

    public async Task PlayAsync(IEnumerable<ArenaRecording> list, object owner)
    {
        Stop();
        var run = _run;
        Owner = owner;
        _queue = new Queue<ArenaRecording>(list);
        Changed?.Invoke();
        await NextAsync(run);
    }

    private void Next() => _ = NextAsync(_run);

    private async Task NextAsync(int run)
    {
        _timer.Stop();
        if (run != _run) return;
        // Shouts only follow an empty queue; in bed mode the queue is always empty because Stop
        // cleared it.
        if (_shouts.Count > 0 && Owner is not null && _queue.Count == 0)
        {
            await ShoutAsync(run);
            return;
        }
        if (_queue.Count == 0)
        {
            Stop();
            return;
        }

        var next = _queue.Dequeue();
        var sound = await DecodeAsync(next);
        if (run != _run) return;
        // The previous item is silenced only after the next one is decoded, which keeps the gap
        // short.
        _player.Stop(_tag);
        _sounding.Clear();
        if (sound is not null)
        {
            Start(sound, 32_767, _tag, 0);
            _sounding.Add(next);
        }
        Changed?.Invoke();
        // Waits the sound's length plus a quarter second, e.g. 2.5 s gives 2.75 s; an unreadable
        // item is skipped after 0.25 s.
        _timer.Interval = TimeSpan.FromSeconds((sound?.Seconds ?? 0) + .25);
        _timer.Start();
    }

    public async Task PlayBedAsync(BedRecordings bed, CrowdMoment moment, object owner)
    {
        Stop();
        var run = _run;
        Owner = owner;
        _level = CrowdMoments.Level(moment);
        var fill = Math.Min(1000, _level + 70);
        // Crossfades between 419 and 610; for fill 514, calm is (610-514)/191 ≈ 0.50 and excited ≈
        // 0.50.
        var calmWeight = fill < 419 ? 1 : fill >= 610 ? 0 : (610 - fill) / 191.0;
        var excitedWeight = fill < 419 ? 0 : fill >= 610 ? 1 : (fill - 419) / 191.0;
        var blended = calmWeight > 0 && excitedWeight > 0 && bed.Calm is not null && bed.Excited is not null;
        // Shouts are turned off while both loops play together.
        _shouts = blended ? [] : _level < 105 ? bed.CalmShouts : bed.TenseShouts;
        Changed?.Invoke();
        foreach (var (loop, weight) in new (ArenaRecording? Loop, double Weight)[] { (bed.Calm, calmWeight), (bed.Excited, excitedWeight) })
        {
            if (loop is null || weight <= 0) continue;
            var sound = await DecodeAsync(loop);
            if (run != _run) return;
            if (sound is not null)
            {
                Start(sound, (int)(18000 * weight), _tag, 0);
                _sounding.Add(loop);
            }
        }
        // Each sample loop is repeated to last at least 90 seconds.
        foreach (var (loop, volume) in bed.SampleLoops(moment))
        {
            var sound = await DecodeAsync(loop);
            if (run != _run) return;
            if (sound is not null)
            {
                Start(Repeated(sound, 90), volume, _tag, 0);
                _sounding.Add(loop);
            }
        }
        Changed?.Invoke();
        if (_shouts.Count > 0)
        {
            // The first shout comes after 4.04 s, and later ones every 8.09 s.
            _timer.Interval = TimeSpan.FromSeconds(4.04);
            _timer.Start();
        }
    }

    /// Repeats a short recording end to end until it lasts at least the given number of seconds;
    /// a recording that is empty or already long enough comes back as it is.
    private static DecodedSound Repeated(DecodedSound sound, int seconds)
    {
        // The first channel's length counts frames for all channels.
        var frames = sound.Channels[0].Length;
        if (frames == 0 || frames >= sound.Rate * seconds) return sound;
        // At 22050 Hz over 90 s, 100000 frames need ceil(1984500/100000) = 20 copies.
        var times = (int)Math.Ceiling(sound.Rate * (double)seconds / frames);
        return new DecodedSound([.. sound.Channels.Select(channel =>
        {
            var samples = new short[channel.Length * times];
            for (var time = 0; time < times; time++) channel.CopyTo(samples, time * channel.Length);
            return samples;
        })], sound.Rate);
    }

    private async Task ShoutAsync(int run)
    {
        var pick = _shouts[_random.Next(_shouts.Count)];
        var sound = await DecodeAsync(pick);
        if (run != _run) return;
        // Shouts are never stopped individually, so earlier ones are dropped from Sounding; ToList
        // avoids changing the set while reading it.
        foreach (var stale in _sounding.Where(s => _shouts.Contains(s)).ToList()) _sounding.Remove(stale);
        if (sound is not null)
        {
            var pans = new[] { -22_000, 22_000, -11_000, 11_000 };
            // Level 500 gives 6000 + 6000 = 12000; pans cycle left, right, half left, half right.
            Start(sound, (int)(6000 + 12_000 * _level / 1000.0), _tag, pans[_direction++ % 4]);
            _sounding.Add(pick);
        }
        Changed?.Invoke();
        _timer.Interval = TimeSpan.FromSeconds(8.09);
        _timer.Start();
    }

    private void Start(DecodedSound sound, int volume, object tag, int pan)
    {
        if (sound.Channels.Length == 1)
        {
            _player.Play(new SoundSample(sound.Channels[0], sound.Rate), 4096, volume, pan, tag);
            return;
        }
        // Stereo ignores pan: each channel is placed hard to one side at about 0.7071 of the
        // volume.
        _player.Play(new SoundSample(sound.Channels[0], sound.Rate), 4096, (int)(volume * .7071), -32_768, tag);
        _player.Play(new SoundSample(sound.Channels[1], sound.Rate), 4096, (int)(volume * .7071), 32_767, tag);
    }

    public async Task<DecodedSound?> DecodeAsync(ArenaRecording r)
    {
        lock (_decoded)
        {
            // A cached null returns at once without retrying.
            if (_decoded.TryGetValue(r, out var cached)) return cached;
        }
        DecodedSound? sound = null;
        try
        {
            var files = await _files();
            sound = await Task.Run(() => r.IsFlex ? files.FlexTake(r.Selector, r.Take) : files.Recording(r.Bank, r.Ref));
            // Only the latest decode's outcome is kept here.
            Problem = sound is null ? "That recording can't be read from the original files." : "";
        }
        catch (Exception e)
        {
            Problem = "Original sounds can't be read: " + e.Message;
        }
        lock (_decoded)
        {
            _decoded[r] = sound;
            _recent.AddLast(r);
            // More than 24 entries evicts the oldest.
            if (_recent.Count > 24) { _decoded.Remove(_recent.First!.Value); _recent.RemoveFirst(); }
        }
        return sound;
    }
}
