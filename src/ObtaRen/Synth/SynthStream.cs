using ObtaRen.Analysis;
using ObtaRen.Model;

namespace ObtaRen.Synth;

/// <summary>Renders a Sound as a sample stream. Each layer, and each hit that carries its own
/// ribbon, plays through a RibbonVoice that re-evaluates its Points once per 64-sample block and
/// interpolates within it. Plain hits are pre-rendered and cached. The dry signal is summed with
/// a reverb of the send signal.</summary>
public sealed class SynthStream
{
    public Sound? Sound { get; private set; }
    public long Position { get; private set; }

    public const int Block = 64;
    public const int MaxPartials = 64;
    /// <summary>The partial that the inharmonic stretch leaves on its harmonic.</summary>
    public const int StretchTunedPartial = 3;

    readonly double _sr;
    readonly Reverb _reverb;
    readonly List<RibbonVoice> _ribbons = new();
    readonly List<(int Offset, double[] Dry, double[] Send)> _hits = new();
    Dictionary<HitKey, (int Offset, double[] Dry, double[] Send)> _hitCache = new();
    TextureParams _captured = Textures.Get("metallic");
    double[] _dry = Array.Empty<double>(), _send = Array.Empty<double>();

    public SynthStream(int sampleRate) { _sr = sampleRate; _reverb = new Reverb(_sr); }

    public double TimeSec => Position / _sr;
    public double SampleRate => _sr;

    TextureParams Tex(string id) => id == "captured" ? _captured : Textures.Get(id);

    public void SetSound(Sound sound)
    {
        Sound = sound;
        sound = PitchTuning.AutoTuned(sound);
        double rootHz = sound.RootHz;
        // MIDI note to Hz: note 69 gives 440 Hz and note 60 gives about 261.63 Hz.
        double captureRootHz = 440.0 * Math.Pow(2.0, (sound.CaptureRootMidi - 69) / 12.0);
        double character = Math.Clamp(sound.Character, 0, 2);
        double vocal = Math.Clamp(sound.Vocal, 0, 1);
        // The captured texture is re-derived only when the resonance set or the capture root
        // changes; its hash also keys the cached captured hits.
        var hash = new HashCode();
        foreach (CapturedResonance r in sound.Resonances) hash.Add(r);
        hash.Add(sound.CaptureRootMidi);
        if (hash.ToHashCode() != _capturedHash)
        {
            _capturedHash = hash.ToHashCode();
            _captured = Textures.Captured(sound.Resonances, captureRootHz);
        }

        // Seeds are handed out in order: layers, then hits with ribbons, then plain hits.
        // Inserting an item shifts the seed of every later one, which retriggers those voices and
        // misses the hit cache.
        ulong seed = 0x5EED;
        for (int i = 0; i < sound.Layers.Count; i++)
        {
            // Voices are reused by index, so an edited layer keeps its running state.
            if (i >= _ribbons.Count) _ribbons.Add(new RibbonVoice());
            _ribbons[i].Configure(sound.Layers[i], rootHz, _sr, seed++, character, Tex, captureRootHz, sound.Layers[i].IsHit, vocal);
        }
        int n = sound.Layers.Count;

        // Hits that carry their own ribbon render through a RibbonVoice of their own, shifted
        // to the hit's time.
        foreach (var h in sound.Hits)
        {
            if (h.Ribbon is not { Points: { Count: > 0 } } ribbon) continue;
            var local = ribbon.Clone();
            foreach (var p in local.Points) p.Time += h.Time;
            if (n >= _ribbons.Count) _ribbons.Add(new RibbonVoice());
            _ribbons[n++].Configure(local, rootHz, _sr, seed++, character, Tex, captureRootHz, hit: true);
        }
        // Voices beyond those used by this Sound are dropped.
        if (_ribbons.Count > n) _ribbons.RemoveRange(n, _ribbons.Count - n);

        _hits.Clear();
        // The pre-render cache is rebuilt from whatever it needs this time, so entries for
        // removed or edited hits age out instead of leaking.
        var cache = new Dictionary<HitKey, (int Offset, double[] Dry, double[] Send)>(sound.Hits.Count);
        foreach (var h in sound.Hits)
        {
            if (h.Ribbon is { Points: { Count: > 0 } }) continue;

            var key = new HitKey(h.Time, h.LoudnessDb, h.Brightness, h.DurationSec, h.Value,
                h.Texture, rootHz, seed, HashOf(h.Shape), character, h.Texture == "captured" ? _capturedHash : 0,
                h.Thump, h.ThumpStartHz, h.ThumpEndHz, h.ThumpDecaySec, h.ThumpBuzz, captureRootHz);
            // A cache hit reuses the earlier buffers unchanged, because the key covers every input
            // RenderHit reads.
            if (!_hitCache.TryGetValue(key, out var cached))
                cached = RenderHit(h, rootHz, captureRootHz, _sr, seed, character, Tex(h.Texture));
            cache[key] = cached;
            _hits.Add(cached);
            // Only plain hits advance the seed here, after the ribbon hits took theirs above.
            seed++;
        }
        _hitCache = cache;
    }

    static int HashOf(double[]? v)
    {
        if (v == null) return 0;
        var h = new HashCode();
        foreach (double d in v) h.Add(d);
        return h.ToHashCode();
    }

    /// <summary>
    /// Pending reverse hits belong to the old position, so a seek discards them.
    /// </summary>
    public void Seek(double sec) { Position = Math.Max(0, (long)Math.Round(sec * _sr)); _crossed.Clear(); }

