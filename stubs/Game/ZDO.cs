// Stand-in for the game's networked object data: ZDOID, ZDO, ZDOMan, ZDOVars, ZNetView and ZNetScene (the game is not available here).
using System.Collections.Generic;
using UnityEngine;

// Id of a networked object: the session id of the peer that made it and a running number.
public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() { return UserID == 0L && ID == 0u; }

    public static bool operator ==(ZDOID a, ZDOID b) { return a.UserID == b.UserID && a.ID == b.ID; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public override bool Equals(object obj) { return obj is ZDOID o && this == o; }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public override string ToString() { return UserID + ":" + ID; }
}

// The shared data of one networked object: its position and named values (keys are name hashes).
public class ZDO
{
    public ZDOID m_uid;
    private Vector3 position;
    private readonly Dictionary<int, string> strings = new Dictionary<int, string>();

    public Vector3 GetPosition() { return position; }
    public void SetPosition(Vector3 pos) { position = pos; }
    public string GetString(int hash, string defaultValue = "") { return strings.TryGetValue(hash, out string s) ? s : defaultValue; }
    public void Set(int hash, string value) { strings[hash] = value; }
}

// Hashes of the value names stored in a ZDO.
public static class ZDOVars
{
    public static readonly int s_emote = StableHash.Of("emote");
}

// The same text gives the same number in every process (string.GetHashCode does not).
internal static class StableHash
{
    internal static int Of(string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s ?? "") { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

// Keeps the networked objects of this session; new ones get ids under this peer's session id.
public class ZDOMan
{
    public static ZDOMan instance;
    private static long sessionID;
    private uint nextId = 1;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionId)
    {
        sessionID = sessionId;
        instance = this;
    }

    public static long GetSessionID() { return sessionID; }

    public ZDO CreateNewZDO(Vector3 position) { return CreateNewZDO(new ZDOID(sessionID, nextId++), position); }

    // Also for objects of other peers (the network code passes their id).
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position)
    {
        ZDO zdo = new ZDO { m_uid = uid };
        zdo.SetPosition(position);
        objects[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { return objects.TryGetValue(id, out ZDO zdo) ? zdo : null; }

    public void DestroyZDO(ZDO zdo) { if (zdo != null) objects.Remove(zdo.m_uid); }
}

// Ties a scene object to its ZDO and keeps the ZDO's position up to date.
public class ZNetView : MonoBehaviour
{
    // A ZDO handed to the next ZNetView that wakes up (e.g. for another peer's player); else a new one is made.
    public static ZDO s_initZDO;
    private ZDO zdo;

    private void Awake()
    {
        zdo = s_initZDO ?? ZDOMan.instance?.CreateNewZDO(transform.position);
        s_initZDO = null;
        if (zdo != null) ZNetScene.instance?.AddInstance(zdo, this);
    }

    private void LateUpdate()
    {
        if (zdo != null) zdo.SetPosition(transform.position);
    }

    private void OnDestroy()
    {
        if (zdo == null) return;
        ZNetScene.instance?.RemoveInstance(zdo);
        ZDOMan.instance?.DestroyZDO(zdo);
        zdo = null;
    }

    public bool IsValid() { return zdo != null; }
    public ZDO GetZDO() { return zdo; }
}

// Finds the loaded scene object of a ZDO.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<ZDOID, ZNetView> instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake() { instance = this; }

    public void AddInstance(ZDO zdo, ZNetView view) { instances[zdo.m_uid] = view; }
    public void RemoveInstance(ZDO zdo) { instances.Remove(zdo.m_uid); }

    public GameObject FindInstance(ZDOID id)
    {
        return instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null;
    }
}
