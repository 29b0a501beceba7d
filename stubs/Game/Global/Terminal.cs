// Stand-in for the game's Terminal: the console's lines (printed to standard output) and its commands.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    /// <summary>Every console command, by its lower-case name.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    protected readonly List<string> m_chatBuffer = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }

    /// <summary>Runs the line's command (the game's, else one added through Jotunn); an unknown one is reported.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            // Runs without any cheat or allowed check, ignoring IsCheat and skipAllowedCheck; the
            // game's Terminal refuses cheat commands unless dev commands are on.
            command.RunAction(args);
            return;
        }
        if (Jotunn.Managers.CommandManager.Instance.TryRun(text.Trim())) return;
        if (!silentFail) AddString("Unknown command " + args[0]);
    }
}