    // Playback direction: 1 renders forward, -1 renders the same voices backwards.
    public int Direction
    {
        get => _dir;
        set
        {
            int d = value < 0 ? -1 : 1;
            if (d == _dir) return;
            // Reversing steps two samples back against the new direction so the boundary sample is
            // not played twice. A forward render that ends at Position 100 has played sample 99;
            // turning backwards moves Position to 98, which is the first sample rendered in
            // reverse.
            Position += 2 * d;
            _dir = d;
        }
    }

    int _dir = 1;
    readonly List<((int Offset, double[] Dry, double[] Send) Hit, int Local)> _crossed = new();

    public void Render(double[] output, int count)
    {
        if (_dry.Length < count) { _dry = new double[count]; _send = new double[count]; }
        Array.Clear(_dry, 0, count);
        Array.Clear(_send, 0, count);

        long from = Position;
        if (_dir > 0)
        {
            foreach (var v in _ribbons) v.Process(from, count, _dry, _send);
            foreach (var (offset, dry, send) in _hits)
            {
                // This is the overlap of the block with the hit's buffer. It is empty when lo >=
                // hi.
                long lo = Math.Max(from, offset), hi = Math.Min(from + count, offset + dry.Length);
                for (long s = lo; s < hi; s++) { _dry[s - from] += dry[s - offset]; _send[s - from] += send[s - offset]; }
            }
        }
        else
        {
            foreach (var v in _ribbons) v.ProcessBackwards(from, count, _dry, _send);
            foreach (var h in _hits)
            {
                // In reverse, a pre-rendered hit starts when its onset falls in this block, sample
                // indices (from - count, from]. It then plays forward in time from that point.
                // With from 1000, count 256 and offset 900, local is -100, so the hit's first
                // sample lands at output index 100.
                if (h.Offset <= from && h.Offset > from - count)
                    _crossed.Add((h, -(int)(from - h.Offset)));
            }
        }
        // Hits whose start was crossed in reverse keep playing from where they were entered.
        for (int k = _crossed.Count - 1; k >= 0; k--)
        {
            var ((offset, dry, send), local) = _crossed[k];
            for (int j = Math.Max(0, -local); j < count && local + j < dry.Length; j++)
            { _dry[j] += dry[local + j]; _send[j] += send[local + j]; }
            local += count;
            if (local >= dry.Length) _crossed.RemoveAt(k);
            else _crossed[k] = ((offset, dry, send), local);
        }

        for (int i = 0; i < count; i++)
            output[i] = _dry[i] + _reverb.Process(_send[i]);
        Position += count * _dir;
    }

    /// <summary>
    /// Hue 0 gives 300 Hz and hue 1 gives 300 · 53.33 = 16 kHz, kept within 10 Hz and 0.45·sr.
    /// </summary>
    static double LowpassHz(double hue, double sr) => Math.Clamp(300.0 * Math.Pow(60.0 / 1.125, hue), 10, sr * 0.45);

    /// <summary>
    /// The lowpass cutoff for a voice. For a periodic voice the cutoff never falls below four
    /// times the fundamental, so it tracks the voice's pitch; noisy textures keep the bare curve.
    /// </summary>
    static double ToneLowpassHz(double hue, double f0, double sr, bool noise)
        => noise ? LowpassHz(hue, sr) : Math.Min(Math.Max(LowpassHz(hue, sr), 4 * f0), sr * 0.45);

    /// <summary>
    /// How many leading partials of a note are heard: scanning down from the top, the first
    /// partial whose level relative to the loudest, less 40 dB per decade above the cutoff, is
    /// at least <see cref="CullDb"/> sets the count. At least one partial always sounds.
    /// </summary>
    public const double CullDb = -80;

    static int AudibleCount(double[] amps, double[] freqs, int count, double cutoffHz)
    {
        double loudest = 0;
        for (int k = 0; k < count; k++) loudest = Math.Max(loudest, amps[k]);
        // All partials are silent, so none are played.
        if (loudest <= 0) return 0;
        for (int k = count - 1; k >= 0; k--)
        {
            if (amps[k] <= 0) continue;
            double db = 20.0 * Math.Log10(amps[k] / loudest);
            // A partial at twice the cutoff loses about 12 dB; one at ten times the cutoff loses
            // 40 dB.
            if (freqs[k] > cutoffHz) db -= 40.0 * Math.Log10(freqs[k] / cutoffHz);
            if (db >= CullDb) return k + 1;
        }
        return 1;
    }

    /// <summary>
    /// Guards on spectral shaping: a shaped partial may not exceed the shape's value at the
    /// fundamental by more than PitchGuardDb; a partial's formant gain is capped at the
    /// fundamental's, raised by a guard blended from VocalGuardDb to VoiceGuardDb by voiceness.
    /// </summary>
    public static double PitchGuardDb = 6, VocalGuardDb = 15, VoiceGuardDb = 20;

    struct State
    {
        public double Db, Cents, Hue, Sat, Value;
        public TextureParams Tex;            // this Point's traits, lerped with the next Point's
        public double ModRate, TremoloDb, VibratoCents;
        // Time fraction within the enclosing segment [SegA, SegA+1] — recorded so the
        // ribbon's spectral shape can be blended across the same segment later.
        public int SegA;                      // index of the segment-start Point
        public double U;                      // fraction in [0, 1] within the segment
    }

