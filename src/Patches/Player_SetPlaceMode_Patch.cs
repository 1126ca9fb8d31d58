/*
 * When the local player changes placement mode, this prepares the piece table being switched to. A
 * hoe table gets its custom pieces set up and made available. A non-hoe table has custom pieces
 * removed, and the code reruns conflicting-hoe-mod detection through the plugin's Harmony instance
 * and restores the original piece requirements.
 */
using HarmonyLib;
using UnityEngine;
using SmarterHoe.CustomPieces;

namespace SmarterHoe.Patches
{
    [HarmonyPatch(typeof(Player), "SetPlaceMode")]
    public static class Player_SetPlaceMode_Patch
    {
        public static void Prefix(Player __instance, PieceTable buildPieces)
        {
            // Strictly check if this is the local player's state update.
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            if (buildPieces != null)
            {
                if (CustomPieceManager.IsHoePieceTable(buildPieces))
                {
                    CustomPieceManager.TryInitPieces(buildPieces);
                    CustomPieceManager.EnsureAvailable(buildPieces);
                }
                else
                {
                    CustomPieceManager.RemoveCustomPiecesFrom(buildPieces);
                    SmarterHoe.Compatibility.ModCompatibilityManager.DetectAndResolveConflictingHoeMods(Plugin.HarmonyInstance);
                    Plugin.RestoreOriginalPieceRequirements();
                }
            }
            else
            {
                SmarterHoe.Compatibility.ModCompatibilityManager.DetectAndResolveConflictingHoeMods(Plugin.HarmonyInstance);
                Plugin.RestoreOriginalPieceRequirements();
            }
        }
    }
}
