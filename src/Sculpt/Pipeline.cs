using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ObtaRen.Analysis;
using ObtaRen.Audio;
using ObtaRen.Model;
using ObtaRen.Synth;

namespace Sculpt;

/// <summary>The whole WAV → obtaren → WAV round trip, UI-free (so it's unit-testable without StereoKit).</summary>
public static class Pipeline
{
    /// <summary>The rate Sculpt writes out.</summary>
    public const int ExportRate = 48000;

    private static IReadOnlyList<LibraryEntry>? library;

    /// <summary>The longest sound the editor will take; anything past it is cut off.</summary>
    public static double MaxSeconds => Tuning.Sound.MaxSoundSec;

    /// <summary>Loads an audio file — mono, plus its own rate.</summary>
    public static (float[] samples, int rate) ReadWav(string path) => Wav.ReadMono(path);

    /// <summary>The sound Sculpt opens with, bundled so there's always one to try.</summary>
    public static (float[] samples, int rate) ReadBundledSample()
    {
        using Stream stream = typeof(Pipeline).Assembly.GetManifestResourceStream("test.wav")
            ?? throw new FileNotFoundException("The bundled test.wav is missing.");
        return Wav.ReadMono(stream);
    }

    /// <summary>The library sound's playback mode, when its row in <c>library/library.txt</c> pins one — else nothing.</summary>
    public static HoldMode? LibraryHold(string file) =>
        Library().FirstOrDefault(e => e.File.Equals(file, StringComparison.OrdinalIgnoreCase))?.Hold;

