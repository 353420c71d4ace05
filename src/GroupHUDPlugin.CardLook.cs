/*
 * Draws the group overlay and its support for the local player: ping markers in the world or as
 * arrows on the screen edge, a party chat command, and a demo mode that fills the shared Received
 * table with fake members. It also places minimap pins for group members, colours their names
 * above heads, and paints the rounded card backgrounds. Vitals per peer in Received drive the
 * demo, pins and name colours alike. Styles, textures, parsed colours and the inventory background
 * image are each built on first use and cached in fields, then rebuilt only when their inputs
 * change.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        private void DrawPings()
        {
            // Only the Repaint event draws. Layout and input events return here, so nothing is
            // counted or drawn twice per frame.
            if (pings.Count == 0 || Event.current.type != EventType.Repaint) return;
            if (LargeMapOpen()) return;                // the map pin is visible there anyway
            Camera cam = Camera.main;
            Player own = Player.m_localPlayer;
            if (cam == null || own == null) return;
            EnsureStyles();
            // pingStyle and pingShadow are created once from nameStyle, which is why EnsureStyles
            // must run first. DrawPingText changes their font size and colour on every call.
            if (pingStyle == null)
            {
                pingStyle = new GUIStyle(nameStyle)
                {
                    fontSize = 15,
                    alignment = TextAnchor.UpperCenter,
                    wordWrap = false
                };
                pingShadow = new GUIStyle(pingStyle);
                pingShadow.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
            }
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            // Everything below is laid out in a virtual space 1080 units high. For example, a
            // 2160-pixel-high screen gives ui = 2, and a 1920x1080 screen gives ui = 1 with vw =
            // 1920 and vh = 1080. The 0.5 floor stops very small windows from shrinking the text
            // further.
            float ui = Mathf.Max(0.5f, Screen.height / 1080f);     // same scale as the HUD
            // Screen positions are divided by ui when the matrix is set, so every later rectangle
            // is given in virtual units.
            GUI.matrix = Matrix4x4.Scale(new Vector3(ui, ui, 1f));
            float vw = Screen.width / ui;
            float vh = Screen.height / ui;
            Sprite sprite = PingSprite();
            foreach (PingMark mark in pings.Values)
            {
                Color col = PingColor(mark);
                float age = Time.time - mark.Created;
                // The marker fades out over the last 0.6 s before mark.Until. For example, with
                // 0.3 s left the alpha is 0.5, and once Until has passed it is 0.
                float alpha = Mathf.Clamp01((mark.Until - Time.time) / 0.6f);
                float dist = Vector3.Distance(own.transform.position, mark.Pos);
                int meters = Mathf.RoundToInt(dist);
                string label = PingLabel(mark);
                // The top line is the ping's label, or the sender when the label is empty. The
                // second line reads like "42 m · Name", or just "42 m" when there is no label, so
                // the sender is never shown twice.
                string short_ = label.Length > 0 ? label : mark.From;
                string full = meters + " m" + (label.Length > 0 ? " · " + mark.From : "");
                Vector3 vp = cam.WorldToViewportPoint(mark.Pos);
                // A point counts as on screen only when it is in front of the camera (z > 0) and
                // inside a margin of 3% at the sides and 5% at top and bottom. Points near the
                // border get the edge arrow instead.
                bool inView = vp.z > 0f && vp.x > 0.03f && vp.x < 0.97f
                           && vp.y > 0.05f && vp.y < 0.95f;
                if (inView)
                {
                    // Viewport y grows upwards but GUI y grows downwards, so y is flipped.
                    Vector2 p = new Vector2(vp.x * vw, (1f - vp.y) * vh);
                    // During the first second the icon bounces. For example, at age 0.13 the sine
                    // is about 1, so pulse is about 1 + 0.6 * 0.87 = 1.52 and the icon is about 40
                    // units instead of 26. From one second on, pulse stays at 1.
                    float pulse = age < 1f ? 1f + 0.6f * (1f - age) * Mathf.Abs(Mathf.Sin(age * 12f)) : 1f;
                    float size = 26f * pulse;
                    Rect r = new Rect(p.x - size / 2f, p.y - size, size, size);  // image bottom = location
                    GUI.color = new Color(col.r, col.g, col.b, alpha);
                    // DrawSprite can fail as well as the sprite being missing. Either way the
                    // diamond is drawn instead, in the same tinted colour.
                    if (sprite == null || !DrawSprite(r, sprite))
                    {
                        DrawPingDiamond(r);                // fallback if loading failed
                    }
                    DrawPingText(new Rect(p.x - 150f, r.yMax + 1f, 300f, 20f), short_, col, alpha, 15);
                    DrawPingText(new Rect(p.x - 150f, r.yMax + 19f, 300f, 18f), full, Color.white, alpha * 0.9f, 13);
                }
                else
                {
                    // outside the field of view: arrow on the screen edge
                    Vector2 d = new Vector2(vp.x - 0.5f, vp.y - 0.5f);         // behind the camera: mirrored
                    // Viewport coordinates of a point behind the camera come out inverted, so the
                    // direction is flipped to point the arrow the right way.
                    if (vp.z < 0f) d = -d;
                    // A direction of almost zero length cannot be normalised, so it defaults to
                    // straight down.
                    if (d.sqrMagnitude < 0.0001f) d = new Vector2(0f, -1f);
                    // Atan2(x, y) gives 0 degrees when pointing up and grows clockwise. GetArrow
                    // receives the negated value.
                    float angle = Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;

                    Vector2 dir = d.normalized;
                    float hw = vw / 2f - 50f, hh = vh / 2f - 60f;    // a bit safe INSIDE the edge
                    // k scales the direction until it first meets the inset rectangle. For
                    // example, with vw = 1920 and vh = 1080, hw is 910 and hh is 480. For dir =
                    // (1, 0), k = min(910, 480 / 0.0001) = 910, which puts the arrow at (1870,
                    // 540). The 0.0001 floor avoids dividing by zero on a pure horizontal or
                    // vertical direction.
                    float k = Mathf.Min(hw / Mathf.Max(0.0001f, Mathf.Abs(dir.x)),
                                        hh / Mathf.Max(0.0001f, Mathf.Abs(dir.y)));
                    Vector2 q = new Vector2(vw / 2f + dir.x * k, vh / 2f - dir.y * k);
                    Rect r = new Rect(q.x - 14f, q.y - 14f, 28f, 28f);
                    GUI.color = new Color(col.r, col.g, col.b, alpha);
                    GUI.DrawTexture(r, GetArrow(-angle));
                    DrawPingText(new Rect(q.x - 120f, r.yMax, 240f, 18f), short_ + " · " + meters + " m", col, alpha, 13);
                }
            }
            // The colour and the scaling matrix are restored so the GUI code that draws after this
            // is not tinted or scaled.
            GUI.color = oldColor;
            GUI.matrix = oldMatrix;
        }

        private void DrawPingText(Rect r, string text, Color col, float alpha, int size)
        {
            // Both styles are shared by every ping, so the size is set again on each call.
            pingStyle.fontSize = size;
            pingShadow.fontSize = size;
            // GUI.color is white here so that only the alpha fades. The real colour comes from the
            // style's text colour, which leaves the shadow black.
            GUI.color = new Color(1f, 1f, 1f, alpha);
            // The black copy is drawn first, one unit down and to the right, so the coloured text
            // on top gets a drop shadow.
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, pingShadow);
            pingStyle.normal.textColor = col;
            GUI.Label(r, text, pingStyle);
        }

        // square turned into a diamond – only as a fallback without a sprite
        private static void DrawPingDiamond(Rect r)
        {
            Matrix4x4 old = GUI.matrix;
            Vector2 c = r.center;
            // RotateAroundPivot multiplies into the current GUI.matrix, so the UI scaling set by
            // DrawPings still applies inside the rotation.
            GUIUtility.RotateAroundPivot(45f, c);
            // The square is 55% of the rectangle's width, so its corners stay roughly inside the
            // rectangle once it is turned 45 degrees.
            float side = r.width * 0.55f;
            GUI.DrawTexture(new Rect(c.x - side / 2f, c.y - side / 2f, side, side), Texture2D.whiteTexture);
            GUI.matrix = old;
        }
        // party chat to the group members only (goes out only on demand, not every frame)
        private void OnGroupChatCommand(Terminal.ConsoleEventArgs args)
        {
            // A missing argument counts as empty text, so a bare command only prints the usage
            // hint.
            string text = (args.ArgsAll ?? "").Trim();
            Terminal t = args.Context;
            if (text.Length == 0) { Reply(t, T("Gruppen-Chat: /p <Nachricht>", "Group chat: /p <message>")); return; }
            if (group == null) { Reply(t, T("Du bist in keiner Gruppe. Einladen: /group invite <Name>", "You are not in a group. Invite: /group invite <name>")); return; }
            // Long messages are cut to GroupChatMaxLength before sending. Only the sender's name
            // goes through Clean; the message text is appended as it is after the "CHAT|name|"
            // prefix.
            if (text.Length > GroupChatMaxLength) text = text.Substring(0, GroupChatMaxLength);

            long own = Own;
            foreach (GroupMember m in group.Members)
            {
                // The message goes once to each group member except the local peer. The sender's
                // own copy is shown locally below instead of being sent to itself.
                if (m.Peer == own) continue;
                SendGroup(m.Peer, "CHAT|" + Clean(OwnName()) + "|" + text);
            }
            ShowGroupChat(OwnName(), text);      // also in my own chat
        }

        // mini bubble above the card if someone chatted RECENTLY (auto-off after 10 s)
        private bool CardChat(string name, out string text)
        {
            text = "";
            KeyValuePair<string, float> b;
            // Returns false when this name has never chatted, or when its last message is older
            // than ChatOnCardSeconds. The stored pair holds the text and the Time.time at which it
            // arrived.
            if (!chatOnCard.TryGetValue(name, out b) || Time.time - b.Value > ChatOnCardSeconds) return false;
            text = b.Key;
            return true;
        }

        // style shared by all cards so the text one is not rebuilt on every call
        private GUIStyle ChatCardStyle()
        {
            // The style is rebuilt only when it does not exist yet or when textStyle has been
            // replaced by a different object. The colour is set again on every call so a change to
            // groupColor shows up at once.
            if (chatCardStyle == null || chatCardBase != textStyle)
            {
                chatCardBase = textStyle;
                chatCardStyle = new GUIStyle(textStyle)
                {
                    wordWrap = true,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.UpperLeft
                };
            }
            chatCardStyle.normal.textColor = groupColor.Value;
            return chatCardStyle;
        }

        private void ShowGroupChat(string from, string text)
        {
            // Incoming text is capped again here, because this method is also fed from outside the
            // local command.
            if (text.Length > GroupChatMaxLength) text = text.Substring(0, GroupChatMaxLength);
            text = text.Replace("<", "‹").Replace(">", "›");     // not a markup for the Chat
            // The card bubble keeps at most 89 characters. Text longer than 90 becomes its first
            // 88 characters plus an ellipsis. The entry is stored before the Chat.instance check,
            // so the bubble still appears when there is no chat window. A newer message from the
            // same name replaces the older one.
            chatOnCard[from] = new KeyValuePair<string, float>(text.Length > 90 ? text.Substring(0, 88) + "…" : text, Time.time);
            if (Chat.instance == null) return;
            string hex = ColorUtility.ToHtmlStringRGB(groupColor.Value);
            // The group tag and message are wrapped in a rich-text colour tag using the configured
            // group colour. The angle brackets replaced above keep the message from closing or
            // opening tags of its own.
            Chat.instance.AddString("<color=#" + hex + ">[" + T("Gruppe", "Group") + "] " + from + ": " + text + "</color>");
        }

        // start the demo with n fake members
        private void SetDemo(int n)
        {
            // Data is cleared for every demo slot, not only the first n. This way, lowering the
            // count also removes the stale cards of the slots that are no longer used. Demo peer
            // ids count down from DemoPeerBase.
            for (int i = 0; i < DemoNames.Length; i++)
            {
                Received.Remove(DemoPeerBase - i);         // clear earlier demo data
                cardWatch.Remove(DemoNames[i]);
                waitingSince.Remove(DemoPeerBase - i);
            }
            // if a visibility menu is open, brand-new cards would otherwise stay hidden
            foreach (string n2 in DemoNames) NameListSet(hiddenCards, n2, false);
            demoCount = n;
            demoStart = Time.time;
            nextSend = 0f;                                 // immediately put the cards in the right place
        }

        // food and effects for the demo – fished from the ObjectDB
        private void EnsureDemoKit()
        {
            // The kit is built only once and only after ObjectDB exists. Until then demoFoods
            // stays null, which FillDemoKit takes to mean there is no kit.
            if (demoFoods != null || ObjectDB.instance == null) return;
            demoFoods = new List<DemoFood>();
            demoEffects = new Dictionary<string, StatusEffect>();
            foreach (string prefab in DemoFoodPrefabs)
            {
                // Each prefab has its own try block, so one broken item skips only itself. Items
                // without a positive burn time are not food and are skipped.
                try
                {
                    GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                    ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                    ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
                    if (s.m_foodBurnTime <= 0f) continue;
                    demoFoods.Add(new DemoFood
                    {
                        Name = s.m_name,
                        Burn = s.m_foodBurnTime,
                        Icon = s.m_icons != null && s.m_icons.Length > 0 && s.m_icons[0] != null ? s.m_icons[0].name : ""
                    });
                }
                catch { }
            }
            try
            {
                foreach (StatusEffect s in ObjectDB.instance.m_StatusEffects)
                {
                    // When several status effects share a name, the first one is kept.
                    if (s != null && !string.IsNullOrEmpty(s.name) && !demoEffects.ContainsKey(s.name))
                        demoEffects[s.name] = s;
                }
            }
            catch { }
            Logger.LogInfo("Demo: " + demoFoods.Count + " foods, " + demoEffects.Count + " effects available.");
        }

        // for demo member i at demo time t: the wished effects, food and cd from the REAL SE objects
        private void FillDemoKit(Vitals v, int i, float t, bool foodRunsOut, bool debuffs)
        {
            EnsureDemoKit();
            // Without ObjectDB the member keeps the foods and effects it received from OnVitals.
            if (demoFoods == null) return;

            if (demoFoods.Count > 0)
            {
                v.Foods.Clear();
                for (int k = 0; k < 3; k++)
                {
                    // Each member gets three consecutive foods from the list, rotating through it.
                    // For example, with 5 foods, member 1 gets indexes 3, 4 and 0.
                    DemoFood src = demoFoods[(i * 3 + k) % demoFoods.Count];
                    // In run-out mode the time falls across a 60 s cycle. For example, at t = 45
                    // and k = 0 it is 55 - 15 * 1.6 = 31 s, and at t = 59 it is about 8.6 s, never
                    // below 5. Otherwise it is a sawtooth below a share of the real burn time. For
                    // example, with Burn = 1200 and k = 0 it moves between 540 and 1140. Time is
                    // never less than 1.
                    float left = foodRunsOut
                        ? Mathf.Max(5f, 55f + 20f * k - (Mathf.Repeat(t, 60f) - 30f) * 1.6f)
                        : src.Burn * (0.95f - 0.25f * k) - Mathf.Repeat(t * 3f + 200f * i, src.Burn * 0.5f);
                    v.Foods.Add(new FoodInfo
                    {
                        Name = src.Name, Time = Mathf.Max(1f, left), BurnTime = src.Burn, IconName = src.Icon
                    });
                }
            }

            v.Effects.Clear();
            string[] set = DemoEffectSets[i % DemoEffectSets.Length];
            // Members show 4, 5 or 6 effects, depending on i % 3. The effect set is chosen by i,
            // and entries that are missing from ObjectDB are skipped without counting.
            int count = 4 + i % 3;
            for (int k = 0; k < set.Length && v.Effects.Count < count; k++)
            {
                StatusEffect prefab;
                if (!demoEffects.TryGetValue(set[k], out prefab) || prefab == null || string.IsNullOrEmpty(prefab.m_name)) continue;
                bool bad = IsDebuff(prefab);
                if (bad && !debuffs) continue;                     // debuffs only when asked for
                // Effects whose prefab name starts with "GP_" become the guardian power instead of
                // a normal effect and do not count towards the total. Its cooldown runs from 600
                // down to 0 over 120 s of demo time, then stays at 0 for 60 s, on a 180 s cycle.
                if (prefab.name.StartsWith("GP_"))
                {
                    v.GuardianName = prefab.m_name;
                    v.GuardianCooldown = Mathf.Max(0f, 600f - Mathf.Repeat(t * 5f, 900f));
                    continue;
                }
                float ttl = prefab.m_ttl > 0f ? prefab.m_ttl : 0f;
                // The offsets 37 per effect and 11 per member keep timers from ticking in step.
                // Effects with no ttl report 0 remaining.
                float rem = ttl > 0f ? ttl - Mathf.Repeat(t + 37f * k + 11f * i, ttl) : 0f;
                v.Effects.Add(new EffectInfo
                {
                    Name = prefab.m_name, Hash = prefab.NameHash(), Remaining = rem, Ttl = ttl,
                    IconName = prefab.m_icon != null ? prefab.m_icon.name : "", Debuff = bad
                });
            }
        }

        private void UpdateDemo(string payload)
        {
            Player own = Player.m_localPlayer;
            if (own == null) return;
            float t = Time.time - demoStart;
            for (int i = 0; i < demoCount; i++)
            {
                long peer = DemoPeerBase - i;
                // Each fake peer first receives the local player's own vitals payload, which
                // creates or refreshes its Received entry. The fields below then overwrite the
                // parts that should differ.
                OnVitals(peer, payload);
                Vitals v;
                if (!Received.TryGetValue(peer, out v)) continue;
                // Baseline health swings between 70% and 100%. Even-numbered members show the
                // Action state.
                float hf = 0.85f + 0.15f * Mathf.Sin(t * 0.3f + i);
                PlayerState st = i % 2 == 0 ? PlayerState.Action : PlayerState.None;
                // Members stand 6 units apart in radius, starting at 6 units for member 0.
                float dist = 6f + 5f * i;
                bool swims = false;
                bool debuffs = false;
                switch (i % 5)
                {
                    case 1: // health drops in combat for 20 s, then recovers
                        // The +30 offset starts member 1 late in its cycle, so it begins at full
                        // health. In each 60 s cycle, health falls from 100% to 12% over 20 s,
                        // then climbs back over 30 s, then holds full for 10 s.
                        float cd = Mathf.Repeat(t + 30f, 60f);
                        if (cd < 20f) { hf = Mathf.Lerp(1f, 0.12f, cd / 20f); st = PlayerState.Combat; debuffs = true; }
                        else hf = Mathf.Lerp(0.12f, 1f, Mathf.Clamp01((cd - 20f) / 30f));
                        break;
                    case 2: // comes and goes every 70 s, becomes OFFLINE (red X) during the hole
                        // In each 70 s cycle, health fades over 15 s, sits at 0 for 10 s, and then
                        // recovers over 30 s. Zero health also makes UpdatePins drop the pin and
                        // marks the name above the head as dead.
                        float ph = Mathf.Repeat(t + 50f, 70f);
                        if (ph < 15f) { hf = Mathf.Lerp(0.6f, 0.05f, ph / 15f); st = PlayerState.Fighting; } // fighting while fading away
                        else if (ph < 25f) { hf = 0f; st = PlayerState.None; }      // gone (away)
                        else { hf = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01((ph - 25f) / 30f)); st = PlayerState.None; } // rejoins
                        break;
                    case 3: // far away, sitting
                        // Distance swings between 330 and 370 units, which keeps the member far
                        // away.
                        dist = 350f + 20f * Mathf.Sin(t * 0.1f);
                        st = PlayerState.Sitting;
                        break;
                    case 4: // swims through the whole demo; food runs out and debuffs show in the second half of each minute
                        float swim = Mathf.Repeat(t, 60f);
                        st = PlayerState.Swimming;
                        if (swim >= 30f) { swims = true; debuffs = true; }
                        break;
                }
                // This runs after the switch so that the food run-out and debuff flags chosen per
                // case reach the kit.
                FillDemoKit(v, i, t, swims, debuffs);              // CHANGING food AND effects – PLUS the guardian stone
                // Clamp01 keeps health within 0..MaxHealth, whatever the cycle above produced.
                v.Health = v.MaxHealth * Mathf.Clamp01(hf);
                v.Stamina = v.MaxStamina * (0.35f + 0.65f * Mathf.Abs(Mathf.Sin(t * 0.4f + i * 0.9f)));
                v.State = (int)st;
                v.Emote = "";                              // the DEMO no longer uses emotes at all
                float a = i * 1.3f + t * 0.02f;
                // Members sit on a circle around the local player, spaced 1.3 rad apart. The
                // circle slowly turns at 0.02 rad per second.
                v.Position = own.transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * dist;
                v.HasPosition = true;
            }
        }

        private void PrintGroup(Terminal t)
        {
            // Prints a header such as "Group (3/MaxSize):" and then one line per member, marking
            // the member whose peer equals group.Leader.
            if (group == null) { Reply(t, T("Du bist in keiner Gruppe. Einladen: /group invite <Name>", "You are not in a group. Invite: /group invite <name>")); return; }
            Reply(t, T("Gruppe", "Group") + " (" + group.Members.Count + "/" + MaxSize + "):");
            foreach (GroupMember m in group.Members)
            {
                Reply(t, " - " + m.Name + (m.Peer == group.Leader ? T(" (Anführer)", " (leader)") : ""));
            }
        }

        // ------------------------------------------------------------------ map

        private void UpdatePins()
        {
            // Pins are rebuilt at most once per second.
            if (Time.time < nextPinUpdate) return;
            nextPinUpdate = Time.time + 1f;
            // Old pins are cleared before the early return, so turning the map option off or
            // leaving the group removes them at the next update.
            ClearPins();
            if (!ShowOnMap || group == null || Minimap.instance == null) return;

            long own = Own;
            HashSet<long> public_ = new HashSet<long>();
            HashSet<string> publicNames = new HashSet<string>();
            // Players whose position the game already publishes are collected by user id and by
            // name. A group member matching either one is skipped, so it does not get a second
            // pin.
            try
            {
                if (ZNet.instance != null)
                {
                    foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
                    {
                        if (!pi.m_publicPosition) continue;      // already shown on the map by the game

                        public_.Add(pi.m_characterID.UserID);
                        if (!string.IsNullOrEmpty(pi.m_name)) publicNames.Add(pi.m_name);
                    }
                }
            }
            catch { }                                           // fail-safe: on any error nothing is filtered out
            foreach (GroupMember m in group.Members)
            {
                // The local player, members with no position, data older than 5 s and members with
                // zero health get no pin.
                if (m.Peer == own || public_.Contains(m.Peer) || publicNames.Contains(m.Name)) continue;

                Vitals v;
                if (!Received.TryGetValue(m.Peer, out v) || !v.HasPosition) continue;
                if (Time.time - v.LastUpdate > 5f || v.Health <= 0f) continue;

                Minimap.PinData pin = Minimap.instance.AddPin(v.Position, Minimap.PinType.Player, m.Name, false, false);
                if (pin != null) pins.Add(pin);
            }
        }

        private void ClearPins()
        {
            // Only the pins this code added and kept in pins are removed. Pins of the game or of
            // the player stay.
            if (Minimap.instance != null) foreach (Minimap.PinData p in pins) if (p != null) Minimap.instance.RemovePin(p);
            pins.Clear();
        }

        // ------------------------------------------------------------------- UI

        private Color NameColorFor(string name)
        {
            string list = (nameAboveHeadColorPerPlayer.Value == null ? "" : nameAboveHeadColorPerPlayer.Value);
            // The per-player list is parsed again only when the config string changes. Otherwise
            // the cached dictionary is used.
            if (list != parsedNameColorsSource)
            {
                parsedNameColorsSource = list;
                parsedNameColors.Clear();
                // Entries are split on commas or semicolons. For example, "Bob=ff8800;
                // Ann=#00ff00" gives Bob orange and Ann green, because the '#' is optional.
                // Entries without '=' or starting with it are skipped silently. A later entry for
                // the same name replaces an earlier one.
                foreach (string entry in list.Split(new char[] { ',', ';' }))
                {
                    int eq = entry.IndexOf('=');
                    if (eq <= 0) continue;
                    string who = entry.Substring(0, eq).Trim();
                    string hex = entry.Substring(eq + 1).Trim();
                    if (!hex.StartsWith("#")) hex = "#" + hex;
                    Color c;
                    if (who.Length > 0 && ColorUtility.TryParseHtmlString(hex, out c))
                        parsedNameColors[who] = c;
                    else
                        Logger.LogWarning("NameAboveHeadColorPerPlayer: '" + entry.Trim() + "' not understood (format: Name=#RRGGBB)");
                }
            }
            Color found;
            if (!string.IsNullOrEmpty(name) && parsedNameColors.TryGetValue(name, out found))
            {
                // Alpha is forced to 1 for both per-player and default colours, so a translucent
                // colour in the config cannot fade the name.
                found.a = 1f;
                return found;
            }
            Color col = nameAboveHeadColor.Value;
            col.a = 1f;
            return col;
        }

        // Names over heads, after the game placed them each frame.
        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        private static class NamesAboveHeadsPatch
        {
            /// <summary>
            /// Does nothing until the static plugin instance is set.
            /// </summary>
            private static void Postfix(EnemyHud __instance) { if (instance != null) instance.ColorNamesAboveHeads(__instance); }
        }

        // A group member's name shows dead, low on health, in combat or in its colour; everyone
        // else's, and all of them with the setting off, get the game's own colour back.
        private void ColorNamesAboveHeads(EnemyHud hud)
        {
            // The private m_huds field is looked up through reflection only once. If it is not
            // found, the cached null stays, and every later call returns early.
            if (!hudsLookedUp) { hudsField = AccessTools.Field(typeof(EnemyHud), "m_huds"); hudsLookedUp = true; }
            System.Collections.IDictionary huds = hudsField != null ? hudsField.GetValue(hud) as System.Collections.IDictionary : null;
            if (huds == null) return;
            bool on = modEnabled.Value && colorNamesAboveHeads.Value && group != null;
            foreach (EnemyHud.HudData h in huds.Values)
            {
                Player p = h.m_character as Player;
                // Members are matched by the player id of the character the hud belongs to. With
                // the feature off or no group, m is null for every hud, which restores all the
                // colours.
                GroupMember m = on && p != null ? group.Members.Find(x => x.PlayerId == p.GetPlayerID()) : null;
                Color original;
                if (m == null)
                {
                    // The game's colour is restored and forgotten once a name is no longer a
                    // tinted member. Names that were never tinted are left alone.
                    if (originalNameColors.TryGetValue(h.m_name, out original)) { h.m_name.color = original; originalNameColors.Remove(h.m_name); }
                    continue;
                }
                // The original colour is saved only before the first tint. Saving it later would
                // store the tinted colour instead.
                if (!originalNameColors.ContainsKey(h.m_name)) originalNameColors[h.m_name] = h.m_name.color;
                Vitals v;
                // Vitals older than 5 s are ignored for low health and combat. Death still shows
                // through IsDead.
                bool known = Received.TryGetValue(m.Peer, out v) && Time.time - v.LastUpdate < 5f;
                bool dead = p.IsDead() || (known && v.Health <= 0f);
                // A warning value of 0 turns the low-health colour off. For example, with 0.25, a
                // member at 30/120 health (0.25) shows red.
                bool low = known && lowHealthWarning.Value > 0f && v.MaxHealth > 0f && v.Health / v.MaxHealth <= lowHealthWarning.Value;
                bool fighting = known && (v.State == (int)PlayerState.Combat || v.State == (int)PlayerState.Fighting);
                // The colour is chosen in order: dead first, then low health, then combat, then
                // the player's or default name colour.
                h.m_name.color = dead ? DeadNameColor : low ? LowHealthRed : fighting ? CombatNameColor : NameColorFor(m.Name);
            }
        }
        private Texture2D MakeRoundedTexture(Color fill, Color border)
        {
            int s = UiTexSize;
            Texture2D tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            float center = s / 2f;
            float halfIn = center - UiTexRadius;
            Color[] px = new Color[s * s];
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    // The pixel centre (+0.5) is measured against a rounded-rectangle distance:
                    // negative inside, 0 on the outline and positive outside.
                    float dx = Mathf.Abs(x + 0.5f - center) - halfIn;
                    float dy = Mathf.Abs(y + 0.5f - center) - halfIn;
                    float dist = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude
                               + Mathf.Min(Mathf.Max(dx, dy), 0f) - UiTexRadius;
                    // This gives about one pixel of smooth edge. Pixels at distance -0.5 or less
                    // are fully covered, and pixels at +0.5 or more are empty.
                    float cover = Mathf.Clamp01(0.5f - dist);                 // 0..1 from edge
                    // The border colour blends in over the 1 px band from dist = -1.5 to -0.5, so
                    // the rim is about one pixel wide just inside the edge.
                    float rim = Mathf.Clamp01(dist + 1.5f);                   // 0 = fill, 1 = rim line
                    Color c = Color.Lerp(fill, border, rim);
                    c.a *= cover;                                             // else the corners go hard
                    px[y * s + x] = c;
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            uiTextures.Add(tex);                                              // back down in Destroy()
            return tex;
        }

        private static RectOffset SliceBorder()
        {
            // The 9-slice border is 7 px on every side. Those edge pixels are drawn unscaled, and
            // only the middle stretches with the rectangle.
            int b = Mathf.CeilToInt(5f) + 2;
            return new RectOffset(b, b, b, b);
        }

        // transparent card for the other HUD elements, OWN texture – so the shared card alpha is not in danger
        private void DrawCard(Rect rect)
        {
            // The default opacity is the configured window opacity scaled by VanillaOpacity.
            DrawCard(rect, windowOpacity.Value * VanillaOpacity);
        }

        private void DrawCard(Rect rect, float opacityValue)
        {
            DrawCard(rect, opacityValue, true);
        }

        private void DrawCard(Rect rect, float opacityValue, bool withBorder)
        {
            if (Event.current.type != EventType.Repaint) return;                            // paint only on repaint
            // One style is cached per opacity rounded to whole percent, plus 1000 for borderless.
            // For example, opacity 0.42 without a border gives key 1042, and fill alpha becomes
            // 1042 % 1000 / 100 = 0.42.
            int key = Mathf.RoundToInt(Mathf.Clamp01(opacityValue) * 100f) + (withBorder ? 0 : 1000);
            GUIStyle style;
            if (!cardStyles.TryGetValue(key, out style))
            {
                // Once more than 8 styles exist and a new key is needed, every cached texture is
                // destroyed and the cache starts over. Each texture is also taken out of
                // uiTextures so it is not destroyed twice.
                if (cardStyles.Count > 8)                                                   // opacity values change rarely to never, but cleaning up is still on safe side.
                {
                    foreach (GUIStyle s in cardStyles.Values)
                    {
                        if (s.normal.background != null)
                        {
                            uiTextures.Remove(s.normal.background);
                            Destroy(s.normal.background);
                        }
                    }
                    cardStyles.Clear();
                }

                Color fill = CardFill;
                fill.a = (key % 1000) / 100f;
                // Without a border the rim is given the fill colour, so the card is one flat
                // colour.
                Color border = withBorder ? CardBorder : fill;
                style = new GUIStyle { border = SliceBorder() };
                style.normal.background = MakeRoundedTexture(fill, border);
                cardStyles[key] = style;
            }
            style.Draw(rect, false, false, false, false);
        }

        private static string TransformPath(Transform t, Transform stop)
        {
            List<string> parts = new List<string>();
            // Names are collected from t upwards, stopping below stop, then reversed. This gives a
            // path such as "A/B/C" relative to stop, or up to the scene root if stop is not an
            // ancestor.
            for (; t != null && t != stop; t = t.parent) parts.Add(t.name);
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        // ---- match the vanilla INVENTORY colours: pick up the background image of the (translucent) inventory RUNTIME
        private bool InventoryLookActive()
        {
            return matchInventoryLook.Value && InventoryGui.IsVisible() && FindInventoryBackground() != null;
        }

        // during the closing animation the background is recorded again for a moment so that the
        // cards do NOT flash.
        private bool MenuLookActive()
        {
            // During MenuClosing the inventory may already be hidden, but the look is kept if the
            // background image is still found.
            return InventoryLookActive() || (matchInventoryLook.Value && MenuClosing && FindInventoryBackground() != null);
        }

        // looks for the TRANSLUCENT background image of the inventory window; cached so that this
        // does not have to search EVERY frame, but searched again after a CHANGE of window or setting.
        private Image FindInventoryBackground()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return null;
            // The cache is dropped when the InventoryGui object is replaced or the
            // InventoryLookSource setting changes. Either one forces a new search.
            if (!object.ReferenceEquals(inventoryBackgroundOwner, gui) || inventoryLookSourceUsed != inventoryLookSource.Value)
            {
                inventoryBackgroundOwner = gui;
                inventoryLookSourceUsed = inventoryLookSource.Value;
                inventoryBackgroundSearched = false;
                inventoryBackground = null;
            }
            // A cached image is returned only while it still has a sprite.
            if (inventoryBackground != null && inventoryBackground.sprite != null) return inventoryBackground;
            // After a search, including a failed one, no new search runs until the cache is
            // dropped as above.
            if (inventoryBackgroundSearched) return null;
            inventoryBackgroundSearched = true;
            try
            {
                Component root = gui;
                // panels of the vanilla inventory (player, crafting, container), looked up by field name
                List<Transform> sources = new List<Transform>();
                foreach (string sourceName in new string[] { "m_player", "m_crafting", "m_container" })
                {
                    // Fields are read at any access level. Names that are missing or do not hold a
                    // Component are simply left out of sources.
                    System.Reflection.FieldInfo f = typeof(InventoryGui).GetField(sourceName,
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    Component c = f != null ? f.GetValue(gui) as Component : null;
                    if (c != null) sources.Add(c.transform);
                }
                // An empty setting or "auto" selects automatic mode. Any other value is treated as
                // a case-insensitive substring of the image path.
                string want = (inventoryLookSource.Value ?? "auto").Trim();
                bool auto = want.Length == 0 || want.Equals("auto", StringComparison.OrdinalIgnoreCase);
                Image darkest = null;                 // fallback: the largest image under one of those panels
                float darkestArea = 0f;
                float matchingArea = 0f;
                System.Text.StringBuilder log = new System.Text.StringBuilder();
                float screenArea = (float)Screen.width * Screen.height;
                foreach (Image img in root.GetComponentsInChildren<Image>(false))
                {
                    if (img == null || img.sprite == null || !img.isActiveAndEnabled) continue;
                    Rect r = img.rectTransform.rect;
                    float area = r.width * r.height;
                    // Area is measured in the rect's own units, so only mid-sized images between
                    // 20000 and half the screen's pixel count are considered.
                    if (area < 20000f || area > screenArea * 0.5f) continue;     // too small, or the whole screen
                    string sprName = img.sprite.name.ToLowerInvariant();
                    string goName = img.gameObject.name.ToLowerInvariant();
                    // masks and selection frames are NOT coloured
                    if (sprName.Contains("mask") || goName.StartsWith("selected")) continue;
                    if (img.type != Image.Type.Sliced && img.type != Image.Type.Tiled) continue;  // just the 9-slice window shield, no decorative lines
                    string path = TransformPath(img.transform, root.transform);
                    // Every candidate is logged with its path, sprite and size, so the user can
                    // pick a substring for InventoryLookSource.
                    log.Append("\n  ").Append(path).Append("  (Sprite '").Append(img.sprite.name).Append("', ")
                       .Append(Mathf.RoundToInt(r.width)).Append('x').Append(Mathf.RoundToInt(r.height)).Append(')');
                    bool underSource = sources.Exists(delegate (Transform t) { return img.transform.IsChildOf(t); });
                    if (!auto)
                    {
                        // With a custom setting, the largest image whose path contains the text
                        // wins. If nothing matches, the result is null, because the fallback below
                        // is only filled in auto mode.
                        if (path.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0 && area > matchingArea)
                        { matchingArea = area; inventoryBackground = img; }
                    }
                    else if (!underSource)                 // outside the vanilla panels: preferred
                    {
                        if (area > matchingArea) { matchingArea = area; inventoryBackground = img; }
                    }
                    else if (area > darkestArea)           // under a vanilla panel – fallback only
                    {
                        darkestArea = area;
                        darkest = img;
                    }
                }
                // In auto mode, the largest image under one of the vanilla panels is used only
                // when none was found outside them.
                if (inventoryBackground == null) inventoryBackground = darkest;
                if (log.Length > 0)
                    Logger.LogInfo("Inventory look: possible windows (for InventoryLookSource):" + log);
                if (inventoryBackground != null)
                    Logger.LogInfo("Inventory look: using " + TransformPath(inventoryBackground.transform, root.transform) + " (Sprite '" + inventoryBackground.sprite.name + "')");
                else
                    Logger.LogWarning("Inventory look: no background image found in inventory – normal look.");
            }
            catch (Exception e)
            {
                Logger.LogWarning("Inventory look failed: " + e.Message);
                // After an exception the search still counts as done, so the normal look stays
                // until the window or setting changes.
                inventoryBackground = null;
            }
            return inventoryBackground;
        }
    }
}
