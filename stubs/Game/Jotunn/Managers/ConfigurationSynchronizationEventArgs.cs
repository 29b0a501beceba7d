// Stand-in for Jotunn.Managers.ConfigurationSynchronizationEventArgs: which plug-ins' settings came in from the server.
using System;

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }
}