    static State Evaluate(List<Point> p, double t, ref int seg, Func<string, TextureParams> tex)
    {
        // Advance seg to the segment that holds t.
        while (seg < p.Count - 2 && t >= p[seg + 1].Time) seg++;
        var a = p[seg]; var b = p[seg + 1];
        // Equal Point times never divide by zero, because u is then 0 or 1 from the comparisons
        // alone.
        double u = t <= a.Time ? 0 : t >= b.Time ? 1 : (t - a.Time) / (b.Time - a.Time);

        // L reads u when it is called, so every lerp below uses the eased value.
        double L(double x, double y) => x + (y - x) * u;
        u = Ease(a.Interpolation, u);
        var s = new State
        {
            Db = L(a.LoudnessDb, b.LoudnessDb),
            Cents = L(a.PitchCents, b.PitchCents),
            Hue = Math.Clamp(L(a.Hue, b.Hue), 0, 1),
            Sat = L(a.Saturation, b.Saturation),
            Value = Math.Clamp(L(a.Value, b.Value), 0, 1),
            Tex = a.Texture == b.Texture ? tex(a.Texture) : TextureParams.Lerp(tex(a.Texture), tex(b.Texture), u),
            SegA = seg,
            U = u
        };
        (s.ModRate, s.TremoloDb, s.VibratoCents) = Modulation.Blend(a.Modulation, b.Modulation, u);
        return s;
    }

    /// <summary>
    /// Step keeps the segment-start value until the next Point.
    /// </summary>
    static double Ease(Interp mode, double u) => mode switch
    {
        Interp.EaseIn => u * u,
        Interp.EaseOut => 1 - (1 - u) * (1 - u),
        Interp.EaseInOut => u * u * (3 - 2 * u),
        Interp.Step => 0,
        _ => u,
    };

    static Point CloneAt(Point p, double t) => new Point
    {
        Time = t,
        LoudnessDb = p.LoudnessDb,
        PitchCents = p.PitchCents,
        Hue = p.Hue,
        Saturation = p.Saturation,
        Value = p.Value,
        Texture = p.Texture,
        Modulation = p.Modulation.Clone(),
        Formants = (double[]?)p.Formants?.Clone(),
        Shape = (double[]?)p.Shape?.Clone(),
        Type = p.Type,
        Interpolation = p.Interpolation
    };

    /// <summary>
    /// Centre of the snap bandpass for a brightness: 200 Hz rising to 8 kHz, log-interpolated.
    /// </summary>
    public static double SnapBandHz(double brightness) => 200.0 * Math.Pow(40.0, Math.Clamp(brightness, 0, 1));

