/*
 * Runs party logic on each client. Incoming pipe-separated text messages from other peers drive
 * OnGroupRpc, which updates the shared fields group, pendingInvite, outgoingInvites,
 * awaitingLeader and lastSeen. The local invite, accept, leave, kick and promote calls send the
 * matching messages, and the /party console command maps typed words onto them. The leader's
 * client edits the member list and pushes it with Broadcast, while other clients adopt it in
 * ApplyState. CheckGroup applies the invite and offline timeouts, and the remaining methods place
 * world-map pins for distant members and build the rounded card textures and inventory-look
 * background the HUD draws with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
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
        // --- Gruppen-Verwaltung -----------------------------------------

        private void OnGroupRpc(long sender, string msg)
        {
            // Messages have the form KIND|name|extra, so parts[0] picks the case below and a
            // message without a name field shows "?" as the name.
            if (string.IsNullOrEmpty(msg)) return;
            var parts = msg.Split('|');
            long own = Own;
            string name = parts.Length > 1 ? parts[1] : "?";

            switch (parts[0])
            {
                case "INVITE":
                    // The invite is only kept when this client is not already grouped with the
                    // sender; only one pendingInvite exists, so a newer invite replaces an older
                    // one.
                    if (group == null || group.Find(sender) == null)
                    {
                        // Time is stored so CheckGroup can drop the invite once InviteTimeout
                        // seconds have passed.
                        pendingInvite = new PendingInvite { Leader = sender, Name = name, Time = Time.time };
                        if (inviteNotice.Value)
                            ShowAlert(string.Format(T("{0} lädt dich in eine Gruppe ein.", "{0} invites you to a group."), name),
                                InviteTimeout, HeaderGold,
                                InviteKeyHint() + " · " + Tr("or in the inventory", "oder im Inventar"),
                                InviteAlertKey);
                        if (alertsInChat.Value && Chat.instance != null)
                            Chat.instance.AddString("[" + T("Gruppe", "Group") + "] " + string.Format(T("{0} lädt dich in eine Gruppe ein. Annehmen: /party accept – Ablehnen: /party decline (oder im Inventar)", "{0} invites you to a group. Accept: /party accept – Decline: /party decline (or in the inventory)"), name));
                    }
                    break;

                case "ACCEPT":
                    // Any answer first clears the outgoing record, so the invitee can be invited
                    // again even if the accept is refused below.
                    outgoingInvites.Remove(sender);
                    // Only the current leader admits members; any other client answers GONE, which
                    // ends the sender's wait in awaitingLeader.
                    if (group == null || group.Leader != own) { SendGroup(sender, "GONE"); break; }
                    // A repeated ACCEPT from someone already listed only resends the state instead
                    // of adding a duplicate entry.
                    if (group.Find(sender) != null) { Broadcast(group); break; }
                    // Once the list holds MaxSize entries, the sender gets FULL and is not added.
                    if (group.Members.Count >= MaxSize) { SendGroup(sender, "FULL"); break; }
                    long pid = 0;
                    // The third field carries the player id as text; when it is missing pid stays
                    // 0.
                    if (parts.Length > 2) TryL(parts[2], out pid);
                    group.Members.Add(new GroupMember { Peer = sender, PlayerId = pid, Name = name });
                    // Starting lastSeen now gives the new member a full OfflineTimeout window
                    // before CheckGroup may judge it offline.
                    lastSeen[sender] = Time.time;
                    Broadcast(group);
                    Notify(string.Format(T("{0} ist der Gruppe beigetreten.", "{0} joined the group."), name));
                    break;

                case "DECLINE":
                    outgoingInvites.Remove(sender);
                    Notify(string.Format(T("{0} hat die Einladung abgelehnt.", "{0} declined the invitation."), name));
                    break;

                case "FULL":
                    // Clearing awaitingLeader ends the wait, so ApplyState stops accepting states
                    // from that leader.
                    awaitingLeader = 0;
                    Notify(T("Die Gruppe ist bereits voll.", "The group is already full."), true);
                    break;

                case "GONE":
                    awaitingLeader = 0;
                    Notify(T("Diese Gruppe gibt es nicht mehr.", "This group no longer exists."), true);
                    break;

                case "LEAVE":
                    // Only the leader edits the member list; a LEAVE reaching any other client is
                    // ignored, as is one from a peer not in the list.
                    if (group != null && group.Leader == own)
                    {
                        var gone = group.Find(sender);
                        if (gone != null)
                        {
                            group.Members.Remove(gone);
                            Broadcast(group);
                            Notify(string.Format(T("{0} hat die Gruppe verlassen.", "{0} left the group."), gone.Name));
                        }
                    }
                    break;

                case "STATE":
                    ApplyState(sender, parts);
                    break;
            }
        }

        private void ApplyState(long sender, string[] parts)
        {
            // A null result means the message could not be read, and it is dropped.
            GroupState state = ParseState(parts);
            if (state == null) return;
            // A state is taken only from a peer in the current group, or from the leader whose
            // invite this client accepted and is still waiting on; anything else is ignored.
            bool trusted = group != null && group.Find(sender) != null;
            bool fromLeader = awaitingLeader != 0 && sender == awaitingLeader;
            if (!trusted && !fromLeader) return; // von niemandem dir Bekanntem eingeladen
            long own = Own;
            // When the state does not list this client, a sender from the current group means this
            // client was removed. A state from the awaited leader that omits this client is
            // ignored and the wait continues.
            if (state.Find(own) == null)
            {
                if (trusted) // aus der Gruppe entfernt
                {
                    group = null;
                    ClearPins();
                    Notify(T("Du bist nicht mehr in der Gruppe.", "You are no longer in the group."), true);
                }
                return;
            }
            bool wasAlone = group == null;
            long previousLeader = group != null ? group.Leader : 0;
            // The old member set is captured before replacement so newcomers can be announced. The
            // leader skips this because it already announced the joiner when handling ACCEPT.
            HashSet<long> previousPeers = group != null
                ? new HashSet<long>(group.Members.Select(x => x.Peer)) : null;
            group = state;
            if (previousPeers != null && state.Leader != own)
                foreach (var m in state.Members)
                    if (m.Peer != own && !previousPeers.Contains(m.Peer))
                        Notify(string.Format(T("{0} ist der Gruppe beigetreten.", "{0} joined the group."), m.Name));
            nextSend = 0; // eigene Daten gleich bestätigen
            awaitingLeader = 0;
            // Members not seen before get a lastSeen entry now, so CheckGroup gives them a full
            // timeout window.
            foreach (var m in state.Members)
                if (!lastSeen.ContainsKey(m.Peer)) lastSeen[m.Peer] = Time.time;
            // wasAlone means this state completes an accepted invite. Otherwise only a leadership
            // change onto this client is announced, as happens after Promote or after the old
            // leader left and handed over to Members[0].
            if (wasAlone)
                Notify(T("Du bist der Gruppe beigetreten.", "You joined the group."), true);
            else if (previousLeader != state.Leader && state.Leader == own)
                Notify(T("Du bist jetzt Anführer der Gruppe.", "You are now the group leader."), true);
        }

        /// <summary>
        /// Each call marks every peer reported by OnlinePlayers as seen now. A member therefore
        /// counts as offline only after it has been missing from that list for more than
        /// OfflineTimeout seconds. The call then expires invites and waits, and finally handles
        /// offline members.
        /// </summary>
        private void CheckGroup()
        {
            long own = Own;
            float now = Time.time;
            foreach (var op in OnlinePlayers())
                lastSeen[op.Key] = now; // alle, die der Server als online führt
            lastSeen[own] = now;

            // abgelaufene Einladung verwerfen
            if (pendingInvite != null && now - pendingInvite.Time > InviteTimeout)
            {
                pendingInvite = null;
                RemoveAlert(InviteAlertKey);
            }
            // A leader that never answers an accepted invite stops blocking after OfflineTimeout
            // seconds since awaitingSince.
            if (awaitingLeader != 0 && now - awaitingSince > OfflineTimeout)
                awaitingLeader = 0;
            // The dictionary is copied with ToList because entries are removed inside the loop.
            foreach (var kv in outgoingInvites.ToList())
                if (now - kv.Value.Time > InviteTimeout)
                {
                    outgoingInvites.Remove(kv.Key);
                    Notify(string.Format(T("{0} hat nicht auf die Einladung geantwortet.", "{0} did not answer the invitation."), kv.Value.Name));
                }

            if (group == null) return;

            var offline = new List<GroupMember>();
            foreach (var m in group.Members)
            {
                if (m.Peer == own) continue;
                // A member without an entry gets one now and is not judged in this round.
                if (!lastSeen.TryGetValue(m.Peer, out float seen)) { lastSeen[m.Peer] = now; continue; }
                if (now - seen > OfflineTimeout) offline.Add(m);
            }
            if (offline.Count == 0) return;

            // Der Anführer ist weg: der am längsten verbundene Rest-Spieler wird Anführer.
            if (offline.Any(m => m.Peer == group.Leader))
            {
                // The candidate is the first non-offline member in list order, which can be this
                // client because it is never marked offline. With members [A leader, B, C] and A
                // offline, B's client takes over while C's client returns here and waits for B's
                // Broadcast.
                var candidate = group.Members.FirstOrDefault(m => !offline.Contains(m));
                if (candidate == null || candidate.Peer != own) return; // der Nächste übernimmt
                group.Leader = own;
                Notify(T("Der Anführer ist offline – du bist jetzt Anführer.", "The leader went offline – you are now the leader."), true);
            }

            // After a self-promotion, execution falls through so the new leader removes all
            // offline members, including the old leader, and broadcasts the result.
            if (group.Leader != own) return; // Gruppe bereinigen darf nur der Anführer
            foreach (var m in offline)
            {
                group.Members.Remove(m);
                Notify(string.Format(T("{0} ist nicht mehr online und wurde aus der Gruppe entfernt.", "{0} went offline and was removed from the group."), m.Name));
            }
            Broadcast(group);
        }

        private void CreateGroup()
        {
            // Does nothing when a group exists; otherwise it makes a group with this client as
            // leader and only member.
            if (group != null) return;
            group = new GroupState { Leader = Own };
            group.Members.Add(SelfMember());
            Notify(T("Gruppe gegründet.", "Group created."));
        }

        /// <summary>
        /// Seconds left on the invite sent to peer, or 0 when none is recorded. An expired record
        /// not yet purged by CheckGroup gives a negative value: with InviteTimeout T and an invite
        /// sent T+3 seconds ago, the result is -3.
        /// </summary>
        private float OutgoingRemaining(long peer)
        {
            if (!outgoingInvites.TryGetValue(peer, out var inv)) return 0;
            return InviteTimeout - (Time.time - inv.Time);
        }

        private void Invite(long peer, string name)
        {
            if (peer == Own) return;
            // Inviting while alone creates a group first, so the inviter becomes leader and passes
            // the leader check below.
            if (group == null) CreateGroup();
            if (group.Leader != Own) { Notify(T("Nur der Anführer kann einladen.", "Only the leader can invite.")); return; }
            if (group.Find(peer) != null) { Notify(string.Format(T("{0} ist schon in der Gruppe.", "{0} is already in the group."), name)); return; }
            if (group.Members.Count >= MaxSize)
            {
                Notify(T("Die Gruppe ist voll.", "The group is full."));
                return;
            }
            // Only a positive remaining time blocks a repeat invite; at zero or below the peer may
            // be invited again before CheckGroup clears the record.
            if (OutgoingRemaining(peer) > 0) { Notify(string.Format(T("{0} wurde schon eingeladen – warte auf Antwort.", "{0} was already invited – waiting for an answer."), name)); return; }
            SendGroup(peer, "INVITE|" + Clean(OwnName()));
            // This record is what ACCEPT and DECLINE remove and what CheckGroup expires with a
            // no-answer notice.
            outgoingInvites[peer] = new OutgoingInvite { Name = name, Time = Time.time };
            Notify(string.Format(T("Einladung an {0} gesendet.", "Invitation sent to {0}."), name));
        }

        private void AcceptInvite()
        {
            // The join is not final here. This client only waits in awaitingLeader until that
            // leader answers with STATE, or with FULL or GONE, or until CheckGroup ends the wait.
            MarkResize();
            if (pendingInvite == null) { Notify(T("Keine offene Einladung.", "No pending invitation.")); return; }
            // Any current group is left silently first, so this client can belong to only one
            // group.
            if (group != null) LeaveGroup(true);
            awaitingLeader = pendingInvite.Leader;
            awaitingSince = Time.time;
            // Without a local player the id is sent as 0.
            long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            SendGroup(awaitingLeader, "ACCEPT|" + Clean(OwnName()) + "|" + L2S(id));
            pendingInvite = null;
            RemoveAlert(InviteAlertKey);
        }

        private void DeclineInvite()
        {
            MarkResize();
            if (pendingInvite == null) { Notify(T("Keine offene Einladung.", "No pending invitation.")); return; }
            SendGroup(pendingInvite.Leader, "DECLINE|" + Clean(OwnName()));
            pendingInvite = null;
            RemoveAlert(InviteAlertKey);
            Notify(T("Einladung abgelehnt.", "Invitation declined."));
        }

        private void LeaveGroup(bool silent)
        {
            // A leader who leaves hands leadership to Members[0] of the remaining list and
            // broadcasts it; from [A leader, B, C], B becomes leader. A non-leader only tells its
            // leader. Either way the local group, outgoing invites and map pins are cleared.
            MarkResize();
            if (group == null)
            {
                if (!silent) Notify(T("Du bist in keiner Gruppe.", "You are not in a group."));
                return;
            }
            long own = Own;
            if (group.Leader == own)
            {
                group.Members.RemoveAll(m => m.Peer == own);
                // When the leader was the only member, nothing is sent and the group simply
                // disappears.
                if (group.Members.Count > 0)
                {
                    group.Leader = group.Members[0].Peer;
                    Broadcast(group);
                }
            }
            else SendGroup(group.Leader, "LEAVE");
            group = null;
            outgoingInvites.Clear();
            ClearPins();
            if (!silent) Notify(T("Du hast die Gruppe verlassen.", "You left the group."));
        }

        private void Kick(long peer)
        {
            MarkResize();
            // Only the leader may kick, never itself, and only a peer found in the list.
            if (group == null || group.Leader != Own || peer == Own) return;
            var m = group.Find(peer);
            if (m == null) return;
            // The kicked peer then receives a state that lacks itself, which makes its ApplyState
            // drop the group.
            group.Members.Remove(m);
            Broadcast(group, peer); // auch an den Rausgeworfenen
            Notify(string.Format(T("{0} wurde aus der Gruppe entfernt.", "{0} was removed from the group."), m.Name));
        }

        private void Promote(long peer)
        {
            MarkResize();
            // Same guards as Kick; no one is removed, only the leader changes.
            if (group == null || group.Leader != Own || peer == Own) return;
            var m = group.Find(peer);
            if (m == null) return;
            // Once this runs, the leader-only checks in this file fail for this client.
            group.Leader = peer;
            Broadcast(group);
            Notify(string.Format(T("{0} ist jetzt Anführer.", "{0} is now the leader."), m.Name));
        }

        // --- Chat-Befehl ------------------------------------------------

        private void RegisterCommands()
        {
            // The flag is set before the command is created.
            commandsRegistered = true;
            // The console command "party" routes its text to OnPartyCommand.
            new Terminal.ConsoleCommand("party",
                "GroupHUD: party invite <name> | accept | decline | leave | kick <name> | promote <name> | list",
                OnPartyCommand);
            Logger.LogInfo("Chat-Befehl /party registriert.");
        }

        // exakter Treffer gewinnt, sonst eindeutiger Teiltreffer (ohne Gross-/Kleinschreibung)
        private static bool FindByName(string query, List<KeyValuePair<long, string>> list, out long peer, out string name)
        {
            // Outputs are reset first, so a failed search returns peer 0 and an empty name.
            peer = 0; name = "";
            if (string.IsNullOrEmpty(query)) return false;
            foreach (var e in list)
                if (string.Equals(e.Value, query, StringComparison.OrdinalIgnoreCase)) { peer = e.Key; name = e.Value; return true; }
            // Prefix matches count only when exactly one exists. With "John" and "Joanna" listed,
            // "jo" fails while "john" hits the exact match. When names repeat exactly, the first
            // one in list order wins.
            var starts = list.Where(p => p.Value.StartsWith(query, StringComparison.OrdinalIgnoreCase)).ToList();
            if (starts.Count != 1) return false;
            peer = starts[0].Key; name = starts[0].Value; return true;
        }

        /// <summary>
        /// Peer and name pairs of the current members, or an empty list when there is no group.
        /// </summary>
        private List<KeyValuePair<long, string>> GroupMemberList()
        {
            var l = new List<KeyValuePair<long, string>>();
            if (group != null)
                foreach (var m in group.Members)
                    l.Add(new KeyValuePair<long, string>(m.Peer, m.Name));
            return l;
        }

        private void Reply(Terminal t, string text)
        {
            // Without a terminal context, the reply goes to the chat window when one exists.
            if (t != null) t.AddString(text); // Konsole wie Chat zeigen nur den eigenen Client
            else if (Chat.instance != null) Chat.instance.AddString(text);
        }

        private void OnPartyCommand(Terminal.ConsoleEventArgs args)
        {
            // The first word is the subcommand and the rest, trimmed, is the parameter. "invite
            // Big Bob" gives sub "invite" and param "Big Bob", so names with spaces work. Text
            // without a space is taken whole as the subcommand.
            string all = (args.ArgsAll ?? "").Trim();
            string sub = all, param = "";
            int sp = all.IndexOf(' ');
            if (sp > 0) { sub = all.Substring(0, sp); param = all.Substring(sp + 1).Trim(); }
            sub = sub.ToLowerInvariant();
            Terminal term = args.Context;
            long own = Own;

            // Each subcommand has an English and a German spelling, and an empty command prints
            // the group.
            switch (sub)
            {
                case "list":
                case "liste":
                case "":
                    PrintGroup(term);
                    break;
                case "invite":
                case "einladen":
                    // Names are searched among online players other than this client, so nobody
                    // can invite themselves by name.
                    var allOnline = OnlinePlayers().Where(p => p.Key != own).ToList();
                    if (FindByName(param, allOnline, out long peer, out string name)) Invite(peer, name);
                    else Reply(term, string.Format(T("Spieler '{0}' nicht gefunden (oder Name nicht eindeutig).", "Player '{0}' not found (or name not unique)."), param));
                    break;
                case "accept":
                case "annehmen":
                    AcceptInvite();
                    break;
                case "decline":
                case "ablehnen":
                    DeclineInvite();
                    break;
                case "leave":
                case "verlassen":
                    LeaveGroup(false);
                    break;
                case "kick":
                case "entfernen":
                    // Kick and promote resolve names only among current members; the leader checks
                    // happen inside Kick and Promote.
                    if (FindByName(param, GroupMemberList(), out peer, out name)) Kick(peer);
                    else Reply(term, string.Format(T("Gruppenmitglied '{0}' nicht gefunden.", "Group member '{0}' not found."), param));
                    break;
                case "promote":
                case "anführer":
                case "anfuehrer":
                    if (FindByName(param, GroupMemberList(), out peer, out name)) Promote(peer);
                    else Reply(term, string.Format(T("Gruppenmitglied '{0}' nicht gefunden.", "Group member '{0}' not found."), param));
                    break;
                default:
                    Reply(term, "/party invite <Name>, /party accept, /party decline, /party leave, /party kick <Name>, /party promote <Name>, /party list");
                    break;
            }
        }

        private void PrintGroup(Terminal t)
        {
            if (group == null) { Reply(t, T("Du bist in keiner Gruppe. Einladen: /party invite <Name>", "You are not in a group. Invite: /party invite <name>")); return; }
            // The header shows members against MaxSize, for example "Group (3/5):", and the list
            // marks the leader.
            Reply(t, T("Gruppe", "Group") + " (" + group.Members.Count + "/" + MaxSize + "):");
            foreach (var m in group.Members)
                Reply(t, " - " + m.Name + (m.Peer == group.Leader ? T(" (Anführer)", " (leader)") : ""));
        }

        // --- Weltkarten-Pins --------------------------------------------

        private void UpdatePins()
        {
            // Runs at most once per second and rebuilds all pins from scratch each time.
            if (Time.time < nextPinUpdate) return;
            nextPinUpdate = Time.time + 1.0f;
            ClearPins();
            // Pins are cleared before this check, so turning map display off or leaving the group
            // removes them on the next update.
            if (!ShowOnMap || group == null || Minimap.instance == null) return;
            long own = Own;
            var visibleIds = new HashSet<long>(); // auf der Karte sichtbare Spieler
            var visibleNames = new HashSet<string>();
            // If reading the player list throws, both sets stay empty and no member is skipped as
            // already visible.
            try
            {
                if (ZNet.instance != null)
                    foreach (var pi in ZNet.instance.GetPlayerList())
                        if (pi.m_publicPosition)
                        {
                            visibleIds.Add(pi.m_characterID.UserID);
                            if (!string.IsNullOrEmpty(pi.m_name)) visibleNames.Add(pi.m_name);
                        }
            }
            catch { }
            foreach (var m in group.Members)
            {
                if (m.Peer == own) continue; // das Spielerzeichen auf der Karte reicht
                // A member is skipped when the map already shows it, matched either by id or by
                // name.
                if (visibleIds.Contains(m.Peer) || visibleNames.Contains(m.Name)) continue; // ist schon als Spieler zu sehen
                if (!Received.TryGetValue(m.Peer, out Vitals vitals)) continue;
                // A pin needs a position from the received vitals updated within the last 5
                // seconds.
                if (!vitals.HasPosition || Time.time - vitals.LastUpdate > 5f) continue; // nicht in der Nähe
                var pin = Minimap.instance.AddPin(vitals.Position, Minimap.PinType.Icon4, m.Name);
                // Each created pin is kept in pins so ClearPins can remove it next round.
                if (pin != null) pins.Add(pin);
            }
        }

        private void ClearPins()
        {
            // Pins are removed from the map only when a minimap exists, but the list is emptied in
            // every case.
            if (Minimap.instance != null)
                foreach (var p in pins)
                    if (p != null) Minimap.instance.RemovePin(p);
            pins.Clear();
        }
        private Color NameColorFor(string name)
        {
            // The setting is parsed again only when its text differs from the last parsed text, so
            // edits take effect without reparsing on every call.
            string src = memberNameColors.Value ?? "";
            if (src != parsedNameColorsSource)
            {
                parsedNameColorsSource = src;
                parsedNameColors.Clear();
                // Entries are split on ',' or ';' as Name=RRGGBB with an optional '#'.
                // "Ann=#ff0000;Bob=00ff00" maps Ann to red and Bob to green.
                foreach (var entry in src.Split(',', ';'))
                {
                    int eq = entry.IndexOf('=');
                    // Entries without '=' or starting with it, including empty pieces from
                    // trailing separators, are skipped without a warning.
                    if (eq <= 0) continue;
                    string n = entry.Substring(0, eq).Trim();
                    string h = entry.Substring(eq + 1).Trim();
                    if (!h.StartsWith("#")) h = "#" + h;
                    if (n.Length > 0 && ColorUtility.TryParseHtmlString(h, out Color col))
                        parsedNameColors[n] = col;
                    else Logger.LogWarning("MemberNameColors: '" + entry.Trim() + "' nicht verstanden (Format: Name=#RRGGBB)");
                }
            }
            if (!string.IsNullOrEmpty(name) && parsedNameColors.TryGetValue(name, out Color c))
            {
                // Alpha is forced to 1, so name colors are always opaque, and the groupNameColor
                // fallback below is treated the same way.
                c.a = 1f;
                return c;
            }
            c = groupNameColor.Value;
            c.a = 1f;
            return c;
        }
        private Texture2D MakeRoundedTexture(Color fill, Color border)
        {
            int size = UiTexSize;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            // The distance formula describes a rounded box with half-extent r plus 5 px rounding,
            // which equals s, so the shape fills the whole texture with 5 px corners.
            float s = size / 2f;
            float r = s - 5f; // Eckenradius seitlich
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Each pixel is measured at its center, hence the +0.5.
                    float qx = Mathf.Abs(x + 0.5f - s) - r;
                    float qy = Mathf.Abs(y + 0.5f - s) - r;
                    float d = new Vector2(Mathf.Max(qx, 0), Mathf.Max(qy, 0)).magnitude
                            + Mathf.Min(Mathf.Max(qx, qy), 0) - 5f;
                    // Pixels with d at or below -0.5 are fully opaque. At the outer edge pixel of
                    // a middle row, qx = (s-0.5)-(s-5) = 4.5 and d = 4.5-5 = -0.5, so alpha is 1
                    // there.
                    float alpha = Mathf.Clamp01(0.5f - d);   // weicher Rand, 1-px-Überlapp in der Mitte
                    // ring is 0 at d of -1.5 or below and 1 at -0.5 or above, so the border color
                    // covers about the outermost pixel and blends into the fill over one more
                    // pixel.
                    float ring = Mathf.Clamp01(d + 1.5f); // innerer Rahmenstreifen
                    Color c = Color.Lerp(fill, border, ring);
                    c.a *= alpha;
                    px[y * size + x] = c;
                }
            tex.SetPixels(px);
            tex.Apply();
            // Every texture is registered in uiTextures so it can be tracked and destroyed later.
            uiTextures.Add(tex);
            return tex;
        }

        private static RectOffset SliceBorder()
        {
            // Gives 7 px on each side; nine-slicing keeps these edges unscaled, so the corners and
            // frame keep their shape at any card size.
            int b = Mathf.CeilToInt(5f) + 2; // Rand um alles, was weicher Rand/Rahmen ist
            return new RectOffset(b, b, b, b);
        }

        private void DrawCard(Rect rect)
        {
            DrawCard(rect, panelOpacity.Value * VanillaOpacity);
        }

        private void DrawCard(Rect rect, float opacityValue)
        {
            DrawCard(rect, opacityValue, true);
        }

        // opacityValue im Panel-Deckkraft-Massstab (0-1); withBorder=false für blenden im Inventarlook
        private void DrawCard(Rect rect, float opacityValue, bool withBorder)
        {
            // Drawing happens only during Repaint events, so layout and input passes cost nothing.
            if (Event.current.type != EventType.Repaint) return;
            // The key stores opacity as whole percent, plus 1000 when the card has no border. An
            // opacity of 0.456 gives key 46 with a border and 1046 without, and both get separate
            // cached styles.
            int key = Mathf.RoundToInt(Mathf.Clamp01(opacityValue) * 100) + (withBorder ? 0 : 1000);
            if (!cardStyles.TryGetValue(key, out GUIStyle style))
            {
                // When more than 8 styles are cached, all their textures are destroyed and the
                // cache starts over.
                if (cardStyles.Count > 8) // nie; Schutz gegen zufällige Übergangswerte
                {
                    foreach (var st in cardStyles.Values)
                        if (st.normal.background != null)
                        {
                            uiTextures.Remove(st.normal.background);
                            UnityEngine.Object.Destroy(st.normal.background);
                        }
                    cardStyles.Clear();
                }
                Color fill = CardFill;
                // key % 1000 / 100 gives back the rounded opacity, for example 46 becomes 0.46, as
                // the fill alpha.
                fill.a = (key % 1000) / 100f;
                style = new GUIStyle { border = SliceBorder() };
                // Without a border the border color equals the fill, so the ring blend leaves no
                // visible frame.
                style.normal.background = MakeRoundedTexture(fill, withBorder ? CardBorder : fill);
                cardStyles[key] = style;
            }
            style.Draw(rect, false, false, false, false);
        }

        /// <summary>
        /// Walks up the parents until stop, which is excluded, and joins the names from top to
        /// bottom, for example "Panel/Bkg". If stop is not an ancestor, the path reaches the scene
        /// root.
        /// </summary>
        private static string TransformPath(Transform t, Transform stop)
        {
            var parts = new List<string>();
            while (t != null && t != stop) { parts.Add(t.name); t = t.parent; }
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }
        private bool InventoryLookActive()
        {
            // Needs the setting on, the inventory visible and a usable background image.
            return matchInventoryLook.Value && InventoryGui.IsVisible() && FindInventoryBackground() != null;
        }
        private bool MenuLookActive()
        {
            // Also stays active while MenuClosing is set, so the look persists while the menu
            // closes.
            return InventoryLookActive()
                || (matchInventoryLook.Value && MenuClosing && FindInventoryBackground() != null);
        }
        private Image FindInventoryBackground()
        {
            InventoryGui inv = InventoryGui.instance;
            if (inv == null) return null;
            // The cache is tied to the InventoryGui instance and the source setting; a change in
            // either resets it and allows a new search.
            if (inventoryBackgroundOwner != inv || inventoryLookSourceUsed != inventoryLookSource.Value)
            {
                inventoryBackgroundOwner = inv;
                inventoryLookSourceUsed = inventoryLookSource.Value;
                inventoryBackgroundSearched = false;
                inventoryBackground = null;
            }
            if (inventoryBackground != null && inventoryBackground.sprite != null)
                return inventoryBackground;
            // The search runs only once per cache key. A failed search keeps returning null until
            // the instance or the setting changes.
            if (inventoryBackgroundSearched) return null;
            inventoryBackgroundSearched = true;
            try
            {
                Component root = inv;
                var panelRoots = new List<Transform>(); // Spieler-/Crafting-/Truhen-Liste
                foreach (var f in new[] { "m_player", "m_crafting", "m_container" })
                {
                    // Field lookup also covers non-public fields, and a missing field or a
                    // non-Component value is simply skipped.
                    FieldInfo fld = typeof(InventoryGui).GetField(f, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    Component list = fld != null ? fld.GetValue(inv) as Component : null;
                    if (list != null) panelRoots.Add(list.transform);
                }
                string filter = (inventoryLookSource.Value ?? "auto").Trim();
                bool auto = filter.Length == 0 || filter.Equals("auto", StringComparison.OrdinalIgnoreCase);
                Image panelCandidate = null;
                float panelArea = 0;
                float bestArea = 0;
                var diag = new StringBuilder();
                float screenArea = (float)Screen.width * Screen.height;
                // Only active children are scanned, because the search is called with
                // includeInactive set to false.
                foreach (var img in root.GetComponentsInChildren<Image>(false))
                {
                    if (img == null || img.sprite == null || !img.isActiveAndEnabled) continue;
                    Rect r = img.rectTransform.rect;
                    float a = r.width * r.height;
                    // Area must be at least 20000 square units, such as 200x100, and at most half
                    // the screen area.
                    if (a < 20000 || a > screenArea * 0.5f) continue; // zu klein oder Vollbild-Overlay
                    string spriteName = img.sprite.name.ToLowerInvariant();
                    string objName = img.gameObject.name.ToLowerInvariant();
                    // Maske/Auswahlrahmen-Bilder sind meist viel grösser als das gesuchte Fenster
                    if (spriteName.Contains("mask") || objName.StartsWith("selected")) continue;
                    if (img.type != Image.Type.Sliced && img.type != Image.Type.Tiled) continue; // fester Platz für Rahmen
                    string path = TransformPath(img.transform, root.transform);
                    // Every remaining candidate is written to the log so its path can be entered
                    // in the source setting.
                    diag.Append("\n  ").Append(path).Append("  (Sprite '").Append(img.sprite.name)
                        .Append("', ").Append(Mathf.RoundToInt(r.width)).Append('x')
                        .Append(Mathf.RoundToInt(r.height)).Append(')');
                    // Images under the player, crafting or container lists count as panel images.
                    bool isPanel = panelRoots.Exists(pr => img.transform.IsChildOf(pr));
                    // With a filter, any case-insensitive substring match on the path qualifies
                    // and the largest match wins; the panel distinction is ignored.
                    if (!auto)
                    {
                        // Auswahl: Pfad muss den eingegebenen Text enthalten, Grösste gewinnt
                        if (path.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 && a > bestArea)
                        { bestArea = a; inventoryBackground = img; }
                        continue;
                    }
                    // In auto mode the largest image outside the lists wins, and the largest list
                    // image is only a fallback.
                    if (!isPanel)
                    {
                        if (a > bestArea) { bestArea = a; inventoryBackground = img; } // Truhen-/Ofenfenster bevorzugen
                    }
                    else if (a > panelArea)
                    { panelArea = a; panelCandidate = img; }
                }
                if (inventoryBackground == null)
                    inventoryBackground = panelCandidate; // sonst das grösste der Liste selbst
                if (diag.Length > 0)
                    Logger.LogInfo("Inventar-Look: mögliche Fenster (für InventoryLookSource):" + diag);
                if (inventoryBackground != null)
                    Logger.LogInfo("Inventar-Look: verwendet " + TransformPath(inventoryBackground.transform, root.transform)
                        + " (Sprite '" + inventoryBackground.sprite.name + "')");
                else
                    Logger.LogWarning("Inventar-Look: kein Hintergrundbild im Inventar gefunden – normaler Look.");
            }
            catch (Exception ex)
            {
                // On any exception no background is used, and because the searched flag is already
                // set, the search is not repeated until the cache key changes.
                Logger.LogWarning("Inventar-Look fehlgeschlagen: " + ex.Message);
                inventoryBackground = null;
            }
            return inventoryBackground;
        }
    }
}
