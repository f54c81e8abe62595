/*
 * Builds a drawable arena room from a scene blob, a texture blob and the executable's bytes.
 * Directory splits the scene into objects sorted by offset and classified by their leading bytes;
 * Mesh, Post and Rope decode the geometry, and Builder gathers the triangles into parts keyed by
 * slot, texture and blend. TextureSet indexes the texture blob's uploads by block number and
 * decodes a TEX0 value into texels on demand, caching each result. Rope meshes stay in local space
 * and are laid out once per rope place, so Bent can rebuild them; rooms read by a names table keep
 * their moving pieces in a Motion that At replays. Rings are never changed after construction:
 * Bent, At, Facing and the crowd methods return either the same ring or a new one.
 */
using System.Buffers.Binary;
using System.Numerics;
using Alrovio.Core.Pose;

namespace Alrovio.Core.Model;

/// <summary>An arena's room: the walls and the floor, the ringposts and their rope, the decoration and the crowd, read from the game's scene and texture files.</summary>
public sealed class ArenaRing
{
    /// <summary>Half the side of the square the room is cut to.</summary>
    public const double Reach = 85;

    /// <summary>The height the room is cut at.</summary>
    public const double Ceiling = 40;

    public required int Venue { get; init; }
    public required IReadOnlyList<ArenaPart> Parts { get; init; }

    /// <summary>
    /// Each part's Triangles holds three vertex indices per triangle, so a part with 12 indices
    /// counts 4; rope, still and any appended card parts are all summed.
    /// </summary>
    public int TriangleCount => Parts.Sum(p => p.Triangles.Length / 3);

    /// <summary>
    /// Either the twelve places read from the executable or the eighteen computed for a six-sided
    /// ring; RopeParts lays one copy of every rope mesh at each place, turned by Angle degrees
    /// about the vertical axis and stretched along x by Share.
    /// </summary>
    public IReadOnlyList<RopePlace> RopePlaces { get; private init; } = [];
    /// <summary>
    /// The readers take the float at scene offset 16 when the scene has at least 0x14 bytes and
    /// keep this default otherwise; the value is only carried from ring to ring here.
    /// </summary>
    public double RopeSpring { get; private init; } = .75;

    /// <summary>
    /// Crowd, CrowdLightSets and CrowdPlaces are filled together by WithCrowdOf from one list, so
    /// one index names one member; WithCrowd swaps only the models and keeps the other two lists.
    /// </summary>
    public IReadOnlyList<PosedModel> Crowd { get; private init; } = [];
    public IReadOnlyList<int> CrowdLightSets { get; private init; } = [];
    public IReadOnlyList<Vec3d> CrowdPlaces { get; private init; } = [];

    // The still parts and the rope meshes, kept so that the rope can be laid out again bent.
    IReadOnlyList<ArenaPart> _still = [];
    /// <summary>
    /// Rope meshes in their own local space, before any place or bend; Bent lays them out again
    /// from here, so they must stay unplaced.
    /// </summary>
    IReadOnlyList<RopeMesh> _rope = [];
    /// <summary>
    /// Each card is a part in its own frame plus the world point it stands at; Facing turns the
    /// part about the vertical axis and moves it there.
    /// </summary>
    IReadOnlyList<(ArenaPart, float, float, float)> _cards = [];
    public ArenaRing() { }

    public static IReadOnlyList<string> Names { get; } = ["The Bounty Club", "The Junkyard", "The Warehouse", "Grimeyville", "The Dragon House", "Da Bridge", "Club Luda", "The Face Club", "The Face Club After Hours", "Sanctuary", "Def Jam", "Def Jam Vendetta"];

    /// <summary>
    /// Subtracted from RopePlacesAt to turn it into an offset into the executable bytes passed as
    /// elf.
    /// </summary>
    const int ElfDelta = 0x0FF000;
    /// <summary>
    /// The first of twelve 24-byte records read by RopePlacesFrom.
    /// </summary>
    const int RopePlacesAt = 0x2585D0;
    /// <summary>
    /// Pixel-format codes compared with the format field of a TEX0 value and of an uploaded image;
    /// FirstFrame maps bit depths onto them.
    /// </summary>
    const int PsmCt32 = 0;
    const int PsmT8 = 19;
    const int PsmT4 = 20;

    /// <summary>The same room with the rope bent into the given shapes, one per rope place. With no shape that bends, the room is returned as it is.</summary>
    public ArenaRing Bent(IReadOnlyList<RopeShape>? shapes)
    {
        // The ring comes back unchanged when no shapes are given, when it has no rope meshes, or
        // when every shape has zero Up and Out, so the flat layout is reused.
        if (shapes is not { Count: > 0 } || _rope.Count == 0 || shapes.All(s => s.Up == 0 && s.Out == 0))
            return this;
        // Rope parts come first and still parts after, the order every reader uses; At relies on
        // it to keep the first Parts.Count - _still.Count parts as rope.
        return new ArenaRing { Venue = Venue, RopePlaces = RopePlaces, RopeSpring = RopeSpring, _still = _still, _rope = _rope, _cards = _cards, Crowd = Crowd, CrowdLightSets = CrowdLightSets, CrowdPlaces = CrowdPlaces, _motion = _motion, Parts = [.. RopeParts(_rope, RopePlaces, shapes), .. _still] };
    }

    static IEnumerable<ArenaPart> RopeParts(IReadOnlyList<RopeMesh> meshes, IReadOnlyList<RopePlace> places, IReadOnlyList<RopeShape>? shapes)
    {
        // Each rope mesh becomes one part with a copy per place: 40 vertices and 12 places give
        // 480 vertices, and place p's triangle indices are shifted by 40 * p.
        foreach (var rope in meshes)
        {
            var perPlace = rope.Local.Length / 3;
            var pos = new float[places.Count * perPlace * 3];
            var uv = new float[places.Count * perPlace * 2];
            var col = new float[places.Count * perPlace * 4];
            var tri = new int[places.Count * rope.Triangles.Length];
            for (var p = 0; p < places.Count; p++)
            {
                var place = places[p];
                // Degrees to radians; an angle of 90 gives cos 0 and sin 1, so a local point (x,
                // y, z) lands at (z, y, -x) before the place's offset is added.
                var ty = place.Angle * System.Math.PI / 180;
                var cos = System.Math.Cos(ty);
                var sin = System.Math.Sin(ty);
                // Places past the end of the shapes, or every place when shapes is null, take the
                // default RopeShape.
                var bent = shapes == null || p >= shapes.Count ? default : shapes[p];
                for (var v = 0; v < perPlace; v++)
                {
                    double x = rope.Local[3 * v], y = rope.Local[3 * v + 1], z = rope.Local[3 * v + 2];
                    // The bend is sampled at the mesh's own x before Share stretches it; the
                    // outward push goes onto local z and the lift onto y.
                    var (up, out0) = bent.At(x);
                    z += out0;
                    x *= place.Share;
                    var i = (p * perPlace + v) * 3;
                    pos[i] = (float)(x * cos + z * sin + place.X);
                    pos[i + 1] = (float)(y + up + place.Y);
                    pos[i + 2] = (float)(-x * sin + z * cos + place.Z);
                    uv[(p * perPlace + v) * 2] = rope.Uvs[2 * v];
                    uv[(p * perPlace + v) * 2 + 1] = rope.Uvs[2 * v + 1];
                    // Every rope vertex gets opaque white, four floats of 1.
                    Array.Fill(col, 1f, (p * perPlace + v) * 4, 4);
                }
                // Shifting each index by p * perPlace points it at place p's copy of the vertices.
                for (var f = 0; f < rope.Triangles.Length; f++) tri[p * rope.Triangles.Length + f] = rope.Triangles[f] + p * perPlace;
            }
            yield return new ArenaPart { Positions = pos, Uvs = uv, Colors = col, Triangles = tri, Texture = rope.Texture, Blend = ArenaBlend.Solid };
        }
    }

    /// <summary>Read off the game's own scene and texture chunks for a venue (an index into Names).</summary>
    public static ArenaRing Read(Alrovio.Core.MoveFormat.Game game, int venue)
    {
        // Only venues 0 to 11 have chunks and entries in Draws and CrowdStart.
        if (venue is < 0 or > 11) throw new ArgumentOutOfRangeException(nameof(venue));
        byte[] model, backdrop;
        // Scene and textures sit in consecutive chunks, 140 + 2 * venue and the next, so venue 3
        // reads chunks 146 and 147; the lock keeps both reads together on the shared game object.
        lock (game) { model = game.Chunk(140 + 2 * venue); backdrop = game.Chunk(141 + 2 * venue); }
        // This goes through the plain reader, which draws every unplaced mesh cut to the room box,
        // not through ReadWhole's per-venue lists.
        return Read(model, backdrop, game.Elf.Span, venue);
    }

    /// <summary>
    /// Each pair is an inclusive range, so (10, 12) gives 10, 11, 12 and (0, 0) gives just 0.
    /// </summary>
    static int[] Ids(params (int, int)[] runs) =>
        runs.SelectMany(r => Enumerable.Range(r.Item1, r.Item2 - r.Item1 + 1)).ToArray();

