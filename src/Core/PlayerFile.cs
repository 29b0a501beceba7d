using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>What a player's own translation file gave: the texts taken from it, the reasons
    /// lines were skipped, or the error that kept the whole file out.</summary>
    public sealed class PlayerFile
    {
        public Dictionary<string, string> Accepted = new Dictionary<string, string>();
        public List<string> Skipped = new List<string>();
        public string Error;
    }
}
