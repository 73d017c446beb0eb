using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using Sculpt.Spatial;
using StereoKit;
using ObtaRen.Model;
using ObtaRen.Synth;

namespace Sculpt.Music;

/// <summary>
/// The music engine: a sample-accurate mixer that plays the live song state, read-only, as
/// audio. The schedule runs on the audio thread, measured in samples, so the score cannot drift.
///
/// Transport commands (play, pause, stop, seek, note) reach the mixer through a queue drained
/// at the top of every chunk; the song arrives as a published snapshot. Voices are a fixed
/// pool. A voice sounds a rendered sample body, or the track's own live instrument held as a
/// stream, capped by the live limit and lowered when the measured load is too high.
/// </summary>
public sealed class MusicMixer
{
    public const int Rate = 48000;
    public const int MaxVoices = 256;
    public const int MaxLive = 4;

    /// <summary>Where the limit sliders stop.</summary>
    public const int VoiceCeiling = MaxVoices;
    public const int LiveCeiling = 8;
    public const double LoadHigh = 0.5; // above this, the live cap eases downward
    public const double LoadLow = 0.3;  // below this, the live cap recovers
    public const int MaxResampleSemitones = 12;

    public const float MasterGain = 0.6f;
    public const int Latency = 256; // one chunk, ~5 ms at 48 kHz

    public const float SpatialGain = 1.0f;

    public const double MaxGateSec = 30.0; // a gate with no release ends here
    public const int MaxBuses = 128;
    private long gateCounter; // NoteOn/NoteFor tags: zero means not a gate

    private volatile int voiceLimit = MaxVoices;
    private volatile int liveLimit = MaxLive;

    /// <summary>Live voices allowed right now: lowered when the mixer cannot keep up, recovered when it can.</summary>
    public int LiveCap { get; private set; } = MaxLive;

    public int VoiceLimit { get => voiceLimit; set => voiceLimit = Math.Clamp(value, 1, MaxVoices); }
    public int LiveLimit { get => liveLimit; set => liveLimit = Math.Clamp(value, 0, LiveCeiling); }

    /// <summary>Multiplies the music's level, so it can dip under something louder; 1f by default.</summary>
    private float duck = 1f;
    private float duckNow = 1f;
    private float narrationDuck = 1f;

    public float Duck { get => Volatile.Read(ref duck); set => Volatile.Write(ref duck, Math.Clamp(value, 0f, 1f)); }

    /// <summary>A narration over this music: the music dips, then returns.</summary>
    public float NarrationDuck { get => Volatile.Read(ref narrationDuck); set => Volatile.Write(ref narrationDuck, Math.Clamp(value, 0f, 1f)); }

    /// <summary>Output gain into the stream, separate from the score's own volumes.</summary>
    public float OutputGain { get; set; } = 1f;

    /// <summary>The master limiter: on, peaks meet the ceiling softly.</summary>
    public bool Limiter { get; set; } = true;

    /// <summary>Just under full scale, so the output keeps a little headroom.</summary>
    public static readonly double LimitCeiling = Math.Pow(10, -0.05);
    public const double LimitReleaseSec = 0.3;
    private double limitGain = 1.0;
    private double limiterMin = 1.0;
    private double limiterWindow;

    /// <summary>The deepest limiter gain over the last ~1 s window, in dB (0 = no gain taken).</summary>
    public double LimiterDb { get; private set; }
    private long voiceCounter;
    private const int FadeSlots = 8;
    private readonly double[] liveBuf = new double[256];
    private readonly double[][] stage = Enumerable.Range(0, Ambisonics.Channels).Select(_ => new double[Latency]).ToArray();
    private readonly float[][] outPair = new float[2][];
    private readonly float[] monoR = new float[Latency];
    private readonly double[][] held = Enumerable.Range(0, Ambisonics.Channels).Select(_ => new double[Latency]).ToArray();
    /// <summary>
    /// Each entry is a re-fire waiting to start this chunk: track, note, velocity, hold left, gate,
    /// the sample it starts at, and the tag; at most MaxVoices per chunk, extras are dropped.
    /// </summary>
    private readonly (int tid, int midi, float vel, long hold, long gate, int delay, long tag)[] repeats = new (int, int, float, long, long, int, long)[MaxVoices];
    private int repeatCount; // re-fires queued during this chunk
    private long chunkNo;
    /// <summary>
    /// FadeSlots extra slots beyond MaxVoices leave room for fading voices, so a fade started to
    /// make room does not have to free its own slot first.
    /// </summary>
    private readonly Voice[] voices = new Voice[MaxVoices + FadeSlots];

    private readonly float[][] buses = NewChannels(MaxBuses); // one mono bus per track
    private readonly float[][] bed = NewChannels(Ambisonics.Channels);
    private readonly bool[] busUsed = new bool[MaxBuses]; // which buses carried a voice this chunk
    private readonly float[][] busGain = Enumerable.Range(0, MaxBuses).Select(_ => new float[Ambisonics.Channels]).ToArray();
    /// <summary>
    /// The sign carries the mode: a positive id means bed gains, a negative one stereo gains, so a
    /// mode switch starts fresh instead of ramping across modes.
    /// </summary>
    private readonly int[] busGainTrack = new int[MaxBuses]; // the track whose gains busGain[i] holds; zero = stale
    private readonly float[] target = new float[Ambisonics.Channels];
    private readonly float[] decL = new float[Latency], decR = new float[Latency];
    private readonly int[] levelIds = new int[MaxBuses];
    private readonly float[] levels = new float[MaxBuses];

    private double beat;
    private bool playing;
    private bool reverse;
    private bool ended;
    private long samplesOut;
    private int markHead;
    private int markCount;
    private double busySec;
    private double audioSec;
    private long lastCapChange;
    private bool shapedBeforeDecode;
    private float fadeNow = 1f;

    /// <summary>Called on the audio thread for every note started: track id, midi note, and the source that sounds it.</summary>
    public System.Action<int, int, VoiceSource>? OnNote;

    /// <summary>The headphone renderer; without one, a binaural output renders as stereo.</summary>
    public BinauralDecoder? Decoder { get; set; }

    public MixOutput Output { get; set; } = MixOutput.Binaural;

    /// <summary>True when this chunk was rendered through the headphone renderer.</summary>
    public bool SpatialActive { get; private set; }

    // The listener's head: written by another thread, read by the audio thread once a chunk.
    // A lock, not a volatile — a quaternion is not an atomic.
    private readonly object listenerLock = new();
    private Quaternion listener = Quaternion.Identity;

    /// <summary>Extra moving sources mixed into the bed. The array is replaced under a lock, never edited.</summary>
    private BedSource[] extras = Array.Empty<BedSource>();
    private readonly object extrasLock = new();
    private readonly float[] extraMono = new float[Latency];

    private static float[][] NewChannels(int count) => Enumerable.Range(0, count).Select(_ => new float[Latency]).ToArray();

    /// <summary>Adds a source that is encoded at its own position each chunk; it is dropped when it ends or stops.</summary>
    public void AddSource(BedSource src)
    {
        // The array is replaced rather than edited, so MixExtras can iterate a snapshot without a
        // lock while sources are added or dropped.
        lock (extrasLock) extras = extras.Append(src).ToArray();
    }

