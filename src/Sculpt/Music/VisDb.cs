/*
 * Holds the visualiser gallery's fixed reference text and lookups. Shared is the common paragraph,
 * and All is an array with one Entry per effect, holding the effect's prose and figures. Of maps
 * an effect to its Entry by searching All. Rows supplies the tab labels, and each Entry's Row is
 * an index into it. ModeName, ModeInfo, SpaceName and SpaceInfo use switch expressions to give
 * demo buttons their labels and descriptions. Modes or spaces without their own case fall back to
 * the enum's own name, or to an empty string for the info text. Nothing here computes visuals; it
 * only describes them.
 */
namespace Sculpt.Music;

/// <summary>The visualiser gallery's database: every effect's defaults, and
/// the tabs that browse it.</summary>
public static class VisDb
{
    /// <summary>The bit of How it's generated that's the same for everything;
    /// each entry shows this plus its own part.</summary>
    public const string Shared = "Every effect, whatever it is:\n" +
        "• Where: from its track's emitter, on the surface the room gave it, and kept inside that emitter's space (the shader fades anything that strays).\n" +
        "• Colour: the sound's brightness. Dark sounds are wider and softer, bright ones thinner and crisper.\n" +
        "• Pitch: line thickness (C2 and below ×1.6, C6 and above ×0.5), and where the note fires from: a point on a small circle round the emitter (5–10 cm, in the surface's plane). " +
        "Two octaves go once round: the track's lowest note at the bottom, rising up the right-hand side to the top an octave higher, then down the left. " +
        "Accents that belong to the emitter (a drop's gyroscope, implosions, break-throughs, edge chases) fire from its centre.\n" +
        "• Loudness: the level you hear (velocity × volume × distance in the mix × the sound's own level), in dB. It sets size (0.3 + 0.7×), line count (0.35 + 0.65×), glow width (0.55 + 0.45×) and brightness together; −30 dB and below draws nothing.\n" +
        "• Space (reverb): lasts longer, softer, with up to 4 faint wide echo copies.\n" +
        "• Vibrato: a smooth wobble on comets. Noise: a jagged one. Tremolo: flicker.\n" +
        "• Repeats: turned by the golden angle each time, so no two are alike.\n" +
        "• Steady rhythms: lines pulse on the beat.\n" +
        "• The song: building up makes effects bigger and spin faster; breakdowns are sparse, soft and long; the ending slows, lingers and dims the emitters one by one.\n" +
        "\n" +
        "Pick an effect below to read about it and see it above this window. The modes and spaces replay it in that scenario.";

    /// <summary>One effect's entry (Sparks if it's not in the database).</summary>
    public static Entry Of(VisEffect e)
    {
        // Scans All in array order and returns the first entry whose Effect equals the one asked
        // for, so cost grows with the number of entries. If two entries share an Effect, only the
        // earlier one can ever be returned.
        foreach (var d in All) if (d.Effect == e) return d;
        // The fallback is whatever entry sits at index 0, which is Sparks as All is laid out now.
        // Moving another entry to the front changes what unknown effects show. If All were empty,
        // this indexing would throw IndexOutOfRangeException.
        return All[0];
    }

    /// <summary>A demo button's name for a mode.</summary>
    public static string ModeName(LineVis.DemoMode m) => m switch
    {
        LineVis.DemoMode.Soft => "Soft",
        LineVis.DemoMode.PhraseEnd => "Phrase end",
        LineVis.DemoMode.BuildUp => "Build-up",
        _ => m.ToString()
    };

