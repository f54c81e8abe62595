/*
 * Opens the game that StandInGame.Write puts in one temp folder. Every test in the class shares
 * that folder but opens a new Game on it. The tests check catalog names and types, the ring of
 * venue 0 and the sound banks. They also check that a missing executable or a cut-short data file
 * raises FormatError.
 */
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Sound;
using Alrovio.StandIn;

namespace Alrovio.Core.Tests;

/// <summary>The linked game read through Game, on a stand-in folder freshly written by the stand-in game.</summary>
public sealed class GameTests
{
    /// <summary>
    /// Lazy's default mode runs the writer only once, even when tests run in parallel, and then
    /// hands every test the same path.
    /// </summary>
    static readonly Lazy<string> Folder = new(() =>
        StandInGame.Write(Path.Combine(Path.GetTempPath(), "alrovio-stand-in-" + Guid.NewGuid().ToString("N"))));

    static Game Open() => Game.Open(Folder.Value);

    [Fact]
    public void CatalogListsTheMovesWithNamesAndTypes()
    {
        var game = Open();
        var cat = new Catalog(game);
        Assert.Equal("front grapple", cat.Types[148]);
        Assert.Equal("6 FEET UNDER", game.MoveNames[148]);
        // Moves[148][29] holds the index of another move record. Its type is "hold", and Parent
        // maps it back to 148.
        Assert.Equal("hold", cat.Types[game.Moves[148][29]]);
        Assert.Equal(148, cat.Parent[game.Moves[148][29]]);
        Assert.Equal("combo follow-up", cat.Types[game.Moves[0][30]]);
        // The types are sorted before comparing, so the test does not depend on which of records 3
        // to 6 has which type.
        Assert.Equal(new[] { "aerial", "intro", "taunt", "victory" }, new[] { 3, 4, 5, 6 }.Select(r => cat.Types[r]).Order());
    }

    [Fact]
    public void VenueZeroHasItsFloorAndRopes()
    {
        var ring = ArenaRing.Read(Open(), 0);
        Assert.True(ring.TriangleCount > 0);
        Assert.NotNull(ring.Parts[0].Texture);
        Assert.Equal(12, ring.RopePlaces.Count);
    }

    [Fact]
    public void SoundLibraryOpensTheBanks()
    {
        var game = Open();
        var sounds = SoundLibrary.Open(game);
        var banks = sounds.MatchBanks([sounds.Voice(0), sounds.Voice(9)], Floor.Mat);
        Assert.Contains(banks, b => b.Name == "WCommon1");
        // A fixed seed keeps the engine's random choices the same on every run.
        Assert.Single(sounds.Engine.Run(9, [400, 1], banks, new Random(3)));
        Assert.Equal(13, new ArenaSoundFiles(sounds, game).Sets.Count);
    }

    [Fact]
    public void MissingExecutableIsAFormatError()
    {
        string dir = Path.Combine(Path.GetTempPath(), "alrovio-no-game-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Assert.Throws<FormatError>(() => Game.Open(dir));
    }

    [Fact]
    public void EmptyChunkIsEmptyAndUnknownClipsAreNamed()
    {
        var game = Open();
        Assert.Empty(game.Chunk(256));
        // ClipName falls back to "clip N" for an unknown clip, while ClipBytes throws for the same
        // clip.
        Assert.Equal("clip 9999", game.ClipName(9999));
        Assert.Throws<FormatError>(() => game.ClipBytes(9999));
    }

    [Fact]
    public void DamagedBankIsAFormatError()
    {
        string dir = Path.Combine(Path.GetTempPath(), "alrovio-bad-bank-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "DATA"));
        File.Copy(Path.Combine(Folder.Value, "SLUS_206.39"), Path.Combine(dir, "SLUS_206.39"));
        // Only the first 4000 bytes of the data file are kept. Reading past that point must come
        // out as FormatError, not as some other exception.
        File.WriteAllBytes(Path.Combine(dir, "DATA", Game.StandIn.File), File.ReadAllBytes(Path.Combine(Folder.Value, "DATA", Game.StandIn.File))[..4000]);
        Assert.Throws<FormatError>(() => Game.Open(dir));
    }
}
