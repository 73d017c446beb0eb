namespace Sculpt.Music;

/// <summary>The signature pitch move of a sound (<see cref="VisTraits.Contour"/>).</summary>
public enum Contour { Flat, Rising, Falling, Swoop }
