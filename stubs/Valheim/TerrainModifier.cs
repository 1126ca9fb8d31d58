// Stand-in for the game's TerrainModifier: a terrain edit (level, smooth, paint) held by a placed piece, applied when it wakes.
using System.Collections.Generic;
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        None,
        Dirt,
        Cultivate,
        Paved,
        Reset,
        Clear,
        ReplantGrass,
    }

    public bool m_square;
    public bool m_level;
    public float m_levelOffset;
    public float m_levelRadius = 2f;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 0.5f;
    public bool m_paintCleared;
    public float m_paintRadius = 2f;
    public PaintType m_paintType;

    private void Awake()
    {
        if (TerrainOp.m_forceDisableTerrainOps)
        {
            return;
        }
        var settings = new TerrainOp.Settings
        {
            m_square = m_square,
            m_level = m_level,
            m_levelOffset = m_levelOffset,
            m_levelRadius = m_levelRadius,
            m_smooth = m_smooth,
            m_smoothRadius = m_smoothRadius,
            m_smoothPower = m_smoothPower,
            m_paintCleared = m_paintCleared,
            m_paintRadius = m_paintRadius,
            m_paintType = m_paintType,
        };
        var heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, settings.GetRadius(), heightmaps);
        foreach (Heightmap hm in heightmaps)
        {
            hm.GetAndCreateTerrainCompiler().DoOperation(transform.position, transform.forward, settings);
        }
    }
}
