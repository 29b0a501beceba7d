/*
 * Holds one doorway of a hut: its centre on the ground, its outward direction, the door standing
 * in it if any, and flags for that door. Refuges uses only At and Forward.
 */
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Construction
{
    /// <summary>
    /// A hut's doorway.
    /// </summary>
    internal struct HutDoor
    {
        public Vector3 At;       // the opening's centre, on the ground
        public Vector3 Forward;  // the direction walking through it leads - the outward side
        public Door Leaf;        // the door standing in it, if any
        public bool IsDoor;      // has a door standing in it now
        public bool LeadsOut;    // that door's wings, open, would lead past this hut's front
    }
}
