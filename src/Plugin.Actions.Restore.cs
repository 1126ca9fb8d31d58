/*
 * Restores terrain to its generated state, either under a round or square brush or along a
 * straight ramp corridor, by zeroing height deltas and rewriting paint from the heightmap's base
 * mask. ExecuteResetTerrain checks ward access, can charge stamina and tool durability, and wraps
 * its edits in an undo operation unless a continuous sweep is already running; it defers border
 * sync, saving and heightmap pokes until every chunk is processed. ResetSmoothRamp saves and pokes
 * each chunk as soon as it finishes, then clears the ramp waypoints and hides the visualizer.
 * ApplyPaintToVertex writes one paint-mask vertex, choosing its alpha from base or existing paint
 * under biome rules.
 */
using System.Collections.Generic;
using BepInEx;
using SmarterHoe.Protection;
using SmarterHoe.Undo;
using SmarterHoe.Visuals;
using UnityEngine;

#pragma warning disable CS0436

namespace SmarterHoe
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Resets only vertices that carry height or paint changes; a radius of zero or less falls
        /// back to BrushRadius, and for a square brush the radius is half the side length.
        /// </summary>
        public static void ExecuteResetTerrain(Vector3 center, Piece piece, float radius = 0f, Quaternion? rotation = null)
        {
            if (radius <= 0f) radius = BrushRadius;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            // The ward check runs before any cost is charged, so a blocked player loses no stamina
            // or durability.
            if (!WardProtectionManager.CheckAccess(player, center, radius, true))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                LogDebugAction($"ExecuteResetTerrain: Blocked by ward protection at {center:F1}");
                return;
            }

            // Optional BalancedSurvival resource payment: stamina + tool durability
            if (CostMode == ResourceCostMode.BalancedSurvival && !player.NoCostCheat())
            {
                if (!IsToolUsable(player)) return;
                // Cost scales with radius relative to 3.4 m and is clamped to 5–25; for example, a
                // level of 10 gives 10 at radius 3.4, 20 at 6.8, and 30 at 10.2, which is clamped
                // to 25.
                float staminaCost = Mathf.Clamp(_staminaCostLevel.Value * (radius / 3.4f), 5f, 25f);
                if (!player.HaveStamina(staminaCost))
                {
                    Hud.instance?.StaminaBarEmptyFlash();
                    player.Message(MessageHud.MessageType.Center, "$hud_nostamina");
                    return;
                }
                player.UseStamina(staminaCost);
                // Stamina and durability are consumed before any vertex is examined, so the cost
                // is paid even when the area holds no modifications.
                DrainToolDurability(player, _durabilityCostLevel.Value);
            }

            _cachedHeightmapList.Clear();
            bool isSquare = BrushShape == BrushShape.Square;
            // An explicit rotation wins, then the local player's placement ghost, then identity;
            // the result only affects the square shape.
            Quaternion actualRotation = rotation ?? Player.m_localPlayer?.m_placementGhost?.transform.rotation ?? Quaternion.identity;
            Quaternion inverseRotation = Quaternion.Inverse(actualRotation);
            // A rotated square reaches radius·√2 ≈ 1.414·radius at its corners, so 1.45 keeps
            // every corner inside the search; the extra 4 m passed to FindHeightmap pads chunk
            // lookup further.
            float searchRadius = isSquare ? radius * 1.45f : radius;
            Heightmap.FindHeightmap(center, searchRadius + 4f, _cachedHeightmapList);

            int totalVerticesReset = 0;
            int totalChunksModified = 0;
            float radiusSq = radius * radius;

            var compsModified = new HashSet<TerrainComp>();
            var hmsModified = new HashSet<Heightmap>();

            // During a continuous sweep the outer caller owns the undo operation, so this call
            // only widens it and must not end it.
            bool isContinuous = UndoManager.IsContinuousSweepActive;
            if (!isContinuous)
            {
                UndoManager.BeginOperation("Restore Terrain", center, searchRadius);
            }
            else
            {
                UndoManager.ExtendContinuousOperation(center, searchRadius);
            }

            foreach (Heightmap hm in _cachedHeightmapList)
            {
                if (hm == null) continue;
                TerrainComp comp = TerrainComp.FindTerrainCompiler(hm.transform.position);
                if (comp == null) continue;

                if (!comp.m_initialized) comp.Initialize();
                if (comp.m_nview != null && comp.m_nview.IsValid()) comp.CheckLoad();

                // Vertices form a (res+1)×(res+1) grid indexed y*stride+x, centered on the
                // heightmap's position, which is why halfWidth is subtracted from grid
                // coordinates.
                int res = comp.m_width;
                int stride = res + 1;
                float scale = hm.m_scale;
                int halfWidth = res / 2;
                Vector3 hPos = hm.transform.position;

                float left = center.x - searchRadius;
                float right = center.x + searchRadius;
                float bottom = center.z - searchRadius;
                float top = center.z + searchRadius;

                // Skips chunks whose square extent does not overlap the search box at all.
                if (right < hPos.x - (halfWidth * scale) || left > hPos.x + (halfWidth * scale) ||
                    top < hPos.z - (halfWidth * scale) || bottom > hPos.z + (halfWidth * scale))
                    continue;

                // World bounds are converted to grid indices with one extra vertex on each side
                // and clamped to 0..res; e.g. hPos.x=0, scale=1, res=64, left=-5 gives
                // floor(-4.5)+32-1=26, and right=5 gives ceil(5.5)+32+1=39.
                int minX = Mathf.Clamp(Mathf.FloorToInt((left - hPos.x) / scale + 0.5f) + halfWidth - 1, 0, res);
                int maxX = Mathf.Clamp(Mathf.CeilToInt((right - hPos.x) / scale + 0.5f) + halfWidth + 1, 0, res);
                int minY = Mathf.Clamp(Mathf.FloorToInt((bottom - hPos.z) / scale + 0.5f) + halfWidth - 1, 0, res);
                int maxY = Mathf.Clamp(Mathf.CeilToInt((top - hPos.z) / scale + 0.5f) + halfWidth + 1, 0, res);

                bool chunkModified = false;

                for (int y = minY; y <= maxY; y++)
                {
                    float vz = hPos.z + (y - halfWidth) * scale;
                    float dz = vz - center.z;

                    for (int x = minX; x <= maxX; x++)
                    {
                        float vx = hPos.x + (x - halfWidth) * scale;
                        float dx = vx - center.x;

                        if (isSquare)
                        {
                            // The offset is rotated into the brush's local frame so the square
                            // test is axis-aligned there.
                            Vector3 localV = inverseRotation * new Vector3(dx, 0f, dz);
                            if (Mathf.Abs(localV.x) > radius || Mathf.Abs(localV.z) > radius) continue;
                        }
                        else
                        {
                            if (dx * dx + dz * dz > radiusSq) continue;
                        }

                        int i = y * stride + x;
                        // Guards against indices outside the delta arrays if the grid and array
                        // sizes differ.
                        if (i < 0 || i >= comp.m_levelDelta.Length) continue;

                        // Untouched vertices are skipped so the count reports only real
                        // restorations and clean chunks are not rewritten.
                        bool isModified = comp.m_modifiedHeight[i] || comp.m_levelDelta[i] != 0f || comp.m_smoothDelta[i] != 0f;
                        bool isModifiedPaint = comp.m_modifiedPaint != null && comp.m_modifiedPaint[i];

                        if (isModified || isModifiedPaint)
                        {
                            // PrepareTerrainCompForWrite runs once per chunk, before its first
                            // write.
                            if (!chunkModified) PrepareTerrainCompForWrite(comp);

                            comp.m_levelDelta[i] = 0f;
                            comp.m_smoothDelta[i] = 0f;
                            comp.m_modifiedHeight[i] = false;

                            Vector3 worldPos = new Vector3(vx, hPos.y, vz);
                            Heightmap.Biome biome = hm != null ? hm.GetBiome(worldPos) : Heightmap.Biome.None;

                            // Uses the generated base mask when available; otherwise black with
                            // the existing paint alpha, or 1 if there is no paint entry.
                            Color baseColor = (hm != null && hm.m_buildData != null && hm.m_buildData.m_baseMask != null && i < hm.m_buildData.m_baseMask.Length)
                                ? hm.m_buildData.m_baseMask[i]
                                : new Color(0, 0, 0, (comp.m_paintMask != null && i < comp.m_paintMask.Length) ? comp.m_paintMask[i].a : 1f);

                            // AshLands and DeepNorth keep the base alpha; every other biome gets
                            // full alpha.
                            switch (biome)
                            {
                                case Heightmap.Biome.AshLands:
                                case Heightmap.Biome.DeepNorth:
                                    break;
                                default:
                                    baseColor.a = 1f;
                                    break;
                            }

                            if (comp.m_paintMask != null && i < comp.m_paintMask.Length) comp.m_paintMask[i] = baseColor;
                            if (comp.m_modifiedPaint != null && i < comp.m_modifiedPaint.Length) comp.m_modifiedPaint[i] = false;

                            if (hm != null && hm.m_paintMask != null)
                            {
                                // Updates the heightmap's paint texture directly so the change
                                // shows before the heightmap rebuilds; pixel coordinates equal
                                // vertex grid coordinates.
                                hm.m_paintMask.SetPixel(x, y, baseColor);
                            }

                            chunkModified = true;
                            totalVerticesReset++;
                        }
                    }
                }

                if (chunkModified)
                {
                    totalChunksModified++;
                    // Records this reset's point and radius on the component, overwriting any
                    // previous values.
                    comp.m_lastOpPoint = center;
                    comp.m_lastOpRadius = radius;
                    compsModified.Add(comp);
                    if (hm != null) hmsModified.Add(hm);
                }
            }

            // Border sync runs after all chunks are edited and before saving, so vertices shared
            // by neighbouring chunks are reconciled first.
            SynchronizeChunkBorders(compsModified, hmsModified);

            foreach (TerrainComp comp in compsModified)
            {
                // The operation counter is bumped before each component is saved and synced.
                comp.m_operations++;
                SaveAndSyncTerrainComp(comp, paintOnly: false);
            }

            foreach (Heightmap hm in hmsModified)
            {
                // Poke makes each changed heightmap rebuild from the updated data.
                hm.Poke(0, false);
            }

            if (ClutterSystem.instance != null)
            {
                // Grass is reset 3 m beyond the brush so clutter at the edge regenerates as well.
                ClutterSystem.instance.ResetGrass(center, radius + 3f);
            }

            // Only closes the undo operation this call began.
            if (!isContinuous)
            {
                UndoManager.EndOperation();
            }

            if (piece != null && piece.m_placeEffect != null)
            {
                piece.m_placeEffect.Create(center, Quaternion.identity);
            }

            // The counts include every restored vertex across all overlapping chunks.
            ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> <b>Terrain Restored to Nature!</b> ({totalVerticesReset} vertices reset across {totalChunksModified} chunks)");
            LogDebugAction($"ExecuteResetTerrain: Finished at {center:F1}. Radius={radius:F1}m, shape={BrushShape}, rot={actualRotation.eulerAngles.y:F1}°, resetVertices={totalVerticesReset}, chunksModified={totalChunksModified}");
        }

        /// <summary>
        /// Resets every vertex inside a rectangular corridor from a to b, widened by half the ramp
        /// width plus the configured margin, whether or not it was modified; no ward check, cost or
        /// undo operation appears here.
        /// </summary>
        public static void ResetSmoothRamp(Player player, Vector3 a, Vector3 b, float rampWidth)
        {
            float dist = Vector3.Distance(a, b);
            // The 3D distance can pass this check while a and b share XZ, which is why the 2D
            // length is checked again below.
            if (dist < 0.2f) return;

            Vector2 a2d = new Vector2(a.x, a.z);
            Vector2 b2d = new Vector2(b.x, b.z);
            Vector2 line = b2d - a2d;
            float lineLenSq = line.sqrMagnitude;
            if (lineLenSq <= 0.001f) return;

            float halfW = rampWidth * 0.5f;
            float margin = _marginWidth.Value;
            Vector3 center = (a + b) * 0.5f;
            // The search radius covers half the segment plus the corridor half-width, margin and 4
            // m; e.g. dist 10, rampWidth 4, margin 1 gives 5+2+1+4=12.
            float searchR = dist * 0.5f + halfW + margin + 4f;

            var nearbyHeightmaps = new List<Heightmap>();
            Heightmap.FindHeightmap(center, searchR, nearbyHeightmaps);

            // The axis-aligned bounding box of the widened corridor is used to reject chunks and
            // bound the index range.
            float minX = Mathf.Min(a.x, b.x) - halfW - margin;
            float maxX = Mathf.Max(a.x, b.x) + halfW + margin;
            float minZ = Mathf.Min(a.z, b.z) - halfW - margin;
            float maxZ = Mathf.Max(a.z, b.z) + halfW + margin;

            int totalVerticesReset = 0;
            int totalChunksModified = 0;

            foreach (Heightmap hm in nearbyHeightmaps)
            {
                if (hm == null) continue;

                TerrainComp comp = TerrainComp.FindTerrainCompiler(hm.transform.position);
                if (comp == null) continue;

                if (!comp.m_initialized) comp.Initialize();
                if (comp.m_nview != null && comp.m_nview.IsValid()) comp.CheckLoad();

                int res = comp.m_width;
                int stride = res + 1;
                float scale = hm.m_scale;
                int halfWidth = res / 2;
                Vector3 hPos = hm.transform.position;

                if (maxX < hPos.x - halfWidth * scale || minX > hPos.x + halfWidth * scale ||
                    maxZ < hPos.z - halfWidth * scale || minZ > hPos.z + halfWidth * scale)
                    continue;

                int localMinX = Mathf.Clamp(Mathf.FloorToInt((minX - hPos.x) / scale + 0.5f) + halfWidth - 1, 0, res);
                int localMaxX = Mathf.Clamp(Mathf.CeilToInt((maxX - hPos.x) / scale + 0.5f) + halfWidth + 1, 0, res);
                int localMinZ = Mathf.Clamp(Mathf.FloorToInt((minZ - hPos.z) / scale + 0.5f) + halfWidth - 1, 0, res);
                int localMaxZ = Mathf.Clamp(Mathf.CeilToInt((maxZ - hPos.z) / scale + 0.5f) + halfWidth + 1, 0, res);

                bool chunkModified = false;

                for (int y = localMinZ; y <= localMaxZ; y++)
                {
                    float vz = hPos.z + (y - halfWidth) * scale;
                    for (int x = localMinX; x <= localMaxX; x++)
                    {
                        float vx = hPos.x + (x - halfWidth) * scale;
                        Vector2 vertexXZ = new Vector2(vx, vz);

                        // t is the vertex's projection onto a→b as a fraction of the segment;
                        // vertices beyond either end are skipped, so the corridor has flat ends.
                        // For a=(0,0), b=(10,0), vertex (5,2): t=0.5, projection (5,0), distance
                        // 2.
                        float t = Vector2.Dot(vertexXZ - a2d, line) / lineLenSq;
                        if (t < 0f || t > 1f) continue;

                        Vector2 projPoint = a2d + t * line;
                        float distToLine = Vector2.Distance(vertexXZ, projPoint);

                        if (distToLine <= halfW + margin)
                        {
                            int i = y * stride + x;
                            if (i < 0 || i >= comp.m_levelDelta.Length) continue;

                            if (!chunkModified) PrepareTerrainCompForWrite(comp);

                            comp.m_levelDelta[i] = 0f;
                            comp.m_smoothDelta[i] = 0f;
                            comp.m_modifiedHeight[i] = false;

                            // Unlike ExecuteResetTerrain, the fallback alpha is 0 and no biome
                            // rule adjusts alpha.
                            Color baseColor = hm != null && hm.m_buildData != null && hm.m_buildData.m_baseMask != null && i < hm.m_buildData.m_baseMask.Length
                                ? hm.m_buildData.m_baseMask[i]
                                : new Color(0, 0, 0, comp.m_paintMask != null && i < comp.m_paintMask.Length ? comp.m_paintMask[i].a : 0f);

                            if (comp.m_paintMask != null && i < comp.m_paintMask.Length) comp.m_paintMask[i] = baseColor;
                            if (comp.m_modifiedPaint != null && i < comp.m_modifiedPaint.Length) comp.m_modifiedPaint[i] = false;

                            if (hm != null && hm.m_paintMask != null)
                            {
                                hm.m_paintMask.SetPixel(x, y, baseColor);
                            }

                            chunkModified = true;
                            totalVerticesReset++;
                        }
                    }
                }

                if (chunkModified)
                {
                    totalChunksModified++;
                    // Each chunk is counted, saved, synced and poked here rather than batched, and
                    // no border sync runs.
                    comp.m_operations++;
                    comp.m_lastOpPoint = center;
                    // The component's last-op radius is set to the whole search radius, not the
                    // corridor width.
                    comp.m_lastOpRadius = searchR;
                    SaveAndSyncTerrainComp(comp, paintOnly: false);
                    if (hm != null) hm.Poke(0, false);
                }
            }

            if (ClutterSystem.instance != null)
            {
                // Grass is reset at evenly spaced points at most about 2 m apart, with at least
                // three points; dist 10 gives 5 intervals at 0, 2, …, 10 m, and dist 1 gives 2
                // intervals.
                int clutterSamples = Mathf.Max(2, Mathf.CeilToInt(dist / 2f));
                for (int c = 0; c <= clutterSamples; c++)
                {
                    Vector3 segPos = Vector3.Lerp(a, b, c / (float)clutterSamples);
                    ClutterSystem.instance.ResetGrass(segPos, halfW + margin + 3f);
                }
            }

            // The ramp being reset is discarded afterward, so waypoints must be gathered again for
            // a new ramp.
            RampWaypoints.Clear();
            RampVisualizer.Instance.Hide();
            ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> <b>Ramp Corridor Restored to Nature!</b> ({totalVerticesReset} vertices reset across {totalChunksModified} chunks)");
        }

        /// <summary>
        /// Paints one vertex by flat index; the target color always loses its alpha to one computed
        /// from base or existing paint, and the vertex is marked modified.
        /// </summary>
        public static void ApplyPaintToVertex(TerrainComp comp, Heightmap? hm, int index, Color targetPaintColor, float blend, bool hasMargin)
        {
            if (comp.m_paintMask == null || index < 0 || index >= comp.m_paintMask.Length) return;

            // Grid geometry comes from the heightmap when given, else from the component with
            // scale 1; e.g. width 64 gives stride 65, so index 130 is x=0, y=2.
            int stride = (hm != null ? hm.m_width : comp.m_width) + 1;
            int x = index % stride;
            int y = index / stride;

            int halfWidth = (hm != null ? hm.m_width : comp.m_width) / 2;
            float scale = hm != null ? hm.m_scale : 1f;
            Vector3 hPos = hm != null ? hm.transform.position : comp.transform.position;

            Vector3 worldPos = new Vector3(hPos.x + (x - halfWidth) * scale, hPos.y, hPos.z + (y - halfWidth) * scale);
            Heightmap.Biome biome = hm != null ? hm.GetBiome(worldPos) : Heightmap.Biome.None;

            float a;
            // Alpha starts from the generated base mask if it covers this index, otherwise from
            // the current paint.
            if (hm != null && hm.m_buildData != null && hm.m_buildData.m_baseMask != null && index < hm.m_buildData.m_baseMask.Length)
            {
                a = hm.m_buildData.m_baseMask[index].a;
                switch (biome)
                {
                    case Heightmap.Biome.AshLands:
                    case Heightmap.Biome.DeepNorth:
                        break;
                    default:
                        // Outside AshLands and DeepNorth, alpha below 0.25 is raised to 1.
                        if (a < 0.25f) a = 1f;
                        break;
                }
            }
            else
            {
                a = comp.m_paintMask[index].a;
                switch (biome)
                {
                    case Heightmap.Biome.AshLands:
                    case Heightmap.Biome.DeepNorth:
                        break;
                    default:
                        if (a < 0.25f) a = 1f;
                        break;
                }
            }

            if (biome == Heightmap.Biome.AshLands)
            {
                float levelDelta = 0f;
                if (comp.m_levelDelta != null && index < comp.m_levelDelta.Length) levelDelta += comp.m_levelDelta[index];
                if (comp.m_smoothDelta != null && index < comp.m_smoothDelta.Length) levelDelta += comp.m_smoothDelta[index];
                // In AshLands, alpha is zeroed when the combined level and smooth delta exceeds
                // 0.35, or when painting the paved color, provided the alpha is above 0.05.
                if (a > 0.05f && (levelDelta > 0.35f || targetPaintColor == Heightmap.m_paintMaskPaved))
                {
                    a = 0f;
                }
            }

            // Only margin vertices with blend below 0.99 blend from the current color;
            // full-strength vertices take the target color outright.
            Color finalColor = (hasMargin && blend < 0.99f)
                ? Color.Lerp(comp.m_paintMask[index], targetPaintColor, blend)
                : targetPaintColor;
            finalColor.a = a;
            comp.m_paintMask[index] = finalColor;
            if (comp.m_modifiedPaint != null && index < comp.m_modifiedPaint.Length) comp.m_modifiedPaint[index] = true;
        }
    }
}
