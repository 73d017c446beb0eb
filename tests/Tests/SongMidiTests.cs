using Sculpt;
using Sculpt.Music;
using Xunit;

namespace Tests;

/// <summary>MIDI files into songs: MidiSong.Build on a file written here, and the library sounds behind its parts.</summary>
public sealed class SongMidiTests
{
    const int Tpq = 480, Bar = 4 * Tpq;

    /// <summary>A track's events in tick order, written with running status and an end of track.</summary>
    static byte[] Mtrk(IEnumerable<(int Tick, byte[] Event)> events)
    {
        var b = new List<byte>();
        int last = 0, status = 0;
        foreach (var (tick, ev) in events.OrderBy(e => e.Tick))
        {
            int d = tick - last;
            last = tick;
            var v = new List<byte> { (byte)(d & 0x7F) };
            for (d >>= 7; d > 0; d >>= 7) v.Insert(0, (byte)(0x80 | (d & 0x7F)));
            b.AddRange(v);
            b.AddRange(ev[0] == status && status < 0xF0 ? ev[1..] : ev);
            if (ev[0] < 0xF0) status = ev[0];
        }
        b.AddRange([0, 0xFF, 0x2F, 0]);
        return [.. "MTrk"u8, (byte)(b.Count >> 24), (byte)(b.Count >> 16), (byte)(b.Count >> 8), (byte)b.Count, .. b];
    }

    static byte[] Meta(int kind, params byte[] data) => [0xFF, (byte)kind, (byte)data.Length, .. data];

    static (int, byte[])[] Note(int tick, int ticks, int channel, int key) =>
        [(tick, [(byte)(0x90 | channel), (byte)key, 100]), (tick + ticks, [(byte)(0x90 | channel), (byte)key, 0])];   // a velocity-0 note-on ends it

    /// <summary>Format 1 at 480 ticks a quarter: a tempo track (100 BPM, B minor, 4/4, a marker) and a band of
    /// twelve bars - a kick on each bar and a snare on beat 3 (channel 10), and a bass (program 33) holding
    /// B2 for two beats a bar, D3 in the last four.</summary>
    internal static readonly byte[] Band = Smf(
        Mtrk([(0, Meta(0x51, 0x09, 0x27, 0xC0)), (0, Meta(0x59, 2, 1)), (0, Meta(0x58, 4, 2, 24, 8)), (0, Meta(0x06, "Verse"u8.ToArray()))]),
        Mtrk([(0, Meta(0x03, "Band"u8.ToArray())), (0, [0xC0, 33]),
            .. Enumerable.Range(0, 12).SelectMany(bar => (IEnumerable<(int, byte[])>)[
                .. Note(bar * Bar, 60, 9, 36), .. Note(bar * Bar + 2 * Tpq, 60, 9, 38), .. Note(bar * Bar, 2 * Tpq, 0, bar < 8 ? 47 : 50)])]));

    static byte[] Smf(params byte[][] tracks) =>
        [.. "MThd"u8, 0, 0, 0, 6, 0, 1, 0, (byte)tracks.Length, Tpq >> 8, Tpq & 0xFF, .. tracks.SelectMany(t => t)];

    static Song Build() => SongFile.FromJson(MidiSong.Build([("band.mid", Band)], "Band").Json, "Band");

    static IEnumerable<(double, int)> FirstBar(Section section, string channel) =>
        section.Tracks.Single(t => t.Name == channel).Notes.Where(n => n.Beat < 4).Select(n => (n.Beat, n.Midi));

    [Fact]
    public void AMidiFileBecomesASongWithItsTempoKeySectionsAndParts()
    {
        var r = MidiSong.Build([("band.mid", Band)], "Band");
        var song = SongFile.FromJson(r.Json, "Band");

        Assert.Equal((3, 36, 12), (r.Tracks, r.Notes, r.Bars));
        Assert.Equal((100.0, 11, true, Meter.Common), (song.Bpm, song.KeyRoot, song.Minor, song.Meter));
        Assert.Equal(["Intro", "Intro", "Part"], song.Chain.Select(s => s.Name));   // four bars, the same four, four more
        Assert.Same(song.Chain[0], song.Chain[1]);
        Assert.True(song.Channels[0].IsClick && song.Channels[0].Mute);
        Assert.Equal(["Kick", "Snare", "Bass"], song.Channels.Skip(1).Select(c => c.Name));
        Assert.Equal(["midi-drum:kit Kick", "midi-drum:kit Snare", "midi:inst Synth bass"], song.Channels.Skip(1).Select(c => c.SoundName));
        var (intro, part) = (song.Chain[0], song.Chain[2]);
        Assert.Equal([(0.0, 36)], FirstBar(intro, "Kick"));
        Assert.Equal([(2.0, 38)], FirstBar(intro, "Snare"));
        Assert.Equal([(0.0, 47)], FirstBar(intro, "Bass"));
        Assert.Equal([(0.0, 50)], FirstBar(part, "Bass"));
        var bass = intro.Tracks.Single(t => t.Name == "Bass");
        Assert.Equal((2.0, 100 / 127f, 2), (bass.Notes[0].Length, bass.Notes[0].Velocity, bass.Octave));
    }

    [Fact]
    public void FillSoundsLoadsTheLibrarySoundBehindEachPartAndTheToneForOneItLacks()
    {
        var song = Build();
        song.Channels.Add(new Channel { Name = "Lost", SoundName = MidiSong.SoundPrefix + "no such sound" });
        song.Align();

        // Loaded as the app loads them at its start.
        int filled = Pipeline.FillLibrarySounds(song);

        Assert.Equal(4, filled);
        Assert.False(MidiSong.NeedsSounds(song));
        Assert.Equal(["Kick", "Snare", "Synth bass", "Tone"], song.Channels.Skip(1).Select(c => c.SoundName));
        var kick = song.Channels[1];
        Assert.All(song.AllTracks.Where(t => t.Channel == kick).SelectMany(t => t.Notes), n => Assert.Equal(kick.Sound!.RootMidi, n.Midi));
        Assert.Equal(Track.OctaveOf(kick.Sound), kick.Octave);
        Assert.Equal([47, 50], song.AllTracks.Where(t => t.Name == "Bass").SelectMany(t => t.Notes).Select(n => n.Midi).Distinct());   // pitched notes stay
    }

    [Fact]
    public void AFileThatIsNotMidiIsRefusedAndSkippedBesideOneThatIs()
    {
        byte[] wav = "RIFF\0\0\0\0WAVEfmt "u8.ToArray();

        var e = Assert.Throws<InvalidDataException>(() => MidiSong.Build([("take.mid", wav)], "Take"));
        Assert.Contains("take.mid: Not a MIDI file.", e.Message);
        var r = MidiSong.Build([("take.mid", wav), ("band.mid", Band)], "Band");
        Assert.Equal(36, r.Notes);
        Assert.EndsWith("(1 file(s) couldn't be read)", r.Summary);
    }
}
