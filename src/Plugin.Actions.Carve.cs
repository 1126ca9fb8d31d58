/*
 * Carves a smoothed road along the player's ramp waypoints by rewriting terrain height deltas and
 * ground paint on every heightmap chunk the path crosses. CarveAllWaypoints turns the waypoints,
 * or a Catmull-Rom spline through them, into 2D segments with padded bounds and picks a paint
 * mask. In BalancedSurvival cost mode it first runs a preview pass with the same per-vertex math
 * to estimate how much terrain is raised, then checks tool, stamina, crafting stations and stone,
 * and takes the stone. The real pass opens an undo operation, writes deltas and paint, syncs chunk
 * borders, saves and pokes the chunks, and clears grass. It then charges stamina and durability,
 * closes the undo operation and clears the shared RampWaypoints list.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using SmarterHoe.Visuals;

namespace SmarterHoe
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds the ramp from RampWaypoints and the config entries. When forcePaved is true, the
        /// paint mode becomes AlwaysPaved whatever the configured mode is. The method returns
        /// without touching terrain if there are too few points, a ward blocks the path, or any
        /// cost or crafting-station check fails.
        /// </summary>
        public static void CarveAllWaypoints(Player player, bool forcePaved)
        {
            // A segment needs a pair of points, so one or zero waypoints means there is nothing to
            // carve.
            if (RampWaypoints.Count < 2) return;

            RampPaintMode finalPaintMode = forcePaved ? RampPaintMode.AlwaysPaved : _paintMode.Value;
            float width = _rampWidth.Value;
            float margin = _marginWidth.Value;
            // flatRadius is the half-width of the full-height core. The margin band beyond it
            // blends back into the existing ground. For example, width 4 and margin 2 give a flat
            // strip out to 2 m from the centre line and a blend from 2 m to 4 m.
            float flatRadius = width / 2f;

            // The spline is used only when curved switchbacks are enabled and there are at least
            // three waypoints. Otherwise the straight waypoint polyline is copied as is.
            List<Vector3> evaluationPoints = _curvedSwitchbacks.Value && RampWaypoints.Count >= 3
                ? new List<Vector3>(Visuals.RampVisualizer.GenerateCatmullRomSpline(RampWaypoints))
                : new List<Vector3>(RampWaypoints);

            // Segments are built from consecutive pairs, so the point list used for evaluation
            // also needs at least two entries.
            if (evaluationPoints.Count < 2) return;

            // Ward Protection Security Check
            if (!Protection.WardProtectionManager.CheckPointsAccess(player, evaluationPoints, flatRadius, true))
            {
                // The message is a localization token that the game resolves on the HUD.
                player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                LogDebugAction("CarveAllWaypoints: Blocked by ward protection (one or more waypoints inside a protected ward)");
                return;
            }
            LogDebugAction($"CarveAllWaypoints: Starting carve for {evaluationPoints.Count} points (Original waypoints: {RampWaypoints.Count}, curved={_curvedSwitchbacks.Value && RampWaypoints.Count >= 3}, width={width:F1}m, margin={margin:F1}m, paintMode={finalPaintMode})");

            // Painting stays on for every mode except KeepExisting, which leaves the current
            // ground texture untouched.
            bool paintTerrain = true;
            Color targetMask = Heightmap.m_paintMaskDirt;
            string paintName = "Dirt";

            switch (finalPaintMode)
            {
                case RampPaintMode.AlwaysPaved:
                    targetMask = Heightmap.m_paintMaskPaved;
                    paintName = "Paved Stone";
                    break;
                case RampPaintMode.AlwaysDirt:
                    targetMask = Heightmap.m_paintMaskDirt;
                    paintName = "Dirt";
                    break;
                case RampPaintMode.AlwaysCultivated:
                    targetMask = Heightmap.m_paintMaskCultivated;
                    paintName = "Cultivated";
                    break;
                case RampPaintMode.KeepOriginal:
                    // KeepOriginal still paints, but with the "nothing" mask. KeepExisting, by
                    // contrast, does not paint at all.
                    targetMask = Heightmap.m_paintMaskNothing;
                    paintName = "Grass/Snow (Original)";
                    paintTerrain = true;
                    break;
                case RampPaintMode.KeepExisting:
                    paintTerrain = false;
                    paintName = "Unchanged";
                    break;
                case RampPaintMode.MatchEquippedTool:
                default:
                    // With no placement ghost or no Piece on it, every check below sees empty
                    // names and null components, so the result falls through to Dirt.
                    var equippedTool = player.m_placementGhost != null ? player.m_placementGhost.GetComponent<Piece>() : null;
                    string toolName = equippedTool != null ? equippedTool.name : "";
                    string pieceName = equippedTool != null ? (equippedTool.m_name ?? "") : "";
                    var op = equippedTool != null ? equippedTool.GetComponentInChildren<TerrainOp>() : null;
                    var tm = equippedTool != null ? equippedTool.GetComponentInChildren<TerrainModifier>() : null;
                    
                    // A tool counts as paved if any one of these matches: the prefab name prefix,
                    // the exact piece token, a case-insensitive substring of the piece name, or
                    // the paint type on a TerrainOp or TerrainModifier child.
                    bool isPaved = toolName.StartsWith("paved_road") || pieceName == "$piece_pavedroad" || pieceName.IndexOf("paved", StringComparison.OrdinalIgnoreCase) >= 0 || (op != null && op.m_settings?.m_paintType == TerrainModifier.PaintType.Paved) || (tm != null && tm.m_paintType == TerrainModifier.PaintType.Paved);
                    bool isCultivated = toolName.StartsWith("cultivate") || pieceName == "$piece_cultivate" || pieceName.IndexOf("cultivate", StringComparison.OrdinalIgnoreCase) >= 0 || (op != null && op.m_settings?.m_paintType == TerrainModifier.PaintType.Cultivate) || (tm != null && tm.m_paintType == TerrainModifier.PaintType.Cultivate);
                    bool isGrass = toolName.StartsWith("replant") || pieceName == "$piece_replant" || pieceName.IndexOf("replant", StringComparison.OrdinalIgnoreCase) >= 0 || pieceName.IndexOf("grass", StringComparison.OrdinalIgnoreCase) >= 0 || (op != null && op.m_settings?.m_paintType == TerrainModifier.PaintType.Reset) || (tm != null && tm.m_paintType == TerrainModifier.PaintType.Reset);

                    // Precedence is paved, then cultivated, then grass, then dirt. A tool that
                    // matches several checks takes the first match in that order.
                    if (isPaved) { targetMask = Heightmap.m_paintMaskPaved; paintName = "Paved Stone"; }
                    else if (isCultivated) { targetMask = Heightmap.m_paintMaskCultivated; paintName = "Cultivated"; }
                    else if (isGrass) { targetMask = Heightmap.m_paintMaskNothing; paintName = "Grass"; }
                    else { targetMask = Heightmap.m_paintMaskDirt; paintName = "Dirt"; }
                    break;
            }

            // Build robust bounding box segments representation
            int segmentCount = evaluationPoints.Count - 1;
            // Each segment stores its 2D endpoints, direction, squared length, end heights and
            // padded bounds. This lets the per-vertex loops reuse them without recomputing
            // anything.
            var roadSegData = new List<RoadSegment>(segmentCount);
            // These hold the union of all segment bounds, which is used to cull whole chunks and
            // to limit vertex index ranges.
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;

            for (int s = 0; s < segmentCount; s++)
            {
                Vector3 aPos3D = evaluationPoints[s];
                Vector3 bPos3D = evaluationPoints[s + 1];

                Vector2 a = new Vector2(aPos3D.x, aPos3D.z);
                Vector2 b = new Vector2(bPos3D.x, bPos3D.z);
                Vector2 ab = b - a;
                float abLenSqr = ab.sqrMagnitude;
                // Near-duplicate points, closer than about 0.01 m, are skipped because the
                // projection below divides by abLenSqr.
                if (abLenSqr <= 0.0001f) continue;

                // Each bound is padded by the full road half-width plus margin. For example, a.x =
                // 10, b.x = 20, flatRadius 2 and margin 1 give segMinX 7 and segMaxX 23.
                float segMinX = Mathf.Min(a.x, b.x) - flatRadius - margin;
                float segMaxX = Mathf.Max(a.x, b.x) + flatRadius + margin;
                float segMinZ = Mathf.Min(a.y, b.y) - flatRadius - margin;
                float segMaxZ = Mathf.Max(a.y, b.y) + flatRadius + margin;

                minX = Mathf.Min(minX, segMinX);
                maxX = Mathf.Max(maxX, segMaxX);
                minZ = Mathf.Min(minZ, segMinZ);
                maxZ = Mathf.Max(maxZ, segMaxZ);

                roadSegData.Add(new RoadSegment
                {
                    a2D = a,
                    b2D = b,
                    ab = ab,
                    abLenSqr = abLenSqr,
                    aY = aPos3D.y,
                    bY = bPos3D.y,
                    minX = segMinX,
                    maxX = segMaxX,
                    minZ = segMinZ,
                    maxZ = segMaxZ
                });
            }

            // If every segment was degenerate, the method returns here, before any cost is charged
            // or any terrain is touched.
            if (roadSegData.Count == 0) return;

            var affectedHMs = new HashSet<Heightmap>();
            // Only heightmaps within the road half-width plus margin of the path are gathered.
            // Both passes iterate this same set.
            CollectHeightmapsAlongPath(evaluationPoints, flatRadius + margin, affectedHMs);

            // A vertex is affected when its squared distance to a segment is within this value,
            // which avoids a square root per test.
            float cullRadiusSqr = (flatRadius + margin) * (flatRadius + margin);

            // --- PREVIEW PHASE: Calculate Stone cost in Balanced Survival ---
            bool costIsActive = (CostMode == ResourceCostMode.BalancedSurvival);
            // The no-cost cheat skips every check and deduction guarded by checkCost, including
            // stamina and durability at the end.
            bool checkCost = costIsActive && !player.NoCostCheat();

            float previewTotalVertVol = 0f;
            float totalDist = GetTotalWaypointsDistance();
            // Stamina grows with path length and is clamped to the range 10 to 60. For example, a
            // base of 10 and 50 m of waypoints gives 10 + 20 = 30.
            float dynamicStaminaCost = Mathf.Clamp(_staminaCost.Value + (totalDist * 0.4f), 10f, 60f);

            if (checkCost)
            {
                // When the tool is not usable, the method aborts with no terrain change and no
                // cost.
                if (!IsToolUsable(player, false))
                {
                    return;
                }
                if (!player.HaveStamina(dynamicStaminaCost))
                {
                    // Hud.instance may be null, hence the null-conditional call.
                    Hud.instance?.StaminaBarEmptyFlash();
                    player.Message(MessageHud.MessageType.Center, "$hud_nostamina");
                    return;
                }

                // Initialize all affected terrains and estimate the raised volume
                foreach (var hPrev in affectedHMs)
                {
                    if (hPrev == null) continue;
                    // The preview only looks up existing terrain comps and never creates one. A
                    // chunk without a comp is treated as having a zero current delta.
                    TerrainComp tcPrev = TerrainComp.FindTerrainCompiler(hPrev.transform.position);
                    if (tcPrev != null)
                    {
                        if (!tcPrev.m_initialized) tcPrev.Initialize();
                        if (tcPrev.m_nview != null && tcPrev.m_nview.IsValid())
                        {
                            tcPrev.CheckLoad(); // Pull pristine ZDO before history deltas are applied
                        }
                    }
                    int widthPrev = hPrev.m_width;
                    int vertexWidthPrev = widthPrev + 1;
                    float scalePrev = hPrev.m_scale;
                    // Vertex index i maps to world center + (i - chunkRadius) * scale. With width
                    // 64, indices run from 0 to 64 and index 32 sits at the chunk centre.
                    int chunkRadiusPrev = widthPrev / 2;
                    Vector3 centerPrev = hPrev.transform.position;
                    
                    float hmXMinPrev = centerPrev.x - chunkRadiusPrev * scalePrev;
                    float hmXMaxPrev = centerPrev.x + chunkRadiusPrev * scalePrev;
                    float hmZMinPrev = centerPrev.z - chunkRadiusPrev * scalePrev;
                    float hmZMaxPrev = centerPrev.z + chunkRadiusPrev * scalePrev;
                    float cPad = scalePrev * 2f;
                    
                    // Chunks whose extent, padded by two cells, does not overlap the path's
                    // bounding box are skipped entirely.
                    if (maxX < hmXMinPrev - cPad || minX > hmXMaxPrev + cPad ||
                        maxZ < hmZMinPrev - cPad || minZ > hmZMaxPrev + cPad)
                        continue;
                        
                    // World bounds are converted to vertex indices with +0.5 rounding, widened by
                    // two vertices and clamped to 0..width. For example, center.x 0, scale 1,
                    // chunkRadius 32 and minX -5 give floor(-4.5) = -5, and -5 + 32 - 2 = 25.
                    int xStartPrev = Mathf.Clamp(Mathf.FloorToInt((minX - centerPrev.x) / scalePrev + 0.5f) + chunkRadiusPrev - 2, 0, widthPrev);
                    int xEndPrev = Mathf.Clamp(Mathf.CeilToInt((maxX - centerPrev.x) / scalePrev + 0.5f) + chunkRadiusPrev + 2, 0, widthPrev);
                    int zStartPrev = Mathf.Clamp(Mathf.FloorToInt((minZ - centerPrev.z) / scalePrev + 0.5f) + chunkRadiusPrev - 2, 0, widthPrev);
                    int zEndPrev = Mathf.Clamp(Mathf.CeilToInt((maxZ - centerPrev.z) / scalePrev + 0.5f) + chunkRadiusPrev + 2, 0, widthPrev);
                    
                    for (int zPrev = zStartPrev; zPrev <= zEndPrev; zPrev++)
                    {
                        float vzPrev = centerPrev.z + (zPrev - chunkRadiusPrev) * scalePrev;
                        for (int xPrev = xStartPrev; xPrev <= xEndPrev; xPrev++)
                        {
                            float vxPrev = centerPrev.x + (xPrev - chunkRadiusPrev) * scalePrev;
                            Vector2 pPosPrev = new Vector2(vxPrev, vzPrev);

                            float minSegDistPerVert = float.MaxValue;
                            float bestTargetYPerVert = 0f;
                            bool hasMatchPerVert = false;

                            // GetHeight is relative to the chunk origin, so centre.y is added to
                            // compare it with world-space segment heights.
                            float totalHeightPrev = hPrev.GetHeight(xPrev, zPrev);
                            float worldVertexYPrev = centerPrev.y + totalHeightPrev;

                            // Evaluate mathematical distance against all segments (Zero Math Allocation loop pattern)
                            for (int sIdx = 0; sIdx < roadSegData.Count; sIdx++)
                            {
                                RoadSegment seg = roadSegData[sIdx];
                                // A cheap padded box test, 1.5 cells wide, rejects segments that
                                // are far from this vertex before the projection math runs.
                                float paddingTest = scalePrev * 1.5f;
                                if (vxPrev < seg.minX - paddingTest || vxPrev > seg.maxX + paddingTest ||
                                    vzPrev < seg.minZ - paddingTest || vzPrev > seg.maxZ + paddingTest)
                                    continue;

                                Vector2 pa = pPosPrev - seg.a2D;
                                // The projection parameter is clamped to 0..1, so the nearest
                                // point lies on the segment rather than the infinite line. For
                                // example, a = (0,0), b = (10,0) and a vertex at (4,3) give t =
                                // 0.4, closest point (4,0) and dpSqr 9.
                                float tPrev = Mathf.Clamp01((pa.x * seg.ab.x + pa.y * seg.ab.y) / seg.abLenSqr);
                                float closestX = seg.a2D.x + tPrev * seg.ab.x;
                                float closestZ = seg.a2D.y + tPrev * seg.ab.y;

                                float bpx = vxPrev - closestX;
                                float bpz = vzPrev - closestZ;
                                float dpSqr = bpx * bpx + bpz * bpz;

                                if (dpSqr <= cullRadiusSqr)
                                {
                                    // The road height at the nearest point is interpolated
                                    // linearly between the segment's end heights.
                                    float targetYPrev = Mathf.Lerp(seg.aY, seg.bY, tPrev);
                                    if (!hasMatchPerVert)
                                    {
                                        minSegDistPerVert = dpSqr;
                                        bestTargetYPerVert = targetYPrev;
                                        hasMatchPerVert = true;
                                    }
                                    else
                                    {
                                        // Where candidate targets differ by more than 8 m, as with
                                        // stacked switchback layers, the target closer to the
                                        // vertex's current height wins unless both are within 2 m
                                        // of each other. For example, with ground at 100, a
                                        // current best of 110 and a new target of 95, 5 < 10 - 2,
                                        // so 95 is taken.
                                        if (Mathf.Abs(targetYPrev - bestTargetYPerVert) > 8f)
                                        {
                                            float dDiffPrev = Mathf.Abs(targetYPrev - worldVertexYPrev);
                                            float dBestPrev = Mathf.Abs(bestTargetYPerVert - worldVertexYPrev);
                                            if (dDiffPrev < dBestPrev - 2f || (Mathf.Abs(dDiffPrev - dBestPrev) <= 2f && dpSqr < minSegDistPerVert))
                                            {
                                                minSegDistPerVert = dpSqr;
                                                bestTargetYPerVert = targetYPrev;
                                            }
                                        }
                                        else if (dpSqr < minSegDistPerVert)
                                        {
                                            minSegDistPerVert = dpSqr;
                                            bestTargetYPerVert = targetYPrev;
                                        }
                                    }
                                }
                            }

                            if (hasMatchPerVert)
                            {
                                float distPrev = Mathf.Sqrt(minSegDistPerVert);
                                float blend = 1.0f;
                                // Blend is 1 inside the flat core and falls off with smoothstep
                                // across the margin. For example, flatRadius 2, margin 2 and dist
                                // 2.5 give a raw value of 0.75, which smoothsteps to about 0.84. A
                                // margin of 0.01 m or less leaves blend at 1.
                                if (distPrev > flatRadius && margin > 0.01f)
                                {
                                    blend = 1.0f - ((distPrev - flatRadius) / margin);
                                    blend = Mathf.SmoothStep(0f, 1f, blend);
                                }

                                // Deltas are stored row-major with a stride of width + 1 vertices.
                                int vidxPrev = zPrev * vertexWidthPrev + xPrev;
                                float expectedDeltaPrev = 0f;
                                // The current delta is the sum of the level delta and the smooth
                                // delta. It stays 0 when no comp exists or the index is out of
                                // range.
                                if (tcPrev != null && tcPrev.m_levelDelta != null && vidxPrev >= 0 && vidxPrev < tcPrev.m_levelDelta.Length)
                                {
                                    expectedDeltaPrev = tcPrev.m_levelDelta[vidxPrev] + (tcPrev.m_smoothDelta != null && vidxPrev < tcPrev.m_smoothDelta.Length ? tcPrev.m_smoothDelta[vidxPrev] : 0f);
                                }
                                
                                float baseHeightPrev;
                                // Base heights from build data are preferred. Otherwise the base
                                // is recovered by subtracting the current delta from the current
                                // height.
                                if (hPrev.m_buildData != null && hPrev.m_buildData.m_baseHeights != null && vidxPrev < hPrev.m_buildData.m_baseHeights.Count)
                                {
                                    baseHeightPrev = hPrev.m_buildData.m_baseHeights[vidxPrev];
                                }
                                else
                                {
                                    baseHeightPrev = totalHeightPrev - expectedDeltaPrev;
                                }

                                // This is the delta that would put the vertex exactly at the road
                                // height: base + delta = target world Y - chunk origin Y.
                                float targetNewDelta = bestTargetYPerVert - centerPrev.y - baseHeightPrev;
                                // In the margin the new delta is lerped from the existing delta
                                // toward the road delta, so the edge meets the untouched terrain.
                                float finalDelta = blend >= 0.999f ? targetNewDelta : Mathf.Lerp(expectedDeltaPrev, targetNewDelta, blend);
                                
                                float clampedFinalDeltaPrev = ClampDelta(finalDelta);
                                float expectedFinalTotalHeightPrev = baseHeightPrev + clampedFinalDeltaPrev;
                                // This compares the clamped result with the current height. Only
                                // rises above 0.05 m count toward cost, so lowering terrain is
                                // free.
                                float expectedFinalDeltaPrev = expectedFinalTotalHeightPrev - totalHeightPrev;

                                if (expectedFinalDeltaPrev > 0.05f)
                                {
                                    // Volume is the height gain times the cell area. For example,
                                    // scale 1 and a 2 m rise add 2 cubic metres.
                                    previewTotalVertVol += expectedFinalDeltaPrev * (scalePrev * scalePrev);
                                }
                            }
                        }
                    }
                }

                // Gate-keep: Crafting Bench and Stonecutter requirement checks when cost policy is active
                if (_requireCraftingStation.Value)
                {
                    // A workbench is required only when something is raised. A stonecutter is
                    // required only when the road will be paved.
                    if (previewTotalVertVol > 0.05f)
                    {
                        if (!CheckCraftingStationInRange(player.transform.position, "piece_workbench", player))
                            return;
                    }
                    if (finalPaintMode == RampPaintMode.AlwaysPaved || targetMask == Heightmap.m_paintMaskPaved)
                    {
                        if (!CheckCraftingStationInRange(player.transform.position, "piece_stonecutter", player))
                            return;
                    }
                }

                // Calculate total stone requirement
                int stoneRequirement = 0;
                // Scaled cost is ceil(volume × rate); for example, 12.3 × 0.5 gives 7. Unscaled
                // cost is a flat 2 whenever anything is raised.
                if (ScaleStoneCostWithBrush && previewTotalVertVol > 0.05f)
                {
                    stoneRequirement += Mathf.CeilToInt(previewTotalVertVol * _stoneCostPerVolume.Value);
                }
                else if (!ScaleStoneCostWithBrush && previewTotalVertVol > 0.05f)
                {
                    stoneRequirement += 2;
                }

                if (finalPaintMode == RampPaintMode.AlwaysPaved || targetMask == Heightmap.m_paintMaskPaved)
                {
                    // Paving adds ceil(path length × width × rate); for example, 20 m × 4 m × 0.1
                    // gives 8. Without scaling it adds a flat 1.
                    stoneRequirement += ScaleStoneCostWithBrush ? Mathf.CeilToInt(totalDist * width * _stoneCostPerPavedSquare.Value) : 1;
                }

                if (stoneRequirement > 0)
                {
                    // Check compatibility setting
                    int countStone = PullSeedsFromNearbyChests 
                        ? Compatibility.NearbyChestsCompat.CountTotalSeeds(player, "$item_stone", "Stone", stoneRequirement) 
                        : player.GetInventory()?.CountItems("$item_stone") ?? 0;

                    if (countStone < stoneRequirement)
                    {
                        ShowHudNotice($"<color=#FF5555>[SmarterHoe]</color> <b>Not enough stone!</b> Need {stoneRequirement} stone (have {countStone}).");
                        return;
                    }

                    // Stone is taken here, before the real carve begins. The notice reports the
                    // split between inventory and chests when any came from chests.
                    if (PullSeedsFromNearbyChests)
                    {
                        Compatibility.NearbyChestsCompat.PullSeeds(player, "$item_stone", "Stone", stoneRequirement, out int pulledInv, out int pulledChest);
                        if (pulledChest > 0) ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> Road carved (Used <b>{stoneRequirement} stone</b>: {pulledInv} inv, {pulledChest} chests)");
                        else ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> Road carved (Used <b>{stoneRequirement} stone</b>)");
                    }
                    else
                    {
                        player.GetInventory()?.RemoveItem("$item_stone", stoneRequirement); ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> Road carved (Used <b>{stoneRequirement} stone</b>)");
                    }
                }
            }

            // --- REAL CARVE PHASE ---

            // Push the whole-operation batch and capture pre-state BEFORE any real terrain edit.
            Undo.UndoManager.BeginMultiPointOperation("Smooth Ramp Road", evaluationPoints, flatRadius + margin, affectedHMs);

            // Every affected chunk gets a terrain comp, created if missing, and is prepared for
            // writing before any vertex is changed. The undo pre-state was already captured just
            // above.
            foreach (var h in affectedHMs)
            {
                if (h == null) continue;
                TerrainComp tc = TerrainComp.FindTerrainCompiler(h.transform.position);
                if (tc == null)
                {
                    tc = h.GetAndCreateTerrainCompiler();
                }
                if (tc != null)
                {
                    PrepareTerrainCompForWrite(tc);
                }
            }

            var modifiedComps = new HashSet<TerrainComp>();
            var modifiedHMs = new HashSet<Heightmap>();
            int assignedVertices = 0;

            foreach (var h in affectedHMs)
            {
                if (h == null) continue;
                // This is a fresh lookup. If creation failed above, it is retried lazily the first
                // time a vertex in this chunk needs writing.
                TerrainComp tc = TerrainComp.FindTerrainCompiler(h.transform.position);
                if (tc != null)
                {
                    if (!tc.m_initialized) tc.Initialize();
                    if (tc.m_nview != null && tc.m_nview.IsValid())
                    {
                        tc.CheckLoad();
                    }
                }
                int chunkWidth = h.m_width;
                int vertexWidth = chunkWidth + 1;
                float scale = h.m_scale;
                int chunkRadius = chunkWidth / 2;
                Vector3 center = h.transform.position;

                // Culling: check bounds overlap with affected path bounds to reduce vertex processing loop size dramatically
                float hmXMin = center.x - chunkRadius * scale;
                float hmXMax = center.x + chunkRadius * scale;
                float hmZMin = center.z - chunkRadius * scale;
                float hmZMax = center.z + chunkRadius * scale;
                
                // Add small guard padding to cover any vertex boundary precision intersection issues
                float chunkPad = scale * 2f;
                if (maxX < hmXMin - chunkPad || minX > hmXMax + chunkPad ||
                    maxZ < hmZMin - chunkPad || minZ > hmZMax + chunkPad)
                    continue;

                // The index range uses the same rounding and two-vertex padding as the preview, so
                // both passes cover the same vertices.
                int xStart = Mathf.Clamp(Mathf.FloorToInt((minX - center.x) / scale + 0.5f) + chunkRadius - 2, 0, chunkWidth);
                int xEnd = Mathf.Clamp(Mathf.CeilToInt((maxX - center.x) / scale + 0.5f) + chunkRadius + 2, 0, chunkWidth);
                int zStart = Mathf.Clamp(Mathf.FloorToInt((minZ - center.z) / scale + 0.5f) + chunkRadius - 2, 0, chunkWidth);
                int zEnd = Mathf.Clamp(Mathf.CeilToInt((maxZ - center.z) / scale + 0.5f) + chunkRadius + 2, 0, chunkWidth);

                // This records whether this chunk received any write. It decides whether the chunk
                // is synced, saved and poked.
                bool targetHmModified = false;
                for (int z = zStart; z <= zEnd; z++)
                {
                    float vz = center.z + (z - chunkRadius) * scale;
                    for (int x = xStart; x <= xEnd; x++)
                    {
                        float vx = center.x + (x - chunkRadius) * scale;
                        Vector2 pPos = new Vector2(vx, vz);

                        float minSegDistPerVert = float.MaxValue;
                        float bestTargetYPerVert = 0f;
                        bool hasMatchPerVert = false;

                        float totalHeight = h.GetHeight(x, z);
                        float worldVertexY = center.y + totalHeight;

                        // Evaluate mathematical distance against all segments (Zero Math Allocation loop pattern)
                        for (int s = 0; s < roadSegData.Count; s++)
                        {
                            RoadSegment seg = roadSegData[s];
                            float paddingTest = scale * 1.5f;
                            if (vx < seg.minX - paddingTest || vx > seg.maxX + paddingTest ||
                                vz < seg.minZ - paddingTest || vz > seg.maxZ + paddingTest)
                                continue;

                            Vector2 pa = pPos - seg.a2D;
                            float t = Mathf.Clamp01((pa.x * seg.ab.x + pa.y * seg.ab.y) / seg.abLenSqr);
                            float closestX = seg.a2D.x + t * seg.ab.x;
                            float closestZ = seg.a2D.y + t * seg.ab.y;

                            float bpx = vx - closestX;
                            float bpz = vz - closestZ;
                            float dpSqr = bpx * bpx + bpz * bpz;

                            if (dpSqr <= cullRadiusSqr)
                            {
                                float targetY = Mathf.Lerp(seg.aY, seg.bY, t);
                                if (!hasMatchPerVert)
                                {
                                    minSegDistPerVert = dpSqr;
                                    bestTargetYPerVert = targetY;
                                    hasMatchPerVert = true;
                                }
                                else
                                {
                                    if (Mathf.Abs(targetY - bestTargetYPerVert) > 8f)
                                    {
                                        float dDiff = Mathf.Abs(targetY - worldVertexY);
                                        float dBest = Mathf.Abs(bestTargetYPerVert - worldVertexY);
                                        if (dDiff < dBest - 2f || (Mathf.Abs(dDiff - dBest) <= 2f && dpSqr < minSegDistPerVert))
                                        {
                                            minSegDistPerVert = dpSqr;
                                            bestTargetYPerVert = targetY;
                                        }
                                    }
                                    else if (dpSqr < minSegDistPerVert)
                                    {
                                        minSegDistPerVert = dpSqr;
                                        bestTargetYPerVert = targetY;
                                    }
                                }
                            }
                        }

                        if (hasMatchPerVert)
                        {
                            // If the comp still cannot be created, the break leaves only the
                            // current row, and later rows try again.
                            if (tc == null)
                            {
                                tc = h.GetAndCreateTerrainCompiler();
                                if (tc == null) { break; }
                                PrepareTerrainCompForWrite(tc);
                            }
                            else if (!targetHmModified)
                            {
                                // An existing comp is prepared once more just before its first
                                // write in this pass. After that the flag suppresses further
                                // calls.
                                PrepareTerrainCompForWrite(tc);
                            }

                            float dist = Mathf.Sqrt(minSegDistPerVert);
                            float blend = 1.0f;
                            if (dist > flatRadius && margin > 0.01f)
                            {
                                blend = 1.0f - ((dist - flatRadius) / margin);
                                blend = Mathf.SmoothStep(0f, 1f, blend);
                            }

                            int vidx = z * vertexWidth + x;
                            // A vertex is written only when its index fits the level delta array.
                            if (tc.m_levelDelta != null && vidx >= 0 && vidx < tc.m_levelDelta.Length)
                            {
                                float expectedDelta = tc.m_levelDelta[vidx] + tc.m_smoothDelta[vidx];
                                
                                float baseHeight;
                                if (h.m_buildData != null && h.m_buildData.m_baseHeights != null && vidx < h.m_buildData.m_baseHeights.Count)
                                {
                                    baseHeight = h.m_buildData.m_baseHeights[vidx];
                                }
                                else
                                {
                                    // Falling back to current height minus current delta mirrors
                                    // the preview, so cost and result use the same base.
                                    baseHeight = totalHeight - expectedDelta;
                                }

                                float targetNewDelta = bestTargetYPerVert - center.y - baseHeight;
                                
                                // Compute fully interpolated final delta relative to base height, then clamp ensure safe bounds
                                float finalDelta = blend >= 0.999f ? targetNewDelta : Mathf.Lerp(expectedDelta, targetNewDelta, blend);

                                tc.m_smoothDelta[vidx] = 0f; // Zero out smoothDeltas to ensure direct height write
                                // ClampDelta bounds the stored delta. This is the same clamp the
                                // preview used to estimate volume.
                                tc.m_levelDelta[vidx] = ClampDelta(finalDelta);
                                // The modified flag marks the vertex as edited so the comp keeps
                                // the new delta.
                                tc.m_modifiedHeight[vidx] = true;

                                if (paintTerrain)
                                {
                                    // The blend and a flag for whether the vertex lies in the
                                    // margin band are passed on, so paint can be weighted toward
                                    // the road edge.
                                    ApplyPaintToVertex(tc, h, vidx, targetMask, blend, dist > flatRadius);
                                }
                                targetHmModified = true;
                                assignedVertices++;
                            }
                        }
                    }
                    if (tc == null && targetHmModified) { break; }
                }

                // Only chunks that actually received writes are added to the sync, save and
                // mesh-update sets.
                if (tc != null && targetHmModified)
                {
                    modifiedComps.Add(tc);
                    modifiedHMs.Add(h);
                }
            }

            // Seamlessly sync chunk border vertices (prevent single-vertex seams)
            SynchronizeChunkBorders(modifiedComps, modifiedHMs);

            // Flush saves for every modified terrain compiler
            foreach (var tcMod in modifiedComps)
            {
                tcMod.m_operations += 1; // Trigger client flag sync on next save flush
                SaveAndSyncTerrainComp(tcMod, false);
            }

            foreach (var hm in modifiedHMs)
            {
                hm.Poke(0, false); // Force dependent mesh updates
            }

            // Force native vegetation clutter refresh along path trace with straightness filter
            if (_clearGrass.Value && ClutterSystem.instance != null)
            {
                // Grass is cleared 3 m beyond the road edge.
                float clutterClearRadius = flatRadius + margin + 3.0f;
                Vector3 lastClearedClutter = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);

                for (int i = 0; i < evaluationPoints.Count - 1; i++)
                {
                    Vector3 start = evaluationPoints[i];
                    Vector3 end = evaluationPoints[i + 1];
                    float segDist = Vector3.Distance(start, end);
                    // Each segment is sampled about every 3.5 m. For example, 10 m gives
                    // ceil(2.86) = 3 steps, so 4 samples at t = 0, 1/3, 2/3 and 1.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(segDist / 3.5f)); // sample every ~3.5m along transitions

                    for (int s = 0; s <= steps; s++)
                    {
                        Vector3 clutterPos = Vector3.Lerp(start, end, (float)s / steps);
                        // Samples within 3 m of the last cleared point are skipped. This avoids
                        // resetting the shared endpoint of consecutive segments twice.
                        if (Vector3.SqrMagnitude(clutterPos - lastClearedClutter) >= 9.0f) // 3m straightness threshold squared
                        {
                            ClutterSystem.instance.ResetGrass(clutterPos, clutterClearRadius);
                            lastClearedClutter = clutterPos;
                        }
                    }
                }
            }

            // Play the equipped tool's placement effect
            var equippedToolForEffect = player.m_placementGhost != null ? player.m_placementGhost.GetComponent<Piece>() : null;
            if (_playEffects.Value && equippedToolForEffect != null && equippedToolForEffect.m_placeEffect != null)
            {
                // The effect plays once, at the first evaluation point, not along the path.
                equippedToolForEffect.m_placeEffect.Create(evaluationPoints[0], Quaternion.identity);
            }

            // Deduct stamina cost and tool durability from player
            if (checkCost)
            {
                // Stamina and durability are charged only after the carve has run. Durability
                // drain is 0.2 per metre clamped to 1..8, so 20 m drains 4.
                player.UseStamina(dynamicStaminaCost);
                float drainAmount = Mathf.Clamp(totalDist * 0.2f, 1.0f, 8.0f);
                DrainToolDurability(player, drainAmount);
            }

            // The label uses the same condition that chose the spline earlier.
            string rampType = (_curvedSwitchbacks.Value && RampWaypoints.Count >= 3) ? "Curved Mountain Switchback" : "Ramp Road";
            ShowHudNotice($"<color=#55FF55>[SmarterHoe]</color> <b>{rampType} Carved ({paintName})!</b> ({totalDist:F1}m, {assignedVertices} vertices across {modifiedComps.Count} chunks)");
            LogDebugAction($"CarveAllWaypoints: Completed carve! Total distance: {totalDist:F1}m, vertices modified: {assignedVertices}, chunks modified: {modifiedComps.Count}");
            // This closes the undo operation opened before the real carve. Every early return
            // happens before that point, so none of them leaves an operation open.
            Undo.UndoManager.EndOperation();

            // Clearing the waypoints and hiding the visualizer ends the ramp session, so the next
            // carve needs newly placed waypoints.
            RampWaypoints.Clear();
            RampVisualizer.Instance.Hide();
        }
    }
}
