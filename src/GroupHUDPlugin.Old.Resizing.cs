/*
 * Draws the group panel and single-card windows, scrolls a panel that is taller than its box,
 * shows hover hints in a separate window, and lets the user zoom or resize windows by a corner
 * grip or the right and bottom edges. Each window first measures its cards, then derives content,
 * box and scroll sizes, then draws the cards inside BeginScroll/EndScroll when they overflow. A
 * mouse-down on the grip or an edge starts a resize through StartResize. HandleResizeDrag and
 * HandleScrollDrag then follow raw drag events, write config entries, and save on release. The
 * panel and card windows share panelResize; activeScroll and the next/shown hint fields are also
 * shared across windows.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        private void DrawWindow(int id)
        {
            BeginWin(id);
            ResizeInput(ResizeKind.Panel, ref panelResize);
            long own = Own;
            // With no group the leader is long.MinValue, so no member matches it and no card is
            // marked as leader.
            long leader = group != null ? group.Leader : long.MinValue;
            List<KeyValuePair<long, string>> members = Members(own);
            bool h = Horizontal;
            drawingWindow = 1;
            if (Event.current.type == EventType.Repaint) backingPanelSeen = true;
            lastLinkedRect = curWinRect;
            float[] heights = new float[members.Count];
            float sum = 0f, maxH = 0f;
            for (int i = 0; i < members.Count; i++) WatchCard(members[i].Value, members[i].Key, members[i].Key == own);
            for (int i = 0; i < members.Count; i++)
            {
                // The first pass passes false and keeps only the returned height. The matching
                // call with true further down draws the card at its final position.
                heights[i] = DrawMember(0f, 0f, members[i].Value, members[i].Key, members[i].Key == leader, members[i].Key == own, false, i == 0);
                // Vertical stacking adds a 6 px gap before every card but the first; heights 80
                // and 100 give sum 186 and maxH 100.
                sum += heights[i] + (i > 0 ? 6f : 0f);
                maxH = Mathf.Max(maxH, heights[i]);
            }
            float pw = PanelWidth;
            // A horizontal row is the card widths plus 6 px gaps, e.g. 3 cards at 250 give 3*250 +
            // 2*6 = 762; a vertical stack is one card wide.
            float contentW = h && members.Count > 0 ? members.Count * pw + (members.Count - 1) * 6f : pw;
            // A horizontal row is as tall as its tallest card, a vertical stack as tall as the
            // sum; the result is never below 20.
            panelContentHeight = Mathf.Max(20f, h ? maxH : sum);
            // Smallest box while scrolling: the tallest card stays fully visible.
            panelMinHeight = Mathf.Min(panelContentHeight, Mathf.Max(InviteTimeout, maxH));
            float ph = PanelHeightEntry.Value;
            // A stored height of 0 or less means automatic, i.e. the full content. Otherwise the
            // box is at least panelMinHeight: stored 150, content 300, minimum 100 gives a 150 box
            // that scrolls.
            float boxH = ph > 0f ? Mathf.Max(panelMinHeight, ph) : panelContentHeight;
            // The 0.5 px tolerance keeps rounding differences from switching scrolling on.
            panelScrolling = boxH < panelContentHeight - 0.5f;
            panelNaturalHeight = panelScrolling ? boxH : panelContentHeight;
            // The extra 10 px makes room for the scrollbar drawn by EndScroll.
            panelNaturalWidth = contentW + (panelScrolling ? 10f : 0f);
            // Backing is the box, not the content.
            if (panelScrolling && Event.current.type == EventType.Repaint && InventoryGui.IsVisible() && (!drawingClipped || clipFirstPiece))
                backingPanel.Add(new BackingItem { R = ScaledRect(curWinRect, curPanelScale),
                    Alpha = 1f, Size = Mathf.Clamp(scale.Value, 0.5f, 2f), Block = true, Z = curWinZ });
            // Cards scroll as a unit; each records its offset for linked windows.
            Rect view = new Rect(0f, 0f, panelNaturalWidth, panelNaturalHeight);
            // Scroll position is kept per WindowId, so it survives between frames.
            if (panelScrolling) BeginScroll(WindowId, view, panelContentHeight);
            // Offsets are rebuilt on every pass, so they hold only members drawn in this pass.
            linkedCardOffsets.Clear();
            float pos = 0f;
            for (int i = 0; i < members.Count; i++)
            {
                float x = h ? pos : 0f, y0 = h ? 0f : pos;
                linkedCardOffsets[members[i].Value] = new Vector2(x, y0);
                cardHeights[members[i].Value] = heights[i];
                Rect r = new Rect(x, y0, pw, heights[i]);
                // With the inventory open every card is fully shown; otherwise the card's own
                // watch alpha decides, and cards nearly faded out are skipped entirely.
                uiFade = InventoryGui.IsVisible() ? 1f : WatchCard(members[i].Value, members[i].Key, members[i].Key == own).Alpha;
                GUI.color = Fd(Color.white);
                if (uiFade > 0.005f)
                {
                    DrawPanelCard(r);
                    DrawMember(x, y0, members[i].Value, members[i].Key, members[i].Key == leader, members[i].Key == own, true, i == 0);
                }
                // uiFade and GUI.color are restored after each card so the next card and later
                // drawing start unfaded.
                uiFade = 1f;
                GUI.color = Color.white;
                // The step is the card width in a row or its height in a stack, plus the same 6 px
                // gap used when the sizes were summed.
                pos += (h ? pw : heights[i]) + 6f;
            }
            if (panelScrolling) EndScroll(WindowId, view);
            // The flag is cleared once the scroll groups are closed, so it is only true while this
            // window's cards are drawn.
            panelScrolling = false;
            if (Event.current.type == EventType.Repaint && YellowFrameOn('P') && members.Count > 0)
                DrawFrame(new Rect(0f, 0f, panelNaturalWidth, panelNaturalHeight), HoverYellow, 3f);
            if (Event.current.type == EventType.Repaint && !drawingClipped) ApplyBacking();
            // An empty panel gets no grip or edge marks, although ResizeInput at the top still
            // ran.
            if (members.Count > 0) ResizeVisuals(ResizeKind.Panel, ref panelResize);
        }

        // A single member card in a window of its own.
        private void DrawCardWindow(int id)
        {
            BeginWin(id);
            ResizeInput(ResizeKind.Card, ref panelResize);
            KeyValuePair<long, string> pair;
            // An id not found in cardWindows ends drawing here, after resize input was already
            // handled.
            if (!cardWindows.TryGetValue(id, out pair)) return;
            long own = Own, leader = group != null ? group.Leader : long.MinValue;
            drawingWindow = 1;
            if (Event.current.type == EventType.Repaint) backingPanelSeen = true;
            CardWatch watch = WatchCard(pair.Value, pair.Key, pair.Key == own);
            // Same two-pass scheme as the panel: measure with false, draw with true only when the
            // card is visible.
            float h = DrawMember(0f, 0f, pair.Value, pair.Key, pair.Key == leader, pair.Key == own, false, true);
            cardHeights[pair.Value] = h;
            uiFade = InventoryGui.IsVisible() ? 1f : watch.Alpha;
            GUI.color = Fd(Color.white);
            Rect r = new Rect(0f, 0f, PanelWidth, h);
            if (uiFade > 0.005f)
            {
                DrawPanelCard(r);
                DrawMember(0f, 0f, pair.Value, pair.Key, pair.Key == leader, pair.Key == own, true, true);
            }
            uiFade = 1f;
            GUI.color = Color.white;
            if (Event.current.type == EventType.Repaint && YellowFrameOn('P'))
                DrawFrame(r, HoverYellow, 3f);
            if (Event.current.type == EventType.Repaint && !drawingClipped) ApplyBacking();
            // Card windows share panelResize with the panel, so only one of them can be resized at
            // a time.
            ResizeVisuals(ResizeKind.Card, ref panelResize);
        }

        private ScrollState GetScroll(int key)
        {
            ScrollState s;
            // States are created on first use and kept in scrolls, so a key's position persists
            // across frames.
            if (!scrolls.TryGetValue(key, out s)) { s = new ScrollState(); scrolls[key] = s; }
            return s;
        }

        private void BeginScroll(int key, Rect view, float contentH)
        {
            ScrollState s = GetScroll(key);
            // Max is how far the content overflows the view: content 300 in a 150 view gives 150;
            // content that fits gives 0.
            s.Max = Mathf.Max(0f, contentH - view.height);
            s.Scale = curWinScale; // converts screen-space drags to window space
            // The old position is clamped again because the content may have shrunk since the last
            // frame.
            s.Y = Mathf.Clamp(s.Y, 0f, s.Max);
            Event e = Event.current;
            if (!drawingClipped && e.type == EventType.ScrollWheel && view.Contains(e.mousePosition))
            {
                // Each wheel delta unit scrolls 20 px; the event is used so windows behind do not
                // scroll too.
                s.Y = Mathf.Clamp(s.Y + e.delta.y * 20f, 0f, s.Max);
                e.Use();
            }
            // The outer group clips to the view; the inner group is shifted up by the scroll
            // position so cards draw at their own coordinates.
            GUI.BeginGroup(view);
            GUI.BeginGroup(new Rect(0f, -s.Y, view.width, Mathf.Max(contentH, view.height)));
            // SetHint adds this offset to turn scrolled content positions back into window
            // positions.
            curContentOffset = new Vector2(view.x, view.y - s.Y);
        }

        private void EndScroll(int key, Rect view)
        {
            // Closes the two groups opened in BeginScroll; every BeginScroll call must be paired
            // with this.
            GUI.EndGroup();
            GUI.EndGroup();
            curContentOffset = Vector2.zero;
            ScrollState s = GetScroll(key);
            // No scrollbar is drawn or handled when the overflow is at most 0.5 px.
            if (s.Max <= 0.5f) return;
            // The bar ends above the grip hit area so the two do not overlap.
            float gripTop = Mathf.Min(view.yMax - 2f, curWinRect.height - GripHitSize - 4f);
            Rect bar = new Rect(view.xMax - 4f - 4f, view.y + 2f, 4f, Mathf.Max(20f, gripTop - view.y - 2f));
            // The thumb is the visible fraction of the bar, at least 16 px: bar 130, view 150, max
            // 150 gives 130*150/300 = 65.
            float thumbH = Mathf.Max(16f, bar.height * view.height / (view.height + s.Max));
            // The thumb moves over the free track by the fraction Y/Max, so Y at Max puts it at
            // the bottom.
            Rect thumb = new Rect(bar.x, bar.y + (bar.height - thumbH) * (s.Y / s.Max), bar.width, thumbH);
            Event e = Event.current;
            // Clicks are accepted 4 px to either side of the thin bar.
            Rect barWide = new Rect(bar.x - 4f, bar.y, bar.width + 8f, bar.height);
            if (!drawingClipped && e.type == EventType.MouseDown && e.button == 0 && barWide.Contains(e.mousePosition))
            {
                // Only the vertical position is tested, since x is placed inside the thumb.
                if (thumb.Contains(new Vector2(thumb.x + 1f, e.mousePosition.y)))
                {
                    // Track is the thumb's free travel, at least 1 so HandleScrollDrag never
                    // divides by zero.
                    s.Dragging = true; s.StartMouseY = screenMouse.y; s.StartY = s.Y; s.Track = Mathf.Max(1f, bar.height - thumbH);
                    activeScroll = s;
                }
                else s.Y = Mathf.Clamp(s.Y + (e.mousePosition.y < thumb.y ? -view.height : view.height) * 0.9f, 0f, s.Max);
                e.Use();
            }
            if (e.type == EventType.Repaint)
            {
                GUI.color = Fd(new Color(0f, 0f, 0f, 0.35f));
                GUI.DrawTexture(bar, Texture2D.whiteTexture, ScaleMode.StretchToFill);
                GUI.color = Fd(s.Dragging || barWide.Contains(e.mousePosition) ? HoverYellow : new Color(Gold.r, Gold.g, Gold.b, 0.8f));
                GUI.DrawTexture(thumb, Texture2D.whiteTexture, ScaleMode.StretchToFill);
                GUI.color = Fd(Color.white);
            }
        }

        // Consume every drag while one is active: otherwise a held scrollbar
        // keeps scrolling every window it slides across.
        private void HandleScrollDrag()
        {
            if (activeScroll == null) return;
            Event e = Event.current;
            if (e.rawType == EventType.MouseDrag)
            {
                // rawType still reports the drag after another window used the event. The screen
                // delta is divided by the window scale into window units.
                float dy = (screenMouse.y - activeScroll.StartMouseY) / Mathf.Max(0.1f, activeScroll.Scale);
                // Moving the thumb across the whole track scrolls the whole range: Track 65, Max
                // 150 and dy 13 scroll by 30.
                activeScroll.Y = Mathf.Clamp(activeScroll.StartY + dy * activeScroll.Max / activeScroll.Track, 0f, activeScroll.Max);
                e.Use();
            }
            else if (e.rawType == EventType.MouseUp)
            {
                activeScroll.Dragging = false;
                activeScroll = null;
                e.Use();
            }
        }

        private void ShowGripTooltip(Rect grip)
        {
            SetHint(grip, Tr("Drag: zoom · Shift + drag: width and height · Double-click: default size",
                "Ziehen: zoomen · Shift + Ziehen: Breite und Höhe · Doppelklick: Standard"));
        }

        // Hints are gathered during repaint and shown from the next layout on,
        // drawn in a window of their own.
        private void SetHint(Rect anchor, string text)
        {
            // Only the unclipped repaint pass records a hint; when several calls happen in one
            // repaint, the last one wins.
            if (drawingClipped || Event.current.type != EventType.Repaint) return;
            nextHintText = text;
            // The anchor is turned into position from the window origin plus any scroll offset, so
            // the hint window can be placed outside its window.
            nextHintAnchor = new Rect(curWinRect.x + curContentOffset.x + anchor.x,
                curWinRect.y + curContentOffset.y + anchor.y, anchor.width, anchor.height);
            nextHintScale = curWinScale;
            nextHintWindow = drawingWindow;
        }

        private void DrawHintWindow()
        {
            // At the first layout after a repaint the collected hint becomes the shown one. If
            // nothing was set during that repaint, the shown text becomes null and the hint
            // disappears.
            if (Event.current.type == EventType.Layout && hintCollected)
            {
                shownHintText = nextHintText;
                shownHintAnchor = nextHintAnchor;
                shownHintWindow = nextHintWindow;
                shownHintScale = nextHintScale;
                nextHintText = null;
                hintCollected = false;
            }
            if (Event.current.type == EventType.Repaint) hintCollected = true;
            if (string.IsNullOrEmpty(shownHintText) || !InventoryGui.IsVisible()) return;
            float s = shownHintScale;
            // Everything below is drawn in units divided by the scale, which is why the screen
            // size is divided by s.
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            string text = shownHintText;
            string[] lines = text.Split('\n');
            float wd = 0f;
            foreach (string ln in lines) wd = Mathf.Max(wd, distanceStyle.CalcSize(new GUIContent(ln)).x);
            // Width is the longest line plus GripSize for padding; each line is 16 px high.
            float w = Mathf.Ceil(wd) + GripSize, h = 4f + lines.Length * 16f;
            // The hint is right-aligned with its anchor and clamped to stay on screen
            // horizontally.
            float x = Mathf.Clamp(shownHintAnchor.xMax - w, 0f, Mathf.Max(0f, Screen.width / s - w));
            float y = shownHintAnchor.yMax + 6f;
            // If it would run off the bottom, it is placed above the anchor instead.
            if (y + h > Screen.height / s) y = shownHintAnchor.y - h - 4f;
            GUI.Window(HintWindowId, new Rect(x, y, w, h), delegate (int id)
            {
                DrawCard(new Rect(0f, 0f, w, h), 0.9f);
                for (int i = 0; i < lines.Length; i++)
                    GUI.Label(new Rect(6f, 2f + i * 16f, w - GripSize, 16f), lines[i], distanceStyle);
            }, GUIContent.none, GUIStyle.none);
            if (otherUiOnTop) GUI.BringWindowToBack(HintWindowId);
            else GUI.BringWindowToFront(HintWindowId);
        }

        private Rect GripRect()
        {
            // The visible grip sits 3 px inside the bottom-right corner.
            return new Rect(curWinRect.width - GripSize - 3f, curWinRect.height - GripSize - 3f, GripSize, GripSize);
        }

        // Hit areas: the corner grip and the right and bottom edges.
        private Rect GripHit()
        {
            return new Rect(curWinRect.width - GripHitSize, curWinRect.height - GripHitSize, GripHitSize, GripHitSize);
        }
        /// <summary>
        /// Both edge strips stop short of the grip hit square, so a click lands in only one area.
        /// </summary>
        private Rect EdgeRight() { return new Rect(curWinRect.width - 6f, 4f, 6f, Mathf.Max(0f, curWinRect.height - GripHitSize - 6f)); }
        private Rect EdgeBottom() { return new Rect(4f, curWinRect.height - 6f, Mathf.Max(0f, curWinRect.width - GripHitSize - 6f), 6f); }

        private bool ResizeAllowed
        {
            get { return InventoryGui.IsVisible() && !lockWindows.Value && showResizeGrip.Value && !drawingClipped; }
        }

        private void ResizeInput(ResizeKind kind, ref ResizeState state)
        {
            // Closing the inventory or locking windows ends any drag, except in the clipped pass,
            // which only draws.
            if (!InventoryGui.IsVisible() || lockWindows.Value)
            {
                if (!drawingClipped) state.Active = false;
                return;
            }
            if (!ResizeAllowed) return;
            Event e = Event.current;
            if (e.type != EventType.MouseDown || e.button != 0) return;
            // The menu has its own zoom; panel and card windows share one zoom entry.
            ConfigEntry<float> s = kind == ResizeKind.Menu ? menuScale : scale;
            if (GripHit().Contains(e.mousePosition))
            {
                // A grip click starts a drag. A quick repeat (400 ms, 10 px)
                // resets zoom and position; with Shift, width and height.
                float clickNow = Time.unscaledTime;
                // sqrMagnitude below 100 means within 10 px of the last click.
                bool dbl = clickNow - state.LastClick < 0.4f && (screenMouse - state.LastClickPos).sqrMagnitude < 100f;
                // After a double click the time is set to -10 so a third quick click starts a new
                // pair.
                state.LastClick = dbl ? -10f : clickNow;
                state.LastClickPos = screenMouse;
                if (dbl)
                {
                    state.Active = false;
                    // A plain double click resets zoom and position; a card window resets its own
                    // stored position.
                    if (!e.shift) s.Value = (float)s.DefaultValue;
                    if (!e.shift)
                    {
                        if (kind == ResizeKind.Menu) { menuX.Value = (float)menuX.DefaultValue; menuY.Value = (float)menuY.DefaultValue; }
                        else if (kind == ResizeKind.Panel) { panelX.Value = (float)panelX.DefaultValue; panelY.Value = (float)panelY.DefaultValue; }
                        else if (cardWindows.ContainsKey(curWinId)) ResetCardPos(cardWindows[curWinId].Value);
                    }
                    else if (kind == ResizeKind.Menu)
                    {
                        MenuWidthEntry.Value = (float)MenuWidthEntry.DefaultValue;
                        // A menu or panel height of 0 is the automatic height, so Shift + double
                        // click also returns to automatic.
                        MenuHeightEntry.Value = 0f;
                    }
                    else
                    {
                        cardWidth.Value = (float)cardWidth.DefaultValue;
                        if (kind == ResizeKind.Panel) PanelHeightEntry.Value = 0f;
                    }
                    Config.Save();
                }
                else StartResize(kind, ref state, !e.shift, true, kind != ResizeKind.Card);
                e.Use();
                return;
            }
            bool right = EdgeRight().Contains(e.mousePosition);
            // Card windows have no bottom edge, as their height follows the card.
            bool bottom = kind != ResizeKind.Card && EdgeBottom().Contains(e.mousePosition);
            if (right || bottom)
            {
                StartResize(kind, ref state, false, right, bottom);
                e.Use();
            }
        }

        private void ResizeVisuals(ResizeKind kind, ref ResizeState state)
        {
            if (!InventoryGui.IsVisible() || lockWindows.Value || !showResizeGrip.Value) return;
            Event e = Event.current;
            if (e.type != EventType.Repaint) return;
            Rect grip = GripRect();
            // The clipped pass draws the dots in their active state but shows no hover or tooltip.
            if (drawingClipped)
            {
                DrawGripDots(grip, false, state.Active);
                return;
            }
            bool gripHover = GripHit().Contains(e.mousePosition);
            if (gripHover && showTooltips.Value && !state.Active) ShowGripTooltip(grip);
            DrawGripDots(grip, gripHover, state.Active);
            // The yellow marks the edge about to be dragged, or the active one.
            bool rightHover = !gripHover && EdgeRight().Contains(e.mousePosition);
            bool bottomHover = !gripHover && kind != ResizeKind.Card && EdgeBottom().Contains(e.mousePosition);
            // An edge is also marked during an active single-axis drag, even when the mouse has
            // left the edge.
            if (rightHover || bottomHover || (state.Active && (!state.AxisX || !state.AxisY)))
            {
                GUI.color = Fd(new Color(HoverYellow.r, HoverYellow.g, HoverYellow.b, 0.8f));
                if (rightHover || (state.Active && state.AxisX && !state.AxisY))
                    GUI.DrawTexture(new Rect(curWinRect.width - 2f, 6f, 2f, curWinRect.height - GripSize), Texture2D.whiteTexture, ScaleMode.StretchToFill);
                if (bottomHover || (state.Active && state.AxisY && !state.AxisX))
                    GUI.DrawTexture(new Rect(6f, curWinRect.height - 2f, curWinRect.width - GripSize, 2f), Texture2D.whiteTexture, ScaleMode.StretchToFill);
                GUI.color = Fd(Color.white);
            }
        }

        private void StartResize(ResizeKind kind, ref ResizeState state, bool zoom, bool axisX, bool axisY)
        {
            ConfigEntry<float> s = kind == ResizeKind.Menu ? menuScale : scale;
            state.Active = true;
            state.Zoom = zoom;
            state.AxisX = axisX;
            state.AxisY = axisY;
            state.Kind = kind;
            state.StartScale = s.Value; state.Scale = curWinScale;
            state.StartMouse = screenMouse;
            state.StartW = curWinRect.width; state.StartH = curWinRect.height;
            // Start position is kept in screen pixels (window position times scale) for the
            // on-screen room check in UpdateResize.
            state.StartScreenX = curWinRect.x * curWinScale;
            state.StartScreenY = curWinRect.y * curWinScale;
            state.StartCardW = PanelWidth;
            // A horizontal group spreads the width drag over all its cards.
            state.Cards = kind == ResizeKind.Panel && Horizontal ? Mathf.Max(1, panelMemberCount) : 1;
        }

        private static void DrawGripDots(Rect grip, bool hover, bool active)
        {
            if (Event.current.type != EventType.Repaint) return;
            GUI.color = Fd(hover || active ? HoverYellow : new Color(Gold.r, Gold.g, Gold.b, 0.6f));
            // Row r has r+1 dots, so six dots form a triangle pointing into the bottom-right
            // corner.
            for (int row = 0; row < 3; row++)
                for (int col = 0; col <= row; col++)
                    GUI.DrawTexture(new Rect(grip.xMax - 2f - col * 4f, grip.yMax - 2f - (2 - row) * 4f, 2f, 2f), Texture2D.whiteTexture);
            GUI.color = Fd(Color.white);
        }

        private void HandleResizeDrag()
        {
            UpdateResize(ref panelResize);
            UpdateResize(ref menuResize);
        }

        private void UpdateResize(ref ResizeState state)
        {
            if (!state.Active) return;
            Event e = Event.current;
            // Closing the inventory mid-drag ends the resize and saves what was set so far.
            if (!InventoryGui.IsVisible()) { state.Active = false; Config.Save(); return; }
            EventType rawType = e.rawType;
            if (rawType == EventType.MouseDrag)
            {
                // Screen deltas are divided by the start scale into window units; the 0.1 floor
                // avoids dividing by zero.
                float sf = Mathf.Max(0.1f, state.Scale);
                float dx = (screenMouse.x - state.StartMouse.x) / sf;
                float dy = (screenMouse.y - state.StartMouse.y) / sf;
                if (state.Zoom)
                {
                    // Zoom is capped so the window still fits on screen from
                    // where it started.
                    ConfigEntry<float> s = state.Kind == ResizeKind.Menu ? menuScale : scale;
                    float sw = Mathf.Max(1f, state.StartW);
                    float sizeX = Mathf.Max(1f, state.StartW * state.Scale);
                    float sizeY = Mathf.Max(1f, state.StartH * state.Scale);
                    // room is how many times the current on-screen size still fits between the
                    // start position and the screen's right and bottom edges.
                    float room = Mathf.Min((Screen.width - state.StartScreenX) / sizeX, (Screen.height - state.StartScreenY) / sizeY);
                    // The cap is never below the start zoom and stays within 0.5 to 2.
                    float zoomCap = Mathf.Clamp(Mathf.Max(state.StartScale, state.StartScale * room), 0.5f, 2f);
                    // Zoom follows the width ratio, rounded to 0.01: start width 300, drag 60 and
                    // zoom 1 give 1.2, held to the cap if room allows less.
                    float val = Mathf.Round(Mathf.Clamp(state.StartScale * (sw + dx) / sw, 0.5f, zoomCap) * 100f) / 100f;
                    // Writing only on a real change avoids firing config updates on every drag
                    // event.
                    if (!Mathf.Approximately(val, s.Value)) s.Value = val;
                }
                else if (state.Kind == ResizeKind.Menu)
                {
                    if (state.AxisX) MenuWidthEntry.Value = Mathf.Round(Mathf.Clamp(state.StartW + dx, MenuMinWidth, MenuMaxWidth));
                    if (state.AxisY)
                    {
                        float nh = state.StartH + dy;
                        // Dragging to within 1 px of the full height stores 0, the automatic
                        // height; otherwise the height is at least 80.
                        MenuHeightEntry.Value = nh >= menuFullHeight - 1f ? 0f : Mathf.Round(Mathf.Max(80f, nh));
                    }
                }
                else
                {
                    // The width drag is split among the cards and held between 230 and
                    // CardMaxWidth.
                    if (state.AxisX) cardWidth.Value = Mathf.Round(Mathf.Clamp(state.StartCardW + dx / state.Cards, 230f, CardMaxWidth));
                    if (state.Kind == ResizeKind.Panel && state.AxisY)
                    {
                        float nh = state.StartH + dy;
                        // As with the menu, reaching the content height switches back to automatic
                        // height; below that, the box cannot go under panelMinHeight.
                        PanelHeightEntry.Value = nh >= panelContentHeight - 1f ? 0f : Mathf.Round(Mathf.Max(panelMinHeight, nh));
                    }
                }
                e.Use();
            }
            else if (rawType == EventType.MouseUp)
            {
                state.Active = false;
                // Config is saved once on release rather than on every drag step.
                Config.Save();
                e.Use();
            }
        }
    }
}
