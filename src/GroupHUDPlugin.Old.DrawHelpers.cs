/*
 * Helpers behind the group HUD: they turn emote and state values into localized labels and parse
 * another player's VITALS message into a Vitals record stored in Received under the sender's id.
 * Icons for effects and food come from ObjectDB or from a name table of every loaded sprite, with
 * results cached and each miss logged once. EnsureStyles builds all GUIStyles in one pass on first
 * use, and the text-fitting, distance and arrow helpers read those styles, so it has to run before
 * them. The fitting helpers shrink the font and then cut text with "…", and they cache results
 * under string keys. The remaining helpers format times and distances, edit the
 * semicolon-separated card name lists in the config, and work out a card's effective display
 * level.
 */
using System;
using BepInEx.Configuration;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Lowercases the emote name and maps known names to a localized verb through T; any other
        /// name comes back lowercased with only its first letter raised, so "MyEMOTE" becomes
        /// "Myemote", and an empty name gives "".
        /// </summary>
        private static string EmoteText(string emote)
        {
            string key = emote.ToLowerInvariant();
            switch (key)
            {
                case "dance": return T("tanzt", "dancing");
                case "cheer": return T("jubelt", "cheering");
                case "laugh": return T("lacht", "laughing");
                case "kneel": return T("kniet", "kneeling");
                case "point": return T("zeigt", "pointing");
                case "wave": return T("winkt", "waving");
                case "flex": return T("posiert", "flexing");
                case "rest": return T("ruht", "resting");
                case "sit": return T("sitzt", "sitting");
                case "cry": return T("weint", "crying");
                case "thumbsup": return T("Daumen hoch", "thumbs up");
                case "comehere": return T("ruft", "calling");
                case "headbang": return T("headbangt", "headbanging");
                default: return key.Length > 0 ? char.ToUpperInvariant(key[0]) + key.Substring(1) : "";
            }
        }

        // ---- Broadcast ----

        // Character.IsOnGround is not public, so it is looked up by reflection;
        // when it can't be called, the player counts as grounded.
        private static bool IsOnGround(Player p)
        {
            // The lookup runs only once: the flag is set even when no method is found, so a failed
            // lookup is not repeated each frame.
            if (!onGroundLookedUp)
            {
                // Accepts a public or non-public instance method with no parameters.
                onGroundMethod = typeof(Character).GetMethod("IsOnGround",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
                    Type.EmptyTypes, null);
                onGroundLookedUp = true;
            }
            if (onGroundMethod == null) return true;
            // If the call throws, the player also counts as grounded.
            try { return (bool)onGroundMethod.Invoke(p, null); }
            catch { return true; }
        }

        /// <summary>
        /// Any PlayerState value without a case here yields an empty string.
        /// </summary>
        private static string StateText(PlayerState st)
        {
            switch (st)
            {
                case PlayerState.Sleeping: return T("schläft", "sleeping");
                case PlayerState.InBed: return T("im Bett", "in bed");
                case PlayerState.Swimming: return T("schwimmt", "swimming");
                case PlayerState.Fighting: return T("kämpft", "fighting");
                case PlayerState.Mining: return T("baut ab", "mining");
                case PlayerState.Airborne: return T("springt", "jumping");
                case PlayerState.Sneaking: return T("schleicht", "sneaking");
                case PlayerState.Sitting: return T("sitzt", "sitting");
                case PlayerState.Running: return T("rennt", "running");
                case PlayerState.Emote: return T("Emote", "emote");
                case PlayerState.Combat: return T("im Kampf", "in combat");
                case PlayerState.Helm: return T("am Steuer", "at the helm");
                case PlayerState.Riding: return T("reitet", "riding");
                case PlayerState.Building: return T("baut", "building");
                case PlayerState.Fishing: return T("angelt", "fishing");
                case PlayerState.Woodcutting: return T("hackt Holz", "chopping wood");
                case PlayerState.Afk: return T("AFK", "AFK");
                case PlayerState.Planting: return T("pflanzt", "planting");
                default: return "";
            }
        }

        // VITALS payload:
        //   health;maxHealth;stamina;maxStamina;eitr;maxEitr[;adrenaline;maxAdrenaline]|foodline|guardianLine|effectLine|posLine|state|emote
        // foodline:     name,timeSec,burnSec,iconName#...
        // guardianLine: name,cooldownSec
        // effectLine:   name,hash,secondsLeft,totalSec,iconName,debuff(1)#...
        // posLine:      x;y;z
        // state:        PlayerState as an int
        // emote:        currently played emote name (optional)
        private static void OnVitals(long sender, string payload)
        {
            // Sections are separated by '|'; only the first one (the vital numbers) is required,
            // and each later section is parsed only if present and non-empty.
            string[] parts = payload.Split('|');
            string[] head = parts[0].Split(';');
            // Fewer than six head numbers drops the whole message, so the sender's previous entry
            // in Received stays as it was.
            if (head.Length < 6) return;
            // For example, seven head values give need = 6: the seventh is ignored and adrenaline
            // stays 0.
            int need = head.Length >= 8 ? 8 : 6; // the adrenaline values are optional
            // Always eight slots, so adrenaline values that were not sent keep their default of 0.
            var v = new float[8];
            for (int i = 0; i < need; i++)
            {
                // One unparsable required number discards the whole message.
                if (!TryF(head[i], out v[i])) return;
            }

            // LastUpdate is stamped with the local Time.time at receipt, not a time sent by the
            // sender.
            var vit = new Vitals
            {
                Health = v[0], MaxHealth = v[1], Stamina = v[2], MaxStamina = v[3],
                Eitr = v[4], MaxEitr = v[5], Adrenaline = v[6], MaxAdrenaline = v[7],
                LastUpdate = Time.time,
            };

            if (parts.Length > 1 && parts[1].Length > 0)
            {
                // Food entries are '#'-separated; each one needs name, time and burn time, and a
                // malformed entry is skipped without affecting the others.
                string[] items = parts[1].Split('#');
                for (int k = 0; k < items.Length; k++)
                {
                    string[] f = items[k].Split(',');
                    if (f.Length < 3) continue;
                    float time;
                    float burn;
                    if (!TryF(f[1], out time) || !TryF(f[2], out burn)) continue;
                    vit.Foods.Add(new FoodInfo
                    {
                        Name = f[0], Time = time, BurnTime = burn,
                        IconName = f.Length >= 4 ? f[3] : "",
                    });
                }
            }

            // Guardian power: name and cooldown.
            if (parts.Length > 2 && parts[2].Length > 0)
            {
                // The guardian name and cooldown are set only together; a missing or unparsable
                // cooldown leaves both at their defaults.
                string[] f = parts[2].Split(',');
                float cd;
                if (f.Length >= 2 && TryF(f[1], out cd))
                {
                    vit.GuardianName = f[0];
                    vit.GuardianCooldown = cd;
                }
            }

            if (parts.Length > 3 && parts[3].Length > 0)
            {
                // Each effect needs a name, an integer hash and two parsable numbers; the icon
                // name and debuff flag are optional, and debuff is true only when the sixth field
                // is exactly "1".
                string[] items = parts[3].Split('#');
                for (int k = 0; k < items.Length; k++)
                {
                    string[] f = items[k].Split(',');
                    int hash;
                    float secondsLeft;
                    float ttl;
                    if (f.Length >= 4
                        && int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out hash)
                        && TryF(f[2], out secondsLeft) && TryF(f[3], out ttl))
                    {
                        vit.Effects.Add(new EffectInfo
                        {
                            Name = f[0], Hash = hash, Remaining = secondsLeft, Ttl = ttl,
                            IconName = f.Length >= 5 ? f[4] : "",
                            Debuff = f.Length >= 6 && f[5] == "1",
                        });
                    }
                }
            }

            if (parts.Length > 4 && parts[4].Length > 0)
            {
                // HasPosition records that a valid position arrived, so readers can tell a real
                // position from the default (0,0,0).
                string[] f = parts[4].Split(';');
                float x;
                float y;
                float z;
                if (f.Length >= 3 && TryF(f[0], out x) && TryF(f[1], out y) && TryF(f[2], out z))
                {
                    vit.HasPosition = true;
                    vit.Position = new Vector3(x, y, z);
                }
            }

            int st;
            // An unparsable or missing state leaves State at its default.
            if (parts.Length > 5 && int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out st)) vit.State = st;
            // The emote is taken verbatim and may be empty.
            if (parts.Length > 6) vit.Emote = parts[6];
            // The new record replaces the old one entirely, so a section left out of a later
            // message clears what an earlier message had set.
            Received[sender] = vit;
        }

        // Lookup by icon name (fallback whenever no ObjectDB item is at hand:
        // mod items, unknown status-effect hashes, food).
        private Sprite GetSpriteByName(string iconName)
        {
            // Returns null for a null or empty name without building the table.
            if (string.IsNullOrEmpty(iconName)) return null;
            // The table is built once, from the sprites loaded at the time of the first call;
            // sprites loaded later are not in it.
            if (spritesByName == null)
            {
                spritesByName = new Dictionary<string, Sprite>();
                Sprite[] all = Resources.FindObjectsOfTypeAll<Sprite>();
                for (int i = 0; i < all.Length; i++)
                {
                    Sprite s = all[i];
                    // The first sprite found with a given name wins, and later duplicates are
                    // skipped.
                    if (s == null || string.IsNullOrEmpty(s.name) || spritesByName.ContainsKey(s.name)) continue;
                    spritesByName[s.name] = s;
                }
            }
            Sprite found;
            return spritesByName.TryGetValue(iconName, out found) ? found : null;
        }

        private Sprite GetEffectIcon(EffectInfo e)
        {
            // A hash of 0 means there is nothing to look up.
            if (e.Hash == 0) return null;
            Sprite cached;
            // The cache holds only icons that were found, so a miss is looked up again on every
            // call.
            if (effectIconCache.TryGetValue(e.Hash, out cached)) return cached;
            if (ObjectDB.instance == null) return null; // not usable yet, retry next frame
            StatusEffect se = ObjectDB.instance.GetStatusEffect(e.Hash);
            // The ObjectDB status effect's own icon is preferred; the icon name sent with the
            // effect is the fallback.
            Sprite icon = se != null && se.m_icon != null ? se.m_icon : GetSpriteByName(e.IconName);
            if (icon != null)
            {
                effectIconCache[e.Hash] = icon;
                return icon;
            }
            // The message is logged only when Add succeeds, so each hash is reported once; the
            // "se:" and "food:" prefixes keep effect and food keys apart in the same set.
            if (loggedMissing.Add("se:" + e.Hash))
            {
                Logger.LogInfo("Kein Icon gefunden für Effekt " + e.Name + " (Icon-Name: " + (string.IsNullOrEmpty(e.IconName) ? "-" : e.IconName) + ")");
            }
            return null;
        }

        private Sprite GetFoodIcon(FoodInfo f)
        {
            Sprite icon = GetSpriteByName(f.IconName);
            // Relies on the name table alone; empty icon names return null without a log entry.
            if (icon == null && !string.IsNullOrEmpty(f.IconName) && loggedMissing.Add("food:" + f.IconName))
            {
                Logger.LogInfo("Kein Icon gefunden für Food " + f.Name + " (Icon-Name: " + f.IconName + ")");
            }
            return icon;
        }

        private static bool DrawSprite(Rect r, Sprite s)
        {
            try
            {
                // Turns the sprite's pixel rect within its atlas into normalized texture
                // coordinates: a rect at x=64, 32 wide, in a 256-wide texture gives u=0.25 and
                // width 0.125.
                Texture2D tex = s.texture;
                Rect tr = s.textureRect;
                GUI.DrawTextureWithTexCoords(r, tex, new Rect(
                    tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height));
                return true;
            }
            catch
            {
                // Any exception here makes the method return false, which tells the caller that
                // nothing was drawn.
                return false;
            }
        }

        // ---- Drawing ----

        private void EnsureStyles()
        {
            // A non-null textStyle means every style is already built. GUI.skin is read below,
            // which Unity allows only inside OnGUI, so this has to be called from there.
            if (textStyle != null) return;
            Font[] allFonts = Resources.FindObjectsOfTypeAll<Font>();

            // Takes the first loaded font whose name matches the configured name exactly.
            Font preferred = allFonts.FirstOrDefault(f => f.name == fontName.Value);

            if (preferred != null)
            {
                Logger.LogInfo("Benutze Font: " + preferred.name);
            }
            else
            {
                // The log lists each distinct font name found, to help pick a valid setting.
                Logger.LogInfo("Font '" + fontName.Value + "' nicht gefunden, benutze Standardschrift. Verfügbare Fonts: " + string.Join(", ", allFonts.Select(f => f.name).Distinct().ToArray()));
            }

            // No wordWrap on the player labels.
            textStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            // Labels have default padding, which misplaces text within a fixed
            // single-line rect. Zero it, and the margin too.
            textStyle.padding = new RectOffset(0, 0, 0, 0);
            textStyle.margin = new RectOffset(0, 0, 0, 0);
            
            if (preferred != null)
            {
                textStyle.font = preferred;
            }

            textStyle.normal.textColor = Color.white;
            // player name (orange)
            nameStyle = new GUIStyle(textStyle) { fontSize = 13, fontStyle = FontStyle.Bold };
            nameStyle.normal.textColor = new Color(1f, 0.85f, 0.5f);
            // The low-health and dead name styles differ from nameStyle only in color.
            nameLowStyle = new GUIStyle(nameStyle);
            nameLowStyle.normal.textColor = LowHealthRed;
            nameDeadStyle = new GUIStyle(nameStyle);
            nameDeadStyle.normal.textColor = new Color(0.55f, 0.55f, 0.55f);
            rightStyle = new GUIStyle(textStyle) { alignment = TextAnchor.MiddleRight };
            distanceStyle = new GUIStyle(textStyle) { fontSize = 11, alignment = TextAnchor.MiddleRight };
            distanceStyle.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
            stateStyle = new GUIStyle(distanceStyle) { fontStyle = FontStyle.Italic };
            stateStyle.normal.textColor = new Color(Gold.r, Gold.g, Gold.b, 0.9f);
            // Overflow clipping lets bar text spill past its rect instead of being cut off.
            barTextStyle = new GUIStyle(textStyle) { fontSize = 11, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow };
            // Same layout as the bar text but black, so the same string can be drawn twice as text
            // and shadow.
            barShadowStyle = new GUIStyle(barTextStyle);
            barShadowStyle.normal.textColor = Color.black;
            effectNameStyle = new GUIStyle(textStyle) { fontSize = EffectNameFontSize, alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Overflow };
            // zero padding, so the text stays centered in its line rect
            effectNameStyle.padding = new RectOffset(0, 0, 0, 0);
            effectNameStyle.margin = new RectOffset(0, 0, 0, 0);
            effectTimeStyle = new GUIStyle(textStyle) { fontSize = 11, alignment = TextAnchor.UpperCenter, wordWrap = false, clipping = TextClipping.Overflow };
            // text lines are fitted dynamically (see FitLine)
            lineStyle = new GUIStyle(textStyle) { wordWrap = false, clipping = TextClipping.Clip };

            menuWindowStyle = new GUIStyle(GUI.skin.window) { fontSize = 15, fontStyle = FontStyle.Bold, border = SliceBorder() };
            if (preferred != null)
            {
                menuWindowStyle.font = preferred;
            }

            menuWindowStyle.normal.textColor = Gold;
            menuWindowStyle.onNormal.textColor = Gold;
            menuWindowStyle.focused.textColor = Gold;
            menuWindowStyle.onFocused.textColor = Gold;
            menuWindowStyle.padding = new RectOffset(0, 0, 0, 0);
            menuWindowStyle.contentOffset = Vector2.zero;
            menuWindowStyle.alignment = TextAnchor.UpperCenter;

            // Menu labels wrap, unlike the single-line HUD styles.
            menuLabelStyle = new GUIStyle(textStyle) { wordWrap = true, clipping = TextClipping.Clip };
            menuHeaderStyle = new GUIStyle(nameStyle);
            menuHeaderStyle.fontSize = 15;
            menuHeaderStyle.normal.textColor = HeaderGold;
            menuTitleStyle = new GUIStyle(nameStyle) { alignment = TextAnchor.MiddleLeft };
            menuTitleStyle.normal.textColor = HeaderGold;
            menuButtonStyle = new GUIStyle(GUI.skin.button) { fontSize = 12, border = SliceBorder(), alignment = TextAnchor.MiddleCenter };
            // the default button's padding shifts the label off-center —
            // zero it like every other style
            menuButtonStyle.padding = new RectOffset(0, 0, 0, 0);
            menuButtonStyle.margin = new RectOffset(0, 0, 0, 0);
            if (preferred != null)
            {
                menuButtonStyle.font = preferred;
            }

            // brown plate with a gold rim and gold text
            Texture2D plate = MakeRoundedTexture(new Color(0.20f, 0.15f, 0.10f, 0.95f), new Color(0.60f, 0.46f, 0.25f, 0.9f));
            Texture2D mark = MakeRoundedTexture(new Color(0.32f, 0.24f, 0.14f, 0.97f), new Color(0.95f, 0.75f, 0.40f, 1.0f));
            Texture2D press = MakeRoundedTexture(new Color(0.12f, 0.09f, 0.06f, 0.97f), new Color(0.95f, 0.75f, 0.40f, 1.0f));
            Color text = ButtonText;
            Color high = ButtonTextHover;
            // The "on" variants get the same texture and color as their plain states, so a toggled
            // button looks the same as an untoggled one.
            menuButtonStyle.normal.background = plate;
            menuButtonStyle.onNormal.background = plate;
            menuButtonStyle.focused.background = plate;
            menuButtonStyle.onFocused.background = plate;
            menuButtonStyle.hover.background = mark;
            menuButtonStyle.onHover.background = mark;
            menuButtonStyle.active.background = press;
            menuButtonStyle.onActive.background = press;
            menuButtonStyle.normal.textColor = text;
            menuButtonStyle.onNormal.textColor = text;
            menuButtonStyle.focused.textColor = text;
            menuButtonStyle.onFocused.textColor = text;
            menuButtonStyle.hover.textColor = high;
            menuButtonStyle.onHover.textColor = high;
            menuButtonStyle.active.textColor = high;
            menuButtonStyle.onActive.textColor = high;

            // Copies menuButtonStyle, so it keeps the plate backgrounds and text colors and only
            // changes the font.
            collapseButtonStyle = new GUIStyle(menuButtonStyle) { fontSize = 15, fontStyle = FontStyle.Bold };
        }

        // Localized text when the game's localization is available, else the token itself.
        private static string L(string token)
        {
            // Before Localization.instance exists, the raw token is shown as-is.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        // ---- Text fitting (effect names) ----

        private float NameLineHeight(int size)
        {
            // Sets the size temporarily, measures "Ag" to get a height that covers both ascenders
            // and descenders, and restores the shared style's size before returning.
            int saved = effectNameStyle.fontSize;
            effectNameStyle.fontSize = size;
            float h = effectNameStyle.CalcSize(new GUIContent("Ag")).y;
            effectNameStyle.fontSize = saved;
            return Mathf.Ceil(h);
        }

        private float NameWidth(string text)
        {
            return effectNameStyle.CalcSize(new GUIContent(text)).x;
        }

        // Wraps at full words to at most maxLines lines of width*0.95 each.
        // Returns null when anything doesn't fit (too long words, or the text
        // ends up spread over too many lines).
        private string[] WrapName(string text, float width, int size, int maxLines)
        {
            // The width goes into the key rounded to one decimal, so widths closer than 0.05 share
            // an entry; failed (null) results are cached too.
            string key = text + "|" + width.ToString("0.0", CultureInfo.InvariantCulture)
                + "|" + size + "|" + maxLines;
            string[] cached;
            if (wrappedNames.TryGetValue(key, out cached)) return cached;

            // The shared style's size is changed for measuring and restored at the end, including
            // when the loop stops early.
            int saved = effectNameStyle.fontSize;
            effectNameStyle.fontSize = size;
            float maxW = width * 0.95f;
            List<string> lines = new List<string>();
            string cur = "";
            bool fits = true;
            foreach (string w in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A single word wider than the limit can never fit, so wrapping fails at once.
                if (NameWidth(w) > maxW) { fits = false; break; }
                string trial = cur.Length == 0 ? w : cur + " " + w;
                // Greedy wrap: a word joins the current line while the line stays within maxW,
                // otherwise it starts a new line. The first word on a line has already been
                // checked, so an empty line is never added.
                if (NameWidth(trial) <= maxW)
                {
                    cur = trial;
                }
                else
                {
                    lines.Add(cur);
                    cur = w;
                }
            }
            // Text that is empty or only spaces yields an empty array, which still counts as
            // fitting.
            if (cur.Length > 0) lines.Add(cur);
            if (lines.Count > maxLines) fits = false;
            effectNameStyle.fontSize = saved;

            string[] result = fits ? lines.ToArray() : null;
            wrappedNames[key] = result;
            return result;
        }

        // Largest font size (configured minimum..EffectNameFontSize) in which the
        // (wordwrap) name still fits into maxLines lines; 0 when not.
        private int NameFontSize(string text, float width, int maxLines)
        {
            // The configured minimum is clamped to 6..EffectNameFontSize; a setting above the
            // maximum means only EffectNameFontSize is tried.
            int minSize = Mathf.Clamp(effectNameMinFontSize.Value, 6, EffectNameFontSize);
            string key = text + "|" + width.ToString("0.0", CultureInfo.InvariantCulture)
                + "|" + maxLines + "|" + minSize;
            int cached;
            if (nameFontSizes.TryGetValue(key, out cached)) return cached;
            int result = 0;
            // Sizes are tried from largest to smallest, so the first size that wraps successfully
            // is the largest one that fits; if none does, the result stays 0.
            for (int size = EffectNameFontSize; size >= minSize; size--)
            {
                if (WrapName(text, width, size, maxLines) != null)
                {
                    result = size;
                    break;
                }
            }
            nameFontSizes[key] = result;
            return result;
        }

        // Lines for display at the given font size; when the text is too long
        // for maxLines, the longest fitting prefix followed by "…"; nothing
        // fits → "…" alone.
        private string[] NameLines(string text, float width, int size, int maxLines)
        {
            string[] wrapped = WrapName(text, width, size, maxLines);
            if (wrapped != null) return wrapped;
            // Drops one character at a time from the end, trims trailing spaces and adds "…",
            // trying prefixes down to length 2. Every attempt goes through WrapName and lands in
            // its cache.
            for (int cut = text.Length - 1; cut > 1; cut--)
            {
                string prefix = text.Substring(0, cut).TrimEnd() + "…";
                string[] lines = WrapName(prefix, width, size, maxLines);
                if (lines != null) return lines;
            }
            return new[] { "…" };
        }

        // Text and font size (down to 9) that fit into width*0.95; when even
        // size 9 is too wide, the text is shortened with "…".
        private KeyValuePair<string, int> FitLine(string s, float width)
        {
            // The search starts at textStyle's current size, not lineStyle's.
            int savedTextSize = textStyle.fontSize;
            // The key holds only text and width, so a result is reused even if textStyle's size
            // changes later.
            string key = s + "|" + width.ToString("0.0", CultureInfo.InvariantCulture);
            KeyValuePair<string, int> cached;
            if (fittedLines.TryGetValue(key, out cached)) return cached;
            int saved = lineStyle.fontSize;
            float maxW = width * 0.95f;
            var result = new KeyValuePair<string, int>(s, savedTextSize);
            bool found = false;
            // For a 13pt start this tries 13, 12, … 9 and keeps the first size whose width is at
            // most 95% of the rect.
            for (int size = savedTextSize; size >= 9; size--)
            {
                lineStyle.fontSize = size;
                if (lineStyle.CalcSize(new GUIContent(s)).x <= maxW)
                {
                    result = new KeyValuePair<string, int>(s, size);
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                // Shorten the text 
                lineStyle.fontSize = 9;
                // If no prefix of two or more characters fits at size 9, the line is just "…".
                string cut = "…";
                // Searches from the longest prefix down, so the kept text is the longest one that
                // fits with its ellipsis.
                for (int len = s.Length - 1; len > 1; len--)
                {
                    string t = s.Substring(0, len).TrimEnd() + "…";
                    if (lineStyle.CalcSize(new GUIContent(t)).x <= maxW)
                    {
                        cut = t;
                        break;
                    }
                }
                result = new KeyValuePair<string, int>(cut, 9);
            }
            // lineStyle's size is restored because DrawLine and later measurements share this
            // style.
            lineStyle.fontSize = saved;
            fittedLines[key] = result;
            return result;
        }

        private void DrawLine(Rect r, string s)
        {
            // The fitted size is applied only for this one label and then restored.
            KeyValuePair<string, int> fitted = FitLine(s, r.width);
            int saved = lineStyle.fontSize;
            lineStyle.fontSize = fitted.Value;
            GUI.Label(r, fitted.Key, lineStyle);
            lineStyle.fontSize = saved;
        }



        private static string FormatTime(float seconds)
        {
            // Rounds up and clamps at zero: 61.2 seconds gives 62, shown as "1:02"; negative
            // values give "0:00".
            int total = Mathf.CeilToInt(Mathf.Max(0f, seconds));
            return (total / 60) + ":" + (total % 60).ToString("00");
        }

        // Food time: from 60 seconds on, rounded up in whole minutes
        // with "m"; below that, whole seconds with "s".
        private static string FormatFoodTime(float seconds)
        {
            // With a minute as the unit, 90 seconds show as "2m"; below a minute,
            // whole seconds rounded up.
            if (seconds >= 60f)
            {
                // For example, 61 seconds is shown as "2m".
                return Mathf.CeilToInt(seconds / 60f) + "m";
            }
            // 0.3 seconds shows as "1s"; negative values show as "0s".
            return Mathf.CeilToInt(Mathf.Max(0f, seconds)) + "s";
        }

        private static string BarText(float cur, float max)
        {
            // Both values are rounded up, so 12.1 of 50 shows as "13 / 50" and a sliver of health
            // never shows 0.
            return Mathf.Ceil(cur) + " / " + Mathf.Ceil(max);
        }

        // Distance line: arrow adds a rotated arrow texture instead of the text.
        private bool DistanceArrow => distanceStyleSetting.Value != "Compass";

        // Distance line in the configured color.
        private GUIStyle DistanceLeftStyle()
        {
            // Built lazily from distanceStyle, so EnsureStyles must have run first.
            if (distanceLeftStyle == null)
            {
                distanceLeftStyle = new GUIStyle(distanceStyle)
                {
                    alignment = TextAnchor.MiddleLeft,
                    fontStyle = FontStyle.Bold,
                };
            }
            // The color is reapplied on every call, so a change in the config shows up
            // immediately.
            distanceLeftStyle.normal.textColor = distanceColor.Value;
            return distanceLeftStyle;
        }

        private string DistanceText(Vector3 target)
        {
            // Only the horizontal distance counts; height differences are ignored.
            Vector3 diff = target - Player.m_localPlayer.transform.position;
            diff.y = 0f;
            float meters = diff.magnitude;
            // Under one meter there is no distance text at all.
            if (meters < 1f) return "";
            // With the "Arrow" setting only meters are shown, since the arrow shows the direction.
            if (distanceStyleSetting.Value == "Arrow")
            {
                return Mathf.RoundToInt(meters) + "m";
            }
            // Atan2(x, z) gives 0° along +z and 90° along +x; negative results are moved into
            // 0..360.
            float bearing = Mathf.Atan2(diff.x, diff.z) * Mathf.Rad2Deg;
            if (bearing < 0f) bearing += 360f;
            // Eight 45° sectors centered on the directions: 350° gives 7.78, which rounds to 8 and
            // wraps to 0; 100° gives index 2.
            int step = Mathf.RoundToInt(bearing / 45f) % 8;
            string[] dirs = CompassDirections();
            return Mathf.RoundToInt(meters) + "m " + dirs[step];
        }

        // Direction to the target relative to the camera look direction, in
        // degrees (+ = clockwise, 0 = straight ahead).
        private static float RelativeBearing(Vector3 target)
        {
            Vector3 diff = target - Player.m_localPlayer.transform.position;
            // Bearing in world space, with 0° along +z.
            float bearing = Mathf.Atan2(diff.x, diff.z) * Mathf.Rad2Deg;
            Camera cam = Camera.main;
            // The main camera's yaw is used when a main camera exists; otherwise the player's own
            // yaw.
            float cameraYaw = cam != null ? cam.transform.eulerAngles.y : Player.m_localPlayer.transform.eulerAngles.y;
            // DeltaAngle returns -180..180: a camera yaw of 350° and a bearing of 10° give +20°.
            return Mathf.DeltaAngle(cameraYaw, bearing);
        }

        // Chevron cached per 5° step, rendered supersampled (3x3 per pixel) so
        // the point stays pretty despite the tiny size.
        private Texture2D GetArrow(float angle)
        {
            const int size = 24;
            // Angles are wrapped into 0..360 and rounded to 5° steps: -7° becomes 353°, 70.6,
            // rounded to 71 before the modulo. Each step's texture is built once and then reused.
            int step = Mathf.RoundToInt(Mathf.Repeat(angle, 360f) / 5f) % ArrowSteps;
            if (arrowTextures[step] != null) return arrowTextures[step];
            float a = -step * 5f * Mathf.Deg2Rad; // -angle: the shape rotates clockwise
            float cos = Mathf.Cos(a);
            float sin = Mathf.Sin(a);
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            Color[] pixels = new Color[size * size];
            for (int py = 0; py < size; py++)
            {
                for (int px = 0; px < size; px++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < 3; sy++)
                    {
                        for (int sx = 0; sx < 3; sx++)
                        {
                            // Nine sample points per pixel at the thirds' centers, mapped to
                            // -0.5..0.5 around the texture center.
                            float u = (px + (sx + 0.5f) / 3f) / size - 0.5f;
                            float v = (py + (sy + 0.5f) / 3f) / size - 0.5f;
                            float x = u * cos - v * sin;     // counter-rotate into pointing-up space
                            float y = u * sin + v * cos + 0.5f; // 0 = tail, 1 = tip
                            // The shape's half width shrinks linearly from 0.42 at the tail to 0
                            // at the tip.
                            float halfWidth = 0.42f * (1f - y);
                            // The tail boundary rises toward the center line, cutting a V-notch
                            // that turns the triangle into a chevron.
                            float thickness = 0.22f - Mathf.Abs(x) * 0.45f;
                            if (Mathf.Abs(x) <= halfWidth && y >= 0.06f && y >= thickness) hits++;
                        }
                    }
                    // The pixel is white, with alpha equal to the fraction of the nine samples
                    // inside the shape, so GUI.color tints it when drawn.
                    pixels[py * size + px] = new Color(1f, 1f, 1f, hits / 9f);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            // Registered in uiTextures along with the other generated UI textures.
            uiTextures.Add(tex);
            arrowTextures[step] = tex;
            return tex;
        }

        private void DrawDistanceArrow(Rect r, float angle, Color color)
        {
            // Drawing happens only in repaint events; layout and input passes return at once.
            if (Event.current.type != EventType.Repaint) return;
            Color saved = GUI.color;
            GUI.color = Fd(color);
            GUI.DrawTexture(r, GetArrow(angle));
            // GUI.color is restored so later GUI calls are not tinted.
            GUI.color = saved;
        }

        // Multiplier applied to all sizes that are not fixed precisely.
        private float EffectiveScale()
        {
            // Scales by screen height relative to 1080 with a floor of 0.5: scale 1 at 1440p gives
            // 1.33, and at 480p the 0.44 is raised to 0.5.
            return Mathf.Max(0.5f, scale.Value * Screen.height / 1080f);
        }

        private static bool NameListHas(ConfigEntry<string> entry, string name)
        {
            // Matching is exact and case-sensitive; a null config value counts as an empty list.
            string[] names = (entry.Value ?? "").Split(';');
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i] == name) return true;
            }
            return false;
        }

        private static void NameListSet(ConfigEntry<string> entry, string name, bool on)
        {
            // Removes every copy of the name along with empty entries, then adds it back once at
            // the end when on; for example, "a;;b" with "c" turned on becomes "a;b;c".
            var list = (entry.Value ?? "").Split(';').Where(n => n.Length > 0 && n != name).ToList();
            // Semicolons are removed from the added name so it cannot split into several entries.
            if (on) list.Add(name.Replace(";", ""));
            entry.Value = string.Join(";", list.ToArray());
        }

        private bool IsCardHidden(string name) => NameListHas(hiddenCards, name);

        private void SetCardHidden(string name, bool hidden)
        {
            // MarkResize is called before the list changes.
            MarkResize();
            NameListSet(hiddenCards, name, hidden);
            // Saves the config right away instead of waiting for a later save.
            Config.Save();
        }

        // The card's effective level: with autoCompact the open inventory shows
        // every card in full; otherwise, while the inventory is closed, autoShow
        // opens the parts of a watched card that need attention.
        private int CardLevel(string name)
        {
            // autoCompact with the inventory open always yields level 0, whatever is stored or
            // watched.
            if (autoCompact.Value && InventoryGui.IsVisible())
            {
                return 0;
            }
            int level = StoredCardLevel(name);
            CardWatch w;
            // A watch applies only while the inventory is closed, autoShow is not "Off", and the
            // card's watch entry exists and is active.
            if (!InventoryGui.IsVisible() && AutoShowOn && cardWatch.TryGetValue(name, out w) && w.Active)
            {
                // Level 0 shows food and effects, 1 food only, 3 effects only,
                // 2 neither; the watched parts are added to what's shown.
                bool foodOk = level == 0 || level == 1;
                bool effectsOk = level == 0 || level == 3;
                if (w.Food) foodOk = true;
                if (w.Effects) effectsOk = true;
                // Example: stored level 2 with food watched gives foodOk only, so 1; stored level
                // 1 with effects watched gives both, so 0.
                level = foodOk && effectsOk ? 0 : (foodOk ? 1 : (effectsOk ? 3 : 2));
            }
            return level;
        }

        /// <summary>
        /// Any autoShow value other than exactly "Off" counts as on.
        /// </summary>
        private bool AutoShowOn => autoShow.Value != "Off";
    }
}
