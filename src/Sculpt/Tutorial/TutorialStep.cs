/*
 * Holds one tutorial step's definition as read-only properties fixed at construction from the
 * primary-constructor arguments, and derives the step's id from its training and step names.
 */
using System;

namespace Sculpt.Tutorial;

/// <summary>
/// A tutorial step's definition — nothing more.
/// </summary>
public sealed class TutorialStep(string training, string step, string title, string tip,
                                  string hands, string regenerate = "N", float delay = 0,
                                  string next = TutorialStep.NoSound, string sound = TutorialStep.NoSound,
                                  string placement = "", float adjust = 0)
{
    public string Training { get; } = training;
    public string Step { get; } = step;
    public string Title { get; } = title;
    public string Tip { get; } = tip;
    public string Hands { get; } = hands;
    public string Regenerate { get; } = regenerate;
    public float Delay { get; } = delay;
    public string AdvanceOn { get; } = next;
    public string Sound { get; } = sound;
    public string WindowPosition { get; } = placement;
    public float Adjust { get; } = adjust;
    /// <summary>
    /// Joins training and step with an underscore, then turns every space into one too: training
    /// "Move Tool", step "2" gives "Move_Tool_2".
    /// </summary>
    public string Id => (Training + "_" + Step).Replace(' ', '_');
    public const string NoSound = "";
}
