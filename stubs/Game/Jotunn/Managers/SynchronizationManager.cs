// Stand-in for Jotunn.Managers.SynchronizationManager: tells the mods when the server's settings have come in.
using System;

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        /// <summary>Raised when synced settings arrive from the server; on the one machine the host runs, the server, they never do.</summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
    }
}
