// Stand-in for the game's Heightmap: one square terrain chunk of (width+1)^2 vertices with base heights, base paint and a biome.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        AshLands = 2,
        DeepNorth = 4,
    }

    // What the world generator produced for the chunk; vertex index is z * (width + 1) + x.
    public class BuildData
    {
        public List<float> m_baseHeights = new List<float>();
        public Color[] m_baseMask;
    }

    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);
    public static Color m_paintMaskCultivated = new Color(0f, 1f, 0f, 1f);
    public static Color m_paintMaskPaved = new Color(0f, 0f, 1f, 1f);
    public static Color m_paintMaskNothing = new Color(0f, 0f, 0f, 1f);
    public static Color m_paintMaskClearVegetation = new Color(0f, 0f, 0f, 0f);

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public Biome m_biome = Biome.Meadows;
    public BuildData m_buildData;
    public Texture2D m_paintMask;

    // Heights relative to the chunk's position, base plus the compiler's deltas as of the last Poke.
    private float[] m_heights;

    private void Awake()
    {
        s_heightmaps.Add(this);
        gameObject.layer = LayerMask.NameToLayer("terrain");
        HeightmapCollider collider = gameObject.AddComponent<HeightmapCollider>();
        collider.m_heightmap = this;
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public static List<Heightmap> GetAllHeightmaps()
    {
        return s_heightmaps;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in s_heightmaps)
        {
            if (hm.IsPointInside(point, 0f))
            {
                return hm;
            }
        }
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap hm in s_heightmaps)
        {
            if (hm.IsPointInside(point, radius))
            {
                heightmaps.Add(hm);
            }
        }
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap hm = FindHeightmap(worldPos);
        if (hm == null)
        {
            height = 0f;
            return false;
        }
        height = hm.GetWorldHeight(worldPos);
        return true;
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        return point.x >= p.x - half - radius && point.x <= p.x + half + radius
            && point.z >= p.z - half - radius && point.z <= p.z + half + radius;
    }

    public float GetHeight(int x, int z)
    {
        EnsureHeights();
        return m_heights[z * (m_width + 1) + x];
    }

    // Bilinear height of the ground under a world point, in world space.
    public float GetWorldHeight(Vector3 worldPos)
    {
        EnsureHeights();
        int w = m_width;
        float fx = Mathf.Clamp((worldPos.x - transform.position.x) / m_scale + w / 2, 0f, w);
        float fz = Mathf.Clamp((worldPos.z - transform.position.z) / m_scale + w / 2, 0f, w);
        int x0 = Mathf.Min((int)fx, w - 1);
        int z0 = Mathf.Min((int)fz, w - 1);
        float tx = fx - x0;
        float tz = fz - z0;
        float h00 = m_heights[z0 * (w + 1) + x0];
        float h10 = m_heights[z0 * (w + 1) + x0 + 1];
        float h01 = m_heights[(z0 + 1) * (w + 1) + x0];
        float h11 = m_heights[(z0 + 1) * (w + 1) + x0 + 1];
        float h = Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), tz);
        return transform.position.y + h;
    }

    /// <summary>
    /// This returns the chunk's one fixed biome and ignores the point and both ocean arguments,
    /// unlike the game, which works the biome out for the given point.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        return m_biome;
    }

    public bool IsCultivated(Vector3 worldPos)
    {
        int x = Mathf.Clamp(Mathf.RoundToInt((worldPos.x - transform.position.x) / m_scale) + m_width / 2, 0, m_width);
        int z = Mathf.Clamp(Mathf.RoundToInt((worldPos.z - transform.position.z) / m_scale) + m_width / 2, 0, m_width);
        return GetPaint(z * (m_width + 1) + x, TerrainComp.FindTerrainCompiler(transform.position)).g > 0.5f;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp != null)
        {
            return comp;
        }
        var go = new GameObject("_TerrainCompiler");
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        comp = go.AddComponent<TerrainComp>();
        comp.m_hmap = this;
        comp.Initialize();
        return comp;
    }

    // Rebuilds the heights and the paint texture from the base data and the compiler's deltas.
    public void Poke(int x = 0, bool delayed = false)
    {
        int verts = (m_width + 1) * (m_width + 1);
        m_heights = new float[verts];
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        for (int i = 0; i < verts; i++)
        {
            float h = m_buildData != null && i < m_buildData.m_baseHeights.Count ? m_buildData.m_baseHeights[i] : 0f;
            if (comp != null && comp.m_levelDelta != null)
            {
                h += comp.m_levelDelta[i] + comp.m_smoothDelta[i];
            }
            m_heights[i] = h;
        }
        if (m_paintMask == null)
        {
            m_paintMask = new Texture2D(m_width + 1, m_width + 1, TextureFormat.RGBA32, false);
        }
        for (int z = 0; z <= m_width; z++)
        {
            for (int i = 0; i <= m_width; i++)
            {
                m_paintMask.SetPixel(i, z, GetPaint(z * (m_width + 1) + i, comp));
            }
        }
        m_paintMask.Apply();
    }

    private Color GetPaint(int index, TerrainComp comp)
    {
        if (comp != null && comp.m_paintMask != null)
        {
            return comp.m_paintMask[index];
        }
        if (m_buildData != null && m_buildData.m_baseMask != null && index < m_buildData.m_baseMask.Length)
        {
            return m_buildData.m_baseMask[index];
        }
        return m_paintMaskNothing;
    }

    private void EnsureHeights()
    {
        if (m_heights == null || m_heights.Length != (m_width + 1) * (m_width + 1))
        {
            Poke(0, false);
        }
    }
}

