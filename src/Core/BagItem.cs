using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>A carried item and its stack size, as plain data so the rules can be tested without the game.</summary>
    public struct BagItem
    {
        /// <summary>
        /// Compared with StorageRules.Carried and used by AddChoices: only a MaxStack above 1 lets
        /// a carried item be offered as a keep row.
        /// </summary>
        public readonly string Name;
        public readonly int MaxStack;

        public BagItem(string name, int maxStack)
        {
            Name = name;
            MaxStack = maxStack;
        }
    }
}
