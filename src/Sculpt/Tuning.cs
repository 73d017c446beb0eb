namespace Sculpt;

/// <summary>
/// Global settings, read and written at runtime. Each group's Reset restores its Default constants.
/// </summary>
public static class Tuning
{
    public static bool ProMode = false;
    /// <summary>"No multiplayer": the shared room never starts.</summary>
    public static readonly bool DisableMultiplayer = true;

    /// <summary>
    /// Limits is not reset here: it holds only constants.
    /// </summary>
    public static void ResetAll()
    {
        Lanes.Reset();
        Timing.Reset();
        Sound.Reset();
        Visuals.Reset();
        Emitters.Reset();
        EditorVisuals.Reset();
        Motes.Reset();
        Rift.Reset();
        Debug.Reset();
        Editor.Reset();
        NoteEdit.Reset();
        VisualTiles.Reset();
        Look.Reset();
    }

    public static class Lanes
    {
        /// <summary>Lane <see cref="LaneViewAngleDeg"/> rest at 15°.</summary>
        public const float DefaultLaneViewAngleDeg = 15f;
        /// <summary>Lane <see cref="LaneLift"/> rest at 0 m.</summary>
        public const float DefaultLaneLift = 0f;
        /// <summary>Lane <see cref="PadBarGap"/> rest at 0.02 m.</summary>
        public const float DefaultPadBarGap = 0.02f;
        /// <summary>Lane <see cref="TiltAimDrop"/> rest at 0.05 m.</summary>
        public const float DefaultTiltAimDrop = 0.05f;
        /// <summary>Lane <see cref="CoilBackOffset"/> rest at 0 m.</summary>
        public const float DefaultCoilBackOffset = 0f;
        /// <summary>Lane <see cref="OutOfRangeOut"/> rest at 0.01 m.</summary>
        public const float DefaultOutOfRangeOut = 0.01f;
        /// <summary>Lane <see cref="TipForward"/> rest at 0.06 m.</summary>
        public const float DefaultTipForward = 0.06f;
        /// <summary>Lane <see cref="TextHiddenAt"/> rest at 1.5 m.</summary>
        public const float DefaultTextHiddenAt = 1.5f;
        /// <summary>Lane <see cref="TextShownAt"/> rest at 1.0 m.</summary>
        public const float DefaultTextShownAt = 1.0f;
        /// <summary>Lane <see cref="OctaveButtonsOut"/> rest at 0.05 m.</summary>
        public const float DefaultOctaveButtonsOut = 0.05f;
        /// <summary>Lane <see cref="NameDistanceScale"/> rest at 0.5.</summary>
        public const float DefaultNameDistanceScale = 0.5f;

        /// <summary>Tilt away from the coils so the curve and the floating note names read at a glance.</summary>
        public static float LaneViewAngleDeg = DefaultLaneViewAngleDeg;
        /// <summary>The whole lane (coils and bars) up this many metres.</summary>
        public static float LaneLift = DefaultLaneLift;
        /// <summary>Bar face to coil axis, centre to centre.</summary>
        public static float PadBarGap = DefaultPadBarGap;
        /// <summary>How far below the raw ray the aim point settles.</summary>
        public static float TiltAimDrop = DefaultTiltAimDrop;
        /// <summary>A rear coil is set this far behind its ring.</summary>
        public static float CoilBackOffset = DefaultCoilBackOffset;
        /// <summary>Away again (m) while a ray is outside its active range.</summary>
        public static float OutOfRangeOut = DefaultOutOfRangeOut;
        /// <summary>A front coil tips this far toward the viewer, a rear coil away from it.</summary>
        public static float TipForward = DefaultTipForward;
        /// <summary>The floating note name's gaze distance while a ray is outside its active range.</summary>
        public static float TextHiddenAt = DefaultTextHiddenAt;
        /// <summary>The floating note name's gaze distance while a ray is on the coil.</summary>
        public static float TextShownAt = DefaultTextShownAt;
        /// <summary>How far the ◀/▶ octave buttons sit out along each ray.</summary>
        public static float OctaveButtonsOut = DefaultOctaveButtonsOut;
        /// <summary>Bar name label size: this fraction of its own distance from the world camera.</summary>
        public static float NameDistanceScale = DefaultNameDistanceScale;

