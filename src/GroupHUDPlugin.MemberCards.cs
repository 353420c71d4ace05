/*
 * Draws and measures one group member's card: a header with crown, name, distance (optionally with
 * an arrow) and state or ready text, then an optional chat quote, then bar, food/guardian and
 * effect sections. DrawMember runs the same code whether draw is true or false, and with draw
 * false it only advances y, so the height it returns for layout always matches what is later
 * painted. Every button click here enqueues an action on uiActions instead of changing state
 * during OnGUI, and the same actions are registered with NavRegister for controller use. The other
 * members supply the pieces. They keep the hidden-card and hidden-effect lists in the config, look
 * up ObjectDB and cache both hits and misses, and build tooltips only while hovered, with their
 * colour tags rewritten. They also paint bars and translate text: the language code is found once
 * per frame, and lookups go to an own file first, then the built-in table, then German or English.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns the card's full height measured from top, including the bottom inset. The
        /// content starts 6 px plus padding in from left and top, and the same inset is added back
        /// at the end, so the total is y - top + 6 + pad + 1.
        /// </summary>
        private float DrawMember(float left, float top, string name, long peerId, bool isLeader, bool isSelf, bool draw, bool first)
        {
            // Clamped to 0..40 so a bad config value cannot push content outside the card or give
            // it a negative inset.
            float pad = Mathf.Clamp(cardPadding.Value, 0f, 40f);
            float x = left + 6f + pad;
            float y = top + 6f + pad;
            // The inset comes off both sides; for example pad 4 gives an inner width of PanelWidth
            // - 20.
            float w = PanelWidth - 2f * (6f + pad);

            Vitals v;
            // Vitals count as data only while under 5 seconds old. Older vitals are treated like
            // none and the card shows the waiting text, although v is still handed to Respawning
            // and NoSignalText there.
            bool hasData = Received.TryGetValue(peerId, out v) && Time.time - v.LastUpdate < 5f;

            // Dead means health at or below zero. Low needs a living member, a threshold above
            // zero and MaxHealth above zero (so there is no division by zero). For example, with a
            // threshold of 0.25 and health 20 of 100, the ratio 0.2 is at or below 0.25, so the
            // member is low.
            bool dead = hasData && v.Health <= 0f;
            bool low = hasData && !dead && lowHealthWarning.Value > 0f && v.MaxHealth > 0f
                && v.Health / v.MaxHealth <= lowHealthWarning.Value;

            // Only painting and control registration happen inside this block; the header's 29 px
            // are added after it, so the measuring pass gets the same height.
            if (draw)
            {
                float headerLeft = x;
                // With a crown the name and everything after it start CrownSize + 6 px further
                // right.
                if (isLeader && showCrown.Value)
                {
                    GUI.DrawTexture(new Rect(x, y + 2f, CrownSize, CrownSize), GetCrown());
                    headerLeft = x + CrownSize + 6f;
                }

                // Own position is always 0 m
                string distanceText = "";
                // The distance is left empty when the style is "Off", when the data is stale, for
                // the own card, or when no position was received.
                if (distanceStyleSetting.Value != "Off" && hasData && !isSelf && v.HasPosition)
                {
                    distanceText = DistanceText(v.Position);
                }

                // Header icons are placed from the right edge leftwards, and each one moves
                // rightEdge left by CrownSize; the text that follows must stay left of the final
                // value.
                float rightEdge = x + w;
                float iconY = y + 4f;
                GUIStyle iconButtonStyle = CardButtonStyle();

                // "Hide this card"
                if (InventoryGui.IsVisible())
                {
                    // The hide button exists only while the inventory is open. It toggles the
                    // card's name in the hidden list, so a name already present is removed again.
                    // hideName is a local copy for the closures.
                    Rect hideRect = new Rect(rightEdge - 16f, iconY, 16f, 14f);
                    string hideName = name;
                    if (GUI.Button(hideRect, "×", iconButtonStyle))
                    {
                        // The toggle runs later from the uiActions queue. Resetting
                        // distanceArrowCacheFrame makes no frame's arrows count as laid out, and
                        // SaveHidden also marks the panel for a resize.
                        uiActions.Enqueue(delegate
                        {
                            List<string> hidden = HiddenList();
                            if (hidden.Contains(hideName))
                            {
                                hidden.Remove(hideName);
                            }
                            else
                            {
                                hidden.Add(hideName);
                            }
                            distanceArrowCacheFrame = -1;
                            RememberUiAfterContext();
                            SaveHidden(hidden);
                        });
                    }
                    // The controller path repeats the same toggle. NavRegister reports whether the
                    // controller has this rect selected, and HintOn combines that with mouse
                    // hover.
                    bool hideSel = NavRegister(hideRect, delegate
                    {
                        List<string> hidden = HiddenList();
                        if (hidden.Contains(hideName))
                        {
                            hidden.Remove(hideName);
                        }
                        else
                        {
                            hidden.Add(hideName);
                        }
                        distanceArrowCacheFrame = -1;
                        RememberUiAfterContext();
                        SaveHidden(hidden);
                    });
                    if (HintOn(hideRect, hideSel))
                    {
                        SetHint(hideRect, ClickOnly(Tr("hide this card", "diese Karte ausblenden"),
                            Tr("Show it again with HUD in the group menu", "Mit HUD im Gruppenmenü wieder einblenden")));
                    }
                    // Buttons are 16 px wide, but the slot given up is CrownSize, which leaves a
                    // gap between icons.
                    rightEdge -= CrownSize;
                }

                // Per-card detail level: only on the first card
                if (first && InventoryGui.IsVisible())
                {
                    // The detail-level button appears only on the first card, so its stored level
                    // is read under that card's name.
                    Rect lvlRecRect = new Rect(rightEdge - 16f, iconY, 16f, 14f);
                    string cardName = name;
                    // The glyph and hint use the level as it is now; a click changes it only when
                    // the queued action runs, so the new glyph shows on a later frame.
                    int dl = StoredCardLevel(cardName);
                    // One NextLevel step per click in the store that StoredCardLevel reads: the
                    // card's own lists for separate cards while the panel shows everything, else
                    // the panel view.
                    System.Action cycle = delegate
                    {
                        RememberUiAfterContext();
                        CycleCardView(cardName);
                    };
                    // The button has no content because the level glyph is drawn over it
                    // afterwards.
                    if (GUI.Button(lvlRecRect, GUIContent.none, iconButtonStyle))
                    {
                        uiActions.Enqueue(cycle);
                    }
                    DrawLevelGlyph(lvlRecRect, dl);
                    bool lvlSel = NavRegister(lvlRecRect, cycle);
                    if (HintOn(lvlRecRect, lvlSel))
                    {
                        SetHint(lvlRecRect, LevelHint(dl));
                    }
                    rightEdge -= CrownSize;

                    // Panel link button: split off separate cards again / join them again
                    bool inv = InventoryGui.IsVisible();
                    // The link button needs at least two members in the panel.
                    bool multi = panelMemberCount > 1;
                    if (multi && inv)
                    {
                        // It is hidden only when windows are locked, the panel is linked and no
                        // controller is in use; a controller user always gets it.
                        if (!lockWindows.Value || !panelLinked.Value || ControllerInUse())
                        {
                            Rect linkRect = new Rect(rightEdge - 16f, iconY, 16f, 14f);
                            if (GUI.Button(linkRect, GUIContent.none, iconButtonStyle))
                            {
                                uiActions.Enqueue(TogglePanelLink);
                            }
                            bool linkSel = NavRegister(linkRect, TogglePanelLink);
                            DrawChainIcon(linkRect, panelLinked.Value);
                            if (HintOn(linkRect, linkSel))
                            {
                                SetHint(linkRect, panelLinked.Value
                                    ? NowClick(Tr("one panel", "ein Panel"), Tr("separate cards – drag each one anywhere", "Karten trennen – jede einzeln verschieben"), null)
                                    : NowClick(Tr("separate cards", "getrennte Karten"), Tr("join into one panel", "zu einem Panel verbinden"), null));
                            }
                            rightEdge -= CrownSize;
                        }
                    }

                    // Layout toggle: only with a connected panel and more than one member
                    if (showLayoutButton.Value && inv && multi && panelLinked.Value)
                    {
                        // The layout button needs the setting on, the inventory open, several
                        // members and a linked panel; its hint describes the current Horizontal
                        // value.
                        Rect layoutRect = new Rect(rightEdge - 16f, iconY, 16f, 14f);
                        if (GUI.Button(layoutRect, GUIContent.none, iconButtonStyle))
                        {
                            uiActions.Enqueue(ToggleLayout);
                        }
                        bool layoutSel = NavRegister(layoutRect, ToggleLayout);
                        DrawLayoutIcon(layoutRect, !Horizontal);
                        if (HintOn(layoutRect, layoutSel))
                        {
                            SetHint(layoutRect, LayoutHint(Horizontal));
                        }
                        rightEdge -= CrownSize;
                    }
                }

                // A 2 px gap separates the text area from the rightmost icon.
                rightEdge -= 2f;

                // Text state display (ready text overrides it below)
                PlayerState state = hasData ? (PlayerState)v.State : PlayerState.None;
                // None, Fighting, Sneaking, Running and Airborne produce no state text; every
                // other state does.
                bool stateShown = state != PlayerState.None && state != PlayerState.Fighting
                    && state != PlayerState.Sneaking && state != PlayerState.Running && state != PlayerState.Airborne;
                // Dead members, stale data and a disabled setting all give an empty state text.
                string stateText = (showState.Value && hasData && !dead && stateShown
                    ? StateText(state) : "");
                // For the emote state, a received emote name replaces the generic text. v.State is
                // read only after stateText is known to be non-empty, which already implies fresh
                // data.
                if (stateText.Length > 0 && v.State == (int)PlayerState.Emote && !string.IsNullOrEmpty(v.Emote))
                {
                    stateText = EmoteText(v.Emote);
                }
                // At a station the Emote field is shown localised in place of the state text.
                if (showState.Value && hasData && !dead && state == PlayerState.Station && !string.IsNullOrEmpty(v.Emote))
                {
                    stateText = L(v.Emote);
                }
                Color readyColor;
                // Ready text, when present, overrides any state text and later brings its own
                // colour.
                string readyText = ReadyCardText(peerId, out readyColor);
                if (readyText.Length > 0)
                {
                    stateText = readyText;
                }
                // Widths are rounded up to whole pixels so text measured here is never clipped
                // when drawn.
                float stateWidth = stateText.Length > 0
                    ? Mathf.Ceil(stateStyle.CalcSize(new GUIContent(stateText)).x) : 0f;

                // Distance, optionally with an arrow pointing in the member's direction
                GUIStyle distStyle = DistanceLeftStyle();
                float distWidth = distanceText.Length > 0
                    ? Mathf.Ceil(distStyle.CalcSize(new GUIContent(distanceText)).x) : 0f;
                // The reserve is the distance width plus 14 px for the arrow when it is on, plus a
                // 6 px gap; for example, a 30 px distance with the arrow reserves 50 px.
                float distReserve = distanceText.Length > 0
                    ? distWidth + (DistanceArrow ? 14f : 0f) + 6f : 0f; // arrow + gap only when on

                // A ping highlight only shows on a living member who is not low, so the dead and
                // low styles take precedence.
                bool pinging = !dead && !low && pings.ContainsKey(peerId);
                GUIStyle usedNameStyle = dead ? nameDeadStyle : low ? nameLowStyle : (pinging ? PingNameStyle() : nameStyle);

                // Name has priority, then distance, the state only where room is left
                float nameBudget = Mathf.Max(20f, rightEdge - headerLeft - distReserve);
                // nameShown is the name's real width capped by the budget. It places the distance
                // right after the name and sets the width of the clickable name area.
                float nameShown = Mathf.Min(nameBudget, Mathf.Ceil(usedNameStyle.CalcSize(new GUIContent(name)).x));
                Rect nameHeaderRect = new Rect(headerLeft, y, nameBudget, 22f);
                GUI.Label(nameHeaderRect, name, usedNameStyle);

                // leftX walks rightwards through arrow, distance and state with 6 px gaps.
                float leftX = headerLeft + nameShown + 6f;
                if (distanceText.Length > 0)
                {
                    if (DistanceArrow)
                    {
                        Rect arrowRect = new Rect(leftX, y + 5.5f, 11f, 11f);
                        // The arrow's angle comes from RelativeBearing of the member's position;
                        // the arrow takes 11 px plus a 3 px gap.
                        float rel = RelativeBearing(v.Position);
                        DrawDistanceArrow(arrowRect, rel, distanceColor.Value);
                        leftX += 14f;
                    }
                    GUI.Label(new Rect(leftX, y, distWidth + 2f, 22f), distanceText, distStyle);
                    leftX += distWidth + 6f;
                }

                // The state text is drawn only if it fits completely before rightEdge; otherwise
                // it is dropped, not shortened.
                if (stateWidth > 0f && leftX + stateWidth <= rightEdge)
                {
                    // stateStyle is shared by all cards, so its colour is restored after this
                    // label. Combat is shown in WarnRed unless ready text takes the slot.
                    Color oldColor = stateStyle.normal.textColor;
                    if (readyText.Length > 0)
                    {
                        stateStyle.normal.textColor = readyColor;
                    }
                    else if (state == PlayerState.Combat)
                    {
                        stateStyle.normal.textColor = WarnRed;
                    }
                    GUI.Label(new Rect(leftX, y, stateWidth + 2f, 22f), stateText, stateStyle);
                    stateStyle.normal.textColor = oldColor;
                }

                // Name = button: toggles the marker on the world map
                if (clickNameForMap.Value && hasData && v.HasPosition && TooltipsAllowed())
                {
                    // The click area covers only the drawn width of the name, not the whole
                    // budget.
                    Rect nameRect = new Rect(nameHeaderRect.x, nameHeaderRect.y,
                        nameShown, nameHeaderRect.height);
                    // The position is copied for the closure. ToggleMapMarker compares it with
                    // Unity's Vector3 equality, which tolerates tiny differences.
                    Vector3 target = v.Position;
                    System.Action mapAction = delegate { ToggleMapMarker(target); };
                    // Both branches register the action for controller navigation with false as
                    // the third argument, because HoverCheck passes act == null; only the tooltip
                    // branch also shows a hint.
                    if (showTooltips.Value)
                    {
                        HoverCheck(nameRect, T("Klicken: auf der Karte zeigen", "Click: show on the map"), () => "", mapAction);
                    }
                    else
                    {
                        NavRegister(nameRect, mapAction, false);
                    }
                    // An invisible button over the name catches mouse clicks and queues the same
                    // map action.
                    if (GUI.Button(nameRect, GUIContent.none, GUIStyle.none))
                    {
                        uiActions.Enqueue(mapAction);
                    }
                }
            }
            // The header always takes 29 px, drawn or not.
            y += 29f;

            string chat;
            // A chat line is quoted and capped at two lines. chatLine is the height of one line
            // ("Ag" covers ascenders and descenders); for example, a 16 px line caps the block at
            // 33 px.
            if (CardChat(name, out chat))
            {
                GUIStyle chatStyle = ChatCardStyle();
                GUIContent chatContent = new GUIContent("\"" + chat + "\"");
                float chatLine = Mathf.Ceil(chatStyle.CalcHeight(new GUIContent("Ag"), w));
                float chatHeight = Mathf.Min(Mathf.Ceil(chatStyle.CalcHeight(chatContent, w)), 2f * chatLine + 1f);
                if (draw)
                {
                    GUI.Label(new Rect(x, y, w, chatHeight), chatContent, chatStyle);
                }
                // A 3 px gap follows the chat block in both passes.
                y += chatHeight + 3f;
            }

            if (!hasData)
            {
                float since;
                // The first frame without data is remembered per peer and kept while data is
                // missing, so the 6-second grace period below counts from first contact.
                if (!waitingSince.TryGetValue(peerId, out since))
                {
                    since = Time.time;
                    waitingSince[peerId] = since;
                }
                // Checks run in this order: respawning gives DEAD, not online gives offline, under
                // 6 seconds since the first wait gives an empty line, and only after that
                // NoSignalText. For example, waiting since 10 s with the time now at 14 s shows
                // nothing yet.
                string waiting = Respawning(peerId, name, v)
                    ? Tr("DEAD", "TOT")
                    : (!IsOnline(peerId) ? Tr("offline", "offline")
                        : (Time.time - since < 6f ? "" // first contact in progress, no placeholder yet
                            : NoSignalText(v, since)));
                if (draw)
                {
                    GUI.Label(new Rect(x, y, w, 20f), waiting, textStyle);
                }
                y += 20f;
                // A card without data ends after one 20 px line; the bar, food and effect sections
                // are skipped.
                return y - top + 6f + pad + 1f;
            }

            // Bar lines (without draw only the height is calculated)
            bool numbers = showBarNumbers.Value;
            // anyBar becomes true only when Bar actually places a bar, and is read when bars come
            // before another section.
            bool anyBar = false;
            // hasBars predicts whether DrawBarSection will place anything, using the same
            // conditions, including that eitr and adrenaline need a positive maximum.
            bool hasBars = (showHealth.Value || showStamina.Value)
                || (showEitr.Value && v.MaxEitr > 0f)
                || (showAdrenaline.Value && v.MaxAdrenaline > 0f);

            // Food needs at least one entry, and the guardian needs a non-empty name.
            bool hasFoodLine = showFood.Value && v.Foods.Count > 0;
            bool hasGuardian = showGuardianPower.Value && !string.IsNullOrEmpty(v.GuardianName);
            // Shown and not hidden effects?
            bool hasEffects = false;
            // This uses the same filter as DrawEffectsLine, so hasEffects is true exactly when
            // that section will show at least one effect.
            if (showEffects.Value)
            {
                foreach (EffectInfo ef in v.Effects)
                {
                    if (EffectHidden(ef))
                    {
                        continue;
                    }
                    if (!showEffectsWithoutIcon.Value && GetEffectIcon(ef) == null)
                    {
                        continue;
                    }
                    hasEffects = true;
                    break;
                }
            }

            // Level 2 shows bars only, 3 shows bars and effects, 1 shows food and bars, and any
            // other value shows all three. A separator goes only between two sections that both
            // have content. Before bars the code tests the predicted hasBars; after bars it tests
            // the actual anyBar.
            int level = DisplayLevel(name);
            if (level == 2) // bars only
            {
                DrawBarSection();
            }
            else if (level == 3) // bars and effects
            {
                if (sectionOrder.Value == "EffectsFirst")
                {
                    DrawEffectsLine();
                    // Bars are not drawn yet at this point, so the prediction decides the
                    // separator.
                    if (hasEffects && hasBars) y = DrawSeparator(x, y, w, draw);
                    DrawBarSection();
                }
                else
                {
                    DrawBarSection();
                    if (anyBar && hasEffects) y = DrawSeparator(x, y, w, draw);
                    DrawEffectsLine();
                }
            }
            else if (level == 1) // food line and bars
            {
                if (sectionOrder.Value == "EffectsFirst")
                {
                    DrawFoodLine();
                    // Food and guardian share one row, so either one counts as content for the
                    // separator.
                    if ((hasFoodLine || hasGuardian) && hasBars) y = DrawSeparator(x, y, w, draw);
                    DrawBarSection();
                }
                else
                {
                    DrawBarSection();
                    if (anyBar && (hasFoodLine || hasGuardian)) y = DrawSeparator(x, y, w, draw);
                    DrawFoodLine();
                }
            }
            else if (sectionOrder.Value == "EffectsFirst")
            {
                DrawEffectsLine();
                // In the full effects-first order the bars come last, and a separator before them
                // needs content in either earlier section.
                if (hasEffects && (hasFoodLine || hasGuardian)) y = DrawSeparator(x, y, w, draw);
                DrawFoodLine();
                if ((hasEffects || hasFoodLine || hasGuardian) && hasBars) y = DrawSeparator(x, y, w, draw);
                DrawBarSection();
            }
            else
            {
                DrawBarSection();
                // In the full bars-first order one separator follows the bars if anything comes
                // after them, and another separates food from effects.
                if (anyBar && (hasFoodLine || hasGuardian || hasEffects)) y = DrawSeparator(x, y, w, draw);
                DrawFoodLine();
                if ((hasFoodLine || hasGuardian) && hasEffects) y = DrawSeparator(x, y, w, draw);
                DrawEffectsLine();
            }

            // For example, with top 100, y ending at 260 and pad 4, the card is 171 px tall.
            return y - top + 6f + pad + 1f;

            // The sections below move y (and anyBar) by the same amount whether draw is set or
            // not, and leave it alone when they have nothing to show.
            void DrawBarSection()
            {
                // The side padding is clamped to 0..20 and narrows every bar by twice its value.
                float side = Mathf.Clamp(barSidePadding.Value, 0f, 20f);
                // Only the health bar pulses, and only while the member is low.
                if (showHealth.Value) Bar(v.Health, v.MaxHealth, lookHealth, low);
                if (showStamina.Value) Bar(v.Stamina, v.MaxStamina, lookStamina, false);
                if (showEitr.Value && v.MaxEitr > 0f) Bar(v.Eitr, v.MaxEitr, lookEitr, false);
                if (showAdrenaline.Value && v.MaxAdrenaline > 0f) Bar(v.Adrenaline, v.MaxAdrenaline, lookAdrenaline, false);

                void Bar(float cur, float max, BarLook look, bool pulse)
                {
                    // The bar sits in the middle of its step, so its 1 px frame starts at y.
                    if (draw)
                    {
                        // The bar is centred vertically in its BarStep; numbers are passed only
                        // when the setting is on, otherwise null skips the text.
                        DrawBar(x + side, y + (BarStep - BarHeight) / 2f, w - 2f * side, cur, max, look,
                            numbers ? BarText(cur, max) : null, pulse);
                    }
                    // Each bar advances y by BarStep whether it is drawn or only measured.
                    y += BarStep;
                    anyBar = true;
                }
            }

            // One row: each food with its icon and time left, then the guardian power with its
            // cooldown. Without an icon the name is written beside the time.
            void DrawFoodLine()
            {
                // With neither food nor guardian the row takes no height.
                if (!hasFoodLine && !hasGuardian)
                {
                    return;
                }
                if (draw)
                {
                    // Cells are the foods plus one for the guardian, and the width is divided by
                    // at least 4. For example, two foods and a guardian get w/4 each, which leaves
                    // a quarter empty; six cells get w/6.
                    int cells = (hasFoodLine ? v.Foods.Count : 0) + (hasGuardian ? 1 : 0);
                    float cellW = w / Mathf.Max(4, cells);
                    bool tips = showTooltips.Value && TooltipsAllowed();
                    for (int i = 0; i < cells; i++)
                    {
                        Rect cell = new Rect(x + i * cellW, y, cellW, FoodRowHeight);
                        // The guardian power always takes the last cell, so food index i stays
                        // valid for the cells before it.
                        bool power = i == cells - 1 && hasGuardian;
                        FoodInfo food = power ? null : v.Foods[i];
                        StatusEffect gp = power ? GuardianEffect(v.GuardianName) : null;
                        // The icon is null when food icons are turned off, or when the guardian's
                        // effect or the food's icon cannot be found; the text layout below then
                        // takes over.
                        Sprite icon = !showFoodIcons.Value ? null : power ? (gp != null ? gp.m_icon : null) : GetFoodIcon(food);
                        float tx = cell.x;
                        if (icon != null)
                        {
                            DrawSprite(new Rect(tx, y + (FoodRowHeight - FoodIconSize) / 2f, FoodIconSize, FoodIconSize), icon);
                            tx += FoodIconSize + 3f;
                        }
                        string title = L(power ? v.GuardianName : food.Name);
                        // The guardian shows a time only while its cooldown is above zero; foods
                        // show one only when showFoodTime is on.
                        string time = power ? (v.GuardianCooldown > 0f ? FormatTime(v.GuardianCooldown) : "")
                            : (showFoodTime.Value ? FormatFoodTime(food.Time) : "");
                        if (icon == null)
                        {
                            // The time first, so a shortened name never cuts it off.
                            DrawLine(new Rect(tx, y, cell.width - 3f, FoodRowHeight), time.Length > 0 ? time + " " + title : title);
                        }
                        else if (time.Length > 0)
                        {
                            GUI.Label(new Rect(tx, y, cell.xMax - tx, FoodRowHeight), time, FoodTimeStyle());
                        }
                        if (tips)
                        {
                            // The cooldown is copied now because the tooltip body is built later,
                            // only while hovered.
                            float cooldown = v.GuardianCooldown;
                            HoverCheck(cell, title, () => power ? GuardianTooltip(gp, cooldown) : FoodTooltip(food));
                        }
                    }
                }
                // The food row adds FoodRowHeight once, drawn or not.
                y += FoodRowHeight;
            }

            // Effects with an icon in a grid (names above, times below), then those without one as
            // text lines. Past MaxEffectRows the grid turns compact: no names, more per row.
            void DrawEffectsLine()
            {
                // hasEffects comes from the same filter used below, so returning here means no
                // grid and no text lines.
                if (!hasEffects)
                {
                    return;
                }
                // Effects with an icon go to the grid. Iconless effects become text lines only if
                // the setting allows them, and hidden effects go nowhere.
                List<EffectInfo> grid = new List<EffectInfo>();
                List<EffectInfo> lines = new List<EffectInfo>();
                foreach (EffectInfo ef in v.Effects)
                {
                    if (EffectHidden(ef))
                    {
                        continue;
                    }
                    if (GetEffectIcon(ef) != null)
                    {
                        grid.Add(ef);
                    }
                    else if (showEffectsWithoutIcon.Value)
                    {
                        lines.Add(ef);
                    }
                }
                // Compact mode starts when the grid would exceed maxEffectRows rows. For example,
                // 4 per row and 2 rows switch at 9 icons to OverflowEffectsPerRow per row. A row
                // limit of 0 disables compact mode.
                int perRow = Mathf.Clamp(effectsPerRow.Value, 1, 8);
                bool compact = maxEffectRows.Value > 0 && grid.Count > perRow * maxEffectRows.Value;
                if (compact)
                {
                    perRow = OverflowEffectsPerRow;
                }
                // Compact mode also drops the names so more rows fit.
                bool names = showEffectNames.Value && !compact;
                int maxLines = Mathf.Clamp(effectNameLines.Value, 1, 3);
                // For example, a 200 px width with 4 per row gives 50 px cells.
                float cellW = w / perRow;
                float timeH = showEffectTimes.Value ? EffectTimeHeight : 0f;
                bool right = effectAlignment.Value == "Right";
                // Rows are taken while icons remain; 9 icons at 4 per row give rows of 4, 4 and 1.
                for (int row = 0; row * perRow < grid.Count; row++)
                {
                    int count = Mathf.Min(perRow, grid.Count - row * perRow);
                    // Each name at the biggest size that fits its lines; the row's name block is
                    // as tall as its tallest name, so the icons of a row stay level.
                    string[][] nameLines = new string[count][];
                    int[] sizes = new int[count];
                    float nameH = 0f;
                    // The name sizes are measured even when nothing is drawn, because the tallest
                    // name sets nameH and therefore the card height.
                    for (int c = 0; names && c < count; c++)
                    {
                        string text = L(grid[row * perRow + c].Name);
                        sizes[c] = NameFontSize(text, cellW, maxLines);
                        // A size of 0 from NameFontSize means no size fits; the configured minimum
                        // is then used, clamped to 6..EffectNameFontSize.
                        if (sizes[c] == 0)
                        {
                            sizes[c] = Mathf.Clamp(effectNameMinFontSize.Value, 6, EffectNameFontSize);
                        }
                        nameLines[c] = NameLines(text, cellW, sizes[c], maxLines);
                        nameH = Mathf.Max(nameH, nameLines[c].Length * NameLineHeight(sizes[c]));
                    }
                    for (int c = 0; draw && c < count; c++)
                    {
                        EffectInfo ef = grid[row * perRow + c];
                        // With right alignment the first effect of a row sits at the right edge
                        // and the rest follow leftwards.
                        float cx = right ? x + w - (c + 1) * cellW : x + c * cellW;
                        if (names)
                        {
                            // effectNameStyle is shared, so its font size is set per name and
                            // restored after it.
                            int before = effectNameStyle.fontSize;
                            effectNameStyle.fontSize = sizes[c];
                            float lh = NameLineHeight(sizes[c]);
                            // Names are bottom-aligned within the row's name block, so shorter
                            // names sit just above their icon.
                            float ly = y + nameH - nameLines[c].Length * lh;
                            foreach (string line in nameLines[c])
                            {
                                GUI.Label(new Rect(cx, ly, cellW, lh), line, effectNameStyle);
                                ly += lh;
                            }
                            effectNameStyle.fontSize = before;
                        }
                        Rect iconRect = new Rect(cx + (cellW - EffectIconSize) / 2f, y + nameH, EffectIconSize, EffectIconSize);
                        DrawSprite(iconRect, GetEffectIcon(ef));
                        if (highlightDebuffs.Value && ef.Debuff)
                        {
                            // The debuff frame lies 1 px outside the icon on every side.
                            DrawFrame(new Rect(iconRect.x - 1f, iconRect.y - 1f, iconRect.width + 2f, iconRect.height + 2f), Fd(LowHealthRed), 2f);
                        }
                        // A time label appears only for effects with a positive Ttl and only when
                        // effect times are on.
                        if (timeH > 0f && ef.Ttl > 0f)
                        {
                            GUI.Label(new Rect(cx, iconRect.yMax, cellW, timeH), FormatTime(ef.Remaining), effectTimeStyle);
                        }
                        // The tooltip and right-click area covers the whole cell: names, icon and
                        // time.
                        EffectCell(new Rect(cx, y, cellW, nameH + EffectIconSize + timeH), ef);
                    }
                    // EffectRowGap goes only between rows, never after the last one.
                    y += nameH + EffectIconSize + timeH + ((row + 1) * perRow < grid.Count ? EffectRowGap : 0f);
                }
                if (grid.Count > 0)
                {
                    // The configurable bottom gap, clamped to 0..20, follows the grid only when it
                    // has icons.
                    y += Mathf.Clamp(effectsBottomGap.Value, 0f, 20f);
                }
                foreach (EffectInfo ef in lines)
                {
                    if (draw)
                    {
                        Rect r = new Rect(x, y, w, 18f);
                        if (highlightDebuffs.Value && ef.Debuff)
                        {
                            // GUI.color is reset to white after each line, so the debuff tint
                            // affects only that line.
                            GUI.color = Fd(WarnRed);
                        }
                        DrawLine(r, L(ef.Name) + (ef.Ttl > 0f ? "  " + FormatTime(ef.Remaining) : ""));
                        GUI.color = Fd(Color.white);
                        EffectCell(r, ef);
                    }
                    // Each iconless effect takes an 18 px line in both passes.
                    y += 18f;
                }
            }
        }

        // Tooltip and right-click (hide in the panel) of one effect on a card, inventory open
        private void EffectCell(Rect r, EffectInfo ef)
        {
            // Without tooltips allowed, an effect has neither a tooltip nor the right-click hide.
            if (!TooltipsAllowed())
            {
                return;
            }
            if (showTooltips.Value)
            {
                HoverCheck(r, L(ef.Name), () => EffectTooltip(ef, true));
            }
            Event e = Event.current;
            // A right mouse press inside the cell queues the hide and consumes the event so
            // nothing beneath reacts to it.
            if (e.type == EventType.MouseDown && e.button == 1 && r.Contains(e.mousePosition))
            {
                uiActions.Enqueue(() => HideEffect(ef));
                e.Use();
            }
        }

        // True when the HiddenEffects setting names the effect, by its token or its shown name.
        private bool EffectHidden(EffectInfo ef)
        {
            HashSet<string> hidden = HiddenEffectSet();
            // An empty set returns false at once; otherwise either the raw token or its localised
            // name matches.
            return hidden.Count > 0 && (hidden.Contains(ef.Name) || hidden.Contains(L(ef.Name)));
        }

        // Written as "Rested [$se_rested]": the menu shows the name, and the token keeps the effect
        // hidden in every language.
        private void HideEffect(EffectInfo ef)
        {
            // An effect that is already hidden adds no duplicate entry.
            if (EffectHidden(ef))
            {
                return;
            }
            // Semicolons are removed from the shown name because the setting uses them as
            // separators. When L returns the token unchanged, the entry is just the token.
            string shown = L(ef.Name).Replace(";", "");
            string entry = shown == ef.Name ? ef.Name : shown + " [" + ef.Name + "]";
            List<string> entries = HiddenEffectEntries();
            entries.Add(entry);
            // The new list is written back joined with "; " and saved to the config file at once.
            hiddenEffects.Value = string.Join("; ", entries.ToArray());
            Config.Save();
            Logger.LogInfo("Effect hidden in the panel: " + entry);
        }

        // The names of the cards closed with ×, as IsCardHidden and the menu's HUD button read them.
        private List<string> HiddenList()
        {
            // Empty pieces are dropped, so "a;;b" gives two names and a null setting gives an
            // empty list.
            return (hiddenCards.Value ?? "").Split(';').Where(n => n.Length > 0).ToList();
        }

        private void SaveHidden(List<string> hidden)
        {
            MarkResize();
            // Semicolons are removed from each name so that no name can split into two entries;
            // the panel is marked for a resize first.
            hiddenCards.Value = string.Join(";", hidden.Select(n => n.Replace(";", "")).ToArray());
            Config.Save();
        }

        // Set to -1 when a card is hidden or shown again, so no frame's distance arrows count as
        // laid out.
        private int distanceArrowCacheFrame;

        // A card button changed what the panel holds: the backing is rebuilt, and a controller
        // keeps its place in the window.
        private void RememberUiAfterContext()
        {
            // MarkResize and RememberNavPosition run together whenever a card button changes the
            // panel's contents.
            MarkResize();
            RememberNavPosition();
        }

        /// <summary>
        /// Under the mouse, or selected by the controller: remembers title, body and screen rect
        /// for DrawTooltipWindow, which draws after all windows. The body is only built then.
        /// </summary>
        private void HoverCheck(Rect r, string title, Func<string> body, Action act = null)
        {
            // A hover without its own action is registered with true as the third argument, and
            // one with an action with false.
            bool sel = NavRegister(r, act, act == null);
            if (!HintOn(r, sel))
            {
                return;
            }
            hoverTitle = title;
            // The body function runs only for the hovered or selected element, so costly tooltip
            // text is built at most once per frame.
            hoverBody = body != null ? body() : "";
            // Screen pixels, so windows of any scale can be compared.
            Vector2 a = GUIUtility.GUIToScreenPoint(new Vector2(r.xMin, r.yMin));
            Vector2 b = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax));
            // The stored rect is in screen pixels, built from the converted top-left and
            // bottom-right corners.
            hoverRect = Rect.MinMaxRect(a.x, a.y, b.x, b.y);
            hoverSetThisFrame = true;
        }

        // A click on a member's name: the inventory closes and Update shows the position on the
        // map; a second click before that takes it back.
        private void ToggleMapMarker(Vector3 target)
        {
            // A second click on the same position cancels the pending map target before Update
            // uses it.
            if (pendingMapTarget.HasValue && pendingMapTarget.Value == target)
            {
                pendingMapTarget = null;
                return;
            }
            pendingMapTarget = target;
            // The time of the click is kept with the target for Update, and the inventory is
            // closed so the map can show.
            pendingMapSince = Time.time;
            if (InventoryGui.instance != null)
            {
                InventoryGui.instance.Hide();
            }
        }

        /// <summary>
        /// The cache is keyed by the guardian's name token; a stored null means the lookup failed,
        /// so the scan is not repeated.
        /// </summary>
        private readonly Dictionary<string, StatusEffect> guardianEffects = new Dictionary<string, StatusEffect>();

        // The guardian power's effect, found by the boss keyword in its name ("$se_eikthyr…" →
        // GP_Eikthyr). Misses are kept too, once ObjectDB is there.
        private StatusEffect GuardianEffect(string name)
        {
            StatusEffect se;
            // A cached entry, even a null one, is returned at once. Before ObjectDB exists nothing
            // is cached, so the lookup is tried again later.
            if (guardianEffects.TryGetValue(name, out se) || ObjectDB.instance == null)
            {
                return se;
            }
            // Both the token and its localised name are searched in lower case. The first
            // GuardianKeywords pair whose keyword appears gives the effect name in its second
            // element.
            string lower = (name + " " + L(name)).ToLowerInvariant();
            string[] pair = GuardianKeywords.FirstOrDefault(k => lower.Contains(k[0]));
            foreach (StatusEffect s in ObjectDB.instance.m_StatusEffects)
            {
                if (pair != null && s != null && s.name == pair[1])
                {
                    se = s;
                    break;
                }
            }
            // Misses are stored as null as well, so each name scans m_StatusEffects at most once
            // after ObjectDB is loaded.
            guardianEffects[name] = se;
            return se;
        }

        // The food's item by its name token, for its tooltip. Misses are kept too.
        private ItemDrop.ItemData FoodItem(string name)
        {
            ItemDrop.ItemData item;
            // Works like GuardianEffect: the cache is used first, and nothing is cached while
            // ObjectDB is missing.
            if (foodItems.TryGetValue(name, out item) || ObjectDB.instance == null)
            {
                return item;
            }
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                // Items match when their shared m_name equals the food's name token.
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared.m_name == name)
                {
                    item = drop.m_itemData;
                    break;
                }
            }
            foodItems[name] = item;
            return item;
        }

        // Tooltip texts: the game's own description with its values coloured, then the time left.
        private string FoodTooltip(FoodInfo food)
        {
            ItemDrop.ItemData item = FoodItem(food.Name);
            // Without a matching item the description is empty and TooltipLine returns only the
            // remaining-time line.
            return TooltipLine(item != null ? TooltipColors(L(item.GetTooltip()), false) : "",
                Tr("Remaining", "Restzeit") + ": " + TooltipValue(FormatTime(food.Time), neutralValueColor.Value));
        }

        private string GuardianTooltip(StatusEffect se, float cooldown)
        {
            string text = se != null ? TooltipColors(L(se.GetTooltipString()), false) : "";
            // A cooldown of zero or less leaves out the remaining-time line.
            return cooldown > 0f
                ? TooltipLine(text, Tr("Remaining", "Restzeit") + ": " + TooltipValue(FormatTime(cooldown), neutralValueColor.Value))
                : text;
        }

        // inPanel adds the right-click hint, which only the panel's effects obey.
        private string EffectTooltip(EffectInfo ef, bool inPanel)
        {
            // The status effect is looked up by hash on every call; a missing ObjectDB or an
            // unknown hash gives an empty description.
            StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(ef.Hash) : null;
            string text = se != null ? TooltipColors(L(se.GetTooltipString()), ef.Debuff) : "";
            if (ef.Ttl > 0f)
            {
                text = TooltipLine(text, Tr("Remaining", "Restzeit") + ": " + TooltipValue(FormatTime(ef.Remaining), neutralValueColor.Value));
            }
            if (ef.Debuff)
            {
                text = TooltipLine(text, TooltipValue(Tr("Debuff", "Negativer Effekt"), debuffValueColor.Value));
            }
            if (inPanel)
            {
                text = TooltipLine(text, "<color=#A0A0A0>" + Tr("Right-click: hide in the panel", "Rechtsklick: im Panel ausblenden") + "</color>");
            }
            return text;
        }

        private static string TooltipLine(string text, string line)
        {
            // An empty text yields the line alone; otherwise trailing whitespace is trimmed before
            // the newline so no blank line appears.
            return string.IsNullOrEmpty(text) ? line : text.TrimEnd() + "\n" + line;
        }

        private string TooltipValue(string value, Color color)
        {
            // The value is wrapped in an RGBA hex colour tag only when ColorTooltipValues is on.
            return colorTooltipValues.Value ? "<color=#" + ColorUtility.ToHtmlStringRGBA(color) + ">" + value + "</color>" : value;
        }

        // The game marks values with colour tags. With ColorTooltipValues every value takes the buff
        // or debuff colour; otherwise its own colour, rewritten once into a hex tag IMGUI reads.
        private string TooltipColors(string text, bool debuff)
        {
            // Each colour tag matched by anyColorTag is replaced. In uniform mode every value
            // takes the debuff or buff colour.
            return anyColorTag.Replace(text ?? "", m =>
            {
                if (colorTooltipValues.Value)
                {
                    return "<color=#" + ColorUtility.ToHtmlStringRGBA(debuff ? debuffValueColor.Value : buffValueColor.Value) + ">";
                }
                string tag;
                // Rewritten tags are cached by their exact text. A tag whose colour cannot be
                // parsed becomes white.
                if (!fixedColors.TryGetValue(m.Value, out tag))
                {
                    Match c = colorTag.Match(m.Value);
                    Color color;
                    tag = "<color=#" + ColorUtility.ToHtmlStringRGBA(c.Success && ColorUtility.TryParseHtmlString(c.Groups[1].Value, out color)
                        ? color : Color.white) + ">";
                    fixedColors[m.Value] = tag;
                }
                return tag;
            });
        }

        private GUIStyle FoodTimeStyle()
        {
            if (foodTimeStyle == null)
            {
                // Created once on first use as a copy of rightStyle with middle-left alignment.
                foodTimeStyle = new GUIStyle(rightStyle) { alignment = TextAnchor.MiddleLeft };
            }
            return foodTimeStyle;
        }

        private void DrawBar(float x, float y, float w, float cur, float max, BarLook look, string text, bool pulse)
        {
            // The fill fraction is clamped to 0..1, and a max of 0 gives an empty bar; for
            // example, 30 of 120 fills a quarter of the width.
            float frac = max > 0f ? Mathf.Clamp01(cur / max) : 0f;

            GUI.color = Fd(new Color(0f, 0f, 0f, 0.85f));
            // A 1 px dark frame around the 14 px bar, drawn 16 px high, then the dark background
            // inside it.
            GUI.DrawTexture(new Rect(x - 1f, y - 1f, w + 2f, 16f), Texture2D.whiteTexture);
            GUI.color = Fd(new Color(0.12f, 0.1f, 0.08f, 0.9f));
            GUI.DrawTexture(new Rect(x, y, w, 14f), Texture2D.whiteTexture);

            if (frac > 0f)
            {
                Rect fill = new Rect(x, y, w * frac, 14f);
                GUI.color = Fd(look.Color);
                // If the sprite is missing or DrawSprite returns false, the fill falls back to the
                // plain tinted white texture.
                if (look.Sprite == null || !DrawSprite(fill, look.Sprite))
                {
                    GUI.DrawTexture(fill, Texture2D.whiteTexture);
                }
                GUI.color = Fd(new Color(1f, 1f, 1f, 0.10f));
                // The light stripe covers the top Mathf.Round(5.6) = 6 px of the fill.
                GUI.DrawTexture(new Rect(fill.x, fill.y, fill.width, Mathf.Round(14f * 0.40f)), Texture2D.whiteTexture); // top light stripe
                if (pulse)
                {
                    // The pulse overlay's alpha swings between 0 and 0.45; PingPong of time × 2
                    // over 1 repeats once per second.
                    GUI.color = Fd(new Color(1f, 1f, 1f, 0.45f * Mathf.PingPong(Time.time * 2f, 1f)));
                    GUI.DrawTexture(fill, Texture2D.whiteTexture);
                }
            }

            // GUI.color is reset before the text so the label and later drawing are not tinted.
            GUI.color = Fd(Color.white);
            if (!string.IsNullOrEmpty(text))
            {
                Rect r = new Rect(x, y, w, 14f);
                // The shadow is drawn 1 px down and right first, then the text on top.
                GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, barShadowStyle);
                GUI.Label(r, text, barTextStyle);
            }
        }

        // Maps a language name (game setting or system language) to a translation code
        private static string MapLanguageName(string name)
        {
            // Null or empty names give null, which the caller turns into "en".
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string lower = name.Trim().ToLowerInvariant();
            if (lower.Contains("chinese"))
            {
                // Chinese is simplified unless the name mentions trad, tw or hant.
                if (!lower.Contains("trad") && !lower.Contains("tw") && !lower.Contains("hant"))
                {
                    return "zh-CN";
                }
                return "zh-TW";
            }
            if (lower.Contains("portug"))
            {
                // Portuguese is pt-PT unless the name mentions brazil, _br or -br.
                if (!lower.Contains("brazil") && !lower.Contains("_br") && !lower.Contains("-br"))
                {
                    return "pt-PT";
                }
                return "pt-BR";
            }
            if (lower.Contains("norw") || lower == "bokmal" || lower == "nynorsk")
            {
                return "no";
            }
            string code;
            // An exact key in TrValheimNames is tried first, then the first key the name starts
            // with; among several matching prefixes the dictionary's enumeration order decides.
            if (TrValheimNames.TryGetValue(lower, out code))
            {
                return code;
            }
            foreach (KeyValuePair<string, string> entry in TrValheimNames)
            {
                if (lower.StartsWith(entry.Key))
                {
                    return entry.Value;
                }
            }
            return null;
        }

        // Configured language first, then the Valheim language, then the system language; determined once per frame
        private static string CurrentLanguageCode()
        {
            // trFrame caches the result, so the settings, the game language and the mapping are
            // read at most once per frame however many texts are translated.
            if (Time.frameCount == trFrame)
            {
                return trCode;
            }
            trFrame = Time.frameCount;
            string setting = instance != null ? instance.language.Value : "auto";
            // An explicit setting is used unchanged as both code and raw name, without going
            // through MapLanguageName.
            if (!string.IsNullOrEmpty(setting) && setting != "auto")
            {
                trCode = setting;
                trRawName = setting;
                return trCode;
            }
            string valheimName = ValheimLanguage();
            // The Valheim language wins; without it the name of Application.systemLanguage is
            // used.
            string rawName = !string.IsNullOrEmpty(valheimName) ? valheimName : Application.systemLanguage.ToString();
            trRawName = rawName;
            trCode = MapLanguageName(rawName) ?? "en";
            // Logged only when the raw name changes, and the hint about an own file is added only
            // when no built-in mapping exists.
            if (trLoggedName != rawName && instance != null)
            {
                trLoggedName = rawName;
                instance.Logger.LogInfo("Language: Valheim='" + rawName + "' → GroupHUD '" + trCode + "'"
                    + (trCode == "en" && MapLanguageName(rawName) == null
                        ? " (no built-in translation, own file possible: GroupHUD_Translations/" + rawName + ".txt)"
                        : ""));
            }
            return trCode;
        }

        private static string TranslationFolder()
        {
            return Path.Combine(Paths.ConfigPath, "GroupHUD_Translations");
        }

        private static void WriteTranslationTemplate()
        {
            try
            {
                string folder = TranslationFolder();
                // CreateDirectory does nothing if the folder already exists, so the template can
                // be rewritten each time.
                Directory.CreateDirectory(folder);
                List<string> lines = new List<string>
                {
                    "# GroupHUD translation template",
                    "# Copy this file, name it after your language (e.g. French.txt, fr.txt or the name shown in the log)",
                    "# and replace the right side of each line. Keep {0} and {1} – they are replaced by names and numbers.",
                    "# Lines starting with # are ignored. Format:  English text = Translation",
                    "",
                };
                // Every key is written mapped to itself, in the "text = translation" form that
                // CustomTranslation reads.
                foreach (string key in TrKeys)
                {
                    lines.Add(key + " = " + key);
                }
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllLines(Path.Combine(folder, "_template.txt"), lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                // A failed write is only logged; translation works without the template.
                if (instance != null)
                {
                    instance.Logger.LogWarning("Translation template could not be written: " + e.Message);
                }
            }
        }

        // Own translation file, looked up by the raw language name first, then by the code; cached per combination
        private static Dictionary<string, string> CustomTranslation(string code, string rawName)
        {
            // Results are cached per code and raw-name pair, including null when no file exists,
            // so the disk is checked once per combination.
            string cacheKey = code + "|" + rawName;
            Dictionary<string, string> translation;
            if (trCustom.TryGetValue(cacheKey, out translation))
            {
                return translation;
            }
            translation = null;
            try
            {
                string folder = TranslationFolder();
                // The file named after the raw name is tried before the one named after the code,
                // and the first existing file wins.
                foreach (string candidate in new[] { rawName, code })
                {
                    if (string.IsNullOrEmpty(candidate))
                    {
                        continue;
                    }
                    string path = Path.Combine(folder, candidate + ".txt");
                    if (!File.Exists(path))
                    {
                        continue;
                    }
                    translation = new Dictionary<string, string>();
                    foreach (string rawLine in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        string line = rawLine.Trim();
                        if (line.Length == 0 || line.StartsWith("#"))
                        {
                            continue;
                        }
                        // Key and value are split at the first " = " with its spaces. A line
                        // without it, or with it at the very start, is skipped, and a repeated key
                        // keeps the later value.
                        int separator = line.IndexOf(" = ", StringComparison.Ordinal);
                        if (separator > 0)
                        {
                            translation[line.Substring(0, separator)] = line.Substring(separator + 3);
                        }
                    }
                    if (instance != null)
                    {
                        instance.Logger.LogInfo("Own translation loaded: " + path + " (" + translation.Count + " texts)");
                    }
                    break;
                }
            }
            catch (Exception e)
            {
                if (instance != null)
                {
                    instance.Logger.LogWarning("Translation could not be read: " + e.Message);
                }
                // After a read error null is cached, so the file is not read again until the cache
                // is cleared.
                translation = null;
            }
            trCustom[cacheKey] = translation;
            return translation;
        }

        // Own translation file first, then the built-in translations, otherwise German or English
        private static string Tr(string en, string de)
        {
            string code = CurrentLanguageCode();
            Dictionary<string, string> custom = CustomTranslation(code, trRawName);
            string own;
            // An empty translation in the own file is ignored and the lookup continues.
            if (custom != null && custom.TryGetValue(en, out own) && own.Length > 0)
            {
                return own;
            }
            // English needs no table, since the English text itself is the key.
            if (code == "en")
            {
                return en;
            }
            // The key-to-index map is built once on first use; with duplicate keys the later index
            // wins.
            if (trIndex == null)
            {
                trIndex = new Dictionary<string, int>();
                for (int i = 0; i < TrKeys.Length; i++)
                {
                    trIndex[TrKeys[i]] = i;
                }
            }
            string[] strings;
            int index;
            // The index is checked against the table length, so a shorter built-in table falls
            // back instead of failing.
            if (TrBuiltIn.TryGetValue(code, out strings) && trIndex.TryGetValue(en, out index) && index < strings.Length)
            {
                return strings[index];
            }
            // German falls back to the given German text only if one was passed; every other case
            // ends in English.
            return code == "de" && de != null ? de : en;
        }

        /// <summary>
        /// Same lookup as Tr but with the German text first, so call sites can pass the pair in
        /// either order.
        /// </summary>
        private static string T(string de, string en)
        {
            return Tr(en, de);
        }

        // Compass directions as one translatable line; English if the translation doesn't have eight parts
        private static string[] CompassDirections()
        {
            // A translation that does not split into exactly eight space-separated parts is
            // replaced by the English abbreviations. The null German text means German also uses
            // the table or English.
            string[] parts = Tr("N NE E SE S SW W NW", null).Split(' ');
            return parts.Length == 8 ? parts : new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        }
    }
}
