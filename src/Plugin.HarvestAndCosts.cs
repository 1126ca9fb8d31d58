/*
 * Harvests ripe pickables and loose items in a sphere around the player's hover or aim point,
 * then, after a short delay, sweeps nearby item drops into the inventory and replants harvested
 * crops while deducting seeds. Replanting groups spots by crop, plants as many as the available
 * seeds allow, registers each batch with the undo manager, and in balanced survival mode charges
 * stamina and tool durability. Stone costs for terrain levelling, raising and paving are estimated
 * from heightmap samples or brush area. Piece requirement amounts are rewritten live, with
 * originals saved per piece so they can be restored and later cleared.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SmarterHoe
{
    public partial class Plugin : BaseUnityPlugin
    {
        public static void ExecuteAreaHarvest(Player player)
        {
            // A missing, dead or cutscene-bound player gets no harvest at all.
            if (player == null || player.IsDead() || player.InCutscene()) return;

            if (player.m_hovering != null)
            {
                // When the hovered object belongs to a container, door, bed, crafting station or
                // sign, the whole harvest is skipped, even if pickables lie within the radius.
                if (player.m_hovering.GetComponentInParent<Container>() != null ||
                    player.m_hovering.GetComponentInParent<Door>() != null ||
                    player.m_hovering.GetComponentInParent<Bed>() != null ||
                    player.m_hovering.GetComponentInParent<CraftingStation>() != null ||
                    player.m_hovering.GetComponentInParent<Sign>() != null)
                {
                    return;
                }
            }

            float radius = AreaHarvestRadius;
            Vector3 center = player.transform.position;

            // The centre is chosen in priority order. A hovered pickable or dropped item supplies
            // its own position. Otherwise a camera ray of up to 15 m is used, but only when its
            // hit lies within m_maxPlaceDistance + 5 of the player; with a max place distance of
            // 8, a hit 14 m away is rejected. If neither applies, the centre stays at the player's
            // feet.
            if (player.m_hovering != null)
            {
                Pickable hoveringPickable = player.m_hovering.GetComponentInParent<Pickable>();
                PickableItem hoveringItem = player.m_hovering.GetComponentInParent<PickableItem>();
                if (hoveringPickable != null || hoveringItem != null)
                {
                    center = player.m_hovering.transform.position;
                }
                else if (GameCamera.instance != null)
                {
                    if (Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out RaycastHit hit, 15f, LayerMask.GetMask("terrain", "piece", "Default", "static_solid")))
                    {
                        if (Vector3.Distance(player.transform.position, hit.point) <= player.m_maxPlaceDistance + 5f)
                        {
                            center = hit.point;
                        }
                    }
                }
            }
            else if (GameCamera.instance != null)
            {
                if (Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out RaycastHit hit, 15f, LayerMask.GetMask("terrain", "piece", "Default", "static_solid")))
                {
                    if (Vector3.Distance(player.transform.position, hit.point) <= player.m_maxPlaceDistance + 5f)
                    {
                        center = hit.point;
                    }
                }
            }

            var plantMap = GetPlantPieceByGrownName(player);
            List<ReplantSpot> toReplant = new List<ReplantSpot>();

            // Ward access is checked for the chosen centre before any physics query, so a blocked
            // area shows the private-zone message and nothing is touched.
            if (!SmarterHoe.Protection.WardProtectionManager.CheckAccess(player, center, radius, true))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_privatezone", 0, null);
                LogDebugAction($"ExecuteAreaHarvest: Blocked by ward protection at {center:F1} (radius={radius:F1}m)");
                return;
            }

            int mask = HarvestMask;
            // The overlap results go into a shared preallocated buffer, and only the first count
            // entries are valid for this query.
            int count = Physics.OverlapSphereNonAlloc(center, radius, _harvestColliderBuffer, mask);

            // Sets are used because several colliders of one object resolve to the same parent
            // component. The replant spot is recorded only when Add succeeds, so each plant yields
            // at most one spot.
            HashSet<Pickable> pickablesToHarvest = new HashSet<Pickable>();
            HashSet<PickableItem> dropsToCollect = new HashSet<PickableItem>();

            for (int i = 0; i < count; i++)
            {
                Collider col = _harvestColliderBuffer[i];
                if (col == null) continue;

                Pickable pickable = col.GetComponentInParent<Pickable>();
                // Anything without a pickable, or with a pickable that cannot be picked right now,
                // falls through to the dropped-item check below.
                if (pickable != null && pickable.CanBePicked() && !pickable.m_picked)
                {
                    string grownName = Utils.GetPrefabName(pickable.gameObject.name);
                    bool isPlant = plantMap.ContainsKey(grownName);
                    if (PassesHarvestFilter(grownName, isPlant))
                    {
                        if (pickablesToHarvest.Add(pickable))
                        {
                            if (isPlant)
                            {
                                toReplant.Add(new ReplantSpot
                                {
                                    Position = pickable.transform.position,
                                    Rotation = pickable.transform.rotation,
                                    GrownName = grownName
                                });
                            }
                        }
                    }
                }
                else
                {
                    PickableItem droppedItem = col.GetComponentInParent<PickableItem>();
                    if (droppedItem != null && !droppedItem.m_picked)
                    {
                        // Loose items are gathered only when no harvest filter is selected, that
                        // is, when the filter index is zero or below.
                        if (HarvestFilterIndex <= 0)
                        {
                            dropsToCollect.Add(droppedItem);
                        }
                    }
                }
            }

            // Clearing the used slots removes collider references from the shared buffer before
            // the second query reuses it.
            Array.Clear(_harvestColliderBuffer, 0, count);

            // If the centre is more than 0.5 m from the player, a second sphere around the player
            // is scanned and merged into the same sets, so overlapping objects are still counted
            // once. When the ward check at the player's position fails, this pass is skipped
            // silently and the centre results are kept.
            if (Vector3.Distance(center, player.transform.position) > 0.5f)
            {
                if (SmarterHoe.Protection.WardProtectionManager.CheckAccess(player, player.transform.position, radius, false))
                {
                    int count2 = Physics.OverlapSphereNonAlloc(player.transform.position, radius, _harvestColliderBuffer, mask);
                    for (int i = 0; i < count2; i++)
                    {
                        Collider col = _harvestColliderBuffer[i];
                        if (col == null) continue;

                        Pickable pickable = col.GetComponentInParent<Pickable>();
                        if (pickable != null && pickable.CanBePicked() && !pickable.m_picked)
                        {
                            string grownName = Utils.GetPrefabName(pickable.gameObject.name);
                            bool isPlant = plantMap.ContainsKey(grownName);
                            if (PassesHarvestFilter(grownName, isPlant))
                            {
                                if (pickablesToHarvest.Add(pickable))
                                {
                                    if (isPlant)
                                    {
                                        toReplant.Add(new ReplantSpot
                                        {
                                            Position = pickable.transform.position,
                                            Rotation = pickable.transform.rotation,
                                            GrownName = grownName
                                        });
                                    }
                                }
                            }
                        }
                        else
                        {
                            PickableItem droppedItem = col.GetComponentInParent<PickableItem>();
                            if (droppedItem != null && !droppedItem.m_picked)
                            {
                                if (HarvestFilterIndex <= 0)
                                {
                                    dropsToCollect.Add(droppedItem);
                                }
                            }
                        }
                    }
                    Array.Clear(_harvestColliderBuffer, 0, count2);
                }
            }

            // With nothing found, the method returns without an animation, a notice or the
            // follow-up coroutine.
            if (pickablesToHarvest.Count == 0 && dropsToCollect.Count == 0)
            {
                return;
            }

            int harvestedCount = 0;
            // Each entry is re-checked right before Interact. harvestedCount counts successful
            // Interact calls, not the number of items they produce.
            foreach (Pickable pickable in pickablesToHarvest)
            {
                if (pickable != null && pickable.CanBePicked() && !pickable.m_picked)
                {
                    pickable.Interact(player, false, false);
                    harvestedCount++;
                }
            }

            foreach (PickableItem droppedItem in dropsToCollect)
            {
                if (droppedItem != null && !droppedItem.m_picked)
                {
                    droppedItem.Interact(player, false, false);
                    harvestedCount++;
                }
            }

            if (harvestedCount > 0)
            {
                player.m_zanim.SetTrigger("interact");
                string filterLabel = HarvestFilterIndex > 0 ? " (" + CurrentHarvestFilterLabel() + ")" : "";
                ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> Area Harvest: <b>{harvestedCount} items harvested</b>{filterLabel}");
                LogDebugAction($"AreaHarvest: Harvested {harvestedCount} items in {radius:F1}m radius (Center: {center:F1}). Filter: {CurrentHarvestFilterLabel()}. Replant candidates: {toReplant.Count}");
                
                // The follow-up work runs as a coroutine hosted on the plugin instance. If
                // Instance is null, drops are not collected and crops are not replanted.
                if (AreaHarvestAutoPickup || (HarvestReplantEnabled && toReplant.Count > 0))
                {
                    if (Instance != null)
                    {
                        Instance.StartCoroutine(CollectHarvestDrops(player, center, radius, toReplant));
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the harvest: optionally pulls item drops near the centre and the player into
        /// the inventory, then replants the recorded spots. Both config flags are read again here,
        /// after the delay.
        /// </summary>
        private static IEnumerator CollectHarvestDrops(Player player, Vector3 center, float radius, List<ReplantSpot> replantSpots)
        {
            // The 0.12 s wait moves the drop scan out of the frame in which Interact ran.
            yield return new WaitForSeconds(0.12f);

            // If the player has died or gone away during the wait, neither pickup nor replanting
            // happens.
            if (player == null || player.IsDead())
            {
                yield break;
            }

            if (AreaHarvestAutoPickup)
            {
                int itemMask = ItemMask;

                // 1. Collect items from center radius
                int count1 = Physics.OverlapSphereNonAlloc(center, radius + 2f, _harvestColliderBuffer, itemMask);
                int pickedUp = 0;
                for (int i = 0; i < count1; i++)
                {
                    Collider col = _harvestColliderBuffer[i];
                    if (col == null) continue;

                    ItemDrop itemDrop = col.GetComponentInParent<ItemDrop>();
                    if (itemDrop != null && itemDrop.CanPickup(false))
                    {
                        // Items the inventory can accept are picked up. Items it cannot accept are
                        // moved to 0.2 m above the player with up to 0.3 m of random offset, but
                        // only when they are more than 1 m away (a squared distance above 1), so
                        // items already close are not moved again.
                        if (player.GetInventory() != null && player.GetInventory().CanAddItem(itemDrop.m_itemData))
                        {
                            if (player.Pickup(itemDrop.gameObject, false, false))
                            {
                                pickedUp++;
                            }
                        }
                        else
                        {
                            Vector3 diff = (player.transform.position + Vector3.up * 0.2f) - itemDrop.transform.position;
                            if (diff.sqrMagnitude > 1f)
                            {
                                itemDrop.transform.position = player.transform.position + Vector3.up * 0.2f + UnityEngine.Random.insideUnitSphere * 0.3f;
                            }
                        }
                    }
                }
                Array.Clear(_harvestColliderBuffer, 0, count1);

                // 2. Collect items from player position radius (if player moved)
                if (Vector3.Distance(center, player.transform.position) > 0.5f)
                {
                    int count2 = Physics.OverlapSphereNonAlloc(player.transform.position, radius + 2f, _harvestColliderBuffer, itemMask);
                    for (int i = 0; i < count2; i++)
                    {
                        Collider col = _harvestColliderBuffer[i];
                        if (col == null) continue;

                        ItemDrop itemDrop = col.GetComponentInParent<ItemDrop>();
                        if (itemDrop != null && itemDrop.CanPickup(false))
                        {
                            if (player.GetInventory() != null && player.GetInventory().CanAddItem(itemDrop.m_itemData))
                            {
                                if (player.Pickup(itemDrop.gameObject, false, false))
                                {
                                    pickedUp++;
                                }
                            }
                            else
                            {
                                // Skip inventory-full teleport update if item is already close to player
                                Vector3 diff = (player.transform.position + Vector3.up * 0.2f) - itemDrop.transform.position;
                                if (diff.sqrMagnitude > 1f)
                                {
                                    itemDrop.transform.position = player.transform.position + Vector3.up * 0.2f + UnityEngine.Random.insideUnitSphere * 0.3f;
                                }
                            }
                        }
                    }
                    Array.Clear(_harvestColliderBuffer, 0, count2);
                }

                if (pickedUp > 0)
                {
                    LogDebugAction($"AreaHarvest: Automatically collected {pickedUp} dropped items into inventory.");
                }
            }

            // Replanting happens after pickup, so any seeds just collected into the inventory
            // count toward the seed totals.
            if (replantSpots.Count > 0 && HarvestReplantEnabled)
            {
                ReplantHarvestedCrops(player, replantSpots);
            }
        }

        /// <summary>
        /// Replants harvested spots crop by crop, limited by available seeds unless building is
        /// free. Spots whose grown name is missing from a freshly built plant map are dropped
        /// before grouping.
        /// </summary>
        private static void ReplantHarvestedCrops(Player player, List<ReplantSpot> spots)
        {
            var prefabMap = GetPlantPieceByGrownName(player);
            // Building is free in freebuild cultivator mode or when the player's no-cost cheat is
            // on; free groups plant every spot and deduct nothing.
            bool free = (CultivatorCostMode == ResourceCostMode.Freebuild) || player.NoCostCheat();

            LogDebugAction($"Replant: CultivatorCostMode={CultivatorCostMode}, NoCostCheat={player.NoCostCheat()}, free={free}");

            // The creator ID comes from the distribution platform's local user when a platform
            // exists, otherwise from UserInfo's local user.
            Splatform.PlatformUserID localPlatformUserId = Splatform.PlatformManager.DistributionPlatform != null
                ? Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID
                : UserInfo.GetLocalUser().UserId;

            // Grouping uses case-insensitive names, and spots keep their harvest order within each
            // group.
            Dictionary<string, List<ReplantSpot>> groupedSpots = new Dictionary<string, List<ReplantSpot>>(StringComparer.OrdinalIgnoreCase);
            foreach (ReplantSpot spot in spots)
            {
                if (prefabMap.ContainsKey(spot.GrownName))
                {
                    if (!groupedSpots.TryGetValue(spot.GrownName, out List<ReplantSpot> list))
                    {
                        list = new List<ReplantSpot>();
                        groupedSpots[spot.GrownName] = list;
                    }
                    list.Add(spot);
                }
            }

            int replantedCount = 0;
            int deductedSeedsInventory = 0;
            int deductedSeedsChest = 0;

            foreach (var kvp in groupedSpots)
            {
                string grownName = kvp.Key;
                GameObject plantPrefab = prefabMap[grownName];
                Piece plantPiece = plantPrefab.GetComponent<Piece>();
                if (plantPiece == null) continue;

                ResolvePlantSeedRequirement(player, plantPiece, out string reqItem, out string reqToken, out int reqAmount);
                int invSeedCount = player.GetInventory()?.CountItems(reqItem) ?? 0;
                int chestSeedCount = (!free && !string.IsNullOrEmpty(reqItem) && PullSeedsFromNearbyChests)
                    ? SmarterHoe.Compatibility.NearbyChestsCompat.CountContainerSeeds(player, reqItem, reqToken)
                    : 0;

                // When building is not free and a seed item exists, capacity is inventory seeds
                // plus chest seeds, divided by the per-plant amount. For example, 5 spots needing
                // 1 seed each, with 3 in the inventory and 1 in chests, plant 4. With no seed
                // item, the total is sized to cover every spot.
                int totalAvailableSeeds = (free || string.IsNullOrEmpty(reqItem))
                    ? (kvp.Value.Count * reqAmount)
                    : invSeedCount + chestSeedCount;
                int cropsToPlant = free ? kvp.Value.Count : Mathf.Min(kvp.Value.Count, totalAvailableSeeds / reqAmount);

                LogDebugAction($"Replant: Crop='{grownName}', spots={kvp.Value.Count}, reqItem='{reqItem}', reqAmount={reqAmount}, invCount={invSeedCount}, chestCount={chestSeedCount}, availableSeeds={totalAvailableSeeds}, maxCropsToPlant={cropsToPlant}, PullSeedsFromNearbyChests={PullSeedsFromNearbyChests}");

                // A crop with no affordable spots is skipped, but it still counts toward
                // groupedSpots for the notice shown below.
                if (cropsToPlant <= 0) continue;

                List<ZDOID> justPlanted = new List<ZDOID>(cropsToPlant);
                int realPlanted = 0;

                for (int i = 0; i < cropsToPlant; i++)
                {
                    // The first cropsToPlant spots in harvest order are filled, and the remaining
                    // spots are left empty.
                    ReplantSpot spot = kvp.Value[i];
                    GameObject spawned = UnityEngine.Object.Instantiate(plantPrefab, spot.Position, spot.Rotation);
                    Piece spawnedPiece = spawned.GetComponent<Piece>();
                    if (spawnedPiece != null)
                    {
                        spawnedPiece.SetCreator(player.GetPlayerID(), localPlatformUserId);
                    }

                    var netView = spawned.GetComponent<ZNetView>();
                    if (netView != null && netView.IsValid())
                    {
                        // Only plants with a valid network view get a ZDOID in the undo batch.
                        justPlanted.Add(netView.GetZDO().m_uid);
                    }

                    // Place effects play for at most the first three plants of each crop group,
                    // even when dozens are planted.
                    if (realPlanted < 3 && plantPiece.m_placeEffect != null)
                    {
                        plantPiece.m_placeEffect.Create(spot.Position, spot.Rotation, spawned.transform, 1f);
                    }
                    realPlanted++;
                }

                if (realPlanted > 0)
                {
                    int deductedSeedsForThisGroup = 0;
                    // Seeds are deducted only for plants actually spawned. With chest pulling on,
                    // PullSeeds reports its own total and the inventory/chest split. Without it,
                    // the full amount is removed from the inventory alone. Free or seedless crops
                    // deduct 0.
                    if (!free && !string.IsNullOrEmpty(reqItem))
                    {
                        int totalRequiredSeeds = realPlanted * reqAmount;
                        if (PullSeedsFromNearbyChests)
                        {
                            deductedSeedsForThisGroup = SmarterHoe.Compatibility.NearbyChestsCompat.PullSeeds(player, reqItem, reqToken, totalRequiredSeeds, out int takenInv, out int takenChest);
                            deductedSeedsInventory += takenInv;
                            deductedSeedsChest += takenChest;
                            if (takenChest > 0)
                            {
                                LogDebugAction($"Replant: Deducted {deductedSeedsForThisGroup} seeds for '{grownName}' ({takenInv} from inventory, {takenChest} from nearby containers)");
                            }
                        }
                        else
                        {
                            deductedSeedsForThisGroup = totalRequiredSeeds;
                            player.GetInventory()?.RemoveItem(reqItem, deductedSeedsForThisGroup);
                            deductedSeedsInventory += deductedSeedsForThisGroup;
                        }
                    }

                    string cropName = Localization.instance != null ? Localization.instance.Localize(plantPiece.m_name) : plantPiece.m_name;
                    // The undo batch records the spawned ZDOIDs together with the seed item, token
                    // and amount deducted for this group.
                    SmarterHoe.Undo.UndoManager.RegisterPlantedBatch(cropName, justPlanted, reqItem, reqToken, deductedSeedsForThisGroup);

                    replantedCount += realPlanted;
                    LogDebugAction($"Replant: Replanted {realPlanted}x '{cropName}' ('{grownName}'). Seeds deducted: {deductedSeedsForThisGroup}");
                }
            }

            // The "no seeds" notice appears only when at least one crop had a known prefab. If
            // every spot was unknown, the method returns silently.
            if (replantedCount == 0)
            {
                if (groupedSpots.Count > 0)
                {
                    ShowHudNotice("<color=#FFAA00>[SmarterHoe]</color> Replant: <b>no seeds available</b>");
                }
                return;
            }

            if (CultivatorCostMode == ResourceCostMode.BalancedSurvival && !player.NoCostCheat())
            {
                // Stamina costs 1.5 per crop but never drops the player below 1 stamina. For
                // example, 10 crops with 12 stamina cost 11; at 1 stamina or less, nothing is
                // charged.
                float staminaCost = Mathf.Min(player.GetStamina() - 1f, replantedCount * 1.5f);
                if (staminaCost > 0)
                {
                    player.UseStamina(staminaCost);
                }

                if (IsFarmingToolEquipped(player))
                {
                    // Durability loss is 0.15 per crop, clamped to the range 0.5 to 4. Two crops
                    // cost 0.5, and 40 crops cost 4.
                    DrainToolDurability(player, Mathf.Clamp(replantedCount * 0.15f, 0.5f, 4f), isFarmingAction: true);
                }
            }

            string sourceStr = deductedSeedsChest > 0 ? $" ({deductedSeedsChest} from chests)" : "";
            ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> Replanted <b>{replantedCount} crops</b>{sourceStr} (Ctrl+Z to Undo)");
            LogDebugAction($"Replant: Replanted {replantedCount} total crops ({deductedSeedsInventory} seeds from inventory, {deductedSeedsChest} from containers).");
        }

        /// <summary>
        /// Estimates the stone needed to raise terrain inside a circular or rotated square brush up
        /// to targetY, plus an optional paving charge by area. It returns 0 in freebuild mode, when
        /// cost scaling is off, or when the local player has the no-cost cheat.
        /// </summary>
        public static float EstimateLevelStoneCost(Vector3 center, float radius, float targetY, bool isSquare, Quaternion rotation, bool includePavedCost)
        {
            if (CostMode == ResourceCostMode.Freebuild || !ScaleStoneCostWithBrush || (Player.m_localPlayer != null && Player.m_localPlayer.NoCostCheat()))
            {
                return 0f;
            }

            // For 0.5 s, a repeat call reuses the last result when the centre has moved less than
            // 1 m, radius and targetY are within 0.05, and the shape and paving flags match. The
            // rotation is not compared.
            if ((Time.time - _costEstimateCacheTime) < 0.5f &&
                Vector3.SqrMagnitude(center - _costEstimateCacheCenter) < 1.0f &&
                Mathf.Abs(radius - _costEstimateCacheRadius) < 0.05f &&
                Mathf.Abs(targetY - _costEstimateCacheTargetY) < 0.05f &&
                isSquare == _costEstimateCacheIsSquare &&
                includePavedCost == _costEstimateCachePaved)
            {
                return _costEstimateCachedStone;
            }

            float radiusSq = radius * radius;
            float totalRaisedVolume = 0;

            // Every second vertex on both axes is sampled, and each sample is weighted by stepSize
            // squared (4 cells) to cover the skipped vertices.
            int stepSize = 2;
            Quaternion inverseRot = Quaternion.Inverse(rotation);

            _cachedHeightmapList.Clear();
            // The search covers radius + 4 m so that heightmaps straddling the brush edge are
            // included.
            Heightmap.FindHeightmap(center, radius + 4f, _cachedHeightmapList);

            foreach (Heightmap hmap in _cachedHeightmapList)
            {
                if (hmap == null) continue;

                TerrainComp compiler = TerrainComp.FindTerrainCompiler(hmap.transform.position);
                if (compiler != null && !compiler.m_initialized)
                {
                    // The terrain compiler is initialised on demand so that its delta arrays can
                    // be read below.
                    compiler.Initialize();
                }

                int size = compiler != null ? compiler.m_width : hmap.m_width;
                float scale = hmap.m_scale;
                int halfN = size / 2;
                Vector3 hPos = hmap.transform.position;

                float minX = center.x - radius;
                float maxX = center.x + radius;
                float minZ = center.z - radius;
                float maxZ = center.z + radius;

                // Heightmaps whose extent does not overlap the brush's bounding square are
                // skipped.
                if (maxX < hPos.x - halfN * scale || minX > hPos.x + halfN * scale || maxZ < hPos.z - halfN * scale || minZ > hPos.z + halfN * scale)
                {
                    continue;
                }

                // World coordinates become vertex indices centred on halfN, padded by one vertex
                // on each side and clamped to 0..size. For example, with the origin at x = 0, a
                // scale of 1, a size of 64 and minX = -3.2, floor(-2.7) = -3, then -3 + 32 - 1
                // gives 28.
                int minIx = Mathf.Clamp(Mathf.FloorToInt((minX - hPos.x) / scale + 0.5f) + halfN - 1, 0, size);
                int maxIx = Mathf.Clamp(Mathf.CeilToInt((maxX - hPos.x) / scale + 0.5f) + halfN + 1, 0, size);
                int minIy = Mathf.Clamp(Mathf.FloorToInt((minZ - hPos.z) / scale + 0.5f) + halfN - 1, 0, size);
                int maxIy = Mathf.Clamp(Mathf.CeilToInt((maxZ - hPos.z) / scale + 0.5f) + halfN + 1, 0, size);

                for (int iy = minIy; iy <= maxIy; iy += stepSize)
                {
                    float wz = hPos.z + (iy - halfN) * scale;
                    float dz = wz - center.z;
                    for (int ix = minIx; ix <= maxIx; ix += stepSize)
                    {
                        float wx = hPos.x + (ix - halfN) * scale;
                        float dx = wx - center.x;

                        if (isSquare)
                        {
                            // For a square brush, the offset is rotated into brush-local space,
                            // and the point is kept when both local axes are within radius. A
                            // circular brush uses the squared distance instead.
                            Vector3 localPt = inverseRot * new Vector3(dx, 0f, dz);
                            if (Mathf.Abs(localPt.x) > radius || Mathf.Abs(localPt.z) > radius)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (dx * dx + dz * dz > radiusSq)
                            {
                                continue;
                            }
                        }

                        // The sample's height is split into unmodified terrain (current height
                        // minus the level and smooth deltas) and its existing edits. The target is
                        // applied to that static base through ClampDelta, and only the rise above
                        // the current height is counted as filled volume.
                        float brushDelta = targetY - hPos.y;
                        float currentHeight = hmap.GetHeight(ix, iy);
                        float currentDelta = 0f;

                        if (compiler != null && compiler.m_levelDelta != null)
                        {
                            // Delta arrays are row-major with size + 1 entries per row, and
                            // out-of-range indices leave the delta at 0.
                            int deltaIndex = iy * (size + 1) + ix;
                            if (deltaIndex >= 0 && deltaIndex < compiler.m_levelDelta.Length)
                            {
                                currentDelta = compiler.m_levelDelta[deltaIndex] + 
                                               (compiler.m_smoothDelta != null && deltaIndex < compiler.m_smoothDelta.Length ? compiler.m_smoothDelta[deltaIndex] : 0f);
                            }
                        }

                        float staticHeight = currentHeight - currentDelta;
                        float continuousNewHeight = staticHeight + ClampDelta(brushDelta - staticHeight);
                        float finalDelta = continuousNewHeight - currentHeight;

                        // Rises of 0.05 m or less are ignored, and lowering never reduces the
                        // total.
                        if (finalDelta > 0.05f)
                        {
                            totalRaisedVolume += finalDelta * (scale * scale) * (stepSize * stepSize);
                        }
                    }
                }
            }

            // Volume is converted to stone and rounded up; 3.2 m³ at 0.5 stone per m³ gives 2.
            int totalStone = Mathf.CeilToInt(totalRaisedVolume * StonePerCubicMeter);

            if (includePavedCost)
            {
                // The paving area is the brush's full area, 4r² for a square or πr² for a circle;
                // a square of radius 2 gives 16 m².
                float totalArea = isSquare ? (4f * radius * radius) : (Mathf.PI * radius * radius);
                totalStone += Mathf.CeilToInt(totalArea * StonePerPavedSquare);
            }

            _costEstimateCacheTime = Time.time;
            _costEstimateCacheCenter = center;
            _costEstimateCacheRadius = radius;
            _costEstimateCacheTargetY = targetY;
            _costEstimateCacheIsSquare = isSquare;
            _costEstimateCachePaved = includePavedCost;
            _costEstimateCachedStone = totalStone;

            return totalStone;
        }

        /// <summary>
        /// Classifies a piece as a raise or paved tool, by name prefix or by its
        /// TerrainOp/TerrainModifier settings, and prices it from the current brush. The out flags
        /// are set before the cost-mode check, so callers get them even when the cost is 0.
        /// </summary>
        public static int GetTerrainPieceStoneCost(Piece piece, out bool isVanillaRaise, out bool isVanillaPaved)
        {
            isVanillaRaise = false;
            isVanillaPaved = false;
            if (piece == null) return 0;

            string pName = piece.name;
            var terrainOp = piece.GetComponentInChildren<TerrainOp>();
            var terrainMod = piece.GetComponentInChildren<TerrainModifier>();

            isVanillaRaise = pName.StartsWith("raise") || (terrainOp != null && terrainOp.m_settings != null && terrainOp.m_settings.m_raise);
            isVanillaPaved = pName.StartsWith("paved_road") || (terrainOp != null && terrainOp.m_settings != null && terrainOp.m_settings.m_paintType == TerrainModifier.PaintType.Paved) || (terrainMod != null && terrainMod.m_paintType == TerrainModifier.PaintType.Paved);

            if (!isVanillaRaise && !isVanillaPaved) return 0;

            if (CostMode == ResourceCostMode.Freebuild || (Player.m_localPlayer != null && Player.m_localPlayer.NoCostCheat()))
            {
                return 0;
            }

            // Square brush area is 4r², because the radius is half the side length.
            float brushArea = (BrushShape == BrushShape.Square) ? (4f * BrushRadius * BrushRadius) : (Mathf.PI * BrushRadius * BrushRadius);

            if (isVanillaRaise)
            {
                if (SelectedRaiseHeight <= 0.01f) return 0;
                if (!ScaleStoneCostWithBrush)
                {
                    return 2; // Baseline cost
                }

                // Calculate volume based on radius: r=2.0, h=0.5
                float refArea = 2f * 2f * Mathf.PI;
                float refH = 0.5f;
                float refVol = refArea * refH;

                float selectedH = Mathf.Max(0.05f, SelectedRaiseHeight);
                float scaleVol = (brushArea * selectedH) / refVol;
                float perUnit = Mathf.Max(0f, StonePerCubicMeter / 0.25f);
                return Mathf.Max(1, Mathf.RoundToInt(2 * scaleVol * perUnit));
            }

            if (isVanillaPaved)
            {
                if (!ScaleStoneCostWithBrush)
                {
                    return 1; // Baseline vanilla cost
                }

                // Paving scales against a reference circle of radius 3.4 (about 36.3 m²), worth 1
                // stone at 0.03 per m²; a matching brush at that rate costs 1. The minimum is 1.
                float refPavedArea = 3.4f * 3.4f * Mathf.PI;
                float scaleArea = brushArea / refPavedArea;
                float perUnit = Mathf.Max(0f, StonePerPavedSquare / 0.03f);
                return Mathf.Max(1, Mathf.RoundToInt(1 * scaleArea * perUnit));
            }

            return 0;
        }

        /// <summary>
        /// Rewrites a terrain tool's stone requirement to match the current cost mode and brush,
        /// refreshing the HUD piece info only when the amount changes.
        /// </summary>
        public static void SyncTerrainPieceRequirements(Player player, Piece piece)
        {
            if (player == null || piece == null) return;
            if (!SmarterHoe.CustomPieces.CustomPieceManager.IsTerrainToolPiece(piece, piece.gameObject)) return;
            if (piece.m_resources == null || piece.m_resources.Length == 0) return;

            Piece.Requirement targetRequirement = null;
            // The requirement whose item prefab is named "Stone", or whose shared name is
            // "$item_stone", is used. If there is none, the first requirement is used.
            for (int i = 0; i < piece.m_resources.Length; i++)
            {
                var r = piece.m_resources[i];
                if (r == null) continue;
                if (r.m_resItem?.name == "Stone" || r.m_resItem?.m_itemData?.m_shared?.m_name == "$item_stone")
                {
                    targetRequirement = r;
                    break;
                }
            }
            if (targetRequirement == null)
            {
                targetRequirement = piece.m_resources[0];
            }

            // The original amount is captured only on the first sync of each piece, so later
            // rewrites never overwrite the value that will be restored.
            if (!_originalStoneAmounts.ContainsKey(piece))
            {
                _originalStoneAmounts[piece] = targetRequirement.m_amount;
            }

            // Free building zeroes the requirement, even for pieces that are neither raise nor
            // paved tools.
            if (CostMode == ResourceCostMode.Freebuild || player.NoCostCheat())
            {
                if (targetRequirement.m_amount != 0)
                {
                    targetRequirement.m_amount = 0;
                    Hud.instance?.SetupPieceInfo(piece);
                }
                return;
            }

            int calculatedCost = GetTerrainPieceStoneCost(piece, out bool isVanillaRaise, out bool isVanillaPaved);
            int finalAmount;

            if (isVanillaRaise || isVanillaPaved)
            {
                finalAmount = calculatedCost;
            }
            else
            {
                // Other terrain tools get their saved original back, undoing any earlier zeroing
                // from free building.
                finalAmount = _originalStoneAmounts.TryGetValue(piece, out int origAmount) ? origAmount : targetRequirement.m_amount;
            }

            if (targetRequirement.m_amount != finalAmount)
            {
                targetRequirement.m_amount = finalAmount;
                Hud.instance?.SetupPieceInfo(piece);
            }
        }

        /// <summary>
        /// Writes each saved stone amount back, using the same requirement lookup as the sync.
        /// Entries whose piece has been destroyed or has no resources are skipped.
        /// </summary>
        public static void RestoreOriginalStoneAmounts()
        {
            if (_originalStoneAmounts.Count > 0)
            {
                foreach (var kvp in _originalStoneAmounts)
                {
                    if (kvp.Key != null && kvp.Key.m_resources != null && kvp.Key.m_resources.Length > 0)
                    {
                        Piece.Requirement targetRequirement = kvp.Key.m_resources[0];
                        for (int i = 0; i < kvp.Key.m_resources.Length; i++)
                        {
                            var r = kvp.Key.m_resources[i];
                            if (r == null) continue;
                            if (r.m_resItem?.name == "Stone" || r.m_resItem?.m_itemData?.m_shared?.m_name == "$item_stone")
                            {
                                targetRequirement = r;
                                break;
                            }
                        }
                        if (targetRequirement.m_amount != kvp.Value)
                        {
                            targetRequirement.m_amount = kvp.Value;
                            Hud.instance?.SetupPieceInfo(kvp.Key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes saved plant amounts back to each piece's first requirement, raising any saved
        /// value below 1 to 1.
        /// </summary>
        public static void RestoreOriginalPlantAmounts()
        {
            if (_originalPlantAmounts.Count > 0)
            {
                foreach (var kvp in _originalPlantAmounts)
                {
                    if (kvp.Key != null && kvp.Key.m_resources != null && kvp.Key.m_resources.Length > 0)
                    {
                        int targetAmount = Mathf.Max(1, kvp.Value);
                        if (kvp.Key.m_resources[0].m_amount != targetAmount)
                        {
                            kvp.Key.m_resources[0].m_amount = targetAmount;
                            Hud.instance?.SetupPieceInfo(kvp.Key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forgets all saved amounts. Calling this before the restore methods leaves the rewritten
        /// amounts in place permanently.
        /// </summary>
        public static void ClearOriginalAmounts()
        {
            _originalPlantAmounts.Clear();
            _originalStoneAmounts.Clear();
        }

        public static void RestoreOriginalPieceRequirements()
        {
            RestoreOriginalStoneAmounts();
            RestoreOriginalPlantAmounts();
        }

        /// <summary>
        /// Sets a plant piece's first requirement to the amount given by the seed resolution.
        /// Pieces that neither carry a Plant component nor pass the plant/pickable check, and
        /// pieces without requirements, are left unchanged.
        /// </summary>
        public static void SyncPlantPieceRequirements(Player player, Piece piece, Plant plant = null)
        {
            if (player == null || piece == null) return;

            if (plant == null)
            {
                plant = piece.GetComponent<Plant>();
            }
            if (plant == null && !IsPlantOrPickablePiece(piece, out plant, out _)) return;
            if (piece.m_resources == null || piece.m_resources.Length == 0) return;

            ResolvePlantSeedRequirement(player, piece, out _, out _, out int targetAmount);

            if (piece.m_resources[0].m_amount != targetAmount)
            {
                piece.m_resources[0].m_amount = targetAmount;
                Hud.instance?.SetupPieceInfo(piece);
            }
        }
    }
}
