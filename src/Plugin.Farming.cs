/*
 * Farming-side helpers for the hoe and cultivator: waypoint undo, snapping the altitude lock to a
 * looked-at surface, picking which cost mode applies, tool durability checks and drain, the
 * farming grid radius notice, seed detection, multi-point grid planting, and harvest filtering.
 * ExecuteFarmingGridPlanting is the main path: it takes points from the grid visualizer, then
 * checks the tool, ward access, stamina and seed stock. Only after those checks pass does it spawn
 * every point, deduct seeds, stamina and durability, and register the batch for undo. The cost
 * mode from GetActiveCostMode decides whether IsToolUsable and DrainToolDurability do anything.
 * Harvest filtering shares static state: the crop option list, a reusable collider buffer and the
 * filter index, which CycleHarvestFilter advances and PassesHarvestFilter reads.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace SmarterHoe;

public partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Removes waypoints last-in-first-out, so repeated calls unwind the ramp path in reverse order
    /// of placement.
    /// </summary>
    public static void UndoLastWaypoint()
    {
        // An empty list is a no-op, so the call is harmless to repeat.
        if (RampWaypoints.Count == 0) return;

        Vector3 removed = RampWaypoints[RampWaypoints.Count - 1];
        RampWaypoints.RemoveAt(RampWaypoints.Count - 1);
        LogDebugAction($"Ramp waypoint removed at {removed:F1} ({RampWaypoints.Count} remaining)");

        // Once the last waypoint is gone, the ramp preview is hidden, because there is no path
        // left to draw.
        if (RampWaypoints.Count == 0)
        {
            Visuals.RampVisualizer.Instance.Hide();
            ShowHudNotice("<color=#FFAA55>[SmarterHoe]</color> Undid waypoint. Ramp cleared.");
        }
        else
        {
            // The notice reports the path length recomputed over the remaining waypoints, not the
            // removed segment.
            float totalLen = GetTotalWaypointsDistance();
            ShowHudNotice($"<color=#FFAA55>[SmarterHoe]</color> Undid waypoint ({RampWaypoints.Count} remaining, {totalLen:F1}m total).");
        }
    }

    /// <summary>
    /// Casts from the screen centre, up to 60 m, against piece, default and static solid layers. On
    /// a hit, it stores the hit height as the locked altitude and turns the lock on. If nothing is
    /// hit, the lock state is left exactly as it was.
    /// </summary>
    public static void TrySnapAltitude(Player player)
    {
        // Prefers the game camera and falls back to Camera.main, so the snap still works when the
        // game camera instance is absent.
        Camera cam = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
        if (cam == null) return;

        Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
        int mask = LayerMask.GetMask("piece", "Default", "static_solid");

        if (Physics.Raycast(ray, out var hit, 60f, mask))
        {
            float h = hit.point.y;
            LockedAltitude = h;
            AltitudeLockEnabled = true;

            // Uses the name of the Piece above the collider when there is one, otherwise the
            // generic "Object" label.
            string objName = hit.collider.GetComponentInParent<Piece>()?.m_name ?? "Object";
            string localizedName = Localization.instance != null ? Localization.instance.Localize(objName) : objName;

            ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Altitude Snapped to <b>{localizedName}</b> at <b>{h:F2}m</b>!");
            LogDebugAction($"Altitude snapped to '{localizedName}' at {h:F2}m (hit object '{hit.collider.name}')");

            // Moves the placement ghost to the new height at once, so the preview matches the lock
            // before the next placement update.
            if (player.m_placementGhost != null)
            {
                Vector3 pos = player.m_placementGhost.transform.position;
                pos.y = h;
                player.m_placementGhost.transform.position = pos;
            }
        }
    }

    /// <summary>
    /// Chooses between the two configured cost modes. Farming actions, an active cultivator, or a
    /// selected plant or pickable piece that is not a terrain tool piece all use
    /// CultivatorCostMode; everything else, including a null player, uses CostMode.
    /// </summary>
    public static ResourceCostMode GetActiveCostMode(Player player, bool isFarmingAction = false)
    {
        if (player == null) return CostMode;

        if (isFarmingAction || IsCultivatorActive(player))
        {
            return CultivatorCostMode;
        }

        // Looks at the catalog selection first and falls back to the Piece on the placement ghost
        // when nothing is selected.
        Piece selectedPiece = player.m_buildPieces != null ? player.m_buildPieces.GetSelectedPiece() : null;
        if (selectedPiece == null && player.m_placementGhost != null)
        {
            selectedPiece = player.m_placementGhost.GetComponent<Piece>();
        }

        var prefab = selectedPiece?.gameObject;
        if (selectedPiece != null && !SmarterHoe.CustomPieces.CustomPieceManager.IsTerrainToolPiece(selectedPiece, prefab) && IsPlantOrPickablePiece(selectedPiece, out _, out _))
        {
            return CultivatorCostMode;
        }

        return CostMode;
    }

    /// <summary>
    /// Returns true without needing any tool when the no-cost cheat is on or the active mode is
    /// Freebuild. Otherwise a right-hand item is required, and a durability-using tool at zero
    /// durability fails and shows the broken-tool message.
    /// </summary>
    public static bool IsToolUsable(Player player, bool isFarmingAction = false)
    {
        if (player == null) return false;
        if (player.NoCostCheat() || GetActiveCostMode(player, isFarmingAction) == ResourceCostMode.Freebuild) return true;

        var tool = player.GetRightItem();
        if (tool == null) return false;

        if (tool.m_shared.m_useDurability && tool.m_durability <= 0f)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_toolbroken");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Skips the drain under the same cheat or Freebuild conditions that IsToolUsable lets through,
    /// and for tools without durability.
    /// </summary>
    public static void DrainToolDurability(Player player, float drain = 1f, bool isFarmingAction = false)
    {
        if (player == null) return;
        if (player.NoCostCheat() || GetActiveCostMode(player, isFarmingAction) == ResourceCostMode.Freebuild) return;

        var tool = player.GetRightItem();
        if (tool == null || !tool.m_shared.m_useDurability) return;

        // The requested drain is multiplied by the tool's own drain factor, but never by less than
        // 1. For example, a drain of 1.5 on a tool whose factor is 0.5 removes 1.5, and on a
        // factor of 2 removes 3.
        float appliedDrain = drain * Mathf.Max(1f, tool.m_shared.m_durabilityDrain);
        // Durability is floored at zero, and the broken message below fires on the action that
        // reaches zero.
        tool.m_durability = Mathf.Max(0f, tool.m_durability - appliedDrain);
        if (tool.m_durability <= 0f)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_toolbroken");
        }
    }

    /// <summary>
    /// Builds the radius notice from the crop spacing. Without a plant or piece it uses a 1.15 m
    /// spacing and leaves out the crop estimate.
    /// </summary>
    private static void ShowFarmingGridRadiusNotice(Plant plant, Piece piece = null)
    {
        float spacing = (plant != null || piece != null) ? SmarterHoe.Visuals.FarmingGridVisualizer.Instance.GetPlantSpacing(plant, piece) : 1.15f;
        // Caps the step count at whichever is larger, 8 or the maximum brush radius divided by the
        // spacing, so the estimate cannot exceed what the brush allows.
        int maxNoticeSteps = Mathf.Max(8, Mathf.FloorToInt(Plugin.MaxBrushRadius / spacing));
        // The steps are the whole spacings that fit in the radius. With a 3 m radius and 1.15 m
        // spacing, floor(2.61) gives 2 steps.
        int steps = Mathf.Clamp(Mathf.FloorToInt(FarmingGridRadius / spacing), 0, maxNoticeSteps);
        int side = steps * 2 + 1;
        // For a square, 2 steps gives side 5 and 25 crops. For a circle, it uses pi times (radius
        // / spacing) squared, so 3.14 × 2.61² is about 21. Zero steps is always a single plant.
        int totalPlants = steps == 0 ? 1 : (BrushShape == BrushShape.Square ? side * side : Mathf.Max(1, Mathf.RoundToInt(Mathf.PI * (FarmingGridRadius / spacing) * (FarmingGridRadius / spacing))));
        string shapeDesc = steps == 0 ? "1x1 Single Plant" : (BrushShape == BrushShape.Square ? $"{side}x{side} Square" : $"{FarmingGridRadius:F1}m Circle");
        
        string addReq = (plant != null || piece != null) ? $" (~{totalPlants} crops/seeds)" : "";
        // When the grid is off, the notice still shows the radius and adds a hint naming the
        // toggle key.
        if (!FarmingGridEnabled)
        {
            ShowHudNotice($"<color=#FFCC88>[SmarterHoe]</color> Farming Grid Radius: <b>{FarmingGridRadius:F1}m</b> ({shapeDesc}){addReq}\n<color=#FFCC88>Grid is OFF — press [{_farmingGridToggleKey.Value}] to enable</color>");
        }
        else
        {
            ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Farming Grid Radius: <b>{FarmingGridRadius:F1}m</b> ({shapeDesc}){addReq}");
        }
    }

    /// <summary>
    /// Decides whether a requirement counts as a seed. First it matches seed-like item names, known
    /// item name prefixes or localization tokens. Only when the piece is a plant or pickable does
    /// it then accept names containing "seed" or starting with sapling prefixes. A null requirement
    /// or item is never a seed.
    /// </summary>
    public static bool IsSeedResource(Piece.Requirement req, Piece piece = null)
    {
        if (req == null || req.m_resItem == null) return false;
        string itemName = req.m_resItem.name;
        string localizedName = req.m_resItem.m_itemData?.m_shared?.m_name ?? "";
        string pieceName = piece != null ? piece.name : "";

        // 1. Vanilla seeds checks
        if (
            itemName.IndexOf("seed", StringComparison.OrdinalIgnoreCase) >= 0 ||
            localizedName.IndexOf("seed", StringComparison.OrdinalIgnoreCase) >= 0 ||
            itemName.StartsWith("Carrot", StringComparison.OrdinalIgnoreCase) ||
            itemName.StartsWith("Turnip", StringComparison.OrdinalIgnoreCase) ||
            itemName.StartsWith("Onion", StringComparison.OrdinalIgnoreCase) ||
            itemName.StartsWith("Barley", StringComparison.OrdinalIgnoreCase) ||
            itemName.StartsWith("Flax", StringComparison.OrdinalIgnoreCase) ||
            itemName.StartsWith("Acorn", StringComparison.OrdinalIgnoreCase) ||
            itemName.StartsWith("PineCone", StringComparison.OrdinalIgnoreCase) ||
            itemName.StartsWith("FirCone", StringComparison.OrdinalIgnoreCase) ||
            itemName.StartsWith("Sapling", StringComparison.OrdinalIgnoreCase) ||
            localizedName == "$item_carrotseeds" ||
            localizedName == "$item_turnipseeds" ||
            localizedName == "$item_onionseeds" ||
            localizedName == "$item_barley" ||
            localizedName == "$item_flax" ||
            localizedName == "$item_acorn" ||
            localizedName == "$item_birchseed" ||
            localizedName == "$item_fircone" ||
            localizedName == "$item_pinecone"
        )
        {
            return true;
        }

        // 2. Plant or Pickable Piece detection
        if (piece != null && IsPlantOrPickablePiece(piece, out var _, out var _))
        {
            // This second check also looks at the piece name, so plant pieces whose resource item
            // has a plain name can still count as seed-based.
            if (
                itemName.IndexOf("seed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                pieceName.IndexOf("seed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                pieceName.StartsWith("piece_sapling", StringComparison.OrdinalIgnoreCase) ||
                pieceName.StartsWith("sapling", StringComparison.OrdinalIgnoreCase)
            )
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves the first resource of a plant piece into its localized item token, its item prefab
    /// name and its amount per plant. It expects non-null player and piece. The outputs stay "", ""
    /// and 1 when no resource item can be found.
    /// </summary>
    internal static void ResolvePlantSeedRequirement(Player player, Piece piece, out string itemName, out string prefabName, out int amountPerPlant)
    {
        itemName = "";
        prefabName = "";
        amountPerPlant = 1;

        // Only the first requirement is considered, so a piece with several resources is treated
        // as needing just its first one.
        Piece.Requirement[] resources = (piece.m_resources != null && piece.m_resources.Length > 0) ? piece.m_resources : null;
        Piece resourcePieceSource = piece;

        // Fallback: If piece.m_resources is empty, query player's current build piece from hotbar/catalog
        if (resources == null || resources[0].m_resItem == null)
        {
            // When the piece has no usable first resource, the player's selected catalog piece is
            // used as the source instead. This covers pieces such as spawned or ghost copies that
            // carry no resources.
            if (player.m_buildPieces != null)
            {
                Piece catalogPiece = player.m_buildPieces.GetSelectedPiece();
                if (catalogPiece != null && catalogPiece.m_resources != null && catalogPiece.m_resources.Length > 0)
                {
                    resources = catalogPiece.m_resources;
                    resourcePieceSource = catalogPiece;
                }
            }
        }

        // This check also covers the case where the fallback found nothing, leaving an entry whose
        // item is null.
        if (resources != null && resources.Length > 0 && resources[0].m_resItem != null)
        {
            itemName = resources[0].m_resItem.m_itemData.m_shared.m_name;
            prefabName = resources[0].m_resItem.gameObject.name;

            // Use tracked original base amount from dictionary if available to prevent drift.
            // Falls back to the actual amount on first encounter (Start() runs before Update).
            if (resourcePieceSource != null && _originalPlantAmounts.TryGetValue(resourcePieceSource, out int cachedAmount))
            {
                // The cached amount, keyed by the resource source piece, wins over the live
                // amount. An amount changed later on that piece then does not change the per-plant
                // cost.
                amountPerPlant = Mathf.Max(1, cachedAmount);
            }
            else if (_originalPlantAmounts.TryGetValue(piece, out int fallbackCached))
            {
                // A second lookup, keyed by the piece passed in, covers the case where the
                // resource source differs from the cache key used earlier.
                amountPerPlant = Mathf.Max(1, fallbackCached);
            }
            else
            {
                // On first sight, the live amount (at least 1) is used and stored under both keys,
                // so later calls go through the cached branches.
                amountPerPlant = Mathf.Max(1, resources[0].m_amount);
                if (resourcePieceSource != null && !_originalPlantAmounts.ContainsKey(resourcePieceSource))
                {
                    _originalPlantAmounts[resourcePieceSource] = amountPerPlant;
                }
                if (!_originalPlantAmounts.ContainsKey(piece))
                {
                    _originalPlantAmounts[piece] = amountPerPlant;
                }
            }
        }
    }

    /// <summary>
    /// Plants one copy of the piece at every plantable grid point in a single action. It returns
    /// false, with no state changed, when any check before the spawn loop fails.
    /// </summary>
    public static bool ExecuteFarmingGridPlanting(Player player, Piece piece, Plant plant, bool doAttack)
    {
        // Needs a player and a piece that is either a plant or pickable piece, or comes with a
        // Plant component.
        if (player == null || piece == null || (!IsPlantOrPickablePiece(piece, out _, out _) && plant == null)) return false;

        var points = SmarterHoe.Visuals.FarmingGridVisualizer.Instance.GetPlantablePoints();
        if (!IsToolUsable(player, true))
        {
            LogDebugAction("ExecuteFarmingGridPlanting: Tool is broken or unusable in survival mode");
            return false;
        }

        // The ward check centres on the active placement ghost. If there is none, it uses the
        // first grid point, then the player's position.
        Vector3 refPos = (player.m_placementGhost != null && player.m_placementGhost.activeSelf) ? player.m_placementGhost.transform.position : (points.Count > 0 ? points[0].Position : player.transform.position);
        // The whole grid radius must be accessible, so one protected spot blocks the entire batch.
        if (!SmarterHoe.Protection.WardProtectionManager.CheckAccess(player, refPos, FarmingGridRadius, true))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            LogDebugAction($"ExecuteFarmingGridPlanting: Blocked by ward protection at {refPos:F1} (gridRadius={FarmingGridRadius:F1}m)");
            return false;
        }

        float farmStaminaCost = SmarterHoe.Patches.PlacePiecePatch.FarmingPlantStaminaCost;
        // The stamina gate applies only in BalancedSurvival with costs enabled and a cost above
        // 0.01. It checks only the base cost; the per-plant penalty is added later.
        if (CultivatorCostMode == ResourceCostMode.BalancedSurvival && !player.NoCostCheat() && farmStaminaCost > 0.01f && !player.HaveStamina(farmStaminaCost))
        {
            Hud.instance?.StaminaBarEmptyFlash();
            player.Message(MessageHud.MessageType.Center, "$hud_nostamina");
            LogDebugAction($"ExecuteFarmingGridPlanting: Insufficient stamina (Need {farmStaminaCost:F1}, have {player.GetStamina():F1})");
            return false;
        }

        // Resolve required seed item name match and false stack check
        ResolvePlantSeedRequirement(player, piece, out string requiredItemName, out string plantPrefabName, out int amountPerPlant);

        // An empty plantable list with valid raw points means the visualizer dropped them for lack
        // of seeds, so the message asks for seeds. With no valid raw points at all, the grid has
        // nowhere to plant.
        if (points.Count == 0)
        {
            int rawCount = SmarterHoe.Visuals.FarmingGridVisualizer.Instance.GetValidPointCount();
            if (rawCount > 0)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                string locName = Localization.instance != null ? Localization.instance.Localize(requiredItemName) : requiredItemName;
                ShowHudNotice($"<color=#FF5555>[SmarterHoe]</color> Out of seeds! Need <b>{amountPerPlant} {locName}</b> per crop.");
            }
            else
            {
                ShowHudNotice($"<color=#FF6666>[SmarterHoe]</color> No valid planting spots in grid!");
            }
            LogDebugAction($"ExecuteFarmingGridPlanting: No plantable spots found in grid for '{piece.name}'");
            return false;
        }

        int plantCount = points.Count;
        // The whole batch is validated up front. For example, 12 points at 1 seed each need 12
        // seeds before anything spawns.
        int totalSeedsRequired = plantCount * amountPerPlant;

        // Upfront seed stock validation for balanced survival mode
        if (CultivatorCostMode != ResourceCostMode.Freebuild && !player.NoCostCheat() && !string.IsNullOrEmpty(requiredItemName))
        {
            int seedCount;
            // Counts only the player inventory unless pulling from nearby chests is enabled. In
            // that case the count includes chest stock, via the compatibility helper.
            if (!PullSeedsFromNearbyChests)
            {
                seedCount = player.GetInventory()?.CountItems(requiredItemName) ?? 0;
            }
            else
            {
                seedCount = SmarterHoe.Compatibility.NearbyChestsCompat.CountTotalSeeds(player, requiredItemName, plantPrefabName, totalSeedsRequired);
            }

            if (seedCount < totalSeedsRequired)
            {
                string locName = Localization.instance != null ? Localization.instance.Localize(requiredItemName) : requiredItemName;
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                ShowHudNotice($"<color=#FF5555>[SmarterHoe]</color> Not enough seeds! Grid needs <b>{totalSeedsRequired} {locName}</b> for {plantCount} crops (you have {seedCount}).");
                LogDebugAction($"ExecuteFarmingGridPlanting: Insufficient seeds for '{piece.name}'. Need {totalSeedsRequired} ({plantCount} x {amountPerPlant}), have {seedCount}");
                return false;
            }
        }

        // --- Perform Multiple Planting ---
        var spawnedZdoIDs = new List<ZDOID>(plantCount);
        GameObject prefab = piece.gameObject;
        // When the piece is the placement ghost itself, the selected catalog prefab is
        // instantiated instead, so the spawned copies come from the real prefab and not from the
        // ghost.
        if (player.m_placementGhost != null && prefab == player.m_placementGhost && player.m_buildPieces != null)
        {
            GameObject selectedPrefab = player.m_buildPieces.GetSelectedPrefab();
            if (selectedPrefab != null)
            {
                prefab = selectedPrefab;
            }
        }

        // The creator's platform user ID comes from the distribution platform when one exists,
        // otherwise from the local UserInfo.
        var localUser = Splatform.PlatformManager.DistributionPlatform != null
            ? Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID
            : UserInfo.GetLocalUser().UserId;

        // Points are spawned in list order, and each spawn is independent, so the loop has no
        // early exit.
        for (int i = 0; i < plantCount; i++)
        {
            var pt = points[i];
            GameObject spawnedPiece = UnityEngine.Object.Instantiate(prefab, pt.Position, pt.Rotation);
            Piece spawnedPieceComponent = spawnedPiece.GetComponent<Piece>();
            if (spawnedPieceComponent != null)
            {
                spawnedPieceComponent.SetCreator(player.GetPlayerID(), localUser);
            }
            ZNetView znv = spawnedPiece.GetComponent<ZNetView>();
            // Only network-valid spawns are recorded. The recorded IDs feed the undo batch and the
            // planted count in the notice, which can therefore be lower than plantCount.
            if (znv != null && znv.IsValid())
            {
                spawnedZdoIDs.Add(znv.GetZDO().m_uid);
            }

            // Play the placement effect for the first few planted instances only to avoid audio overlapping/clipping
            if (i < 3 && piece.m_placeEffect != null)
            {
                // Only the first three spawns play the placement effect, however large the grid
                // is.
                piece.m_placeEffect.Create(pt.Position, pt.Rotation, spawnedPiece.transform, 1f, -1, default(ZDOID));
            }
        }

        // --- Consume seed stock after planting ---
        int seedsActuallyConsumed = 0;
        // Seeds are actually removed only in BalancedSurvival, while the upfront stock check ran
        // for any mode other than Freebuild.
        if (CultivatorCostMode == ResourceCostMode.BalancedSurvival && !player.NoCostCheat() && !string.IsNullOrEmpty(requiredItemName))
        {
            int totalSeedsToDeduct = plantCount * amountPerPlant;

            if (PullSeedsFromNearbyChests)
            {
                // With chest pulling on, the consumed count is whatever the compatibility helper
                // reports taking.
                seedsActuallyConsumed = SmarterHoe.Compatibility.NearbyChestsCompat.PullSeeds(player, requiredItemName, plantPrefabName, totalSeedsToDeduct, out _, out _);
                if (SmarterHoe.Compatibility.NearbyChestsCompat.ChestsMod != null)
                {
                    LogDebugAction($"ExecuteFarmingGridPlanting: Deducted {seedsActuallyConsumed} seeds ({SmarterHoe.Compatibility.NearbyChestsCompat.ChestsMod.Name} enabled)");
                }
            }
            else
            {
                // The inventory path records the full requested amount as consumed.
                player.GetInventory()?.RemoveItem(requiredItemName, totalSeedsToDeduct);
                seedsActuallyConsumed = totalSeedsToDeduct;
            }
        }

        // --- Deduct Stamina & Durability ---
        if (CultivatorCostMode == ResourceCostMode.BalancedSurvival && !player.NoCostCheat())
        {
            float totalStaminaCost = farmStaminaCost;
            if (plantCount > 1)
            {
                // Each plant after the first adds 1.5 stamina, capped so the player keeps at least
                // 1 stamina. For example, 10 plants at 50 stamina adds min(49, 13.5) = 13.5 to the
                // base cost.
                float excessStamina = player.GetStamina() - 1f;
                float multiStaminaPenalty = Mathf.Min(excessStamina, (plantCount - 1) * 1.5f);
                totalStaminaCost += Mathf.Max(0f, multiStaminaPenalty);

                // Tool durability drain scales with number of plants planted (clamped between 0.5 and 4 per action)
                float durabilityDrainAmount = Mathf.Clamp(plantCount * 0.15f, 0.5f, 4f);
                // Durability drain scales at 0.15 per plant, clamped to 0.5 to 4. So 2 plants
                // drain 0.5, 10 plants drain 1.5, and 30 plants drain 4. A single plant drains 1.
                DrainToolDurability(player, durabilityDrainAmount, isFarmingAction: true);
            }
            else
            {
                DrainToolDurability(player, 1f, isFarmingAction: true);
            }

            // Stamina is spent after the spawns, so the earlier HaveStamina check covers only the
            // base cost.
            if (totalStaminaCost > 0.01f)
            {
                player.UseStamina(totalStaminaCost);
            }
        }

        SmarterHoe.Patches.PlacePiecePatch.TriggerAttackAnimation(player, doAttack);
        player.AddNoise(50f);
        Hud.instance?.m_buildUi?.AddRecentPiece(piece);

        string itemName = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
        // The undo record carries the spawned IDs together with the seed item, the prefab name and
        // the amount consumed.
        Undo.UndoManager.RegisterPlantedBatch(itemName, spawnedZdoIDs, requiredItemName, plantPrefabName, seedsActuallyConsumed);

        // Stores the plant time and the tool-use time, and moves the place-press time far into the
        // past, so the same press is not read as a fresh one.
        LastFarmingGridPlantTime = Time.time;
        player.m_lastToolUseTime = Time.time;
        player.m_placePressedTime = -9999f;

        ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> Planted <b>{spawnedZdoIDs.Count}x {itemName}</b> (Ctrl+Z to Undo)");
        LogDebugAction($"ExecuteFarmingGridPlanting: Successfully planted {spawnedZdoIDs.Count}x '{itemName}' ('{piece.name}'). Seeds deducted: {seedsActuallyConsumed} ('{requiredItemName}'). Evaluated plantable points: {points.Count}");
        return true;
    }

    /// <summary>
    /// The layer masks are built once and cached, and rebuilt whenever the cached value is zero.
    /// The filter mask leaves out the item layer that the harvest mask includes.
    /// </summary>
    public static int HarvestMask => _harvestMask != 0 ? _harvestMask : _harvestMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small", "item", "static_solid");
    public static int HarvestFilterMask => _harvestFilterMask != 0 ? _harvestFilterMask : _harvestFilterMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small", "static_solid");
    public static int ItemMask => _itemMask != 0 ? _itemMask : _itemMask = LayerMask.GetMask("item");

    /// <summary>
    /// Maps each grown prefab name, case-insensitively, to the plant piece that produces it. It
    /// draws on the player's piece tables and the Cultivator item's table.
    /// </summary>
    private static Dictionary<string, GameObject> GetPlantPieceByGrownName(Player player)
    {
        // The cache is reused only while it is non-empty and none of its prefabs compare equal to
        // null, which destroyed Unity objects do. An empty map is rebuilt on every call.
        if (_grownNameToPlantPiece != null && _grownNameToPlantPiece.Count > 0)
        {
            // Validate if any previously cached items were destroyed (e.g. Cultivator item disposed)
            bool isCacheValid = true;
            foreach (var cachedPrefab in _grownNameToPlantPiece.Values)
            {
                if (cachedPrefab == null)
                {
                    isCacheValid = false;
                    break;
                }
            }
            if (isCacheValid)
            {
                return _grownNameToPlantPiece;
            }
        }

        _grownNameToPlantPiece = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        var tables = new List<PieceTable>();
        if (player?.m_inventory != null)
        {
            player.m_inventory.GetAllPieceTables(tables);
        }

        if (ObjectDB.instance != null)
        {
            // The Cultivator table is added even when the player carries no cultivator, so crop
            // names still resolve.
            var cultivatorPrefab = ObjectDB.instance.GetItemPrefab("Cultivator");
            var cultivatorTable = cultivatorPrefab != null ? cultivatorPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (cultivatorTable != null && !tables.Contains(cultivatorTable))
            {
                tables.Add(cultivatorTable);
            }
        }

        foreach (var table in tables)
        {
            if (table?.m_pieces == null) continue;
            foreach (var pieceObj in table.m_pieces)
            {
                if (pieceObj == null) continue;
                // The Plant may sit on the piece root or on a child.
                var plant = pieceObj.GetComponent<Plant>() ?? pieceObj.GetComponentInChildren<Plant>();
                if (plant?.m_grownPrefabs != null)
                {
                    foreach (var grownPrefab in plant.m_grownPrefabs)
                    {
                        // The first piece found for a grown name is kept, and later tables cannot
                        // replace it.
                        if (grownPrefab != null && !_grownNameToPlantPiece.ContainsKey(grownPrefab.name))
                        {
                            _grownNameToPlantPiece[grownPrefab.name] = pieceObj;
                        }
                    }
                }
            }
        }

        return _grownNameToPlantPiece;
    }

    /// <summary>
    /// Filter index 0 or below accepts everything, and 1 accepts only replantable pickables.
    /// </summary>
    private static bool PassesHarvestFilter(string pickableName, bool replantable)
    {
        if (HarvestFilterIndex <= 0) return true;
        if (HarvestFilterIndex == 1) return replantable;

        // Crop filters start at index 2, so index 2 maps to the first sorted crop option. An index
        // beyond the current option list takes everything, as its "All" label says.
        int cropIdx = HarvestFilterIndex - 2;
        // Crop names are compared case-insensitively with the pickable's prefab name.
        if (cropIdx < _harvestCropOptions.Count)
        {
            return string.Equals(_harvestCropOptions[cropIdx], pickableName, StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    /// <summary>
    /// Rebuilds the crop option list from ready, unpicked pickables within the harvest radius. Only
    /// pickables whose name maps to a plant piece count as crops, so wild pickables are left out.
    /// It then advances the filter index.
    /// </summary>
    private static void CycleHarvestFilter(Player player)
    {
        var grownMap = GetPlantPieceByGrownName(player);
        _harvestCropOptions.Clear();

        var uniqueCrops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The hit count is limited by the shared buffer's size, and only the first count entries
        // are valid.
        int count = Physics.OverlapSphereNonAlloc(player.transform.position, AreaHarvestRadius, _harvestColliderBuffer, HarvestFilterMask);

        for (int i = 0; i < count; i++)
        {
            var col = _harvestColliderBuffer[i];
            if (col == null) continue;

            Pickable pickable = col.GetComponentInParent<Pickable>();
            if (pickable == null || !pickable.CanBePicked() || pickable.m_picked) continue;

            // The prefab name is used rather than the instance name, so clones match the
            // grown-name keys.
            string pickableName = Utils.GetPrefabName(pickable.gameObject.name);
            if (grownMap.ContainsKey(pickableName))
            {
                uniqueCrops.Add(pickableName);
            }
        }

        // Clear pooling buffer registrations after count query completes to prevent stale MonoBehaviour leaks/sticky references
        Array.Clear(_harvestColliderBuffer, 0, count);

        _harvestCropOptions.AddRange(uniqueCrops);
        // The options are sorted so each index points to a stable crop for a given set of nearby
        // crops.
        _harvestCropOptions.Sort(StringComparer.OrdinalIgnoreCase);

        int maxIndex = 1 + _harvestCropOptions.Count;
        // The index wraps through all, replantable and each crop. With 3 crops, maxIndex is 4 and
        // the modulus is 5, so it cycles 0, 1, 2, 3, 4 and back to 0. The list is rebuilt before
        // the index advances, so the index always refers to the new list.
        HarvestFilterIndex = (HarvestFilterIndex + 1) % (maxIndex + 1);

        ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Harvest Filter: <b>{CurrentHarvestFilterLabel()}</b>");
        LogDebugAction($"Harvest filter cycled to index {HarvestFilterIndex} ('{CurrentHarvestFilterLabel()}'). Detected crop options: {(_harvestCropOptions.Count > 0 ? string.Join(", ", _harvestCropOptions) : "none")}");
    }

    /// <summary>
    /// Reports whether the hovered object can be harvested: a ready, unpicked Pickable or any
    /// PickableItem counts.
    /// </summary>
    public static bool IsLookingAtHarvestable(Player player)
    {
        if (player == null) return false;

        GameObject hovering = player.m_hovering;
        if (hovering == null) return false;

        // Containers, doors, beds, crafting stations and signs are rejected first, so a pickable
        // component above them never counts as harvestable.
        if (
            hovering.GetComponentInParent<Container>() != null ||
            hovering.GetComponentInParent<Door>() != null ||
            hovering.GetComponentInParent<Bed>() != null ||
            hovering.GetComponentInParent<CraftingStation>() != null ||
            hovering.GetComponentInParent<Sign>() != null
        )
        {
            return false;
        }

        Pickable pickable = hovering.GetComponentInParent<Pickable>();
        if (pickable != null && pickable.CanBePicked() && !pickable.m_picked)
        {
            return true;
        }

        if (hovering.GetComponentInParent<PickableItem>() != null)
        {
            return true;
        }

        return false;
    }
}
