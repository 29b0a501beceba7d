/*
 * Turns the facts gathered about a room into red reasons. Judge adds every reason it finds to
 * findings, while RescanRed returns only the first reason from a shorter list for rechecks.
 */
#nullable enable
namespace VikingColonies.Core
{
    public static class HouseCheck
    {
        /// <summary>
        /// A wall-facing chest or a room that was not found adds a single reason and stops.
        /// Otherwise every failed check adds its own reason, so several can build up. A blocked
        /// stand reuses ChestFacesWall, and a type id with no case adds no extra rule.
        /// </summary>
        public static void Judge(HouseFacts facts, SiteFindings findings)
        {
            if (findings == null) return;
            if (facts.FacesWall) { findings.AddRed(RedReason.ChestFacesWall); return; }
            if (facts.Status != RoomStatus.Found) { findings.AddRed(RoomReason(facts)); return; }

            if (!facts.StandFree) findings.AddRed(RedReason.ChestFacesWall);
            if (facts.WaysIn <= 0) findings.AddRed(RedReason.NoWayIn);
            if (facts.RoomTaken) findings.AddRed(RedReason.RoomTaken);
            if (facts.RoomStacked) findings.AddRed(RedReason.RoomStacked);
            // Up to three doors passed is allowed; four or more is red.
            if (facts.DoorsPast > 3) findings.AddRed(RedReason.TooManyDoors);
            if (facts.OverSite) findings.AddRed(RedReason.OtherSite);
            if (facts.PartOfHut) findings.AddRed(RedReason.PartOfHut);
            if (!facts.BuiltMostOrOwns) findings.AddRed(RedReason.NotYourHouse);

            switch (facts.TypeId)
            {
                case "longhouse":
                    if (facts.Beds < 1) findings.AddRed(RedReason.NoBed);
                    break;
                case "meadhall":
                    if (!facts.Cauldron || !facts.Table) findings.AddRed(RedReason.NoCauldronOrTable);
                    break;
                case "storehouse":
                    if (facts.Chests < 1) findings.AddRed(RedReason.NoOtherChest);
                    break;
            }
        }

        /// <summary>
        /// The order of the checks sets the priority, and RedReason.None means the room passed. An
        /// Unknown status maps straight to NoRoomHere, and a room of fewer than two cells counts as
        /// no room. Doors, stacking and furnishings are not rechecked here.
        /// </summary>
        public static RedReason RescanRed(HouseFacts facts)
        {
            if (facts.Status == RoomStatus.Unknown) return RedReason.NoRoomHere;
            if (facts.Status != RoomStatus.Found) return RoomReason(facts);
            if (facts.Cells < 2) return RedReason.NoRoomHere;
            if (facts.WaysIn <= 0) return RedReason.NoWayIn;
            if (facts.RoomTaken) return RedReason.RoomTaken;
            if (facts.OverSite) return RedReason.OtherSite;
            return RedReason.None;
        }

        /// <summary>
        /// Maps a status that is not Found to its reason; an unsheltered room is reported as a
        /// floor tile roof only when Why is "floor-tiles".
        /// </summary>
        private static RedReason RoomReason(HouseFacts facts)
        {
            switch (facts.Status)
            {
                case RoomStatus.Filling: return RedReason.Scanning;
                case RoomStatus.TooBig: return RedReason.RoomTooBig;
                case RoomStatus.Unsheltered:
                    return facts.Why == "floor-tiles" ? RedReason.FloorTileRoof : RedReason.Unsheltered;
                default: return RedReason.NoRoomHere;
            }
        }
    }
}
