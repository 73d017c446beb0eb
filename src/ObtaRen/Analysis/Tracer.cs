/*
 * Turns per-frame analysis of a recording into a Sound made of ribbons (layers of control points)
 * and percussive hits. Trace works out which frames are heard and which are voiced, cleans the
 * voiced mask, and picks a root note. In voice mode it also fills in the unvoiced frames;
 * otherwise it finds hits with DetectHits. Each heard run then goes to TraceRibbon, which builds
 * loudness, pitch, hue, saturation and spectral-shape curves, marks trill and vibrato, smooths
 * them, and keeps only the points Rdp and RdpVector need to stay within tolerances derived from
 * the Resolution option. Frames are treated as 10 ms steps, and the fast envelope as 1 ms steps.
 */
using ObtaRen.Model;

namespace ObtaRen.Analysis;

public static class Tracer
{
    /// <summary>
    /// Used as the window for median-smoothing the voiced mask and pitch, as the shortest voiced
    /// run kept, and as the gap bridged in the traced mask in voice mode.
    /// </summary>
    public const int VoiceJoinFrames = 5;
    /// <summary>
    /// A voiced run whose median pitch is above this, with median periodicity below
    /// HighPitchPeriodicity, is treated as not steady and unvoiced.
    /// </summary>
    public const double HighPitchHz = 1000;
    public const double HighPitchPeriodicity = 0.9;
    public const double VoiceConsonantTone = 0.9;
    public const double VoiceConsonantColour = 0.5;
    /// <summary>
    /// In GuardFadingPitch, a quiet end frame counts as fading when it is more than this many cents
    /// above the typical pitch, or more than FadeDropCents below it.
    /// </summary>
    public const double FadeClimbCents = 500;
    public const double FadeDropCents = 900;
    /// <summary>
    /// Compared against differences of fast-envelope indices, which are milliseconds.
    /// </summary>
    public const int HitMinGapMs = 40;

    // Rough (unvoiced but periodic) frames
    public const double RoughVoicedShare = 0.25;
    /// <summary>
    /// The rough sketch note is used only when voiced energy is under 25% of the heard energy,
    /// rough energy is over 30%, and there are at least ten rough frames.
    /// </summary>
    public const double RoughShare = 0.30;
    public const double RoughMinPeriodicity = 0.30;
    public const double RoughMaxHz = 400;

    // Sounds no longer than this use the shorter gap between hits.
    public const int ShortHitMinGapMs = 20;
    /// <summary>
    /// Measured as the span of the fast envelope above the loudness floor, in envelope samples.
    /// </summary>
    public const int ShortSoundMs = 1000;

