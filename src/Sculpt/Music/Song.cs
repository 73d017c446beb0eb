using System.Numerics;
using System.Text.Json.Serialization;
using Sculpt.Spatial;
using ObtaRen.Model;

namespace Sculpt.Music;

/// <summary>
/// One musical note: when it happens (beats from the start), what pitch, and how hard.
/// </summary>
public sealed class Note
{
    /// <summary>Position in beats from the start of the song. Quarter notes are whole numbers.</summary>
    public double Beat { get; set; }

    /// <summary>Standard MIDI pitch. Middle C is 60.</summary>
    public int Midi { get; set; }

    public float Velocity { get; set; } = 0.8f;

    /// <summary>Length in beats.</summary>
    public double Length { get; set; }

    /// <summary>A silence this many beats long, right before the note.</summary>
    public double SilentBefore { get; set; } = double.NegativeInfinity;

    public Note Clone() => new() { Beat = Beat, Midi = Midi, Velocity = Velocity, Length = Length, SilentBefore = SilentBefore };
}

/// <summary>
/// What makes sound. The part that lasts: the engine, the shape, the level, where it sits.
/// Notes do not belong here - they live in each use of the channel, so the same instrument
/// can repeat or change between sections while its identity stays with it.
/// </summary>
public sealed class Channel
{
    /// <summary>
    /// Ids come from a process-wide counter with Interlocked, so they stay unique even when objects
    /// are made on several threads. They are not kept across runs.
    /// </summary>
    public int Id { get; } = Interlocked.Increment(ref nextId);
    private static int nextId = 1;

    public string Name { get; set; } = "";

    /// <summary>The baked sound. May be null.</summary>
    public Sound? Sound { get; set; }

    /// <summary>The name of <see cref="Sound"/>.</summary>
    public string SoundName { get; set; } = "";

    public Sculpted Source { get; set; }

    /// <summary>True for the metronome's click channel.</summary>
    public bool IsClick { get; set; }

    /// <summary>Which octave this channel plays in - octave 4 is middle C (C4, MIDI 60), octave 1 is the
    /// bottom of the keyboard and 7 the top (see <see cref="Track.MinOctave"/>/<see cref="Track.MaxOctave"/>).</summary>
    public int Octave { get; set; } = 4;

    public bool Mute { get; set; }
    public bool Solo { get; set; }
    public float Volume { get; set; } = 0.8f;
    public float Pan { get; set; }

    /// <summary>Where this instrument sits in the room. Null leaves it to its pan, or to the click's own place.</summary>
    public Vector3? Place { get; set; }

    /// <summary>This instrument's picture and motion. Null uses the default.</summary>
    public VisEffect? Visual { get; set; }

    public Channel Copy() => new()
    {
        Name = Name, Sound = Sound, SoundName = SoundName, Source = Source, IsClick = IsClick,
        Octave = Octave, Mute = Mute, Solo = Solo, Volume = Volume, Pan = Pan, Place = Place,
        Visual = Visual,
    };
}

/// <summary>
/// One horizontal lane on the piano roll: a <see cref="Channel">channel</see> of notes, for this
/// much of the song. Music is written against beats, not seconds, so a tempo change moves
/// everything with it.
/// </summary>
public sealed class Track
{
    /// <summary>The range of octaves a track can be set to.</summary>
    public const int MinOctave = 1, MaxOctave = 7;

    /// <summary>How many semitones above a lane's lowest note still fit on it - three octaves.</summary>
    public const int LaneSemitones = 36;

    /// <summary>The level a new lane starts at.</summary>
    public const float DefaultVolume = 0.8f;

    /// <summary>Twice unity gain, the most a lane's level goes.</summary>
    public const float MaxVolume = 2f;

    public uint NetId { get; set; }

    /// <summary>The instrument this lane is a use of. Lanes that share it share its sound, level and place.</summary>
    public Channel Channel { get; set; } = new();

