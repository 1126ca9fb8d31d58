/*
 * Before the build menu opens, this checks the local player's current piece table. A hoe table
 * gets the custom pieces set up and made available. Any other table has them stripped, so they
 * never show under other tools.
 */
using HarmonyLib;
using UnityEngine;
using SmarterHoe.CustomPieces;

namespace SmarterHoe.Patches
{
    [HarmonyPatch(typeof(BuildUi), "OpenBuildMenu")]
    public static class BuildUi_OpenBuildMenu_Patch
    {
        public static void Prefix(BuildUi __instance)
        {
            if (Player.m_localPlayer != null && Player.m_localPlayer.m_buildPieces != null)
            {
                if (CustomPieceManager.IsHoePieceTable(Player.m_localPlayer.m_buildPieces))
                {
                    CustomPieceManager.TryInitPieces(Player.m_localPlayer.m_buildPieces);
                    CustomPieceManager.EnsureAvailable(Player.m_localPlayer.m_buildPieces);
                }
                else
                {
                    CustomPieceManager.RemoveCustomPiecesFrom(Player.m_localPlayer.m_buildPieces);
                }
            }
        }
    }
}
