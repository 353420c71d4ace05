/*
 * Draws one group member's card on the HUD with Unity's immediate-mode GUI, and resolves the UI
 * text shown on it into the chosen language. DrawMember fills a MemberCard with the layout cursor
 * and the member's latest vitals. It draws the header row: crown, name, distance, state, and
 * buttons shown only while the inventory is open. It then hands the card to its section drawers in
 * an order set by display level and section order, and returns the height used. Button clicks only
 * queue small action objects on uiActions, so the work runs later with the values captured at draw
 * time. Tr looks for text in a per-frame cached language code, then a cached custom file, then the
 * built-in tables, then falls back to German or English.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        private sealed partial class MemberCard
        {
            public GroupHUDPlugin plugin;
            public bool draw;
            /// <summary>
            /// x, y and w are the content inset and width; y is a running cursor that each section
            /// moves down, and DrawMember measures the card height from its final value.
            /// </summary>
            public float x;
            public float y;
            public float w;
            /// <summary>
            /// Filled by Received.TryGetValue, so it holds the default value when the peer has no
            /// entry; every later read of it is guarded by the fresh check.
            /// </summary>
            public Vitals v;
            public bool dead;
            public bool low;
            public bool numbers;
            /// <summary>
            /// Reset to false before the sections run and read after DrawBars to decide whether a
            /// separator follows the bars.
            /// </summary>
            public bool anyBar;
            public bool hasEffects;
        }

        private sealed partial class HideCardAction
        {
            /// <summary>
            /// Captures the card and the name when the card is drawn, so the queued OnClick acts on
            /// that name even though it runs later.
            /// </summary>
            public MemberCard card;
            public string hideName;
        }

        private sealed partial class CardLevelAction
        {
            public MemberCard card;
            public string cardName;
        }

        private sealed partial class MapTargetAction
        {
            public MemberCard card;
            public Vector3 target;
        }

        /// <summary>
        /// Returns the height the card takes; with draw false, nothing is painted but the same
        /// layout is computed, so the card can be measured. Example: top 100 and pad 4 give y 110,
        /// the header adds 29 (139), a no-data line adds 20 (159), and the result is 159 - 100 + 6
        /// + 4 + 1 = 70.
        /// </summary>
        private float DrawMember(float left, float top, string name, long peerId, bool isLeader, bool isSelf, bool draw, bool first)
        {
            MemberCard card = new MemberCard();
            card.plugin = this;
            card.draw = draw;
            // Padding is clamped to 0..40 and the content is inset 6 + pad on every side. For
            // example, PanelWidth 220 with pad 4 gives x = left + 10 and w = 200.
            float pad = Mathf.Clamp(cardPadding.Value, 0f, 40f);
            card.x = left + 6f + pad;
            card.y = top + 6f + pad;
            card.w = PanelWidth - 2f * (6f + pad);
            // Data counts as fresh only if an entry exists and was updated less than 5 seconds
            // ago; stale or missing data shows as a status line instead of bars.
            bool fresh = Received.TryGetValue(peerId, out card.v) && Time.time - card.v.LastUpdate < 5f;
            card.dead = fresh && card.v.Health <= 0f;
            // Low needs a positive threshold and a positive MaxHealth, which also prevents
            // division by zero; health 30 of 120 is 0.25, which is low at a 0.3 threshold. A dead
            // member is never also low.
            card.low = fresh && !card.dead && lowHealthThreshold.Value > 0f && card.v.MaxHealth > 0f && card.v.Health / card.v.MaxHealth <= lowHealthThreshold.Value;

            if (card.draw)
            {
                float nameLeft = card.x;
                if (isLeader && showCrown.Value)
                {
                    GUI.DrawTexture(new Rect(card.x, card.y + 2f, CrownSize, CrownSize), GetCrown());
                    nameLeft = card.x + CrownSize + 6f;
                }

                string distance = "";
                // Distance is shown only for other members, only with a fresh known position, and
                // only when the style setting is not "Off".
                if (distanceStyleSetting.Value != "Off" && fresh && !isSelf && card.v.HasPosition)
                {
                    distance = DistanceText(card.v.Position);
                }

                // right starts at the card's right edge and moves left by CrownSize after each
                // button, so every 16-pixel button sits at right - 16 to the left of the previous
                // one.
                float right = card.x + card.w;
                float buttonTop = card.y + 4f;
                GUIStyle buttonStyle = CardButtonStyle();

                // The hide button exists only while the inventory GUI is visible.
                if (InventoryGui.IsVisible())
                {
                    HideCardAction hide = new HideCardAction();
                    hide.card = card;
                    Rect hideRect = new Rect(right - 16f, buttonTop, 16f, 14f);
                    hide.hideName = name;
                    if (GUI.Button(hideRect, "×", buttonStyle))
                    {
                        uiActions.Enqueue(hide.OnClick);
                    }
                    // The navigation focus result is passed to HintOn together with the rect, so
                    // the hint can appear for controller focus as well as the mouse.
                    bool hideFocused = NavRegister(hideRect, hide.OnNavigate, false);
                    if (HintOn(hideRect, hideFocused))
                    {
                        SetHint(hideRect, ClickOnly(Tr("hide this card", "diese Karte ausblenden"), Tr("Show it again with HUD in the group menu", "Mit HUD im Gruppenmenü wieder einblenden")));
                    }
                    right -= CrownSize;
                }

                // The level, link and layout buttons are placed only on the first card of the
                // panel.
                if (first && InventoryGui.IsVisible())
                {
                    CardLevelAction level = new CardLevelAction();
                    level.card = card;
                    Rect levelRect = new Rect(right - 16f, buttonTop, 16f, 14f);
                    level.cardName = name;
                    int storedLevel = StoredCardLevel(name);
                    if (GUI.Button(levelRect, GUIContent.none, buttonStyle))
                    {
                        uiActions.Enqueue(level.OnClick);
                    }
                    DrawLevelGlyph(levelRect, storedLevel);
                    bool levelFocused = NavRegister(levelRect, level.OnNavigate, false);
                    if (HintOn(levelRect, levelFocused))
                    {
                        SetHint(levelRect, LevelHint(storedLevel));
                    }
                    right -= CrownSize;

                    bool inventoryOpen = InventoryGui.IsVisible();
                    bool severalMembers = panelMemberCount > 1;
                    // Linking or splitting cards is offered only with more than one member and
                    // unlocked windows.
                    if (severalMembers && inventoryOpen && !lockWindows.Value)
                    {
                        Rect linkRect = new Rect(right - 16f, buttonTop, 16f, 14f);
                        if (GUI.Button(linkRect, GUIContent.none, buttonStyle))
                        {
                            uiActions.Enqueue(TogglePanelLink);
                        }
                        bool linkFocused = NavRegister(linkRect, TogglePanelLink, false);
                        DrawChainIcon(linkRect, panelLinked.Value);
                        if (HintOn(linkRect, linkFocused))
                        {
                            // The hint names the current mode and what a click switches to.
                            SetHint(linkRect, panelLinked.Value
                                ? NowClick(Tr("one panel", "ein Panel"), Tr("separate cards – drag each one anywhere", "Karten trennen – jede einzeln verschieben"), null)
                                : NowClick(Tr("separate cards", "getrennte Karten"), Tr("join into one panel", "zu einem Panel verbinden"), null));
                        }
                        right -= CrownSize;
                    }
                    // The layout toggle appears only while the cards are linked into one panel.
                    if (showLayoutButton.Value && inventoryOpen && severalMembers && panelLinked.Value)
                    {
                        Rect layoutRect = new Rect(right - 16f, buttonTop, 16f, 14f);
                        if (GUI.Button(layoutRect, GUIContent.none, buttonStyle))
                        {
                            uiActions.Enqueue(ToggleLayout);
                        }
                        bool layoutFocused = NavRegister(layoutRect, ToggleLayout, false);
                        DrawLayoutIcon(layoutRect, !Horizontal);
                        if (HintOn(layoutRect, layoutFocused))
                        {
                            SetHint(layoutRect, LayoutHint(Horizontal));
                        }
                        right -= CrownSize;
                    }
                }

                // A 2-pixel gap; textRight is the limit that name, distance and state text must
                // stay within.
                right -= 2f;
                float textRight = right;
                PlayerState state = (PlayerState)(fresh ? card.v.State : 0);
                // None, Fighting, Sneaking, Running and Airborne never get state text.
                bool stateShown = state != PlayerState.None && state != PlayerState.Fighting && state != PlayerState.Sneaking && state != PlayerState.Running && state != PlayerState.Airborne;
                string stateText = showState.Value && fresh && !card.dead && stateShown ? StateText(state) : "";
                // When the raw state value is 8 and an emote name is present, the emote text
                // replaces the generic state text.
                if (stateText.Length > 0 && card.v.State == 8 && !string.IsNullOrEmpty(card.v.Emote))
                {
                    stateText = EmoteText(card.v.Emote);
                }
                // For Station, the Emote string is passed through L and shown in place of the
                // state text.
                if (showState.Value && fresh && !card.dead && state == PlayerState.Station && !string.IsNullOrEmpty(card.v.Emote))
                {
                    stateText = L(card.v.Emote);
                }
                float stateWidth = stateText.Length > 0 ? Mathf.Ceil(stateStyle.CalcSize(new GUIContent(stateText)).x) : 0f;

                GUIStyle distanceStyle = DistanceLeftStyle();
                float distanceWidth = distance.Length > 0 ? Mathf.Ceil(distanceStyle.CalcSize(new GUIContent(distance)).x) : 0f;
                // Reserves the distance text width, plus 14 for the arrow if enabled, plus a
                // 6-pixel gap; a 30-pixel distance with arrow reserves 50.
                float distanceSpace = distance.Length > 0 ? distanceWidth + (DistanceArrow ? 14f : 0f) + 6f : 0f;

                GUIStyle style = card.dead ? nameDeadStyle : card.low ? nameLowStyle : nameStyle;
                // The name gets what remains but never less than 20 pixels. nameWidth is the real
                // text width capped to that space, so the distance starts right after the visible
                // name. Example: textRight 200, nameLeft 10 and distanceSpace 50 leave 140.
                float nameSpace = Mathf.Max(20f, textRight - nameLeft - distanceSpace);
                float nameWidth = Mathf.Min(nameSpace, Mathf.Ceil(style.CalcSize(new GUIContent(name)).x));
                Rect nameRect = new Rect(nameLeft, card.y, nameSpace, 22f);
                GUI.Label(nameRect, name, style);

                float cursor = nameLeft + nameWidth + 6f;
                if (distance.Length > 0)
                {
                    if (DistanceArrow)
                    {
                        Rect arrowRect = new Rect(cursor, card.y + 5.5f, 11f, 11f);
                        DrawDistanceArrow(arrowRect, RelativeBearing(card.v.Position), distanceColor.Value);
                        cursor += 14f;
                    }
                    GUI.Label(new Rect(cursor, card.y, distanceWidth + 2f, 22f), distance, distanceStyle);
                    cursor += distanceWidth + 6f;
                }

                // State text is drawn only if it fits entirely before textRight; otherwise it is
                // dropped, not clipped.
                if (stateWidth > 0f && cursor + stateWidth <= textRight)
                {
                    // stateStyle is shared, so the Combat red is applied only for this label and
                    // the old color is restored right after.
                    Color oldColor = stateStyle.normal.textColor;
                    if (state == PlayerState.Combat)
                    {
                        stateStyle.normal.textColor = WarnRed;
                    }
                    GUI.Label(new Rect(cursor, card.y, stateWidth + 2f, 22f), stateText, stateStyle);
                    stateStyle.normal.textColor = oldColor;
                }

                if (clickNameForMap.Value && fresh && card.v.HasPosition && TooltipsAllowed())
                {
                    MapTargetAction mapTarget = new MapTargetAction();
                    mapTarget.card = card;
                    // The click area covers only the visible name width, not the full name rect.
                    Rect clickRect = new Rect(nameRect.x, nameRect.y, nameWidth, nameRect.height);
                    mapTarget.target = card.v.Position;
                    Action showOnMap = mapTarget.ShowOnMap;
                    // With tooltips on, HoverCheck gets the map action; otherwise the area is
                    // registered for navigation directly.
                    if (showTooltips.Value)
                    {
                        HoverCheck(clickRect, T("Klicken: auf der Karte zeigen", "Click: show on the map"), () => "", showOnMap);
                    }
                    else
                    {
                        NavRegister(clickRect, showOnMap, false);
                    }
                    // An invisible button with GUIStyle.none makes the name itself clickable.
                    if (GUI.Button(clickRect, GUIContent.none, GUIStyle.none))
                    {
                        uiActions.Enqueue(showOnMap);
                    }
                }
            }

            // Moves the cursor past the 29-pixel header row.
            card.y += 29f;

            if (!fresh)
            {
                float since;
                // Records when this peer was first seen without fresh data; the entry is not
                // cleared here.
                if (!waitingSince.TryGetValue(peerId, out since))
                {
                    since = Time.time;
                    waitingSince[peerId] = since;
                }
                // DEAD while respawning takes priority, then offline; an online peer shows nothing
                // for the first 6 seconds before "no data" appears.
                string status = Respawning(peerId, name, card.v) ? T("TOT", "DEAD")
                    : !IsOnline(peerId) ? Tr("offline", "offline")
                    : Time.time - since < 6f ? "" : T("keine Daten", "no data");
                if (card.draw)
                {
                    GUI.Label(new Rect(card.x, card.y, card.w, 20f), status, textStyle);
                }
                card.y += 20f;
                // Without fresh data, the card ends after the status line and no sections are
                // drawn.
                return card.y - top + 6f + pad + 1f;
            }

            card.numbers = showBarNumbers.Value;
            card.anyBar = false;
            // Eitr and adrenaline count as bars only when the member has a positive maximum for
            // them.
            bool barsEnabled = showHealth.Value || showStamina.Value
                || (showEitr.Value && card.v.MaxEitr > 0f)
                || (showAdrenaline.Value && card.v.MaxAdrenaline > 0f);
            bool hasFood = showFood.Value && card.v.Foods.Count > 0;
            bool hasPower = showGuardianPower.Value && !string.IsNullOrEmpty(card.v.GuardianName);

            card.hasEffects = false;
            // hasEffects becomes true at the first effect that is not hidden and either has an
            // icon or is allowed without one.
            if (showEffects.Value)
            {
                foreach (EffectInfo effect in card.v.Effects)
                {
                    if (EffectHidden(effect))
                    {
                        continue;
                    }
                    if (showEffectsWithoutIcon.Value || GetEffectIcon(effect) != null)
                    {
                        card.hasEffects = true;
                        break;
                    }
                }
            }

            bool effectsFirst = sectionOrder.Value == "EffectsFirst";
            // Level 2 shows bars only, 3 shows bars and effects, 1 shows bars and food, and any
            // other value shows all three. A separator goes only between two sections that both
            // have content.
            int displayLevel = DisplayLevel(name);
            if (displayLevel == 2)
            {
                card.DrawBars();
                return card.y - top + 6f + pad + 1f;
            }
            if (displayLevel == 3)
            {
                if (effectsFirst)
                {
                    card.DrawEffects();
                    if (card.hasEffects && barsEnabled)
                    {
                        // DrawSeparator returns the new cursor, which is written back to the card.
                        card.y = DrawSeparator(card.x, card.y, card.w, card.draw, false);
                    }
                    card.DrawBars();
                }
                else
                {
                    card.DrawBars();
                    if (card.anyBar && card.hasEffects)
                    {
                        card.y = DrawSeparator(card.x, card.y, card.w, card.draw, false);
                    }
                    card.DrawEffects();
                }
                return card.y - top + 6f + pad + 1f;
            }
            if (displayLevel == 1)
            {
                if (effectsFirst)
                {
                    card.DrawFood();
                    if ((hasFood || hasPower) && barsEnabled)
                    {
                        card.y = DrawSeparator(card.x, card.y, card.w, card.draw, false);
                    }
                    card.DrawBars();
                }
                else
                {
                    card.DrawBars();
                    if (card.anyBar && (hasFood || hasPower))
                    {
                        card.y = DrawSeparator(card.x, card.y, card.w, card.draw, false);
                    }
                    card.DrawFood();
                }
                return card.y - top + 6f + pad + 1f;
            }

            // Full card, effects first: effects, then food, then bars.
            if (effectsFirst)
            {
                card.DrawEffects();
                if (card.hasEffects && (hasFood || hasPower))
                {
                    card.y = DrawSeparator(card.x, card.y, card.w, card.draw, false);
                }
                card.DrawFood();
                if ((card.hasEffects || hasFood || hasPower) && barsEnabled)
                {
                    card.y = DrawSeparator(card.x, card.y, card.w, card.draw, false);
                }
                card.DrawBars();
            }
            else
            {
                // Full card, bars first: bars, then food, then effects.
                card.DrawBars();
                if (card.anyBar && (hasFood || hasPower || card.hasEffects))
                {
                    card.y = DrawSeparator(card.x, card.y, card.w, card.draw, false);
                }
                card.DrawFood();
                if ((hasFood || hasPower) && card.hasEffects)
                {
                    card.y = DrawSeparator(card.x, card.y, card.w, card.draw, false);
                }
                card.DrawEffects();
            }
            return card.y - top + 6f + pad + 1f;
        }

        /// <summary>
        /// Created once on first use as a copy of rightStyle, aligned left.
        /// </summary>
        private GUIStyle FoodTimeStyle()
        {
            if (foodTimeStyle == null)
            {
                foodTimeStyle = new GUIStyle(rightStyle) { alignment = TextAnchor.MiddleLeft };
            }
            return foodTimeStyle;
        }

        /// <summary>
        /// The fill fraction is clamped to 0..1, and is 0 when max is 0 or less; 45 of 60 fills
        /// 0.75 of w. The layers are a 1-pixel black frame, a dark background, the fill, a top
        /// highlight and an optional pulse.
        /// </summary>
        private void DrawBar(float x, float y, float w, float cur, float max, BarLook look, string text, bool pulse)
        {
            float num = max > 0f ? Mathf.Clamp01(cur / max) : 0f;

            GUI.color = Fd(new Color(0f, 0f, 0f, 0.85f));
            GUI.DrawTexture(new Rect(x - 1f, y - 1f, w + 2f, 16f), Texture2D.whiteTexture);

            GUI.color = Fd(new Color(0.12f, 0.1f, 0.08f, 0.9f));
            GUI.DrawTexture(new Rect(x, y, w, 14f), Texture2D.whiteTexture);

            if (num > 0f)
            {
                Rect rect = new Rect(x, y, w * num, 14f);
                GUI.color = Fd(look.Color);
                // Falls back to a flat white-texture fill tinted by GUI.color when there is no
                // sprite or DrawSprite reports failure.
                if (look.Sprite == null || !DrawSprite(rect, look.Sprite))
                {
                    GUI.DrawTexture(rect, Texture2D.whiteTexture);
                }
                GUI.color = Fd(new Color(1f, 1f, 1f, 0.1f));
                // Mathf.Round(5.6f) gives a 6-pixel highlight strip across the filled part.
                GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, Mathf.Round(5.6f)), Texture2D.whiteTexture);
                if (pulse)
                {
                    // PingPong over Time.time * 2 rises and falls between 0 and 1 once per second,
                    // so the overlay alpha swings between 0 and 0.45.
                    GUI.color = Fd(new Color(1f, 1f, 1f, 0.45f * Mathf.PingPong(Time.time * 2f, 1f)));
                    GUI.DrawTexture(rect, Texture2D.whiteTexture);
                }
            }
            // Resets the tint so later GUI calls are not colored by the bar.
            GUI.color = Fd(Color.white);

            if (!string.IsNullOrEmpty(text))
            {
                Rect rect2 = new Rect(x, y, w, 14f);
                // The shadow is drawn 1 pixel down and right before the text so the text sits on
                // top.
                GUI.Label(new Rect(rect2.x + 1f, rect2.y + 1f, rect2.width, rect2.height), text, barShadowStyle);
                GUI.Label(rect2, text, barTextStyle);
            }
        }
        /// <summary>
        /// Maps a language name to a code. Chinese, Portuguese and Norwegian variants are handled
        /// first, then an exact TrValheimNames lookup, then the first key that is a prefix, in
        /// dictionary order. Returns null for null, empty or unknown names.
        /// </summary>
        private static string MapLanguageName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string a = name.Trim().ToLowerInvariant();
            if (a.Contains("chinese"))
            {
                return (a.Contains("trad") || a.Contains("tw") || a.Contains("hant")) ? "zh-TW" : "zh-CN";
            }
            if (a.Contains("portug"))
            {
                return (a.Contains("brazil") || a.Contains("_br") || a.Contains("-br")) ? "pt-BR" : "pt-PT";
            }
            if (a.Contains("norw") || a == "bokmal" || a == "nynorsk")
            {
                return "no";
            }

            string code;
            if (TrValheimNames.TryGetValue(a, out code))
            {
                return code;
            }
            foreach (var kvp in TrValheimNames)
            {
                if (a.StartsWith(kvp.Key))
                {
                    return kvp.Value;
                }
            }
            return null;
        }
        private static string CurrentLanguageCode()
        {
            // The code is computed at most once per frame, and repeat calls in the same frame
            // return the cached value.
            if (Time.frameCount == trFrame)
            {
                return trCode;
            }
            trFrame = Time.frameCount;

            string choice = instance != null ? instance.language.Value : "auto";
            // Any language setting other than "auto" wins and is used as both the code and the raw
            // name for custom files.
            if (!string.IsNullOrEmpty(choice) && choice != "auto")
            {
                trCode = choice;
                trRawName = choice;
                return trCode;
            }

            string raw = ValheimLanguage();
            // Without a game language name, the system language enum name is used; anything
            // unmapped becomes English.
            trRawName = !string.IsNullOrEmpty(raw) ? raw : Application.systemLanguage.ToString();
            string code = MapLanguageName(trRawName) ?? "en";
            trCode = code;
            // Logs only when the raw name changes, and adds a hint about a custom file when the
            // name has no mapping.
            if (trLoggedName != trRawName && instance != null)
            {
                trLoggedName = trRawName;
                instance.Logger.LogInfo("Sprache: Valheim='" + trRawName + "' → GroupHUD '" + code + "'" + (code == "en" && MapLanguageName(trRawName) == null ? " (keine eingebaute Übersetzung, eigene Datei möglich: GroupHUD_Translations/" + trRawName + ".txt)" : ""));
            }
            return trCode;
        }
        private static string TranslationFolder()
        {
            return Path.Combine(Paths.ConfigPath, "GroupHUD_Translations");
        }
        /// <summary>
        /// Writes _template.txt with every TrKeys entry mapped to itself, in UTF-8 without a
        /// byte-order mark; any failure is logged as a warning, not thrown.
        /// </summary>
        private static void WriteTranslationTemplate()
        {
            try
            {
                string folder = TranslationFolder();
                Directory.CreateDirectory(folder);
                var sb = new List<string>
                {
                    "# GroupHUD translation template",
                    "# Copy this file, name it after your language (e.g. French.txt, fr.txt or the name shown in the log)",
                    "# and replace the right side of each line. Keep {0} and {1} – they are replaced by names and numbers.",
                    "# Lines starting with # are ignored. Format:  English text = Translation",
                    ""
                };
                foreach (string key in TrKeys)
                {
                    sb.Add(key + " = " + key);
                }
                File.WriteAllLines(Path.Combine(folder, "_template.txt"), sb.ToArray(), new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                if (instance != null)
                {
                    instance.Logger.LogWarning("Übersetzungsvorlage konnte nicht geschrieben werden: " + ex.Message);
                }
            }
        }
        private static Dictionary<string, string> CustomTranslation(string code, string rawName)
        {
            // The cache key combines code and raw name, and null results are cached too, so a
            // missing file is checked only once per pair.
            string key = code + "|" + rawName;
            Dictionary<string, string> dictionary;
            if (trCustom.TryGetValue(key, out dictionary))
            {
                return dictionary;
            }
            dictionary = null;
            try
            {
                string folder = TranslationFolder();
                // The raw name file is tried before the code file, and only the first one that
                // exists is read.
                string[] candidates = { rawName, code };
                foreach (string candidate in candidates)
                {
                    if (string.IsNullOrEmpty(candidate))
                    {
                        continue;
                    }
                    string file = Path.Combine(folder, candidate + ".txt");
                    if (!File.Exists(file))
                    {
                        continue;
                    }
                    dictionary = new Dictionary<string, string>();
                    foreach (string line in File.ReadAllLines(file, System.Text.Encoding.UTF8))
                    {
                        string trimmed = line.Trim();
                        if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                        {
                            continue;
                        }
                        int index = trimmed.IndexOf(" = ", StringComparison.Ordinal);
                        // Lines without " = ", or with an empty left side, are skipped; a repeated
                        // key keeps its last value.
                        if (index <= 0)
                        {
                            continue;
                        }
                        dictionary[trimmed.Substring(0, index)] = trimmed.Substring(index + 3);
                    }
                    if (instance != null)
                    {
                        instance.Logger.LogInfo("Eigene Übersetzung geladen: " + file + " (" + dictionary.Count + " Texte)");
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                if (instance != null)
                {
                    instance.Logger.LogWarning("Übersetzung konnte nicht gelesen werden: " + ex.Message);
                }
                // A read error caches null, so the partly read file is dropped and not retried for
                // this key.
                dictionary = null;
            }
            trCustom[key] = dictionary;
            return dictionary;
        }
        /// <summary>
        /// Looks in this order: custom file, English passthrough, built-in table, then the German
        /// fallback; empty custom translations fall through.
        /// </summary>
        private static string Tr(string en, string de)
        {
            string code = CurrentLanguageCode();
            var custom = CustomTranslation(code, trRawName);
            string translated;
            if (custom != null && custom.TryGetValue(en, out translated) && translated.Length > 0)
            {
                return translated;
            }

            if (code == "en")
            {
                return en;
            }

            // Built once; maps each English key to its position in TrKeys, since each built-in
            // array is parallel to TrKeys. The index < arr.Length check handles shorter arrays.
            if (trIndex == null)
            {
                trIndex = new Dictionary<string, int>();
                for (int i = 0; i < TrKeys.Length; i++)
                {
                    trIndex[TrKeys[i]] = i;
                }
            }
            string[] arr;
            int index;
            if (TrBuiltIn.TryGetValue(code, out arr) && trIndex.TryGetValue(en, out index) && index < arr.Length)
            {
                return arr[index];
            }

            // no built-in text: German uses the German string, everything else English
            if (code == "de" && de != null)
            {
                return de;
            }
            return en;
        }
        /// <summary>
        /// Same as Tr with the German text first.
        /// </summary>
        private static string T(string de, string en)
        {
            return Tr(en, de);
        }
        private static string[] CompassDirections()
        {
            // Passing null as German means a German setting without a built-in entry falls back to
            // English.
            string text = Tr("N NE E SE S SW W NW", null);
            string[] parts = text.Split(' ');
            // The translated string must split into exactly 8 space-separated parts; otherwise the
            // English defaults are used.
            return parts.Length == 8 ? parts : new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        }

    }
}