    // Lanes sharing the same <see cref="Channel"/> share its name, so renaming the track
    // renames the channel - every other use of it in the song gets the new name too.
    public string Name { get => Channel.Name; set => Channel.Name = value; }

    /// <summary>The individual note sample for this track. May be null.</summary>
    public Sound? Sound { get => Channel.Sound; set => Channel.Sound = value; }

    /// <summary>The name of the channel's sound.</summary>
    public string SoundName { get => Channel.SoundName; set => Channel.SoundName = value; }

    // Where the sound came from.
    public Sculpted Source { get => Channel.Source; set => Channel.Source = value; }

    /// <summary><see cref="Channel.IsClick"/>.</summary>
    public bool IsClick { get => Channel.IsClick; init => Channel.IsClick = value; }

    /// <summary>Which octave this track plays in - octave 4 (C4, MIDI 60) is where a track begins
    /// when it has no sound to go by (see <see cref="Song.NewInstrument"/>).</summary>
    public int Octave { get => Channel.Octave; set => Channel.Octave = value; }

    /// <summary><see cref="Octave"/> from the sound itself - how low it sits, clamped into the editable
    /// range. Used when a track is added by hand, so a high or low preset starts where it belongs.</summary>
    public static int OctaveOf(Sound? s) =>
        s == null ? 4 : Math.Clamp(s.RootMidi / 12 - 1, MinOctave, MaxOctave);

    /// <summary>The octave that leaves the fewest of the lane's notes off it, nearest to
    /// <paramref name="current"/> on a tie. Keeps <paramref name="current"/> when nothing falls off.</summary>
    /// <param name="midis">Every note the lane holds - the whole song's, not just the section on
    /// screen.</param>
    public static int BestOctave(IReadOnlyCollection<int> midis, int keyRoot, int current)
    {
        // A lane spans from the key root in that octave up to 36 semitones above it, both ends
        // included. For octave 4 in D (keyRoot 2), that is 50..86.
        int Outside(int oct) { int lo = 12 * oct + keyRoot, hi = lo + LaneSemitones, n = 0; foreach (int m in midis) if (m < lo || m > hi) n++; return n; }
        int best = Math.Clamp(current, MinOctave, MaxOctave), bestOut = Outside(best);
        // Returns the caller's current octave unchanged, even if it lies outside 1..7, when no
        // note falls off or there are no notes. A track that is out of range with nothing to fit
        // keeps the value it had.
        if (bestOut == 0 || midis.Count == 0) return current;

        for (int k = MinOctave; k <= MaxOctave; k++)
        {
            int slips = Outside(k);
            // Ties go to the octave nearest the current one. Because the loop runs upward, an
            // equal-distance tie keeps the lower octave.
            if (slips < bestOut || (slips == bestOut && Math.Abs(k - current) < Math.Abs(best - current))) { best = k; bestOut = slips; }
        }
        return best;
    }
    public bool Mute { get => Channel.Mute; set => Channel.Mute = value; }
    public bool Solo { get => Channel.Solo; set => Channel.Solo = value; }
    public float Volume { get => Channel.Volume; set => Channel.Volume = value; }
    public float Pan { get => Channel.Pan; set => Channel.Pan = value; }
    public Vector3? Place { get => Channel.Place; set => Channel.Place = value; }
    public VisEffect? Visual { get => Channel.Visual; set => Channel.Visual = value; }

    /// <summary>Where this instrument sounds from: its own place if it has one, otherwise the click's
    /// place for the click and a point taken from <see cref="Pan"/> for the rest.</summary>
    public Vector3 PlaceNow => Place ?? (IsClick ? ClickPlace : Ambisonics.FromPan(Pan));

    /// <summary>The click's own place - below and in front of the listener.</summary>
    public static readonly Vector3 ClickPlace = new(0, -0.95f, -1);

    /// <summary>Length of the track on screen, in bars.</summary>
    public const int MinBars = 1;
    public const int MaxBars = 64;
    public int Bars { get; set; } = 4;

