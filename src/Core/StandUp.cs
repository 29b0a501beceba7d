/*
 * Holds the fight-or-flee rules for settlers. Decide makes the first choice about a creature,
 * SpareTameable can then soften a Fight against a tameable one, LookAgainNow says when a fighting
 * settler must decide again, and StatusAfterFight resets her status key. StandGround keeps flee
 * times for each kind and says when a kind is to be stood against.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core;

// The two tunables, in one place.
public static class StandUp {
  /// <summary>
  /// A creature going for her further off than this is left alone; FightRules also uses it as the
  /// fight's radius.
  /// </summary>
  public const float GoToFight = 8;
  public const float BreakOffHealth = 0.5f;

  /// <summary>
  /// What the settler reports while she fights: a $vc_status_* key,
  /// not rendered text.
  /// </summary>
  public const string FightingStatus = "$vc_status_fighting_off";

  /// <summary>
  /// True only for a settler who is fighting and whose health is at or
  /// below half.
  /// </summary>
  public static bool LookAgainNow(bool fighting, float health01) =>
    fighting && health01 <= BreakOffHealth;

  /// <summary>
  /// What a settler reports once the fight is over: working or jobless
  /// when her status was the fight's, else null — the status is not the
  /// fight's to rename.
  /// </summary>
  public static string StatusAfterFight(string status, bool employed) =>
    status == null || !status.StartsWith(FightingStatus, StringComparison.Ordinal) ? null :
    employed ? "$vc_status_working" : "$vc_status_jobless";

  /// <summary>
  /// A fight against a tameable creature is called off — unless it is
  /// attacking the colony and is either not being tamed or has hurt the
  /// colony. When called off she flees a creature that goes for her and
  /// otherwise carries on.
  /// </summary>
  public static StandUpChoice SpareTameable(
    StandUpChoice choice, bool tameable, bool beingTamed, bool hurtColony,
    bool attackingColony, bool goesForMe) =>
    tameable && choice == StandUpChoice.Fight &&
    (beingTamed && !hurtColony || !attackingColony) ?
    goesForMe ? StandUpChoice.Flee : StandUpChoice.CarryOn : choice;

  /// <summary>
  /// What a settler decides about something that has wandered into her:
  /// to put it down, to flee it, or to disregard it.
  /// </summary>
  public static StandUpChoice Decide(bool weakForColony, bool goesForMe,
                                     float distance, bool hitFromAfar,
                                     float health01, bool standingGround,
                                     Trait trait, bool raidOrAlarm,
                                     bool fightBackSetting) {
    // Something too strong, a raid or alarm, fighting back switched off,
    // a hit from afar or low health: she flees.
    if (!weakForColony || raidOrAlarm || !fightBackSetting || hitFromAfar ||
        health01 <= StandUp.BreakOffHealth)
      return StandUpChoice.Flee;
    // Past the flee checks, a creature going for her makes a timid one flee unless she is standing
    // ground; otherwise she fights it within 8 and carries on beyond that. So a weak creature
    // going for a plain settler at 5 is fought, and at 10 it is ignored.
    if (goesForMe)
      return trait == Trait.Timid && !standingGround ? StandUpChoice.Flee :
             distance > StandUp.GoToFight ? StandUpChoice.CarryOn :
             StandUpChoice.Fight;
    // A brave one goes for something close by.
    if (trait == Trait.Brave && distance <= 3)
      return StandUpChoice.Fight;
    // Anything else not going for her is ignored while she stands ground, and fled from otherwise.
    return standingGround ? StandUpChoice.CarryOn : StandUpChoice.Flee;
  }
}

// The stand-ground instinct.
//
// Three flees from one kind of thing inside ten minutes, and that kind
// is stood against for the next ten.
public sealed class StandGround {
  public const int StandAfterFlees = 3;
  public const double MemorySeconds = 600;

  /// <summary>
  /// Flee times for each kind, kept only within the last ten minutes.
  /// </summary>
  readonly Dictionary<string, List<double>> _flees =
    new Dictionary<string, List<double>>();
  readonly Dictionary<string, double> _until =
    new Dictionary<string, double>();

  /// <summary>One flee from something, at a moment in game time.</summary>
  public void NoteFlee(string kind, double now) {
    if (string.IsNullOrEmpty(kind)) return;
    if (!_flees.TryGetValue(kind, out List<double> flees))
      _flees[kind] = flees = new List<double>();
    flees.Add(now);
    // Flees at 0, 100 and 500 make three inside 600, so the kind is stood against until 1100;
    // flees at 0, 700 and 800 leave two, since 0 is dropped at 700.
    flees.RemoveAll(t => t < now - MemorySeconds);
    if (flees.Count < StandAfterFlees) return;
    _until[kind] = now + MemorySeconds;
    // Cleared so the count starts again after the standing is set.
    flees.Clear();
  }

  /// <summary>True if this kind is one she has learned to stand against.</summary>
  public bool Standing(string kind, double now) =>
    !string.IsNullOrEmpty(kind) && _until.TryGetValue(kind, out double until) &&
    now < until;
}
