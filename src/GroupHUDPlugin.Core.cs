/*
 * Holds the plugin's core: config helpers, the per-frame Update loop, server settings sync, panel
 * view controls and the small helpers for group messages and online checks. Config entries get
 * falling display orders, the settings file can be parsed directly or copied over from old file
 * names, and hotkeys are compared against other mods' config files. Each frame, Update registers
 * the three routed RPC handlers whenever a new ZRoutedRpc instance appears and resets all session
 * state. It then runs the key, ping, invite and group checks and, every sendInterval seconds,
 * sends the local player's vitals to each other group member. The server repeatedly broadcasts its
 * size, friendly-fire and map settings; clients accept them only from the verified server peer and
 * read them through MaxSize, NoFriendlyFire and ShowOnMap. Group state travels as a
 * "STATE|leader|peer,playerId,name#..." string, and a Harmony prefix drops damage between players
 * in the same group.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each call uses the current configOrder and then decrements it, so entries bound one
        /// after another get falling Order values and appear in binding order in the configuration
        /// manager.
        /// </summary>
        private ConfigDescription D(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { Order = configOrder-- });
        }

        /// <summary>
        /// Uses the same falling order as D, but Browsable = false hides the entry from the
        /// configuration manager while it stays bound and in the file.
        /// </summary>
        private ConfigDescription DHidden(string text)
        {
            return new ConfigDescription(text, null, new ConfigurationManagerAttributes { Order = configOrder--, Browsable = false });
        }

        /// <summary>
        /// Parses the config file text directly, apart from the bound entries, into a map keyed
        /// "section|key" with trimmed values. For example, "Size = 5" under "[General]" gives
        /// "General|Size" -&gt; "5". Keys before any header get an empty section, so "|Size". A
        /// later duplicate key overwrites an earlier one. On a read error, the warning is logged
        /// and whatever was parsed up to then is returned.
        /// </summary>
        private Dictionary<string, string> ReadConfigFileValues()
        {
            var values = new Dictionary<string, string>();
            try
            {
                string path = Config.ConfigFilePath;
                if (!File.Exists(path)) return values;
                string section = "";
                foreach (string rawLine in File.ReadAllLines(path))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    // eq <= 0 skips lines with no '=' (index -1) and lines that start with '=',
                    // which would give an empty key.
                    if (eq <= 0) continue;
                    values[section + "|" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Config could not be read: " + e.Message);
            }
            return values;
        }

        /// <summary>
        /// Reaches ConfigFile's OrphanedEntries property through reflection and clears it, so
        /// values read from the file that have no bound entry are dropped. If the property can't be
        /// found, nothing happens; any failure is only logged.
        /// </summary>
        private void RemoveOrphanedEntries()
        {
            try
            {
                PropertyInfo orphanedEntries = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (orphanedEntries == null) return;
                var entries = orphanedEntries.GetValue(Config, null) as System.Collections.IDictionary;
                if (entries != null) entries.Clear();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Old config entries could not be removed: " + e.Message);
            }
        }

        /// <summary>
        /// Compares the four hotkeys as text with every value in the other .cfg files in the config
        /// folder. This plugin's own file and the OldConfigFiles names are skipped. A hit needs the
        /// text after the first '=' to equal the shortcut's ToString(), ignoring case. Shortcuts
        /// with no main key are skipped.
        /// </summary>
        private void CheckHotkeyConflicts()
        {
            try
            {
                var keys = new List<KeyValuePair<string, KeyboardShortcut>>
                {
                    new KeyValuePair<string, KeyboardShortcut>("TogglePanelKey", togglePanelKey.Value),
                    new KeyValuePair<string, KeyboardShortcut>("PanelViewKey", panelViewKey.Value),
                    new KeyValuePair<string, KeyboardShortcut>("PingKey", pingKey.Value),
                    new KeyValuePair<string, KeyboardShortcut>("PingKeyAlternative", pingKeyAlternative.Value)
                };
                string ownFile = Path.GetFileName(Config.ConfigFilePath);
                int hits = 0;
                var reported = new HashSet<string>();
                foreach (string file in Directory.GetFiles(Paths.ConfigPath, "*.cfg"))
                {
                    string name = Path.GetFileName(file);
                    if (string.Equals(name, ownFile, StringComparison.OrdinalIgnoreCase)) continue;
                    if (Array.IndexOf(OldConfigFiles, name) >= 0) continue;
                    foreach (string rawLine in File.ReadAllLines(file))
                    {
                        string line = rawLine.Trim();
                        // Blank lines and section headers fail the '=' test, so only comment lines
                        // need the explicit check.
                        if (line.StartsWith("#") || !line.Contains("=")) continue;
                        string value = line.Substring(line.IndexOf('=') + 1).Trim();
                        foreach (KeyValuePair<string, KeyboardShortcut> kv in keys)
                        {
                            if (kv.Value.MainKey == KeyCode.None) continue;
                            if (!string.Equals(value, kv.Value.ToString(), StringComparison.OrdinalIgnoreCase)) continue;
                            // The key includes the setting, the file and the whole line, so a
                            // given line is counted and warned about only once per hotkey.
                            if (!reported.Add(kv.Key + "|" + name + "|" + line)) continue;
                            hits++;
                            Logger.LogWarning("Key conflict: " + kv.Key + " (" + kv.Value.ToString() + ") is also bound in " + name + ": " + line);
                        }
                    }
                }
                Logger.LogInfo(hits == 0 ? "Key check: no conflicts with other mods found."
                    : "Key check: " + hits + " possible conflict(s) found, see the warnings above.");
            }
            catch (Exception e)
            {
                Logger.LogWarning("Key check failed: " + e.Message);
            }
        }

        /// <summary>
        /// The six listed status-effect types always count as debuffs. Any other effect counts only
        /// if its name is in the comma-separated debuffNames setting. The parsed set is kept in
        /// static fields and rebuilt only when the setting's text changes, so repeated calls don't
        /// split it again. Example: "Slow, Stun ," becomes {"Slow", "Stun"}, because entries are
        /// trimmed and blanks are dropped. Without an instance, the list is treated as empty.
        /// </summary>
        private static bool IsDebuff(StatusEffect se)
        {
            if (se is SE_Burning || se is SE_Poison || se is SE_Frost || se is SE_Puke || se is SE_Harpooned || se is SE_Wet) return true;
            string csv = instance != null ? instance.debuffNames.Value : "";
            if (debuffNamesParsed != csv)
            {
                debuffNamesParsed = csv;
                debuffNameSet.Clear();
                foreach (string p in (csv ?? "").Split(','))
                    if (p.Trim().Length > 0) debuffNameSet.Add(p.Trim());
            }
            return debuffNameSet.Contains(se.name);
        }

        /// <summary>
        /// Runs only while this plugin's config file does not exist. It copies the first existing
        /// file from OldConfigFiles, in array order, stops after that one, and reloads Config so
        /// the bound entries take the copied values. Errors are only logged.
        /// </summary>
        private void MigrateOldConfig()
        {
            try
            {
                string path = Config.ConfigFilePath;
                if (File.Exists(path)) return;
                foreach (string name in OldConfigFiles)
                {
                    string old = Path.Combine(Paths.ConfigPath, name);
                    if (!File.Exists(old)) continue;
                    File.Copy(old, path);
                    Config.Reload();
                    Logger.LogInfo("Old settings taken over from " + name + ".");
                    return;
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Old settings could not be taken over: " + e.Message);
            }
        }
        /// <summary>
        /// Destroys backingRoot, saves only if configDirty is set, removes every patch made under
        /// this Harmony instance's ID, then destroys each tracked texture and empties the list.
        /// </summary>
        private void OnDestroy()
        {
            if (backingRoot != null) Destroy(backingRoot);
            if (configDirty) Config.Save();
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            foreach (Texture2D t in uiTextures) { if (t != null) Destroy(t); }
            uiTextures.Clear();
        }
        /// <summary>
        /// The local ZDOMan session ID. It serves as this client's peer ID when comparing against
        /// group members and as the sender passed to OnVitals for the local payload.
        /// </summary>
        private static long Own { get { return ZDOMan.GetSessionID(); } }

        // Server-authoritative settings: clients apply the server's broadcast at runtime.
        private int MaxSize { get { return Mathf.Clamp(serverSynced ? syncedMaxSize : maxGroupSize.Value, 2, 20); } }
        /// <summary>
        /// Like MaxSize, this uses the server's value once a broadcast has been applied and the
        /// local setting before that.
        /// </summary>
        private bool NoFriendlyFire { get { return serverSynced ? syncedNoFriendlyFire : noFriendlyFire.Value; } }
        private bool ShowOnMap { get { return serverSynced ? syncedShowOnMap : showOnMap.Value; } }

        // No friendly fire: a hit by one group member on another is dropped.
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class NoFriendlyFirePatch
        {
            /// <summary>
            /// Returning false makes Harmony skip Character.Damage, so the hit is lost. That
            /// happens only when the setting is on, a group exists, the target and attacker are two
            /// different Players, and both player IDs are in group.Members. Self-damage and hits
            /// involving non-players go through as usual.
            /// </summary>
            private static bool Prefix(Character __instance, HitData hit)
            {
                Player target = __instance as Player, attacker = hit.GetAttacker() as Player;
                return instance == null || !instance.NoFriendlyFire || group == null || target == null || attacker == null || target == attacker
                    || !group.Members.Exists(m => m.PlayerId == target.GetPlayerID())
                    || !group.Members.Exists(m => m.PlayerId == attacker.GetPlayerID());
            }
        }

        private void Update()
        {
            // A different ZRoutedRpc instance means a new session. The handlers are registered on
            // it once, because registeredOn then matches. All per-session state is cleared: server
            // sync, received vitals, caches, group, invites and pins. Setting nextConfigBroadcast
            // to 0 lets a server send its settings on this same frame.
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != registeredOn)
            {
                ZRoutedRpc.instance.Register<string>(RpcName, OnVitals);
                ZRoutedRpc.instance.Register<string>(GroupRpcName, OnGroupRpc);
                ZRoutedRpc.instance.Register<string>(ConfigRpcName, OnConfigRpc);
                registeredOn = ZRoutedRpc.instance;
                serverSynced = false; nextConfigBroadcast = 0f;
                Received.Clear(); effectIconCache.Clear(); loggedMissing.Clear();
                spritesByName = null;
                barsLoaded = false;
                group = null; pendingInvite = null; RemoveAlert(InviteAlertKey); outgoingInvites.Clear(); awaitingLeader = 0L; lastSeen.Clear();
                pins.Clear();
                Logger.LogInfo("RPCs registered.");
            }
            if (!commandsRegistered && Chat.instance != null) RegisterCommands();
            // Cross-map jump.
            if (pendingMapTarget.HasValue)
            {
                // A pending map jump is dropped after 2 seconds. Until then it waits for the
                // inventory to close and the minimap to exist, then shows the point once.
                if (Time.time - pendingMapSince > 2f) { pendingMapTarget = null; }
                else if (!InventoryGui.IsVisible() && Minimap.instance != null)
                {
                    Minimap.instance.ShowPointOnMap(pendingMapTarget.Value);
                    pendingMapTarget = null;
                }
            }
            while (uiActions.Count > 0) uiActions.Dequeue()();
            HandleResetWindows();
            // Loading the HUD bars is tried only at nextBarTry times, and only until barsLoaded is
            // set.
            if (!barsLoaded && Player.m_localPlayer != null && Time.time >= nextBarTry) TryLoadHudBars();
            // The server broadcasts the server-authoritative configuration.
            BroadcastServerConfig();
            HandleTogglePanelKey();
            HandlePanelViewKey();
            HandlePingKey();
            UpdatePings();
            UpdateInviteKeys();
            UpdateReadyCheck();
            UpdateGraves();
            UpdateLookInvite();
            UpdateControllerMenu();
            if (Player.m_localPlayer != null) TrackActivity(Player.m_localPlayer);

            // The group check runs at most once every 2 seconds, and only in a session with a
            // local player.
            if (Player.m_localPlayer != null && ZNet.instance != null && Time.time >= nextGroupCheck)
            {
                nextGroupCheck = Time.time + 2f;
                CheckGroup();
            }

            // With the mod off, pins are removed and nothing below runs (pins, member alerts,
            // vitals). Everything above still runs, so RPCs, keys and group checks keep working.
            if (!modEnabled.Value) { if (pins.Count > 0) ClearPins(); return; }
            UpdatePins();
            CheckMemberAlerts();
            if (ZRoutedRpc.instance == null || Player.m_localPlayer == null || Time.time < nextSend) return;
            // Vitals go out at most once per sendInterval seconds.
            nextSend = Time.time + sendInterval.Value;
            long self = Own;
            string msg = BuildPayload(Player.m_localPlayer);
            // The local payload goes through OnVitals, the same path as received ones, so the
            // player's own card updates without a network round trip. The same message is then
            // sent to every other member's peer.
            OnVitals(self, msg);
            if (demoCount > 0) UpdateDemo(msg);
            if (group != null)
            {
                foreach (GroupMember m in group.Members)
                    if (m.Peer != self) ZRoutedRpc.instance.InvokeRoutedRPC(m.Peer, RpcName, msg);
            }
        }

        /// <summary>
        /// Runs only on the server, every ConfigBroadcastInterval seconds, so players who join
        /// later still get the settings. Example: maxGroupSize 25, noFriendlyFire on, showOnMap off
        /// gives "20|1|0", because the size is clamped to 2..20.
        /// </summary>
        private void BroadcastServerConfig()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            if (!ZNet.instance.IsServer()) return;
            if (Time.time < nextConfigBroadcast) return;
            nextConfigBroadcast = Time.time + ConfigBroadcastInterval;
            string cfg = Mathf.Clamp(maxGroupSize.Value, 2, 20).ToString(CultureInfo.InvariantCulture) + "|"
                + (noFriendlyFire.Value ? "1" : "0") + "|" + (showOnMap.Value ? "1" : "0");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ConfigRpcName, cfg);
        }

        /// <summary>
        /// Calls the server peer getter on ZRoutedRpc through reflection. A result of 0 means
        /// unknown: the method is missing, there is no RPC instance, or the call threw. Callers
        /// treat 0 as "cannot verify".
        /// </summary>
        private long ServerPeerId()
        {
            if (GetServerPeerIdMethod == null || ZRoutedRpc.instance == null) return 0L;
            try { return (long)GetServerPeerIdMethod.Invoke(ZRoutedRpc.instance, null); }
            catch { return 0L; }
        }

        /// <summary>
        /// The server ignores its own broadcast. A client applies a message only when the sender
        /// matches ServerPeerId; otherwise it keeps its previous values. Messages with fewer than
        /// three fields or a non-integer size are dropped. The size is clamped again to 2..20, and
        /// any flag other than "1" means off. Only the first successful apply is logged.
        /// serverSynced stays true until Update resets it for a new session.
        /// </summary>
        private void OnConfigRpc(long sender, string msg)
        {
            if (ZNet.instance == null || msg == null) return;
            if (ZNet.instance.IsServer()) return;                    // single-PC / host loop
            long serverPeer = ServerPeerId();
            if (serverPeer == 0L)                                    // API not exposed: ignore (keep client config)
            {
                if (!loggedNoServerCheck) { loggedNoServerCheck = true; Logger.LogWarning("Server settings ignored: sender cannot be verified (GetServerPeerID not found)."); }
                return;
            }
            if (sender != serverPeer) return;
            string[] f = (msg ?? "").Split('|');
            if (f.Length < 3 || !int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int size)) return;
            bool firstApply = !serverSynced;
            syncedMaxSize = Mathf.Clamp(size, 2, 20);
            syncedNoFriendlyFire = f[1] == "1";
            syncedShowOnMap = f[2] == "1";
            serverSynced = true;
            if (firstApply)
                Logger.LogInfo("Server settings applied: MaxGroupSize=" + syncedMaxSize + ", NoFriendlyFire="
                    + syncedNoFriendlyFire + ", ShowOnMap=" + syncedShowOnMap);
        }

        /// <summary>
        /// True while chat has focus, or while the console, a text input dialog or the map's text
        /// field is open. The hotkey handlers return early then, so typed letters don't trigger
        /// shortcuts.
        /// </summary>
        private static bool TypingInText()
        {
            return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible()
                || TextInput.IsVisible() || Minimap.InTextInput();
        }


        // --- Panel view key (key in the field, does not work while typing) ---
        private void HandlePanelViewKey()
        {
            if (TypingInText() || !panelViewKey.Value.IsDown()) return;
            CyclePanelView();
        }

        /// <summary>
        /// Values outside 0..3 fall back to 0 (everything), so a hand-edited out-of-range view
        /// still maps to a defined level.
        /// </summary>
        private static int ClampLevel(int v) { return (v >= 0 && v <= 3) ? v : 0; }

        // What is stored: 0 everything, 1 bars and food, 2 only bars, 3 only bars and effects.
        private int StoredLevel { get { return ClampLevel(panelView.Value); } }

        private int GlobalLevel { get { return StoredLevel; } }

        /// <summary>
        /// The cycle order is not numeric: 0 -&gt; 2 -&gt; 1 -&gt; 3 -&gt; 0. Any input other than
        /// 0, 1 or 2, including 3, leads back to 0.
        /// </summary>
        private static int NextLevel(int level)
        {
            switch (level)
            {
                case 0: return 2;   // everything -> only bars
                case 2: return 1;   // only bars -> bars and food
                case 1: return 3;   // bars and food -> bars and effects
                default: return 0;  // bars and effects -> everything
            }
        }

        /// <summary>
        /// The new level is saved at once, so it survives a restart. The on-screen notice is
        /// skipped while the inventory is open.
        /// </summary>
        private void CyclePanelView()
        {
            MarkResize();
            int next = NextLevel(StoredLevel);
            panelView.Value = next;
            if (!InventoryGui.IsVisible()) ShowViewNotice(next);
            Config.Save();
        }

        private void ShowViewNotice(int level)
        {
            ShowAlert(string.Format(T("GroupHUD beim Spielen: {0}", "GroupHUD while playing: {0}"), LevelName(level)),
                2.5f, HeaderGold, null, "viewnotice");
        }

        /// <summary>
        /// Uses the hover colour when the mouse is inside the rect. Alpha is multiplied by the
        /// current GUI.color alpha, so icons fade together with the surrounding GUI.
        /// </summary>
        private static Color IconColor(Rect b)
        {
            Color c = b.Contains(Event.current.mousePosition) ? ButtonTextHover : ButtonText;
            c.a *= GUI.color.a;
            return c;
        }

        // Drawn icons, renderer independent: stacked lines per level, a cross for "bars only".
        private static void DrawLevelGlyph(Rect b, int level)
        {
            // IMGUI calls this for every event; the textures are drawn only on Repaint.
            if (Event.current.type != EventType.Repaint) return;
            // Sizes scale from a 14-unit grid. For a 28 px button, s = 2, so bars are 3.4 thick
            // and 14 long with a 3.4 gap. Thickness never drops below 1 px.
            float s = b.height / 14f;
            float th = Mathf.Max(1f, 1.7f * s);
            float len = 7f * s;
            float gap = 1.7f * s;
            float cx = b.center.x, cy = b.center.y;
            Color old = GUI.color;
            GUI.color = IconColor(b);
            if (level == 2)
            {
                GUI.DrawTexture(new Rect(cx - len / 2f, cy - th / 2f, len, th), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(cx - th / 2f, cy - len / 2f, th, len), Texture2D.whiteTexture);
            }
            else
            {
                // Levels 0, 1 and 3 draw 1, 2 and 3 bars, centred vertically. For 3 rows at s = 2,
                // stackH = 3*3.4 + 2*3.4 = 17, so the first bar starts 8.5 above the centre.
                int rows; switch (level) { case 0: rows = 1; break; case 1: rows = 2; break; default: rows = 3; break; }
                float stackH = rows * th + (rows - 1) * gap;
                float y0 = cy - stackH / 2f;
                for (int i = 0; i < rows; i++)
                    GUI.DrawTexture(new Rect(cx - len / 2f, y0 + i * (th + gap), len, th), Texture2D.whiteTexture);
            }
            GUI.color = old;
        }

        /// <summary>
        /// Any level other than 0, 1 or 2 gets the name for level 3.
        /// </summary>
        private static string LevelName(int level)
        {
            switch (level)
            {
                case 0: return Tr("everything", "alles");
                case 1: return Tr("bars and food", "Balken und Essen");
                case 2: return Tr("only bars", "nur Balken");
                default: return Tr("bars and effects", "Balken und Effekte");
            }
        }

        /// <summary>
        /// Builds a two-line tooltip, "Click" with the target state then "Now" with the current
        /// one, plus an optional third line for the note. ClickOnly below leaves out the "Now"
        /// line.
        /// </summary>
        private static string NowClick(string now, string click, string note = null)
        {
            string t = string.Format(Tr("Click: {0}", "Klick: {0}"), click) + "\n"
                     + string.Format(Tr("Now: {0}", "Jetzt: {0}"), now);
            if (!string.IsNullOrEmpty(note)) t += "\n" + note;
            return t;
        }

        private static string ClickOnly(string click, string note = null)
        {
            string t = string.Format(Tr("Click: {0}", "Klick: {0}"), click);
            if (!string.IsNullOrEmpty(note)) t += "\n" + note;
            return t;
        }

        /// <summary>
        /// Builds the view button's tooltip from what a click switches to (NextLevel) and the
        /// current level with its hotkey. Insert with no modifiers gets its short localized name,
        /// and an unset key reads "not set". Extra lines are added for the own-card effects note at
        /// levels 1 and 2, for AutoShow at any level but 0, and for the lack of room while playing
        /// when the level isn't already "only bars".
        /// </summary>
        private string LevelHint(int level)
        {
            int next = NextLevel(level);
            string key = panelViewKey.Value.MainKey != KeyCode.None
                ? (panelViewKey.Value.MainKey == KeyCode.Insert && !panelViewKey.Value.Modifiers.Any()
                    ? Tr("Insert", "Einfg")
                    : panelViewKey.Value.ToString())
                : Tr("not set", "keine");
            string text = string.Format(Tr("Click: {0}", "Klick: {0}"), LevelName(next)) + "\n"
                + string.Format(Tr("Now: {0} – also while playing (key {1})", "Jetzt: {0} – gilt auch beim Spielen (Taste {1})"),
                      LevelName(level), key);
            if ((level == 1 || level == 2) && showEffects.Value)
                text += "\n" + Tr("Your own card shows your effects in the inventory (vanilla effects are hidden there)",
                                  "Deine eigene Karte zeigt im Inventar trotzdem deine Effekte (die Vanilla-Effekte sind dort verdeckt)");
            if (AutoShowOn && level != 0)
                text += "\n" + Tr("While playing, food/effects pop up briefly when something happens (AutoShow)",
                                  "Beim Spielen poppen Essen/Effekte kurz auf, wenn etwas passiert (AutoShow)");
            if (playFitBarsOnly && level != 2)
                text += "\n" + Tr("Not enough room while playing: only bars there",
                                  "Beim Spielen zu wenig Platz: dort nur Balken");
            return text;
        }

        private static string LayoutHint(bool sideBySide)
        {
            return sideBySide
                ? NowClick(Tr("side by side", "nebeneinander"), Tr("below each other", "untereinander"), null)
                : NowClick(Tr("below each other", "untereinander"), Tr("side by side", "nebeneinander"), null);
        }

        /// <summary>
        /// Flips the stored layout text between "Vertical" and "Horizontal" based on Horizontal and
        /// saves at once.
        /// </summary>
        private void ToggleLayout()
        {
            MarkResize();
            panelLayout.Value = Horizontal ? "Vertical" : "Horizontal";
            Config.Save();
        }

        private void DrawLayoutIcon(Rect b, bool sideBySide)
        {
            Color old = GUI.color;
            GUI.color = IconColor(b);
            // Uses a 20-unit grid. Side by side is two 5x10 columns with a 2-unit gap between
            // them; below each other is two 12x4 rows with the same gap.
            float s = b.height / 20f;
            float cx = b.x + b.width / 2f, cy = b.y + b.height / 2f;
            if (sideBySide)
            {
                GUI.DrawTexture(new Rect(cx - 6f * s, cy - 5f * s, 5f * s, 10f * s), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(cx + 1f * s, cy - 5f * s, 5f * s, 10f * s), Texture2D.whiteTexture);
            }
            else
            {
                GUI.DrawTexture(new Rect(cx - 6f * s, cy - 5f * s, 12f * s, 4f * s), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(cx - 6f * s, cy + 1f * s, 12f * s, 4f * s), Texture2D.whiteTexture);
            }
            GUI.color = old;
        }

        /// <summary>
        /// resetWindows works as a one-shot switch. Turning it on resets positions, scales,
        /// per-card lists, sizes and the view to their defaults on the next frame, then saves. The
        /// height entries are set to 0 instead of their defaults.
        /// </summary>
        private void HandleResetWindows()
        {
            if (!resetWindows.Value) return;
            // The switch is turned off before the reset so it runs only once per activation.
            resetWindows.Value = false;
            panelX.Value = (float)panelX.DefaultValue;
            panelY.Value = (float)panelY.DefaultValue;
            menuX.Value = (float)menuX.DefaultValue;
            menuY.Value = (float)menuY.DefaultValue;
            panelScale.Value = (float)panelScale.DefaultValue;
            menuScale.Value = (float)menuScale.DefaultValue;
            alertPositionX.Value = (float)alertPositionX.DefaultValue;
            alertPositionY.Value = (float)alertPositionY.DefaultValue;
            panelLinked.Value = true;
            // clear per-card placements and reset resize memory
            cardPositions.Value = "";
            hiddenCards.Value = "";
            collapsedCards.Value = "";
            foodCards.Value = "";
            effectCards.Value = "";
            cardWidth.Value = (float)cardWidth.DefaultValue;
            panelHeight.Value = 0f;
            panelHeightHorizontal.Value = 0f;
            menuWidthVertical.Value = (float)menuWidthVertical.DefaultValue;
            menuHeightVertical.Value = 0f;
            menuWidthHorizontal.Value = (float)menuWidthHorizontal.DefaultValue;
            menuHeightHorizontal.Value = 0f;
            panelView.Value = (int)panelView.DefaultValue;
            Config.Save();
        }
        private void HandleTogglePanelKey()
        {
            if (TypingInText() || !togglePanelKey.Value.IsDown()) return;
            showPanel.Value = !showPanel.Value;
            Config.Save();
        }

        // ===== Helpers =====
        private static string ValheimLanguage()
        {
            // The reflection lookup for GetSelectedLanguage runs only once and is cached in static
            // fields, even if the method isn't found. The result is null when there is no
            // Localization instance, the method is missing, or the call throws.
            if (Localization.instance == null) return null;
            if (!selectedLanguageLookedUp)
            {
                selectedLanguageMethod = typeof(Localization).GetMethod("GetSelectedLanguage",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
                selectedLanguageLookedUp = true;
            }
            if (selectedLanguageMethod == null) return null;
            try { return selectedLanguageMethod.Invoke(Localization.instance, null) as string; } catch { return null; }
        }

        /// <summary>
        /// Invariant culture keeps IDs written and parsed the same way on every machine, whatever
        /// the system locale.
        /// </summary>
        private static string L2S(long v) { return v.ToString(CultureInfo.InvariantCulture); }

        private static bool TryL(string s, out long v)
        {
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Does nothing without an RPC instance, so callers don't need to check for one.
        /// </summary>
        private static void SendGroup(long peer, string msg)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, GroupRpcName, msg);
        }

        /// <summary>
        /// Counts from the last vitals update, or from waitingSince if nothing has been received
        /// yet. Under 120 s the span shows in seconds; after that it shows in whole minutes rounded
        /// down, so 150 s gives "2 min".
        /// </summary>
        private static string NoSignalText(Vitals last, float waitingSince)
        {
            float changed = (last != null && last.LastUpdate > 0f) ? last.LastUpdate : waitingSince;
            int secs = Mathf.Max(0, Mathf.RoundToInt(Time.time - changed));
            string span = secs < 120 ? (secs.ToString() + " s") : ((secs / 60).ToString() + " min");
            return string.Format(Tr("no signal for {0}", "kein Signal seit {0}"), span);
        }

        /// <summary>
        /// The local peer and demo peers always count as online. Any other peer is looked up in a
        /// set of online character user IDs, which is rebuilt at most once per frame so many cards
        /// share one scan of the player list.
        /// </summary>
        private bool IsOnline(long peer)
        {
            if (peer == Own || IsDemoPeer(peer)) return true;
            if (onlineSetFrame != Time.frameCount)
            {
                onlineSetFrame = Time.frameCount;
                onlineSet.Clear();
                foreach (KeyValuePair<long, string> kv in OnlinePlayers()) onlineSet.Add(kv.Key);
            }
            return onlineSet.Contains(peer);
        }

        // Dead, waiting to respawn: track showed health 0 and went silent shortly afterwards.
        private bool Respawning(long peer, string name, Vitals last)
        {
            // Only a record with health at or below 0 and updated within the last 120 s can count
            // as respawning.
            if (last == null || last.Health > 0f || Time.time - last.LastUpdate > 120f) return false;
            // A listed player with this name but no character counts as respawning at any point in
            // that 120 s window. Otherwise it counts only within 20 s of the last update. Example:
            // the last update was 30 s ago and the name is not listed, so the result is false.
            if (ZNet.instance != null)
            {
                List<ZNet.PlayerInfo> list = ZNet.instance.GetPlayerList();
                if (list != null)
                    foreach (ZNet.PlayerInfo pi in list)
                        if (pi.m_characterID.IsNone() && !string.IsNullOrEmpty(name) && pi.m_name == name)
                            return true;
            }
            return Time.time - last.LastUpdate < 20f;
        }

        // Pairs of (character user ID, name) for everyone currently online with a character.
        private List<KeyValuePair<long, string>> OnlinePlayers()
        {
            // Players without a character are left out, and a missing name becomes "?".
            var list = new List<KeyValuePair<long, string>>();
            if (ZNet.instance == null) return list;
            List<ZNet.PlayerInfo> online = ZNet.instance.GetPlayerList();
            if (online == null) return list;
            foreach (ZNet.PlayerInfo pi in online)
                if (!pi.m_characterID.IsNone())
                    list.Add(new KeyValuePair<long, string>(pi.m_characterID.UserID, pi.m_name ?? "?"));
            return list;
        }

        // The host's/client's own character name (so the host is never "?"), falling back to online list.
        private string OwnName()
        {
            // A found name is cached, so it is kept through frames where the list lacks this
            // player's entry. "?" is returned only until the name has been found once.
            long own = Own;
            foreach (KeyValuePair<long, string> kv in OnlinePlayers())
                if (kv.Key == own && !string.IsNullOrEmpty(kv.Value)) { cachedOwnName = kv.Value; break; }
            if (!string.IsNullOrEmpty(cachedOwnName)) return cachedOwnName;
            return "?";
        }

        private GroupMember SelfMember()
        {
            // PlayerId is 0 when there is no local player yet.
            return new GroupMember { Peer = Own, PlayerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L, Name = OwnName() };
        }

        /// <summary>
        /// Example: leader 5 with members (5, 100, "A") and (7, 200, "B") gives
        /// "STATE|5|5,100,A#7,200,B". Members are separated by '#' and fields by ','.
        /// </summary>
        private static string SerializeState(GroupState g)
        {
            var sb = new StringBuilder("STATE|");
            sb.Append(L2S(g.Leader)).Append('|');
            for (int i = 0; i < g.Members.Count; i++)
            {
                if (i > 0) sb.Append('#');
                GroupMember m = g.Members[i];
                sb.Append(L2S(m.Peer)).Append(',').Append(L2S(m.PlayerId)).Append(',').Append(Clean(m.Name));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Expects the message already split on '|', with the tag in parts[0]. A member entry with
        /// fewer than three fields or unparsable numbers is skipped on its own. Because of the ','
        /// split, only the text before a comma in a name is kept. The whole state is rejected when
        /// g.Find does not locate the leader.
        /// </summary>
        private static GroupState ParseState(string[] parts)
        {
            if (parts.Length < 3) return null;
            if (!TryL(parts[1], out long leader)) return null;
            var g = new GroupState { Leader = leader };
            if (parts[2].Length > 0)
            {
                foreach (string entry in parts[2].Split('#'))
                {
                    string[] f = entry.Split(',');
                    if (f.Length >= 3 && TryL(f[0], out long peer) && TryL(f[1], out long pid))
                        g.Members.Add(new GroupMember { Peer = peer, PlayerId = pid, Name = f[2] });
                }
            }
            if (g.Find(leader) == null) return null;
            return g;
        }

        /// <summary>
        /// Sends the serialized state to every member except this peer. extraPeer also receives it
        /// when it is not 0 and not this peer, which reaches a peer outside g.Members.
        /// </summary>
        private static void Broadcast(GroupState g, long extraPeer = 0L)
        {
            string msg = SerializeState(g);
            long own = Own;
            foreach (GroupMember m in g.Members)
                if (m.Peer != own) SendGroup(m.Peer, msg);
            if (extraPeer != 0L && extraPeer != own) SendGroup(extraPeer, msg);
        }

        // Group notice: optionally styled HUD alert (so it still shows with the inventory open).
        private void Notify(string text, bool center = true, bool toChat = true)
        {
            // With the mod off, nothing is shown and nothing is copied to chat.
            if (!modEnabled.Value) return;
            // "Vanilla" uses MessageHud, centre or top-left. Any other style value uses the
            // plugin's own alert for noticeSeconds.
            if (noticeStyle.Value == "Vanilla")
            {
                if (MessageHud.instance != null) MessageHud.instance.ShowMessage(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text, 0, null, false);
            }
            else
            {
                ShowAlert(text, noticeSeconds.Value, HeaderGold, null, null, false);
            }
            // The chat copy also needs alertsInChat on and a chat instance.
            if (toChat && alertsInChat.Value && Chat.instance != null) Chat.instance.AddString("[" + T("Gruppe", "Group") + "] " + text);
        }
    }
}