    public double LengthBeats(int beatsPerBar) => Bars * beatsPerBar;

    public List<Note> Notes { get; set; } = [];

    public int Id { get; } = Interlocked.Increment(ref nextId);
    private static int nextId = 1;

    /// <summary>A new lane on the same channel, with the same length and a copy of the notes.</summary>
    public Track Clone() => new()
    {
        Channel = Channel,
        Bars = Bars,
        Notes = [.. Notes.Select(n => new Note { Beat = n.Beat, Midi = n.Midi, Velocity = n.Velocity, Length = n.Length, SilentBefore = n.SilentBefore })],
    };

    /// <summary>A copy that owns its own <see cref="Channel"/>, so the original's level, pan and plug-ins
    /// can be moved without the new lane following them.</summary>
    public Track Detached()
    {
        var copy = Clone();
        // Clone shares the Channel, so the copy is given its own copied Channel afterwards. Sound
        // and Source are still shared references.
        copy.Channel = Channel.Copy();
        return copy;
    }

    /// <summary>An empty lane for the same sound - the way a later section's part is started.</summary>
    public Track EmptyLane(int bars) => new() { Channel = Channel, Bars = Math.Clamp(bars, MinBars, MaxBars) };
}

/// <summary>
/// One part of the song - one piano roll. The same section can appear several times in the chain.
/// </summary>
public sealed class Section
{
    public int Id { get; } = Interlocked.Increment(ref nextId);
    private static int nextId = 1;

    /// <summary>The shared-song identity of this section. <see cref="Id"/> is a process-local counter.</summary>
    public uint NetId { get; set; }

    public string Name { get; set; } = "";

    /// <summary>Index into <see cref="Song.SectionColours"/> - how this section is told apart.</summary>
    public int Colour { get; set; }

    /// <summary>This section's own part of the song.</summary>
    public List<Track> Tracks { get; } = new();

    /// <summary>Length of the section: its longest track, or one bar when it has none.</summary>
    public double LengthBeats(int beatsPerBar)
    {
        // An empty section still takes one bar, so the chain always advances.
        if (Tracks.Count == 0) return beatsPerBar;
        double length = 0;
        foreach (var t in Tracks) length = Math.Max(length, t.LengthBeats(beatsPerBar));
        return length;
    }

    /// <summary>
    /// Lengths are rounded to whole bars, so a section of 6 beats in 4/4 reads as 2 bars.
    /// </summary>
    public int Bars(int beatsPerBar) => (int)Math.Round(LengthBeats(beatsPerBar) / beatsPerBar);
}

/// <summary>
/// The time signature: how to count the bar. 4/4 is four quarter notes; 6/8 is six eighth notes
/// felt as two dotted-quarter beats.
/// </summary>
public readonly record struct Meter(int Top, int Bottom)
{
    public static readonly Meter Common = new(4, 4);

    /// <summary>The meters the time-signature control steps through.</summary>
    public static readonly Meter[] Choices = [new(4, 4), new(3, 4), new(2, 4), new(6, 8), new(9, 8), new(12, 8)];

    /// <summary>Whether the bar is felt in groups of three eighths (6/8, 9/8, 12/8).</summary>
    public bool Compound => Bottom == 8 && Top >= 6 && Top % 3 == 0;

    /// <summary>
    /// In compound time a beat is a dotted quarter, so 6/8 counts 2 beats per bar and 12/8 counts
    /// 4. A top of zero or below still counts as one beat.
    /// </summary>
    public int BeatsPerBar => Compound ? Top / 3 : Math.Max(1, Top);

    /// <summary>An eighth note in beats: half a beat in simple time, a third of one in compound.</summary>
    public double Eighth => Compound ? 1.0 / 3 : 0.5;

    /// <summary>A sixteenth note in beats - half an <see cref="Eighth"/>.</summary>
    public double Sixteenth => Eighth / 2;

    /// <summary>
    /// Valid holds only for meters in Choices. Meter.Of swaps any other meter for 4/4.
    /// </summary>
    public bool Valid => Array.IndexOf(Choices, this) >= 0;

    public static Meter Of(int top, int bottom)
    {
        var m = new Meter(top, bottom);
        return m.Valid ? m : Common;
    }

    public override string ToString() => $"{Top}/{Bottom}";
}

