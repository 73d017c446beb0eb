/*
 * Two-hand timeline stretching, plus the Stretch, Cut and Crop time edits. Each frame,
 * PinchStretch turns pinches into per-hand grabs; StretchWith does the same for pinch positions
 * the caller supplies. UpdateMarkers may then turn a lone grab into a loop marker. Once both hands
 * hold, StretchFrame takes over. On the first two-hand frame it fixes a time span and a snapshot
 * of the sound. Every later frame rebuilds the result from that snapshot with Stretch, so ratios
 * never compound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StereoKit;
using ObtaRen.Model;
using Sound = ObtaRen.Model.Sound;

namespace Sculpt;

public sealed partial class Sculptor
{
	Sound? PinchStretch(Sound sound, SculptureView view, out bool pinching)
	{
		pinching = false;
		// The && binds before the ||. So this exits whenever the mode isn't Timeline, and also on
		// a flat screen with no ghost hands. Any grab is dropped here without going through
		// Released.
		if (SK.ActiveDisplayMode == DisplayMode.Flatscreen && Ghost == null || Mode != EditMode.Timeline)
		{
			stretchFrom = null;
			grabs[0] = grabs[1] = null;
			return null;
		}
		// Marks grabs created this frame. UpdateMarkers uses it to tell a fresh lone grab, which
		// becomes a loop marker, from one carried over.
		var fresh = new bool[2];
		for (int h = 0; h < 2; h++)
		{
			// Ghost hands replace real input: index 0 fills the right slot and 1 the left, the
			// same order as the real-hand branch.
			if (Ghost != null)
			{
				var ghost = Ghost[h];
				if (!ghost.Tracked || !ghost.Pinched) Released(h);
				else if (grabs[h] is { } g) g.At = ghost.PinchPt;
				else if (ghost.JustPinched && Reaches(view.Bounds, ghost.PinchPt, GrabReach))
				{
					// A grab records the clamped time under the pinch only when it starts. Later
					// frames just move At, so the span chosen in StretchFrame depends on where
					// each pinch began.
					grabs[h] = new Grab { Time = Math.Clamp(view.XToTime(ghost.PinchPt.x), 0, sound.DurationSec), At = ghost.PinchPt, StartX = ghost.PinchPt.x };
					fresh[h] = true;
				}
			}
			else
			{
				var handed = h == 0 ? Handed.Right : Handed.Left;
				var hand = Input.Hand(handed);
				if (!hand.IsTracked || !hand.IsPinched)
				{
					Released(h);
					continue;
				}
				// Pinch positions go into the local space that view.Bounds and XToTime use.
				var at = Hierarchy.ToLocal(hand.pinchPt);
				if (grabs[h] is { } g) g.At = at;
				else if (hand.IsJustPinched && !UI.IsInteracting(handed) && Reaches(view.Bounds, at, GrabReach))
				{
					grabs[h] = new Grab { Time = Math.Clamp(view.XToTime(at.x), 0, sound.DurationSec), At = at, StartX = at.x };
					fresh[h] = true;
				}
			}
		}
		if (MarkersAllowed) UpdateMarkers(sound, view, fresh);
		// Letting go with either hand ends the stretch. The next two-hand grab picks a new span
		// and a new snapshot.
		if (grabs[0] == null || grabs[1] == null) stretchFrom = null;
		foreach (var g in grabs)
		{
			if (g == null) continue;
			pinching = true;
			DrawGrab(g);
		}
		return StretchFrame(sound, view);
	}

	Sound? StretchFrame(Sound sound, SculptureView view)
	{
		if (grabs[0] is not { } a || grabs[1] is not { } b) return null;

		if (stretchFrom == null)
		{
			// The start hand is the one grabbed at the earlier time; a tie goes to the one further
			// left. It anchors spanA and the pan, while the other hand's distance from it sets the
			// ratio.
			startHand = a.Time < b.Time ? 0 : 1;
			if (a.Time == b.Time) startHand = a.At.x <= b.At.x ? 0 : 1;
			spanA = Math.Min(a.Time, b.Time);
			spanB = Math.Max(a.Time, b.Time);
			float sep = grabs[1 - startHand]!.At.x - grabs[startHand]!.At.x;
			// A span that is too short, or has no point or hit strictly inside, snaps to the
			// nearest pair of event times from NearestSpan. The hands' current separation then
			// counts as 1:1. With the hands under 1 cm apart, or crossed, the frame yields
			// nothing.
			if (spanB - spanA < SpanEps(sound) || !AnyPointBetween(sound, spanA, spanB))
			{
				if (NearestSpan(sound, spanA, spanB) is not { } span || sep < 0.01f) return null;
				(spanA, spanB) = span;
				sepStart = sep;
			}
			else sepStart = view.TimeToX(spanB) - view.TimeToX(spanA);
			stretchFrom = sound;
			a.Stretched = b.Stretched = true;
			// PanTimeTo below uses this to keep spanA at the same offset from the start hand as
			// when grabbed.
			panOffset = grabs[startHand]!.At.x - view.TimeToX(spanA);
			// NaN makes the no-movement test below fail, so the first stretch frame always
			// produces a result.
			lastSep = lastStartX = float.NaN;
		}

		var start = grabs[startHand]!;
		var end = grabs[1 - startHand]!;
		float sepNow = end.At.x - start.At.x;
		// Example: sepStart 0.1 m with the hands now 0.2 m apart gives ratio 2. A 1 s span inside
		// a 2 s sound then makes 3 s.
		double ratio = Math.Clamp(sepNow / sepStart, MinStretch, MaxStretch);
		double cap = Math.Max(MaxStretchedSec, stretchFrom.DurationSec);
		double length = spanB - spanA;
		// cap is never below the starting duration. So a sound already past MaxStretchedSec can't
		// grow, but it can still shrink.
		TooLong = stretchFrom.DurationSec + length * (ratio - 1) > cap + 1e-6;
		// Solves for the ratio that lands exactly on cap. With 2 s in total, a 1 s span and a cap
		// of 2.5 s, the ratio becomes 1.5.
		if (TooLong) ratio = 1 + (cap - stretchFrom.DurationSec) / length;
		double floor = Math.Min(MinSqueezedSec, stretchFrom.DurationSec);
		// Raises the ratio so that squeezing can't take the whole sound below floor, without going
		// under MinStretch.
		if (stretchFrom.DurationSec + length * (ratio - 1) < floor) ratio = Math.Max(MinStretch, 1 + (floor - stretchFrom.DurationSec) / length);
		// Crossed means the end hand has reached or passed the start hand in x. The frame then
		// returns an unchanged copy, and Released handles the crossing when a hand lets go.
		crossed = sepNow <= CrossAt;

		DrawStretch(start.At, end.At, length, length * ratio, crossed, TooLong ? cap : null);

		// Skips the rebuild when neither the separation nor the start hand has moved half a
		// millimetre since the last output.
		if (Math.Abs(sepNow - lastSep) < 0.0005f && Math.Abs(start.At.x - lastStartX) < 0.0005f) return null;
		lastSep = sepNow;
		lastStartX = start.At.x;
		view.PanTimeTo(spanA, start.At.x - panOffset);
		return crossed ? stretchFrom.Clone() : Stretch(stretchFrom, spanA, spanB, ratio);
	}

	/// <summary>
	/// The shortest span worth stretching: a tenth of the duration, at most HitMinLeftSec and at
	/// least 0.1 ms. A 0.05 s sound gives 0.005 s.
	/// </summary>
	static double SpanEps(Sound s) => Math.Max(0.0001, Math.Min(HitMinLeftSec, s.DurationSec * 0.1));

	public static double MaxStretchedSec => Tuning.Sound.MaxSoundSec;

	/// <summary>
	/// The 1e-6 margin ignores events lying on the span's own ends.
	/// </summary>
	static bool AnyPointBetween(Sound s, double a, double b)
	{
		foreach (var layer in s.Layers)
			foreach (var p in layer.Points)
				if (p.Time > a + 1e-6 && p.Time < b - 1e-6) return true;
		foreach (var h in s.Hits)
			if (h.Time > a + 1e-6 && h.Time < b - 1e-6) return true;
		return false;
	}

	/// <summary>
	/// Candidate ends are 0, the duration and every point and hit time. The start is the candidate
	/// nearest a, earliest on ties. The end is the one nearest b among those at least SpanEps from
	/// the start. Example: times 0, 0.4, 1 and 2 with a 0.42 and b 0.45 give (0, 0.4).
	/// </summary>
	static (double, double)? NearestSpan(Sound s, double a, double b)
	{
		var times = new List<double> { 0, s.DurationSec };
		foreach (var layer in s.Layers) foreach (var p in layer.Points) times.Add(p.Time);
		foreach (var h in s.Hits) times.Add(h.Time);
		times = times.Where(double.IsFinite).Distinct().OrderBy(t => t).ToList();
		if (times.Count < 2) return null;

		int from = 0;
		for (int i = 1; i < times.Count; i++)
			if (Math.Abs(times[i] - a) < Math.Abs(times[from] - a)) from = i;

		int to = -1;
		for (int i = 0; i < times.Count; i++)
		{
			if (i == from || Math.Abs(times[i] - times[from]) < SpanEps(s)) continue;
			if (to < 0 || Math.Abs(times[i] - b) < Math.Abs(times[to] - b)) to = i;
		}
		if (to < 0) return null;

		double x = times[from], y = times[to];
		if (x == y) return null;
		return x < y ? (x, y) : (y, x);
	}

	/// <summary>
	/// Grabs pinch positions the caller supplies, where null means not pinched. There is no
	/// just-pinched check, so a pinch already held when it comes into reach starts a grab. It
	/// clears the per-frame loop outputs itself and draws no grabs.
	/// </summary>
	public Sound? StretchWith(Sound sound, SculptureView view, Vec3? rightPinch, Vec3? leftPinch)
	{
		LoopStartAt = LoopEndAt = null;
		LoopMarkerDropped = LoopMarkerCancelled = ClearLoopMarkers = false;
		var pinches = new[] { rightPinch, leftPinch };
		var fresh = new bool[2];
		for (int h = 0; h < 2; h++)
		{
			if (pinches[h] is not { } at)
			{
				Released(h);
				continue;
			}
			if (grabs[h] is { } g) g.At = at;
			else if (Reaches(view.Bounds, at, GrabReach))
			{
				grabs[h] = new Grab { Time = Math.Clamp(view.XToTime(at.x), 0, sound.DurationSec), At = at, StartX = at.x };
				fresh[h] = true;
			}
		}
		if (MarkersAllowed) UpdateMarkers(sound, view, fresh);
		if (grabs[0] == null || grabs[1] == null) stretchFrom = null;
		return StretchFrame(sound, view);
	}

	/// <summary>
	/// Remaps time piecewise. Times before a are unchanged, times inside a..b are scaled from a by
	/// ratio, and times after b shift by the span's growth. With a 1, b 2 and ratio 1.5, time 1.5
	/// goes to 1.75 and time 3 to 3.5. Squeezing then thins the points.
	/// </summary>
	public static Sound Stretch(Sound s, double a, double b, double ratio)
	{
		var d = s.Clone();
		ratio = Math.Clamp(ratio, MinStretch, MaxStretch);
		double M(double t) => t <= a ? t : t <= b ? a + (t - a) * ratio : t + (b - a) * (ratio - 1);

		foreach (var layer in d.Layers) foreach (var p in layer.Points) p.Time = M(p.Time);
		foreach (var h in d.Hits) h.Time = M(h.Time);
		if (d.Loop is { } lp) { lp.StartSec = M(lp.StartSec); lp.EndSec = M(lp.EndSec); }
		if (d.TrimStartSec is { } ts) d.TrimStartSec = M(ts);
		if (d.BounceStartSec is { } bs) d.BounceStartSec = M(bs);
		if (d.BounceEndSec is { } be) d.BounceEndSec = M(be);
		if (d.TrimEndSec is { } te) d.TrimEndSec = M(te);
		d.DurationSec = M(d.DurationSec);
		if (ratio < 1) foreach (var layer in d.Layers) Thin(layer.Points);
		return d;
	}

	public static bool CanCut(Sound s, double a, double b) => s.DurationSec - (b - a) >= MinLeftSec;

	public static Sound Cut(Sound s, double a, double b)
	{
		var d = s.Clone();
		// The removed span collapses to a CutJoinSec joint rather than to nothing. With a 1 and b
		// 2, gone is 0.995, time 3 maps to 2.005 and time 1.5 to 1.0025.
		double gone = Math.Max(0, b - a - CutJoinSec);
		double Map(double t) => t <= a ? t : t >= b ? t - gone : a + (t - a) / (b - a) * CutJoinSec;

		foreach (var layer in d.Layers)
		{
			var pts = layer.Points.OrderBy(p => p.Time).ToList();
			if (pts.Count == 0) continue;
			// Values at a and b are interpolated only where the layer runs past that boundary.
			bool spansA = pts[0].Time < a && pts[^1].Time > a;
			bool spansB = pts[0].Time < b && pts[^1].Time > b;
			int seg = 0;
			// seg is Interpolate's search cursor. Resetting it makes each lookup start from the
			// first segment.
			var atA = spansA ? Interpolate(pts, a, ref seg) : null;
			seg = 0;
			var atB = spansB ? Interpolate(pts, b, ref seg) : null;
			var kept = pts.Where(p => p.Time <= a || p.Time >= b).ToList();
			if (atA != null && !kept.Any(p => Math.Abs(p.Time - a) < 1e-9))
			{
				// Interpolate rounds time to four places, so it is set back to exactly a. Id 0
				// lets EnsureIds give the new point a fresh id.
				atA.Time = a;
				atA.Id = 0;
				kept.Add(atA);
			}
			// With both edges present, the point at a ramps linearly across the joint to the value
			// at b.
			if (atA != null && atB != null)
				(kept.FirstOrDefault(p => Math.Abs(p.Time - a) < 1e-9) ?? atA).Interpolation = Interp.Linear;
			if (atB != null && !kept.Any(p => Math.Abs(p.Time - b) < 1e-9))
			{
				atB.Time = b;
				atB.Id = 0;
				kept.Add(atB);
			}
			foreach (var p in kept) p.Time = Map(p.Time);
			layer.Points = kept.OrderBy(p => p.Time).ToList();
		}
		d.Layers.RemoveAll(l => l.Points.Count == 0);
		d.Hits.RemoveAll(h => h.Time > a && h.Time < b);
		foreach (var h in d.Hits) h.Time = Map(h.Time);
		if (d.Loop is { } loop)
		{
			loop.StartSec = Map(loop.StartSec);
			loop.EndSec = Map(loop.EndSec);
			// A loop squeezed below 20 ms by the cut is removed.
			if (loop.EndSec - loop.StartSec < 0.02) d.Loop = null;
		}
		if (d.TrimStartSec is { } ts) d.TrimStartSec = Map(ts);
		if (d.BounceStartSec is { } bs) d.BounceStartSec = Map(bs);
		if (d.BounceEndSec is { } be) d.BounceEndSec = Map(be);
		if (d.TrimEndSec is { } te) d.TrimEndSec = Map(te);
		d.DurationSec = Map(d.DurationSec);
		return d;
	}

	/// <summary>
	/// Keeps only a..b and shifts it to start at zero, adding boundary points the way Cut does. The
	/// loop is cleared. Trim and bounce markers survive only if they lie strictly inside the range.
	/// </summary>
	public static Sound Crop(Sound s, double a, double b)
	{
		var d = s.Clone();
		foreach (var layer in d.Layers)
		{
			var pts = layer.Points.OrderBy(p => p.Time).ToList();
			if (pts.Count == 0) continue;
			int seg = 0;
			var atA = pts[0].Time < a && pts[^1].Time > a ? Interpolate(pts, a, ref seg) : null;
			seg = 0;
			var atB = pts[0].Time < b && pts[^1].Time > b ? Interpolate(pts, b, ref seg) : null;
			var kept = pts.Where(p => p.Time >= a && p.Time <= b).ToList();
			if (atA != null && !kept.Any(p => Math.Abs(p.Time - a) < 1e-9))
			{
				atA.Time = a;
				atA.Id = 0;
				kept.Add(atA);
			}
			if (atB != null && !kept.Any(p => Math.Abs(p.Time - b) < 1e-9))
			{
				atB.Time = b;
				atB.Id = 0;
				kept.Add(atB);
			}
			foreach (var p in kept) p.Time -= a;
			layer.Points = kept.OrderBy(p => p.Time).ToList();
		}
		d.Layers.RemoveAll(l => l.Points.Count == 0);
		d.Hits.RemoveAll(h => h.Time < a || h.Time > b);
		foreach (var h in d.Hits) h.Time -= a;
		d.Loop = null;
		d.TrimStartSec = d.TrimStartSec is { } ts && ts > a && ts < b ? ts - a : null;
		d.BounceStartSec = d.BounceStartSec is { } bs && bs > a && bs < b ? bs - a : null;
		d.BounceEndSec = d.BounceEndSec is { } be && be > a && be < b ? be - a : null;
		d.TrimEndSec = d.TrimEndSec is { } te && te > a && te < b ? te - a : null;
		d.DurationSec = b - a;
		return d;
	}
}
