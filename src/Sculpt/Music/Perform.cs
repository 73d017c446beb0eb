using System;
using System.Collections.Generic;
using ObtaRen.Model;

// How the notes of a track are shaped when they are shown.
//
// Given one note, this answers:
//   - is it part of a run, a leap, a repeat, a chord?  (TrackLook.NoteInfo)
//   - is it on the downbeat, at the start or end of a phrase, accented?  (TrackLook.NoteInfo)
//   - how much silence is there after it?  (NoteContext)
//   - how busy is the song around it?  (SongEnergy)
namespace Sculpt.Music {

  // Whatever belongs to one shown shape, decided once when it is shown rather than every
  // frame.  Sizes, counts and lifetimes are multipliers.
  public struct NoteContext {
    public bool Known;
    public TrackLook.NoteInfo Info;
    // Nothing sounds within the gap after it, or the gap is 4 beats or more.
    public bool SilenceAhead, BusyAhead;
    public float GapAfterSec;
    public float Steady;
    public float SizeK, CountK, LifeK;
    public SongEnergy.State Energy;

    public static NoteContext None => new NoteContext { SizeK = 1, CountK = 1, LifeK = 1 };
  }

  // What one track sounds like, as a whole.
  //
  // Everything here is worked out once per track version and then memoised.
  public sealed class TrackLook {
    public sealed class Table {
      public ObtaRen.Model.Sound Sound;
      public int NoteCount;
      public double Length;
      public NoteInfo[] Notes = System.Array.Empty<NoteInfo>();
      public readonly Dictionary<Note, int> Index = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
      public long Revision = -1;

      // How busy it is, and how even: 0 when the gaps vary wildly, 1 when they are all
      // the same.  Overlap is the size of the biggest chord.
      public float PerBeat, Steady, Overlap;
      // The fraction of strikes that have more than one note.
      public float Chords;
      // How long each note is held against the gap to the next strike: about 1 when it
      // rings until the next, less when cut short, up to 2 when held over.
      public float Legato;
      public bool Truncated, Stretched;
      // What was struck: the height of it, whether it keeps jumping, whether it comes back
      // to where it was, how the loudness moves, and a hash of the pattern.
      public int Low = 60, High = 60;
      public float Leaps, Repeats;
      public bool Alternating;
      public float Trend;
      public long Pattern;
      // Size, count and lifetime multipliers, from PerBeat.
      public float SizeK = 1, CountK = 1, LifeK = 1;
    }

    // Everything about one note that does not move while it is on screen.
    public struct NoteInfo {
      public float GapAfter, GapBefore;
      public int ChordSize;
      // The other notes of its chord, as semitones above the lowest: at most four.
      public int I1, I2, I3, I4;
      public int Interval;
      // Its place in a run of steps the same way each time; 0 when it is not part of one.
      public int RunPos, RunDir;
      public bool Downbeat, PhraseStart, PhraseEnd, Accent;
      // Where the next note starts - where this one stops ringing if it is left alone.
      public double NextBeat;
    }

    readonly Dictionary<int, Table> tables = new();

    public void Clear() => tables.Clear();

    // Rebuilt when the track changes, or when the sound does.
    public Table Of(MusicSession s, Track t, float soundBeats) {
      if (!tables.TryGetValue(t.Id, out var tab)) tables[t.Id] = tab = new Table();
      // The note count is compared too, since adding or removing notes may not move the session
      // revision.
      if (tab.Revision == s.Revision && ReferenceEquals(tab.Sound, t.Sound) && tab.NoteCount == t.Notes.Count) return tab;
      Build(tab, t, s.Song.BeatsPerBar, soundBeats);
      tab.Revision = s.Revision;
      tab.Sound = t.Sound;
      return tab;
    }

