/*
 * Holds the plugin's static settings layer and a small amount of shared static state. Most public
 * properties read a BepInEx ConfigEntry through a null-conditional and fall back to a hard-coded
 * default, so they can be read safely before the entries are bound. A few properties also clamp or
 * combine values, including brush radius, soften settings, terrain delta and the beyond-limit
 * check. Entries bound through BindSynced are also registered with the ServerSync instance in
 * _configSync, and that same instance supplies the admin and source-of-truth flags used here. The
 * ramp shortcuts near the end derive their values from the RampWaypoints list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using UnityEngine.UI;
using SmarterHoe.Compatibility;
using SmarterHoe.UI;
using SmarterHoe.Undo;

using TMPro;
using Debug = UnityEngine.Debug;

namespace SmarterHoe
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("bruce.valheim.comfymods.gizmo", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt_and_ValheimPlusDevs.PerfectPlacement", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("mtnewton.valheim.hoeradius", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("aedenthorn.HoeRadius", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("redseiko.valheim.hoeradius", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.github.johndowson.MyDirtyHoe", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.garvania.smarterhoe";
        public const string PluginName = "SmarterHoe";
        public const string PluginVersion = "1.2.8";

        private static float _nextAltitudeRepeatTime;
        /// <summary>
        /// Nullable so that "no point chosen yet" is a separate state from a real point at the
        /// world origin.
        /// </summary>
        private static Vector3? _measurePointA;
        private static Vector3? _measurePointB;

        private static PieceTable _lastCheckedPieceTable;

        private static Color _cachedCorridorColor;
        private static Color _cachedCenterLineColor;
        private static Color _cachedElevationGridColor;
        private float _holdTimer = 0f;

        private Harmony _harmony;

        /// <summary>
        /// Each accessor of this form returns the default on the right (here 15) while the backing
        /// entry is still null, instead of throwing.
        /// </summary>
        public static int MaxUndoStepsConfig => _maxUndoSteps?.Value ?? 15;
        public static float MaxBrushRadius => _maxBrushRadius?.Value ?? 20f;

        // Soften Terrain Settings
        public static float SoftenStrength => Mathf.Clamp(_softenStrength?.Value ?? 0.5f, 0.05f, 1f);
        /// <summary>
        /// Both soften values are clamped on every read, whatever the config holds. For example, a
        /// passes value of 9 reads as 5 and 0 reads as 1, and a strength of 2 reads as 1 and 0
        /// reads as 0.05.
        /// </summary>
        public static int SoftenPasses => Mathf.Clamp(_softenPasses?.Value ?? 2, 1, 5);

        public static bool FarmingGridEnabled => _enableFarmingGrid?.Value ?? false;
        public static bool FarmingGridSnapping => _farmingGridSnapToExisting?.Value ?? true;
        public static float FarmingGridSpacingMultiplier => _farmingGridSpacingMultiplier?.Value ?? 1f;

        // Seed Pull Settings
        public static bool PullSeedsFromNearbyChests => _pullSeedsFromNearbyChests?.Value ?? true;
        public static float NearbyChestRange => _nearbyChestRange?.Value ?? 20f;

        // Track grown clone names -> plantable piece prefab for hover detection
        internal static Dictionary<string, GameObject> _grownNameToPlantPiece = new Dictionary<string, GameObject>();

        /// <summary>
        /// Only the plugin itself can assign this. HarmonyInstance reads through it, so that
        /// property returns null while this is unset.
        /// </summary>
        public static Plugin Instance { get; private set; }

        // Area Harvest Settings
        public static bool AreaHarvestEnabled => _enableAreaHarvest?.Value ?? false;
        public static float AreaHarvestRadius => _areaHarvestRadius?.Value ?? 5f;
        public static bool AreaHarvestAutoPickup => _areaHarvestAutoPickup?.Value ?? true;
        public static bool HarvestRequiresFarmingTool => _harvestRequiresFarmingTool?.Value ?? false;
        public static KeyCode AreaHarvestKey => _areaHarvestKey?.Value ?? KeyCode.E;
        public static bool HarvestReplantEnabled => _enableHarvestReplant?.Value ?? false;
        public static KeyCode HarvestFilterCycleKey => _harvestFilterCycleKey?.Value ?? KeyCode.C;

        /// <summary>
        /// Maps HarvestFilterIndex to a label. Zero or below gives "All" and 1 gives "Crops Only".
        /// From 2 upward the index is shifted by two into _harvestCropOptions, so index 4 gives the
        /// third crop option.
        /// </summary>
        public static string CurrentHarvestFilterLabel()
        {
            if (HarvestFilterIndex <= 0) return "All";
            if (HarvestFilterIndex == 1) return "Crops Only";

            int cropIndex = HarvestFilterIndex - 2;
            // An index past the end of the crop list falls back to "All" instead of throwing. This
            // covers the list shrinking after the index was set.
            if (cropIndex >= _harvestCropOptions.Count) return "All";
            return _harvestCropOptions[cropIndex];
        }

        // Warded Area Protection Settings
        public static bool ProtectWardedAreas => _protectWardedAreas?.Value ?? true;
        public static bool AdminBypassWardProtection => _adminBypassWardProtection?.Value ?? true;
        public static bool CheckFullBrushRadiusForWards => _checkFullBrushRadiusForWards?.Value ?? true;
        /// <summary>
        /// Reports false whenever no ServerSync instance exists, so admin-only bypasses stay off.
        /// </summary>
        public static bool IsServerAdmin => _configSync?.IsAdmin ?? false;

        // Cultivator Settings
        public static bool EnableCultivatorOnHoe => _enableCultivatorOnHoe?.Value ?? false;
        public static bool EnableCultivatorFeatures => _enableCultivatorFeatures?.Value ?? false;
        public static ResourceCostMode CultivatorCostMode => _cultivatorCostMode?.Value ?? ResourceCostMode.BalancedSurvival;

        /// <summary>
        /// Checks run in a fixed order. A loaded Heightmap Unlimited always allows the bypass.
        /// Otherwise the local config entry must exist and be enabled. Finally, a networked client
        /// is refused when ServerSync treats the local config as authoritative. A server, or a
        /// session without ZNet, passes once the entry is enabled.
        /// </summary>
        public static bool IsBeyondGameLimitAllowed()
        {
            if (ModCompatibilityManager.IsHeightmapUnlimitedLoaded()) return true;
            if (_allowBeyondGameLimit == null || !_allowBeyondGameLimit.Value) return false;
            
            // In multiplayer, if we are a client, bypass is disabled in SmarterHoe;
            // Heightmap Unlimited decides its own limits on the server side.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                // A missing ServerSync instance counts as source of truth through the ?? true, so
                // such a client is refused. Only a client whose values are not the source of truth
                // reaches the final return true.
                if (_configSync?.IsSourceOfTruth ?? true)
                    return false;
            }
            return true;
        }

        // Beyond the Unlimited Difference UI Configs
        public static bool AllowBeyondGameLimit => IsBeyondGameLimitAllowed();
        /// <summary>
        /// With Heightmap Unlimited loaded, the larger of the configured delta and that mod's limit
        /// wins. For example, a config of 50 with a limit of 200 gives 200, while a config of 300
        /// with the same limit gives 300. Without that mod, only the config value (default 50)
        /// applies.
        /// </summary>
        public static float MaxTerrainDelta
        {
            get
            {
                if (ModCompatibilityManager.IsHeightmapUnlimitedLoaded())
                {
                    return Math.Max(_maxTerrainDelta?.Value ?? 50f, ModCompatibilityManager.GetHeightmapUnlimitedLimit());
                }
                return _maxTerrainDelta?.Value ?? 50f;
            }
        }
        public static float HoeReach => _hoeReach?.Value ?? 20f;
        /// <summary>
        /// The setter clamps to 0.5 through MaxBrushRadius, and the getter caps again with Min. If
        /// MaxBrushRadius later drops, for example through a synced change, a stored 18 reads as 10
        /// under a maximum of 10. It reads as 18 again once the maximum returns to 20, and the
        /// stored value itself is never rewritten.
        /// </summary>
        public static float BrushRadius
        {
            get => Mathf.Min(_brushRadius, MaxBrushRadius);
            set => _brushRadius = Mathf.Clamp(value, 0.5f, MaxBrushRadius);
        }

        // Ramp Feature Settings
        public static float RampWidth => _rampWidth?.Value ?? 3.5f;

        public static bool DropResourcesOnClear => _dropResourcesOnClear?.Value ?? false;

        public static bool InstantFlatten => _instantFlatten?.Value ?? true;
        public static bool InstantFlattenVanilla => _instantFlattenVanilla?.Value ?? false;
        public static float FlattenEdgeMargin => _flattenEdgeMargin?.Value ?? 0f;
        public static bool CurvedSwitchbacks => _curvedSwitchbacks?.Value ?? true;
        public static bool DynamicSlopeColoring => _dynamicSlopeColoring?.Value ?? true;

        // Resource Cost Settings
        public static ResourceCostMode CostMode => _resourceCostMode?.Value ?? ResourceCostMode.BalancedSurvival;
        public static bool RequireCraftingStation => _requireCraftingStation?.Value ?? true;
        public static float StonePerCubicMeter => _stoneCostPerVolume?.Value ?? 0.25f;
        public static float StonePerPavedSquare => _stoneCostPerPavedSquare?.Value ?? 0.03f;
        public static bool ScaleStoneCostWithBrush => _scaleStoneCostWithBrush?.Value ?? false;
        public static SquareRotationMode SquareRotationInputMode => _squareRotationMode?.Value ?? SquareRotationMode.ScrollWheelAndButtons;
        public static float SquareRotationStep => _squareRotationStep?.Value ?? 22.5f;

        // Custom Brush Rendering Settings
        public static bool UseCustomCircleBrush => _useCustomCircleBrush?.Value ?? true;
        /// <summary>
        /// Returns the cached color field, not the config entry, so the result only changes when
        /// that cache is refreshed.
        /// </summary>
        public static Color GetBrushIndicatorColor()
        {
            return _cachedBrushIndicatorColor;
        }
        /// <summary>
        /// Clamped to 0.02 through 0.5 on every read. For example, a configured 1.0 draws at 0.5.
        /// </summary>
        public static float BrushIndicatorWidth => Mathf.Clamp(_brushIndicatorWidth?.Value ?? 0.08f, 0.02f, 0.5f);

        // Public Configuration Accessors
        public static KeyCode AltitudeLockKey => _altitudeLockKey?.Value ?? KeyCode.L;
        public static KeyCode SnapAltitudeKey => _snapAltitudeKey?.Value ?? KeyCode.Mouse2;
        public static KeyCode AltitudeUpKey => _altitudeUpKey?.Value ?? KeyCode.PageUp;
        public static KeyCode AltitudeDownKey => _altitudeDownKey?.Value ?? KeyCode.PageDown;
        public static KeyCode RampKey => _rampKey?.Value ?? KeyCode.K;
        public static KeyCode AutoCarveKey => _autoCarveKey?.Value ?? KeyCode.H;
        public static KeyCode UndoWaypointKey => _undoWaypointKey?.Value ?? KeyCode.Backspace;
        public static KeyCode IncreaseWidthKey => _increaseWidthKey?.Value ?? KeyCode.RightBracket;
        public static KeyCode DecreaseWidthKey => _decreaseWidthKey?.Value ?? KeyCode.LeftBracket;
        public static KeyCode TogglePaintKey => _togglePaintKey?.Value ?? KeyCode.P;
        public static KeyCode RestoreTerrainKey => _restoreTerrainKey?.Value ?? KeyCode.U;
        public static KeyCode ToggleBrushShapeKey => _toggleBrushShapeKey?.Value ?? KeyCode.G;
        public static KeyCode ToggleCostKey => _toggleCostKey?.Value ?? KeyCode.B;
        public static KeyCode RotateSquareLeftKey => _rotateSquareLeftKey?.Value ?? KeyCode.LeftArrow;
        public static KeyCode RotateSquareRightKey => _rotateSquareRightKey?.Value ?? KeyCode.RightArrow;
        public static KeyCode ResetSquareRotationKey => _resetSquareRotationKey?.Value ?? KeyCode.Home;
        public static KeyCode AreaKey => _areaKey?.Value ?? KeyCode.Q;
        public static KeyCode HeightKey => _heightKey?.Value ?? KeyCode.E; 
        public static KeyCode UndoKey => _undoKey?.Value ?? KeyCode.Z;
        public static KeyCode RedoKey => _redoKey?.Value ?? KeyCode.Y;
        public static UndoModifierMode UndoModifier => _undoModifier?.Value ?? UndoModifierMode.AltOrControl;
        public static KeyCode FarmingGridToggleKey => _farmingGridToggleKey?.Value ?? KeyCode.F8;
        public static bool ShowBuildMenuTooltips => _showBuildMenuTooltips?.Value ?? true;
        public static RampPaintMode PaintMode => _paintMode?.Value ?? RampPaintMode.MatchEquippedTool;        
        
        // UI Text Generator Helpers
        public static string GetUndoShortcutText() => $"{(UndoModifier == UndoModifierMode.None ? "" : (UndoModifier == UndoModifierMode.LeftAlt ? "Alt+" : "Ctrl+"))}{UndoKey}";
        /// <summary>
        /// Both shortcut texts choose the prefix the same way. None adds nothing, LeftAlt adds
        /// "Alt+", and every other mode, including the default AltOrControl, adds "Ctrl+". With the
        /// defaults the result is "Ctrl+Y", or "Ctrl+Z" for undo.
        /// </summary>
        public static string GetRedoShortcutText() => $"{(UndoModifier == UndoModifierMode.None ? "" : (UndoModifier == UndoModifierMode.LeftAlt ? "Alt+" : "Ctrl+"))}{RedoKey}";

        // Safely wrap the local binding method
        private ConfigEntry<T> BindSynced<T>(string group, string name, T value, ConfigDescription description, bool synced = true)
        {
            // Binds the entry in the local BepInEx config first, then hands it to ServerSync. This
            // needs _configSync to be non-null before any call.
            var configEntry = Config.Bind(group, name, value, description);
            // Passing synced = false still registers the entry with ServerSync but marks it as not
            // synchronized.
            _configSync.AddConfigEntry(configEntry).SynchronizedConfig = synced;
            return configEntry;
        }

        /// <summary>
        /// Convenience overload that wraps a plain string into a ConfigDescription and forwards
        /// everything else unchanged.
        /// </summary>
        private ConfigEntry<T> BindSynced<T>(string group, string name, T value, string description, bool synced = true)
            => BindSynced(group, name, value, new ConfigDescription(description), synced);

        // Legacy shortcuts
        public static int RampState => RampWaypoints.Count;
        /// <summary>
        /// A ramp needs a start and an end, so the mode only counts as active from two waypoints
        /// onward.
        /// </summary>
        public static bool RampModeActive => RampWaypoints.Count >= 2;
        /// <summary>
        /// Both endpoints fall back to Vector3.zero when there are too few waypoints. With exactly
        /// one waypoint, RampStart is that point while RampEnd is still zero.
        /// </summary>
        public static Vector3 RampStart => RampWaypoints.Count > 0 ? RampWaypoints[0] : Vector3.zero;
        public static Vector3 RampEnd => RampWaypoints.Count > 1 ? RampWaypoints[RampWaypoints.Count - 1] : Vector3.zero;

        public static bool DebugLogging => _enableDebugLogging?.Value ?? false;

        /// <summary>
        /// Does nothing unless debug logging is enabled and the Log source exists. Calls are
        /// therefore harmless when logging is off or during early startup.
        /// </summary>
        public static void LogDebugAction(string message)
        {
            if (DebugLogging && Log != null)
            {
                Log.LogInfo($"[SmarterHoe:DEBUG] {message}");
            }
        }

        internal static Harmony HarmonyInstance => Instance?._harmony;

        private static Vector3 _costEstimateCacheCenter;
        private static float _costEstimateCacheRadius;
        private static float _costEstimateCacheTargetY;
        private static bool _costEstimateCacheIsSquare;
        private static bool _costEstimateCachePaved;
        private static float _costEstimateCachedStone;                 
    }
}
