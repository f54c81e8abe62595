/*
 * Reads an animation from little-endian bytes into a Clip: a header with the last frame and a
 * count of pose records, those records, then each keyed template bone's rotation and position key
 * lists, in template order. ReadKeys reads one key list for both track kinds and moves the
 * caller's offset along. KeyFrames gathers every frame named by any bone track.
 */
namespace Alrovio.Core.Pose;

public readonly record struct Key(int Frame, short X, short Y, short Z);

public sealed class Clip
{
    public required int LastFrame { get; init; }
    /// <summary>One per keyframe: the frame, and the game's own record of the body there.</summary>
    public required IReadOnlyList<(int Frame, uint Word)> PoseWords { get; init; }
    /// <summary>Per template bone, the keys of rotation and position, where it has any.</summary>
    public required Key[][] Rotations { get; init; }
    public required Key[][] Positions { get; init; }

    /// <summary>Read an animation, using the skeleton it was made against.</summary>
    public static Clip Read(ReadOnlySpan<byte> e, Skeleton skeleton)
    {
        // Three bytes is the smallest header: a two-byte last frame and a one-byte count of pose
        // records.
        if (e.Length < 3) throw new Alrovio.Core.MoveFormat.FormatError("The animation is too short to be one.");
        var last = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(e);
        var frames = e[2];
        var at = 3;
        var poses = new List<(int, uint)>();
        for (var i = 0; i < frames; i++)
        {
            poses.Add((System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(e[at..]),
                       System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(e[(at + 2)..])));
            // Each pose record is six bytes, a two-byte frame then a four-byte word, so with 2
            // records the bone keys start at 3 + 12 = 15.
            at += 6;
        }
        var template = skeleton.Template;
        var rotations = new Key[template.Length][];
        var positions = new Key[template.Length][];
        for (var i = 0; i < template.Length; i++)
        {
            // Flag 0x04 is tested first and skips the bone, leaving both its tracks null;
            // otherwise rotation keys come before position keys in the bytes.
            if ((template[i].Flags & 0x04) != 0) continue;   // Not keyed at all, by this guide.
            if ((template[i].Flags & 0x01) != 0) rotations[i] = ReadKeys(e, ref at);
            if ((template[i].Flags & 0x02) != 0) positions[i] = ReadKeys(e, ref at);
        }
        return new Clip { LastFrame = last, PoseWords = poses, Rotations = rotations, Positions = positions };
    }

    /// <summary>The frames on which anything of it is given, in order.</summary>
    public IReadOnlyList<int> KeyFrames()
    {
        // The sorted set drops frames shared by several tracks and keeps them ascending; null
        // tracks of skipped bones are passed over.
        var set = new SortedSet<int>();
        foreach (var track in Rotations.Concat(Positions))
            if (track is not null)
                foreach (var key in track) set.Add(key.Frame);
        return set.ToList();
    }

    internal static Key[] ReadKeys(ReadOnlySpan<byte> s, ref int at)
    {
        if (at >= s.Length)
            throw new Alrovio.Core.MoveFormat.FormatError("The animation ends in the middle of its keys.");
        // The count is one byte, so a track holds at most 255 eight-byte keys; a count of 2 at
        // offset 15 leaves the offset at 32.
        var count = s[at++];
        var keys = new Key[count];
        for (var i = 0; i < count; i++, at += 8)
        {
            if (at + 8 > s.Length)
                throw new Alrovio.Core.MoveFormat.FormatError("The animation ends in the middle of its keys.");
            keys[i] = new Key(
                System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(s[at..]),
                System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(s[(at + 2)..]),
                System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(s[(at + 4)..]),
                System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(s[(at + 6)..]));
        }
        return keys;
    }
}