public sealed class Song
{
    /// <summary>The name of the section a new song starts with.</summary>
    public const string OneSectionName = "Main";
    public Meter Meter { get; set; } = Meter.Common;
    public int BeatsPerBar => Meter.BeatsPerBar;

    public double LengthOf(Section s) => s.LengthBeats(BeatsPerBar);

    public int BarsOf(Section s) => s.Bars(BeatsPerBar);

    public double Bpm { get; set; } = 90;

    /// <summary>Snap new and moved notes to the beat grid.</summary>
    public bool Snap { get; set; } = true;
    public double SnapBeats { get; set; } = 0.5;    // eighth notes

    /// <summary>Key signature: the root, as a pitch class 0-11 (C=0).</summary>
    public int KeyRoot { get; set; }

    /// <summary>The scale the piano roll's lines run on.</summary>
    public ScaleKind Scale { get; set; }

    /// <summary>Which mode of <see cref="Scale"/> the key is read in (A for a minor, C for
    /// a major). Off by default, so a song reads as a major one.</summary>
    public bool Minor { get; set; }

    /// <summary><see cref="KeyRoot"/> as the word the learner reads it as: "F#" is a <i>note</i> either
    /// way, "F# major" is the key a progression of them is written in.</summary>
    public string KeyName => Scales.KeyName(KeyRoot, Minor);

    public double FadeInSec { get; set; }
    public double FadeOutSec { get; set; }

    private int editIndex;

    /// <summary>Which entry of <see cref="Chain"/> the piano roll is editing.</summary>
    public int EditIndex
    {
        // The stored index is clamped again on every read, so removing entries from Chain never
        // leaves it out of range. With an empty chain this yields -1, and Editing would then
        // throw.
        get => Math.Clamp(editIndex, 0, Chain.Count - 1);
        // The setter clamps too, so setting it on an empty chain stores 0.
        set => editIndex = Math.Clamp(value, 0, Math.Max(0, Chain.Count - 1));
    }

    public Section Editing => Chain[EditIndex];

    /// <summary>The tracks of the section being edited.</summary>
    public List<Track> Tracks => Editing.Tracks;

    /// <summary><see cref="Chain"/> with each section once. A section repeated in the song is one thing
    /// to edit, not several.</summary>
    public List<Section> Sections => [.. Chain.Distinct()];

    /// <summary>Gives every section one lane per channel, in channel order, adding an empty lane where
    /// one is missing. Every section shares the one click <see cref="Track"/>, so taking the click off
    /// in one section takes it off everywhere.</summary>
    public void Align()
    {
        var click = Click;
        foreach (var section in Sections)
        {
            int bars = BarsOf(section);
            var aligned = new List<Track>(Channels.Count);

            foreach (var ch in Channels)
            {
                // Lanes are matched to a channel by reference, not by name, so two channels with
                // the same name stay separate.
                var track = section.Tracks.FirstOrDefault(t => ReferenceEquals(t.Channel, ch));
                // An earlier section may already have created the click lane, so a section without
                // one reuses that same Track instead of making a second click.
                if (track == null && ch.IsClick) track = click != null && ReferenceEquals(click.Channel, ch) ? click : null;
                if (track == null)
                {
                    // A new click lane is always one bar long, because the metronome pattern
                    // loops, whatever length the section has.
                    track = new Track { Channel = ch, Bars = ch.IsClick ? 1 : bars };
                }
                // The first click lane found or made becomes the shared one for every later
                // section in this pass.
                if (ch.IsClick && click == null) click = track;
                aligned.Add(track);
            }

            // The list is rewritten only when order or membership actually changed, so the same
            // list stays in place for existing holders when nothing moved.
            if (!aligned.SequenceEqual(section.Tracks))
            {
                section.Tracks.Clear();
                section.Tracks.AddRange(aligned);
            }
        }
    }

