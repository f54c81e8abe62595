using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Alrovio.Core.MoveFormat;

namespace Alrovio.Core.Pose;

/// <summary>One key of an eye track: its frame and the game's angle, the
/// same word the rotation tracks carry, held as degrees.</summary>
public readonly record struct EyeKey(int Frame, double X, double Y, double Z = 0);

/// <summary>A <c>.erd</c> eye track: the last frame, a block of six-byte
/// records the reader skips, and one key track for each eyeball.</summary>
public static partial class EyeTrack
{
    /// <summary>Degrees per unit of a key's word: a radian over 4096.</summary>
    public const double Unit = 0.013988227420186114;

    /// <summary>The last frame and the two eyeballs' tracks, or null when the
    /// file is too short to hold them.</summary>
    public static (int Last, List<EyeKey> Left, List<EyeKey> Right)? Read(byte[] b)
    {
        if (b.Length < 3) return null;
        var last = BinaryPrimitives.ReadUInt16LittleEndian(b);
        // Skips the two-byte last frame, the count byte, and b[2] six-byte records. For example,
        // b[2] = 3 puts the left track at 21.
        var p    = 3 + 6 * b[2];
        // Both tracks advance the shared p, so right is read only after left succeeds.
        List<EyeKey>? left = Track(), right = left is null ? null : Track();
        return left is null || right is null ? null : (last, left, right);

        List<EyeKey>? Track()
        {
            if (p >= b.Length) return null;
            var n = b[p++];
            // Each key is eight bytes: a ushort frame, then three int16 words.
            if (p + 8 * n > b.Length) return null;
            List<EyeKey> r = new(n);
            for (var i = 0; i < n; i++, p += 8)
                r.Add(new EyeKey(BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p)),
                    BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(p + 2)) * Unit,
                    BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(p + 4)) * Unit,
                    BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(p + 6)) * Unit));
            return r;
        }
    }

    public static byte[] Write(int last, IReadOnlyList<EyeKey> left, IReadOnlyList<EyeKey> right)
    {
        left  = WithEnds(left,  last);
        right = WithEnds(right, last);
        // This check comes after WithEnds, so any keys it adds are counted.
        if (left.Count > 255 || right.Count > 255)
            throw new FormatError("An eye track holds at most 255 keys an eyeball.");
        // 5 is the two-byte last frame, a record count of 0 and the two track counts. Six-byte
        // records read from a file are not written back.
        var b = new byte[5 + 8 * (left.Count + right.Count)];
        BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)Math.Clamp(last, 0, 65535));
        var p = 3;
        foreach (IReadOnlyList<EyeKey> track in new[] { left, right })
        {
            b[p++] = (byte)track.Count;
            foreach (EyeKey k in track.OrderBy(k => k.Frame))
            {
                BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(p), (ushort)Math.Clamp(k.Frame, 0, 65535));
                BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(p + 2), S(k.X));
                BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(p + 4), S(k.Y));
                BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(p + 6), S(k.Z));
                p += 8;
            }
        }
        return b;

        // Turns degrees into words. For example, 90 degrees gives 6434.
        short S(double deg) => (short)Math.Clamp(Math.Round(deg / Unit), -32768, 32767);
    }
}
