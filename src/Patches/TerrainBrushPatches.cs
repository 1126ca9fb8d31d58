/*
 * Harmony patches that resize and reshape terrain edits made by this plugin's terrain pieces and
 * by the hoe or cultivator. An edit is recognised by comparing its position and Time.time with
 * PlacePiecePatch.LastPlacePos and LastPlaceTime: within 6 m and 1.5 s for the TerrainOp and
 * TerrainModifier Awake patches, and within 8 m and 2.5 s for the TerrainComp operations. Matching
 * settings are replaced by CloneSettingsWithRadius, which writes BrushRadius and the brush shape
 * into a new Settings object. TerrainOp.Awake prepares the affected terrain compilers before the
 * op runs and flushes them after. InternalDoOperation records an orientation in its prefix, and
 * its postfix uses it to mark the paved area in the paint mask.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using SmarterHoe.CustomPieces;
using SmarterHoe.Visuals;
using SmarterHoe.Compatibility;
using SmarterHoe.UI;
using static SmarterHoe.Plugin;
using BepInEx.Configuration;

namespace SmarterHoe.Patches
{
    // ---------------------------------------------------------------------------
    // 1. TerrainOp.Awake — Apply our brush radius to terrain operations placed by our pieces,
    //    prepare the affected terrain compilers and flush them afterwards.
    // ---------------------------------------------------------------------------

    [HarmonyPatch(typeof(TerrainOp), "Awake")]
    public static class TerrainOp_Awake_Patch
    {
        /// <summary>
        /// Priority.Last runs this prefix after other TerrainOp.Awake prefixes, so the settings it
        /// assigns are the ones Awake uses.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        public static void Prefix(TerrainOp __instance)
        {
            if (__instance == null || __instance.m_settings == null)
            {
                return;
            }

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
            {
                return;
            }

            // Only ops spawned near and soon after the last terrain piece placement are changed:
            // within 6 m and 1.5 s while IsPlacingTerrainPiece is set.
            if (PlacePiecePatch.IsPlacingTerrainPiece && Vector3.Distance(__instance.transform.position, PlacePiecePatch.LastPlacePos) < 6f && Time.time - PlacePiecePatch.LastPlaceTime < 1.5f)
            {
                ApplyCustomRadius(__instance, BrushRadius);
                // The radius is read after the settings are replaced, so heightmaps are found for
                // the brush size. For a square brush it includes the 1.45 factor added by the
                // GetRadius patch.
                float radius = __instance.GetRadius();
                _tempHeightmaps.Clear();
                Heightmap.FindHeightmap(__instance.transform.position, radius, _tempHeightmaps);
                for (int i = 0; i < _tempHeightmaps.Count; i++)
                {
                    // A compiler is created where none exists yet, so every touched heightmap is
                    // prepared for writing before Awake applies the edit.
                    TerrainComp terrainComp = _tempHeightmaps[i].GetAndCreateTerrainCompiler();
                    if (terrainComp != null)
                    {
                        Plugin.PrepareTerrainCompForWrite(terrainComp);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same position and time test as the prefix, so only ops that were resized get
        /// flushed.
        /// </summary>
        public static void Postfix(TerrainOp __instance)
        {
            if (__instance == null || __instance.m_settings == null)
            {
                return;
            }

            // If placing a terrain piece, flush the affected terrain compilers immediately
            if (PlacePiecePatch.IsPlacingTerrainPiece && Vector3.Distance(__instance.transform.position, PlacePiecePatch.LastPlacePos) < 6f && Time.time - PlacePiecePatch.LastPlaceTime < 1.5f)
            {
                float radius = __instance.GetRadius();
                _tempHeightmaps.Clear();
                Heightmap.FindHeightmap(__instance.transform.position, radius, _tempHeightmaps);
                for (int i = 0; i < _tempHeightmaps.Count; i++)
                {
                    // Unlike in the prefix, the compiler is looked up by the heightmap's position
                    // instead of going through GetAndCreateTerrainCompiler.
                    TerrainComp terrainComp = TerrainComp.FindTerrainCompiler(_tempHeightmaps[i].transform.position);
                    if (terrainComp != null)
                    {
                        Plugin.FlushTerrainCompZDO(terrainComp);
                    }
                }
            }
        }

        // ---------------------------------------------------------------------------
        // Public Helper: Apply custom radius to any TerrainOp instance
        // ---------------------------------------------------------------------------
        public static void ApplyCustomRadius(TerrainOp op, float customRadius)
        {
            // Assigns a copy instead of editing the existing object, so any other holder of the
            // original Settings keeps its values; a null m_settings is left as it is.
            TerrainOp.Settings settings = op.m_settings;
            if (settings == null)
            {
                return;
            }

            op.m_settings = CloneSettingsWithRadius(settings, customRadius);
        }

        // ---------------------------------------------------------------------------
        // Public Helper: Clone TerrainOp.Settings with a custom radius
        // ---------------------------------------------------------------------------
        public static TerrainOp.Settings CloneSettingsWithRadius(TerrainOp.Settings s, float customRadius)
        {
            // Each radius is replaced only for the operation it belongs to, and disabled
            // operations keep their stored radius. m_raiseDelta takes SelectedRaiseHeight when
            // raising. m_square follows the brush shape, and m_rotation is also kept on when the
            // source had it. Example: a smooth-only op with BrushRadius 5 gets m_smoothRadius 5,
            // while m_levelRadius keeps its old value.
            bool paintCleared = s.m_paintCleared;
            return new TerrainOp.Settings
            {
                m_levelOffset          = s.m_levelOffset,
                m_level                = s.m_level,
                m_levelRadius          = s.m_level ? customRadius : s.m_levelRadius,
                m_square               = Plugin.BrushShape == BrushShape.Square,
                m_raise                = s.m_raise,
                m_raiseRadius          = s.m_raise ? customRadius : s.m_raiseRadius,
                m_raiseDelta           = s.m_raise ? SelectedRaiseHeight : s.m_raiseDelta,
                m_raisePower           = s.m_raisePower,
                m_smooth               = s.m_smooth,
                m_smoothRadius         = s.m_smooth ? customRadius : s.m_smoothRadius,
                m_smoothPower          = s.m_smoothPower,
                m_paintCleared         = paintCleared,
                m_paintHeightCheck     = s.m_paintHeightCheck,
                m_paintType            = s.m_paintType,
                m_paintRadius          = paintCleared ? customRadius : s.m_paintRadius,
                m_paintStrength        = s.m_paintStrength,
                m_paintExp             = s.m_paintExp,
                m_paintCurve           = s.m_paintCurve,
                m_rotation             = Plugin.BrushShape == BrushShape.Square || s.m_rotation,
                m_sides                = s.m_sides,
                m_addMedianMax         = s.m_addMedianMax,
                m_centerMultiplicationFactor = s.m_centerMultiplicationFactor,
                m_pointMultiplicationFactor  = s.m_pointMultiplicationFactor,
                m_halfOffset           = s.m_halfOffset
            };
        }

        // ---------------------------------------------------------------------------
        // Shared list to avoid per-op allocations
        // ---------------------------------------------------------------------------
        private static readonly List<Heightmap> _tempHeightmaps = new List<Heightmap>();
    }

    // ---------------------------------------------------------------------------
    // 2. TerrainOp.GetRadius — Square operations report a radius enlarged by 1.45
    //    so that the corners of the square are covered.
    // ---------------------------------------------------------------------------

    [HarmonyPatch(typeof(TerrainOp), "GetRadius")]
    public static class TerrainOp_GetRadius_Patch
    {
        public static void Postfix(TerrainOp __instance, ref float __result)
        {
            // ReferenceEquals tests for a true null without Unity's overloaded comparison.
            // Example: radius 4 becomes 5.8, which exceeds the corner distance of 4 times the
            // square root of 2, about 5.66.
            if (!ReferenceEquals(__instance, null) && __instance.m_settings?.m_square == true)
            {
                __result = __result * 1.45f;
            }
        }
    }

    // ---------------------------------------------------------------------------
    // 3. TerrainComp.DoOperation (Public wrapper) & InternalDoOperation (Core working method)
    //    Apply our brush radius to terrain operations started by our tools.
    // ---------------------------------------------------------------------------

    [HarmonyPatch(typeof(TerrainComp), "DoOperation")]
    public static class TerrainComp_DoOperation_Patch
    {
        /// <summary>
        /// The settings are passed by ref, so assigning the clone changes what the game method
        /// receives.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        public static void Prefix(Vector3 pos, Vector3 rot, ref TerrainOp.Settings modifier)
        {
            if (modifier == null)
            {
                return;
            }

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null)
            {
            // Unlike the Awake patches, holding the hoe or cultivator is enough here even without
            // IsPlacingTerrainPiece; the 8 m and 2.5 s window still applies.
            if (PlacePiecePatch.IsPlacingTerrainPiece ||
                IsHoeEquipped(localPlayer) ||
                IsCultivatorActive(localPlayer))
                {
                    if (Vector3.Distance(pos, PlacePiecePatch.LastPlacePos) < 8f && Time.time - PlacePiecePatch.LastPlaceTime < 2.5f)
                    {
                        modifier = TerrainOp_Awake_Patch.CloneSettingsWithRadius(modifier, BrushRadius);
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(TerrainComp), "InternalDoOperation")]
    public static class TerrainComp_InternalDoOperation_Patch
    {
        /// <summary>
        /// Same settings replacement as the DoOperation prefix, applied to the core method; it also
        /// records the orientation that the postfix uses.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        public static void Prefix(Vector3 pos, Vector3 rot, ref TerrainOp.Settings modifier)
        {
            if (modifier == null)
            {
                return;
            }

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null)
            {
            if (PlacePiecePatch.IsPlacingTerrainPiece ||
                IsHoeEquipped(localPlayer) ||
                IsCultivatorActive(localPlayer))
                {
                    if (Vector3.Distance(pos, PlacePiecePatch.LastPlacePos) < 8f && Time.time - PlacePiecePatch.LastPlaceTime < 2.5f)
                    {
                        modifier = TerrainOp_Awake_Patch.CloneSettingsWithRadius(modifier, BrushRadius);
                    }
                }
            }

            // Set the orientation for this operation: last placement, the given direction, or the default.
            if (Vector3.Distance(pos, PlacePiecePatch.LastPlacePos) < 8f && Time.time - PlacePiecePatch.LastPlaceTime < 2.5f)
            {
                // Inside the placement window, the stored placement rotation and forward are used
                // even when rot is given.
                CurrentOpRotation = PlacePiecePatch.LastPlaceRot;
                CurrentOpForward  = PlacePiecePatch.LastPlaceForward;
            }
            else if (rot != Vector3.zero)
            {
                // LookRotation treats rot as the forward direction, with world up as up.
                CurrentOpRotation = Quaternion.LookRotation(rot, Vector3.up);
                CurrentOpForward  = rot;
            }
            else
            {
                CurrentOpRotation = Quaternion.identity;
                CurrentOpForward  = Vector3.forward;
            }
        }

        // Orientation of the current terrain operation, used by the paint mask update
        public static Quaternion CurrentOpRotation = Quaternion.identity;
        /// <summary>
        /// Both fields are overwritten by every InternalDoOperation prefix call, and the postfix
        /// below reads CurrentOpRotation.
        /// </summary>
        public static Vector3    CurrentOpForward = Vector3.forward;

        // Paint mask update for the area covered by the operation
        public static void Postfix(TerrainComp __instance, Vector3 pos, Vector3 rot, TerrainOp.Settings modifier)
        {
            if (__instance == null || modifier == null)
            {
                return;
            }

            // Falls back to the Heightmap component when m_hmap is null; without a heightmap or a
            // paint mask, nothing is marked.
            Heightmap heightmap = __instance.m_hmap ?? __instance.GetComponent<Heightmap>();
            if (heightmap == null || __instance.m_paintMask == null)
            {
                return;
            }

            Heightmap.Biome biome = heightmap.GetBiome(pos, 0.02f, false);
            // Only Reset paint outside AshLands and DeepNorth counts as paving; any other op
            // returns here unchanged.
            bool isPavedOp     = modifier.m_paintType == TerrainModifier.PaintType.Reset     && biome != Heightmap.Biome.AshLands && biome != Heightmap.Biome.DeepNorth;

            if (!isPavedOp)
            {
                return;
            }

            float radius = modifier.GetRadius();
            bool isSquare = modifier.m_square || Plugin.BrushShape == BrushShape.Square;
            // effectiveRadius only widens the index box for a square, whose corners reach past the
            // radius; the per-vertex test below still uses radius.
            float effectiveRadius = isSquare ? radius * 1.45f : radius;

            // The paint mask holds width+1 vertices per row, so a row stride of vertsPerRow is needed.
            // The offset centres grid index 0 on the heightmap's origin.
            int width = __instance.m_width;
            int vertsPerRow = width + 1;
            float scale = heightmap.m_scale;
            int offset = width / 2;
            Vector3 heightmapPos = heightmap.transform.position;

            // Grid boundaries bounding the radius
            float worldMinX = pos.x - effectiveRadius;
            float worldMaxX = pos.x + effectiveRadius;
            float worldMinZ = pos.z - effectiveRadius;
            float worldMaxZ = pos.z + effectiveRadius;

            // World coordinates become vertex indices by dividing by scale, adding 0.5 and the
            // offset, and adding one vertex of margin on each side, then are clamped to 0..width.
            // Example: width 64, scale 1, heightmap at x 0, pos.x 3 and effectiveRadius 2 give
            // xMin = floor(1.5)+32-1 = 32 and xMax = ceil(5.5)+32+1 = 39.
            int xMin = Mathf.Clamp(Mathf.FloorToInt((worldMinX - heightmapPos.x) / scale + 0.5f) + offset - 1, 0, width);
            int xMax = Mathf.Clamp(Mathf.CeilToInt((worldMaxX - heightmapPos.x) / scale + 0.5f) + offset + 1, 0, width);
            int zMin = Mathf.Clamp(Mathf.FloorToInt((worldMinZ - heightmapPos.z) / scale + 0.5f) + offset - 1, 0, width);
            int zMax = Mathf.Clamp(Mathf.CeilToInt((worldMaxZ - heightmapPos.z) / scale + 0.5f) + offset + 1, 0, width);

            // Inverting the op rotation turns each vertex offset into the square's own frame, so a
            // rotated square can be tested as if it were axis-aligned.
            Quaternion invRot = Quaternion.Inverse(CurrentOpRotation);
            float radiusSqr = radius * radius;

            if (isPavedOp)
            {
                bool anyEdit = false;
                for (int z = zMin; z <= zMax; z++)
                {
                    // Offset from the op centre to vertex row z in world units, the inverse of the
                    // index mapping above.
                    float dz = heightmapPos.z + (z - offset) * scale - pos.z;
                    for (int x = xMin; x <= xMax; x++)
                    {
                        float dx = heightmapPos.x + (x - offset) * scale - pos.x;

                        // Oriented geometric bounds check
                        if (isSquare)
                        {
                            Vector3 localOffset = invRot * new Vector3(dx, 0, dz);
                            // Each local axis must lie within radius, so the square has half-width
                            // radius. Example: radius 2 and local offset (1.9, 1.9) passes,
                            // although that point lies about 2.69 from the centre.
                            if (Mathf.Abs(localOffset.x) > radius || Mathf.Abs(localOffset.z) > radius)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            float distSqr = dx * dx + dz * dz;
                            // Compares squared distances, so no square root is needed per vertex.
                            if (distSqr > radiusSqr) continue;
                        }

                        int idx = z * vertsPerRow + x;
                        if (idx >= 0 && idx < __instance.m_paintMask.Length)
                        {
                            Color c = __instance.m_paintMask[idx];
                            // Only vertices with alpha below 0.25 are raised to 1, so vertices
                            // already marked are not rewritten and do not trigger a save.
                            if (c.a < 0.25f)
                            {
                                c.a = 1f;
                                __instance.m_paintMask[idx] = c;
                                if (__instance.m_modifiedPaint != null && idx < __instance.m_modifiedPaint.Length)
                                {
                                    // m_modifiedPaint is kept in step with the mask, with a guard
                                    // for a missing or shorter array.
                                    __instance.m_modifiedPaint[idx] = true;
                                }
                                anyEdit = true;
                            }
                        }
                    }
                }
                // Saving, syncing and poking the heightmap happen once per operation, and only
                // when at least one vertex changed.
                if (anyEdit)
                {
                    SaveAndSyncTerrainComp(__instance, false);
                    heightmap.Poke(0, false);
                }
            }
        }
    }

    // ---------------------------------------------------------------------------
    // 4. TerrainModifier.Awake — Apply our brush shape and radius to modifiers placed by our pieces.
    // ---------------------------------------------------------------------------

    [HarmonyPatch(typeof(TerrainModifier), "Awake")]
    public static class TerrainModifier_Awake_Patch
    {
        /// <summary>
        /// Runs last among the prefixes, so the values set here are the ones Awake starts with.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        public static void Prefix(TerrainModifier __instance)
        {
            if (__instance == null)
            {
                return;
            }

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
            {
                return;
            }

            // Validate that we are intercepting a modifier created by our piece placement
            if (PlacePiecePatch.IsPlacingTerrainPiece && Vector3.Distance(__instance.transform.position, PlacePiecePatch.LastPlacePos) < 6f && Time.time - PlacePiecePatch.LastPlaceTime < 1.5f)
            {
                // Use our brush shape and custom radius
                __instance.m_square = Plugin.BrushShape == BrushShape.Square;
                // Only the radii of the modes enabled on this modifier are set to BrushRadius.
                if (__instance.m_level) __instance.m_levelRadius     = BrushRadius;
                if (__instance.m_smooth) __instance.m_smoothRadius    = BrushRadius;
                if (__instance.m_paintCleared)
                {
                    __instance.m_paintRadius   = BrushRadius;
                    __instance.m_paintCleared  = true;
                }
            }
        }
    }
}
