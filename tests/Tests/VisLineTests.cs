/*
 * Tests the song visuals. LineVis fires a track's effect when a note starts, and the GpuLines pool
 * governs line lifetime, release and slot stealing. Enhance fires notes, builds marks and chooses
 * styles, while NoteMotes throws motes, limits them and fades them on a hand's touch. Mist draws
 * its veils and arcs, and VisTraits sorts sounds into families. The Vis helpers build a one-note
 * song, share it lazily as Lead, and collect traced segments to measure how far they reach from
 * the source. Tests that need motes run inside Certain.
 */
using ObtaRen.Model;
using Sculpt;
using Sculpt.Music;
using StereoKit;
using Xunit;

namespace Tests;

/// <summary>The song visuals change Tuning and Enhance.Mode for a moment, so they run alone.</summary>
[CollectionDefinition("Visuals", DisableParallelization = true)]
public sealed class VisualsCollection;

/// <summary>Sounds and a song for the visuals: a held lead tone and one note on it at beat 0.5 (120 BPM, 0.25 s in).</summary>
static class Vis
{
    /// <summary>
    /// The position every emitter lookup returns in these tests.
    /// </summary>
    public static readonly Vec3 Source = new(0, 0, -2);

    /// <summary>
    /// A layer point at time t and loudness db; cents and saturation vary by test while hue, value
    /// and texture stay fixed.
    /// </summary>
    public static Point P(double t, double db, double cents = 0, double saturation = 0.8) =>
        new() { Time = t, LoudnessDb = db, PitchCents = cents, Saturation = saturation, Hue = 0.5, Value = 1, Texture = "none" };

    /// <summary>
    /// The sound lasts until its last point's time, so points must be given in time order.
    /// </summary>
    public static Sound Tone(int root, params Point[] points) =>
        new() { RootMidi = root, DurationSec = points[^1].Time, Layers = [new Layer { Points = [.. points] }] };

    /// <summary>The lead's lane is track 1 (track 0 is the click).</summary>
    public static MusicSession Session(Action<Track>? edit = null)
    {
        // A root-60 tone held at -6 dB for half a second.
        var song = Song.Default(Tone(60, P(0, -6), P(0.5, -6)), "Lead");
        song.Bpm = 120;
        song.Tracks[1].Notes.Add(new Note { Beat = 0.5, Midi = 60 });
        // Edits run on the lead lane before the session loads the song, so the session sees the
        // muted or quiet note.
        edit?.Invoke(song.Tracks[1]);
        var session = new MusicSession(new MusicMixer());
        session.LoadSong(song);
        return session;
    }

    /// <summary>With every note passing the motes' chance roll (a silent note's odds are 0.35 × Chance).</summary>
    public static void Certain(Action test)
    {
        // With a silent note's odds at 0.35 × Chance, a Chance of 3 gives 1.05, above 1.
        Tuning.Motes.Chance = 3;
        // The finally resets Chance even when an assert inside throws, so later tests keep the
        // default.
        try { test(); }
        finally { Tuning.Motes.Reset(); }
    }

    /// <summary>
    /// Built on first use and then shared by every test that reads Lead, so a change made through
    /// it would carry into the others.
    /// </summary>
    public static readonly Lazy<MusicSession> Lead = new(() => Session());

    /// <summary>The segments <paramref name="trace"/> hands out.</summary>
    public static List<(Vec3 A, Vec3 B)> Segments(Action<GpuLineCpu.SegmentSink> trace)
    {
        var got = new List<(Vec3, Vec3)>();
        // The sink's first two arguments are each segment's ends; the rest are ignored.
        trace((a, b, _, _, _, _, _) => got.Add((a, b)));
        return got;
    }

    /// <summary>
    /// The largest distance of any segment end from the point; LINQ's Max throws on an empty list.
    /// </summary>
    public static float Far(List<(Vec3 A, Vec3 B)> segs, Vec3 from) => segs.Max(s => MathF.Max((s.A - from).Length, (s.B - from).Length));
}

