using System.Diagnostics;
using StereoKit;
using ObtaRen.Model;
using Sculpt.Spatial;
using Sculpt.Music;
using ObtaRen.Synth;
using Sound = ObtaRen.Model.Sound;

namespace Sculpt;

/// <summary>Realtime playback that respects loop regions, hold modes and scrub seeks. A background thread keeps a
/// ring ahead of the playhead; a scrub seeks it to the requested time.</summary>
public sealed class StreamPlayer
{
    public const int Rate = 48000;
    public const double LeadSec = 0.06, GapSec = 0.5;
    const double TailSec = 0.5, TailFadeSec = 0.1;
    const int Chunk = 256;
    const float StreamBufferSec = 0.5f;
    /// <summary>
    /// −0.5 dB as a linear factor, about 0.944.
    /// </summary>
    internal static readonly double Ceiling = Math.Pow(10, -0.05);
    public static readonly float BedGain = Ambisonics.DistanceGain(0.5f) * 0.8f;
    /// <summary>When set, the sound's loop region is ignored and the hold mode decides how playback continues.</summary>
    public volatile bool IgnoreLoop = false;
    /// <summary>How many turnarounds a between-markers bounce makes before the pass restarts.</summary>
    public const int BouncesPerPass = 2;
    /// <summary>Bounce stepping: false bounces between the pass start and the hold end; true bounces between the attack end
    /// and the fade point BouncesPerPass times, then restarts the pass.</summary>
    public volatile bool BounceBetweenMarkers = false;

    ObtaRen.Model.Sound? pending;
    Thread? thread;
    volatile bool running;
    RingSource? stream;
    /// <summary>Marks stamped by the synth thread for every block it wrote, read by PlayheadSec; one lock because the pair is compound.</summary>
    readonly object markLock = new();
    readonly (long Out, double At, int Dir)[] marks = new (long, double, int)[512];
    int markCount, markHead;
    long written; // frames written to the ring: never resets (the ring's Unread is cumulative too)
    double scrubTarget = double.NaN; // NaN = run free; else the audio is asked to be AT this time (via Scrub)
    double previewA = double.NaN, previewB = double.NaN; // live range preview: NaN = no preview
    double startAt = double.NaN; // where playback begins (Play's fromSec; NaN = the pass start)
    /// <summary>Scrub granularity: while the playhead stays within [target − ScrubBehindSec, target + ScrubGrainSec] the
    /// stream is not re-seeked.</summary>
    public const double ScrubBehindSec = 0.03, ScrubGrainSec = 0.09;
    const int ScrubFade = 64; // 1.33 ms at Rate

    public bool IsPlaying => running;
    /// <summary>Hear one pass from here and make no sound after it.</summary>
    public bool Once { get; set; }

    public double Load { get; private set; } // mean render-seconds per audio-second
    public string? Error { get; private set; }

    /// <summary>Jump the running stream to audio time <paramref name="sec"/>. null or NaN releases back to free-running.</summary>
    public void Scrub(double? sec)
    {
        Volatile.Write(ref scrubTarget, sec.GetValueOrDefault(double.NaN));
    }

    /// <summary>Preview exactly (A, B). null = stop previewing.</summary>
    public void Preview((double A, double B)? range)
    {
        // Order: set B first, THEN A (the value the synth thread checks first).
        Volatile.Write(ref previewB, range?.B ?? double.NaN);
        Volatile.Write(ref previewA, range?.A ?? double.NaN);
    }

    public void SetSound(Sound sound) => Interlocked.Exchange(ref pending, sound);

    public void Play(Sound sound, Vec3 at, double? fromSec = null)
    {
        Stop();
        startAt = fromSec ?? double.NaN;
        SetSound(sound);
        Error    = AudioOut.Error;
        stream = new RingSource(24000) { World = at, Gain = BedGain }; // 0.5 s ring
        AudioOut.Play(stream);
        // Marks and the written count are reset under the lock before the new thread starts, so
        // PlayheadSec never mixes old marks with the new ring.
        lock (markLock) { markCount = markHead = 0; written = 0; }
        running = true;
        thread = new Thread(Run) { IsBackground = true, Name = "Synth stream", Priority = ThreadPriority.AboveNormal };
        thread.Start();
    }

    public void Stop()
    {
        if (thread == null && stream == null) return;
        running = false;
        // The join waits for the thread for up to one second before the ring is stopped.
        thread?.Join(1000);
        thread = null;
        stream?.Stop();
        stream = null;
        Load = 0;
    }