    /// <summary>
    /// Works in a fixed order. It builds the heard and voiced masks, rejects cough-like runs,
    /// smooths the mask, optionally finds a rough sketch note, picks the root, and bridges gaps in
    /// voice mode. It then traces ribbons and hits, trims layers at hits, and assigns textures
    /// last, because textures depend on both resonances and bridging.
    /// </summary>
    public static Sound Trace(FrameAnalysis a, TraceOptions o)
    {
        int n = a.Count;
        double maxDb = a.LoudnessDb.Max();
        // The floor sits 45 dB under the loudest frame but never below -70 dB. A peak of -10 dB
        // gives -55; a peak of -30 dB gives -70 rather than -75.
        double floorDb = Math.Max(maxDb - 45, -70);

        // Heard frames are strictly above the floor; every later mask is limited to these.
        bool[] heard = a.LoudnessDb.Select(d => d > floorDb).ToArray();
        var voiced = new bool[n];
        // A frame starts out voiced only if it is heard, has periodicity above 0.45, and has a
        // pitch inside the analyzer's F0 range.
        for (int i = 0; i < n; i++)
            // Ignore octave mistakes: 32Hz (a low rumble) and 3836 (squeaky breath).
            voiced[i] = heard[i] && a.Periodicity[i] > 0.45 && a.PitchHz[i] >= Analyzer.MinF0 && a.PitchHz[i] <= Analyzer.MaxF0;

        // Coughs have some tone for a while, but when you look up close, each tiny wobble is too big for a real note.
        foreach (var (start, end) in Runs(voiced, true).ToList())
        {
            // Counts the frames in the run with periodicity above 0.6; a run needs at least four
            // of them to stay voiced.
            int high = 0;
            var adjacent = new List<double>();
            var turns = new List<double>();
            double previous = double.NaN;
            for (int i = start; i <= end; i++)
            {
                if (a.Periodicity[i] > 0.6) high++;
                if (i != start)
                {
                    // The step is the pitch change between neighbouring frames in octaves. Turns
                    // holds the change between consecutive steps, so a smooth glide has large
                    // steps but small turns.
                    double step = Math.Log2(a.PitchHz[i] / a.PitchHz[i - 1]);
                    adjacent.Add(Math.Abs(step));
                    if (!double.IsNaN(previous)) turns.Add(Math.Abs(step - previous));
                    previous = step;
                }
            }
            // 0.025 octave is 30 cents. A run is steady if it is a single frame, if its median
            // step is under 30 cents, or if its steps barely change, as in a straight glide.
            bool steady = adjacent.Count == 0
                || Median(adjacent) < 0.025
                || (turns.Count > 0 && Median(turns) < 0.025);
            // A high pitch that is not clearly periodic is not a steady note.
            if (Median(Enumerable.Range(start, end - start + 1).Select(i => a.PitchHz[i]).ToList()) > HighPitchHz
                && Median(Enumerable.Range(start, end - start + 1).Select(i => a.Periodicity[i]).ToList()) < HighPitchPeriodicity)
                steady = false;
            // A run that fails either test is cleared entirely rather than trimmed.
            if (high < 4 || !steady)
                for (int i = start; i <= end; i++) voiced[i] = false;
        }

        // The order matters. A 5-frame majority vote removes flicker, runs shorter than 5 frames
        // are dropped, interior gaps of up to 3 frames are filled, and the final AND with heard
        // keeps gap filling from marking silent frames voiced.
        voiced = MedianBool(voiced, VoiceJoinFrames);
        RemoveRuns(voiced, true, VoiceJoinFrames);
        FillGaps(voiced, 3);
        for (int i = 0; i < n; i++) voiced[i] = voiced[i] && heard[i];

        // Stays NaN unless the rough-sound test below passes.
        double sketchMidi = double.NaN;
        var roughChain = new bool[n];
        if (o.Voice)
        {
            // When most of the energy is rough rather than voiced, its pitch
            // gives a sketch note for the whole sound.
            double energy = 0, voicedEnergy = 0;
            var roughPool = new List<(double Note, double Amount)>();
            for (int i = 0; i < n; i++)
            {
                if (!heard[i]) continue;
                // Converts dB to power, so loud frames dominate the energy shares. For example,
                // -10 dB gives 0.1.
                double amount = Math.Pow(10, a.LoudnessDb[i] / 10);
                energy += amount;
                if (voiced[i]) voicedEnergy += amount;
                else if (a.Periodicity[i] >= RoughMinPeriodicity
                         && a.PitchHz[i] >= Analyzer.MinF0 && a.PitchHz[i] <= RoughMaxHz)
                {
                    // Converts Hz to a MIDI note: 220 Hz gives 69 + 12·(-1) = 57.
                    roughPool.Add((69 + 12 * Math.Log2(a.PitchHz[i] / 440), amount));
                    roughChain[i] = true;
                }
            }
            double roughWeight = roughPool.Sum(x => x.Amount);
            // Rough frames count only when they are not voiced, have periodicity of at least 0.30,
            // and have pitch from the analyzer minimum up to 400 Hz.
            if (energy > 0 && voicedEnergy < RoughVoicedShare * energy
                && roughWeight > RoughShare * energy && roughPool.Count >= 10)
            {
                // First takes a weighted median, then folds every note to within 6 semitones of it
                // and takes the weighted median again, so octave errors do not pull the result.
                // With a main note of 50, a note of 63 folds to 51.
                double mainNote = WeightedMedian(roughPool);
                sketchMidi = WeightedMedian(roughPool.Select(x =>
                {
                    double target = x.Note;
                    while (target > mainNote + 6) target -= 12;
                    while (target < mainNote - 6) target += 12;
                    return (target, x.Amount);
                }).ToList());
                // The mean power per rough frame, in dB, used to judge whether a voiced run is
                // only a faint overtone.
                double roughAverageDb = 10 * Math.Log10(roughWeight / roughPool.Count);
                foreach (var (start, end) in Runs(voiced, true).ToList())
                {
                    var frames = Enumerable.Range(start, end - start + 1).ToList();
                    double runMidi = Median(frames.Select(i =>
                        69 + 12 * Math.Log2(a.PitchHz[i] / 440)).ToList());
                    double sharedDb = 10 * Math.Log10(frames.Average(i =>
                        Math.Pow(10, a.LoudnessDb[i] / 10)));
                    // A voiced run is dropped when its median is more than an octave above the
                    // sketch note and more than 6 dB quieter than the average rough frame.
                    if (runMidi > sketchMidi + 12 && sharedDb < roughAverageDb - 6)
                        foreach (int i in frames) voiced[i] = false;
                }
            }
            else Array.Clear(roughChain);
        }

        // Unvoiced frames get NaN so the following filters skip them.
        var midi = new double[n];
        for (int i = 0; i < n; i++)
            midi[i] = voiced[i] ? 69 + 12 * Math.Log2(a.PitchHz[i] / 440) : double.NaN;
        // A median over the voiced frames in a 5-frame window is taken first. The octave fix then
        // shifts each frame by whole octaves until it is within 7 semitones of its ±25-frame
        // neighbourhood.
        midi = MedianIgnoringNaN(midi, VoiceJoinFrames);
        FixOctaveJumps(midi);
        // Weights frames by how still the pitch is, so glides count less toward the root.
        var holding = Steadiness(midi);

        // Each pitched frame is weighted by linear amplitude (dB/20) times steadiness. When at
        // least ten frames also have periodicity of 0.7 or more, only those are used.
        var deliberate = Enumerable.Range(0, n)
            .Where(i => !double.IsNaN(midi[i]))
            .Select(i => (midi[i], Math.Pow(10, a.LoudnessDb[i] / 20) * holding[i])).ToList();
        var dominant = Enumerable.Range(0, n)
            .Where(i => !double.IsNaN(midi[i]) && a.Periodicity[i] >= 0.7)
            .Select(i => (midi[i], Math.Pow(10, a.LoudnessDb[i] / 20) * holding[i])).ToList();
        if (dominant.Count >= 10) deliberate = dominant;

        // Defaults to middle C (60) when no frame is pitched. The rough sketch note overrides the
        // root whenever there are fewer than ten strongly periodic frames.
        int rootMidi = deliberate.Count > 0 ? (int)Math.Round(WeightedMedian(deliberate)) : 60;
        if (!double.IsNaN(sketchMidi) && dominant.Count < 10) rootMidi = (int)Math.Round(sketchMidi);
        // Converts the root back to Hz. For example, 69 gives 440 and 60 gives about 261.63.
        double rootHz = 440 * Math.Pow(2, (rootMidi - 69) / 12.0);

        bool[]? bridged = null;
        // Used when no frame is voiced, and as the fallback for bridged hue.
        double vowelHue = 0.5;
        if (o.Voice)
        {
            // The vowel colour: median hue of the voiced frames.
            var speech = Enumerable.Range(0, n).Where(i => voiced[i])
                .Select(i => Tracer.HueOf(a.CentroidHz[i])).ToList();
            if (speech.Count > 0) vowelHue = Median(speech);

            // Every heard frame that is not voiced is bridged: rough frames
            // take the sketch note, the rest are interpolated between their
            // voiced neighbours.
            bridged = new bool[n];
            // The copy keeps voiced pitches and NaN elsewhere. Rough frames take the sketch note,
            // and the rest are interpolated linearly, with rootMidi used only if nothing in the
            // whole sound is known.
            var bridge = (double[])midi.Clone();
            if (!double.IsNaN(sketchMidi))
                for (int i = 0; i < n; i++)
                    if (roughChain[i] && !voiced[i]) bridge[i] = sketchMidi;
            FillNaNByInterpolation(bridge, rootMidi);
            // After this loop, every heard frame is voiced in voice mode, so each traced ribbon
            // containing one is pitched.
            for (int i = 0; i < n; i++)
                if (heard[i] && !voiced[i])
                {
                    voiced[i] = bridged[i] = true;
                    midi[i] = bridge[i];
                }
        }

        // The option's root, when given, replaces the detected one for playback; CaptureRootMidi
        // keeps the detected value.
        var s = new Sound
        {
            RootMidi = o.RootMidi ?? rootMidi,
            DurationSec = a.DurationSec,
            Character = o.Character,
            Space = o.Space,
            CaptureRootMidi = rootMidi,
        };
        // Resonances found in the recording, relative to the strongest one.
        if (a.Resonances.Count > 0)
        {
            // Each resonance gain is an amplitude ratio to the strongest one. The strongest gets
            // 1, and one 6 dB lower gets about 0.501.
            double top = a.Resonances.Max(r => r.DbAboveSlope);
            foreach (var r in a.Resonances)
                s.Resonances.Add(new CapturedResonance(
                    Math.Round(r.Hz, 1), Math.Round(r.Q),
                    Math.Round(Math.Pow(10, (r.DbAboveSlope - top) / 20), 3)));
        }

        // DetectHits marks the frames each hit spans in this array.
        var hitOwned = new bool[n];
        s.Hits = o.Voice
            ? new List<HitPoint>() // when you record words, everything is more continuous.
            : DetectHits(a, voiced, floorDb, maxDb, hitOwned, o);

        // Ribbons follow heard frames with short holes closed: up to 5 frames in voice mode, 1
        // otherwise.
        var traced = new bool[n];
        for (int i = 0; i < n; i++) traced[i] = heard[i];
        FillGaps(traced, o.Voice ? VoiceJoinFrames : 1);
        // Resolution 0..100 maps to v in 0..1. Each tolerance moves from coarse at v=0 to fine at
        // v=1. The shape tolerance runs 9 → 0.5 dB geometrically, about 2.12 dB at v=0.5.
        double v = System.Math.Clamp(o.Resolution, 0, 100) / 100.0;
        var tol = (
            Lerp(6, 0.5, v),      // dB
            Lerp(120, 8, v),      // cents
            Lerp(0.10, 0.015, v), // hue (0..1)
            Lerp(0.50, 0.05, v),  // saturation (0..1)
            9 * Math.Pow(1 / 18.0, v) // spectral shape (dB)
        );
        int ribbon = 1;
        var captured = new HashSet<Layer>();
        // Runs shorter than 4 frames produce no ribbon, and ribbon numbers count only the kept
        // ones.
        foreach (var (s0, s1) in Runs(traced, true).ToList())
        {
            if (s1 - s0 + 1 < 4) continue;
            var layer = TraceRibbon(a, s0, s1, voiced, midi, rootHz, tol, v, o, bridged, vowelHue);
            // A ribbon with more than half of its frames bridged is remembered, so it can become
            // airy when the sound is not harmonic.
            if (bridged != null
                && Enumerable.Range(s0, s1 - s0 + 1).Count(i => bridged[i]) * 2 > s1 - s0 + 1)
                captured.Add(layer); // most of it was bridged

            layer.Name = $"ribbon {ribbon++} ({layer.Type.ToString().ToLowerInvariant()})";
            s.Layers.Add(layer);
        }

        // Noise layers with at least two points take their resonances from the body measured over
        // their span plus 30 ms.
        if (!o.Voice && TraceOptions.EffectsBodies && a.Samples.Length > 0)
            foreach (var noise in s.Layers.Where(l => l.Type == Articulation.Noise && l.Points.Count > 1))
            {
                var body = a.BodyOf(noise.Points[0].Time, noise.Points[^1].Time + 0.030);
                if (body.Count > 0)
                    noise.Resonances = body.Select(r =>
                        new CapturedResonance(r.Hz, r.Q, r.DbAboveSlope)).ToList();
            }

        // No noise comes before the clap that sounds them
        foreach (var hit in s.Hits)
            foreach (var l in s.Layers)
            {
                // For each hit, a layer that starts up to 40 ms before the hit and lasts past 20
                // ms after it is cut so that it starts exactly at the hit. This is skipped when an
                // earlier hit sits at the layer's start.
                var pts = l.Points;
                if (pts.Count < 2) continue;
                if (pts[0].Time >= hit.Time || pts[0].Time < hit.Time - 0.04) continue;
                if (pts[^1].Time <= hit.Time + 0.020) continue;
                if (s.Hits.Any(h => h.Time < hit.Time && Math.Abs(h.Time - pts[0].Time) < 1e-6)) continue;
                // The first point is earlier than the hit, so first is at least 1. The last point
                // at or before the hit is cloned and moved to the hit time, and it replaces
                // everything before it.
                int first = pts.FindIndex(p => p.Time > hit.Time);
                var atHit = pts[first - 1].Clone();
                atHit.Time = Math.Round(hit.Time, 4);
                pts.RemoveRange(0, first);
                pts.Insert(0, atHit);
            }

        // Two or more resonances mark the sound as harmonic, which changes both ribbon and hit
        // textures.
        bool harmonic = s.Resonances.Count >= 2;
        foreach (var l in s.Layers)
        {
            // A mostly bridged ribbon sounds airy unless the sound is harmonic.
            string texture = captured.Contains(l) && !harmonic
                ? "airy"
                : (l.Resonances?.Count > 0 ? "captured" : AutoTexture(l, harmonic));
            l.AutoTexture = texture;
            // The automatic choice is always stored; the option overrides it unless it is "auto".
            string s1 = o.Texture == "auto" ? l.AutoTexture! : o.Texture;
            foreach (var p in l.Points) p.Texture = s1;
        }
        foreach (var h in s.Hits)
        {
            // Hits become captured when the sound is harmonic and metallic otherwise.
            h.AutoTexture = harmonic ? "captured" : "metallic";
            h.Texture = o.Texture == "auto" ? h.AutoTexture : o.Texture;
        }
        return s;
    }

