using System;
using System.IO;
using System.Linq;
using Alrovio.Core.MoveFormat;

namespace Alrovio.Core.Pose;

/// <summary>Writes an animation clip back to the move file format.</summary>
public static class ClipWriter
{
    /// <summary>The keys one bone track holds. An animation that would need
    /// more than this as it stands is refused by the writer.</summary>
    public const int MaxKeys = 255;

    /// <summary>The bone that does not animate.</summary>
    public const int Facing = 41;

    /// <summary>The animation's file body: the last frame, the pose words,
    /// then the rotation and position tracks of each bone the template keys.</summary>
    public static byte[] Write(Clip c, Skeleton sk)
    {
        using MemoryStream ms = new();
        using BinaryWriter w = new(ms);
        // The body holds, in order, the last frame, the pose words, then each template bone's
        // tracks. Replace measures the body by rewriting it, so the two must stay in step.
        w.Write((ushort)c.LastFrame);

        w.Write((byte)c.PoseWords.Count);
        foreach ((int frame, uint word) in c.PoseWords)
        {
            w.Write((ushort)frame);
            w.Write(word);
        }

        for (var i = 0; i < sk.Template.Length; i++)
        {
            TemplateBone b = sk.Template[i];
            // Bit 4 drops the bone before bits 1 and 2 are looked at. Bit 1 writes its rotation
            // track and bit 2 its position track, rotation first.
            if ((b.Flags & 4) != 0) continue;
            if ((b.Flags & 1) != 0) WriteTrack(c.Rotations[i], w);
            if ((b.Flags & 2) != 0) WriteTrack(c.Positions[i], w);
        }
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>The file with its body replaced and any bytes after the body
    /// carried over. <paramref name="old"/> must be the file the clip was read
    /// from: it says where the body ends.</summary>
    public static byte[] Replace(byte[] old, Clip edited, Skeleton sk)
    {
        var head = Write(edited, sk);    // the body as it stands
        // The body's length in the old file is found by reading it and writing it again. This
        // relies on that round trip giving the same size as the old body.
        var end  = Write(Clip.Read(old, sk), sk).Length;
        if (end >= old.Length)
            return head;                 // nothing follows the body
        // Clip.Read drops whatever's after the body, so copy it across.
        return [.. head, .. old.AsSpan(end)];
    }

    /// <summary>The clip with a key at frame <paramref name="t"/> on each keyed
    /// bone that has a track there: the bones in <paramref name="changed"/> take
    /// their new pose, the others keep their own key or get one sampled from
    /// what plays at that frame. An empty track that is changed is first given
    /// its rest pose at the clip's ends.</summary>
    public static Clip SetPose(Clip c, Skeleton sk, int t,
        System.Collections.Generic.IReadOnlyDictionary<int, BonePose> changed)
    {
        t = Math.Clamp(t, 0, c.LastFrame);
        BonePose?[]            would = PoseEngine.Sample(sk, c, t);
        // Distinct keeps a clip with LastFrame 0 from getting two rest keys at frame 0.
        System.Collections.Generic.IEnumerable<int> keyframes = System.Linq.Enumerable.Distinct(new[] { 0, c.LastFrame });
        // Only the outer arrays are cloned. A touched track gets a new array, so the input clip's
        // arrays are never changed.
        Key[][] rots                 = (Key[][])c.Rotations.Clone();
        Key[][] poss                 = (Key[][])c.Positions.Clone();

        for (var i = 0; i < sk.Template.Length && i < sk.Count; i++)
        {
            TemplateBone b = sk.Template[i];
            if (!b.Keyed || i == Facing) continue;   // not keyed, and the one that doesn't animate
            var has = changed.TryGetValue(i, out BonePose p);

            // A null rotation track is skipped. An empty one is only filled when this bone is
            // given a new rotation.
            if (b.HasRot && rots[i] is { } r && (r.Length > 0 || (has && p.Rotation is not null)))
            {
                var keys   = r.ToList();
                // Rest keys go at the clip's ends but not at t, since t gets its own key below.
                if (keys.Count == 0)
                    foreach (var f in keyframes.Where(f => f != t))
                        keys.Add(GameAngles.ToKey(f, b.RestRotation, null));

                var at = keys.FindIndex(k => k.Frame == t);
                // The existing key at t, or the key before t, is passed as the one to stay near,
                // so the new angles keep that key's phase.
                var toMake = has && p.Rotation is { } q
                    ? GameAngles.ToKey(t, q, at >= 0 ? keys[at] : Before(keys, t))
                    : at >= 0 ? keys[at]
                    : GameAngles.ToKey(t, would[i]!.Value.Rotation!.Value, Before(keys, t));

                Put(keys, at, toMake);
                rots[i] = keys.ToArray();
            }
            // Unlike the rotation, a changed bone always gets its position written, even when only
            // its rotation was given.
            if (b.HasPos && poss[i] is { } s && (s.Length > 0 || has))
            {
                var keys = s.ToList();
                if (keys.Count == 0)
                    foreach (var f in keyframes.Where(f => f != t))
                        keys.Add(PosKey(f, b.RestPosition));
                var at   = keys.FindIndex(k => k.Frame == t);
                var key  = has ? PosKey(t, p.Position)
                         : at >= 0 ? keys[at] : PosKey(t, would[i]!.Value.Position);
                Put(keys, at, key);
                poss[i] = keys.ToArray();
            }
        }
        return new Clip { LastFrame = c.LastFrame, PoseWords = c.PoseWords, Rotations = rots, Positions = poss };
    }

    /// <summary>One bone's rotation key at this frame changed, the rest of the
    /// clip is the same. Without a key at that frame the clip is returned as
    /// it is.</summary>
    public static Clip WithRotationKey(Clip c, int bone, Key key)
    {
        // There is no track to change, so the clip comes back as it is.
        Key[]? was = c.Rotations[bone];
        if (was is null) return c;
        var at = Array.FindIndex(was, k => k.Frame == key.Frame);
        if (at < 0) return c;
        Key[][] rotations                 = (Key[][])c.Rotations.Clone();
        var copies = was.ToArray();
        copies[at] = key;
        rotations[bone] = copies;
        return new Clip { LastFrame = c.LastFrame, PoseWords = c.PoseWords, Rotations = rotations, Positions = c.Positions };
    }

    /// <summary>The bone's rotation at frame <paramref name="t"/> the way the
    /// game plays it, as a key at <paramref name="t"/>: its own key, or one
    /// sampled from those around it so a pose typed over holds its shape.</summary>
    public static Key RotationAt(Clip c, Skeleton sk, int t, int bone)
    {
        Key[]? track = c.Rotations[bone];
        // With no keys the rest rotation is used. There is no near key, so the angles closest to
        // zero are taken.
        if (track is null || track.Length == 0)
            return GameAngles.ToKey(t, sk.Template[bone].RestRotation, null);
        var own = Array.FindIndex(track, k => k.Frame == t);
        if (own >= 0) return track[own];
        Quat? q = PoseEngine.Sample(sk, c, t)[bone]?.Rotation;
        return GameAngles.ToKey(t, q ?? sk.Template[bone].RestRotation,
            Before(track.ToList(), t));
    }

    /// <summary>
    /// Positions are stored in 1/128 units. For example, 1.5 gives 192, and 300 gives 38400, which
    /// is clamped to 32767.
    /// </summary>
    public static Key PosKey(int frame, Vec3d p)
        => new(frame, (short)Math.Clamp(Math.Round(p.X * 128), -32768, 32767),
                      (short)Math.Clamp(Math.Round(p.Y * 128), -32768, 32767),
                      (short)Math.Clamp(Math.Round(p.Z * 128), -32768, 32767));

    /// <summary>
    /// Returns the last key, in list order, whose frame is before t. If none is earlier it returns
    /// the first key, and null only for an empty list.
    /// </summary>
    private static Key? Before(System.Collections.Generic.List<Key> list, int t)
    {
        Key? prev = null;
        foreach (Key k in list) if (k.Frame < t || prev is null) prev = k;
        return prev;
    }

    private static void Put(System.Collections.Generic.List<Key> list, int at, Key key)
    {
        // Replacing a key keeps the order. An added key is sorted into place by frame.
        if (at >= 0) list[at] = key; else { list.Add(key); list.Sort((a, b) => a.Frame.CompareTo(b.Frame)); }
    }

    private static void WriteTrack(Key[]? keys, BinaryWriter w)
    {
        // A null track is written as zero keys.
        keys ??= [];
        // The key count is written as one byte, so 256 keys would wrap to 0.
        if (keys.Length > MaxKeys)
            throw new FormatError($"An animation's bone would have more than {MaxKeys} keys, " +
                                  "more than the game takes.");
        w.Write((byte)keys.Length);
        foreach (Key k in keys)
        {
            w.Write((ushort)k.Frame);
            w.Write(k.X); w.Write(k.Y); w.Write(k.Z);
        }
    }
}