        /// <summary>
        /// Restores every adjustable lane value. Add new lane settings here too, or ResetAll leaves
        /// them stale.
        /// </summary>
        public static void Reset()
        {
            LaneViewAngleDeg = DefaultLaneViewAngleDeg;
            LaneLift = DefaultLaneLift;
            PadBarGap = DefaultPadBarGap;
            TiltAimDrop = DefaultTiltAimDrop;
            CoilBackOffset = DefaultCoilBackOffset;
            TipForward = DefaultTipForward;
            // TextShownAt (1.0 m) is nearer than TextHiddenAt (1.5 m) at rest, so the name comes
            // closer while the ray is on the coil.
            TextHiddenAt = DefaultTextHiddenAt;
            TextShownAt = DefaultTextShownAt;
            OctaveButtonsOut = DefaultOctaveButtonsOut;
            NameDistanceScale = DefaultNameDistanceScale;
            OutOfRangeOut = DefaultOutOfRangeOut;
        }
    }

    /// <summary>
    /// Latency and gate settings in milliseconds and decibels.
    /// </summary>
    public static class Timing
    {
        /// <summary>Musical rest at 0 ms (the strike fires where it's planned).</summary>
        public const float DefaultStrikeLatencyMs = 0f;
        /// <summary>Headphone rest at 60 ms.</summary>
        public const float DefaultVoiceLatencyMs = 60f;
        /// <summary>Monitoring gate rest at –46 dB.</summary>
        public const float DefaultVoiceGateDb = -46f;

        /// <summary>Fires this much earlier than planned.</summary>
        public static float StrikeLatencyMs = DefaultStrikeLatencyMs;
        /// <summary>How late nearby player and vocal voices sound.</summary>
        public static float VoiceLatencyMs = DefaultVoiceLatencyMs;
        /// <summary>The voice monitor only opens on deliberate singing this far above the room's silence.</summary>
        public static float VoiceGateDb = DefaultVoiceGateDb;

        /// <summary>
        /// Resets latencies to 0 ms and 60 ms and the gate to –46 dB.
        /// </summary>
        public static void Reset()
        {
            StrikeLatencyMs = DefaultStrikeLatencyMs;
            VoiceLatencyMs = DefaultVoiceLatencyMs;
            VoiceGateDb = DefaultVoiceGateDb;
        }
    }

    /// <summary>
    /// Some Sound members have no field of their own. They read and write ObtaRen state
    /// directly, so that state is shared with everything else that uses it.
    /// </summary>
    public static class Sound
    {
        public const double DefaultMaxSoundSec = 10.0;
        /// <summary>Vocal top rest at 1.0.</summary>
        public const double DefaultVocalTop = 1.0;
        /// <summary>Tune rest at 0.6.</summary>
        public const double DefaultTune = 0.6;
        /// <summary>Tune max drift rest at 150¢.</summary>
        public const double DefaultTuneMaxDriftCents = 150.0;

        /// <summary>Segmentation band rest at 40¢.</summary>
        public const double DefaultTuneNoteBandCents = 40.0;
        /// <summary>Segmentation min note time rest at 0.08 s.</summary>
        public const double DefaultTuneNoteMinSec = 0.08;
        /// <summary>Segmentation max drift rest at 50¢.</summary>
        public const double DefaultTuneNoteMaxTrendCents = 50.0;

        /// <summary>Room textures follow their own recording. Off: every hand draws from one shared palette.</summary>
        public const bool DefaultTexturesByEar = true;

        /// <summary>How long one hand's continuous tone may run.</summary>
        public static double MaxSoundSec = DefaultMaxSoundSec;

        /// <summary>Cap the pure-HN vocal spectrum sits under. 1.0 = pure HN (rest); lower = a lower cap. Clamps to 0..1.</summary>
        public static double VocalTop
        {
            // The value lives in the synth's vocal tract, not in this class.
            get => ObtaRen.Synth.VocalTract.Top;
            // Out-of-range input is clamped: 1.4 is stored as 1.0 and –0.2 as 0.0.
            set => ObtaRen.Synth.VocalTract.Top = Math.Clamp(value, 0.0, 1.0);
        }

