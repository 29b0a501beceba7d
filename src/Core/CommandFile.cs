/*
 * Turns the command file's text into command lines, decides whether a line's first word is an
 * allowed command, and decides from the current world whether the file runs at all. The three
 * checks share no state. The world rule is TestWorlds.IsTestWorld, the one TestJoin.MayStay also
 * keeps.
 */
namespace VikingColonies.Core
{
    using System;
    using System.Collections.Generic;

    // What the running game reads from the command file the renderer writes before telling the
    // game to reload: its commands, one line each. A blank line and a line starting with # are
    // left out, so a file can be annotated. The game refuses anything that is not a vc_ command
    // or one of a small set of the game's own, because a game that dispatched whatever a file
    // asked for could be pointed at commands that write files and read keys.
    public static class CommandFile
    {
        // The game's own in-game commands a renderer plan may use, beside the mod's vc_ ones:
        // moving the player and reading where they are, changing the time of day, spawning,
        // saving, and starting or stopping events and weather.
        private static readonly HashSet<string> s_devCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "goto", "pos", "god", "ghost", "tod", "skiptime", "spawn", "nocost", "removedrops",
            "save",
            "event", "randomevent", "stopevent", "env", "resetenv" };

        // The lines in the text worth something: trimmed of surrounding spaces (the runner
        // writes CRLF), blanks and comments left out.
        public static List<string> Parse(string text)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return lines;
            }

            // Splitting on \n alone leaves a \r at the end of each CRLF line, which Trim then
            // removes. An indented # line is still a comment, because the check comes after the
            // trim.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                lines.Add(line);
            }

            return lines;
        }

        // The commands a renderer plan may ask the game to carry out: this mod's (vc_) and
        // the allowed dev commands. Nothing else in the game is reached through the file.
        public static bool IsAllowed(string line)
        {
            // The first word ends at the first space only, so a tab-separated "goto\t1" stays one
            // word and is refused. A null or blank line gives "" and is refused.
            string first = (line ?? "").Trim().Split(' ')[0];
            // Any word starting with vc_ passes in any case. A dev command must equal a set entry,
            // though case is ignored.
            return first.StartsWith("vc_", StringComparison.OrdinalIgnoreCase)
                || s_devCommands.Contains(first);
        }

        // What the running game does with the command file: wait while it is at no world, and
        // carry the commands out only at a test world of this mod's own - anywhere else the game
        // refuses it outright, so the file can never steer a real player's game.
        public static CommandFileState In(string world)
        {
            // Null and empty both mean the main menu, so the file waits there instead of being
            // refused.
            if (string.IsNullOrEmpty(world))
            {
                return CommandFileState.Wait;
            }

            return TestWorlds.IsTestWorld(world) ? CommandFileState.Run : CommandFileState.Refuse;
        }
    }
}
