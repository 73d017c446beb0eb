/*
 * Per-frame driver for the sculpting hands. Step runs the pinch stretch first, then walks the
 * hands from Tools. A hand that is grabbing, or any hand while a stretch runs, has its tool state
 * cleared. In Timeline mode, hands point to scrub or to pick a preview range. In other modes, each
 * hand's tool edits through Apply, the second working on the first's result. Public properties are
 * outputs reset each frame; tool, grab and stretch fields carry state between frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using StereoKit;
using ObtaRen.Model;
using Sound = ObtaRen.Model.Sound;

namespace Sculpt;

public sealed partial class Sculptor
{
	/// <summary>Smallest and largest radius of the shaping ball, in metres.</summary>
	public const float MinRadius = 0.005f, MaxRadius = 0.06f;

	public const float MinStrength = 0.1f, MaxStrength = 5f;

	public const float CleanMargin = 0.2f;

	public const double DefaultSpacingSec = 0.005, HitSpacingSec = 0.001;
	public const int MaxPointsPerLayer = 2000;
	public const double DefaultRateHz = 6;

	/// <summary>How large the ball is, in metres.</summary>
	public float Radius = 0.04f;
	public float Strength = 3f;
	public EditMode Mode = EditMode.Timeline;
	public bool MarkersAllowed = true;

	/// <summary>The shape of what you're holding.</summary>
	public enum PushShape { Sphere, Cube }
	public PushShape Shape = PushShape.Sphere;

	/// <summary>What one full deflection is worth:</summary>
	public const double TimeStep = 0.25, VolumeStepDb = 2, PitchStepCents = 50, TremoloStepDb = 1, VibratoStepCents = 10, RateStep = 1.2,
		DropStepSemitones = 3, DecayStep = 1.25, ThumpStep = 0.15, BrightnessStep = 0.05, NoiseStep = 0.1, SpaceStep = 0.1;

	public const double MinPreviewSec = 0.05;
	public const double MinStretch = 0.05, MaxStretch = 10;
	public const float GrabReach = 0.03f;
	public const double MinSqueezedSec = 0.05;
	/// <summary>
	/// The hand separation (end minus start, in metres) at or below which a stretch counts as
	/// crossed.
	/// </summary>
	public const float CrossAt = 0f;

	public const double DefaultMinLeftSec = 0.05;
	public const double HitMinLeftSec = 0.01;
	/// <summary>
	/// The lower bound used by CanCut. It is mutable, unlike DefaultMinLeftSec.
	/// </summary>
	public static double MinLeftSec = DefaultMinLeftSec;

	/// <summary>How long the joint left by a cut is, in seconds.</summary>
	public const double CutJoinSec = 0.005;

	public const float PointerReach = 0.02f;

	public const float PushDeadZone = 0.001f;

	/// <summary>
	/// The counter for point and hit ids, advanced by EnsureIds and AddDetail. It is static, so ids
	/// stay unique across instances.
	/// </summary>
	static long nextId;

	/// <summary>
	/// When set, two scripted hands (0 right, 1 left) replace real input. They also allow
	/// stretching on a flat screen.
	/// </summary>
	public Tutorial.GhostInput[]? Ghost;

	public bool Near { get; private set; }

	public bool HandsClose { get; private set; }
	/// <summary>Where the pointing hand is resting, when it's on the timeline.</summary>
	public double? ScrubSec { get; private set; }
	public double? LoopStartAt { get; private set; }
	public double? LoopEndAt { get; private set; }
	public bool LoopMarkerDropped { get; private set; }
	public bool LoopMarkerCancelled { get; private set; }

	public (double From, double To)? PreviewRange { get; private set; }

	/// <summary>
	/// Set when a loop marker is let go. It keeps ScrubSec empty until a frame with no pointing
	/// hand and no grab.
	/// </summary>
	bool holdScrub = false;
	public bool ClearLoopMarkers { get; private set; }
	/// <summary>
	/// Letting go while crossed during a stretch asks for the loop markers to be cleared. Releasing
	/// either hand resets crossed, and releasing a marker grab reports the drop.
	/// </summary>
	private void Released(int hand)
	{
		if (grabs[hand] is not null && stretchFrom is not null && crossed) { ClearLoopMarkers = true; }

		if (grabs[hand] is not null) crossed = false;
		var g = grabs[hand];
		if (g is not null && g.Marker) { LoopMarkerDropped = true; holdScrub = true; } grabs[hand] = null;
	}

	/// <summary>
	/// A grab that starts while the other hand is free, and hasn't been part of a stretch, becomes
	/// a loop marker. The left hand (slot 1) sets LoopStartAt and the right sets LoopEndAt. Once
	/// both hands grab, any marker is cancelled and both grabs are flagged as stretched.
	/// </summary>
	void UpdateMarkers(Sound sound, SculptureView view, bool[] fresh)
	{
		bool both = grabs[0] is not null && grabs[1] is not null;
		for (int h = 0; h < 2; h++)
		{
			var g = grabs[h];
			if (g is null) continue;

			if (fresh[h] && !both && !g.Stretched) g.Marker = true;
			if (both && g.Marker) { g.Marker = false; LoopMarkerCancelled = true; }
			if (!g.Marker) continue;

			double t = Math.Clamp(view.XToTime(g.At.x), 0, sound.DurationSec);
			if (h == 1) LoopStartAt = t; else LoopEndAt = t;
		}
		if (both) foreach (var g in grabs) g!.Stretched = true;
	}

	public bool Stretching => stretchFrom is not null;
	/// <summary>
	/// The snapshot taken when a stretch begins. Each frame's result is rebuilt from it; null means
	/// no stretch is running.
	/// </summary>
	ObtaRen.Model.Sound? stretchFrom;
	double spanA, spanB;
	int startHand;
	/// <summary>
	/// sepStart is the separation treated as ratio 1. panOffset is start-hand x minus spanA's x.
	/// Both are in metres.
	/// </summary>
	float sepStart;
	float panOffset;
	bool crossed;

	/// <summary>
	/// Time is fixed when the pinch starts, while At follows the pinch. Stretched marks a grab that
	/// has been part of a two-hand hold; Marker marks one acting as a loop marker.
	/// </summary>
	private sealed class Grab
	{
		public double Time;
		public Vec3 At;
		public float StartX;
		public bool Stretched, Marker;
	}

	/// <summary>
	/// Slot 0 of grabs is the right hand and slot 1 the left, matching these tools. Step overwrites
	/// these add flags in edit modes.
	/// </summary>
	private readonly Tool right = new Tool(add: true), left = new Tool(add: false);
	private readonly Grab?[] grabs = new Grab?[2];
	/// <summary>
	/// The separation and start x at the last emitted stretch, for StretchFrame's skip test.
	/// </summary>
	private float lastSep = float.NaN, lastStartX = float.NaN;

	/// <summary>Whether this tool's hand holds a timeline grab (right = 0, left = 1).</summary>
	bool IsGrabbing(Tool tool) => grabs[tool == right ? 0 : 1] is not null;

	public static readonly (string Name, EditMode[] Modes)[] Groups =
	{
		("Play", new[] { EditMode.Timeline }),
		("Shape", new[] { EditMode.Volume, EditMode.Pitch }),
		("Wobble", new[] { EditMode.Loudness_wobble, EditMode.Pitch_wobble, EditMode.Rate }),
		("Colour", new[] { EditMode.Brightness, EditMode.Noise, EditMode.Space }),
	};

	/// <summary>
	/// The floor on detail spacing. Thin drops points closer than 80% of it.
	/// </summary>
	public static double MinSpacingSec = 0.005;

	private static readonly Color32 AddColour = new Color32(90, 235, 130, 255);
	private static readonly Color32 SubtractColour = new Color32(255, 95, 95, 255);
	private static readonly Color32 PushColour = new Color32(120, 200, 255, 255);
	private static readonly Color32 PointerColour = new Color32(240, 240, 240, 255);
	private static readonly Color32 GrabColour = new Color32(255, 210, 90, 255);
	private static readonly Color32 GrabFaint = new Color32(255, 210, 90, 90);
	private static readonly Color32 CutColour = new Color32(255, 80, 80, 255);

	public Sound? Step(Sound sound, SculptureView view)
	{
		Sound? result = null;
		bool near = false;
		LoopStartAt = LoopEndAt = ScrubSec = null;
		LoopMarkerDropped = LoopMarkerCancelled = ClearLoopMarkers = false;
		PreviewRange = null;
		bool pointing = false;
		double? rightAt = null, leftAt = null;
		Vec3 rightTip = default, leftTip = default;

		// Stretching runs first, so its result and whether it is active carry into the tools
		// below.
		var stretched = PinchStretch(sound, view, out bool pinching);
		if (stretched != null) result = stretched;
		near |= pinching;

		bool close = false;
		foreach (var (tool, tip, active) in Tools())
		{
			// Any active hand within Tuning.Editor.RefitClear of the bounds counts towards
			// HandsClose.
			if (active && Reaches(view.Bounds, tip, Tuning.Editor.RefitClear)) close = true;
			if (Stretching || IsGrabbing(tool))
			{
				tool.Dirty.Clear();
				tool.Side.Clear();
				continue;
			}
			if (Mode == EditMode.Timeline)
			{
				tool.Dirty.Clear();
				tool.Side.Clear();
				tool.Centre = tip;
				bool on = active && Reaches(view.Bounds, tip, PointerReach);
				if (on)
				{
					near = true;
					pointing = true;
					double t = Math.Clamp(view.XToTime(tip.x), 0, sound.DurationSec);
					if (tool == right) { rightAt = t; rightTip = tip; }
					else { leftAt = t; leftTip = tip; }
					// The right hand is yielded first, so the left sets the scrub time only when
					// the right isn't pointing.
					if (!holdScrub && grabs[0] == null && grabs[1] == null && (ScrubSec == null || tool == right)) ScrubSec = t;
				}
				DrawPointer(tip, on, view);
			}
			else
			{
				tool.Centre = tip;
				tool.Radius = Radius;
				tool.Shape = Shape;
				tool.Strength = Strength;
				// Only the right tool adds, unless Shift is held with the mouse on a flat screen.
				// The left always subtracts.
				tool.Add = tool == right && (Ghost != null || SK.ActiveDisplayMode != DisplayMode.Flatscreen || !Input.Key(Key.Shift).IsActive());
				bool touched = false;
				if (active && Reaches(view.Bounds, tip, Radius * 1.2f))
				{
					near = true;
					// Edits chain: the second hand works on the result of the stretch or the first
					// hand.
					var edited = Apply(result ?? sound, view, tool, Mode);
					if (edited != null) { result = edited; touched = true; }
				}
				else
				{
					tool.Dirty.Clear();
					tool.Side.Clear();
				}
				DrawTool(tool, touched, Mode, Axis(view, Mode));
				DrawDirty(tool, result ?? sound, view);
			}
		}

		if (!pointing && grabs[0] == null && grabs[1] == null) holdScrub = false;

		// Two pointing hands at least MinPreviewSec apart turn the scrub into a preview range,
		// drawn between them.
		if (ScrubSec != null && rightAt is { } ra && leftAt is { } la && Math.Abs(ra - la) >= MinPreviewSec)
		{
			PreviewRange = (Math.Min(ra, la), Math.Max(ra, la));
			ScrubSec = null;
			float y = 0.255f, z = (rightTip.z + leftTip.z) / 2;
			var faint = new Color32(240, 240, 240, 110);
			Lines.Add(new Vec3(rightTip.x, y, z), new Vec3(leftTip.x, y, z), faint, 0.0015f);
			Lines.Add(new Vec3(rightTip.x, 0, z), new Vec3(rightTip.x, y, z), faint, 0.001f);
			Lines.Add(new Vec3(leftTip.x, 0, z), new Vec3(leftTip.x, y, z), faint, 0.001f);
		}

		Near = near;
		HandsClose = close | near;
		return result;
	}

	/// <summary>
	/// Yields the hands able to act this frame and clears the tool state of untracked ones. On a
	/// flat screen, the mouse stands in for the right hand and is active only while the left button
	/// is held. In XR, a hand is active unless it is working UI or its tip is over 1 cm below local
	/// y = 0.
	/// </summary>
	IEnumerable<(Tool Tool, Vec3 Tip, bool Active)> Tools()
	{
		if (Ghost != null)
		{
			for (int i = 0; i < 2; i++)
			{
				var tool = i == 0 ? right : left;
				if (!Ghost[i].Tracked)
				{
					tool.Dirty.Clear();
					tool.Side.Clear();
				}
				else yield return (tool, Ghost[i].Tip, true);
			}
			yield break;
		}
		if (SK.ActiveDisplayMode == DisplayMode.Flatscreen)
		{
			left.Dirty.Clear();
			left.Side.Clear();
			var mouseHand = Input.Hand(Handed.Right);
			if (!mouseHand.IsTracked)
			{
				right.Dirty.Clear();
				right.Side.Clear();
				yield break;
			}
			bool down = Input.Key(Key.MouseLeft).IsActive() && !UI.IsInteracting(Handed.Right);
			yield return (right, Hierarchy.ToLocal(mouseHand[FingerId.Index, JointId.Tip].position), down);
			yield break;
		}
		foreach (var (tool, handed) in new[] { (right, Handed.Right), (left, Handed.Left) })
		{
			var hand = Input.Hand(handed);
			if (!hand.IsTracked)
			{
				tool.Dirty.Clear();
				tool.Side.Clear();
				continue;
			}
			var tip = Hierarchy.ToLocal(hand[FingerId.Index, JointId.Tip].position);
			yield return (tool, tip, !UI.IsInteracting(handed) && tip.y > -0.01f);
		}
	}

	/// <summary>
	/// Finds each axis's overshoot past the box's half-size, then compares the squared distance
	/// with r². Example: a box 0.1 wide on each side of its centre, with c at x 0.13, is 0.03 away,
	/// so r 0.03 reaches it.
	/// </summary>
	static bool Reaches(Bounds b, Vec3 c, float r)
	{
		Vec3 half = b.dimensions * 0.5f;
		Vec3 d = c - b.center;
		float x = MathF.Max(MathF.Abs(d.x) - half.x, 0);
		float y = MathF.Max(MathF.Abs(d.y) - half.y, 0);
		float z = MathF.Max(MathF.Abs(d.z) - half.z, 0);
		return x * x + y * y + z * z <= r * r;
	}

	static void DrawPointer(Vec3 tip, bool on, SculptureView view)
	{
		var col = on ? PointerColour : new Color32(240, 240, 240, 120);
		Circle(tip, new Vec3(1, 0, 0), new Vec3(0, 1, 0), MinRadius, col, on ? 0.002f : 0.0012f);
		if (!on) return;
		Lines.Add(new Vec3(tip.x, 0, tip.z), tip, new Color32(240, 240, 240, 110), 0.001f);
		Text.Add($"{view.XToTime(tip.x):0.00} s", Matrix.TRS(tip + new Vec3(0.008f, 0.008f, 0), Quat.LookDir(0, 0, 1), 0.3f), TextStyles.RoomNumber, TextAlign.CenterLeft, TextAlign.Center);
	}

	static void DrawGrab(Grab g)
	{
		Circle(g.At, new Vec3(1, 0, 0), new Vec3(0, 1, 0), 0.006f, GrabColour, 0.002f);
		Lines.Add(new Vec3(g.At.x, 0, g.At.z), new Vec3(g.At.x, 0.25f, g.At.z), GrabFaint, 0.001f);
	}

	public static string Tip(EditMode mode, bool pushes)
	{
		string key = mode switch
		{
			EditMode.Timeline => "tool.timeline",
			EditMode.Volume => "tool.volume",
			EditMode.Pitch => "tool.pitch",
			EditMode.Loudness_wobble => "tool.tremolo",
			EditMode.Pitch_wobble => "tool.vibrato",
			EditMode.Rate => "tool.rate",
			EditMode.Brightness => "tool.brightness",
			EditMode.Noise => "tool.noise",
			EditMode.Space => pushes ? "tool.space.push" : "tool.space.sweep",
			EditMode.Drop => "tool.drop",
			EditMode.Decay => "tool.decay",
			EditMode.Thump => "tool.thump",
			_ => "tool.other",
		};
		return Tutorial.TutorialConfig.Tip(key);
	}

	public static string Label(EditMode m) => m.ToString();

	/// <summary>
	/// Whether a mode has anything to act on. The default branch, which covers Drop and Decay,
	/// needs a hit with thump over 0.2. Rate needs existing tremolo or vibrato.
	/// </summary>
	public static bool Applicable(EditMode m, Sound s)
	{
		bool ribbons = s.Layers.Any(l => l.Points.Count > 0);
		switch (m)
		{
			case EditMode.Timeline:
				return true;
			case EditMode.Time:
			case EditMode.Volume:
			case EditMode.Space:
				return ribbons || s.Hits.Count > 0;
			case EditMode.Pitch:
				return ribbons;
			case EditMode.Brightness:
				return ribbons || s.Hits.Count > 0;
			case EditMode.Loudness_wobble:
			case EditMode.Pitch_wobble:
			case EditMode.Noise:
				return ribbons;
			case EditMode.Rate:
				return s.Layers.Any(l => l.Points.Any(p => p.Modulation.TremoloDb > 0 || p.Modulation.VibratoCents > 0));
			case EditMode.Thump:
				return s.Hits.Count > 0;
			default:
				return s.Hits.Any(h => h.Thump > 0.2);
		}
	}

	/// <summary>
	/// A target's progress through one sweep. The anchor fields record where it was when first
	/// touched. Reached is the largest falloff from there, and Given is how much of that has
	/// already been applied.
	/// </summary>
	public sealed class Pass
	{
		public Vec3 Anchor;
		public double AnchorDb, AnchorHue;
		public double Reached;
		public double Given;
		public int Dir;
	}

	/// <summary>
	/// Dirty holds sweep passes and Side holds push directions, both keyed by point or hit id. They
	/// are cleared when the hand leaves or stops editing.
	/// </summary>
	public sealed class Tool
	{
		public Vec3 Centre;
		public float Radius;
		public bool Add;
		public PushShape Shape;
		public float Strength = 1f;
		public readonly Dictionary<long, Pass> Dirty = new();
		public readonly Dictionary<long, int> Side = new();

		public Tool(bool add)
		{
			Add = add;
		}
	}

	/// <summary>
	/// A point or hit with its place on the view, used for distance tests against the ball.
	/// </summary>
	private readonly record struct Target(long Id, Point? Point, HitPoint? Hit, Vec3 Pos, double Db, double Hue)
	{
		public float GapTo(SculptureView view, Vec3 tool) => view.Gap(Pos, Db, Hue, tool);
	}
}
