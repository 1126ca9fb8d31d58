/*
 * Edits terrain along a path of ramp waypoints and handles the clicks that build that path or
 * level ground at one height. The reset turns the waypoints into a polyline, or a Catmull-Rom
 * spline when curved switchbacks are on and there are three or more points. It checks wards, and
 * in balanced survival mode also the tool and stamina. Then it clears height and paint changes on
 * every modified vertex within the corridor, inside one undo operation. Afterwards it syncs chunk
 * borders, saves, rebuilds meshes, resets grass, and clears the waypoint list. The static
 * RampWaypoints list is shared state: ExecuteRampPieceClick fills it and ResetAllWaypoints
 * consumes and empties it.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SmarterHoe.Protection;
using SmarterHoe.Undo;
using SmarterHoe.Visuals;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SmarterHoe
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Restores the ground under the whole waypoint path to its unmodified state, covering a
        /// corridor of half the ramp width plus the margin on each side of the path.
        /// </summary>
        public static void ResetAllWaypoints(Player player)
        {
            // One waypoint cannot form a segment, so nothing happens and the list is kept.
            if (RampWaypoints.Count < 2) return;

            float rampWidth = _rampWidth.Value;
            float marginWidth = _marginWidth.Value;
            // Example: rampWidth 4 and marginWidth 1 give halfWidth 2, a corridor radius of 3 m,
            // and maxDistSqr 9 further down.
            float halfWidth = rampWidth * 0.5f;
            
            // Build master spline primitives from waypoints
            List<Vector3> masterPoints = _curvedSwitchbacks.Value && RampWaypoints.Count >= 3 
                ? new List<Vector3>(Visuals.RampVisualizer.GenerateCatmullRomSpline(RampWaypoints)) 
                : new List<Vector3>(RampWaypoints);

            // Guards against the spline output being shorter than two points, since the segment
            // loop needs pairs.
            if (masterPoints.Count < 2) return;

            // Ahead-of-time ward check
            if (!SmarterHoe.Protection.WardProtectionManager.CheckPointsAccess(player, masterPoints, halfWidth, true))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                LogDebugAction("ResetAllWaypoints: Blocked by ward protection (one or more waypoints inside a protected ward)");
                return;
            }

            // Costs apply only in balanced survival mode and only when the no-cost cheat is off;
            // in every other case the reset is free.
            bool balancedRealism = CostMode == ResourceCostMode.BalancedSurvival && !player.NoCostCheat();
            float roadDistance = GetTotalWaypointsDistance();
            // Example: with a base cost of 10 and a 50 m road, 10 + 20 = 30; a 200 m road gives
            // 90, which is clamped to 60.
            float staminaCost = Mathf.Clamp(_staminaCost.Value + (roadDistance * 0.4f), 10.0f, 60.0f);

            if (balancedRealism)
            {
                // Both checks run before any terrain is touched, so a failure leaves the world and
                // the waypoint list unchanged.
                if (!IsToolUsable(player, false))
                    return;
                // Stamina is only checked here; it is spent at the end, and only if at least one
                // vertex was reset.
                if (!player.HaveStamina(staminaCost))
                {
                    Hud.instance?.StaminaBarEmptyFlash();
                    player.Message(MessageHud.MessageType.Center, "$hud_nostamina");
                    return;
                }
            }

            LogDebugAction(string.Format("ResetAllWaypoints: Starting reset for {0} points (width={1:F1}m)", masterPoints.Count, rampWidth));

            // Each pair of consecutive master points becomes one segment, with its XZ projection
            // and squared length cached for the per-vertex distance test.
            int segmentCount = masterPoints.Count - 1;
            var segments = new List<RoadSegment>(segmentCount);
            // These accumulate one bounding box over all segments, used to skip whole chunks.
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;

            for (int i = 0; i < segmentCount; i++)
            {
                Vector3 a = masterPoints[i];
                Vector3 b = masterPoints[i + 1];
                Vector2 a2D = new Vector2(a.x, a.z);
                Vector2 b2D = new Vector2(b.x, b.z);
                Vector2 ab = b2D - a2D;
                float abLenSqr = ab.sqrMagnitude;
                // A segment shorter than 0.01 m in XZ, such as a duplicate or purely vertical
                // pair, is dropped so the projection divide by abLenSqr never sees near zero.
                if (abLenSqr <= 0.0001f) continue;

                // Each segment box is widened by the full corridor radius so the cheap box test
                // never excludes a vertex the exact distance test would accept.
                float segMinX = Mathf.Min(a2D.x, b2D.x) - halfWidth - marginWidth;
                float segMaxX = Mathf.Max(a2D.x, b2D.x) + halfWidth + marginWidth;
                float segMinZ = Mathf.Min(a2D.y, b2D.y) - halfWidth - marginWidth;
                float segMaxZ = Mathf.Max(a2D.y, b2D.y) + halfWidth + marginWidth;

                minX = Mathf.Min(minX, segMinX); maxX = Mathf.Max(maxX, segMaxX);
                minZ = Mathf.Min(minZ, segMinZ); maxZ = Mathf.Max(maxZ, segMaxZ);

                segments.Add(new RoadSegment
                {
                    a2D = a2D, b2D = b2D, ab = ab, abLenSqr = abLenSqr,
                    aY = a.y, bY = b.y,
                    minX = segMinX, maxX = segMaxX, minZ = segMinZ, maxZ = segMaxZ
                });
            }

            // Every segment was degenerate, so there is no corridor to reset.
            if (segments.Count == 0) return;

            HashSet<Heightmap> affectedHeightmaps = new HashSet<Heightmap>();
            // Gathers candidate heightmaps along the path. They are also handed to the undo system
            // so their state can be captured before edits.
            CollectHeightmapsAlongPath(masterPoints, halfWidth + marginWidth, affectedHeightmaps);

            // Distances are compared squared throughout, so no square root is taken per vertex.
            float maxDistSqr = (halfWidth + marginWidth) * (halfWidth + marginWidth);
            // The undo operation opens before any write. No return statement lies between here and
            // EndOperation, so the two calls stay paired.
            UndoManager.BeginMultiPointOperation("Reset Ramp Corridor", masterPoints, halfWidth + marginWidth, affectedHeightmaps);

            var affectedTerrainComps = new HashSet<TerrainComp>();
            var resetHeightmaps = new HashSet<Heightmap>();
            int totalResetVertices = 0;

            foreach (var hm in affectedHeightmaps)
            {
                if (hm == null) continue;
                // The terrain modifier is found by the heightmap's position; chunks without one
                // hold no modifications and are skipped.
                TerrainComp tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
                if (tc == null) continue;

                // The component is initialized and loaded before its delta arrays are read, so
                // reads see stored modifications.
                if (!tc.m_initialized) tc.Initialize();
                if (tc.m_nview != null && tc.m_nview.IsValid()) tc.CheckLoad();

                // A chunk of w cells has w + 1 vertices per side, so vertex (vx, vz) lives at
                // index vz * (w + 1) + vx.
                int w = tc.m_width;
                int vPerSide = w + 1;
                float vertexSpacing = hm.m_scale;
                
                int halfW = w / 2;
                Vector3 hmPos = hm.transform.position;
                // Example: w = 64 and spacing 1 give halfW 32, so the chunk spans its centre
                // position ±32 m on each axis.
                float hmMinX = hmPos.x - (halfW * vertexSpacing);
                float hmMaxX = hmPos.x + (halfW * vertexSpacing);
                float hmMinZ = hmPos.z - (halfW * vertexSpacing);
                float hmMaxZ = hmPos.z + (halfW * vertexSpacing);
                float overlapMargin = vertexSpacing * 2f;

                // Chunks whose extent, widened by two vertex spacings, misses the global path box
                // are skipped without scanning vertices.
                if (maxX < hmMinX - overlapMargin || minX > hmMaxX + overlapMargin || maxZ < hmMinZ - overlapMargin || minZ > hmMaxZ + overlapMargin)
                    continue;

                // Clamp bounding box indices to chunk vertices
                int minVx = Mathf.Clamp(Mathf.FloorToInt((minX - hmPos.x) / vertexSpacing + 0.5f) + halfW - 2, 0, w);
                // World bounds become vertex indices by offsetting from the chunk centre, then
                // padding by two and clamping to 0..w. Example: minX 10 m below the centre,
                // spacing 1, halfW 32: floor(-9.5) = -10, and -10 + 32 - 2 = 20.
                int maxVx = Mathf.Clamp(Mathf.CeilToInt((maxX - hmPos.x) / vertexSpacing + 0.5f) + halfW + 2, 0, w);
                int minVz = Mathf.Clamp(Mathf.FloorToInt((minZ - hmPos.z) / vertexSpacing + 0.5f) + halfW - 2, 0, w);
                int maxVz = Mathf.Clamp(Mathf.CeilToInt((maxZ - hmPos.z) / vertexSpacing + 0.5f) + halfW + 2, 0, w);

                bool tcAffected = false;
                for (int vz = minVz; vz <= maxVz; vz++)
                {
                    // This is the world Z of the vertex row.
                    float wz = hmPos.z + (vz - halfW) * vertexSpacing;
                    for (int vx = minVx; vx <= maxVx; vx++)
                    {
                        // Vertex world X uses the same centre-relative mapping as the row's Z, the
                        // inverse of the index conversion above.
                        float wx = hmPos.x + (vx - halfW) * vertexSpacing;
                        Vector2 point2D = new Vector2(wx, wz);
                        float minDistSqr = float.MaxValue;

                        // Finds the vertex's smallest distance to any segment; segments whose
                        // padded box excludes the vertex are skipped.
                        for (int j = 0; j < segments.Count; j++)
                        {
                            var seg = segments[j];
                            float segPadding = vertexSpacing * 1.5f;
                            if (wx < seg.minX - segPadding || wx > seg.maxX + segPadding || wz < seg.minZ - segPadding || wz > seg.maxZ + segPadding)
                                continue;

                            Vector2 ap = point2D - seg.a2D;
                            // The projection factor is clamped to 0..1, so points past an end
                            // measure to that endpoint. Example: a (0,0), b (10,0), point (12,3):
                            // t = 120/100 → 1, nearest (10,0), distSqr 4 + 9 = 13.
                            float t = Mathf.Clamp01((ap.x * seg.ab.x + ap.y * seg.ab.y) / seg.abLenSqr);
                            Vector2 paramPoint = seg.a2D + t * seg.ab;
                            float dx = wx - paramPoint.x;
                            float dz = wz - paramPoint.y;
                            float distSqr = dx * dx + dz * dz;
                            if (distSqr < minDistSqr) minDistSqr = distSqr;
                        }

                        if (minDistSqr <= maxDistSqr)
                        {
                            int index = vz * vPerSide + vx;
                            // The computed index is bounds-checked against the delta array before
                            // any read or write.
                            if (index >= 0 && index < tc.m_levelDelta.Length)
                            {
                                // Only vertices carrying height deltas or paint changes are reset
                                // and counted; untouched vertices inside the corridor are left
                                // alone.
                                bool touched = tc.m_modifiedHeight[index] || tc.m_levelDelta[index] != 0f || tc.m_smoothDelta[index] != 0f;
                                bool hasPaint = tc.m_modifiedPaint != null && tc.m_modifiedPaint[index];
                                if (touched || hasPaint)
                                {
                                    if (!tcAffected)
                                    {
                                        // Preparing for write happens once per component, on its
                                        // first changed vertex.
                                        PrepareTerrainCompForWrite(tc);
                                    }

                                    // RESETTING height modifications
                                    tc.m_levelDelta[index] = 0f;
                                    // Zeroing both deltas and clearing the flag returns the vertex
                                    // to generated height.
                                    tc.m_smoothDelta[index] = 0f;
                                    tc.m_modifiedHeight[index] = false;

                                    // Calculate paint color reset
                                    Color restoredBase = hm != null && hm.m_buildData != null && hm.m_buildData.m_baseMask != null && index < hm.m_buildData.m_baseMask.Length
                                        ? hm.m_buildData.m_baseMask[index]
                                        : new Color(0f, 0f, 0f, tc.m_paintMask != null && index < tc.m_paintMask.Length ? tc.m_paintMask[index].a : 0f);

                                    // Reset paint mask
                                    if (tc.m_paintMask != null && index < tc.m_paintMask.Length)
                                    {
                                        // The restored colour comes from the heightmap's generated
                                        // base mask when that holds this index; otherwise black is
                                        // used, keeping the current paint alpha.
                                        tc.m_paintMask[index] = restoredBase;
                                    }
                                    if (tc.m_modifiedPaint != null && index < tc.m_modifiedPaint.Length)
                                    {
                                        // Clearing the flag marks the vertex's paint as
                                        // unmodified.
                                        tc.m_modifiedPaint[index] = false;
                                    }

                                    // Update local paint mask pixels
                                    if (hm != null && hm.m_paintMask != null)
                                    {
                                        // The heightmap's paint texture is addressed by the same
                                        // vx, vz as the vertex index, so the visible paint updates
                                        // with the stored mask.
                                        hm.m_paintMask.SetPixel(vx, vz, restoredBase);
                                    }

                                    tcAffected = true;
                                    totalResetVertices++;
                                }
                            }
                        }
                    }
                }

                // Only chunks that actually changed are synced, saved and rebuilt below.
                if (tcAffected)
                {
                    affectedTerrainComps.Add(tc);
                    if (hm != null) resetHeightmaps.Add(hm);
                }
            }

            // Borders are synchronised after every chunk is edited, so shared edge vertices agree
            // across neighbours.
            SynchronizeChunkBorders(affectedTerrainComps, resetHeightmaps);

            foreach (var comp in affectedTerrainComps)
            {
                // The operation counter is bumped before saving so the change is recorded as a new
                // modification.
                comp.m_operations++;
                SaveAndSyncTerrainComp(comp, false);
            }

            // Poking each changed heightmap makes it rebuild from the reset data.
            foreach (var hm in resetHeightmaps) hm.Poke(0, false);

            // A reset that found nothing to clear costs nothing. Durability loss is roadDistance ×
            // 0.2 clamped to 1..8: 20 m costs 4, 2 m costs 1, and 100 m costs 8.
            if (balancedRealism && totalResetVertices > 0)
            {
                player.UseStamina(staminaCost);
                DrainToolDurability(player, Mathf.Clamp(roadDistance * 0.2f, 1f, 8f), false);
            }

            // Reset grass
            if (ClutterSystem.instance != null)
            {
                // Grass is cleared 3 m beyond the corridor radius.
                float grassRadius = halfWidth + marginWidth + 3f;
                Vector3 lastResetPos = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);

                for (int v = 0; v < masterPoints.Count - 1; v++)
                {
                    Vector3 wpA = masterPoints[v];
                    Vector3 wpB = masterPoints[v + 1];
                    float dist = Vector3.Distance(wpA, wpB);
                    // Each segment is sampled about every 3.5 m. Example: a 10 m segment gives
                    // ceil(2.86) = 3 steps, and samples at 0, 3.33, 6.67 and 10 m.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(dist / 3.5f));
                    
                    for (int s = 0; s <= steps; s++)
                    {
                        Vector3 stepPos = Vector3.Lerp(wpA, wpB, (float)s / steps);
                        // A sample within 3 m (9 squared) of the last reset point is skipped, such
                        // as a shared segment endpoint.
                        if (Vector3.SqrMagnitude(stepPos - lastResetPos) >= 9f)
                        {
                            ClutterSystem.instance.ResetGrass(stepPos, grassRadius);
                            lastResetPos = stepPos;
                        }
                    }
                }
            }

            // Closes the undo operation opened before the edits.
            UndoManager.EndOperation();
            // Clearing the waypoints ends this path; the next ramp click starts a new one.
            RampWaypoints.Clear();
            RampVisualizer.Instance.Hide();
            ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> <b>Winding Road Restored to Natural State!</b> ({totalResetVertices} vertices reset across {affectedTerrainComps.Count} chunks)");
            LogDebugAction(string.Format("ResetAllWaypoints: Completed reset! {0} vertices reset across {1} chunks", totalResetVertices, affectedTerrainComps.Count));
        }

        /// <summary>
        /// Each ramp click appends a waypoint. A click within 0.25 m of the last waypoint is read
        /// as a double click and, with two or more waypoints, carves the whole path.
        /// </summary>
        public static void ExecuteRampPieceClick(Vector3 pos, Piece piece)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Any ramp click turns the altitude lock off.
            AltitudeLockEnabled = false;

            // Check double-click intent
            if (RampWaypoints.Count > 0 && Vector3.Distance(RampWaypoints[RampWaypoints.Count - 1], pos) < 0.25f)
            {
                // A repeat click with only one waypoint does nothing: the point is not added again
                // and no carve starts.
                if (RampWaypoints.Count >= 2)
                {
                    // Holding either Shift key while double clicking asks the carve for a paved
                    // road.
                    bool forcePaved = UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift);
                    LogDebugAction(string.Format("ExecuteRampPieceClick: Double-clicked waypoint at {0:F1}: Auto-carving ramp ({1} waypoints, forcePaved={2})", pos, RampWaypoints.Count, forcePaved));
                    CarveAllWaypoints(player, forcePaved);
                    return;
                }
            }
            else
            {
                RampWaypoints.Add(pos);
                if (RampWaypoints.Count == 1)
                {
                    ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> <b>Ramp Point 1 Set!</b> Aim at next waypoint and click again.");
                    LogDebugAction(string.Format("ExecuteRampPieceClick: Ramp Point 1 set at {0:F1}", pos));
                }
                else
                {
                    // The slope shown is for the newest segment only, from the previous waypoint
                    // to the clicked point, while the distance covers the whole path.
                    var info = CalculateSlope(RampWaypoints[RampWaypoints.Count - 2], pos);
                    float roadDist = GetTotalWaypointsDistance();
                    ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> <b>Waypoint {RampWaypoints.Count} Added!</b> ({roadDist:F1}m total, Slope: {info.angleDeg:F1}° {info.status}). Click next turn or press [{_autoCarveKey.Value}] to AUTO-CARVE!");
                    LogDebugAction(string.Format("ExecuteRampPieceClick: Waypoint #{0} added at {1:F1} (Total: {2:F1}m, Slope: {3:F1}°)", RampWaypoints.Count, pos, roadDist, info.angleDeg));
                }
            }
        }

        public static void ExecuteAltitudeLockClick(Vector3 pos, Piece piece, Quaternion? rotation = null)
        {
            // The ward check uses the current brush radius around the clicked point, matching the
            // area the levelling uses.
            float radius = BrushRadius;
            if (!SmarterHoe.Protection.WardProtectionManager.CheckAccess(Player.m_localPlayer, pos, radius, true))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                LogDebugAction(string.Format("ExecuteAltitudeLockClick: Blocked by ward protection at {0:F1}", pos));
                return;
            }

            // Flatten to Target Lock if enabled, else defaults to clicked point height
            float targetAlt = AltitudeLockEnabled ? LockedAltitude : pos.y;
            
            LogDebugAction(string.Format("ExecuteAltitudeLockClick: Clicked at {0:F1}, targetAlt={1:F2}m (LockEnabled={2})", pos, targetAlt, AltitudeLockEnabled));

            // Levels ground within the brush radius to the locked altitude when the lock is on,
            // otherwise to the clicked height.
            LevelTerrainAtAltitude(pos, targetAlt, radius, piece, rotation);
        }

        /// <summary>
        /// Takes the same steps as ExecuteAltitudeLockClick: ward check on the brush radius, target
        /// height from the lock or the click, then levelling.
        /// </summary>
        public static void ExecuteInstantPlateauClick(Vector3 pos, Piece piece, Quaternion? rotation = null)
        {
            float radius = BrushRadius;
            if (!SmarterHoe.Protection.WardProtectionManager.CheckAccess(Player.m_localPlayer, pos, radius, true))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                LogDebugAction(string.Format("ExecuteInstantPlateauClick: Blocked by ward protection at {0:F1}", pos));
                return;
            }

            // Level to center height or custom lock
            float targetAlt = AltitudeLockEnabled ? LockedAltitude : pos.y;
            
            LogDebugAction(string.Format("ExecuteInstantPlateauClick: Clicked at {0:F1}, targetAlt={1:F2}m (LockEnabled={2})", pos, targetAlt, AltitudeLockEnabled));

            LevelTerrainAtAltitude(pos, targetAlt, radius, piece, rotation);
        }
    }
}
