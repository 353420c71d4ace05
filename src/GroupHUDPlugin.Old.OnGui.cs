/*
 * Draws the group HUD through IMGUI and handles party invites aimed by looking at a player. On
 * each event it builds window entries (one linked panel or one card per member, plus the menu),
 * moves them off the vanilla HUD or an open container, and sorts them by a shared z-order list. It
 * then cuts each window's visible area against alerts, tooltips and higher windows before drawing
 * it under its own scale matrix, and turns drags back into config positions that are saved on
 * mouse-up. For invites, a tap on the key or gamepad button invites or accepts, and a long hold
 * declines.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs once per IMGUI event, so Layout, Repaint, mouse and key events each pass through
        /// here; once-per-frame state changes only on Repaint, while rects and hit tests are
        /// rebuilt on every event.
        /// </summary>
        private void OnGUIInner()
        {
            // Repaint closes a frame, so seen flags and backing lists are cleared for the drawing
            // code to refill, and the hover title survives only if something set it during the
            // frame just drawn.
            if (Event.current.type == EventType.Repaint)
            {
                NavSwap();
                backingPanelSeen = false;
                backingMenuSeen = false;
                backingAlertsSeen = false;
                backingPanel.Clear();
                backingMenu.Clear();
                if (!hoverSetThisFrame)
                {
                    hoverTitle = null;
                }
                hoverSetThisFrame = false;
            }
            // Kept in unscaled screen pixels; window-space maths below divides it by the window's
            // scale.
            screenMouse = Event.current.mousePosition;
            // Main attach point for rendering
            if ((Object)Player.m_localPlayer == (Object)null || !modEnabled.Value)
            {
                return;
            }
            // Resize and scroll drags are serviced before the follow-HUD and menu checks, so they
            // keep tracking even on events where the windows are skipped.
            HandleResizeDrag();
            HandleScrollDrag();
            // Rebuilt on every event; with no alerts the list stays empty and nothing below cuts
            // windows by alerts or raises the alert window.
            alertScreenRects.Clear();
            if (alerts.Count > 0)
            {
                EnsureStyles();
                DrawAlerts();
            }
            if (mapCloseButton.Value)
            {
                DrawMapCloseButton();
            }
            // Alerts and the map close button are still drawn when the vanilla HUD is hidden; the
            // panel, cards and menu are not.
            if (followVanillaHud.Value && !VanillaHudVisible())
            {
                return;
            }
            DrawLookInviteHint();
            // While the game menu is open, mouse and scroll events stop here so they never reach
            // the windows, but repaint still draws them.
            if (Menu.IsVisible() && (Event.current.isMouse || Event.current.type == EventType.ScrollWheel))
            {
                return;
            }
            // Key events end here, so windows never react to key presses.
            if (Event.current.isKey)
            {
                return;
            }
            DrawVanillaHudTooltip();
            DrawExtraSlotsFrame();
            long self = Own;
            // Each entry pairs a peer id with a name; card keys and saved card positions use the
            // name.
            List<KeyValuePair<long, string>> members = Members(self);
            panelMemberCount = members.Count;
            // The panel needs at least one member, and it is hidden on the large map unless
            // showPanelOnMap is set.
            bool panel = showPanel.Value && members.Count > 0 && (showPanelOnMap.Value || !LargeMapOpen());
            bool menu = showMenu.Value && MenuOnScreen;
            if (!panel && !menu)
            {
                // Clearing lastVisible means the next mouse-down hit test finds nothing to raise
                // or claim.
                lastVisible.Clear();
                return;
            }
            EnsureStyles();
            float panelScale = EffectiveScale();
            float menuScale = MenuScaleNow;
            curPanelScale = panelScale;
            curMenuScale = menuScale;
            // Columns are recomputed only on Layout, so the Layout and Repaint passes of one frame
            // work with the same columns.
            if (menu && Event.current.type == EventType.Layout)
            {
                UpdateMenuColumns();
            }
            panelTargetHeight = panelNaturalHeight;
            menuTargetHeight = MenuHeightNow(MenuBackingKey());
            // A press-claim a frame after mouseup would ghost-drag the next window
            if (Event.current.rawType == EventType.MouseDown || Event.current.rawType == EventType.MouseUp)
            {
                dragRawKey = null;
                pressedKey = null;
                manualKey = null;
                manualMoving = false;
            }
            // If a claim is still set on repaint while the left button is no longer down, the
            // release was not seen here, so the claim is dropped to avoid a stuck drag.
            if (Event.current.type == EventType.Repaint && (pressedKey != null || dragRawKey != null || manualKey != null || manualMoving) && !LeftMouseHeld())
            {
                dragRawKey = null;
                pressedKey = null;
                manualKey = null;
                manualMoving = false;
            }
            // GUI.Window only lifts windows to top on click; hit-test ourselves first
            if (Event.current.rawType == EventType.MouseDown)
            {
                // lastVisible is in draw order with the topmost window last, so scanning from the
                // end finds the top window; only its uncovered pieces are tested, so a click on a
                // covered part falls through to the window that is actually showing there.
                for (int i = lastVisible.Count - 1; i >= 0; i--)
                {
                    if (lastVisible[i].Value.Any(r => r.Contains(screenMouse)))
                    {
                        BringToTop(lastVisible[i].Key);
                        pressedKey = lastVisible[i].Key;
                        // A manual drag is armed only for the left button, with windows unlocked
                        // and the inventory open; the mouse position at the press is the origin
                        // for ManualDragStep.
                        if (Event.current.button == 0 && !lockWindows.Value && InventoryGui.IsVisible())
                        {
                            manualKey = lastVisible[i].Key;
                            manualMouse = screenMouse;
                            manualStartSet = false;
                            manualMoving = false;
                        }
                        break;
                    }
                }
            }
            ResolveDefaultPositions(menuScale);
            List<WinEntry> wins = new List<WinEntry>();
            if (panel)
            {
                if (panelLinked.Value)
                {
                    // Config positions are in screen pixels, so they are divided by the scale into
                    // window space and clamped on screen. Example: scale 2, screen width 1920,
                    // panel width 300 gives maxX = 960 - 300 = 660; a saved x of 1500 becomes 750
                    // and is clamped to 660.
                    float maxX = Mathf.Max(0f, (Screen.width / panelScale) - panelNaturalWidth);
                    // At least 20 units of height are kept on screen for the clamp, even when the
                    // target height is smaller.
                    float maxY = Mathf.Max(0f, (Screen.height / panelScale) - Mathf.Max(20f, panelTargetHeight));
                    Rect pr = new Rect(Mathf.Clamp(panelX.Value / panelScale, 0f, maxX), Mathf.Clamp(panelY.Value / panelScale, 0f, maxY), panelNaturalWidth, panelTargetHeight);
                    panelRect = pr;
                    wins.Add(new WinEntry { Key = "panel", Id = WindowId, Rect = pr, BaseRect = pr, Scale = panelScale, Func = DrawWindow });
                }
                else
                {
                    // Unlinked mode gives each member a window id of CardWindowBase plus its
                    // index; cardWindows maps that id back to the member so the shared
                    // DrawCardWindow knows whom it draws.
                    cardWindows.Clear();
                    for (int mi = 0; mi < members.Count; mi++)
                    {
                        string pk = members[mi].Value;
                        if (!cardHeights.TryGetValue(pk, out float ch))
                        {
                            // A card with no measured height yet falls back to InviteTimeout as
                            // its height.
                            ch = InviteTimeout;
                        }
                        Vector2 cp = CardPosition(pk, mi, panelScale);
                        Rect cr = new Rect(Mathf.Clamp(cp.x / panelScale, 0f, Mathf.Max(0f, Screen.width / panelScale - PanelWidth)), Mathf.Clamp(cp.y / panelScale, 0f, Mathf.Max(0f, Screen.height / panelScale - ch)), PanelWidth, ch);
                        int cid = CardWindowBase + mi;
                        cardWindows[cid] = members[mi];
                        // The "card:" prefix is five characters long, which is what Substring(5)
                        // strips when a card position is saved.
                        wins.Add(new WinEntry { Key = "card:" + pk, Id = cid, Rect = cr, BaseRect = cr, Scale = panelScale, Func = DrawCardWindow });
                    }
                }
            }
            if (menu)
            {
                // Rect carries the slide offset and BaseRect does not, so positions saved from a
                // drag leave the slide out.
                Rect base0 = MenuBaseRect(menuScale, menuTargetHeight);
                Vector2 slide = MenuSlideOffset(base0, menuScale);
                // The last menu geometry is recorded only on Repaint, so it matches what was
                // actually drawn.
                if (Event.current.type == EventType.Repaint)
                {
                    lastMenuBase = base0;
                    lastMenuScale = menuScale;
                    lastMenuSlide = slide;
                    lastMenuValid = true;
                }
                Rect mr = new Rect(base0.x + slide.x, base0.y + slide.y, base0.width, base0.height);
                menuRect = mr;
                wins.Add(new WinEntry { Key = "menu", Id = MenuWindowId, Rect = mr, BaseRect = base0, Scale = menuScale, Func = DrawMenu });
            }
            Rect chestRect = default;
            // "Off" disables container handling; when no container rect is found the rect is
            // reset, so no stale value cuts or pushes windows.
            bool chestMove = chestOverlap.Value != "Off" && ContainerScreenRect(out chestRect);
            if (!chestMove)
            {
                chestRect = default;
            }
            // Avoidance works on the entries themselves, so any move it makes to Rect carries into
            // the overlap tests and GUI.Window calls below, while BaseRect keeps the unmoved
            // position.
            if (avoidVanillaHud.Value && VanillaHudBlock(out Rect hud))
            {
                foreach (WinEntry w in wins)
                {
                    AvoidHud(w, hud);
                }
            }
            if (chestMove && chestOverlap.Value == "MoveAside")
            {
                foreach (WinEntry w in wins)
                {
                    AvoidRect(w, chestRect);
                }
            }
            // The container rect cuts windows only when it is drawn above them; in that case it is
            // also published through chestScreenRect.
            bool chestOnTop = chestMove && ChestOnTop;
            if (Event.current.type == EventType.Repaint)
            {
                foreach (WinEntry w in wins)
                {
                    if (w.Key == "menu")
                    {
                        // The menu counts as drawn aside when avoidance left its Rect off its
                        // BaseRect and its progress has reached 1.
                        menuDrawnAside = w.Rect != w.BaseRect && menuProgress >= 1f;
                    }
                }
            }
            chestScreenRect = chestOnTop ? chestRect : default;
            // Snap targets against the vanilla HUD are refreshed during drags and once per Layout,
            // not on every event.
            if (manualMoving || dragRawKey != null || Event.current.type == EventType.Layout)
            {
                UpdateVanillaSnap();
            }
            foreach (WinEntry w in wins)
            {
                // zOrder persists across events; a new menu key goes on top and every other new
                // key goes to the bottom, so the menu starts above the panel and cards until
                // BringToTop reorders them.
                if (!zOrder.Contains(w.Key))
                {
                    if (w.Key == "menu")
                    {
                        zOrder.Add(w.Key);
                    }
                    else
                    {
                        zOrder.Insert(0, w.Key);
                    }
                }
            }
            // After sorting, index 0 is the bottom window and the last entry is the top one.
            wins.Sort((a, b) => zOrder.IndexOf(a.Key).CompareTo(zOrder.IndexOf(b.Key)));
            lastVisible.Clear();
            menuScreenKnown = false;
            bool vanillaTooltip = VanillaTooltipRect(out Rect hoverR);
            for (int i = 0; i < wins.Count; i++)
            {
                WinEntry w = wins[i];
                Rect sr = ScaledRect(w.Rect, w.Scale);
                List<Rect> visible = new List<Rect> { sr };
                // A window being pressed or dragged is cut only by alerts and is never marked
                // Covered, so it stays a real GUI.Window and keeps receiving drag events; an alert
                // cut goes through ChestCut instead.
                bool drag = dragRawKey == w.Key || pressedKey == w.Key;
                if (drag)
                {
                    foreach (Rect al in alertScreenRects)
                    {
                        if (sr.Overlaps(al))
                        {
                            w.ChestCut = true;
                            visible = SubtractRect(visible, al);
                        }
                    }
                    w.Pieces = visible;
                    if (w.Key == "menu") { menuScreenRect = sr; menuScreenKnown = true; }
                    winRects[w.Id] = w.Rect;
                    winScales[w.Id] = w.Scale;
                    winZ[w.Id] = i;
                    lastVisible.Add(new KeyValuePair<string, List<Rect>>(w.Key, visible));
                    continue;
                }
                // The container cut uses ChestCut, so the window is still a real GUI.Window; cuts
                // by alerts, the vanilla tooltip or higher windows set Covered.
                if (chestOnTop && sr.Overlaps(chestRect))
                {
                    w.ChestCut = true;
                    visible = SubtractRect(visible, chestRect);
                }
                foreach (Rect al in alertScreenRects)
                {
                    if (sr.Overlaps(al))
                    {
                        w.Covered = true;
                        visible = SubtractRect(visible, al);
                    }
                }
                if (vanillaTooltip && sr.Overlaps(hoverR))
                {
                    w.Covered = true;
                    visible = SubtractRect(visible, hoverR);
                }
                // Entries after i in the sorted list are above this one, so their screen rects are
                // subtracted from its visible pieces.
                for (int j = i + 1; j < wins.Count; j++)
                {
                    Rect below = ScaledRect(wins[j].Rect, wins[j].Scale);
                    if (sr.Overlaps(below))
                    {
                        w.Covered = true;
                        visible = SubtractRect(visible, below);
                    }
                }
                w.Pieces = visible;
                if (w.Key == "menu") { menuScreenRect = sr; menuScreenKnown = true; }
                winRects[w.Id] = w.Rect;
                winScales[w.Id] = w.Scale;
                winZ[w.Id] = i;
                lastVisible.Add(new KeyValuePair<string, List<Rect>>(w.Key, visible));
            }
            if (Event.current.type == EventType.Repaint)
            {
                // Recorded on Repaint so the next frame can tell which backing keys were actually
                // drawn.
                drawnPanelKey = PanelBackingKey();
                drawnMenuKey = MenuBackingKey();
            }
            // The caller's matrix is restored after all scaled drawing.
            Matrix4x4 baseMatrix = GUI.matrix;
            foreach (WinEntry w in wins)
            {
                // Each window is drawn in its own space under a uniform scale, so its Rect is
                // multiplied by Scale on screen.
                GUI.matrix = Matrix4x4.Scale(new Vector3(w.Scale, w.Scale, 1f));
                if (w.Key == "menu")
                {
                    UpdateMenuBackground();
                }
                // Covered windows skip GUI.Window entirely: they get no IMGUI input and are
                // painted only on Repaint, clipped to their pieces, but a manual drag already
                // claimed on them still advances.
                if (w.Covered)
                {
                    if (Event.current.type == EventType.Repaint)
                    {
                        DrawClipped(w);
                    }
                    if (manualKey == w.Key && !otherUiOnTop)
                    {
                        ManualDragStep(w, wins);
                    }
                    continue;
                }
                GUI.WindowFunction func = w.Func;
                if (w.ChestCut)
                {
                    // The substitute draw function passes this entry to DrawChestCut, so only its
                    // uncut pieces are painted.
                    WinEntry cut = w;
                    func = id =>
                    {
                        DrawChestCut(cut, id);
                        return;
                    };
                }
                // The returned rect differs from w.Rect only when the window function dragged the
                // window.
                Rect result = GUI.Window(w.Id, w.Rect, func, GUIContent.none, GUIStyle.none);
                if (otherUiOnTop)
                {
                    // While other UI is on top, windows are pushed to the back and no drag or move
                    // is handled.
                    GUI.BringWindowToBack(w.Id);
                    continue;
                }
                if (manualKey == w.Key)
                {
                    ManualDragStep(w, wins);
                    continue;
                }
                // On the first moved event the offset from the mouse to the window corner is
                // stored in window space; later positions come from the current mouse minus that
                // offset, not from the returned rect. Example: scale 2, mouse (400,300), result
                // (150,100) gives dragRaw (50,50); with the mouse at (420,300), raw is (160,100).
                if (result.x != w.Rect.x || result.y != w.Rect.y)
                {
                    configDirty = true;
                    BringToTop(w.Key);
                    if (dragRawKey != w.Key)
                    {
                        dragRawKey = w.Key;
                        dragRaw = (screenMouse / w.Scale) - new Vector2(result.x, result.y);
                    }
                    Vector2 raw = (screenMouse / w.Scale) - dragRaw;
                    result = SnapToOthers(w, new Rect(raw.x, raw.y, result.width, result.height), wins);
                    // The move is applied to BaseRect so avoidance and slide shifts are not saved,
                    // then multiplied by the scale back into config screen pixels.
                    float bx = w.BaseRect.x + result.x - w.Rect.x;
                    float by = w.BaseRect.y + result.y - w.Rect.y;
                    if (w.Key == "panel")
                    {
                        panelX.Value = bx * panelScale;
                        panelY.Value = by * panelScale;
                    }
                    else if (w.Key == "menu")
                    {
                        menuX.Value = bx * menuScale;
                        menuY.Value = by * menuScale;
                    }
                    else
                    {
                        SetCardPos(w.Key.Substring(5), new Vector2(bx * panelScale, by * panelScale));
                    }
                }
            }
            if (alertScreenRects.Count > 0 && !otherUiOnTop)
            {
                // Keeps the alert window above every HUD window that was just drawn.
                GUI.BringWindowToFront(AlertWindowId);
            }
            if (panel && showTooltips.Value)
            {
                // The tooltip uses the panel's scale, so it lines up with the panel and cards.
                GUI.matrix = Matrix4x4.Scale(new Vector3(panelScale, panelScale, 1f));
                DrawTooltipWindow(panelScale);
            }
            DrawHintWindow();
            GUI.matrix = baseMatrix;
            // Drawn after the matrix is restored; the menu scale is passed in instead.
            DrawGamepadKeyHint(menuScale);
            // Config is written once on release rather than on every drag event.
            if (configDirty && Event.current.rawType == EventType.MouseUp)
            {
                Config.Save();
                configDirty = false;
            }
        }
        /// <summary>
        /// Moves a window grabbed while the inventory is open. The first call records the start
        /// rect; the move begins only on a drag event once the mouse has moved more than 4 pixels
        /// (squared length over 16) and no other control, scroll or resize is active, and then
        /// follows the mouse until the claims are reset.
        /// </summary>
        private void ManualDragStep(WinEntry w, List<WinEntry> wins)
        {
            if (!manualStartSet)
            {
                manualStart = w.Rect;
                manualStartSet = true;
            }
            Vector2 delta = screenMouse - manualMouse;
            // Checked only before the move starts; once manualMoving is set, a busy control no
            // longer stops it.
            bool free = GUIUtility.hotControl == 0 && activeScroll == null && !panelResize.Active && !menuResize.Active;
            if (Event.current.rawType != EventType.MouseDrag)
            {
                return;
            }
            if (!manualMoving && (!free || !(delta.sqrMagnitude > 16f)))
            {
                return;
            }
            manualMoving = true;
            dragRawKey = w.Key;
            BringToTop(w.Key);
            // The scale floor keeps the division finite. Example: scale 1.5 and a 30 pixel mouse
            // delta move the window 20 units.
            float s = Mathf.Max(0.1f, w.Scale);
            Rect result = new Rect(manualStart.x + (delta.x / s), manualStart.y + (delta.y / s), w.Rect.width, w.Rect.height);
            result = SnapToOthers(w, result, wins);
            float bx = w.BaseRect.x + result.x - w.Rect.x;
            float by = w.BaseRect.y + result.y - w.Rect.y;
            if (w.Key == "panel")
            {
                panelX.Value = bx * s;
                panelY.Value = by * s;
            }
            else if (w.Key == "menu")
            {
                menuX.Value = bx * s;
                menuY.Value = by * s;
            }
            else
            {
                SetCardPos(w.Key.Substring(5), new Vector2(bx * s, by * s));
            }
            configDirty = true;
            // Using the event stops the inventory and other controls from acting on the same drag.
            Event.current.Use();
        }

        /// <summary>
        /// True only with a pending invite, the mod on, a local player, no menu, text entry or
        /// large map, and not inventory-plus-gamepad; it then needs a gamepad or a bound key.
        /// </summary>
        private bool InviteKeysActive
        {
            get
            {
                if (pendingInvite == null || !modEnabled.Value || (Object)Player.m_localPlayer == (Object)null)
                {
                    return false;
                }
                if (Menu.IsVisible() || TypingInText() || LargeMapOpen())
                {
                    return false;
                }
                if (InventoryGui.IsVisible() && GamepadInUse())
                {
                    return false;
                }
                return GamepadInUse() || inviteLookKey.Value.MainKey != KeyCode.None;
            }
        }
        /// <summary>
        /// True while a recently used invite key should be kept from the inventory: any further
        /// press or release with the inventory open pushes the swallow end out, and once it lapses
        /// it is reset to -1. Without a swallow window, it reports the key pressed or released
        /// while invite keys are active in the inventory.
        /// </summary>
        private bool InviteKeyHeldInInventory()
        {
            if (inviteSwallowUntil > 0f && InventoryGui.IsVisible())
            {
                KeyboardShortcut held = inviteLookKey.Value;
                if (held.MainKey != KeyCode.None && (held.IsPressed() || held.IsUp()))
                {
                    inviteSwallowUntil = Time.unscaledTime + VanillaOpacity;
                }

                if (Time.unscaledTime < inviteSwallowUntil)
                {
                    return true;
                }

                inviteSwallowUntil = -1f;
            }
            if (!InventoryGui.IsVisible() || !InviteKeysActive)
            {
                return false;
            }
            KeyboardShortcut sc = inviteLookKey.Value;
            return sc.MainKey != KeyCode.None && (sc.IsPressed() || sc.IsUp());
        }
        private string InviteKeyHint()
        {
            // Both language variants are passed to Tr, and the same key text fills both
            // placeholders.
            return string.Format(Tr("[{0}] accept · hold [{0}] decline", "[{0}] annehmen · [{0}] halten ablehnen"), LookInviteKeyText());
        }
        /// <summary>
        /// On a gamepad the label is the localized use key, or "A" if localization fails or returns
        /// the raw token; a localization exception leaves "A" in place.
        /// </summary>
        private string VanillaKeyTag()
        {
            string label = inviteLookKey.Value.ToString();
            if (GamepadInUse())
            {
                label = "A";
                try
                {
                    if ((object)Localization.instance != null)
                    {
                        string use = Localization.instance.Localize("$KEY_Use");
                        if (!string.IsNullOrEmpty(use) && use != "$KEY_Use")
                        {
                            label = use;
                        }
                    }
                }
                catch
                {
                }
            }
            string tag = "[<color=yellow><b>" + label + "</b></color>]";
            // When the label is a sprite tag, the two replacements strip the brackets and the
            // colour and bold wrappers, so only the sprite remains.
            return tag.Replace("[<color=yellow><b><sprite=", "<sprite=").Replace("\"></b></color>]", "\">");
        }
        /// <summary>
        /// Tap and hold on one key: a press records its time, a hold of InviteDeclineHold declines,
        /// and a release before that accepts. inviteKeyDownTime of -1 means no press is being
        /// tracked.
        /// </summary>
        private void UpdateInviteKeys()
        {
            if (pendingInvite != null)
            {
                string hint = InviteKeyHint() + " · " + Tr("or in the inventory", "oder im Inventar");
                foreach (Alert a in alerts)
                {
                    // Keeps the invite alert's subtitle in step with the current key text.
                    if (a.Key == InviteAlertKey) { a.Sub = hint; }
                }
            }
            if (!InviteKeysActive)
            {
                inviteKeyDownTime = -1f;
                return;
            }
            bool gamepad = GamepadInUse();
            KeyboardShortcut k = inviteLookKey.Value;
            bool down = gamepad ? ZInput.GetButtonDown("JoyUse") : (k.MainKey != KeyCode.None && k.IsDown());
            bool held = gamepad ? ZInput.GetButton("JoyUse") : (k.MainKey != KeyCode.None && k.IsPressed());
            if (down)
            {
                inviteKeyDownTime = Time.time;
            }
            // A release with no recorded press does nothing, so a key already down when the invite
            // arrived cannot accept it.
            if (inviteKeyDownTime < 0f)
            {
                return;
            }
            if (held)
            {
                if (Time.time - inviteKeyDownTime >= InviteDeclineHold)
                {
                    inviteKeyDownTime = -1f;
                    SwallowInviteKey();
                    DeclineInvite();
                }
                return;
            }
            // Reaching here means a recorded press is no longer held, which is a tap: accept.
            inviteKeyDownTime = -1f;
            SwallowInviteKey();
            AcceptInvite();
        }
        /// <summary>
        /// Swallowing only matters with the inventory open, so the key press does not also act
        /// there.
        /// </summary>
        private void SwallowInviteKey()
        {
            if (InventoryGui.IsVisible())
            {
                inviteSwallowUntil = Time.unscaledTime + 0.4f;
            }
        }
        /// <summary>
        /// Two modes: with a pending invite it marks the player being looked at as the one to
        /// accept from if the name matches the sender; otherwise it shows an invite prompt for the
        /// player being looked at and sends the invite when the key goes down.
        /// </summary>
        private void UpdateLookInvite()
        {
            // Cleared on every call, so the prompt vanishes as soon as the aim leaves the player.
            lookTarget = null;
            lookAccept = false;
            if (InviteKeysActive)
            {
                Player me = Player.m_localPlayer;
                Player t = (me != null) ? LookedAtPlayer(me) : null;
                if (t != null && t.GetPlayerName() == pendingInvite.Name)
                {
                    lookTarget = t;
                    lookName = pendingInvite.Name;
                    lookPeer = pendingInvite.Leader;
                    lookAccept = true;
                }
                // With invite keys active, no new invite can start while one is pending.
                return;
            }
            KeyboardShortcut key = inviteLookKey.Value;
            bool gamepad = GamepadInUse();
            if ((key.MainKey == KeyCode.None && !gamepad) || !modEnabled.Value)
            {
                return;
            }
            Player local = Player.m_localPlayer;
            if (local == null || InventoryGui.IsVisible() || Menu.IsVisible() || TypingInText() || LargeMapOpen() || VanillaHoverBusy(local))
            {
                return;
            }
            // Only a player with no group, or its leader, can invite.
            if (group != null && group.Leader != Own)
            {
                return;
            }
            Player target = LookedAtPlayer(local);
            if (target == null)
            {
                return;
            }
            string name = target.GetPlayerName();
            long peer = 0L;
            // Names are mapped to peer ids by exact match; the first match other than self wins,
            // and 0 means none was found.
            foreach (KeyValuePair<long, string> kv in OnlinePlayers())
            {
                if (kv.Value == name && kv.Key != Own)
                {
                    peer = kv.Key;
                    break;
                }
            }
            // Players already in the group get no prompt.
            if (peer == 0L || (group != null && group.Find(peer) != null))
            {
                return;
            }
            lookTarget = target;
            lookPeer = peer;
            lookName = name;
            // The invite is sent only when the cooldown toward this peer has run out; the prompt
            // still shows while it is waiting.
            if ((gamepad ? ZInput.GetButtonDown("JoyUse") : (key.MainKey != KeyCode.None && key.IsDown())) && OutgoingRemaining(peer) <= 0f)
            {
                Invite(peer, name);
            }
        }
        private bool GamepadInUse()
        {
            // Any exception from the input query counts as no gamepad.
            try
            {
                return gamepadSupport.Value && ZInput.IsGamepadActive();
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// For a gamepad it returns plain localized text as is; for markup it takes the name="..."
        /// attribute and strips the listed prefixes in order. Example: "Joy_B" loses "Joy" and then
        /// "_" to give "B". Names longer than 8 characters, empty names or failures give "X".
        /// </summary>
        private string LookInviteKeyText()
        {
            if (GamepadInUse())
            {
                try
                {
                    if ((object)Localization.instance != null)
                    {
                        string glyph = Localization.instance.Localize("$KEY_Use");
                        if (!string.IsNullOrEmpty(glyph) && glyph != "$KEY_Use")
                        {
                            if (glyph.IndexOf('<') < 0)
                            {
                                return glyph;
                            }
                            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(glyph, "name=\"([^\"]+)\"");
                            if (m.Success)
                            {
                                string name = m.Groups[1].Value;
                                foreach (string pre in new[] { "Joy", "joy", "Button", "button", "_" })
                                {
                                    if (name.StartsWith(pre) && name.Length > pre.Length)
                                    {
                                        name = name.Substring(pre.Length);
                                    }
                                }
                                if (name.Length > 0 && name.Length <= 8)
                                {
                                    return name;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                return "X";
            }
            return inviteLookKey.Value.ToString();
        }
        /// <summary>
        /// True when vanilla shows hover text for something the player aims at, so the invite
        /// prompt does not compete with it. The reflected method is looked up once and cached; if
        /// it is missing, this always returns false.
        /// </summary>
        private static bool VanillaHoverBusy(Player me)
        {
            if (!hoverObjectLooked)
            {
                hoverObjectMethod = AccessTools.Method(typeof(Player), "GetHoverObject");
                hoverObjectLooked = true;
            }
            if (hoverObjectMethod == null)
            {
                return false;
            }
            try
            {
                GameObject hov = hoverObjectMethod.Invoke(me, null) as GameObject;
                if (hov == null || hov.GetComponentInParent<Player>() != null)
                {
                    return false; // another player: lookTarget covers it
                }
                Hoverable h = hov.GetComponentInParent<Hoverable>();
                return h != null && !string.IsNullOrEmpty(h.GetHoverText());
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// First casts a centre-screen ray: own colliders are skipped, and the nearest other hit is
        /// returned only if it is a player within LookInviteRange; any other first hit ends the ray
        /// test.
        /// </summary>
        private static Player LookedAtPlayer(Player me)
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return null;
            }
            RaycastHit[] all = Physics.RaycastAll(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), InviteTimeout, ~0, QueryTriggerInteraction.Ignore);
            // RaycastAll results are not ordered, so they are sorted nearest first.
            Array.Sort(all, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in all)
            {
                if (h.collider == null)
                {
                    continue;
                }
                Player p = h.collider.GetComponentInParent<Player>();
                if (p == me)
                {
                    continue; // own torso sits on the ray
                }
                if (p != null && Vector3.Distance(p.transform.position, me.transform.position) <= LookInviteRange)
                {
                    return p;
                }

                break;
            }
            // Falls back to the screen's aspect when the camera reports zero height; Max(1) avoids
            // dividing by zero.
            float aspect = cam.pixelHeight > 0 ? (float)cam.pixelWidth / cam.pixelHeight : (float)Screen.width / Mathf.Max(1, Screen.height);
            Player best = null;
            float bestDist = float.MaxValue;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == me)
                {
                    continue;
                }
                Vector3 pos = p.transform.position;
                if (Vector3.Distance(pos, me.transform.position) > LookInviteRange)
                {
                    continue;
                }
                // Points at each configured height above the player's position are projected; the
                // closest within 0.035 of the centre wins. Example: aspect 1.778 and viewport
                // (0.51,0.52) give d of about 0.027, which counts.
                foreach (float height in lookNameHeights)
                {
                    Vector3 vp = cam.WorldToViewportPoint(pos + Vector3.up * height);
                    if (vp.z <= 0f)
                    {
                        continue;
                    }
                    float d = new Vector2((vp.x - 0.5f) * aspect, vp.y - 0.5f).magnitude;
                    if (d < 0.035f && d < bestDist)
                    {
                        bestDist = d;
                        best = p;
                    }
                }
            }
            // The fallback pick must also pass InSight, so players behind cover are not chosen.
            return best != null && InSight(cam, me, best) ? best : null;
        }
        /// <summary>
        /// Returns null when nothing is targeted; otherwise the name plus either accept and decline
        /// lines, a wait in seconds rounded up (2.1 shows 3), or the invite line.
        /// </summary>
        private string LookInviteHoverText()
        {
            if (lookTarget == null)
            {
                return null;
            }
            string label = VanillaKeyTag();
            if (lookAccept)
            {
                return lookName + "\n" + label + " " + T("Annehmen", "Accept") + "\n" + label + " " + Tr("Decline (hold)", "Ablehnen (halten)");
            }
            float wait = OutgoingRemaining(lookPeer);
            if (wait > 0f)
            {
                return lookName + "\n" + string.Format(T("Wartet {0}s", "Waiting {0}s"), Mathf.CeilToInt(wait));
            }
            return lookName + "\n" + label + " " + T("Einladen", "Invite");
        }
    }
}
