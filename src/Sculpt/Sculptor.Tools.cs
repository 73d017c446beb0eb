/*
 * Shaping tools and their helpers. Each frame, Apply (sweep modes) or ApplyPush (modes with a push
 * axis) edits a clone of the sound around the tool ball, returning it only if something changed.
 * Both give points and hits ids, add detail under the ball with AddDetail and Refine, and gather
 * targets. Per-id state lives in the tool's Dirty or Side maps across frames, so one pass of the
 * ball applies a bounded amount. StepPoint and StepHit turn a signed step count into a clamped
 * change, Warp reshapes time, and the Draw helpers render tools, the stretch bracket and touched
 * points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using StereoKit;
using ObtaRen.Model;
using Sound = ObtaRen.Model.Sound;

namespace Sculpt;

public sealed partial class Sculptor
{
	/// <summary>
	/// Set by StretchFrame when the requested stretch would pass the length cap. DrawStretch then
	/// shows the warning.
	/// </summary>
	public bool TooLong { get; private set; }

	/// <summary>
	/// A shared buffer overwritten by every Square call: four corners, plus the first corner again
	/// to close the outline.
	/// </summary>
	private static readonly LinePoint[] square = new LinePoint[5];

	static void DrawStretch(Vec3 a, Vec3 b, double before, double after, bool cut, double? tooLong = null)
	{
		// The bracket sits 1 cm above the higher hand and never below 0.25. Its legs drop to y = 0
		// at each hand's x.
		float y = MathF.Max(0.25f, MathF.Max(a.y, b.y)) + 0.01f, z = (a.z + b.z) / 2;
		var col = cut ? CutColour : GrabColour;
		Lines.Add(new Vec3(a.x, 0, z), new Vec3(a.x, y, z), col, 0.0015f);
		Lines.Add(new Vec3(a.x, y, z), new Vec3(b.x, y, z), col, 0.0015f);
		Lines.Add(new Vec3(b.x, y, z), new Vec3(b.x, 0, z), col, 0.0015f);
		if (cut)
		{
			var m = new Vec3((a.x + b.x) / 2, y, z);
			Lines.Add(m + new Vec3(-0.008f, -0.008f, 0), m + new Vec3(0.008f, 0.008f, 0), col, 0.002f);
			Lines.Add(m + new Vec3(-0.008f, 0.008f, 0), m + new Vec3(0.008f, -0.008f, 0), col, 0.002f);
		}

		float mid = (a.x + b.x) / 2;
		// Reads as old span length, new length and their ratio. While crossed, it explains the
		// release instead.
		string name = cut ? "crossed: let go to remove the loop markers (part hands to stretch)" : $"{before:0.00} s → {after:0.00} s  ×{after / before:0.00}";
		Text.Add(name, Matrix.TRS(new Vec3(mid, y + 0.015f, z), Quat.LookDir(0, 0, 1), 0.35f), TextStyles.RoomLabel, TextAlign.Center, TextAlign.Center);
		if (tooLong is { } cap && !cut)
		{
			Text.Add($"Too long: {cap:0.#} s is the most", Matrix.TRS(new Vec3(mid, y + 0.035f, z), Quat.LookDir(0, 0, 1), 0.45f), TooLongStyle, TextAlign.Center, TextAlign.Center);
		}
	}

	static TextStyle TooLongStyle => TextStyles.WindowStyle(TextStyle.Default.CharHeight, new Color(1f, 0.42f, 0.38f, 1f), null);

	/// <summary>
	/// The weight of a target at distance d in a ball of radius r: 1 at the centre and 0 from r
	/// outwards. At d = r/2, u is 0.5, which gives 0.75² = 0.5625.
	/// </summary>
	public static double Falloff(double d, double r) => d >= r ? 0 : Profile(d / r);

	static double Profile(double u) { if (Math.Abs(u) >= 1) return 0; double w = 1 - u * u; return w * w; }

	/// <summary>
	/// The integral of Profile from 0 to u. Clamping holds it at ±8/15 beyond the ball, which is
	/// the rigid shift Warp applies far from its centre.
	/// </summary>
	static double ProfileIntegral(double u)
	{
		u = Math.Clamp(u, -1, 1);
		return u - 2 * u * u * u / 3 + u * u * u * u * u / 5;
	}

	/// <summary>
	/// Ribbon points are edited in every mode except the hit-only Drop, Decay and Thump.
	/// </summary>
	static bool ActsOnRibbons(EditMode m) => m is not (EditMode.Drop or EditMode.Decay or EditMode.Thump);

	/// <summary>
	/// Hits ignore the modulation, noise and pitch modes. Drop and Decay reach only hits with thump
	/// over 0.2, the same test as the default branch of Applicable.
	/// </summary>
	static bool ActsOnHit(EditMode m, HitPoint h)
	{
		switch (m)
		{
			case EditMode.Loudness_wobble:
			case EditMode.Pitch_wobble:
			case EditMode.Rate:
			case EditMode.Noise:
				return false;
			case EditMode.Pitch:
				return false;
			case EditMode.Drop:
			case EditMode.Decay:
				return h.Thump > 0.2;
			default:
				return true;
		}
	}

	/// <summary>
	/// Ribbon points are placed by their own values, with missing pitch taken as 0. Hits not on a
	/// ribbon take pitch and space from the loudest ribbon at their time.
	/// </summary>
	static IEnumerable<Target> Targets(Sound s, SculptureView view, EditMode mode)
	{
		if (ActsOnRibbons(mode))
			foreach (var layer in s.Layers)
				foreach (var p in layer.Points)
					yield return new Target(p.Id, p, null, view.Map(p.Time, p.LoudnessDb, double.IsNaN(p.PitchCents) ? 0 : p.PitchCents, p.Value), p.LoudnessDb, p.Hue);
		foreach (var h in s.Hits)
			if (h.Ribbon == null && ActsOnHit(mode, h))
				yield return new Target(h.Id, null, h, view.Map(h.Time, h.LoudnessDb, HitCents(h, s), HitSpace(h, s)), h.LoudnessDb, h.Brightness);
	}

	/// <summary>
	/// Ids key the tools' Dirty and Side maps, so each point and hit needs a non-zero one. The
	/// shared counter is advanced atomically.
	/// </summary>
	static void EnsureIds(Sound s)
	{
		foreach (var layer in s.Layers)
			foreach (var p in layer.Points)
				if (p.Id == 0) p.Id = Interlocked.Increment(ref nextId);
		foreach (var h in s.Hits)
			if (h.Id == 0) h.Id = Interlocked.Increment(ref nextId);
	}

	public static double HitCents(HitPoint h, Sound s) => PathAt(h.Time, s) is { } p ? p.Cents : 0;

	public static double HitSpace(HitPoint h, Sound s) => PathAt(h.Time, s) is { } p ? p.Space : h.Value;

	/// <summary>
	/// Among layers that cover t, the loudest interpolated one wins, and its cents and Value are
	/// returned. Only when no layer covers t is the nearest layer end used. Returns null when no
	/// layer has points.
	/// </summary>
	static (double Cents, double Space)? PathAt(double t, Sound s)
	{
		static double C(Point p) => double.IsNaN(p.PitchCents) ? 0 : p.PitchCents;

		double best = double.NegativeInfinity, nearest = double.MaxValue;
		(double Cents, double Space)? found = null;
		foreach (var layer in s.Layers)
		{
			var pts = layer.Points;
			if (pts.Count == 0) continue;
			if (t >= pts[0].Time && t <= pts[^1].Time)
			{
				// FindIndex gives the first point at or after t. Max(1) handles t lying on the
				// first point. A one-point layer uses that point for both ends, with u = 0.
				int i = Math.Max(1, pts.FindIndex(p => p.Time >= t));
				var p0 = pts[i - 1];
				var p1 = pts[Math.Min(i, pts.Count - 1)];
				double u = p1.Time > p0.Time ? (t - p0.Time) / (p1.Time - p0.Time) : 0;
				double db = p0.LoudnessDb + (p1.LoudnessDb - p0.LoudnessDb) * u;
				if (db > best)
				{
					best = db;
					found = (C(p0) + (C(p1) - C(p0)) * u, p0.Value + (p1.Value - p0.Value) * u);
				}
			}
			else if (best == double.NegativeInfinity)
			{
				var end = t < pts[0].Time ? pts[0] : pts[^1];
				double gap = Math.Abs(end.Time - t);
				if (gap < nearest)
				{
					nearest = gap;
					found = (C(end), end.Value);
				}
			}
		}
		return found;
	}

	/// <summary>
	/// Like PathAt, but it also returns the loudest layer's dB. It needs two or more points and
	/// returns null when no layer covers t.
	/// </summary>
	public static (double Db, double Cents, double Space)? PathPointAt(double t, Sound s)
	{
		static double C(Point p) => double.IsNaN(p.PitchCents) ? 0 : p.PitchCents;

		(double Db, double Cents, double Space)? found = null;
		double best = double.NegativeInfinity;
		foreach (var layer in s.Layers)
		{
			var pts = layer.Points;
			if (pts.Count < 2 || t < pts[0].Time || t > pts[^1].Time) continue;
			int i = Math.Max(1, pts.FindIndex(p => p.Time >= t));
			var p0 = pts[i - 1];
			var p1 = pts[Math.Min(i, pts.Count - 1)];
			double u = p1.Time > p0.Time ? (t - p0.Time) / (p1.Time - p0.Time) : 0;
			double db = p0.LoudnessDb + (p1.LoudnessDb - p0.LoudnessDb) * u;
			if (db > best)
			{
				best = db;
				found = (db, C(p0) + (C(p1) - C(p0)) * u, p0.Value + (p1.Value - p0.Value) * u);
			}
		}
		return found;
	}

	/// <summary>
	/// Standard MIDI to hertz: note 69 is 440 Hz and each semitone is a factor of 2^(1/12). So note
	/// 60 gives about 261.6 Hz.
	/// </summary>
	public static double CaptureRootHz(Sound s) => 440 * Math.Pow(2, (s.CaptureRootMidi - 69) / 12d);

	public static Sound? Apply(Sound sound, SculptureView view, Tool tool, EditMode mode)
	{
		// Ids are given on the input before cloning, so the copy carries the same ids.
		EnsureIds(sound);
		Vec3 c = tool.Centre;
		float r = tool.Radius;
		double strength = tool.Strength;
		// Detail points are half the ball radius apart in time, never closer than MinSpacingSec.
		double spacing = Math.Max(MinSpacingSec, r * 0.5 * view.SecondsPerMetre);
		// Modes with a screen direction (see Axis) push instead of sweeping.
		if (Axis(view, mode).Length > 1e-5f) return ApplyPush(sound, view, tool, mode);

		var copy = sound.Clone();
		AddDetail(copy, view, tool, mode, spacing);
		var targets = Targets(copy, view, mode).ToList();
		var present = new HashSet<long>();
		// Release at 1.2 r gives hysteresis: a touched target leaves Dirty only once both it and
		// its anchor are beyond this distance.
		float release = r * 1.2f;
		foreach (var t in targets)
		{
			present.Add(t.Id);
			double gap = t.GapTo(view, c);
			if (tool.Dirty.TryGetValue(t.Id, out var pass))
			{
				// Reach is measured from where the target was when first touched, not where it now
				// sits. So moving a point doesn't change how far the ball has come into it.
				double fromAnchor = view.Gap(pass.Anchor, pass.AnchorDb, pass.AnchorHue, c);
				if (gap > release && fromAnchor > release) tool.Dirty.Remove(t.Id);
				else pass.Reached = Math.Max(pass.Reached, Falloff(fromAnchor, r));
			}
			else if (gap < r)
				tool.Dirty[t.Id] = new Pass { Anchor = t.Pos, AnchorDb = t.Db, AnchorHue = t.Hue, Reached = Falloff(gap, r) };
		}
		// Drops state for ids that no longer exist in the copy.
		foreach (var id in tool.Dirty.Keys.Where(id => !present.Contains(id)).ToList()) tool.Dirty.Remove(id);

		int sign = tool.Add ? 1 : -1;
		bool changed = false;
		var warps = new List<(double At, double Amount)>();
		foreach (var t in targets)
		{
			// Only the rise in Reached since the last frame is applied. Holding the ball still
			// does nothing more, and one full pass gives at most strength steps. Example: Volume
			// at strength 3 with the ball passing over the anchor gives 2 × 3 = 6 dB in total.
			if (!tool.Dirty.TryGetValue(t.Id, out var pass) || pass.Reached <= pass.Given + 1e-6) continue;
			double k = sign * (pass.Reached - pass.Given) * strength;
			pass.Given = pass.Reached;
			if (mode == EditMode.Time)
			{
				// Time edits are collected with each target's current time and applied together
				// after the loop.
				warps.Add((t.Point?.Time ?? t.Hit!.Time, k * TimeStep));
				changed = true;
			}
			else if (t.Point != null) changed |= StepPoint(t.Point, mode, k);
			else changed |= StepHit(t.Hit!, copy, mode, k);
		}

		if (warps.Count > 0)
		{
			foreach (var (at, amount) in warps) Warp(copy, at, amount, spacing);
			// Squeezing can bunch points, so the subtracting tool thins them.
			if (!tool.Add) foreach (var layer in copy.Layers) Thin(layer.Points);
			// Warp can push early events below zero, so everything moves back to start at 0.
			StartAtZero(copy);
			// Targets warped into the ball are marked as already fully given, so this pass won't
			// edit them.
			foreach (var t in Targets(copy, view, mode))
				if (!tool.Dirty.ContainsKey(t.Id) && t.GapTo(view, c) < r)
					tool.Dirty[t.Id] = new Pass { Anchor = t.Pos, AnchorDb = t.Db, AnchorHue = t.Hue, Reached = 1, Given = 1 };
		}
		return changed ? copy : null;
	}

	/// <summary>
	/// Moves each target inside the ball straight out of the ball along the mode's axis, by however
	/// far it needs to go to leave the shape.
	/// </summary>
	public static Sound? ApplyPush(Sound sound, SculptureView view, Tool tool, EditMode mode)
	{
		EnsureIds(sound);
		Vec3 c = tool.Centre;
		float r = tool.Radius;
		Vec3 axis = Axis(view, mode);
		float unit = axis.Length;
		// unit is the number of metres one step (k = 1) moves a target along the axis. It turns
		// push distances back into step counts.
		Vec3 dir = axis / unit;
		var copy = sound.Clone();
		double spacing = Math.Max(MinSpacingSec, r * 0.3 * view.SecondsPerMetre);
		bool cube = tool.Shape == PushShape.Cube;

		bool Inside(Vec3 at, float size)
		{
			Vec3 d = at - c;
			return cube ? MathF.Abs(d.x) < size && MathF.Abs(d.y) < size && MathF.Abs(d.z) < size : d.Length < size;
		}

		// A cube's corners lie √3 ≈ 1.73 r from its centre, hence the 1.75 r reach. A new point
		// takes the push side of a neighbour that already has one, preferring the earlier
		// neighbour.
		foreach (var (added, before, after) in AddDetail(copy, view, tool, mode, spacing, cube ? r * 1.75f : 0))
		{
			tool.Side.TryGetValue(before.Id, out int sideBefore);
			tool.Side.TryGetValue(after.Id, out int sideAfter);
			if (sideBefore != 0 || sideAfter != 0) tool.Side[added.Id] = sideBefore != 0 ? sideBefore : sideAfter;
		}

		bool changed = false;
		var present = new HashSet<long>();
		float release = r * 1.2f;
		foreach (var t in Targets(copy, view, mode).ToList())
		{
			present.Add(t.Id);
			if (!Inside(t.Pos, r))
			{
				if (!Inside(t.Pos, release)) tool.Side.Remove(t.Id);
				continue;
			}
			// The side is chosen once, from which side of the centre along the axis the target
			// first meets. Targets within PushDeadZone of the mid-plane wait for a later frame.
			// Keeping the side fixed stops a target flipping direction as the ball passes through
			// it.
			if (!tool.Side.TryGetValue(t.Id, out int side))
			{
				float along = Vec3.Dot(t.Pos - c, dir);
				if (MathF.Abs(along) < PushDeadZone) continue;
				side = along > 0 ? 1 : -1;
				tool.Side[t.Id] = side;
			}
			Vec3 step = dir * side;
			// hi starts at 2r + 0.1, and targets still inside there are skipped. Twenty halvings
			// narrow in on the exit distance, keeping hi as the outside bound. Example: a sphere
			// of r 0.04 with the target 0.01 ahead of centre converges on 0.03, so k = 0.03 /
			// unit.
			float lo = 0, hi = 2 * r + 0.1f;
			if (Inside(t.Pos + step * hi, r)) continue;
			for (int i = 0; i < 20; i++)
			{
				float mid = (lo + hi) / 2;
				if (Inside(t.Pos + step * mid, r)) lo = mid;
				else hi = mid;
			}
			double k = side * hi / unit;
			if (Math.Abs(k) < 1e-6) continue;
			changed |= t.Point != null ? StepPoint(t.Point, mode, k) : StepHit(t.Hit!, copy, mode, k);
		}
		// Forgets the sides of ids that are gone from the copy.
		foreach (var id in tool.Side.Keys.Where(id => !present.Contains(id)).ToList()) tool.Side.Remove(id);
		return changed ? copy : null;
	}

	public static bool Pushes(EditMode mode, SculptureView view) => Axis(view, mode).Length > 1e-5f;

	/// <summary>
	/// The screen move of one positive step. For Pitch, that is PitchStepCents up. For Space, it is
	/// Value falling by 0.1, since StepPoint and StepHit lower Value as k grows. Every other mode
	/// has no axis and sweeps.
	/// </summary>
	public static Vec3 Axis(SculptureView view, EditMode mode) => mode switch
	{
		EditMode.Pitch => view.Map(0, -20, PitchStepCents, 0.5) - view.Map(0, -20, 0, 0.5),
		EditMode.Space => view.Map(0, -20, 0, 0.4) - view.Map(0, -20, 0, 0.5),
		_ => Vec3.Zero,
	};

	/// <summary>
	/// Inserts points under the ball on each layer whose curve comes within reach, first sorting
	/// that layer by time. A new point beside a dirty neighbour gets a pass blended between its
	/// neighbours. An untouched neighbour counts as zero given at its current place. Reached equals
	/// Given, so the point isn't edited again for what its interpolated values already carry.
	/// </summary>
	static List<(Point Added, Point Before, Point After)> AddDetail(Sound copy, SculptureView view, Tool tool, EditMode mode, double spacing, float reach = 0)
	{
		var result = new List<(Point Added, Point Before, Point After)>();
		Vec3 c = tool.Centre;
		float r = tool.Radius;
		// The time range under the ball's horizontal extent.
		double tA = view.XToTime(c.x - r), tB = view.XToTime(c.x + r);
		if (!ActsOnRibbons(mode)) return result;

		foreach (var layer in copy.Layers)
		{
			if (layer.Points.Count < 2) continue;
			layer.Points = layer.Points.OrderBy(p => p.Time).ToList();
			if (layer.Points[^1].Time < tA || layer.Points[0].Time > tB || !CurveWithin(layer.Points, view, c, MathF.Max(r, reach), tA, tB)) continue;
			foreach (var (p, before, after) in Refine(layer.Points, tA, tB, spacing))
			{
				p.Id = Interlocked.Increment(ref nextId);
				result.Add((p, before, after));
				bool hasBefore = tool.Dirty.TryGetValue(before.Id, out var passBefore);
				bool hasAfter = tool.Dirty.TryGetValue(after.Id, out var passAfter);
				if (!(hasBefore | hasAfter)) continue;
				double u = after.Time > before.Time ? (p.Time - before.Time) / (after.Time - before.Time) : 0.5;
				var pa = passBefore ?? PassAt(before);
				var pb = passAfter ?? PassAt(after);
				double given = pa.Given + (pb.Given - pa.Given) * u;
				tool.Dirty[p.Id] = new Pass
				{
					Anchor = pa.Anchor + (pb.Anchor - pa.Anchor) * (float)u,
					AnchorDb = pa.AnchorDb + (pb.AnchorDb - pa.AnchorDb) * u,
					AnchorHue = pa.AnchorHue + (pb.AnchorHue - pa.AnchorHue) * u,
					Reached = given,
					Given = given,
					Dir = pa.Dir != 0 && (pb.Dir == 0 || pa.Given >= pb.Given) ? pa.Dir : pb.Dir,
				};
			}
		}
		return result;

		Pass PassAt(Point q) => new Pass
		{
			Anchor = view.Map(q.Time, q.LoudnessDb, double.IsNaN(q.PitchCents) ? 0 : q.PitchCents, q.Value),
			AnchorDb = q.LoudnessDb,
			AnchorHue = q.Hue,
		};
	}

	/// <summary>
	/// Applies k steps of the mode's unit to a ribbon point, clamped to the mode's range. It
	/// returns false for modes that don't act on points. Turning on tremolo or vibrato with no rate
	/// sets DefaultRateHz. Rate multiplies, so k = 1 takes 6 Hz to 7.2 Hz.
	/// </summary>
	static bool StepPoint(Point p, EditMode mode, double k)
	{
		var m = p.Modulation;
		switch (mode)
		{
			case EditMode.Volume:
				p.LoudnessDb = Math.Clamp(p.LoudnessDb + k * VolumeStepDb, -90, 0);
				return true;
			case EditMode.Pitch:
				p.PitchCents = Math.Clamp((double.IsNaN(p.PitchCents) ? 0 : p.PitchCents) + k * PitchStepCents, -3600, 3600);
				return true;
			case EditMode.Loudness_wobble:
				m.TremoloDb = Math.Clamp(m.TremoloDb + k * TremoloStepDb, 0, 24);
				if (m.TremoloDb > 0 && m.RateHz <= 0) m.RateHz = DefaultRateHz;
				return true;
			case EditMode.Pitch_wobble:
				m.VibratoCents = Math.Clamp(m.VibratoCents + k * VibratoStepCents, 0, 1200);
				if (m.VibratoCents > 0 && m.RateHz <= 0) m.RateHz = DefaultRateHz;
				return true;
			case EditMode.Rate:
				m.RateHz = Math.Clamp((m.RateHz > 0 ? m.RateHz : DefaultRateHz) * Math.Pow(RateStep, k), 0.5, 60);
				return true;
			case EditMode.Brightness:
				p.Hue = Math.Clamp(p.Hue + k * BrightnessStep, 0, 1);
				return true;
			case EditMode.Noise:
				p.Saturation = Math.Clamp(p.Saturation - k * NoiseStep, 0, 1);
				return true;
			case EditMode.Space:
				p.Value = Math.Clamp(p.Value - k * SpaceStep, 0, 1);
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// The hit counterpart of StepPoint.
	/// </summary>
	static bool StepHit(HitPoint h, Sound s, EditMode mode, double k)
	{
		switch (mode)
		{
			case EditMode.Volume:
				h.LoudnessDb = Math.Clamp(h.LoudnessDb + k * VolumeStepDb, -90, 0);
				return true;
			case EditMode.Pitch:
			{
				// Moves the start frequency by k × 50 cents while keeping the end-to-start ratio.
				// So k = 2 raises both by about ×1.0595, before clamping.
				double ratio = h.ThumpEndHz / Math.Max(1, h.ThumpStartHz);
				h.ThumpStartHz = Math.Clamp(h.ThumpStartHz * Math.Pow(2, k * PitchStepCents / 1200), 20, 4000);
				h.ThumpEndHz = Math.Clamp(h.ThumpStartHz * ratio, 10, 4000);
				return true;
			}
			case EditMode.Drop:
			{
				// The drop is the fall from start to end in semitones. Start 200 Hz and end 100 Hz
				// give 12. With k = 1 that becomes 15, and the end moves to 200 / 2^1.25 ≈ 84 Hz.
				double drop = Math.Clamp(12 * Math.Log2(h.ThumpStartHz / Math.Max(1, h.ThumpEndHz)) + k * DropStepSemitones, 0, 48);
				h.ThumpEndHz = Math.Max(10, h.ThumpStartHz / Math.Pow(2, drop / 12));
				return true;
			}
			case EditMode.Decay:
				h.ThumpDecaySec = Math.Clamp(h.ThumpDecaySec * Math.Pow(DecayStep, k), HitMinLeftSec, 1);
				return true;
			case EditMode.Thump:
				h.Thump = Math.Clamp(h.Thump + k * ThumpStep, 0, 1);
				return true;
			case EditMode.Brightness:
				h.Brightness = Math.Clamp(h.Brightness + k * BrightnessStep, 0, 1);
				return true;
			case EditMode.Space:
				h.Value = Math.Clamp(h.Value - k * SpaceStep, 0, 1);
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Moves times by amount × width × the profile integral. The region within width of t0 spreads
	/// or shrinks smoothly, and times beyond it shift rigidly by amount × width × 8/15. The slope
	/// is 1 + amount × Profile, so limiting amount to −0.8 keeps it at least 0.2 and never reorders
	/// events.
	/// </summary>
	public static void Warp(Sound s, double t0, double amount, double width)
	{
		amount = Math.Max(amount, -0.8);
		double W(double t) => t + amount * width * ProfileIntegral((t - t0) / width);

		foreach (var layer in s.Layers) foreach (var p in layer.Points) p.Time = W(p.Time);
		foreach (var h in s.Hits) h.Time = W(h.Time);
		if (s.Loop is { } lp) { lp.StartSec = W(lp.StartSec); lp.EndSec = W(lp.EndSec); }
		if (s.TrimStartSec is { } ts) s.TrimStartSec = W(ts);
		if (s.BounceStartSec is { } bs) s.BounceStartSec = W(bs);
		if (s.BounceEndSec is { } be) s.BounceEndSec = W(be);
		if (s.TrimEndSec is { } te) s.TrimEndSec = W(te);
		s.DurationSec = W(s.DurationSec);
	}

	/// <summary>Shifts everything later so that nothing starts before zero.</summary>
	static void StartAtZero(Sound s)
	{
		// The earliest point, hit or loop start time, or 0 when nothing is timed. Trim and bounce
		// markers are only shifted, not measured.
		double min = s.Layers.SelectMany(l => l.Points).Select(p => p.Time).Concat(s.Hits.Select(h => h.Time)).DefaultIfEmpty(0).Min();
		if (s.Loop != null) min = Math.Min(min, s.Loop.StartSec);
		if (min >= 0) return;

		foreach (var layer in s.Layers) foreach (var p in layer.Points) p.Time -= min;
		foreach (var h in s.Hits) h.Time -= min;
		if (s.Loop != null)
		{
			s.Loop.StartSec -= min;
			s.Loop.EndSec -= min;
		}
		if (s.TrimStartSec != null) s.TrimStartSec -= min;
		if (s.BounceStartSec != null) s.BounceStartSec -= min;
		if (s.BounceEndSec != null) s.BounceEndSec -= min;
		if (s.TrimEndSec != null) s.TrimEndSec -= min;
		s.DurationSec -= min;
	}

	/// <summary>Drops points that sit closer to their neighbour than most of <see cref="MinSpacingSec"/>, keeping the first and last.</summary>
	static void Thin(List<Point> pts)
	{
		double min = MinSpacingSec * 0.8;
		// Each point is compared with the last one kept. The final point always stays, so a tail
		// that is too close removes the point before it. With min 0.004, times 0, 0.002, 0.006 and
		// 0.007 become 0 and 0.007.
		int i = 1;
		while (i < pts.Count - 1)
		{
			if (pts[i].Time - pts[i - 1].Time < min) pts.RemoveAt(i);
			else i++;
		}
		if (pts.Count > 2 && pts[^1].Time - pts[^2].Time < min) pts.RemoveAt(pts.Count - 2);
	}

	/// <summary>
	/// Samples the curve in steps across the part of tA..tB under the ball. Reports whether any
	/// sample comes within r of the centre.
	/// </summary>
	static bool CurveWithin(List<Point> pts, SculptureView view, Vec3 c, float r, double tA, double tB)
	{
		double a = Math.Max(tA, pts[0].Time), b = Math.Min(tB, pts[^1].Time);
		double step = Math.Max(HitSpacingSec, r * TimeStep * view.SecondsPerMetre);
		int seg = 0;
		for (double t = a; t <= b + 1e-9; t += step)
		{
			var p = Interpolate(pts, t, ref seg);
			if (view.Gap(view.Map(t, p.LoudnessDb, p.PitchCents, p.Value), p.LoudnessDb, p.Hue, c) < r) return true;
		}
		return false;
	}

	/// <summary>
	/// Splits each segment longer than 1.5 steps that overlaps tA..tB. It inserts points on
	/// multiples of step, at least margin from the segment's ends, stopping at MaxPointsPerLayer.
	/// Samples are taken before the segment start is set to Linear, so the new straight pieces
	/// follow the old easing. Returns each new point with its neighbours and leaves pts sorted.
	/// </summary>
	public static List<(Point Added, Point Before, Point After)> Refine(List<Point> pts, double tA, double tB, double step)
	{
		var added = new List<(Point Added, Point Before, Point After)>();
		if (pts.Count < 2 || pts.Count >= MaxPointsPerLayer) return added;
		int seg = 0;
		for (int i = 0; i < pts.Count - 1 && pts.Count + added.Count < MaxPointsPerLayer; i++)
		{
			var p0 = pts[i];
			var p1 = pts[i + 1];
			if (p1.Time < tA || p0.Time > tB || p1.Time - p0.Time <= step * 1.5) continue;
			double from = Math.Max(p0.Time, tA), to = Math.Min(p1.Time, tB);
			double margin = Math.Max(step * 0.4, MinSpacingSec);
			int count = added.Count;
			for (double t = Math.Ceiling(from / step) * step; t <= to; t += step)
			{
				if (t - p0.Time < margin || p1.Time - t < margin) continue;
				added.Add((Interpolate(pts, t, ref seg), p0, p1));
				if (pts.Count + added.Count >= MaxPointsPerLayer) break;
			}
			if (added.Count > count) p0.Interpolation = Interp.Linear;
		}
		if (added.Count == 0) return added;
		pts.AddRange(added.Select(x => x.Added));
		pts.Sort((x, y) => x.Time.CompareTo(y.Time));
		return added;
	}

	/// <summary>
	/// seg is a cursor kept across calls, so rising times don't rescan from the start; it resets to
	/// 0 if t falls before it. Needs at least one point; a single point is copied to time t with id
	/// 0. Formants blend geometrically, so 500 and 2000 meet at 1000 when u = 0.5. Time is rounded
	/// to four places.
	/// </summary>
	public static Point Interpolate(List<Point> p, double t, ref int seg)
	{
		if (p.Count == 1)
		{
			var only = p[0].Clone();
			only.Time = t;
			only.Id = 0;
			return only;
		}
		if (seg > p.Count - 2 || t < p[seg].Time) seg = 0;
		while (seg < p.Count - 2 && t >= p[seg + 1].Time) seg++;

		var a = p[seg];
		var b = p[seg + 1];
		double u = t <= a.Time ? 0 : t >= b.Time ? 1 : (t - a.Time) / (b.Time - a.Time);
		// Easing reshapes u. Step holds a's values across the whole segment.
		u = a.Interpolation switch
		{
			Interp.EaseIn => u * u,
			Interp.EaseOut => 1 - (1 - u) * (1 - u),
			Interp.EaseInOut => u * u * (3 - 2 * u),
			Interp.Step => 0,
			_ => u,
		};
		double L(double x, double y) => x + (y - x) * u;

		double pitchA = double.IsNaN(a.PitchCents) ? 0 : a.PitchCents;
		double pitchB = double.IsNaN(b.PitchCents) ? 0 : b.PitchCents;
		var (rate, tremolo, vibrato) = Modulation.Blend(a.Modulation, b.Modulation, u);

		double[]? shape;
		if (a.Shape != null && b.Shape != null && a.Shape.Length == b.Shape.Length)
		{
			shape = new double[a.Shape.Length];
			for (int i = 0; i < shape.Length; i++) shape[i] = L(a.Shape[i], b.Shape[i]);
		}
		else shape = (double[]?)a.Shape?.Clone();

		double[]? formants;
		if (a.Formants != null && b.Formants != null && a.Formants.Length == b.Formants.Length)
		{
			formants = new double[a.Formants.Length];
			for (int i = 0; i < formants.Length; i++) formants[i] = a.Formants[i] * Math.Pow(b.Formants[i] / a.Formants[i], u);
		}
		else formants = (double[]?)(a.Formants ?? b.Formants)?.Clone();

		return new Point
		{
			Time = Math.Round(t, 4),
			LoudnessDb = L(a.LoudnessDb, b.LoudnessDb),
			PitchCents = L(pitchA, pitchB),
			Hue = L(a.Hue, b.Hue),
			Saturation = L(a.Saturation, b.Saturation),
			Value = L(a.Value, b.Value),
			Texture = u < 0.5 ? a.Texture : b.Texture,
			Modulation = new Modulation { RateHz = rate, TremoloDb = tremolo, VibratoCents = vibrato },
			Shape = shape,
			Formants = formants,
			Type = u < 0.5 ? a.Type : b.Type,
			Interpolation = Interp.Linear,
		};
	}

	/// <summary>
	/// Draws the tool ball, its centre mark and its label.
	/// </summary>
	static void DrawTool(Tool tool, bool touching, EditMode mode, Vec3 axis)
	{
		Vec3 c = tool.Centre;
		float r = tool.Radius;
		bool push = axis.Length > 1e-5f;
		var col = push ? PushColour : tool.Add ? AddColour : SubtractColour;
		// The outline is faint while the ball isn't editing.
		if (!touching) col = new Color32(col.r, col.g, col.b, 150);
		float thick = touching ? 0.0025f : 0.0015f;

		// For cube edges, i / 4 picks the axis an edge runs along, and the two bits of i % 4 pick
		// the signs of the other coordinates, giving 12 edges. Otherwise two circles are drawn, in
		// the XY and ZY planes.
		if (push && tool.Shape == PushShape.Cube)
		{
			for (int i = 0; i < 12; i++)
			{
				int along = i / 4, corner = i % 4;
				float p = (corner & 1) == 0 ? -r : r;
				float q = (corner & 2) == 0 ? -r : r;
				Vec3 from = along switch { 0 => new Vec3(-r, p, q), 1 => new Vec3(p, -r, q), _ => new Vec3(p, q, -r) };
				Vec3 to = along switch { 0 => new Vec3(r, p, q), 1 => new Vec3(p, r, q), _ => new Vec3(p, q, r) };
				Lines.Add(c + from, c + to, col, thick);
			}
		}
		else
		{
			Circle(c, new Vec3(1, 0, 0), new Vec3(0, 1, 0), r, col, thick);
			Circle(c, new Vec3(0, 0, 1), new Vec3(0, 1, 0), r, col, thick);
		}

		float cross = MathF.Min(0.006f, r * 0.4f);
		if (push)
		{
			Vec3 n = axis.Normalized;
			// The arrowhead barbs use a side vector that can't be parallel to the axis.
			Vec3 side = MathF.Abs(n.y) > 0.9f ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
			float len = r * 0.9f;
			float head = MathF.Min(0.004f, r * 0.3f);
			Lines.Add(c - n * len, c + n * len, col, 0.0015f);
			foreach (float s in new[] { 1f, -1f })
			{
				Vec3 tip = c + n * (s * len);
				Vec3 back = n * (s * -head);
				Lines.Add(tip + back + side * head * 0.7f, tip, col, 0.0015f);
				Lines.Add(tip, tip + back - side * head * 0.7f, col, 0.0015f);
			}
		}
		else
		{
			Lines.Add(c - new Vec3(cross, 0, 0), c + new Vec3(cross, 0, 0), col, 0.0015f);
			// A minus when subtracting; this adds the bar that makes a plus when adding.
			if (tool.Add) Lines.Add(c - new Vec3(0, cross, 0), c + new Vec3(0, cross, 0), col, 0.0015f);
		}

		string label = push ? "push" : StepLabel(mode, tool.Add, tool.Strength);
		Text.Add(label, Matrix.TRS(c + new Vec3(r + MinRadius, r * 0.7f, 0), Quat.LookDir(0, 0, 1), 0.3f), TextStyles.RoomLabel, TextAlign.CenterLeft, TextAlign.Center);
	}

	/// <summary>
	/// Shows what one full pass gives: the step times strength, or step^strength for multiplicative
	/// modes. Volume at strength 3 reads louder +6.0 dB, and Rate at 3 reads faster ×1.73.
	/// </summary>
	public static string StepLabel(EditMode mode, bool add, double strength)
	{
		string sign = add ? "+" : "−";
		return mode switch
		{
			EditMode.Time => (add ? "stretch " : "squeeze ") + $"{sign}{TimeStep * strength * 100:0}%",
			EditMode.Pitch => "push",
			EditMode.Loudness_wobble => $"tremolo {sign}{TremoloStepDb * strength:0.0} dB",
			EditMode.Pitch_wobble => $"vibrato {sign}{VibratoStepCents * strength:0} cents",
			EditMode.Rate => (add ? "faster ×" : "slower ÷") + $"{Math.Pow(RateStep, strength):0.00}",
			EditMode.Drop => (add ? "more drop +" : "less drop −") + $"{DropStepSemitones * strength:0.0} semitones",
			EditMode.Decay => (add ? "longer ×" : "shorter ÷") + $"{Math.Pow(DecayStep, strength):0.00}",
			EditMode.Thump => (add ? "more thump +" : "more snap +") + $"{ThumpStep * strength * 100:0}%",
			EditMode.Brightness => (add ? "brighter " : "darker ") + $"{sign}{BrightnessStep * strength * 100:0}%",
			EditMode.Noise => (add ? "more noise +" : "more tone +") + $"{NoiseStep * strength * 100:0}%",
			EditMode.Space => (add ? "further " : "closer ") + $"{sign}{SpaceStep * strength * 100:0}%",
			_ => (add ? "louder " : "quieter ") + $"{sign}{VolumeStepDb * strength:0.0} dB",
		};
	}

	/// <summary>
	/// Marks each id in the tool's Dirty map with a small square at its current place.
	/// </summary>
	static void DrawDirty(Tool tool, Sound s, SculptureView view)
	{
		if (tool.Dirty.Count == 0) return;
		var col = tool.Add ? AddColour : SubtractColour;
		foreach (var layer in s.Layers)
			foreach (var p in layer.Points)
				if (tool.Dirty.ContainsKey(p.Id))
					Square(view.Map(p.Time, p.LoudnessDb, double.IsNaN(p.PitchCents) ? 0 : p.PitchCents, p.Value), 0.004f, col);
		foreach (var h in s.Hits)
			if (tool.Dirty.ContainsKey(h.Id))
				Square(view.Map(h.Time, h.LoudnessDb, HitCents(h, s), HitSpace(h, s)), 0.004f, col);
	}

	static void Square(Vec3 at, float h, Color32 col)
	{
		square[0] = new LinePoint(at + new Vec3(-h, -h, 0), col, 0.0012f);
		square[1] = new LinePoint(at + new Vec3(h, -h, 0), col, 0.0012f);
		square[2] = new LinePoint(at + new Vec3(h, h, 0), col, 0.0012f);
		square[3] = new LinePoint(at + new Vec3(-h, h, 0), col, 0.0012f);
		square[4] = square[0];
		Lines.Add(square);
	}

	/// <summary>
	/// Draws points − 1 segments. The last point is at angle 2π, which closes the loop onto the
	/// first.
	/// </summary>
	static void Circle(Vec3 c, Vec3 u, Vec3 v, float r, Color32 col, float thickness, int points = 33)
	{
		var pts = new LinePoint[points];
		for (int i = 0; i < pts.Length; i++)
		{
			float angle = MathF.PI * 2 * i / (pts.Length - 1);
			pts[i] = new LinePoint(c + u * (MathF.Cos(angle) * r) + v * (MathF.Sin(angle) * r), col, thickness);
		}
		Lines.Add(ref pts);
	}
}
