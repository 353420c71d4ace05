/*
 * Draws the group menu window and plans where the linked member panel goes and how far it shrinks.
 * DrawMenu lays its content out top to bottom with a running y cursor: title buttons, any pending
 * invite, the member and online-player sections, hidden effects, and a leave button. The section
 * helpers each return the y below what they drew. Buttons never act inline: a click queues its
 * action on uiActions, and the same action is registered with NavRegister for controller use.
 * PlanPanel collects screen rects to avoid (UiBlockers), measures every card (MeasureCards), tries
 * layouts at falling scales (Arrange/SplitColumns) and stores the result in the plan fields. A
 * changed plan calls MarkResize.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using GUIFramework;
using HarmonyLib;
using Splatform;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs once per IMGUI event for the menu window. Several heights measured here
        /// (menuScrollContent, menuFullHeight, menuNaturalHeight) are stored in fields, and the
        /// scroll decision reads the menuScrollContent left by the previous call.
        /// </summary>
        private void DrawMenu(int id)
        {
            BeginWin(id);
            ResizeInput(ResizeKind.Menu, ref menuResize);

            drawingWindow = 2;
            float width = MenuCurrentWidth;
            bool repaint = Event.current.type == EventType.Repaint;
            // The backing is recorded only on Repaint. Under clipped drawing it is recorded only
            // for the first piece, so a window drawn in several pieces adds one entry.
            // ApplyBacking runs right away only when drawing is not clipped.
            if (repaint && (!drawingClipped || clipFirstPiece))
            {
                backingMenuSeen = true;
                backingMenu.Add(new BackingItem
                {
                    R = ScaledRect(curWinRect, curMenuScale), Alpha = 1f,
                    Size = Mathf.Clamp(menuScale.Value, 0.5f, 2f),
                    Block = true,
                    Z = curWinZ
                });
                if (!drawingClipped) ApplyBacking();
            }
            Rect rect = new Rect(0, 0, width, menuTargetHeight);
            if (repaint)
            {
                // Without the menu look the plain window style paints the background; with it, a
                // card is drawn only when SmoothFrame is set.
                if (!MenuLookActive()) menuWindowStyle.Draw(rect, false, false, false, false);
                else if (SmoothFrame) DrawCard(rect, 0f);
            }
            float pad = MenuSidePad;
            float x = pad;
            float innerW = width - 2 * pad;
            // The top padding setting is clamped to 0–20, so the first row starts between 6 and
            // 26.
            float y = 6 + Mathf.Clamp(menuTopPadding.Value, 0f, 20f);

            long own = Own;
            float clockLeftEdge = 20f;
            float rightEdge = width - 40f;
            const float titleH = 26f;
            const float rightGroup = 86f;
            // Equals width - 106, the right end of the space the title may centre in, left of the
            // button group. For example, a width of 400 gives 294.
            float titleMaxCenter = clockLeftEdge + rightEdge - rightGroup;

            float wantCol1, wantCol2;
            MenuColumns(width, out wantCol1, out wantCol2);

            string keyHint = MenuKeyHintText();
            float titleW = Mathf.Ceil(MenuBigTitleStyle().CalcSize(new GUIContent(MenuTitle)).x);
            float keyW = keyHint != null ? Mathf.Ceil(MenuKeyTitleStyle().CalcSize(new GUIContent(keyHint)).x) : 0f;
            float titleTotal = titleW + keyW;
            // Centres title plus key hint between x and titleMaxCenter - 6, but never left of x.
            // For example, x 10, titleMaxCenter 294 and a total of 180 give (294 - 6 - 10 - 180) /
            // 2 = 49, so the title starts at 59. A title too wide for the space gives a negative
            // offset and stays at x.
            float titleLeft = Mathf.Max(x, x + (titleMaxCenter - 6f - x - titleTotal) / 2f);
            GUI.Label(new Rect(titleLeft, y, titleW + 4, titleH), MenuTitle, MenuBigTitleStyle());
            if (keyHint != null)
                GUI.Label(new Rect(titleLeft + titleW, y + 1, keyW + 4, titleH), keyHint, MenuKeyTitleStyle());
            // The collapse button sits at width - 46, vertically centred in the 26-high title row.
            // The lock and layout buttons follow to its left, each 26 wide with a 4-pixel gap.
            Rect collapseRect = new Rect(clockLeftEdge + rightEdge - 26, y + (titleH - 20) / 2, 26, 20);
            Action toggleCollapse = () => { MarkResize(); menuCollapsed.Value = !menuCollapsed.Value; Config.Save(); };
            // A click is not handled here: the toggle is queued on uiActions.
            if (GUI.Button(collapseRect, GUIContent.none, collapseButtonStyle)) uiActions.Enqueue(toggleCollapse);
            DrawLevelGlyph(collapseRect, menuCollapsed.Value ? 2 : 0);
            Rect lockRect = new Rect(collapseRect.x - 26 - 4, collapseRect.y, 26, 20);
            bool controllerKey = ControllerInUse();
            // With a controller in use, a mouse click on the lock is ignored; the controller
            // activation registered below starts a pad move instead. The icon shows as locked only
            // while no pad move is in progress.
            if (GUI.Button(lockRect, GUIContent.none, collapseButtonStyle) && !controllerKey)
                uiActions.Enqueue(ToggleLock);
            DrawLockIcon(lockRect, lockWindows.Value && padMoveKey == null);
            // NavRegister's result is handed to HintOn together with the rect, which decides
            // whether the hint is shown.
            bool navCollapse = NavRegister(collapseRect, toggleCollapse);
            if (HintOn(collapseRect, navCollapse))
                SetHint(collapseRect, menuCollapsed.Value
                    ? NowClick(Tr("collapsed", "eingeklappt"), Tr("expand", "ausklappen"))
                    : NowClick(Tr("expanded", "ausgeklappt"), Tr("collapse", "einklappen")));

            // On Repaint (first clipped piece only), stores how many nav entries the header has
            // registered up to this point.
            if (repaint && (!drawingClipped || clipFirstPiece)) navHeaderBuild = navBuild.Count;
            bool navLock = controllerKey && NavRegister(lockRect, StartPadMove);
            // Controller users get the lock hint through HintOn; mouse users get it whenever the
            // pointer is over the lock rect.
            bool lockShown = controllerKey ? HintOn(lockRect, navLock) : lockRect.Contains(Event.current.mousePosition);
            if (lockShown)
                SetHint(lockRect, controllerKey
                    ? NowClick(lockWindows.Value ? Tr("locked – nothing moves", "gesperrt – nichts verschiebt sich") : Tr("unlocked – drag to move, grip to resize", "entsperrt – ziehen verschiebt, Griff ändert die Größe"), Tr("move and resize windows with the controller", "Fenster mit dem Controller verschieben und skalieren"))
                    : lockWindows.Value
                    ? NowClick(Tr("locked – nothing moves", "gesperrt – nichts verschiebt sich"), Tr("unlock – then move, resize and separate the players' cards", "entsperren – dann verschieben, skalieren und die Karten der Spieler trennen"))
                    : NowClick(Tr("unlocked – drag to move, grip to resize", "entsperrt – ziehen verschiebt, Griff ändert die Größe"), Tr("lock", "sperren"), Tr("The chain button on the panel separates the players' cards", "Der Kettenknopf am Panel trennt die Karten der Spieler")));
            // The small layout button left of the lock switches the MenuLayout setting.
            Rect layoutRect = new Rect(lockRect.x - 26 - 4, lockRect.y, 26, 20);
            if (GUI.Button(layoutRect, GUIContent.none, collapseButtonStyle)) uiActions.Enqueue(ToggleMenuLayout);
            DrawLayoutIcon(layoutRect, !MenuHorizontal);
            if (HintOn(layoutRect, NavRegister(layoutRect, ToggleMenuLayout))) SetHint(layoutRect, LayoutHint(MenuHorizontal));
            y += titleH;
            y = DrawSeparator(x, y, innerW, true);

            // While an invite is pending, shows who invites with a seconds countdown, then Accept
            // and Decline side by side, then a separator.
            if (pendingInvite != null)
            {
                string who = string.Format(T("{0} lädt dich in eine Gruppe ein.", "{0} invites you to a group."), pendingInvite.Name) + " (" + SecondsLeft(pendingInvite.Time, InviteTimeout) + ")";
                y += BalancedLabel(x, y, innerW, who, menuInviteStyle) + 4;
                string accept = T("Annehmen", "Accept");
                string decline = T("Ablehnen", "Decline");
                float acceptW = SmallButtonWidth(accept), declineW = SmallButtonWidth(decline);
                Rect acceptRect = new Rect(x, y, acceptW, 20), declineRect = new Rect(x + acceptW + 4, y, declineW, 20);
                if (SmallButton(acceptRect, accept)) uiActions.Enqueue(AcceptInvite);
                if (SmallButton(declineRect, decline)) uiActions.Enqueue(DeclineInvite);
                bool navAccept = NavRegister(acceptRect, AcceptInvite);
                bool navDecline = NavRegister(declineRect, DeclineInvite);
                if (HintOn(acceptRect, navAccept))
                    SetHint(acceptRect, ClickOnly(string.Format(Tr("join the group of {0}", "der Gruppe von {0} beitreten"), pendingInvite.Name), Tr("Also without the inventory:", "Auch ohne Inventar:") + " " + InviteKeyHint()));
                if (HintOn(declineRect, navDecline))
                    SetHint(declineRect, ClickOnly(Tr("decline the invitation", "Einladung ablehnen"), Tr("Also without the inventory:", "Auch ohne Inventar:") + " " + InviteKeyHint()));
                y += 20;
                y = DrawSeparator(x, y, innerW, true);
            }

            // Bottom reserve: 6 pixels plus the grip size when the resize grip is shown.
            // leaveArea, 9 + 20 + 2, is kept for the separator, button and spacing of the leave
            // row drawn after the scroll area.
            float sepAreaH = 6f + (showResizeGrip.Value ? GripSize : 0f);
            bool leaveRowShown = group != null && !menuCollapsed.Value;
            float leaveArea = leaveRowShown ? 9f + 20f + 2f : 0f;

            float contentTop = y;
            float capTotal = menuCollapsed.Value ? 0f : MenuHeightEntry.Value;
            // The height left for scrolled content. For example, a cap of 400, contentTop 60,
            // leaveArea 31 and sepAreaH 6 leave 303. It never drops below 40, and it
            // is 0 when collapsed or uncapped, so no scrolling happens.
            float capArea = capTotal > 0f ? Mathf.Max(40f, capTotal - contentTop - leaveArea - sepAreaH) : 0f;
            // Scrolls only when the content measured on the previous call is more than half a
            // pixel taller than the viewport. Inside the scroll view, coordinates are relative to
            // the view, so y restarts at 0.
            bool menuScrollable = capTotal > 0f && menuScrollContent > capArea + 0.5f;
            Rect menuViewport = new Rect(0, contentTop, width, capArea);
            if (menuScrollable) { BeginScroll(MenuWindowId, menuViewport, menuScrollContent); y = 0f; }
            // Remembered so that content height is measured the same way whether or not scrolling
            // reset y.
            float contentStart = y;

            // Collapsed, the menu shows only the one-line member summary.
            if (menuCollapsed.Value)
            {
                MenuLabel(new Rect(x, y, innerW, 22), MembersSummary(), menuHeaderStyle);
                y += 22;
            }
            else if (MenuHorizontal)
            {
                // Horizontal layout: members left, online players right, 20 pixels apart, with an
                // optional divider 10 pixels into that gap. The taller column sets the new y.
                float leftBottom = DrawMembersSection(x, y, wantCol1, own);
                float rightBottom = DrawOnlineSection(x + wantCol1 + 20, y, wantCol2, own);
                if (SeparatorsVisible && repaint)
                {
                    GUI.color = Fd(new Color(Gold.r, Gold.g, Gold.b, 0.35f));
                    GUI.DrawTexture(new Rect(x + wantCol1 + 10, y, 1, Mathf.Max(leftBottom, rightBottom) - y), Texture2D.whiteTexture);
                    GUI.color = Fd(Color.white);
                }
                y = Mathf.Max(leftBottom, rightBottom);
            }
            else
            {
                y = DrawMembersSection(x, y, innerW, own);
                y = DrawSeparator(x, y, innerW, true);
                y = DrawOnlineSection(x, y, innerW, own);
            }

            if (!menuCollapsed.Value)
                y = DrawHiddenEffectsRow(x, y, innerW);

            // menuFullHeight is what the window would need with no cap. For example, contentTop
            // 60, content 500, leaveArea 31 and sepAreaH 6 give 597. After EndScroll, y jumps to
            // the bottom of the viewport, not the content.
            menuScrollContent = y - contentStart;
            menuFullHeight = Mathf.Ceil(contentTop + menuScrollContent + leaveArea + sepAreaH);
            if (menuScrollable) { EndScroll(MenuWindowId, menuViewport); y = contentTop + capArea; }

            if (leaveRowShown)
            {
                // The leave row is centred horizontally. Leaving is queued like the other buttons.
                y = DrawSeparator(x, y, innerW, true) + 2;
                string leave = T("Gruppe verlassen", "Leave group");
                float leaveW = SmallButtonWidth(leave);
                Rect leaveRect = new Rect((width - leaveW) / 2f, y, leaveW, 20);
                Action leaveAction = () => LeaveGroup(false);
                if (SmallButton(leaveRect, leave)) uiActions.Enqueue(leaveAction);
                bool leaveNav = NavRegister(leaveRect, leaveAction);
                if (HintOn(leaveRect, leaveNav))
                    SetHint(leaveRect, ClickOnly(Tr("leave the group", "die Gruppe verlassen"), group.Leader == Own && group.Members.Count > 1 ? Tr("The next member becomes the leader", "Das nächste Mitglied wird Anführer") : null));
                y += 20;
            }

            // The height actually laid out, including a capped viewport and the bottom reserve.
            menuNaturalHeight = Mathf.Ceil(y + sepAreaH);

            if (repaint)
            {
                if (YellowFrameOn('M')) DrawFrame(rect, HoverYellow, 3);
                // The invite frame blinks: it is drawn for the first 0.6 s of every second, at
                // most 8 pixels thick.
                if (pendingInvite != null && inviteFrameThickness.Value > 0 && repaint && Mathf.Repeat(Time.time, 1f) < 0.6f)
                    DrawFrame(rect, HoverYellow, Mathf.Min(inviteFrameThickness.Value, 8));
            }
            // Drawn after the content so the resize visuals lie over it.
            ResizeVisuals(ResizeKind.Menu, ref menuResize);
        }
    
        /// <summary>
        /// Draws the members header and one 22-pixel row per member in OrderedMembers order, and
        /// returns the y below the last row. Without a group it shows a wrapped notice instead.
        /// </summary>
        private float DrawMembersSection(float x, float y, float w, long own)
        {
            MenuLabel(new Rect(x, y, w, 22), MembersSummary(), menuHeaderStyle);
            y += 22;
            if (group != null)
            {
                bool amLeader = group.Leader == own;
                string leftText = T("Anführer", "Leader");
                string rightText = T("Entfernen", "Kick");
                float btnW = SmallButtonWidth(leftText), btn2W = SmallButtonWidth(rightText), hudBtnW = SmallButtonWidth("HUD");
                foreach (GroupMember m in OrderedMembers())
                {
                    // Leader and Kick buttons appear only for the group leader, and never on the
                    // leader's own row.
                    bool butts = amLeader && m.Peer != own;
                    float buttonsW = MemberButtonsWidth(butts);
                    float textW = w - buttonsW - 4, leftEdge = x;
                    float rowH = 22f;
                    // The leader's row gets a crown, and the name starts after it.
                    if (m.Peer == group.Leader)
                    {
                        GUI.DrawTexture(new Rect(x, y + 2, CrownSize, CrownSize), GetCrown());
                        leftEdge = x + CrownSize + 4;
                    }
                    // The name width leaves room for the buttons and crown but never drops below
                    // 20.
                    MenuLabel(new Rect(leftEdge, y, Mathf.Max(20, textW - (leftEdge - x)), 22), m.Name + (m.Peer == own ? T(" (du)", " (you)") : ""), menuLabelStyle);
                    float btnY = y + 1;
                    if (butts)
                    {
                        // The peer is copied into a local so the queued lambdas act on this row's
                        // member.
                        long peer = m.Peer;
                        Rect badgeRect = new Rect(x + w - buttonsW, btnY, btnW, 20), kickRect = new Rect(badgeRect.xMax + 4, btnY, btn2W, 20);
                        if (SmallButton(badgeRect, leftText)) uiActions.Enqueue(() => Promote(peer));
                        if (SmallButton(kickRect, rightText)) uiActions.Enqueue(() => Kick(peer));
                        bool navBadge = NavRegister(badgeRect, () => Promote(peer));
                        bool navKick = NavRegister(kickRect, () => Kick(peer));
                        if (HintOn(badgeRect, navBadge))
                            SetHint(badgeRect, ClickOnly(string.Format(Tr("make {0} the group leader", "{0} zum Anführer machen"), m.Name), null));
                        if (HintOn(kickRect, navKick))
                            SetHint(kickRect, ClickOnly(string.Format(Tr("remove {0} from the group", "{0} aus der Gruppe entfernen"), m.Name), null));
                    }
                    var memberHudRect = new Rect(x + w - hudBtnW, btnY, hudBtnW, 20);
                    string memberName = m.Name;
                    bool hidden = IsCardHidden(memberName);
                    bool prevEnabled = GUI.enabled;
                    GUI.enabled = hidden;
                    // The non-short-circuit & makes SmallButton run, and so draw, on every row.
                    // The button is disabled unless the card is hidden, so only hidden cards can
                    // be restored.
                    if (SmallButton(memberHudRect, "HUD") & hidden)
                        uiActions.Enqueue(() => SetCardHidden(memberName, false));
                    GUI.enabled = prevEnabled;
                    // Only a hidden card's HUD button is registered for controller navigation.
                    bool memberNav = hidden && NavRegister(memberHudRect, () => SetCardHidden(memberName, false));
                    if (hidden && HintOn(memberHudRect, memberNav))
                        SetHint(memberHudRect, ClickOnly(Tr("show in the panel again", "wieder im Panel zeigen"), null));
                    y += rowH;
                }
            }
            else
                y += BalancedLabel(x, y, w, T("Du bist in keiner Gruppe.", "You are not in a group."), menuLabelStyle);
            return y;
        }

        // "Hidden effects" row of the menu: one row per hidden effect with a "Show"
        // button, plus "Show all" when more than one is hidden.
        private float DrawHiddenEffectsRow(float x, float y, float w)
        {
            // Each entry is one trimmed item of the hidden effects setting.
            List<string> entries = HiddenEffectEntries();
            // With nothing hidden, neither a separator nor rows are drawn and y comes back
            // unchanged.
            if (entries.Count == 0) return y;
            y = DrawSeparator(x, y, w, true);
            string showLabel = Tr("Show", "Zeigen");
            string showAllLabel = Tr("Show all", "Alle zeigen");
            float showW = SmallButtonWidth(showLabel);
            float showAllW = SmallButtonWidth(showAllLabel);
            bool showAll = entries.Count > 1;
            MenuLabel(new Rect(x, y, Mathf.Max(20, w - (showAll ? showAllW + 4 : 0)), 22),
                      string.Format(Tr("Hidden effects: {0}", "Ausgeblendete Effekte: {0}"), entries.Count), menuHeaderStyle);
            if (showAll)
            {
                Rect showAllRect = new Rect(x + w - showAllW, y + 1, showAllW, 20);
                if (SmallButton(showAllRect, showAllLabel)) uiActions.Enqueue(ShowHiddenEffects);
                bool navShowAll = NavRegister(showAllRect, ShowHiddenEffects);
                if (HintOn(showAllRect, navShowAll))
                    SetHint(showAllRect, ClickOnly(Tr("show all hidden effects in the panel again", "alle ausgeblendeten Effekte wieder im Panel zeigen"), null));
            }
            y += 22;
            foreach (string rawEntry in entries)
            {
                // A per-iteration copy for the queued lambdas; the full raw entry, not the display
                // text, is what gets unhidden.
                string entry = rawEntry;
                // Drops a trailing bracketed suffix for display, so "Rested [x]" shows as
                // "Rested". If nothing is left, as for "[x]", the raw entry is shown.
                string display = Regex.Replace(entry, @"\s*\[[^\]]*\]\s*$", "").Trim();
                if (display.Length == 0) display = entry;
                MenuLabel(new Rect(x, y, Mathf.Max(20, w - showW - 4), 22), display, menuLabelStyle);
                Rect showRect = new Rect(x + w - showW, y + 1, showW, 20);
                if (SmallButton(showRect, showLabel)) uiActions.Enqueue(() => UnhideEffect(entry));
                bool nav = NavRegister(showRect, () => UnhideEffect(entry));
                if (HintOn(showRect, nav))
                    SetHint(showRect, ClickOnly(string.Format(Tr("show {0} in the panel again", "{0} wieder im Panel zeigen"), display), null));
                y += 22;
            }
            return y;
        }

        // The hidden effects config, split at ';', trimmed, empty parts dropped.
        private List<string> HiddenEffectEntries()
        {
            List<string> list = new List<string>();
            // A missing setting or a null value both yield an empty list.
            foreach (string s in (hiddenEffects == null ? "" : hiddenEffects.Value ?? "").Split(';'))
            {
                string t = s.Trim();
                if (t.Length > 0) list.Add(t);
            }
            return list;
        }

        /// <summary>
        /// Rebuilds the list from the current setting and removes every exact match, duplicates
        /// included, then writes it back joined with "; ". For example, "A;  B ;A" with entry "A"
        /// becomes "B".
        /// </summary>
        private void UnhideEffect(string entry)
        {
            List<string> entries = HiddenEffectEntries();
            entries.RemoveAll(s => s == entry);
            hiddenEffects.Value = string.Join("; ", entries.ToArray());
            Config.Save();
            Logger.LogInfo("Effect shows again in the panel: " + entry);
        }

        /// <summary>
        /// Clears the whole setting at once, so every hidden effect shows again.
        /// </summary>
        private void ShowHiddenEffects()
        {
            hiddenEffects.Value = "";
            Config.Save();
            Logger.LogInfo("All hidden effects show again.");
        }

        /// <summary>
        /// Lists online players other than this one who are not already in the group, and returns
        /// the y below the list. Invite buttons appear when this player has no group or leads it.
        /// </summary>
        private float DrawOnlineSection(float x, float y, float w, long own)
        {
            MenuLabel(new Rect(x, y, w, 22), T("Spieler online", "Players online"), menuHeaderStyle);
            y += 22;

            bool amLeader = group == null || group.Leader == own;
            string inviteLabel = T("Einladen", "Invite");
            // The button is sized for the wider of the invite label and the waiting label at 60
            // seconds, so its width stays put once the countdown starts.
            float btnW = Mathf.Max(SmallButtonWidth(inviteLabel), SmallButtonWidth(string.Format(T("Wartet {0}s", "Waiting {0}s"), 60)));
            int shown = 0, online = 0;
            foreach (var kv in OnlinePlayers())
            {
                // This player is skipped entirely. online counts everyone else, and shown counts
                // those outside the group; both choose the notice when the list is empty.
                if (kv.Key == own) continue;
                online++;
                if (group != null && group.Find(kv.Key) != null) continue;
                shown++;
                MenuLabel(new Rect(x, y, amLeader ? w - btnW - 4 : w, 22), kv.Value, menuLabelStyle);
                if (amLeader)
                {
                    long peer = kv.Key;
                    string name = kv.Value;
                    Rect btnRect = new Rect(x + w - btnW, y + 1, btnW, 20);
                    float waiting = OutgoingRemaining(peer);
                    // An invite still pending shows a disabled countdown button rounded up (12.3 s
                    // shows 13) and a blinking frame 1–2 pixels thick. It is not registered for
                    // navigation.
                    if (waiting > 0f)
                    {
                        bool prevEnabled = GUI.enabled;
                        GUI.enabled = false; // greyed out until the invite times out
                        SmallButton(btnRect, string.Format(T("Wartet {0}s", "Waiting {0}s"), Mathf.CeilToInt(waiting)));
                        GUI.enabled = prevEnabled;
                        if (inviteFrameThickness.Value > 0 && Event.current.type == EventType.Repaint && Mathf.Repeat(Time.time, 1f) < 0.6f)
                            DrawFrame(btnRect, HoverYellow, Mathf.Clamp(inviteFrameThickness.Value, 1, 2));
                    }
                    else
                    {
                        if (SmallButton(btnRect, inviteLabel)) uiActions.Enqueue(() => Invite(peer, name));
                        bool navInvite = NavRegister(btnRect, () => Invite(peer, name));
                        if (HintOn(btnRect, navInvite))
                            SetHint(btnRect, ClickOnly(string.Format(Tr("invite {0} to your group", "{0} in deine Gruppe einladen"), name), string.Format(Tr("Or look at the player and press [{0}]", "Oder den Spieler anschauen und [{0}] drücken"), LookInviteKeyText())));
                    }
                }
                y += 22;
            }
            if (shown == 0)
            {
                string noRemote = online > 0 ? T("Alle Spieler online sind in deiner Gruppe.", "All players online are in your group.") : T("Keine anderen Spieler auf dem Server.", "No other players on the server.");
                y += BalancedLabel(x, y, w, noRemote, menuLabelStyle);
            }
            return y;
        }

        private bool Horizontal
        {
            // Only the exact value "Horizontal" selects horizontal layout; any other value is
            // vertical.
            get { return panelLayout.Value == "Horizontal"; }
        }

        private ConfigEntry<float> PanelHeightEntry
        {
            // Each layout keeps its own panel height setting.
            get { return Horizontal ? panelHeightHorizontal : panelHeight; }
        }

        // Screen rects the panel should keep clear of; "windows" also gets the
        // inventory, container and menu windows it may be pushed beside.
        private void UiBlockers(bool inv, List<Rect> all, List<Rect> windows)
        {
            Rect r;
            if (VanillaHudBlock(out r)) all.Add(r);
            // While the hotkey bar is not found, the scene is searched at most once every 3 s of
            // unscaled time. Once found, the component is kept.
            if (hotkeyBarComp == null && Time.unscaledTime >= nextHotbarLookup)
            {
                nextHotbarLookup = Time.unscaledTime + 3f;
                HotkeyBar bar = FindObjectOfType<HotkeyBar>();
                if (bar != null) hotkeyBarComp = bar;
            }
            if (hotkeyBarComp != null && GuiRectOf(hotkeyBarComp, out r)) all.Add(r);
            if (Minimap.instance != null && Minimap.instance.m_smallRoot != null && GuiRectOf(Minimap.instance.m_smallRoot.transform, out r))
                all.Add(r);
            // The remaining rects (inventory, container, menu) are gathered only while the
            // inventory is open.
            if (!inv) return;

            InventoryGui gui = InventoryGui.instance;
            if (gui != null)
            {
                // The reflected fields are looked up once and cached. A failed read is swallowed,
                // and a value that is not a RectTransform leaves rt null, which skips that rect.
                if (snapPlayerField == null) snapPlayerField = AccessTools.Field(typeof(InventoryGui), "m_player");
                if (snapCraftingField == null) snapCraftingField = AccessTools.Field(typeof(InventoryGui), "m_crafting");
                foreach (FieldInfo field in new FieldInfo[] { snapPlayerField, snapCraftingField })
                {
                    if (field == null) continue;
                    RectTransform rt = null;
                    try { rt = field.GetValue(gui) as RectTransform; }
                    catch { }
                    if (ScreenRectOf(rt, out r)) { all.Add(r); windows.Add(r); }
                }
                Image background = FindInventoryBackground();
                if (background != null && ScreenRectOf(background.rectTransform, out r)) { all.Add(r); windows.Add(r); }
            }
            if (ContainerScreenRect(out r)) { all.Add(r); windows.Add(r); }
            // The menu counts only when it is shown, on screen and wider than 1 pixel, using its
            // scaled screen rect.
            if (showMenu.Value && MenuOnScreen && menuRect.width > 1f)
            {
                r = ScaledRect(menuRect, curMenuScale);
                all.Add(r);
                windows.Add(r);
            }
        }

        /// <summary>
        /// Each height is DrawMember's return value when called at the origin with these flags.
        /// heights must hold at least members.Count entries.
        /// </summary>
        private void MeasureCards(List<KeyValuePair<long, string>> members, long own, long leader, float[] heights)
        {
            for (int i = 0; i < members.Count; i++)
                heights[i] = DrawMember(0f, 0f, members[i].Value, members[i].Key, members[i].Key == leader, members[i].Key == own, false, i == 0);
        }

        private static float Stack(float[] heights, float gap)
        {
            // Sums the heights plus one gap between neighbours, for example [50, 60, 40] with gap
            // 6 gives 162. An empty array gives 0.
            float total = 0f;
            for (int i = 0; i < heights.Length; i++)
                total += heights[i] + (i > 0 ? gap : 0f);
            return total;
        }

        // Fills columns top to bottom, starting a new one when the next card would pass maxColH.
        private static int SplitColumns(float[] heights, float gap, float maxColH, float colW, float[] lefts, float[] tops, out float colMax)
        {
            float colH = 0f;
            int col = 0;
            colMax = 0f;
            for (int i = 0; i < heights.Length; i++)
            {
                // A card always joins an empty column, so a card taller than maxColH gets a column
                // of its own. For example, heights 100, 100, 100, gap 6 and maxColH 210 give
                // columns [100, 100] (206) and [100], returning 2 with colMax 206.
                if (colH > 0f && colH + gap + heights[i] > maxColH + 0.5f)
                {
                    col++;
                    colH = 0f;
                }
                float top = colH > 0f ? colH + gap : 0f;
                lefts[i] = col * (colW + gap);
                tops[i] = top;
                colH = top + heights[i];
                colMax = Mathf.Max(colMax, colH);
            }
            return col + 1;
        }

        private static void Arrange(float[] heights, float gap, float colW, bool horiz, float maxColH, float maxRowW,
                                    float[] lefts, float[] tops, out float wU, out float hU, out int cols)
        {
            int count = heights.Length;
            // Vertical: columns filled top to bottom by SplitColumns. The width covers every
            // column plus the gaps between them.
            if (!horiz)
            {
                float colMax;
                cols = SplitColumns(heights, gap, maxColH, colW, lefts, tops, out colMax);
                wU = cols * colW + (cols - 1) * gap;
                hU = colMax;
                return;
            }
            // Horizontal: as many cards per row as fit in maxRowW, clamped to between 1 and count.
            // For example, maxRowW 500, colW 160 and gap 6 give floor(506.5 / 166) = 3 per row.
            // Each row is as tall as its tallest card.
            int perRow = Mathf.Clamp(Mathf.FloorToInt((maxRowW + gap + 0.5f) / (colW + gap)), 1, Mathf.Max(1, count));
            float rowTop = 0f;
            float rowH = 0f;
            for (int i = 0; i < count; i++)
            {
                int slot = i % perRow;
                if (slot == 0 && i > 0)
                {
                    rowTop += rowH + gap;
                    rowH = 0f;
                }
                lefts[i] = slot * (colW + gap);
                tops[i] = rowTop;
                rowH = Mathf.Max(rowH, heights[i]);
            }
            cols = Mathf.Min(count, perRow);
            wU = cols * colW + (cols - 1) * gap;
            hU = rowTop + rowH;
        }

        // Places the linked panel clear of the game's own UI and picks the largest
        // scale and gap at which all cards fit.
        private void PlanPanel(List<KeyValuePair<long, string>> members, float baseScale)
        {
            // Reset first so that an early return leaves no active plan and a scale of 1.
            planActive = false;
            fitBarsOnly = false;
            fitScale = 1f;
            if (!autoFit.Value || !panelLinked.Value || members.Count == 0) return;

            bool horiz = Horizontal;
            bool inv = InventoryGui.IsVisible();
            long own = Own;
            long leader = group != null ? group.Leader : long.MinValue;
            int count = members.Count;
            float colW = PanelWidth;
            float screenW = colW * baseScale;
            List<Rect> blockers = new List<Rect>();
            List<Rect> windows = new List<Rect>();
            UiBlockers(inv, blockers, windows);

            // While the panel itself is being moved, by pad or by mouse, it is not pushed beside
            // windows, so it stays where it is being dragged.
            bool moving = padMoveKey == "panel" || (manualMoving || dragRawKey != null) && (manualKey == "panel" || dragRawKey == "panel");
            // Left keeps the scaled width on screen; top keeps at least 60 pixels of room below.
            float left = Mathf.Clamp(panelX.Value, 0f, Mathf.Max(0f, Screen.width - screenW));
            float top = Mathf.Clamp(panelY.Value, 0f, Mathf.Max(0f, Screen.height - 60f));
            if (!moving)
            {
                // Three passes, because moving beside one window can overlap another. Each
                // overlapping window moves the panel to its right side with an 8-pixel gap when
                // that fits, else to its left, else leaves it. Overlap is tested on a strip 60
                // pixels tall.
                for (int pass = 0; pass < 3; pass++)
                {
                    foreach (Rect win in windows)
                    {
                        if (left < win.xMax && left + screenW > win.x && top < win.yMax && top + 60f > win.y)
                        {
                            if (win.xMax + 8f + screenW <= Screen.width) left = win.xMax + 8f;
                            else if (win.x - 8f - screenW >= 0f) left = win.x - 8f - screenW;
                        }
                    }
                }
            }

            float minTop = 4f;
            float maxBottom = Screen.height - 4f;
            // Each blocker overlapping the panel horizontally either raises minTop, if its centre
            // is at or above top + 30, or lowers maxBottom. If less than 60 pixels remain, minTop
            // is pulled up. maxColH is in unscaled units.
            foreach (Rect b in blockers)
            {
                if (left < b.xMax && left + screenW > b.x)
                {
                    if (b.center.y <= top + 30f) minTop = Mathf.Max(minTop, b.yMax + 6f);
                    else maxBottom = Mathf.Min(maxBottom, b.y - 6f);
                }
            }
            if (maxBottom - minTop < 60f) minTop = Mathf.Max(4f, maxBottom - 60f);
            float maxColH = (maxBottom - minTop) / baseScale;
            float rightLimit = Screen.width - 4f;
            // Only blockers starting right of the panel's middle and overlapping its vertical band
            // narrow the room for rows.
            foreach (Rect b in blockers)
            {
                if (b.x >= left + screenW * 0.5f && b.yMax > minTop && b.y < maxBottom)
                    rightLimit = Mathf.Min(rightLimit, b.x - 6f);
            }

            float[] heights = new float[count];
            for (int i = 0; i < count; i++)
                WatchCard(members[i].Value, members[i].Key, members[i].Key == own);
            MeasureCards(members, own, leader, heights);
            float[] lefts = new float[count];
            float[] tops = new float[count];
            // Row width is never less than the panel's own scaled width.
            float maxRowW = Mathf.Max(screenW, rightLimit - left);
            float gap = 6f;
            float wU = colW;
            float hU = 0f;
            int cols = 1;
            bool fits = false;
            // First attempt measures full cards. The second, used only with the inventory closed,
            // sets fitBarsOnly and measures again. Each attempt tries gap 6 at scale 1 only, then
            // gap 2 at scales from 1.00 down to 0.55 in steps of 0.05.
            for (int attempt = 0; attempt < 2 && !fits; attempt++)
            {
                if (attempt == 1)
                {
                    if (inv) break;
                    fitBarsOnly = true;
                    MeasureCards(members, own, leader, heights);
                }
                foreach (float tryGap in new float[] { 6f, 2f })
                {
                    gap = tryGap;
                    for (float scale = 1f; scale >= 0.549f; scale -= 0.05f)
                    {
                        // The limits are divided by the scale because Arrange works in unscaled
                        // units; the checks multiply back.
                        Arrange(heights, gap, colW, horiz, maxColH / scale, maxRowW / (baseScale * scale), lefts, tops, out wU, out hU, out cols);
                        if (hU * scale <= maxColH + 0.5f && wU * baseScale * scale <= maxRowW + 0.5f)
                        {
                            fitScale = scale;
                            fits = true;
                            break;
                        }
                        if (tryGap == 6f) break;
                    }
                    if (fits) break;
                }
            }
            // When nothing fits, gap 2 and MinFitScale are used anyway, and the result may exceed
            // the available space.
            if (!fits)
            {
                gap = 2f;
                fitScale = MinFitScale;
                Arrange(heights, gap, colW, horiz, maxColH / fitScale, maxRowW / (baseScale * fitScale), lefts, tops, out wU, out hU, out cols);
            }
            // The bars-only choice is remembered only from planning with the inventory closed.
            if (!inv) playFitBarsOnly = fitBarsOnly;

            float scaleNow = baseScale * fitScale;
            float screenH = hU * scaleNow;
            // The panel is kept between minTop and maxBottom. A panel taller than that space
            // starts at minTop.
            float finalTop = Mathf.Clamp(top, minTop, Mathf.Max(minTop, maxBottom - screenH));
            planLefts = lefts;
            planTops = tops;
            planW = wU;
            planH = hU;
            planRectScreen = new Rect(left, finalTop, wU * scaleNow, screenH);
            planActive = true;

            // Sums up the plan, for example "PV2|0.85|2": inventory closed, vertical, two columns,
            // scale 0.85, gap 2. MarkResize runs only when the key changes, not on every call.
            string key = (inv ? "I" : "P") + (horiz ? "H" : "V") + (fitBarsOnly ? "B" : "") + cols.ToString() + "|"
                         + fitScale.ToString("F2", CultureInfo.InvariantCulture) + "|" + gap.ToString(CultureInfo.InvariantCulture);
            if (key != lastPlanKey)
            {
                lastPlanKey = key;
                MarkResize();
            }
        }
    }
}
