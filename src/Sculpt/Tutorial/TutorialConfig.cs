/*
 * Holds the guided tutorial's step table and its help-text table, and answers lookups on them for
 * the rest of the app. Steps are looked up by id through two dictionaries built lazily on the
 * first Find or TitleOf call. Each training's demo sound comes from its first step's Sound, and
 * later changes from the rest of its steps. Problems checks the whole table against embedded
 * narration and song resources, the stored animation fingerprints and the sound library. A
 * developer-mode flag is kept in memory and written to a settings file each time it is set.
 */
using Sculpt.Tools;
using StereoKit;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Sculpt.Tutorial;

/// <summary>
/// The guided tutorial's steps and tip texts, with checks on their recordings, animations and demo sounds.
/// </summary>
public static class TutorialConfig
{
    public const bool DevModeDefault = false;
    /// <summary>Developer mode's setting, saved to the settings folder whenever it is set.</summary>
    public static bool DevMode { get => devMode ??= false; set { devMode = value; try { Directory.CreateDirectory(Path.GetDirectoryName(DevModePath)!); File.WriteAllText(DevModePath, value ? "1" : "0"); } catch (Exception e) { Log.Warn("Could not save developer mode: " + e.Message); } } }
    /// <summary>
    /// Stays null until DevMode is first read or set. The getter turns null into false. The setter
    /// stores the new value before it tries to write the file, so a failed write is only logged and
    /// the in-memory value still changes.
    /// </summary>
    static bool? devMode;
    /// <summary>
    /// The flag is written as the single character 1 or 0 to this path under the user folder. The
    /// setter creates the Settings folder first, so the first write works on a fresh install.
    /// </summary>
    static string DevModePath => Path.Combine(PlatformPaths.UserFolder(), "Settings", "devmode.txt");
    /// <summary>
    /// Problems checks for this song as the embedded resource songs/intro.json, using that literal
    /// path rather than this constant.
    /// </summary>
    public const string StartupSong = "intro";
    public const float NarrationDistance = 0.2f;

    /// <summary>The sound a demo whose first step names none is shown with and played through.</summary>
    public const string DefaultDemoSound = "basic Tone";
    /// <summary>The demo sound that means your own sound instead of a library one.</summary>
    public const string OwnSound = null;
    /// <summary>
    /// Groups keep the order in which each Training first appears, and g.First() is that training's
    /// earliest step in array order. So the pair holds the sound of the training's first step.
    /// Empty sounds are dropped but null ones (OwnSound) are kept, which lets DemoSoundProblems
    /// note trainings left on your own sound. Example: "timeline" gives ("timeline", "basic Siren")
    /// from 01_intro.
    /// </summary>
    public static IEnumerable<(string Training, string Sound)> DemoSounds =>
        Steps.GroupBy(x => x.Training).Select(g => (g.Key, g.First().Sound)).Where(x => x.Item2 != "");

    /// <summary>The chosen sound of a demo's own first step, or the default when that names none.</summary>
    public static string DemoSoundOf(string demo)
    {
        // Returns at the first step of the demo in array order, so only that step's Sound matters.
        // An empty Sound falls back to DefaultDemoSound, but a null Sound (OwnSound) is returned
        // as null. Example: "volume" finds 01_louder and returns "basic 808 kick".
        foreach (var s in Steps) if (s.Training == demo) return s.Sound != "" ? s.Sound : DefaultDemoSound;
        // Reached only when no step has this Training, for example a misspelt demo name.
        return DefaultDemoSound;
    }

    /// <summary>The library files a demo's later steps change its sound to, in order.</summary>
    public static IEnumerable<string> LaterDemoSounds(string demo) => Steps.Where(x => x.Training == demo).Skip(1)
        .Select(x => x.Sound).OfType<string>().Where(f => f.Length > 0).Distinct();

    /// <summary>The steps by id.</summary>
    static Dictionary<string, TutorialStep> byId;
    /// <summary>Each step's title as its hint shows it: a part names itself once on its first hint, and
    /// the rest show that same title.</summary>
    static Dictionary<string, string> titles;

    public const float NarrationTailSec = 1f;
    public const float TipAboveGap = 0.01f;
    public const float TipSideGap = 0.03f;
    public const float TipPopSec = 0.6f;

    /// <summary>
    /// Builds byId and titles in one pass over Steps, the first time either is needed. After that
    /// the early return makes it a no-op. Both Find and TitleOf call it before touching the
    /// dictionaries.
    /// </summary>
    static void Index()
    {
        // byId is assigned last in this method, so a non-null byId means titles is ready as well.
        if (byId != null) return;
        // Filled as locals and published only at the end, so the static fields are never seen half
        // built.
        var d = new Dictionary<string, TutorialStep>(); var t = new Dictionary<string, string>();
        // sec is the training being walked and cur the last non-empty title inside it.
        string sec = "", cur = "";
        foreach (var s in Steps)
        {
            // Entering a new training clears the carried title, so a training whose first step has
            // no title does not borrow one from the training before it.
            if (s.Training != sec) { sec = s.Training; cur = ""; }
            // Any non-empty title replaces the carried one, including a title made only of a
            // space, as music's look_here has. Example: volume gives 01_louder "Volume", then
            // 02_quieter and 03_size_strength also map to "Volume".
            if (s.Title.Length > 0) cur = s.Title;
            // TryAdd keeps the first step for a repeated id. "look_here" and "your_turn" appear in
            // both "common" and "music", so Find returns the "common" ones.
            d.TryAdd(s.Id, s);
            // Also first-wins, so a repeated id keeps the title worked out for its first
            // occurrence.
            t.TryAdd(s.Id, cur);
        }
        // titles goes first so the byId null check in this method only passes once both are set.
        titles = t; byId = d;
    }

