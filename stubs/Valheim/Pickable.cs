// Stand-in for the game's Pickable, PickableItem and Plant: crops and loose items the player picks, and saplings that grow into crops.
using UnityEngine;

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_harvestable = true;
    public bool m_picked;
    public DropTable m_extraDrops = new DropTable();

    // Nothing to set up here; the plug-in patches it.
    private void Awake()
    {
    }

    public bool CanBePicked()
    {
        return !m_picked && m_itemPrefab != null;
    }

    public string GetHoverText()
    {
        if (m_picked || m_itemPrefab == null)
        {
            return "";
        }
        return Localization.instance.Localize(m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name + "\n[E] $inventory_pickup");
    }

    // The crop drops its items beside it, where the player picks them up.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!CanBePicked())
        {
            return false;
        }
        Drop(m_itemPrefab, 0, m_amount);
        int offset = 1;
        foreach (GameObject extra in m_extraDrops.GetDropList())
        {
            Drop(extra, offset++, 1);
        }
        m_picked = true;
        return true;
    }

    public void Drop(GameObject prefab, int offset, int stack)
    {
        Vector3 pos = transform.position + Vector3.up * (0.2f + offset * 0.1f);
        GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null)
        {
            drop.SetStack(stack);
        }
    }
}

public class PickableItem : MonoBehaviour
{
    public ItemDrop m_itemPrefab;
    public int m_stack = 1;
    public bool m_picked;

    public string GetHoverText()
    {
        if (m_picked || m_itemPrefab == null)
        {
            return "";
        }
        return Localization.instance.Localize(m_itemPrefab.m_itemData.m_shared.m_name + "\n[E] $inventory_pickup");
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || m_itemPrefab == null || !character.GetInventory().AddItem(m_itemPrefab.gameObject, m_stack))
        {
            return false;
        }
        m_picked = true;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
        return true;
    }
}

public class Plant : MonoBehaviour
{
    // Layers that block a plant from growing; zero when not set up.
    public static int m_spaceMask;

    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growRadius = 0.5f;
    public Heightmap.Biome m_biome;
    public bool m_needCultivatedGround;

    // Nothing to set up here; the plug-in patches it.
    private void Awake()
    {
    }
}
