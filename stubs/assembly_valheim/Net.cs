// Stand-in for the game's network layer: ZDOs and their manager, net views and the net scene, ZNet
// and the routed RPCs. One process plays one peer; calls meant for other peers are kept for the
// host to deliver.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None;
}

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        None, Portal
    }
}

public class ZDO
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> _connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    /// <summary>
    /// Fixed at creation, so GetSector never changes; the game's ZDO can be moved into another
    /// sector.
    /// </summary>
    private readonly Vector3 _position;
    private long _owner;

    public readonly ZDOID m_uid;
    public bool Distant { get; set; }

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        _position = position;
    }

    public Vector2i GetSector() => ZoneSystem.GetZone(_position);
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => _owner = uid;

    public void Set(string name, float value) => _values[name] = value;
    public void Set(string name, bool value) => _values[name] = value;
    public void Set(string name, string value) => _values[name] = value;
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    private T Get<T>(string name, T defaultValue) => _values.TryGetValue(name, out object value) && value is T t ? t : defaultValue;

    public void SetConnection(ZDOExtraData.ConnectionType connectionType, ZDOID zid) => UpdateConnection(connectionType, zid);

    public void UpdateConnection(ZDOExtraData.ConnectionType connectionType, ZDOID zid)
    {
        if (zid == ZDOID.None) _connections.Remove(connectionType);
        else _connections[connectionType] = zid;
    }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => _connections.TryGetValue(type, out ZDOID zid) ? zid : ZDOID.None;

    public override string ToString() => m_uid.ToString();
}

public class ZDOMan
{
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private uint _nextUid = 1;

    public static ZDOMan instance { get; private set; }

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, _nextUid++), position);
        zdo.SetOwner(s_sessionID);
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && _objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>
    /// Drops the ZDO from this process only; the game also sends the removal on to the other peers.
    /// </summary>
    public void DestroyZDO(ZDO zdo) => _objects.Remove(zdo.m_uid);

    /// <summary>
    /// The objects of the square of sectors out to area, and the distant objects of the ring from
    /// there out to minDistantArea.
    /// </summary>
    public void FindSectorObjects(Vector2i sector, int area, int minDistantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int outer = Math.Max(area, minDistantArea);
        for (int x = -outer; x <= outer; x++)
        {
            for (int y = -outer; y <= outer; y++)
            {
                Vector2i s = new Vector2i(sector.x + x, sector.y + y);
                if (Math.Max(Math.Abs(x), Math.Abs(y)) <= area) FindObjects(s, sectorObjects);
                else if (distantSectorObjects != null) FindDistantObjects(s, distantSectorObjects);
            }
        }
    }

    public void FindObjects(Vector2i sector, List<ZDO> objects) => objects.AddRange(_objects.Values.Where(z => z.GetSector() == sector));

    public void FindDistantObjects(Vector2i sector, List<ZDO> objects) => objects.AddRange(_objects.Values.Where(z => z.Distant && z.GetSector() == sector));
}

[DefaultExecutionOrder(-100)]
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        // Every view makes a new ZDO when it wakes; the game's view takes the existing ZDO when
        // the net scene creates it for one.
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
}

public class ZNetScene : MonoBehaviour
{
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public List<GameObject> m_prefabs = new List<GameObject>();

    public static ZNetScene instance { get; private set; }

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView nview) ? nview : null;

    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance.GetZDO(id))?.gameObject;

    /// <summary>
    /// Removes a networked object for good: its ZDO goes with it.
    /// </summary>
    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            ZDO zdo = nview.GetZDO();
            nview.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    public static bool InActiveArea(Vector2i zone, Vector2i refCenterZone) => ZoneSystem.instance.InActiveArea(zone, refCenterZone);

    public static bool OutsideActiveArea(Vector3 point, Vector3 refCenter) =>
        !ZoneSystem.instance.InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refCenter));
}

public class ZNetPeer
{
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    private static bool s_startServer;
    private bool m_isServer;
    public Vector3 m_referencePosition;
    public float m_periodicSendTimer;

    public static ZNet instance { get; private set; }

    public static void SetServer(bool server) => s_startServer = server;

    private void Awake()
    {
        instance = this;
        m_isServer = s_startServer;
        new ZDOMan(m_isServer ? ZRoutedRpc.ServerPeerID : ZRoutedRpc.ServerPeerID + 1);
        new ZRoutedRpc();
    }

    private void Update()
    {
        if (Player.m_localPlayer != null) SetReferencePosition(Player.m_localPlayer.transform.position);
    }

    private void OnDestroy() => instance = null;

    public bool IsServer() => m_isServer;
    public Vector3 GetReferencePosition() => m_referencePosition;
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    // The stand-in keeps no connections: plugins patch in what they send to a new peer.
    public void OnNewConnection(ZNetPeer peer)
    {
    }
}

public class RoutedRPCData
{
    public long m_senderPeerID;
    public long m_targetPeerID;
    public int m_methodHash;
    public object[] m_parameters;
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    // The stand-in's server always has this session id; a client has the next.
    internal const long ServerPeerID = 1;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();
    public readonly long m_id = ZDOMan.GetSessionID();
    /// <summary>
    /// Calls sent to other peers, for the host to deliver with HandleRoutedRPC.
    /// </summary>
    public readonly List<RoutedRPCData> m_pending = new List<RoutedRPCData>();

    public static ZRoutedRpc instance { get; private set; }

    public ZRoutedRpc() => instance = this;

    public long GetServerPeerID() => ServerPeerID;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (sender, p) => f(sender, (T)p[0]);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // The parameters go on as the same objects, not as serialized copies as over the game's
        // network, so a handler that changes one changes what the sender holds.
        RoutedRPCData data = new RoutedRPCData { m_senderPeerID = m_id, m_targetPeerID = targetPeerID, m_methodHash = methodName.GetStableHashCode(), m_parameters = parameters };
        if (targetPeerID != m_id) m_pending.Add(data);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
    }

    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out Action<long, object[]> f)) f(data.m_senderPeerID, data.m_parameters);
    }
}
