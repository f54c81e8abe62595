/*
 * Holds one saved theme folder's metadata and parsed JSON, both the per-screen files and the
 * shared settings, and derives summary values from them. The change counts come from
 * MenuThemeLibrary.CountChanges and are worked out only on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>One saved theme folder.</summary>
public sealed class MenuThemeItem
{
    /// <summary>
    /// Caches ChangesByScreen: it is filled by ??= on first read, and later reads reuse the same
    /// dictionary.
    /// </summary>
    private IReadOnlyDictionary<string, int>? _changes;

    public required string Folder { get; init; }
    public string FolderName => Path.GetFileName(Folder);
    public required string Name { get; init; }
    public required string Source { get; init; }
    public required DateTime Saved { get; init; }
    public string Layout { get; init; } = "game";
    public string From { get; init; }
    public string FromId { get; init; }
    public string Author { get; init; }
    public bool WideBackdrop
    {
        get
        {
            var shape = MenuThemeLibrary.Entry(Shared, "backdrop.background")?["shape"] as JsonValue;
            // True only when the shared "backdrop.background" entry has a string "shape" equal to
            // "16:9". A missing entry, a non-string value or any other shape gives false.
            return shape != null && shape.TryGetValue<string>(out var s) && s == "16:9";
        }
    }
    public  string StartedFrom { get; init; } = "";
    public string        Problem     { get; init; } = "";
    /// <summary>How many settings differ, per screen.</summary>
    public IReadOnlyDictionary<string, int> ChangesByScreen => _changes ??= MenuThemeLibrary.CountChanges(this);
    /// <summary>
    /// Counts screens with at least one change, leaving out keys that MenuCatalogue treats as fonts
    /// or colours, since FontsAndColoursChanged reports those.
    /// </summary>
    public int ScreensChanged => ChangesByScreen.Count(c => c.Value > 0 && !MenuCatalogue.IsFontsOrColours(c.Key));
    /// <summary>
    /// A missing key counts as 0, so fonts 2 with no colours entry gives 2 &gt; 0, which is true.
    /// </summary>
    public bool FontsAndColoursChanged => ChangesByScreen.GetValueOrDefault("fonts") + ChangesByScreen.GetValueOrDefault("colours") > 0;
    public string MenusFolder          => Path.Combine(Folder, "menus");

    /// <summary>One file per screen.</summary>
    public required IReadOnlyDictionary<string, JsonObject> ScreenFiles { get; init; }

    public required JsonObject Shared { get; init; }
}
