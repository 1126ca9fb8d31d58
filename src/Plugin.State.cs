/*
 * Declares the mode enums used by the hoe and cultivator settings, and holds the shared static
 * state of the partial Plugin class. That state has three parts: the configuration entries, which
 * go through a ServerSync ConfigSync, the runtime values that input handling and drawing both read
 * and write (altitude lock, brush radius and shape, raise height, ramp waypoints, harvest filter),
 * and reused buffers and caches. Two IMGUI helpers turn that state into the on-screen status strip
 * and the measure panel. Each draws into a fixed-height box, so the caller can stack panels below
 * it.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using System;
using System.Collections.Generic;
using SmarterHoe.Undo;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Logger = BepInEx.Logging.Logger;
using TMPro;
using ServerSync;
using SmarterHoe.Visuals;

namespace SmarterHoe
{
    /// <summary>
    /// Chooses which inputs rotate the square brush: the scroll wheel, the dedicated rotate keys,
    /// or both.
    /// </summary>
    public enum SquareRotationMode
    {
        ScrollWheelAndButtons,
        ButtonsOnly,
        ScrollWheelOnly
    }

    /// <summary>
    /// Chooses how terrain reshaped by a ramp gets painted, either tied to the equipped tool,
    /// forced to one ground type, or left as it was.
    /// </summary>
    public enum RampPaintMode
    {
        MatchEquippedTool,
        AlwaysDirt,
        AlwaysPaved,
        AlwaysCultivated,
        KeepOriginal,
        KeepExisting
    }

    /// <summary>
    /// Controls when the camera zoom is held back while the hoe is in use, either only during an
    /// adjustment or for as long as the hoe is equipped.
    /// </summary>
    public enum SuppressZoomMode
    {
        WhileAdjusting,
        AlwaysWithHoe,
        Disabled
    }

    /// <summary>
    /// None is the default value, so ActiveAdjustMode starts with no adjustment in progress.
    /// </summary>
    public enum AdjustMode
    {
        None,
        Area,
        Height
    }

    /// <summary>
    /// Shared by the terrain cost setting and the cultivator cost setting, so the two can be set to
    /// Freebuild separately.
    /// </summary>
    public enum ResourceCostMode
    {
        BalancedSurvival,
        Freebuild
    }

    public enum BrushShape
    {
        Circle,
        Square
    }

    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Registers this mod with ServerSync under the plugin GUID; with ModRequired false,
        /// clients are not forced to have the mod installed to connect.
        /// </summary>
        private static readonly ConfigSync _configSync = new ConfigSync(PluginGuid)
        {
            DisplayName = PluginName,
            CurrentVersion = PluginVersion,
            MinimumRequiredVersion = "1.2.8",
            ModRequired = false
        };

        /// <summary>
        /// Stays null until something assigns it, so any logging that runs before that point has no
        /// logger.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log = null;

        /// <summary>
        /// Server-side lock flag that decides whether synced settings override local ones.
        /// </summary>
        private static ConfigEntry<bool> _serverConfigLocked = null;
        private static ConfigEntry<bool> _enableDebugLogging = null;

        // Hotkeys
        private static ConfigEntry<KeyCode> _altitudeLockKey = null;
        private static ConfigEntry<KeyCode> _snapAltitudeKey = null;
        private static ConfigEntry<KeyCode> _altitudeUpKey = null;
        private static ConfigEntry<KeyCode> _altitudeDownKey = null;
        private static ConfigEntry<KeyCode> _rampKey = null;
        private static ConfigEntry<KeyCode> _autoCarveKey = null;
        private static ConfigEntry<KeyCode> _undoWaypointKey = null;
        private static ConfigEntry<KeyCode> _increaseWidthKey = null;
        private static ConfigEntry<KeyCode> _decreaseWidthKey = null;
        private static ConfigEntry<KeyCode> _togglePaintKey = null;
        private static ConfigEntry<KeyCode> _restoreTerrainKey = null;
        private static ConfigEntry<KeyCode> _toggleBrushShapeKey = null;
        private static ConfigEntry<KeyCode> _toggleCostKey = null;

        private static ConfigEntry<KeyCode> _rotateSquareLeftKey = null;
        private static ConfigEntry<KeyCode> _rotateSquareRightKey = null;
        private static ConfigEntry<KeyCode> _resetSquareRotationKey = null;
        private static ConfigEntry<KeyCode> _measureKey = null;

        // Configuration Entries
        private static ConfigEntry<SquareRotationMode> _squareRotationMode = null;
        private static ConfigEntry<float> _squareRotationStep = null;

        private static ConfigEntry<float> _rampWidth = null;
        private static ConfigEntry<float> _rampWidthStep = null;
        private static ConfigEntry<float> _marginWidth = null;
        private static ConfigEntry<RampPaintMode> _paintMode = null;
        private static ConfigEntry<bool> _curvedSwitchbacks = null;
        private static ConfigEntry<bool> _clearGrass = null;
        private static ConfigEntry<float> _staminaCost = null;
        private static ConfigEntry<bool> _playEffects = null;

        private static ConfigEntry<float> _altitudeStep = null;
        private static ConfigEntry<float> _altitudeHoldDelay = null;
        private static ConfigEntry<float> _altitudeRepeatRate = null;
        private static ConfigEntry<bool> _instantFlatten = null;
        private static ConfigEntry<bool> _instantFlattenVanilla = null;
        private static ConfigEntry<float> _flattenEdgeMargin = null;

        /// <summary>
        /// Colours are stored as strings and have to be parsed before use; the cached Color fields
        /// further down hold the parsed results.
        /// </summary>
        private static ConfigEntry<string> _corridorColor = null;
        private static ConfigEntry<string> _centerLineColor = null;
        private static ConfigEntry<float> _indicatorAlpha = null;
        private static ConfigEntry<bool> _showElevationGrid = null;
        private static ConfigEntry<string> _elevationGridColor = null;
        private static ConfigEntry<bool> _dynamicSlopeColoring = null;
        private static ConfigEntry<bool> _useCustomCircleBrush = null;
        private static ConfigEntry<string> _brushIndicatorColor = null;
        private static ConfigEntry<float> _brushIndicatorWidth = null;

        // Resource cost configuration
        private static ConfigEntry<ResourceCostMode> _resourceCostMode = null;
        private static ConfigEntry<float> _stoneCostPerVolume = null;
        private static ConfigEntry<float> _stoneCostPerPavedSquare = null;
        private static ConfigEntry<bool> _scaleStoneCostWithBrush = null;
        private static ConfigEntry<bool> _requireCraftingStation = null;
        private static ConfigEntry<bool> _requireToolsForDebris = null;
        private static ConfigEntry<float> _staminaCostLevel = null;
        private static ConfigEntry<float> _durabilityCostLevel = null;
        private static ConfigEntry<float> _staminaPerDebris = null;
        private static ConfigEntry<bool> _dropResourcesOnClear = null;

        // Hoe UI visibility
        private static ConfigEntry<bool> _showHud = null;
        private static ConfigEntry<bool> _showStatusStrip = null;
        private static ConfigEntry<bool> _showBuildMenuTooltips = null;
        private static ConfigEntry<bool> _holdToLevel = null;
        private static ConfigEntry<float> _holdInterval = null;
        private static ConfigEntry<float> _brushRadiusConfig = null;
        private static ConfigEntry<float> _brushRadiusStep = null;
        private static ConfigEntry<BrushShape> _brushShapeConfig = null;
        private static ConfigEntry<float> _hudOffsetY = null;
        private static ConfigEntry<bool> _enableUndo = null;
        private static ConfigEntry<KeyCode> _undoKey = null;
        private static ConfigEntry<KeyCode> _redoKey = null;
        private static ConfigEntry<UndoModifierMode> _undoModifier = null;
        private static ConfigEntry<int> _maxUndoSteps = null;
        private static ConfigEntry<bool> _rampStepBackWithUndoKey = null;

        /// <summary>
        /// Hoe reach, together with the limit and the delta and radius caps below, bounds how far
        /// and how much one action can reshape.
        /// </summary>
        private static ConfigEntry<float> _hoeReach = null;
        private static ConfigEntry<bool> _allowBeyondGameLimit = null;
        private static ConfigEntry<float> _maxTerrainDelta = null;
        private static ConfigEntry<float> _maxBrushRadius = null;

        // Raise Stone Log feature
        private static ConfigEntry<float> _raiseHeight = null;
        private static ConfigEntry<float> _raiseStep = null;
        private static ConfigEntry<float> _minRaise = null;
        private static ConfigEntry<float> _maxRaise = null;
        private static ConfigEntry<KeyCode> _areaKey = null;
        private static ConfigEntry<KeyCode> _heightKey = null;
        private static ConfigEntry<bool> _suppressCameraZoom = null;
        private static ConfigEntry<SuppressZoomMode> _suppressZoomMode = null;
        private static ConfigEntry<string> _language = null;

        // Raise Preview configuration
        private static ConfigEntry<bool> _enableRaisePreview = null;
        private static ConfigEntry<string> _validPreviewColor = null;
        private static ConfigEntry<string> _invalidPreviewColor = null;
        private static ConfigEntry<float> _validPreviewAlpha = null;
        private static ConfigEntry<float> _invalidPreviewAlpha = null;

        /// <summary>
        /// Negative values mean lowering; DrawStatusStrip shows -0.25 as "Lower: 0.25m" and 0.5 as
        /// "Raise: 0.50m".
        /// </summary>
        public static float SelectedRaiseHeight = 0.5f;
        public static AdjustMode ActiveAdjustMode = AdjustMode.None;
        /// <summary>
        /// Preview mesh for raise and lower actions; stays null until one is created.
        /// </summary>
        public static RaiseCylinderVisualizer RaisePreviewVisualizer = null;

        // Smoothen / Soften configuration
        private static ConfigEntry<float> _softenStrength = null;
        private static ConfigEntry<int> _softenPasses = null;

        // Farming planting grid
        private static ConfigEntry<bool> _enableFarmingGrid = null;
        private static ConfigEntry<KeyCode> _farmingGridToggleKey = null;
        private static ConfigEntry<float> _farmingGridRadiusConfig = null;
        private static ConfigEntry<bool> _farmingGridSnapToExisting = null;
        private static ConfigEntry<float> _farmingGridSpacingMultiplier = null;
        private static ConfigEntry<bool> _pullSeedsFromNearbyChests = null;
        private static ConfigEntry<float> _nearbyChestRange = null;

        /// <summary>
        /// Runtime grid radius shown in the cultivator status strip, kept apart from its config
        /// entry so it can change during play.
        /// </summary>
        public static float FarmingGridRadius = 2.5f;
        /// <summary>
        /// Starts far in the past, so any elapsed-time check against it reads as long ago before
        /// the first planting.
        /// </summary>
        public static float LastFarmingGridPlantTime { get; set; } = -9999f;

        // Area Harvest
        private static ConfigEntry<bool> _enableAreaHarvest = null;
        private static ConfigEntry<float> _areaHarvestRadius = null;
        private static ConfigEntry<bool> _areaHarvestAutoPickup = null;
        private static ConfigEntry<bool> _harvestRequiresFarmingTool = null;
        private static ConfigEntry<KeyCode> _areaHarvestKey = null;
        
        private static ConfigEntry<bool> _enableHarvestReplant = null;

        private static ConfigEntry<KeyCode> _harvestFilterCycleKey = null;
        /// <summary>
        /// Index into the harvest crop option list; the cycle key moves it and
        /// CurrentHarvestFilterLabel turns it into the strip text.
        /// </summary>
        public static int HarvestFilterIndex = 0;
        /// <summary>
        /// The list instance is readonly and filled in place; its contents can change but the
        /// reference never does.
        /// </summary>
        private static readonly List<string> _harvestCropOptions = new List<string>();

        // Warded areas & Cultivator mode
        private static ConfigEntry<bool> _protectWardedAreas = null;
        private static ConfigEntry<bool> _adminBypassWardProtection = null;
        private static ConfigEntry<bool> _checkFullBrushRadiusForWards = null;
        private static ConfigEntry<bool> _enableCultivatorOnHoe = null;
        private static ConfigEntry<bool> _enableCultivatorFeatures = null;
        private static ConfigEntry<ResourceCostMode> _cultivatorCostMode = null;

        /// <summary>
        /// Player and place distance are kept as a pair; -1 sits below any real distance.
        /// </summary>
        private static Player _rangePlayer = null;
        private static float _originalPlaceDistance = -1f;
        /// <summary>
        /// Parsed colour cache, with these defaults in use until the string settings are read.
        /// </summary>
        private static Color _cachedValidColor = new Color(0.5f, 0.5f, 0.5f);
        private static Color _cachedInvalidColor = new Color(0.8f, 0.2f, 0.2f);

        // Altitude Lock state
        public static bool AltitudeLockEnabled = false;
        public static float LockedAltitude = 0f;
        public static bool MeasureModeActive = false;

        // Brush radius at runtime
        private static float _brushRadius = 3.5f;

        // Brush shape: circle or square corridor brush
        public static BrushShape BrushShape = BrushShape.Circle;

        private static Color _cachedBrushIndicatorColor = new Color(1f, 0.85f, 0.2f, 0.95f);

        private static int _lastPlaceRotation = 0;
        /// <summary>
        /// Keyed by the Piece instance, so each entry lasts as long as that piece reference is
        /// held.
        /// </summary>
        private static readonly Dictionary<Piece, int> _originalStoneAmounts = new Dictionary<Piece, int>();

        // Waypoints for ramp pathing
        public static readonly List<Vector3> RampWaypoints = new List<Vector3>();

        // Reused buffers to avoid per-frame allocation
        private static readonly List<Vector3> _previewPointsBuffer = new List<Vector3>(32);
        private static readonly List<Heightmap> _cachedHeightmapList = new List<Heightmap>(16);
        private static readonly Collider[] _debrisColliderBuffer = new Collider[512];
        private static readonly Collider[] _harvestColliderBuffer = new Collider[512];

        // Cached layer masks
        private static int _harvestMask = 0;
        private static int _harvestFilterMask = 0;
        private static int _itemMask = 0;
        /// <summary>
        /// Starts at -999 so the first cost estimate is never served from the cache.
        /// </summary>
        private static float _costEstimateCacheTime = -999f;

        private static readonly Dictionary<Piece, int> _originalPlantAmounts = new Dictionary<Piece, int>();
        /// <summary>
        /// Last notice text and the time it was shown, kept together to compare against the next
        /// notice.
        /// </summary>
        private static string _lastNoticeText = "";
        private static float _lastNoticeTime = 0f;

        /// <summary>
        /// Returns the height of the box it drew (44 for the two-line cultivator strip, 24 for the
        /// one-line hoe strip) so the caller can place the next panel under it.
        /// </summary>
        private static float DrawStatusStrip(Player player, float x, float y, float width, Piece ghostPiece, bool isCultivator)
        {
            // GUI.backgroundColor is global IMGUI state, so this semi-transparent black also tints
            // any GUI drawn after this call in the same pass.
            GUI.backgroundColor = new Color(0f, 0f, 0f, 0.6f);

            string altLockText = AltitudeLockEnabled
                ? $"<color=#88FF88>{LockedAltitude:F2}m</color>"
                : "<color=#999999>OFF</color>";
            // Three cases: Freebuild, then BALANCED when stone cost scales with the brush, else
            // FLAT.
            string costText = CostMode == ResourceCostMode.Freebuild
                ? "<color=#FFAA00>FREEBUILD</color>"
                : ScaleStoneCostWithBrush ? "<color=#55FF55>BALANCED</color>" : "<color=#FFFF88>FLAT (2 Stone)</color>";

            // The cultivator strip returns early and never shows stone costs.
            if (isCultivator)
            {
                string shapeText = BrushShape == BrushShape.Square ? "SQUARE" : "CIRCLE";
                string snapText = FarmingGridSnapping ? "<color=#88FF88>ON</color>" : "<color=#999999>OFF</color>";
                string cultivatorCostText = CultivatorCostMode == ResourceCostMode.Freebuild
                    ? "<color=#FFAA00>FREEBUILD</color>"
                    : "<color=#55FF55>BALANCED</color>";

                // Stays empty when area harvest is off, so the first label simply ends after the
                // cost field.
                string harvestText = "";
                if (AreaHarvestEnabled)
                {
                    string replantText = HarvestReplantEnabled ? "<color=#88FF88>ON</color>" : "<color=#999999>OFF</color>";
                    harvestText = $" | [Shift+{AreaHarvestKey}] Harvest: <b>{CurrentHarvestFilterLabel()}</b> | Replant: <b>{replantText}</b> ([{HarvestFilterCycleKey}])";
                }

                GUILayout.BeginArea(new Rect(x, y, width, 44f), GUI.skin.box);
                GUILayout.Label($"Grid: <b>{FarmingGridRadius:F1}m ({shapeText})</b> | Snap: <b>{snapText}</b> | Cost: <b>{cultivatorCostText}</b>{harvestText}");
                GUILayout.Label($"<color=#AAAAFF>[{_measureKey.Value}] Measure | [{_altitudeLockKey.Value}] AltLock: {altLockText}</color>");
                GUILayout.EndArea();
                return 44f;
            }

            string brushText = BrushShape == BrushShape.Square
                ? $"<b>{BrushRadius:F1}m (SQUARE)</b>"
                : $"<b>{BrushRadius:F1}m (CIRCLE)</b>";

            string stoneText = "";
            // Stone text needs both the piece and a live placement ghost; without them the strip
            // leaves the stone field out.
            if (ghostPiece != null && player.m_placementGhost != null)
            {
                int stoneCost = GetTerrainPieceStoneCost(ghostPiece, out bool isPavePiece, out bool isRaisePiece);
                // Level pieces are recognised by name alone, with a case-insensitive match on
                // either substring.
                bool isLevelPiece = ghostPiece.name.IndexOf("Altitudelock", StringComparison.OrdinalIgnoreCase) >= 0
                    || ghostPiece.name.IndexOf("Plateau", StringComparison.OrdinalIgnoreCase) >= 0;

                if (isPavePiece || isRaisePiece)
                {
                    // The " (Flat)" suffix appears only when the cost does not scale with the
                    // brush.
                    string flatSuffix = !ScaleStoneCostWithBrush ? " (Flat)" : "";
                    stoneText = CostMode == ResourceCostMode.Freebuild
                        ? " | <b>0 stone (Free)</b>"
                        : $" | <b>{stoneCost} stone{flatSuffix}</b>";
                }
                else if (isLevelPiece)
                {
                    // Freebuild, the no-cost cheat, or flat costing all give zero for levelling;
                    // only Freebuild adds "(Free)".
                    if (CostMode == ResourceCostMode.Freebuild || player.NoCostCheat() || !ScaleStoneCostWithBrush)
                    {
                        stoneText = CostMode == ResourceCostMode.Freebuild ? " | <b>0 stone (Free)</b>" : " | <b>0 stone</b>";
                    }
                    else
                    {
                        Vector3 ghostPos = player.m_placementGhost.transform.position;
                        // With the lock on, the estimate levels to LockedAltitude; otherwise it
                        // levels to the ghost's current height.
                        float targetHeight = AltitudeLockEnabled ? LockedAltitude : ghostPos.y;
                        float estimate = EstimateLevelStoneCost(ghostPos, BrushRadius, targetHeight, BrushShape == BrushShape.Square, player.m_placementGhost.transform.rotation, isRaisePiece);
                        // The tilde marks this as an estimate from the brush footprint rather than
                        // a fixed price.
                        stoneText = $" | <b>~{estimate} stone</b>";
                    }
                }
            }

            // The sign of SelectedRaiseHeight picks the label, and the magnitude is shown either
            // way.
            string raiseText = SelectedRaiseHeight < 0f
                ? $"Lower: <b>{Mathf.Abs(SelectedRaiseHeight):F2}m</b>"
                : $"Raise: <b>{SelectedRaiseHeight:F2}m</b>";

            GUILayout.BeginArea(new Rect(x, y, width, 24f), GUI.skin.box);
            GUILayout.Label($"Brush: {brushText} | {raiseText} | AltLock: <b>{altLockText}</b> | Cost: <b>{costText}</b>{stoneText} | <color=#AAAAFF>[{_measureKey.Value}] Measure</color>");
            GUILayout.EndArea();
            return 24f;
        }

        /// <summary>
        /// Walks through three states: no points, only Point A, then both points with the slope
        /// figures.
        /// </summary>
        private static void DrawMeasurePanel(Player player, float y)
        {
            float panelWidth = 340f;
            // Centres horizontally; on a 1920-wide screen, (1920 - 340) / 2 = 790.
            float panelX = (Screen.width - panelWidth) / 2f;

            GUI.backgroundColor = new Color(0f, 0f, 0f, 0.78f);
            GUILayout.BeginArea(new Rect(panelX, y, panelWidth, 118f), GUI.skin.box);
            GUILayout.Label("<color=#88FFFF><b>--- Measure Mode ---</b></color>");

            if (!_measurePointA.HasValue)
            {
                GUILayout.Label("Aim at a spot and press the measure key to set <b>Point A</b>.");
            }
            else if (!_measurePointB.HasValue)
            {
                GUILayout.Label($"Point A: <b>{_measurePointA.Value.y:F2}m</b> — aim and press again for <b>Point B</b>.");
            }
            else
            {
                Vector3 pointA = _measurePointA.Value;
                Vector3 pointB = _measurePointB.Value;
                (float slopeDegrees, float slopePercent, float heightDelta, float horizontalDistance, string slopeLabel) = CalculateSlope(pointA, pointB);
                float distance = Vector3.Distance(pointA, pointB);
                // Equal heights count as "(up)", because the check is >=.
                string direction = pointB.y >= pointA.y ? "(up)" : "(down)";

                GUILayout.Label($"A: <b>{pointA.y:F2}m</b> | B: <b>{pointB.y:F2}m</b> | Δh: <b>{heightDelta:F2}m</b> {direction}");
                GUILayout.Label($"Distance: <b>{distance:F2}m</b> (horizontal <b>{horizontalDistance:F2}m</b>)");
                GUILayout.Label($"Slope: <b>{slopeDegrees:F1}°</b> ({slopePercent:F0}%) | {slopeLabel}");
            }

            GUILayout.Label($"<color=#AAAAFF>[{_measureKey.Value}] Set point / clear | [Esc] Exit measure mode</color>");
            GUILayout.EndArea();
        }

        /// <summary>
        /// Captures position, rotation and the grown name so a spot can be replanted later.
        /// </summary>
        struct ReplantSpot
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public string GrownName;
        }

        // Cached road segment
        struct RoadSegment
        {
            public Vector2 a2D, b2D, ab;
            public float abLenSqr;
            public float aY, bY;
            public float minX, maxX, minZ, maxZ;
        }
    }
}
