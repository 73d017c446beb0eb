/*
 * Exercises saving, listing, loading, deleting and autosaving songs through SongFile, each test
 * pointed at a fresh temporary directory. The constructor sets the static RootOverride before the
 * test body runs, and Dispose clears it and deletes the directory, so tests in the collection
 * never see each other's files. Rich builds a song whose settings, channel fields, notes and edit
 * position are all moved off their defaults. Json turns a song's snapshot into text, so two songs
 * can be compared whole.
 */
using System.Numerics;
using Sculpt;
using Sculpt.Music;
using Xunit;

namespace Tests;

/// <summary>Songs on disk, kept in a temporary root. SongFile's root is static, so every test that sets it is here.</summary>
[Collection("SongFile root")]
public sealed class SongFileTests : IDisposable
{
    /// <summary>
    /// A new uniquely named directory per instance; xUnit builds one instance per test, so each
    /// test gets its own.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("songs-").FullName;

    public SongFileTests() => SongFile.RootOverride = root;

    public void Dispose()
    {
        // Cleared first, so the static root no longer names the directory deleted on the next
        // line.
        SongFile.RootOverride = null;
        // Recursive, because the saves leave song files and an autosave inside.
        Directory.Delete(root, true);
    }

    /// <summary>The default song with every setting a song file keeps moved off its default.</summary>
    static Song Rich()
    {
        var song = Song.Default(SongTests.Hum(57, "hum"), "Hum", meter: new Meter(3, 4), keyRoot: 2);
        (song.Bpm, song.Minor, song.Scale, song.Snap, song.FadeInSec, song.FadeOutSec, song.PitchShortNotes) = (132.5, true, ScaleKind.Major, false, 1.5, 3, false);
        // Channel 0 is the click, so channel 1 is the melody instrument.
        var melody = song.Channels[1];
        (melody.Mute, melody.Solo, melody.Volume, melody.Octave, melody.Visual, melody.Place) = (true, true, 1.25f, 3, VisEffect.Helix, new Vector3(0.5f, 0.2f, -1));
        // Chain entries 1 and 3 are the same chorus section (asserted in the first test), so a
        // note added through Chain[1] is in every chorus.
        song.Chain[0].Tracks[1].Notes.Add(new Note { Beat = 0.5, Midi = 62, Velocity = 0.6f, Length = 1.5 });
        song.Chain[1].Tracks[1].Notes.Add(new Note { Beat = 3, Midi = 69, Velocity = 0.9f });
        song.Chain[1].Tracks[1].Bars = 2;
        song.EditIndex = 2;
        return song;
    }

    /// <summary>
    /// Comparing snapshot text checks every kept setting at once: a difference anywhere fails the
    /// Equal.
    /// </summary>
    static string Json(Song song) => SongFile.ToJson(SongFile.Snapshot(song));

    [Fact]
    public void ASavedSongIsListedLoadsBackWholeAndDeletes()
    {
        var song = Rich();

        // Save returns the name it stored under, with the slash of the given name replaced by a
        // dash.
        Assert.Equal("Verse-Chorus", SongFile.Save("Verse/Chorus", song));
        SongFile.Save("another", Song.Default(null, "None"));

        // The list is not in save order: "another" was saved second but comes first.
        Assert.Equal(["another", "Verse-Chorus"], SongFile.List());
        var loaded = SongFile.Load("Verse-Chorus");
        Assert.Equal(Json(song), Json(loaded));
        Assert.Same(loaded.Chain[1], loaded.Chain[3]);                    // the chorus is one section, played three times
        Assert.Same(loaded.Chain[0].Tracks[0], loaded.Chain[4].Tracks[0]); // and the click one lane in all of them
        // Delete reports whether a song was removed, so the second call returns false.
        Assert.True(SongFile.Delete("Verse-Chorus"));
        Assert.False(SongFile.Delete("Verse-Chorus"));
        Assert.Equal(["another"], SongFile.List());
    }

    [Fact]
    public void ASoundSharedByChannelsIsKeptOnceAndDifferentSoundsUnderOneIdAreKeptApart()
    {
        var song = Song.Default(SongTests.Hum(57, "a"), "A");
        // Built on the melody's own Sound object, so two channels share one instance.
        var shared = Song.NewInstrument(song.Channels[1].Sound, "A again", null);
        var other = Song.NewInstrument(SongTests.Hum(45, "a"), "B", null);   // the same id, another sound
        song.Channels.AddRange([shared.Channel, other.Channel]);
        // Align gives every section a lane for the two new channels before the snapshot is taken.
        song.Align();

        var data = SongFile.Snapshot(song);
        var loaded = SongFile.FromJson(SongFile.ToJson(data), "test");

        // Two sounds are kept: the shared one once, plus the different sound that reuses id "a".
        Assert.Equal(2, data.Sounds.Count);
        // Loading restores the sharing as one object, not two equal copies.
        Assert.Same(loaded.Channels[1].Sound, loaded.Channels[2].Sound);
        // Roots 57, 57, 45 show that the second "a" was not merged into the first.
        Assert.Equal([57, 57, 45], loaded.Channels.Skip(1).Select(c => c.Sound!.RootMidi));
    }

