using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GroupHUD;

public partial class GroupHUDPlugin : BaseUnityPlugin {
    private void DrawMapCloseButton() {
        if (!LargeMapOpen()) return;
        // The warning is logged only once, not every frame.
        if (setMapModeMethod == null) {
            if (!mapReflectionWarned) {
                mapReflectionWarned = true;
                Logger.LogWarning("Minimap.SetMapMode not found – X on the map disabled.");
            }
            return;
        }
        EnsureStyles();
        mapCloseStyle ??= new GUIStyle(collapseButtonStyle) { fontSize = 16 };
        // scale with the screen height rather than the game's own UI scale
        float gs = Mathf.Max(0.5f, Screen.height / 1080f);
        bool huge = LargeMapScreenRect(out Rect mapRect);
        Matrix4x4 prev = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(gs, gs, 1f));
        // Without a known map rect, the button sits a fixed inset from the screen's top-right
        // corner.
        float mx = huge ? mapRect.xMax / gs : Screen.width / gs - 40f;
        float my = huge ? mapRect.y / gs : 40f;
        const float bs = 28f;
        Rect r = new(mx - bs - 10f, my + 10f + 52f, bs, bs);
        DrawCard(r, 0.75f);
        // Queued so the map isn't closed in the middle of the IMGUI pass.
        if (GUI.Button(r, "X", mapCloseStyle)) uiActions.Enqueue(CloseLargeMap);
        // The tooltip is drawn only in the Repaint pass while the cursor is over the button.
        if (r.Contains(Event.current.mousePosition) && Event.current.type == EventType.Repaint) {
            string tip = ClickOnly(Tr("close the map", "Karte schließen"), null);
            float tw = Mathf.Ceil(distanceStyle.CalcSize(new GUIContent(tip)).x) + 12f;
            Rect tr = new(r.xMax - tw, r.yMax + 6f, tw, 20f);
            DrawCard(tr, 0.9f);
            GUI.Label(new Rect(tr.x + 6f, tr.y, tw - 12f, 20f), tip, distanceStyle);
        }
        // The matrix must be restored, or later GUI code would inherit the scale.
        GUI.matrix = prev;
    }

    // The game's map fields, looked up once; a missing one stays null.
    private static void LookUpMap() {
        if (mapReflectionDone) return;
        mapReflectionDone = true;
        mapModeField = AccessTools.Field(typeof(Minimap), "m_mode");
        mapImageLargeField = AccessTools.Field(typeof(Minimap), "m_mapImageLarge");
        largeRootField = AccessTools.Field(typeof(Minimap), "m_largeRoot");
        setMapModeMethod = AccessTools.Method(typeof(Minimap), "SetMapMode");
    }

    // The large map is open when the map's mode is Large or, without that field, its large root is active.
    private static bool LargeMapOpen() {
        if (Minimap.instance == null) return false;
        LookUpMap();
        try {
            if (mapModeField != null) return mapModeField.GetValue(Minimap.instance).ToString() == "Large";
            Component root = largeRootField != null ? AsComponent(largeRootField.GetValue(Minimap.instance)) : null;
            return root != null && root.gameObject.activeInHierarchy;
        } catch { return false; }
    }

    // The large map image on screen (top-left origin); false when it can't be measured.
    private static bool LargeMapScreenRect(out Rect rect) {
        rect = default;
        LookUpMap();
        try {
            return Minimap.instance != null && mapImageLargeField != null
                && GuiRectOf(AsComponent(mapImageLargeField.GetValue(Minimap.instance)), out rect);
        } catch { return false; }
    }

    // Back to the small map, as the game's own map key does.
    private void CloseLargeMap() {
        if (Minimap.instance == null || setMapModeMethod == null) return;
        try {
            Type mode = setMapModeMethod.GetParameters()[0].ParameterType;
            setMapModeMethod.Invoke(Minimap.instance, new[] { Enum.Parse(mode, "Small") });
        } catch (Exception e) { Logger.LogWarning("Closing the map failed: " + e.Message); }
    }

    // ────────── alerts (deaths, low health, …) ──────────

    private void ShowAlert(string text, float seconds) {
        ShowAlert(text, seconds, WarnRed, null, null);
    }

    // an optional second line in a smaller font; a key replaces an earlier alert with the same key
    private void ShowAlert(string text, float seconds, Color color, string sub, string key, bool pulse = true) {
        // Matching text is replaced as well as a matching key, so the same message never stacks.
        alerts.RemoveAll(a => a.Text == text || (key != null && a.Key == key));
        alerts.Add(new Alert {
            Text = text, Sub = sub, Key = key, Color = color,
            Until = Time.time + seconds, Pulse = pulse
        });

        // Alerts are appended at the end, so index 0 is the oldest. The stack keeps at most 4
        // entries.
        if (alerts.Count > 4) alerts.RemoveAt(0);
    }

    // drop a keyed alert (the low-health one once the member pops back up)
    private void RemoveAlert(string key) => alerts.RemoveAll(a => a.Key == key);

    private void DrawAlerts() {
        // During a drag, banners are kept alive so they don't expire under the cursor. After
        // release they get a 1.5-second grace period and the new position is saved.
        if (alertDragging) {
            if (Event.current.rawType == EventType.MouseUp || !LeftMouseHeld()) {
                alertDragging = false;
                foreach (Alert held in alerts) held.Until = Mathf.Max(held.Until, Time.time + 1.5f);
                Config.Save();
            } else {
                // Hold the banner in place until the mouse is released.
                foreach (Alert held in alerts) held.Until = Mathf.Max(held.Until, Time.time + 1f);
            }
        }

        // Expiry runs after the drag extension above, so held banners survive this frame.
        alerts.RemoveAll(a => Time.time > a.Until);
        if (alerts.Count == 0) return;

        if (alertStyle == null) {
            alertStyle = new GUIStyle(nameStyle) { fontSize = 14, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            alertStyle.normal.textColor = WarnRed;
            alertShadowStyle = new GUIStyle(alertStyle);
            alertShadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
            alertSubStyle = new GUIStyle(alertStyle) { fontSize = 12 };
            alertSubStyle.normal.textColor = new Color(0.92f, 0.88f, 0.8f, 1f);
            alertSubShadowStyle = new GUIStyle(alertSubStyle);
            alertSubShadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
        }

        Matrix4x4 prev = GUI.matrix;
        // The scale is screen height over 1080, with a floor of 0.5. At 1440 it is 1.333; at 720
        // it is 0.667. Below 540 it stays at 0.5.
        float gs = Mathf.Max(0.5f, Screen.height / 1080f);
        GUI.matrix = Matrix4x4.Scale(new Vector3(gs, gs, 1f));
        float W = Screen.width / gs;
        // viewport position: x 0 = left edge … 1 = right edge, y is the top gap as a share of the screen height
        float top = Mathf.Clamp(alertPositionY.Value, 0f, 0.95f) * Screen.height / gs;
        float cx = Mathf.Clamp01(alertPositionX.Value) * W;

        // boxes in y-coordinates relative to the window, which itself sits at (0, top)
        List<KeyValuePair<Alert, Rect>> boxes = [];
        float y = top, maxW = 0f;
        const float lineH = 26f, padY = 4f;
        foreach (Alert a in alerts) {
            bool two = !string.IsNullOrEmpty(a.Sub);
            float w = alertStyle.CalcSize(new GUIContent(a.Text)).x;
            if (two) w = Mathf.Max(w, alertSubStyle.CalcSize(new GUIContent(a.Sub)).x);
            // the inventory look uses wider padding around the text
            bool solid = InventoryLookActive();
            float box = solid ? 30f : 24f;
            float bpad = solid ? 8f : padY;
            float bw = w + 2f * box;
            float bh = (two ? lineH + 18f : lineH) + 2f * bpad;
            boxes.Add(new KeyValuePair<Alert, Rect>(a, new Rect(0f, y - top, bw, bh)));
            maxW = Mathf.Max(maxW, bw);
            y += bh + 6f;
        }
        float total = y - top;
        // If the stack would run past the bottom of the screen, it moves up, but never above the
        // top edge.
        if (top + total > Screen.height / gs) top = Mathf.Max(0f, Screen.height / gs - total);

        // The window is kept on screen horizontally. When it is wider than the screen it is pinned
        // to x = 0.
        Rect area = new(Mathf.Clamp(cx - maxW / 2f, 0f, Mathf.Max(0f, W - maxW)), top, maxW, total);
        // the banner is drawn in its own window so it can be dragged
        Rect moved = GUI.Window(AlertWindowId, area, id => DrawAlertBoxes(boxes, maxW, area, gs), GUIContent.none, GUIStyle.none);
        // Hit rects are stored in unscaled screen pixels, so every value is multiplied by gs.
        if (!otherUiOnTop)
            foreach (KeyValuePair<Alert, Rect> entry in boxes)
                alertScreenRects.Add(new Rect((area.x + entry.Value.x) * gs, (area.y + entry.Value.y) * gs, entry.Value.width * gs, entry.Value.height * gs));
        // A moved window rect is only kept as the new position while the left button is held, so a
        // rect shifted by clamping alone is not saved.
        if (moved.x != area.x || moved.y != area.y) {
            // the window was dragged: store its new position
            if (LeftMouseHeld()) {
                alertDragging = true;
                // This stores the window centre and top as screen fractions, the inverse of
                // 100–101.
                alertPositionX.Value = Mathf.Clamp01((moved.x + maxW / 2f) / W);
                alertPositionY.Value = Mathf.Clamp(moved.y * gs / Screen.height, 0f, 0.95f);
            }
        }
        if (otherUiOnTop) GUI.BringWindowToBack(AlertWindowId); else GUI.BringWindowToFront(AlertWindowId);
        GUI.matrix = prev;
    }

    private void DrawAlertBoxes(List<KeyValuePair<Alert, Rect>> boxes, float areaW, Rect area, float gs) {
        bool solid = InventoryLookActive();
        // Per-frame work (the backing list, the blink frame) happens only in the Repaint pass, so
        // it runs once per frame and not once per event.
        bool capture = Event.current.type == EventType.Repaint;
        if (capture) { backingAlerts.Clear(); backingAlertsSeen = true; }
        foreach (KeyValuePair<Alert, Rect> entry in boxes) {
            Alert a = entry.Key;
            bool two = !string.IsNullOrEmpty(a.Sub);
            // Each box is centred within the widest box in the stack.
            Rect local = new((areaW - entry.Value.width) / 2f, entry.Value.y, entry.Value.width, entry.Value.height);
            // PingPong at double speed completes one rise and fall per second.
            float pulse = a.Pulse ? 0.8f + 0.2f * Mathf.PingPong(Time.time * 2f, 1f) : 1f;
            // fade out over the last half second
            float alpha = (Mathf.Clamp01((a.Until - Time.time) / 0.5f) * pulse);
            GUI.color = Fd(new Color(1f, 1f, 1f, alpha));
            if (!solid) DrawCard(local, 0.75f);
            else {
                if (capture)
                    // queue a backing card at the banner's screen position
                    backingAlerts.Add(new BackingItem { R = new Rect((area.x + local.x) * gs, (area.y + local.y) * gs, local.width * gs, local.height * gs), Alpha = alpha, Size = 1f, Block = true, Z = 1000 });
                if (SmoothFrame) DrawCard(local, 0f);
            }
            // The shared style's colour is changed per alert. The shadow styles are separate
            // copies, so they keep their black.
            alertStyle.normal.textColor = a.Color;
            // center the (one- or two-line) text block in its box
            float textBlock = two ? 44f : 26f;
            float textY = local.y + (local.height - textBlock) / 2f;
            Rect first = new(local.x, textY, local.width, two ? 24f : 26f);
            GUI.Label(new Rect(first.x + 1f, first.y + 1f, first.width, first.height), a.Text, alertShadowStyle);
            GUI.Label(first, a.Text, alertStyle);
            if (two) {
                Rect second = new(local.x, first.yMax, local.width, 20f);
                GUI.Label(new Rect(second.x + 1f, second.y + 1f, second.width, second.height), a.Sub, alertSubShadowStyle);
                GUI.Label(second, a.Sub, alertSubStyle);
            }
            // a blinking frame on the invite banner
            if (a.Key == InviteAlertKey && inviteFrameThickness.Value > 0
                && capture && Mathf.Repeat(Time.time, 1f) < 0.6f)
                DrawFrame(local, HoverYellow, Mathf.Min(inviteFrameThickness.Value, 8));
            // little × in the corner to close the banner without waiting for it to time out
            if (InventoryGui.IsVisible()) {
                alertCloseStyle ??= new GUIStyle(collapseButtonStyle) { fontSize = 11 };
                float m = solid ? 9f : 4f;
                Rect closeRect = new(local.xMax - m - 14f, local.y + m, 14f, 14f);
                Alert closing = a;
                // Removal is queued, not done here, so the alert list is not changed while this
                // frame is drawn from it.
                if (GUI.Button(closeRect, "×", alertCloseStyle)) uiActions.Enqueue(() => alerts.Remove(closing));
            }
            GUI.color = Fd(Color.white);
        }
        // The backing cards are applied once, after every banner of the frame has been queued.
        if (capture && solid) ApplyBacking();
        // the banner can be dragged while the inventory is open and windows aren't locked
        if (InventoryGui.IsVisible() && !lockWindows.Value) GUI.DragWindow();
    }

    // death and low-health banners per member; the own entry only counts when alone in the group
    private void CheckMemberAlerts() {
        if (group == null || Time.time < nextAlertCheck) return;
        // Member checks run at most twice a second, not every frame.
        nextAlertCheck = Time.time + 0.5f;
        long self = Own;
        bool alone = group.Members.Count == 1;
        foreach (GroupMember member in group.Members) {
            // The player's own entry is skipped unless the player is the only member of the group.
            if (member.Peer == self && !alone) continue;
            // Vitals older than 5 seconds, or with no maximum, are skipped. This also keeps the
            // division on 213 away from zero.
            if (!Received.TryGetValue(member.Peer, out Vitals v) || Time.time - v.LastUpdate > 5f || v.MaxHealth <= 0f) continue;

            bool dead = v.Health <= 0f;
            // A death is announced only on a change from alive to dead. A member with no earlier
            // entry (first reading, or already dead when joining) raises no banner.
            if (wasDead.TryGetValue(member.Peer, out bool wasDown) && dead && !wasDown && notifyDeath.Value) {
                string line = string.Format(T("{0} ist gestorben!", "{0} died!"), member.Name);
                // The low-health banner for this member is removed before the death banner goes
                // up, so the two are never shown together.
                RemoveAlert("low" + member.Peer);
                ShowAlert(line, 7f);
                if (alertsInChat.Value && Chat.instance != null)
                    Chat.instance.AddString("[" + T("Gruppe", "Group") + "] " + line);
            }

            wasDead[member.Peer] = dead;

            float fraction = v.Health / v.MaxHealth;
            float threshold = lowHealthWarning.Value;
            // wasAlert is only true once this member has a previous entry, so the first reading
            // never raises a warning. This keeps a member who is already low when first seen from
            // triggering a banner.
            bool wasAlert = wasLow.TryGetValue(member.Peer, out bool warnedAlready);
            // once below the threshold, the warning holds until health climbs 5% above it;
            // while it holds, the banner repeats at most every 4 seconds
            lowRepeat.TryGetValue(member.Peer, out float lastRead);
            // Hysteresis: once warned, the member stays "low" until health rises more than 5
            // points above the threshold. With a threshold of 0.25, the warning starts at 25% and
            // holds until health goes above 30%.
            bool belowLimit = !dead && threshold > 0f && (warnedAlready ? fraction <= threshold + 0.05f : fraction <= threshold);
            // The banner is raised on the first frame below the limit, then repeated at most every
            // 4 seconds while the member stays low.
            if (wasAlert && belowLimit && notifyLowHealth.Value
                && (!warnedAlready || Time.time - lastRead >= LowHealthRepeat)) {
                // The percentage is rounded up and never shown below 1. For example, 0.3% shows as
                // 1%, and 12.1% shows as 13%.
                ShowAlert(string.Format(T("{0} hat wenig Leben! ({1}%)", "{0} is low on health! ({1}%)"), member.Name,
                    Mathf.Max(1, Mathf.CeilToInt(fraction * 100f))), 2.5f, WarnRed, null, "low" + member.Peer);
                lowRepeat[member.Peer] = Time.time;
            }

            wasLow[member.Peer] = belowLimit;
        }
    }

    // a header line with a collapse toggle at its right end
    private void DrawHeaderRow(float x, float y, float w, string text, GUIStyle style, bool collapsed, Action toggle) {
        GUI.Label(new Rect(x, y, w - 26f - 4f, 22f), text, style);
        Rect r = new(x + w - 26f, y + 1f, 26f, 20f);
        if (GUI.Button(r, GUIContent.none, collapseButtonStyle)) uiActions.Enqueue(toggle);
        DrawLevelGlyph(r, collapsed ? 2 : 0);
        NavRegister(r, toggle);
    }

    private GUIStyle menuInviteStyle {
        get {
            if (menuInviteStyleCache == null) {
                menuInviteStyleCache = new GUIStyle(menuLabelStyle) { wordWrap = true };
                menuInviteStyleCache.normal.textColor = Gold;
            }
            return menuInviteStyleCache;
        }
    }

    // ────────── menu layout and sizing ──────────
    private bool MenuHorizontal => menuLayout.Value == "Horizontal";
    /// <summary>
    /// Each layout keeps its own width and height, so switching layouts doesn't overwrite the other
    /// layout's size.
    /// </summary>
    private ConfigEntry<float> MenuWidthEntry => MenuHorizontal ? menuWidthHorizontal : menuWidthVertical;
    private ConfigEntry<float> MenuHeightEntry => MenuHorizontal ? menuHeightHorizontal : menuHeightVertical;

    // the narrowest width the menu's content allows
    private float MenuMinWidth => MenuHorizontal
        ? (2f * MenuSidePad + menuColA + 20f + menuColB)
        : Mathf.Max(MenuWidth, 2f * MenuSidePad + Mathf.Max(menuColA, menuColB));
    private float MenuMaxWidth => MenuMinWidth + DefaultCardWidth;

    private float MenuCurrentWidth {
        get {
            // The collapsed menu always uses the fixed width, whatever is configured.
            if (menuCollapsed.Value) return MenuWidth;
            float set = MenuWidthEntry.Value;
            // A positive configured width is clamped to the content limits. Zero or less means an
            // automatic width.
            if (set > 0f) return Mathf.Clamp(set, MenuMinWidth, MenuMaxWidth);
            return MenuHorizontal
                ? (2f * MenuSidePad + 2f * Mathf.Max(menuColA, menuColB) + 20f)
                : Mathf.Max(MenuWidth, 2f * MenuSidePad + Mathf.Max(menuColA, menuColB));
        }
    }

    // splits the content width between the two columns
    private void MenuColumns(float W, out float a, out float b) {
        // Example: W = 400 with a side pad of 6 gives content 368 and a = 184. If menuColB is 230,
        // then 184 < 230, so a = max(menuColA, 138), and b takes the rest. With menuColA = 150, b
        // = 218, which is still under menuColB when space runs short.
        float content = W - 2f * MenuSidePad - 20f;
        a = Mathf.Floor(content / 2f);
        if (a < menuColA) a = menuColA;
        if (content - a < menuColB) a = Mathf.Max(menuColA, content - menuColB);
        b = content - a;
    }

    // for text wider than one line allows: the narrowest width at which it fits on two lines
    private static float BalancedWidth(string text, GUIStyle style, float oneLineMax) {
        float natural = style.CalcSize(new GUIContent(text)).x;
        string[] words = text.Split(' ');
        // Text that already fits, or a single word, is returned at its natural width, even if that
        // exceeds oneLineMax.
        if (natural <= oneLineMax || words.Length < 2) return natural;
        float narrowest = natural;
        // Every split at a space is tried. The result is the smallest width of the longer of the
        // two lines.
        for (int cut = 1; cut < words.Length; cut++) {
            string head = string.Join(" ", words, 0, cut);
            string tail = string.Join(" ", words, cut, words.Length - cut);
            narrowest = Mathf.Min(narrowest, Mathf.Max(style.CalcSize(new GUIContent(head)).x, style.CalcSize(new GUIContent(tail)).x));
        }
        return narrowest;
    }

    // width a member's HUD/Anführer/Entfernen buttons need (varies with the language)
    private float MemberButtonsWidth(bool leaderButtons) {
        float w = SmallButtonWidth("HUD");
        if (leaderButtons) {
            w += SmallButtonWidth(T("Anführer", "Leader"));
            w += SmallButtonWidth(T("Entfernen", "Kick"));
            w += 8f;  // the gaps between the three buttons
        }

        return w;
    }

    // sizes each column to its own content (column A: members, column B: other players online)
    private void UpdateMenuColumns() {
        long self = Own;
        float columnA = menuHeaderStyle.CalcSize(new GUIContent(MembersSummary())).x;
        if (group != null) {
            bool leader = group.Leader == self;
            foreach (GroupMember member in group.Members) {
                float nameWidth = menuLabelStyle.CalcSize(new GUIContent(member.Name + (member.Peer == self ? T(" (du)", " (you)") : ""))).x;
                float leaderNote = member.Peer == group.Leader ? 22f : 0f;
                // Leader and kick buttons are counted only for other members, and only when the
                // player is the leader.
                float rowWidth = leaderNote + nameWidth + 4f + MemberButtonsWidth(leader && member.Peer != self);
                columnA = Mathf.Max(columnA, rowWidth);
            }
        } else
            columnA = Mathf.Max(columnA, BalancedWidth(T("Du bist in keiner Gruppe.", "You are not in a group."), menuLabelStyle, 160f));

        float columnB = menuHeaderStyle.CalcSize(new GUIContent(T("Spieler online", "Players online"))).x;
        bool leaderCanInvite = group == null || group.Leader == self;
        // The invite button is sized for the wider of its two labels (with a two-digit count), so
        // the column keeps its width when the label changes.
        float inviteSize = Mathf.Max(SmallButtonWidth(T("Einladen", "Invite")), SmallButtonWidth(string.Format(T("Wartet {0}s", "Waiting {0}s"), 60)));
        int shown = 0, online = 0;
        foreach (KeyValuePair<long, string> player in OnlinePlayers()) {
            if (player.Key == self) continue;
            online++;
            // Players already in the group count as online but are not listed.
            if (group != null && group.Find(player.Key) != null) continue;
            shown++;
            float rowWidth = menuLabelStyle.CalcSize(new GUIContent(player.Value)).x + (leaderCanInvite ? 4f + inviteSize : 0f);
            columnB = Mathf.Max(columnB, rowWidth);
        }
        if (shown == 0)
            columnB = Mathf.Max(columnB, BalancedWidth(online > 0 ? T("Alle Spieler online sind in deiner Gruppe.", "All players online are in your group.")
                : T("Keine anderen Spieler auf dem Server.", "No other players on the server."), menuLabelStyle, 160f));

        // Each column gets 4 px of slack and is kept within 130–230.
        menuColA = Mathf.Clamp(Mathf.Ceil(columnA) + 4f, 130f, 230f);
        menuColB = Mathf.Clamp(Mathf.Ceil(columnB) + 4f, 130f, 230f);
    }

    private float MenuSidePad => 6f + Mathf.Clamp(menuSidePadding.Value, 0f, 40f);

    private void ToggleLock() {
        lockWindows.Value = !lockWindows.Value;
        Config.Save();
        Notify(lockWindows.Value
            ? T("Fenster gesperrt – nichts lässt sich mehr verschieben.", "Windows locked – nothing can be moved.")
            : Tr("Windows unlocked – move, resize and separate the players' cards (chain button).",
                 "Fenster entsperrt – verschieben, skalieren und die Karten der Spieler trennen (Kettenknopf)."), false, true);
    }

    private void ToggleMenuLayout() {
        // The resize is marked before switching, since the width and height entries depend on the
        // layout.
        MarkResize();
        menuLayout.Value = MenuHorizontal ? "Vertical" : "Horizontal";
        Config.Save();
    }

    // shrinks the font until the text fits the rect, sharing one cached style per size
    private void MenuLabel(Rect r, string text, GUIStyle style) {
        int baseSize = style.fontSize;
        if (style.CalcSize(new GUIContent(text)).x <= r.width || baseSize <= 8) { GUI.Label(r, text, style); return; }
        int size = baseSize;
        // The font shrinks one point at a time, down to 8. Text that still doesn't fit is drawn at
        // 8.
        while (size > 8) { size--; style.fontSize = size; if (style.CalcSize(new GUIContent(text)).x <= r.width) break; }
        // The caller's style is shared, so its size must be restored before a cached copy is used.
        style.fontSize = baseSize;
        string key = style.GetHashCode().ToString() + "|" + size.ToString();
        if (!fittedMenuStyles.TryGetValue(key, out GUIStyle shrunk))
            fittedMenuStyles[key] = shrunk = new GUIStyle(style) { fontSize = size };
        GUI.Label(r, text, shrunk);
    }

    // the controller key that opens the menu, or null when no such hint is wanted
    private string MenuKeyHintText() {
        if (!ControllerInUse() || !InventoryGui.IsVisible() || invClosing) return null;
        if (navFocus && (!TabMode || navStop == 'M')) return null;
        return " (" + ControllerToggleLabel() + ")";
    }

    private GUIStyle MenuKeyTitleStyle() {
        if (menuKeyTitleStyle == null) {
            menuKeyTitleStyle = new GUIStyle(MenuBigTitleStyle()) { fontSize = 13 };
            menuKeyTitleStyle.normal.textColor = new Color(TitleGold.r, TitleGold.g, TitleGold.b, 0.75f);
        }
        return menuKeyTitleStyle;
    }

    // the menu's big gold title
    private GUIStyle MenuBigTitleStyle() {
        if (menuBigTitleStyle == null) {
            menuBigTitleStyle = new GUIStyle(menuTitleStyle) {
                fontSize = 18, alignment = TextAnchor.MiddleLeft, wordWrap = false,
                clipping = TextClipping.Overflow
            };
            menuBigTitleStyle.normal.textColor = TitleGold;
        }
        return menuBigTitleStyle;
    }

    // a hint shows on mouse hover, or for the selected entry while a controller navigates
    private bool HintOn(Rect r, bool navSelected) {
        if (!navFocus) return r.Contains(Event.current.mousePosition);
        return navSelected && !navQuiet;
    }

    // records a navigable control during repaint; returns whether it is the selected one
    private bool NavRegister(Rect r, Action act, bool tooltipOnly = false) {
        // Controls are registered only during repaint, and a clipped control only for its first
        // piece, so each appears once per frame.
        if (Event.current.type != EventType.Repaint || (drawingClipped && !clipFirstPiece)) return false;
        if (act == null && !tooltipOnly) return false;
        // The control is selected when it is the navIndex-th one registered this frame.
        bool sel = navFocus && !navIdle && navBuild.Count == navIndex;
        if (sel && !tooltipOnly) DrawFrame(r, NavSelectWhite, 2f);
        // Screen coordinates let items from differently scaled windows be compared with each
        // other.
        Vector2 a = GUIUtility.GUIToScreenPoint(new Vector2(r.xMin, r.yMin));
        Vector2 b = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax));
        navBuild.Add(new NavItem { Screen = Rect.MinMaxRect(a.x, a.y, b.x, b.y), Act = act, Win = drawingWindow == 2 ? 'M' : 'P' });
        return sel;
    }

    private void NavSwap() {
        (navItems, navBuild) = (navBuild, navItems);
        navBuild.Clear();
        navHeaderCount = navHeaderBuild;
    }

    // the key that opens the menu with controller nav, as a label
    private string ControllerToggleLabel() {
        switch (controllerMenuAccess.Value) {
            case "LB/RB": return "LB / RB";
            case "JoyBack": return "View";
            case "JoyRStick": return "R3";
            case "JoyLStick": return "L3";
            default: return "LT + RT";
        }
    }

    // shows the back key below the menu while a controller drives it
    private void DrawControllerKeyHint(float ms) {
        if (!menuScreenKnown || !ControllerInUse() || !InventoryGui.IsVisible() || menuProgress < 1f) return;
        if (keyHintStyle == null) {
            keyHintStyle = new GUIStyle(menuLabelStyle) { alignment = TextAnchor.UpperCenter, richText = true, wordWrap = false };
            keyHintShadow = new GUIStyle(keyHintStyle);
            keyHintShadow.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
        }

        // a pad-move replaces the close hint with its own instruction line
        if (padMoveKey != null) { DrawPadMoveHint(ms); return; }
        if (!navFocus || TabMode) return;
        string key = "B";
        string text = T("Zurück", "Back");
        // The shadow uses the text without the colour tag, because a colour tag would override the
        // shadow's black.
        string sh = "<color=#FFD24A><b>" + key + "</b></color>  " + text;
        string plain = "<b>" + key + "</b>  " + text;
        Matrix4x4 prev = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(ms, ms, 1f));
        Rect r = new(menuScreenRect.x / ms, menuScreenRect.yMax / ms + 2f, menuScreenRect.width / ms, 22f);
        // When there is no room below the menu, the hint moves above it.
        if (menuScreenRect.yMax + 22f * ms > Screen.height) r.y = menuScreenRect.y / ms - 22f - 2f;
        GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), plain, keyHintShadow);
        GUI.Label(r, sh, keyHintStyle);
        GUI.matrix = prev;
    }

    // ────────── pad-move: moving and resizing the windows with a controller ──────────
    private void StartPadMove() {
        if (!ControllerInUse() || !InventoryGui.IsVisible()) return;
        // remember everything a move can change, so cancelling can restore it
        padUndoPanelX = panelX.Value; padUndoPanelY = panelY.Value;
        padUndoMenuX = menuX.Value; padUndoMenuY = menuY.Value;
        padUndoScale = panelScale.Value; padUndoMenuScale = menuScale.Value;
        padUndoCards = cardPositions.Value;
        // A window other than the menu is preferred. The menu is used only when nothing else is a
        // candidate, or when the list is empty.
        padMoveKey = padMoveCandidates.FirstOrDefault(k => k != "menu") ?? (padMoveCandidates.Count > 0 ? padMoveCandidates[0] : "menu");
        padRawSet = false;
        padDelta = Vector2.zero;
        padZoomDelta = 0f;
        padDpadNext = 0f;
        BringToTop(padMoveKey);
    }

    private void EndPadMove(bool keep) {
        if (padMoveKey == null) return;
        if (!keep) { // cancel: restore positions, scales and card positions
            panelX.Value = padUndoPanelX; panelY.Value = padUndoPanelY;
            menuX.Value = padUndoMenuX; menuY.Value = padUndoMenuY;
            // A resize is marked only when a scale actually changes back.
            if (panelScale.Value != padUndoScale || menuScale.Value != padUndoMenuScale) MarkResize();
            panelScale.Value = padUndoScale; menuScale.Value = padUndoMenuScale;
            cardPositions.Value = padUndoCards;
        }

        padMoveKey = null;
        padRawSet = false;
        // The configuration is saved whether the move is kept or cancelled.
        Config.Save();
    }

    private static float PadAxis(Func<float> read) {
        // The flag is cleared in finally, even when the read throws. A throwing read counts as a
        // centred axis (0).
        navOwnRead = true;
        try { return read(); }
        catch { return 0f; }
        finally { navOwnRead = false; }
    }
}
