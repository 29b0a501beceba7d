/*
 * Decides what settlers do in free time and where they stand for it. Weight filters each pastime
 * by its prop, a partner, the evening and the rain. WeightFor doubles a temper's favourite. Pick
 * and PickFreeTime lay those weights end to end in the fixed order of s_all and map a roll in [0,
 * 1) onto them, so changing that order changes which pastime a given roll yields. The placement
 * helpers build StandAsk requests and test toast spots and held seats. StepBack and DoSeconds time
 * a settler's stay at a spot.
 */
using System;
using System.Collections.Generic;
namespace VikingColonies.Core;

/// <summary>What settlers do for fun: which prop each pastime uses, how many take part, how often
/// each comes up, and where a settler stands for it. All distances horizontal, in metres.</summary>
public static class PastimeRules
{
    /// <summary>A settler's distance from a tame, metres.</summary>
    public const float PetFrom = 1.2f;

    /// <summary>The look-from distance a tame's stand ask takes.</summary>
    public const int TameLookFrom = 2;

    /// <summary>How far a settler at a tame keeps from other bodies.</summary>
    public const float TameBodyGap = 0.9f;

    /// <summary>How close a piece has to be to the anchor, or to the campfire when it counts.</summary>
    public const float PieceReach = 30f, CampReach = 60f;

    /// <summary>How far the floor of a toast spot may stand above the table's feet.</summary>
    public const float ToastStep = 0.3f;

    /// <summary>How far the floor of a toast spot may lie below the table's feet.</summary>
    public const float ToastDrop = 0.6f;

    /// <summary>How far a toast spot keeps from every seat.</summary>
    public const float ToastSeatClear = 0.9f;

    /// <summary>How far out from the table's edge the toast places are.</summary>
    public const float ToastOut = 0.9f;

    /// <summary>How far every place has to be from a held seat.</summary>
    public const float HeldSeatClearance = 3f;

    /// <summary>Within this of their spot a settler counts as back on it; once stepping, within half
    /// of it.</summary>
    public const float BackToSpot = 0.5f;

    /// <summary>Where to stand at a prop: the spot itself, on the ground as given, clear of the
    /// fires and two metres clear of the doors.</summary>
    public static StandAsk PropAsk(Vec3 spot, IEnumerable<FireRing> fires, IEnumerable<Vec3> doors, Func<Vec3, bool> own)
        => new StandAsk
        {
            Anchor = spot,
            Ground = StandOn.AsGiven,
            Candidates = new[] { spot },
            Fires = fires,
            Doors = doors,
            DoorGap = 2f,
            Own = own,
        };

    /// <summary>Where to stand at a tame: around the animal, on ground or floor, clear of the fires,
    /// of the other bodies and of the doors.</summary>
    public static StandAsk TameAsk(Vec3 animal, Vec3 settler, IEnumerable<FireRing> fires, IEnumerable<Vec3> bodies, IEnumerable<Vec3> doors)
        => new StandAsk
        {
            Anchor = animal,
            Ground = StandOn.GroundOrFloor,
            LookFrom = TameLookFrom,
            Candidates = StandCandidates.AroundTame(animal, settler),
            Fires = fires,
            Others = bodies,
            OthersGap = TameBodyGap,
            Doors = doors,
            DoorGap = 2f,
        };

    /// <summary>Whether a piece is in reach: near the anchor, or near a campfire that is itself
    /// near the anchor.</summary>
    public static bool InReach(GroundPoint piece, GroundPoint anchor, GroundPoint? camp)
        => ColonyRules.Distance(piece, anchor) <= PieceReach
            || camp is { } c && ColonyRules.Distance(c, anchor) <= CampReach
                && ColonyRules.Distance(piece, c) <= PieceReach;