    /// <summary>
    /// The texture that best matched how a section of layer sounds.
    /// </summary>
    public static string AutoTexture(Layer layer, bool captured)
    {
        // Checks run in order. An empty layer is glassy, the captured flag wins next, noise layers
        // are airy, and otherwise the mean hue and saturation pick glassy, reedy or woody.
        if (layer.Points.Count == 0) return "glassy";
        if (captured) return "captured";
        if (layer.Type == Articulation.Noise) return "airy";
        double hue = layer.Points.Average(p => p.Hue);
        double sat = layer.Points.Average(p => p.Saturation);
        if (hue > 0.5 && sat > 0.8) return "glassy";
        if (hue > 0.42) return "reedy";
        return "woody";
    }

    /// <summary>
    /// Subtracts the least-squares straight line across the bands and keeps the remainder clamped
    /// to ±24 dB, leaving only bumps and dips. Bands [0, 2, 4] give mean 2, slope 2, and a shape of
    /// all zeros.
    /// </summary>
    private static double[] ShapeOf(double[] bandDb)
    {
        int k = bandDb.Length;
        double mid = (k - 1) / 2.0;
        double mean = bandDb.Average();
        double num = 0, den = 0;
        for (int i = 0; i < k; i++)
        {
            num += (i - mid) * (bandDb[i] - mean);
            den += (i - mid) * (i - mid);
        }
        double slope = num / den;
        var shape = new double[k];
        for (int i = 0; i < k; i++)
            shape[i] = Math.Clamp(bandDb[i] - (mean + slope * (i - mid)), -24, 24);
        return shape;
    }

    // ---------------------------------------------------------------------
    // Ramer–Douglas–Peucker on N-dimensional point sequences
    // ---------------------------------------------------------------------

    private static IEnumerable<int> RdpVector(double[] x, double[][] y, double tolerance)
    {
        // Works like Rdp, but a point's error is its largest deviation across all dimensions,
        // against one shared tolerance. The 1e-9 guard avoids division by zero when two times
        // coincide.
        var keep = new SortedSet<int>(new[] { 0, x.Length - 1 });
        var stack = new Stack<(int, int)>();
        stack.Push((0, x.Length - 1));
        while (stack.Count > 0)
        {
            var (i, j) = stack.Pop();
            // Spans with no interior point need no split.
            if (j - i < 2) continue;
            double worst = 0; int worstIdx = -1;
            for (int k = i + 1; k < j; k++)
            {
                double t = (x[k] - x[i]) / Math.Max(x[j] - x[i], 1e-9);
                for (int d = 0; d < y[k].Length; d++)
                {
                    double err = Math.Abs(y[k][d] - (y[i][d] + (y[j][d] - y[i][d]) * t));
                    if (err > worst) { worst = err; worstIdx = k; }
                }
            }
            if (worst > tolerance)
            {
                keep.Add(worstIdx);
                stack.Push((i, worstIdx));
                stack.Push((worstIdx, j));
            }
        }
        return keep;
    }