    /// <summary>
    /// Returns null for an unknown id rather than throwing. It must not be called with a null id,
    /// because dictionary lookups reject null keys; PlaceOf, AdjustOf and TitleOf check for null
    /// themselves.
    /// </summary>
    public static TutorialStep Find(string id)
    {
        // Builds the index on first use, so Find works however early it is called.
        Index();
        return byId.TryGetValue(id, out var step) ? step : null;
    }

    /// <summary>
    /// A null id or an unknown step gives TipPlace.Same, the same result as a blank window
    /// position. A position text that ParsePlace does not know becomes the TipPlace default value,
    /// and Problems reports that step. AdjustOf below returns null only when Adjust is 0 and the
    /// position is blank; otherwise it divides centimetres by 100. Example: Adjust 5 gives 0.05,
    /// and -5 gives -0.05.
    /// </summary>
    public static TipPlace PlaceOf(string id) => id != null && Find(id) is { } s ? ParsePlace(s.WindowPosition).GetValueOrDefault() : TipPlace.Same;
    /// <summary>A step's own offset, its Adjust in cm given in metres, or none.</summary>
    public static float? AdjustOf(string id) => id != null && Find(id) is { } s && (s.Adjust != 0 || s.WindowPosition.Trim().Length > 0) ? s.Adjust / 100f : null;

    /// <summary>
    /// Returns null only for text it does not recognise, which lets Problems tell an unknown word
    /// apart from a deliberate blank.
    /// </summary>
    static TipPlace? ParsePlace(string text)
    {
        // Trimming and lower-casing make " Center" and "CENTRE" equal to "centre".
        // ToLowerInvariant keeps the match independent of the device's culture.
        switch (text.Trim().ToLowerInvariant())
        {
            // Blank is valid and means the window stays where it is.
            case "": return TipPlace.Same;
            // Three spellings land on the same place; 02_loop's "center" relies on this.
            case "centre": case "center": case "middle": return TipPlace.Centre;
            // "above" means Top, while "below" below is its own place and not the opposite of this
            // one.
            case "top": case "above": return TipPlace.Top;
            // "bottom" and "below" are separate places with separate results.
            case "bottom": return TipPlace.Bottom;
            case "right": return TipPlace.Right;
            case "below": return TipPlace.Below;
            // "tracks" is used by the record_01 and edit_track steps.
            case "tracks": return TipPlace.Tracks;
            // Any other word gives null: Problems lists the step, and PlaceOf falls back to the
            // enum's default value.
            default: return null;
        }
    }

    /// <summary>The tip's forward distance, kept in Tuning.Lanes.TipForward.</summary>
    public static float TipForward { get => Tuning.Lanes.TipForward; set => Tuning.Lanes.TipForward = value; }

    /// <summary>A step's title as its hint shows it, or empty.</summary>
    public static string TitleOf(string id)
    {
        // Builds the index first, because titles is filled by the same pass as byId.
        Index();
        // Returns the carried title worked out in Index, so a step with an empty Title still shows
        // its part's name. A null or unknown id gives an empty string.
        return id != null && titles.TryGetValue(id, out var t) ? t : "";
    }

    /// <summary>The window's words, or the key itself if it is unknown (and noted once).</summary>
    public static string Tip(string key)
    {
        // The key itself is returned for an unknown tip, so the window shows the raw key instead
        // of failing.
        if (Tips.TryGetValue(key, out var t)) return t;
        // HashSet.Add returns false on a repeat, so each missing key is logged only the first time
        // it is asked for.
        if (missingTips.Add(key)) Log.Warn("Tutorial config: no tip \"" + key + "\" in TutorialConfig.Tips");
        // Returned on every call for a missing key, not only the first.
        return key;
    }
    /// <summary>
    /// Shared by all calls to Tip for the life of the process, and never cleared.
    /// </summary>
    static readonly HashSet<string> missingTips = new();

    /// <summary>A hash of a step's hands and advanceOn text, to tell when its animation is out of date.</summary>
    public static string Fingerprint(TutorialStep s)
    {
        // This is the 32-bit FNV-1a offset basis; 16777619 below is the FNV prime.
        uint h = 2166136261;
        // The newline between the two parts keeps Hands "ab" with AdvanceOn "" distinct from Hands
        // "a" with AdvanceOn "b". Each UTF-16 char is mixed in whole rather than byte by byte, and
        // the multiply relies on uint wrapping modulo 2^32.
        foreach (char c in s.Hands + "\n" + s.AdvanceOn)
        { h ^= c; h *= 16777619; }
        // Eight lowercase, zero-padded hex digits, to compare as text with the values stored in
        // TutorialFingerprints.Made.
        return h.ToString("x8");
    }

