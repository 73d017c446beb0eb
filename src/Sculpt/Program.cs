using ObtaRen.Analysis;
using Sculpt;
using Sculpt.Spatial;
using StereoKit;

// --analyse <folder>: the library's stored analyses, without starting StereoKit.
if (args is ["--analyse", var folder])
{
    Console.WriteLine($"Analysed {Pipeline.AnalyseLibrary(folder)} sounds.");
    return;
}

if (!SK.Initialize(new SKSettings { appName = "Sculpt" })) return;
TextStyles.Load(null);
AudioOut.Start();
if (AudioOut.Player.TakeNotice() is { } notice) Log.Warn(notice);

// Sculpt opens on the bundled sample.
var settings = new SculptSettings();
(float[] samples, int rate) = Pipeline.ReadBundledSample();
FrameAnalysis analysis = Pipeline.Analyse(samples, rate);
Sculpted sculpted = settings.AutoResolution ? Pipeline.SculptAuto(analysis, settings).result : Pipeline.Sculpt(analysis, settings);
ObtaRen.Model.Sound sound = Pipeline.PickTexturesByEar(sculpted, settings, samples, rate).Sound;
var view = new SculptureView();
var sculptor = new Sculptor();
var player = new StreamPlayer();
view.Build(sound);
player.SetSound(sound);

// The sculpture stands half a metre ahead, below the eyes.
Matrix editor = Matrix.T(0, -0.3f, -0.5f);
SK.Run(() =>
{
    Hierarchy.Push(editor);
    if (sculptor.Step(sound, view) is { } edited) { sound = edited; view.Build(sound); player.SetSound(sound); }
    if (sculptor.LoopStartAt is not null || sculptor.LoopEndAt is not null)
        sound = Pipeline.WithLoop(sound, true, sculptor.LoopStartAt ?? sound.Loop?.StartSec ?? 0, sculptor.LoopEndAt ?? sound.Loop?.EndSec ?? sound.DurationSec);
    if (sculptor.ClearLoopMarkers) sound = Pipeline.WithLoop(sound, false, 0, 0);
    player.Scrub(sculptor.ScrubSec);
    player.Preview(sculptor.PreviewRange);
    view.Draw(player.PlayheadSec, sound.Loop is { } loop ? (loop.StartSec, loop.EndSec) : null);
    Hierarchy.Pop();
    player.SetPosition(editor.Transform(Vec3.Zero));
    AudioOut.Update();
});
player.Stop();
AudioOut.Stop();
SK.Shutdown();
