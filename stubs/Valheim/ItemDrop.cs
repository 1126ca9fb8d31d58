// Stand-in for the game's ItemDrop (an item lying in the world, and the item data that inventories hold) and its Attack.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
            public bool m_useDurability;
            public float m_durabilityDrain = 1f;
            public Skills.SkillType m_skillType;
            public Attack m_attack;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;

        // A copy for a new stack or drop; the shared data stays shared, as it describes the item kind.
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }
    }

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        // Instantiate copies fields shallowly, so each drop takes its own item data.
        m_itemData = m_itemData.Clone();
    }

    // Makes a freshly spawned drop refer to the prefab it was made from.
    public static void OnCreateNew(GameObject go, bool pickedUp)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null && drop.m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
        {
            drop.m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go.name));
        }
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        return gameObject.activeInHierarchy;
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
    }
}

public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina;
}