    /// <summary>The whole room for a venue, with its crowd read from the venue's background chunks where it has them.</summary>
    public static ArenaRing ReadGameWhole(Alrovio.Core.MoveFormat.Game game, int venue)
    {
        // Each venue's pair of background chunks, later passed as the crowd's people and clips;
        // venue 8, and any venue outside the table, gets null and so no crowd.
        var background = venue switch { 0 => (256, 258), 1 => (259, 261), 2 => (262, 263), 3 => (264, 265), 4 => (266, 267), 5 => (268, 269), 6 => (270, 271), 7 => (272, 274), 9 => (275, 276), 10 => (277, 278), 11 => (279, 280), _ => default((int, int)?) };
        byte[] b, t;
        byte[]? bgSceneBytes = null, bgTexBytes = null;
        lock (game)
        {
            b = game.Chunk(140 + 2 * venue);
            t = game.Chunk(141 + 2 * venue);
            if (background != null) { bgSceneBytes = game.Chunk(background.Value.Item1); bgTexBytes = game.Chunk(background.Value.Item2); }
        }
        // The background chunks go in as people and clips; ReadWhole builds a crowd only when both
        // are present.
        return ReadWhole(b, t, game.Elf.Span, venue, null, bgSceneBytes, bgTexBytes);
    }

    /// <summary>The room from a single arena file: "DJARENA1", the venue at 0x0C, the scene's offset and size at 0x10, the textures' at 0x18, and the crowd's people and clips at 0x30 and 0x38.</summary>
    public static ArenaRing ReadModel(byte[] model, ReadOnlySpan<byte> elf, Func<int, SkinTexture?>? picture = null, int sides = 4)
    {
        // A file under 0x40 bytes, or one not starting with the eight magic bytes, is rejected
        // before any field is read.
        if (model.Length < 0x40 || !model.AsSpan(0, 8).SequenceEqual("DJARENA1"u8)) throw new InvalidDataException("not an arena in the game's format");
        // The venue comes from the file, not from the caller; the scene's offset and size sit at
        // 0x10 and 0x14, the textures' at 0x18 and 0x1C.
        int venue = I32(model, 0x0C), vstrip = I32(model, 0x10), vcount = I32(model, 0x14), pstrip = I32(model, 0x18), pbytes = I32(model, 0x1C);
        // Sums are taken as long so an offset and size near int.MaxValue cannot wrap and pass; a
        // scene needs at least 0x14 bytes and the textures at least 8.
        if (vstrip < 0x40 || vcount < 0x14 || (long)vstrip + vcount > model.Length || pstrip < 0 || pbytes < 8 || (long)pstrip + pbytes > model.Length) throw new InvalidDataException("a part runs past the file");
        byte[]? people = null, clips = null;
        // An optional member is an offset and size pair; a non-positive size, an offset inside the
        // 0x40-byte header or a run past the end gives null, and a valid one is copied out.
        byte[]? Member(int at) { var o = I32(model, at); var n = I32(model, at + 4); return n <= 0 || o < 0x40 || (long)o + n > model.Length ? null : model.AsSpan(o, n).ToArray(); }
        people = Member(0x30); clips = Member(0x38);
        // If either people or clips is null, ReadWhole builds no crowd.
        return ReadWhole(model.AsSpan(vstrip, vcount).ToArray(), model.AsSpan(pstrip, pbytes).ToArray(), elf, venue, picture, people, clips, sides);
    }

    /// <summary>The room under a venue's scene and textures: the venue's solid, see-through and glowing meshes, the pictures its placements animate, the ringposts and rope, the cards that face the camera, and the crowd when its people and clips are given. A scene with a names table is read by its names instead.</summary>
    public static ArenaRing ReadWhole(byte[] scene, byte[] textures, ReadOnlySpan<byte> elf, int venue, Func<int, SkinTexture?>? picture = null, byte[]? people = null, byte[]? clips = null, int sides = 4)
    {
        if (venue is < 0 or > 11) throw new ArgumentOutOfRangeException(nameof(venue));
        // The venue's draw lists choose which object ids are drawn and with what blend, instead of
        // every mesh the scene holds.
        var draw = Draws[venue];
        // With a picture callback, textures are looked up by block number through it first and
        // decoded from the texture bytes only when it gives null.
        var tex = new TextureSet(textures, picture);
        // Not cut: ReadWhole keeps geometry outside the room box, whereas the plain Read cuts it.
        var p = new Builder(false);
        var objects = Directory(scene);
        var byId = new Dictionary<int, Obj>();
        // Directory returns objects sorted by offset, so TryAdd keeps the earliest object when an
        // id appears twice.
        foreach (var o in objects) byId.TryAdd(o.Id, o);
        // Object id -3 is taken as the names table; when ArenaMarks can read it, the named path
        // replaces everything below.
        if (byId.TryGetValue(-3, out var names))
            if (ArenaMarks.FromDraw(scene, names.Offset) is { } marksWhole)
                return Marked(scene, tex, elf, venue, objects, byId, marksWhole, people, clips, sides);
        // Per mesh id, a map from atlas number to the TEX0 value of that animation's first frame;
        // Mesh matches the atlas number against a batch's slot to swap its texture.
        var frames = new Dictionary<int, Dictionary<int, ulong>>();
        void Draw(int id, ArenaBlend blend, Builder into)
        {
            // Ids missing from the scene or not classified as meshes are skipped without error.
            if (byId.TryGetValue(id, out var o) && o.Kind == Kind.Mesh) Mesh(scene, o, tex, into, blend, frames.GetValueOrDefault(id));
        }
        var cards = new List<(int Picture, float X, float Y, float Z)>();
        var bbd = objects.FirstOrDefault(o => o.Kind == Kind.Bbd);
        // FirstOrDefault yields a default Obj whose Kind is Other when there is no BBD block, so
        // the Kind test stands in for a null check.
        if (bbd.Kind == Kind.Bbd)
            foreach (var (mesh, anim, mats) in BbdEntries(scene, bbd.Offset))
            {
                // Only meshes listed as pictures for the venue, with an animation of at least one
                // frame, get a texture override.
                if (draw.Pictures.Contains(mesh) && anim >= 0 && FirstFrame(scene, anim) is { } first)
                {
                    if (!frames.TryGetValue(mesh, out var byAtlas)) frames[mesh] = byAtlas = new();
                    // When several entries of one mesh share an atlas, the first entry's frame is
                    // kept.
                    byAtlas.TryAdd(first.Atlas, first.Tex0);
                }
                // Each 28-byte matrix record of a facing mesh adds one card standing at the
                // record's first three floats.
                if (draw.Facing.Contains(mesh)) foreach (var m in mats) cards.Add((mesh, F32(scene, m), F32(scene, m + 4), F32(scene, m + 8)));
            }
        // The lists run in this order, but Builder groups by slot, texture and blend and Parts
        // sorts by blend, so call order does not set part order.
        foreach (var id in draw.Solid) Draw(id, ArenaBlend.Solid, p);
        foreach (var id in draw.SeeThrough) Draw(id, ArenaBlend.SeeThrough, p);
        foreach (var id in draw.Glow) Draw(id, ArenaBlend.Glow, p);
        var ropes = new List<RopeMesh>();
        // The ringposts and the corner pieces, and the skinned rope.
        foreach (var o in objects)
            if ((o.Kind == Kind.Post && ((o.Id is >= 81 and <= 92) || IsCornerPiece(o.Id))) || (o.Kind == Kind.Skin && o.Id == 2)) { if (o.Kind == Kind.Post) Post(scene, o, tex, p); else ropes.AddRange(Rope(scene, o, tex)); }
        // Cards are built apart from the still parts so Facing can turn them for each view.
        var facing = new List<(ArenaPart Part, float X, float Y, float Z)>();
        // Each facing mesh is drawn once as glow into its own builder, and those parts are shared
        // by every placement of that mesh rather than drawn again.
        foreach (var group in cards.GroupBy(c => c.Picture))
        {
            var cardBuilder = new Builder(false);
            Draw(group.Key, ArenaBlend.Glow, cardBuilder);
            foreach (var part in cardBuilder.Parts())
                foreach (var card in group) facing.Add((part, card.X, card.Y, card.Z));
        }
        // A six-sided ring takes computed places; otherwise the twelve places come from the
        // executable bytes.
        var places = sides == 6 ? SixSidedRopePlaces() : RopePlacesFrom(elf);
        var still = p.Parts();
        // The rope is laid flat with no shapes; WithCrowdOf adds the crowd last, with an empty
        // list when people or clips is missing.
        return new ArenaRing { Venue = venue, Parts = [.. RopeParts(ropes, places, null), .. still], RopePlaces = places, RopeSpring = scene.Length >= 0x14 ? F32(scene, 16) : .75, _still = still, _rope = ropes, _cards = facing }.WithCrowdOf(people is not null && clips is not null ? Crowd3D(people, clips, tex, venue) : []);
    }

    /// <summary>The room from a scene and its textures as they stand, with every mesh, post and the rope that no placement carries.</summary>
    public static ArenaRing Read(byte[] scene, byte[] textures, ReadOnlySpan<byte> elf, int venue)
    {
        // No picture callback and no venue lists here: every unplaced mesh, post and rope is
        // drawn, cut to the room box.
        var tex = new TextureSet(textures);
        var b = new Builder(true);
        var objects = Directory(scene);
        // Ids that a BBD block places at least once are left out, since this reader has no
        // placements to draw them at.
        var placed = new HashSet<int>();
        foreach (var o in objects)
            if (o.Kind == Kind.Bbd)
                foreach (var id in BbdPlaced(scene, o.Offset)) placed.Add(id);
        var ropes = new List<RopeMesh>();
        foreach (var o in objects)
        {
            // Ids 98 and 99 are skipped along with the placed ids.
            if (o.Id is 98 or 99 || placed.Contains(o.Id)) continue;
            switch (o.Kind)
            {
                case Kind.Mesh: Mesh(scene, o, tex, b); break;
                // Every post-classified object is drawn here, ids 93 to 96 included, unlike
                // ReadWhole and Marked.
                case Kind.Post: Post(scene, o, tex, b); break;
                // Only the skinned object with id 2 is rope; other skinned objects are not drawn.
                case Kind.Skin when o.Id == 2: ropes.AddRange(Rope(scene, o, tex)); break;
            }
        }
        // This reader always uses the executable's twelve places, whatever the ring's sides.
        var places = RopePlacesFrom(elf);
        var still = b.Parts();
        return new ArenaRing { Venue = venue, Parts = [.. RopeParts(ropes, places, null), .. still], RopePlaces = places, RopeSpring = scene.Length >= 0x14 ? F32(scene, 16) : .75, _still = still, _rope = ropes };
    }

