/*
 * Harmony patches that change how the local player's hoe and cultivator behave in build mode. Each
 * patch first checks that the instance is Player.m_localPlayer and that IsHoeEquipped or
 * IsCultivatorActive holds; otherwise it leaves the game method alone. The rotation and scroll
 * patches read the brush shape and adjust mode from Plugin. TryPlacePiece hands plant placement to
 * the Farming Grid batch planter. HaveRequirements, ConsumeResources and the two stamina patches
 * share the cost mode, NoCostCheat and the LastFarmingGridPlantTime window, so a requirement check
 * and the matching consumption follow the same rules. Prefixes that return false skip the game
 * method and supply __result themselves.
 */
using System;
using HarmonyLib;
using UnityEngine;
using SmarterHoe.Visuals;
using SmarterHoe.Compatibility;
using SmarterHoe.UI;
using static SmarterHoe.Plugin;

namespace SmarterHoe.Patches
{
    // ---------------------------------------------------------------------------
    // 1. Square Brush Rotation
    //    Allows rotating the piece while a square brush is active, unless rotation
    //    is restricted to buttons only.
    // ---------------------------------------------------------------------------

    [HarmonyPatch(typeof(Player), "CanRotatePiece")]
    public static class Player_CanRotatePiece_Patch
    {
        /// <summary>
        /// Runs after the game's own check and can only turn the result to true; in every other
        /// case the game's answer stands. Example: the local player with the hoe, a square brush
        /// and a rotation mode other than ButtonsOnly gets true even where the game said false.
        /// </summary>
        public static void Postfix(Player __instance, ref bool __result)
        {
            if (__instance == Player.m_localPlayer)
            {
                if (IsHoeEquipped(__instance) || IsCultivatorActive(__instance))
                {
                    if (Plugin.BrushShape == BrushShape.Square && SquareRotationInputMode != SquareRotationMode.ButtonsOnly)
                    {
                        __result = true;
                    }
                }
            }
        }
    }

    // ---------------------------------------------------------------------------
    // 2. HUD Scroll Wheel Zoom Suppression
    //    Prevents the Valheim camera from zooming in/out when adjusting active
    //    terrain brush parameters using the scroll wheel.
    // ---------------------------------------------------------------------------

    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    public static class ZInput_GetMouseScrollWheel_Patch
    {
        /// <summary>
        /// ZInput.GetMouseScrollWheel itself is patched, so every caller reads 0 while these
        /// conditions hold, not only the camera.
        /// </summary>
        public static bool Prefix(ref float __result)
        {
            // Outside place mode, or without the hoe or cultivator, the original runs and zoom
            // works as usual.
            if (Player.m_localPlayer != null && Player.m_localPlayer.InPlaceMode())
            {
                if (IsHoeEquipped(Player.m_localPlayer) || IsCultivatorActive(Player.m_localPlayer))
                {
                    bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                    bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

                    // Suppress camera zoom if Alt is held, Shift is held while adjusting height, or any adjust mode is active
                    if (altHeld || (shiftHeld && ActiveAdjustMode == AdjustMode.Height)
                                || ActiveAdjustMode != AdjustMode.None)
                    {
                        // A zero result means the caller sees no wheel movement at all for this
                        // frame's query.
                        __result = 0f;
                        return false; // Suppress original method
                    }

                    // Suppress camera zoom scroll for a square brush in buttons-only rotation mode
                    if (Plugin.BrushShape == BrushShape.Square &&
                        SquareRotationInputMode == SquareRotationMode.ButtonsOnly)
                    {
                        __result = 0f;
                        return false; // Suppress camera zoom scroll
                    }
                }
            }

            // No suppression applies, so the game method returns the real wheel value.
            return true;
        }
    }

