// Stand-in for the game's TerrainOp: a one-shot terrain edit carried by a placed piece, applied to every chunk under it.
using System.Collections.Generic;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 0.5f;
        public bool m_paintCleared;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
        public float m_paintExp;
        public bool m_paintCurve;
        public bool m_rotation;
        public int m_sides;
        public bool m_addMedianMax;
        public float m_centerMultiplicationFactor = 1f;
        public float m_pointMultiplicationFactor = 1f;
        public bool m_halfOffset;

        // The widest radius among the enabled stages.
        public float GetRadius()
        {
            float radius = 0f;
            if (m_level)
            {
                radius = Mathf.Max(radius, m_levelRadius);
            }
            if (m_raise)
            {
                radius = Mathf.Max(radius, m_raiseRadius);
            }
            if (m_smooth)
            {
                radius = Mathf.Max(radius, m_smoothRadius);
            }
            if (m_paintCleared)
            {
                radius = Mathf.Max(radius, m_paintRadius);
            }
            return radius;
        }
    }

    // Set while ghosts and previews are copied, so a copy never edits the terrain.
    public static bool m_forceDisableTerrainOps;

    public Settings m_settings = new Settings();

    private void Awake()
    {
        if (m_forceDisableTerrainOps)
        {
            return;
        }
        var heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, GetRadius(), heightmaps);
        foreach (Heightmap hm in heightmaps)
        {
            hm.GetAndCreateTerrainCompiler().ApplyOperation(this);
        }
        // The op lives only to carry its edit.
        Destroy(gameObject);
    }

    public float GetRadius()
    {
        return m_settings.GetRadius();
    }
}