    /// <summary>Six when the scene carries corner pieces, four otherwise.</summary>
    public static int SidesOf(byte[] model)
    {
        // Any failure while reading, such as an offset past the end, gives four sides.
        try
        {
            if (model.Length < 0x40 || !model.AsSpan(0, 8).SequenceEqual("DJARENA1"u8)) return 4;
            int vstrip = I32(model, 0x10), vcount = I32(model, 0x14);
            if (vstrip < 0x40 || vcount < 0x14 || (long)vstrip + vcount > model.Length) return 4;
            var sc = model.AsSpan(vstrip, vcount);
            // The count at the scene's start is capped by how many 8-byte entries fit after the
            // 0x14-byte head: a 0x54-byte scene allows at most 8.
            var n = (int)Math.Min(U32(sc, 0), (uint)((vcount - 0x14) / 8));
            // Entry i's id sits at 0x14 + 8 * i, the layout Directory reads.
            for (var i = 0; i < n; i++) if (IsCornerPiece(I32(sc, 0x14 + 8 * i))) return 6;
            return 4;
        }
        catch { return 4; }
    }

    /// <summary>Three rope heights on each side of a six-sided ring.</summary>
    public static RopePlace[] SixSidedRopePlaces()
    {
        double[] downs = { 24.1, 19.3, 14.5 };
        // The two 35s cancel, leaving tan(30°), about 0.577, passed as each place's fifth value.
        var pitch = 35 * Math.Tan(Math.PI / 6) / 35;
        var places = new RopePlace[6 * downs.Length];
        for (var p = 0; p < 6; p++)
        {
            // Side p is turned 90 - 60 * (p + 0.5) degrees: 60 for side 0, 0 for side 1, -240 for
            // side 5; its ropes sit 35 units from the centre along (sin, cos).
            var turn = 90 - 60 * (p + .5);
            var sin = Math.Sin(turn * Math.PI / 180);
            var cos = Math.Cos(turn * Math.PI / 180);
            for (var l = 0; l < downs.Length; l++) places[p * downs.Length + l] = new RopePlace(sin * 35, downs[l], cos * 35, turn, pitch);
        }
        return places;
    }

    /// <summary>The twelve rope places the game's executable holds.</summary>
    static RopePlace[] RopePlacesFrom(ReadOnlySpan<byte> elf)
    {
        var places = new RopePlace[12];
        for (var p = 0; p < 12; p++)
        {
            // Each record is 24 bytes past the last: record 1 is at 0x2585E8 - 0x0FF000 = 0x1595E8
            // in elf. The floats at 0, 4, 8 and 16 become the place's first four values, with 1 as
            // the fifth; bytes 12 and 20 go unread.
            var at = RopePlacesAt + 24 * p - ElfDelta;
            places[p] = new RopePlace(F32(elf, at), F32(elf, at + 4), F32(elf, at + 8), F32(elf, at + 16), 1);
        }
        return places;
    }

    /// <summary>
    /// Classify tells these apart by leading bytes, sizes and, for posts, the id; Other is whatever
    /// no test accepts.
    /// </summary>
    enum Kind { Other, Bbd, Lit, Mesh, Skin, Post }
    /// <summary>
    /// Extent is the distance to the next object in offset order, or to the scene's end for the
    /// last one.
    /// </summary>
    readonly record struct Obj(int Id, int Offset, int Extent, Kind Kind);
    /// <summary>
    /// At is where a batch's data starts, Prog the immediate of the command that closed it, and Top
    /// 512 or 256 by turns; Mesh and Rope subtract Top to turn stored addresses into vertex
    /// numbers.
    /// </summary>
    readonly record struct Batch(int At, int Prog, int Top);

    /// <summary>
    /// Position, texture coordinates S and T, and colour with 128 read as full intensity.
    /// </summary>
    readonly record struct Vert(float X, float Y, float Z, float S, float T, float R, float G, float B, float A)
    {
        /// <summary>
        /// Field-by-field linear blend: k = 0 gives a, k = 1 gives b.
        /// </summary>
        public static Vert Lerp(Vert a, Vert b, float k) =>
            new(a.X + (b.X - a.X) * k, a.Y + (b.Y - a.Y) * k, a.Z + (b.Z - a.Z) * k, a.S + (b.S - a.S) * k, a.T + (b.T - a.T) * k, a.R + (b.R - a.R) * k, a.G + (b.G - a.G) * k, a.B + (b.B - a.B) * k, a.A + (b.A - a.A) * k);
    }

    /// <summary>
    /// Local holds x, y, z per vertex, Uvs two floats per vertex, Triangles three indices per
    /// triangle into one copy of the mesh.
    /// </summary>
    sealed record RopeMesh(float[] Local, float[] Uvs, int[] Triangles, SkinTexture? Texture);
    /// <summary>
    /// Solid, SeeThrough and Glow list mesh ids drawn with that blend; Pictures lists meshes whose
    /// animation's first frame retextures them; Facing lists meshes placed as camera-facing cards.
    /// </summary>
    sealed record VenueDraw(int[] Solid, int[] SeeThrough, int[] Glow, int[] Pictures, int[] Facing);

    /// <summary>
    /// Indexed by venue, 0 to 11, one entry per name in Names.
    /// </summary>
    static readonly VenueDraw[] Draws =
    {
        new(Ids((0, 0), (11, 24)), [], [69, 70], Ids((11, 24)), [64, 65, 67]),
        new(Ids((0, 0), (10, 13)), [50], [60, 61, 62], Ids((10, 12), (61, 62)), []),
        new([0, 10], [50], [], [], [60]),
        new(Ids((0, 0), (10, 12)), Ids((50, 54)), [60, 65, 66, 67], Ids((10, 12), (61, 64)), Ids((61, 64))),
        new(Ids((0, 0), (10, 12)), [50], [], Ids((10, 12), (60, 67)), Ids((51, 52), (60, 69))),
        new(Ids((0, 0), (10, 25)), [50, 51, 52], [60, 61, 62, 64, 65, 66], Ids((11, 25), (64, 66)), [67, 68, 69]),
        new(Ids((0, 0), (10, 11), (13, 20)), [50], Ids((61, 79)), Ids((11, 11), (13, 20), (62, 79)), []),
        new([0, 11, 12], [50], [61], [11, 12], [60]),
        new([0, 10], [], [60], [], []),
        new(Ids((0, 0), (10, 12)), [50], [61, 62], Ids((10, 12), (62, 69)), Ids((60, 60), (63, 69))),
        new(Ids((0, 0), (11, 15)), [50], [61, 62], Ids((11, 15)), [60]),
        new(Ids((0, 0), (11, 15)), [50], [61, 62], Ids((11, 15)), [60]),
    };

    // Per venue, a crowd member's start kind mapped to the clip and template entries it is posed from.
    static readonly Dictionary<int, (int Clip, int Template)>[] CrowdStart =
    {
        new() { [0] = (41, 3), [1] = (7, 0), [2] = (73, 4), [3] = (39, 1), [4] = (39, 1), [5] = (40, 2), [6] = (74, 5), [7] = (75, 6) },
        new() { [0] = (54, 2), [3] = (6, 0), [6] = (109, 5), [7] = (102, 4) },
        new() { [0] = (54, 2), [1] = (54, 2), [2] = (95, 3), [3] = (6, 0), [4] = (6, 0), [5] = (47, 1) },
        new() { [0] = (54, 2), [2] = (95, 3), [3] = (6, 0) },
        new() { [0] = (54, 2), [2] = (95, 3), [3] = (6, 0) },
        new() { [0] = (57, 2), [3] = (8, 0) },
        new() { [0] = (57, 2), [3] = (8, 0), [12] = (108, 6), [13] = (109, 7), [14] = (110, 7) },
        new() { [0] = (57, 2), [3] = (8, 0), [11] = (8, 0), [6] = (98, 3), [7] = (49, 1), [8] = (106, 4), [9] = (107, 5), [10] = (57, 2), [12] = (108, 6) },
        new(),
        new() { [0] = (57, 2), [3] = (8, 0) },
        new() { [0] = (57, 2), [3] = (8, 0), [12] = (108, 6) },
        new() { [0] = (57, 2), [3] = (8, 0), [12] = (108, 6) },
    };

