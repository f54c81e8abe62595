using System.Text.RegularExpressions;

namespace VendettaSettings.ViewModels;

/// <summary>
/// Makes the setup log readable. The pipeline writes proper sentences, but a
/// lot of what it says is plumbing a person shouldn't have to read: ninja's
/// [403/14651], MSBuild minutiae, directory names. What the setup window
/// shows is one friendly line for each meaningful event, and nothing for
/// the rest.
/// </summary>
public static class SetupOutput
{
    /// <summary>
    /// Both counts are captured from the start of the line, e.g. "[403/14651]" gives 403 and 14651.
    /// </summary>
    private static readonly Regex Ninja = new(@"^\[(\d+)/(\d+)\]");
    private static readonly Regex Sectors = new(@"^(\d+)/(\d+) sectors$");

    /// <summary>
    /// The single friendly line for a raw log line, or null when the line is
    /// plumbing that should only appear in the full log.
    /// </summary>
    public static string? Friendly(string line)
    {
        // Surrounding whitespace would defeat the StartsWith checks, the exact comparisons and the
        // anchored patterns below.
        line = line.Trim();

        // A retried build: say it plainly instead of printing the log marker,
        // so the window shows "trying again" rather than going quiet.
        if (line.StartsWith("[retry] "))
            return "The build stopped. Trying again, more slowly";

        // cmake configuring is routine; Ninja is the number that matters.
        if (line.StartsWith("-- "))
            return "Getting the build ready";

        var b = Ninja.Match(line);
        // A done count of "0" is not shown as "part 0". Such a line falls through to the later
        // checks and usually ends as null.
        if (b.Success && b.Groups[1].Value != "0")
            return $"Building: part {b.Groups[1].Value} of {b.Groups[2].Value}";

        if (line.StartsWith("Checking which files changed:"))
            return line + " files";

        if (line == "Turning the game's code into C++" ||
            line.StartsWith("Microsoft's C++ build tools are missing"))
            return line;

        // Redistributable lines arrive as e.g. "2012: downloading Microsoft's
        // installer" and "2012: install complete".
        int install = line.IndexOf(": downloading Microsoft's installer", System.StringComparison.Ordinal);
        // A match at index 0 would leave no prefix to name, so it is skipped. "2012: downloading
        // Microsoft's installer" has install = 4 and becomes "2012. Microsoft's installer runs
        // (...)".
        if (install > 0)
        {
            char first = char.ToUpperInvariant(line[0]);
            return first + line.Substring(1, install - 1) +
                   ". Microsoft's installer runs (a Windows prompt asks to allow it)";
        }

        if (line == "the disc is already prepared")
            return "Your disc was already read";

        var sectors = Sectors.Match(line);
        // A total of zero would divide by zero, so it is rejected. "1200/4800 sectors" shows 25%.
        // Integer division truncates, so 4799 of 4800 shows 99%, not 100%.
        if (sectors.Success && long.TryParse(sectors.Groups[2].Value, out var total) && total > 0)
        {
            long percent = 100 * long.Parse(sectors.Groups[1].Value) / total;
            return $"Reading your disc: {percent}%";
        }

        return null;
    }

    /// <summary>
    /// The failure message, with the tail of the build's own output beneath
    /// the summary line. The summary stays first; the captured lines are the
    /// actual cause, which is why they're here.
    /// </summary>
    public static string WithDetails(string error, System.Collections.Generic.IReadOnlyList<string> details) =>
        details.Count == 0
            ? error
            : error + "\n\nWhat the build said:\n" + string.Join("\n", details);
}
