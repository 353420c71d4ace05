using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        private void DrawAlerts()
        {
            // Dragging: while the preview is shown, keep every message alive; after the mouse
            // lets go the messages stay for another 1.5 s.
            if (alertDragging)
            {
                if (Event.current.rawType == EventType.MouseUp)
                {
                    alertDragging = false;
                    // On release, each message is kept for at least 1.5 s more so the new position
                    // stays visible. Max keeps any longer lifetime a message already had.
                    foreach (var alert in alerts) alert.Until = Mathf.Max(alert.Until, Time.time + 1.5f);
                    Config.Save();
                }
                else
                {
                    // While dragging, every frame pushes expiry to 1 s ahead, so no message can
                    // time out mid-drag. Max leaves longer lifetimes untouched.
                    foreach (var alert in alerts) alert.Until = Mathf.Max(alert.Until, Time.time + 1f);
                }
            }
            // Expired messages are pruned only after the drag extension above, so messages being
            // dragged always survive this pass.
            alerts.RemoveAll(a => Time.time > a.Until);
            if (alerts.Count == 0) return;
            if (alertStyle == null)
            {
                alertStyle = new GUIStyle(nameStyle)
                {
                    // Readable over a bright open sky, with a dark drop shadow.
                    fontSize = 14, alignment = TextAnchor.MiddleCenter, wordWrap = false
                };
                alertStyle.normal.textColor = WarnRed;
                alertShadowStyle = new GUIStyle(alertStyle);
                alertShadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
                alertSubStyle = new GUIStyle(alertStyle) { fontSize = 12 };
                alertSubStyle.normal.textColor = new Color(0.92f, 0.88f, 0.7f, 1f);
                alertSubShadowStyle = new GUIStyle(alertSubStyle);
                alertSubShadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
            }
            // Scaled like the windows: one Background-style card per message
            // (title in color plus the description below).
            var previousMatrix = GUI.matrix;
            // Everything below is laid out in a virtual 1080-pixel-tall space. A 1440 px screen
            // gives 1.333 and a 720 px screen gives 0.667. The 0.5 floor stops shrinking below a
            // 540 px height.
            float uiScale = Mathf.Max(0.5f, Screen.height / 1080f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));
            // This is the screen width in scaled units: 2560 px at scale 1.333 gives 1920.
            float uiScreenW = Screen.width / uiScale;
            // Vertical position of the cluster: a fraction of the screen height, clamped so the
            // cluster cannot leave the screen.
            float top = Mathf.Clamp(alertPositionY.Value, 0f, 0.95f) * Screen.height / uiScale;
            // Horizontal position of the cluster center: configurable fraction, clamped so the
            // widest message cannot leave the screen.
            float alertX = Mathf.Clamp01(alertPositionX.Value) * uiScreenW;
            var boxes = new List<KeyValuePair<Alert, Rect>>();
            float y = top;
            float maxW = 0f;
            foreach (var alert in alerts)
            {
                bool hasSub = !string.IsNullOrEmpty(alert.Sub);
                float w = alertStyle.CalcSize(new GUIContent(alert.Text)).x;
                if (hasSub) w = Mathf.Max(w, alertSubStyle.CalcSize(new GUIContent(alert.Sub)).x);
                bool smallUi = InventoryLookActive();
                // Wider side padding (30 px) while the inventory is open.
                float sidePad = smallUi ? 30f : GripHitSize;
                float vPad = smallUi ? 8f : 4f;
                float boxW = w + 2f * sidePad;
                float boxH = (hasSub ? 26f + 18f : 26f) + 2f * vPad;
                // Box rects are relative to the cluster top, because they are drawn in the
                // window's local coordinates, which start at 0.
                boxes.Add(new KeyValuePair<Alert, Rect>(alert, new Rect(0, y - top, boxW, boxH)));
                maxW = Mathf.Max(maxW, boxW);
                // The 6 px gap is added after every box, so totalH includes one trailing gap. Two
                // single-line boxes with 4 px padding are 34 each, giving 34+6+34+6 = 80.
                y += boxH + 6f;
            }
            float totalH = y - top;
            // Never let the cluster run off the bottom edge: keep it fully on screen.
            if (top + totalH > Screen.height / uiScale) top = Mathf.Max(0f, Screen.height / uiScale - totalH);
            // The cluster is centered on alertX. The inner Max keeps the clamp's upper bound at or
            // above 0 when the widest box is wider than the screen.
            var area = new Rect(
                Mathf.Clamp(alertX - maxW / 2f, 0f, Mathf.Max(0f, uiScreenW - maxW)),
                top, maxW, totalH);
            // Draggable like the tool windows: dragging moves the cluster and stores its new
            // position. It only drags while the inventory is open.
            var dragged = GUI.Window(AlertWindowId, area, id => DrawAlertBoxes(boxes, maxW, area, uiScale), GUIContent.none, GUIStyle.none);
            // Hit rects are converted back to real screen pixels by multiplying by uiScale. They
            // are only published while no other UI covers the alerts.
            if (!otherUiOnTop)
            {
                foreach (var b in boxes)
                    alertScreenRects.Add(new Rect((area.x + b.Value.x) * uiScale, (area.y + b.Value.y) * uiScale,
                        b.Value.width * uiScale, b.Value.height * uiScale));
            }
            // GUI.Window returns the rect after any drag, so a differing position means the user
            // moved the cluster this frame.
            if (dragged.x != area.x || dragged.y != area.y)
            {
                alertDragging = true; // the preview stays until MouseUp
                // These are the inverse of the placement math above. X is stored as the cluster
                // center's fraction of the scaled width, and Y as the top edge's fraction of the
                // real screen height.
                alertPositionX.Value = Mathf.Clamp01((dragged.x + maxW / 2f) / uiScreenW);
                alertPositionY.Value = Mathf.Clamp(dragged.y * uiScale / Screen.height, 0f, 0.95f);
            }
            if (otherUiOnTop) GUI.BringWindowToBack(AlertWindowId);
            // Otherwise the alerts stay in front of the other windows.
            else GUI.BringWindowToFront(AlertWindowId);
            // The matrix is restored so drawing done after the alerts is not scaled.
            GUI.matrix = previousMatrix;
        }

        /// Draws each alert as a card; while the inventory is open, the card backing is collected
        /// and drawn through ApplyBacking instead.
        private void DrawAlertBoxes(List<KeyValuePair<Alert, Rect>> boxes, float areaW, Rect area, float u)
        {
            bool smallUi = InventoryLookActive(); // card gaps match the smaller HUD while the inventory is open
            // IMGUI runs this callback for several events per frame. The backing list is rebuilt
            // only in the Repaint pass, so it is not duplicated or cleared by layout and input
            // passes.
            bool backing = Event.current.type == EventType.Repaint;
            if (backing) { backingAlerts.Clear(); backingAlertsSeen = true; }
            foreach (var entry in boxes)
            {
                var alert = entry.Key;
                bool hasSub = !string.IsNullOrEmpty(alert.Sub);
                // Each card is centered horizontally within the cluster's width (the widest card).
                var r = new Rect((areaW - entry.Value.width) / 2f, entry.Value.y, entry.Value.width, entry.Value.height);
                // A pulsing alert swings its alpha between 0.7 and 0.9 once per second.
                float pulse = alert.Pulse ? 0.7f + 0.2f * Mathf.PingPong(Time.time * 2f, 1f) : 1f;
                // Alerts fade out over their last 0.5 s. With 0.25 s left the alpha is 0.5,
                // further scaled by the pulse.
                float fade = Mathf.Clamp01((alert.Until - Time.time) / 0.5f) * pulse;
                GUI.color = Fd(new Color(1f, 1f, 1f, fade));
                if (!smallUi) DrawCard(r, 0.75f);
                else
                {
                    // The backing rect is given in real screen pixels: cluster offset plus card
                    // offset, multiplied by the UI scale.
                    if (backing) backingAlerts.Add(new BackingItem
                    {
                        R = new Rect((area.x + r.x) * u, (area.y + r.y) * u, r.width * u, r.height * u),
                        Alpha = fade, Size = 1f, Block = true, Z = 1000
                    });
                    if (SmoothFrame) DrawCard(r, 0f);
                }
                alertStyle.normal.textColor = alert.Color;
                // This centers the title (and subtitle) block vertically inside the card's padded
                // height.
                float insetY = (r.height - (hasSub ? 26f + 18f : 26f)) / 2f;
                var textRect = new Rect(r.x, r.y + insetY, r.width, hasSub ? GripHitSize : 26f);
                // Title with a dark drop shadow.
                GUI.Label(new Rect(textRect.x + 1f, textRect.y + 1f, textRect.width, textRect.height), alert.Text, alertShadowStyle);
                GUI.Label(textRect, alert.Text, alertStyle);
                if (hasSub)
                {
                    var subRect = new Rect(r.x, textRect.yMax, r.width, 20f);
                    GUI.Label(new Rect(subRect.x + 1f, subRect.y + 1f, subRect.width, subRect.height), alert.Sub, alertSubShadowStyle);
                    GUI.Label(subRect, alert.Sub, alertSubStyle);
                }
                // The invite notice blinks a yellow frame.
                if (alert.Key == InviteAlertKey && inviteFrameThickness.Value > 0 && backing &&
                    Mathf.Repeat(Time.time, 1f) < 0.6f)
                    DrawFrame(r, HoverYellow, Mathf.Min(inviteFrameThickness.Value, 8));
                // Close button while the inventory is open.
                if (InventoryGui.IsVisible())
                {
                    if (alertCloseStyle == null) alertCloseStyle = new GUIStyle(collapseButtonStyle) { fontSize = 11 };
                    float hit = smallUi ? 9f : 4f;
                    float cs = 14f;
                    var closeRect = new Rect(r.xMax - hit - cs, r.y + hit, cs, cs);
                    // The alert is copied into a local so the deferred removal targets this card.
                    // The removal is queued, so the alerts list is not changed while this draw
                    // pass or the outer loop runs.
                    var closing = alert;
                    if (GUI.Button(closeRect, "×", alertCloseStyle))
                        uiActions.Enqueue(() => alerts.Remove(closing));
                }
                GUI.color = Fd(Color.white);
            }
            // Backing items are applied only after every card has been collected in this Repaint
            // pass.
            if (backing && smallUi) ApplyBacking();
            // Like the tool windows: the cluster only stays draggable while the inventory is
            // open and the windows are not locked.
            if (InventoryGui.IsVisible() && !lockWindows.Value)
                GUI.DragWindow();
        }
        /// Watches members for low health and death and raises an alert.
        private void CheckMemberAlerts()
        {
            if (group == null || Time.time < nextAlertCheck) return;
            // Member vitals are checked at most twice a second.
            nextAlertCheck = Time.time + 0.5f;
            long own = Own;

            // The own peer is checked only when the group holds a single member. Otherwise it is
            // skipped below.
            bool honorLeaderBonus = group.Members.Count == 1; // alone in the group: watch yourself too
            foreach (var m in group.Members)
            {
                // Members without fresh vitals (no update for 5 s) get no alerts.
                if (m.Peer == own && !honorLeaderBonus) continue;
                // A positive MaxHealth here guarantees that the division further down is defined.
                if (!Received.TryGetValue(m.Peer, out var v) || Time.time - v.LastUpdate > 5f || v.MaxHealth <= 0f) continue;

                bool dead = v.Health <= 0f;
                // A death alert needs a previously recorded alive state. A member seen for the
                // first time while already dead raises nothing; only an alive-to-dead transition
                // does.
                if (wasDead.TryGetValue(m.Peer, out var wasDeadBefore) && dead && !wasDeadBefore && notifyDeath.Value)
                {
                    string deathText = string.Format(T("{0} ist gestorben!", "{0} died!"), m.Name);
                    // The death supersedes a stale "low health" notice for the same member.
                    RemoveAlert("low" + m.Peer);
                    ShowAlert(deathText, 7f);
                    if (alertsInChat.Value && Chat.instance != null) Chat.instance.AddString("[" + T("Gruppe", "Group") + "] " + deathText);
                }
                // The state is recorded even when death notices are off, so enabling them later
                // cannot fire on old deaths.
                wasDead[m.Peer] = dead;

                float frac = v.Health / v.MaxHealth;
                float threshold = lowHealthThreshold.Value;
                bool hadLow = wasLow.TryGetValue(m.Peer, out var lowBefore);
                // Hysteresis: once low, the notice stays until the member climbs 5 points above
                // the threshold, so regeneration hovering around it cannot fire it twice.
                bool lowNow = !dead && threshold > 0f && (lowBefore ? frac <= threshold + 0.05f : frac <= threshold);
                lowRepeat.TryGetValue(m.Peer, out float lastLow);
                // hadLow is false on the first check of a member, so that check only records state
                // and never alerts.
                if (hadLow && lowNow && notifyLowHealth.Value)
                {
                    // While dead there is no low-health notice.
                    // Staying below the threshold repeats the warning at most every 4 s.
                    if (!lowBefore || Time.time - lastLow >= 4f)
                    {
                        // The value is rounded up and kept at least 1%. For example, 24.1% shows
                        // as 25%, and 0.4% shows as 1% instead of 0%.
                        int pct = Mathf.Max(1, Mathf.CeilToInt(frac * 100f));
                        ShowAlert(string.Format(T("{0} hat wenig Leben! ({1}%)", "{0} is low on health! ({1}%)"), m.Name, pct), 2.5f, WarnRed, null, "low" + m.Peer, true);
                        lowRepeat[m.Peer] = Time.time;
                    }
                }
                // The last reading is stored every check, so the hysteresis compares against the
                // previous check's state.
                wasLow[m.Peer] = lowNow;
            }
        }
        private void DrawHeaderRow(float x, float y, float w, string text, GUIStyle style, bool collapsed,
            System.Action toggle)
        {
            const float BtnW = 26f, BtnH = 20f;
            GUI.Label(new Rect(x, y, w - BtnW - 4f, 22f), text, style);
            var btnRect = new Rect(x + w - BtnW, y + 1f, BtnW, BtnH);
            // The toggle is queued, so the collapsed state changes after this IMGUI pass instead
            // of between its Layout and Repaint events.
            if (GUI.Button(btnRect, GUIContent.none, collapseButtonStyle)) uiActions.Enqueue(toggle);
            DrawLevelGlyph(btnRect, collapsed ? 2 : 0); // expand when collapsed, collapse when shown
            NavRegister(btnRect, toggle);
        }
        private GUIStyle menuInviteStyle
        {
            get
            {
                if (menuInviteStyleCache == null)
                {
                    menuInviteStyleCache = new GUIStyle(menuLabelStyle) { wordWrap = true };
                    menuInviteStyleCache.normal.textColor = Gold;
                }
                return menuInviteStyleCache;
            }
        }
        /// Horizontal switches to the two-column landscape variant (members left, players right).
        private bool MenuHorizontal { get { return menuLayout.Value == "Horizontal"; } }
        /// Per-orientation size: the landscape tile sits wider and flatter on screen than the
        /// portrait one, so each orientation carries (and is resized to) its own size.
        private ConfigEntry<float> MenuWidthEntry { get { return MenuHorizontal ? menuWidthH : menuWidthV; } }
        private ConfigEntry<float> MenuHeightEntry { get { return MenuHorizontal ? menuHeightH : menuHeightV; } }
        // Portrait: one column, at least MenuWidth wide. Horizontal: both columns side by side.
        private float MenuMinWidth { get
        {
            // In the horizontal layout, both columns sit side by side with a 20 px gap between
            // them, plus side padding.
            return MenuHorizontal
                ? 2f * MenuSidePad + menuColA + 20f + menuColB
                : Mathf.Max(MenuWidth, 2f * MenuSidePad + Mathf.Max(menuColA, menuColB));
        } }
        // The widest the tile may be resized to: the minimum plus one card width.
        private float MenuMaxWidth { get { return MenuMinWidth + DefaultCardWidth; } }
        private float MenuCurrentWidth
        {
            get
            {
                if (menuCollapsed.Value) return MenuWidth;
                float w = MenuWidthEntry.Value;
                // The width is clamped into the computed band, so resizing never yields a
                // wider-than-needed tile and a narrowed tile cannot zero out its columns.
                if (w > 0f) return Mathf.Clamp(w, MenuMinWidth, MenuMaxWidth);
                // No stored size for this orientation yet: derive a readable default instead of
                // falling back on the other orientation's size.
                return MenuHorizontal
                    ? 2f * MenuSidePad + 2f * Mathf.Max(menuColA, menuColB) + 20f
                    : Mathf.Max(MenuWidth, 2f * MenuSidePad + Mathf.Max(menuColA, menuColB));
            }
        }
        private void MenuColumns(float W, out float a, out float b)
        {
            // Horizontal: columns split the width into equal halves, each kept at least as wide
            // as its content.
            float inner = W - 2f * MenuSidePad - 20f;
            a = Mathf.Floor(inner / 2f);
            if (a < menuColA) a = menuColA;
            // When inner is smaller than both minimums combined, column a keeps its minimum and b
            // takes what remains, which can fall below menuColB.
            if (inner - a < menuColB) a = Mathf.Max(menuColA, inner - menuColB);
            b = inner - a;
        }
        /// A label's ideal width: its one-line width for ordinary labels, but for wrapped notices
        /// the narrowest width that avoids a stranded single-word line - measured by trying every
        /// break (so the shorter line is as long as possible).
        private static float BalancedWidth(string text, GUIStyle style, float oneLineMax)
        {
            float one = style.CalcSize(new GUIContent(text)).x;
            var words = text.Split(' ');
            // Text is split on single spaces only. A single word, or text that already fits on one
            // line, keeps its one-line width.
            if (one <= oneLineMax || words.Length < 2) return one;
            float best = one;
            for (int i = 1; i < words.Length; i++)
            {
                // Each break point splits the text into two lines. The wider of the two lines is
                // that break's width, and the smallest such width wins.
                string top = string.Join(" ", words, 0, i), rest = string.Join(" ", words, i, words.Length - i);
                best = Mathf.Min(best, Mathf.Max(style.CalcSize(new GUIContent(top)).x, style.CalcSize(new GUIContent(rest)).x));
            }
            return best; // a little width costs less than a word stranded on its own line
        }
        /// Width of an action-button row: [HUD] plus, for a leader looking at another member,
        /// [Anführer] [Entfernen] - so a row's content width covers exactly its buttons.
        private float MemberButtonsWidth(bool leaderButtons)
        {
            float w = SmallButtonWidth("HUD");
            if (leaderButtons) w += SmallButtonWidth(T("Anführer", "Leader")) + SmallButtonWidth(T("Entfernen", "Kick")) + 8f;
            return w;
        }
        private void UpdateMenuColumns()
        {
            long own = Own;
            // Column a (members) = name + buttons; column b (players) = name + invite button,
            // or the notice shown instead (measured with a balanced wrap).
            float aW = menuHeaderStyle.CalcSize(new GUIContent(MembersSummary())).x;
            if (group != null)
            {
                bool amLeader = group.Leader == own;
                foreach (var m in group.Members)
                {
                    float nameW = (m.Peer == group.Leader ? 22f : 0f)
                        + menuLabelStyle.CalcSize(new GUIContent(m.Name + (m.Peer == own ? T(" (du)", " (you)") : ""))).x;
                    aW = Mathf.Max(aW, nameW + 4f + MemberButtonsWidth(amLeader && m.Peer != own));
                }
            }
            else aW = Mathf.Max(aW, BalancedWidth(T("Du bist in keiner Gruppe.", "You are not in a group."), menuLabelStyle, 160f));
            float bW = menuHeaderStyle.CalcSize(new GUIContent(T("Spieler online", "Players online"))).x;
            bool youAreLeader = group == null || group.Leader == own;
            float inviteButtonW = Mathf.Max(
                SmallButtonWidth(T("Einladen", "Invite")),
                SmallButtonWidth(string.Format(T("Wartet {0}s", "Waiting {0}s"), 60)));
            int listed = 0, all = 0;
            foreach (var kv in OnlinePlayers())
            {
                if (kv.Key == own) continue;
                all++;
                if (group != null && group.Find(kv.Key) != null) continue; // already in the group: not listed
                listed++;
                // Only a leader (or a player without a group) gets an invite button beside each name.
                bW = Mathf.Max(bW, menuLabelStyle.CalcSize(new GUIContent(kv.Value)).x + (youAreLeader ? 4f + inviteButtonW : 0f));
            }
            if (listed == 0)
                bW = Mathf.Max(bW, BalancedWidth(all > 0 ? T("Alle Spieler online sind in deiner Gruppe.", "All players online are in your group.")
                    : T("Keine anderen Spieler auf dem Server.", "No other players on the server."), menuLabelStyle, 160f));
            // Both columns get the same floor and cap, so each owns its full width and long
            // content wraps instead of pushing a neighboring column out of alignment.
            menuColA = Mathf.Clamp(Mathf.Ceil(aW) + 4f, 130f, 230f);
            menuColB = Mathf.Clamp(Mathf.Ceil(bW) + 4f, 130f, 230f);
        }
        /// Horizontal padding of the tile: 6 px plus the configured extra (0-40 px).
        private float MenuSidePad { get { return 6f + Mathf.Clamp(menuSidePadding.Value, 0f, 40f); } }
        private void ToggleLock()
        {
            lockWindows.Value = !lockWindows.Value;
            Config.Save();
            Notify(lockWindows.Value
                ? T("Fenster gesperrt – nichts lässt sich mehr verschieben.", "Windows locked – nothing can be moved.")
                : Tr("Windows unlocked – move, resize and separate the players' cards (chain button).",
                    "Fenster entsperrt – verschieben, skalieren und die Karten der Spieler trennen (Kettenknopf)."), false, true);
        }
        /// Flips the tile between the vertical and horizontal layout; each layout keeps its own size.
        private void ToggleMenuLayout()
        {
            // MarkResize runs before the layout value flips.
            MarkResize();
            menuLayout.Value = MenuHorizontal ? "Vertical" : "Horizontal";
            Config.Save();
        }
        // A label too wide for its cell is drawn in a smaller font (down to 8), so it still fits.
        private void MenuLabel(Rect r, string text, GUIStyle style)
        {
            int baseSize = style.fontSize;
            // Fast path: the text already fits, or the font is already at the minimum of 8.
            if (style.CalcSize(new GUIContent(text)).x <= r.width || baseSize <= 8) { GUI.Label(r, text, style); return; }
            // Shrink only as much as the cell needs (the shrunken style is cached per style + size).
            int sz = baseSize;
            // The shared style's size is changed only for measuring and restored afterwards, so
            // other labels using it keep their size.
            int saved = style.fontSize;
            while (sz > 8)
            {
                sz--;
                style.fontSize = sz;
                if (style.CalcSize(new GUIContent(text)).x <= r.width) break;
            }
            style.fontSize = saved;
            // The cache key combines the style's hash code and the final size, so each style and
            // size pair is created once.
            string fitKey = style.GetHashCode() + "|" + sz;
            if (!fittedMenuStyles.TryGetValue(fitKey, out var fitted))
            {
                fitted = new GUIStyle(style) { fontSize = sz };
                fittedMenuStyles[fitKey] = fitted;
            }
            GUI.Label(r, text, fitted);
        }
        /// Controller button hint for the title: the configured button's label, or null while
        /// no hint should be shown.
        private string MenuKeyHintText()
        {
            if (!GamepadInUse() || !InventoryGui.IsVisible() || invClosing) return null;
            if (navFocus && (!TabMode || navStop == 'M')) return null;
            return " (" + GamepadToggleLabel() + ")";
        }
        /// The key hint drawn smaller than the title.
        private GUIStyle MenuKeyTitleStyle()
        {
            if (menuKeyTitleStyle == null)
            {
                menuKeyTitleStyle = new GUIStyle(MenuBigTitleStyle()) { fontSize = 13 };
                menuKeyTitleStyle.normal.textColor = new Color(TitleGold.r, TitleGold.g, TitleGold.b, 0.75f);
            }
            return menuKeyTitleStyle;
        }
        /// The tile's title is drawn larger than the member names (which stay at 13) and is
        /// bright gold, so it reads as a headline rather than a member row.
        private GUIStyle MenuBigTitleStyle()
        {
            if (menuBigTitleStyle == null)
            {
                menuBigTitleStyle = new GUIStyle(menuTitleStyle) { fontSize = 18, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow };
                menuBigTitleStyle.normal.textColor = TitleGold;
            }
            return menuBigTitleStyle;
        }
        /// Button hover highlight and its tooltip; with controller navigation active the highlight follows the
        /// focused item instead of the mouse cursor, and the tooltip follows too.
        private bool HintOn(Rect r, bool navSelected)
        {
            // Without controller focus, a hint shows only while the mouse rests on the element.
            if (!navFocus) return r.Contains(Event.current.mousePosition);
            return navSelected && !navQuiet;
        }
        /// Registers an element for the navigation (and paints its selection frame). Called during the Repaint pass in
        /// which the element is drawn; stores both the rect and any action so positions always match the current frame.
        private bool NavRegister(Rect r, System.Action act, bool tooltipOnly = false)
        {
            // Items register only during Repaint. A clipped element registers only for its first
            // piece, so it gets a single entry.
            if (Event.current.type != EventType.Repaint || (drawingClipped && !clipFirstPiece)) return false;
            if (act == null && !tooltipOnly) return false;
            // An item's index is the build count before it is added, so navigation indices follow
            // drawing order.
            bool selected = navFocus && !navIdle && navBuild.Count == navIndex;
            if (selected && !tooltipOnly) DrawFrame(r, NavSelectWhite, 2f);
            // Corners are converted to screen points, so items from different windows and scaled
            // matrices share one coordinate space.
            var tl = GUIUtility.GUIToScreenPoint(new Vector2(r.xMin, r.yMin));
            var br = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax));
            navBuild.Add(new NavItem { Screen = Rect.MinMaxRect(tl.x, tl.y, br.x, br.y), Act = act,
                Win = drawingWindow == 2 ? 'M' : 'P' });
            return selected;
        }
        /// Publishes the freshly built list; the previous one is cleared and reused for the next build.
        private void NavSwap()
        {
            // The two lists are swapped rather than copied, so no new list is allocated per frame.
            var tmp = navItems;
            navItems = navBuild;
            navBuild = tmp;
            navBuild.Clear();
            navHeaderCount = navHeaderBuild;
        }
        /// Button hint shown in the window title: the label of the configured button.
        private string GamepadToggleLabel()
        {
            switch (gamepadMenuButton.Value)
            {
                case "LB/RB": return "LB / RB";
                case "JoyBack": return "View";
                case "JoyRStick": return "R3";
                case "JoyLStick": return "L3";
                default: return "LT + RT";
            }
        }
        /// The back hint, drawn under the tile while the controller navigates the menu.
        private void DrawGamepadKeyHint(float ms)
        {
            if (!menuScreenKnown || !GamepadInUse() || !InventoryGui.IsVisible() || menuProgress < 1f) return;
            if (keyHintStyle == null)
            {
                keyHintStyle = new GUIStyle(menuLabelStyle) { alignment = TextAnchor.UpperCenter, richText = true, wordWrap = false };
                keyHintShadow = new GUIStyle(keyHintStyle);
                keyHintShadow.normal.textColor = new Color(0, 0, 0, 0.85f);
            }
            if (!navFocus || TabMode) return; // no window focused: the window title carries the hint
            string key = "B";
            string dims = T("Zurück", "Back");
            string label = "<color=#FFD24A><b>" + key + "</b></color>  " + dims;         // bold yellow key
            string shadow = "<b>" + key + "</b>  " + dims;
            var previous = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(ms, ms, 1f));
            // Right under the tile's own bottom edge (its rect published each frame in screen
            // pixels), so the hint follows the tile's size and position. Flips above the tile
            // only when there is no room below on the screen.
            var tileRectPx = menuScreenRect;
            var hintRect = new Rect(tileRectPx.x / ms, tileRectPx.yMax / ms + 2f, tileRectPx.width / ms, 22f);
            // If the hint would pass the screen's bottom edge, it is placed 2 px above the tile
            // instead.
            if (tileRectPx.yMax + 22f * ms > Screen.height)
                hintRect.y = (tileRectPx.y / ms) - 22f - 2f;
            GUI.Label(new Rect(hintRect.x + 1f, hintRect.y + 1f, hintRect.width, hintRect.height), shadow, keyHintShadow);
            GUI.Label(hintRect, label, keyHintStyle);
            GUI.matrix = previous;
        }
        private static bool PadDown(string name)
        {
            // Mark the read as our own while it runs.
            navOwnRead = true;
            // A failing read counts as not pressed. The finally block resets the flag even when
            // the read throws.
            try { return ZInput.GetButtonDown(name); }
            catch { return false; }
            finally { navOwnRead = false; }
        }
        private static bool PadHeld(string name)
        {
            navOwnRead = true;
            try { return ZInput.GetButton(name); }
            catch { return false; }
            finally { navOwnRead = false; }
        }
        /// LB/RB mode: the game's tab keys step through the stops instead of a separate toggle button.
        private bool TabMode { get { return gamepadMenuButton.Value == "LB/RB"; } }
        private static string MenuTitle { get { return Tr("Group", "Gruppe"); } }
        /// True on the frame the configured gamepad button (or the LT+RT pair) is pressed.
        private bool GamepadTogglePressed()
        {
            string button = gamepadMenuButton.Value;
            if (string.IsNullOrEmpty(button) || button == "LB/RB") return false;
            if (button == "LT+RT")
                return (PadDown("JoyLTrigger") && PadHeld("JoyRTrigger")) || (PadDown("JoyRTrigger") && PadHeld("JoyLTrigger"));
            return PadDown(button);
        }
        private void UpdateGamepadMenu()
        {
            LogGamepadButtonsPressed();
            bool modeActive = modEnabled.Value && showMenu.Value && GamepadInUse() &&
                InventoryGui.IsVisible() && menuTarget && (menuProgress >= 1f || navFocus || restorePending) &&
                !TypingInText();
            // A tab press or closing the inventory ends any pending restore guard at once.
            if (PadDown("JoyTabLeft") || PadDown("JoyTabRight") || !InventoryGui.IsVisible())
                restoreGuardUntil = -10; // explicit action ends the guard
            // While the menu is still fading in, the guard holds a few frames longer.
            if (restoreGuardUntil >= UnityEngine.Time.frameCount && showMenu.Value && menuTarget && menuProgress < 1f)
                restoreGuardUntil = Mathf.Max(restoreGuardUntil, UnityEngine.Time.frameCount + 5);
            // While the guard lasts, the game's active group is forced back to restoreTarget.
            // tabRouting is set for the duration of the call.
            if (InventoryGui.IsVisible() && UnityEngine.Time.frameCount <= restoreGuardUntil &&
                InventoryGui.instance != null && InventoryGui.instance.ActiveGroup != restoreTarget &&
                setActiveGroupMethod != null)
            {
                tabRouting = true;
                try { setActiveGroupMethod.Invoke(InventoryGui.instance, new object[] { restoreTarget, false }); }
                catch { }
                finally { tabRouting = false; }
            }
            if (!InventoryGui.IsVisible()) padInvWasOpen = false;
            else if (!padInvWasOpen)
            {
                padInvWasOpen = true;
                // The stop is restored only once per inventory opening, and only when a previous
                // stop exists.
                restorePending = TabMode && lastStop != int.MinValue && !restoredOnShow;
            }
            // Live stop memory in TabMode: our own window while it has the focus, otherwise the
            // game's current group unless it is a field group.
            if (InventoryGui.IsVisible() && !invHidden && TabMode && !restorePending &&
                UnityEngine.Time.frameCount > restoreGuardUntil && InventoryGui.instance != null && GamepadInUse())
            {
                // While focused, the mod's own windows are remembered as -2 for 'P' and -3
                // otherwise. Field groups are never remembered.
                if (navFocus) liveStop = navStop == 'P' ? -2 : -3;
                else if (!IsFieldGroup(InventoryGui.instance.ActiveGroup)) liveStop = InventoryGui.instance.ActiveGroup;
            }
            if (!restorePending) UpdateVanillaSelectionMemory();
            if (InventoryGui.IsVisible() && UnityEngine.Time.frameCount == reopenCheckFrame && TabMode &&
                GamepadInUse() && CurrentStop() != reopenTarget)
                base.Logger.LogInfo("Controller: shortly after reopening now in " + StopName(CurrentStop()) +
                    " instead of " + StopName(reopenTarget));
            if (!modeActive) { SetNavFocus(false); return; }
            if (!navFocus && loggedBlocks.Count > 0) loggedBlocks.Clear();
            if (GamepadTogglePressed())
            {
                SetNavFocus(!navFocus);
                focusStartFrame = UnityEngine.Time.frameCount;
                // The method returns here, so the toggle press is not also handled as navigation
                // or activation.
                if (navFocus && RestoreNavPosition(navStop)) { navQuiet = true; return; }
                // No remembered selection: start at the first item after the headers.
                if (navFocus) { navIndex = navHeaderCount < navItems.Count ? navHeaderCount : 0; navIdle = true; navQuiet = false; }
                return;
            }
            if (TabMode) RestoreLastStopAfterOpen();
            if (!navFocus) return;
            if (TabMode && PadDown("JoyButtonY") && InventoryGui.instance != null)
            { InventoryGui.instance.Hide(); return; }
            if (TabMode)
            {
                // At most one tab routing step is taken per frame.
                if (lastRouteFrame == UnityEngine.Time.frameCount) return;
                if (PadDown("JoyTabRight")) { GoToStop(NextStop(CurrentStop(), 1), false); return; }
                if (PadDown("JoyTabLeft")) { GoToStop(NextStop(CurrentStop(), -1), false); return; }
            }
            else if (PadDown("JoyButtonB")) { SetNavFocus(false); return; }
            if (navItems.Count == 0) return;
            // From idle, the first D-pad press selects the farthest item in that direction.
            if (navIdle)
            {
                float sx0 = 0f, sy0 = 0f;
                if (PadDown("JoyDPadUp")) sy0 = -1f;
                else if (PadDown("JoyDPadDown")) sy0 = 1f;
                else if (PadDown("JoyDPadLeft")) sx0 = -1f;
                else if (PadDown("JoyDPadRight")) sx0 = 1f;
                if (sx0 != 0f || sy0 != 0f)
                {
                    navIdle = false;
                    int far0 = FarthestItem(TabMode ? navStop : '\0', sx0, sy0);
                    // If nothing lies in that direction, selection falls back to the first item of
                    // the stop, or to the first item after the headers.
                    navIndex = far0 >= 0 ? far0 : (TabMode ? FirstItemOf(navStop) : (navHeaderCount < navItems.Count ? navHeaderCount : 0));
                    RememberNavPosition();
                }
                return;
            }
            // The item list is rebuilt each repaint and may have shrunk, so the index is checked
            // again before use.
            if (navIndex < 0 || navIndex >= navItems.Count || (TabMode && navItems[navIndex].Win != navStop)) navIndex = FirstItemOf(navStop);
            if (navIndex < 0) return;
            if (navQuiet) { if (PadDown("JoyDPadUp") || PadDown("JoyDPadDown") || PadDown("JoyDPadLeft") || PadDown("JoyDPadRight") || PadDown("JoyButtonA")) navQuiet = false; }
            if (PadDown("JoyDPadUp")) NavMove(0f, -1f);
            else if (PadDown("JoyDPadDown")) NavMove(0f, 1f);
            else if (PadDown("JoyDPadLeft")) NavMove(-1f, 0f);
            else if (PadDown("JoyDPadRight")) NavMove(1f, 0f);
            RememberNavPosition();
            // Pressing A on the frame focus was toggled does not activate an item.
            if (UnityEngine.Time.frameCount > focusStartFrame && (!TabMode || navItems[navIndex].Win == navStop))
            {
                if (PadDown("JoyButtonA"))
                {
                    var activate = navItems[navIndex].Act;
                    // Activation is queued, so its effects happen outside this input step.
                    if (activate != null) uiActions.Enqueue(activate);
                }
            }
        }
    }
}