    /// <summary>What a demo mode shows (next to its button in the window,
    /// so you can see which notes it sends and how they're dealt with).</summary>
    public static string ModeInfo(LineVis.DemoMode m) => m switch
    {
        LineVis.DemoMode.Single => "One note, C4, struck firmly (velocity 0.8), on a downbeat.",
        LineVis.DemoMode.Soft => "One note struck softly (velocity 0.25): about 12 dB quieter.",
        LineVis.DemoMode.Chord => "A C major chord (C, E, G) at once: three notes, as the song plays them, fanned round the pitch circle (the 2nd and 3rd within 0.07 s draw half).",
        LineVis.DemoMode.Rapid => "Eight quick notes, 0.125 s apart (sixteenths at 120 bpm), as a busy, steady track: smaller, fewer, shorter, pulsing on the beat.",
        LineVis.DemoMode.Run => "A rising run of six steps, C to A, 0.2 s apart: it climbs the pitch circle's right-hand side (runs of steps make spiral arms on plucks).",
        LineVis.DemoMode.Held => "One note held 2.5 s: held effects grow or hold, then let go at its end.",
        LineVis.DemoMode.Repeats => "The same note four times on the beat (0.5 s): each repeat turns by the golden angle; steady, so it pulses on the beat.",
        LineVis.DemoMode.PhraseEnd => "One note at the end of a phrase with silence after it: lingers longer and grows a little.",
        LineVis.DemoMode.Reverb => "One note from a reverberant sound (Space 0.6): longer, softer, with faint echo copies.",
        LineVis.DemoMode.BuildUp => "One note while the song builds up to a bigger section: bigger, spinning faster.",
        LineVis.DemoMode.Breakdown => "One note in a breakdown after a busier section: fewer lines, softer, longer.",
        _ => ""
    };

    /// <summary>A demo button's name for a space.</summary>
    public static string SpaceName(LineVis.DemoSpace s) => s switch
    {
        LineVis.DemoSpace.OpenAir => "Open air",
        LineVis.DemoSpace.NoRoom => "No room",
        _ => s.ToString()
    };

    /// <summary>What a demo space is.</summary>
    public static string SpaceInfo(LineVis.DemoSpace s) => s switch
    {
        LineVis.DemoSpace.Wall => "On a wall, 0.9 m up: room to both sides, a ceiling 1.1 m above, the floor below.",
        LineVis.DemoSpace.Floor => "On the floor, facing up: surface effects spread across it.",
        LineVis.DemoSpace.Table => "On a table top (90 × 60 cm, 75 cm up): small surface, the floor below it, open room above.",
        LineVis.DemoSpace.Ceiling => "On the ceiling, facing down: things hang and drip down to the floor.",
        LineVis.DemoSpace.Corner => "On a wall in a tight corner: another wall 35 cm to the right, the ceiling 30 cm above. Effects should go left and down.",
        LineVis.DemoSpace.OpenAir => "Floating in open air, 1.1 m up: about a metre of room every way.",
        LineVis.DemoSpace.NoRoom => "No room known (no scan, or Mist): an invisible wall facing you, no limits.",
        _ => ""
    };

    /// <summary>
    /// Tab labels, indexed by each Entry's Row, so an entry with Row 0 appears under "Hits" and one
    /// with Row 4 under "Accents". Row is set independently of VisFamily. For example, Gyroscope
    /// has Family Hit but Row 4, and Ripple has Family Expand but Row 0. Every Row value in All is
    /// from 0 to 4, matching these five labels. An entry given Row 5 would index past the end of
    /// this array. The readonly modifier fixes only the array reference, so code holding Rows could
    /// still overwrite a label.
    /// </summary>
    public static readonly string[] Rows =
    {
        "Hits", "Melodic", "Pads", "Rise / fall", "Accents"
    };