    /// <summary>
    /// Clears the pitch of quiet frames at either end of a ribbon that stray
    /// far from the steady pitch next to them.
    /// </summary>
    public static void GuardFadingPitch(double[] cents, double[] loud, FrameAnalysis a, int s)
    {
        // The reference loudness is the loudest pitched frame; unpitched frames are ignored, and
        // with no pitched frame nothing changes.
        int len = cents.Length;
        double peak = double.NegativeInfinity;
        for (int i = 0; i < len; i++)
            if (!double.IsNaN(cents[i])) peak = System.Math.Max(peak, loud[i]);
        if (double.IsNegativeInfinity(peak)) return;

        // Solid: pitched and within 12 dB of the loudest pitched frame.
        Predicate<int> solid = i => !double.IsNaN(cents[i]) && loud[i] > peak - 12;

        // Finds the first and last solid frames; only frames outside them can be cleared.
        int first = System.Array.FindIndex(System.Linq.Enumerable.ToArray(Enumerable.Range(0, len)), solid);
        int last = System.Array.FindLastIndex(System.Linq.Enumerable.ToArray(Enumerable.Range(0, len)), solid);
        if (first < 0) return;

        // The median pitch of up to ten solid frames, walking from one end.
        Func<int, int, double> typical = (from, step) =>
        {
            var seen = new List<double>();
            for (int i = from; i >= 0 && i < len && seen.Count < 10; i += step)
                if (solid(i)) seen.Add(cents[i]);
            seen.Sort();
            return seen[seen.Count / 2];
        };

        // Quiet, weakly periodic and far above or below the typical pitch.
        Func<int, double, bool> fading = (i, r) => !double.IsNaN(cents[i])
            && loud[i] <= peak - 12
            && a.Periodicity[s + i] < 0.85
            && (cents[i] - r > FadeClimbCents || r - cents[i] > FadeDropCents);

        // Quiet and more than 50 cents off the typical pitch.
        Func<int, double, bool> drifting = (i, r) => !double.IsNaN(cents[i])
            && loud[i] <= peak - 12
            && Math.Abs(cents[i] - r) > 50;

        // After the last solid frame: from the first fading frame, reaching
        // back over drifting ones, the pitch is cleared to the end.
        double r1 = typical(last, -1);
        // For example, with a typical pitch of 0 cents, a quiet frame at +600 cents with
        // periodicity 0.7 is fading. Quiet frames just before it that are more than 50 cents off
        // are cleared too, as is everything to the end.
        int after = -1;
        for (int i = last + 1; i < len; i++)
            if (fading(i, r1)) { after = i; break; }
        if (after >= 0)
        {
            // Walks back over drifting frames but never reaches the last solid frame.
            int from = after;
            while (from - 1 > last && drifting(from - 1, r1)) from--;
            for (int i = from; i < len; i++) cents[i] = double.NaN;
        }

        // The same before the first solid frame.
        double r0 = typical(first, 1);
        int before = -1;
        for (int i = first - 1; i >= 0; i--)
            if (fading(i, r0)) { before = i; break; }
        if (before >= 0)
        {
            // Mirrors the tail case: walks forward over drifting frames, stopping before the first
            // solid frame.
            int to = before;
            while (to + 1 < first && drifting(to + 1, r0)) to++;
            for (int i = 0; i <= to; i++) cents[i] = double.NaN;
        }
    }

    /// <summary>
    /// Mouth shape at each kept frame: formant 1-3 (Hz) of the singers voiced
    /// speech, interpolated across bridges like any other control. Null when
    /// the recording has no speech formants to copy.
    /// </summary>
    private static double[][] MouthShape(
        FrameAnalysis a, int s, int len,
        bool[] voiced, bool[] bridged, double[] loud)
    {
        // Formant k is read from index 2k of each formant frame. A frame is used only if it is
        // voiced, not bridged, has periodicity above 0.6, and is within 30 dB of the ribbon's
        // loudest frame.
        var frames = a.FormantFrames;
        if (frames == null) return null;
        double peak = loud.Max();
        var form = new double[3][];
        int heard = 0;
        for (int k = 0; k < form.Length; k++)
        {
            var v = new double[len];
            for (int i = 0; i < len; i++)
            {
                int f = s + i;
                bool ok = f < frames.Length && voiced[f] && (bridged == null || !bridged[f])
                    && a.Periodicity[f] > 0.6 && loud[i] > peak - 30;
                v[i] = ok ? Math.Log(frames[f][2 * k]) : double.NaN; // interpolate in log-Hz
                // Only the first formant counts usable frames, so fewer than three of them gives
                // null for the whole shape.
                if (ok && k == 0) heard++;
            }
            if (heard < 3) return null;
            // Gaps are interpolated in log-Hz, then a 5-frame moving average smooths each formant
            // before exp and clamping to the vocal tract range.
            FillNaNByInterpolation(v, double.NaN);
            form[k] = MovingAverage(v, 5);
        }
        var shape = new double[len][];
        for (int i = 0; i < len; i++)
        {
            shape[i] = new double[form.Length];
            for (int k = 0; k < form.Length; k++)
                shape[i][k] = System.Math.Clamp(
                    Math.Exp(form[k][i]), Synth.VocalTract.Range[k].Lo, Synth.VocalTract.Range[k].Hi);
        }
        return shape;
    }

