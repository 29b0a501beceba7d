using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>A remote call as data: the component and method, its arguments, the answer and refusal, and the keys that go with it.</summary>
    public sealed class StrangerRpc
    {
        /// <summary>
        /// Holds strings and one flag only, with no behaviour of its own in this file.
        /// </summary>
        public string Component;
        public string Name;
        public string Args;
        public string Answer;
        public string Refusal;
        public string Keys;
        public bool Pre;
    }
}