    private void DropSource(BedSource src)
    {
        lock (extrasLock) extras = extras.Where(x => x != src).ToArray();
        src.MarkDone();
    }

    private void MixExtras(int n)
    {
        foreach (var src in Volatile.Read(ref extras))
        {
            Array.Clear(extraMono, 0, n);
            bool keep;
            try { keep = src.Read(extraMono, n); }
            catch (Exception ex) { Log.Err("Audio source: " + ex.Message); keep = false; }
            bool dying = src.Stopping;
            if (dying) // the fade, written into the samples
                for (int i = 0; i < n; i++) extraMono[i] *= 1f - (i + 1) / (float)n;
            var (pos, dist) = src.Placement;
            Ambisonics.Encode(pos, dist, target);
            var gains = src.Gains;
            // A new source starts from its target gains, so its first chunk does not ramp in from
            // silence at the wrong position.
            if (!src.GainsSet) { Array.Copy(target, gains, Ambisonics.Channels); src.GainsSet = true; }
            for (int c = 0; c < Ambisonics.Channels; c++)
            {
                float from = gains[c], step = (target[c] - from) / n;
                gains[c] = target[c];
                if (from == 0 && step == 0) continue;
                var b = bed[c];
                for (int i = 0; i < n; i++) b[i] += extraMono[i] * (from + step * (i + 1));
            }
            if (!keep || dying) DropSource(src);
        }
    }

    /// <summary>The listener's head orientation; an invalid one falls back to Identity.</summary>
    public void SetListener(Quaternion head)
    {
        // A zero-length or non-finite quaternion cannot be normalised, so it becomes Identity
        // instead of sending NaN into the decoder.
        if (head.LengthSquared() < 1e-8f || !float.IsFinite(head.W)) head = Quaternion.Identity;
        lock (listenerLock) listener = Quaternion.Normalize(head);
    }

    /// <summary>The post-fade level of this track's bus.</summary>
    public float LevelOf(int trackId)
    {
        var s = Volatile.Read(ref song);
        int idx = Array.FindIndex(s.Tracks, x => x.Id == trackId);
        if (idx < 0) return 0;
        int b = s.Buses.Item1[idx];
        // levelIds[b] is zero once a bus is past the song's track count, so a stale level from an
        // earlier song reads 0.
        return b < MaxBuses && levelIds[b] != 0 ? levels[b] : 0;
    }

    /// <summary>Render time over audio time, measured every quarter second.</summary>
    public double Load { get; private set; }

    /// <summary>When set, stands in for the measured render time in Load.</summary>
    public double? LoadOverride { get; set; }
    public int ActiveVoices { get; private set; }
    public int ActiveLive { get; private set; }

    public bool Playing => Volatile.Read(ref playing);

    /// <summary>Playback reached the song's end and stopped itself.</summary>
    public bool Ended => Volatile.Read(ref ended);
    public double Beat => Volatile.Read(ref beat);

    public long SamplesOut => Interlocked.Read(ref samplesOut);

    public SongState Song => Volatile.Read(ref song);

    public void Publish(SongState s) => Volatile.Write(ref song, s);

    public void Play()
    {
        commands.Enqueue(() => { playing = true; reverse = false; ended = false; });
    }

    /// <summary>Play backwards from the playhead; playback stops when it reaches beat 0.</summary>
    public void Rewind()
    {
        commands.Enqueue(() => { playing = true; reverse = true; });
    }

    public bool Reversing => Volatile.Read(ref reverse);

    public void Pause() => commands.Enqueue(() => { playing = false; });

    /// <summary>Transport reset: stopped at beat 0, every voice ended, the decoder and load meter cleared.</summary>
    public void Reset() => commands.Enqueue(() =>
    {
        playing = false;
        reverse = false;
        ended = false;
        beat = 0;
        for (int i = 0; i < voices.Length; i++) End(ref voices[i]);
        Decoder?.Reset();
        LiveCap = liveLimit;
        busySec = audioSec = 0;
        Load = 0;
    });

    /// <summary>Pause and return the playhead to beat 0, fading out every sounding note.</summary>
    public void Stop()
    {
        commands.Enqueue(() => { playing = false; beat = 0; ended = false; FadeAll(); });
    }

    /// <summary>Move the playhead, transport unchanged; every sounding note fades out.</summary>
    public void Seek(double b) => commands.Enqueue(() => { beat = b; ended = false; FadeAll(); });

    /// <summary>Move the playhead and play forward from it; sounding notes keep playing.</summary>
    public void PlayFrom(double b) => commands.Enqueue(() => { beat = b; playing = true; reverse = false; ended = false; });

    /// <summary>Move the playhead and play forward from it, fading out every sounding note.</summary>
    public void JumpAndPlay(double b) => commands.Enqueue(() =>
    {
        beat = b; playing = true; reverse = false; ended = false;
        FadeAll();
    });

    /// <summary>A keystroke: plays on the next chunk.</summary>
    public void NoteNow(int trackId, int midi, float velocity)
        => commands.Enqueue(() =>
        {
            var tr = Array.Find(song.Tracks, x => x.Id == trackId);
            if (tr != null) Start(tr, midi, velocity, 0, 0, song.Bpm, gate: 0);
        });

    /// <summary>A gated note's start: the voice holds until NoteOff arrives with the returned tag,
    /// or until MaxGateSec in case the release never comes.</summary>
    public long NoteOn(int trackId, int midi, float velocity)
    {
        long gate = Interlocked.Increment(ref gateCounter);
        commands.Enqueue(() =>
        {
            var tr = Array.Find(song.Tracks, x => x.Id == trackId);
            if (tr != null) Start(tr, midi, velocity, 0, 0, song.Bpm, gate: gate);
        });
        return gate;
    }

    /// <summary>The release: a looping voice fades out, a one-shot plays to its own end.</summary>
    public void NoteOff(long gate)
    {
        if (gate <= 0) return;
        commands.Enqueue(() =>
        {
            for (int i = 0; i < voices.Length; i++)
            {
                ref Voice v = ref voices[i];
                if (v.Active && v.Gate == gate)
                {
                    v.Gate = 0;
                    // A looping voice needs a release fade to stop; a one-shot only loses its hold
                    // and plays to its body's end. The FadeLeft check keeps a fade already running
                    // from restarting.
                    if (v.Looping) { v.Hold = -1; if (v.FadeLeft < 0) Fade(ref v, ReleaseFadeSamples); }
                    else v.Hold = -1;
                }
            }
        });
    }

    /// <summary>A composed note: sounds now, held for its written duration. The returned tag
    /// stays on every re-fire of the note, for SetTaggedLength and StopTagged.</summary>
    public long NoteFor(int trackId, int midi, float velocity, double beats)
    {
        long tag = Interlocked.Increment(ref gateCounter);
        commands.Enqueue(() =>
        {
            var tr = Array.Find(song.Tracks, x => x.Id == trackId);
            if (tr != null) Start(tr, midi, velocity, 0, beats, song.Bpm, gate: 0, tag: tag);
        });
        return tag;
    }