    /// <summary>The room read by the scene's own names table: every named piece drawn from its mesh, the pieces that move or face the camera kept aside for At, and every other mesh of the scene drawn solid.</summary>
    static ArenaRing Marked(byte[] scene, TextureSet tex, ReadOnlySpan<byte> elf, int venue, List<Obj> objects, Dictionary<int, Obj> byId, ArenaMarks marks, byte[]? people, byte[]? clips, int sides = 4)
    {
        // Named pieces come from the table; other meshes are appended as solid, except ids
        // ArenaMarks reserves, ids already named, and any later object sharing an id with an
        // earlier one.
        var pieces = marks.Pieces.ToList();
        // Every mesh the scene carries that its names table does not:
        foreach (var o in objects.Where(o => o.Kind == Kind.Mesh && !ArenaMarks.Reserved(o.Id) && pieces.All(p => p.Part != o.Id) && byId[o.Id].Offset == o.Offset))
            pieces.Add(new(o.Id, ArenaBlend.Solid, false, null, null, false,
                Array.Empty<ArenaMarks.Copy>(), Array.Empty<ArenaMarks.Flip>()));
        // Still pieces go into one shared builder without cutting; moving pieces get builders of
        // their own below.
        var b = new Builder(false);
        var motions = new List<(ArenaMarks.Piece Piece, List<ArenaPart> Parts)>();
        var cardMotions = new List<(ArenaMarks.Piece Piece, ArenaMarks.Copy Card, List<ArenaPart> Parts)>();
        foreach (var q in pieces)
        {
            // A named piece whose part id is missing or not a mesh is dropped.
            if (byId.TryGetValue(q.Part, out var o) && o.Kind == Kind.Mesh)
            {
                if (q.Faces || q.Moves)
                {
                    // A piece that moves or faces the camera is kept aside, its parts tagged by slot.
                    var mb = new Builder(false);
                    // Parts are tagged with their slot so MovedPart can match a flip to the part
                    // it retextures.
                    Mesh(scene, o, tex, mb, q.Blend, null, true);
                    var parts = mb.Parts();
                    // A facing piece gets one card entry per copy, all sharing the same parts
                    // list.
                    if (q.Faces) foreach (var card in q.Copies) cardMotions.Add((q, card, parts));
                    else motions.Add((q, parts));
                }
                else Mesh(scene, o, tex, b, q.Blend);
            }
        }
        // The ringposts and their links, as on an unmarked scene:
        var ropes = new List<RopeMesh>();
        // The same post ids and rope id as ReadWhole, drawn into the shared builder.
        foreach (var o in objects)
            if ((o.Kind == Kind.Post && ((o.Id is >= 81 and <= 92) || IsCornerPiece(o.Id))) || (o.Kind == Kind.Skin && o.Id == 2))
            {
                if (o.Kind == Kind.Post) Post(scene, o, tex, b); else ropes.AddRange(Rope(scene, o, tex));
            }
        var places = sides == 6 ? SixSidedRopePlaces() : RopePlacesFrom(elf);
        var still = b.Parts();
        // Motion keeps the still parts and the texture set so At can rebuild the room for any step
        // count.
        var motion = new Motion(still, motions, cardMotions, tex);
        // Cards start empty because At lays them out; At(0) puts every moving piece at its
        // starting state.
        return new ArenaRing { Venue = venue, Parts = [.. RopeParts(ropes, places, null), .. still], RopePlaces = places, RopeSpring = scene.Length >= 0x14 ? F32(scene, 16) : .75, _still = still, _rope = ropes, _cards = [], _motion = motion }.WithCrowdOf(people is not null && clips is not null ? Crowd3D(people, clips, tex, venue) : []).At(0);
    }

    /// <summary>The pieces of a named scene that move: the still parts, the moving pieces, and the camera-facing cards with their placements.</summary>
    sealed record Motion(List<ArenaPart> BaseStill, List<(ArenaMarks.Piece Piece, List<ArenaPart> Parts)> Live, List<(ArenaMarks.Piece Piece, ArenaMarks.Copy Card, List<ArenaPart> Parts)> LiveCards, TextureSet Tex);
    /// <summary>
    /// Set only on rings read through a names table; other rings have none, so At returns them
    /// unchanged.
    /// </summary>
    Motion? _motion;

    /// <summary>Whether the room has pieces that scroll, slide or flip over time.</summary>
    public bool Moves => _motion is { } m && (m.Live.Count > 0 || m.LiveCards.Any(c => c.Piece.Moves));

    /// <summary>The room at a number of steps: the moving pieces scrolled, slid and flipped to that time, and the cards laid out again for Facing.</summary>
    public ArenaRing At(double steps)
    {
        if (_motion is not { } m) return this;
        // Each call starts again from the still parts, not from the last At result, so steps is an
        // absolute time.
        var moved = new List<ArenaPart>(m.BaseStill);
        foreach (var (piece, parts) in m.Live)
            foreach (var part in parts) moved.Add(MovedPart(piece, part, steps, null, m.Tex));
        // OrderBy is stable, so parts keep their order within a blend while moved parts join the
        // still ones of their blend.
        var all = moved.OrderBy(p => p.Blend).ToList();
        var cards = new List<(ArenaPart Part, float X, float Y, float Z)>();
        // Each card's parts are moved with the copy's own start time, then stored with the copy's
        // point for Facing.
        foreach (var (piece, copy, parts) in m.LiveCards)
            foreach (var pt in parts) cards.Add((MovedPart(piece, pt, steps, copy.Start, m.Tex), (float)copy.X, (float)copy.Y, (float)copy.Z));
        // The leading parts are rope, bent or not: with 3 rope parts and 10 still ones, the first
        // 3 are kept.
        var still = Parts.Count - _still.Count;
        // _still becomes the rebuilt list so the rope count stays Parts.Count - _still.Count for
        // the next At or Bent.
        return new ArenaRing { Venue = Venue, Parts = [.. Parts.Take(still), .. all], RopePlaces = RopePlaces, RopeSpring = RopeSpring, _still = all, _rope = _rope, _cards = cards, Crowd = Crowd, CrowdLightSets = CrowdLightSets, CrowdPlaces = CrowdPlaces, _motion = m };
    }

    static ArenaPart MovedPart(ArenaMarks.Piece piece, ArenaPart part, double steps, double? copyStart, TextureSet tex)
    {
        var texture = part.Texture;
        // A card uses its piece's first flip with the copy's start; any other part uses the flip
        // whose slot is its own.
        var flip = copyStart.HasValue ? piece.Flips.FirstOrDefault() : piece.Flips.FirstOrDefault(f => f.Slot == part.Slot);
        // For a card, the first flip still applies only when its slot matches the part's.
        if (flip is not null && (!copyStart.HasValue || flip.Slot == part.Slot))
        {
            var frame = ArenaMarks.FrameAt(flip, ArenaMarks.ClockAt(flip, copyStart ?? flip.Start, steps));
            // The frame's TEX0 value is looked up in the ring's texture set; a miss keeps the
            // part's current texture.
            texture = tex.Get(ArenaMarks.FrameTex0(flip.Width, flip.Height, flip.Bits, frame.Picture, frame.Palette)) ?? texture;
        }
        var uvs = part.Uvs;
        if (piece.Scroll is { } scroll)
        {
            var (su, sv) = scroll;
            if (su != 0 || sv != 0)
            {
                // Only the fractional offset is kept: su 0.3 at step 5 gives 1.5, a shift of 0.5;
                // a negative product such as -0.25 becomes 0.75.
                var du = su * steps - Math.Floor(su * steps);
                var dv = sv * steps - Math.Floor(sv * steps);
                uvs = new float[part.Uvs.Length];
                for (var i = 0; i < uvs.Length; i += 2)
                {
                    uvs[i] = (float)(part.Uvs[i] + du);
                    uvs[i + 1] = (float)(part.Uvs[i + 1] + dv);
                }
            }
        }
        var positions = part.Positions;
        if (piece.Slide is { } slide)
        {
            var (dx, dy, dz, speed) = slide;
            var length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // The piece runs back and forth along the direction over its length: with length 10
            // and speed 1, step 13 gives t 13 and along 7, on its way back.
            var t = speed * steps % (2 * length);
            var along = t < length ? t : 2 * length - t;
            positions = new float[part.Positions.Length];
            for (var i = 0; i < positions.Length; i += 3)
            {
                // The direction over its length is a unit vector, so along is a distance in scene
                // units.
                positions[i] = (float)(part.Positions[i] + dx / length * along);
                positions[i + 1] = (float)(part.Positions[i + 1] + dy / length * along);
                positions[i + 2] = (float)(part.Positions[i + 2] + dz / length * along);
            }
        }
        // Colours and triangles are shared with the source part; positions and uvs are new arrays
        // only when moved.
        return new ArenaPart { Positions = positions, Uvs = uvs, Colors = part.Colors, Triangles = part.Triangles, Texture = texture, Blend = part.Blend, Slot = part.Slot };
    }

    /// <summary>
    /// Splits the crowd tuples into the three parallel lists, keeping everything else.
    /// </summary>
    ArenaRing WithCrowdOf(List<(PosedModel Model, int LightSet, Vec3d Place)> crowd) =>
        new() { Venue = Venue, Parts = Parts, RopePlaces = RopePlaces, RopeSpring = RopeSpring, _still = _still, _rope = _rope, _cards = _cards, Crowd = crowd.Select(c => c.Model).ToList(), CrowdLightSets = crowd.Select(c => c.LightSet).ToList(), CrowdPlaces = crowd.Select(c => c.Place).ToList(), _motion = _motion };

    /// <summary>
    /// Replaces only the models; the light sets and places of the earlier crowd stay.
    /// </summary>
    public ArenaRing WithCrowd(IReadOnlyList<PosedModel> crowd) =>
        new() { Venue = Venue, Parts = Parts, RopePlaces = RopePlaces, RopeSpring = RopeSpring, _still = _still, _rope = _rope, _cards = _cards, Crowd = crowd, CrowdLightSets = CrowdLightSets, CrowdPlaces = CrowdPlaces, _motion = _motion };

