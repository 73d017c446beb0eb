using StereoKit;
using Sculpt.Spatial;

namespace Sculpt.Tutorial;

/// <summary>One hand's place and shape at one moment of a <see cref="DemoStep"/>.</summary>
public readonly record struct HandKey(
	float T, Vec3 At, HandShape Shape,
	bool Pinch = false,
	float Show = 1,
	Vec3? Fwd = null,
	float Roll = float.NaN,
	Func<Vec3>? Target = null
)
{
	/// <summary>What this key aims at right now: a spot, or a moving thing plus a spot on it.</summary>
	public Vec3 Where => Target is null ? At : Target() + At;
}

/// <summary>
/// One sentence's worth of gestures, with the time the sentence takes to say.
/// </summary>
public sealed class DemoStep
{
	/// <summary>The narration line this step speaks. Null says nothing and only holds the hands.</summary>
	public string? Line;
	/// <summary>How long this step lasts, in seconds, at the least; a longer narration line stretches it.</summary>
	public float Length;
	/// <summary>The hand's place and shape at each moment of the step.</summary>
	public readonly List<HandKey> Right = new(), Left = new();
	/// <summary>Things to do at a moment of this step, in seconds from its start.</summary>
	public readonly List<(float At, Action Do)> Events = new();
	/// <summary>
	/// Set but never read in the player; it steers nothing shown here.
	/// </summary>
	public bool AtOptions;
	public bool Unlocked;
	public DemoStep(string line, float length) { Line = line; Length = length; }
}

/// <summary>A lesson: its steps in order, and where it is shown while it plays.</summary>
public sealed class Demo
{
	public string Id = "", Title = "";
	/// <summary>Where the lesson is shown while it plays.</summary>
	public Vec3 Focus;
	/// <summary>The steps, played in order.</summary>
	public readonly List<DemoStep> Steps = new();

	/// <summary>
	/// A training's lesson: a step per TutorialConfig step, speaking that step's line; the first lesson a user
	/// sees ends with "your turn". The guide hands do what each step's hands text says on the coil, whose point a
	/// fraction of the way along <paramref name="coil"/> gives; without it they are left empty.
	/// </summary>
	public static Demo For(string training, Vec3 focus, bool first = false, Func<float, Vec3>? coil = null)
	{
		var steps = TutorialConfig.Steps.Where(s => s.Training == training).ToList();
		var demo = new Demo { Id = training, Title = TutorialConfig.TitleOf(steps[0].Id), Focus = focus };
		demo.Steps.AddRange(steps.Select(s => new DemoStep(s.Id, 0)));
		if (coil is not null) foreach (var s in demo.Steps) Guide(s, coil);
		if (first) demo.Steps.Add(new DemoStep("common_your_turn", 3.2f));
		return demo;
	}