    /// <summary>What's wrong with the configuration: missing recordings, unknown places, or a hand animation
    /// that's changed since it was last made (regenerate "Y") or was never made. Empty when all's well.</summary>
    public static List<string> Problems()
    {
        // Collects messages in order: every step's checks in table order, then the demo-sound
        // checks, then the startup song.
        List<string> p = new();
        // Narration and songs are looked up as embedded resources of the assembly that holds this
        // class.
        var asm = typeof(TutorialConfig).Assembly;
        // Tracks ids seen so far, so the second and later uses of an id are reported.
        HashSet<string> ids = new();
        // Each step is checked on its own, so one step can add several messages.
        foreach (var s in Steps)
        {
            // Set.Add fails on a repeat. The "look_here" and "your_turn" entries under "music" are
            // reported here, since "common" uses the same ids first.
            if (!ids.Add(s.Id)) p.Add(s.Id + ": the id is used twice");
            // The pattern accepts only the exact strings "Y" and "N". Lowercase "y", "Yes" and
            // null are all reported.
            if (s.Regenerate is not ("Y" or "N")) p.Add(s.Id + ": regenerate is \"" + s.Regenerate + "\" (it must be \"Y\" or \"N\")");
            if (s.Delay < 0) p.Add(s.Id + ": the delay is negative");
            // Adjust is read as centimetres, matching AdjustOf's division by 100. A value of 60 is
            // flagged as probably metres, while 0.05, a likely metres value, passes as half a
            // centimetre.
            if (MathF.Abs(s.Adjust) > 50) p.Add($"{s.Id}: adjust is {s.Adjust} cm (more than 50 cm: is it in metres?)");
            // Blank passes, because ParsePlace maps it to Same; only unrecognised words give null.
            if (ParsePlace(s.WindowPosition) == null) p.Add(s.Id + ": windowPosition \"" + s.WindowPosition + "\" isn't one of centre, top, bottom, below, tracks, right (or blank)");
            // Counts how many of the narration extensions have an embedded file named
            // narration/<id><extension>. Dispose closes each stream found and returns true, so the
            // check fits inside the Count predicate without leaving streams open. Repeated ids
            // share one recording name.
            int n = Narration.Extensions.Count(e => asm.GetManifestResourceStream("narration/" + s.Id + e) is { } rs && Dispose(rs));
            // No file at all is reported. More than one matching extension falls to the next
            // branch.
            if (n == 0) p.Add(s.Id + ": no recording (sculpt\\Narration\\" + s.Id + ".mp3; a silent placeholder will do)");
            else if (n > 1) p.Add(s.Id + ": both an .mp3 and a .wav (the .mp3 is used: delete the .wav)");
            // A step with both Hands and AdvanceOn empty has nothing to animate, so a missing
            // animation for it is not reported.
            var animatable = s.Hands.Length > 0 || s.AdvanceOn.Length > 0;
            // fp is the fingerprint stored when the step's animation was last made; it is only
            // read when made is true.
            bool made = TutorialFingerprints.Made.TryGetValue(s.Id, out var fp);
            // Only one of the three animation messages is added, checked in this order. A "Y" step
            // is reported whatever its fingerprint. A made animation with a different fingerprint
            // comes next, even for a step that is not animatable. A never-made animation is
            // reported last, and only when there is something to animate.
            if (s.Regenerate == "Y") p.Add(s.Id + ": flagged for an animation update (regenerate: \"Y\")");
            else if (made && fp != Fingerprint(s)) p.Add(s.Id + ": its hands or advanceOn text changed since its animation was made: set regenerate to \"Y\"");
            else if (!made && animatable) p.Add(s.Id + ": no animation has been made for it yet: set regenerate to \"Y\"");
        }
        // Demo-sound messages come after all the per-step messages.
        p.AddRange(DemoSoundProblems());
        // The stream is only opened to prove the resource exists, then closed straight away.
        if (asm.GetManifestResourceStream("songs/intro.json") is { } si) si.Dispose();
        else p.Add("startup song \"intro\" isn't in the app (sculpt\\Songs\\intro.json): the first sample song plays instead");
        // An empty list means no check found anything.
        return p;
    }

    /// <summary>
    /// Closes the stream and returns true, so it can be used as a condition inside a LINQ
    /// predicate.
    /// </summary>
    static bool Dispose(Stream s) { s.Dispose(); return true; }

    /// <summary>Every demo sound the config names is in the library; a demo left on your own sound is noted.</summary>
    static IEnumerable<string> DemoSoundProblems()
    {
        // Library file names are compared ignoring case, so "Basic tone" would match "basic Tone".
        var files = Pipeline.Library().Select(e => e.File).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Checks each training's first-step sound, every later sound of every training, and
        // DefaultDemoSound even when no step falls back to it. Null (your own sound) is skipped
        // because it is not a library file. A sound used in more than one place is checked, and
        // reported, once for each place. Example: "basic Siren" is timeline's first sound and one
        // of pitch's later sounds.
        foreach (var f in DemoSounds.Select(d => d.Sound)
                     .Concat(Steps.Select(x => x.Training).Distinct().SelectMany(LaterDemoSounds))
                     .Append(DefaultDemoSound))
            if (f != null && !files.Contains(f)) yield return "demo sound \"" + f + "\" isn't in the library (Samples\\library\\library.txt)";
        // Only trainings whose first step is null (OwnSound) are noted; "hits" is left out of this
        // note. Empty first-step sounds never reach here, because DemoSounds drops them.
        foreach (var (training, sound) in DemoSounds)
            if (sound == null && training != "hits") yield return "demo sound for \"" + training + "\": your own sound (it may not suit the demo)";
    }

    /// <summary>
    /// Runs the full Problems pass and logs each message as a warning, with a common prefix. It
    /// logs nothing when the configuration has no problems.
    /// </summary>
    public static void LogProblems() { foreach (var p in Problems()) Log.Warn("Tutorial config: " + p); }