    /// <summary>
    /// Sets the total length of the tagged notes: the hold left is that length minus what has
    /// already sounded; a length already passed releases now, and no length releases the hold.
    /// </summary>
    public void SetTaggedLength(long tag, double totalBeats)
    {
        if (tag <= 0) return;
        commands.Enqueue(() =>
        {
            var s = song;
            for (int i = 0; i < voices.Length; i++)
            {
                ref Voice v = ref voices[i];
                if (v.Active && v.Tag == tag && !v.Passed && v.FadeLeft < 0)
                {
                    int trackId = v.TrackId;
                    var tr = Array.Find(s.Tracks, x => x.Id == trackId);
                    long total = totalBeats > 0 && s.Bpm > 0
                        ? (long)(totalBeats * 60.0 / s.Bpm * Rate) : -1;
                    long played = Math.Max(0, samplesOut - v.StartedAt);
                    // A Body-mode note whose length covers the whole body just plays the body out,
                    // with no hold to keep.
                    if (total < 0 || tr?.Hold == HoldMode.Body && total >= v.BodyEnd)
                    {
                        v.Hold = -1; v.CutShort = false;
                        if (v.Looping) Fade(ref v, ReleaseFadeSamples);
                    }
                    else
                    {
                        // A looping note counts from the tag's earliest voice, since re-fires have
                        // reset their own StartedAt; a one-shot counts from its own start.
                        long left = v.Looping ? total - TaggedPlayed(tag) : total - played;
                        if (left <= 0) { v.Hold = -1; Fade(ref v, ReleaseFadeSamples); }
                        else { v.Hold = left; v.CutShort = !v.Looping && total < v.BodyEnd; }
                    }
                }
            }
        });
    }

    /// <summary>How long the tagged notes have sounded, from the earliest start among the tag's voices.</summary>
    private long TaggedPlayed(long tag)
    {
        long since = long.MaxValue;
        foreach (ref var w in voices.AsSpan())
            if (w.Active && w.Tag == tag) since = Math.Min(since, w.StartedAt);
        // With no voice left carrying the tag nothing has sounded, so the count is 0.
        return since == long.MaxValue ? 0 : Math.Max(0, samplesOut - since);
    }

    /// <summary>Releases every voice carrying the tag.</summary>
    public void StopTagged(long tag)
    {
        if (tag <= 0) return;
        commands.Enqueue(() =>
        {
            for (int i = 0; i < voices.Length; i++)
                if (voices[i].Active && voices[i].Tag == tag && voices[i].FadeLeft < 0)
                { voices[i].Hold = -1; Fade(ref voices[i], ReleaseFadeSamples); }
        });
    }

    /// <summary>The beat at a past sample, from the marks stamped each chunk; NaN for samples not yet marked.</summary>
    public double BeatAt(long sample)
    {
        lock (markLock)
        {
            for (int i = 0; i < markCount; i++)
            {
                // Marks are walked newest first, so the first one at or before the sample is the
                // chunk that sounded it; at 1024 marks of 256 samples the history covers about 5.5
                // s.
                var (at, b, rate) = marks[(markHead - 1 - i + marks.Length) % marks.Length];
                if (at <= sample) return b + (sample - at) * rate;
            }
            return double.NaN;
        }
    }

    /// <summary>Drain the queue and zero every voice and the mix state, synchronously on the caller's thread.</summary>
    public void ResetForRender()
    {
        // Queued commands are dropped, not run, so nothing from the live session leaks into an
        // offline render.
        while (commands.TryDequeue(out _)) { }
        for (int i = 0; i < voices.Length; i++) End(ref voices[i]);
        foreach (var b in held) Array.Clear(b);
        playing = false; reverse = false; ended = false;
        beat = 0;
        limitGain = 1; fadeNow = 1; duck = duckNow = 1;
        // Clearing the owning tracks makes every bus start fresh at its target gain.
        Array.Clear(busGainTrack); // the gains rebuild next chunk; the crossfade must not ramp from the last song
        // The marks are stamped against samplesOut, which this resets to 0.
        lock (markLock) { markHead = 0; markCount = 0; }
        samplesOut = 0;
    }

    /// <summary>The song's fade-in and fade-out (squared), only for an arranged song that ends.</summary>
    private static float FadeAt(SongState s, double b)
    {
        // Only an arranged, non-repeating song with a finite end fades; loops and endless songs
        // always play at full level.
        if (s.Segments == null || s.Repeat > 0 || !double.IsFinite(s.End)) return 1f;
        double g = 1;
        if (s.FadeIn > 0 && b < s.FadeIn)
        {
            double x = Math.Clamp(b / s.FadeIn, 0, 1);
            // Squared, so the fade rises slowly at first: halfway through the fade-in the gain is
            // 0.25.
            g *= x * x;
        }
        if (s.FadeOut > 0 && b > s.End - s.FadeOut)
        {
            double x = Math.Clamp((s.End - b) / s.FadeOut, 0, 1);
            g *= x * x;
        }
        return (float)g;
    }

    private SongState song = SongState.Empty;
    private readonly ConcurrentQueue<Action> commands = new();
    private readonly object markLock = new();
    private readonly (long at, double beat, double rate)[] marks = new (long, double, double)[1024];
    private readonly Stopwatch sw = new();

    /// <summary>How many notes each source sounded, indexed by VoiceSource.</summary>
    public readonly int[] SourceCounts = new int[Enum.GetValues<VoiceSource>().Length];

    public void ResetCounts() => Array.Clear(SourceCounts);

    /// <summary>Audio thread. Exactly one chunk, mono out: the stereo render averaged.</summary>
    public void Render(float[] output, int n)
    {
        Render(output, monoR, n);
        for (int i = 0; i < n; i++) output[i] = 0.5f * (output[i] + monoR[i]);
    }

    public void Render(float[] left, float[] right, int n)
    {
        // Ambisonic renders 16 channels, not a stereo pair.
        if (Output == MixOutput.Ambisonic) throw new InvalidOperationException("The mixer is set to ambisonic output: use RenderAmbisonic.");
        outPair[0] = left; outPair[1] = right;
        RenderCore(n, Output == MixOutput.Binaural && Decoder != null ? MixOutput.Binaural : MixOutput.Stereo, outPair, 2);
    }

    /// <summary>The mix to 16 ambisonic channels, with no decoder.</summary>
    public void RenderAmbisonic(float[][] channels, int n) => RenderCore(n, MixOutput.Ambisonic, channels, Ambisonics.Channels);

    /// <summary>
    /// How the mixer shapes the output.
    /// Binaural: through the ambisonic bed and the headphone decoder.
    /// Stereo: each track panned into a stereo pair.
    /// Ambisonic: the bed itself, 16 channels.
    /// </summary>
    public enum MixOutput { Binaural, Stereo, Ambisonic }