    /// <summary>Moves every instrument channel to the octave that fits most of its notes across the whole
    /// song (see <see cref="Track.BestOctave"/>). The click is left alone.</summary>
    /// <returns>How many channels moved.</returns>
    public int FitOctaves()
    {
        int moved = 0;
        var all = Sections;
        foreach (var ch in Channels)
        {
            if (ch.IsClick) continue;

            var midis = new List<int>();
            foreach (var c in all) foreach (var t in c.Tracks)
                if (ReferenceEquals(t.Channel, ch)) foreach (var n in t.Notes) midis.Add(n.Midi);

            var best = Track.BestOctave(midis, KeyRoot, ch.Octave);
            if (best != ch.Octave) { ch.Octave = best; moved++; }
        }
        return moved;
    }

    /// <summary>Gives a song with no channel list one - one channel per lane of the first section, with
    /// each later section's lane hooked to the channel at the same position when both are or are not the
    /// click - then aligns the sections.</summary>
    public void EnsureChannels()
    {
        if (Channels.Count == 0 && Chain.Count > 0)
        {
            Channels.AddRange(Chain[0].Tracks.Select(t => t.Channel));
            // Later sections are paired with channels by position, and only when both are, or both
            // are not, the click. A mismatched lane keeps its own channel and Align then adds an
            // empty lane for the missing one.
            foreach (var c in Sections.Skip(1))
                for (int i = 0; i < Math.Min(c.Tracks.Count, Channels.Count); i++)
                    if (c.Tracks[i].IsClick == Channels[i].IsClick) c.Tracks[i].Channel = Channels[i];
        }
        Align();
    }

    /// <summary>Switches to matching the sections - one channel per lane index. Every <see cref="Track"/>
    /// keeps its notes; the lanes just change which instrument each one is an instance of. Only done when
    /// every section has the same number of lanes.</summary>
    public void AdoptChannelsByIndex()
    {
        var all = Sections;
        if (all.Count == 0) return;
        int n = all[0].Tracks.Count;
        // Remapping by index needs equal lane counts. With unequal counts nothing changes, so no
        // lane loses its instrument.
        if (all.Any(s => s.Tracks.Count != n)) return;

        Channels.Clear();
        Channels.AddRange(all[0].Tracks.Select(t => t.Channel));
        foreach (var s in all.Skip(1))
            for (int i = 0; i < n; i++) s.Tracks[i].Channel = Channels[i];
    }

    /// <summary>
    /// Click is the first click lane in chain order. Null means the song has none.
    /// </summary>
    public Track? Click => AllTracks.FirstOrDefault(t => t.IsClick);

    /// <summary>Every distinct track in the song, each once.</summary>
    public IEnumerable<Track> AllTracks
    {
        get
        {
            // A section repeated in the chain, or a lane shared between sections, is yielded only
            // once.
            var seen = new HashSet<Track>();
            foreach (var c in Chain)
                foreach (var t in c.Tracks)
                    if (seen.Add(t)) yield return t;
        }
    }

    // ---- chain: one or more sections, played in order and looping ----

    public List<Section> Chain { get; } = [new() { Name = OneSectionName }];

    public bool PitchShortNotes { get; set; } = true;

    public List<Channel> Channels { get; } = new();

    /// <summary>Where the entry at <paramref name="index"/> starts, in beats from the top of the chain.</summary>
    public double ChainStart(int index)
    {
        double start = 0;
        // An index past the end is capped at Chain.Count, so ChainStart(Chain.Count) is the loop's
        // total length.
        for (int i = 0; i < Math.Min(index, Chain.Count); i++) start += LengthOf(Chain[i]);
        return start;
    }

