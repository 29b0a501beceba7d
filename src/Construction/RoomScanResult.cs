/*
 * Holds what one run of RoomScan.Run reports: the verdict and its reason, the counts behind the
 * shelter test, the walk out, and the network ids of the room's pieces.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    // What reading a room found: the verdict, the grid the flood filled, and — once it has
    // been walked out — how the room's doors and openings lead out.
    internal sealed class RoomScanResult
    {
        /// <summary>
        /// Status and Why come from the fill, but the shelter test can overwrite them with
        /// Unsheltered and its own reason.
        /// </summary>
        public RoomStatus Status;
        public string Why;
        public RoomShape Shape;
        public RoomProbe Probe;
        public int Doors;                      // doorways found
        public int OpeningGaps;                // openings found
        public int Sheltered;
        public int Sampled;
        public int WaysIn;
        public bool WayGaveUp;
        public RoomWayOut Way;                 // the walk's own result, for the diagnosis
        public List<RoomEdge> DoorEdges = new List<RoomEdge>();
        public List<RoomEdge> Openings = new List<RoomEdge>();
        /// <summary>
        /// SampleCover and SampleRoof are parallel, so index i in each describes the same sample.
        /// </summary>
        public List<float> SampleCover = new List<float>();
        public List<bool> SampleRoof = new List<bool>();
        public List<ZDOID> Pieces = new List<ZDOID>();
        public int DoorsPast = -1;             // -1 until the way out has been walked
    }
}
