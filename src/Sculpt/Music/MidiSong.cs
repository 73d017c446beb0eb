using System.IO;
using System.Text;

namespace Sculpt.Music;

// Reads .mid files into an editable song.
public static class MidiSong
{
    // How a library sound is written in a channel's sound name: a prefix, then
    // the file. A drum gets its own prefix so its notes can be moved onto the
    // pitch of its recording once the sound is loaded.
    public const string SoundPrefix = "midi:";
    public const string DrumPrefix  = "midi-drum:";

    // The sound used where a library name can't be loaded.
    public const string FallbackFile = "basic Tone";

    // The most parts a song gets, and the shape of a section: up to four blocks
    // of four bars.
    public const int MaxTracks = 16;
    public const int BlockBars = 4;
    public const int MaxBlocksPerSection = 4;

    // ---- reading ------------------------------------------------------------

    public sealed record RawNote(long Tick, long Ticks, int Key, int Velocity, int Channel, int Program, string Track);

    // One parsed standard MIDI file, everything still in ticks. Tempo and time
    // signature arrive as events in the tracks rather than in the header; the
    // first signature and the first key are kept.
    public sealed class MidiData
    {
        public int Tpq;
        public readonly List<(long Tick, int Micros)> Tempos = new();
        public (int N, int D)? Time;
        public (int Sharps, bool Minor)? Key;
        public readonly List<RawNote> Notes = new();
        public long EndTick;
    }

