/*
 * Runs a small group protocol between peers and the chat commands that drive it. Incoming messages
 * are split on '|' into a command word and fields. The leader holds the member list and broadcasts
 * it, and members replace their own copy with each STATE snapshot they accept. CheckGroup runs
 * periodically: it expires invites, and when members go offline it hands leadership to the first
 * online member and drops the offline ones. A ready check gathers yes/no answers per member until
 * all have answered or time runs out, with a tap/hold key as an alternative to typing. The local
 * player's tombstone positions are kept, the last ten only, and shared with the group.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace GroupHUD
{
    // Group HUD: Gruppe über Chat-Befehle: /group invite <Name>,
    // /group accept, /group decline, /group leave, /group kick <Name>, /group promote <Name>,
    // /group list, /group ready, /group demo.
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Dispatches on parts[0], with parts[1] usually the sender's name. Invite traffic (INVITE,
        /// ACCEPT, DECLINE, FULL, GONE) is handled from any peer, but ready, grave, ping and chat
        /// messages only from current group members.
        /// </summary>
        private void OnGroupRpc(long sender, string msg)
        {
            if (string.IsNullOrEmpty(msg)) return;
            var parts = msg.Split('|');
            var own = Own;
            var name = parts.Length > 1 ? parts[1] : "?";
            switch (parts[0])
            {
                case "INVITE":
                    // An invite from someone already in our group is ignored. Otherwise it
                    // overwrites any earlier pending invite, so only the newest one can be
                    // accepted.
                    if (group != null && group.Find(sender) != null) break;
                    pendingInvite = new PendingInvite { Leader = sender, Name = name, Time = Time.time };
                    if (inviteNotice.Value) ShowAlert(string.Format(T("{0} lädt dich in eine Gruppe ein.", "{0} invites you to a group."), name), InviteTimeout, HeaderGold,
                        InviteKeyHint() + " · " + Tr("or in the inventory", "oder im Inventar"), InviteAlertKey, false);
                    if (alertsInChat.Value && Chat.instance != null) Chat.instance.AddString("[" + T("Gruppe", "Group") + "] " + string.Format(T("{0} lädt dich in eine Gruppe ein. Annehmen: /group accept – Ablehnen: /group decline (oder im Inventar)", "{0} invites you to a group. Accept: /group accept – Decline: /group decline (or in the inventory)"), name));
                    break;
                case "ACCEPT":
                    outgoingInvites.Remove(sender);
                    // Answering GONE covers an accept that reaches a client that has since left,
                    // or is no longer leader.
                    if (group == null || group.Leader != own) { SendGroup(sender, "GONE"); break; }
                    // A repeated ACCEPT from an existing member only resends the state, so no
                    // duplicate entry is added.
                    if (group.Find(sender) != null) { Broadcast(group, 0); break; }
                    if (group.Members.Count >= MaxSize) { SendGroup(sender, "FULL"); break; }
                    // parts[2] carries the joiner's player id, and pid2 stays 0 when that field is
                    // absent.
                    long pid2 = 0; if (parts.Length > 2) TryL(parts[2], out pid2);
                    group.Members.Add(new GroupMember { Peer = sender, PlayerId = pid2, Name = name });
                    // Stamping lastSeen now keeps CheckGroup from judging the new member offline
                    // before the network list catches up.
                    lastSeen[sender] = Time.time;
                    Broadcast(group, 0);
                    Notify(string.Format(T("{0} ist der Gruppe beigetreten.", "{0} joined the group."), name), false);
                    break;
                case "DECLINE":
                    outgoingInvites.Remove(sender);
                    Notify(string.Format(T("{0} hat die Einladung abgelehnt.", "{0} declined the invitation."), name), false);
                    break;
                case "FULL":
                    // Clearing awaitingLeader means a later STATE from that leader no longer
                    // passes the check in ApplyState.
                    awaitingLeader = 0;
                    Notify(T("Die Gruppe ist bereits voll.", "The group is already full."));
                    break;
                case "GONE":
                    awaitingLeader = 0;
                    Notify(T("Diese Gruppe gibt es nicht mehr.", "This group no longer exists."));
                    break;
                case "LEAVE":
                    // Only the leader acts on LEAVE, and senders not in the list are ignored.
                    if (group == null || group.Leader != own) break;
                    var gone = group.Find(sender);
                    if (gone == null) break;
                    group.Members.Remove(gone);
                    Broadcast(group, 0);
                    Notify(string.Format(T("{0} hat die Gruppe verlassen.", "{0} left the group."), gone.Name), false);
                    break;
                case "STATE":
                    ApplyState(sender, parts); break;
                case "READYQ":
                case "READYA":
                case "GRAVEX":
                case "GRAVE":
                    // The name shown comes from the stored member entry, not from the message, and
                    // non-members are dropped here.
                    GroupMember gm = group != null ? group.Find(sender) : null;
                    if (gm == null) break;
                    if (parts[0] == "READYQ") ReceiveReadyQuestion(sender, gm.Name, parts);
                    else if (parts[0] == "READYA") ReceiveReadyAnswer(sender, parts);
                    else if (parts[0] == "GRAVE") ReceiveGrave(sender, gm.Name, parts, false);
                    else ReceiveGrave(sender, gm.Name, parts, true);
                    break;
                case "PING":
                case "PINGX":
                    GroupMember pm = group != null ? group.Find(sender) : null;
                    if (pm == null) break;
                    if (parts[0] == "PINGX") RemovePing(sender);
                    else ReceivePing(sender, pm.Name, parts);
                    break;
                case "CHAT":
                    GroupMember cm = group != null ? group.Find(sender) : null;
                    if (cm != null)
                    {
                        // Rejoins every field after the name so text containing '|' survives the
                        // split. Example: "CHAT|Ann|a|b" gives parts [CHAT, Ann, a, b] and body
                        // "a|b".
                        string body = parts.Length > 2 ? string.Join("|", parts, 2, parts.Length - 2) : "";
                        if (body.Trim().Length > 0) ShowGroupChat(cm.Name, body);
                    }
                    break;
            }
        }

        /// <summary>
        /// Adopts a leader's snapshot, but only from a current member or from the leader we are
        /// waiting on after accepting an invite.
        /// </summary>
        private void ApplyState(long sender, string[] parts)
        {
            var gs = ParseState(parts);
            if (gs == null) return;
            bool known = group != null && group.Find(sender) != null;
            bool awaiting = awaitingLeader != 0 && sender == awaitingLeader;
            if (!known && !awaiting) return;
            long own = Own;
            if (gs.Find(own) == null)
            {
                // A snapshot without us means we were removed. The group is dropped only if we
                // were actually in it, so a stray snapshot while waiting does nothing.
                if (known) { group = null; ClearPins(); Notify(T("Du bist nicht mehr in der Gruppe.", "You are no longer in the group.")); }
                return;
            }
            bool wasNull = group == null;
            long prevLeader = group != null ? group.Leader : 0;
            // Peers from before the swap, used to announce newcomers. The leader skips these
            // notices because it already announced the join when handling ACCEPT.
            var known2 = group != null ? new HashSet<long>(group.Members.Select(x => x.Peer)) : null;
            group = gs;
            if (known2 != null && gs.Leader != own)
                foreach (var m in gs.Members) if (m.Peer != own && !known2.Contains(m.Peer))
                        Notify(string.Format(T("{0} ist der Gruppe beigetreten.", "{0} joined the group."), m.Name), false);
            nextSend = 0; awaitingLeader = 0;
            // Members with no lastSeen entry get the current time, giving them a full
            // OfflineTimeout before they can count as offline.
            foreach (var m in gs.Members) if (!lastSeen.ContainsKey(m.Peer)) lastSeen[m.Peer] = Time.time;
            // wasNull marks the first snapshot after accepting, which completes the join.
            if (wasNull) Notify(T("Du bist der Gruppe beigetreten.", "You joined the group."));
            else if (prevLeader != gs.Leader && gs.Leader == own) Notify(T("Du bist jetzt Anführer der Gruppe.", "You are now the group leader."));
        }

        private void CheckGroup()
        {
            var own = Own;
            float now = Time.time;

            // 네트워크에 실제로 있는 사람은 모두 온라인으로 표시(시야 밖이어도).
            foreach (var kv in OnlinePlayers()) lastSeen[kv.Key] = now;
            lastSeen[own] = now;

            // An expired incoming invite is dropped together with its alert.
            if (pendingInvite != null && now - pendingInvite.Time > InviteTimeout) { pendingInvite = null; RemoveAlert(InviteAlertKey); }
            // The wait for a leader's first snapshot gives up after OfflineTimeout.
            if (awaitingLeader != 0 && now - awaitingSince > OfflineTimeout) awaitingLeader = 0;
            // Iterates over a copy because entries are removed inside the loop, and removing from
            // the dictionary while enumerating it directly would throw.
            foreach (var kv in outgoingInvites.ToList())
            {
                if (now - kv.Value.Time > InviteTimeout)
                {
                    outgoingInvites.Remove(kv.Key);
                    Notify(string.Format(T("{0} hat nicht auf die Einladung geantwortet.", "{0} did not answer the invitation."), kv.Value.Name), false);
                }
            }

            if (group == null) return;

            var offline = new List<GroupMember>();
            foreach (var m in group.Members)
            {
                // Our own entry is skipped, and lastSeen[own] is refreshed above, so this client
                // never counts itself as offline.
                if (m.Peer == own) continue;
                float t;
                if (!lastSeen.TryGetValue(m.Peer, out t)) { lastSeen[m.Peer] = now; continue; }
                if (now - t > OfflineTimeout) offline.Add(m);
            }
            if (offline.Count == 0) return;

            // If the leader is offline, the successor is the first listed member that is not
            // offline, and only that client promotes itself. Example: with members [A leader
            // offline, B, C=own], B is the successor, so C returns and waits for B's broadcast.
            if (offline.Any(m => m.Peer == group.Leader))
            {
                var successor = group.Members.FirstOrDefault(m => !offline.Contains(m));
                if (successor == null || successor.Peer != own) return;
                group.Leader = own;
                Notify(T("Der Anführer ist offline – du bist jetzt Anführer.", "The leader went offline – you are now the leader."));
            }
            // Only the leader removes offline members and sends the new list.
            if (group.Leader != own) return;

            foreach (var m in offline)
            {
                group.Members.Remove(m);
                Notify(string.Format(T("{0} ist nicht mehr online und wurde aus der Gruppe entfernt.", "{0} went offline and was removed from the group."), m.Name), false);
            }
            Broadcast(group, 0);
        }

        private void CreateGroup()
        {
            // A no-op when already in a group. Otherwise the new group holds just this client, as
            // leader.
            if (group != null) return;
            group = new GroupState { Leader = Own };
            group.Members.Add(SelfMember());
            Notify(T("Gruppe gegründet.", "Group created."), false);
        }

        private float OutgoingRemaining(long peer)
        {
            OutgoingInvite inv;
            // With no recorded invite the result is 0. An expired entry that CheckGroup has not
            // removed yet gives a negative value. Example: sent at 100 s, now 130 s, gives
            // InviteTimeout - 30.
            if (!outgoingInvites.TryGetValue(peer, out inv)) return 0;
            return InviteTimeout - (Time.time - inv.Time);
        }

        private void Invite(long peer, string name)
        {
            if (peer == Own) return;
            // The first invite creates a group implicitly, making this client its leader.
            if (group == null) CreateGroup();
            if (group.Leader != Own) { Notify(T("Nur der Anführer kann einladen.", "Only the leader can invite."), false); return; }
            if (group.Find(peer) != null) { Notify(string.Format(T("{0} ist schon in der Gruppe.", "{0} is already in the group."), name), false); return; }
            if (group.Members.Count >= MaxSize) { Notify(T("Die Gruppe ist voll.", "The group is full."), false); return; }
            // Only a still-running invite blocks a new one, because an expired entry leaves a
            // value of 0 or less.
            if (OutgoingRemaining(peer) > 0) { Notify(string.Format(T("{0} wurde schon eingeladen – warte auf Antwort.", "{0} was already invited – waiting for an answer."), name), false); return; }
            SendGroup(peer, "INVITE|" + Clean(OwnName()));
            outgoingInvites[peer] = new OutgoingInvite { Name = name, Time = Time.time };
            Notify(string.Format(T("Einladung an {0} gesendet.", "Invitation sent to {0}."), name), false);
        }

        private void AcceptInvite()
        {
            // Joining is not finished here. It completes when the leader's STATE arrives and
            // ApplyState accepts it because of awaitingLeader.
            MarkResize();
            if (pendingInvite == null) { Notify(T("Keine offene Einladung.", "No pending invitation."), false); return; }
            // Any current group is left silently first, so the client never belongs to two groups.
            if (group != null) LeaveGroup(true);
            awaitingLeader = pendingInvite.Leader; awaitingSince = Time.time;
            // Sends player id 0 when no local player exists yet.
            long pid = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            SendGroup(awaitingLeader, "ACCEPT|" + Clean(OwnName()) + "|" + L2S(pid));
            pendingInvite = null;
            RemoveAlert(InviteAlertKey);
        }

        private void DeclineInvite()
        {
            MarkResize();
            if (pendingInvite == null) { Notify(T("Keine offene Einladung.", "No pending invitation."), false); return; }
            SendGroup(pendingInvite.Leader, "DECLINE|" + Clean(OwnName()));
            pendingInvite = null;
            RemoveAlert(InviteAlertKey);
            Notify(T("Einladung abgelehnt.", "Invitation declined."), false);
        }

        private void LeaveGroup(bool silent)
        {
            MarkResize();
            if (group == null) { if (!silent) Notify(T("Du bist in keiner Gruppe.", "You are not in a group."), false); return; }
            long own = Own;
            // A leader who leaves hands leadership to the first remaining member and broadcasts
            // the list. A lone leader simply drops the group without broadcasting.
            if (group.Leader == own)
            {
                group.Members.RemoveAll(m => m.Peer == own);
                if (group.Members.Count > 0) { group.Leader = group.Members[0].Peer; Broadcast(group, 0); }
            }
            else SendGroup(group.Leader, "LEAVE");
            group = null;
            // Outgoing invites and pins belong to the old group and are cleared with it.
            outgoingInvites.Clear();
            ClearPins();
            if (!silent) Notify(T("Du hast die Gruppe verlassen.", "You left the group."), false);
        }

        private void Kick(long peer)
        {
            MarkResize();
            // Only the leader can kick, and never itself.
            if (group == null || group.Leader != Own || peer == Own) return;
            var m = group.Find(peer);
            if (m == null) return;
            group.Members.Remove(m);
            Broadcast(group, peer);
            Notify(string.Format(T("{0} wurde aus der Gruppe entfernt.", "{0} was removed from the group."), m.Name), false);
        }

        private void Promote(long peer)
        {
            MarkResize();
            if (group == null || group.Leader != Own || peer == Own) return;
            var m = group.Find(peer);
            if (m == null) return;
            // After this broadcast this client is no longer leader, and the new leader's
            // ApplyState shows it the "now leader" notice.
            group.Leader = peer;
            Broadcast(group, 0);
            Notify(string.Format(T("{0} ist jetzt Anführer.", "{0} is now the leader."), m.Name), false);
        }

        private void RegisterCommands()
        {
            commandsRegistered = true;
            // "party" below is an alias with the same handler. "p" sends group chat.
            new Terminal.ConsoleCommand("group", "GroupHUD: group invite <name> | accept | decline | leave | kick <name> | promote <name> | list | ready | demo [n|off]",
                new Terminal.ConsoleEvent(OnGroupCommand));
            new Terminal.ConsoleCommand("party", "GroupHUD: same as /group", new Terminal.ConsoleEvent(OnGroupCommand));
            new Terminal.ConsoleCommand("p", "GroupHUD: p <message> – chat with your group, no matter how far away",
                new Terminal.ConsoleEvent(OnGroupChatCommand));
            Logger.LogInfo("Chat commands /group (/party) and /p registered.");
        }

        // Exakter Name gewinnt, sonst eindeutiges Präfix (wie ein Suchfeld).
        private static bool FindByName(string query, List<KeyValuePair<long, string>> list, out long peer, out string name)
        {
            // Example: with Anna and Andreas, "anna" matches Anna exactly, "andr" matches Andreas
            // as the only prefix hit, and "an" fails with two hits. An empty query fails at once.
            peer = 0; name = "";
            if (string.IsNullOrEmpty(query)) return false;
            foreach (var p in list) if (string.Equals(p.Value, query, StringComparison.OrdinalIgnoreCase)) { peer = p.Key; name = p.Value; return true; }
            var hits = list.Where(p => p.Value.StartsWith(query, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count != 1) return false;
            peer = hits[0].Key; name = hits[0].Value; return true;
        }

        private List<KeyValuePair<long, string>> GroupMemberList()
        {
            var list = new List<KeyValuePair<long, string>>();
            if (group != null) foreach (var m in group.Members) list.Add(new KeyValuePair<long, string>(m.Peer, m.Name));
            return list;
        }

        private void Reply(Terminal t, string text)
        {
            if (t != null) t.AddString(text);
            else if (Chat.instance != null) Chat.instance.AddString(text);
        }

        private void OnGroupCommand(Terminal.ConsoleEventArgs args)
        {
            // The first word is the lowercased subcommand and the rest, trimmed, is the argument.
            // Example: "invite  Bob Smith" gives sub "invite" and arg "Bob Smith". No text at all
            // lists the group.
            string all = (args.ArgsAll ?? "").Trim();
            string sub = all, arg = "";
            int sp = all.IndexOf(' ');
            if (sp > 0) { sub = all.Substring(0, sp); arg = all.Substring(sp + 1).Trim(); }
            sub = sub.ToLowerInvariant();
            Terminal t = args.Context;
            long own = Own;

            switch (sub)
            {
                // Every subcommand also accepts a German alias.
                case "list": case "liste": case "": PrintGroup(t); break;
                case "invite": case "einladen":
                {
                    // Invite names are matched against online players other than ourselves, while
                    // kick and promote match group members only.
                    var cands = OnlinePlayers().Where(p => p.Key != own).ToList();
                    long peer; string name;
                    if (FindByName(arg, cands, out peer, out name)) Invite(peer, name);
                    else Reply(t, string.Format(T("Spieler '{0}' nicht gefunden (oder Name nicht eindeutig).", "Player '{0}' not found (or name not unique)."), arg));
                    break;
                }
                case "accept": case "annehmen": AcceptInvite(); break;
                case "decline": case "ablehnen": DeclineInvite(); break;
                case "leave": case "verlassen": LeaveGroup(false); break;
                case "kick": case "entfernen":
                {
                    long peer; string name;
                    if (FindByName(arg, GroupMemberList(), out peer, out name)) Kick(peer);
                    else Reply(t, string.Format(T("Gruppenmitglied '{0}' nicht gefunden.", "Group member '{0}' not found."), arg));
                    break;
                }
                case "promote": case "anführer": case "anfuehrer":
                {
                    long peer; string name;
                    if (FindByName(arg, GroupMemberList(), out peer, out name)) Promote(peer);
                    else Reply(t, string.Format(T("Gruppenmitglied '{0}' nicht gefunden.", "Group member '{0}' not found."), arg));
                    break;
                }
                case "ready": case "bereit":
                {
                    // "yes" or "no" in either language answers a running check, and anything else
                    // starts a new one.
                    string a = arg.ToLowerInvariant();
                    if (a == "yes" || a == "ja" || a == "y") AnswerReady(true);
                    else if (a == "no" || a == "nein" || a == "n") AnswerReady(false);
                    else StartReadyCheck(t);
                    break;
                }
                case "demo":
                {
                    int n;
                    string a = arg.ToLowerInvariant();
                    // No argument or an unparseable one gives 5 and "off" gives 0. The clamp then
                    // keeps n between 0 and DemoNames.Length.
                    if (a.Length == 0) n = 5;
                    else if (a == "off" || a == "aus") n = 0;
                    else if (!int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) n = 5;
                    n = Mathf.Clamp(n, 0, DemoNames.Length);
                    SetDemo(n);
                    Reply(t, n > 0 ? string.Format(T("Demo: {0} Test-Karten (nur bei dir sichtbar). Ausschalten: /group demo off", "Demo: {0} test cards (only visible to you). Turn off: /group demo off"), n) : T("Demo aus.", "Demo off."));
                    break;
                }
                default:
                    Reply(t, "/group invite <Name>, /group accept, /group decline, /group leave, /group kick <Name>, /group promote <Name>, /group list, /group ready, /group demo [n|off] · /p <Text>");
                    break;
            }
        }

        // ---------------------------------------------------------- ready check

        private void StartReadyCheck(Terminal t)
        {
            // A check needs at least one other member.
            if (group == null || group.Members.Count < 2) { Reply(t, T("Du bist nicht in einer Gruppe.", "You are not in a group.")); return; }
            long own = Own;
            readyCheck = new ReadyCheckState { Asker = own, AskerName = OwnName(), Until = Time.time + ReadySeconds };
            // The asker counts as ready, and the same holds on receivers for the sender.
            readyCheck.Answers[own] = true;
            SendToGroup("READYQ|" + Clean(OwnName()));
            Notify(T("Ready-Check: Alle bereit? Die Antworten stehen auf den Karten.", "Ready check: everyone ready? The answers show on the cards."), false);
        }

        private void ReceiveReadyQuestion(long sender, string from, string[] parts)
        {
            // A new question replaces any check already running or finished.
            readyCheck = new ReadyCheckState { Asker = sender, AskerName = from, Until = Time.time + ReadySeconds };
            readyCheck.Answers[sender] = true;
            // Resetting the key timer keeps a press made before the question from counting as an
            // answer.
            readyKeyDownTime = -1;
            ShowAlert(string.Format(T("{0} fragt: Alle bereit?", "{0} asks: everyone ready?"), from), ReadySeconds, HeaderGold,
                ReadyKeyHint() + " · " + SecondsLeft(Time.time, ReadySeconds), ReadyAlertKey, true);
            PlayReadySound();
        }

        private void ReceiveReadyAnswer(long sender, string[] parts)
        {
            // Answers arrive as "READYA|name|1" or "|0". Anything other than "1" counts as not
            // ready.
            if (readyCheck == null || readyCheck.Done || parts.Length < 3) return;
            readyCheck.Answers[sender] = parts[2] == "1";
            // The check ends early once every current member has an entry.
            if (group != null && group.Members.All(m => readyCheck.Answers.ContainsKey(m.Peer))) FinishReadyCheck();
        }

        private void AnswerReady(bool yes)
        {
            if (readyCheck == null || readyCheck.Done) { Reply(null, T("Gerade läuft kein Ready-Check. Starten: /group ready", "No ready check running. Start one: /group ready")); return; }
            long own = Own;
            readyCheck.Answers[own] = yes;
            SendToGroup("READYA|" + Clean(OwnName()) + "|" + (yes ? "1" : "0"));
            RemoveAlert(ReadyAlertKey);
            if (group != null && group.Members.All(m => readyCheck.Answers.ContainsKey(m.Peer))) FinishReadyCheck();
        }

        private void FinishReadyCheck()
        {
            // The Done flag makes this run once per check. The result stays on the cards for 10 s
            // after ShowUntil is set.
            if (readyCheck == null || readyCheck.Done) return;
            readyCheck.Done = true;
            readyCheck.ShowUntil = Time.time + 10f;
            RemoveAlert(ReadyAlertKey);
            if (group == null) return;
            var notReady = new List<string>(); var noAnswer = new List<string>(); int yes = 0;
            foreach (var m in group.Members)
            {
                bool a;
                if (!readyCheck.Answers.TryGetValue(m.Peer, out a)) noAnswer.Add(m.Name);
                else if (a) yes++;
                else notReady.Add(m.Name);
            }
            string s;
            if (yes == group.Members.Count) s = T("Alle bereit!", "Everyone is ready!");
            else
            {
                // Example: 4 members, 2 yes, 1 no and 1 silent gives "Ready: 2 of 4 · not ready: X
                // · no answer: Y".
                s = string.Format(T("Bereit: {0} von {1}", "Ready: {0} of {1}"), yes, group.Members.Count);
                if (notReady.Count > 0) s += " · " + string.Format(T("nicht bereit: {0}", "not ready: {0}"), string.Join(", ", notReady.ToArray()));
                if (noAnswer.Count > 0) s += " · " + string.Format(T("keine Antwort: {0}", "no answer: {0}"), string.Join(", ", noAnswer.ToArray()));
            }
            Notify(s, false);
        }

        private void UpdateReadyCheck()
        {
            UpdateReadySound();
            if (readyCheck == null) return;
            // Leaving the group cancels a running check and its alert.
            if (group == null) { readyCheck = null; RemoveAlert(ReadyAlertKey); return; }
            if (!readyCheck.Done && Time.time > readyCheck.Until) FinishReadyCheck();
            if (readyCheck.Done && Time.time > readyCheck.ShowUntil) { readyCheck = null; return; }
            if (!readyCheck.Done)
            {
                // Until minus ReadySeconds recovers the start time, so the alert countdown is
                // refreshed every update.
                var sub = ReadyKeyHint() + " · " + SecondsLeft(readyCheck.Until - ReadySeconds, ReadySeconds);
                foreach (var a in alerts) if (a.Key == ReadyAlertKey) a.Sub = sub;
            }
            UpdateReadyKeys();
        }

        private string ReadyCardText(long peerId, out Color color)
        {
            color = Color.white;
            if (readyCheck == null) return "";
            bool a;
            // Green means ready and red means not ready. Grey shows "?" while running and "no
            // answer" after the check ends.
            if (readyCheck.Answers.TryGetValue(peerId, out a)) { color = a ? new Color(0.45f, 0.95f, 0.45f) : LowHealthRed; return a ? T("bereit", "ready") : T("nicht bereit", "not ready"); }
            color = new Color(0.75f, 0.75f, 0.75f);
            return readyCheck.Done ? T("keine Antwort", "no answer") : "?";
        }

        private static string SecondsLeft(float start, float duration)
        {
            // Rounds up and never goes below 0. Example: duration 15 and 3.2 s elapsed gives 11.8,
            // shown as 12.
            int s = Mathf.Max(0, Mathf.CeilToInt(duration - (Time.time - start)));
            return string.Format(Tr("{0} s left", "noch {0} s"), s);
        }

        private string ReadyKeyHint()
        {
            // The ready hint uses the same key as the invite prompt.
            return string.Format(Tr("[{0}] ready · hold [{0}] not ready", "[{0}] bereit · [{0}] halten nicht bereit"), LookInviteKeyText());
        }

        // Ton: zwei kurze Signale über eine eigene 2D-AudioSource.
        private void PlayReadySound()
        {
            // Plays the ping sound, then a 1.5-pitch beep, and schedules a 1.9-pitch beep 0.16 s
            // later. The AudioSource is made once, kept across scene loads, and plays in 2D.
            // Exceptions are swallowed so sound trouble cannot break the check.
            if (!pingSound.Value) return;
            try
            {
                PlayPingSound(true);
                if (pingClip == null) return;
                if (readyAudio == null)
                {
                    var go = new GameObject("GroupHUD_ReadyAudio");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    readyAudio = go.AddComponent<AudioSource>();
                    readyAudio.playOnAwake = false;
                    readyAudio.spatialBlend = 0f;
                    readyAudio.dopplerLevel = 0;
                    readyAudio.bypassReverbZones = true;
                    readyAudio.bypassEffects = true;
                    readyAudio.bypassListenerEffects = true;
                    readyAudio.priority = 0;
                    if (pingAudio != null) readyAudio.outputAudioMixerGroup = pingAudio.outputAudioMixerGroup;
                }
                readyAudio.pitch = 1.5f;
                readyAudio.PlayOneShot(pingClip, 0.6f);
                // Unscaled time keeps the gap between beeps independent of the game's time scale.
                readySecondBeep = Time.unscaledTime + 0.16f;
            }
            catch { }
        }

        private void UpdateReadySound()
        {
            // A negative value means no beep is pending. It is reset before playing, so the second
            // beep plays once.
            if (readySecondBeep < 0 || Time.unscaledTime < readySecondBeep) return;
            readySecondBeep = -1;
            try { if (readyAudio != null && pingClip != null) { readyAudio.pitch = 1.9f; readyAudio.PlayOneShot(pingClip, 0.6f); } }
            catch { }
        }

        // Ready-Taste: dasselbe Muster wie die Einladung (Pad: JoyUse). Nicht beim Tippen, im Menü,
        // auf der großen Karte oder im Inventar.
        private bool ReadyKeysActive
        {
            get
            {
                // An open invite blocks the shared key so it answers the invite first, and a
                // recorded own answer disables the key.
                if (readyCheck == null || readyCheck.Done || pendingInvite != null || !modEnabled.Value || Player.m_localPlayer == null) return false;
                if (readyCheck.Answers.ContainsKey(Own)) return false;
                if (Menu.IsVisible() || TypingInText() || LargeMapOpen() || InventoryGui.IsVisible()) return false;
                bool pad = ControllerInUse();
                KeyboardShortcut sc = inviteKey.Value;
                // Keyboard use needs a bound main key, while the pad always uses JoyUse.
                return pad || sc.MainKey != KeyCode.None;
            }
        }

        private void UpdateReadyKeys()
        {
            if (!ReadyKeysActive) { readyKeyDownTime = -1; return; }
            bool pad = ControllerInUse();
            KeyboardShortcut sc = inviteKey.Value;
            // Pressing records a time. Holding for InviteDeclineHold seconds answers not ready,
            // and releasing sooner answers ready. After either answer ReadyKeysActive turns false
            // and the timer resets.
            bool down = pad ? ZInput.GetButtonDown("JoyUse") : sc.MainKey != KeyCode.None && sc.IsDown();
            bool held = pad ? ZInput.GetButton("JoyUse") : sc.MainKey != KeyCode.None && sc.IsPressed();
            if (down) readyKeyDownTime = Time.time;
            if (readyKeyDownTime < 0) return;
            if (held) { if (Time.time - readyKeyDownTime >= InviteDeclineHold) { readyKeyDownTime = -1; AnswerReady(false); } return; }
            readyKeyDownTime = -1; AnswerReady(true);
        }

        // ---------------------------------------------------------- Gräber merken

        internal void OnOwnTombStone(Vector3 pos)
        {
            // Keeps the ten newest positions and drops the oldest first.
            ownGraves.Add(pos);
            if (ownGraves.Count > 10) ownGraves.RemoveAt(0);
            if (group != null) SendToGroup("GRAVE|" + Clean(OwnName()) + "|" + F(pos.x) + "|" + F(pos.y) + "|" + F(pos.z));
        }

        // The game leaves the local player's tombstone where the player died.
        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        private static class OwnTombStonePatch
        {
            private static void Postfix(Player __instance)
            {
                // Runs after CreateTombStone, only for the local player, and records where the
                // player stands at that moment.
                if (instance != null && __instance == Player.m_localPlayer) instance.OnOwnTombStone(__instance.transform.position);
            }
        }
    }
}
