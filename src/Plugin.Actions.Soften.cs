/*
 * Softens terrain under a brush and spawns the item drops of a removed world object. The terrain
 * path runs in order: it checks ward access and survival costs, and gathers the heightmaps in
 * reach. It then merges their vertices into one global height table keyed by rounded world grid
 * coordinates, selects the vertices inside the brush with a cosine taper, and charges stamina,
 * durability and stone. After several weighted neighbour-averaging passes, it writes the result
 * back as level deltas with optional paint, then syncs chunk borders and saves. An undo operation
 * is opened before any write and closed at the end, unless a continuous sweep already owns one.
 * The static `_cachedHeightmapList` is shared scratch state that is cleared on each call.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SmarterHoe.Compatibility;
using SmarterHoe.Protection;
using SmarterHoe.Undo;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SmarterHoe
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Gathers drops from every drop source the object carries and spawns them half a metre
        /// above its root. Sources add up, so a tree that also has `DropOnDestroyed` children
        /// yields both. A `Pickable` returns at once and skips every other source, including the
        /// name-based fallback.
        /// </summary>
        private static void SpawnDropsForObject(GameObject root, TreeBase? tree, TreeLog? log, MineRock? rock, MineRock5? rock5, Destructible? dest, Pickable? pick)
        {
            Vector3 dropPos = root.transform.position + Vector3.up * 0.5f;
            bool dropped = false;

            if (pick != null)
            {
                if (pick.m_itemPrefab != null)
                {
                    // `Mathf.Max` keeps the amount at 1 or more even when `m_amount` is zero or
                    // negative.
                    pick.Drop(pick.m_itemPrefab, 0, Mathf.Max(1, pick.m_amount));
                    dropped = true;
                }
                if (pick.m_extraDrops != null && !pick.m_extraDrops.IsEmpty())
                {
                    SpawnDropList(pick.m_extraDrops.GetDropList(), dropPos);
                    dropped = true;
                }
                // This return ends the method, so the `dropped` flags set above are never read for
                // pickables.
                return;
            }

            // A standing tree drops its own table plus what its log prefab, that log's sub-logs
            // and its stump would have dropped if felled in turn. This approximates the whole
            // felling chain in one go.
            if (tree != null)
            {
                if (tree.m_dropWhenDestroyed != null && !tree.m_dropWhenDestroyed.IsEmpty())
                {
                    SpawnDropList(tree.m_dropWhenDestroyed.GetDropList(), dropPos);
                    dropped = true;
                }
                if (tree.m_logPrefab != null)
                {
                    TreeLog? logComp = tree.m_logPrefab.GetComponent<TreeLog>();
                    if (logComp != null)
                    {
                        if (logComp.m_dropWhenDestroyed != null && !logComp.m_dropWhenDestroyed.IsEmpty())
                        {
                            SpawnDropList(logComp.m_dropWhenDestroyed.GetDropList(), dropPos);
                            dropped = true;
                        }
                        if (logComp.m_subLogPrefab != null)
                        {
                            TreeLog? subLogComp = logComp.m_subLogPrefab.GetComponent<TreeLog>();
                            if (subLogComp != null && subLogComp.m_dropWhenDestroyed != null && !subLogComp.m_dropWhenDestroyed.IsEmpty())
                            {
                                // There is one sub-log per sub-log point, or 2 when none are
                                // defined. With 3 points, the sub-log table is rolled 3 times, and
                                // each `GetDropList` call produces its own list.
                                int subLogCount = (logComp.m_subLogPoints != null && logComp.m_subLogPoints.Length > 0) ? logComp.m_subLogPoints.Length : 2;
                                for (int i = 0; i < subLogCount; i++)
                                {
                                    SpawnDropList(subLogComp.m_dropWhenDestroyed.GetDropList(), dropPos);
                                    dropped = true;
                                }
                            }
                        }
                    }
                }
                if (tree.m_stubPrefab != null)
                {
                    DropOnDestroyed[] stubDrops = tree.m_stubPrefab.GetComponentsInChildren<DropOnDestroyed>(true);
                    foreach (DropOnDestroyed d in stubDrops)
                    {
                        if (d != null && d.m_dropWhenDestroyed != null && !d.m_dropWhenDestroyed.IsEmpty())
                        {
                            SpawnDropList(d.m_dropWhenDestroyed.GetDropList(), dropPos);
                            dropped = true;
                        }
                    }
                }
            }

            if (log != null)
            {
                if (log.m_dropWhenDestroyed != null && !log.m_dropWhenDestroyed.IsEmpty())
                {
                    SpawnDropList(log.m_dropWhenDestroyed.GetDropList(), dropPos);
                    dropped = true;
                }
                if (log.m_subLogPrefab != null)
                {
                    TreeLog? subLogComp = log.m_subLogPrefab.GetComponent<TreeLog>();
                    if (subLogComp != null && subLogComp.m_dropWhenDestroyed != null && !subLogComp.m_dropWhenDestroyed.IsEmpty())
                    {
                        // The same sub-log count rule as for a tree's log prefab: one per sub-log
                        // point, falling back to 2.
                        int subLogCount = (log.m_subLogPoints != null && log.m_subLogPoints.Length > 0) ? log.m_subLogPoints.Length : 2;
                        for (int i = 0; i < subLogCount; i++)
                        {
                            SpawnDropList(subLogComp.m_dropWhenDestroyed.GetDropList(), dropPos);
                            dropped = true;
                        }
                    }
                }
            }

            // Only hit areas still above zero health count as intact pieces, and the drop table is
            // rolled once per piece. Example: 5 areas with 2 already broken gives 3 rolls. A count
            // of zero is raised to 1 so at least one roll happens.
            if (rock5 != null && rock5.m_dropItems != null && !rock5.m_dropItems.IsEmpty())
            {
                int intactPieces = 0;
                if (rock5.m_hitAreas != null && rock5.m_hitAreas.Count > 0)
                {
                    for (int k = 0; k < rock5.m_hitAreas.Count; k++)
                    {
                        if (rock5.m_hitAreas[k].m_health > 0f) intactPieces++;
                    }
                }
                if (intactPieces == 0) intactPieces = 1;
                for (int k = 0; k < intactPieces; k++)
                {
                    SpawnDropList(rock5.m_dropItems.GetDropList(), dropPos);
                    dropped = true;
                }
            }

            if (rock != null && rock.m_dropItems != null && !rock.m_dropItems.IsEmpty())
            {
                SpawnDropList(rock.m_dropItems.GetDropList(), dropPos);
                dropped = true;
            }

            // The `true` argument includes inactive children. This pass runs even after the tree,
            // log or rock branches have dropped, so their drops and these add up.
            DropOnDestroyed[] allDrops = root.GetComponentsInChildren<DropOnDestroyed>(true);
            foreach (DropOnDestroyed d in allDrops)
            {
                if (d != null && d.m_dropWhenDestroyed != null && !d.m_dropWhenDestroyed.IsEmpty())
                {
                    SpawnDropList(d.m_dropWhenDestroyed.GetDropList(), dropPos);
                    dropped = true;
                }
            }

            // Drops are taken from the prefab this destructible would spawn, without spawning that
            // prefab itself.
            if (dest != null && dest.m_spawnWhenDestroyed != null)
            {
                DropOnDestroyed[] spawnedDrops = dest.m_spawnWhenDestroyed.GetComponentsInChildren<DropOnDestroyed>(true);
                foreach (DropOnDestroyed d in spawnedDrops)
                {
                    if (d != null && d.m_dropWhenDestroyed != null && !d.m_dropWhenDestroyed.IsEmpty())
                    {
                        SpawnDropList(d.m_dropWhenDestroyed.GetDropList(), dropPos);
                        dropped = true;
                    }
                }
            }

            // The fallback applies only when no source above dropped anything. It is chosen from
            // the component types and the lowercased object name, and the branches are tested in
            // order, so a name containing both "log" and "stump" takes the wood-log branch.
            if (!dropped && ObjectDB.instance != null)
            {
                string nameLower = root.name.ToLowerInvariant();
                if (tree != null || log != null || nameLower.Contains("tree") || nameLower.Contains("log"))
                {
                    GameObject? woodPrefab = ObjectDB.instance.GetItemPrefab("Wood");
                    if (woodPrefab != null)
                    {
                        // Unity's integer `Random.Range` excludes its upper bound, so a tree gives
                        // 10 to 19 wood and a log 4 to 9.
                        int amt = (tree != null) ? UnityEngine.Random.Range(10, 20) : UnityEngine.Random.Range(4, 10);
                        for (int i = 0; i < amt; i++) SpawnDropList(new List<GameObject> { woodPrefab }, dropPos);
                        return;
                    }
                }
                else if (nameLower.Contains("stump") || nameLower.Contains("stubbe"))
                {
                    GameObject? woodPrefab = ObjectDB.instance.GetItemPrefab("Wood");
                    if (woodPrefab != null)
                    {
                        for (int i = 0; i < 2; i++) SpawnDropList(new List<GameObject> { woodPrefab }, dropPos);
                        return;
                    }
                }
                else if (nameLower.Contains("bush") || nameLower.Contains("shrub"))
                {
                    GameObject? woodPrefab = ObjectDB.instance.GetItemPrefab("Wood");
                    if (woodPrefab != null)
                    {
                        SpawnDropList(new List<GameObject> { woodPrefab }, dropPos);
                        return;
                    }
                }
                else if (rock != null || rock5 != null || nameLower.Contains("rock") || nameLower.Contains("stone"))
                {
                    GameObject? stonePrefab = ObjectDB.instance.GetItemPrefab("Stone");
                    if (stonePrefab != null)
                    {
                        // A `MineRock5` gives 8 to 15 stone and anything else 2 to 5. This is the
                        // last branch, so it needs no return.
                        int amt = (rock5 != null) ? UnityEngine.Random.Range(8, 16) : UnityEngine.Random.Range(2, 6);
                        for (int i = 0; i < amt; i++) SpawnDropList(new List<GameObject> { stonePrefab }, dropPos);
                    }
                }
            }
        }

        /// <summary>
        /// Passing a radius of 0 makes the main overload fall back to the configured `BrushRadius`.
        /// </summary>
        public static void ExecuteSmoothTerrain(Vector3 center, Piece? piece, Quaternion? rotation)
        {
            ExecuteSmoothTerrain(center, piece, 0f, rotation);
        }

        public static void ExecuteSmoothTerrain(Vector3 center, Piece? piece, float radius = 0f, Quaternion? rotation = null)
        {
            // Any radius of zero or less means "use the configured brush radius".
            if (radius <= 0f)
            {
                radius = BrushRadius;
            }

            Player? player = Player.m_localPlayer;
            if (player == null) return;

            // Enforce ward protection
            if (!WardProtectionManager.CheckAccess(player, center, radius, true))
            {
                player!.Message(MessageHud.MessageType.Center, "$msg_privatezone", 0, null);
                LogDebugAction($"ExecuteSmoothTerrain: Blocked by ward protection at {center:F1}");
                return;
            }

            // Costs apply only in the BalancedSurvival mode and when the player's no-cost cheat is
            // off; otherwise every cost check and charge below is skipped.
            bool enforceCosts = CostMode == ResourceCostMode.BalancedSurvival && !player!.NoCostCheat();

            if (enforceCosts)
            {
                if (!IsToolUsable(player!, false))
                {
                    return;
                }

                // The stamina cost is the level scaled by radius/3.4, clamped to 5–25. Example:
                // level 10 at radius 6.8 costs 20, while at radius 1.7 it would be 5 and is held
                // at the floor of 5. Here it is only checked; the same formula is charged later,
                // once vertices are selected.
                float staminaCost = Mathf.Clamp(_staminaCostLevel!.Value * (radius / 3.4f), 5f, 25f);
                if (!player!.HaveStamina(staminaCost))
                {
                    Hud.instance?.StaminaBarEmptyFlash();
                    player!.Message(MessageHud.MessageType.Center, "$hud_nostamina", 0, null);
                    return;
                }
            }

            bool applyPaint = false;
            Color paintMask = Heightmap.m_paintMaskNothing;

            // `KeepOriginal` still applies paint, using the "nothing" mask. `KeepExisting` skips
            // painting entirely.
            RampPaintMode mode = _paintMode!.Value;

            switch (mode)
            {
                case RampPaintMode.AlwaysPaved:
                    paintMask = Heightmap.m_paintMaskPaved;
                    applyPaint = true;
                    break;
                case RampPaintMode.AlwaysDirt:
                    paintMask = Heightmap.m_paintMaskDirt;
                    applyPaint = true;
                    break;
                case RampPaintMode.AlwaysCultivated:
                    paintMask = Heightmap.m_paintMaskCultivated;
                    applyPaint = true;
                    break;
                case RampPaintMode.KeepOriginal:
                    paintMask = Heightmap.m_paintMaskNothing;
                    applyPaint = true;
                    break;
                case RampPaintMode.KeepExisting:
                    // Leave existing paint completely untouched — no paint application
                    applyPaint = false;
                    break;
                case RampPaintMode.MatchEquippedTool:
                default:
                    // Match paint to the placed piece's terrain tool type
                    if (piece != null)
                    {
                        // The paint type comes from a `TerrainOp`'s settings first, then a
                        // `TerrainModifier`, and defaults to Dirt. A Dirt result matches none of
                        // the three tests below, so such a piece gets no paint unless its names
                        // match.
                        TerrainOp? op = piece!.GetComponentInChildren<TerrainOp>();
                        TerrainModifier? modifier = piece!.GetComponentInChildren<TerrainModifier>();

                        TerrainModifier.PaintType toolPaint = TerrainModifier.PaintType.Dirt;
                        if (op != null && op.m_settings != null)
                        {
                            toolPaint = op.m_settings.m_paintType;
                        }
                        else if (modifier != null)
                        {
                            toolPaint = modifier.m_paintType;
                        }

                        string pieceName = piece!.name;
                        string typeStr = piece!.m_name ?? "";

                        // Paved is tested before cultivated and cultivated before replant, so a
                        // piece matching several categories takes the first. Each test accepts a
                        // prefab-name prefix, an exact or partial localisation token, or the
                        // tool's paint type.
                        bool isPavedPiece = pieceName.StartsWith("paved_road") || typeStr == "$piece_pavedroad" ||
                                            typeStr.IndexOf("paved", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            toolPaint == TerrainModifier.PaintType.Paved;

                        bool isCultivatedPiece = pieceName.StartsWith("cultivate") || typeStr == "$piece_cultivate" ||
                                                 typeStr.IndexOf("cultivate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                 toolPaint == TerrainModifier.PaintType.Cultivate;

                        bool isReplantPiece = pieceName.StartsWith("replant") || typeStr == "$piece_replant" ||
                                              typeStr.IndexOf("replant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                              typeStr.IndexOf("grass", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                              toolPaint == TerrainModifier.PaintType.Reset;

                        if (isPavedPiece)
                        {
                            paintMask = Heightmap.m_paintMaskPaved;
                            applyPaint = true;
                        }
                        else if (isCultivatedPiece)
                        {
                            paintMask = Heightmap.m_paintMaskCultivated;
                            applyPaint = true;
                        }
                        else if (isReplantPiece)
                        {
                            paintMask = Heightmap.m_paintMaskNothing;
                            applyPaint = true;
                        }
                        else
                        {
                            applyPaint = false;
                        }
                    }
                    else
                    {
                        applyPaint = false;
                    }
                    break;
            }

            // Stone is charged only for paved paint in survival mode. It is checked here and taken
            // with the stamina, once vertices are known to be selected.
            int stoneToTake = 0;
            // Stone is only required when paved paint will actually be applied under enforced
            // costs. An optional stonecutter-range check can stop the action first.
            if (enforceCosts && paintMask == Heightmap.m_paintMaskPaved && applyPaint)
            {
                if (_requireCraftingStation!.Value && !CheckCraftingStationInRange(center, "piece_stonecutter", player!))
                {
                    return;
                }

                // The brush area is 4r² for a square of half-side r, or πr² for a circle. It is
                // multiplied by the per-square cost and rounded up. Example: a circle of radius 2
                // at 0.5 stone per square gives 6.28, so 7 stone; a square gives 8. Without
                // scaling, the cost is always 1.
                int requiredStone = ScaleStoneCostWithBrush
                    ? Mathf.CeilToInt((BrushShape == BrushShape.Square ? (4f * radius * radius) : (Mathf.PI * radius * radius)) * _stoneCostPerPavedSquare!.Value)
                    : 1;

                if (requiredStone > 0)
                {
                    // Stone is counted either across nearby chests or only in the player's
                    // inventory, matching where it is later removed from. A missing inventory
                    // counts as 0.
                    int totalStone = PullSeedsFromNearbyChests
                        ? NearbyChestsCompat.CountTotalSeeds(player!, "$item_stone", "Stone", requiredStone)
                        : (player!.GetInventory()?.CountItems("$item_stone") ?? 0);

                    // This returns before anything is modified or charged, so a shortage leaves
                    // terrain and stamina untouched.
                    if (totalStone < requiredStone)
                    {
                        ShowHudNotice($"<color=#FF5555>[SmarterHoe]</color> <b>Not enough stone!</b> Need {requiredStone} stone (have {totalStone}).");
                        return;
                    }

                    stoneToTake = requiredStone;
                }
            }

            bool isSquareShape = BrushShape == BrushShape.Square;
            // The rotation comes from the caller, else the placement ghost, else identity. It only
            // affects square brushes.
            Quaternion pieceRotation = rotation ?? (player!.m_placementGhost?.transform.rotation ?? Quaternion.identity);
            Quaternion inverseRotation = Quaternion.Inverse(pieceRotation);

            // A square's corner lies r·√2 ≈ 1.414r from the centre, and 1.45 covers it. Example:
            // radius 4 searches 5.8 m.
            float maxReach = isSquareShape ? radius * 1.45f : radius;
            float rSq = radius * radius;

            // The list is static scratch reused across calls, so it is cleared first. The extra 4
            // m also picks up heightmaps whose edges just touch the reach.
            _cachedHeightmapList.Clear();
            Heightmap.FindHeightmap(center, maxReach + 4f, _cachedHeightmapList);
            if (_cachedHeightmapList.Count == 0) return;

            // During a continuous sweep, the sweep owns the undo operation and this call only
            // widens its area; otherwise this call opens an operation.
            bool sweepActive = UndoManager.IsContinuousSweepActive;
            if (!sweepActive)
            {
                UndoManager.BeginOperation("Soften Terrain", center, maxReach);
            }
            else
            {
                UndoManager.ExtendContinuousOperation(center, maxReach);
            }

            // ---------------------------------------------------------------
            // Phase 1: Make affected Heightmaps writable and initialize
            // ---------------------------------------------------------------
            var writableHeightmaps = new List<Heightmap>(_cachedHeightmapList.Count);
            // Each heightmap's `TerrainComp`, if one exists, is initialised and loaded before
            // reading. This lets stored deltas be read during write-back. Heightmaps without one
            // are still kept, and a compiler is fetched for them only if a vertex needs writing.
            foreach (Heightmap hm in _cachedHeightmapList)
            {
                if (hm == null) continue;
                TerrainComp? tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
                if (tc != null)
                {
                    if (!tc.m_initialized)
                    {
                        tc.Initialize();
                    }
                    if (tc.m_nview != null && tc.m_nview.IsValid())
                    {
                        tc.CheckLoad();
                    }
                }
                writableHeightmaps.Add(hm);
            }
            if (writableHeightmaps.Count == 0) return;

            // ---------------------------------------------------------------
            // Phase 2: Build merged vertex height map spanning all chunks
            // in the terrain area so we see correct surrounding terrain.
            // ---------------------------------------------------------------
            float gridScale = writableHeightmaps[0].m_scale;
            if (gridScale <= 0.001f) gridScale = 1f;

            Dictionary<Vector2Int, float> vertexHeights = new Dictionary<Vector2Int, float>();
            // The read area extends 2 vertices past the brush box, so vertices at the brush edge
            // have real neighbour heights to average against.
            int smoothRange = 2;

            foreach (Heightmap hm in writableHeightmaps)
            {
                int w = hm.m_width;
                int h = w / 2;
                Vector3 pos = hm.transform.position;

                // A world coordinate becomes a local vertex index by (world − chunk
                // position)/scale + half width, clamped to 0..w because a chunk has w+1 vertices
                // per side. Example: w=64, scale 1, chunk at x=0, centre x=10 and reach 4 gives
                // minX = 6+32−2 = 36 and maxX = 14+32+2 = 48.
                int minX = Mathf.Clamp(Mathf.FloorToInt((center.x - maxReach - pos.x) / gridScale) + h - smoothRange, 0, w);
                int maxX = Mathf.Clamp(Mathf.CeilToInt((center.x + maxReach - pos.x) / gridScale) + h + smoothRange, 0, w);
                int minZ = Mathf.Clamp(Mathf.FloorToInt((center.z - maxReach - pos.z) / gridScale) + h - smoothRange, 0, w);
                int maxZ = Mathf.Clamp(Mathf.CeilToInt((center.z + maxReach - pos.z) / gridScale) + h + smoothRange, 0, w);

                for (int z = minZ; z <= maxZ; z++)
                {
                    // Keys are world coordinates divided by the scale and rounded, so a border
                    // vertex shared by two neighbouring chunks gets one key. The first chunk read
                    // supplies its height.
                    int globalVz = Mathf.RoundToInt((pos.z + (z - h) * gridScale) / gridScale);
                    for (int x = minX; x <= maxX; x++)
                    {
                        int globalVx = Mathf.RoundToInt((pos.x + (x - h) * gridScale) / gridScale);
                        Vector2Int key = new Vector2Int(globalVx, globalVz);
                        if (!vertexHeights.ContainsKey(key))
                        {
                            // Heights are stored in world space, the chunk's y plus the local
                            // heightmap value, so chunks at different y positions compare
                            // correctly.
                            vertexHeights[key] = pos.y + hm.GetHeight(x, z);
                        }
                    }
                }
            }

            // ---------------------------------------------------------------
            // Phase 3: Select core vertices within exact brush volume
            // ---------------------------------------------------------------
            var selection = new List<KeyValuePair<Vector2Int, float>>();
            // `tapers` deduplicates vertices shared between chunks and is reused for paint later.
            // `selection` keeps each core vertex once, with its taper, in a stable order.
            var tapers = new Dictionary<Vector2Int, float>();

            foreach (Heightmap hm in writableHeightmaps)
            {
                int w = hm.m_width;
                int h = w / 2;
                Vector3 pos = hm.transform.position;

                int minX = Mathf.Clamp(Mathf.FloorToInt((center.x - maxReach - pos.x) / gridScale) + h, 0, w);
                int maxX = Mathf.Clamp(Mathf.CeilToInt((center.x + maxReach - pos.x) / gridScale) + h, 0, w);
                int minZ = Mathf.Clamp(Mathf.FloorToInt((center.z - maxReach - pos.z) / gridScale) + h, 0, w);
                int maxZ = Mathf.Clamp(Mathf.CeilToInt((center.z + maxReach - pos.z) / gridScale) + h, 0, w);

                for (int z = minZ; z <= maxZ; z++)
                {
                    float globalVz = pos.z + (z - h) * gridScale;
                    float dz = globalVz - center.z;
                    int globalZInt = Mathf.RoundToInt(globalVz / gridScale);

                    for (int x = minX; x <= maxX; x++)
                    {
                        float globalVx = pos.x + (x - h) * gridScale;
                        float dx = globalVx - center.x;
                        int globalXInt = Mathf.RoundToInt(globalVx / gridScale);

                        float dist;
                        if (isSquareShape)
                        {
                            // For a square brush, the offset is rotated into the piece's local
                            // frame. The vertex must lie within radius on both local axes, and its
                            // distance is the larger axis offset, so the taper forms square rings.
                            Vector3 localOffset = inverseRotation * new Vector3(dx, 0f, dz);
                            float absLx = Mathf.Abs(localOffset.x);
                            float absLz = Mathf.Abs(localOffset.z);
                            if (absLx > radius || absLz > radius) continue;
                            dist = Mathf.Max(absLx, absLz);
                        }
                        else
                        {
                            float dSq = dx * dx + dz * dz;
                            if (dSq > rSq) continue;
                            dist = Mathf.Sqrt(dSq);
                        }

                        Vector2Int gKey = new Vector2Int(globalXInt, globalZInt);
                        if (!tapers.ContainsKey(gKey))
                        {
                            // The taper is cos(dist/radius · π/2): 1 at the centre and 0 at the
                            // rim. Example: halfway out gives cos(π/4) ≈ 0.707. Rim vertices
                            // therefore barely move, which blends the brush into untouched ground.
                            float tFrac = Mathf.Cos(Mathf.Clamp01(dist / radius) * Mathf.PI * 0.5f);
                            tapers[gKey] = tFrac;
                            selection.Add(new KeyValuePair<Vector2Int, float>(gKey, tFrac));
                        }
                    }
                }
            }

            // With nothing selected, the method ends the operation it opened and returns before
            // any cost is charged.
            if (selection.Count == 0)
            {
                if (!sweepActive) UndoManager.EndOperation();
                return;
            }

            // Costs are charged only now that vertices are known to be affected. The stamina
            // formula matches the earlier check, and stone is removed from the same place it was
            // counted.
            if (enforceCosts)
            {
                float staminaCost = Mathf.Clamp(_staminaCostLevel!.Value * (radius / 3.4f), 5f, 25f);
                player!.UseStamina(staminaCost);
                DrainToolDurability(player!, _durabilityCostLevel!.Value, false);

                if (stoneToTake > 0)
                {
                    if (PullSeedsFromNearbyChests)
                    {
                        NearbyChestsCompat.PullSeeds(player!, "$item_stone", "Stone", stoneToTake, out _, out _);
                    }
                    else
                    {
                        player!.GetInventory()?.RemoveItem("$item_stone", stoneToTake);
                    }
                }
            }

            (int, int)[] neighborOffsets = new (int, int)[]
            {
                (-1, 0), (1, 0), (0, -1), (0, 1),
                (-1, -1), (1, -1), (-1, 1), (1, 1)
            };

            // Buffer ring vertices for edge-locking
            foreach (var pair in selection)
            {
                Vector2Int gKey = pair.Key;
                for (int ni = 0; ni < 8; ni++)
                {
                    (int dx, int dz) = neighborOffsets[ni];
                    Vector2Int bufKey = new Vector2Int(gKey.x + dx, gKey.y + dz);
                    if (!vertexHeights.ContainsKey(bufKey))
                    {
                        float bufY;
                        if (Heightmap.GetHeight(new Vector3(bufKey.x * gridScale, 0f, bufKey.y * gridScale), out bufY))
                        {
                            vertexHeights[bufKey] = bufY;
                        }
                        else
                        {
                            vertexHeights[bufKey] = vertexHeights[gKey];
                        }
                    }
                }
            }

            // ---------------------------------------------------------------
            // Phase 4: Smooth vertex heights in global flat memory space
            // ---------------------------------------------------------------
            int passes = SoftenPasses;
            float baseStrength = SoftenStrength;

            // The copies make smoothing Jacobi-style: each pass reads only `prev` and writes
            // `next`, so results never depend on iteration order. Unselected keys keep their
            // original heights in both.
            Dictionary<Vector2Int, float> prev = new Dictionary<Vector2Int, float>(vertexHeights);
            Dictionary<Vector2Int, float> next = new Dictionary<Vector2Int, float>(prev);

            for (int pass = 0; pass < passes; pass++)
            {
                foreach (var pair in selection)
                {
                    Vector2Int vKey = pair.Key;
                    float taper = pair.Value;

                    float neighborSum = 0f;
                    float neighborWeightSum = 0f;

                    for (int ni = 0; ni < 8; ni++)
                    {
                        (int dx, int dz) = neighborOffsets[ni];
                        Vector2Int nKey = new Vector2Int(vKey.x + dx, vKey.y + dz);

                        float nHeight;
                        if (prev.TryGetValue(nKey, out nHeight))
                        {
                            // Orthogonal neighbours weigh 1 and diagonals 1/√2. Example: a vertex
                            // at 10 with orthogonal neighbours at 12 and diagonals at 10 gets a
                            // target of 76.28/6.83 ≈ 11.17. At strength 0.5 and taper 1, it moves
                            // to about 10.59.
                            float weight = ni < 4 ? 1.0f : 0.70710678f;
                            neighborSum += nHeight * weight;
                            neighborWeightSum += weight;
                        }
                    }

                    // A vertex with no known neighbours keeps its height rather than dividing by
                    // near zero.
                    if (neighborWeightSum > 0.001f)
                    {
                        float target = neighborSum / neighborWeightSum;
                        float current = prev[vKey];
                        float diff = target - current;
                        float stepStrength = baseStrength * taper;
                        next[vKey] = current + (diff * stepStrength);
                    }
                }

                // Only selected vertices change, so only they are copied back. The copy is skipped
                // after the last pass, since `next` already holds the result.
                if (pass < passes - 1)
                {
                    foreach (var pair in selection)
                    {
                        prev[pair.Key] = next[pair.Key];
                    }
                }
            }

            // ---------------------------------------------------------------
            // Phase 5: Write back to local maps, update deltas, and paint
            // ---------------------------------------------------------------
            int modifiedCount = 0;
            var modifiedTerrains = new HashSet<TerrainComp>();
            var modifiedHeightmaps = new HashSet<Heightmap>();

            // Write-back walks the same brush box for each chunk. It touches every key present in
            // `next`, so a shared border vertex receives the same smoothed value in each chunk
            // that holds it.
            foreach (Heightmap hm in writableHeightmaps)
            {
                TerrainComp? tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
                int w = hm.m_width;
                int wv = w + 1;
                int h = w / 2;
                Vector3 pos = hm.transform.position;

                int minX = Mathf.Clamp(Mathf.FloorToInt((center.x - maxReach - pos.x) / gridScale) + h, 0, w);
                int maxX = Mathf.Clamp(Mathf.CeilToInt((center.x + maxReach - pos.x) / gridScale) + h, 0, w);
                int minZ = Mathf.Clamp(Mathf.FloorToInt((center.z - maxReach - pos.z) / gridScale) + h, 0, w);
                int maxZ = Mathf.Clamp(Mathf.CeilToInt((center.z + maxReach - pos.z) / gridScale) + h, 0, w);

                bool initialized = false;

                for (int z = minZ; z <= maxZ; z++)
                {
                    int globalZInt = Mathf.RoundToInt((pos.z + (z - h) * gridScale) / gridScale);
                    for (int x = minX; x <= maxX; x++)
                    {
                        int globalXInt = Mathf.RoundToInt((pos.x + (x - h) * gridScale) / gridScale);
                        Vector2Int key = new Vector2Int(globalXInt, globalZInt);

                        float newHeight;
                        if (next.TryGetValue(key, out newHeight))
                        {
                            // Vertices are stored row by row with w+1 per row, matching the delta
                            // arrays of the `TerrainComp`.
                            int vertexIndex = z * wv + x;
                            float origHeight = hm.GetHeight(x, z);
                            float currentDelta = 0f;
                            bool hadSmooth = false;
                            if (tc != null && tc.m_levelDelta != null && vertexIndex >= 0 && vertexIndex < tc.m_levelDelta.Length)
                            {
                                float existingSmooth = (tc.m_smoothDelta != null && vertexIndex < tc.m_smoothDelta.Length) ? tc.m_smoothDelta[vertexIndex] : 0f;
                                currentDelta = tc.m_levelDelta[vertexIndex] + existingSmooth;
                                hadSmooth = existingSmooth != 0f;
                            }

                            // Subtracting the stored level and smooth deltas from the read height
                            // gives a base, and the level delta written is the new local height
                            // minus that base. Example: a read height of 5.0 with stored deltas
                            // summing to 1.0 gives a base of 4.0, so a smoothed local height of
                            // 5.4 stores 1.4.
                            float currentRenderedY = origHeight - currentDelta;
                            float newDelta = newHeight - pos.y;
                            float deltaToWrite = newDelta - currentRenderedY;

                            // A vertex is rewritten when its height moved more than 1 mm, or when
                            // it had a smooth delta, which gets folded into the level delta. Paint
                            // alone also lets a vertex through so it can be painted.
                            bool needsWriting = (Mathf.Abs(newDelta - origHeight) > 0.001f) || hadSmooth;
                            if (needsWriting || applyPaint)
                            {
                                // A chunk without a compiler gets one only when a vertex here
                                // needs writing or paint. If none can be obtained, the rest of
                                // this row is skipped.
                                if (tc == null)
                                {
                                    tc = hm.GetAndCreateTerrainCompiler();
                                    if (tc == null) break;
                                    PrepareTerrainCompForWrite(tc);
                                }
                                else if (!initialized)
                                {
                                    // Preparation runs before the first write into this chunk.
                                    // `initialized` stays false until a write actually lands, so
                                    // unwritten chunks are not recorded below.
                                    PrepareTerrainCompForWrite(tc);
                                }

                                if (tc.m_levelDelta != null && tc.m_smoothDelta != null && tc.m_modifiedHeight != null && vertexIndex >= 0 && vertexIndex < tc.m_levelDelta.Length)
                                {
                                    if (needsWriting)
                                    {
                                        // The smooth delta is cleared because its share now sits
                                        // inside the level delta, which is clamped by `ClampDelta`
                                        // before storing.
                                        tc.m_smoothDelta[vertexIndex] = 0f;
                                        tc.m_levelDelta[vertexIndex] = ClampDelta(deltaToWrite);
                                        tc.m_modifiedHeight[vertexIndex] = true;
                                    }

                                    // Paint fades with the same taper as the height; vertices
                                    // outside the brush have no taper and are not painted.
                                    if (applyPaint && tapers.TryGetValue(key, out float localT))
                                    {
                                        ApplyPaintToVertex(tc, hm, vertexIndex, paintMask, localT, true);
                                    }

                                    initialized = true;
                                }
                            }
                        }
                    }
                    if (tc == null && initialized) break;
                }

                // Only chunks that received a write are recorded with this operation's point and
                // radius, and collected for border sync, save and refresh.
                if (initialized && tc != null)
                {
                    tc.m_lastOpPoint = center;
                    tc.m_lastOpRadius = radius;
                    modifiedTerrains.Add(tc);
                    modifiedHeightmaps.Add(hm);
                    modifiedCount++;
                }
            }

            // Borders are synchronised after every chunk is written, so shared edge vertices are
            // reconciled against final values.
            SynchronizeChunkBorders(modifiedTerrains, modifiedHeightmaps);

            // ---------------------------------------------------------------
            // Phase 6: Save, sync, and refresh visuals
            // ---------------------------------------------------------------
            foreach (TerrainComp tc in modifiedTerrains)
            {
                // The operation counter is raised before each compiler is saved and synced. Poking
                // each heightmap then refreshes its visuals.
                tc.m_operations++;
                SaveAndSyncTerrainComp(tc, false);
            }
            foreach (Heightmap hm in modifiedHeightmaps)
            {
                hm.Poke(0, false);
            }

            if (ClutterSystem.instance != null)
            {
                // Grass is reset a little beyond the reach so clutter matches the new surface.
                ClutterSystem.instance.ResetGrass(center, maxReach + 3f);
            }

            // The undo operation is closed only when this call opened it; a sweep closes its own.
            if (!sweepActive)
            {
                UndoManager.EndOperation();
            }

            // The placement effect plays only when effects are enabled and a piece with an effect
            // was given.
            if (_playEffects!.Value && piece != null && piece!.m_placeEffect != null)
            {
                piece!.m_placeEffect.Create(center, Quaternion.identity);
            }

            // `verticesSmoothed` counts selected core vertices; buffer-ring and margin vertices
            // are excluded.
            LogDebugAction($"ExecuteSmoothTerrain: Finished at {center:F1}. Radius={radius:F1}m, shape={BrushShape}, rot={pieceRotation.eulerAngles.y:F1}°, passes={passes}, strength={baseStrength:F2}, verticesSmoothed={selection.Count}, chunksModified={modifiedCount}");
        }
    }
}
