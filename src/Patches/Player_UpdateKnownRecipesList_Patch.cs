/*
 * Before the local player's known-recipe list is rebuilt, this adds the custom piece names to the
 * player's set and tidies every piece table in the player's inventory. Null piece entries are
 * dropped from each table first. Hoe tables then get their custom pieces initialised, and other
 * tables have them removed. The name list and its Quench Lava and cultivator conditions mirror the
 * UpdateAvailable patch, so both must be kept in step when a piece is added or renamed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using SmarterHoe.CustomPieces;

namespace SmarterHoe.Patches
{
    [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
    public static class Player_UpdateKnownRecipesList_Patch
    {
        /// <summary>
        /// A single static buffer reused across calls, which avoids allocating a new list on every
        /// rebuild.
        /// </summary>
        private static readonly List<PieceTable> _cachedPieceTables = new List<PieceTable>();

        public static void Prefix(Player __instance)
        {
            // Only intervene for our local player
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            // STEP 1: Populate __instance.m_knownRecipes (Strings) with our custom piece names BEFORE original Valheim method runs!
            if (__instance.m_knownRecipes != null)
            {
                __instance.m_knownRecipes.Add("Restore Terrain");
                __instance.m_knownRecipes.Add("SmarterHoe_ResetTerrain");
                __instance.m_knownRecipes.Add("Smooth Ramp");
                __instance.m_knownRecipes.Add("SmarterHoe_Ramp");
                __instance.m_knownRecipes.Add("Level (Locked Altitude)");
                __instance.m_knownRecipes.Add("SmarterHoe_AltitudeLock");
                __instance.m_knownRecipes.Add("Soften Terrain");
                __instance.m_knownRecipes.Add("SmarterHoe_SmoothTerrain");
                __instance.m_knownRecipes.Add("Instant Plateau");
                __instance.m_knownRecipes.Add("SmarterHoe_InstantPlateau");
                __instance.m_knownRecipes.Add("Clear Debris");
                __instance.m_knownRecipes.Add("SmarterHoe_ClearDebris");

                // A Freebuild setting, the no-cost cheat, or reported Ashlands discovery each
                // unlocks Quench Lava. Without any of them, its names are left out of the set.
                if (Plugin.CostMode == ResourceCostMode.Freebuild || __instance.NoCostCheat() || CustomPieceManager.HasDiscoveredAshlands(__instance))
                {
                    __instance.m_knownRecipes.Add("Quench Lava");
                    __instance.m_knownRecipes.Add("SmarterHoe_QuenchLava");
                }

                if (Plugin.EnableCultivatorOnHoe)
                {
                    __instance.m_knownRecipes.Add("$piece_cultivate");
                    __instance.m_knownRecipes.Add("cultivate");
                    __instance.m_knownRecipes.Add("$piece_replant");
                    __instance.m_knownRecipes.Add("replant");
                }
            }

            // STEP 2: Clean up custom pieces on EVERY non-Hoe PieceTable owned by the player.
            // Scanning all non-null tables every time UpdateKnownRecipesList runs removes orphaned pieces on non-Hoe tables.
            if (__instance.m_inventory != null)
            {
                // Cleared before filling so only this inventory's current tables are scanned.
                _cachedPieceTables.Clear();
                __instance.m_inventory.GetAllPieceTables(_cachedPieceTables);

                for (int i = 0; i < _cachedPieceTables.Count; i++)
                {
                    PieceTable table = _cachedPieceTables[i];
                    if (table != null && table.m_pieces != null)
                    {
                        // Purge any destroyed / null piece references before they are iterated later.
                        table.m_pieces.RemoveAll(p => p == null);

                        // Hoe tables are only initialised here and not made available.
                        // Availability is handled by the UpdateAvailable and menu patches.
                        if (CustomPieceManager.IsHoePieceTable(table))
                        {
                            CustomPieceManager.TryInitPieces(table);
                        }
                        else
                        {
                            CustomPieceManager.RemoveCustomPiecesFrom(table);
                        }
                    }
                }
                // Cleared afterwards so the static list holds no table references between calls.
                _cachedPieceTables.Clear();
            }
        }
    }
}