[Collection("Visuals")]
public sealed class VisLineTests
{
    /// <summary>
    /// A comet from the source rising at 1 unit a second, with Life 4 and Hold 0.9; the pool test
    /// expects a release at 3.8 to find it already past its hold.
    /// </summary>
    static readonly GpuLine Held = new() { Kind = GpuLine.Shape.Comet, Origin = Vis.Source, Velocity = new Vec3(0, 1, 0), Life = 4, Hold = 0.9f, FadeIn = 0.01f,
        Head = new Color32(255, 255, 255, 255), Tail = new Color32(255, 255, 255, 255), WidthHead = 0.01f, WidthTail = 0.01f, Trail = 0.2f, Track = -1 };

    [Fact]
    public void ANoteThatStartsFiresItsTracksEffectAtItsEmitterAndItsLinesAreGoneAfterTheirLife()
    {
        Vis.Certain(() =>
        {
            var session = Vis.Lead.Value;
            double now = 0;
            // A virtual emitter at the source, bounded one unit out in each of the box's six
            // directions.
            var emitter = EmitterSurface.Virtual(Vis.Source, Vec3.Zero, -1.5f) with
                { Bounded = true, BoxAP = 1, BoxAM = 1, BoxBP = 1, BoxBM = 1, BoxNP = 1, BoxNM = 1 };
            // A pool of 64 lines; the clock reads the local now, and every track's surface is the
            // emitter above.
            var lines = new LineVis(64) { Now = () => now, Motes = new NoteMotes(), SurfaceOf = _ => emitter };
            var enhance = new Enhance { Now = () => now };
            // At 120 BPM a beat is half a second, so the clock is set to beat / 2 before each
            // update.
            void Update(double beat) { now = beat / 2; lines.Update(session, beat, true, _ => Vis.Source, enhance); }

            // Updates up to beat 0.4 stop short of the note at 0.5.
            Update(0); Update(0.4);
            Assert.Empty(Vis.Segments(lines.Trace));   // the note is not reached yet
            // Crossing beat 0.5 fires the note.
            Update(1);
            // 0.1 s later the fired lines have grown but not died.
            now += 0.1;
            var segs = Vis.Segments(lines.Trace);

            Assert.NotEmpty(segs);
            Assert.InRange(Vis.Far(segs, Vis.Source), 0.01f, 1f);
            Assert.True(lines.Lines.Levels[1].r > 0.5f, "the track breathes with its note");
            Assert.Equal((Vis.Source.z, 1f), (lines.Lines.Boxes[4].b, lines.Lines.Boxes[4].a));   // track 1's box is its emitter's
            Assert.True(lines.Motes!.Alive > 0, "a mote is thrown");
            // At 20 s every line is past its life, so nothing traces and none is alive.
            now = 20;
            Assert.Empty(Vis.Segments(lines.Trace));
            Assert.Equal(0, lines.Lines.Alive);
        });
    }

    [Theory]
    [InlineData("paused")]
    [InlineData("skipped a second")]
    [InlineData("muted")]
    [InlineData("too quiet")]
    public void NothingFiresOnAPauseOrASkipNorForAMutedOrInaudibleNote(string why)
    {
        // The muted and too-quiet cases each get a session of their own; the others use the shared
        // Lead.
        var session = why switch
        {
            "muted" => Vis.Session(t => t.Mute = true),
            "too quiet" => Vis.Session(t => t.Notes[0].Velocity = 0.02f),
            _ => Vis.Lead.Value,
        };
        double now = 0;
        var lines = new LineVis(64) { Now = () => now };
        var enhance = new Enhance { Now = () => now };

        // The update at beat 0 sets the point the next update starts from.
        lines.Update(session, 0, true, _ => Vis.Source, enhance);
        now = 1;
        // The second update crosses the note at 0.5: to beat 1 normally, to 2.5 for the skip, and
        // with playing false for the pause.
        lines.Update(session, why == "skipped a second" ? 2.5 : 1, why != "paused", _ => Vis.Source, enhance);

        // In all four cases no line is spawned.
        Assert.Equal(0, lines.Lines.Spawned);
    }

