/*
 * Drives the editor's Sculptor with scripted ghost hands and checks its time edits and the view's
 * time axis. Most tests use a ramp sound whose pitch rises 1000 cents a second, so a point's pitch
 * shows which original time it came from. Gesture tests set Ghost once per frame and call Step; in
 * the comments here slot 0 is the right hand and slot 1 the left. Step hands back a new Sound when
 * an edit takes effect, and null when a pinch only sets a loop marker. The static Stretch, Cut,
 * Crop and Warp are checked directly on point times, hits, loop regions and durations.
 */
using ObtaRen.Model;
using Sculpt;
using Sculpt.Tutorial;
using StereoKit;
using Xunit;

namespace Tests;

/// <summary>The editor: the sculptor's hands on the timeline, its time edits, the view's time axis and the tutorial's steps.</summary>
public class EditorTests
{
    /// <summary>A ribbon with a point every <paramref name="step"/> seconds over 1 s, its pitch rising 1000 cents a second.</summary>
    static Sound Ramp(double step = 0.1) => new()
    {
        RootMidi = 57, DurationSec = 1,
        Layers = [new Layer { Points = Enumerable.Range(0, (int)Math.Round(1 / step) + 1).Select(i => i * step).Select(t =>
            new Point { Time = t, PitchCents = 1000 * t, LoudnessDb = -12, Saturation = 1, Hue = 0.4, Value = 1 }).ToList() }],
    };

    /// <summary>
    /// Rounded to four places, so float drift from an edit cannot break exact array comparisons.
    /// </summary>
    static double[] Times(Sound s) => s.Layers[0].Points.Select(p => Math.Round(p.Time, 4)).ToArray();

    /// <summary>A ghost hand pinching on the timeline at x; <paramref name="starts"/> on the frame the pinch begins.</summary>
    static GhostInput Pinch(float x, bool starts = false) =>
        new() { Tracked = true, Pinched = true, JustPinched = starts, PinchPt = new Vec3(x, 0.1f, 0), Tip = new Vec3(x, 0.1f, 0) };

    /// <summary>
    /// Untracked and unpinched, it stands for a hand that has let go.
    /// </summary>
    static readonly GhostInput Away = default;

    /// <summary>The sculptor and view on a ramp, as the start sets them up; X maps a time to the view.</summary>
    static (Sound sound, SculptureView view, Sculptor sculptor, Func<double, float> X) Editor()
    {
        Sound sound = Ramp();
        var view = new SculptureView();
        view.Build(sound);
        // Two empty ghost slots, so the sculptor starts with no hands down.
        return (sound, view, new Sculptor { Ghost = new GhostInput[2] }, t => view.TimeToX(t));
    }

    [Fact]
    public void PullingTheTimelineApartWithBothHandsStretchesTheSpanBetweenThem()
    {
        var (sound, view, sculptor, X) = Editor();
        float x2 = X(0.2), x4 = X(0.4), x6 = X(0.6);
        sculptor.Ghost = [Pinch(x4, starts: true), Pinch(x2, starts: true)];
        // The first frame only records both pinches, fixing the span from 0.2 s to 0.4 s.
        sculptor.Step(sound, view);
        sculptor.Ghost[0] = Pinch(x6);   // the right hand doubles the span

        Sound stretched = sculptor.Step(sound, view)!;

        // The span from 0.2 s to 0.4 s becomes 0.2 s to 0.6 s. So 0.3 maps to 0.4 and 0.4 to 0.6,
        // and every later point moves 0.2 s later, 1.0 landing at 1.2.
        Assert.Equal([0, 0.1, 0.2, 0.4, 0.6, 0.7, 0.8, 0.9, 1.0, 1.1, 1.2], Times(stretched));
        Assert.Equal(1.2, stretched.DurationSec, 4);
        Assert.True(sculptor.Stretching);
        sculptor.Ghost = [Away, Away];
        // Letting go of both hands ends the stretch.
        sculptor.Step(stretched, view);
        Assert.False(sculptor.Stretching);
    }

    [Fact]
    public void AOneHandPinchOnTheTimelineSetsALoopMarkerThatFollowsTheHand()
    {
        var (sound, view, sculptor, X) = Editor();
        sculptor.Ghost[1] = Pinch(X(0.25), starts: true);   // the left hand sets the start

        // Setting a marker is not an edit, so no new sound comes back.
        Assert.Null(sculptor.Step(sound, view));
        Assert.Equal(0.25, sculptor.LoopStartAt!.Value, 4);
        Assert.Null(sculptor.LoopEndAt);
        sculptor.Ghost[1] = Pinch(X(0.4));
        sculptor.Step(sound, view);
        Assert.Equal(0.4, sculptor.LoopStartAt!.Value, 4);
        sculptor.Ghost[1] = Away;
        // Releasing the only pinch drops the marker and clears its pending start.
        sculptor.Step(sound, view);
        Assert.True(sculptor.LoopMarkerDropped);
        Assert.Null(sculptor.LoopStartAt);

        // A later right-hand pinch sets the end, leaving the start empty.
        sculptor.Ghost[0] = Pinch(X(0.75), starts: true);   // the right hand sets the end
        sculptor.Step(sound, view);
        Assert.Equal(0.75, sculptor.LoopEndAt!.Value, 4);
        Assert.Null(sculptor.LoopStartAt);
    }