	/// <summary>
	/// The guide hands of a timeline step, as its hands text says, and a length that covers them. A button
	/// the editor doesn't hold is pointed at but not pressed.
	/// </summary>
	static void Guide(DemoStep step, Func<float, Vec3> coil)
	{
		// A key a fraction f of the way along the coil, offset by (x, y, z).
		HandKey K(float t, float f, float x, float y, float z, HandShape shape, bool pinch = false, float show = 1) =>
			new(t, new Vec3(x, y, z), shape, pinch, show, Target: () => coil(f));
		// Below on the hand's own side, unseen; pointing from in front; about to pinch.
		HandKey Away(float t, float f, bool right) => K(t, f, right ? 0.15f : -0.15f, -0.3f, 0.2f, HandShape.Relaxed, show: 0);
		HandKey Near(float t, float f) => K(t, f, 0, 0.03f, 0.08f, HandShape.Ready);
		HandKey Pinch(float t, float f, float x = 0) => K(t, f, x, 0, 0, HandShape.Pinched, pinch: true);
		HandKey Touch(float t, float f) => K(t, f, 0, 0, 0, HandShape.Point);
		var (r, l) = (step.Right, step.Left);
		switch (step.Line)
		{
			case "timeline_01_intro":
				r.AddRange([Away(0, 0.15f, true), K(1, 0.15f, 0, 0.02f, 0.25f, HandShape.Point)]);
				break;
			case "timeline_02_point":
				r.AddRange([Touch(0.4f, 0.15f), Touch(2.9f, 0.85f), K(3.4f, 0.85f, 0, 0.05f, 0.15f, HandShape.Point)]);
				break;
			case "timeline_03_two_fingers":
				l.AddRange([Away(0, 0.3f, false), Touch(0.6f, 0.3f), Touch(2.4f, 0.3f), K(2.8f, 0.3f, -0.05f, 0.05f, 0.15f, HandShape.Relaxed)]);
				r.AddRange([Touch(0.6f, 0.65f), Touch(2.4f, 0.65f), K(2.8f, 0.65f, 0.05f, 0.05f, 0.15f, HandShape.Relaxed)]);
				break;
			case "timeline_04_set_markers":
				l.AddRange([Near(0.2f, 0.25f), Pinch(0.5f, 0.25f), Pinch(1, 0.25f), Near(1.2f, 0.25f)]);
				r.AddRange([Near(1.2f, 0.75f), Pinch(1.5f, 0.75f), Pinch(2, 0.75f), Near(2.2f, 0.75f)]);
				break;
			case "timeline_05_delete_crop":
				// Delete and Crop sit below the coil; the crop's tap is left out.
				l.Add(Away(0.6f, 0.25f, false));
				r.AddRange([K(0.6f, 0.4f, 0, -0.12f, 0.1f, HandShape.Point), K(1.2f, 0.4f, 0, -0.12f, 0.1f, HandShape.Point),
					K(1.8f, 0.6f, 0, -0.12f, 0.1f, HandShape.Point), K(2.2f, 0.6f, 0, -0.12f, 0.1f, HandShape.Point), Away(2.8f, 0.6f, true)]);
				break;
			case "timeline_06_stretch":
				// Pulled from a gap of a fifth of the coil to 1.8 times it, and held.
				l.AddRange([Near(0.5f, 0.4f), Pinch(0.8f, 0.4f), Pinch(1.8f, 0.4f, -0.048f), Pinch(2.8f, 0.4f, -0.048f)]);
				r.AddRange([Near(0.5f, 0.6f), Pinch(0.8f, 0.6f), Pinch(1.8f, 0.6f, 0.048f), Pinch(2.8f, 0.6f, 0.048f)]);
				break;
			case "timeline_07_squeeze":
				// Pushed to half the first gap, held, let go.
				l.AddRange([Pinch(1.2f, 0.4f, 0.03f), Pinch(1.8f, 0.4f, 0.03f), Near(2, 0.45f), Away(2.6f, 0.45f, false)]);
				r.AddRange([Pinch(1.2f, 0.6f, -0.03f), Pinch(1.8f, 0.6f, -0.03f), Near(2, 0.55f), Away(2.6f, 0.55f, true)]);
				break;
		}
		step.Length = r.Concat(l).Select(k => k.T).DefaultIfEmpty(step.Length).Max();
	}
}

/// <summary>
/// Plays a <see cref="Demo"/>: speaks each step's line as it begins, fires its events on time, and poses
/// two guide hands along the steps' keyframes.
/// </summary>
public sealed class DemoPlayer
{
	public enum Phase { Waiting, Playing, Done }

	/// <summary>
	/// Unused by the player as it stands, like LookToStart and AwayToReset.
	/// </summary>
	public const float WatchGate = 2.5f;

	public const float LookToStart = 0.35f;

	public const float AwayToReset = 0.6f;

	/// <summary>Lowest the upward part of a guiding hand's pointing direction may go.</summary>
	public const float MinRise = 0.3f;

	/// <summary>The roll a keyframe is given when it says none.</summary>
	public const float DefaultRoll = 0.9f;

	public readonly Demo Demo;
	public readonly GhostInput[] Hands = new GhostInput[2];
	public GhostInput Right => Hands[0];
	public GhostInput Left => Hands[1];

	public Phase Now { get; private set; }
	/// <summary>The line that asks the player to look here.</summary>
	public string LookLine = "common_look_here";
	/// <summary>Index of the step now playing, or -1.</summary>
	public int StepIndex { get; private set; } = -1;
	/// <summary>Every line spoken so far.</summary>
	public readonly List<string> Spoken = new();
	public string Subtitle { get; private set; } = "";
	public float T { get; private set; }
	public float Total { get; }
	public Vec3 Eye = new(0, 0.3f, 0.6f);
	/// <summary>How many times the lesson has started again.</summary>
	public int Resets { get; private set; }
	public Action? OnReset;