    /// <summary>
    /// One Entry per effect, grouped by Row from 0 to 4 in order; its first element is the fallback
    /// that Of returns. Variations packs several points into one string, each starting with "• "
    /// and separated by "\n". The other text fields are plain prose, and How is meant to be read
    /// after Shared. The formulas in Variations and Numbers are text only; changing them here
    /// alters no effect. For example, Shock ring's radius text with loud = 1 and low = 1 reads 0.03
    /// + 0.63 × 1.2 × 1.4 ≈ 1.09 m.
    /// </summary>
    public static readonly Entry[] All = new[]
    {
        new Entry(VisEffect.Sparks, "Sparks", VisFamily.Hit, 0,
            "5–14 short comets thrown up and outwards from the emitter, slowed by drag and pulled down by gravity, " +
            "each trailing a short bright tail. They land on whatever is below the emitter (a table top, else the floor) and bounce once or twice. " +
            "A small glow stays at the note's point on the emitter for the note's length: a flat ring on a surface, two crossed rings turning in open air; each new note renews it (and moves it to its pitch) instead of adding another.",
            "Noisy hits (hats, snares): usually. On a wall, by the track's seed, sometimes Crawl or Lightning instead. A shock ring also throws a few.",
            "• Loudness: count 5 + 9×loud; speed and brightness with it; very quiet: a few dim sparks; below −30 dB: none.\n• Noise: every spark gets a jagged, flickering wobble.\n• On a wall: sprayed out of the wall and along it, never into it.\n• Room: each spark's speed is fitted so its whole flight stays in the emitter's space.\n• Rapid notes: a second note on the track within 0.07 s draws half as many; a busy track's are smaller and shorter.\n• Reverb: lasts longer, softer, with faint wide echo copies 0.16–0.3 s later.",
            "Life 0.6–1.1 s. Glow radius 1.6 cm, life the note + 0.3 s (0.4–4 s). Speed 0.9–2.5 m/s × (0.6 + 0.6×loud). Drag 1.2/s, gravity 4.5 m/s², bounce keeps 40%. Width 9 → 2 mm."),

        new Entry(VisEffect.ShockRing, "Shock ring", VisFamily.Expand, 0,
            "A ring in the emitter's plane that bursts outwards and slows, turning gently, with a few sparks. " +
            "Lobed slightly by the sound's noise. Its colour and width fade from 15% of its life. A note alone gets the whole ring; " +
            "a chord's or a quick run's notes share one ring instead of stacking rings, an arc each with a 10% gap between them.",
            "Pitched hits and bass (kicks, toms), unless the emitter is on a floor, table or couch (then Ripple). Steady bass lines sometimes use Bouncing comet instead.",
            "• Pitch: low notes make a bigger, thicker ring.\n• Loudness: size (0.6 + 0.6×loud), brightness and width.\n• Room: the biggest circle that fits, moved towards the open side.\n• Spark count: 3×loud.\n• Chord: one arc per note (3 notes: 3 arcs).\n• Rapid notes: a note followed within 0.8 of the ring's life starts a split ring of as many arcs as notes fit (2–6); the next notes add theirs at its current radius, and it fades after the last has arrived.",
            "Final radius 0.03 + 0.63 × (0.6 + 0.6×loud) × (0.6 + 0.8×low) m. Drag 3.5/s. Life 0.7 s. Width 6 → 1.5 cm."),

        new Entry(VisEffect.Lightning, "Lightning", VisFamily.Dart, 0,
            "Two jagged bolts out of the emitter, re-drawn about 14 times a second. Short-lived. " +
            "Each is aimed at a point on an upright 1 m circle round the middle of your head and hands (round the sides or over the top, never the floor), and stops well short of it, so they fork round you. " +
            "With no player (the sound editor, the Library) they fan out either side of the emitter instead.",
            "Noisy textures, and some noisy hits (by the track's seed).",
            "• Steady parts: flares on the beat.\n• Loudness: brightness and length (up to 0.6 m × loud).\n• Distance: at most 60% of the way to its target.\n• Room: each bolt only as long as its direction allows and stops at furniture.",
            "Life 0.3 + 0.2×loud s. Kinks up to 12% of its length. Width 10 → 5 mm."),

        new Entry(VisEffect.Crawl, "Crawl", VisFamily.Dart, 0,
            "2–3 jagged cracks crawling flat across the surface from the emitter, re-drawn 10 times a second, taking new routes each time, each drifting outwards along its own way so they spread a little.",
            "Noisy hits and textures on an upright surface (wall, screen, window); for noisy hits, half the time by the track's seed.",
            "• Room: each crack stays on the surface's clear patch.\n• Open air (no surface): cracks across the plane facing you.\n• Loudness: life and brightness.",
            "Up to 1.2 m from the emitter (the crack 78% of it, its drift the rest). Drift drag 3/s. Life 0.45 + 0.25×loud s. Width 8 → 4 mm."),

        new Entry(VisEffect.Ripple, "Ripple", VisFamily.Expand, 0,
            "Two soft rings spreading across the surface itself, the second 0.09 s later and smaller. They stay on the surface's clear patch.",
            "Pitched hits and bass when the emitter is on a floor, table or couch. Comets and drips that land also leave a small splash ripple.",
            "• Loudness: size (0.7 + 0.3×loud) and brightness.\n• Room: the biggest circle on the patch, moved towards its open side.",
            "Radius up to 0.9 m. Drag 3/s. Life 0.9 s. Width 3 cm → 8 mm."),

        new Entry(VisEffect.BouncingComet, "Bouncing comet", VisFamily.Expand, 0,
            "A comet thrown up so it lands on the floor (or the table below) exactly one beat later, then bounces on, each bounce 72% as fast. " +
            "A ripple spreads where it first lands.",
            "Steady bass lines, half the time (by the track's seed); otherwise Shock ring or Ripple.",
            "• Tempo: sets the first landing (one beat, 0.3–0.8 s).\n• Low ceiling: a lower bounce that lands sooner.\n• Room: its sideways drift is fitted to the space.\n• Loudness: size, brightness.",
            "Gravity 6 m/s². Life 4 beats (1.5–3.5 s). Drift up to 0.38 m/s. Width 16 → 4 mm."),

        new Entry(VisEffect.Sunburst, "Sunburst", VisFamily.Ray, 1,
            "3–12 laser rays fanned round the emitter's plane and pushed out from it, fast then slowing to hang. " +
            "Each shows the outer half of its path, so it stays a ray when it stops. Repeats turn the fan by the golden angle.",
            "Leads and melody with little pitch movement, vibrato or tremolo.",
            "• Vibrato wiggles the rays; noise makes them jitter faster.\n• Loudness: count 5 + 7×loud, reach 0.5 + 0.6×loud m.\n• Longer sounds: longer life.\n• Room: each ray only as long as its own direction allows (short towards a wall or ceiling); the fan leans towards the roomiest side.",
            "Drag 3.5/s. Life 0.9 + 0.4 × the sound's length (to 2 s). Width 14 → 4 mm."),

        new Entry(VisEffect.Helix, "Helix", VisFamily.Ray, 1,
            "A corkscrew (3 turns, 4 cm radius, spinning) pushed out from the emitter. A short note throws it out and it slows. A held note grows it steadily, then it stops and uncoils as it fades when the note ends.",
            "Leads with vibrato over 15 cents.",
            "• Held (over 1.2 s, or a pad held): grows while held.\n• Room: grows towards the room ahead and stops there.\n• Loudness: reach 0.5 + 0.4×loud m.",
            "Life 1.5 s (held: until the note ends + 0.45 s). Spin 9 rad/s. Width 12 → 6 mm."),

        new Entry(VisEffect.PitchLaser, "Pitch laser", VisFamily.Ray, 1,
            "A beam shot out from the emitter that bends with the sound's pitch: a rising swoop climbs, a falling one dives. Chords fire two beams.",
            "Leads whose pitch moves 2 semitones or more; risers that aren't held.",
            "• Pitch move: up to ±12 semitones of bend.\n• Held: lives as long as the note (+0.8 s).\n• Room: its length is fitted, and its bend shrinks with it.\n• Loudness: reach 0.6 + 0.4×loud m.",
            "Drag 1.5/s. Life 1–4 s. Width 10 → 5 mm."),

        new Entry(VisEffect.Ribbon, "Ribbon", VisFamily.Ray, 1,
            "A flag: a wave anchored at the emitter, fluttering out to one side at the sound's tremolo rate. On a ceiling it hangs down from it.",
            "Leads with tremolo deeper than 25%.",
            "• Tremolo: also flickers its brightness.\n• Room: flies towards the side with room (a wall on the right: it flies left), its length fitted.\n• Held: flutters until the note ends.\n• Several at once: each anchor is moved round the emitter until it's 2 cm (plus a ribbon's width) clear of every ribbon still alive on the track.\n• Breathes with its track's level.",
            "Length 0.41 m. Flutter at least 4 rad/s. Life the note + 0.6 s (at least 1.2 s). Width 2 → 1 cm."),

        new Entry(VisEffect.Polygon, "Polygon", VisFamily.Shape, 1,
            "A triangle, square or pentagon thrown out from the emitter, spinning on two axes as it slows and fades. Accented notes make a star.",
            "Plucks: chords of 3+ notes always (corners = notes in the chord); single notes alternate with Rose by the track's seed.",
            "• Chord: corners = chord size (3–8).\n• Accent: a star.\n• Repeats: turned by the golden angle; single notes cycle 3, 4, 5 corners.\n• Room: thrown towards the roomiest side, only as far as the whole tumbling shape fits; starts its own size out from a wall.\n• Pad held: held until let go.",
            "Radius 0.07 + 0.05×loud m. Reach 0.35 + 0.3×loud m. Drag 2.2/s. Tumble 7 and 4 rad/s. Life 1.6 s."),

        new Entry(VisEffect.Rose, "Rose", VisFamily.Shape, 1,
            "A rose curve r = cos(kθ) thrown out from the emitter on a bowed (ovoid) path, turning. Its petals come from the interval to the previous note: k = 2–6 (even k gives 2k petals, odd k gives k). " +
            "The same note again while it's alive revives it where it is (full brightness again) and sends it on a new bowed path within its space, so quick repeats bounce it about instead of piling roses up.",
            "Plucks, single notes, alternating with Polygon by the track's seed.",
            "• Interval: the petal count changes note to note.\n• Held: opens and holds until the note ends.\n• Repeats of one pitch: revived and re-aimed (a new way across its space, 60% of the reach).\n• Several pitches alive: each other one makes it crisper (softness −0.12 each, up to 4).\n• Room: thrown, and bowed, only as far as it fits.",
            "Petal radius 0.08 + 0.05×loud m. Reach 0.3 + 0.25×loud m. Bow 35–55% of the reach, either way. Life 1.6 s."),

        new Entry(VisEffect.SpiralArm, "Spiral arm", VisFamily.Shape, 1,
            "Each note adds one ray at the next golden angle round the emitter, longer as the run goes on: a galaxy builds, then fades together.",
            "Plucks from the third note of a run of steps (2 semitones or less, one way).",
            "• Run: each note's ray is longer (0.15 + 0.035 per note, up to 12).\n• Repeats lengthen it too.\n• Room: each ray fitted.",
            "Drag 3/s. Life 2.4 s. Width 12 → 4 mm."),

        new Entry(VisEffect.Orbit, "Orbit", VisFamily.Shape, 1,
            "1–3 moons circling the emitter on tilted planes, alternating directions, each a comet showing the last part of its path, round a small sphere of two crossed rings that fades in and out (the next note renews it). Each repeat adds a moon (up to 3).",
            "Plucks whose notes repeat one pitch quickly.",
            "• Repeats: more moons.\n• Building up: they spin faster.\n• Room: the biggest ball that fits.",
            "Radii 0.12, 0.19, 0.26 m. Speeds 2.6, 2.1, 1.6 rad/s. Life 2.5 s. Sphere radius 3 cm, fades in over 0.3 s."),

        new Entry(VisEffect.PulseRings, "Pulse rings", VisFamily.Ray, 1,
            "A level ring spreading out round the emitter as it rises on a bowed (ovoid) path. The same note again while it's alive revives it where it is, at its size and full brightness, and sends it off a new way within its space: quick repeats bounce it about instead of stacking rings.",
            "Leads whose notes mostly repeat one pitch quickly.",
            "• Loudness: radius.\n• Room: radius limited by the nearest side; it rises only as far as the room above.\n• Building up: spins faster.\n• Several pitches alive: each other one makes it crisper (softness −0.12 each, up to 4).",
            "Bow 10–18 cm, either way. Radius 0.06 + 0.31 × (0.5 + 0.5×loud) m. Rise 0.35 m/s, drag 1.6/s. Life 1.3 s. Width 3 cm → 8 mm."),

        new Entry(VisEffect.Constellation, "Constellation", VisFamily.Shape, 1,
            "The chord's notes as points round the emitter (placed by pitch class, like a clock face), joined by thin straight lines. " +
            "A single note (or a two-note chord) lights its own star at its pitch class's place, a small ring that pops with a four-pointed glint, joined by a faint line to the track's last star while that still shows: a melody draws a constellation as it goes.",
            "An accent on pluck chords of 3+ notes.",
            "• Chord shape: changes the polygon of points.\n• Single notes: one star each, linked to the last; higher notes sit a little further out.\n• Room: the circle fits.",
            "Radius 0.22 m. Life 1.6 s. Width 5 → 2.5 mm."),

        new Entry(VisEffect.Wave, "Wave", VisFamily.Pad, 2,
            "2–3 stacked rippling lines across the emitter (a bright core and wide soft glows), the ripple travelling along them, rising slowly and dissolving. It fades in over the sound's build, holds through its sustain and fades over its decay.",
            "Pads and swells (single notes); long sounds; a lead track with long, spaced notes.",
            "• Held note: lasts the note + its decay (to 6 s); a pad held by hand: until let go.\n• Loudness: length and brightness.\n• Room: shortened to fit between walls, moved to the open side; rises only as far as the room above.\n• Breathes with its track's level.\n• Building up: the ripple travels faster.",
            "Half length 0.25 + 0.25×loud m. Rise 0.18–0.3 m/s. Life 1.2–6 s."),

        new Entry(VisEffect.Lissajous, "Lissajous", VisFamily.Pad, 2,
            "A closed 3D knot floating out from the emitter, its phase turning slowly. " +
            "The ratio comes from the chord's lowest interval: a fifth 3:2 (a simple loop), a fourth 4:3, thirds 5:4 / 6:5, seconds, sevenths and the tritone 7:5 or 7:4 (tangled).",
            "Pads and swells with 2+ notes at once.",
            "• Held: keeps tracing until the note ends.\n• Single note: the interval from the previous note.\n• Breathes with its track's level.\n• Room: the biggest ball that fits.",
            "Radius 0.28 + 0.16×loud m. Life the note + 1.2 s (1.4–5 s). Fades in over 0.25 s."),

        new Entry(VisEffect.Tendril, "Tendril", VisFamily.Pad, 2,
            "On a room surface: a vine creeping round a circle on the surface (up to 30 cm across, nudged to fit the clear patch). In the open: a slow, curling tendril growing out of the emitter. It grows while held and withers when let go.",
            "Pads and swells held over 2.5 s (or a pad held by hand), one time in three (by the track's seed).",
            "• Surface or open air: as above.\n• Room: grows only as far as the room ahead.\n• Breathes with its track's level.",
            "Life the note + 1.5 s (2–5 s); up to 10 s while held."),

        new Entry(VisEffect.Stain, "Stain", VisFamily.Pad, 2,
            "A soft, wide glowing ring spreading slowly over the surface, capped to its clear patch (no wave above it).",
            "Pads and swells on a floor, table or wall, half the time (by the track's seed).",
            "• Held: spreads and holds until let go.\n• Reverb: lasts longer.\n• Breathes with its track's level.\n• Room: the biggest circle on the patch.",
            "Up to 0.8 m. Drag 1.2/s. Life 1.8 s × (1 + reverb). Width 9 → 4 cm, all glow."),

        new Entry(VisEffect.Fountain, "Fountain", VisFamily.Rise, 3,
            "A stream of sparks spread over the note's length, rising and falling back onto the floor, bouncing slightly.",
            "Risers held over 1 s. Also a half-size accent at the end of a phrase on accented hits and bass.",
            "• Held longer: more sparks (√ of the length), spread over up to 2.5 s.\n• On a wall: sprays out from it.\n• Room: never higher than the ceiling allows; the spread is fitted.",
            "(6 + 8×loud) × √(length) sparks. Up to 2.4 m/s. Gravity 6 m/s². Life 1.3 s."),

        new Entry(VisEffect.Implosion, "Implosion", VisFamily.Rise, 3,
            "8 lines converging on the emitter from up to 0.7 m away, landing exactly on the moment (here 0.6 s after you press), eaten by a small sphere of two crossed rings there " +
            "that fades in as they come, holds while the note lasts and fades out after it.",
            "Not a note's own effect yet. On the last beat before a drop, every clearly heard emitter gathers implosions that land on the drop.",
            "• Room: each starts inside the space.\n• Quiet tracks (loudness under 0.3) don't gather.",
            "Start 0.7 m out. Arrival 0.25–1.2 s. Width 12 → 3 mm. Sphere radius 2.5 cm, gone 0.5 s after the note."),

        new Entry(VisEffect.FallingComets, "Falling comets", VisFamily.Fall, 3,
            "3–5 comets tossed out a little, then falling hard onto the floor below, bouncing low. A ripple spreads where the first lands.",
            "Falling sounds when the emitter isn't on a wall or ceiling.",
            "• Loudness: count 3 + 2×loud, speed.\n• Room: their sideways travel is fitted to the space.",
            "Gravity 7 m/s². Life 1.6 s. Width 12 → 3 mm."),

        new Entry(VisEffect.Drips, "Drips", VisFamily.Fall, 3,
            "On a wall: 3–6 drips run down the surface, stopping where its clear patch ends. From a ceiling: drops fall to the floor and splash a ripple.",
            "Falling sounds on a wall or ceiling (else Falling comets).",
            "• Wall or ceiling: as above.\n• Room: drips stay on the patch across and below.",
            "Life 1.2–1.8 s. Width 9 → 3 mm."),

        new Entry(VisEffect.Boomerang, "Boomerang", VisFamily.Fall, 3,
            "A comet that arcs out, bowed to one side, and comes back to the emitter. Held: it flies out and hovers at the far point until the note ends, then comes back.",
            "Not chosen for notes yet: only by the sound editor's Visual choice. Two tracks alternating pass a related arc from one emitter to the other.",
            "• Held: hovers at the far end.\n• Room: its reach is fitted.",
            "Out and back in 1.1 s. Reach 0.5 + 0.4×loud m. Width 16 → 4 mm."),

        new Entry(VisEffect.Gyroscope, "Gyroscope", VisFamily.Hit, 4,
            "Three crisp rings on different axes, expanding and tumbling about two axes. As a note's own effect, a chord's or a quick run's notes split its rings between them, an arc each (as the shock ring).",
            "Mostly an accent, from the emitter's centre: a drop (every clearly heard emitter at the section start), a noisy hit on a downbeat that starts a phrase, a riser's phrase end.",
            "• Building up: tumbles faster.\n• Room: the biggest ball that fits.\n• Quiet tracks skip the drop's gyroscope.",
            "Radius 0.05 + 0.44×strength m. Drag 0.8/s. Life 1.6 s. Width 2 cm → 8 mm. Softness 0.35, core 0.7."),

        new Entry(VisEffect.EdgeChase, "Edge chase", VisFamily.Shape, 4,
            "Two lights running round a circle on the surface (up to 30 cm across), half a lap apart, one lap a bar (4 beats), pulsing on the beat: slow enough to see each line and the gaps.",
            "An accent on steady parts' downbeats when the emitter is on a table, screen, wall art or window.",
            "• Tempo: sets the speed.\n• Needs a surface (none in open air).",
            "Each line 15% of the circle. Life 4 beats (1.5–3 s). Width 12 → 4 mm."),

        new Entry(VisEffect.BreakThrough, "Break-through", VisFamily.Hit, 4,
            "Three cracks across the wall, then five rays bursting out of it 0.12 s later.",
            "Only when a track's Visual is set to it (since 9 Nov 2026 a sound beyond the wall no longer triggers it by itself).",
            "• Room: the cracks stay on the patch, the rays in the space.",
            "Cracks 0.35 m, rays 0.6 m. Life 0.6 / 1.1 s."),
    };

    /// <summary>
    /// A positional record, so each parameter becomes an init-only property, and two entries with
    /// equal fields compare equal. The string fields map to the gallery's sections in order: How
    /// (what it looks like), Chosen (when it is picked), Variations (what changes it) and Numbers
    /// (its figures). Of matches entries only by Effect. Row is used only as an index into Rows.
    /// </summary>
    public sealed record Entry(VisEffect Effect, string Name, VisFamily Family, int Row,
                               string How, string Chosen, string Variations, string Numbers);
}