    /// <summary>A hit rendered as enveloped noise through a snap bandpass and the texture's body,
    /// optionally shaped by the hit's spectral shape and mixed with a pitched thump.</summary>
    static (int Offset, double[] Dry, double[] Send) RenderHit(HitPoint h, double rootHz, double captureRootHz, double sr, ulong seed, double character, TextureParams texture)
    {
        int offset = Math.Max(0, (int)(h.Time * sr));
        double ratio = rootHz / captureRootHz;
        // A captured body rings for its longest 60 dB decay, 6.9·Q/(πf) with f scaled by the
        // root against 261.63 Hz, capped at 1.5 s; other textures get a short fixed tail.
        bool captured = texture.Id == "captured";
        // For example, Q 10 at ratio 1 with the root at 261.63 Hz rings 6.9·10/(π·261.63), about
        // 0.084 s.
        double bodyTail = captured ? Math.Min(1.5, texture.Body.Where(r => r.Gain > 0).Max(r => r.Q * 6.9 / (Math.PI * r.FreqHz * rootHz / 261.63))) : 0.06;
        double bodyMix = captured ? 0.8 : texture.NoiseBodyMix * HitBodyMix;
        // A texture with a comb combs the hit's excitation too.
        var noiseBody = texture.NoiseComb > 0 ? new Comb() : null;
        // The comb period is one root period, with the root floored at 20 Hz. At 48 kHz that is at
        // most 2400 samples.
        double combPeriod = sr / Math.Max(20.0, rootHz);
        double held = 0;
        double thump = Math.Clamp(h.Thump, 0, 1);
        double thumpSec = Math.Clamp(h.ThumpDecaySec, 0.010, 1.0);
        // The buffer also covers the thump's tail: seven decay times, capped at 1.5 s.
        double thumpTail = thump > 0 ? Math.Min(1.5, thumpSec * 7) : 0;
        // At least one sample is always rendered, even for zero duration.
        int n = Math.Max(1, (int)(Math.Max(h.DurationSec + bodyTail, thumpTail) * sr));
        var rng = new Rng(seed * 0x9E3779B97F4A7C15 + 7);

        // The snap: a bandpass at SnapBandHz(Brightness), shifted by the root ratio and kept
        // below Nyquist, with Q 1.2.
        var snap = new Biquad();
        snap.SetBandpass(Math.Min(SnapBandHz(h.Brightness) * ratio, sr * 0.45), 1.2, sr);
        var body = new Body();
        body.Configure(texture, rootHz, sr, texture.Id == "captured" ? null : (texture.BodyTracksPitch ? ratio : null));
        ShapeBank? bank = null;
        if (character > 0)
        {
            var shape = h.Shape;
            if (shape is { Length: > 0 })
            {
                bank = new ShapeBank(sr);
                bank.SetShape(h.Shape, character, ratio);
            }
        }
        // The decay constant is a fifth of the duration, so the envelope reaches e⁻⁵ (about -43
        // dB) when the duration ends.
        double decay = Math.Max(h.DurationSec, 0.005) / 5.0;
        // Rigid 0.5 ms onset ramp, not scaled with the decay.
        double hitRamp = 0.0005 * sr;
        var dry = new double[n];
        for (int i = 0; i < n; i++)
        {
            double env = (i < hitRamp ? i / hitRamp : 1) * Math.Exp(-(i / sr) / decay);
            double s = rng.NextBipolar() * env;
            if (bank != null) s = bank.Process(s);
            if (texture.NoiseHold > 1)
            {
                // Holds each noise value for NoiseHold samples.
                if (i % texture.NoiseHold == 0) held = s;
                s = held;
            }
            if (noiseBody != null) s = noiseBody.Process(s, combPeriod, texture.NoiseComb);
            dry[i] = (1 - bodyMix) * snap.Process(s) + bodyMix * body.Process(s);
        }
        // The thump: a pitched bass complex whose fundamental glides exponentially from the start
        // to the end frequency and decays over ThumpDecaySec.
        if (thump > 0)
        {
            var tone = new double[n];
            double f0s = h.ThumpStartHz * ratio, f0e = h.ThumpEndHz * ratio;
            double halfLife = Math.Max(0.008, thumpSec * 0.5);
            // Partial weights come from HitPoint.ThumpHarmonic with the Buzz setting.
            int kMax = Math.Clamp((int)(0.45 * sr / Math.Max(f0s, f0e)), 1, 16);
            var harmRatio = new double[kMax + 1];
            for (int k = 1; k <= kMax; k++) harmRatio[k] = HitPoint.ThumpHarmonic(k, h.ThumpBuzz);
            double phase = 0;
            double fadeS = 0.001 * sr;
            for (int i = 0; i < n; i++)
            {
                double t = i / sr;
                // The fundamental starts at f0s and settles exponentially toward f0e, with time
                // constant halfLife.
                double f0 = f0e + (f0s - f0e) * Math.Exp(-t / halfLife);
                phase += 2 * Math.PI * f0 / sr;
                // Wrapping keeps the phase small, so Sin(k·phase) stays precise.
                if (phase > 2 * Math.PI) phase -= 2 * Math.PI;
                double s = 0;
                // The limit is checked per sample because f0 changes during the glide.
                for (int k = 1; k <= kMax && k * f0 < 0.45 * sr; k++)
                    s += harmRatio[k] * Math.Sin(k * phase);
                double onset = i < fadeS ? i / fadeS : 1;
                tone[i] = s * onset * Math.Exp(-t / thumpSec);
            }
            // Click and thump are each normalized to unit RMS over the first 20 ms, then
            // mixed by Thump.
            int wE = Math.Min(n, (int)(0.02 * sr));
            double pc = 0, tc = 0;
            for (int i = 0; i < wE; i++) { pc += dry[i] * dry[i]; tc += tone[i] * tone[i]; }
            // A part with no energy in the window gets gain 0 rather than a division by zero.
            double clickGain = pc > 0 ? (1 - thump) / Math.Sqrt(pc / wE) : 0;
            double toneGain = tc > 0 ? thump / Math.Sqrt(tc / wE) : 0;
            for (int i = 0; i < n; i++) dry[i] = dry[i] * clickGain + tone[i] * toneGain;
        }
        // The hit is normalized by its loudest 5 ms running RMS, then scaled to its loudness.
        int norm = (int)(0.005 * sr);
        // The 1e-9 floor keeps a silent hit from dividing by zero.
        double peakRms = 1e-9, acc = 0;
        for (int i = 0; i < n; i++)
        {
            acc += dry[i] * dry[i];
            if (i >= norm) acc -= dry[i - norm] * dry[i - norm];
            peakRms = Math.Max(peakRms, Math.Sqrt(Math.Max(acc, 0) / norm));
        }
        // The loudest 5 ms RMS becomes 0.5 at 0 dB LoudnessDb.
        double gain = 0.5 / peakRms * Math.Pow(10, h.LoudnessDb / 20.0);

        var dryOut = new double[n];
        var sendOut = new double[n];
        for (int i = 0; i < n; i++)
        {
            dryOut[i] = dry[i] * gain;
            // Value 1 sends nothing to the reverb; Value 0 sends 0.8 of the dry signal.
            sendOut[i] = dryOut[i] * (1 - h.Value) * 0.8;
        }
        return (offset, dryOut, sendOut);
    }

    // Keyed on every value RenderHit reads, so a cached render is reused only when nothing it
    // consumes has changed; the seed pins the hit's noise.
    readonly record struct HitKey(double Time, double LoudnessDb, double Brightness, double DurationSec,
        double Value, string Texture, double RootHz, ulong Seed, int ShapeHash, double Character, int CapturedHash,
        double Thump, double ThumpStartHz, double ThumpEndHz, double ThumpDecaySec, double ThumpBuzz, double CaptureRootHz);

    int _capturedHash;
    /// <summary>How many octaves a shaped noise voice's lowpass is raised.</summary>
    public const double ShapedNoiseLowpassOctaves = 1;

    static readonly double ShapedNoiseLowpassScale = Math.Pow(2, ShapedNoiseLowpassOctaves);

    /// <summary>
    /// Share of a hit's noise that runs through the texture's body.
    /// </summary>
    public const double HitBodyMix = 0.1;

    /// <summary>Renders one layer's ribbon of Points over [_s0, _s1) in 64-sample blocks: additive
    /// partials in up to three unison voices plus filtered noise, shaped by the texture, the
    /// spectral shape and an optional vocal tract.</summary>
    sealed class RibbonVoice
    {
        // Vocal-tract rendering state, read only while _vocalOn.
        bool _vocalOn, _noise = false;
        bool _hit;                   // a hit's own ribbon: tone skips the body, noise goes through the snap band
        double[] _fmtAvg = new double[3];
        readonly double[] _fmt = new double[3];
        double _vocalDepth, _vocalMove, _voiceness;
        TextureParams? _voiceIn;     // texture the voiced blend was computed from
        TextureParams? _voiceOut;    // that texture blended toward its voiced form by voiceness

