/*
 * Maps the selected build piece to a tool category and builds a rich-text controls tooltip from
 * the plugin's key bindings and current settings. GetControlTooltip calls GetToolType first and
 * returns an empty string when no category matches. Otherwise it builds a header and then a
 * per-category block of lines. Key names come from FormatKey and are wrapped by KeyTag, and the
 * undo shortcut combines the configured modifier with the undo key.
 */
using UnityEngine;
using SmarterHoe.I18n;

namespace SmarterHoe.UI
{
    /// <summary>
    /// Categories that GetToolType returns and GetControlTooltip switches on; None means no tooltip
    /// is shown.
    /// </summary>
    public enum BuildToolType
    {
        None,
        FarmingPlant,
        InstantPlateau,
        AltitudeLock,
        SmoothRamp,
        SoftenTerrain,
        RestoreTerrain,
        ClearDebris,
        QuenchLava,
        RaiseGround,
        PavedRoad,
        LevelGround,
        Cultivate,
        Replant
    }

    /// <summary>
    /// Builds the controls tooltip shown for terrain and farming build pieces.
    /// </summary>
    public static class BuildTooltipHelper
    {
        /// <summary>
        /// Grey separator placed between controls that share one tooltip line.
        /// </summary>
        private const string Sep = "<color=#777777> | </color>";

        private static string Loc(string key) => HoeLocalization.Localize(key);

        /// <summary>
        /// Turns a Unity KeyCode into a short label: mouse buttons, arrows and None go through
        /// localization, and most other listed keys use fixed English text.
        /// </summary>
        public static string FormatKey(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.None: return Loc("None");
                case KeyCode.Mouse0: return Loc("Left Click");
                case KeyCode.Mouse1: return Loc("Right Click");
                case KeyCode.Mouse2: return Loc("Middle Click");
                // Unity numbers mouse buttons from 0, so Mouse3 is the fourth button and is
                // labelled "Mouse 4".
                case KeyCode.Mouse3: return "Mouse 4";
                case KeyCode.Mouse4: return "Mouse 5";
                case KeyCode.Mouse5: return "Mouse 6";
                case KeyCode.Mouse6: return "Mouse 7";
                case KeyCode.LeftBracket: return "[";
                case KeyCode.RightBracket: return "]";
                case KeyCode.PageUp: return "PageUp";
                case KeyCode.PageDown: return "PageDown";
                case KeyCode.LeftArrow: return Loc("Left Arrow");
                case KeyCode.RightArrow: return Loc("Right Arrow");
                case KeyCode.UpArrow: return Loc("Up Arrow");
                case KeyCode.DownArrow: return Loc("Down Arrow");
                case KeyCode.Backspace: return "Backspace";
                case KeyCode.Delete: return "Delete";
                case KeyCode.Home: return "Home";
                case KeyCode.End: return "End";
                case KeyCode.Return: return "Enter";
                case KeyCode.Tab: return "Tab";
                case KeyCode.Space: return "Space";
                case KeyCode.LeftShift: return "Shift";
                case KeyCode.RightShift: return "Right Shift";
                case KeyCode.LeftControl: return "Ctrl";
                case KeyCode.RightControl: return "Right Ctrl";
                case KeyCode.LeftAlt: return "Alt";
                case KeyCode.RightAlt: return "Right Alt";
                case KeyCode.Alpha0: return "0";
                case KeyCode.Alpha1: return "1";
                case KeyCode.Alpha2: return "2";
                case KeyCode.Alpha3: return "3";
                case KeyCode.Alpha4: return "4";
                case KeyCode.Alpha5: return "5";
                case KeyCode.Alpha6: return "6";
                case KeyCode.Alpha7: return "7";
                case KeyCode.Alpha8: return "8";
                case KeyCode.Alpha9: return "9";
                case KeyCode.Keypad0: return "Num 0";
                case KeyCode.Keypad1: return "Num 1";
                case KeyCode.Keypad2: return "Num 2";
                case KeyCode.Keypad3: return "Num 3";
                case KeyCode.Keypad4: return "Num 4";
                case KeyCode.Keypad5: return "Num 5";
                case KeyCode.Keypad6: return "Num 6";
                case KeyCode.Keypad7: return "Num 7";
                case KeyCode.Keypad8: return "Num 8";
                case KeyCode.Keypad9: return "Num 9";
                // Keypad operators show only their symbol, so they look the same as the main-row
                // keys, and KeypadEnter and Return both show "Enter".
                case KeyCode.KeypadPlus: return "+";
                case KeyCode.KeypadMinus: return "-";
                case KeyCode.KeypadMultiply: return "*";
                case KeyCode.KeypadDivide: return "/";
                case KeyCode.KeypadEnter: return "Enter";
                // Any unlisted key uses its enum name, for example KeyCode.F5 becomes "F5".
                default: return key.ToString();
            }
        }

