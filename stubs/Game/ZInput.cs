// Stand-in for the game's ZInput: named buttons from the keyboard (through Input) and from a controller set by the host (the game is not available here).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// Controller buttons are set by the host (PressButton/HoldButton/ReleaseButton, SetStick) and become
// visible to readers at the start of the next frame; keyboard-side names read their bound key.
public class ZInput
{
    // Names that sit on the same physical controller button; the first is the button's own name.
    private static readonly string[][] PadButtons =
    {
        new[] { "JoyButtonA", "JoyUse" }, new[] { "JoyButtonB" }, new[] { "JoyButtonX" },
        new[] { "JoyButtonY", "JoyInventory" }, new[] { "JoyLBumper", "JoyTabLeft", "JoyBlock" },
        new[] { "JoyRBumper", "JoyTabRight" }, new[] { "JoyLTrigger", "JoySecondaryAttack" },
        new[] { "JoyRTrigger", "JoyAttack" }, new[] { "JoyLStick", "JoyRun" },
        new[] { "JoyRStick", "JoyCrouch", "JoyHide", "JoyRadial" }, new[] { "JoyDPadUp" }, new[] { "JoyDPadDown" },
        new[] { "JoyDPadLeft", "JoyHotbarLeft" }, new[] { "JoyDPadRight", "JoyHotbarRight" },
        new[] { "JoyBack", "JoyMap" }, new[] { "JoyStart", "JoyMenu" }
    };

    private static readonly Dictionary<string, KeyCode> KeyBindings = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E }, { "Inventory", KeyCode.Tab }, { "Attack", KeyCode.Mouse0 },
        { "SecondaryAttack", KeyCode.Mouse2 }, { "Block", KeyCode.Mouse1 }, { "Map", KeyCode.M }
    };

    private static readonly HashSet<string> held = new HashSet<string>(), down = new HashSet<string>(), up = new HashSet<string>();
    private static readonly HashSet<string> pendingDown = new HashSet<string>(), pendingUp = new HashSet<string>();
    private static readonly HashSet<string> pendingTaps = new HashSet<string>(), tapsShown = new HashSet<string>();
    private static Vector2 leftStick, rightStick;
    private static bool gamepadActive;
    private static int syncedFrame = -1;

    // ---- host side ----

    // A tap: down on the next frame, let go on the frame after.
    public static void PressButton(string name) { string b = Physical(name); held.Add(b); pendingDown.Add(b); pendingTaps.Add(b); gamepadActive = true; }

    // Down on the next frame and held until ReleaseButton.
    public static void HoldButton(string name) { string b = Physical(name); held.Add(b); pendingDown.Add(b); gamepadActive = true; }

    public static void ReleaseButton(string name) { string b = Physical(name); if (held.Remove(b)) pendingUp.Add(b); }

    // Stick position, x right and y up, each -1..1.
    public static void SetStick(bool left, float x, float y)
    {
        if (left) leftStick = new Vector2(x, y); else rightStick = new Vector2(x, y);
        if (x != 0f || y != 0f) gamepadActive = true;
    }

    public static void SetGamepadActive(bool active) { gamepadActive = active; }

    // ---- game side ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name)
    {
        Sync();
        return down.Contains(Physical(name)) || (KeyBindings.TryGetValue(name, out KeyCode k) && Input.GetKeyDown(k));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name)
    {
        Sync();
        return held.Contains(Physical(name)) || (KeyBindings.TryGetValue(name, out KeyCode k) && Input.GetKey(k));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name)
    {
        Sync();
        return up.Contains(Physical(name)) || (KeyBindings.TryGetValue(name, out KeyCode k) && Input.GetKeyUp(k));
    }

    public static bool GetMouseButton(int button) { return Input.GetMouseButton(button); }

    public static bool IsGamepadActive() { Sync(); return gamepadActive; }

    // The game's sticks count y downwards.
    public static float GetJoyLeftStickX() { return leftStick.x; }
    public static float GetJoyLeftStickY() { return -leftStick.y; }
    public static float GetJoyRightStickX() { return rightStick.x; }
    public static float GetJoyRightStickY() { return -rightStick.y; }

    // Text for a "$KEY_name" token: the bound key, or a sprite tag of the controller button.
    internal static string KeyText(string name)
    {
        if (gamepadActive && PadButtons.Any(g => g.Contains("Joy" + name)))
            return "<sprite=0 name=\"" + Physical("Joy" + name) + "\">";
        return KeyBindings.TryGetValue(name, out KeyCode k) ? k.ToString() : null;
    }

    private static string Physical(string name)
    {
        foreach (string[] names in PadButtons)
            if (names.Contains(name)) return names[0];
        return name;
    }

    // Once per frame: what the host set since the last frame becomes this frame's down/up; a key
    // press hands the game back to the keyboard.
    private static void Sync()
    {
        if (Time.frameCount == syncedFrame) return;
        syncedFrame = Time.frameCount;
        down.Clear();
        up.Clear();
        foreach (string b in tapsShown) if (held.Remove(b)) up.Add(b);
        tapsShown.Clear();
        down.UnionWith(pendingDown);
        up.UnionWith(pendingUp);
        tapsShown.UnionWith(pendingTaps);
        pendingDown.Clear();
        pendingUp.Clear();
        pendingTaps.Clear();
        if (KeyBindings.Values.Any(Input.GetKeyDown)) gamepadActive = false;
    }
}
