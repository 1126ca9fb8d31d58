/*
 * Adapts this plugin to other placement, rotation, terrain-brush and heightmap mods that may be
 * loaded beside it. It finds their types, methods, fields and config entries by name through
 * reflection and caches what it finds in static fields. ApplyPrePatchCompatibility puts a prefix
 * on the gizmo mod's transpiler method, so the rotation-delegate call is inserted by
 * SafeGizmoTranspile instead. ApplyPostPatchCompatibility first strips hooks left by other
 * hoe-radius mods, then adds RepairTranspiler to Player.UpdatePlacementGhost when the gizmo's own
 * transpiler is absent. The remaining helpers hide gizmo visuals, zero the placement mod's x and z
 * rotation for a player, and report whether a heightmap-extension mod is loaded and which height
 * limit applies.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace SmarterHoe.Compatibility
{
    /// <summary>
    /// Centralized manager for safe runtime compatibility with other angle-changing and placement enhancement mods.
    /// Implements Deep IL Transpiler Injection for ComfyGizmo and PerfectPlacement to ensure seamless compatibility.
    /// </summary>
    public static class ModCompatibilityManager
    {
        /// <summary>
        /// Keyed by full type name with ordinal comparison. A failed lookup is stored as null, so
        /// repeated misses skip the assembly scan.
        /// </summary>
        private static readonly Dictionary<string, Type> _typeCache = new Dictionary<string, Type>(StringComparer.Ordinal);

        /// <summary>
        /// Resolution runs in three steps: the cache, then Type.GetType, then every assembly loaded
        /// in the AppDomain. A name that missed once keeps returning null from the cache, even if
        /// an assembly holding it loads later.
        /// </summary>
        public static Type FindType(string fullName)
        {
            // TryGetValue also succeeds for a cached null, so a known miss returns null here
            // without any further search.
            if (_typeCache.TryGetValue(fullName, out Type cached))
                return cached;

            // Without an assembly-qualified name, Type.GetType only searches the calling assembly
            // and the core library, so another mod's type is normally found by the loop below.
            Type type = Type.GetType(fullName);
            if (type != null)
            {
                _typeCache[fullName] = type;
                return type;
            }

            // An exception from one assembly's GetType is swallowed, so that assembly is skipped
            // and the scan goes on with the next one.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    type = assembly.GetType(fullName);
                    if (type != null)
                    {
                        _typeCache[fullName] = type;
                        return type;
                    }
                }
                catch { }
            }

            _typeCache[fullName] = null;
            return null;
        }

        // ==========================================
        // PHASE 1: PRE-PATCH COMPATIBILITY
        // ==========================================
        private static bool _prePatchApplied;

        /// <summary>
        /// The flag is set before any work is done, so a failed or partial attempt is not retried
        /// on a later call. The prefix is attached only when the gizmo patch type declares both the
        /// transpiler method and the rotation delegate.
        /// </summary>
        public static void ApplyPrePatchCompatibility(Harmony harmony)
        {
            if (_prePatchApplied)
                return;
            _prePatchApplied = true;

            try
            {
                Type gizmoPatchType = FindType("ComfyGizmo.PlayerPatch");
                if (gizmoPatchType != null)
                {
                    MethodInfo targetMethod = gizmoPatchType.GetMethod("UpdatePlacementGhostTranspiler", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                    // Stored even when the transpiler method is missing, so GizmoTranspilerPrefix
                    // can reuse it without a second lookup.
                    _placeRotationDelegateMethod = gizmoPatchType.GetMethod("PlaceRotationDelegate", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);

                    if (targetMethod != null && _placeRotationDelegateMethod != null)
                    {
                        MethodInfo prefixMethod = typeof(ModCompatibilityManager).GetMethod(nameof(GizmoTranspilerPrefix), BindingFlags.Static | BindingFlags.Public);
                        // Prefixing a transpiler means this code runs whenever Harmony invokes the
                        // gizmo transpiler to rewrite its target, and it can supply the rewritten
                        // instructions itself.
                        harmony.Patch(targetMethod, prefix: new HarmonyMethod(prefixMethod));
                        Plugin.Log.LogInfo("[SmarterHoe] Applied ComfyGizmo transpiler compatibility hook for PerfectPlacement support.");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[SmarterHoe] Pre-patch compatibility notice: {ex.Message}");
            }
        }

        /// <summary>
        /// Shared by ApplyPrePatchCompatibility and GizmoTranspilerPrefix. It stays null until a
        /// lookup finds the delegate.
        /// </summary>
        private static MethodInfo _placeRotationDelegateMethod;

        // Safe IL Transpiler hook prefix
        public static bool GizmoTranspilerPrefix(IEnumerable<CodeInstruction> instructions, ref IEnumerable<CodeInstruction> __result)
        {
            // Harmony's __result convention: returning false skips the gizmo transpiler body, and
            // __result becomes its return value.
            try
            {
                // Resolves the delegate lazily when the prefix runs before
                // ApplyPrePatchCompatibility has stored it.
                if (_placeRotationDelegateMethod == null)
                {
                    Type gizmoPatchType = FindType("ComfyGizmo.PlayerPatch");
                    _placeRotationDelegateMethod = gizmoPatchType?.GetMethod("PlaceRotationDelegate", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                }

                if (_placeRotationDelegateMethod != null)
                {
                    __result = SafeGizmoTranspile(instructions, _placeRotationDelegateMethod);
                    return false; // Disable Gizmo's unsafe transpiler
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[SmarterHoe] Fallback in GizmoTranspilerPrefix: {ex.Message}");
            }
            // Reached when the delegate cannot be found or an exception was thrown, so the gizmo
            // transpiler then runs unchanged.
            return true; // Let original Gizmo transpiler run
        }

        // Safe implementation positioning insertion accurately after PerfectPlacement.GetRotation or Quaternion.Euler
        public static List<CodeInstruction> SafeGizmoTranspile(IEnumerable<CodeInstruction> instructions, MethodInfo placeRotationDelegate)
        {
            // Copied into a list so an instruction can be inserted. The caller's sequence is not
            // modified.
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            bool inserted = false;

            for (int i = 0; i < codes.Count; i++)
            {
                // For a method operand, ToString yields its signature text, for example
                // "Quaternion Euler(Single, Single, Single)", and matching is done by substring on
                // that text. A null operand becomes an empty string and never matches.
                string operandStr = codes[i].operand?.ToString() ?? "";
                // Only plain call instructions are examined, so a callvirt to a matching method is
                // not a target.
                if (codes[i].opcode == OpCodes.Call)
                {
                    // Target PerfectPlacement.GetRotation or anything containing Transpile
                    if (operandStr.Contains("GetRotation") || operandStr.Contains("Player_UpdatePlacementGhost_Transpile"))
                    {
                        // The inserted call runs right after the matched call returns. It takes
                        // its arguments from, and pushes its result onto, the stack according to
                        // the delegate's own signature, so that signature has to fit the value the
                        // matched call leaves there.
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, placeRotationDelegate));
                        inserted = true;
                        Plugin.Log.LogInfo("[SmarterHoe] ComfyGizmo rotation delegate attached after PerfectPlacement.GetRotation.");
                        // Stops at the first match, so the delegate is inserted at most once per
                        // pass.
                        break;
                    }
                }
            }

            // A second pass runs only when no GetRotation or transpile call was found. It targets
            // the first call whose operand text contains Euler.
            if (!inserted)
            {
                for (int i = 0; i < codes.Count; i++)
                {
                    string operandStr = codes[i].operand?.ToString() ?? "";
                    if (codes[i].opcode == OpCodes.Call && operandStr.Contains("Euler"))
                    {
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, placeRotationDelegate));
                        inserted = true;
                        Plugin.Log.LogInfo("[SmarterHoe] ComfyGizmo rotation delegate attached after Quaternion.Euler.");
                        break;
                    }
                }
            }

            if (!inserted)
            {
                Plugin.Log.LogWarning("[SmarterHoe] SafeGizmoTranspile: Could not find PerfectPlacement.GetRotation or Quaternion.Euler in IL. ComfyGizmo rotation delegate not attached.");
            }

            // Returned whether or not anything was inserted. When nothing matched, the list equals
            // the input and a warning has been logged.
            return codes;
        }

        // ==========================================
        // PHASE 2: POST-PATCH COMPATIBILITY
        // ==========================================
        private static bool _postPatchApplied;

        /// <summary>
        /// Conflict removal runs before the gizmo check, so it happens even when the gizmo mod is
        /// not loaded. The one-shot flag works as it does in the pre-patch phase.
        /// </summary>
        public static void ApplyPostPatchCompatibility(Harmony harmony)
        {
            if (_postPatchApplied)
                return;
            _postPatchApplied = true;

            DetectAndResolveConflictingHoeMods(harmony);

            try
            {
                Type gizmoPatchType = FindType("ComfyGizmo.PlayerPatch");
                if (gizmoPatchType == null)
                    return;

                // Requests the overload taking exactly one bool, so other overloads are not
                // matched.
                MethodInfo updateGhostOriginal = typeof(Player).GetMethod(
                    "UpdatePlacementGhost",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null, new[] { typeof(bool) }, null);

                if (updateGhostOriginal == null)
                    return;

                // GetPatchInfo returns null for a method that has no patches. Together with "??
                // false", that case counts as having no gizmo transpiler.
                var patchInfo = Harmony.GetPatchInfo(updateGhostOriginal);
                bool hasTranspiler = patchInfo?.Transpilers?.Any(p => p.owner == "bruce.valheim.comfymods.gizmo") ?? false;

                // The repair transpiler is added only when no transpiler with that owner ID exists
                // and the delegate can be found. This keeps the delegate from being inserted
                // through both routes at once.
                if (!hasTranspiler && gizmoPatchType.GetMethod("PlaceRotationDelegate", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public) != null)
                {
                    MethodInfo fallbackPatch = typeof(ModCompatibilityManager).GetMethod(nameof(RepairTranspiler), BindingFlags.Static | BindingFlags.Public);
                    harmony.Patch(updateGhostOriginal, transpiler: new HarmonyMethod(fallbackPatch));
                    Plugin.Log.LogInfo("[SmarterHoe] Repaired Player.UpdatePlacementGhost with safe ComfyGizmo rotation handler.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[SmarterHoe] Post-patch compatibility notice: {ex.Message}");
            }
        }

        /// <summary>
        /// A case-insensitive substring test, so for example "example.HoeRadiusPlus" and
        /// "MYDIRTYHOE" both match, and null or empty input does not.
        /// </summary>
        private static bool IsConflictingHoeRadiusModId(string idOrName)
        {
            if (string.IsNullOrEmpty(idOrName))
                return false;
            return idOrName.IndexOf("hoeradius", StringComparison.OrdinalIgnoreCase) >= 0
                || idOrName.IndexOf("biggerhoeradius", StringComparison.OrdinalIgnoreCase) >= 0
                || idOrName.IndexOf("mydirtyhoe", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Case-insensitive set of plugin GUIDs already warned about, so a repeated call logs each
        /// conflicting plugin only once.
        /// </summary>
        private static readonly HashSet<string> _loggedConflictingMods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Works in two stages. Loaded plugins whose GUID or display name matches are reported.
        /// Then every prefix, postfix and transpiler on a fixed list of placement and terrain
        /// methods is checked, and matching ones are removed. Any exception ends the whole scan
        /// with one warning.
        /// </summary>
        public static void DetectAndResolveConflictingHoeMods(Harmony harmony)
        {
            if (harmony == null)
                return;

            try
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos != null)
                {
                    foreach (var kvp in BepInEx.Bootstrap.Chainloader.PluginInfos)
                    {
                        var guid = kvp.Key;
                        // Falls back to the GUID when the plugin has no metadata name, so the
                        // match test and the warning always have text.
                        var pluginName = kvp.Value?.Metadata?.Name ?? guid;
                        if (IsConflictingHoeRadiusModId(guid) || IsConflictingHoeRadiusModId(pluginName))
                        {
                            if (_loggedConflictingMods.Add(guid))
                            {
                                Plugin.Log.LogWarning($"[SmarterHoe] Detected redundant mod '{pluginName}' ({guid}). SmarterHoe already includes dynamic brush radius sizing; leaving both installed can cause conflicts with brush size and custom hoe tools. Automatically neutralizing conflicting hooks.");
                            }
                        }
                    }
                }

                // GetMethod returns null for a method that does not exist on this build of the
                // game types, and such entries are skipped below.
                MethodBase[] commonTargets = new MethodBase[]
                {
                    typeof(Player).GetMethod("PlacePiece", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static),
                    typeof(Player).GetMethod("UpdatePlacementGhost", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(bool) }, null),
                    typeof(Player).GetMethod("UpdatePlacement", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static),
                    typeof(Player).GetMethod("SetupPlacementGhost", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static),
                    typeof(TerrainOp).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static),
                    typeof(TerrainOp).GetMethod("GetRadius", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static),
                    typeof(TerrainComp).GetMethod("ApplyOperation", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static),
                    typeof(TerrainComp).GetMethod("DoOperation", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static),
                    typeof(TerrainComp).GetMethod("InternalDoOperation", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static),
                    typeof(TerrainModifier).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                };

                foreach (var target in commonTargets)
                {
                    if (target == null)
                        continue;

                    var info = Harmony.GetPatchInfo(target);
                    if (info == null)
                        continue;

                    // Collected into a separate list, so Unpatch can change the target's patches
                    // while this copy is being enumerated.
                    var patches = new List<Patch>();
                    if (info.Prefixes != null)
                        patches.AddRange(info.Prefixes);
                    if (info.Postfixes != null)
                        patches.AddRange(info.Postfixes);
                    if (info.Transpilers != null)
                        patches.AddRange(info.Transpilers);

                    foreach (var patch in patches)
                    {
                        // Patches owned by this plugin's own GUID are never removed.
                        if (patch == null || patch.owner == Plugin.PluginGuid)
                            continue;

                        // The assembly name and namespace of the patch class are checked as well.
                        // This catches a conflicting mod that registers under an unrelated owner
                        // ID.
                        string patchAssembly = patch.PatchMethod?.DeclaringType?.Assembly.GetName().Name;
                        string patchNamespace = patch.PatchMethod?.DeclaringType?.Namespace;

                        if (IsConflictingHoeRadiusModId(patch.owner) || IsConflictingHoeRadiusModId(patchAssembly) || IsConflictingHoeRadiusModId(patchNamespace))
                        {
                            if (patch.PatchMethod != null)
                            {
                                // Unpatch with a specific patch method removes that method from
                                // the target whatever instance registered it, so the other mod's
                                // hook is removed through this plugin's Harmony instance.
                                harmony.Unpatch(target, patch.PatchMethod);
                                Plugin.Log.LogWarning($"[SmarterHoe] Unpatched conflicting hook '{patch.PatchMethod.DeclaringType?.FullName}.{patch.PatchMethod.Name}' (owner: '{patch.owner}') on '{target.DeclaringType?.Name}.{target.Name}'.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[SmarterHoe] Conflict detection notice: {ex.Message}");
            }
        }

        // Repair transpiler
        public static IEnumerable<CodeInstruction> RepairTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Resolves the delegate each time Harmony runs this transpiler. If the delegate is not
            // found, the original instructions pass through untouched.
            Type gizmoPatchType = FindType("ComfyGizmo.PlayerPatch");
            var rotDelegate = gizmoPatchType?.GetMethod("PlaceRotationDelegate", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (rotDelegate != null)
            {
                return SafeGizmoTranspile(instructions, rotDelegate);
            }
            return instructions;
        }

        // ==========================================
        // GIZMO DYNAMIC REGISTRATION & RENDER SUPPRESSION
        // ==========================================
        public static void RegisterGizmoIgnoredPrefabs()
        {
            // Reads a static HashSet<string> property from the gizmo rotation type and adds this
            // plugin's custom hoe prefab names to it. Add returns false for names already present,
            // so repeated calls are harmless, and the count and log cover only new entries.
            try
            {
                Type gizmoRotationType = FindType("ComfyGizmo.RotationManager");
                if (gizmoRotationType == null)
                    return;

                PropertyInfo prop = gizmoRotationType.GetProperty("IgnoredPrefabNames", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (prop != null)
                {
                    // A property of any other collection type gives null here, and nothing is
                    // registered.
                    var set = prop.GetValue(null) as HashSet<string>;
                    if (set != null)
                    {
                        string[] ourPrefabs = new[]
                        {
                            "SmarterHoe_Ramp",
                            "SmarterHoe_AltitudeLock",
                            "SmarterHoe_InstantPlateau",
                            "SmarterHoe_ResetTerrain",
                            "SmarterHoe_SmoothTerrain",
                            "SmarterHoe_ClearDebris",
                            "SmarterHoe_QuenchLava"
                        };
                        int added = 0;
                        foreach (var name in ourPrefabs)
                        {
                            if (set.Add(name))
                            {
                                added++;
                            }
                        }
                        if (added > 0)
                        {
                            Plugin.Log.LogInfo($"[SmarterHoe] Registered {added} custom hoe prefabs into ComfyGizmo IgnoredPrefabNames.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[SmarterHoe] ComfyGizmo IgnoredPrefabNames notice: {ex.Message}");
            }
        }

        private static MethodInfo _gizmoHideMethod;
        private static bool _gizmoChecked = false;

        /// <summary>
        /// The HideGizmos method is looked up only once. The flag is set before the lookup, so a
        /// failed lookup leaves the method null for the rest of the session and later calls return
        /// at once.
        /// </summary>
        public static void HideGizmoVisualsIfHoeEquipped(Player player)
        {
            if (player == null)
                return;

            if (!_gizmoChecked)
            {
                _gizmoChecked = true;
                try
                {
                    Type gizmoRotationType = FindType("ComfyGizmo.RotationManager");
                    _gizmoHideMethod = gizmoRotationType?.GetMethod("HideGizmos", BindingFlags.Static | BindingFlags.Public);
                }
                catch { _gizmoHideMethod = null; }
            }

            if (_gizmoHideMethod == null)
                return;

            // Called with no instance and no arguments, so only a public static parameterless
            // HideGizmos works. Any exception from it is swallowed.
            try
            {
                // Suppress ComfyGizmo rendering
                _gizmoHideMethod.Invoke(null, null);
            }
            catch { }
        }

        // ==========================================
        // PERFECTPLACEMENT DYNAMIC PLACEROTATION CLAMP
        // ==========================================
        private static FieldInfo _ppPlayersDataField;
        /// <summary>
        /// Resolved from the runtime type of the first per-player value seen and reused after that,
        /// so every later value is assumed to have the same type.
        /// </summary>
        private static FieldInfo _ppPlaceRotField;
        private static bool _ppChecked = false;

        /// <summary>
        /// Resolves the placement mod's static PlayersData field once. For a player who has an
        /// entry, it sets the x and z of that entry's PlaceRotation to zero and keeps y. For
        /// example, (12, 45, -3) becomes (0, 45, 0). A missing mod, a missing entry or an
        /// unexpected field type makes it return without changes, because every exception is
        /// caught.
        /// </summary>
        public static void ClampTerrainRotationForPerfectPlacement(Player player)
        {
            if (player == null)
                return;

            if (!_ppChecked)
            {
                _ppChecked = true;
                try
                {
                    Type ppPluginType = FindType("PerfectPlacement.PerfectPlacementPlugin");
                    if (ppPluginType != null)
                    {
                        _ppPlayersDataField = ppPluginType.GetField("PlayersData", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                }
                catch { _ppPlayersDataField = null; }
            }

            if (_ppPlayersDataField == null)
                return;

            try
            {
                // PlayersData is Dictionary<Player, PerPlayerData>
                var dict = _ppPlayersDataField.GetValue(null) as System.Collections.IDictionary;
                // The value is treated as a non-generic IDictionary. A value of any other type
                // gives null, and the method does nothing.
                if (dict != null && dict.Contains(player))
                {
                    object perPlayerData = dict[player];
                    if (perPlayerData != null)
                    {
                        if (_ppPlaceRotField == null)
                        {
                            _ppPlaceRotField = perPlayerData.GetType().GetField("PlaceRotation", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        }

                        if (_ppPlaceRotField != null)
                        {
                            // Immediately clamp x and z to 0 to stop dynamic structure clipping vibration VISUALLY
                            // so terrain pieces like ramps sit flat and normal against the terrain
                            Vector3 rot = (Vector3)_ppPlaceRotField.GetValue(perPlayerData);
                            // The value is written back only when x or z is not already about
                            // zero, so an already flat rotation is left untouched.
                            if (!Mathf.Approximately(rot.x, 0f) || !Mathf.Approximately(rot.z, 0f))
                            {
                                rot.x = 0f;
                                rot.z = 0f;
                                _ppPlaceRotField.SetValue(perPlayerData, rot);
                            }
                        }
                    }
                }
            }
            catch { }
        }
        private static bool _hmuChecked = false;
        private static bool _hmuLoaded = false;
        /// <summary>
        /// Used when the mod is detected but its config gives no usable height.
        /// </summary>
        private static float _hmuLimit = 200f;

        /// <summary>
        /// The first call detects the mod and caches the result, and every later call returns that
        /// cached flag. The check flag is set before detection, so an exception here results in
        /// false for the rest of the session.
        /// </summary>
        public static bool IsHeightmapUnlimitedLoaded()
        {
            if (_hmuChecked)
                return _hmuLoaded;
            _hmuChecked = true;

            try
            {
                // Three exact plugin GUIDs are checked first. The assembly-name scan below runs
                // only if none of them is present.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("digitalroot.mods.heightmapunlimitedjvl") ||
                    BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("Menthus.bepinex.plugins.HeightmapUnlimited") ||
                    BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("Digitalroot.Valheim.HeightmapUnlimitedRemake"))
                {
                    _hmuLoaded = true;
                }
                else
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        string name = asm.GetName().Name;
                        if (name.IndexOf("HeightmapUnlimited", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("UnlimitedHeightmap", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            _hmuLoaded = true;
                            break;
                        }
                    }
                }

                if (_hmuLoaded)
                {
                    // The limit is read only when the mod is detected. Otherwise _hmuLimit keeps
                    // its default.
                    _hmuLimit = DetectHeightmapUnlimitedLimit();
                    Plugin.Log.LogInfo($"[SmarterHoe] Heightmap Unlimited detected! Enabling seamless compatibility (effective limit: {_hmuLimit:F0}m).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[SmarterHoe] Error detecting Heightmap Unlimited: {ex.Message}");
            }

            return _hmuLoaded;
        }

        /// <summary>
        /// Searches plugins whose GUID contains either heightmap substring. In each one's config it
        /// looks for keys containing "Max Height" or "MaxHeight" and returns the first float or int
        /// value above 8. For example, an int entry of 400 returns 400f, an entry of 5 is passed
        /// over, and with no match the result is 200.
        /// </summary>
        private static float DetectHeightmapUnlimitedLimit()
        {
            try
            {
                foreach (var kvp in BepInEx.Bootstrap.Chainloader.PluginInfos)
                {
                    if (kvp.Key.IndexOf("heightmapunlimited", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        kvp.Key.IndexOf("unlimitedheightmap", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var instance = kvp.Value?.Instance;
                        if (instance != null)
                        {
                            var cfg = instance.Config;
                            if (cfg != null)
                            {
                                foreach (var def in cfg.Keys)
                                {
                                    if (def.Key.IndexOf("Max Height", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        def.Key.IndexOf("MaxHeight", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        var entry = cfg[def];
                                        if (entry?.BoxedValue is float f && f > 8f)
                                            return f;
                                        if (entry?.BoxedValue is int i && i > 8)
                                            return i;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            return 200f;
        }

        /// <summary>
        /// Returns the detected or default limit when the mod is loaded, for example 400 from its
        /// config or 200 without one, and 50 when it is not loaded.
        /// </summary>
        public static float GetHeightmapUnlimitedLimit()
        {
            if (IsHeightmapUnlimitedLoaded())
            {
                return _hmuLimit;
            }
            return 50f;
        }
    }
}
