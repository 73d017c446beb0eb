using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObtaRen.Model;

namespace Sculpt.Music;

/// <summary>
/// The open song and the mixer that plays it. The song is the one being edited; the mixer only
/// ever sees a <see cref="SongState"/> snapshot of it, made afresh each time it is played, so an
/// edit never reaches the audio thread half made. Each channel's sound is played through one
/// <see cref="SoundBank"/>, kept for as long as the channel keeps that sound, so whatever a bank
/// has rendered is heard again on every play.
///
/// There are three ways of playing, which the visuals read: the whole chain once from the top
/// (<see cref="SongMode"/>), the chain looping from an entry (<see cref="Flow"/>), and otherwise
/// the section being edited looping on itself.
/// </summary>
public sealed class MusicSession
{
    private readonly MusicMixer mixer;

    /// <summary>Each channel's bank, with the sound it was made from.</summary>
    private readonly Dictionary<Channel, (Sound Sound, SoundBank Bank)> banks = new();
    private SoundBank? clickBank;

    private readonly List<(double, double)> spans = new();
    private readonly List<double> ats = new();

    /// <param name="mixer">What the song is played through.</param>
    /// <param name="unusedA">Not used: the callers pass null, and do not say what for.</param>
    /// <param name="unusedB">Not used: the callers pass "", and do not say what for.</param>
    /// <param name="unusedC">Not used: the callers pass null or nothing, and do not say what for.</param>
    public MusicSession(MusicMixer mixer, object? unusedA = null, string unusedB = "", object? unusedC = null)
    {
        this.mixer = mixer;
    }

    public Song Song { get; private set; } = new();

    /// <summary>Moves on every time the session takes the song in: a new song, or the song
    /// played as it is now. What is worked out from the song is kept until it moves.</summary>
    public long Revision { get; private set; }

    /// <summary>The whole chain, once, from the top: what <see cref="PlaySong"/> plays.</summary>
    public bool SongMode { get; private set; }

    /// <summary>The chain looping, from entry <see cref="FlowFrom"/>. Nothing plays it yet.</summary>
    public bool Flow { get; private set; }
    public int FlowFrom { get; private set; }

    /// <summary>Opens a song: the mixer stops, and the banks of the last song are let go.</summary>
    public void LoadSong(Song song)
    {
        mixer.Stop();
        banks.Clear();
        Song = song;
        SongMode = Flow = false;
        Revision++;
    }

    /// <summary>Plays the whole chain once, from the start of entry <paramref name="from"/>, as
    /// the song is now: its notes, levels, places, mutes and solos. The notes of its first beat
    /// are rendered first; the rest are prepared while it plays.</summary>
    public void PlaySong(int from)
    {
        SongMode = true;
        Flow = false;
        Revision++;
        var state = State();
        // The opening beat's notes are made before the mixer starts, so its live cap skips none of them.
        double start = Song.ChainStart(from);
        var opening = new List<Note>();
        foreach (var t in Song.AllTracks)
        {
            NotesStarting(t, start, start + 1, opening);
            if (BankOf(t) is { } bank) foreach (var n in opening) Render(bank, n.Midi);
        }
        mixer.Publish(state);
        mixer.JumpAndPlay(start);
        Prepare(state);
    }

    /// <summary>Opens entry <paramref name="chainIndex"/> of the chain for editing: the section the
    /// section loop is of.</summary>
    public void SelectSection(int chainIndex) => Song.EditIndex = chainIndex;

    /// <summary>The bank a lane plays through: the click's ticks for the click, none for a lane
    /// without a sound. A channel keeps its bank until its sound changes; the new bank then
    /// starts from the old one's renderings.</summary>
    public SoundBank? BankOf(Track t)
    {
        if (t.IsClick) return clickBank ??= ClickBank();
        if (t.Sound is not { } sound) return null;
        if (banks.TryGetValue(t.Channel, out var had) && ReferenceEquals(had.Sound, sound)) return had.Bank;
        var bank = new SoundBank(sound, had.Bank);
        banks[t.Channel] = (sound, bank);
        return bank;
    }

    /// <summary>Whether the lane is not heard: muted, or left out by another channel's solo. The
    /// click is never left out by a solo.</summary>
    public bool IsSilent(Track t) =>
        t.Mute || (!t.IsClick && !t.Solo && Song.Channels.Any(c => c.Solo && !c.IsClick));

