// Stand-in for the game's own start-up: makes the game's singletons and players, as the game does before mods run (the game is not available here).
using UnityEngine;

public static class StandInGame
{
    // Camera, network session, scene, item database, chat, console, HUD, inventory, map, names over
    // heads, messages, and the local player (Player.m_localPlayer) at the origin.
    // sessionId 0 picks a random one; server tells whether this peer is the game server.
    public static Player Start(string playerName, long sessionId = 0L, bool server = true)
    {
        if (sessionId != 0L) new ZDOMan(sessionId);
        new GameObject("Main Camera").AddComponent<Camera>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        ZNet net = new GameObject("_ZNet").AddComponent<ZNet>();
        net.m_isServer = server;
        net.m_playerName = playerName;
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        new GameObject("Chat").AddComponent<Chat>();
        new GameObject("Console").AddComponent<Console>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        Gui<Hud>();
        Gui<EnemyHud>();
        Gui<Minimap>();
        Gui<InventoryGui>();
        Player.m_localPlayer = SpawnPlayer(playerName, Vector3.zero);
        return Player.m_localPlayer;
    }

    // A player character; zdo is given for another peer's player (null: a new one of this peer).
    public static Player SpawnPlayer(string name, Vector3 position, ZDO zdo = null)
    {
        ZNetView.s_initZDO = zdo;
        GameObject go = new GameObject("Player");
        go.transform.position = position;
        Player p = go.AddComponent<Player>();
        p.m_playerName = name;
        p.m_playerID = StableHash.Of(name) & 0x7fffffffL;
        return p;
    }

    // Each UI object is a root canvas of its own, spanning the screen.
    private static void Gui<T>() where T : Component
    {
        new GameObject(typeof(T).Name, typeof(RectTransform), typeof(Canvas), typeof(T));
    }
}
