namespace Sculpt.Music;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObtaRen.Model;

/// <summary>
/// A song on disk - a JSON page in the user's Songs folder, one per song: the tempo, key, scale
/// and meter, every sound the song uses, each channel's place in the world, volume, octave,
/// visual, mute and solo, and the bars and notes of every section. The sections play in the
/// order of the chain.
/// </summary>
public static class SongFile
{
    private const string Ext = ".json";
    public static string? RootOverride;
    /// <summary>Which layout the file is in. Version 1 is the file with sections of lanes.</summary>
    public const int Version = 1;
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };
    /// <summary>
    /// A note as it is kept on disk: all made of plain values so it round-trips into JSON, with
    /// its beat, pitch, velocity and length.
    /// </summary>
    public sealed record NoteData(double Beat, int Midi, float Velocity, double Length = 0);

    /// <summary>
    /// One channel on disk: its sound and settings, and for the click its bars and the notes of
    /// its grid, so a song is one file and the whole of it can be handed on.
    /// </summary>
    public sealed record TrackData(
        bool IsClick,
        string? Name,
        string? SoundName,
        string? SoundId,
        int Octave,
        bool Mute,
        bool Solo,
        float Volume,
        float[]? Place,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Bars = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<NoteData>? Notes = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Visual = null);

    /// <summary>One lane in a section: its own length in bars, and the notes of its grid.</summary>
    public sealed record LaneData(int Bars, List<NoteData> Notes);

    /// <summary>
    /// One section: a name, a colour, and its lanes, one per input channel in order.
    /// The click's bars and grid, and everything that is not to do with a single section, live
    /// once at the top.
    /// </summary>
    public sealed record SectionData(string Name, int Colour, List<LaneData> Lanes);

    /// <summary>Everything of the song: the tempo, key, scale and meter, the sounds, the
    /// channels, the sections and the order they play in, and which section is open for editing.</summary>
    public sealed record SongData(
        int Version,
        double Bpm,
        int KeyRoot,
        ScaleKind Scale,
        bool Snap,
        double SnapBeats,
        int MeterTop,
        int MeterBottom,
        double FadeInSec,
        double FadeOutSec,
        Dictionary<string, Sound> Sounds,
        List<TrackData> Tracks,
        List<SectionData> Sections,
        List<int> Chain,
        int Edit,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Minor = false,
        bool? PitchShortNotes = null);

    /// <summary>
    /// The sounds a song names, keyed by id, with the object shared between the channels that
    /// use the same one. When cloning, the sounds written out are copies, so the snapshot stays
    /// independent of the song it was taken from.
    /// </summary>
    private sealed class SoundTable(bool clone)
    {
        /// <summary>
        /// Sounds written to the file, keyed by id; each id maps to the song's own sound, or a copy
        /// of it when cloning.
        /// </summary>
        public readonly Dictionary<string, Sound> ById = new();
        /// <summary>
        /// Caches each sound object's id by reference, so a sound already seen returns its id
        /// without being compared again.
        /// </summary>
        private readonly Dictionary<Sound, string> byRef = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Caches each sound's comparison key by reference, so SampleKey is worked out at most once
        /// per sound object.
        /// </summary>
        private readonly Dictionary<Sound, string> keys = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// The first sound object seen under each id, kept uncloned, so later sounds are compared
        /// against the song's own objects.
        /// </summary>
        private readonly Dictionary<string, Sound> originals = new();

        public string IdOf(Sound s)
        {
            // A sound object met before keeps the id it was given the first time, even if its Id
            // has changed since.
            if (byRef.TryGetValue(s, out var known)) return known;
            var id = s.Id ?? Sound.NewId();
            // An id already held by a different sound: reuse the id of an equal sound if there is
            // one, else take a fresh id so the two never share one entry.
            if (originals.TryGetValue(id, out var taken) && !Same(taken, s))
                id = originals.FirstOrDefault(kv => Same(kv.Value, s)).Key ?? Sound.NewId();
            // Only the first sound under an id is written; an equal sound reaching an existing id
            // points at that entry.
            if (!originals.ContainsKey(id))
            {
                originals[id] = s;
                ById[id] = clone ? s.Clone() : s;
            }
            byRef[s] = id;
            return id;
        }

        // One sound under two ids is the same sound, compared the way the song file stores it.
        private bool Same(Sound a, Sound b)
            => ReferenceEquals(a, b) || Key(a) == Key(b);

        /// <summary>
        /// The key is worked out once per sound object and kept, since Same may compare one sound
        /// against every entry.
        /// </summary>
        private string Key(Sound s)
            => keys.TryGetValue(s, out var key) ? key : keys[s] = MusicSession.SampleKey(s);
    }

    /// <summary>
    /// RootOverride, when set, moves every saved song there.
    /// </summary>
    public static string Root => RootOverride
        ?? Path.Combine(PlatformPaths.UserFolder(), "Songs");

    /// <summary>Every song in the user's folder, by name.</summary>
    public static IReadOnlyList<string> List()
    {
        try
        {
            // No folder yet means no songs, not an error.
            if (!Directory.Exists(Root)) return [];
            return Directory.GetFiles(Root, "*" + Ext)
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => n != null)
                .Select(n => n!)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            // A folder that can't be listed reads as empty, so the caller never sees the
            // exception.
            return [];
        }
    }

    /// <summary>A free name for a new song of your own: "#S1" the first time, counting on when
    /// that's taken, checked against every song of yours already made.</summary>
    public static string NextName()
    {
        // Taken names are checked without regard to case, matching how List sorts them.
        var taken = List().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Ends because the set is finite: at worst it stops one past the number of songs.
        for (var n = 1; ; n++)
            if (!taken.Contains("#S" + n)) return "#S" + n;
    }

    public static bool Exists(string name) => File.Exists(PathOf(name));
    private static string PathOf(string name)
        => Path.Combine(Root, UserLibrary.Clean(name) + Ext);

    /// <summary>Remove a saved song. False if there was nothing to remove.</summary>
    public static bool Delete(string name)
    {
        var path = PathOf(name);
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    /// <summary>Save a snapshot of the song as 'name', in its one location in the user's folder.
    /// Returns the name it was saved under.</summary>
    public static string Save(string name, Song song)
    {
        // The cleaned name is what the file is called and what is returned, so the caller learns
        // the name actually used.
        name = UserLibrary.Clean(name);
        Directory.CreateDirectory(Root);
        // The whole file is written in one call; a failure part way leaves this one song's file as
        // it ended up.
        File.WriteAllText(PathOf(name), ToJson(Snapshot(song)));
        return name;
    }

    /// <summary>
    /// A snapshot of the song as plain values, every note and sound, ready to be written
    /// out as JSON. Sounds the channels share are kept as only one copy, so a sound that is in
    /// two channels loads as the one sound for both. Taking the snapshot does not change the song.
    /// </summary>
    public static SongData Snapshot(Song song, string? name = null, bool cloneSounds = false)
    {
        var sections = song.Sections;
        var sounds = new SoundTable(cloneSounds);
        var click = song.Click;
        var tracks = song.Channels.Select(ch =>
        {
            // Only the click carries bars and notes in its track; the other channels' grids are
            // written per section in LanesOf.
            var kept = ch.IsClick ? click : null;
            return new TrackData(
                ch.IsClick,
                ch.Name,
                ch.SoundName,
                ch.IsClick || ch.Sound == null ? null : sounds.IdOf(ch.Sound),
                ch.Octave,
                ch.Mute,
                ch.Solo,
                ch.Volume,
                ch.Place is { } p ? [p.X, p.Y, p.Z] : null,
                kept?.Bars,
                kept != null ? NotesOf(kept) : null,
                ch.Visual is { } v ? v.ToString() : null);
        }).ToList();
        // Lanes are written in channel order with the click left out, so lane i belongs to the
        // i-th non-click channel when read back.
        var sectionData = sections.Select(sec => new SectionData(sec.Name, sec.Colour, LanesOf(sec))).ToList();
        return new SongData(
            Version, song.Bpm, song.KeyRoot, song.Scale, song.Snap, song.SnapBeats,
            song.Meter.Top, song.Meter.Bottom, song.FadeInSec, song.FadeOutSec, sounds.ById, tracks, sectionData,
            song.Chain.Select(s => sections.IndexOf(s)).ToList(), song.EditIndex, name, song.Minor,
            song.PitchShortNotes);
    }

    /// <summary>A track's notes as they are kept on disk: their beats, pitches, velocities and lengths.</summary>
    private static List<NoteData> NotesOf(Track t)
        => t.Notes.Select(n => new NoteData(n.Beat, n.Midi, n.Velocity, n.Length)).ToList();

    /// <summary>A section's lanes in order, the click left out.</summary>
    private static List<LaneData> LanesOf(Section sec)
        => sec.Tracks.Where(t => !t.IsClick).Select(t => new LaneData(t.Bars, NotesOf(t))).ToList();

    /// <summary>The notes as they are kept on disk, back into notes, in the order they were kept.</summary>
    private static List<Note> NotesFrom(List<NoteData>? d) => (d ?? [])
        .Select(n => new Note { Beat = n.Beat, Midi = n.Midi, Velocity = n.Velocity,
                                Length = System.Math.Max(0, n.Length) })
        .ToList();

    /// <summary>
    /// A single section as plain values, in the same form Snapshot writes it.
    /// </summary>
    public static SectionData SnapshotSection(Section sec) => new(sec.Name, sec.Colour, LanesOf(sec));

    /// <summary>
    /// Bars are held to 1..64, the same range FromJson uses, so a lane read from a bad file still
    /// has a usable length.
    /// </summary>
    public static (int Bars, List<Note> Notes) LaneOf(LaneData d)
        => (System.Math.Clamp(d.Bars, Track.MinBars, Track.MaxBars), NotesFrom(d.Notes));

    /// <summary>
    /// Compact, with enums written as their names, so a renumbered enum does not change what a
    /// saved song means.
    /// </summary>
    public static string ToJson(SongData data) => JsonSerializer.Serialize(data, Json);

    /// <summary>Where the song is kept between launches: one fixed place in the user's folder,
    /// or under the root override when one is set.</summary>
    public static string AutosavePath => RootOverride is null
        ? Path.Combine(PlatformPaths.UserFolder(), "Autosave", "song.json")
        : Path.Combine(RootOverride, "Autosave", "song.json");

    /// <summary>Write the song's JSON down where the autosave is kept.</summary>
    public static void WriteAutosave(SongData data)
    {
        var path = AutosavePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written to a side file first and then moved over the old one, so a crash mid-write
        // leaves the last autosave whole.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, ToJson(data));
        File.Move(tmp, path, true);
    }

    /// <summary>The autosaved song and the name it had, or null when there is none, or it
    /// can't be read.</summary>
    public static (Song Song, string? Name)? ReadAutosave()
    {
        // Any failure is logged and reads as no autosave, so a broken file never stops the app
        // from starting.
        try
        {
            if (!File.Exists(AutosavePath)) return null;
            var json = File.ReadAllText(AutosavePath);
            // Parsed once here only for the name; FromJson parses the same text again to build the
            // song.
            var d = JsonSerializer.Deserialize<SongData>(json, Json);
            return (FromJson(json, "autosave"), d?.Name);
        }
        catch (System.Exception ex)
        {
            StereoKit.Log.Err("Could not read the autosaved song: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Read the song from the file it's saved as in the user's folder, every channel with
    /// its sound, place and settings, the sections as they were made and the order they play in.
    /// </summary>
    public static Song Load(string name) => FromJson(File.ReadAllText(PathOf(name)), name);

    /// <summary>The names of the sample songs the app carries.</summary>
    public static IReadOnlyList<string> Samples() => SampleSongs.All.Select(s => s.Name).ToList();

    /// <summary>
    /// The names of the song files the app ships as resources, sorted.
    /// </summary>
    public static IReadOnlyList<string> Shipped()
        => typeof(SongFile).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(ShippedPrefix, System.StringComparison.Ordinal)
                        && n.EndsWith(Ext, System.StringComparison.OrdinalIgnoreCase))
            .Select(n => n[ShippedPrefix.Length..^Ext.Length])
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    private const string ShippedPrefix = "songs/";
    /// <summary>
    /// The song the app opens with. Absent, a sample plays in its place.
    /// </summary>
    public const string IntroName = "intro";

    /// <summary>The text of a song the app carries, or null.</summary>
    private static string? ShippedJson(string name)
    {
        // Resource names take the form "songs/" + name + ".json", the same shape Shipped strips
        // back off.
        using var stream = typeof(SongFile).Assembly.GetManifestResourceStream(ShippedPrefix + name + Ext);
        if (stream is null) return null;
        using var read = new StreamReader(stream);
        return read.ReadToEnd();
    }

    /// <summary>The intro the app opens with, or the first sample when the app carries none
    /// (or the file can't be read).</summary>
    public static Song LoadIntro()
    {
        // Any failure in the intro falls through to the first sample, so startup always has a
        // song.
        try
        {
            using var stream = typeof(SongFile).Assembly
                .GetManifestResourceStream(ShippedPrefix + IntroName + Ext);
            if (stream is not null)
            {
                using var read = new StreamReader(stream);
                return FromJson(read.ReadToEnd(), IntroName);
            }
            StereoKit.Log.Warn("The startup song \"" + IntroName + "\" isn't in the app (Songs\\" + IntroName + Ext + "): playing a sample instead");
        }
        catch (System.Exception ex)
        {
            StereoKit.Log.Err("Could not read the intro song: " + ex.Message);
        }
        // Assumes SampleSongs.All holds at least one song.
        return LoadSample(SampleSongs.All[0].Name);
    }

    /// <summary>Set the autosaved song aside, a copy kept in case a reset went the wrong
    /// way. No file, or one that could not be copied, no copy.</summary>
    public static void SetAsideAutosave()
    {
        try
        {
            // The copy overwrites any earlier one, so only the most recent aside copy is kept.
            if (!File.Exists(AutosavePath)) return;
            var to = Path.Combine(Path.GetDirectoryName(AutosavePath)!, "song-before-reset.json");
            File.Copy(AutosavePath, to, true);
        }
        catch (System.Exception ex)
        {
            StereoKit.Log.Err("Could not set the autosave aside: " + ex.Message);
        }
    }

    /// <summary>The sample song named 'name'.</summary>
    public static Song LoadSample(string name)
        => FromJson((SampleSongs.All.FirstOrDefault(s => s.Name == name)
            ?? throw new FileNotFoundException($"No sample song '{name}'."))
            .Json, name);

    /// <summary>A song file the app shipped, straight to a song.</summary>
    public static Song LoadShipped(string name)
        => FromJson(ShippedJson(name)
            ?? throw new FileNotFoundException($"No song '{name}' in the app."), name);

    /// <summary>
    /// Read a song in the JSON of its kind, a song of your own or one of the bundled ones;
    /// <paramref name="name"/> only for what to tell a reader of a bad song about.
    /// </summary>
    public static Song FromJson(string json, string name)
    {
        // JSON that reads as null is taken as an unreadable song.
        var data = JsonSerializer.Deserialize<SongData>(json, Json)
            ?? throw new InvalidDataException($"'{name}' could not be read.");
        // Only the current version with at least one channel and one section is read; anything
        // else is refused whole rather than half loaded.
        if (data.Version != Version || data.Tracks is not { Count: > 0 } || data.Sections is not { Count: > 0 })
            throw new InvalidDataException(
                $"'{name}' is in an older song format that this version of ElmeZo doesn't read.");

        // Each value is held to a range so a hand-edited file can't give a song values the app
        // can't play.
        var song = new Song
        {
            Meter = Meter.Of(data.MeterTop, data.MeterBottom),
            Bpm = data.Bpm,
            KeyRoot = ((data.KeyRoot % 12) + 12) % 12,
            Minor = data.Minor,
            Scale = data.Scale,
            Snap = data.Snap,
            SnapBeats = data.SnapBeats,
            FadeInSec = System.Math.Clamp(double.IsFinite(data.FadeInSec) ? data.FadeInSec : 0, 0, Song.MaxFadeSec),
            FadeOutSec = System.Math.Clamp(double.IsFinite(data.FadeOutSec) ? data.FadeOutSec : 0, 0, Song.MaxFadeSec),
            PitchShortNotes = data.PitchShortNotes ?? true,
        };
        // The channels: the click first, then the others with their sounds, place and settings.
        Track? clickTrack = null;
        // Channels keep the file's order, except the click, which is moved to the front.
        foreach (var d in data.Tracks)
        {
            Sound? sound = null;
            if (!d.IsClick && d.SoundId != null && data.Sounds != null
                && data.Sounds.TryGetValue(d.SoundId, out var kept))
            {
                // The sound takes its key from the table, so the id it is saved under next time
                // matches this file.
                kept.Id = d.SoundId;
                sound = kept;
            }
            var isClick = d.IsClick;
            var ch = new Channel
            {
                IsClick = isClick,
                Name = isClick ? "Click" : d.Name ?? "",
                SoundName = d.SoundName ?? "",
                Sound = isClick ? null : sound,
                // A sculpted source over an empty frame analysis, so the channel has something to play.
                Source = isClick || sound == null
                    ? null
                    : new Sculpted(new ObtaRen.Analysis.FrameAnalysis(), sound, sound.RootMidi),
                Octave = System.Math.Clamp(d.Octave, Track.MinOctave, Track.MaxOctave),
                Mute = d.Mute,
                Solo = d.Solo,
                Volume = System.Math.Clamp(d.Volume, 0, Track.MaxVolume),
                Place = d.Place is { Length: 3 } p && p.All(float.IsFinite) ? new System.Numerics.Vector3(p[0], p[1], p[2]) : null,
                Visual = isClick || d.Visual == null || !System.Enum.TryParse<VisEffect>(d.Visual, true, out var v) ? null : v,
            };
            if (ch.IsClick)
            {
                // The click, once: its bars and its notes, shared by every section. A second
                // click in the file is dropped.
                if (clickTrack == null)
                {
                    // A click missing its bars gets 1.
                    clickTrack = new Track { Channel = ch, Bars = System.Math.Clamp(d.Bars ?? 1, Track.MinBars, Track.MaxBars),
                        Notes = NotesFrom(d.Notes) };
                    song.Channels.Insert(0, ch);
                }
            }
            else
            {
                song.Channels.Add(ch);
            }
        }
        var sections = new List<Section>();
        // The non-click channels in file order; lane i of each section is matched to inputs[i].
        var inputs = song.Channels.Where(c => !c.IsClick).ToList();
        foreach (var d in data.Sections)
        {
            var sec = new Section { Name = d.Name ?? "", Colour = d.Colour };
            // Every section shares the one click track object, so editing the click in one section
            // changes it in all.
            if (clickTrack != null) sec.Tracks.Add(clickTrack);
            for (var i = 0; i < inputs.Count; i++)
            {
                // A section with fewer lanes than channels gets empty 4-bar lanes for the rest;
                // extra lanes are ignored.
                var lane = d.Lanes != null && i < d.Lanes.Count ? d.Lanes[i] : null;
                sec.Tracks.Add(new Track
                {
                    Channel = inputs[i],
                    Bars = System.Math.Clamp(lane?.Bars ?? 4, Track.MinBars, Track.MaxBars),
                    Notes = NotesFrom(lane?.Notes),
                });
            }
            sections.Add(sec);
        }
        // The order the song plays in; with none that fits, every section once, in order.
        song.Chain.Clear();
        // Indices that point at no section, such as the -1 Snapshot writes for a missing one, are
        // dropped.
        foreach (var i in data.Chain ?? [])
            if (i >= 0 && i < sections.Count) song.Chain.Add(sections[i]);
        // A chain left empty plays every section once, in order, so a song always has something to
        // play.
        if (song.Chain.Count == 0) song.Chain.AddRange(sections);
        // Taken as stored, with no range check against the sections.
        song.EditIndex = data.Edit;
        return song;
    }
}