    public static MidiData Read(byte[] b)
    {
        int p = 0;
        string Id()
        {
            if (p + 4 > b.Length) throw new InvalidDataException("The file ends early.");
            string s = Encoding.ASCII.GetString(b, p, 4);
            p += 4;
            return s;
        }
        int U32()
        {
            if (p + 4 > b.Length) throw new InvalidDataException("The file ends early.");
            int v = (b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3];
            p += 4;
            return v;
        }
        int U16(int q) => (b[q] << 8) | b[q + 1];

        if (b.Length < 14 || Id() != "MThd") throw new InvalidDataException("Not a MIDI file.");
        int len = U32();
        // The header may be longer than six bytes; the extra is skipped with the p += len below.
        if (len < 6 || p + len > b.Length) throw new InvalidDataException("Not a MIDI file.");
        ushort format = (ushort)U16(p);
        ushort count = (ushort)U16(p + 2);
        ushort div = (ushort)U16(p + 4);
        p += len;
        if (format > 1) throw new InvalidDataException("Only MIDI files of type 0 or 1 can be read.");
        // A set top bit means SMPTE timing, and zero ticks per quarter would divide every beat by
        // zero.
        if ((div & 0x8000) != 0 || div == 0)
            throw new InvalidDataException("MIDI files timed in SMPTE frames can't be read.");

        var data = new MidiData { Tpq = div };
        var prog = new List<(long When, int Ch, int P)>();
        var raw = new List<(long Tick, long Ticks, int Key, int Vel, int Ch, string Name)>();

        for (int trk = 0; trk < count && p + 8 <= b.Length; trk++)
        {
            string id = Id();
            int tlen = U32();
            int end = Math.Min(b.Length, p + Math.Max(0, tlen));
            // A chunk with another id is skipped and not counted as a track, so the count in the
            // header still means MTrk chunks only.
            if (id != "MTrk") { p = end; trk--; continue; }

            long t = 0;
            int run = 0;
            string name = "";
            // A track might not pair its note-ons and note-offs, and a note with no
            // end still has to sound, so the ends it never saw are closed when the
            // track does.
            var open = new Dictionary<(int Ch, int Key), Queue<(long Tick, int Vel)>>();

            int Var()
            {
                int val = 0;
                // At most four bytes are read, the longest variable-length value the format
                // allows, so a bad run of high bits can't read on past the track.
                for (int i = 0; i < 4 && p < end; i++)
                {
                    byte c = b[p++];
                    val = (val << 7) | (c & 0x7F);
                    if ((c & 0x80) == 0) break;
                }
                return val;
            }
            void Close(int ch, int key, long atT)
            {
                // Notes on one key and channel close first in, first out, so overlapping hits of
                // one key pair off in the order they began.
                if (!open.TryGetValue((ch, key), out var q) || q.Count == 0) return;
                var on = q.Dequeue();
                // A note closed at the tick it opened still gets one tick of length, so it is
                // never dropped as empty.
                raw.Add((on.Tick, Math.Max(1, atT - on.Tick), key, on.Vel, ch, name));
            }

            while (p < end)
            {
                t += Var();
                if (p >= end) break;
                int s = b[p];
                // A status byte below 0xF0 becomes the running status; a system or meta status
                // never does, so data bytes after a meta event still take the last channel status.
                if (s >= 0x80) { p++; if (s < 0xF0) run = s; }
                else if (run != 0) s = run;
                else throw new InvalidDataException("A track has an event with no status.");

                if (s == 0xFF)
                {
                    if (p >= end) break;
                    byte kind = b[p++];
                    int metaLen = Var();
                    int metaStart = p;
                    p = Math.Min(end, p + metaLen);
                    switch (kind)
                    {
                        case 3  when name.Length == 0:
                            name = Encoding.UTF8.GetString(b, metaStart, p - metaStart).Trim();
                            break;
                        case 81 when metaLen >= 3:
                            // A tempo is three big-endian bytes of microseconds per quarter note,
                            // e.g. 500000 is 120 quarters a minute.
                            data.Tempos.Add((t, (b[metaStart] << 16) | (b[metaStart + 1] << 8) | b[metaStart + 2]));
                            break;
                        case 88 when metaLen >= 2 && data.Time == null:
                            // The denominator is stored as a power of two; capping the power at 6
                            // keeps the bottom at 64 or less, e.g. a stored 2 gives 4.
                            data.Time = (b[metaStart], 1 << Math.Min(6, (int)b[metaStart + 1]));
                            break;
                        case 89 when metaLen >= 2 && data.Key == null:
                            // The key is stored as signed sharps, negative for flats, and a mode
                            // byte of 1 for minor.
                            data.Key = ((sbyte)b[metaStart], b[metaStart + 1] == 1);
                            break;
                    }
                    continue;
                }
                if (s == 0xF0 || s == 0xF7)
                {
                    int n = Var();
                    p = Math.Min(end, p + n);
                    continue;
                }
                int ch2 = s & 0x0F, kind2 = s & 0xF0;
                int d0 = p < end ? b[p] : 0;
                // Program change and channel pressure carry one data byte; every other channel
                // event carries two.
                int dataBytes = kind2 is 0xC0 or 0xD0 ? 1 : 2;
                int d1 = dataBytes == 2 && p + 1 < end ? b[p + 1] : 0;
                p += dataBytes;
                // A note-on with velocity zero is a note-off, so it closes a note rather than
                // opening one.
                if (kind2 == 0x90 && d1 > 0)
                {
                    if (!open.TryGetValue((ch2, d0), out var q)) open[(ch2, d0)] = q = new();
                    q.Enqueue((t, d1));
                }
                else if (kind2 == 0x80 || kind2 == 0x90) Close(ch2, d0, t);
                else if (kind2 == 0xC0) prog.Add((t, ch2, d0));
            }
            // Notes still open when the track ends are closed at the track's last tick.
            foreach (var ((ch2, key), q) in open)
                while (q.Count > 0) Close(ch2, key, t);
            data.EndTick = Math.Max(data.EndTick, t);
            p = end;
        }

        // Program changes, so a note takes the instrument sounding when it starts,
        // or the channel's first one where none was set before it.
        prog.Sort((a, c) => a.When.CompareTo(c.When));
        foreach (var n in raw.OrderBy(n => n.Tick))
        {
            int pr = 0;
            bool seen = false;
            foreach (var v in prog)
            {
                if (v.Ch != n.Ch) continue;
                // The channel's first program also covers notes before it, and any later program
                // at or before the note's tick replaces it, so the one in force when the note
                // starts wins.
                if (v.When <= n.Tick || !seen) { pr = v.P; seen = true; }
                // The list is sorted by tick, so the first change after the note ends the search.
                if (v.When > n.Tick) break;
            }
            data.Notes.Add(new RawNote(n.Tick, n.Ticks, n.Key, n.Vel, n.Ch, pr, n.Name));
        }
        return data;
    }

    // ---- instrument mapping ---------------------------------------------------

    // One General MIDI program mapped onto the library the editor understands.
    public readonly record struct Part(string Name, string File, bool Drum);

