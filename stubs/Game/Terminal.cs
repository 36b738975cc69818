// Plain stand-in for the game's console (Terminal, Console), written from the plug-in's calls:
// `new Terminal.ConsoleCommand(...)` registers a command, a typed line runs it, and what it
// prints is written to the standard output. Cheat commands run once "devcommands" was typed.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands =
        new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public static bool m_cheat;

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public partial class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string[] Args { get; }
        public string FullLine { get; }
        public Terminal Context { get; }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public partial class ConsoleCommand
    {
        /// <summary>
        /// The isNetwork, isSecret, allowInDevBuild and optionsFetcher arguments are dropped here,
        /// where the game's command keeps them; the options fetcher is what supplies its tab
        /// completion.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command;
            Description = description;
            Action = action;
            IsCheat = isCheat;
            OnlyServer = onlyServer;
            commands[command] = this;
        }

        public string Command { get; }
        public string Description { get; }
        public ConsoleEvent Action { get; }
        public bool IsCheat { get; }
        public bool OnlyServer { get; }
    }

    public void AddString(string text) => System.Console.WriteLine(text);

    /// <summary>Runs a typed line as the game's console does.</summary>
    public void TryRunCommand(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return;
        var args = new ConsoleEventArgs(line, this);
        if (string.Equals(args[0], "devcommands", StringComparison.OrdinalIgnoreCase))
        {
            m_cheat = !m_cheat;
            AddString("Dev commands: " + m_cheat);
            return;
        }
        if (!commands.TryGetValue(args[0], out var command))
        {
            AddString("Unknown command: " + args[0]);
            return;
        }
        if (command.IsCheat && !m_cheat)
        {
            AddString("Command '" + args[0] + "' needs dev commands");
            return;
        }
        command.Action(args);
    }
}

public partial class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
