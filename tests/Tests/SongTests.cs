using ObtaRen.Model;
using Sculpt.Music;
using Xunit;

namespace Tests;

/// <summary>The song's own rules: a new song's layout, aligning sections to channels, fitting octaves.</summary>
public sealed class SongTests
{
    /// <summary>Half a second of a steady tone on <paramref name="root"/>, the sound the song tests play.</summary>
    public static Sound Hum(int root, string? id = null) => new()
    {
        Id = id, RootMidi = root, DurationSec = 0.5,
        Layers = [new Layer { Points = [new Point { Time = 0, LoudnessDb = -12, Texture = "none" }, new Point { Time = 0.5, LoudnessDb = -12, Texture = "none" }] }],
    };

    static Note At(double beat, int midi) => new() { Beat = beat, Midi = midi };

    [Fact]
    public void ANewSongIsTheDefaultChainWithTheMelodyInItsFirstSection()
    {
        var song = Song.Default(Hum(45), "Hum", meter: new Meter(6, 8), keyRoot: -1);

        Assert.Equal(Song.DefaultChain, song.Chain.Select(s => s.Name));
        Assert.Equal(5, song.Sections.Count);
        Assert.Equal(3, song.Instances(song.Chain[1]));   // the chorus is one section
        Assert.Equal((11, 1.0 / 3), (song.KeyRoot, song.SnapBeats));   // the key wraps; the snap is 6/8's eighth
        Assert.Equal([84, 72], song.Click!.Notes.Select(n => n.Midi));   // 6/8 counts two beats
        Assert.Equal(2, song.Channels[1].Octave);                         // the octave the sound's root sits in
        Assert.All(song.Sections, s => Assert.Equal(song.Channels, s.Tracks.Select(t => t.Channel)));
        Assert.All(song.Sections.Skip(1), s => Assert.Equal((4, 0), (s.Tracks[1].Bars, s.Tracks[1].Notes.Count)));
        Assert.Equal(5, song.Sections.Select(s => s.Tracks[1]).Distinct().Count());
    }

    [Fact]
    public void AlignGivesEverySectionOneLanePerChannelInOrderSharingTheClick()
    {
        var song = Song.Default(Hum(57), "A");
        var added = Song.NewInstrument(Hum(60), "B", null);
        song.Channels.Add(added.Channel);
        var (intro, verse) = (song.Chain[0], song.Chain[2]);
        var (click, melody, verseMelody) = (intro.Tracks[0], intro.Tracks[1], verse.Tracks[1]);
        intro.Tracks.Reverse();
        intro.Tracks.Add(Song.NewInstrument(Hum(60), "Gone", null));   // a lane of a channel the song no longer has
        verse.Tracks.Remove(click);
        verseMelody.Bars = 2;

        song.Align();

        Assert.All(song.Sections, s => Assert.Equal(song.Channels, s.Tracks.Select(t => t.Channel)));
        Assert.Equal([click, melody], intro.Tracks.Take(2));
        Assert.Equal([click, verseMelody], verse.Tracks.Take(2));
        Assert.Equal((4, 2), (intro.Tracks[2].Bars, verse.Tracks[2].Bars));   // a new lane is as long as its section
    }

    [Fact]
    public void FitOctavesMovesEachInstrumentToTheOctaveHoldingAllItsNotesInTheWholeSong()
    {
        var song = Song.Default(Hum(60), "A");
        var b = Song.NewInstrument(Hum(60), "B", null);
        song.Channels.Add(b.Channel);
        song.Align();
        song.Channels[0].Octave = 1;   // the click's notes are off octave 1, but it is never moved
        song.Chain[0].Tracks[1].Notes.AddRange([At(0, 50), At(1, 60)]);
        song.Chain[1].Tracks[1].Notes.Add(At(0, 30));   // in the chorus, not the section being edited
        song.Chain[1].Tracks[2].Notes.AddRange([At(0, 60), At(1, 70)]);

        Assert.Equal(1, song.FitOctaves());

        Assert.Equal([1, 2, 4], song.Channels.Select(c => c.Octave));   // 24..60 holds 30 to 60; B fits where it is
    }
}
