using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // A file of commands handed to the game, one per line.
    public static class CommandFile
    {
        // The game's own commands a command file may run besides the vc_* ones.
        private static readonly HashSet<string> s_devCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "goto", "pos", "god", "ghost", "tod", "skiptime", "spawn",
            "nocost", "removedrops", "save",
            "event", "randomevent", "stopevent",
            "env", "resetenv",
        };

        // Every non-empty line that is not a # comment, trimmed.
        public static List<string> Parse(string text)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(text))
                return lines;

            // Only '\n' is split on; the Trim below removes a trailing '\r' from Windows line
            // endings.
            foreach (var raw in text.Split(new[] { '\n' }))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                lines.Add(line);
            }
            return lines;
        }

        // A vc_* command always, and anything else only if it is in the list above.
        public static bool IsAllowed(string line)
        {
            // Only the first space-separated word is checked, so arguments never affect the
            // decision, and null or blank input gives an empty command that is refused.
            var command = (line ?? "").Trim().Split(new[] { ' ' })[0];
            // The vc_ prefix ignores case, like the list above.
            return command.StartsWith("vc_", StringComparison.OrdinalIgnoreCase) || s_devCommands.Contains(command);
        }

        // Outside a world the file waits. In a test world it runs; in any other
        // world it is refused, so a stale file cannot put cheats or events onto it.
        public static CommandFileState In(string world)
        {
            // A null or empty world name means no world is loaded yet.
            if (string.IsNullOrEmpty(world))
                return CommandFileState.Wait;

            return TestWorlds.IsTestWorld(world) ? CommandFileState.Run : CommandFileState.Refuse;
        }
    }
}