    // General MIDI programs, counted from 0, family by family onto the built-in
    // sounds.
    public static Part PitchedPart(int program) => program switch
    {
        // The pianos.
        <= 7 => new("Piano", "inst Keys", false),
        // Celesta, glockenspiel, music box and tubular bells.
        8 or 9 or 10 or 14 => new("Bells", "inst Bell", false),
        // Vibraphone, marimba and xylophone.
        >= 11 and <= 13 => new("Marimba", "inst Marimba", false),
        // Dulcimer.
        15 => new("Pluck", "basic Pluck", false),
        // The organs.
        <= 23 => new("Organ", "basic Square", false),
        // The guitars.
        <= 31 => new("Guitar", "basic Pluck", false),
        // The basses.
        <= 39 => new("Bass", "inst Synth bass", false),
        45 => new("Pizzicato", "basic Pluck", false),
        46 => new("Harp", "basic Pluck", false),
        47 => new("Timpani", "inst Synth bass", false),
        // The bowed strings and the string ensembles.
        <= 51 => new("Strings", "inst Strings", false),
        52 or 54 => new("Choir", "inst Choir aah", false),
        53 => new("Voice", "inst Choir ooh", false),
        // Orchestra hit.
        55 => new("Hit", "inst Brass", false),
        // The brass.
        <= 63 => new("Brass", "inst Brass", false),
        // The saxophones.
        <= 67 => new("Sax", "inst Brass", false),
        // The reeds and the pipes.
        <= 79 => new("Flute", "inst Flute", false),
        <= 87 => new("Lead", "inst Lead", false),
        <= 95 => new("Pad", "inst Pad", false),
        <= 103 => new("Synth FX", "basic Swell", false),
        // The ethnic instruments.
        <= 111 => new("Pluck", "basic Pluck", false),
        // The pitched percussion.
        <= 119 => new("Perc", "inst Marimba", false),
        // The sound effects.
        _ => new("Effects", "fx Bloop", false)
    };

    // A channel-nine note is keyed by hand, so it is matched on which key does
    // what rather than on an instrument. Any key not listed is a click.
    public static Part DrumPart(int key) => key switch
    {
        35 or 36           => new("Kick",  "kit Kick", true),
        37                 => new("Rim",   "beatbox Rimshot", true),
        38 or 40           => new("Snare", "kit Snare", true),
        39                 => new("Clap",  "beatbox Clap", true),
        42 or 44           => new("Hat",   "kit Hat", true),
        46                 => new("Open hat", "beatbox Hat open", true),
        41 or 43 or 45 or 47 or 48 or 50
                           => new("Tom",   "beatbox Tom", true),
        49 or 52 or 55 or 57
                           => new("Crash", "beatbox Crash", true),
        51 or 53 or 59     => new("Ride",  "beatbox Hat closed", true),
        54 or 69 or 70 or 82
                           => new("Shaker", "beatbox Shaker", true),
        56                 => new("Cowbell", "beatbox Cowbell", true),
        >= 60 and <= 68    => new("Bongo", "beatbox Bongo", true),
        _ => new("Perc", "beatbox Tongue click", true)
    };

    // ---------------------------------------------------------------------------

    public static IEnumerable<string> FilesUsed() =>
        Enumerable.Range(0, 128).Select(p => PitchedPart(p).File)
            .Concat(Enumerable.Range(0, 128).Select(k => DrumPart(k).File))
            .Append(FallbackFile)
            .Distinct();

    private sealed class Group
    {
        public Part Part;
        public readonly List<Note> Notes = new();
        public readonly HashSet<string> From = new();
        public double MedianMidi => Notes.Count == 0 ? 60 : Notes.Select(n => (double)n.Midi).OrderBy(x => x).ElementAt(Notes.Count / 2);
    }

    public readonly record struct Result(string Json, string Summary, int Tracks, int Notes, int Bars);

    // The whole of it, start to finish: read the given .mid files, quantise them to
    // a grid, pick every part its instrument off the library, cut the song into
    // sections of four-bar blocks, and hand back the song file's JSON rather than a
    // Song, so nothing here also has to know about the editor's own state.
    public static Result Build(IEnumerable<(string Name, byte[] Bytes)> files, string songName)
    {
        var failed = new List<string>();
        var parsed = new List<(string Name, MidiData Data)>();
        foreach (var (name, bytes) in files)
        {
            try { parsed.Add((name, Read(bytes))); }
            catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentException) // a half-written or truncated file: skipped, and named back below
            { failed.Add(name + ": " + ex.Message); }
        }
        if (parsed.Count == 0)
            throw new InvalidDataException(failed.Count > 0
                ? "None of the MIDI files could be read (" + string.Join("; ", failed) + ")."
                : "There are no MIDI files in that folder.");
        if (parsed.All(r => r.Data.Notes.Count == 0)) throw new InvalidDataException("The MIDI files have no notes.");

