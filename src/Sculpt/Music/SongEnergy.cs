using System;

namespace Sculpt.Music {

  // How much is being played, and where it is going, over the whole song.
  //
  // The level comes out of the notes themselves rather than being given by the author:
  // how many tracks play in each section, how dense they are, and how hard they are hit.
  public sealed class SongEnergy {
    public enum Phase : byte { Steady, Building, Drop, Breakdown, Ending }

    public struct State {
      public Phase Phase;
      public float Energy;          // 0 empty .. 1 the busiest thing in the song
      public float NextEnergy;      // what is next
      public float ToNextBeats;
      public float Progress;
      // The section of the song the position is in, and the one after it.
      public int Place, Next;
      public double PlaceStart, PlaceLen;
      public int BeatsPerBar;
    }

    float[] energy = Array.Empty<float>();
    double[] lens = Array.Empty<double>(), starts = Array.Empty<double>();
    long rev = -1;
    Song song;
    double total;

    void Ensure(MusicSession s) {
      // The section count is checked because the chain can change length without the revision
      // moving.
      if (rev == s.Revision && ReferenceEquals(song, s.Song) && energy.Length == s.Song.Chain.Count) return;
      rev = s.Revision;
      song = s.Song;
      var chain = s.Song.Chain;
      int n = chain.Count;
      energy = new float[n];
      lens = new double[n];
      starts = new double[n];
      var notes = new float[n];        // how many tracks play
      var dens = new float[n];         // how many notes a beat
      var loud = new float[n];         // how hard they are hit, times the track volume
      // The floors keep the divisions below finite when a song has no playing tracks, which gives
      // every section energy 0.
      float maxN = 1e-3f, maxD = 1e-3f, maxV = 1e-3f;
      double t = 0;
      for (int p = 0; p < n; p++) {
        lens[p] = s.Song.LengthOf(chain[p]);
        starts[p] = t;
        t += lens[p];
        foreach (var tr in chain[p].Tracks) {
          if (tr.IsClick || tr.Mute || tr.Notes.Count == 0) continue;
          double len = tr.LengthBeats(s.Song.BeatsPerBar);
          if (len <= 0) continue;
          notes[p]++;
          dens[p] += (float)(tr.Notes.Count / len);
          float v = 0;
          foreach (var note in tr.Notes) v += note.Velocity;
          // Average velocity of the track scaled by its volume, summed over tracks, so more tracks
          // are also louder.
          loud[p] += v / tr.Notes.Count * tr.Volume;
        }
        maxN = MathF.Max(maxN, notes[p]);
        maxD = MathF.Max(maxD, dens[p]);
        maxV = MathF.Max(maxV, loud[p]);
      }
      total = t;
      for (int p = 0; p < n; p++) {
        // Relative to the busiest part of this song, not every song the same.
        energy[p] = 0.35f * notes[p] / maxN + 0.35f * dens[p] / maxD + 0.3f * loud[p] / maxV;
      }
    }

    public State At(MusicSession s, double beat) {
      Ensure(s);
      var st = new State { Phase = Phase.Steady, Place = -1, Next = -1, ToNextBeats = float.MaxValue, BeatsPerBar = Math.Max(1, s.Song.BeatsPerBar) };
      int n = energy.Length;
      if (n == 0 || total <= 0 || double.IsNaN(beat)) return st;
      int bpb = Math.Max(1, s.Song.BeatsPerBar);
      int p, next, prev;
      double start, len;
      if (s.SongMode) {
        // In song mode this is a position down the whole line, and it stays on the last
        // section past its end (ToNextBeats goes negative there).
        p = n - 1;
        // The small margin puts a beat exactly at a boundary into the next section.
        for (int i = 0; i < n; i++) if (beat < starts[i] + lens[i] - 1e-9) { p = i; break; }
        start = starts[p];
        len = lens[p];
        next = p + 1 < n ? p + 1 : -1;
        prev = p - 1;
      } else if (s.Flow) {
        // On the whole line, looping, starting from FlowFrom.
        int from = ((s.FlowFrom % n) + n) % n;
        // Folds the beat into one pass of the line, with negative beats held at 0; start keeps the
        // skipped whole passes so PlaceStart stays absolute.
        double at0 = Math.Max(0, beat), cycles = Math.Floor(at0 / total) * total, at = at0 - cycles;
        double pos = 0;
        p = from;
        start = cycles;
        for (int i = 0; i < n; i++) {
          int q = (from + i) % n;
          if (at < pos + lens[q] - 1e-9) { p = q; start = cycles + pos; break; }
          pos += lens[q];
        }
        len = lens[p];
        next = (p + 1) % n;
        prev = (p - 1 + n) % n;
      } else {
        // Only the section being edited, looping on itself.
        p = Math.Clamp(s.Song.EditIndex, 0, n - 1);
        len = lens[p];
        // Start of the current repeat: a 16 beat section at beat 37 starts at 32.
        start = len > 0 ? Math.Floor(Math.Max(0, beat) / len) * len : 0;
        st.Place = p;
        st.Next = p;
        st.Energy = st.NextEnergy = energy[p];
        st.PlaceStart = start;
        st.PlaceLen = len;
        st.ToNextBeats = (float)(start + len - beat);
        st.Progress = len > 0 ? (float)((beat - start) / len) : 0;
        return st;
      }
      st.Place = p;
      st.Next = next;
      st.PlaceStart = start;
      st.PlaceLen = len;
      st.Energy = energy[p];
      st.NextEnergy = next >= 0 ? energy[next] : 0;
      st.ToNextBeats = (float)(start + len - beat);
      st.Progress = len > 0 ? (float)((beat - start) / len) : 0;
      float ePrev = prev >= 0 ? energy[prev] : energy[p];
      // The order sets precedence: an ending wins over a build, a build over a drop, a drop over a
      // breakdown.
      if (s.SongMode && next < 0 && st.ToNextBeats <= 2 * bpb) st.Phase = Phase.Ending;
      else if (next >= 0 && st.NextEnergy > st.Energy * 1.25f + 0.05f && st.ToNextBeats <= 2 * bpb) st.Phase = Phase.Building;
      else if (prev >= 0 && beat - start < 1 && st.Energy > ePrev * 1.25f + 0.05f) st.Phase = Phase.Drop;
      else if (prev >= 0 && st.Energy < ePrev * 0.65f) st.Phase = Phase.Breakdown;
      return st;
    }

    // True when this section is noticeably busier than the one before it.
    public bool IsDrop(MusicSession s, int p) {
      Ensure(s);
      int n = energy.Length;
      if ((uint)p >= (uint)n) return false;
      int prev = s.SongMode ? p - 1 : (p - 1 + n) % n;
      // A single section in looping mode is its own predecessor and is never a drop.
      return prev >= 0 && prev != p && energy[p] > energy[prev] * 1.25f + 0.05f;
    }
  }
}