    /// <summary>The crowd: each member of the people file posed from its template and clip, placed by its own matrix.</summary>
    static List<(PosedModel Model, int LightSet, Vec3d Place)> Crowd3D(byte[] aud, byte[] pak, TextureSet tex, int venue)
    {
        // Both files are little-endian: the people file has its magic, a count at 8 and 112-byte
        // records from 16; the clips file has an entry count at 8 and an offset table from 12.
        var crowd = new List<(PosedModel Model, int LightSet, Vec3d Place)>();
        if (aud.Length < 16 || pak.Length < 16 || !aud.AsSpan(0, 4).SequenceEqual("AUD "u8)) return crowd;
        // The stated count is capped by how many records fit: a file of 16 + 250 bytes holds 2.
        var count = Math.Min(I32(aud, 8), (aud.Length - 16) / 112);
        var entries = I32(pak, 8);
        // Each table offset is relative to its own slot; an index outside the table, or a slot
        // past the end, gives -1.
        int Entry(int index) => index < 0 || index >= entries || 12 + 4 * index + 4 > pak.Length ? -1 : 12 + 4 * index + I32(pak, 12 + 4 * index);
        // Keyed by model offset and template offset, so members sharing both are read and textured
        // once.
        var models = new Dictionary<(int, int), ((Skeleton Skeleton, Matrix4x4[] Binds, ModelPiece Piece)? Part, TemplateBone[] Bones, SkinTexture? Texture)>();
        for (var e = 0; e < count; e++)
        {
            var at = 16 + 112 * e;
            // The model's offset is relative to the record's start.
            var model = at + I32(aud, at);
            int templateIndex = BinaryPrimitives.ReadInt16LittleEndian(aud.AsSpan(at + 106));
            int clipIndex = BinaryPrimitives.ReadInt16LittleEndian(aud.AsSpan(at + 88));
            // When the venue's table maps the record's start kind, the short at +92, its clip and
            // template indexes replace the record's own.
            if (venue is >= 0 and < 12 && CrowdStart[venue].TryGetValue(BinaryPrimitives.ReadInt16LittleEndian(aud.AsSpan(at + 92)), out var start))
                (clipIndex, templateIndex) = start;
            var templateAt = Entry(templateIndex);
            var clipAt = Entry(clipIndex);
            // A model outside the file or a missing template skips the member; a missing clip only
            // leaves the pose empty.
            if (model < 16 || model + 16 > aud.Length || templateAt < 0) continue;
            if (!models.TryGetValue((model, templateAt), out var cached))
            {
                var bones = WrsModel.ReadTemplate(pak, templateAt);
                var part = WrsModel.ReadPart(aud, model, bones);
                SkinTexture? texture = null;
                if (part.HasValue)
                {
                    var head = (int)U32(aud, model);
                    var size = (int)U32(aud, model + 4);
                    if ((long)model + head + size <= aud.Length)
                    {
                        // The texture comes from the model's register list: the first of the first
                        // seven registers whose tag word is 6 or 7.
                        var (_, regs, regCount, _) = Stream(aud, model + head, model + head + size);
                        for (var r = 0; regs >= 0 && r < Math.Min(7, regCount) && texture == null; r++)
                            if (U64(aud, regs + 16 * r + 8) is 6 or 7) texture = tex.Get(U64(aud, regs + 16 * r));
                    }
                }
                models[(model, templateAt)] = cached = (part, bones, texture);
            }
            // Members whose part or piece could not be read are skipped; the cache holds that
            // failure too.
            if (cached.Part is not { } posed || posed.Piece is not { } piece) continue;
            var template = cached.Bones;
            // One pose slot per skeleton bone; bones the clip does not touch stay null.
            var poses = new BonePose?[posed.Skeleton.Count];
            if (clipAt >= 0 && clipAt + 16 <= pak.Length)
            {
                // A clip starts with its frame count and a frame's size in 4-byte words; frame
                // data begins 16 bytes in.
                var frames = I32(pak, clipAt);
                var stride = I32(pak, clipAt + 4);
                // The frame is the float at record offset 80, truncated and clamped: 7.9 in a
                // 5-frame clip gives frame 4.
                var frame = Math.Clamp((int)F32(aud, at + 80), 0, Math.Max(0, frames - 1));
                // With stride 40, frame 2 starts 320 bytes after the data start.
                var read = clipAt + 16 + frame * stride * 4;
                var end = Math.Min(pak.Length, read + stride * 4);
                for (var b = 0; b < template.Length && b < poses.Length; b++)
                {
                    // Flag bit 1 reads a quaternion and bit 2 a position, 16 bytes each in that
                    // order; a flagless bone keeps a null pose, and data running past the frame
                    // leaves rest values.
                    var flags = template[b].Flags;
                    if (flags == 0) continue;
                    Quat? rotation = null;
                    var position = template[b].RestPosition;
                    if ((flags & 1) != 0 && read + 16 <= end)
                    {
                        rotation = new Quat(F32(pak, read), F32(pak, read + 4), F32(pak, read + 8), F32(pak, read + 12));
                        read += 16;
                    }
                    if ((flags & 2) != 0 && read + 16 <= end)
                    {
                        position = new Vec3d(F32(pak, read), F32(pak, read + 4), F32(pak, read + 8));
                        read += 16;
                    }
                    poses[b] = new BonePose(rotation, position);
                }
            }
            var world = PoseEngine.Build(posed.Skeleton, poses).World;
            // The member's placement: rows at record offsets 16, 32, 48 and 64, three floats each,
            // with the last column fixed so the matrix is affine.
            var place = new Matrix4x4(
                F32(aud, at + 16), F32(aud, at + 20), F32(aud, at + 24), 0,
                F32(aud, at + 32), F32(aud, at + 36), F32(aud, at + 40), 0,
                F32(aud, at + 48), F32(aud, at + 52), F32(aud, at + 56), 0,
                F32(aud, at + 64), F32(aud, at + 68), F32(aud, at + 72), 1);
            var skin = new Matrix4x4[world.Length];
            for (var k = 0; k < skin.Length; k++)
            {
                var m = world[k].M;
                // With System.Numerics row vectors, a vertex goes through the bind matrix, then
                // the bone's world matrix, then the placement.
                skin[k] = posed.Binds[k] * new Matrix4x4((float)m[0], (float)m[1], (float)m[2], (float)m[3], (float)m[4], (float)m[5], (float)m[6], (float)m[7], (float)m[8], (float)m[9], (float)m[10], (float)m[11], (float)m[12], (float)m[13], (float)m[14], (float)m[15]) * place;
            }
            var n = piece.Vertices.Length;
            var positions = new float[n * 3];
            var normals = new float[n * 3];
            var uvs = new float[n * 2];
            for (var v = 0; v < n; v++)
            {
                var vertex = piece.Vertices[v];
                Vector3 sum = default, normal = default;
                // Weights are summed as given; entries naming a bone outside the skeleton are
                // dropped without rescaling the rest.
                foreach (var (bone, weight) in piece.Skin[v])
                    if (bone >= 0 && bone < skin.Length)
                    {
                        sum += Vector3.Transform(new Vector3(vertex.X, vertex.Y, vertex.Z), skin[bone]) * weight;
                        normal += Vector3.TransformNormal(new Vector3(vertex.Nx, vertex.Ny, vertex.Nz), skin[bone]) * weight;
                    }
                // A vertex with no usable weight keeps a zero normal instead of being divided by
                // zero.
                if (normal.LengthSquared() > 0) normal = Vector3.Normalize(normal);
                (positions[3 * v], positions[3 * v + 1], positions[3 * v + 2]) = (sum.X, sum.Y, sum.Z);
                (normals[3 * v], normals[3 * v + 1], normals[3 * v + 2]) = (normal.X, normal.Y, normal.Z);
                (uvs[2 * v], uvs[2 * v + 1]) = (vertex.U, vertex.V);
            }
            // The light set is the unsigned short at record offset 94, and the place is the
            // placement's translation row.
            crowd.Add((new PosedModel { Positions = positions, Normals = normals, Uvs = uvs, Triangles = piece.Triangles, FirstTranslucent = piece.Triangles.Length, Texture = cached.Texture }, BinaryPrimitives.ReadUInt16LittleEndian(aud.AsSpan(at + 94)), new Vec3d(place.M41, place.M42, place.M43)));
        }
        return crowd;
    }

    public int FacingCount => _cards.Count;

    /// <summary>The room with its cards turned to face along the given view direction, each at its own placement.</summary>
    public ArenaRing Facing(Vec3d forward)
    {
        // With no cards, the ring comes back as it is.
        if (_cards.Count == 0) return this;
        // The yaw turns a card's local +Z against the view direction: forward (0, 0, -1) gives 0
        // and no turn, forward (1, 0, 0) gives -90°, turning +Z to -X.
        var yaw = Math.Atan2(-forward.X, -forward.Z);
        var cos = Math.Cos(yaw);
        var sin = Math.Sin(yaw);
        var rotated = new List<ArenaPart>(_cards.Count);
        foreach (var c in _cards)
        {
            var part = c.Item1;
            var x0 = c.Item2;
            var y0 = c.Item3;
            var z0 = c.Item4;
            var pos = new float[part.Positions.Length];
            for (var i = 0; i < pos.Length; i += 3)
            {
                double x = part.Positions[i], y = part.Positions[i + 1], z = part.Positions[i + 2];
                // The same turn about the vertical axis as the rope, then a move to the card's
                // placement.
                pos[i] = (float)(x * cos + z * sin + x0);
                pos[i + 1] = (float)(y + y0);
                pos[i + 2] = (float)(-x * sin + z * cos + z0);
            }
            rotated.Add(new ArenaPart { Positions = pos, Uvs = part.Uvs, Colors = part.Colors, Triangles = part.Triangles, Texture = part.Texture, Blend = part.Blend });
        }
        // Cards are appended after all other parts; the result holds no cards or motion of its
        // own, so Facing or At on it returns it as it is.
        return new ArenaRing { Venue = Venue, Parts = [.. Parts, .. rotated], RopePlaces = RopePlaces, RopeSpring = RopeSpring, _still = _still, _rope = _rope, Crowd = Crowd, CrowdLightSets = CrowdLightSets, CrowdPlaces = CrowdPlaces };
    }