// Stand-in only: the ground collider of a heightmap chunk, so rays and overlap queries meet the terrain surface.
public class HeightmapCollider : Collider
{
    public Heightmap m_heightmap;

    public override Bounds bounds
    {
        get
        {
            Heightmap hm = m_heightmap;
            float lo = float.MaxValue;
            float hi = float.MinValue;
            for (int z = 0; z <= hm.m_width; z++)
            {
                for (int x = 0; x <= hm.m_width; x++)
                {
                    float h = hm.GetHeight(x, z);
                    lo = Mathf.Min(lo, h);
                    hi = Mathf.Max(hi, h);
                }
            }
            Vector3 p = hm.transform.position;
            float size = hm.m_width * hm.m_scale;
            return new Bounds(new Vector3(p.x, p.y + (lo + hi) * 0.5f, p.z), new Vector3(size, hi - lo, size));
        }
    }

    // The ground is treated as solid below the surface: a point beneath it is inside the collider.
    public override Vector3 ClosestPoint(Vector3 position)
    {
        Heightmap hm = m_heightmap;
        float half = hm.m_width * hm.m_scale * 0.5f;
        Vector3 p = hm.transform.position;
        var clamped = new Vector3(Mathf.Clamp(position.x, p.x - half, p.x + half), position.y, Mathf.Clamp(position.z, p.z - half, p.z + half));
        float ground = hm.GetWorldHeight(clamped);
        if (clamped.x == position.x && clamped.z == position.z && position.y <= ground)
        {
            return position;
        }
        clamped.y = Mathf.Min(position.y, ground);
        return clamped;
    }

    // Steps along the part of the ray over the chunk until it drops below the ground, then halves the step to the surface.
    public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        Heightmap hm = m_heightmap;
        float half = hm.m_width * hm.m_scale * 0.5f;
        Vector3 c = hm.transform.position;
        float enter = 0f;
        float exit = maxDistance;
        if (!Slab(ray.origin.x, ray.direction.x, c.x - half, c.x + half, ref enter, ref exit)
            || !Slab(ray.origin.z, ray.direction.z, c.z - half, c.z + half, ref enter, ref exit))
        {
            return false;
        }
        if (ray.GetPoint(enter).y <= hm.GetWorldHeight(ray.GetPoint(enter)))
        {
            // As in Unity, a ray starting inside a collider does not hit it.
            return false;
        }
        float step = hm.m_scale * 0.25f;
        for (float t = enter + step; t < exit + step; t += step)
        {
            float hi = Mathf.Min(t, exit);
            Vector3 point = ray.GetPoint(hi);
            if (point.y > hm.GetWorldHeight(point))
            {
                continue;
            }
            float lo = hi - step;
            for (int i = 0; i < 20; i++)
            {
                float mid = (lo + hi) * 0.5f;
                Vector3 m = ray.GetPoint(mid);
                if (m.y <= hm.GetWorldHeight(m))
                {
                    hi = mid;
                }
                else
                {
                    lo = mid;
                }
            }
            Vector3 hit = ray.GetPoint(hi);
            hitInfo = new RaycastHit { collider = this, point = hit, distance = hi };
            return true;
        }
        return false;
    }

    // Narrows [enter, exit] to where the ray lies between lo and hi on one axis.
    private static bool Slab(float origin, float dir, float lo, float hi, ref float enter, ref float exit)
    {
        if (Mathf.Abs(dir) < 1e-6f)
        {
            return origin >= lo && origin <= hi;
        }
        float t0 = (lo - origin) / dir;
        float t1 = (hi - origin) / dir;
        enter = Mathf.Max(enter, Mathf.Min(t0, t1));
        exit = Mathf.Min(exit, Mathf.Max(t0, t1));
        return enter <= exit;
    }
}
