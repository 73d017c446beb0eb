// A stand-in for StereoKit, not StereoKit itself: a headless replacement so the app's code runs
// here. Real math, idle input, drawing does nothing. This file holds start-up, the frame loop,
// time, the log and the (idle) input.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace StereoKit;

public struct SKSettings
{
    public string? appName;
    /// <summary>Relative to the app's base directory; null or empty means "Assets".</summary>
    public string? assetsFolder;
}

public enum DisplayMode { Flatscreen }

public static class SK
{
    const double FrameSeconds = 1.0 / 60;

    static SKSettings settings;
    static readonly Stopwatch clock = new();
    static double due = FrameSeconds;
    static volatile bool quitting;
    static PosixSignalRegistration? sigterm;

    /// <summary>No headset here, so the app sees a flat screen (with an idle mouse).</summary>
    public static DisplayMode ActiveDisplayMode => DisplayMode.Flatscreen;

    /// <summary>The first Ctrl-C or SIGTERM asks the frame loop to stop; a second one ends the
    /// process at once.</summary>
    public static bool Initialize(SKSettings settings)
    {
        SK.settings = settings;
        quitting = false;
        Time.Reset();
        clock.Reset();
        due = FrameSeconds;
        Console.CancelKeyPress -= OnCancelKey;
        Console.CancelKeyPress += OnCancelKey;
        sigterm ??= PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => context.Cancel = AskToQuit());
        Log.Info($"{settings.appName ?? "app"}: running headless on the StereoKit stand-in.");
        return true;
    }

    /// <summary>Waits for the next 60 Hz frame, advances Time and runs onStep. False once Quit
    /// was asked for, without running it.</summary>
    public static bool Step(Action? onStep = null)
    {
        if (quitting) return false;
        if (!clock.IsRunning) clock.Start();
        double now = clock.Elapsed.TotalSeconds;
        if (now < due)
        {
            Thread.Sleep(TimeSpan.FromSeconds(due - now));
            if (quitting) return false;
            now = clock.Elapsed.TotalSeconds;
        }
        // Running late by more than a frame restarts the pace instead of racing to catch up.
        due = Math.Max(due, now - FrameSeconds) + FrameSeconds;
        Time.Next(now);
        onStep?.Invoke();
        return true;
    }

    /// <summary>Runs frames until Quit, Ctrl-C or SIGTERM, then returns.</summary>
    public static void Run(Action onStep)
    {
        while (Step(onStep)) { }
    }

    public static void Quit() => quitting = true;

    public static void Shutdown()
    {
        Console.CancelKeyPress -= OnCancelKey;
        sigterm?.Dispose();
        sigterm = null;
    }

    internal static string AssetPath(string file) =>
        Path.Combine(AppContext.BaseDirectory, string.IsNullOrEmpty(settings.assetsFolder) ? "Assets" : settings.assetsFolder, file);

    static void OnCancelKey(object? sender, ConsoleCancelEventArgs e) => e.Cancel = AskToQuit();

    /// <summary>True (keep the process) the first time, false when a quit was already asked for.</summary>
    static bool AskToQuit()
    {
        bool first = !quitting;
        quitting = true;
        return first;
    }
}

public static class Time
{
    /// <summary>Seconds from the first frame to the start of this frame.</summary>
    public static double Total { get; private set; }
    /// <summary>Seconds since the previous frame.</summary>
    public static double Step { get; private set; }
    public static ulong Frame { get; private set; }

    internal static void Next(double total)
    {
        Step = total - Total;
        Total = total;
        Frame++;
    }

    internal static void Reset()
    {
        Total = 0;
        Step = 0;
        Frame = 0;
    }
}

public static class Log
{
    public static void Info(string text) => Console.WriteLine("[info] " + text);
    public static void Warn(string text) => Console.Error.WriteLine("[warn] " + text);
    public static void Err(string text) => Console.Error.WriteLine("[error] " + text);
}

public enum Handed { Left, Right }

public enum FingerId { Index }

public enum JointId { Tip }

public enum Key { Shift, MouseLeft }

[Flags]
public enum BtnState { Inactive = 0, Active = 1 }

public static class BtnStateExtensions
{
    public static bool IsActive(this BtnState state) => (state & BtnState.Active) != 0;
}

public struct HandJoint
{
    public Vec3 position;
}

/// <summary>A hand that is never tracked.</summary>
public sealed class Hand
{
    internal Hand() { }

    public Vec3 pinchPt;

    public bool IsTracked => false;
    public bool IsPinched => false;
    public bool IsJustPinched => false;

    public HandJoint this[FingerId finger, JointId joint] => default;
}

/// <summary>Idle input: head and eyes at the origin looking down -Z, hands untracked, keys up.</summary>
public static class Input
{
    static readonly Hand left = new(), right = new();

    public static Pose Head => new(Vec3.Zero, Quat.Identity);
    public static Pose Eyes => new(Vec3.Zero, Quat.Identity);
    public static BtnState EyesTracked => BtnState.Inactive;

    public static BtnState Key(Key key) => BtnState.Inactive;
    public static Hand Hand(Handed handed) => handed == Handed.Left ? left : right;
}

/// <summary>Nothing pushes onto the hierarchy, so local is world.</summary>
public static class Hierarchy
{
    static readonly Stack<Matrix> stack = new();

    public static void Push(Matrix transform) => stack.Push(stack.Count > 0 ? transform * stack.Peek() : transform);
    public static void Pop() => stack.Pop();
    public static Vec3 ToLocal(Vec3 worldPoint) => stack.Count > 0 ? stack.Peek().Inverse.Transform(worldPoint) : worldPoint;
}

public static class UI
{
    public static bool IsInteracting(Handed hand) => false;
}

public static class Device
{
    public static bool HasEyeGaze => false;
}

public static class Backend
{
    public static class OpenXR
    {
        public static bool ExtEnabled(string extensionName) => false;
        public static long EyesSampleTime => 0;
    }
}