        /// <summary>Tune 0..1. 0 = no correction (raw sung pitch); 1 = full correction (exact note).</summary>
        public static double Tune = DefaultTune;
        /// <summary>Tune corrects an off pitch up to this far.</summary>
        public static double TuneMaxDriftCents = DefaultTuneMaxDriftCents;
        public static bool TexturesByEar = DefaultTexturesByEar;

        /// <summary>Segmentation band: holding steady within ±band.</summary>
        public static double TuneNoteBandCents
        {
            // These three pass straight through to PitchTuning with no clamping. Whatever is set
            // is what the analysis sees.
            get => ObtaRen.Analysis.PitchTuning.NoteBandCents;
            set => ObtaRen.Analysis.PitchTuning.NoteBandCents = value;
        }
        /// <summary>Segmentation: min note time.</summary>
        public static double TuneNoteMinSec
        {
            get => ObtaRen.Analysis.PitchTuning.NoteMinSec;
            set => ObtaRen.Analysis.PitchTuning.NoteMinSec = value;
        }
        /// <summary>Segmentation: max drift.</summary>
        public static double TuneNoteMaxTrendCents
        {
            get => ObtaRen.Analysis.PitchTuning.NoteMaxTrendCents;
            set => ObtaRen.Analysis.PitchTuning.NoteMaxTrendCents = value;
        }

        /// <summary>
        /// VocalTop and the segmentation values go through their properties, so Reset also resets
        /// the ObtaRen state behind them.
        /// </summary>
        public static void Reset()
        {
            TexturesByEar = DefaultTexturesByEar;
            MaxSoundSec = DefaultMaxSoundSec;
            // This passes through the clamp; the default 1.0 is already inside 0..1.
            VocalTop = DefaultVocalTop;
            Tune = DefaultTune;
            TuneMaxDriftCents = DefaultTuneMaxDriftCents;
            TuneNoteBandCents = DefaultTuneNoteBandCents;
            TuneNoteMinSec = DefaultTuneNoteMinSec;
            TuneNoteMaxTrendCents = DefaultTuneNoteMaxTrendCents;
        }
    }

    /// <summary>
    /// Visual sampler rate. Setting UpdateHz to 0 means continuous.
    /// </summary>
    public static class Visuals
    {
        /// <summary>Update rate rest at 30 Hz, 0 = continuous.</summary>
        public const float DefaultUpdateHz = 30f;
        /// <summary>The visual samplers on their own threads.</summary>
        public static bool Threaded = false;

        /// <summary>0 for continuous (raw timer rate).</summary>
        public static float UpdateHz = DefaultUpdateHz;

        /// <summary>
        /// Only UpdateHz is restored here.
        /// </summary>
        public static void Reset()
        {
            UpdateHz = DefaultUpdateHz;
        }
    }

    /// <summary>
    /// Particle-emitter switches and multipliers.
    /// </summary>
    public static class Emitters
    {
        /// <summary>Runtime budget of emitter amount per rig, amounts above this scale down.</summary>
        public const float DefaultFillBudget = 2f;
        /// <summary><see cref="PitchRadius"/> rest at 0.075 m.</summary>
        public const float DefaultPitchRadius = 0.075f;
        /// <summary>Pool rest at 768.</summary>
        public const int DefaultPool = 768;
        /// <summary>Points rest at 32 per loop.</summary>
        public const int DefaultPoints = 32;
        /// <summary><see cref="Rays"/> rest at 13.</summary>
        public const int DefaultRays = 13;
        /// <summary><see cref="ConeDeg"/> rest at 24.</summary>
        public const float DefaultConeDeg = 24f;
        /// <summary><see cref="RingStepDeg"/> rest at 20.</summary>
        public const float DefaultRingStepDeg = 20f;

        public static bool ShowDebug = false;

        /// <summary>Off switches off every room's emitters.</summary>
        public static bool Enabled = true;
        /// <summary>Runtime budget of emitter amount per rig: when total amount exceeds it, every new rate scales down.</summary>
        public static float FillBudget = DefaultFillBudget;
        /// <summary>Multiplier on every emitter rate.</summary>
        public static float Amount = 1f;
        /// <summary>Multiplier on emitter extents.</summary>
        public static float Size = 1f;
        /// <summary>Multiplier on emitter lifetimes.</summary>
        public static float Life = 1f;
        /// <summary>
        /// Glow is a multiplier alongside Amount, Size and Life; all four rest at 1.
        /// </summary>
        public static float Glow = 1f;
        /// <summary>The surface-attached half: pitch aura around the tracked coil, touch aura under a hit bar.</summary>
        public static bool SurfaceEffects = true;
        public static bool Accents = true;
        public static bool PitchCircle = true;
        public static float PitchRadius = DefaultPitchRadius;
        public static int Rays = DefaultRays;
        public static float ConeDeg = DefaultConeDeg;
        public static float RingStepDeg = DefaultRingStepDeg;

