// Stand-in for Jotunn.Managers.CommandManager: the registered console commands, and running a typed line through them.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager s_instance;

        public static CommandManager Instance => s_instance ??= new CommandManager();

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null) throw new ArgumentNullException(nameof(cmd));
            if (string.IsNullOrWhiteSpace(cmd.Name) || cmd.Name.Contains(" "))
            {
                Logger.LogError("Cannot add a console command without a name or with a space in its name: '" + cmd.Name + "'");
                return;
            }
            if (_commands.Any(c => string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase)))
            {
                Logger.LogWarning("Console command " + cmd.Name + " is already added");
                return;
            }
            _commands.Add(cmd);
        }

        // ---- The host's part, and the game console's (Terminal.TryRunCommand): a typed line is handed over. ----

        /// <summary>
        /// Runs a typed console line as the game console would: the first word names the command, the
        /// rest are its arguments. "help" lists the commands. False when no command has that name.
        /// </summary>
        public bool TryRun(string line)
        {
            var words = (line ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return false;
            if (words[0] == "help")
            {
                foreach (var cmd in _commands.OrderBy(c => c.Name, StringComparer.Ordinal))
                    System.Console.WriteLine(cmd.Name + " - " + cmd.Help);
                return true;
            }
            var command = _commands.FirstOrDefault(c => string.Equals(c.Name, words[0], StringComparison.OrdinalIgnoreCase));
            if (command == null) return false;
            command.Run(words.Skip(1).ToArray());
            return true;
        }
    }
}
