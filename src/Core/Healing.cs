/*
 * Turns her health, from 0 to 1, into her health after one mending step; the caller supplies the
 * time since she was last hurt.
 */
using System;

namespace VikingColonies.Core;

// How a hurt settler mends on her own: out of a fight, after a quiet
// while, a little each step; in a bed, more each step.
//
// The caller decides when a step is allowed to pass and whether she is
// in bed.
public static class Healing {
  /// <summary>
  /// How long since she was last hurt before she starts to mend out of bed.
  /// </summary>
  public const float QuietSeconds = 20;
  public const float StepSeconds = 5;

  /// <summary>Out of a fight: a small share each step.</summary>
  public const float StepFraction = 0.02f;
  /// <summary>In a bed: a fifth of her health each step.</summary>
  public const float InBedFraction = 0.2f;

  /// <returns>
  /// Her health after a step, out of [health01], whole again at most.
  /// Never from nothing — she is dying, not recovering.
  /// </returns>
  public static float Step(float health01, float sinceHurt, bool inBed) {
    if (health01 <= 0) return 0;
    // A bed ignores the quiet time: 0.5 becomes 0.7 straight away. Out of bed, 0.5 stays at 0.5 at
    // 10 seconds since hurt and becomes 0.52 at 25.
    if (inBed) return Math.Min(1, health01 + InBedFraction);
    return sinceHurt < QuietSeconds ? health01
                                    : Math.Min(1, health01 + StepFraction);
  }
}
