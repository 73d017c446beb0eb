// A stand-in for StereoKit, not StereoKit itself: a headless replacement so the app's code runs
// here. Real math, idle input, drawing does nothing. This file holds the math types; they keep
// System.Numerics conventions (row vectors, so A * B applies A first; -Z is forward).
using System.Numerics;

namespace StereoKit;

public struct Vec2
{
    public float x, y;

    public Vec2(float x, float y) { this.x = x; this.y = y; }

    public static readonly Vec2 Zero = new(0, 0);
}

public struct Vec3
{
    public float x, y, z;

    public Vec3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    internal Vec3(Vector3 v) : this(v.X, v.Y, v.Z) { }

    internal Vector3 V => new(x, y, z);

    public static readonly Vec3 Zero = new(0, 0, 0);
    public static readonly Vec3 Up = new(0, 1, 0);
    public static readonly Vec3 Right = new(1, 0, 0);
    public static readonly Vec3 Forward = new(0, 0, -1);

    public float Length => V.Length();
    public float LengthSq => V.LengthSquared();
    public Vec3 Normalized => new(Vector3.Normalize(V));

    public static float Dot(Vec3 a, Vec3 b) => Vector3.Dot(a.V, b.V);
    public static Vec3 Cross(Vec3 a, Vec3 b) => new(Vector3.Cross(a.V, b.V));

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.V + b.V);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.V - b.V);
    public static Vec3 operator -(Vec3 a) => new(-a.V);
    public static Vec3 operator *(Vec3 a, float s) => new(a.V * s);
    public static Vec3 operator /(Vec3 a, float s) => new(a.V / s);
}

public struct Vec4
{
    public float x, y, z, w;

    public Vec4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
}

public struct Quat
{
    public float x, y, z, w;

    internal Quat(Quaternion q) { x = q.X; y = q.Y; z = q.Z; w = q.W; }

    internal Quaternion Q => new(x, y, z, w);

    public static readonly Quat Identity = new(Quaternion.Identity);

    public Quat Inverse => new(Quaternion.Inverse(Q));

    /// <summary>The rotation that turns forward (-Z) onto the direction, keeping +Y up.</summary>
    public static Quat LookDir(float x, float y, float z) =>
        new(Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateWorld(Vector3.Zero, new Vector3(x, y, z), Vector3.UnitY)));

    public static Quat LookAt(Vec3 lookFromPoint, Vec3 lookAtPoint)
    {
        Vec3 dir = lookAtPoint - lookFromPoint;
        return LookDir(dir.x, dir.y, dir.z);
    }

    public static Vec3 operator *(Quat q, Vec3 v) => new(Vector3.Transform(v.V, q.Q));
}

public struct Matrix
{
    internal Matrix4x4 m;

    internal Matrix(Matrix4x4 m) { this.m = m; }

    public static Matrix Identity => new(Matrix4x4.Identity);

    public Matrix Inverse
    {
        get
        {
            Matrix4x4.Invert(m, out Matrix4x4 inverse);
            return new(inverse);
        }
    }

    public Vec3 Transform(Vec3 point) => new(Vector3.Transform(point.V, m));
    public Vec3 TransformNormal(Vec3 normal) => new(Vector3.TransformNormal(normal.V, m));

    public static Matrix T(float x, float y, float z) => new(Matrix4x4.CreateTranslation(x, y, z));
    public static Matrix S(float scale) => new(Matrix4x4.CreateScale(scale));
    public static Matrix TS(Vec3 translation, Vec3 scale) =>
        new(Matrix4x4.CreateScale(scale.V) * Matrix4x4.CreateTranslation(translation.V));
    public static Matrix TRS(Vec3 translation, Quat rotation, float scale) =>
        TRS(translation, rotation, new Vec3(scale, scale, scale));
    /// <summary>Scales, then rotates, then moves.</summary>
    public static Matrix TRS(Vec3 translation, Quat rotation, Vec3 scale) =>
        new(Matrix4x4.CreateScale(scale.V) * Matrix4x4.CreateFromQuaternion(rotation.Q) * Matrix4x4.CreateTranslation(translation.V));

    /// <summary>Applies a first, then b.</summary>
    public static Matrix operator *(Matrix a, Matrix b) => new(a.m * b.m);
}

public struct Pose
{
    public Vec3 position;
    public Quat orientation;

    public Pose(Vec3 position, Quat orientation) { this.position = position; this.orientation = orientation; }

    public Vec3 Forward => orientation * Vec3.Forward;
    public Vec3 Up => orientation * Vec3.Up;

    public Matrix ToMatrix() => Matrix.TRS(position, orientation, 1);
}

public struct Bounds
{
    public Vec3 center;
    public Vec3 dimensions;

    public Bounds(Vec3 center, Vec3 totalDimensions) { this.center = center; dimensions = totalDimensions; }
}

public struct Color
{
    public float r, g, b, a;

    public Color(float red, float green, float blue, float opacity = 1) { r = red; g = green; b = blue; a = opacity; }

    public static readonly Color White = new(1, 1, 1, 1);

    /// <summary>Hue runs 0..1 round the wheel: 0 red, 1/3 green, 2/3 blue.</summary>
    public static Color HSV(float hue, float saturation, float value, float opacity = 1)
    {
        float h = (hue - MathF.Floor(hue)) * 6;
        float c = value * saturation;
        float x = c * (1 - MathF.Abs(h % 2 - 1));
        float m = value - c;
        var (r, g, b) = (int)h switch
        {
            0 => (c, x, 0f),
            1 => (x, c, 0f),
            2 => (0f, c, x),
            3 => (0f, x, c),
            4 => (x, 0f, c),
            _ => (c, 0f, x),
        };
        return new Color(r + m, g + m, b + m, opacity);
    }

    /// <summary>Gamma 2.2 to linear on r, g and b; a stays as it is.</summary>
    public Color ToLinear() => new(MathF.Pow(r, 2.2f), MathF.Pow(g, 2.2f), MathF.Pow(b, 2.2f), a);

    public static Color operator *(Color c, float s) => new(c.r * s, c.g * s, c.b * s, c.a * s);
}

public struct Color32
{
    public byte r, g, b, a;

    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
}
