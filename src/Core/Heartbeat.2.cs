using System;
using System.Globalization;

namespace VikingColonies.Core
{
    // The status text a running session writes as it goes.
    public static class Heartbeat
    {
        public static string Text(DateTime now, int frames, string world, string popup, double gameSeconds,
            float speed)
        {
            // Fixed invariant formats keep each line the same shape on any locale.
            var text = "time " + now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "\n"
                + "frames " + frames.ToString(CultureInfo.InvariantCulture) + "\n"
                + "world " + world + "\n"
                + "popup " + (string.IsNullOrEmpty(popup) ? "none" : popup) + "\n";
            // A negative game time means it is not known yet.
            if (gameSeconds >= 0)
                text += "gametime " + gameSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "\n"
                     + "speed " + speed.ToString("0.##", CultureInfo.InvariantCulture) + "\n";
            return text;
        }
    }
}
