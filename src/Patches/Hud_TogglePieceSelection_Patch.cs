/*
 * Before the HUD toggles piece selection, this applies the same split to the local player's build
 * pieces that the menu patches use. The selection panel then opens with custom pieces present for
 * the hoe and absent for other tools.
 */
using HarmonyLib;
using UnityEngine;
using SmarterHoe.CustomPieces;

namespace SmarterHoe.Patches
{
    [HarmonyPatch(typeof(Hud), "TogglePieceSelection")]
    public static class Hud_TogglePieceSelection_Patch
    {
        public static void Prefix()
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
