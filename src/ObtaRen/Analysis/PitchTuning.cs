/*
 * Snaps the voiced, non-hit layers of a sound towards a semitone grid centred on the sound's own
 * weighted pitch centre. PitchLine resamples each layer's points onto a 10ms frame grid, giving
 * every frame a loudness weight and a steadiness score. PitchCentreCents, NotesOf and Tuned all
 * work on these frames, and the corrections are then mapped back onto the original points by time.
 * Tuned clones the sound, removes a small linear drift, finds steady notes, shifts each towards
 * its grid step and glides between them. AutoTuned splits the sound's AutoTune amount between
 * Tuned and Robotic, which adds short steps at semitone boundaries, and keeps one cached result.
 */
namespace ObtaRen.Analysis;

/// <summary>
/// Auto-tune: pulls each note of a tonal ribbon onto the nearest step of a semitone grid whose origin is the
/// recording's own pitch centre. Past half strength the ribbon is also stepped onto the grid (robotic).
/// </summary>
public static class PitchTuning
{
    /// <summary>
    /// Upper bound on the linear pitch change across a ribbon's voiced span that Tuned treats as
    /// drift and removes.
    /// </summary>
    public const double AutoTuneMaxDriftCents = 150;
    /// <summary>
    /// Width in seconds of each pitch step Robotic inserts at a semitone boundary; it shrinks when
    /// neighbouring points leave less room.
    /// </summary>
    public const double RoboticStepSec = 0.005;

    /// <summary>
    /// Single-entry cache for AutoTuned, keyed by the reference identity of the input sound and
    /// read and replaced through Volatile.
    /// </summary>
    private static Cached? last;

    public static double NoteBandCents = 40;     // a ribbon staying within this of its running mean is part of the same note
    public static double NoteMinSec = 0.08;        // shortest stretch counted as a note
    public static double NoteMaxTrendCents = 50;  // a stretch drifting more than this over its length is a glide, not a note

    /// <summary>
    /// Loudest point in dB among voiced non-hit layers with saturation of at least 0.5; negative
    /// infinity means no tonal content, and callers then return early.
    /// </summary>
    private static double LoudestTonalDb(Model.Sound s)
    {
        double e = double.NegativeInfinity;
        foreach (var l in s.Layers)
            if (l.Type == Model.Articulation.Voiced && !l.IsHit)
                foreach (var p in l.Points)
                    if (p.Saturation >= 0.5) e = Math.Max(e, p.LoudnessDb);
        return e;
    }

    /// <summary>
    /// Sorts the list in place and returns the first value at which the running weight reaches half
    /// the total: values 10, 20, 30 with weights 1, 1, 3 give 30, since 1+1 is below 2.5. With all
    /// weights zero it returns the smallest value; callers only pass non-empty lists.
    /// </summary>
    private static double WeightedMedian(List<(double C, double W)> xs)
    {
        xs.Sort((p, q) => p.C.CompareTo(q.C));
        double total = 0; foreach (var (_, w) in xs) total += w;
        total /= 2;
        double acc = 0;
        foreach (var (c, w) in xs) { acc += w; if (acc >= total) return c; }
        return xs[^1].C;
    }

    /// <summary>
    /// Loudness- and steadiness-weighted median of the tonal pitch, on a 10ms grid. This is the origin of the
    /// semitone grid each note is snapped to.
    /// </summary>
    public static double PitchCentreCents(Model.Sound s)
    {
        double maxDb = LoudestTonalDb(s);
        if (double.IsNegativeInfinity(maxDb)) return 0;
        // Only frames with Amp above 0 count, each weighted by loudness and steadiness, so glides
        // and quiet tails pull the centre little.
        var xs = new List<(double C, double W)>();
        foreach (var l in s.Layers)
        {
            if (l.Type != Model.Articulation.Voiced || l.IsHit || l.Points.Count == 0) continue;
            var line = PitchLine.Of(l.Points, maxDb);
            for (int i = 0; i < line.Count; i++)
                if (line.Amp[i] > 0) xs.Add((line.Cents[i], line.Weight(i)));
        }
        return xs.Count > 0 ? WeightedMedian(xs) : 0;
    }