        public static bool TrustRoomCheck = true;
        public static bool KeepInRealRoom = true;

        /// <summary>
        /// The multipliers have no Default constants; their rest value 1 is written directly.
        /// </summary>
        public static void Reset()
        {
            Enabled = true;
            FillBudget = DefaultFillBudget;
            // This chained assignment sets all four multipliers to 1 at once.
            Glow = Life = Size = Amount = 1f;
            SurfaceEffects = Accents = true;
            PitchCircle = true;
            PitchRadius = DefaultPitchRadius;
            Rays = DefaultRays;
            ConeDeg = DefaultConeDeg;
            RingStepDeg = DefaultRingStepDeg;
            ShowDebug = false;
            TrustRoomCheck = KeepInRealRoom = true;
        }
    }

    /// <summary>
    /// Editor and library scale and placement values.
    /// </summary>
    public static class EditorVisuals
    {
        /// <summary>EditorScale rest at 0.3.</summary>
        public const float DefaultEditorScale = 0.3f;
        /// <summary>EditorLift rest at 0.1 m.</summary>
        public const float DefaultEditorLift = 0.1f;
        /// <summary>LibraryScale rest at 0.2.</summary>
        public const float DefaultLibraryScale = 0.2f;
        /// <summary>LibraryMinWidth rest at 0.002 m.</summary>
        public const float DefaultLibraryMinWidth = 0.002f;

        public static bool InEditor = true;
        public static float EditorScale = DefaultEditorScale;
        public static float EditorLift = DefaultEditorLift;
        public static float LibraryScale = DefaultLibraryScale;
        public static float LibraryMinWidth = DefaultLibraryMinWidth;

        public static void Reset()
        {
            InEditor = true;
            EditorScale = DefaultEditorScale;
            EditorLift = DefaultEditorLift;
            LibraryScale = DefaultLibraryScale;
            LibraryMinWidth = DefaultLibraryMinWidth;
        }
    }

    /// <summary>
    /// Floating mote settings. PoolSize rests at 200 under a ceiling of 500.
    /// </summary>
    public static class Motes
    {
        /// <summary>Pool size rest at 200.</summary>
        public const int DefaultPoolSize = 200;
        /// <summary>Ceiling on the mote pool.</summary>
        public const int MaxPoolSize = 500;
        /// <summary>
        /// Points, HeadRadius, HandRadius, PathClearOfHead and Margin are constants, so Reset
        /// leaves them out.
        /// </summary>
        public const int Points = 10;
        public const float DefaultChance = 0.35f;
        public const float DefaultPerTrackPerSec = 5f;
        public const float DefaultSizeCm = 1.5f;
        public const float DefaultSizeVariety = 0.35f;

        /// <summary>
        /// FadeFrom (3) is below FadeTo (7) at rest.
        /// </summary>
        public const float DefaultFadeFrom = 3f;
        public const float DefaultFadeTo = 7f;
        public const float DefaultMistSize = 2.5f;
        public const float HeadRadius = 0.28f;
        public const float HandRadius = 0.04f;
        public const float PathClearOfHead = 0.4f;
        public const float Margin = 0.15f;
        public static int PoolSize = DefaultPoolSize;
        public static float Chance = DefaultChance;
        public static float PerTrackPerSec = DefaultPerTrackPerSec;
        public static float SizeCm = DefaultSizeCm;
        public static float SizeVariety = DefaultSizeVariety;
        public static float Life = 1f;
        public static float Drift = 1f;
        public static float Brightness = 1f;
        public static float FadeFrom = DefaultFadeFrom;
        public static float FadeTo = DefaultFadeTo;
        public static bool TouchFades = true;

        public static float MistSize = DefaultMistSize;

