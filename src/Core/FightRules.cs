/*
 * Small pure checks that a fight uses, each a single expression. Any item type other than the
 * one-handed, two-handed and left two-handed weapons or a torch means fists, and the pick skill
 * forces fists whatever is held. A target is kept only while alive, going for her and within 8,
 * and it is too far once it is beyond 8 plus its reach from where the fight began, so reach 2
 * allows 10. A hit counts only strictly after the fight ended, and a blow reaches at most 2.5
 * above ground.
 */
namespace VikingColonies.Core;

// What a blow keeps pointing at, and the small rules of a fight.
//
// While she is in an attack, a blow whose fight has gone keeps pointing
// at what it was left from.
public static class FightRules {
  /// <summary>
  /// A live fight target always wins; with none, the left-from target is kept only during an
  /// attack, and otherwise the result is null.
  /// </summary>
  public static T BlowTarget<T>(T fight, T leftFrom, bool inAttack)
    where T : class => fight ?? (inAttack ? leftFrom : null);

  /// <summary>
  /// What she holds while she fights: a weapon or torch she already
  /// holds, or bare fists.
  /// </summary>
  public static FightHand Hand(string itemType) =>
    itemType == "OneHandedWeapon" || itemType == "TwoHandedWeapon" ||
    itemType == "TwoHandedWeaponLeft" || itemType == "Torch" ?
    FightHand.Held : FightHand.Fists;

  /// <summary>Swinging a pick is a job, not fighting: bare fists, whatever one is drawn.</summary>
  public static FightHand Hand(string itemType, string skill) =>
    skill == "Pickaxes" ? FightHand.Fists : Hand(itemType);

  /// <summary>True if a blow keeps pointing at a creature: alive, going for her, and close.</summary>
  public static bool KeepTarget(bool alive, bool goesForMe, float distance) =>
    alive && goesForMe && distance <= StandUp.GoToFight;

  /// <summary>
  /// True if a creature was last hit after the fight ended.
  /// </summary>
  public static bool HitCounts(double hitTime, double fightEndedAt) =>
    hitTime > fightEndedAt;

  /// <summary>True if a blow reaches — not swimming, not flying, and low enough off the ground.</summary>
  public static bool Reachable(bool swimming, bool flying,
                               float aboveGround) =>
    !swimming && !flying && aboveGround <= 2.5f;

  /// <summary>
  /// True if the creature is more than the fight radius and its reach
  /// away from where the fight began.
  /// </summary>
  public static bool TooFarFromStart(float fromStart, float reach) =>
    fromStart > StandUp.GoToFight + reach;

  /// <summary>
  /// True if a fight has come to its end: long enough since a blow landed.
  /// </summary>
  public static bool GivesUp(float sinceBlowLanded, float distanceAtStart) =>
    sinceBlowLanded >= GuardRules.GiveUpAfter(distanceAtStart);
}
