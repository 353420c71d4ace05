/*
 * Handles controller navigation between the game's inventory groups and this plugin's panel and
 * menu windows, and draws the group menu window with immediate-mode GUI. A navigation stop is an
 * int: -2 is the panel, -3 is the menu, int.MinValue means none, and values from 0 up index the
 * vanilla UI groups. NextStop walks StopOrder plus a chain of field stops, GoToStop moves focus
 * and records lastStop, and RestoreLastStopAfterOpen replays that stop once the target has items.
 * DrawMenu lays out the title bar, invitation, member and online lists, hidden effects and leave
 * button. Each button queues its action into uiActions on click and registers the same action
 * through NavRegister for the controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        private bool Horizontal
        {
            // The comparison is exact and case-sensitive, so any config string other than
            // "Horizontal" gives the vertical layout.
            get { return panelLayout.Value == "Horizontal"; }
        }

        // Height Vertical->Horizontal: three/four cards are narrow and
        // therefore tall - a fixed height chosen back when the cards still
        // stood like a bar hides most of them.
        private ConfigEntry<float> PanelHeightEntry
        {
            // Each layout reads and writes its own stored height, so switching the layout also
            // switches which height applies.
            get { return Horizontal ? panelHeightH : panelHeight; }
        }

        /// <summary>
        /// Turns a stop code into a label for log lines. For example, stop 3 whose vanilla group
        /// object is named X gives "3=X", and a stop outside the group array gives "3=?".
        /// </summary>
        private string StopName(int stop)
        {
            if (stop == -2)
            {
                return "GroupHUD panel";
            }
            if (stop == -3)
            {
                return "group menu";
            }
            if (stop == int.MinValue)
            {
                return "-";
            }
            Array groups = VanillaUiGroups();
            // VanillaUiGroups may return null, so the range check comes before GetValue and a
            // missing or non-Component entry shows as "?".
            Component groupComponent = groups != null && stop >= 0 && stop < groups.Length ? groups.GetValue(stop) as Component : null;
            return stop.ToString() + "=" + (groupComponent != null ? groupComponent.gameObject.name : "?");
        }

        private int CurrentStop()
        {
            // While focus is on the plugin's own windows, navStop 'P' maps to the panel stop -2
            // and every other value maps to the menu stop -3.
            if (navFocus)
            {
                return navStop != 'P' ? -3 : -2;
            }
            if (InventoryGui.instance == null)
            {
                // With no inventory instance this falls back to 1, the same stop NextStop starts
                // from when the current stop is not in the order.
                return 1;
            }
            return InventoryGui.instance.ActiveGroup;
        }

        /// <summary>
        /// The field stops form a side chain attached after the last entry of StopOrder. Example
        /// with order [-3, -2, 1, 2] and fields [5, 6]: forward from 2 gives 5, from 5 gives 6,
        /// from 6 gives -3; backward from 5 gives 2.
        /// </summary>
        private int NextStop(int current, int dir)
        {
            List<int> order = StopOrder();
            if (order.Count == 0)
            {
                // With nothing to cycle through, the current stop is returned unchanged.
                return current;
            }
            List<int> fields = FieldStops();
            int fieldIndex = fields.IndexOf(current);
            if (fieldIndex >= 0)
            {
                if (dir > 0)
                {
                    return fieldIndex + 1 >= fields.Count ? order[0] : fields[fieldIndex + 1];
                }
                return fieldIndex <= 0 ? order[order.Count - 1] : fields[fieldIndex - 1];
            }
            int index = order.IndexOf(current);
            if (index < 0)
            {
                // An unknown current stop is treated as stop 1, or as position 0 when stop 1 is
                // not in the order either.
                index = Mathf.Max(0, order.IndexOf(1));
            }
            if (dir > 0 && index == order.Count - 1 && fields.Count > 0)
            {
                return fields[0];
            }
            // The double modulo keeps the index non-negative when moving back from the start: with
            // 4 entries, ((0 - 1) % 4 + 4) % 4 = 3.
            return order[((index + dir) % order.Count + order.Count) % order.Count];
        }

        /// <summary>
        /// Moves focus to a stop and records it in lastStop and liveStop. A plugin window with no
        /// navigable items returns early and leaves those fields untouched.
        /// </summary>
        private void GoToStop(int stop, bool restoreSlot = false)
        {
            if (stop == -2 || stop == -3)
            {
                char win = stop == -2 ? 'P' : 'M';
                if (!HasItems(win))
                {
                    return;
                }
                SetNavFocus(true);
                navStop = win;
                // If a remembered position for this window can be restored, navigation resumes
                // there quietly. Otherwise the first item of the window is selected and marked
                // idle.
                if (RestoreNavPosition(win))
                {
                    navQuiet = true;
                }
                else
                {
                    navIndex = FirstItemOf(win);
                    navIdle = true;
                    navQuiet = false;
                }
                if (win == 'M')
                {
                    BringToTop("menu");
                }
                else
                {
                    // The panel stop raises the panel and every card window. The matching keys are
                    // copied with ToList first, so the loop does not iterate zOrder while keys are
                    // raised.
                    foreach (string key in zOrder.Where(z => z == "panel" || z.StartsWith("card:")).ToList())
                    {
                        BringToTop(key);
                    }
                }
                // Text input and the vanilla groups are released before the tab sound plays, so
                // focus sits only in the plugin window.
                LeaveTextFieldGroup();
                CloseTextInput();
                DeactivateVanillaGroups();
                PlayTabSound();
            }
            else
            {
                // tabRouting is set only for the reflective SetActiveGroup call and is cleared in
                // finally. Any exception is swallowed, and the stop is still recorded below.
                tabRouting = true;
                try
                {
                    SetNavFocus(false);
                    VanillaUiGroups();
                    if (InventoryGui.instance != null && setActiveGroupMethod != null)
                    {
                        // The active-group method is invoked through reflection with the stop and
                        // true as arguments.
                        setActiveGroupMethod.Invoke(InventoryGui.instance, new object[] { stop, true });
                    }
                }
                catch { }
                finally
                {
                    tabRouting = false;
                }
            }
            lastStop = stop;
            liveStop = stop;
            // Both frame counters are stamped with the current frame in either branch.
            lastRouteFrame = Time.frameCount;
            focusStartFrame = Time.frameCount;
        }

        /// <summary>
        /// Runs only while restorePending is set. When the target plugin window has no items yet,
        /// the flag stays set and a later call tries again.
        /// </summary>
        private void RestoreLastStopAfterOpen()
        {
            if (!restorePending)
            {
                return;
            }
            if (lastStop == -2 && !HasItems('P'))
            {
                return;
            }
            if (lastStop == -3 && !HasItems('M'))
            {
                return;
            }
            // The flag is cleared before the vanilla checks, so an out-of-range group or a closed
            // container cancels the restore without a retry. For example, lastStop 0 without an
            // open container does nothing and is not retried.
            restorePending = false;
            if (lastStop >= 0)
            {
                Array groups = VanillaUiGroups();
                if (groups == null || lastStop >= groups.Length || (lastStop == 0 && !ContainerOpen()))
                {
                    return;
                }
                // A group that is already active is not switched again, which avoids a second tab
                // sound.
                if (InventoryGui.instance != null && InventoryGui.instance.ActiveGroup == lastStop)
                {
                    return;
                }
            }
            GoToStop(lastStop, true);
            Logger.LogInfo("Controller: inventory reopened – back in " + StopName(lastStop));
        }

        /// <summary>
        /// Each row holds a full type name, a method name and a label. The first loaded assembly
        /// that yields the type wins. Rows whose type or method cannot be resolved are dropped
        /// silently. As an iterator, it resolves again on every enumeration.
        /// </summary>
        private static IEnumerable<KeyValuePair<MethodBase, string>> OtherModControllerHandlers()
        {
            foreach (string[] row in otherModControllerHandlers)
            {
                MethodBase method = null;
                try
                {
                    Type type = null;
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        try { type = asm.GetType(row[0], false); }
                        catch { }
                        if (type != null) break;
                    }
                    if (type != null)
                        method = AccessTools.Method(type, row[1]);
                }
                catch { }
                if (method != null)
                    yield return new KeyValuePair<MethodBase, string>(method, row[2]);
            }
        }

        /// <summary>
        /// Picks the nearest item in the direction (dx, dy). along is the distance in that
        /// direction and across is the sideways offset, weighted 2.5 times. Example moving right:
        /// an item at (+100, 0) scores 100, while one at (+30, +40) scores 30 + 2.5 * 40 = 130, so
        /// the straight one wins.
        /// </summary>
        private void NavMove(float dx, float dy)
        {
            // navIndex must be a valid index into navItems.
            Vector2 cur = navItems[navIndex].Screen.center;
            int best = -1;
            float bestScore = float.MaxValue;
            for (int i = 0; i < navItems.Count; i++)
            {
                if (i == navIndex)
                {
                    continue;
                }
                // In tab mode, candidates are limited to items in the currently focused window.
                if (TabMode && navItems[i].Win != navStop)
                {
                    continue;
                }
                Vector2 d = navItems[i].Screen.center - cur;
                float along = d.x * dx + d.y * dy;
                // Items less than 2 pixels ahead, or behind, are never candidates. When no item
                // qualifies, navIndex stays as it is.
                if (along < 2f)
                {
                    continue;
                }
                float across = Mathf.Abs(d.x * dy - d.y * dx);
                float score = along + 2.5f * across;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            if (best >= 0)
            {
                navIndex = best;
            }
        }

        /// <summary>Finds a method on the type, or null.</summary>
        private static MethodBase FindGamepadMethod(Type type, string name)
        {
            try { return AccessTools.Method(type, name); }
            catch { return null; }
        }

        private bool SmallButton(Rect r, string text)
        {
            // The shared menu style is used unless the label overflows.
            GUIStyle st = menuButtonStyle;
            // Long labels don't always fit the button - shrink the font
            // until the text fits.
            if (st.CalcSize(new GUIContent(text)).x + 8f > r.width && st.fontSize > 8)
            {
                int sz = st.fontSize;
                int guard = sz;
                // The font steps down one point at a time and stops at the first size that fits,
                // with 8 as the floor. Example: size 14 text that first fits at 11 uses a size-11
                // style, and text that never fits ends at 8.
                while (guard > 8)
                {
                    guard--;
                    st.fontSize = guard;
                    if (st.CalcSize(new GUIContent(text)).x + 8f <= r.width) break;
                }
                st.fontSize = sz;
                // One cached style per font size, REUSED: the shared style
                // itself is restored above and never keeps a changed size.
                GUIStyle fitted;
                if (!fittedButtonStyles.TryGetValue(guard, out fitted))
                {
                    fitted = new GUIStyle(menuButtonStyle) { fontSize = guard };
                    fittedButtonStyles[guard] = fitted;
                }
                st = fitted;
            }
            return GUI.Button(r, text, st);
        }

        private float SmallButtonWidth(string text)
        {
            // Text width rounded up plus 16 pixels, with a minimum of 40. For example, a measured
            // width of 37.2 gives 38 + 16 = 54. It measures with the unshrunk style, so
            // SmallButton only shrinks text when it is given a narrower rect.
            return Mathf.Max(40f, Mathf.Ceil(menuButtonStyle.CalcSize(new GUIContent(text)).x) + 16f);
        }

        private string MembersSummary()
        {
            if (group == null)
            {
                return T("Keine Gruppe", "No group");
            }
            // Gives the member count against MaxSize, for example "(3/5)" after the localized
            // word.
            return T("Mitglieder", "Members") + " (" + group.Members.Count + "/" + MaxSize + ")";
        }

        // An overlong text is split into two lines of balanced width instead of cutting off.
        private float BalancedLabel(float x, float y, float w, string text, GUIStyle style)
        {
            string[] words = text.Split(' ');
            // Text that fits, or a single word, takes one 22-pixel row. Longer text takes two
            // lines, each CrownSize high, and the caller adds the returned height to its y.
            if (style.CalcSize(new GUIContent(text)).x <= w || words.Length < 2)
            {
                MenuLabel(new Rect(x, y, w, 22f), text, style);
                return 22f;
            }
            int best = 1;
            float bestWidth = float.MaxValue;
            // Every split point between words is tried, and the split whose wider half is
            // narrowest is kept. On a tie, the earlier split stays because the comparison is
            // strict.
            for (int i = 1; i < words.Length; i++)
            {
                string first = string.Join(" ", words, 0, i);
                string second = string.Join(" ", words, i, words.Length - i);
                float widest = Mathf.Max(
                    style.CalcSize(new GUIContent(first)).x,
                    style.CalcSize(new GUIContent(second)).x);
                if (widest < bestWidth)
                {
                    bestWidth = widest;
                    best = i;
                }
            }
            float line = CrownSize;
            MenuLabel(new Rect(x, y, w, line), string.Join(" ", words, 0, best), style);
            MenuLabel(new Rect(x, y + line, w, line), string.Join(" ", words, best, words.Length - best), style);
            return 2f * line;
        }

        private void DrawMenu(int id)
        {
            BeginWin(id);
            ResizeInput(ResizeKind.Menu, ref menuResize);
            drawingWindow = 2;
            float width = MenuCurrentWidth;
            // Backing entries ONLY during the Repaint pass: GUI.DrawTexture
            // acts only during Repaint - building them per Layout event
            // added thousands of identical entries per second.
            bool painting = Event.current.type == EventType.Repaint;
            if (painting)
            {
                // A piece covering only a sliver above the window (e.g. the
                // open header of the rounded window piece) must not draw a
                // backing - only the piece containing the window rect does.
                if (!drawingClipped || clipFirstPiece)
                {
                    backingMenuSeen = true;
                    // The backing covers the scaled window rect and records the clamped menu scale
                    // (0.5 to 2) and the window's z value.
                    backingMenu.Add(new BackingItem { R = ScaledRect(curWinRect, curMenuScale), Alpha = 1f, Size = Mathf.Clamp(menuScale.Value, 0.5f, 2f), Block = true, Z = curWinZ });
                    // Only an unclipped draw applies the backing at once; the first clipped piece
                    // only records it.
                    if (!drawingClipped)
                    {
                        ApplyBacking();
                    }
                }
            }

            Rect bg = new Rect(0f, 0f, width, menuTargetHeight);
            if (painting)
            {
                // The parchment window -- emitted exactly once per Repaint pass.
                if (!MenuLookActive())
                {
                    menuWindowStyle.Draw(bg, false, false, false, false);  // purely graphical, never interactive
                }
                else if (SmoothFrame)
                {
                    DrawCard(bg, 0f);
                }
            }

            float sidePad = MenuSidePad;
            float x = sidePad;
            float contentWidth = width - 2f * sidePad;
            // Content starts 6 pixels down plus the configured top padding, clamped to 0 to 20.
            float y = 6f + Mathf.Clamp(menuTopPadding.Value, 0f, 20f);


            long own = Own;

            // --- Title (centered) + collapse toggle ---
            // The same symmetric insets at both sides (m).
            float m = 20f; // TopBarPadding
            float ttW = width - 2f * m;
            float ttH = 26f;
            // The right cluster is two 26-pixel buttons with a 4-pixel gap, 56 pixels in all.
            float titleClusterW = 26f + 4f + 26f;
            float titleRight = m + ttW - titleClusterW;
            float membersW, onlineW;
            MenuColumns(width, out membersW, out onlineW);
            // Title centered on its own, overlap with the button flushed left.
            string hintBadge = MenuKeyHintText();
            float titleWords = Mathf.Ceil(MenuBigTitleStyle().CalcSize(new GUIContent(MenuTitle)).x);
            float hintWords = hintBadge != null ? Mathf.Ceil(MenuKeyTitleStyle().CalcSize(new GUIContent(hintBadge)).x) : 0f;
            float groupWords = titleWords + hintWords;
            // Title and key hint are centered between sidePad and 6 pixels before the button
            // cluster, and never start left of sidePad. Example: sidePad 10, titleRight 200,
            // combined width 100 gives 10 + (200 - 6 - 10 - 100) / 2 = 52.
            float groupLeft = Mathf.Max(sidePad, sidePad + (titleRight - 6f - sidePad - groupWords) / 2f);
            GUI.Label(new Rect(groupLeft, y, titleWords + 4f, ttH), MenuTitle, MenuBigTitleStyle());
            if (hintBadge != null)
            {
                GUI.Label(new Rect(groupLeft + titleWords, y + 1f, hintWords + 4f, ttH), hintBadge, MenuKeyTitleStyle());
            }
            // The collapse toggle is right-aligned inside the m inset and centered vertically: (26
            // - 20) / 2 = 3 pixels down.
            Rect toggleRect = new Rect(m + ttW - 26f, y + (ttH - 20f) / 2f, 26f, 20f);

            // The resize is marked before the collapsed flag flips, and the config is saved at
            // once.
            System.Action toggleAction = delegate { MarkResize(); menuCollapsed.Value = !menuCollapsed.Value; Config.Save(); };
            if (GUI.Button(toggleRect, GUIContent.none, collapseButtonStyle))
            {
                // A click queues the action in uiActions instead of running it during the GUI
                // event.
                uiActions.Enqueue(toggleAction);
            }
            DrawLevelGlyph(toggleRect, menuCollapsed.Value ? 2 : 0);
            // Lock button left of the toggle (lock / unlock window),
            // outlined in white when the cursor is on it.
            Rect lockRect = new Rect(toggleRect.x - 26f - 4f, toggleRect.y, 26f, 20f);
            // While a gamepad is in use, the lock button is disabled and drawn at 40 percent
            // alpha.
            bool lockActive = GamepadInUse();
            // The lock button has no controller counterpart - disabled
            // instead of confirming nothing on an A press.
            bool lockPrev = GUI.enabled;
            if (lockActive)
            {
                GUI.enabled = false;
            }
            // The extra !lockActive check makes sure a disabled lock never queues ToggleLock.
            if (GUI.Button(lockRect, GUIContent.none, collapseButtonStyle) && !lockActive)
            {
                uiActions.Enqueue(new System.Action(ToggleLock));
            }
            GUI.enabled = lockPrev;
            Color lockPrevColor = GUI.color;
            if (lockActive)
            {
                GUI.color = Fd(new Color(1f, 1f, 1f, 0.4f));
            }
            DrawLockIcon(lockRect, lockWindows.Value);
            GUI.color = lockPrevColor;

            // The toggle's rect and action are registered for controller navigation. The returned
            // flag is what HintOn receives together with the rect.
            bool toggleNav = NavRegister(toggleRect, toggleAction);
            if (HintOn(toggleRect, toggleNav)) SetHint(toggleRect, menuCollapsed.Value
                ? NowClick(Tr("collapsed", "eingeklappt"), Tr("expand", "ausklappen"))
                : NowClick(Tr("expanded", "ausgeklappt"), Tr("collapse", "einklappen")));
            if (painting)
            {
                if (!drawingClipped || clipFirstPiece)
                {
                    // This records how many nav entries belong to the header. It is written only
                    // during Repaint, and only by the piece that holds the window.
                    navHeaderBuild = navBuild.Count;
                }
            }
            // The lock is registered only while a controller is in use, without an action. When it
            // is selected, it gets a white 2-pixel frame.
            bool lockNav = lockActive && NavRegister(lockRect, null, true);
            if (lockNav && painting)
            {
                DrawFrame(lockRect, NavSelectWhite, 2f);
            }
            // With a controller, the hint follows navigation; with the mouse, it shows while the
            // pointer is over the lock rect.
            if (lockActive ? HintOn(lockRect, lockNav) : lockRect.Contains(Event.current.mousePosition))
            {
                SetHint(lockRect, lockActive
                    ? Tr("Moving and resizing windows needs the mouse for now", "Fenster verschieben und skalieren geht vorerst nur mit der Maus")
                        + "\n" + Tr("Controller support for it is planned", "Für den Controller ist es geplant")
                    : lockWindows.Value
                        ? NowClick(Tr("locked – nothing moves", "gesperrt – nichts verschiebt sich"),
                                   Tr("unlock – then move, resize and separate the players' cards", "entsperren – dann verschieben, skalieren und die Karten der Spieler trennen"))
                        : NowClick(Tr("unlocked – drag to move, grip to resize", "entsperrt – ziehen verschiebt, Griff ändert die Größe"),
                                   Tr("lock", "sperren"),
                                   Tr("The chain button on the panel separates the players' cards", "Der Kettenknopf am Panel trennt die Karten der Spieler")));
            }
            y += ttH;

            // DrawSeparator returns the y below the line it draws, which becomes the new layout
            // position.
            y = DrawSeparator(x, y, contentWidth, true);

            // --- Pending invitation ---
            if (pendingInvite != null)
            {
                string invText = string.Format(T("{0} lädt dich in eine Gruppe ein.", "{0} invites you to a group."), pendingInvite.Name);
                // The invitation text may take two lines, and 4 pixels of gap are added before the
                // buttons.
                y += BalancedLabel(x, y, contentWidth, invText, menuInviteStyle) + 4f;

                string acceptText = T("Annehmen", "Accept");
                string declineText = T("Ablehnen", "Decline");
                float acceptWidth = SmallButtonWidth(acceptText);
                float declineWidth = SmallButtonWidth(declineText);
                Rect acceptRect = new Rect(x, y, acceptWidth, 20f);
                // Decline sits right of Accept with a 4-pixel gap, and each button is as wide as
                // its own label.
                Rect declineRect = new Rect(x + acceptWidth + 4f, y, declineWidth, 20f);
                if (SmallButton(acceptRect, acceptText))
                {
                    uiActions.Enqueue(new System.Action(AcceptInvite));
                }
                if (SmallButton(declineRect, declineText))
                {
                    uiActions.Enqueue(new System.Action(DeclineInvite));
                }
                // The same invite handlers are registered for the controller, so either input path
                // reaches AcceptInvite or DeclineInvite.
                bool acceptNav = NavRegister(acceptRect, new System.Action(AcceptInvite));
                bool declineNav = NavRegister(declineRect, new System.Action(DeclineInvite));
                if (HintOn(acceptRect, acceptNav)) SetHint(acceptRect, ClickOnly(
                    string.Format(Tr("join the group of {0}", "der Gruppe von {0} beitreten"), pendingInvite.Name),
                    Tr("Also without the inventory:", "Auch ohne Inventar:") + " " + InviteKeyHint()));
                if (HintOn(declineRect, declineNav)) SetHint(declineRect, ClickOnly(
                    Tr("decline the invitation", "Einladung ablehnen"),
                    Tr("Also without the inventory:", "Auch ohne Inventar:") + " " + InviteKeyHint()));
                y += 20f;
                y = DrawSeparator(x, y, contentWidth, true);
            }

            // --- Group (scrolls when members + online can't all fit) ---
            float gripReserve = 6f + (showResizeGrip.Value ? GripSize : 0f);
            bool leaveButton = group != null && !menuCollapsed.Value;
            // 31 pixels are reserved below the list for the separator and the leave button, and
            // only when that button is drawn.
            float leaveReserve = leaveButton ? 31f : 0f;
            float listY = y;
            // When collapsed, frame is 0, so listHeight is 0 and the list never scrolls.
            float frame = menuCollapsed.Value ? 0f : MenuHeightEntry.Value;
            // The list gets what the configured height leaves, with a minimum of 40. Example:
            // frame 400, listY 60, leave 31, grip 26 gives 400 - 60 - 31 - 26 = 283.
            float listHeight = frame > 0f ? Mathf.Max(40f, frame - listY - leaveReserve - gripReserve) : 0f;
            // menuScrollContent was measured on the previous pass. The 0.5 tolerance keeps
            // rounding from turning scrolling on: content of 283.3 in a height of 283 does not
            // scroll.
            bool listScrolls = frame > 0f && menuScrollContent > listHeight + 0.5f;
            Rect groupListRect = new Rect(0f, listY, width, listHeight);
            if (listScrolls)
            {
                BeginScroll(MenuWindowId, groupListRect, menuScrollContent);
                y = 0f; // member rows scroll relative to the top of a fresh scroll view
            }
            float prevListY = y;
            if (menuCollapsed.Value)
            {
                // Headline line only - no member rows under it.
                MenuLabel(new Rect(x, y, contentWidth, 22f), MembersSummary(), menuHeaderStyle);
                y += 22f;
            }
            else if (MenuHorizontal)
            {
                // Members and online players in two columns with a thin line between them.
                float left = DrawMembersSection(x, y, membersW, own);
                // The online column starts 20 pixels after the members column, and the divider
                // line sits in the middle of that gap.
                float right = DrawOnlineSection(x + membersW + 20f, y, onlineW, own);
                if ((SeparatorsVisible) && painting)
                {
                    GUI.color = Fd(new Color(Gold.r, Gold.g, Gold.b, 0.35f));
                    GUI.DrawTexture(new Rect(x + membersW + 10f, y, 1f, Mathf.Max(left, right) - y), Texture2D.whiteTexture);
                    GUI.color = Fd(Color.white);
                }
                // Layout continues below whichever column ended lower.
                y = Mathf.Max(left, right);
            }
            else
            {
                y = DrawMembersSection(x, y, contentWidth, own);
                y = DrawSeparator(x, y, contentWidth, true);
                y = DrawOnlineSection(x, y, contentWidth, own);
            }

            if (!menuCollapsed.Value) y = DrawHiddenEffectsRow(x, y, contentWidth);
            float prevListScrollHeight = y - prevListY;
            // The measured list height is stored for the next pass's scroll decision.
            menuScrollContent = prevListScrollHeight;
            // menuFullHeight is the window height that would show the whole list without
            // scrolling.
            menuFullHeight = Mathf.Ceil(listY + menuScrollContent + leaveReserve + gripReserve);
            if (listScrolls)
            {
                EndScroll(MenuWindowId, groupListRect);
                y = listY + listHeight; // hand layout back to the full window height
            }

            if (leaveButton)
            {
                y = DrawSeparator(x, y, contentWidth, true) + 2f;
                string leaveText = T("Gruppe verlassen", "Leave group");
                float leaveWidth = SmallButtonWidth(leaveText);
                Rect leaveRect = new Rect((width - leaveWidth) / 2f, y, leaveWidth, 20f);
                // The action is built once, so the click and the controller entry share the same
                // delegate.
                System.Action leaveAction = new System.Action(() => LeaveGroup(false));
                if (SmallButton(leaveRect, leaveText))
                {
                    uiActions.Enqueue(leaveAction);
                }
                bool leaveNav = NavRegister(leaveRect, leaveAction);
                // The succession note is added only when the local player leads a group with more
                // than one member.
                if (HintOn(leaveRect, leaveNav)) SetHint(leaveRect, ClickOnly(
                    Tr("leave the group", "die Gruppe verlassen"),
                    group.Leader == Own && group.Members.Count > 1
                        ? Tr("The next member becomes the leader", "Das nächste Mitglied wird Anführer")
                        : null));
                y += 20f;
            }

            // menuNaturalHeight is the height actually laid out this pass. It differs from
            // menuFullHeight when the list scrolls.
            menuNaturalHeight = Mathf.Ceil(y + gripReserve);

            if (painting && YellowFrameOn('M'))  // optical feedback: the menu window's outer edge
            {
                DrawFrame(bg, HoverYellow, 3f);
            }

            // The invite gets its own flashing window border while it waits.
            if (pendingInvite != null && inviteFrameThickness.Value > 0 && painting && Mathf.Repeat(Time.time, 1f) < 0.6f)
            {
                DrawFrame(bg, HoverYellow, Mathf.Min(inviteFrameThickness.Value, 8));
            }

            ResizeVisuals(ResizeKind.Menu, ref menuResize);
        }

        /// <summary>
        /// Draws a header and one 22-pixel row per member, or a possibly two-line message without a
        /// group, and returns the y below the last row.
        /// </summary>
        private float DrawMembersSection(float x, float y, float w, long own)
        {
            MenuLabel(new Rect(x, y, w, 22f), MembersSummary(), menuHeaderStyle);
            y += 22f;
            if (group != null)
            {
                bool isLeader = group.Leader == own;
                string promoteText = T("Anführer", "Leader");
                string kickText = T("Entfernen", "Kick");
                float promoteWidth = SmallButtonWidth(promoteText);
                float kickWidth = SmallButtonWidth(kickText);
                float hudWidth = SmallButtonWidth("HUD");
                foreach (GroupMember member in OrderedMembers())
                {
                    // Promote and Kick appear only for other members, and only when the local
                    // player is the leader.
                    bool leaderButtons = isLeader && member.Peer != own;
                    float buttonsWidth = MemberButtonsWidth(leaderButtons);
                    float nameRight = x + w - buttonsWidth - 4f;
                    float nameX = x;
                    if (member.Peer == group.Leader)
                    {
                        // The leader's row gets a crown, and the name is shifted right by the
                        // crown width plus 4 pixels.
                        GUI.DrawTexture(new Rect(x, y + 2f, CrownSize, CrownSize), GetCrown());
                        nameX = x + CrownSize + 4f;
                    }
                    // The name width never drops below 20 pixels, even when the buttons leave less
                    // room.
                    MenuLabel(new Rect(nameX, y, Mathf.Max(20f, nameRight - nameX), 22f), member.Name + (member.Peer == own ? T(" (du)", " (you)") : ""), menuLabelStyle);
                    float buttonY = y + 1f;
                    if (leaderButtons)
                    {
                        // The peer ID is copied per row for the closures.
                        long peer = member.Peer;
                        Rect promoteRect = new Rect(x + w - buttonsWidth, buttonY, promoteWidth, 20f);
                        Rect kickRect = new Rect(promoteRect.xMax + 4f, buttonY, kickWidth, 20f);
                        if (SmallButton(promoteRect, promoteText))
                        {
                            uiActions.Enqueue(new System.Action(() => Promote(peer)));
                        }
                        if (SmallButton(kickRect, kickText))
                        {
                            uiActions.Enqueue(new System.Action(() => Kick(peer)));
                        }
                        // Click and controller paths each build their own closure over the same
                        // copied peer.
                        bool promoteNav = NavRegister(promoteRect, new System.Action(() => Promote(peer)));
                        bool kickNav = NavRegister(kickRect, new System.Action(() => Kick(peer)));
                        if (HintOn(promoteRect, promoteNav)) SetHint(promoteRect, ClickOnly(
                            string.Format(Tr("make {0} the group leader", "{0} zum Anführer machen"), member.Name)));
                        if (HintOn(kickRect, kickNav)) SetHint(kickRect, ClickOnly(
                            string.Format(Tr("remove {0} from the group", "{0} aus der Gruppe entfernen"), member.Name)));
                    }
                    Rect hudRect = new Rect(x + w - hudWidth, buttonY, hudWidth, 20f);
                    // The name is copied so that the closures below capture this row's member.
                    string memberName = member.Name;
                    bool hidden = IsCardHidden(memberName);
                    bool prevEnabled = GUI.enabled;
                    // The HUD button is enabled only while this member's card is hidden, and it is
                    // registered for the controller only then.
                    GUI.enabled = hidden;
                    if (SmallButton(hudRect, "HUD") && hidden)
                    {
                        uiActions.Enqueue(new System.Action(() => SetCardHidden(memberName, false)));
                    }
                    GUI.enabled = prevEnabled;
                    bool hudNav = hidden && NavRegister(hudRect, new System.Action(() => SetCardHidden(memberName, false)));
                    if (hidden && HintOn(hudRect, hudNav)) SetHint(hudRect, ClickOnly(
                        Tr("show in the panel again", "wieder im Panel zeigen")));
                    y += 22f;
                }
            }
            else
            {
                y += BalancedLabel(x, y, w, T("Du bist in keiner Gruppe.", "You are not in a group."), menuLabelStyle);
            }
            return y;
        }

        private float DrawHiddenEffectsRow(float x, float y, float w)
        {
            // With no hidden effects, nothing is drawn and y comes back unchanged.
            List<string> entries = HiddenEffectEntries();
            if (entries.Count == 0)
            {
                return y;
            }
            y = DrawSeparator(x, y, w, true);
            string showText = Tr("Show", "Zeigen");
            string showAllText = Tr("Show all", "Alle zeigen");
            float showWidth = SmallButtonWidth(showText);
            float showAllWidth = SmallButtonWidth(showAllText);
            // "Show all" appears only when more than one effect is hidden.
            bool several = entries.Count > 1;
            MenuLabel(new Rect(x, y, Mathf.Max(20f, w - (several ? showAllWidth + 4f : 0f)), 22f),
                string.Format(Tr("Hidden effects: {0}", "Ausgeblendete Effekte: {0}"), entries.Count), menuHeaderStyle);
            if (several)
            {
                Rect showAllRect = new Rect(x + w - showAllWidth, y + 1f, showAllWidth, 20f);
                if (SmallButton(showAllRect, showAllText))
                {
                    uiActions.Enqueue(new System.Action(ShowHiddenEffects));
                }
                bool showAllNav = NavRegister(showAllRect, new System.Action(ShowHiddenEffects));
                if (HintOn(showAllRect, showAllNav)) SetHint(showAllRect, ClickOnly(
                    Tr("show all hidden effects in the panel again", "alle ausgeblendeten Effekte wieder im Panel zeigen")));
            }
            y += 22f;
            foreach (string item in entries)
            {
                // A per-row copy is taken for the Show closures.
                string entry = item;
                // A trailing "[...]" tag is not shown.
                string label = Regex.Replace(entry, @"\s*\[[^\]]*\]\s*$", "").Trim();
                if (label.Length == 0)
                {
                    label = entry;
                }
                MenuLabel(new Rect(x, y, Mathf.Max(20f, w - showWidth - 4f), 22f), label, menuLabelStyle);
                Rect showRect = new Rect(x + w - showWidth, y + 1f, showWidth, 20f);
                if (SmallButton(showRect, showText))
                {
                    uiActions.Enqueue(new System.Action(() => UnhideEffect(entry)));
                }
                bool showNav = NavRegister(showRect, new System.Action(() => UnhideEffect(entry)));
                if (HintOn(showRect, showNav)) SetHint(showRect, ClickOnly(
                    string.Format(Tr("show {0} in the panel again", "{0} wieder im Panel zeigen"), label)));
                y += 22f;
            }
            return y;
        }

        /// <summary>
        /// Splits the semicolon-separated config value, trims each part and drops empty ones. A
        /// null entry or null value gives an empty list. Example: " A; ;B " gives [A, B].
        /// Duplicates are kept.
        /// </summary>
        private List<string> HiddenEffectEntries()
        {
            List<string> entries = new List<string>();
            string raw = hiddenEffects == null ? "" : (hiddenEffects.Value ?? "");
            foreach (string part in raw.Split(';'))
            {
                string entry = part.Trim();
                if (entry.Length > 0)
                {
                    entries.Add(entry);
                }
            }
            return entries;
        }

        private void UnhideEffect(string entry)
        {
            List<string> entries = HiddenEffectEntries();
            // Every copy equal to the entry is removed, and the rest is rejoined with "; ", so the
            // stored spacing is normalized.
            entries.RemoveAll(s => s == entry);
            hiddenEffects.Value = string.Join("; ", entries.ToArray());
            Config.Save();
            Logger.LogInfo("Effect shows again in the panel: " + entry);
        }

        private void ShowHiddenEffects()
        {
            // Clearing the whole string unhides every effect at once, and the config is saved
            // immediately.
            hiddenEffects.Value = "";
            Config.Save();
            Logger.LogInfo("All hidden effects show again.");
        }

        /// <summary>
        /// Lists online players other than the local one who are not in the group. Invite buttons
        /// appear when the local player has no group or leads it.
        /// </summary>
        private float DrawOnlineSection(float x, float y, float w, long own)
        {
            MenuLabel(new Rect(x, y, w, 22f), T("Spieler online", "Players online"), menuHeaderStyle);
            y += 22f;
            bool canInvite = group == null || group.Leader == own;
            string inviteText = T("Einladen", "Invite");
            // The button is sized for the wider of "Invite" and the 60-second waiting label, so
            // its width stays fixed during a countdown.
            float inviteWidth = Mathf.Max(SmallButtonWidth(inviteText), SmallButtonWidth(string.Format(T("Wartet {0}s", "Waiting {0}s"), 60)));
            int listed = 0;
            int others = 0;
            foreach (KeyValuePair<long, string> player in OnlinePlayers())
            {
                if (player.Key == own)
                {
                    continue;
                }
                // others counts every other player online, while listed counts only those drawn.
                // The difference chooses the empty-list message.
                others++;
                if (group != null && group.Find(player.Key) != null)
                {
                    continue;
                }
                listed++;
                MenuLabel(new Rect(x, y, canInvite ? w - inviteWidth - 4f : w, 22f), player.Value, menuLabelStyle);
                if (canInvite)
                {
                    long peer = player.Key;
                    string name = player.Value;
                    Rect inviteRect = new Rect(x + w - inviteWidth, y + 1f, inviteWidth, 20f);
                    float remaining = OutgoingRemaining(peer);
                    // While an outgoing invite is pending, a disabled countdown is drawn instead,
                    // rounded up (12.3 s shows 13), and nothing is registered for the controller.
                    if (remaining > 0f)
                    {
                        bool prevEnabled = GUI.enabled;
                        GUI.enabled = false;
                        SmallButton(inviteRect, string.Format(T("Wartet {0}s", "Waiting {0}s"), Mathf.CeilToInt(remaining)));
                        GUI.enabled = prevEnabled;
                        if (inviteFrameThickness.Value > 0 && Event.current.type == EventType.Repaint && Mathf.Repeat(Time.time, 1f) < 0.6f)
                        {
                            // The countdown button's blinking frame is clamped to 1 or 2 pixels,
                            // thinner than the window's invite frame.
                            DrawFrame(inviteRect, HoverYellow, Mathf.Clamp(inviteFrameThickness.Value, 1, 2));
                        }
                    }
                    else
                    {
                        if (SmallButton(inviteRect, inviteText))
                        {
                            uiActions.Enqueue(new System.Action(() => Invite(peer, name)));
                        }
                        bool inviteNav = NavRegister(inviteRect, new System.Action(() => Invite(peer, name)));
                        if (HintOn(inviteRect, inviteNav)) SetHint(inviteRect, ClickOnly(
                            string.Format(Tr("invite {0} to your group", "{0} in deine Gruppe einladen"), name),
                            string.Format(Tr("Or look at the player and press [{0}]", "Oder den Spieler anschauen und [{0}] drücken"), LookInviteKeyText())));
                    }
                }
                y += 22f;
            }
            // When no one is listed, the message says either that everyone online is already in
            // the group or that no other players are connected.
            if (listed == 0)
            {
                string emptyText = others > 0
                    ? T("Alle Spieler online sind in deiner Gruppe.", "All players online are in your group.")
                    : T("Keine anderen Spieler auf dem Server.", "No other players on the server.");
                y += BalancedLabel(x, y, w, emptyText, menuLabelStyle);
            }
            return y;
        }
    }
}