    static void Build(Table tab, Track t, int beatsPerBar, float soundBeats) {
      var notes = t.Notes;
      int n = notes.Count;
      tab.NoteCount = n;
      tab.Index.Clear();
      tab.Length = t.LengthBeats(beatsPerBar);
      // The array is reused when the count matches; every entry is rewritten below.
      if (tab.Notes.Length != n) tab.Notes = new NoteInfo[n];
      if (n == 0 || tab.Length <= 0) {
        tab.PerBeat = 0;
        tab.SizeK = tab.CountK = tab.LifeK = 1;
        return;
      }
      double len = tab.Length;

      // Order, and which chord each note belongs to: notes within 0.05 beats of each
      // other are one strike however they are written.
      var order = new int[n];
      for (int i = 0; i < n; i++) { order[i] = i; tab.Index[notes[i]] = i; }
      Array.Sort(order, (a, b) => notes[a].Beat.CompareTo(notes[b].Beat));
      var chordOf = new int[n];
      var beats = new List<double>();
      var mids = new List<int>();
      var sizes = new List<int>();
      foreach (var i in order) {
        var note = notes[i];
        // Compared with the first note of the strike, not the last, so a strike cannot creep
        // forward in 0.05 steps.
        if (beats.Count == 0 || note.Beat - beats[^1] > 0.05) {
          beats.Add(note.Beat);
          mids.Add(note.Midi);
          sizes.Add(0);
        }
        int c = beats.Count - 1;
        chordOf[i] = c;
        sizes[c]++;
        // The strike is keyed by its lowest note; intervals and chord members are measured up from
        // it.
        mids[c] = Math.Min(mids[c], note.Midi);
      }
      int k = beats.Count;
      var gap = new double[k];
      for (int i = 0; i < k; i++) {
        // The last strike wraps to the first one of the next loop, so a track of beats 0, 1 and 3
        // in 4 beats gives gaps 1, 2 and 1.
        double d = (i + 1 < k ? beats[i + 1] : beats[0] + len) - beats[i];
        // Strikes that coincide, or a single strike, get the whole track length as their gap, so
        // no gap is ever zero and later divisions stay finite.
        gap[i] = d > 1e-6 ? d : len;
      }
      var sorted = (double[])gap.Clone();
      Array.Sort(sorted);
      // The upper median for an even count; phrase starts and ends are measured against it.
      double median = sorted[k / 2], mean = 0;
      foreach (var d in gap) mean += d;
      mean /= k;
      double spread = 0;
      foreach (var d in gap) spread += (d - mean) * (d - mean);
      // One minus the coefficient of variation: gaps of 1 and 3 give mean 2, deviation 1, so
      // Steady is 0.5.
      tab.Steady = (float)Math.Clamp(1 - Math.Sqrt(spread / k) / Math.Max(mean, 1e-3), 0, 1);
      tab.PerBeat = (float)(n / len);

      // On one beat with another note, and the biggest such group.
      int simultaneous = 0, worst = 1;
      foreach (var s in sizes) { if (s > 1) simultaneous++; worst = Math.Max(worst, s); }
      tab.Chords = (float)simultaneous / k;
      tab.Overlap = worst;

      // How long each note is left down before its slot is gone.
      double held = 0;
      bool truncated = false, stretched = false;
      foreach (var i in order) {
        double d = notes[i].Length > 0 ? notes[i].Length : soundBeats;
        // Each ratio is capped at 2, so one long held note cannot outweigh the rest; notes with no
        // length count as the sound's own length.
        held += Math.Min(2, d / Math.Max(gap[chordOf[i]], 1e-3));
        if (notes[i].Length > 0 && notes[i].Length < soundBeats * 0.7) truncated = true;
        if (notes[i].Length > soundBeats * 1.3) stretched = true;
      }
      tab.Legato = (float)(held / n);
      tab.Truncated = truncated;
      tab.Stretched = stretched;

      // Where it goes.
      int lo = int.MaxValue, hi = int.MinValue, jumps = 0, repeats = 0, reversals = 0;
      for (int i = 0; i < k; i++) {
        lo = Math.Min(lo, mids[i]);
        hi = Math.Max(hi, mids[i]);
        var d = mids[(i + 1) % k] - mids[i];
        if (Math.Abs(d) > 4) jumps++;
        if (d == 0) repeats++;
        // Counts a step that comes back on the next strike, as in 60, 64, 60; with fewer than four
        // strikes this never counts.
        if (k >= 4 && mids[(i + 2) % k] == mids[i] && d != 0) reversals++;
      }
      tab.Low = lo; tab.High = hi;
      tab.Leaps = k > 1 ? (float)jumps / k : 0;
      // A single strike counts as all repeats and no leaps.
      tab.Repeats = k > 1 ? (float)repeats / k : 1;
      tab.Alternating = k >= 4 && reversals >= k * 0.75f;

      // Which way the loudness is going: the slope of velocity over the track's length.
      double sb = 0, sm = 0, smb = 0, smm = 0;
      foreach (var note in notes) { sb += note.Beat; sm += note.Velocity; smb += note.Beat * note.Velocity; smm += note.Beat * note.Beat; }
      double vr = n * smm - sb * sb;
      // Least squares slope of velocity against beat, scaled by length so it is the change over
      // the whole track; all notes on one beat give 0.
      tab.Trend = vr > 1e-6 ? (float)((n * smb - sb * sm) / vr * len) : 0f;
      float avg = (float)(sm / n);

      // What the pattern looks like.
      long h = 1469598103934665603L;
      // FNV-1a style mixing of each note's beat, quantised to 96ths, and pitch, in time order, so
      // the same pattern always hashes the same.
      foreach (var id in order) { h = (h ^ (long)Math.Round(notes[id].Beat * 96)) * 1099511628211L; h = (h ^ notes[id].Midi) * 1099511628211L; }
      tab.Pattern = h;

      tab.SizeK = tab.PerBeat > 2 ? 0.6f : tab.PerBeat < 0.5f ? 1.3f : 1;
      tab.CountK = tab.PerBeat > 2 ? 0.5f : 1;
      tab.LifeK = tab.PerBeat > 2 ? 0.6f : tab.PerBeat < 0.5f ? 1.5f : 1;

      // Which steps are going the same way: the length of the run the previous interval
      // was part of, and which way it went.
      int post = 0, postDir = 0;
      var runPos = new int[k];
      var runDir = new int[k];
      for (int i = 1; i < k; i++) {
        int d = mids[i] - mids[i - 1], s = Math.Sign(d);
        // A step of 4 semitones or less the same way as the last extends the run; a leap or repeat
        // ends it, and a leap also leaves no direction.
        if (s != 0 && Math.Abs(d) <= 4 && s == postDir) post++;
        else { postDir = Math.Abs(d) <= 4 ? s : 0; post = postDir != 0 ? 1 : 0; }
        runPos[i] = post;
        runDir[i] = postDir;
      }

      foreach (var id in order) {
        int c = chordOf[id];
        ref var li = ref tab.Notes[id];
        li.GapAfter = (float)gap[c];
        li.GapBefore = (float)gap[(c - 1 + k) % k];
        li.ChordSize = sizes[c];
        li.I1 = li.I2 = li.I3 = li.I4 = 0;
        int slot = 0;
        foreach (var o in order) {
          // A lone note skips itself; in a chord the lowest note is skipped below because its
          // semitone count is 0, and so is any unison.
          if (chordOf[o] != c || (o == id && sizes[c] == 1)) continue;
          int semi = notes[o].Midi - mids[c];
          if (semi <= 0) continue;
          if (slot == 0) li.I1 = semi;
          else if (slot == 1) li.I2 = semi;
          else if (slot == 2) li.I3 = semi;
          else if (slot == 3) li.I4 = semi;
          slot++;
        }
        li.Interval = mids[c] - mids[(c - 1 + k) % k];
        li.RunPos = runPos[c];
        li.RunDir = runDir[c];
        // Within 0.02 of a bar line, judged on the raw beat rather than the strike's beat.
        li.Downbeat = Math.Abs(notes[id].Beat / beatsPerBar - Math.Round(notes[id].Beat / beatsPerBar)) < 0.02;
        // A gap of 2.5 times the median or more before a strike marks a phrase start, after it a
        // phrase end.
        li.PhraseStart = gap[(c - 1 + k) % k] >= median * 2.5;
        li.PhraseEnd = gap[c] >= median * 2.5;
        li.Accent = notes[id].Velocity > avg + 0.15f;
        li.NextBeat = beats[(c + 1) % k];
      }
    }

