// Stand-in for the game's ZNet (session, player list) and ZRoutedRpc (named calls between peers) (the game is not available here).
using System;
using System.Collections.Generic;
using UnityEngine;

// The session: whether this peer is the server and who is online.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // One online player. m_characterID is None while the player has no living character.
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public bool m_isServer = true;
    // Whether this player shares the position on everyone's map.
    public bool m_publicPosition;
    // Name used for the own entry while there is no local player.
    public string m_playerName = "";
    // The other peers' entries; the network code keeps this list.
    public readonly List<PlayerInfo> m_remotePlayers = new List<PlayerInfo>();
    private readonly List<PlayerInfo> players = new List<PlayerInfo>();

    // A new ZNet is a new session, with its own routed-RPC instance.
    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan(new System.Random().Next(1, int.MaxValue));
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() { return m_isServer; }

    // The own entry first, then the other peers.
    public List<PlayerInfo> GetPlayerList()
    {
        players.Clear();
        Player me = Player.m_localPlayer;
        ZNetView view = me != null ? me.GetComponent<ZNetView>() : null;
        players.Add(new PlayerInfo
        {
            m_name = me != null ? me.GetPlayerName() : m_playerName,
            m_characterID = me != null && !me.IsDead() && view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None,
            m_publicPosition = m_publicPosition,
            m_position = me != null ? me.transform.position : Vector3.zero
        });
        players.AddRange(m_remotePlayers);
        return players;
    }
}

// Named calls routed to one peer or to everybody. Calls for this peer (or everybody) are handled
// here at once; calls for other peers go to m_transport, which the network code sets.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    // One call as it travels between peers.
    public class RoutedRPCData
    {
        public long m_senderPeerID;
        public long m_targetPeerID;
        public string m_methodName;
        public object[] m_parameters;
    }

    // Sends a call to other peers; null means there is no connection and such calls are dropped.
    public Action<RoutedRPCData> m_transport;
    // The server's peer id as told by the network code; a server is its own.
    public long m_serverPeerID;
    private readonly Dictionary<string, Action<long, object[]>> handlers = new Dictionary<string, Action<long, object[]>>();

    private static long OwnId => ZDOMan.GetSessionID();

    public void Register<T>(string name, Action<long, T> f)
    {
        handlers[name] = (sender, args) => f(sender, (T)args[0]);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData
        {
            m_senderPeerID = OwnId, m_targetPeerID = targetPeerID, m_methodName = methodName, m_parameters = parameters
        };
        if (targetPeerID != OwnId) m_transport?.Invoke(data);
        if (targetPeerID == OwnId || targetPeerID == Everybody) HandleRoutedRPC(data);
    }

    // Runs the handler of a call meant for this peer (from here, the network or a test).
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (handlers.TryGetValue(data.m_methodName, out Action<long, object[]> f)) f(data.m_senderPeerID, data.m_parameters);
    }

    public long GetServerPeerID()
    {
        return ZNet.instance != null && ZNet.instance.IsServer() ? OwnId : m_serverPeerID;
    }
}