    /// <summary>One chunk: commands → scheduled notes → voices → buses → limiter → output.</summary>
    private void RenderCore(int n, MixOutput mode, float[][] outCh, int chCount)
    {
        // Every buffer is sized to Latency, and the limiter's lookahead and the marks assume one
        // chunk per call.
        if (n != Latency) throw new ArgumentException($"MusicMixer renders whole chunks of {Latency} samples.");
        sw.Restart();

        while (commands.TryDequeue(out var cmd)) cmd();

        var s = song;
        // A stopped transport has rate 0: the beat stays put and no notes are scheduled.
        double rate = playing ? s.Bpm / 60.0 / Rate * (reverse ? -1 : 1) : 0;
        // A mark per chunk: the sample this chunk finishes at, the beat it starts from, and the rate.
        lock (markLock)
        {
            // The mark is keyed to the chunk's end sample because the output lags one chunk behind
            // the render through the limiter lookahead; BeatAt reads the beat heard at a sample,
            // not the one rendered.
            marks[markHead] = (samplesOut + Latency, beat, rate);
            markHead = (markHead + 1) % marks.Length;
            markCount = Math.Min(markCount + 1, marks.Length);
        }

        if (playing)
        {
            // The rate is negative in reverse, so b1 falls below b0; lo and hi give the window in
            // increasing order for the occurrence search.
            double b0 = beat, b1 = beat + n * rate;
            bool runOut = false, atEnd = false;
            // Reaching beat 0 in reverse clamps the window at 0 and flags the run-out, which also
            // admits a note sitting exactly on beat 0.
            if (reverse && b1 <= 0) { b1 = Math.Min(0, b0); runOut = true; }
            if (!reverse && s.Segments != null && s.Repeat <= 0 && b1 >= s.End) // the song's end: it stops
            {
                b1 = Math.Max(b0, s.End); atEnd = true;
            }
            double lo = Math.Min(b0, b1), hi = Math.Max(b0, b1);

            if (s.Segments == null)
            {
                // Every track loops on its own length: check the occurrence in this period and the next.
                bool anySolo = false;
                foreach (var x in s.Tracks) if (x.Solo && !x.IsClick) { anySolo = true; break; }
                foreach (var tr in s.Tracks)
                {
                    if (tr.Mute || tr.Bank == null || tr.LengthBeats <= 0) continue;
                    if (anySolo && !tr.Solo && !tr.IsClick) continue;
                    foreach (var note in tr.Notes)
                    {
                        // k0 is the loop period holding the window's low edge; a chunk is far
                        // shorter than a track loop, so that period and the next cover every copy
                        // of the note the window can hold.
                        double k0 = Math.Floor((lo - note.Beat) / tr.LengthBeats);
                        for (double kk = k0; kk <= k0 + 1; kk++)
                            Occurrence(tr, note, note.Beat + kk * tr.LengthBeats, b0, b1, rate, n, atStart: runOut);
                    }
                }
            }
            else
            {
                foreach (var seg in s.Segments)
                {
                    // Only a repeating song has more than one copy of a segment; otherwise k is 0
                    // and the segment sounds once at its start.
                    double k0 = s.Repeat > 0 ? Math.Floor((lo - seg.Start) / s.Repeat) : 0;
                    double kHi = s.Repeat > 0 ? Math.Floor((hi - seg.Start) / s.Repeat) : 0;
                    for (double k = k0; k <= kHi; k++)
                    {
                        double iter = seg.Start + k * s.Repeat;
                        // A segment copy entirely outside the window is skipped before any note is
                        // searched.
                        if (iter > hi || iter + seg.Length < lo) continue;
                        bool anySolo = false;
                        foreach (int ti in seg.Tracks) if (s.Tracks[ti].Solo && !s.Tracks[ti].IsClick) { anySolo = true; break; }
                        foreach (int ti in seg.Tracks)
                        {
                            var tr = s.Tracks[ti];
                            if (tr.Mute || tr.Bank == null || tr.LengthBeats <= 0) continue;
                            if (anySolo && !tr.Solo && !tr.IsClick) continue;
                            foreach (var note in tr.Notes)
                            {
                                // The note's copies within one repetition of its track inside the
                                // segment; a copy at or past the segment's end belongs to the next one.
                                double nm0 = Math.Floor((lo - iter - note.Beat) / tr.LengthBeats);
                                // Copies before the segment's start are clamped to nk = 0, so a
                                // window before a segment never reaches back into an earlier
                                // repetition.
                                for (double nk = Math.Max(0, nm0); nk <= Math.Max(0, nm0 + 1); nk++)
                                {
                                    // The small tolerance keeps a copy landing on the segment's
                                    // end, give or take rounding, out of this segment.
                                    if (note.Beat + nk * tr.LengthBeats >= seg.Length - 1e-9) break;
                                    Occurrence(tr, note, SongState.At(iter, note.Beat, nk, tr.LengthBeats),
                                        b0, b1, rate, n, atStart: runOut);
                                }
                            }
                        }
                    }
                }
            }

            beat = b1;
            if (runOut) { playing = false; reverse = false; }
            if (atEnd) { playing = false; ended = true; }
        }

        SpatialActive = mode == MixOutput.Binaural;

        // Only buses that exist and fit in MaxBuses are cleared and placed; a voice whose bus is
        // out of range is ended in MixVoice.
        int busCount = Math.Min(s.Buses.Item2.Length, MaxBuses);
        for (int i = 0; i < busCount; i++) busUsed[i] = false;
        int ringing = 0, liveVoices = 0;
        chunkNo++;
        repeatCount = 0;
        for (int v = 0; v < voices.Length; v++)
        {
            ref Voice vo = ref voices[v];
            if (!vo.Active) continue;
            ringing++;
            MixVoice(ref vo, s, n, busCount, ref liveVoices);
        }
        // Re-fires queued mid-chunk start at once and mix in the same chunk; bounded to four rounds.
        for (int rep = 0; repeatCount > 0 && rep < 4; rep++)
        {
            int queued = repeatCount;
            repeatCount = 0;
            for (int r = 0; r < queued; r++)
            {
                var (tid, midi, vel, hold, gate, at, tag) = repeats[r];
                var tr = Array.Find(s.Tracks, x => x.Id == tid);
                if (tr != null) Start(tr, midi, vel, at, 0, s.Bpm, holdSamples: hold, gate: gate, looping: true, tag: tag);
            }
            for (int v = 0; v < voices.Length; v++)
            {
                ref Voice vo = ref voices[v];
                // MixedChunk stops a voice already mixed this chunk from being mixed twice when
                // the re-fire rounds sweep all slots again.
                if (!vo.Active || vo.MixedChunk == chunkNo) continue;
                ringing++;
                MixVoice(ref vo, s, n, busCount, ref liveVoices);
            }
        }

        // Voices past the limit are still mixed while they fade, so the reported count is capped
        // at the limit rather than the slots in use.
        ActiveVoices = Math.Min(ringing, voiceLimit);
        ActiveLive = liveVoices;
        PlaceBuses(s, busCount, n, mode, chCount);
        LimitAndOutput(n, outCh, chCount);
    }

    private void QueueRepeat(ref Voice vo, int at)
    {
        if (repeatCount < repeats.Length)
            repeats[repeatCount++] = (vo.TrackId, vo.Midi, vo.Velocity, vo.Hold, vo.Gate, at, vo.Tag);
        // The hold and gate pass to the re-fire, so this voice stops re-firing and a NoteOff or
        // SetTaggedLength now reaches only the new voice; Passed keeps SetTaggedLength off it.
        vo.Hold = -1; vo.Gate = 0; vo.Passed = true; // the hold goes to the re-fire: this voice plays out
    }

    /// <summary>A voice still held past its body re-fires the note at this sample, unless its track holds the body.</summary>
    private void GoRound(ref Voice vo, int i)
    {
        // A Body-mode track plays its body once; a voice with no body end has nothing to re-fire
        // from.
        if (vo.Hold <= 0 || vo.Mode == HoldMode.Body || vo.BodyEnd <= 0) return;
        QueueRepeat(ref vo, i);
    }

