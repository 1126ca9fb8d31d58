/*
 * Sets up and tears down the plugin inside BepInEx. Awake first publishes the static instance and
 * logger, then binds the configuration entries through BindSynced and registers the lock entry
 * with ServerSync. It then seeds static caches from the loaded values, hooks change handlers for
 * logging, language and cultivator pieces, and creates the raise preview only when a graphics
 * device exists. Finally it applies Harmony patches type by type, between two compatibility steps.
 * OnDestroy reverses this by removing the patches, restoring place distance and piece
 * requirements, and hiding the visualizers. ClampDelta caps a height change at ±8 m, or at
 * ±MaxTerrainDelta when the game limit may be exceeded.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ServerSync;
using SmarterHoe.Compatibility;
using SmarterHoe.CustomPieces;
using SmarterHoe.I18n;
using SmarterHoe.Undo;
using SmarterHoe.Visuals;

namespace SmarterHoe
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Unity calls this once when the plugin component starts. The order matters: the statics
        /// come first so handlers can log, then all bindings, then the caches and visuals that read
        /// bound values. Harmony patching comes last, so none of this plugin's patched methods can
        /// run before the configuration entries they might read have been bound.
        /// </summary>
        private void Awake()
        {
            // Instance and Log are set before any binding because the debug-logging SettingChanged
            // handler below writes through Log, and it could fire as soon as it is attached.
            Instance = this;
            Log = Logger;

            // The lock entry is itself bound with synced: true. That makes it one of the
            // server-controlled values, not a per-client choice.
            _serverConfigLocked = BindSynced("0 - General", "Lock Configuration", true,
                "If On, the configuration is locked to server settings and can only be modified by admins.",
                synced: true);

            // Registering the entry as the locking entry hands it to ServerSync. While it is On,
            // synced entries on a client follow the server's values and only admins can change
            // them. Without this call the lock value would just be stored and never enforced.
            _configSync.AddLockingConfigEntry(_serverConfigLocked);

            // Bound with synced: false, like the hotkeys, visuals and most UI options below. Many
            // of the balance, limit and protection entries pass synced: true instead.
            _enableDebugLogging = BindSynced("0 - General", "EnableDebugLogging", false,
                "Enable verbose debug logging of all actions, tool placements, farming grid calculations, and hotkey events to BepInEx console and log file.",
                synced: false);

            // The handler logs at info level instead of through the debug switch it reports on.
            // That way, turning verbose logging off is still announced once.
            _enableDebugLogging.SettingChanged += (sender, args) =>
            {
                Log.LogInfo($"[SmarterHoe] Debug logging {(_enableDebugLogging.Value ? "ENABLED" : "DISABLED")}.");
            };

            // Every hotkey entry takes a UnityEngine.KeyCode default, and mouse buttons count too,
            // as with Mouse2 for the snap key below. AreaKey, HeightKey, FarmingGridToggleKey and
            // HarvestFilterCycleKey are bound further down but use the same "1 - Hotkeys" section,
            // so BepInEx lists them together with these in the config file.
            _altitudeLockKey = BindSynced("1 - Hotkeys", "AltitudeLockKey", KeyCode.L,
                "Hotkey to lock/unlock current altitude for laser-flat ground.",
                synced: false);

            _snapAltitudeKey = BindSynced("1 - Hotkeys", "SnapAltitudeKey", KeyCode.Mouse2,
                "Hotkey to snap locked altitude to targeted building piece (Middle Mouse Button by default).",
                synced: false);

            _altitudeUpKey = BindSynced("1 - Hotkeys", "AltitudeUpKey", KeyCode.PageUp,
                "Hotkey to raise locked altitude step by step.",
                synced: false);

            _altitudeDownKey = BindSynced("1 - Hotkeys", "AltitudeDownKey", KeyCode.PageDown,
                "Hotkey to lower locked altitude step by step.",
                synced: false);

            _rampKey = BindSynced("1 - Hotkeys", "RampKey", KeyCode.K,
                "Hotkey to add Ramp Waypoints (Points A, B, C...) or clear ramp.",
                synced: false);

            _autoCarveKey = BindSynced("1 - Hotkeys", "AutoCarveKey", KeyCode.H,
                "Hotkey to instantly auto-carve all connected ramp segments. Hold Shift to force Paved Stone.",
                synced: false);

            // Backspace removes only the newest ramp waypoint. RampStepBackWithUndoKey in the undo
            // section lets the regular undo key do the same while waypoints are active.
            _undoWaypointKey = BindSynced("1 - Hotkeys", "UndoWaypointKey", KeyCode.Backspace,
                "Hotkey to undo the most recent ramp waypoint.",
                synced: false);

            // The width keys share their defaults, [ and ], with the brush radius adjustment. The
            // description gives Alt as what switches between the two, and the radius step comes
            // from BrushRadiusStep.
            _increaseWidthKey = BindSynced("1 - Hotkeys", "IncreaseWidthKey", KeyCode.RightBracket,
                "Hotkey to increase ramp corridor width (or brush radius if holding Alt).",
                synced: false);

            _decreaseWidthKey = BindSynced("1 - Hotkeys", "DecreaseWidthKey", KeyCode.LeftBracket,
                "Hotkey to decrease ramp corridor width (or brush radius if holding Alt).",
                synced: false);

            _togglePaintKey = BindSynced("1 - Hotkeys", "TogglePaintKey", KeyCode.P,
                "Hotkey to toggle/cycle ramp surface paint mode (Paved Cobblestone, Dirt, Keep Original Grass, Cultivated, Match Tool).",
                synced: false);

            _restoreTerrainKey = BindSynced("1 - Hotkeys", "RestoreTerrainKey", KeyCode.U,
                "Hotkey to restore terrain back to its original unmodified state (removes digging, leveling, and painting).",
                synced: false);

            _toggleBrushShapeKey = BindSynced("1 - Hotkeys", "ToggleBrushShapeKey", KeyCode.G,
                "Hotkey to toggle hoe brush shape between Circle and Square.",
                synced: false);

            _toggleCostKey = BindSynced("1 - Hotkeys", "ToggleCostKey", KeyCode.B,
                "Hotkey to toggle Resource Cost Mode between BalancedSurvival (full survival costs) and Freebuild (no cost creative mode).",
                synced: false);

            _rotateSquareLeftKey = BindSynced("1 - Hotkeys", "RotateSquareLeftKey", KeyCode.LeftArrow,
                "Hotkey to rotate the square brush counter-clockwise / left.",
                synced: false);

            _rotateSquareRightKey = BindSynced("1 - Hotkeys", "RotateSquareRightKey", KeyCode.RightArrow,
                "Hotkey to rotate the square brush clockwise / right.",
                synced: false);

            _resetSquareRotationKey = BindSynced("1 - Hotkeys", "ResetSquareRotationKey", KeyCode.Home,
                "Hotkey to reset the square brush rotation back to 0° (North). Set to None to disable.",
                synced: false);

            _measureKey = BindSynced("1 - Hotkeys", "MeasureKey", KeyCode.N,
                "Hotkey (hoe or cultivator equipped) to set measure points A and B: first press sets Point A at your aim, second sets Point B and locks the measurement, third clears. Esc exits measure mode.",
                synced: false);

            // Ramp width defaults to 3.5 m with a 0.5 m step and a 1.0 m soft margin. The brush
            // radius entry in the UI section uses the same 3.5 m default and 0.5 m step.
            _rampWidth = BindSynced("2 - Ramp Settings", "RampWidth", 3.5f,
                "Default width of the carved ramp corridor in meters.",
                synced: false);

            _rampWidthStep = BindSynced("2 - Ramp Settings", "RampWidthStep", 0.5f,
                "Meters to adjust ramp width per [ or ] press.",
                synced: false);

            _marginWidth = BindSynced("2 - Ramp Settings", "MarginWidth", 1.0f,
                "Width of the soft blend transition margin along the outer edges of the ramp in meters.",
                synced: false);

            _paintMode = BindSynced("2 - Ramp Settings", "TerrainPaintMode", RampPaintMode.MatchEquippedTool,
                "How terrain surface texture is handled when shaping ground or carving ramps:\n" +
                "- MatchEquippedTool: Matches selected hoe piece (Level/Path -> Dirt, Paved Road -> Stone, Cultivate -> Farmland, Re-grass -> Grass)\n" +
                "- AlwaysDirt: Always paints bare dirt\n" +
                "- AlwaysPaved: Always paints paved cobblestone\n" +
                "- AlwaysCultivated: Always paints cultivated farmland\n" +
                "- KeepOriginal: Paints original natural biome surface (grass in Meadows/Plains/BlackForest, snow in Mountains/DeepNorth)\n" +
                "- KeepExisting: Leaves surface textures completely unchanged (only alters elevation without touching paint)",
                synced: false);

            // Curved switchbacks depend on the waypoint count. The description limits spline
            // curves to three or more waypoints, so a plain A to B ramp is unaffected by this
            // flag.
            _curvedSwitchbacks = BindSynced("2 - Ramp Settings", "CurvedSwitchbacks", true,
                "Use smooth Catmull-Rom spline curves for winding roads and mountain switchbacks with 3+ waypoints.",
                synced: false);

            _clearGrass = BindSynced("2 - Ramp Settings", "ClearGrass", true,
                "Whether to clear tall grass, bushes, and weeds along the ramp corridor.",
                synced: false);

            // StaminaCost is the only entry in the "2 - Ramp Settings" section bound with synced:
            // true. Width, margin, paint mode, grass clearing and effects all stay local.
            _staminaCost = BindSynced("2 - Ramp Settings", "StaminaCost", 20f,
                "Stamina consumed when auto-carving a ramp (set to 0 for free carving).",
                synced: true);

            _playEffects = BindSynced("2 - Ramp Settings", "PlayEffects", true,
                "Play dust and thud placement sound effects when carving.",
                synced: false);

            // The altitude step defaults to 0.1 m, with a 0.35 s hold delay before repeating
            // starts and then a 0.05 s interval between repeats. All three are local entries.
            _altitudeStep = BindSynced("3 - Altitude Lock", "AltitudeStep", 0.1f,
                "Meters to adjust locked altitude per PageUp / PageDown press.",
                synced: false);

            _altitudeHoldDelay = BindSynced("3 - Altitude Lock", "AltitudeHoldDelay", 0.35f,
                "Delay in seconds when holding PageUp / PageDown before rapid elevation adjustment begins.",
                synced: false);

            _altitudeRepeatRate = BindSynced("3 - Altitude Lock", "AltitudeRepeatRate", 0.05f,
                "Interval in seconds between elevation adjustments while holding PageUp / PageDown (lower = faster movement).",
                synced: false);

            // InstantFlatten, InstantFlattenVanilla and FlattenEdgeMargin are all synced. The
            // altitude step and timing entries just above are not.
            _instantFlatten = BindSynced("3 - Altitude Lock", "InstantFlatten", true,
                "Instantly level 100% of terrain vertices inside brush radius to exact target altitude in a single click (eliminates gradual multi-click leveling and stepped ridges).",
                synced: true);

            _instantFlattenVanilla = BindSynced("3 - Altitude Lock", "InstantFlattenVanilla", false,
                "Apply instant single-click flattening to vanilla hoe 'Level Ground' tool even when altitude lock is off (default: false, so vanilla hoe retains gradual leveling while Instant Plateau tool provides 1-click leveling).",
                synced: true);

            // The margin defaults to 0.0 m, which means no feathered band at the brush edge. Any
            // positive value adds a blend zone of that width.
            _flattenEdgeMargin = BindSynced("3 - Altitude Lock", "FlattenEdgeMargin", 0.0f,
                "Edge blend feathering margin in meters for leveling. Default is 0.0m for razor-flat plateau across the entire brush circle. Set > 0 (e.g. 1.0m) for softened borders into hills.",
                synced: true);

            // Colors are stored as strings that may hold a hex code or an HTML color name. They
            // are first read by UpdateCachedColors near the end of Awake, which is called only
            // after every color and alpha entry in this method has been bound.
            _corridorColor = BindSynced("4 - Visual Indicators", "CorridorColor", "#00F5FF",
                "Hex color code (#RRGGBB or #RRGGBBAA) or HTML color name (e.g. cyan, lime, yellow) for outer corridor boundary box.",
                synced: false);

            _centerLineColor = BindSynced("4 - Visual Indicators", "CenterLineColor", "#55FF33",
                "Hex color code (#RRGGBB or #RRGGBBAA) or HTML color name for the central guide spine.",
                synced: false);

            _indicatorAlpha = BindSynced("4 - Visual Indicators", "IndicatorAlpha", 0.9f,
                "Opacity of the 3D ramp guide visualizer (0.1 to 1.0).",
                synced: false);

            _showElevationGrid = BindSynced("4 - Visual Indicators", "ShowElevationGrid", true,
                "Display holographic elevation grid rings and crosshairs at the locked altitude plane.",
                synced: false);

            _elevationGridColor = BindSynced("4 - Visual Indicators", "ElevationGridColor", "#00FFAA",
                "Hex color code (#RRGGBB or #RRGGBBAA) or HTML color name for holographic elevation grid overlay.",
                synced: false);

            // The slope thresholds for the spine color, 20° and 25°, appear only in this
            // description. The coloring itself is just switched on or off here.
            _dynamicSlopeColoring = BindSynced("4 - Visual Indicators", "DynamicSlopeColoring", true,
                "Dynamically color the central guide spine based on slope angle and cart friendliness (Green = <=20° Cart Friendly, Yellow = 20-25° Steep, Red = >25° Too Steep for Carts).",
                synced: false);

            _useCustomCircleBrush = BindSynced("4 - Visual Indicators", "UseCustomCircleIndicator", true,
                "If true (default), replaces the animated default dotted/spinning circle projector with a solid, clean circle outline that expands and contracts with the brush radius.",
                synced: false);

            _brushIndicatorColor = BindSynced("4 - Visual Indicators", "BrushIndicatorColor", "#FFD933",
                "Hex color code (#RRGGBB or #RRGGBBAA) or HTML color name for the circle and square brush ground outline.",
                synced: false);

            _brushIndicatorWidth = BindSynced("4 - Visual Indicators", "BrushIndicatorWidth", 0.08f,
                "Line width of the circle and square brush outline in meters (0.02 to 0.3).",
                synced: false);

            // CostMode and CultivatorCostMode both use ResourceCostMode, so the hoe and the
            // cultivator each have their own survival or freebuild choice. Both default to
            // BalancedSurvival and both are synced.
            _resourceCostMode = BindSynced("6 - Resource & Economy", "CostMode", ResourceCostMode.BalancedSurvival,
                "Resource consumption mode:\n" +
                "- BalancedSurvival: Full vanilla survival balance (stone costs for earth raised and cobblestone paved, stamina consumption, tool durability loss, workbench/stonecutter station checks, and tool requirements for clearing debris).\n" +
                "- Freebuild: Creative freebuild mode with zero resource, stamina, durability, or station costs.",
                synced: true);

            // Both stone rates are fractional floats, 0.25 per cubic meter and 0.03 per square
            // meter. Whole stones only come out once enough volume or area builds up.
            _stoneCostPerVolume = BindSynced("6 - Resource & Economy", "StonePerCubicMeter", 0.25f,
                "Stone required per cubic meter of terrain raised in BalancedSurvival mode (default 0.25 = 1 stone per 4 m³ of dirt raised).",
                synced: true);

            _stoneCostPerPavedSquare = BindSynced("6 - Resource & Economy", "StonePerPavedSquare", 0.03f,
                "Stone required per square meter of cobblestone paved in BalancedSurvival mode (default 0.03 = ~1 stone per 33 m²).",
                synced: true);

            _scaleStoneCostWithBrush = BindSynced("6 - Resource & Economy", "ScaleStoneCostWithBrush", true,
                "If true (default), stone costs for raising terrain and paving scale dynamically with brush radius and raise height. If false, uses flat vanilla resource costs (2 stone per raise, 1 stone per paved road) regardless of brush size. Toggleable in-game with Shift+B.",
                synced: true);

            // RequireCraftingStation and RequireToolsForDebris are both synced and are described
            // as applying only in BalancedSurvival. Freebuild is described as dropping station,
            // tool, stamina and durability requirements.
            _requireCraftingStation = BindSynced("6 - Resource & Economy", "RequireCraftingStation", true,
                "In BalancedSurvival mode, require a nearby Workbench to raise earth, and a nearby Stonecutter to pave stone (matching vanilla Valheim).",
                synced: true);

            _requireToolsForDebris = BindSynced("6 - Resource & Economy", "RequireToolsForDebris", true,
                "In BalancedSurvival mode, require an Axe in inventory to chop trees/logs, and a Pickaxe to mine rocks/ore when using Clear Debris.",
                synced: true);

            // Defaults are 5 stamina per level, soften or restore operation, 1 durability per
            // operation and 8 stamina per cleared tree or rock. All are synced.
            _staminaCostLevel = BindSynced("6 - Resource & Economy", "StaminaCostLevel", 5f,
                "Base stamina cost for Leveling, Soften, and Restore tools in BalancedSurvival mode.",
                synced: true);

            _durabilityCostLevel = BindSynced("6 - Resource & Economy", "DurabilityCostLevel", 1f,
                "Tool durability lost per operation in BalancedSurvival mode.",
                synced: true);

            _staminaPerDebris = BindSynced("6 - Resource & Economy", "StaminaPerDebris", 8f,
                "Stamina consumed per tree or rock cleared with Clear Debris in BalancedSurvival mode.",
                synced: true);

            // DropResourcesOnClear is synced and defaults to false. Clearing removes objects
            // instead of dropping their resources unless the server turns this on.
            _dropResourcesOnClear = BindSynced("7 - Clear Debris", "DropResourcesOnClear", false,
                "When clearing debris, drop wood, stone, and items onto the ground instead of cleanly deleting them (default: false for instant clutter-free clearing).",
                synced: true);

            _showHud = BindSynced("5 - UI & Controls", "ShowHud", true,
                "Display status HUD widget when holding the hoe.",
                synced: false);

            _showStatusStrip = BindSynced("5 - UI & Controls", "ShowCompactStatusStrip", true,
                "Display the compact one-line status strip (tool, brush, raise height, altitude lock, live stone cost, harvest filter) below the main HUD panel whenever the hoe or cultivator is equipped.",
                synced: false);

            _showBuildMenuTooltips = BindSynced("5 - UI & Controls", "ShowBuildMenuTooltips", true,
                "Display dynamic control hotkey guides inside tool descriptions in the build menu.",
                synced: false);

            // HoldToLevel and HoldInterval work as a pair: the first enables repeated sweeps while
            // the button is held, and the second sets the 0.25 s default spacing between them.
            _holdToLevel = BindSynced("5 - UI & Controls", "HoldToLevel", true,
                "Hold left-click to continuously sweep and level terrain.",
                synced: false);

            _holdInterval = BindSynced("5 - UI & Controls", "HoldInterval", 0.25f,
                "Seconds between placement sweeps when holding left-click.",
                synced: false);

            // BrushRadius defaults to 3.5 m. MaxBrushRadius in the reach section is a separate
            // synced ceiling that defaults to 20 m.
            _brushRadiusConfig = BindSynced("5 - UI & Controls", "BrushRadius", 3.5f,
                "Default brush radius for Leveling, Soften, and Restore in meters (1.0 to 15.0).",
                synced: false);

            _brushRadiusStep = BindSynced("5 - UI & Controls", "BrushRadiusStep", 0.5f,
                "Radius increment per Alt+Scroll or Alt+[/] press.",
                synced: false);

            _brushShapeConfig = BindSynced("5 - UI & Controls", "BrushShape", BrushShape.Circle,
                "Default hoe brush shape (Circle or Square).",
                synced: false);

            // SquareRotationMode chooses scroll, buttons or both as the input for rotating the
            // square brush. The rotation step below defaults to 22.5° per step.
            _squareRotationMode = BindSynced("5 - UI & Controls", "SquareRotationMode", SquareRotationMode.ScrollWheelAndButtons,
                "Control method for rotating the square brush: ScrollWheelAndButtons (default: mouse scroll or arrow keys), ButtonsOnly (keyboard only, mouse scroll will not rotate), or ScrollWheelOnly.",
                synced: false);

            _squareRotationStep = BindSynced("5 - UI & Controls", "SquareRotationDegrees", 22.5f,
                "Degrees to rotate the square brush per step/click. Vanilla Valheim uses 22.5° (16 steps in 360°).",
                synced: false);

            _hudOffsetY = BindSynced("5 - UI & Controls", "HudOffsetY", 20f,
                "Vertical pixel offset from the top of the screen for the top-middle HUD panel.",
                synced: false);

            // Synchronize static caches with bound configurations
            BrushRadius = _brushRadiusConfig.Value;
            // BrushRadius and BrushShape are copied from their entries only here. No handler in
            // Awake carries later edits of those entries into the statics, so the statics keep the
            // startup values until other code writes them.
            BrushShape = _brushShapeConfig.Value;

            // In the undo section, EnableUndo and MaxUndoSteps are synced, while the keys, the
            // modifier and the ramp step-back option are local. Z and Y are the defaults, used
            // with Alt or Ctrl.
            _enableUndo = BindSynced("8 - Undo Settings", "EnableUndo", true,
                "Enable multi-step terrain modification undo and redo.",
                synced: true);

            _undoKey = BindSynced("8 - Undo Settings", "UndoKey", KeyCode.Z,
                "Key to undo the last terrain modification (default: Z).",
                synced: false);

            _redoKey = BindSynced("8 - Undo Settings", "RedoKey", KeyCode.Y,
                "Key to redo the last undone terrain modification (default: Y).",
                synced: false);

            _undoModifier = BindSynced("8 - Undo Settings", "UndoModifier", UndoModifierMode.AltOrControl,
                "Modifier key required for Undo/Redo: AltOrControl (Alt+Z or Ctrl+Z), LeftAlt, LeftControl, or None.",
                synced: false);

            // MaxUndoSteps is an int entry with a default of 15. It sets how many terrain changes
            // the undo history keeps.
            _maxUndoSteps = BindSynced("8 - Undo Settings", "MaxUndoSteps", 15,
                "Maximum number of terrain changes remembered in undo history (1 to 50).",
                synced: true);

            _rampStepBackWithUndoKey = BindSynced("8 - Undo Settings", "RampStepBackWithUndoKey", true,
                "While placing a ramp with active waypoints, pressing the undo hotkey removes the most recent waypoint first.",
                synced: false);

            // All four reach and limit entries are synced: reach, the beyond-limit switch, the
            // delta ceiling and the maximum brush radius.
            _hoeReach = BindSynced("9 - Reach & Limits", "HoeReach", 20f,
                "Maximum placement distance while the hoe is equipped, in meters (default: 20m).",
                synced: true);

            // AllowBeyondGameLimit is off by default. ClampDelta below uses the fixed ±8 m range
            // unless IsBeyondGameLimitAllowed returns true.
            _allowBeyondGameLimit = BindSynced("9 - Reach & Limits", "AllowBeyondGameLimit", false,
                "Allows terrain leveling, raising, and digging to exceed Valheim's standard 8m limit. Disabled by default to prevent world desync on unmodded servers.",
                synced: true);

            // MaxTerrainDelta defaults to 50 m. ClampDelta reads a MaxTerrainDelta value as its
            // symmetric bound when the limit may be exceeded.
            _maxTerrainDelta = BindSynced("9 - Reach & Limits", "MaxTerrainDelta", 50f,
                "Maximum terrain elevation offset from natural ground when AllowBeyondGameLimit is enabled (meters).",
                synced: true);

            _maxBrushRadius = BindSynced("9 - Reach & Limits", "MaxBrushRadius", 20f,
                "Maximum allowable brush radius for leveling, soften, and clearing tools, in meters (default: 20m).",
                synced: true);

            // Raise height defaults to 0.5 m, with a 0.5 m scroll step, and both are local. Min
            // and max raise default to -8 m and 8 m and are synced, which matches the fixed ±8 m
            // used by ClampDelta.
            _raiseHeight = BindSynced("10 - Raise & Elevation Settings", "DefaultRaiseHeight", 0.5f,
                "Default height added per raise operation, in meters.",
                synced: false);

            _raiseStep = BindSynced("10 - Raise & Elevation Settings", "RaiseScrollStep", 0.5f,
                "Height added per mouse-wheel step when adjusting height, in meters.",
                synced: false);

            _minRaise = BindSynced("10 - Raise & Elevation Settings", "MinRaise", -8f,
                "Minimum selectable raise height, in meters. Negative values allow lowering/digging terrain below ground.",
                synced: true);

            _maxRaise = BindSynced("10 - Raise & Elevation Settings", "MaxRaise", 8f,
                "Maximum selectable raise height, in meters.",
                synced: true);

            // AreaKey defaults to Q and HeightKey to E. E is also the default AreaHarvestKey,
            // which is described as being used together with Shift.
            _areaKey = BindSynced("1 - Hotkeys", "AreaKey", KeyCode.Q,
                "Selects Area adjustment mode while the hoe is equipped.",
                synced: false);

            _heightKey = BindSynced("1 - Hotkeys", "HeightKey", KeyCode.E,
                "Selects Height adjustment mode while the hoe is equipped.",
                synced: false);

            _suppressCameraZoom = BindSynced("5 - UI & Controls", "SuppressCameraZoom", true,
                "Prevents mouse wheel from zooming camera while adjusting the hoe.",
                synced: false);

            // SuppressZoomMode is a separate enum next to the SuppressCameraZoom bool. Its
            // WhileAdjusting default limits suppression to active adjusting.
            _suppressZoomMode = BindSynced("5 - UI & Controls", "SuppressZoomMode", SuppressZoomMode.WhileAdjusting,
                "When to suppress camera zoom: WhileAdjusting (only when holding modifiers or in active adjust mode), AlwaysWithHoe (anytime hoe is held), or Disabled.",
                synced: false);

            // This binding uses the overload that takes a ConfigDescription. The
            // AcceptableValueList attached to it limits the stored string to these ten names, with
            // "Auto" first.
            _language = BindSynced("Localization", "Language", "Auto",
                new ConfigDescription(
                    "In-game language. Choose Auto to automatically detect Valheim's active language.",
                    new AcceptableValueList<string>("Auto", "English", "German", "French", "Spanish", "Russian", "Chinese", "Portuguese", "Polish", "Swedish")),
                synced: false);
            // The handler pushes every later change straight to
            // HoeLocalization.ConfiguredLanguage. SettingChanged does not fire for the value
            // loaded at startup, so Awake also assigns it once right after the caches are seeded.
            _language.SettingChanged += (sender, args) =>
            {
                HoeLocalization.ConfiguredLanguage = _language.Value;
            };

            // The preview has separate colors and alphas for in reach and out of reach, by default
            // light blue at 0.2 and red at 0.15. All of them are local.
            _enableRaisePreview = BindSynced("4 - Visual Indicators", "EnableRaiseCylinderPreview", true,
                "Display translucent 3D cylinder preview showing the exact raise height and radius. Set to false to disable.",
                synced: false);

            _validPreviewColor = BindSynced("4 - Visual Indicators", "ValidPreviewColor", "#80D0FF",
                "Cylinder preview color when within reach (#RRGGBB or #RRGGBBAA).",
                synced: false);

            _invalidPreviewColor = BindSynced("4 - Visual Indicators", "InvalidPreviewColor", "#CC3333",
                "Cylinder preview color when out of reach (#RRGGBB or #RRGGBBAA).",
                synced: false);

            _validPreviewAlpha = BindSynced("4 - Visual Indicators", "ValidPreviewAlpha", 0.2f,
                "Cylinder preview opacity when within reach (0.0 to 1.0).",
                synced: false);

            _invalidPreviewAlpha = BindSynced("4 - Visual Indicators", "InvalidPreviewAlpha", 0.15f,
                "Cylinder preview opacity when out of reach (0.0 to 1.0).",
                synced: false);

            // Soften strength of 0.5 and two passes per click are synced. That keeps smoothing
            // intensity the same for every client on a server.
            _softenStrength = BindSynced("11 - Soften & Smooth Settings", "SoftenStrength", 0.5f,
                "Smoothing intensity per click or sweep pass (0.05 to 1.0). Higher values round sharp edges and creases faster.",
                synced: true);

            _softenPasses = BindSynced("11 - Soften & Smooth Settings", "SoftenPasses", 2,
                "Number of smoothing filter passes performed per click/sweep (1 to 5). Default is 2 for responsive, natural rounding.",
                synced: true);

            // The farming grid is off by default and, with its radius, snapping, spacing and chest
            // entries, stays local. F8 toggles it.
            _enableFarmingGrid = BindSynced("12 - Farming Grid", "EnableFarmingGrid", false,
                "Enable grid planting system for crops and saplings (default: false, disabled by default).",
                synced: false);

            _farmingGridToggleKey = BindSynced("1 - Hotkeys", "FarmingGridToggleKey", KeyCode.F8,
                "Hotkey to toggle the Farming Grid system on or off.",
                synced: false);

            _farmingGridRadiusConfig = BindSynced("12 - Farming Grid", "FarmingGridRadius", 2.5f,
                "Default radius of the farming grid in meters (adjust live with Q or Alt+Scroll / [ ]).",
                synced: false);

            _farmingGridSnapToExisting = BindSynced("12 - Farming Grid", "SnapToExistingCrops", true,
                "Automatically snap farming grid to align with nearby existing crop rows. Hold Shift to bypass snapping.",
                synced: false);

            _farmingGridSpacingMultiplier = BindSynced("12 - Farming Grid", "SpacingMultiplier", 1.0f,
                "Multiplier for plant grid spacing (1.0 = standard safe distance computed from plant grow radius).",
                synced: false);

            // The chest search radius defaults to 20 m. Its description says it defers to
            // AzuCraftyBoxes' range when that mod is present.
            _pullSeedsFromNearbyChests = BindSynced("12 - Farming Grid", "PullSeedsFromNearbyChests", true,
                "If true, farming grid planting, area harvest replanting, and hoe terrain operations pull seeds and stone from nearby chests and containers (with AzuCraftyBoxes integration if installed).",
                synced: false);

            _nearbyChestRange = BindSynced("12 - Farming Grid", "NearbyChestRange", 20.0f,
                "Search radius in meters for nearby chests when pulling seeds or stone (uses AzuCraftyBoxes range if AzuCraftyBoxes is installed).",
                synced: false);

            // EnableAreaHarvest and its radius, pickup and tool options are local and off by
            // default. EnableHarvestReplant further down is synced instead.
            _enableAreaHarvest = BindSynced("13 - Farming & Harvesting", "EnableAreaHarvest", false,
                "Enable Shift+E mass harvesting of crops and pickables in a set radius (default: false, disabled by default).",
                synced: false);

            _areaHarvestRadius = BindSynced("13 - Farming & Harvesting", "AreaHarvestRadius", 5.0f,
                "Radius in meters for mass harvesting with Shift+E (1.0 to 20.0).",
                synced: false);

            _areaHarvestAutoPickup = BindSynced("13 - Farming & Harvesting", "AreaHarvestAutoPickup", true,
                "Automatically collect harvested drops into inventory if space allows.",
                synced: false);

            _harvestRequiresFarmingTool = BindSynced("13 - Farming & Harvesting", "HarvestRequiresFarmingTool", false,
                "If true, area harvest only triggers when the Hoe or Cultivator is equipped. If false, Shift+E works anytime you are near harvestable crops.",
                synced: false);

            _areaHarvestKey = BindSynced("13 - Farming & Harvesting", "AreaHarvestKey", KeyCode.E,
                "Key to trigger mass harvesting when combined with Shift.",
                synced: false);

            _enableHarvestReplant = BindSynced("13 - Farming & Harvesting", "EnableHarvestReplant", false,
                "After an area harvest, instantly replant the same crops at the harvested spots, consuming seeds from your inventory and nearby chests (with AzuCraftyBoxes integration if installed, free in Freebuild). Replantable crops are detected automatically from the cultivator piece table, including crops added by other mods.",
                synced: true);

            // HarvestFilterCycleKey steps through three kinds of filter: all pickables,
            // replantable crops only, then each nearby replantable crop in turn.
            _harvestFilterCycleKey = BindSynced("1 - Hotkeys", "HarvestFilterCycleKey", KeyCode.C,
                "Hotkey to cycle the area harvest crop filter: All pickables -> Replantable crops only -> each replantable crop detected nearby in turn.",
                synced: false);

            // All three protection entries are synced. CheckFullBrushRadiusForWards decides
            // whether the whole brush or corridor area is tested, or only the center point.
            _protectWardedAreas = BindSynced("14 - Protection & Anti-Grief", "ProtectWardedAreas", true,
                "Block terrain modifications (leveling, raising, smoothing, road carving, instant plateau, soften, restore, clear debris, and farming) inside active wards belonging to other players where you do not have permission. Server-enforced.",
                synced: true);

            _adminBypassWardProtection = BindSynced("14 - Protection & Anti-Grief", "AdminBypassWardProtection", true,
                "Allow verified server admins to bypass ward protection when modifying terrain.",
                synced: true);

            _checkFullBrushRadiusForWards = BindSynced("14 - Protection & Anti-Grief", "CheckFullBrushRadiusForWards", true,
                "If true, checks if any part of the active brush radius or road corridor reaches into an unauthorized ward (preventing players from standing outside and altering terrain inside a ward). If false, only checks the center cursor position.",
                synced: true);

            _enableCultivatorOnHoe = BindSynced("15 - Cultivator Integration", "EnableCultivatorOnHoe", false,
                "If true, adds Cultivator pieces (cultivate, replant, and discovered crops) to the Hoe's build menu. If false (default), keeps the Hoe strictly for terraforming and leaves farming tools separate.",
                synced: false);

            // The handler applies the toggle right away to an already equipped hoe. Turning it on
            // syncs cultivator pieces into the current build table, and turning it off removes
            // them.
            _enableCultivatorOnHoe.SettingChanged += (sender, args) =>
            {
                // Nothing happens unless three things hold: there is a local player, that player
                // has a build piece table, and CustomPieceManager recognizes the table as the
                // hoe's. Without a player, the toggle only changes the stored value.
                if (Player.m_localPlayer != null && Player.m_localPlayer.m_buildPieces != null && CustomPieceManager.IsHoePieceTable(Player.m_localPlayer.m_buildPieces))
                {
                    if (_enableCultivatorOnHoe.Value)
                    {
                        CustomPieceManager.SyncCultivatorPieces(Player.m_localPlayer.m_buildPieces);
                    }
                    else
                    {
                        CustomPieceManager.RemoveCultivatorPiecesFrom(Player.m_localPlayer.m_buildPieces);
                    }
                }
            };

            // EnableCultivatorFeatures is local and off by default. It is separate from
            // EnableCultivatorOnHoe, which only controls the hoe's build menu.
            _enableCultivatorFeatures = BindSynced("15 - Cultivator Integration", "EnableCultivatorFeatures", false,
                "If true, enables SmarterHoe features (farming grid overlay, multi-plant, solid brush, etc.) when the Cultivator is equipped. If false (default), keeps the Cultivator completely vanilla.",
                synced: false);

            _cultivatorCostMode = BindSynced("15 - Cultivator Integration", "CultivatorCostMode", ResourceCostMode.BalancedSurvival,
                "Resource consumption mode for Cultivator / farming:\n" +
                "- BalancedSurvival: Seeds and crops consumed from inventory/nearby chests, stamina drained, durability lost.\n" +
                "- Freebuild: Infinite seeds, zero stamina, zero durability loss.",
                synced: true);

            // Synchronize static caches with bound configurations
            SelectedRaiseHeight = _raiseHeight.Value;
            // SelectedRaiseHeight and FarmingGridRadius are seeded once from their entries, in the
            // same way as BrushRadius and BrushShape earlier. Later edits of those entries are not
            // copied into them by anything in Awake.
            FarmingGridRadius = _farmingGridRadiusConfig.Value;

            // Apply immediate localization setting
            HoeLocalization.ConfiguredLanguage = _language.Value;

            // GraphicsDeviceType.Null means Unity is running without a graphics device, as on a
            // headless dedicated server. There the preview component is never created, and
            // RaisePreviewVisualizer stays null.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                // AddComponent attaches the visualizer to the plugin's own GameObject, so its
                // lifetime follows the plugin object.
                RaisePreviewVisualizer = gameObject.AddComponent<RaiseCylinderVisualizer>();
            }

            // Called after every color and alpha entry has been bound, so the cached values
            // reflect the loaded configuration.
            UpdateCachedColors();

            // The Harmony instance is keyed by PluginGuid. OnDestroy's UnpatchSelf uses the same
            // id to remove exactly the patches made through this instance.
            _harmony = new Harmony(PluginGuid);

            // The compatibility manager gets this Harmony instance before any of the plugin's own
            // patches are applied. The matching post-patch step runs after the loop.
            ModCompatibilityManager.ApplyPrePatchCompatibility(_harmony);

            // Types are patched one at a time instead of with one assembly-wide PatchAll. That way
            // a failure is confined to a single type.
            var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (Type type in executingAssembly.GetTypes())
            {
                // Types whose namespace starts with "ServerSync" belong to the ServerSync code
                // built into this assembly. They are skipped in this patching pass.
                if (type.Namespace != null && type.Namespace.StartsWith("ServerSync"))
                {
                    continue;
                }
                // Catching per type means one type whose patches fail to apply is logged with its
                // full name. The loop then continues, so the remaining types are still patched.
                try
                {
                    _harmony.PatchAll(type);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"[SmarterHoe] Error applying Harmony patch for {type.FullName}: {ex.Message}");
                }
            }

            // This step runs only after every type in the loop has been attempted, so it sees the
            // plugin's own patches already in place.
            ModCompatibilityManager.ApplyPostPatchCompatibility(_harmony);

            ModCompatibilityManager.RegisterGizmoIgnoredPrefabs();

            Logger.LogInfo("SmarterHoe v1.2.8 initialized successfully with ServerSync dedicated server support!");
        }

        /// <summary>
        /// Unity calls this when the plugin object is destroyed. Unpatching happens first, so no
        /// patched method runs while the restore steps and hiding are in progress.
        /// </summary>
        private void OnDestroy()
        {
            // The null-conditional operator covers a destroy that happens before Awake created the
            // Harmony instance.
            _harmony?.UnpatchSelf();
            // Place distance and piece requirements are restored right after unpatching, through
            // RestorePlaceDistance and RestoreOriginalPieceRequirements.
            RestorePlaceDistance();
            RestoreOriginalPieceRequirements();
            // This uses the same headless check as Awake, so the visualizer singletons are only
            // touched when a graphics device exists.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                RampVisualizer.Instance.Hide();
                ElevationGridVisualizer.Instance.Hide();
                SquareBrushVisualizer.Instance.Hide();
                CircleBrushVisualizer.Instance.Hide();
                FarmingGridVisualizer.Instance.Hide();
                // RaisePreviewVisualizer is the only visualizer created in Awake, and it may be
                // null, which is why it alone uses the null-conditional call.
                RaisePreviewVisualizer?.Hide();
            }
        }

        // Clamp total height delta: strictly 8m (vanilla) or dynamically extended with config MaxTerrainDelta
        public static float ClampDelta(float delta)
        {
            // Example: for a delta of 12 with the limit off, the result is 8, and -9.5 becomes -8.
            // With the limit on and a MaxTerrainDelta of 50, 12 stays 12 and -60 becomes -50.
            if (IsBeyondGameLimitAllowed())
            {
                // The bound is read again on each call, so a changed MaxTerrainDelta takes effect
                // on the next clamp.
                float maxDelta = MaxTerrainDelta;
                return Mathf.Clamp(delta, -maxDelta, maxDelta);
            }
            // The fixed 8 m is the same value as the MinRaise and MaxRaise defaults bound in
            // Awake.
            return Mathf.Clamp(delta, -8f, 8f);
        }
    }
}