        /// <summary>
        /// PoolSize is reset to 200 without checking MaxPoolSize; the default already lies under
        /// it.
        /// </summary>
        public static void Reset()
        {
            PoolSize = DefaultPoolSize;
            Chance = DefaultChance;
            PerTrackPerSec = DefaultPerTrackPerSec;
            SizeCm = DefaultSizeCm;
            SizeVariety = DefaultSizeVariety;
            Brightness = Drift = Life = 1f;
            FadeFrom = DefaultFadeFrom;
            FadeTo = DefaultFadeTo;
            TouchFades = true;
            MistSize = DefaultMistSize;
        }
    }

    /// <summary>
    /// Rift shape and drawing settings, in metres where a length is meant.
    /// </summary>
    public static class Rift
    {
        public const float DefaultConvergence = 0f;
        public const float DefaultSideWidth = 0.5f;
        public const float DefaultActiveWidth = 0.3f;
        /// <summary>A 30 cm lane footprint. Not a default <see cref="ActiveWidth"/>: that rests at <see cref="DefaultActiveWidth"/>.</summary>
        public const float StandardLaneWidth = 0.3f;
        public const float DefaultTearFrequency = 19f;
        public const float DefaultTearAmplitude = 0.05f;
        public const float DefaultTearRoughness = 1f;
        public const float DefaultMargin = 0f;
        public const float DefaultWallCollar = 0.1f;
        public const float DefaultEdgeMargin = 0.35f;
        public const float DefaultTightness = 0f;

        public static bool On = true;
        public static bool OpenAnimated = true;
        public static bool OpenSound = true;
        public static float Convergence = DefaultConvergence;
        /// <summary>Along the mouth's each side: 0.5m at rest.</summary>
        public static float SideWidth = DefaultSideWidth;
        /// <summary>0.3m at rest.</summary>
        public static float ActiveWidth = DefaultActiveWidth;
        public static float TearFrequency = DefaultTearFrequency;
        /// <summary>0.05m: a small wobble.</summary>
        public static float TearAmplitude = DefaultTearAmplitude;
        public static float TearRoughness = DefaultTearRoughness;
        public static float Margin = DefaultMargin;
        public static float WallCollar = DefaultWallCollar;
        public static float EdgeMargin = DefaultEdgeMargin;
        public static bool DrawWall = false;
        public static bool DrawTunnel = true;
        public static float Tightness = DefaultTightness;
        public static bool TearStyle = true;

        public static bool ShellOutsideOnly = true;

        public static bool ShellFlip = false;

        /// <summary>
        /// Every rift field, including the drawing switches, goes back to its rest value here.
        /// </summary>
        public static void Reset()
        {
            On = true;
            OpenAnimated = true;
            OpenSound = true;
            Convergence = DefaultConvergence;
            SideWidth = DefaultSideWidth;
            ActiveWidth = DefaultActiveWidth;
            TearFrequency = DefaultTearFrequency;
            TearAmplitude = DefaultTearAmplitude;
            TearRoughness = DefaultTearRoughness;
            Margin = DefaultMargin;
            WallCollar = DefaultWallCollar;
            EdgeMargin = DefaultEdgeMargin;
            DrawWall = false;
            DrawTunnel = true;
            TearStyle = true;
            ShellOutsideOnly = true;
            ShellFlip = false;
            Tightness = DefaultTightness;
        }
    }

    /// <summary>
    /// Debug switches. All are off by default and off after Reset.
    /// </summary>
    public static class Debug
    {
        /// <summary>Off: the colour map isn't drawn.</summary>
        public static bool RoomDebug;

        public static bool FovTest;

        public static bool GazeDebug;

        public static bool RiftRays;

        public static void Reset()
        {
            RoomDebug = false;
            FovTest = false;
            GazeDebug = false;
            RiftRays = false;
        }
    }

    /// <summary>
    /// Editor distances, in metres per the other groups' conventions.
    /// </summary>
    public static class Editor
    {
        public const float DefaultRefitClear = 0.1f;
        public const float DefaultBurstButtonGap = 0.05f;
        public const float DefaultBurstGrabReach = 0.03f;
        public const float DefaultBurstAddClear = 0.025f;

        public static float RefitClear = DefaultRefitClear;
        public static float BurstButtonGap = DefaultBurstButtonGap;
        public static float BurstGrabReach = DefaultBurstGrabReach;
        public static float BurstAddClear = DefaultBurstAddClear;

