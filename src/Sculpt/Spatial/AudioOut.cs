using System.Numerics;
using Sculpt.Music;
using StereoKit;

namespace Sculpt.Spatial;

/// <summary>A live third-order Ambisonic mix, paced by the audio device.</summary>
public static class AudioOut
{
    /// <summary>What every other source sings at while somebody is speaking: a 0.8 gain, glided over 0.15 s.</summary>
    public const float NarrationDuck = 0.8f;
    public const float DuckGlideSec = 0.15f;

    public static MusicPlayer Player { get; } = new();

    public static MusicMixer Mixer => Player.Mixer;

    /// <summary>The listening mix's frame — a field placed in it holds still while the head turns.</summary>
    /// <remarks>Read on every update and every placement.</remarks>
    public static Quat Frame = Quat.Identity;

    private static readonly List<BedSource> placed = [];

    private static float duckNow = 1;

    public static float DuckNow => duckNow;

    public static void Start() => Player.Start();
    public static void Stop() => Player.Stop();
    public static string? Error => Player.Error;
    public static long Latency => Player.Queued;

    /// <summary>Puts an already-composed source on the mixer and into the placement pass.</summary>
    public static void Play(BedSource s)
    {
        // Placed before it reaches the mixer, so its first block is already at its direction and
        // level.
        PlaceNow(s, Input.Head);
        placed.Add(s);
        Mixer.AddSource(s);
    }

    /// <summary>Plays <paramref name="samples"/> as a clip source at a world position.</summary>
    public static ClipSource PlayClip(float[] samples, Vec3 at, float gain)
    {
        var s = new ClipSource(samples) { World = at, Gain = gain };
        Play(s);
        return s;
    }

    public static float AsIs => 1.6666666f;

    /// <summary>Re-places every playing source from the head: its direction relative to the frame and its gain.</summary>
    /// <remarks>Narration keeps its own level; under narration every other source's gain takes <see cref="NarrationDuck"/>, glided over 0.15 s so the duck never steps.</remarks>
    public static void Update()
    {
        var narrated = false;
        // Any unfinished narration source ducks the rest.
        foreach (var s in placed) if (s.IsNarration && !s.Done) { narrated = true; break; }
        var target = narrated ? NarrationDuck : 1f;
        // A one-pole glide, frame-rate independent: each step covers 1 - e^(-dt/0.15) of the gap,
        // about 63% per 0.15 s.
        duckNow += (target - duckNow) * (1 - MathF.Exp(-(float)Time.Step / DuckGlideSec));
        // Snaps the last 0.002 so duckNow settles exactly on its target.
        if (MathF.Abs(duckNow - target) < 0.002f) duckNow = target;
        Mixer.NarrationDuck = duckNow;
        var head = Input.Head;
        var f = Frame; var q = head.orientation;
        Mixer.SetListener(Ambisonics.Relative(new Quaternion(f.x, f.y, f.z, f.w), new Quaternion(q.x, q.y, q.z, q.w)));
        // Backwards, so RemoveAt does not skip the next source.
        for (var i = placed.Count - 1; i >= 0; i--)
        {
            var s = placed[i];
            // Finished sources leave the placement pass here; the mixer keeps its own list.
            if (s.Done) { placed.RemoveAt(i); continue; }
            PlaceNow(s, head);
        }
    }

    private static void PlaceNow(BedSource s, Pose head)
    {
        var rel = Frame.Inverse * (s.World - head.position);
        // A source at the head's own position is placed in the direction the head faces.
        if (rel.LengthSq < 1e-8f) rel = Frame.Inverse * head.Forward;
        // Narration is never ducked.
        s.Place(new Vector3(rel.x, rel.y, rel.z), s.IsNarration ? s.Gain : s.Gain * duckNow);
    }

}