    // ---------------------------------------------------------------------------
    // 3. Farming Grid Multi-Plant Batch Planting Control
    //    When Farming Grid points are active, intercepts TryPlacePiece for plants/crops
    //    to instruct the visualizer to plant the entire grid in a single call.
    // ---------------------------------------------------------------------------

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    public static class Player_TryPlacePiece_Patch
    {
        /// <summary>
        /// True only while ExecuteFarmingGridPlanting runs from the prefix below, and public so
        /// other code can tell that a placement belongs to a batch. The finally block resets it
        /// even when planting throws, so it cannot stay set.
        /// </summary>
        public static bool IsExecutingFarmingGrid = false;

        /// <summary>
        /// VeryHigh priority puts this prefix ahead of lower-priority TryPlacePiece prefixes, so
        /// the batch planter claims the call before they act.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        public static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Each guard below hands the call back to the game: another player, no piece, neither
            // tool held, or a terrain tool piece.
            if (__instance != Player.m_localPlayer || piece == null)
            {
                return true;
            }

            if (!IsHoeEquipped(__instance) && !IsCultivatorActive(__instance))
            {
                return true;
            }

            if (CustomPieces.CustomPieceManager.IsTerrainToolPiece(piece, piece.gameObject))
            {
                return true;
            }

            // Needs a piece that resolves as a plant or pickable, the Farming Grid option on, and
            // at least one active grid point; with zero points a single plant goes through normal
            // placement.
            if (Plugin.IsPlantOrPickablePiece(piece, out Plant plant, out _) && FarmingGridEnabled && Visuals.FarmingGridVisualizer.Instance.ActivePointCount >= 1)
            {
                // This is a valid plant piece, and we have an active Farming Grid.
                // Run the batch planting loop and skip the original method!
                IsExecutingFarmingGrid = true;
                try
                {
                    Plugin.LogDebugAction($"TryPlacePiece: Intercepted '{piece.name}' for Farming Grid batch planting system ({Visuals.FarmingGridVisualizer.Instance.ActivePointCount} points)");
                    Plugin.ExecuteFarmingGridPlanting(__instance, piece, plant, true);
                    // False tells the caller that TryPlacePiece placed nothing itself, since all
                    // planting happened inside ExecuteFarmingGridPlanting.
                    __result = false;
                    return false; // SKIP Original TryPlacePiece completely!
                }
                finally
                {
                    IsExecutingFarmingGrid = false;
                }
            }

            return true;
        }
    }

    // ---------------------------------------------------------------------------
    // 4. Ghost Instantiation Crash Guard
    //    Prevents plants and pickables from crashing when instantiated as ghost copies.
    // ---------------------------------------------------------------------------
    [HarmonyPatch]
    public static class PlantGhostPatch
    {
        /// <summary>
        /// An object without a ZNetView gets no Plant.Awake at all, so none of Plant's own setup
        /// runs on it; objects that have one run Awake normally.
        /// </summary>
        [HarmonyPatch(typeof(Plant), "Awake"), HarmonyPrefix]
        public static bool Plant_Awake_Prefix(Plant __instance)
        {
            if (__instance == null) return false;
            if (__instance.GetComponent<ZNetView>() == null) return false;
            return true;
        }

        /// <summary>
        /// Same rule as the Plant prefix, applied to Pickable.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), "Awake"), HarmonyPrefix]
        public static bool Pickable_Awake_Prefix(Pickable __instance)
        {
            if (__instance == null) return false;
            if (__instance.GetComponent<ZNetView>() == null) return false;
            return true;
        }
    }

    // ---------------------------------------------------------------------------
    // 5. Cost and Requirement Check Patches
    //    Checks and consumes seed and stone costs for plants and terrain tools when
    //    using a Cultivator or Terrain Hoe, optionally from nearby containers.
    // ---------------------------------------------------------------------------

    [HarmonyPatch(typeof(Player), "HaveRequirements", new System.Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    public static class Player_HaveRequirements_Patch
    {
        // Answers the build check itself for plant and terrain tool pieces and returns false, so
        // the game's requirement list is not consulted. Other pieces, other players and other
        // tools go to the original. Plant seed counts are checked only in CanBuild mode.
        public static bool Prefix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || piece == null)
            {
                return true;
            }

            if (!IsHoeEquipped(__instance) && !IsCultivatorActive(__instance))
            {
                return true;
            }

            // 1. Handle plant seeds cost
            if (!CustomPieces.CustomPieceManager.IsTerrainToolPiece(piece, piece.gameObject) &&
                Plugin.IsPlantOrPickablePiece(piece, out _, out _))
            {
                if (mode == Player.RequirementMode.CanBuild)
                {
                    // Freebuild check + NoCost cheat
                    if (CultivatorCostMode == ResourceCostMode.Freebuild || __instance.NoCostCheat())
                    {
                        __result = true;
                        return false;
                    }

                    // For 0.25 seconds after the last Farming Grid planting, whose Time.time stamp
                    // is held in Plugin, the check passes without counting seeds.
                    if (Time.time - Plugin.LastFarmingGridPlantTime < 0.25f)
                    {
                        __result = true;
                        return false;
                    }

                    // Gives the seed item name, prefab name and required count. An empty item name
                    // means no seed cost is known, and the original check runs.
                    ResolvePlantSeedRequirement(__instance, piece, out string seedItemName, out string seedPrefabName, out int seedCountReq);
                    if (!string.IsNullOrEmpty(seedItemName))
                    {
                        int inventoryCount = __instance.GetInventory()?.CountItems(seedItemName, -1, true) ?? 0;
                        // When nothing is found under the item name, the count is retried under
                        // the prefab name if that name differs, so seeds stored under either name
                        // count.
                        if (inventoryCount <= 0 && !string.IsNullOrEmpty(seedPrefabName) && seedPrefabName != seedItemName)
                        {
                            inventoryCount = __instance.GetInventory()?.CountItems(seedPrefabName, -1, true) ?? 0;
                        }

                        int totalCount = inventoryCount;
                        // Containers are counted only when the inventory alone falls short and
                        // pulling from nearby chests is on. Example: need 3, inventory 1, chests 5
                        // gives 6, so the check passes.
                        if (totalCount < seedCountReq && Plugin.PullSeedsFromNearbyChests)
                        {
                            totalCount += SmarterHoe.Compatibility.NearbyChestsCompat.CountContainerSeeds(__instance, seedItemName, seedPrefabName);
                        }

                        if (totalCount < seedCountReq)
                        {
                            __result = false;
                            return false;
                        }

                        __result = true;
                        return false;
                    }
                }

                // Modes other than CanBuild, and plants with no resolved seed, fall back to the
                // game's own requirement check.
                return true;
            }

            // 2. Handle terrain paving materials
            if (CustomPieces.CustomPieceManager.IsTerrainToolPiece(piece, piece.gameObject))
            {
                // Terrain tools take their cost mode from GetActiveCostMode, not from
                // CultivatorCostMode as plants do.
                if (Plugin.GetActiveCostMode(__instance, false) == ResourceCostMode.Freebuild || __instance.NoCostCheat())
                {
                    Plugin.LogDebugAction($"ResourceCost: HaveRequirements for '{piece.name}' ({mode}) -> bypassed (Freebuild/NoCostCheat)");
                    __result = true;
                    return false;
                }

                // Station range is enforced only when RequireCraftingStation is on, the piece
                // names a station and the mode is CanBuild; the NoWorkbench global key waives it.
                if (Plugin.RequireCraftingStation && piece.m_craftingStation != null && mode == Player.RequirementMode.CanBuild)
                {
                    if (!CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                    {
                        Plugin.LogDebugAction($"ResourceCost: HaveRequirements for '{piece.name}' ({mode}) -> failed (Crafting station '{piece.m_craftingStation.m_name}' not in range)");
                        __result = false;
                        return false;
                    }
                }

                // Also reports whether the piece raises or paves; only those two kinds are charged
                // stone.
                int requiredStone = Plugin.GetTerrainPieceStoneCost(piece, out bool isRaise, out bool isPave);
                if (isRaise || isPave)
                {
                    // In modes other than CanBuild the stone piece is reported as satisfied
                    // without counting.
                    if (mode == Player.RequirementMode.CanBuild)
                    {
                        int availableStone = __instance.GetInventory()?.CountItems("$item_stone", -1, true) ?? 0;
                        // Container stone is counted through the same CountContainerSeeds helper,
                        // under the same PullSeedsFromNearbyChests option used for seeds.
                        if (availableStone < requiredStone && Plugin.PullSeedsFromNearbyChests)
                        {
                            availableStone += SmarterHoe.Compatibility.NearbyChestsCompat.CountContainerSeeds(__instance, "$item_stone", "Stone");
                        }

                        if (availableStone < requiredStone)
                        {
                            Plugin.LogDebugAction($"ResourceCost: HaveRequirements for '{piece.name}' ({mode}) -> failed (Stone required: {requiredStone}, current: {availableStone})");
                            __result = false;
                            return false;
                        }
                    }

                    Plugin.LogDebugAction($"ResourceCost: HaveRequirements for '{piece.name}' ({mode}) -> satisfied (Stone required: {requiredStone})");
                    __result = true;
                    return false;
                }
                else if (piece.name.StartsWith("SmarterHoe_QuenchLava") || piece.m_name == "Quench Lava")
                {
                    if (mode == Player.RequirementMode.CanBuild)
                    {
                        // The cost grows with the square of the radius divided by 3.4 and is at
                        // least 1. Example: BrushRadius 6.8 gives r 2 and 4 required; BrushRadius
                        // 1 gives about 0.09, which rounds to 0 and becomes 1.
                        float r = Plugin.BrushRadius / 3.4f;
                        int required = Mathf.Max(1, Mathf.RoundToInt(r * r));

                        int availableGrausten = __instance.GetInventory()?.CountItems("$item_grausten", -1, true) ?? 0;
                        int availableStone = __instance.GetInventory()?.CountItems("$item_stone", -1, true) ?? 0;
                        if (Plugin.PullSeedsFromNearbyChests)
                        {
                            availableGrausten += SmarterHoe.Compatibility.NearbyChestsCompat.CountContainerSeeds(__instance, "$item_grausten", "Grausten");
                            availableStone += SmarterHoe.Compatibility.NearbyChestsCompat.CountContainerSeeds(__instance, "$item_stone", "Stone");
                        }

                        // Fails only when neither grausten nor stone reaches the required amount
                        // on its own; the two counts are not added together.
                        if (availableGrausten < required && availableStone < required)
                        {
                            __result = false;
                            return false;
                        }
                    }

                    __result = true;
                    return false;
                }

                // Terrain tool pieces that neither use stone nor quench lava keep the game's
                // check.
                return true;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeResources", new System.Type[] { typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int) })]
    public static class Player_ConsumeResources_Patch
    {
        // The piece is not a parameter here, so it is taken from the player's currently selected
        // build piece. With no selection, only the IsPlacingTerrainPiece flag can route the call
        // into the terrain branch.
        public static bool Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            if (__instance != Player.m_localPlayer)
            {
                return true;
            }

            Piece piece = __instance.m_buildPieces?.GetSelectedPiece();
            
            // First, handle plant seed consumption
            if (piece != null && !CustomPieces.CustomPieceManager.IsTerrainToolPiece(piece, piece.gameObject) && Plugin.IsPlantOrPickablePiece(piece, out _, out _))
            {
                if (!IsHoeEquipped(__instance) && !IsCultivatorActive(__instance))
                {
                    return true;
                }

                // Returning false here skips consumption entirely.
                if (CultivatorCostMode == ResourceCostMode.Freebuild || __instance.NoCostCheat())
                {
                    Plugin.LogDebugAction($"ResourceCost: ConsumeResources for plant '{piece?.name}' -> skipped (Cultivator Freebuild/NoCostCheat)");
                    return false;
                }

                // If the Farming Grid is active, the batch planter handles consumption
                if (FarmingGridEnabled && SmarterHoe.Visuals.FarmingGridVisualizer.Instance.ActivePointCount >= 1)
                {
                    Plugin.LogDebugAction($"ResourceCost: ConsumeResources for plant '{piece?.name}' -> skipped (handled by Farming Grid batch planter)");
                    return false;
                }

                // This is a single-plant placement
                if (piece != null)
                {
                    // seedAmount is written into the first requirement entry, so any later
                    // consumption by the game takes the amount this call computed. The edit
                    // changes the passed requirement object in place.
                    ResolvePlantSeedRequirement(__instance, piece, out string seedItemName, out string seedPrefabName, out int seedAmount);
                    
                    // Modify requirement amount dynamically to match the scaled amount
                    if (requirements != null && requirements.Length > 0 && requirements[0] != null)
                    {
                        if (requirements[0].m_amount != seedAmount)
                        {
                            requirements[0].m_amount = seedAmount;
                        }
                    }

                    // Pull seeds from inventory and nearby chests unless an external container mod handles it
                    if (Plugin.PullSeedsFromNearbyChests && !SmarterHoe.Compatibility.NearbyChestsCompat.IsExternalContainerModLoaded() && !string.IsNullOrEmpty(seedItemName))
                    {
                        SmarterHoe.Compatibility.NearbyChestsCompat.PullSeeds(__instance, seedItemName, seedPrefabName, seedAmount, out int invPulled, out int containerPulled);
                        Plugin.LogDebugAction($"ResourceCost: ConsumeResources for single plant '{piece.name}' -> consumed {seedAmount} '{seedItemName}' ({invPulled} inv, {containerPulled} chests)");
                        // Returning false after the pull stops the game from removing the seeds a
                        // second time. Without a pull (option off, an external container mod
                        // loaded, or no seed name), control continues below. A plant not flagged
                        // as a terrain placement then reaches the final return true, and the game
                        // consumes the rewritten amount.
                        return false;
                    }
                }
            }

            // Second, handle terrain tool cost (Cost 0 = Freebuild)
            if (!IsHoeEquipped(__instance) && !IsCultivatorActive(__instance))
            {
                return true;
            }

            // The IsPlacingTerrainPiece flag also marks the call as a terrain tool when the
            // selected piece is not recognised as one, or is null.
            bool isCustomTerrainTool = piece != null && CustomPieces.CustomPieceManager.IsTerrainToolPiece(piece, piece.gameObject);
            if (!isCustomTerrainTool && PlacePiecePatch.IsPlacingTerrainPiece)
            {
                isCustomTerrainTool = true;
            }

            if (isCustomTerrainTool)
            {
                // Freebuild or NoCostCheat skips consumption even when piece is null. A null piece
                // under any other mode ends at the final return true.
                if (Plugin.GetActiveCostMode(__instance, false) == ResourceCostMode.Freebuild || __instance.NoCostCheat())
                {
                    Plugin.LogDebugAction($"ResourceCost: ConsumeResources for '{piece?.name ?? "terrain"}' -> skipped (Freebuild/NoCostCheat)");
                    return false;
                }
                else if (piece != null)
                {
                    int stoneCost = Plugin.GetTerrainPieceStoneCost(piece, out bool isRaise, out bool isPave);
                    bool useStone = isRaise || isPave;

                    if (useStone)
                    {
                        if (stoneCost > 0)
                        {
                            // Three outcomes: pull from inventory and containers, remove from the
                            // inventory only, or, with an external container mod loaded, remove
                            // nothing here.
                            if (Plugin.PullSeedsFromNearbyChests && !SmarterHoe.Compatibility.NearbyChestsCompat.IsExternalContainerModLoaded())
                            {
                                SmarterHoe.Compatibility.NearbyChestsCompat.PullSeeds(__instance, "$item_stone", "Stone", stoneCost, out int invPulled, out int containerPulled);
                                Plugin.LogDebugAction($"ResourceCost: ConsumeResources for '{piece.name}' -> consumed {stoneCost} stone ({invPulled} from inventory, {containerPulled} from containers)");
                            }
                            else if (!SmarterHoe.Compatibility.NearbyChestsCompat.IsExternalContainerModLoaded())
                            {
                                __instance.GetInventory()?.RemoveItem("$item_stone", stoneCost, -1, true);
                                Plugin.LogDebugAction($"ResourceCost: ConsumeResources for '{piece.name}' -> consumed {stoneCost} stone dynamically");
                            }
                        }
                        // Runs the original only when stone is owed and an external container mod
                        // is loaded, leaving the removal to the game path. With zero cost, or
                        // after removal here, the original is skipped. Example: cost 5 with no
                        // external mod removes 5 and returns false.
                        return stoneCost > 0 && SmarterHoe.Compatibility.NearbyChestsCompat.IsExternalContainerModLoaded();
                    }
                    else if (piece.name.StartsWith("SmarterHoe_QuenchLava") || piece.m_name == "Quench Lava")
                    {
                        // Quench Lava skips the original, and this method removes nothing for it.
                        return false;
                    }
                }
            }

            // Plants not handled above, and other terrain pieces, consume through the game's
            // method.
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), "HaveStamina")]
    public static class Character_HaveStamina_Patch
    {
        /// <summary>
        /// Character.HaveStamina is patched, so the local-player test compares the Character
        /// instance with Player.m_localPlayer. Two cases report enough stamina: free building with
        /// the hoe or cultivator, or the 0.25 second window after a Farming Grid planting.
        /// </summary>
        public static bool Prefix(Character __instance, ref bool __result)
        {
            if (__instance == Player.m_localPlayer)
            {
                if (Plugin.GetActiveCostMode(Player.m_localPlayer, false) == ResourceCostMode.Freebuild || Player.m_localPlayer.NoCostCheat())
                {
                    if (IsHoeEquipped(Player.m_localPlayer) || IsCultivatorActive(Player.m_localPlayer))
                    {
                        __result = true;
                        return false;
                    }
                }

                if (IsHoeEquipped(Player.m_localPlayer) || IsCultivatorActive(Player.m_localPlayer))
                {
                    if (Time.time - Plugin.LastFarmingGridPlantTime < 0.25f)
                    {
                        __result = true;
                        return false;
                    }
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "GetBuildStamina")]
    public static class Player_GetBuildStamina_Patch
    {
        /// <summary>
        /// The same two conditions as the HaveStamina patch make the build stamina cost 0, instead
        /// of reporting stamina as sufficient.
        /// </summary>
        public static bool Prefix(Player __instance, ref float __result)
        {
            if (__instance == Player.m_localPlayer)
            {
                if (Plugin.GetActiveCostMode(__instance, false) == ResourceCostMode.Freebuild || __instance.NoCostCheat())
                {
                    if (IsHoeEquipped(__instance) || IsCultivatorActive(__instance))
                    {
                        __result = 0f;
                        return false;
                    }
                }

                if (IsHoeEquipped(__instance) || IsCultivatorActive(__instance))
                {
                    if (Time.time - Plugin.LastFarmingGridPlantTime < 0.25f)
                    {
                        __result = 0f;
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
