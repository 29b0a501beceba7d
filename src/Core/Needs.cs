/*
 * Describes the colony's supply shortfalls: each NeedLine pairs a site and an item with counts,
 * and its Missing property works out how much is still short. NeedsReport gathers those lines with
 * a separate list of what is to be brought.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>One line of what the colony wants — an item at a site, with its
    /// need, what is already coming, what is waiting, and what stands in another
    /// chest. Missing works out the rest; NoRoom marks a site that names no room,
    /// whose need is therefore not a shortfall.</summary>
    public sealed class NeedLine
    {
        public int Amount;
        public int Coming;
        public int Waiting;
        public int Elsewhere;
        public bool NoRoom;
        /// <summary>
        /// Example: a need of 10 with 3 coming, 2 waiting and 4 elsewhere leaves 1 missing. The
        /// result never drops below 0, and a NoRoom line always reports 0.
        /// </summary>
        public int Missing => NoRoom ? 0 : Math.Max(0, Amount - Coming - Waiting - Elsewhere);
        public string Site = "";
        public string Item = "";
        public string Courier = "";
        public string ElsewhereAt = "";
    }

    /// <summary>The colony's needs: its lines, and what is to be brought.</summary>
    public sealed class NeedsReport
    {
        public List<NeedLine> Lines = new List<NeedLine>();
        public List<KeepEntry> Bring = new List<KeepEntry>();
    }
}
