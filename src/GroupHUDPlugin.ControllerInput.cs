/*
 * Gamepad control for the plugin's windows and group menu, and its tie-in with the game's
 * inventory. Each frame, UpdateControllerMenu reads pad buttons through ZInput and decides whether
 * the plugin holds the focus. With the focus it walks navItems, queues the chosen entry's action,
 * or hands off to UpdatePadMove, which builds padDelta and scale changes that PadMoveStep later
 * applies to the window being moved. Harmony prefixes on ZInput and InventoryGui keep pad input
 * and LB/RB group switches away from the game while the plugin owns them. They also remember the
 * inventory stop across closing and reopening, so state such as navFocus, padMoveKey, lastStop and
 * restoreGuardUntil is shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        // ---------------- controller ----------------
        private void UpdatePadMove()
        {
            // B ends the move and drops the position; A ends it and keeps it. Either returns at
            // once, so no movement is applied in that frame.
            if (PadDown("JoyButtonB")) { EndPadMove(false); Notify(Tr("Window moving cancelled.", "Verschieben abgebrochen."), false, true); return; }
            if (PadDown("JoyButtonA")) { EndPadMove(true); Notify(Tr("Window position saved.", "Fensterposition gespeichert."), false, true); return; }
            if (PadDown("JoyTabRight") || PadDown("JoyTabLeft"))
            {
                // LB/RB cycle through padMoveCandidates with wraparound. Adding n - 1 steps one
                // back without going negative: with 3 candidates at index 0, LB gives (0 + 2) % 3
                // = 2.
                int n = padMoveCandidates.Count;
                if (n > 0)
                {
                    // If the current key is not in the list, IndexOf gives -1 and the clamp starts
                    // from the first candidate.
                    int i = Mathf.Max(0, padMoveCandidates.IndexOf(padMoveKey));
                    i = (i + (PadDown("JoyTabRight") ? 1 : n - 1)) % n;
                    padMoveKey = padMoveCandidates[i];
                    // Clearing padRawSet makes PadMoveStep reseed its raw position from the newly
                    // chosen window instead of carrying the old window's coordinates over.
                    padRawSet = false; padDelta = Vector2.zero;
                    BringToTop(padMoveKey);
                }
                return;
            }
            if (PadDown("JoyButtonY"))
            {
                // Y restores the defaults: position and scale for the menu or the panel. Any other
                // key is a card, whose id is the key without its first five characters.
                if (padMoveKey == "menu") { menuX.Value = (float)menuX.DefaultValue; menuY.Value = (float)menuY.DefaultValue; menuScale.Value = (float)menuScale.DefaultValue; }
                else if (padMoveKey == "panel") { panelX.Value = (float)panelX.DefaultValue; panelY.Value = (float)panelY.DefaultValue; panelScale.Value = (float)panelScale.DefaultValue; }
                else ResetCardPos(padMoveKey.Substring(5));
                MarkResize(); padRawSet = false;
                return;
            }
            // Frame time is capped at 0.1 s, so a long hitch cannot throw the window across the
            // screen in one step.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
            float sx = PadAxis(() => ZInput.GetJoyLeftStickX());
            float sy = PadAxis(() => ZInput.GetJoyLeftStickY());
            Vector2 stick = new Vector2(sx, sy);
            float mag = stick.magnitude;
            // Stick deflection below 0.2 is a dead zone.
            if (mag > 0.2f) // analog stick
            {
                // Speed rises with the square of the deflection past the dead zone. At magnitude
                // 0.6, accel = 0.5, so the window moves at 0.25 × PadMoveSpeed per second along
                // the stick direction.
                float accel = Mathf.Clamp01((mag - 0.2f) / 0.8f);
                padDelta += (stick / mag) * (accel * accel * PadMoveSpeed * dt);
            }
            Vector2 dir = Vector2.zero;
            bool press = PadDown("JoyDPadLeft") || PadDown("JoyDPadRight") || PadDown("JoyDPadUp") || PadDown("JoyDPadDown");
            if (PadHeld("JoyDPadLeft")) dir.x -= 1f;
            if (PadHeld("JoyDPadRight")) dir.x += 1f;
            if (PadHeld("JoyDPadUp")) dir.y -= 1f;
            if (PadHeld("JoyDPadDown")) dir.y += 1f;
            if (dir != Vector2.zero)
            {
                // A fresh D-pad press nudges by exactly one unit. Holding then waits 0.3 s before
                // repeating, so single taps allow fine placement.
                if (press) { padDelta += dir; padDpadNext = Time.unscaledTime + 0.3f; }
                else if (Time.unscaledTime >= padDpadNext)
                {
                    // While held past the delay, speed ramps from 200 to 1000 units per second
                    // over 1.2 s. After 0.6 s of repeat, t / 1.2 = 0.5 gives 600 per second.
                    float t = Time.unscaledTime - padDpadNext;
                    padDelta += dir * Mathf.Lerp(200f, 1000f, Mathf.Clamp01(t / 1.2f)) * dt;
                }
            }
            float rs = PadAxis(() => ZInput.GetJoyRightStickY());
            // Right stick past 0.25 changes scale by up to 0.6 per second, inverted so that
            // pushing one way grows the window. Small changes accumulate in padZoomDelta until
            // they reach a hundredth.
            if (Mathf.Abs(rs) > 0.25f) padZoomDelta += -rs * 0.6f * dt;
            if (Mathf.Abs(padZoomDelta) >= 0.01f)
            {
                // Every key other than "menu" (the panel and all cards) changes panelScale.
                ConfigEntry<float> se = padMoveKey == "menu" ? menuScale : panelScale;
                // The new scale is rounded to two decimals and clamped to 0.5–2. The accumulator
                // is cleared even when the clamp leaves the value unchanged, so pushing past a
                // limit does not build up a backlog.
                float ns = Mathf.Clamp(Mathf.Round((se.Value + padZoomDelta) * 100f) / 100f, 0.5f, 2f);
                padZoomDelta = 0f;
                if (ns != se.Value) { se.Value = ns; MarkResize(); padRawSet = false; }
            }
        }

        /// <summary>
        /// Applies the accumulated padDelta to window w. Positions are kept in the window's
        /// unscaled units and stored in config as screen units (unscaled × scale).
        /// </summary>
        private void PadMoveStep(WinEntry w, List<WinEntry> wins)
        {
            // Scale is floored at 0.1 so the divisions below stay finite.
            float s = Mathf.Max(0.1f, w.Scale);
            if (!padRawSet) { padRaw = new Vector2(w.BaseRect.x, w.BaseRect.y); padRawSet = true; }
            if (padDelta == Vector2.zero) return;
            // padRaw is never replaced by the snapped result. Small moves therefore keep adding up
            // and can leave a snap zone, instead of being pulled back every frame.
            padRaw += padDelta / s; padDelta = Vector2.zero;
            // Keeps the window fully on screen in unscaled units. At 1920 px wide, scale 2 and
            // width 300, x is clamped to 0–660. When the window is wider than the screen, the Max
            // keeps the range at 0.
            padRaw.x = Mathf.Clamp(padRaw.x, 0f, Mathf.Max(0f, Screen.width / s - w.BaseRect.width));
            padRaw.y = Mathf.Clamp(padRaw.y, 0f, Mathf.Max(0f, Screen.height / s - w.BaseRect.height));
            // Snapping to the other windows in wins is applied only to the stored result.
            Rect snapped = SnapToOthers(w, new Rect(padRaw.x, padRaw.y, w.BaseRect.width, w.BaseRect.height), wins);
            float nbx = snapped.x, nby = snapped.y;
            if (w.Key == "panel") { panelX.Value = nbx * s; panelY.Value = nby * s; }
            else if (w.Key == "menu") { menuX.Value = nbx * s; menuY.Value = nby * s; }
            else SetCardPos(w.Key.Substring(5), new Vector2(nbx * s, nby * s));
        }

        /// <summary>
        /// Draws the control legend centered near the bottom of the screen, scaled by ms.
        /// </summary>
        private void DrawPadMoveHint(float ms)
        {
            string txt = "<color=#FFD24A><b>" + Tr("Left stick", "Linker Stick") + "</b></color> " + Tr("move", "verschieben")
                + "  ·  <color=#FFD24A><b>" + Tr("Right stick", "Rechter Stick") + "</b></color> " + Tr("size", "Größe")
                + "  ·  <color=#FFD24A><b>LB/RB</b></color> " + Tr("next window", "nächstes Fenster")
                + "  ·  <color=#FFD24A><b>A</b></color> " + Tr("done", "fertig")
                + "  ·  <color=#FFD24A><b>B</b></color> " + Tr("cancel", "abbrechen")
                + "  ·  <color=#FFD24A><b>Y</b></color> " + Tr("default", "Standard");
            // The shadow copy and the width measurement use the text without color tags, so the
            // shadow is not tinted and the measured width matches what is shown.
            string plain = Regex.Replace(txt, "<color=[^>]*>|</color>", "");
            Matrix4x4 ugm = GUI.matrix;
            // The GUI matrix is scaled by ms and every coordinate below is divided by ms. The
            // previous matrix is put back at the end so later GUI drawing is unaffected.
            GUI.matrix = Matrix4x4.Scale(new Vector3(ms, ms, 1f));
            float sw = Screen.width / ms;
            float hw = Mathf.Ceil(keyHintStyle.CalcSize(new GUIContent(plain)).x) + 24f;
            // The hint sits 48.4 scaled units above the bottom edge, with 12 units of padding on
            // each side of the measured text.
            Rect hintR = new Rect((sw - hw) / 2f, Screen.height / ms - 48.4f, hw, 22f);
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            // Translucent black backing, 6 units wider and 3 taller than the label on each side.
            GUI.DrawTexture(new Rect(hintR.x - 6f, hintR.y - 3f, hintR.width + 12f, hintR.height + 6f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(hintR.x + 1f, hintR.y + 1f, hintR.width, hintR.height), plain, keyHintShadow);
            GUI.Label(hintR, txt, keyHintStyle);
            GUI.matrix = ugm;
        }

        private static bool PadDown(string name)
        {
            // navOwnRead lets the plugin's own reads pass the controller lock in BlockPadInput.
            // The finally clears it even if ZInput throws, and any exception reads as not pressed.
            navOwnRead = true;
            try { return ZInput.GetButtonDown(name); } catch { return false; } finally { navOwnRead = false; }
        }
        private static bool PadHeld(string name)
        {
            navOwnRead = true;
            try { return ZInput.GetButton(name); } catch { return false; } finally { navOwnRead = false; }
        }
        /// <summary>
        /// LB/RB mode makes the plugin's panel and menu extra stops in the inventory's LB/RB cycle,
        /// instead of opening them with a toggle button.
        /// </summary>
        private bool TabMode { get { return controllerMenuAccess.Value == "LB/RB"; } }
        private static string MenuTitle { get { return Tr("Group", "Gruppe"); } }
        private bool ControllerTogglePressed()
        {
            string button = controllerMenuAccess.Value;
            if (string.IsNullOrEmpty(button) || button == "LB/RB") return false;
            // The trigger combo fires when one trigger goes down while the other is already held,
            // in either order, so it triggers once rather than every frame both are held.
            if (button == "LT+RT") return (PadDown("JoyLTrigger") && PadHeld("JoyRTrigger")) || (PadDown("JoyRTrigger") && PadHeld("JoyLTrigger"));
            // Any other configured value is used directly as a ZInput button name.
            return PadDown(button);
        }

        private void UpdateControllerMenu()
        {
            // Runs first so that debug logging sees every press, including frames where the method
            // returns early.
            LogControllerButtonsPressed();
            // The menu takes pad input only while it is enabled and shown, a controller is in use,
            // the inventory is open, the menu has a target, and no text field has focus. It must
            // also have fully slid in, or already have the focus, or have a restore pending.
            bool handling = modEnabled.Value && showMenu.Value && ControllerInUse() && InventoryGui.IsVisible()
                && menuTarget && (menuProgress >= 1f || navFocus || restorePending) && !TypingInText();
            // A manual LB/RB press or a closed inventory ends the restore guard at once (-10 is a
            // frame already past), so the player's own choice is never overridden.
            if (PadDown("JoyTabLeft") || PadDown("JoyTabRight") || !InventoryGui.IsVisible()) restoreGuardUntil = -10;
            if (restoreGuardUntil >= Time.frameCount && showMenu.Value && menuTarget && menuProgress < 1f)
                restoreGuardUntil = Mathf.Max(restoreGuardUntil, Time.frameCount + 5); // keep the guard up while the menu is still sliding in
            // While the guard lasts, the game's active group is forced back to restoreTarget.
            // tabRouting lets this call pass the SetActiveGroup prefix.
            if (InventoryGui.IsVisible() && Time.frameCount <= restoreGuardUntil && InventoryGui.instance != null
                && InventoryGui.instance.ActiveGroup != restoreTarget && setActiveGroupMethod != null)
            {
                tabRouting = true;
                try { setActiveGroupMethod.Invoke(InventoryGui.instance, new object[] { restoreTarget, false }); } catch { } finally { tabRouting = false; }
            }
            // Detects the frame the inventory opens. A restore of the panel or menu stop is left
            // pending only if OnInventoryShow did not already restore a game window.
            if (!InventoryGui.IsVisible()) padInvWasOpen = false;
            else if (!padInvWasOpen)
            {
                padInvWasOpen = true;
                restorePending = TabMode && lastStop != int.MinValue && !restoredOnShow;
            }
            // Vanilla owns LB/RB again once our menu has already restored a stop
            // or while the menu UI itself handles tabs — so its memory must
            // follow vanilla then, not our restore. Never while the container
            // force-closes the panel (invHidden): that closed state is no stop
            // and must not overwrite the remembered one.
            if (InventoryGui.IsVisible() && !invHidden && TabMode && !restorePending && Time.frameCount > restoreGuardUntil && InventoryGui.instance != null && ControllerInUse())
            {
                // liveStop follows where the player is: the plugin's panel or menu while it has
                // the focus, otherwise the game's group. Text-field groups are skipped because
                // they are never stops.
                if (navFocus) liveStop = navStop == 'P' ? StopPanel : StopMenu;
                else if (!IsFieldGroup(InventoryGui.instance.ActiveGroup))
                    liveStop = InventoryGui.instance.ActiveGroup;
            }
            if (!restorePending) UpdateVanillaSelectionMemory();
            // One-shot diagnostic, 30 frames after reopening, for when the remembered stop did not
            // stick.
            if (InventoryGui.IsVisible() && Time.frameCount == reopenCheckFrame && TabMode && ControllerInUse() && CurrentStop() != reopenTarget)
                Logger.LogInfo("Controller: shortly after reopening now in " + StopName(CurrentStop()) + " instead of " + StopName(reopenTarget));
            if (!handling)
            {
                // Losing the menu ends any window move, keeping the position reached.
                if (padMoveKey != null) EndPadMove(true); // keep a drag position when vanilla closes the panel
                SetNavFocus(false);
                return;
            }
            if (!navFocus && loggedBlocks.Count > 0) loggedBlocks.Clear(); // fresh debug output per menu session
            if (padMoveKey != null)
            {
                // A move in progress takes all input; it ends with its position kept if focus was
                // lost meanwhile.
                if (navFocus) UpdatePadMove(); else EndPadMove(true);
                return;
            }
            if (ControllerTogglePressed())
            {
                // Toggling returns at once, so the same button press cannot also move or activate
                // an entry.
                SetNavFocus(!navFocus);
                focusStartFrame = Time.frameCount;
                // When no remembered position is restored, the selection starts at the first entry
                // after the headers, or at 0 if only headers exist, and waits idle for the first
                // direction.
                if (navFocus && RestoreNavPosition(navStop)) navQuiet = true; // highlight shows up on first movement input
                else if (navFocus) { navIndex = navHeaderCount < navItems.Count ? navHeaderCount : 0; navIdle = true; navQuiet = false; }
                return;
            }
            if (TabMode) RestoreLastStopAfterOpen();
            if (!navFocus) return;
            // In LB/RB mode Y closes the inventory. BlockPadInput lets Y through to the game in
            // this mode.
            if (TabMode && PadDown("JoyButtonY") && InventoryGui.instance != null)
            {
                InventoryGui.instance.Hide();
                return;
            }
            if (TabMode)
            {
                // RouteTabPress may already have handled this frame's LB/RB from the game's
                // SetActiveGroup call; handling it again would skip a stop.
                if (lastRouteFrame == Time.frameCount) return; // we routed LB/RB this frame already
                if (PadDown("JoyTabRight")) { GoToStop(NextStop(CurrentStop(), 1), false); return; }
                else if (PadDown("JoyTabLeft")) { GoToStop(NextStop(CurrentStop(), -1), false); return; }
            }
            else if (PadDown("JoyButtonB")) { SetNavFocus(false); return; }
            if (navItems.Count == 0) return;
            // While idle, the first D-pad press only chooses where the selection appears
            // (FarthestItem for that direction, else the first item of the stop) and does not move
            // it further.
            if (navIdle)
            {
                float ix = 0f, iy = 0f;
                if (PadDown("JoyDPadUp")) iy = -1f;
                else if (PadDown("JoyDPadDown")) iy = 1f;
                else if (PadDown("JoyDPadLeft")) ix = -1f;
                else if (PadDown("JoyDPadRight")) ix = 1f;
                if (ix != 0f || iy != 0f)
                {
                    navIdle = false;
                    int first = FarthestItem(TabMode ? navStop : '\0', ix, iy);
                    navIndex = first >= 0 ? first : (TabMode ? FirstItemOf(navStop) : (navHeaderCount < navItems.Count ? navHeaderCount : 0));
                    RememberNavPosition();
                }
                return;
            }
            // Repairs an index left out of range by a list rebuild or, in LB/RB mode, pointing
            // into another window.
            if (navIndex < 0 || navIndex >= navItems.Count || (TabMode && navItems[navIndex].Win != navStop))
                navIndex = FirstItemOf(navStop);
            if (navIndex < 0) return;
            // Any direction or A ends the quiet state, making the highlight visible.
            if (navQuiet && (PadDown("JoyDPadUp") || PadDown("JoyDPadDown") || PadDown("JoyDPadLeft") || PadDown("JoyDPadRight") || PadDown("JoyButtonA")))
                navQuiet = false;
            if (PadDown("JoyDPadUp")) NavMove(0f, -1f);
            else if (PadDown("JoyDPadDown")) NavMove(0f, 1f);
            else if (PadDown("JoyDPadLeft")) NavMove(-1f, 0f);
            else if (PadDown("JoyDPadRight")) NavMove(1f, 0f);
            RememberNavPosition();
            // An A press in the same frame the focus began is ignored. In LB/RB mode the entry
            // must belong to the current stop.
            if (Time.frameCount > focusStartFrame && (!TabMode || navItems[navIndex].Win == navStop) && PadDown("JoyButtonA"))
            {
                Action act = navItems[navIndex].Act;
                // The action is queued into uiActions rather than run inside the input pass.
                if (act != null) uiActions.Enqueue(act);
            }
        }

        /// <summary>
        /// Turns the menu focus on or off and saves or restores everything in the game's UI that
        /// the focus overrides. Repeated calls with the same value do nothing.
        /// </summary>
        private void SetNavFocus(bool on)
        {
            if (on == navFocus) return;
            navFocus = on;
            if (!on) navQuiet = false; // a closed menu must never restore a stale quiet state
            // Snapshots from an earlier focus are dropped, so that only the state found now is
            // held.
            heldSelections.Clear();
            // The reflected field is looked up once; a failed lookup leaves it null and disables
            // selection holding.
            if (!gridSelectedLooked)
            {
                gridSelectedField = AccessTools.Field(typeof(InventoryGrid), "m_selected");
                gridSelectedLooked = true;
            }
            EventSystem es = EventSystem.current;
            if (on)
            {
                // Remember each grid's current slot — we must leave the inventory exactly like we found it
                if (gridSelectedField != null && InventoryGui.instance != null)
                    foreach (InventoryGrid g in InventoryGui.instance.GetComponentsInChildren<InventoryGrid>(true))
                        if (g != null) heldSelections[g] = gridSelectedField.GetValue(g);
                // EventSystem navigation is switched off while focused. navigationSuspended
                // ensures the saved value is taken only once, so it is not overwritten by the
                // already disabled state.
                if (es != null && !navigationSuspended) { savedSendNavigation = es.sendNavigationEvents; es.sendNavigationEvents = false; navigationSuspended = true; }
            }
            else if (navigationSuspended)
            {
                if (es != null) es.sendNavigationEvents = savedSendNavigation;
                navigationSuspended = false;
            }
            // Off also re-enables the game group that DeactivateVanillaGroups may have hidden.
            if (!on) RestoreVanillaGroup();
        }

        /// <summary>
        /// While the menu has the focus, puts every inventory grid's selected slot back to its
        /// snapshot if something changed it.
        /// </summary>
        private void HoldInventorySelection()
        {
            if (!navFocus || gridSelectedField == null || heldSelections.Count == 0) return;
            foreach (KeyValuePair<InventoryGrid, object> kv in heldSelections)
            {
                if (kv.Key == null) continue;
                try
                {
                    // Values are compared with object Equals because the reflected field comes
                    // back boxed. A failure on one grid does not stop the others.
                    if (!Equals(gridSelectedField.GetValue(kv.Key), kv.Value))
                    {
                        gridSelectedField.SetValue(kv.Key, kv.Value);
                        LogBlocked("inventory selection change (reset)");
                    }
                }
                catch { }
            }
        }

        private void LogControllerButtonsPressed()
        {
            if (!logControllerButtons.Value || !ControllerInUse()) return;
            List<string> pressed = null;
            // The list is created only when a button is actually down, so quiet frames allocate
            // nothing.
            foreach (string button in padButtonNames)
                if (PadDown(button)) (pressed = pressed ?? new List<string>()).Add(button);
            if (pressed == null) return;
            Logger.LogInfo("Controller (t=" + Time.time.ToString("0.0", CultureInfo.InvariantCulture) + "): "
                + string.Join(" + ", pressed.ToArray())
                + " | inventory " + (InventoryGui.IsVisible() ? "open" : "closed")
                + " | GroupHUD menu " + (navFocus ? "ACTIVE (game and other mods see nothing)" : "inactive"));
        }

        /// <summary>
        /// Logs whether this plugin's prefix is installed on each of the three ZInput button reads
        /// the lock depends on.
        /// </summary>
        private void LogControllerBlockState()
        {
            List<string> active = new List<string>();
            List<string> missing = new List<string>();
            foreach (string name in new string[] { "GetButtonDown", "GetButton", "GetButtonUp" })
            {
                bool ours = false;
                try
                {
                    MethodBase m = AccessTools.Method(typeof(ZInput), name, new Type[] { typeof(string) }, null);
                    Patches info = m != null ? Harmony.GetPatchInfo(m) : null;
                    // A prefix counts only if its Harmony owner is PluginGuid; patches from other
                    // mods do not count.
                    if (info != null) foreach (Patch p in info.Prefixes) if (p.owner == PluginGuid) ours = true;
                }
                catch { }
                (ours ? active : missing).Add("ZInput." + name);
            }
            if (missing.Count == 0)
                Logger.LogInfo("Controller lock ready: " + string.Join(", ", active.ToArray()));
            else
                Logger.LogWarning("Controller lock NOT active for: " + string.Join(", ", missing.ToArray())
                    + (active.Count > 0 ? " (active: " + string.Join(", ", active.ToArray()) + ")" : ""));
        }

        // Which mod/method is asking, via the call stack — only evaluated when debug mode is on.
        private static void LogBlocked(string name)
        {
            // Walking the stack is costly, so nothing at all is done unless button logging is on.
            if (instance == null || !instance.logControllerButtons.Value) return; // zero effect when off
            string caller = "?";
            try
            {
                // Skips this method's own frame, then skips ZInput, the lock patch and GetButton
                // methods. The first remaining frame is reported as the caller, with its assembly
                // name.
                StackFrame[] frames = new StackTrace(1, false).GetFrames();
                if (frames != null)
                    foreach (StackFrame f in frames)
                    {
                        MethodBase m = f.GetMethod();
                        if (m == null) continue;
                        string t = m.DeclaringType != null ? m.DeclaringType.FullName : "";
                        if (t.Contains("ZInput") || t.Contains("ControllerInputBlockPatch") || m.Name.Contains("GetButton")) continue;
                        caller = (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name + (m.DeclaringType != null ? " [" + m.DeclaringType.Assembly.GetName().Name + "]" : "");
                        break;
                    }
            }
            catch { }
            // The set is cleared when it grows past 500 entries.
            if (loggedBlocks.Count > 500) loggedBlocks.Clear(); // bound the memory of very long debug sessions
            // The key includes the whole second of game time, so each name and caller pair logs at
            // most once per second.
            if (loggedBlocks.Add(name + "|" + caller + "|" + ((int)Time.time)))
                instance.Logger.LogInfo("Controller lock: blocked " + name + " for " + caller + " (t=" + Time.time.ToString("0.0", CultureInfo.InvariantCulture) + ")");
        }

        /// <summary>
        /// Decides whether the ZInput button read called name should be held back. The order of the
        /// checks matters.
        /// </summary>
        private static bool BlockPadInput(string name)
        {
            // The ping block applies to every input name, not only pad buttons, and is checked
            // before the nav focus.
            if (!navOwnRead && name != null && instance != null && instance.PingBlocks(name)) return true; // while the ping waits for release, no stick/button value may get through
            // Use/inventory key during an invite hold: stop vanilla.
            if ((name == "Use" || name == "Inventory") && instance != null && instance.InviteKeyHeldInInventory())
                return true;
            // Otherwise, only names starting with "Joy" are blocked, and only while the menu has
            // the focus. The plugin's own reads (navOwnRead) always pass.
            if (instance == null || !instance.navFocus || navOwnRead || name == null || !name.StartsWith("Joy", StringComparison.Ordinal)) return false;
            // Moving windows with the pad uses B and Y itself.
            if (instance.TabMode && instance.padMoveKey == null && (name == "JoyButtonB" || name == "JoyButtonY" || name == "JoyInventory")) return false; // own handling
            return true;
        }

        // The controller lock: a button that BlockPadInput holds back reads as not pressed, and the
        // game's own read is skipped.
        [HarmonyPatch]
        private static class ControllerInputBlockPatch
        {
            /// <summary>
            /// Patches the single-string overloads of all three button reads, so a blocked button
            /// reads as neither pressed, held nor released.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (string name in new string[] { "GetButtonDown", "GetButton", "GetButtonUp" })
                    yield return AccessTools.Method(typeof(ZInput), name, new Type[] { typeof(string) }, null);
            }

            private static bool Prefix(string name, ref bool __result)
            {
                // Returning false skips the game's read, and __result stays false.
                if (!BlockPadInput(name)) return true;
                LogBlocked(name);
                __result = false;
                return false;
            }
        }
        /// <summary>
        /// Resolves the inventory's group array and SetActiveGroup by reflection on first use and
        /// caches both. Returns null when the inventory or the field is missing.
        /// </summary>
        private static Array VanillaUiGroups()
        {
            if (!uiGroupsLooked)
            {
                uiGroupsField = AccessTools.Field(typeof(InventoryGui), "m_uiGroups");
                setActiveGroupMethod = AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", new Type[] { typeof(int), typeof(bool) }, null);
                uiGroupsLooked = true;
            }
            return InventoryGui.instance != null && uiGroupsField != null ? uiGroupsField.GetValue(InventoryGui.instance) as Array : null;
        }
        // True while our LB/RB tabs really are GroupHUD's job — then the vanilla
        // group UI must not show up behind or flash over our stop.
        private bool GroupHudTabAvailable()
        {
            // Stricter than the handling check in UpdateControllerMenu: the menu must have fully
            // slid in, and focus or a pending restore is not enough.
            return TabMode && modEnabled.Value && showMenu.Value && ControllerInUse()
                && InventoryGui.IsVisible() && menuTarget && menuProgress >= 1f && !TypingInText();
        }

        // The game's inventory: its group switch (LB/RB), opening and closing. Our own switches
        // (tabRouting) always pass.
        [HarmonyPatch(typeof(InventoryGui))]
        private static class InventoryGuiPatch
        {
            [HarmonyPrefix, HarmonyPatch("SetActiveGroup")]
            private static bool SetActiveGroup() { return tabRouting || instance == null || instance.RouteTabPress(); }

            [HarmonyPostfix, HarmonyPatch("Show")]
            private static void Show() { if (instance != null) instance.OnInventoryShow(); }

            /// <summary>
            /// Runs only while the inventory is still visible, so a Hide call on an already closed
            /// inventory does not overwrite the remembered stop.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch("Hide")]
            private static void Hide() { if (instance != null && InventoryGui.IsVisible()) instance.OnInventoryHide(); }
        }

        // An LB/RB press goes to our next stop while our tabs are available; any other switch by
        // the game waits while we have the focus, so its groups stay off. False skips the game's switch.
        private bool RouteTabPress()
        {
            // Neither tab button down means the switch did not come from LB/RB.
            int dir = PadDown("JoyTabRight") ? 1 : PadDown("JoyTabLeft") ? -1 : 0;
            // Switches that are not routed are allowed only while the menu lacks the focus.
            if (dir == 0 || !GroupHudTabAvailable()) return !navFocus;
            // lastRouteFrame keeps one press from being routed twice when UpdateControllerMenu has
            // already handled it.
            if (lastRouteFrame != Time.frameCount) GoToStop(NextStop(CurrentStop(), dir));
            return false;
        }

        // Reopening in LB/RB mode brings back the stop the inventory was closed in: a vanilla
        // window at once, held for a few frames against the game's own choice; the panel and the
        // menu once they have items (restorePending, RestoreLastStopAfterOpen).
        private void OnInventoryShow()
        {
            invClosing = false; invHidden = false; restoredOnShow = false;
            // int.MinValue means no stop has been remembered yet.
            if (!TabMode || !ControllerInUse() || lastStop == int.MinValue) return;
            // reopenTarget is set even for deferred restores, so the check 30 frames later reports
            // any stop.
            reopenTarget = lastStop; reopenCheckFrame = Time.frameCount + 30;
            // Negative stops are left to the deferred restore. Group 0 is restored only when a
            // container is open, because StopOrder includes it only then.
            if (lastStop < 0 || (lastStop == 0 && !ContainerOpen())) return;
            restoreTarget = lastStop; restoreGuardUntil = Time.frameCount + 5; restoredOnShow = true;
        }

        // Closing: the stop the inventory is left in is remembered for reopening and keeps its
        // yellow frame while the windows slide out.
        private void OnInventoryHide()
        {
            // invHidden stops liveStop from tracking while closing, and closingTime limits
            // FreezeFramesWhileClosing to 1.5 s.
            invHidden = true; invClosing = true; closingTime = Time.unscaledTime;
            // liveStop is copied only if it was ever set, so an earlier lastStop survives a
            // session without tracking.
            if (liveStop != int.MinValue) lastStop = liveStop;
            closingStop = lastStop;
            // '\0' marks a game group as the closing stop, so neither of the plugin's windows
            // keeps its frame.
            closingFrameWin = closingStop == StopMenu ? 'M' : closingStop == StopPanel ? 'P' : '\0';
        }

        // Switches the visible vanilla groups OFF, keeping all group objects alive.
        private static void DeactivateVanillaGroups()
        {
            Array uiGroups = VanillaUiGroups();
            if (uiGroups == null) return;
            foreach (object g in uiGroups)
            {
                if (g == null) continue;
                // Each group's SetActive is looked up on its own runtime type. A group that fails
                // is skipped without affecting the rest.
                try { MethodInfo m = AccessTools.Method(g.GetType(), "SetActive", new Type[] { typeof(bool) }, null); if (m != null) m.Invoke(g, new object[] { false }); }
                catch { }
            }
            // Tells RestoreVanillaGroup there is something to undo.
            groupsDeactivated = true;
        }

        private static void RestoreVanillaGroup()
        {
            if (!groupsDeactivated) return;
            groupsDeactivated = false;
            // Called for its side effect of resolving setActiveGroupMethod.
            VanillaUiGroups();
            if (InventoryGui.instance == null || setActiveGroupMethod == null) return;
            // Re-applying the game's current ActiveGroup lets the game itself switch that group
            // back on.
            try { setActiveGroupMethod.Invoke(InventoryGui.instance, new object[] { InventoryGui.instance.ActiveGroup, false }); } catch { }
        }

        // While a container is being closed, only the closing stop's frame stays
        // drawn, and a selection outside of it is released.
        private void FreezeFramesWhileClosing()
        {
            // Applies only during the first 1.5 s after closing, and only in LB/RB mode with a
            // controller.
            if (!invClosing || Time.unscaledTime - closingTime > 1.5f || !TabMode || !ControllerInUse()) return;
            Array uiGroups = VanillaUiGroups();
            if (uiGroups == null) return;
            try
            {
                Transform closingTransform = null;
                for (int i = 0; i < uiGroups.Length; i++)
                {
                    Component g = uiGroups.GetValue(i) as Component;
                    if (g == null) continue;
                    // The frame field is looked up from the first group's type and then reused for
                    // all groups.
                    if (groupFrameField == null) groupFrameField = AccessTools.Field(g.GetType(), "m_enableWhenActiveAndGamepad");
                    GameObject frame = groupFrameField != null ? groupFrameField.GetValue(g) as GameObject : null;
                    // Only the group whose index equals closingStop keeps its frame. For a
                    // negative stop (the plugin's windows), every game frame goes off.
                    bool keep = (i == closingStop);
                    if (keep) closingTransform = g.transform;
                    if (frame != null && frame.activeSelf != keep) frame.SetActive(keep);
                }
                EventSystem es = EventSystem.current;
                GameObject selected = es != null ? es.currentSelectedGameObject : null;
                // A UI selection outside the closing group is cleared; with no closing group, any
                // selection is cleared.
                if (selected != null && (closingTransform == null || !selected.transform.IsChildOf(closingTransform)))
                    es.SetSelectedGameObject(null);
            }
            catch { }
        }

        // Yellow frame goes to exactly one window per frame: the menu while handling, the panel while tabbing/closing.
        private bool YellowFrameOn(char win)
        {
            // While moving, the menu's frame shows only when the menu itself is moved; every other
            // window shows it when anything else is moved.
            if (padMoveKey != null) return win == 'M' ? padMoveKey == "menu" : padMoveKey != "menu";
            // With the focus, the menu always has the frame outside LB/RB mode. In LB/RB mode, the
            // frame follows navStop.
            if (navFocus) return win == 'M' ? (!TabMode || navStop == 'M') : (TabMode && navStop == 'P');
            // Outside focus, only the menu keeps its frame, and only while the inventory closes
            // from the menu stop and the menu is still on screen.
            return win == 'M' && invClosing && closingFrameWin == win && MenuOnScreen;
        }

        // ---------------- navigation ----------------
        private static bool ContainerOpen()
        {
            if (!isContainerOpenLooked)
            {
                isContainerOpenMethod = AccessTools.Method(typeof(InventoryGui), "IsContainerOpen");
                isContainerOpenLooked = true;
            }
            // A failed or missing lookup counts as no container open.
            try { return InventoryGui.instance != null && isContainerOpenMethod != null && (bool)isContainerOpenMethod.Invoke(InventoryGui.instance, null); }
            catch { return false; }
        }

        private bool HasItems(char win)
        {
            foreach (NavItem it in navItems) if (it.Win == win) return true;
            return false;
        }

        private int FirstItemOf(char win)
        {
            // For the menu, the first entry after the headers is preferred over a header.
            if (win == 'M' && navHeaderCount < navItems.Count && navItems[navHeaderCount].Win == 'M') return navHeaderCount;
            for (int i = 0; i < navItems.Count; i++) if (navItems[i].Win == win) return i;
            return -1;
        }

        /// <summary>
        /// Tells whether the game's group at index holds a text input field. Such groups are left
        /// out of the LB/RB stops.
        /// </summary>
        private static bool IsFieldGroup(int index)
        {
            Array uiGroups = VanillaUiGroups();
            if (uiGroups == null) return false;
            // The cache is rebuilt whenever the number of groups changes, and each rebuild logs
            // the group list once.
            if (fieldGroups == null || fieldGroupsCount != uiGroups.Length)
            {
                fieldGroups = new HashSet<int>();
                fieldGroupsCount = uiGroups.Length;
                List<string> names = new List<string>();
                for (int i = 0; i < uiGroups.Length; i++)
                {
                    Component g = uiGroups.GetValue(i) as Component;
                    bool field = false;
                    if (g != null && i > 3) // the first four groups are never text fields themselves
                    {
                        // A group counts as a field if any child component's type name contains
                        // "InputField", inactive children included.
                        foreach (Component c in g.GetComponentsInChildren<Component>(true))
                            if (c != null && c.GetType().Name.Contains("InputField")) { field = true; break; }
                    }
                    if (field) fieldGroups.Add(i);
                    names.Add(i + "=" + (g != null ? g.gameObject.name : "?") + (field ? " (field)" : ""));
                }
                if (instance != null) instance.Logger.LogInfo("Inventory windows (LB/RB): " + string.Join(", ", names.ToArray()));
            }
            return fieldGroups.Contains(index);
        }

        /// <summary>
        /// Builds the LB/RB cycle: panel, container (group 0, only when open), group 1, menu, then
        /// groups from 2 up that are not fields. Example: 6 groups, group 5 a field, no container,
        /// both windows filled gives [StopPanel, 1, StopMenu, 2, 3, 4].
        /// </summary>
        private List<int> StopOrder()
        {
            List<int> order = new List<int>();
            Array uiGroups = VanillaUiGroups();
            int count = uiGroups != null ? uiGroups.Length : 0;
            bool panel = HasItems('P'), menu = HasItems('M');
            if (panel) order.Add(StopPanel);
            if (count > 0 && ContainerOpen()) order.Add(0);
            if (count > 1) order.Add(1);
            if (menu) order.Add(StopMenu);
            for (int i = 2; i < count; i++) if (!IsFieldGroup(i)) order.Add(i); // 0/1 handled above
            return order;
        }

        /// <summary>
        /// The field groups from index 2 up, in order: the groups StopOrder leaves out.
        /// </summary>
        private List<int> FieldStops()
        {
            List<int> list = new List<int>();
            Array uiGroups = VanillaUiGroups();
            int count = uiGroups != null ? uiGroups.Length : 0;
            for (int i = 2; i < count; i++) if (IsFieldGroup(i)) list.Add(i);
            return list;
        }

        /// <summary>
        /// Converts a UI element's world corners to a screen rectangle with its origin at the top
        /// left, as IMGUI uses.
        /// </summary>
        private static bool ScreenRectOf(RectTransform rt, out Rect r)
        {
            r = default(Rect);
            // An inactive element has no usable rectangle.
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            Canvas c = rt.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for WorldToScreenPoint; other modes use the root
            // canvas's camera.
            Camera cam = c != null && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? c.rootCanvas.worldCamera : null;
            rt.GetWorldCorners(slotCorners);
            Vector2 p0 = RectTransformUtility.WorldToScreenPoint(cam, slotCorners[0]), p2 = RectTransformUtility.WorldToScreenPoint(cam, slotCorners[2]);
            // Corners 0 and 2 are opposite corners. Min and max make the result independent of
            // rotation, and Y is flipped from Unity's bottom-left screen origin.
            r = Rect.MinMaxRect(Mathf.Min(p0.x, p2.x), Screen.height - Mathf.Max(p0.y, p2.y), Mathf.Max(p0.x, p2.x), Screen.height - Mathf.Min(p0.y, p2.y));
            // Rectangles of 1 px or less in either direction count as not found.
            return r.width > 1f && r.height > 1f;
        }
    }
}
