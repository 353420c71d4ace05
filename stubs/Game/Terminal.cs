// Stand-in for the game's Terminal, Chat and Console: typed "/name args" lines run registered commands (the game is not available here).
using System;
using System.Collections.Generic;
using UnityEngine;

// Keeps the registered commands and the lines shown; runs a typed command line.
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    // Registering is done by making one: new Terminal.ConsoleCommand("name", "help", handler).
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            commands[Command] = this;
        }
    }

    public class ConsoleEventArgs
    {
        public string FullLine;
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        // Everything after the command name, or null when there is nothing.
        public string ArgsAll
        {
            get
            {
                int sp = FullLine.IndexOf(' ');
                return sp < 0 ? null : FullLine.Substring(sp + 1);
            }
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_chatBuffer = new List<string>();

    // Label of the printed lines, e.g. "[chat] text".
    protected virtual string Label => "console";

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine("[" + Label + "] " + text);
    }

    // "name args" without the slash; false when no such command is registered.
    public bool TryRunCommand(string line)
    {
        line = (line ?? "").Trim();
        string name = line.Split(' ')[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out ConsoleCommand cmd)) return false;
        cmd.action?.Invoke(new ConsoleEventArgs(line, this));
        return true;
    }
}

// The game's chat: "/name args" runs a command, other text goes to everybody as "Name: text".
public class Chat : Terminal
{
    public static Chat instance;
    private const string MessageRpc = "ChatMessage";
    // True while the chat input field has the keyboard.
    public bool m_focused;
    private ZRoutedRpc registeredOn;

    protected override string Label => "chat";

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    // Each new session gets the message handler again.
    private void Update()
    {
        if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == registeredOn) return;
        registeredOn = ZRoutedRpc.instance;
        registeredOn.Register<string>(MessageRpc, OnMessage);
    }

    public bool HasFocus() { return m_focused; }

    // A line typed into the chat input and sent with Enter.
    public void SendInput(string text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return;
        if (text.StartsWith("/"))
        {
            if (!TryRunCommand(text.Substring(1))) AddString("Unknown command: " + text);
            return;
        }
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "?";
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, MessageRpc, name + "\n" + text);
        else AddString(name + ": " + text);
    }

    private void OnMessage(long sender, string msg)
    {
        int nl = msg.IndexOf('\n');
        AddString(nl < 0 ? msg : msg.Substring(0, nl) + ": " + msg.Substring(nl + 1));
    }
}

// The game's F5 console.
public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    private void Awake() { instance = this; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }
}
