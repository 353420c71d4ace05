/*
 * Holds the plugin's config plumbing, its per-frame loop and its network handling. The config side
 * orders entries for the configuration manager, reads the raw config file, migrates old files,
 * clears orphaned entries and scans other mods' files for clashing hotkeys. Update drives the rest
 * in a fixed order each frame. When the routed RPC instance changes it registers the handlers
 * again and resets all session state. It then handles keys, queued UI actions, invites, group
 * checks and map pins, and finally sends the local vitals payload to the other group members at
 * sendInterval. Server-synced values replace the local group settings once a config message from
 * the verified server peer arrives. The compact display level is stored across four config flags
 * and cycled by ToggleCompact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each call takes the next lower Order value, so entries appear in the configuration
        /// manager in the order their descriptions are created; reordering the bind calls reorders
        /// the menu.
        /// </summary>
        private ConfigDescription D(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { Order = configOrder-- });
        }

        /// <summary>
        /// Same ordering as D, but the entry is hidden from the configuration manager while still
        /// keeping its value range.
        /// </summary>
        private ConfigDescription DHiddenRange(string text, AcceptableValueBase range)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { Order = configOrder--, Browsable = false });
        }

        /// <summary>
        /// Hidden entry with no value range; it still consumes one Order value, so the visible
        /// entries after it keep their relative order.
        /// </summary>
        private ConfigDescription DHidden(string text)
        {
            return new ConfigDescription(text, null, new ConfigurationManagerAttributes { Order = configOrder--, Browsable = false });
        }

        // Liest die Schlüssel/Wert-Paare direkt aus der Config-Datei.
        private Dictionary<string, string> ReadConfigFileValues()
        {
            // Keys are "section|key" with both parts trimmed, so "[Panel]" followed by "Scale =
            // 1.5" gives "Panel|Scale" -> "1.5". A missing file or a read error yields an empty
            // dictionary.
            Dictionary<string, string> values = new Dictionary<string, string>();
            try
            {
                string path = Config.ConfigFilePath;
                if (!File.Exists(path))
                {
                    return values;
                }

                // Lines before the first section header get an empty section, giving keys like
                // "|Key".
                string section = "";
                foreach (string rawLine in File.ReadAllLines(path))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }

                    // index > 0 requires a non-empty key, so a line starting with "=" is skipped;
                    // a later duplicate key in the same section overwrites the earlier value.
                    int index = line.IndexOf('=');
                    if (index > 0)
                    {
                        values[section + "|" + line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Config could not be read: " + e.Message);
            }

            return values;
        }

        /// <summary>
        /// BepInEx keeps values read from the file that no setting binds and writes them back on
        /// save; clearing that dictionary through reflection drops them. If the property is not
        /// found, the method does nothing.
        /// </summary>
        private void RemoveOrphanedEntries()
        {
            try
            {
                System.Reflection.PropertyInfo property = typeof(ConfigFile).GetProperty(
                    "OrphanedEntries",
                    System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance);
                if (property == null)
                {
                    return;
                }

                // The 'as' cast gives null if the property has another type, and then nothing is
                // cleared.
                System.Collections.IDictionary orphaned = property.GetValue(Config, null) as System.Collections.IDictionary;
                if (orphaned != null)
                {
                    orphaned.Clear();
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Old config entries could not be removed: " + e.Message);
            }
        }

        // Sucht in den anderen Config-Dateien nach denselben Tasten. Eine doppelt belegte
        // Taste löst beide Aktionen aus – das ist meist nicht gewollt, also ins Log schreiben
        // statt raten. Wir lesen die Dateien direkt, weil wir ihre Config-Objekte hier nicht kennen.
        private void CheckHotkeyConflicts()
        {
            try
            {
                // Only these two shortcuts are compared against other files.
                List<KeyValuePair<string, KeyboardShortcut>> keys = new List<KeyValuePair<string, KeyboardShortcut>>
                {
                    new KeyValuePair<string, KeyboardShortcut>("TogglePanelKey", togglePanelKey.Value),
                    new KeyValuePair<string, KeyboardShortcut>("CompactKey", compactKey.Value)
                };

                string own = Path.GetFileName(Config.ConfigFilePath);
                int conflicts = 0;
                // The entry includes the whole line, so a repeated identical line in one file is
                // reported once, while different lines with the same shortcut each count.
                HashSet<string> reported = new HashSet<string>(); // pro Datei und Taste nur einmal melden

                foreach (string path in Directory.GetFiles(Paths.ConfigPath, "*.cfg"))
                {
                    string file = Path.GetFileName(path);
                    // The own file and the files listed in OldConfigFiles are skipped, compared
                    // without regard to case.
                    if (string.Equals(file, own, StringComparison.OrdinalIgnoreCase)
                        || Array.IndexOf(OldConfigFiles, file) >= 0)
                    {
                        continue; // eigene Datei oder alte GroupHUD-Version wird nicht gemeldet
                    }

                    foreach (string raw in File.ReadAllLines(path))
                    {
                        string line = raw.Trim();
                        // Any "key = value" line counts, whatever its section or meaning; with
                        // TogglePanelKey set to F8, a line "Hotkey = F8" in another file matches
                        // because the value equals the shortcut's text ignoring case.
                        if (line.StartsWith("#") || !line.Contains("="))
                        {
                            continue;
                        }

                        string value = line.Substring(line.IndexOf('=') + 1).Trim();
                        foreach (KeyValuePair<string, KeyboardShortcut> key in keys)
                        {
                            // An unbound shortcut is skipped so its text does not match every
                            // unset key in other files.
                            if (key.Value.MainKey == KeyCode.None)
                            {
                                continue;
                            }
                            if (string.Equals(value, key.Value.ToString(), StringComparison.OrdinalIgnoreCase)
                                && reported.Add(key.Key + "|" + file + "|" + line))
                            {
                                conflicts++;
                                Logger.LogWarning(
                                    "Tastenkonflikt: " + key.Key + " (" + key.Value.ToString()
                                    + ") ist auch in " + file + " belegt: " + line);
                            }
                        }
                    }
                }

                Logger.LogInfo(conflicts == 0
                    ? "Tastenprüfung: keine Konflikte mit anderen Mods gefunden."
                    : "Tastenprüfung: " + conflicts + " möglicher Konflikt(e) gefunden, siehe Warnungen oben.");
            }
            catch (Exception e)
            {
                // Any I/O error ends the whole scan; warnings already written stay in the log, but
                // no summary line follows.
                Logger.LogWarning("Tastenprüfung fehlgeschlagen: " + e.Message);
            }
        }

        /// <summary>
        /// Fixed status effect types count first; after that the comma-separated debuffNames
        /// setting decides by effect name.
        /// </summary>
        private static bool IsDebuff(StatusEffect se)
        {
            if (se is SE_Burning || se is SE_Poison || se is SE_Frost || se is SE_Puke || se is SE_Harpooned || se is SE_Wet)
            {
                return true;
            }
            string debuffList = instance != null ? instance.debuffNames.Value : "";
            // The name set is static and rebuilt only when the setting's text differs from the
            // last parsed text, so most calls skip parsing. Without an instance the list is "",
            // which empties the set.
            if (debuffNamesParsed != debuffList)
            {
                debuffNamesParsed = debuffList;
                debuffNameSet.Clear();
                // Names are trimmed and empty parts dropped: "A, B ,," gives {"A", "B"}.
                string[] names = (debuffList ?? "").Split(',');
                for (int idx = 0; idx < names.Length; idx++)
                {
                    if (names[idx].Trim().Length > 0)
                    {
                        debuffNameSet.Add(names[idx].Trim());
                    }
                }
            }
            return debuffNameSet.Contains(se.name);
        }

        /// <summary>
        /// Copies the first existing file in OldConfigFiles order and stops; Reload makes the
        /// already bound entries take the copied values. A copy error is caught and only logged.
        /// </summary>
        private void MigrateOldConfig()
        {
            // Alte Datei nur übernehmen, wenn noch keine neue vorhanden ist.
            try
            {
                string newConfig = Config.ConfigFilePath;
                if (File.Exists(newConfig))
                {
                    return;
                }

                foreach (string name in OldConfigFiles)
                {
                    string oldConfig = Path.Combine(Paths.ConfigPath, name);
                    if (File.Exists(oldConfig))
                    {
                        File.Copy(oldConfig, newConfig);
                        Config.Reload();
                        Logger.LogInfo("Alte Einstellungen aus " + name + " übernommen.");
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Alte Einstellungen konnten nicht übernommen werden: " + e.Message);
            }
        }

        /// <summary>
        /// The config is saved only when configDirty is set. Harmony patches are removed and the
        /// textures held in uiTextures are destroyed, after which the list is emptied.
        /// </summary>
        private void OnDestroy()
        {
            if (backingRoot != null)
            {
                Destroy(backingRoot);
            }
            if (configDirty)
            {
                Config.Save();
            }
            if (harmony != null)
            {
                harmony.UnpatchSelf();
            }
            foreach (Texture2D tex in uiTextures)
            {
                if (tex != null)
                {
                    Destroy(tex);
                }
            }
            uiTextures.Clear();
        }

        /// <summary>
        /// The session ID of this client, used throughout as the local peer ID when comparing
        /// senders and group members.
        /// </summary>
        private static long Own
        {
            get { return ZDOMan.GetSessionID(); }
        }

        private int MaxSize
        {
            // Uses the server value once synced, otherwise the local setting, clamped between 2
            // and EffectNameFontSize; a local value of 1 gives 2.
            get { return Mathf.Clamp(serverSynced ? syncedMaxSize : maxGroupSize.Value, 2, EffectNameFontSize); }
        }

        /// <summary>
        /// Like MaxSize, the server's value replaces the local setting while serverSynced is true;
        /// ShowOnMap below follows the same rule.
        /// </summary>
        private bool NoFriendlyFire
        {
            get { return serverSynced ? syncedNoFriendlyFire : noFriendlyFire.Value; }
        }

        private bool ShowOnMap
        {
            get { return serverSynced ? syncedShowOnMap : showOnMap.Value; }
        }

        private void Update()
        {

            // registeredOn remembers which RPC instance has the handlers. A different instance
            // means a new connection, so the handlers are registered again and every session value
            // below is reset.
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != registeredOn)
            {
                ZRoutedRpc.instance.Register<string>(RpcName, OnVitals);
                ZRoutedRpc.instance.Register<string>(GroupRpcName, OnGroupRpc);
                ZRoutedRpc.instance.Register<string>(ConfigRpcName, OnConfigRpc);
                registeredOn = ZRoutedRpc.instance;
                serverSynced = false; // neue Verbindung; Vorgaben kommen neu vom Server
                nextConfigBroadcast = 0f;
                Received.Clear(); // neue Sitzung, alte Werte dürfen nichts überdecken
                effectIconCache.Clear();    // Effektsymbole neu laden
                loggedMissing.Clear();      // ggf. erneut protokollieren
                spritesByName = null;       // Fallback-Suche nach Symbolen neu laden
                barsLoaded = false;         // HUD-Balken neu suchen
                // Group, pending invite, its alert, outgoing invites and the awaited leader are
                // all cleared so no membership carries into the new session.
                group = null;
                pendingInvite = null;
                RemoveAlert(InviteAlertKey);
                outgoingInvites.Clear();
                awaitingLeader = 0L;
                lastSeen.Clear();
                pins.Clear();    // neue Sitzung: Marker alter Leute sofort weg
                Logger.LogInfo("RPCs registriert.");
            }
            if (!commandsRegistered && Chat.instance != null)
            {
                RegisterCommands();
            }
            bool inventoryOpen = InventoryGui.IsVisible();
            // compactMode is rewritten only when the inventory opens or closes. With autoCompact
            // and compactOutsideInventory on, opening gives false and closing gives true; a manual
            // change in between holds until the next transition.
            if (inventoryOpen != wasInventoryOpen)
            {
                wasInventoryOpen = inventoryOpen;
                // Die Markierung wird nur gepflegt, wenn der Schalter an ist.
                if (autoCompact.Value && Player.m_localPlayer != null)
                {
                    compactMode.Value = !inventoryOpen && compactOutsideInventory.Value;
                }
            }

            if (pendingMapTarget != null)
            {
                // A map target waits up to 2 seconds for the inventory to close; it is shown once
                // and then cleared, or dropped when the time runs out.
                if (Time.time - pendingMapSince > 2f)
                {
                    pendingMapTarget = null;
                }
                else if (!InventoryGui.IsVisible() && Minimap.instance != null)
                {
                    Minimap.instance.ShowPointOnMap(pendingMapTarget.Value);
                    pendingMapTarget = null;
                }
            }
            // The while loop also runs actions that are enqueued while the queue is drained, so
            // the queue is empty after each frame.
            while (uiActions.Count > 0)
            {
                uiActions.Dequeue().Invoke();
            }

            HandleResetWindows();
            // Loading the HUD bars is retried no earlier than nextBarTry until it succeeds.
            if (!barsLoaded && Player.m_localPlayer != null && Time.time >= nextBarTry)
            {
                TryLoadHudBars();
            }
            BroadcastServerConfig();
            HandleTogglePanelKey();
            HandleCompactKey();
            UpdateInviteKeys();
            UpdateLookInvite();
            UpdateGamepadMenu();


            if (Player.m_localPlayer != null)
            {
                TrackActivity(Player.m_localPlayer);
            }

            if (Player.m_localPlayer != null && ZNet.instance != null && Time.time >= nextGroupCheck)
            {
                // The group is checked at most every 2 seconds.
                nextGroupCheck = Time.time + 2f;
                CheckGroup();
            }
            // With the mod disabled, pins are removed and everything below is skipped; the keys,
            // invites and group checks above still run.
            if (!modEnabled.Value)
            {
                if (pins.Count > 0)
                {
                    ClearPins();
                }
                return;
            }

            UpdatePins();
            CheckMemberAlerts();

            // Sending is throttled to one payload per sendInterval seconds.
            if (ZRoutedRpc.instance == null || Player.m_localPlayer == null || Time.time < nextSend)
            {
                return;
            }
            nextSend = Time.time + sendInterval.Value;

            long own = Own;
            string payload = BuildPayload(Player.m_localPlayer);
            // The own payload is handed to OnVitals under the own ID, so the local card is filled
            // by the same path as received data.
            OnVitals(own, payload);

            // Nur direkt an die übrigen Gruppenmitglieder senden.
            if (group != null)
            {
                // Only the other group members receive the payload; without a group nothing goes
                // over the network.
                foreach (GroupMember member in group.Members)
                {
                    if (member.Peer == own)
                    {
                        continue;
                    }

                    ZRoutedRpc.instance.InvokeRoutedRPC(member.Peer, RpcName, payload);
                }
            }
        }

        // Der Server verteilt seine Vorgaben alle fünf Sekunden an alle.
        private void BroadcastServerConfig()
        {
            // Runs only on the server, at most every 5 seconds. The payload is "size|nff|map",
            // e.g. "4|1|0", and peer 0 routes it to everybody.
            if (ZNet.instance == null || ZRoutedRpc.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            if (Time.time < nextConfigBroadcast)
            {
                return;
            }
            nextConfigBroadcast = Time.time + 5f;

            string payload = Mathf.Clamp(maxGroupSize.Value, 2, EffectNameFontSize).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "|" + (noFriendlyFire.Value ? "1" : "0")
                + "|" + (showOnMap.Value ? "1" : "0");
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, ConfigRpcName, payload);
        }

        /// <summary>
        /// Finds the server's peer ID through a reflected method; 0 means unknown, whether the
        /// method is missing or the call throws.
        /// </summary>
        private long ServerPeerId()
        {
            if (GetServerPeerIdMethod == null || ZRoutedRpc.instance == null)
            {
                return 0L;
            }
            try
            {
                return (long)GetServerPeerIdMethod.Invoke(ZRoutedRpc.instance, null);
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Clients accept settings only from the server peer. The server ignores the message, and
        /// when the server ID is unknown the values are refused, with one warning per run.
        /// </summary>
        private void OnConfigRpc(long sender, string msg)
        {
            if (ZNet.instance == null || msg == null)
            {
                return;
            }
            // Vom Server selbst ist nichts zu erfahren – man ist ja der Server
            if (ZNet.instance.IsServer())
            {
                return;
            }
            // Nur der Server entscheidet über die Vorgaben
            long serverPeer = ServerPeerId();
            if (serverPeer == 0L)
            {
                // Ohne bekannten Server keine Vorgaben übernehmen – der Absender wäre nicht prüfbar
                if (!loggedNoServerCheck)
                {
                    loggedNoServerCheck = true;
                    Logger.LogWarning("Server-Vorgaben ignoriert: Absender kann nicht geprüft werden (GetServerPeerID nicht gefunden).");
                }
                return;
            }
            if (sender != serverPeer)
            {
                return;
            }
            string[] parts = (msg ?? "").Split('|');
            // Fewer than three parts or a non-integer size leaves the previous synced values
            // unchanged. "12|1|0" sets the size to 12 clamped to the MaxSize range, NoFriendlyFire
            // true and ShowOnMap false; any flag other than "1" counts as false.
            if (parts.Length < 3 || !int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int size))
            {
                return;
            }
            // Only the first sync after serverSynced was reset, which Update does on a new
            // connection, is logged.
            bool first = !serverSynced;
            syncedMaxSize = Mathf.Clamp(size, 2, EffectNameFontSize);
            syncedNoFriendlyFire = parts[1] == "1";
            syncedShowOnMap = parts[2] == "1";
            serverSynced = true;
            if (first)
            {
                Logger.LogInfo("Server-Vorgaben übernommen: MaxGroupSize=" + syncedMaxSize
                    + ", NoFriendlyFire=" + syncedNoFriendlyFire + ", ShowOnMap=" + syncedShowOnMap);
            }
        }

        // Entscheidet, ob gerade in ein Textfeld getippt wird
        private static bool TypingInText()
        {
            // True while chat has focus or the console, a text input or the map's text input is
            // open; the hotkey handlers then ignore their keys.
            if ((Chat.instance != null && Chat.instance.HasFocus())
                || Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput())
            {
                return true;
            }
            return false;
        }

        private void HandleCompactKey()
        {
            if (TypingInText() || !compactKey.Value.IsDown())
            {
                return;
            }
            ToggleCompact();
        }

        // Stufen: 3 Balken und Effekte, 2 nur Balken, 1 Balken und Essen, 0 alles.
        private int FlagLevel
        {
            get
            {
                if (compactShowFood.Value)
                {
                    return 1;
                }
                return compactShowEffects.Value ? 3 : 2;
            }
        }

        private int StoredLevel
        {
            // With autoCompact the stored level follows compactOutsideInventory, otherwise
            // compactMode; when that flag is false the level is 0 whatever the other flags say.
            get { return !(autoCompact.Value ? compactOutsideInventory.Value : compactMode.Value) ? 0 : FlagLevel; }
        }

        private int GlobalLevel
        {
            // With autoCompact and the inventory open, level 0 (everything) is shown regardless of
            // the stored level.
            get { return autoCompact.Value && InventoryGui.IsVisible() ? 0 : StoredLevel; }
        }

        /// <summary>
        /// The cycle is 0 -&gt; 2 -&gt; 1 -&gt; 3 -&gt; 0; any other value restarts at 0.
        /// </summary>
        private static int NextLevel(int level)
        {
            switch (level)
            {
                case 2:
                    return 1;
                case 0:
                    return 2;
                case 1:
                    return 3;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Writes all four flags so that FlagLevel and StoredLevel reproduce the next level. From
        /// level 2: food true, effects false, outside true, compactMode true, unless autoCompact is
        /// on and the inventory is open, which gives compactMode false. The config is saved at
        /// once.
        /// </summary>
        private void ToggleCompact()
        {
            MarkResize();
            int next = NextLevel(StoredLevel);
            compactShowFood.Value = next == 1;
            compactShowEffects.Value = next == 3;
            compactOutsideInventory.Value = next != 0;
            compactMode.Value = !autoCompact.Value || !InventoryGui.IsVisible() ? next != 0 : false;
            Config.Save();
        }

        /// <summary>
        /// Hover colour when the mouse is over the rect; alpha is multiplied by the current GUI
        /// alpha so fading panels fade the icon too. It reads Event.current, so it must run inside
        /// OnGUI.
        /// </summary>
        private static Color IconColor(Rect r)
        {
            Color c = r.Contains(Event.current.mousePosition) ? ButtonTextHover : ButtonText;
            c.a *= GUI.color.a;
            return c;
        }

        // Zeichnet die Stufe als Strichsymbol: 2 ein Kreuz, 1 zwei Striche, 0 einer, sonst drei.
        private static void DrawLevelGlyph(Rect r, int level)
        {
            // Only repaint events draw; layout and input events pass through.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            // Sizes scale with rect height in units of height/14: at height 28, u = 2, thickness
            // 3.4, width 14 and gap 3.4. Three rows then take 17 and start 8.5 above centre.
            // Thickness never drops below 1 pixel.
            float u = r.height / 14f;
            float thick = Mathf.Max(1f, 1.7f * u);
            float width = 7f * u;
            float gap = 1.7f * u;
            float cx = r.center.x;
            float cy = r.center.y;

            Color old = GUI.color;
            GUI.color = IconColor(r);
            if (level == 2)
            {
                // Kreuz: ein Strich quer, einer hoch
                GUI.DrawTexture(new Rect(cx - width / 2f, cy - thick / 2f, width, thick), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(cx - thick / 2f, cy - width / 2f, thick, width), Texture2D.whiteTexture);
            }
            else
            {
                int rows = level == 1 ? 2 : level == 0 ? 1 : 3;
                float blockHeight = rows * thick + (rows - 1) * gap;
                float top = cy - blockHeight / 2f;
                for (int i = 0; i < rows; i++)
                {
                    GUI.DrawTexture(new Rect(cx - width / 2f, top + i * (thick + gap), width, thick), Texture2D.whiteTexture);
                }
            }
            // Restoring the colour keeps later GUI drawing from being tinted.
            GUI.color = old;
        }

        private static string LevelName(int level)
        {
            switch (level)
            {
                case 2:
                    return Tr("only bars", "nur Balken");
                case 1:
                    return Tr("bars and food", "Balken und Essen");
                case 0:
                    return Tr("everything", "alles");
                default:
                    return Tr("bars and effects", "Balken und Effekte");
            }
        }

        // Klick: X\nJetzt: Y, bei Bedarf noch eine Zeile dahinter
        private static string NowClick(string now, string click, string note = null)
        {
            // The click line comes first, then the current state; the note is added as a third
            // line only when it is not null or empty.
            string text = string.Format(Tr("Click: {0}", "Klick: {0}"), click) + "\n"
                + string.Format(Tr("Now: {0}", "Jetzt: {0}"), now);
            return string.IsNullOrEmpty(note) ? text : text + "\n" + note;
        }

        private static string ClickOnly(string click, string note = null)
        {
            string text = string.Format(Tr("Click: {0}", "Klick: {0}"), click);
            return string.IsNullOrEmpty(note) ? text : text + "\n" + note;
        }

        private string LevelHint(int level)
        {
            int next = NextLevel(level);
            // With autoCompact the hint describes the state with the inventory closed, because the
            // inventory always shows level 0.
            if (autoCompact.Value)
            {
                return string.Format(Tr("Click: {0}", "Klick: {0}"), LevelName(next)) + "\n"
                    + string.Format(Tr("Now with the inventory closed: {0}", "Jetzt bei geschlossenem Inventar: {0}"), LevelName(level)) + "\n"
                    + Tr("In the inventory you always see everything", "Im Inventar siehst du immer alles");
            }

            // Ohne Schalter gilt der Knopf auch bei offenem Inventar.
            bool note = (next == 1 || next == 2) && showEffects.Value;
            return NowClick(LevelName(level), LevelName(next),
                note ? Tr("Your own effects stay visible in the inventory", "Deine eigenen Effekte bleiben im Inventar sichtbar") : null);
        }

        private static string LayoutHint(bool sideBySide)
        {
            return NowClick(
                sideBySide ? Tr("side by side", "nebeneinander") : Tr("below each other", "untereinander"),
                sideBySide ? Tr("below each other", "untereinander") : Tr("side by side", "nebeneinander"));
        }

        private void ToggleLayout()
        {
            MarkResize();
            // Flips panelLayout between the two strings according to the current Horizontal value
            // and saves immediately.
            panelLayout.Value = Horizontal ? "Vertical" : "Horizontal";
            Config.Save();
        }

        private void DrawLayoutIcon(Rect r, bool sideBySide)
        {
            Color old = GUI.color;
            GUI.color = IconColor(r);
            // Symbol: zwei Spalten nebeneinander oder zwei Zeilen untereinander
            float u = r.height / 20f;
            float cx = r.x + r.width / 2f;
            float cy = r.y + r.height / 2f;
            Texture2D white = Texture2D.whiteTexture;
            if (sideBySide)
            {
                GUI.DrawTexture(new Rect(cx - 6f * u, cy - 5f * u, 5f * u, LookInviteRange * u), white);
                GUI.DrawTexture(new Rect(cx + 1f * u, cy - 5f * u, 5f * u, LookInviteRange * u), white);
            }
            else
            {
                GUI.DrawTexture(new Rect(cx - 6f * u, cy - 5f * u, GripSize * u, 4f * u), white);
                GUI.DrawTexture(new Rect(cx - 6f * u, cy + 1f * u, GripSize * u, 4f * u), white);
            }
            GUI.color = old;
        }

        private void HandleResetWindows()
        {
            // One-shot trigger: the flag is reset first, so each time the setting is switched on
            // the reset runs once.
            if (!resetWindows.Value)
            {
                return;
            }
            resetWindows.Value = false;

            // Nur Werte anfassen, die die Anzeige betreffen.
            // Tasten, Server-Vorgaben und die übrigen Schalter bleiben unberührt.
            panelX.Value = (float)panelX.DefaultValue;
            panelY.Value = (float)panelY.DefaultValue;
            menuX.Value = (float)menuX.DefaultValue;
            menuY.Value = (float)menuY.DefaultValue;
            scale.Value = (float)scale.DefaultValue;
            menuScale.Value = (float)menuScale.DefaultValue;
            alertPositionX.Value = (float)alertPositionX.DefaultValue;
            alertPositionY.Value = (float)alertPositionY.DefaultValue;
            panelLinked.Value = true;
            cardPositions.Value = "";
            hiddenCards.Value = "";
            collapsedCards.Value = "";
            foodCards.Value = "";
            effectCards.Value = "";
            cardWidth.Value = (float)cardWidth.DefaultValue;
            // The panel and menu heights are set to 0 and the card lists emptied, rather than
            // taking their defaults.
            panelHeight.Value = 0f;
            panelHeightH.Value = 0f;
            menuWidthV.Value = (float)menuWidthV.DefaultValue;
            menuHeightV.Value = 0f;
            menuWidthH.Value = (float)menuWidthH.DefaultValue;
            menuHeightH.Value = 0f;
            compactShowFood.Value = (bool)compactShowFood.DefaultValue;
            compactShowEffects.Value = (bool)compactShowEffects.DefaultValue;
            Config.Save();
        }

        private void HandleTogglePanelKey()
        {
            // Ignored while typing; each press flips showPanel and saves at once.
            if (TypingInText() || !togglePanelKey.Value.IsDown())
            {
                return;
            }
            showPanel.Value = !showPanel.Value;
            Config.Save();
        }

        // Liest die in Valheim eingestellte Sprache; null, wenn sie nicht zu ermitteln ist.
        private static string ValheimLanguage()
        {
            if (Localization.instance == null)
            {
                return null;
            }
            // The reflection lookup runs once; a missing method is remembered as null and not
            // searched again.
            if (!selectedLanguageLookedUp)
            {
                selectedLanguageMethod = typeof(Localization).GetMethod("GetSelectedLanguage",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                selectedLanguageLookedUp = true;
            }
            if (selectedLanguageMethod == null)
            {
                return null;
            }
            try
            {
                return selectedLanguageMethod.Invoke(Localization.instance, null) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Invariant culture keeps the text free of locale-specific signs, so L2S and TryL
        /// round-trip IDs between clients.
        /// </summary>
        private static string L2S(long v)
        {
            return v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool TryL(string s, out long v)
        {
            return long.TryParse(s, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        private static void SendGroup(long peer, string msg)
        {
            if (ZRoutedRpc.instance != null)
            {
                // Without an RPC instance the message is dropped.
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, GroupRpcName, msg);
            }
        }

        // Die Liste der Online-Spieler wird höchstens einmal pro Bild neu aufgebaut.
        private bool IsOnline(long peer)
        {
            // The own peer always counts as online, even before its character appears in the
            // player list.
            if (peer == Own)
            {
                return true;
            }
            // The set is rebuilt only when the frame number changes, so many calls in one frame
            // share a single player-list scan. Players without a character are absent from it and
            // count as offline.
            if (onlineSetFrame != Time.frameCount)
            {
                onlineSetFrame = Time.frameCount;
                onlineSet.Clear();
                List<KeyValuePair<long, string>> online = OnlinePlayers();
                foreach (KeyValuePair<long, string> pair in online)
                {
                    onlineSet.Add(pair.Key);
                }
            }
            return onlineSet.Contains(peer);
        }

        // Ein Mitglied ohne Lebenspunkte gilt als wiederbelebend, solange es ohne Figur
        // in der Spielerliste steht oder seine letzte Meldung kurz zurückliegt.
        private bool Respawning(long peer, string name, Vitals last)
        {
            // An entry with health above 0, older than 120 seconds or missing means not
            // respawning.
            if (last == null || last.Health > 0f || Time.time - last.LastUpdate > 120f)
            {
                return false;
            }
            if (ZNet.instance != null)
            {
                List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList();
                if (players != null)
                {
                    // Ohne Figur (keine ZDOID) in der Spielerliste: gerade beim Wiederbeleben
                    foreach (ZNet.PlayerInfo p in players)
                    {
                        if (p.m_characterID.IsNone() && !string.IsNullOrEmpty(name) && p.m_name == name)
                        {
                            return true;
                        }
                    }
                }
            }
            // Otherwise recent data decides: health 0 with the last update 30 seconds ago and no
            // characterless list entry of that name gives false; 10 seconds ago gives true.
            return Time.time - last.LastUpdate < 20f;
        }

        private List<KeyValuePair<long, string>> OnlinePlayers()
        {
            List<KeyValuePair<long, string>> result = new List<KeyValuePair<long, string>>();
            if (ZNet.instance == null)
            {
                return result;
            }
            List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList();
            if (players == null)
            {
                return result;
            }
            foreach (ZNet.PlayerInfo p in players)
            {
                // Players without a character are skipped; the key is the UserID of the
                // character's ZDOID and a null name becomes "?".
                if (p.m_characterID.IsNone())
                {
                    continue; // noch ohne Figur
                }
                result.Add(new KeyValuePair<long, string>(p.m_characterID.UserID, p.m_name ?? "?"));
            }
            return result;
        }

        private string OwnName()
        {
            // The last name found is cached, so a short absence from the player list still returns
            // it; "?" only when it was never found.
            long own = Own;
            foreach (KeyValuePair<long, string> online in OnlinePlayers())
            {
                if (online.Key == own && !string.IsNullOrEmpty(online.Value))
                {
                    cachedOwnName = online.Value;
                    break;
                }
            }
            return string.IsNullOrEmpty(cachedOwnName) ? "?" : cachedOwnName;
        }

        /// <summary>
        /// PlayerId is 0 while there is no local player.
        /// </summary>
        private GroupMember SelfMember()
        {
            return new GroupMember
            {
                Peer = Own,
                PlayerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L,
                Name = OwnName()
            };
        }

        // Serialisierung: STATE|leader|peer,pid,name#peer,pid,name
        private static string SerializeState(GroupState g)
        {
            // Leader 5 with members (5, 100, A) and (7, 200, B) gives "STATE|5|5,100,A#7,200,B";
            // names pass through Clean before being written.
            System.Text.StringBuilder sb = new System.Text.StringBuilder("STATE|");
            sb.Append(L2S(g.Leader)).Append('|');
            for (int i = 0; i < g.Members.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append('#');
                }
                GroupMember m = g.Members[i];
                sb.Append(L2S(m.Peer)).Append(',').Append(L2S(m.PlayerId)).Append(',').Append(Clean(m.Name));
            }
            return sb.ToString();
        }

        private static GroupState ParseState(string[] parts)
        {
            // parts is the message split on '|'; parts[0] is not checked here. An unparsable
            // leader gives null.
            if (parts.Length < 3)
            {
                return null;
            }
            long leader;
            if (!TryL(parts[1], out leader))
            {
                return null;
            }
            GroupState g = new GroupState { Leader = leader };
            if (parts[2].Length > 0)
            {
                string[] entries = parts[2].Split('#');
                for (int i = 0; i < entries.Length; i++)
                {
                    string[] f = entries[i].Split(',');
                    long peer;
                    long pid;
                    // Member entries with fewer than three fields or non-numeric IDs are skipped
                    // silently.
                    if (f.Length >= 3 && TryL(f[0], out peer) && TryL(f[1], out pid))
                    {
                        g.Members.Add(new GroupMember { Peer = peer, PlayerId = pid, Name = f[2] });
                    }
                }
            }
            // A state whose leader is not among the parsed members is rejected as a whole.
            if (g.Find(leader) == null)
            {
                return null;
            }
            return g;
        }

        // Gruppe an alle Mitglieder verteilen (optional auch an einen Extra-Peer)
        private static void Broadcast(GroupState g, long extraPeer = 0L)
        {
            // Every member except the local peer gets the state; extraPeer lets one more peer
            // receive it, and is skipped when 0 or the own ID.
            string msg = SerializeState(g);
            long own = Own;
            foreach (GroupMember m in g.Members)
            {
                if (m.Peer == own)
                {
                    continue;
                }
                SendGroup(m.Peer, msg);
            }
            if (extraPeer != 0L && extraPeer != own)
            {
                SendGroup(extraPeer, msg);
            }
        }

        private void Notify(string text, bool center, bool toChat = true)
        {
            // Nothing is shown while the mod is disabled.
            if (!modEnabled.Value)
            {
                return;
            }
            // "Vanilla" uses the game's message HUD, centre or top left; any other style shows the
            // mod's own alert for noticeSeconds.
            if (noticeStyle.Value == "Vanilla")
            {
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text, 0, null, false, true);
                }
            }
            else
            {
                ShowAlert(text, noticeSeconds.Value, HeaderGold, null, null, false);
            }
            // A copy goes to chat only when the caller allows it, alertsInChat is on and the chat
            // exists.
            if (toChat && alertsInChat.Value && Chat.instance != null)
            {
                ((Terminal)Chat.instance).AddString("[" + T("Gruppe", "Group") + "] " + text);
            }
        }
    }
}
