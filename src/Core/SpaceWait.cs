/*
 * Picks the next step for a blocked settler from how long she has waited and how many steps she
 * has taken.
 */
namespace VikingColonies.Core;

// What a settler does when her way is blocked:
//
//  1. wait [WaitSeconds] — what was in the way may go by itself.
//  2. with no settlers to ask, or after two steps, put the trip aside.
//  3. otherwise ask what is in the way to move first, then move out.
public static class SpaceWait {
  // How long she waits before doing anything.
  public const float WaitSeconds = 8;

  public const float AsideSeconds = 30;

  public const float KeepAwaySeconds = 30;

  public static SpaceStep Next(float waited, int steps, bool settlers)
  {
    if (waited < WaitSeconds) return SpaceStep.Wait;
    if (!settlers || steps >= 2) return SpaceStep.PutAside;
    // After 8 seconds with settlers about, steps 0 asks, steps 1 moves out, and steps 2 or more
    // puts the trip aside.
    if (steps == 0) return SpaceStep.AskToMove;
    return SpaceStep.MoveOut;
  }
}
