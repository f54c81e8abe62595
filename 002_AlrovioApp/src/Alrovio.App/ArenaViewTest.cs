using System.Runtime.InteropServices;
using Alrovio.App.Services;
using Alrovio.App.Views;
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using SkiaSharp;

namespace Alrovio.App;

/// <summary>
/// Builds one arena model and draws it to a PNG, so the model can be seen without starting
/// the desktop. Arguments: the venue number or a model file, the PNG to write, the width and
/// height, then the camera eye, the point it looks at and the field of view, the first two as
/// three comma separated numbers - or, instead of the last three, "fly:FRAME" for the game's
/// fly-in camera at one frame, or "fly:LOW-HIGH/STEP" for a range of its frames.
/// </summary>
internal static class ArenaViewTest
{
    private static ArenaLights? _lights;

    // The animation step the model is drawn at, set through ALROVIO_ARENA_STEPS; 0 when unset.
    private static double Steps =>
        double.TryParse(Environment.GetEnvironmentVariable("ALROVIO_ARENA_STEPS"), out double at) ? at : 0;

    public static int Run(string[] args)
    {
        var (link, reason) = RecompLink.Check(ToolHome.Find().RecompFolder);
        if (link is null)
        {
            Console.WriteLine($"--arenaview needs the recomp linked ({reason})");
            return 2;
        }

        Game game = link.OpenGame();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        ArenaRing arena;
        int venue;
        if (int.TryParse(args[1], out int venueNumber))
        {
            // A game venue, read whole.
            arena = ArenaRing.ReadGameWhole(game, venueNumber);
            venue = venueNumber;
        }
        else
        {
            // A model file, its textures beside it, read against the game's executable.
            string textures = ArenaModelLibrary.TexturesBeside(args[1])
                              ?? Path.Combine(Path.GetDirectoryName(args[1])!, "textures");
            arena = ArenaRing.ReadModel(File.ReadAllBytes(args[1]), game.Elf.Span,
                ArenaModelLibrary.PictureSource(textures), 4);
            venue = arena.Venue;
        }

        long milliseconds = watch.ElapsedMilliseconds;

        // The lights that go with the model: its own file, or else the ones the game gives.
        ArenaLights? lights = null;
        // Only a model file carries its own lights. A venue number always takes the game's.
        if (!int.TryParse(args[1], out _))
            lights = ArenaLightsFile.ReadModel(File.ReadAllBytes(args[1]));
        // Lit reads this field, so it must be set before anything is drawn.
        _lights = lights ?? ArenaLightsFile.ReadGame(game, venue);

        int width = int.Parse(args[3]);
        int height = int.Parse(args[4]);

        // The range form is tested before the single-frame form below, since both start with
        // "fly:" and only the dash tells them apart.
        if (args.Length >= 6 && args[5].StartsWith("fly:") && args[5].Contains('-'))
        {
            // fly:LOW-HIGH/STEP - one PNG for every STEP-th frame of the range, named after
            // the output file, so the whole camera sequence can be looked through.
            string[] parts = args[5][4..].Split('/');
            string[] ends = parts[0].Split('-');
            int first = int.Parse(ends[0]), last = int.Parse(ends[1]);
            // STEP defaults to 1. It must be positive, or the loop below never reaches HIGH.
            int step = parts.Length > 1 ? int.Parse(parts[1]) : 1;
            // This is the output path without its extension, so "out/a.png" with frames 10 to 20
            // every 5 writes a-10.png, a-15.png and a-20.png beside it.
            string directory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[2]))!,
                Path.GetFileNameWithoutExtension(args[2]));
            for (int frame = first; frame <= last; frame += step)
                Draw(arena, FlyInPath.From(game.Camera(venue)).Sample(frame),
                    width, height, $"{directory}-{frame}.png");
            Console.WriteLine($"venue {venue}: frames {first} to {last} every {step} -> {directory}-<frame>.png");
            return 0;
        }

        Vec3d eye = new(0, 72, 165);
        Vec3d lookAt = new(0, 14, 0);
        double fieldOfView = 42;
        double roll = 0;
        if (args.Length >= 6 && args[5].StartsWith("fly:"))
        {
            // Posed by the game's own camera at that frame, not the default view.
            CameraKey k = FlyInPath.From(game.Camera(venue))
                .Sample(double.Parse(args[5]["fly:".Length..]));
            eye = new Vec3d(k.Eye.X, k.Eye.Y, k.Eye.Z);
            lookAt = new Vec3d(k.LooksAt.X, k.LooksAt.Y, k.LooksAt.Z);
            fieldOfView = k.FieldOfView;
            roll = k.Roll;
        }
        else if (args.Length >= 8)
        {
            eye = V(args[5]);
            lookAt = V(args[6]);
            fieldOfView = double.Parse(args[7], System.Globalization.CultureInfo.InvariantCulture);
        }

        // Eye and look-at must differ, and the view must not be straight up or down, or the right
        // vector below has zero length.
        Vec3d forward = Norm(lookAt - eye);

        // The camera's basis, its right side level with the ground.
        Vec3d right = Norm(new Vec3d(-forward.Z, 0, forward.X));

        // Up is right crossed with forward, so all three axes stay at right angles.
        Vec3d up = new Vec3d(right.Y * forward.Z - right.Z * forward.Y,
            right.Z * forward.X - right.X * forward.Z, right.X * forward.Y - right.Y * forward.X);
        if (roll != 0)
        {
            // The camera's roll, in degrees.
            double angle = roll * Math.PI / 180;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            (right, up) = (right * cos - up * sin, up * cos + right * sin);
        }

        // Set up for the doubled size the model is drawn at.
        double pull = height * 2 / (2 * Math.Tan(fieldOfView / 2 * Math.PI / 180));
        // The centre of the doubled image is simply width, height.
        var cam = new ViewCamera(eye, forward, right, up, pull, width * 2 / 2.0, height * 2 / 2.0);

        // The model at the chosen step, its cards turned to the camera.
        ArenaRing posed = arena.At(Steps).Facing(forward);

        ArenaRing lit = Lit(posed, forward);

        // Drawn at twice the size and averaged down.
        int[] color = new int[width * height * 2 * 2];
        var depth = new float[color.Length];
        watch.Restart();
        ModelRaster.RenderArena(lit, cam, color, depth, width * 2, height * 2,
                unchecked((int)0xFF000000));
        long drawn = watch.ElapsedMilliseconds;

        int[] small = new int[width * height];
        // Each output pixel is the average of a 2 × 2 block.
        ModelRaster.Downsample(color, width * 2, small, width, height, 2);
        using (var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888)))
        {
            // Each int is one Bgra8888 pixel, and the rows are copied as packed, width pixels
            // apart.
            Marshal.Copy(small, 0, bitmap.GetPixels(), small.Length);
            using var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(args[2], encoded.ToArray());
        }

        Console.WriteLine(
            $"venue {venue}: {arena.TriangleCount} triangles in {arena.Parts.Count} parts, {arena.FacingCount} camera-facing cards, {arena.Crowd.Count} crowd people; "
            + $"read in {milliseconds} ms, drawn at {width * 2} x {height * 2} in {drawn} ms -> {args[2]}");
        // Parts with a slot of 0 or more are the moving ones. Their bounds are taken at the same
        // step as the drawing.
        foreach (ArenaPart part in arena.At(Steps).Parts.Where(p => p.Slot >= 0))
        {
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue,
                maxY = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            // Positions holds flat x, y, z triples.
            for (int i = 0; i < part.Positions.Length; i += 3)
            {
                minX = Math.Min(minX, part.Positions[i]); maxX = Math.Max(maxX, part.Positions[i]);
                minY = Math.Min(minY, part.Positions[i + 1]); maxY = Math.Max(maxY, part.Positions[i + 1]);
                minZ = Math.Min(minZ, part.Positions[i + 2]); maxZ = Math.Max(maxZ, part.Positions[i + 2]);
            }

            // Triangles holds three indices per triangle.
            Console.WriteLine($"  moving part, slot {part.Slot}, {part.Blend}, {part.Triangles.Length / 3} triangles: "
                              + $"x {minX:0.#} to {maxX:0.#}, y {minY:0.#} to {maxY:0.#}, z {minZ:0.#} to {maxZ:0.#}");
        }

        return 0;
    }

    /// <summary>
    /// Frames of a fly-in range are drawn at their own size, without the doubling and averaging Run
    /// uses.
    /// </summary>
    private static void Draw(ArenaRing arena, CameraKey k, int width, int height, string file)
    {
        Vec3d eye = new(k.Eye.X, k.Eye.Y, k.Eye.Z);
        Vec3d forward = Norm(new Vec3d(k.LooksAt.X, k.LooksAt.Y, k.LooksAt.Z) - eye);
        Vec3d right = Norm(new Vec3d(-forward.Z, 0, forward.X));
        Vec3d up = new Vec3d(right.Y * forward.Z - right.Z * forward.Y,
            right.Z * forward.X - right.X * forward.Z, right.X * forward.Y - right.Y * forward.X);
        if (k.Roll != 0)
        {
            double angle = k.Roll * Math.PI / 180;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            (right, up) = (right * cos - up * sin, up * cos + right * sin);
        }

        var cam = new ViewCamera(eye, forward, right, up,
            height / (2 * Math.Tan(k.FieldOfView / 2 * Math.PI / 180)), width / 2.0, height / 2.0);
        var color = new int[width * height];
        ModelRaster.RenderArena(Lit(arena.At(Steps).Facing(forward), forward), cam, color,
            new float[width * height], width, height, unchecked((int)0xFF000000));
        Save(color, width, height, file);
    }

    private static void Save(int[] color, int width, int height, string file)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888));
        Marshal.Copy(color, 0, bitmap.GetPixels(), color.Length);
        using var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(file, encoded.ToArray());
    }

    /// <summary>
    /// With no lights, the model is drawn as posed.
    /// </summary>
    private static ArenaRing Lit(ArenaRing arena, Vec3d fwd)
        => _lights is { } lighting ? ArenaLighting.LitCrowd(arena, lighting, fwd, 0) : arena;

    private static Vec3d V(string text)
    {
        double[] n = text.Split(',').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        return new Vec3d(n[0], n[1], n[2]);
    }

    private static Vec3d Norm(Vec3d v) => v * (1 / v.Length);
}
