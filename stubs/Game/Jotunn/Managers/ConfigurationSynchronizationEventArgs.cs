// Stand-in for Jotunn.Managers.ConfigurationSynchronizationEventArgs: which plug-ins' settings came in from the server.
using System;
using System.Collections.Generic;

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new HashSet<string>();
    }
}