        /// <summary>
        /// Builds the undo label from the configured modifier and key, for example LeftControl with
        /// Z gives "Ctrl+Z".
        /// </summary>
        public static string GetUndoShortcut()
        {
            string mod;
            switch (Plugin.UndoModifier)
            {
                // With no modifier, the label is just the formatted key.
                case Undo.UndoModifierMode.None: mod = ""; break;
                case Undo.UndoModifierMode.LeftControl: mod = "Ctrl+"; break;
                case Undo.UndoModifierMode.LeftAlt: mod = "Alt+"; break;
                // An unrecognised modifier value falls back to "Ctrl+".
                default: mod = "Ctrl+"; break;
            }
            return mod + FormatKey(Plugin.UndoKey);
        }

        /// <summary>
        /// Classifies a piece first by plant status, then by the prefab name prefix or the m_name
        /// display or token string. The first match wins, so the order of the checks decides the
        /// result.
        /// </summary>
        public static BuildToolType GetToolType(Piece piece)
        {
            if (piece == null) return BuildToolType.None;

            // Plants are tested first, so a plant is never classified by the name checks below. A
            // plant gives None unless a cultivator option is enabled.
            if (Plugin.IsPlantOrPickablePiece(piece, out _, out _))
            {
                if (Plugin.EnableCultivatorFeatures || Plugin.EnableCultivatorOnHoe) return BuildToolType.FarmingPlant;
                return BuildToolType.None;
            }

            // Null names become empty strings so StartsWith and IndexOf never see null.
            string name = piece.name ?? "";
            string loc = piece.m_name ?? "";

            // The plugin's own pieces are recognised by a "SmarterHoe_" prefab prefix or by their
            // exact English display name.
            if (name.StartsWith("SmarterHoe_InstantPlateau") || loc == "Instant Plateau") return BuildToolType.InstantPlateau;
            // This check must stay above the generic matches. "Level (Locked Altitude)" contains
            // "level" and would otherwise be classified as LevelGround by the substring test
            // below.
            if (name.StartsWith("SmarterHoe_AltitudeLock") || loc == "Level (Locked Altitude)") return BuildToolType.AltitudeLock;
            if (name.StartsWith("SmarterHoe_Ramp") || loc == "Smooth Ramp") return BuildToolType.SmoothRamp;
            if (name.StartsWith("SmarterHoe_SmoothTerrain") || loc == "Soften Terrain") return BuildToolType.SoftenTerrain;
            if (name.StartsWith("SmarterHoe_ResetTerrain") || loc == "Restore Terrain") return BuildToolType.RestoreTerrain;
            if (name.StartsWith("SmarterHoe_ClearDebris") || loc == "Clear Debris") return BuildToolType.ClearDebris;
            if (name.StartsWith("SmarterHoe_QuenchLava") || loc == "Quench Lava") return BuildToolType.QuenchLava;

            // The vanilla matches fall back to a case-insensitive substring of m_name. Raise is
            // tested before paved and level, so a name containing both "raise" and "level" becomes
            // RaiseGround.
            if (name.StartsWith("raise") || loc == "$piece_raise" || loc.IndexOf("raise", System.StringComparison.OrdinalIgnoreCase) >= 0) return BuildToolType.RaiseGround;
            if (name.StartsWith("paved_road") || loc == "$piece_pavedroad" || loc.IndexOf("paved", System.StringComparison.OrdinalIgnoreCase) >= 0) return BuildToolType.PavedRoad;
            // Mud roads and paths both map to LevelGround, as does any m_name containing "level".
            if (name.StartsWith("mud_road") || name.StartsWith("path") || loc == "$piece_mudroad" || loc == "$piece_path" || loc.IndexOf("level", System.StringComparison.OrdinalIgnoreCase) >= 0) return BuildToolType.LevelGround;
            
            // Cultivate and replant pieces are classified only while a cultivator option is on;
            // otherwise they fall through to None.
            if (Plugin.EnableCultivatorFeatures || Plugin.EnableCultivatorOnHoe)
            {
                if (name.StartsWith("cultivate") || loc == "$piece_cultivate" || loc.IndexOf("cultivate", System.StringComparison.OrdinalIgnoreCase) >= 0) return BuildToolType.Cultivate;
                // Any m_name containing "grass" is treated as Replant.
                if (name.StartsWith("replant") || loc == "$piece_replant" || loc.IndexOf("replant", System.StringComparison.OrdinalIgnoreCase) >= 0 || loc.IndexOf("grass", System.StringComparison.OrdinalIgnoreCase) >= 0) return BuildToolType.Replant;
            }

            return BuildToolType.None;
        }