    /// <summary>
    /// <paramref name="amount"/> of the way towards the grid: each note's correction is scaled by it, so 0 is the
    /// bare recording and 1 the full snap. A steady drift of at most <paramref name="maxDriftCents"/> over the
    /// ribbon, which the ribbon follows closely, is removed first. <paramref name="steady"/> pulls each note's
    /// wander towards the note's own pitch.
    /// </summary>
    public static Model.Sound Tuned(Model.Sound s, double amount, double maxDriftCents = AutoTuneMaxDriftCents, double steady = 0)
    {
        amount = Math.Clamp(amount, 0, 1);
        steady = double.IsFinite(steady) ? Math.Clamp(steady, 0, 1) : 0;
        // Returns the very same instance when there is nothing to change, which AutoTuned detects
        // by reference.
        if (amount <= 0 && steady <= 0
            || !s.Layers.Any(l => l.Type == Model.Articulation.Voiced && !l.IsHit && l.Points.Count >= 3)) return s;
        double maxDb = LoudestTonalDb(s);
        if (double.IsNegativeInfinity(maxDb)) return s;
        double centre = PitchCentreCents(s);
        var tuned = s.Clone();
        foreach (var l in tuned.Layers)
        {
            if (l.Type != Model.Articulation.Voiced || l.IsHit || l.Points.Count < 3) continue;
            var pts = l.Points;
            double t0 = pts[0].Time, t1 = pts[^1].Time;
            // A layer whose points all share one time has no span to tune.
            if (t1 <= t0) continue;
            var line = PitchLine.Of(pts, maxDb);

            // Weighted least-squares fit of pitch against frame index over voiced frames, each
            // weighted by Amp; meanT and meanC are the weighted centroids.
            double sw = 0, swt = 0, swc = 0;
            int firstFrame = -1, lastFrame = -1, voiced = 0;
            for (int t = 0; t < line.Count; t++)
            {
                double w = line.Amp[t];
                if (w <= 0) continue;
                sw += w; swt += w * t; swc += w * line.Cents[t]; voiced++;
                if (firstFrame < 0) firstFrame = t;
                lastFrame = t;
            }
            if (voiced >= 5 && sw > 0)
            {
                double meanT = swt / sw, meanC = swc / sw, stt = 0, stc = 0;
                for (int t = firstFrame; t <= lastFrame; t++)
                {
                    double w = line.Amp[t];
                    if (w <= 0) continue;
                    stt += w * (t - meanT) * (t - meanT);
                    stc += w * (t - meanT) * (line.Cents[t] - meanC);
                }
                if (stt > 0)
                {
                    double slope = stc / stt;
                    // Drift only if the fitted change over the voiced span is within
                    // maxDriftCents: 2 cents per frame over 60 frames is 120, which passes the
                    // default 150.
                    bool drift = Math.Abs(slope * (lastFrame - firstFrame)) <= maxDriftCents;
                    if (drift)
                    {
                        // Every voiced frame's running median must also stay within NoteBandCents
                        // of the fitted line, so a ribbon holding separate notes keeps its slope.
                        var med = line.Medians();
                        for (int t = firstFrame; t <= lastFrame && drift; t++)
                            if (line.Amp[t] > 0 && Math.Abs(med[t] - (meanC + slope * (t - meanT))) > NoteBandCents) drift = false;
                    }
                    if (drift)
                    {
                        // The pivot is the weighted mean time, so the weighted mean pitch is kept;
                        // the slope is turned from cents per frame into cents per second. The line
                        // is then rebuilt so notes are found on the corrected ribbon.
                        double pivot = t0 + meanT * PitchLine.Step, perSec = slope / PitchLine.Step;
                        foreach (var p in pts) p.PitchCents -= perSec * (p.Time - pivot);
                        line = PitchLine.Of(pts, maxDb);
                    }
                }
            }

            var notes = NotesOf(line);
            if (notes.Count == 0) continue;
            var shift = new double[notes.Count];
            for (int k = 0; k < notes.Count; k++)
            {
                double off = notes[k].Cents - centre;
                // Moves each note towards its nearest step, scaled by amount: with the centre at
                // 0, a note at 130 rounds to 100 and moves by -30 times amount. Math.Round sends
                // exact halves to even, so 150 becomes 200 and 250 also becomes 200.
                shift[k] = (Math.Round(off / 100) * 100 - off) * amount;
            }
            double[]? sum = null;
            if (steady > 0)
            {
                // Prefix sums give Wander any window mean in constant time; notes hold only voiced
                // frames, so the zeros standing in for NaN never enter a window.
                sum = new double[line.Count + 1];
                for (int t = 0; t < line.Count; t++) sum[t + 1] = sum[t] + (double.IsNaN(line.Cents[t]) ? 0 : line.Cents[t]);
            }
            // Pull towards the note's own pitch: steady times the gap between the local mean over
            // up to 10 frames each side, clipped to the note, and the note pitch. A local mean 20
            // cents high with steady 0.5 gives -10.
            double Wander(int k, double at)
            {
                if (sum is null) return 0;
                int c = Math.Clamp((int)Math.Round(at), notes[k].Start, notes[k].End);
                int lo = Math.Max(notes[k].Start, c - PitchLine.Half), hi = Math.Min(notes[k].End, c + PitchLine.Half);
                return -steady * ((sum[hi + 1] - sum[lo]) / (hi - lo + 1) - notes[k].Cents);
            }

            // Every original point is corrected, not just frame positions: its time becomes a
            // fractional frame, and k becomes the first note not yet ended, or the last note.
            foreach (var p in pts)
            {
                if (double.IsNaN(p.PitchCents)) continue;
                double at = (p.Time - t0) / PitchLine.Step;
                int k = 0;
                while (k + 1 < notes.Count && at > notes[k].End) k++;
                double by;
                // Inside a note the point takes that note's shift; after the last note it holds
                // that note's end value, and before the first note it holds the first note's start
                // value.
                if (at >= notes[k].Start && at <= notes[k].End) by = shift[k] + Wander(k, at);
                else if (at > notes[k].End) by = shift[k] + Wander(k, notes[k].End);
                else if (k == 0) by = shift[0] + Wander(0, notes[0].Start);
                else
                {
                    // Between notes the correction glides linearly: -30 at frame 20 and +20 at
                    // frame 30 give -5 at frame 25. Notes never overlap, so the gap is at least
                    // one frame.
                    double from = shift[k - 1] + Wander(k - 1, notes[k - 1].End), to = shift[k] + Wander(k, notes[k].Start);
                    double gap = notes[k].Start - notes[k - 1].End;
                    by = from + (to - from) * (gap > 0 ? (at - notes[k - 1].End) / gap : 1);
                }
                p.PitchCents += by;
            }
        }
        return tuned;
    }

