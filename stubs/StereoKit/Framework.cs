// A stand-in for StereoKit, not StereoKit itself: a headless replacement so the app's code runs
// here. Real math, idle input, drawing does nothing. This namespace is here only so that
// `using StereoKit.Framework;` (Tutorial/Gaze.cs) resolves; nothing in the app uses a type from it.
namespace StereoKit.Framework;

public interface IStepper { }