    public void SetPosition(Vec3 at) { RingSource? s = stream; if (s != null) s.World = at; }

    /// <summary>The time of whatever is (about to be) audible, null when idle: resolved from the marks the synth
    /// thread stamped for every block it wrote, against the source's unread frames and AudioOut.Latency.</summary>
    public double? PlayheadSec => IsPlaying && stream is { } s && LivePlayhead(s) is { } sec ? sec : null;
    double? LivePlayhead(RingSource s)
    {
        lock (markLock)
        {
            if (markCount == 0) return null;
            // The output frame now audible is the frames written, minus the frames still queued in
            // the ring, minus the device latency. For example, 9600 written, 2400 unread and 480
            // latency give frame 6720.
            long cleared = written - s.Unread - AudioOut.Latency;
            // Walks the marks from newest to oldest and takes the first block whose start has
            // already been played out. It then adds the elapsed frames in that block's direction,
            // so a reverse bounce moves the playhead backward.
            for (int i = 0; i < markCount; i++) { var m = marks[(markHead - 1 - i + marks.Length) % marks.Length]; if (m.Out <= cleared) return m.At + m.Dir * (cleared - m.Out) / (double)Rate; }
            return null; // nothing stamped has been released yet
        }
    }

    /// <summary>Synth thread entry: any synth exception stops the stream and is stored in Error.</summary>
    void Run()
    {
        try { Loop(); }
        catch (Exception e)
        {
            Error = "Streaming stopped: " + e.Message;
            Log.Err(e.ToString());
            running = false;
        }
    }