    /// <summary>
    /// The held note reached its bounce point: the source's bounce body if it has one, else
    /// the same note live, else a re-fire once the body is spent.
    /// </summary>
    private void StartBounce(ref Voice vo, int i)
    {
        float[]? bounce = vo.Src?.Bounce(vo.SrcMidi);
        if (bounce != null)
        {
            int cyc = vo.Src!.BounceCycle(vo.SrcMidi);
            // The bounce body is taken only while the read head is still inside it, so the switch
            // never lands the head past the new body's end.
            if (cyc > 0 && vo.Pos < bounce.Length - 1)
            {
                vo.Pcm = bounce; vo.Bouncing = true; vo.Looping = true; vo.BounceCycle = cyc;
                return;
            }
        }
        // Only an unresampled voice (Step 1) can go live, since the stream plays at the note's own
        // pitch, and only under the current live cap.
        if (vo.Step == 1 && ActiveLiveCount() < LiveCap)
        {
            SynthStream? stream = vo.Src?.TakeTurn(vo.SrcMidi);
            if (stream != null)
            {
                vo.Live = stream; vo.Pcm = null;
                vo.Bank = vo.Src;
                // The stream continues from where the rendered body stood, so the read head
                // becomes the stream's position relative to the note.
                vo.LivePos = (long)vo.Pos;
                vo.LiveBounce = true; vo.Looping = true;
                vo.LiveOrigin = vo.Src!.StartSample; vo.AttackAt = vo.Src.AttackSamples;
                return;
            }
        }
        // With neither bounce source available, a held voice falls back to re-firing once the body
        // is spent.
        if (vo.Pos >= vo.BodyEnd) GoRound(ref vo, i);
    }

    /// <summary>Mix one voice into its track's bus (mono): placement happens after, on the bus sum.</summary>
    private void MixVoice(ref Voice vo, SongState s, int n, int busCount, ref int live)
    {
        vo.MixedChunk = chunkNo;
        // A bouncing voice whose hold ran out fades on its own release.
        if ((vo.Bouncing || vo.LiveBounce) && vo.Hold <= 0 && vo.FadeLeft < 0)
            Fade(ref vo, ReleaseFadeSamples);

        // Delay is spent across chunks: the voice stays silent until it runs out, then starts
        // partway into a chunk.
        int delay = Math.Min(vo.Delay, n);
        vo.Delay -= delay;
        int busIdx = BusOf(s, vo.TrackId, busCount);
        if (busIdx < 0) { End(ref vo); return; }
        float[] bus = buses[busIdx];
        // A bus is cleared by the first voice mixed into it this chunk, so a bus no voice touches
        // keeps stale samples and is skipped later through busUsed.
        if (!busUsed[busIdx]) { Array.Clear(bus, 0, n); busUsed[busIdx] = true; }

        if (vo.Live != null)
        {
            live++;
            MixLive(ref vo, delay, n, bus);
            return;
        }
        // Pos is a fractional read head, interpolated linearly.
        float[] p = vo.Pcm!;
        for (int i = delay; i < n; i++)
        {
            // The note is still held: a bounce-mode voice bounces at its bounce point, any other
            // re-fires once its body is spent.
            if (vo.Hold > 0 && vo.BodyEnd > 0 && !vo.Bouncing)
            {
                if (vo.Mode == HoldMode.Bounce && vo.Pos >= vo.BounceEnd) StartBounce(ref vo, i);
                else if (vo.Pos >= vo.BodyEnd) GoRound(ref vo, i);
                if (vo.Live != null) // the bounce went live: the rest of the chunk plays from the stream
                {
                    live++;
                    MixLive(ref vo, i, n, bus);
                    return;
                }
                p = vo.Pcm!;
            }
            HoldStep(ref vo);
            int k = (int)vo.Pos;
            // Interpolation reads k + 1, so the head stops one sample short of the end and is then
            // set to the body's length, which ends the voice after the loop.
            if (k + 1 >= p.Length) { vo.Pos = p.Length; break; }
            double frac = vo.Pos - k;
            double y = p[k] + (p[k + 1] - p[k]) * frac;
            // Near the end of a bounce body, crossfade into the same point one cycle back.
            if (vo.Bouncing && vo.Pos >= p.Length - 1 - BounceSeam)
            {
                double cy = vo.Pos - vo.BounceCycle;
                int k2 = (int)cy;
                // t runs from 0 to 1 across the last BounceSeam samples before the body's end,
                // blending into the sample one cycle back so the wrap does not click.
                double t = 1 - (p.Length - 1 - vo.Pos) / (double)BounceSeam;
                y += (p[k2] + (p[k2 + 1] - p[k2]) * (cy - k2) - y) * t;
            }
            bus[i] += (float)(y * vo.Gain * FadeStep(ref vo) * FadeInStep(ref vo));
            vo.Pos += vo.Step;
            // After the crossfade the wrap lands on a point whose sound matches what just played,
            // so the jump is seamless.
            if (vo.Bouncing && vo.Pos >= p.Length - 1) vo.Pos -= vo.BounceCycle; // wrap one cycle back
        }
        // FadeLeft reaching 0 means the fade has finished; the voice frees its slot.
        if (vo.Pos >= p.Length - 1 || vo.FadeLeft == 0) End(ref vo);
    }

    /// <summary>One chunk (or its tail) through the track's own live instrument.</summary>
    private void MixLive(ref Voice vo, int from, int n, float[] bus)
    {
        int count = n - from;
        if (count <= 0) return;
        var bank = vo.Bank!;
        var stream = vo.Live!;
        int i = 0;
        while (i < count)
        {
            int buf = count - i;
            if (vo.LiveBounce)
            {
                // A live bounce runs the stream back and forth between the attack's end and the bounce end.
                long q0 = stream.Position - vo.LiveOrigin;
                // Forward, the run stops at the bounce end; backward, it stops at the attack's
                // end, the +1 making that sample the last played before turning around.
                long left = stream.Direction > 0 ? vo.BounceEnd - q0 : q0 - vo.AttackAt + 1;
                // A zero run means the stream sits on a turning point: it reverses direction and
                // the loop measures again, without rendering.
                if (left <= 0) { stream.Direction = -stream.Direction; continue; }
                // Each rendered run stops exactly at the next turning point, so the stream never
                // plays past either end.
                buf = (int)Math.Min(buf, left);
            }
            else if (vo.Hold > 0 && vo.Mode == HoldMode.Bounce && bank.CanBounce)
            {
                long left = vo.BounceEnd - vo.LivePos;
                if (left <= 0) // the note is still held at the bounce point: turn the stream around
                {
                    // Turning here makes this a live bounce from now on; the stream plays backward
                    // from the bounce end.
                    vo.LiveBounce = true; vo.Looping = true; stream.Direction = -1;
                    continue;
                }
                buf = (int)Math.Min(buf, left);
            }
            stream.Render(liveBuf, buf);
            for (int j = 0; j < buf; j++)
            {
                long q = vo.LivePos + j;
                // Held past the body with no bounce to take: re-fire.
                if (!vo.LiveBounce && vo.Hold > 0 && vo.BodyEnd > 0 && q >= vo.BodyEnd
                    && !(vo.Mode == HoldMode.Bounce && bank.CanBounce))
                    GoRound(ref vo, from + i + j);

                HoldStep(ref vo);
                double y = liveBuf[j]
                    * vo.Gain
                    // A bounce has no tail fade.
                    * (vo.LiveBounce ? 1.0 : bank.TailFade(q))
                    * FadeStep(ref vo);
                bus[from + i + j] += (float)y;
            }
            vo.LivePos += buf;
            i += buf;
        }
        // A live bounce never ends on its own — only its fade ends it.
        if ((!vo.LiveBounce && vo.LivePos >= bank.LengthSamples) || vo.FadeLeft == 0) End(ref vo);
    }

