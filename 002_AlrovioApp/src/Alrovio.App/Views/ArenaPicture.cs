using Alrovio.App.Services;
using Alrovio.Core.Model;
using Alrovio.Core.Pose;

namespace Alrovio.App.Views;

// The arena as a picture: one building, framed so the ring and the lit crowd
// tier read at a glance. The crowd takes the stage light over a dark house,
// so the arena sits in the scene's own light.
public static class ArenaPicture
{
    /// <summary>SSAA factor, as in every other forge picture.</summary>
    const int Samples = 2;

    /// <summary>The framed shot of one arena, optionally lit, with the
    /// wrestlers drawn over the building.</summary>
    public static int[] Draw(ArenaRing arena, ArenaLights? lights, IReadOnlyList<PosedModel> wrestlers,
                             CameraShot shot, int w, int h, double elapsed = 0, int set = 0)
    {
        int sw = w * Samples, sh = h * Samples;
        var cam = PosePictures.Camera(shot.Eye, shot.Aim, sw, sh, shot.Fov);
        if (shot.Roll != 0)
        {
            double a = shot.Roll * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
            cam = cam with { Right = cam.Right * cos - cam.Up * sin, Up = cam.Up * cos + cam.Right * sin };
        }
        var px = new int[sw * sh];
        var depth = new float[sw * sh];
        var crowd = arena.At(0).Facing(cam.Forward);
        if (lights is not null)
            crowd = ArenaLighting.LitCrowd(crowd, lights, cam.Forward, elapsed);
        ModelRaster.RenderArena(crowd, cam, px, depth, sw, sh, bg: unchecked((int)0xFF000000));

        // The wrestlers over the building, in the stage light; the building's
        // depth hides them where it stands in front of them.
        if (wrestlers.Count > 0)
        {
            var fig = new int[sw * sh];
            var figDepth = new float[sw * sh];
            var lit = lights is null ? wrestlers
                      : ArenaLighting.Lit(wrestlers, lights, set, cam.Forward, elapsed);
            ModelRaster.Render(lit, cam, fig, figDepth, sw, sh, depth);
            ModelRaster.Over(fig, px);
        }

        var outp = new int[w * h];
        ModelRaster.Downsample(px, sw, outp, w, h, Samples);
        return outp;
    }
}
