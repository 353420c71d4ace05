// Stand-in for the game's network between processes: ZNet's player list and ZRoutedRpc calls over TCP (the game is not available here).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

// One text line per message, fields split by tabs (text fields escaped):
//   S server                          server → client on connect: the server's peer id
//   P peer name user id x y z dx dy dz public   a player's own state (client → server, when it changes)
//   L P-fields P-fields …             server → all: the player list, server first
//   R sender target method param…     a routed call (client → server → target)
// Tombstones are world objects that everybody sees: each peer sends where its own stand (routed call
// "TombStones" to everybody, "name,x,y,z;…"), and the others keep copies of them.
// Sockets are read on background threads; everything they bring is handled in Update, on the frame loop.
public class StandInNetwork : MonoBehaviour
{
    private class Conn
    {
        public TcpClient client;
        public StreamWriter writer;
        public long peer;
    }

    private const int EntryFields = 11;
    private readonly ConcurrentQueue<KeyValuePair<Conn, string>> inbox = new ConcurrentQueue<KeyValuePair<Conn, string>>();
    private readonly List<Conn> clients = new List<Conn>();
    // The server's list: peer → P fields (own entry first).
    private readonly List<KeyValuePair<long, string[]>> entries = new List<KeyValuePair<long, string[]>>();
    private readonly Dictionary<long, Player> remote = new Dictionary<long, Player>();
    private readonly Dictionary<long, string> names = new Dictionary<long, string>();
    private readonly Dictionary<long, List<TombStone>> copies = new Dictionary<long, List<TombStone>>();
    private TcpListener listener;
    private Conn server;
    private ZRoutedRpc wiredOn;
    private string lastOwn, lastTombs;
    private bool listDirty;

    private bool IsServer => listener != null;
    private static long Own => ZDOMan.GetSessionID();

    // This process becomes the game server (and stays a player), listening on "address:port".
    public static StandInNetwork Serve(string address)
    {
        StandInNetwork net = ZNet.instance.gameObject.AddComponent<StandInNetwork>();
        ZNet.instance.m_isServer = true;
        net.listener = new TcpListener(ParseEndPoint(address));
        net.listener.Start();
        System.Console.WriteLine("[net] server on " + net.listener.LocalEndpoint);
        new Thread(net.AcceptLoop) { IsBackground = true }.Start();
        return net;
    }

    // This process joins the server at "address:port".
    public static StandInNetwork Connect(string address)
    {
        StandInNetwork net = ZNet.instance.gameObject.AddComponent<StandInNetwork>();
        ZNet.instance.m_isServer = false;
        IPEndPoint ep = ParseEndPoint(address);
        TcpClient c = new TcpClient(ep.AddressFamily);
        c.Connect(ep);
        net.server = net.Open(c);
        System.Console.WriteLine("[net] connected to " + ep);
        return net;
    }

    private static IPEndPoint ParseEndPoint(string address)
    {
        int colon = address.LastIndexOf(':');
        return new IPEndPoint(IPAddress.Parse(address.Substring(0, colon)), int.Parse(address.Substring(colon + 1), CultureInfo.InvariantCulture));
    }

    private void AcceptLoop()
    {
        try
        {
            while (true)
            {
                Conn c = Open(listener.AcceptTcpClient());
                Send(c, "S", Own.ToString(CultureInfo.InvariantCulture));
            }
        }
        catch (Exception) { }
    }

    // Starts the reader thread; a null line tells the frame loop that the connection is gone.
    private Conn Open(TcpClient client)
    {
        client.NoDelay = true;
        Conn c = new Conn { client = client, writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" } };
        StreamReader reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
        new Thread(() =>
        {
            try { for (string line; (line = reader.ReadLine()) != null;) inbox.Enqueue(new KeyValuePair<Conn, string>(c, line)); }
            catch (Exception) { }
            inbox.Enqueue(new KeyValuePair<Conn, string>(c, null));
        }) { IsBackground = true }.Start();
        return c;
    }

    private static void Send(Conn c, params string[] fields)
    {
        if (c == null) return;
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < fields.Length; i++) sb.Append(i > 0 ? "\t" : "").Append(Escape(fields[i]));
        try { lock (c) c.writer.WriteLine(sb.ToString()); }
        catch (Exception) { }
    }