	/// <summary>
	/// Both hands' keyframes across the whole lesson, with times made absolute by adding each
	/// step's start.
	/// </summary>
	readonly List<HandKey>[] keys = [new(), new()];
	/// <summary>Per <see cref="DemoStep"/>, when it begins; the last entry is when the demo ends.</summary>
	readonly float[] starts;
	readonly List<(float At, Action Do)> events = new();
	int nextEvent;

	readonly GhostRig[] rigs = [new(), new()];
	readonly float[] alpha = new float[2];
	readonly SoftLines lines = new(3000);
	float looked, away, waited;
	bool saidLook;

	/// <summary>
	/// Where the shoulder a guiding hand reaches from sits, relative to the eye; mirrored across for the left hand.
	/// </summary>
	public static readonly Vec3 ShoulderFromEye = new(0.2f, -0.5f, -0.1f);

	ClipSource? voice;

	/// <summary>
	/// Lays the steps end to end: each step's keys and events are shifted by the time all earlier
	/// steps take, so one clock T drives the lesson.
	/// </summary>
	public DemoPlayer(Demo demo)
	{
		Demo = demo;
		starts = new float[demo.Steps.Count + 1];
		float start = 0;
		for (int i = 0; i < demo.Steps.Count; i++)
		{
			var s = demo.Steps[i];
			starts[i] = start;
			float length = s.Length;
			if (s.Line is not null)
			{
				if (TutorialConfig.Find(s.Line) is null)
					Log.Warn($"Demo {demo.Id}: line \"{s.Line}\" isn't in TutorialConfig.Steps");
				// How long the sentence is on, including the pause it's followed by.
				length = MathF.Max(length, Narration.Seconds(s.Line)) + Narration.Delay(s.Line);
			}
			for (int h = 0; h < 2; h++)
			{
				var track = h == 0 ? s.Right : s.Left;
				foreach (var k in track.OrderBy(x => x.T)) keys[h].Add(k with { T = k.T + start });
				// Repeats the step's last key at the step's end so the hand holds that pose until
				// the next step's first key, instead of drifting toward it early.
				if (track.Count > 0) keys[h].Add(track.OrderBy(x => x.T).Last() with { T = start + length });
			}
			foreach (var e in s.Events) events.Add((e.At + start, e.Do));
			start += length;
		}
		starts[^1] = start;
		// The look line and every line a step of this lesson plays, ahead of the run.
		Narration.Prefetch(demo.Steps.Select(s => s.Line).Prepend(LookLine));
		Total = start;
		// Sorted so Update can fire events with one moving index; the sort is not stable, so
		// events at the same moment may fire in any order.
		events.Sort((a, b) => a.At.CompareTo(b.At));
		Evaluate();
	}

	/// <summary>
	/// Moves the player forward: starts it if it is waiting, fires the events that are due, speaks a step's
	/// line when the step begins, lets the voice follow <paramref name="voiceAt"/>, and poses the hands.
	/// </summary>
	public void Update(float dt, bool looking, Vec3 voiceAt)
	{
		if (voice is not null) voice.World = voiceAt;

		switch (Now)
		{
			case Phase.Waiting:
				// Waiting lasts one frame: the same Update moves to Playing and advances T by dt.
				Now = Phase.Playing; T = 0; nextEvent = 0; StepIndex = -1;
				goto case Phase.Playing;

			case Phase.Playing:
				T += dt;
				while (nextEvent < events.Count && events[nextEvent].At <= T) events[nextEvent++].Do();
				// Scans from the first step each frame; with no steps this still picks step 0, so
				// the lesson is assumed to have at least one step.
				int step = 0;
				while (step + 1 < Demo.Steps.Count && starts[step + 1] <= T) step++;
				if (step != StepIndex)
				{
					StepIndex = step;
					var line = Demo.Steps[step].Line;
					// A step with no line keeps the previous subtitle rather than clearing it.
					Subtitle = line is null ? Subtitle : Narration.Text(line);
					if (line is not null) Speak(line, voiceAt);
				}
				// Done is checked after the step change, so the last step's line is still started
				// before the voice stops when a single frame overshoots Total.
				if (T >= Total) { Now = Phase.Done; StopVoice(); }
				break;
		}
		Evaluate();
	}