        double _captureRootHz = 261.63;

        public void Configure(Layer layer, double rootHz, double sr, ulong seed, double character, Func<string, TextureParams> tex, double captureRootHz, bool hit = false, double vocal = 0)
        {
            _noise = layer.Type == Articulation.Noise;
            _hit = hit;
            _captureRootHz = captureRootHz;
            _character = character;
            _tex = tex;
            _shaped = character > 0 && layer.Points.Any(p => p.Shape is { Length: > 0 });
            // The shape bank is allocated only once a Sound shapes this voice.
            if (_shaped && _bank == null) _bank = new ShapeBank(sr);
            var pts = layer.Points.OrderBy(p => p.Time).ToList();
            // A single Point gets a copy 10 ms later, so Evaluate always has a segment.
            if (pts.Count == 1) pts.Add(CloneAt(pts[0], pts[0].Time + 0.010));

            // Vocal tract: the average formants of the layer's points, read once here. Noise
            // layers and hits pass through without it.
            _vocalOn = false;
            if (vocal > 0 && !_noise && !hit && VocalTract.Average(pts) is { } avg)
            {
                _vocalOn = true;
                _fmtAvg = avg;
                _vocalDepth = VocalTract.Depth(vocal);
                _vocalMove = VocalTract.Motion(vocal);
                _voiceness = VocalTract.Voiceness(vocal);
                _voiceIn = null;          // force the voicedness cache to recompute
            }

            // Only a new voice or a changed seed resets phases and filter state. An edit that
            // keeps the seed updates the voice in place without a click.
            bool retriggered = _sr == 0 || seed != _seed;   // a new voice, not an update
            _pts = pts;
            _rootHz = rootHz;
            _sr = sr;
            _seed = seed;
            // Fades are at least one sample long, so the fade-in never divides by zero.
            _edge = (int)(0.005 * sr);              // 5 ms fade-out
            _edgeIn = Math.Max(1, (int)((hit ? 0.0005 : 0.005) * sr));   // 5 ms fade-in; 0.5 ms for hits
            if (layer.Resonances is { Count: > 0 } resonances)
            {
                // A layer's own captured resonances override the "captured" texture, normalized
                // to their peak and mixed in by the peak gain times Character.
                double peak = resonances.Max(r => r.Gain);
                var own = Textures.Captured(
                    resonances.Select(r => r with { Gain = r.Gain / Math.Max(peak, 1e-6) }).ToList(),
                    captureRootHz);
                double strength = Math.Clamp(peak * character, 0, 0.95);
                own = own with { BodyMix = strength, NoiseBodyMix = strength };
                // Only "captured" is overridden; other ids resolve as before.
                var baseTex = tex;
                _tex = id => id == "captured" ? own : baseTex(id);
            }
            _s0 = pts.Count == 0 ? 0 : Math.Max(0, (int)(pts[0].Time * sr));
            // The voice ends 10 ms after its last Point, which leaves room for the fade-out.
            _s1 = pts.Count == 0 ? 0 : (int)((pts[^1].Time + 0.010) * sr);
            // The AGC smoother: 30 ms, or for a hit 1.5 periods of its lowest tonal pitch,
            // clamped to 3–30 ms.
            double agcTau = 0.03;
            if (hit)
            {
                double minF = _noise || pts.Count == 0 ? double.MaxValue
                    : pts.Where(p => p.Saturation > 0.2).Select(p => rootHz * Math.Pow(2, (double.IsNaN(p.PitchCents) ? 0 : p.PitchCents) / 1200.0)).DefaultIfEmpty(double.MaxValue).Min();
                // For example, a lowest pitch of 100 Hz gives 15 ms. With no tonal Point, minF
                // stays at MaxValue and the time constant clamps to 3 ms.
                agcTau = Math.Clamp(1.5 / minF, 0.003, 0.030);
            }
            // This is the one-pole coefficient for time constant agcTau.
            _agcA = 1 - Math.Exp(-1.0 / (agcTau * sr));
            _seg = 0;
            _blockValid = false;
            if (retriggered) Reset();
        }

        void Reset()
        {
            // Seeded from the voice's seed so the partials' starting phases are reproducible.
            _rng = new Rng(_seed * 2654435761UL + 1);
            // Each Unison voice gets its own fixed starting phase.
            for (int v = 0; v < 3; v++)
                for (int k = 0; k < MaxPartials; k++)
                {
                    double p = _rng.NextDouble() * Math.PI * 2;
                    _pc[v * MaxPartials + k] = Math.Cos(p);
                    _ps[v * MaxPartials + k] = Math.Sin(p);
                }
            _body.Reset(); _noiseBody.Reset(); _comb.Reset(); _held = 0;
            _lowpass.Reset(); _snapBand.Reset(); _bank?.Reset();
            _agcEnv = 0.25;                         // settled at the AGC's 0.5 RMS target
            _modPhase = 0;
            _seg = 0;
            _blockValid = false;
        }

        public void Process(long from, int count, double[] dry, double[] send)
        {
            if (_pts.Count == 0 || _s1 <= _s0) return;
            long lo = Math.Max(from, _s0), hi = Math.Min(from + count, _s1);
            for (long i = lo; i < hi; i++)
            {
                int ii = (int)i;
                // Forward playback resets at the voice's start, so each pass from the start sounds
                // identical. Reverse playback never resets here.
                if (ii == _s0) Reset();
                Step(ii, (int)(i - from), dry, send);
            }
        }