    public double TotalBeats => ChainStart(Chain.Count);

    /// <summary>Which entry is playing at <paramref name="beat"/> when the chain starts at
    /// <paramref name="anchor"/> and loops, and the beat that entry started on.</summary>
    public (int index, double beat) RotatedAt(int anchor, double beat)
    {
        int n = Chain.Count;
        double total = TotalBeats;
        // An empty chain or a zero-length loop would divide by zero below, so it answers entry 0
        // at beat 0.
        if (n == 0 || total <= 0) return (0, 0);
        // Brings any anchor, negative ones included, into 0..n-1. With three entries, an anchor of
        // -1 becomes 2.
        anchor = ((anchor % n) + n) % n;
        beat = Math.Max(0, beat);
        // Whole loops are stripped first. With sections of 4, 8 and 4 beats (16 in all), beat 37
        // starts a loop at 32 and sits 5 beats into it.
        double start = Math.Floor(beat / total) * total;
        double local = beat - start;
        double acc = 0;
        for (int step = 0; step < n; step++)
        {
            int i = (anchor + step) % n;
            double len = LengthOf(Chain[i]);
            // The 1e-9 slack makes a beat that lands a rounding error short of a section's end
            // count as the next section, so accumulated floating-point sums never leave the
            // playhead one entry behind.
            if (local < acc + len - 1e-9) return (i, start + acc);
            acc += len;
        }
        // This is reached only when rounding keeps local from falling inside any section. The last
        // entry in rotated order is returned, starting where it ends the loop.
        int last = (anchor + n - 1) % n;
        return (last, start + total - LengthOf(Chain[last]));
    }

    /// <summary>Which entry of the chain is playing at <paramref name="beat"/>.</summary>
    public int ChainAt(double beat)
    {
        double end = 0;
        for (int i = 0; i < Chain.Count; i++)
        {
            end += LengthOf(Chain[i]);
            if (beat < end - 1e-9) return i;
        }
        // A beat past the end, or a beat in an empty chain, gives the last index, which is -1 when
        // the chain is empty.
        return Chain.Count - 1;
    }

    /// <summary>The colours sections are told apart by.</summary>
    public static readonly (float r, float g, float b)[] SectionColours =
    [
        (0.58f, 0.55f, 0.95f), (0.08f, 0.65f, 0.98f), (0.33f, 0.55f, 0.85f),
        (0.83f, 0.45f, 0.95f), (0.14f, 0.70f, 0.95f), (0.97f, 0.55f, 0.95f),
        (0.47f, 0.60f, 0.85f), (0.70f, 0.45f, 0.98f), (0.25f, 0.60f, 0.90f),
        (0.03f, 0.35f, 0.90f), (0.52f, 0.30f, 0.95f), (0.90f, 0.30f, 0.95f),
    ];

    /// <summary>The section names a new song's chain is laid out with, in play order.</summary>
    public static readonly string[] DefaultChain = ["Intro", "Chorus", "Verse", "Chorus", "Bridge", "Chorus", "Outro"];

    /// <summary>The longest fade, in seconds.</summary>
    public const double MaxFadeSec = 60;

    public int Instances(Section s) => Chain.Count(c => ReferenceEquals(c, s));

    public int FreeColour()
    {
        var used = Sections.Select(s => s.Colour).ToHashSet();
        for (int i = 0; i < SectionColours.Length; i++) if (!used.Contains(i)) return i;
        // Once all twelve colours are in use, the colour wraps by section count, so colours
        // repeat.
        return Sections.Count % SectionColours.Length;
    }

