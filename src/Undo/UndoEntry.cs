/*
 * TerrainChunkSnapshot copies one chunk's terrain edit arrays (height deltas, smoothing deltas,
 * paint mask and their modified flags), either cloned from a live TerrainComp or built as
 * unmodified ground from a Heightmap. Restore writes such a copy back into a TerrainComp, rebuilds
 * the paint texture, then hands off to Plugin to save and sync. UndoEntry groups the before and
 * after snapshots of one action, keyed by chunk position, with the action's area, planted object
 * ids and refund data.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SmarterHoe.Undo
{
    public class TerrainChunkSnapshot
    {
        /// <summary>
        /// Taken from the comp's or heightmap's transform position; UndoEntry uses it as the
        /// dictionary key.
        /// </summary>
        public Vector3 ChunkPos;

        // Native delta matrices (stored as-is, paired 1:1 with native sync)
        public float[] LevelDelta;
        public float[] SmoothDelta;
        public bool[] ModifiedHeight;
        public Color[] PaintMask;
        public bool[] ModifiedPaint;

        // Native metadata for safe synchronization
        public int Operations;
        public Vector3 LastOpPoint;
        public float LastOpRadius;

        /// <summary>
        /// Returns null for a null comp. It initializes the comp if needed and calls CheckLoad
        /// before reading. Each array is cloned, so later terrain edits leave the snapshot
        /// unchanged. A null source array stays null, and Restore then skips that array.
        /// </summary>
        public static TerrainChunkSnapshot Capture(TerrainComp comp)
        {
            if (comp == null) return null;

            if (!comp.m_initialized)
            {
                comp.Initialize();
            }
            comp.CheckLoad();

            return new TerrainChunkSnapshot
            {
                ChunkPos = comp.transform.position,
                LevelDelta = comp.m_levelDelta != null ? (float[])comp.m_levelDelta.Clone() : null,
                SmoothDelta = comp.m_smoothDelta != null ? (float[])comp.m_smoothDelta.Clone() : null,
                ModifiedHeight = comp.m_modifiedHeight != null ? (bool[])comp.m_modifiedHeight.Clone() : null,
                PaintMask = comp.m_paintMask != null ? (Color[])comp.m_paintMask.Clone() : null,
                ModifiedPaint = comp.m_modifiedPaint != null ? (bool[])comp.m_modifiedPaint.Clone() : null,
                Operations = comp.m_operations,
                LastOpPoint = comp.m_lastOpPoint,
                LastOpRadius = comp.m_lastOpRadius
            };
        }

        /// <summary>
        /// Builds arrays for (width+1)² vertices, so width 64 gives 65*65 = 4225 entries. All
        /// deltas are zero, all modified flags are false and the operation count is zero.
        /// </summary>
        public static TerrainChunkSnapshot CapturePristine(Heightmap hm)
        {
            if (hm == null) return null;
            int width = hm.m_width;
            int verts = (width + 1) * (width + 1);
            
            Color[] pristinePaint = new Color[verts];
            for (int i = 0; i < verts; i++)
            {
                // Standard pristine ground is m_paintMaskNothing for RGB, preserving native base terrain type
                Color c = Heightmap.m_paintMaskNothing;
                // Alpha comes from the base mask only when build data exists and the index is in
                // range. Otherwise the alpha of m_paintMaskNothing is kept.
                if (hm.m_buildData != null && hm.m_buildData.m_baseMask != null && i < hm.m_buildData.m_baseMask.Length)
                {
                    c.a = hm.m_buildData.m_baseMask[i].a;
                }
                pristinePaint[i] = c;
            }

            return new TerrainChunkSnapshot
            {
                ChunkPos = hm.transform.position,
                LevelDelta = new float[verts],
                SmoothDelta = new float[verts],
                ModifiedHeight = new bool[verts],
                PaintMask = pristinePaint,
                ModifiedPaint = new bool[verts],
                Operations = 0,
                LastOpPoint = Vector3.zero,
                LastOpRadius = 0f
            };
        }

        /// <summary>
        /// Copies each array only when both sides are non-null, and copies only the shorter length,
        /// so a size mismatch leaves the tail untouched. The operation count becomes the largest of
        /// 1, current+1 and the snapshot's count. For example, current 3 with snapshot 5 gives 5,
        /// and current 7 with snapshot 2 gives 8.
        /// </summary>
        public void Restore(TerrainComp comp)
        {
            if (comp == null) return;
            Plugin.PrepareTerrainCompForWrite(comp);

            if (LevelDelta != null && comp.m_levelDelta != null)
            {
                Array.Copy(LevelDelta, comp.m_levelDelta, Math.Min(LevelDelta.Length, comp.m_levelDelta.Length));
            }
            if (SmoothDelta != null && comp.m_smoothDelta != null)
            {
                Array.Copy(SmoothDelta, comp.m_smoothDelta, Math.Min(SmoothDelta.Length, comp.m_smoothDelta.Length));
            }
            if (ModifiedHeight != null && comp.m_modifiedHeight != null)
            {
                Array.Copy(ModifiedHeight, comp.m_modifiedHeight, Math.Min(ModifiedHeight.Length, comp.m_modifiedHeight.Length));
            }
            if (PaintMask != null && comp.m_paintMask != null)
            {
                Array.Copy(PaintMask, comp.m_paintMask, Math.Min(PaintMask.Length, comp.m_paintMask.Length));
            }
            if (ModifiedPaint != null && comp.m_modifiedPaint != null)
            {
                Array.Copy(ModifiedPaint, comp.m_modifiedPaint, Math.Min(ModifiedPaint.Length, comp.m_modifiedPaint.Length));
            }

            // Preserve native load-indicator requirements
            comp.m_operations = Mathf.Max(1, Mathf.Max(comp.m_operations + 1, Operations));
            comp.m_lastOpPoint = LastOpPoint;
            comp.m_lastOpRadius = LastOpRadius;
            
            // Sync paint mask texture
            Heightmap hm = comp.m_hmap;
            // Writes row-major vertices into the texture, with idx = z*(width+1)+x. For example,
            // width 64 with x=3 and z=2 gives 133. Apply runs once, after every pixel is set.
            if (hm != null && hm.m_paintMask != null && comp.m_paintMask != null)
            {
                int width = comp.m_width;
                for (int z = 0; z <= width; z++)
                {
                    for (int x = 0; x <= width; x++)
                    {
                        int idx = z * (width + 1) + x;
                        if (idx < comp.m_paintMask.Length)
                        {
                            hm.m_paintMask.SetPixel(x, z, comp.m_paintMask[idx]);
                        }
                    }
                }
                hm.m_paintMask.Apply();
            }

            // Runs only after the arrays and the texture are updated, so it sees the restored
            // state.
            Plugin.SaveAndSyncTerrainComp(comp, false);
            
            // Request mesh re-draw
            if (hm != null)
            {
                hm.Poke(0, false);
            }
        }
    }

    /// <summary>
    /// Both snapshot dictionaries use exact Vector3 equality on chunk positions. PlantedZDOs starts
    /// null, unlike the dictionaries, which start empty.
    /// </summary>
    public class UndoEntry
    {
        public string ActionName = "Terrain Change";
        public Dictionary<Vector3, TerrainChunkSnapshot> BeforeSnapshots = new Dictionary<Vector3, TerrainChunkSnapshot>();
        public Dictionary<Vector3, TerrainChunkSnapshot> AfterSnapshots = new Dictionary<Vector3, TerrainChunkSnapshot>();
        public Vector3 Center;
        public float Radius;

        public List<ZDOID> PlantedZDOs;

        public string RefundItemName;
        public string RefundPrefabName;
        public int RefundItemCount;
    }
}
