using System;
using System.Linq;
using StereoKit;
using StereoKit.Framework;

namespace Sculpt.Tutorial;

/// <summary>
/// Where the user is looking: the eye-gaze pose when it can be trusted, otherwise the
/// head's forward ray, with a readable reason for the choice and an optional debug marker.
/// </summary>
public static class Gaze
{
    /// <summary>Cone, in degrees, within which a point counts as looked at when the eyes
    /// answer.</summary>
    public const float EyeConeDeg = 16f;

    /// <summary>Looser cone for the head-ray fallback — see <see cref="AtAny"/>.</summary>
    public const float HeadConeDeg = 24f;

    /// <summary>Test seam: when set, replaces every Ray-derived decision
    /// (<see cref="GrabLook"/> and <see cref="AtAny"/>) — never set in production.</summary>
    public static Func<Vec3, bool>? Override;

    /// <summary>
    /// Eye-stuck detection state, kept across calls to Ray.
    /// </summary>
    static Quat lastEyeQ;
    static Vec3 headAtEyeChange;
    static bool eyesStuck;
    static ulong lastEyeChangeFrame;
    static ulong eyeChanges;

    /// <summary>How far along the ray the debug marker is drawn, in metres.</summary>
    public const float MarkerDistance = 0.35f;
    /// <summary>Radius of the debug marker's dot, in metres.</summary>
    public const float MarkerRadius = 0.006f;

    /// <summary>Whether the look check is on at all; when off, <see cref="GrabLook"/>
    /// always passes.</summary>
    public static bool GrabCheck
    {
        get => Tuning.Look.On;
        set => Tuning.Look.On = value;
    }

    /// <summary>Whether <paramref name="at"/> lies within the configured field of view
    /// around the current <see cref="Ray"/> — the eye field when the eyes answer, the head
    /// field otherwise. Points very close to the ray's origin always pass.</summary>
    public static bool GrabLook(Vec3 at)
    {
        if (!GrabCheck) return true;
        if (Override != null) return Override(at);
        var look = Ray();
        var origin = look.Origin; var fwd = look.Dir;
        // A zero origin and zero direction is read as no pose at all, and passes rather than
        // blocking the step.
        if (origin.LengthSq < 1e-8f && fwd.LengthSq < 1e-8f) return true;
        var to = at - origin;
        float len = to.Length;
        // The configured field is a full angle, so half of it is the cone half-angle. With a 60°
        // field, points within 30° pass, since cos 30° ≈ 0.866. Points under 5 cm away pass, which
        // also avoids dividing by a near-zero length.
        return len < 0.05f || Vec3.Dot(to / len, fwd) >= MathF.Cos((look.EyesOk ? Tuning.Look.EyeFovDeg : Tuning.Look.HeadFovDeg) * 0.5f * MathF.PI / 180f);
    }

    /// <summary>A vector for picking where to look — the eyes when their pose is
    /// plausible, the head otherwise (see <see cref="Why"/>).</summary>
    public static (Vec3 Origin, Vec3 Dir, bool EyesOk) Ray()
    {
        var head = Input.Head;

        var headFwd = head.Forward;
        var eyes = Input.Eyes;
        var eyeFwd = eyes.Forward;

        bool tracked = Input.EyesTracked.IsActive();

        // An eye reading that does not change while the head turns away from where it
        // last changed is stuck, not steady.
        if (tracked)
        {
            var q = eyes.orientation;
            // Exact comparison on purpose: any change, however small, counts as the eyes being
            // live.
            if (q.x != lastEyeQ.x || q.y != lastEyeQ.y || q.z != lastEyeQ.z || q.w != lastEyeQ.w)
            {
                lastEyeQ = q;
                headAtEyeChange = headFwd;
                eyesStuck = false;
                lastEyeChangeFrame = Time.Frame;
                eyeChanges++;
            }
            else if (Vec3.Dot(headAtEyeChange, headFwd) < 0.985f) eyesStuck = true;
        }

        // Eyes must sit within 20 cm of the head, give a finite near-unit direction, and point
        // within about 50° of the head's forward (cos ≈ 0.64).
        bool eyesOk = tracked && !eyesStuck
            && (eyes.position - head.position).Length < 0.2f
            && float.IsFinite(eyeFwd.x + eyeFwd.y + eyeFwd.z) && MathF.Abs(eyeFwd.Length - 1) < 0.1f
            && Vec3.Dot(eyeFwd, headFwd) > 0.64f;

        // The branches follow the same order as the checks above, so the first failing check is
        // the one reported.
        Why = eyesOk ? "eyes"
            : Device.HasEyeGaze
                ? !tracked ? "head: eyes not tracked (permission, or eye tracking off in the headset's settings?)"
                    : eyesStuck ? "head: eye reading stuck while the head turns"
                    : (eyes.position - head.position).Length >= 0.2f
                        ? $"head: eyes {(eyes.position - head.position).Length * 100:0} cm from the head"
                    : !float.IsFinite(eyeFwd.x + eyeFwd.y + eyeFwd.z) || MathF.Abs(eyeFwd.Length - 1) >= 0.1f
                        ? "head: eye direction not a direction"
                    : $"head: eyes {MathF.Acos(Math.Clamp(Vec3.Dot(eyeFwd, headFwd), -1f, 1f)) * 180f / MathF.PI:0}° from the head's forward"
                : "head: no eye gaze on this device/runtime (Device.HasEyeGaze false)";
        var from = eyesOk ? eyes : head;
        return (from.position, from.Forward, eyesOk);
    }