        /// <summary>
        /// Yellow bold bracketed tag; the KeyCode overload formats the key, and the string overload
        /// takes literal text such as "Alt+Scroll".
        /// </summary>
        private static string KeyTag(KeyCode key) => $"<color=#FFFF77><b>[{FormatKey(key)}]</b></color>";
        private static string KeyTag(string keyText) => $"<color=#FFFF77><b>[{keyText}]</b></color>";

        public static string GetControlTooltip(Piece piece)
        {
            BuildToolType type = GetToolType(piece);
            // Pieces with no category get an empty string and no header.
            if (type == BuildToolType.None) return string.Empty;

            string shapeName = Plugin.BrushShape == BrushShape.Square ? Loc("Square") : Loc("Circle");
            string sizeKeys = $"{FormatKey(Plugin.DecreaseWidthKey)}/{FormatKey(Plugin.IncreaseWidthKey)}";
            string rotateKeys = $"{FormatKey(Plugin.RotateSquareLeftKey)}/{FormatKey(Plugin.RotateSquareRightKey)}";
            string undoKey = GetUndoShortcut();

            string paintName;
            // Maps the paint mode to a localized label, and any value not listed shows its enum
            // name.
            switch (Plugin.PaintMode)
            {
                case RampPaintMode.MatchEquippedTool: paintName = Loc("Match Tool"); break;
                case RampPaintMode.AlwaysDirt: paintName = Loc("Dirt"); break;
                case RampPaintMode.AlwaysPaved: paintName = Loc("Cobblestone"); break;
                case RampPaintMode.AlwaysCultivated: paintName = Loc("Cultivated"); break;
                case RampPaintMode.KeepOriginal: paintName = Loc("Original Grass"); break;
                case RampPaintMode.KeepExisting: paintName = Loc("Keep Existing"); break;
                default: paintName = Plugin.PaintMode.ToString(); break;
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The leading blank line separates the controls block from the text placed before it.
            sb.AppendLine();
            // Condensed font size down to 80% with tighter 110% line spacing to share screen space between Vanilla Cost list and controls
            sb.AppendLine("<size=80%><line-height=110%><color=#55DDFF><b>--- " + Loc("SmarterHoe Controls") + " ---</b></color>");

            // Each case ends with Append instead of AppendLine, so no trailing newline sits before
            // the closing size tag.
            switch (type)
            {
                case BuildToolType.InstantPlateau:
                    sb.AppendLine($"{KeyTag(KeyCode.Mouse0)} {Loc("Instant Flatten")} ({Loc("Hold to Sweep")})");
                    sb.AppendLine($"{KeyTag(Plugin.AreaKey)} {Loc("or")} {KeyTag("Alt+Scroll")} / {KeyTag(sizeKeys)} {Loc("Radius")}: <b>{Plugin.BrushRadius:F1}m</b>");
                    sb.Append($"{KeyTag(Plugin.ToggleBrushShapeKey)} {Loc("Shape")} ({shapeName}){Sep}{KeyTag(rotateKeys)} {Loc("Rotate")}{Sep}{KeyTag(Plugin.AltitudeLockKey)} {Loc("Lock")}{Sep}{KeyTag(Plugin.TogglePaintKey)} {Loc("Surface Paint")} ({paintName}){Sep}{KeyTag(undoKey)} {Loc("Undo")}");
                    break;

                case BuildToolType.LevelGround:
                    sb.AppendLine($"{KeyTag(KeyCode.Mouse0)} {Loc("Level Ground")} ({Loc("Hold to Sweep")})");
                    sb.AppendLine($"{KeyTag(Plugin.AreaKey)} {Loc("or")} {KeyTag("Alt+Scroll")} / {KeyTag(sizeKeys)} {Loc("Radius")}: <b>{Plugin.BrushRadius:F1}m</b>");
                    sb.AppendLine($"<color=#AAAAFF>{Loc("Tip")}: {KeyTag(Plugin.AltitudeLockKey)} {Loc("Lock")} + {KeyTag(Plugin.AltitudeDownKey)} {Loc("Lowers terrain to any target depth!")}</color>");
                    sb.Append($"{KeyTag(Plugin.ToggleBrushShapeKey)} {Loc("Shape")} ({shapeName}){Sep}{KeyTag(rotateKeys)} {Loc("Rotate")}{Sep}{KeyTag(Plugin.AltitudeLockKey)} {Loc("Lock")}{Sep}{KeyTag(Plugin.TogglePaintKey)} {Loc("Surface Paint")} ({paintName}){Sep}{KeyTag(undoKey)} {Loc("Undo")}");
                    break;

                case BuildToolType.AltitudeLock:
                    // Shows the locked altitude to two decimals in green, or "Unlocked" in grey
                    // when the lock is off.
                    string anchorText = Plugin.AltitudeLockEnabled ? $"<color=#88FF88>{Plugin.LockedAltitude:F2}m</color>" : $"<color=#CCCCCC>{Loc("Unlocked")}</color>";
                    string adjKeys = $"{FormatKey(Plugin.AltitudeUpKey)}/{FormatKey(Plugin.AltitudeDownKey)}";

                    sb.AppendLine($"{KeyTag(Plugin.AltitudeLockKey)} {Loc("Altitude Lock")}: {anchorText}{Sep}{KeyTag(Plugin.SnapAltitudeKey)} {Loc("Snap to Target")}");
                    // The Shift multiplier and the PageDown note are fixed text here and do not
                    // follow the configured keys.
                    sb.AppendLine($"{KeyTag(adjKeys)} {Loc("Raise/Lower Elevation")} ({Loc("Shift")}=5x) <color=#88FF88>({Loc("PageDown digs/lowers ground")})</color>");
                    sb.Append($"{KeyTag(Plugin.AreaKey)} / {KeyTag("Alt+Scroll")} {Loc("Radius")}: <b>{Plugin.BrushRadius:F1}m</b>{Sep}{KeyTag(Plugin.ToggleBrushShapeKey)} {Loc("Shape")}{Sep}{KeyTag(Plugin.TogglePaintKey)} {Loc("Surface Paint")} ({paintName}){Sep}{KeyTag(undoKey)} {Loc("Undo")}");
                    break;

                case BuildToolType.RaiseGround:
                    // A negative raise height switches the label to a depth; for example -0.5
                    // shows as "-0.50m (Dig / Excavate)", and 0.5 shows as "+0.50m".
                    string heightMode = Plugin.SelectedRaiseHeight < 0f ? Loc("Lower Depth") : Loc("Raise Height");
                    string heightVal = Plugin.SelectedRaiseHeight < 0f ? $"-{Mathf.Abs(Plugin.SelectedRaiseHeight):F2}m ({Loc("Dig / Excavate")})" : $"+{Plugin.SelectedRaiseHeight:F2}m";
                    // Dynamic or Flat reflects ScaleStoneCostWithBrush and appears beside the
                    // Shift+cost key.
                    string costMode = Plugin.ScaleStoneCostWithBrush ? Loc("Dynamic") : Loc("Flat");
                    sb.AppendLine($"{KeyTag(Plugin.AreaKey)} {Loc("Radius")}: <b>{Plugin.BrushRadius:F1}m</b>{Sep}{KeyTag(Plugin.HeightKey)} {heightMode}: <b>{heightVal}</b>");
                    sb.AppendLine($"{KeyTag("Scroll")} {Loc("or")} {KeyTag(sizeKeys)} {Loc("Adjust Mode")} <color=#88FF88>({Loc("Scroll down past 0m to Lower / Dig ground!")})</color>");
                    sb.Append($"{KeyTag(Plugin.ToggleBrushShapeKey)} {Loc("Shape")} ({shapeName}){Sep}{KeyTag(rotateKeys)} {Loc("Rotate")}{Sep}{KeyTag(Plugin.ToggleCostKey)} {Loc("Cost Mode")}{Sep}{KeyTag("Shift+" + FormatKey(Plugin.ToggleCostKey))} {Loc("Scale")} ({costMode}){Sep}{KeyTag(undoKey)} {Loc("Undo")}");
                    break;

                case BuildToolType.SmoothRamp:
                    string carveKeys = FormatKey(Plugin.AutoCarveKey);
                    // Waypoints are placed with either the left click or the ramp key.
                    sb.AppendLine($"{KeyTag(KeyCode.Mouse0)} {Loc("or")} {KeyTag(Plugin.RampKey)} {Loc("Place Waypoint")} (A, B, C...)");
                    sb.AppendLine($"{KeyTag(Plugin.AutoCarveKey)} {Loc("Auto-Carve Road")}{Sep}{KeyTag("Shift+" + carveKeys)} {Loc("Force Cobblestone")}");
                    sb.AppendLine($"{KeyTag(sizeKeys)} {Loc("Ramp Width")}: <b>{Plugin.RampWidth:F1}m</b>{Sep}{KeyTag(Plugin.TogglePaintKey)} {Loc("Surface Paint")} ({paintName})");
                    // Waypoint undo and carve undo are separate bindings.
                    sb.Append($"{KeyTag(Plugin.UndoWaypointKey)} {Loc("Undo Waypoint")}{Sep}{KeyTag(undoKey)} {Loc("Undo Carve")}");
                    break;

                case BuildToolType.SoftenTerrain:
                    sb.AppendLine($"{KeyTag(KeyCode.Mouse0)} {Loc("Smooth Creases")} ({Loc("Hold to Sweep")})");
                    sb.AppendLine($"{KeyTag(Plugin.AreaKey)} {Loc("or")} {KeyTag("Alt+Scroll")} / {KeyTag(sizeKeys)} {Loc("Radius")}: <b>{Plugin.BrushRadius:F1}m</b>");
                    sb.Append($"{KeyTag(Plugin.ToggleBrushShapeKey)} {Loc("Shape")} ({shapeName}){Sep}{KeyTag(rotateKeys)} {Loc("Rotate")}{Sep}{KeyTag(Plugin.TogglePaintKey)} {Loc("Surface Paint")} ({paintName}){Sep}{KeyTag(undoKey)} {Loc("Undo")}");
                    break;

                case BuildToolType.RestoreTerrain:
                    sb.AppendLine($"{KeyTag(KeyCode.Mouse0)} {Loc("Restore Nature")} ({Loc("Hold to Sweep")})");
                    sb.AppendLine($"{KeyTag(Plugin.RestoreTerrainKey)} {Loc("Quick-Restore Under Aim (Anytime Hoe Held)")}");
                    sb.Append($"{KeyTag(Plugin.AreaKey)} / {KeyTag("Alt+Scroll")} {Loc("Radius")}: <b>{Plugin.BrushRadius:F1}m</b>{Sep}{KeyTag(Plugin.ToggleBrushShapeKey)} {Loc("Shape")}{Sep}{KeyTag(undoKey)} {Loc("Undo")}");
                    break;

                case BuildToolType.ClearDebris:
                    sb.AppendLine($"{KeyTag(KeyCode.Mouse0)} {Loc("Clear Rocks, Trees, Stumps & Debris")}");
                    sb.AppendLine($"<color=#88FF88>{Loc("Safe")}:</color> {Loc("Never harms player structures, carts, or ships")}");
                    sb.Append($"{KeyTag(Plugin.AreaKey)} / {KeyTag("Alt+Scroll")} {Loc("Radius")}: <b>{Plugin.BrushRadius:F1}m</b>{Sep}{KeyTag(Plugin.ToggleBrushShapeKey)} {Loc("Shape")}{Sep}{KeyTag(undoKey)} {Loc("Undo")}");
                    break;

                case BuildToolType.QuenchLava:
                    sb.AppendLine($"{KeyTag(KeyCode.Mouse0)} {Loc("Solidify Molten Lava into Crust")} ({Loc("Hold to Sweep")})");
                    sb.AppendLine($"<color=#88FF88>{Loc("Safe")}:</color> {Loc("Cools lava into solid, heat-resistant ground")}");
                    sb.Append($"{KeyTag(Plugin.AreaKey)} / {KeyTag("Alt+Scroll")} {Loc("Radius")}: <b>{Plugin.BrushRadius:F1}m</b>{Sep}{KeyTag(Plugin.ToggleBrushShapeKey)} {Loc("Shape")}{Sep}{KeyTag(undoKey)} {Loc("Undo")}");
                    break;

                case BuildToolType.PavedRoad:
                    string stoneCostMode = Plugin.ScaleStoneCostWithBrush ? Loc("Dynamic") : Loc("Flat");
                    sb.AppendLine($"{KeyTag(KeyCode.Mouse0)} {Loc("Pave Cobblestone")} ({Loc("Hold to Sweep")})");
                    sb.AppendLine($"{KeyTag(Plugin.AreaKey)} {Loc("or")} {KeyTag("Alt+Scroll")} / {KeyTag(sizeKeys)} {Loc("Radius")}: <b>{Plugin.BrushRadius:F1}m</b>");
                    sb.Append($"{KeyTag(Plugin.ToggleBrushShapeKey)} {Loc("Shape")} ({shapeName}){Sep}{KeyTag(rotateKeys)} {Loc("Rotate")}{Sep}{KeyTag(Plugin.ToggleCostKey)} {Loc("Cost Mode")}{Sep}{KeyTag("Shift+" + FormatKey(Plugin.ToggleCostKey))} {Loc("Scale")} ({stoneCostMode}){Sep}{KeyTag(undoKey)} {Loc("Undo")}");
                    break;

                case BuildToolType.Cultivate:
                case BuildToolType.Replant:
                    // Cultivate and Replant share one layout and differ only in the action label.
                    string modeName = type == BuildToolType.Cultivate ? Loc("Cultivate Farmland") : Loc("Replant Grass");
                    sb.AppendLine($"{KeyTag(KeyCode.Mouse0)} {modeName} ({Loc("Hold to Sweep")})");
                    sb.AppendLine($"{KeyTag(Plugin.AreaKey)} {Loc("or")} {KeyTag("Alt+Scroll")} / {KeyTag(sizeKeys)} {Loc("Radius")}: <b>{Plugin.BrushRadius:F1}m</b>");
                    sb.AppendLine($"{KeyTag("Shift+" + FormatKey(Plugin.AreaHarvestKey))} {Loc("Area Harvest")} ({Plugin.AreaHarvestRadius:F1}m)");
                    sb.Append($"{KeyTag(Plugin.ToggleBrushShapeKey)} {Loc("Shape")} ({shapeName}){Sep}{KeyTag(rotateKeys)} {Loc("Rotate")}{Sep}{KeyTag(undoKey)} {Loc("Undo")}");
                    break;

                case BuildToolType.FarmingPlant:
                    string gridStatus = Plugin.FarmingGridEnabled ? $"<color=#88FF88>{Loc("ON")}</color>" : $"<color=#CCCCCC>{Loc("Single")}</color>";
                    // The Plant component is looked up on the piece first and then on its
                    // children.
                    Plant plant = piece.GetComponent<Plant>() ?? piece.GetComponentInChildren<Plant>();
                    float spacing = Visuals.FarmingGridVisualizer.Instance.GetPlantSpacing(plant, piece);
                    // maxRows is at least 8; with MaxBrushRadius 10 and spacing 0.5 it is 20.
                    int maxRows = Mathf.Max(8, Mathf.FloorToInt(Plugin.MaxBrushRadius / spacing));
                    // With FarmingGridRadius 2 and spacing 0.5, rows = 4 and side = 9.
                    int rows = Mathf.Clamp(Mathf.FloorToInt(Plugin.FarmingGridRadius / spacing), 0, maxRows);
                    int side = rows * 2 + 1;
                    // For that example, a square gives 9 × 9 = 81 crops and a circle gives round(π
                    // × 4 × 4) = 50. When rows is 0, a single crop is reported. The circle
                    // estimate uses the unclamped radius-to-spacing ratio.
                    int estimatedCrops = rows == 0 ? 1 : (Plugin.BrushShape == BrushShape.Square ? (side * side) : Mathf.Max(1, Mathf.RoundToInt(Mathf.PI * (Plugin.FarmingGridRadius / spacing) * (Plugin.FarmingGridRadius / spacing))));
                    
                    // The chest note is appended inside the crop-count parentheses only when
                    // pulling seeds from chests is on.
                    string chestStatus = Plugin.PullSeedsFromNearbyChests ? $" | <color=#88FF88>{Loc("Chests")}: ON</color>" : "";
                    
                    sb.AppendLine($"{KeyTag(KeyCode.Mouse0)} {Loc("Batch Plant Valid Grid Spots")}");
                    sb.AppendLine($"{KeyTag(Plugin.FarmingGridToggleKey)} {Loc("Toggle Grid")} ({gridStatus}){Sep}{KeyTag(Plugin.ToggleBrushShapeKey)} {Loc("Shape")} ({shapeName})");
                    sb.AppendLine($"{KeyTag(Plugin.AreaKey)} {Loc("or")} {KeyTag("Alt+Scroll")} / {KeyTag(sizeKeys)} {Loc("Grid Radius")}: <b>{Plugin.FarmingGridRadius:F1}m</b> (~{estimatedCrops} {Loc("crops")}{chestStatus})");
                    sb.AppendLine($"{KeyTag("Shift+" + FormatKey(Plugin.AreaHarvestKey))} {Loc("Area Harvest")} ({Plugin.AreaHarvestRadius:F1}m)");
                    sb.Append($"<color=#88FF88>{Loc("Row Snapping")}:</color> {Loc("Auto-Aligns (Hold Shift for Free)")}{Sep}{KeyTag(undoKey)} {Loc("Undo Batch (Refunds Seeds)")}");
                    break;
            }

            // Closes the size tag opened in the header line.
            sb.Append("</size>");
            return sb.ToString();
        }
    }
}
