/*
 * Runs after Player.UpdatePlacementGhost for the local player while the hoe or cultivator is
 * active, and shapes the placement ghost, the brush visualizers and placement validity. When a new
 * ghost object appears, it sorts the piece into terrain tool, ramp, or tool exempt from the
 * altitude lock. It also caches the ghost's projectors, renderers and base radius in static fields
 * that later frames with the same ghost reuse. Non-terrain plant pieces go to the farming grid.
 * Terrain tools get scaled visuals, an optional altitude lock and stone-cost checks.
 * LastUpdateFrame lets the other placement patches skip a second run in the same frame.
 */
using System;
using HarmonyLib;
using SmarterHoe.Compatibility;
using SmarterHoe.CustomPieces;
using SmarterHoe.Visuals;
using SmarterHoe.I18n;
using UnityEngine;
using System.Linq;

namespace SmarterHoe.Patches;

[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
public static class HoePlacementPatch
{
    /// <summary>
    /// Set to Time.frameCount on every local-player run; the UpdatePlacement fallback compares
    /// against it.
    /// </summary>
    public static int LastUpdateFrame = -1;

    /// <summary>
    /// The fields below form a cache tied to this ghost reference. They are refilled only when the
    /// player's placement ghost becomes a different object.
    /// </summary>
    private static GameObject _cachedGhost;
    private static Piece _cachedPiece;
    private static Transform _cachedGhostOnly;
    private static Projector[] _cachedProjectors = Array.Empty<Projector>();
    private static CircleProjector[] _cachedCircleProjectors = Array.Empty<CircleProjector>();
    private static Renderer[] _cachedGhostRenderers = Array.Empty<Renderer>();
    /// <summary>
    /// Used as the scaling base when GetBaseRadius yields 0.01 or less.
    /// </summary>
    private static float _cachedBaseRadius = 3.4f;
    private static bool _cachedIsTerrainTool = false;
    private static bool _cachedIsRampPiece = false;
    private static bool _cachedIsSpecialNonLockTool = false;

    /// <summary>
    /// Priority.Last orders this postfix after other postfixes on UpdatePlacementGhost, so its
    /// changes to the ghost are the last ones made in that frame.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    public static void Postfix(Player __instance)
    {
        Execute(__instance);
    }

    public static void Execute(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        LastUpdateFrame = Time.frameCount;

        bool isHoeActive = Plugin.IsHoeEquipped(__instance);
        bool isCultivatorActive = Plugin.IsCultivatorActive(__instance);

        if (!isHoeActive && !isCultivatorActive)
        {
            SquareBrushVisualizer.Instance.Hide();
            CircleBrushVisualizer.Instance.Hide();
            FarmingGridVisualizer.Instance.Hide();
            // Leaving both tools puts the piece requirements back to what Plugin stored before it
            // changed them.
            Plugin.RestoreOriginalPieceRequirements();
            return;
        }

        GameObject ghost = __instance.m_placementGhost;
        if (ghost == null)
        {
            SquareBrushVisualizer.Instance.Hide();
            CircleBrushVisualizer.Instance.Hide();
            FarmingGridVisualizer.Instance.Hide();
            Plugin.RestoreOriginalPieceRequirements();
            return;
        }

        // When the ghost is the same object as last frame, this whole block is skipped and the
        // cached classification is used.
        if (ghost != _cachedGhost)
        {
            _cachedGhost = ghost;
            _cachedPiece = ghost.GetComponent<Piece>();

            // _cachedGhost is already set at this point, so later frames with this same ghost skip
            // the cache block and reach the non-terrain branch, which checks _cachedPiece for
            // null.
            if (_cachedPiece == null)
            {
                _cachedIsTerrainTool = false;
                SquareBrushVisualizer.Instance.Hide();
                CircleBrushVisualizer.Instance.Hide();
                FarmingGridVisualizer.Instance.Hide();
                return;
            }

            string pieceName = _cachedPiece.name;
            string pieceDisplayName = _cachedPiece.m_name ?? "";

            _cachedIsTerrainTool = CustomPieceManager.IsTerrainToolPiece(_cachedPiece, ghost);
            // This branch handles the first frame of a new non-terrain ghost. Later frames with
            // the same ghost take the matching branch further down.
            if (!_cachedIsTerrainTool)
            {
                Plugin.RestoreOriginalStoneAmounts();
                SquareBrushVisualizer.Instance.Hide();
                CircleBrushVisualizer.Instance.Hide();

                if (!ghost.activeSelf)
                {
                    FarmingGridVisualizer.Instance.Hide();
                    return;
                }

                if (Plugin.FarmingGridEnabled && Plugin.IsPlantOrPickablePiece(_cachedPiece, out Plant plant, out _))
                {
                    UpdateFarmingGridWithCostCheck(__instance, _cachedPiece, plant, ghost);
                }
                else
                {
                    FarmingGridVisualizer.Instance.Hide();
                }
                return;
            }

            // A ramp is recognised by the name prefix on the piece or the ghost, or by its display
            // name.
            _cachedIsRampPiece = pieceName.StartsWith("SmarterHoe_Ramp") ||
                                 ghost.name.StartsWith("SmarterHoe_Ramp") ||
                                 (pieceDisplayName == "Smooth Ramp");

            // Pieces matched here keep their own height, because the altitude lock below is not
            // applied to them.
            _cachedIsSpecialNonLockTool = _cachedIsRampPiece ||
                                          pieceName.StartsWith("SmarterHoe_ResetTerrain") ||
                                          pieceName.StartsWith("SmarterHoe_SmoothTerrain") ||
                                          pieceName.StartsWith("SmarterHoe_ClearDebris") ||
                                          pieceName.StartsWith("SmarterHoe_QuenchLava") ||
                                          pieceName.StartsWith("cultivate") ||
                                          pieceName.StartsWith("replant") ||
                                          pieceDisplayName == "$piece_cultivate" ||
                                          pieceDisplayName == "$piece_replant" ||
                                          pieceDisplayName == "Cultivate" ||
                                          pieceDisplayName == "Replant" ||
                                          pieceDisplayName == "Restore Terrain" ||
                                          pieceDisplayName == "Soften Terrain" ||
                                          pieceDisplayName == "Clear Debris" ||
                                          pieceDisplayName == "Quench Lava";

            _cachedGhostOnly = FindGhostOnly(ghost.transform);
            _cachedProjectors = ghost.GetComponentsInChildren<Projector>(true) ?? Array.Empty<Projector>();
            _cachedCircleProjectors = ghost.GetComponentsInChildren<CircleProjector>(true) ?? Array.Empty<CircleProjector>();
            // Only renderers that are enabled when the cache is built are stored, so the per-frame
            // toggle below never turns on a renderer that started disabled.
            _cachedGhostRenderers = Array.FindAll(ghost.GetComponentsInChildren<Renderer>(true) ?? Array.Empty<Renderer>(), r => r != null && r.enabled);
            _cachedBaseRadius = GetBaseRadius(_cachedPiece);
            if (_cachedBaseRadius <= 0.01f) _cachedBaseRadius = 3.4f;

            if (_cachedIsRampPiece)
            {
                // This turns off the global altitude-lock setting, not just the lock for this
                // ghost, so it stays off after switching to another tool.
                Plugin.AltitudeLockEnabled = false;
            }
        }

        if (!_cachedIsTerrainTool)
        {
            SquareBrushVisualizer.Instance.Hide();
            CircleBrushVisualizer.Instance.Hide();

            if (!ghost.activeSelf)
            {
                FarmingGridVisualizer.Instance.Hide();
                return;
            }

            if (_cachedPiece != null && Plugin.FarmingGridEnabled && Plugin.IsPlantOrPickablePiece(_cachedPiece, out Plant plant, out _))
            {
                UpdateFarmingGridWithCostCheck(__instance, _cachedPiece, plant, ghost);
            }
            else
            {
                FarmingGridVisualizer.Instance.Hide();
            }
            return;
        }

        FarmingGridVisualizer.Instance.Hide();

        if (!ghost.activeSelf)
        {
            SquareBrushVisualizer.Instance.Hide();
            CircleBrushVisualizer.Instance.Hide();
            return;
        }

        ModCompatibilityManager.HideGizmoVisualsIfHoeEquipped(__instance);
        ModCompatibilityManager.ClampTerrainRotationForPerfectPlacement(__instance);

        // Ramps always take the circle path, whatever brush shape is selected.
        bool isSquare = (Plugin.BrushShape == BrushShape.Square) && !_cachedIsRampPiece;
        bool enableSquareRotation = isSquare && (Plugin.SquareRotationInputMode != SquareRotationMode.ButtonsOnly);
        
        if (_cachedPiece != null)
        {
            // The vanilla rotation of the piece is allowed only for a square brush whose rotation
            // input mode is not ButtonsOnly.
            _cachedPiece.m_canRotate = enableSquareRotation;
        }

        Piece selectedPiece = __instance.m_buildPieces?.GetSelectedPiece();
        Plugin.SyncTerrainPieceRequirements(__instance, selectedPiece);
        Plugin.SyncTerrainPieceRequirements(__instance, _cachedPiece);
        // Square brushes rotate by the configured step; everything else rotates by the vanilla
        // 22.5 degrees.
        __instance.m_placeRotationDegrees = isSquare ? Plugin.SquareRotationStep : 22.5f;

        // For a ramp, half the ramp width serves as the radius. For example, a RampWidth of 8
        // gives 4, and with the default base of 3.4 the ghost scale is about 1.18.
        float visualRadius = _cachedIsRampPiece ? Plugin.RampWidth * 0.5f : Plugin.BrushRadius;
        float scale = visualRadius / _cachedBaseRadius;

        bool useCustomCircle = Plugin.UseCustomCircleBrush;
        // The vanilla ghost visuals are shown only for a circle brush when the custom circle
        // visualizer is off; otherwise the visualizers draw the brush.
        bool ghostOnlyVisible = !isSquare && !useCustomCircle;

        if (_cachedGhostOnly != null)
        {
            _cachedGhostOnly.gameObject.SetActive(ghostOnlyVisible);
            if (ghostOnlyVisible) _cachedGhostOnly.localScale = new Vector3(scale, scale, scale);
        }

        for (int i = 0; i < _cachedProjectors.Length; i++)
        {
            Projector proj = _cachedProjectors[i];
            if (proj != null)
            {
                proj.enabled = ghostOnlyVisible;
                if (ghostOnlyVisible) proj.orthographicSize = visualRadius;
            }
        }

        for (int i = 0; i < _cachedCircleProjectors.Length; i++)
        {
            CircleProjector cp = _cachedCircleProjectors[i];
            if (cp != null)
            {
                cp.enabled = ghostOnlyVisible;
                // Circle projectors on child objects are also deactivated, but the ghost root is
                // left active so the ghost itself stays alive.
                if (cp.gameObject != ghost) cp.gameObject.SetActive(ghostOnlyVisible);
                if (ghostOnlyVisible) cp.m_radius = visualRadius;
                else if (cp.m_segments != null)
                {
                    for (int j = 0; j < cp.m_segments.Count; j++)
                    {
                        if (cp.m_segments[j] != null && cp.m_segments[j].activeSelf) cp.m_segments[j].SetActive(false);
                    }
                }
            }
        }

        for (int i = 0; i < _cachedGhostRenderers.Length; i++)
        {
            Renderer rend = _cachedGhostRenderers[i];
            if (rend != null) rend.enabled = ghostOnlyVisible;
        }

        Vector3 currentPos = ghost.transform.position;
        // The altitude lock moves the ghost itself to the locked height, so the visualizers below
        // are drawn at that height.
        if (Plugin.AltitudeLockEnabled && !_cachedIsSpecialNonLockTool)
        {
            currentPos.y = Plugin.LockedAltitude;
            ghost.transform.position = currentPos;
        }

        if (isSquare)
        {
            CircleBrushVisualizer.Instance.Hide();
            SquareBrushVisualizer.Instance.Show(
                currentPos,
                ghost.transform.rotation,
                visualRadius,
                (Plugin.AltitudeLockEnabled && !_cachedIsSpecialNonLockTool) ? Plugin.LockedAltitude : (float?)null
            );
        }
        else
        {
            SquareBrushVisualizer.Instance.Hide();
            if (useCustomCircle)
            {
                CircleBrushVisualizer.Instance.Show(
                    currentPos,
                    visualRadius,
                    (Plugin.AltitudeLockEnabled && !_cachedIsSpecialNonLockTool) ? Plugin.LockedAltitude : (float?)null
                );
            }
            else
            {
                CircleBrushVisualizer.Instance.Hide();
            }
        }

        // The cost mode follows the active tool: the cultivator uses its own mode, and the hoe
        // uses the general one.
        ResourceCostMode currentCostMode = isCultivatorActive ? Plugin.CultivatorCostMode : Plugin.CostMode;
        if (currentCostMode == ResourceCostMode.Freebuild || __instance.NoCostCheat())
        {
            // In free build only the missing-station status is turned into Valid; any other
            // invalid status is left as it is.
            if (__instance.m_placementStatus == Player.PlacementStatus.ExtensionMissingStation)
            {
                __instance.m_placementStatus = Player.PlacementStatus.Valid;
                __instance.SetPlacementGhostValid(true);
            }
        }
        else if (currentCostMode == ResourceCostMode.BalancedSurvival)
        {
            // In balanced survival mode only raise and paved-road pieces cost stone. Chest stone
            // counts only when the inventory falls short.
            int requiredStone = Plugin.GetTerrainPieceStoneCost(selectedPiece ?? _cachedPiece, out bool isRaise, out bool isPave);
            // BalancedSurvival charges stone only for raise and pave pieces; for other terrain
            // pieces the cost is ignored.
            if (isRaise || isPave)
            {
                int availableStone = __instance.GetInventory()?.CountItems("$item_stone", -1, true) ?? 0;
                // Chest stone is counted only when the inventory alone is short, and only if
                // pulling from nearby chests is enabled.
                if (availableStone < requiredStone && Plugin.PullSeedsFromNearbyChests)
                {
                    availableStone += NearbyChestsCompat.CountContainerSeeds(__instance, "$item_stone", "Stone");
                }
                // This can only mark the ghost invalid; it never sets it back to valid.
                if (availableStone < requiredStone) __instance.SetPlacementGhostValid(false);
            }
        }
    }

    /// <summary>
    /// Finds the first descendant named "_GhostOnly". It checks the direct children first, then
    /// searches each child depth-first, and returns null if there is none. The parent's own name is
    /// never matched.
    /// </summary>
    public static Transform FindGhostOnly(Transform parent)
    {
        Transform t = parent.Find("_GhostOnly");
        if (t != null) return t;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == "_GhostOnly") return child;
            Transform found = FindGhostOnly(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Updates the farming grid, syncs the plant requirements and sets validity. The grid is
    /// updated first so that ValidPointCount and HasAnySeed reflect this frame. With no valid grid
    /// points the ghost is invalid whatever the cost mode. Outside free build and BalancedSurvival,
    /// nothing further is checked.
    /// </summary>
    private static void UpdateFarmingGridWithCostCheck(Player player, Piece piece, Plant plant, GameObject ghostObj)
    {
        FarmingGridVisualizer.Instance.UpdateGrid(player, piece, plant, ghostObj);
        
        Piece selectedPiece = player.m_buildPieces?.GetSelectedPiece();
        // The selected piece is synced separately only when it differs from the ghost's piece, so
        // the same piece is not synced twice.
        if (selectedPiece != null && selectedPiece != piece)
        {
            Plugin.SyncPlantPieceRequirements(player, selectedPiece, plant);
        }
        Plugin.SyncPlantPieceRequirements(player, piece, plant);

        if (FarmingGridVisualizer.Instance.ValidPointCount <= 0)
        {
            player.SetPlacementGhostValid(false);
        }
        else
        {
            if (Plugin.CultivatorCostMode == ResourceCostMode.Freebuild || player.NoCostCheat()) return;

            if (Plugin.CultivatorCostMode == ResourceCostMode.BalancedSurvival)
            {
                Plugin.ResolvePlantSeedRequirement(player, piece, out string seedToken, out _, out _);
                if (!string.IsNullOrEmpty(seedToken))
                {
                    // The ghost is invalid only when the piece resolves to a seed token and the
                    // grid reports that no seed is available.
                    if (FarmingGridVisualizer.Instance.HasAnySeed == false)
                    {
                        player.SetPlacementGhostValid(false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Works out the radius the ghost is scaled against. It returns the first positive source in
    /// this order: harvest radius, the largest TerrainOp radius, the largest active TerrainModifier
    /// radius, and finally BaseHoeRadius. For example, TerrainOp radii of 0, 2, 0, 0 and 3 give 3.
    /// </summary>
    public static float GetBaseRadius(Piece piece)
    {
        if (piece != null)
        {
            if (piece.m_harvest && piece.m_harvestRadius > 0.01f) return piece.m_harvestRadius;
            TerrainOp terrainOp = piece.GetComponentInChildren<TerrainOp>(true);
            if (terrainOp != null && terrainOp.m_settings != null)
            {
                float subRadius = Mathf.Max(terrainOp.m_settings.GetRadius(), terrainOp.m_settings.m_paintRadius);
                subRadius = Mathf.Max(subRadius, terrainOp.m_settings.m_levelRadius);
                subRadius = Mathf.Max(subRadius, terrainOp.m_settings.m_raiseRadius);
                subRadius = Mathf.Max(subRadius, terrainOp.m_settings.m_smoothRadius);
                if (subRadius > 0.01f) return subRadius;
            }
            TerrainModifier mod = piece.GetComponentInChildren<TerrainModifier>(true);
            if (mod != null)
            {
                // The level radius counts only when m_level is set and the smooth radius only when
                // m_smooth is set; the paint radius always counts.
                float modRadius = Mathf.Max(mod.m_level ? mod.m_levelRadius : 0.0f, Mathf.Max(mod.m_smooth ? mod.m_smoothRadius : 0.0f, mod.m_paintRadius));
                if (modRadius > 0.01f) return modRadius;
            }
        }
        return CustomPieceManager.BaseHoeRadius;
    }
}
