/*
 * Implements two hoe brush actions and a helper that scatters drop prefabs. ExecuteClearDebris
 * fills the shared _debrisColliderBuffer from a capsule overlap, maps each collider to one owning
 * object and filters it by brush shape, player ownership and structure type. In balanced survival
 * it charges stamina and tool durability per object, then plays a destroy effect and destroys the
 * object, resets grass and reports counts. ExecuteQuenchLava walks heightmap vertices inside the
 * brush, zeroes the paint-mask alpha on Ashlands vertices inside an undo operation, and spends
 * grausten or stone only if a vertex changed. Both actions check ward access first and read the
 * shared brush radius, shape and rotation settings.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using SmarterHoe.Compatibility;
using SmarterHoe.Protection;

namespace SmarterHoe
{
    public partial class Plugin
    {
        // ------------------------------------------------------------------
        // Ward Debris & Vegetation Clearing
        // ------------------------------------------------------------------
        public static void ExecuteClearDebris(Vector3 center, Piece piece, float radius = 0f, Quaternion? rotation = null)
        {
            // A radius of zero or less falls back to the current brush setting, so a call that
            // leaves the default of 0 clears at BrushRadius.
            if (radius <= 0f) radius = BrushRadius;

            Player player = Player.m_localPlayer;
            // Only the local player can run this; without one the method returns silently, before
            // any scan or message.
            if (player == null) return;

            // ---- Ward Protection Check ----
            if (!WardProtectionManager.CheckAccess(player, center, radius))
            {
                // The ward check covers the whole radius around the center. On denial nothing is
                // scanned or charged; the player only gets the private-zone message.
                player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                LogDebugAction($"ExecuteClearDebris: Blocked by ward protection at {center:F1}");
                return;
            }

            // Costs apply only in BalancedSurvival mode with the no-cost cheat off. Otherwise tool
            // checks, stamina and durability are all skipped below.
            bool useResources = CostMode == ResourceCostMode.BalancedSurvival && !player.NoCostCheat();

            // If the tool check fails, this returns before the scan and shows no message of its
            // own.
            if (useResources && !IsToolUsable(player)) return;

            bool hasAxe = false;
            bool hasPickaxe = false;
            // Tool ownership is scanned once, before the collider loop. The check matches on skill
            // type or on a name substring; a pickaxe's name also contains "axe", so it is kept out
            // of the axe match.
            if (useResources && _requireToolsForDebris.Value)
            {
                // A null inventory gives null through the conditional access. The scan is then
                // skipped and both flags stay false, so every tree and rock is later counted as
                // skipped.
                var invItems = player.GetInventory()?.GetAllItems();
                if (invItems != null)
                {
                    for (int ii = 0; ii < invItems.Count; ii++)
                    {
                        var itm = invItems[ii];
                        if (itm == null) continue;
                        if (itm.m_shared.m_skillType == Skills.SkillType.Axes || (itm.m_shared.m_name.ToLower().Contains("axe") && !itm.m_shared.m_name.ToLower().Contains("pickaxe"))) hasAxe = true;
                        if (itm.m_shared.m_skillType == Skills.SkillType.Pickaxes || itm.m_shared.m_name.ToLower().Contains("pickaxe")) hasPickaxe = true;
                    }
                }
            }

            // Square brushes are tested in the brush's own frame: invRot turns a world offset back
            // into local axes, so a rotated square needs only per-axis bounds. The rotation comes
            // from the argument, else from the placement ghost, else identity.
            bool isSquare = BrushShape == BrushShape.Square;
            Quaternion brushRot = rotation ?? (player.m_placementGhost != null ? player.m_placementGhost.transform.rotation : Quaternion.identity);
            Quaternion invRot = Quaternion.Inverse(brushRot);

            // Increased overlap radius slightly for square to ensure standing stones in the 4 corners are fully captured
            float overlapRadius = isSquare ? radius * 1.45f : radius + 0.5f;
            // The capsule reaches 2.5 m below the center and capHeight above it. For radius 4,
            // capHeight is 2.0, clamped up to 2.5; for radius 12 it is 6, clamped down to 5. The
            // square overlap radius of 1.45 × radius is wider than the corner distance of about
            // 1.414 × radius.
            float capHeight = Mathf.Clamp(radius * 0.5f, 2.5f, 5f);
            Vector3 capsuleBottom = center - Vector3.up * 2.5f;
            Vector3 capsuleTop = center + Vector3.up * capHeight;

            // ---- Native Zero-Garbage OverlapCapsule collider check into cached buffer ----
            int colliderCount = Physics.OverlapCapsuleNonAlloc(capsuleBottom, capsuleTop, overlapRadius, _debrisColliderBuffer, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            // The non-allocating query returns at most as many hits as the buffer holds, and any
            // extra colliders are dropped. Trigger colliders are not reported, so a zero count
            // means no solid collider touched the capsule.
            if (colliderCount == 0)
            {
                ShowHudNotice("<color=#FFDD88>[SmarterHoe]</color> No vegetation or debris found in radius.");
                LogDebugAction($"ExecuteClearDebris: No colliders found in radius {radius:F1}m at {center:F1}");
                return;
            }

            // The set holds the normalized target of every collider already seen, not only the
            // ones destroyed. A target rejected by a later filter stays in the set, so its other
            // colliders are also passed over without being checked again.
            System.Collections.Generic.HashSet<GameObject> objectsToDestroy = new System.Collections.Generic.HashSet<GameObject>();

            int treesDestroyed = 0;
            int rocksDestroyed = 0;
            int debrisDestroyed = 0;
            int treesSkipped = 0;
            int rocksSkipped = 0;
            // Set only when stamina runs out. It stops the loop and changes the final message.
            bool exhausted = false;

            try
            {
                for (int i = 0; i < colliderCount; i++)
                {
                    Collider c = _debrisColliderBuffer[i];
                    // Empty buffer slots are skipped.
                    if (c == null) continue;

                    GameObject colliderObj = c.gameObject;

                    // ---- Safety: Never affect player-owned objects, tamed creatures, or creatures ----
                    if (colliderObj.GetComponentInParent<Character>() != null ||
                        colliderObj.GetComponentInParent<Player>() != null ||
                        colliderObj.GetComponentInParent<Tameable>() != null)
                    {
                        continue;
                    }

                    // Every lookup searches the collider's object and its parents, so a collider
                    // on a child mesh still resolves to the tree, rock, pickable or plant that
                    // owns it.
                    TreeBase treeBase = colliderObj.GetComponentInParent<TreeBase>();
                    TreeLog treeLog = colliderObj.GetComponentInParent<TreeLog>();
                    MineRock mineRock = colliderObj.GetComponentInParent<MineRock>();
                    MineRock5 mineRock5 = colliderObj.GetComponentInParent<MineRock5>();
                    Destructible destructible = colliderObj.GetComponentInParent<Destructible>();
                    Pickable pickable = colliderObj.GetComponentInParent<Pickable>();
                    PickableItem pickableItem = colliderObj.GetComponentInParent<PickableItem>();
                    Plant plant = colliderObj.GetComponentInParent<Plant>();
                    DropOnDestroyed dropDest = colliderObj.GetComponentInParent<DropOnDestroyed>();

                    if (treeBase == null && treeLog == null && mineRock == null && mineRock5 == null &&
                        destructible == null && pickable == null && pickableItem == null && plant == null &&
                        dropDest == null)
                    {
                        // A collider with none of the nine component types is not clearable and is
                        // ignored.
                        continue;
                    }

                    // ---- Skip character-type destructibles ----
                    if (destructible != null && destructible.m_destructibleType == DestructibleType.Character)
                    {
                        // Character-type destructibles are skipped even though they passed the
                        // component filter.
                        continue;
                    }

                    // ---- Duplicate Resource Drops ----
                    // Some rock models (like MineRock5 stalagmites) have multiple RayMask colliders attached to them.
                    // This leads to OverlapCapsuleNonAlloc returning multiple colliders for the same object.
                    // By normalizing all detected components to their parent ZNetView object's GameObject,
                    // we ensure that each unique rock/prefab is only processed and destroyed ONCE.
                    ZNetView colliderNview = colliderObj.GetComponentInParent<ZNetView>();
                    GameObject targetObj = colliderNview != null ? colliderNview.gameObject :
                                           treeBase != null ? treeBase.gameObject :
                                           treeLog != null ? treeLog.gameObject :
                                           mineRock != null ? mineRock.gameObject :
                                           mineRock5 != null ? mineRock5.gameObject :
                                           destructible != null ? destructible.gameObject :
                                           dropDest != null ? dropDest.gameObject :
                                           pickable != null ? pickable.gameObject :
                                           pickableItem != null ? pickableItem.gameObject :
                                           plant != null ? plant.gameObject :
                                           colliderObj;

                    // HashSet.Add returns false for a target already present, so a rock with
                    // several colliders is counted, charged and destroyed only once.
                    if (!objectsToDestroy.Add(targetObj)) continue;

                    // ---- Calculate Target Position safely even for dead entities/null NViews ----
                    Vector3 targetPos;
                    // The buffer widens the allowed distance for objects whose pivot sits just
                    // outside the brush. For a tree 4.2 m from the center and radius 4, the limit
                    // is 4 + 0.35 = 4.35, so the tree is cleared.
                    float objRadiusBuffer = 0f;

                    // The order of these branches decides which position counts when an object
                    // carries several components. Trees and plants use their pivot.
                    if (treeBase != null)
                    {
                        targetPos = treeBase.transform.position;
                        objRadiusBuffer = 0.35f;
                    }
                    else if (plant != null)
                    {
                        targetPos = plant.transform.position;
                    }
                    else if (destructible != null && (destructible.name.ToLowerInvariant().Contains("stump") || destructible.name.ToLowerInvariant().Contains("bush")))
                    {
                        // Only destructibles named as stumps or bushes use their own transform
                        // here. Other destructibles fall through to the pickable, drop, log or
                        // bounds branches.
                        targetPos = destructible.transform.position;
                    }
                    else if (pickable != null)
                    {
                        targetPos = pickable.transform.position;
                    }
                    else if (pickableItem != null)
                    {
                        targetPos = pickableItem.transform.position;
                    }
                    else if (dropDest != null)
                    {
                        targetPos = dropDest.transform.position;
                    }
                    else if (treeLog != null)
                    {
                        // Logs are measured at the collider point nearest the center, so a long
                        // log whose pivot lies outside the brush can still qualify.
                        Vector3 closest = c.ClosestPoint(center);
                        // Prevent falling logs or branches high above the player from being harvested
                        if (Mathf.Abs(closest.y - center.y) > 3.0f)
                        {
                            continue;
                        }
                        targetPos = closest;
                    }
                    else
                    {
                        // Everything else uses its collider's bounds center, and the buffer grows
                        // with the smaller horizontal half-size. With extents x 3 and z 2,
                        // minExtent is 2, which is above 1.5, so the buffer is min(0.7, 0.8) =
                        // 0.7. With extents of 4 or more it caps at 0.8; small objects get 0.25.
                        Vector3 boundsCenter = c.bounds.center;
                        float minExtent = Mathf.Min(c.bounds.extents.x, c.bounds.extents.z);
                        if (minExtent > 1.5f)
                        {
                            targetPos = boundsCenter; // It's a massive rock/cliff, use the exact center!
                            objRadiusBuffer = Mathf.Min(minExtent * 0.35f, 0.8f);
                        }
                        else
                        {
                            targetPos = boundsCenter;
                            objRadiusBuffer = 0.25f;
                        }
                    }

                    // ---- Horizontal Radius / Brush Shape Filter ----
                    float dx = targetPos.x - center.x;
                    float dz = targetPos.z - center.z;
                    // Both shape tests compare against the brush radius plus the object's buffer.
                    float effectiveDist = radius + objRadiusBuffer;

                    if (isSquare)
                    {
                        // The offset is rotated into brush space and each local axis is compared
                        // with effectiveDist. With the brush turned 45° and an offset of (3, 0,
                        // 3), one local axis measures about 4.24, so the object is rejected at
                        // radius 4.
                        Vector3 localOffset = invRot * new Vector3(dx, 0f, dz);
                        if (Mathf.Abs(localOffset.x) > effectiveDist || Mathf.Abs(localOffset.z) > effectiveDist) continue;
                    }
                    else
                    {
                        // The circle test compares squared distances. An offset of (3, 3) gives
                        // 18, which is above 16 for radius 4, so it is rejected here, although an
                        // unrotated square would accept it.
                        if (dx * dx + dz * dz > effectiveDist * effectiveDist) continue;
                    }

                    // ---- Filter for clearable vegetation and debris ----
                    Piece piecePlaced = targetObj.GetComponent<Piece>() ?? colliderObj.GetComponentInParent<Piece>();
                    // Anything placed by a player or carrying a nonzero creator id is never
                    // cleared. The Piece is looked up on the target first, then in the collider's
                    // parents.
                    if (piecePlaced != null && (piecePlaced.IsPlacedByPlayer() || piecePlaced.m_creator != 0))
                    {
                        continue;
                    }

                    // Only the target object itself is checked for these structure components, not
                    // its parents or children.
                    bool isProtectedStructure = targetObj.GetComponent<Bed>() != null ||
                                               targetObj.GetComponent<Container>() != null ||
                                               targetObj.GetComponent<CraftingStation>() != null ||
                                               targetObj.GetComponent<Door>() != null ||
                                               targetObj.GetComponent<Ship>() != null ||
                                               targetObj.GetComponent<Fireplace>() != null ||
                                               targetObj.GetComponent<Chair>() != null ||
                                               targetObj.GetComponent<ItemStand>() != null;

                    if (isProtectedStructure) continue;

                    // Objects with WearNTear or ItemDrop on the target are also left alone.
                    bool isPlayerBuiltOrDynamic = targetObj.GetComponent<WearNTear>() != null || targetObj.GetComponent<ItemDrop>() != null;
                    if (isPlayerBuiltOrDynamic) continue;

                    // Classification falls back to name substrings when no tree or rock component
                    // is present. One object can match both the tree and rock categories.
                    string lowerNames = targetObj.name.ToLowerInvariant();
                    bool isTreeVeg = treeBase != null || treeLog != null || lowerNames.Contains("tree") || lowerNames.Contains("log") || lowerNames.Contains("stump") || (plant != null && lowerNames.Contains("sapling"));
                    bool isRockVeg = mineRock != null || mineRock5 != null || lowerNames.Contains("rock") || lowerNames.Contains("stone") || lowerNames.Contains("copper") || lowerNames.Contains("tin") || lowerNames.Contains("iron");

                    // ---- Tool Validation in Balanced Survival ----
                    if (useResources && _requireToolsForDebris.Value)
                    {
                        // Trees need an axe and rocks a pickaxe, and the tree test runs first. A
                        // skipped object is counted for the message and costs nothing.
                        if (isTreeVeg && !hasAxe)
                        {
                            treesSkipped++;
                            continue;
                        }
                        if (isRockVeg && !hasPickaxe)
                        {
                            rocksSkipped++;
                            continue;
                        }
                    }

                    // ---- Handle Stamina & Durability consumption inside Survival mode ----
                    if (useResources)
                    {
                        // Trees and rocks cost the configured stamina and durability level. Any
                        // other debris costs a flat 2 stamina and 0.2 durability.
                        float cost = (isTreeVeg || isRockVeg) ? _staminaPerDebris.Value : 2.0f;
                        float durabilityCost = (isTreeVeg || isRockVeg) ? _durabilityCostLevel.Value : 0.2f;

                        // When stamina falls short the loop ends at once. Objects already cleared
                        // stay cleared, the remaining colliders are not examined, and their skip
                        // counts are never added.
                        if (!player.HaveStamina(cost))
                        {
                            exhausted = true;
                            break;
                        }
                        player.UseStamina(cost);
                        DrainToolDurability(player, durabilityCost);
                    }

                    // Each cleared object adds to exactly one counter, and tree takes precedence
                    // over rock.
                    if (isTreeVeg) treesDestroyed++;
                    else if (isRockVeg) rocksDestroyed++;
                    else debrisDestroyed++;

                    // ---- Spawn drops/resources for the destroyed object if enabled ----
                    bool willDrop = pickable != null && GetPlantPieceByGrownName(player).ContainsKey(Utils.GetPrefabName(targetObj.name));
                    if (_dropResourcesOnClear.Value || willDrop)
                    {
                        SpawnDropsForObject(targetObj, treeBase, treeLog, mineRock, mineRock5, destructible, pickable);
                    }

                    // ---- Object Destruction & Particle Effects ----
                    Vector3 objPos = targetObj.transform.position;
                    // The position and rotation are read before destruction so the effect can play
                    // where the object stood.
                    Quaternion objRot = targetObj.transform.rotation;

                    // At most one destroyed-effect plays, chosen in the order tree, log, rock,
                    // rock5, destructible. Pickables, plants and drop-only objects play none here.
                    if (treeBase?.m_destroyedEffect != null)
                    {
                        treeBase.m_destroyedEffect.Create(objPos, objRot, null, 1f, -1);
                    }
                    else if (treeLog?.m_destroyedEffect != null)
                    {
                        treeLog.m_destroyedEffect.Create(objPos, objRot, null, 1f, -1);
                    }
                    else if (mineRock?.m_destroyedEffect != null)
                    {
                        mineRock.m_destroyedEffect.Create(objPos, objRot, null, 1f, -1);
                    }
                    else if (mineRock5?.m_destroyedEffect != null)
                    {
                        mineRock5.m_destroyedEffect.Create(objPos, objRot, null, 1f, -1);
                    }
                    else if (destructible?.m_destroyedEffect != null)
                    {
                        destructible.m_destroyedEffect.Create(objPos, objRot, null, 1f, -1);
                    }

                    // ---- Unified Safe Destroy Execution ----
                    if (colliderNview != null && colliderNview.IsValid())
                    {
                        // The local client takes ownership of a valid network view before
                        // destroying it. It then destroys through the scene when one exists, and
                        // otherwise through the view itself.
                        if (!colliderNview.IsOwner()) colliderNview.ClaimOwnership();
                        if (ZNetScene.instance != null)
                        {
                            ZNetScene.instance.Destroy(targetObj);
                        }
                        else
                        {
                            colliderNview.Destroy();
                        }
                    }
                    else if (ZNetScene.instance != null)
                    {
                        // A target without a valid network view still goes through the scene when
                        // one exists. Plain Unity destruction is used only when there is no scene.
                        ZNetScene.instance.Destroy(targetObj);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(targetObj);
                    }
                }
            }
            finally
            {
                // Every filled slot is cleared, even after a break or an exception, so the static
                // buffer keeps no collider references between calls.
                for (int i = 0; i < colliderCount; i++) _debrisColliderBuffer[i] = null;
            }

            // ---- Reset Valheim Clutter/Grass Meshes ----
            if (ClutterSystem.instance != null)
            {
                // Grass reset runs even when nothing was cleared. A square brush resets a circle
                // of 1.15 × radius, for example 4.6 m for a 4 m brush, while a round brush resets
                // exactly its radius.
                float resetRadius = isSquare ? radius * 1.15f : radius;
                ClutterSystem.instance.ResetGrass(center, resetRadius);
            }

            // ---- Play Placement Particles ----
            if (_playEffects.Value && piece != null && piece.m_placeEffect != null)
            {
                // The placement effect plays at the center whatever the clearing result was.
                piece.m_placeEffect.Create(center, Quaternion.identity, null, 1f, -1);
            }

            // ---- Feedback Messages ----
            if (treesDestroyed + rocksDestroyed + debrisDestroyed > 0)
            {
                // The plural "s" is added only when a count is above one. Below, the exhaustion
                // note takes precedence over the missing-tool note.
                var notesList = new System.Collections.Generic.List<string>(3);
                if (treesDestroyed > 0) notesList.Add($"<b>{treesDestroyed}</b> tree{(treesDestroyed > 1 ? "s" : "")}");
                if (rocksDestroyed > 0) notesList.Add($"<b>{rocksDestroyed}</b> rock{(rocksDestroyed > 1 ? "s" : "")}");
                if (debrisDestroyed > 0) notesList.Add($"<b>{debrisDestroyed}</b> debris");

                string note = $"<color=#88FF88>[SmarterHoe]</color> Cleared {string.Join(", ", notesList)} in radius!";
                if (exhausted) note += " <color=#FFCC88>(Exhausted - stamina ran out!)</color>";
                else if (treesSkipped > 0 || rocksSkipped > 0) note += " <color=#FFCC88>(Axe/Pickaxe needed for remainder)</color>";

                ShowHudNotice(note);
            }
            else if (treesSkipped > 0 || rocksSkipped > 0)
            {
                // Reached only when nothing was cleared but at least one tree or rock was skipped
                // for lack of a tool.
                ShowHudNotice("<color=#FFCC88>[SmarterHoe]</color> Cannot clear: Need an <b>Axe</b> for trees and a <b>Pickaxe</b> for rocks in Survival mode!");
            }
            else
            {
                // Also reached when stamina ran out before the first object was cleared and
                // nothing had been skipped.
                ShowHudNotice("<color=#FFDD88>[SmarterHoe]</color> No vegetation or debris found in radius.");
            }

            // One summary line per call, including the skip counts and the exhaustion flag.
            LogDebugAction($"ExecuteClearDebris: Finished at {center:F1}. Cleared: {treesDestroyed} trees, {rocksDestroyed} rocks, {debrisDestroyed} debris. Skipped: {treesSkipped} trees, {rocksSkipped} rocks. Exhausted={exhausted}, DropResources={_dropResourcesOnClear.Value}");
        }

        // ------------------------------------------------------------------
        // Ward Lava Quenching Action
        // ------------------------------------------------------------------
        public static void ExecuteQuenchLava(Vector3 center, Piece piece, Quaternion? rotation = null)
        {
            // Without a local player the quench does nothing.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // ---- Ward Protection Check ----
            if (!WardProtectionManager.CheckAccess(player, center, BrushRadius))
            {
                // The ward check uses BrushRadius directly, not the wider square search radius
                // used below.
                player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                LogDebugAction($"ExecuteQuenchLava: Blocked by ward protection at {center:F1}");
                return;
            }

            bool useResources = CostMode == ResourceCostMode.BalancedSurvival && !player.NoCostCheat();
            
            if (useResources && !IsToolUsable(player)) return;

            // Stamina scales with radius relative to 3.4 and is clamped to 5..25; a level of 10 at
            // radius 6.8 costs 20. Material cost grows with the square of that ratio, with a
            // minimum of 1. Radius 6.8 needs 4, and radius 1.7 rounds 0.25 down to 0, which
            // becomes 1.
            float staminaCost = Mathf.Clamp(_staminaCostLevel.Value * (BrushRadius / 3.4f), 5f, 25f);
            int materialCost = Mathf.Max(1, Mathf.RoundToInt(BrushRadius / 3.4f * (BrushRadius / 3.4f)));

            // Cost/Stamina Check
            bool useGrausten = false;
            if (useResources)
            {
                // These checks only make sure the action is affordable. Nothing is spent until
                // after the terrain edit, and then only if a vertex changed.
                if (!player.HaveStamina(staminaCost))
                {
                    Hud.instance?.StaminaBarEmptyFlash();
                    player.Message(MessageHud.MessageType.Center, "$hud_nostamina");
                    return;
                }

                if (_requireCraftingStation.Value)
                {
                    // The workbench requirement applies only in survival with that setting on.
                    if (!CheckCraftingStationInRange(center, "piece_workbench", player)) return;
                }

                // Grausten is preferred. It is counted through the nearby-chests helper when chest
                // pulling is on, otherwise from the inventory alone; a null inventory counts as 0.
                int graustenCount = PullSeedsFromNearbyChests ? NearbyChestsCompat.CountTotalSeeds(player, "$item_grausten", "Grausten", materialCost) : player.GetInventory()?.CountItems("$item_grausten") ?? 0;

                if (graustenCount >= materialCost)
                {
                    useGrausten = true;
                }
                else
                {
                    // Stone is counted only when grausten falls short, and the two are never
                    // mixed. Needing 4 with 3 grausten and 2 stone fails even though 5 are
                    // available in total.
                    int stoneCount = PullSeedsFromNearbyChests ? NearbyChestsCompat.CountTotalSeeds(player, "$item_stone", "Stone", materialCost) : player.GetInventory()?.CountItems("$item_stone") ?? 0;
                    if (stoneCount < materialCost)
                    {
                        ShowHudNotice($"<color=#FF5555>[SmarterHoe]</color> <b>Not enough stone or grausten!</b> Need {materialCost} (have {graustenCount} grausten, {stoneCount} stone).");
                        return;
                    }
                }
            }

            bool isSquare = BrushShape == BrushShape.Square;
            Quaternion brushRot = rotation ?? (player.m_placementGhost != null ? player.m_placementGhost.transform.rotation : Quaternion.identity);
            Quaternion invRot = Quaternion.Inverse(brushRot);

            // A square brush searches 1.45 × radius so that its rotated corners, about 1.414 ×
            // radius away, stay inside the search box.
            float searchRadius = isSquare ? BrushRadius * 1.45f : BrushRadius;
            float rSqr = BrushRadius * BrushRadius;

            // The shared heightmap list is cleared before FindHeightmap fills it, with a 4 m
            // margin beyond the search radius.
            _cachedHeightmapList.Clear();
            Heightmap.FindHeightmap(center, searchRadius + 4.0f, _cachedHeightmapList);

            // During a continuous sweep the existing undo operation is extended. A new operation
            // is begun, named after the piece or "Quench Lava", only outside a sweep, and only
            // that case ends it below.
            bool inSweep = SmarterHoe.Undo.UndoManager.IsContinuousSweepActive;
            if (!inSweep)
            {
                SmarterHoe.Undo.UndoManager.BeginOperation(piece != null && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : "Quench Lava", center, searchRadius);
            }
            else
            {
                SmarterHoe.Undo.UndoManager.ExtendContinuousOperation(center, searchRadius);
            }
            int vertsChanged = 0;
            int heightmapsChanged = 0;

            foreach (Heightmap hm in _cachedHeightmapList)
            {
                if (hm == null) continue;

                // Make sure an existing terrain compiler is initialized and loaded
                var hmCompiler = TerrainComp.FindTerrainCompiler(hm.transform.position);
                if (hmCompiler != null)
                {
                    // The compiler is initialized and loaded before its paint mask is read below.
                    if (!hmCompiler.m_initialized) hmCompiler.Initialize();
                    if (hmCompiler.m_nview != null && hmCompiler.m_nview.IsValid()) hmCompiler.CheckLoad();
                }

                // Each row has width + 1 vertices, so a vertex's index is z × columns + x. The
                // grid is centered on the transform, placing vertex x at hmPos.x + (x − halfW) ×
                // scale; with width 64 and scale 1, vertex 0 sits 32 m west of the pivot.
                int width = hm.m_width;
                int columns = width + 1;
                float scale = hm.m_scale;
                int halfW = width / 2;
                Vector3 hmPos = hm.transform.position;

                float searchMinX = center.x - searchRadius;
                float searchMaxX = center.x + searchRadius;
                float searchMinZ = center.z - searchRadius;
                float searchMaxZ = center.z + searchRadius;

                // Heightmaps whose extent does not overlap the search box are skipped entirely.
                if (searchMaxX < hmPos.x - halfW * scale || searchMinX > hmPos.x + halfW * scale ||
                    searchMaxZ < hmPos.z - halfW * scale || searchMinZ > hmPos.z + halfW * scale)
                {
                    continue;
                }

                // World bounds become vertex indices with one spare vertex on each side, clamped
                // to 0..width. With hmPos.x 0, scale 1, halfW 32 and a search from −5 to 5, the x
                // range is 26 to 39.
                int localMinX = Mathf.Clamp(Mathf.FloorToInt((searchMinX - hmPos.x) / scale + 0.5f) + halfW - 1, 0, width);
                int localMaxX = Mathf.Clamp(Mathf.CeilToInt((searchMaxX - hmPos.x) / scale + 0.5f) + halfW + 1, 0, width);
                int localMinZ = Mathf.Clamp(Mathf.FloorToInt((searchMinZ - hmPos.z) / scale + 0.5f) + halfW - 1, 0, width);
                int localMaxZ = Mathf.Clamp(Mathf.CeilToInt((searchMaxZ - hmPos.z) / scale + 0.5f) + halfW + 1, 0, width);

                bool modifiedThisMap = false;

                for (int z = localMinZ; z <= localMaxZ; z++)
                {
                    float wZ = hmPos.z + (z - halfW) * scale;
                    float oZ = wZ - center.z;

                    for (int x = localMinX; x <= localMaxX; x++)
                    {
                        float wX = hmPos.x + (x - halfW) * scale;
                        float oX = wX - center.x;

                        // The same shape tests as the debris clear, but against BrushRadius alone,
                        // with no per-object buffer.
                        if (isSquare)
                        {
                            Vector3 localOffset = invRot * new Vector3(oX, 0f, oZ);
                            if (Mathf.Abs(localOffset.x) > BrushRadius || Mathf.Abs(localOffset.z) > BrushRadius) continue;
                        }
                        else
                        {
                            if (((oX * oX) + (oZ * oZ)) > rSqr) continue;
                        }

                        int idx = z * columns + x;
                        Color currentMask;

                        // The mask is read from the compiler's paint mask if present, else from
                        // the heightmap's base mask. A vertex with neither is skipped.
                        if (hmCompiler != null && hmCompiler.m_paintMask != null && idx >= 0 && idx < hmCompiler.m_paintMask.Length)
                        {
                            currentMask = hmCompiler.m_paintMask[idx];
                        }
                        else if (hm.m_buildData != null && hm.m_buildData.m_baseMask != null && idx >= 0 && idx < hm.m_buildData.m_baseMask.Length)
                        {
                            currentMask = hm.m_buildData.m_baseMask[idx];
                        }
                        else
                        {
                            continue;
                        }

                        Vector3 worldPos = new Vector3(wX, hmPos.y, wZ);
                        // Only Ashlands vertices with mask alpha above 0.05 are changed.
                        if (hm.GetBiome(worldPos) == Heightmap.Biome.AshLands && currentMask.a > 0.05f)
                        {
                            if (hmCompiler == null)
                            {
                                hmCompiler = hm.GetAndCreateTerrainCompiler();
                                // If no compiler can be created, the rest of this row is skipped
                                // and the next row tries again.
                                if (hmCompiler == null) break;
                                PrepareTerrainCompForWrite(hmCompiler);
                            }
                            else if (!modifiedThisMap)
                            {
                                // Preparation runs before the first write to each heightmap. It
                                // can repeat while no vertex of that map has yet been written.
                                PrepareTerrainCompForWrite(hmCompiler);
                            }

                            if (hmCompiler.m_paintMask != null && idx >= 0 && idx < hmCompiler.m_paintMask.Length)
                            {
                                // The value is read again from the compiler's mask because the
                                // first read may have come from the base mask.
                                currentMask = hmCompiler.m_paintMask[idx];
                                currentMask.a = 0f; // Set lava blend to 0%
                                // A vertex whose colour channels are all near zero gets the dirt
                                // colour, so it does not end with all four channels at zero.
                                if (currentMask.r < 0.01f && currentMask.g < 0.01f && currentMask.b < 0.01f)
                                {
                                    currentMask.r = Heightmap.m_paintMaskDirt.r;
                                    currentMask.g = Heightmap.m_paintMaskDirt.g;
                                    currentMask.b = Heightmap.m_paintMaskDirt.b;
                                }
                                hmCompiler.m_paintMask[idx] = currentMask;

                                if (hmCompiler.m_modifiedPaint != null && idx < hmCompiler.m_modifiedPaint.Length)
                                {
                                    // The paint flag marks this vertex as modified next to its new
                                    // value.
                                    hmCompiler.m_modifiedPaint[idx] = true;
                                }
                                vertsChanged++;
                                modifiedThisMap = true;
                            }
                        }
                    }
                    if (hmCompiler == null && modifiedThisMap) break;
                }

                if (modifiedThisMap && hmCompiler != null)
                {
                    // Each changed heightmap records one more operation and this brush's point and
                    // radius. It is then saved and synced and poked.
                    heightmapsChanged++;
                    hmCompiler.m_operations++;
                    hmCompiler.m_lastOpPoint = center;
                    hmCompiler.m_lastOpRadius = searchRadius;

                    SaveAndSyncTerrainComp(hmCompiler);
                    hm.Poke();
                }
            }

            // The operation is ended only when this call began it, so a sweep stays open across
            // calls.
            if (!inSweep)
            {
                SmarterHoe.Undo.UndoManager.EndOperation();
            }

            // ---- Play Placement Particles ----
            if (_playEffects.Value && piece != null && piece.m_placeEffect != null)
            {
                piece.m_placeEffect.Create(center, Quaternion.identity, null, 1f, -1);
            }

            if (useResources)
            {
                // Materials, stamina and 1.0 durability are charged only after at least one vertex
                // changed; a miss costs nothing.
                if (vertsChanged > 0)
                {
                    // Subtract consumables
                    string typeName = useGrausten ? "Grausten" : "Stone";
                    string itemKey = useGrausten ? "$item_grausten" : "$item_stone";

                    if (PullSeedsFromNearbyChests)
                    {
                        // The helper removes materialCost items and reports how many came from the
                        // inventory and how many from chests.
                        SmarterHoe.Compatibility.NearbyChestsCompat.PullSeeds(player, itemKey, typeName, materialCost, out int pulledInv, out int pulledChests);
                        if (pulledChests > 0)
                        {
                            ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> Quenched Lava (Used <b>{materialCost} {typeName}</b>: {pulledInv} inv, {pulledChests} chests)");
                        }
                        else
                        {
                            ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> Quenched Lava (Used <b>{materialCost} {typeName}</b>)");
                        }
                    }
                    else
                    {
                        // Without chest pulling, the items come only from the player's inventory.
                        player.GetInventory()?.RemoveItem(itemKey, materialCost);
                        ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> Quenched Lava (Used <b>{materialCost} {typeName}</b>)");
                    }

                    player.UseStamina(staminaCost);
                    DrainToolDurability(player, 1.0f);
                }
                else
                {
                    ShowHudNotice("<color=#FFDD88>[SmarterHoe]</color> No molten lava found in brush radius.");
                }
            }
            else
            {
                // Without costs, the notice reports how many vertices were changed.
                if (vertsChanged > 0)
                {
                    ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> <b>Lava Quenched!</b> ({vertsChanged} vertices solidified into crust)");
                }
                else
                {
                    ShowHudNotice("<color=#FFDD88>[SmarterHoe]</color> No molten lava found in brush radius.");
                }
            }
        }

        /// <summary>
        /// Each non-null prefab in the list is instantiated near the point with a random offset and
        /// an upward push. A null or empty list does nothing.
        /// </summary>
        private static void SpawnDropList(System.Collections.Generic.List<GameObject> drops, Vector3 centerPos)
        {
            if (drops == null || drops.Count == 0) return;

            // Cache terrain ground height once instead of calling it per-drop in the loop
            float groundY = centerPos.y;
            // Ground height is read once for all drops. Without a zone system it stays at the
            // center's own height.
            if (ZoneSystem.instance != null)
            {
                groundY = ZoneSystem.instance.GetGroundHeight(centerPos);
            }

            for (int i = 0; i < drops.Count; i++)
            {
                GameObject dropPref = drops[i];
                if (dropPref == null) continue;

                Vector2 offsetXZ = UnityEngine.Random.insideUnitCircle * 0.75f;
                // Drops land within 0.75 m horizontally, at the higher of 0.3 m above the center
                // or 0.25 m above ground. With a center at y 10 and ground at 12, they spawn at
                // 12.25.
                Vector3 spawnPos = new Vector3(centerPos.x + offsetXZ.x, Mathf.Max(centerPos.y + 0.3f, groundY + 0.25f), centerPos.z + offsetXZ.y);
                // The integer overload excludes its upper bound, giving whole-degree yaw angles
                // from 0 to 359.
                Quaternion spawnRot = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);

                GameObject spawnedDrop = UnityEngine.Object.Instantiate(dropPref, spawnPos, spawnRot);

                // Initialize ItemDrop properties so value/type are updated
                ItemDrop.OnCreateNew(spawnedDrop, false);

                Rigidbody rb = spawnedDrop.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Each drop gets 1.5 to 3.5 upward speed plus 1.5 times its own horizontal
                    // offset, so it flies outward in the direction it was placed.
                    rb.linearVelocity = UnityEngine.Vector3.up * UnityEngine.Random.Range(1.5f, 3.5f) + new UnityEngine.Vector3(offsetXZ.x, 0f, offsetXZ.y) * 1.5f;
                }
            }
        }
    }
}