    [Fact]
    public void TheAutosaveReadsBackWithItsNameAndABrokenOneReadsAsNone()
    {
        // A fresh root has no autosave yet, which reads as null rather than throwing.
        Assert.Null(SongFile.ReadAutosave());
        var song = Rich();

        // The snapshot carries the name "Tune" alongside the song.
        SongFile.WriteAutosave(SongFile.Snapshot(song, "Tune"));

        var (read, name) = SongFile.ReadAutosave()!.Value;
        Assert.Equal("Tune", name);
        Assert.Equal(Json(song), Json(read));
        // The autosave is cut off mid-value, and reading that truncated JSON yields null instead
        // of an exception.
        File.WriteAllText(SongFile.AutosavePath, "{\"Version\":1,\"Bpm\":");
        Assert.Null(SongFile.ReadAutosave());
    }

    [Fact]
    public void ASongFileOfAnotherVersionIsRefused()
    {
        SongFile.Save("old", Rich());
        string path = Path.Combine(root, "old.json");
        // Rewrites only the version field, relying on Version being the first property in the
        // saved text.
        File.WriteAllText(path, File.ReadAllText(path).Replace("{\"Version\":1,", "{\"Version\":2,"));

        var e = Assert.Throws<InvalidDataException>(() => SongFile.Load("old"));
        // The message names the song in quotes.
        Assert.Contains("'old'", e.Message);
    }

    [Fact]
    public void AHandEditedSongIsHeldToWhatTheAppCanPlay()
    {
        // Values written into the data record as a hand edit would: a meter top of 5, a negative
        // fade in, a 600 s fade out, and chain entries 7 and -1 that name no section.
        var data = SongFile.Snapshot(Rich()) with { MeterTop = 5, FadeInSec = -5, FadeOutSec = 600, Chain = [7, -1] };
        // Octave 12, volume -1, a place of two coordinates and an effect name that does not exist.
        data.Tracks[1] = data.Tracks[1] with { Octave = 12, Volume = -1, Place = [0, 1], Visual = "NoSuchPicture" };
        // The first section loses every lane.
        data.Sections[0] = data.Sections[0] with { Lanes = [] };
        // A lane of 100 bars, which loads as 64.
        data.Sections[1].Lanes[0] = data.Sections[1].Lanes[0] with { Bars = 100 };

        var song = SongFile.FromJson(SongFile.ToJson(data), "edited");

        // The meter falls back to common time, fade in rises to 0 and fade out drops to 60
        // seconds.
        Assert.Equal((Meter.Common, 0.0, 60.0), (song.Meter, song.FadeInSec, song.FadeOutSec));
        var melody = song.Channels[1];
        // Octave 12 becomes 7 and volume -1 becomes 0; the two-coordinate place and the unknown
        // visual both become null.
        Assert.Equal((7, 0f, null, null), (melody.Octave, melody.Volume, melody.Place, melody.Visual));
        Assert.Equal(song.Sections, song.Chain);   // no entry of the chain names a section: each plays once
        Assert.Equal((4, 0), (song.Chain[0].Tracks[1].Bars, song.Chain[0].Tracks[1].Notes.Count));   // a lane it lacks is an empty one
        Assert.Equal(64, song.Chain[1].Tracks[1].Bars);
    }

    [Fact]
    public void TheStartupSongIsTheShippedIntroWithLibrarySounds()
    {
        var song = SongFile.LoadIntro();

        Assert.Equal("Intro", song.Chain[0].Name);   // not the sample it falls back on
        Assert.Equal(4, song.Channels.Count(c => !c.IsClick));
        // File names of the bundled library sounds.
        var files = Pipeline.Library().Select(e => e.File).ToHashSet();
        // A channel's SoundName is a prefix and a library file name joined by a colon; the part
        // after the colon must be one of the library's files.
        Assert.All(song.Channels.Where(c => !c.IsClick), c => Assert.Contains(c.SoundName.Split(':')[1], files));
        // As loaded, the intro's channels still need their library sounds filled in.
        Assert.True(MidiSong.NeedsSounds(song));
    }
}