    /// <summary>
    /// Notes are runs of voiced frames whose running median stays within NoteBandCents of the run's
    /// weighted mean. A run is dropped if it is shorter than NoteMinSec or trends more than
    /// NoteMaxTrendCents; otherwise its pitch is the weighted median of its medians.
    /// </summary>
    private static List<(int Start, int End, double Cents)> NotesOf(PitchLine line)
    {
        int n = line.Count;
        double band = NoteBandCents, maxTrend = NoteMaxTrendCents;
        // The default 0.08 s at a 10ms step gives 8 frames, and never fewer than 2.
        int minFrames = Math.Max(2, (int)Math.Round(NoteMinSec / PitchLine.Step));
        var notes = new List<(int Start, int End, double Cents)>();
        var med = line.Medians();
        var xs = new List<(double C, double W)>();
        int i = 0;
        while (i < n)
        {
            if (line.Amp[i] <= 0) { i++; continue; }
            int start = i;
            double w = line.Amp[i], wc = line.Amp[i] * med[i];
            int j = i + 1;
            // The frame that breaks the band is not consumed, because the next run starts at it.
            while (j < n && line.Amp[j] > 0 && Math.Abs(med[j] - wc / w) <= band)
            {
                w += line.Amp[j]; wc += line.Amp[j] * med[j]; j++;
            }
            int end = j - 1;
            i = j;
            if (end - start + 1 < minFrames) continue;
            double meanT = 0, meanC = wc / w, stt = 0, stc = 0;
            for (int t = start; t <= end; t++) meanT += line.Amp[t] * t;
            meanT /= w;
            for (int t = start; t <= end; t++)
            {
                stt += line.Amp[t] * (t - meanT) * (t - meanT);
                stc += line.Amp[t] * (t - meanT) * (med[t] - meanC);
            }
            // Trend is the slope times the run length minus one: 1 cent per frame over 61 frames
            // is 60, above the default 50.
            if (stt > 0 && Math.Abs(stc / stt * (end - start)) > maxTrend) continue;   // a glide, not a note
            xs.Clear();
            for (int t = start; t <= end; t++) xs.Add((med[t], line.Weight(t)));
            notes.Add((start, end, WeightedMedian(xs)));
        }
        return notes;
    }

