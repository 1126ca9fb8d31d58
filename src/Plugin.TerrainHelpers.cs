/*
 * Terrain helpers for the plugin: a crafting-station gate for hoe actions, waypoint path length, a
 * camera aim point, slope grading and colouring, gathering heightmaps along a path, and stitching
 * terrain edits across chunk borders. CollectHeightmapsAlongPath fills a caller-owned set of
 * heightmaps around a polyline. SynchronizeChunkBorders takes the terrain compilers an edit
 * touched and copies each one's modified border vertices, height and paint, into every heightmap
 * sharing that world position, then adds whatever it wrote to the caller's touched sets. Both
 * methods reuse the static _cachedHeightmapList as scratch and clear it before each lookup, so
 * neither may run while the other is using that list.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System.Collections;
using System.Linq;
using SmarterHoe.I18n;

namespace SmarterHoe
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns true with no check when there is no player, the player has the no-cost cheat,
        /// the cost mode is Freebuild or the station requirement is turned off. Otherwise it tries
        /// up to three spellings of the station name and returns false only after all of them fail.
        /// On failure the player also gets a centre-screen message.
        /// </summary>
        public static bool CheckCraftingStationInRange(Vector3 pos, string stationName, Player player)
        {
            if (player == null) return true;
            if (player.NoCostCheat() || CostMode == ResourceCostMode.Freebuild || !_requireCraftingStation.Value) return true;

            CraftingStation station = CraftingStation.HaveBuildStationInRange(stationName, pos);
            if (station == null)
            {
                // Second try forces a leading "$". When the name already has one, this repeats the
                // first lookup.
                station = CraftingStation.HaveBuildStationInRange(stationName.StartsWith("$") ? stationName : "$" + stationName, pos);
            }
            if (station == null)
            {
                // Third try strips the leading "$". For a name without one, such as
                // "piece_workbench", the three tries are "piece_workbench", "$piece_workbench" and
                // "piece_workbench" again.
                station = CraftingStation.HaveBuildStationInRange(stationName.StartsWith("$") ? stationName.Substring(1) : stationName, pos);
            }
            if (station == null)
            {
                // Localization.instance can be null, and then the raw name goes into the message.
                string stationNameLoc = Localization.instance != null ? Localization.instance.Localize(stationName) : stationName;
                player.Message(MessageHud.MessageType.Center, "$msg_missingstation: " + stationNameLoc);
                return false;
            }
            return true;
        }

        public static float GetTotalWaypointsDistance()
        {
            float total = 0f;
            // Sums the straight-line lengths of consecutive waypoint segments, so zero or one
            // waypoint gives 0. For example, (0,0,0), (3,0,4) and (3,0,10) give 5 + 6 = 11.
            for (int i = 0; i < RampWaypoints.Count - 1; i++) total += Vector3.Distance(RampWaypoints[i], RampWaypoints[i + 1]);
            return total;
        }

        /// <summary>
        /// Casts 300 units from the camera along its forward axis against terrain, piece and solid
        /// layers. If nothing is hit, it falls back to where the view ray crosses the horizontal
        /// plane at the player's feet.
        /// </summary>
        private static bool TryGetAimPoint(Player player, out Vector3 point)
        {
            point = default(Vector3);
            if (GameCamera.instance == null) return false;
            Ray ray = new Ray(GameCamera.instance.transform.position, GameCamera.instance.transform.forward);
            int mask = LayerMask.GetMask(new string[] { "terrain", "piece", "piece_nonsolid", "Default", "static_solid" });
            if (Physics.Raycast(ray, out RaycastHit hit, 300f, mask)) { point = hit.point; return true; }
            // A nearly horizontal ray never meets that plane usefully, so it is excluded to avoid
            // dividing by almost zero.
            if (Mathf.Abs(ray.direction.y) > 0.001f)
            {
                // Example: the camera is 2 units above the player's feet and direction.y is -0.5,
                // so rayLength = -2 / -0.5 = 4. Looking upward gives a negative length, which the
                // check below rejects along with hits closer than 1 unit.
                float rayLength = (player.transform.position.y - ray.origin.y) / ray.direction.y;
                if (rayLength > 1f) { point = ray.GetPoint(rayLength); return true; }
            }
            return false;
        }

        /// <summary>
        /// Direction does not matter, because the vertical difference is taken as an absolute
        /// value. Example: a=(0,0,0) and b=(10,3,0) give horizontalDist 10 and verticalDelta 3. The
        /// angle is atan(0.3) ≈ 16.7° and the grade is 30%, which falls in the first status band.
        /// </summary>
        public static (float angleDeg, float gradePct, float verticalDelta, float horizontalDist, string status) CalculateSlope(Vector3 a, Vector3 b)
        {
            float dx = b.x - a.x;
            float dz = b.z - a.z;
            float dy = b.y - a.y;

            float horizontalDist = Mathf.Sqrt(dx * dx + dz * dz);
            float verticalDelta = Mathf.Abs(dy);
            
            // Below 0.05 units of horizontal run, both angle and grade are reported as 0 rather
            // than blowing up toward vertical.
            float angleRad = horizontalDist > 0.05f ? Mathf.Atan2(verticalDelta, horizontalDist) : 0f;
            float angleDeg = angleRad * Mathf.Rad2Deg;
            float gradePct = horizontalDist > 0.05f ? (verticalDelta / horizontalDist) * 100f : 0f;

            // The bands have inclusive upper bounds of 20° and 25°. Each label is localised, then
            // wrapped in rich-text colour tags for display.
            string status;
            if (angleDeg <= 20f)
            {
                status = "<color=#55FF55>" + HoeLocalization.Localize("Cart Friendly (✓)") + "</color>";
            }
            else if (angleDeg <= 25f)
            {
                status = "<color=#FFFF55>" + HoeLocalization.Localize("Steep for Carts (!)") + "</color>";
            }
            else
            {
                status = "<color=#FF5555>" + HoeLocalization.Localize("Too Steep for Carts (✗)") + "</color>";
            }

            return (angleDeg, gradePct, verticalDelta, horizontalDist, status);
        }

        /// <summary>
        /// Maps an angle to a colour with three solid bands and two linear blends between them: up
        /// to 18°, 18–21°, 21–24°, 24–26° and above 26°. These edges differ from the 20°/25° status
        /// thresholds in CalculateSlope, so the colour is already shifting before the status label
        /// changes.
        /// </summary>
        public static Color GetSlopeColor(float angleDeg, float alpha = 0.9f)
        {
            if (angleDeg <= 18f)
            {
                return new Color(0.33f, 1f, 0.33f, alpha);
            }
            else if (angleDeg <= 21f)
            {
                // Example: 19.5° gives t = 1.5 / 3 = 0.5, which is halfway between the first two
                // colours. At exactly 21° t reaches 1.
                float t = (angleDeg - 18f) / 3f;
                return Color.Lerp(new Color(0.33f, 1f, 0.33f, alpha), new Color(1f, 0.95f, 0.2f, alpha), t);
            }
            else if (angleDeg <= 24f)
            {
                return new Color(1f, 0.95f, 0.2f, alpha);
            }
            else if (angleDeg <= 26f)
            {
                float t = (angleDeg - 24f) / 2f;
                return Color.Lerp(new Color(1f, 0.95f, 0.2f, alpha), new Color(1f, 0.25f, 0.25f, alpha), t);
            }
            else
            {
                return new Color(1f, 0.25f, 0.25f, alpha);
            }
        }

        /// <summary>
        /// Adds to outHeightmaps without clearing it. The margin is the corridor radius plus 16
        /// units. A first pass samples points along the path with FindHeightmap. A second pass
        /// scans all loaded heightmaps and keeps any whose square footprint overlaps a segment's
        /// margin-expanded XZ bounding box.
        /// </summary>
        public static void CollectHeightmapsAlongPath(IList<Vector3> points, float corridorRadius, HashSet<Heightmap> outHeightmaps)
        {
            if (points == null || points.Count == 0 || outHeightmaps == null) return;
            float margin = corridorRadius + 16f;

            if (points.Count == 1)
            {
                _cachedHeightmapList.Clear();
                Heightmap.FindHeightmap(points[0], margin, _cachedHeightmapList);
                for (int j = 0; j < _cachedHeightmapList.Count; j++)
                {
                    Heightmap heightmap = _cachedHeightmapList[j];
                    if (heightmap != null) outHeightmaps.Add(heightmap);
                }
            }
            else
            {
                for (int i = 0; i < points.Count - 1; i++)
                {
                    Vector3 a = points[i];
                    Vector3 b = points[i + 1];
                    float d = Vector3.Distance(a, b);
                    // Samples at most 6 units apart and includes both ends. Example: a 20-unit
                    // segment gives steps = 4 and samples at t = 0, 0.25, 0.5, 0.75 and 1. A
                    // zero-length segment still samples its point twice.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(d / 6f));
                    for (int j = 0; j <= steps; j++)
                    {
                        float tt = (float)j / steps;
                        Vector3 p = Vector3.Lerp(a, b, tt);
                        _cachedHeightmapList.Clear();
                        Heightmap.FindHeightmap(p, margin, _cachedHeightmapList);
                        for (int k = 0; k < _cachedHeightmapList.Count; k++)
                        {
                            Heightmap heightmap = _cachedHeightmapList[k];
                            if (heightmap != null) outHeightmaps.Add(heightmap);
                        }
                    }
                }
            }

            // This pass catches heightmaps the sampled lookups missed. Its box test is coarse, so
            // it can also admit heightmaps that lie near a diagonal segment's bounding box but not
            // near the segment itself.
            List<Heightmap> allHeightmaps = Heightmap.GetAllHeightmaps();
            if (allHeightmaps != null)
            {
                for (int k = 0; k < allHeightmaps.Count; k++)
                {
                    Heightmap heightmap = allHeightmaps[k];
                    if (heightmap == null) continue;
                    if (outHeightmaps.Contains(heightmap)) continue;

                    Vector3 hCenter = heightmap.transform.position;
                    // m_width / 2 is integer division before scaling, giving the half-size of the
                    // footprint about the heightmap's centre. Example: a width of 64 and a scale
                    // of 1 give 32.
                    float size = heightmap.m_width / 2 * heightmap.m_scale;
                    float hMinX = hCenter.x - size;
                    float hMaxX = hCenter.x + size;
                    float hMinZ = hCenter.z - size;
                    float hMaxZ = hCenter.z + size;

                    if (points.Count == 1)
                    {
                        float tMinX = points[0].x - margin;
                        float tMaxX = points[0].x + margin;
                        float tMinZ = points[0].z - margin;
                        float tMaxZ = points[0].z + margin;
                        if (hMaxX >= tMinX && hMinX <= tMaxX && hMaxZ >= tMinZ && hMinZ <= tMaxZ)
                        {
                            outHeightmaps.Add(heightmap);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < points.Count - 1; i++)
                        {
                            Vector3 a = points[i];
                            Vector3 b = points[i + 1];
                            float tMinX = Mathf.Min(a.x, b.x) - margin;
                            float tMaxX = Mathf.Max(a.x, b.x) + margin;
                            float tMinZ = Mathf.Min(a.z, b.z) - margin;
                            float tMaxZ = Mathf.Max(a.z, b.z) + margin;

                            if (hMaxX >= tMinX && hMinX <= tMaxX && hMaxZ >= tMinZ && hMinZ <= tMaxZ)
                            {
                                outHeightmaps.Add(heightmap);
                                // One overlapping segment is enough, so the remaining segments are
                                // skipped.
                                break;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Works in two phases. First it records every modified border vertex of the touched
        /// compilers, keyed by world XZ. Then, for each recorded vertex, it finds every heightmap
        /// at that spot and writes the recorded height and paint into that heightmap's compiler
        /// wherever they differ.
        /// </summary>
        public static void SynchronizeChunkBorders(
            HashSet<TerrainComp> touchedComps,
            HashSet<Heightmap> touchedHeightmaps)
        {
            if (touchedComps == null || touchedComps.Count == 0) return;

            // Keys are world coordinates times 10, rounded, so positions within about 0.05 units
            // merge. Example: x = 123.456 becomes 1235.
            var borderVertices = new Dictionary<(int worldX10, int worldZ10), (float worldY, Color paint, bool hasPaint)>();

            foreach (TerrainComp comp in touchedComps)
            {
                if (comp == null || comp.m_hmap == null || comp.m_modifiedHeight == null) continue;

                Heightmap h = comp.m_hmap;
                int width = comp.m_width;
                // Vertices are stored row-major with width + 1 per row. Example: with width 64,
                // vertex (tx=3, ty=2) has index 2 * 65 + 3 = 133.
                int verts = width + 1;
                float scale = h.m_scale;
                int half = width / 2;
                Vector3 pos = h.transform.position;

                for (int ty = 0; ty <= width; ty++)
                {
                    bool isRowBorder = (ty == 0 || ty == width);

                    // The heightmap's position is its centre. Example: pos.z = 128, width 64 (half
                    // 32) and scale 1 put row ty = 0 at z = 96.
                    float worldZ = pos.z + (ty - half) * scale;
                    int worldZ10 = Mathf.RoundToInt(worldZ * 10f);

                    for (int tx = 0; tx <= width; tx++)
                    {
                        // Only perimeter vertices matter here, so interior columns of non-edge
                        // rows are skipped.
                        if (!(tx == 0 || tx == width || isRowBorder)) continue;

                        int index = ty * verts + tx;
                        if (index < 0 || index >= comp.m_modifiedHeight.Length) continue;
                        // Only vertices whose height was modified are propagated. Paint on a
                        // vertex with unmodified height is not carried over.
                        if (!comp.m_modifiedHeight[index]) continue;

                        float worldX = pos.x + (tx - half) * scale;
                        int worldX10 = Mathf.RoundToInt(worldX * 10f);
                        var key = (worldX10, worldZ10);

                        float baseHeight;
                        // The base height comes from build data when present. Otherwise it is
                        // rebuilt by subtracting the level and smooth deltas from the current
                        // height.
                        if (h.m_buildData != null && h.m_buildData.m_baseHeights != null && index < h.m_buildData.m_baseHeights.Count)
                        {
                            baseHeight = h.m_buildData.m_baseHeights[index];
                        }
                        else
                        {
                            float smooth = comp.m_smoothDelta != null ? comp.m_smoothDelta[index] : 0f;
                            float delta = comp.m_levelDelta[index] + smooth;
                            float rawHeight = h.GetHeight(tx, ty);
                            baseHeight = rawHeight - delta;
                        }

                        // The world height is base plus level delta plus smooth delta, offset by
                        // the heightmap's Y.
                        float tileY = baseHeight + comp.m_levelDelta[index] + (comp.m_smoothDelta != null ? comp.m_smoothDelta[index] : 0f);
                        float worldY = pos.y + tileY;
                        Color paint = Color.clear;
                        bool hasPaint = false;
                        if (comp.m_paintMask != null && index < comp.m_paintMask.Length && comp.m_modifiedPaint != null && comp.m_modifiedPaint[index])
                        {
                            paint = comp.m_paintMask[index];
                            hasPaint = true;
                        }

                        // Indexer assignment, so where two touched compilers share a border point,
                        // the one enumerated later wins.
                        borderVertices[key] = (worldY, paint, hasPaint);
                    }
                }
            }

            if (borderVertices.Count == 0) return;

            foreach (var kvp in borderVertices)
            {
                float worldX = kvp.Key.worldX10 * 0.1f;
                float worldZ = kvp.Key.worldZ10 * 0.1f;
                float worldY = kvp.Value.worldY;
                Color paintVal = kvp.Value.paint;
                bool hasPaint = kvp.Value.hasPaint;

                Vector3 targetWorldPos = new Vector3(worldX, 0f, worldZ);
                _cachedHeightmapList.Clear();
                // A 1.5-unit radius around the border point finds every heightmap touching it, the
                // source chunk included. For the source, the height already matches, so normally
                // nothing is written.
                Heightmap.FindHeightmap(targetWorldPos, 1.5f, _cachedHeightmapList);

                for (int h_idx = 0; h_idx < _cachedHeightmapList.Count; h_idx++)
                {
                    Heightmap h = _cachedHeightmapList[h_idx];
                    if (h == null) continue;

                    // Reuses the compiler at this heightmap's position, or creates one so that an
                    // untouched neighbour can receive the edit.
                    TerrainComp comp = TerrainComp.FindTerrainCompiler(h.transform.position);
                    if (comp == null)
                    {
                        comp = h.GetAndCreateTerrainCompiler();
                        if (comp == null) continue;
                    }

                    PrepareTerrainCompForWrite(comp);

                    int width = h.m_width;
                    int verts = width + 1;
                    float scale = h.m_scale;
                    int half = width / 2;
                    Vector3 pos = h.transform.position;

                    // Inverts the world mapping above. Example: worldX = 96 against a neighbour
                    // centred at x = 64 (scale 1, half 32) gives tx = 32 + 32 = 64, its far edge.
                    // The same point against a chunk centred at 160 gives -32 and is skipped.
                    int tx = Mathf.RoundToInt((worldX - pos.x) / scale) + half;
                    int ty = Mathf.RoundToInt((worldZ - pos.z) / scale) + half;

                    if (tx < 0 || tx > width || ty < 0 || ty > width) continue;
                    // Only the neighbour's own border vertices are written, so a lookup that lands
                    // inside a chunk is ignored.
                    if (!(tx == 0 || tx == width || ty == 0 || ty == width)) continue;

                    int index = ty * verts + tx;
                    if (comp.m_levelDelta == null || index < 0 || index >= comp.m_levelDelta.Length) continue;

                    float baseHeight;
                    if (h.m_buildData != null && h.m_buildData.m_baseHeights != null && index < h.m_buildData.m_baseHeights.Count)
                    {
                        baseHeight = h.m_buildData.m_baseHeights[index];
                    }
                    else
                    {
                        float smooth = comp.m_smoothDelta != null ? comp.m_smoothDelta[index] : 0f;
                        float delta = comp.m_levelDelta[index] + smooth;
                        float rawHeight = h.GetHeight(tx, ty);
                        baseHeight = rawHeight - delta;
                    }

                    float currentWorldY = pos.y + baseHeight + comp.m_levelDelta[index] + (comp.m_smoothDelta != null ? comp.m_smoothDelta[index] : 0f);
                    
                    // A 0.001-unit tolerance absorbs float noise, so matching vertices are not
                    // rewritten.
                    bool heightNeedsSync = Mathf.Abs(currentWorldY - worldY) > 0.001f;
                    // Paint is synced only when the source vertex carried paint and the target has
                    // no mask, is not marked painted, or holds a different colour.
                    bool paintNeedsSync = hasPaint && (comp.m_paintMask == null || !comp.m_modifiedPaint[index] || comp.m_paintMask[index] != paintVal);

                    if (heightNeedsSync || paintNeedsSync)
                    {
                        if (heightNeedsSync)
                        {
                            // All of the difference goes into the level delta and the smooth delta
                            // is cleared, so the stored world height comes out as worldY, subject
                            // to ClampDelta.
                            float newLayerDelta = worldY - pos.y - baseHeight;
                            if (comp.m_smoothDelta != null && index < comp.m_smoothDelta.Length)
                            {
                                comp.m_smoothDelta[index] = 0f;
                            }
                            comp.m_levelDelta[index] = ClampDelta(newLayerDelta);
                            comp.m_modifiedHeight[index] = true;
                        }

                        if (paintNeedsSync && comp.m_paintMask != null && index < comp.m_paintMask.Length)
                        {
                            ApplyPaintToVertex(comp, h, index, paintVal, 1f, false);
                        }

                        // Newly written compilers and heightmaps are reported back through the
                        // caller's sets.
                        if (!touchedComps.Contains(comp)) touchedComps.Add(comp);
                        if (!touchedHeightmaps.Contains(h)) touchedHeightmaps.Add(h);
                    }
                }
            }
        }
    }
}