        /// <summary>The same voice rendered backwards: output sample k is the voice's sample at
        /// from - k.</summary>
        public void ProcessBackwards(long from, int count, double[] dry, double[] send)
        {
            if (_pts.Count == 0 || _s1 <= _s0) return;
            for (int k = 0; k < count; k++)
            {
                long ii = from - k;
                if (ii >= _s0 && ii < _s1) Step((int)ii, k, dry, send);
            }
        }

        // Renders one sample; a new block is set up whenever i leaves the current one.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        void Step(int i, int outIdx, double[] dry, double[] send)
        {
            if (!_blockValid || i < _bs || i >= _be) SetupBlock(i);

            double a = (double)(i - _bs) / (_be - _bs);
            double sat = Math.Clamp(_st.Sat + (_en.Sat - _st.Sat) * a, 0, 1);  // Saturation: tone versus noise
            double db = _st.Db + (_en.Db - _st.Db) * a;
            double value = _st.Value + (_en.Value - _st.Value) * a;

            double tone = 0;
            for (int c = 0; c < _voices; c++)
            {
                int off = c * MaxPartials;
                for (int k = 0; k < _play; k++)
                {
                    int o = off + k;
                    double cos = _pc[o], sin = _ps[o];
                    tone += _amps[k] * sin;
                    // This is a complex multiply by (cos inc, sin inc), which advances each
                    // partial's phase by its increment per sample without calling Sin.
                    _ps[o] = sin * _rc[o] + cos * _rs[o];
                    _pc[o] = cos * _rc[o] - sin * _rs[o];
                }
            }
            tone *= _norm;
            // Uniform noise scaled to 0.5 RMS.
            double noiseF = _rng.NextBipolar() * Math.Sqrt(3) * 0.5;
            if (_bankOn) noiseF = _bank!.Process(noiseF);
            var s = _st.Tex;
            // noiseW weights the noise path. At saturation 0 it is 1 and the tone is silent; at
            // saturation 1 only Breath remains. Square roots keep the mix at equal power.
            double noiseW = 1 - sat + s.Breath * sat;
            double toneSig = sat > 0 ? (_hit ? tone : _body.Process(tone)) * Math.Sqrt(sat) : 0;
            double noiseSnap = 0;
            if (noiseW > 0)
            {
                if (s.NoiseHold > 1) { if (i % s.NoiseHold == 0) _held = noiseF; noiseF = _held; }
                // The comb delay is one period of the current pitch, floored at 20 Hz.
                if (s.NoiseComb > 0) noiseF = _comb.Process(noiseF, _sr / _f0, s.NoiseComb);
                if (_hit)
                {
                    // Hits split their noise between the snap band and the body.
                    double bodyMixV = s.NoiseBodyMix * HitBodyMix;
                    noiseSnap = ((1 - bodyMixV) * _snapBand.Process(noiseF) + bodyMixV * _noiseBody.Process(noiseF, 1)) * Math.Sqrt(noiseW);
                }
                else toneSig += _noiseBody.Process(noiseF, s.NoiseBodyMix) * Math.Sqrt(noiseW);
            }
            if (_st.Tex.Distortion > 0)
                toneSig = Math.Tanh(_drive * toneSig) / _tanhDrive;     // tanh overdrive
            double raw = _lowpass.Process(toneSig) + noiseSnap;

            // Running RMS AGC toward 0.5, with its gain capped at 16.
            _agcEnv += _agcA * (raw * raw - _agcEnv);
            // The cap of 16 stops near-silence from being raised to full level, and the epsilon
            // prevents division by zero.
            double sample = raw * Math.Min(16.0, 0.5 / Math.Sqrt(_agcEnv + 1e-12));

            double lfo = Math.Sin(_modPhase);
            _modPhase += _modInc;
            if (_modPhase > Math.PI * 2) _modPhase -= Math.PI * 2;       // drift-free: phase advances every sample
            double dbM = db + _st.TremoloDb * lfo;
            double gain = Math.Pow(10, dbM / 20);

            // Raised-cosine fade-in at the ribbon's start and fade-out at its end.
            double edge = 1;
            // Both fades multiply, so a voice shorter than its two edges gets both at once.
            if (i - _s0 < _edgeIn) edge = 0.5 - 0.5 * Math.Cos(Math.PI * (i - _s0) / _edgeIn);
            if (_s1 - i < _edge) edge *= 0.5 - 0.5 * Math.Cos(Math.PI * (_s1 - i) / _edge);

            double d = sample * gain * edge;
            dry[outIdx] += d;
            send[outIdx] += d * (1 - value) * 0.8;
        }