    /// <summary>
    /// Master gain and the song's fade, then the limiter over a one-chunk lookahead: the
    /// output is the previous chunk, limited with the gain this chunk's peak asks for.
    /// Also the limiter meter and the load meter with its live-voice cap.
    /// </summary>
    private void LimitAndOutput(int n, float[][] outCh, int chCount)
    {
        var song = this.song;

        double peak = 0;

        // When the bed was already shaped before decoding, fade and duck are not applied again.
        bool hadFade = shapedBeforeDecode;
        shapedBeforeDecode = false;
        // The fade ramps from last chunk's level to this chunk's, so a changing fade steps
        // smoothly across chunks.
        float fade = hadFade ? 1f : FadeAt(song, beat), prev = hadFade ? 1f : fadeNow;
        for (int c = 0; c < chCount; c++)
        {
            double[] s = stage[c];
            for (int i = 0; i < n; i++)
            {
                double ramp = prev + (fade - prev) * (i + 1) / n;
                // peak is taken after master gain and the fade, so the limiter sees the level that
                // will actually be output.
                s[i] *= (float)(MasterGain * OutputGain * ramp);
                peak = Math.Max(peak, Math.Abs(s[i]));
            }
        }
        if (!hadFade) fadeNow = fade;

        double target = Limiter
            ? (peak > LimitCeiling ? LimitCeiling / peak : 1.0)
            : 1.0;
        // A peak takes the gain down at once; the gain recovers exponentially over LimitReleaseSec.
        double rise = 1.0 - Math.Exp(-n / (LimitReleaseSec * Rate));
        // The new gain is the lesser of the recovered gain and this chunk's need, so a peak takes
        // the gain down in one chunk while recovery is gradual.
        double release = Math.Min(target, limitGain + (1.0 - limitGain) * rise);
        float tgt = hadFade ? 1f : Volatile.Read(ref duck) * Volatile.Read(ref narrationDuck), dCur = hadFade ? 1f : duckNow;
        for (int c = 0; c < chCount; c++)
        {
            float[] s = outCh[c];
            double[] h = held[c];
            for (int i = 0; i < n; i++)
            {
                // The limiter gain and the duck ramp across the chunk.
                double ramp = limitGain + (release - limitGain) * (i + 1) / n;
                float d = dCur + (tgt - dCur) * (i + 1) / n;
                // h holds the previous chunk: it is output with a gain ramp that ends at this
                // chunk's need, so the gain is already down before the peak goes out.
                s[i] = (Limiter ? SoftClip(h[i] * ramp) : (float)(h[i] * ramp)) * d;
            }
            // This chunk is held back for the next call: the one-chunk lookahead that Latency
            // stands for.
            Array.Copy(stage[c], h, n);
        }
        if (!hadFade) duckNow = tgt;
        limitGain = release;

        // The lowest limiter gain per ~1 s window.
        limiterMin = Math.Min(limiterMin, release);
        limiterWindow += n / (double)Rate;
        if (limiterWindow >= 1.0)
        {
            // At 48 kHz and 256-sample chunks the window closes after 188 chunks, just over 1 s; a
            // gain of 0.5 reads about −6 dB.
            LimiterDb = 20.0 * Math.Log10(limiterMin);
            limiterMin = 1.0;
            limiterWindow = 0.0;
        }

        samplesOut += n;

        busySec += sw.Elapsed.TotalSeconds;
        audioSec += n / (double)Rate;
        if (audioSec >= 0.25) // a quarter-second reading
        {
            Load = LoadOverride ?? busySec / audioSec;
            busySec = audioSec = 0;
            // The cap drops at most once per quarter second under load, but recovers only once per
            // second, so it falls fast and climbs back slowly.
            if (Load > LoadHigh && LiveCap > 0 && samplesOut - lastCapChange >= Rate / 4)
            {
                LiveCap--; lastCapChange = samplesOut;
            }
            else if (Load < LoadLow && LiveCap < liveLimit && samplesOut - lastCapChange >= Rate)
            {
                LiveCap++; lastCapChange = samplesOut;
            }
            // Lowering LiveLimit pulls the cap down on the next reading even when the load is
            // steady.
            if (LiveCap > liveLimit) LiveCap = liveLimit; // the slider took back what the mixer gave
        }
    }

    private void Occurrence(TrackState t, NoteState note, double at, double b0, double b1,
        double bps, int n, bool atStart)
    {
        // Forward, the window is [b0, b1); in reverse, [b1, b0], its low edge only when atStart.
        if (!reverse ? at < b0 || at >= b1 : at > b0 || at < b1 || at == b1 && !atStart) return;
        if (at < 0 && !t.IsClick) return; // only the click sounds before beat zero
        // Playing forward, a note that falls before its SilentBefore (within one track length) is skipped.
        if (!reverse && at < note.SilentBefore && note.SilentBefore - at < t.LengthBeats) return;
        // The delay is the note's offset into the chunk in samples, clamped to the chunk; at 120
        // bpm a note 0.05 beats past b0 lands 0.05 / (2/48000) = 1200 samples in, clamped to 255.
        int delay = bps == 0 ? 0 : (int)Math.Clamp((at - b0) / bps, 0, n - 1);
        Start(t, note.Midi, note.Velocity, delay, note.Length, Volatile.Read(ref song).Bpm);
    }

    /// <summary>The bus of a track, or -1 when it has none in range.</summary>
    private static int BusOf(SongState s, int trackId, int busCount)
    {
        for (int i = 0; i < s.Tracks.Length; i++)
            if (s.Tracks[i].Id == trackId) { int b = s.Buses.Item1[i]; return b < busCount ? b : -1; }
        return -1;
    }