    [Fact]
    public void ASecondHandTurnsAMarkerPinchIntoAStretch()
    {
        var (sound, view, sculptor, X) = Editor();
        sculptor.Ghost[1] = Pinch(X(0.2), starts: true);
        sculptor.Step(sound, view);
        // The left hand is still held while the right starts a new pinch.
        sculptor.Ghost = [Pinch(X(0.4), starts: true), Pinch(X(0.2))];

        sculptor.Step(sound, view);

        Assert.True(sculptor.LoopMarkerCancelled);
        Assert.Null(sculptor.LoopStartAt);
        Assert.True(sculptor.Stretching);
    }

    [Fact]
    public void CrossedHandsGiveBackTheSoundAndLettingGoClearsTheLoopMarkers()
    {
        var (sound, view, sculptor, X) = Editor();
        sculptor.Ghost = [Pinch(X(0.4), starts: true), Pinch(X(0.2), starts: true)];
        sculptor.Step(sound, view);
        sculptor.Ghost[0] = Pinch(X(0.1));   // the right hand passes the left

        // Once the hands cross, the stretch gives back a copy with the original times, not the
        // sound itself.
        Sound crossed = sculptor.Step(sound, view)!;
        Assert.NotSame(sound, crossed);
        Assert.Equal(Times(sound), Times(crossed));
        Assert.False(sculptor.ClearLoopMarkers);
        sculptor.Ghost[0] = Away;
        // The markers are cleared only on release, not while the hands stay crossed.
        sculptor.Step(sound, view);
        Assert.True(sculptor.ClearLoopMarkers);
    }

    [Fact]
    public void StretchMapsTimeAndMarkersPiecewiseAndASqueezeThinsCrowdedPoints()
    {
        Sound sound = Ramp(0.05);
        sound.Loop = new LoopRegion { StartSec = 0.1, EndSec = 0.9 };

        // Everything after 0.6 s moves 0.38 s earlier: the point at 0.65 lands at 0.27, the loop
        // end goes from 0.9 to 0.52, and the duration drops from 1 to 0.62. The loop start at 0.1
        // s lies before the span and stays put.
        Sound squeezed = Sculptor.Stretch(sound, 0.2, 0.6, 0.05);   // 0.4 s to 0.02 s

        Assert.Equal((0.1, 0.52), (squeezed.Loop!.StartSec, Math.Round(squeezed.Loop.EndSec, 4)));
        Assert.Equal(0.62, squeezed.DurationSec, 4);
        double[] t = Times(squeezed);
        Assert.Equal([0, 0.05, 0.1, 0.15, 0.2], t[..5]);
        Assert.Equal([0.27, 0.32, 0.37, 0.42, 0.47, 0.52, 0.57, 0.62], t[^8..]);
        // The squeezed points must stay at least 0.8 MinSpacingSec apart, and the ramp's original
        // 21 points must be fewer.
        Assert.All(t.Zip(t.Skip(1)), g => Assert.True(g.Second - g.First >= 0.8 * Sculptor.MinSpacingSec - 1e-9));
        Assert.True(t.Length < 21, "crowded points were thinned");
    }

    [Fact]
    public void CutRemovesTheSpanLeavingALinearJointAndDropsWhatWasInIt()
    {
        Sound sound = Ramp();
        sound.Hits = [new HitPoint { Time = 0.2 }, new HitPoint { Time = 0.5 }];
        sound.Loop = new LoopRegion { StartSec = 0.4, EndSec = 0.6 };
        foreach (var p in sound.Layers[0].Points) p.Interpolation = Interp.EaseInOut;

        // The point at 0.4 keeps its pitch of 400 cents. A new point at 0.405 carries 650 cents,
        // the ramp's value at 0.65, and 0.7 lands at 0.455. The hit at 0.5 falls in the removed
        // span, and the loop, lying inside it, is gone too.
        Sound cut = Sculptor.Cut(sound, 0.4, 0.65);   // from a point to between two

        Assert.Equal([0, 0.1, 0.2, 0.3, 0.4, 0.405, 0.455, 0.555, 0.655, 0.755], Times(cut));
        var joint = cut.Layers[0].Points[4];
        Assert.Equal((400, 650), (Math.Round(joint.PitchCents), Math.Round(cut.Layers[0].Points[5].PitchCents)));
        // The joint comes out linear although every point was EaseInOut.
        Assert.Equal(Interp.Linear, joint.Interpolation);
        Assert.Equal([0.2], cut.Hits.Select(h => h.Time));
        Assert.Null(cut.Loop);
        Assert.Equal(0.755, cut.DurationSec, 4);
    }

