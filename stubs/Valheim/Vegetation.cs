// Stand-in for the game's trees, rocks and destructibles (TreeBase, TreeLog, MineRock, MineRock5, Destructible, DropOnDestroyed) with their DropTable and EffectList.
using System.Collections.Generic;
using UnityEngine;

public enum DestructibleType
{
    Default,
    Character,
}

// The items something drops, each listed once per unit.
public class DropTable
{
    public List<GameObject> m_drops = new List<GameObject>();

    public bool IsEmpty()
    {
        return m_drops.Count == 0;
    }

    public List<GameObject> GetDropList()
    {
        // Every listed drop comes back on each call, whereas the game's DropTable rolls a random
        // count and chance.
        return new List<GameObject>(m_drops);
    }
}

// Prefabs spawned where an effect plays.
public class EffectList
{
    public List<GameObject> m_effectPrefabs = new List<GameObject>();

    /// <summary>
    /// This stub ignores scale, variant and spawnerID, which the game's EffectList uses when it
    /// spawns effects.
    /// </summary>
    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawnerID = default)
    {
        foreach (GameObject prefab in m_effectPrefabs)
        {
            Object.Instantiate(prefab, basePos, baseRot, baseParent);
        }
    }
}

public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    public EffectList m_destroyedEffect = new EffectList();
}

public class TreeLog : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
    public EffectList m_destroyedEffect = new EffectList();
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
}

public class MineRock5 : MonoBehaviour
{
    public class HitArea
    {
        public float m_health = 100f;
    }

    public DropTable m_dropItems = new DropTable();
    public List<HitArea> m_hitAreas = new List<HitArea>();
    public EffectList m_destroyedEffect = new EffectList();
}

public class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}
