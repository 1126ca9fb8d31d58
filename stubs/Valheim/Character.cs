// Stand-in for the game's Character and Humanoid: a living creature, and one that carries an inventory and equips items.
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_health = 100f;

    public bool IsDead()
    {
        return m_health <= 0f;
    }

    // A creature without stamina never runs out of it.
    public virtual bool HaveStamina(float amount = 0f)
    {
        return true;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    // Nothing here listens for noise.
    public void AddNoise(float range)
    {
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_rightItem;
    public ZSyncAnimation m_zanim = new ZSyncAnimation();

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item))
        {
            return false;
        }
        m_rightItem = item;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || item != m_rightItem)
        {
            return;
        }
        m_rightItem = null;
        SetupEquipment();
    }

    // A tool with a piece table puts the holder in place mode; anything else takes them out of it.
    public void SetupEquipment()
    {
        SetPlaceMode(m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null);
    }

    public virtual void SetPlaceMode(PieceTable buildPieces)
    {
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay) || !m_inventory.AddItem(drop.m_itemData))
        {
            return false;
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            Object.Destroy(go);
        }
        return true;
    }
}