    /// <summary><paramref name="name"/>, or with a " #n" count after it when another section already
    /// uses it - naming two sections "Verse" makes the second read "Verse #2".</summary>
    public string UniqueName(string name, Section? except = null)
    {
        name = string.IsNullOrWhiteSpace(name) ? "Section" : name.Trim();
        // Names are compared without case, so "verse" clashes with "Verse". Passing except lets a
        // section be renamed to its own name.
        var taken = Sections.Where(s => s != except).Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name)) return name;

        // Any existing " #n" ending is stripped first, so renaming "Verse #2" gives "Verse #3" and
        // not "Verse #2 #2".
        string bare = System.Text.RegularExpressions.Regex.Replace(name, @"\s*#\d+$", "");
        for (int n = 2; ; n++) { var candidate = $"{bare} #{n}"; if (!taken.Contains(candidate)) return candidate; }
    }

    /// <summary>A new song: a click and one melody channel, laid out as the <see cref="DefaultChain"/>.
    /// The first section holds the melody lane, each other section an empty lane on the same channel.</summary>
    public static Song Default(Sound? melody, string melodyName, Sculpted? source = null, Meter? meter = null, int keyRoot = 0)
    {
        var chosen = meter ?? Meter.Common;
        // The key root is normalised to 0..11, so -1 becomes 11. The snap grid starts at one
        // eighth note of the chosen meter.
        var song = new Song { Meter = chosen, KeyRoot = ((keyRoot % 12) + 12) % 12, SnapBeats = chosen.Eighth };
        var clickTrack = NewClick(chosen.BeatsPerBar);
        var melodyTrack = NewInstrument(melody, melodyName, source);
        song.Channels.Add(clickTrack.Channel);
        song.Channels.Add(melodyTrack.Channel);
        song.Chain.Clear();
        var byName = new Dictionary<string, Section>();
        foreach (var name in DefaultChain)
        {
            if (!byName.TryGetValue(name, out var section))
            {
                // The same DefaultChain name reuses its first section, so the song's Chorus is one
                // section repeated three times.
                section = new Section { Name = name, Colour = byName.Count % SectionColours.Length };
                section.Tracks.Add(clickTrack);
                // Only the first new section gets the melody notes. The others get a four-bar
                // empty lane on the same channel.
                section.Tracks.Add(byName.Count == 0 ? melodyTrack : melodyTrack.EmptyLane(4));
                byName[name] = section;
            }
            song.Chain.Add(section);
        }
        return song;
    }

    /// <summary>A one-bar click lane: an accented note on the downbeat and a plain one on every other beat.</summary>
    public static Track NewClick(int beatsPerBar = 4)
    {
        var t = new Track { Name = "Click", IsClick = true, Bars = 1, Volume = 0.6f, Place = Track.ClickPlace };
        // The downbeat takes the accent and full velocity.
        for (int b = 0; b < beatsPerBar; b++)
            t.Notes.Add(new Note { Beat = b, Midi = b == 0 ? Clicks.AccentMidi : Clicks.BeatMidi, Velocity = b == 0 ? 1f : 0.7f });
        return t;
    }

    public static Track NewInstrument(Sound? sound, string soundName, Sculpted? source) => new()
    {
        Name = "2", Sound = sound, SoundName = soundName, Source = source, Bars = 4,
        Octave = Track.OctaveOf(sound),
        Place = MusicSession.Slot(0),
    };
}

/// <summary>
/// The notes of a key, and how to read them. Pentatonic keeps notes that cannot
/// clash when put one under another - which is what makes a grid of notes as forgiving
/// as a grid of blocks.
/// </summary>
public static class Scales
{
    private static readonly int[] MajorPentatonicSteps = [0, 2, 4, 7, 9];
    private static readonly int[] MinorPentatonicSteps = [0, 3, 5, 7, 10];
    private static readonly int[] MajorSteps = [0, 2, 4, 5, 7, 9, 11];
    private static readonly int[] MinorSteps = [0, 2, 3, 5, 7, 8, 10];
    private static readonly int[] ChromaticSteps = Enumerable.Range(0, 12).ToArray();
    private static readonly string[] Names = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    /// <summary>
    /// The semitone steps above the root for a scale. Chromatic keeps every note. The minor
    /// pentatonic and the natural minor are the minor forms of the major pentatonic and the major.
    /// </summary>
    public static int[] Steps(ScaleKind s, bool minor = false) => s switch
    {
        ScaleKind.MajorPentatonic => minor ? MinorPentatonicSteps : MajorPentatonicSteps,
        ScaleKind.Major           => minor ? MinorSteps           : MajorSteps,
        _                          => ChromaticSteps,
    };