    /// <summary>
    /// Frames s..e inclusive become one layer. It is pitched if any frame is voiced; pitch is
    /// stored as cents relative to rootHz.
    /// </summary>
    private static Layer TraceRibbon(FrameAnalysis a, int s, int e,
        bool[] voiced, double[] midi, double rootHz,
        (double db, double cents, double hue, double sat, double shape) tol,
        double detail, TraceOptions o, bool[] bridged = null, double vowelHue = 0.5)
    {
        int len = e - s + 1;
        bool pitched = false;
        for (int i = s; i <= e; i++) pitched |= voiced[i];

        var db = new double[len];
        var cents = new double[len];
        var hue = new double[len];
        var sat = new double[len];
        var shape = new double[len][];
        for (int i = 0; i < len; i++)
        {
            int f = s + i;
            db[i] = a.LoudnessDb[f];
            // Cents relative to the root: midi 69 against root 60 gives 900.
            cents[i] = voiced[f] ? 1200 * Math.Log2(Math.Pow(2, (midi[f] - 69) / 12) * 440 / rootHz) : double.NaN;
            hue[i] = HueOf(a.CentroidHz[f]);
            double per = a.Periodicity[f];
            // In a pitched ribbon, voiced frames map periodicity 0.3..0.8 onto 0.3..1, so 0.55
            // gives 0.5. Unvoiced frames are capped at 0.3, so they always become Noise points.
            // Unpitched ribbons get 0.
            sat[i] = !pitched ? 0 : voiced[f] ? Math.Clamp((per - 0.3) / 0.5, 0.3, 1) : Math.Clamp((per - 0.2) / 0.6, 0, 0.3);
            shape[i] = ShapeOf(a.BandDb[f]);
        }
        if (pitched) GuardFadingPitch(cents, db, a, s);
        // In an unpitched ribbon every cents value is NaN, so all of them become 0.
        FillNaNByInterpolation(cents, pitched ? double.NaN : 0);

        // Bridged frames are a guess, not a pitch the singer sang: they get a
        // fixed saturation and half their colour and shape from the sung
        // frames around them.
        if (bridged != null)
        {
            bool any = false;
            var hues = (double[])hue.Clone();
            for (int i = 0; i < len; i++)
                if (bridged[s + i])
                {
                    // Every point in a bridged ribbon gets saturation of at least 0.9, so in voice
                    // mode all of its points are typed Voiced.
                    sat[i] = 0.9;
                    hues[i] = double.NaN; // redrawn from the track, the way an unvoiced gap is
                    any = true;
                }
                else sat[i] = System.Math.Max(sat[i], 0.9);
            if (any)
            {
                // Bridged hue is interpolated from the unbridged frames around it, falling back to
                // the vowel hue, then averaged half-and-half with the frame's own hue.
                FillNaNByInterpolation(hues, vowelHue);
                for (int i = 0; i < len; i++)
                    if (bridged[s + i])
                        hue[i] = Lerp(hues[i], hue[i], 0.5); // half the vowel's colour

                for (int band = 0; band < Model.SpectralShape.Bands; band++)
                {
                    var v = new double[len];
                    for (int i = 0; i < len; i++) v[i] = bridged[s + i] ? double.NaN : shape[i][band];
                    // Each band is handled the same way, with 0 as the fallback when no frame is
                    // unbridged.
                    FillNaNByInterpolation(v, 0);
                    for (int i = 0; i < len; i++) if (bridged[s + i]) shape[i][band] = Lerp(v[i], shape[i][band], 0.5);
                }
            }
        }

        var tgt = new ModTarget[len];
        var md = new double[len];
        var dp = new double[len];
        // Trill is detected first. Vibrato then only fills frames still marked None, and
        // consolidation drops runs shorter than 8 frames.
        DetectTrill(a, s, e, tgt, md, dp);
        if (pitched) DetectVibrato(cents, voiced, s, tgt, md, dp);
        var runs = ConsolidateModulation(tgt, md, dp);

        // detail = resolution / 100.
        double smooth = 1 - detail;
        // Soften weighs each neighbour by 1 - detail, so resolution 100 leaves the curves
        // unchanged. Cents and saturation use fixed moving averages instead.
        db = Soften(db, smooth);
        cents = MovingAverage(cents, 5); // read how a singer glides, not syllables within the tone
        hue = Soften(hue, smooth);
        sat = MovingAverage(sat, 3);
        for (int band = 0; band < Model.SpectralShape.Bands; band++)
        {
            var v = Soften(Enumerable.Range(0, len).Select(i => shape[i][band]).ToArray(), smooth);
            for (int i = 0; i < len; i++) shape[i][band] = v[i];
        }

        // Trilled and vibrating spans keep the level they are riding on; the
        // tremolo itself is the wobble.
        foreach (var (rs, re, which, rate, d2) in runs)
        {
            // The window covers about one modulation period in 10 ms frames. At 6 Hz, 100/6 rounds
            // to 17. The run is replaced by its moving mean, so only the Modulation fields carry
            // the wobble.
            int ma = System.Math.Max(2, (int)System.Math.Round(100 / rate));
            var channel = which == ModTarget.Loudness ? db : cents;
            var mean = MovingAverage(channel, ma);
            for (int i = rs; i <= re; i++) channel[i] = mean[i];
        }

        // Endpoints are always kept, plus every index any curve needs within its tolerance. The
        // union means the finest curve decides.
        var times = Enumerable.Range(0, len).Select(i => a.TimeOf(s + i)).ToArray();
        var keep = new SortedSet<int> { 0, len - 1 };
        keep.UnionWith(Rdp(times, db, tol.db));
        if (pitched) keep.UnionWith(Rdp(times, cents, tol.cents));
        keep.UnionWith(Rdp(times, hue, tol.hue));
        keep.UnionWith(Rdp(times, sat, tol.sat));
        keep.UnionWith(RdpVector(times, shape, tol.shape));

        // Pitched ribbons copy the singer's mouth shape, when there is one.
        var mouth = pitched ? MouthShape(a, s, len, voiced, bridged, db) : null;

        foreach (var (rs, re, which, _, _) in runs)
        {
            // Run ends and their outside neighbours are kept, so modulation switches on and off at
            // the right points.
            keep.Add(rs); keep.Add(re);
            if (rs > 0) keep.Add(rs - 1);
            if (re < len - 1) keep.Add(re + 1);
        }

        var layer = new Layer { Type = pitched ? Articulation.Voiced : Articulation.Noise };
        foreach (int i in keep)
            layer.Points.Add(new Point
            {
                Time = Math.Round(times[i], 4),
                LoudnessDb = Math.Round(db[i], 2),
                PitchCents = Math.Round(cents[i], 1),
                Hue = Math.Round(hue[i], 3),
                Saturation = Math.Round(sat[i], 3),
                Value = o.Space,
                Texture = o.Texture,
                Modulation = new Modulation { Target = tgt[i], RateHz = Math.Round(md[i], 2), Depth = Math.Round(dp[i], 2) },
                Shape = shape[i].Select(v => Math.Round(v, 1)).ToArray(),
                Formants = mouth != null ? mouth[i].Select(v => Math.Round(v)).ToArray() : null,
                Type = sat[i] >= 0.5 ? Articulation.Voiced : Articulation.Noise,
                Interpolation = Interp.Linear,
            });
        return layer;
    }

