// Stand-in for the game's placed structures: Container, CraftingStation, PrivateArea (ward) and the marker components the plug-in tests for.
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour
{
    public Inventory m_inventory = new Inventory();

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_stations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake()
    {
        s_stations.Add(this);
    }

    private void OnDestroy()
    {
        s_stations.Remove(this);
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in s_stations)
        {
            if (station.m_name == name && station.gameObject.activeInHierarchy
                && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild)
            {
                return station;
            }
        }
        return null;
    }
}

// A ward: its owner and the players it permits may work inside its radius, nobody else.
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_wards = new List<PrivateArea>();

    public float m_radius = 32f;
    public long m_ownerID;
    public List<long> m_permittedPlayers = new List<long>();

    private void Awake()
    {
        s_wards.Add(this);
    }

    private void OnDestroy()
    {
        s_wards.Remove(this);
    }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        foreach (PrivateArea ward in s_wards)
        {
            if (!ward.gameObject.activeInHierarchy
                || Vector3.Distance(ward.transform.position, point) > ward.m_radius + radius)
            {
                continue;
            }
            if (ward.m_ownerID != me && !ward.m_permittedPlayers.Contains(me))
            {
                return false;
            }
        }
        return true;
    }
}

public class Door : MonoBehaviour
{
}

public class Bed : MonoBehaviour
{
}

public class Sign : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class Fireplace : MonoBehaviour
{
}

public class Chair : MonoBehaviour
{
}

public class ItemStand : MonoBehaviour
{
}

public class WearNTear : MonoBehaviour
{
}

public class Tameable : MonoBehaviour
{
}

// The ring a terrain tool's ghost draws on the ground.
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public List<GameObject> m_segments = new List<GameObject>();
}