    /// <summary>
    /// Stereo: each bus panned into the stereo pair. Binaural and ambisonic: each bus encoded at
    /// its own position into the 16-channel bed; binaural then shapes the bed, adds the extra
    /// sources and decodes it for the listener's head.
    /// </summary>
    private void PlaceBuses(SongState s, int busCount, int n, MixOutput mode, int chCount)
    {
        for (int c = 0; c < chCount; c++) Array.Clear(stage[c], 0, n);
        bool toBed = mode != MixOutput.Stereo;
        if (toBed) for (int c = 0; c < Ambisonics.Channels; c++) Array.Clear(bed[c], 0, n);
        int nch = toBed ? Ambisonics.Channels : 2;

        for (int i = 0; i < busCount; i++)
        {
            var tr = s.Buses.Item2[i];
            levelIds[i] = tr.Id;
            // A silent bus forgets its gains, so when it sounds again it starts at its target
            // rather than ramping from an old position.
            if (!busUsed[i]) { levels[i] = 0; busGainTrack[i] = 0; continue; } // silent: its gains go stale
            // A track at the origin has no direction; it is placed one unit ahead so the encoder
            // and pan get a usable direction.
            var p = tr.Place == Vector3.Zero ? new Vector3(0, 0, -1) : tr.Place;
            float dist = Ambisonics.DistanceGain(p.Length());
            if (toBed) Ambisonics.Encode(p, dist, target);
            else
            {
                float pan = Ambisonics.StereoPan(p);
                target[0] = dist * PanGain(pan, -1);
                target[1] = dist * PanGain(pan, +1);
            }
            var gains = busGain[i];
            int tag = toBed ? tr.Id : -tr.Id; // a mode switch must not ramp from the other mode's gains
            // A new track on this bus, or a mode change, starts from the target gain; otherwise
            // the gains ramp from last chunk's values.
            if (busGainTrack[i] != tag) { Array.Copy(target, gains, nch); busGainTrack[i] = tag; }
            float[] bus = buses[i];
            float peak = 0;
            for (int k = 0; k < n; k++) peak = Math.Max(peak, Math.Abs(bus[k]));
            levels[i] = peak * dist; // the placement's own gain included
            for (int c = 0; c < nch; c++)
            {
                // Per-sample ramp from last chunk's gain to this chunk's.
                float from = gains[c], step = (target[c] - from) / n;
                gains[c] = target[c];
                // A channel at zero gain that stays at zero adds nothing, so its loop is skipped.
                if (from == 0 && step == 0) continue;
                if (toBed)
                {
                    var b = bed[c];
                    for (int k = 0; k < n; k++) b[k] += bus[k] * (from + step * (k + 1));
                }
                else
                {
                    var o = stage[c];
                    for (int k = 0; k < n; k++) o[k] += bus[k] * (from + step * (k + 1));
                }
            }
        }
        for (int i = busCount; i < MaxBuses; i++) { levelIds[i] = 0; levels[i] = 0; busGainTrack[i] = 0; }

        if (mode == MixOutput.Binaural)
        {
            float fade = FadeAt(s, beat);
            float d = Volatile.Read(ref duck) * Volatile.Read(ref narrationDuck);
            // Fade and duck are applied to the bed here, ramped across the chunk.
            if (fadeNow != 1f || fade != 1f || duckNow != 1f || d != 1f)
            {
                for (int c = 0; c < Ambisonics.Channels; c++)
                {
                    float[] b = bed[c];
                    for (int i = 0; i < n; i++)
                    {
                        float f = (i + 1) / (float)n;
                        b[i] *= (fadeNow + (fade - fadeNow) * f) * (duckNow + (d - duckNow) * f);
                    }
                }
            }
            fadeNow = fade; duckNow = d;
            // LimitAndOutput then skips its own fade and duck so they are not applied twice;
            // MixExtras comes after, so extra sources are neither faded nor ducked.
            shapedBeforeDecode = true; // the extra sources are mixed after the shaping
            MixExtras(n);
            Quaternion head;
            lock (listenerLock) head = listener;
            // Decoder is non-null here: Render picks Binaural only when a decoder is set, and
            // RenderAmbisonic never does.
            Decoder!.Decode(bed, head, decL, decR);
            for (int i = 0; i < n; i++) { stage[0][i] = decL[i] * SpatialGain; stage[1][i] = decR[i] * SpatialGain; }
        }
        else if (mode == MixOutput.Ambisonic)
        {
            // The bed as output, each channel scaled by Ambisonics.ToSn3d.
            for (int c = 0; c < Ambisonics.Channels; c++)
            {
                float g = Ambisonics.ToSn3d(c);
                var b = bed[c];
                var o = stage[c];
                for (int i = 0; i < n; i++) o[i] = b[i] * g;
            }
        }
    }

    /// <summary>Starts a voice for a note on a track, picking the source that sounds it.</summary>
    private void Start(TrackState t, int midi, float velocity, int delay, double holdBeats, double bpm,
        long gate = 0, long holdSamples = 0, bool looping = false, long tag = 0)
    {
        var bank = t.Bank;
        if (bank == null) return;

        float gain = velocity * t.Volume;

        // The note's sound, in order: its own rendered body; the track's live instrument as a
        // stream, under the live cap; the stale rendering's body; a nearby note resampled
        // (within MaxResampleSemitones, from the bank or else the stale one); else skipped.
        VoiceSource source;
        float[]? pcm = bank.Pcm(midi);
        SynthStream? live = null;
        SoundBank piece = bank;
        double step = 1;
        int src = midi;
        // The source order prefers the current rendering, then live synthesis while the cap
        // allows, then the old rendering, then a resample of the nearest note.
        if (pcm != null) source = VoiceSource.Pcm;
        else if (ActiveLiveCount() < LiveCap && (live = bank.TakeLive(midi)) != null) source = VoiceSource.Live;
        else if (bank.Stale?.Pcm(midi) is float[] stale) { pcm = stale; piece = bank.Stale!; source = VoiceSource.StalePcm; }
        else
        {
            int near = bank.NearestPcm(midi, MaxResampleSemitones);
            SoundBank owner = bank;
            if (near < 0 && bank.Stale != null) { near = bank.Stale.NearestPcm(midi, MaxResampleSemitones); owner = bank.Stale; }
            if (near >= 0)
            {
                pcm = owner.Pcm(near); piece = owner; src = near;
                // Resampling by a semitone ratio: two semitones up reads 2^(2/12) ≈ 1.122 samples
                // per output sample.
                step = Math.Pow(2, (midi - near) / 12.0);
                source = VoiceSource.Resampled;
            }
            else source = VoiceSource.Skipped;
        }
        SourceCounts[(int)source]++;
        OnNote?.Invoke(t.Id, midi, source);
        if (source == VoiceSource.Skipped) return;

        HoldMode mode = t.Hold;
        int bodyEnd = piece.BodySamples;

        // A gate holds until its release, bounded by MaxGateSec unless the track holds the body;
        // a composed note holds its written duration.
        long hold = holdSamples != 0 ? holdSamples
            : gate > 0 ? (mode != HoldMode.Body ? 1440000 : -1)
            : holdBeats > 0 && bpm > 0 ? (long)Math.Max(1, holdBeats * 60.0 / bpm * Rate) : -1;
        // A hold shorter than the body cuts the voice short: the release starts where the hold ends.
        bool cutShort = gate == 0 && holdSamples == 0 && hold > 0 && hold < bodyEnd;
        // A hold that already reaches the body's end, on a Body track or with no body, is dropped:
        // the body alone decides the length.
        if (hold > 0 && !cutShort && (mode == HoldMode.Body || bodyEnd <= 0))
            hold = -1; // the body plays to its own end

        // A short note may start partway into its body, ramped in over StartFade samples.
        double pos = 0;
        if (cutShort && pcm != null && piece.PitchedStartSamples > 0 && Volatile.Read(ref song).PitchShortNotes)
        {
            bool bounces = mode == HoldMode.Bounce && piece.CanBounce;
            pos = Pipeline.ShortNoteStart(piece.PitchedStartSamples, hold * step, bounces ? piece.BounceEndSamples : bodyEnd);
            // A start point outside the body leaves no room for interpolation, so it falls back to
            // the body's start.
            if (pos < 1 || pos >= pcm.Length - 2) pos = 0;
        }

        int slot = FreeSlot();
        voices[slot] = new Voice
        {
            Active = true,
            TrackId = t.Id,
            Pcm = pcm,
            Pos = pos,
            FadeIn = pos > 0 ? StartFade : 0,
            Step = step,
            Live = live,
            Bank = bank,
            Gain = gain * piece.Gain,
            Delay = delay,
            FadeLeft = -1,
            Started = ++voiceCounter,
            Hold = hold,
            Gate = hold > 0 ? gate : 0,
            Mode = mode,
            Looping = looping,
            CutShort = cutShort,
            BodyEnd = bodyEnd,
            BounceEnd = piece.CanBounce ? piece.BounceEndSamples : bodyEnd,
            Midi = midi,
            Velocity = velocity,
            Src = piece,
            SrcMidi = src,
            Tag = tag,
            StartedAt = samplesOut + delay,
            LiveOrigin = piece.StartSample,
            AttackAt = piece.AttackSamples,
        };
    }