    /// <summary>
    /// Walks the fast envelope one millisecond at a time. Frames are index/10 and sample offsets
    /// are index·SampleRate/1000. Each accepted onset becomes a HitPoint, and the list is then
    /// pruned by loudness.
    /// </summary>
    private static List<HitPoint> DetectHits(FrameAnalysis a, bool[] voiced, double floorDb, double maxDb, bool[] owned, TraceOptions o)
    {
        var hits = new List<HitPoint>();
        var env = a.EnvFast;
        double envMax = env.Max();
        double floorLin = Math.Pow(10, floorDb / 20);
        int lastHit = -1000;

        int held = Array.FindIndex(env, v => v >= floorLin);
        int heldEnd = Array.FindLastIndex(env, v => v >= floorLin);
        // Sounds lasting no more than 1000 ms above the floor allow hits 20 ms apart; longer
        // sounds need 40 ms.
        int hitGap = held >= 0 && heldEnd - held <= ShortSoundMs ? ShortHitMinGapMs : HitMinGapMs;
        for (int t = 5; t < env.Length; t++)
        {
            double prev = env[t - 5];
            double rise = env[t] - prev;
            // An onset must rise by at least 8% of the envelope maximum over 5 ms, be at least
            // four times the value 5 ms earlier, and be above the floor. With a previous value of
            // 0.01, the envelope must reach 0.04.
            if (rise < 0.08 * envMax || env[t] < 4 * prev || env[t] < floorLin) continue;
            double baseline = double.MaxValue;
            // Also requires four times the minimum of the 50 ms ending 5 ms before, so a second
            // jump during a decay is not a new hit.
            for (int k = Math.Max(0, t - 55); k < t - 5; k++) baseline = Math.Min(baseline, env[k]);
            if (baseline < double.MaxValue && env[t] < 4 * baseline) continue;
            if (t - lastHit < hitGap) continue;
            // lastHit is updated before the tonal check, so an onset rejected as a consonant still
            // holds off the next hit for the gap.
            lastHit = t;

            // A voiced frame at or just after the onset makes it a consonant, not a hit.
            int frame = (int)Math.Round(t / 10.0);
            bool tonal = false;
            for (int q = frame; q <= Math.Min(frame + 1, voiced.Length - 1); q++) tonal |= voiced[q];
            if (tonal) continue;

            // The peak is searched within 15 ms. The end walks up to 60 ms past it while the level
            // stays within 10 dB and the frame is unvoiced; the duration is clamped to 5..80 ms.
            int pk = t;
            for (int i = t; i < Math.Min(t + 15, env.Length); i++) if (env[i] > env[pk]) pk = i;
            double peakDb = 20 * Math.Log10(env[pk] + 1e-9);
            int end = pk;
            while (end < env.Length && end < pk + 60 && 20 * Math.Log10(env[end] + 1e-9) > peakDb - 10 && !voiced[Math.Min(end / 10, voiced.Length - 1)]) end++;
            int durMs = Math.Clamp(end - t, 5, 80);

            // The frames covering the hit are marked in owned, and their centroid and band levels
            // are averaged.
            int f0 = Math.Max(0, t / 10);
            int f1 = Math.Min(voiced.Length - 1, (int)Math.Ceiling((t + durMs) / 10.0));
            double wCentroid = 0; int frames = 0;
            var specAvg = new double[SpectralShape.Bands];
            for (int f = f0; f <= f1; f++)
            {
                wCentroid += a.CentroidHz[f]; frames++; owned[f] = true;
                for (int k = 0; k < specAvg.Length; k++) specAvg[k] += a.BandDb[f][k];
            }
            for (int k = 0; k < specAvg.Length; k++) specAvg[k] /= Math.Max(1, frames);
            double centroid = frames > 0 ? wCentroid / frames : 1000;
            // Brightness uses the same log mapping as HueOf: 200 Hz gives 0, 8 kHz gives 1, and
            // about 1265 Hz gives 0.5.
            double bright = Math.Clamp(Math.Log(Math.Max(centroid, 1) / 200) / Math.Log(40), 0, 1);

            (double Prominence, double StartHz, double EndHz, double DecaySec, double Buzz) thump = a.Samples.Length > 0
                ? Analyzer.MeasureThump(a.Samples, Math.Max(0, t * Analyzer.SampleRate / 1000 - 80))
                : (0.0, 120.0, 60.0, 0.10, 0.5);
            hits.Add(new HitPoint
            {
                Time = Math.Round(t / 1000.0, 4),
                LoudnessDb = Math.Round(peakDb, 2),
                Brightness = Math.Round(bright, 3),
                DurationSec = durMs / 1000.0,
                Value = o.Space,
                Shape = ShapeOf(specAvg).Select(v => Math.Round(v, 1)).ToArray(),
                Thump = Math.Round(thump.Prominence, 2),
                ThumpStartHz = thump.StartHz,
                ThumpEndHz = thump.EndHz,
                ThumpDecaySec = thump.DecaySec,
                ThumpBuzz = thump.Buzz,
            });
        }

        // Hits more than 20 dB below the loudest are dropped. Of the rest, those within 10 dB of
        // the loudest always stay, while quieter ones stay only if no louder kept hit lies within
        // 150 ms.
        if (hits.Count > 1)
        {
            double top = hits.Max(h => h.LoudnessDb);
            hits.RemoveAll(h => h.LoudnessDb < top - 20);
            var kept = new List<HitPoint>();
            foreach (var h in hits.OrderByDescending(h => h.LoudnessDb))
                if (h.LoudnessDb >= top - 10 || !kept.Any(k => Math.Abs(k.Time - h.Time) < 0.15)) kept.Add(h);
            hits = kept.OrderBy(h => h.Time).ToList();
        }
        return hits;
    }

    // ------------------------------------------------------------------
    // Modulation: trill (loudness) and vibrato (pitch)
    // ------------------------------------------------------------------

    /// <summary>Marks the frames whose loudness wobbles regularly (a trill).</summary>
    private static void DetectTrill(FrameAnalysis a, int s, int e,
        ModTarget[] tgt, double[] rate, double[] depth)
    {
        // EnvSlowDb is indexed in milliseconds, so frame f covers samples 10f..10f+9. Each frame
        // looks ±170 ms inside the ribbon and needs at least 250 ms of envelope.
        var env = a.EnvSlowDb;
        int lo = s * 10;
        int hi = Math.Min(env.Length - 1, e * 10 + 9);
        for (int i = 0; i <= e - s; i++)
        {
            int t = (s + i) * 10;
            int from = Math.Max(lo, t - 170), to = Math.Min(hi, t + 170);
            if (to - from < 250) continue;

            var d = Detrend(env, from, to);
            // A lag of 22..167 ms gives a rate of 1000/lag, about 45 down to 6 Hz. Depth is in dB,
            // capped at 20.
            var (lag, r) = PeakAutocorr(d, 22, 167); // about 6-45 Hz
            double amp = Math.Sqrt(2) * StdDev(d); // sine amplitude from RMS
            if (r > 0.5 && amp >= 2.5)
            {
                tgt[i] = ModTarget.Loudness;
                rate[i] = 1000.0 / lag;
                depth[i] = Math.Min(amp, 20);
            }
        }
    }

    /// <summary>Marks the frames whose pitch wobbles regularly (vibrato), where no trill was found.</summary>
    private static void DetectVibrato(double[] cents, bool[] voiced, int s,
        ModTarget[] tgt, double[] rate, double[] depth)
    {
        // Needs 41 frames (±20) inside the ribbon, all voiced. A lag of 11..25 frames gives
        // 100/lag, about 9.1 down to 4 Hz, and the depth must be 15..300 cents.
        int n = cents.Length;
        for (int t = 0; t < n; t++)
        {
            if (tgt[t] != ModTarget.None) continue; // trill wins where they overlap
            int a = t - 20, b = t + 20;
            if (a < 0 || b >= n) continue;
            bool ok = true;
            for (int i = a; i <= b; i++) ok &= voiced[s + i];
            if (!ok) continue;

            var d = Detrend(cents, a, b);
            var (lag, r) = PeakAutocorr(d, 11, 25); // 4-9 Hz (10 ms / frame)
            double amp = Math.Sqrt(2) * StdDev(d); // sine amplitude from RMS
            if (r > 0.5 && amp >= 15 && amp <= 300) // 15 c ≈ 0.9 Hz shift
            {
                tgt[t] = ModTarget.Pitch;
                rate[t] = 100.0 / lag;
                depth[t] = amp;
            }
        }
    }