    /// <summary>What each step studies (Training), its id and title, its words and hand's routine, when it
    /// advances, its demo sound, where its window sits and its delay and offset. Steps from the same
    /// training run one after the other.</summary>
    public static readonly TutorialStep[] Steps = new[] {

        // Start
        new TutorialStep("start", "welcome_back", "", "Welcome back.\nYour kit position and session have been restored.", "Only as the first window of a start-up appears: both hands rise from below the window's sides to just above it, palms facing you and fingers up (thumbs towards the middle), wave hello side to side for 3 s, then drop away. Shown when the room scan is loaded, you're inside it, and a kit placed in this room is found: the kit is shown where it was left, with a 10 cm outlined 3D arrow (the hands' style) centred 10 cm above the window, pointing at it. Buttons: Rescan room, Pick a new kit location, Continue."),
        new TutorialStep("start", "check_scan", "", "Hi there. Does your room scan look OK? Choose rescan if it needs improving, otherwise let's set up your workspace.", "Only as the first window of a start-up appears: the hello wave (as welcome_back). Shown when the room scan is loaded and you're inside it, but no kit was placed in this room (also on coming back from a scan). Buttons: Rescan room, Pick a new kit location."),
        new TutorialStep("start", "no_scan", "", "Hi there. ElmeZo works best in a scanned room. We'll be able to save your kit position for your next session, position music visualisations on your actual surfaces, and open a portal through your walls to see the music tracks.", "Only as the first window of a start-up appears: the hello wave (as welcome_back). Shown with no room scan, no permission for it, or when you're outside the scanned room (a saved kit is then ignored). Buttons: Scan room, I don't want to scan room."),
        new TutorialStep("start", "place_kit", "", "Hold both palms face down where you'd like to position your workspace. On a desk surface is good, but floating in the air works too, if you want to play standing or sat on a sofa.", "Just below the tip window: both hands rise palms up, turn over to palms down as they come up, settle, hold for 3 s, then drop away. Again 5 s later, until your own hands are down.", regenerate: "N", next: "Both your palms are held flat, face down, and still for 2 s: the kit is placed there, the window closes, the pads scale into place and the windows fade in (then a new user's Start training)."),
        new TutorialStep("start", "grab_bar", "Moving the windows", "If your workspace position ever needs adjusting, including how the panels automatically tilt towards you, pinch and drag the grab bar below.", "Right hand rises from below to the grab bar under the main windows, pinches it and holds it for 2 s without moving it (the bar and the windows stay where they are), lets go and drops away.", regenerate: "N", placement: "centre"),

        // Timeline (step 01-07)
        new TutorialStep("common", "look_here", "", "Have a look at the coil for a quick demo.", "", next: "You look at the demo (the coil, its panel or the hands) for 0.35 s. Said while it waits, once you've looked away for 1 s; the hands pulse faintly at their first place.", regenerate: "N"),
        new TutorialStep("common", "your_turn", "", "Your turn! Tap the question mark to see it again.", "No hands (3.2 s): the last step of the first demo you see (editor or music), then never again until Show the demos again. At its start the sound, its settings and Undo are put back as they were.", regenerate: "N"),
        new TutorialStep("timeline", "01_intro", "Timeline", "This is where you'll make changes to your sounds length.", "Right hand rises from below on your side to point at the coil 15% of the way along, and waits there.", regenerate: "N", sound: "basic Siren", placement: "centre"),
        new TutorialStep("timeline", "02_point", "Moment preview", "Touch the coil to preview that particular moment.", "Right index glides slowly along the coil from 15% to 85% (3 s, so you hear each moment), then lifts off towards you.", regenerate: "N", placement: "centre"),
        new TutorialStep("timeline", "03_two_fingers", "Loop preview", "Or use two fingers to hear your sound loop between them.", "Left index comes in to touch the coil at 30% while the right touches it at 65%; both hold for 2 s (the part between them loops), then both lift away, relaxed.", regenerate: "N", placement: "centre"),
        new TutorialStep("timeline", "04_set_markers", "Set markers", "To select part of a sound, pinch it with your left hand to mark the start, and your right hand to mark the end.", "Left hand pinches the coil at 25% (sets the loop start) and lets go; then the right hand pinches it at 75% (sets the loop end) and lets go.", regenerate: "N", placement: "centre"),
        new TutorialStep("timeline", "05_delete_crop", "Delete and crop", "Once markers are set, you can use the buttons to delete your selection, or crop it to make that selection your whole sound.", "The markers from step 04 stay set. Left hand drops away; right hand points at Delete (no press), then taps Crop for real as the line says \"crop it\" (the sound is cropped to the selection), and drops away.", regenerate: "N", placement: "centre"),
        new TutorialStep("timeline", "06_stretch", "Stretch", "To stretch part of a sound, pinch the start and end, and pull your hands further apart.", "Clear the previous markers. Both hands pinch the coil either side of the middle (40% and 60%), then pull apart to about 1.8 times the gap (time stretches), still pinching. Hold it stretched for 1 s.", regenerate: "N", placement: "centre"),
        new TutorialStep("timeline", "07_squeeze", "Squeeze", "Bring your hands together to compress that part of the sound.", "Still pinching, both hands push together to about half the initial gap (it squeezes), hold, let go and drop away below on your side.", regenerate: "N", placement: "centre"),

        // Volume (step 01-03)
        new TutorialStep("volume", "01_louder", "Volume", "Sweep your right fingertip along the coil to make the touched part louder.", "Right hand rises from below to the left end of a 30 cm stretch of the coil centred on a quieter part and makes 3 side-to-side sweeps along it, following the coil (louder).", regenerate: "N", sound: "basic 808 kick", placement: "centre"),
        new TutorialStep("volume", "02_quieter", "", "Your left hand does the opposite: it makes it quieter.", "Right hand drops away; left hand rises to the right end of a 30 cm stretch centred on the second loud spot and makes 3 side-to-side sweeps along it (quieter), then drops away.", regenerate: "N", placement: "centre"),
        new TutorialStep("volume", "03_size_strength", "", "The size slider controls the size of your brush. Strength sets how much it changes.", "Right hand rises to the options window, points at the Size slider for 2 s, then at the Strength slider for 1 s (no press), then drops away.", regenerate: "N", placement: "below"),

        // Pitch (step 01-04)
        new TutorialStep("pitch", "01_push_up", "Pitch", "Push the coil's centre line with a fingertip. Push it up, to raise the pitch.", "Right index rises to just below the coil at the first of two loud spots, touches its underside and pushes it up 4.5 cm over 1.6 s (the pitch rises there), holds, pulls back down and drops away. It points along the push, leaning away from you.", regenerate: "N", sound: "basic Tone", placement: "centre"),
        new TutorialStep("pitch", "02_push_down", "", "Push it down from above to lower the pitch. Either hand works.", "Left index comes to just above the coil at the second loud spot, pushes it down 3.5 cm over 1.6 s, holds, lifts back up and drops away.", regenerate: "N", placement: "centre"),
        new TutorialStep("pitch", "03_root", "", "The root buttons change the whole sound, by a semitone or an octave.", "Right hand rises to the options window, taps +oct (the root goes up an octave), waits 0.6 s, taps -oct (back where it was).", regenerate: "N", delay: 1f, placement: "below"),
        new TutorialStep("pitch", "04_autotune", "", "Use the auto-tune slider to make your sound more in tune. The line behind the coil shows how autotune pulls it towards semitones. If your sound doesn't fit the music well, try pushing more of it onto better fitting pitch.", "Right hand slides the auto-tune to 100%, then points at and follows the autotune line on the background for 3 s, then slides auto-tune back to 0, and drops away.", regenerate: "N", sound: "basic Siren", placement: "below"),

        // Space (step 01-02)
        new TutorialStep("space", "01_push", "Space", "Push part of the coil's centre line away from you, and that part sounds far off and echoey.", "Right index pushes the middle 30% of the coil fully into the distance: a row of 2 to 8 overlapping pushes along it, each from in front of the coil to past its far side and back, pointing away from you. Then it drops away, and the step holds a moment so you hear the far end.", regenerate: "N", delay: 1f, sound: "basic Drop", placement: "centre"),
        new TutorialStep("space", "02_closer", "", "Push from behind, towards you, to bring it closer.", "Left hand rises behind the coil and its index pushes middle 30% of the coil back fully towards the front: a row of 2 to 8 overlapping pushes along it, each from in behind the coil to past its far front side and back, pointing back towards you. Then it drops away, and the step holds a moment so you hear it.", regenerate: "N", delay: 0.5f, placement: "centre"),

        // Tremolo (step 01-02)
        new TutorialStep("tremolo", "01_add", "Tremolo", "A loudness-wobble is a tremolo. Sweep with your right hand to add more.", "Right hand rises to the left end of a 30 cm stretch of the coil centred on the spot where the wobble is least strong and makes 3 side-to-side sweeps along it, following the coil (more wobble).", regenerate: "N", delay: 0.5f, sound: "basic Pluck", placement: "below"),
        new TutorialStep("tremolo", "02_remove", "", "Your left hand takes it away again.", "Right hand drops away; left hand rises to the right end of the same stretch and makes 3 side-to-side sweeps along it (less wobble), then drops away.", regenerate: "N", placement: "below"),

        // Vibrato (step 01-02)
        new TutorialStep("vibrato", "01_add", "Effects: Vibrato", "A pitch-wobble is a vibrato. Sweep with your right hand to add more.", "Right hand rises to the left end of a 30 cm stretch of the coil centred on the first of two spots where the wobble is strongest and makes 3 side-to-side sweeps along it, following the coil (more wobble).", regenerate: "N", sound: "basic Pluck", placement: "below"),
        new TutorialStep("vibrato", "02_remove", "", "Your left hand takes it away.", "Right hand drops away; left hand rises to the right end of a 30 cm stretch centred on the second spot and makes 3 side-to-side sweeps along it (less wobble), then drops away.", regenerate: "N", placement: "below"),

        // Rate (step 01-02)
        new TutorialStep("rate", "01_faster", "Effects: Rate", "The rate sets how fast the wobble goes. Your right hand makes it faster.", "Right hand rises to the left end of a 30 cm stretch of the coil centred on the first of two wobbling spots and makes 3 side-to-side sweeps along it, following the coil (faster wobble).", regenerate: "N", sound: "basic Vibrato", placement: "below"),
        new TutorialStep("rate", "02_slower", "", "Your left hand makes it slower.", "Right hand drops away; left hand rises to the right end of a 30 cm stretch centred on the second spot and makes 3 side-to-side sweeps along it (slower wobble), then drops away.", regenerate: "N", placement: "below"),

        // Texture (step 01-05)
        new TutorialStep("texture", "01_pick", "Settings", "You can change the feel of your whole sound with these buttons.", "Right hand rises to the options window and taps two textures in turn (the first two that aren't the current one), 1.2 s apart so you hear each.", regenerate: "N", sound: "hum", placement: "below"),
        new TutorialStep("texture", "02_auto", "", "Auto uses the most suitable effects for different parts of the sound.", "Right hand taps Auto (back to the tracer's choice) and drops away.", regenerate: "N", placement: "below"),
        new TutorialStep("texture", "03_hold", "", "The different 'hold' modes change what happens if you hold a note on.", "Right hand raises and moves over the three mode buttons.", regenerate: "N", placement: "below"),
        new TutorialStep("texture", "04_hold_options", "", "It could play just once, instantly repeat, or bounce back and forth.", "Right hand clicks Off, .5 s wait, then clicks Repeat, .5s wait then clicks Bounce.", regenerate: "N", placement: "below"),
        new TutorialStep("texture", "05_bounce", "", "In bounce mode you can pinch with your right and left hand to set markers. After playing once it will bounce between these points for as long as the note is held.", "Right hand raises and sets the end of bounce marker at 90%, then left hand raises and sets the start of bounce marker at 70% (one after the other: two pinches held together would stretch the sound). The hands drop and we wait for the bounce to complete a full cycle.", regenerate: "N", placement: "below"),

        // Brightness (step 01-02)
        new TutorialStep("brightness", "01_brighter", "Brightness", "Sweep the coil with your right hand to make it more bright, sharp and sparkling.", "Right hand rises to the left end of a 30 cm stretch of the coil centred on the first of two loud spots (30% of the sound apart) and makes 3 side-to-side sweeps along it, following the coil (brighter).", regenerate: "N", sound: "basic Tone", placement: "centre"),
        new TutorialStep("brightness", "02_darker", "", "Sweep with your left hand to make it darker, warmer and more dull.", "Right hand drops away; left hand rises to the right end of a 30 cm stretch centred on the second loud spot and makes 3 side-to-side sweeps along it (darker), then drops away.", regenerate: "N", placement: "centre"),

        // Noise (step 01-02)
        new TutorialStep("noise", "01_noisier", "Noise", "Your right hand changes the sound it touches to be more breathy and noisy.", "Right hand rises to the left end of a 30 cm stretch of the coil centred on the first of two loud spots and makes 3 side-to-side sweeps along it, following the coil (more noise: the coil frays).", regenerate: "N", sound: "basic Square", placement: "centre"),
        new TutorialStep("noise", "02_purer", "", "Your left hand takes it back to a more pure, clear tone.", "Right hand drops away; left hand rises to the right end of the same stretch and makes 3 side-to-side sweeps along it (back to pure tone: the coil rounds again), then drops away.", regenerate: "N", placement: "centre"),

        // Hits (step 01-03)
        new TutorialStep("hits", "01_edit", "Bursts", "Bursts are short, separate moments inside your sound: a click, a pop, a tap. Pinch and drag the markers to reposition them, or click the button below one of them to open in its own editor.", "Wait until narration half way through, Right hand rises to the loudest hit (preferring one near the middle), then pinch and drag the hit marker, move it 5cm and then move it back and release, then tap its edit button as the narration ends: the hit opens on its own.", regenerate: "N", sound: "beatbox Kick", placement: "centre"),
        new TutorialStep("hits", "02_shape", "", "You can these edit bursts, just like any other sound.", "Right hand taps Octave up in the options (its thump goes up an octave), then waits 1 s.", regenerate: "N", delay: 0.5f, placement: "below"),
        new TutorialStep("hits", "03_done", "", "Tap Done to go back to the parent sound.", "Wait 1 s, then Right hand taps Done (back to the whole sound) and drops away.", regenerate: "N", placement: "below"),

        // Music (your_turn)
        new TutorialStep("music", "look_here", " ", "Loading next demo...", "", next: "You look at the demo (its focus, its panel or the hands) for 0.35 s. Said while it waits, once you've looked away for 1 s.", regenerate: "N"),
        new TutorialStep("music", "your_turn", "", "Your turn! Tap the question mark to see it again.", "No hands (3.2 s): the last step of the Mix or Edit notes demo if it is the first demo you see, then never again. At its start the notes, Undo, transport, mixer and track places are put back as they were.", regenerate: "N"),

        // Mix
        new TutorialStep("mix", "01_you", "The sphere mixer", "This is the track mixer. The pale sphere in the middle is you: pinch and drag it to reposition the whole mixer.", "Wait 2 seconds, then the right hand rises from below, pinches the pale centre sphere (you) and moves it 5 cm right and 3 cm up (the whole mixer moves), holds it for .5 s, then takes it back to it's initial position and lets go.", regenerate: "N", placement: "right"),
        new TutorialStep("mix", "02_track", "", "Each coloured sphere is a track. Pinch and drag one and move it anywhere around you.", "Right hand pinches the focused track's sphere, brings it to 3 cm from the centre sphere, then smoothly in a radial arc, carries it round the centre sphere until it is back in it's original position. Keep pinching it for the next step. Take 5 s so it can be clearly heared.", regenerate: "N", placement: "right"),
        new TutorialStep("mix", "03_far", "", "Nearer is louder, and the further away it gets, the more it fades.", "Still pinching, it holds the track close to the center. Wait 2 s then moves straight out past the outer ring (it fades), holds 1.4 s, and brings it back to where it originaly started, release pinch and drop the hand away.", regenerate: "N", placement: "right"),
        new TutorialStep("mix", "04_surround", "", "Turn your head and notice how the sounds have fixed positions. This isn't stereo, you can actually hear where the sound is coming from.", "No animation required.", regenerate: "N", placement: "right"),

        // Editing notes
        new TutorialStep("edit", "01_play", "Editing notes", "The play button, progresses the song along the lane.", "Right hand rises and taps Play, then waits 2.6 s while the lane runs.", regenerate: "N", delay: 1f, placement: "right"),
        new TutorialStep("edit", "02_pause", "", "Pause freezes the track so you can edit it.", "Right hand taps Play again (pause).", regenerate: "N", placement: "right"),
        new TutorialStep("edit", "03_rewind", "", "Rewind plays it backwards, so you can find the right bar, and then pause again.", "Right hand taps Rewind, waits 0.5 s while it plays backwards, then taps Rewind again to pause it.", regenerate: "N", placement: "right"),
        new TutorialStep("edit", "04_add", "", "Tap the plus button to add a new note.", "Right hand taps + on the lane (a note is added there). If the note is less than a second long, automatically make it 1 second long.", regenerate: "N", placement: "top"),
        new TutorialStep("edit", "05_move", "", "Pinch a note. Drag it along the lane to change when it plays, or  across to change its pitch.", "Right hand pinches the new note, drags it 7 cm along the lane and three semitones across, then back to the position it was added at, and lets go. The new note should be kept to use in the next step.", regenerate: "N", placement: "top"),
        new TutorialStep("edit", "06_duration", "", "Pinch and drag a note's duration pin to change how long it plays for.", "Right hand pinches the new note's duration pin, drags it to make the note 50%, and lets go.", regenerate: "N", placement: "top"),
        new TutorialStep("edit", "07_delete", "", "To delete a note, pinch it and lift it up off the lane.", "Right hand pinches the new note where it now is, lifts it up off the lane (it's deleted), lets go and drops away.", regenerate: "N", placement: "top"),

        // Training
        new TutorialStep("train", "welcome", "Welcome to ElmeZo", "Welcome to ElmeZo. Ready to start your training? Take a moment to look around, then tap Start training.", "Right hand moves and points to the Start Training button, but doesn't press it. Repeat if not pressed every 5 s", regenerate: "N", next:"Start training is tapped on the panel.", placement: "centre", delay: 0.4f),
        new TutorialStep("train", "mix_01", "Training", "All ElmeZo's music is spatialised: it's 3D surround sound. Tap the mix button to arrange the sounds around you.", "Point to Mix button, repeat if not pressed every 3 s.", regenerate: "N", next:"Mix is tapped (the mixer opens, and its demo plays even if it was seen before).", placement: "bottom", delay: 0.4f),
        new TutorialStep("train", "mix_02", "", "Press Done to continue your training.", "Point to Done button, repeat if not pressed every 3 s.", regenerate: "N", next:"The mixer is closed with Done.", placement: "right", delay: 0.4f),
        new TutorialStep("train", "change_01", "", "Let's make a unique sound for our music. The Change button is here.", "Wait 2 s . Point to the Change button, repeat if not pressed every 3 s.", regenerate: "N", next:"Change is tapped (the sound editor opens). Leaving the editor with Cancel comes back here, without the hint.", placement: "centre", delay: 0.4f, adjust: 5f),
        new TutorialStep("train", "editor_01", "", "This is our current sound. You can browse a library of sounds, and edit the active sound with the buttons below. Tap a couple to see how they work, then come back later to try them all.", "None of its own: each tool's demo plays the first time it's chosen (the training waits while one plays). Use in track is greyed until your recording is kept.", regenerate: "N", next:"", placement: "top", delay: 0.4f),
        new TutorialStep("train", "editor_02", "", "When you're ready to continue with your training, tap Record, and we'll make our own sound.", "Before showing / playing this tip, wait 1 s, ensure no other tip is playing and then start. Point to the record button. Replay this step after every time the user clicks on option, but after the training for that option (if not already played) - i.e. they get a reminder as they play with other options. Repeat hand animation every 5 s while tip is active.", regenerate: "N", next:"Record is tapped (on to say_word).", placement: "below", delay: 0.4f),
        new TutorialStep("train", "say_word", "", "In a moment we are going to record your voice to create an instrument. Say something like vroom or wibbly wobbly and click done once you finish speaking.", "Show the normal voice countdown. Make it countdown from the length of this audio tip, so it gets to 0, 1 s after the tip audio is finished playing.", regenerate: "N", next:"Audio is recorded and Done is tapped, hide the tip window while the analysis completes, then show the next tip once it has.", placement: "top", delay: 0.4f, adjust: 3f),
        new TutorialStep("train", "try_textures", "", "Play around with the different sound options. Re-record your voice if you like. Tap the Keep button when you're happy with the result.", "Move the right hand over the buttons that change the texture of the sound and the slider, but don't change anything. Drop away when done.", regenerate: "N", next:"Keep is tapped on Resample as.", placement: "top", delay: 0.4f),
        new TutorialStep("train", "recorded", "", "Optionally, try editing your new sound, then tap the 'Use in track' button to continue training.", "Use right hand to point to the Use in track button. Repeat the animation every 20 seconds. Keep repeating it every 20 s while you edit.", regenerate: "N", next:"Use in track is tapped (back to music; using a library sound instead also moves on).", placement: "right", delay: 2f),
        new TutorialStep("train", "01_pads", "Playing the pads", "Play the pads like drums, using the tips of your index fingers.", "The hands come down from above, index pointing forward and down like drumming on two different centre pads or keys, and strike for real (you hear them, nothing is recorded): right twice, left once, then both together).", regenerate: "N", placement: "centre"),
        new TutorialStep("train", "02_loop", "", "You can navigate to different sections of a song, and optionally set a section to loop around while you work on it.", "Right hand taps '>', then taps '<' until we are back on the first section, then taps so that we are looping around section 1.", regenerate: "N", placement: "center", adjust: -5f),
        new TutorialStep("train", "03_play", "", "It's your turn now. Play along with the song.", "Hands fall away. Unlock the pads immediatly so the user can play sounds even while window shows.", regenerate: "N", delay: 3f, placement: "centre"),
        new TutorialStep("train", "record_01", "", "When you're ready, tap the Record button to create your track.", "Point to Record button, repeat if not pressed every 5 s.", regenerate: "N", next:"Record pressed", delay: 0.4f, placement: "tracks", adjust: 5f),
        new TutorialStep("train", "record_stop", "", "You can record your pad strikes, or use the voice option and whistle or hum along to place your sounds. The octave buttons let you shift the pitch of your recorded notes and their are snapping options to make you sound like a pro. Press the Done button when you've finished recording", "Point to the pads/keys record button, then the voice record button. Wait 3s then fall away. If still present after 20s point to the Done button. Repeat the done button point every 5 s.", regenerate: "N", next:"Done button pressed.", placement: "right", delay: 0.4f),
        new TutorialStep("train", "edit_track", "", "After we finish, try using the 'edit track' button. It lets you add and remove notes, and fine tune your track using drag and drop.", "A hint on the Edit track button while the audio plays the drop away.", regenerate: "N", next:"auto advance after audio", placement: "tracks", delay: 0.4f, adjust: 5f),
        new TutorialStep("train", "add_track", "", "To continue training, tap the Plus button to add a track.", "A hint on the + button (add a track). The track selector is shown first: any track options, page or erasing are closed.", regenerate: "N", next:"+ is tapped: the track is added and Edit track opens on it (on to add_explain).", placement: "bottom", delay: 0.4f, adjust: -2f),
        new TutorialStep("train", "add_explain", "", "Your new track properties are shown. Each track loops round its own number of bars, so tracks can have different lengths. One track should be the full length of this song segment.", "Right hand points towards input for number of bars.", regenerate: "N", placement: "top", delay: 0.4f, adjust: -5f),
        new TutorialStep("train", "add_visual", "", "The 'visual' tab sets how this track's notes are visualised around your room. Tap an effect to preview and select it, or choose 'auto' to let ElmeZo choose the effects dynamically.", "As this is said, a ghost right hand taps the Visual tab, then two effect tiles (each plays its preview with the track's sound), then Auto select again, and drops away.", regenerate: "N", next:"Said, and the ghost hand has finished (on to add_done).", placement: "right", delay: 0.4f),
        new TutorialStep("train", "add_done", "", "Tap the done button to keep your new track, or cancel to remove it.", "A hint on Done. Repeat animation every 5 seconds.", regenerate: "N", next:"Edit track closes: Done keeps the track, Cancel takes it away again (Delete track also moves on).", placement: "right", delay: 0.4f),
        new TutorialStep("train", "arrangement", "", "Finally, press the arrangement button to see how your tracks can build full songs.", "A hint on the Arrange song button. Repeat every 5 s", regenerate: "N", next:"Arrrange is tapped (the File page opens).", placement: "bottom", delay: 0.4f, adjust: 0f),
        new TutorialStep("train", "arrange_tips", "", "The spheres represent sections of your song. You can add new sections with the plus button, reorder them using pinch and drag, and tap the three dots beneath a section for copy and paste options.", "", regenerate: "N", next: "", placement: "right", delay: 0.4f),
        new TutorialStep("train", "final", "", "When you have something to share you can use the export button to save your music as an audio file. If you download the ElmeZo Share app on your PC, you can also make a 360 ambisonic music video, to play in the Meta Quest YouTube app or a browser.", "", regenerate: "N", next:"", placement: "right", delay: 0.4f),
        new TutorialStep("train", "done", "Training: done", "That's it. Training complete. If you need help in the future, just tap the question mark buttons dotted around the app. Now go and make something unique and personal. Have fun.", "", regenerate: "N", next:"After line is said close tip window and end training mode.", placement: "centre", delay : 0.4f),
    };

