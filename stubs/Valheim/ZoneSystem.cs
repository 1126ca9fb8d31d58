// Stand-in for the game's world services: ZoneSystem (ground height, water level, global keys), ClutterSystem, WorldGenerator, GlobalKeys and Utils.
using System.Collections.Generic;
using UnityEngine;

public enum GlobalKeys
{
    NoWorkbench,
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel;
    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(GlobalKeys key)
    {
        return m_globalKeys.Contains(key);
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        return Heightmap.GetHeight(p, out height);
    }

    // The ground under the point, or the point's own height off the terrain.
    public float GetGroundHeight(Vector3 p)
    {
        return Heightmap.GetHeight(p, out float height) ? height : p.y;
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    private void Awake()
    {
        instance = this;
    }

    // Grass is not modelled here, so there is nothing to rebuild.
    public void ResetGrass(Vector3 center, float radius)
    {
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();

    // The biome is whatever the chunk under the point says.
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        Heightmap hm = Heightmap.FindHeightmap(point);
        return hm != null ? hm.GetBiome(point) : Heightmap.Biome.None;
    }
}

public static class Utils
{
    // "Stone(Clone)" and "Stone (3)" both give "Stone".
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }
}
