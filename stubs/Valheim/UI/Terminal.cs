// Stand-in for the game itself: Terminal (the text console and chat base), its static command table, and Console.
// Commands are registered in Terminal.commands by constructing a Terminal.ConsoleCommand; TryRunCommand runs a line;
// what the console prints goes to standard output.
using System;
using System.Collections.Generic;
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
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    /// <summary>Every console command, by lower-case name. Filled by the game and the mods; never cleared.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    private static bool s_terminalInitialized;

    public RectTransform m_chatWindow;

    protected virtual void Awake()
    {
        InitTerminal();
        m_chatWindow = new GameObject(GetType().Name + "Window", typeof(RectTransform)).GetComponent<RectTransform>();
        m_chatWindow.SetParent(transform, false);
    }

    /// <summary>Adds the game's own commands, once.</summary>
    public static void InitTerminal()
    {
        if (s_terminalInitialized) return;
        s_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values)
                if (!command.IsSecret)
                    args.Context.AddString(command.Command + " - " + command.Description);
        });
    }

    /// <summary>Runs a console line: its first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            try
            {
                command.RunAction(args);
            }
            catch (Exception e) // the game's input loop logs it and goes on
            {
                ZLog.LogError(e);
            }
        }
        else if (!silentFail)
            AddString("Unknown command: " + args[0]);
    }

    public virtual void AddString(string text)
    {
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance { get; private set; }

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public static bool IsVisible() => false;

    public void Print(string text) => AddString(text);
}

public class Chat : Terminal
{
    public static Chat instance { get; private set; }

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public bool HasFocus() => false;

    /// <summary>A line said by a non-player character above its head: printed as "[name] text".</summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        System.Console.WriteLine("[" + Localization.instance.Localize(topic) + "] " + Localization.instance.Localize(text));
    }

    public override void AddString(string text)
    {
        System.Console.WriteLine("[Chat] " + text);
    }
}
