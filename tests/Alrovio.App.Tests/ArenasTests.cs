using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.Core.MoveFormat;
using Alrovio.StandIn;

namespace Alrovio.App.Tests;

/// <summary>The BUILD › Arenas jobs through the view models as the window makes them, on a scratch home linked to the
/// stand-in recomp.</summary>
[Collection("ToolHome")]
public class ArenasTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own scratch folder, and
    /// Dispose removes it with everything written under it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("alrovio-arenas-").FullName;
    readonly MainViewModel _main;

    public ArenasTests()
    {
        StandInGame.Write(Path.Combine(_dir, "recomp"));
        // Environment variables are process-wide. The ToolHome collection keeps tests that set
        // them from running at the same time.
        Environment.SetEnvironmentVariable("ALROVIO_RECOMP", Path.Combine(_dir, "recomp"));
        Environment.SetEnvironmentVariable("ALROVIO_HOME", Path.Combine(_dir, "home"));
        _main = new MainViewModel(ToolHome.Find());
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A model file in the game's format, made of one of the stand-in game's venues.</summary>
    string ModelFile(int venue)
    {
        var game = _main.Link!.OpenGame();
        // Scene and texture chunks sit in pairs from chunk 140, so venue 9 reads chunks 158 and
        // 159.
        byte[] scene = game.Chunk(140 + 2 * venue), textures = game.Chunk(141 + 2 * venue);
        var b = new byte[64 + scene.Length + textures.Length];
        "DJARENA1"u8.CopyTo(b);
        void I(int at, int x) => BitConverter.TryWriteBytes(b.AsSpan(at), x);
        // Header words: the venue at 12, then the scene's offset and length at 16 and 20, then the
        // textures' offset and length at 24 and 28. The scene follows the 64-byte header, and the
        // textures follow the scene.
        I(12, venue); I(16, 64); I(20, scene.Length); I(24, 64 + scene.Length); I(28, textures.Length);
        scene.CopyTo(b, 64);
        textures.CopyTo(b, 64 + scene.Length);
        string file = Path.Combine(_dir, GameArenas.Name(venue) + ".arena");
        File.WriteAllBytes(file, b);
        return file;
    }

    /// <summary>
    /// First throws when no choice carries the value, so an option missing from a picker fails the
    /// test there.
    /// </summary>
    static void Pick(ChoicePicker picker, object value) => picker.Choose(picker.Items.First(c => c.IsChoice && Equals(c.Value, value)));

    [Fact]
    public void ArenaMadeFromAGameVenueIsEditedSavedAndUndone()
    {
        var arenas = _main.Arenas;
        arenas.CreateNewCommand.Execute(null);
        arenas.ShowModelsCommand.Execute(null);
        // Game key 10 is the DEF JAM venue, and the new-arena dialog takes its name from it.
        Pick(arenas.ModelPicker, ArenaParts.GameKey(10));
        Assert.Equal("DEF JAM", arenas.DialogName);
        arenas.ConfirmCommand.Execute(null);

        var ed = _main.ArenaEditor!;
        Assert.Equal("DEF JAM", ed.Name);
        ed.ShowRingsCommand.Execute(null);
        Pick(ed.RingPicker, 6);
        Assert.True(ed.Dirty);
        // Undo must restore the four-sided ring, and redo must bring back six, so the saved arena
        // shows that redo reapplied the change.
        ed.UndoCommand.Execute(null);
        Assert.Equal(4, ed.Parts.Sides);
        ed.RedoCommand.Execute(null);
        ed.SaveCommand.Execute(null);
        Assert.False(ed.Dirty);
        Assert.Equal(6, ArenaLibrary.List(_main.Home).Single().Parts.Sides);
    }

    [Fact]
    public void ArenaModelIsAddedAndAnArenaLightsItsOwnSets()
    {
        _main.ArenaModels.AddFiles([ModelFile(9)]);
        var model = _main.ArenaModels.Yours.Single();
        var item = ArenaLibrary.Create(_main.Home, model.Item, "CANDLES");
        _main.OpenArena(item);
        var ed = _main.ArenaEditor!;
        ed.TabLightsCommand.Execute(null);

        ed.AddLight(ed.LightRows[0]);
        ed.LightRows[0].KindName = "point";
        Assert.Equal(LightKind.Point, ed.LightsNow!.Sets[0].Slots[0]!.Kind);
        ed.ShowCopyLight(ed.LightRows[0]);
        ed.LightCopy.Rows.Single(r => r.Set == 1).IsTicked = true;
        Assert.False(ed.LightCopy.Rows.Single(r => r.Set == 2).Enabled);     // the crowd takes no point light
        ed.LightCopy.Copy();
        ed.SaveCommand.Execute(null);

        var saved = ArenaLibrary.ReadLights(ArenaLibrary.Read(item.Folder)!).Lights!;
        // Set 1's first slot must now match set 0's new point light, which shows the copy survived
        // the save.
        Assert.True(saved.Sets[1].Slots[0]!.Same(saved.Sets[0].Slots[0]));
    }

    [Fact]
    public async Task FlyInStartedFromAGameStartIsNudgedLengthenedAndSaved()
    {
        var flyIns = _main.FlyIns;
        await flyIns.CreateNewCommand.ExecuteAsync(null);
        flyIns.PickStartCommand.Execute(flyIns.Starts.Single(s => s.Venue == 9));
        flyIns.ConfirmCreateCommand.Execute(null);

        var ed = _main.FlyInEditor!;
        var before = ed.Camera.Keys[0];
        ed.GoToKey(0);
        ed.NudgeUpCommand.Execute(null);
        ed.RollRightCommand.Execute(null);
        ed.CommitLength("700");
        ed.CommitLength("10");                              // shorter than its last key: refused
        Assert.NotEqual(before, ed.Camera.Keys[0]);
        Assert.Equal(5f, ed.Camera.Keys[0].Roll);
        ed.SaveCommand.Execute(null);

        var saved = FlyInLibrary.Read(ed.Item.Folder)!;
        Assert.True(saved.Camera!.Same(ed.Camera));
        Assert.Equal(700, saved.Camera.Frames);
    }

    [Fact]
    public async Task SoundSetStartedFromAGameSetTakesAPieceAndIsSaved()
    {
        var sounds = _main.Sounds;
        sounds.CreateNewCommand.Execute(null);
        sounds.ConfirmCreateCommand.Execute(null);

        var ed = _main.SoundSetEditor!;
        await ed.Crowd.ShowPickerCommand.ExecuteAsync(null);
        Pick(ed.Crowd.Picker!, "small outdoors");
        await ed.Flex.ShowPickerCommand.ExecuteAsync(null);
        Pick(ed.Flex.Picker!, SoundPieces.Silent);
        ed.SaveCommand.Execute(null);

        var saved = SoundSetLibrary.Read(ed.Item.Folder)!.Pieces!;
        // The saved pieces must equal game set 10's with only crowd and flex swapped, so the picks
        // touch nothing else.
        Assert.Equal(GameSoundSets.Pieces(10) with { Crowd = "small outdoors", Flex = SoundPieces.Silent }, saved);
    }

}