/// <summary>A thing that sings into the ambisonic bed.</summary>
/// <remarks>The mixer encodes it at its placed direction; <see cref="Read"/> fills its mono samples on the audio thread and returns false once it is finished.</remarks>
public abstract class BedSource
{
    /// <summary>The source's place in the world, from which its direction is re-read every update.</summary>
    /// <remarks>The world, not the frame: the sound keeps its place while the listener turns.</remarks>
    public Vec3 World;
    public bool IsNarration;

    /// <summary>The source's encoded gain per ACN channel.</summary>
    internal readonly float[] Gains = new float[Ambisonics.Channels];

    /// <summary>A source's own strength; 0 silences it.</summary>
    public float Gain = 1;

    internal bool GainsSet;

    private readonly object placeLock = new();
    private Vector3 dir = new(0, 0, -1);
    private float gain;
    internal bool Stopping => stopping;

    /// <summary>Set once the source has finished.</summary>
    public bool Done => done;

    internal void Place(Vector3 direction, float level)
    {
        // Written by the update thread and read by the audio thread; the lock keeps direction and
        // gain a matched pair.
        lock (placeLock) { dir = direction; gain = level; }
    }

    internal (Vector3 dir, float gain) Placement { get { lock (placeLock) return (dir, gain); } }

    private volatile bool stopping;
    private volatile bool done;

    /// <summary>Asks the mixer to end it.</summary>
    public void Stop() => stopping = true;

    internal void MarkDone() => done = true;

    protected internal abstract bool Read(float[] mono, int n);
}

/// <summary>A live mono stream, fed from outside.</summary>
/// <remarks>Single writer, single reader (the audio thread).</remarks>
public sealed class RingSource : BedSource
{
    private readonly float[] ring;
    private long written;
    private long read;

    public RingSource(int capacity) => ring = new float[capacity];

    /// <summary>Samples written but not yet read.</summary>
    public long Unread => Interlocked.Read(ref written) - Interlocked.Read(ref read);

    public void Write(float[] x, int n)
    {
        var w = Interlocked.Read(ref written);
        // Writes only what fits in the free space; the rest of x is dropped, and a full ring
        // writes nothing.
        n = (int)Math.Min(n, ring.Length - (w - Interlocked.Read(ref read)));
        for (var i = 0; i < n; i++) ring[(w + i) % ring.Length] = x[i];
        // Published after the samples are stored, so the reader never sees an index ahead of its
        // data.
        Interlocked.Exchange(ref written, w + Math.Max(n, 0));
    }

    /// <summary>Once set, Read reports the end when everything written has been read.</summary>
    private volatile bool finishing;

    public void Finish() => finishing = true;

    protected internal override bool Read(float[] mono, int n)
    {
        var r = Interlocked.Read(ref read);
        // Reads only what has been written; when the ring runs short, the rest of mono is left as
        // it was.
        var n2 = (int)Math.Min(n, Interlocked.Read(ref written) - r);
        for (var i = 0; i < n2; i++) mono[i] = ring[(r + i) % ring.Length];
        Interlocked.Exchange(ref read, r + Math.Max(n2, 0));
        // Keeps going until Finish has been called and the ring has drained.
        return !finishing || Unread != 0;
    }
}

/// <summary>A mono clip singing at one direction, which may be given its samples after it starts.</summary>
public sealed class ClipSource : BedSource
{
    private float[]? pcm;
    private int pos;
    private volatile bool failed;

    public ClipSource(float[]? samples = null) => pcm = samples;

    public void SetSamples(float[]? samples)
    {
        if (samples == null) failed = true;
        else Volatile.Write(ref pcm, samples);
    }

    public bool Playing => !Done && !failed;

    protected internal override bool Read(float[] mono, int n)
    {
        if (failed) return false;
        var data = Volatile.Read(ref pcm);
        // Without samples it stays alive, waiting for SetSamples.
        if (data == null) return true;
        var n2 = Math.Min(n, data.Length - pos);
        if (n2 > 0) Array.Copy(data, pos, mono, 0, n2);
        pos += Math.Max(n2, 0);
        // Ends after the last sample; a short final block leaves the rest of mono as it was.
        return pos < data.Length;
    }
}
