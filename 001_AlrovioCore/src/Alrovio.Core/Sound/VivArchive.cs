/*
 * Indexes a BIGF container once at construction and reads single files from it by name on demand.
 * The constructor checks the magic, loads the directory from the start of the file using the
 * header's first-file offset as its length, and records each entry's offset and size under a
 * case-insensitive name. Read reopens the file on every call, so no handle is held between reads.
 */
using System.Buffers.Binary;
using System.Text;

namespace Alrovio.Core.Sound;

/// <summary>
/// BIGF archive (the game's .big containers), reading files by name. Writing is not supported.
/// Header is big-endian: "BIGF", archive size, file count, first-file offset.
/// </summary>
public sealed class VivArchive
{
    private readonly string _path;
    private readonly Dictionary<string, (long Offset, int Size)> _entries =
        new(StringComparer.OrdinalIgnoreCase);

    public VivArchive(string path)
    {
        _path = path;
        using var fs = File.OpenRead(path);
        var header = new byte[16];
        fs.ReadExactly(header);
        if (header[0] != 'B' || header[1] != 'I' || header[2] != 'G' || header[3] != 'F')
            throw new InvalidDataException($"{Path.GetFileName(path)} is not a BIGF archive.");

        int count = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(8));
        // The directory buffer starts at byte 0 and so includes the 16-byte header, which is why
        // entry parsing begins at 16.
        var dir = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(12))];
        fs.Seek(0, SeekOrigin.Begin);
        fs.ReadExactly(dir);

        int p = 16;
        // Each entry is an offset, a size and a NUL-terminated Latin-1 name; a repeated name keeps
        // the last entry.
        for (int i = 0; i < count; i++)
        {
            uint offset = BinaryPrimitives.ReadUInt32BigEndian(dir.AsSpan(p));
            int size = BinaryPrimitives.ReadInt32BigEndian(dir.AsSpan(p + 4));
            p += 8;
            int end = Array.IndexOf(dir, (byte)0, p);
            string name = Encoding.Latin1.GetString(dir, p, end - p);
            _entries[name] = ((long)offset, size);
            p = end + 1;
        }
    }

    public bool Has(string name) => _entries.ContainsKey(name);
    public IEnumerable<string> Names => _entries.Keys;

    /// <summary>
    /// Unknown names throw KeyNotFoundException, and ReadExactly throws if the file ends before
    /// Size bytes.
    /// </summary>
    public byte[] Read(string name)
    {
        if (!_entries.TryGetValue(name, out var e)) throw new KeyNotFoundException(name);
        using var fs = File.OpenRead(_path);
        fs.Seek(e.Offset, SeekOrigin.Begin);
        var data = new byte[e.Size];
        fs.ReadExactly(data);
        return data;
    }
}
