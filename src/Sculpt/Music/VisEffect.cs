namespace Sculpt.Music;

/// <summary>
/// An instrument's picture and motion (VisDb says what each one looks like).
/// Song files keep it by name, so a member is never renamed.
/// </summary>
public enum VisEffect
{
    Sparks, ShockRing, Lightning, Crawl, Ripple, BouncingComet, Sunburst, Helix, PitchLaser, Ribbon,
    Polygon, Rose, SpiralArm, Orbit, PulseRings, Constellation, Wave, Lissajous, Tendril, Stain,
    Fountain, Implosion, FallingComets, Drips, Boomerang, Gyroscope, EdgeChase, BreakThrough,
}
