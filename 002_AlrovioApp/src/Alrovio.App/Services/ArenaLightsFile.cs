/*
 * Finds, reads and replaces a tagged effect-data block held in a model's scene region or in a game
 * chunk. Find walks a scene's table of 8-byte child rows, takes the first row tagged -2, follows
 * its relative offset to a block that must begin with a fixed tag, and returns the pointer's
 * position, the block start and a length clamped to the scene. ReadModel, ReadGame and GameLit
 * pass that span to ArenaLights.FromLit or copy it out. WriteModel overwrites the block in place
 * when the new data fits. Otherwise it appends the data after the scene, or calls AddLights to
 * insert a new row. It then moves the trailing data and rewrites the scene size at 0x14 and the
 * offset fields at 24, 48 and 56.
 */
using System.Buffers.Binary;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.Services;

public static class ArenaLightsFile
{
  /// <summary>
  /// Indexed by venue through GameSets; a venue outside the array gets 0.
  /// </summary>
  public static readonly int[] GameSetCounts = [7, 9, 6, 7, 10, 3, 7, 12, 2, 6, 7, 10];

  /// <summary>
  /// Rows start 20 bytes into the scene, and the child count is the first uint32 of the scene. Each
  /// row holds an int32 tag and then an int32 offset that counts from the offset field itself.
  /// </summary>
  private static (int SceneOffset, int Block, int Bytes)? Find(ReadOnlySpan<byte> data, int scene, int sceneBytes)
  {
    if (scene < 0 || sceneBytes < 20 || scene + sceneBytes > data.Length) return null;

    // The count is capped to the rows that fit, so reads stay inside the scene. For example,
    // sceneBytes 100 allows (100 - 20) / 8 = 10 rows, even when 50 are stored.
    int children = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(data[scene..]), (uint)((sceneBytes - 20) / 8));

