// The start: does BepInEx's and the game's part (world, plug-in, frames) and reads commands from stdin.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using BepInEx;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Each simulated frame advances the game by 1/30 s, so a one-second wait runs 30 frames and
    /// idle frames run about 30 times a second.
    /// </summary>
    const float Dt = 1f / 30f;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static Player me;
    /// <summary>
    /// True when this process serves or joins a game; Frames then paces its frames in real time
    /// instead of running them back to back.
    /// </summary>
    static bool networked;

    public static int Main(string[] args)
    {
        string name = "Player", config = "./run", server = null, connect = null;
        // Arguments are read in pairs, so an unknown flag is skipped together with its value, and
        // a last flag with no value after it is ignored.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--name") name = args[i + 1];
            else if (args[i] == "--config") config = args[i + 1];
            else if (args[i] == "--server") server = args[i + 1];
            else if (args[i] == "--connect") connect = args[i + 1];
        }
        // The config folder is set and created before the plug-in component exists, so the folder
        // is already there when the plug-in is created.
        Paths.ConfigPath = System.IO.Path.GetFullPath(config);
        System.IO.Directory.CreateDirectory(Paths.ConfigPath);
        // The player this process controls; the damage, heal, eat, effect, move and hit commands
        // act on it.
        me = StandInGame.Start(name);
        // The game server (and a player), or a player who joins one.
        if (server != null) StandInNetwork.Serve(server);
        else if (connect != null) StandInNetwork.Connect(connect);
        networked = server != null || connect != null;
        GameObject manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<GroupHUD.GroupHUDPlugin>();
        // One frame runs before any command is read, so the plug-in's component is updated once
        // before the first command.
        PlayerLoop.RunFrame(Dt);

        var lines = new BlockingCollection<string>();
        // Standard input is read on a background thread, so the main loop keeps running frames
        // while no command has come; the end of input completes the collection, which ends the
        // loop.
        new Thread(() => { string l; while ((l = System.Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        Stopwatch clock = Stopwatch.StartNew();
        long frames = 1;
        // While idle, a frame runs whenever the clock reaches frames × Dt: frames 1, 2 and 3 run
        // at 1/30, 2/30 and 3/30 s, so three frames have run by 0.1 s.
        while (!lines.IsCompleted)
        {
            // The wait for a command is at most 1 ms, so the clock is checked often between
            // commands.
            if (lines.TryTake(out string line, 1))
            {
                // "quit" leaves the loop before the end of input; the manager object is still
                // destroyed afterwards.
                if (line.Trim() == "quit") break;
                // A failing command, such as an unknown key name or an unparsable number, only
                // prints a message, and the loop goes on.
                try { Run(line.Trim()); }
                catch (Exception e) { System.Console.WriteLine("error in '" + line.Trim() + "': " + e.Message); }
                // Pacing restarts after each command, so idle frames are not run in a burst to
                // make up for the time the command took.
                clock.Restart(); frames = 1;
            }
            else if (clock.Elapsed.TotalSeconds >= frames * Dt) { PlayerLoop.RunFrame(Dt); frames++; }
        }
        UnityEngine.Object.Destroy(manager);
        return 0;
    }

    static void Frames(float seconds)
    {
        // With other hosts, waiting takes real time, so that their messages arrive meanwhile.
        Stopwatch clock = Stopwatch.StartNew();
        // The frame count is seconds / Dt, rounded and at least 1: "wait 0.5" runs 15 frames, and
        // "wait 0" still runs one.
        for (int n = Math.Max(1, (int)Math.Round(seconds / Dt)), i = 1; i <= n; i++)
        {
            PlayerLoop.RunFrame(Dt);
            // Each sleep lasts until i frames' worth of real time has passed since the start; if
            // the frames are already behind, the sleep is 0.
            if (networked) Thread.Sleep(Math.Max(0, (int)(i * Dt * 1000 - clock.ElapsedMilliseconds)));
        }
    }

    /// <summary>
    /// Invariant culture, so "0.5" parses the same under every system locale.
    /// </summary>
    static float F(string s) { return float.Parse(s, Inv); }
    /// <summary>
    /// Case-insensitive, so "escape" and "Escape" both give KeyCode.Escape.
    /// </summary>
    static KeyCode Key(string s) { return Enum.Parse<KeyCode>(s, true); }
    /// <summary>
    /// Reads the three words after the command, as in "moveto 10 0 -5".
    /// </summary>
    static Vector3 V(string[] a) { return new Vector3(F(a[1]), F(a[2]), F(a[3])); }

    // Screen pixels from the top-left; Input counts from the bottom-left.
    static void Mouse(float x, float y, EventType type, int button, Vector2 delta = default)
    {
        // Only Input's y is flipped: with Screen.height 1080, a y of 100 becomes 980, while the
        // GUI event keeps 100.
        Input.SetMousePosition(new Vector2(x, Screen.height - y));
        GUIStandIn.Queue(new UnityEngine.Event { type = type, mousePosition = new Vector2(x, y), button = button, delta = delta });
        // Every mouse event gets its own frame, so the GUI sees each one separately.
        PlayerLoop.RunFrame(Dt);
    }

    static void Run(string line)
    {
        if (line.Length == 0) return;
        // A line starting with "/" goes to chat whole, spaces included, and is not split into
        // words.
        if (line.StartsWith("/")) { Chat.instance.SendInput(line); return; }
        // Repeated spaces give no empty words.
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (a[0].ToLowerInvariant())
        {
            case "key":
                // "key LeftControl+A" and "key LeftControl A" both give the chord LeftControl, A:
                // every key but the last is held, the last is pressed for one frame, and then the
                // held keys are released.
                KeyCode[] chord = a.Skip(1).SelectMany(k => k.Split('+', StringSplitOptions.RemoveEmptyEntries)).Select(Key).ToArray();
                foreach (KeyCode k in chord.SkipLast(1)) Input.HoldKey(k);
                Input.PressKey(chord[^1]);
                PlayerLoop.RunFrame(Dt);
                foreach (KeyCode k in chord.SkipLast(1)) Input.ReleaseKey(k);
                break;
            // A held key or button stays down across later commands until the matching release
            // command.
            case "hold": Input.HoldKey(Key(a[1])); break;
            case "release": Input.ReleaseKey(Key(a[1])); break;
            case "pad": ZInput.PressButton(a[1]); PlayerLoop.RunFrame(Dt); break;
            case "padhold": ZInput.HoldButton(a[1]); break;
            case "padrelease": ZInput.ReleaseButton(a[1]); break;
            // The first word selects the left stick only when it is "l" or "L".
            case "stick": ZInput.SetStick(a[1].ToUpperInvariant() == "L", F(a[2]), F(a[3])); break;
            // This only moves the pointer: no GUI event is queued and no frame runs.
            case "mouse": Input.SetMousePosition(new Vector2(F(a[1]), Screen.height - F(a[2]))); break;
            case "click":
            {
                // The fourth word "right" selects button 1, so KeyCode.Mouse0 + 1 is Mouse1. The
                // key is held through the MouseDown frame and released before the MouseUp frame,
                // so Input and the GUI agree in each frame.
                int b = a.Length > 3 && a[3] == "right" ? 1 : 0;
                Input.HoldKey(KeyCode.Mouse0 + b);
                Mouse(F(a[1]), F(a[2]), EventType.MouseDown, b);
                Input.ReleaseKey(KeyCode.Mouse0 + b);
                Mouse(F(a[1]), F(a[2]), EventType.MouseUp, b);
                break;
            }
            case "drag":
            {
                Vector2 from = new Vector2(F(a[1]), F(a[2])), to = new Vector2(F(a[3]), F(a[4]));
                Input.HoldKey(KeyCode.Mouse0);
                Mouse(from.x, from.y, EventType.MouseDown, 0);
                // A drag from (0,0) to (100,50) passes (20,10), (40,20) … (100,50), each step with
                // a delta of (20,10); with the down and up events it takes seven frames.
                const int steps = 5;
                for (int i = 1; i <= steps; i++)
                {
                    Vector2 p = from + (to - from) * (i / (float)steps);
                    Mouse(p.x, p.y, EventType.MouseDrag, 0, (to - from) / steps);
                }
                Input.ReleaseKey(KeyCode.Mouse0);
                Mouse(to.x, to.y, EventType.MouseUp, 0);
                break;
            }
            case "inventory":
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide(); else InventoryGui.instance.Show(null);
                break;
            // Each "chest" command creates a new Container object and opens it with the inventory.
            case "chest": InventoryGui.instance.Show(new GameObject("chest").AddComponent<Container>()); break;
            case "map":
                Minimap.instance.SetMapMode(Minimap.IsOpen() ? Minimap.MapMode.Small : Minimap.MapMode.Large);
                break;
            case "damage": me.Damage(new HitData(F(a[1]))); break;
            case "heal":
                // A dead player is respawned; a living one is healed by the full maximum, which
                // Heal caps at the maximum.
                if (me.IsDead()) me.Respawn(); else me.Heal(me.GetMaxHealth());
                break;
            // Damage one point above the current health always brings health to 0, which runs the
            // death handling.
            case "die": me.Damage(new HitData(me.GetHealth() + 1f)); break;
            case "eat":
                GameObject food = ObjectDB.instance.GetItemPrefab(a[1]);
                if (food == null) throw new ArgumentException("no item " + a[1]);
                me.EatFood(food.GetComponent<ItemDrop>().m_itemData);
                break;
            case "effect":
                // A null result from AddStatusEffect is taken to mean that no effect has that
                // name.
                if (me.GetSEMan().AddStatusEffect(a[1], F(a[2])) == null) throw new ArgumentException("no effect " + a[1]);
                break;
            case "moveto": me.transform.position = V(a); break;
            case "face": me.FaceTowards(V(a)); break;
            case "wait": Frames(F(a[1])); break;
            case "screen": PrintScreen(); break;
            case "hit":
                // Finds another player by name, never this process's own, so a player cannot hit
                // itself this way.
                Player target = Player.GetAllPlayers().Find(p => p != me && p.GetPlayerName() == a[1]);
                if (target == null) throw new ArgumentException("no player " + a[1]);
                me.Attack(target, F(a[2]));
                break;
            // An unknown command only prints a message and does not throw.
            default: System.Console.WriteLine("unknown command: " + a[0]); break;
        }
    }

    static void PrintScreen()
    {
        // Each GUI element drawn in the last frame is printed with its rect in whole pixels and
        // its line breaks written as \n, so that every element takes exactly one line.
        foreach (var (text, r, _) in GUIStandIn.LastFrame)
            System.Console.WriteLine(string.Format(Inv, "  [{0:0},{1:0} {2:0}x{3:0}] {4}", r.x, r.y, r.width, r.height, text.Replace("\n", "\\n")));
        if (UITooltip.Shown != null) System.Console.WriteLine("  tooltip " + UITooltip.Shown);
        if (Hud.instance.m_hoverName.text.Length > 0) System.Console.WriteLine("  crosshair " + Hud.instance.m_hoverName.text.Replace("\n", "\\n"));
        // The inventory window with the controller's yellow frame.
        UIGroupHandler active = InventoryGui.IsVisible() ? InventoryGui.instance.m_uiGroups[InventoryGui.instance.ActiveGroup] : null;
        if (active != null && active.m_enableWhenActiveAndGamepad.activeSelf) System.Console.WriteLine("  inventory window " + active.gameObject.name);
        foreach (EnemyHud.HudData h in EnemyHud.instance.m_huds.Values)
            System.Console.WriteLine("  head " + h.m_name.text + " #" + ColorUtility.ToHtmlStringRGB(h.m_name.color));
        if (Minimap.IsOpen())
        {
            // The map centre and pins are printed as x and z, the ground-plane coordinates.
            System.Console.WriteLine(string.Format(Inv, "  map centre ({0:0}, {1:0})", Minimap.instance.m_mapCenter.x, Minimap.instance.m_mapCenter.z));
            foreach (Minimap.PinData p in Minimap.instance.m_pins)
                System.Console.WriteLine(string.Format(Inv, "  pin {0} ({1:0}, {2:0})", p.m_NamePinData?.PinNameText.text ?? p.m_name, p.m_pos.x, p.m_pos.z));
        }
        // An empty line ends the screen.
        System.Console.WriteLine();
    }
}