	/// <summary>
	/// From the top: stops the voice, lets the owner undo what the demo did, and waits to play again.
	/// </summary>
	void Restart()
	{
		Resets++;
		StopVoice();
		OnReset?.Invoke();
		Now = Phase.Waiting; T = 0; looked = 0; away = 0; waited = 0; saidLook = false;
		nextEvent = 0; StepIndex = -1;
	}

	/// <summary>
	/// Stops whatever is being spoken and ends the demo for good.
	/// </summary>
	public void Stop()
	{
		StopVoice();
		Now = Phase.Done;
	}

	void Speak(string id, Vec3 at)
	{
		StopVoice();
		Spoken.Add(id);
		voice = Narration.Play(id, at);
	}

	void StopVoice() { voice?.Stop(); voice = null; }

	/// <summary>The title of the lesson as it stands: the latest step so far that has one, else any step's, else the demo's own.</summary>
	public string Title
	{
		get
		{
			// StepIndex is -1 before play, which skips this loop and falls to the first step that
			// has a title.
			for (int i = System.Math.Min(StepIndex, Demo.Steps.Count - 1); i >= 0; i--)
			{
				string? t = TutorialConfig.TitleOf(Demo.Steps[i].Line);
				if (!string.IsNullOrEmpty(t)) return t!;
			}
			foreach (var q in Demo.Steps)
			{
				string? t = TutorialConfig.TitleOf(q.Line);
				if (!string.IsNullOrEmpty(t)) return t!;
			}
			return Demo.Title;
		}
	}

	public DemoStep? CurrentStep => Demo.Steps.Count == 0 ? null : Demo.Steps[Math.Clamp(StepIndex, 0, Demo.Steps.Count - 1)];

	/// <summary>How far through it this is, 0-1.</summary>
	public float Progress => Total > 0 ? Math.Clamp(T / Total, 0, 1) : 0;


	static float Smooth(float u) { u = Math.Clamp(u, 0, 1); return u * u * (3 - 2 * u); }

	/// <summary>Where a guiding hand points when the place it reaches for is right at its shoulder.</summary>
	public static Vec3 DefaultFwd(bool right) => new Vec3(right ? -0.25f : 0.25f, 0.45f, -0.86f).Normalized;

	/// <summary>
	/// The direction a hand reaches in from its shoulder to <paramref name="at"/>, kept pointing away from
	/// the eye and rising at least <see cref="MinRise"/>.
	/// </summary>
	public Vec3 Reach(Vec3 at, bool right)
	{
		Vec3 eye = Eye;
		Vec3 shoulder = eye + new Vec3(right ? ShoulderFromEye.x : -ShoulderFromEye.x, ShoulderFromEye.y, ShoulderFromEye.z);
		Vec3 to = at - shoulder;
		// Too close to the shoulder to give a stable direction, so a fixed one is used.
		if (to.Length < 0.05f) return DefaultFwd(right);
		to = to.Normalized;
		// Never pointing back toward the eye.
		if (to.z > -0.35f) to = new Vec3(to.x, to.y, -0.35f).Normalized;
		// And never lower than this, with the level part scaled so the height put back keeps it whole.
		if (to.y < MinRise) to =
			(new Vec3(to.x, 0, to.z).Normalized * MathF.Sqrt(1 - MinRise * MinRise) + new Vec3(0, MinRise, 0)).Normalized;
		return to;
	}