    /// <summary>
    /// Notes from the untuned ribbon, without drift removal, with the layer index, times in seconds
    /// and pitch relative to the centre.
    /// </summary>
    public static List<(int Layer, double StartSec, double EndSec, double ToneCents)> TuneNotes(Model.Sound s)
    {
        var result = new List<(int Layer, double StartSec, double EndSec, double ToneCents)>();
        double maxDb = LoudestTonalDb(s);
        if (double.IsNegativeInfinity(maxDb)) return result;
        double centre = PitchCentreCents(s);
        for (int i = 0; i < s.Layers.Count; i++)
        {
            var l = s.Layers[i];
            if (l.Type != Model.Articulation.Voiced || l.IsHit || l.Points.Count < 3) continue;
            var line = PitchLine.Of(l.Points, maxDb);
            foreach (var (start, end, cents) in NotesOf(line))
                result.Add((i, line.T0 + start * PitchLine.Step, line.T0 + end * PitchLine.Step, cents - centre));
        }
        return result;
    }

    /// <summary>
    /// Start of the earliest note within 50 cents of the pitch centre, or null when there is none.
    /// </summary>
    public static double? PitchedStartSec(Model.Sound s)
    {
        double? first = null;
        foreach (var note in TuneNotes(s))
            if (Math.Abs(note.ToneCents) < 50 && (first is null || note.StartSec < first)) first = note.StartSec;
        return first;
    }

    /// <summary>
    /// Returns 0 unless both inputs are positive. Otherwise it starts a third of noteLength early,
    /// no earlier than 0 and soon enough to end by end: 1.2, 0.6 and end 1.5 give 1.0, which is
    /// lowered to 0.9.
    /// </summary>
    public static double ShortNoteStart(double pitchedStart, double noteLength, double end)
    {
        if (!(pitchedStart > 0) || !(noteLength > 0)) return 0;
        var startAt = Math.Clamp(pitchedStart - noteLength / 3, 0, pitchedStart);
        return Math.Max(0, Math.Min(startAt, end - noteLength));
    }

    /// <summary>
    /// Linear interpolation at time t. The cursor j carries over between calls, so times must not
    /// decrease, and it stops at the second-to-last point; beyond either end the clamp holds the
    /// end value, and a NaN neighbour gives NaN pitch.
    /// </summary>
    private static (double Cents, double Db, double Saturation) RibbonAt(List<Model.Point> pts, double t, ref int j)
    {
        while (j + 1 < pts.Count - 1 && pts[j + 1].Time < t) j++;
        var a = pts[j];
        var b = pts[Math.Min(j + 1, pts.Count - 1)];
        double u = b.Time > a.Time ? Math.Clamp((t - a.Time) / (b.Time - a.Time), 0, 1) : 0;
        return (a.PitchCents + (b.PitchCents - a.PitchCents) * u,
                a.LoudnessDb + (b.LoudnessDb - a.LoudnessDb) * u,
                a.Saturation + (b.Saturation - a.Saturation) * u);
    }

    /// <summary>
    /// The sound with its auto-tune applied: up to half strength the notes are snapped progressively, beyond it
    /// the ribbon is also stepped onto the grid. The last result is cached.
    /// </summary>
    public static Model.Sound AutoTuned(Model.Sound s)
    {
        if (!(s.AutoTune > 0)) return s;
        var cached = Volatile.Read(ref last);
        // The same sound instance gets back the cached result without any recomputation.
        if (cached is not null && ReferenceEquals(cached.From, s)) return cached.To;
        double amount = Math.Clamp(s.AutoTune, 0, 1);
        // The first half of AutoTune drives snapping: 0.3 gives snap 0.6, which is used both as
        // note strength and as steady pull.
        double snap = Math.Min(1, amount / 0.5);
        var tuned = Tuned(s, snap, AutoTuneMaxDriftCents, snap);
        // Tuned may return the input itself, so the result is cloned first. Clearing AutoTune
        // leaves the input's setting alone and makes a later AutoTuned call on the result return
        // it unchanged.
        var result = ReferenceEquals(tuned, s) ? s.Clone() : tuned;
        result.AutoTune = 0;
        // The second half drives Robotic, so 0.8 gives r = 0.6.
        if (amount > 0.5) Robotic(result, (amount - 0.5) / 0.5);
        Volatile.Write(ref last, new Cached(s, result));
        return result;
    }

