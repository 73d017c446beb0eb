using ObtaRen.Analysis;
using Sculpt;
using Sculpt.Music;
using Sculpt.Room;
using Sculpt.Spatial;
using Sculpt.Tutorial;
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

// The song opens on the last autosave, else the intro, its library sounds made as the library makes them, and plays.
var session = new MusicSession(AudioOut.Mixer);
var autosave = SongFile.ReadAutosave();
Song song = autosave?.Song ?? SongFile.LoadIntro();
Pipeline.FillLibrarySounds(song);
session.LoadSong(song);
session.PlaySong(0);
double savedAt = 0;

// The song's visuals, made as PcVideo makes them, in the room of NoRoom (only a headset scans one).
IRoomService room = new NoRoom();
room.Start();
var enhance = new Enhance();
var motes = new NoteMotes();
var lines = new LineVis(Tuning.Emitters.DefaultPool) { Motes = motes };
lines.Lines.FillBudget = LineVis.FillBudget;
var places = new EmitterPlaces();
var stages = new RoomStages();
var mist = new Mist();
Func<int, Vec3> sourceOf = i => VisualPlaces.EmitterSource(session.Song.Tracks[i].PlaceNow);
lines.SurfaceOf = i => places.TryGet(i, Time.Total, out var s) ? s : EmitterSurface.Virtual(sourceOf(i), lines.Viewer, lines.FloorY);
lines.ClearAlong = places.ClearAlong;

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
void Open(ObtaRen.Model.Sound s) { sound = s; view.Build(s); player.SetSound(s); }

// The sculpture stands half a metre ahead, below the eyes, and plays there; the editor's first lesson plays
// once over it, its guide hands on the sculpture's time axis.
Matrix editor = Matrix.T(0, -0.3f, -0.5f);
Vec3 focus = editor.Transform(new Vec3(0, SculptureView.Height / 2, 0));
player.Play(sound, editor.Transform(Vec3.Zero));
var demo = Demo.For("timeline", focus, first: true, f => new Vec3(view.TimeToX(f * sound.DurationSec), SculptureView.Height / 2, 0));
// The lesson is shown with its own library sound; at "your turn" the user's sound is put back.
var own = sound;
demo.Steps[^1].Events.Add((0, () => Open(own)));
Open(Pipeline.SculptLibrary(TutorialConfig.DemoSoundOf("timeline")).Sound);
DemoPlayer? lesson = new(demo);
SK.Run(() =>
{
    // The song is kept every half minute, and at the end.
    if (Time.Total - savedAt >= 30) { savedAt = Time.Total; SongFile.WriteAutosave(SongFile.Snapshot(session.Song, autosave?.Name)); }
    lesson?.Update((float)Time.Step, Gaze.AtAny(focus), focus);
    sculptor.Ghost = lesson?.Hands;
    Hierarchy.Push(editor);
    if (sculptor.Step(sound, view) is { } edited) Open(edited);
    if (sculptor.LoopStartAt is not null || sculptor.LoopEndAt is not null)
        player.SetSound(sound = Pipeline.WithLoop(sound, true, sculptor.LoopStartAt ?? sound.Loop?.StartSec ?? 0, sculptor.LoopEndAt ?? sound.Loop?.EndSec ?? sound.DurationSec));
    if (sculptor.ClearLoopMarkers) player.SetSound(sound = Pipeline.WithLoop(sound, false, 0, 0));
    player.Scrub(sculptor.ScrubSec);
    player.Preview(sculptor.PreviewRange);
    view.Draw(player.PlayheadSec, sound.Loop is { } loop ? (loop.StartSec, loop.EndSec) : null);
    if (lesson is not null)
    {
        lesson.Draw(Hierarchy.ToLocal(Input.Head.position));
        Text.Add(lesson.Subtitle, Matrix.T(0, SculptureView.Height + 0.05f, 0), TextStyles.Tip);
        if (lesson.Now == DemoPlayer.Phase.Done) { lesson.Stop(); sculptor.Ghost = null; lesson = null; }
    }
    Hierarchy.Pop();
    player.SetPosition(editor.Transform(Vec3.Zero));
    // The room into the stages, the emitters placed, the notes heard as lines and motes, Enhance's marks, the mist while no room is known.
    room.Update();
    motes.Head = lines.Viewer = Input.Head.position;
    double heard = AudioOut.Player.HeardBeat;
    if (heard >= 0) session.SelectSection(session.Song.ChainAt(heard)); // the section the listener hears
    stages.Update(room.Planes, room.Volumes, room.Map, Matrix.Identity, lines.Viewer, focus, Time.Total);
    places.Update(stages, room.Planes, room.Volumes, lines.Viewer, !stages.KnowsRoom, lines.FloorY, session.Song.Tracks.Count, sourceOf, Time.Total, lines.Lines);
    lines.Update(session, heard, AudioOut.Mixer.Playing, sourceOf, enhance);
    lines.Draw();
    enhance.Update(session, heard, AudioOut.Mixer.Playing, sourceOf);
    enhance.Draw();
    if (!stages.KnowsRoom) mist.Draw(Time.Total);
    AudioOut.Update();
});
SongFile.WriteAutosave(SongFile.Snapshot(session.Song, autosave?.Name));
player.Stop();
AudioOut.Stop();
SK.Shutdown();
