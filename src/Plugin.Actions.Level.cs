using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using SmarterHoe.Undo;

namespace SmarterHoe
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// lockedAltitude is a world-space Y, and radius is the circle radius or the half side
        /// length of the square. rotation, when given, overrides the ghost's rotation. The method
        /// returns without changing anything if there is no local player or if any balanced-mode
        /// check fails.
        /// </summary>
        public static void LevelTerrainAtAltitude(
            Vector3 center,
            float lockedAltitude,
            float radius,
            Piece piece,
            Quaternion? rotation = null)
        {
            // With no local player, nothing is changed and no undo operation is opened.
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // The shape is read once, so a settings change during the call cannot mix circle and
            // square tests between the cost pass and the write pass.
            bool isSquare = BrushShape == BrushShape.Square;

            // Use the piece's actual rotation from the placement ghost so the brush
            // shape matches what's shown on screen (the ghost applies axis-avoidance snapping).
            Quaternion shapeRotation = rotation ?? (player.m_placementGhost?.transform.rotation ?? Quaternion.identity);
            // The inverse rotation turns a world offset into the brush's local frame, so the
            // square test below becomes a plain axis-aligned comparison. With a 45° brush, a world
            // offset of (radius, 0) maps to local components of about 0.71·radius each, so it
            // still lies inside the square.
            Quaternion invShapeRotation = Quaternion.Inverse(shapeRotation);

            // The heightmap pass reach must cover the full bounding box of the shape.
            // For a square rotated up to 45° the corner is radius*√2 ≈ radius*1.45.
            // The inner loop uses a local-space AABB test that naturally clips to the
            // correct rectangle regardless of how much larger this search box is.
            float searchRadius = isSquare ? radius * 1.45f : radius;

            _cachedHeightmapList.Clear();
            // The shared list is cleared first because both methods refill it. The extra 16 widens
            // the query beyond the search box; heightmaps that end up outside that box are dropped
            // by the bounding test in each loop.
            Heightmap.FindHeightmap(center, searchRadius + 16f, _cachedHeightmapList);

            // Soft-edge blending: when instant-flatten is active, we blend from the
            // flattened "ideal" height back to the raw/original terrain near the footprint
            // edges.  This produces a clean, natural border instead of a razor-sharp wall.
            float marginWidth = _instantFlatten.Value
                ? _flattenEdgeMargin.Value
                : 1.0f;
            // When the margin is 0.01 or less, blend stays 1 for every vertex and the edge is
            // hard. With instant flatten off, the margin is fixed at 1.0. Example: radius 4 and
            // margin 1.5 give innerRadius 2.5; a margin wider than the radius clamps innerRadius
            // to 0, so blending starts at the centre.
            bool  hasMargin   = marginWidth > 0.01f;

            // Inner boundary: fully-flattened zone ends here.
            // Outer boundary: blending reaches zero here.
            // The actual perimeter check uses searchRadius so the full query pass executes.
            float innerRadius = Mathf.Max(0f, radius - marginWidth);
            // Compare squared distances — avoids a sqrt per vertex in the tight loops.
            float radiusSq    = radius  * radius;

            // Paint type logic
            bool modifyColors = true;
            // These are the defaults; painting stays on unless KeepExisting turns it off below.
            Color targetColor = Heightmap.m_paintMaskDirt;

            // Both lookups search the piece's children. A null piece leaves both null, so the
            // prefab paint type stays None.
            TerrainOp terrainOp = piece != null ? piece.GetComponentInChildren<TerrainOp>() : null;
            TerrainModifier terrainMod = piece != null ? piece.GetComponentInChildren<TerrainModifier>() : null;

            TerrainModifier.PaintType prefabPaintType = TerrainModifier.PaintType.None;
            // A TerrainOp's settings take precedence; the TerrainModifier is consulted only when
            // there is no TerrainOp or it has no settings.
            if (terrainOp != null && terrainOp.m_settings != null)
            {
                prefabPaintType = terrainOp.m_settings.m_paintType;
            }
            else if (terrainMod != null)
            {
                prefabPaintType = terrainMod.m_paintType;
            }

            // Decide whether to explicitly use our _paintMode config for terrain color repainting.
            // We check the piece's native prefab paint-type OR its name/internal name
            // to correctly set paint color even when trimmed textures are used.
            string pieceName = piece != null ? piece.name : "";
            // A null m_name becomes empty so the IndexOf calls below cannot throw. With no piece,
            // both strings are empty and every name test fails, leaving only the prefab paint
            // type, which is None.
            string pieceDesc = piece != null ? (piece.m_name ?? "") : "";
            // Each flag matches on a prefab-name prefix, on an exact or case-insensitive substring
            // match of m_name, or on the prefab paint type. The flags can overlap; the order of
            // the if-chain in the switch decides which one wins.
            bool isPaved = pieceName.StartsWith("paved_road") || pieceDesc == "$piece_pavedroad" ||
                           pieceDesc.IndexOf("paved", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           prefabPaintType == TerrainModifier.PaintType.Paved;
            bool isCultivated = pieceName.StartsWith("cultivate") || pieceDesc == "$piece_cultivate" ||
                                pieceDesc.IndexOf("cultivate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                prefabPaintType == TerrainModifier.PaintType.Cultivate;
            // Any m_name containing "grass" also counts as replant.
            bool isReplant = pieceName.StartsWith("replant") || pieceDesc == "$piece_replant" ||
                             pieceDesc.IndexOf("replant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             pieceDesc.IndexOf("grass", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             prefabPaintType == TerrainModifier.PaintType.ReplantGrass;

            // Every mode except MatchEquippedTool ignores the piece flags computed above.
            switch (_paintMode.Value)
            {
                case RampPaintMode.AlwaysPaved:
                    targetColor = Heightmap.m_paintMaskPaved;
                    break;
                case RampPaintMode.AlwaysDirt:
                    targetColor = Heightmap.m_paintMaskDirt;
                    break;
                case RampPaintMode.AlwaysCultivated:
                    targetColor = Heightmap.m_paintMaskCultivated;
                    break;
                // KeepOriginal still paints, but with the "nothing" mask. KeepExisting, below,
                // skips painting altogether and leaves the current paint as it is.
                case RampPaintMode.KeepOriginal:
                    targetColor = Heightmap.m_paintMaskNothing;
                    modifyColors = true;
                    break;
                case RampPaintMode.KeepExisting:
                    modifyColors = false;
                    break;
                case RampPaintMode.MatchEquippedTool:
                default:
                    // The priority is paved, then cultivated, then replant, then dirt. A piece
                    // that matches both paved and cultivated paints paved.
                    if (isPaved)
                    {
                        targetColor = Heightmap.m_paintMaskPaved;
                    }
                    else if (isCultivated)
                    {
                        targetColor = Heightmap.m_paintMaskCultivated;
                    }
                    else if (isReplant)
                    {
                        targetColor = Heightmap.m_paintMaskNothing;
                    }
                    else
                    {
                        targetColor = Heightmap.m_paintMaskDirt;
                    }
                    break;
            }

            // Costs are charged only in BalancedSurvival mode and only when the player's no-cost
            // cheat is off.
            bool isBalanced = (CostMode == ResourceCostMode.BalancedSurvival) && !player.NoCostCheat();
            // The cost scales with brush size and is clamped to 5–30. For example, a level of 10
            // and a radius of 6.8 give 10 × 2 = 20; a radius of 0.5 gives about 1.5, which is
            // raised to 5.
            float staminaCostAmount = Mathf.Clamp(_staminaCostLevel.Value * (radius / 3.4f), 5f, 30f);

            // --- PRE-SCAN AND RESOURCE COST CALCULATION ---
            int requiredStone = 0;
            // Every return in this block comes before any terrain write or undo operation, and
            // stone is taken only at its end after all checks pass. A refused action therefore
            // changes nothing.
            if (isBalanced)
            {
                if (!IsToolUsable(player, false)) return;
                if (!player.HaveStamina(staminaCostAmount))
                {
                    Hud.instance?.StaminaBarEmptyFlash();
                    player.Message(MessageHud.MessageType.Center, "$hud_nostamina");
                    return;
                }


                // This pre-scan repeats the write pass's geometry and height math but only reads,
                // adding up the volume the plateau would raise.
                float totalVolumeDeficit = 0f;
                foreach (Heightmap hm in _cachedHeightmapList)
                {
                    if (hm == null) continue;

                    // The component may be null; then the delta is 0 and the base height comes
                    // from build data or the current height. Initialize and CheckLoad run first so
                    // the delta arrays hold stored values before they are read.
                    TerrainComp tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
                    if (tc != null)
                    {
                        if (!tc.m_initialized) tc.Initialize();
                        tc.CheckLoad();
                    }

                    // A heightmap of width w has w+1 vertices per row, and vertex i lies at x =
                    // hmPos.x + (i − hmOff)·scale. With width 64 and scale 1, vertex 0 is at −32
                    // and vertex 64 at +32 from the heightmap's position.
                    int hmWidth  = hm.m_width;
                    int hmVW     = hmWidth + 1;
                    float hmScale = hm.m_scale;
                    int hmOff    = hmWidth / 2;
                    Vector3 hmPos = hm.transform.position;

                    float minWorldX = center.x - searchRadius;
                    float maxWorldX = center.x + searchRadius;
                    float minWorldZ = center.z - searchRadius;
                    float maxWorldZ = center.z + searchRadius;
                    float borderTol = hmScale * 2f;

                    // Heightmaps whose extent, widened by two vertex spacings, does not overlap
                    // the search box are skipped.
                    if (maxWorldX < hmPos.x - hmOff * hmScale - borderTol ||
                        minWorldX > hmPos.x + hmOff * hmScale + borderTol ||
                        maxWorldZ < hmPos.z - hmOff * hmScale - borderTol ||
                        minWorldZ > hmPos.z + hmOff * hmScale + borderTol)
                        continue;

                    // World bounds are turned into vertex indices with rounding, padded by 2 and
                    // clamped to 0..width. Example: hmPos.x 0, scale 1, width 64 and minWorldX −10
                    // give floor(−9.5) = −10, then −10 + 32 − 2 = 20.
                    int minI = Mathf.Clamp(Mathf.FloorToInt((minWorldX - hmPos.x) / hmScale + 0.5f) + hmOff - 2, 0, hmWidth);
                    int maxI = Mathf.Clamp(Mathf.CeilToInt((maxWorldX - hmPos.x) / hmScale + 0.5f) + hmOff + 2, 0, hmWidth);
                    int minJ = Mathf.Clamp(Mathf.FloorToInt((minWorldZ - hmPos.z) / hmScale + 0.5f) + hmOff - 2, 0, hmWidth);
                    int maxJ = Mathf.Clamp(Mathf.CeilToInt((maxWorldZ - hmPos.z) / hmScale + 0.5f) + hmOff + 2, 0, hmWidth);

                    for (int j = minJ; j <= maxJ; j++)
                    {
                        float localZ = (hmPos.z + (j - hmOff) * hmScale) - center.z;
                        for (int i = minI; i <= maxI; i++)
                        {
                            float localX = (hmPos.x + (i - hmOff) * hmScale) - center.x;

                            float distFromCenter;
                            if (isSquare)
                            {
                                // The square test works in the brush's local frame, where the
                                // footprint is the axis-aligned box ±radius.
                                Vector3 local = invShapeRotation * new Vector3(localX, 0f, localZ);
                                float ax = Mathf.Abs(local.x);
                                float az = Mathf.Abs(local.z);
                                if (ax > radius || az > radius) continue;
                                // The square uses the larger local axis as its distance, so its
                                // margin band is a square ring inside the edge rather than a
                                // circle.
                                distFromCenter = Mathf.Max(ax, az);
                            }
                            else
                            {
                                // The circle compares squared distance first; the square root is
                                // taken only for vertices that pass.
                                float distSq = localX * localX + localZ * localZ;
                                if (distSq > radiusSq) continue;
                                distFromCenter = Mathf.Sqrt(distSq);
                            }

                            // Heights are stored relative to the heightmap's own Y, so the world
                            // altitude is shifted into that frame.
                            float targetH = lockedAltitude - hmPos.y;

                            float currentH = hm.GetHeight(i, j);
                            int idx = j * hmVW + i;
                            float delta = 0f;
                            // The bounds check keeps a short or missing delta array from being
                            // indexed; delta then stays 0.
                            if (tc != null && idx >= 0 && idx < tc.m_levelDelta.Length)
                                delta = tc.m_levelDelta[idx] + tc.m_smoothDelta[idx];

                            float baseH;
                            // Base heights from build data are preferred; otherwise the base is
                            // recovered as the current height minus the stored deltas. Either way,
                            // base + targetDelta equals targetH.
                            if (hm.m_buildData != null && hm.m_buildData.m_baseHeights != null && idx < hm.m_buildData.m_baseHeights.Count)
                            {
                                baseH = hm.m_buildData.m_baseHeights[idx];
                            }
                            else
                            {
                                baseH = currentH - delta;
                            }

                            float targetDelta = targetH - baseH;

                            float blend = 1f;
                            // Only vertices beyond innerRadius are blended; those inside keep
                            // blend 1.
                            if (hasMargin && distFromCenter > innerRadius)
                            {
                                if (marginWidth > 0.01f)
                                {
                                    // Example: radius 4, margin 1, innerRadius 3. A vertex at 3.5
                                    // gets a raw blend of 0.5, and SmoothStep leaves it at 0.5. At
                                    // 3.75 the raw blend is 0.25 and SmoothStep gives 0.15625.
                                    blend = 1f - ((distFromCenter - innerRadius) / marginWidth);
                                    blend = Mathf.SmoothStep(0f, 1f, blend);
                                }
                            }

                            // A near-full blend uses the target delta directly. Otherwise the
                            // result is lerped from the existing delta, so blend 0 keeps the
                            // terrain exactly as it was.
                            float finalDelta = blend >= 0.999f ? targetDelta : Mathf.Lerp(delta, targetDelta, blend);
                            float finalH = baseH + ClampDelta(finalDelta);
                            // Only rises of more than 0.05 count, and lowering costs nothing.
                            // Volume is the height gain times the cell area: a rise of 0.5 on a
                            // scale-1 grid adds 0.5.
                            if (finalH > currentH + 0.05f)
                            {
                                totalVolumeDeficit += (finalH - currentH) * (hmScale * hmScale);
                            }
                        }
                    }
                }

                // Convert volume deficit to blocks needed using config rate
                int blocksFromVolume = 0;
                bool scaleStone = ScaleStoneCostWithBrush;
                if (scaleStone && totalVolumeDeficit > 0.05f)
                {
                    // For example, a deficit of 12.3 at a rate of 0.5 gives 6.15, which is rounded
                    // up to 7 blocks.
                    blocksFromVolume = Mathf.CeilToInt(totalVolumeDeficit * _stoneCostPerVolume.Value);
                }

                // Trim stone applies only when paved paint will actually be written. The
                // non-short-circuit & on two bools gives the same result as &&.
                bool isPavedTrimStone = targetColor == Heightmap.m_paintMaskPaved & modifyColors;
                int blocksFromPavedTrim = 0;
                if (isPavedTrimStone)
                {
                    if (scaleStone)
                    {
                        // The square's side is 2·radius, so its area is 4r². With radius 2, the
                        // square is 16 and the circle about 12.57 before the per-square rate is
                        // applied.
                        float footprintArea = isSquare
                            ? 4f * radius * radius
                            : Mathf.PI * radius * radius;
                        blocksFromPavedTrim = Mathf.CeilToInt(footprintArea * _stoneCostPerPavedSquare.Value);
                    }
                    else
                    {
                        // When stone cost does not scale with the brush, paved painting costs a
                        // flat 1 block.
                        blocksFromPavedTrim = 1;
                    }
                }

                // Require Workbench to trim terrain / fill deficit (Blueprint Stone Path)
                if (totalVolumeDeficit > 0.05f)
                {
                    // A workbench is demanded only when the level would raise terrain and the
                    // config requires a crafting station; a failed check returns before any stone
                    // is taken.
                    if (_requireCraftingStation.Value && !CheckCraftingStationInRange(center, "piece_workbench", player))
                        return;
                }

                // --- STRICT BLUEPRINT TRIM STONECUTTER REQUIREMENT ---
                if (isPavedTrimStone)
                {
                    // Paved painting separately needs a stonecutter under the same config switch,
                    // so a raised paved plateau needs both stations.
                    if (_requireCraftingStation.Value && !CheckCraftingStationInRange(center, "piece_stonecutter", player))
                        return;
                }

                // The total is 0 when nothing is raised and no paved paint is applied, and the
                // stone step is then skipped.
                requiredStone = blocksFromVolume + blocksFromPavedTrim;

                // Check and pull stone
                if (requiredStone > 0)
                {
                    // The count comes from nearby chests through the compatibility layer or from
                    // the inventory alone; a missing inventory counts as 0.
                    int availableStone = PullSeedsFromNearbyChests
                        ? SmarterHoe.Compatibility.NearbyChestsCompat.CountTotalSeeds(player, "$item_stone", "Stone", requiredStone)
                        : (player.GetInventory()?.CountItems("$item_stone") ?? 0);

                    // When stone is short, only a notice is shown; stamina, durability and terrain
                    // are untouched.
                    if (availableStone < requiredStone)
                    {
                        ShowHudNotice($"<color=#FF5555>[SmarterHoe]</color> <b>Not enough stone!</b> Need {requiredStone} stone (have {availableStone}).");
                        return;
                    }


                    if (PullSeedsFromNearbyChests)
                    {
                        // The pull reports how much came from the inventory and how much from
                        // chests, and the notice mentions chests only when some were used.
                        SmarterHoe.Compatibility.NearbyChestsCompat.PullSeeds(player, "$item_stone", "Stone", requiredStone, out int pulledInv, out int pulledChests);
                        if (pulledChests > 0)
                            ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> Leveled plateau (Used <b>{requiredStone} stone</b>: {pulledInv} inv, {pulledChests} chests)");
                        else
                            ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> Leveled plateau (Used <b>{requiredStone} stone</b>)");
                    }

                    else
                    {
                        // Stone is removed here, before any terrain is written below.
                        player.GetInventory()?.RemoveItem("$item_stone", requiredStone);
                        ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> Leveled plateau (Used <b>{requiredStone} stone</b>)");
                    }
                }
            }
            // -----------------------------------------------

            int modifiedVerticesCount = 0;
            int modifiedChunksCount = 0;

            // While a continuous sweep is open, its undo operation is widened to cover this area
            // instead of a new one being started. Otherwise this call opens its own operation,
            // named after the piece or "Level Ground", and closes it further down.
            bool sweepActive = UndoManager.IsContinuousSweepActive;
            if (!sweepActive)
            {
                UndoManager.BeginOperation(piece != null && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : "Level Ground", center, searchRadius);
            }
            else
            {
                UndoManager.ExtendContinuousOperation(center, searchRadius);
            }

            // Modified components and heightmaps are collected so that border synchronization,
            // saving and poking happen once each after all vertex writes. The sets drop
            // duplicates.
            HashSet<TerrainComp> compsModified = new HashSet<TerrainComp>();
            HashSet<Heightmap> hmsModified = new HashSet<Heightmap>();

            foreach (Heightmap hm in _cachedHeightmapList)
            {
                if (hm == null) continue;

                int hmWidth   = hm.m_width;
                int hmVW      = hmWidth + 1;
                float hmScale = hm.m_scale;
                int hmOff     = hmWidth / 2;
                Vector3 hmPos = hm.transform.position;

                // --- EARLY-OUT: bounding-box test ---
                float minWorldX = center.x - searchRadius;
                float maxWorldX = center.x + searchRadius;
                float minWorldZ = center.z - searchRadius;
                float maxWorldZ = center.z + searchRadius;
                float borderTol = hmScale * 2f;

                if (maxWorldX < hmPos.x - hmOff * hmScale - borderTol ||
                    minWorldX > hmPos.x + hmOff * hmScale + borderTol ||
                    maxWorldZ < hmPos.z - hmOff * hmScale - borderTol ||
                    minWorldZ > hmPos.z + hmOff * hmScale + borderTol)
                    continue;

                // --- Find TerrainComp BEFORE the vertex loops ---
                // Lazy-create only if needed
                TerrainComp targetTC = TerrainComp.FindTerrainCompiler(hmPos);
                // Initialize and CheckLoad run before any reads so blending starts from the stored
                // deltas.
                if (targetTC != null)
                {
                    if (!targetTC.m_initialized)
                        targetTC.Initialize();
                    targetTC.CheckLoad();
                }
                // NULL-SAFE: if targetTC is null, the component is created below
                // via GetAndCreateTerrainCompiler(). We must NEVER assume
                // "null means skip" or "null means error".

                // Narrow vertex iteration to the expanded AABB only
                int minI = Mathf.Clamp(Mathf.FloorToInt((minWorldX - hmPos.x) / hmScale + 0.5f) + hmOff - 2, 0, hmWidth);
                int maxI = Mathf.Clamp(Mathf.CeilToInt( (maxWorldX - hmPos.x) / hmScale + 0.5f) + hmOff + 2, 0, hmWidth);
                int minJ = Mathf.Clamp(Mathf.FloorToInt((minWorldZ - hmPos.z) / hmScale + 0.5f) + hmOff - 2, 0, hmWidth);
                int maxJ = Mathf.Clamp(Mathf.CeilToInt( (maxWorldZ - hmPos.z) / hmScale + 0.5f) + hmOff + 2, 0, hmWidth);

                // This tracks whether this heightmap's component received any write. It gates the
                // one-time prepare below and decides whether the component is collected.
                bool modifiedThisTC = false;

                for (int j = minJ; j <= maxJ; j++)
                {
                    // Pre-compute Z components outside the inner i-loop
                    float localZ = (hmPos.z + (j - hmOff) * hmScale) - center.z;

                    for (int i = minI; i <= maxI; i++)
                    {
                        float localX = (hmPos.x + (i - hmOff) * hmScale) - center.x;

                        float distFromCenter;
                        if (isSquare)
                        {
                            Vector3 local = invShapeRotation * new Vector3(localX, 0f, localZ);
                            float ax = Mathf.Abs(local.x);
                            float az = Mathf.Abs(local.z);
                            if (ax > radius || az > radius) continue;
                            distFromCenter = Mathf.Max(ax, az);
                        }
                        else
                        {
                            float distSq = localX * localX + localZ * localZ;
                            if (distSq > radiusSq) continue;
                            distFromCenter = Mathf.Sqrt(distSq);
                        }

                        // --- Lazy create ---
                        if (targetTC == null)
                        {
                            // A component is created only once a vertex actually falls inside the
                            // shape, so heightmaps that are merely in range but untouched get
                            // none. If creation fails, break leaves only the current row, and the
                            // next row tries again.
                            targetTC = hm.GetAndCreateTerrainCompiler();
                            if (targetTC == null) break;
                            PrepareTerrainCompForWrite(targetTC);
                        }
                        // DO NOT CHANGE THIS BLOCK without checking all tools
                        // The component is auto-created when null.
                        // Treating null as "skip this vertex" silently breaks
                        // Push/Level/Raise/Lower/ResetTool for unmodified terrain.
                        else if (!modifiedThisTC)
                        {
                            // An existing component is prepared before its first write in this
                            // heightmap; once a write lands, this branch stops running.
                            PrepareTerrainCompForWrite(targetTC);
                        }
                        // For existing components, only re-prepare once per TC

                        int idx = j * hmVW + i;
                        // Indices outside the delta array are skipped without being counted as
                        // modified.
                        if (idx < 0 || idx >= targetTC.m_levelDelta.Length) continue;

                        float targetH = lockedAltitude - hmPos.y;

                        float currentH = hm.GetHeight(i, j);
                        float currentDelta = targetTC.m_levelDelta[idx] + targetTC.m_smoothDelta[idx];

                        float baseH;
                        if (hm.m_buildData != null && hm.m_buildData.m_baseHeights != null && idx < hm.m_buildData.m_baseHeights.Count)
                        {
                            baseH = hm.m_buildData.m_baseHeights[idx];
                        }
                        else
                        {
                            baseH = currentH - currentDelta;
                        }

                        float targetDelta = targetH - baseH;

                        float blend = 1f;
                        if (hasMargin && distFromCenter > innerRadius)
                        {
                            blend = 1f - ((distFromCenter - innerRadius) / marginWidth);
                            blend = Mathf.SmoothStep(0f, 1f, blend);
                        }

                        float finalDelta = blend >= 0.999f ? targetDelta : Mathf.Lerp(currentDelta, targetDelta, blend);

                        // Clearing the smooth delta makes the stored offset equal the level delta
                        // just written; both passes read height as the sum of the two arrays.
                        targetTC.m_smoothDelta[idx] = 0f;
                        targetTC.m_levelDelta[idx]  = ClampDelta(finalDelta);
                        targetTC.m_modifiedHeight[idx] = true;

                        // The blend and the margin flag are passed along with the mask; with a
                        // margin active, every vertex is flagged, including those in the fully
                        // flattened core.
                        if (modifyColors)
                            ApplyPaintToVertex(targetTC, hm, idx, targetColor, blend, hasMargin);

                        modifiedThisTC = true;
                        modifiedVerticesCount++;
                    }
                }

                // Only heightmaps that received at least one write are counted and queued for the
                // follow-up steps.
                if (modifiedThisTC && targetTC != null)
                {
                    modifiedChunksCount++;
                    compsModified.Add(targetTC);
                    hmsModified.Add(hm);
                }
            }

            // Synchronize chunk borders across neighboring TerrainComps
            SynchronizeChunkBorders(compsModified, hmsModified);

            // Execute all modification passes on each modified TerrainComp, then save once.
            foreach (TerrainComp tc in compsModified)
            {
                if (tc != null)
                {
                    // Each component gets an operation count bump and this brush's centre and
                    // radius, then is saved and synced once after all vertices are written.
                    tc.m_operations++;
                    tc.m_lastOpPoint = center;
                    tc.m_lastOpRadius = radius;
                    SaveAndSyncTerrainComp(tc, paintOnly: false);
                }
            }

            // Poke updated heightmap pieces
            foreach (Heightmap hm in hmsModified)
                hm.Poke(0, false);

            // Clear grass and scenic vegetation with one global clear
            if (ClutterSystem.instance != null)
            {
                // Grass is reset 3 units beyond the brush radius around the centre.
                ClutterSystem.instance.ResetGrass(center, radius + 3f);
            }

            // Only an operation opened by this call is closed; a sweep's operation is left for
            // whatever opened it.
            if (!sweepActive)
                UndoManager.EndOperation();

            // Visual/audio feedback
            if (piece != null && piece.m_placeEffect != null)
            {
                // The piece's placement effect plays once at the brush centre.
                piece.m_placeEffect.Create(center, Quaternion.identity, null, 1f);
            }

            // Consume player stamina and deteriorate the tool
            if (isBalanced)
            {
                // Stamina and durability are consumed only after the terrain is written; stamina
                // was already checked before the pre-scan.
                player.UseStamina(staminaCostAmount);
                DrainToolDurability(player, _durabilityCostLevel.Value, isFarmingAction: false);

            }

            // The summary records the target altitude, shape and rotation, paint mask, margin and
            // counts of modified vertices and chunks.
            LogDebugAction(
                $"LevelTerrainAtAltitude: Finished at {center:F1}. " +
                $"TargetAlt={lockedAltitude:F2}m, radius={radius:F1}m, " +
                $"shape={BrushShape}, rot={shapeRotation.eulerAngles.y:F1}°, " +
                $"paintColor={targetColor}, margin={marginWidth:F2}m, " +
                $"modifiedVertices={modifiedVerticesCount}, chunksModified={modifiedChunksCount}");
        }

        /// <summary>
        /// Carves a straight ramp from a to b. rampWidth is the full width of the flat top, and the
        /// configured margin is added on each side for blending. overridePaintMode replaces the
        /// configured paint mode. The only cost is an optional stamina charge at the end.
        /// </summary>
        private static void CarveSmoothRamp(Player player, Vector3 a, Vector3 b, float rampWidth, RampPaintMode? overridePaintMode = null)
        {
            float distAB = Vector3.Distance(a, b);
            // Endpoints closer than 0.2 in 3D produce no ramp.
            if (distAB < 0.2f)
                return;

            Vector2 p0 = new Vector2(a.x, a.z);
            Vector2 p1 = new Vector2(b.x, b.z);
            Vector2 dir = p1 - p0;
            float dirSqMagnitude = dir.sqrMagnitude;
            // A segment with almost no horizontal length, such as a straight drop, is also
            // refused; this also keeps the projection below from dividing by zero.
            if (dirSqMagnitude <= 0.001f)
                return;

            float halfW = rampWidth * 0.5f;
            float margin = _marginWidth.Value;

            Vector3 center = (a + b) * 0.5f;
            // Example: endpoints 10 apart, width 4 and margin 1 give 5 + 2 + 1 + 4 = 12.
            float searchRadius = distAB * 0.5f + halfW + margin + 4f;

            // The piece comes from the placement ghost and may be null, which makes
            // MatchEquippedTool fall back to dirt.
            Piece piece = player.m_placementGhost != null ? player.m_placementGhost.GetComponent<Piece>() : null;
            bool modifyColors = true;
            Color targetColor = Heightmap.m_paintMaskDirt;
            string paintModeName = "Dirt";

            // The override, when given, wins over the configured paint mode.
            switch (overridePaintMode ?? _paintMode.Value)
            {
                case RampPaintMode.AlwaysPaved:
                    targetColor = Heightmap.m_paintMaskPaved;
                    paintModeName = "Paved Stone";
                    break;
                case RampPaintMode.AlwaysDirt:
                    targetColor = Heightmap.m_paintMaskDirt;
                    paintModeName = "Dirt";
                    break;
                case RampPaintMode.AlwaysCultivated:
                    targetColor = Heightmap.m_paintMaskCultivated;
                    paintModeName = "Cultivated";
                    break;
                case RampPaintMode.KeepOriginal:
                    targetColor = Heightmap.m_paintMaskNothing;
                    paintModeName = "Grass/Snow (Original)";
                    modifyColors = true;
                    break;
                case RampPaintMode.KeepExisting:
                    modifyColors = false;
                    paintModeName = "Unchanged";
                    break;
                case RampPaintMode.MatchEquippedTool:
                default:
                    // The same name and prefab-type rules as in leveling apply here, with an extra
                    // Clear case.
                    if (piece != null)
                    {
                        TerrainModifier.PaintType prefabPaintType = TerrainModifier.PaintType.None;
                        TerrainOp terrainOp = piece.GetComponentInChildren<TerrainOp>();
                        TerrainModifier terrainMod = piece.GetComponentInChildren<TerrainModifier>();
                        if (terrainOp != null && terrainOp.m_settings != null)
                        {
                            prefabPaintType = terrainOp.m_settings.m_paintType;
                        }
                        else if (terrainMod != null)
                        {
                            prefabPaintType = terrainMod.m_paintType;
                        }

                        string pieceName = piece.name;
                        string pieceDesc = piece.m_name ?? "";

                        bool isPaved = pieceName.StartsWith("paved_road") || pieceDesc == "$piece_pavedroad" ||
                                       pieceDesc.IndexOf("paved", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       prefabPaintType == TerrainModifier.PaintType.Paved;
                        bool isCultivated = pieceName.StartsWith("cultivate") || pieceDesc == "$piece_cultivate" ||
                                            pieceDesc.IndexOf("cultivate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            prefabPaintType == TerrainModifier.PaintType.Cultivate;
                        bool isReplant = pieceName.StartsWith("replant") || pieceDesc == "$piece_replant" ||
                                         pieceDesc.IndexOf("replant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                         pieceDesc.IndexOf("grass", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                         prefabPaintType == TerrainModifier.PaintType.ReplantGrass;

                        if (isPaved)
                        {
                            targetColor = Heightmap.m_paintMaskPaved;
                            paintModeName = "Paved Stone";
                        }
                        else if (isCultivated)
                        {
                            targetColor = Heightmap.m_paintMaskCultivated;
                            paintModeName = "Cultivated";
                        }
                        else if (isReplant)
                        {
                            targetColor = Heightmap.m_paintMaskNothing;
                            paintModeName = "Grass";
                        }
                        else if (prefabPaintType == TerrainModifier.PaintType.Clear)
                        {
                            targetColor = Heightmap.m_paintMaskClearVegetation;
                            paintModeName = "Cleared";
                        }
                        else
                        {
                            targetColor = Heightmap.m_paintMaskDirt;
                            paintModeName = "Dirt";
                        }
                    }
                    else
                    {
                        targetColor = Heightmap.m_paintMaskDirt;
                        paintModeName = "Dirt";
                    }
                    break;
            }

            _cachedHeightmapList.Clear();
            Heightmap.FindHeightmap(center, searchRadius, _cachedHeightmapList);

            // This box bounds the whole strip, its blend margin included, in world X and Z.
            float minWorldX = Mathf.Min(a.x, b.x) - halfW - margin;
            float maxWorldX = Mathf.Max(a.x, b.x) + halfW + margin;
            float minWorldZ = Mathf.Min(a.z, b.z) - halfW - margin;
            float maxWorldZ = Mathf.Max(a.z, b.z) + halfW + margin;

            int modifiedVerticesCount = 0;
            int modifiedChunksCount = 0;

            HashSet<TerrainComp> compsModified = new HashSet<TerrainComp>();
            HashSet<Heightmap> hmsModified = new HashSet<Heightmap>();

            foreach (Heightmap hm in _cachedHeightmapList)
            {
                if (hm == null) continue;

                int hmWidth = hm.m_width;
                int hmVW = hmWidth + 1;
                float hmScale = hm.m_scale;
                int hmOff = hmWidth / 2;
                Vector3 hmPos = hm.transform.position;

                // --- EARLY-OUT: bounding-box test before touching terrain comp ---
                // Heightmap world bounds: center ± hmOff * hmScale (in X and Z)
                float hmWorldMinX = hmPos.x - hmOff * hmScale;
                float hmWorldMaxX = hmPos.x + hmOff * hmScale;
                float hmWorldMinZ = hmPos.z - hmOff * hmScale;
                float hmWorldMaxZ = hmPos.z + hmOff * hmScale;
                // Expand search AABB by two vertex spacings on each side for border tolerance
                float borderTol = hmScale * 2f;
                // Heightmaps whose extent, widened by two vertex spacings, does not overlap the
                // strip's box are skipped.
                if (maxWorldX < hmWorldMinX - borderTol ||
                    minWorldX > hmWorldMaxX + borderTol ||
                    maxWorldZ < hmWorldMinZ - borderTol ||
                    minWorldZ > hmWorldMaxZ + borderTol)
                {
                    continue; // this heightmap is entirely outside the affected area
                }

                // --- Find TerrainComp BEFORE the vertex loops ---
                // NULL-SAFE: if targetTC is null, the component is created below
                // via GetAndCreateTerrainCompiler().
                TerrainComp targetTC = TerrainComp.FindTerrainCompiler(hmPos);
                if (targetTC != null)
                {
                    if (!targetTC.m_initialized)
                        targetTC.Initialize();
                    targetTC.CheckLoad();
                }

                // Narrow vertex range to intersection of search AABB and this heightmap
                int minI = Mathf.Clamp(Mathf.FloorToInt((minWorldX - hmPos.x) / hmScale + 0.5f) + hmOff - 2, 0, hmWidth);
                int maxI = Mathf.Clamp(Mathf.CeilToInt((maxWorldX - hmPos.x) / hmScale + 0.5f) + hmOff + 2, 0, hmWidth);
                int minJ = Mathf.Clamp(Mathf.FloorToInt((minWorldZ - hmPos.z) / hmScale + 0.5f) + hmOff - 2, 0, hmWidth);
                int maxJ = Mathf.Clamp(Mathf.CeilToInt((maxWorldZ - hmPos.z) / hmScale + 0.5f) + hmOff + 2, 0, hmWidth);

                bool modifiedThisTC = false;


                for (int j = minJ; j <= maxJ; j++)
                {
                    // Coordinates here stay absolute because the projection is measured from the
                    // world-space p0.
                    float worldZ = hmPos.z + (j - hmOff) * hmScale;

                    for (int i = minI; i <= maxI; i++)
                    {
                        float worldX = hmPos.x + (i - hmOff) * hmScale;

                        Vector2 pt = new Vector2(worldX, worldZ);

                        // t is the vertex's position projected onto the segment. Example: p0
                        // (0,0), p1 (10,0) and a vertex at (3,1) give t = 0.3, a closest point of
                        // (3,0) and a spine distance of 1. Vertices with t outside 0..1 are
                        // skipped, so the strip ends flat at a and b with no rounded caps.
                        float t = Vector2.Dot(pt - p0, dir) / dirSqMagnitude;
                        if (t < 0f || t > 1f)
                            continue;

                        Vector2 closestPt = p0 + t * dir;
                        float distToSpine = Vector2.Distance(pt, closestPt);
                        // Vertices beyond the half width plus the margin are untouched.
                        if (distToSpine > halfW + margin)
                            continue;

                        // --- Lazy create ---
                        // DO NOT CHANGE THIS BLOCK without checking all tools
                        // The component is auto-created when null.
                        // Treating null as "skip this vertex" silently breaks
                        // Push/Level/Raise/Lower/ResetTool for unmodified terrain.
                        if (targetTC == null)
                        {
                            // This is the same lazy creation as in leveling: a failure leaves only
                            // the current row, and the next row retries.
                            targetTC = hm.GetAndCreateTerrainCompiler();
                            if (targetTC == null) break;
                            PrepareTerrainCompForWrite(targetTC);
                        }
                        else if (!modifiedThisTC)
                        {
                            PrepareTerrainCompForWrite(targetTC);
                        }

                        int idx = j * hmVW + i;
                        if (idx >= 0 && idx < targetTC.m_levelDelta.Length)
                        {
                            // Height rises linearly along the spine: a.y 10, b.y 14 and t 0.25
                            // give 11, shifted into the heightmap's local frame.
                            float targetH = Mathf.Lerp(a.y, b.y, t) - hmPos.y;

                            float currentH = hm.GetHeight(i, j);
                            float currentDelta = targetTC.m_levelDelta[idx] + targetTC.m_smoothDelta[idx];

                            float baseH;
                            if (hm.m_buildData != null && hm.m_buildData.m_baseHeights != null && idx < hm.m_buildData.m_baseHeights.Count)
                            {
                                baseH = hm.m_buildData.m_baseHeights[idx];
                            }
                            else
                            {
                                baseH = currentH - currentDelta;
                            }

                            float targetDelta = targetH - baseH;

                            float blend = 1f;
                            // Example: half width 2 and margin 1 give a vertex at spine distance
                            // 2.5 a blend of 0.5. With a margin of 0.01 or less, every accepted
                            // vertex gets the full target.
                            if (distToSpine > halfW && margin > 0.01f)
                            {
                                blend = 1f - ((distToSpine - halfW) / margin);
                                blend = Mathf.SmoothStep(0f, 1f, blend);
                            }

                            float finalDelta = blend >= 0.999f ? targetDelta : Mathf.Lerp(currentDelta, targetDelta, blend);

                            targetTC.m_smoothDelta[idx] = 0f;
                            targetTC.m_levelDelta[idx] = ClampDelta(finalDelta);
                            targetTC.m_modifiedHeight[idx] = true;

                            if (modifyColors)
                            {
                                // The flag passed here is true only for vertices in the margin
                                // band, unlike leveling, which passes one flag for every vertex.
                                ApplyPaintToVertex(targetTC, hm, idx, targetColor, blend, distToSpine > halfW);
                            }

                            modifiedThisTC = true;
                            modifiedVerticesCount++;
                        }
                    }
                }

                if (modifiedThisTC && targetTC != null)
                {
                    modifiedChunksCount++;
                    compsModified.Add(targetTC);
                    hmsModified.Add(hm);
                }
            }

            // Synchronize chunk borders across all neighboring components affected
            SynchronizeChunkBorders(compsModified, hmsModified);

            // Execute all modification passes on each modified TerrainComp, then save once.
            foreach (TerrainComp tc in compsModified)
            {
                if (tc != null)
                {
                    tc.m_operations++;
                    tc.m_lastOpPoint = center;
                    // The recorded radius is the search radius, which covers the whole strip.
                    tc.m_lastOpRadius = searchRadius;
                    SaveAndSyncTerrainComp(tc, paintOnly: false);
                }
            }

            // Poke updated heightmap pieces
            foreach (Heightmap hm in hmsModified)
                hm.Poke(0, false);


            // Clear grass / vegetation
            if (_clearGrass.Value && ClutterSystem.instance != null)
            {
                // Grass is reset at evenly spaced points along the ramp. A length of 10 gives 5
                // steps, so 6 centres at t = 0, 0.2 … 1; short ramps still get at least 3 centres.
                int clearSteps = Mathf.Max(2, Mathf.CeilToInt(distAB / 2f));
                for (int s = 0; s <= clearSteps; s++)
                {
                    Vector3 clearCenter = Vector3.Lerp(a, b, (float)s / clearSteps);
                    ClutterSystem.instance.ResetGrass(clearCenter, halfW + margin + 3f);
                }
            }

            // Visual/audio feedback
            if (_playEffects.Value && piece != null && piece.m_placeEffect != null)
            {
                piece.m_placeEffect.Create(center, Quaternion.identity, null, 1f);
            }

            // Consume player stamina
            float cost = _staminaCost.Value;
            // Stamina is taken only when the player has enough. Otherwise the ramp is still carved
            // at no stamina cost.
            if (cost > 0f && player.HaveStamina(cost))
            {
                player.UseStamina(cost);
            }

            // The notice reports the chosen paint name and the vertex and chunk counts from the
            // write pass.
            ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> <b>Ramp Carved Smooth ({paintModeName})!</b> ({modifiedVerticesCount} vertices aligned across {modifiedChunksCount} chunks)");
        }

    }
}