    void Loop()
    {
        var main = new SynthStream(Rate); // the audible stream
        var aux  = new SynthStream(Rate); // rings on after a repeat seam
        const int fade = 4800;    // 0.1 s fade-out of the previous cycle
        double[] auxBuf = new double[Chunk];
        long auxLeft = 0;
        int bounces = 0; // turnarounds of the current pass

        double holdEnd = 0, fadeAt = 0, attackEnd = 0;
        Sound? live = null;
        double[] src = new double[Chunk], prevOut = new double[Chunk];
        int prevSamples = 0;
        float[] fblk = new float[Chunk];
        // 48000 × 60 / 1000 = 2880 frames. Keeping the stock small holds scrub and preview latency
        // low.
        long stockTarget = Rate * 60 / 1000; // keep ~60 ms queued in the ring
        double seekFrom = 0, tail = 0, loopStart = 0, loopEnd = 0;
        bool hasLoop = false;
        // Gain rides toward a fixed ceiling below 0 dBFS; each block eases from the previous gain to the new one.
        double gain = 1, peakEst = 1, passPeak = 0;
        double loadAcc = 0, loadWall = 0;
        var sw = new Stopwatch();

        while (running)
        {
            var model = Interlocked.Exchange(ref pending, null);
            if (model != null)
            {
                bool first = live == null;
                main.SetSound(model); aux.SetSound(model);
                live = model;
                (seekFrom, tail) = PassBounds(live);
                holdEnd   = tail - 0.5;
                double noteAt = Music.SoundBank.NoteStart(live);
                attackEnd = noteAt + Hold.AttackSec(live);
                // The fade point is clamped to holdEnd so that a between-markers bounce never
                // turns past the hold end.
                fadeAt    = Math.Min(noteAt + Hold.FadeSec(live), holdEnd);
                hasLoop   = live.Loop is { } lp && lp.EndSec > lp.StartSec;
                if (hasLoop) { loopStart = live.Loop!.StartSec; loopEnd = live.Loop.EndSec; }
                if (first)
                {
                    // Only the first sound seeks. Later SetSound calls keep the current position,
                    // so edits don't restart playback.
                    main.Seek(double.IsNaN(startAt) ? seekFrom : startAt);
                    peakEst = EstimatePeak(live); gain = Ceiling / peakEst;
                }
            }
            RingSource? s = stream;
            if (live == null || s == null) { Thread.Sleep(2); continue; }
            // Only renders when the ring has fallen below its stock target. Otherwise the thread
            // sleeps briefly and polls again.
            if (s.Unread >= stockTarget) { Thread.Sleep(1); continue; }
            double scrub   = Volatile.Read(in scrubTarget);
            double preview = Volatile.Read(in previewA);
            double pb      = Volatile.Read(in previewB);
            // A preview overrides the scrub target. Playback is held inside [A − ScrubBehindSec,
            // B) and re-seeks to A whenever it leaves that span.
            bool   prv     = !double.IsNaN(preview) && !double.IsNaN(pb) && pb > preview;
            if (prv) scrub = preview;
            bool retargeted = false;
            if (!double.IsNaN(scrub))
            {
                main.Direction = 1; bounces = 0;
                double now = main.TimeSec;
                bool grain = prv ? now < preview - ScrubBehindSec || now >= pb
                                 : now < scrub - ScrubBehindSec || now > scrub + ScrubGrainSec;
                if (grain)
                {
                    main.Seek(scrub); retargeted = true;
                    // Fade out the end of the block still waiting to be written, so the jump doesn't click.
                    int sfade = Math.Min(ScrubFade, prevSamples);
                    // The held block is faded linearly to zero over its last 64 samples, or over
                    // fewer if the block is shorter. The new position's ramp-in then starts from
                    // silence.
                    for (int i = 0; i < sfade; i++) prevOut[prevSamples - sfade + i] *= 1 - (i + 1) / (double)sfade;
                }
            }
            bool useLoop = hasLoop && !IgnoreLoop;
            HoldMode hold = Once || useLoop ? HoldMode.Off : Hold.Of(live);
            // A bounce span shorter than 50 ms would flip direction almost every block, so it
            // falls back to repeat.
            if (hold == HoldMode.Bounce && fadeAt - attackEnd < 0.05) hold = HoldMode.Repeat;
            if (hold != HoldMode.Bounce) main.Direction = 1;
            double end = useLoop ? loopEnd : hold == HoldMode.Off ? tail : holdEnd;
            // While previewing or scrubbing, end is pushed at least one sample, or 256 samples,
            // past the current time. This keeps the sample count positive and stops a loop or pass
            // end from cutting in.
            if (prv) end = Math.Max(pb, main.TimeSec + 1d / Rate);
            else if (!double.IsNaN(scrub)) end = Math.Max(end, main.TimeSec + 256d / Rate);
            else if (hold == HoldMode.Bounce && !BounceBetweenMarkers)
            {
                if (main.Direction > 0 && main.TimeSec >= holdEnd) main.Direction = -1;
                else if (main.Direction < 0 && main.TimeSec <= seekFrom) main.Direction = 1;
            }
            else if (hold == HoldMode.Bounce)
            {
                if (main.Direction > 0 && bounces < BouncesPerPass && main.TimeSec >= fadeAt) { main.Direction = -1; bounces++; }
                else if (main.Direction < 0 && main.TimeSec <= attackEnd) main.Direction = 1;
                else if (main.Direction > 0 && bounces >= BouncesPerPass && main.TimeSec >= tail)
                {
                    main.Seek(seekFrom); bounces = 0;
                    // At each pass restart the estimate becomes the peak actually measured over
                    // the pass just played. It is kept unchanged if that pass was silent.
                    if (passPeak > 0) peakEst = passPeak;
                    passPeak = 0;
                }
                // Direction or seeks can put time before the pass start. This forces it back to
                // seekFrom so the between-markers bounce never plays pre-roll.
                if (main.TimeSec < seekFrom) { main.Direction = 1; main.Seek(seekFrom); }
            }
            else if (hold == HoldMode.Repeat && main.TimeSec >= end)
            {
                (main, aux) = (aux, main); main.Direction = 1; main.Seek(seekFrom); auxLeft = Rate / 2;
                if (passPeak > 0) peakEst = passPeak;
                passPeak = 0;
            }
            else if (main.TimeSec >= end)
            {
                if (Once && !useLoop)
                {
                    // last pass: flush the pending block, then nothing at all
                    for (int i = 0; i < prevSamples; i++) fblk[i] = (float)Math.Clamp(prevOut[i] * gain, -1, 1);
                    if (prevSamples > 0) s.Write(fblk, prevSamples);
                    s.Finish(); running = false; return;
                }
                main.Seek(useLoop ? loopStart : seekFrom);
                if (passPeak > 0) peakEst = passPeak;
                passPeak = 0;
            }
            bool bouncing = hold == HoldMode.Bounce && double.IsNaN(scrub);
            bool between   = BounceBetweenMarkers;
            // A block is clamped to 1..Chunk samples and sized to stop exactly at the next
            // turnaround or end. Direction changes and seams therefore fall on block boundaries.
            int samples = (int)Math.Clamp(Math.Ceiling(
                (!bouncing ? end - main.TimeSec : !between ? (main.Direction > 0 ? holdEnd - main.TimeSec : main.TimeSec - seekFrom)
                                                            : (main.Direction > 0 ? (bounces < BouncesPerPass ? fadeAt : tail) - main.TimeSec : main.TimeSec - attackEnd)) * Rate),
                1, Chunk);
            double i0 = main.TimeSec; int d0 = main.Direction; // which start this block belongs to
            sw.Restart();
            main.Render(src, samples);
            if (auxLeft > 0)
            {
                aux.Render(auxBuf, samples);
                // The weight stays at 1 until auxLeft drops to `fade`, then falls linearly to 0.
                for (int i = 0; i < samples; i++) src[i] += auxBuf[i] * Math.Clamp((auxLeft - i) / (double)fade, 0, 1);
                auxLeft -= samples;
            }
            // This is the counterpart of the fade-out applied to the held block, and it only runs
            // on the block right after a seek.
            if (retargeted) for (int i = 0; i < Math.Min(ScrubFade, samples); i++) src[i] *= (i + 1) / (double)ScrubFade; // ramp IN
            double peak = 0;
            for (int i = 0; i < samples; i++) peak = Math.Max(peak, Math.Abs(src[i]));
            passPeak = Math.Max(passPeak, peak);
            // The gain target is based on the larger of the estimated and measured peak, floored
            // at 1e-3. This caps the gain at Ceiling×1000 and keeps the output under about −0.5
            // dBFS.
            double target = Ceiling / Math.Max(Math.Max(peakEst, passPeak), 1e-3);
            // Output runs one block behind the render. Holding a block back lets its gain ease
            // toward a target that already knows the next block's peak, and lets a scrub fade its
            // tail before it is written.
            if (prevSamples > 0) // the previous block goes out now, its gain eased toward the new target
            {
                for (int i = 0; i < prevSamples; i++)
                    fblk[i] = (float)Math.Clamp(prevOut[i] * (gain + (target - gain) * (i + 1) / prevSamples), -1, 1);
                s.Write(fblk, prevSamples);
                lock (markLock) written += prevSamples;
            }
            gain = target;
            Array.Copy(src, prevOut, samples);
            prevSamples = samples;
            // A mark records the written count at the moment this block was rendered. The block
            // itself is only written on the next pass, so that count is where its first frame will
            // land in the ring.
            lock (markLock) { marks[markHead] = (written, i0, d0); markHead = (markHead + 1) % marks.Length; markCount = Math.Min(markCount + 1, marks.Length); } // this block's tap point
            loadAcc += sw.Elapsed.TotalSeconds; loadWall += samples / (double)Rate;
            if (loadWall >= 1.0) { Load = loadAcc / loadWall; loadAcc = loadWall = 0; }
        }
    }

