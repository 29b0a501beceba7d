using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>The kind of one courier errand.</summary>
    public enum CourierTaskKind
    {
        /// <summary>
        /// Values are stored as numbers in the wire form, so reordering these changes what saved
        /// tasks decode to.
        /// </summary>
        Deliver, UrgentPickup, DropOff,
        Pickup, Sort, Clear
    }

    /// <summary>
    /// A building the plan may take from or bring to — a value object the Unity screens populate.
    /// </summary>
    public sealed class CourierSite
    {
        /// <summary>The building's stable id.</summary>
        public string Id = "";
        public GroundPoint At;

        public bool IsStorehouse;

        /// <summary>Has no Take-rest switch (Town Hall, Builder's Hut).</summary>
        public bool IsTownHall;
        public bool IsBuilderHut;

        public bool IsProducer;

        /// <summary>
        /// A fraction from 0 to 1 of how full the building is.
        /// </summary>
        public float Fill;

        public Func<string, bool> CanTake;

        /// <summary>
        /// True by default, so a site not set otherwise counts as having the switch on.
        /// </summary>
        public bool TakeRest = true;

        /// <summary>What the building is short of.</summary>
        public List<KeepEntry> Short = new List<KeepEntry>();

        /// <summary>Item → count the building can spare.</summary>
        public Dictionary<string, int> Spare = new Dictionary<string, int>();
    }

    /// <summary>One chest of a Storehouse, as the plan sees it.</summary>
    public sealed class StoreChest
    {
        /// <summary>Item → count held.</summary>
        public Dictionary<string, int> Items = new Dictionary<string, int>();

        /// <summary>
        /// Null means no limit on room; see Room.
        /// </summary>
        public Func<string, int> RoomFor;

        /// <summary>Room for the item; unlimited when no room check is given.</summary>
        public int Room(string item) => RoomFor == null ? int.MaxValue : RoomFor(item);
    }

    /// <summary>A Storehouse as the plan sees it.</summary>
    public sealed class StoreFacts
    {
        public string Id = "";
        public int Level = 1;
        public bool Open = true;
        public bool InsideHasRoom;
        public bool Closing;
        public Dictionary<string, int> DropOff = new Dictionary<string, int>();
        public List<StoreChest> Chests = new List<StoreChest>();
        public Dictionary<string, int> Clearing = new Dictionary<string, int>();
    }
}
