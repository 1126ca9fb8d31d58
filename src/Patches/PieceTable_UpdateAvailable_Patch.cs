/*
 * Keeps the custom terrain pieces visible in the hoe menu whenever a piece table recomputes what
 * is available. The prefix ignores other players and strips custom pieces from non-hoe tables. For
 * hoe tables it adds each custom piece name, in display and prefab form, both to the known-recipe
 * set passed in and to the player's own set. With the cultivator option on, it also marks as known
 * every enabled piece whose requirements the player knows. The postfix runs after the original and
 * makes custom pieces available on hoe tables, or removes them from the rest.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using SmarterHoe.CustomPieces;

namespace SmarterHoe.Patches
{
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    public static class PieceTable_UpdateAvailable_Patch
    {
        /// <summary>
        /// A null player does not return early and is treated like the local one. Later blocks skip
        /// only the steps that need a player.
        /// </summary>
        public static void Prefix(PieceTable __instance, HashSet<string> knownRecipies, Player player)
        {
            // Only intervene if this is our local player's open menu.
            // If another player's table is being updated, we skip manager intervention
            // so that nothing leaks into other players' menus.
            if (player != null && player != Player.m_localPlayer)
            {
                return;
            }

            if (!CustomPieceManager.IsHoePieceTable(__instance))
            {
                // Strip our pieces from every non-Hoe piece table as soon as
                // UpdateAvailable runs on it.
                CustomPieceManager.RemoveCustomPiecesFrom(__instance);
                return;
            }

            // Only hoe tables reach this point. Initialisation is called before the names are
            // added and before the original method filters the table.
            CustomPieceManager.TryInitPieces(__instance);

            // Prepopulate custom pieces in known recipes BEFORE the original method runs,
            // so they pass the discovery filters and stay visible.
            if (knownRecipies != null)
            {
                // Each piece is added under both its display name and its prefab-style name.
                // HashSet.Add ignores duplicates, so repeated updates still leave one entry per
                // name.
                knownRecipies.Add("Restore Terrain");
                knownRecipies.Add("SmarterHoe_ResetTerrain");
                knownRecipies.Add("Smooth Ramp");
                knownRecipies.Add("SmarterHoe_Ramp");
                knownRecipies.Add("Level (Locked Altitude)");
                knownRecipies.Add("SmarterHoe_AltitudeLock");
                knownRecipies.Add("Soften Terrain");
                knownRecipies.Add("SmarterHoe_SmoothTerrain");
                knownRecipies.Add("Instant Plateau");
                knownRecipies.Add("SmarterHoe_InstantPlateau");
                knownRecipies.Add("Clear Debris");
                knownRecipies.Add("SmarterHoe_ClearDebris");

                // Quench Lava is marked known only in Freebuild, under the no-cost cheat, or once
                // the manager reports the player has discovered the Ashlands; otherwise its names
                // are not added. A null player fails only the cheat test here.
                if (Plugin.CostMode == ResourceCostMode.Freebuild || (player != null && player.NoCostCheat()) || CustomPieceManager.HasDiscoveredAshlands(player))
                {
                    knownRecipies.Add("Quench Lava");
                    knownRecipies.Add("SmarterHoe_QuenchLava");
                }

                // With the cultivator option on, the cultivate and replant pieces are added in
                // both their localisation-token form and their plain form.
                if (Plugin.EnableCultivatorOnHoe)
                {
                    knownRecipies.Add("$piece_cultivate");
                    knownRecipies.Add("cultivate");
                    knownRecipies.Add("$piece_replant");
                    knownRecipies.Add("replant");
                }
            }

            // Also guarantee Player.m_knownRecipes contains our custom piece names as a final defensive fallback.
            if (player != null && player.m_knownRecipes != null)
            {
                // The same names go into the player's own set, so they stay known even when the
                // caller passes no set. The Quench Lava and cultivator conditions match the block
                // above.
                player.m_knownRecipes.Add("Restore Terrain");
                player.m_knownRecipes.Add("SmarterHoe_ResetTerrain");
                player.m_knownRecipes.Add("Smooth Ramp");
                player.m_knownRecipes.Add("SmarterHoe_Ramp");
                player.m_knownRecipes.Add("Level (Locked Altitude)");
                player.m_knownRecipes.Add("SmarterHoe_AltitudeLock");
                player.m_knownRecipes.Add("Soften Terrain");
                player.m_knownRecipes.Add("SmarterHoe_SmoothTerrain");
                player.m_knownRecipes.Add("Instant Plateau");
                player.m_knownRecipes.Add("SmarterHoe_InstantPlateau");
                player.m_knownRecipes.Add("Clear Debris");
                player.m_knownRecipes.Add("SmarterHoe_ClearDebris");

                if (Plugin.CostMode == ResourceCostMode.Freebuild || player.NoCostCheat() || CustomPieceManager.HasDiscoveredAshlands(player))
                {
                    player.m_knownRecipes.Add("Quench Lava");
                    player.m_knownRecipes.Add("SmarterHoe_QuenchLava");
                }

                if (Plugin.EnableCultivatorOnHoe)
                {
                    player.m_knownRecipes.Add("$piece_cultivate");
                    player.m_knownRecipes.Add("cultivate");
                    player.m_knownRecipes.Add("$piece_replant");
                    player.m_knownRecipes.Add("replant");
                }
            }

            // Conditionally fill pieces if Cultivator/Replant is enabled and the player
            // knows their requirements (`player.HaveRequirements(..., RequirementMode.IsKnown)`).
            if (Plugin.EnableCultivatorOnHoe && player != null && __instance.m_pieces != null)
            {
                // Walks the whole table and skips null objects, objects without a Piece component,
                // and disabled pieces.
                for (int i = 0; i < __instance.m_pieces.Count; i++)
                {
                    GameObject pieceObj = __instance.m_pieces[i];
                    if (pieceObj == null) continue;

                    Piece pieceComp = pieceObj.GetComponent<Piece>();
                    if (pieceComp == null || !pieceComp.m_enabled)
                    {
                        continue;
                    }

                    // Only add pieces that have resource requirements
                    if (pieceComp.m_resources != null && pieceComp.m_resources.Length > 0 && player.HaveRequirements(pieceComp, Player.RequirementMode.IsKnown))
                    {
                        // These names go only into the set handed to the original, not into the
                        // player's m_knownRecipes. With a null set nothing is added, although the
                        // loop still runs.
                        if (knownRecipies != null && !knownRecipies.Contains(pieceComp.m_name))
                        {
                            knownRecipies.Add(pieceComp.m_name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs for every table and every player, since there is no player check. Hoe tables end
        /// with their custom pieces made available, and any other table has them removed once more
        /// after the original has rebuilt its list.
        /// </summary>
        public static void Postfix(PieceTable __instance)
        {
            if (CustomPieceManager.IsHoePieceTable(__instance))
            {
                CustomPieceManager.EnsureAvailable(__instance);
                return;
            }

            CustomPieceManager.RemoveCustomPiecesFrom(__instance);
        }
    }
}