    // --- per note -----------------------------------------------------------------

    readonly List<(double, double)> spans = new();
    readonly List<double> ats = new();

    public NoteContext Context(MusicSession s, Track t, Table tab, Note note, double at, double bpm, in SongEnergy.State energy) {
      var ctx = new NoteContext {
        SizeK = tab.SizeK, CountK = tab.CountK, LifeK = tab.LifeK, Energy = energy, Steady = tab.Steady,
      };
      // A note not in the table, or a table from before notes were removed, keeps only the track
      // multipliers and Known stays false.
      if (!tab.Index.TryGetValue(note, out int i) || i >= tab.Notes.Length) return ctx;
      var info = tab.Notes[i];
      ctx.Info = info;
      ctx.Known = true;
      double beatSec = 60.0 / Math.Max(1, bpm);
      ctx.GapAfterSec = (float)(info.GapAfter * beatSec);

      // Does anything sound in the gap after it?
      double len = tab.Length;
      // Starts just past this note's own beat so it does not find itself.
      double ahead = at + 1e-6;
      s.SpansOf(t, ahead, at + info.GapAfter + 0.01, spans);
      MusicSession.AtsIn(spans, info.NextBeat, len, ahead, at + info.GapAfter + 0.01, ats);
      // A gap of 4 beats or more counts as silence even when something does sound in it.
      ctx.SilenceAhead = ats.Count == 0 || info.GapAfter >= 4f;
      // Somewhere else is busier, and there is not long to wait for it.
      ctx.BusyAhead = !ctx.SilenceAhead && energy.NextEnergy > energy.Energy + 0.15f && energy.ToNextBeats < 4f;

      // Silence ahead lets the shape linger and grow; a busier section soon after cuts it short so
      // it clears out of the way.
      if (ctx.SilenceAhead) { ctx.LifeK *= 1.6f; ctx.SizeK *= 1.2f; }
      else if (ctx.BusyAhead) { ctx.LifeK *= 0.7f; ctx.SizeK *= 0.8f; }
      if (info.PhraseEnd) ctx.LifeK *= 1.3f;
      return ctx;
    }
  }
}