    /// <summary>
    /// Three runs of sixteen ids, 1000-1015, 1020-1035 and 1040-1055; ids in the gaps are not
    /// corner pieces.
    /// </summary>
    public static bool IsCornerPiece(int id) => id is >= 1000 and <= 1015 or >= 1020 and <= 1035 or >= 1040 and <= 1055;

    static IEnumerable<(int Mesh, int Anim, List<int> Mats)> BbdEntries(byte[] d, int o)
    {
        // A BBD block has its entry count at +8 and animation count at +12, then one offset slot
        // per entry followed by one per animation.
        int entries = (int)U32(d, o + 8), anims = (int)U32(d, o + 12);
        for (var k = 0; k < entries && o + 16 + 4 * k + 4 <= d.Length; k++)
        {
            var at = o + 16 + 4 * k;
            // Offsets are relative to their own slot, with the low two bits cleared.
            var entry = at + ((int)U32(d, at) & ~3);
            if (entry < 0 || entry + 16 > d.Length) continue;
            // An entry holds its mesh id at 0, its animation index at 4 and its matrix count at
            // 12, with 28-byte matrix records from 16.
            var count = I32(d, entry + 12);
            var anim = I32(d, entry + 4);
            var mats = new List<int>();
            // Records past the scene's end are not listed, so a count larger than the data
            // shortens the list.
            for (var h = 0; h < count && entry + 16 + 28 * (h + 1) <= d.Length; h++) mats.Add(entry + 16 + 28 * h);
            var animAt = -1;
            if (anim >= 0 && anim < anims)
            {
                // Animation slots follow the entry slots; an index outside the animation count
                // leaves animAt at -1.
                var i = o + 16 + 4 * (entries + anim);
                if (i + 4 <= d.Length) animAt = i + ((int)U32(d, i) & ~3);
            }
            yield return (I32(d, entry), animAt, mats);
        }
    }

    /// <summary>
    /// Builds a TEX0 value for an animation's first frame, so TextureSet decodes it like any other
    /// texture.
    /// </summary>
    static (int Atlas, ulong Tex0)? FirstFrame(byte[] d, int a)
    {
        // Floor of log2, capped at 15: 64 gives 6, 100 gives 6, 1 gives 0.
        static uint Log2(int v)
        {
            uint l = 0;
            while ((1 << ((int)l + 1)) <= v && l < 15) l++;
            return l;
        }
        // An animation needs room for its 40-byte head and a frame count of at least one.
        if (a < 0 || a + 28 + 12 > d.Length || I32(d, a + 24) < 1) return null;
        int atlas = I32(d, a), width = I32(d, a + 12), height = I32(d, a + 16), depth = I32(d, a + 20);
        uint block = U32(d, a + 28), palette = U32(d, a + 32);
        // Depths map onto pixel-format codes; an unlisted depth falls to PsmCt32.
        var psm = depth switch { 16 => 2, 8 => PsmT8, 4 => PsmT4, 24 => 1, _ => PsmCt32 };
        uint tw = Log2(width), th = Log2(height);
        // Buffer width in units of 64 texels, rounded up: width 100 gives 2.
        var bufferWidth = (uint)((width + 63) >>> 6);
        // Low word: block in bits 0-13, buffer width from 14, format from 20, width log from 26,
        // the height log's low two bits from 30; the high word holds the rest of the height log
        // and the palette block from bit 37 overall, where Decode reads them.
        var low = block | bufferWidth << 14 | (uint)psm << 20 | tw << 26 | th << 30;
        var high = th >> 2 | 0x20000004u | palette << 5;
        return (atlas, low | (ulong)high << 32);
    }

    /// <summary>
    /// Little-endian reads at an offset; a span too short for the value throws, which SidesOf
    /// catches to answer four.
    /// </summary>
    static uint U32(ReadOnlySpan<byte> d, int o) => BinaryPrimitives.ReadUInt32LittleEndian(d[o..]);
    static int I32(ReadOnlySpan<byte> d, int o) => BinaryPrimitives.ReadInt32LittleEndian(d[o..]);
    static ulong U64(ReadOnlySpan<byte> d, int o) => BinaryPrimitives.ReadUInt64LittleEndian(d[o..]);
    static float F32(ReadOnlySpan<byte> d, int o) => BinaryPrimitives.ReadSingleLittleEndian(d[o..]);

    static List<Obj> Directory(byte[] d)
    {
        // The count at offset 0 gives 8-byte entries from 0x14: an id, then an offset measured
        // from that offset field itself, at 0x18 + 8 * g.
        var count = (int)U32(d, 0);
        var entries = new List<(int Id, int At)>();
        for (var g = 0; g < count; g++) entries.Add((I32(d, 0x14 + 8 * g), 0x18 + 8 * g + (int)U32(d, 0x18 + 8 * g)));
        // Sorting by offset lets each extent run to the next object: objects at 0x100 and 0x400
        // give the first an extent of 0x300.
        entries.Sort((a, b) => a.At.CompareTo(b.At));
        var objects = new List<Obj>();
        for (var h = 0; h < entries.Count; h++)
        {
            var (id, at) = entries[h];
            var extent = (h + 1 < entries.Count ? entries[h + 1].At : d.Length) - at;
            objects.Add(new Obj(id, at, extent, Classify(d, at, extent, id)));
        }
        return objects;
    }

    static Kind Classify(ReadOnlySpan<byte> d, int o, int ext, int id)
    {
        // Tests run in order and the first match wins, so the tags come before the shape checks
        // and posts are tried last.
        if (d.Slice(o, 4).SequenceEqual("BBD "u8)) return Kind.Bbd;
        if (d.Slice(o, 4).SequenceEqual("LIT "u8)) return Kind.Lit;
        var quads = U32(d, o);
        // A mesh has a quad count, 124 zero bytes after it, and a 128-byte head plus 16 bytes per
        // quad inside its extent.
        if (quads > 0 && (long)(128ul + quads * 16ul) <= ext && !d.Slice(o + 4, 124).ContainsAnyExcept((byte)0)) return Kind.Mesh;
        uint head = U32(d, o), size = U32(d, o + 4), regs = U32(d, o + 8), zero = U32(d, o + 12);
        // A skinned object has head, size and register count at 0, 4 and 8, a zero word at 12, a
        // body inside its extent, and a fixed eight-byte pattern where the body starts.
        if (head > 0 && head < ext && head + size <= ext && zero == 0 && regs > 0 && regs < 64 && d.Slice(o + (int)head, 8).SequenceEqual(new byte[] { 0, 1, 0, 3, 0, 1, 0, 2 })) return Kind.Skin;
        if ((id is >= 81 and <= 96) || IsCornerPiece(id))
        {
            uint verts = U32(d, o), tris = U32(d, o + 4);
            // A post has vertex and triangle counts, a 16-byte head, 64 bytes per vertex and 6 per
            // triangle.
            if ((long)(16ul + 64ul * verts + 6ul * tris) <= ext) return Kind.Post;
        }
        return Kind.Other;
    }

    static IEnumerable<int> BbdPlaced(byte[] d, int o)
    {
        // Same layout as BbdEntries; an id is yielded once per entry with at least one matrix, so
        // it may repeat.
        var entries = (int)U32(d, o + 8);
        for (var k = 0; k < entries; k++)
        {
            var at = o + 16 + 4 * k;
            var entry = at + ((int)U32(d, at) & ~3);
            if (I32(d, entry + 12) > 0) yield return I32(d, entry);
        }
    }

    /// <summary>
    /// Walks 32-bit command words from s to e: bytes 0-1 are an immediate, byte 2 a count, byte 3
    /// the command with its top bit ignored.
    /// </summary>
    static (List<Batch> Batches, int Regs, int RegCount, ulong Flags) Stream(ReadOnlySpan<byte> d, int s, int e)
    {
        var batches = new List<Batch>();
        int regs = -1, regCount = 0, pending = -1;
        ulong flags = 0;
        var h = s;
        while (h + 4 <= e)
        {
            int imm = d[h] | d[h + 1] << 8, num = d[h + 2], cmd = d[h + 3] & 0x7F;
            if (cmd >= 0x60)
            {
                // Commands from 0x60 carry packed data: vn and vl give components per element and
                // bits per component, so 4 elements at vn 3, vl 0 take 4 * 4 * 32 / 8 = 64 bytes,
                // rounded up to a multiple of 4.
                int vn = cmd >> 2 & 3, vl = cmd & 3;
                var count = num == 0 ? 256 : num;
                var size = count * (vn + 1) * (32 >> vl) / 8 + 3 & ~3;
                var addr = imm & 0x3FF;
                var data = h + 4;
                // Only four-component 32-bit data is looked at: bit 15 of the immediate at address
                // 0 marks pending batch data, one element at address 2 gives the flags, and
                // address 57 gives the register list, one 16-byte register per element.
                if (vn == 3 && vl == 0)
                {
                    if ((imm >> 15 & 1) == 1 && addr == 0) pending = data;
                    else if (addr == 2 && count == 1) flags = U64(d, data);
                    else if (addr == 57) { regs = data; regCount = count; }
                }
                h = data + size;
            }
            else
            {
                // An unknown command ends the walk, keeping what was found so far.
                if (cmd is not (<= 7 or 16 or 17 or 19 or 20 or 21 or 23 or 32 or 48 or 49 or 74 or 80 or 81)) break;
                // Extra bytes after the command word: one word for 32, 16 bytes for 48 and 49,
                // count * 8 for 74 and immediate * 16 for 80 and 81, with zero meaning 256 or
                // 65536.
                h += 4 + cmd switch
                {
                    32 => 4,
                    48 or 49 => 16,
                    74 => (num == 0 ? 256 : num) * 8,
                    80 or 81 => (imm == 0 ? 65536 : imm) * 16,
                    _ => 0,
                };
                // Command 20 or 21 with a non-zero immediate closes the pending data into a batch
                // with that immediate as Prog; Top goes 512, 256, 512 by how many batches came
                // before.
                if (cmd is 20 or 21 && imm != 0 && pending >= 0)
                {
                    batches.Add(new Batch(pending, imm, batches.Count % 2 == 0 ? 512 : 256));
                    pending = -1;
                }
            }
        }
        return (batches, regs, regCount, flags);
    }

