using System.Diagnostics;

namespace Alrovio.App.Services;

/// <summary>
/// A shared clock for the lighting lines: played, stopped, jumped to a time. 120 counts a
/// second.
/// </summary>
public sealed class LightClock
{
    private readonly Stopwatch _run = new();
    private double _from;

    public event Action? Changed;

    /// <summary>Where the clock is, in counts from where it was last set.</summary>
    public double Counts => _from + _run.Elapsed.TotalSeconds * 120;
    public bool Running => _run.IsRunning;

    /// <summary>
    /// Changed fires only when the running state actually changes.
    /// </summary>
    public void Start() { if (_run.IsRunning) return; _run.Start(); Changed?.Invoke(); }
    public void Stop() { if (!_run.IsRunning) return; _run.Stop(); Changed?.Invoke(); }

    public void Seek(double counts)
    {
        // Times before zero are clamped to 0.
        _from = Math.Max(0, counts);
        var on = _run.IsRunning;
        // Zeroing the stopwatch makes _from alone the new position. It is restarted only if it was
        // running.
        _run.Reset();
        if (on) _run.Start();
        Changed?.Invoke();
    }

    /// <summary>
    /// Jumps to one of the line's own times, relative to the light's start; a time before
    /// the start of a looping light is wrapped forward by whole loops.
    /// </summary>
    public void SeekTo(ArenaLight light, double t)
    {
        var c = t - light.Start;
        // For example, with Start 10, Loop 40 and t −25: c is −35, one whole loop is added and c
        // becomes 5. A non-looping light stays negative, and Seek clamps it to 0.
        if (c < 0 && light.Loop > 0) c += light.Loop * Math.Ceiling(-c / light.Loop);
        Seek(c);
    }
}