    [Fact]
    public void CropKeepsTheSpanFromZeroWithPointsOnItsEdges()
    {
        Sound sound = Ramp();
        sound.Hits = [new HitPoint { Time = 0.1 }, new HitPoint { Time = 0.5 }];
        sound.Loop = new LoopRegion { StartSec = 0.3, EndSec = 0.6 };

        // Times shift 0.25 earlier, and new edge points at 0 and 0.5 carry the ramp's 250 and 750
        // cents. The hit at 0.5 moves to 0.25, the hit at 0.1 lies outside the span and is
        // dropped, and the loop comes back null.
        Sound crop = Sculptor.Crop(sound, 0.25, 0.75);

        Assert.Equal([0, 0.05, 0.15, 0.25, 0.35, 0.45, 0.5], Times(crop));
        Assert.Equal((250, 750), (Math.Round(crop.Layers[0].Points[0].PitchCents), Math.Round(crop.Layers[0].Points[^1].PitchCents)));
        Assert.Equal([0.25], crop.Hits.Select(h => Math.Round(h.Time, 4)));
        Assert.Null(crop.Loop);
        Assert.Equal(0.5, crop.DurationSec, 4);
    }

    [Fact]
    public void WarpSpreadsTimeAroundAMomentAndNeverReversesIt()
    {
        Sound sound = Ramp();
        Sculptor.Warp(sound, 0.5, 0.5, 0.1);

        // 0.5 × 0.1 × 8/15 is about 0.0267 s. Points on either side of 0.5 move out by that amount
        // while 0.5 stays fixed.
        double shift = 0.5 * 0.1 * 8 / 15;   // each side moves this far out
        Assert.Equal([0 - shift, 0.1 - shift, 0.2 - shift, 0.3 - shift, 0.4 - shift, 0.5, 0.6 + shift, 0.7 + shift, 0.8 + shift, 0.9 + shift, 1 + shift],
            Times(sound), new RoundedEquality());
        Assert.Equal(1 + shift, sound.DurationSec, 4);

        Sound squeezed = Ramp(0.01);
        // A large negative amount must still keep the times strictly increasing.
        Sculptor.Warp(squeezed, 0.5, -50, 0.1);
        double[] t = Times(squeezed);
        Assert.All(t.Zip(t.Skip(1)), g => Assert.True(g.Second > g.First));
    }

    /// <summary>
    /// GetHashCode returns 0 for every value, which makes the comparison use Equals, with its 1e-4
    /// tolerance.
    /// </summary>
    sealed class RoundedEquality : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-4;
        public int GetHashCode(double v) => 0;
    }

    [Fact]
    public void TheViewSpansTheSoundsTimeAcrossItsWidth()
    {
        var sound = new Sound { DurationSec = 2, Layers = [new Layer { Points = [new Point { Time = 0.5 }, new Point { Time = 1.5 }] }] };
        var view = new SculptureView();
        view.Build(sound);

        // The edges fall on the first and last points, 0.5 and 1.5, not on 0 and the 2 s duration,
        // so time 1.0 sits at x 0.
        Assert.Equal(-SculptureView.Width / 2, view.TimeToX(0.5), 5);
        Assert.Equal(SculptureView.Width / 2, view.TimeToX(1.5), 5);
        Assert.Equal(1.0, view.XToTime(0), 5);
        Assert.Equal(1.2, view.XToTime(view.TimeToX(1.2)), 5);
        view.PanTimeTo(1.0, 0.3f);   // the same zoom, moved along
        // Panning puts time 1.0 at x 0.3 at the same zoom, which moves time 0.5 to x 0.
        Assert.Equal(0.3, view.TimeToX(1.0), 5);
        Assert.Equal(0, view.TimeToX(0.5), 5);
    }

    [Fact]
    public void ASoundAtOneInstantStillSpans50Ms()
    {
        var view = new SculptureView();
        view.Build(new Sound { Layers = [new Layer { Points = [new Point { Time = 0.2 }] }] });

        // A single point at 0.2 s still gets a 50 ms span, with its right edge at 0.25 s.
        Assert.Equal(SculptureView.Width / 2, view.TimeToX(0.25), 5);
    }

    [Fact]
    public void TheShippedTutorialStepsHaveUniqueIdsAndUpToDateAnimations()
    {
        // Narration recordings aren't in this build; only the steps' own problems count here.
        string[] kinds = ["id is used twice", "regenerate", "animation"];
        // Problems that match none of these phrases are ignored, so missing narration files cannot
        // fail this test.
        Assert.Empty(TutorialConfig.Problems().Where(p => kinds.Any(p.Contains)));
    }
}