    /// <summary>Clears modulation runs shorter than 8 frames and gives each
    /// longer run its median rate and depth. Returns the runs that are kept.</summary>
    private static List<(int, int, ModTarget, double, double)> ConsolidateModulation(
        ModTarget[] tgt, double[] rate, double[] depth)
    {
        // Scans maximal runs of equal targets, f..g inclusive. None runs are skipped, and the rest
        // are either cleared or flattened to their median rate and depth.
        var runs = new List<(int, int, ModTarget, double, double)>();
        int n = tgt.Length, f = 0;
        while (f < n)
        {
            int g = f; while (g + 1 < n && tgt[g + 1] == tgt[f]) g++;
            if (tgt[f] != ModTarget.None)
            {
                if (g - f + 1 < 8) // < 80 ms
                {
                    for (int i = f; i <= g; i++) { tgt[i] = ModTarget.None; rate[i] = 0; depth[i] = 0; }
                }
                else
                {
                    var r = Median(rate[f..(g + 1)]);
                    var d = Median(depth[f..(g + 1)]);
                    for (int i = f; i <= g; i++) { rate[i] = r; depth[i] = d; }
                    runs.Add((f, g, tgt[f], r, d));
                }
            }
            f = g + 1;
        }
        return runs;
    }

    /// <summary>
    /// Ramer–Douglas–Peucker: the indices of the points needed to keep y
    /// within tolerance of the straight lines between them.
    /// </summary>
    public static IEnumerable<int> Rdp(double[] x, double[] y, double tolerance)
    {
        // Unlike RdpVector, this has no guard on equal x values, so x must be strictly increasing
        // across each span.
        var keep = new SortedSet<int> { 0, x.Length - 1 };
        var stack = new Stack<(int, int)>();
        stack.Push((0, x.Length - 1));
        while (stack.Count > 0)
        {
            var (i, j) = stack.Pop();
            if (j - i < 2) continue;
            double worst = -1; int worstIdx = -1;
            for (int k = i + 1; k < j; k++)
            {
                double t = (x[k] - x[i]) / (x[j] - x[i]);       // proportion along the span
                double err = Math.Abs(y[k] - (y[i] + t * (y[j] - y[i])));
                if (err > worst) { worst = err; worstIdx = k; }
            }
            if (worst > tolerance)
            {
                keep.Add(worstIdx);
                stack.Push((i, worstIdx));
                stack.Push((worstIdx, j));
            }
        }
        return keep;
    }

    // ------------------------------------------------------------------
    // Small helpers

    static double Lerp(double a, double b, double t) => a + (b - a) * t;
    /// <summary>
    /// Maps a spectral centroid onto 0..1 on a log scale from 200 Hz to 8 kHz. 1 Hz is the minimum
    /// to keep the log finite.
    /// </summary>
    static double HueOf(double centroidHz) => Math.Clamp(Math.Log(Math.Max(centroidHz, 1) / 200) / Math.Log(40), 0, 1);

    /// <summary>
    /// Yields each maximal run of value as inclusive (start, end). Jumping to j+1 skips the element
    /// after the run, which is known not to match.
    /// </summary>
    static IEnumerable<(int, int)> Runs(bool[] v, bool value)
    {
        for (int i = 0; i < v.Length; i++)
        {
            if (v[i] != value) continue;
            int j = i; while (j + 1 < v.Length && v[j + 1] == value) j++;
            yield return (i, j);
            i = j + 1;
        }
    }

    /// <summary>
    /// A majority vote in a window clipped at the edges; ties give false. At index 0 with w=5, only
    /// three frames are counted.
    /// </summary>
    static bool[] MedianBool(bool[] v, int w)
    {
        var r = new bool[v.Length]; int half = w / 2;
        for (int i = 0; i < v.Length; i++)
        {
            int set = 0, n = 0;
            for (int j = Math.Max(0, i - half); j <= Math.Min(v.Length - 1, i + half); j++) { n++; if (v[j]) set++; }
            r[i] = set * 2 > n;
        }
        return r;
    }

    /// <summary>
    /// Short runs are flipped to the opposite value.
    /// </summary>
    static void RemoveRuns(bool[] v, bool value, int minLen)
    {
        foreach (var (a, b) in Runs(v, value).ToList())
            if (b - a + 1 < minLen)
                for (int i = a; i <= b; i++) v[i] = !value;
    }

    /// <summary>
    /// Only gaps with a true frame on both sides are filled; gaps touching either end stay false.
    /// </summary>
    static void FillGaps(bool[] v, int maxGap)
    {
        foreach (var (a, b) in Runs(v, false).ToList())
            if (a > 0 && b < v.Length - 1 && b - a + 1 <= maxGap)
                for (int i = a; i <= b; i++) v[i] = true;
    }

    /// <summary>
    /// NaN frames stay NaN; the others take the median of the non-NaN values in their window.
    /// </summary>
    static double[] MedianIgnoringNaN(double[] v, int w)
    {
        var r = new double[v.Length]; int half = w / 2;
        var buf = new List<double>(w);
        for (int i = 0; i < v.Length; i++)
        {
            if (double.IsNaN(v[i])) { r[i] = double.NaN; continue; }
            buf.Clear();
            for (int j = Math.Max(0, i - half); j <= Math.Min(v.Length - 1, i + half); j++)
                if (!double.IsNaN(v[j])) buf.Add(v[j]);
            r[i] = Median(buf);
        }
        return r;
    }

    /// <summary>
    /// Each frame is compared with the median of the unmodified values within ±25 frames, so
    /// earlier shifts do not cascade. With a median of 60, a value of 72 becomes 60, while 67 stays
    /// (a difference of exactly 7 is kept).
    /// </summary>
    static void FixOctaveJumps(double[] midi)
    {
        var orig = (double[])midi.Clone();
        for (int i = 0; i < midi.Length; i++)
        {
            if (double.IsNaN(midi[i])) continue;
            var neigh = new List<double>();
            for (int j = Math.Max(0, i - 25); j <= Math.Min(midi.Length - 1, i + 25); j++)
                if (!double.IsNaN(orig[j])) neigh.Add(orig[j]);
            double m = Median(neigh);
            while (midi[i] - m > 7) midi[i] -= 12;
            while (m - midi[i] > 7) midi[i] += 12;
        }
    }

