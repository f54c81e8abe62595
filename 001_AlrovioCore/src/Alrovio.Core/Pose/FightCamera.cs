namespace Alrovio.Core.Pose;

/// <summary>
/// The fighting camera: frames the fighters from the facing frame, tilts
/// down while a fighter in the ring nears either end, and eases from frame
/// to frame.
/// </summary>
public sealed class FightCamera
{
    /// <summary>The camera's vertical field (degrees) all shots fit in.</summary>
    public const double Fov = 30.0;

    /// <summary>640 over 480, rounded.</summary>
    public const double Aspect = 1.333;

    Vec3d _aim;
    Vec3d _eased;
    Vec3d _easedDir;
    bool _started;

    readonly double _sin, _cos;
    double _tilt = -12.0;
    double _range = 20.0;

    public FightCamera(double facing = 0.0)
    {
        _sin = Math.Sin(facing * Math.PI / 180.0);
        _cos = Math.Cos(facing * Math.PI / 180.0);
    }

    /// <summary>Rotate a point about the vertical axis by the facing.</summary>
    Vec3d Turn(Vec3d v, double s, double c) =>
        new(v.X * c + v.Z * s, v.Y, -v.X * s + v.Z * c);
    /// <summary>
    /// Negating the sine turns the other way, so ToFrame undoes ToWorld; the height (Y) never
    /// changes.
    /// </summary>
    Vec3d ToFrame(Vec3d v) => Turn(v, -_sin, _cos);
    Vec3d ToWorld(Vec3d v) => Turn(v, _sin, _cos);

    /// <summary>One camera frame framing the given fighters.</summary>
    public CameraShot Step(IReadOnlyList<Followed> fighters)
    {
        bool first = !_started;
        _started = true;

        // With no fighters the box stays inverted and centres on 0, and the corner distances clamp
        // to 75.
        double minX = 1000, minY = 1000, minZ = 1000;
        double maxX = -1000, maxY = -1000, maxZ = -1000;
        bool pitClamp = false;
        foreach (var f in fighters) {
            var a = ToFrame(f.Anchor);
            if (f.InRing && (a.Z < -41 || a.Z > 20.5))
                pitClamp = true;
            var p = ToFrame(f.Point);
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y - 10);
            minZ = Math.Min(minZ, p.Z);
            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y + 10);
            maxZ = Math.Max(maxZ, p.Z);
        }

        // Down-tilt target, eased 5% a frame after the first
        double target = pitClamp ? -35.0 : -12.0;
        double tilt = first ? target : _tilt + (target - _tilt) * 0.05;
        _tilt = tilt;
        double at = Math.Abs(tilt);

        // Aim (eased toward the target), then the distance from the nearer
        // of the box's two corners back to the aim.
        var target0 = new Vec3d(
            (minX + maxX) * 0.5,
            (minY + maxY) * 0.5,
            maxZ - (maxZ - minZ) * 0.5 * (at / 90.0) * 1.7);
        var aim = first ? target0 : new Vec3d(
            _aim.X + (target0.X - _aim.X) * 0.5,
            _aim.Y + (target0.Y - _aim.Y) * 0.15,
            _aim.Z + (target0.Z - _aim.Z) * 0.5);

        double from1 = Vec3d.Distance(new Vec3d(maxX, maxY, maxZ), aim);
        double from2 = Vec3d.Distance(new Vec3d(minX, minY, minZ), aim);
        double distance = Math.Clamp(Math.Min(from1, from2), 14.0, 75.0);
        // Range changes under 0.25 are held; larger ones move 20% of the way each frame, so small
        // jitter does not reach the shot.
        double target4 = first ? distance
            : Math.Abs(distance - _range) < 0.25 ? _range
            : _range + (distance - _range) * 0.2;
        _range = target4;
        // This is the distance at which half the 30° view spans the range: a range of 20 gives 20
        // / tan 15° ≈ 74.6.
        double dist4 = target4 / Math.Tan(Fov * Math.PI / 360.0);

        // Place the eye at the tilt angle from the aim at the new distance.
        double inv = tilt * Math.PI / 180.0;
        var eye = new Vec3d(
            aim.X,
            aim.Y - dist4 * Math.Sin(inv),
            aim.Z + dist4 * Math.Cos(inv));

        // Where the view's lower edge meets the fighters' floor: held at 100
        // at most, and the view's width there kept inside the walls at 75.
        double far0 = eye.Z - (eye.Y - minY) / Math.Tan((at + 15.0) * Math.PI / 180.0);
        // Aim and eye shift together, so the tilt and distance stay as set.
        if (far0 > 100) {
            double d = far0 - 100.0;
            aim = new Vec3d(aim.X, aim.Y, aim.Z - d);
            eye = new Vec3d(eye.X, eye.Y, eye.Z - d);
            far0 = 100;
        }
        // Half the view's width at that floor point: depth times tan 15° times the aspect.
        double reach = (eye.Z - far0) * Math.Tan(Fov * Math.PI / 360.0) * Aspect;
        if (eye.X + reach > 75.0) {
            double d = 75.0 - (eye.X + reach);
            aim = new Vec3d(aim.X + d, aim.Y, aim.Z);
            eye = new Vec3d(eye.X + d, eye.Y, eye.Z);
        }
        if (eye.X - reach < -75.0) {
            double d = -75.0 - (eye.X - reach);
            aim = new Vec3d(aim.X + d, aim.Y, aim.Z);
            eye = new Vec3d(eye.X + d, eye.Y, eye.Z);
        }

        // EaseOut: the eye eases 75% of the way horizontally and 50%
        // vertically, but only while the view's slope keeps changing.
        _aim = aim;
        var to = ToWorld(aim);
        var camera = ToWorld(eye);
        camera = new Vec3d(camera.X, Math.Min(camera.Y, 140.0), camera.Z);
        var at5 = camera;
        var to5 = Unit(to - camera);
        // The eye eases only while the view's vertical slope changes by 1e-5 or more; otherwise it
        // goes straight to the new position.
        if (!first && Math.Abs(_easedDir.Y - to5.Y) >= 1e-5)
            at5 = new Vec3d(
                _eased.X + (camera.X - _eased.X) * 0.75,
                _eased.Y + (camera.Y - _eased.Y) * 0.5,
                _eased.Z + (camera.Z - _eased.Z) * 0.75);
        _eased = at5;
        // Measured from the eye actually shown, so the next frame compares against what was used.
        _easedDir = Unit(to - at5);
        return new CameraShot(at5, to, Fov, 0.0);
    }

    /// <summary>
    /// A near-zero vector comes back unchanged instead of being divided by its length.
    /// </summary>
    static Vec3d Unit(Vec3d v) =>
        v.Length < 1e-12 ? v : v * (1.0 / v.Length);
}
