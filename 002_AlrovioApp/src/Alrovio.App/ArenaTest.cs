/*
 * Runs a self-test of the arena and model libraries against a real model file, printing one ok or
 * FAIL line per check and returning 0 if every check passed, 1 if the model can't be read or any
 * check failed, and 2 if ALROVIO_HOME isn't set. The steps depend on each other in order: the
 * model added is the one the arena is made from, and that arena is then saved, renamed and
 * duplicated, so a failed check doesn't stop the run but later checks can fail along with it. Test
 * pictures are written by WritePng as minimal hand-built PNGs. The arenas, models, pictures and
 * scratch files the run makes are deleted as it goes and at its end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App;

/// <summary>
/// --selftest-arenas: the arenas and their models, make and save, rename, duplicate, delete, and a
/// model read straight out of its file. It writes into the tool's own folder, so it won't run unless
/// ALROVIO_HOME points at a scratch folder first.
/// </summary>
internal static class ArenaTest
{
    /// <summary>
    /// modelFile is the arena model used all the way through. Arenas and copies are re-read from
    /// disk with ArenaLibrary.Read before most checks, so each check sees what was saved rather
    /// than the object returned in memory.
    /// </summary>
    public static int Run(string modelFile)
    {
        // This test is made before the home folder is found or anything is written, so an unset
        // variable returns 2 with nothing touched.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ALROVIO_HOME")))
        {
            Console.WriteLine("--selftest-arenas writes into the tool's folder: set ALROVIO_HOME to a scratch folder first");
            return 2;
        }
        var home = Services.ToolHome.Find();

        var fails = 0;
        // Check never throws. It prints one line and counts a failure, so the run goes on after a
        // failed check and the count decides the return value.
        void Check(bool ok, string what)
        {
            Console.WriteLine((ok ? "ok    " : "FAIL  ") + what);
            if (!ok) fails++;
        }

        // ----- the model read straight out of its file
        var facts = Services.ArenaModelFacts.Read(modelFile, out var factsProblem);
        Check(facts != null, facts != null ? $"the model's facts: {facts.Line}, {facts.Size}" : $"the model can't be read: {factsProblem}");
        // Every later check compares against these facts, so without them the run stops here with
        // 1, before anything is added.
        if (facts is null) return 1;

        // This picture count is what the library copy must carry in the next checks, and what the
        // model duplicate must carry later.
        var pictures = Services.ArenaLibrary.PictureCount(Services.ArenaModelLibrary.TexturesBeside(modelFile));
        Console.WriteLine($"its textures folder: {Services.ArenaModelLibrary.TexturesBeside(modelFile) ?? "none"} ({pictures} pictures)");

        // ----- the model added to the library (a copy of the file, its facts read, its pictures read with it)
        var model = Services.ArenaModelLibrary.Add(home, modelFile, "Self test model");
        // Either name is accepted: the name asked for with .arena added, or the file's own name.
        Check(model.Name == "Self test model.arena" || model.Name == Path.GetFileName(modelFile), $"the model added: {model.Name} ({model.Line})");
        // The copy is checked by byte length only, together with the picture count and the venue
        // read from it.
        Check(new FileInfo(model.File).Length == new FileInfo(modelFile).Length && model.Pictures == pictures && model.Facts?.Venue == facts.Venue,
            $"its file copied ({new FileInfo(model.File).Length} bytes) with its {pictures} pictures");

        // ----- an arena made from it
        var name = Services.ArenaLibrary.FreeName(home, "SELF TEST ARENA");
        var made = Services.ArenaLibrary.Create(home, model, name);
        Check(made.Name == name && made.Parts.Model == model.FolderName && made.Model?.Venue == facts.Venue && made.MadeFrom == Services.GameArenas.Name(facts.Venue) && made.ModelPath == model.File,
            $"made {made.Name} with {made.ModelFile}, made from {made.MadeFrom}");
        // A taken name makes CheckName return something non-null, and FreeName then has to give
        // back a different name.
        Check(Services.ArenaLibrary.CheckName(home, name) is not null && Services.ArenaLibrary.FreeName(home, name) != name, $"{name} is taken now");

        // ----- its places saved and read back, keeping the model
        var parts = new Services.ArenaParts(Services.ArenaParts.GameKey(0), Services.ArenaParts.GameKey(2), null, null, null) { Model = model.FolderName };
        // Save returns the saved arena; reading its Folder back checks the picks as they are on
        // disk.
        var saved = Services.ArenaLibrary.Read(Services.ArenaLibrary.Save(made, parts, name).Folder);
        Check(saved.Parts == parts && Services.ArenaParts.GameVenue(saved.Parts.FlyIn) == 0 && Services.ArenaParts.GameVenue(saved.Parts.Sounds) == 2,
            $"its picks saved and read back: fly-in {saved.Parts.FlyIn}, sounds {saved.Parts.Sounds}");

        // ----- renamed: its folder, its name inside, the picks and the model kept
        var renamed = Services.ArenaLibrary.Rename(saved, name + " RENAMED");
        // The new folder name must be ModExport.SafeName of the new name, not the name itself.
        Check(renamed.Name == name + " RENAMED" && Path.GetFileName(renamed.Folder) == Services.ModExport.SafeName(name + " RENAMED") && renamed.Parts == parts,
            $"renamed: {renamed.Name}, its folder {Path.GetFileName(renamed.Folder)}, the picks kept");

        // ----- duplicated, sharing the model
        var copyName = Services.ArenaLibrary.FreeName(home, renamed.Name);
        var copy = Services.ArenaLibrary.Duplicate(home, renamed, copyName);
        Check(copy.Folder != renamed.Folder && copy.Parts == parts && copy.ModelPath == model.File, $"duplicated: {copy.Name}, the same model and picks");
        var using2 = Services.ArenaLibrary.ArenasUsingModel(Services.ArenaLibrary.List(home), model.FolderName);
        // Both lists are ordered first, so the check doesn't depend on the order List returns
        // arenas in.
        Check(using2.Order().SequenceEqual(new[] { renamed.Name, copy.Name }.Order()), $"the model is used by {string.Join(", ", using2)}");

        // ----- the model renamed and replaced, and the arenas using it following
        var renModel = Services.ArenaModelLibrary.Rename(home, model, "Self test model renamed");
        // Renaming the model must rewrite the model key saved in each arena using it. Both arenas
        // are re-read to see that.
        var follows = Services.ArenaLibrary.Read(copy.Folder);
        Check(renModel.Name == "Self test model renamed.arena" && follows.Parts.Model == renModel.FolderName && follows.ModelPath == renModel.File && Services.ArenaLibrary.Read(renamed.Folder).Parts.Model == renModel.FolderName,
            $"the model renamed {renModel.Name}: both arenas follow ({follows.Parts.Model})");
        // The replacement is the same file, so the venue read from the arena's model still matches
        // the original facts.
        var replaced = Services.ArenaModelLibrary.Replace(renModel, modelFile);
        Check(replaced.Folder == renModel.Folder && Services.ArenaLibrary.Read(copy.Folder).Model?.Venue == facts.Venue,
            "its file replaced: the arenas keep it (" + Path.GetFileName(replaced.File) + ")");

        // ----- the model duplicated (nothing using it yet), and a name that's taken isn't one
        var modelCopy = Services.ArenaModelLibrary.Duplicate(home, replaced, Services.ArenaModelLibrary.FreeName(home, replaced));
        // The duplicate keeps the picture count, and being new, no arena lists it.
        Check(modelCopy.Folder != replaced.Folder && modelCopy.Pictures == pictures && Services.ArenaLibrary.ArenasUsingModel(Services.ArenaLibrary.List(home), modelCopy.FolderName).Count == 0,
            $"the model duplicated: {modelCopy.Name}, nothing uses it");
        // This relies on no model called "a free name" existing in the scratch folder.
        Check(Services.ArenaModelLibrary.CheckName(home, modelCopy.BareName) is not null && Services.ArenaModelLibrary.CheckName(home, "a free name") is null,
            $"{modelCopy.Name} is taken now");
        // Deleted straight away, since no arena uses it.
        Services.ArenaModelLibrary.Delete(home, modelCopy);

        // ----- the pictures the arenas use, and the stage's pictures
        var pics = Services.ArenaLibrary.Read(copy.Folder);
        var pngDir = Path.Combine(home.Root, "self-test pictures");
        Directory.CreateDirectory(pngDir);

        // Each test picture is written into pngDir, which is removed whole once they are deleted
        // from the library.
        string Png(string name, int w, int h)
        {
            var path = Path.Combine(pngDir, name + ".png");
            WritePng(path, w, h);
            return path;
        }

        // a picture of a different shape, refused
        var wrong = Services.PictureLibrary.Refused(Services.PictureKind.StagePicture, Png("self-test square", 300, 300), "added");
        Check(wrong != null && wrong.Contains("256 × 128"), "a square big picture refused: another shape than 256 × 128");
        var small = Services.PictureLibrary.Add(home, Services.PictureKind.StagePicture, Png("self-test small", 128, 64));
        Check(Services.PictureLibrary.Problem(small) == "Smaller than 256 × 128: it will look soft.", $"a smaller big picture taken, with the warning: {Services.PictureLibrary.Problem(small)}");

        var big = Services.PictureLibrary.Add(home, Services.PictureKind.StagePicture, Png("self-test big", 512, 256));
        var thumb = Services.PictureLibrary.Add(home, Services.PictureKind.StageThumbnail, Png("self-test thumb", 64, 64));
        var nameStrip = Services.PictureLibrary.Add(home, Services.PictureKind.StageName, Png("self-test name", 1024, 128));
        // Each key is the kind's folder name followed by the file name.
        Check(big.Key == "stage pictures/self-test big.png" && thumb.Key == "stage thumbnails/self-test thumb.png" && nameStrip.Key == "stage name strips/self-test name.png"
            && Services.PictureLibrary.Problem(big) == null && Services.PictureLibrary.Problem(thumb) == null && Services.PictureLibrary.Problem(nameStrip) == null,
            $"a big picture, a thumbnail and a name strip added: {big.Key}, {thumb.Key}, {nameStrip.Key}");

        // WithStage is chained once per kind to set all three picture keys, and the arena is saved
        // under its own name.
        var withPics = Services.ArenaLibrary.Save(pics, pics.Parts.WithStage(Services.PictureKind.StagePicture, big.Key).WithStage(Services.PictureKind.StageThumbnail, thumb.Key).WithStage(Services.PictureKind.StageName, nameStrip.Key), pics.Name);
        Check(Services.ArenaLibrary.ArenasUsing(home, big.Key).SequenceEqual(new[] { withPics.Name }) && Services.ArenaLibrary.ArenasUsing(home, small.Key).Count == 0,
            $"the arena chose them: the big picture used by {string.Join(", ", Services.ArenaLibrary.ArenasUsing(home, big.Key))}");

        // Renaming the picture must rewrite its key in the arena that chose it, while the
        // thumbnail key stays as it was.
        var bigRenamed = Services.PictureLibrary.Rename(home, big, "self-test big renamed");
        var follow = Services.ArenaLibrary.Read(withPics.Folder);
        Check(follow.Parts.Picture == bigRenamed.Key && follow.Parts.Thumbnail == thumb.Key && Services.PictureLibrary.Find(home, follow.Parts.Picture) != null,
            $"the big picture renamed: the arena follows ({follow.Parts.Picture})");

        // Deleting a picture must clear its key from the arenas using it, and leave the other
        // keys.
        Services.PictureLibrary.Delete(home, thumb);
        var gone = Services.ArenaLibrary.Read(withPics.Folder);
        Check(gone.Parts.Thumbnail == null && gone.Parts.Picture == bigRenamed.Key && gone.Parts.NameStrip == nameStrip.Key,
            "the thumbnail deleted: the arena is left with none, its other pictures kept");

        foreach (var picture in new[] { small, bigRenamed, nameStrip })
            Services.PictureLibrary.Delete(home, picture);
        Directory.Delete(pngDir, true);
        var back = Services.ArenaLibrary.Read(withPics.Folder);
        // Clearing fly-in, sounds and model with `with` leaves only picture keys, so equality with
        // Empty means none are left.
        Check(back.Parts with { FlyIn = null, Sounds = null, Model = null } == Services.ArenaParts.Empty, "the test's pictures deleted: the arena has none left");

        // ----- the model's own pictures: opening them all, and an unreadable one found
        var texturesFolder = replaced.TexturesFolder;
        var found = Services.ArenaModelLibrary.PicturesOf(texturesFolder);
        Check(!found.List && found.Gone.Count == 0 && found.Unreadable.Count == 0, $"the model's {replaced.Pictures} pictures all open as pictures");

        // A text file with a .png name should count as unreadable. The entry added to
        // pictures.json names a file that doesn't exist, so it should count as gone. The list's
        // first text is kept so it can be put back afterwards.
        var junk = Path.Combine(texturesFolder, "@1234.png");
        File.WriteAllText(junk, "not a picture");
        var listPath = Path.Combine(texturesFolder, "pictures.json");
        var original = File.Exists(listPath) ? File.ReadAllText(listPath) : null;
        // With no list on disk, a new one with an empty array is built, and the file is deleted
        // again when put back.
        var view = original is null ? new JsonObject { ["pictures"] = new JsonArray() } : JsonNode.Parse(original)!.AsObject();
        view["pictures"]!.AsArray().Add(new JsonObject { ["name"] = "gone", ["file"] = "gone.png", ["dbp"] = 8960 });
        File.WriteAllText(listPath, view.ToJsonString());

        var bad = Services.ArenaModelLibrary.PicturesOf(texturesFolder);
        // The arena with the pictures still uses this model, since it followed the rename and the
        // replace, so its problems must name both bad pictures.
        var problems = Services.ArenaMod.Problems(home, Services.ArenaLibrary.Read(withPics.Folder), false);
        Check(bad.Unreadable.SequenceEqual(new[] { "@1234.png" }) && bad.Gone.SequenceEqual(new[] { "gone.png" }) && !bad.List
            && problems.Contains("Its picture @1234.png can't be read: the model's own would be drawn there.")
            && problems.Contains("Its picture gone.png isn't in the model's folder: the model's own would be drawn there."),
            $"a picture that doesn't open and one that isn't there: found ({string.Join(", ", bad.Unreadable.Concat(bad.Gone))}), listed for sharing ({problems.Count} lines)");

        // A list that isn't valid JSON must set the List flag instead of throwing.
        File.WriteAllText(listPath, "{ not json");
        Check(Services.ArenaModelLibrary.PicturesOf(texturesFolder).List, "pictures.json that can't be read: found");

        // put the picture list back as it was, so the model is still what got added
        File.Delete(junk);
        // Put back exactly as found: rewritten if it existed, removed if the test made it.
        if (original != null) File.WriteAllText(listPath, original);
        else File.Delete(listPath);
        var restored = Services.ArenaModelLibrary.PicturesOf(texturesFolder);
        Check(restored is { List: false, Gone.Count: 0, Unreadable.Count: 0 }, "put back: nothing found");

        // ----- a file that isn't an arena isn't taken
        var notAnArena = Path.Combine(home.Root, "not an arena.arena");
        File.WriteAllText(notAnArena, "hello");
        // Only InvalidOperationException is caught here; Add refusing the file any other way would
        // end Run with that exception.
        try
        {
            Services.ArenaModelLibrary.Add(home, notAnArena, null);
            Check(false, "a file that isn't an arena was taken");
        }
        catch (InvalidOperationException e)
        {
            Check(true, $"a file that isn't an arena refused: {e.Message}");
        }
        File.Delete(notAnArena);

        // ----- the model deleted: the arenas using it follow, their places left
        Services.ArenaModelLibrary.Delete(home, replaced);
        var left = Services.ArenaLibrary.Read(withPics.Folder);
        Check(!left.HasModel && left.Parts.Model == null && left.ModelPath.Length == 0 && left.MadeFrom.Length == 0 && !Services.ArenaLibrary.Read(renamed.Folder).HasModel,
            "the model deleted: both arenas are left with no model");

        // ----- cleaned up
        foreach (var a in new[] { renamed, withPics })
            Services.ArenaLibrary.Delete(a);
        // Both checks go by name prefix: arenas starting with the test's arena name, and models
        // starting with "Self test model".
        Check(!Services.ArenaLibrary.List(home).Any(a => a.Name.StartsWith(name)) && !Services.ArenaModelLibrary.List(home).Any(m => m.Name.StartsWith("Self test model")),
            "the test's arenas and models deleted");

        Console.WriteLine(fails == 0 ? "all ok" : $"{fails} failed");
        return fails == 0 ? 0 : 1;
    }

    /// <summary>Writes a plain PNG (one flat colour, no metadata) of a set size: enough to check a picture's size and shape.</summary>
    private static void WritePng(string path, int w, int h)
    {
        // raw collects the zlib-compressed rows for the IDAT chunk. leaveOpen keeps it usable
        // after the ZLibStream is disposed, and that dispose, at the end of the inner using, has
        // to come before raw.ToArray so the compressed data is complete.
        using (var raw = new MemoryStream())
        {
            // each row: a filter byte, then that many red-green-blue pixels
            using (var deflate = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            {
                // One row is a filter byte and three bytes per pixel, so a width of 256 gives 769
                // bytes. Every byte is filled with 96 for one grey colour, then byte 0 is set to
                // filter type 0 (none), so the same row can be written h times.
                var row = new byte[1 + w * 3];
                Array.Fill(row, (byte)96);
                row[0] = 0;
                for (var y = 0; y < h; y++) deflate.Write(row);
            }
            // IHDR holds a big-endian width and height in bytes 0 to 7, then bit depth and colour
            // type. The compression, filter and interlace bytes stay 0.
            var header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, w);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), h);
            header[8] = 8; // one byte for each of red, green, blue; no transparency
            header[9] = 2;
            using var file = File.Create(path);
            // The fixed eight-byte PNG signature comes before the chunks, which must run IHDR,
            // IDAT, IEND.
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(file, "IHDR", header);
            Chunk(file, "IDAT", raw.ToArray());
            Chunk(file, "IEND", Array.Empty<byte>());
        }

        // Writes one chunk: the data length as four big-endian bytes (the data alone, not the type
        // or CRC), the four-letter type, the data, then a CRC over type and data.
        static void Chunk(Stream f, string type, byte[] data)
        {
            var name = Encoding.ASCII.GetBytes(type);
            var length = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
            f.Write(length);
            f.Write(name);
            f.Write(data);
            // and a crc over the type and the data
            var crc = uint.MaxValue;
            foreach (var b in name.Concat(data))
            {
                crc ^= b;
                for (var i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            // The length buffer is reused to write the CRC, since it has already been written out.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(length, crc ^ uint.MaxValue);
            f.Write(length);
        }
    }
}