    /// <summary>The places around a table for a toast: one on each side and one off each corner,
    /// <see cref="ToastOut"/> out from the edge, in the table's own frame.</summary>
    /// <param name="halfX">Half the table's extent along its own side, metres.</param>
    /// <param name="halfZ">Half its extent across it.</param>
    public static List<GroundPoint> AroundTable(float halfX, float halfZ)
    {
        // The side places sit straight out from the middle of each edge, at half the extent plus
        // ToastOut; for a table with halfX 1 and halfZ 0.5 they fall at (±1.9, 0) and (0, ±1.4).
        float gx = halfX + ToastOut, gz = halfZ + ToastOut;
        // Moving c along both axes puts a corner place √2·c ≈ 0.9 straight-line from the corner,
        // the same gap the side places keep from their edges.
        const float c = 0.63639f; // 0.9/√2: the corner places, a stretch out from each corner

        // Eight places going round from +X, alternating side and corner; with halfX 1 and halfZ
        // 0.5 the first corner is (1.636, 1.136). The points are in the table's frame, so the
        // caller has to rotate and move them into the world.
        return new()
        {
            new GroundPoint(gx, 0), new GroundPoint(halfX + c, halfZ + c),
            new GroundPoint(0, gz), new GroundPoint(-halfX - c, halfZ + c),
            new GroundPoint(-gx, 0), new GroundPoint(-halfX - c, -halfZ - c),
            new GroundPoint(0, -gz), new GroundPoint(halfX + c, -halfZ - c),
        };
    }

    /// <summary>Whether a toast spot will do: its floor neither too far above nor too far below the
    /// table's feet, and clear of every seat.</summary>
    public static bool ToastSpotClear(GroundPoint spot, float floorY, float tableFootY, IEnumerable<GroundPoint>? seats)
    {
        // The floor may rise at most 0.3 above the table's feet or fall at most 0.6 below them; a
        // floor 0.4 above is refused, one 0.5 below is accepted.
        if (floorY - tableFootY > ToastStep || tableFootY - floorY > ToastDrop) return false;
        // With no seat list, only the height test applies.
        if (seats != null)
            foreach (GroundPoint seat in seats)
                if (ColonyRules.Distance(spot, seat) < ToastSeatClear) return false;
        return true;
    }

    /// <summary>Whether every place is at least <see cref="HeldSeatClearance"/> from every held
    /// seat; true when either list is missing.</summary>
    public static bool ClearOfHeldSeats(IEnumerable<GroundPoint>? places, IEnumerable<GroundPoint>? heldSeats)
    {
        // A missing list on either side means there is nothing to clash with, so the places pass.
        if (places == null || heldSeats == null) return true;
        // The held seats are copied into a list once because the inner loop walks them again for
        // every place.
        var held = new List<GroundPoint>(heldSeats);
        // The test is strictly below 3 m, so a place exactly 3 m from a held seat still passes.
        foreach (GroundPoint place in places)
            foreach (GroundPoint seat in held)
                if (ColonyRules.Distance(place, seat) < HeldSeatClearance) return false;
        // Reached only when every place cleared every held seat.
        return true;
    }

    /// <summary>The activities, in the order <see cref="All"/> hands them out.</summary>
    static readonly Pastime[] s_all =
    [
        Pastime.Archery, Pastime.WeaponPractice, Pastime.BoardGame, Pastime.Toast,
        Pastime.PoleDance, Pastime.Story, Pastime.Admire, Pastime.Map,
        Pastime.Stretch, Pastime.Spar, Pastime.Nap, Pastime.FireDance,
        Pastime.PetTame,
    ];

    /// <summary>Every activity, in a fixed order, None excepted.</summary>
    public static IReadOnlyList<Pastime> All => s_all;

    /// <summary>The prop each activity acts on.</summary>
    public static Prop PropOf(Pastime p) => p switch
    {
        Pastime.Archery => Prop.Target,
        Pastime.WeaponPractice => Prop.Dummy,
        Pastime.BoardGame or Pastime.Toast => Prop.Table,
        Pastime.PoleDance => Prop.Pole,
        Pastime.Story or Pastime.FireDance => Prop.Fire,
        Pastime.Admire => Prop.Trophy,
        Pastime.Map => Prop.MapTable,
        Pastime.PetTame => Prop.Tame,
        _ => Prop.None,
    };