	void Evaluate()
	{
		for (int h = 0; h < 2; h++)
		{
			var track = keys[h];
			// By ref so the writes below land in the array rather than a copy.
			ref var input = ref Hands[h];
			bool wasPinched = input.Pinched;

			if (track.Count == 0) { input = default; alpha[h] = 0; continue; }

			float t = Now == Phase.Waiting ? 0 : T;
			// The keyframe before t, and the one after - the pose between them.
			int i = 0;
			while (i + 1 < track.Count && track[i + 1].T <= t) i++;
			var a = track[i];
			var b = i + 1 < track.Count ? track[i + 1] : a;
			// Smooth eases the move in and out; equal key times give u of 0 and hold pose a.
			float u = b.T > a.T ? Smooth((t - a.T) / (b.T - a.T)) : 0;
			// Before the first key the hand holds that key's pose instead of extrapolating.
			if (t < a.T) u = 0;

			bool right = h == 0;
			Vec3 at = a.Where + (b.Where - a.Where) * u;
			var shape = HandShape.Lerp(a.Shape, b.Shape, u);

			Vec3 fwd = Reach(at, right);
			// A keyframe that sets no forward uses this instant's steered reach.
			Vec3 w0 = a.Fwd ?? fwd, w1 = b.Fwd ?? fwd;
			float r0 = float.IsNaN(a.Roll) ? DefaultRoll : a.Roll, r1 = float.IsNaN(b.Roll) ? DefaultRoll : b.Roll;
			var fwdU = (w0 + (w1 - w0) * u).Normalized;
			float rollU = r0 + (r1 - r0) * u;
			float showU = a.Show + (b.Show - a.Show) * u;
			// Waiting hands pulse; finished ones are hidden.
			if (Now == Phase.Waiting) { showU *= 0.55f + 0.25f * MathF.Sin((float)Time.Total * 3); }
			if (Now == Phase.Done) { showU = 0; }
			alpha[h] = showU;

			// A frame around the pointing direction, turned by the roll.
			Vec3 up = new Vec3(0, 1, 0);
			Vec3 across = Vec3.Cross(fwdU, up);
			// Pointing straight up leaves the cross product empty, so a fixed side axis stands in.
			if (across.Length < 0.001f) across = new Vec3(1, 0, 0);
			// Flipped for the left hand so the two hands mirror one another.
			across = across.Normalized * (right ? 1 : -1);
			Vec3 upAxis = right ? Vec3.Cross(across, fwdU) : Vec3.Cross(fwdU, across);
			// A roll of 0 points fwdV along the side axis; DefaultRoll of 0.9 rad turns it about
			// 52 degrees toward upAxis's negative.
			Vec3 fwdV = across * MathF.Cos(rollU) - upAxis * MathF.Sin(rollU);
			Vec3 upV = right ? Vec3.Cross(fwdV, fwdU) : Vec3.Cross(fwdU, fwdV);
			// Shift the pose so the hand's effector, not its origin, lands on <i>at</i>.
			var offset = GhostHand.LocalEffector(shape, shape.Pinch);
			Vec3 target = at - (fwdV * offset.x + upV * offset.y + fwdU * offset.z);
			GhostHand.Pose(shape, target, fwdV, upV, fwdU, right, rigs[h]);

			// A hand counts as tracked only while playing and mostly visible, so pulsing waiting
			// hands never give input.
			input.Tracked = Now == Phase.Playing && showU > 0.5f;
			input.Tip = rigs[h].IndexTip;
			input.PinchPt = rigs[h].PinchPoint;
			// A hold pinches only when both ends of the current span pinch; a span easing into a
			// pinch stays open until its end key is reached.
			input.Pinched = input.Tracked && a.Pinch && (i + 1 >= track.Count || b.Pinch);
			// True for one frame only, since wasPinched is read before this frame's update.
			input.JustPinched = input.Pinched && !wasPinched;
		}
	}

	/// <summary>A hand's pointing direction and origin this frame.</summary>
	public (Vec3 Dir, Vec3 Origin) Pose(int hand) => (rigs[hand].Fwd, rigs[hand].Origin);

	/// <summary>
	/// Draws both guide hands as seen from <paramref name="eye"/>.
	/// </summary>
	public void Draw(Vec3 eye)
	{
		for (int h = 0; h < 2; h++) GhostHand.Draw(lines, rigs[h], eye, alpha[h]);
		lines.Draw();
	}

	/// <summary>
	/// The mean origin of the guide hands that are showing, or null when none is.
	/// </summary>
	public Vec3? HandsAt()
	{
		var at = Vec3.Zero;
		int n = 0;
		for (int h = 0; h < 2; h++)
			if (alpha[h] > 0.2f) { at += rigs[h].Origin; n++; }
		return n > 0 ? at / n : null;
	}
}