    /// <summary>
    /// Interior NaNs are interpolated linearly between known neighbours, and NaNs at the ends copy
    /// the nearest known value. [NaN, 2, NaN, 6] gives [2, 2, 4, 6]. With no known value, the
    /// fallback is used, or 0 if it is NaN.
    /// </summary>
    static void FillNaNByInterpolation(double[] v, double fallback)
    {
        int n = v.Length;
        var known = Enumerable.Range(0, n).Where(i => !double.IsNaN(v[i])).ToList();
        if (known.Count == 0) { for (int i = 0; i < n; i++) v[i] = double.IsNaN(fallback) ? 0 : fallback; return; }
        for (int i = 0; i < n; i++)
        {
            if (!double.IsNaN(v[i])) continue;
            int k = known.FindIndex(j => j > i);
            if (k < 0) v[i] = v[known[^1]];
            else if (k == 0) v[i] = v[known[0]];
            else { int a = known[k - 1], b = known[k]; v[i] = v[a] + (v[b] - v[a]) * (i - a) / (double)(b - a); }
        }
    }

    /// <summary>
    /// A three-tap blend with edges repeated: amount 1 averages equal thirds, and amount 0 returns
    /// a copy.
    /// </summary>
    private static double[] Soften(double[] v, double amount)
    {
        double x = System.Math.Clamp(amount, 0, 1);
        if (x <= 0 || v.Length < 3) return (double[])v.Clone();
        var o = new double[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            double l = v[System.Math.Max(0, i - 1)], r = v[System.Math.Min(v.Length - 1, i + 1)];
            o[i] = (v[i] + x * (l + r)) / (1 + 2 * x);
        }
        return o;
    }

    /// <summary>
    /// Windows shrink at the edges and divide by the frames actually summed. For even w the window
    /// reaches one frame further back than forward: w=4 spans i-2..i+1.
    /// </summary>
    static double[] MovingAverage(double[] v, int w)
    {
        var r = new double[v.Length]; int half = w / 2;
        for (int i = 0; i < v.Length; i++)
        {
            double sum = 0; int n = 0;
            for (int j = Math.Max(0, i - half); j <= Math.Min(v.Length - 1, i - half + w - 1); j++) { sum += v[j]; n++; }
            r[i] = sum / n;
        }
        return r;
    }

    /// <summary>A copy of the input with its least squares linear fit removed.</summary>
    static double[] Detrend(double[] v, int a, int b)
    {
        // Returns b-a+1 values; the slope is 0 for a single value.
        int n = b - a + 1;
        double x0 = (n - 1) / 2.0;
        double mean = 0; for (int i = 0; i < n; i++) mean += v[a + i]; mean /= n;
        double num = 0, den = 0;
        for (int i = 0; i < n; i++) { num += (i - x0) * (v[a + i] - mean); den += (i - x0) * (i - x0); }
        double slope = den > 0 ? num / den : 0;
        var o = new double[n];
        for (int i = 0; i < n; i++) o[i] = v[a + i] - (mean + slope * (i - x0));
        return o;
    }

    /// <summary>
    /// Normalized autocorrelation of a detrended signal at lags minLag..maxLag.
    /// Returns the best peak lag (frames) and its r (≤ 1).
    /// </summary>
    static (int lag, double r) PeakAutocorr(double[] x, int minLag, int maxLag)
    {
        // maxLag is capped at half the length. r is computed one lag either side of the range, so
        // each lag in range can be tested as a local maximum. With no positive peak, the result is
        // (minLag, 0), which never passes the callers' r > 0.5 test.
        maxLag = Math.Min(maxLag, x.Length / 2);
        var r = new double[maxLag + 2];
        for (int lag = Math.Max(1, minLag - 1); lag <= maxLag + 1 && lag < x.Length; lag++)
        {
            double num = 0, e1 = 0, e2 = 0;
            for (int i = 0; i + lag < x.Length; i++)
            {
                num += x[i] * x[i + lag];
                e1 += x[i] * x[i];
                e2 += x[i + lag] * x[i + lag];
            }
            r[lag] = e1 > 0 && e2 > 0 ? num / Math.Sqrt(e1 * e2) : 0;
        }
        // highest local maximum from minLag to maxLag
        int best = -1; double peak = 0;
        for (int lag = minLag; lag <= maxLag; lag++)
            if (r[lag] > peak && r[lag] >= r[lag - 1] && r[lag] >= r[lag + 1]) { best = lag; peak = r[lag]; }
        return best >= 0 ? (best, peak) : (minLag, 0);
    }

    static double StdDev(double[] x)
    {
        double m = x.Average();
        // Population standard deviation, dividing by the count.
        return Math.Sqrt(x.Sum(v => (v - m) * (v - m)) / x.Length);
    }

    /// <summary>
    /// Per frame: near 1 where the slowly averaged pitch holds still, falling
    /// toward 0.05 where it glides. Frames without pitch get 0.
    /// </summary>
    static double[] Steadiness(double[] midi)
    {
        // Handles each contiguous pitched run on its own with prefix sums. Slow is the mean over
        // ±10 frames clipped to the run, and the slope compares the Slow values at the window ends
        // over the time between their centres, in semitones per second.
        int n = midi.Length;
        var s = new double[n];
        const int w = 10; // ±10 frames ≈ ±100 ms
        int f = 0;
        while (f < n)
        {
            if (double.IsNaN(midi[f])) { f++; continue; }
            int e = f; while (e + 1 < n && !double.IsNaN(midi[e + 1])) e++;
            var pre = new double[e - f + 2];              // pre[k] = sum of midi[f..f+k)
            for (int i = f; i <= e; i++) pre[i - f + 1] = pre[i - f] + midi[i];
            int Lo(int i) => Math.Max(f, i - w);
            int Hi(int i) => Math.Min(e, i + w);
            double Slow(int i) => (pre[Hi(i) - f + 1] - pre[Lo(i) - f]) / (Hi(i) - Lo(i) + 1);
            double Mid(int i) => 0.5 * (Lo(i) + Hi(i));   // center time of that window
            for (int i = f; i <= e; i++)
            {
                int jLo = Lo(i), jHi = Hi(i);
                double slopeSemitonesPerSec = Mid(jHi) > Mid(jLo) ? Math.Abs(Slow(jHi) - Slow(jLo)) / ((Mid(jHi) - Mid(jLo)) / 100.0) : 0;
                const double h = 1.5;
                // A slope of 0 gives 1, a slope of 1.5 semitones per second gives 0.525, and fast
                // glides approach 0.05.
                s[i] = 0.05 + 0.95 / (1 + (slopeSemitonesPerSec / h) * (slopeSemitonesPerSec / h));
            }
            f = e + 1;
        }
        return s;
    }

    /// <summary>
    /// Returns the first sorted value at which the cumulative weight reaches half the total. Values
    /// 60, 62, 64 with weights 1, 1, 3 give half 2.5; the sums are 1, 2, 5, so the result is 64.
    /// </summary>
    private static double WeightedMedian(List<(double Value, double Weight)> xs)
    {
        var sorted = xs.OrderBy(x => x.Value).ToList();
        double half = sorted.Sum(x => x.Weight) / 2;
        double acc = 0;
        foreach (var (v, w) in sorted)
        {
            acc += w;
            if (acc >= half) return v;
        }
        return sorted[^1].Value;
    }

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        // Empty input gives 0, and an even count averages the two middle values.
        if (sorted.Length == 0) return 0;
        return sorted.Length % 2 == 1 ? sorted[sorted.Length / 2] : 0.5 * (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]);
    }
}