    /// <summary>Whether any of the given world points lies within the look cone of the
    /// current <see cref="Ray"/> — <see cref="EyeConeDeg"/> for the eyes,
    /// <see cref="HeadConeDeg"/> for the head.</summary>
    public static bool AtAny(params Vec3[] worldPoints)
    {
        if (Override != null) return worldPoints.Any(Override);
        var ray = Ray();
        var from = ray.Origin; var dir = ray.Dir;
        // Unlike GrabLook, these cone angles are used whole as the half-angle: 16° for the eyes,
        // 24° for the head.
        float cos = MathF.Cos((ray.EyesOk ? EyeConeDeg : HeadConeDeg) * MathF.PI / 180f);
        foreach (var w in worldPoints)
        {
            var v = w - from;
            float d = v.Length;
            if (d < 0.001f || Vec3.Dot(v / d, dir) >= cos) return true;
        }
        return false;
    }

    /// <summary>Why <see cref="Ray"/> chose the source it did, updated on every call.</summary>
    public static string Why { get; private set; } = "";

    // Logged once: whether this device/runtime admits eye gaze at all.
    static bool loggedEyes;

    /// <summary>Draw the gaze marker, the look field and the reason text, when gaze
    /// debugging is on.</summary>
    public static void DrawDebug()
    {
        // Runs before the debug switch check, so the device capabilities are logged once even with
        // gaze debugging off.
        if (!loggedEyes)
        {
            loggedEyes = true;
            bool ext = false;
            // The query may throw where the OpenXR backend is not in use; the extension is then
            // reported as off.
            try { ext = Backend.OpenXR.ExtEnabled("XR_EXT_eye_gaze_interaction"); } catch { }
            Log.Info($"Gaze: Device.HasEyeGaze={Device.HasEyeGaze}  XR_EXT_eye_gaze_interaction={ext}  EyesTracked={Input.EyesTracked}");
        }
        if (!Tuning.Debug.GazeDebug || Override != null) return;

        var (origin, dir, eyesOk) = Ray();
        if (dir.LengthSq < 1e-8f) return;

        var centre = origin + dir * MarkerDistance;
        var up = Input.Head.Up;
        var right = Vec3.Cross(dir, up);
        // If the ray is parallel to the head's up, the cross product vanishes; falling back to
        // world forward still gives a usable side axis.
        if (right.LengthSq < 1e-6f) right = Vec3.Cross(dir, Vec3.Forward);
        right = right.Normalized;
        up = Vec3.Cross(right, dir).Normalized;

        var col = eyesOk ? new Color32(90, 235, 140, 220) : new Color32(255, 170, 60, 220);
        var faint = eyesOk ? new Color32(90, 235, 140, 90) : new Color32(255, 170, 60, 90);
        Ring(dot, centre, right, up, MarkerRadius, col, 0.0012f);
        if (Tuning.Look.On)
        {
            // Capped at 80° so the tangent stays finite and the ring keeps a drawable size.
            float half = MathF.Min((eyesOk ? Tuning.Look.EyeFovDeg : Tuning.Look.HeadFovDeg) * 0.5f, 80f);
            Ring(fov, centre, right, up, MarkerDistance * MathF.Tan(half * MathF.PI / 180f), faint, 0.001f);
        }
        var label = centre - up * 0.012f;
        Text.Add(Why + "\n" + EyeDetail(), Matrix.TRS(label, Quat.LookAt(label, origin), 0.25f), TextAlign.TopCenter, TextAlign.TopCenter, 0, 0, 0);
    }

    static string EyeDetail()
    {
        var head = Input.Head;
        var eyes = Input.Eyes;
        float deg = MathF.Acos(Math.Clamp(Vec3.Dot(eyes.Forward, head.Forward), -1f, 1f)) * 180f / MathF.PI;
        long sampleTime = 0;
        try { sampleTime = Backend.OpenXR.EyesSampleTime; } catch { }
        var granted = AppPermissions.EyeGranted;
        string permission = granted != null ? granted() ? "granted" : "NOT granted" : "n/a";
        var q = eyes.orientation;
        return $"HasEyeGaze {Device.HasEyeGaze}  tracked {Input.EyesTracked}  permission {permission}\n"
             + $"eye pos {(eyes.position - head.position).Length * 100:0.0} cm from head, {deg:0}° from head fwd\n"
             + $"eye q {q.x:0.000} {q.y:0.000} {q.z:0.000} {q.w:0.000}  changes {eyeChanges}, last {Time.Frame - lastEyeChangeFrame} frames ago\n"
             + $"sample time {sampleTime}";
    }

    /// <summary>Outline of the gaze marker's dot (32 steps + the close).</summary>
    static readonly LinePoint[] dot = new LinePoint[33];

    /// <summary>Outline of the look field drawn around the marker (96 steps + the close).</summary>
    static readonly LinePoint[] fov = new LinePoint[97];

    static void Ring(LinePoint[] pts, Vec3 c, Vec3 right, Vec3 up, float r, Color32 col, float thick)
    {
        for (int i = 0; i < pts.Length; i++)
        {
            // The last point repeats the first angle (2π) to close the loop, which is why the
            // arrays hold steps + 1 points.
            float a = i * MathF.PI * 2 / (pts.Length - 1);
            pts[i] = new LinePoint(c + (right * MathF.Cos(a) + up * MathF.Sin(a)) * r, col, thick);
        }
        Lines.Add(ref pts);
    }
}