    for (int i = 0; i < children; i++)
    {
      int offset = scene + 20 + 8 * i;

      if (BinaryPrimitives.ReadInt32LittleEndian(data[offset..]) == -2)
      {
        // For example, a row at 0x200 storing 0x40 gives a block at 0x204 + 0x40 = 0x244.
        int offsetToBlock = offset + 4 + BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 4)..]);
        // Only the first -2 row is tried, and a failed check returns null instead of scanning
        // further.
        if (offsetToBlock < scene || offsetToBlock + 12 > scene + sceneBytes ||
          BinaryPrimitives.ReadUInt32LittleEndian(data[offsetToBlock..]) != 0x2054494Cu) return null;

        // The stored length excludes the block's 8-byte prefix, so 8 is added. The sum is taken as
        // long so that a large uint32 can't wrap before the clamp to the scene end.
        int bytes = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(data[(offsetToBlock + 4)..]) + 8L, scene + sceneBytes - offsetToBlock);

        return (offset + 4, offsetToBlock, bytes);
      }
    }

    return null;
  }

  public static ArenaLights ReadModel(byte[] model)
  {
    // A shorter array can't hold the header fields read here.
    if (model.Length < 64) return null;

    int scene = BitConverter.ToInt32(model, 0x10), sceneBytes = BitConverter.ToInt32(model, 0x14);
    int found, bytes;

    if (Find(model, scene, sceneBytes) is { } collection) (_, found, bytes) = collection;
    else return null;

    return ArenaLights.FromLit(model.AsSpan(found, bytes));
  }

  /// <summary>A game's lit effect data, null when none.</summary>
  public static ArenaLights ReadGame(Game game, int venue)
  {
    byte[] systemSection = game.Chunk(140 + 2 * venue);
    int found, bytes;

    // The whole chunk is treated as the scene, starting at offset 0.
    if (Find(systemSection, 0, systemSection.Length) is { } collection) (_, found, bytes) = collection;
    else return null;

    return ArenaLights.FromLit(systemSection.AsSpan(found, bytes));
  }

  /// <summary>The game's effect data exactly as stored, for carrying to another game.</summary>
  public static byte[] GameLit(Game game, int venue)
  {
    byte[] systemSection = game.Chunk(140 + 2 * venue);
    int found, bytes;

    if (Find(systemSection, 0, systemSection.Length) is { } collection) (_, found, bytes) = collection;
    else return null;

    return systemSection.AsSpan(found, bytes).ToArray();
  }

  /// <summary>How many crowd entries use each lighting set.</summary>
  public static Dictionary<int, int> CrowdSets(byte[] model)
  {
    var sets = new Dictionary<int, int>();
    if (model.Length < 64) return sets;

    int crowdChildren = BitConverter.ToInt32(model, 0x30), crowdBytes = BitConverter.ToInt32(model, 0x34);
    // A table starting below 64 would overlap the header, so it is rejected along with one that
    // runs past the array.
    if (crowdChildren < 64 || crowdBytes < 16 || crowdChildren + crowdBytes > model.Length) return sets;

    int children = BitConverter.ToInt32(model, crowdChildren + 8);

    // Records are 112 bytes long and begin 16 bytes into the table. The loop stops at the stored
    // count or at the first record that no longer fits wholly: crowdBytes 240 holds exactly two.
    for (int i = 0; i < children && crowdChildren + 16 + 112 * (i + 1) <= crowdChildren + crowdBytes; i++)
    {
      ushort lighting = BitConverter.ToUInt16(model, crowdChildren + 16 + 112 * i + 94);
      sets[lighting] = sets.GetValueOrDefault(lighting) + 1;
    }

    return sets;
  }

  public static byte[] WriteModel(byte[] model, ArenaLights lights)
  {
    int scene = BitConverter.ToInt32(model, 0x10), sceneBytes = BitConverter.ToInt32(model, 0x14);
    int found, offsetToBlock, bytes;

    if (Find(model, scene, sceneBytes) is { } collection) (found, offsetToBlock, bytes) = collection;
    else return AddLights(model, lights);

    byte[] lit = lights.ToLit();
    byte[] result = [.. model];

    // In place, the leftover bytes are zeroed and every size field stays as it was. For example,
    // replacing 200 bytes with 150 clears 50.
    if (lit.Length <= bytes)
    {
      lit.CopyTo(result, offsetToBlock);
      Array.Clear(result, offsetToBlock + lit.Length, bytes - lit.Length);
      return result;
    }

    int end = scene + sceneBytes;
    // The block starts at the scene size rounded up to 16, since + binds tighter than &. A size of
    // 0x1234 puts it at scene + 0x1240.
    int block = scene + (sceneBytes + 15 & ~15), blockEnd = block + lit.Length;

    var tracked = new[] { 24, 48, 56 }.Select(field =>
      (Field: field, Offset: BitConverter.ToInt32(model, field), Size: BitConverter.ToInt32(model, field + 4))).
      Where(pointer => pointer.Size > 0 && pointer.Offset >= end).ToList();
    // Only data from tail onward is carried after the new block; with no tracked field, nothing
    // after the scene is kept.
    int tail = tracked.Count > 0 ? tracked.Min(pointer => pointer.Offset) : model.Length;

    int grown = blockEnd + 15 & ~15;
    byte[] copy = new byte[grown + (model.Length - tail)];

    Array.Copy(model, 0, copy, 0, end);
    lit.CopyTo(copy, block);
    // found is the row's pointer position, so the pointer now leads to the new block. The old
    // block's bytes remain as they were.
    BinaryPrimitives.WriteInt32LittleEndian(copy.AsSpan(found), block - found);
    // The scene size now reaches the end of the new block, so Find's bounds check accepts it.
    BinaryPrimitives.WriteInt32LittleEndian(copy.AsSpan(0x14), blockEnd - scene);
    Array.Copy(model, tail, copy, grown, model.Length - tail);

    foreach (var pointer in tracked)
      BinaryPrimitives.WriteInt32LittleEndian(copy.AsSpan(pointer.Field), pointer.Offset - tail + grown);

    return copy;
  }

  /// <summary>Give a model that has none an effect-data block of its very own at the end of its scene.</summary>
  private static byte[] AddLights(byte[] model, ArenaLights lights)
  {
    int scene = BitConverter.ToInt32(model, 0x10), sceneBytes = BitConverter.ToInt32(model, 0x14);
    // Unlike the readers, an unreadable scene throws here instead of returning null.
    if (model.Length < 64 || scene < 64 || sceneBytes < 20 || scene + sceneBytes > model.Length)
      throw new InvalidOperationException("The model's scene can't be read.");

    int children = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(model.AsSpan(scene)), (uint)((sceneBytes - 20) / 8));
    int cover = 20 + 8 * children;
    int end = sceneBytes;

    // Finds the lowest data start after the row table, which is the room a new row can take
    // without moving anything.
    for (int i = 0; i < children; i++)
    {
      int row = 20 + 8 * i, data = row + 4 + BinaryPrimitives.ReadInt32LittleEndian(model.AsSpan(scene + row + 4));

      if (data >= cover && data < end) end = data;
    }

    // If 8 free bytes already follow the table, nothing shifts; otherwise 16 bytes are inserted at
    // end.
    int pad = cover + 8 <= end ? 0 : 0x10;
    byte[] partition = lights.ToLit();
    int newEnd = sceneBytes + pad + 15 & ~15;
    byte[] grown = new byte[newEnd + partition.Length];

    Array.Copy(model, scene, grown, 0, cover);
    Array.Copy(model, scene + end, grown, end + pad, sceneBytes - end);

    // Only rows whose data lay at or after end move by pad. Other rows keep the relative value
    // copied with the table.
    for (int i = 0; i < children; i++)
    {
      int row = 20 + 8 * i, data = row + 4 + BinaryPrimitives.ReadInt32LittleEndian(model.AsSpan(scene + row + 4));
      if (data >= end) BinaryPrimitives.WriteInt32LittleEndian(grown.AsSpan(row + 4), data + pad - (row + 4));
    }

    BinaryPrimitives.WriteInt32LittleEndian(grown, children + 1);
    BinaryPrimitives.WriteInt32LittleEndian(grown.AsSpan(cover), -2);
    // For example, cover 0x3C and newEnd 0x200 store 0x200 - 0x40 = 0x1C0.
    BinaryPrimitives.WriteInt32LittleEndian(grown.AsSpan(cover + 4), newEnd - (cover + 4));
    partition.CopyTo(grown, newEnd);

    int blockEnd = scene + sceneBytes;

    var tracked = new[] { 24, 48, 56 }.Select(field =>
      (Field: field, Offset: BitConverter.ToInt32(model, field), Size: BitConverter.ToInt32(model, field + 4))).
      Where(pointer => pointer.Size > 0 && pointer.Offset >= blockEnd).ToList();
    int tail = tracked.Count > 0 ? tracked.Min(pointer => pointer.Offset) : model.Length;

    // The carried tail starts at the grown scene's end rounded up to 16. Each tracked field is
    // then moved by the same shift.
    int grownScene = scene + grown.Length + 15 & ~15;
    byte[] copy = new byte[grownScene + (model.Length - tail)];

    Array.Copy(model, 0, copy, 0, scene);
    grown.CopyTo(copy, scene);
    BinaryPrimitives.WriteInt32LittleEndian(copy.AsSpan(0x14), grown.Length);
    Array.Copy(model, tail, copy, grownScene, model.Length - tail);

    foreach (var pointer in tracked)
      BinaryPrimitives.WriteInt32LittleEndian(copy.AsSpan(pointer.Field), pointer.Offset - tail + grownScene);

    return copy;
  }

  /// <summary>The crowd sets a game's arena keeps, for the picker when a model keeps none.</summary>
  public static int GameSets(int venue) => venue >= 0 && venue < GameSetCounts.Length ? GameSetCounts[venue] : 0;
}