    [Fact]
    public void ALineLivesItsLifeAtItsOriginAndAReleaseEndsItsHoldEarly()
    {
        // A pool of 16 lines (the 17th spawn in the next test steals); a line traces as 7
        // segments.
        var pool = new GpuLines(16, 8);
        var id = pool.Spawn(Held, 0);
        var other = pool.Spawn(Held, 0);

        var segs = Vis.Segments(s => pool.Trace(0.1, s));
        // Two live lines of 7 segments each.
        Assert.Equal(2 * 7, segs.Count);
        // At 0.1 s and 1 unit a second, the head is about 0.1 from the origin.
        Assert.InRange(Vis.Far(segs, Vis.Source), 0.05f, 0.2f);
        // A release at 1 s, inside the hold, returns true and starts the fade.
        Assert.True(pool.Release(id, 1));
        Assert.False(pool.Release(id, 1.1), "released once");
        // 0.2 s after its release the line is still fading; 0.4 s after, it is gone.
        Assert.True(pool.StateOf(id, 1.2, out _), "fading");
        Assert.False(pool.StateOf(id, 1.4, out _), "gone after the fade");
        Assert.Equal(7, Vis.Segments(s => pool.Trace(1.4, s)).Count);   // the other's
        // Past its hold a release has nothing to end and returns false.
        Assert.False(pool.Release(other, 3.8), "past its hold it fades by itself");
        // At 4.1 s both lines are past their life of 4.
        Assert.Empty(Vis.Segments(s => pool.Trace(4.1, s)));
        Assert.Equal(0, pool.Alive);
    }

    [Fact]
    public void SpawningPastAFullPoolStealsTheOldestLine()
    {
        var pool = new GpuLines(16, 8);
        // 17 spawns, 0.01 s apart, into 16 slots.
        var ids = Enumerable.Range(0, 17).Select(i => pool.Spawn(Held, i * 0.01)).ToList();

        Assert.Equal(1, pool.Stolen);
        // The 17th takes the first line's slot.
        Assert.Equal(ids[0].Slot, ids[16].Slot);
        // The old handle still names the slot but no longer its line, so both state and release
        // fail.
        Assert.False(pool.StateOf(ids[0], 0.2, out _), "the oldest handle is stale");
        Assert.False(pool.Release(ids[0], 0.2));
        Assert.All(ids.Skip(1), id => Assert.True(pool.StateOf(id, 0.2, out _)));
    }
}

[Collection("Visuals")]
public sealed class VisMarkTests
{
    static readonly Color32 White = new(255, 255, 255, 255);

    /// <summary>
    /// A Sparks strike on the given track at the source, facing up and toward the viewer, at full
    /// strength.
    /// </summary>
    static NoteMotes.Source Struck(int track, float loud = 0.5f) => new()
    {
        Effect = VisEffect.Sparks, Track = track, At = Vis.Source, Out = Vec3.Up, ToYou = new Vec3(0, 0, 1),
        Main = White, Hot = White, Loud = loud, Strength = 1,
    };

