// Stand-in for Jotunn.Entities.ConsoleCommand: a command typed into the game console, run with the words after its name.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        /// <summary>Whether the command is only allowed with cheats (devcommands) on.</summary>
        public virtual bool IsCheat => false;

        public abstract void Run(string[] args);

        /// <summary>The words the console offers after the command's name; null offers none.</summary>
        public virtual List<string> CommandOptionList() => null;
    }
}
