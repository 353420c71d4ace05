/*
 * Reduces the local player's situation to a single PlayerState and turns states and emotes into
 * display text. It decodes vitals messages from other players into Vitals entries stored in
 * Received by sender id. It also finds and caches icon sprites, builds every GUI style once, and
 * fits text into a given width. The measuring helpers use effectNameStyle and lineStyle, which
 * EnsureStyles creates, so EnsureStyles has to run first. Each of them sets fontSize for the
 * measurement and restores it afterwards, and caches its result in a dictionary keyed by text and
 * width. The distance helpers compute horizontal distance, compass direction or camera-relative
 * bearing, which chooses one of the arrow textures cached by angle step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Checks run in priority order and the first match wins: sleeping, bed, combat, helm,
        /// riding, swimming, crafting station, placing, fishing, mining, woodcutting, AFK, sitting,
        /// emote. For example, a player who sleeps during combat reports Sleeping. If no check
        /// matches, or any game or reflective call throws, the result is None.
        /// </summary>
        private static PlayerState CurrentState(Player p)
        {
            try
            {
                float now = Time.time;
                bool inPlaceMode = PlayerFlag(p, "InPlaceMode");
                string skill = WeaponSkill(p);
                // Fallbacks for when no plugin instance exists: an 8 second combat window and 180
                // seconds (3 minutes) for AFK.
                float combatTimeout = instance != null ? instance.combatStateSeconds.Value : 8f;
                // Minutes become seconds here, so 5 configured minutes give 300. A value of zero
                // or less turns the AFK check below off.
                float afkTimeout = instance != null ? instance.afkMinutes.Value * 60f : 180f;
                if (p.IsSleeping()) return PlayerState.Sleeping;
                if (p.InBed()) return PlayerState.InBed;
                // lastCombatTime is shared static state. With an 8 second window and a hit at
                // t=100, the state stays Combat until t reaches 108.
                if (combatTimeout > 0 && now - lastCombatTime < combatTimeout) return PlayerState.Combat;
                if (CallPlayer(p, "GetControlledShip") != null) return PlayerState.Helm;
                if (PlayerFlag(p, "IsRiding")) return PlayerState.Riding;
                if (p.IsSwimming()) return PlayerState.Swimming;
                // The station is only asked for while the inventory GUI is open. A station with no
                // name does not count as Station.
                CraftingStation station = InventoryGui.IsVisible()
                    ? CallPlayer(p, "GetCurrentCraftingStation") as CraftingStation
                    : null;
                if (station != null && !string.IsNullOrEmpty(station.m_name))
                {
                    // Side effect: the station's name token is stored in currentStationToken so
                    // that later text can name the station.
                    currentStationToken = station.m_name;
                    return PlayerState.Station;
                }
                // Placement mode with the cultivator item equipped counts as planting. Any other
                // placement item counts as building.
                if (inPlaceMode)
                    return (p.GetCurrentWeapon()?.m_shared?.m_name == "$item_cultivator")
                        ? PlayerState.Planting : PlayerState.Building;
                if (skill == "Fishing") return PlayerState.Fishing;
                // Mining is checked before woodcutting, so Mining wins when both hit times fall
                // inside ToolStateSeconds.
                if (now - lastMiningTime < ToolStateSeconds) return PlayerState.Mining;
                if (now - lastWoodTime < ToolStateSeconds) return PlayerState.Woodcutting;
                // AFK comes after the activity checks, so a player who is fishing or helming
                // without moving still shows that activity.
                if (afkTimeout > 0 && now - lastMoveTime >= afkTimeout) return PlayerState.Afk;
                if (p.IsSitting()) return PlayerState.Sitting;
                if (CurrentEmote(p).Length > 0) return PlayerState.Emote;
            }
            catch { }
            return PlayerState.None;
        }
        private static string EmoteText(string emote)
        {
            // Known emote names map to the German or English text chosen by T. Any other name is
            // lowercased and its first letter capitalised, so "BOW" becomes "Bow" and an empty
            // name stays "".
            switch (emote.ToLowerInvariant())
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
            }
            var emoteName = emote.ToLowerInvariant();
            return emoteName.Length > 0 ? char.ToUpperInvariant(emoteName[0]) + emoteName.Substring(1) : "";
        }

        // true while standing on solid ground - Character::IsOnGround is looked up once
        // via reflection, assumed true if missing
        private static bool IsOnGround(Player p)
        {
            // onGroundLookedUp stops the lookup from repeating even when it found nothing. After
            // that, a null method means the player is always treated as on the ground.
            if (!onGroundLookedUp)
            {
                // Only a parameterless overload is accepted, whether it is public or not.
                onGroundMethod = typeof(Character).GetMethod("IsOnGround", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
                onGroundLookedUp = true;
            }
            if (onGroundMethod == null) return true;
            try { return (bool)onGroundMethod.Invoke(p, null); } catch { return true; }
        }
        private static string StateText(PlayerState st)
        {
            // States without a case here, None and Station among them, return an empty string.
            switch (st)
            {
                case PlayerState.Sleeping: return T("schläft", "sleeping");
                case PlayerState.InBed: return T("im Bett", "in bed");
                case PlayerState.Swimming: return T("schwimmt", "swimming");
                case PlayerState.Fighting: return T("kämpft", "fighting");
                case PlayerState.Combat: return T("im Kampf", "in combat");
                case PlayerState.Mining: return T("baut ab", "mining");
                case PlayerState.Airborne: return T("springt", "jumping");
                case PlayerState.Sneaking: return T("schleicht", "sneaking");
                case PlayerState.Sitting: return T("sitzt", "sitting");
                case PlayerState.Building: return T("baut", "building");
                case PlayerState.Running: return T("rennt", "running");
                case PlayerState.Emote: return T("Emote", "emote");
                case PlayerState.Helm: return T("am Steuer", "at the helm");
                case PlayerState.Riding: return T("reitet", "riding");
                case PlayerState.Fishing: return T("angelt", "fishing");
                case PlayerState.Woodcutting: return T("hackt Holz", "chopping wood");
                case PlayerState.Afk: return T("AFK", "AFK");
                case PlayerState.Planting: return T("pflanzt", "planting");
                default: return "";
            }
        }

        // payload format: health;maxhealth;stamina;maxstamina;eitr;maxeitr;adrenaline;maxadrenaline|food1#food2|skillname,skillcd|effectname,hash,remaining,ttl,iconName,isDebuff#...|x;y;z|state|emote
        private static void OnVitals(long sender, string payload)
        {
            // Sections are separated by '|'. Only the first section, the numbers, is required, and
            // the later sections are read only when present.
            string[] parts = payload.Split('|');
            string[] v = parts[0].Split(';');
            // With fewer than six numbers the whole message is dropped, and the sender's previous
            // entry stays unchanged.
            if (v.Length < 6) return;
            // 8 values with adrenaline, 6 without
            int valueCount = v.Length >= 8 ? 8 : 6;
            // The array always holds eight values, so adrenaline and its maximum stay 0 when a
            // sender sends only six.
            float[] n = new float[8];
            // A single unparseable number rejects the whole message, not just that value.
            for (int i = 0; i < valueCount; i++)
                if (!TryF(v[i], out n[i])) return;
            Vitals vit = new Vitals
            {
                Health = n[0], MaxHealth = n[1], Stamina = n[2], MaxStamina = n[3],
                Eitr = n[4], MaxEitr = n[5], Adrenaline = n[6], MaxAdrenaline = n[7], LastUpdate = Time.time
            };
            // Food entries have the form name,time,burntime[,icon]. An entry with too few fields
            // or bad numbers is skipped alone. For example, "Bread,600,1200" gives a food with an
            // empty icon name.
            if (parts.Length > 1 && parts[1].Length > 0)
                foreach (string f in parts[1].Split('#'))
                {
                    string[] ft = f.Split(',');
                    if (ft.Length >= 3 && TryF(ft[1], out float t) && TryF(ft[2], out float bt))
                        vit.Foods.Add(new FoodInfo { Name = ft[0], Time = t, BurnTime = bt, IconName = ft.Length >= 4 ? ft[3] : "" });
                }
            if (parts.Length > 2 && parts[2].Length > 0)
            {
                // The guardian section is name,cooldown. If the cooldown cannot be parsed, the
                // name is not set either.
                string[] sk = parts[2].Split(',');
                if (sk.Length >= 2 && TryF(sk[1], out float cd))
                {
                    vit.GuardianName = sk[0];
                    vit.GuardianCooldown = cd;
                }
            }
            // effects - missing icon name / debuff flag fall back to defaults
            if (parts.Length > 3 && parts[3].Length > 0)
                foreach (string f in parts[3].Split('#'))
                {
                    string[] et = f.Split(',');
                    // The hash is read with the invariant culture, the same as the floats. An
                    // entry needs at least name, hash, remaining and ttl.
                    if (et.Length >= 4 && int.TryParse(et[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hash)
                        && TryF(et[2], out float rem) && TryF(et[3], out float ttl))
                        vit.Effects.Add(new EffectInfo
                        {
                            Name = et[0], Hash = hash, Remaining = rem, Ttl = ttl,
                            IconName = et.Length >= 5 ? et[4] : "",
                            Debuff = et.Length >= 6 && et[5] == "1"
                        });
                }
            // position - optional
            if (parts.Length > 4 && parts[4].Length > 0)
            {
                string[] ps = parts[4].Split(';');
                if (ps.Length >= 3 && TryF(ps[0], out float px) && TryF(ps[1], out float py) && TryF(ps[2], out float pz))
                {
                    vit.HasPosition = true;
                    vit.Position = new Vector3(px, py, pz);
                }
            }
            // A state that is not an integer leaves vit.State at its default value.
            if (parts.Length > 5 && int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int state))
                vit.State = state;
            // The emote is taken exactly as sent, and it can be empty.
            if (parts.Length > 6) vit.Emote = parts[6];
            // The new entry replaces the sender's previous one. Its LastUpdate is the local
            // Time.time at receipt, not a time sent by the sender.
            Received[sender] = vit;
        }

        // sprite by game icon name - cached, built from everything Unity has loaded
        private Sprite GetSpriteByName(string iconName)
        {
            if (string.IsNullOrEmpty(iconName)) return null;
            // The dictionary is filled on the first call with a non-empty name, from the sprites
            // loaded at that moment.
            if (spritesByName == null)
            {
                spritesByName = new Dictionary<string, Sprite>();
                foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (s != null && !string.IsNullOrEmpty(s.name) && !spritesByName.ContainsKey(s.name)) spritesByName[s.name] = s;
            }
            return spritesByName.TryGetValue(iconName, out Sprite found) ? found : null;
        }

        // status effect icons: exact effect first, name-matched sprite as backup
        private Sprite GetEffectIcon(EffectInfo effect)
        {
            // A hash of 0 counts as no effect and never reaches the lookup.
            if (effect.Hash == 0) return null;
            // Only icons that were found get cached. A miss is looked up again on every call.
            if (effectIconCache.TryGetValue(effect.Hash, out Sprite cached)) return cached;
            // If ObjectDB is not up yet, the method returns null without caching, so a later call
            // can still succeed.
            if (ObjectDB.instance == null) return null;
            StatusEffect se = ObjectDB.instance.GetStatusEffect(effect.Hash);
            // The game's own status effect icon wins. The sprite found by name from the payload is
            // used only when the effect has no icon.
            Sprite icon = (se != null && se.m_icon != null) ? se.m_icon : GetSpriteByName(effect.IconName);
            if (icon != null)
            {
                effectIconCache[effect.Hash] = icon;
                return icon;
            }
            // HashSet.Add returns false for a key that is already present, so each missing hash is
            // logged only once.
            if (loggedMissing.Add("se:" + effect.Hash))
                Logger.LogInfo("No icon found for effect " + effect.Name + " (icon name: " + (string.IsNullOrEmpty(effect.IconName) ? "-" : effect.IconName) + ")");
            return null;
        }

        private Sprite GetFoodIcon(FoodInfo food)
        {
            Sprite s = GetSpriteByName(food.IconName);
            // Empty icon names give null without a log line. Each missing icon name is logged
            // once.
            if (s == null && !string.IsNullOrEmpty(food.IconName) && loggedMissing.Add("food:" + food.IconName))
                Logger.LogInfo("No icon found for food " + food.Name + " (icon name: " + food.IconName + ")");
            return s;
        }

        // crops a sprite out of its atlas - GUI.DrawTextureWithTexCoords works on textures, not sprites
        private static bool DrawSprite(Rect r, Sprite s)
        {
            try
            {
                // Converts the sprite's pixel rectangle in its atlas to normalised UVs. For
                // example, a 32x32 sprite at (64,0) in a 256x256 atlas gives (0.25, 0, 0.125,
                // 0.125).
                Texture2D tex = s.texture;
                Rect tr = s.textureRect;
                GUI.DrawTextureWithTexCoords(r, tex, new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height));
                return true;
            }
            catch
            {
                // Any exception gives false instead of propagating, so the caller can decide what
                // to draw instead.
                return false;
            }
        }

        // builds the GUI styles once
        private void EnsureStyles()
        {
            // textStyle serves as the marker that all styles exist. GUI.skin can only be used from
            // OnGUI, so this has to run there.
            if (textStyle != null) return;
            Font[] allFonts = Resources.FindObjectsOfTypeAll<Font>();
            // The font is matched by its exact configured name. If none matches, the log lists the
            // available font names to choose from.
            Font goodFont = allFonts.FirstOrDefault(f => f.name == fontName.Value);

            if (goodFont != null)
                Logger.LogInfo($"Using font: {goodFont.name}");
            else
                Logger.LogInfo($"Font '{fontName.Value}' not found, using default font. Available fonts: {string.Join(", ", allFonts.Select(f => f.name).Distinct().ToArray())}");

            textStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13, alignment = TextAnchor.MiddleLeft, wordWrap = false
            };
            textStyle.padding = new RectOffset(0, 0, 0, 0);
            textStyle.margin = new RectOffset(0, 0, 0, 0);
            if (goodFont != null) textStyle.font = goodFont;
            textStyle.normal.textColor = Color.white;
            // Every label style derives from textStyle, directly or through another style, so all
            // of them share its font, zero padding and zero margin. Each derived style has to be
            // built after its source.
            nameStyle = new GUIStyle(textStyle) { fontSize = 13, fontStyle = FontStyle.Bold };
            nameStyle.normal.textColor = new Color(1f, 0.85f, 0.5f);
            nameLowStyle = new GUIStyle(nameStyle);
            nameLowStyle.normal.textColor = LowHealthRed;
            nameDeadStyle = new GUIStyle(nameStyle);
            nameDeadStyle.normal.textColor = new Color(0.55f, 0.55f, 0.55f);
            // Right-aligned copy of the base text style.
            rightStyle = new GUIStyle(textStyle) { alignment = TextAnchor.MiddleRight };
            // smaller, grey: secondary info next to the primary player data
            distanceStyle = new GUIStyle(textStyle)
                { fontSize = 11, alignment = TextAnchor.MiddleRight };
            distanceStyle.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
            // state name on the name line - gold, italic, smaller than the player name
            stateStyle = new GUIStyle(distanceStyle) { fontStyle = FontStyle.Italic };
            stateStyle.normal.textColor = new Color(Gold.r, Gold.g, Gold.b, 0.9f);
            // text on the bars
            barTextStyle = new GUIStyle(textStyle) { fontSize = 11, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow };
            // A black copy of the bar text style, used for shadow text.
            barShadowStyle = new GUIStyle(barTextStyle);
            barShadowStyle.normal.textColor = Color.black;
            // effect names - the wrapping code probes sizes with this style
            effectNameStyle = new GUIStyle(textStyle)
            {
                fontSize = EffectNameFontSize, alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Overflow
            };
            effectNameStyle.padding = new RectOffset(0, 0, 0, 0);
            effectNameStyle.margin = new RectOffset(0, 0, 0, 0);
            effectTimeStyle = new GUIStyle(textStyle)
            {
                fontSize = 11, alignment = TextAnchor.UpperCenter, wordWrap = false, clipping = TextClipping.Overflow
            };
            // Clip: FitLine already truncates with "…" when the text needs it
            lineStyle = new GUIStyle(textStyle) { wordWrap = false, clipping = TextClipping.Clip };
            // The menu window and the buttons are based on the default skin's window and button.
            // SliceBorder sets their nine-slice borders.
            menuWindowStyle = new GUIStyle(GUI.skin.window)
                { fontSize = 15, fontStyle = FontStyle.Bold, border = SliceBorder() };
            if (goodFont != null) menuWindowStyle.font = goodFont;
            menuWindowStyle.normal.textColor = Gold;
            menuWindowStyle.onNormal.textColor = Gold;
            menuWindowStyle.focused.textColor = Gold;
            menuWindowStyle.onFocused.textColor = Gold;
            // snug padding
            menuWindowStyle.padding = new RectOffset(0, 0, 0, 0);
            menuWindowStyle.contentOffset = Vector2.zero;
            menuWindowStyle.alignment = TextAnchor.UpperCenter;
            menuLabelStyle = new GUIStyle(textStyle) { wordWrap = true, clipping = TextClipping.Clip };
            menuHeaderStyle = new GUIStyle(nameStyle) { fontSize = 15 };
            menuHeaderStyle.normal.textColor = HeaderGold;
            menuTitleStyle = new GUIStyle(nameStyle) { alignment = TextAnchor.MiddleLeft };
            menuTitleStyle.normal.textColor = HeaderGold;
            menuButtonStyle = new GUIStyle(GUI.skin.button)
                { fontSize = 12, border = SliceBorder(), alignment = TextAnchor.MiddleCenter };
            menuButtonStyle.padding = new RectOffset(0, 0, 0, 0);
            menuButtonStyle.margin = new RectOffset(0, 0, 0, 0);
            if (goodFont != null) menuButtonStyle.font = goodFont;
            // palette mirrors the inventory UI - dark wood fill, gold hairline, gold text
            Texture2D MakeState(Color fill, Color border)
            {
                Texture2D t = MakeRoundedTexture(fill, border);
                return t;
            }
            // Three background textures cover every button state. The "on" variants reuse the same
            // textures, so toggled and untoggled buttons look the same.
            Texture2D mkNormal = MakeState(new Color(0.2f, 0.15f, 0.1f, 0.95f), new Color(0.6f, 0.46f, 0.25f, 0.9f));
            Texture2D mkHover = MakeState(new Color(0.32f, 0.24f, 0.14f, 0.97f), new Color(0.95f, 0.75f, 0.4f, 1f));
            Texture2D mkActive = MakeState(new Color(0.12f, 0.09f, 0.06f, 0.97f), new Color(0.95f, 0.75f, 0.4f, 1f));
            Color btnText = ButtonText;
            Color btnHover = ButtonTextHover;
            menuButtonStyle.normal.background = mkNormal;
            menuButtonStyle.onNormal.background = mkNormal;
            menuButtonStyle.focused.background = mkNormal;
            menuButtonStyle.onFocused.background = mkNormal;
            menuButtonStyle.hover.background = mkHover;
            menuButtonStyle.onHover.background = mkHover;
            menuButtonStyle.active.background = mkActive;
            menuButtonStyle.onActive.background = mkActive;
            menuButtonStyle.normal.textColor = btnText;
            menuButtonStyle.onNormal.textColor = btnText;
            menuButtonStyle.focused.textColor = btnText;
            menuButtonStyle.onFocused.textColor = btnText;
            menuButtonStyle.hover.textColor = btnHover;
            menuButtonStyle.onHover.textColor = btnHover;
            menuButtonStyle.active.textColor = btnHover;
            menuButtonStyle.onActive.textColor = btnHover;
            // the collapse toggle stands out from the other buttons - bold +/- glyph
            collapseButtonStyle = new GUIStyle(menuButtonStyle) { fontSize = 15, fontStyle = FontStyle.Bold };
        }


        // localized string - returns the token itself while Localization is not up yet
        private static string L(string token)
        {
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        // line height of the name font at the given size
        private float NameLineHeight(int size)
        {
            // Measures "Ag" so the height covers both ascenders and descenders, rounds up, and
            // restores the previous size for other callers.
            int before = effectNameStyle.fontSize;
            effectNameStyle.fontSize = size;
            float h = Mathf.Ceil(effectNameStyle.CalcSize(new GUIContent("Ag")).y);
            effectNameStyle.fontSize = before;
            return h;
        }

        /// <summary>
        /// Measures at whatever fontSize effectNameStyle has at the moment. WrapName sets the size
        /// before it calls this.
        /// </summary>
        private float NameWidth(string text)
        {
            return effectNameStyle.CalcSize(new GUIContent(text)).x;
        }

        // greedy word wrap at one font size - each line fits inside width * 0.95, null
        // when a word is too wide or maxLines are not enough
        private string[] WrapName(string text, float width, int size, int maxLines)
        {
            // The width in the key is rounded to 0.1, so 120.04 and 120.01 share the entry
            // "120.0". Failed wraps are cached as null too.
            string key = text + "|" + width.ToString("0.0", CultureInfo.InvariantCulture) + "|" + size + "|" + maxLines;
            if (wrappedNames.TryGetValue(key, out string[] known)) return known;
            int before = effectNameStyle.fontSize;
            effectNameStyle.fontSize = size;
            float limit = width * 0.95f;
            var lines = new List<string>();
            string cur = "";
            bool ok = true;
            // Splits on spaces and drops empty pieces, so repeated spaces collapse. Empty text
            // gives an empty array, not null.
            foreach (string word in text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Words are never broken, so a single word wider than the limit makes the whole
                // wrap fail.
                if (NameWidth(word) > limit) { ok = false; break; }
                string cand = cur.Length == 0 ? word : cur + " " + word;
                // Greedy fill. With width 100 the limit is 95, so "Rested Bonus" measuring 110 px
                // becomes "Rested" and "Bonus".
                if (NameWidth(cand) <= limit) cur = cand;
                else { lines.Add(cur); cur = word; }
            }
            if (cur.Length > 0) lines.Add(cur);
            if (lines.Count > maxLines) ok = false;
            effectNameStyle.fontSize = before;
            string[] result = ok ? lines.ToArray() : null;
            wrappedNames[key] = result;
            return result;
        }

        // biggest size the name still fits into maxLines at, 0 when even the minimum size is not enough
        private int NameFontSize(string text, float width, int maxLines)
        {
            // The minimum size is clamped between 6 and EffectNameFontSize, so a misconfigured
            // value cannot push the search outside that range.
            int min = Mathf.Clamp(effectNameMinFontSize.Value, 6, EffectNameFontSize);
            string key = text + "|" + width.ToString("0.0", CultureInfo.InvariantCulture) + "|" + maxLines + "|" + min;
            if (nameFontSizes.TryGetValue(key, out int known)) return known;
            int result = 0;
            // Tries sizes from the largest down, and the first one that wraps wins. For example,
            // with 12 and a minimum of 8 it tries 12, 11, 10, 9 and 8, and returns 0 if none of
            // them fit.
            for (int s = EffectNameFontSize; s >= min; s--)
                if (WrapName(text, width, s, maxLines) != null) { result = s; break; }
            nameFontSizes[key] = result;
            return result;
        }

        // the name wrapped at the given size - still too long gets cut with a trailing "…"
        private string[] NameLines(string text, float width, int size, int maxLines)
        {
            string[] lines = WrapName(text, width, size, maxLines);
            if (lines != null) return lines;
            // Removes one character at a time from the end, trims trailing spaces and appends "…"
            // until the wrap succeeds. At worst the result is "…" alone.
            for (int n = text.Length - 1; n > 1; n--)
            {
                lines = WrapName(text.Substring(0, n).TrimEnd() + "…", width, size, maxLines);
                if (lines != null) return lines;
            }
            return new[] { "…" };
        }

        // one-line fit: the biggest size down to 9px that holds the text, otherwise the
        // text cut with a "…" at 9px
        private KeyValuePair<string, int> FitLine(string text, float width)
        {
            // The starting size comes from textStyle, which EnsureStyles sets to 13.
            int baseSize = textStyle.fontSize;
            string key = text + "|" + width.ToString("0.0", CultureInfo.InvariantCulture);
            if (fittedLines.TryGetValue(key, out KeyValuePair<string, int> cached)) return cached;
            int before = lineStyle.fontSize;
            float limit = width * 0.95f;
            KeyValuePair<string, int> result = new KeyValuePair<string, int>(text, baseSize);
            bool ok = false;
            // Tries from the base size down to 9 px, keeping the full text at the first size that
            // fits within 95% of the width.
            for (int s = baseSize; s >= 9; s--)
            {
                lineStyle.fontSize = s;
                if (lineStyle.CalcSize(new GUIContent(text)).x <= limit) { result = new KeyValuePair<string, int>(text, s); ok = true; break; }
            }
            if (!ok)
            {
                // even 9px does not fit - cut the text until the clipped version fits
                lineStyle.fontSize = MinLineFontSize;
                string cut = "…";
                // Shortens the text one character at a time, the same way NameLines does, and
                // keeps the first "…" version that fits.
                for (int n = text.Length - 1; n > 1; n--)
                {
                    string candidate = text.Substring(0, n).TrimEnd() + "…";
                    if (lineStyle.CalcSize(new GUIContent(candidate)).x <= limit) { cut = candidate; break; }
                }
                result = new KeyValuePair<string, int>(cut, 9);
            }
            // Restores the previous size, because lineStyle is shared with DrawLine.
            lineStyle.fontSize = before;
            fittedLines[key] = result;
            return result;
        }

        private void DrawLine(Rect r, string text)
        {
            // Draws at the size FitLine chose and then restores lineStyle's size.
            KeyValuePair<string, int> fit = FitLine(text, r.width);
            int before = lineStyle.fontSize;
            lineStyle.fontSize = fit.Value;
            GUI.Label(r, fit.Key, lineStyle);
            lineStyle.fontSize = before;
        }

        // countdown as m:ss; FormatFoodTime gives whole minutes or seconds
        private static string FormatTime(float seconds)
        {
            // ceil, not floor: a cooldown that is still running never shows 0:00
            int s = Mathf.CeilToInt(Mathf.Max(0f, seconds));
            // For example, 61.2 s rounds up to 62 and shows "1:02", and 0.3 s shows "0:01".
            // Negative input shows "0:00".
            return (s / 60) + ":" + (s % 60).ToString("00");
        }
        private static string FormatFoodTime(float seconds)
        {
            // From 60 s on, minutes are rounded up, so 61 s shows "2m". Below that, seconds are
            // rounded up, so 59.5 s shows "60s".
            return seconds >= 60f
                ? (Mathf.CeilToInt(seconds / 60f).ToString() + "m") : (Mathf.CeilToInt(Mathf.Max(0f, seconds)).ToString() + "s");
        }
        private static string BarText(float cur, float max)
        {
            // Both values are rounded up, so 12.3 of 50 shows "13 / 50".
            return Mathf.Ceil(cur) + " / " + Mathf.Ceil(max);
        }

        // true unless the distance style is Compass
        private bool DistanceArrow { get { return distanceStyleSetting.Value != "Compass"; } }

        // left-aligned bold distance style, tinted with the configured color
        private GUIStyle DistanceLeftStyle()
        {
            // Built once and lazily. The colour is set again on every call, so a changed config
            // value takes effect straight away.
            if (distanceLeftStyle == null)
                distanceLeftStyle = new GUIStyle(distanceStyle) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
            distanceLeftStyle.normal.textColor = distanceColor.Value;
            return distanceLeftStyle;
        }

        private string DistanceText(Vector3 target)
        {
            // Only the horizontal distance counts, because y is zeroed. Anything under 1 m gives
            // an empty string.
            Vector3 d = target - Player.m_localPlayer.transform.position;
            d.y = 0;
            float m = d.magnitude;
            if (m < 1f) return "";
            if (distanceStyleSetting.Value == "Arrow") return Mathf.RoundToInt(m) + "m";
            // Atan2(x, z) is 0 along +z and grows clockwise towards +x. Negative angles are moved
            // into 0..360.
            float angle = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            if (angle < 0) angle += 360f;
            // Eight 45° sectors, each centred on a direction. For example, 350° gives 7.78, which
            // rounds to 8, and 8 modulo 8 is index 0, the same sector as 0°.
            int dir = Mathf.RoundToInt(angle / 45f) % 8;
            string[] names = CompassDirections();
            return Mathf.RoundToInt(m) + "m " + names[dir];
        }

        // degrees from the camera's heading to the target, -180..180 - feeds the arrow glyph
        private static float RelativeBearing(Vector3 target)
        {
            Vector3 d = target - Player.m_localPlayer.transform.position;
            // The target's heading on the same 0°-along-+z scale. Height differences play no part
            // in it.
            float angle = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            Camera cam = Camera.main;
            // The heading comes from the main camera, or from the player when there is no main
            // camera. DeltaAngle keeps the result in -180..180, and positive values mean the
            // target lies clockwise, to the right, of that heading.
            return Mathf.DeltaAngle(cam != null ? cam.transform.eulerAngles.y : Player.m_localPlayer.transform.eulerAngles.y, angle);
        }

        // one pre-rendered arrow rotated by angle degrees, cached per 5 degree step
        private Texture2D GetArrow(float angle)
        {
            // Repeat moves any angle into 0..360 and rounding picks the nearest 5° step. The
            // modulo folds a rounded 360 back to step 0. For example, -10° becomes 350° and step
            // 70.
            int step = Mathf.RoundToInt(Mathf.Repeat(angle, 360f) / 5f) % ArrowSteps;
            if (arrowTextures[step] != null) return arrowTextures[step];
            // The negative angle undoes the rotation, so each pixel can be tested against the
            // unrotated arrow shape.
            float rot = -step * 5f * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rot), sin = Mathf.Sin(rot);
            Texture2D tex = new Texture2D(24, 24, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the texture alive across scene loads. It is also recorded in
            // uiTextures.
            tex.hideFlags = HideFlags.HideAndDontSave;
            Color[] px = new Color[24 * 24];
            for (int y = 0; y < 24; y++)
                for (int x = 0; x < 24; x++)
                {
                    // 3x3 supersampling: alpha is the share of the nine samples inside the shape,
                    // so 5 hits give about 0.56. This smooths the edges.
                    int hits = 0;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                        {
                            // subpixel coordinates relative to bitmap center, +-0.5
                            float px2 = (x + (sx + 0.5f) / 3f) / 24f - 0.5f;
                            float py = (y + (sy + 0.5f) / 3f) / 24f - 0.5f;
                            // back to the unrotated shape
                            float rx = px2 * cos - py * sin;
                            float ry = px2 * sin + py * cos + 0.5f;
                            // triangle narrowing towards the tip
                            float width = 0.42f * (1f - ry);
                            float halfW = 0.22f - Mathf.Abs(rx) * 0.45f;
                            if (Mathf.Abs(rx) <= width && ry >= 0.06f && ry >= halfW) hits++;
                        }
                    px[y * 24 + x] = new Color(1, 1, 1, hits / 9f);
                }
            // Only the alpha varies and the colour is white, so GUI.color can tint the arrow when
            // it is drawn.
            tex.SetPixels(px);
            tex.Apply();
            uiTextures.Add(tex);
            arrowTextures[step] = tex;
            return tex;
        }

        // arrow glyph tinted with the given color, drawn on repaint only
        private void DrawDistanceArrow(Rect r, float angle, Color color)
        {
            // Draws on repaint events only. GUI.color is restored afterwards so later controls are
            // not tinted.
            if (Event.current.type != EventType.Repaint) return;
            Color save = GUI.color;
            GUI.color = Fd(color);
            GUI.DrawTexture(r, GetArrow(angle));
            GUI.color = save;
        }

        // panel scale relative to a 1080p screen, at least 0.5
        private float EffectiveScale()
        {
            // For example, scale 1 gives 1.33 on a 1440-pixel-high screen and 0.67 at 720. Scale
            // 0.4 at 1080 would give 0.4, but the floor raises it to 0.5.
            return Mathf.Max(0.5f, panelScale.Value * Screen.height / 1080f);
        }
    }
}