    private static string Escape(string s)
    {
        return (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
    }

    private static string Unescape(string s)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '\\' && i + 1 < s.Length)
            {
                ch = s[++i];
                ch = ch == 't' ? '\t' : ch == 'n' ? '\n' : ch == 'r' ? '\r' : ch;
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    private void Update()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc != null && rpc != wiredOn)
        {
            wiredOn = rpc;
            rpc.m_transport = Transmit;
            rpc.Register<string>("TombStones", OnTombStones);
        }
        while (inbox.TryDequeue(out KeyValuePair<Conn, string> item))
        {
            if (item.Value == null) Gone(item.Key);
            else
            {
                string[] f = item.Value.Split('\t');
                for (int i = 0; i < f.Length; i++) f[i] = Unescape(f[i]);
                Receive(item.Key, f);
            }
        }
        string[] own = OwnEntry();
        string ownLine = string.Join("\t", own);
        if (ownLine != lastOwn)
        {
            lastOwn = ownLine;
            if (IsServer) { SetEntry(Own, own); }
            else { string[] p = new string[own.Length + 1]; p[0] = "P"; own.CopyTo(p, 1); Send(server, p); }
        }
        if (IsServer && listDirty)
        {
            listDirty = false;
            List<string> l = new List<string> { "L" };
            foreach (KeyValuePair<long, string[]> e in entries) l.AddRange(e.Value);
            foreach (Conn c in clients) Send(c, l.ToArray());
            ApplyList(l.ToArray());
        }
        // In the game, a tombstone is a networked world object that every peer loads. Here, each
        // peer rebuilds the text of the tombstones it placed itself, leaving out the copies it
        // received from others. It broadcasts that text to everybody only when it differs from
        // what it last sent.
        List<string> tombs = new List<string>();
        foreach (TombStone t in FindObjectsOfType<TombStone>())
        {
            Vector3 p = t.transform.position;
            if (!copies.Values.Any(c => c.Contains(t))) tombs.Add(t.m_ownerName + "," + F(p.x) + "," + F(p.y) + "," + F(p.z));
        }
        string tombLine = string.Join(";", tombs);
        if (tombLine != lastTombs && rpc != null)
        {
            lastTombs = tombLine;
            rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TombStones", tombLine);
        }
    }

    private void OnTombStones(long sender, string msg)
    {
        if (sender == Own) return;
        if (copies.TryGetValue(sender, out List<TombStone> old)) foreach (TombStone t in old) if (t != null) Destroy(t.gameObject);
        List<TombStone> now = copies[sender] = new List<TombStone>();
        foreach (string t in msg.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = t.Split(',');
            GameObject go = new GameObject("Player_tombstone");
            go.transform.position = new Vector3(P(f[1]), P(f[2]), P(f[3]));
            TombStone stone = go.AddComponent<TombStone>();
            stone.m_ownerName = f[0];
            now.Add(stone);
        }
    }

    // peer name user id x y z dx dy dz public (from ZNet's own entry and the local player's look).
    private string[] OwnEntry()
    {
        ZNet.PlayerInfo me = ZNet.instance.GetPlayerList()[0];
        Vector3 look = Player.m_localPlayer != null ? Player.m_localPlayer.m_lookDir : Vector3.forward;
        Vector3 p = me.m_position;
        return new[] { Own.ToString(CultureInfo.InvariantCulture), me.m_name, me.m_characterID.UserID.ToString(CultureInfo.InvariantCulture),
            me.m_characterID.ID.ToString(CultureInfo.InvariantCulture), F(p.x), F(p.y), F(p.z), F(look.x), F(look.y), F(look.z), me.m_publicPosition ? "1" : "0" };
    }

    private static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }
    private static float P(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    private void SetEntry(long peer, string[] fields)
    {
        int i = entries.FindIndex(e => e.Key == peer);
        if (i >= 0) entries[i] = new KeyValuePair<long, string[]>(peer, fields);
        else entries.Insert(peer == Own ? 0 : entries.Count, new KeyValuePair<long, string[]>(peer, fields));
        listDirty = true;
    }

    private void Receive(Conn from, string[] f)
    {
        switch (f[0])
        {
            case "S":
                ZRoutedRpc.instance.m_serverPeerID = long.Parse(f[1], CultureInfo.InvariantCulture);
                break;
            case "P":
                from.peer = long.Parse(f[1], CultureInfo.InvariantCulture);
                if (!clients.Contains(from)) clients.Add(from);
                SetEntry(from.peer, f[1..]);
                break;
            case "L":
                ApplyList(f);
                break;
            case "R":
                // The server vouches for the sender: it is the peer of the connection the call came on.
                long sender = IsServer && from.peer != 0L ? from.peer : long.Parse(f[1], CultureInfo.InvariantCulture);
                ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData
                {
                    m_senderPeerID = sender, m_targetPeerID = long.Parse(f[2], CultureInfo.InvariantCulture), m_methodName = f[3], m_parameters = f[4..]
                };
                if (IsServer && data.m_targetPeerID != Own) Forward(data, from);
                if (data.m_targetPeerID == Own || data.m_targetPeerID == ZRoutedRpc.Everybody) ZRoutedRpc.instance?.HandleRoutedRPC(data);
                break;
        }
    }

    // Calls of this peer for other peers (ZRoutedRpc.m_transport).
    private void Transmit(ZRoutedRpc.RoutedRPCData data)
    {
        if (IsServer) Forward(data, null);
        else Send(server, RpcFields(data));
    }

    // On the server: to the target's connection, or to every client but the one it came from.
    private void Forward(ZRoutedRpc.RoutedRPCData data, Conn from)
    {
        string[] fields = RpcFields(data);
        foreach (Conn c in clients)
            if (c != from && (data.m_targetPeerID == ZRoutedRpc.Everybody || c.peer == data.m_targetPeerID)) Send(c, fields);
    }

    private static string[] RpcFields(ZRoutedRpc.RoutedRPCData data)
    {
        List<string> f = new List<string> { "R", data.m_senderPeerID.ToString(CultureInfo.InvariantCulture),
            data.m_targetPeerID.ToString(CultureInfo.InvariantCulture), data.m_methodName };
        // Each parameter is sent as invariant-culture text, so the handler on the receiving side
        // gets strings whatever types the caller passed. In the game, routed calls carry their
        // parameters in a typed binary package instead.
        foreach (object o in data.m_parameters ?? new object[0]) f.Add(Convert.ToString(o, CultureInfo.InvariantCulture));
        return f.ToArray();
    }

    private void Gone(Conn c)
    {
        c.client.Close();
        if (c == server)
        {
            System.Console.WriteLine("[net] disconnected from the server");
            server = null;
            ApplyList(new[] { "L" });
            return;
        }
        clients.Remove(c);
        int i = entries.FindIndex(e => e.Key == c.peer);
        if (i >= 0) { entries.RemoveAt(i); listDirty = true; }
    }

    // Rebuilds ZNet.m_remotePlayers and the other players' characters from an L line.
    private void ApplyList(string[] l)
    {
        ZNet net = ZNet.instance;
        net.m_remotePlayers.Clear();
        HashSet<long> seen = new HashSet<long>();
        for (int i = 1; i + EntryFields <= l.Length; i += EntryFields)
        {
            long peer = long.Parse(l[i], CultureInfo.InvariantCulture);
            if (peer == Own) continue;
            seen.Add(peer);
            string name = l[i + 1];
            ZDOID id = new ZDOID(long.Parse(l[i + 2], CultureInfo.InvariantCulture), uint.Parse(l[i + 3], CultureInfo.InvariantCulture));
            Vector3 pos = new Vector3(P(l[i + 4]), P(l[i + 5]), P(l[i + 6]));
            Vector3 look = new Vector3(P(l[i + 7]), P(l[i + 8]), P(l[i + 9]));
            net.m_remotePlayers.Add(new ZNet.PlayerInfo { m_name = name, m_characterID = id, m_position = pos, m_publicPosition = l[i + 10] == "1" });
            if (!names.ContainsKey(peer))
            {
                System.Console.WriteLine("[net] " + name + " joined");
                lastTombs = null;   // the newcomer learns where our tombstones stand
            }
            names[peer] = name;
            remote.TryGetValue(peer, out Player p);
            if (p != null && (id.IsNone() || p.GetComponent<ZNetView>().GetZDO().m_uid != id)) { Destroy(p.gameObject); p = null; }
            if (id.IsNone()) { remote.Remove(peer); continue; }
            if (p == null) remote[peer] = p = StandInGame.SpawnPlayer(name, pos, ZDOMan.instance.CreateNewZDO(id, pos));
            // Remote characters are moved straight to the listed position and look direction
            // whenever a list is applied, with no smoothing. In the game, a player's transform
            // follows its synced world object.
            p.transform.position = pos;
            p.m_lookDir = look;
            if (new Vector3(look.x, 0f, look.z).sqrMagnitude > 1e-6f) p.transform.rotation = Quaternion.LookRotation(new Vector3(look.x, 0f, look.z));
        }
        foreach (long peer in new List<long>(names.Keys))
        {
            if (seen.Contains(peer)) continue;
            System.Console.WriteLine("[net] " + names[peer] + " left");
            names.Remove(peer);
            if (remote.TryGetValue(peer, out Player p) && p != null) Destroy(p.gameObject);
            remote.Remove(peer);
        }
    }

    private void OnDestroy()
    {
        listener?.Stop();
        server?.client.Close();
        foreach (Conn c in clients) c.client.Close();
    }
}
