/*
 * Draws the group panel window and the detached single-card windows, then runs the panel's own
 * scroll bar, hover hints and the corner and edge grips that zoom or resize windows. DrawWindow
 * measures each member card, places the cards from a stored plan or by stacking them, works out
 * whether a configured height forces scrolling, then draws the cards between BeginScroll and
 * EndScroll and records the grip corners. A mouse-down on a grip or edge only starts a resize in
 * StartResize. HandleResizeDrag and HandleScrollDrag then follow the later drag and release
 * through rawType and the screen mouse position, writing config entries. Hints are stored by
 * SetHint during repaint and shown by DrawHintWindow on a later layout pass.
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
        /// <summary>
        /// Lays out and draws every group member as a card in one window. Each card is first
        /// measured, then drawn with its background and alert. The card bottom-right corners are
        /// recorded for the resize grips.
        /// </summary>
        private void DrawWindow(int id)
        {
            BeginWin(id);
            // Runs before any card is drawn, so the grip corners it hit-tests are the ones this
            // method stored on its previous call.
            ResizeInput(ResizeKind.Panel, ref panelResize);

            long own = Own;
            long leader = group != null ? group.Leader : long.MinValue;
            var members = Members(own);
            bool horizontal = Horizontal;
            drawingWindow = 1;
            if (Event.current.type == EventType.Repaint) backingPanelSeen = true;
            lastLinkedRect = curWinRect;

            float[] heights = new float[members.Count];
            float totalW = 0f, totalH = 0f;
            // Every member is passed through WatchCard before measuring; the returned watch is
            // only read later, for the fade alpha.
            for (int i = 0; i < members.Count; i++)
                WatchCard(members[i].Value, members[i].Key, members[i].Key == own);
            for (int i = 0; i < members.Count; i++)
            {
                // This call is used for its returned height only. The call with true comes later,
                // after the card background has been drawn at the final position.
                heights[i] = DrawMember(0, 0, members[i].Value, members[i].Key,
                    members[i].Key == leader, members[i].Key == own, false, i == 0);
                // totalW ends up as the stacked height of all cards with 6 px gaps, and totalH as
                // the tallest card. Heights 50, 70 and 60 give totalW = 192 and totalH = 70.
                totalW += heights[i] + (i > 0 ? 6f : 0f);
                totalH = Mathf.Max(totalH, heights[i]);
            }

            // Card positions: either from the stored plan, or the default concatenation.
            float[] left = new float[members.Count];
            float[] top = new float[members.Count];
            // The plan is used only when its length matches the current member count. After a
            // member joins or leaves, the cards fall back to the default stacking.
            bool planned = planActive && planLefts.Length == members.Count;
            if (planned)
            {
                Array.Copy(planLefts, left, members.Count);
                Array.Copy(planTops, top, members.Count);
            }
            else
            {
                // Horizontal layouts step by PanelWidth + 6, and vertical ones by each card's
                // height + 6. With PanelWidth 200, three horizontal cards start at x = 0, 206 and
                // 412.
                float pos = 0f;
                for (int i = 0; i < members.Count; i++)
                {
                    left[i] = horizontal ? pos : 0f;
                    top[i] = horizontal ? 0f : pos;
                    pos += (horizontal ? PanelWidth : heights[i]) + 6f;
                }
            }
            // An unplanned horizontal panel is n cards plus n−1 gaps wide (three cards of 200 give
            // 612). A vertical panel, or one with no members, is a single card wide.
            float panelWidth = planned ? planW : horizontal && members.Count > 0
                ? members.Count * PanelWidth + (members.Count - 1) * 6f : PanelWidth;

            // Content height is the tallest card when horizontal and the stacked sum when
            // vertical, with a floor of 20.
            panelContentHeight = Mathf.Max(20f, planned ? planH : horizontal ? totalH : totalW);
            // A configured height can never shrink the panel below the tallest card, or below
            // 60 px if that is larger. The minimum also never exceeds the content itself.
            panelMinHeight = Mathf.Min(panelContentHeight,
                Mathf.Max(60f, totalH));
            float configured = PanelHeightEntry.Value;
            // A configured height of zero or less, or an active plan, means the panel simply fits
            // its content. With content 192, tallest card 70 and configured 100, the minimum is 70
            // and the height is 100, so the panel scrolls.
            float panelHeight = configured <= 0f || planned ? panelContentHeight
                : Mathf.Max(panelMinHeight, configured);
            // The half-pixel tolerance keeps rounding from adding a scroll bar when the height
            // matches the content.
            panelScrolling = panelHeight < panelContentHeight - 0.5f;
            panelNaturalHeight = panelScrolling ? panelHeight : panelContentHeight;
            // The 10 px extra leaves room for the 4 px scroll track that EndScroll draws 8 px
            // inside the right edge.
            panelNaturalWidth = panelWidth + (panelScrolling ? 10f : 0f);

            // Backing only while scrolling and only for the first clip piece.
            if (panelScrolling && Event.current.type == EventType.Repaint
                && InventoryGui.IsVisible()
                && (!drawingClipped || clipFirstPiece))
            {
                // The backing size is clamped to 0.5–2, the same range that zoom dragging allows
                // for panelScale.
                backingPanel.Add(new BackingItem { R = ScaledRect(curWinRect, curPanelScale),
                    Alpha = 1f, Size = Mathf.Clamp(panelScale.Value, 0.5f, 2f), Block = true, Z = curWinZ });
            }

            Rect view = new Rect(0f, 0f, panelNaturalWidth, panelNaturalHeight);
            // WindowId is the scroll key, so the scroll position survives between frames in the
            // scrolls dictionary.
            if (panelScrolling) BeginScroll(WindowId, view, panelContentHeight);

            // The offsets are rebuilt on every call and keyed by the member's string value, so
            // entries for members who left are dropped.
            linkedCardOffsets.Clear();
            for (int i = 0; i < members.Count; i++)
            {
                float x = left[i];
                float y = top[i];
                linkedCardOffsets[members[i].Value] = new Vector2(x, y);
                cardHeights[members[i].Value] = heights[i];
                // With the inventory open, cards are fully opaque; otherwise the watch alpha fades
                // them. uiFade and GUI.color are reset after each card, so the next card and the
                // code after the loop start from 1 and white.
                uiFade = InventoryGui.IsVisible() ? 1f : WatchCard(members[i].Value, members[i].Key, members[i].Key == own).Alpha;
                GUI.color = Fd(Color.white);
                // A card faded below 0.005 is skipped entirely, including its background and
                // alert.
                if (uiFade > 0.005f)
                {
                    DrawPanelCard(new Rect(x, y, PanelWidth, heights[i]));
                    DrawMember(x, y, members[i].Value, members[i].Key, members[i].Key == leader,
                        members[i].Key == own, true, i == 0);
                    DrawCardAlert(new Rect(x, y, PanelWidth, heights[i]), members[i].Key);
                }
                uiFade = 1f;
                GUI.color = Color.white;
            }

            int last = members.Count - 1;
            // Corners are recorded only when there are cards and no scrolling. Otherwise
            // GripCorner falls back to the window's own bottom-right. A vertical stack whose last
            // card starts at 152 with height 60 puts the grip at (PanelWidth, 212).
            panelGripCornerSet = last >= 0 && !panelScrolling;
            if (panelGripCornerSet)
                panelGripCorner = new Vector2(left[last] + PanelWidth, top[last] + heights[last]);
            // One corner per card lets each card's bottom-right act as a grip.
            panelCardCorners.Clear();
            if (panelGripCornerSet)
                for (int i = 0; i < members.Count; i++)
                    panelCardCorners.Add(new Vector2(left[i] + PanelWidth, top[i] + heights[i]));
            // EndScroll must pair with BeginScroll, because together they open and close two
            // nested GUI groups.
            if (panelScrolling) EndScroll(WindowId, view);
            panelScrolling = false;

            if (Event.current.type == EventType.Repaint && YellowFrameOn('P') && members.Count > 0)
                DrawFrame(new Rect(0f, 0f, panelNaturalWidth, panelNaturalHeight), HoverYellow, 3f);

            // Backing is applied only on the unclipped repaint pass.
            if (Event.current.type == EventType.Repaint && !drawingClipped)
                ApplyBacking();
            // With no members, no grips are drawn at all.
            if (members.Count > 0) ResizeVisuals(ResizeKind.Panel, ref panelResize);
        }

        /// <summary>
        /// Draws one detached member card. The window id looks up the member's key and value in
        /// cardWindows. ResizeInput runs even when the id is unknown and the method returns early.
        /// </summary>
        private void DrawCardWindow(int id)
        {
            BeginWin(id);
            // Card windows share panelResize with the panel. The Card kind gets no bottom edge and
            // uses the window's own corner as its single grip.
            ResizeInput(ResizeKind.Card, ref panelResize);
            KeyValuePair<long, string> entry;
            if (!cardWindows.TryGetValue(id, out entry)) return;
            long own = Own;
            long leader = group != null ? group.Leader : long.MinValue;
            drawingWindow = 1;
            if (Event.current.type == EventType.Repaint) backingPanelSeen = true;

            CardWatch watch = WatchCard(entry.Value, entry.Key, entry.Key == own);

            float height = DrawMember(0, 0, entry.Value, entry.Key, entry.Key == leader,
                entry.Key == own, false, true);
            cardHeights[entry.Value] = height;

            uiFade = InventoryGui.IsVisible() ? 1f : watch.Alpha;
            GUI.color = Fd(Color.white);
            if (uiFade > 0.005f)
            {
                DrawPanelCard(new Rect(0, 0, PanelWidth, height));
                DrawMember(0, 0, entry.Value, entry.Key, entry.Key == leader, entry.Key == own, true, true);
                DrawCardAlert(new Rect(0, 0, PanelWidth, height), entry.Key);
            }
            uiFade = 1f;
            GUI.color = Color.white;

            // The frame is drawn when no pad-moved key is set, or when that key names this card.
            if (Event.current.type == EventType.Repaint && YellowFrameOn('P'))
                if (padMoveKey == null || padMoveKey == "card:" + entry.Value)
                    DrawFrame(new Rect(0, 0, PanelWidth, height), HoverYellow, 3f);

            if (Event.current.type == EventType.Repaint && !drawingClipped)
                ApplyBacking();
            ResizeVisuals(ResizeKind.Card, ref panelResize);
        }

        // ---- panel scrolling -----------------------------------------------------

        private ScrollState GetScroll(int key)
        {
            // Creates the state for an unseen key on first use, so every key keeps its own scroll
            // position.
            ScrollState state;
            if (!scrolls.TryGetValue(key, out state)) { state = new ScrollState(); scrolls[key] = state; }
            return state;
        }

        /// <summary>
        /// Max is how far the content can move. Y is re-clamped because the content may have shrunk
        /// since the last frame. With content 300 and view 100, Max is 200, and a wheel delta of 3
        /// scrolls 60 px.
        /// </summary>
        private void BeginScroll(int key, Rect view, float contentH)
        {
            ScrollState state = GetScroll(key);
            state.Max = Mathf.Max(0f, contentH - view.height);
            state.Scale = curWinScale;
            state.Y = Mathf.Clamp(state.Y, 0f, state.Max);

            Event e = Event.current;
            if (!drawingClipped && e.type == EventType.ScrollWheel
                && view.Contains(e.mousePosition))
            {
                state.Y = Mathf.Clamp(state.Y + e.delta.y * 20f, 0f, state.Max);
                e.Use();
            }

            GUI.BeginGroup(view);
            // The outer group clips to the view. The inner group is shifted up by Y, so content
            // drawn at its own y appears scrolled.
            GUI.BeginGroup(new Rect(0f, -state.Y, view.width, Mathf.Max(contentH, view.height)));
            // SetHint adds this offset to turn content coordinates into window coordinates.
            curContentOffset = new Vector2(view.x, view.y - state.Y);
        }

        /// <summary>
        /// Closes both groups opened by BeginScroll. The track and thumb are drawn only when there
        /// is more than half a pixel to scroll.
        /// </summary>
        private void EndScroll(int key, Rect view)
        {
            GUI.EndGroup();
            GUI.EndGroup();
            curContentOffset = Vector2.zero;
            ScrollState state = GetScroll(key);
            if (state.Max <= 0.5f) return;

            // The track stops above the corner's drag grip.
            float cornerTop = curWinRect.height - GripHitSize - 4f;
            // The track is 4 px wide and sits 8 px from the view's right edge. It ends at
            // whichever is higher, the view bottom or the grip, and is at least 20 tall.
            Rect track = new Rect(view.xMax - 4f - 4f, view.y + 2f, 4f,
                Mathf.Max(20f, Mathf.Min(view.yMax - 2f, cornerTop) - view.y - 2f));
            // The thumb length follows the visible share of the content, with a minimum of 16. A
            // 96 px track with view 100 and Max 200 gives 32.
            float thumbH = Mathf.Max(16f, track.height * view.height / (view.height + state.Max));
            // The thumb travels over track minus thumb height in proportion to Y/Max. Here Y = 100
            // puts it 32 px down the track.
            Rect thumb = new Rect(track.x, track.y + (track.height - thumbH) * (state.Y / state.Max),
                track.width, thumbH);

            Event e = Event.current;
            Rect hit = new Rect(track.x - 4f, track.y, track.width + 8f, track.height);
            if (!drawingClipped && e.type == EventType.MouseDown && e.button == 0 && hit.Contains(e.mousePosition))
            {
                Vector2 mouse = e.mousePosition;
                // Only the mouse's y is tested against the thumb, because x is forced inside it.
                // Pressing on the thumb starts a drag. Pressing elsewhere on the strip pages by
                // 90% of the view height toward the click.
                if (thumb.Contains(new Vector2(thumb.x + 1f, mouse.y)))
                {
                    state.Dragging = true;
                    // The screen mouse position is stored so the drag can continue outside the
                    // window in HandleScrollDrag.
                    state.StartMouseY = screenMouse.y;
                    state.StartY = state.Y;
                    // Track is the thumb's travel in pixels. It is kept at least 1 because
                    // HandleScrollDrag divides by it.
                    state.Track = Mathf.Max(1f, track.height - thumbH);
                    activeScroll = state;
                }
                else state.Y = Mathf.Clamp(state.Y + (mouse.y < thumb.y ? -view.height : view.height) * 0.9f,
                    0f, state.Max);
                e.Use();
            }

            if (e.type == EventType.Repaint)
            {
                GUI.color = Fd(new Color(0f, 0f, 0f, 0.35f));
                GUI.DrawTexture(track, Texture2D.whiteTexture);
                // The thumb turns hover yellow while it is dragged or while the mouse is over the
                // widened hit strip.
                GUI.color = Fd(state.Dragging || hit.Contains(e.mousePosition) ? HoverYellow
                    : new Color(Gold.r, Gold.g, Gold.b, 0.8f));
                GUI.DrawTexture(thumb, Texture2D.whiteTexture);
                GUI.color = Fd(Color.white);
            }
        }

        // ---- scroll drag ---------------------------------------------------------

        private void HandleScrollDrag()
        {
            // rawType is read so the drag is still followed when the event is not routed to this
            // window. Mouse movement is divided by the window scale, then mapped from thumb travel
            // to content. With Max 200, Track 64 and a 16 px move, Y grows by 50.
            if (activeScroll == null) return;
            Event e = Event.current;
            if (e.rawType == EventType.MouseDrag)
            {
                float dy = (screenMouse.y - activeScroll.StartMouseY) / Mathf.Max(0.1f, activeScroll.Scale);
                activeScroll.Y = Mathf.Clamp(activeScroll.StartY + dy * activeScroll.Max / activeScroll.Track,
                    0f, activeScroll.Max);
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
            SetHint(grip, Tr(
                "Drag: zoom · Shift + drag: width and height · Double-click: default size",
                "Ziehen: zoomen · Shift + Ziehen: Breite und Höhe · Doppelklick: Standard"));
        }

        /// <summary>
        /// Hints are recorded only on the unclipped repaint pass. The anchor is turned into
        /// unscaled screen coordinates by adding the window position and the scroll offset.
        /// </summary>
        private void SetHint(Rect anchor, string text)
        {
            if (drawingClipped || Event.current.type != EventType.Repaint) return;
            nextHintText = text;
            nextHintAnchor = new Rect(curWinRect.x + curContentOffset.x + anchor.x,
                curWinRect.y + curContentOffset.y + anchor.y, anchor.width, anchor.height);
            nextHintScale = curWinScale;
            nextHintWindow = drawingWindow;
        }

        private void DrawHintWindow()
        {
            // Hints are double-buffered. What was set during a full repaint becomes visible on the
            // next Layout, and nextHintText is cleared there, so a hint disappears unless it is
            // set again.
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
            float scale = shownHintScale;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            string text = shownHintText;
            string[] lines = text.Split('\n');
            float width = 0f;
            foreach (string line in lines) width = Mathf.Max(width, distanceStyle.CalcSize(new GUIContent(line)).x);
            // The width is the widest line plus 12 px of padding, and the height is 4 px plus 16
            // per line.
            width = Mathf.Ceil(width) + 12f;
            float height = 4f + lines.Length * 16f;
            // The hint is right-aligned to the anchor's right edge and clamped to the screen in
            // scaled units.
            float x = Mathf.Clamp(shownHintAnchor.xMax - width, 0f,
                Mathf.Max(0f, Screen.width / scale - width));
            float y = shownHintAnchor.yMax + 6f;
            // When the hint would run off the bottom of the screen, it flips above the anchor.
            if (y + height > Screen.height / scale) y = shownHintAnchor.y - height - 4f;
            GUI.Window(HintWindowId, new Rect(x, y, width, height), id =>
            {
                DrawCard(new Rect(0f, 0f, width, height), 0.9f);
                for (int i = 0; i < lines.Length; i++)
                    GUI.Label(new Rect(6f, 2f + i * 16f, width - 12f, 16f), lines[i], distanceStyle);
            }, GUIContent.none, GUIStyle.none);
            // When other UI is on top, the hint goes behind it.
            if (otherUiOnTop) GUI.BringWindowToBack(HintWindowId); else GUI.BringWindowToFront(HintWindowId);
        }

        // ---- resizing ------------------------------------------------------------

        private Vector2 GripCorner(ResizeKind kind)
        {
            // The recorded panel corner is clamped into the window, so the grip never lies outside
            // it or closer than GripHitSize to the top-left.
            if (kind == ResizeKind.Panel && panelGripCornerSet)
                return new Vector2(Mathf.Clamp(panelGripCorner.x, GripHitSize, curWinRect.width),
                    Mathf.Clamp(panelGripCorner.y, GripHitSize, curWinRect.height));
            return new Vector2(curWinRect.width, curWinRect.height);
        }

        private Rect GripRect(ResizeKind kind)
        {
            Vector2 c = GripCorner(kind);
            // The visual grip sits 1 px inside the corner, while the hit area fills the full
            // GripHitSize square.
            return new Rect(c.x - GripSize - 1f, c.y - GripSize - 1f, GripSize, GripSize);
        }

        private Rect GripHit(ResizeKind kind)
        {
            Vector2 c = GripCorner(kind);
            return new Rect(c.x - GripHitSize, c.y - GripHitSize, GripHitSize, GripHitSize);
        }

        private List<Vector2> GripCorners(ResizeKind kind)
        {
            List<Vector2> result = new List<Vector2>();
            // A panel with recorded card corners gets one grip per card. Every other case gets the
            // single GripCorner.
            if (kind == ResizeKind.Panel && panelGripCornerSet && panelCardCorners.Count > 0)
                result.AddRange(panelCardCorners);
            else result.Add(GripCorner(kind));
            return result;
        }

        private static Rect GripRectAt(Vector2 c)
        {
            return new Rect(c.x - GripSize - 1f, c.y - GripSize - 1f, GripSize, GripSize);
        }

        private static Rect GripHitAt(Vector2 c)
        {
            return new Rect(c.x - GripHitSize, c.y - GripHitSize, GripHitSize, GripHitSize);
        }

        private bool OnAnyGrip(ResizeKind kind, Vector2 pos)
        {
            foreach (Vector2 c in GripCorners(kind))
                if (GripHitAt(c).Contains(pos)) return true;
            return false;
        }

        private Rect EdgeRight()
        {
            // The right edge strip stops above the corner grip's hit area, so the two never
            // overlap.
            return new Rect(curWinRect.width - 6f, 4f,
                6f, Mathf.Max(0f, curWinRect.height - GripHitSize - 6f));
        }

        private Rect EdgeBottom()
        {
            return new Rect(4f, curWinRect.height - 6f,
                Mathf.Max(0f, curWinRect.width - GripHitSize - 6f), 6f);
        }

        private bool ResizeAllowed
        {
            get { return InventoryGui.IsVisible() && !lockWindows.Value && showResizeGrip.Value && !drawingClipped; }
        }

        private void ResizeInput(ResizeKind kind, ref ResizeState state)
        {
            // Closing the inventory or locking the windows cancels an active resize. A clipped
            // draw pass leaves the state alone.
            if (!InventoryGui.IsVisible() || lockWindows.Value)
            {
                if (!drawingClipped) state.Active = false;
                return;
            }
            if (!ResizeAllowed) return;
            Event e = Event.current;
            if (e.type != EventType.MouseDown || e.button != 0) return;
            // The menu has its own zoom. Panel and card windows share panelScale.
            ConfigEntry<float> scale = kind == ResizeKind.Menu ? menuScale : panelScale;
            if (OnAnyGrip(kind, e.mousePosition))
            {
                float now = Time.unscaledTime;
                // A double click is a second press within 0.4 s and within 10 px (a squared
                // distance under 100).
                bool double_ = now - state.LastClick < 0.4f
                    && (screenMouse - state.LastClickPos).sqrMagnitude < 100f;
                // After a double click LastClick is pushed back, so a third quick click starts
                // fresh rather than counting as another double click.
                state.LastClick = double_ ? -10f : now;
                state.LastClickPos = screenMouse;
                // A double click resets zoom and position without Shift, and width and height with
                // Shift. A height of 0 means "fit the content". A single press starts a drag that
                // zooms without Shift. With Shift, a panel or menu drag sizes both axes, while a
                // card drag sizes width only.
                if (double_)
                {
                    state.Active = false;
                    if (!e.shift) scale.Value = (float)scale.DefaultValue;
                    if (!e.shift)
                    {
                        if (kind == ResizeKind.Menu) { menuX.Value = (float)menuX.DefaultValue; menuY.Value = (float)menuY.DefaultValue; }
                        else if (kind == ResizeKind.Panel)
                        {
                            panelX.Value = (float)panelX.DefaultValue;
                            panelY.Value = (float)panelY.DefaultValue;
                        }
                        else if (cardWindows.ContainsKey(curWinId)) ResetCardPos(cardWindows[curWinId].Value);
                    }
                    else if (kind == ResizeKind.Menu) { MenuWidthEntry.Value = (float)MenuWidthEntry.DefaultValue; MenuHeightEntry.Value = 0f; }
                    else { cardWidth.Value = (float)cardWidth.DefaultValue; if (kind == ResizeKind.Panel) PanelHeightEntry.Value = 0f; }
                    Config.Save();
                }
                else StartResize(kind, ref state, !e.shift, true, kind != ResizeKind.Card);
                e.Use();
            }
            else
            {
                // Edges resize the width (right) or height (bottom).
                bool onRight = EdgeRight().Contains(e.mousePosition);
                // Cards have no bottom edge. Edge drags never zoom and change only the axis of the
                // edge that was pressed.
                bool onBottom = kind != ResizeKind.Card && EdgeBottom().Contains(e.mousePosition);
                if (onRight || onBottom) { StartResize(kind, ref state, false, onRight, onBottom); e.Use(); }
            }
        }

        private void ResizeVisuals(ResizeKind kind, ref ResizeState state)
        {
            if (!InventoryGui.IsVisible() || lockWindows.Value || !showResizeGrip.Value) return;
            Event e = Event.current;
            if (e.type != EventType.Repaint) return;
            var corners = GripCorners(kind);
            // The clipped pass draws the dots without hover, tooltip or edge highlights.
            if (drawingClipped)
            {
                foreach (Vector2 c in corners) DrawGripDots(GripRectAt(c), false, state.Active);
                return;
            }
            bool hover = false;
            foreach (Vector2 c in corners)
            {
                Rect hit = GripHitAt(c);
                bool cornerHover = hit.Contains(e.mousePosition);
                if (cornerHover && showTooltips.Value && !state.Active) ShowGripTooltip(GripRectAt(c));
                DrawGripDots(GripRectAt(c), cornerHover, state.Active);
                hover |= cornerHover;
            }
            // Edges light up only when the mouse is not over a grip. They also stay lit during an
            // active single-axis resize.
            bool nearRight = !hover && EdgeRight().Contains(e.mousePosition);
            bool nearBottom = !hover && kind != ResizeKind.Card && EdgeBottom().Contains(e.mousePosition);
            if (nearRight || nearBottom || (state.Active && (!state.AxisX || !state.AxisY)))
            {
                GUI.color = Fd(new Color(HoverYellow.r, HoverYellow.g, HoverYellow.b, 0.8f));
                if (nearRight || (state.Active && state.AxisX && !state.AxisY))
                    GUI.DrawTexture(new Rect(curWinRect.width - 2f, 6f, 2f, curWinRect.height - GripSize),
                        Texture2D.whiteTexture);
                if (nearBottom || (state.Active && state.AxisY && !state.AxisX))
                    GUI.DrawTexture(new Rect(6f, curWinRect.height - 2f, curWinRect.width - GripSize, 2f),
                        Texture2D.whiteTexture);
                GUI.color = Fd(Color.white);
            }
        }

        /// <summary>
        /// Captures the start values that UpdateResize measures the drag against. The start
        /// position is stored in screen pixels.
        /// </summary>
        private void StartResize(ResizeKind kind, ref ResizeState state, bool zoom, bool axisX, bool axisY)
        {
            ConfigEntry<float> scale = kind == ResizeKind.Menu ? menuScale : panelScale;
            state.Active = true;
            state.Zoom = zoom;
            state.AxisX = axisX;
            state.AxisY = axisY;
            state.Kind = kind;
            state.StartScale = scale.Value;
            state.Scale = curWinScale;
            state.StartMouse = screenMouse;
            state.StartW = curWinRect.width;
            state.StartH = curWinRect.height;
            state.StartScreenX = curWinRect.x * curWinScale;
            state.StartScreenY = curWinRect.y * curWinScale;
            state.StartCardW = PanelWidth;
            // In a horizontal panel the width drag is split across the cards. Dragging by 90 with
            // three cards widens each card by 30.
            state.Cards = kind == ResizeKind.Panel && Horizontal ? Mathf.Max(1, panelMemberCount) : 1;
        }

        /// <summary>
        /// Draws a triangle of six 2 px dots (rows of 1, 2 and 3). The light layer is drawn first,
        /// shifted 1 px, as a shadow under the dark layer.
        /// </summary>
        private static void DrawGripDots(Rect grip, bool hover, bool active)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color dark = (hover || active) ? HoverYellow : GripBrown;
            Color light = (hover || active) ? new Color(0.25f, 0.14f, 0.05f, 1f) : new Color(Gold.r, Gold.g, Gold.b, 0.9f);
            for (int layer = 0; layer < 2; layer++)
            {
                GUI.color = Fd(layer == 0 ? light : dark);
                float off = layer == 0 ? 1f : 0f;
                for (int row = 0; row < 3; row++)
                    for (int col = 0; col <= row; col++)
                        GUI.DrawTexture(new Rect(grip.xMax - 3f - col * 4f + off,
                            grip.yMax - 3f - (2 - row) * 4f + off, 2f, 2f), Texture2D.whiteTexture);
            }
            GUI.color = Fd(Color.white);
        }

        // ---- drag tracking ---------------------------------------------------------

        private void HandleResizeDrag()
        {
            // panelResize also carries the card windows' resizes, so these two states cover every
            // window kind.
            UpdateResize(ref panelResize);
            UpdateResize(ref menuResize);
        }

        private void UpdateResize(ref ResizeState state)
        {
            if (!state.Active) return;
            Event e = Event.current;
            // Closing the inventory in the middle of a drag ends it and saves what has been set so
            // far.
            if (!InventoryGui.IsVisible()) { state.Active = false; Config.Save(); return; }
            if (e.rawType == EventType.MouseDrag)
            {
                // Mouse deltas are divided by the window scale to give window units.
                float scale = Mathf.Max(0.1f, state.Scale);
                float dx = (screenMouse.x - state.StartMouse.x) / scale;
                float dy = (screenMouse.y - state.StartMouse.y) / scale;
                if (state.Zoom)
                {
                    ConfigEntry<float> scale_ = state.Kind == ResizeKind.Menu ? menuScale : panelScale;
                    // The zoom is capped where the window would leave the screen, but never
                    // below the start zoom.
                    float w0 = Mathf.Max(1f, state.StartW);
                    // fit is the space left to the right and below the start position, divided by
                    // the window's pixel size. At x = 1000 on a 1920-wide screen, a 300 px window
                    // gives about 3.07, and the limit is then clamped to 2.
                    float wNow = Mathf.Max(1f, state.StartW * state.Scale);
                    float hNow = Mathf.Max(1f, state.StartH * state.Scale);
                    float fit = Mathf.Min((Screen.width - state.StartScreenX) / wNow,
                        (Screen.height - state.StartScreenY) / hNow);
                    float limit = Mathf.Clamp(Mathf.Max(state.StartScale, state.StartScale * fit), 0.5f, 2f);
                    // Zoom follows the width ratio, rounded to 0.01. With StartW 300, StartScale 1
                    // and dx 150, the result is 1.5.
                    float value = Mathf.Round(Mathf.Clamp(state.StartScale * (w0 + dx) / w0, 0.5f, limit) * 100f) / 100f;
                    // Writing only on change avoids resetting the entry on every drag event.
                    if (!Mathf.Approximately(value, scale_.Value)) scale_.Value = value;
                }
                else if (state.Kind == ResizeKind.Menu)
                {
                    if (state.AxisX)
                        MenuWidthEntry.Value = Mathf.Round(Mathf.Clamp(state.StartW + dx, MenuMinWidth, MenuMaxWidth));
                    if (state.AxisY)
                    {
                        float height = state.StartH + dy;
                        // Dragging to within 1 px of the full menu height stores 0.
                        MenuHeightEntry.Value = height >= menuFullHeight - 1f ? 0f
                            : Mathf.Round(Mathf.Max(80f, height)); // 0 = grow with the content
                    }
                }
                else
                {
                    if (state.AxisX)
                        cardWidth.Value = Mathf.Round(Mathf.Clamp(state.StartCardW + dx / state.Cards, CardMinWidth, CardMaxWidth));
                    if (state.Kind == ResizeKind.Panel && state.AxisY)
                    {
                        float height = state.StartH + dy;
                        // Reaching the content height stores 0, which DrawWindow treats as "fit
                        // the content". Anything lower is kept at least at panelMinHeight.
                        PanelHeightEntry.Value = height >= panelContentHeight - 1f ? 0f
                            : Mathf.Round(Mathf.Max(panelMinHeight, height));
                    }
                }
                e.Use();
            }
            else if (e.rawType == EventType.MouseUp)
            {
                // Releasing the mouse ends the resize and saves the config once.
                state.Active = false;
                Config.Save();
                e.Use();
            }
        }
    }
}
