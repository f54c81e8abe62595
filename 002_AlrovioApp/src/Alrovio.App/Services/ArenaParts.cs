using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>
/// Which parts of a stage this arena ships, each by its key.
/// </summary>
public sealed record ArenaParts(string FlyIn, string Sounds, string Picture, string Thumbnail, string NameStrip)
{
    public static readonly ArenaParts Empty = new(null, null, null, null, null);

    /// <summary>
    /// The model this arena uses; a game's own is keyed with the <c>game:</c> prefix.
    /// </summary>
    public string Model { get; init; }

    /// <summary>
    /// Six when set by a ring model; absent for the default four sides.
    /// </summary>
    public int? Ring { get; init; }

    /// <summary>Four unless the model is a ring.</summary>
    public int Sides => Ring == 6 ? 6 : 4;

    public JsonObject ToJson()
    {
        // Only non-empty values are written, and Ring only when 6, so FromJson reads back the same
        // record.
        var o = new JsonObject { ["format"] = 1 };
        void Put(string key, string value) { if (!string.IsNullOrEmpty(value)) o[key] = value; }
        Put("model", Model);
        if (Ring == 6) o["ring"] = 6; // absent = 4
        Put("fly-in", FlyIn);
        Put("sounds", Sounds);
        Put("picture", Picture);
        Put("thumbnail", Thumbnail);
        Put("name strip", NameStrip);
        return o;
    }

    /// <summary>The non-empty string at the key, or null.</summary>
    static string Key(JsonNode node, string key)
    {
        // A missing key, an empty string or a non-string value all give null, so Put and Key agree
        // on "absent".
        if (node?[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0) return s;
        return null;
    }

    /// <summary>
    /// A null node gives Empty with no model and four sides. Any ring value but 6 reads as the
    /// default.
    /// </summary>
    public static ArenaParts FromJson(JsonNode node) => new(Key(node, "fly-in"), Key(node, "sounds"),
        Key(node, "picture"), Key(node, "thumbnail"), Key(node, "name strip"))
    {
        Model = Key(node, "model"),
        Ring = node?["ring"] is JsonValue v && v.TryGetValue<int>(out var g) && g == 6 ? 6 : null,
    };

    /// <summary>The key standing in the slot of this kind.</summary>
    public string Stage(PictureKind kind) => kind switch
    {
        PictureKind.StagePicture => Picture,
        PictureKind.StageThumbnail => Thumbnail,
        _ => NameStrip,
    };

    /// <summary>This arena with the slot of this kind standing at the key.</summary>
    public ArenaParts WithStage(PictureKind kind, string key) => kind switch
    {
        PictureKind.StagePicture => this with { Picture = key },
        PictureKind.StageThumbnail => this with { Thumbnail = key },
        _ => this with { NameStrip = key },
    };

    /// <summary>Whether it stands at the key, in any of the slots.</summary>
    public bool Uses(string key) => Picture == key || Thumbnail == key || NameStrip == key;

    /// <summary>This arena with a key standing in its place.</summary>
    public ArenaParts Moved(string oldKey, string newKey) => this with
    {
        Picture = Picture == oldKey ? newKey : Picture,
        Thumbnail = Thumbnail == oldKey ? newKey : Thumbnail,
        NameStrip = NameStrip == oldKey ? newKey : NameStrip,
    };

    /// <summary>The key of a stage built in from a ROM.</summary>
    public static string GameKey(int venue) => "game:" + GameArenas.Name(venue);

    /// <summary>The venue a game key stands for, or <c>-1</c>.</summary>
    public static int GameVenue(string key) => key is not null && key.StartsWith("game:", StringComparison.Ordinal)
        ? GameArenas.Venue(key[5..])
        : -1;
}
