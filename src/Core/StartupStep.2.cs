using System;
using System.Collections.Generic;

namespace VikingColonies.Core;

/// <summary>
/// One piece of the build's startup, kept testable on its own.
/// </summary>
public sealed class StartupStep
{
    public StartupStep(string name, string feature, Action run)
    {
        // No argument is checked, so a step may carry a null name, feature or action.
        Name = name;
        Feature = feature;
        Run = run;
    }

    /// <summary>
    /// Where the failure is reported, e.g. "1. Buildings". Server side and client side share the same ordering.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// What the step provides, used by the report.
    /// </summary>
    public string Feature { get; }

    /// <summary>
    /// Must not touch the game: a testable step is data applied elsewhere.
    /// </summary>
    public Action Run { get; }
}

/// <summary>
/// Startup runs every step even when one fails.
///
/// Letting an exception out of the frontend ended the mod for the whole session,
/// taking the settler lines with it, so a mod left uninstalled with a missing DLL in the plugins folder,
/// showed nothing at all instead of their 1 to 5. This runs every successful step and reports the rest.
/// </summary>
public static class StartupSteps
{
    /// <summary>
    /// Runs in order, each under its own guard. The labels returned are `1. Buildings` style,
    /// shown when nothing is bigger happening.
    /// </summary>
    public static List<string> Run(IEnumerable<StartupStep> steps)
    {
        var failed = new List<string>();
        if (steps == null)
        {
            // No steps gives an empty list, which reads as nothing failed.
            return failed;
        }

        foreach (StartupStep step in steps)
        {
            if (step == null)
            {
                // Null steps are skipped, not reported.
                continue;
            }

            try
            {
                // A step with no action runs as a success.
                step.Run?.Invoke();
            }
            catch (Exception error)
            {
                // A failure is recorded and the loop goes on to the next step, so later steps run
                // after a failed one.
                failed.Add(step.Name + " (" + step.Feature + "): " + Describe(error));
            }
        }

        return failed;
    }

    private static string Describe(Exception e)
    {
        // The real cause is nearly always inner, with the outer being reflection's wrapper.
        Exception cause = e.GetBaseException();
        if (cause != e)
        {
            // Both the wrapper and the base cause are named when they differ.
            return e.GetType().Name + ": " + e.Message + " (" + cause.GetType().Name + ": " + cause.Message + ")";
        }

        return e.GetType().Name + ": " + e.Message;
    }
}