    /// <summary>The fewest settlers the activity goes with: two for a game, a spar, a toast or a
    /// story, one for the rest.</summary>
    public static int MinPlayers(Pastime p) => p is Pastime.BoardGame or Pastime.Spar or Pastime.Toast or Pastime.Story ? 2 : 1;

    /// <summary>How many can take part at once (the caller caps separately at how many the prop
    /// <i>allows</i>).</summary>
    public static int MaxPlayers(Pastime p) => p switch
    {
        Pastime.BoardGame or Pastime.Spar => 2,
        Pastime.Toast => 4,
        Pastime.PoleDance or Pastime.Story => 6,
        Pastime.FireDance => 6,
        _ => 1,
    };

    /// <summary>How many settlers a prop takes at once: two at a target, a dummy or a trophy, six at
    /// a pole, one at a map table or a tame, none set here for the rest.</summary>
    public static int Capacity(Prop prop) => prop switch
    {
        Prop.Target or Prop.Dummy or Prop.Trophy => 2,
        Prop.Pole => 6,
        Prop.MapTable or Prop.Tame => 1,
        _ => 0,
    };

    /// <summary>How often it's chosen, against the others: stretching and sparring weigh 2, naps and
    /// tames 1, the rest 3. Nothing without its prop, without a partner where two are needed, or,
    /// for the fire dance, outside the evening; in the rain only stretching and the roofed props
    /// stay on.</summary>
    /// <param name="p">The pastime.</param>
    /// <param name="c">What there is to do it with.</param>
    public static int Weight(Pastime p, PastimeChoices c)
    {
        // None has no weight, so the pick loops can never land on it.
        if (p == Pastime.None) return 0;
        Prop prop = PropOf(p);
        // The settler must have the prop the pastime uses.
        if (!c.Has(prop)) return 0;
        // The two-player pastimes (board game, spar, toast and story) need a partner present.
        if (MinPlayers(p) > 1 && !c.Partner) return 0;
        if (p == Pastime.FireDance && !c.Evening) return 0;
        // In the rain, stretching always stays on. The propless pastimes and petting a tame drop
        // out, and the rest stay on only when the props are roofed: wet with roofed props gives
        // archery 3 and a nap 0.
        if (c.Wet && p != Pastime.Stretch
            && (prop == Prop.None || prop == Prop.Tame || !c.RoofedProps)) return 0;
        // The base weights: a pastime that passed every filter gets 1, 2 or 3.
        return p switch
        {
            Pastime.Stretch or Pastime.Spar => 2,
            Pastime.Nap or Pastime.PetTame => 1,
            _ => 3,
        };
    }

    /// <summary>The one activity a temper favours: a lazy one likes a nap, a chatty one a game,
    /// a brave one a spar, a timid one the map, a hardworking one the range, a cheerful one the
    /// pole dance, a grumpy one the dummy, a quiet one the trophies.</summary>
    public static Pastime Favourite(Trait t) => t switch
    {
        Trait.Lazy => Pastime.Nap,
        Trait.Chatty => Pastime.BoardGame,
        Trait.Brave => Pastime.Spar,
        Trait.Timid => Pastime.Map,
        Trait.Hardworking => Pastime.Archery,
        Trait.Cheerful => Pastime.PoleDance, // plus FireDance, which a cheerful one reaches for too
        Trait.Grumpy => Pastime.WeaponPractice,
        Trait.Quiet => Pastime.Admire,
        _ => Pastime.None,
    };

    /// <summary>Whether the activity is one of the two dances.</summary>
    public static bool IsDance(Pastime p) => p is Pastime.PoleDance or Pastime.FireDance;