    static void Mesh(byte[] d, Obj o, TextureSet tex, Builder b, ArenaBlend? blendAs = null, Dictionary<int, ulong>? frames = null, bool tagSlots = false)
    {
        // The quad count at the object's start sets the stream's length after the 128-byte head.
        var count = (int)U32(d, o.Offset);
        var (batches, regs, regCount, flags) = Stream(d, o.Offset + 128, o.Offset + 128 + count * 16);
        // Bit 53 of the flags marks translucency: such meshes glow for ids 60 to 79 and are
        // see-through otherwise, unless blendAs overrides.
        var translucent = (flags >> 53 & 1) == 1;
        var blend = blendAs ?? (translucent ? (o.Id is >= 60 and <= 79 ? ArenaBlend.Glow : ArenaBlend.SeeThrough) : ArenaBlend.Solid);
        foreach (var batch in batches)
        {
            // Only batches closed with Prog 12 are read as mesh geometry.
            if (batch.Prog != 12) continue;
            var strips = (int)U32(d, batch.At + 32);
            var lists = (int)U32(d, batch.At + 36);
            var nv = (int)U32(d, batch.At + 40);
            // The slot is the word at +44 less 64; it picks both a frame override and the register
            // giving the texture.
            var slot = (int)U32(d, batch.At + 44) - 64;
            SkinTexture? texture = null;
            if (frames != null && frames.TryGetValue(slot, out var frame)) texture = tex.Get(frame);
            else if (regs >= 0 && slot >= 0 && slot < regCount - 7 && U64(d, regs + 112 + 16 * slot + 8) is 6 or 7) texture = tex.Get(U64(d, regs + 112 + 16 * slot));
            var at = batch.At + 48;
            var verts = new Vert[nv];
            for (var x = 0; x < nv; x++)
            {
                var y = at + 48 * x;
                // A vertex is 48 bytes: S and T at 0 and 4, colour at 16-28, position at 32-40.
                verts[x] = new Vert(F32(d, y + 32), F32(d, y + 36), F32(d, y + 40), F32(d, y), F32(d, y + 4), F32(d, y + 16) / 128f, F32(d, y + 20) / 128f, F32(d, y + 24) / 128f, F32(d, y + 28) / 128f);
            }
            var first = batch.Top + 3;
            Strips(d, at + 48 * nv, strips, lists, a =>
            {
                // Stored indices are addresses from Top + 3 in steps of 3: with Top 512, 515 is
                // vertex 0 and 518 vertex 1, while 516 or anything below 515 gives -1 and drops
                // its triangles.
                var i = (int)a - first;
                return i < 0 || i % 3 != 0 || i / 3 >= nv ? -1 : i / 3;
            }, verts, texture, blend, b, tagSlots ? slot : -1);
        }
    }

    static void Strips(ReadOnlySpan<byte> d, int w, int ns, int nl, Func<uint, int> index, Vert[] verts, SkinTexture? t, ArenaBlend blend, Builder b, int slot = -1) =>
        StripTriangles(d, w, ns, nl, index, (x, y, z) => b.Add(t, blend, verts[x], verts[y], verts[z], slot));

    /// <summary>
    /// Strips come first, each a word count then that many words, and every three consecutive
    /// indices emit a triangle with no winding flip; lists follow at three words per triangle; a
    /// triangle with any -1 index is dropped.
    /// </summary>
    static void StripTriangles(ReadOnlySpan<byte> d, int w, int ns, int nl, Func<uint, int> index, Action<int, int, int> emit)
    {
        for (var s = 0; s < ns; s++)
        {
            var n = (int)U32(d, w);
            w += 4;
            var strip = new int[n];
            for (var i = 0; i < n; i++) strip[i] = index(U32(d, w + 4 * i));
            w += 4 * n;
            for (var i = 0; i + 2 < n; i++)
                if (strip[i] >= 0 && strip[i + 1] >= 0 && strip[i + 2] >= 0) emit(strip[i], strip[i + 1], strip[i + 2]);
        }
        for (var l = 0; l < nl; l++)
        {
            var a = index(U32(d, w));
            var b = index(U32(d, w + 4));
            var c = index(U32(d, w + 8));
            w += 12;
            if (a >= 0 && b >= 0 && c >= 0) emit(a, b, c);
        }
    }

