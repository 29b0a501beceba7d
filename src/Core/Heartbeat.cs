/*
 * Lays out the heartbeat as key-value lines, each ending in a newline, from values the caller
 * reads from the game.
 */
namespace VikingColonies.Core
{
    using System;
    using System.Globalization;

    // The heartbeat file's text: the instant written, how many rendered frames the game has been
    // through, the world the game is in, the popup open at the time or none, and - once the
    // game's own day has been read - how many game-seconds the day has reached and the speed
    // time is passing at. The runner's renderer reads the file to tell a slow game from a
    // stopped one before it offers more work.
    //
    // Pure on purpose: the game's clock, its frame count and its world are read where the game
    // is, the layout here.
    //
    // World is empty when the game is at no world - at its main menu.
    public static class Heartbeat
    {
        public static string Text(DateTime now, int frames, string world, string popup,
            double gameSeconds, float speed)
        {
            // The invariant culture keeps a dot as the decimal point and plain digits whatever the
            // PC's settings, so the file always has one format.
            var c = CultureInfo.InvariantCulture;
            // The world is written as given, so an empty world leaves a bare "world " line. A null
            // or empty popup is written as none. Lines end with \n only.
            string t = "time " + now.ToString("yyyy-MM-ddTHH:mm:ss", c)
                + "\nframes " + frames.ToString(c)
                + "\nworld " + world
                + "\npopup " + (string.IsNullOrEmpty(popup) ? "none" : popup) + "\n";
            // A negative gameSeconds means the day hasn't been read yet, and it leaves out both
            // the gametime and speed lines; zero already writes them. 1234.56 and 1.5 give
            // "gametime 1234.6" and "speed 1.5", and a speed of 2 gives "2".
            if (gameSeconds >= 0)
            {
                t += "gametime " + gameSeconds.ToString("0.0", c)
                    + "\nspeed " + speed.ToString("0.##", c) + "\n";
            }

            return t;
        }
    }
}
