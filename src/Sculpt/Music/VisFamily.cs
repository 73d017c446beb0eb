namespace Sculpt.Music;

/// <summary>
/// A visual family. The first eight sort sounds (<see cref="VisTraits.Of"/>); Fall and the seven
/// after Texture sort effects by their shape (<see cref="VisDb.Entry.Family"/>).
/// </summary>
public enum VisFamily
{
    Impact, Bass, Pluck, Swell, Lead, Riser, Fall, Texture,
    Hit, Expand, Dart, Ray, Shape, Pad, Rise,
}
