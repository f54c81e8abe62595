namespace Alrovio.App.Services;

/// <summary>A stage model in the original format — an .arena file the Blender plugin exports.</summary>
/// <remarks>
/// A DJARENA1 file: a 64-byte header, then the scene, and at offsets 48/52 the section
/// that holds the crowd.
/// </remarks>
public sealed record ArenaModelFacts(int Venue, long Bytes, int Parts, int LightSets, int People)
{
    /// <summary>Reads one, or why it can't be.</summary>
    public static ArenaModelFacts Read(string path, out string problem)
    {
        problem = "";
        try
        {
            var data = File.ReadAllBytes(path);
            // Reads outside the file give 0 instead of throwing, so a bad offset only ends that
            // lookup. BitConverter uses the machine's byte order.
            uint Word(long at) => at < 0 || at + 4 > data.Length
                ? 0 : BitConverter.ToUInt32(data, (int)at);
            if (data.Length < 64 || System.Text.Encoding.ASCII.GetString(data, 0, 8) != "DJARENA1")
            {
                problem = "It isn't an arena in the original format (a .arena file made by the Blender plugin).";
                return null;
            }
            var venue = BitConverter.ToInt32(data, 12);
            if (venue < 0 || venue >= GameArenas.Names.Length)
            {
                problem = "It wasn't made from one of the original 12 arenas.";
                return null;
            }
            long scene = Word(16), length = Word(20);
            // The part entries start at scene + 20, so a scene under 20 bytes can't hold its own
            // header.
            if (scene < 64 || scene + length > data.Length || length < 20)
            {
                problem = "It is damaged: its scene runs past the file.";
                return null;
            }
            // Capped by how many 8-byte entries fit after the 20-byte header, so a bad count can't
            // walk past the scene.
            int parts = (int)Math.Min(Word(scene), (length - 20) / 8);
            int lightSets = 0;
            for (int i = 0; i < parts; i++)
            {
                long child = scene + 20 + 8 * i;
                if (Word(child) != 0xFFFFFFFE) continue;
                // The offset is relative to child + 4, where the offset word itself sits.
                var at = child + 4 + (int)Word(child + 4);
                if (at + 12 > scene + length || Word(at) != 0x2054494C) continue;
                // Slot count divided by four, rounding down. Where several children hold lights,
                // the last one counts.
                lightSets = (int)(Word(at + 8) / 4);
            }
            long crowdAt = Word(48), crowdLength = Word(52);
            // No people when the crowd section is under 16 bytes or runs past the file.
            int people = crowdLength < 16 || crowdAt + crowdLength > data.Length
                ? 0 : (int)Word(crowdAt + 8);
            return new(venue, data.Length, parts, lightSets, people);
        }
        catch (Exception ex) { problem = "It can't be read: " + ex.Message; return null; }
    }

    /// <summary>Names the arena it was made from, and everything else it holds.</summary>
    public string Line
    {
        get
        {
            var parts = $"made from {GameArenas.Name(Venue)} · {Parts} parts · {LightSets} light set"
                + (LightSets == 1 ? "" : "s") + " · "
                + (People != 0 ? $"{People} {(People == 1 ? "person" : "people")} in the crowd" : "no crowd");
            return parts;
        }
    }

    /// <summary>
    /// Below 1 MiB the size is shown in whole KB, never under 1: 500 bytes gives "1 KB", and 3 MiB
    /// gives "3.0 MB".
    /// </summary>
    public string Size => Bytes < 1 << 20 ? $"{Math.Max(1L, Bytes / 1024)} KB" : $"{Bytes / 1048576.0:0.0} MB";
}