    /// <summary>The sounds that ship with Sculpt, grouped — parsed from <c>library/library.txt</c>.</summary>
    public static IReadOnlyList<LibraryEntry> Library()
    {
        // The parsed list is cached for the process lifetime; resources cannot change after load.
        if (library is not null) return library;
        System.Reflection.Assembly asm = typeof(Pipeline).Assembly;
        // A file counts as present if it ships with a .json or a .wav. The key is the name between
        // "library/" and the last dot, matched without regard to case.
        HashSet<string> present = asm.GetManifestResourceNames()
            .Where(n => n.StartsWith("library/") && (n.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                || n.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)))
            .Select(n => n["library/".Length..n.LastIndexOf('.')])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var entries = new List<LibraryEntry>();
        using Stream? index = asm.GetManifestResourceStream("library/library.txt");
        if (index is not null)
        {
            using var r = new StreamReader(index);
            string? line;
            while ((line = r.ReadLine()) is not null)
            {
                if (line.TrimStart().StartsWith('#')) continue;
                string[] cols = line.Split('|', StringSplitOptions.TrimEntries);
                // Rows must have 3 or 4 columns and name a shipped file; anything else is dropped
                // silently.
                if (cols.Length is < 3 or > 4 || !present.Contains(cols[1])) continue; // a mistyped row just doesn't show
                // The optional fourth column is matched to HoldMode case-insensitively; an unknown
                // name leaves Hold null rather than dropping the row.
                HoldMode? hold = cols.Length == 4 && Enum.TryParse(cols[3], true, out HoldMode h) ? h : null;
                entries.Add(new LibraryEntry(cols[0], cols[1], cols[2], hold));       // Group + File + Name
            }
        }
        // A sound that ships but wasn't listed still shows, filed under Other, named by its file.
        foreach (string file in present.Where(w => entries.All(e => !e.File.Equals(w, StringComparison.OrdinalIgnoreCase))).OrderBy(w => w))
            entries.Add(new LibraryEntry("Other", file, file, null));
        return library = entries;
    }

    /// <summary>A library sound's sample, mono, plus its own rate.</summary>
    public static (float[] samples, int rate) ReadLibrarySample(string file) => Wav.ReadMono(new MemoryStream(LibraryWav(file)));

    private static byte[] LibraryWav(string file)
    {
        using Stream stream = typeof(Pipeline).Assembly.GetManifestResourceStream("library/" + file + ".wav")
            ?? throw new FileNotFoundException($"The library sample '{file}' is missing.");
        var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>One sound, with its stored analysis when that matches the sample, so the editor opens it without analysing.</summary>
    public static (float[] samples, int rate, FrameAnalysis analysis, bool ready) LoadLibrary(string file)
    {
        (float[] source, int rate) = Wav.ReadMono(new MemoryStream(LibraryWav(file)));
        float[] prepared = Prepare(source, rate);
        // Captured, if the .ana matches the sample; else re-traced.
        FrameAnalysis? frozen = null;
        using (Stream? ana = typeof(Pipeline).Assembly.GetManifestResourceStream("library/" + file + ".ana"))
            if (ana is not null) frozen = AnalysisFile.TryRead(ana, AnalysisFile.Checksum(source, rate), prepared);
        // ready is true only when a stored analysis was accepted; otherwise the sound is traced
        // here.
        return (source, rate, frozen ?? Analyzer.Analyze(prepared), frozen is not null);
    }

    /// <summary>A library sound made as the library makes it: its analysis sculpted at the default settings.</summary>
    public static Sculpted SculptLibrary(string file) => SculptAuto(LoadLibrary(file).analysis, new SculptSettings()).result;

    /// <summary>The library sounds a song names (<see cref="Music.MidiSong.NeedsSounds"/>), each made as the library makes it; how many.</summary>
    public static int FillLibrarySounds(Music.Song song) =>
        Music.MidiSong.FillSounds(song, SculptLibrary, f => Library().FirstOrDefault(e => e.File == f)?.Name ?? f);

    /// <summary>
    /// <c>--analyse &lt;folder&gt;</c>: for every WAV in the folder, writes its analysis file (<c>.ana</c>),
    /// and — unless it already has an authored one — a sound file (<c>.json</c>) from the same analysis.
    /// </summary>
    public static int AnalyseLibrary(string folder)
    {
        int count = 0;
        foreach (string wav in Directory.GetFiles(folder, "*.wav").OrderBy(f => f))
        {
            (float[] mono, int rate) = Wav.ReadMono(wav);
            FrameAnalysis a = Analyzer.Analyze(Prepare(mono, rate));
            using (FileStream f = File.Create(Path.ChangeExtension(wav, ".ana")))
                AnalysisFile.Write(f, a, AnalysisFile.Checksum(mono, rate));
            // A hand-made .json is never overwritten; only generated ones, which carry an analyzer
            // record, are replaced.
            if (!IsAuthoredLibrarySound(Path.ChangeExtension(wav, ".json"))) WriteLibrarySound(wav, a);
            count++;
        }
        return count;
    }

    /// <summary>The library sound's file, from the analysis of its sample (<c>--analyse</c>): what Sculpt would make by default.</summary>
    public static void WriteLibrarySound(string wav, FrameAnalysis a)
    {
        (Sculpted r, float resolution) = SculptAuto(a, new SculptSettings());
        File.WriteAllText(Path.ChangeExtension(wav, ".json"), UserLibrary.ToJson(LibraryEntryFor(r, resolution)));
    }

    /// <summary>Whether the sound file is an authored one: it holds a sound and no analyzer record.</summary>
    public static bool IsAuthoredLibrarySound(string jsonPath)
    {
        if (!File.Exists(jsonPath)) return false;
        try
        {
            UserLibrary.Entry? e = UserLibrary.FromJson(File.ReadAllText(jsonPath));
            // A file that can't be read or parsed counts as not authored, so it gets regenerated.
            return e?.Sound is not null && e.Analyzer is null;
        }
        catch { return false; }
    }

    /// <summary>A sound as a library sound: what it is, its detected root, and the resolution it was built with.</summary>
    public static UserLibrary.Entry LibraryEntryFor(Sculpted r, float resolution) =>
        new(r.Sound, r.DetectedRootMidi, resolution, "2026-10-15");

    /// <summary>The sound a library file is made of, or <c>null</c> — which sends the robot to the sample.</summary>
    public static UserLibrary.Entry? LibrarySound(string file)
    {
        using Stream? stream = typeof(Pipeline).Assembly.GetManifestResourceStream("library/" + file + ".json");
        if (stream is null) return null;
        try
        {
            using var r = new StreamReader(stream);
            UserLibrary.Entry? e = UserLibrary.FromJson(r.ReadToEnd());
            // A file without a sound gives null, the same as a missing one.
            return e?.Sound is null ? null : e;
        }
        catch (Exception ex) { StereoKit.Log.Warn($"Library: {file}.json couldn't be read ({ex.Message})."); return null; }
    }

    /// <summary>The sound, prepared and traced.</summary>
    public static FrameAnalysis Analyse(float[] mono, int sampleRate) => Analyzer.Analyze(Prepare(mono, sampleRate));

    /// <summary>What the tracer is given: capped at <see cref="MaxSeconds"/>, no quieter than 0.5, resampled to 16 kHz.</summary>
    public static float[] Prepare(float[] mono, int sampleRate)
    {
        // Audio past MaxSeconds is cut off before the length check, so the cap can never make the
        // sound too short.
        int max = (int)(MaxSeconds * sampleRate);
        if (mono.Length > max) mono = mono[..max];
        // Under one twentieth of the rate is under 50 ms; at 48 kHz that is 2400 samples.
        if (mono.Length < sampleRate / 20) throw new InvalidDataException("The sound is too short (under 50 ms).");
        float peak = PeakOf(mono);
        if (peak <= 0f) throw new InvalidDataException("The audio is completely silent (every sample is zero).");
        // Sources that peak below 0.5 are scaled up so their peak is exactly 0.5. Louder sources
        // are left alone and are never turned down.
        if (peak < 0.5f)                          // very quiet sources still need contrast → scale up
        {
            float gain = 0.5f / peak;
            mono = mono.Select(v => v * gain).ToArray();
        }
        // The tracer always gets 16 kHz audio whatever the input rate, which lets stored analyses
        // be reused across sources.
        return Resampler.Resample(mono, sampleRate, 16000, 16);
    }

    public static float PeakOf(IReadOnlyList<float> x)
    {
        float peak = 0f;
        for (int n = 0; n < x.Count; n++) peak = Math.Max(peak, Math.Abs(x[n]));
        return peak;
    }

    public static double ToDb(double linear) => 20.0 * Math.Log10(Math.Max(linear, 1e-9));

    /// <summary>
    /// The smallest resolution (0, 5, …, 100) whose sculpt still matches the copy at 100%: every layer's
    /// pitch, loudness, shape and colour within tolerance. So the copy is the smallest one the robot trusts.
    /// </summary>
    public static float AutoResolution(FrameAnalysis analysis, SculptSettings s)
    {
        // Every candidate is measured against the 100% sculpt, not the recording, so the chosen
        // resolution is the least detail that still matches full detail within AutoTolerance.
        Sound reference = Sculpt(analysis, WithResolution(s, 100f)).Sound;
        // Steps by 10 so at most ten coarse trials run; when a trial passes, the step 5 below it
        // is tried once, so the result is still on a 5% grid. Example: 20 fails at 10 but passes
        // at 20, then 15 is tried and returned if it also passes.
        for (int r = 0; r < 100; r += 10)
            if (Good(r)) return r > 0 && Good(r - 5) ? r - 5 : r;
        // Nothing under 90 passed, so 95 is the last candidate; 100 is the reference itself and is
        // returned without a check.
        return Good(95f) ? 95 : 100;

        bool Good(float r)
        {
            (double loud, double pitch, double light, double colour, double shape) = TraceError(reference, Sculpt(analysis, WithResolution(s, r)).Sound, s.Character);
            (double loudness, double pitchCents, double hueDif, double satDif, double shapeDif) = AutoTolerance;
            // A candidate passes only when all five errors are within their tolerances; the hue
            // error is compared as "light" and the saturation error as "colour".
            return loud <= loudness && pitch <= pitchCents && light <= hueDif && colour <= satDif && shape <= shapeDif;
        }
    }

    /// <summary>With texture <c>auto</c>, picks the sound's textures by ear against the recording.</summary>
    public static Sculpted PickTexturesByEar(Sculpted r, SculptSettings s, float[]? source = null, int sourceRate = 0)
    {
        // EarPick works on r.Sound directly, so the same Sculpted is returned with its textures
        // changed.
        if (s.Texture == "auto") EarPick.Choose(r.Sound, r.Analysis, s.Voice, source, sourceRate);
        return r;
    }

    public static (Sculpted result, float resolution) SculptAuto(FrameAnalysis analysis, SculptSettings s)
    {
        float res = AutoResolution(analysis, s);
        return (Sculpt(analysis, WithResolution(s, res)), res);
    }

    private static SculptSettings WithResolution(SculptSettings s, float r) { SculptSettings x = s.Clone(); x.Resolution = r; return x; }

    /// <summary>(P90 loudness, pitch, hue, saturation, shape) error between the 100%-sculpt and the copy.</summary>
    public static (double loudnessDb, double pitchCents, double hueDif, double satDif, double shapeDif) TraceError(Sound reference, Sound candidate, double character)
    {
        // Layers are compared by index, so a different layer count makes them incomparable; the
        // huge errors fail every tolerance and the candidate is rejected.
        if (reference.Layers.Count != candidate.Layers.Count)
            return (99.0, 9999, 1.0, 1.0, 99.0);
        double top = reference.Layers.SelectMany(l => l.Points).Select(p => p.LoudnessDb).DefaultIfEmpty(0).Max();
        // Takes the value at the 90th percentile by index rank, so the worst tenth of the samples
        // is ignored. With 11 values it returns the 10th smallest; an empty list counts as no
        // error. The list is sorted in place.
        static double P90(List<double> w) { if (w.Count == 0) return 0; w.Sort(); return w[(int)Math.Floor(0.9 * (w.Count - 1))]; }
        var loud = new List<double>(); var pitch = new List<double>(); var hue = new List<double>(); var sat = new List<double>(); var shp = new List<double>();
        for (int i = 0; i < reference.Layers.Count; i++)
        {
            var a = reference.Layers[i].Points.OrderBy(p => p.Time).ToList();
            var b = candidate.Layers[i].Points.OrderBy(p => p.Time).ToList();
            // A layer with fewer than two points has no curve to sample and is skipped, so it adds
            // no error.
            if (a.Count < 2 || b.Count < 2) continue;
            bool voiced = reference.Layers[i].Type == Articulation.Voiced;
            int ia = 0, ib = 0;
            // Both curves are sampled every 10 ms across the reference layer's own time span; ia
            // and ib carry each search position forward, so the points must stay sorted by time.
            for (double t = a[0].Time; t <= a[^1].Time; t += 0.01)
            {
                var p = Sculptor.Interpolate(a, t, ref ia); var q = Sculptor.Interpolate(b, t, ref ib);
                // The weight rises linearly from 0 at 40 dB below the loudest reference point to 1
                // at 20 dB below it. Example: with top = -6, a point at -46 dB counts 0, one at
                // -36 counts 0.5, one at -26 or louder counts 1.
                double w = Math.Clamp((p.LoudnessDb - (top - 40.0)) / 20.0, 0, 1);   // the loud parts count most
                loud.Add(Math.Abs(p.LoudnessDb - q.LoudnessDb) * w * (voiced ? 1.0 : 0.6));   // a whisper's loudness is noise
                // Pitch counts only on voiced layers, and only where the reference point's
                // saturation is at least 0.5.
                if (voiced && p.Saturation >= 0.5) pitch.Add(Math.Abs(p.PitchCents - q.PitchCents) * w);   // a grey point's pitch is no pitch
                hue.Add(Math.Abs(p.Hue - q.Hue) * w);
                sat.Add(Math.Abs(p.Saturation - q.Saturation) * w);
                if (p.Shape is { } ps && q.Shape is { } qs && ps.Length == qs.Length)
                {
                    double m = 0; for (int k = 0; k < ps.Length; k++) m += (ps[k] - qs[k]) * (ps[k] - qs[k]);
                    // The shape error is the RMS difference of the two shape vectors, scaled by
                    // Character clamped to 0..2, so at Character 0 shape never counts. Points
                    // whose shapes are missing or differ in length add nothing.
                    shp.Add(Math.Sqrt(m / ps.Length) * w * Math.Clamp(character, 0, 2.0));   // nothing left to copy once the Character is gone
                }
            }
        }
        return (P90(loud), P90(pitch), P90(hue), P90(sat), P90(shp));
    }

    public static Sculpted Sculpt(FrameAnalysis analysis, SculptSettings s)
    {
        Sound sound = Tracer.Trace(analysis, new TraceOptions { Resolution = s.Resolution, RootMidi = null, Texture = s.Texture, Space = s.Space, Character = s.Character, Voice = s.Voice });
        if (sound.Layers.Count == 0 && sound.Hits.Count == 0)
            throw new InvalidDataException("No sound found in the recording (it is silent or too quiet).");
        // A loop is set only when it is enabled and its end is after its start; otherwise the
        // traced sound keeps whatever loop the tracer gave it.
        if (s.Loop && s.LoopEnd > s.LoopStart) sound.Loop = new LoopRegion { StartSec = s.LoopStart, EndSec = s.LoopEnd };
        sound.Vocal = s.Vocal;
        sound.AutoTune = s.AutoTune;
        // The detected root is kept before any user root replaces it, so the caller can still show
        // what was found.
        int detected = sound.RootMidi;
        if (s.RootMidi is { } root) sound.RootMidi = root;
        return new Sculpted(analysis, sound, detected);
    }

    /// <summary>Re-synthesize at the export rate.</summary>
    public static RenderResult Render(Sound sound) => SynthEngine.Render(sound, ExportRate);

    public static List<string> Export(string path, Sculpted current, SculptSettings settings, bool batch, bool mp3 = false)
    {
        string baseNoExt = Path.ChangeExtension(path, null);
        var written = new List<string>();
        string ext = mp3 ? ".mp3" : ".wav";
        string main = baseNoExt + ext;
        RenderResult r0 = Render(current.Sound);
        (int root0, double offset0) = SoundingRoot(current.Sound);
        if (mp3) Mp3.WriteMono(main, r0.Samples, ExportRate, Path.GetFileName(baseNoExt));
        else Wav.WriteSampler24(main, r0.Samples, ExportRate, root0, r0.LoopSamples, offset0);
        written.Add(main);
        string json = baseNoExt + ".json";
        File.WriteAllText(json, SoundJson(current.Sound));
        written.Add(json);
        if (batch)
        {
            var textures = Textures.All.Keys.ToList();    // built-in textures
            // "captured" is only exported when the sound has resonances to build it from.
            if (current.Sound.Resonances.Count > 0) textures.Add("captured");   // captured when there is one
            foreach (string tex in textures)
            {
                Sound v = WithTexture(current.Sound, tex);
                RenderResult r = Render(v);
                string alt = baseNoExt + "_" + tex + ext;
                (int root, double offset) = SoundingRoot(v);
                if (mp3) Mp3.WriteMono(alt, r.Samples, ExportRate, Path.GetFileName(baseNoExt) + " " + tex);
                else Wav.WriteSampler24(alt, r.Samples, ExportRate, root, r.LoopSamples, offset);
                written.Add(alt);
            }
        }
        return written;
    }

    public static Sound WithTexture(Sound s, string texture)
    {
        Sound c = s.Clone();
        foreach (Layer l in c.Layers)
            foreach (Point p in l.Points) p.Texture = texture == "auto" ? p.AutoTexture ?? l.AutoTexture : texture;
        foreach (HitPoint h in c.Hits)
        {
            h.Texture = texture == "auto" ? h.AutoTexture : texture;
            // A hit's ribbon points always follow the hit's own texture.
            if (h.Ribbon != null) foreach (Point p in h.Ribbon.Points) p.Texture = h.Texture;
        }
        return c;
    }

    /// <summary>Switch the sound between an articulated <c>0</c> and a <i>sung</i> <c>1</c> voice, and keep it.</summary>
    public static Sound WithVocal(Sound s, double vocal) { Sound c = s.Clone(); c.Vocal = Math.Clamp(vocal, 0, 1); return c; }

    /// <summary>Whether any voiced layer has a mouth shape (formants) to shape a vowel with.</summary>
    public static bool HasMouthShapes(Sound s) => s.Layers.Any(l => l.Type == Articulation.Voiced
        && l.Points.Any(p => p.Formants is not null));

    /// <summary>The sound with its <i>Character</i> set, and kept.</summary>
    public static Sound WithCharacter(Sound s, double character) { Sound c = s.Clone(); c.Character = character; return c; }

    public static Sound WithSpace(Sound s, double space)
    {
        Sound c = s.Clone();
        // Space is applied as the difference from the sound's current Space, so repeated calls do
        // not stack. Each value is clamped to 0..1, so a value pushed to an edge does not come
        // back on reversal.
        double delta = space - c.Space;
        c.Space = space;
        if (Math.Abs(delta) < 1e-9) return c;
        foreach (Layer l in c.Layers) foreach (Point p in l.Points) p.Value = Math.Clamp(p.Value + delta, 0, 1);
        foreach (HitPoint h in c.Hits)
        {
            h.Value = Math.Clamp(h.Value + delta, 0, 1);
            if (h.Ribbon != null) foreach (Point p in h.Ribbon.Points) p.Value = Math.Clamp(p.Value + delta, 0, 1);
        }
        return c;
    }

    /// <summary>Where the voiced mass of the contour sits (cents).</summary>
    public static double PitchCentreCents(Sound s) => PitchTuning.PitchCentreCents(s);

    /// <summary>
    /// Which note the file opens on — and the offset, in semitones, above it. Midi is an integer, so a
    /// sound whose contour sits between two semitones carries the rest as an offset. Under half a cent
    /// isn't worth writing.
    /// </summary>
    public static (int root, double offset) SoundingRoot(Sound s)
    {
        // Example: with RootMidi 60 and a centre of +30 cents, exact is 60.3, giving root 60 and
        // offset 0.3. With a centre of +70, exact is 60.7, giving root 60 and offset 0.7; the root
        // is always the note at or below, so only remainders above half a cent are written.
        double exact = s.RootMidi + PitchCentreCents(s) / 100.0;
        int root = (int)Math.Floor(exact);
        double leftover = exact - root;
        // The root is clamped into the MIDI range 0..127; the offset is computed before clamping.
        return (Math.Clamp(root, 0, 127), leftover > 0.005 ? leftover : 0.0);
    }

    /// <summary>Shift only the voiced layers so their held pitch lands on the root. A sound that's already centred is left untouched, and a curve that <i>moves</i> — a vibrato's sweep — is kept, because one shift moves the whole curve rigidly.</summary>
    public static Sound CentredOnRoot(Sound s, double toleranceCents = 10.0)
    {
        double centre = PitchCentreCents(s);
        // The check is on the absolute centre, so a centre within the tolerance in either
        // direction returns the same instance, not a copy.
        if (Math.Abs(centre) < toleranceCents) return s;
        Sound c = s.Clone();
        foreach (Layer l in c.Layers)
        {
            // Hit layers and unvoiced layers keep their pitch; only the held voiced line is
            // shifted.
            if (l.Type != Articulation.Voiced || l.IsHit) continue;
            foreach (Point p in l.Points) p.PitchCents -= centre;
        }
        return c;
    }

    /// <summary>The sound in tune: each voiced note's pitch pulled towards the note it's meant to be, by <paramref name="amount"/> (<c>0</c> = untouched, <c>1</c> = exact).
    /// <paramref name="maxDriftCents"/>: drift that tuning doesn't go past for a note that never settles. <paramref name="steady"/> (<c>0</c>..<c>1</c>): spread
    /// the centring across the whole voiced line.</summary>
    public static Sound Tuned(Sound s, double amount, double maxDriftCents = 150.0, double steady = 0.0) =>
        PitchTuning.Tuned(s, amount, maxDriftCents, steady);

    /// <summary>Every note and the semitone it's sung at, as <c>(root, centre, from, to)</c> in seconds — the notes <see cref="Tuned"/> tunes to.</summary>
    public static List<(int root, double centre, double from, double to)> TuneNotes(Sound s) => PitchTuning.TuneNotes(s);

    /// <summary>Where the pitched part begins.</summary>
    public static double? PitchedStartSec(Sound s) => PitchTuning.PitchedStartSec(s);

    /// <summary>The start of a short note's pitch span.</summary>
    public static double ShortNoteStart(double pitchedStart, double noteLength, double end) =>
        PitchTuning.ShortNoteStart(pitchedStart, noteLength, end);

    /// <summary>Every note's pitch, fixed to the nearest semitone right now.</summary>
    public static Sound AutoTuned(Sound s) => PitchTuning.AutoTuned(s);

    /// <summary>The auto-tune amount, clamped to <c>0</c>..<c>1</c> and kept on the sound.
    /// The curve itself isn't changed (that's <see cref="AutoTuned"/>'s job).</summary>
    public static Sound WithAutoTune(Sound s, double amount)
    {
        Sound c = s.Clone();
        c.AutoTune = Math.Clamp(amount, 0, 1);
        return c;
    }

    /// <summary>The midi note the voiced contour is sung at (the synth transposes relative to it).</summary>
    public static Sound WithRoot(Sound s, int rootMidi) { Sound c = s.Clone(); c.RootMidi = rootMidi; return c; }

    /// <summary>Set (or clear, <paramref name="loop"/> false / degenerate range) a seamless-loop region.</summary>
    public static Sound WithLoop(Sound s, bool loop, double start, double end)
    {
        Sound c = s.Clone();
        c.Loop = loop && end > start ? new LoopRegion { StartSec = start, EndSec = end } : null;
        return c;
    }

    /// <summary>The sound as indented JSON, enums written by name.</summary>
    public static string SoundJson(Sound sound) => JsonSerializer.Serialize(sound, JsonOptions);

    /// <summary>
    /// The order is loudness dB, pitch cents, hue, saturation, shape, matching TraceError's tuple.
    /// The field is public and mutable, so changing it moves every later auto resolution.
    /// </summary>
    public static (double loudnessDb, double pitchCents, double hueDif, double satDif, double shapeDif) AutoTolerance = (1.5, 20.0, 0.04, 0.1, 1.5);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>One library sound: its group, its file (in <c>library/</c>, minus the extension), its name in the list, and its playback mode if it pins one.</summary>
    /// <param name="Group">Which card in the picker it shows on.</param>
    /// <param name="File">The sound's own file in <c>library/</c>, with no extension.</param>
    /// <param name="Name">The name in the picker.</param>
    /// <param name="Hold">The playback mode it's tuned for — <c>null</c> for one that doesn't pin one.</param>
    public sealed record LibraryEntry(string Group, string File, string Name, HoldMode? Hold = null);
}
