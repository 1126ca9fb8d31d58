/*
 * Static helpers shared across the plugin: clamping of heights and deltas, detection of whether
 * the right-hand item is a hoe or cultivator, terrain component write and sync steps, temporary
 * reach extension, scroll-wheel routing, and cached indicator colors parsed from config strings.
 * PrepareTerrainCompForWrite readies a component before edits, and SaveAndSyncTerrainComp then
 * claims ownership, saves and pushes the ZDO. ExtendHoeReach and RestorePlaceDistance share
 * _rangePlayer and _originalPlaceDistance so the player's own reach can be put back.
 * UpdateCachedColors fills the cached color fields that the color getters return.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx.Configuration;
using TMPro;

using SmarterHoe.CustomPieces;

namespace SmarterHoe
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// When IsBeyondGameLimitAllowed is true, min and max matter only through their midpoint,
        /// and the value may move MaxTerrainDelta either side of it; e.g. min 10, max 20 and a
        /// limit of 50 give the range -35 to 65 around center 15. Otherwise this is a plain clamp
        /// to min and max.
        /// </summary>
        public static float ClampAppliedHeight(float value, float min, float max)
        {
            if (IsBeyondGameLimitAllowed())
            {
                float limit = MaxTerrainDelta;
                float center = (min + max) * 0.5f;
                return Mathf.Clamp(value, center - limit, center + limit);
            }
            return Mathf.Clamp(value, min, max);
        }

        /// <summary>
        /// In beyond-limit mode the range is symmetric around zero whatever min and max are; e.g. a
        /// limit of 8 turns 12 into 8 and -12 into -8.
        /// </summary>
        public static float ClampDeltaLimit(float value, float min, float max)
        {
            if (IsBeyondGameLimitAllowed())
            {
                float limit = MaxTerrainDelta;
                return Mathf.Clamp(value, -limit, limit);
            }
            return Mathf.Clamp(value, min, max);
        }

        /// <summary>
        /// Decides from the right-hand item only, using case-insensitive substring matches on both
        /// the shared name and the drop prefab name. "hammer" and "cultivator" are rejected first,
        /// so an item whose name holds both "cultivator" and "hoe" is not a hoe. Without a "hoe"
        /// match, the player's piece table or the item's own table being accepted by
        /// CustomPieceManager.IsHoePieceTable still makes it a hoe.
        /// </summary>
        public static bool IsHoeEquipped(Player player)
        {
            if (player == null) return false;
            ItemDrop.ItemData rightItem = player.GetRightItem();
            if (rightItem == null || rightItem.m_shared == null) return false;

            // Null names become empty strings so IndexOf needs no further null checks; an empty
            // string matches none of the substrings.
            string itemName = rightItem.m_shared.m_name ?? "";
            string itemPrefabName = rightItem.m_dropPrefab != null ? rightItem.m_dropPrefab.name : "";

            if (itemName.IndexOf("hammer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                itemPrefabName.IndexOf("hammer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                itemName.IndexOf("cultivator", StringComparison.OrdinalIgnoreCase) >= 0 ||
                itemPrefabName.IndexOf("cultivator", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            if (itemName.IndexOf("hoe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                itemPrefabName.IndexOf("hoe", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // The player's table is tried before the item's; either one matching is enough.
            if (player.m_buildPieces != null && CustomPieceManager.IsHoePieceTable(player.m_buildPieces))
            {
                return true;
            }

            if (rightItem.m_shared.m_buildPieces != null && CustomPieceManager.IsHoePieceTable(rightItem.m_shared.m_buildPieces))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike IsHoeEquipped there is no hammer exclusion, and a "cultivator" substring in
        /// either name wins outright. A piece table counts only when IsHoePieceTable rejects it and
        /// the table's object name contains "cultivator", so a table accepted as the hoe's never
        /// marks a cultivator.
        /// </summary>
        public static bool IsCultivatorEquipped(Player player)
        {
            if (player == null) return false;
            ItemDrop.ItemData rightItem = player.GetRightItem();
            if (rightItem == null || rightItem.m_shared == null) return false;

            string itemName = rightItem.m_shared.m_name ?? "";
            string itemPrefabName = rightItem.m_dropPrefab != null ? rightItem.m_dropPrefab.name : "";

            if (itemName.IndexOf("cultivator", StringComparison.OrdinalIgnoreCase) >= 0 ||
                itemPrefabName.IndexOf("cultivator", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (player.m_buildPieces != null)
            {
                if (!CustomPieceManager.IsHoePieceTable(player.m_buildPieces))
                {
                    if (player.m_buildPieces.name.IndexOf("cultivator", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }

            if (rightItem.m_shared.m_buildPieces != null)
            {
                if (!CustomPieceManager.IsHoePieceTable(rightItem.m_shared.m_buildPieces))
                {
                    if (rightItem.m_shared.m_buildPieces.name.IndexOf("cultivator", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With EnableCultivatorFeatures off, a held cultivator is treated as inactive here.
        /// </summary>
        public static bool IsCultivatorActive(Player player)
        {
            if (player == null) return false;
            return IsCultivatorEquipped(player) && EnableCultivatorFeatures;
        }

        public static bool IsFarmingToolEquipped(Player player)
        {
            // A cultivator counts only through IsCultivatorActive, so the cultivator setting
            // applies to it.
            return IsHoeEquipped(player) || IsCultivatorActive(player);
        }

        /// <summary>
        /// Each component is looked for on the piece's own GameObject first, then in its children.
        /// Both outs are cleared up front so a null piece leaves them null; both can be found at
        /// once.
        /// </summary>
        public static bool IsPlantOrPickablePiece(Piece piece, out Plant plant, out Pickable pickable)
        {
            plant = null;
            pickable = null;
            if (piece == null) return false;

            plant = piece.GetComponent<Plant>() ?? piece.GetComponentInChildren<Plant>();
            pickable = piece.GetComponent<Pickable>() ?? piece.GetComponentInChildren<Pickable>();

            return plant != null || pickable != null;
        }

        /// <summary>
        /// Initializes the component if needed; only when its network view is valid does it load
        /// stored data through CheckLoad and take ownership. With a missing or invalid view,
        /// initialization is all that happens.
        /// </summary>
        public static void PrepareTerrainCompForWrite(TerrainComp comp)
        {
            if (comp == null) return;
            if (!comp.m_initialized)
            {
                comp.Initialize();
            }
            if (comp.m_nview != null && comp.m_nview.IsValid())
            {
                comp.CheckLoad();
                if (!comp.m_nview.IsOwner())
                {
                    comp.m_nview.ClaimOwnership();
                }
            }
        }

        /// <summary>
        /// Does nothing for a missing or invalid view or when already the owner, so repeated calls
        /// are harmless.
        /// </summary>
        public static void SafeClaimOwnership(TerrainComp comp)
        {
            if (comp?.m_nview == null || !comp.m_nview.IsValid()) return;
            if (!comp.m_nview.IsOwner())
            {
                comp.m_nview.ClaimOwnership();
            }
        }

        /// <summary>
        /// Asks ZDOMan to send the component's ZDO now, by its uid; skipped when there is no ZDO or
        /// no ZDOMan instance.
        /// </summary>
        public static void FlushTerrainCompZDO(TerrainComp comp)
        {
            if (comp?.m_nview == null || !comp.m_nview.IsValid()) return;
            ZDO zdo = comp.m_nview.GetZDO();
            if (zdo != null && ZDOMan.instance != null)
            {
                ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            }
        }

        /// <summary>
        /// Ownership is claimed before Save so the write goes to an owned ZDO, and the flush
        /// follows Save so the newly saved data is what gets sent. paintOnly is passed straight to
        /// Save.
        /// </summary>
        public static void SaveAndSyncTerrainComp(TerrainComp comp, bool paintOnly = false)
        {
            if (comp == null) return;
            SafeClaimOwnership(comp);
            comp.Save(paintOnly);
            FlushTerrainCompZDO(comp);
        }

        /// <summary>
        /// The first call for a new player restores the previous player's reach before recording
        /// this one's, so at most one player carries the override at a time. Max keeps a larger
        /// original reach; e.g. original 8 with HoeReach 20 gives 20, while original 30 stays 30.
        /// </summary>
        private static void ExtendHoeReach(Player player)
        {
            if (_rangePlayer != player)
            {
                RestorePlaceDistance();
                _rangePlayer = player;
                _originalPlaceDistance = player.m_maxPlaceDistance;
            }
            player.m_maxPlaceDistance = Mathf.Max(_originalPlaceDistance, HoeReach);
        }

        /// <summary>
        /// -1 marks that nothing is saved; the &gt;= 0 check keeps a reset state from writing -1
        /// into a player's reach.
        /// </summary>
        private static void RestorePlaceDistance()
        {
            if (_rangePlayer != null && _originalPlaceDistance >= 0f)
            {
                _rangePlayer.m_maxPlaceDistance = _originalPlaceDistance;
            }

            _rangePlayer = null;
            _originalPlaceDistance = -1f;
        }

        /// <summary>
        /// Gives the wheel value the camera should use for zoom, passing it through unless a hoe or
        /// active cultivator is held and suppression is switched on.
        /// </summary>
        public static float GetCameraScrollWheel()
        {
            Player player = Player.m_localPlayer;
            if (player == null || (!IsHoeEquipped(player) && !IsCultivatorActive(player)))
            {
                return ZInput.GetMouseScrollWheel();
            }

            // A null config entry counts as suppression switched off.
            if (_suppressCameraZoom == null || !_suppressCameraZoom.Value)
            {
                return ZInput.GetMouseScrollWheel();
            }

            // Returning 0 keeps the wheel away from the camera so it can drive the adjustment
            // instead. Any held Alt, Ctrl or Shift key, or any active adjust mode, suppresses zoom.
            if (_suppressZoomMode.Value == SuppressZoomMode.WhileAdjusting)
            {
                if (Input.GetKey(KeyCode.LeftAlt) ||
                    Input.GetKey(KeyCode.RightAlt) ||
                    Input.GetKey(KeyCode.LeftControl) ||
                    Input.GetKey(KeyCode.RightControl) ||
                    Input.GetKey(KeyCode.LeftShift) ||
                    Input.GetKey(KeyCode.RightShift) ||
                    ActiveAdjustMode != AdjustMode.None)
                {
                    return 0f;
                }

                // With a square brush the wheel is kept for rotation unless rotation is set to
                // buttons only.
                if (BrushShape == BrushShape.Square && _squareRotationMode.Value != SquareRotationMode.ButtonsOnly)
                {
                    return 0f;
                }

                return ZInput.GetMouseScrollWheel();
            }
            else
            {
                // Modes other than WhileAdjusting and AlwaysWithHoe pass the wheel through.
                if (_suppressZoomMode.Value == SuppressZoomMode.AlwaysWithHoe)
                {
                    return 0f;
                }
                return ZInput.GetMouseScrollWheel();
            }
        }

        /// <summary>
        /// Must be rerun after these settings change, since the getters return only the cached
        /// values. Blank or unparseable strings fall back to built-in colors. The three indicator
        /// colors take their alpha from the indicator alpha setting, clamped to 0 to 1, replacing
        /// any alpha in the string; the preview and brush colors keep their parsed alpha.
        /// </summary>
        public static void UpdateCachedColors()
        {
            _cachedCorridorColor = ParseColor(_corridorColor.Value, new Color(0.2f, 0.9f, 1.0f, 1f));
            _cachedCorridorColor.a = Mathf.Clamp01(_indicatorAlpha.Value);

            _cachedCenterLineColor = ParseColor(_centerLineColor.Value, new Color(0.4f, 1.0f, 0.3f, 1f));
            _cachedCenterLineColor.a = Mathf.Clamp01(_indicatorAlpha.Value);

            _cachedElevationGridColor = ParseColor(_elevationGridColor.Value, new Color(0f, 1f, 0.66f, 1f));
            _cachedElevationGridColor.a = Mathf.Clamp01(_indicatorAlpha.Value);

            _cachedValidColor = ParseColor(_validPreviewColor.Value, new Color(0.5f, 0.5f, 0.5f));
            _cachedInvalidColor = ParseColor(_invalidPreviewColor.Value, new Color(0.8f, 0.2f, 0.2f));
            _cachedBrushIndicatorColor = ParseColor(_brushIndicatorColor.Value, new Color(1f, 0.85f, 0.2f, 0.95f));
        }

        public static Color GetCorridorColor()
        {
            return _cachedCorridorColor;
        }

        public static Color GetCenterLineColor()
        {
            // When paving is forced and the center line setting is still exactly "#55FF33", a tan
            // color with the current indicator alpha is returned; any other string, even the same
            // color written another way, gives the cached color.
            if (_paintMode.Value == RampPaintMode.AlwaysPaved && _centerLineColor.Value == "#55FF33")
            {
                return new Color(0.95f, 0.85f, 0.55f, Mathf.Clamp01(_indicatorAlpha.Value));
            }
            return _cachedCenterLineColor;
        }

        public static Color GetElevationGridColor()
        {
            return _cachedElevationGridColor;
        }

        /// <summary>
        /// Steps through a fixed cycle of six modes: MatchEquippedTool, AlwaysPaved, AlwaysDirt,
        /// KeepOriginal, AlwaysCultivated, KeepExisting, then back to the start. An unknown value
        /// resets to MatchEquippedTool. The new value is written to the config entry before the HUD
        /// notice and log.
        /// </summary>
        private static void CyclePaintMode()
        {
            switch (_paintMode.Value)
            {
                case RampPaintMode.MatchEquippedTool:
                    _paintMode.Value = RampPaintMode.AlwaysPaved;
                    break;
                case RampPaintMode.AlwaysPaved:
                    _paintMode.Value = RampPaintMode.AlwaysDirt;
                    break;
                case RampPaintMode.AlwaysDirt:
                    _paintMode.Value = RampPaintMode.KeepOriginal;
                    break;
                case RampPaintMode.KeepOriginal:
                    _paintMode.Value = RampPaintMode.AlwaysCultivated;
                    break;
                case RampPaintMode.AlwaysCultivated:
                    _paintMode.Value = RampPaintMode.KeepExisting;
                    break;
                case RampPaintMode.KeepExisting:
                    _paintMode.Value = RampPaintMode.MatchEquippedTool;
                    break;
                default:
                    _paintMode.Value = RampPaintMode.MatchEquippedTool;
                    break;
            }

             string label = GetPaintModeLabel(_paintMode.Value);
             ShowHudNotice($"<color=#88FFFF>[SmarterHoe]</color> Surface Paint: <b>{label}</b>");
             LogDebugAction($"Surface Paint Mode cycled to {_paintMode.Value}");
        }

        /// <summary>
        /// Rich-text labels for the HUD; unknown modes share the MATCH TOOL label.
        /// </summary>
        public static string GetPaintModeLabel(RampPaintMode mode)
        {
            switch (mode)
            {
                case RampPaintMode.AlwaysPaved: return "<color=#88FFFF>PAVED STONE (Cobblestone)</color>";
                case RampPaintMode.AlwaysDirt: return "<color=#FFCC88>DIRT</color>";
                case RampPaintMode.KeepOriginal: return "<color=#88FF88>ORIGINAL (Grass/Snow)</color>";
                case RampPaintMode.AlwaysCultivated: return "<color=#CCAA88>CULTIVATED SOIL</color>";
                case RampPaintMode.KeepExisting: return "<color=#EEDD88>UNCHANGED (Keep Existing)</color>";
                case RampPaintMode.MatchEquippedTool: default: return "<color=#CCCCCC>MATCH TOOL</color>";
            }
        }

        /// <summary>
        /// Accepts whatever ColorUtility.TryParseHtmlString understands, such as "#RRGGBB" or named
        /// colors, and retries with a "#" prefix so bare hex like "FF8800" also parses. Surrounding
        /// whitespace is trimmed first.
        /// </summary>
        private static Color ParseColor(string hexOrName, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hexOrName)) return fallback;
            hexOrName = hexOrName.Trim();
            if (ColorUtility.TryParseHtmlString(hexOrName, out Color color)) return color;
            if (!hexOrName.StartsWith("#") && ColorUtility.TryParseHtmlString("#" + hexOrName, out Color prefixedColor)) return prefixedColor;
            return fallback;
        }
    }
}
