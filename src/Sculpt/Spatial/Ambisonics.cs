using System.Numerics;

namespace Sculpt.Spatial;

/// <summary>Third-order ambisonics in ACN order: encoding, the distance law and panning.</summary>
public static class Ambisonics
{
    public const int Order = 3;
    /// <summary>
    /// 16 channels for order 3.
    /// </summary>
    public const int Channels = (Order + 1) * (Order + 1);

    // Distance attenuation: flat inside MinDistance, inverse beyond,
    // smoothstepped to exactly zero at MaxDistance.
    public const float MinDistance = 0.5f;
    public const float RefDistance = 1f;

    /// <summary>Where the inverse law begins handing over to the fade to silence.</summary>
    public const float FadeDistance = 3f;

    /// <summary>The mini world's scale.</summary>
    public const float MiniScale = 0.06f;

    /// <summary>The distance at which a source falls silent.</summary>
    public const float SilentDistance = 3.8333335f;

    /// <summary>
    /// Fades end at SilentDistance: 3.8333335 = 3 + 0.8333335.
    /// </summary>
    public const float MaxDistance = SilentDistance;

    /// <summary>The zeroth-order harmonic's normalisation, 1/sqrt(4π).</summary>
    public const float Norm = 0.2820947917738781f; // 1/sqrt(4π)

    /// <summary>The distance law: full gain inside MinDistance, inverse after, a smoothstep from FadeDistance reaching exactly zero at SilentDistance.</summary>
    public static float DistanceGain(float metres)
    {
        // Inverse law from MinDistance: 2 at 0.5 m or nearer, 1 at 1 m, 1/3 at 3 m.
        var gain = 1 / Math.Max(metres, MinDistance);
        if (metres <= FadeDistance) return gain;
        if (metres >= MaxDistance) return 0;
        // t falls from 1 at FadeDistance to 0 at MaxDistance; at 3.4167 m t = 0.5, and the gain is
        // 0.293 × 0.5 ≈ 0.146.
        var t = (MaxDistance - metres) / (MaxDistance - FadeDistance); // smoothstep, C1 at both ends
        return gain * t * t * (3 - 2 * t);
    }

    /// <summary>The stereo pan of a source — its head-frame horizontal angle (+x right, -z ahead) as -1 to 1, folded at ±90°: a sound behind the listener pans to the same side as one level with them.</summary>
    public static float StereoPan(Vector3 p)
    {
        // A direction straight up or down has no horizontal angle: it sits dead centre.
        if (p.X * p.X + p.Z * p.Z < 1e-10f) return 0;
        var degrees = Math.Atan2(p.X, -p.Z) * 180 / Math.PI;
        // Folds behind onto in front: 135° becomes 45°, so the pan stays within ±1.
        if (degrees > 90) degrees = 180 - degrees;
        else if (degrees < -90) degrees = -180 - degrees;
        return (float)(degrees / 90);
    }

    /// <summary>A source's 16 ACN gains for a direction: the real spherical harmonics, orthonormal (N3D times <see cref="Norm"/>), times <paramref name="gain"/>.</summary>
    public static void Encode(Vector3 dir, float gain, Span<float> c)
    {
        gain *= Norm;
        var len = dir.Length();
        // A zero direction encodes as straight ahead.
        if (len < 1e-6f) dir = new Vector3(0, 0, -1); else dir /= len;
        // The ambisonic axes from the mixer's: x ahead (-z), y left (-x), z up (y).
        double ambiX = -dir.Z;
        double ambiY = -dir.X;
        double ambiZ = dir.Y;
        var root3 = Math.Sqrt(3);
        var root5 = Math.Sqrt(5);
        var root7 = Math.Sqrt(7);

        // Orthonormal: channel 0 is gain/sqrt(4π); each order-n channel carries sqrt(2n+1) above
        // that.
        c[0] = gain;

        // First order.
        c[1] = (float)(gain * root3 * ambiY);
        c[2] = (float)(gain * root3 * ambiZ);
        c[3] = (float)(gain * root3 * ambiX);

        // Second order.
        c[4] = (float)(gain * root5 * root3 * ambiX * ambiY);
        c[5] = (float)(gain * root5 * root3 * ambiY * ambiZ);
        c[6] = (float)(gain * root5 * 0.5 * (3 * ambiZ * ambiZ - 1));
        c[7] = (float)(gain * root5 * root3 * ambiX * ambiZ);
        c[8] = (float)(gain * root5 * root3 / 2 * (ambiX * ambiX - ambiY * ambiY));

        // Third order.
        c[9] = (float)(gain * root7 * Math.Sqrt(0.625) * ambiY * (3 * ambiX * ambiX - ambiY * ambiY));
        c[10] = (float)(gain * root7 * Math.Sqrt(15) * ambiX * ambiY * ambiZ);
        c[11] = (float)(gain * root7 * Math.Sqrt(0.375) * ambiY * (5 * ambiZ * ambiZ - 1));
        c[12] = (float)(gain * root7 * 0.5 * ambiZ * (5 * ambiZ * ambiZ - 3));
        c[13] = (float)(gain * root7 * Math.Sqrt(0.375) * ambiX * (5 * ambiZ * ambiZ - 1));
        c[14] = (float)(gain * root7 * Math.Sqrt(15) / 2 * ambiZ * (ambiX * ambiX - ambiY * ambiY));
        c[15] = (float)(gain * root7 * Math.Sqrt(0.625) * ambiX * (ambiX * ambiX - 3 * ambiY * ambiY));
    }

    /// <summary>The factor that turns an ACN channel of <see cref="Encode"/> into SN3D.</summary>
    public static float ToSn3d(int acn)
    {
        // The ACN channel's order is floor(sqrt(acn)): 0 for 0, 1 for 1–3, 2 for 4–8, 3 for 9–15.
        var order = (int)MathF.Sqrt(acn);
        // Undoes Norm·sqrt(2n+1), giving SN3D, where channel 0 is just the gain.
        return 1 / (Norm * MathF.Sqrt(2 * order + 1));
    }

    /// <summary>The head's own orientation relative to the current frame; the head turns against it.</summary>
    public static Quaternion Relative(Quaternion frame, Quaternion head)
    {
        // A zero quaternion cannot be normalised; it stands for no rotation.
        if (frame.LengthSquared() < 1e-8f) frame = Quaternion.Identity;
        if (head.LengthSquared() < 1e-8f) head = Quaternion.Identity;
        return Quaternion.Normalize(Quaternion.Inverse(Quaternion.Normalize(frame)) * Quaternion.Normalize(head));
    }

    public static Vector3 FromPan(float pan)
    {
        var angle = Math.Clamp(pan, -1f, 1f) * Math.PI / 2;
        // Pan -1 is hard left (-X), 0 straight ahead (-Z), 1 hard right (+X), on the horizon.
        return new Vector3((float)Math.Sin(angle), 0, (float)-Math.Cos(angle));
    }
}
