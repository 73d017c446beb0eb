using ObtaRen.Model;
using Sculpt;
using Sculpt.Tutorial;
using StereoKit;
using Xunit;

namespace Tests;

/// <summary>The tutorial: a training's lesson, played over the editor.</summary>
public class TutorialTests
{
    [Fact]
    public void TheEditorsFirstLessonSpeaksItsStepsInOrderAndPlaysToDone()
    {
        string[] lines = TutorialConfig.Steps.Where(s => s.Training == "timeline").Select(s => s.Id).Append("common_your_turn").ToArray();
        var player = new DemoPlayer(Demo.For("timeline", Vec3.Zero, first: true));

        Assert.Equal(lines, player.Demo.Steps.Select(s => s.Line));
        Assert.Equal("Timeline", player.Demo.Title);
        for (int frame = 0; frame < 10_000 && player.Now != DemoPlayer.Phase.Done; frame++) player.Update(0.05f, true, Vec3.Zero);
        Assert.Equal(DemoPlayer.Phase.Done, player.Now);
        Assert.Equal(lines, player.Spoken);
    }

    [Fact]
    public void WhileALessonPlaysTheSculptorFollowsItsGhostHands()
    {
        var sound = new Sound
        {
            RootMidi = 57, DurationSec = 1,
            Layers = [new Layer { Points = [new Point { Time = 0, LoudnessDb = -12 }, new Point { Time = 1, LoudnessDb = -12 }] }],
        };
        var view = new SculptureView();
        view.Build(sound);
        var demo = Demo.For("timeline", Vec3.Zero);
        demo.Steps[0].Right.Add(new HandKey(0, new Vec3(view.TimeToX(0.5), 0.1f, 0), HandShape.Pinched, Pinch: true));
        var player = new DemoPlayer(demo);
        var sculptor = new Sculptor();

        player.Update(0.05f, true, Vec3.Zero);
        sculptor.Ghost = player.Hands;
        sculptor.Step(sound, view);

        Assert.Equal(0.5, sculptor.LoopEndAt!.Value, 2);
    }
}
