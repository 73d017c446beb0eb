using System.Collections.Generic;
using System.Numerics;
using ObtaRen.Model;

namespace Sculpt.Music;

/// <summary>
/// IMMUTABLE snapshot of a song arrangement. A new edit makes a NEW record
/// rather than mutating the old one, so a reader (the audio thread) can render
/// from a snapshot it holds without locking.
/// </summary>
/// <param name="Repeat">Loop length in beats — each segment recurs every Repeat beats. 0 = no looping.</param>
/// <param name="End">Position in beats where playback stops (+∞ = no end).</param>
/// <param name="Segments">Gap-free, ordered loop arrangement; each segment plays its own set of tracks (indices into Tracks). null = flat song (every track plays its pattern throughout).</param>
/// <param name="FadeIn">Seconds of whole-song gain ramp from 0 at the start. 0 = no fade.</param>
/// <param name="FadeOut">Seconds of ramp to silence ending at End. 0 = hard stop at End.</param>
public sealed record SongState(
	double Bpm,
	TrackState[] Tracks,
	Segment[]?     Segments             = null,
	double         Repeat               = 0,
	double         End                  = double.PositiveInfinity,
	double         FadeIn               = 0,
	double         FadeOut              = 0,
	bool           PitchShortNotes      = false)
{
	public static readonly SongState Empty = new(90, System.Array.Empty<TrackState>());

	/// <summary>Mix buses: for every track the index of its bus, and for every bus
	/// the first track playing into it. Tracks sharing a non-negative Bus share a
	/// bus; a track with a negative Bus gets its own.</summary>
	public (int[] busOfTrack, TrackState[] busTracks) Buses => _buses;

	readonly (int[] busOfTrack, TrackState[] busTracks) _buses = MakeBuses(Tracks);
	readonly TrackState[] _tracks = Tracks;

	public TrackState[] Tracks
	{
		get => _tracks;
		init { _tracks = value; _buses = MakeBuses(value); }
	}

	static (int[] busOfTrack, TrackState[] busTracks) MakeBuses(TrackState[] tracks)
	{
		var busOfTrack = new int[tracks.Length];
		var busTracks = new List<TrackState>();
		var busIndex = new Dictionary<int, int>();
		for (int ti = 0; ti < tracks.Length; ti++)
		{
			int bus = tracks[ti].Bus;
			// Only non-negative Bus values are looked up and recorded, so every negative-Bus track
			// falls through and gets a fresh bus.
			if (bus >= 0 && busIndex.TryGetValue(bus, out int existing))
			{
				busOfTrack[ti] = existing;
			}
			else
			{
				busOfTrack[ti] = busTracks.Count;
				if (bus >= 0) busIndex[bus] = busTracks.Count;
				// The first track reaching a bus represents it in busTracks, so busOfTrack values
				// are dense indices from 0 to busTracks.Count-1.
				busTracks.Add(tracks[ti]);
			}
		}
		return (busOfTrack, busTracks.ToArray());
	}

	/// <summary>Occurrence <paramref name="j"/>'s beat for a note at beat-in-period
	/// <paramref name="noteBeat"/> under position anchor <paramref name="s0"/>.</summary>
	/// <param name="j">Occurrence index.</param>
	public static double At(double s0, double noteBeat, double j, double length)
		=> s0 + (noteBeat + j * length);

	/// <summary>Every note OCCURRENCE (track, note, beat) whose play beat is in
	/// [lo, hi), sorted by beat: each of a note's loop iterations is its own occurrence.</summary>
	public IEnumerable<(int track, NoteState note, double beat)> Occurrences(double lo, double hi)
	{
		// Allocates; tick paths use OccurrencesInto with a reused list.
		var list = new List<(int, NoteState, double)>();
		OccurrencesInto(lo, hi, list);
		// OrderBy is a stable sort, so occurrences on the same beat stay in generation order.
		return System.Linq.Enumerable.OrderBy((System.Collections.Generic.IEnumerable<(int track, NoteState note, double beat)>)list, x => x.beat);
	}

	/// <summary>Occurrences in [lo, hi) appended into a caller-owned list (cleared
	/// first) in generation order (segments → notes → k — NOT time order;
	/// sort by beat when order matters).</summary>
	public void OccurrencesInto(double lo, double hi, List<(int track, NoteState note, double beat)> list)
	{
		// Clearing first lets one list be reused on every tick without leftover entries.
		list.Clear();
		if (Segments == null)
		{
			for (int ti = 0; ti < Tracks.Length; ti++)
			{
				var t = Tracks[ti];
				// A zero or negative period would divide by zero above and loop forever, so such
				// tracks produce no occurrences.
				if (t.LengthBeats <= 0) continue;
				foreach (var n in t.Notes)
				{
					// firstK may be negative, so a flat song repeats its patterns backward as well
					// as forward, with no bound at beat 0. For lo=10, n.Beat=1, LengthBeats=4 it
					// gives floor(9/4)=2, beat 9, which is skipped, then beat 13.
					double firstK = System.Math.Floor((lo - n.Beat) / t.LengthBeats);
					for (double k = firstK;; k++)
					{
						double beat = n.Beat + k * t.LengthBeats;
						if (beat >= hi) break;
						if (beat >= lo) list.Add((ti, n, beat));
					}
				}
			}
			return;
		}
		foreach (var seg in Segments)
		{
			// With Repeat 0 only ks=0 runs, so each segment plays once at its own Start.
			double kLowS = Repeat > 0 ? System.Math.Floor((lo - seg.Start) / Repeat) : 0;
			double kHiS = Repeat > 0 ? System.Math.Floor((hi - seg.Start) / Repeat) : 0;
			for (double ks = kLowS; ks <= kHiS; ks++)
			{
				double s0 = seg.Start + ks * Repeat;
				// Skips iterations whose span [s0, s0+Length) misses the window. kHiS can land on
				// an iteration starting exactly at hi, and this drops it.
				if (s0 >= hi || s0 + seg.Length <= lo) continue;
				foreach (int ti in seg.Tracks)
				{
					var t = Tracks[ti];
					if (t.LengthBeats <= 0) continue;
					foreach (var n in t.Notes)
						// Occurrence beats are n.Beat + k×LengthBeats for integer k ≥ 0, monotonic —
						// so start at the first k that can land in [lo, hi) instead of walking
						// k from 0 and skipping past lo.
						for (double k = System.Math.Max(0.0, System.Math.Floor((lo - s0 - n.Beat) / t.LengthBeats));
							 n.Beat + k * t.LengthBeats < seg.Length - 1e-9; k++)
						{
							double beat = At(s0, n.Beat, k, t.LengthBeats);
							if (beat >= hi) break;
							if (beat >= lo) list.Add((ti, n, beat));
						}
				}
			}
		}
	}
}

/// <summary>One sub-loop of the arrangement: (start, length) in beats, playing
/// its own set of tracks (indices into SongState.Tracks).</summary>
public sealed record Segment(
	double Start,
	double Length,
	int[]  Tracks);

public sealed record TrackState(
	int          Id,
	bool         Mute,
	float        Volume,
	double       LengthBeats,
	SoundBank    Bank,
	NoteState[]  Notes,
	bool         IsClick,
	bool         Solo = false,
	float        Pan = 0,      // -1 L .. +1 R — this stem's stereo position
	Vector3      Place = default,
	HoldMode     Hold = HoldMode.Off,
	int          Bus = -1);    // mix bus (negative = own bus)

/// <summary>A single note: its beat within the track's period, pitch, velocity,
/// silence before it, and length (0 = default).</summary>
public readonly record struct NoteState(
	double Beat,
	int    Midi,
	float  Velocity,
	double SilentBefore,
	double Length = 0);