    /// <summary>The pass span: from the earliest layer point or hit (or the trim start) to the latest one plus its
    /// lead, then TailSec of tail.</summary>
    static (double Start, double EndSec) PassBounds(Sound s)
    {
        double lo = double.MaxValue, hi = 0;
        foreach (var l in s.Layers) if (l.Points.Count > 0) { lo = Math.Min(lo, l.Points.Min(p => p.Time)); hi = Math.Max(hi, l.Points.Max(p => p.Time) + 0.010); }
        foreach (var h in s.Hits) { lo = Math.Min(lo, h.Time); hi = Math.Max(hi, h.EndSec + (h.Ribbon != null ? 0.010 : LeadSec)); }
        // With no points or hits, the pass spans the sound's duration, at least TailFadeSec, plus
        // the tail.
        if (lo == double.MaxValue) return (0, Math.Max(s.DurationSec, TailFadeSec) + TailSec);
        if (s.TrimStartSec is { } trim) lo = trim;
        lo = Math.Max(0, lo - 0.005);
        // The pass is at least 50 ms long before the tail is added.
        return (lo, Math.Max(hi, lo + 0.05) + TailSec);
    }

    /// <summary>Peak level estimate from the loudest point or hit, floored at −60 dB.</summary>
    internal static double EstimatePeak(Sound s)
    {
        double db = -60;
        foreach (var l in s.Layers) foreach (var p in l.Points) db = Math.Max(db, p.LoudnessDb);
        foreach (var h in s.Hits) db = Math.Max(db, h.LoudnessDb);
        return Math.Max(Math.Pow(10, db / 20), 1e-3);
    }
}