        // One shared meter, tempo and key for every part, taken from whichever
        // file actually says so.
        var headerTime = parsed.Select(r => r.Data.Time).FirstOrDefault(t => t.HasValue) ?? (4, 4);
        var meter = Meter.Of(headerTime.N, headerTime.D);
        // Beats are counted in the meter's own unit: a dotted quarter in a
        // compound meter, else the bottom note; common time and a meter that
        // isn't valid stay in quarters.
        double scale = meter.Compound ? 1.5 : 4.0 / meter.Bottom;
        // Common time keeps quarter-note beats even though its bottom is 4, and an invalid meter
        // can't be trusted to scale.
        if (!meter.Valid || meter == Meter.Common) scale = 1;
        // The tempo is in quarters a minute, so dividing by the scale turns it into the meter's
        // own beats, e.g. 180 quarters in 6/8 becomes 120 dotted-quarter beats.
        double bpm = Math.Round(TypicalQpm(parsed.FirstOrDefault(r => r.Data.Tempos.Count > 0).Data ?? parsed[0].Data) / scale, 2);
        // Most MIDI files are exported at a whole BPM, so a value right at one is
        // taken as that, not as a coincidence in the tenths.
        if (Math.Abs(bpm - Math.Round(bpm)) < 0.06) bpm = Math.Round(bpm);
        bpm = Math.Clamp(bpm, 20, 300);

        // Group by part, so every track that maps onto one part shares one
        // editable part and one channel.
        var groups = new Dictionary<string, Group>();
        foreach (var (name, data) in parsed)
        {
            // Ticks per beat in the meter's unit, e.g. 480 ticks per quarter in 6/8 gives 720
            // ticks per dotted quarter.
            double tpb = data.Tpq * scale;
            foreach (var n in data.Notes)
            {
                var part = n.Channel == 9 ? DrumPart(n.Key) : PitchedPart(n.Program);
                // Parts are keyed by name, so tracks, files and drum keys that map onto one name
                // share one group.
                if (!groups.TryGetValue(part.Name, out var g)) groups[part.Name] = g = new Group { Part = part };
                g.From.Add(name);
                double beat = Grid(n.Tick / tpb);
                // Lengths to the nearest quarter beat, at least one; a drum hit has none.
                double len = part.Drum ? 0 : Math.Max(0.25, Math.Round(n.Ticks / tpb * 4) / 4);
                // Velocity is kept off zero, so even the softest note still sounds.
                g.Notes.Add(new Note { Beat = beat, Midi = n.Key, Velocity = Math.Clamp(n.Velocity / 127f, 0.05f, 1), Length = len });
            }
        }
        foreach (var g in groups.Values) Dedup(g.Notes);
        NameTheKick(groups, meter.BeatsPerBar);
        var list = groups.Values.Where(g => g.Notes.Count > 0).ToList();

        // The part limit is for editing, not for the music, so a track that would
        // go over it is folded into the nearest part of its kind rather than
        // dropped quietly: its notes are real.
        while (list.Count > MaxTracks) MergeSmallest(list);

        // Drums first in kit order, the busier first where two share a place,
        // then the other parts from low to high.
        string[] drumOrder = ["Kick", "Snare", "Clap", "Rim", "Hat", "Open hat", "Ride", "Crash", "Tom"];
        int drumRank(Group g) { int i = Array.IndexOf(drumOrder, g.Part.Name); return i < 0 ? 99 : i; }
        list = list.Where(g => g.Part.Drum).OrderBy(drumRank).ThenByDescending(g => g.Notes.Count)
            .Concat(list.Where(g => !g.Part.Drum).OrderBy(g => g.MedianMidi)).ToList();

        // Key from whichever file names it, else guessed from the notes.
        var key = parsed.Select(r => r.Data.Key).FirstOrDefault(k => k.HasValue);
        int root; bool minor;
        if (key.HasValue)
        {
            var (sharps, isMinor) = key.Value;
            // Each sharp moves the major root up a fifth, seven semitones, e.g. two sharps give 14
            // mod 12, root 2; the double mod keeps flats positive.
            int fifths = ((sharps * 7) % 12 + 12) % 12;
            // The relative minor lies nine semitones above the major root.
            root = isMinor ? (fifths + 9) % 12 : fifths;
            minor = isMinor;
        }
        else (root, minor) = GuessKey(list.Where(g => !g.Part.Drum).SelectMany(g => g.Notes));