    /// <summary>The tool and page help texts, by key.</summary>
    public static readonly Dictionary<string, string> Tips = new()
    {
        ["tool.timeline"] = "Touch to hear a moment; two fingers loop between them. Pinch to set loop markers. Pinch with both hands: pull apart to stretch, push together to squeeze (cross and let go to clear the markers).",
        ["tool.volume"] = "Sweep through: right hand louder, left quieter. Sweep again to build up.",
        ["tool.pitch"] = "Push the line up from below or down from above. Sphere fades the dent off, Cube flattens it.",
        ["tool.tremolo"] = "Right hand adds a loudness wobble (tremolo), left takes it away.",
        ["tool.vibrato"] = "Right hand adds a pitch wobble (vibrato), left takes it away.",
        ["tool.rate"] = "On a wobble: right hand faster, left slower.",
        ["tool.brightness"] = "Right hand brighter, left darker.",
        ["tool.noise"] = "Right hand noisier, left purer.",
        ["tool.space.push"] = "Push from the front to send it away (more reverb), from behind to bring it close. Sphere fades, Cube flattens.",
        ["tool.space.sweep"] = "Right hand further away, left closer.",
        ["tool.drop"] = "On a burst: right hand drops its pitch further, left less.",
        ["tool.decay"] = "On a burst: right hand rings longer, left shorter.",
        ["tool.thump"] = "On a burst: right hand more thump, left more snap.",
        ["tool.other"] = "Right hand more, left less.",
        ["editor.settings"] = "Texture is the body the sound plays through. Vocal: up to 50% your mouth shape colours it; above that it talks.",
        ["editor.hits"] = "Tap + on the coil to add a burst; pinch one to drag it. … under a burst works on it alone, the bin above removes it.",
        ["editor.hit"] = "Noise is the snap, tone the thump. Stretch it to let it ring on.",
        ["music.builder"] = "Spheres are sections, played left to right; one colour means linked copies. Tap to make one active, pinch and drag to reorder. Duplicate, then Unlink, for a quick start on a new section.",
        ["music.noteedit"] = "Pinch and drag a note to move it; lift it off the lane to erase it.",
        ["music.erase"] = "Erase mode: to erase notes, hit a red pad as they reach the play line. ALL erases every note at the line.",
        ["music.erase.line"] = "Erase mode: while playing, every note on this track that touches the play line is erased. Undo brings notes back. Tap Done when finished.",
    };
}
