/*
 * Draws the hoe and cultivator heads-up panels and pushes short notices into the game's centre
 * message. ShowHudNotice stores the text and time in the shared fields _lastNoticeText and
 * _lastNoticeTime, removes queued centre messages tagged "[SmarterHoe]", and writes the text
 * straight into MessageHud's current message. It falls back to the native ShowMessage when the
 * text component is missing or something throws. OnGUI exits early unless the HUD is enabled, a
 * local player exists and a hoe or cultivator is active. With a placement ghost it picks one tool
 * panel, then stacks the status strip, measure panel and notice box beneath it by adding up their
 * heights.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using ServerSync;
using HarmonyLib;
using SmarterHoe.CustomPieces;
using SmarterHoe.I18n;
using SmarterHoe.Visuals;
using UnityEngine;


namespace SmarterHoe
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Records the notice before any HUD check, so OnGUI still shows it in its own notice box
        /// for 2.5 seconds even when MessageHud.instance is null and the method returns early.
        /// </summary>
        public static void ShowHudNotice(string message)
        {
            _lastNoticeText = message;
            _lastNoticeTime = Time.time;

            // Every later step dereferences MessageHud.instance, including the catch block, so
            // this guard is what keeps the fallback call from throwing.
            if (MessageHud.instance == null) return;
            try
            {
                // 1. Drop queued messages of our own
                if (MessageHud.instance.m_msgQeue != null && MessageHud.instance.m_msgQeue.Count > 0)
                {
                    // Drains the whole queue and rebuilds it, keeping only entries whose text is
                    // non-null and lacks the "[SmarterHoe]" marker; entries that are null or have
                    // null text are dropped as well.
                    var filtered = new Queue<MessageHud.MsgData>();
                    while (MessageHud.instance.m_msgQeue.Count > 0)
                    {
                        var msg = MessageHud.instance.m_msgQeue.Dequeue();
                        if (msg != null && msg.m_text != null && !msg.m_text.Contains("[SmarterHoe]"))
                        {
                            filtered.Enqueue(msg);
                        }
                    }
                    // Assigns the rebuilt queue back in place of the drained original, which is
                    // now empty.
                    MessageHud.instance.m_msgQeue = filtered;
                }

                // 2. Show the text directly as the current message
                string localizedText = Localization.instance != null ? Localization.instance.Localize(message) : message;

                // The direct write needs the text component; when it is null the native
                // ShowMessage path below is used instead.
                if (MessageHud.instance.m_messageText != null)
                {
                    if (MessageHud.instance.currentMsg == null)
                    {
                        MessageHud.instance.currentMsg = new MessageHud.MsgData();
                    }
                    // currentMsg keeps the raw, unlocalized message while the visible label gets
                    // the localized string, so both refer to the same notice.
                    MessageHud.instance.currentMsg.m_text = message;
                    MessageHud.instance.currentMsg.m_icon = null;
                    MessageHud.instance.currentMsg.m_amount = 1;
                    MessageHud.instance.m_messageText.text = localizedText;

                    // Timer + cross-fade reset in one step. Stomping m_msgQueueTimer
                    // is what keeps the native handler from evicting us with a queued
                    // message, and the buffer clear keeps its cross-fade coroutine
                    // from cutting us short.
                    MessageHud.instance.m_msgQueueTimer = 0f;
                    if (MessageHud.instance._crossFadeTextBuffer != null)
                    {
                        MessageHud.instance._crossFadeTextBuffer.Clear();
                    }
                    // Alpha is forced to full before the 2.5 second fade to zero starts; OnGUI
                    // uses the same 2.5 second window for its own notice box.
                    MessageHud.instance.m_messageText.canvasRenderer.SetAlpha(1f);
                    MessageHud.instance.m_messageText.CrossFadeAlpha(0f, 2.5f, false);

                    // SKIP icon fade transitions! If we fade the empty null icon, it will
                    // destroy the text alpha and render the label invisible/transparent.
                    if (MessageHud.instance.m_messageIcon != null)
                    {
                        MessageHud.instance.m_messageIcon.canvasRenderer.SetAlpha(0f);
                    }
                }
                else
                {
                    // Used only when m_messageText is null. The native centre message then handles
                    // queuing and fading itself.
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
                }
            }
            catch
            {
                // 3. Fall back to the native centre message
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
            }
        }

        /// <summary>
        /// Unity IMGUI callback that can run more than once per frame, for layout and repaint. All
        /// strings are rebuilt on every call from the current config and tool state.
        /// </summary>
        private void OnGUI()
        {
            // The null-forgiving access assumes the config entry is bound before the first GUI
            // pass.
            if (_showHud!.Value == false) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            bool hoeEquipped = IsHoeEquipped(player);
            bool cultivatorActive = IsCultivatorActive(player);
            // Nothing is drawn unless at least one of the two tools is in use.
            if (!hoeEquipped && !cultivatorActive) return;

            // Responsive positioning
            float panelWidth = 500f;
            // Centres the 500 px panel horizontally; on a 1920 px wide screen panelX is 710.
            float panelX = (Screen.width - panelWidth) / 2f;
            // The vertical offset falls back to 20 px when the config entry is not bound.
            float panelY = _hudOffsetY?.Value ?? 20f;

            // With no ghost, only the status strip and measure panel are drawn, and the tool panel
            // is skipped entirely.
            bool isGhostSelected = player.m_placementGhost != null;
            if (!isGhostSelected)
            {
                // Draw a compact status strip so the player always sees the active tool/effects,
                // even when the placement ghost has not spawned yet.
                float y = panelY;
                if (_showStatusStrip!.Value)
                {
                    // DrawStatusStrip returns the height it used, so the measure panel starts 4 px
                    // below it; with a 30 px strip and panelY 20 it starts at 54.
                    y += DrawStatusStrip(player, panelX, panelY, panelWidth, null, cultivatorActive) + 4f;
                }
                if (MeasureModeActive) DrawMeasurePanel(player, y);
                return;
            }

            // Safe to dereference here because the no-ghost case has already returned.
            Piece piece = player.m_placementGhost!.GetComponent<Piece>();
            if (piece == null) return;

            string pieceName = piece!.name;
            Plant? targetPlant = null;
            Pickable? targetPickable;
            // The terrain check runs first. Terrain tools skip the plant lookup, so both out
            // values stay at their defaults for them.
            bool isTerrainTool = CustomPieceManager.IsTerrainToolPiece(piece, player.m_placementGhost);
            bool isPlantOrPickable = isTerrainTool ? false : IsPlantOrPickablePiece(piece, out targetPlant, out targetPickable);
            // Pieces that are neither plant-like nor terrain tools get no panel at all.
            if (!isPlantOrPickable && !CustomPieceManager.IsTerrainToolPiece(piece, player.m_placementGhost)) return;

            // This background tint applies to every GUI.skin.box drawn afterwards in this pass,
            // including the panel areas below.
            GUI.backgroundColor = new Color(0f, 0f, 0f, 0.78f);
            // Every branch below overwrites this value. The final height places the status strip,
            // measure panel and notice beneath the panel.
            float panelHeight = 145f;

            // Plant placement or an active cultivator reads CultivatorCostMode, and everything
            // else reads CostMode. Freebuild is labelled OFF and any other mode ON.
            string costText = (cultivatorActive || isPlantOrPickable ? CultivatorCostMode : CostMode) == ResourceCostMode.Freebuild
                ? "<color=#FFAA00>FREEBUILD (OFF)</color>"
                : "<color=#55FF55>BALANCED (ON)</color>";
            // Toggling counts as locked when the server has locked the synced config and the local
            // client is not an admin; the key hints are then replaced with a lock label.
            bool lockedToggleCost = _configSync.IsLocked && !_configSync.IsAdmin;
            string costHint = lockedToggleCost ? "<color=#FF6666>[Locked by Server]</color>" : $"(Press [{_toggleCostKey.Value}] to toggle)";
            string costQuickHint = lockedToggleCost ? "<color=#FF6666>[Locked]</color>" : $"([{_toggleCostKey.Value}])";

            // Undo/Redo Status text strings
            string undoModifierStr = _undoModifier!.Value == Undo.UndoModifierMode.LeftAlt ? "Alt" : (_undoModifier.Value == Undo.UndoModifierMode.None ? "" : _undoModifier.Value.ToString().Replace("Left", ""));
            // LeftAlt displays as "Alt", None gives no prefix, and any other value has "Left"
            // removed from its name. With a modifier the label reads like "[Alt+key]", and without
            // one just "[key]".
            string undoStr = string.IsNullOrEmpty(undoModifierStr) ? $"[{_undoKey!.Value}]" : $"[{undoModifierStr}+{_undoKey.Value}]";
            string redoStr = string.IsNullOrEmpty(undoModifierStr) ? $"[{_redoKey!.Value}]" : $"[{undoModifierStr}+{_redoKey.Value}]";

            string undoRedoText = $"<b>{undoStr}</b> Undo ({Undo.UndoManager.UndoCount})";
            // The redo part is appended only while there is something to redo.
            if (Undo.UndoManager.RedoCount > 0)
            {
                undoRedoText += $" | <b>{redoStr}</b> Redo ({Undo.UndoManager.RedoCount})";
            }

            // Calculate square angle text
            string brushDimensionStr;
            if (BrushShape == BrushShape.Square)
            {
                // Steps of 0.1 or less fall back to 22.5. The displayed angle is the rotation
                // index times the step, wrapped into 0–360; index 18 gives 405, which shows as
                // 45°.
                float step = _squareRotationStep!.Value > 0.1f ? _squareRotationStep.Value : 22.5f;
                float displayAngle = Mathf.Repeat(player.m_placeRotation * step, 360f);
                // The control hint follows the rotation mode: key pair only, scroll only, or both.
                string controlsHint = _squareRotationMode!.Value == SquareRotationMode.ButtonsOnly ? $"[{_rotateSquareLeftKey!.Value}]/[{_rotateSquareRightKey!.Value}]" : (_squareRotationMode.Value == SquareRotationMode.ScrollWheelOnly ? "Scroll" : $"Scroll or [{_rotateSquareLeftKey!.Value}]/[{_rotateSquareRightKey!.Value}]");
                brushDimensionStr = $"Brush: <b>{BrushRadius:F1}m (SQUARE)</b> | Angle: <b>{displayAngle:F0}°</b> ({controlsHint})";
            }
            else
            {
                brushDimensionStr = $"Brush: <b>{BrushRadius:F1}m (CIRCLE)</b> ([{_toggleBrushShapeKey!.Value}] toggle | Alt+Scroll resize)";
            }

            if (isPlantOrPickable)
            {
                // The farming panel is taller than most tool panels because it has two extra rows,
                // for spacing and seeds.
                panelHeight = 222f;
                GUILayout.BeginArea(new Rect(panelX, panelY, panelWidth, panelHeight), GUI.skin.box);

                string localizedPieceName = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
                GUILayout.Label($"<color=#88FF88><b>--- Farming Grid: {localizedPieceName} ---</b></color>");
                string gridStatus = FarmingGridEnabled ? "<color=#88FF88>ENABLED</color>" : "<color=#CCCCCC>OFF (Single)</color>";
                string shapeStatus = BrushShape == BrushShape.Square ? "Square ([G])" : "Circle ([G])";
                GUILayout.Label($"Grid: <b>{gridStatus}</b> [{_farmingGridToggleKey!.Value}] | Shape: <b>{shapeStatus}</b>");

                float plantSpacing = FarmingGridVisualizer.Instance.GetPlantSpacing(targetPlant!, piece);
                // The cell cap is at least 8. The effective radius is the grid radius divided by
                // plant spacing, floored and clamped; a 5 m radius with 2 m spacing gives 2 cells
                // and a 5x5 square.
                int maxCellRadius = Mathf.Max(8, Mathf.FloorToInt(MaxBrushRadius / plantSpacing));
                int effectiveRadius = Mathf.Clamp(Mathf.FloorToInt(FarmingGridRadius / plantSpacing), 0, maxCellRadius);
                int gridSize = effectiveRadius * 2 + 1;

                // A zero cell radius means a single plant. Otherwise square mode shows the cell
                // grid and circle mode shows the metre radius.
                string modeDesc = effectiveRadius == 0 ? "1x1 Single Plant" : (BrushShape == BrushShape.Square ? $"{gridSize}x{gridSize} Square" : $"{FarmingGridRadius:F1}m Circle");
                GUILayout.Label($"Radius: <b>{FarmingGridRadius:F1}m</b> ({modeDesc}) | [Q] Area / Scroll / [ ]");
                GUILayout.Label($"Safe Spacing: <b>{plantSpacing:F2}m</b> | Snapping: <b>{(FarmingGridSnapping ? "<color=#88FF88>ON</color> (Shift=Free)" : "<color=#CCCCCC>OFF</color>")}</b>");

                // Display total seed count from the plant cost and the valid grid spots
                string primSeedName = "";
                string primSeedPrefab = "";
                int primSeedRequired = 1;
                // The initial values above are placeholders only, because the out parameters
                // always overwrite them.
                ResolvePlantSeedRequirement(player, piece, out primSeedName, out primSeedPrefab, out primSeedRequired);

                // Seeds count as free in Freebuild, under the no-cost cheat, or when no seed name
                // was resolved. The counts then become 999 and 0, and the labels read FREE.
                bool seedsFree = (CultivatorCostMode == ResourceCostMode.Freebuild || player.NoCostCheat() || string.IsNullOrEmpty(primSeedName));
                int inventorySeedsCount = (seedsFree ? 999 : FarmingGridVisualizer.Instance.InventorySeeds);
                int chestSeedsCount = (seedsFree ? 0 : FarmingGridVisualizer.Instance.ChestSeeds);
                int totalSeedsAvailable = (seedsFree ? 999 : (inventorySeedsCount + chestSeedsCount));

                int valid = FarmingGridVisualizer.Instance.GetValidPointCount();
                // Total need is valid spots times seeds per plant; 12 spots needing 1 seed each
                // with 10 available shows 12 in red with "short 2".
                int totalNeeded = valid * primSeedRequired;
                // A null seed name shows "Seeds". Otherwise the name is localized when
                // Localization exists.
                string neededDisplayName = string.IsNullOrEmpty(primSeedName) || Localization.instance == null ? primSeedName ?? "Seeds" : Localization.instance.Localize(primSeedName);
                string neededColorText = seedsFree ? "<color=#88FF88>FREE</color>" : (totalSeedsAvailable >= totalNeeded ? $"<color=#88FF88><b>{totalNeeded}</b></color>" : $"<color=#FF5555><b>{totalNeeded}</b> (short {totalNeeded - totalSeedsAvailable})</color>");
                // The inventory/chest breakdown appears only when chest seeds contribute.
                string availText = seedsFree ? "FREE" : (chestSeedsCount > 0 ? $"{totalSeedsAvailable} ({inventorySeedsCount} inv + {chestSeedsCount} chest)" : $"{totalSeedsAvailable}");

                GUILayout.Label($"Seeds Needed: {neededColorText} <b>{neededDisplayName}</b> | Available: <b>{availText}</b> | Valid Spots: <b>{valid}</b>");

                GUILayout.Label($"Cost: <b>{costText}</b> | <color=#AAAAFF>{undoRedoText}</color>");
                GUILayout.EndArea();
            }
            else if (pieceName.StartsWith("SmarterHoe_ResetTerrain"))
            {
                panelHeight = 188f;
                GUILayout.BeginArea(new Rect(panelX, panelY, panelWidth, panelHeight), GUI.skin.box);
                GUILayout.Label($"<color=#88FF88><b>--- Tool: Restore Terrain ---</b></color>");
                GUILayout.Label($"Click or <b>hold left-click</b> to restore terrain to nature.");
                GUILayout.Label($"Erases all digging, leveling deltas, and paint modifications.");
                GUILayout.Label($"{brushDimensionStr}");
                GUILayout.Label($"Cost: <b>{costText}</b> {costHint} | [{_restoreTerrainKey!.Value}] Quick-Restore");
                GUILayout.Label($"<color=#AAAAFF>{undoRedoText}</color>");
                GUILayout.EndArea();
            }
            else if (pieceName.StartsWith("SmarterHoe_SmoothTerrain"))
            {
                panelHeight = 212f;
                GUILayout.BeginArea(new Rect(panelX, panelY, panelWidth, panelHeight), GUI.skin.box);
                GUILayout.Label($"<color=#FFDD88><b>--- Tool: Soften / Smooth Terrain ---</b></color>");
                GUILayout.Label($"Click or <b>hold left-click</b> to smooth sharp cliff creases.");
                GUILayout.Label($"Intensity: <b>{SoftenStrength * 100f:F0}%</b> ({SoftenPasses} passes) | Rounds slopes without flattening.");
                GUILayout.Label($"{brushDimensionStr}");
                GUILayout.Label($"Cost: <b>{costText}</b> {costHint}");
                GUILayout.Label($"[{_togglePaintKey!.Value}] Surface: <b>{GetPaintModeLabel(_paintMode!.Value)}</b> | <color=#AAAAFF>{undoRedoText}</color>");
                GUILayout.EndArea();
            }
            else if (pieceName.StartsWith("SmarterHoe_AltitudeLock"))
            {
                panelHeight = 212f;
                GUILayout.BeginArea(new Rect(panelX, panelY, panelWidth, panelHeight), GUI.skin.box);
                GUILayout.Label($"<color=#88FF88><b>--- Tool: Level Ground ---</b></color>");
                if (AltitudeLockEnabled)
                {
                    GUILayout.Label($"Altitude Lock: <color=#88FF88><b>{LockedAltitude:F2}m</b></color> (Press [{_altitudeLockKey!.Value}] to unlock | PgUp/Dn)");
                }
                else
                {
                    GUILayout.Label($"Altitude Lock: <color=#CCCCCC><b>OFF</b></color> (Press <b>[{_altitudeLockKey!.Value}]</b> or <b>Middle-Click</b> to lock height)");
                }
                GUILayout.Label($"{brushDimensionStr}");
                GUILayout.Label($"[{_togglePaintKey!.Value}] Surface: <b>{GetPaintModeLabel(_paintMode!.Value)}</b> | [{_altitudeLockKey!.Value}] Lock");
                GUILayout.EndArea();
            }
            else if (pieceName.StartsWith("SmarterHoe_InstantPlateau") || piece!.m_name == "Instant Plateau")
            {
                panelHeight = 208f;
                GUILayout.BeginArea(new Rect(panelX, panelY, panelWidth, panelHeight), GUI.skin.box);
                GUILayout.Label($"<color=#FFDD55><b>--- Tool: Instant Plateau Leveling ---</b></color>");
                GUILayout.Label($"Click or <b>hold left-click</b> to instantly carve a razor-flat plateau.");
                string altitudeStatusStr = AltitudeLockEnabled ? $"Flattening to Locked Altitude: <b>{LockedAltitude:F2}m</b> (PgUp/Dn to fine-tune)" : $"Flattening to <b>Cursor Elevation</b> (Press [{_altitudeLockKey!.Value}] or Middle-Click to lock height)";
                GUILayout.Label($"{altitudeStatusStr}");
                GUILayout.Label($"{brushDimensionStr}");
                GUILayout.Label($"Cost: <b>{costText}</b> {costHint} | <color=#AAAAFF>{undoRedoText}</color>");
                GUILayout.Label($"[{_togglePaintKey!.Value}] Surface: <b>{GetPaintModeLabel(_paintMode!.Value)}</b> | [{_altitudeLockKey!.Value}] Lock");
                GUILayout.EndArea();
            }
            else if (pieceName.StartsWith("SmarterHoe_ClearDebris") || piece!.m_name == "Clear Debris")
            {
                panelHeight = 212f;
                GUILayout.BeginArea(new Rect(panelX, panelY, panelWidth, panelHeight), GUI.skin.box);
                GUILayout.Label($"<color=#FF6655><b>--- Tool: Clear Vegetation & Debris ---</b></color>");
                GUILayout.Label($"Click or <b>hold left-click</b> to obliterate natural debris.");
                GUILayout.Label($"Deletes trees, logs, stumps, rocks, ore boulders, and bushes in radius.");
                GUILayout.Label($"{brushDimensionStr}");
                // The comparison with true reads the setting directly; when enabled, cleared
                // objects drop items.
                string dropStatusStr = (DropResourcesOnClear == true) ? "<color=#88FF88>ENABLED (Drops Items)</color>" : "<color=#CCCCCC>OFF (Clean Deletion)</color>";
                GUILayout.Label($"Cost: <b>{costText}</b> {costQuickHint} | Drops: <b>{dropStatusStr}</b>");
                GUILayout.Label($"<color=#88FF88>Player Structures Protected</color> | Requires Axe/Pickaxe in Survival");
                GUILayout.EndArea();
            }
            else if (pieceName.StartsWith("SmarterHoe_QuenchLava") || piece!.m_name == "Quench Lava")
            {
                panelHeight = 212f;
                GUILayout.BeginArea(new Rect(panelX, panelY, panelWidth, panelHeight), GUI.skin.box);
                GUILayout.Label($"<color=#55DDFF><b>--- Tool: Quench Lava (Solidify Magma) ---</b></color>");
                GUILayout.Label($"Click or <b>hold left-click</b> to solidify bubbling lava into safe crust.");
                GUILayout.Label($"Transforms burning magma into cooled, heat-resistant rock.");
                GUILayout.Label($"{brushDimensionStr}");
                GUILayout.Label($"Cost: <b>{costText}</b> {costQuickHint} | <color=#AAAAFF>{undoRedoText}</color>");
                GUILayout.Label($"<color=#88FF88>100% Heat Resistant</color> | Consumes 1 Grausten or Stone in Survival");
                GUILayout.EndArea();
            }
            else
            {
                // The panel grows by 40 px while a ramp is in progress, because the single "Ramp:
                // OFF" line is replaced by four waypoint lines.
                panelHeight = RampWaypoints!.Count > 0 ? 262f : 222f;
                GUILayout.BeginArea(new Rect(panelX, panelY, panelWidth, panelHeight), GUI.skin.box);
                GUILayout.Label($"<color=#FFFF88><b>--- Smarter Hoe Controls ---</b></color>");
                if (AltitudeLockEnabled)
                {
                    GUILayout.Label($"<color=#88FF88>[{_altitudeLockKey!.Value}] Altitude Lock: <b>{LockedAltitude:F2}m</b> (PgUp/Dn | Middle-Click Snap)</color>");
                }
                else
                {
                    GUILayout.Label($"[{_altitudeLockKey!.Value}] Altitude Lock: <b>OFF</b> (Middle-Click on Floor to Snap)");
                }

                if (RampWaypoints.Count == 0)
                {
                    GUILayout.Label($"[{_rampKey!.Value}] Ramp: <b>OFF</b> (Click or press to set Start)");
                }
                else
                {
                    // Slope is measured from the last stored waypoint to the current ghost
                    // position. The trail total adds that live leg to the stored waypoint
                    // distance.
                    Vector3 last = RampWaypoints[RampWaypoints.Count - 1];
                    Vector3 curr = player.m_placementGhost!.transform.position;
                    var slopeInfo = CalculateSlope(last, curr);
                    float totalDist = GetTotalWaypointsDistance() + Vector3.Distance(last, curr);

                    GUILayout.Label($"<color=#FFFF88>Waypoints: <b>{RampWaypoints.Count}</b> (Total Trail: <b>{totalDist:F1}m</b>)</color>");
                    GUILayout.Label($"Slope: <b>{slopeInfo.angleDeg:F1}°</b> ({slopeInfo.gradePct:F0}%) | Rise: {slopeInfo.verticalDelta:F1}m / Run: {slopeInfo.horizontalDist:F1}m");
                    GUILayout.Label($"Cart Friendliness: {slopeInfo.status}");
                    GUILayout.Label($"<color=#88FFFF>[{_rampKey!.Value}] Add Turn | [{_undoWaypointKey!.Value}] Undo | <color=#88FF88>[{_autoCarveKey!.Value}] CARVE ALL</color></color>");
                }
                GUILayout.Label($"[{_togglePaintKey!.Value}] Surface: <b>{GetPaintModeLabel(_paintMode!.Value)}</b> | Width: <b>{_rampWidth!.Value:F1}m</b> ([ / ])");

                GUILayout.Label($"{brushDimensionStr} | Cost: <b>{costText}</b> {costQuickHint}");

                // When the piece reports either stone-cost flag, a stone count is shown instead of
                // the generic cost label. Freebuild shows 0 Stone, and "(Flat)" marks cost that
                // does not scale with the brush.
                int pieceCost = GetTerrainPieceStoneCost(piece, out bool addFlat, out bool addScaled);
                string extraCostStr = (addFlat || addScaled) ? ((CostMode == ResourceCostMode.Freebuild) ? " | Cost: <b>0 Stone (Freebuild)</b>" : $" | Cost: <b>{pieceCost} Stone{(!ScaleStoneCostWithBrush ? " (Flat)" : "")}</b>") : $" | Cost: <b>{costText}</b> {costQuickHint}";
                // A negative raise height is shown as an excavation depth; -0.5 reads "Lower
                // Depth: 0.50m (Excavate)".
                string activeToolStr = SelectedRaiseHeight < 0f ? $"Lower Depth: <b>{Mathf.Abs(SelectedRaiseHeight):F2}m (Excavate)</b>" : $"Raise Height: <b>{SelectedRaiseHeight:F2}m</b>";
                GUILayout.Label($"{activeToolStr} ([E]) | Reach: <b>{HoeReach:F0}m</b>{extraCostStr}");
                GUILayout.Label($"<color=#AAAAFF>{undoRedoText}</color>");
                GUILayout.EndArea();
            }

            // The adjust overlay sits 20 px right of and 16 px below screen centre, next to the
            // crosshair, and is independent of the panel stack.
            if (ActiveAdjustMode != AdjustMode.None)
            {
                float hudW = 280f;
                float hudX = (Screen.width * 0.5f) + 20f;
                float hudY = (Screen.height * 0.5f) + 16f;

                GUI.color = Color.white;
                string hudModeLabel = ActiveAdjustMode == AdjustMode.Height ? HoeLocalization.Localize("Height") : HoeLocalization.Localize("Area");
                if (isPlantOrPickable)
                {
                    GUI.Label(new Rect(hudX, hudY, hudW, 22f), $"<color=#88FFFF><b>{HoeLocalization.Localize("Adjusting")}: {hudModeLabel}</b></color>");
                    GUI.Label(new Rect(hudX, hudY + 18f, hudW, 22f), $"Grid Radius: <b>{FarmingGridRadius:F1}m</b>");
                }
                else
                {
                    int excavationCost = GetTerrainPieceStoneCost(piece, out var physicalExtra, out var scaledExtra);
                    string costSuffix = ((!ScaleStoneCostWithBrush && (physicalExtra || scaledExtra)) ? " (Flat)" : "");
                    // The non-short-circuit | gives the same result as || here, since both
                    // operands are plain bools already computed.
                    string extraStr = (physicalExtra | scaledExtra) ? (CostMode == ResourceCostMode.Freebuild ? " | Free" : $" | {excavationCost} Stone{costSuffix}") : "";
                    string heightStr = SelectedRaiseHeight < 0f ? $"Lower: <b>{Mathf.Abs(SelectedRaiseHeight):F2}m</b>" : $"Raise: <b>{SelectedRaiseHeight:F2}m</b>";
                    GUI.Label(new Rect(hudX, hudY, hudW, 22f), $"<color=#88FFFF><b>{HoeLocalization.Localize("Adjusting")}: {hudModeLabel}</b></color>");
                    GUI.Label(new Rect(hudX, hudY + 18f, hudW, 22f), $"Radius: <b>{BrushRadius:F1}m</b> | {heightStr}{extraStr}");
                }
            }

            // The strip starts 6 px below the panel. Its returned height pushes the measure panel
            // and notice further down, and stays 0 when the strip is hidden.
            float statusStripHeight = 0f;
            if (_showStatusStrip!.Value)
            {
                statusStripHeight = DrawStatusStrip(player, panelX, panelY + panelHeight + 6f, panelWidth, piece, cultivatorActive);
            }

            float measurePanelSpace = 0f;
            if (MeasureModeActive)
            {
                // The 4 px gap is added only when a strip was actually drawn. The measure panel
                // then reserves a fixed 122 px for whatever follows.
                float measurePanelY = panelY + panelHeight + 6f + statusStripHeight + (statusStripHeight > 0f ? 4f : 0f);
                DrawMeasurePanel(player, measurePanelY);
                measurePanelSpace = 110f + 12f;
            }

            // The notice box shows for 2.5 seconds after the last ShowHudNotice; with panelY 20, a
            // 212 px panel and no strip or measure panel it sits at y 238.
            if (!string.IsNullOrEmpty(_lastNoticeText) && (Time.time - _lastNoticeTime < 2.5f))
            {
                float noticeY = panelY + panelHeight + 6f + statusStripHeight + (statusStripHeight > 0f ? 4f : 0f) + measurePanelSpace;
                // The background color is changed again so this box gets a darker blue tint than
                // the main panel.
                GUI.backgroundColor = new Color(0.05f, 0.12f, 0.18f, 0.92f);
                GUI.Box(new Rect(panelX, noticeY, panelWidth, 28f), GUIContent.none);
                GUI.Label(new Rect(panelX + 10f, noticeY + 4f, panelWidth - 20f, 22f), _lastNoticeText);
            }
        }
    }
}