        // The bar count runs through the bar holding the last note; the small epsilon keeps a note
        // right on a bar line from falling back a bar.
        int bars = Math.Max(1, (int)Math.Floor(list.SelectMany(g => g.Notes).Max(x => x.Beat) / meter.BeatsPerBar + 1e-9) + 1);

        var song = new Song
        {
            Meter = meter,
            Bpm = bpm,
            KeyRoot = root,
            Minor = minor,
            Scale = ScaleKind.Major,
            Snap = true,
            SnapBeats = meter.Sixteenth,
        };
        song.Chain.Clear();

        // The click track comes first, muted.
        var click = Song.NewClick(meter.BeatsPerBar);
        click.Mute = true;
        song.Channels.Add(click.Channel);

        var chans = new List<Channel>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < list.Count; i++)
        {
            var g = list[i];
            string name = g.Part.Name;
            // A second part with the same name gets a number, e.g. "Tom 2", compared without case.
            for (int n = 2; !names.Add(name); n++) name = $"{g.Part.Name} {n}";
            var ch = new Channel
            {
                Name = name,
                SoundName = (g.Part.Drum ? DrumPrefix : SoundPrefix) + g.Part.File,
                Octave = g.Part.Drum ? 4 : Math.Clamp((int)Math.Round(g.MedianMidi) / 12 - 1, 1, 7),
                Volume = 0.8f,
                Place = MusicSession.Slot(i),
            };
            chans.Add(ch);
            song.Channels.Add(ch);
        }

        // Four-bar blocks, each keyed by its notes in every part, so a section can
        // be made of up to four of them and a repeat can be found.
        int bar = 0, blocks = (bars + BlockBars - 1) / BlockBars;
        var keys = Enumerable.Range(0, blocks).Select(blk =>
        {
            double b0 = blk * BlockBars * meter.BeatsPerBar, bz = b0 + BlockBars * meter.BeatsPerBar;
            var sb = new StringBuilder();
            for (int j = 0; j < list.Count; j++)
            {
                sb.Append('|');
                foreach (var ev in list[j].Notes.Where(n => n.Beat >= b0 - 1e-9 && n.Beat < bz - 1e-9).OrderBy(n => n.Beat).ThenBy(n => n.Midi))
                    sb.Append($"{ev.Beat - b0:0.####},{ev.Midi},{ev.Velocity:0.###},{ev.Length:0.####};");
            }
            return sb.ToString();
        }).ToList();

        var sections = new List<(Section Sec, List<string> Keys)>();
        var anchors = new HashSet<string>();
        while (bar < blocks)
        {
            // A run of blocks that matches an earlier section's keys, in order,
            // reuses that section outright in the chain.
            var reuse = sections.FirstOrDefault(s => s.Keys.Count <= blocks - bar && s.Keys.Select((k, j) => k == keys[bar + j]).All(x => x));
            if (reuse.Sec != null)
            {
                song.Chain.Add(reuse.Sec);
                bar += reuse.Keys.Count;
                continue;
            }

            int n = 1;
            anchors.Add(keys[bar]);
            // A new section grows while its next block is one not seen before and
            // is not where an earlier section starts.
            while (n < MaxBlocksPerSection && bar + n < blocks && !anchors.Contains(keys[bar + n]) && !sections.Any(s => s.Keys[0] == keys[bar + n])) { anchors.Add(keys[bar + n]); n++; }

            // The last section can be shorter than its blocks, e.g. 10 bars leave 2 bars for the
            // third block.
            int len = Math.Min(n * BlockBars, bars - bar * BlockBars);
            var sec = new Section { Colour = sections.Count % Song.SectionColours.Length };
            sec.Tracks.Add(click);
            double b0 = bar * BlockBars * meter.BeatsPerBar, bz = b0 + len * meter.BeatsPerBar;
            foreach (var (g, ch) in list.Zip(chans))
            {
                var take = g.Notes.Where(x => x.Beat >= b0 - 1e-9 && x.Beat < bz - 1e-9).Select(x => new Note
                    { Beat = Math.Round(x.Beat - b0, 6), Midi = x.Midi, Velocity = x.Velocity, Length = x.Length }).OrderBy(x => x.Beat).ThenBy(x => x.Midi).ToList();
                sec.Tracks.Add(new Track { Channel = ch, Bars = len, Notes = take });
            }
            ShortenLoops(sec, len, meter.BeatsPerBar);
            sections.Add((sec, keys.GetRange(bar, n)));
            song.Chain.Add(sec);
            bar += n;
        }

        // The first section is the intro, and a last section played only once,
        // at the end, the outro.
        for (int i = 0; i < sections.Count; i++)
        {
            var sec = sections[i].Sec;
            // An outro needs at least three sections, must end the chain, and must appear in it
            // only once.
            string via = i == 0 && sections.Count > 1 ? "Intro" : i == sections.Count - 1 && sections.Count > 2 && song.Chain[^1] == sec && song.Instances(sec) == 1 ? "Outro" : "Part";
            sec.Name = song.UniqueName(via, sec);
        }
        song.EditIndex = 0;
        song.EnsureChannels();

        // The file is composed through SongFile rather than a new writer, so the
        // JSON this produces loads back the same way a saved song does.
        var snap = SongFile.Snapshot(song, songName, false);

        int notes = list.Sum(g => g.Notes.Count);
        string summary = $"{songName}: {parsed.Count} MIDI file(s), {list.Count} track(s), {notes} notes, {bars} bars, {bpm:0.##} BPM {meter}, {song.KeyName}"
            + (failed.Count > 0 ? $" ({failed.Count} file(s) couldn't be read)" : "");
        return new Result(SongFile.ToJson(snap), summary, list.Count, notes, bars);
    }

    // The song's typical tempo in quarter notes a minute: the median of its
    // tempos, each weighted by the ticks it holds, taken from the lowest up.
    private static double TypicalQpm(MidiData d)
    {
        if (d.Tempos.Count == 0) return 120;
        var tempos = d.Tempos.OrderBy(x => x.Tick).ToList();
        // With no events after the last tempo, it still holds at least one tick.
        long end = Math.Max(d.EndTick, tempos[^1].Tick + 1);
        var share = new Dictionary<double, long>();
        for (int i = 0; i < tempos.Count; i++)
        {
            long until = i + 1 < tempos.Count ? tempos[i + 1].Tick : end;
            // Tempos within a hundredth of each other share one bucket, and a zero tempo is read
            // as one microsecond.
            double qpm = Math.Round(60_000_000.0 / Math.Max(1, tempos[i].Micros), 2);
            share[qpm] = share.GetValueOrDefault(qpm) + Math.Max(0, until - tempos[i].Tick);
        }
        long total = share.Values.Sum(), seen = 0;
        foreach (var (qpm, ticks) in share.OrderBy(x => x.Key))
        {
            seen += ticks;
            // Buckets are walked from slowest up, so the first to reach half of all ticks is the
            // weighted median.
            if (seen >= total / 2) return qpm;
        }
        return share.Keys.First();
    }

    // On a 4 division grid when that leaves the note at least as close, a 3 one
    // when it does not, so triplets keep their place.
    private static double Grid(double beat)
    {
        double four = Math.Round(beat * 4) / 4, three = Math.Round(beat * 3) / 3;
        // Ties and near ties go to the quarter grid.
        return Math.Round(Math.Abs(beat - four) <= Math.Abs(beat - three) + 1e-6 ? four : three, 6);
    }

    private static void Dedup(List<Note> notes)
    {
        // Quantising two notes onto one grid line on one key makes them the same
        // note, so they are merged, keeping the louder velocity and the longer
        // length, rather than stacking.
        var held = new Dictionary<(long Tick, int Key), Note>();
        foreach (var n in notes)
        {
            // Notes are matched at 1/48 of a beat, which holds both quarter and third divisions
            // exactly, e.g. beat 1/3 becomes 16.
            var slot = ((long)Math.Round(n.Beat * 48), n.Midi);
            // The first note kept is changed in place, so later duplicates only raise its velocity
            // and length.
            if (!held.TryGetValue(slot, out var kept)) { held[slot] = n; continue; }
            kept.Velocity = Math.Max(kept.Velocity, n.Velocity);
            kept.Length = Math.Max(kept.Length, n.Length);
        }
        notes.Clear();
        notes.AddRange(held.Values.OrderBy(n => n.Beat).ThenBy(n => n.Midi));
    }

    // If no drum part came out as the kick, the drum part that best keeps to the
    // beat is taken for one: at least eight notes, four in five of them on a
    // whole beat, and most beats of its span struck. Hats, cymbals and the
    // shaker are never it.
    private static void NameTheKick(Dictionary<string, Group> groups, int beatsPerBar)
    {
        if (groups.ContainsKey("Kick")) return;
        Group? kick = null;
        double best = 0;
        foreach (var g in groups.Values)
        {
            if (!g.Part.Drum || g.Part.Name is "Hat" or "Open hat" or "Ride" or "Crash" or "Shaker") continue;
            if (g.Notes.Count < 8) continue;
            var starts = g.Notes.Select(n => n.Beat).ToList();
            // A drum part with too many notes off the whole beat is never taken for the kick.
            double onGrid = starts.Count(b => Math.Abs(b - Math.Round(b)) < 1e-6) / (double)starts.Count;
            if (onGrid < 0.8) continue;
            var distinct = starts.Where(b => Math.Abs(b - Math.Round(b)) < 1e-6).Select(b => (long)Math.Round(b)).Distinct().ToList();
            // The span counts both end beats, e.g. notes from beat 0 to beat 7 give a span of 8.
            double span = starts.Max() - starts.Min() + 1;
            double coverage = distinct.Count / span;
            if (coverage < 0.6) continue;
            // Weighted by the note count, so a busy part outranks a sparse one
            // that keeps to the beat as well.
            double score = coverage * g.Notes.Count;
            if (score > best) { best = score; kick = g; }
        }
        if (kick == null) return;
        // The group is moved under the "Kick" key, so the rename keeps the dictionary keyed by
        // part name.
        groups.Remove(kick.Part.Name);
        kick.Part = new Part("Kick", "kit Kick", true);
        groups["Kick"] = kick;
    }

    // Folds the smallest part into the nearest one of its kind (drum or not),
    // else into the largest, so no notes are lost over the part limit.
    private static void MergeSmallest(List<Group> list)
    {
        var small = list.OrderBy(g => g.Notes.Count).First();
        var kin = list.Where(g => g != small && g.Part.Drum == small.Part.Drum)
                .OrderBy(g => Math.Abs(g.MedianMidi - small.MedianMidi)).FirstOrDefault()
            ?? list.Where(g => g != small).OrderByDescending(g => g.Notes.Count).First();
        kin.Notes.AddRange(small.Notes);
        // Dedup keys by grid position only, so the merged notes are sorted first to keep its
        // output ordered.
        kin.Notes.Sort((a, b) => a.Beat != b.Beat ? a.Beat.CompareTo(b.Beat) : a.Midi.CompareTo(b.Midi));
        Dedup(kin.Notes);
        list.Remove(small);
    }

    // A track that repeats one 1, 2, 4 or 8 bar phrase right through the section
    // is cut down to that phrase: the first window is compared note for note
    // against every following one, so a fill in one place is never flattened.
    // If that leaves every track shorter than the section, the busiest is written
    // out again to the section's full length.
    private static void ShortenLoops(Section sec, int bars, int beatsPerBar)
    {
        var real = sec.Tracks.Where(t => !t.IsClick).ToList();
        if (real.Count == 0) return;
        foreach (var t in real.Where(x => x.Notes.Count > 0))
        {
            foreach (int p in new[] { 1, 2, 4, 8 })
            {
                // A loop must be shorter than the section and divide it evenly, e.g. a 4-bar
                // section tries 1 and 2 bars only.
                if (p >= bars || bars % p != 0) continue;
                double period = p * beatsPerBar;
                var ref0 = t.Notes.Where(n => n.Beat < period - 1e-9).Select(n => rp(n, 0)).OrderBy(x => x).ToList();
                // A window with no notes never counts as a loop, so an empty opening can't shorten
                // a track.
                bool same = ref0.Count > 0;
                for (int k = 1; same && k < bars / p; k++)
                {
                    same = t.Notes.Where(n => n.Beat >= k * period - 1e-9 && n.Beat < (k + 1) * period - 1e-9).Select(n => rp(n, k * period)).OrderBy(x => x).SequenceEqual(ref0);
                }
                if (!same) continue;
                t.Notes = t.Notes.Where(n => n.Beat < period - 1e-9).ToList();
                t.Bars = p;
                break;
            }
        }
        // If every track was shortened, the busiest is written out again, so the section keeps its
        // full length.
        if (real.Max(t => t.Bars) < bars)
        {
            var full = real.OrderByDescending(t => t.Notes.Count).First();
            // The looped length divides the section, so whole repeats fill it exactly.
            int times = bars / full.Bars;
            double len = full.Bars * beatsPerBar;
            full.Notes = Enumerable.Range(0, times).SelectMany(k => full.Notes.Select(n => new Note
            {
                Beat = n.Beat + k * len, Midi = n.Midi, Velocity = n.Velocity, Length = n.Length,
            })).ToList();
            full.Bars = bars;
        }
    }

    // Krumhansl-Schmuckler key finding: the notes' pitch classes, weighted by
    // length, are correlated against the major and minor profiles at every root,
    // and the best fit wins.
    private static (int Root, bool Minor) GuessKey(IEnumerable<Note> notes)
    {
        double[] major = [6.35, 2.23, 3.48, 2.33, 4.38, 4.09, 2.52, 5.19, 2.39, 3.66, 2.29, 2.88];
        double[] minor = [6.33, 2.68, 3.52, 5.38, 2.60, 3.53, 2.54, 4.75, 3.98, 2.69, 3.34, 3.17];
        var h = new double[12];
        // Pitch classes are kept in 0 to 11 even for a negative key, and a drum-length note still
        // counts a quarter beat.
        foreach (var n in notes) h[((n.Midi % 12) + 12) % 12] += Math.Max(0.25, n.Length);
        if (h.Sum() <= 0) return (0, false);
        double Corr(double[] prof, int root)
        {
            double hm = h.Average(), pm = prof.Average(), num = 0, da = 0, db = 0;
            for (int i = 0; i < 12; i++)
            {
                // Rotating the notes by the root lines the candidate tonic up with the first entry
                // of each profile.
                double x = h[(i + root) % 12] - hm, y = prof[i] - pm;
                num += x * y; da += x * x; db += y * y;
            }
            // The product is floored so a flat histogram gives no division by zero.
            return num / Math.Sqrt(Math.Max(1e-12, da * db));
        }
        // Ties keep the first found: the lower root, and major before minor.
        var best = (0, false);
        double bestCorr = double.NegativeInfinity;
        for (int root = 0; root < 12; root++)
        {
            double cm = Corr(major, root), cn = Corr(minor, root);
            if (cm > bestCorr) { bestCorr = cm; best = (root, false); }
            if (cn > bestCorr) { bestCorr = cn; best = (root, true); }
        }
        return best;
    }

    // ---- loading the sound behind a track ------------------------------------

    public static bool NeedsSounds(Song song) => song.Channels.Any(c => !c.IsClick && c.Sound == null && IsLibraryName(c.SoundName));

    private static bool IsLibraryName(string s) => s.StartsWith(SoundPrefix, StringComparison.Ordinal) || s.StartsWith(DrumPrefix, StringComparison.Ordinal);

    // Loads the sound behind every library track, falling back on the basic tone
    // where a name can't be loaded, and returns how many were filled.
    public static int FillSounds(Song song, Func<string, Sculpted> load, Func<string, string> nameOf)
    {
        int n = 0;
        foreach (var ch in song.Channels)
        {
            if (ch.IsClick || ch.Sound != null || !IsLibraryName(ch.SoundName)) continue;
            // A drum's notes are all moved onto the pitch of its recording, so
            // every hit plays the sample as it was recorded.
            bool drum = ch.SoundName.StartsWith(DrumPrefix, StringComparison.Ordinal);
            string file = ch.SoundName[(drum ? DrumPrefix : SoundPrefix).Length..];
            Sculpted s;
            try { s = load(file); }
            // A name the library no longer carries: the fallback instead.
            catch (Exception) { file = FallbackFile; s = load(file); }
            ch.Sound = s.Sound;
            ch.Source = s;
            // The library prefix is replaced by the loaded file's own name, so the channel isn't
            // taken for a library name again.
            ch.SoundName = nameOf(file);
            if (drum)
            {
                int root = s.Sound.RootMidi;
                foreach (var t in song.Sections.SelectMany(sec => sec.Tracks).Where(t => t.Channel == ch))
                    foreach (var nn in t.Notes) nn.Midi = root;
                ch.Octave = Track.OctaveOf(s.Sound);
            }
            n++;
        }
        return n;
    }

    /// <summary>
    /// A note's key relative to a window start; rounding keeps floating error from splitting two
    /// equal windows.
    /// </summary>
    internal static string rp(Note n, double shift) => $"{Math.Round(n.Beat - shift, 6)},{n.Midi},{n.Velocity:0.###},{n.Length:0.####}";
}