        void SetupBlock(int i)
        {
            double sr = _sr;
            // Blocks sit on a 64-sample grid anchored at _s0, so forward and backward playback
            // evaluate the same block boundaries. With _s0 10 and i 150, the block is [138, 202).
            _bs = _s0 + (i - _s0) / Block * Block;
            _be = Math.Min(_bs + Block, _s1);
            // Evaluate only walks seg forward, so a block earlier than the current segment's
            // start, as in reverse or after a seek, restarts the walk from the first segment.
            if (_seg >= _pts.Count - 1 || _bs / sr < _pts[_seg].Time) _seg = 0;   // rewound: restart the walk
            _st = Evaluate(_pts, _bs / sr, ref _seg, _tex);
            _en = Evaluate(_pts, _be / sr, ref _seg, _tex);
            // Voiceness blends the block's texture toward its voiced form; the blend is cached
            // per source texture.
            if (_vocalOn && _voiceness > 0)
            {
                // The voiced blend is recomputed only when the block's texture instance changes. A
                // texture that is lerped between two Points is a new instance each block, so it is
                // recomputed each block.
                if (!ReferenceEquals(_st.Tex, _voiceIn))
                {
                    _voiceIn = _st.Tex;
                    _voiceOut = TextureParams.Lerp(_st.Tex, VocalTract.VoicedTexture(_st.Tex), _voiceness);
                }
                _st.Tex = _voiceOut!;
            }
            var tex = _st.Tex;
            // Blend the segment's two bounding spectral shapes.
            if (_shaped)
            {
                var segA = _pts[_st.SegA].Shape; var segB = _pts[Math.Min(_st.SegA + 1, _pts.Count - 1)].Shape;
                for (int k = 0; k < _shape.Length; k++)
                {
                    // A Point without a shape counts as flat, 0 in every band.
                    double sa = segA != null && segA.Length > 0 ? segA[k] : 0;
                    double sb = segB != null && segB.Length > 0 ? segB[k] : 0;
                    _shape[k] = sa + (sb - sa) * _st.U;
                }
            }
            // The noise runs through the shape bank while the block is not pure tone. For a noise
            // layer the bank, bodies and filters follow the pitch ratio below.
            _bankOn = _shaped && (_st.Sat < 1 || _en.Sat < 1);
            // A frequency ratio: root over capture root times the pitch
            // offset for noise layers, and 1 for tonal layers.
            double ratio = _noise ? (_rootHz / _captureRootHz) * Math.Pow(2, (_st.Cents + _st.VibratoCents * Math.Sin(_modPhase)) / 1200) : 1;
            if (_bankOn) _bank!.SetShape(_shape, _character, ratio);
            double trackCents = _st.Cents + _st.VibratoCents * Math.Sin(_modPhase);
            double f0 = _rootHz * Math.Pow(2, trackCents / 1200);

            _f0 = Math.Max(20, f0);
            double? track = !_hit ? (_noise ? ratio * (tex.BodyTracksPitch ? _captureRootHz / 261.63 : 1) : (double?)null)
                : tex.Id == "captured" ? (_noise ? ratio * _captureRootHz / 261.63 : (double?)null)
                : (double?)(_noise ? ratio : tex.BodyTracksPitch ? _rootHz / _captureRootHz : (double?)null);
            _body.Configure(tex, _rootHz, sr, track);
            _noiseBody.Configure(tex, _rootHz, sr, track);
            // A shaped noise voice opens its lowpass by ShapedNoiseLowpassOctaves. Either way the
            // cutoff is kept below 0.45·sr.
            double cutoff = Math.Min(ToneLowpassHz(_st.Hue, f0, sr, _noise) * ratio * (_noise && _bankOn ? ShapedNoiseLowpassScale : 1), sr * 0.45);
            if (_vocalOn && _voiceness > 0)
                // Voiceness opens the cutoff geometrically toward the ceiling at 0.45·sr.
                cutoff = Math.Exp(Math.Log(cutoff) + (Math.Log(sr * 0.45) - Math.Log(cutoff)) * _voiceness);
            _lowpass.SetLowpass(cutoff, 0.707, sr);
            // A hit's snap band, centred by SnapBandHz on the hue and shifted by pitch.
            if (_hit)
                _snapBand.SetBandpass(Math.Min(SnapBandHz(_st.Hue) * (_noise ? ratio : _rootHz / _captureRootHz), sr * 0.45), 1.2, sr);

            _voices = tex.UnisonCents > 0.01 ? 3 : 1;
            // Voice 0 sits at the centre, and voices 1 and 2 are detuned down and up.
            Span<double> uni = stackalloc double[] { 0, -tex.UnisonCents, tex.UnisonCents };
            // Hue sets the spectral tilt: partial p gets p^(ramp - 1).
            double ramp = -1 + 1.5 * _st.Hue + tex.TiltOffset;
            if (_vocalOn && _voiceness > 0)
                ramp += (VocalTract.VoiceTilt(_st.Hue) - ramp) * _voiceness;
            double character = _character * (1 - (_vocalOn ? _voiceness : 0));
            double spread = Math.Pow(2, Math.Abs(tex.UnisonCents) / 1200);
            double sumSq = 0; int nPlay = 0;
            double pitchBase = _shaped ? SpectralShape.At(_shape, f0) : 0;
            double fmtBase = 0; double[]? ft0 = null, ft1 = null;
            if (_vocalOn)
            {
                // Formant centres move from the average toward the segment's own formants by
                // the vocal motion, blended in log frequency and clamped to their ranges; a
                // Point without formants counts as the average.
                ft0 = _pts[_st.SegA].Formants; ft1 = _pts[Math.Min(_st.SegA + 1, _pts.Count - 1)].Formants;
                for (int j = 0; j < 3; j++)
                {
                    double favg = _fmtAvg[j];
                    double da = Math.Log((ft0 is { Length: >= 3 } ? ft0[j] : favg) / favg);
                    double db = Math.Log((ft1 is { Length: >= 3 } ? ft1[j] : favg) / favg);
                    double raw = favg * Math.Exp(_vocalMove * (da + (db - da) * _st.U));
                    _fmt[j] = Math.Clamp(raw, VocalTract.Range[j].Lo, VocalTract.Range[j].Hi);
                }
                fmtBase = VocalTract.Gain(_fmt, f0, _vocalDepth);
                fmtBase *= _voiceness > 0 ? Math.Pow(VocalTract.NeutralTract2(f0), 0.5 * _voiceness) : 1;
                fmtBase *= Math.Pow(10, (VocalGuardDb + (VoiceGuardDb - VocalGuardDb) * _voiceness) / 20);
            }
            // Scales the stretched series so partial StretchTunedPartial (3) stays exactly on
            // 3·f0. With Inharmonicity 0.01, partial 3 gets √1.09 · inv = 1, and the partials
            // above it go sharp.
            double inv = 1.0 / Math.Sqrt(1 + tex.Inharmonicity * 3 * 3);
            for (int p = 1; p <= MaxPartials; p++)
            {
                double freq = p * f0 * Math.Sqrt(1 + tex.Inharmonicity * p * p) * inv;
                // The test uses the widest unison spread, so every unison voice stays below
                // 0.45·sr. Once one partial passes that limit, every higher partial does too.
                if (freq * spread >= 0.45 * sr) break;
                // Even partials are scaled by 1 + OddEven, within 0 to 2. Odd partials are left as
                // they are.
                double a = (p % 2 == 0 ? Math.Clamp(1 + tex.OddEven, 0, 2) : 1) * Math.Pow(p, ramp - 1);
                if (_shaped && character > 0)
                    a *= Math.Pow(10, character * Math.Min(SpectralShape.At(_shape, freq), pitchBase + PitchGuardDb) / 20);
                if (_vocalOn)
                {
                    double vocal = VocalTract.Gain(_fmt, freq, _vocalDepth);
                    if (_voiceness > 0) vocal *= Math.Pow(VocalTract.NeutralTract2(freq), 0.5 * _voiceness);
                    a *= Math.Min(vocal, fmtBase);      // formant ceiling: never above the guarded pitch gain
                }
                _amps[p - 1] = a;
                _freqs[p - 1] = freq * spread;
                sumSq += a * a;
                for (int c = 0; c < _voices; c++)
                    _inc[c * MaxPartials + p - 1] = 2 * Math.PI * freq * Math.Pow(2, uni[c] / 1200) / sr;
                nPlay = p;
            }
            // Normalized on all partials' energy, culled or not, so culling never changes the level.
            _norm = sumSq > 0 ? 0.5 / Math.Sqrt(_voices * sumSq / 2) : 0;
            // tanh drive, normalized so full-scale input stays at full scale.
            _drive = 1 + 10 * tex.Distortion;
            _tanhDrive = Math.Tanh(_drive);
            _modInc = 2 * Math.PI * _st.ModRate / sr;

            _play = 0;
            // Pure noise at both block ends plays no partials.
            if (_st.Sat > 0 || _en.Sat > 0)
                _play = AudibleCount(_amps, _freqs, nPlay, ToneLowpassHz(Math.Max(_st.Hue, _en.Hue), f0, sr, _noise));

            // Renormalize each rotator to the unit circle; audible partials get this block's
            // per-sample rotation, culled ones jump ahead by the whole block to stay in phase.
            int segRun = _be - _bs;
            // Rotators drift off the unit circle through rounding, so they are rescaled here once
            // per block.
            for (int c = 0; c < _voices; c++)
                for (int k = 0; k < nPlay; k++)
                {
                    int o = c * MaxPartials + k;
                    double invMag = 1 / Math.Sqrt(_pc[o] * _pc[o] + _ps[o] * _ps[o]);
                    _pc[o] *= invMag; _ps[o] *= invMag;
                    if (k < _play)
                    {
                        _rc[o] = Math.Cos(_inc[o]);
                        _rs[o] = Math.Sin(_inc[o]);
                    }
                    else
                    {
                        // A culled partial is rotated ahead by the whole block in one step. Its
                        // phase then matches what per-sample rotation would give if it becomes
                        // audible again.
                        double total = _inc[o] * segRun;
                        double cs = Math.Cos(total), sn = Math.Sin(total);
                        double pc = _pc[o], ps = _ps[o];
                        _ps[o] = ps * cs + pc * sn;
                        _pc[o] = pc * cs - ps * sn;
                    }
                }
            _blockValid = true;
        }