    /// <summary>Whether this pastime is the one this temper likes best; for a cheerful one, either
    /// dance.</summary>
    public static bool IsFavourite(Pastime p, Trait t) =>
        p != Pastime.None && (p == Favourite(t) || (t == Trait.Cheerful && IsDance(p)));

    /// <summary>How often a pastime is chosen <i>for this temper</i>: its weight, doubled when it's
    /// the one the temper likes best. A weight of 0 stays 0.</summary>
    public static int WeightFor(Pastime p, PastimeChoices c, Trait t)
    {
        // The base weight carries every filter, so an unavailable pastime is 0 before any
        // doubling.
        int w = Weight(p, c);
        // A lazy settler's nap goes from 1 to 2. A cheerful settler doubles both dances, pole 3 to
        // 6 and fire 3 to 6.
        return IsFavourite(p, t) ? w * 2 : w;
    }

    /// <summary>Which of the weighted pastimes a roll picks: the roll, kept below 1, times the total
    /// weight falls into one of them in <see cref="All"/>'s order. None when nothing has weight.</summary>
    /// <param name="roll">A value in [0, 1).</param>
    /// <param name="t">The settler's temper, for the doubling.</param>
    public static Pastime Pick(PastimeChoices c, double roll, Trait t)
    {
        // First pass sums the weights. The second pass calls WeightFor again, so the choices and
        // the temper must not change between the two.
        int total = 0;
        foreach (Pastime p in s_all) total += WeightFor(p, c, t);
        // Nothing has weight, so there is nothing to pick.
        if (total == 0) return Pastime.None;

        // The roll is clamped into [0, 0.9999999] so at stays below total. With archery 3, board
        // game 3 and stretch 2, total is 8; a roll of 0.5 gives at 4, past archery's [0, 3) and
        // inside board game's [3, 6), so the board game is picked.
        double at = (roll < 0 ? 0.0 : roll >= 1 ? 0.9999999 : roll) * total;
        int seen = 0;
        foreach (Pastime p in s_all)
        {
            int w = WeightFor(p, c, t);
            // Zero-weight pastimes occupy no span of the range.
            if (w == 0) continue;
            seen += w;
            // The first pastime whose running total passes at owns that part of the range.
            if (at < seen) return p;
        }

        // Past the total only by rounding: the last weighted pastime.
        Pastime last = Pastime.None;
        // The last pastime with weight in s_all order is kept, for an at that only rounding pushed
        // past the total.
        foreach (Pastime p in s_all) if (WeightFor(p, c, t) != 0) last = p;
        return last;
    }

    /// <summary>The total weight of free time: every leisure's, plus every pastime's when pastimes
    /// are on.</summary>
    public static int FreeTimeTotal(LeisureChoices leisure, PastimeChoices pastimes, bool pastimesOn, Trait trait)
    {
        // The leisures come first, in FreeTimeRules.Order. This is the same sum PickFreeTime
        // spreads its roll over.
        int total = 0;
        foreach (Leisure l in FreeTimeRules.Order) total += FreeTimeRules.WeightFor(l, leisure, trait);
        if (pastimesOn)
            foreach (Pastime p in s_all) total += WeightFor(p, pastimes, trait);
        return total;
    }

