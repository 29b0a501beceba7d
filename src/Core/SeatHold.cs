/*
 * Decides where a seated one stands up and when a seat hold ends. GetUpSpots lists places round a
 * seat, GetUpWhereTheySat tests one against the distance and height limits, and ChooseGetUp and
 * ChooseLoadGetUp choose among the sitter's old spot, a side spot and the seat's own spot. The
 * instance part is one flag: Start sets it and Step reports each check's outcome, but Step never
 * clears it, so the caller must call Stop.
 */
using System.Collections.Generic;
namespace VikingColonies.Core
{
    // Pure rules for a chair and for getting up from it.
    public sealed class SeatHold
    {
        // How far from the seat they may be before the hold lets go.
        public const float SlipDistance = 1f;
        // The farthest a getting-up spot may be from the seat.
        public const float GetUpReach = 4f;
        // How far above or below the seat a getting-up spot may be.
        public const float GetUpRise = 1f;
        // The nearest a getting-up spot may be to the seat.
        public const float GetUpNear = 0.6f;
        // How far in front of and behind the seat the first spots are.
        public const float GetUpFront = 1.2f;
        public const float GetUpBehind = 1f;
        // Whether a spot at that distance and height from the seat will do for
        // getting up onto.
        public static bool GetUpWhereTheySat(bool sat, float fromSeat, float rise)
        {
            // Both ends of each range are inclusive: spots 0.6 and 4 metres out pass, 0.59 does
            // not, and a spot exactly 1 metre above or below still passes.
            return sat && fromSeat >= GetUpNear && fromSeat <= GetUpReach && rise <= GetUpRise && rise >= -GetUpRise;
        }
        // Spots round a seat to get up onto: in front of it, behind it, farther
        // in front, farther behind, then to either side. With no horizontal
        // facing, the front is taken along Z.
        public static List<Vec3> GetUpSpots(Vec3 point, Vec3 facing)
        {
            Vec3 front = facing.Flat.Normalized;
            if (front.Length < 0.5f) { front = new Vec3(0f, 0f, 1f); }
            // Right is front turned a quarter about the vertical: a front of (0,0,1) gives
            // (1,0,0), so the last two spots lie 1.2 metres to either side.
            Vec3 right = new Vec3(front.Z, 0f, -front.X);
            return new List<Vec3>
            {
                point + front * GetUpFront,
                point - front * GetUpBehind,
                point + front * 1.6f,
                point - front * 1.4f,
                point + right * GetUpFront,
                point - right * GetUpFront
            };
        }
        // Where getting up puts them: where they sat when that was not on a seat
        // nor by a fire and is close enough, else the side spot when it will do,
        // else the seat's own spot.
        public static GetUpOnto ChooseGetUp(float fromSeat, float rise, bool fromOnASeat, bool hasSide, float sideFromSeat, float sideRise, bool sideOnASeat, bool fromNearFire = false)
        {
            // The old spot is only tested for reach and height here; one on another seat or by a
            // fire is refused before that, so getting up never puts them there.
            if (!fromOnASeat && !fromNearFire && GetUpWhereTheySat(true, fromSeat, rise)) { return GetUpOnto.WhereTheySat; }
            if (hasSide && !sideOnASeat && GetUpWhereTheySat(true, sideFromSeat, sideRise)) { return GetUpOnto.FloorSide; }
            return GetUpOnto.SeatsOwn;
        }
        // Where a saved one wakes when the world is loaded again: the saved spot
        // when it has plenty of room, else a spot by the seat with at least as
        // much room, else the saved spot when it has some room, else where they are.
        public static LoadGetUp ChooseLoadGetUp(bool savedBySeat, float savedRoom, bool hasSpotBySeat, float spotRoom)
        {
            if (savedBySeat && savedRoom >= 1.5f) { return LoadGetUp.Saved; }
            // With no saved spot any spot by the seat wins; with one, the seat spot needs at least
            // its room. Saved room 1.0 against seat room 1.2 gives BySeat; against 0.9 it falls to
            // the next line and gives Saved.
            if (hasSpotBySeat && (!savedBySeat || spotRoom >= savedRoom)) { return LoadGetUp.BySeat; }
            if (savedBySeat && savedRoom >= 0.8f) { return LoadGetUp.Saved; }
            return LoadGetUp.Stay;
        }
        public bool Holding { get; private set; }
        public void Start() { Holding = true; }
        public void Stop() { Holding = false; }
        // One check of the hold.
        public SeatStep Step(bool owner, bool seatThere, float distance)
        {
            if (!Holding) { return SeatStep.Nothing; }
            if (!owner) { return SeatStep.Release; }
            // Written as !(distance <= SlipDistance) so that a NaN distance also lets go.
            if (!seatThere || !(distance <= SlipDistance)) { return SeatStep.LetGo; }
            return SeatStep.Keep;
        }
    }
}