    /// <summary>pan −1 = full left … +1 = full right; linear: the near side stays full, the far side falls to zero.</summary>
    public static float PanGain(float pan, int side) =>
        Math.Clamp(1f + side * Math.Clamp(pan, -1f, 1f), 0f, 1f);

    private int ActiveLiveCount()
    {
        int n = 0;
        for (int i = 0; i < voices.Length; i++) if (voices[i].Active && voices[i].Live != null) n++;
        return n;
    }

    /// <summary>
    /// A slot for a new voice: a free one if any, else the oldest voice. At the voice limit the
    /// oldest voice that is not already fading starts a quick fade to make room.
    /// </summary>
    private int FreeSlot()
    {
        int ringing = 0, oldestRegular = -1;
        int oldest = 0;
        for (int i = 0; i < voices.Length; i++)
        {
            ref Voice v = ref voices[i];
            if (!v.Active) continue;
            // oldest is taken over all active voices, including fading ones; it is the slot taken
            // if every slot is busy.
            if (v.Started < voices[oldest].Started || !voices[oldest].Active) oldest = i;
            if (v.FadeLeft >= 0) continue;
            {
                ringing++;
                if (oldestRegular < 0 || v.Started < voices[oldestRegular].Started) oldestRegular = i;
            }
        }
        // At the voice limit the oldest non-fading voice fades fast to make room; the new voice
        // still gets a free slot, since FadeSlots keep some spare.
        if (ringing >= voiceLimit && oldestRegular >= 0)
            Fade(ref voices[oldestRegular], StopFadeSamples);
        for (int i = 0; i < voices.Length; i++) if (!voices[i].Active) return i;
        return oldest; // no free slot: the oldest is taken
    }

    private void FadeAll()
    {
        for (int i = 0; i < voices.Length; i++)
            if (voices[i].Active) { Fade(ref voices[i], StopFadeSamples); voices[i].Delay = 0; }
    }

    /// <summary>Counts the hold down; when it runs out, a looping or cut-short voice starts its release.</summary>
    private static void HoldStep(ref Voice v)
    {
        if (v.Hold <= 0) return;
        // Reaching zero starts the release only for looping or cut-short voices; other voices
        // reach their body's end or re-fire on their own.
        if (--v.Hold == 0 && v.FadeLeft < 0)
        {
            if (v.Looping || v.CutShort) Fade(ref v, ReleaseFadeSamples);
        }
    }

    /// <summary>Every fade in the engine goes through here.</summary>
    private static void Fade(ref Voice v, int samples) { v.FadeLeft = samples; v.FadeLen = samples; }

    public const double ReleaseSec = 0.07;
    private const int StopFadeSamples = 480; // ~10 ms
    private const int ReleaseFadeSamples = 3360; // ReleaseSec at Rate
    private const int BounceSeam = 960; // ~20 ms

    private static double FadeStep(ref Voice v)
    {
        if (v.FadeLeft < 0) return 1.0;
        if (v.FadeLeft == 0) return 0.0;
        // The fade is linear, from FadeLeft/FadeLen down to zero; FadeLen at least 1 guards a
        // zero-length fade.
        return v.FadeLeft-- / (double)Math.Max(1, v.FadeLen);
    }

    /// <summary>A voice that starts partway into its body ramps in over its first samples.</summary>
    private const int StartFade = 240;
    private static double FadeInStep(ref Voice v)
    {
        if (v.FadeIn <= 0) return 1.0;
        // The ramp climbs from 0 to 1 over StartFade samples as FadeIn counts down.
        return 1.0 - (v.FadeIn-- / (double)StartFade);
    }

    /// <summary>
    /// Clearing the references stops an ended voice from keeping its sample arrays and stream
    /// alive.
    /// </summary>
    private static void End(ref Voice v) { v.Active = false; v.Live = null; v.Pcm = null; v.Bank = null; v.Src = null; }

    /// <summary>Transparent below 0.8, then tanh: the clip is a fallback.</summary>
    private static float SoftClip(double x)
    {
        double a = Math.Abs(x);
        // Up to 0.8 the signal passes unchanged; above it, tanh bends the rest so the output stays
        // under 1.0 (0.8 + 0.2).
        if (a <= 0.8) return (float)x;
        const double k = 0.2;
        double y = 0.8 + k * Math.Tanh((a - 0.8) / k);
        return (float)(Math.Sign(x) * y);
    }

    private struct Voice
    {
        public bool Active;
        public int TrackId;
        public float[]? Pcm;
        public double Pos;       // fractional read head, samples
        public double Step;      // playback rate: 1, or the resampling ratio
        public SynthStream? Live;
        public SoundBank? Bank;      // the track's bank, for the live tail fade
        public long LivePos;
        public float Gain;
        public int Delay;        // samples left before the voice starts
        public int FadeLeft;
        public long Started;     // start order, for FreeSlot
        public long Hold;        // samples of hold left (-1 = none)
        public long Gate;        // the note-off tag this voice listens for (0 = none)
        public HoldMode Mode;    // the track's hold mode
        public int BodyEnd;      // where the body ends for holding
        public int BounceEnd;    // where a bounce turns around
        public SoundBank? Src;       // the bank whose body sounds
        public int SrcMidi;      // the note whose body sounds
        public bool Bouncing;    // playing a bounce body, wrapping one cycle back at its end
        public bool LiveBounce;  // a live stream running back and forth
        public long LiveOrigin;  // stream sample of the note's start (LivePos is note-relative)
        public int AttackAt;     // the attack's end, where a live bounce turns around
        public int BounceCycle;
        public bool Looping;
        public bool CutShort;    // the hold ends before the body: the release starts when it does
        public int Midi;         // what a re-fire plays
        public float Velocity;
        public int FadeLen;      // original fade length; guards zero-length ramps
        public long MixedChunk;  // the chunk this voice was last mixed in
        public long Tag;         // NoteFor's tag
        public bool Passed;      // the hold went to a re-fire
        public long StartedAt;   // the output sample this voice started at (delay included)
        public int FadeIn;       // samples of start ramp left
    }
}
