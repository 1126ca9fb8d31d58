using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SmarterHoe.CustomPieces;
using SmarterHoe.Visuals;
using SmarterHoe.Undo;
using SmarterHoe.I18n;
using SmarterHoe.Compatibility;
using UnityEngine;

namespace SmarterHoe
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Unity calls Update once per frame. Input.GetKeyDown is only true in the frame a key goes
        /// down, so each toggle below fires once per press, while Input.GetKey checks fire on every
        /// frame the key is held. The hold-to-level block returns early on failed checks, so it has
        /// to remain the last work in this method or those returns would skip later blocks.
        /// </summary>
        private void Update()
        {
            // Null before a character exists. The guard below returns on null, and every later
            // dereference of player relies on that guard having run first.
            Player player = Player.m_localPlayer;

            // 0. Global Left-Click Release Detection for Continuous Sweep undo transaction
            if (!Input.GetMouseButton(0) && UndoManager.IsContinuousSweepActive)
            {
                // This sits before the player and menu guards so a sweep transaction is still
                // closed on release even if the player has died, entered a cutscene or opened a
                // menu in the meantime. It only needs the button state and the UndoManager flag,
                // not a held tool.
                UndoManager.FinishContinuousSweep();
            }

            // A dead or cutscene player gets the original placement distance back and the ramp
            // preview hidden. InstanceIfExists with a null-conditional call means nothing is
            // hidden when no ramp visualizer has been created yet.
            if (player == null || player.IsDead() || player.InCutscene())
            {
                RestorePlaceDistance();
                Visuals.RampVisualizer.InstanceIfExists?.Hide();
                return;
            }

            // Skip all SmarterHoe scanning, distance checks, virtual inventory injection, and visuals
            // if chat is focused or game menus/popups are open to prevent game lag and FPS drops.
            if ((Chat.instance != null && Chat.instance.HasFocus()) || 
                Console.IsVisible() || TextInput.IsVisible() || 
                Menu.IsVisible() || Hud.IsPieceSelectionVisible())
            {
                // Returning here leaves every mode, the reach extension and all visualizers
                // exactly as they were, so typing in chat does not reset them. It also means no
                // hotkey below can fire while text input or a menu has focus, even if the key
                // matches a SmarterHoe binding.
                return;
            }

            bool isHoe = IsHoeEquipped(player);
            bool isCultivator = IsCultivatorActive(player);
            // isHoeLike merges both tools for the shared features. isHoe and isCultivator are kept
            // separate because the cost-toggle block chooses between stone scaling, cultivator
            // cost and hoe cost depending on which tool is held.
            bool isHoeLike = isHoe || isCultivator;
            // Extend reach while a hoe or cultivator is active, otherwise restore the original place distance
            if (isHoeLike)
            {
                // Runs on every frame the tool is active, and RestorePlaceDistance runs on every
                // frame it is not, so switching away from the tool gives the normal reach back on
                // the very next frame.
                ExtendHoeReach(player);
            }
            else
            {
                RestorePlaceDistance();
            }

            // Restore cost scaling and reset modifiers if walking away
            if (!isHoe && !isCultivator)
            {
                // Everything in this block runs on every frame without a hoe or cultivator. It
                // restores stone and plant amounts, clears the adjust mode and altitude lock,
                // hides every visualizer and drops both measure points, so no mode or preview is
                // left over when the tool returns and measuring restarts from point A.
                RestoreOriginalStoneAmounts();
                ActiveAdjustMode = AdjustMode.None;
                AltitudeLockEnabled = false;
                Visuals.SquareBrushVisualizer.Instance.Hide();
                Visuals.CircleBrushVisualizer.Instance.Hide();
                // RaisePreviewVisualizer is accessed with a null-conditional call here and below,
                // so these lines do nothing while it has no value.
                RaisePreviewVisualizer?.Hide();
                Visuals.RampVisualizer.Instance.Hide();
                RestoreOriginalPlantAmounts();
                Visuals.FarmingGridVisualizer.Instance.Hide();
                MeasureModeActive = false;
                _measurePointA = null;
                _measurePointB = null;
                Visuals.MeasureVisualizer.Instance.Hide();
            }

            bool hasGhost = player.m_placementGhost != null;
            // hasGhost only says the ghost object exists; ghostActive also needs it to be active.
            // Features that use the ghost's position (altitude lock, ramp waypoints, terrain
            // reset, elevation grid, hold-to-level) require ghostActive, while the width keys and
            // square rotation only need hasGhost.
            bool ghostActive = hasGhost && player.m_placementGhost.activeSelf;
            // The Piece is only looked up while a hoe-like tool is held, so for any other build
            // tool currentPiece is null and isTerrainTool, isFarmingTool, isRampPiece and
            // isHoeRaiseOp are all false.
            Piece currentPiece = (hasGhost && isHoeLike) ? player.m_placementGhost.GetComponent<Piece>() : null;
            // Terrain-tool classification is done first. Because isFarmingTool requires
            // !isTerrainTool, one piece is never both, which lets shared keys such as the shape
            // toggle and width keys act only once per frame.
            bool isTerrainTool = (isHoe || isCultivator) && currentPiece != null && CustomPieces.CustomPieceManager.IsTerrainToolPiece(currentPiece, player.m_placementGhost);
            Plant? activePlant = null;
            // activePlant is filled only through this out parameter; it stays null when
            // short-circuiting skips the call, and it is later passed to
            // ShowFarmingGridRadiusNotice. The Pickable result is discarded.
            bool isFarmingTool = isHoeLike && currentPiece != null && !isTerrainTool && IsPlantOrPickablePiece(currentPiece, out activePlant, out Pickable _);

            // Force reload/setup of SmarterHoe tools if the player's build piece table is a fresh instance
            // (e.g. upon character session selection after game start, or after a core game reload).
            if (player.m_buildPieces != _lastCheckedPieceTable)
            {
                // The table is compared by reference, and the field is updated before anything
                // else, so this block runs once per new piece table instance rather than every
                // frame.
                _lastCheckedPieceTable = player.m_buildPieces;
                if (_lastCheckedPieceTable != null)
                {
                    if (CustomPieces.CustomPieceManager.IsHoePieceTable(_lastCheckedPieceTable))
                    {
                        // Hoe piece tables are passed to TryInitPieces, and any other table to
                        // RemoveCustomPiecesFrom, so the outcome depends only on what
                        // IsHoePieceTable reports for the new table.
                        CustomPieces.CustomPieceManager.TryInitPieces(_lastCheckedPieceTable);
                    }
                    else
                    {
                        CustomPieces.CustomPieceManager.RemoveCustomPiecesFrom(_lastCheckedPieceTable);
                        // Turn off altitude lock when switching to a non-Hoe build menu,
                        // unless the cultivator is active.
                        if (!isCultivator)
                        {
                            // With the cultivator active the altitude lock is kept even though its
                            // table is not a hoe table, because the cultivator counts as a
                            // hoe-like tool for the rest of this method.
                            AltitudeLockEnabled = false;
                        }
                    }
                }
                else
                {
                    // No build piece table: always release altitude lock.
                    AltitudeLockEnabled = false;
                }
            }

            if (currentPiece != null && isTerrainTool)
            {
                // Called on every frame a terrain piece is selected, and again right after each
                // brush, height, shape or cost change below, so the piece's requirements are
                // recomputed in the same frame as the change.
                SyncTerrainPieceRequirements(player, currentPiece);
            }

            // 3. Handle Hotkeys
            bool isAlt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            // Shift is read once and reused: it selects area harvest, the stone-scaling toggle,
            // redo on the undo key, and height scrolling together with Alt. The Height key toggle
            // ignores presses made with Shift.
            bool isShiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            // Area harvest (Shift + AreaHarvestKey) and harvest-filter cycling
            if (AreaHarvestEnabled)
            {
                // With HarvestRequiresFarmingTool off, any held item can area-harvest. When the
                // harvest key is E, the game's Use button also triggers it. IsLookingAtHarvestable
                // is evaluated last, so it is only called on frames where Shift and the key
                // already match.
                if ((!HarvestRequiresFarmingTool || isHoeLike) && isShiftHeld
                    && (Input.GetKeyDown(AreaHarvestKey)
                        || (AreaHarvestKey == KeyCode.E
                            && ZInput.instance != null && ZInput.GetButtonDown("Use")))
                    && IsLookingAtHarvestable(player))
                {
                    ExecuteAreaHarvest(player);
                }

                // Filter cycling is gated only by the key, not by the held tool, so it works with
                // any item while area harvest is enabled; binding the key to KeyCode.None turns it
                // off.
                if (_harvestFilterCycleKey.Value != KeyCode.None && Input.GetKeyDown(_harvestFilterCycleKey.Value))
                {
                    CycleHarvestFilter(player);
                }
            }
            else if ((isHoeLike) && isShiftHeld && Input.GetKeyDown(AreaHarvestKey) && IsLookingAtHarvestable(player))
            {
                // Area Harvest disabled: explain which config option enables it.
                string toggleKey = _enableAreaHarvest?.Value ?? false ? "EnableCultivatorFeatures / EnableCultivatorOnHoe" : "EnableAreaHarvest";
                // Reached only when area harvest is off and a hoe-like tool is used with Shift and
                // the key. When the _enableAreaHarvest entry is true (a null entry counts as
                // false) the notice names the cultivator options, otherwise it names
                // EnableAreaHarvest.
                ShowHudNotice($"<color=#FFCC88>[SmarterHoe]</color> Area Harvest is DISABLED — enable <b>{toggleKey}</b> in the mod config (F1).");
            }

            // 2. Measurement Mode activation / deactivation / point marking
            if ((isHoeLike) && _measureKey.Value != KeyCode.None && Input.GetKeyDown(_measureKey.Value))
            {
                // Measure mode is a three-press cycle: the first press stores A, the second stores
                // B, the third clears both. The state lives in MeasureModeActive plus two nullable
                // points, and _measurePointB == null is what separates the second press from the
                // third.
                if (!MeasureModeActive)
                {
                    // First press: Activate Measurement mode and record Point A
                    if (TryGetAimPoint(player, out Vector3 pointA))
                    {
                        // The mode only turns on when an aim point was found, so MeasureModeActive
                        // is never true without A. B is cleared so that the next press is treated
                        // as the second press.
                        MeasureModeActive = true;
                        _measurePointA = pointA;
                        _measurePointB = null;
                        ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Measure: <b>Point A</b> set at {pointA.y:F2}m — press [{_measureKey.Value}] again for Point B");
                        LogDebugAction($"Measure mode activated. Point A: {pointA}");
                    }
                    else
                    {
                        ShowHudNotice("<color=#FF8888>[SmarterHoe]</color> Measure: aim at terrain or a surface first!");
                    }
                }
                else if (_measurePointB == null)
                {
                    // Second press: Record Point B and display stats
                    if (TryGetAimPoint(player, out Vector3 pointB))
                    {
                        _measurePointB = pointB;
                        // _measurePointA.Value always has a value here, because every path that
                        // sets MeasureModeActive true sets A with it, and every path that clears A
                        // also turns the mode off.
                        var slope = CalculateSlope(_measurePointA.Value, pointB);
                        // Vector3.Distance is the straight 3D distance, not the horizontal one:
                        // points 3 m apart horizontally and 4 m apart vertically report 5.0m.
                        float dist = Vector3.Distance(_measurePointA.Value, pointB);
                        ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Measure: <b>{dist:F1}m</b> | Δh {slope.verticalDelta:F2}m | Slope {slope.angleDeg:F1}° ({slope.gradePct:F0}%)");
                        LogDebugAction($"Measure Point B set: {pointB}. Distance {_measurePointA.Value}-{pointB}: {dist:F2}m, slope {slope.angleDeg:F1}°");
                    }
                    else
                    {
                        ShowHudNotice("<color=#FF8888>[SmarterHoe]</color> Measure: aim at terrain or a surface first!");
                    }
                }
                else
                {
                    // Third press: Clear and turn off mode
                    _measurePointA = null;
                    // Third press: both points and the mode are cleared together, keeping the rule
                    // that the mode is never active without A.
                    _measurePointB = null;
                    MeasureModeActive = false;
                    Visuals.MeasureVisualizer.Instance.Hide();
                    ShowHudNotice("<color=#88FFFF>[SmarterHoe]</color> Measure mode: <b>OFF</b>");
                    LogDebugAction("Measure mode deactivated (points cleared)");
                }
            }

            // Pressing Escape cancels/clears measurement mode
            if (MeasureModeActive && Input.GetKeyDown(KeyCode.Escape))
            {
                // Checked after the measure key, so a frame in which both the measure key and
                // Escape go down ends with the mode off.
                _measurePointA = null;
                _measurePointB = null;
                MeasureModeActive = false;
                Visuals.MeasureVisualizer.Instance.Hide();
                ShowHudNotice("<color=#88FFFF>[SmarterHoe]</color> Measure mode: <b>OFF</b>");
                LogDebugAction("Measure mode deactivated via Escape");
            }

            // Update Measure Visualizer each frame if mode is active
            if (MeasureModeActive && _measurePointA != null)
            {
                // TryGetAimPoint is called every frame while measuring. When it finds nothing,
                // currentPoint is null and the visualizer only receives the stored points for that
                // frame.
                Vector3? currentPoint = TryGetAimPoint(player, out Vector3 aimPoint) ? aimPoint : (Vector3?)null;
                Visuals.MeasureVisualizer.Instance.Show(_measurePointA.Value, _measurePointB, currentPoint);
            }

            if (isTerrainTool)
            {
                // Modifier toggle keys
                if (Input.GetKeyDown(_areaKey.Value))
                {
                    // Area and Height are exclusive values of ActiveAdjustMode. Pressing the same
                    // key again returns to None, and pressing the other key switches directly
                    // without passing through None.
                    ActiveAdjustMode = ActiveAdjustMode == AdjustMode.Area ? AdjustMode.None : AdjustMode.Area;
                    ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> {HoeLocalization.Localize("Adjusting: Area")}{(ActiveAdjustMode == AdjustMode.Area ? " (Scroll wheel to resize radius)" : ": <b>OFF</b>")}");
                    LogDebugAction($"Adjust Mode set to Area (Brush Radius: {BrushRadius:F1}m)");
                }
                else if (!isShiftHeld && Input.GetKeyDown(_heightKey.Value))
                {
                    ActiveAdjustMode = ActiveAdjustMode == AdjustMode.Height ? AdjustMode.None : AdjustMode.Height;
                    // A negative SelectedRaiseHeight means digging, so the text shows the absolute
                    // depth: a height of -0.50 reads as Lower Depth: 0.50m.
                    string heightText = SelectedRaiseHeight < 0f
                        ? $"Lower Depth: {Mathf.Abs(SelectedRaiseHeight):F2}m (Excavate)"
                        : $"Raise Height: {SelectedRaiseHeight:F2}m";
                    ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> {HoeLocalization.Localize("Adjusting: Height")}{(ActiveAdjustMode == AdjustMode.Height ? $" ({heightText} - Scroll to change, negative to dig)" : ": <b>OFF</b>")}");
                    LogDebugAction($"Adjust Mode set to Height ({heightText})");
                }
            }
            else if (isFarmingTool)
            {
                // Height mode has no effect on farming pieces, so it is dropped as soon as one is
                // selected. Area mode is kept because for farming pieces it resizes the grid.
                if (ActiveAdjustMode == AdjustMode.Height) ActiveAdjustMode = AdjustMode.None;

                if (Input.GetKeyDown(_areaKey.Value))
                {
                    // Area adjust is only switched while the farming grid is enabled; otherwise
                    // the notice points to the grid toggle key and ActiveAdjustMode keeps its
                    // previous value.
                    if (!FarmingGridEnabled)
                    {
                        ShowHudNotice($"<color=#FFCC88>[SmarterHoe]</color> Farming Grid is OFF — press [{_farmingGridToggleKey.Value}] to enable it first.");
                    }
                    else
                    {
                        ActiveAdjustMode = ActiveAdjustMode == AdjustMode.Area ? AdjustMode.None : AdjustMode.Area;
                        string areaState = ActiveAdjustMode == AdjustMode.Area ? "ACTIVE (Scroll to resize)" : "OFF";
                        ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Farming Grid Area Adjust: <b>{areaState}</b>");
                    }
                    // Logged whether or not the mode actually changed, so the log shows the
                    // current mode after each press.
                    LogDebugAction($"Farming Grid Area Adjust mode toggled: {ActiveAdjustMode} (Radius: {FarmingGridRadius:F1}m)");
                }
            }

            // Evaluate canonical ramp piece state dynamically for both catalog selection and placement ghosting scenarios
            bool isRampPiece = isTerrainTool && currentPiece != null &&
                               (currentPiece.name.StartsWith("SmarterHoe_Ramp") ||
                                currentPiece.gameObject.name.StartsWith("SmarterHoe_Ramp") ||
                                currentPiece.m_name == "Smooth Ramp");

            // Ramp and raise detection test both the Piece name and its GameObject name by prefix.
            // A raise piece is also recognised by a TerrainOp whose settings raise, and the ?.
            // chain makes a piece with no TerrainOp count as not raising. isRampPiece later keeps
            // ramps out of sweeps and hold-to-level.
            bool isHoeRaiseOp = isTerrainTool && currentPiece != null &&
                                (currentPiece.name.StartsWith("raise") || currentPiece.gameObject.name.StartsWith("raise") ||
                                 currentPiece.GetComponent<TerrainOp>()?.m_settings?.m_raise == true);

            // The raise preview needs the config entry present and on, a raise piece and a ghost.
            // Any other case falls to the else branch and hides the preview, so it never lingers
            // after switching pieces.
            if (_enableRaisePreview != null && _enableRaisePreview.Value && isHoeRaiseOp && hasGhost && player.m_placementGhost != null)
            {
                Vector3 ghostPos = player.m_placementGhost.transform.position;
                // The 0.1 m slack keeps the preview valid right at the reach limit: with a maximum
                // place distance of 20 m a ghost up to 20.1 m away still counts as in range.
                bool distanceOk = Vector3.Distance(player.transform.position, ghostPos) <= player.m_maxPlaceDistance + 0.1f;

                // Only the stone amount matters for the preview colour; both out flags from the
                // cost lookup are discarded.
                int requiredStone = GetTerrainPieceStoneCost(currentPiece, out bool _, out bool _);
                bool hasStone = true;
                // Freebuild or the no-cost cheat skip the check entirely and leave hasStone true.
                if (CostMode != ResourceCostMode.Freebuild && !player.NoCostCheat())
                {
                    int playerStone = player.GetInventory()?.CountItems("$item_stone") ?? 0;
                    if (playerStone >= requiredStone)
                    {
                        hasStone = true;
                    }
                    else if (PullSeedsFromNearbyChests)
                    {
                        // Container stone is only counted when the player's own stone falls short,
                        // so the container scan is skipped when the inventory already has enough.
                        // Example: 5 carried, 8 required and 4 in nearby containers gives 9, which
                        // passes.
                        hasStone = (playerStone + SmarterHoe.Compatibility.NearbyChestsCompat.CountContainerSeeds(player, "$item_stone", "Stone")) >= requiredStone;
                    }
                    else
                    {
                        hasStone = false;
                    }
                }

                bool isPreviewValid = distanceOk && hasStone;
                // Validity is passed in as a flag alongside the valid and invalid colours and
                // alphas; an invalid preview is still drawn rather than hidden.
                RaisePreviewVisualizer?.SetVisuals(ghostPos, player.m_placementGhost.transform.rotation, BrushShape, BrushRadius, SelectedRaiseHeight, isPreviewValid, _cachedValidColor, _cachedInvalidColor, _validPreviewAlpha.Value, _invalidPreviewAlpha.Value);
            }
            else
            {
                RaisePreviewVisualizer?.Hide();
            }

            if (isTerrainTool)
            {
                // Brush modifiers: scroll adjusts height or radius depending on the active mode and modifiers.
                float scroll = Input.GetAxis("Mouse ScrollWheel");
                // The 0.01 dead zone ignores small axis noise. Any scroll past it moves one whole
                // configured step, whatever the scroll amount.
                if (Mathf.Abs(scroll) > 0.01f)
                {
                    // Height takes priority over radius: Height mode, or Alt and Shift together,
                    // change the height, so Alt with Shift never reaches the Alt-only radius
                    // branch below.
                    if (ActiveAdjustMode == AdjustMode.Height || (isAlt && isShiftHeld))
                    {
                        // Adjust Height
                        float step = _raiseStep.Value;

                        if (scroll > 0.01f)
                        {
                            float minHeight = IsBeyondGameLimitAllowed() ? -MaxTerrainDelta : _minRaise.Value;
                            // Bounds come from the min and max raise config unless going past the
                            // game limit is allowed, in which case the range is -MaxTerrainDelta
                            // to +MaxTerrainDelta. Rounding to two decimals keeps repeated steps
                            // from drifting: 0.30 plus a 0.10 step gives exactly 0.40.
                            SelectedRaiseHeight = Mathf.Clamp(Mathf.Round((SelectedRaiseHeight + step) * 100f) / 100f, minHeight, IsBeyondGameLimitAllowed() ? MaxTerrainDelta : _maxRaise.Value);
                        }
                        else
                        {
                            float minHeight = IsBeyondGameLimitAllowed() ? -MaxTerrainDelta : _minRaise.Value;
                            // The same clamp and rounding downward; with a negative minimum the
                            // height can cross zero into digging.
                            SelectedRaiseHeight = Mathf.Clamp(Mathf.Round((SelectedRaiseHeight - step) * 100f) / 100f, minHeight, IsBeyondGameLimitAllowed() ? MaxTerrainDelta : _maxRaise.Value);
                        }

                        // The new height is written back to its config entry, so the config value
                        // and SelectedRaiseHeight stay equal after each scroll.
                        _raiseHeight.Value = SelectedRaiseHeight;
                        // Resynced after the change because stone cost can scale with both radius
                        // and height, as the scaling toggle's notice states.
                        SyncTerrainPieceRequirements(player, currentPiece);

                        if (SelectedRaiseHeight < 0f)
                        {
                            ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Lower Ground: <b>{Mathf.Abs(SelectedRaiseHeight):F2}m (Excavate)</b>");
                            LogDebugAction($"Lower Depth adjusted to {Mathf.Abs(SelectedRaiseHeight):F2}m (Step: {step:F2}m)");
                        }
                        else
                        {
                            ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Raise Height: <b>{SelectedRaiseHeight:F2}m</b>");
                            LogDebugAction($"Raise Height adjusted to {SelectedRaiseHeight:F2}m (Step: {step:F2}m)");
                        }
                    }
                    else if (isAlt || (ActiveAdjustMode == AdjustMode.Area))
                    {
                        // Adjust Brush Radius (or Ramp Width if corridor is active)
                        float step = _brushRadiusStep.Value;
                        if (scroll > 0.01f)
                        {
                            // Radius is rounded to one decimal and clamped to 0.5..MaxBrushRadius:
                            // from 0.6 with a 0.5 step, scrolling down gives 0.1, which is clamped
                            // back to 0.5.
                            BrushRadius = Mathf.Clamp(Mathf.Round((BrushRadius + step) * 10f) / 10f, 0.5f, MaxBrushRadius);
                        }
                        else
                        {
                            BrushRadius = Mathf.Clamp(Mathf.Round((BrushRadius - step) * 10f) / 10f, 0.5f, MaxBrushRadius);
                        }

                        // Automatically sync Ramp Width if in ramp mode to keep UI/visualizer in alignment
                        if (isRampPiece || RampWaypoints.Count > 0)
                        {
                            // In ramp mode the ramp width is kept at twice the radius, rounded to
                            // 0.1 and clamped to 1..2×MaxBrushRadius: a radius of 2.5 gives a
                            // width of 5.0.
                            _rampWidth.Value = Mathf.Clamp(Mathf.Round((BrushRadius * 2f) * 10f) / 10f, 1f, MaxBrushRadius * 2f);
                        }

                        // Persisting the radius in its config entry keeps BrushRadius and the
                        // config value equal, as every radius change below also does.
                        _brushRadiusConfig.Value = BrushRadius;
                        SyncTerrainPieceRequirements(player, currentPiece);
                        ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Brush Radius: <b>{BrushRadius:F1}m</b>");
                        LogDebugAction($"Brush Radius adjusted via scroll to {BrushRadius:F1}m");
                    }
                }
                // Alt + IncreaseWidthKey / DecreaseWidthKey adjust the brush radius.
                else if (isAlt && Input.GetKeyDown(_increaseWidthKey.Value))
                {
                    // Alt with the width keys is the keyboard form of the radius scroll. It sits
                    // in the else chain after the scroll check, so it only runs on frames without
                    // scroll input.
                    BrushRadius = Mathf.Clamp(Mathf.Round((BrushRadius + _brushRadiusStep.Value) * 10f) / 10f, 0.5f, MaxBrushRadius);
                    _brushRadiusConfig.Value = BrushRadius;
                    SyncTerrainPieceRequirements(player, currentPiece);
                    ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Brush Radius: <b>{BrushRadius:F1}m</b>");
                    if (isRampPiece || RampWaypoints.Count > 0)
                    {
                        _rampWidth.Value = Mathf.Clamp(Mathf.Round((BrushRadius * 2f) * 10f) / 10f, 1f, MaxBrushRadius * 2f);
                    }
                    LogDebugAction($"Brush Radius increased to {BrushRadius:F1}m");
                }
                else if (isAlt && Input.GetKeyDown(_decreaseWidthKey.Value))
                {
                    BrushRadius = Mathf.Clamp(Mathf.Round((BrushRadius - _brushRadiusStep.Value) * 10f) / 10f, 0.5f, MaxBrushRadius);
                    _brushRadiusConfig.Value = BrushRadius;
                    SyncTerrainPieceRequirements(player, currentPiece);
                    ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Brush Radius: <b>{BrushRadius:F1}m</b>");
                    if (isRampPiece || RampWaypoints.Count > 0)
                    {
                        _rampWidth.Value = Mathf.Clamp(Mathf.Round((BrushRadius * 2f) * 10f) / 10f, 1f, MaxBrushRadius * 2f);
                    }
                    LogDebugAction($"Brush Radius decreased to {BrushRadius:F1}m");
                }
                else if (!isAlt && (isRampPiece || RampWaypoints.Count > 0))
                {
                    // Unmodified keys adjust ramp width and brush radius synchronously as double-width corridor
                    if (Input.GetKeyDown(_increaseWidthKey.Value))
                    {
                        // Without Alt and while a ramp is in use, width leads and the radius
                        // follows at half of it: a width of 4.0 plus a 1.0 step gives 5.0 and a
                        // radius of 2.5. Width is clamped to 1..2×MaxBrushRadius before the radius
                        // is derived.
                        _rampWidth.Value = Mathf.Clamp(Mathf.Round((_rampWidth.Value + _rampWidthStep.Value) * 10f) / 10f, 1f, MaxBrushRadius * 2f);
                        BrushRadius = Mathf.Clamp(Mathf.Round((_rampWidth.Value * 0.5f) * 10f) / 10f, 0.5f, MaxBrushRadius);
                        _brushRadiusConfig.Value = BrushRadius;
                        ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Ramp Width: <b>{_rampWidth.Value:F1}m</b>");
                        LogDebugAction($"Ramp Width increased to {_rampWidth.Value:F1}m");
                    }
                    else if (Input.GetKeyDown(_decreaseWidthKey.Value))
                    {
                        _rampWidth.Value = Mathf.Clamp(Mathf.Round((_rampWidth.Value - _rampWidthStep.Value) * 10f) / 10f, 1f, MaxBrushRadius * 2f);
                        BrushRadius = Mathf.Clamp(Mathf.Round((_rampWidth.Value * 0.5f) * 10f) / 10f, 0.5f, MaxBrushRadius);
                        _brushRadiusConfig.Value = BrushRadius;
                        ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Ramp Width: <b>{_rampWidth.Value:F1}m</b>");
                        LogDebugAction($"Ramp Width decreased to {_rampWidth.Value:F1}m");
                    }
                }
                else if (!isAlt && hasGhost)
                {
                    // Unmodified keys adjust brush radius directly as single-width area terrain levelling
                    if (Input.GetKeyDown(_increaseWidthKey.Value))
                    {
                        // Outside ramp mode the unmodified width keys resize the brush directly,
                        // but only while a placement ghost exists.
                        BrushRadius = Mathf.Clamp(Mathf.Round((BrushRadius + _brushRadiusStep.Value) * 10f) / 10f, 0.5f, MaxBrushRadius);
                        _brushRadiusConfig.Value = BrushRadius;
                        SyncTerrainPieceRequirements(player, currentPiece);
                        ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Brush Radius: <b>{BrushRadius:F1}m</b>");
                        if (isRampPiece || RampWaypoints.Count > 0)
                        {
                            _rampWidth.Value = Mathf.Clamp(Mathf.Round((BrushRadius * 2f) * 10f) / 10f, 1f, MaxBrushRadius * 2f);
                        }
                        LogDebugAction($"Brush Radius increased to {BrushRadius:F1}m");
                    }
                    else if (Input.GetKeyDown(_decreaseWidthKey.Value))
                    {
                        BrushRadius = Mathf.Clamp(Mathf.Round((BrushRadius - _brushRadiusStep.Value) * 10f) / 10f, 0.5f, MaxBrushRadius);
                        _brushRadiusConfig.Value = BrushRadius;
                        SyncTerrainPieceRequirements(player, currentPiece);
                        ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Brush Radius: <b>{BrushRadius:F1}m</b>");
                        if (isRampPiece || RampWaypoints.Count > 0)
                        {
                            _rampWidth.Value = Mathf.Clamp(Mathf.Round((BrushRadius * 2f) * 10f) / 10f, 1f, MaxBrushRadius * 2f);
                        }
                        LogDebugAction($"Brush Radius decreased to {BrushRadius:F1}m");
                    }
                }
            }

            // Farming Grid Toggle Key
            if (isHoeLike && Input.GetKeyDown(_farmingGridToggleKey.Value))
            {
                // Only the config entry is flipped here; the notice and the hide step below read
                // FarmingGridEnabled after the flip.
                _enableFarmingGrid.Value = !_enableFarmingGrid.Value;
                string state = FarmingGridEnabled ? "<color=#88FF88>ENABLED</color>" : "<color=#FF8888>DISABLED</color>";
                ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Farming Grid: <b>{state}</b>");
                LogDebugAction($"Farming Grid toggled: {(FarmingGridEnabled ? "ENABLED" : "DISABLED")}");

                // Refresh ghost and max place distances immediately
                player.SetupPlacementGhost();

                // When the grid turns off, the plant amounts are restored before SetupPieceInfo
                // runs, so the piece panel is rebuilt from the restored amounts.
                if (!FarmingGridEnabled)
                {
                    Visuals.FarmingGridVisualizer.Instance.Hide();
                    RestoreOriginalPlantAmounts();
                    // Refresh the piece info panel
                    if (currentPiece != null)
                    {
                        Hud.instance?.SetupPieceInfo(currentPiece);
                    }
                }
            }

            if (isFarmingTool)
            {
                // Toggle Shape (Square/Circle)
                if (Input.GetKeyDown(_toggleBrushShapeKey.Value))
                {
                    // This shares BrushShape with the terrain toggle further down. A piece is
                    // never both a farming and a terrain piece in the same frame, so one key press
                    // flips the shape only once.
                    BrushShape = BrushShape == BrushShape.Square ? BrushShape.Circle : BrushShape.Square;
                    _brushShapeConfig.Value = BrushShape;
                    string shapeText = BrushShape == BrushShape.Square ? HoeLocalization.Localize("Square") : HoeLocalization.Localize("Circle");
                    ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Grid Shape: <b>{shapeText.ToUpper()}</b>");
                    LogDebugAction($"Farming Grid Shape toggled to {BrushShape}");
                }

                float scroll = Input.GetAxis("Mouse ScrollWheel");
                // For farming pieces scroll only resizes the grid while Alt is held or Area mode
                // is on; otherwise the scroll is not handled here.
                if (Mathf.Abs(scroll) > 0.01f)
                {
                    // Alt + Scroll or Area Adjust mode active + scroll: adjust the grid radius
                    if (isAlt || (ActiveAdjustMode == AdjustMode.Area))
                    {
                        float step = _brushRadiusStep.Value;
                        if (scroll > 0.01f)
                        {
                            // The farming grid radius uses the same rounding and
                            // 0.5..MaxBrushRadius clamp as the terrain brush, with its own config
                            // entry.
                            FarmingGridRadius = Mathf.Clamp(Mathf.Round((FarmingGridRadius + step) * 10f) / 10f, 0.5f, MaxBrushRadius);
                        }
                        else
                        {
                            FarmingGridRadius = Mathf.Clamp(Mathf.Round((FarmingGridRadius - step) * 10f) / 10f, 0.5f, MaxBrushRadius);
                        }
                        _farmingGridRadiusConfig.Value = FarmingGridRadius;
                        // The notice gets the plant found during classification, which may be
                        // null, along with the selected piece.
                        ShowFarmingGridRadiusNotice(activePlant, currentPiece);
                        LogDebugAction($"Farming Grid Radius adjusted via scroll to {FarmingGridRadius:F1}m");
                    }
                }
                // Alt + IncreaseWidthKey / DecreaseWidthKey
                else if (isAlt && Input.GetKeyDown(_increaseWidthKey.Value))
                {
                    FarmingGridRadius = Mathf.Clamp(Mathf.Round((FarmingGridRadius + _brushRadiusStep.Value) * 10f) / 10f, 0.5f, MaxBrushRadius);
                    _farmingGridRadiusConfig.Value = FarmingGridRadius;
                    ShowFarmingGridRadiusNotice(activePlant, currentPiece);
                    LogDebugAction($"Farming Grid Radius increased to {FarmingGridRadius:F1}m");
                }
                else if (isAlt && Input.GetKeyDown(_decreaseWidthKey.Value))
                {
                    FarmingGridRadius = Mathf.Clamp(Mathf.Round((FarmingGridRadius - _brushRadiusStep.Value) * 10f) / 10f, 0.5f, MaxBrushRadius);
                    _farmingGridRadiusConfig.Value = FarmingGridRadius;
                    ShowFarmingGridRadiusNotice(activePlant, currentPiece);
                    LogDebugAction($"Farming Grid Radius decreased to {FarmingGridRadius:F1}m");
                }
                else if (!isAlt && Input.GetKeyDown(_increaseWidthKey.Value))
                {
                    // Unlike terrain pieces, the farming grid radius changes with the width keys
                    // whether or not Alt is held; both forms do the same thing.
                    FarmingGridRadius = Mathf.Clamp(Mathf.Round((FarmingGridRadius + _brushRadiusStep.Value) * 10f) / 10f, 0.5f, MaxBrushRadius);
                    _farmingGridRadiusConfig.Value = FarmingGridRadius;
                    ShowFarmingGridRadiusNotice(activePlant, currentPiece);
                    LogDebugAction($"Farming Grid Radius increased to {FarmingGridRadius:F1}m");
                }
                else if (!isAlt && Input.GetKeyDown(_decreaseWidthKey.Value))
                {
                    FarmingGridRadius = Mathf.Clamp(Mathf.Round((FarmingGridRadius - _brushRadiusStep.Value) * 10f) / 10f, 0.5f, MaxBrushRadius);
                    _farmingGridRadiusConfig.Value = FarmingGridRadius;
                    ShowFarmingGridRadiusNotice(activePlant, currentPiece);
                    LogDebugAction($"Farming Grid Radius decreased to {FarmingGridRadius:F1}m");
                }

                // Rotate Square + Plant with dedicated square-shortcut keys
                if (_resetSquareRotationKey.Value != KeyCode.None && Input.GetKeyDown(_resetSquareRotationKey.Value))
                {
                    // m_placeRotation is used as a step counter, not degrees; zeroing it together
                    // with the ghost's rotation gives an unrotated square.
                    player.m_placeRotation = 0;
                    if (player.m_placementGhost != null)
                    {
                        player.m_placementGhost.transform.rotation = Quaternion.Euler(0f, 0f, 0f);
                    }
                    ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> {HoeLocalization.Localize("Square Rotation Reset: 0°")}");
                    LogDebugAction("Farming Grid Square Rotation reset to 0°");
                }
                else if (_squareRotationMode.Value != SquareRotationMode.ScrollWheelOnly)
                {
                    // Left and right in the same frame cancel out, because the counter is
                    // decremented and then incremented.
                    bool isSqLeft = Input.GetKeyDown(_rotateSquareLeftKey.Value);
                    bool isSqRight = Input.GetKeyDown(_rotateSquareRightKey.Value);

                    if (isSqLeft || isSqRight)
                    {
                        if (isSqLeft) player.m_placeRotation--;
                        if (isSqRight) player.m_placeRotation++;

                        // The step falls back to 22.5 degrees when the configured step is 0.1 or
                        // less, so the counter always maps to a positive angle: counter 3 with a
                        // 15 degree step gives 45°.
                        float step = _squareRotationStep.Value > 0.1f ? _squareRotationStep.Value : 22.5f;
                        if (player.m_placementGhost != null)
                        {
                            // The ghost is set to counter × step around the vertical axis, so each
                            // press turns it by exactly one whole step.
                            player.m_placementGhost.transform.rotation = Quaternion.Euler(0f, player.m_placeRotation * step, 0f);
                        }

                        // Mathf.Repeat wraps negative counters into 0..360: counter -2 with a 22.5
                        // degree step logs 315°.
                        LogDebugAction($"Farming Grid Rotation: {Mathf.Repeat(player.m_placeRotation * step, 360f):F0}°");
                    }
                }
            }

            // 4. Toggle Shape (Hotkey)
            if (Input.GetKeyDown(_toggleBrushShapeKey.Value) && isTerrainTool)
            {
                // Terrain shape toggle; this uses the same key as the farming toggle above, but
                // only one of the two branches can match in a frame.
                BrushShape = BrushShape == BrushShape.Square ? BrushShape.Circle : BrushShape.Square;

                // Proactively hide visualizers so stale boundary boxes don't linger across types
                if (BrushShape == BrushShape.Square)
                    Visuals.CircleBrushVisualizer.Instance.Hide();
                else
                    Visuals.SquareBrushVisualizer.Instance.Hide();

                // The new shape is persisted and requirements resynced, since the brush shape is
                // one of the values passed into the cost lookups.
                _brushShapeConfig.Value = BrushShape;
                SyncTerrainPieceRequirements(player, currentPiece);
                string shapeText = BrushShape == BrushShape.Square ? HoeLocalization.Localize("Square") : HoeLocalization.Localize("Circle");
                ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Brush Shape: <b>{shapeText.ToUpper()}</b>");
                LogDebugAction($"Brush Shape toggled to {BrushShape}");
            }

            // 5. Square Brush Rotation (dedicated shortcut keys + configurable mode)
            if (isTerrainTool && BrushShape == BrushShape.Square && hasGhost)
            {
                // The reset and rotation keys here mirror the farming-grid handling, but only for
                // square terrain brushes with a ghost.
                if (_resetSquareRotationKey.Value != KeyCode.None && Input.GetKeyDown(_resetSquareRotationKey.Value))
                {
                    player.m_placeRotation = 0;
                    if (player.m_placementGhost != null)
                    {
                        player.m_placementGhost.transform.rotation = Quaternion.Euler(0f, 0f, 0f);
                    }
                    ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> {HoeLocalization.Localize("Square Rotation Reset: 0°")}");
                    LogDebugAction("Square Brush Rotation reset to 0°");
                }
                else if (_squareRotationMode.Value != SquareRotationMode.ScrollWheelOnly)
                {
                    bool isSqLeft = Input.GetKeyDown(_rotateSquareLeftKey.Value);
                    bool isSqRight = Input.GetKeyDown(_rotateSquareRightKey.Value);

                    if (isSqLeft || isSqRight)
                    {
                        if (isSqLeft) player.m_placeRotation--;
                        if (isSqRight) player.m_placeRotation++;

                        float step = _squareRotationStep.Value > 0.1f ? _squareRotationStep.Value : 22.5f;
                        if (player.m_placementGhost != null)
                        {
                            player.m_placementGhost.transform.rotation = Quaternion.Euler(0f, player.m_placeRotation * step, 0f);
                        }
                    }
                }

                // Compared against the last announced value rather than the key presses, so any
                // change to the counter, whatever its source, produces one notice for the new
                // angle.
                if (player.m_placeRotation != _lastPlaceRotation)
                {
                    _lastPlaceRotation = player.m_placeRotation;
                    float step = _squareRotationStep.Value > 0.1f ? _squareRotationStep.Value : 22.5f;
                    // Wrapped to 0..360 for display: counter 17 with a 22.5 degree step is 382.5,
                    // shown as 22 or 23 depending on rounding of 22.5.
                    float angle = Mathf.Repeat(player.m_placeRotation * step, 360f);
                    ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> {HoeLocalization.Localize("Square Rotation")}: <b>{angle:F0}°</b>");
                    LogDebugAction($"Square Brush Rotation: {angle:F0}°");
                }
            }

            // 6. Toggle Cost Mode (Hotkey)
            if (Input.GetKeyDown(_toggleCostKey.Value))
            {
                // Branch order matters: Shift with a hoe or terrain piece toggles stone scaling;
                // otherwise a farming piece or the cultivator toggles the cultivator cost mode;
                // otherwise a hoe or terrain piece toggles the hoe cost mode. Shift with the
                // cultivator and no terrain piece falls to the cultivator branch.
                if (isShiftHeld && (isTerrainTool || isHoe))
                {
                    // Toggle stone cost scaling mode (Shift + Cost Hotkey)
                    if (_configSync.IsLocked && !_configSync.IsAdmin)
                    {
                        // While the synced config is locked, only admins can flip the value;
                        // everyone else just gets a notice naming the current setting.
                        ShowHudNotice($"<color=#FF5555>[SmarterHoe]</color> Stone scaling is locked by server ({ScaleStoneCostWithBrush})");
                    }
                    else
                    {
                        // After flipping, the terrain piece's requirements are resynced in the
                        // same frame, so the displayed cost matches the new scaling mode at once.
                        _scaleStoneCostWithBrush.Value = !_scaleStoneCostWithBrush.Value;
                        if (currentPiece != null)
                        {
                            SyncTerrainPieceRequirements(player, currentPiece);
                        }
                        string scalingText = _scaleStoneCostWithBrush.Value ? "DYNAMIC (Radius & Height)" : "FLAT (Vanilla 2 Stone)";
                        ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Stone Cost Scaling: <b>{scalingText}</b>");
                        LogDebugAction($"Stone cost scaling toggled to {_scaleStoneCostWithBrush.Value}");
                    }
                }
                else if (isFarmingTool || isCultivator)
                {
                    // Toggle cultivator seeds cost mode
                    if (_configSync.IsLocked && !_configSync.IsAdmin)
                    {
                        ShowHudNotice($"<color=#FF5555>[SmarterHoe]</color> Cultivator cost mode is locked by the server ({CultivatorCostMode})");
                        LogDebugAction($"Cultivator cost mode toggle attempted but locked by server ({CultivatorCostMode})");
                    }
                    else
                    {
                        // Only BalancedSurvival switches to Freebuild; any other value switches
                        // back to BalancedSurvival.
                        if (CultivatorCostMode == ResourceCostMode.BalancedSurvival)
                        {
                            _cultivatorCostMode.Value = ResourceCostMode.Freebuild;
                            // Refresh the piece info panel
                            if (currentPiece != null)
                            {
                                // Cultivator cost changes refresh the Hud piece panel directly,
                                // while the hoe branch below resyncs terrain requirements instead.
                                Hud.instance?.SetupPieceInfo(currentPiece);
                            }
                            ShowHudNotice($"<color=#FFAA00>[SmarterHoe]</color> Cultivator Cost Mode: <b>{HoeLocalization.Localize("Freebuild").ToUpper()} (Seeds Free)</b>");
                            LogDebugAction("Cultivator Cost Mode toggled to Freebuild (infinite seeds)");
                        }
                        else
                        {
                            _cultivatorCostMode.Value = ResourceCostMode.BalancedSurvival;
                            if (currentPiece != null)
                            {
                                Hud.instance?.SetupPieceInfo(currentPiece);
                            }
                            ShowHudNotice($"<color=#55FF55>[SmarterHoe]</color> Cultivator Cost Mode: <b>{HoeLocalization.Localize("Balanced Survival").ToUpper()} (Seeds Consumed)</b>");
                            LogDebugAction("Cultivator Cost Mode toggled to BalancedSurvival (seeds consumed)");
                        }
                    }
                }
                else if (isTerrainTool || isHoe)
                {
                    if (_configSync.IsLocked && !_configSync.IsAdmin)
                    {
                        ShowHudNotice($"<color=#FF5555>[SmarterHoe]</color> Cost mode is locked by the server ({CostMode})");
                        LogDebugAction($"Cost mode toggle attempted but locked by server ({CostMode})");
                    }
                    else
                    {
                        // Same two-way rule for the hoe: BalancedSurvival goes to Freebuild, and
                        // anything else goes to BalancedSurvival.
                        if (CostMode == ResourceCostMode.BalancedSurvival)
                        {
                            _resourceCostMode.Value = ResourceCostMode.Freebuild;
                            if (currentPiece != null)
                            {
                                SyncTerrainPieceRequirements(player, currentPiece);
                            }
                            ShowHudNotice($"<color=#FFAA00>[SmarterHoe]</color> Hoe Cost Mode: <b>{HoeLocalization.Localize("Freebuild").ToUpper()} (Costs OFF)</b>");
                            LogDebugAction("Hoe Cost Mode toggled to Freebuild (no resource costs)");
                        }
                        else
                        {
                            _resourceCostMode.Value = ResourceCostMode.BalancedSurvival;
                            if (currentPiece != null)
                            {
                                SyncTerrainPieceRequirements(player, currentPiece);
                            }
                            ShowHudNotice($"<color=#55FF55>[SmarterHoe]</color> Hoe Cost Mode: <b>{HoeLocalization.Localize("Balanced Survival").ToUpper()} (Costs ON)</b>");
                            LogDebugAction("Hoe Cost Mode toggled to BalancedSurvival (full survival costs)");
                        }
                    }
                }
            }

            // 7. Snap Altitude to Target
            if (Input.GetKeyDown(_snapAltitudeKey.Value) && isTerrainTool)
            {
                // Snapping only happens with a terrain piece selected; the key does nothing for
                // other pieces.
                TrySnapAltitude(player);
            }

            // 8. Toggle Altitude Lock
            if (Input.GetKeyDown(_altitudeLockKey.Value))
            {
                // Turning the lock off works with any tool state, while turning it on needs an
                // active terrain ghost and takes the ghost's current height as the locked
                // altitude.
                if (AltitudeLockEnabled)
                {
                    AltitudeLockEnabled = false;
                    ShowHudNotice($"<color=#FF8888>[SmarterHoe]</color> {HoeLocalization.Localize("Altitude Lock")}: <b>OFF</b>");
                    LogDebugAction("Altitude Lock toggled OFF");
                }
                else if (ghostActive && isTerrainTool)
                {
                    AltitudeLockEnabled = true;
                    LockedAltitude = player.m_placementGhost.transform.position.y;
                    // Altitude lock and ramp mode exclude each other: locking clears the waypoints
                    // and the ramp preview here, and adding a waypoint turns the lock off.
                    RampWaypoints.Clear(); // Clear ramp waypoints when locking altitude
                    Visuals.RampVisualizer.Instance.Hide();
                    ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> {HoeLocalization.Localize("Altitude Lock")}: <b>{LockedAltitude:F2}m</b> ({AltitudeUpKey}/{AltitudeDownKey} to adjust)");
                    LogDebugAction($"Altitude Lock toggled ON at {LockedAltitude:F2}m");
                }
            }

            // 9. Adjust Locked Altitude (fine-tuning)
            if (AltitudeLockEnabled)
            {
                bool isUpHeld = Input.GetKey(AltitudeUpKey);
                bool isDownHeld = Input.GetKey(AltitudeDownKey);

                if (isUpHeld || isDownHeld)
                {
                    // The first press changes the altitude at once and schedules the next change
                    // after the hold delay; while held, later changes come each repeat-rate
                    // interval. With a 0.4 s delay and 0.05 s rate, holding for one second gives
                    // the first step plus about 13 repeats, depending on frame timing.
                    bool isInitialPress = Input.GetKeyDown(AltitudeUpKey) || Input.GetKeyDown(AltitudeDownKey);
                    bool isIntervalElapsed = Time.time >= _nextAltitudeRepeatTime;

                    if (isInitialPress || isIntervalElapsed)
                    {
                        bool isShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                        // Shift multiplies the step by five: a 0.1 m step becomes 0.5 m per
                        // change.
                        float multiplier = isShiftDown ? 5.0f : 1.0f;
                        float appliedStep = _altitudeStep.Value * multiplier;

                        // When both keys are held, Up wins and Down is ignored.
                        if (isUpHeld)
                        {
                            LockedAltitude += appliedStep;
                            ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> Altitude: <b>{LockedAltitude:F2}m</b> (+{appliedStep:F2}m)");
                            LogDebugAction($"Altitude fine-tuned UP to {LockedAltitude:F2}m (+{appliedStep:F2}m)");
                        }
                        else if (isDownHeld)
                        {
                            LockedAltitude -= appliedStep;
                            ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> Altitude: <b>{LockedAltitude:F2}m</b> (-{appliedStep:F2}m)");
                            LogDebugAction($"Altitude fine-tuned DOWN to {LockedAltitude:F2}m (-{appliedStep:F2}m)");
                        }

                        if (isInitialPress)
                        {
                            // Schedule for the holding repeat delay time
                            _nextAltitudeRepeatTime = Time.time + Mathf.Max(0.1f, _altitudeHoldDelay.Value);
                        }
                        else
                        {
                            // Schedule for the repeating interval rate
                            _nextAltitudeRepeatTime = Time.time + Mathf.Max(0.02f, _altitudeRepeatRate.Value);
                        }
                    }
                }
                else
                {
                    // Clearing the schedule means that if a key is already held when a new hold
                    // starts, it steps at once rather than waiting for a stale time.
                    _nextAltitudeRepeatTime = 0f;
                }
            }
            else
            {
                _nextAltitudeRepeatTime = 0f;
            }

            // 10. Ramp Mode Toggle/Waypoint
            if (Input.GetKeyDown(_rampKey.Value))
            {
                // Waypoints need an active terrain ghost; without one, the key clears the path
                // instead.
                if (ghostActive && isTerrainTool)
                {
                    Vector3 pos = player.m_placementGhost.transform.position;
                    // Adding a waypoint turns the altitude lock off, the counterpart of the lock
                    // clearing waypoints.
                    AltitudeLockEnabled = false; // Disable elevation locks in ramp mode

                    // A press within 0.25 m of the last waypoint counts as a double press: with
                    // two or more waypoints it carves the whole path, and with only one it does
                    // nothing and adds no duplicate point.
                    if (RampWaypoints.Count > 0 && Vector3.Distance(RampWaypoints[RampWaypoints.Count - 1], pos) < 0.25f)
                    {
                        // Clicking/pressing same place again: trigger Auto-Carve
                        if (RampWaypoints.Count >= 2)
                        {
                            // Holding Shift on the double press asks CarveAllWaypoints for a paved
                            // ramp.
                            bool autoPaved = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                            LogDebugAction($"Double-clicked ramp waypoint at {pos:F1}: Auto-carving ramp ({RampWaypoints.Count} waypoints, forcePaved={autoPaved})");
                            CarveAllWaypoints(player, autoPaved);
                        }
                    }
                    else
                    {
                        RampWaypoints.Add(pos);
                        if (RampWaypoints.Count == 1)
                        {
                            ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> <b>Ramp Start Set!</b> Aim at next waypoint and press [{_rampKey.Value}].");
                            LogDebugAction($"Ramp Start Waypoint #1 set at {pos:F1}");
                        }
                        else
                        {
                            // The first waypoint only gets a start notice; from the second on, the
                            // notice shows the total path length and the slope of the newest
                            // segment.
                            float totalDist = GetTotalWaypointsDistance();
                            // The slope uses only the last segment, from the previous waypoint to
                            // the one just added.
                            var slope = CalculateSlope(RampWaypoints[RampWaypoints.Count - 2], pos);
                            ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> <b>Waypoint {RampWaypoints.Count} Added!</b> ({totalDist:F1}m total, Slope: {slope.angleDeg:F1}° {slope.status}). Press [{_rampKey.Value}] for next turn, or [{_autoCarveKey.Value}] to AUTO-CARVE!");
                            LogDebugAction($"Ramp Waypoint #{RampWaypoints.Count} added at {pos:F1} (Total: {totalDist:F1}m, Slope: {slope.angleDeg:F1}°)");
                        }
                    }
                }
                else
                {
                    if (RampWaypoints.Count > 0)
                    {
                        // Pressing the ramp key without an active terrain ghost clears all
                        // waypoints and the preview at once.
                        RampWaypoints.Clear();
                        Visuals.RampVisualizer.Instance.Hide();
                        ShowHudNotice($"<color=#FF8888>[SmarterHoe]</color> Ramp Mode: <b>CLEARED</b>");
                        LogDebugAction("Ramp waypoints cleared by pressing RampKey while aiming away");
                    }
                }
            }

            // Back out the last waypoint with UndoWaypointKey
            if (Input.GetKeyDown(_undoWaypointKey.Value) && isTerrainTool && RampWaypoints.Count > 0)
            {
                // Removes only the last waypoint; the key needs a terrain piece and at least one
                // waypoint.
                UndoLastWaypoint();
            }

            // Undo/redo with the configured modifier
            if (_enableUndo.Value && (isTerrainTool || isFarmingTool))
            {
                // The None mode needs no modifier at all. The LeftAlt and LeftControl modes also
                // accept the right-hand keys, and any other enum value never matches, which
                // disables undo and redo.
                bool modifierHeld = _undoModifier.Value switch
                {
                    UndoModifierMode.AltOrControl => (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)),
                    UndoModifierMode.LeftAlt => (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)),
                    UndoModifierMode.LeftControl => (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)),
                    UndoModifierMode.None => true,
                    _ => false
                };

                // Shift is excluded from undo so that Shift with the undo key can act as redo in
                // the branch below.
                if (modifierHeld && !isShiftHeld && Input.GetKeyDown(_undoKey.Value))
                {
                    // When stepping back is enabled and a ramp path exists, the undo key removes a
                    // waypoint instead of undoing terrain edits.
                    if (_rampStepBackWithUndoKey.Value && RampWaypoints.Count > 0)
                    {
                        LogDebugAction("Undo key pressed: Stepping back ramp waypoint");
                        UndoLastWaypoint();
                    }
                    else
                    {
                        LogDebugAction($"Undo key pressed: Triggering UndoManager.Undo() (UndoStack depth: {UndoManager.UndoCount})");
                        UndoManager.Undo();
                    }
                }
                else if (modifierHeld)
                {
                    // Redo accepts either its own key or Shift with the undo key, but both still
                    // need the modifier.
                    if (Input.GetKeyDown(_redoKey.Value) || (isShiftHeld && Input.GetKeyDown(_undoKey.Value)))
                    {
                        LogDebugAction($"Redo key pressed: Triggering UndoManager.Redo() (RedoStack depth: {UndoManager.RedoCount})");
                        UndoManager.Redo();
                    }
                }
            }

            // Auto-Carve waypoints with AutoCarveKey hotkey (Shift modifier triggers paved roads)
            if (Input.GetKeyDown(_autoCarveKey.Value) && RampWaypoints.Count >= 2)
            {
                // Auto-carve is gated only by having two or more waypoints, not by the selected
                // piece; Shift asks for a paved ramp.
                bool isShift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                LogDebugAction($"AutoCarve key [{_autoCarveKey.Value}] pressed: Carving {RampWaypoints.Count} waypoints (forcePaved={isShift})");
                CarveAllWaypoints(player, isShift);
            }

            // 11. Toggle Paint Mode with TogglePaintKey
            if (Input.GetKeyDown(_togglePaintKey.Value) && isTerrainTool)
            {
                // Paint mode cycling only responds with a terrain piece selected.
                CyclePaintMode();
            }

            // 12. Restore/Reset Terrain Paint with RestoreTerrainKey
            if (Input.GetKeyDown(_restoreTerrainKey.Value) && isTerrainTool)
            {
                // With a path of two or more waypoints the restore key resets along the whole
                // path; otherwise it resets one brush-radius area at the active ghost, and with
                // neither it does nothing.
                if (RampWaypoints.Count >= 2)
                {
                    LogDebugAction($"Restore Terrain key [{_restoreTerrainKey.Value}] pressed: Resetting ramp waypoints ({RampWaypoints.Count} points)");
                    ResetAllWaypoints(player);
                }
                else if (ghostActive)
                {
                    LogDebugAction($"Restore Terrain key [{_restoreTerrainKey.Value}] pressed: Executing reset at {player.m_placementGhost.transform.position:F1} with radius {BrushRadius:F1}m");
                    ExecuteResetTerrain(player.m_placementGhost.transform.position, currentPiece, BrushRadius);
                }
            }

            // Update canonical ramp/waypoint visualizer to depict the full edited path
            if (isTerrainTool && RampWaypoints.Count > 0)
            {
                // The same buffer is cleared and refilled each frame instead of a new list being
                // created. It holds the stored waypoints plus the live ghost position as the
                // pending next point.
                _previewPointsBuffer.Clear();
                _previewPointsBuffer.AddRange(RampWaypoints);
                if (ghostActive)
                {
                    _previewPointsBuffer.Add(player.m_placementGhost.transform.position);
                }

                // One stored waypoint plus an active ghost already makes two points, so the
                // preview segment appears right after the first waypoint is set.
                if (_previewPointsBuffer.Count >= 2)
                {
                    Visuals.RampVisualizer.Instance.ShowMultiRamp(_previewPointsBuffer, _rampWidth.Value, GetCorridorColor(), GetCenterLineColor(), _curvedSwitchbacks.Value, DynamicSlopeColoring);
                }
                else
                {
                    Visuals.RampVisualizer.Instance.Hide();
                }
            }
            else
            {
                // Hidden on every frame without a terrain piece or waypoints, so the preview
                // disappears as soon as the path is cleared.
                Visuals.RampVisualizer.Instance.Hide();
            }

            // Elevation grid plane at the locked altitude
            if (_showElevationGrid.Value && AltitudeLockEnabled && ghostActive && isTerrainTool)
            {
                // The level plane is drawn at LockedAltitude but centred on the ghost's horizontal
                // position and rotation, so it follows the cursor while the height stays fixed.
                Vector3 ghostPos = player.m_placementGhost.transform.position;
                Visuals.ElevationGridVisualizer.Instance.ShowLevelPlane(ghostPos, LockedAltitude, BrushRadius, GetElevationGridColor(), player.m_placementGhost.transform.rotation);
            }
            else
            {
                Visuals.ElevationGridVisualizer.Instance.Hide();
            }

            // Clean up brush visualizers when no active terrain ghost is shown
            if (!isTerrainTool || !ghostActive)
            {
                // Both brush visualizers are hidden whenever no active terrain ghost is shown,
                // whatever the brush shape.
                Visuals.SquareBrushVisualizer.Instance.Hide();
                Visuals.CircleBrushVisualizer.Instance.Hide();
            }

            // 14. Left-Click Sweep logic: Begin/resume continuous drag cell tracking
            if (Input.GetMouseButtonDown(0) && isTerrainTool && !isRampPiece)
            {
                // Ramp pieces never open a sweep transaction. A sweep opened on press is closed on
                // release here, or by the check at the top of Update if the release happened
                // during an early return.
                UndoManager.StartContinuousSweep("Terrain Sweep");
            }

            if (Input.GetMouseButtonUp(0))
            {
                // GetMouseButtonUp is only true in the release frame; the check at the top of
                // Update also covers releases it misses.
                UndoManager.FinishContinuousSweep();
            }

            // 15. Main Loop: Handle Hold-Left-Click to Level terrain
            if (_holdToLevel.Value && Input.GetMouseButton(0) && ghostActive && isTerrainTool && !isRampPiece && currentPiece != null)
            {
                // The timer adds frame time and restarts at zero on each tick: with a 0.25 s
                // interval a tick happens on the first frame at or past 0.25 s, and time beyond
                // the interval is dropped.
                _holdTimer += Time.deltaTime;
                if (_holdTimer >= _holdInterval.Value)
                {
                    // Reset before the cost checks, so a failed stamina, tool or requirement check
                    // still waits a full interval before the next try.
                    _holdTimer = 0f;

                    // Determine the correct cost mode that matches the tool held
                    ResourceCostMode activeMode = GetActiveCostMode(player, isCultivator);

                    // Setup per-tick stamina drain dynamically scaling with radius
                    float singleTickStaminaCost = Mathf.Clamp(_staminaCostLevel.Value * (BrushRadius / 3.4f), 5.0f, 30.0f);

                    // Check if this piece is a modded vanilla leveling tool (mud_road* types)
                    string ghostName = currentPiece.name;
                    // Both the Piece name and the ghost GameObject name are tested, because either
                    // one may carry the prefix.
                    string ghostGoName = player.m_placementGhost.name;
                    // A mud_road piece only counts as the modded leveller while altitude lock or
                    // instant flatten is on. Then, like SmarterHoe_ pieces, it skips the build
                    // requirement check and the per-tick resource, stamina and durability charges.
                    bool isModVanillaRoad = (ghostName.StartsWith("mud_road") || ghostGoName.StartsWith("mud_road")) && (AltitudeLockEnabled || InstantFlattenVanilla);
                    bool isCustomRampTick = ghostName.StartsWith("SmarterHoe_") || ghostGoName.StartsWith("SmarterHoe_");

                    // The per-tick stamina cost scales with the radius and is clamped to 5..30:
                    // with a stamina level of 10, a 3.4 m radius costs 10, a 1.0 m radius gives
                    // about 2.9 and is raised to 5, and a 12 m radius gives about 35 and is capped
                    // at 30.
                    if (activeMode == ResourceCostMode.BalancedSurvival && !player.NoCostCheat())
                    {
                        // Ensure player has enough stamina
                        if (!player.HaveStamina(singleTickStaminaCost))
                        {
                            Hud.instance?.StaminaBarEmptyFlash();
                            // Returning ends Update for this frame; nothing else is skipped
                            // because this block is the last work in the method.
                            return;
                        }

                        if (!IsToolUsable(player, isCultivator))
                        {
                            // The tool check only runs in balanced survival without the cheat;
                            // freebuild ticks skip it.
                            return;
                        }

                        // Skip requirement check for custom pieces and vanilla road pieces
                        if (!isCustomRampTick && !isModVanillaRoad && !player.HaveRequirements(currentPiece, Player.RequirementMode.CanBuild))
                        {
                            // Vanilla pieces outside the road case still need their normal build
                            // requirements before each tick.
                            return;
                        }
                    }

                    // Place next continuous layer tick
                    LogDebugAction($"Hold-to-level continuous tick placed piece '{currentPiece.name}' at {player.m_placementGhost.transform.position:F1}");
                    // Each tick places the current piece directly at the ghost's position and
                    // rotation. Placement happens before any charges, so charging only follows a
                    // tick that passed the checks above.
                    player.PlacePiece(currentPiece, player.m_placementGhost.transform.position, player.m_placementGhost.transform.rotation, false, false);

                    // Consume resources, stamina and tool durability for this tick
                    if (!isModVanillaRoad && !isCustomRampTick && activeMode == ResourceCostMode.BalancedSurvival && !player.NoCostCheat())
                    {
                        // Resources, stamina and durability are charged only for ordinary pieces
                        // in balanced survival without the cheat; the quality level passed is 0.
                        player.ConsumeResources(currentPiece.m_resources, qualityLevel: 0);
                        player.UseStamina(singleTickStaminaCost);
                        // Durability drain uses the configured cost level and whether the
                        // cultivator is the active tool.
                        DrainToolDurability(player, _durabilityCostLevel.Value, isCultivator);
                    }
                }
            }
            else
            {
                // Any frame that fails the hold condition, such as releasing the button, losing
                // the ghost or switching pieces, restarts the interval from zero.
                _holdTimer = 0f; // Reset timer if left click is released or equipment changes
            }
        }
    }
}