    static void Post(byte[] d, Obj o, TextureSet tex, Builder b)
    {
        // A post holds vertex and triangle counts, one TEX0 value at +8 for the whole post, then
        // 64-byte vertices and 6-byte triangles.
        var nv = (int)U32(d, o.Offset);
        var nt = (int)U32(d, o.Offset + 4);
        var texture = tex.Get(U64(d, o.Offset + 8));
        var verts = new Vert[nv];
        for (var h = 0; h < nv; h++)
        {
            var i = o.Offset + 16 + 64 * h;
            // S, T and colour sit where a mesh vertex has them, but the position is at 48-56.
            verts[h] = new Vert(F32(d, i + 48), F32(d, i + 52), F32(d, i + 56), F32(d, i), F32(d, i + 4), F32(d, i + 16) / 128f, F32(d, i + 20) / 128f, F32(d, i + 24) / 128f, F32(d, i + 28) / 128f);
        }
        var at = o.Offset + 16 + 64 * nv;
        for (var j = 0; j < nt; j++)
        {
            int k = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at + 6 * j));
            int l = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at + 6 * j + 2));
            int m = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at + 6 * j + 4));
            // Triangles naming a vertex past the count are dropped.
            if (k < nv && l < nv && m < nv) b.Add(texture, ArenaBlend.Solid, verts[k], verts[l], verts[m]);
        }
    }

    static List<RopeMesh> Rope(byte[] d, Obj o, TextureSet tex)
    {
        var meshes = new List<RopeMesh>();
        // Head and size place the command stream relative to the object, as Classify checked.
        var head = (int)U32(d, o.Offset);
        var size = (int)U32(d, o.Offset + 4);
        var (batches, regs, regCount, _) = Stream(d, o.Offset + head, o.Offset + head + size);
        SkinTexture? texture = null;
        // Unlike the crowd, this loop goes on after a match, so the last of the first seven
        // registers with tag 6 or 7 gives the rope texture.
        for (var j = 0; regs >= 0 && j < Math.Min(7, regCount); j++)
            if (U64(d, regs + 16 * j + 8) is 6 or 7) texture = tex.Get(U64(d, regs + 16 * j));
        foreach (var batch in batches)
        {
            // Only batches closed with Prog 11 hold rope geometry, and each becomes its own rope
            // mesh.
            if (batch.Prog != 11) continue;
            var plain = (int)U32(d, batch.At);
            var wide = (int)U32(d, batch.At + 4);
            var strips = (int)U32(d, batch.At + 8);
            // Only the low 15 bits of the list count are used.
            var lists = (int)U32(d, batch.At + 12) & 0x7FFF;
            var at = batch.At + 16;
            var rows = new Dictionary<int, int>();
            var local = new List<float>();
            var uvs = new List<float>();
            for (var w = 0; w < plain + wide; w++)
            {
                // Plain vertices are 48 bytes and wide ones 64, plain first; both keep S and T at
                // 0 and 4 and the position at 32-40.
                var v = w < plain ? at + 48 * w : at + 48 * plain + 64 * (w - plain);
                // Each vertex is filed under the address the strips use: with Top 256 and two
                // plain vertices, those are 257 and 260, and the wide ones after them 263 and 267.
                rows[w < plain ? batch.Top + 1 + 3 * w : batch.Top + 1 + 3 * plain + 4 * (w - plain)] = local.Count / 3;
                local.AddRange(new[] { F32(d, v + 32), F32(d, v + 36), F32(d, v + 40) });
                uvs.AddRange(new[] { F32(d, v), F32(d, v + 4) });
            }
            var tris = new List<int>();
            // Triangles index this batch's own vertex list, in the order the vertices were read.
            StripTriangles(d, at + 48 * plain + 64 * wide, strips, lists,
                a => rows.TryGetValue((int)a, out var row) ? row : -1,
                (x, y, z) => tris.AddRange(new[] { x, y, z }));
            meshes.Add(new RopeMesh(local.ToArray(), uvs.ToArray(), tris.ToArray(), texture));
        }
        return meshes;
    }

    /// <summary>
    /// With cut set, every triangle is clipped to |x| and |z| at most Reach and y at most Ceiling;
    /// nothing is cut below.
    /// </summary>
    sealed class Builder(bool cut = true)
    {
        /// <summary>
        /// One part per slot, texture and blend; slot stays -1 unless the caller tags it.
        /// </summary>
        readonly Dictionary<(int Slot, SkinTexture? Texture, ArenaBlend Blend), (List<float> Positions, List<float> Uvs, List<float> Colors, List<int> Triangles)> _parts = new();

        public void Add(SkinTexture? t, ArenaBlend blend, Vert a, Vert b, Vert c, int slot = -1)
        {
            // A triangle with any vertex beyond 100000 along x is dropped before clipping.
            if (Math.Max(Math.Abs(a.X), Math.Max(Math.Abs(b.X), Math.Abs(c.X))) > 100000) return;
            List<Vert> poly = [a, b, c];
            if (cut)
            {
                // Each Cut keeps the side where its function is non-negative, so a point at x = 90
                // fails Reach - x and is clipped away.
                poly = Cut(poly, v => Reach - v.X);
                poly = Cut(poly, v => v.X + Reach);
                poly = Cut(poly, v => Reach - v.Z);
                poly = Cut(poly, v => v.Z + Reach);
                poly = Cut(poly, v => Ceiling - v.Y);
            }
            // A triangle wholly outside the box leaves fewer than three vertices and adds nothing.
            if (poly.Count < 3) return;
            if (!_parts.TryGetValue((slot, t, blend), out var part))
                _parts[(slot, t, blend)] = part = (new List<float>(), new List<float>(), new List<float>(), new List<int>());
            var first = part.Positions.Count / 3;
            foreach (var v in poly)
            {
                part.Positions.AddRange(new[] { v.X, v.Y, v.Z });
                part.Uvs.AddRange(new[] { v.S, v.T });
                part.Colors.AddRange(new[] { v.R, v.G, v.B, v.A });
            }
            // The clipped polygon is fanned from its first vertex: a quad yields two triangles, a
            // pentagon three.
            for (var k = 1; k + 1 < poly.Count; k++) part.Triangles.AddRange(new[] { first, first + k, first + k + 1 });
        }

        static List<Vert> Cut(List<Vert> poly, Func<Vert, double> inside)
        {
            // Fewer than three vertices is already empty, so it passes through.
            if (poly.Count < 3) return poly;
            var result = new List<Vert>(poly.Count + 2);
            for (var i = 0; i < poly.Count; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Count];
                var da = inside(a);
                var db = inside(b);
                if (da >= 0) result.Add(a);
                // The new vertex sits where the function crosses zero: da 5 and db -10 give k =
                // 1/3 from a toward b.
                if (da >= 0 != db >= 0) result.Add(Vert.Lerp(a, b, (float)(da / (da - db))));
            }
            return result;
        }

        /// <summary>
        /// Ordered by blend value; OrderBy is stable, so groups of one blend keep the order they
        /// were first used in.
        /// </summary>
        public List<ArenaPart> Parts() =>
            _parts.OrderBy(kv => kv.Key.Blend)
                .Select(kv => new ArenaPart { Positions = kv.Value.Positions.ToArray(), Uvs = kv.Value.Uvs.ToArray(), Colors = kv.Value.Colors.ToArray(), Triangles = kv.Value.Triangles.ToArray(), Texture = kv.Key.Texture, Blend = kv.Key.Blend, Slot = kv.Key.Slot })
                .ToList();
    }

    sealed class TextureSet
    {
        /// <summary>
        /// The raw texture bytes; the entries in _byBlock point into them.
        /// </summary>
        readonly byte[] _d;
        readonly Func<int, SkinTexture?>? _picture;
        /// <summary>
        /// Per block number, the first upload's data offset, size and pixel format.
        /// </summary>
        readonly Dictionary<int, (int At, int Width, int Height, int Psm)> _byBlock = new();
        /// <summary>
        /// Keyed by the masked TEX0 value; null results are cached too, so a failing texture is
        /// tried once.
        /// </summary>
        readonly Dictionary<ulong, SkinTexture?> _cache = new();

        public TextureSet(byte[] d, Func<int, SkinTexture?>? picture = null)
        {
            _d = d;
            _picture = picture;
            // The first word gives the start, cleared to 4-byte alignment, and the second the
            // length of the upload list.
            var at = (int)U32(d, 0) & ~3;
            var end = Math.Min(d.Length, at + (int)U32(d, 4));
            while (at + 96 <= end)
            {
                var tag = U64(d, at);
                var regs = U64(d, at + 8);
                // The walk ends at the first record whose tag or register word does not match, or
                // at the list's end.
                if ((tag & 0x7FFF) != 1 || (tag >> 58 & 3) != 0 || (tag >> 60 & 15) != 4 || regs != 0xEEEE) break;
                ulong bitbltbuf = 0, trxreg = 0;
                // Four address-data pairs follow the tag; register numbers 0x50 and 0x52 give the
                // values kept as bitbltbuf and trxreg.
                for (var j = 0; j < 4; j++)
                {
                    var reg = U64(d, at + 16 + 16 * j + 8);
                    if (reg == 0x50) bitbltbuf = U64(d, at + 16 + 16 * j);
                    if (reg == 0x52) trxreg = U64(d, at + 16 + 16 * j);
                }
                var image = at + 80;
                // Image data starts 16 bytes after its own tag and runs for the tag's low 15 bits
                // in 16-byte units; the next record follows.
                var qwords = (int)(U64(d, image) & 0x7FFF);
                // Block from bitbltbuf bits 32-45 and format from 56-61, width from trxreg bits
                // 0-11 and height from 32-43; a later upload to the same block is ignored.
                _byBlock.TryAdd((int)(bitbltbuf >> 32 & 0x3FFF), (image + 16, (int)(trxreg & 0xFFF), (int)(trxreg >> 32 & 0xFFF), (int)(bitbltbuf >> 56 & 0x3F)));
                at = image + 16 + qwords * 16;
            }
        }

        public SkinTexture? Get(ulong tex0)
        {
            // The top three bits are masked off, so values differing only there share one cache
            // entry.
            tex0 &= 0x1FFFFFFFFFFFFFFF;
            if (_cache.TryGetValue(tex0, out var texture)) return texture;
            // The picture callback is asked by block number first; a null from it, or no callback,
            // falls back to Decode; any exception caches null.
            try { texture = _picture?.Invoke((int)(tex0 & 0x3FFF)) ?? Decode(tex0); }
            catch { texture = null; }
            return _cache[tex0] = texture;
        }

        SkinTexture? Decode(ulong tex0)
        {
            var block = (int)(tex0 & 0x3FFF);
            var psm = (int)(tex0 >> 20 & 0x3F);
            // The wanted size comes from the TEX0 logs; the upload itself may be another size.
            var width = 1 << (int)(tex0 >> 26 & 15);
            var height = 1 << (int)(tex0 >> 30 & 15);
            var palette = (int)(tex0 >> 37 & 0x3FFF);
            if (!_byBlock.TryGetValue(block, out var image)) return null;
            int w, h;
            int[] texels;
            if (psm == PsmCt32)
            {
                (w, h) = (image.Width, image.Height);
                texels = new int[w * h];
                for (var j = 0; j < texels.Length; j++)
                {
                    var k = image.At + 4 * j;
                    // Four bytes per texel: the first three go to bits 16, 8 and 0, and the
                    // fourth, rescaled by Alpha, to the top byte.
                    texels[j] = Alpha(_d[k + 3]) << 24 | _d[k] << 16 | _d[k + 1] << 8 | _d[k + 2];
                }
            }
            else
            {
                // Indexed formats need the palette block to have been uploaded; without it there
                // is no texture.
                if (!_byBlock.TryGetValue(palette, out var clut)) return null;
                var eight = psm == PsmT8;
                var colors = Palette(clut.At, clut.Width * clut.Height);
                // An upload already stored in 8- or 4-bit form is indexed directly, low nibble
                // first for 4-bit; otherwise SkinTexture.Unpack converts it, with the TEX0 format
                // choosing 8-bit or 4-bit.
                if (image.Psm == PsmT8 || image.Psm == PsmT4)
                {
                    (w, h) = (image.Width, image.Height);
                    texels = new int[w * h];
                    for (var o = 0; o < texels.Length; o++)
                        texels[o] = colors[(image.Psm == PsmT8 ? _d[image.At + o] : (o & 1) == 0 ? _d[image.At + (o >> 1)] & 15 : _d[image.At + (o >> 1)] >> 4) % colors.Length];
                }
                else (w, h, texels) = SkinTexture.Unpack(_d.AsSpan(image.At), image.Width, image.Height, eight, colors);
            }
            // The texels are repeated or cut to the TEX0 size: a 32×16 upload under a 64×64 TEX0
            // is tiled twice across and four times down.
            if (w != width || h != height)
            {
                var tiled = new int[width * height];
                for (var y = 0; y < height; y++)
                    for (var x = 0; x < width; x++)
                        tiled[y * width + x] = texels[y % h * w + x % w];
                (texels, h, w) = (tiled, height, width);
            }
            return new SkinTexture { Width = w, Height = h, Texels = texels };
        }

        /// <summary>
        /// 128 maps to 255 and 64 to 127; anything above 128 clamps to 255.
        /// </summary>
        static int Alpha(byte a) => Math.Min(255, a * 255 / 128);

        int[] Palette(int at, int count)
        {
            // A palette upload of at least 256 entries reads 256 colours; any smaller one reads
            // 16.
            count = count >= 256 ? 256 : 16;
            var colors = new int[count];
            for (var i = 0; i < count; i++)
            {
                // For 256 colours, bits 3 and 4 of the index swap places: entry 8 lands at 16, 16
                // at 8, and 24 stays at 24.
                var index = count == 256 ? i & 0xE7 | (i & 8) << 1 | (i & 16) >> 1 : i;
                var k = at + 4 * i;
                colors[index] = Alpha(_d[k + 3]) << 24 | _d[k] << 16 | _d[k + 1] << 8 | _d[k + 2];
            }
            return colors;
        }
    }
}
