namespace Alrovio.App.Services;

/// <summary>An N64 ROM the user has linked to give AKI a stage.</summary>
public sealed record AkiRom(string File, string Title, string Code, bool Supported)
{
    /// <summary>The file name.</summary>
    public string FileName => Path.GetFileName(File);
}

/// <summary>Reads the N64 ROMs a user has linked under <c>roms/</c>.</summary>
public static class AkiRoms
{
    /// <summary>No Mercy's game code.</summary>
    public const string NoMercyCode = "NW4E";

    /// <summary>Three words of No Mercy's code that must read as expected for it to be supported.</summary>
    private static readonly (int At, string Hex)[] NoMercyPins =
    [
        (0x14260, "00804021"),
        (0x142A4, "00072283"),
        (0x142A8, "00074d03"),
    ];

    /// <summary>The linked ROMs, by name.</summary>
    public static List<AkiRom> List(ToolHome home)
    {
        var found = new List<AkiRom>();
        if (!Directory.Exists(home.Linked)) return found;
        foreach (var path in Directory.GetFiles(home.Linked, "*.z64").Order())
        {
            try
            {
                using var stream = File.OpenRead(path);
                // Reading only the first 0x14300 bytes is enough for the header and for every No
                // Mercy pin (the last ends at 0x142A8 + 4 = 0x142AC), and shorter files are read
                // whole.
                var head = new byte[Math.Min(0x14300L, stream.Length)];
                stream.ReadExactly(head);
                // Read leaves File empty, so the path is filled in here. A file that can't be read
                // or isn't a .z64 is left out of the list.
                if (Read(head) is { } rom) found.Add(rom with { File = path });
            }
            catch { }
        }
        return found;
    }

    /// <summary>Links a ROM: it is saved as .z64 under its title and code, swapped first when in another byte order.</summary>
    public static AkiRom Add(ToolHome home, string path, out string message)
    {
        // Null when the file is under 0x40 bytes or starts with none of the three byte orders.
        // Read then checks the swapped header again.
        var data = ToZ64(File.ReadAllBytes(path));
        if (data is null || Read(data) is not { } rom)
        {
            message = "This file isn't an N64 ROM.";
            return null;
        }
        Directory.CreateDirectory(home.Linked);
        // Characters not allowed in a file name are dropped. A second ROM with the same title and
        // code overwrites the first file.
        var name = new string(((rom.Title + " (" + rom.Code + ")") as IEnumerable<char>)
            .Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        var dest = Path.Combine(home.Linked, name.Trim() + ".z64");
        File.WriteAllBytes(dest, data);
        message = rom.Supported
            ? $"{rom.Title} is linked."
            : $"{rom.Title} is linked; porting from it isn't supported yet.";
        return rom with { File = dest };
    }

    /// <summary>Unlinks a ROM — deletes the file.</summary>
    public static void Remove(AkiRom rom) => File.Delete(rom.File);

    /// <summary>What the header of a candidate says it is, if an N64 game's.</summary>
    private static AkiRom Read(byte[] d)
    {
        // 0x40 bytes covers the title at 0x20 (20 bytes) and the code at 0x3B (4 bytes).
        if (d.Length < 0x40 || d[0] != 0x80 || d[1] != 0x37) return null;
        var title = System.Text.Encoding.ASCII.GetString(d, 0x20, 20).Trim('\0', ' ');
        var code = System.Text.Encoding.ASCII.GetString(d, 0x3B, 4).Trim('\0', ' ');
        // Each pin is bounds-checked first, so a short ROM reads as unsupported instead of
        // throwing. Eight hex digits compare four bytes.
        var supported = code == NoMercyCode &&
            NoMercyPins.All(p => p.At + p.Hex.Length / 2 <= d.Length &&
                Convert.ToHexString(d, p.At, p.Hex.Length / 2).Equals(p.Hex, StringComparison.OrdinalIgnoreCase));
        return new AkiRom("", title.Length == 0 ? "Unknown game" : title, code, supported);
    }

    /// <summary>Any of the three ROM byte orders, as .z64, or null when it isn't one.</summary>
    private static byte[] ToZ64(byte[] r)
    {
        if (r.Length < 0x40) return null;
        if (r[0] == 0x80 && r[1] == 0x37) return r;
        var z = new byte[r.Length];
        if (r[0] == 0x37 && r[1] == 0x80) // .v64, byte-swapped
            for (int i = 0; i + 1 < r.Length; i += 2) (z[i], z[i + 1]) = (r[i + 1], r[i]);
        else if (r[0] == 0x40 && r[1] == 0x12) // .n64, word-swapped
            for (int i = 0; i + 3 < r.Length; i += 4)
                (z[i], z[i + 1], z[i + 2], z[i + 3]) = (r[i + 3], r[i + 2], r[i + 1], r[i]);
        else return null;
        return z;
    }
}
