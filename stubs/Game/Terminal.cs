// Stand-in for the game's console (Terminal, Console): named commands, and the game's own `spawn` and `use`.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate bool ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent m_action;
        private readonly ConsoleEventFailable m_actionFailable;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command; Description = description; m_action = action; IsCheat = isCheat;
            // Of the arguments, only the name, description, action and cheat flag are kept; the
            // game's command also stores the network, server, secret, admin and tab-completion
            // settings.
            commands[command] = this;
        }
        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command; Description = description; m_actionFailable = action; IsCheat = isCheat;
            commands[command] = this;
        }
        public bool RunAction(ConsoleEventArgs args)
        {
            if (m_action != null) { m_action(args); return true; }
            return m_actionFailable(args);
        }
    }

    private static bool m_terminalInitialized;

    /// <summary>Registers the game's own commands once, when the first console or chat wakes.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("spawn", "spawn <prefab> [count] - place a prefab a few metres ahead", global::Console.Spawn);
        new ConsoleCommand("use", "use <prefab> - interact with the nearest instance, as the Use key does", global::Console.Use);
    }

    /// <summary>Every line the console, and the chat that shares its output, has printed.</summary>
    public static event Action<string> Printed;

    public virtual void AddString(string text)
    {
        Printed?.Invoke(text);
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0], out var cmd))
        {
            // Runs the match with no cheat or permission check, so skipAllowedCheck changes
            // nothing here, while the game refuses a cheat command when cheats are off.
            try { cmd.RunAction(args); }
            catch (Exception e) { Debug.LogException(e); }
        }
        else if (!silentFail) AddString("Unknown command: " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    protected virtual void Awake()
    {
        instance = this;
        InitTerminal();
    }
    public static bool IsVisible() => instance && instance.m_visible;
    public void Print(string text) => AddString(text);

    internal static void Spawn(ConsoleEventArgs args)
    {
        var player = Player.m_localPlayer;
        GameObject prefab = args.Length > 1 && ZNetScene.instance ? ZNetScene.instance.GetPrefab(args[1]) : null;
        if (!player || !prefab) { args.Context.AddString("Missing object " + (args.Length > 1 ? args[1] : "")); return; }
        int count = args.Length > 2 && int.TryParse(args[2], out int n) ? Mathf.Max(1, n) : 1;
        for (int i = 0; i < count; i++)
        {
            Vector3 at = player.transform.position + player.transform.forward * 2f + Vector3.up + new Vector3(i * 0.5f, 0f, 0f);
            Instantiate(prefab, at, Quaternion.identity);
        }
        args.Context.AddString("Spawning object " + args[1]);
    }

    internal static void Use(ConsoleEventArgs args)
    {
        var player = Player.m_localPlayer;
        if (!player || args.Length < 2) { args.Context.AddString("usage: use <prefab>"); return; }
        Interactable best = null;
        float bestDist = float.MaxValue;
        foreach (var go in FindObjectsOfType<Transform>())
        {
            if (go.parent != null || Utils.GetPrefabName(go.gameObject) != args[1]) continue;
            var target = go.GetComponentInChildren<Interactable>();
            float d = Vector3.Distance(go.position, player.transform.position);
            if (target != null && d < bestDist) { best = target; bestDist = d; }
        }
        if (best == null) { args.Context.AddString("Nothing to use: " + args[1]); return; }
        if (player.TakeInput()) best.Interact(player, false, false);
    }
}
