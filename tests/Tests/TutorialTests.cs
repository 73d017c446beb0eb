/*
 * Plays the "timeline" lesson with a DemoPlayer and checks both its script and its effect on the
 * editor. The first test steps the player in 0.05 s frames until Done and compares the spoken
 * lines with the configured step ids plus a closing line. The second feeds the player's ghost
 * hands into a Sculptor at 60 frames a second, rebuilding the view whenever an edit comes back.
 * Along the way it records scrubbing, previewing, loop marks and the longest stretched length,
 * then checks where the marks and the final length landed.
 */
using ObtaRen.Model;
using Sculpt;
using Sculpt.Tutorial;
using StereoKit;
using Xunit;

namespace Tests;

/// <summary>Tests that drive a DemoPlayer: GhostHand poses the hands in one shared rig, so they take turns.</summary>
[CollectionDefinition("Ghost hands")]
public sealed class GhostHandsCollection;

/// <summary>The tutorial: a training's lesson, played over the editor.</summary>
[Collection("Ghost hands")]
public class TutorialTests
{
    [Fact]
    public void TheEditorsFirstLessonSpeaksItsStepsInOrderAndPlaysToDone()
    {
        // The lesson's lines are the timeline training's step ids in config order, with the shared
        // closing line appended.
        string[] lines = TutorialConfig.Steps.Where(s => s.Training == "timeline").Select(s => s.Id).Append("common_your_turn").ToArray();
        var player = new DemoPlayer(Demo.For("timeline", Vec3.Zero, first: true));

        Assert.Equal(lines, player.Demo.Steps.Select(s => s.Line));
        Assert.Equal("Timeline", player.Demo.Title);
        // The 10,000-frame cap (500 s at 0.05 s a frame) ends the loop if the lesson never
        // finishes, and the next assert then fails.
        for (int frame = 0; frame < 10_000 && player.Now != DemoPlayer.Phase.Done; frame++) player.Update(0.05f, true, Vec3.Zero);
        Assert.Equal(DemoPlayer.Phase.Done, player.Now);
        Assert.Equal(lines, player.Spoken);
    }

    [Fact]
    public void TheLessonsGhostHandsMakeTheSculptorScrubPreviewMarkThenStretchAndSqueeze()
    {
        var sound = new Sound
        {
            RootMidi = 57, DurationSec = 1,
            Layers = [new Layer { Points = [.. Enumerable.Range(0, 11).Select(i => new Point { Time = i / 10.0, LoudnessDb = -12 })] }],
        };
        var view = new SculptureView();
        view.Build(sound);
        // The coil maps a fraction of the sound's length to the view's x at that time, half way
        // up, so the lesson's hands reach matching spots on the sculpture.
        var player = new DemoPlayer(Demo.For("timeline", Vec3.Zero, coil: f => new Vec3(view.TimeToX(f * sound.DurationSec), SculptureView.Height / 2, 0)));
        var sculptor = new Sculptor();
        double? start = null, end = null;
        double stretched = 0;
        bool scrubbed = false, previewed = false;

        while (player.Now != DemoPlayer.Phase.Done)
        {
            player.Update(1 / 60f, true, Vec3.Zero);
            sculptor.Ghost = player.Hands;
            // A non-null result is an edited sound; rebuilding the view keeps the next frame's
            // positions in step with it. The loop marks that follow keep their last seen value
            // when the sculptor reads null.
            if (sculptor.Step(sound, view) is { } edited) { sound = edited; view.Build(sound); }
            (start, end) = (sculptor.LoopStartAt ?? start, sculptor.LoopEndAt ?? end);
            scrubbed |= sculptor.ScrubSec is not null;
            previewed |= sculptor.PreviewRange is not null;
            // Records the longest duration while the stretch step runs, before the squeeze
            // shortens it.
            if (player.CurrentStep!.Line == "timeline_06_stretch") stretched = Math.Max(stretched, sound.DurationSec);
        }

        // Every step but the last has a right-hand pose.
        Assert.All(player.Demo.Steps.SkipLast(1), s => Assert.NotEmpty(s.Right));
        Assert.True(scrubbed && previewed);
        // Loop marks at a quarter and three quarters of the one-second sound, to two decimal
        // places.
        Assert.Equal(0.25, start!.Value, 2);
        Assert.Equal(0.75, end!.Value, 2);
        // The gap is 0.2 s; at 1.8 times it is 0.36 s, so the sound grows to 1 + 0.16 = 1.16 s.
        Assert.InRange(stretched, 1.14, 1.18);           // 40%-60% pulled to 1.8 times its gap
        // 0.9 s is the 0.8 s outside the gap plus half of its original 0.2 s.
        Assert.InRange(sound.DurationSec, 0.88, 0.92);   // then pushed to half of it
    }
}
