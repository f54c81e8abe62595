namespace VendettaSettings.ViewModels;

/// <summary>
/// How long setup has been running, and how long the build is likely to go.
/// Testers watching this window don't know whether a build takes five minutes
/// or forty, and "1253 of 4344" alone is a number they have to do arithmetic
/// on. The estimate is honest rather than reassuring: it's built from what
/// this particular build has done so far, and it says "so far" when that's
/// all it has.
/// </summary>
public static class SetupTime
{
    /// <summary>
    /// What to show as the time line beneath the build's progress bar.
    ///
    /// Before the build has clearly begun, or when it's already finished, the
    /// number is just how long setup has taken. Once the build is moving, it's
    /// the better question: how much longer is left.
    /// </summary>
    public static string Line(System.TimeSpan elapsed, bool building,
                              double buildProgress, System.TimeSpan buildElapsed)
    {
        // Only once there's something to extrapolate from. A few seconds in,
        // the rate is noise and the estimate swings by minutes.
        if (building && buildProgress >= 0.25 && buildElapsed.TotalSeconds >= 30)
        {
            // Progress of 25% at 90 seconds is 270 seconds left: the remainder
            // at the rate done so far. Rounded to whole minutes, never below
            // one, because a precise-looking guess is worse than a vague one.
            double remaining = buildElapsed.TotalSeconds * (1 - buildProgress) / buildProgress;
            // Progress is at least 0.25 here, so the division above is never by zero. Math.Round
            // rounds halves to even: 270 seconds is 4.5 and shows 4. At 100% the remainder is 0,
            // and the floor still shows one minute.
            int minutes = System.Math.Max(1, (int)System.Math.Round(remaining / 60.0));
            return $"About {minutes} minute{(minutes == 1 ? "" : "s")} left";
        }

        // The cast truncates, so 1 min 59 s shows "1 min so far".
        int wholeMinutes = (int)elapsed.TotalMinutes;
        return wholeMinutes >= 1 ? $"{wholeMinutes} min so far" : "Under a minute so far";
    }
}