        public static void Reset()
        {
            RefitClear = DefaultRefitClear;
            BurstButtonGap = DefaultBurstButtonGap;
            BurstGrabReach = DefaultBurstGrabReach;
            BurstAddClear = DefaultBurstAddClear;
        }
    }

    /// <summary>
    /// Note-edit placement values.
    /// </summary>
    public static class NoteEdit
    {
        public const float DefaultPlayLineAhead = 0.3f;
        public const float DefaultBehind = 1.2f;
        public const float DefaultBarAbove = 0.12f;

        public static float PlayLineAhead = DefaultPlayLineAhead;
        public static float Behind = DefaultBehind;
        public static float BarAbove = DefaultBarAbove;

        public static void Reset()
        {
            PlayLineAhead = DefaultPlayLineAhead;
            Behind = DefaultBehind;
            BarAbove = DefaultBarAbove;
        }
    }

    /// <summary>
    /// Tile size and repeat values. RepeatSec rests at 2.5 s.
    /// </summary>
    public static class VisualTiles
    {
        public const float DefaultWidth = 0.062f;
        public const float DefaultHeight = 0.04f;
        public const float DefaultScale = 0.03f;
        public const float DefaultMinWidth = 0.0015f;
        /// <summary>Tile repeat rest at 2.5 s.</summary>
        public const float DefaultRepeatSec = 2.5f;

        public static float Width = DefaultWidth;
        public static float Height = DefaultHeight;
        public static float Scale = DefaultScale;
        public static float MinWidth = DefaultMinWidth;
        public static float RepeatSec = DefaultRepeatSec;

        public static void Reset()
        {
            Width = DefaultWidth;
            Height = DefaultHeight;
            Scale = DefaultScale;
            MinWidth = DefaultMinWidth;
            RepeatSec = DefaultRepeatSec;
        }
    }

    /// <summary>
    /// Gaze settings. Both field-of-view values rest at 80°.
    /// </summary>
    public static class Look
    {
        public const float DefaultEyeFovDeg = 80f;
        public const float DefaultHeadFovDeg = 80f;
        public const float DefaultButtonNear = 0.05f;
        public const float DefaultButtonKeep = 0.07f;
        /// <summary>Panel back cooldown rest at 0.5 s.</summary>
        public const float DefaultPanelCooldownSec = 0.5f;
        /// <summary>Panel cooldown reach rest at 0.15.</summary>
        public const float DefaultPanelCooldownReach = 0.15f;

        /// <summary>Eye tracking on. Off uses head gaze instead.</summary>
        public static bool On = true;
        public static float EyeFovDeg = DefaultEyeFovDeg;
        public static float HeadFovDeg = DefaultHeadFovDeg;
        public static float ButtonNear = DefaultButtonNear;
        /// <summary>
        /// ButtonKeep (0.07) is larger than ButtonNear (0.05) at rest.
        /// </summary>
        public static float ButtonKeep = DefaultButtonKeep;
        /// <summary>Panel back cooldown: any (back) button press on a lane panel kills all lane controls for this long after.</summary>
        public static float PanelCooldownSec = DefaultPanelCooldownSec;
        public static float PanelCooldownReach = DefaultPanelCooldownReach;

        public static void Reset()
        {
            On = true;
            EyeFovDeg = DefaultEyeFovDeg;
            HeadFovDeg = DefaultHeadFovDeg;
            ButtonNear = DefaultButtonNear;
            ButtonKeep = DefaultButtonKeep;
            PanelCooldownSec = DefaultPanelCooldownSec;
            PanelCooldownReach = DefaultPanelCooldownReach;
        }
    }

    /// <summary>
    /// Fixed caps, not adjustable at runtime. Defaults sit at or under their ceilings: tracks 16 ≤
    /// 32, voices 256 ≤ 256, live voices 4 ≤ 8.
    /// </summary>
    public static class Limits
    {
        /// <summary>Tracks per session by default.</summary>
        public const int DefaultTracks = 16;
        /// <summary>Tracks a task file may ask for.</summary>
        public const int TrackCeiling = 32;
        public const int DefaultVoices = 256;
        /// <summary>Voices a task file may ask for.</summary>
        public const int VoiceCeiling = 256;
        public const int DefaultLiveVoices = 4;
        public const int LiveCeiling = 8;
    }
}