    /// <summary>
    /// Pulls each pitched point a fraction r towards its semitone around the tuned sound's centre.
    /// Where neighbours sit on different steps, it inserts a point pair around each boundary
    /// crossed, so at r = 1 the pitch jumps within RoboticStepSec. All points become linear.
    /// </summary>
    private static void Robotic(Model.Sound s, double r)
    {
        double centre = PitchCentreCents(s);
        double Grid(double c) => centre + 100 * Math.Round((c - centre) / 100);
        double Pull(double c, double to) => c + r * (to - c);
        foreach (var l in s.Layers)
        {
            if (l.Type != Model.Articulation.Voiced || l.IsHit || l.Points.Count == 0) continue;
            var pts = l.Points;
            var output = new List<Model.Point>(pts.Count + 8);
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                if (i > 0)
                {
                    var prev = pts[i - 1];
                    if (!double.IsNaN(p.PitchCents) && !double.IsNaN(prev.PitchCents) && p.Time > prev.Time
                        && Grid(p.PitchCents) != Grid(prev.PitchCents))
                    {
                        double lo = Math.Min(prev.PitchCents, p.PitchCents), hi = Math.Max(prev.PitchCents, p.PitchCents);
                        int dir = p.PitchCents > prev.PitchCents ? 1 : -1;
                        var edges = new List<double>();
                        // Crossed boundaries are ordered along the direction of travel: centre 0,
                        // prev 30 and p 170 give 50 then 150.
                        for (double e = Grid(lo) + 50; e < hi; e += 100)
                            if (e > lo) edges.Add(e);
                        if (dir < 0) edges.Reverse();
                        double after = prev.Time;
                        foreach (double e in edges)
                        {
                            double frac = (e - prev.PitchCents) / (p.PitchCents - prev.PitchCents);
                            double at = prev.Time + frac * (p.Time - prev.Time);
                            // Each pair straddles its crossing by up to half RoboticStepSec,
                            // staying after the previous pair and before p; a boundary with no
                            // room is skipped.
                            double half = Math.Min(RoboticStepSec / 2, Math.Min(at - after, p.Time - at) / 2);
                            if (half <= 0) continue;
                            // Before the crossing the pitch is pulled towards the step being left,
                            // and after it towards the step entered.
                            output.Add(Between(prev, p, at - half, Pull(e, e - dir * 50)));
                            output.Add(Between(prev, p, at + half, Pull(e, e + dir * 50)));
                            after = at + half;
                        }
                    }
                }
                var q = p.Clone();
                if (!double.IsNaN(q.PitchCents)) q.PitchCents = Pull(q.PitchCents, Grid(q.PitchCents));
                q.Interpolation = Model.Interp.Linear;
                output.Add(q);
            }
            l.Points = output;
        }
    }

    /// <summary>
    /// Other fields come from the nearer of a and b, loudness, hue, saturation and value are
    /// interpolated, and Id is reset to 0.
    /// </summary>
    private static Model.Point Between(Model.Point a, Model.Point b, double t, double cents)
    {
        double u = b.Time > a.Time ? Math.Clamp((t - a.Time) / (b.Time - a.Time), 0, 1) : 0;
        double Lerp(double x, double y) => x + (y - x) * u;
        var p = (u < 0.5 ? a : b).Clone();
        p.Time = t;
        p.Id = 0;
        p.Interpolation = Model.Interp.Linear;
        p.PitchCents = cents;
        p.LoudnessDb = Lerp(a.LoudnessDb, b.LoudnessDb);
        p.Hue = Lerp(a.Hue, b.Hue);
        p.Saturation = Lerp(a.Saturation, b.Saturation);
        p.Value = Lerp(a.Value, b.Value);
        return p;
    }

    /// <summary>A ribbon sampled on a 10ms grid, with each frame's loudness weight and steadiness.</summary>
    private sealed class PitchLine
    {
        public const double Step = 0.01;
        /// <summary>
        /// Half-width of the window in frames, 100 ms each side, shared by Medians, Steady and
        /// Wander.
        /// </summary>
        public const int Half = 10;
        public const double SteadySlope = 150;      // cents per second at which steadiness halves
        public const double MovingFloor = 0.05;

        public double T0;
        public double[] Cents = Array.Empty<double>();
        public double[] Amp = Array.Empty<double>();
        public double[] Steady = Array.Empty<double>();

        public int Count => Cents.Length;

        /// <summary>
        /// Amp scaled from 0.05 on a moving frame up to 1 on a fully steady one.
        /// </summary>
        public double Weight(int i) => Amp[i] * (MovingFloor + 0.95 * Steady[i]);

        /// <summary>
        /// Running median of voiced pitch over up to 10 frames each side; an even count averages
        /// the two middle values, and unvoiced frames stay 0.
        /// </summary>
        public double[] Medians()
        {
            int n = Count;
            var o = new double[n];
            var w = new List<double>(2 * Half + 1);
            for (int i = 0; i < n; i++)
            {
                if (Amp[i] <= 0) continue;
                w.Clear();
                for (int j = Math.Max(0, i - Half); j <= Math.Min(n - 1, i + Half); j++)
                    if (Amp[j] > 0) w.Add(Cents[j]);
                w.Sort();
                o[i] = w.Count % 2 == 1 ? w[w.Count / 2] : 0.5 * (w[w.Count / 2 - 1] + w[w.Count / 2]);
            }
            return o;
        }

        public static PitchLine Of(List<Model.Point> pts, double maxDb)
        {
            double t0 = pts[0].Time, t1 = pts[^1].Time;
            // A 0.155 s span gives ceil(15.5)+1 = 17 frames, and the last one is sampled at the
            // final point's time.
            int n = t1 > t0 ? (int)Math.Ceiling((t1 - t0) / Step) + 1 : 1;
            var line = new PitchLine { T0 = t0, Cents = new double[n], Amp = new double[n], Steady = new double[n] };
            var sum = new double[n + 1];
            var cnt = new int[n + 1];
            double Slow(int t)
            {
                int lo = Math.Max(0, t - Half), hi = Math.Min(n - 1, t + Half), c = cnt[hi + 1] - cnt[lo];
                return c <= 0 ? 0 : (sum[hi + 1] - sum[lo]) / c;
            }
            double Mid(int t) => 0.5 * (Math.Max(0, t - Half) + Math.Min(n - 1, t + Half));

            int j = 0;
            for (int t = 0; t < n; t++)
            {
                var (c, db, sat) = RibbonAt(pts, Math.Min(t1, t0 + t * Step), ref j);
                bool pitched = !double.IsNaN(c);
                line.Cents[t] = c;
                // Linear amplitude relative to the loudest tonal point: 6 dB below gives about
                // 0.5, and more than 30 dB below gives 0.
                line.Amp[t] = pitched && sat >= 0.5 && db >= maxDb - 30 ? Math.Pow(10, (db - maxDb) / 20) : 0;
                sum[t + 1] = sum[t] + (pitched ? c : 0);
                cnt[t + 1] = cnt[t] + (pitched ? 1 : 0);
            }
            for (int t = 0; t < n; t++)
            {
                int lo = Math.Max(0, t - Half), hi = Math.Min(n - 1, t + Half);
                // Cents per second between windowed pitch means centred about 10 frames before and
                // after, which include all pitched frames whatever their Amp. Steadiness
                // 1/(1+(slope/150)²) gives 0.5 at 150 and 0.2 at 300.
                double slope = Mid(hi) > Mid(lo) ? Math.Abs(Slow(hi) - Slow(lo)) / ((Mid(hi) - Mid(lo)) * Step) : 0;
                line.Steady[t] = 1 / (1 + slope / SteadySlope * (slope / SteadySlope));
            }
            return line;
        }
    }

    private sealed record Cached(Model.Sound From, Model.Sound To);
}
