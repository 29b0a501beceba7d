/*
 * Checks what the test runner's auto-join may do, without touching the game. TryParse accepts only
 * a loopback address with a port in the runner's range, and always hands back 127.0.0.1. ValidName
 * screens a character name before the game sees it, MayStay leaves the world rule to TestWorlds,
 * and Failed turns a connection status name into a reason for the log. The runner sets the
 * variables and searches the log for FailedLine, so renaming any of these constants breaks that
 * link. Nothing here holds state, so the methods may be called in any order.
 */
namespace VikingColonies.Core
{
    using System;
    using System.Globalization;

    // Joining a dedicated server with this PC's own game, for the test runner (and only that).
    // The runner (tools/run-game-tests.ps1) starts "<game> -batchmode -server" on the loopback
    // address, climbs the port up from 2500 until one is free, then starts this game with two
    // variables in its environment: the address of that server, and the name of the world the
    // runner keeps on it. At the main menu this game connects, skips the character creation
    // screen, answers the prompt to create the world, and loads it - from which the runner's
    // command file (vc_watch, vc_goto, ...) works exactly as it does on the batch server.
    //
    // Two rules, because the game has one player on one world and must keep having it:
    //   - only ever the game's own server on this PC, on a port the runner gives its servers;
    //   - only ever a world this mod's runner made itself (TestWorlds).
    //
    // Pure on purpose: nothing here reads the environment or the game's lists.
    public static class TestJoin
    {
        // The environment variables the runner sets on the game it launches. Their absence is
        // how a normal game - a real player's - tells itself apart: it joins nothing.
        public const string TargetVariable = "VC_JOIN";
        public const string PasswordVariable = "VC_JOIN_PASSWORD";
        public const string AsVariable = "VC_JOIN_AS";

        // Loopback and the ports the runner gives its servers (first free, never two on one).
        public const string Loopback = "127.0.0.1";
        /// <summary>
        /// Inclusive bounds that TryParse checks; 2500..2599 both fit a ushort, so the cast there
        /// never truncates.
        /// </summary>
        public const int FirstPort = 2500;
        public const int LastPort = 2599;

        // A phrase the runner watches the joining game's own log for, so an attempt that failed
        // is reported as what it is rather than as a command that "didn't happen".
        public const string FailedLine = "Auto-join: not joined: ";

        // A character name the game will keep: between 3 and 15 letters and nothing else.
        // Checked here so a name that the game would reject is refused before the game is asked.
        public static bool ValidName(string name)
        {
            // A null name, or one shorter than 3 or longer than 15, fails before any letter is
            // looked at: "Ab" and a 16-letter name are both refused.
            if (name == null || name.Length < 3 || name.Length > 15)
            {
                return false;
            }

            foreach (char c in name)
            {
                // Only ASCII letters pass. A digit, a space, a hyphen or an accented letter
                // refuses the whole name, so "Bo1d" is false.
                bool letter = c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z';
                if (!letter)
                {
                    return false;
                }
            }

            return true;
        }

        // "127.0.0.1:2500" -> the address and the port, on this PC's own game's server and no
        // other. Refusal says why, for the log.
        public static bool TryParse(string text, out string host, out ushort port, out string why)
        {
            host = null;
            port = 0;
            string t = (text ?? "").Trim();
            if (t.Length == 0)
            {
                why = "no server named";
                return false;
            }

            // Exactly one colon is required. A bare host, "host:port:extra" and any form with
            // several colons all fail here.
            string[] parts = t.Split(':');
            if (parts.Length != 2)
            {
                why = "not a server address and port";
                return false;
            }

            string h = parts[0].Trim();
            if (h != Loopback && !string.Equals(h, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                why = "not this PC's own server (only 127.0.0.1 or localhost)";
                return false;
            }

            int p;
            // NumberStyles.None takes plain digits only, so a sign or a separator fails. "2600"
            // parses but is outside the range, and it is refused with the same reason.
            if (!int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out p)
                || p < FirstPort || p > LastPort)
            {
                why = $"no port between {FirstPort} and {LastPort} (the test runner's servers')";
                return false;
            }

            host = Loopback;
            port = (ushort)p;
            why = "";
            return true;
        }

        // Whether the game may be at this world at all - the rule the joiner and the command file
        // both keep. A world that is not the runner's own is declined outright.
        public static bool MayStay(string world)
        {
            // This is the same TestWorlds.IsTestWorld rule that CommandFile.In and
            // WorldCopy.CopyFor apply.
            return TestWorlds.IsTestWorld(world);
        }

        // Why an attempt to join has failed, from the game's connection status - or null while
        // it is still under way or has succeeded.
        public static string Failed(string status)
        {
            // null, empty, None, Connecting and Connected all mean no failure so far. Each known
            // error name maps to a fixed sentence.
            switch (status)
            {
                case null:
                case "None":
                case "Connecting":
                case "Connected":
                case "":
                    return null;
                case "ErrorPassword":
                    return "the server refused the password";
                case "ErrorConnectFailed":
                    return "couldn't reach or get into the server";
                case "ErrorVersion":
                    return "the server runs another version of the game";
                case "ErrorDisconnected":
                    return "the server closed the connection";
                case "ErrorFull":
                    return "the server is full";
                case "ErrorAlreadyConnected":
                    return "this game is on the server already";
                case "ErrorBanned":
                    return "the server refused this account (banned, not allowed, or its Steam ticket)";
                case "ErrorKicked":
                    return "the server kicked this game";
                default:
                    // Any other status is reported by its own name, so an unlisted status still
                    // gives a non-null reason and is never taken for success.
                    return "the game says " + status;
            }
        }
    }
}