    [Fact]
    public void EnhanceFiresTheNotesThatStartAndBuildsTheirMarksAroundTheSource()
    {
        // Mode is static, so it is set here rather than assumed.
        Enhance.Mode = Enhance.Level.Lively;
        var session = Vis.Lead.Value;
        double now = 0;
        // Step fixes the time step Enhance uses at 0.05.
        var enhance = new Enhance { Now = () => now, Step = () => 0.05 };

        // Nothing starts at beat 0.
        Assert.Empty(enhance.Update(session, 0, true, _ => Vis.Source));
        enhance.Build();
        // No marks before any note fires.
        Assert.Equal(0, enhance.Soft.Points);
        now = 0.45;
        // The update to beat 0.9 crosses the note at 0.5 and fires it once: track 1, pitch 60.
        Assert.Equal([new Enhance.Fired(1, 60, 0.8f)], enhance.Update(session, 0.9, true, _ => Vis.Source));
        now = 0.6;
        // Building 0.15 s later draws the marks.
        enhance.Build();

        Assert.True(enhance.Soft.Points > 0, "marks are drawn");
        enhance.Soft.GetPoint(0, out var at, out _, out _, out _);
        // The first mark sits within 1.5 of the source.
        Assert.InRange((at - Vis.Source).Length, 0, 1.5f);
    }

    [Fact]
    public void EnhanceOffFiresNothing()
    {
        Enhance.Mode = Enhance.Level.Off;
        // The finally restores Lively, so the Off mode does not reach other tests in the
        // collection.
        try
        {
            var enhance = new Enhance { Now = () => 0 };
            enhance.Update(Vis.Lead.Value, 0, true, _ => Vis.Source);
            Assert.Empty(enhance.Update(Vis.Lead.Value, 0.9, true, _ => Vis.Source));
        }
        finally { Enhance.Mode = Enhance.Level.Lively; }
    }

    [Theory]
    [InlineData(0.5, new[] { 60, 60, 60, 60 }, 1, Enhance.Style.Orbit)]    // quick repeats of one pitch
    [InlineData(0.5, new[] { 60, 62, 64, 65 }, 1, Enhance.Style.Trail)]    // a quick run
    [InlineData(2.0, new[] { 60, 64, 67, 72 }, 4, Enhance.Style.Bloom)]    // a long sound, far apart
    [InlineData(0.5, new[] { 60, 60 }, 1, Enhance.Style.Burst)]            // too few to circle or trail
    public void AnalyseChoosesATracksStyleFromItsRhythmAndSound(double soundSec, int[] midis, double every, Enhance.Style style)
    {
        // One note per given pitch, every "every" beats from beat 0.
        var notes = midis.Select((m, i) => new Note { Beat = i * every, Midi = m }).ToList();

        // The span passed is the notes' count times their spacing, at 120 BPM.
        var got = Enhance.Analyse(notes, midis.Length * every, new Enhance.Profile { DurationSec = soundSec }, 120);

        Assert.Equal(style, got.Style);
    }

    [Fact]
    public void ANoteThrowsAMoteThatDriftsAwayFromWhereItWasStruck()
    {
        Vis.Certain(() =>
        {
            var motes = new NoteMotes { Head = Vec3.Zero };
            // Track 0 is struck at time 0.
            motes.Note(Struck(0), 0);
            Assert.True(motes.Advance(0.1));

            Assert.Equal(1, motes.Spawned);
            float early = Vis.Far(Vis.Segments(s => motes.Lines.Trace(0.5, s)), Vis.Source);
            float later = Vis.Far(Vis.Segments(s => motes.Lines.Trace(2, s)), Vis.Source);
            // The farthest reach at 2 s must exceed the reach at 0.5 s by at least 0.05.
            Assert.InRange(early, 0.02f, later - 0.05f);
        });
    }

    [Fact]
    public void AQuietNoteOrOneTooSoonOnItsTrackThrowsNoMote()
    {
        Vis.Certain(() =>
        {
            var motes = new NoteMotes { Head = Vec3.Zero };
            // Loudness 0.03 is too quiet to throw a mote.
            motes.Note(Struck(2, loud: 0.03f), 0);
            // Track 0's first note at 0.05 throws one.
            motes.Note(Struck(0), 0.05);
            motes.Note(Struck(0), 0.1);    // within the track's 1/PerTrackPerSec
            // A different track at the same time is not held back by track 0's limit.
            motes.Note(Struck(1), 0.1);
            motes.Advance(0.2);

            // Two motes: track 0's at 0.05 and track 1's at 0.1.
            Assert.Equal(2, motes.Spawned);
        });
    }

