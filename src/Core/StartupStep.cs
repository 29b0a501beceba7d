/*
 * Runs start-up steps one after another and turns each step's exception into a report line instead
 * of stopping, so later steps still run. Each line reads "name (feature): type: message".
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core;

// One start-up step: [name] says which step, [feature] the feature it
// belongs to, and [run] does the step.
public sealed class StartupStep {
  public StartupStep(string name, string feature, Action run) {
    Name = name;
    Feature = feature;
    Run = run;
  }

  public string Name { get; }
  public string Feature { get; }
  public Action Run { get; }
}

// The start-up runner that keeps VikingColonies up when a step fails:
// a failing step is reported with its name, its feature and what
// failed, and the steps after it still run.
public static class StartupSteps {
  /// <summary>
  /// Runs the steps in order, and returns the failures as reports — one per
  /// failing step, empty when they all came through. An exception inside the
  /// step is the step's failure, not a crash of the start.
  /// </summary>
  public static List<string> Run(IEnumerable<StartupStep> steps) {
    var failures = new List<string>();
    // A null list gives no failures.
    if (steps == null) return failures;
    foreach (StartupStep step in steps) {
      // Null steps are skipped; a step with no action passes.
      if (step == null) continue;
      try {
        step.Run?.Invoke();
      } catch (Exception e) {
        failures.Add(step.Name + " (" + step.Feature + "): " +
                     Describe(e));
      }
    }
    return failures;
  }

  // The report names the outer exception and, when there is one, the
  // innermost cause as well.
  static string Describe(Exception e) {
    // GetBaseException gives the innermost exception; when it differs, the report adds it, so a
    // TargetInvocationException wrapping a NullReferenceException shows both names and messages.
    Exception inner = e.GetBaseException();
    return inner == e ? Kind(e) + ": " + e.Message :
      Kind(e) + ": " + e.Message + " (" + Kind(inner) + ": " +
      inner.Message + ")";
  }

  static string Kind(Exception e) => e.GetType().Name;
}
