/*
 * Takes over the local player's piece placement whenever a hoe or cultivator is active. The
 * prefix, given first priority, sends plants to farming-grid batch planting, applies the cost-mode
 * and ward checks, hands each custom terrain piece to its Plugin routine and skips the original,
 * and can swap vanilla levelling for a flat level at a chosen height. Other terrain pieces get
 * durability drain in Balanced Survival, temporarily widened TerrainOp settings and an undo
 * operation before the original runs. The postfix restores those settings and closes the undo
 * operation, so the two share static state and must run as a pair.
 */
using System;
using UnityEngine;
using HarmonyLib;
using SmarterHoe.CustomPieces;
using SmarterHoe.Undo;
using SmarterHoe.Visuals;

namespace SmarterHoe.Patches
{
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    public static class PlacePiecePatch
    {
        /// <summary>
        /// Written by the prefix on every local placement that passes the hoe/cultivator check,
        /// before any guard can refuse it. These fields are public so other code can read the most
        /// recent placement.
        /// </summary>
        public static Vector3 LastPlacePos;
        public static Quaternion LastPlaceRot = Quaternion.identity;
        public static Vector3 LastPlaceForward = Vector3.forward;
        public static float LastPlaceTime;
        /// <summary>
        /// Set by the prefix's terrain-piece check and cleared by the postfix, which uses it to
        /// decide whether to end the undo operation. It is also cleared when neither hoe nor
        /// cultivator is equipped.
        /// </summary>
        public static bool IsPlacingTerrainPiece;
        // Base stamina of one farming-grid batch, the same as the default StaminaCostLevel of the
        // terrain tools; each extra plant adds 1.5 on top.
        public static float FarmingPlantStaminaCost = 5f;

        /// <summary>
        /// Holds the TerrainOp the prefix overwrote, together with its five original values. The
        /// postfix writes the values back and nulls the reference, so each prefix that saves a
        /// snapshot must be followed by its postfix before the next placement.
        /// </summary>
        private static TerrainOp _modifiedTerrainOp;
        private static float _prevRaiseDelta;
        private static float _prevRaiseRadius;
        private static float _prevLevelRadius;
        private static float _prevSmoothRadius;
        private static float _prevPaintRadius;

        /// <summary>
        /// Returning false skips vanilla placement. Because cheated is passed by ref, setting it
        /// true here carries into the original method.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        public static bool Prefix(Player __instance, Piece piece, Vector3 pos, Quaternion rot, bool doAttack, ref bool cheated)
        {
            // Only intercept placement when acting on OUR local player's own machine.
            if (__instance != Player.m_localPlayer)
            {
                return true;
            }

            if (piece == null)
            {
                return true;
            }

            Plugin.LogDebugAction($"PlacePiece: piece='{piece.name}' ('{piece.m_name}') at {pos:F1}, rot={rot.eulerAngles.y:F1}°, doAttack={doAttack}, cheated={cheated}, costMode={Plugin.CostMode}");

            // 0. Route plant/pickable placement to the farming grid when it has active points
            if (!CustomPieceManager.IsTerrainToolPiece(piece, piece.gameObject) && Plugin.IsPlantOrPickablePiece(piece, out Plant plant, out Pickable pickable) && Plugin.FarmingGridEnabled && FarmingGridVisualizer.Instance.ActivePointCount >= 1)
            {
                if (Plugin.IsHoeEquipped(__instance) || Plugin.IsCultivatorActive(__instance))
                {
                    // While Player_TryPlacePiece_Patch reports a grid batch in progress, this
                    // placement is dropped instead of starting another batch.
                    if (Player_TryPlacePiece_Patch.IsExecutingFarmingGrid)
                    {
                        return false;
                    }

                    Plugin.LogDebugAction($"PlacePiece: Routing '{piece.name}' to Farming Grid batch planting system ({FarmingGridVisualizer.Instance.ActivePointCount} points)");
                    Plugin.ExecuteFarmingGridPlanting(__instance, piece, plant, doAttack);
                    return false;
                }
            }

            bool hoeEquipped = Plugin.IsHoeEquipped(__instance);
            bool cultivatorActive = Plugin.IsCultivatorActive(__instance);
            // With neither tool active, clearing the flag keeps the postfix from touching undo,
            // and vanilla placement proceeds unchanged.
            if (!hoeEquipped && !cultivatorActive)
            {
                IsPlacingTerrainPiece = false;
                return true;
            }

            // 1. Terrain tool bypass (cheated = true shortcut in vanilla Player.PlacePiece bypasses stamina/energy)
            LastPlacePos = pos;
            LastPlaceRot = rot;
            LastPlaceForward = rot * Vector3.forward;
            LastPlaceTime = Time.time;

            // SmarterHoe terrain tool check covering ResetTerrain, Ramps, Plateaus, and ALL vanilla Hoe terrain pieces
            IsPlacingTerrainPiece = CustomPieceManager.IsTerrainToolPiece(piece, piece.gameObject);

            // The cultivator uses its own cost mode, and the hoe uses the general one.
            ResourceCostMode costMode = cultivatorActive ? Plugin.CultivatorCostMode : Plugin.CostMode;

            // Freebuild sets cheated only for terrain-tool pieces. Once it is set, the durability
            // guard and the wear drain below are both skipped.
            if (IsPlacingTerrainPiece && costMode == ResourceCostMode.Freebuild)
            {
                cheated = true;
            }

            // Guard: If the equipped tool is broken / unusable, block placement of SmarterHoe terrain tools!
            if (IsPlacingTerrainPiece && costMode == ResourceCostMode.BalancedSurvival && !__instance.NoCostCheat() && !cheated && !Plugin.IsToolUsable(__instance, cultivatorActive))
            {
                Plugin.LogDebugAction("PlacePiece: Blocked because equipped tool is broken / unusable");
                return false;
            }

            // Guard: Enforce Ward Protection boundaries - prohibit modifying another player's terrain and claimed buildings
            if (IsPlacingTerrainPiece && !SmarterHoe.Protection.WardProtectionManager.CheckAccess(__instance, pos, Plugin.BrushRadius, true))
            {
                __instance.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                Plugin.LogDebugAction($"PlacePiece: Blocked by ward protection at {pos:F1}");
                return false;
            }

            // 2. Intercept SmarterHoe custom piece names BEFORE any vanilla TerrainComp lookup can fail
            string pieceName = piece.name;
            // The display name falls back to empty so the comparisons below never see null.
            string pieceDisplayName = piece.m_name ?? "";

            // Each custom piece is matched by prefab-name prefix or by exact display name, the
            // same pairs registered as known recipes. The first match wins in the order Reset,
            // Ramp, Altitude Lock, Smooth, Plateau, Debris, Quench. Its routine handles the whole
            // edit and the original is skipped.
            bool isResetPiece = pieceName.StartsWith("SmarterHoe_ResetTerrain") || pieceDisplayName == "Restore Terrain";
            if (isResetPiece)
            {
                Plugin.LogDebugAction($"PlacePiece: Intercepted by ResetTerrain at {pos:F1}");
                Plugin.ExecuteResetTerrain(pos, piece, 0f, rot);
                // The original is skipped, so any swing is played here instead.
                TriggerAttackAnimation(__instance, doAttack);
                return false; // Skip original
            }

            bool isRampPiece = pieceName.StartsWith("SmarterHoe_Ramp") || pieceDisplayName == "Smooth Ramp";
            if (isRampPiece)
            {
                Plugin.LogDebugAction($"PlacePiece: Intercepted by RampPieceClick at {pos:F1}");
                Plugin.ExecuteRampPieceClick(pos, piece);
                TriggerAttackAnimation(__instance, doAttack);
                return false; // Skip original
            }

            bool isAltitudeLockPiece = pieceName.StartsWith("SmarterHoe_AltitudeLock") || pieceDisplayName == "Level (Locked Altitude)";
            if (isAltitudeLockPiece)
            {
                Plugin.LogDebugAction($"PlacePiece: Intercepted by AltitudeLockClick at {pos:F1} (targetAlt: {(Plugin.AltitudeLockEnabled ? Plugin.LockedAltitude : pos.y):F2}m)");
                Plugin.ExecuteAltitudeLockClick(pos, piece, rot);
                TriggerAttackAnimation(__instance, doAttack);
                return false; // Skip original
            }

            bool isSmoothPiece = pieceName.StartsWith("SmarterHoe_SmoothTerrain") || pieceDisplayName == "Soften Terrain";
            if (isSmoothPiece)
            {
                Plugin.LogDebugAction($"PlacePiece: Intercepted by SmoothTerrain at {pos:F1}");
                Plugin.ExecuteSmoothTerrain(pos, piece, rot);
                TriggerAttackAnimation(__instance, doAttack);
                return false; // Skip original
            }

            bool isPlateauPiece = pieceName.StartsWith("SmarterHoe_InstantPlateau") || pieceDisplayName == "Instant Plateau";
            if (isPlateauPiece)
            {
                Plugin.LogDebugAction($"PlacePiece: Intercepted by InstantPlateauClick at {pos:F1}");
                Plugin.ExecuteInstantPlateauClick(pos, piece, rot);
                TriggerAttackAnimation(__instance, doAttack);
                return false; // Skip original
            }

            bool isDebrisPiece = pieceName.StartsWith("SmarterHoe_ClearDebris") || pieceDisplayName == "Clear Debris";
            if (isDebrisPiece)
            {
                Plugin.LogDebugAction($"PlacePiece: Intercepted by ClearDebris at {pos:F1}");
                Plugin.ExecuteClearDebris(pos, piece, 0f, rot);
                TriggerAttackAnimation(__instance, doAttack);
                return false; // Skip original
            }

            bool isQuenchPiece = pieceName.StartsWith("SmarterHoe_QuenchLava") || pieceDisplayName == "Quench Lava";
            if (isQuenchPiece)
            {
                Plugin.LogDebugAction($"PlacePiece: Intercepted by QuenchLava at {pos:F1}");
                Plugin.ExecuteQuenchLava(pos, piece, rot);
                TriggerAttackAnimation(__instance, doAttack);
                return false; // Skip original
            }

            // 3. Identify if it is a standard Valheim vanilla level ground tool
            TerrainOp pieceTerrainOp = piece.GetComponentInChildren<TerrainOp>();
            TerrainModifier pieceTerrainModifier = piece.GetComponentInChildren<TerrainModifier>();

            // A piece counts as levelling when its name marks a mud road, its display name
            // contains "level" in any case, its TerrainOp levels without raising, or its
            // TerrainModifier levels. The Locked Altitude piece never reaches here because it was
            // handled above.
            bool isLevelPiece = pieceName.StartsWith("mud_road") || pieceDisplayName == "$piece_mudroad" || pieceDisplayName.IndexOf("level", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                (pieceTerrainOp != null && pieceTerrainOp.m_settings?.m_level == true && pieceTerrainOp.m_settings?.m_raise != true) ||
                                (pieceTerrainModifier != null && pieceTerrainModifier.m_level);

            // Altitude Lock takes precedence: with both options on, the locked height is used.
            // Instant Flatten instead levels to the clicked point's own height, pos.y.
            if (Plugin.AltitudeLockEnabled && isLevelPiece)
            {
                Plugin.LogDebugAction($"PlacePiece: Terrain tool ({pieceName}) intercepted for Altitude Lock leveling at {Plugin.LockedAltitude:F2}m (radius: {Plugin.BrushRadius:F1}m)");
                Plugin.LevelTerrainAtAltitude(pos, Plugin.LockedAltitude, Plugin.BrushRadius, piece, rot);
                TriggerAttackAnimation(__instance, doAttack);
                return false; // skip original to prevent double terrain modification
            }

            if (isLevelPiece && Plugin.InstantFlattenVanilla)
            {
                Plugin.LogDebugAction($"PlacePiece: Vanilla Level Ground intercepted for Instant Flatten leveling at {pos.y:F2}m (radius: {Plugin.BrushRadius:F1}m)");
                Plugin.LevelTerrainAtAltitude(pos, pos.y, Plugin.BrushRadius, piece, rot);
                TriggerAttackAnimation(__instance, doAttack);
                return false; // skip original to prevent double terrain modification
            }

            // ── Balanced Survival: Tool Durability Wear & Tear ──────────────────────────────────
            // Drain tool durability for heavier raise and paved-road operations before the original method runs.
            if (costMode == ResourceCostMode.BalancedSurvival && !__instance.NoCostCheat() && !cheated)
            {
                // Raising halves the counted stone, wear starts only above 1.15, and drain is
                // clamped to the range 0.5 to 4. Example: a raise costing 5 stone gives 2.5, and
                // (2.5 − 1) × 0.5 = 0.75 durability. A pave costing 1 gives 1.0, so nothing
                // drains.
                int stoneCost = Plugin.GetTerrainPieceStoneCost(piece, out bool isRaise, out bool isPave);

                if (isRaise || isPave)
                {
                    float polishingFactor = isRaise ? 2.0f : 1.0f;
                    float effectiveStone = stoneCost / polishingFactor;

                    if (effectiveStone > 1.15f)
                    {
                        float drainAmount = Mathf.Clamp((effectiveStone - 1.0f) * 0.5f, 0.5f, 4.0f);
                        Plugin.DrainToolDurability(__instance, drainAmount, false);
                    }
                }
            }
            // --------------------------------------------------------------

            // 4. Handle standard vanilla Hoe terrain pieces (or custom modded/fallback tools) by overriding their brush radius/height
            TerrainOp vanillaPieceTerrainOp = piece.GetComponentInChildren<TerrainOp>();
            // All five values are saved before any change, so the postfix can put them back after
            // the original has used the widened settings. Only fields for enabled operations are
            // overwritten, but all five are restored.
            if (vanillaPieceTerrainOp != null && vanillaPieceTerrainOp.m_settings != null)
            {
                _modifiedTerrainOp = vanillaPieceTerrainOp;
                _prevRaiseDelta = vanillaPieceTerrainOp.m_settings.m_raiseDelta;
                _prevRaiseRadius = vanillaPieceTerrainOp.m_settings.m_raiseRadius;
                _prevLevelRadius = vanillaPieceTerrainOp.m_settings.m_levelRadius;
                _prevSmoothRadius = vanillaPieceTerrainOp.m_settings.m_smoothRadius;
                _prevPaintRadius = vanillaPieceTerrainOp.m_settings.m_paintRadius;

                if (vanillaPieceTerrainOp.m_settings.m_raise)
                {
                    // Raise pieces take both the selected height and the brush radius. Level,
                    // smooth and clear-paint take only the radius.
                    vanillaPieceTerrainOp.m_settings.m_raiseDelta = Plugin.SelectedRaiseHeight;
                    vanillaPieceTerrainOp.m_settings.m_raiseRadius = Plugin.BrushRadius;
                }
                if (vanillaPieceTerrainOp.m_settings.m_level)
                {
                    vanillaPieceTerrainOp.m_settings.m_levelRadius = Plugin.BrushRadius;
                }
                if (vanillaPieceTerrainOp.m_settings.m_smooth)
                {
                    vanillaPieceTerrainOp.m_settings.m_smoothRadius = Plugin.BrushRadius;
                }
                if (vanillaPieceTerrainOp.m_settings.m_paintCleared)
                {
                    vanillaPieceTerrainOp.m_settings.m_paintRadius = Plugin.BrushRadius;
                }

                Plugin.LogDebugAction($"PlacePiece: Applied custom radius/height to vanilla TerrainOp on '{pieceName}' (radius: {Plugin.BrushRadius:F1}m, raiseDelta: {Plugin.SelectedRaiseHeight:F2}m)");
            }

            // 5. Register batch undo
            if (IsPlacingTerrainPiece)
            {
                string undoDescription = !string.IsNullOrEmpty(pieceDisplayName) ? pieceDisplayName : pieceName;
                // Square brushes register 1.45 times the radius with undo, so 4 m becomes 5.8 m.
                // Round brushes use the radius as is.
                float radius = Plugin.BrushShape == BrushShape.Square ? Plugin.BrushRadius * 1.45f : Plugin.BrushRadius;
                
                // During a continuous sweep, the open operation is grown to cover this point
                // instead of starting a new one. The postfix likewise leaves it open while the
                // sweep lasts.
                if (!UndoManager.IsContinuousSweepActive)
                {
                    UndoManager.BeginOperation(undoDescription, pos, radius);
                }
                else
                {
                    UndoManager.ExtendContinuousOperation(pos, radius);
                }
            }

            // Vanilla placement now runs with the widened TerrainOp and possibly with cheated set
            // to true.
            return true;
        }

        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped the original. The snapshot is
        /// restored first, then the undo operation is ended unless a continuous sweep keeps it
        /// open.
        /// </summary>
        public static void Postfix(Player __instance, Piece piece)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            if (_modifiedTerrainOp != null && _modifiedTerrainOp.m_settings != null)
            {
                _modifiedTerrainOp.m_settings.m_raiseDelta = _prevRaiseDelta;
                _modifiedTerrainOp.m_settings.m_raiseRadius = _prevRaiseRadius;
                _modifiedTerrainOp.m_settings.m_levelRadius = _prevLevelRadius;
                _modifiedTerrainOp.m_settings.m_smoothRadius = _prevSmoothRadius;
                _modifiedTerrainOp.m_settings.m_paintRadius = _prevPaintRadius;
                // Clearing the reference ensures each snapshot is restored only once.
                _modifiedTerrainOp = null;
            }

            if (IsPlacingTerrainPiece)
            {
                if (!UndoManager.IsContinuousSweepActive)
                {
                    UndoManager.EndOperation();
                }
                IsPlacingTerrainPiece = false;
            }
        }

        /// <summary>
        /// Plays a swing for placements handled here rather than by the original. It uses the
        /// right-hand item's attack animation, or "attack" when any link in that chain is null,
        /// after turning the player toward the look direction.
        /// </summary>
        public static void TriggerAttackAnimation(Player player, bool doAttack)
        {
            if (!doAttack || player == null || player.m_zanim == null)
            {
                return;
            }

            string attackAnimation = player.GetRightItem()?.m_shared?.m_attack?.m_attackAnimation ?? "attack";
            player.FaceLookDirection();
            player.m_zanim.SetTrigger(attackAnimation);
        }
    }
}
