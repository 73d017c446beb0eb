namespace ObtaRen.Model;

/// <summary>
/// One of the source's own strongest partials, by frequency (IDFT peaks) - carried instead of a
/// guessed texture, so the resonant body is the source's own overtones. Gain is the peak's
/// magnitude, relative to the spectrum's strongest.
/// </summary>
public sealed record CapturedResonance(double FreqHz, double Q, double Gain);