    /// <summary>The lane's notes that start in [<paramref name="from"/>, <paramref name="to"/>)
    /// as the song plays now, one entry for each time one starts there.</summary>
    public void NotesStarting(Track t, double from, double to, List<Note> into)
    {
        into.Clear();
        SpansOf(t, from, to, spans);
        double length = t.LengthBeats(Song.BeatsPerBar);
        foreach (var n in t.Notes)
        {
            AtsIn(spans, n.Beat, length, from, to, ats);
            for (int i = 0; i < ats.Count; i++) into.Add(n);
        }
    }

    /// <summary>Where the lane plays, as the song plays now: the start and end of every stretch
    /// of its section that reaches into [<paramref name="lo"/>, <paramref name="hi"/>), whole,
    /// since the lane starts over at the start of each.</summary>
    public void SpansOf(Track t, double lo, double hi, List<(double, double)> spans)
    {
        spans.Clear();
        var (parts, repeat) = Layout();
        foreach (var (start, section) in parts)
        {
            if (!section.Tracks.Contains(t)) continue;
            double end = start + Song.LengthOf(section);
            // Looping, every copy that can reach the window; else the one.
            double k0 = repeat > 0 ? Math.Floor((lo - end) / repeat) : 0;
            double k1 = repeat > 0 ? Math.Floor((hi - start) / repeat) : 0;
            for (double k = k0; k <= k1; k++)
                if (start + k * repeat < hi && end + k * repeat > lo) spans.Add((start + k * repeat, end + k * repeat));
        }
    }

    /// <summary>The beats in [<paramref name="lo"/>, <paramref name="hi"/>) at which a note at
    /// <paramref name="noteBeat"/> of a lane <paramref name="lengthBeats"/> long sounds, in the
    /// given spans: the lane starts over at each span's start and repeats up to its end.</summary>
    public static void AtsIn(List<(double, double)> spans, double noteBeat, double lengthBeats, double lo, double hi, List<double> ats)
    {
        ats.Clear();
        if (lengthBeats <= 0) return;
        foreach (var (start, end) in spans)
            for (double k = Math.Max(0, Math.Floor((lo - start - noteBeat) / lengthBeats)); ; k++)
            {
                double at = SongState.At(start, noteBeat, k, lengthBeats);
                // As the mixer counts it: a copy on the span's end belongs to the next span.
                if (at >= end - 1e-9 || at >= hi) break;
                if (at >= lo) ats.Add(at);
            }
    }

    // ---- where instruments sit -------------------------------------------------------------

    /// <summary>How far apart, in degrees, the places on a ring are: <see cref="Tuning.Emitters.RingStepDeg"/>.</summary>
    public static float RingStepDeg => Tuning.Emitters.RingStepDeg;

    /// <summary>The room's rings of places: how far the first is from the listener, and how much
    /// further each next one is.</summary>
    public const float RingRadius = 1.2f, RingSpacing = 0.6f;

    /// <summary>The wall of places ahead: bricks to a row, a brick's size, its lowest row and its
    /// distance ahead.</summary>
    public const int BrickColumns = 8;
    public const float BrickWidth = 0.4f, BrickHeight = 0.3f, BrickBottom = -0.6f, BrickDistance = 1.5f;

    /// <summary>Where the <paramref name="i"/>-th instrument of a song sits to begin with.</summary>
    public static Vector3 Slot(int i) => OpenRingSlot(i, RingStepDeg);

    /// <summary>Place <paramref name="k"/> on the rings round the listener at ear height: straight
    /// ahead first, then opening out a step at a time to the right and to the left until they meet
    /// behind; then the same on the next ring out.</summary>
    public static Vector3 OpenRingSlot(int k, float stepDeg)
    {
        int perRing = Math.Max(1, (int)Math.Round(360 / stepDeg));
        int ring = k / perRing, j = k % perRing;
        double deg = (j + 1) / 2 * stepDeg * (j % 2 == 1 ? 1 : -1);
        float r = RingRadius + ring * RingSpacing, a = (float)(deg * Math.PI / 180);
        // Ahead is -z, right is +x.
        return new Vector3(r * MathF.Sin(a), 0, -r * MathF.Cos(a));
    }

    /// <summary>Place <paramref name="k"/> on a wall ahead, laid like bricks: rows from the bottom,
    /// each row half a brick along from the one under it.</summary>
    public static Vector3 BrickSlot(int k)
    {
        int row = k / BrickColumns, col = k % BrickColumns;
        float x = (col - (BrickColumns - 1) / 2f + (row % 2 == 1 ? 0.5f : 0)) * BrickWidth;
        return new Vector3(x, BrickBottom + row * BrickHeight, -BrickDistance);
    }

