// Stand-in for the game's networking layer (ZNet, ZNetScene, ZNetView, ZDO, ZDOID, ZDOMan) as a single-player world that owns everything.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer = true;

    private void Awake()
    {
        instance = this;
    }

    public bool IsServer()
    {
        return m_isServer;
    }
}

public struct ZDOID
{
    public long m_userID;
    public uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }
}

// A networked object's record: owner and named values.
public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    // Goes up on every Set, so readers can tell when the values changed.
    public int m_dataRevision;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public void Set(string name, object value)
    {
        m_values[name] = value;
        m_dataRevision++;
    }

    public object Get(string name)
    {
        return m_values.TryGetValue(name, out object value) ? value : null;
    }
}

public class ZDOMan
{
    public static ZDOMan instance = new ZDOMan();

    public long m_sessionID = 1;
    private uint m_nextId = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    public static long GetSessionID()
    {
        return instance != null ? instance.m_sessionID : 0;
    }

    public ZDO CreateNewZDO()
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextId++), m_owner = m_sessionID };
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objects.Remove(zdo.m_uid);
    }

    // There are no peers in a single-player world, so nothing needs sending.
    public void ForceSendZDO(ZDOID id)
    {
    }
}

public class ZNetView : MonoBehaviour
{
    // Set while ghosts and previews are copied, so a copy gets no ZDO.
    public static bool m_forceDisableInit;

    internal static readonly List<ZNetView> s_views = new List<ZNetView>();

    private ZDO m_zdo;

    private void Awake()
    {
        // A copy made by Instantiate starts with the original's ZDO; it must get its own or none.
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO();
        s_views.Add(this);
    }

    private void OnDestroy()
    {
        s_views.Remove(this);
    }

    public bool IsValid()
    {
        return m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        m_zdo?.SetOwner(ZDOMan.GetSessionID());
    }

    public void Destroy()
    {
        if (m_zdo != null)
        {
            ZDOMan.instance?.DestroyZDO(m_zdo);
        }
        Object.Destroy(gameObject);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private void Awake()
    {
        instance = this;
    }

    public GameObject FindInstance(ZDOID id)
    {
        foreach (ZNetView view in ZNetView.s_views)
        {
            ZDO zdo = view.GetZDO();
            if (zdo != null && zdo.m_uid.Equals(id))
            {
                return view.gameObject;
            }
        }
        return null;
    }

    // Removes the object and its ZDO from the world.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
        }
        Object.Destroy(go);
    }
}
