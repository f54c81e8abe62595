namespace Alrovio.Core.Pose;

/// <summary>A 4x4 transform, 16 values row by row, in System.Numerics' order: a point is a
/// row vector multiplied on the left, the translation is the last row
/// (<c>world = local × parentWorld</c>).</summary>
public readonly struct Mat4(double[] m)
{
    public double[] M { get; } = m;

    public double this[int row, int col] => M[row * 4 + col];

    public Vec3d Translation => new(M[12], M[13], M[14]);

    public Mat4 WithTranslation(Vec3d t)
    {
        var m = (double[])M.Clone();
        m[12] = t.X; m[13] = t.Y; m[14] = t.Z;
        return new Mat4(m);
    }

    public static Mat4 operator *(Mat4 a, Mat4 b)
    {
        var r = new double[16];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                r[i * 4 + j] = a.M[i * 4] * b.M[j] + a.M[i * 4 + 1] * b.M[4 + j]
                             + a.M[i * 4 + 2] * b.M[8 + j] + a.M[i * 4 + 3] * b.M[12 + j];
        return new Mat4(r);
    }

    /// <summary>The rotation, as <c>Matrix4x4.CreateFromQuaternion</c> makes it, moved to <paramref name="t"/>.</summary>
    public static Mat4 FromQuat(Quat q, Vec3d t)
    {
        double x = q.X, y = q.Y, z = q.Z, w = q.W;
        double xx = x * x, yy = y * y, zz = z * z, xy = x * y, xz = x * z, yz = y * z,
               wx = x * w, wy = y * w, wz = z * w;
        return new Mat4([
            1 - 2 * (yy + zz), 2 * (xy + wz), 2 * (xz - wy), 0,
            2 * (xy - wz), 1 - 2 * (zz + xx), 2 * (yz + wx), 0,
            2 * (xz + wy), 2 * (yz - wx), 1 - 2 * (yy + xx), 0,
            t.X, t.Y, t.Z, 1]);
    }

    /// <summary>The rotation of the upper 3x3, the inverse of <see cref="FromQuat"/>
    /// (as <c>Quaternion.CreateFromRotationMatrix</c>).</summary>
    public static Quat ToQuat(Mat4 m)
    {
        double m11 = m[0, 0], m12 = m[0, 1], m13 = m[0, 2],
               m21 = m[1, 0], m22 = m[1, 1], m23 = m[1, 2],
               m31 = m[2, 0], m32 = m[2, 1], m33 = m[2, 2];
        double trace = m11 + m22 + m33;
        if (trace > 0)
        {
            double s = Math.Sqrt(trace + 1), h = 0.5 / s;
            return new Quat((m23 - m32) * h, (m31 - m13) * h, (m12 - m21) * h, s * 0.5);
        }
        if (m11 >= m22 && m11 >= m33)
        {
            double s = Math.Sqrt(1 + m11 - m22 - m33), h = 0.5 / s;
            return new Quat(0.5 * s, (m12 + m21) * h, (m13 + m31) * h, (m23 - m32) * h);
        }
        if (m22 > m33)
        {
            double s = Math.Sqrt(1 + m22 - m11 - m33), h = 0.5 / s;
            return new Quat((m21 + m12) * h, 0.5 * s, (m32 + m23) * h, (m31 - m13) * h);
        }
        {
            double s = Math.Sqrt(1 + m33 - m11 - m22), h = 0.5 / s;
            return new Quat((m31 + m13) * h, (m32 + m23) * h, 0.5 * s, (m12 - m21) * h);
        }
    }
}
