namespace ObtaRen.Model;

// Sound files store these by name, so the names are part of the file format.

/// <summary>How a layer or point sounds: pitched, breath noise, or a hit's thump or snap.</summary>
public enum Articulation { Voiced, Noise, Thump, Snap, Hit }

/// <summary>How a value moves from one point to the next.</summary>
public enum Interp { Linear, EaseIn, EaseOut, EaseInOut, Step }

/// <summary>What a held note does past the sound's end; Off plays it once.</summary>
public enum HoldMode { Off, Repeat, Bounce, Body }

/// <summary>What a modulation moves.</summary>
public enum ModTarget { None, Loudness, Pitch }