        List<Point> _pts = new();
        Func<string, TextureParams> _tex = Textures.Get;
        Rng _rng = new(1);

        readonly double[] _pc = new double[3 * MaxPartials], _ps = new double[3 * MaxPartials];   // rotators
        readonly double[] _rc = new double[3 * MaxPartials], _rs = new double[3 * MaxPartials];   // per-sample rotation
        readonly double[] _inc = new double[3 * MaxPartials];
        readonly double[] _amps = new double[MaxPartials], _freqs = new double[MaxPartials];
        // Two bodies per ribbon: `_body` is the tone path; `_noiseBody` carries the noise at the
        // texture's NoiseBodyMix.
        readonly Body _body = new(), _noiseBody = new();
        readonly Comb _comb = new();
        double _f0 = 261.63;
        readonly Biquad _lowpass = new(), _snapBand = new();
        readonly double[] _shape = new double[SpectralShape.Bands];

        ulong _seed;
        int _s0, _s1, _edge, _edgeIn;
        double _rootHz, _sr;
        double _held, _agcEnv, _agcA, _modPhase;
        int _seg;
        bool _blockValid;
        int _bs, _be, _play, _voices;
        State _st, _en;
        double _norm;
        double _drive = 1, _tanhDrive = Math.Tanh(1), _modInc;
        double _character;
        bool _shaped, _bankOn;                       // _bankOn: this block's noise runs through the shape bank
        ShapeBank? _bank;                            // allocated once a Sound shapes this voice
    }
}
