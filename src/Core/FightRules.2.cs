namespace VikingColonies.Core;

/// <summary>
/// Plain rules for a settler's fighting, built on StandUp's distance and GuardRules' timing.
/// </summary>
public static class FightRules
{
    /// <summary>
    /// What a settler fights with, colony-wide, from what is in their hand.
    /// </summary>
    public static FightHand Hand(string itemType)
    {
        switch (itemType)
        {
            case "OneHandedWeapon":
            case "TwoHandedWeapon":
            case "TwoHandedWeaponLeft":
            case "Torch":
                return FightHand.Held;
            default:
                // Any other item type, null included, fights with fists.
                return FightHand.Fists;
        }
    }

    /// <summary>
    /// As Hand, knowing the item skill: a pick counts as fists.
    /// </summary>
    public static FightHand Hand(string itemType, string skill)
    {
        if (skill == "Pickaxes")
        {
            // The skill is checked first, so a pickaxe held as any weapon type still counts as
            // fists.
            return FightHand.Fists;
        }

        return Hand(itemType);
    }

    /// <summary>
    /// Whether the attacker is still worth attacking: alive, still going for them, in range.
    /// A settler must not follow a creature across the ground.
    /// </summary>
    public static bool KeepTarget(bool alive, bool goesForMe, float distance)
    {
        // Uses the same eight metres as StandUp, so a target is dropped where a fresh one would
        // not be taken.
        return alive && goesForMe && distance <= StandUp.GoToFight;
    }

    /// <summary>
    /// A Brave settler may take up a fight that stands down the moment the settler is hit.
    /// A hit landed before the fight got that far is no answer, and counting it would end
    /// a fight the settler has not lost.
    /// </summary>
    public static bool HitCounts(double hitTime, double fightEndedAt)
    {
        // A hit at the same moment the fight ended does not count.
        return hitTime > fightEndedAt;
    }

    /// <summary>
    /// A mob a settler cannot stand on is one they cannot fight: a boat, a flyer, a chaser
    /// that takes wing or slips into the water between blows. The settler must not sit in
    /// a clearing swinging at air.
    /// </summary>
    public static bool Reachable(bool swimming, bool flying, float aboveGround)
    {
        // More than 2.5 above the ground counts as out of reach.
        return !swimming && !flying && aboveGround <= 2.5f;
    }

    /// <summary>
    /// Past the ground a settler will still fight on: the distance a chaser drove them,
    /// plus their own reach. Beyond it they stop and turn for home, rather than turning
    /// around on the spot as the mob circles them.
    /// </summary>
    public static bool TooFarFromStart(float fromStart, float reach)
    {
        // With eight metres and a reach of 2, a settler stops past ten metres from where the fight
        // began.
        return fromStart > StandUp.GoToFight + reach;
    }

    /// <summary>
    /// A mob that turns and goes is been left to it: no ground covered towards it for
    /// the length of a blow is when the settler stops swinging at air and walks home.
    /// </summary>
    public static bool GivesUp(float sinceBlowLanded, float distanceAtStart)
    {
        return sinceBlowLanded >= GuardRules.GiveUpAfter(distanceAtStart);
    }
}