    /// <summary>Which free time a roll picks, leisures first and pastimes after them in one range.
    /// A pastime comes back as <see cref="Leisure.Pastime"/> with the pastime itself in
    /// <paramref name="pastime"/>.</summary>
    /// <param name="roll">A value in [0, 1).</param>
    public static Leisure PickFreeTime(LeisureChoices leisure, PastimeChoices pastimes, bool pastimesOn, double roll, Trait trait, out Pastime pastime)
    {
        // The out value is set before any return, so every path leaves it defined.
        pastime = Pastime.None;
        // With pastimes off, the whole choice goes to FreeTimeRules.Pick with the same roll.
        if (!pastimesOn) return FreeTimeRules.Pick(leisure, roll, trait);

        int total = FreeTimeTotal(leisure, pastimes, true, trait);
        // No leisure and no pastime has weight.
        if (total == 0) return Leisure.None;

        // The same clamp as Pick, so a roll of exactly 1 still falls inside the range.
        double at = (roll < 0 ? 0.0 : roll >= 1 ? 0.9999999 : roll) * total;
        int seen = 0;
        // The leisures fill the low end of the range. With leisure weights summing to 5 and
        // pastimes to 8, total is 13; a roll of 0.5 gives at 6.5, which passes the leisures at 5
        // and lands in archery's [5, 8).
        foreach (Leisure l in FreeTimeRules.Order)
        {
            seen += FreeTimeRules.WeightFor(l, leisure, trait);
            if (at < seen) return l;
        }

        // picked keeps the last pastime with weight, so an at past the end by rounding still gets
        // a pastime, as Pick's fallback does.
        Pastime picked = Pastime.None;
        foreach (Pastime p in s_all)
        {
            int w = WeightFor(p, pastimes, trait);
            if (w == 0) continue;
            seen += w;
            picked = p;
            // Stops at the pastime whose span holds at, and leaves it in picked.
            if (at < seen) break;
        }

        pastime = picked;
        // A picked pastime comes back as Leisure.Pastime, with the pastime itself in the out
        // value.
        return picked != Pastime.None ? Leisure.Pastime : Leisure.None;
    }

    /// <summary>Whether this one gives way: only to one standing still, and then when this one
    /// hasn't arrived yet or the other comes first.</summary>
    /// <param name="arrived">Whether this one has reached the place it was walking to.</param>
    /// <param name="otherMoving">Whether the other one is still walking to its own.</param>
    /// <param name="otherComesFirst">Whether the other one comes first.</param>
    public static bool GivesWay(bool arrived, bool otherMoving, bool otherComesFirst) =>
        !otherMoving && (!arrived || otherComesFirst);

    /// <summary>Whether a settler stays put: a settler that isn't attacking, or has a pastime, or
    /// is posed.</summary>
    public static bool StaysPut(bool isSettler, bool inAttack, Pastime pastime, bool posed)
        => isSettler && ((!inAttack || pastime != Pastime.None) || posed);

    /// <summary>Whether this activity is done on the spot: weapon practice and sparring.</summary>
    public static bool OnTheSpot(Pastime p) => p == Pastime.WeaponPractice || p == Pastime.Spar;

    /// <summary>What one tick of walking back to a spot comes to. <c>Stay</c> once close enough;
    /// <c>StandHere</c> when the way isn't clear or the settler has gone three seconds without
    /// getting closer; <c>Step</c> otherwise.</summary>
    /// <param name="off">How far off the spot the settler is.</param>
    /// <param name="stepping">Whether the settler is walking back already — the line is shorter then.</param>
    /// <param name="seconds">How long the settler has gone without getting any closer.</param>
    /// <param name="wayClear">Whether the way back is clear.</param>
    public static BackStep StepBack(float off, bool stepping, float seconds, bool wayClear)
    {
        // Standing still, a settler within 0.5 m counts as back; once stepping, it must get within
        // 0.25 m. At 0.4 m a standing settler stays, and a stepping one keeps going. The two
        // thresholds keep it from flickering between stepping and stopping at the edge.
        if (off <= (stepping ? PastimeRules.BackToSpot / 2 : PastimeRules.BackToSpot)) return BackStep.Stay;
        // A blocked way, or three seconds without getting closer, makes the settler stand where it
        // is rather than keep trying.
        if (!wayClear || seconds >= 3f) return BackStep.StandHere;
        return BackStep.Step;
    }

    /// <summary>How long a settler stays with a pastime once it's started: sixty to a hundred
    /// and twenty seconds.</summary>
    /// <param name="p">The pastime.</param>
    /// <param name="roll">A value in [0, 1).</param>
    public static float DoSeconds(Pastime p, double roll) => (float)(60 + (60 * (roll < 0 ? 0 : roll > 1 ? 1 : roll)));
}