    [Fact]
    public void AHandThatTouchesAMoteFadesIt()
    {
        Vis.Certain(() =>
        {
            var motes = new NoteMotes { Head = Vec3.Zero };
            motes.Note(Struck(0), 0);
            motes.Advance(0.1);
            var at = Vis.Segments(s => motes.Lines.Trace(1, s))[4].A;   // partway along it

            // A small triangle of hand placed on that segment's start.
            motes.HandL = new NoteMotes.HandShape(at, at + new Vec3(0.05f, 0, 0), at + new Vec3(0, 0.05f, 0));
            // Advancing with the hand there counts one touch.
            motes.Advance(1);

            Assert.Equal(1, motes.Touched);
            // 0.4 s later the touched mote has faded out.
            Assert.Empty(Vis.Segments(s => motes.Lines.Trace(1.4, s)));
        });
    }

    [Fact]
    public void MistDrawsSevenFarVeilsAndFourGroundArcsAndNothingFadedOut()
    {
        var mist = new Mist();

        // With its second argument at 0 the mist draws no lines; at 1 it draws all eleven.
        mist.Draw(3, 0, submit: false);
        Assert.Equal(0, mist.Soft.LineCount);
        mist.Draw(3, 1, submit: false);

        Assert.Equal(7 + 4, mist.Soft.LineCount);
        // Every point lies between 2 and 18 units from the vertical axis through the origin,
        // measured in x and z.
        for (int i = 0; i < mist.Points; i++)
        {
            mist.Soft.GetPoint(i, out var p, out _, out _, out _);
            Assert.InRange(MathF.Sqrt(p.x * p.x + p.z * p.z), 2f, 18f);
        }
    }

    /// <summary>
    /// A 0.6 s tone at -6 dB whose pitch moves from 0 to the given cents, at the given saturation.
    /// </summary>
    static Sound Shaped(int root, double cents, double saturation) =>
        Vis.Tone(root, Vis.P(0, -6, 0, saturation), Vis.P(0.6, -6, cents, saturation));

    static VisTraits Traits(Sound s)
    {
        // The traits come from the profile, its envelope and the sound together.
        var p = Enhance.BuildProfile(s);
        return VisTraits.Of(p, Enhance.Envelope(p), s);
    }

    [Fact]
    public void APercussiveSoundIsAnImpactAndASwellingOneAPad()
    {
        // Falls 24 dB in 0.15 s.
        var hit = Vis.Tone(60, Vis.P(0, -6), Vis.P(0.15, -30));
        // Rises 34 dB over 0.4 s, then holds until 1.5 s.
        var swell = Vis.Tone(60, Vis.P(0, -40), Vis.P(0.4, -6), Vis.P(1.5, -6));

        // The hit reads as Impact, with an Attack of 1.
        Assert.Equal((VisFamily.Impact, 1f), (Traits(hit).Family, Traits(hit).Attack));
        Assert.Equal(VisFamily.Swell, Traits(swell).Family);
    }

    [Theory]
    [InlineData(60, 600, 0.8, VisFamily.Riser)]
    [InlineData(60, -600, 0.8, VisFamily.Fall)]
    [InlineData(60, 0, 0.2, VisFamily.Texture)]    // mostly noise
    [InlineData(40, 0, 0.8, VisFamily.Bass)]
    [InlineData(60, 0, 0.8, VisFamily.Lead)]
    public void AHeldSoundsPitchMoveNoiseAndRegisterChooseItsFamily(int root, double cents, double saturation, VisFamily family)
    {
        // ±600 cents gives a riser or a fall, saturation 0.2 a texture, root 40 a bass, and
        // otherwise a lead.
        Assert.Equal(family, Traits(Shaped(root, cents, saturation)).Family);
    }
}