/// <summary>The rules under the Arenas jobs: the light file, the fly-in path, the sound set's pieces.</summary>
public class ArenaRulesTests
{
    [Fact]
    public void LightsGoThroughTheLitFileAndJsonUnchanged()
    {
        // Each key puts its frame into the colour's third part, so keys at different times differ.
        LightKey Key(float t) => new(t, new Vec3(1, 40, -3), new Vec3(128, 64, t), 10, 90);
        var lights = new ArenaLights([
            new ArenaLightSet([new ArenaLight(LightKind.Point, 0, 240, 12, [Key(0), Key(120), Key(240)]),
                new ArenaLight(LightKind.Directional, 0, 0, 0, [Key(0)]), null, new ArenaLight(LightKind.Ambient, 0, 0, 0, [Key(0)])]),
            new ArenaLightSet([null, new ArenaLight(LightKind.Camera, 0, 0, 0, [Key(0)]), null, null])]);

        byte[] lit = lights.ToLit();
        var back = ArenaLights.FromLit(lit)!;
        // Only the point light keeps its reach; the ambient and the camera light keep no place.
        Assert.True(back.Sets[0].Slots[0]!.Same(lights.Sets[0].Slots[0]));
        // Writing the read lights again must give the same bytes.
        Assert.Equal(lit, back.ToLit());
        Assert.True(ArenaLights.FromJson(JsonNode.Parse(back.ToJson().ToJsonString()))!.Same(back));

        // The slot word at 12 holds an offset counted from itself, so 12 plus it is the first
        // light's kind word.
        lit[12 + BitConverter.ToInt32(lit, 12)] = 9;    // the first light's kind: no such kind
        Assert.Null(ArenaLights.FromLit(lit));
    }

    [Fact]
    public void FlyInPathKeepsItsKeysInOrderAndFindsItsCuts()
    {
        var path = FlyInPath.Empty(300).WithKey(new CameraKey(120, new Vec3(0, 10, 50), default, 0, 40))
            .WithKey(new CameraKey(121, new Vec3(50, 10, 0), default, 0, 40));
        // Keys one frame apart, at 120 and 121, make a cut at 120.
        Assert.Equal([120], path.CutFrames);
        Assert.Equal(path.Keys[1], path.Sample(120));
        // Sample(60) lies halfway along the straight line to the key at 120 with height 10. A
        // height of 45 there means the path's first key stands at height 80.
        Assert.Equal(45f, path.Sample(60).Eye.Y, 3);     // a straight line from the first key to the next
        // A key past the end, 400 on a 300-frame path, lengthens the path to 400.
        Assert.Equal(400, path.WithKey(new CameraKey(400, default, default, 0, 40)).Frames);

        var json = path.ToJson();
        ((JsonArray)json["keys"]!)[1]!["frame"] = 500;
        Assert.Null(FlyInPath.FromJson(json, out var problem));
        Assert.NotEmpty(problem);
    }

    [Fact]
    public void EachGameSetsPiecesGoThroughTheSetFile()
    {
        foreach (int venue in GameSoundSets.Venues)
            Assert.Equal(GameSoundSets.Pieces(venue), SoundPieces.FromJson(GameSoundSets.Pieces(venue).ToJson(), out _));
        var json = GameSoundSets.Pieces(10).ToJson();
        // A piece name that no set knows is refused, and reading returns null.
        json["flex"] = "nobody's arena";
        Assert.Null(SoundPieces.FromJson(json, out _));
    }
}