    public static int[] Steps(Song song) => Steps(song.Scale, song.Minor);

    /// <summary>True when <paramref name="midi"/> sits on a note of the major (or natural minor) scale on <paramref name="keyRoot"/>.</summary>
    public static bool InKey(int midi, int keyRoot, bool minor = false) =>
        Steps(ScaleKind.Major, minor).Contains(((midi - keyRoot) % 12 + 12) % 12);

    /// <summary>"D# minor", "F major" - the spelling the picker reads back.</summary>
    public static string KeyName(int keyRoot, bool minor) => Name(keyRoot) + (minor ? " minor" : " major");

    /// <summary>How far (in semitones, -5..+6) a note has to move when the root moves from
    /// <paramref name="fromRoot"/> to <paramref name="toRoot"/> - taken the short way round the circle
    /// of twelve, so rekeying a song never lifts a note far up and never drops it far down.</summary>
    public static int Transpose(int fromRoot, int toRoot)
    {
        int d = ((toRoot - fromRoot) % 12 + 12) % 12;
        // A difference of exactly 6 goes up, so C to F# is +6 and C to G is -5.
        return d <= 6 ? d : d - 12;
    }

    /// <summary>The MIDI pitches of one octave (starting at C = 12*(octave+1)), in the key and scale.</summary>
    public static int[] Octave(ScaleKind s, int keyRoot, int octave, bool minor = false) =>
        Steps(s, minor).Select(st => 12 * (octave + 1) + keyRoot + st).ToArray();

    /// <summary><paramref name="grid"/> snapping: round to the nearest multiple of <paramref name="grid"/>;
    /// a non-positive grid leaves the value unchanged.</summary>
    public static double Snap(double beat, double grid) =>
        grid <= 0 ? beat : Math.Round(beat / grid) * grid;

    /// <summary><paramref name="beat"/> wrapped to <c>[0, length)</c> with a 1e-9 end-of-cycle tolerance:
    /// values at or just short of the end go to 0, negatives wrap around.</summary>
    public static double Wrap(double beat, double length)
    {
        double b = beat % length;
        if (b < 0) b += length;
        // Values within 1e-9 of the end wrap to 0. A length of zero gives NaN, not 0.
        if (b >= length - 1e-9) b = 0;
        return b;
    }

    public static string Name(int midi) => Names[((midi % 12) + 12) % 12];

    /// <summary>"F#5" - the note name followed by its octave.</summary>
    public static string NameWithOctave(int midi) => Name(midi) + (midi / 12 - 1);
}

/// <summary>
/// The metronome's two voices: a tick and a higher, accented one for the downbeat, generated
/// rather than shipped, at whatever sample rate it will be played at.
/// </summary>
public static class Clicks
{
    /// <summary>The pitches the click's downbeat and other beats are written on.</summary>
    public const int AccentMidi = 84, BeatMidi = 72;

    public static float[] Tick(bool accent, int rate)
    {
        double freq = accent ? 1600 : 1000;
        // Each tick lasts 30 ms, so at 48000 Hz that is 1440 samples.
        int n = (int)(0.03 * rate);
        var buf = new float[n];
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)rate;
            // The sound decays with a 6 ms time constant. A 24-sample linear ramp at the start
            // prevents a click at onset.
            double env = Math.Exp(-t / 0.006) * Math.Min(1, i / 24.0);
            buf[i] = (float)(0.9 * env * Math.Sin(2 * Math.PI * freq * t));
        }
        return buf;
    }
}