    // ---- sounds ----------------------------------------------------------------------------

    private static readonly JsonSerializerOptions KeyJson = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>The same for two sounds that a song file would store alike: the sound's JSON, its
    /// id left out.</summary>
    public static string SampleKey(Sound s)
    {
        var node = JsonSerializer.SerializeToNode(s, KeyJson)!.AsObject();
        node.Remove(nameof(Sound.Id));
        return node.ToJsonString();
    }

    // ---- the snapshot ----------------------------------------------------------------------

    /// <summary>The chain entries that play now, each with the beat it starts on, and how often
    /// the whole repeats (0: once).</summary>
    private (List<(double Start, Section Section)> Parts, double Repeat) Layout()
    {
        var parts = new List<(double, Section)>();
        if (!SongMode && !Flow)
        {
            parts.Add((0, Song.Editing));
            return (parts, Song.LengthOf(Song.Editing));
        }
        int n = Song.Chain.Count, first = Flow ? ((FlowFrom % n) + n) % n : 0;
        double at = 0;
        for (int i = 0; i < n; i++)
        {
            var section = Song.Chain[(first + i) % n];
            parts.Add((at, section));
            at += Song.LengthOf(section);
        }
        return (parts, Flow ? at : 0);
    }

    /// <summary>The song as it is now, as the mixer plays it: a track per lane, a segment per
    /// part of the <see cref="Layout"/>.</summary>
    private SongState State()
    {
        var song = Song;
        var lanes = song.AllTracks.ToList();
        var index = new Dictionary<Track, int>();
        for (int i = 0; i < lanes.Count; i++) index[lanes[i]] = i;
        var tracks = lanes.Select(t => new TrackState(
            t.Id, t.Mute, t.Volume, t.LengthBeats(song.BeatsPerBar), BankOf(t)!,
            [.. t.Notes.Select(n => new NoteState(n.Beat, n.Midi, n.Velocity, n.SilentBefore, n.Length))],
            t.IsClick, t.Solo, t.Pan, t.PlaceNow, Hold.Of(t.Sound!),
            // The lanes of one channel share its bus.
            t.Channel.Id)).ToArray();
        var (parts, repeat) = Layout();
        var segments = parts.Select(p => new Segment(p.Start, song.LengthOf(p.Section),
            [.. p.Section.Tracks.Select(t => index[t])])).ToArray();
        // The song's fades are in seconds, the mixer's in beats.
        double beatsPerSec = song.Bpm / 60;
        return new SongState(song.Bpm, tracks, segments, repeat, repeat > 0 ? double.PositiveInfinity : song.TotalBeats,
            song.FadeInSec * beatsPerSec, song.FadeOutSec * beatsPerSec, song.PitchShortNotes);
    }

    /// <summary>Renders every note the song plays that its bank has not rendered yet, in the order
    /// the lanes come, on a worker thread: until a note's body is there, the mixer plays it live,
    /// as far as its live limit goes.</summary>
    private static void Prepare(SongState state)
    {
        var notes = state.Tracks.Where(t => t.Bank != null)
            .SelectMany(t => t.Notes.Select(n => (t.Bank, n.Midi))).Distinct()
            .Where(x => !x.Bank.HasPcm(x.Midi)).ToList();
        if (notes.Count > 0)
            Task.Run(() => { foreach (var (bank, midi) in notes) Render(bank, midi); });
    }

    /// <summary>Renders a note into its bank, unless the bank has it already.</summary>
    private static void Render(SoundBank bank, int midi)
    {
        if (!bank.HasPcm(midi)) bank.StorePcm(midi, bank.RenderPitch(midi));
    }

    /// <summary>The click's bank: its two ticks, stored at the pitches the click is written on,
    /// at the tick's own level (the bank's gain, made for a sound it does not have, taken out).</summary>
    private static SoundBank ClickBank()
    {
        var bank = new SoundBank(new Sound());
        bank.StorePcm(Clicks.AccentMidi, [.. Clicks.Tick(true, MusicMixer.Rate).Select(x => x / bank.Gain)]);
        bank.StorePcm(Clicks.BeatMidi, [.. Clicks.Tick(false, MusicMixer.Rate).Select(x => x / bank.Gain)]);
        return bank;
    }
}
