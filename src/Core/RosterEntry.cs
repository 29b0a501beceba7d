namespace VikingColonies.Core
{
    /// <summary>One remembered settler: somebody we should know we have lost, with or without a home to point at.</summary>
    public sealed class RosterEntry
    {
        public string CitizenId = "";
        public string Name = "";
        public string Job = "";
        public string Workplace = "";
        /// <summary>Severed, resting, eating, joining in, waiting for the colony to warm up. Empty when not met.</summary>
        public string Status = "";
        /// <summary>World day the settler was gone, or -1 while they are present.</summary>
        public int MissingSinceDay = -1;
        /// <summary>World day anyone last saw them.</summary>
        public int LastSeenDay;
        /// <summary>True while the settler is gone.</summary>
        public bool IsMissing => MissingSinceDay >= 0;
        /// <summary>
        /// Null when no position has been recorded.
        /// </summary>
        public float[] LastPos;
        /// <summary>Home, persisted from the record so the place survives a restart. "" when unknown.</summary>
        public string Home = "";
        /// <summary>
        /// -1 means no mood known, the same marker CitizenRecord uses.
        /// </summary>
        public int Mood = -1;
    }
}
