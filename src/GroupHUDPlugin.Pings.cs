/*
 * Group pings and shared grave markers on the map. A ping key or controller combo casts a ray from
 * the screen centre, picks the first thing hit within range and builds a "PING|..." message. The
 * message goes to every other group member and through ReceivePing locally, which keeps one
 * PingMark per owner with a minimap pin. UpdatePings moves following pings, tints their pins and
 * expires them. Graves arrive through ReceiveGrave as map pins; UpdateGraves drops them, along
 * with the player's own graves, once no tombstone stands there, and tells the group with
 * "GRAVEX|...".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Coordinates sit in parts[2..4], the same name|x|y|z layout that UpdateGraves sends.
        /// Input with fewer than five parts, or with any coordinate that TryF rejects, is ignored.
        /// </summary>
        private void ReceiveGrave(long owner, string name, string[] parts, bool remove)
        {
            if (parts.Length < 5 || !TryF(parts[2], out float x) || !TryF(parts[3], out float y) || !TryF(parts[4], out float z))
                return;
            Vector3 pos = new Vector3(x, y, z);
            if (remove)
            {
                // Removal matches only marks from the same owner and takes the nearest one, so two
                // graves of one player a few metres apart lose only the closest.
                GraveMark hit = graves.Where(m => m.Owner == owner)
                    .OrderBy(m => Vector3.Distance(m.Pos, pos)).FirstOrDefault();
                if (hit != null && Vector3.Distance(hit.Pos, pos) < GraveMatchRange)
                    RemoveGrave(hit);
                return;
            }
            // Adding honours the groupGraves setting and needs a live minimap, but removal above
            // runs regardless so stale marks can still be cleared.
            if (!groupGraves.Value || Minimap.instance == null)
                return;
            var g = new GraveMark { Owner = owner, Name = name, Pos = pos };
            // If AddPin throws, the mark is still stored without a pin, so UpdateGraves can still
            // track and remove it.
            try
            {
                g.Pin = Minimap.instance.AddPin(pos, Minimap.PinType.Death, string.Format(T("Grab von {0}", "{0}'s grave"), name), false, false);
            }
            catch { }
            graves.Add(g);
            // Zeroing nextPinUpdate makes the next pin refresh run at once rather than waiting out
            // its timer.
            nextPinUpdate = 0f;
        }

        /// <summary>
        /// Minimap keeps its pin list in the private field m_pins, so it is read by reflection; if
        /// the field is missing or not a PinData list, nothing is removed.
        /// </summary>
        private void RemoveOwnDeathPin(Vector3 pos)
        {
            if (Minimap.instance == null)
                return;
            try
            {
                FieldInfo pf = AccessTools.Field(typeof(Minimap), "m_pins");
                var pins = pf != null ? pf.GetValue(Minimap.instance) as List<Minimap.PinData> : null;
                if (pins == null)
                    return;
                Minimap.PinData best = null;
                // Only Death pins closer than GraveMatchRange count, and the nearest wins. Pins
                // that belong to group grave marks are skipped so another player's grave pin is
                // never taken.
                float bd = GraveMatchRange;
                foreach (var pin in pins)
                {
                    if (pin == null || pin.m_type != Minimap.PinType.Death || graves.Any(g => g.Pin == pin))
                        continue;
                    // Distance is measured on the ground plane with y set to 0, so a height
                    // mismatch between the pin and the recorded death spot does not block the
                    // match.
                    float d = Vector3.Distance(new Vector3(pin.m_pos.x, 0f, pin.m_pos.z), new Vector3(pos.x, 0f, pos.z));
                    if (d < bd)
                    {
                        bd = d;
                        best = pin;
                    }
                }
                if (best != null)
                    Minimap.instance.RemovePin(best);
            }
            catch { }
        }

        /// <summary>
        /// The mark leaves the list even when removing its pin throws, so a broken pin cannot keep
        /// a grave alive.
        /// </summary>
        private void RemoveGrave(GraveMark g)
        {
            try
            {
                if (g.Pin != null && Minimap.instance != null)
                    Minimap.instance.RemovePin(g.Pin);
            }
            catch { }
            graves.Remove(g);
        }

        private void UpdateGraves()
        {
            // Runs at most every 2 seconds, and only when the local player is within
            // GraveCheckRange of some known grave, because it scans every loaded TombStone.
            if (Time.time < nextGraveCheck)
                return;
            nextGraveCheck = Time.time + 2f;
            Player me = Player.m_localPlayer;
            if (me == null || (graves.Count == 0 && ownGraves.Count == 0))
                return;
            Vector3 here = me.transform.position;
            bool near = graves.Any(g => Vector3.Distance(here, g.Pos) < GraveCheckRange)
                || ownGraves.Any(p => Vector3.Distance(here, p) < GraveCheckRange);
            if (!near)
                return;
            TombStone[] stones;
            try
            {
                stones = UnityEngine.Object.FindObjectsOfType<TombStone>();
            }
            catch { return; }
            // A grave counts as present when any tombstone lies within GraveMatchRange of its
            // recorded position.
            Func<Vector3, bool> exists = p =>
                stones.Any(st => st != null && Vector3.Distance(st.transform.position, p) < GraveMatchRange);
            // ToList copies the list so RemoveGrave can change graves during the loop; graves
            // beyond GraveCheckRange are left alone.
            foreach (var g in graves.ToList())
                if (Vector3.Distance(here, g.Pos) < GraveCheckRange && !exists(g.Pos))
                    RemoveGrave(g);
            // A vanished own grave is dropped here, its game-made death pin is removed, and the
            // group is told so peers can drop their matching marks.
            foreach (var p in ownGraves.ToList())
                if (Vector3.Distance(here, p) < GraveCheckRange && !exists(p))
                {
                    ownGraves.Remove(p);
                    RemoveOwnDeathPin(p);
                    SendToGroup("GRAVEX|" + Clean(OwnName()) + "|" + F(p.x) + "|" + F(p.y) + "|" + F(p.z));
                }
        }

        /// <summary>
        /// The style is copied from nameStyle and copied again only when nameStyle becomes a
        /// different object; the colour is reapplied on each call in case the group colour changed.
        /// </summary>
        private GUIStyle PingNameStyle()
        {
            if (pingNameStyle == null || pingNameBase != nameStyle)
            {
                pingNameBase = nameStyle;
                pingNameStyle = new GUIStyle(nameStyle);
            }
            pingNameStyle.normal.textColor = PingColor(null);
            return pingNameStyle;
        }


        /// <summary>
        /// Shift and Tab stand in for each other, and left and right Alt or Control are
        /// interchangeable. Example: a shortcut listing LeftShift passes while RightShift or Tab is
        /// held.
        /// </summary>
        private static bool ModHeld(KeyCode m)
        {
            if (m == KeyCode.LeftShift || m == KeyCode.RightShift || m == KeyCode.Tab)
                return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.Tab);
            if (m == KeyCode.LeftAlt || m == KeyCode.RightAlt)
                return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (m == KeyCode.LeftControl || m == KeyCode.RightControl)
                return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            return Input.GetKey(m);
        }

        /// <summary>
        /// True only on the frame the main key goes down while every listed modifier is held; keys
        /// not listed in the shortcut are not checked. An unbound main key never fires.
        /// </summary>
        private static bool ShortcutDown(KeyboardShortcut k)
        {
            if (k.MainKey == KeyCode.None)
                return false;
            try
            {
                if (!Input.GetKeyDown(k.MainKey))
                    return false;
                foreach (KeyCode m in k.Modifiers)
                    if (!ModHeld(m))
                        return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns false for a shortcut with no modifiers, so a bare Mouse2 ping key never claims
        /// the secondary attack in PingBlocks.
        /// </summary>
        private static bool ShortcutModsHeld(KeyboardShortcut k)
        {
            if (k.MainKey == KeyCode.None || !k.Modifiers.Any())
                return false;
            try
            {
                foreach (KeyCode m in k.Modifiers)
                    if (!ModHeld(m))
                        return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Maps the controllerPing setting to the second pad button, JoyRStick for "LB+R3" or
        /// JoyDPadUp for "LB+DPadUp"; "Off", null or any other value yields null, which disables
        /// the pad combo.
        /// </summary>
        private string PingPadSecond
        {
            get
            {
                string c = controllerPing.Value ?? "Off";
                if (c == "LB+R3")
                    return "JoyRStick";
                return c == "LB+DPadUp" ? "JoyDPadUp" : null;
            }
        }

        /// <summary>
        /// Any of the three bumper-style inputs counts as LB, and R3 below likewise accepts several
        /// names, so the combo still works under different pad input names.
        /// </summary>
        private static bool PingLbHeld()
        {
            return PadHeld("JoyLBumper") || PadHeld("JoyBlock") || PadHeld("JoyTabLeft");
        }

        private static bool PingSecondDown(string second)
        {
            if (second == "JoyRStick")
                return PadDown("JoyRStick") || PadDown("JoyHide") || PadDown("JoyRadial") || PadDown("JoyCrouch");
            return PadDown(second);
        }

        private static bool PingSecondHeld(string second)
        {
            if (second == "JoyRStick")
                return PadHeld("JoyRStick") || PadHeld("JoyHide") || PadHeld("JoyRadial") || PadHeld("JoyCrouch");
            return PadHeld(second);
        }

        /// <summary>
        /// Answers whether the game input called name should be held back from the game because it
        /// belongs to the ping combo. Everything returns false while the mod is off or there is no
        /// local player.
        /// </summary>
        private bool PingBlocks(string name)
        {
            if (!modEnabled.Value || Player.m_localPlayer == null)
                return false;
            if (name.IndexOf("SecondaryAttack", StringComparison.OrdinalIgnoreCase) >= 0 && !name.StartsWith("Joy", StringComparison.Ordinal))
            {
                KeyboardShortcut use = pingKey.Value;
                // True when the middle mouse button (the secondary attack) is the ping key and its
                // modifiers are held, so the input belongs to the ping.
                if (use.MainKey == KeyCode.Mouse2 && ShortcutModsHeld(use))
                    return true;
            }
            // Past this point only pad inputs are considered, and only with a pad combo set, no
            // inventory open and the controller in use.
            if (!name.StartsWith("Joy", StringComparison.Ordinal))
                return false;
            string pad = PingPadSecond;
            if (pad == null || InventoryGui.IsVisible() || !ControllerInUse())
                return false;
            // The latch keeps the second button blocked after a pad ping fired, even if LB is let
            // go before that button, until HandlePingKey clears it.
            if (!padPingLatch && !PingLbHeld())
                return false;
            // For R3 the stick click, crouch, hide and any radial input are all blocked, since
            // these share the stick on a pad.
            if (pad == "JoyRStick")
                return name == "JoyRStick" || name == "JoyCrouch" || name == "JoyHide" ||
                    name.StartsWith("JoyRadial", StringComparison.Ordinal);
            return pad == "JoyDPadUp" && name == "JoyDPadUp";
        }

        /// <summary>
        /// Polls the ping inputs each time it is called and fires DoPing at most once per call.
        /// </summary>
        private void HandlePingKey()
        {
            Player me = Player.m_localPlayer;
            if (me == null || !modEnabled.Value)
                return;
            string pad = PingPadSecond;
            // The latch is cleared as soon as the second button is released or the combo is
            // switched off, before the typing and menu checks, so it cannot stay set behind an
            // open menu.
            if (padPingLatch && (pad == null || !PingSecondHeld(pad)))
                padPingLatch = false;
            if (TypingInText())
                return;
            if (InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || StoreGui.IsVisible())
                return;
            bool down = ShortcutDown(pingKey.Value) || ShortcutDown(pingKeyAlternative.Value);
            // The pad combo is tried only when neither keyboard shortcut fired: LB held and the
            // second button pressed this frame, which also sets the latch.
            if (!down && pad != null && ControllerInUse() && PingLbHeld() && PingSecondDown(pad))
            {
                down = true;
                padPingLatch = true;
            }
            if (down)
                DoPing(me);
        }

        private void DoPing(Player me)
        {
            Camera cam = Camera.main;
            if (cam == null)
                return;
            // The ray starts from the centre of the view. Range is measured from the player, not
            // the camera, so the ray runs 20 m longer to cover the distance from a camera behind
            // the player; pingRange is clamped to 20..500, so a setting of 600 gives a 520 m ray.
            Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            float maxDist = Mathf.Clamp(pingRange.Value, 20f, 500f);
            RaycastHit[] hits = Physics.RaycastAll(ray, maxDist + 20f, ~0,
                QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted nearest first.
            Array.Sort(hits, (p, q) => p.distance.CompareTo(q.distance));
            RaycastHit? best = null;
            foreach (RaycastHit hit in hits)
            {
                // The first hit not on the local player is taken, unless it lies beyond maxDist
                // from the player, in which case nothing is pinged.
                if (hit.collider == null || hit.collider.GetComponentInParent<Player>() == me)
                    continue;
                if (Vector3.Distance(hit.point, me.transform.position) > maxDist)
                    break;
                best = hit;
                break;
            }
            if (!best.HasValue)
            {
                ShowAlert(string.Format(T("Ping: nichts im Blick (bis {0} m)", "Ping: nothing in sight (up to {0} m)"), Mathf.RoundToInt(maxDist)), 1.5f, HeaderGold, null, "ping", false);
                return;
            }
            RaycastHit hit9 = best.Value;
            string label = "";
            bool follow = false;
            float offset = 0f;
            ZDOID target = ZDOID.None;
            Vector3 pos = hit9.point;
            Character ch = hit9.collider.GetComponentInParent<Character>();
            // A living character makes a following ping keyed by its network id. The marker height
            // is the collider top above the character's root plus 0.4, clamped to 1..12; a
            // collider top 1.8 above the root gives 2.2.
            if (ch != null && ch != me && !ch.IsDead())
            {
                ZNetView nv = ch.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.GetZDO() != null)
                {
                    target = nv.GetZDO().m_uid;
                    follow = true;
                    offset = Mathf.Clamp(hit9.collider.bounds.max.y - ch.transform.position.y + 0.4f, 1f, 12f);
                    pos = ch.transform.position + Vector3.up * offset;
                }
                // Players are labelled by their player name, other characters by their raw m_name,
                // which PingLabel localizes on display.
                label = ch is Player pl ? pl.GetPlayerName() : ch.m_name;
            }
            else
            {
                // Anything else is labelled by its hover name, or failing that by the name of the
                // building piece it belongs to.
                Hoverable hv = hit9.collider.GetComponentInParent<Hoverable>();
                if (hv != null)
                    try { label = hv.GetHoverName(); } catch { }
                if (string.IsNullOrEmpty(label))
                {
                    Piece pc = hit9.collider.GetComponentInParent<Piece>();
                    if (pc != null)
                        label = pc.m_name;
                }
            }
            // Rich-text tags are stripped with a non-greedy pattern, and the label is cut to 40
            // characters.
            label = Clean(Regex.Replace(label ?? "", "<.*?>", "")).Trim();
            if (label.Length > 40)
                label = label.Substring(0, 40);
            long owner = Own;
            PingMark own;
            // Pinging the same live target, or a fixed spot within 2.5 m of one's own still-active
            // ping, takes the ping back instead: it is removed locally and PINGX goes to the
            // group.
            if (pings.TryGetValue(owner, out own) && Time.time < own.Until &&
                (follow && own.Follow && own.Target == target ||
                 !follow && !own.Follow && Vector3.Distance(own.Pos, pos) < 2.5f))
            {
                RemovePing(owner);
                SendToGroup("PINGX|" + Clean(OwnName()));
                return;
            }
            // Layout: PING|name|x|y|z|targetUser|targetId|offset|label. A fixed ping sends 0|0 as
            // its target, which ReceivePing reads as not following.
            string msg = "PING|" + Clean(OwnName()) + "|" + F(pos.x) + "|" + F(pos.y) + "|" + F(pos.z) +
                "|" + (follow ? L2S(target.UserID) + "|" + target.ID.ToString(CultureInfo.InvariantCulture) : "0|0") +
                "|" + F(offset) + "|" + label;
            SendToGroup(msg);
            // The sender's own ping goes through the same ReceivePing path, so it gets the same
            // pin, lifetime and sound as the pings it receives.
            ReceivePing(owner, OwnName(), msg.Split('|'));
        }

        /// <summary>
        /// Does nothing without a group and skips the local peer, so only other members receive the
        /// message.
        /// </summary>
        private void SendToGroup(string msg)
        {
            if (group == null)
                return;
            long self = Own;
            foreach (GroupMember m in group.Members)
                if (m.Peer != self)
                    SendGroup(m.Peer, msg);
        }

        /// <summary>
        /// At least nine parts are needed. The label is rejoined from parts[8] onward with "|" so a
        /// label that holds pipes survives the split.
        /// </summary>
        private void ReceivePing(long owner, string from, string[] parts)
        {
            if (parts.Length < 9)
                return;
            if (!TryF(parts[2], out float x) || !TryF(parts[3], out float y) || !TryF(parts[4], out float z))
                return;
            TryL(parts[5], out long uUser);
            uint.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint uId);
            TryF(parts[7], out float offset);
            string label = string.Join("|", parts, 8, parts.Length - 8);
            // Each owner has one ping at a time, so any earlier ping and its pin are removed
            // first.
            RemovePing(owner);
            var p = new PingMark
            {
                Owner = owner,
                From = from,
                Pos = new Vector3(x, y, z),
                Offset = offset,
                Label = label,
                Created = Time.time,
                Until = Time.time + Mathf.Clamp(pingSeconds.Value, 2f, 60f)
            };
            // A target of 0 and 0 means a fixed ping; any other value makes it follow that network
            // object.
            if (uUser != 0L || uId != 0u)
            {
                p.Target = new ZDOID(uUser, uId);
                p.Follow = true;
            }
            try
            {
                if (Minimap.instance != null)
                {
                    // The pin is created with the Icon3 type and then given the game's ping sprite
                    // when one was found; it is named "sender: label", or just the sender when the
                    // label is empty.
                    p.Pin = Minimap.instance.AddPin(p.Pos, Minimap.PinType.Icon3, from +
                        (PingLabel(p).Length > 0 ? ": " + PingLabel(p) : ""), false, false);
                    Sprite ps = PingSprite();
                    if (p.Pin != null && ps != null)
                        p.Pin.m_icon = ps;
                }
            }
            catch { }
            pings[owner] = p;
            PlayPingSound();
        }

        private void RemovePing(long owner)
        {
            PingMark p;
            if (!pings.TryGetValue(owner, out p))
                return;
            try
            {
                if (p.Pin != null && Minimap.instance != null)
                    Minimap.instance.RemovePin(p.Pin);
            }
            catch { }
            pings.Remove(owner);
        }

        /// <summary>
        /// Localization runs on the receiving side, so raw names sent by DoPing show in each
        /// player's own language; on any failure the raw label is returned.
        /// </summary>
        private string PingLabel(PingMark p)
        {
            if (string.IsNullOrEmpty(p.Label))
                return "";
            try
            {
                return Localization.instance != null ? Localization.instance.Localize(p.Label) : p.Label;
            }
            catch
            {
                return p.Label;
            }
        }

        /// <summary>
        /// Applies the group colour to every ping pin and every grave pin; UpdatePings calls
        /// TintPin for pings on each pass as well.
        /// </summary>
        private void TintPingPins()
        {
            foreach (PingMark p in pings.Values)
                TintPin(p);
            foreach (GraveMark g in graves)
                TintPinColor(g.Pin);
        }

        /// <summary>
        /// The pin's icon image lives in the field m_iconElement, found by reflection once and
        /// cached; the flag is shared with TintPin so the lookup runs only once between them.
        /// </summary>
        private void TintPinColor(Minimap.PinData pin)
        {
            if (pin == null)
                return;
            try
            {
                if (!pinIconLooked)
                {
                    pinIconLooked = true;
                    pinIconField = AccessTools.Field(typeof(Minimap.PinData), "m_iconElement");
                }
                Image im = pinIconField != null ? pinIconField.GetValue(pin) as Image : null;
                if (im != null)
                    im.color = PingColor(null);
                TintPinName(pin);
            }
            catch { }
        }

        /// <summary>
        /// The pin's name label is found by searching on the first call only. It takes the first
        /// non-string field of PinData whose name contains "Name", then the first field inside that
        /// type whose type has a public writable Color property named color. The result is logged
        /// once, and if either search fails, later calls return early.
        /// </summary>
        private void TintPinName(Minimap.PinData pin)
        {
            try
            {
                if (!pinNameLooked)
                {
                    pinNameLooked = true;
                    foreach (var f in typeof(Minimap.PinData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (f.FieldType != typeof(string) && f.Name.IndexOf("Name", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            pinNameDataField = f;
                            break;
                        }
                    if (pinNameDataField != null)
                        foreach (var f in pinNameDataField.FieldType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            var pr = f.FieldType.GetProperty("color", BindingFlags.Instance | BindingFlags.Public);
                            if (pr != null && pr.PropertyType == typeof(Color) && pr.CanWrite)
                            {
                                pinNameTextField = f;
                                pinNameColorProp = pr;
                                break;
                            }
                        }
                    Logger.LogInfo("Map pin label: " + (pinNameTextField != null ? pinNameDataField.Name + "." + pinNameTextField.Name : "not found"));
                }
                if (pinNameTextField == null)
                    return;
                object data = pinNameDataField.GetValue(pin);
                object tmp = data != null ? pinNameTextField.GetValue(data) : null;
                // Unity objects are checked with Unity's own equality so a destroyed label is
                // skipped; other objects only need to be non-null.
                if (tmp != null && (!(tmp is UnityEngine.Object) || (UnityEngine.Object)tmp != null))
                    pinNameColorProp.SetValue(tmp, PingColor(null), null);
            }
            catch { }
        }

        /// <summary>
        /// Expired keys are collected and removed after the loop, because the dictionary cannot
        /// change while it is being enumerated.
        /// </summary>
        private void UpdatePings()
        {
            if (pings.Count == 0)
                return;
            List<long> expired = null;
            foreach (var kv in pings)
            {
                PingMark p = kv.Value;
                TintPin(p);
                if (Time.time >= p.Until)
                {
                    (expired ?? (expired = new List<long>())).Add(kv.Key);
                    continue;
                }
                if (!p.Follow)
                    continue;
                try
                {
                    // A following ping tracks the live instance when it is loaded. A dead
                    // character stops being followed and fades within 1.5 seconds, never later
                    // than the ping's original end.
                    GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(p.Target) : null;
                    if (go != null)
                    {
                        Character c = go.GetComponent<Character>();
                        if (c != null && c.IsDead())
                        {
                            p.Follow = false;
                            p.Until = Mathf.Min(p.Until, Time.time + 1.5f);
                        }
                        else
                            p.Pos = go.transform.position + Vector3.up * p.Offset;
                    }
                    else
                    {
                        // When no instance is loaded, the ping follows the position stored in the
                        // object's ZDO. If that is gone too, it stops following and fades out the
                        // same way.
                        var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(p.Target) : null;
                        if (zdo != null)
                            p.Pos = zdo.GetPosition() + Vector3.up * p.Offset;
                        else
                        {
                            p.Follow = false;
                            p.Until = Mathf.Min(p.Until, Time.time + 1.5f);
                        }
                    }
                    if (p.Pin != null)
                        p.Pin.m_pos = p.Pos;
                }
                catch { }
            }
            if (expired != null)
                foreach (long k in expired)
                    RemovePing(k);
        }

        /// <summary>
        /// Always the group colour with alpha forced to 1; the ping argument is not used.
        /// </summary>
        private Color PingColor(PingMark p)
        {
            Color c = groupColor.Value;
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// Besides the colour, the icon sprite is swapped back to the ping sprite when it differs.
        /// </summary>
        private void TintPin(PingMark p)
        {
            if (p.Pin == null)
                return;
            try
            {
                if (!pinIconLooked)
                {
                    pinIconLooked = true;
                    pinIconField = AccessTools.Field(typeof(Minimap.PinData), "m_iconElement");
                }
                Image im = pinIconField != null ? pinIconField.GetValue(p.Pin) as Image : null;
                if (im != null)
                {
                    Sprite ps = PingSprite();
                    if (ps != null && im.sprite != ps)
                        im.sprite = ps;
                    im.color = PingColor(p);
                }
                TintPinName(p.Pin);
            }
            catch { }
        }

        /// <summary>
        /// The lookup runs once. It searches the Minimap's private m_icons list for the entry whose
        /// m_name is PinType.Ping and takes its m_icon sprite; if several match, the last one wins.
        /// The result, null included, is cached.
        /// </summary>
        private Sprite PingSprite()
        {
            if (pingSpriteLooked)
                return pingSprite;
            pingSpriteLooked = true;
            try
            {
                FieldInfo iconsField = AccessTools.Field(typeof(Minimap), "m_icons");
                var icons = iconsField != null && Minimap.instance != null ?
                    iconsField.GetValue(Minimap.instance) as System.Collections.IList : null;
                if (icons != null)
                    foreach (object def in icons)
                    {
                        if (def == null)
                            continue;
                        object name = AccessTools.Field(def.GetType(), "m_name")?.GetValue(def);
                        if (name is Minimap.PinType && (Minimap.PinType)name == Minimap.PinType.Ping)
                            pingSprite = AccessTools.Field(def.GetType(), "m_icon")?.GetValue(def) as Sprite;
                    }
            }
            catch { }
            return pingSprite;
        }

        private void PlayPingSound()
        {
            PlayPingSound(false);
        }

        /// <summary>
        /// The clip lookup runs once: first a clip whose name has "ping" as a separate word, then
        /// one containing "ui_select", then one containing "click". "sfx_ping" passes the first
        /// test, "shopping" does not. The choice is logged.
        /// </summary>
        private void PlayPingSound(bool prepareOnly)
        {
            if (!pingSound.Value)
                return;
            try
            {
                if (!pingClipLooked)
                {
                    pingClipLooked = true;
                    var all = Resources.FindObjectsOfTypeAll<AudioClip>();
                    pingClip = all.FirstOrDefault(a => a != null && Regex.IsMatch(a.name, @"(^|[^a-z])ping([^a-z]|$)", RegexOptions.IgnoreCase)) ??
                        all.FirstOrDefault(a => a != null && a.name.IndexOf("ui_select", StringComparison.OrdinalIgnoreCase) >= 0) ??
                        all.FirstOrDefault(a => a != null && a.name.IndexOf("click", StringComparison.OrdinalIgnoreCase) >= 0);
                    Logger.LogInfo("Ping sound: " + (pingClip != null ? pingClip.name : "none found"));
                }
                if (pingClip == null)
                    return;
                // The source is made once and kept across scene loads. It plays flat 2D sound with
                // no doppler, reverb or effects and top priority, so the ping sounds the same
                // wherever it was placed.
                if (pingAudio == null)
                {
                    // eigene 2D-Quelle mit dem Mixer einer Valheim-Quelle
                    GameObject go = new GameObject("GroupHUD_PingAudio");
                    DontDestroyOnLoad(go);
                    pingAudio = go.AddComponent<AudioSource>();
                    pingAudio.playOnAwake = false;
                    pingAudio.spatialBlend = 0f;
                    pingAudio.dopplerLevel = 0f;
                    pingAudio.bypassReverbZones = true;
                    pingAudio.bypassEffects = true;
                    pingAudio.bypassListenerEffects = true;
                    pingAudio.priority = 0;
                    try
                    {
                        // The output goes to the first mixer group found whose name contains "GUI"
                        // or is exactly "UI"; if none is found, no mixer group is set.
                        foreach (AudioSource s in Resources.FindObjectsOfTypeAll<AudioSource>())
                            if (s != null && s.outputAudioMixerGroup != null)
                            {
                                string gn = s.outputAudioMixerGroup.name;
                                if (gn.IndexOf("GUI", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    gn.Equals("UI", StringComparison.OrdinalIgnoreCase))
                                {
                                    pingAudio.outputAudioMixerGroup = s.outputAudioMixerGroup;
                                    break;
                                }
                            }
                    }
                    catch { }
                    Logger.LogInfo("Ping sound: 2D source, mixer " + (pingAudio.outputAudioMixerGroup != null ? pingAudio.outputAudioMixerGroup.name : "none"));
                }
                // With prepareOnly the clip and source are set up without playing anything;
                // otherwise the clip plays once at 0.6 volume.
                if (!prepareOnly)
                    pingAudio.PlayOneShot(pingClip, 0.6f);
            }
            catch { }
        }
    }
}
